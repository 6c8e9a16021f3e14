/*
 * Maps the attributes of a ParametersFiscal element for XmlSerializer. Absent string attributes
 * stay null, ints stay 0 and bools stay false. Bool attributes must use XML boolean text (true,
 * false, 1 or 0), and ReasonCode must be an integer; other text makes deserialization throw.
 */
using System.Xml.Serialization;

namespace CalriMex
{
    /// <summary>
    /// Параметры фискализации (ОперацияФН)
    /// </summary>
    public class ParametersFiscal
    {
        [XmlAttribute] public string OrganizationName { get; set; }
        [XmlAttribute] public string VATIN { get; set; }
        [XmlAttribute] public string AddressSettle { get; set; }
        [XmlAttribute] public string KKTNumber { get; set; }
        [XmlAttribute] public string OFDVATIN { get; set; }
        [XmlAttribute] public string OFDOrganizationName { get; set; }
        /// <summary>
        /// Системы налогообложения через запятую, например "0,1"
        /// </summary>
        [XmlAttribute] public string TaxVariant { get; set; }
        /// <summary>
        /// A non-numeric value here makes the whole package fail to deserialize.
        /// </summary>
        [XmlAttribute] public int ReasonCode { get; set; }
        [XmlAttribute] public bool AutomaticMode { get; set; }
        [XmlAttribute] public string AutomaticNumber { get; set; }
        [XmlAttribute] public bool CalcOnlineSign { get; set; }
        [XmlAttribute] public bool BSOSing { get; set; }
        [XmlAttribute] public bool ServiceSign { get; set; }
        [XmlAttribute] public bool DataEncryption { get; set; }
    }
}
