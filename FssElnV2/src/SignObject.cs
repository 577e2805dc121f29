/*
 * Serializes a power-of-attorney authority list into an XML element for a signature's ds:Object.
 * GetXml writes the object with XmlSerializer into a fresh XmlDocument, then sets the prefixes urn
 * and urn1 on nodes in the signature and mchd namespaces.
 */
using System.Xml;
using System.Xml.Serialization;

namespace FssElnV2
{
    [XmlRoot("object")]
    public class SignObject
    {
        [XmlElement("authorities", Namespace = "urn:ru:fss:integration:types:signature:v01")]
        public Authorities Authorities { get; set; }

        public XmlElement GetXml()
        {
            XmlDocument doc = new XmlDocument();
            // Disposing the writer completes the serialized document before DocumentElement is
            // read.
            using (var writer = doc.CreateNavigator().AppendChild())
            {
                XmlSerializer xmlSerializer = new XmlSerializer(GetType());
                xmlSerializer.Serialize(writer, this);
            }
            SetPrefix(doc.DocumentElement, "urn", "urn:ru:fss:integration:types:signature:v01");
            SetPrefix(doc.DocumentElement, "urn1", "urn:ru:fss:integration:types:mchd:v01");
            return doc.DocumentElement;
        }

        /// <summary>
        /// The recursion follows child nodes only, so attributes keep their prefixes.
        /// </summary>
        private static void SetPrefix(XmlNode node, string prefix, string namespaceURI)
        {
            if (node.NamespaceURI == namespaceURI)
            {
                node.Prefix = prefix;
            }
            foreach (XmlNode childNode in node.ChildNodes)
            {
                SetPrefix(childNode, prefix, namespaceURI);
            }
        }
    }
}
