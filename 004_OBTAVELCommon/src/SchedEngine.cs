using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Web;
using OBTAVEL.Common;
using Schedule = OBTAVEL.Common.Database.Schedule;
using OBTAVEL.Common.Web;
using PSVCore;

namespace OBTAVEL.Web
{
    /// <summary>
    /// The schedule types (Schedule.Type, the type= of Schedule.aspx) as the pages link them: 1 from
    /// the discovery page, 4 the counter list, 5 the toner form, 353/3374/3249/2855/4390 the report and
    /// export pages, 4474 the supplies levels export (its caption key). 2, 3 and 7 follow the order of
    /// the scheduled e-mail subjects (Email_Scheduling: 1, 2, 3, 4, 5, 7).
    /// And the runner of the schedules that Schedule.aspx stores, which the engine calls every
    /// minute: a schedule is due when its time has come and it has not been started since; it runs
    /// its job, logged in ActionLog with its SC_ID as ScheduleLogs reads it, and its time moves on by
    /// its interval (a one-time schedule keeps its time).
    /// </summary>
    public static class SchedEngine
    {
        public const string SCHEDTYPE_DISCOVERY = "1";
        public const string SCHEDTYPE_DISTRIB_COLLECT = "2";
        public const string SCHEDTYPE_DISTRIB_UPDATEDCARTRIDGES = "3";
        public const string SCHEDTYPE_REPORT_PAGESPERDAY = "4";
        public const string SCHEDTYPE_REPORT_SUPPLIESUSAGE = "5";
        public const string SCHEDTYPE_FTPPRINTING = "7";
        public const string SCHEDTYPE_TonerChanges = "353";
        public const string SCHEDTYPE_USAGE_REPORT = "3374";
        public const string SCHEDTYPE_PRINTERDATA = "3249";
        public const string SCHEDTYPE_ColorMonoPageReport = "2855";
        public const string SCHEDTYPE_EXPORT_SUPPLIES_LEVELS = "4474";
        public const string SCHEDTYPE_MonthlyReport = "4390";

        /// <summary> The types that Schedule.aspx stores; 4731 is the supplies levels page's own. </summary>
        static readonly int[] Types = { 1, 2, 3, 4, 5, 7, 353, 3374, 3249, 2855, 4474, 4390, 4731 };

        /// <summary>
        /// The page that makes each scheduled report: the one whose Schedule button leads to its
        /// type (the toner form posts to Reports.aspx). The colour/mono report (2855) and the supplies
        /// levels export (4474) have no page in the code.
        /// </summary>
        static readonly Dictionary<int, string> ReportPages = new Dictionary<int, string>
        {
            { 4, "CounterList.aspx" }, { 5, "Reports.aspx" }, { 353, "TonerChangesReport.aspx" },
            { 3374, "UsageReport.aspx" }, { 3249, "ExportData.aspx" }, { 4390, "PrintingReport.aspx" },
            { 4731, "SuppliesLevels.aspx" }
        };

        public static void ProcessSchedules()
        {
            DateTime now = DateTime.Now;
            List<Schedule.Data> due = new List<Schedule.Data>();
            using (PsvDatabase pdb = EditionOption.NewPsvDatabase())
                foreach (int type in Types)
                    foreach (Schedule.Data sd in Schedule.Select(pdb, type))
                        if (sd.dateTime <= now && (sd.lastProcessingStarted == null || sd.lastProcessingStarted < sd.dateTime))
                            due.Add(sd);
            foreach (Schedule.Data sd in due)
                TraceUtil.TryLog(() => Run(sd));
        }

        static void Run(Schedule.Data sd)
        {
            int type = sd.type.Value;
            TraceUtil.LogMessage("Schedule " + sd.sc_id + " (type " + type + ") started");
            using (PSVDB pdb = new PSVDB())
            {
                Schedule.Update_LastProcessingStarted(pdb.db, sd.sc_id);
                // the remote-site actions and the FTP printing log themselves (DPSVUtility, DPrinting_Scheduling)
                int id = type == 2 || type == 3 || type == 7 ? 0 : ActionLog.InsertStart(pdb.db, sd.sc_id, type);
                try
                {
                    ActionLog.Update(pdb.db, id, 1, RunJob(sd, pdb));
                }
                catch (Exception ex)
                {
                    TraceUtil.LogError(ex);
                    ActionLog.UpdateError(pdb.db, id, ex);
                }
                Schedule.Update_LastProcessingFinished(pdb.db, sd.sc_id);
                DateTime? next = NextTime(sd.dateTime.Value, sd.interval ?? Schedule.Intervals.OneTime, DateTime.Now);
                if (next.HasValue)
                    Schedule.Update(pdb.db, sd.sc_id, new object[] { "DateTime", next.Value });
            }
            TraceUtil.LogMessage("Schedule " + sd.sc_id + " (type " + type + ") finished");
        }

        /// <summary> The schedule's first time after now, by its interval; null for a one-time schedule. </summary>
        public static DateTime? NextTime(DateTime time, int interval, DateTime now)
        {
            do
            {
                switch (interval)
                {
                    case Schedule.Intervals.FifteenMinutes: time = time.AddMinutes(15); break;
                    case Schedule.Intervals.Hourly: time = time.AddHours(1); break;
                    case Schedule.Intervals.Daily: time = time.AddDays(1); break;
                    case Schedule.Intervals.Weekly: time = time.AddDays(7); break;
                    case Schedule.Intervals.Monthly: time = time.AddMonths(1); break;
                    case Schedule.Intervals.Yearly: time = time.AddYears(1); break;
                    default: return null;
                }
            } while (time <= now);
            return time;
        }

        /// <summary> Runs the schedule's job, mails its result to the schedule's recipient, returns the log's message. </summary>
        static string RunJob(Schedule.Data sd, PSVDB pdb)
        {
            int type = sd.type.Value, emailTo = sd.emailTo ?? 0;
            // the page stored some queries with doubled quotes (Engine.EscapeSingleQuote)
            string query = (sd.queryString ?? "").Replace("''", "'");
            string report, file;
            switch (type)
            {
                case 1:
                    // the scheduled import first, when PrinterImport.aspx?Mode=scheduled set its file
                    report = string.IsNullOrEmpty(PsvConfig.Read(4433)) ? "" : Discovery1.StartDiscovery(false, true, 0, false, null, -1, true, null, null);
                    report += Discovery1.DoDiscoveryAndDataCollection(false);
                    file = "Discovery.html";
                    break;
                case 2:
                case 3:
                    // collect the remote site's data, send it the updated cartridges
                    return new DPSVUtility().InvokeWebService(sd.actionId ?? 0, (OBTAVELWebServiceType)type, pdb, sd.sc_id);
                case 7:
                    var ftp = HttpUtility.ParseQueryString(query);
                    new DPrinting_Scheduling(type, emailTo, pdb, ftp, ftp["protocol"]).MultiFilePrinting();
                    return null;
                case 4731:
                    // the supplies levels page reads the schedule and mails its report itself
                    return GetPage(ReportPages[type] + "?scheduled=" + sd.sc_id, out file);
                default:
                    string page;
                    if (!ReportPages.TryGetValue(type, out page))
                        throw new ApplicationException("No page makes the report of schedule type " + type);
                    // the usage report page makes its report only when asked to, under its header that needs no one signed in
                    report = GetPage(page + "?" + query + (type == 3374 ? "&format=webNew&cmdReport=1" : ""), out file);
                    break;
            }
            if (emailTo > 0)
                new Email_Scheduling().EmailScheduleReport(emailTo, report, type, file, pdb, file);
            return "Done.";
        }

        /// <summary>
        /// Requests a page of the web application (PsvConfig.InternalSiteUrl) with no one signed in:
        /// each page is asked in a form that it makes for such a request (a page whose header
        /// refuses it ends with its redirect to the login page).
        /// </summary>
        static string GetPage(string pageAndQuery, out string file)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(WebConfig.Current.InternalSiteUrl + "/" + pageAndQuery);
            request.AllowAutoRedirect = false;
            request.Timeout = request.ReadWriteTimeout = 10 * 60 * 1000;
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
            {
                string contentType = response.ContentType ?? "";
                file = Path.GetFileNameWithoutExtension(pageAndQuery.Split('?')[0]) + "_" + DateTime.Now.ToString("yyyyMMdd-HHmm")
                    + (contentType.Contains("csv") ? ".csv" : contentType.Contains("xml") ? ".xml" : contentType.Contains("excel") ? ".xls" : ".html");
                return reader.ReadToEnd();
            }
        }
    }
}
