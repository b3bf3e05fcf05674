using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using PSVCore.Web;

namespace OBTAVEL.Common
{
    /// <summary> Form field names of a scan profile on the device's web page. </summary>
    public static class ScanProfileAttrib
    {
        public const string WLSPROFILENAME = "WLSPROFILENAME";
        public const string WLSPROFILEPORT = "WLSPROFILEPORT";
        public const string WLSPROFILEPROTOCOL = "WLSPROFILEPROTOCOL";
        public const string WLSPROFILETARGETURL = "WLSPROFILETARGETURL";
        public const string WLSPROFILETARGETURLFTP = "WLSPROFILETARGETURLFTP";
    }

    /// <summary>
    /// Reads form fields and script values out of a device's web page. Tag and attribute names are
    /// matched ignoring case; attributes come back keyed by their upper-case names ("VALUE",
    /// "CHECKED"), an option's text under "DisplayString".
    /// </summary>
    public class HtmlParser
    {
        private static readonly Regex _Attribute = new Regex(
            @"([A-Za-z_:][-A-Za-z0-9_:.]*)(?:\s*=\s*(?:""([^""]*)""|'([^']*)'|([^\s>]+)))?", RegexOptions.Compiled);
        private readonly string _Html;

        public HtmlParser(string html)
        {
            _Html = html ?? string.Empty;
        }

        public Match Find(string pattern)
        {
            return Regex.Match(_Html, pattern);
        }

        public int FindText(string text)
        {
            return FindText(text, 0, StringComparison.Ordinal);
        }

        public int FindText(string text, int startIndex, StringComparison comparisonType)
        {
            return _Html.IndexOf(text, startIndex, comparisonType);
        }

        /// <summary> The attributes of the input named name; none if there is no such input. </summary>
        public Dictionary<string, string> FindTextBox(string name)
        {
            Match m = FindTag("input", name, 0);
            return m.Success ? Attributes(m.Value) : new Dictionary<string, string>();
        }

        /// <summary> The attributes of the input named name whose value is value. </summary>
        public Dictionary<string, string> FindCheckBox(string name, string value)
        {
            for (Match m = FindTag("input", name, 0); m.Success; m = FindTag("input", name, m.Index + m.Length))
            {
                Dictionary<string, string> attributes = Attributes(m.Value);
                if (attributes.ContainsKey("VALUE") && attributes["VALUE"] == value)
                    return attributes;
            }
            return new Dictionary<string, string>();
        }

        public string GetListBoxSelectedValue(string name)
        {
            return GetListBoxSelectedValue(name, 0);
        }

        /// <summary>
        /// The value of the selected option of the list named name found from startIndex on (the
        /// first option when none is marked selected, as a browser posts it); null with no list.
        /// </summary>
        public string GetListBoxSelectedValue(string name, int startIndex)
        {
            List<Dictionary<string, string>> options = Options(name, startIndex < 0 ? 0 : startIndex);
            if (options == null || options.Count == 0)
                return null;
            Dictionary<string, string> selected = options.Find(o => o.ContainsKey("SELECTED")) ?? options[0];
            return selected.ContainsKey("VALUE") ? selected["VALUE"] : selected["DisplayString"];
        }

        public List<Dictionary<string, string>> GetOptionsInListBox(string name)
        {
            return Options(name, 0) ?? new List<Dictionary<string, string>>();
        }

        /// <summary>
        /// The current value of each field found on the page (an input's value, a list's selected
        /// value), keyed by field name; fields not on the page are left out.
        /// </summary>
        public Dictionary<string, string> GetValuesForElements(List<ElementType> elements)
        {
            Dictionary<string, string> values = new Dictionary<string, string>();
            foreach (ElementType element in elements)
            {
                if (!string.IsNullOrEmpty(element.regexGetValue))
                {
                    Match m = Regex.Match(_Html, element.regexGetValue);
                    if (m.Success)
                        values[element.name] = m.Groups.Count > 1 ? m.Groups[1].Value : m.Value;
                }
                else if (string.Equals(element.type, "select", StringComparison.OrdinalIgnoreCase))
                {
                    string value = GetListBoxSelectedValue(element.name);
                    if (value != null)
                        values[element.name] = value;
                }
                else
                {
                    Dictionary<string, string> attributes = FindTextBox(element.name);
                    if (attributes.Count > 0)
                        values[element.name] = attributes.ContainsKey("VALUE") ? attributes["VALUE"] : string.Empty;
                }
            }
            return values;
        }

        private Match FindTag(string tag, string name, int startIndex)
        {
            Regex r = new Regex(@"<" + tag + @"\b[^>]*\bname\s*=\s*[""']?" + Regex.Escape(name) + @"(?=[""'\s>/])[^>]*>",
                RegexOptions.IgnoreCase);
            return r.Match(_Html, startIndex);
        }

        private List<Dictionary<string, string>> Options(string name, int startIndex)
        {
            Match select = FindTag("select", name, startIndex);
            if (!select.Success)
                return null;
            int end = _Html.IndexOf("</select", select.Index, StringComparison.OrdinalIgnoreCase);
            string body = _Html.Substring(select.Index + select.Length, (end < 0 ? _Html.Length : end) - select.Index - select.Length);
            List<Dictionary<string, string>> options = new List<Dictionary<string, string>>();
            foreach (Match m in Regex.Matches(body, @"<option\b([^>]*)>([^<]*)", RegexOptions.IgnoreCase))
            {
                Dictionary<string, string> option = Attributes("<option " + m.Groups[1].Value + ">");
                option["DisplayString"] = m.Groups[2].Value.Trim();
                options.Add(option);
            }
            return options;
        }

        private static Dictionary<string, string> Attributes(string tag)
        {
            Dictionary<string, string> attributes = new Dictionary<string, string>();
            int start = tag.IndexOfAny(new char[] { ' ', '\t', '\r', '\n' });
            if (start < 0)
                return attributes;
            foreach (Match m in _Attribute.Matches(tag.Substring(start).TrimEnd('>', '/')))
            {
                string value = m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Success ? m.Groups[3].Value : m.Groups[4].Value;
                attributes[m.Groups[1].Value.ToUpperInvariant()] = value;
            }
            return attributes;
        }
    }
}
