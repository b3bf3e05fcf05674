/*
 * Collects a printer usage report over port 9100 with PJL and stores it in the variable log. The
 * public entry point filters by customer, model list and the logged manufacturer, then queries the
 * report status. If the status is OFF and auto-enable is set, it enables reporting and queries
 * again. Only when the status is ON does it request the report and save the parsed response under
 * key 3424. Each status query logs the status under key 4471, and that entry gates later
 * collection when bRefresh is false.
 */
using System;
using PSVCore;

namespace OBTAVEL.Common
{
    public class PJLUsageData
    {
        /// <summary>
        /// Timeout in seconds for each PJL exchange in this class.
        /// </summary>
        public static int iPjlTimeoutSec = 60;
        public static string[] arrPJLNotSupported = new string[] { "B6500", "B6300", "1145", "4545", "2540", "ES1624", "C5550", "C5510", "C5540" };
        private static string pjlInfoId = "@PJL INFO ID";
        public const string ALLNUMPAGE = "ALLNUMPAGE";
        public const string NUMPAGE_MAIN = "NUMPAGE-MAIN";
        public const string ALLNUMPAGE_TOTAL_KEY = "ALLNUMPAGE|NUMSHEET|TOTAL";
        public const string NUMPAGE_MAIN_TOTAL_KEY = "NUMPAGE-MAIN|A4LETTERCOLOR|TOTAL";
        public static bool UsageReportVisible()
        {
            return PsvConfig.Customer != "BCF";
        }


        public static bool CollectUsageReportDataForPrinter(PsvDatabase pdb, PSVPrinter p, bool bRefresh, out string strError)
        {
            strError = string.Empty;
            try
            {
                if (!UsageReportVisible())
                    return false;

                if (p.Model.ContainsInv(arrPJLNotSupported))
                    return false;

                var manufacturer = VarValLog.GetVarValue(pdb, p.P_ID, 481);

                if (!manufacturer.ContainsInv("OKI"))
                    return false;

                var rv = VarValLog.GetVarVal(pdb, p.P_ID, 4471);
                // A missing log entry (null) still goes on to query the status; only a logged but
                // empty status blocks a non-refresh run.
                if (!bRefresh && rv != null && string.IsNullOrEmpty(rv.sValue))
                    return false;   // don't read report until the usage report status is set

                string status = GetUsageReportStatus(pdb, p);
                if (string.IsNullOrEmpty(status))
                    return false;

                // Only OFF, compared case-insensitively, triggers enabling; any status other than
                // ON then falls through to return false.
                if (string.Compare(status, "OFF", StringComparison.InvariantCultureIgnoreCase) == 0 && PsvConfig.AutoEnableUsageReport)
                {
                    status = EnableUsageReport(pdb, p);
                }

                if (string.Compare(status, "ON", StringComparison.InvariantCultureIgnoreCase) == 0)
                {
                    // A timestamped echo follows the report request, and the same string is passed
                    // as the last argument of PJLWriteRead, as the duplex command is in the status
                    // queries.
                    var pjlEcho = "@PJL ECHO " + DateTime.Now;
                    var usageReportCmd = pjlInfoId + "\r\n" + P9100AsyncAll.pjlUsageReport + "\r\n" + pjlEcho;
                    var msg = Port9100.PJLWriteRead(p.Address, 9100, iPjlTimeoutSec, usageReportCmd, true, pjlEcho);
                    if (!string.IsNullOrEmpty(msg))
                    {
                        var data = PJLParser.GetPJLCmdResponse(msg, P9100AsyncAll.pjlUsageReportKey);
                        VarValLog.SaveVarVal(pdb, new VarValLog(p.P_ID, 3424, data, DateTime.Now));
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures come back through strError, which starts empty, and the method returns
                // false.
                strError += "Error in collecting Usage Report: " + ex.Message;
            }
            return false;
        }

        private static string GetUsageReportStatus(PsvDatabase pdb, PSVPrinter p)
        {
            var usageReportStatusCmd = 
                  pjlInfoId + "\r\n" 
                + P9100AsyncAll.pjlUsageReportStatus + "\r\n" 
                + P9100AsyncAll.pjlDuplex;
            var msg = Port9100.PJLWriteRead(p.Address, 9100, iPjlTimeoutSec, usageReportStatusCmd, true, P9100AsyncAll.pjlDuplex);
            var pjlDict = PJLParser.ParseMultiplePJLCommands(msg);
            var status = pjlDict.PjlValue(P9100AsyncAll.pjlUsageReportStatusKey);
            // Logged whatever its value, so an empty reply stores an empty status that stops later
            // non-refresh collection.
            VarValLog.SaveVarVal(pdb, new VarValLog(p.P_ID, 4471, status, DateTime.Now));
            return status;
        }

        private static string EnableUsageReport(PsvDatabase pdb, PSVPrinter p)
        {
            var usageReportEnable =
                  pjlInfoId + "\r\n" 
                + P9100AsyncAll.pjlUsageReportEnable + "\r\n" 
                + P9100AsyncAll.pjlDuplex;
            Port9100.PJLWriteRead(p.Address, 9100
                , iPjlTimeoutSec, usageReportEnable, true, P9100AsyncAll.pjlDuplex);
            // Blocks the calling thread for 10 seconds before re-reading the status.
            System.Threading.Thread.Sleep(10000);
            return GetUsageReportStatus(pdb, p);
        }

        /// <summary>
        /// Saves only those of keys 4471 and 3424 that are present in the printer's pending values,
        /// each with the current time.
        /// </summary>
        public static void SaveUsageReport(PsvDatabase pdb, PSVPrinter p)
        {
            if (p.dVarValNew.ContainsKey(4471))
            {
                VarValLog.SaveVarVal(pdb, new VarValLog(p.P_ID, 4471
                    , p.dVarValNew[4471], DateTime.Now));
            }
            if (p.dVarValNew.ContainsKey(3424))
            {
                VarValLog.SaveVarVal(pdb, new VarValLog(p.P_ID, 3424
                    , p.dVarValNew[3424], DateTime.Now));
            }
        }
    }
}
