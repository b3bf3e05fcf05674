/*
 * Static helpers that write or return HTML form controls whose current state comes from the
 * request through Hx. Methods starting with "w" write straight to the output through Hx.w, while
 * those starting with "Html" return the markup as a string. An option or radio is marked selected
 * when its key equals the request value, or the given default for the helpers that take one.
 * wInput, HtmlInput and wSelectPrinter HTML-encode the value or title they insert.
 */
using System.Collections.Generic;
using System.Text;
using PSVCore.Web;
using PSVCore;
using OBTAVEL.Common;

namespace OBTAVEL.Web
{
    public class Wutil
    {
        public static PSVPrinter wSelectPrinter(PSVData d, string name, PSVPrinter.FilterDelegate filter)
        {
            // With no printer id in the request no printer is returned, and 0 is used for the
            // selection comparison below.
            var Pid = Hx.qiN(name);
            var selectedPrinter = Pid.HasValue ? d.GetPrinter(Pid.Value) : null;
            if (!Pid.HasValue) Pid = 0;

            Hx.w("<select name='" + name + "' id='" + name + "'>");
            // A null filter keeps every active group and printer.
            foreach (var p in d.ActiveGroupsAndPrintersSorted)
                if (filter == null || filter(p))
                    Hx.w("<option value=" + p.P_ID + (p.P_ID == Pid ? " selected" : "") + ">" + System.Web.HttpUtility.HtmlEncode(p.Title) + "</option>");
            Hx.w("</select>");
            return selectedPrinter;
        }

        public static void wTrNameValue(string bgColor, string name, string value)
        {
            Hx.w("<tr bgcolor='" + bgColor + "'><td>" + name + ":</td><td>" + value + "</td></tr>");
        }


        public static void wInput(string name, string value, string attrs)
        {
            Hx.w("<input name='" + name + "' value='" + System.Web.HttpUtility.HtmlEncode(value) + "' " + attrs + ">");
        }

        /// <summary>
        /// Returns the request value so the caller learns the selection without a second lookup.
        /// </summary>
        public static string wSelect(string name, Dictionary<string, string> options)
        {
            var q = Hx.q(name);
            Hx.w("<select name=" + name + ">");
            foreach (var item in options)
                Hx.w("<option value='" + item.Key + "'" + (item.Key == q ? " selected" : "") + ">" + item.Value + "</option>");
            Hx.w("</select>");
            return q;
        }

        public static string HtmlInput(string name, string attrs)
        {
            var value = Hx.q(name);
            return "<input name='" + name + "' value='" + System.Web.HttpUtility.HtmlEncode(value) + "' " + attrs + ">";
        }

        public static string HtmlCheckbox(string name, bool bPostback, bool bDefault)
        {
            // On a postback the box reflects whether the request carries it, so an unchecked box
            // stays unchecked even if the default is true; otherwise the default decides.
            var value = (bPostback && Hx.bq(name)) || (!bPostback && bDefault);
            return "<input name='" + name + "' type='checkbox'" + (value ? " checked" : "") + ">";
        }

        public static string HtmlSelect(string name, Dictionary<string, string> options, string defaultValue)
        {
            // The selected option is the one whose key equals Hx.q(name, defaultValue).
            var q = Hx.q(name,defaultValue);
            var sb = new StringBuilder("<select name=" + name + ">");
            foreach (var item in options)
                sb.Append("<option value='" + item.Key + "'" + (item.Key == q ? " selected" : "") + ">" + item.Value + "</option>");
            sb.Append("</select>");
            return sb.ToString();
        }

        public static string HtmlRadios(string name, string defaultValue, Dictionary<string, string> options)
        {
            // Radios choose their checked item the same way HtmlSelect chooses its selected
            // option.
            var q = Hx.q(name, defaultValue);
            var sb = new StringBuilder();
            foreach (var item in options)
                sb.Append("<input type='radio' name='" + name + "' value='" + item.Key + "'" + (item.Key == q ? " checked" : "") + ">" + item.Value + " ");
            return sb.ToString();
        }
    }
}
