/*
 * Shows printer job accounting logs either as paged web grids or as a CSV download, and lets the
 * user edit the settings that control log collection and cost. Page_Load writes the page header
 * and then calls ProcessRequest on every request. ProcessRequest parses the selected site into
 * iRS_ID, hooks the three ObjectDataSources to a JobLogsDS built from d, and on the first request
 * fills the lists and default dates. The Apply button rebuilds the user list, resets the
 * data-source cache keys and hides the grids, then streams CSV or binds the grid for the chosen
 * view. The DataBound handlers add footer totals for the rows on the current page, and
 * SaveButton_Click stores settings and signals the engine.
 */
using System;
using System.Data;
using PSVCore;
using OBTAVEL.Common;
using OBTAVEL.Common.Accounting;
using PSVCore.Remoting;
using OBTAVEL.DataDict;
using RemoteSite = OBTAVEL.Common.DataServiceUtil.RemoteSite;
using System.Collections.Generic;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;

namespace OBTAVEL.Web
{
    public class B6300JobLogs : PageBase4
    {
        /// <summary>
        /// Site chosen in rs_id, parsed again on every request by ProcessRequest and falling back
        /// to 0 when the list is empty or hidden. With -1 the user query has no site filter and
        /// shows each user's site name, and column 0 of two grids is shown. With 0 the user query
        /// also matches rows whose RS_ID is null. Any other value filters on that RS_ID.
        /// </summary>
        int iRS_ID = 0;

        /// <summary>
        /// The three data sources get their object from CreateDSInstance, and InvalidateCache
        /// resets each one's CacheKeyDependency entry.
        /// </summary>
        protected ObjectDataSource JobLogsDS;
        protected ObjectDataSource JobLogsSummaryByUserDS;
        protected ObjectDataSource JobLogsSummaryByPrinterDS;
        protected HtmlForm form1;
        protected Button btnStatus;
        protected Panel pnlConfigure;
        protected Label lblPrinter;
        protected CheckBox chkEnableJobLogs;
        /// <summary>
        /// Second collection flag, stored under DDK._4710. TestEngineJALogCollect treats collection
        /// as enabled if either this flag or chkEnableJobLogs's setting is on.
        /// </summary>
        protected CheckBox Chk1145LogEnable;
        protected Label lblMaxThreads;
        protected TextBox txtMaxThreads;
        protected Label lblCost;
        protected Label lblPerPage;
        protected TextBox txtPerPage;
        protected Label lblPerSheet;
        protected TextBox txtPerSheet;
        protected Button Button1;
        protected Label lblSite;
        /// <summary>
        /// Filled by PopulateSiteList with -1, 0 and one entry per RemoteSite row; its value
        /// becomes iRS_ID.
        /// </summary>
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
        /// <summary>
        /// Passed to GetJobLogs only, so it affects just the detail view (index 2), the only view
        /// that shows it.
        /// </summary>
        protected TextBox txtMaxItems;
        protected Button btn_Apply;
        protected GridView dgJobLogs;
        protected GridView dgJobLogsSummary;
        protected GridView dgJobLogsSummaryByPrinter;
        protected Label lblMsg;

        protected void Page_Load(object sender, EventArgs e)
        {
            // The calendar script and header are skipped only when a postback carries a btn_Apply
            // value and CSV is checked, so the CSV that btn_Apply_Click writes is not preceded by
            // page markup.
            if (string.IsNullOrEmpty(q("btn_Apply")) || !IsPostBack || !optCSV.Checked)
            {
                PrintCalendarJS();
                ShowPageHeader(DDK._4640); // Job Logs
                Response.Flush();
            }

            if (!IsPostBack)
            {
                // Caption texts are assigned only on the first request.
                lblPrinterDropDown.Text = SN(DDK._717) + ":"; //Printer(s):
                lblUser.Text = SN(DDK._1232) + ":"; //User:
                lblView.Text = SN(DDK._4128) + ":"; //View:
                lblFormat.Text = s("Format_only") + ":";
                btn_Apply.Text = SN(DDK._720); //apply
                optWeb.Text = SN(DDK._4131);
                optCSV.Text = s("CSV_Excel");
                btnStatus.Text = s("Collection_Status");
            }

            // Failures while loading or filling the page are written out with wError instead of
            // ending the request.
            try
            {
                ProcessRequest();
            }
            catch (Exception ex)
            {
                wError(ex);
            }
        }

        private void ProcessRequest()
        {
            // An empty or non-numeric site value gives 0, the entry PopulateSiteList selects by
            // default.
            if (!int.TryParse(rs_id.SelectedValue, out iRS_ID))
                iRS_ID = 0;

            LoadPSVData();
            // Event subscriptions do not survive between requests, so they are re-attached each
            // time; they must be in place before any DataBind, including the ShowWebReport calls
            // later in this method on a first request.
            JobLogsDS.ObjectCreating += this.CreateDSInstance;
            JobLogsSummaryByUserDS.ObjectCreating += this.CreateDSInstance;
            JobLogsSummaryByPrinterDS.ObjectCreating += this.CreateDSInstance;

            if (!IsPostBack)
            {
                // Non-admins see the per-sheet and per-page cost fields but cannot edit them.
                if (!IsUserAdmin)
                {
                    txtPerSheet.ReadOnly = true;
                    txtPerPage.ReadOnly = true;
                }
                txtPerSheet.Text = PsvConfig.Read(DDK._4646);
                txtPerPage.Text = PsvConfig.Read(DDK._4645);
                // Falls back to 2 threads when the setting is missing.
                txtMaxThreads.Text = PsvConfig.ReadInt((int)DDK._4659, 2).ToString();

                // View indexes are 0 summary by user, 1 summary by printer and 2 detail;
                // ShowWebReport, GenerateCSVReport and cboReportViews_SelectedIndexChanged switch
                // on these indexes.
                cboReportViews.Items.Add(new ListItem(s("Sum_by_User"), "0"));
                cboReportViews.Items.Add(new ListItem(s("Sum_by_Printer"), "1"));
                cboReportViews.Items.Add(new ListItem(SN(DDK._1804), "2"));

                chkEnableJobLogs.Checked = PsvConfig.ReadBool(DDK._4641);
                Chk1145LogEnable.Checked = PsvConfig.ReadBool(DDK._4710);

                lblDate.Text = StringName(DDK._1223) + " (" + System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern + "):";
                // Default range is the current month: From is its first day and To the first day
                // of the next month, which the To label treats as exclusive. In December
                // AddMonths(1) rolls over to January of the next year.
                DateTime today = DateTime.Now;
                DateTime firstDayOfTheMonth = new DateTime(today.Year, DateTime.Now.Month, 1);
                txtFromDate.Text = firstDayOfTheMonth.ToShortDateString();
                txtToDate.Text = firstDayOfTheMonth.AddMonths(1).ToShortDateString();

                lblPageSize.Text = StringName(DDK._4643) + ":";
                // A page size of "0" turns paging off in ShowWebReport.
                cboPageSize.Items.Add(new ListItem("10", "10"));
                cboPageSize.Items.Add(new ListItem("20", "20"));
                cboPageSize.Items.Add(new ListItem("100", "100"));
                cboPageSize.Items.Add(new ListItem(StringName(DDK._1257), "0"));

                FillPrinterList();
                // SelectedValue throws if no item has the value "0", so this relies on
                // FillPrinterList having produced one.
                cboPrinterList.SelectedValue = "0";
                // rs_id is still empty here because PopulateSiteList runs last, so iRS_ID is 0 and
                // the list holds users of the local site and those with a null site.
                FillUsersList(0);

                // Values "0" to "4" match the cases in cboTimeRange_SelectedIndexChanged.
                cboTimeRange.Items.Add(new ListItem(s("This_Month"), "0"));
                cboTimeRange.Items.Add(new ListItem(s("Previous_Month"), "1"));
                cboTimeRange.Items.Add(new ListItem(s("This_Year"), "2"));
                cboTimeRange.Items.Add(new ListItem(s("Previous_Year"), "3"));
                cboTimeRange.Items.Add(new ListItem(SN(DDK._1257), "4"));

                lblFromDate.Text = StringName(DDK._1382) + "(" + StringName(DDK._4592) + ")"; //From Date (inclusive) //mm/dd/yyyy
                lblToDate.Text = StringName(DDK._1383) + "(" + StringName(DDK._4587) + ")"; //To Date (not incldue) //mm/dd/yyyy

                InvalidateCache();

                // A PID in the query string preselects that printer and shows the detail view at
                // once, using the default month range.
                string PID = q("PID");
                if (!string.IsNullOrEmpty(PID))
                {
                    cboPrinterList.SelectedValue = PID;
                    cboReportViews.SelectedIndex = 2;
                    ShowWebReport();
                }

                // A UID in the query string shows that user's detail view with the date range
                // cleared. If PID is also present, ShowWebReport runs a second time with both
                // selections.
                string UID = q("UID");
                if (!string.IsNullOrEmpty(UID))
                {
                    cboUsers.SelectedValue = UID;
                    cboReportViews.SelectedIndex = 2;
                    cboTimeRange.SelectedValue = "4";
                    txtFromDate.Text = string.Empty;
                    txtToDate.Text = string.Empty;
                    ShowWebReport();
                }

                // Filling the site list last means any report shown above ran with iRS_ID 0.
                PopulateSiteList();
            }
            // Runs on every request: the page-size choice is shown only for web output.
            if (optCSV.Checked)
            {
                lblPageSize.Visible = false;
                cboPageSize.Visible = false; ;
            }
            else if (optWeb.Checked)
            {
                lblPageSize.Visible = true;
                cboPageSize.Visible = true;
            }
        }


        /// <summary>
        /// Fills the site selector, or hides it when remote-site data is not accepted. In that case
        /// rs_id stays empty and iRS_ID parses to 0 on later requests.
        /// </summary>
        private void PopulateSiteList()
        {
            if (!WebSelectRemoteSite.IsDataAcceptedFromRemoteSites())
            {
                rs_id.Visible = false;
                lblSite.Visible = false;
                return;
            }
            // The two fixed entries come before the RemoteSite rows, with values -1 and 0 that
            // FillUsersList treats specially.
            rs_id.Items.Add(new ListItem(StringName(DDK._1257), "-1"));
            rs_id.Items.Add(new ListItem(StringName(DDK._1881), "0"));

            using (PsvDatabase psvdb = EditionOption.Current.GetPsvDatabase())
            {
                psvdb.DotSql.Select.All.From.Tbl("RemoteSite").GetReader();
                while (psvdb.Read())
                {
                    string name = psvdb.ReadStrE("Name");
                    int k = psvdb.ReadInt0("RS_ID");
                    // A site with an empty name is listed under its RS_ID number, e.g. "3".
                    if (string.IsNullOrEmpty(name))
                        name = k.ToString();
                    rs_id.Items.Add(new ListItem(name, k.ToString()));
                }
            }

            rs_id.SelectedValue = "0";
        }


        /// <summary>
        /// Resets the cache key of each of the three data sources so the next Select reads fresh
        /// data.
        /// </summary>
        private void InvalidateCache()
        {
            // Removing a CacheKeyDependency entry evicts ObjectDataSource cache items tied to it,
            // and re-adding it lets later selects cache again.
            InvalidateJobLogsDSCache();
            InvalidateSummaryDSCache();
            InvalidateSummaryByPrinterDSCache();
        }


        /// <summary>
        /// Supplies the ObjectDataSource with a JobLogsDS built from the page's d instead of
        /// letting it construct one itself.
        /// </summary>
        void CreateDSInstance(object sender, ObjectDataSourceEventArgs e)
        {
            e.ObjectInstance = new JobLogsDS(this.d);
        }


        protected override void OnPreRender(EventArgs e)
        {
            // Pager labels and buttons are refreshed for each visible grid that pages, in addition
            // to the calls made from the DataBound handlers.
            if (dgJobLogs.Visible && dgJobLogs.AllowPaging)
                ShowPagerMessages(dgJobLogs);
            if (dgJobLogsSummary.Visible && dgJobLogsSummary.AllowPaging)
                ShowPagerMessages(dgJobLogsSummary);
            if (dgJobLogsSummaryByPrinter.Visible && dgJobLogsSummaryByPrinter.AllowPaging)
                ShowPagerMessages(dgJobLogsSummaryByPrinter);
        }


        /// <summary>
        /// Sets paging for all three grids from cboPageSize, e.g. "20" gives pages of 20 rows and
        /// "0" turns paging off. Then it shows and binds only the grid of the selected view. Other
        /// grids keep their visibility, which is why btn_Apply_Click hides them first. DataBind
        /// runs the data source select and then the grid's DataBound handler.
        /// </summary>
        void ShowWebReport()
        {
            int psrs = int.Parse(cboPageSize.SelectedValue);
            if (psrs != 0)
            {
                dgJobLogs.AllowPaging = true;
                dgJobLogs.PageSize = psrs;
                dgJobLogsSummary.AllowPaging = true;
                dgJobLogsSummary.PageSize = psrs;
                dgJobLogsSummaryByPrinter.AllowPaging = true;
                dgJobLogsSummaryByPrinter.PageSize = psrs;
            }
            else
            {
                dgJobLogs.AllowPaging = false;
                dgJobLogsSummary.AllowPaging = false;
                dgJobLogsSummaryByPrinter.AllowPaging = false;
            }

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
        /// Writes the selected view as CSV straight into the response, with a file name stamped
        /// with the current time.
        /// </summary>
        void GenerateCSVReport()
        {
            Response.ContentType = "application/vnd.ms-excel";
            Response.AddHeader("Content-Disposition", "filename=B6300JobLogsReport_" + DateTime.Now.ToString("yyyyMMdd-hhmmss") + ".csv");

            int pid;
            // A non-numeric selection becomes 0 for printer and user, the value of the All Users
            // entry in the user list.
            if (!int.TryParse(cboPrinterList.SelectedValue, out pid))
                pid = 0;

            int uid;
            if (!int.TryParse(cboUsers.SelectedValue, out uid))
                uid = 0;


            JobLogsDS jlds = new JobLogsDS(d);
            DataTable dt = null;

            switch (cboReportViews.SelectedIndex)
            {
                case 0: //By User
                    dt = jlds.GetJobLogsSummaryByUser(pid, txtFromDate.Text, txtToDate.Text, uid, txtPerPage.Text, txtPerSheet.Text, iRS_ID);
                    break;

                case 1: //By Printer
                    dt = jlds.GetJobLogsSummaryByPrinter(pid, txtFromDate.Text, txtToDate.Text, uid, txtPerPage.Text, txtPerSheet.Text, iRS_ID);
                    break;

                case 2:
                    // Only the detail view takes txtMaxItems; the summaries take the same filters
                    // and cost rates without it.
                    dt = jlds.GetJobLogs(pid, txtFromDate.Text, txtToDate.Text, uid, txtMaxItems.Text, txtPerPage.Text, txtPerSheet.Text, iRS_ID);
                    break;
            }

            // The header line and each data line end with a trailing comma, since a comma follows
            // every value.
            foreach (DataColumn col in dt.Columns)
            {
                w(CsvEscape(col.ColumnName));
                w(",");
            }
            w("\r\n");

            foreach (DataRow dr in dt.Rows)
            {
                // Values are converted with ToString, so database nulls come out as empty fields.
                foreach (object ob in dr.ItemArray)
                    w(CsvEscape(ob.ToString()) + ",");
                w("\r\n");
            }

            // Ends the response so no page markup follows the CSV data.
            Response.End();
        }

        /// <summary>
        /// Quotes a value only when it holds a comma, quote, CR or LF, doubling inner quotes: a"b,c
        /// becomes "a""b,c". Other values, and null, are returned unchanged.
        /// </summary>
        private static string CsvEscape(string value)
        {
            if (value != null && value.IndexOfAny(new char[] { ',', '"', '\r', '\n' }) >= 0)
                return "\"" + value.Replace("\"", "\"\"") + "\"";
            return value;
        }

        /// <summary>
        /// Rebuilds the user list for the current iRS_ID and reselects iSelectedValue if it is not
        /// 0.
        /// </summary>
        private void FillUsersList(int iSelectedValue)
        {
            cboUsers.Items.Clear();
            using (PsvDatabase psvdb = EditionOption.Current.GetPsvDatabase())
            {
                DotSqlBuilder dotSql = null;
                // For -1 a left join keeps users with no matching site and adds the site name,
                // with no site filter.
                if (iRS_ID == -1)
                {
                    dotSql = psvdb.DotSql.Select.Fld(JobLogUser.TableName, "ID").CM.Fld(JobLogUser.TableName, "UserName").CM.Fld(RemoteSite.TableName, "Name")
                                    .From.Tbl(JobLogUser.TableName)
                                    .LeftJoin.Tbl(RemoteSite.TableName).On.Fld(JobLogUser.TableName, "RS_ID").EQ.Fld(RemoteSite.TableName, "RS_ID");
                }
                else
                {
                    // LP and RP wrap the site test in parentheses, giving (RS_ID = id) or, for 0,
                    // (RS_ID = id OR RS_ID IS NULL).
                    dotSql = psvdb.DotSql.Select.All.From.Tbl(JobLogUser.TableName)
                            .Where.LP.Fld(JobLogUser.RS_ID).EQ.Val(iRS_ID);
                    if (iRS_ID == 0)
                    {
                        dotSql = dotSql.Or.Fld(JobLogUser.RS_ID).Is.Null;
                    }
                    dotSql = dotSql.RP;
                }

                dotSql = dotSql.OrderBy.Fld("Username");

                dotSql.GetReader();

                // "0" is the All Users entry that the report methods pass on as uid 0.
                cboUsers.Items.Add(new ListItem(StringName(DDK._4649), "0")); //All Users
                while (psvdb.Read())
                {
                    string text = psvdb.ReadStrE("Username");
                    if (iRS_ID == -1)
                    {
                        string siteName = psvdb.ReadStrE("Name");
                        // Users whose site name is empty are labelled with the same string as the
                        // site list's "0" entry, e.g. "jdoe @ " plus that text.
                        text += " @ " + (string.IsNullOrEmpty(siteName) ? StringName(DDK._1881) : siteName);
                    }
                    cboUsers.Items.Add(new ListItem(text, psvdb.ReadInt0("ID").ToString()));
                }

                // If that ID is not in the rebuilt list, the SelectedValue setter throws, and
                // btn_Apply_Click reports the error through wError.
                if (iSelectedValue != 0)
                    cboUsers.SelectedValue = iSelectedValue.ToString();

                psvdb.CloseReader();
            }
        }

        /// <summary>
        /// Saves the collection flags and cost rates, tells the engine to reload them, then
        /// validates and saves the thread count. The settings before the thread check are already
        /// saved, and the success message already written, when an invalid count throws.
        /// </summary>
        protected void SaveButton_Click(object sender, EventArgs e)
        {
            try
            {
                bool oldEnable = PsvConfig.ReadBool(DDK._4641);
                bool newEnable = chkEnableJobLogs.Checked;
                // A checked flag is stored as its "True" text and an unchecked flag as an empty
                // string.
                PsvConfig.SaveBool(DDK._4641, newEnable ? newEnable.ToString() : string.Empty);

                bool old1145LogEnable = PsvConfig.ReadBool(DDK._4710);
                bool new1145LogEnable = Chk1145LogEnable.Checked;
                PsvConfig.SaveBool(DDK._4710, new1145LogEnable ? new1145LogEnable.ToString() : string.Empty);

                PsvConfig.Save(DDK._4645, txtPerPage.Text);
                PsvConfig.Save(DDK._4646, txtPerSheet.Text);

                ReloadConfigKeysInEngine(new string[] { ((int)DDK._4641).ToString(), ((int)DDK._4710).ToString(), ((int)DDK._4645).ToString(), ((int)DDK._4646).ToString() });
                FillPrinterList();
                FillUsersList(0);
                w("<b>" + StringName(DDK._3958) + "<b>");

                int iOldMaxThreads = PsvConfig.ReadInt((int)DDK._4659, 2);
                int iNewMaxThreads = 2;
                // Non-numeric text throws; counts above 10 are rejected. Either way the message is
                // written out by the catch below.
                if (!int.TryParse(txtMaxThreads.Text, out iNewMaxThreads))
                    throw new Exception("Please enter valid integer for " + StringName(DDK._4659));
                if (iNewMaxThreads > 10)
                    throw new Exception(StringName(DDK._4659) + " should not be more than 10.");

                PsvConfig.Save(DDK._4659, iNewMaxThreads.ToString());
                // The engine reloads the thread setting only when it changed, e.g. 2 to 4 but not
                // 4 to 4.
                if (iOldMaxThreads != iNewMaxThreads)
                {
                    ReloadConfigKeyInEngine(DDK._4659);
                }

                // The start command is sent only when a flag went from off to on; turning a flag
                // off, or leaving it on, sends nothing here.
                if (((newEnable != oldEnable && newEnable != false) || (new1145LogEnable != old1145LogEnable && new1145LogEnable != false)))
                {
                    Ipc2Engine(EngineCommand.IPC_CMD_START_JALOG_COLLECT, null);
                }
            }
            catch (Exception ex)
            {
                wError(ex);
            }
        }

        /// <summary>
        /// Adds one entry per printer group, walking the group tree recursively. The title is "
        /// Group: " plus the parent path plus the name, with "@ location" when set. A group with
        /// P_ID 0 adds nothing to the path. Under such a root, child A becomes " Group: A" and its
        /// child B " Group: A &gt; B". A repeated title overwrites the earlier entry.
        /// </summary>
        private void AddSubGroups(PSVPrinter p, SortedDictionary<string, int> dTitle2PID, string Path)
        {
            string groupPath = Path != null ? Path + " > " : null;


            string txt = " Group: " + groupPath + p.Name;
            if (!string.IsNullOrEmpty(p.Location))
                txt += " @ " + p.Location;
            dTitle2PID[txt] = p.P_ID;
            if (p.P_ID != 0)
                groupPath += p.Name;
            foreach (PSVPrinter sub in p.alSubGroups)
            {
                AddSubGroups(sub, dTitle2PID, groupPath);
            }
        }

        /// <summary>
        /// Builds the printer list from all groups plus the supported printers in
        /// d.GetPrinter(0).Printers, sorted by title through the SortedDictionary.
        /// </summary>
        private void FillPrinterList()
        {
            try
            {
                SortedDictionary<string, int> dTitle2PID = new SortedDictionary<string, int>();
                AddSubGroups(d.GetPrinter(0), dTitle2PID, null);
                foreach (PSVPrinter prn in d.GetPrinter(0).Printers.Values)
                {
                    if (DevJobLogUtility.IsModelSupported(prn.Model))
                    {
                        // Printers are titled "address - model", with "@ location" when set.
                        string txt = prn.Address + " - " + prn.Model;
                        if (!string.IsNullOrEmpty(prn.Location))
                            txt += " @ " + prn.Location;
                        dTitle2PID[txt] = prn.P_ID;
                    }
                }

                // The list is cleared only after every title was built, so a failure above leaves
                // the previous items in place.
                cboPrinterList.Items.Clear();
                foreach (KeyValuePair<string, int> kv in dTitle2PID)
                    cboPrinterList.Items.Add(new ListItem(kv.Key, kv.Value.ToString()));
            }
            catch (Exception ex)
            {
                // Errors are shown only in debug mode; otherwise the list is left as it was.
                if (bDebug)
                {
                    w(ex.Message);
                }
            }
        }


        private void InvalidateJobLogsDSCache()
        {
            this.Cache.Remove(JobLogsDS.CacheKeyDependency);
            this.Cache[JobLogsDS.CacheKeyDependency] = "Validated";
        }
        private void InvalidateSummaryDSCache()
        {
            this.Cache.Remove(JobLogsSummaryByUserDS.CacheKeyDependency);
            this.Cache[JobLogsSummaryByUserDS.CacheKeyDependency] = "Validated";
        }
        private void InvalidateSummaryByPrinterDSCache()
        {
            this.Cache.Remove(JobLogsSummaryByPrinterDS.CacheKeyDependency);
            this.Cache[JobLogsSummaryByPrinterDS.CacheKeyDependency] = "Validated";
        }

        /// <summary>
        /// Adds footer totals for the rows on the current page: integer cells 4 to 9 and the cost
        /// in cell 10. Text that does not parse counts as 0, so rows with "3" and "x" in cell 4
        /// total 3.
        /// </summary>
        protected void dgJobLogs_DataBound(object sender, EventArgs e)
        {
            ShowPagerMessages(dgJobLogs);
            if (dgJobLogs.Rows.Count > 0)
            {
                double iTotalCost = 0.0;
                int[] indicesToAdd = new int[] { 4, 5, 6, 7, 8, 9 };
                Dictionary<int, int> indicesAndTotals = new Dictionary<int, int>();
                foreach (int i in indicesToAdd)
                    indicesAndTotals[i] = 0;

                foreach (GridViewRow gvr in dgJobLogs.Rows)
                {
                    int iVal;
                    foreach (int i in indicesToAdd)
                    {
                        if (!int.TryParse(gvr.Cells[i].Text, out iVal))
                            iVal = 0;
                        indicesAndTotals[i] += iVal;
                    }

                    double dCost;
                    if (!double.TryParse(gvr.Cells[10].Text, out dCost))
                        dCost = 0.0;
                    iTotalCost += dCost;
                }

                GridViewRow footerRow = dgJobLogs.FooterRow;
                // Cell 1 spans three columns and two cells are removed. RemoveAt(3) runs after
                // RemoveAt(2) has shifted the cells, so it drops the cell first at index 4. After
                // that, footer cell i-2 sits under data column i, e.g. column 5 goes to cell 3 and
                // the cost column 10 to cell 8.
                footerRow.Cells[1].ColumnSpan = 3;
                footerRow.Cells.RemoveAt(2);
                footerRow.Cells.RemoveAt(3);
                footerRow.Cells[1].HorizontalAlign = HorizontalAlign.Center;
                footerRow.Cells[1].Text = "Total (on this page)";

                foreach (KeyValuePair<int, int> kv in indicesAndTotals)
                {
                    footerRow.Cells[kv.Key - 2].HorizontalAlign = HorizontalAlign.Center;
                    footerRow.Cells[kv.Key - 2].Text = kv.Value.ToString();
                }

                footerRow.Cells[8].HorizontalAlign = HorizontalAlign.Center;
                footerRow.Cells[8].Text = iTotalCost.ToString();
            }
        }

        /// <summary>
        /// Sets the "page N of M" text, with a 1-based page number, in the top and bottom pager
        /// rows. It hides First and Previous on the first page and Next and Last on the last. It
        /// does nothing when there are no rows or only one page, since the pager rows and their
        /// controls are then not used.
        /// </summary>
        void ShowPagerMessages(GridView dg)
        {
            if (dg.Rows.Count > 0) //avoid null exception
            {
                if (dg.PageCount > 1) //not need for single page data
                {
                    Label lblMsgTop = (Label)dg.TopPagerRow.Cells[0].FindControl("lblMessage");
                    Label lblMsgBottom = (Label)dg.BottomPagerRow.Cells[0].FindControl("lblMessage");

                    LinkButton btnFirstTop = (LinkButton)dg.TopPagerRow.Cells[0].FindControl("btnFirst");
                    LinkButton btnFirstBottom = (LinkButton)dg.BottomPagerRow.Cells[0].FindControl("btnFirst");

                    LinkButton btnBackTop = (LinkButton)dg.TopPagerRow.Cells[0].FindControl("btnPrev");
                    LinkButton btnBackBottom = (LinkButton)dg.BottomPagerRow.Cells[0].FindControl("btnPrev");

                    LinkButton btnNextTop = (LinkButton)dg.TopPagerRow.Cells[0].FindControl("btnNext");
                    LinkButton btnNextBottom = (LinkButton)dg.BottomPagerRow.Cells[0].FindControl("btnNext");

                    LinkButton btnLastTop = (LinkButton)dg.TopPagerRow.Cells[0].FindControl("btnLast");
                    LinkButton btnLastBottom = (LinkButton)dg.BottomPagerRow.Cells[0].FindControl("btnLast");

                    int pageNum = dg.PageIndex + 1;
                    string msg = StringName(DDK._1445) + " " + pageNum + " " + StringName(DDK._3658) + " " + dg.PageCount;
                    lblMsgTop.Text = msg;
                    lblMsgBottom.Text = msg;

                    if (dg.PageIndex == 0)
                    {
                        btnFirstBottom.Visible = false;
                        btnFirstTop.Visible = false;
                        btnBackBottom.Visible = false;
                        btnBackTop.Visible = false;
                    }

                    if (dg.PageIndex == dg.PageCount - 1)
                    {
                        btnNextBottom.Visible = false;
                        btnNextTop.Visible = false;
                        btnLastBottom.Visible = false;
                        btnLastTop.Visible = false;
                    }
                }
            }
        }



        /// <summary>
        /// Reports the engine's log collection status, first sending a start command when start is
        /// true. It writes a red notice and returns when neither collection flag is set.
        /// </summary>
        protected void TestEngineJALogCollect(bool start)
        {
            if (!PsvConfig.ReadBool(DDK._4641) && !PsvConfig.ReadBool(DDK._4710))
            {
                w("<p><font color=red>" + s("Collecting_Logs_Not_Enabled") + "</font><p>");
                return;
            }

            bool bHasError = false;
            try
            {
                // With start false no start message is sent, so the status query runs only if
                // IpcMessageResponse.Default passes the null and OK check below.
                IpcMessageResponse response = IpcMessageResponse.Default;
                if (start)
                {
                    response = IpcSender.SendMessage(IPCName.PSVEngine, EngineCommand.IPC_CMD_START_JALOG_COLLECT, null, null, TimeSpan.FromSeconds(30));
                }
                if (response != null && response.Status == IPCName.OK)
                {
                    wfbr("<p>Querying Job Logs collection status from the PrintSuperVision Engine...");
                    wfbr("Current Time: " + DateTime.Now);
                    response = IpcSender.SendMessage(IPCName.PSVEngine, EngineCommand.IPC_CMD_CHECK_JALOG_COLLECT_STATUS, null, null, TimeSpan.FromSeconds(30));
                    if (response != null && response.Status == IPCName.OK)
                    {
                        // The status reply holds the last start time, the next start time, a
                        // running flag and a free text line, in that order. A value that does not
                        // parse throws into the catch below.
                        DateTime lastCollect = DateTime.Parse(response.Message[0]);
                        DateTime nextCollect = DateTime.Parse(response.Message[1]);
                        bool bIsRunning = bool.Parse(response.Message[2]);
                        wfbr("<b>Status:</b> " + (bIsRunning ? "Running..." : "Waiting for next scheduled interval..."));
                        // DateTime.MinValue means no collection has started yet; for the next
                        // start the marker is MinValue plus 60 seconds.
                        wfbr("<b>Last Job Accounting log collection started:</b> " + (lastCollect != DateTime.MinValue ? lastCollect.ToString() : "N/A"));
                        wfbr("<b>Next Job Accounting data collection to start after:</b> " + (nextCollect != DateTime.MinValue.AddSeconds(60) ? nextCollect.ToString() : "N/A"));
                        wfbr(response.Message[3]);
                    }
                    else
                    {
                        wfbr(StringName(DDK._1149) + ":");
                        if (response != null && response.Message != null)
                            wError(response.Message[0]);
                        else
                            wError("Unexpected error occurred.");
                        bHasError = true;
                    }
                }
                else
                {
                    wfbr("Failed to start Job Accounting data collection:");
                    if (response != null)
                        wError(response.Message[0]);
                }
            }
            catch (Exception ex)
            {
                // Exceptions are shown to the user and also logged with their stack trace.
                wfbr(StringName(DDK._4527) + ":");
                wError(ex.Message);
                TraceUtil.LogError(ex);
                TraceUtil.LogMessage(ex.StackTrace);
                wfbr("<br>" + StringName(DDK._4528) + ".");
                bHasError = true;
            }

            if (!bHasError)
                wf("<br><br><b><span style='color:green;'>" + IPCName.OK + "</b>");
        }
        /// <summary>
        /// Shows the status without sending a start command.
        /// </summary>
        protected void btnStatus_Click(object sender, EventArgs e)
        {
            TestEngineJALogCollect(false);
        }

        /// <summary>
        /// Same per-page totals as the detail grid, but over integer cells 2 to 7 and cost cell 8.
        /// No footer cells are removed here, so each total goes into the cell with the same index.
        /// </summary>
        protected void dgJobLogsSummary_DataBound(object sender, EventArgs e)
        {
            ShowPagerMessages(dgJobLogsSummary);
            if (dgJobLogsSummary.Rows.Count > 0)
            {
                double iTotalCost = 0.0;
                int[] indicesToAdd = new int[] { 2, 3, 4, 5, 6, 7 };
                Dictionary<int, int> indicesAndTotals = new Dictionary<int, int>();
                foreach (int i in indicesToAdd)
                    indicesAndTotals[i] = 0;

                foreach (GridViewRow gvr in dgJobLogsSummary.Rows)
                {
                    int iVal;
                    foreach (int i in indicesToAdd)
                    {
                        if (!int.TryParse(gvr.Cells[i].Text, out iVal))
                            iVal = 0;
                        indicesAndTotals[i] += iVal;
                    }

                    double dCost;
                    if (!double.TryParse(gvr.Cells[8].Text, out dCost))
                        dCost = 0.0;
                    iTotalCost += dCost;
                }

                GridViewRow footerRow = dgJobLogsSummary.FooterRow;
                footerRow.Cells[1].HorizontalAlign = HorizontalAlign.Center;
                footerRow.Cells[1].Text = "Total (on this page)";

                foreach (KeyValuePair<int, int> kv in indicesAndTotals)
                {
                    footerRow.Cells[kv.Key].HorizontalAlign = HorizontalAlign.Center;
                    footerRow.Cells[kv.Key].Text = kv.Value.ToString();
                }

                footerRow.Cells[8].HorizontalAlign = HorizontalAlign.Center;
                footerRow.Cells[8].Text = iTotalCost.ToString();
            }
        }

        /// <summary>
        /// Runs after Page_Load, so iRS_ID already reflects the posted site. The current user ID is
        /// read before FillUsersList clears the list so it can be reselected. The cache reset
        /// forces fresh data for the new filters.
        /// </summary>
        protected void btn_Apply_Click(object sender, EventArgs e)
        {
            try
            {
                int iUID;
                if (!int.TryParse(cboUsers.SelectedValue, out iUID))
                    iUID = 0;

                FillUsersList(iUID);

                InvalidateCache();

                //re-hide all grids
                HideGrids();

                // With CSV the response ends inside GenerateCSVReport; with web output the grid
                // for the chosen view is bound.
                if (optCSV.Checked)
                    GenerateCSVReport();
                else if (optWeb.Checked)
                    ShowWebReport();
            }
            catch (Exception ex)
            {
                wError(ex);
            }
        }

        private void HideGrids()
        {
            dgJobLogs.Visible = false;
            dgJobLogsSummary.Visible = false;
            dgJobLogsSummaryByPrinter.Visible = false;
        }

        /// <summary>
        /// Fills the From and To boxes for the chosen range, with To as the start of the following
        /// period. "Previous Month" in January gives December of the previous year, because
        /// AddMonths(-1) moves the year back. "4" clears both boxes for manual entry.
        /// </summary>
        protected void cboTimeRange_SelectedIndexChanged(object sender, EventArgs e)
        {
            DateTime today = DateTime.Now;
            DateTime firstDayOfTheMonth = new DateTime(today.Year, DateTime.Now.Month, 1);
            switch (cboTimeRange.SelectedValue)
            {
                case "0": //"This Month"
                    txtFromDate.Text = firstDayOfTheMonth.ToShortDateString();
                    txtToDate.Text = firstDayOfTheMonth.AddMonths(1).ToShortDateString();
                    break;
                case "1": //"Previous Month"
                    txtFromDate.Text = firstDayOfTheMonth.AddMonths(-1).ToShortDateString();
                    txtToDate.Text = firstDayOfTheMonth.ToShortDateString();
                    break;
                case "2": //"This Year"
                    txtFromDate.Text = new DateTime(DateTime.Now.Year, 1, 1).ToShortDateString();
                    txtToDate.Text = new DateTime(DateTime.Now.Year + 1, 1, 1).ToShortDateString();
                    break;
                case "3": //"Previous Year"
                    txtFromDate.Text = new DateTime(DateTime.Now.Year - 1, 1, 1).ToShortDateString();
                    txtToDate.Text = new DateTime(DateTime.Now.Year, 1, 1).ToShortDateString();
                    break;
                case "4": //"Other"
                    txtFromDate.Text = string.Empty;
                    txtToDate.Text = string.Empty;
                    break;
            }
        }

        /// <summary>
        /// Same totals as the summary by user. The label cell 0 spans two columns and cell 1 is
        /// removed, so the total for column i goes into footer cell i-1 and the cost column 8 into
        /// cell 7.
        /// </summary>
        protected void dgJobLogsSummaryByPrinter_DataBound(object sender, EventArgs e)
        {
            ShowPagerMessages(dgJobLogsSummaryByPrinter);
            if (dgJobLogsSummaryByPrinter.Rows.Count > 0)
            {
                double iTotalCost = 0.0;
                int[] indicesToAdd = new int[] { 2, 3, 4, 5, 6, 7 };
                Dictionary<int, int> indicesAndTotals = new Dictionary<int, int>();
                foreach (int i in indicesToAdd)
                    indicesAndTotals[i] = 0;

                foreach (GridViewRow gvr in dgJobLogsSummaryByPrinter.Rows)
                {
                    int iVal;
                    foreach (int i in indicesToAdd)
                    {
                        if (!int.TryParse(gvr.Cells[i].Text, out iVal))
                            iVal = 0;
                        indicesAndTotals[i] += iVal;
                    }

                    double dCost;
                    if (!double.TryParse(gvr.Cells[8].Text, out dCost))
                        dCost = 0.0;
                    iTotalCost += dCost;
                }

                GridViewRow footerRow = dgJobLogsSummaryByPrinter.FooterRow;
                footerRow.Cells[0].HorizontalAlign = HorizontalAlign.Center;
                footerRow.Cells[0].Text = "Total (on this page)";
                footerRow.Cells[0].ColumnSpan = 2;
                footerRow.Cells.RemoveAt(1);

                foreach (KeyValuePair<int, int> kv in indicesAndTotals)
                {
                    footerRow.Cells[kv.Key - 1].HorizontalAlign = HorizontalAlign.Center;
                    footerRow.Cells[kv.Key - 1].Text = kv.Value.ToString();
                }

                footerRow.Cells[7].HorizontalAlign = HorizontalAlign.Center;
                footerRow.Cells[7].Text = iTotalCost.ToString();
            }
        }

        /// <summary>
        /// The max-items box applies only to the detail view. Grids are hidden so results of the
        /// previous view are not shown under the new selection.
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
        /// iRS_ID was already parsed from the new selection in ProcessRequest. With -1 the printer
        /// selector is hidden and the user list is rebuilt across all sites.
        /// </summary>
        protected void rs_id_SelectedIndexChanged(object sender, EventArgs e)
        {
            bool bVisible = iRS_ID == -1 ? false : true;
            lblPrinterDropDown.Visible = bVisible;
            cboPrinterList.Visible = bVisible;

            FillUsersList(0);
        }

        protected void dgJobLogsSummary_PreRender(object sender, EventArgs e)
        {
            // Column 0 is shown only when iRS_ID is -1.
            if (iRS_ID != -1)
            {
                dgJobLogsSummary.Columns[0].Visible = false;
            }
            else
                dgJobLogsSummary.Columns[0].Visible = true;
        }

        protected void dgJobLogs_PreRender(object sender, EventArgs e)
        {
            // Column 0 is shown only when iRS_ID is -1, as in the summary grid.
            if (iRS_ID != -1)
            {
                dgJobLogs.Columns[0].Visible = false;
            }
            else
                dgJobLogs.Columns[0].Visible = true;
        }

        protected override void OnPreRenderComplete(EventArgs e)
        {
            base.OnPreRenderComplete(e);
            // The note is shown only when at least one grid is visible, i.e. after a web report
            // was bound.
            if (dgJobLogs.Visible || dgJobLogsSummary.Visible || dgJobLogsSummaryByPrinter.Visible)
            {
                lblMsg.Text = s("Job_Logs_CX_1145_Estimate_Msg");
            }
        }
    }

}
