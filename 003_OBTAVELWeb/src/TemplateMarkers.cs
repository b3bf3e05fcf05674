/*
 * Expands {NAME}-style markers in a text into printer fields or attribute values. FindMarkers
 * collects the distinct brace-delimited markers. ReplaceMarkers then substitutes each one, either
 * from the printer object or through DbKeyAttr, and throws when a marker cannot be resolved.
 */
using System.Collections.Generic;
namespace OBTAVEL.Web
{
    public class TemplateMarkers
    {
        /// <summary>
        /// Only checks that some '{' exists and some '}' sits past index 0, without checking their
        /// order; the pairing is done by FindMarkers.
        /// </summary>
        public static bool HasMarkers(string value) { return value.IndexOf('{') >= 0 && value.IndexOf('}') > 0; }

        static IEnumerable<string> FindMarkers(string value)
        {
            Dictionary<string, int> markers = new Dictionary<string, int>();

            int pos = 0;
            while (true)
            {
                // Pairs each '{' with the next '}' and stops at the first unmatched brace. For
                // example, "a{X}b{x}{X}" yields "{X}" and "{x}", and the dictionary drops the
                // repeat.
                int lb = value.IndexOf("{", pos);
                if (lb < 0) break;
                int rb = value.IndexOf('}', lb);
                if (rb <= lb) break;
                // The marker keeps its braces, so "{a{b}" yields "{a{b}" with name "a{b".
                string marker = value.Substring(lb, rb - lb + 1);
                markers[marker] = 1;
                pos = rb + 1;
            }
            return markers.Keys;
        }

        public static string ReplaceMarkers(OBTAVEL.Common.PSVPrinter p, string value, DbKeyAttr dbka)
        {
            foreach (string marker in FindMarkers(value))
            {
                string attrName = marker.Substring(1, marker.Length - 2);
                // The three built-in markers match ignoring case, but Replace swaps only the exact
                // marker text, at every occurrence.
                if (string.Compare(marker, "{ADDRESS}", true) == 0) value = value.Replace(marker, p.Address);
                else if (string.Compare(marker, "{NAME}", true) == 0) value = value.Replace(marker, p.Name);
                else if (string.Compare(marker, "{LOCATION}", true) == 0) value = value.Replace(marker, p.Location);
                else
                {
                    // Queries the database directly rather than the cache; an unknown name throws,
                    // naming the printer's Title.
                    int? attrKey = dbka.AttrName2KeyDb(attrName);
                    if (attrKey == null) throw new System.ApplicationException("Unknown attribute: '" + attrName + "' for: " + p.Title);
                    bool inCommon;
                    string attrVal = dbka.ReadAttributeOrCommonTrim(p.P_ID, attrKey.Value, out inCommon);
                    // A marker with no value in either the printer or the common set aborts the
                    // whole expansion instead of being left in place.
                    if (attrVal == null) throw new System.ApplicationException("Missing attribute value: '" + attrName + "' for: " + p.Title);

                    value = value.Replace(marker, attrVal);
                }
            }
            return value;
        }
    }
}
