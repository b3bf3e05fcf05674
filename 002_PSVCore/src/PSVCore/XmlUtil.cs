/*
 * Creates, loads, extends and formats XmlDocument objects, and renders a document's top-level
 * elements as HTML tables. Each new child element is preceded by a line-break whitespace node, so
 * saved files keep one element per line.
 */
using System.Text;
using System.Xml;
using System.IO;

namespace PSVCore
{
    public class XmlUtil
    {
        /// <summary>
        /// Date format strings with seven fractional-second digits, the first ending in Z, plus a
        /// whole-second variant.
        /// </summary>
        public const string csUTCformat = "yyyy-MM-dd'T'HH:mm:ss.fffffffZ";
        public const string csDateTimeFormat = "yyyy-MM-dd'T'HH:mm:ss.fffffff";
        public const string DateTimeSec = "yyyy-MM-dd'T'HH:mm:ss";

        public static string IndentedXml(XmlDocument xd)
        {
            System.IO.StringWriter sw = new System.IO.StringWriter();
            XmlTextWriter xtw = new XmlTextWriter(sw);
            xtw.Formatting = Formatting.Indented;
            xd.Save(xtw);
            return sw.ToString();
        }

        public static XmlDocument NewXmlDocument(string rootTagName)
        {
            XmlDocument xd = new XmlDocument();
            // The root name is spliced into the markup, so it must be a valid XML name or LoadXml
            // throws.
            xd.LoadXml(@"<?xml version=""1.0"" encoding=""utf-8""?><" + rootTagName + "/>");
            return xd;
        }
        public static XmlDocument LoadXmlDocument(string filePath)
        {
            XmlDocument xd = new XmlDocument();
            // With no resolver, external DTDs and entities are not fetched while loading.
            xd.XmlResolver = null;
            xd.Load(filePath);
            return xd;
        }
        public static XmlDocument GetXmlDocument(string filePath,string rootTagName)
        {
            // An existing file is loaded; otherwise an empty document with the given root is
            // returned without being saved.
            return File.Exists(filePath) ? LoadXmlDocument(filePath) : NewXmlDocument(rootTagName);
        }

        public static XmlElement AddElement(XmlDocument xd, string elementName)
        {
            XmlElement xe = xd.CreateElement(elementName);
            // Requires a root element; DocumentElement is null on an empty document, and this line
            // then throws.
            xd.DocumentElement.AppendChild(xd.CreateWhitespace("\r\n"));
            xd.DocumentElement.AppendChild(xe);
            return xe;
        }

        public static XmlElement AddElement(XmlDocument xd,XmlElement xeParent, string elementName)
        {
            XmlElement xe = xd.CreateElement(elementName);
            xeParent.AppendChild(xd.CreateWhitespace("\r\n"));
            xeParent.AppendChild(xe);
            return xe;
        }


        public static string Xml2HtmlTiles(string xml)
        {
            XmlDocument xd = new XmlDocument();
            xd.XmlResolver = null;
            xd.LoadXml(xml);

            StringBuilder html = new StringBuilder();
            // Only direct element children of the root become tiles; text, whitespace and comment
            // nodes are skipped, and only each child's own attributes are shown, not its nested
            // elements.
            foreach (XmlNode xn in xd.DocumentElement.ChildNodes)
            {
                if (xn.NodeType == XmlNodeType.Element)
                {
                    XmlElement xe = (XmlElement)xn;
                    html.Append("<table style='display:inline;border-radius:3px;' border=0 cellspacing=1 cellpadding=1 bgcolor=silver>");
                    html.Append("<tr align=center bgcolor=#f0f0f0><td colspan=2>" + xe.Name + "</td></tr>");
                    foreach (XmlAttribute xa in xe.Attributes)
                    {
                        html.Append("<tr align=center><td bgcolor=#f0f0f0>" + xa.Name + "</td><td bgcolor=white>" + xa.Value + "</td></tr>");
                    }
                    html.Append("</table> ");
                }
            }
            return html.ToString();
        }
    }
}
