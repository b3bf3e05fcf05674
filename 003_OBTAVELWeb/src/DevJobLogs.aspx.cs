/*
 * Renders a job log report for printing devices and the settings for collecting those logs. On the
 * first request it fills the filter controls (site, printer or group, user, report view, date
 * range, page size) and the collection settings from PsvConfig. Each Apply postback rebuilds the
 * user list, resets the ObjectDataSource caches and then does one of two things: it aggregates raw
 * job log rows itself into total or monthly sums by user or printer, or it binds one of three
 * GridViews whose data source objects come from CreateDSInstance. Output is either HTML in the
 * page or CSV written straight to the response, in which case Page_Load leaves out the page
 * header. The site filter iRS_ID is parsed at the start of every request and then read by the
 * queries, the user list and the grid PreRender handlers, while Save stores the collection
 * settings and asks the engine to reload them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Globalization;
using OBTAVEL.Common;
using PSVCore;
using System.Diagnostics;
using OBTAVEL.Common.Accounting;

namespace OBTAVEL.Web
{
    public class DevJobLogs : PageBase4
    {
        /// <summary>
        /// Site filter for this request. -1 means all sites, 0 means the local site (in
        /// FillUsersList that also covers rows whose RS_ID is null), and any other value is one
        /// RemoteSite.RS_ID. ProcessRequest parses it from rs_id during Page_Load, which comes
        /// before the postback event handlers that read it, and falls back to 0 when the text is
        /// not a number.
        /// </summary>
        private int iRS_ID;

        /// <summary>
        /// Each of the three data sources gets its business object from CreateDSInstance. Their
        /// CacheKeyDependency entries are reset by the matching Invalidate*Cache method before a
        /// new report is bound.
        /// </summary>
        protected ObjectDataSource JobLogsDS;
        protected ObjectDataSource JobLogsSummaryByUserDS;
        protected ObjectDataSource JobLogsSummaryByPrinterDS;
        protected HtmlForm form1;
        protected Button btnStatus;
        protected Panel pnlConfigure;
        protected Label labelGroupToMonitor;
        protected DropDownList selectGroupToMonitor;
        protected Label lblPrinter;
        protected CheckBox chkB6300JobLogs;
        protected CheckBox chkB6500JobLogs;
        protected CheckBox chkMB780JobLogs;
        protected CheckBox chk1145JobLogs;
        protected CheckBox chkCX4545JobLogs;
        protected Label lblJobLogsNotes;
        protected Label lblMaxThreads;
        protected TextBox txtMaxThreads;
        protected Label lblCost;
        protected Label lblPerPage;
        protected TextBox txtPerPage;
        protected Label lblPerSheet;
        protected TextBox txtPerSheet;
        protected Button Button1;
        protected Label lblSite;
        protected DropDownList rs_id;
        protected Label lblPrinterDropDown;
        protected DropDownList cboPrinterList;
        protected Label lblUser;
        protected DropDownList cboUsers;
        protected Label lblView;
        protected DropDownList cboReportViews;
        protected Label lblDate;
        protected DropDownList cboTimeRange;
        protected Label lblFromDate;
        protected TextBox txtFromDate;
        protected Label lblToDate;
        protected TextBox txtToDate;
        protected Label lblFormat;
        protected RadioButton optWeb;
        protected RadioButton optCSV;
        protected Label lblPageSize;
        protected DropDownList cboPageSize;
        protected Label lblMaxItems;
        protected TextBox txtMaxItems;
        protected Button btn_Apply;
        protected GridView dgJobLogs;
        protected GridView dgJobLogsSummary;
        protected GridView dgJobLogsSummaryByPrinter;
        protected Label lblMsg;

        /// <summary>
        /// These strings are also the item values of cboReportViews. The Job Logs view uses the
        /// literal "2", which ShowMonthlyReport does not accept, so that view falls through to the
        /// grid or to the plain CSV output.
        /// </summary>
        private static class Name
        {
            public const string fromDate = "fromDate";
            public const string cmdGetTtLogs = "cmdGetTtLogs";
            public const string TotalByUser = "0";
            public const string TotalByPrinter = "1";
            public const string MonthlyByUser = "3";
            public const string MonthlyByPrinter = "4";
        }
        /// <summary>
        /// Column names of the table returned by GetJobLogs, as ShowMonthlyReport reads them. P_ID
        /// and the counters are unboxed with (int), so they must hold Int32 values; Username and
        /// JobType must hold strings and Retrieved a DateTime.
        /// </summary>
        private static class Columns
        {
            public const string Username = "Username";
            public const string JobType = "JobType";
            public const string Retrieved = "Retrieved";
            public const string P_ID = "P_ID";

            /// <summary>
            /// The counters summed for each aggregation key. The order of this array is also the
            /// column order in both the CSV and the HTML output of ShowMonthlyReport.
            /// </summary>
            public static string[] counters = new[] {
                "Sheets", "Pages", "Simplex", "Duplex", "Color", "Mono"
            };
        }

        protected void Page_Load(object sender, EventArgs e)
        {
            // The calendar script and page header are skipped only on a postback where
            // q("btn_Apply") is non-empty and CSV is checked. In that case the CSV body written by
            // GenerateCSVReport or ShowMonthlyReport is not preceded by page markup. The Flush
            // sends the header before the possibly slow report work starts.
            if (string.IsNullOrEmpty(q("btn_Apply")) || !IsPostBack || !optCSV.Checked)
            {
                PrintCalendarJS();
                ShowPageHeader(DDK.Device_Job_Logs);
                Response.Flush();
            }
            // Diagnostic mode: renders the device test form and ends the response at once, so none
            // of the report controls below are filled.
            if (q("action") == "testTT")
            {
                TestTT();
                Response.End();
                return;
            }

            // Localized captions are assigned only on the first request.
            if (!IsPostBack)
            {
                lblPrinterDropDown.Text = SN(DDK.Printer) + ":";
                lblUser.Text = SN(DDK.Username) + ":";
                lblView.Text = SN(DDK.Report) + ":";
                lblFormat.Text = s("Format_only") + ":";
                btn_Apply.Text = SN(DDK.Apply);
                optWeb.Text = SN(DDK.Web);
                optCSV.Text = s("CSV_Excel");
                btnStatus.Text = s("Collection_Status");
            }
            // Any failure while filling the filters or showing a report linked from PID or UID is
            // written to the page instead of failing the request.
            try
            {
                ProcessRequest();
            }
            catch (Exception ex)
            {
                wError(ex);
            }
        }

        /// <summary>
        /// Diagnostic form that pulls job logs from a single output-management device and reports
        /// how many new entries came back. The form posts to itself with action=testTT, so
        /// Page_Load routes the submit back here.
        /// </summary>
        private void TestTT()
        {
            try
            {
                w("<p><a href=DevJobLogs.aspx><b>Show Report</b></a>");
                w("<form>");
                var pid = q("p_id");
                wInputHidden("action", "testTT");
                w("<p><b>Test getting logs from models:</b> " + string.Join(", ", Models.OutputManagementModels));
                w("<p><select name='p_id'>");
                // Only active devices whose model counts as output management are offered; the
                // posted p_id is passed along so the last choice stays selected.
                foreach (var p in d.ActivePrintDevices)
                {
                    if (Models.IsOutputManagementModel(p.Model))
                    {
                        wOption(p.P_ID.ToString(), p.Title, pid);
                    }
                }
                w("</select>");
                var fromDate = q(Name.fromDate);
                if (string.IsNullOrEmpty(fromDate))
                {
                    // With no date given, the form defaults to seven days before now.
                    fromDate = DateTimeUtil.DateStr(DateTime.Now.AddDays(-7)); // last week
                }
                // The date is echoed back into an HTML attribute, so it is HTML-encoded first.
                w(" From Date: <input size=10 type=text name=" + Name.fromDate + " value='" + HttpUtility.HtmlEncode(fromDate) + "'> ");
                wSubmit(Name.cmdGetTtLogs, "Get Logs");
                w("</form>");
                // Only the form is shown until the Get Logs button is posted together with a
                // numeric printer id.
                if (!bq(Name.cmdGetTtLogs) || string.IsNullOrEmpty(pid) || !int.TryParse(pid, out int iPid))
                {
                    return;
                }
                var p2 = d.GetPrinter(iPid);
                // The id comes from the request, so the printer is checked again: it must exist,
                // be a device and have an output-management model.
                if (p2 == null || !p2.IsDevice ||
                    !Models.IsOutputManagementModel(p2.Model))
                {
                    return;
                }

                // From date
                DateTime dtFromDate;
                // An unparsable date falls back to DateTime.MinValue instead of aborting, and the
                // heading line then shows that value.
                if (string.IsNullOrEmpty(fromDate) || !DateTime.TryParse(fromDate, out dtFromDate))
                {
                    dtFromDate = DateTime.MinValue;
                }

                wf("<p>" + "Getting device logs: " + p2.Title + " from: " +
                    DateTimeUtil.DateStr(dtFromDate) + " ... </p>");
                // Builds a one-off PrinterDetails for the device with an empty dictionary and no
                // third argument.
                var printerInfo = new PrinterDetails(p2.Address, p2, null, dtFromDate,
                    new Dictionary<int, string>());
                // The return value is the count of received logs. Whatever comes back in sError is
                // shown as the "latest" text, and only a non-null exception is treated as a
                // failure.
                int res = OutputManagementJobLogs.CollectLogsForOutputManagement(
                    printerInfo, out DateTime lastJobLogTime, out string sError, out Exception ex);
                if (ex == null)
                {
                    w("<p>Received new logs: <b>" + res +
                        (string.IsNullOrEmpty(sError) ? "" : " latest: " + sError) + "</b>");
                }
                else
                {
                    wError(ex);
                }
            }
            catch (Exception ex)
            {
                wError(ex);
            }
        }

        /// <summary>
        /// Runs on every request. It sets the site filter and data source hooks, fills all filter
        /// controls on the first request, and toggles the page-size controls to match the output
        /// format.
        /// </summary>
        private void ProcessRequest()
        {
            // On the very first request the site list is not filled yet (PopulateSiteList runs at
            // the end of the first-load block), so SelectedValue is empty, TryParse fails and
            // iRS_ID becomes 0, which is the local site.
            if (!int.TryParse(rs_id.SelectedValue, out iRS_ID))
            {
                iRS_ID = 0;
            }

            // Event subscriptions do not survive between requests, so the hooks are attached again
            // on every request before any grid binds.
            JobLogsDS.ObjectCreating += CreateDSInstance;
            JobLogsSummaryByUserDS.ObjectCreating += CreateDSInstance;
            JobLogsSummaryByPrinterDS.ObjectCreating += CreateDSInstance;

            if (!IsPostBack)
            {
                // Only admins can edit the cost rates; for others the saved values are still shown
                // and still posted back.
                if (!IsUserAdmin)
                {
                    txtPerSheet.ReadOnly = true;
                    txtPerPage.ReadOnly = true;
                }
                txtPerSheet.Text = PsvConfig.Read(DDK.Per_Sheet);
                txtPerPage.Text = PsvConfig.Read(DDK.Per_Page);
                // Reads the thread limit with a default of 2 when nothing is stored.
                txtMaxThreads.Text = PsvConfig.ReadInt((int)DDK.MaxPrinterMonitoringThreads, 2).ToString();

                // Item values equal item indexes (0 to 4). ShowWebReport and
                // cboReportViews_SelectedIndexChanged switch on SelectedIndex, while
                // btn_Apply_Click passes SelectedValue to ShowMonthlyReport.
                cboReportViews.Items.Add(new ListItem("Total by User", Name.TotalByUser));
                cboReportViews.Items.Add(new ListItem("Total by Printer", Name.TotalByPrinter));
                cboReportViews.Items.Add(new ListItem(SN(DDK.Job_Logs), "2"));
                cboReportViews.Items.Add(new ListItem("Monthly by User", Name.MonthlyByUser));
                cboReportViews.Items.Add(new ListItem("Monthly by Printer", Name.MonthlyByPrinter));
                chkB6300JobLogs.Checked = PsvConfig.ReadBool(DDK.B6300_Job_Logs);
                chk1145JobLogs.Checked = PsvConfig.ReadBool(DDK.v1145_Job_Logs);
                chkB6500JobLogs.Checked = PsvConfig.ReadBool(DDK.B6500_Job_Logs);
                // The MB780 and CX4545 boxes are shown only where logging for those models is
                // supported. SaveButton_Click still saves their Checked state either way.
                chkMB780JobLogs.Visible = PsvConfig.IsMB7xxLoggingSupported();
                if (chkMB780JobLogs.Visible)
                {
                    chkMB780JobLogs.Checked = PsvConfig.ReadBool(DDK.MB780JobLogs);
                }
                chkCX4545JobLogs.Visible = PsvConfig.IsCX4545LoggingSupported();
                if (chkCX4545JobLogs.Visible)
                {
                    chkCX4545JobLogs.Checked = PsvConfig.ReadBool(DDK.CX4545JobLogs);
                }

                lblDate.Text = StringName(DDK.Date) + " (" +
                    CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern + "):";
                // Default range is the current month. For any day of month M, From is the 1st of M
                // and To is the 1st of M+1; in December AddMonths rolls To into January of the
                // next year.
                var dtNow = DateTime.Now;
                var dtStart = new DateTime(dtNow.Year, DateTime.Now.Month, 1);
                txtFromDate.Text = dtStart.ToShortDateString();
                txtToDate.Text = dtStart.AddMonths(1).ToShortDateString();

                var prev_PID = string.Empty;
                var prev_UID = string.Empty;
                // The page size value "0" stands for All, and ShowWebReport turns paging off for
                // it.
                lblPageSize.Text = StringName(DDK.Records_Per_Page) + ":";
                cboPageSize.Items.Add(new ListItem("10", "10"));
                cboPageSize.Items.Add(new ListItem("20", "20"));
                cboPageSize.Items.Add(new ListItem("100", "100"));
                cboPageSize.Items.Add(new ListItem(StringName(DDK.All), "0"));
                // AddSubGroups gives the root group (printer 0) the value 0, so selecting "0"
                // selects the root group entry.
                FillPrinterList();
                cboPrinterList.SelectedValue = "0";
                // iRS_ID is 0 at this point, so the first user list holds local users only.
                FillUsersList(0);
                cboTimeRange.Items.Add(new ListItem(s("This_Month"), "0"));
                cboTimeRange.Items.Add(new ListItem(s("Previous_Month"), "1"));
                cboTimeRange.Items.Add(new ListItem(s("This_Year"), "2"));
                cboTimeRange.Items.Add(new ListItem(s("Previous_Year"), "3"));
                cboTimeRange.Items.Add(new ListItem(SN(DDK.All), "4"));
                lblFromDate.Text = StringName(DDK.From_Date) + "(" + StringName(DDK.Example) + ")";
                lblToDate.Text = StringName(DDK.To_Date) + "(" + StringName(DDK.Today) + ")";

                selectGroupToMonitor.SelectedIndex = PsvConfig.ReadInt((int)DDK.PrinterGroupForJobLogCollection, 0);
                // Clears any cached grid data so the first bind below runs fresh queries.
                InvalidateCache();

                // A PID parameter in the URL opens the detailed Job Logs view for that printer at
                // once, using the current-month range.
                prev_PID = q("PID");
                if (!string.IsNullOrEmpty(prev_PID))
                {
                    cboPrinterList.SelectedValue = prev_PID;
                    cboReportViews.SelectedIndex = 2;
                    ShowWebReport();
                }

                // A UID parameter opens the detailed view for that user over all time, with both
                // dates cleared.
                prev_UID = q("UID");
                if (!string.IsNullOrEmpty(prev_UID))
                {
                    cboUsers.SelectedValue = prev_UID;
                    cboReportViews.SelectedIndex = 2;
                    cboTimeRange.SelectedValue = "4"; // i.e. 'All'
                    txtFromDate.Text = string.Empty;
                    txtToDate.Text = string.Empty;
                    ShowWebReport();
                }

                // Runs after any PID or UID report, so those reports were built with iRS_ID 0.
                PopulateSiteList();
            }

            // Paging applies only to the HTML grids, so the page size controls are hidden while
            // CSV is selected.
            if (optCSV.Checked)
            {
                lblPageSize.Visible = false;
                cboPageSize.Visible = false;
            }
            else if (optWeb.Checked)
            {
                lblPageSize.Visible = true;
                cboPageSize.Visible = true;
            }
        }

        /// <summary>
        /// Fills the site dropdown with All (-1), Local (0) and one entry per RemoteSite row. When
        /// data from remote sites is not accepted, the site controls are hidden instead, so iRS_ID
        /// stays 0 for every request.
        /// </summary>
        private void PopulateSiteList()
        {
            if (!WebSelectRemoteSite.IsDataAcceptedFromRemoteSites())
            {
                rs_id.Visible = false;
                lblSite.Visible = false;
                return;
            }
            rs_id.Items.Add(new ListItem(StringName(DDK.All), "-1"));
            rs_id.Items.Add(new ListItem(StringName(DDK.Local), "0"));
            using (var pDb = EditionOption.Current.GetPsvDatabase())
            {
                pDb.DotSql.Select.All.From.Tbl("RemoteSite").GetReader();
                while (pDb.Read())
                {
                    var strTmp = pDb.ReadStrE("Name");
                    var RsId = pDb.ReadInt0("RS_ID");
                    // A remote site with an empty name is listed under its numeric id, so every
                    // site has a visible caption.
                    if (string.IsNullOrEmpty(strTmp))
                    {
                        strTmp = RsId.ToString();
                    }
                    rs_id.Items.Add(new ListItem(strTmp, RsId.ToString()));
                }
            }
            // Selecting Local keeps the dropdown consistent with the iRS_ID value of 0 that was
            // used on this first request.
            rs_id.SelectedValue = "0";
        }

        /// <summary>
        /// Resets the cache dependency of all three data sources. btn_Apply_Click calls this so
        /// that new filter values are not answered from cached rows.
        /// </summary>
        private void InvalidateCache()
        {
            InvalidateJobLogsDSCache();
            InvalidateSummaryDSCache();
            InvalidateSummaryByPrinterDSCache();
        }

        /// <summary>
        /// Gives each ObjectDataSource a JobLogsDS built from d instead of letting it construct its
        /// type on its own.
        /// </summary>
        private void CreateDSInstance(Object sender, ObjectDataSourceEventArgs e)
        {
            e.ObjectInstance = new JobLogsDS(d);
        }

        /// <summary>
        /// Refreshes the pager captions of every visible paged grid after any late rebinding in
        /// event handlers.
        /// </summary>
        protected override void OnPreRender(EventArgs e)
        {
            if (dgJobLogs.Visible && dgJobLogs.AllowPaging)
            {
                ShowPagerMessages(dgJobLogs);
            }

            if (dgJobLogsSummary.Visible && dgJobLogsSummary.AllowPaging)
            {
                ShowPagerMessages(dgJobLogsSummary);
            }

            if (dgJobLogsSummaryByPrinter.Visible && dgJobLogsSummaryByPrinter.AllowPaging)
            {
                ShowPagerMessages(dgJobLogsSummaryByPrinter);
            }
        }

        /// <summary>
        /// Applies the chosen page size to all three grids and binds only the grid that matches the
        /// selected view index. Grids left hidden by HideGrids stay hidden.
        /// </summary>
        private void ShowWebReport()
        {
            // int.Parse is used without a fallback because the values are the fixed items "10",
            // "20", "100" and "0".
            int iPageSize = int.Parse(cboPageSize.SelectedValue);

            if (iPageSize == 0)
            {
                dgJobLogs.AllowPaging = false;
                dgJobLogsSummary.AllowPaging = false;
                dgJobLogsSummaryByPrinter.AllowPaging = false;
            }
            else 
            {
                dgJobLogs.AllowPaging = true;
                dgJobLogs.PageSize = iPageSize;
                dgJobLogsSummary.AllowPaging = true;
                dgJobLogsSummary.PageSize = iPageSize;
                dgJobLogsSummaryByPrinter.AllowPaging = true;
                dgJobLogsSummaryByPrinter.PageSize = iPageSize;
            }
            // btn_Apply_Click reaches this only for index 2, because ShowMonthlyReport handles the
            // values "0" and "1" first. The first-load PID and UID links also set index 2.
            if (cboReportViews.SelectedIndex == 0)
            {
                dgJobLogsSummary.Visible = true;
                dgJobLogsSummary.DataBind();
            }

            if (cboReportViews.SelectedIndex == 1)
            {
                dgJobLogsSummaryByPrinter.Visible = true;
                dgJobLogsSummaryByPrinter.DataBind();
            }

            if (cboReportViews.SelectedIndex == 2)
            {
                dgJobLogs.Visible = true;
                dgJobLogs.DataBind();
            }
        }

        /// <summary>
        /// Writes the selected view as CSV straight into the response and then ends it, so the
        /// grids and the rest of the page are never rendered.
        /// </summary>
        private void GenerateCSVReport()
        {
            Response.ContentType = "application/vnd.ms-excel";
            // The file name carries a timestamp made with the "hh" pattern, which is the hour on
            // the 12-hour clock.
            Response.AddHeader("Content-Disposition", "filename=DevJobLogsReport_" + DateTime.Now.ToString("yyyyMMdd-hhmmss") + ".csv");

            // An unparsable printer or user selection becomes 0. The "All Users" item and the root
            // group entry also carry 0.
            int piPrinterID = 0;
            if (!int.TryParse(cboPrinterList.SelectedValue, out piPrinterID))
            {
                piPrinterID = 0;
            }

            int piUserID = 0;
            if (!int.TryParse(cboUsers.SelectedValue, out piUserID))
            {
                piUserID = 0;
            }

            JobLogsDS jobLogDS = new JobLogsDS(d);
            DataTable dt = null;
            // Each view calls its own JobLogsDS query. Only the detailed Job Logs query takes the
            // max-items text; all three take the per-page and per-sheet rates and the site filter.
            switch (cboReportViews.SelectedIndex)
            {
                case 0:
                    dt = jobLogDS.GetJobLogsSummaryByUser(piPrinterID, txtFromDate.Text, txtToDate.Text,
                        piUserID, txtPerPage.Text, txtPerSheet.Text, iRS_ID);
                    break;
                case 1:
                    dt = jobLogDS.GetJobLogsSummaryByPrinter(piPrinterID, txtFromDate.Text,
                        txtToDate.Text,
                        piUserID, txtPerPage.Text, txtPerSheet.Text, iRS_ID);
                    break;
                case 2:
                    dt = jobLogDS.GetJobLogs(piPrinterID, txtFromDate.Text, txtToDate.Text,
                        piUserID, txtMaxItems.Text, txtPerPage.Text, txtPerSheet.Text, iRS_ID);
                    break;
            }
            // The header row writes the raw column names, each followed by a comma, so each line
            // ends with a trailing comma.
            foreach (DataColumn dc in dt.Columns)
            {
                w(dc.ColumnName);
                w(",");
            }
            w("\r\n");
            foreach (DataRow dr in dt.Rows)
            {
                foreach (object item in dr.ItemArray)
                {
                    // Each value is wrapped in quotes with inner quotes doubled, so the text He
                    // said "hi" becomes "He said ""hi""" followed by a comma.
                    w("\"" + item.ToString().Replace("\"", "\"\"") + "\",");
                }
                w("\r\n");
            }
            Response.End();
        }

        /// <summary>
        /// Builds the total and monthly views from detailed job log rows and writes them as CSV or
        /// as an HTML table. It returns false for any other view value, so the caller can fall back
        /// to the grid or plain CSV output.
        /// </summary>
        private bool ShowMonthlyReport(string report, bool csvFormat)
        {
            if (report != Name.MonthlyByUser && report != Name.MonthlyByPrinter && 
                report != Name.TotalByUser && report != Name.TotalByPrinter)
            {
                return false;
            }

            // The four accepted values map as follows: "0" gives total by user, "1" total by
            // printer, "3" monthly by user and "4" monthly by printer.
            bool byUser = (report == Name.MonthlyByUser || report == Name.TotalByUser);
            bool byMonth = (report == Name.MonthlyByUser || report == Name.MonthlyByPrinter);

            int piPrinterID = 0;
            if (!int.TryParse(cboPrinterList.SelectedValue, out piPrinterID))
            {
                piPrinterID = 0;
            }

            int piUserID = 0;
            if (!int.TryParse(cboUsers.SelectedValue, out piUserID))
            {
                piUserID = 0;
            }

            // The sums are built from the detailed rows returned by GetJobLogs, so the txtMaxItems
            // limit also caps how many rows are summed, even while that textbox is hidden.
            var jobLogDS = new JobLogsDS(d);
            var dt = jobLogDS.GetJobLogs(piPrinterID,
                txtFromDate.Text, txtToDate.Text,
                piUserID, txtMaxItems.Text,
                txtPerPage.Text, txtPerSheet.Text, iRS_ID);

            // The keys are strings, so output rows are ordered by user or printer id as text, then
            // by month, then by job type. For printers, "10|..." therefore comes before "2|...".
            var userMonthToStats = new SortedDictionary<string, SortedDictionary<string, int>>();
            foreach (DataRow dr in dt.Rows)
            {
                int printerId = (int)dr[Columns.P_ID];
                string username = (string)dr[Columns.Username];
                string jobType = (string)dr[Columns.JobType];
                var retrieved = (DateTime)dr[Columns.Retrieved];

                // Monthly views group by a "yyyy-MM" string, which sorts in time order. Total
                // views put every row under the single month "Total".
                var month = byMonth ? (retrieved.ToString("yyyy-MM")) : "Total";

                // A key joins three parts with '|', for example "alice|Total|Print" or
                // "12|2023-05|Copy". The output loops later split it back into user or printer,
                // month and job type.
                var key = byUser ? username + "|" + month + "|" + jobType : printerId + "|" + month + "|" + jobType;
                if (!userMonthToStats.ContainsKey(key))
                {
                    userMonthToStats[key] = new SortedDictionary<string, int>();
                }
                var counts = userMonthToStats[key];
                foreach (var column in Columns.counters)
                {
                    // Null counter cells are skipped, so a counter that is null in every row stays
                    // absent and prints as an empty cell. For example, Pages values 3, null and 5
                    // under one key sum to 8.
                    if (!dr.IsNull(column))
                    {
                        int val = (int)dr[column];
                        counts[column] = counts.ContainsKey(column) ? counts[column] + val : val;
                    }
                }
            }

            if (csvFormat)
            {
                Response.ContentType = "application/vnd.ms-excel";
                Response.AddHeader("Content-Disposition",
                    "filename=DevJobLogsReport_" + DateTime.Now.ToString("yyyyMMdd-hhmmss") + ".csv");
                // The header line has no line break of its own; every data row starts with "\r\n",
                // so the file has no trailing empty line.
                w(byUser ? "Username" : "Id,Address,Model,Name,Location");
                w(",Interval,JobType");
                foreach (var column in Columns.counters)
                {
                    w("," + column);
                }
                foreach (var kv in userMonthToStats)
                {
                    var items = kv.Key.Split(new[] { '|' });
                    var month = items[1];
                    
                    var jobType = items[2];
                    if (byUser)
                    {
                        var username = items[0];
                        w("\r\n" + username);
                    }
                    else
                    {
                        // A printer row is left out when its id no longer parses or d.GetPrinter
                        // cannot find it, for example when the printer was removed after the logs
                        // were written.
                        int pid;
                        if (!int.TryParse(items[0], out pid))
                        {
                            continue;
                        }
                        var p = d.GetPrinter(pid);
                        if (p == null)
                        {
                            continue;
                        }
                        w("\r\n" + p.P_ID + "," + p.Address + ",\"" + p.Model + "\",\"" + p.Name + "\",\"" + p.Location + "\"");
                    }
                    w("," + month + "," + jobType);
                    var stats = kv.Value;
                    foreach (var col in Columns.counters)
                    {
                        // A missing counter appends "," plus null, which adds just the comma and
                        // leaves an empty field.
                        w("," + (stats.ContainsKey(col) ? stats[col].ToString() : null));
                    }
                }
            }
            else
            {
                // The HTML table reuses the table1 style from Analytics and has the same columns
                // as the CSV variant.
                wTag("h3", (byMonth ? "Monthly" : "Total") + " by " + (byUser ? "User" : "Printer"));
                w(Analytics.GetTableStyle());
                w("<p><table class='table1'>"); // we reuse table1 class
                wtr();
                if (byUser)
                {
                    wth("Username");
                }
                else
                {
                    wth("Id");
                    wth("Address");
                    wth("Model");
                    wth("Name");
                    wth("Location");
                }
                wth("Interval");
                wth("JobType");
                foreach (var col in Columns.counters)
                {
                    wth(col);
                }
                wtr_();
                foreach (var kv in userMonthToStats)
                {
                    var items = kv.Key.Split(new[] { '|' });
                    var month = items[1];
                    var jobType = items[2];

                    wtr(true);
                    if (byUser)
                    {
                        var username = items[0];
                        wtd(username);
                    }
                    else
                    {
                        int pid;
                        if (!int.TryParse(items[0], out pid))
                        {
                            continue;
                        }
                        var p = d.GetPrinter(pid);
                        if (p == null)
                        {
                            continue;
                        }
                        wtd(p.P_ID);
                        wtd(p.Address);
                        wtd(p.Model);
                        wtd(p.Name);
                        wtd(p.Location);
                    }
                    wtd(month);
                    wtd(jobType);
                    var stats = kv.Value;
                    foreach (var col in Columns.counters)
                    {
                        wtd(stats.ContainsKey(col) ? stats[col].ToString() : null);
                    }
                    wtr_();
                }
                w("</table>");
            }

            // A true result makes btn_Apply_Click end the response right after this output.
            return true;
        }

        /// <summary>
        /// Linear search for a column by exact, case-sensitive name; returns -1 when no column
        /// matches.
        /// </summary>
        private static int GetColumnIndex(DataTable dt, string name)
        {
            for (int i = 0; i < dt.Columns.Count; i++)
            {
                var dc = dt.Columns[i];
                if (dc.ColumnName == name) return i;
            }
            return -1;
        }

        /// <summary>
        /// Rebuilds the user dropdown for the current site filter, puts "All Users" (0) first and
        /// reselects iSelectedValue when it is not 0.
        /// </summary>
        private void FillUsersList(int iSelectedValue)
        {
            // clear list
            cboUsers.Items.Clear();

            using (PsvDatabase pDb = EditionOption.Current.GetPsvDatabase())
            {
                DotSqlBuilder oCmdBldr = null;

                // For all sites, every user is listed with a left join to RemoteSite, so that
                // users without a matching site still appear.
                if (iRS_ID == -1)
                {
                    oCmdBldr = pDb.DotSql.Select.Fld("JobLogUser", "ID").CM.Fld("JobLogUser", "UserName").CM.Fld("RemoteSite", "Name").From.Tbl("JobLogUser")
                        .LeftJoin.Tbl("RemoteSite").On.Fld(JobLogUser.TableName, "RS_ID").EQ.Fld("RemoteSite", "RS_ID");
                }
                else
                {
                    // For one site the condition is wrapped in parentheses. For site 0 it becomes
                    // (RS_ID = 0 OR RS_ID IS NULL), so local users stored without a site id are
                    // included.
                    oCmdBldr = pDb.DotSql.Select.All.From.Tbl("JobLogUser").Where.LP.Fld("RS_ID").EQ.Val(iRS_ID);
                    if (iRS_ID == 0)
                    {
                        oCmdBldr = oCmdBldr.Or.Fld("RS_ID").Is.Null;
                    }
                    oCmdBldr = oCmdBldr.RP;
                }
                // Sorted by user name, so the dropdown order is the same for every site filter.
                oCmdBldr = oCmdBldr.OrderBy.Fld("Username");

                oCmdBldr.GetReader();
                cboUsers.Items.Add(new ListItem(StringName(DDK.All_Users), "0"));
                while (pDb.Read())
                {
                    var strTmp = pDb.ReadStrE("Username");
                    // With all sites the label shows the site, as in "alice @ Site1". A missing
                    // site name is shown as the localized Local caption.
                    if (iRS_ID == -1)
                    {
                        var strSite = pDb.ReadStrE("Name");
                        strTmp += " @ " + (string.IsNullOrEmpty(strSite) ? StringName(DDK.Local) : strSite);
                    }
                    cboUsers.Items.Add(new ListItem(strTmp, pDb.ReadInt0("ID").ToString()));
                }
                if (iSelectedValue != 0)
                {
                    cboUsers.SelectedValue = iSelectedValue.ToString();
                }
                // The reader is closed before the using block disposes the database object.
                pDb.CloseReader();
            }
        }

        /// <summary>
        /// Validates and saves the collection settings, asks the engine to reload the changed keys,
        /// refreshes the printer and user lists, and triggers log collection when the saves report
        /// changes.
        /// </summary>
        protected void SaveButton_Click(object sender, EventArgs e)
        {
            TryCatch(() =>
            {
                int piPrinterGroupID;
                // Both checks write an error and return before anything is saved, so settings are
                // saved either all together or not at all.
                if (!int.TryParse(selectGroupToMonitor.SelectedValue, out piPrinterGroupID))
                {
                    w("Error: group id must be a number");
                    return;
                }

                int iNewMax;
                if (!int.TryParse(txtMaxThreads.Text, out iNewMax) || iNewMax < 1 || iNewMax > 10)
                {
                    w("Error: Max Parallel must be a number between 1 and 10");
                    return;
                }

                // The return values of all nine Save calls are added together. A non-zero sum
                // later sends StartJALogCollection to the engine.
                var iChg = PsvConfig.Save(DDK.PrinterGroupForJobLogCollection, piPrinterGroupID) +
                    PsvConfig.Save(DDK.B6300_Job_Logs, chkB6300JobLogs.Checked) +
                    PsvConfig.Save(DDK.B6500_Job_Logs, chkB6500JobLogs.Checked) +
                    PsvConfig.Save(DDK.MB780JobLogs, chkMB780JobLogs.Checked) +
                    PsvConfig.Save(DDK.v1145_Job_Logs, chk1145JobLogs.Checked) +
                    PsvConfig.Save(DDK.CX4545JobLogs, chkCX4545JobLogs.Checked) +
                    PsvConfig.Save(DDK.Per_Page, txtPerPage.Text) +
                    PsvConfig.Save(DDK.Per_Sheet, txtPerSheet.Text) +
                    PsvConfig.Save(DDK.MaxPrinterMonitoringThreads, iNewMax);
                // The engine is sent the numeric DDK keys as strings so it can reload exactly
                // these settings.
                ReloadConfigKeysInEngine(((int)DDK.PrinterGroupForJobLogCollection).ToString(),
                    ((int)DDK.B6300_Job_Logs).ToString(), ((int)DDK.B6500_Job_Logs).ToString(), ((int)DDK.MB780JobLogs).ToString(),
                    ((int)DDK.v1145_Job_Logs).ToString(), ((int)DDK.CX4545JobLogs).ToString(),
                    ((int)DDK.Per_Page).ToString(), ((int)DDK.Per_Sheet).ToString(), ((int)DDK.MaxPrinterMonitoringThreads).ToString());

                // The group list inside FillPrinterList reselects the group that was just saved.
                FillPrinterList();
                FillUsersList(0);
                w("<b>" + StringName(DDK.Configuration_Record_Updated) + "</b>");

                // This reads the value already saved above, then checks the thread text again and
                // saves it as a string. The key is reloaded in the engine only if the stored
                // number differs from the text.
                int iMaxThreads = PsvConfig.ReadInt((int)DDK.MaxPrinterMonitoringThreads, 2);
                int iThreads;
                if (!int.TryParse(txtMaxThreads.Text, out iThreads))
                {
                    throw new Exception("Please enter valid integer for "
                        + StringName(DDK.MaxPrinterMonitoringThreads));
                }
                if (iThreads > 10)
                {
                    throw new Exception(StringName(DDK.MaxPrinterMonitoringThreads)
                        + " should not be more than 10.");
                }

                // if Max Printer Monitoring threads
                // is modified, we need to reload it in the engine
                PsvConfig.Save(DDK.MaxPrinterMonitoringThreads, iThreads.ToString());
                if (iMaxThreads != iThreads)
                {
                    ReloadConfigKeyInEngine(DDK.MaxPrinterMonitoringThreads);
                }

                if (iChg > 0)
                {
                    Ipc2Engine("StartJALogCollection", null);
                }
            });
        }

        /// <summary>
        /// Adds one group and, recursively, all of its subgroups to dTitle2PID under a title built
        /// from the group path. The root (P_ID 0) does not add its name to the path. So a child A
        /// of the root is titled " Group: A", and A's child B is titled " Group: A &gt; B".
        /// </summary>
        private void AddSubGroups(PSVPrinter p, SortedDictionary<string, int> dTitle2PID, string Path)
        {
            string curPath = Path != null ? (Path + " > ") : null;
            var sTitle = " Group: " + curPath + p.Name;
            if (!string.IsNullOrEmpty(p.Location))
            {
                sTitle += " @ " + p.Location;
            }
            // Titles are dictionary keys, so a later group with an identical title and location
            // replaces the earlier entry.
            dTitle2PID[sTitle] = p.P_ID;

            // Only non-root groups extend the path passed on to their subgroups.
            if (p.P_ID != 0)
            {
                curPath += p.Name;
            }
            foreach (var subGroup in p.alSubGroups)
            {
                AddSubGroups(subGroup, dTitle2PID, curPath);
            }
        }

        /// <summary>
        /// Fills the printer dropdown with all groups plus every supported printer directly under
        /// the root, sorted by title, and then refreshes the group-to-monitor list. Errors are
        /// handled by TryCatch.
        /// </summary>
        private void FillPrinterList()
        {
            TryCatch(() =>
            {
               var dTitle2PID = new SortedDictionary<string, int>();
                AddSubGroups(d.GetPrinter(0), dTitle2PID, null);
                // Printers whose model DevJobLogUtility does not support are left out, so they
                // cannot be picked as a report filter.
                foreach (var p in d.GetPrinter(0).Printers.Values)
                {
                    if (!DevJobLogUtility.IsModelSupported(p.Model))
                    {
                        continue;
                    }
                    // A printer title has the form "address - model" with " @ location" added when
                    // a location is set.
                    var sTitle = p.Address + " - " + p.Model;
                    if (!string.IsNullOrEmpty(p.Location))
                    {
                        sTitle += " @ " + p.Location;
                    }
                    dTitle2PID[sTitle] = p.P_ID;
                }

                cboPrinterList.Items.Clear();
                foreach (var kv in dTitle2PID)
                {
                    cboPrinterList.Items.Add(new ListItem(kv.Key, kv.Value.ToString()));
                }

                FillPrinterGroupToMonitor();
            });
        }

        /// <summary>
        /// Lists the active printer groups and selects the one stored as the collection group. The
        /// stored id must match one of the listed ids.
        /// </summary>
        private void FillPrinterGroupToMonitor()
        {
            selectGroupToMonitor.Items.Clear();
            foreach (PSVPrinter p in d.ActivePrinterGroups)
            {
                selectGroupToMonitor.Items.Add(new ListItem(p.Title, p.P_ID.ToString()));
            }
            selectGroupToMonitor.SelectedValue = PsvConfig.ReadInt((int)DDK.PrinterGroupForJobLogCollection, 0).ToString();
        }

        /// <summary>
        /// Removing the CacheKeyDependency entry expires the data the ObjectDataSource has cached
        /// against it. Writing the entry back gives the next cached result a dependency to attach
        /// to.
        /// </summary>
        private void InvalidateJobLogsDSCache()
        {
            Cache.Remove(JobLogsDS.CacheKeyDependency);
            Cache[JobLogsDS.CacheKeyDependency] = "Validated";
        }

        private void InvalidateSummaryDSCache()
        {
            Cache.Remove(JobLogsSummaryByUserDS.CacheKeyDependency);
            Cache[JobLogsSummaryByUserDS.CacheKeyDependency] = "Validated";
        }

        private void InvalidateSummaryByPrinterDSCache()
        {
            Cache.Remove(JobLogsSummaryByPrinterDS.CacheKeyDependency);
            Cache[JobLogsSummaryByPrinterDS.CacheKeyDependency] = "Validated";
        }

        /// <summary>
        /// Fills the footer with totals for the rows on the current page. Count columns are found
        /// by DataField through GetColumnIndexesForTotals, and the cost is read from grid column
        /// 12.
        /// </summary>
        protected void dgJobLogs_DataBound(object sender, EventArgs e)
        {
            ShowPagerMessages(dgJobLogs);

            // show total
            if (dgJobLogs.Rows.Count > 0)
            {
                Double fTotalCost = 0;

                int[] iCountColumns = GetColumnIndexesForTotals(dgJobLogs);
                var dTotals = new Dictionary<int, int>();
                foreach (int iCol in iCountColumns)
                {
                    dTotals[iCol] = 0;
                }

                foreach (GridViewRow dr in dgJobLogs.Rows)
                {
                    foreach (int iCol in iCountColumns)
                    {
                        int iValue;
                        // Cells that are empty or not whole numbers count as 0, so formatted
                        // values such as decimals add nothing to the total.
                        if (!int.TryParse(dr.Cells[iCol].Text, out iValue))
                        {
                            iValue = 0;
                        }
                        dTotals[iCol] += iValue;
                    }
                    Double dCalcCost;
                    if (!double.TryParse(dr.Cells[12].Text, out dCalcCost))
                    {
                        dCalcCost = 0;
                    }
                    fTotalCost += dCalcCost;
                }

                // The footer merges cell 1 across three columns and removes two cells, so the
                // caption covers the space those cells took.
                GridViewRow r = dgJobLogs.FooterRow;
                r.Cells[1].ColumnSpan = 3;
                r.Cells.RemoveAt(2);
                r.Cells.RemoveAt(3);
                r.Cells[1].HorizontalAlign = HorizontalAlign.Center;
                r.Cells[1].Text = "Total (on this page)";
                foreach (var kv in dTotals)
                {
                    // After the two removals every later column sits two cells further left, so a
                    // total for grid column 5 is written into footer cell 3.
                    r.Cells[kv.Key - 2].HorizontalAlign = HorizontalAlign.Center;
                    r.Cells[kv.Key - 2].Text = kv.Value.ToString();
                }

                r.Cells[8].HorizontalAlign = HorizontalAlign.Center;
                // Footer cell 10 is where grid column 12, the cost column, ends up after the
                // shift. The total is written with two decimals.
                r.Cells[10].Text = string.Format("{0:F2}", fTotalCost);
            }
        }

        /// <summary>
        /// Sets the "Page X Of N" caption and hides the first/previous or next/last links at the
        /// ends of the range. It needs a pager template that has lblMessage, btnFirst, btnPrev,
        /// btnNext and btnLast in both the top and the bottom pager rows.
        /// </summary>
        private void ShowPagerMessages(GridView dg)
        {
            // we only want to show the page number...
            if (dg.Rows.Count <= 0 || dg.PageCount <= 1)
            {
                return;
            }

            var lblMessageTop = (Label)dg.TopPagerRow.Cells[0].FindControl("lblMessage");
            var lblMessageBottom = (Label)dg.BottomPagerRow.Cells[0].FindControl("lblMessage");

            var btnFirstTop = (LinkButton)dg.TopPagerRow.Cells[0].FindControl("btnFirst");
            var btnFirstBottom = (LinkButton)dg.BottomPagerRow.Cells[0].FindControl("btnFirst");

            var btnPrevTop = (LinkButton)dg.TopPagerRow.Cells[0].FindControl("btnPrev");
            var btnPrevBottom = (LinkButton)dg.BottomPagerRow.Cells[0].FindControl("btnPrev");

            var btnNextTop = (LinkButton)dg.TopPagerRow.Cells[0].FindControl("btnNext");
            var btnNextBottom = (LinkButton)dg.BottomPagerRow.Cells[0].FindControl("btnNext");

            var btnLastTop = (LinkButton)dg.TopPagerRow.Cells[0].FindControl("btnLast");
            var btnLastBottom = (LinkButton)dg.BottomPagerRow.Cells[0].FindControl("btnLast");

            // we only want to show the page number...
            // but no labels are shown when only single page is available...
            int pageNumber = dg.PageIndex + 1;
            // With PageIndex 2 and PageCount 5 the caption reads "Page 3 Of 5" in the localized
            // words.
            var msg = StringName(DDK.Page) + " " + pageNumber.ToString() + " "
                    + StringName(DDK.Of) + " " + dg.PageCount.ToString();
            lblMessageTop.Text = msg;
            lblMessageBottom.Text = msg;

            // On the first page there is nothing earlier to go to, so First and Prev are hidden.
            if (dg.PageIndex == 0)
            {
                btnFirstBottom.Visible = false;
                btnFirstTop.Visible = false;
                btnPrevBottom.Visible = false;
                btnPrevTop.Visible = false;
            }
            // On the last page (for example PageIndex 4 of 5) Next and Last are hidden. With a
            // single page the method has already returned.
            if (dg.PageIndex == dg.PageCount - 1)
            {
                btnNextBottom.Visible = false;
                btnNextTop.Visible = false;
                btnLastBottom.Visible = false;
                btnLastTop.Visible = false;
            }
        }

        /// <summary>
        /// Optionally asks the engine to start job accounting collection, then queries and prints
        /// the collection status. All engine calls use a 30-second timeout, and a green OK is
        /// printed only when fError stays false.
        /// </summary>
        protected void TestEngineJALogCollect(bool start)
        {
            bool fError = false;
            try
            {
                // start Job Accounting data collection task
                PSVCore.Remoting.IpcMessageResponse response = PSVCore.Remoting.IpcMessageResponse.Default;
                // With start false the response stays IpcMessageResponse.Default, so the status
                // query below runs only if that default carries the Status "OK".
                if (start)
                {
                    response = PSVCore.Remoting.IpcSender.SendMessage("PSVEngine", "StartJALogCollection", null, null, TimeSpan.FromSeconds(30));
                }

                if (response != null && response.Status == "OK")
                {
                    // query for the task status
                    wfbr("<p>Querying Job Logs collection status from the PrintSuperVision Engine...");
                    wfbr("Current Time: " + DateTime.Now);
                    response = PSVCore.Remoting.IpcSender.SendMessage("PSVEngine", "CheckJALogCollectStatus", null, null, TimeSpan.FromSeconds(30));
                    if (response != null && response.Status == "OK")
                    {
                        // A successful status reply is read by position: [0] last start time, [1]
                        // next scheduled time, [2] running flag and [3] free text that is printed
                        // as it is. Parse failures land in the catch block.
                        DateTime dtLastCollectStarted = DateTime.Parse(response.Message[0]);
                        DateTime dtNextScheduledCollect = DateTime.Parse(response.Message[1]);
                        bool fRunning = bool.Parse(response.Message[2]);
                        wfbr("<b>Status:</b> " + (fRunning ? "Running..." : "Waiting for next scheduled interval..."));
                        wfbr("<b>Last Job Accounting log collection started:</b> "
                            + (dtLastCollectStarted != DateTime.MinValue
                                ? dtLastCollectStarted.ToString() : "N/A"));
                        // The next run is shown as N/A when it equals DateTime.MinValue plus 60
                        // seconds; the last start is shown as N/A when it equals
                        // DateTime.MinValue.
                        wfbr("<b>Next Job Accounting data collection to start after:</b> "
                            + (dtNextScheduledCollect != DateTime.MinValue.AddSeconds(60)
                                ? dtNextScheduledCollect.ToString() : "N/A"));
                        wfbr(response.Message[3]);
                    }
                    else
                    {
                        wfbr(StringName(DDK.Error) + ":");
                        if (response != null && response.Message != null)
                        {
                            wError(response.Message[0]);
                        }
                        else
                        {
                            wError("Unexpected error occurred.");
                        }
                        fError = true;
                    }
                }
                else
                {
                    wfbr("Failed to start Job Accounting data collection:");
                    if (response != null) wError(response.Message[0]);
                }
            }
            catch (Exception ex)
            {
                // Connection and parse errors are shown on the page and logged with their stack
                // trace.
                wfbr(StringName(DDK.Connect_PrintSuperVision_Engine_Error) + ":");
                wError(ex.Message);
                TraceUtil.LogError(ex);
                TraceUtil.LogMessage(ex.StackTrace);
                wfbr("<br>" + StringName(DDK.Check_HtmlAccessRTLog_For_More_Info) + ".");
                fError = true;
            }
            if (!fError)
            {
                wf("<br><br><b><span style='color:green;'>OK</b>");
            }
        }

        /// <summary>
        /// The status button only queries; it does not start a collection.
        /// </summary>
        protected void btnStatus_Click(object sender, EventArgs e)
        {
            TestEngineJALogCollect(false);
        }

        /// <summary>
        /// Footer totals for the summary-by-user grid. Count columns come from
        /// GetColumnIndexesForTotals, and the cost is read from column 8.
        /// </summary>
        protected void dgJobLogsSummary_DataBound(object sender, EventArgs e)
        {
            ShowPagerMessages(dgJobLogsSummary);

            // show total
            if (dgJobLogsSummary.Rows.Count > 0)
            {
                Double fTotalCost = 0;

                int[] iCountColumns = GetColumnIndexesForTotals(dgJobLogsSummary);
                var dTotals = new Dictionary<int, int>();
                foreach (int iCol in iCountColumns)
                {
                    dTotals[iCol] = 0;
                }

                foreach (GridViewRow dr in dgJobLogsSummary.Rows)
                {
                    foreach (int iCol in iCountColumns)
                    {
                        int iValue;
                        if (!int.TryParse(dr.Cells[iCol].Text, out iValue))
                        {
                            iValue = 0;
                        }
                        dTotals[iCol] += iValue;
                    }
                    Double dCalcCost;
                    if (!double.TryParse(dr.Cells[8].Text, out dCalcCost))
                    {
                        dCalcCost = 0;
                    }
                    fTotalCost += dCalcCost;
                }

                // No cells are removed in this footer, so totals go into the same indexes as their
                // grid columns.
                GridViewRow r = dgJobLogsSummary.FooterRow;
                r.Cells[1].HorizontalAlign = HorizontalAlign.Center;
                r.Cells[1].Text = "Total (on this page)";
                foreach (var kv in dTotals)
                {
                    r.Cells[kv.Key].HorizontalAlign = HorizontalAlign.Center;
                    r.Cells[kv.Key].Text = kv.Value.ToString();
                }

                r.Cells[8].HorizontalAlign = HorizontalAlign.Center;
                r.Cells[8].Text = string.Format("{0:F2}", fTotalCost);
            }
        }

        /// <summary>
        /// Apply handler. It rebuilds the user list for the current site, clears the cached grid
        /// data and hidden grids, then dispatches on view and format.
        /// </summary>
        protected void btn_Apply_Click(object sender, EventArgs e)
        {
            try
            {
                // try to revert user selection
                int iSelectedValue;
                // The user list is rebuilt because the site filter may have changed. The current
                // selection is kept when possible, and a non-numeric value resets it to All.
                if (!int.TryParse(cboUsers.SelectedValue, out iSelectedValue))
                {
                    iSelectedValue = 0;
                }
                FillUsersList(iSelectedValue);

                InvalidateCache();

                // hide grids
                HideGrids();

                // ShowMonthlyReport takes the values "0", "1", "3" and "4". Only the detailed view
                // "2" falls through to GenerateCSVReport or ShowWebReport.
                if (ShowMonthlyReport(cboReportViews.SelectedValue, optCSV.Checked))
                {
                    EndResponse();
                }
                else if (optCSV.Checked)
                {
                    GenerateCSVReport();
                }
                else if (optWeb.Checked)
                {
                    ShowWebReport();
                }
            }
            catch (Exception ex)
            {
                wError(ex);
            }
        }

        /// <summary>
        /// Flushes what was written, suppresses any further output and skips the rest of the
        /// pipeline. Unlike Response.End, this does not abort the thread.
        /// </summary>
        private static void EndResponse()
        {
            HttpContext.Current.Response.Flush();
            HttpContext.Current.Response.SuppressContent = true;
            HttpContext.Current.ApplicationInstance.CompleteRequest();
        }

        /// <summary>
        /// All grids are hidden so that only the one ShowWebReport turns on is visible.
        /// </summary>
        private void HideGrids()
        {
            dgJobLogs.Visible = false;
            dgJobLogsSummary.Visible = false;
            dgJobLogsSummaryByPrinter.Visible = false;
        }

        /// <summary>
        /// Fills both dates from the chosen range. To is always the first day after the range:
        /// previous month runs from the 1st of last month to the 1st of this month, and this year
        /// runs from the 1st of January to the 1st of January of the next year. "All" clears both
        /// boxes.
        /// </summary>
        protected void cboTimeRange_SelectedIndexChanged(object sender, EventArgs e)
        {
            var dtStart = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
            switch (cboTimeRange.SelectedValue)
            {
                case "0": // This month
                    txtFromDate.Text = dtStart.ToShortDateString();
                    txtToDate.Text = dtStart.AddMonths(1).ToShortDateString();
                    break;
                case "1": // Previous month
                    txtFromDate.Text = dtStart.AddMonths(-1).ToShortDateString();
                    txtToDate.Text = dtStart.ToShortDateString();
                    break;
                case "2": // This year
                    txtFromDate.Text = new DateTime(DateTime.Now.Year, 1, 1).ToShortDateString();
                    txtToDate.Text = new DateTime(DateTime.Now.Year + 1, 1, 1).ToShortDateString();
                    break;
                case "3": // Previous year
                    txtFromDate.Text = new DateTime(DateTime.Now.Year - 1, 1, 1).ToShortDateString();
                    txtToDate.Text = new DateTime(DateTime.Now.Year, 1, 1).ToShortDateString();
                    break;
                case "4": //All
                    txtFromDate.Text = string.Empty;
                    txtToDate.Text = string.Empty;
                    break;
            }
        }

        /// <summary>
        /// Footer totals for the summary-by-printer grid. Count columns are the fixed grid columns
        /// 2 to 7, and the cost is read from column 8.
        /// </summary>
        protected void dgJobLogsSummaryByPrinter_DataBound(object sender, EventArgs e)
        {
            ShowPagerMessages(dgJobLogsSummaryByPrinter);

            // show total
            // copied from dgJobLogsSummary_DataBound() 
            if (dgJobLogsSummaryByPrinter.Rows.Count > 0)
            {
                Double fTotalCost = 0;

                // started from C2
                int[] iCountColumns = { 2, 3, 4, 5, 6, 7 };
                var dTotals = new Dictionary<int, int>();
                foreach (int iCol in iCountColumns)
                {
                    dTotals[iCol] = 0;
                }

                foreach (GridViewRow dr in dgJobLogsSummaryByPrinter.Rows)
                {
                    foreach (int iCol in iCountColumns)
                    {
                        int iValue;
                        if (!int.TryParse(dr.Cells[iCol].Text, out iValue))
                        {
                            iValue = 0;
                        }
                        dTotals[iCol] += iValue;
                    }
                    Double dCalcCost;
                    if (!double.TryParse(dr.Cells[8].Text, out dCalcCost))
                    {
                        dCalcCost = 0;
                    }
                    fTotalCost += dCalcCost;
                }

                // Cell 0 is merged over two columns and cell 1 is removed, so each later column
                // shifts one cell left.
                GridViewRow r = dgJobLogsSummaryByPrinter.FooterRow;
                r.Cells[0].HorizontalAlign = HorizontalAlign.Center;
                r.Cells[0].Text = "Total (on this page)";
                r.Cells[0].ColumnSpan = 2;
                r.Cells.RemoveAt(1);
                foreach (var kv in dTotals)
                {
                    // For example, the total of grid column 2 is written into footer cell 1.
                    r.Cells[kv.Key - 1].HorizontalAlign = HorizontalAlign.Center;
                    r.Cells[kv.Key - 1].Text = kv.Value.ToString();
                }

                // Cell 7 is where grid column 8, the cost, ends up after the shift.
                r.Cells[7].HorizontalAlign = HorizontalAlign.Center;
                r.Cells[7].Text = string.Format("{0:F2}", fTotalCost);
            }
        }

        /// <summary>
        /// The max-items field is shown only for the detailed Job Logs view (index 2). Any grid
        /// from the previous view is hidden until Apply is pressed again.
        /// </summary>
        protected void cboReportViews_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (cboReportViews.SelectedIndex == 2)
            {
                lblMaxItems.Visible = true;
                txtMaxItems.Visible = true;
            }
            else
            {
                lblMaxItems.Visible = false;
                txtMaxItems.Visible = false;
            }

            HideGrids();
        }

        /// <summary>
        /// iRS_ID already holds the new selection, because ProcessRequest parsed it in Page_Load.
        /// With all sites the printer filter is hidden, and the user list is rebuilt for the new
        /// site.
        /// </summary>
        protected void rs_id_SelectedIndexChanged(object sender, EventArgs e)
        {
            bool fShowPrinterList = iRS_ID != -1;
            lblPrinterDropDown.Visible = fShowPrinterList;
            cboPrinterList.Visible = fShowPrinterList;
            FillUsersList(0);
        }

        /// <summary>
        /// Column 0 of the grid is shown only when all sites (-1) are selected.
        /// </summary>
        protected void dgJobLogsSummary_PreRender(object sender, EventArgs e)
        {
            if (iRS_ID != -1)
            {
                dgJobLogsSummary.Columns[0].Visible = false;
                return;
            }
            dgJobLogsSummary.Columns[0].Visible = true;
        }

        protected void dgJobLogs_PreRender(object sender, EventArgs e)
        {
            if (iRS_ID != -1)
            {
                dgJobLogs.Columns[0].Visible = false;
                return;
            }
            dgJobLogs.Columns[0].Visible = true;
        }

        /// <summary>
        /// The estimate notice appears whenever any report grid is visible.
        /// </summary>
        protected override void OnPreRenderComplete(EventArgs e)
        {
            base.OnPreRenderComplete(e);
            if (dgJobLogs.Visible || dgJobLogsSummary.Visible || dgJobLogsSummaryByPrinter.Visible)
            {
                lblMsg.Text = s("Job_Logs_CX_1145_Estimate_Msg");
            }
        }

        /// <summary>
        /// Returns the indexes of the BoundField columns whose DataField is one of the count fields
        /// or Cost, in grid order. Columns of other field types are ignored even if their names
        /// match.
        /// </summary>
        private int[] GetColumnIndexesForTotals(GridView gridVw)
        {
            var lstColumnIndexesForTotals = new List<int>();
            var strFieldNamesToTotal = new[] { "Pages", "Sheets", "Simplex", "Duplex", "Color", "Mono", "Cost" };

            foreach (var field in gridVw.Columns)
            {
                if (field is BoundField)
                {
                    var boundField = (BoundField)field;
                    if (strFieldNamesToTotal.Contains(boundField.DataField))
                    {
                        lstColumnIndexesForTotals.Add(gridVw.Columns.IndexOf(boundField));
                    }
                }
            }

            return lstColumnIndexesForTotals.ToArray();
        }
    }
}
