/*
 * Loads an XML file once at construction and finds child nodes by tag name and occurrence index.
 * Every Node overload ends in the list-and-index search, which starts from the root element's
 * children by default.
 */
using System.Xml;

namespace galdalia.ReadXML
{
    public class XMLReader
    {
        public XmlDocument xmlDoc = null;

        public XMLReader(string file_path)
        {
            XmlTextReader xmlReader = new XmlTextReader(file_path);
            xmlReader.WhitespaceHandling = WhitespaceHandling.None;
            xmlReader.XmlResolver = null;
            xmlDoc = new XmlDocument();
            // A failed load is swallowed, so the document stays empty and DocumentElement is null.
            try
            {
                xmlDoc.Load(xmlReader);
            }
            catch
            {
            }
            xmlReader.Close();
        }

        public XmlNode Node(string tag_name)
        {
            XmlNodeList List = null;
            // With no root element this throws, and the search falls back to the document's own
            // child nodes.
            try { List = xmlDoc.DocumentElement.ChildNodes; }
            catch { List = xmlDoc.ChildNodes; }

            return Node(tag_name, List);
        }

        public XmlNode Node(string tag_name, XmlNode Nd, int i)
        {
            return Node(tag_name, Nd.ChildNodes, i);
        }

        public XmlNode Node(string tag_name, XmlNode Nd)
        {
            return Node(tag_name, Nd.ChildNodes);
        }

        public XmlNode Node(string tag_name, XmlNodeList List)
        {
            return Node(tag_name, List, 0);
        }

        public XmlNode Node(string tag_name, XmlNodeList List, int i)
        {
            // n counts name matches seen so far; with i = 1, the second node named tag_name is
            // returned.
            int n = -1;

            foreach (XmlNode xmlNd in List)
            {
                if (xmlNd.Name == tag_name) n++;

                if (n == i)
                {
                    return xmlNd;
                }
            }
            // Reached when fewer than i + 1 nodes match, including on an empty list.
            return null;
        }

        public XmlNode Node(string tag_name, XmlDocument xmlDc)
        {
            // A null document means the one loaded by this reader, searched as Node(tag_name) does.
            if (xmlDc == null) return Node(tag_name);
            else return Node(tag_name, xmlDc.DocumentElement.ChildNodes);
        }

    }
}
