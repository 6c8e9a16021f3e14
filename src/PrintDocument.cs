/*
 * Maps a text document for XmlSerializer: repeated TextString and Barcode elements under Positions
 * fill two separate lists. Each list keeps its own document order, but how text lines and barcodes
 * were interleaved is not kept.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace CalriMex
{
    /// <summary>
    /// Данные текстового документа (НапечататьТекстовыйДокумент)
    /// </summary>
    public class PrintDocument
    {
        public DocumentPositions Positions { get; set; }
    }

    public class DocumentPositions
    {
        [XmlElement("TextString")] public List<TextString> TextString { get; set; } = new List<TextString>();
        [XmlElement("Barcode")] public List<Barcode> Barcode { get; set; } = new List<Barcode>();
    }

    public class TextString
    {
        [XmlAttribute] public string Text { get; set; }
    }

    public class Barcode
    {
        [XmlAttribute] public string BarcodeType { get; set; }
        [XmlAttribute] public string Value { get; set; }
    }
}
