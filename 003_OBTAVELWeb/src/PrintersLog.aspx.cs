/*
 * Renders a printer log page. It reads filters from the query string, writes a GET form for
 * choosing group, printer, date range, view and display options, and, once a printer is chosen,
 * streams logged key values into HTML tables split by day and printer. Page_Load runs
 * LoadKey2Name, ReadRequest and ShowForm in that order, because key names, the parsed filters and
 * the selected group (pGroup) are all needed by the later steps. Rows come lazily from either the
 * VLI/VLI2S tables or the VarLog table. DisplayLogData keeps per-key state across rows, so it can
 * skip unchanged values and show page-count changes. Alert and alert-email logs follow the rows
 * for a selected printer whose type is Printer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using OBTAVEL.Common;
using OBTAVEL.Common.Database;
using OBTAVEL.DataDict;
using PSVCore.Apps;
using PSVCore;
using DateTimeUtil = PSVCore.DateTimeUtil;
using SameOidKeys = OBTAVEL.Common.Database.SameOidKeys;

namespace OBTAVEL.Web
{
    public class PrintersLog : PageBase4
    {
        /// <summary>
        /// Only set here, so in the code shown it is always true: each change of day or printer
        /// closes the current table and starts a new one with its own header.
        /// </summary>
        bool bSplitByDate = true;
        /// <summary>
        /// These display flags keep their initial values on a first visit; after a form submission
        /// ReadRequest overwrites them from the checkboxes, so an unticked box turns them off.
        /// </summary>
        bool bShowTonerBars = true;
        bool bShowAlertsLog = true;
        bool bShowAlertEmailsLog = true;
        /// <summary>
        /// Serves as both the textarea name in the Errors view and the request parameter
        /// ReadRequest reads the exclude list from.
        /// </summary>
        private string _ExcludeName = "Exclude";
        /// <summary>
        /// Each constant is the checkbox name written by ShowForm and the request parameter read
        /// back in ReadRequest, so the two stay in step.
        /// </summary>
        private const string _ShowAlertsLog = "ShowAlertsLog";
        private const string _ShowAlertEmailsLog = "ShowAlertEmailsLog";
        /// <summary>
        /// The labels double as the submitted option values, so sView is compared against these
        /// exact strings. _Items fixes the dropdown order, and _Default applies only when the
        /// request has no View parameter at all.
        /// </summary>
        private class View
        {
            public static string Errors = "Errors";
            public static string Statuses = "Statuses";
            public static string All = "All";
            public static string VelrotroToners = "Velrotro Toners";
            public static string VelrotroTonersAndCounts = "Velrotro Toners and Page Counts";
            public static string[] _Items = { Errors, Statuses, VelrotroToners, VelrotroTonersAndCounts, All };
            public static string _Default = All;
            public static string _Name = "View";
        }
        
        private class SortBy
        {
            public static string Printer;
            /// <summary>
            /// Field initializers run before the static constructor body, so DateTime is already
            /// set when _Items is built below.
            /// </summary>
            public static string DateTime = PSVCore.Apps.Strings.String("PSV", "Date_Time", PsvConfig.GetLanguageId());
            public static string[] _Items;
            public static string _Default = DateTime;
            public static string _Name = "SortBy";
            static SortBy()
            {
                Printer = PsvConfig.StringName(717);
                _Items = new string[] { DateTime, Printer };
            }
        }
        /// <summary>
        /// Configuration key under which the exclude list for the Errors view is stored, read and,
        /// for administrators, saved.
        /// </summary>
        static int iKeyExclude = 4496;
        private string sView, sSortBy;
        private bool bShowKeys, bShowPageCounts;
        /// <summary>
        /// Holds comma-separated terms; ShowLogs strips line breaks and tabs before splitting it.
        /// </summary>
        private string sExclude; //multiline string
        /// <summary>
        /// The selected printer. When it is null, the queries cover every printer of pGroup, which
        /// ShowForm fills from the group dropdown.
        /// </summary>
        PSVPrinter p = null;
        PSVPrinter pGroup = null;
        /// <summary>
        /// Second connection, opened only when page counts are shown. ReadPageCount runs its
        /// lookups on it while the main connection's reader is still streaming log rows.
        /// </summary>
        private PsvDatabase pdb2 = null;

        protected void Page_Load(object sender, EventArgs e)
        {
            App = "PrintersLog";
            ShowPageHeader(3020);
            LoadKey2Name();

            string sFromDate, sToDate, sKeys;
            Dictionary<int, int> dKeys;
            DateTime dtFrom, dtTo;

            ReadRequest(out sFromDate, out sToDate, out sKeys, out dKeys, out dtFrom, out dtTo);

            using (PsvDatabase pdb = EditionOption.NewPsvDatabase())
            {
                this.ShowForm(pdb, sFromDate, sToDate, sKeys, dKeys);
                // Logs are written only once a printer has been resolved; without one the page
                // shows just the form.
                if (p != null)
                {
                    // A using block on a null reference is allowed and disposes nothing, so the
                    // extra connection is created and closed only when page counts need it.
                    this.pdb2 = bShowPageCounts ? EditionOption.NewPsvDatabase() : null;
                    using (pdb2)
                    {
                        this.ShowLogs(pdb, sFromDate, sToDate, sKeys, dKeys, dtFrom, dtTo);
                    }
                }
            }
        }

        /// <summary>
        /// Fills the view, sort, exclude and flag fields and returns the normalized date strings,
        /// the key filter and the date bounds. A null dKeys means no key filter.
        /// </summary>
        private void ReadRequest(out string sFromDate, out string sToDate, out string sKeys, out Dictionary<int, int> dKeys, out DateTime dtFrom, out DateTime dtTo)
        {
            string sPrinterId = q("P_ID");
            int iPrinterId;
            if (!string.IsNullOrEmpty(sPrinterId) && Int32.TryParse(sPrinterId, out iPrinterId))
            {
                // A non-numeric or missing P_ID leaves p null, which ShowForm and Page_Load treat
                // as no printer chosen.
                p = d.GetPrinter(iPrinterId);
            }
            this.pGroup = null;

            sFromDate = RequestStr("fromdate").Trim();
            sToDate = RequestStr("todate").Trim();
            string sCmd = RequestStr("cmd");
            sKeys = q("keys");

            // The default applies only when the parameter is absent; an unknown label is kept as
            // given and then matches no special view.
            sView = q(View._Name) ?? View._Default;
            sSortBy = q(SortBy._Name) ?? SortBy._Default;
            sExclude = q(this._ExcludeName);

            string sExcludeConfig = PsvConfig.Read(iKeyExclude);
            // No exclude field in the request means a first visit, so the stored setting is shown.
            // A submitted blank field resets to the configured default instead of meaning "exclude
            // nothing".
            if (sExclude == null)
            {
                sExclude = sExcludeConfig;
            }
            else
            {
                sExclude = sExclude.Trim();
                if (sExclude == "")
                {
                    sExclude = PsvConfig.GetDefaultValue(iKeyExclude);
                }
                // Only administrators persist a changed list, and only when it differs from the
                // stored value; other users' edits apply to this request alone.
                if (sExclude != sExcludeConfig && UserIsAdmin())
                {
                    PsvConfig.Save(iKeyExclude, sExclude);
                }
            }

            // The Statuses and Errors views use the fixed keys 124, 125 and 1322. The toner views
            // take their key lists from SameOidKeysSupplies, and All uses whatever keys the
            // multi-select submitted.
            string sViewKeys =
                sView == View.Statuses || sView == View.Errors ?
                string.Join(",", new string[] { "124", "125", "1322" }) :
                sView == View.VelrotroTonersAndCounts || (sView == View.VelrotroToners && bShowPageCounts) ?
                SameOidKeysSupplies.VelrotroTonersAndCountsKeys() :
                sView == View.VelrotroToners ?
                SameOidKeysSupplies.VelrotroTonerKeys() :
                sKeys;

            dKeys = null;
            if (!string.IsNullOrEmpty(sViewKeys))
            {
                dKeys = new Dictionary<int, int>();
                int key;
                StringBuilder sb = new StringBuilder();

                // Builds the key set and a cleaned CSV. Non-numeric segments are skipped, so
                // "10,abc,20" gives keys 10 and 20.
                foreach (string ss in sViewKeys.Split(','))
                {
                    // An empty segment, as in "10,,20", clears the collected keys and stops. dKeys
                    // then becomes null (no key filter) and sKeys becomes "10", the part parsed
                    // before the gap.
                    if (ss == "")
                    {
                        dKeys.Clear();
                        break;
                    }
                    else if (int.TryParse(ss, out key))
                    {
                        dKeys[key] = 1;
                        if (sb.Length > 0)
                            sb.Append(',');
                        sb.Append(key);
                    }
                }
                // If nothing parsed, for example "abc", there is no key filter and sKeys ends up
                // empty.
                if (dKeys.Count == 0)
                {
                    dKeys = null;
                    sKeys = sb.ToString();
                }
            }
            {
                DateTime dtNow = DateTime.Now;
                // These defaults survive only when the form was submitted with a date field left
                // blank. In that case the blank string also turns the bound off in the queries.
                dtFrom = dtNow.AddDays(-7.0);
                dtTo = dtNow.AddDays(1.0);

                // On a first visit cmd is empty, so parsing is attempted even on an empty string.
                // That parse throws and falls back to one month ago, and the field is then filled
                // in as month/day/year.
                if (sFromDate != "" || sCmd == "")
                {
                    try
                    {
                        dtFrom = DateTime.Parse(sFromDate);
                    }
                    catch
                    {
                        dtFrom = dtNow.AddMonths(-1);
                    }
                    sFromDate = dtFrom.Month + "/" + dtFrom.Day + "/" + dtFrom.Year;
                }

                if (sToDate != "" || sCmd == "")
                {
                    try
                    {
                        DateTime dt = DateTime.Parse(sToDate);
                        // The typed end day is turned into an exclusive bound at the start of the
                        // following day, because the queries compare with "<". The displayed
                        // string subtracts that day again, so the user sees what they typed.
                        dtTo = dt.AddDays(1.0);
                    }
                    catch
                    {
                        dtTo = dtNow.AddDays(1.0);
                    }

                    DateTime dt2 = dtTo.AddDays(-1.0);
                    sToDate = dt2.Month + "/" + dt2.Day + "/" + dt2.Year;
                }

                // Unticked checkboxes are not submitted, so the hidden postback field is what
                // tells a submission with all boxes cleared from a first visit that should keep
                // the defaults.
                if (bq("postback"))
                {
                    bShowKeys = bq("ShowKeys");
                    bShowTonerBars = bq("ShowTonerBars");
                    bShowPageCounts = bq("ShowPageCounts");
                    bShowAlertsLog = bq(_ShowAlertsLog);
                    bShowAlertEmailsLog = bq(_ShowAlertEmailsLog);
                }
            }
        }

        /// <summary>
        /// Opens a grey, top-aligned form row. Each following w("") relies on the helper to close
        /// the row.
        /// </summary>
        void wtr1()
        {
            w("<tr bgcolor=#f0f0f0 valign=top>");
        }

        /// <summary>
        /// Keeps the part before the first ';', so "X 100;rev2" shows as "X 100". A ';' at index 0
        /// or no ';' leaves the model unchanged.
        /// </summary>
        string ModelName(PSVPrinter p)
        {
            string s = p.Model;
            if (!string.IsNullOrEmpty(s))
            {
                int i = s.IndexOf(';');
                if (i > 0)
                    s = s.Substring(0, i);
            }
            return s;
        }

        /// <summary>
        /// Writes the GET form that resubmits to this page. Dropdown changes submit immediately,
        /// and in group mode it sets pGroup, which the log queries need when no printer is
        /// selected.
        /// </summary>
        void ShowForm(PsvDatabase pdb, string sFromDate, string sToDate, string sKeys, Dictionary<int, int> dKeys)
        {
            w("<form action=PrintersLog.aspx name=pgform>");
            string sMode = q("mode");
            w("<input type=hidden name=mode value='" + HttpUtility.HtmlAttributeEncode(sMode) + "'>");
            w("<input type=hidden name=postback value=true>");

            w("<table cellspacing=1>");
            {
                wtr1();
                // In single mode the printer is fixed by P_ID and carried as a hidden field. An
                // unknown printer ends the form early with an error message, and Page_Load then
                // skips the logs because p is null.
                if (sMode == "single")
                {
                    if (p != null)
                    {
                        wtd(DDK.Printer);
                        w("<td><a href='printer1.aspx?p_id=" + p.P_ID + "'><img src='icons/printer.gif' border='0'></a> " +
                            "ID:<b>" + p.P_ID + "</b>" +
                            " " + StringName(DDK.Address) + ":<b>" + p.Address + "</b>" +
                            " " + StringName(DDK.Model) + ":<b>" + p.Model + "</b>"
                            );
                        if (p.Location != "")
                        {
                            w("<br>" + StringName(DDK.Location) + ": <b>" + p.Location + "</b>");
                        }
                        w("<input type=hidden name=P_ID value=" + p.P_ID + ">");
                    }
                    else
                    {
                        w("</tr></table>");
                        w(s("PSV", "Wrong_request"));
                        return;
                    }
                }
                else
                {
                    wtd(DDK.Group);
                    w("<td>");
                    // The helper writes the group dropdown and returns the chosen group. Its
                    // printers fill the printer dropdown, and the group also serves as the query
                    // scope when no printer is selected.
                    pGroup = wPrinterGroupSelect("GroupP_ID", "document.pgform.submit();");
                    w("");

                    wtr1();
                    wtd(DDK.Printer);
                    w("<td><select name=P_ID onChange='document.pgform.submit();'>");
                    w("<option></option>");
                    foreach (PSVPrinter p2 in pGroup.Printers.Values)
                    {
                        w("<option value='" + p2.P_ID + "'");
                        if (p != null && p.P_ID == p2.P_ID)
                            w(" selected");
                        w(">");
                        w(p2.Address);
                        // DNS-addressed printers also show their resolved IP address, so entries
                        // that share a host name can be told apart.
                        if (p2.Protocol == "DNS")
                            w(" : " + p2.IPaddress);
                        w(" : " + ModelName(p2));
                        if (!string.IsNullOrEmpty(p2.Name))
                            w(" : " + p2.Name);
                        if (!string.IsNullOrEmpty(p2.Location))
                            w(" : " + p2.Location);
                        w("</option>");
                    }
                    w("</select>");
                }
                w("");

                wtr1();
                wtd(DDK.DateRange);
                w("<td>" + StringName(DDK.From) + ": <input size=8 name=fromdate value='" + sFromDate + "'>");
                w(" " + StringName(DDK.To) + ": <input size=8 name=todate value='" + sToDate + "'>");
                w("");

                wtr1();
                wtd(DDK.View);
                w("<td><select name='" + View._Name + "' onChange='document.pgform.submit();'>");
                foreach (string s2 in View._Items)
                {
                    w("<option value='" + s2 + "'");
                    if (sView == s2)
                        w(" selected");
                    w(">" + s2 + "</option>");
                }
                w("</select>");
                wShowCheckbox(SN(4160), _ShowAlertsLog, bShowAlertsLog);
                wShowCheckbox(s("Alert_Emails_Log"), _ShowAlertEmailsLog, bShowAlertEmailsLog);
                wShowCheckbox(s("Toner_Graphs"), "ShowTonerBars", bShowTonerBars);
                wShowCheckbox(s("Page_Counts"), "ShowPageCounts", bShowPageCounts);
                wShowCheckbox(s("Keys"), "ShowKeys", bShowKeys);
                w("");

                {
                    // Only the All view offers a free key choice. Its options are the distinct
                    // keys stored in VarVal for the printer or group, and keys from the current
                    // filter are preselected.
                    if (sView == View.All)
                    {
                        wtr1();
                        w("<td width=100>");
                        string sKeysStr = this.StringName(DDK.Key) + "; " + this.StringName(DDK.Keys);
                        w(sKeysStr);
                        w("");
                        w("<select multiple size=5 name=keys>");
                        pdb.GetReader("select distinct [Key] from [VarVal] where [P_ID] " +
                            (p != null ? "=" + p.P_ID : " in (" + pGroup.PrintersCSV() + ")") + 
                            " order by [Key]");
                        while (pdb.Read())
                        {
                            int k = pdb.ReadInt0("Key");
                            w("<option value='" + k + "'");
                            if (dKeys != null && dKeys.ContainsKey(k))
                                w(" selected");
                            w(">");
                            if (bShowKeys)
                                w(k + ": ");
                            w(KeyName(k) + "</option>");
                        }
                        w("</select>");
                        w("");
                    }
                    else if (sView == View.Errors)
                    {
                        wtr1();
                        wtd(DDK.Errors);
                        w("<td>");
                        w("<textarea style='font-size:8pt;' rows=3 cols=80 name='" + this._ExcludeName + "'>" + HttpUtility.HtmlEncode(sExclude) + "</textarea>");
                        w("");
                    }
                    // The sort choice only matters when rows from several printers are mixed, so
                    // it is offered only without a selected printer.
                    if (p == null)
                    {
                        wtr1();
                        wtd(DDK.Sorting);
                        w("<td>");
                        foreach (string si in SortBy._Items)
                        {
                            w("<input type=radio name='" + SortBy._Name + "' value='" + si + "' onChange='document.pgform.submit();'");
                            if (sSortBy == si)
                                w(" checked");
                            w(">" + si);
                        }
                        w("");
                    }

                    wtr1();
                    w("<td>");
                    w("<input type=submit name='cmd' value='" + SN(DDK.Show) + "' class=menubutton>");
                    w("");
                }
            }
            w("</table>");

            w("</form>");
        }

        /// <summary>
        /// Writes a titled checkbox whose checked state reflects the current flag. When unticked it
        /// sends nothing, which ReadRequest reads as false on a postback.
        /// </summary>
        void wShowCheckbox(string title, string name, bool isChecked)
        {
            w(" <input type=checkbox title='" + title + "' name='" + name + "'" + (isChecked ? " checked" : null) + ">" + title);
        }

        /// <summary>
        /// One log row. The enumerators reuse a single instance for every row, so each yielded
        /// object is overwritten when the next row is read.
        /// </summary>
        class LogData
        {
            public string value;
            public int key;
            public int id;
            public DateTime dt;
        }

        /// <summary>
        /// Last value and time seen for a base key, used by DisplayLogData to drop repeats.
        /// </summary>
        class ValueDT
        {
            public string value;
            public DateTime dt;
        }

        /// <summary>
        /// Per-request state shared across rows, both keyed by base key. DisplayLogData creates
        /// them on first use.
        /// </summary>
        Dictionary<int, ValueDT> dBaseKey2PreValue = null;
        Dictionary<int, int> dBaseKey2PageCount = null;

        /// <summary>
        /// Streams rows from the VLI and VLI2S tables. The key filter is widened so that every
        /// selected key also matches its same-OID and similar-OID keys.
        /// </summary>
        private IEnumerable<LogData> EnumVLI(PsvDatabase pdb, string sFromDate, string sToDate, string sKeys, Dictionary<int, int> dKeys, DateTime dtFrom, DateTime dtTo)
        {
            this.iTrCount = 0;
            bool bShowKeys = bq("ShowKeys");
            
            string sKeysCSV = null;
            if (dKeys != null)
            {
                Dictionary<int, bool> d = new Dictionary<int, bool>();
                foreach (int key0 in dKeys.Keys)
                {
                    // Both related keys go into a set, so duplicates collapse. Key 7 mapping to 7
                    // and 9 yields "7,9", or just "7" when both map back to 7.
                    int key2 = SameOidKeys.SameOidKey(key0);
                    if (!d.ContainsKey(key2))
                    {
                        d[key2] = true;
                    }
                    int keySim = SameOidKeys.SimilarOidKey(key0);
                    if (!d.ContainsKey(keySim))
                    {
                        d[keySim] = true;
                    }
                }
                foreach (int key2 in d.Keys)
                {
                    if (sKeysCSV != null)
                    {
                        sKeysCSV += ",";
                    }
                    sKeysCSV += key2.ToString();
                }
            }

            // The query scope is the single printer ID or the CSV of every printer in the selected
            // group.
            string sPrinterList = p != null ? "" + this.p.P_ID : this.pGroup.PrintersCSV();
            DateTime? DTfrom = null;
            DateTime? DTto = null;
            // A blank date string means no bound. The DateTime values ReadRequest computed for
            // blank fields are ignored in that case.
            if (sFromDate != "")
            {
                DTfrom = dtFrom;
            }
            if (sToDate != "")
            {
                DTto = dtTo;
            }

            DotSqlBuilder dsb = PrintersLog.GetDSBForVLTables(pdb, DTfrom, DTto, sKeysCSV, sPrinterList, this.sSortBy);

            dsb.GetReader();

            LogData objLogData = new LogData();
            while (pdb.Read())
            {
                objLogData.value = pdb.ReadStrN("Value");
                objLogData.key = pdb.ReadInt0("Key");
                objLogData.id = pdb.ReadInt0("id");
                objLogData.dt = DT_TS.ts2dt(pdb.ReadInt0("ts"));

                yield return objLogData;
            }
        }

        /// <summary>
        /// Builds SELECT * FROM (... UNION ...) AS t. The first part reads text values from VLI.
        /// The second maps VLI2S integer values to strings through the I2S lookup table by joining
        /// Val to I. Both parts get the same printer, time and key filters.
        /// </summary>
        public static DotSqlBuilder GetDSBForVLTables(PsvDatabase pdb, DateTime? dtFrom, DateTime? dtTo, string sKeysCSV, string sPrinterList, string sSortBy)
        {
            // A missing date becomes timestamp 0, and 0 later means "no bound", so a date that
            // converts to 0 also removes its bound.
            int ts1 = dtFrom == null ? 0 : DT_TS.dt2ts((DateTime)dtFrom);
            int ts2 = dtTo == null ? 0 : DT_TS.dt2ts((DateTime)dtTo);

            DotSqlBuilder dsb = pdb.DotSql.Select.All.From.LP;
            dsb = dsb.Select.Fld("VLI", "TS").CM.Fld("VLI", "ID").CM.Fld("VLI", "Key").CM.
                                                                AddSql(" Convert(nvarchar(4000), vli.[val])").As.Fld("Value");
            dsb = dsb.From.Tbl("VLI").Where;
            dsb = dsb.Fld("ID").In.LP.AddSql(sPrinterList).RP;
            // Both bounds are strict, so rows exactly at either timestamp are excluded.
            if (ts1 > 0)
                dsb = dsb.And.Fld("TS").GT.Val(ts1);
            if (ts2 > 0)
                dsb = dsb.And.Fld("TS").LT.Val(ts2);
            if (sKeysCSV != null)
                dsb = dsb.And.Fld("VLI", "Key").In.LP.AddSql(sKeysCSV).RP;

            // UNION, unlike UNION ALL, drops rows that are identical in both parts.
            dsb = dsb.AddSql(" Union ").
                Select.Fld("VLI2S", "TS").CM.Fld("VLI2S", "ID").CM.Fld("VLI2S", "Key").CM.Fld("I2S", "s").As.Fld("Value").
                From.Tbl("VLI2S").RightJoin.Tbl("I2S").On.Fld("VLI2S", "Val").EQ.Fld("I2S", "I").
                Where;
            dsb = dsb.Fld("ID").In.LP.AddSql(sPrinterList).RP;
            if (ts1 > 0)
                dsb = dsb.And.Fld("VLI2S", "TS").GT.Val(ts1);
            if (ts2 > 0)
                dsb = dsb.And.Fld("VLI2S", "TS").LT.Val(ts2);
            if (sKeysCSV != null)
                dsb = dsb.And.Fld("VLI2S", "Key").In.LP.AddSql(sKeysCSV).RP;
            
            dsb = dsb.RP.As.Tbl("t");
            // Date/time sorting puts the newest first, with printers ascending within each
            // timestamp. Otherwise rows group by printer and run newest first within it.
            dsb =
                sSortBy == SortBy.DateTime ?
                    dsb.OrderBy.Fld("TS").Desc.CM.Fld("ID").Asc :
                    dsb.OrderBy.Fld("ID").Asc.CM.Fld("TS").Desc;

            return dsb;
        }

        /// <summary>
        /// Streams rows from the VarLog table. Date bounds are passed as parameters, and the key
        /// filter uses the parsed keys as they are, without same-OID widening. It sorts oldest
        /// first, unlike the VLI query.
        /// </summary>
        IEnumerable<LogData> EnumVarLog(PsvDatabase pdb, string sFromDate, string sToDate, string sKeys, Dictionary<int, int> dKeys, DateTime dtFrom, DateTime dtTo)
        {
            this.iTrCount = 0;
            bool bShowKeys = bq("ShowKeys");


            PsvDatabase.SqlParams sp = new PsvDatabase.SqlParams(pdb.DBType);
            string sSql = "select * from [VarLog] where " +
                (p != null ? "[printer] = " + this.p.P_ID : "[printer] in (" + pGroup.PrintersCSV() + ")");
            if (sFromDate != "")
            {
                sSql += " and [DateTime]>" + sp.NewParam(dtFrom, DType.Date);
            }
            if (sToDate != "")
            {
                sSql += " and [DateTime]<" + sp.NewParam(dtTo, DType.Date);
            }
            if (dKeys != null)
            {
                string s = null;
                foreach (int k in dKeys.Keys)
                {
                    if (s != null)
                        s += ",";
                    s += k.ToString();
                }
                sSql += " and [Key] in (" + s + ")";
            }
            sSql += " order by " + (this.sSortBy == SortBy.DateTime ?
                "[DateTime] asc, [Printer] asc" :
                "[Printer] asc, [DateTime] asc");

            pdb.GetReaderParams(sSql, sp);

            LogData objLogData = new LogData();
            while (pdb.Read())
            {
                objLogData.value = pdb.ReadStrN("Value");
                objLogData.key = pdb.ReadInt0("Key");
                objLogData.id = pdb.ReadInt0("Printer");
                objLogData.dt = pdb.ReadDt("DateTime");

                yield return objLogData;
            }
        }

        /// <summary>
        /// Writes each enabled extra log as a heading followed by a table. The enumerators yield
        /// the header row first and the data rows after it.
        /// </summary>
        void ShowAlertAndEmailLogs(PsvDatabase pdb, int iP_ID, DateTime dtFrom, DateTime dtTo)
        {
            if (bShowAlertsLog)
            {
                wf("<h3>" + SN(4160) + "</h3>");
                ShowHtmlTable(EnumAlertsLog(pdb, iP_ID, dtFrom, dtTo), true, 100);
            }
            if (bShowAlertEmailsLog)
            {
                wf("<h3>" + s("PSV", "Alert_Email_Log") + "</h3>");
                ShowHtmlTable(EnumAlertEmailLog(pdb, iP_ID, dtFrom, dtTo), true, 100);
            }
        }

        /// <summary>
        /// The header is yielded first, so the table writer can tell it apart from the data rows.
        /// The optional Key column is added to the header and to every row under the same flag, so
        /// the columns stay aligned.
        /// </summary>
        IEnumerable<List<string>> EnumAlertsLog(PsvDatabase pdb, int iP_ID, DateTime dtFrom, DateTime dtTo)
        {
            List<string> header = new List<string>();
            header.Add(SN(3921));
            header.Add(SN(3920));
            header.Add(s("PSV", "Log_ID"));
            header.Add(s("PSV", "Alert_Value"));
            header.Add(s("PSV", "Value_Percent"));
            header.Add(SN(716));
            header.Add(SN(3922));
            if (bShowKeys)
                header.Add("Key");

            yield return header;

            foreach (OBTAVEL.Common.AlertEventLog_Data logData in OBTAVEL.Common.AlertEventLog.Enum4PrinterDateRange(pdb, iP_ID, dtFrom, dtTo))
            {
                // Stops reading once the browser has disconnected, so a long date range is not
                // enumerated for nobody.
                if (!Response.IsClientConnected)
                {
                    break;
                }

                List<string> row = new List<string>();
                row.Add(logData.Detected.ToString());
                row.Add("<a target=_blank href=AlertForm.aspx?A_ID=" + logData.A_ID + ">" + logData.A_ID + "</a>");
                row.Add(logData.ID.ToString());
                row.Add(logData.Value);
                row.Add(logData.VarVal100 == null ? null : logData.VarVal100.ToString());
                row.Add(logData.StatusName);
                row.Add(logData.Updated.ToString());
                if (bShowKeys)
                    row.Add(logData.VarKey == null ? null : logData.VarKey.ToString());
                yield return row;
            }
        }

        IEnumerable<List<string>> EnumAlertEmailLog(PsvDatabase pdb, int iP_ID, DateTime dtFrom, DateTime dtTo)
        {
            List<string> header = new List<string>();
            header.Add("Attempted");
            header.Add("Log ID");
            header.Add("Alert Value");
            header.Add("User");
            header.Add("State");
            header.Add("Error");

            yield return header;

            foreach (OBTAVEL.Common.Alerts.AlertEmailLog.Data logData in OBTAVEL.Common.Alerts.AlertEmailLog.Enum4PrinterDateRange(pdb, iP_ID, dtFrom, dtTo))
            {
                if (!Response.IsClientConnected)
                {
                    break;
                }

                List<string> row = new List<string>();
                row.Add(logData.Attempted.ToString());
                row.Add(logData.AlertEventLogID.ToString());
                // These columns come from the Other dictionary by name rather than from typed
                // fields of the email log entry.
                row.Add(logData.Other["AlertEventLog.Value"].ToString());
                row.Add(logData.Other["User.Name"].ToString());
                row.Add(logData.State.ToString());
                row.Add(logData.Error);

                yield return row;
            }
        }

        /// <summary>
        /// Writes the main log tables, then the alert logs, then a closing timestamp. Tables are
        /// opened by wTableHeader as rows arrive and the last one is closed here.
        /// </summary>
        void ShowLogs(PsvDatabase pdb, string sFromDate, string sToDate, string sKeys, Dictionary<int, int> dKeys, DateTime dtFrom, DateTime dtTo)
        {
            int iPrevDay = 0;
            int iPrevP_ID = 0;
            List<string> aExclude = new List<string>();
            if (!string.IsNullOrEmpty(this.sExclude))
            {
                // Line breaks and tabs are removed before splitting, so "toner,\r\njam" gives
                // "toner" and "jam". Terms split across lines without a comma join into one, and
                // blank terms are dropped.
                string s = this.sExclude.Replace("\r\n", "").Replace("\t", "");
                foreach (string s2 in s.Split(','))
                {
                    string s3 = s2.Trim();
                    if (s3 != "")
                        aExclude.Add(s3);
                }
            }

            // The configuration picks the storage layout. Both enumerators yield the same LogData
            // shape, so the display code does not depend on it.
            IEnumerable<LogData> logs = PsvConfig.UsingVLI ?
                EnumVLI(pdb, sFromDate, sToDate, sKeys, dKeys, dtFrom, dtTo) :
                EnumVarLog(pdb, sFromDate, sToDate, sKeys, dKeys, dtFrom, dtTo);

            foreach (LogData logData in logs)
            {
                DisplayLogData(ref iPrevDay, ref iPrevP_ID, bShowKeys, aExclude, logData);
            }

            w("</table>");

            // An error while reading the alert logs is only logged, so the rows already written
            // and the trailing timestamp still reach the page.
            try
            {
                if (p != null && p.Type == (int)PSVPrinter.Types.Printer)
                {
                    ShowAlertAndEmailLogs(pdb, p.P_ID, dtFrom, dtTo);
                }
            }
            catch (Exception e)
            {
                TraceUtil.LogError(e);
            }

            w("<hr size=1>" + DateTime.Now);
        }

        /// <summary>
        /// Writes one log row, or nothing if the row is filtered out. iPrevDay and iPrevP_ID carry
        /// the day and printer of the last shown row between calls, so the caller's loop can start
        /// new tables.
        /// </summary>
        private void DisplayLogData(ref int iPrevDay, ref int iPrevP_ID, bool bShowKeys, List<string> aExclude, LogData logData)
        {
            if (this.dBaseKey2PreValue == null)
            {
                this.dBaseKey2PreValue = new Dictionary<int, ValueDT>();
            }
            if (this.dBaseKey2PageCount == null)
            {
                this.dBaseKey2PageCount = new Dictionary<int, int>();
            }

            // Rows with no value are dropped before they affect table splitting or the repeat
            // detection.
            if (logData.value == null)
                return;

            string s = logData.value;
            if (this.sView == View.Errors)
            {
                // Values for key 1322 are comma-separated and the others are slash-separated. Each
                // part is trimmed, and any part containing an exclude term, ignoring case, is
                // removed. With "Paper Jam/Toner Low" and the term "toner", only "Paper Jam" is
                // shown.
                char delimiter = logData.key == 1322 ? ',' : '/';
                string[] ar = logData.value.Split(new char[] { delimiter });
                s = null;
                foreach (string s2 in ar)
                {
                    bool skip = false;
                    string ss = s2.Trim();
                    if (ss == "")
                        continue;
                    foreach (string alwaysSkip in aExclude)
                    {
                        if (ss.IndexOf(alwaysSkip, StringComparison.InvariantCultureIgnoreCase) >= 0)
                        {
                            skip = true;
                            break;
                        }
                    }
                    if (!skip)
                    {
                        if (s != null)
                            s += delimiter + " ";
                        s += ss;
                    }
                }
                // Every part was excluded or empty, so the row is not shown at all.
                if (s == null)
                {
                    return;
                }
            }

            // A change of day-of-year or printer starts a new section. While iTrCount is above
            // zero the open table is closed first, because bSplitByDate is set.
            int iCurDay = logData.dt.DayOfYear;
            if (iCurDay != iPrevDay || iPrevP_ID != logData.id)
            {
                if (iTrCount > 0 && bSplitByDate)
                {
                    wf("</table><p>");
                }
                if (iTrCount == 0 || bSplitByDate)
                {
                    wTableHeader(logData.id, logData.dt);
                }

                iPrevDay = iCurDay;
                iPrevP_ID = logData.id;
            }

            // Keys with an equivalent base key share one name, one repeat check and one page-count
            // history. A result of 0 means no mapping, so the key stands for itself.
            int iBaseKey = SameOidKeysSupplies.GetEqKey(logData.key);
            if (iBaseKey == 0)
            {
                iBaseKey = logData.key;
            }

            // Only changes are shown: values 50, 50, 40 for one base key give rows for 50 and 40.
            // The comparison uses the raw value, not the filtered Errors text, and it is keyed by
            // base key only, across printers.
            if (this.dBaseKey2PreValue.ContainsKey(iBaseKey) && this.dBaseKey2PreValue[iBaseKey].value == logData.value)
            {
                return;
            }
            // The last value is recorded before the check below, so a hidden row still counts for
            // change detection.
            this.dBaseKey2PreValue[iBaseKey] = new ValueDT() { value = logData.value, dt = logData.dt };

            // Base key 844 is hidden in the plain toner view unless page counts are switched on.
            if (iBaseKey == 844 && !bShowPageCounts && this.sView == View.VelrotroToners)
            {
                return;
            }

            string name = KeyName(iBaseKey);
            wtrCenter();
            wtd("<nobr>" + DateTimeUtil.DateTimeStr(logData.dt));
            if (bShowKeys)
                wtd(logData.key.ToString());
            wtd(name);
            w("<td align=left>" + s);

            // The bar is derived from the displayed text and the base key.
            if (bShowTonerBars)
            {
                w(SameOidKeysSupplies.BaseKey2ColorBar(s, iBaseKey));
            }
            w("");
            if (this.bShowPageCounts)
                ShowPageCount(logData, iBaseKey);
            w("");
        }
    

        /// <summary>
        /// Returns the newest VarLog entry for the printer and key stamped between seven days
        /// before dt and five minutes after it, or null if there is none. It uses pdb2 because the
        /// main reader is still busy with log rows.
        /// </summary>
        private VarValLog ReadPageCount(int p_id, int key, DateTime dt)
        {
            pdb2.DotSql.Select.Top(1).All.From.Tbl("VarLog").
                Where.Fld("Printer").EQ.Int(p_id).
                And.Fld("Key").EQ.Int(key).
                And.Fld("DateTime").LE.Val(dt.AddMinutes(5.0)).
                And.Fld("DateTime").GE.Val(dt.AddDays(-7.0)).
                OrderBy.Fld("DateTime").Desc.GetReader();
            if (!pdb2.Read())
            {
                return null;
            }

            return new VarValLog() { iP_ID = p_id, iKey = key, sValue = pdb2.ReadStrN("Value"), dt = pdb2.ReadDt("DateTime") };
        }

        int _keyUsedTotalPages = 0;
        /// <summary>
        /// Resolved once per request from the selected printer, which must be non-null. If the
        /// printer reports key 0 for 342, 844 is used instead, and because 0 is also the "not yet
        /// resolved" marker, the lookup repeats until a non-zero value is cached.
        /// </summary>
        private int keyUsedTotalPages
        {
            get
            {
                if (_keyUsedTotalPages == 0)
                {
                    _keyUsedTotalPages = p.GetKeyUsed(342);
                    if (_keyUsedTotalPages == 0)
                    {
                        _keyUsedTotalPages = 844;
                    }
                }
                return _keyUsedTotalPages;
            }
        }

        /// <summary>
        /// Writes the page-count cell. A missing or non-numeric reading leaves it empty and keeps
        /// the previous count for the change calculation.
        /// </summary>
        private void ShowPageCount(LogData objlogData, int baseKey)
        {
            w("<td align=left>");
            if (p != null)
            {
                VarValLog val = ReadPageCount(p.P_ID, keyUsedTotalPages, objlogData.dt);
                int pageCount;
                if (val != null && !string.IsNullOrEmpty(val.sValue) && int.TryParse(val.sValue, out pageCount))
                {
                    w(pageCount.ToString());
                    // The reading may come from up to seven days earlier, so its own time is shown
                    // when it differs from the row's time.
                    if (objlogData.dt != val.dt)
                    {
                        w(" (" + val.dt + ")");
                    }

                    // Shows the difference from the last count seen for the same base key: a
                    // previous 1200 and now 1250 show "change: 50". The first row of a base key
                    // shows no change.
                    if (dBaseKey2PageCount.ContainsKey(baseKey))
                    {
                        int iPrevCount = dBaseKey2PageCount[baseKey];
                        w(" change: " + (pageCount - iPrevCount));
                    }
                    dBaseKey2PageCount[baseKey] = pageCount;
                }
            }

            w("");
        }

        
        /// <summary>
        /// Opens a table for one printer-day. Without a selected printer it first writes the date
        /// and a description of that printer, or "ID?" when the printer cannot be found. Its
        /// columns must match the cells DisplayLogData writes, including the two optional ones.
        /// </summary>
        void wTableHeader(int iP_ID2, DateTime dt)
        {
            if (p == null)
            {
                PSVPrinter p2 = d.GetPrinter(iP_ID2);
                w("<p>" + dt.ToShortDateString() + " : ");
                if (p2 == null)
                {
                    w(iP_ID2 + "?");
                }
                else
                {
                    w("<b>" + p2.Address + "</b>");
                    if (p2.Protocol == "DNS")
                        w(" : " + p2.IPaddress);
                    w(" : <b>" + ModelName(p2) + "</b>");
                    if (!string.IsNullOrEmpty(p2.Name))
                        w(" : " + p2.Name);
                    if (!string.IsNullOrEmpty(p2.Location))
                        w(" : " + p2.Location);
                }
            }
            wTable1();
            wtra();
            wth(StringName(DDK.Time), 150);
            if (bShowKeys)
                wth(StringName(DDK.ID), 30);
            wth(StringName(DDK.Key), 200);
            w("<th width=200 align=left>" + StringName(DDK.Value) + "</th>");
            if (bShowPageCounts)
                wth("Page Count");
            w("");
        }

        /// <summary>
        /// Cache of display names by key, filled up front by LoadKey2Name and extended by KeyName.
        /// </summary>
        Dictionary<int, string> dKey2Name;

        /// <summary>
        /// Names a key by its parent key. The fallbacks are the localized string, then the data
        /// dictionary description, then "(key)". Each result is cached, so later calls for the same
        /// key skip the lookups.
        /// </summary>
        string KeyName(int iKey)
        {
            iKey = SameOidKeysSupplies.Key2ParentKey(iKey);
            if (!dKey2Name.ContainsKey(iKey))
            {
                string s = StringName(iKey);
                if (string.IsNullOrEmpty(s))
                {
                    KeyElement ke = DataDict.GetKey(iKey);
                    if (ke != null)
                        s = ke.Desc;
                }
                if (string.IsNullOrEmpty(s))
                {
                    s = "(" + iKey + ")";
                }
                dKey2Name[iKey] = s;

            }
            return dKey2Name[iKey];
        }

        /// <summary>
        /// Must run before any row is shown, since KeyName reads this dictionary without creating
        /// it.
        /// </summary>
        void LoadKey2Name()
        {
            dKey2Name = new Dictionary<int, string>();
            foreach (KeyElement ke in DataDict.listVarKeys)
            {
                string s = StringName(ke.iKey);
                if (string.IsNullOrEmpty(s))
                    s = ke.Desc;

                dKey2Name[ke.iKey] = s;
                // A sub-key without its own localized name takes its parent's name. The first
                // parent to list a sub-key keeps it, while top-level keys overwrite any earlier
                // entry.
                if (ke.alSubVars != null)
                {
                    foreach (KeyElement ke2 in ke.alSubVars)
                    {
                        if (!dKey2Name.ContainsKey(ke2.iKey))
                        {
                            string s2 = StringName(ke2.iKey);
                            if (string.IsNullOrEmpty(s2))
                                s2 = s;
                            dKey2Name[ke2.iKey] = s2;
                        }
                    }
                }
            }
        }
    }
}
