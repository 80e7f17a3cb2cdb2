/*
 * Converts message objects to and from XML text with XmlSerializer, using each object's runtime
 * type.
 */
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace XmlManagedMsg
{
    public static class XMLEncoder
    {
        public static string encode(object message)
        {
            // Null gives an empty string, since there is no type to serialize.
            if (message == null)
                return string.Empty;

            var text = new StringWriter();
            using (var writer = XmlWriter.Create(text, new XmlWriterSettings { OmitXmlDeclaration = true }))
            {
                // The XML declaration is omitted and an empty namespace list is passed, so the
                // text starts directly at the root element, such as <GenericResp>, with no xmlns
                // attributes.
                new XmlSerializer(message.GetType()).Serialize(writer, message, new XmlSerializerNamespaces(new[] { XmlQualifiedName.Empty }));
            }
            return text.ToString();
        }

        public static string encodeForLogging(object message)
        {
            return encode(message);
        }
    }

    public static class XMLDecoder
    {
        public static void ReadXml(string xml, object message)
        {
            // Deserializes into a new instance, then copies each public property onto message, so
            // the caller's object is filled in place. A property without a setter makes SetValue
            // throw.
            object read = new XmlSerializer(message.GetType()).Deserialize(new StringReader(xml));
            foreach (var property in message.GetType().GetProperties())
            {
                property.SetValue(message, property.GetValue(read));
            }
        }
    }
}
