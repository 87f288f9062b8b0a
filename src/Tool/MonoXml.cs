using System.IO;
using System.Security;
using System.Text;
using System.Xml;

namespace Package.MonoXml
{
    /// <summary>
    /// Reads an XML text into a SecurityElement tree.
    /// </summary>
    public class SecurityParser
    {
        private SecurityElement _root;

        public void LoadXml(string xml)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            _root = ToElement(doc.DocumentElement);
        }

        private static SecurityElement ToElement(XmlElement node)
        {
            SecurityElement element = new SecurityElement(node.Name);
            foreach (XmlAttribute attribute in node.Attributes)
                element.AddAttribute(attribute.Name, SecurityElement.Escape(attribute.Value));
            foreach (XmlNode child in node.ChildNodes)
            {
                if (child is XmlElement childElement)
                    element.AddChild(ToElement(childElement));
                else if (child is XmlText || child is XmlCDataSection)
                    element.Text = SecurityElement.Escape(child.Value);
            }
            return element;
        }

        public SecurityElement ToXml()
        {
            return _root;
        }
    }

    public class MonoXmlUtils
    {
        public static void SaveXml(string path, SecurityElement root)
        {
            File.WriteAllText(path, root.ToString(), Encoding.UTF8);
        }

        public static SecurityParser LoadXmlEx(string path)
        {
            SecurityParser parser = new SecurityParser();
            parser.LoadXml(File.ReadAllText(path, Encoding.UTF8));
            return parser;
        }
    }
}
