/*
 * Turns page counts from three sources into usage totals per directory user: Windows queue job
 * logs, device PJL job logs, and pairs of printer/user counter snapshots. Each Process method runs
 * one query on the shared pdb connection, reads its rows with pdb.Read(), and adds counts to a
 * PrintCountDict through AddCounter. Each entry there is keyed by CountId on user, printer, log
 * source, year, month and day. SumPUYM2UYM then merges those entries into one entry per user and
 * month, so it must run after all sources are added. ShowUsage writes a dictionary as an HTML
 * table, and every piece of output goes through wEvent.
 */
using System;
using System.Collections.Generic;

namespace OBTAVEL.Common.Accounting
{
    using PSVCore;

    /// <summary>
    /// Keeps the database connection, a per-printer lookup cache and a queue colour classifier. A
    /// caller subscribes to wEvent to receive the HTML and debug output.
    /// </summary>
    public class JobLogUsage
    {
        #region Constructor etc.
        /// <summary>
        /// The same connection is handed to DbData, so printer lookups and log queries share one
        /// reader.
        /// </summary>
        public JobLogUsage(ObtavelDatabase pdb)
        {
            this.pdb = pdb;
            dbd = new DbData(pdb);
        }

        /// <summary>
        /// Looks up a localized string by id for the configured language.
        /// </summary>
        protected string s(string sID) { return PSVCore.Apps.Strings.String("OBTAVEL", sID, OBTAVEL.Common.PsvConfig.GetLanguageId()); }
        protected string SN(DDK eKey) { return ObtavelConfig.StringName(eKey); }

        public delegate void wDelegate(string s);
        public event wDelegate wEvent;
        /// <summary>
        /// Output is dropped when no handler is subscribed, so ShowUsage and the debug traces
        /// produce nothing without one.
        /// </summary>
        private void w(string s) { if (wEvent != null) wEvent(s); }

        #endregion

        #region Public Methods

        /// <summary>
        /// Totals the current month's Windows job pages for one user, from the first of the month
        /// up to today's midnight. The upper bound is exclusive. Returns false with zero counts
        /// when the query yields no rows for the user. A null colour or mono total becomes 0.
        /// </summary>
        public bool GetMonthlyUsageWin(int iDirUserId, out int iColorUsage, out int iMonoUsage)
        {
            DateTime dtCurrent = DateTime.Now;
            DateTime dtFrom = new DateTime(dtCurrent.Year, dtCurrent.Month, 1);
            // The time of day is dropped, and ProcessWinJobLogs uses LT on this value.
            DateTime dtTo = new DateTime(dtCurrent.Year, dtCurrent.Month, dtCurrent.Day);
            Dictionary<int, PrintCount> dPCs = ProcessWinJobLogs(iDirUserId, dtFrom, dtTo);
            if (dPCs.ContainsKey(iDirUserId))
            {
                PrintCount pc = dPCs[iDirUserId];
                iColorUsage = pc.iTotalColor == null ? 0 : pc.iTotalColor.Value;
                iMonoUsage = pc.iTotalMono == null ? 0 : pc.iTotalMono.Value;
                return true;
            }
            else
            {
                iColorUsage = iMonoUsage = 0;
                return false;
            }
        }

        /// <summary>
        /// Get the usage counters for the current month
        /// </summary>
        public bool GetMonthlyUsageAll(int iDirUserId, out int iColorUsage, out int iMonoUsage, out int iScanUsage)
        {
            DateTime dtCurrent = DateTime.Now;
            DateTime dtFrom = new DateTime(dtCurrent.Year, dtCurrent.Month, 1);
            // The bound is tomorrow's midnight, so all of today falls inside the exclusive LT
            // comparison.
            DateTime dtTo = (new DateTime(dtCurrent.Year, dtCurrent.Month, dtCurrent.Day)).AddDays(1);
            PrintCountDict dUYMPCs = new PrintCountDict();
            // All three sources fill the same dictionary under their own log and printer keys. The
            // merge below then decides which of them count for each printer.
            ProcessPjlJobLogs(dUYMPCs, iDirUserId, dtFrom, dtTo);
            ProcessWinJobLogs(dUYMPCs, iDirUserId, dtFrom, dtTo);
            ProcessPrinterDirUserLogs(dUYMPCs, iDirUserId, dtFrom, dtTo);
            PrintCountDict dUYPCs = SumPUYM2UYM(dUYMPCs);
            // This key matches the one SumPUYM2UYM builds: log Any, no printer and no day.
            string sCountId = CountId(PrintCountLog.Any, iDirUserId, null, dtCurrent.Year, dtCurrent.Month, null);
            if (dUYPCs.ContainsKey(sCountId))
            {
                PrintCount pc = dUYPCs[sCountId];
                iColorUsage = pc.iTotalColor == null ? 0 : pc.iTotalColor.Value;
                iMonoUsage = pc.iTotalMono == null ? 0 : pc.iTotalMono.Value;
                iScanUsage = pc.iTotalScan == null ? 0 : pc.iTotalScan.Value;
                return true;
            }
            else
            {
                iColorUsage = iMonoUsage = iScanUsage = 0;
                return false;
            }
        }


        /// <summary>
        /// Builds per-user totals from Windows job logs joined to their print queue. A user id of 0
        /// means all users. DateTime.MinValue and DateTime.MaxValue mean no lower or upper bound.
        /// Every row adds its pages to the total. Only rows the classifier calls Color or Mono add
        /// to those totals, and any other type adds to the total pages only.
        /// </summary>
        public Dictionary<int, PrintCount> ProcessWinJobLogs(int iDirUserId, DateTime dtFrom, DateTime dtTo)
        {
            DotSqlBuilder dsb = pdb.DotSql.Select.Fld(WinJobLog.sLogTable, "*").CM
                .Fld(WinJobLog.sQueueTable, "Name").As.Alias("QueueName").CM
                .Fld(WinJobLog.sQueueTable, "Printer_Driver").CM
                .Fld(WinJobLog.sQueueTable, "Port").CM
                .Fld(WinJobLog.sQueueTable, PQDPSetup.sQueueIpAddressDb)
                .From.Tbl(WinJobLog.sLogTable).InnerJoin.Tbl(WinJobLog.sQueueTable).On
                .Fld(WinJobLog.sLogTable, "PrinterQueue").EQ.Fld(WinJobLog.sQueueTable, "ID");
            if (iDirUserId != 0) dsb = dsb.Util.AndWhere().Fld(WinJobLog.sLogTable, "User").EQ.Val(iDirUserId);
            if (dtFrom != DateTime.MinValue) dsb = dsb.Util.AndWhere().Fld(WinJobLog.sLogTable, "DateTime").GE.Val(dtFrom);
            if (dtTo != DateTime.MaxValue) dsb = dsb.Util.AndWhere().Fld(WinJobLog.sLogTable, "DateTime").LT.Val(dtTo);

            // GetReader opens the result set on pdb, and the loop below consumes it with
            // pdb.Read().
            dsb.OrderBy.Fld(WinJobLog.sLogTable, "DateTime").GetReader();

            Dictionary<int, PrintCount> dR = new Dictionary<int, PrintCount>();
            
            while (pdb.Read())
            {
                int iUserId = pdb.ReadInt0("User");
                DateTime dt = pdb.ReadDt("DateTime");
                int iPages = pdb.ReadInt0("Pages");
                string sQueueName = pdb.ReadStrN("QueueName");
                string sDriver = pdb.ReadStrN("Printer_Driver");
                // With no driver recorded, the queue name is passed to the classifier in its
                // place.
                if (string.IsNullOrEmpty(sDriver)) sDriver = sQueueName;
                string sPort = pdb.ReadStrN("Port");
                string sIpAddress = pdb.ReadStrN(PQDPSetup.sQueueIpAddressDb);

                if (!dR.ContainsKey(iUserId)) dR[iUserId] = new PrintCount();
                PrintCount pc = dR[iUserId];

                // Totals start as null and become a number on the first row, so a user with no
                // classified pages keeps a null colour or mono total.
                if (pc.iTotalPages == null) pc.iTotalPages = iPages;
                else pc.iTotalPages += iPages;

                ColorMonoModels.ColorType eCMType = cmm.GetType(sIpAddress, sPort, sDriver);
                if (eCMType == ColorMonoModels.ColorType.Color)
                {
                    if (pc.iTotalColor == null) pc.iTotalColor = iPages;
                    else pc.iTotalColor += iPages;
                }
                else if (eCMType == ColorMonoModels.ColorType.Mono)
                {
                    if (pc.iTotalMono == null) pc.iTotalMono = iPages;
                    else pc.iTotalMono += iPages;
                }                

                // Keys the page breakdown by year, abbreviated month and colour type, in the form
                // "yyyy MMM : Mono". Each key is formatted with the current culture.
                string sYM = dt.ToString("yyyy MMM") + " : " + eCMType.ToString();
                if (pc.dCounter2Pages.ContainsKey(sYM)) pc.dCounter2Pages[sYM] += iPages;
                else pc.dCounter2Pages[sYM] = iPages;
            }
            return dR;
        }

        /// <summary>
        /// Process the WindowsJobs.
        /// 
        /// </summary>
        /// <param name="dPCs">One PrintCount for each Unique Id, detail looking at three dimensions for every print</param>
        public void ProcessWinJobLogs(PrintCountDict dPCs, int iSelectDirUserId, DateTime dtFrom, DateTime dtTo)
        {
            DotSqlBuilder dsb = pdb.DotSql.Select.Fld(WinJobLog.sLogTable, "*").CM
                .Fld(WinJobLog.sQueueTable, "Name").As.Alias("QueueName").CM
                .Fld(WinJobLog.sQueueTable, "Printer_Driver").CM
                .Fld(WinJobLog.sQueueTable, "P_ID").CM
                .Fld(WinJobLog.sQueueTable, "Port").CM
                .Fld(WinJobLog.sQueueTable, PQDPSetup.sQueueIpAddressDb).CM
                .Fld(WinJobLog.sUserTable, "UserName")
                .From.Tbl(WinJobLog.sLogTable).InnerJoin.Tbl(WinJobLog.sQueueTable).On
                .Fld(WinJobLog.sLogTable, "PrinterQueue").EQ.Fld(WinJobLog.sQueueTable, "ID")
                .InnerJoin.Tbl(WinJobLog.sUserTable).On.Fld(WinJobLog.sLogTable, "User").EQ.Fld(WinJobLog.sUserTable, "ID");
            if (iSelectDirUserId != 0) dsb = dsb.Util.AndWhere().Fld(WinJobLog.sLogTable, "User").EQ.Val(iSelectDirUserId);
            if (dtFrom != DateTime.MinValue) dsb = dsb.Util.AndWhere().Fld(WinJobLog.sLogTable, "DateTime").GE.Val(dtFrom);
            if (dtTo != DateTime.MaxValue) dsb = dsb.Util.AndWhere().Fld(WinJobLog.sLogTable, "DateTime").LT.Val(dtTo);
            dsb.OrderBy.Fld(WinJobLog.sLogTable, "DateTime").GetReader();

            while (pdb.Read())
            {
                int iP_ID = pdb.ReadInt0("P_ID");                
                int iDirUserId = pdb.ReadInt0("User");
                string sDirUserName = pdb.ReadStrN("UserName");

                DateTime dt = pdb.ReadDt("DateTime");
                int iPages = pdb.ReadInt0("Pages");
                string sQueueName = pdb.ReadStrN("QueueName");
                string sDriver = pdb.ReadStrN("Printer_Driver");
                if (string.IsNullOrEmpty(sDriver)) sDriver = sQueueName;
                string sPort = pdb.ReadStrN("Port");
                string sIpAddress = pdb.ReadStrN(PQDPSetup.sQueueIpAddressDb);

                ColorMonoModels.ColorType eCMType = cmm.GetType(sIpAddress, sPort, sDriver);

                int? inColor = null;
                int? inMono = null;
                int? inOthers = null;
                // Colour and mono pages go to their own counters, while OtherDrivers pages go only
                // to the total-pages counter. Rows of any other type are skipped by the check
                // below.
                if (eCMType == ColorMonoModels.ColorType.Color) inColor = iPages;
                else if (eCMType == ColorMonoModels.ColorType.Mono) inMono = iPages;
                else if (eCMType == ColorMonoModels.ColorType.OtherDrivers) inOthers = iPages;
                
                if (inColor != null || inMono != null || inOthers != null)
                {
                    if (bDebug) w("<li>Win User: " + System.Net.WebUtility.HtmlEncode(sDirUserName) + " P_ID: " + iP_ID + " DT: " + dt + " Color: " + inColor + " Mono: " + inMono + " Others: " + inOthers);
                    // Scan is passed as 0, so every Windows entry gets a scan total of 0 rather
                    // than null.
                    AddCounter(dPCs, PrintCountLog.Windows, iDirUserId, iP_ID, dt.Year, dt.Month, null, inColor, inMono, 0, inOthers);
                }

            }
        }

        /// <summary>
        /// Null parts are left empty because C# string concatenation treats null as an empty
        /// string. For user 7, no printer, the Any log, month 3 and no day, the key is "7::Any:"
        /// then the year, then ":3:". The keys sort as strings inside PrintCountDict.
        /// </summary>
        public static string CountId(PrintCountLog eLog, int? inDirUserId, int? iP_ID, int? inYear, int? inMonth, int? inDay)
        {
            return inDirUserId + ":" + iP_ID + ":" + eLog + ":" + inYear + ":" + inMonth + ":" + inDay;
        }

        /// <summary>
        /// Finds or creates the dictionary entry for the key. It sets the dimension fields only
        /// when the entry is created. It then adds each non-null increment to its total.
        /// </summary>
        public void AddCounter(
            PrintCountDict dPCs,
            PrintCountLog eLog,
            int? inDirUserId,
            int? iP_ID,
            int? inYear, int? inMonth, int? inDay,
            int? inColor, int? inMono, int? inScan, int? inTotal
            )
        {
            string sCountId = CountId(eLog, inDirUserId, iP_ID, inYear, inMonth, inDay);
            
            if (bDebug) w("<br>Add Item: " + inDirUserId + ":" + iP_ID + ":" + eLog + ":" + inYear + ":" + inMonth + ":" + inDay);

            PrintCount pc;
            if (dPCs.ContainsKey(sCountId)) pc = dPCs[sCountId];
            else
            {
                pc = new PrintCount();
                dPCs[sCountId] = pc;

                pc.inDirUserId = inDirUserId;
                pc.inP_ID = iP_ID;
                pc.eLog = eLog;
                pc.inYear = inYear;
                pc.inMonth = inMonth;
                pc.inDay = inDay;
            }

            // A null increment leaves the total as it is, so a total stays null until some source
            // gives a value. This keeps "no data" apart from 0.
            if (inColor != null) pc.iTotalColor = (pc.iTotalColor == null ? 0 : pc.iTotalColor) + inColor.Value;
            if (inMono != null) pc.iTotalMono = (pc.iTotalMono == null ? 0 : pc.iTotalMono) + inMono.Value;
            if (inScan != null) pc.iTotalScan = (pc.iTotalScan == null ? 0 : pc.iTotalScan) + inScan.Value;
            if (inTotal != null) pc.iTotalPages = (pc.iTotalPages == null ? 0 : pc.iTotalPages) + inTotal.Value;
        }

        /// <summary>
        /// Process the PjlJobLogs.
        /// 
        /// </summary>
        /// <param name="dPCs">One PrintCount for each Unique Id, detail looking at three dimensions for every print</param>
        public void ProcessPjlJobLogs(PrintCountDict dPCs, int inDirUserId, DateTime dtFrom, DateTime dtTo)
        {
            DotSqlBuilder dsb = pdb.DotSql.Select.All.From.Tbl("PjlJobLog");
            string sDtFld = "StartTime";
            if (inDirUserId != 0) dsb = dsb.Util.AndWhere().Fld("DirUserID").EQ.Val(inDirUserId);
            if (dtFrom != DateTime.MinValue) dsb = dsb.Util.AndWhere().Fld("PjlJobLog", sDtFld).GE.Val(dtFrom);
            // The bound is moved one day later, so a dtTo that is a date includes that whole day.
            if (dtTo != DateTime.MaxValue) dsb = dsb.Util.AndWhere().Fld("PjlJobLog", sDtFld).LT.Val(dtTo.AddDays(1));
            dsb = dsb.OrderBy.Fld(sDtFld);
            dsb.GetReader();




                while (pdb.Read())
                {
                    int iP_ID = pdb.ReadInt0("P_ID");
                    int iDirUserId = pdb.ReadInt0("DirUserId");
                    int? inColor = pdb.ReadIntN("PagesColor");
                    int? inMono = pdb.ReadIntN("PagesMono");
                    // Jobs that are not scans count 0 scan pages, not null.
                    int? inScan = 0;

                    string sJobName = pdb.ReadStrE("JobName");
                    // For a job whose name contains "scan", ContainsInv decides the match. Its
                    // colour and mono pages are moved into the scan count, and colour and mono
                    // become 0. When either page count is null, the scan count is null too.
                    if (sJobName.ContainsInv("scan"))
                    {
                        inScan = (inColor == null || inMono == null) ? null : ((int?)(inColor.Value + inMono.Value));
                        inMono = 0;
                        inColor = 0;
                    }
                    
                    // Total pages are taken as the log reports them, not from the sum of colour
                    // and mono.
                    int? inTotal = pdb.ReadIntN("TotalPages");
                    DateTime dt = pdb.ReadDt(sDtFld);

                    if (bDebug) w("<li>" + iP_ID + " : " + dt + " : " + inColor + " : " + inMono);
                    AddCounter(dPCs, PrintCountLog.Device, iDirUserId, iP_ID, dt.Year, dt.Month, null, inColor, inMono, inScan, inTotal);
                }
        }



        /// <summary>
        /// get the report usage counters for a printer-dirUserId in a given year, month
        /// </summary>
        public static void GetPrinterDirUserLogsCounts(PrinterDirUserLogs log1, PrinterDirUserLogs log2, int year, int month, out int color, out int mono, out int scan)
        {
            color = mono = scan = 0;

            // Missing snapshots give zero counts instead of an exception.
            if (log1 == null || log2 == null) return;
            if (log1.Received == null || log2.Received == null) return;

            // The snapshots must be passed in time order. Equal times are also rejected.
            if (log2.Received <= log1.Received)
                throw new ArgumentOutOfRangeException("The second log must have Received date later than that of the first log.", "log2");

            // return if report intervals before or after the logs
            DateTime dtFirstOfReportMonth = new DateTime(year, month, 1);
            DateTime dtFirstOfNextReportMonth = dtFirstOfReportMonth.AddMonths(1);
            // Only when both snapshots lie before the report month, or both lie on or after the
            // next month's first day, is nothing returned here. A pair that spans the month goes
            // on to the split below.
            if ((log1.Received < dtFirstOfReportMonth && log2.Received < dtFirstOfReportMonth) || (log1.Received >= dtFirstOfNextReportMonth && log2.Received >= dtFirstOfNextReportMonth)) return;

            int color1_color2 = log2.ColorCount - log1.ColorCount;
            int mono1_mono2 = log2.MonoCount - log1.MonoCount;
            int scan1_scan2 = log2.ScanCount - log1.ScanCount;

            // If either colour or mono went down, the counter is taken to have been reset. The
            // second snapshot's full counts are then used for all three deltas, including scan.
            if (color1_color2 < 0 || mono1_mono2 < 0) // then the log counts have been reset - esp can happen with many printers (but not all) which do not adhere to PJL standards
            {
                // best guess - ignore previous count as it is unknown
                color1_color2 = log2.ColorCount;
                mono1_mono2 = log2.MonoCount;
                scan1_scan2 = log2.ScanCount;
            }

            // Both snapshots fall in one calendar month, so that month gets the whole delta and
            // any other month gets 0.
            if (log1.Received.Year == log2.Received.Year && log1.Received.Month == log2.Received.Month) // one report month
            {
                if (log1.Received.Year == year && log1.Received.Month == month)
                {
                    color = color1_color2;
                    mono = mono1_mono2;
                    scan = scan1_scan2;
                }
                return;
            }

            // diffByDaysFrom1 is the time from the first snapshot to the start of the second
            // snapshot's month. diffByDaysFrom2 is the time from that start to the second
            // snapshot. Their sum is the full gap between the snapshots.
            DateTime dtFromOfLog2 = new DateTime(log2.Received.Year, log2.Received.Month, 1);
            var diffByDaysFrom1 = dtFromOfLog2.Subtract(log1.Received);
            var diffByDaysFrom2 = log2.Received.Subtract(dtFromOfLog2);


            // Gaps of 30 days or more are spread over every calendar month from the first
            // snapshot's month to the second's, counting both ends.
            if (diffByDaysFrom1.TotalDays + diffByDaysFrom2.TotalDays >= 30) // the logs are recorded over the end of month, divide equally between months
            {
                // Example: snapshots on the 20th of January and the 10th of March, with colour
                // going from 100 to 203. diffByMonths is 3-1+1 = 3 and the delta is 103, so each
                // month gets 34 with a remainder of 1.
                int diffByMonths = (log2.Received.Year * 12 + log2.Received.Month) - (log1.Received.Year * 12 + log1.Received.Month) + 1;

                // currMonth is 0 for the first snapshot's month and goes up by one for each month
                // after it.
                int currMonth = (year * 12 + month) - (log1.Received.Year * 12 + log1.Received.Month);

                color = color1_color2/ diffByMonths;
                mono = mono1_mono2 / diffByMonths;
                scan = scan1_scan2 / diffByMonths;

                // then the smaller value in the difference must be distributed
                if (currMonth >= diffByMonths - (color1_color2 % diffByMonths)) color++;
                if (currMonth >= diffByMonths - (mono1_mono2 % diffByMonths)) mono++;
                if (currMonth >= diffByMonths - (scan1_scan2 % diffByMonths)) scan++;
            }
            else
            {
                // the log entries are recorded in the middle of a month. the difference is ignored and only the count of pages printed in the month is calculated
                // example, logs: Jan 25, 2014 100, Feb 3, 2014 20, Feb 28, 2014 30
                // diffByMonths = 2-1+1 = 2
                // Feb report: 30 - 20 == 10
                // Jan report: 0
                if (((diffByDaysFrom1 > diffByDaysFrom2 && log1.Received.Year == year && log1.Received.Month == month) || (diffByDaysFrom1 <= diffByDaysFrom2 && log2.Received.Year == year && log2.Received.Month == month)))
                {
                    color = color1_color2;
                    mono = mono1_mono2;
                    scan = scan1_scan2;
                }
            }
        }

        /// <summary>
        /// Process a log entry - one unlogged connection from a previous log
        /// 
        /// </summary>
        public void ProcessPrinterDirUserLogs(PrintCountDict dPCs, PrinterDirUserLogs log1, PrinterDirUserLogs log2, int year, int month)
        {
            if (log1 == null || log2 == null) return;
            if (log1.Received == null || log2.Received == null) return;

            if (log2.Received <= log1.Received) 
                throw new ArgumentOutOfRangeException("The second log must have Received date later than that of the first log.", "log2");

            // Both snapshots must come from the same printer and user, because the counters are
            // stored under log1's P_ID and DirUserId.
            if (log1.P_ID != log2.P_ID || log1.DirUserId != log2.DirUserId)
                throw new System.InvalidOperationException("Both logs must have the same P_ID and DirUserId.");

            int color, mono, scan;

            // calculate the usage counters for each separate month for which data exists 
            // if only one month, then only one iteration
            if (log2.Received.Year == year && log2.Received.Month == month)
                for (var d = new DateTime(log1.Received.Year, log1.Received.Month, 1); d < new DateTime(log2.Received.Year, log2.Received.Month, 1); d = d.AddMonths(1))
                {
                    GetPrinterDirUserLogsCounts(log1, log2, d.Year, d.Month, out color, out mono, out scan);
                    // An entry is added only when colour or mono is positive, so a pair with only
                    // scan pages adds nothing. The stored total is colour plus mono plus scan.
                    if (color > 0 || mono > 0)
                        AddCounter(dPCs, PrintCountLog.Device, log1.DirUserId, log1.P_ID, d.Year, d.Month, null, color, mono, scan, color + mono + scan);

                }
                

            // add usage counters for the last selected month 
            GetPrinterDirUserLogsCounts(log1, log2, year, month, out color, out mono, out scan);
            if (color > 0 || mono > 0)
                AddCounter(dPCs, PrintCountLog.Device, log1.DirUserId, log1.P_ID, year, month, null, color, mono, scan, color + mono + scan);
        }

        /// <summary>
        /// Loads the snapshots for the user and time range, and pairs each one with the snapshot
        /// before it for the same printer and user. The first snapshot of each pair key is paired
        /// with GetPrevious from the database. Each later one is paired with the last one seen. The
        /// last snapshot per key is then paired with GetNext, so growth up to the next snapshot is
        /// counted. A null neighbour adds nothing.
        /// </summary>
        public void ProcessPrinterDirUserLogs(PrintCountDict dPCs, int dirUserId, DateTime? from, DateTime? to)
        {
            // for each P_ID and DirUserId - calculate the previous entry per P_ID and DirUserId
            SortedDictionary<string, PrinterDirUserLogs> previous = new SortedDictionary<string, PrinterDirUserLogs>();
            // The snapshots are copied into a list before the loop, because GetPrevious and
            // GetNext run their own queries on the same pdb.
            var printerDirUserLogList = new List<PrinterDirUserLogs>(PrinterDirUserLogs.Load(pdb, null, dirUserId, from, to, false, false));            
            foreach(var current in printerDirUserLogList)
            {
                // The current snapshot's own month is passed as the report month. The pair method
                // then also books the months between the earlier snapshot and this one.
                ProcessPrinterDirUserLogs(dPCs, previous.ContainsKey(current.P_ID + "_" + current.DirUserId) ? previous[current.P_ID + "_" + current.DirUserId] : current.GetPrevious(pdb), current, current.Received.Year, current.Received.Month);
                previous[current.P_ID + "_" + current.DirUserId] = current;
            }
            // for the last, calculate the usage counters for each separate month for which data exists 
            // if only one month, then only one iteration
            foreach (var current in previous.Values)
                ProcessPrinterDirUserLogs(dPCs, current, current.GetNext(pdb), current.Received.Year, current.Received.Month);
        }


        #endregion

        #region Show Reporting Data

        
        /// <summary>
        /// The mono page price is read from configuration once per instance and then cached. The
        /// separate flag lets a null result be cached as well, so it is not read again.
        /// </summary>
        private double? priceMono
        {
            get
            {
                if (!_bPriceMono)
                {
                    _priceMono = ObtavelConfig.ReadDoubleN(5221, null);
                    _bPriceMono = true;
                }
                return _priceMono;
            }
        }
        private bool _bPriceMono = false;
        private double? _priceMono;

        /// <summary>
        /// The colour page price, cached in the same way as the mono price.
        /// </summary>
        private double? priceColor
        {
            get
            {
                if (!_bPriceColor)
                {
                    _priceColor = ObtavelConfig.ReadDoubleN(5222, null);
                    _bPriceColor = true;
                }
                return _priceColor;
            }
        }
        private bool _bPriceColor = false;
        private double? _priceColor;

        /// <summary>
        /// The scan price, cached in the same way. ShowUsage does not read it.
        /// </summary>
        double? priceScan
        {
            get
            {
                if (!_bPriceScan)
                {
                    _priceScan = ObtavelConfig.ReadDoubleN(5223, null);
                    _bPriceScan = true;
                }
                return _priceScan;
            }
        }
        private bool _bPriceScan = false;
        private double? _priceScan;

        /// <summary>
        /// Show usage stats by user
        /// </summary>
        /// <param name="dPCs">Requested counters grouped by appropriate dimensions</param>
        public void ShowUsage(PrintCountDict dPCs, bool bShowPrinter, bool bShowYear, bool bShowMonth, bool bShowDay)
        {
            if (dPCs == null) return;
            w("\r\n<p>" + s("Print_Usage_by_User"));
            if (bShowPrinter) w(" " + SN(DDK.DeviceName));
            if (bShowYear) w(" " + SN(DDK.Year));
            if (bShowMonth) w(" " + SN(DDK.Month));
            if (bShowDay) w(" " + SN(DDK.Day));
            w("<br>\r\n<table border=0 cellspacing=1 cellpadding=2 bgcolor=#e0e0e0>");

            wTableHeader(bShowPrinter, bShowYear, bShowMonth, bShowDay);

            foreach (PrintCount pc in dPCs.Values)
            {
                w("\r\n<tr align=center bgcolor=white>");
                // Loads the directory user for each row. An entry with a null user shows "??" and
                // empty user cells.
                DirUser du = pc.inDirUserId == null ? null : DirUser.Load(pc.inDirUserId.Value);                
                string sDirUserName = du == null ? "??" : du.UserName;
                // A user with an empty user name is shown as missing, so id, domain and name are
                // left blank.
                if (string.IsNullOrEmpty(sDirUserName)) { du = null; sDirUserName = "??"; }
                
                wtd(du == null ? (int?)null : du.ID);
                wtd(sDirUserName);
                wtd(du == null ? (string)null : du.NTDomainName);
                wtd(du == null ? (string)null : du.Name);

                
                if (bShowPrinter)
                {
                    wtdTotal(pc.inP_ID);
                    
                    // Printer details come from the DbData cache, so each printer is queried at
                    // most once per instance.
                    DbData.Printer p = pc.inP_ID == null ? null : dbd.GetPrinter(pc.inP_ID.Value);
                    wtd(p == null ? null : p.sModel);
                    wtd(p == null ? null : p.sSerialNumber);
                    wtd(p == null ? null : p.sOkiJA);
                }

                wtd(pc.eLog);
                // The month number becomes a month name in the current culture. A null month
                // leaves the cell empty.
                string sMonth = pc.inMonth == null ? (string)null : System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.GetMonthName(pc.inMonth.Value);
                if (bShowYear) wtdTotal(pc.inYear);
                if (bShowMonth) wtdTotal(sMonth);
                if (bShowDay) wtdTotal(pc.inDay);

                wtd(pc.iTotalColor);
                wtd(pc.iTotalMono);
                wtd(pc.iTotalPages);

                // Prices
                double? dPriceColor = Price(pc.iTotalColor, priceColor);
                double? dPriceMono = Price(pc.iTotalMono, priceMono);
                // The total price is shown only when both page counts and both prices are present.
                // A missing value blanks the cell instead of counting as zero.
                double? dPriceTotal = (pc.iTotalColor == null || pc.iTotalMono == null || priceColor == null || priceMono == null) ? (double?)null : (pc.iTotalColor * priceColor + pc.iTotalMono * priceMono);

                wtd(dPriceColor);
                wtd(dPriceMono);
                wtd(dPriceTotal);

                w("");
            }
            w("</table>");
        }

        /// <summary>
        /// Returns count times price, or null when either is missing.
        /// </summary>
        private double? Price(int? count, double? price)
        {
            if (count == null || price == null) return null;
            int? d = count; double? e = price;
            if (d == null || e == null) return null;
            return d * e;
        }

        /// <summary>
        /// Write the table headers
        /// </summary>
        private void wTableHeader(bool bShowPrinter, bool bShowYear, bool bShowMonth, bool bShowDay)
        {
            w("\r\n<tr bgcolor=#f0f0f0><th colspan=4>User");
            w("<th colspan=" + (bShowPrinter ? 5 : 1) + ">" + SN(DDK.DeviceName));
            int iTime = (bShowYear ? 1 : 0) + (bShowMonth ? 1 : 0) + (bShowDay ? 1 : 0);
            if (iTime > 0) w("<th colspan=" + iTime + ">" + SN(DDK.Date) + "</th>");
            w("<th colspan=3>" + SN(DDK.ColourCountersPrinted) + "</th>");
            w("<th colspan=3>Price</tg>");
            w("");

            w("\r\n<tr bgcolor=#f0f0f0>");
            wth(s("Id_"));
            wth(SN(DDK.UserName));
            wth(s("Domain_Name"));
            wth(SN(DDK.Name));
            if (bShowPrinter)
            {
                wth(s("Id_"));
                wth(SN(DDK.Model));
                wth(SN(DDK.DeviceSerialNumber));
                wth(s("DJA_"));
            }
            wth(s("Log_singular"));
            if (bShowYear) wth(SN(DDK.Year));
            if (bShowMonth) wth(SN(DDK.Month));
            if (bShowDay) wth(SN(DDK.Day));

            w("<th>" + SN(DDK.Total) + "</th><th>" + SN(DDK.Mono) + "</th><th>" + SN(DDK.Colour) + "</th>");
            wth(SN(DDK.Total));
            wth(SN(DDK.Mono));
            wth(SN(DDK.Colour));
            w("");
        }

        #endregion



        #region Sums




        /// <summary>
        /// Get usage counters listed by user, year and month from the the counters grouped into dimensions
        ///
        /// The source data may be:
        /// Windows log (hence OTHER drivers also counted)
        /// Windows log for GENERIC driver
        /// Device log (only for Oki PJL (Oki-Ja)
        /// Device log for OKI LPR models.
        /// </summary>
        /// <param name="dPUYM">The counters by dimension</param>
        /// <returns>The counters by user-year-month</returns>
        public PrintCountDict SumPUYM2UYM(PrintCountDict dPUYM)
        {
            PrintCountDict dUYPCs = new PrintCountDict();

            foreach (PrintCount pc in dPUYM.Values)
            {
                if (bDebug) w("<li>Sum: User:" + pc.inDirUserId + " Printer:" + pc.inP_ID + " Date:Y:" + pc.inYear + " M:" + pc.inMonth + " Log:" + pc.eLog);
                bool bOkiJA = false;
                bool bOki = false;
                // Entries without a printer have neither flag set, so they are always kept.
                if (pc.inP_ID != null)
                {
                    DbData.Printer p = dbd.GetPrinter(pc.inP_ID.Value);
                    bOkiJA = p != null && !string.IsNullOrEmpty(p.sOkiJA);
                    bOki = p != null && Models.OkiPjlModels.ContainsPartOf(p.sModel);
                }
                if (bDebug) w(" OkiJA: " + bOkiJA);
                // For such printers the device PJL log is used and the Windows count is skipped,
                // so the same pages are not counted twice.
                if (bOkiJA && pc.eLog == PrintCountLog.Windows) continue; // should not compute - PJLJobLog is used
                if (!bOkiJA && bOki && pc.eLog == PrintCountLog.Device) continue;

                string sId = CountId(PrintCountLog.Any, pc.inDirUserId, null, pc.inYear, pc.inMonth, null);
                PrintCount pc2;
                if (!dUYPCs.ContainsKey(sId))
                {
                    pc2 = new PrintCount();
                    pc2.eLog = PrintCountLog.Any;
                    dUYPCs[sId] = pc2;

                    pc2.inDirUserId = pc.inDirUserId;
                    pc2.inYear = pc.inYear;
                    pc2.inMonth = pc.inMonth;
                }
                else pc2 = dUYPCs[sId];

                if (pc.iTotalColor != null) pc2.iTotalColor = (pc2.iTotalColor == null ? 0 : pc2.iTotalColor) + pc.iTotalColor.Value;
                if (pc.iTotalMono != null) pc2.iTotalMono = (pc2.iTotalMono == null ? 0 : pc2.iTotalMono) + pc.iTotalMono.Value;
                if (pc.iTotalScan != null) pc2.iTotalScan = (pc2.iTotalScan == null ? 0 : pc2.iTotalScan) + pc.iTotalScan.Value;
                if (pc.iTotalPages != null) pc2.iTotalPages = (pc2.iTotalPages == null ? 0 : pc2.iTotalPages) + pc.iTotalPages.Value;
            }
            return dUYPCs;
        }

        #endregion



        #region Helper functions


        /// <summary>
        /// The text is written without HTML encoding. A null header becomes a non-breaking space,
        /// so the cell still shows.
        /// </summary>
        void wth(string s)
        {
            w("<th>" + (s == null ? "&nbsp;" : s) + "</th>");
        }

        void wtd(object o) { wtd(o, ""); }
        /// <summary>
        /// Values are HTML-encoded, and null becomes the default text, which is empty for both
        /// one-argument helpers.
        /// </summary>
        void wtd(object o, string sDefault) { w("<td>" + (o == null ? sDefault : System.Net.WebUtility.HtmlEncode(o.ToString())) + "</td>"); }

        void wtdTotal(object o) { wtd(o, ""); }

        private ObtavelDatabase pdb;
        private DbData dbd;
        /// <summary>
        /// Classifies a queue as colour, mono or other from its IP address, port and driver. Both
        /// Windows log readers use it.
        /// </summary>
        private ColorMonoModels cmm = new ColorMonoModels();

        /// <summary>
        /// When set, each row read and each merge step also writes an HTML trace line through
        /// wEvent.
        /// </summary>
        public bool bDebug;

        /// <summary>
        /// Any marks the merged per-user entries. Device marks PJL logs and counter snapshots, and
        /// Windows marks queue job logs.
        /// </summary>
        public enum PrintCountLog { Any, Device, Windows }
        
        /// <summary>
        /// One counter entry. A null dimension means that dimension is not part of the grouping,
        /// and a null total means no source gave a value.
        /// </summary>
        public class PrintCount
        {
            public int? inDirUserId = null;
            public int? inYear = null, inMonth = null, inDay = null;
            public int? inP_ID = null;
            public int? iTotalPages = null;

            public int? iTotalMono = null, iTotalColor = null, iTotalScan=null;
            
            /// <summary>
            /// Filled only by the Windows overload that returns a dictionary by user.
            /// </summary>
            public Dictionary<string, int> dCounter2Pages = new Dictionary<string, int>();
            public PrintCountLog eLog;
        }

        /// <summary>
        /// Sorted by CountId string, so ShowUsage lists rows in that string order.
        /// </summary>
        public class PrintCountDict : SortedDictionary<string, PrintCount>
        {
        }
        
        public class DbData
        {
            public DbData(ObtavelDatabase pdbConnection)
            {
                this.pdb = pdbConnection;
            }

            private ObtavelDatabase pdb;

            public class Printer
            {
                public int iP_ID;
                public string sModel, sSerialNumber, sOkiJA;
            }

            /// <summary>
            /// Returns the printer's model, serial number and OKIJA value, or null when no Printer
            /// row exists. Each result, null included, is cached by P_ID, so later calls do not
            /// query again.
            /// </summary>
            public Printer GetPrinter(int iP_ID)
            {
                if (dP_ID2Printer == null) dP_ID2Printer = new Dictionary<int, Printer>();
                if (dP_ID2Printer.ContainsKey(iP_ID)) return dP_ID2Printer[iP_ID];
                
                pdb.DotSql.Select.Fld("Model").CM.Fld("SerialNumber")
                    .From.Tbl("Printer")
                    .Where.Fld("Printer", "P_ID").EQ.Val(iP_ID).GetReader();
                Printer p = null;
                if (pdb.Read())
                {
                    p = new Printer();
                    p.iP_ID = iP_ID;
                    p.sModel = pdb.ReadStrN("Model");
                    p.sSerialNumber = pdb.ReadStrN("SerialNumber");


                    string sOkiJA = null;

                    // The OKIJA value is a separate VarVal row for this printer. It stays null
                    // when there is no such row.
                    pdb.DotSql.Select.Fld("Value").From.Tbl("VarVal").Where.Fld("P_ID").EQ.Val(iP_ID).And.Fld("Key").EQ.Val(PSVCore.Assistant.DataDef.iKey_OKIJA).GetReader();
                    if (pdb.Read()) sOkiJA = pdb.ReadStrN("Value");
                    p.sOkiJA = sOkiJA;
                }
                dP_ID2Printer[iP_ID] = p;
                return p;
            }

            Dictionary<int, Printer> dP_ID2Printer;
        }
        #endregion
    }
}
