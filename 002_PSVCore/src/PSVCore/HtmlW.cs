/*
 * Builds an HTML string by chaining calls: each method appends one fragment to a shared
 * StringBuilder and returns the same instance, and ToString returns the accumulated markup. Text
 * is appended exactly as given, without HTML encoding.
 */
using System.Text;

namespace PSVCore
{
    public class HtmlW
    {
        /// <summary>
        /// Starts with room for 5000 characters; the builder grows past that as needed.
        /// </summary>
        public StringBuilder sb = new StringBuilder(5000);

        public HtmlW w(string s) { sb.Append(s); return this; }
        /// <summary>
        /// Null or empty text becomes &amp;nbsp; so the cell still renders with its border and
        /// background.
        /// </summary>
        public HtmlW td(string s) { return w("<td>" + (string.IsNullOrEmpty(s) ? "&nbsp;" : s) + "</td>"); }
        public HtmlW td(object o) { return td(o == null ? null :o.ToString()); }
        public HtmlW td(string s, int iRowSpan, int iColSpan) { return w("<td rowspan=" + iRowSpan + " colspan=" + iColSpan + ">" + (string.IsNullOrEmpty(s) ? "&nbsp;" : s) + "</td>"); }
        public HtmlW td(string s, string sColor) { return w("<td bgcolor='" + sColor + "'>" + s + "</td>"); }
        public HtmlW tdCenter(string s) { return w("<td align=center>" + s + "</td>"); }
        public HtmlW th(string s) { return w("<th>" + s + "</th>"); }
        public HtmlW th(string s, int width) { return w("<th width='" + width + "'>" + s + "</th>"); }
        public HtmlW thCenter(string s) { return w("<th align=center>" + s + "</th>"); }
        public HtmlW table() { return w("<table bgcolor='silver' border=0 cellspacing=1 cellpadding=2>"); }
        public HtmlW tableEnd() { return w("</table>"); }
        public HtmlW tableBorder(bool bBorder) { return bBorder? w("<table bgcolor='silver' border=1 cellspacing=0 cellpadding=2>") : table(); }      
        public HtmlW tr() { return w("<tr bgcolor='white'>"); }
        public HtmlW trEnd() { return w(""); }
        public HtmlW trCenter() { return w("<tr bgcolor='white' align='center'>"); }
        public HtmlW trColor(string sColor) { return w("<tr bgcolor='" + sColor + "'>"); }
        public HtmlW trColorCenter(string sColor) { return w("<tr bgcolor='" + sColor + "' align='center'>"); }
        public HtmlW _tr() { return w(""); }
        public HtmlW _table() { return w("</table>"); }
        /// <summary>
        /// Adds a two-cell row only when both name and value are present. A null value, or one
        /// whose ToString is empty, adds nothing and returns this unchanged.
        /// </summary>
        public HtmlW trNameValue(string name, object value) { return string.IsNullOrEmpty(name) || value == null || value.ToString()=="" ? this : tr().td(name).td(value).trEnd(); }
        public override string ToString() { return sb.ToString(); }
    }
}
