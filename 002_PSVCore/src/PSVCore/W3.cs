/*
 * Writes HTML to the current HTTP response and tests request values. w quietly does nothing and
 * qEq returns false when there is no HttpContext, for example outside a web request.
 */
using System;
using System.Web;
using System.Xml;            // for XmlDocument
using System.Net.Mail;
using System.Windows.Forms;

namespace PSVCore
{
    public class W3
    {

        #region Write/Writeln functions (output HTML to web page)

        public static bool noContext()
        {
            return (HttpContext.Current == null);
        }

        public static void w(string s)
        {
            if (noContext()) return;
            HttpContext.Current.Response.Write(s);
        }

        public static void wTag(string tag, string text)
        {
            w("<" + tag + ">" + HttpContext.Current.Server.HtmlEncode(text) + "</" + tag + ">");
        }

        #endregion


        #region QueryString functions

        public static bool qEq(string name, string value, bool ignoreCase)
        {
            if (noContext()) return false;
            // String.Compare treats two nulls as equal, so a missing parameter matches a null
            // value.
            return (String.Compare(HttpContext.Current.Request[name], value, ignoreCase) == 0);
        }

        #endregion
    }
}
