/*
 * Adds short chainable helpers to XmlDocument and XmlElement for adding child elements and for
 * setting and reading attributes.
 */
using System.Xml;

namespace PSVCore
{
    public static class XmlExtensions
    {
        /// <summary>
        /// Adds a new element under the root, preceded by a line break, through XmlUtil.AddElement.
        /// </summary>
        public static XmlElement AddE(this XmlDocument xd, string elementName)
        {
            return XmlUtil.AddElement(xd, elementName);
        }

        public static XmlElement SetA(this XmlElement xe, string attrName, string attrValue)
        {
            // A null value leaves the attribute unset rather than writing an empty one.
            if (attrValue != null)
                xe.SetAttribute(attrName, attrValue);
            return xe;
        }
        public static XmlElement SetA(this XmlElement xe, string attrName, int attrValue)
        {
            // Zero is treated as absent and is not written; SetA0 below writes zero as well.
            if (attrValue != 0)
                xe.SetAttribute(attrName, attrValue.ToString());
            return xe;
        }
        public static XmlElement SetA0(this XmlElement xe, string attrName, int attrValue)
        {
            xe.SetAttribute(attrName, attrValue.ToString());
            return xe;
        }
        public static XmlElement SetA(this XmlElement xe, string attrName, object attrValue)
        {
            if (attrValue != null)
                xe.SetAttribute(attrName, attrValue.ToString());
            return xe;
        }

        public static string GetA(this XmlElement xe, string attrName)
        {
            return xe.GetAttribute(attrName);
        }
        /// <summary>
        /// A missing or empty attribute reads as 0, matching how SetA omits zero; non-numeric text
        /// makes int.Parse throw.
        /// </summary>
        public static int GetAInt(this XmlElement xe, string attrName)
        {
            string s = xe.GetAttribute(attrName);
            if (!string.IsNullOrEmpty(s))
                return int.Parse(s);
            else
                return 0;
        }

    }

}
