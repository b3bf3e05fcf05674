using System;
using System.Web;

namespace PSVCore.Web
{
    /// <summary>HTML form inputs as strings, read back by Hx.q/bq/qdtN.</summary>
    public static class HtmlUtil
    {
        public static string InputCheckbox(string name, bool isChecked, string title)
        {
            return "<input type='checkbox' name=\"" + HttpUtility.HtmlAttributeEncode(name) + "\"" + (isChecked ? " checked" : null) + ">" + title + " ";
        }

        /// <summary>A text input for a date and time; empty when dtn is null.</summary>
        public static string InputDtn(string name, DateTime? dtn)
        {
            return "<input type='text' name=\"" + HttpUtility.HtmlAttributeEncode(name) + "\" value=\"" + (dtn.HasValue ? HttpUtility.HtmlAttributeEncode(dtn.Value.ToString()) : "") + "\">";
        }
    }
}
