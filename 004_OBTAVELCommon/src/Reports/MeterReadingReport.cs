/*
 * Builds and emails a meter-reading report of page counters for the printers in one configured
 * group, with its settings kept in PsvConfig under numeric keys. ProcessScheduled checks that a
 * recipient, an interval and a group are set. SendReportWhenScheduled finds the start of the
 * current interval and skips if that interval was already reported. It then gathers each active
 * printer's last logged color and mono counts before that start and formats them as Evatic CSV,
 * CSV, XML or HTML. Finally it emails the result as an attachment and appends a log line that also
 * records the interval start.
 */
using System;
using System.Collections.Generic;
using System.Text;
using PSVCore;
using System.IO;

namespace OBTAVEL.Common.Reports
{
    public class MeterReadingReport
    {
        public const int keyMeterReading = 4825;
 
        public const int keyPrinterGroup = 4886;
        public const int keyFormat = 4889;  // CSV | HTML | XML
        public const int keyEmailTo = 4887;

        public const int keyScheduledInterval = 5211;  // Weekly | Monthly | Yearly | Off

        // used to keep track of report sent
        public const int keyLastEmailSent = 5212;

        public static string Format
        {
            get { return PsvConfig.Read(keyFormat); }
            set { PsvConfig.Save(keyFormat, value); }
        }

        public static string PrinterGroup
        {
            get { return PsvConfig.Read(keyPrinterGroup); }
            set { PsvConfig.Save(keyPrinterGroup, value); }
        }

        public static string EmailTo
        {
            get { return PsvConfig.Read(keyEmailTo); }
            set { PsvConfig.Save(keyEmailTo, value); }
        }

        public static string ScheduledInterval
        {
            get { return PsvConfig.Read(keyScheduledInterval); }
            set { PsvConfig.Save(keyScheduledInterval, value); }
        }

        /// <summary>
        /// Cached by LogsFolder on first access; null means the path is not resolved yet.
        /// </summary>
        static string _logsFolder = null;

        /// <summary>
        /// Holds the interval start of the last non-interactive report; null when none has been
        /// recorded.
        /// </summary>
        public static DateTime? ReportedBefore
        {
            get { return PsvConfig.ReadDtn(keyLastEmailSent); }
            set { PsvConfig.SaveDtn(keyLastEmailSent, value); }
        }

        /// <summary>
        /// Lists the five setting keys as strings; keyMeterReading is not among them.
        /// </summary>
        public static string[] ConfigKeys
        {
            get { return new string[] { keyPrinterGroup.ToString(), keyFormat.ToString(), keyEmailTo.ToString(), keyScheduledInterval.ToString(), 
                keyLastEmailSent.ToString() }; }
        }

        /// <summary>
        /// One row per reported printer; page counts stay as logged strings and are null when that
        /// counter had no value before the cutoff.
        /// </summary>
        public class DeviceData
        {
            public int p_id;
            public string Model;
            public string SerialNumber;
            public string Address;
            public string ColorPages;
            public string MonoPages;
            public DateTime Updated;
        }

        // returns report for pages printed before dtBefore
        private static List<DeviceData> GetDeviceData(PSVPrinter pg, DateTime dtBefore)
        {
            var lData = new List<DeviceData>();
            using (var pdb = PSVCore.EditionOption.NewPsvDatabase())
            {
                foreach (var p in pg.Printers.Values)
                {
                    // Printers that are inactive or have no serial number are left out of every
                    // format.
                    if (p.Status == PSVPrinter.iStatusActive && !string.IsNullOrEmpty(p.SerialNumber))
                    {
                        int iKeyColor, iKeyMono;
                        int iP_IDColor, iP_IDMono;
                        // VarValQCE returns the counter key actually used through its out
                        // parameter; a returned key of 0 leaves that count null below instead of
                        // reading the log.
                        var keyColor = p.VarValQCE(2738, false, out iKeyColor, out iP_IDColor);
                        var keyMono = p.VarValQCE(2739, false, out iKeyMono, out iP_IDMono);
                        if (!string.IsNullOrEmpty(keyColor) || !string.IsNullOrEmpty(keyMono))
                        {
                            // read as of dtBefore
                            var dtEntry = ReadLogValueBefore(dtBefore, pdb, p.P_ID, 0);
                            if (dtEntry != null)
                            {
                                var valColor = iKeyColor == 0 ? null : ReadLogValueBefore(dtBefore, pdb, p.P_ID, iKeyColor);
                                var valMono = iKeyMono == 0 ? null : ReadLogValueBefore(dtBefore, pdb, p.P_ID, iKeyMono);
                                lData.Add(new DeviceData {
                                        Address = p.Address, p_id = p.P_ID, SerialNumber = p.SerialNumber, Model = p.Model
                                    , ColorPages = valColor == null ? null : valColor.value
                                    , MonoPages = valMono == null ? null : valMono.value
                                    , Updated = dtEntry.dt
                                });
                            }
                        }
                    }
                }
            }
            return lData;
        }

        class ValDT
        {
            public string value;
            public DateTime dt;
        }

        /// <summary>
        /// Reads the value for iKey that was logged before dtBefore.
        /// </summary>
        private static ValDT ReadLogValueBefore(DateTime dtBefore, PsvDatabase pdb, int p_id, int key)
        {
            // Queries the printer's VarLog rows strictly before dtBefore, newest first, and reads
            // only the first row; returns null when there is none.
            var sb = pdb.DotSql
                .Select.Fld("Value").CM.Fld("DateTime")
                .From.Tbl("VarLog")
                .Where.Fld("Printer").EQ.Int(p_id);
            // A key of 0 means any key.
            if (key != 0)
                sb = sb.And.Fld("Key").EQ.Int(key);
            sb.And.Fld("DateTime").LT.Val(dtBefore)
                .OrderBy.Fld("DateTime").Desc
                .GetReader();
            if (!pdb.Read())
                return null;
            return new ValDT { value=pdb.ReadStrN("Value"), dt=pdb.ReadDt("DateTime") };
        }

        public static string CreateReport(PSVPrinter pg, string format, DateTime dtBefore)
        {
            var lData = GetDeviceData(pg, dtBefore);
            // Format names match exactly and case-sensitively; any other value, including null,
            // returns null, which the scheduler reports as No Data.
            switch (format)
            {
                case ("Evatic.CSV"): return CreateEvaticCsvReport(lData); 
                case("CSV") : return CreateCsvReport(lData);
                case ("XML"): return CreateXmlReport(lData);
                case ("HTML"): return CreateHtmlReport(lData);
            }
            return null;
        }

        public static string CreateEvaticCsvReport(IEnumerable<DeviceData> lData)
        {
            StringBuilder sb = new StringBuilder();
            // A device with both counts gives two rows, for example
            // METER_READING,serial,FARBE1,count,date,L and then the same with MONO1. Dates use
            // dd.MM.yyyy, and a device with no counts writes no row.
            sb.AppendLine("TYPE,MACHINE_NO,METER_TYPE,VALUE,READING_DATE,READING_TYPE");
            foreach (var pg in lData)
            {
                string date = pg.Updated.ToString("dd.MM.yyyy");

                if (!String.IsNullOrEmpty(pg.ColorPages))
                    AppendLineToReport(sb, pg.SerialNumber, "FARBE1", pg.ColorPages, date);
                if (!String.IsNullOrEmpty(pg.MonoPages))
                    AppendLineToReport(sb, pg.SerialNumber, "MONO1", pg.MonoPages, date);
            }
            return sb.ToString();
        }

        private static void AppendLineToReport(StringBuilder sb, string serialNumber, string colorMonoName, string value, string date)
        {
            sb.Append("METER_READING,"); //  TYPE
            sb.Append(serialNumber);     //  MACHINE_NO
            sb.Append(",");
            sb.Append(colorMonoName);    //  METER_TYPE
            sb.Append(",");
            sb.Append(value);            //  VALUE
            sb.Append(",");
            sb.Append(date);             //  READING_DATE
            // Every row ends with READING_TYPE L.
            sb.AppendLine(",L");
        }

        public static string CreateCsvReport(IEnumerable<DeviceData> lData)
        {
            var sb = new StringBuilder("Model,SerialNumber,ColorPages,MonoPages,Updated\r\n");
            foreach (var pg in lData)
            {
                // Devices with neither count are skipped here, while the XML and HTML formats
                // still list them.
                if (!string.IsNullOrEmpty(pg.ColorPages) || !string.IsNullOrEmpty(pg.MonoPages))
                    sb.AppendLine(pg.Model + "," + pg.SerialNumber + "," + pg.ColorPages + "," + pg.MonoPages + "," + DateTimeUtil.DateTimeStr(pg.Updated));
            }
            return sb.ToString();
        }

        public static string CreateXmlReport(IEnumerable<DeviceData> lData)
        {
            var xmlDoc = XmlUtil.NewXmlDocument("PrintSuperVision.DailyReport");
            var dt = DateTime.Now;
            // Creation time is written with seven fractional-second digits; count attributes are
            // added only when present.
            xmlDoc.DocumentElement.SetAttribute("Created", dt.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff"));
            foreach (var pg in lData)
            {
                var el = XmlUtil.AddElement(xmlDoc, "PrintDevice");
                el.SetAttribute("ID", pg.p_id.ToString());
                el.SetAttribute("Model", pg.Model);
                el.SetAttribute("Address", pg.Address);
                el.SetAttribute("SerialNumber", pg.SerialNumber);
                if (!string.IsNullOrEmpty(pg.ColorPages)) el.SetAttribute("ColorPages", pg.ColorPages);
                if (!string.IsNullOrEmpty(pg.MonoPages)) el.SetAttribute("MonoPages", pg.MonoPages);
                el.SetAttribute("Updated", DateTimeUtil.DateTimeStr(pg.Updated));
            }
            return xmlDoc.OuterXml;
        }

        public static string CreateHtmlReport(IEnumerable<DeviceData> lData)
        {
            // Every device gets a row, with empty cells for missing counts.
            var sb = new StringBuilder(
                "<table border=0 cellspacing=1 cellpadding=2 bgcolor=silver>" +
                "<tr bgcolor=#f0f0f0><th>Address</th><th>Model</th><th>Serial Number</th><th>Color Pages</th><th>Mono Pages</th><th>Updated</th></tr>");
            foreach (var pg in lData)
            {
                sb.Append("<tr bgcolor=white>");
                sb.Append("<td>" + pg.Address + "</td>");
                sb.Append("<td>" + pg.Model + "</td>");
                sb.Append("<td>" + pg.SerialNumber + "</td>");
                sb.Append("<td>" + pg.ColorPages + "</td>");
                sb.Append("<td>" + pg.MonoPages + "</td>");
                sb.Append("<td>" + DateTimeUtil.DateTimeStr(pg.Updated) + "</td>");
                sb.AppendLine("</tr>");
            }
            sb.AppendLine("</table>");
            return sb.ToString();
        }

        public static string SendEmail(string emailTo, string filename, string report, string interval, DateTime dtBefore)
        {
            // The subject combines the interval and the cutoff date, the body is empty, and the
            // report is sent as an octet-stream attachment. A null status from SendEmailStatus is
            // returned as OK; any other text is returned as is.
            var em = new Email(emailTo, "Meter Reading " + interval + " Before " + DateTimeUtil.DateStr(dtBefore), "", Email.MailType.Text);
            em.AddAttachment(filename, report, "application/octet-stream");
            return em.SendEmailStatus() ?? "OK";
        }

        public static bool IsConfigured()
        {
            // Format is not required here; a missing format makes CreateReport return null, and
            // the run ends with No Data.
            return !string.IsNullOrEmpty(EmailTo) && !string.IsNullOrEmpty(ScheduledInterval) 
                && !string.IsNullOrEmpty(PrinterGroup);
        }

        public static string GetFilename(DateTime dt, string format)
        {
            // The format becomes the extension, so Evatic.CSV gives a name ending in
            // ".Evatic.CSV".
            return "MeterReadingBefore_" + DateTimeUtil.DateStr(dt) + "." + format;
        }

        public static string ProcessScheduled(PSVData d)
        {
            if (IsConfigured())
                return SendReportWhenScheduled(d);
            return "Not Configured";
        }

        public static string SendReportWhenScheduled(PSVData d)
        {
            // Only report once per interval; dtBefore is the start of the current interval
            var dtBefore = DateTimeUtil.StartOfInterval(ScheduledInterval, DateTime.Now);

            // The stored start is mapped through StartOfInterval again and compared with the
            // current start; equal values mean this interval has already been reported.
            if (ReportedBefore != null)
            {
                var dtStarted = DateTimeUtil.StartOfInterval(ScheduledInterval, ReportedBefore.Value);
                if (dtBefore == dtStarted)
                    return "Already processed for this interval";
            }

            int iPrinterGroup;
            // PrinterGroup holds the group's P_ID as text; an empty or non-numeric value stops the
            // run.
            if (!int.TryParse(PrinterGroup, out iPrinterGroup))
                return "Printer Group is not selected";

            var pg = d.GetPrinter(iPrinterGroup);
            if (pg == null)
                return "Unknown Printer Group";

            var report = CreateReport(pg, Format, dtBefore);
            if (report == null)
                return "No Data";

            var filename = GetFilename(dtBefore, Format);
            var emailStatus = SendEmail(EmailTo, filename, report, ScheduledInterval, dtBefore);
            // Runs whatever the email status, and for any interval other than Interactive it
            // stores dtBefore as ReportedBefore, so a failed send still counts as done for this
            // interval.
            LogReport(filename, EmailTo, emailStatus, ScheduledInterval, dtBefore, pg);
            return "Done for inteval before " + DateTimeUtil.DateString(dtBefore);
        }

        public static string LogsFolder
        {
            get
            {
                // Resolves the folder once and creates it if missing; later calls reuse the cached
                // path without checking that it still exists.
                if (_logsFolder == null)
                {
                    _logsFolder = PsvConfig.TargetDirectory + @"\reports\daily\";
                    if (!Directory.Exists(_logsFolder))
                        Directory.CreateDirectory(_logsFolder);
                }
                return _logsFolder;
            }
        }

        public static string LogsFile
        {
            get { return LogsFolder + "DailyReportsEmailLog.txt"; }
        }

        public static void SaveReport(string filename, string report)
        {
            // Writes into the logs folder, replacing any file with the same name.
            File.WriteAllText(LogsFolder + filename, report);
        }

        public static void LogReport(string filename, string emailTo, string status, string interval, DateTime dtBefore, PSVPrinter pg)
        {
            // Appends one comma-separated line per report: time, file, recipients, status,
            // interval and group name.
            File.AppendAllText(LogsFile, DateTimeUtil.NowDateTime() + ", " + filename + ", " + emailTo + ", " + status 
                + ", " + interval + ", Group: " + pg.Name + "\r\n");

            // interactive reports don't update the last reported interval
            if (interval != "Interactive")
                ReportedBefore = dtBefore;
        }
    }
}
