/*
 * Builds a new XmlSerializer on each call; malformed XML, or a root element that does not match T,
 * throws InvalidOperationException.
 */
using System.IO;
using System.Xml.Serialization;

namespace CalriMex
{
    /// <summary>
    /// Чтение XML-пакета, переданного 1С:Предприятием
    /// </summary>
    public static class XMLDeserializer<T>
    {
        public static T Deserialize(string Xml)
        {
            using (StringReader Reader = new StringReader(Xml))
                return (T)new XmlSerializer(typeof(T)).Deserialize(Reader);
        }
    }
}
