/*
 * Builds a job log report page over the PjlJobLog table. It draws a filter form with site,
 * printer, user, date range, checkboxes and output format, and on a Show post it lists matching
 * log rows, sums pages per user and printer, or both. The filter fields are instance state shared
 * by all methods, so ReadRequest must fill them before ShowForm echoes them and ProcessJobLogs
 * queries through PrepareSql. Rows go out through ShowLogItem, and sums collect in DictPageCounts
 * for ShowSums. Excel format sends the same HTML tables with an Excel content type and no form. A
 * separate button deletes duplicate log rows.
 */
using System;
using System.Collections.Generic;
using System.Web;

using PSVCore;
using OBTAVEL.Common;
using OBTAVEL.Common.Accounting;
using DbData = OBTAVEL.Common.Accounting.JobLogUsage.DbData;

namespace OBTAVEL.Web
{
    public class JobLogs : PageBase4
    {
        /// <summary>
        /// Form name shared by the form tag, the calendar inputs and the site dropdown, so they all
        /// address the same HTML form.
        /// </summary>
        private String strFromName = "JobLogForm";

        /// <summary>
        /// Starts true so the Sums box is checked on a first visit; once a Show post is read,
        /// ReadRequest sets it from the posted checkbox.
        /// </summary>
        private bool includeSums = true;
        /// <summary>
        /// Both bounds hold a date only, with no time; null leaves that side of the range open.
        /// </summary>
        private DateTime? dateStart = null;
        private DateTime? dateEnd = null;
        /// <summary>
        /// Column used for date filtering, ordering and day splitting. PrepareSql adds StartTime as
        /// a second sort key only while this differs from StartTime.
        /// </summary>
        private String dateField = "DateTime";
        /// <summary>
        /// Web output cuts longer job names to this many characters and keeps the full text in a
        /// tooltip.
        /// </summary>
        private int iMaxJobNameLen = 30;

        /// <summary>
        /// Date of the previous log row written, so SplitLogTable can start a new table when the
        /// day changes.
        /// </summary>
        private DateTime? prevStartTime = null;

        /// <summary>
        /// Site used by the dropdowns and by the query; ReadRequest may derive it from the selected
        /// printer or user.
        /// </summary>
        private int iRS_ID;
        private int iSelectedPID;
        private int iSelectedUserID;
        /// <summary>
        /// True when the posted site differs from the one the form was last rendered with. Then the
        /// printer and user choices are dropped, and PrepareSql filters by site instead.
        /// </summary>
        private bool bSelectedSiteChanged;

        /// <summary>
        /// Reads a query value as a date only, so the from and to bounds compare whole days. Empty
        /// text gives null. Unparsable text writes an error and also gives null, which leaves that
        /// side of the range open.
        /// </summary>
        private DateTime? ReadDateN(String name)
        {
            String s = q(name);
            if (String.IsNullOrEmpty(s)) return null;

            DateTime dt;
            if (DateTime.TryParse(s, out dt))
            {
                return dt.Date;
            }
            else
            {
                wError(SN(1485) + ": " + s);
                return null;
            }
        }

        /// <summary>
        /// Loads filter state from the request. The hidden RemoteSite field carries the site the
        /// form showed, and rs_id is the one posted now. If they differ, PID and UserID reset to 0,
        /// the All option. Example: the form was rendered with site 2, the user picks 5, so the
        /// site counts as changed and both filters are cleared. A missing RemoteSite field counts
        /// as no change.
        /// </summary>
        void ReadRequest()
        {
            dateStart = ReadDateN("dateStart");
            dateEnd = ReadDateN("dateEnd");

            includeLogs = bq("includeLogs");
            includeSums = bq("includeSums");
            includeColorMono = bq("includeColorMono");

            int iSelectedRS_ID = WebSelectRemoteSite.GetRS_ID(Request, "rs_id");
            int iNewRS_ID = 0;
            if (!String.IsNullOrEmpty(q("RemoteSite")))
            {
                // A failed parse leaves 0, which counts as a change unless the selected site is
                // also 0.
                int.TryParse(q("RemoteSite"), out iNewRS_ID);
            }
            else
            {
                iNewRS_ID = iSelectedRS_ID;
            }
            bSelectedSiteChanged = (iNewRS_ID != iSelectedRS_ID);
            if (!bSelectedSiteChanged)
            {
                String sPID = q("PID");
                String sUserID = q("UserID");
                // Missing or unparsable ids become 0, the All value.
                Int32.TryParse(sPID, out iSelectedPID);
                Int32.TryParse(sUserID, out iSelectedUserID);
            }
            else
            {
                iSelectedPID = 0;
                iSelectedUserID = 0;
            }

            // With no site chosen but a specific printer or user, the site is taken from that
            // printer's or user's row. A null or 0 there keeps site 0. The user lookup runs only
            // when the printer lookup left the site at 0.
            iRS_ID = iSelectedRS_ID;
            if ((iSelectedPID != 0) && (iRS_ID == 0))
            {
                using (PsvDatabase pdb = EditionOption.Current.GetPsvDatabase())
                {
                    if (pdb.DotSql.Select.Fld("RS_ID").From.Tbl("Printer").Where.Fld("P_ID").EQ.Val(iSelectedPID).Read())
                    {
                        int? nRS_ID = pdb.ReadIntN("RS_ID");
                        if (nRS_ID != null)
                        {
                            if (nRS_ID.Value != 0)
                            {
                                iRS_ID = nRS_ID.Value;
                            }
                        }
                    }
                }
            }

            if ((iSelectedUserID != 0) && (iRS_ID == 0))
            {
                using (PsvDatabase pdb = EditionOption.Current.GetPsvDatabase())
                {
                    if (pdb.DotSql.Select.Fld("RS_ID").From.Tbl("DirUser").Where.Fld("ID").EQ.Val(iSelectedUserID).Read())
                    {
                        int? nRS_ID = pdb.ReadIntN("RS_ID");
                        if (nRS_ID != null)
                        {
                            if (nRS_ID.Value != 0)
                            {
                                iRS_ID = nRS_ID.Value;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Identity fields of one log row, used by DeleteDuplicates to compare neighbouring rows.
        /// </summary>
        class LogInfo
        {
            public int P_ID;
            public int LogId;
            public DateTime StartTime;
            public String UserId;
            public String JobName;
        }

        /// <summary>
        /// Lists every PjlJobLog row and deletes duplicates. Sorting by P_ID, LOGID and StartTime
        /// places rows with the same printer and log id together. A row counts as a duplicate when
        /// P_ID, LogId, UserId and JobName match the last kept row; StartTime is not compared.
        /// li_last moves only on a non-duplicate, so in a run of three matching rows the first is
        /// kept and two are listed.
        /// </summary>
        void DeleteDuplicates()
        {
            wTag("h3", "DeleteDuplicates");

            using (PsvDatabase pdb = EditionOption.NewPsvDatabase())
            {
                pdb.DotSql.Select.All.From.Tbl("PjlJobLog").OrderBy.Fld("P_ID").CM.Fld("LOGID").CM.Fld("StartTime").GetReader();
                LogInfo li_last = null;
                int iDupsFound = 0;
                int iTotal = 0;
                List<LogInfo> liDups = new List<LogInfo>();
                while (pdb.Read())
                {
                    LogInfo liThis = new LogInfo()
                    {
                        P_ID = pdb.ReadInt0("P_ID"),
                        LogId = pdb.ReadInt0("LOGID"),
                        StartTime = pdb.ReadDt("StartTime"),
                        UserId = pdb.ReadStrN("UserId"),
                        JobName = pdb.ReadStrN("JobName")
                    };

                    iTotal++;
                    // Each row is echoed as a list item, with user and job text HTML-encoded.
                    w("<li>" + liThis.P_ID + " : " + liThis.LogId + " : " + liThis.StartTime + " : " + HttpUtility.HtmlEncode(liThis.UserId) + " : " + HttpUtility.HtmlEncode(liThis.JobName));
                    if ((li_last != null) && (li_last.P_ID == liThis.P_ID) && (li_last.LogId == liThis.LogId) && (li_last.UserId == liThis.UserId) && (li_last.JobName == liThis.JobName))
                    {
                        w(" *** Duplicate! *** ");
                        iDupsFound++;
                        liDups.Add(liThis);
                    }
                    else
                    {
                        li_last = liThis;
                    }
                }

                w("<p>Total: " + iTotal + " Duplicates: " + iDupsFound);
                // Each delete matches P_ID, LOGID and the duplicate's StartTime, and the row count
                // it returns is printed.
                foreach (LogInfo li in liDups)
                {
                    int iDeleted = pdb.DotSql.Delete.Tbl("PjlJobLog")
                        .Where.Fld("P_ID").EQ.Val(li.P_ID)
                        .And.Fld("LOGID").EQ.Val(li.LogId)
                        .And.Fld("StartTime").EQ.Val(li.StartTime)
                        .Exec();

                    w("<br># " + li.P_ID + " : " + li.LogId + " : " + li.StartTime + " Deleted: " + iDeleted);
                }
            }
        }

        /// <summary>
        /// Renders the filter form from the state that ReadRequest set, so on a first visit every
        /// control shows its default. When that button was posted, DeleteDuplicates output appears
        /// above the form.
        /// </summary>
        void ShowForm()
        {
            if (bq("cmdDeleteDuplicates"))
            {
                DeleteDuplicates();
            }

            PrintCalendarJS();
            w("<form action='Joblogs.aspx' name='" + strFromName + "' method='POST'>");

            w("<table border='0' cellpadding='5' cellspacing='2'>");

            using (PsvDatabase pdb = EditionOption.Current.GetPsvDatabase())
            {
                w(WebSelectRemoteSite.ShowRemoteSiteList(iRS_ID, pdb, "rs_id", strFromName, StringName(DDK.Name_Remote_Site_List), StringName(DDK.Refreshing_dropdown), "", "left"));
            }
            w("<tr class='opscolor'>");
            w("<td>");
            w(StringName(DDK.Print_Device) + ":" + nb);
            w("<td>");
            ShowSelectPrinter();
            w("</tr>");

            // The user filter row appears only from version 3.8 on, matching the DirUserID column
            // checks in the log table.
            if (PsvConfig.PsvVersion >= "3.8")
            {
                w("<tr class='opscolor'>");
                w("<td>");
                w(StringName(DDK.Name_User) + ":" + nb);

                w("<td>");
                ShowSelectUser();
                w("</tr>");
            }

            ShowFormRow(SN(4820), DateFromTo());
            ShowFormRow(SN(DDK.Checks), HtmlChecks());

            ShowFormRow(SN(DDK.Output_Format), SelectFormat());

            ShowFormRow("", HtmlImputSubmit("cmdShow", SN(DDK.Generate_Report)) + "&nbsp;&nbsp;&nbsp;" + HtmlImputSubmit("cmdDeleteDuplicates", "Delete Duplicates"));

            w("</table>");

            // Records the site this form was rendered with, so the next post's ReadRequest can
            // tell whether the dropdown changed.
            w("<input type='hidden' name='RemoteSite' value='" + iRS_ID + "'>");

            w("</form>");

            wf("<p>");
        }

        /// <summary>
        /// Writes one two-cell form row; an empty name gives an empty label cell with no colon.
        /// </summary>
        void ShowFormRow(String name, String value)
        {
            w("<tr class='opscolor'>");
            wtd(String.IsNullOrEmpty(name) ? "" : name + ":");
            wtd(value);
            w("</tr>\n");
        }

        String DateFromTo()
        {
            return HtmlInputDate(SN(DDK.From), "dateStart", dateStart) + HtmlInputDate(SN(DDK.To), "dateEnd", dateEnd);
        }

        String HtmlInputDate(String title, String name, DateTime? dtn)
        {
            return nb + title + ":" + HtmlInputCalendar(name, DateTimeFormat(dtn), strFromName);
        }

        /// <summary>
        /// Null stays null, so the calendar input starts empty.
        /// </summary>
        String DateTimeFormat(DateTime? dtn)
        {
            return dtn == null ? null : dtn.Value.ToShortDateString();
        }

        String HtmlChecks()
        {
            // The Debug box is shown only while debug is already on, and shown checked, so the
            // next post can keep or clear it.
            return HtmlInputCheckbox("includeLogs", includeLogs, "Logs") + HtmlInputCheckbox("includeSums", includeSums, "Sums") + HtmlInputCheckbox("includeColorMono", includeColorMono, "Color/Mono") + (bDebug ? HtmlInputCheckbox("debug", bDebug, "Debug") : "");
        }

        /// <summary>
        /// Browsers post nothing for an unchecked box, so its name is absent from the next request.
        /// </summary>
        String HtmlInputCheckbox(String name, bool isChecked, String title)
        {
            return nb + "<input type=checkbox name=" + name + (isChecked ? " checked" : "") + ">" + title;
        }

        /// <summary>
        /// Set by the cmdShow submit button; only then are the filters read and the report
        /// produced.
        /// </summary>
        bool cmdShow;

        bool includeColorMono;
        bool includeLogs;
        /// <summary>
        /// Output format, "web" or "excel"; Page_Load defaults it to "web".
        /// </summary>
        String format;
        bool showFax;

        /// <summary>
        /// Keeps the posted format selected.
        /// </summary>
        String SelectFormat()
        {
            return "<select name=format>" +
            "<option value=web" + (format == "web" ? " selected" : "") + ">" + SN(DDK.Web) + "</option>" +
            "<option value=excel" + (format == "excel" ? " selected" : "") + ">" + SN(DDK.Excel) + "</option>" + 
            "</select>";
        }

        /// <summary>
        /// Lists the printers that have log rows. The left join keeps log printer ids that have no
        /// Printer row; their Printer columns are null. The site test is wrapped in LP/RP
        /// parentheses, so the extra Or for site 0 stays inside the site test. That Or admits
        /// printers with a null RS_ID, unmatched ones included.
        /// </summary>
        void ShowSelectPrinter()
        {
            w("<select name='PID'>");
            w("<option value='0'>" + SN(DDK.All) + "</option>");

            using (PsvDatabase pdb = EditionOption.Current.GetPsvDatabase())
            {
                DotSqlBuilder ds = pdb.DotSql.Select
                    .Distinct.Fld("PjlJobLog","P_ID").CM.Fld("Printer","Address").CM.Fld("Printer","Model").From
                    .Tbl("PjlJobLog").LeftJoin.Tbl("Printer").On.Fld("PjlJobLog", "P_ID").EQ.Fld("Printer", "P_ID").Where
                    .LP.Fld("Printer", "RS_ID").EQ.Val(iRS_ID);
                if (iRS_ID == 0)
                {
                    ds = ds.Or.Fld("Printer", "RS_ID").Is.Null;
                }

                ds = ds.RP.OrderBy.Fld("Address");
                ds.GetReader();

                while (pdb.Read())
                {
                    String sModel = pdb.ReadStrE("Model");
                    String sAddress = pdb.ReadStrE("Address");
                    int iId = pdb.ReadInt0("P_ID");
                    w("<option value='" + iId.ToString() + "'");
                    // The printer chosen on the last post stays selected.
                    if (iId == iSelectedPID)
                    {
                        w(" selected ");
                    }
                    w(">");
                    w(HttpUtility.HtmlEncode(sAddress) + ", " + HttpUtility.HtmlEncode(sModel));
                    w("</option>");
                }
            }

            w("</select>");
            w(" <a href='ManagedPrinters.aspx?mode=Managed&cmd=SyncAllNow'>" + SN(DDK.Sync_Now) + "</a>");
        }

        /// <summary>
        /// Lists only users with at least one log row, through an inner join on DirUserID, filtered
        /// by site the same way as the printer list.
        /// </summary>
        void ShowSelectUser()
        {
            w("<select name='UserID'>");
            w("<option value='0'>" + SN(DDK.All) + "</option>");

            using (PsvDatabase pdb = EditionOption.Current.GetPsvDatabase())
            {
                DotSqlBuilder ds = pdb.DotSql.Select.Distinct.Fld(WinJobLog.sUserTable, "ID").CM.Fld("NTDomainName").CM.Fld("Name").CM.Fld("UserName").CM.Fld("AccountType").From.Tbl(WinJobLog.sUserTable).InnerJoin.Tbl("PjlJobLog").On.Fld(WinJobLog.sUserTable, "ID").EQ.Fld("PjlJobLog", "DirUserID").Where.LP.Fld(WinJobLog.sUserTable, "RS_ID").EQ.Val(iRS_ID);
                if (iRS_ID == 0)
                {
                    ds = ds.Or.Fld(WinJobLog.sUserTable, "RS_ID").Is.Null;
                }
               
                ds = ds.RP.OrderBy.Fld("UserName");
                ds.GetReader();
                while (pdb.Read())
                {
                    String sUserName = pdb.ReadStrE("UserName");
                    String sNTDomainName = pdb.ReadStrE("NTDomainName");
                    int iAccountType = pdb.ReadInt0("AccountType");
                    String sName = pdb.ReadStrN("Name");

                    int iId = pdb.ReadInt0("ID");
                    w("<option value='" + iId.ToString() + "'");
                    if (iId == iSelectedUserID)
                    {
                        w(" selected ");
                    }
                    w(">");

                    // A row with neither a user name nor a domain is shown as Anonymous.
                    if (sUserName == String.Empty && sNTDomainName == String.Empty)
                    {
                        sUserName = StringName(DDK.Anonymous);
                    }
                    w(HttpUtility.HtmlEncode(sUserName));

                    if (!String.IsNullOrEmpty(sName))
                    {
                        w(", " + HttpUtility.HtmlEncode(sName));
                    }

                    // The domain is appended except for local accounts.
                    if (sNTDomainName != String.Empty && iAccountType != (int)DirUser.UserAccountType.LocalUser)
                    {
                        w(", " + HttpUtility.HtmlEncode(sNTDomainName));
                    }
                    w("</option>");
                }
            }

            w("</select>");
        }

        /// <summary>
        /// Classifies one log row before summing. UserID is upper-cased. If its first four
        /// characters are "scan" in any case, the row counts as scan. Otherwise a trimmed job name
        /// of "print" or "print job", in any case, makes it copy. Example: UserID "Scanner" gives
        /// SCAN; UserID "bob" with JobName " Print " gives COPY. Any other value goes on unchanged.
        /// </summary>
        void AddLogItem2Sums(DictPageCounts dUserPrinter2Counts, PsvDatabase pdb, DirUser du, int P_ID)
        {
            string sUserID = pdb.ReadStr("UserID", "").ToUpper();
            string sJobName = pdb.ReadStr("JobName", "").ToUpper().Trim();
            int iPagesColor = pdb.ReadInt0("PagesColor");
            int iPagesMono = pdb.ReadInt0("PagesMono");
            if (string.Compare(sUserID, 0, "scan", 0, 4, true) == 0)
            {
                sUserID = "SCAN";
            }
            else if ((string.Compare(sJobName, "print", true) == 0) || (string.Compare(sJobName, "print job", true) == 0))
            {
                sUserID = "COPY";
            }
            AddCounts2Sums(dUserPrinter2Counts, du, P_ID, sUserID, iPagesColor, iPagesMono);
        }

        /// <summary>
        /// Adds a row's color and mono pages to one kind inside the entry keyed "UserName:P_ID", so
        /// each user and printer pair gets one entry. Only the exact upper-case values SCAN, COPY
        /// and FAX choose a kind; every other value counts as print.
        /// </summary>
        void AddCounts2Sums(DictPageCounts dUserPrinter2Counts, DirUser du, int P_ID, string userId, int pagesColor, int pagesMono)
        {
            PageCounts pc = dUserPrinter2Counts.GetPageCounts(du.UserName + ":" + P_ID, du, P_ID);
            if (userId == "SCAN")
            {
                pc.scanColor += pagesColor;
                pc.scanMono += pagesMono;
            }
            else if (userId == "COPY")
            {
                pc.copyColor += pagesColor;
                pc.copyMono += pagesMono;
            }
            else if (userId == "FAX")
            {
                pc.faxColor += pagesColor;
                pc.faxMono += pagesMono;
            }
            else
            {
                pc.printColor += pagesColor;
                pc.printMono += pagesMono;
            }
        }

        /// <summary>
        /// Page totals for one key, split by kind and by color. P_ID 0 marks a per-user total built
        /// by SumSumsTotals.
        /// </summary>
        class PageCounts
        {
            public DirUser du;
            public int P_ID;
            public int printColor;
            public int printMono;
            public int copyColor;
            public int copyMono;
            public int scanColor;
            public int scanMono;
            public int faxColor;
            public int faxMono;
        }

        /// <summary>
        /// Get-or-create map. Because it is sorted, ShowSums lists rows in key order as text, so
        /// "ann:12" comes before "ann:3".
        /// </summary>
        class DictPageCounts : SortedDictionary<String, PageCounts>
        {
            /// <summary>
            /// du and P_ID are set only when the key is first created; later calls return that
            /// entry unchanged.
            /// </summary>
            public PageCounts GetPageCounts(String dkey, DirUser du, int P_ID)
            {
                if (!this.ContainsKey(dkey))
                {
                    base[dkey] = new PageCounts() { du = du, P_ID = P_ID };
                }

                return base[dkey];
            }
        }

        /// <summary>
        /// Folds the per-printer entries into one entry per UserName with P_ID 0. Entries of two
        /// DirUsers that share a UserName merge and keep the first one's DirUser. Example: ann:3
        /// with 10 mono print pages and ann:12 with 5 give one ann entry with 15.
        /// </summary>
        DictPageCounts SumSumsTotals(DictPageCounts dUserPriner2Counts)
        {
            DictPageCounts sumSumsTotals = new DictPageCounts();
            foreach (PageCounts pc in dUserPriner2Counts.Values)
            {
                PageCounts pcTotal = sumSumsTotals.GetPageCounts(pc.du.UserName, pc.du, 0);
                pcTotal.printColor += pc.printColor;
                pcTotal.printMono += pc.printMono;

                pcTotal.copyColor += pc.copyColor;
                pcTotal.copyMono += pc.copyMono;

                pcTotal.scanColor += pc.scanColor;
                pcTotal.scanMono += pc.scanMono;

                pcTotal.faxColor += pc.faxColor;
                pcTotal.faxMono += pc.faxMono;
            }

            return sumSumsTotals;
        }

        /// <summary>
        /// The order of steps matters. ReadRequest runs before ShowForm so the form echoes the
        /// posted filters, and ProcessJobLogs runs last so results appear below the form. The
        /// header and form are skipped in excel format, so only report tables reach the
        /// spreadsheet.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            TryCatch(delegate()
            {
                bDebug = bq("debug");
                format = q("format", "web");
                cmdShow = bq("cmdShow");

                if (format == "web")
                {
                    ShowPageHeader(3902);
                }

                if (cmdShow)
                {
                    ReadRequest();
                }

                if (format == "web")
                {
                    ShowForm();
                }

                if (cmdShow)
                {
                    ProcessJobLogs();
                }
            });
        }

        /// <summary>
        /// Marks the response as Excel and names the file as the given name plus a local timestamp
        /// in yyyyMMdd-hhmmss form, with hours on a 12-hour clock, and .xls.
        /// </summary>
        private void SetResponseTypeExcel(String filename)
        {
            Response.ContentType = "application/vnd.ms-excel";
            String sTimeStamp = DateTime.Now.ToString("yyyyMMdd-hhmmss");
            Response.AddHeader("Content-Disposition", "filename=" + filename + "-" + sTimeStamp + ".xls");
        }

        /// <summary>
        /// Reads the query rows once, writing log rows and adding to the sums in the same pass.
        /// Rows with a null DirUserID are skipped for both. A row is shown if DbData has no printer
        /// for it or IncludeInJobLogs accepts it. It is summed only if it is shown and both its
        /// DirUser and its printer were found.
        /// </summary>
        void ProcessJobLogs()
        {
            if (format == "excel")
            {
                SetResponseTypeExcel("JobLogs");

                // Excel output has no form, so the date range is written above the tables.
                if (dateStart != null)
                {
                    w(SN(DDK.From) + ": " + dateStart.Value.ToShortDateString() + "<br>");
                }
                if (dateEnd != null)
                {
                    w(SN(DDK.To) + ": " + dateEnd.Value.ToShortDateString() + "<br>");
                }
            }

            DictPageCounts dPageCounts = includeSums ? new DictPageCounts() : null;

            // A second connection backs DbData, so its printer lookups do not share pdb, whose
            // reader stays open through the whole loop.
            using (PsvDatabase pdb = EditionOption.NewPsvDatabase())
            using (PsvDatabase pdbData = EditionOption.NewPsvDatabase())
            {
                DbData jld = new DbData(pdbData);

                if (includeLogs)
                {
                    ShowLogsHeader();
                }

                PrepareSql(pdb);
                while (pdb.Read())
                {
                    int? nUserID = pdb.ReadIntN("DirUserID");
                    if (nUserID != null)
                    {
                        DirUser du = DirUser.Load(nUserID.Value);
                        int P_ID = pdb.ReadInt0("P_ID");
                        DbData.Printer jlp = jld.GetPrinter(P_ID);

                        bool bIncludeLogInJobLogs = (jlp == null) || IncludeInJobLogs(jlp, pdb);

                        if (includeLogs)
                        {
                            if (bIncludeLogInJobLogs)
                            {
                                ShowLogItem(pdb, du, jlp);
                            }
                        }

                        if (includeSums)
                        {
                            if ((bIncludeLogInJobLogs) && (du != null) && (jlp != null))
                            {
                                AddLogItem2Sums(dPageCounts, pdb, du, jlp.iP_ID);
                            }
                        }
                    }
                }

                if (includeLogs)
                {
                    w("</table>");
                }
            }

            // The per-printer table comes first, then the per-user totals derived from it.
            if (includeSums)
            {
                ShowSums(dPageCounts, false);
                DictPageCounts sumSumsTotals = SumSumsTotals(dPageCounts);
                ShowSums(sumSumsTotals, true);
            }
        }

        /// <summary>
        /// Builds the query and opens the reader on pdb for ProcessJobLogs. After a site change,
        /// the old printer and user choices are ignored; logs are joined to Printer and limited to
        /// the site, and site 0 also takes a null RS_ID. Otherwise only the chosen user and printer
        /// restrict rows. The end date is inclusive because the bound is "before midnight of the
        /// next day".
        /// </summary>
        private void PrepareSql(PsvDatabase pdb)
        {
            DotSqlBuilder ds = pdb.DotSql.Select.All.From.Tbl("PjlJobLog");

            if (bSelectedSiteChanged)
            {
                ds = ds.CM.Tbl("Printer");
                ds = ds.Util.AndWhere().Fld("PjlJobLog", "P_ID").EQ.Fld("Printer", "P_ID");
                ds = ds.Util.AndWhere().LP.Fld("Printer", "RS_ID").EQ.Val(iRS_ID);
                if (iRS_ID == 0)
                {
                    ds = ds.Or.Fld("Printer", "RS_ID").Is.Null;
                }
                ds = ds.RP;
            }
            else
            {
                if (iSelectedUserID != 0)
                    ds = ds.Util.AndWhere().Fld("DirUserID").EQ.Val(iSelectedUserID);
                if (iSelectedPID != 0)
                    ds = ds.Util.AndWhere().Fld("P_ID").EQ.Val(iSelectedPID);
            }
            if (dateStart != null)
                ds = ds.Util.AndWhere().Fld(dateField).GE.Val(dateStart);
            if (dateEnd != null)
                ds = ds.Util.AndWhere().Fld(dateField).LT.Val(dateEnd.Value.AddDays(1));

            // Sorted by the date field, with StartTime breaking ties, so SplitLogTable sees the
            // days in order.
            ds = ds.OrderBy.Fld(dateField).Asc;
            if (dateField != "StartTime")
            {
                ds = ds.CM.Fld("StartTime").Asc;
            }

            ds.GetReader();
        }

        /// <summary>
        /// Opens the log table with two header rows. P_ID and DirUserID each span three subcolumns,
        /// named in the second row, and every other field spans both rows. This skip list must
        /// match the one in ShowLogItem, or the cells shift against the headers.
        /// </summary>
        private void ShowLogsHeader()
        {
            w("<table border=0 cellspacing=1 bgcolor=silver><tr bgcolor=#f0f0f0>");
            wth(SN(4820),2,1);
            wth(SN(4821), 2, 1);

            foreach (PjlJobLogBase.Fld f in PjlJobLogBase.flds)
            {
                if (
                    f.name ==  "PJLLOG" || 
                    f.name == "StartTime" || 
                    f.name == "DateTime"
                    || ((PsvConfig.PsvVersion < "3.8") && f.name == "DirUserID")
                    )
                    continue;

                int width = 1;
                int height = 1;
                if (f.name == "P_ID" || f.name == "DirUserID")
                {
                    width = 3;
                }
                else
                {
                    height = 2; // rowspan
                }
                w("<th colspan=" + width + " rowspan=" + height + ">" + f.title + "</th>");
            }
            w("</tr>");
            w("<tr bgcolor=#f0f0f0><th>Id</th><th>Model</th><th>SerialNum</th>");
            if (PsvConfig.PsvVersion >= "3.8")
            {
                w("<th>Domain</th><th>Username</th><th>Name</th>");
            }
        }

        /// <summary>
        /// The device start time counts as wrong when it is more than a day before or more than an
        /// hour after the server time. Example: server 12:00 and device 13:30 give invalid; device
        /// 11:00 is valid. A null on either side is never invalid.
        /// </summary>
        private bool IsInvalidDate(DateTime? dtnServer, DateTime? dtnDevice)
        {
            if ((dtnServer == null) || (dtnDevice == null))
            {
                return false;
            }

            DateTime dtServer = dtnServer.Value;
            DateTime dtDevice = dtnDevice.Value;
            return (dtDevice < dtServer.AddDays(-1)) || (dtDevice > dtServer.AddHours(1));
        }

        /// <summary>
        /// Writes one log row: the server date and the device start time first, then one cell per
        /// field in flds order, skipping the same fields as ShowLogsHeader. Null values become a
        /// non-breaking space.
        /// </summary>
        void ShowLogItem(PsvDatabase pdb, DirUser du, DbData.Printer jlp)
        {
            DateTime? dt = pdb.ReadDtn(dateField);

            if (format == "web")
            {
                SplitLogTable(dt);
            }

            DateTime? startTime = pdb.ReadDtn("StartTime");
            // An out-of-range start time is printed blank.
            if (IsInvalidDate(dt, startTime))
            {
                startTime = null;
            }

            w("<tr bgcolor=white align=center>");
            wtd(dt, format == "web");

            wtd(startTime, format == "web");

            foreach (PjlJobLogBase.Fld f in PjlJobLogBase.flds)
            {
                if (
                    f.name ==  "PJLLOG" ||
                    f.name == "StartTime" ||
                    f.name == "DateTime" 
                    || ((PsvConfig.PsvVersion < "3.8") && f.name == "DirUserID")
                    )
                    continue;

                object o = pdb.ReadObjN(f.name);

                if (o != null)
                {
                    if (f.name == "P_ID")
                    {
                        // Embedding "<td>" expands this into three cells that fill the three
                        // header subcolumns. With no known printer, the raw id fills the first
                        // cell and the other two are blank.
                        o = jlp != null ? jlp.iP_ID + "<td>" + HttpUtility.HtmlEncode(jlp.sModel) + "<td>" + HttpUtility.HtmlEncode(jlp.sSerialNumber) : (HttpUtility.HtmlEncode(o.ToString()) + "<td>" + nb + "<td>" + nb);
                    }
                    else if (f.name == "DirUserID")
                    {
                        o = du != null ? HttpUtility.HtmlEncode(du.NTDomainName) + "<td>" + HttpUtility.HtmlEncode(du.UserName) + "<td>" + HttpUtility.HtmlEncode(du.Name) : (HttpUtility.HtmlEncode(o.ToString()) + "<td>" + nb + "<td>" + nb);
                    }
                    else if (f.name == "DateTime")
                    {
                        o = o.ToString().Replace(" AM", "&nbsp;AM").Replace(" PM", "&nbsp;PM");
                    }
                    else if (f.name == "PageSize")
                    {
                        // Pipes are removed and commas become spaces.
                        o = HttpUtility.HtmlEncode(o.ToString().Replace("|", "").Replace(",", " "));
                    }
                    else if (f.name == "JobName")
                    {
                        String sJobName = o.ToString();
                        if ((sJobName.Length > iMaxJobNameLen) && (format == "web"))
                        {
                            // Apostrophes become spaces because the title attribute is
                            // single-quoted; excel output keeps the whole name.
                            o = "<span title='" + HttpUtility.HtmlEncode(sJobName.Replace("'", " ")) + "'>" + HttpUtility.HtmlEncode(sJobName.Substring(0, iMaxJobNameLen)) + "</span>";
                        }
                        else
                        {
                            o = HttpUtility.HtmlEncode(sJobName);
                        }
                    }
                    else if (f.name.IndexOf("Toner") >= 0)
                    {
                        // The percent uses integer division in steps: toner 40000 and total 10
                        // give 100*40000/10/2000 = 200. With a total of 0, the raw value is
                        // printed.
                        int toner = (int)o;
                        int total = pdb.ReadInt0("TotalPages");
                        if (total > 0)
                        {
                            int percent = 100*toner/total/2000;
                            o = format == "web" ? "<span title='" + toner + " / 2000'>" + percent + "%</span>" : percent.ToString();
                        }
                    }
                    else
                    {
                        o = HttpUtility.HtmlEncode(o.ToString());
                    }
                }
                w("<td>" + (o == null ? "&nbsp;" : o.ToString()) + "</td>");
            }
            w("</tr>");
            // Debug mode also prints the raw PJLLOG text after the row.
            if (bDebug)
            {
                w("<hr size=1><pre>" + HttpUtility.HtmlEncode(pdb.ReadStrN("PJLLOG")) + "</pre>");
            }
        }

        /// <summary>
        /// Writes one sums table. With showPrinter false it lists the per-printer entries, those
        /// with a nonzero P_ID, with device columns; with true it lists the per-user totals, P_ID
        /// 0, without them. Each kind gets a total column, plus color and mono columns when
        /// includeColorMono is set.
        /// </summary>
        void ShowSums(DictPageCounts dUser2Counts, bool showPrinter)
        {
            wTable();

            wtrc("#f0f0f0");
            wth("User", 1, 2);
            if (!showPrinter)
            {
                wth("Print Device", 1, 4);
            }

            // Spans 12 columns when color and mono are split, otherwise 4.
            wth("Total Pages ", 1, includeColorMono ? 12 : 4);
            wtr_();

            wtrc("#f0f0f0");
            wth("Username");
            wth("Name");
            if (!showPrinter)
            {
                wth("Address");
                wth("Model");
                wth("Name");
                wth("Location");
            }
            if (includeColorMono)
            {
                wth("Print Color");
                wth("Print Mono");
            }
            wth("Print Total");
            if (includeColorMono)
            {
                wth("Copy Color");
                wth("Copy Mono");
            }
            wth("Copy Total");
            if (includeColorMono)
            {
                wth("Scan Color");
                wth("Scan Mono");
            }
            wth("Scan Total");
            if (showFax)
            {
                if (includeColorMono)
                {
                    wth("Fax Color");
                    wth("Fax Mono");
                }
                wth("Fax Total");
            }
            wtr_();

            foreach (PageCounts pc in dUser2Counts.Values)
            {
                if ((pc.P_ID == 0) && !showPrinter)
                    continue;

                if ((pc.P_ID != 0) && showPrinter)
                    continue;

                PSVPrinter p = d.GetPrinter(pc.P_ID);
                if (p == null)
                {
                    wError("Missing Printer ID: " + pc.P_ID);
                }

                wtrCenter();
                wtd(HttpUtility.HtmlEncode(pc.du.UserName));
                wtd(HttpUtility.HtmlEncode(pc.du.Name));

                if (!showPrinter)
                {
                    wtd(HttpUtility.HtmlEncode(p.Address));
                    wtd(HttpUtility.HtmlEncode(p.Model));
                    wtd(HttpUtility.HtmlEncode(p.Name));
                    wtd(HttpUtility.HtmlEncode(p.Location));
                }

                if (includeColorMono)
                {
                    wtd(pc.printColor);
                    wtd(pc.printMono);
                }

                wtd(pc.printColor + pc.printMono);

                if (includeColorMono)
                {
                    wtd(pc.copyColor);
                    wtd(pc.copyMono);
                }
                wtd(pc.copyColor + pc.copyMono);

                if (includeColorMono)
                {
                    wtd(pc.scanColor);
                    wtd(pc.scanMono);
                }
                wtd(pc.scanColor + pc.scanMono);

                if (showFax)
                {
                    if (includeColorMono)
                    {
                        wtd(pc.faxColor);
                        wtd(pc.faxMono);
                    }
                    wtd(pc.faxColor + pc.faxMono);
                }

                wtr_();
            }

            wtable_();
        }

        /// <summary>
        /// Starts a new table with fresh headers when a row's day differs from the previous row's.
        /// A null date resets the tracker, so the row after it never splits.
        /// </summary>
        private void SplitLogTable(DateTime? startTime)
        {
            if ((startTime != null) && (prevStartTime != null))
            {
                DateTime dt = startTime.Value;
                if (dt.Date != prevStartTime.Value.Date)
                {
                    w("</table><p>");
                    ShowLogsHeader();
                }
            }

            prevStartTime = startTime;
        }

        /// <summary>
        /// Decides which rows of certain models go into the report; rows from any model the checks
        /// do not match always pass. For the first model group, a UserID of exactly "SCANNER"
        /// passes only if PJLLOG contains the SCANPAGEPRINTINFO="NO PRINT" marker. For the second
        /// group, "scan" faces the same test, and any other UserID passes only if it is exactly
        /// "print". These compares are case-sensitive, unlike those in AddLogItem2Sums.
        /// </summary>
        private bool IncludeInJobLogs(DbData.Printer jlp, PsvDatabase pdb)
        {
            bool bIncludeLogInJobLogs = true;
            string sModel = jlp.sModel;
            string sUserID = pdb.ReadStr("UserID", "");
            if (sModel.Contains("CX3641") || sModel.Contains("MB460") || sModel.Contains("MB470") || sModel.Contains("MB480"))
            {
                if (sUserID == "SCANNER")
                {
                    bIncludeLogInJobLogs = pdb.ReadStr("PJLLOG", "").IndexOf("SCANPAGEPRINTINFO=\"NO PRINT\"") >= 0;
                }
            }
            else if (sModel.Contains("MC860"))
            {
                if (sUserID == "scan")
                {
                    bIncludeLogInJobLogs = pdb.ReadStr("PJLLOG", "").IndexOf("SCANPAGEPRINTINFO=\"NO PRINT\"") >= 0;
                }
                else
                {
                    bIncludeLogInJobLogs = sUserID == "print";
                }
            }

            return bIncludeLogInJobLogs;
        }
    }
}
