/*
 * Renders and processes the schedule pages: a list of saved schedules of one type, an add/edit
 * form, and the save and delete actions that write the Schedule table. Page_Load reads the type
 * into the strType field, which most methods branch on. It then normalises the mode, prints the
 * header and hands off to at most one of DeleteSchedule, ShowScheduleForm, the
 * ValidateData/SaveSchedule pair or ShowScheduleList. The form posts back to this page with hidden
 * type, SC_ID and mode=save fields plus any type-specific option fields. SaveSchedule turns those
 * option fields into a query string stored in the row's QueryString column, and the list appends
 * that stored string to each row's edit link. Save and delete both redirect back to the list for
 * the same type.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using Microsoft.VisualBasic;

using OBTAVEL.Web;
using OBTAVEL.Common;
using static OBTAVEL.Web.SuppliesLevels;
using OBTAVEL.Common.Database;
using PSVCore;

namespace OBTAVEL.Web
{
    /// <summary>
    /// Serves every schedule type on one page. The strType field set at the start of Page_Load
    /// picks the captions, the extra form panels and the query string builder used on save.
    /// </summary>
    public class Schedule : PageBase4
    {
        /// <summary>
        /// Holds the request's "type" value, or "1" when it is missing or empty. It is compared as
        /// a string against the SchedEngine type constants and parsed as an int for SQL and
        /// inserts. int.Parse in SaveSchedule throws if the value is not numeric.
        /// </summary>
        private string strType;

        /// <summary>
        /// This method shows a blank schedule form if SC_ID is empty
        /// otherwise shows the schedule with the specified SC_ID
        /// </summary>
        /// <param name="SC_ID"></param>
        private void ShowScheduleForm(string SC_ID)
        {
            // Builds the whole add/edit form as HTML through w(). An empty SC_ID gives a blank
            // form with defaults. A non-empty SC_ID preloads date, time, interval, recipient or
            // remote site, description and stored query string from the matching Schedule row.
            string formTitle = null;
            string date = null;
            string theHour = null;
            string theMinute = null;
            string theAMPM = null;
            string thisHour = null;
            string selString = null;
            DateTime SchedTime = DateTime.MinValue;
            short dayInterval = 0;
            int i = 0;
            int max = 0;
            int j = 0;
            int remotesiteID = 0;
            String EmailToUser = "";
            string description = String.Empty;
            string sql = null;
            string RSName = null;
            string UID = null;
            string UName = null;
            string Email = null;
            string scheduleQueryString = null;
            // IntervalName and IntervalValue are parallel: option i shows IntervalName[i] and
            // posts IntervalValue[i], which is what gets stored in the Interval column. For
            // example, the second option posts 6. ShowScheduleList orders its own array by stored
            // value, so stored 6 shows StringName(2284) in both places.
            string[] IntervalName = new string[] {
            StringName(1828),
            StringName(2284),
            StringName(1914),
            StringName(1829),
            StringName(1830),
            StringName(1831),
            StringName(1832)
        };
            int[] IntervalValue = new int[] {
            0,
            6,
            1,
            2,
            3,
            4,
            5
        };


            w("<P>" + StringName(StringIDs.strCurrentSystemTime) + ": " + DateTime.Now.ToString(CultureInfo.CurrentCulture));

            // Date Picker function
            PrintCalendarJS();

            // Remote Site Selection function
            w(OBTAVEL.Web.WebSelectRemoteSite.GetRemoteSiteJSFunction("frmSchedule"));

            // Chooses the form title per type, with the "new" text when SC_ID is empty and the
            // "edit" text otherwise. Types without a case here, such as SCHEDTYPE_MonthlyReport
            // and "4731", fall to GetNameFromType. That returns "" for a non-numeric type, and the
            // check below then suppresses the title paragraph.
            switch (strType)
            {
                case SchedEngine.SCHEDTYPE_DISCOVERY:
                    if (SC_ID == "")
                    {
                        formTitle = StringName(StringIDs.strSchedule_New_Disc);
                    }
                    else
                    {
                        formTitle = StringName(StringIDs.strSchedule_Edit_Disc);
                    }
                    break;
                case SchedEngine.SCHEDTYPE_DISTRIB_COLLECT:
                    if (SC_ID == "")
                    {
                        formTitle = StringName(StringIDs.strDistribCollectScheduling);
                    }
                    else
                    {
                        formTitle = StringName(StringIDs.strDistribCollectScheduling_Edit);
                    }
                    break;
                case SchedEngine.SCHEDTYPE_DISTRIB_UPDATEDCARTRIDGES:
                    if (SC_ID == "")
                    {
                        formTitle = StringName(StringIDs.strDistribUpdatedCartridgesScheduling);
                    }
                    else
                    {
                        formTitle = StringName(StringIDs.strDistribUpdatedCartridgesScheduling_Edit);
                    }
                    break;
                case SchedEngine.SCHEDTYPE_REPORT_PAGESPERDAY:
                    if (SC_ID == "")
                    {
                        formTitle = StringName(StringIDs.strRepPagesPerDaySch);
                    }
                    else
                    {
                        formTitle = StringName(StringIDs.strRepPagesPerDaySchEdit);
                    }
                    break;
                case SchedEngine.SCHEDTYPE_REPORT_SUPPLIESUSAGE:
                    if (SC_ID == "")
                    {
                        formTitle = StringName(StringIDs.strRepSuppliesUsageSch);
                    }
                    else
                    {
                        formTitle = StringName(StringIDs.strRepSuppliesUsageSchEdit);
                    }
                    break;
                case SchedEngine.SCHEDTYPE_FTPPRINTING:
                    if (SC_ID == "")
                    {
                        formTitle = StringName(StringIDs.strFTPPrintingSchCaption);
                    }
                    else
                    {
                        formTitle = StringName(StringIDs.strFTPPrintingSchEditCaption);
                    }
                    break;
                case SchedEngine.SCHEDTYPE_TonerChanges:
                    if (SC_ID == "")
                    {
                        formTitle = SN(353);
                    }
                    else
                    {
                        formTitle = SN(3355);
                    }
                    break;
                case SchedEngine.SCHEDTYPE_USAGE_REPORT:
                    if (SC_ID == "")
                    {
                        formTitle = SN(3389);
                    }
                    else
                    {
                        formTitle = SN(3385);
                    }
                    break;
                case SchedEngine.SCHEDTYPE_PRINTERDATA:
                    if (SC_ID == "")
                    {
                        formTitle = SN(3573);
                    }
                    else
                    {
                        formTitle = SN(3575);
                    }
                    break;
                case SchedEngine.SCHEDTYPE_ColorMonoPageReport:
                    if (SC_ID == "")
                    {
                        formTitle = SN(3576);
                    }
                    else
                    {
                        formTitle = SN(3579);
                    }
                    break;
                case SchedEngine.SCHEDTYPE_EXPORT_SUPPLIES_LEVELS:
                    if (SC_ID == "")
                    {
                        formTitle = SN(4476);
                    }
                    else
                    {
                        formTitle = SN(4477);
                    }
                    break;
                default:
                    formTitle = GetNameFromType();
                    break;
            }
            if (string.Empty != formTitle)
            {
                w("<P><SPAN class=\"pageTopic\">" + formTitle + ":</SPAN>");
            }

            // The form has no method attribute, so the browser submits it as a GET back to this
            // page. The hidden fields below carry type, SC_ID and mode into the next Page_Load.
            w("<form action='" + StringIDs.PAGE_Schedule + "' name='" + StringIDs.URL_frmSchedule + "'>");

            // Both hidden values echo request-derived data, so they are attribute-encoded before
            // being placed inside the VALUE quotes.
            w("<INPUT TYPE=\"hidden\" NAME=\"type\" VALUE=\"" + HttpUtility.HtmlAttributeEncode(strType) + "\">");
            w("<INPUT TYPE=\"hidden\" NAME=\"SC_ID\" VALUE=\"" + HttpUtility.HtmlAttributeEncode(SC_ID) + "\">");
            // Page_Load only saves when mode is "save" and the submit field named "save" is also
            // present. If that field is absent, it redraws the form in add or edit mode instead.
            w("<INPUT TYPE=\"hidden\" NAME=\"mode\" VALUE=\"save\">");
            w("<table border='0' cellpadding='2' cellspacing='1' >");
            w("<tr>");
            w("<td>" + StringName(StringIDs.strDate) + ":&nbsp;&nbsp;</td>");
            w("<td>" + StringName(StringIDs.strTime) + ":&nbsp;&nbsp;</td>");
            w("<td>" + StringName(StringIDs.strInterval) + ":&nbsp;&nbsp;</td>");
            // The fourth header column matches the fourth data cell written later: a remote site
            // picker for the two distribution types, a recipient picker for every other type.
            if (strType == SchedEngine.SCHEDTYPE_DISTRIB_COLLECT || strType == SchedEngine.SCHEDTYPE_DISTRIB_UPDATEDCARTRIDGES)
            {
                w("<td>" + StringName(StringIDs.strRemoteSitesLower) + ":</td>");
            }
            else
            {
                w("<td>" + StringName(StringIDs.strRecipient) + ":</td>");
            }
            w("<td>" + StringName(StringIDs.strDescription) + ":</td>");
            w("");

            // One database object serves the whole form. The schedule row, the remote site list
            // and the user list are read one after another on it, so each reader is closed before
            // the next GetReader call.
            using (PsvDatabase pdb = EditionOption.NewPsvDatabase())
            {
                if (SC_ID != "")
                {
                    // When editing, loads the row by SC_ID. If no row matches, every local keeps
                    // its default, yet the hidden SC_ID field still carries the requested id.
                    pdb.DotSql.Select.All.From.Tbl("Schedule").Where.Fld("SC_ID").EQ.Val(SC_ID).GetReader();
                    if (pdb.Read())
                    {
                        // The stored text is parsed with the current culture and split for the
                        // pickers. "d" gives the short date, "hh" a zero-padded 12-hour hour, "mm"
                        // the minute and "tt" the designator. For example, 15:05 becomes "03",
                        // "05" and "PM" under an English culture.
                        SchedTime = Convert.ToDateTime(pdb.ReadStrE("DateTime"), DateTimeFormatInfo.CurrentInfo);
                        date = SchedTime.ToString("d");
                        theHour = SchedTime.ToString("hh");
                        theMinute = SchedTime.ToString("mm");
                        theAMPM = SchedTime.ToString("tt");
                        // A new schedule keeps 0 here, which selects the first interval option.
                        dayInterval = pdb.ReadInt160("Interval");
                        EmailToUser = pdb.ReadStrE("EmailTo");
                        // remotesiteID stays 0 unless ActionID holds a value. 0 matches the blank
                        // first entry of the remote site picker.
                        if (!Convert.IsDBNull(pdb.ReadStrN("ActionID")))
                        {
                            remotesiteID = pdb.ReadInt0("ActionID");
                        }
                        description = pdb.ReadStrE("Description");
                        // The stored query string is only used further down by the "4731" panel,
                        // which rebuilds its fields from it when editing.
                        scheduleQueryString = pdb.ReadStrN("QueryString");
                    }
                    pdb.CloseReader();
                }

                w("<tr align='left'><td>");

                // A new monthly report schedule is pre-filled with day 1 of the month after the
                // current one, interval value 4 and hour "12". With theAMPM still null and 12 not
                // above 12, the AM option is chosen. So the default time is 12 AM of that first
                // day.
                if (strType == SchedEngine.SCHEDTYPE_MonthlyReport && String.IsNullOrEmpty(date))
                {
                    DateTime nowMonth = DateTime.Now;
                    date = new DateTime(nowMonth.Year, DateTime.Now.AddMonths(1).Month, 1).ToShortDateString();
                    dayInterval = 4;
                    theHour = "12";
                }

                // PrintCalendarField writes the date input named "date". ValidateData and
                // Page_Load later read it through StringIDs.URL_date.
                PrintCalendarField("date", date);

                w("</td><td>");

                // Hour
                w("<SELECT NAME=\"hour\">");
                // Option values are posted unpadded ("3"), but the comparison uses the two-digit
                // form so it matches the "hh" output. A stored "03" selects i = 3.
                for (i = 1; i <= 12; i++)
                {
                    thisHour = i.ToString("00");
                    if (theHour == thisHour)
                    {
                        selString = " SELECTED";
                    }
                    else
                    {
                        selString = "";
                    }
                    w("<OPTION VALUE=\"" + i + "\"" + selString + ">" + i + "</OPTION>");
                }
                w("</SELECT>");

                // Minute
                w("<SELECT NAME=\"minute\">");
                // Minutes are offered in steps of five, from 00 to 55. A stored minute that is not
                // a multiple of five matches no option, so the browser shows the first one, "00".
                for (i = 0; i <= 55; i += 5)
                {
                    thisHour = i.ToString("00");
                    if (theMinute == thisHour)
                    {
                        selString = " SELECTED";
                    }
                    else
                    {
                        selString = "";
                    }
                    w("<OPTION VALUE=\"" + thisHour + "\"" + selString + ">" + thisHour + "</OPTION>");
                }
                w("</SELECT>");

                // AM/PM
                w("<SELECT NAME=\"ampm\">");
                int theHourInteger;
                // PM is preselected when the stored designator is the literal "PM" or the hour
                // parses above 12. In every other case, including a new schedule where both are
                // null, AM is preselected.
                if (theAMPM == "PM" || (int.TryParse(theHour, out theHourInteger) && theHourInteger > 12))
                {
                    w("<OPTION VALUE=\"AM\">" + StringName(StringIDs.strAM) + "</OPTION>" +
                     "<OPTION VALUE=\"PM\" SELECTED>" + StringName(StringIDs.strPM) + "</OPTION>");
                }
                else
                {
                    w("<OPTION VALUE=\"AM\" SELECTED>" + StringName(StringIDs.strAM) + "</OPTION>" +
                     "<OPTION VALUE=\"PM\">" + StringName(StringIDs.strPM) + "</OPTION>");
                }

                // Hour, minute and AM/PM selects share the single time cell that closes here.
                w("</td>");

                // GetUpperBound(0) of the seven-entry array is 6, so the loop below covers indices
                // 0 through 6.
                max = IntervalName.GetUpperBound(0);

                // Interval
                w("<td>");
                w("<SELECT NAME=\"interval\">");
                // Marks the option whose posted value equals the stored Interval. This is a value
                // match, not an index match, so stored 1 selects the third entry.
                for (i = 0; i <= max; i++)
                {
                    if (dayInterval == IntervalValue[i])
                    {
                        selString = " SELECTED";
                    }
                    else
                    {
                        selString = "";
                    }
                    w("<OPTION VALUE=\"" + IntervalValue[i] + "\"" + selString + ">" + IntervalName[i] + "</OPTION>");
                }
                w("</td>");
                w("");


                // For the distribution types the fourth cell is a remote site picker named
                // actionid. Its first option has value 0, which ValidateData rejects for these
                // types.
                if (strType == SchedEngine.SCHEDTYPE_DISTRIB_COLLECT || strType == SchedEngine.SCHEDTYPE_DISTRIB_UPDATEDCARTRIDGES)
                {
                    // Remote Sites Selection
                    w("<td>");
                    w("<SELECT NAME=\"actionid\"><option value=\"0\">&nbsp;&nbsp;&nbsp;");

                    // Only sites with Firewall=False are offered, ordered by name. An edited
                    // schedule whose ActionID is not in this list gets no selected option, so the
                    // browser shows the blank first entry.
                    sql = "SELECT RS_ID, Name FROM [RemoteSite] WHERE Firewall=False ORDER BY Name";
                    pdb.GetReader(sql);
                    while (pdb.Read())
                    {
                        j = pdb.ReadInt0("RS_ID");
                        RSName = pdb.ReadStrE("Name");
                        if (remotesiteID == j)
                        {
                            selString = " SELECTED";
                        }
                        else
                        {
                            selString = "";
                        }
                        w("<option value=\"" + j + "\"" + selString + ">" + HttpUtility.HtmlEncode(RSName) + "</option>");
                    }
                    pdb.CloseReader();

                    w("</SELECT></td>");

                    // Dummy field: response to Email To
                    w("<INPUT TYPE=\"hidden\" NAME=\"emailto\" VALUE=\"0\">");
                    w("");
                }
                else
                {
                    // Email Responses

                    // Email Recipients Selection
                    sql = "SELECT U_ID, Name, Type, Email FROM [User] ORDER BY Type, Name";

                    w("<td>");
                    // A new schedule, with an empty EmailTo, defaults the recipient to the current
                    // user, iU_ID.
                    if (EmailToUser == "")
                    {
                        EmailToUser = iU_ID;
                    }
                    w("<SELECT NAME=\"emailto\">");

                    // Only discovery schedules get a blank option with value 0, so only they can
                    // be saved without a recipient.
                    if (strType == SchedEngine.SCHEDTYPE_DISCOVERY)
                    {
                        // show a no response option if we are doing a discovery
                        w("<option value='0'> </option>");
                    }

                    pdb.GetReader(sql);
                    while (pdb.Read())
                    {
                        UID = pdb.ReadStrE("U_ID");
                        UName = pdb.ReadStrE("Name");
                        Email = pdb.ReadStrE("Email").Trim();
                        // A user is listed only with a non-blank email or the USERTYPE_NET type.
                        // If the preselected user is filtered out, no option carries SELECTED and
                        // the browser submits the first listed entry.
                        if (Email != "" || pdb.ReadStrE("Type") == StringIDs.USERTYPE_NET)
                        {
                            // Users of the USERTYPE_NET type are shown with the StringName(833)
                            // text prefixed to their name.
                            if (pdb.ReadStrE("Type") == StringIDs.USERTYPE_NET)
                            {
                                // This is a Windows user
                                UName = StringName(833) + ": " + UName;
                            }
                            if (EmailToUser == UID)
                            {
                                selString = " SELECTED";
                            }
                            else
                            {
                                selString = "";
                            }
                            w("<option value=\"" + UID + "\"" + selString + ">" + HttpUtility.HtmlEncode(UName) + "</option>");
                        }
                    }
                    pdb.CloseReader();
                    w("</SELECT></td>");
                    w("");
                }

                // Description
                w("<td>");
                // The description is attribute-encoded because it is placed inside a single-quoted
                // value. SaveSchedule receives it as the "Desc" field via StringIDs.URL_desc.
                w("<input type='text' Name='Desc' value='" + HttpUtility.HtmlAttributeEncode(description) + "'>");
                w("");

            }

            w("</tr></table>");

            // Type-specific option panels are written after the main table but still inside the
            // form. Their named fields are submitted with the save and read back by the
            // GetQueryStringFor* builder for the same type.
            if (strType == SchedEngine.SCHEDTYPE_REPORT_PAGESPERDAY ||
                strType == SchedEngine.SCHEDTYPE_REPORT_SUPPLIESUSAGE)
            {
                w("<P><table border='0' cellspacing='1' cellpadding='2' bgcolor='gray'><tr bgcolor='#ffffff'><td>");
                if (strType == SchedEngine.SCHEDTYPE_REPORT_PAGESPERDAY)
                {
                    // CreateSelectionForm(true) and ShowForm(true) write the report selection
                    // panels inline, inside a bordered single-cell table opened above and closed
                    // after the branch.
                    var crfrm = new CounterListForm();
                    crfrm.CreateSelectionForm(true);
                    crfrm = null;
                }
                else if (strType == SchedEngine.SCHEDTYPE_REPORT_SUPPLIESUSAGE)
                {
                    var tonform = new TonerForm();
                    tonform.ShowForm(true);
                    tonform = null;
                }
                w("</td></tr></table></P>");
            }
            else if (strType == SchedEngine.SCHEDTYPE_FTPPRINTING)
            {
                // txt file format options
                bool hasFields;
                // The FTP printing panel writes its own fields, including the p_id and filenames
                // values that ValidateData requires.
                ShowDPrintConfiguration(true, out hasFields);
            }
            else if (strType == SchedEngine.SCHEDTYPE_PRINTERDATA)
            {
                w(GetTableForExportDataSchedule(true));
            }
            else if (strType == SchedEngine.SCHEDTYPE_TonerChanges)
            {
                ShowTonerChangesScheduleTable(0, true, StringIDs.URL_frmSchedule);
            }
            else if (strType == SchedEngine.SCHEDTYPE_ColorMonoPageReport)
            {
                //Color Mono Page Report
                using (PSVDB psvdb = NewPSVDB())
                {
                    // isEdit comes from the request's SC_ID rather than the parameter. The two
                    // agree because Page_Load passes Request["SC_ID"] for edit and "" for add.
                    bool isEdit = !string.IsNullOrEmpty(q("SC_ID"));
                    bool isMonth;
                    ShowColorMonoScheduleTable(0, true, StringIDs.URL_frmSchedule, psvdb, true, isEdit, out isMonth);
                }
            }
            else if (strType == SchedEngine.SCHEDTYPE_USAGE_REPORT)
            {
                ShowUsageReportSchduleTable(0, StringIDs.URL_frmSchedule, true);
            }
            else if (strType == SchedEngine.SCHEDTYPE_MonthlyReport)
            {
                wPrintingReportFormFields(StringIDs.URL_frmSchedule, 0, true);

            }
            else if (strType == "4731")
            {
                // For the "4731" type, HForm is filled from the stored query string when editing,
                // or from the current request for a new schedule. It then writes its fields table
                // into the form.
                HForm frm = new HForm(iLanguageId);
                if (SC_ID != "")
                {
                    var sorage = new OBTAVEL.Common.Database.Schedule.Data() { queryString = scheduleQueryString };
                    frm.ReadScheduleData(sorage);
                }
                else
                {
                    frm.ReadRequest();
                }
                frm.wFormFieldsTable(false);

            }

            w(@"<table border='0' cellpadding='2' cellspacing='1' >");
            // The submit button is named "save"; its presence in the request is what makes
            // Page_Load validate and store instead of redrawing the form.
            w(@"<tr><td colspan=5><INPUT TYPE=""submit"" CLASS=""menubutton"" NAME=""save"" VALUE=""" + StringName(StringIDs.strSave) + @""">");
            w(@"</td></tr></table></form>");
        }

        private bool IsEmailSubjectVisible()
        {
            return false;
        }

        /// <summary>
        /// This method shows 'schedule list'
        /// </summary>
        private void ShowScheduleList()
        {
            // Writes the add button(s) and then a table of all Schedule rows of the current type.
            // Each row has an edit link, date, time, interval name, recipient or remote site,
            // description, last processing status and a delete link.
            string SQL = null;
            string addCaption = null;
            string noDataMsg = null;
            string listCaption = null;
            int SC_ID = 0;
            DateTime SchedTime = DateTime.MinValue;
            short dayInterval = 0;
            // Ordered by stored Interval value 0 to 6, so the code below indexes it directly with
            // the Interval column.
            string[] IntervalName = new string[] {
            StringName(1828),
            StringName(1914),
            StringName(1829),
            StringName(1830),
            StringName(1831),
            StringName(1832),
            StringName(2284)
        };
            // Set only for the two distribution types. It switches the SQL to join RemoteSite and
            // the fourth column to a remote site link.
            bool RemoteSyncOnly = false;
            string sLastProcessingFinished = null;
            string sAdditionalQueryString = null;
            // Picks the add-button text, the message for an empty list and the list caption.
            // SCHEDTYPE_PRINTERDATA and SCHEDTYPE_MonthlyReport leave noDataMsg null, and the
            // default case leaves both noDataMsg and listCaption null. Those cases then write an
            // empty topic span or no caption.
            switch (strType)
            {
                case SchedEngine.SCHEDTYPE_DISCOVERY:
                    addCaption = StringName(1480);
                    noDataMsg = StringName(1483);
                    listCaption = StringName(StringIDs.strListOfScheduledDiscoveries);
                    break;
                case SchedEngine.SCHEDTYPE_DISTRIB_COLLECT:
                    addCaption = StringName(StringIDs.strDistribNewCollScheduleMenu);
                    noDataMsg = StringName(StringIDs.strDistribCollectNoSchedules);
                    listCaption = StringName(StringIDs.strScheduledCollects);
                    RemoteSyncOnly = true;
                    break;
                case SchedEngine.SCHEDTYPE_DISTRIB_UPDATEDCARTRIDGES:
                    addCaption = StringName(StringIDs.strDistribNewUpdatedCartridgesScheduleMenu);
                    noDataMsg = StringName(StringIDs.strDistribUpdatedCartridgesNoSchedules);
                    listCaption = StringName(StringIDs.strScheduledUpdatedCartridges);
                    RemoteSyncOnly = true;
                    break;
                case SchedEngine.SCHEDTYPE_REPORT_PAGESPERDAY:
                    addCaption = StringName(1786);
                    noDataMsg = StringName(1787);
                    listCaption = StringName(1788);
                    break;
                case SchedEngine.SCHEDTYPE_REPORT_SUPPLIESUSAGE:
                    addCaption = StringName(1781);
                    noDataMsg = StringName(1782);
                    listCaption = StringName(1783);
                    break;
                case SchedEngine.SCHEDTYPE_FTPPRINTING:
                    addCaption = StringName(1792);
                    noDataMsg = StringName(StringIDs.strFTPPrintingNoSchedules);
                    listCaption = StringName(StringIDs.strListOfScheduledFTPPrinting);
                    break;
                case SchedEngine.SCHEDTYPE_TonerChanges:
                    addCaption = StringName(4145);
                    noDataMsg = StringName(4146);
                    listCaption = StringName(4147);
                    break;
                case SchedEngine.SCHEDTYPE_USAGE_REPORT:
                    addCaption = SN(3386);
                    noDataMsg = SN(3388);
                    listCaption = SN(3385);
                    break;
                case SchedEngine.SCHEDTYPE_PRINTERDATA:
                    addCaption = SN(3574);
                    listCaption = SN(3573);
                    break;
                case SchedEngine.SCHEDTYPE_ColorMonoPageReport:
                    addCaption = SN(3578);
                    noDataMsg = string.Empty;
                    listCaption = SN(3576);
                    break;
                case SchedEngine.SCHEDTYPE_EXPORT_SUPPLIES_LEVELS:
                    addCaption = StringName(4478);
                    noDataMsg = StringName(4479);
                    listCaption = StringName(4480);
                    break;
                case SchedEngine.SCHEDTYPE_MonthlyReport:
                    addCaption = StringName(4636);
                    listCaption = StringName(4634);
                    break;
                default:
                    addCaption = StringName(StringIDs.strScheduleAdd);
                    break;
            }

            // Show screen caption and start a new page if the data is getting bumped from right
            if (strType == SchedEngine.SCHEDTYPE_FTPPRINTING)
            {
                w("<Form><INPUT TYPE=\"button\" CLASS='menubutton' NAME=\"addschedule\" VALUE=\"" + addCaption + "\" " +
                  "onClick='window.location.href=\"" + StringIDs.PAGE_DPrint + "\"'></Form>");
            }
            else
            {
                w("<Form><INPUT TYPE=\"button\" CLASS='menubutton' NAME=\"addschedule\" VALUE=\"" + addCaption + "\" " +
                  "onClick='window.location.href=\"Schedule.aspx?type=" + HttpUtility.UrlEncode(strType) + "&mode=" + StringIDs.QSPARAM_add + "\"'>");
                // Discovery schedules get two extra buttons next to the add button, linking to the
                // discovery page and the scheduled printer import page.
                if (strType == SchedEngine.SCHEDTYPE_DISCOVERY)
                {
                    w("&nbsp;&nbsp;&nbsp;<INPUT TYPE=\"button\" CLASS='menubutton' NAME=\"discovery\" VALUE=\"" + StringName(StringIDs.strToolDiscovery) + "\" " +
                      "onClick='window.location.href=\"Discovery.aspx\"'>");
                    w("&nbsp;&nbsp;&nbsp;<INPUT TYPE=\"button\" CLASS='menubutton' NAME=\"ScheduleImport\" VALUE=\"" + StringName(StringIDs.strImport) + " " + StringName(StringIDs.strPrinters) + "\" " +
                      "onClick='window.location.href=\"PrinterImport.aspx?Mode=scheduled\"'>");
                }
                w("</Form>");
            }

            // TryParse leaves 0 for a non-numeric type. The number is placed directly into the
            // WHERE clause of both queries.
            int scheduleType;
            int.TryParse(strType, out scheduleType);

            // obtain saved schedules
            if (RemoteSyncOnly)
            {
                // The inner join lists only schedules whose ActionID matches an existing
                // RemoteSite row, and adds RS_ID and SiteName for the site column.
                SQL = "SELECT Schedule.*, RemoteSite.RS_ID, RemoteSite.Name As SiteName FROM Schedule INNER JOIN RemoteSite ON Schedule.ActionID = RemoteSite.RS_ID WHERE [Schedule].Type=" + scheduleType + " ORDER BY SC_ID";
            }
            else
            {
                // The left join keeps schedules whose EmailTo matches no user, such as "0". Their
                // UserName, U_ID and UserType then come back null.
                SQL =
                    "SELECT [Schedule].*, [User].Name as UserName, [User].U_ID, [User].Type as UserType " +
                    "FROM [Schedule] LEFT JOIN [User] ON [Schedule].EmailTo = [User].U_ID "
                    + " WHERE [Schedule].Type=" + scheduleType
                    + " ORDER BY SC_ID";
            }

            using (PSVDB psvdb = NewPSVDB())
            {
                // The first Read decides between the empty message and the table. The do/while
                // then handles that already-read row before reading again, so the first row is not
                // skipped.
                psvdb.db.GetReader(SQL);

                // check for records
                if (!psvdb.db.Read())
                {
                    // no scheduled reminders
                    w("<P><SPAN class=\"pageTopic\">" + noDataMsg + "</SPAN></P>");
                }
                else
                {
                    if (!string.IsNullOrEmpty(listCaption))
                    {
                        w("<P><SPAN class=\"pageTopic\">" + listCaption + ":</SPAN>");
                    }

                    // begin writing data
                    wTable();

                    // write table headers
                    w("<tr bgcolor='#eeeeee' align='center'>");
                    w("<th>" + StringName(713) + "</th>");
                    w("<th>" + StringName(StringIDs.strDate) + "</th>");
                    w("<th>" + StringName(StringIDs.strTime) + "</th>");
                    w("<th>" + StringName(StringIDs.strInterval) + "</th>");
                    if (RemoteSyncOnly)
                    {
                        w("<th>" + StringName(1806) + "</th>");
                    }
                    else
                    {
                        w("<th>" + StringName(StringIDs.strRecipient) + "</th>");
                    }
                    w("<th>" + StringName(StringIDs.strDescription) + "</th>");
                    w("<th>" + StringName(StringIDs.strStatus) + "</th>");
                    w("<th>" + StringName(StringIDs.strDelete) + "</th>");
                    w("");

                    do
                    {
                        // read records
                        SC_ID = psvdb.db.ReadInt0("SC_ID");
                        // Parsed without a format provider, so the current culture applies, as in
                        // the form.
                        SchedTime = Convert.ToDateTime(psvdb.db.ReadStrE("DateTime"));
                        dayInterval = psvdb.db.ReadInt160("Interval");
                        // A stored query string is appended to the edit link after an "&". The
                        // edit page then receives the saved options as request parameters
                        // alongside type, mode and SC_ID.
                        if (Convert.IsDBNull(psvdb.db.ReadStrN("QueryString")))
                        {
                            sAdditionalQueryString = "";
                        }
                        else
                        {
                            sAdditionalQueryString = "&" + psvdb.db.ReadStrE("QueryString");
                        }

                        // write data
                        w("<tr bgcolor='white' align='center'>");
                        w("<td><a href=\"" + StringIDs.PAGE_Schedule + "?type=" + HttpUtility.UrlEncode(strType) + "&mode=" + StringIDs.QSPARAM_edit + "&SC_ID=" + SC_ID + "&" + sAdditionalQueryString + "\">" +
                          "<img src='icons/alert16.gif' border='0'></a></td>");
                        // The date uses a fixed long pattern, and the time uses the current
                        // culture's short time pattern.
                        w("<td align=\"left\">" + SchedTime.ToString("dddd, MMMM dd yyyy") + "</td>");
                        w("<td align=\"left\">" + SchedTime.ToString(CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern) + "</td>");
                        // The stored Interval indexes the name array directly. A value outside 0
                        // to 6 throws IndexOutOfRangeException and stops the list.
                        w("<td align=\"left\">" + IntervalName[dayInterval] + "</td>");
                        if (RemoteSyncOnly)
                        {
                            // The remote site cell links to the distribution page in site edit
                            // mode for the joined RS_ID, showing the HTML-encoded site name.
                            w("<td align=\"left\"><A HREF=\"" + StringIDs.PAGE_Distrib + "?" + StringIDs.URL_mode_site + "&"
                                + StringIDs.URL_cmd_edit + "&"
                                + StringIDs.URL_rs_id + "=" + psvdb.db.ReadStrE("RS_ID")
                                + "\">" + HttpUtility.HtmlEncode(psvdb.db.ReadStrE("SiteName")) + "</A></td>");
                        }
                        else
                        {
                            w("<td align=\"left\">");
                            // Conversion.Val reads the leading number of EmailTo, so "0", empty or
                            // non-numeric values leave the recipient cell blank. Only positive ids
                            // show a user.
                            if (Conversion.Val(psvdb.db.ReadStrE("EmailTo")) > 0)
                            {
                                // USERTYPE_NET users are linked to the user list page by U_ID.
                                // Other users get a plain icon and their encoded name.
                                if (psvdb.db.ReadStrE("UserType") == StringIDs.USERTYPE_NET)
                                {
                                    // This is a Windows user
                                    w("<A HREF=\"" + StringIDs.PAGE_UserList + "?" + StringIDs.URL_U_ID + "=" + psvdb.db.ReadStrE("U_ID") + "\">" +
                                      "<img src='icons/user-folder16.gif' border='0'>" + HttpUtility.HtmlEncode(psvdb.db.ReadStrE("UserName")) + "</A>");
                                }
                                else
                                {
                                    w("<img src='icons/user16.gif' border='0'>" + HttpUtility.HtmlEncode(psvdb.db.ReadStrE("UserName")));
                                }
                            }
                            w("");
                        }
                        string description = psvdb.db.ReadStrE("Description");
                        w("<td align=\"left\">&nbsp;" + HttpUtility.HtmlEncode(description) + "</td>");

                        // LastProcessingFinished is written into the status column as stored,
                        // without encoding.
                        sLastProcessingFinished = psvdb.db.ReadStrE("LastProcessingFinished");
                        w("<td align=\"left\">&nbsp;" + sLastProcessingFinished + "</td>");
                        // The delete link returns to this page with mode=delete and the row's
                        // SC_ID. Page_Load then calls DeleteSchedule and redirects back to this
                        // list.
                        w("<td><a title=\"" + StringName(StringIDs.strDelete) + "\" href='" + StringIDs.PAGE_Schedule + "?type=" + HttpUtility.UrlEncode(strType) + "&mode=" +
                           StringIDs.QSPARAM_delete + "&SC_ID=" + SC_ID + "'><img src='icons/trashcan.gif' border='0'></a></td>");
                        w("");

                    } while (psvdb.db.Read());

                    // end table
                    w("</table>");
                }
            }
        }

        /// <summary>
        /// This method saves schedule with the specified SC_ID,
        /// POSTs information from form fields -- sDatetime, sInterval, iEmailTo
        /// </summary>
        /// <param name="SC_ID"></param>
        /// <param name="sDatetime"></param>
        /// <param name="sInterval"></param>
        /// <param name="iEmailTo"></param>
        private void SaveSchedule(string SC_ID, string sDatetime, string sInterval, string iEmailTo, string intActionID, string strDescription)
        {
            // Inserts a new Schedule row when SC_ID is empty, otherwise updates the row with that
            // SC_ID. The type-specific options are first collected from the current request into
            // the string stored in QueryString.
            string queryString = null;

            // Retrieve query string
            if (strType == SchedEngine.SCHEDTYPE_REPORT_PAGESPERDAY)
            {
                // report: pages per day
                queryString = Engine.EscapeSingleQuote(GetQueryStringForPagesPerDay());
            }
            else if (strType == SchedEngine.SCHEDTYPE_REPORT_SUPPLIESUSAGE)
            {
                // report: supplies usage
                queryString = Engine.EscapeSingleQuote(GetQueryStringForSuppliesUsage());
            }
            else if (strType == SchedEngine.SCHEDTYPE_FTPPRINTING)
            {
                // FTP printing
                queryString = Engine.EscapeSingleQuote(GetQueryStringForFTPPrinting());
            }
            else if (strType == SchedEngine.SCHEDTYPE_TonerChanges)
            {
                queryString = GetQueryStringForTonerChanges();
            }
            else if (strType == SchedEngine.SCHEDTYPE_PRINTERDATA)
            {

                queryString = Engine.EscapeSingleQuote(GetQueryStringForPrinterData());

            }
            else if (strType == SchedEngine.SCHEDTYPE_ColorMonoPageReport)
            {
                queryString = GetQueryStringForColorMonoPageReport();
            }
            else if (strType == SchedEngine.SCHEDTYPE_USAGE_REPORT)
            {
                queryString = GetQueryStringForUsageReport();
            }
            else if (strType == SchedEngine.SCHEDTYPE_MonthlyReport)
            {
                queryString = PrintingReport.GetQueryString();
            }
            else if (strType == "4731")
            {
                HForm frm = new HForm(iLanguageId);
                frm.ReadRequest();

                queryString = frm.MakeQueryStringForSchedule();
            }
            else
            {
                queryString = string.Empty;
            }

            // The distribution form always posts emailto=0. An empty value from any other form is
            // also stored as "0", which the list shows as no recipient.
            if (iEmailTo == "")
            {
                iEmailTo = "0";
            }

            using (PsvDatabase pdb = EditionOption.NewPsvDatabase())
            {
                // A new row takes its SC_ID from GetNextID and its Type from strType. int.Parse
                // and DateTime.Parse throw on non-numeric or unparsable input. sDatetime is the
                // "date h:mm AM/PM" text built in Page_Load and is parsed with the current
                // culture.
                if (SC_ID == "")
                {
                    // Add new schedule
                    var nextID = pdb.GetNextID("Schedule", "SC_ID");
                    var sql = new PSVCore.ObtavelDatabase.SqlParams("Schedule");
                    sql.SetEq("SC_ID", nextID);
                    sql.SetEq("Type", int.Parse(strType));
                    sql.SetEq("DateTime", DateTime.Parse(sDatetime));
                    sql.SetEq("interval", int.Parse(sInterval));
                    sql.SetEq("ModifiedBy", iU_ID);
                    sql.SetEq("EmailTo", iEmailTo);
                    sql.SetEq("Description", strDescription);
                    sql.SetEq("ActionID", intActionID);
                    sql.SetEq("QueryString", queryString);
                    pdb.ExecSqlInsertParams(sql);

                    // if FTP printing - update config value
                    if (strType == SchedEngine.SCHEDTYPE_FTPPRINTING)
                    {
                        PsvConfig.Save(DDK.FtpPrintingSchedule, "true");
                        ReloadConfigKeyInEngine(DDK.FtpPrintingSchedule);
                    }
                }
                else
                {
                    // Update schedule
                    var sql = new PSVCore.ObtavelDatabase.SqlParams("Schedule");
                    sql.SetEq("DateTime", DateTime.Parse(sDatetime));
                    sql.SetEq("interval", int.Parse(sInterval));
                    sql.SetEq("ModifiedBy", iU_ID);
                    sql.SetEq("EmailTo", iEmailTo);
                    sql.SetEq("Description", strDescription);
                    sql.SetEq("ActionID", intActionID);
                    sql.SetEq("QueryString", queryString);
                    sql.WhereEq("SC_ID", SC_ID);
                    pdb.ExecSqlUpdateParams(sql);

                }
            }
        }

        /// <summary>
        /// This method generates query string for 'supplies usage report'
        /// </summary>
        /// <returns></returns>
        private string GetQueryStringForSuppliesUsage()
        {
            // Builds the supplies usage options from the request. Missing or empty supplytype,
            // printeroptions and options fall back to "toner", "printeraddress" and "percentleft".
            // All other fields are copied unencoded, and a missing field adds just "name=".
            // Example: with only P_ID=6 posted, the result starts
            // "P_ID=6&supplytype=toner&format=&printeroptions=printeraddress&options=percentleft&showredpercent=".
            string queryString = null;
            string Options = null;
            string SupplyType = null;
            string PrinterOptions = null;

            // supplytype
            SupplyType = Request["supplytype"] ?? "";
            if (SupplyType == "")
            {
                SupplyType = "toner";
            }

            // printeroptions
            PrinterOptions = Request["printeroptions"] ?? "";
            if (PrinterOptions == "")
            {
                PrinterOptions = "printeraddress";
            }

            // options
            Options = Request["options"] ?? "";
            if (Options == "")
            {
                Options = "percentleft";
            }

            // Generate query string:
            // P_ID=6&supplytype=toner&format=dhtml&printeroptions=printeraddress&options=percentleft&showredpercen
            queryString = "P_ID=" + Request["P_ID"] + "&supplytype=" + SupplyType + "&format=" + Request["format"];
            queryString = queryString + "&printeroptions=" + PrinterOptions + "&options=" + Options;
            queryString = queryString + "&showredpercent=" + Request["showredpercent"] + "&showreddays=" + Request["showreddays"];
            queryString = queryString + "&dataolderdays=" + Request["dataolderdays"] + "&optimizeperformance=" + Request["optimizeperformance"];
            queryString = queryString + "&ordersupplies=" + Request["ordersupplies"];
            // rs_id is appended last, and only when its value is not the empty string.
            if (Request["rs_id"] != "")
            {
                queryString = queryString + "&rs_id=" + Request["rs_id"];
            }

            return queryString;
        }

        /// <summary>
        /// This method generates query string for 'pages per day report'
        /// </summary>
        /// <returns></returns>
        private string GetQueryStringForPagesPerDay()
        {
            // Builds the pages-per-day options. Printer, radFormat and daterange are always
            // present, while the checkboxes, pagesper and rs_id are added only when not "".
            // Example: daterange=interval, noofunits=1, period=days gives
            // "...&daterange=interval&noofunits=1&period=days".
            string queryString = null;

            // Printer=0&radFormat=dhtml&chkChart=on&chkData=on&chkAverage=on&daterange=interval&
            // noofunits=1&period=days&DateFrom=&ToDate=&pagesper=days
            queryString = "Printer=" + Request["Printer"] + "&radFormat=" + Request["radFormat"];
            if (Request["chkChart"] != "")
            {
                queryString = queryString + "&chkChart=" + Request["chkChart"];
            }
            if (Request["chkData"] != "")
            {
                queryString = queryString + "&chkData=" + Request["chkData"];
            }
            if (Request["chkAverage"] != "")
            {
                queryString = queryString + "&chkAverage=" + Request["chkAverage"];
            }
            queryString = queryString + "&daterange=" + Request["daterange"];
            // With an interval range, noofunits is added only when its numeric value is positive.
            // Any other range writes DateFrom and DateTo instead.
            if (Request["daterange"] == "interval")
            {
                if (Conversion.Val(Request["noofunits"]) > 0)
                {
                    queryString = queryString + "&noofunits=" + Request["noofunits"];
                }
                if (Request["period"] != "")
                {
                    queryString = queryString + "&period=" + Request["period"];
                }
            }
            else
            {
                queryString = queryString + "&DateFrom=" + Request["DateFrom"] + "&DateTo=" + Request["DateTo"];
            }
            if (Request["pagesper"] != "")
            {
                queryString = queryString + "&pagesper=" + Request["pagesper"];
            }
            if (Request["rs_id"] != "")
            {
                queryString = queryString + "&rs_id=" + Request["rs_id"];
            }

            return queryString;
        }

        /// <summary>
        /// This method validates form data and returns errors (if any)
        /// </summary>
        /// <returns></returns>    
        private string ValidateData()
        {
            // Collects every failed check into one string of messages, mostly separated by <BR>.
            // An empty result means the data passed, and Page_Load then saves. Otherwise the text
            // is written with wError and nothing is stored.
            string status = "";

            // Check date
            if (!Information.IsDate(Request[StringIDs.URL_date]))
            {
                status = status + StringName(StringIDs.strEnterValidDate) + "<BR>";
            }

            // Remote Sites selected for Distrib Collecting/Sending schedule
            if (strType == SchedEngine.SCHEDTYPE_DISTRIB_COLLECT || strType == SchedEngine.SCHEDTYPE_DISTRIB_UPDATEDCARTRIDGES)
            {
                // The value "0" is the blank first entry of the remote site picker, so a
                // distribution schedule must name a site.
                if (Request["actionid"] == "0")
                {
                    status += StringName(StringIDs.strPleaseSelectRemoteSite);
                }
            }

            // Report pages per day
            if (strType == SchedEngine.SCHEDTYPE_REPORT_PAGESPERDAY)
            {
                // Date bounds are checked only when the range is fixed. The messages come from
                // Engine.ValidateFromAndToDates in the current language.
                if (Request["daterange"] == StringIDs.DATE_fixed)
                {
                    // user has entered From/To range
                    status += Engine.ValidateFromAndToDates(iLanguageId, Request["DateFrom"] ?? "", Request["ToDate"] ?? "");
                }
            }

            // FTP printing
            if (strType == SchedEngine.SCHEDTYPE_FTPPRINTING)
            {
                // FTP printing needs both a file name list and a printer set. Either missing or
                // empty adds its own message.
                if ((Request["filenames"] ?? "") == "")
                {
                    status = status + StringName(StringIDs.strSetFilenames) + "<BR>";
                }
                if ((Request["p_id"] ?? "") == "")
                {
                    status = status + StringName(StringIDs.strSetPrinterSet) + "<BR>";
                }
            }

            return status;
        }


        /// <summary>
        /// This method builds query string for FTP printing
        /// </summary>
        /// <returns></returns>
        private string GetQueryStringForFTPPrinting()
        {
            // Builds the FTP printing string from a fixed list of thirteen fields in this order,
            // joined by "&" with no leading separator. Each value is URL-encoded. A missing field
            // becomes "name=", for example "p_id=3&filenames=a.txt&timeout=&...".
            string[] ParameterName = new string[]
            {
                "p_id",
                "filenames",
                "timeout",
                "folderpath",
                "protocol",
                "LPRqueue",
                "BufferSize",
                "MaxThreads",
                "chkIPFiltering",
                "chkFirmwareUpgrade",
                "txtIncludeStatus",
                "txtExcludeStatus",
                "chkNoDuplicate"
            };

            StringBuilder result = new StringBuilder();

            bool isFirst = true;
            foreach (string paramName in ParameterName)
            {
                if (isFirst)
                {
                    isFirst = false;
                }
                else
                {
                    result.Append(@"&");
                }
                result.Append(paramName + "=" + HttpUtility.UrlEncode(Request[paramName]));
            }

            return result.ToString();
        }

        /// <summary>
        /// Builds the toner changes string as "schedule=true" followed by "&amp;name=value" for
        /// each listed field. Values are not encoded, and missing ones leave "name=".
        /// </summary>
        private string GetQueryStringForTonerChanges()
        {
            string[] ParameterName = new string[]
            {
                "rs_id",
                "PrnGrp",
                "format",
                "TableSize",
                "noofunits",
                "period"
            };

            StringBuilder result = new StringBuilder();

            result.Append("schedule=true");
            foreach (string paramName in ParameterName)
            {
                result.Append("&" + paramName + "=" + Request[paramName]);
            }


            return result.ToString();
        }

        /// <summary>
        /// This method builds query string for printer data report
        /// </summary>
        /// <returns></returns>
        private string GetQueryStringForPrinterData()
        {
            // The printer data string always ends with cmd=show. Only the format and rs_id values
            // vary.
            string queryString = null;

            // printer ip address, export format, report type 
            queryString = "format=" + Request["format"] + "&rs_id=" + Request["rs_id"] + "&cmd=show";

            return queryString;
        }


        /// <summary>
        /// This method builds query string for Color Mono Page Report
        /// </summary>
        /// <returns></returns>
        private string GetQueryStringForColorMonoPageReport()
        {
            // Builds the color/mono page report string starting with "Schedule=true" and followed
            // by twelve unencoded fields in this order. Example: rs_id=2 with P_ID=5 and nothing
            // else gives "Schedule=true&rs_id=2&P_ID=5&showData=&...&period=".
            string[] ParameterName = new string[]
            {
                "rs_id",
                "P_ID",
                "showData",
                "showValues",
                "showChanges",
                "ShowNotPrinted",
                "ShowInterval",
                "ShowAllData",
                "showFrom",
                "showTo",
                "noofunits",
                "period"
            };

            StringBuilder result = new StringBuilder();

            result.Append("Schedule=true");
            foreach (string paramName in ParameterName)
            {
                result.Append("&" + paramName + "=" + Request[paramName]);
            }


            return result.ToString();
        }

        /// <summary>
        /// Builds the usage report string as
        /// "Schedule=true&amp;rs_id=...&amp;PG_ID=...&amp;bShowEngineCounts=..." from the request,
        /// with values not encoded.
        /// </summary>
        private string GetQueryStringForUsageReport()
        {
            string[] ParameterName = new string[]
            {
                "rs_id",
                "PG_ID",
                "bShowEngineCounts"
            };

            StringBuilder result = new StringBuilder();

            result.Append("Schedule=true");
            foreach (string paramName in ParameterName)
            {
                result.Append("&" + paramName + "=" + Request[paramName]);
            }


            return result.ToString();
        }

        /// <summary>
        /// Page's primary entry point
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected void Page_Load(object sender, EventArgs e)
        {
            // Don't allow access to unlicensed users

            if (NoAccess())
            {
                // Returns before any HTML is written, so a user refused by NoAccess gets none of
                // this page's output.
                return;
            }

            // -------------------------------------------------------
            string mode = null;
            string PostedDateTime = null;
            string error = null;

            // The page head and body are written before the mode is examined, so every branch
            // below writes into the same document.
            w("<HTML>");
            PrintTextHead();
            w("<body bgcolor='white'>");

            // Retrieve parameters
            strType = Request["type"] ?? "";
            // No type or an empty type falls back to "1", and that string is then used for all
            // type comparisons.
            if (strType == "")
            {
                strType = "1";
            }
            mode = RequestStr("mode");
            // A submission without the "save" button field is treated as a redraw: edit when SC_ID
            // is present, add otherwise. Only a real press of the button reaches the save branch
            // further down.
            if (mode == "save" && string.IsNullOrEmpty(Request["save"]))
            {
                if (!string.IsNullOrEmpty(Request["SC_ID"]))
                {
                    mode = "edit";
                }
                else
                {
                    mode = "add";
                }
            }

            // The header depends on the normalised mode, so it must run after the fallback above.
            PrintScheduleHeader(mode);

            if (mode == "delete")
            {
                // remove Schedule from database
                DeleteSchedule(Request["SC_ID"]);
                // After deleting, the browser is sent back to the list for the same type.
                Response.Redirect(StringIDs.PAGE_Schedule + "?type=" + strType);
                return;
            }
            if (mode == "add")
            {
                // add Schedule
                ShowScheduleForm("");
                return;
            }
            if (mode == "edit")
            {
                // edit Schedule
                ShowScheduleForm(Request["SC_ID"]);
                return;
            }
            if (mode == "save" && !string.IsNullOrEmpty(Request["save"]) )
            {
                // add or edit Schedule
                error = ValidateData();
                if (error != "")
                {
                    wError(error);
                    return;
                }
                // Joins the posted pieces into text such as "<date> 3:05 PM". The hour is unpadded
                // and the minute two-digit. SaveSchedule parses it with DateTime.Parse.
                PostedDateTime = Request[StringIDs.URL_date] + " " + Request["hour"] + ":" + Request["minute"] + " " + Request["ampm"];
                SaveSchedule(Request["SC_ID"], PostedDateTime, Request["interval"], Request["emailto"], Request["actionid"], Request[StringIDs.URL_desc]);
                // After saving, the browser returns to the list of the same type.
                Response.Redirect(StringIDs.PAGE_Schedule + "?type=" + strType);
                return;

            }

            // The list is shown only when the request carries no rs_id value. Otherwise the page
            // ends after its header.
            if (string.IsNullOrEmpty(Request["rs_id"]))
            {
                // Display page's main content, 'schedule list'
                ShowScheduleList();
            }
        }

        #region PageHeader

        /// <summary>
        /// Create schedule page header
        /// </summary>
        private void PrintScheduleHeader(string strMode)
        {
            // Builds the header caption as "type caption > schedules menu text", adding the edit
            // or add text for those modes. It also picks the help topic and icon per type.
            // Example: a pages-per-day add gives the reports > pages per day caption, the add help
            // topic and the pages-per-day icon. Unknown types use GetNameFromType, an empty help
            // topic and the generic schedule icon.
            string caption = null;
            string nav = null;
            string icon = null;

            // Customize the display according to query string parameter: type
            switch (strType)
            {
                case SchedEngine.SCHEDTYPE_DISCOVERY:
                    caption = StringName(StringIDs.strToolDiscovery);
                    if (strMode == "add")
                    {
                        nav = StringIDs.HelpTopic_adddiscoveryschedule;
                    }
                    else
                    {
                        nav = StringIDs.HelpTopic_schedulediscovery;
                    }
                    icon = StringIDs.ICON_discoverygif;
                    break;
                case SchedEngine.SCHEDTYPE_DISTRIB_COLLECT:
                    caption = StringName(StringIDs.strNavPathRemoteSuppliesMonitoring) + " > " + StringName(StringIDs.strCollecting);
                    nav = StringIDs.HelpTopic_distribcollecting;
                    icon = StringIDs.ICON_distribgif;
                    break;
                case SchedEngine.SCHEDTYPE_DISTRIB_UPDATEDCARTRIDGES:
                    caption = StringName(StringIDs.strNavPathRemoteSuppliesMonitoring) + " > " + StringName(StringIDs.strSending);
                    nav = StringIDs.HelpTopic_distribsending;
                    icon = StringIDs.ICON_distribgif;
                    break;
                case SchedEngine.SCHEDTYPE_REPORT_PAGESPERDAY:
                    caption = StringName(StringIDs.strToolReports) + " > " + StringName(StringIDs.strPagesperDay);
                    if (strMode == "add")
                    {
                        nav = StringIDs.HelpTopic_repPagesPerDayScheduleAdd;
                    }
                    else if (strMode == "edit")
                    {
                        nav = StringIDs.HelpTopic_repPagesPerDayScheduleEdit;
                    }
                    else
                    {
                        nav = StringIDs.HelpTopic_repPagesPerDaySchedule;
                    }
                    icon = StringIDs.ICON_pages_perdaygif;
                    break;
                case SchedEngine.SCHEDTYPE_REPORT_SUPPLIESUSAGE:
                    caption = StringName(StringIDs.strToolReports) + " > " + StringName(StringIDs.strSuppliesUsage);
                    if (strMode == "add")
                    {
                        nav = StringIDs.HelpTopic_repSuppliesUsageScheduleAdd;
                    }
                    else if (strMode == "edit")
                    {
                        nav = StringIDs.HelpTopic_repSuppliesUsageScheduleEdit;
                    }
                    else
                    {
                        nav = StringIDs.HelpTopic_repSuppliesUsageSchedule;
                    }
                    icon = StringIDs.ICON_tonergif;
                    break;
                case SchedEngine.SCHEDTYPE_FTPPRINTING:
                    caption = StringName(StringIDs.strSchedFTPPrinting);
                    nav = StringIDs.HelpTopic_MultiFilePrintSchedule;
                    icon = StringIDs.ICON_uploadpfgif;
                    break;
                case SchedEngine.SCHEDTYPE_TonerChanges:
                    caption = StringName(353);
                    if (strMode == "add")
                    {
                        nav = StringIDs.HelpTopic_repTonerChangesScheduleAdd;
                    }
                    else if (strMode == "edit")
                    {
                        nav = StringIDs.HelpTopic_repTonerChangesScheduleEdit;
                    }
                    else
                    {
                        nav = StringIDs.HelpTopic_repTonerChangesSchedule;
                    }
                    icon = StringIDs.ICON_pages_perdaygif;
                    break;
                case SchedEngine.SCHEDTYPE_USAGE_REPORT:
                    caption = StringName(3374);

                    if (strMode == "add")
                    {
                        nav = StringIDs.HelpTopic_repUsageReportScheduleAdd;
                    }
                    else if (strMode == "edit")
                    {
                        nav = StringIDs.HelpTopic_repUsageReportScheduleEdit;
                    }
                    else
                    {
                        nav = StringIDs.HelpTopic_repUsageReportSchedule;
                    }
                    icon = StringIDs.ICON_export;
                    break;
                case SchedEngine.SCHEDTYPE_PRINTERDATA:
                    caption = StringName(3249);
                    if (strMode == "add")
                    {
                        nav = StringIDs.HelpTopic_repExportDataScheduleAdd;
                    }
                    else if (strMode == "edit")
                    {
                        nav = StringIDs.HelpTopic_repExportDataScheduleEdit;
                    }
                    else
                    {
                        nav = StringIDs.HelpTopic_repExportDataSchedule;
                    }
                    icon = StringIDs.ICON_export;
                    break;
                case SchedEngine.SCHEDTYPE_ColorMonoPageReport:
                    caption = StringName(2855);
                    if (strMode == "add")
                    {
                        nav = StringIDs.HelpTopic_repColorMonoPagesScheduleAdd;
                    }
                    else if (strMode == "edit")
                    {
                        nav = StringIDs.HelpTopic_repColorMonoPagesScheduleEdit;
                    }
                    else
                    {
                        nav = StringIDs.HelpTopic_repColorMonoPagesSchedule;
                    }
                    icon = StringIDs.ICON_pages_perdaygif;
                    break;
                // Export supplies levels schedules reuse the discovery help topics and icon.
                case SchedEngine.SCHEDTYPE_EXPORT_SUPPLIES_LEVELS:
                    caption = StringName(4474);
                    if (strMode == "add")
                    {
                        nav = StringIDs.HelpTopic_adddiscoveryschedule;
                    }
                    else
                    {
                        nav = StringIDs.HelpTopic_schedulediscovery;
                    }
                    icon = StringIDs.ICON_discoverygif;
                    break;
                case SchedEngine.SCHEDTYPE_MonthlyReport:
                    caption = StringName(4390);
                    if (strMode == "add")
                    {
                        nav = StringIDs.HelpTopic_repMonthlyReportScheduleAdd;
                    }
                    else if (strMode == "edit")
                    {
                        nav = StringIDs.HelpTopic_repMonthlyReportScheduleEdit;
                    }
                    else
                    {
                        nav = StringIDs.HelpTopic_repMonthlyReportSchedule;
                    }
                    icon = StringIDs.ICON_pages_perdaygif;
                    break;
                default:
                    caption = GetNameFromType();
                    nav = "";
                    icon = StringIDs.ICON_schedulegif;
                    break;
            }
            caption = caption + " > " + StringName(StringIDs.strSchedulesMenu);
            if (strMode == "edit")
            {
                caption = caption + " > " + StringName(StringIDs.strEdit);
            }
            else if (strMode == "add")
            {
                caption = caption + " > " + StringName(StringIDs.strAdd);
            }

            // Print page header
            CreatePageHeader(icon, caption, StringIDs.PAGE_help, nav, true);

            // add spacing
            createLineSpace();

        }

        /// <summary>
        /// Uses the numeric type itself as a string id for StringName, so an unknown numeric type
        /// still gets a caption. A non-numeric type returns "", which ShowScheduleForm treats as no
        /// title.
        /// </summary>
        private string GetNameFromType()
        {
            int internalType;
            if (!int.TryParse(strType, out internalType))
            {
                return "";
            }
            else
            {
                return StringName(internalType);
            }
        }

        #endregion

        /// <summary>
        /// This method deletes schedule for the specified SC_ID 
        /// and its action log entries
        /// </summary>
        /// <param name="SC_ID"></param>
        private void DeleteSchedule(string SC_ID)
        {
            // Deletes one schedule and then its ActionLog rows with the same SC_ID, both on one
            // connection. A SC_ID that does not parse as an integer deletes nothing, and Page_Load
            // still redirects to the list.
            string pSQL = null;
            int scheduleId;
            if (!int.TryParse(SC_ID, out scheduleId))
            {
                return;
            }
            // The id is inlined only after int.TryParse has succeeded, so the statement contains a
            // plain integer.
            pSQL = "DELETE FROM [Schedule] WHERE SC_ID = " + scheduleId;
            using (PSVDB psvdb = NewPSVDB())
            {
                psvdb.db.ExecSql(pSQL);

                // delete from ActionLog    
                pSQL = "DELETE FROM [ActionLog] WHERE SC_ID = " + scheduleId;
                psvdb.db.ExecSql(pSQL);
            }
        }
    }
}
