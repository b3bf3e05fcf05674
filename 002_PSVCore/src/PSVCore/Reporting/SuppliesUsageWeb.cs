/*
 * Renders a web page for supplies-usage reporting in two modes: an interactive form whose
 * submission runs a SuppliesUsageReport, and a scheduling mode that lists, edits, saves and
 * deletes stored SuppliesUsage schedules. GetTitle reads mode and schedule_id from the query into
 * fields that PageLoad depends on, so GetTitle has to be called first for scheduling mode to take
 * effect. PageLoad first handles a pending save or delete. It then writes one of four outputs: the
 * schedule list, the form, a single-printer report or the full report. ShowForm writes input
 * fields whose names PageLoad and ScheduleSave read back, and in scheduling mode it fills them
 * from a stored schedule.
 */
using System;
using System.Net.Mail;
using System.Web;
using System.Web.UI;
using PSVCore;

namespace PSVCore.Reporting
{
    public class SuppliesUsageWeb : WebBase
    {
        /// <summary>
        /// Query value of mode, set by GetTitle; PageLoad compares it against "scheduling" to
        /// choose the mode.
        /// </summary>
        private string sMode;
        /// <summary>
        /// Schedule being worked on: null means none, 0 means a new schedule, any other value is a
        /// stored schedule id. PageLoad resets it to null after a save or delete so the list is
        /// shown.
        /// </summary>
        private int? inScheduleID;
        /// <summary>
        /// Builds the title and, as a side effect, caches mode and schedule_id for PageLoad. For
        /// example, mode=scheduling with schedule_id=0 yields "Supplies Usage Schedule Add", and
        /// schedule_id=7 yields "Supplies Usage Schedule Edit".
        /// </summary>
        public string GetTitle()
        {
            string s = "Supplies Usage";
            sMode = q("mode");
            if (sMode == "scheduling")
                s += " Schedule";
            inScheduleID = qin("schedule_id");
            if (inScheduleID != null)
                s += (inScheduleID == 0 ? " Add" : " Edit");
            return s;
        }

        /// <summary>
        /// Option keys as stored in schedules; asOptionsTitle holds their column headings in the
        /// same order, and ScheduleList pairs the two arrays by position, so they must stay
        /// aligned.
        /// </summary>
        private static string[] asOptions = { "Model", "MaxDaysTo0", "MaxValNow", "LastData", "AlertsResellers", "AlertsCustomers", "AlertsAdmins", "AlertsNoDuplicates", "Language" };
        private static string[] asOptionsTitle = { "Model", "Max Days To 0%", "Max Val Now %", "Last Data Days", "Alerts Reseller", "Alerts Customer", "Alerts Admin", "Alerts No Duplicates", "Language" };

        /// <summary>
        /// Setting these false hides the alert checkboxes and mode links, or the language selector,
        /// in ShowForm.
        /// </summary>
        public bool bAlertsEnabled=true;
        public bool bLanguageEnabled=true;
        /// <summary>
        /// Language used by SN lookups; PageLoad switches it to the language posted with a report
        /// request.
        /// </summary>
        private int iLanguage = (int) PsvDataDict.Language.English;

        /// <summary>
        /// Looks up the dictionary text for a key in the current iLanguage.
        /// </summary>
        private string SN(DDK eKey)
        {
            return PsvDataDict.StringName((int)eKey, iLanguage);
        }
        public void PageLoad(PsvDatabase pdb, string sPrinters)
        {
            // bScheduling is fixed before the save/delete handling, which only clears
            // inScheduleID, so after a save or delete the schedule list is rendered in the same
            // request.
            bool bScheduling = sMode == "scheduling";
            if (qb("cmdScheduleSave")) {
                ScheduleSave();
                inScheduleID = null;
            }
            else if (qb("cmdScheduleDelete")) {
                ScheduleDelete();
                inScheduleID = null;
            }

            if (bScheduling) {
                if (inScheduleID == null)
                    ScheduleList();
                else
                    ShowForm(bScheduling, inScheduleID);
            }
            else {
                SuppliesUsageReport sur = new SuppliesUsageReport();
                sur.wEvent += new SuppliesUsageReport.wDelegate(w);
                sur.strPrinterList = sPrinters;

                // A serial number in the query skips the filters and reports just that printer;
                // the method writes a closing table tag and returns before the form or full
                // report.
                string sn = q("SN");
                if (!string.IsNullOrEmpty(sn)) {
                    SuppliesUsageReport.PrinterSupplies ps = sur.ProcessLogs(pdb, sn, true, false);
                    sur.ShowSupplies(ps);
                    w("</table>");
                    return;
                }

                // cmdShow is the submit button of the interactive form, so its presence means the
                // filter fields were posted.
                if (!string.IsNullOrEmpty(q("cmdShow"))) {
                    sur.sSelectedModel = q("model");
                    string language = q("language");
                    // Anything other than "Spanish" falls back to English; iLanguage follows, so
                    // SN text written afterwards matches the report language.
                    sur.iLang = (language == "Spanish" ? PsvDataDict.Language.Spanish : PsvDataDict.Language.English);
                    iLanguage = (int)sur.iLang;

                    sur.iMaxDaysTo0 = qin("MaxDaysTo0");
                    sur.iTableSize  = qin("TableSize");
                    sur.iLastData   = qin("LastData");
                    sur.iMaxValNow  = qin("MaxValNow");

                    // Format defaults to HTML when not posted; image bars are switched on for
                    // every interactive report.
                    sur.sFormat        = q("format", "HTML");
                    sur.bAlertsResellers = qb("AlertsResellers");
                    sur.bAlertsAdmins    = qb("AlertsAdmins");
                    sur.bAlertsCustomers = qb("AlertsCustomers");
                    sur.bAlertsNoDuplicates = qb("AlertsNoDuplicates");
                    sur.bShowImgBars = true;
                    sur.ProcessPrinters();
                }
                else
                    ShowForm(bScheduling, null);
            }
        }
        /// <summary>
        /// Writes the explanatory text and the filter form. The defaults set here (5 %, 14 days, 10
        /// days, English) apply to a fresh form; in scheduling mode GetShowSchedule overwrites them
        /// from the stored schedule and adds the interval fields.
        /// </summary>
        void ShowForm(bool bScheduling, int? inScheduleID)
        {
            w("<blockquote>");
            w("<p> " + SN(DDK.SuppliesUsageMsg1) +
                       "<li><b>"         + SN(DDK.Last)       + "</b> " + SN(DDK.recorded) + " " + SN(DDK.Value) + " (" + SN(DDK.percent_Remaining) + ") , " +
                       "<li><b>"         + SN(DDK.First)      + "</b> " + SN(DDK.recorded) + " " + SN(DDK.Value) + " (" + SN(DDK.or) + " " + SN(DDK.when) + " " + SN(DDK.replaced) + "), " +
                       "<li>and <b>"     + SN(DDK.Estimated)  + "</b> " + SN(DDK.Value) + " <b>" + SN(DDK.Now) + "</b> and " + SN(DDK.SuppliesUsageMsg4) + 
            "");
            w("<p>" + SN(DDK.SuppliesUsageMsg2) +
                "<br>" + string.Format(SN(DDK.SuppliesUsageMsg3), EditionOption.Current.GroupManagerLabel));
            w("<form id=Form1 action=SuppliesUsage.aspx");
            w(">");
            // Carries the mode through the post so a submit from scheduling mode stays in
            // scheduling mode; the value is HTML-encoded because it comes from the query.
            if (!string.IsNullOrEmpty(sMode))
                w("<input type=hidden name=mode value=\"" + HttpUtility.HtmlEncode(sMode) + "\">");
            SuppliesUsageReport sur = new SuppliesUsageReport();
            sur.iMaxValNow     = 5;
            sur.iMaxDaysTo0    = 14;
            sur.iLastData      = 10;
            sur.iLang = PsvDataDict.Language.English;
            if (bScheduling)
                GetShowSchedule(inScheduleID, sur);

            w("<table border=0 cellspacing=1 cellpadding=5>");
            wTrForm();
            w("<td align=right>Select:<td>Model: <select name=model>");
            w("<option value='(all)'>(all)</option>");

            // Offers each distinct model from the Printer table, but only models whose name
            // contains a fixed substring; the connection is disposed when the block ends.
            using (PsvDatabase pdb = EditionOption.Current.GetPsvDatabase())
            {
                pdb.DotSql.Select.Distinct.Fld("Model").From.Tbl("Printer").OrderBy.Fld("Model").GetReader();
                while (pdb.Read())
                {
                    string sModel = pdb.ReadStrN("Model");
                    if (sModel.IndexOf("OKI") >= 0)
                    {
                        w("<option");
                        // Preselects the model stored in a schedule being edited, using an exact,
                        // case-sensitive match.
                        if (sModel == sur.sSelectedModel)
                            w(" selected");
                        w(">" + HttpUtility.HtmlEncode(sModel) + "</option>");
                    }
                }
            }
            w("</select>");
            // A serial number is only offered interactively, since a schedule stores a model
            // rather than a single printer.
            if (!bScheduling)
                w("<br>or Serial Number: <input name=SN>");
            w("");

            wTrForm();
            w("<td rowspan=2 align=right>Show if:<br>(leave empty<br> to show all)");
            // Values come from sur; a null limit, such as one absent from a stored schedule,
            // renders an empty box.
            w("<td>Estimated max. days to 0% &lt;= <input name=MaxDaysTo0 size=2 value=" + sur.iMaxDaysTo0 + "> days");
            w("<br>or Estimated max % value now &lt;= <input name=MaxValNow size=2 value=" + sur.iMaxValNow + "> %");

            wTrForm();
            w("<td>And Last data not older than <input name=LastData size=2 value=" + sur.iLastData + "> days");

            if (!bScheduling) {
                // The radio buttons keep the last posted format, HTML by default; scheduled runs
                // get no format choice.
                string format = q("format", "HTML");
                wTrForm();
                w("<td align=right>Format:<td>");
                wInputRadio("format", "HTML", format, "Web");
                wInputRadio("format", "CSV", format, "CSV");
                wInputRadio("format", "XML", format, "XML");
                w("");
            }

            if (bLanguageEnabled) {
                wTrForm();
                w("<td align=right>Language:<td>");
                w("<select name=Language>");
                // The options have no value attribute, so the browser posts their text, English or
                // Spanish, which the server compares against "Spanish".
                w("<option "); 
                if (sur.iLang == PsvDataDict.Language.English) 
                    w(" selected ");
                w(">English</option>");
                w("<option"); 
                if (sur.iLang == PsvDataDict.Language.Spanish) 
                    w(" selected ");
                w(">Spanish</option>");
                w("</select></td></tr>");
            }

            // Checkbox names match the option keys, so PageLoad and ScheduleSave read them with qb
            // under the same names.
            if (bAlertsEnabled) {
                wTrForm();
                w("<td align=right>Email Alerts:<td>");
                w(" <input type=checkbox name=AlertsResellers");
                if (sur.bAlertsResellers)
                    w(" checked");
                w(">" + EditionOption.Current.GroupManagerLabel);
                w(" <input type=checkbox name=AlertsCustomers");
                if (sur.bAlertsCustomers)
                    w(" checked");
                w(">Customer ");
                w(" <input type=checkbox name=AlertsAdmins");
                if (sur.bAlertsAdmins)
                    w(" checked");
                w(">Admin ");
                w("<br> <input type=checkbox name=AlertsNoDuplicates");
                if (sur.bAlertsNoDuplicates)
                    w(" checked");
                w(">No Duplicates ");
                w("");
            }

            wTrForm();
            w("<td align=right><td>");
            // Scheduling mode posts cmdScheduleSave or cmdScheduleDelete, which PageLoad checks
            // before rendering; the interactive form posts cmdShow.
            if (bScheduling) {
                w("<input name=cmdScheduleSave type=submit value='  Save  ' >");
                w("<span style='width:100px;'></span>");
                w("<input name=cmdScheduleDelete type=submit value='Delete'>");
            }
            else {
                w("<input name=cmdShow type=submit value=' Report '>");
            }
            w("</table>");
            
            // The mode-switch and log links appear only when no schedule is open for editing; the
            // first link points to the opposite mode.
            if (bAlertsEnabled && inScheduleID == null) {
                w("<p><b><a href='SuppliesUsage.aspx");
                if (!bScheduling)
                    w("?mode=scheduling'>Schedule</b>");
                else
                    w("'>Interactive");
                w("");
                w("<a href='ScheduleLog.aspx?task=SuppliesUsage'><b>Schedule Logs</b></a> &nbsp;&nbsp;|&nbsp;&nbsp; ");
                w("<a href='SuppliesUsageEmailLog.aspx?mode=scheduling'><b>Email Logs</b></a>");
            }
            w("</b></form></blockquote>");
        
        }
        /// <summary>
        /// Lists SuppliesUsage schedules under two header rows: the first row spans Start over day
        /// and time, and Options over one column per entry of asOptionsTitle.
        /// </summary>
        void ScheduleList()
        {
            w("<p>Scheduled Tasks: ");
            w("<table bgcolor=silver cellspacing=1 border=0 cellpadding=2>");
            w("<tr bgcolor=#e0e0e0><th rowspan=2>Id<th rowspan=2>Interval<th colspan=2>Start" +
                "<th colspan=" + asOptionsTitle.Length + ">Options</tr>");
            w("<th rowspan=2>Email To<th rowspan=2>Last Processing Started<th rowspan=2>Last Processing Finished");
            w("<tr bgcolor=#e0e0e0><th>Day<th>Time");

            foreach (string s in asOptionsTitle)
                w("<th>" + s);
            w("");

            foreach (Scheduling.Schedule2 schedule in Scheduling.GetSchedules(Scheduling.TaskType.SuppliesUsage, null, null))
            {
                // Inactive schedules are left out of the list.
                if (schedule.State == Scheduling.State.Inactive)
                    continue;
                w("<tr bgcolor=white align=center>" +
                    "<td align=right><a title=Edit href='SuppliesUsage.aspx?mode=scheduling&schedule_id=" + schedule.Id + "' >" + schedule.Id + "</a>");
                w("<td>" + schedule.Interval + "<td>");
                // Weekly shows the weekday and Monthly shows the day of the month followed by a
                // dot; other intervals leave the day cell empty.
                switch (schedule.Interval)
                {
                    case Scheduling.Interval.Weekly:
                        w(schedule.StartDate.DayOfWeek + ""); break;
                    case Scheduling.Interval.Monthly:
                        w(schedule.StartDate.Day + ".");
                        break;
                }
                // Converts to 12-hour form: hour 0 becomes 12 AM, 12 stays 12 PM and 13 becomes 1
                // PM. Hourly schedules show no time.
                int iHours = schedule.StartDate.Hour;
                if (iHours > 12) iHours -= 12; else if (iHours == 0) iHours = 12;
                string ampm = (schedule.StartDate.Hour < 12 ? "AM" : "PM");
                w("<td>");
                if (schedule.Interval != Scheduling.Interval.Hourly)
                    w(iHours + " " + ampm);
                // An option missing from the schedule renders as a non-breaking space, so the cell
                // is not empty.
                foreach (string s in asOptions)
                    w("<td>" + (schedule.Options.ContainsKey(s) ? HttpUtility.HtmlEncode(schedule.Options[s]) : "&nbsp;"));

                // EmailTo holds a user id, which is resolved to that user's decrypted address; a
                // null result gives an empty cell.
                var emailTo = UserId2Email(schedule.EmailTo);
                w("<td>" + HttpUtility.HtmlEncode(emailTo));
                w("<td>" + schedule.LastProcessingStarted);
                w("<td>" + schedule.LastProcessingFinished);
                w("");
            }
            w("</table>");

            w("<p><a href='SuppliesUsage.aspx?mode=scheduling&schedule_id=0'>Add Schedule</a>");
        }
        /// <summary>
        /// Returns the decrypted address of the user with this id, or null when the id is null, no
        /// user row exists, or the stored value is empty or the literal "***".
        /// </summary>
        string UserId2Email(int? iUserID)
        {
            if (iUserID == null)
                return null;
            using (PsvDatabase pdb = EditionOption.Current.GetPsvDatabase())
            {
                pdb.DotSql.Select.Fld("EmailAddressEnc").From.Tbl("User").Where.Fld("ID").EQ.Val(iUserID.Value).GetReader();
                if (!pdb.Read())
                    return null;
                string sEmailAddressEnc = pdb.ReadStrE("EmailAddressEnc");
                if (string.IsNullOrEmpty(sEmailAddressEnc) || sEmailAddressEnc == "***")
                    return null;
                CryptoDES crypto = new CryptoDES();
                return crypto.DES_B64_Dec(sEmailAddressEnc);
            }
        }
        /// <summary>
        /// Fills cSUR from the stored schedule when editing; for a new schedule (schedule_id 0 or
        /// absent) it keeps ShowForm's defaults. It then writes the hidden schedule_id and the
        /// interval, start and recipient fields.
        /// </summary>
        void GetShowSchedule(int? inScheduleID, SuppliesUsageReport cSUR)
        {
            int iInterval = 1;
            // Defaults for a new schedule: interval value 1 and a fixed start date at midnight.
            DateTime dtStartDate = new DateTime(2001, 1, 1, 0, 0, 0);
            Scheduling.Schedule2 schedule = (inScheduleID == 0 || inScheduleID == null) ? null : Scheduling.GetSchedule(inScheduleID.Value);
            int? iEmailTo = null;

            if (schedule != null)
            {
                iInterval = (int)schedule.Interval;
                dtStartDate = schedule.StartDate;

                cSUR.sSelectedModel = schedule.GetOptionStr("Model");
                cSUR.iMaxDaysTo0 = schedule.GetOptionInt("MaxDaysTo0");
                cSUR.iMaxValNow = schedule.GetOptionInt("MaxValNow");
                cSUR.iLastData = schedule.GetOptionInt("LastData");
                cSUR.bAlertsResellers = schedule.GetOptionBool("AlertsResellers", false);
                cSUR.bAlertsCustomers = schedule.GetOptionBool("AlertsCustomers", false);
                cSUR.bAlertsAdmins = schedule.GetOptionBool("AlertsAdmins", false);
                // Missing alert options default to off, except NoDuplicates, which defaults to on.
                cSUR.bAlertsNoDuplicates = schedule.GetOptionBool("AlertsNoDuplicates", true);
                cSUR.iLang = (schedule.GetOptionStr("Language") == "Spanish" ? PsvDataDict.Language.Spanish : PsvDataDict.Language.English);
                iEmailTo = schedule.EmailTo;
            }

            // Posted back so ScheduleSave and ScheduleDelete know which schedule the submit refers
            // to; 0 marks a new one.
            w("<input type=hidden name=schedule_id value=" + inScheduleID + ">");

            SchedulingWeb sw = new SchedulingWeb();
            sw.Write(inScheduleID, iInterval, dtStartDate, iEmailTo);
        }
        /// <summary>
        /// Builds a fresh Schedule2 from the posted form and saves it, so every option is replaced
        /// by the posted value rather than merged with what was stored.
        /// </summary>
        void ScheduleSave()
        {
            // schedule_id comes from the hidden field written by GetShowSchedule; if it is absent,
            // .Value throws.
            int iScheduleID = qin("schedule_id").Value;
            int iInterval;
            DateTime dtStartDate;
            // Reads back the interval and start date fields that SchedulingWeb.Write rendered into
            // the form.
            new SchedulingWeb().Read(out iInterval, out dtStartDate);

            Scheduling.Schedule2 schedule = new Scheduling.Schedule2();
            schedule.Id = iScheduleID;
            schedule.Interval = (Scheduling.Interval)iInterval;
            schedule.StartDate = dtStartDate;
            // ScheduleList filters on this task type, so a saved schedule appears there.
            schedule.TaskType = Scheduling.TaskType.SuppliesUsage;
            schedule.NewOptions();
            schedule.SetOption("Model", qn("Model"));
            schedule.SetOption("MaxDaysTo0", qin("MaxDaysTo0"));
            schedule.SetOption("MaxValNow", qin("MaxValNow"));
            schedule.SetOption("LastData", qin("LastData"));
            schedule.SetOption("AlertsResellers", qb("AlertsResellers"));
            schedule.SetOption("AlertsCustomers", qb("AlertsCustomers"));
            schedule.SetOption("AlertsAdmins", qb("AlertsAdmins"));
            schedule.SetOption("AlertsNoDuplicates", qb("AlertsNoDuplicates"));
            schedule.SetOption("Language", q("Language"));
            // A blank or non-numeric recipient leaves EmailTo unset.
            string s = q("schedule_EmailTo");
            int i;
            if (!string.IsNullOrEmpty(s) && Int32.TryParse(s, out i))
                schedule.EmailTo = i;
            schedule.Save();
        }
        /// <summary>
        /// Deletes the schedule named by the posted schedule_id; like ScheduleSave, it throws if
        /// that field is missing.
        /// </summary>
        void ScheduleDelete()
        {
            int iScheduleID = qin("schedule_id").Value;
            Scheduling.Schedule2.Delete(iScheduleID);
        }
    }
}
