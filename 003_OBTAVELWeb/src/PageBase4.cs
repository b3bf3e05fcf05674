/*
 * A base class for the site's web pages. Its helpers write HTML straight into the response, read
 * typed values from the request, and build forms, tables and printer-group selectors. It also
 * evaluates data-dictionary conditions against printer values, reads values from printers over
 * SNMP and stores them, and renders the report, distribution and schedule forms. Per-page state is
 * kept in fields: iTrCount for alternating row colours, iSelectedGroupP_ID for the group list,
 * p_filter and bIncludePrinters for PrinterFilter, and snmp2 and aSNMP for SNMP. The file-exists
 * cache is static and shared. The helpers that define JavaScript functions (wDynaTable, wTraceBox,
 * wSetTdScript, and the script block in ShowSelectPrinters) must be written before any output that
 * calls those functions.
 */
using System;
using System.IO;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using OBTAVEL.DataDict;
using OBTAVEL.Common;
using PSVCore;
using PSVCore.Apps;
using System.Collections.Generic;

namespace OBTAVEL.Web
{
    /// <summary>
    /// ASP.NET creates one page object per request, so instance fields such as iTrCount,
    /// iSelectedGroupP_ID and the SNMP objects last for a single request. Only dFileExists and the
    /// icon arrays are static and shared by every page in the application.
    /// </summary>
    public class PageBase4 : PageBase
    {
        /// <summary>
        /// The light background used by wtra and wtrac for every other row, and by ShowHtmlTable
        /// and ShowSelectPrinters for header rows.
        /// </summary>
        private const string TRAcolor = "#f0f0f0";
        public const string oidPrtGeneralReset = "1.3.6.1.2.1.43.5.1.1.3.1";
        /// <summary>A non-breaking space, for empty cells and label gaps.</summary>
        public const string nb = "&nbsp;";
        /// <summary>
        /// Search text for PrinterFilter. wPrintingReportFormFields sets it from the request field
        /// p_filter outside scheduling mode. While it is null or empty, PrinterFilter applies no
        /// text test.
        /// </summary>
        private string p_filter;
        /// <summary>
        /// Set by wPrintingReportFormFields from the includePriners checkbox. When false,
        /// PrinterFilter lets only groups through.
        /// </summary>
        private bool bIncludePrinters;
        /// <summary>
        /// Counts rows written by wtra and wtrac so they can alternate colours. wTable and wTable1
        /// reset it to 0, so each new table starts with a shaded row. It is public, so callers can
        /// reset it themselves.
        /// </summary>
        public int iTrCount = 0;
        /// <summary>
        /// Set once InspectBrowserType has run, so the user agent is parsed at most once per page.
        /// </summary>
        private bool _browserInspected;
        /// <summary>
        /// Written by FindMatchingPrinterGroup. Each match overwrites it, so after a search it
        /// holds the last matching group visited, or stays unchanged when nothing matched.
        /// </summary>
        private PSVPrinter pSearchedGroup;
        /// <summary>
        /// When true, wError and PsvPage add stack traces, and the database insert and update
        /// helpers print their error messages. It is also passed to the SNMP setup in InitSnmp1.
        /// </summary>
        public bool bDebug;

        /// <summary>
        /// Signature of the code block that MeasureTime runs repeatedly.
        /// </summary>
        protected delegate void NoArgDelegate();

        /// <summary>
        /// Filter passed to Wutil.wSelectPrinter. An entry passes the type test if it is a group,
        /// or if printers are included. It passes the text test if there is no filter or any of
        /// Address, Model, Name or Location contains the text. Both tests must pass.
        /// </summary>
        private bool PrinterFilter(PSVPrinter p)
        {
            return (p.IsGroup || bIncludePrinters) &&
                (string.IsNullOrEmpty(p_filter) ||
                p.Address.ContainsInv(p_filter) ||
                p.Model.ContainsInv(p_filter) ||
                p.Name.ContainsInv(p_filter) ||
                p.Location.ContainsInv(p_filter));
        }

        /// <summary>
        /// Writes a row with a title cell, then opens a cell holding Address and Model text boxes
        /// and a State dropdown. The row's cell is left open after the last write.
        /// </summary>
        private void wSelectFilter(string sBgColor)
        {
            wtr(sBgColor);
            wtd(SN(831) + ":");
            w("<td>");
            w(" Address:" + Wutil.HtmlInput("filterAddress", "size=10"));
            w(" Model:" + Wutil.HtmlInput("filterModel", "size=10"));
            // Maps the posted value to the text shown. "all" is passed as the value to preselect.
            Dictionary<string, string> states = new Dictionary<string, string>
                {
                    {"all", "All"}, {"active", "Active"}, {"allPlusDeleted", "All + Deleted"}
                };
            w(" State:" + Wutil.HtmlSelect("filterState", states, "all"));
            w("");
        }

        /// <summary>
        /// Adds the jQuery UI styles and scripts from the jq folder, then turns the element with id
        /// PrnGrp into a combobox.
        /// </summary>
        protected void wJQuery()
        {
            w("<link rel='stylesheet' href='jq/css/jquery-ui.css' />\r\n" +
                "<link rel='stylesheet' href='jq/css/combobox.css' />\r\n" +
                "<script src='jq/js/jquery.min.js'></script>\r\n" +
                "<script src='jq/js/jquery-ui.custom.min.js'></script>\r\n" +
                "<script src='jq/js/combobox.js'></script>");
            // $(function(){...}) runs after the document is loaded, so the PrnGrp select may be
            // written later in the page. If no such element exists, the call matches nothing.
            w("<script>$(function(){$('#PrnGrp').combobox().select();});</script>");
        }

        /// <summary>
        /// Runs code and returns null on success, or the caught exception. A caller can test the
        /// result to decide whether to continue without its own try block.
        /// </summary>
        protected Exception TryCatch(PsvCoreBase.NoArgDelegate code)
        {
            try
            {
                code();
                return null;
            }
            catch (System.Threading.ThreadAbortException)
            {
                throw;   // a redirect that ends the response
            }
            catch (Exception ex)
            {
                // Once the browser has disconnected, logging and writing the error are skipped.
                // The exception is still returned, so the caller sees the failure either way.
                if (Response.IsClientConnected)
                {
                    TraceUtil.LogError(ex);
                    wError(ex);
                }
                return ex;
            }
        }

        /// <summary>
        /// Runs code iTimes times and reports the total elapsed time, flushing both lines so the
        /// browser sees progress before the loop ends. If iTimes is 0 or less, the loop is skipped
        /// and a near-zero time is reported. An exception stops the remaining runs and is shown by
        /// wError.
        /// </summary>
        protected void MeasureTime(string sTitle, int iTimes, NoArgDelegate code)
        {
            try
            {
                DateTime dtStart = DateTime.Now;
                wf("<p>Calling " + sTitle + " " + iTimes + " times...<br>");
                for (int i = 0; i < iTimes; i++)
                    code();
                // The span is split into fields for display. For example, 65,250 ms prints as 0h
                // 1m 5s 250ms.
                TimeSpan ts = DateTime.Now.Subtract(dtStart);
                wf("<p>Done. Total time: " + ts.Hours + "h " + ts.Minutes + "m " + ts.Seconds + "s " + ts.Milliseconds + "ms");
            }
            catch (Exception ex)
            {
                wError(ex);
            }
        }

        /// <summary>
        /// The remote site id from the request field rs_id. It is 0 when the field is absent or not
        /// an integer, which the cache lookup in d receives unchanged.
        /// </summary>
        protected int RS_ID
        {
            get { return qi0("rs_id"); }
        }

        /// <summary>
        /// No field stores the result. Each read parses rs_id again and asks PSVDataCache for that
        /// site's data, so code that reads d many times repeats the lookup.
        /// </summary>
        protected PSVData d
        {
            get { return PSVDataCache.Get(RS_ID, null); }
        }

        /// <summary>The same data as d (the DPrint page's name for it).</summary>
        protected PSVData dPSV { get { return d; } }

        /// <summary>The same data as d (the ConfigTimeout page's name for it).</summary>
        protected PSVData psvdata { get { return d; } }

        /// <summary>The folder of the assistants' files in the web root (pjldata/, where pjldata.aspx keeps its traces).</summary>
        protected string AssistantFolderPath { get { return Server.MapPath("pjldata/"); } }

        /// <summary>
        /// HttpRequest's indexer searches the query string, form, cookies and server variables in
        /// that order, and returns null when none holds the name.
        /// </summary>
        public string q(string name)
        {
            return HttpContext.Current.Request[name];
        }

        public string q(string name, string defaultValue)
        {
            // Only null is replaced. A field posted as empty, as in "?x=", returns "" and not
            // defaultValue.
            return q(name) ?? defaultValue;
        }

        public string qs(string name)
        {
            // Turns a missing field into "" and trims surrounding white space, so callers can
            // compare without null checks.
            string s = q(name);
            return (s == null) ? "" : s.Trim();
        }

        public bool bq(string name)
        {
            // True for any non-empty value, so "0" or "false" also count as present. This matches
            // how browsers send checkboxes: a checked box sends a value, and an unchecked box
            // sends nothing.
            return !(string.IsNullOrEmpty(q(name)));
        }

        /// <summary>
        /// Missing, empty or non-integer input gives 0. For example, "12" gives 12, while "12a" or
        /// "99999999999" (too big for int) gives 0.
        /// </summary>
        public int qi0(string name)
        {
            string s = q(name);

            int n;
            if (string.IsNullOrEmpty(s) || !(int.TryParse(s, out n)))
                n = 0;

            return n;
        }

        /// <summary>
        /// Same parsing as qi0, but failed or missing input yields defaultValue instead of 0.
        /// </summary>
        public int qi(string name, int defaultValue)
        {
            string s = q(name);

            int n;
            if (string.IsNullOrEmpty(s) || !(int.TryParse(s, out n)))
                n = defaultValue;

            return n;
        }

        /// <summary>
        /// Returns null when the field is missing or is not a whole int. An empty string reaches
        /// TryParse and fails there, so it also gives null.
        /// </summary>
        public int? qiN(string name)
        {
            string s = q(name);

            int n;
            if (s == null || !(int.TryParse(s, out n)))
                return null;

            return (int?)n;
        }

        /// <summary>
        /// The bounds are inclusive and each may be null to disable it. For example, with min 1,
        /// max 10 and default 5: "7" gives 7, "0" gives 5, "11" gives 5, and "abc" gives 5.
        /// </summary>
        public int? qiN(string name, int? minValue, int? maxValue, int? defaultValue)
        {
            int? value = qiN(name);
            if (value == null)
                return defaultValue;
            if (minValue != null && value < minValue)
                return defaultValue;
            if (maxValue != null && value > maxValue)
                return defaultValue;

            // ok
            return value;
        }

        public DateTime? qdt(string name)
        {
            return qdt(name, null);
        }

        /// <summary>
        /// DateTime.TryParse uses the current culture's formats. A missing field (null) fails the
        /// parse and returns defaultValue.
        /// </summary>
        public DateTime? qdt(string name, DateTime? defaultValue)
        {
            string s = q(name);
            DateTime dt;
            if (!(DateTime.TryParse(s, out dt)))
                return defaultValue;

            return (DateTime?)dt;
        }

        /// <summary>
        /// Write to response stream
        /// </summary>
        /// <param name="s"></param>
        protected void wbr(string s)
        {
            // Writes a line break before the text, not after it.
            w("<br>" + s);
        }

        protected void wbr()
        {
            w("<br>");
        }

        protected void wp()
        {
            w("<p>");
        }

        /// <summary>
        /// Writes and flushes at once, so long-running pages show each part as it is produced. When
        /// there is no Response, it does nothing.
        /// </summary>
        public void wf(string s)
        {
            if (Response == null)
                return;
            Response.Write(s);
            Response.Flush();
        }

        /// <summary>
        /// Adds a leading &lt;br&gt; only when s lacks one, ignoring case. A string that already
        /// starts with &lt;br&gt; goes through w, without the flush.
        /// </summary>
        public void wfbr(string s)
        {
            if (!(s.StartsWith("<br>", StringComparison.InvariantCultureIgnoreCase)))
                wf("<br>" + s);
            else
                w(s);
        }

        /// <summary>
        /// Sends what has been written so far without adding output.
        /// </summary>
        protected void f()
        {
            Response.Flush();
        }

        /// <summary>
        /// Returns string as red (error) to current Page response.
        /// </summary>
        /// <param name="s"></param>
        public void we(string s)
        {
            /// 1149: Error
            w("<font color='Red'>" + SN(DDK.Error) + ":&nbsp;" + s + "</font>");
        }

        /// <summary>
        /// Write colored text
        /// </summary>
        /// <param name="s"></param>
        /// <param name="color"></param>
        public void wc(string s, string color)
        {
            // Both the colour and the text go into the markup as given, so the text may contain
            // HTML.
            w("<font color='" + color + "'>" + s + "</font>");
        }

        /// <summary>
        /// Write one option element
        /// </summary>
        /// <param name="sValue"></param>
        /// <param name="sTitle"></param>
        /// <param name="sSelectedValue"></param>
        public void wOption(string sValue, string sTitle, string sSelectedValue)
        {
            // The option is marked selected only on an exact, case-sensitive match with
            // sSelectedValue. Value and title are written unencoded.
            w("<option value='" + sValue + "'");
            if (sValue == sSelectedValue)
                w(" selected");
            w(">" + sTitle + "</option>");
        }

        /// <summary>
        /// Shows the current request value back in the box, so the entry survives a postback, and
        /// returns it to the caller.
        /// </summary>
        public string wInput(string sTitle, string sName)
        {
            string sValue = RequestStr(sName);
            wInput(sTitle, sName, sValue, 0);
            return sValue;
        }

        /// <summary>
        /// Spaces in the title become &amp;nbsp; so the label never wraps away from its box. The
        /// value comes from the request, falling back to sDefault.
        /// </summary>
        public string wqInput(string sTitle, string sName, string sDefault, int iSize)
        {
            string sValue = RequestStr(sName, sDefault);
            w(" ");
            wInput(sTitle.Replace(" ", "&nbsp;"), sName, sValue, iSize);
            return sValue;
        }

        /// <summary>
        /// Returns the number actually shown. Posted text that does not parse, such as "abc", is
        /// replaced in the box and in the result by iDefault.
        /// </summary>
        public int wqInputI(string sTitle, string sName, int iDefault, int iSize)
        {
            string sValue = RequestStr(sName, iDefault.ToString());
            int iValue;
            if (string.IsNullOrEmpty(sValue) || !int.TryParse(sValue, out iValue))
                iValue = iDefault;

            w(" ");
            wInput(sTitle.Replace(" ", "&nbsp;"), sName, iValue.ToString(), iSize);
            return iValue;
        }

        /// <summary>
        /// Parses the posted date (or uses the default) and writes it back formatted by
        /// DateTimeUtil.DateString, so the caller and the box see the same value.
        /// </summary>
        public DateTime? wqInputDT(string sTitle, string sName, DateTime? defaultValue, int iSize)
        {
            DateTime? dtValue = qdt(sName, defaultValue);
            w(" ");
            wInput(sTitle.Replace(" ", "&nbsp;"), sName, DateTimeUtil.DateString(dtValue), iSize);

            return dtValue;
        }

        /// <summary>
        /// On the first load the default is shown. On a postback the request value is used even
        /// when it is null, so a missing field then shows an empty box instead of the default.
        /// </summary>
        public string qwInput(string title, string name, bool isPostback, string defaultValue, int size)
        {
            // If not postback show the default value

            string value = isPostback ? q(name) : defaultValue;
            wInput(title, name, value, size);
            return value;
        }

        /// <summary>
        /// Reads the request directly, so an empty posted string is kept and only a missing field
        /// falls back to defaultValue.
        /// </summary>
        public string wInput(string sTitle, string sName, string defaultValue)
        {
            // Does not include SIZE

            string sValue = HttpContext.Current.Request[sName];
            if (sValue == null)
                sValue = defaultValue;
            wInput(sTitle, sName, sValue, 0);
            return sValue;
        }

        /// <summary>
        /// Same fallback as the wInput overload above, but the label and the box go into two table
        /// cells.
        /// </summary>
        public string wTdInput(string sTitle, string sName, string defaultValue)
        {
            // Does not include SIZE

            string sValue = HttpContext.Current.Request[sName];
            if (sValue == null)
                sValue = defaultValue;
            wTdInput(sTitle, sName, sValue, 0);
            return sValue;
        }

        /// <summary>
        /// Writes the label cell with a trailing colon and puts the input in a second cell.
        /// </summary>
        public void wTdInput(string sTitle, string sName, string sValue, int iSize)
        {
            w("<td>" + sTitle + ":</td><td>");
            wInput(sName, sValue, iSize);
            w("</td>");
        }

        /// <summary>
        /// Writes the label, a colon and a non-breaking space, then the box itself.
        /// </summary>
        public void wInput(string sTitle, string sName, string sValue, int iSize)
        {
            w(sTitle + ":&nbsp;");
            wInput(sName, sValue, iSize);
        }

        /// <summary>
        /// The common writer behind the labelled input helpers. The id and the name both come from
        /// sName, so scripts can find the box by id.
        /// </summary>
        public void wInput(string sName, string sValue, int iSize)
        {
            // Only double quotes are escaped, because the value attribute is delimited by double
            // quotes. Other characters are written unchanged.
            if (sValue != null)
                sValue = sValue.Replace("\"", "&quot;");
            w("<input id='" + sName + "' name=\"" + sName + "\" value=\"" + sValue + "\"");
            // The size attribute is left out when iSize is 0 or negative, so the browser's default
            // width applies.
            if (iSize > 0)
                w(" size=\"" + iSize + "\"");
            w(">");
        }

        /// <summary>
        /// Same quote escaping as wInput, for a hidden field that carries a value across a
        /// postback.
        /// </summary>
        public void wInputHidden(string sName, string sValue)
        {
            if (sValue != null)
                sValue = sValue.Replace("\"", "&quot;");
            w("<input type=\"hidden\" name=\"" + sName + "\" value=\"" + sValue + "\">");
        }

        /// <summary>
        /// The box is checked when the caller's default is true or the request carries a value for
        /// the name. Because an unchecked box posts nothing, a default of true cannot be turned off
        /// by the user's post.
        /// </summary>
        public bool wInputCheckbox(string sName, string sTitle, bool bChecked)
        {
            // Returns new bChecked

            bool bChecked1 = bChecked || bq(sName);
            w("<input type='checkbox' name=\"" + sName + "\"" + (bChecked1 ? " checked" : null) + ">" + sTitle + " ");
            return bChecked1;
        }

        /// <summary>
        /// Writes a checkbox whose state comes only from bChecked. The request is not consulted.
        /// </summary>
        public void wCheckbox(string sName, string sTitle, bool bChecked)
        {
            w("<input type='checkbox' name=\"" + sName + "\"" + (bChecked ? " checked" : null) + ">" + sTitle);
        }

        /// <summary>
        /// Like the overload above, but with an explicit value attribute, so several boxes can
        /// share a name and post a list of values.
        /// </summary>
        public void wCheckbox(string name, string value, string title, bool isChecked)
        {
            w("<input type='checkbox' name='" + name + "' value='" + value + "'" + (isChecked ? " checked" : null) + ">" + title);
        }

        /// <summary>
        /// The title is written before the box, unlike the wCheckbox overloads, which write it
        /// after.
        /// </summary>
        public bool qwCheckbox(string name, string title, bool isPostback, bool isCheckedDefault)
        {
            // If not postback show the isCheckedDefault value
            // Checkbox is checked if name found in Request.

            bool isChecked = isPostback ? bq(name) : isCheckedDefault;
            w(title);
            w("<input type='checkbox' name=\"" + name + "\"" + (isChecked ? " checked" : null) + ">");
            return isChecked;
        }

        /// <summary>
        /// The message is logged, then written without encoding, so callers may pass markup. Text
        /// that comes from the user should be encoded first.
        /// </summary>
        public void wError(string msg)
        {
            TraceUtil.LogMessage(msg);
            w("<p><font color=red>" + msg + "</font>");
        }

        /// <summary>
        /// The exception is logged here, and the formatted message is logged again by
        /// wError(string). The message is HTML-encoded, and the stack trace is added only in debug
        /// mode, with each "at " moved to a new line.
        /// </summary>
        public void wError(Exception ex)
        {
            TraceUtil.LogError(ex);
            wError(SN(DDK.Error) + ": " + HttpUtility.HtmlEncode(ex.Message));
            if (bDebug)
                w(ex.StackTrace.Replace("at ", "<br>at "));
        }

        /// <summary>
        /// Puts a space before the button so it does not touch the preceding content.
        /// </summary>
        public void wSubmit(string name, string value)
        {
            w(" " + HtmlImputSubmit(name, value));
        }

        /// <summary>
        /// Indents by distance groups of four non-breaking spaces before the button, instead of a
        /// single space.
        /// </summary>
        public void wSubmit(string name, string value, int distance)
        {
            wDistance(distance);
            w(HtmlImputSubmit(name, value));
        }

        /// <summary>
        /// Same as the two-argument form, with a tooltip.
        /// </summary>
        public void wSubmit(string name, string value, string title)
        {
            w(" " + HtmlImputSubmit(name, value, title));
        }

        public string HtmlImputSubmit(string name, string value)
        {
            return HtmlImputSubmit(name, value, null);
        }

        /// <summary>
        /// The title attribute is left out when the title is null or empty. Name, value and title
        /// are inserted unencoded.
        /// </summary>
        public string HtmlImputSubmit(string name, string value, string title)
        {
            return "<input type='submit' class='menubutton' name='" + name + "' value='" + value + "'" +
                (String.IsNullOrEmpty(title) ? null : " title='" + title + "'") +
                ">";
        }

        /// <summary>
        /// An empty or null cell becomes &amp;nbsp; so the cell keeps its height and background.
        /// </summary>
        public void wtd(string s)
        {
            if (string.IsNullOrEmpty(s))
                s = "&nbsp;";
            w("<td>" + s + "</td>");
        }

        /// <summary>
        /// Writes the number with its default ToString formatting.
        /// </summary>
        public void wtd(int value)
        {
            wtd(value.ToString());
        }

        protected void wtd(DDK ddk)     // Write title (bold & closing colon) from language item
        {
            wtd(SN(ddk) + ":");         // e.g. wtd(DDK.Status)
        }

        /// <summary>
        /// The default ToString uses the current culture. With webFormat set, the space before AM
        /// or PM becomes &amp;nbsp; so the time and its suffix stay on one line. A null date
        /// becomes an empty cell through wtd(string).
        /// </summary>
        protected void wtd(DateTime? dtn, bool webFormat)
        {
            string s = (dtn == null) ? null : dtn.ToString();
            if (webFormat && !string.IsNullOrEmpty(s))
                s = s.Replace(" AM", "&nbsp;AM").Replace(" PM", "&nbsp;PM");
            wtd(s);
        }

        /// <summary>
        /// Uses a fixed year-month-day and 24-hour pattern. A null date gives a &amp;nbsp; cell.
        /// </summary>
        protected void wtd(DateTime? dtn)
        {
            wtd((dtn == null) ? "&nbsp;" : dtn.Value.ToString("yyyy-MM-dd HH:mm:ss"));
        }

        /// <summary>
        /// Writes the row and column spans as given. Empty text becomes &amp;nbsp; as in
        /// wtd(string).
        /// </summary>
        public void wtd(string s, int iRowSpan, int iColSpan)
        {
            if (string.IsNullOrEmpty(s))
                s = "&nbsp;";
            w("<td rowspan=" + iRowSpan + " colspan=" + iColSpan + ">" + s + "</td>");
        }

        /// <summary>
        /// Unlike wtd(string), empty text is not replaced with &amp;nbsp;. A null or empty colour
        /// leaves out the bgcolor attribute.
        /// </summary>
        public void wtd(string s, string bgcolor)
        {
            w(
                "<td" +
                (string.IsNullOrEmpty(bgcolor) ? null : " bgcolor='" + bgcolor + "'") +
                ">" +
                s +
                "</td>");
        }

        /// <summary>
        /// Same as the colour overload, with a fixed width attribute.
        /// </summary>
        public void wtd(string s, string sColor, int width)
        {
            w(
                "<td" +
                (string.IsNullOrEmpty(sColor) ? null : " bgcolor='" + sColor + "'") +
                " width=" + width +
                ">" + s + "</td>");
        }

        /// <summary>
        /// Writes a centred cell; the text is not replaced when empty.
        /// </summary>
        public void wtdc(string s)
        {
            w("<td align=center>" + s + "</td>");
        }

        public void wth(string s)
        {
            w("<th>" + s + "</th>");
        }

        /// <summary>
        /// Header cell spanning the given rows and columns.
        /// </summary>
        public void wth(string s, int rowspan, int colspan)
        {
            w("<th rowspan=" + rowspan + " colspan=" + colspan + ">" + s + "</th>");
        }

        /// <summary>
        /// Header cell with a fixed width.
        /// </summary>
        public void wth(string s, int width)
        {
            w("<th width='" + width + "'>" + s + "</th>");
        }

        /// <summary>
        /// Data cell with a fixed width.
        /// </summary>
        public void wtd(string s, int width)
        {
            w("<td width='" + width + "'>" + s + "</td>");
        }

        /// <summary>
        /// Centred header cell.
        /// </summary>
        public void wthc(string s)
        {
            w("<th align=center>" + s + "</th>");
        }

        /// <summary>
        /// Opens a silver-backed table with cellspacing 1. Rows are white, so the silver shows
        /// through as thin grid lines. The row counter is reset so wtra starts shaded.
        /// </summary>
        public void wTable()
        {
            w("<p><table bgcolor='silver' border=0 cellspacing=1 cellpadding=2>");
            iTrCount = 0;
        }

        /// <summary>
        /// Same as wTable without the paragraph tag before it.
        /// </summary>
        public void wTable1()
        {
            w("<table bgcolor='silver' border=0 cellspacing=1 cellpadding=2>");
            iTrCount = 0;
        }

        /// <summary>
        /// Plain white row, matching the rows wtra writes in odd positions.
        /// </summary>
        public void wtr()
        {
            w("<tr bgcolor='white'>");
        }

        /// <summary>
        /// White row, centred when center is true.
        /// </summary>
        public void wtr(bool center)
        {
            w("<tr bgcolor='white'" + (center ? " align=center" : null) + ">");
        }

        /// <summary>
        /// Row styled by the opscolor CSS class instead of a bgcolor attribute.
        /// </summary>
        protected void wtr_()
        {
            w("<tr class='opscolor'>");
        }

        /// <summary>
        /// Closes a table opened by wTable, wTable1 or wFormTable's table part.
        /// </summary>
        protected void wtable_()
        {
            w("</table>");
        }

        /// <summary>
        /// White row with centred content.
        /// </summary>
        public void wtrCenter()
        {
            w("<tr bgcolor='white' align='center'>");
        }

        /// <summary>
        /// Row with a caller-chosen background.
        /// </summary>
        public void wtr(string sColor)
        {
            w("<tr bgcolor='" + sColor + "'>");
        }

        /// <summary>
        /// White row whose cells align to the top.
        /// </summary>
        protected void wtrTop()
        {
            w("<tr bgcolor='white' valign='top'>");
        }

        /// <summary>
        /// Row with a caller-chosen background and centred content.
        /// </summary>
        public void wtrc(string sColor)
        {
            w("<tr bgcolor='" + sColor + "' align='center'>");
        }

        /// <summary>
        /// Alternates by iTrCount: a count of 0 (the first row after wTable) gives the light
        /// TRAcolor, 1 gives white, 2 light again, and so on. Each call advances the count.
        /// </summary>
        public void wtra()
        {
            if ((iTrCount++) % 2 == 0)
                w("<tr bgcolor='" + TRAcolor + "'>");
            else
                w("<tr bgcolor='white'>");
        }

        /// <summary>
        /// Same alternation as wtra, with centred content.
        /// </summary>
        public void wtrac()
        {
            if ((iTrCount++) % 2 == 0)
                w("<tr bgcolor='" + TRAcolor + "' align='center'>");
            else
                w("<tr bgcolor='white' align='center'>");
        }

        /// <summary>
        /// Opens both a form and a table. wFormEnd closes them in reverse order, so the two calls
        /// must be paired.
        /// </summary>
        public void wFormTable(string sAction)
        {
            w("<form action='" + sAction + "' method='post'>");
            w("<table border=0 cellspacing=1 cellpadding=3>");
        }

        /// <summary>
        /// The text is HTML-encoded; the tag name is not.
        /// </summary>
        protected void wTag(string tagName, string text)
        {
            w("<" + tagName + ">" + Server.HtmlEncode(text) + "</" + tagName + ">");
        }

        /// <summary>
        /// Same as wTag, but flushed at once.
        /// </summary>
        protected void wfTag(string tagName, string text)
        {
            wf("<" + tagName + ">" + Server.HtmlEncode(text) + "</" + tagName + ">");
        }

        /// <summary>
        /// Writes each inner sequence as one centred row of cells. No row is treated as a header,
        /// and the table is closed at the end.
        /// </summary>
        protected void wHtmlTable(IEnumerable<IEnumerable<string>> rows)
        {
            wTable();
            foreach (var tds in rows)
            {
                wtrCenter();
                foreach (var s in tds)
                    wtd(s);
                w("</tr>");
            }
            w("</table>");
        }

        /// <summary>
        /// Writes the opening tag returned by GetScheduleTable.
        /// </summary>
        public void wScheduleTable()
        {
            w(GetScheduleTable());
        }

        /// <summary>
        /// s is inserted raw into the row tag as extra attributes. Passing "valign=top" gives
        /// &lt;tr class='opscolor' valign=top &gt;.
        /// </summary>
        public void wScheduleTableRow(string s)
        {
            w(GetScheduleTableRow(s));
        }

        public void wScheduleTableRow()
        {
            wScheduleTableRow(string.Empty);
        }

        /// <summary>
        /// The opening table tag shared by the schedule and report forms.
        /// </summary>
        public string GetScheduleTable()
        {
            return "<table border=0 cellpadding=5 cellspacing=2>";
        }

        /// <summary>
        /// The string form of wScheduleTableRow, for callers that build HTML in a StringBuilder.
        /// </summary>
        public string GetScheduleTableRow(string s)
        {
            return "<tr class='opscolor' " + s + " >";
        }

        public string GetScheduleTableRow()
        {
            return GetScheduleTableRow(string.Empty);
        }

        /// <summary>
        /// Closes the table and form opened by wFormTable.
        /// </summary>
        public void wFormEnd()
        {
            w("</table></form>");
        }

        /// <summary>
        /// A null value becomes an empty box, and double quotes are escaped so the value attribute
        /// stays intact. The whole labelled row is written in one call.
        /// </summary>
        public void wFormInput(string sTitle, string sName, string sValue, int iSize)
        {
            if (sValue == null)
                sValue = "";
            else
                sValue = sValue.Replace("\"", "&quot;");
            w("<tr class='opscolor'><td>" + sTitle + ":</td><td><input name='" + sName + "' value=\"" + sValue + "\" size=" + iSize + "></td></tr>");
        }

        /// <summary>
        /// Same as the sized overload, without a size.
        /// </summary>
        public void wFormInput(string sTitle, string sName, string sValue)
        {
            if (sValue == null)
                sValue = "";
            else
                sValue = sValue.Replace("\"", "&quot;");
            w("<tr class='opscolor'><td>" + sTitle + ":</td><td><input name='" + sName + "' value=\"" + sValue + "\"></td></tr>");
        }

        /// <summary>
        /// Adds an id equal to the name, so scripts can find the box.
        /// </summary>
        public void wFormInput2(string sTitle, string sName, string sValue)
        {
            if (sValue == null)
                sValue = "";
            else
                sValue = sValue.Replace("\"", "&quot;");
            w("<tr class='opscolor'><td>" + sTitle + ":</td><td><input name='" + sName + "' id='" + sName + "' value=\"" + sValue + "\"></td></tr>");
        }

        /// <summary>
        /// The description after the box is written unencoded.
        /// </summary>
        public void wFormInput(string sTitle, string sName, string sValue, string sDesc)
        {
            if (sValue == null)
                sValue = "";
            else
                sValue = sValue.Replace("\"", "&quot;");
            w("<tr class='opscolor'><td>" + sTitle + ":</td><td><input name='" + sName + "' value=\"" + sValue +
                "\">&nbsp;" + sDesc + "</td></tr>");
        }

        /// <summary>
        /// Writes a labelled form row holding a dropdown built by wSelect.
        /// </summary>
        public void wFormSelect(string sTitle, string sName, string sValue, List<string> asValues)
        {
            w("<tr class='opscolor'><td>" + sTitle + ":</td><td>");
            wSelect(sName, sValue, asValues);
            w("</td></tr>");
        }

        /// <summary>
        /// Same as the full overload, with no extra attributes.
        /// </summary>
        public void wSelect(string name, string selectedValue, IEnumerable<string> values)
        {
            wSelect(name, selectedValue, values, null);
        }

        /// <param name="name">Also used for Id</param>
        public void wSelect(string name, string selectedValue, IEnumerable<string> values, string attrs)
        {
            // attrs is appended directly after the id attribute with no separator, so callers must
            // start it with a space, as in " onchange='...'".
            w("<select name='" + name + "'  id='" + name + "'" + attrs + ">");

            foreach (string value in values)
            {
                w("<option");
                w(" value='" + value + "'");
                // Each value is used as both the option value and its visible text. Selection
                // needs an exact, case-sensitive match.
                if (value == selectedValue)
                    w(" selected");
                w(">" + value + "</option>");
            }

            w("</select>");
        }

        /// <summary>
        /// Writes the title, then a dropdown preselected from the request (or the default). It
        /// returns that value so the page can act on the current choice.
        /// </summary>
        public string wqSelect1(string title, string name, IEnumerable<string> values, string defaultValue)
        {
            w(title);
            string selectedValue = q(name, defaultValue);
            wSelect(name, selectedValue, values);
            return selectedValue;
        }

        public string wqSelect2(string name, string defaultValue, string[] options)
        {
            return wqSelect2(name, defaultValue, options, null);
        }

        /// <summary>
        /// options is a flat list of value and text pairs. The selected value is taken from the
        /// request when present.
        /// </summary>
        public string wqSelect2(string name, string defaultValue, string[] options, string attributes)
        {
            // value1,text1,value2,text2,...

            string selectedValue = q(name, defaultValue);

            // As in wSelect, the attributes must begin with a space. Unlike wSelect, no id is
            // written.
            w("<select name='" + name + "'" + attributes + ">");

            // Stepping by two up to Length−1 ignores a trailing unpaired entry. For example,
            // {"a","A","b"} gives only the option a/A.
            for (int i = 0; i < options.Length - 1; i += 2)
            {
                string value = options[i];
                string text = options[i + 1];
 
                w("<option value='" + value + "'");
                if (value == selectedValue)
                    w(" selected");
                w(">" + text + "</option>");
            }

            w("</select>");
            return selectedValue;
        }

        /// <summary>
        /// A form row whose single cell spans both columns and centres the submit button.
        /// </summary>
        public void wFormSubmit(string sTitle, string sName)
        {
            w("<tr class='opscolor'><td colspan='2' align='center'><input type='submit' name='" + sName + "' value='" + sTitle + "'></td></tr>");
        }

        /// <summary>
        /// The button calls the browser's history.go(-1), so it returns to the previous page
        /// without a server round trip. Its caption comes from string key 710.
        /// </summary>
        public void wButtonBack()
        {
            w("<input type=button class='menubutton' value=' " + StringName(710) + " ' onClick='JavaScript: history.go(-1);'>");
        }

        /// <summary>
        /// Wraps the back button in its own form, for pages that are not already inside one.
        /// </summary>
        public void wFormButtonBack()
        {
            w("<form>");
            wButtonBack();
            w("</form>");
        }

        /// <summary>
        /// Unlike the string overload, this one does not check that the target file exists.
        /// </summary>
        public void wButtonLink(DDK eKey, string sLocation)
        {
            string sName = StringName(eKey);
            w("<div class='menubuttonlink'><nobr>&nbsp;&nbsp;" +
                "<a href='" + sLocation + "'>" + sName + "</a>&nbsp;&nbsp;</nobr></div>&nbsp; ");
        }

        /// <summary>
        /// Writes nothing when a relative target page is missing from the site, so menus hide links
        /// to pages that are not installed. Links starting with javascript: bypass the check.
        /// </summary>
        public void wButtonLink(string title, string href)
        {
            try
            {
                // Check file exists if relative URL 
                if (!href.StartsWith("javascript:"))
                {
                    // A missing file ends the method before any output.
                    if (!DoesAspxFileExist(href))
                        return;
                }

            }
            catch (Exception exception)
            {
                // A failed check is logged and the method continues, so the link is still written.
                TraceUtil.LogError(exception);
            }

            w(HtmlButtonLink(title, href));
        }

        /// <summary>
        /// Static, so it can build the markup without a page instance.
        /// </summary>
        public static string HtmlButtonLink(string title, string href)
        {
            return "<div class='menubuttonlink'><nobr>&nbsp;&nbsp;" +
                "<a href='" + href + "'>" + title + "</a>&nbsp;&nbsp;</nobr></div>&nbsp; ";
        }

        /// <summary>
        /// Only the path part is checked. For example, "Printers.aspx?P_ID=3" is tested as
        /// "Printers.aspx".
        /// </summary>
        protected bool DoesAspxFileExist(string sLocation)
        {
            // Check for '?' param list and erase it
            int questionMarkIndex = sLocation.IndexOf('?');
            // A '?' at position 0 is not treated as a query start, because the test is > 0.
            if (questionMarkIndex > 0)
                sLocation = sLocation.Substring(0, questionMarkIndex);
            return DoesFileExistCached(sLocation);
        }

        /// <summary>
        /// Results are stored in a static dictionary that lasts for the whole application. A page
        /// added or removed later keeps its first result until the application restarts.
        /// </summary>
        protected bool DoesFileExistCached(string fileName)
        {
            if (dFileExists == null)
                dFileExists = new SortedDictionary<string, bool>();

            // The key is the path exactly as passed in, so different spellings of the same page
            // are looked up and cached separately.
            if (!(dFileExists.ContainsKey(fileName)))
                dFileExists[fileName] = FileExistsAnyCase(Server.MapPath(fileName));

            return dFileExists[fileName];
        }

        /// <summary>
        /// Shared by all requests. It is created on first use by DoesFileExistCached.
        /// </summary>
        private static SortedDictionary<string, bool> dFileExists = null;

        // as on Windows, a file name in any letter case
        static bool FileExistsAnyCase(string path)
        {
            // File.Exists is tried first. Only when it fails is the folder listed and each file
            // name compared to the wanted name ignoring case. A missing folder gives false.
            string dir = Path.GetDirectoryName(path);
            return File.Exists(path) || (Directory.Exists(dir) && Array.Exists(Directory.GetFiles(dir),
                f => string.Equals(Path.GetFileName(f), Path.GetFileName(path), StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// Key iKey provides the button caption through StringName, and the Name of its entry with
        /// index 1 in DataDict provides the link target. The link then goes through the file check.
        /// </summary>
        public void wButtonLink(int iKey)
        {
            wButtonLink(StringName(iKey), DataDict.GetString1(iKey, 1).Name);	// (key , link)
        }

        /// <summary>
        /// Uses the same data-dictionary link target as wButtonLink(int), but writes a plain anchor
        /// with a tooltip and no file check.
        /// </summary>
        protected void wKeyLink(int iKey)
        {
            wKeyLink(iKey, DataDict.GetString1(iKey, 1).Name);
        }

        /// <summary>
        /// Adds _back= with the back key's link target, so the opened page can return to it.
        /// </summary>
        protected void wKeyLink(int iKey, int iKeyBack)
        {
            wKeyLink(iKey, DataDict.GetString1(iKey, 1).Name + "?_back=" + DataDict.GetString1(iKeyBack, 1).Name);
        }

        protected void wKeyLink(int iKey, string sHref)
        {
            string sTitle = null, sDescription = null;
            // GetString fills both the title and the description. The description becomes the
            // tooltip.
            GetString(iKey, ref sTitle, ref sDescription);
            w("<a href='" + sHref + "' title='" + sDescription + "'>" + sTitle + "</a>");
        }

        /// <summary>
        /// One gap of four non-breaking spaces.
        /// </summary>
        public void wDistance()         // empty space
        {
            w("&nbsp;&nbsp;&nbsp;&nbsp;");
        }

        /// <summary>
        /// Writes n gaps of four non-breaking spaces; 0 or less writes nothing.
        /// </summary>
        public void wDistance(int n)
        {
            for (int i = 0; i < n; i++)
                w("&nbsp;&nbsp;&nbsp;&nbsp;");
        }

        /// <summary>
        /// A vertical bar with a non-breaking space on each side, for separating inline links.
        /// </summary>
        public void wSeparator()
        {
            w("&nbsp;|&nbsp;");
        }

        /// <summary>
        /// Lists groups straight from the database. The first option is "All" with value 0, and it
        /// is selected when the caller passes 0.
        /// </summary>
        public void wSelectPrinterGroup(string sSelectName, int iSelectedP_ID)
        {
            using (PsvDatabase db = PSVDB.New())
            {
                // Type 1 rows are groups; they are read in name order.
                db.GetReader("select [P_ID],[Name],[Status] from [Printer] where [Type]=1 order by [Name]");
                w("<select name=" + sSelectName + ">");
                w("<option value=0");
                if (iSelectedP_ID == 0)
                    w(" selected");	// " SELECTED "
                w(">All</option>");
                while (db.Read())
                {
                    int iStatus = db.ReadInt0("Status");
                    // Groups with any other status are read but not written to the list.
                    if (iStatus == 0) // active group
                    {
                        int iP_ID = db.ReadInt0("P_ID");
                        string sGroupName = db.ReadStrE("Name");

                        w("<option value=" + iP_ID);
                        if (iP_ID == iSelectedP_ID)
                            w(" selected");	// " SELECTED "
                        w(">" + sGroupName + "</option>");
                    }
                }
                w("</select>");
            }
        }

        /// <summary>
        /// Same as the full overload, with no change handler and no printer counts.
        /// </summary>
        public PSVPrinter wPrinterGroupSelect(string sName)
        {
            return wPrinterGroupSelect(sName, null);
        }

        /// <summary>
        /// A value in the request is stored in the session under "page:name" (for example
        /// "Printers:PrnGrp") and returned. A missing field returns the last stored value, which is
        /// null if none was stored. A posted empty string counts as present and overwrites it.
        /// </summary>
        protected string qses(string sPage, string sName)	// input from request or last from session
        {
            string sSessionname = sPage + ":" + sName;

            string sValue = q(sName);
            if (sValue == null)
                sValue = (string)Session[sSessionname];
            else
                Session[sSessionname] = sValue;
            return sValue;
        }

        /// <summary>
        /// Tested lazily on first read, so the user agent is parsed only for pages that need it.
        /// </summary>
        protected bool supportedMultiSelect
        {
            get
            {
                if (!_browserInspected)
                {
                    InspectBrowserType();
                }
                return _supportedMultiSelect;
            }
        }

        /// <summary>
        /// Defaults to true, so multi-row lists are used unless InspectBrowserType finds an iPad or
        /// iPhone.
        /// </summary>
        private bool _supportedMultiSelect = true;

        private void InspectBrowserType()
        {
            string userAgent = System.Web.HttpContext.Current.Request.ServerVariables["HTTP_USER_AGENT"];
            // Matches only the "(iPad;" and "(iPhone;" forms after the first character of the user
            // agent. A missing user agent counts as neither.
            bool isIPhoneOrIPad = userAgent != null && (userAgent.IndexOf("(iPad;") > 0 || userAgent.IndexOf("(iPhone;") > 0);
            _supportedMultiSelect = !isIPhoneOrIPad;
            _browserInspected = true;
        }

        /// <summary>
        /// Show Printer Group selection
        /// </summary>
        /// <param name="sSelectName">Select / id name</param>
        public PSVPrinter wPrinterGroupSelect(string sSelectName, string sOnClick)
        {
            return wPrinterGroupSelect(sSelectName, sOnClick, false);
        }

        /// <summary>
        /// Starts at -1, so no group option is marked selected until wPrinterGroupSelect sets it.
        /// It must be set before PrinterSubgroupOption runs, because that method reads it to mark
        /// the selected option.
        /// </summary>
        protected int iSelectedGroupP_ID = -1;

        /// <summary>
        /// Resolves the chosen group from the request or the session, then builds the options for
        /// the whole group tree into a buffer and writes a sized select. It returns the chosen
        /// group, or the root group (id 0) when nothing valid is chosen.
        /// </summary>
        public PSVPrinter wPrinterGroupSelect(string sSelectName, string sOnClick, bool bShowCount)
        {
            // Write HTML for printer group

            PSVPrinter pRoot = d.GetPrinter(0);
            PSVPrinter pSelectedGroup = null;

            // The search text is read from the request and passed into the option builder.
            string sSearchName = RequestStr("PrinterGroupSearch");

            // input from request or last from session
            string sSelectedGroupP_ID = qses("Printers", sSelectName);

            // int.TryParse writes the field even when it fails, setting it to 0. A null from qses
            // passes the != "" test and then fails the parse the same way.
            if (sSelectedGroupP_ID != "" && int.TryParse(sSelectedGroupP_ID, out iSelectedGroupP_ID))
                pSelectedGroup = d.GetPrinter(iSelectedGroupP_ID);
            // An unknown id or a failed parse falls back to the root group, so callers always
            // receive a group.
            if (pSelectedGroup == null)
            {
                iSelectedGroupP_ID = 0;        // no selection
                pSelectedGroup = d.GetPrinter(0);
            }

            // calculate size

            System.Text.StringBuilder sbOptions = new System.Text.StringBuilder();
            // The options are built first so their count is known before the select tag, which
            // needs it for its size, is written.
            int iOptions = PrinterSubgroupOption(pRoot, 0, sSearchName, sbOptions, bShowCount);

            // Capped at six, so a long tree shows as a six-row list box that scrolls.
            if (iOptions > 6)
                iOptions = 6;

            // In the "ez" edition no list is written, but the session choice is still stored and
            // the group is still returned.
            if (Edition != "ez")
            {
                // The size attribute is written only where multi-row lists are supported. On iPad
                // or iPhone a plain dropdown appears.
                w("<select name='" + sSelectName + "'" + (supportedMultiSelect ? " size='" + iOptions + "'" : null));
                if (sOnClick != null)
                    w(" onchange='" + sOnClick + "'");
                w(">");
                w(sbOptions.ToString());
                w("</select>");
            }
            return pSelectedGroup;
        }

        /// <summary>
        /// Write printer group from request received or first printer group (sort by group sort id)
        /// </summary>
        /// <param name="sName"></param>
        /// <returns></returns>
        protected PSVPrinter SelectedPrinterGroup(string sName)
        {
            // Unlike wPrinterGroupSelect, the session is not consulted. A missing field returns
            // null without output, while a bad or unknown id writes a warning and returns null.
            string sSelectedGroupP_ID = RequestStr(sName);
            if (string.IsNullOrEmpty(sSelectedGroupP_ID))
                return null;

            int iGroupP_ID = 0;
            if (!(int.TryParse(sSelectedGroupP_ID, out iGroupP_ID)))
            {
                w("Wrong printer group?");
                return null;
            }

            PSVPrinter pSelectedGroup = d.GetPrinter(iGroupP_ID);
            if (pSelectedGroup == null)
            {
                w("Wrong printer group?");
                return null;
            }
            return pSelectedGroup;

        }

        /// <summary>
        /// Walks the group tree depth-first and counts the groups whose name or location contains
        /// the search text, ignoring case. Each match is stored in pSearchedGroup, so the last
        /// match visited remains there.
        /// </summary>
        private int FindMatchingPrinterGroup(PSVPrinter pGroup, int iLevel, string sSearchName)
        {
            // returns total groups matching sSearchName
            // Note: only last matching group is returned in pSearchedGroup

            int iCountPrinters = pGroup.Printers.Count;

            // A group without printers returns 0 at once, and its subgroups are not visited.
            if (iCountPrinters == 0)
                return 0;

            int iMatches = 0;
            // An empty search matches every visited group. Because && binds tighter than ||, the
            // location test runs only when Location is not null.
            if (sSearchName == "" || pGroup.Name.IndexOf(sSearchName, StringComparison.InvariantCultureIgnoreCase) >= 0
                || pGroup.Location != null && pGroup.Location.IndexOf(sSearchName, StringComparison.InvariantCultureIgnoreCase) >= 0)
            {
                pSearchedGroup = pGroup;
                iMatches++;
            }

            if (pGroup.alSubGroups != null)
                foreach (PSVPrinter p in pGroup.alSubGroups)
                    iMatches += FindMatchingPrinterGroup(p, iLevel + 1, sSearchName);

            return iMatches;
        }

        /// <summary>
        /// Appends one option per group that holds printers, indented by depth, and returns the
        /// number of options added so the caller can size the list.
        /// </summary>
        private int PrinterSubgroupOption(PSVPrinter pGroup, int iLevel, string sSearchName, System.Text.StringBuilder sb, bool bShowCount)
        {
            // returns options with printers

            int iCountPrinters = pGroup.Printers.Count;
            // Empty groups add no option, and their subgroups are skipped too.
            if (iCountPrinters == 0)
            {
                // The buffer is empty only when the first group visited (the root) has no
                // printers, so the list then gets a single All Printers option and reports 1.
                if (sb.Length == 0)
                {
                    sb.Append("{<option value='0' selected>All Printers</option>}");
                    return 1;
                }
                return 0;
            }

            int iTotalOptions = 0;
            sb.Append("<option value='" + pGroup.P_ID + "'");
            // An option is marked selected when its id equals iSelectedGroupP_ID, which
            // wPrinterGroupSelect must set beforehand.
            if (pGroup.P_ID == iSelectedGroupP_ID)
                sb.Append(" selected");
            sb.Append(">");
            // Six non-breaking spaces per level; a group at level 2 gets twelve.
            for (int i = 1; i <= iLevel; i++)
                sb.Append("&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;");
            // The root (id 0) is labelled All Printers. The location is always appended after ";
            // ", so a group without one shows a trailing "; ".
            sb.Append(((pGroup.P_ID == 0) ? "All Printers" : pGroup.Name) + "; " + pGroup.Location);
            // Adds the printer count with a singular or plural word, for example "(1 printer)" or
            // "(3 printers)".
            if (bShowCount)
            {
                sb.Append(" (" + iCountPrinters + " ");
                sb.Append((iCountPrinters > 1) ? "printers" : "printer");
                sb.Append(")");
            }
            sb.Append("</option>");
            iTotalOptions++;

            if (pGroup.alSubGroups != null)
                foreach (PSVPrinter p in pGroup.alSubGroups)
                    iTotalOptions += PrinterSubgroupOption(p, iLevel + 1, sSearchName, sb, bShowCount);

            return iTotalOptions;
        }

        /// <summary>
        /// Looks the printer up by id and returns its value for the key, or null when the printer
        /// is unknown. The extra outputs of the printer's own VarValQ are discarded.
        /// </summary>
        public string VarValQ(int iP_ID, int iKey)
        {
            int iReturnKeyNotUsed = 0, iAgeNotUsed = 0;
            PSVPrinter p = d.GetPrinter(iP_ID);
            if (p == null)
                return null;
            return p.VarValQ(iKey, out iReturnKeyNotUsed, out iAgeNotUsed);
        }

        /// <summary>
        /// Same as the four-argument overload, with the returned key and age discarded.
        /// </summary>
        public string VarValQ(PSVPrinter p, int iKey)
        {
            int iReturnKeyNotUsed = 0, iAgeNotUsed = 0;
            return VarValQ(p, iKey, out iReturnKeyNotUsed, out iAgeNotUsed);
        }

        /// <summary>
        /// The outputs are reset to 0 first, so they are defined even when p is null and null is
        /// returned.
        /// </summary>
        public string VarValQ(PSVPrinter p, int iKey, out int iReturnKey, out int iAge)
        {
            iReturnKey = 0; iAge = 0;
            if (p == null)
                return null;
            return p.VarValQ(iKey, out iReturnKey, out iAge);
        }

        /// <summary>
        /// Null-safe wrapper over the printer's own VarValQC.
        /// </summary>
        public string VarValQC(PSVPrinter p, KeyElement ke)
        {
            // result from varval returns N/A if value not found

            if (p != null)
                return p.VarValQC(ke);
            return null;
        }

        /// <summary>
        /// Null-safe wrapper over the printer's own VarValQCE for a key element.
        /// </summary>
        public string VarValQCE(PSVPrinter p, KeyElement ke)
        {
            if (p != null)
                return p.VarValQCE(ke);
            return null;
        }

        /// <summary>
        /// Null-safe wrapper for a numeric key, passing false as the printer method's second
        /// argument.
        /// </summary>
        public string VarValQCE(PSVPrinter p, int iKey)
        {
            if (p != null)
                return p.VarValQCE(iKey, false);
            return null;
        }

        /// <summary>
        /// An unknown id gives a null printer, which the overload above turns into null.
        /// </summary>
        public string VarValQCE(int iP_ID, int iKey)
        {
            /// Returns NULL if not found

            return VarValQCE(d.GetPrinter(iP_ID), iKey);
        }

        public string VarValQC100E(PSVPrinter p, int iKey)
        {
            // Passes false as the printer method's second argument.
            return p.VarValQC100E(iKey, false);
        }

        /// <summary>
        /// An unknown printer id gives an empty string here, where VarValQCE(int, int) gives null.
        /// </summary>
        public string VarValQC100E(int iP_ID, int iKey)
        {
            PSVPrinter p = d.GetPrinter(iP_ID);
            if (p == null)
                return string.Empty;
            return VarValQC100E(p, iKey);
        }

        /// <summary>
        /// Returns true with a value when the key or one of its sub-variables has a stored non-null
        /// value. It returns true with null when such a key is stored but has no value, and false
        /// when none is stored. CheckCondX uses the false case to report "no data".
        /// </summary>
        public bool VarValX(PSVPrinter p, int iKey, out string sValue)
        {
            bool bSynOk = false;

            KeyElement ke = DataDict.GetKey(iKey);

            if (p.VarValContainsKey(iKey))
            {
                // The main key is used only when it has an OID or the printer's protocol is PJL.
                // Otherwise only its sub-variables are tried.
                if ((ke != null && ke.sOID != null && ke.sOID != "") || p.Protocol == "PJL")
                {
                    sValue = p.GetVarValValue(iKey);
                    if (sValue != null)
                        return true;
                    // The key was found but held null. This is remembered so the result can still
                    // say data exists.
                    bSynOk = true;
                }
            }

            // Sub-variables are tried in their listed order, and the first non-null value wins.
            foreach (KeyElement keSub in ke.alSubVars)
            {
                if (p.VarValContainsKey(keSub.iKey))
                {
                    sValue = p.GetVarValValue(keSub.iKey);
                    if (sValue != null)
                        return true;
                    bSynOk = true;
                }
            }

            // Nothing usable was found; the result tells whether any key was at least present.
            sValue = null;
            return bSynOk;
        }

        public string VarValS(PSVPrinter p, int iKey)
        {
            if (p == null || p.VarValIsNull() || !p.VarValContainsKey(iKey))
                return "";
            return p.GetVarValValue(iKey);
        }

        /// <summary>
        /// Checks condition for certain numeric printer
        /// </summary>
        /// <param name="p"></param>
        /// <param name="iCond"></param>
        /// <returns>1:Ok, -1:Not Ok, 0:no data found</returns>
        public int CheckCondX(PSVPrinter p, int iCond)
        {
            try
            {
                // Returns 1 when the condition holds, -1 when it fails and 0 when there is not
                // enough data. Logical relations combine these recursively. An unknown condition
                // id gives 0.
                ConditionElement ce = DataDict.GetCondition(iCond);
                if (ce == null)
                    return 0;

                // Only the value-comparing relations use ce.Key. The logical relations use Cond1,
                // Cond2 or the id list in ce.Value.
                int iKey = ce.Key;

                switch (ce.Relation)
                {
                    case 1:     // = (equal)
                        {
                            string sValue;
                            if (!VarValX(p, iKey, out sValue))
                                return 0;
                            // Compared after trimming and upper-casing both sides, so " ready"
                            // equals "READY". A key stored without a value gives -1, not 0.
                            return (sValue != null && ce.Value.ToUpper().Trim() == sValue.ToUpper().Trim()) ? 1 : -1;
                        }

                    case 2:     // like
                        {
                            string sValue;
                            if (!VarValX(p, iKey, out sValue))
                                return 0;
                            // A substring test that ignores case. For example, the printer value
                            // "Toner Low" with ce.Value "low" gives 1.
                            return (sValue != null && sValue.IndexOf(ce.Value.Trim(), StringComparison.InvariantCultureIgnoreCase) >= 0) ? 1 : -1;
                        }
                    case 3:     // AND
                        {
                            int iTest1 = CheckCondX(p, ce.Cond1);
                            int iTest2 = CheckCondX(p, ce.Cond2);
                            // Either side without data makes the whole AND unknown; for example,
                            // results 1 and 0 give 0.
                            if (iTest1 == 0 || iTest2 == 0)
                                return 0;
                            return (iTest1 == 1 && iTest2 == 1) ? 1 : -1;
                        }

                    case 4:     // OR
                        {
                            int iTest1 = CheckCondX(p, ce.Cond1);
                            int iTest2 = CheckCondX(p, ce.Cond2);
                            // As with AND, any unknown side makes the result 0, even when the
                            // other side is 1. For example, results 1 and 0 give 0.
                            if (iTest1 == 0 || iTest2 == 0)
                                return 0;
                            return (iTest1 == 1 || iTest2 == 1) ? 1 : -1;
                        }

                    case 5:     // NOT (Reverse)
                        {
                            // Negation swaps 1 and -1 and leaves 0 as 0.
                            return -CheckCondX(p, ce.Cond1);
                        }

                    case 6:     // Yes
                        return 1;

                    case 7:     // No
                        return -1;

                    case 8:     // Is AND enabled options
                        // ce.Value holds a comma list of condition ids. The first result that is
                        // not 1 (0 or -1) is returned at once. Items that are not numbers are
                        // skipped, so an empty list gives 1.
                        foreach (string sCond in ce.Value.Split(','))
                        {
                            int iCond1;
                            if (int.TryParse(sCond, out iCond1))
                            {
                                int i1 = CheckCondX(p, iCond1);
                                if (i1 <= 0) return i1;
                            }
                        }
                        return 1;

                    case 9:     // Is OR enabled options
                        // The first result that is 0 or 1 is returned at once, so an unknown item
                        // ends the search with 0. Only when every numeric item gives -1, or the
                        // list is empty, is -1 returned.
                        foreach (string sCond in ce.Value.Split(','))
                        {
                            int iCond1;
                            if (int.TryParse(sCond, out iCond1))
                            {
                                int i1 = CheckCondX(p, iCond1);
                                if (i1 >= 0) return i1;
                            }
                        }
                        return -1;

                    case 10:    // >
                        {
                            string sValue;
                            if (!VarValX(p, iKey, out sValue))
                                return 0;
                            if (sValue == null) return -1;
                            // Conversion.Val reads the leading number and ignores the rest, so "30
                            // ppm" reads as 30 and "abc" as 0. For example, "30 ppm" > "25" gives
                            // 1. The next three relations use the same conversion.
                            return (Microsoft.VisualBasic.Conversion.Val(sValue) > Microsoft.VisualBasic.Conversion.Val(ce.Value)) ? 1 : -1;
                        }

                    case 11:    // <
                        {
                            string sValue;
                            if (!VarValX(p, iKey, out sValue))
                                return 0;
                            if (sValue == null) return -1;
                            // Less-than comparison with the same Val conversion.
                            return (Microsoft.VisualBasic.Conversion.Val(sValue) < Microsoft.VisualBasic.Conversion.Val(ce.Value)) ? 1 : -1;
                        }

                    case 12:    // >=
                        {
                            string sValue;
                            if (!VarValX(p, iKey, out sValue))
                                return 0;
                            if (sValue == null) return -1;
                            // Greater-or-equal comparison with the same Val conversion.
                            return (Microsoft.VisualBasic.Conversion.Val(sValue) >= Microsoft.VisualBasic.Conversion.Val(ce.Value)) ? 1 : -1;
                        }

                    case 13:    // <=
                        {
                            string sValue;
                            if (!VarValX(p, iKey, out sValue))
                                return 0;
                            if (sValue == null) return -1;
                            // Less-or-equal comparison with the same Val conversion.
                            return (Microsoft.VisualBasic.Conversion.Val(sValue) <= Microsoft.VisualBasic.Conversion.Val(ce.Value)) ? 1 : -1;
                        }

                    case 14:    // Numeric !Zero check
                        {
                            string sValue;
                            if (!VarValX(p, iKey, out sValue))
                                return 0;
                            // Returns 1 only when both values convert to the same number, so "0"
                            // and "0.0" match.
                            return (sValue != null && Microsoft.VisualBasic.Conversion.Val(sValue) == Microsoft.VisualBasic.Conversion.Val(ce.Value)) ? 1 : -1;
                        }

                    case 15:    // Check if 1 of several numeric values equals value
                        {
                            string sValue;
                            if (!VarValX(p, iKey, out sValue))
                                return 0;
                            if (sValue == null) return -1;
                            // ce.Value is a comma list of string-table ids. The text at index 3 of
                            // each id is compared exactly with the printer value, and the first
                            // match gives 1.
                            foreach (string sValueItem in ce.Value.Split(','))
                            {
                                int iValueItem;
                                if (int.TryParse(sValueItem, out iValueItem))
                                {
                                    string sS = null, sC = null;
                                    // sS receives the text that must equal the printer value; sC
                                    // is not used.
                                    GetString1(iValueItem, 3, ref sS, ref sC);
                                    if (sS == sValue) return 1;
                                }
                            }

                            return -1;
                        }

                    case 16:    // Check if string contains at least part of value or one field to another
                        {
                            string sValue;
                            if (!VarValX(p, iKey, out sValue))
                                return 0;
                            if (sValue == null || ce.Value == null) return -1;
                            if (ce.Key == 597 || ce.Key == 287) // 597:INDEVICECATEGORY, 287:AVAILABLEFUNCTIONS        
                            {
                                // For these two keys the printer value is itself a comma list, and
                                // each of its items is searched for inside ce.Value. For example,
                                // the printer value "Fax,Scan" against "Copy,Scan" finds "Scan"
                                // and gives 1.
                                foreach (string sValueItem in sValue.Trim().Split(','))
                                    if (ce.Value.IndexOf(sValueItem, 0) >= 0) return 1;
                                return -1;
                            }
                            else
                            {
                                sValue = sValue.Trim();
                                // For other keys, ce.Value is split at commas and each item must
                                // equal the whole trimmed printer value, ignoring case. For
                                // example, "A,B" matches "b".
                                foreach (string sCondValue in ce.Value.Trim().Split(','))
                                    if (string.Compare(sCondValue, sValue, true) == 0) return 1;
                                return -1;
                            }
                        }

                    case 17:    // login user
                        return (iU_ID != "") ? 1 : -1;

                    case 18:
                        return IsUserAdmin ? 1 : -1;

                    case 19:    // Not equal to
                        {
                            string sValue;
                            if (!VarValX(p, iKey, out sValue))
                                return 0;
                            // A culture-aware, case-sensitive comparison. A key stored without a
                            // value gives -1.
                            return (sValue != null && String.Compare(sValue, ce.Value) != 0) ? 1 : -1;
                        }

                    case 20:    // Version Greater than or equal
                        {
                            // The versions are compared as text, not as numbers. For example,
                            // "5.10" sorts before "5.9", so ce.Value "5.9" fails for Version
                            // "5.10".
                            return (string.Compare(Version, ce.Value) >= 0) ? 1 : -1;
                        }

                    case 21:
                        return CheckConditionEnabled(ce) ? 1 : -1;

                    // An unknown relation falls through to the 0 result after the try block.
                    default: break;
                }
            }
            catch (Exception ex)
            {
                // Any exception is logged and turned into 0, so an error counts as "no data"
                // instead of stopping the page.
                TraceUtil.LogError(ex);
            }

            return 0;
        }

        /// <summary>
        /// Delegates to the printer's own CheckCond. A null printer gives false.
        /// </summary>
        public bool CheckCond(PSVPrinter p, int iCond)
        {
            return p != null && p.CheckCond(iCond, false);
        }

        /// <summary>
        /// Write empty HTML tables as a navigation panel. 
        /// </summary>
        public void wDynaTable(string sTableId)
        {
            // table element and menu ribbon
            w("<table border='0' bgcolor='silver' cellspacing='1' cellpadding='2'><tbody id='" + sTableId + "'></tbody></table>");
            // The table body starts empty. Rows are added later by wDynaTr calls, which call the
            // addTr function defined here, so this method must be written before any wDynaTr
            // output.
            w("<script>");

            // create JavaScript function to add TR, make it child of TABLE object
            w("function addTr(id,brcolor,a) {");
            w("\tvar t1=document.getElementById(id);");
            w("\tvar tr=document.createElement('tr'); ");
            w("\tt1.appendChild(tr);");
            w("\ttr.bgColor=brcolor;");

            // TD's
            w("\tfor(var i=0; i<a.length; i++) {");
            w("\t\tvar td=document.createElement('td'); ");
            w("\t\ttr.appendChild(td);");
            // Each cell's HTML is set as given, so wDynaTr's items may contain markup.
            w("     td.innerHTML=a[i];");
            w("\t}");
            w("}");//--function addTr

            w("</script>\r\n");
        }

        /// <summary>
        /// Add new TR with TD's to HTML table
        /// </summary>
        /// <param name="sTableId">Table element ID</param>
        /// <param name="sBgColor">TR background</param>
        /// <param name="lTds">TD's inner HTML</param>
        public void wDynaTr(string sTableId, string sBgColor, List<string> lTds)
        {
            // Dynamically insert TR, TD's raw HTML into TABLE element
            w("<script>addTr('" + sTableId + "','" + sBgColor + "',[");
            // The counter puts a comma before every item except the first, building a JavaScript
            // array literal such as ['a','b'].
            int i = 0;
            foreach (string sTd in lTds)
            {
                if (i > 0) w(",");
                i++;
                // Single quotes are escaped and CR LF pairs become <br> so the item fits in a
                // single-quoted JavaScript string. A null item becomes an empty cell.
                if (sTd != null)
                    w("'" + sTd.Replace("\r\n", "<br>").Replace("'", "\\'") + "'");
                else
                    w("''"); // empty TD
            }
            w("]);</script>\r\n");
        }

        /// <summary>
        /// Defines SetColors, which finds and styles the elements d1–d3 and i1–i3, and Resize,
        /// which sets the bar widths and labels. The page must contain those six elements, and
        /// SetColors must run before Resize.
        /// </summary>
        public void wScriptProgressBars()
        {
            // The first bar wraps every 500 pixels. For example, Resize(730, …) makes d1 230px
            // wide while i1 shows 730.
            w("<script>var d1,d2,d3,i1,i2,i3;" +
                "\tfunction SetColors() {" +
                "\t\td1=document.getElementById('d1');" +
                "\td2=document.getElementById('d2');" +
                "\td3=document.getElementById('d3');" +
                "\td1.style.height='20px';" +
                "\td2.style.height='20px';" +
                "\td3.style.height='20px';" +
                "\td1.style.backgroundColor='PapayaWhip';" +
                "\td2.style.backgroundColor='LightSkyBlue';" +
                "\td3.style.backgroundColor='MediumSpringGreen';" +
                "\ti1=document.getElementById('i1');" +
                "\ti2=document.getElementById('i2');" +
                "\ti3=document.getElementById('i3');" +
                "}" +

                "function Resize(s1,s2,s3) {" +
                "\td1.style.width=(s1 % 500) +'px';" +
                "\ti1.innerHTML=s1;" +
                "\td2.style.width=s2+'px';" +
                "\ti2.innerHTML=s2;" +
                "\td3.style.width=s3+'px';" +
                "\ti3.innerHTML=s3;" +
                "}" +//--function Resize

                "</script>");
        }

        /// <summary>
        /// 
        ///	&lt;div id='ID'>Text&lt;/div>
        ///	&lt;p>&lt;script>SetTrace('Text');&lt;/script>;
        ///	
        /// </summary>
        protected void wTraceBox(string txt)
        {
            // Writes the box with id 'trace' and the SetTrace function that later calls use. The
            // output is flushed so the box appears before slow work begins.
            w("<b><div id='trace' style='background-color:lightcyan;width=300px;text-align:left;'>" + txt + "</div></b>");

            w("<script>");
            w("function SetTrace(txt) {");
            w("\tvar tracebox=document.getElementById('trace');");
            // Passing 'none' hides the box instead of setting its text, which is how
            // ShowSelectPrinters removes it when done.
            w(" if(txt!='none') tracebox.innerHTML=txt; else trace.style.display='none';");
            wf("}</script>");
        }

        protected void wSetTrace(string txt)
        {
            // Needs wTraceBox earlier on the page. Single quotes are escaped for the JavaScript
            // string, and the output is flushed so the update shows at once.
            wf("<script>SetTrace('" + txt.Replace("'", "\\'") + "');</script>");
        }

        protected string[] qsa(string name)
        {
            // Splits the trimmed field with Engine.CSV2Array. A missing field is passed on as "".
            string csv = qs(name);
            return Engine.CSV2Array(csv);
        }

        /// <summary>
        /// For B6300 printers in the group, updates their LPD and memory cells through the page's
        /// SetTd script and ticks a printer's box only when memory is enough and not already
        /// raised. It then writes totals; the last three appear only for the B6300_memsetting
        /// template.
        /// </summary>
        private void ShowAllMemeorySettings(PSVPrinter pGroup, Dictionary<string, PrinterData> dAddress2PrinterData, string sTemplate)
        {
            int iTotalPrinters = 0;
            int iTotalConfiguretable = 0;
            int iTotalResponded = 0;
            int iTotalAlreadyConfigured = 0;
            int iTotalMemoryNotEnough = 0;
            foreach (PSVPrinter p in pGroup.Printers.Values)
            {
                // Only printers whose model is exactly "B6300" are counted or updated.
                if (p.Model != "B6300")
                    continue;
                iTotalPrinters++;
                // The dictionary must already hold this printer's address. ShowSelectPrinters
                // fills it, keyed by the address it resolved.
                PrinterData pdata = dAddress2PrinterData[p.Address];
                if (pdata.responded)
                {
                    iTotalResponded++;
                    string sCurrentLPDsetting;
                    string sCurrentLPDValue;
                    string sMemroryRequired;
                    bool bMemoryAlreadyIncrease;
                    bool bMemoryEnough;
                    // When the settings cannot be read, the printer still counts as responding,
                    // but its cells are left blank.
                    if (B6300Util.GetMemeorySettings(p, out sCurrentLPDsetting, out sCurrentLPDValue, out sMemroryRequired, out bMemoryAlreadyIncrease, out bMemoryEnough))
                    {
                        // emphasize the printer if memory need to increase and no already set
                        bool bSelected = (bMemoryEnough && !bMemoryAlreadyIncrease);
                        if (bSelected)
                            iTotalConfiguretable++;
                        if (!bMemoryEnough)
                            iTotalMemoryNotEnough++;
                        if (bMemoryAlreadyIncrease)
                            iTotalAlreadyConfigured++;
                        // Uses the two-argument SetTd that ShowSelectPrinters defines. Single
                        // quotes are escaped because the values sit inside JavaScript strings.
                        wf("<script>SetTd('p" + p.P_ID + "kLPD','" + sCurrentLPDValue.Replace("'", "\\'") + "');\r\n");
                        wf("SetTd('p" + p.P_ID + "kMU','" + sMemroryRequired.Replace("'", "\\'") + "');\r\n");
                        // The checkbox with id p{P_ID} is set to the bSelected result, so only
                        // printers that need and can take the change end up ticked.
                        wf("document.getElementById('p" + p.P_ID + "').checked=" + (bSelected.ToString().ToLower()) + ";</script>\r\n");

                    }
                }
            }
            wbr("Total Printers: " + iTotalPrinters);
            // Printers that never answered are the total minus those marked as responded.
            wbr("Printers not responding: " + (iTotalPrinters - iTotalResponded));
            if (sTemplate == "B6300_memsetting")
            {
                wbr("Printers already configured: " + iTotalAlreadyConfigured);
                wbr("Printers without enough memory: " + iTotalMemoryNotEnough);
                wbr("Printers to be configured: " + iTotalConfiguretable);
            }
        }

        /// <summary>
        /// Creates the asynchronous SNMP helper used by ShowSelectPrinters. wf and f are passed as
        /// output callbacks, so its messages go to this page. The debug output is requested but not
        /// kept.
        /// </summary>
        protected void InitSnmp1()
        {
            SNMPOutput snmpDebug = null;
            aSNMP = SNMPDataCollect.InitSnmp(bDebug, false, wf, f, out snmpDebug);
        }

        /// <summary>
        /// Thin wrapper over DataDict.GetKey; the result is null for an unknown key.
        /// </summary>
        protected KeyElement GetKeyElement(int iKey)
        {
            return DataDict.GetKey(iKey);
        }

        /// <summary>
        /// Created by InitSnmp1 and disposed at the end of ShowSelectPrinters. Responses collect in
        /// its queue until they are read.
        /// </summary>
        protected AsyncSNMP aSNMP;
        /// <summary>
        /// The synchronous SNMP manager used by VarValSnmp2. It is created lazily by InitSnmp2 and
        /// reused for every query on the page.
        /// </summary>
        protected nsoftware.IPWorks.Snmpmgr snmp2;

        /// <summary>
        /// Sets SNMP version 1 and a 2-second timeout. VarValSnmp2 raises the timeout to 3 before
        /// each query.
        /// </summary>
        protected void InitSnmp2()
        {
            snmp2 = new nsoftware.IPWorks.Snmpmgr();
            snmp2.About = "";
            snmp2.SNMPVersion = nsoftware.IPWorks.SnmpmgrSNMPVersions.snmpvSNMP1;
            snmp2.Config("ForceLocalPort=False");
            snmp2.Timeout = 2;
        }

        /// <summary>
        /// Writes the trace box, then a three-argument SetTd that fills a cell, colours it and
        /// updates the trace box with the count of updated cells and the elapsed time. SetTd(int,
        /// int, string, bool) writes calls to it.
        /// </summary>
        protected void wSetTdScript()
        {
            wTraceBox(StringName(DDK.Scanning_Network) + " ...");

            w("<script>var iCount=0; var dtStart=new Date();");
            w("function SetTd(id,txt,bgcolor){try{");
            w("\tvar td=document.getElementById(id);");
            w(" td.innerHTML=txt;");
            w(" td.bgColor=bgcolor;");
            w(" var dtNow=new Date(); var tDiff=dtNow.getTime()-dtStart.getTime(); ");
            w("\tvar tracebox=document.getElementById('trace');");
            // The elapsed time is shown in seconds; for example, tDiff 2500 shows as 2.5 sec.
            w(" tracebox.innerHTML = ' " + StringName(DDK.Printers) + ": ' + (++iCount) + ' " + StringName(DDK.Time) +
                ": ' + tDiff/1000 + ' sec.';");
            // Errors such as a missing element are swallowed, so one absent cell does not stop
            // later updates.
            w("}catch(e){}} </script>");
        }

        /// <summary>
        /// Read from configuration on first use and kept for the rest of the page.
        /// </summary>
        protected string sSetTdRefreshedColor = null,
            sSetTdChangedColor = null;

        /// <summary>
        /// Writes a flushed script call that updates one cell as soon as a value arrives. A changed
        /// value uses the "changed" colour, otherwise the "refreshed" colour.
        /// </summary>
        protected void SetTd(int iP_ID, int iKey, string sValue, bool bChanged)
        {
            if (sSetTdRefreshedColor == null)
                sSetTdRefreshedColor = PsvConfig.Read(4361); // 4361: SetTdRefreshedColor
            if (sSetTdChangedColor == null)
                sSetTdChangedColor = PsvConfig.Read(4362); // 4362: SetTdChangedColor

            string bgcolor = bChanged ? sSetTdChangedColor : sSetTdRefreshedColor;
            // The cell id is "p" + P_ID, plus "k" + key unless the key is 0; P_ID 12 with key 1321
            // gives "p12k1321". Single quotes are escaped and line feeds removed so the value fits
            // the script string.
            wf("<script>SetTd('p" + iP_ID + ((iKey == 0) ? null : "k" + iKey) + "','" + sValue.Replace("'", "\\'").Replace("\n", string.Empty) + "','" + bgcolor + "');</script>");
        }

        /// <summary>
        /// Same as the full overload, with the status-changed flag discarded.
        /// </summary>
        protected string VarValSnmp2(OBTAVEL.Common.PSVPrinter p, int iKey, string sDefault, out int iKeyUsed, bool bDoSubKeys)
        {
            bool bStatusChanged;
            return VarValSnmp2(p, iKey, sDefault, out iKeyUsed, bDoSubKeys, out bStatusChanged);
        }

        /// <summary>
        /// Queries one key from the printer over SNMP and records the answer with UpdateVarVal.
        /// Keys 1321 and 1322 are walked as a table and joined with commas. Other keys are read
        /// with a direct get, then through their sub-keys if asked. It returns the value read, or
        /// null.
        /// </summary>
        protected string VarValSnmp2(OBTAVEL.Common.PSVPrinter p, int iKey, string sDefault, out int iKeyUsed, bool bDoSubKeys, out bool bStatusChanged)
        {
            bStatusChanged = false;
            // Creates the manager on first use, so pages that never query over SNMP do not create
            // one.
            if (snmp2 == null) InitSnmp2();

            KeyElement ke = DataDict.GetKey(iKey);

            // Starts as the requested key; only a sub-key answer changes it.
            iKeyUsed = iKey;

            // check for condition keys
            if (ke == null)
                return null;

            // Overrides the 2-second timeout set in InitSnmp2.
            snmp2.Timeout = 3;

            snmp2.RemoteHost = Engine.GetIpAddress(p);

            snmp2.Community = p.GetCommunity();

            snmp2.ObjCount = 1;

            // Only these two keys are walked with get-next requests, starting at the key's OID.
            if (iKey == 1321 || iKey == 1322)
            {
                // extra buggy unit handling
                string sOID = ke.sOID;
                snmp2.ObjId[1] = sOID;
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                bool bOk = false;
                // At most 100 steps, which bounds the walk even if the device keeps returning OIDs
                // under the same prefix.
                for (int i = 0; i < 100; i++)
                {
                    try
                    {
                        snmp2.ObjValue[1] = "";
                        snmp2.ObjType[1] = nsoftware.IPWorks.SnmpmgrObjTypes.otNull;
                        // ObjId[1] is never reset inside the loop, so each request continues from
                        // the OID the previous answer returned.
                        snmp2.SendGetNextRequest();
                        bOk = true;

                        if (snmp2.ErrorStatus != 0) break;

                        string sOID1 = snmp2.ObjId[1];

                        string sValue = snmp2.ObjValue[1];

                        // The walk stops once the returned OID leaves the starting OID's subtree,
                        // or is shorter than it.
                        if (sOID1.Length < sOID.Length || sOID1.Substring(0, sOID.Length) != sOID)
                            break; // end of OID's

                        if (iKey == 1321)
                        {
                            int iValue;
                            // For key 1321, entries that are not positive integers are left out.
                            // For example, answers "3", "0" and "7" give "3,7".
                            if (!int.TryParse(sValue, out iValue) || iValue <= 0)
                                continue; // skip empty statuses
                        }

                        if (sb.Length > 0) sb.Append(",");
                        sb.Append(sValue);
                    }
                    catch
                    {
                        // Any exception ends the walk. bOk still shows whether an earlier request
                        // succeeded, and values collected so far are kept.
                        break;
                    }
                }

                string sOidValue;
                if (bOk)
                {
                    // for distribution check if cannot go online and if yes indicate it with AutoSetOnline setting

                    if (!p.VarValIsNull() && p.VarValContainsKey(124) && p.GetVarValValue(124) == "FALSE") // No Control
                    {
                        // check if possible to set online
                        bool bCannotGoOnine = true;
                        // This applies only when the printer's stored key 124 value is "FALSE".
                        // With AutoSetOnline on, the code first tries to set key 4315 to "0" on
                        // the printer. Success marks the status as changed and skips the offline
                        // marker.
                        if (PsvConfig.AutoSetOnline)
                        {
                            // Note, setting add about 3 seconds to request
                            using (SnmpUtil snmpu = new SnmpUtil(PsvConfig.SnmpGetTimeout))
                            {
                                if (snmpu.SetPrinterKey(p, 4315, "0"))
                                {
                                    bStatusChanged = true;
                                    bCannotGoOnine = false;
                                }
                            }
                        }

                        // When the printer could not be set online, a marker is appended: "10002"
                        // for key 1321, "OFFLINE" for 1322.
                        if (bCannotGoOnine)
                        {
                            if (sb.Length > 0) sb.Append(',');
                            sb.Append(iKey == 1321 ? "10002" : "OFFLINE"); // In case of buggy units 10002 is bad internal key (HW_PAPERJAM)
                        }
                    }

                    sOidValue = sb.ToString();
                }
                else
                {
                    // No request succeeded, so the caller's default is stored and returned, even
                    // when it is null.
                    sOidValue = sDefault;
                }

                UpdateVarVal(p, iKey, sOidValue);
                return sOidValue;
            }

            // find existing OID -------------------------------

            if (TryKey(p, ke) > 0)
            {
                // Try Direct value

                try
                {
                    // Direct get for the key's own OID. This is reached only when TryKey reports
                    // that the key applies to this printer.
                    snmp2.ObjId[1] = ke.sOID;
                    snmp2.ObjValue[1] = "";
                    snmp2.ObjType[1] = nsoftware.IPWorks.SnmpmgrObjTypes.otNull;	// Note: with Long some values return "not correct type"
                    snmp2.SendGetRequest();
                    snmp2.DoEvents();
                    // Only an answer with error status 0 counts. Any other status leads to a
                    // stored null below.
                    if (snmp2.ErrorStatus == 0)
                    {
                        string sOID = snmp2.ObjId[1];
                        string sValue;
                        if (sOID == "1.3.6.1.2.1.2.2.1.6.1" || sOID == "1.3.6.1.2.1.2.2.1.6.2")
                        {
                            // For these two OIDs the answer is formatted from raw bytes as a MAC
                            // address instead of taken as text.
                            sValue = SnmpUtil.FormatMacAddressB(snmp2.ObjValueB[1]);
                        }
                        else
                        {
                            sValue = snmp2.ObjValue[1];
                        }
                        UpdateVarVal(p, iKey, sValue);
                        return sValue;
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions from the get reach the caller; no null is stored for this key.
                    throw ex;
                }

                // The device answered with an error, so a null is recorded for the key.
                UpdateVarVal(p, iKey, null);// update null if key is defined for printer
            }

            // SubKeys
            if (ke.alSubVars == null)
                return null;

            // Sub-keys are tried only when the caller asks for them and the key has any.
            if (!bDoSubKeys)
                return null;

            foreach (KeyElement ke1 in ke.alSubVars)
            {
                // Sub-keys are tried in order, and the first that answers without error wins.
                if (TryKey(p, ke1) > 0)
                {
                    try
                    {
                        snmp2.ObjCount = 1;
                        snmp2.ObjId[1] = ke1.sOID;
                        snmp2.ObjValue[1] = "";
                        snmp2.ObjType[1] = nsoftware.IPWorks.SnmpmgrObjTypes.otNull;
                        snmp2.SendGetRequest();

                        if (snmp2.ErrorStatus == 0)
                        {
                            // Tells the caller which sub-key actually supplied the value.
                            iKeyUsed = ke1.iKey;
                            string sValue = snmp2.ObjValue[1];
                            UpdateVarVal(p, ke1.iKey, sValue);
                            return sValue;
                        }
                    }
                    catch
                    {
                        // An exception skips this sub-key without recording a null and moves on to
                        // the next one.
                        continue;
                    }

                    // The sub-key answered with an error status, so a null is recorded for it.
                    UpdateVarVal(p, ke1.iKey, null);// update null if key is defined for printer
                }
            }

            // No direct answer and no sub-key answer were available.
            return null;
        }

        protected int TryKey(PSVPrinter p, KeyElement ke)
        {
            // Try Key for Protocol

            return p.TryKey(ke);
        }

        protected void UpdatePrinterLastUpdate(int iP_ID, DateTime dt)
        {
            // Delegates to the Printer table helper.
            OBTAVEL.Common.Database.Tables.Printer.UpdatePrinterLastUpdate(iP_ID, dt);
        }

        protected void UpdateVarVal(PSVPrinter p, int iKey, string sValue)
        {
            // Cache varval is turned on
            if (p.VarValLogEnabled())
            {
                // While value logging is on, the value is queued on the printer with the current
                // time, and no database write happens here.
                p.VarValLogAdd(new VarValLog(p.P_ID, iKey, sValue, DateTime.Now));
                return;
            }

            // Otherwise the value is saved at once through a database opened for this single
            // write.
            using (PsvDatabase pdb = EditionOption.NewPsvDatabase())
            {
                SaveVarVal(pdb, p, iKey, sValue);
            }
        }

        protected bool SaveVarVal(PsvDatabase pdb, PSVPrinter p, int iKey, string sValue, DateTime dt)
        {
            // Save in cache

            if (p == null)
                return false;
            // Returns false for a null printer, otherwise whatever the printer's SaveVarVal
            // returns.
            return p.SaveVarVal(pdb, iKey, sValue, dt);
        }

        protected void SaveVarVal(PsvDatabase pdb, PSVPrinter p, int iKey, string sValue)
        {
            try
            {
                // Saves with the current time. Failures are logged and not rethrown, so one bad
                // write does not stop a scan.
                p.SaveVarVal(pdb, iKey, sValue, DateTime.Now);
            }
            catch (Exception ex)
            {
                Engine.LogError(ex);
            }
        }

        public string VarValQE(PSVPrinter p, int iKey)
        {
            // Turns a null value into "", for direct concatenation into HTML.
            string sValue = VarValQ(p, iKey);
            return (sValue == null) ? "" : sValue;
        }

        public string VarValQE(int iP_ID, int iKey)
        {
            // for user defined expressions (printer level)

            PSVPrinter p = d.GetPrinter(iP_ID);
            // An unknown printer id gives "" here, as does a missing value.
            if (p == null)
                return "";
            string sValue = VarValQ(p, iKey);
            return (sValue == null) ? "" : sValue;
        }

        /// <summary>
        /// Picks the icon for the most severe level among the printer's status codes (key 1321). A
        /// missing value, or one more than an hour old, gives the gray icon.
        /// </summary>
        public string GetStatusIcon(PSVPrinter p)
        {
            string statusString = VarValQ(p, 1321);
            // A null status string ends the test before p.dtStatusUpdated is read, so a null
            // printer gives gray through VarValQ.
            if ((statusString == null) || (DateTime.Now.Subtract(p.dtStatusUpdated).TotalHours > 1))
                return aLargeIcons[(int)PrinterStatusLevel.Gray];

            int iMaxStatusLevel = 0;
            int iStatus = 0;
            string sS = null, sC = null;

            // get Maximum status level

            foreach (string sPStatus in statusString.Split(','))
            {
                // Codes without a data-dictionary key are skipped and do not change the highest
                // level found.
                int iS1 = DataDict.StatusCode2Key(sPStatus);
                if (iS1 <= 0)
                {
                    iStatus = 2; // exception unknow
                    continue;
                }
                GetString1(iS1, 1, ref sS, ref sC);
                // The level is the number at index 1 of the code's string entry. The highest wins;
                // for example, codes at levels 1 and 3 give 3, the red icon.
                if (int.TryParse(sS, out iStatus) && iStatus > iMaxStatusLevel)
                    iMaxStatusLevel = iStatus;
            }

            // Levels above the last index are clamped to it (the gray icon).
            if (iMaxStatusLevel >= aLargeIcons.Length)
                iMaxStatusLevel = aLargeIcons.Length - 1;

            return aLargeIcons[iMaxStatusLevel];
        }

        /// <summary>
        /// Returns 0..3 (green,blue,yellow,red), 4: noaccess, 5: gray (none)
        /// </summary>
        public int GetStatusLevel(PSVPrinter p)
        {
            // Same rules as GetStatusIcon, returning the index instead of the file name, so the
            // two always agree for the same printer.
            string statusString = VarValQ(p, 1321);
            if ((statusString == null) || (DateTime.Now.Subtract(p.dtStatusUpdated).TotalHours > 1))
                return 5;

            int iMaxStatusLevel = 0;
            int iStatus = 0;
            string sS = null, sC = null;

            // get Maximum status level

            foreach (string sPStatus in statusString.Split(','))
            {
                int iS1 = DataDict.StatusCode2Key(sPStatus);
                if (iS1 <= 0)
                {
                    iStatus = 2; // exception unknow
                    continue;
                }
                GetString1(iS1, 1, ref sS, ref sC);
                if (int.TryParse(sS, out iStatus) && iStatus > iMaxStatusLevel)
                    iMaxStatusLevel = iStatus;
            }

            if (iMaxStatusLevel >= aLargeIcons.Length)
                iMaxStatusLevel = aLargeIcons.Length - 1;

            return iMaxStatusLevel;
        }

        public string GetStatusIcon(PSVPrinter p, bool bRefresh)
        {
            // When asked, the status table is first walked on the device and stored, then the icon
            // is chosen from the printer's value.
            if (bRefresh)
            {
                int iKeyUsed;
                VarValSnmp2(p, 1321, null, out iKeyUsed, true);
            }

            return GetStatusIcon(p);
        }

        protected void UnloadAlertsCache()
        {
            // Clears the engine's cached configuration.
            PsvConfig.ClearEngineCache();   // the engine runs the alerts with the settings it has read
        }

        protected string SN(int iKey)
        {
            // Looks up the string in the page's current language.
            return PsvConfig.StringName(iKey, iLanguageId);
        }

        protected string SN(DDK ddkey)
        {
            return SN((int)ddkey);
        }

        /// <summary>
        /// Starts the recursion at level 0.
        /// </summary>
        protected void wPrinterGroupOption(PSVPrinter pGroup, int iSelectedGrp)
        {
            wPrinterGroupOption(pGroup, iSelectedGrp, 0);
        }

        /// <summary>
        /// Writes one option per group in the tree, except the root (id 0). The root is still
        /// walked, so its subgroups appear. Names and locations are HTML-encoded.
        /// </summary>
        protected void wPrinterGroupOption(PSVPrinter pGroup, int iSelectedGrp, int iLevel)
        {
            if (pGroup.P_ID != 0)
            {
                w("<option value='" + pGroup.P_ID + "' " + (iSelectedGrp == pGroup.P_ID ? " selected " : "") + " >");
                // The loop runs iLevel−1 times and each pass writes iLevel gaps, so level 3 gets 2
                // × 3 × 4 = 24 non-breaking spaces and level 1 gets none.
                for (int i = 0; i < iLevel - 1; i++)
                    wDistance(iLevel);
                w(HttpUtility.HtmlEncode(pGroup.Name + "; " + pGroup.Location));
                w("</option>");
            }

            foreach (PSVPrinter pSubGroup in pGroup.SubGroups.Values)
                wPrinterGroupOption(pSubGroup, iSelectedGrp, iLevel + 1);
        }

        /// <summary>
        /// Indexed by status level, in the same order as PrinterStatusLevel, so a level from
        /// GetStatusLevel can pick an icon directly.
        /// </summary>
        public static string[] aLargeIcons = new string[6] {
		"netprinter-green.gif",
		"netprinter-blue.gif",
		"netprinter-yellow.gif",
		"netprinter-red.gif",
		"netprinter-noaccess.gif",
		"netprinter-gray.gif"};

        /// <summary>
        /// Same order and length as aLargeIcons, for smaller event-style icons.
        /// </summary>
        public static string[] aSmallIcons = new string[6] {
		"event_green.gif",
		"event_blue.gif",
		"event_yellow.gif",
		"event_red.gif",
		"netprinter-noaccess.gif",
		"netprinter-gray.gif"};

        /// <summary>
        /// Names the six indexes of the icon arrays; Gray is 5, which GetStatusLevel returns for
        /// missing or stale status.
        /// </summary>
        public enum PrinterStatusLevel { Green = 0, Blue, Yellow, Red, NoAccess, Gray };

        /// <summary>
        /// Six string keys, listed in the order their comments name.
        /// </summary>
        public static int[] aStatusKey = new int[] { 
            1152,	// Ready
            2542,	// Warm up
            1150,	// Printing
            1149,	// Error
            2174,	// No response
            3889};  // Unknown

        /// <summary>
        /// The application name that s(id) uses for string lookups.
        /// </summary>
        protected string App = "PSV";

        /// <summary>
        /// How wField shows a database column.
        /// </summary>
        protected enum FieldType { Label, Text, Checkbox }

        /// <summary>
        /// Reads the named column from the current reader row and writes a labelled row showing it
        /// as text, an HTML-encoded text box or a checkbox. The caller must have moved the reader
        /// onto a row first.
        /// </summary>
        protected void wField(PsvDatabase pdb, string name, string title, FieldType ft, string attributes)
        {
            wtr("white");
            wtd(title);
            string value = pdb.ReadStrN(name);
            switch (ft)
            {
                case FieldType.Label:
                    wtd(value);
                    break;

                case FieldType.Text:
                    wtd("<input type=text name=" + name + " value=\"" + Server.HtmlEncode(value) + "\" " + attributes + ">");
                    break;

                case FieldType.Checkbox:
                    // The box is checked when the stored value is null, empty or "0", and
                    // unchecked for any other value.
                    bool isChecked = ((value == null || value == "" || value == "0"));
                    wtd("<input type=checkbox name=" + name + ((isChecked) ? " checked" : "") + " " + attributes + ">");
                    break;
            }
            w("</tr>");
        }

        /// <summary>
        /// Signature for page bodies run by PsvPage.
        /// </summary>
        protected delegate void PsvPageDelegate(PSVDB pdb);

        /// <summary>
        /// Writes the page header, runs the body with a database that is disposed when it returns,
        /// and turns any exception into a red error message. A stack trace is added in debug mode.
        /// </summary>
        protected void PsvPage(int key, PsvPageDelegate page)
        {
            try
            {
                ShowPageHeader(key);

                using (PSVDB pdb = NewPSVDB())
                    page(pdb);
            }
            catch (Exception ex)
            {
                wError("<p><font color=red>" + "Error: " + ex.Message + "</font>");
                if (bDebug)
                    w("<p>" + ex.StackTrace);
            }
        }

        /// <summary>
        /// Writes the error only in debug mode; otherwise nothing is shown.
        /// </summary>
        private void wdError(Exception ex)
        {
            if (bDebug)
                w("<p>Error: " + ex.Message + "<br>" + ex.StackTrace);
        }

        /// <summary>
        /// Sends the key's numeric value as a string.
        /// </summary>
        protected void ReloadConfigKeyInEngine(DDK key)
        {
            string[] keys = new string[] { ((int)key).ToString() };
            ReloadConfigKeysInEngine(keys);
        }

        /// <summary>
        /// Asks the engine process to reload the listed configuration keys.
        /// </summary>
        protected void ReloadConfigKeysInEngine(params string[] keysToReload)
        {
            Ipc2Engine("ReloadConfigKeys", keysToReload);
        }

        /// <summary>
        /// Sends a message to the engine process with a 10-second timeout. A failure is rethrown
        /// with the localized "engine not responding" text, a &lt;br&gt;, and the original message,
        /// so callers that print it show two lines.
        /// </summary>
        protected void Ipc2Engine(string action, string[] message)
        {
            try
            {
                PSVCore.Remoting.IpcSender.SendMessage("PSVEngine", action, message, null, TimeSpan.FromSeconds(10));
            }
            catch (Exception ex)
            {
                throw new Exception(StringName(DDK.EngineNotResponding) + "<br>" + ex.Message);
            }
        }

        /// <summary>
        /// Looks up an application string for this page's App in the current language.
        /// </summary>
        protected string s(string id)
        {
            return PSVCore.Apps.Strings.String(App, id, iLanguageId);
        }

        /// <summary>
        /// Same lookup for a named application.
        /// </summary>
        protected string s(string app, string id)
        {
            return PSVCore.Apps.Strings.String(app, id, iLanguageId);
        }

        /// <summary>
        /// Writes the looked-up string unencoded.
        /// </summary>
        protected void ws(string id)
        {
            w(s(id));
        }

        /// <summary>
        /// The CSS applies only to tables with the given class, giving collapsed light borders and
        /// centred cells.
        /// </summary>
        protected void wStyleTable(string tableClass)
        {
            w("<style>");
            w(" table." + tableClass + " { border-collapse:collapse; }");
            w(" table." + tableClass + ", table." + tableClass + " td, table." + tableClass + " th { border:1px solid #e0e0e0; text-align:center; padding:3px;  }");
            w("</style>");
        }

        protected string GetFooter()
        {
            if (Brand == 27)
                return "Copyright &copy; " + COPYRIGHT + " Melrovik Inc. and its suppliers.";
            else if (Brand == 21)
                return "Copyright &copy; " + COPYRIGHT + "Northwind Imaging Ltd. and its suppliers.";
            else if (Brand == 17)
                return "Copyright &copy; " + COPYRIGHT + " Ixvivo Corporation and its suppliers.";
            else
                return "&copy; " + COPYRIGHT + ", Velrotro Data Corporation";
        }


        /// <summary>
        /// Inserts one VarVal row through parameters. Errors are swallowed and shown only in debug
        /// mode.
        /// </summary>
        public void InsertVarVal(int iP_ID, int iKey, string sValue, DateTime dt)
        {
            try
            {
                using (PsvDatabase pdb = EditionOption.Current.GetPsvDatabase())
                {
                    PsvDatabase.SqlParams sp = new PsvDatabase.SqlParams("VarVal");
                    sp.SetEq("P_ID", iP_ID, DType.Integer);
                    sp.SetEq("Key", iKey, DType.Integer);
                    sp.SetEq("Value", sValue, DType.String);
                    sp.SetEq("dt", dt, DType.DateTime);
                    pdb.ExecSqlInsertParams(sp);
                }
            }
            catch (Exception ex)
            {
                if (bDebug)
                    w("InsertVarVal Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Inserts one VarLog row. Its columns are named Printer and DateTime, unlike VarVal's P_ID
        /// and dt.
        /// </summary>
        public void InsertVarLog(int iP_ID, int iKey, string sValue, DateTime dt)
        {
            try
            {
                using (PsvDatabase pdb = EditionOption.Current.GetPsvDatabase())
                {
                    PsvDatabase.SqlParams sp = new PsvDatabase.SqlParams("VarLog");
                    sp.SetEq("Printer", iP_ID, DType.Integer);
                    sp.SetEq("Key", iKey, DType.Integer);
                    sp.SetEq("DateTime", dt, DType.DateTime);
                    sp.SetEq("Value", sValue, DType.String);
                    pdb.ExecSqlInsertParams(sp);
                }
                    
            }
            catch (Exception ex)
            {
                if (bDebug)
                    w("InsertVarLog Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Updates the VarVal rows that match both P_ID and Key. As with any SQL UPDATE, no row is
        /// added when none match.
        /// </summary>
        public void UpdateVarVal(int iP_ID, int iKey, string sValue, DateTime dt)
        {
            try
            {
                using (PsvDatabase pdb = EditionOption.Current.GetPsvDatabase())
                {
                    PsvDatabase.SqlParams sp = new PsvDatabase.SqlParams("VarVal");
                    sp.WhereEq("P_ID", iP_ID, DType.Integer);
                    sp.WhereEq("Key", iKey, DType.Integer);
                    sp.SetEq("Value", sValue, DType.String);
                    sp.SetEq("dt", dt, DType.DateTime);
                    pdb.ExecSqlUpdateParams(sp);
                }
            }
            catch (Exception ex)
            {
                if (bDebug)
                    w("UpdateVarVal Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Writes the e-mail settings link and, when an SMTP host is configured, a list of
        /// recipients with a send button.
        /// </summary>
        protected void ShowSendEmailSelect(string sFromUrl)
        {
            wKeyLink((int)DDK.Email, "EmailConfig.aspx?_back=" + sFromUrl);

            // Without an SMTP host, only the link and a hint are written, and the method returns
            // before the list.
            if (string.IsNullOrEmpty(PsvConfig.Read(670))) // 670: EmailHostMail
            {
                /// 3509: 'SMTP server' configuration parameter is empty
                /// 3510: Please navigate to Email menu and enter parameter
                
                w("<p>" + StringName(DDK.SMTPServerConfigurationParameterIsEmpty) + "<br>" +
                    StringName(DDK.PleaseNavigateToEmailMenuAndEnterParameter) + "<br>");
                return;
            }

            w(" <SELECT NAME=\"emailto\">");

            // The recipient posted last time is preselected. A missing or non-numeric value leaves
            // 0, which selects none.
            string sEmailTo = qs("emailto");
            int iUserFilter = 0;
            if (!string.IsNullOrEmpty(sEmailTo))
                int.TryParse(sEmailTo, out iUserFilter);

            using (PsvDatabase pdb = PSVDB.New())
            {
                // Users are grouped by type, then sorted by name.
                pdb.GetReader("SELECT [U_ID], [Name], [Type], [Email] FROM [User] ORDER BY [Type], [Name]");
                while (pdb.Read())
                {
                    int iU_ID = pdb.ReadInt0("U_ID");
                    string sName = pdb.ReadStrE("Name");
                    string sEmail = pdb.ReadStrE("Email").Trim();
                    string sType = pdb.ReadStrE("Type");

                    // Users without e-mail appear only when their type is "1". Those get a label
                    // prefix, and the address is shown only for type "0".
                    if (sEmail != "" || sType == "1")
                    {
                        if (sType == "1")
                            sName = SN(833) + ": " + sName;
                        w("<option value=\"" + iU_ID + "\"" + ((iUserFilter == iU_ID) ? " SELECTED " : "") + ">" + sName);
                        if (sType == "0")
                            w(" (" + sEmail + ")");
                        w("</option>");
                    }
                }
            }
            w("</select>");

            wSubmit("cmdSendEmail", "Send Email Now");
        }

        /// <summary>
        /// Function to show Dropdown List of Remote Sites to the caller 
        /// </summary>
        /// <param name="iRS_ID">Remote Site Id</param>
        protected void ShowRemoteSitesDropDown(int iRS_ID, string strFormName)
        {
            // The field is named rs_id, the field RS_ID reads, so choosing a site changes which
            // data d returns after the post.
            using (PsvDatabase pdb1 = EditionOption.Current.GetPsvDatabase())
            {
                w(WebSelectRemoteSite.ShowRemoteSiteList(iRS_ID, pdb1, "rs_id", strFormName, StringName(DDK.RemoteSite_colon), StringName(DDK.SelectRemoteSite), string.Empty, "left"));
            }
        }

        /// <summary>
        /// Writes Type 0 and the given status to the Printer row for the posted id, using pdbx. A
        /// missing, non-numeric or unknown id returns false without writing.
        /// </summary>
        protected bool ChangePrinterStatus(string sP_ID, PSVPrinter.Statuses status)
        {
            int iP_ID;
            if (string.IsNullOrEmpty(sP_ID) || !int.TryParse(sP_ID, out iP_ID)) return false;
            PSVPrinter p = d.GetPrinter(iP_ID);
            if (p == null) return false;
            p.Status = PSVPrinter.iStatusInactive;

            PsvDatabase.SqlParams sp = new PsvDatabase.SqlParams("Printer");
            sp.WhereEq("P_ID", iP_ID, DType.Integer);
            sp.SetEq("Type", 0, DType.Integer);
            sp.SetEq("Status", (int)status, DType.Integer);
            pdbx.ExecSqlUpdateParams(sp);

            return true;
        }

        protected bool IsReadOnly()
        {
            // Writes a notice as a side effect, so the caller only needs to stop when true is
            // returned.
            if (PsvConfig.ReadOnlyMode)
            {
                w("<p>PrintSuperVision is running in Read-only mode.");
                return true;
            }
            return false;
        }

        /// <summary>
        /// Shows the total row count by default.
        /// </summary>
        protected int ShowHtmlTable(IEnumerable<List<string>> rows,
            bool center, int maxRows)
        {
            return ShowHtmlTable(rows, center, maxRows, true);
        }

        /// <summary>
        /// The first row is the header and is not counted. Data rows are split into tables of
        /// maxRows rows, each headed by the header row. The result is the number of data rows: 0
        /// when only a header is given, and -1 for an empty sequence.
        /// </summary>
        protected int ShowHtmlTable(IEnumerable<List<string>> rows,
            bool center, int maxRows, bool showTotalRows)
        {
            int i = -1;    // header does not count
            List<string> row1 = null;

            foreach (List<string> tds in rows)
            {
                i++;

                if (i == 0)
                {
                    /// header
                    row1 = tds;
                }
                else
                {
                    // With maxRows 20, rows 1, 21, 41 and so on each begin a block: a closing
                    // table tag is written, then a new table with the header repeated.
                    if ((i % maxRows) == 1)
                    {
                        w("</table>");
                        wTable();
                        wtr(TRAcolor);
                        foreach (string s in row1)
                            wth(s);
                        w("</tr>");
                    }
                    w("<tr bgcolor=white" + (center ? " align=center" : null) + ">");
                    foreach (string s in tds)
                        wtd(s);
                    w("</tr>");
                }
            }

            // Closes the last block only when at least one data row was written.
            if (i > 0)
                w("</table>");

            if (showTotalRows)
                w("<p>" + PSVCore.Apps.Strings.String("PSV", "Total_Records", PsvConfig.GetLanguageId()) + ": " + i);

            return i;
        }

        protected void ReloadPSVData()
        {
            // Drops this site's entry from the data cache.
            PSVDataCache.Clear(RS_ID);
        }

        /// <summary>Loads d, the site's printers, into the cache if it is not there yet.</summary>
        protected void LoadPSVData()
        {
            // The returned data is not kept; the call is made only for its loading effect.
            PSVDataCache.Get(RS_ID, null);
        }

        protected void ShowSelectPrinters(PSVPrinter pGroup, string sSelectModel, string sTemplate)
        {
            // An empty or null model means no model filter.
            string[] asSelectModels = new string[0];
            if (!string.IsNullOrEmpty(sSelectModel)) asSelectModels = new string[] { sSelectModel };

            ShowSelectPrinters(pGroup, asSelectModels, sTemplate, null, false);
        }

        /// <summary>
        /// Optional per-printer test for ShowSelectPrinters; null selects every printer.
        /// </summary>
        protected delegate bool PrinterSelectedDelegate(PSVPrinter p);

        /// <summary>
        /// Lists the group's printers in a checkbox table and sends each one an SNMP get. It then
        /// reads the answers for a few seconds and fills the status and value cells and ticks boxes
        /// through flushed scripts. The template decides the columns, the OIDs requested and how
        /// answers are applied.
        /// </summary>
        protected void ShowSelectPrinters(PSVPrinter pGroup, string[] aSelectModels, string sTemplate,
            PrinterSelectedDelegate IsPrinterSelected, bool showPwd)
        {
            try
            {
                // filters for duplicated sending
                string[] asIncludeStatus = qsa("txtIncludeStatus");
                string[] asExcludeStatus = qsa("txtExcludeStatus");

                // An empty template means the distribution-printing configuration view, which adds
                // columns and requests a page count.
                bool bDPrintServiceingConfig = string.IsNullOrEmpty(sTemplate);

                // Creates aSNMP, which the requests below use. The finally block disposes its
                // manager.
                InitSnmp1();

                Dictionary<string, PrinterData> dAddress2PrinterData = new Dictionary<string, PrinterData>();

                // The two-argument SetTd used for the firmware and memory cells is defined only in
                // these modes.
                if (bDPrintServiceingConfig || (aSelectModels.Length == 1 && aSelectModels[0] == "B6300"))
                {
                    w("\r\n<script>");
                    w("function SetTd(id,txt) {");
                    w("\tvar td=document.getElementById(id);");
                    w(" td.innerHTML=txt;");
                    w(" td.bgColor='lightcyan';");
                    w("}</script>\r\n");
                }

                wTraceBox("Checking status...");

                w("<p><script>");
                // SetStatus and SetStatus2 always tick the box; SetStatus3 sets it to the given
                // flag. Each fills the s{id} cell and colours it.
                w("function SetStatus2(i,sts) {");
                w("\tvar cb=document.getElementById('p' + i);");
                w("\tvar st=document.getElementById('s' + i);");
                w(" cb.checked=true;");
                w("\tst.innerHTML=sts;");
                w(" st.bgColor='lightcyan';");
                w("}");
                w("function SetStatus(i,sts) {");
                w("\tvar cb=document.getElementById('p' + i);");
                w("\tvar st=document.getElementById('s' + i);");
                w(" cb.checked=true;");
                w("\tst.innerHTML=sts;");
                w(" st.bgColor='lightcyan';");
                w("}");
                w("function SetStatus3(i,sts,check) {");
                w("\tvar cb=document.getElementById('p' + i);");
                w("\tvar st=document.getElementById('s' + i);");
                w(" cb.checked=check;");
                w("\tst.innerHTML=sts;");
                w(" st.bgColor='lightcyan';");
                w("}");
                // Ticks a printer's box without touching its status cell; it is used when a
                // power-save value differs from the requested one.
                w("function CheckP(p_id) {");
                w("\tvar cb=document.getElementById('p' + p_id);");
                w(" cb.checked=true;");
                w("}");
                w("</script>");


                w("<table bgcolor='silver' border=0 cellspacing=1 cellpadding=2>");

                // Main column titles

                w("<tr bgcolor=" + TRAcolor + " align=center>");
                wth(StringName(831));
                wth(StringName(715));
                wth(StringName(194));
                wth(StringName(122));
                wth(StringName(123));
                wth(StringName(422));
                if (bDPrintServiceingConfig)
                    wth(StringName(430));
                // The header columns depend on the template. The data-cell conditions below must
                // stay in step with them so cells line up under their titles.
                if ((sTemplate != "Velrotro_SNMP_Settings") && (sTemplate != "Web_Password_Change") && (sTemplate != "B6300_PowerSave"))
                    wth(StringName(429));

                if (sTemplate == "Velrotro_SNMP_Settings")
                    wth(StringName(DDK.Network_Access));
                else if (sTemplate == "B6300_PowerSave")
                {
                    wth(SN(195));
                    wth(SN(196));
                }
                else if (aSelectModels.Length == 1 && aSelectModels[0] == "B6300" && sTemplate != "" && sTemplate == "B6300_memsetting")
                {
                    wth("LPD Memory");
                    wth("Memory used");
                }
                if (sTemplate != "B6300_PowerSave")
                    wth(StringName(125));
                if (showPwd)
                    wth("Password");
                w("</tr>");

                // DATA for the printer

                string sPaperSourceOid = null;
                // Only this template asks for the paper-source OID of key 160. Otherwise null is
                // passed in its place.
                if (sTemplate == "Velrotro_Paper_Source")
                    sPaperSourceOid = DataDict.GetKey(160).sOID;

                // When a Version is posted, only printers whose key 429 value equals it are
                // listed.
                string sTemplateVersion = RequestStr("Version");

                // Filter based on selected PwdP_Version

                string sPowerSaveModeEnable = q("lowPowerEnable");
                string sPowerSaveModeTimeout = q("lowPowerTimeout");
                // For the power-save template, printers whose timeout already equals the requested
                // one are counted and skipped unless includeConfigured is posted.
                bool bIncludeConfigured = this.bq("includeConfigured");

                int iTotalPrinters = 0;
                int iTotalPrintersAlreadyConfigured = 0;

                using (PsvDatabase pdb1 = EditionOption.Current.GetPsvDatabase())
                {

                    // Printers are visited in the group's sorted order, so rows appear in that
                    // order.
                    foreach (PSVPrinter p in pGroup.PrintersSorted)
                    {
                        // The caller's delegate runs first; printers it rejects are not counted.
                        if (IsPrinterSelected != null && !IsPrinterSelected(p))
                            continue;

                        // Get Current FWV
                        string sPwdPVersion = VarValQ(p, 429); //429PWDP_VERSION

                        // Filter by model or find model version filter

                        if (aSelectModels.Length > 0 && !aSelectModels.ContainsPartOf(p.Model))
                            continue;                   // filter by Model

                        // Printers using the PJL protocol are left out.
                        if (p.Protocol.ToUpper() == "PJL") // skip USB printers
                            continue;

                        if (!string.IsNullOrEmpty(sTemplateVersion) && sPwdPVersion != sTemplateVersion)
                            continue;			// filter printers by version

                        // DNS entries are resolved to an IP address. SNMP answers are matched by
                        // that address.
                        string sAddress = p.Protocol == "DNS" ? Engine.DNS2IPaddress(p.Address) : p.Address;
                        if (string.IsNullOrEmpty(sAddress))
                            continue;           // skip printers without address found


                        // Counts printers that passed every filter, including those later skipped
                        // as already configured.
                        iTotalPrinters++;
                        if (sTemplate == "B6300_PowerSave")
                        {
                            string sModeTimeout = p.GetVarVal(196);
                            if (sPowerSaveModeTimeout == sModeTimeout)
                            {
                                iTotalPrintersAlreadyConfigured++;
                                if (!bIncludeConfigured)
                                    continue;
                            }
                        }

                        // Keyed by the resolved address, so a later printer with the same address
                        // replaces the earlier entry.
                        dAddress2PrinterData[sAddress] = new PrinterData(p);

                        // Distribution mode asks for status, KM and page count. The power-save
                        // template asks for its two settings. Other templates ask for status, KM
                        // and the optional paper source.
                        if (bDPrintServiceingConfig)
                            aSNMP.Snmp1GetRequest(sAddress, p.GetCommunity(),
                                "1.3.6.1.4.1.2001.1.1.1.1.2.20.0",   // Status
                                "1.3.6.1.4.1.2001.1.1.1.1.1.3160.0", // KM
                                "1.3.6.1.4.1.2001.1.1.1.1.1.3170.0"  // PageCount
                                , null);
                        else if (sTemplate == "B6300_PowerSave")
                            aSNMP.Snmp1GetRequest(sAddress, p.GetCommunity(), Oid.PowerSaveEnable, Oid.PowerSaveTimeout, null, null);
                        else
                            aSNMP.Snmp1GetRequest(sAddress, p.GetCommunity(),
                                "1.3.6.1.4.1.2001.1.1.1.1.2.20.0", // Status
                                "1.3.6.1.4.1.2001.1.1.1.1.1.3160.0", // KM
                                sPaperSourceOid, // Source
                                null);

                        // Counts requests sent, so the answer loop can stop once every printer has
                        // answered.
                        aSNMP.iCountPrinters++;

                        w("\r\n\r\n");

                        w("<tr bgcolor=white align=center>");
                        // The checkbox id p{P_ID} is what SetStatus3, CheckP and the memory script
                        // tick. Its value posts the printer id.
                        wtd("<input type='checkbox' id='p" + p.P_ID + "' name='P_ID' value='" + p.P_ID + "'>");

                        wtd("<a target='_blank' href='http://" + HttpUtility.HtmlEncode(p.Address) + "'>" + HttpUtility.HtmlEncode(p.Address) + "</a>");
                        wtd("<a target='_blank' href='Printer1.aspx?P_ID=" + p.P_ID + "'>" + HttpUtility.HtmlEncode(p.Model) + "</a>");

                        // Name, location and contact are refreshed from the latest logged values
                        // of keys 122, 123 and 422. This replaces the in-memory fields before they
                        // are shown.
                        VarValLog vl = VarValLog.GetVarVal(pdb1, p.P_ID, 122);
                        if (vl != null) p.Name = vl.sValue;
                        vl = VarValLog.GetVarVal(pdb1, p.P_ID, 123);
                        if (vl != null) p.Location = vl.sValue;
                        vl = VarValLog.GetVarVal(pdb1, p.P_ID, 422);
                        if (vl != null) p.Contact = vl.sValue;

                        wtd(HttpUtility.HtmlEncode(p.Name));
                        wtd(HttpUtility.HtmlEncode(p.Location));
                        wtd(p.Contact);
                        if (!(bDPrintServiceingConfig) && (sTemplate != "Velrotro_SNMP_Settings") && (sTemplate != "Web_Password_Change") && (sTemplate != "B6300_PowerSave"))
                            wtd(sPwdPVersion);		// Firmware Version

                        if (sTemplate == "Velrotro_SNMP_Settings")
                        {
                            string netAccessText = "";
                            try
                            {
                                // Any failure while loading the device or reading its settings
                                // shows "??" instead of the mode.
                                var np = (PrinterDevice.Load(p.P_ID) as OBTAVEL.Common.Accounting.VelrotroDevice).GetSnmpSettings();
                                switch (np.Mode)
                                {
                                    case SnmpMode.SNMPv1:
                                        netAccessText = "SNMPv1";
                                        break;
                                    case SnmpMode.SNMPv3:
                                        netAccessText = "SNMPv3";
                                        break;
                                    case SnmpMode.SNMPv1andSNMPv3:
                                        netAccessText = "SNMPv1 + SNMPv3";
                                        break;
                                    case SnmpMode.DISABLE:
                                        netAccessText = "DISABLE";
                                        break;
                                }
                            }
                            catch
                            {
                                netAccessText = "??";
                            }

                            wtd(netAccessText); // Access setting
                        }
                        else if (sTemplate == "B6300_PowerSave")
                        {
                            string sCurrentModeEnable = p.GetVarVal(195);
                            // The cell ids end in k195 and k196 so the power-save answers below
                            // can fill them.
                            w("<td id='p" + p.P_ID + "k" + 195 + "'>" + sCurrentModeEnable + "</td>");
                            string sCurrentModeTimeout = p.GetVarVal(196);
                            w("<td id='p" + p.P_ID + "k" + 196 + "'>" + sCurrentModeTimeout + "</td>");
                        }

                        // The PUFW and CUFW cells are filled later by the page-count and KM
                        // answers. The LPD and MU cells are filled by ShowAllMemeorySettings.
                        if (bDPrintServiceingConfig || (aSelectModels.Length == 1 && aSelectModels[0] == "B6300" && sTemplate != "" && sTemplate != "Web_Password_Change" && sTemplate != "B6300_PowerSave"))
                        {
                            string sCPUversion = VarValQ(p, 732);   // 732:PSB_FirmwareVersion
                            w("<td id='p" + p.P_ID + "kPUFW'>" + sCPUversion + "</td>");
                            w("<td id='p" + p.P_ID + "kCUFW'>" + sPwdPVersion + "</td>");
                            if (sTemplate == "B6300_memsetting")
                            {
                                w("<td id='p" + p.P_ID + "kLPD'" + " >   </td>");
                                w("<td id='p" + p.P_ID + "kMU'" + "> </td>");

                            }
                        }

                        if (sTemplate != "B6300_PowerSave")
                            w("<td id='s" + p.P_ID + "'>" + " " + "</td>");

                        if (showPwd)
                            wtd(p.Pwd);
                        // Each row is flushed so the table grows on screen while requests are
                        // sent.
                        wf("</tr>");
                    }
                }
                wf("</table>");
                if (sTemplate == "B6300_PowerSave")
                    w("<h3>Total Printers: " + iTotalPrinters + " Already Configured: " + iTotalPrintersAlreadyConfigured + "</h3>");

                // responses get here in queqe
                for (int iTests = 1; iTests < 10; iTests++)
                {
                    // Gives early answers about a second (9 × 100 ms) to arrive and be queued
                    // before the queue is first read.
                    System.Threading.Thread.Sleep(100);
                    aSNMP.snmp1.DoEvents();
                }

                int iMaxFilenameIDforDuplicateSendingFilter = 0;
                // With the no-duplicate option on, the posted Filenames value is parsed as a file
                // id for the duplicate-sending filter. A failed parse leaves 0.
                if (PsvConfig.DPrintLogEnabled && !string.IsNullOrEmpty(RequestStr("chkNoDuplicate")))
                {
                    // No duplication sending
                    string sFilenames = RequestStr("Filenames");
                    int.TryParse(sFilenames, out iMaxFilenameIDforDuplicateSendingFilter);
                }

                // Up to four rounds. Each round reads all queued answers, stops if every printer
                // has answered, resends to silent ones from the second round on, and waits a
                // second.
                for (int iRetryLeft = 0; iRetryLeft < 4; iRetryLeft++)
                {
                    for (; aSNMP.qSnmpResponses.Count > 0; )
                    {
                        // Stops at once when the browser has gone. The finally block still
                        // disposes the manager.
                        if (!Response.IsClientConnected)
                            return;

                        SnmpResponse r = (SnmpResponse)aSNMP.qSnmpResponses.Dequeue();
                        // Answers from addresses not in the dictionary are ignored.
                        if (dAddress2PrinterData.ContainsKey(r.address))
                        {
                            PrinterData pdata = dAddress2PrinterData[r.address];

                            // The B6300 templates never tick boxes from status. Otherwise the
                            // printer starts ticked only if the duplicate-sending filter allows
                            // it.
                            bool bOk = (sTemplate != "B6300_PowerSave" && sTemplate != "B6300_memsetting" &&
                                DPrinting_Filter.FilterPrinterForDuplicateSending(pdbx, iMaxFilenameIDforDuplicateSendingFilter, pdata.p.P_ID));
                            foreach (SnmpData sd in r.data)
                            {
                                if (sd.value != null)
                                {
                                    if (sd.oid == "1.3.6.1.4.1.2001.1.1.1.1.2.20.0")
                                    {
                                        string sStatus = sd.value.Trim();
                                        // An empty status is treated as "online" before the
                                        // include and exclude filters run.
                                        if ("" == sStatus) sStatus = "online";
                                        bOk = bOk && DPrinting_Filter.FilterByControlPanel(sStatus, asIncludeStatus, asExcludeStatus);
                                        // The box ends up ticked only if both the duplicate filter
                                        // and the status filters passed.
                                        wf("<script>SetStatus3(" + pdata.p.P_ID + ",'" + sStatus.Replace("'", "\\'") + "'," + bOk.ToString().ToLower() + ");</script>");
                                    }

                                    else if (sd.oid == "1.3.6.1.4.1.2001.1.1.1.1.1.3160.0")
                                    { // KM
                                        // && binds tighter than ||, so this applies in
                                        // distribution mode, or when the template is not the
                                        // paper-source one and a model filter is set.
                                        if (bDPrintServiceingConfig || sTemplate != "Velrotro_Paper_Source" && aSelectModels.Length > 0)
                                        {
                                            // The KM value is stored in memory as key 731 and
                                            // shown in the CUFW cell.
                                            pdata.p.SetVarV(731, sd.value, DateTime.Now);
                                            wf("<script>SetTd('p" + pdata.p.P_ID + "kCUFW','" + sd.value.Replace("'", "\\'") + "');</script>");
                                        }
                                    }
                                    else if (sd.oid == "1.3.6.1.4.1.2001.1.1.1.1.1.3170.0")
                                    { // PageCount
                                        if (bDPrintServiceingConfig)
                                        { // PageCount
                                            // The page count is stored in memory as key 732 and
                                            // shown in the PUFW cell, in distribution mode only.
                                            pdata.p.SetVarV(732, sd.value, DateTime.Now);
                                            wf("<script>SetTd('p" + pdata.p.P_ID + "kPUFW','" + sd.value.Replace("'", "\\'") + "');</script>");
                                        }
                                    }
                                    else if (sd.oid == Oid.PowerSaveEnable)
                                    {
                                        wf("<script>SetTd('p" + pdata.p.P_ID + "k" + 195 + "','" + sd.value + "');</script>");
                                        // The box is ticked when the current value differs from
                                        // the requested one, ignoring case, so only printers that
                                        // need the change end up selected.
                                        if (String.Compare(sd.value, sPowerSaveModeEnable, true) != 0)
                                            wf("<script>CheckP('" + pdata.p.P_ID + "');</script>");
                                        // The value read is saved to the database as key 195.
                                        pdata.p.SaveVarVal(pdbx, 195, sd.value, DateTime.Now);
                                    }
                                    else if (sd.oid == Oid.PowerSaveTimeout)
                                    {
                                        wf("<script>SetTd('p" + pdata.p.P_ID + "k" + 196 + "','" + sd.value + "');</script>");
                                        if (string.Compare(sd.value, sPowerSaveModeTimeout, true) != 0)
                                            wf("<script>CheckP('" + pdata.p.P_ID + "');</script>");
                                        // The value read is saved to the database as key 196.
                                        pdata.p.SaveVarVal(pdbx, 196, sd.value, DateTime.Now);
                                    }

                                    // Each printer counts once, on its first answer carrying a
                                    // non-null value.
                                    if (!pdata.responded)
                                    {
                                        pdata.responded = true;
                                        aSNMP.iCountResponses++;
                                    }
                                }
                            }
                        }
                    }

                    // Every printer has answered, so the remaining rounds and waits are skipped.
                    if (aSNMP.iCountResponses >= aSNMP.iCountPrinters)
                        break;

                    // The first round only waits; resending starts from the second round.
                    if (iRetryLeft > 0)
                    {
                        foreach (PrinterData pdata in dAddress2PrinterData.Values)
                        {
                            if (!pdata.responded)
                            {
                                aSNMP.Snmp1GetRequest(pdata.p.Address, pdata.p.GetCommunity(),
                                    "1.3.6.1.4.1.2001.1.1.1.1.2.20.0", // Status
                                    "1.3.6.1.4.1.2001.1.1.1.1.1.3160.0", // KM
                                    sPaperSourceOid,
                                    "1.3.6.1.4.1.2001.1.1.1.1.1.3170.0"  // PageCount
                                    );
                                wSetTrace("Retrying " + pdata.p.Address);
                            }
                        }
                    }
                    // Waits a second and lets the manager process incoming answers before the next
                    // round.
                    System.Threading.Thread.Sleep(1000);
                    aSNMP.snmp1.DoEvents();
                }

                // Hides the trace box once the rounds end.
                wSetTrace("none");
            }
            catch (Exception ex)
            {
                w("Error: " + ex.Message);
            }
            finally
            {
                // The manager is released even after an error or an early return.
                if (aSNMP.snmp1 != null)
                    aSNMP.snmp1.Dispose();
            }
        }

        /// <summary>
        /// Writes the printing-report form: remote site, printer search and select, filters, view
        /// and interval options, and output format. In scheduling mode the search controls are left
        /// out, an interval row is added and the table is closed here.
        /// </summary>
        public void wPrintingReportFormFields(string formName, int iRS_ID, bool bScheduling)
        {
            string sBgColor = PrintingReport.sBgColor;

            /// exporting to Web format only

            q("format", "web");

            if (!bScheduling)
                PrintCalendarJS();

            // A missing site id is read from the request. A failed parse leaves 0.
            if (iRS_ID == 0)
                int.TryParse(Request["rs_id"], out iRS_ID);

            w(WebSelectRemoteSite.GetRemoteSiteJSFunction(formName));

            w("<input type=hidden name=postback value=true>");

            const bool kCheckedDefault = true; // don't change it

            // In scheduling mode the checkboxes always act as posted, since some templates do not
            // send the postback field.
            bool isPostback = bq("postback") || bScheduling; // Some templates do not pass postback!

            // Must be set before wSelectPrinter below, because PrinterFilter reads it.
            bIncludePrinters = bq("includePriners");

            w("<table cellspcing=1 cellpadding=5>");

            // Remote site if defined

            if (WebSelectRemoteSite.IsDataAcceptedFromRemoteSites())
            {
                w(WebSelectRemoteSite.ShowRemoteSiteList(iRS_ID, pdbx, "rs_id", formName,
                        StringName(DDK.RemoteSite_colon), StringName(DDK.SelectRemoteSite), string.Empty, "right", false, "RemoteSiteFunc()"));
            }

            wtr(sBgColor);
            wtd(SN(4517) + ":");
            w("<td>");
            if (!bScheduling)
            {
                // p_filter is read here only outside scheduling, so in scheduling mode it keeps
                // its earlier value, null on a new page, and the printer list is not
                // text-filtered.
                p_filter = q("p_filter");
                Wutil.wInput("p_filter", p_filter, "size=10 title='Address, Model, Name, Location'");
                w(Wutil.HtmlCheckbox("includePriners", isPostback, false) + "Printers ");
                w("<input type=submit value='" + SN(DDK.Search) + "' class='menubutton'>");
            }

            // The printer list is built with PrinterFilter, which uses p_filter and
            // bIncludePrinters as set above.
            Wutil.wSelectPrinter(d, "PrnGrp", PrinterFilter);

            w("</td>");
            if (!bScheduling)
                wSelectFilter(sBgColor);


            // A single row holds the view dropdown, the interval dropdown (month or day, default
            // month) and the total and average checkboxes.
            Wutil.wTrNameValue(sBgColor, SN(DDK.ReportView),
                Wutil.HtmlSelect("view", PrintingReport.GetViews(), "5200") + " " + SN(1204) + ": " +
                Wutil.HtmlSelect("pr_interval", new Dictionary<string, string>
                    {
                        {"month", SN(DDK.Month)}, {"day", SN(DDK.Day)}
                    }, "month") +
                Wutil.HtmlCheckbox("showTotal", isPostback, kCheckedDefault) + "Total" +
               Wutil.HtmlCheckbox("showAverageDayUsed", isPostback, kCheckedDefault) + "Average/Day Used" +
               Wutil.HtmlCheckbox("showAverageCalendarDay", isPostback, false) + "Average/Calendar Day" +
               Wutil.HtmlCheckbox("showDevicesUsage", isPostback, false) + "Devices Usage" +
               Wutil.HtmlCheckbox("showGroupsTotal", isPostback, false) + "Groups Total");


            string noofunits;

            if (bScheduling)
            {
                // The unit count defaults to "1" and is HTML-encoded when written back.
                noofunits = q("noofunits", "1");

                wScheduleTableRow();
                w("<td>");
                w(StringName(2571) + ":");
                w("</td>");
                w("<INPUT TYPE=\"TEXT\" NAME=\"noofunits\" SIZE=\"2\" MAXLENGTH=\"2\" VALUE=\"" + 
                     Server.HtmlEncode(noofunits) + "\">&nbsp;&nbsp;");
                w(StringName(2574));
                w("</TD></TR>");
            }
            // The format row offers the histogram box and web, Excel, CSV and TSV radios, with web
            // as the default.
            Wutil.wTrNameValue(sBgColor, SN(DDK.Format),
                Wutil.HtmlCheckbox("showHistogram", isPostback, kCheckedDefault) + "Web Histogram &nbsp; " +
                Wutil.HtmlRadios("format", "web", new Dictionary<string, string>
                    {
                        {"web", "Web"},
                        {"excel", "Excel"},
                        {"csv", "CSV"},
                        {"tsv", "TSV"}
                    }));

            // Outside scheduling the table is left open here.
            if (bScheduling)
                w("</table>");
        }

		/// <summary>
		/// Shows a summary of the pending distribution: the files, and in scheduled mode the target
		/// printers and protocol options. Hidden fields then carry every setting to the next post.
		/// bFirmWareUpgradeFile reports whether any selected file starts with the firmware-upgrade
		/// marker.
		/// </summary>
		public void ShowDPrintConfiguration(bool bShowforScheduledMode, out bool bFirmWareUpgradeFile)
        {
            bFirmWareUpgradeFile = false;

            string sSQLx = null;
            string sPreText = null;
            string sSummary2 = null;
            string sDPTime = null;
            string sDPKey = null;
            string sList = null;

            int iCounter = 0;
            int iTimeout = 0;

            string sProtocol = q("protocol");
            string sLpr = q("LPRqueue");
            string sctxtIncludeStatus = q("txtIncludeStatus");
            string sctxtExcludeStatus = q("txtExcludeStatus");
            string sNoDuplicate = q("chkNoDuplicate");
            string szBufferSize = q("BufferSize");
            string szMaxThreads = q("MaxThreads");
            string sIPFiltering = q("chkIPFiltering");
            string sFirmwareUpgrade = q("chkFirmwareUpgrade");

            // With no protocol posted, LPR is assumed and the queue is set to "print", replacing
            // any posted queue name.
            if (string.IsNullOrEmpty(sProtocol))
            {
                // default
                sProtocol = "LPR";
                sLpr = "print";
            }

            sList = Request["Filenames"] ?? "";
            sDPKey = Request["p_id"] ?? "";
            // Conversion.Val reads the leading number, so "30s" gives 30 and an empty value 0.
            // Convert.ToInt32 then rounds any fraction.
            iTimeout = Convert.ToInt32(Microsoft.VisualBasic.Conversion.Val(Request["timeout"] ?? ""));
            sDPTime = Request["folderpath"] ?? "";

            w("<P><table border='0' cellspacing='1' cellpadding='2' bgcolor='gray'><tr bgcolor='#ffffff'><td>");
            w("<table border='0'>");

            string sSelectedFiles = string.Empty;
            
            // The marker is the escape character followed by PJL text. IsFirmwareUpgradeFile
            // compares it with a file's first line.
            string firmwareUpgradePattern = "" + (char) 27 + "%-12345X@PJL OKIERASE LOCATE:CS4 DATA=ALL";
            using (PsvDatabase pdbDPrintFiles = EditionOption.Current.GetPsvDatabase())
            {
                // Filenames is a comma list of file ids; entries that are not numbers are skipped.
                string[] filenames = qsa("Filenames");
                if (filenames != null && filenames.Length > 0)
                {
                    foreach (string sDPfile in filenames)
                    {
                        int id = 0;
                        if (int.TryParse(sDPfile, out id))
                        {
                            string fileName = string.Empty;

                            // Only files whose Status is null or 0 are found.
                            pdbDPrintFiles.DotSql.Select.Fld("Name").From.Tbl("DPrintFile").Where.Fld("ID").EQ.Val(id)
                                .And.LP.Fld("Status").Is.Null.Or.Fld("Status").EQ.Val(0).RP.GetReader();
                            if (pdbDPrintFiles.Read())
                            {
                                fileName = pdbDPrintFiles.ReadStrE("Name");
                                // Once any file matches, the flag stays true for the rest of the
                                // list.
                                bFirmWareUpgradeFile = bFirmWareUpgradeFile || IsFirmwareUpgradeFile(firmwareUpgradePattern, fileName);
                                int left = fileName.Length - fileName.LastIndexOf("\\");
                                // Keeps the part after the last backslash. For example,
                                // "dir\a.prn" (length 9, last backslash at 3) gives Substring(4,
                                // 5), which is "a.prn". A name without a backslash is kept whole.
                                fileName = fileName.Substring(fileName.LastIndexOf("\\") + 1, left - 1);
                            }
                            // An id with no matching file adds an empty line to the list.
                            sSelectedFiles = string.Concat(sSelectedFiles, fileName, "<br />");
                        }
                    }
                }
            }

            w("<tr><td>" + StringName(DDK.FilesToPrint) + "</td><td><b>" + sSelectedFiles + "</b></td></tr>");

            if (bShowforScheduledMode)
            {
                // in case of offline setting - in other cases you have to do it differently
                w(""); ///1797:Distribute to,784:Offline printers are not shown

                if (sDPKey == "")
                {
                    w("<tr><td>" + StringName(DDK.DistributeTo) + ":</td><td>" + StringName(DDK.OfflinePrintersAreNotShown) + "</td></tr>");
                }
                else
                {
                    // only numeric printer ids go into the query
                    List<string> lP_IDs = new List<string>();
                    foreach (string sP_ID in sDPKey.Split(','))
                    {
                        int iP_ID;
                        if (int.TryParse(sP_ID.Trim(), out iP_ID))
                            lP_IDs.Add(iP_ID.ToString());
                    }
                    // When no id parses, "0" keeps the IN list valid.
                    string sSafeP_IDs = lP_IDs.Count > 0 ? string.Join(",", lP_IDs.ToArray()) : "0";

                    iCounter = 0;
                    // Engine.STATUS_CONDITION is appended to limit which printer rows are listed.
                    sSQLx = "SELECT * FROM [Printer] WHERE P_ID IN (" + sSafeP_IDs + ")" + OBTAVEL.Common.Engine.STATUS_CONDITION;
                    using (PSVDB pdb1 = NewPSVDB())
                    {
                        pdb1.db.GetReader(sSQLx);

                        while (pdb1.db.Read())
                        {
                            sSummary2 = OBTAVEL.Common.Engine.GetPrinterString(pdb1.db.ReadStrE("Address"), pdb1.db.ReadStrE("Name"), pdb1.db.ReadStrE("Model"), pdb1.db.ReadStrE("Location"), 50);

                            // The "Distribute to" label appears on the first printer row only;
                            // later rows get a blank label cell.
                            if (iCounter == 0)
                            {
                                sPreText = StringName(DDK.DistributeTo) + ":";
                            }
                            else
                            {
                                sPreText = "&nbsp;";
                            }
                            w("<tr><td>" + sPreText + "</td><td>" + sSummary2 + "</td></tr>");
                            iCounter = iCounter + 1;
                        }
                        pdb1.db.CloseReader();
                    }

                }
                w("");	///1797: Distribute To		
                // The protocol decides which rows follow: timeout for FTP, queue name for LPR, and
                // buffer size, thread count and IP filtering for P9100.
                w("<tr><td>" + StringName(DDK.Protocol) + ": </td><td>" + Server.HtmlEncode(sProtocol) + "</td></tr>"); ///1312: Protocol,staticfor each device
                if (sProtocol == "FTP")
                    w("<tr><td>" + StringName(DDK.TimeOut) + "</td><td>" + iTimeout + " " + StringName(DDK.Seconds) + "</td></tr>"); ///1560: sec, 1712:Timeout
                if (sProtocol == "LPR")
                    w("<tr><td>" + StringName(DDK.LprQueueName) + ": </td><td>" + Server.HtmlEncode(sLpr) + "</td></tr>"); ///3672: LPR Queue Name ,general
                if (sProtocol == "P9100")
                {
                    w("<tr><td>" + StringName(DDK.BufferSizeInBytes) + ": </td><td>" + Server.HtmlEncode(szBufferSize) + "</td></tr>");
                    w("<tr><td>" + StringName(DDK.MaxNoOfConcurrentBufferThreads) + ": </td><td>" + Server.HtmlEncode(szMaxThreads) + "</td></tr>");
                    w("<tr><td>" + " " + "Enable IP Filtering (B6500):" + " " + "</td><td>" + ((!String.IsNullOrEmpty(sIPFiltering)) ? StringName(DDK.Yes) : StringName(DDK.No)) + "</td></tr>");
                }
            }
            // Shows yes when the checkbox was posted or any selected file is a firmware upgrade.
            w("<tr><td>" + " " + "Firmware Upgrade:" + " " + "</td><td>" + ((!string.IsNullOrEmpty(sFirmwareUpgrade) || bFirmWareUpgradeFile) ? StringName(DDK.Yes) : StringName(DDK.No)) + "</td></tr>");

            w("<tr><td>" + StringName(DDK.InclFilter) + ": </td><td>" + Server.HtmlEncode(sctxtIncludeStatus) + "</td></tr>");
            w("<tr><td>" + StringName(DDK.ExclFilter) + ": </td><td>" + Server.HtmlEncode(sctxtExcludeStatus) + "</td></tr>");
            w("<tr><td>" + StringName(DDK.NoDuplication) + ": </td><td>" + "" + ((!string.IsNullOrEmpty(sNoDuplicate)) ? StringName(DDK.Yes) : StringName(DDK.No)) + "</td></tr>");

            w("</table>");
            w("</td></tr></table></P>");

            // The hidden fields re-post every setting, so the next submit of the scheduled form
            // carries the same distribution.
            if (bShowforScheduledMode)
            {
                w("<input type='hidden' name='filenames' value=\"" + Server.HtmlEncode(sList) + "\">");
                w("<input type='hidden' name='p_id' value='" + Server.HtmlEncode(sDPKey) + "'>");
                w("<input type='hidden' name='timeout' value='" + iTimeout + "'>");
                w("<input type='hidden' name='folderpath' value='" + Server.HtmlEncode(sDPTime) + "'>");
                w("<input type='hidden' name='protocol' value='" + Server.HtmlEncode(sProtocol) + "'>");
                w("<input type='hidden' name='LPRqueue' value='" + Server.HtmlEncode(sLpr) + "'>");
                // When a file was detected as a firmware upgrade, the flag is posted as set even
                // if the box was not ticked.
                w("<input type='hidden' name='chkFirmwareUpgrade' value='" + Server.HtmlEncode(bFirmWareUpgradeFile ? "FirmwareUpgrade" : sFirmwareUpgrade) + "'>");
                w("<input type='hidden' name='txtIncludeStatus' value='" + Server.HtmlEncode(sctxtIncludeStatus) + "'>");
                w("<input type='hidden' name='txtExcludeStatus' value='" + Server.HtmlEncode(sctxtExcludeStatus) + "'>");
                w("<input type='hidden' name='chkNoDuplicate' value='" + Server.HtmlEncode(sNoDuplicate) + "'>");
                w("<input type='hidden' name='BufferSize' value='" + Server.HtmlEncode(szBufferSize) + "'>");
                w("<input type='hidden' name='MaxThreads' value='" + Server.HtmlEncode(szMaxThreads) + "'>");
                w("<input type='hidden' name='chkIPFiltering' value='" + Server.HtmlEncode(q("chkIPFiltering")) + "'>");
            }
        }

        /// <summary>
        /// Reads only the first line of the file at the stored path and tests whether it starts
        /// with the given marker. A missing file gives false.
        /// </summary>
        private static bool IsFirmwareUpgradeFile(string strFirmwareFileContent, string strFileName)
        {
            if (File.Exists(strFileName))
            {
                using (StreamReader sr = new StreamReader(strFileName))
                {
                    string str = sr.ReadLine();

                    if (str != null && str.StartsWith(strFirmwareFileContent))
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Builds the export-schedule table as a string instead of writing it. It holds the
        /// remote-site list, one radio per export format and, outside the schedule page, a submit
        /// button.
        /// </summary>
        public string GetTableForExportDataSchedule(bool bSchedulePage)
        {
            // The two arrays are parallel: the i-th format value uses the i-th title.
            string[] strExportTypes = new string[] { "html", "text", "csv", "excel", "excelxml", "xml", "compactxml" };
            string[] strExportTypesTitle = new string[] { StringName(1190), StringName(1193), 
		                                                          StringName(1191), 
                                                                  StringName(3497), 
                                                                  StringName(3493), 
                                                                  StringName(1194),
                                                                  StringName(3498)};

            string strFormat = string.Empty + Request["format"];
            System.Text.StringBuilder strExportDataSchedule = new System.Text.StringBuilder();

            int nRemoteSiteId = 0;
            // A missing or non-numeric site id leaves 0.
            int.TryParse(q("rs_id"), out nRemoteSiteId);

            strExportDataSchedule.Append(GetScheduleTable());

            PsvDatabase pdb1 = EditionOption.Current.GetPsvDatabase();
            try
            {
                strExportDataSchedule.Append(WebSelectRemoteSite.ShowRemoteSiteList(nRemoteSiteId, pdb1,
                    "rs_id", "ExportDatafrm",
                    StringName(DDK.RemoteSite_colon), StringName(DDK.SelectRemoteSite), string.Empty,
                    "right", false, string.Empty));
            }
            finally
            {
                // The database used for the site list is disposed even if building the list fails.
                pdb1.Dispose();
            }


            strExportDataSchedule.Append(GetScheduleTableRow("valign=top") + "<td>" + StringName(DDK.Format) + ":</td><td>");
            bool bSet = false;
            for (int i = 0; i < strExportTypes.Length; i++)
            {
                string tag = strExportTypes[i];
                // The Excel XML format is left out unless ExcelXML.bShowExcelXML is set.
                if (!PSVCore.FormatExcel.ExcelXML.bShowExcelXML && tag == "excelxml")
                    continue;
                // Each entry except the one at index 0 is preceded by a line break.
                if (i != 0)
                    strExportDataSchedule.Append("<br>");

                strExportDataSchedule.Append(@"<input type=radio name=format ");
                // Only the first entry that matches the posted format is checked, or the first
                // entry when no format is posted. An unknown posted format leaves none checked.
                if (!bSet)
                {
                    if (string.Empty == strFormat || tag == strFormat)
                    {
                        bSet = true;
                        strExportDataSchedule.Append("checked");
                    }
                }
                strExportDataSchedule.Append(" value=");
                strExportDataSchedule.Append(tag);
                strExportDataSchedule.Append(">");
                strExportDataSchedule.Append(strExportTypesTitle[i]);
            }

            strExportDataSchedule.Append("</td></tr>");
            // The submit button is added only outside the schedule page.
            if (!bSchedulePage)
                strExportDataSchedule.Append(GetScheduleTableRow() + "<td></td><td><input type=submit class=menubutton name=cmd value='"
                        + StringName(720) + "'></td>");
            strExportDataSchedule.Append("</table>");

            return strExportDataSchedule.ToString();
        }

        public void ValidationScript(string strFormName)
        {
            // Validate rejects the form unless showData is ticked, and it shows a different
            // message when none of the three boxes is ticked. UpdateShowData ticks showData
            // whenever showValues or showChanges is ticked. The named form must contain all three
            // boxes.
            string strJS = Environment.NewLine + "<script language='javascript'>" + Environment.NewLine +
                "function Validate() {" + Environment.NewLine +
                    "  if (!(document." + strFormName + ".showData.checked || document." + strFormName + ".showValues.checked || document." + strFormName + ".showChanges.checked)) {" + Environment.NewLine +
                    "    alert('" + StringName(3522) + "'); return false;" + Environment.NewLine +
                "  }" + Environment.NewLine +
                    "  if (!document." + strFormName + ".showData.checked)" + Environment.NewLine +
                    "  { alert('" + StringName(3551) + "'); return false;}" + Environment.NewLine +
                "  return true;" + Environment.NewLine +
                "}" + Environment.NewLine +
                "function UpdateShowData(){" + Environment.NewLine +
                "  if (document." + strFormName + ".showChanges.checked || document." + strFormName + ".showValues.checked){" + Environment.NewLine +
                "    document." + strFormName + ".showData.checked=true;" + Environment.NewLine +
                "  }" + Environment.NewLine +
                "  else" + Environment.NewLine +
                "  document." + strFormName + ".showData.disabled=false;" + Environment.NewLine +
                "}" + Environment.NewLine +
                "</script>" + Environment.NewLine;
            w(strJS);
        }

        /// <summary>
        /// Writes the colour/mono report form: site list, a printer-or-group dropdown, a date range
        /// or a schedule interval, the display checkboxes and the buttons. bGroupSelected reports
        /// whether the preselected id is a group.
        /// </summary>
        public void ShowColorMonoScheduleTable(int iRS_ID, bool bSchedule, string strFormName, PSVDB pdb1, bool bDHTML, bool bEdit, out bool bGroupSelected)
        {
            string sSQLx = null, sHelpPageName = null, sHelpPagetitle = null;

            ValidationScript(strFormName);

            // The show and hide scripts are written only for scheduled DHTML pages.
            if (bDHTML)
            {
                if (bSchedule)
                {
                    DHTMLShowHide();
                }
            }

            string sFromdate = string.Empty, sTodate = string.Empty, sP_ID;
            bool bScheduleReportAccess = false;

            int iPrinter = 0;
            // The iRS_ID argument is replaced by the posted rs_id.
            iRS_ID = Engine.SafeCInt(RequestStr("rs_id"));

            sP_ID = RequestStr("P_ID");
            iPrinter = Engine.SafeCInt(sP_ID);
            // Checkbox states come from the options object built from the request, passing !bEdit.
            ColorMonoReportUserOptions cmro = new ColorMonoReportUserOptions(!bEdit, Request);

            wScheduleTable();

            if (iPrinter != 0)
            {
                // When no site is posted, the selected printer's own site is used.
                PSVPrinter p = d.GetPrinter(iPrinter);
                if (p != null && iRS_ID == 0)
                    iRS_ID = p.RS_ID;
            }

            using (PsvDatabase pdb7 = EditionOption.Current.GetPsvDatabase())
            {
                w(WebSelectRemoteSite.ShowRemoteSiteList(iRS_ID, pdb7, "rs_id", "form1",
                    StringName(DDK.RemoteSite_colon), StringName(DDK.SelectRemoteSite), string.Empty, "right"));
            }

            wScheduleTableRow("valign='top'");
            w("<td align='right'>Printer/Group:</td><td>");
            string sOption = "<select name='P_ID'><option value=''";
            // A posted clear button selects All Printers and drops the previous choice.
            if (Request["clear"] != null)
            {
                sOption += " selected ";
                iPrinter = 0;
            }
            sOption += ">All Printers</option>";
            w(sOption); ///Group Name,All printers

            // Groups are Type 1 rows. Site 0 also includes rows with a null site.
            sSQLx = "SELECT * FROM [Printer] WHERE [Type]=1" + // Type=1 is Group
                " AND (RS_ID=" + iRS_ID;
            if (iRS_ID == 0)
                sSQLx += " OR RS_ID Is NULL ";
            sSQLx += ") " + Engine.STATUS_CONDITION
                + " ORDER BY [Name]";
            // Set only if one of the listed groups matches the selected id.
            bGroupSelected = false;
            pdb1.db.GetReader(sSQLx);

            while (pdb1.db.Read())
            {
                w("<option value='" + pdb1.db.ReadStrE("P_ID") + "'");
                if (iPrinter == pdb1.db.ReadInt0("P_ID"))
                {
                    w(" selected");
                    bGroupSelected = true;
                }
                w(">" + StringName(DDK.Group) + ": " + pdb1.db.ReadStrE("Name") + "</option>");
            }

            pdb1.db.CloseReader();

            // Printers are Type 0 rows, filtered by site in the same way as groups and sorted by
            // address.
            sSQLx = "SELECT * FROM [Printer] WHERE [Printer].[Type]=0 ";
            sSQLx += " AND ([RS_ID]=" + iRS_ID;
            if (iRS_ID == 0)
                sSQLx += " OR RS_ID Is NULL ";
            sSQLx += ") " +
                Engine.STATUS_CONDITION +
                " ORDER BY [Address]";

            pdb1.db.GetReader(sSQLx);

            while (pdb1.db.Read())
            {
                w("<option value='" + pdb1.db.ReadStrE("P_ID") + "'");
                if (iPrinter == pdb1.db.ReadInt0("P_ID"))
                    w(" selected");
                w(">" + pdb1.db.ReadStrE("Address") + ", " + pdb1.db.ReadStrE("Model") + ", " + pdb1.db.ReadStrE("Name") + ", " + pdb1.db.ReadStrE("Location") + "</option>");
            }

            pdb1.db.CloseReader();


            w("</select></td></tr>");

            // The interactive form gets a from/to date range in the current culture's short date
            // format. The scheduled form gets the interval selection instead.
            if (!bSchedule)
            {
                sFromdate = RequestStr("FromDate").Trim();
                sTodate = RequestStr("ToDate").Trim();

                /// help on and off
                GetString((int)DDK.HelpOn, ref sHelpPageName, ref sHelpPagetitle);

                w(GetScheduleTableRow() + "<TD>" + StringName(1223) + " (" + System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern + "):</TD><TD>" +
                    StringName(DDK.From_colon) + ":");
                PrintCalendarField("FromDate", sFromdate);
                w("&nbsp;" + StringName(DDK.To_colon) + ":");
                PrintCalendarField("ToDate", sTodate);
                w("</td></tr>");
            }
            else
                ShowIntervalSelection();

            // Flushes the top of the form before the option rows are written.
            Response.Flush();
            w(GetScheduleTableRow("valign='top'") + "<td align='right'>" + StringName(720) + ":</td><td>");

            w("<input type='checkbox' name='showData'");
            if (cmro.bShowData1)
                w(" checked") ;
            w(">" + StringName(DDK.ShowData) + " ");

            if (bScheduleReportAccess)
            {
                w("<input type='checkbox' name='ShowSummary'");
                if (cmro.bSummaryTable)
                    w(" checked");
                w(">" + StringName(DDK.Show_Summary) + " ");
            }

            bool bShowBarChart = false;

            if (bShowBarChart)
            {
                w("<input type='checkbox' name='ShowChart'");
                if (cmro.bshowchart)
                    w(" checked");
                w(">" + StringName(DDK.ShowChart) + " ");
            }
            w("<br>");

            // Ticking either setting box runs UpdateShowData, which also ticks showData, since
            // these options need it.
            w("<input type='checkbox' name='showValues' onclick='UpdateShowData();'");
            if (cmro.bShowValues)
                w(" checked");
            w(">" + StringName(DDK.ShowSettingValues) + " ");

            w("<input type='checkbox' name='showChanges' onclick='UpdateShowData();'");
            if (cmro.bShowChanges)
                w(" checked"); 
            w(">" + StringName(DDK.ShowSettingChanges) + " ");

            if (bShowBarChart)
            {
                w("<input type='checkbox' name='showEquivalents'");
                if (cmro.bShowEquivalents)
                    w(" checked");
                w(">" + StringName(DDK.ShowEquivalentCounts) + " ");
            }
            w("<br>");

            w("<a");
            
            string vPic = null;
            // The collapsed-state image; ShowHide swaps the page's vPic between this and the open
            // image.
            vPic = "img/tclosed.gif" ;  // tclosed

            // Clicking the image first runs ShowHide, which sets vPic, then fnImgReplace, which
            // sets the image to vPic, so the icon follows the section's new state.
            if (bDHTML)
            {
                w("href='#'>" +
                    "<img name=imgGroup src='" + vPic + "' " +
                    " onClick=\"javascript:ShowHide('pstatus');javascript:fnImgReplace('document.imgGroup','document.imgGroup', vPic);\">");

            }

            w("<b>" + StringName(DDK.IncludeInReport) + ":</b></a>");

            // The extra options start hidden, and ShowHide reveals them.
            w("<div id='pstatus' style='display:none' >");

            w("<input type='checkbox' name='ShowNotPrinted'");
            if (cmro.bShowNotPrinted)
                w(" checked");
            w(">" + StringName(DDK.ShowPrintersThatHaveNotBeenPrinted) + ", <br>" + StringName(DDK.alsoPrintEnergyStarInformation) + ".");

            w("<br> <input type='checkbox' name='ShowInterval'");
            if (cmro.bShowInterval)
                w(" checked");
            w(">" + StringName(1204) + " ");

            w("<input type='checkbox' name='ShowAllData'");
            if (cmro.bShowAllData)
                w(" checked");
            w(">" + StringName(DDK.Grand_Total) + " ");

            w("<input type='checkbox' name='showFrom'");
            if (cmro.bShowFrom)
                w(" checked");
            w(">" + StringName(DDK.From_colon) + " " + StringName(DDK.Date));

            w("<input type='checkbox' name='showTo'");
            if (cmro.bShowTo)
                w(" checked");
            w(">" + StringName(DDK.To_colon) + " " + StringName(DDK.Date));

            if (bDHTML)
                w("</div>");

            w("");

            w("");
            // The report and clear buttons and, further down, the schedule and log buttons appear
            // only in the interactive form.
            if (!bSchedule)
            {
                w(GetScheduleTableRow() + "<td></td><td><input type='submit' name='cmd' CLASS='menubutton' value='" + StringName(720) + "'>");

                w("&nbsp;&nbsp;&nbsp;<input type='submit' name='clear' CLASS='menubutton' value='" + s("Clear_") + "'></td></tr>");
            }

            w("</table>");

            if (!bSchedule)
            {
                w("<INPUT TYPE=\"button\" CLASS='schedulebutton' NAME=\"schedule\" VALUE=\"&nbsp;&nbsp;&nbsp;" + SN(1478) + "\" onClick='window.location.href=\"Schedule.aspx?type=2855\"'>");	// 1478: Schedule report

                w("&nbsp;&nbsp;&nbsp;<INPUT TYPE=\"button\" CLASS='menubutton' NAME=\"logs\" VALUE=\"  " + StringName(1791) + "\" onClick='window.location.href=\"ScheduleLogs.aspx?mode=logs&filter=none\"'>");	// 1791:View logs?
            }
        }

        /// <summary>
        /// ShowHide toggles an element's display and sets the global vPic to the open or closed
        /// image. fnImgReplace swaps an image source. Both use document.all when it exists and
        /// document.getElementById otherwise.
        /// </summary>
        public void DHTMLShowHide()
        {
            w("<script>var vPic;" + Environment.NewLine +
                "function ShowHide(layername) {" + Environment.NewLine +
                "var theObj;" + Environment.NewLine +
                "if (document.all) { //IE4+" + Environment.NewLine +
                "   theObj = document.all(layername).style;" + Environment.NewLine +
                "}" + Environment.NewLine +
                "else if (document.getElementById) { //NS6, IE5+" + Environment.NewLine +
                "   theObj = document.getElementById(layername).style;" + Environment.NewLine +
                "}" + Environment.NewLine +
                "if (theObj.display == 'none') {" + Environment.NewLine +
                "   theObj.display = '';" + Environment.NewLine +
                "   if (layername=='pstatus') vPic='img/topen.gif';else vPic='img/topen.gif';" + Environment.NewLine +
                "} else {" + Environment.NewLine +
                "   theObj.display = 'none';" + Environment.NewLine +
                "   if (layername=='pstatus') vPic='img/tclosed.gif'; else vPic='img/tclosed.gif';" + Environment.NewLine +
                "}" + Environment.NewLine +
                "}" + Environment.NewLine);
            w("function fnImgReplace() {" + Environment.NewLine);
            w("  var i,j=0,objStr,obj,swapArray=new Array,oldArray=document.MM_swapImgData;" + Environment.NewLine);
            // Arguments come in groups of three. The first or second names the image depending on
            // the browser, and the third is the new source.
            w("  for (i=0; i < (fnImgReplace.arguments.length-2); i+=3) {" + Environment.NewLine);
            w("    objStr = fnImgReplace.arguments[(navigator.appName == 'Netscape')?i:i+1];" + Environment.NewLine);
            w("    if ((objStr.indexOf('document.layers[')==0 && document.layers==null) ||" + Environment.NewLine);
            w("        (objStr.indexOf('document.all[')   ==0 && document.all   ==null))" + Environment.NewLine);
            w("      objStr = 'document'+objStr.substring(objStr.lastIndexOf('.'),objStr.length);" + Environment.NewLine);
            // The name string is evaluated to find the image object. Names that cannot be found
            // are skipped.
            w("    obj = eval(objStr);" + Environment.NewLine);
            w("    if (obj != null) {" + Environment.NewLine);
            w("      swapArray[j++] = obj;" + Environment.NewLine);
            w("      swapArray[j++] = (oldArray==null || oldArray[j-1]!=obj)?obj.src:oldArray[j];" + Environment.NewLine);
            w("      obj.src = fnImgReplace.arguments[i+2];" + Environment.NewLine);
            w("  } }" + Environment.NewLine);
            w("  //document.MM_swapImgData = swapArray; //used for restore" + Environment.NewLine);
            w("}" + Environment.NewLine);
            w("</script>" + Environment.NewLine);
        }

		public void ShowTonerChangesScheduleTable(int iRS_ID, bool bScheduling, string strForm)
		{
            // Without a posted cmdShowReport, empty dates fall back to 30 days back and today.
            bool bFormSubmitted = RequestStr("cmdShowReport") != "";
			string sFromdate = RequestStr("FromDate");
			if (!(bFormSubmitted) && sFromdate == "")
                sFromdate = Engine.GetDateS(-30);    //1 month ago
            string sTodate = RequestStr("ToDate");
            if (!(bFormSubmitted) && sTodate == "")
                sTodate = Engine.GetDateS();         // today
			string sTableSize = RequestStr("TableSize");

			// The hidden cmd field is always posted as 'report'.
			w("<input type='hidden' name='cmd' id='Idcmd' value='report'>");

			PrintCalendarJS();
			w("<INPUT TYPE='HIDDEN' NAME='show' VALUE='logs'>");
			wScheduleTable();

            // A missing site id is read from the request. A failed parse leaves 0.
            if (iRS_ID == 0)
                int.TryParse(Request["rs_id"], out iRS_ID);
            using (PsvDatabase pdb = EditionOption.Current.GetPsvDatabase())
            {
				w(WebSelectRemoteSite.ShowRemoteSiteList(iRS_ID, pdb, "rs_id", strForm,
					StringName(DDK.RemoteSite_colon), StringName(DDK.SelectRemoteSite), string.Empty,
					"left", false, "RemoteSiteFunc()"));
			}

			using (PSVDB pdb = NewPSVDB())
			{
				// The scheduled form adds the interval row before the group list.
				if (bScheduling)
					ShowIntervalSelection();

				wScheduleTableRow(" valign='top' ");
                w("<td>" + StringName(1388) + ":</td><td>");
				// The group list keeps its choice in the session through qses.
				wPrinterGroupSelect("PrnGrp");

                // The size options written into the list; the posted TableSize is preselected when
                // it matches one exactly.
                string[] TableSizes = new string[] {"10", "20", "10000"};
				wScheduleTableRow();
				w("<td>" + SN(DDK.TableSize) + ":</td><td>");
				w("<select name='TableSize'>");
				foreach (string i in TableSizes)
				{
					w("<option");
					if (sTableSize == i)
						w(" selected");
					w(">" + i + "</option>");
				}
				w("</select>");
				w("</td></tr>");

				wScheduleTableRow();
				w("<td>" + s("Format_only") + ":</td><td>");
				
                // With no format posted, web is checked; otherwise the radio matching the posted
                // value is checked.
                string sufx = q("format");

                w("<input type='radio' name='format' value='web' " );
                if (string.IsNullOrEmpty(sufx) || sufx == "web")
                    w(" checked ");
                w(" >" + StringName(1190) + "&nbsp;&nbsp;" );

                w("<input type='radio' name='format' value='excel'" );
                if (sufx == "excel")
                    w(" checked " );
                w(" >" + StringName(3497) + "&nbsp;&nbsp;" );

                w("<input type='radio' name='format' value='csv'" );
                if (sufx == "csv")
                    w(" checked " );
                w("><font size=1>(csv)</font>" );

                w("</td></tr>" );
				// The submit button appears only outside scheduling, and it sets the form target
				// to a new window before posting.
				if (!bScheduling)
				{
					wScheduleTableRow();
                    w("<td></td><td>" +
						"<input type='submit' class='menubutton' name='cmdShowReport' value='    " + StringName(720) + "    '" +
						" onClick='setTarget(\"_blank\");'></td></tr>");
				}
				w("</table><p>");

				// Posts the site id used on this page under the name RemoteSite.
				w("\r\n<input type='hidden' name='RemoteSite' value='" + iRS_ID + "'>");

				if (!bScheduling)
				{
					w("<INPUT TYPE=\"button\" CLASS='schedulebutton' NAME=\"schedule\" VALUE=\"&nbsp;&nbsp;" + StringName(1478) + "\" onClick='window.location.href=\"Schedule.aspx?type=353\"'>");	// 1478: Schedule Report
					wDistance();
					w("<INPUT TYPE=\"button\" CLASS='menubutton' NAME=\"logs\" VALUE=\"  " + SN(1791) + "\" onClick='window.location.href=\"Distrib.aspx?mode=logs&actiontype=353\"'>");	// 1791: View logs?
				}
			}
		}
		/// <summary>
		/// Writes the "last N days, weeks or months" row. The count defaults to "1", and the period
		/// defaults to days when missing or unknown.
		/// </summary>
		public void ShowIntervalSelection()
		{
            string sChecked = string.Empty;

            string noOfUnits = q("noofunits");
            string peroid = q("period");

			if (string.IsNullOrEmpty(noOfUnits))
				noOfUnits = "1";

			// Last...

			wScheduleTableRow();

			w("<td>");
			w(StringName(2571) + ":");	  // 2571
			w("");

			w("<INPUT TYPE=\"TEXT\" NAME=\"noofunits\" SIZE=\"2\" MAXLENGTH=\"2\" VALUE=\"" + Server.HtmlEncode(noOfUnits) + "\">&nbsp;&nbsp;");

			// Days is checked both when no period is posted and when "days" is posted.
			if (string.IsNullOrEmpty(peroid) || peroid == "days")
				sChecked = " CHECKED ";
			else
				sChecked = "";
			w("<INPUT TYPE=\"RADIO\" NAME=\"period\" VALUE=\"days\"" + sChecked + "> " + StringName(2572) + "&nbsp;&nbsp;"); // 2572

			if (peroid == "weeks")
				sChecked = " CHECKED ";
			else
				sChecked = "";
			w("<INPUT TYPE=\"RADIO\" NAME=\"period\" VALUE=\"weeks\"" + sChecked + "> " + StringName(2573) + "&nbsp;&nbsp;"); // 2573

			if (peroid == "months")
				sChecked = " CHECKED ";
			else
				sChecked = "";
			w("<INPUT TYPE=\"RADIO\" NAME=\"period\" VALUE=\"months\"" + sChecked + "> " + StringName(2574) + "&nbsp;&nbsp;"); // 2574

			w("</td></tr>");
		}
		/// <summary>
		/// Converts a count and an interval name into a range ending now. For example, "2" with
		/// "weeks" starts 14 days back. An unknown interval counts the units as days.
		/// </summary>
		public void GetFromAndToDates(string strNoOfUnits, string strInterval, out DateTime dtFromDate, out DateTime dtToDate)
		{
			dtToDate = DateTime.Now;
			int iNoOfUnits = 1;
			// A value that does not parse sets the count to 0, so the range starts now. A null
			// strNoOfUnits throws at Trim.
			int.TryParse(strNoOfUnits.Trim(), out iNoOfUnits);

			// The interval name is trimmed and lower-cased, so " Weeks" also works.
			switch (strInterval.Trim().ToLower())
			{
				case "days":
					{
						dtFromDate = DateTime.Now.AddDays(-1 * iNoOfUnits);
						return;
					}
				case "weeks":
					{
						dtFromDate = DateTime.Now.AddDays(-1 * iNoOfUnits * 7);
						return;

					}
				case "months":
					{
						dtFromDate = DateTime.Now.AddMonths(-1 * iNoOfUnits);
						return;
					}
			}
			// Any other interval name falls back to days.
			dtFromDate = DateTime.Now.AddDays(-1 * iNoOfUnits);
		}
        /// <summary>
        /// The radio is checked when it matches the posted format. The default one is also checked
        /// when no format is posted.
        /// </summary>
        protected void wRadioFormat(string sValue, string sTitle, bool bDefault)
        {
            string sFormat = q("format");
            w("<input type=radio name=format value=" + sValue);
            if (sValue == sFormat || bDefault && string.IsNullOrEmpty(sFormat))
                w(" checked");
            w(">" + sTitle + "<br>");
        }
        /// <summary>
        /// Writes the usage-report form: site list, group list, format radios outside the schedule
        /// view, and the engine-count and collect-data checkboxes kept from the request.
        /// </summary>
        protected void ShowUsageReportSchduleTable(int iRS_ID, string strForm, bool bScheduleView)
        {
            bool showEngCounts = !string.IsNullOrEmpty(q("bShowEngineCounts"));
            bool collectdataChecked = !string.IsNullOrEmpty(q("collectdata"));

            wScheduleTable();
            if (iRS_ID == 0)
                int.TryParse(Request["rs_id"], out iRS_ID);

            using (PsvDatabase pdb = EditionOption.Current.GetPsvDatabase())
            {
                w(WebSelectRemoteSite.ShowRemoteSiteList(iRS_ID, pdb, "rs_id", strForm,
                    StringName(DDK.RemoteSite_colon), StringName(DDK.SelectRemoteSite), string.Empty,
                    "right", false, "RemoteSiteFunc()"));
            }
            
            wScheduleTableRow("valign=top");
            w("<td align=right>Group:</td><td>");
            wPrinterGroupSelect("PG_ID");
           
            w("</td></tr>");
            if (!bScheduleView)
            {
                wScheduleTableRow("valign=top");
                w("<td align=right>Format:</td><td>");

                wRadioFormat("web", StringName(1190), true);
                wRadioFormat("webNew", StringName(1190) + " new window", false);
                wRadioFormat("csvText", StringName(1191) + " " + StringName(1193), false);
                wRadioFormat("csvExcel", StringName(1191) + " " + StringName(1192), false);
                wRadioFormat("xml", StringName(1194), false);
                w("</td></tr>");
            }
            wScheduleTableRow();
            w("<td></td><td>");
            w("<input type='checkbox' name='bShowEngineCounts' " + (showEngCounts ? " checked " : "") + " > " + s("Show_Engine_Counts"));
            // Collect data is offered only for the local site (id 0), outside the schedule view,
            // and when the system is not read-only.
            if (iRS_ID == 0 && !bScheduleView && !PsvConfig.ReadOnlyMode)
                w("<br><input type='checkbox' name='collectdata' " + (collectdataChecked ? " checked " : "") + " > " + s("Collect_Data"));
            w("</td></tr>");

            if (!bScheduleView)
            {
                wScheduleTableRow();
                w("<td></td><td>");
                w(" <input type='submit' class='menubutton' name='cmdReport' value='" + StringName(720) + "'  onClick=\"FormSubmit()\">");
                w("</td></tr>");
            }

            w("</table>");
        }
    }
}
