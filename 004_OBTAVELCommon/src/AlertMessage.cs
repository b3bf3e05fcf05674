/*
 * Collects an alert as an ordered list of name, code and value rows and renders those rows either
 * as plain text lines or as an HTML table. Both renderings walk lItems in the order AddItem
 * appended them. AlertItem is the row type, and XML serialization writes its fields as attributes.
 */
using System.Collections.Generic;
using System;
using System.Text;
using System.Net;

namespace OBTAVEL.Common
{
    [Serializable]
    public class AlertMessage
    {
        public List<AlertItem> lItems = new List<AlertItem>();
        public List<string> lUsers;
        public int iP_ID;

        public AlertMessage()
        {
        }

        public void AddItem(int iKey, string sName, int iCode, string sValue)
        {
            lItems.Add(new AlertItem(iKey, sName, iCode, sValue));
        }

        public string GetText()
        {
            StringBuilder sb = new StringBuilder();

            foreach (AlertItem i in lItems)
            {
                // A nonzero code is shown before the value in parentheses: name Temp, code 5 and
                // value High give "Temp: 5 (High)", while code 0 gives "Temp: High".
                sb.Append(i.sName + ": " + (i.iCode != 0 ? i.iCode + " (" + i.sValue + ")" : i.sValue)).Append(Environment.NewLine);
            }

            return sb.ToString();
        }

        public string GetHTML()
        {
            // Names and values are HTML encoded before they are inserted into the output.
            StringBuilder sb = new StringBuilder("<table border='1' cellspacing='0' >");

            foreach (AlertItem i in lItems)
            {
                // A zero code fills the middle cell with a non-breaking space so every row keeps
                // three cells; the code is numeric, so it is written without encoding.
                sb.Append("<tr><td>" + WebUtility.HtmlEncode(i.sName) + ":</td><td>" + (i.iCode != 0 ? i.iCode.ToString() : "&nbsp;") + "</td><td>" + WebUtility.HtmlEncode(i.sValue) + "</td></tr>");
            }

            sb.Append("</table>");

            return sb.ToString();
        }
    }

    [Serializable]
    public class AlertItem
    {
        [System.Xml.Serialization.XmlAttribute]
        public int iKey;

        [System.Xml.Serialization.XmlAttribute]
        public int iCode;

        [System.Xml.Serialization.XmlAttribute]
        public string sName;

        [System.Xml.Serialization.XmlAttribute]
        public string sValue;

        /// <summary>
        /// XML serialization needs this parameterless constructor to create rows before it sets the
        /// attributes.
        /// </summary>
        public AlertItem()
        {
        }

        public AlertItem(int iKey, string sName, int iCode, string sValue)
        {
            this.iKey = iKey;
            this.sName = sName;
            this.sValue = sValue;
            this.iCode = iCode;
        }
    }
}
