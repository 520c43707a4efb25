/*
 * Parses JSON or XML text into objects and wraps a string in a qrcode markup element.
 */
namespace Plugin.Ixtano.App.Extensions
{
    using Newtonsoft.Json;
    using System.IO;
    using System.Xml;
    using System.Xml.Linq;
    using System.Xml.Serialization;

    public static class StringExtensions
    {
        public static T FromJson<T>(this string source)
            where T : class
            => JsonConvert.DeserializeObject<T>(source);

        public static T FromXml<T>(this string value)
        {
            using var reader = new StringReader(value);
            var serializer = new XmlSerializer(typeof(T));
            // With the resolver set to null, the reader does not fetch external entities or DTD
            // references while reading settings XML.
            var readerSettings = new XmlReaderSettings { XmlResolver = null };
            var xmlReader = XmlReader.Create(reader, readerSettings);

            return (T)serializer.Deserialize(xmlReader);
        }

        public static XElement GetQrCode(this string source)
        {
            // For the string abc this yields qrcode with size and correction both set to medium
            // and abc as its text.
            return new XElement("qrcode", 
                new XAttribute("size", "medium"),
                new XAttribute("correction", "medium"),
                source);
        }
    }
}
