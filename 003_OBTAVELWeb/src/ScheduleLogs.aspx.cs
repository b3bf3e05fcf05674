/*
 * Shows and clears action log entries, filtered by a date range and an action type. Page_Load
 * reads two flags, then ShowFormAndActionLogs picks default dates, renders the filter form,
 * validates the dates, and either lists entries or deletes them after a confirmation checkbox.
 * PrepareSqlQuery and ClearActionLogs build the type condition from the selected action type, and
 * the dates are added as query parameters. Listed rows come newest first and are split into a
 * separate table each time the finish date changes.
 */
using System;
using System.Data;
using System.Text;

using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI;
using OBTAVEL.Common;
using PSVCore;
using PSVCommon = OBTAVEL.Common;
using PSVCommon_ = OBTAVEL.Common;

namespace OBTAVEL.Web
{
    public class ScheduleLogs : PageBase4
    {
        /// <summary>
        /// Set from a non-empty "Clear" request value. ClearActionLogs runs only when this is set;
        /// otherwise the confirmation prompt is shown.
        /// </summary>
        bool bclear;
        /// <summary>
        /// True when the "view" query value is "ClearLogs". The form then shows the confirmation
        /// block instead of the show button, and the To date defaults to one month ago.
        /// </summary>
        bool bClearLogsView = false;

        protected void Page_Load(object sender, EventArgs e)
        {
            TryCatch(delegate()
            {
                ShowPageHeader((int)PSVCore.DDK.ActionLog);

                bclear = qs("Clear") != "";
                bClearLogsView = q("view") == "ClearLogs";

                ShowFormAndActionLogs();
            });            
        }

        private void ShowFormAndActionLogs()
        {
            string strErrorTitle = null;
            string strErrorHelpText = null;
            string strErrorMessageForInvalidDates = null;
            bool blnForDistrib = false;

            string strFromDate = RequestStr("FromDate");
            string strToDate = RequestStr("ToDate");

            string strActionType = RequestStr("actiontype");

            bool blnShowLogs = bq("showlogs");
            bool blnClearLogs = bq("clearlogs");

            // In the clear view, To becomes the same day one month back and From keeps its posted
            // value. Because the upper bound includes the whole To day, entries through that day
            // match.
            if (bClearLogsView)
            {
                System.DateTime dtNow = System.DateTime.Now;
                System.DateTime dt1MonthAgo = dtNow.AddMonths(-1);
                strToDate = dt1MonthAgo.ToString("yyyy-MM-dd");
            }
            else if (strFromDate == "" && strToDate == "" && !blnShowLogs && !blnClearLogs)   // by default, last 7 days
            {
                System.DateTime dtNow = System.DateTime.Now;
                strFromDate = dtNow.AddDays(-7).ToString("yyyy-MM-dd");
            }

            // The form is written before validation, so the user still sees it next to any date
            // error.
            ShowLogSelectionForm(strFromDate, strToDate, strActionType);

            strErrorMessageForInvalidDates = OBTAVEL.Common.Engine.ValidateFromAndToDates(iLanguageId, strFromDate, strToDate);
            if (strErrorMessageForInvalidDates != "")
            {
                PopError(strErrorMessageForInvalidDates);
                return;
            }

            // When both flags are present, clearing takes precedence over showing.
            if (blnClearLogs)
            {
                if (bclear)
                {
                    ClearActionLogs(strActionType, strFromDate, strToDate);
                }
                else
                {
                    GetString((int)PSVCore.DDK.ConfirmActionLogClear, ref strErrorTitle, ref strErrorHelpText);
                    PopError(strErrorTitle, true);
                }
            }
            else if (blnShowLogs)
            {
                blnForDistrib = ShowLogs(blnForDistrib, strFromDate, strToDate, strActionType);
            }
        }

        private bool ShowLogs(bool blnForDistrib, string strFromDate, string strToDate, string strActionType)
        {
            // The query ends in a WHERE condition; SetSqlParams then appends the date bounds and
            // the ordering.
            string strSQL = PrepareSqlQuery(strActionType, ref blnForDistrib);
            using (PSVDB pdb = NewPSVDB())
            {
                PsvDatabase.SqlParams oParams = SetSqlParams(ref strSQL, strFromDate, strToDate, pdb);
                pdb.db.GetReaderParams(strSQL, oParams);

                int iRow = 0;
                // MaxValue.Date never equals a real row date, so the first row always opens a
                // table.
                DateTime dtLastRowDate = DateTime.MaxValue.Date;
                if (pdb.db.Read())
                {
                    do
                    {
                        ActionLog li = ActionLog.Read(pdb.db, blnForDistrib);
                        DateTime dtRowDate = li.Finished.Value.Date;
                        // Rows are newest first, so every change of finish date starts a new table
                        // with its own header. The previous table is closed first, except for the
                        // first row.
                        if (dtRowDate != dtLastRowDate)
                        {            // New header for labels                    
                            if (iRow > 0) wtable_();
                            wTable();
                            wTableHeader(blnForDistrib);
                            dtLastRowDate = dtRowDate;
                        }
                        iRow++;
                        wTableRow(li, blnForDistrib);
                    }
                    while (pdb.db.Read());
                    // Closes the last table opened in the loop.
                    w("</table><p>");
                }
                else
                {
                    w("<P>" + StringName((int)PSVCore.DDK.NoRecordsFound) + ".</P>");
                }
            }

            return blnForDistrib;
        }

        /// <summary>
        /// Appends the date bounds and the ordering to the query. The upper bound is exclusive at
        /// midnight after the To day, so To = day D matches everything up to the end of day D.
        /// ORDER BY is appended last so it follows every condition.
        /// </summary>
        private static PsvDatabase.SqlParams SetSqlParams(ref string SQL, string strFromDate, string strToDate, PSVDB pdb)
        {
            PsvDatabase.SqlParams oParams = new PsvDatabase.SqlParams(pdb.db.DBType);
            if (strFromDate != "") SQL += " AND ActionLog.DateTime >= " + oParams.NewParam(OBTAVEL.Common.Engine.DateTimeParse(strFromDate), DType.Date);
            if (strToDate != "") SQL += " AND ActionLog.DateTime < " + oParams.NewParam(OBTAVEL.Common.Engine.DateTimeParse(strToDate).AddDays(1).Date, DType.Date);
            SQL += " ORDER BY ActionLog.DateTime DESC";

            return oParams;
        }

        private void wTableHeader(bool blnForDistrib)
        {
            wtr();
            wth("Id");
            wth("Started");
            wth("Finished");
            wth("Total Time");
            wth(StringName((int)PSVCore.DDK.AcLogType));
            // Matches the extra site cell that wTableRow writes under the same flag, keeping the
            // columns aligned.
            if (blnForDistrib) wth(StringName((int)PSVCore.DDK.Remote_Site));
            wth(StringName((int)PSVCore.DDK.Status));
            wth(StringName((int)PSVCore.DDK.Result), 200);
            w("");
        }

        private void wTableRow(PSVCommon.ActionLog li, bool blnForDistrib)
        {
            // 0 maps to "Started", 1 to done and -1 to abort; any other status is shown as its
            // number.
            string status =
                li.Status == 0 ? "Started" :
                li.Status == 1 ? StringName((int)PSVCore.DDK.Done) :
                li.Status == -1 ? StringName((int)PSVCore.DDK.Abort) :
                li.Status.ToString();

            string typename = GetTypeName(li.iType);
            wtr();
            wtd(li.ID);
            wtd(li.Started);
            wtd(li.Finished);
            // Elapsed time is shown only when both timestamps exist; otherwise a blank cell is
            // written.
            wtd(li.Started.HasValue && li.Finished.HasValue ? DateTimeUtil.ElapesedTime(li.Started.Value, li.Finished.Value) : "&nbsp;");
            // A type 1 entry with no SC_ID is labelled as an interactive run.
            if (li.iType == 1 && li.SC_ID == 0)
            {
                typename = "Interactive " + typename;
            }
            wtd(typename);
            if (blnForDistrib) wtd(li.SiteName);
            wtd(status);
            wtd(li.Message);
            w("");
        }

        /// <summary>
        /// The first switch chooses the base query; the listed types join RemoteSite to get a site
        /// name and set blnForDistrib. The second switch adds the type condition. Each condition
        /// ends with a space so " AND ..." can follow. An empty type means the fixed list, plus 353
        /// and 3374 when Edition equals "ent" ignoring case, plus values gated on PsvVersion. A
        /// non-numeric type parses to 0, so only an integer is placed into the SQL.
        /// </summary>
        private string PrepareSqlQuery(string strActionType, ref bool blnForDistrib)
        {
            string SQL;
            switch (strActionType)
            {
                case "2": case "3": case "6": case "236": case "8": case "9": case "11":
                    SQL = "SELECT ActionLog.*, RemoteSite.Name as SiteName FROM ActionLog LEFT JOIN RemoteSite ON ActionLog.RS_ID = RemoteSite.RS_ID WHERE ";
                    blnForDistrib = true;
                    break;
                default:
                    SQL = "SELECT * FROM ActionLog WHERE ";
                    break;
            }

            bool blnProfessional;
            blnProfessional = String.Compare("ent", Edition, true, System.Globalization.CultureInfo.CurrentCulture) == 0;

            switch (strActionType)
            {
                case "":
                    SQL += "ActionLog.Type in (1,2,3,4,5,6,7,8,9,11,3249,2855"
                        + (blnProfessional ? ",353,3374" : "")
                        + ",3033,3034,3035,4474,4390";
                    if (OBTAVEL.Common.PsvConfig.PsvVersion >= "3.7")
                        SQL += ",4164";
                    if (OBTAVEL.Common.PsvConfig.PsvVersion >= "3.7")
                        SQL += ",4155";
                    SQL += ",4731";
                    SQL += ") ";
                    break;
                case "236":
                    SQL += "ActionLog.Type in (2,3,6,8,9,11) ";
                    break;
                case "45":
                    SQL += "ActionLog.Type in (4,5" + (blnProfessional ? ",353,3374" : "") + ") ";
                    break;
                default:
                    int iActionType;
                    int.TryParse(strActionType, out iActionType);
                    SQL += "ActionLog.Type = " + iActionType + " ";
                    break;
            }
            return SQL;
        }

        /// <summary>
        /// Types 0 to 11 have fixed labels. Any other code is looked up with StringName(typeKey),
        /// and if that returns nothing the number itself is shown. So 4474 shows StringName(4474),
        /// or "4474" when that is empty.
        /// </summary>
        private string GetTypeName(int typeKey)
        {
            string theTypeName = null;
            switch (typeKey)
            {
                case 0:
                    return "Scheduled Processing";
                case 1: theTypeName = StringName((int)PSVCore.DDK.Discover); break;
                case 2: theTypeName = StringName((int)PSVCore.DDK.DistributeCommand); break;
                case 3: theTypeName = StringName((int)PSVCore.DDK.DistributeFile); break;
                case 4: theTypeName = StringName((int)PSVCore.DDK.Export); break;
                case 5: theTypeName = StringName((int)PSVCore.DDK.Import); break;
                case 6: theTypeName = StringName((int)PSVCore.DDK.RegisterRS); break;
                case 7: theTypeName = StringName((int)PSVCore.DDK.DeleteChanges); break;
                case 8: theTypeName = StringName((int)PSVCore.DDK.RequestLogs); break;
                case 9: theTypeName = StringName((int)PSVCore.DDK.CloseSupportSession); break;
                case 11: theTypeName = StringName((int)PSVCore.DDK.GetPSVConfig); break;
                default:
                    theTypeName = null;
                    break;
            }
            if (theTypeName == null)
                theTypeName = StringName(typeKey);
            if (string.IsNullOrEmpty(theTypeName))
                theTypeName = typeKey.ToString();
            return theTypeName;
        }

        /// <summary>
        /// Posts back to this page. The hidden "filter" value echoes the posted one,
        /// attribute-encoded. The normal view shows a link to the clear view, with actiontype
        /// URL-encoded and then attribute-encoded, and a "showlogs" submit. The clear view shows
        /// the confirmation text, a "clear" checkbox and a "clearlogs" submit instead.
        /// </summary>
        private void ShowLogSelectionForm(string FromDate, string ToDate, string actionType)
        {
            PrintCalendarJS();
            w("<FORM NAME=\"form1\" METHOD=\"post\" ACTION='ScheduleLogs.aspx'>");
            w("<INPUT TYPE=\"HIDDEN\" NAME=\"mode\" VALUE=\"logs\">");
            w("<INPUT TYPE=\"HIDDEN\" NAME=\"filter\" VALUE=\"" + System.Web.HttpUtility.HtmlAttributeEncode(Request["filter"]) + "\">");
            w("<table class='opscolor' border=0 cellpadding=2 cellspacing=10>");
            string strShowLogsTitle = null, strShowLogsHelpText = null;
            GetString((int)PSVCore.DDK.ShowLogs, ref strShowLogsTitle, ref strShowLogsHelpText);
            // The current culture's short date pattern is shown as a hint for the date fields.
            this.w("<TR><TD>" + strShowLogsTitle + "(" + System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern + "):</TD><TD>");
            PrintCalendarField("FromDate", FromDate);
            w("&nbsp; " + strShowLogsHelpText + " ");
            PrintCalendarField("ToDate", ToDate);
            this.w("");

            this.w("<TR><TD>" + StringName((int)PSVCore.DDK.AcLogType) + ":</TD><TD>");
            ShowSelectTypes(actionType);
            w("");

            if(!bClearLogsView)
            {
                w("");
                w("<a href='ScheduleLogs.aspx?view=ClearLogs&actiontype=" + System.Web.HttpUtility.HtmlAttributeEncode(System.Web.HttpUtility.UrlEncode(actionType)) + "'>" + SN((int)PSVCore.DDK.ClearActionLog) + "</a>");
                w("</td><td><input type=\"submit\" class=\"menubutton\" name=\"showlogs\" value=\"" + StringName((int)PSVCore.DDK.Show_events) + "\">");
                w("");       
            }
            else
            {
                w("");
                w("<td><font color=red>");

                string strConfirmationTitle = strShowLogsTitle, strConfirmationHelpText = strShowLogsHelpText;
                GetString((int)PSVCore.DDK.Confirmation, ref strConfirmationTitle, ref strConfirmationHelpText);
                w("<b>" + strConfirmationTitle + "<br>");

                GetString((int)PSVCore.DDK.AreYouSureToClearActionLog, ref strConfirmationTitle, ref strConfirmationHelpText);
                w(strConfirmationTitle + "</b>");
                w("<input type = 'checkbox' name= 'clear' ");

                w("");
                w("<tr>");
                w("");

                w("<td><input type=\"submit\" class=\"menubutton\" name=\"clearlogs\" value=\"" + StringName((int)PSVCore.DDK.ClearActionLog) + "\"></td></tr>");
            }
            w("</table></FORM>");
        }

        private void ShowSelectTypes(string actionType)
        {
            w("<SELECT NAME=\"actiontype\">");
            string filter = q("filter");
            ShowAllOptions(actionType);
            
            w("</SELECT>");
        }

        /// <summary>
        /// The empty value selects all types. Each option is marked selected when its value equals
        /// the posted actiontype, so the choice survives the postback. Options 353, 3374 and 2855
        /// appear only when Edition equals "ent" ignoring case.
        /// </summary>
        private void ShowAllOptions(string actionType)
        {
            w("<OPTION VALUE=\"\">" + StringName((int)PSVCore.DDK.LogAllTypes) + "</OPTION>");
            w("<OPTION VALUE=\"1\"" + ((actionType == "1") ? " selected " : "") + ">" + StringName((int)PSVCore.DDK.Discover) + "</OPTION>");
            w("<OPTION VALUE=\"4\"" + ((actionType == "4") ? " selected " : "") + ">" + StringName((int)PSVCore.DDK.Export) + "</OPTION>");
            w("<OPTION VALUE=\"5\"" + ((actionType == "5") ? " selected " : "") + ">" + StringName((int)PSVCore.DDK.Import) + "</OPTION>");            
            if (String.Compare("ent", Edition, true, System.Globalization.CultureInfo.CurrentCulture) == 0)
            {
                w("<OPTION VALUE=\"353\"" + ((actionType == "353") ? " selected " : "") + ">" + SN(353) + "</OPTION>");
                w("<OPTION VALUE=\"3374\"" + ((actionType == "3374") ? " selected " : "") + ">" + SN(3374) + "</OPTION>");
            }
            w("<OPTION VALUE=\"7\"" + ((actionType == "7") ? " selected " : "") + ">" + StringName((int)PSVCore.DDK.DeleteChanges) + "</OPTION>");
            w("<OPTION VALUE=\"3033\"" + ((actionType == "3033") ? " selected " : "") + ">" + StringName(3033) + "</OPTION>");
            w("<OPTION VALUE=\"3034\"" + ((actionType == "3034") ? " selected " : "") + ">" + StringName(3034) + "</OPTION>");
            w("<OPTION VALUE=\"3035\"" + ((actionType == "3035") ? " selected " : "") + ">" + StringName(3035) + "</OPTION>");
            w("<OPTION VALUE=\"3249\"" + ((actionType == "3249") ? " selected " : "") + ">" + StringName(3249) + "</OPTION>");

            wOption(actionType, 4474);
            if (String.Compare("ent", Edition, true, System.Globalization.CultureInfo.CurrentCulture) == 0)
            {
                wOption(actionType, 2855);
            }
            wOption(actionType, 4164);
            wOption(actionType, 4390);
            wOption(actionType, 4731);
            wOption(actionType, 9007);
        }

        /// <summary>
        /// Uses the key both as the option value and as the StringName label key.
        /// </summary>
        private void wOption(string actionType, int key)
        {
            w("<OPTION VALUE='" + key + "'" + ((actionType == key.ToString()) ? " selected " : "") + ">" + StringName(key) + "</OPTION>");
        }

        /// <summary>
        /// Builds a DELETE with its own type rules; the list used for an empty type is fixed and
        /// does not depend on the edition. Date bounds work as in SetSqlParams, with the To day
        /// included in full. It then reports the number of deleted rows, or the invalid-search text
        /// when none were deleted.
        /// </summary>
        private void ClearActionLogs(string strActionType, string strFromDate, string strToDate)
        {

            string SQL = null;
            int iRows = 0;
            SQL = "DELETE FROM ActionLog WHERE ";

            switch (strActionType)
            {
                case "":
                    SQL += "ActionLog.Type in (1,2,3,4,5,6,7,8,9,11,3034,3035,3249,2855,4155,4474,4390) ";
                    break;
                case "236":
                    SQL += "ActionLog.Type in (2,3,6,8,9,11) ";
                    break;
                // Imp. and Exp. are included in this case.
                case "45":
                    SQL += "ActionLog.Type in (4,5,353,3374) ";
                    break;
                default:
                    int iActionType;
                    int.TryParse(strActionType, out iActionType);
                    SQL += "ActionLog.Type = " + iActionType + " ";
                    break;
            }
            PSVDB pdb = NewPSVDB();
            try
            {
                PsvDatabase.SqlParams oParams = new PsvDatabase.SqlParams(pdb.db.DBType);
                if (strFromDate != "") SQL += "AND ActionLog.DateTime >=" + oParams.NewParam(OBTAVEL.Common.Engine.DateTimeParse(strFromDate), DType.Date);
                if (strToDate != "") SQL += " AND ActionLog.DateTime <" + oParams.NewParam(OBTAVEL.Common.Engine.DateTimeParse(strToDate).AddDays(1).Date, DType.Date);
                iRows = pdb.db.ExecSqlParams(SQL, oParams);

                w("<P>");
                if (iRows == 0)     //Zero results
                {
                    w("<span class=textBold>" + StringName((int)PSVCore.DDK.InvalidSearch) + " ");
                    // The non-short-circuit | evaluates all three tests. The extra text is added
                    // when any filter was given.
                    if ((strActionType != "" | strFromDate != "" | strToDate != ""))
                        w(this.DataDict.GetString((int)PSVCore.DDK.InvalidSearch, iLanguageId).Desc);
                    w(".</span>");
                }
                else
                {
                    w("<span class=textBold>" + iRows + " " + StringName((int)PSVCore.DDK.ItemsCleared) + "</span>");
                }
                w("</P>");
            }
            finally
            {
                if (pdb != null)
                    pdb.Dispose();
            }
        }
    }
}
