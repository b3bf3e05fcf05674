/*
 * Shows a filterable, optionally paged log of print-file deliveries. On the first request
 * Page_Load fills the printer and file drop-downs and the localized labels. On every request it
 * turns the date text boxes into m_dtFromTime and m_dtToTime, and OnPreRender compares these to
 * choose a status message. FillFileList also writes back missing file sizes, measured from files
 * on disk, to the database. DPrintLogDS.GetPrintLog joins file rows to log rows inside a time
 * window with optional file, printer, status and deleted-file filters, then adds printer address,
 * model, status name and send duration to each row.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Linq;
using OBTAVEL.Common;
using OBTAVEL.Common.Database;
using OBTAVEL.Common.Database.Tables;
using static OBTAVEL.Common.Engine;
using System.Collections.Generic;
using System.IO;
using PSVCore;
using PSVCore.Apps;
using DAMK = OBTAVEL.Common.Database.DataAccessMappingKeys.DataAccessMappingKey<OBTAVEL.Common.Database.DataAccessMappingKeys.DPF>;

namespace OBTAVEL.Web
{
    public partial class DPrintLog : PageBase
    {
        /// <summary>
        /// Start of the time window, rebuilt from the text box on every request and by the event
        /// handlers; OnPreRender reads it, together with m_dtToTime, to detect a start that lies
        /// after the end.
        /// </summary>
        DateTime m_dtFromTime = DateTime.MinValue;
        DateTime m_dtToTime = DateTime.MinValue;

        /// <summary>
        /// Looks up a localized text in the "PSV" string group for the configured language; used
        /// for labels that have no DDK key.
        /// </summary>
        protected string s(string sId)
        {
            return Strings.String("PSV",sId, PsvConfig.GetLanguageId());
        }

        protected void Page_Load(object sender, EventArgs e)
        {
            PrintCalendarJS();
            ShowPageHeader(3761);
            // The lists and label texts are filled only on the first request; on postbacks view
            // state keeps them, and adding the items again would duplicate every entry.
            if (!IsPostBack)
            {
                FillPrinterList();
                FillFileList();
                chkSuccess.Text = StringName(DDK.Success);
                chkFailure.Text = StringName(DDK.Failure);
                chkDisplayDeletedFileLogs.Text = s("Display_logs_deleted_files");
                lblDate.Text = StringName(DDK.Time_range);
                lblPageSize.Text = StringName(DDK.No_of_logs_per_page) + ":";
                // A value of "0" means all items: cboPageSize_SelectedIndexChanged turns paging
                // off for it instead of using it as a size.
                cboPageSize.Items.Add(new ListItem("10", "10"));
                cboPageSize.Items.Add(new ListItem("20", "20"));
                cboPageSize.Items.Add(new ListItem(StringName(DDK.All_Items), "0"));
                lblPrinter.Text = StringName(DDK.Printer); 
                lblFileNemes.Text = StringName(DDK.File_names); 
                lblFromDate.Text = StringName(DDK.From); 
                lblToDate.Text = StringName(DDK.To); 
                lblStatus.Text = StringName(DDK.Status); 
                // Resets the data source's cache dependency, so the grid queries fresh data on
                // first display instead of reusing cached results.
                InvalidateDataSource();
            }


            // If the text is empty or cannot be parsed, TryParse sets m_dtFromTime to
            // DateTime.MinValue before it is handed to AlertEventLogDS.GetFromDate.
            DateTime.TryParse(txtFromDate.Text, out m_dtFromTime);
            m_dtFromTime = AlertEventLogDS.GetFromDate(m_dtFromTime);

            DateTime.TryParse(txtToDate.Text, out m_dtToTime);
            m_dtToTime = AlertEventLogDS.GetToDate(m_dtToTime);

            // Writes the normalized values back so the boxes show the range in use; only the date
            // part is displayed.
            txtFromDate.Text = m_dtFromTime.ToShortDateString();
            txtToDate.Text = m_dtToTime.ToShortDateString();

            // The "0" (all items) entry leaves PageSize unchanged; whether paging is on is decided
            // separately in cboPageSize_SelectedIndexChanged.
            if (int.Parse(cboPageSize.SelectedValue) != 0)
                dgDPrintFileLog.PageSize = int.Parse(cboPageSize.SelectedValue);
        }

        /// <summary>
        /// The ObjectDataSource cache depends on the entry under CacheKeyDependency, so removing it
        /// expires cached results; re-adding it lets new results be cached again. Only the key's
        /// presence matters, not the text stored.
        /// </summary>
        private void InvalidateDataSource()
        {
            Cache.Remove(dsDPrintFileLog.CacheKeyDependency);
            Cache[dsDPrintFileLog.CacheKeyDependency] = "Validated";
        }

        /// <summary>
        /// Entry "0" stands for all files, which GetPrintLog treats as no file filter; the other
        /// entries carry the file ID as their value.
        /// </summary>
        private void FillFileList()
        {
            cboFileList.Items.Add(new ListItem(StringName(DDK.All_Files), "0"));

            // Sizes found for rows whose stored size is null, keyed by file ID. They are written
            // only after the reader is closed, through the same db object.
            Dictionary<int, double> dictFileSizes = new Dictionary<int, double>();

            using (PSVDB db = new PSVDB())
            {
                DbDataReader reader = db.db.DotSql.Select
                    .Distinct.Fld(DPrintFile.dfName)
                    .CM.Fld(DPrintFile.dfID)
                    .CM.Fld(DPrintFile.dfSize)
                    .From.Tbl(DAMK.DPrintFile.en)
                    .GetReader();

                while (reader.Read())
                {
                    int iFileID = db.db.ReadInt0(DPrintFile.dfID);
                    string sFileID = iFileID.ToString();
                    string text = db.db.ReadStr(DPrintFile.dfName, String.Empty);

                    // collect info that we will need to update below
                    object size = db.db.ReadObjN(DPrintFile.dfSize);
                    if (size == null)
                    {
                        // The name holds a path, so the size is taken from the file on disk. An
                        // empty name or a missing file stores 0, and because the stored size is
                        // then no longer null, that file is not measured again on later loads.
                        FileInfo fi = String.IsNullOrEmpty(text) ? null : new FileInfo(text);
                        double dFileSize = (fi != null && fi.Exists) ? fi.Length : 0;
                        dictFileSizes[iFileID] = dFileSize;
                    }
                    if (!String.IsNullOrEmpty(text))
                    {
                        // Keeps the text after the last backslash, e.g. "spool\a.prn" becomes
                        // "a.prn"; with no backslash LastIndexOf gives -1, so the whole name is
                        // kept.
                        text = text.Substring(text.LastIndexOf('\\') + 1);
                        cboFileList.Items.Add(new ListItem(text, sFileID));
                    }
                }
                reader.Close();

                // update the info we found above
                foreach (KeyValuePair<int, double> kv in dictFileSizes)
                {
                    // One UPDATE per collected file ID, setting the measured size.
                    db.db.DotSql
                        .Update.Tbl(DPrintFile.ntName)
                        .Set.Fld(DPrintFile.dfSize).EQ.Val(kv.Value)
                        .Where.Fld(DPrintFile.dfID).EQ.Val(kv.Key)
                        .Exec();
                }
            }
        }

        private void FillPrinterList()
        {
            try
            {
                List<PrinterDropDown> printerList = GetPrinterList(0, true, true, true, 0, false, false, 0);
                foreach (PrinterDropDown printer in printerList)
                {
                    string text = String.Empty;
                    // The item value is the key up to its first comma, e.g. "12,x" gives "12"; a
                    // key without a comma is used whole.
                    if (printer.m_strKey.Contains(","))
                    {
                        text = printer.m_strKey.Split(new char[] { ',' })[0];
                    }
                    else
                    {
                        text = printer.m_strKey;
                    }
                    cboPrinterList.Items.Add(new ListItem(printer.m_strValue, text));
                }
            }
            catch
            {
                // Any exception ends the fill quietly; items added before the failure stay in the
                // list.
                return;
            }
        }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            // Runs after the postback handlers, so the dates reflect the latest text. An inverted
            // range takes priority over the no-records message.
            if (m_dtFromTime > m_dtToTime)
            {
                lblStatusMsg.Text = "<b>" + StringName(DDK.Date_range_is_not_correct) + "!</b>";
                return;
            }
            // Counts the rows bound to the grid's current page.
            if (dgDPrintFileLog.Rows.Count == 0)
            {
                lblStatusMsg.Text = "<b>" + StringName(DDK.No_records_found) + "!</b>";
                return;
            }
        }

        protected void txtFromDate_TextChanged(object sender, EventArgs e)
        {
            // Re-derives the start from the current text, with the same steps as Page_Load.
            DateTime.TryParse(txtFromDate.Text, out m_dtFromTime);
            m_dtFromTime = AlertEventLogDS.GetFromDate(m_dtFromTime);
        }

        protected void txtToDate_TextChanged(object sender, EventArgs e)
        {
            DateTime.TryParse(txtToDate.Text, out m_dtToTime);
            m_dtToTime = AlertEventLogDS.GetToDate(m_dtToTime);
        }

        protected void btn_Apply_Click(object sender, EventArgs e)
        {
            // Re-reads both boxes so the window matches what was submitted with Apply.
            DateTime.TryParse(txtFromDate.Text, out m_dtFromTime);
            m_dtFromTime = AlertEventLogDS.GetFromDate(m_dtFromTime);

            DateTime.TryParse(txtToDate.Text, out m_dtToTime);
            m_dtToTime = AlertEventLogDS.GetToDate(m_dtToTime);
        }

        protected void cboPageSize_SelectedIndexChanged(object sender, EventArgs e)
        {
            int iPageSize = 0;
            // A failed parse leaves 0, which is treated like the all-items entry and turns paging
            // off.
            int.TryParse(cboPageSize.SelectedValue, out iPageSize);
            if (iPageSize == 0)
            {
                dgDPrintFileLog.AllowPaging = false;
                return;
            }
            dgDPrintFileLog.AllowPaging = true;
            dgDPrintFileLog.PageSize = iPageSize;
        }
    }

    class DPrintLogDS
    {
        public static DateTime GetFromDate(DateTime dtFrom)
        {
            // Default start, used only when dtFrom is DateTime.MinValue, i.e. when no date could
            // be parsed.
            DateTime dtLastQuarterStart = DateTime.Parse(Engine.GetDateS(-30));  //last month -30 days
            if (dtFrom != DateTime.MinValue) dtLastQuarterStart = dtFrom;
            return dtLastQuarterStart;
        }

        public static DateTime GetToDate(DateTime dtTo)
        {
            DateTime dtLastQuarterEnd = DateTime.Parse(Engine.GetDateS()); //today
            if (dtTo != DateTime.MinValue) dtLastQuarterEnd = dtTo;
            // Adds 1439 minutes, so a date at midnight ends at 23:59 of the same day and the whole
            // day is included. The minutes are also added to a supplied dtTo, so any time part it
            // carries moves forward as well.
            dtLastQuarterEnd = dtLastQuarterEnd.AddMinutes((24 * 60) - 1);
            return dtLastQuarterEnd;
        }

        public DataSet GetPrintLog(int iFileID, int iPID, string strFromTime, string strToTime, bool bSuccess, bool bFailure, bool bShowLogsForDeletedFiles)
        {
            // An iFileID or iPID of 0 means no filter. bSuccess selects status 1, bFailure
            // statuses 2 and 3, and with neither set no status filter is applied. The time window
            // is inclusive at both ends.
            DateTime dtFromTime = Engine.DateTimeParse(strFromTime);
            DateTime dtToTime = Engine.DateTimeParse(strToTime);
            dtFromTime = GetFromDate(dtFromTime);
            dtToTime = GetToDate(dtToTime);

            DataSet ds = new DataSet();

            using (PSVDB db = new PSVDB())
            {
                // The WHERE clause tests DPrintLog.Sent, and a file without log rows has NULL
                // there, which fails both comparisons; such files therefore drop out despite the
                // left join.
                DotSqlBuilder dotSql = db.db.DotSql.Select
                    .Fld(DPrintFile.dfName)
                    .CM.Fld(DPrintFile.dfPID)
                    .CM.Fld(DPrintFile.dfSendStarted)
                    .CM.Fld(DPrintFile.dfSent)
                    .CM.Fld(DAMK.DPrintLog.en, DAMK.DPrintLog.Status)
                    .CM.Fld(DAMK.DPrintLog.Message)
                    .CM.Fld(DAMK.DPrintFile.en, DPrintFile.dfSize)
                    .CM.Fld(DPrintFile.dfProtocol)
                    .CM.Fld(DPrintFile.dfBytesSent)
                    .From.Tbl(DAMK.DPrintFile.en)
                    .LeftJoin.Tbl(DAMK.DPrintLog.en)
                    .On.Fld(DAMK.DPrintFile.en, DAMK.DPrintFile.ID).EQ.Fld(DAMK.DPrintLog.en, DAMK.DPrintLog.FileID)
                    .Where.LP.Fld(DAMK.DPrintLog.Sent).GE.Val(dtFromTime).And.Fld(DAMK.DPrintLog.Sent).LE.Val(dtToTime).RP;

                if (iFileID != 0) dotSql = dotSql.And.Fld(DAMK.DPrintFile.en, DAMK.DPrintFile.ID).EQ.Val(iFileID);
                if (iPID != 0) dotSql = dotSql.And.Fld(DPrintFile.dfPID).EQ.Val(iPID);
                if (!bShowLogsForDeletedFiles)
                {
                    // Keeps only files whose status is NULL or 0.
                    dotSql = dotSql.And.LP.Fld(DAMK.DPrintFile.en, DPrintFile.dfStatus).Is.Null.Or.Fld(DAMK.DPrintFile.en, DPrintFile.dfStatus).EQ.Val(0).RP;
                }

                // fill string with values
                List<int> statuses = new List<int>();

                if (bSuccess) statuses.Add(1);
                if (bFailure)
                {
                    statuses.Add(2);
                    statuses.Add(3);
                }

                // Builds the IN list from the integers above, e.g. both boxes checked gives
                // "1,2,3"; only these code-supplied values reach AddSql.
                if (statuses.Count > 0)
                {
                    string strSql = string.Empty;
                    bool bFirstRound = true;
                    foreach (int i in statuses)
                    {
                        if (bFirstRound)
                        {
                            bFirstRound = false;
                        }
                        else
                        {
                            strSql += ",";
                        }
                        strSql += i;
                    }
                    dotSql = dotSql.And.Fld(DAMK.DPrintLog.en, DAMK.DPrintLog.Status).In.LP.AddSql(strSql).RP;
                }

                // Newest log entries come first.
                dotSql = dotSql.OrderBy.Fld(DAMK.DPrintLog.Sent).Desc;
                dotSql.Fill(ds);

                // Extra columns that the loop below fills for display.
                ds.Tables[0].Columns.Add("Model");
                ds.Tables[0].Columns.Add("IP Address");
                ds.Tables[0].Columns.Add("Status Message");
                ds.Tables[0].Columns.Add("Timespan");

                // Walks backwards so that Rows.Remove does not shift rows that are still to be
                // visited.
                for (int i = ds.Tables[0].Rows.Count - 1; i >= 0; i--)
                {
                    DataRow rw = ds.Tables[0].Rows[i];

                    int iPrinterID = (int)rw[DPrintFile.dfPID];
                    // Looks up the printer for each row. If no printer row is found, the log row
                    // is kept without model, address or status text.
                    if (!db.db.DotSql
                        .Select.Fld(Printer.dfAddress).CM.Fld(Printer.dfModel)
                        .From.Tbl(DAMK.Printer.en)
                        .Where.Fld(Printer.dfPID).EQ.Val(iPrinterID).Read())
                    {
                        continue;
                    }

                    // A printer row with an empty address removes the log row entirely.
                    string strPrinterAddress = db.db.ReadStr(Printer.dfAddress, String.Empty);
                    if (String.IsNullOrEmpty(strPrinterAddress))
                    {
                        //delete printers that do not exist
                        ds.Tables[0].Rows.Remove(rw);
                        continue;
                    }

                    // Shows only the file name, using the same last-backslash trimming as
                    // FillFileList.
                    string name = rw[DPrintFile.dfName].ToString();
                    name = name.Substring(name.LastIndexOf('\\') + 1);
                    rw[DPrintFile.dfName] = name;

                    rw["IP Address"] = strPrinterAddress;
                    rw["Model"] = db.db.ReadStr(Printer.dfModel, String.Empty);

                    // Turns the numeric status into its DPrintStatus enum member name for display.
                    int status = (int)rw[DPrintFile.dfStatus];
                    DPrintFile.DPrintStatus eStatus = (DPrintFile.DPrintStatus)status;
                    rw["Status Message"] = Enum.GetName(typeof(DPrintFile.DPrintStatus), eStatus);

                    object oSendStarted = rw[DPrintFile.dfSendStarted];
                    object oSent = rw[DPrintFile.dfSent];
                    // Duration is shown only when both times exist; days are dropped, e.g. 90
                    // seconds gives "00:01:30", and 1 day 2 hours gives "02:00:00".
                    if (!(oSendStarted is DBNull) && !(oSent is DBNull))
                    {
                        TimeSpan ts = ((DateTime)oSent).Subtract((DateTime)oSendStarted);
                        rw["TimeSpan"] = String.Format("{0:D2}:{1:D2}:{2:D2}", ts.Hours, ts.Minutes, ts.Seconds);
                    }
                }
            }
            return ds;
        }
    }
}
