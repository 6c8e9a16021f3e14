/*
 * Describes the XML of a check package as XmlSerializer reads it through XMLDeserializer. Scalar
 * properties map to attributes, and class-typed properties map to child elements of the same name.
 * An attribute that is absent leaves its default: null for strings and 0 for numbers.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace CalriMex
{
    /// <summary>
    /// Данные чека (СформироватьЧек)
    /// </summary>
    public class CheckPackage
    {
        public CheckParameters Parameters { get; set; }
        public CheckPositions Positions { get; set; }
        public CheckPayments Payments { get; set; }
    }

    public class CheckParameters
    {
        [XmlAttribute] public int PaymentType { get; set; }
        [XmlAttribute] public int TaxVariant { get; set; }
        [XmlAttribute] public string CustomerEmail { get; set; }
    }

    public class CheckPositions
    {
        /// <summary>
        /// XmlElement makes each FiscalString element a direct, repeatable child of Positions with
        /// no wrapper element; with none present, the list stays empty rather than null.
        /// </summary>
        [XmlElement("FiscalString")] public List<FiscalString> Strings { get; set; } = new List<FiscalString>();
        public string TextString { get; set; }
        public Barcode Barcode { get; set; }
    }

    public class FiscalString
    {
        [XmlAttribute] public string Name { get; set; }
        /// <summary>
        /// Decimals are read in XML number format with a dot, so Price='45.50' gives 45.50 whatever
        /// the locale.
        /// </summary>
        [XmlAttribute] public decimal Quantity { get; set; }
        [XmlAttribute] public decimal Price { get; set; }
        [XmlAttribute] public decimal Amount { get; set; }
        [XmlAttribute] public string Tax { get; set; }
    }

    public class CheckPayments
    {
        /// <summary>
        /// A payment kind whose attribute is missing stays 0.
        /// </summary>
        [XmlAttribute] public decimal Cash { get; set; }
        [XmlAttribute] public decimal CashLessType1 { get; set; }
        [XmlAttribute] public decimal CashLessType2 { get; set; }
        [XmlAttribute] public decimal CashLessType3 { get; set; }
    }
}
