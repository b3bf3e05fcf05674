/*
 * Builds batches of PJL commands, sends them through the caller's WriteReadPJL delegate, and pulls
 * job-accounting data out of the replies. The collection path runs CollectAndParseJobLogs →
 * CollectDeviceLogs, which reads the device clock to get a seconds offset, uploads the logs, and
 * splits the reply into log text, a user-ID list and an engine page count. It can also delete the
 * device logs, and then hands everything to PjlJobLogBase.EnumPjlJobLogs. A separate path,
 * ConfigurePrinter → ConfigureJA, reads the current accounting settings and sends DEFAULT commands
 * to match a management level. Every batch starts with INFO ID and ends with an inquiry whose
 * command text is also passed as the delegate's second argument. All members are static, so no
 * state is shared between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PSVCore.PJLJobLog
{
    /// <summary>
    /// manages all PJL response from the device with parsing
    /// </summary>
    public class PJLJobLogCollector
    {
        public const string sPJL_OKIJA_INFO_ID = "@PJL INFO ID";
        public const string OKIJA_SYSTEM = "DINQUIRE OKIJOBACCOUNTSYSTEM";
        public const string sPJL_OKIJA_SYSTEM = "@PJL DINQUIRE OKIJOBACCOUNTSYSTEM";
        public const string OKIJA_LOG = "DINQUIRE OKIACCOUNTLOG";
        public const string sPJL_OKIJA_LOG = "@PJL DINQUIRE OKIACCOUNTLOG";
        public const string OKIJA_SERVERID = "DINQUIRE OKIJOBACCOUNTSERVERID";
        public const string sPJL_OKIJA_SERVERID = "@PJL DINQUIRE OKIJOBACCOUNTSERVERID";
        public const string OKIJA_RELATIVETIME = "DINQUIRE OKIRELATIVETIME";
        public const string sPJL_OKIJA_RELATIVETIME = "@PJL DINQUIRE OKIRELATIVETIME";

        /// <summary>
        /// Gets PJL logs from the printer and parses them into DB readable format
        /// </summary>
        public static IEnumerable<PjlJobLogBase.PJLJobLogForDB> CollectAndParseJobLogs(int iP_ID, WriteReadPJLDelegate WriteReadPJL, bool bClearDeviceLogs)
        {
            // first get device logs
            string sJobLogs = string.Empty;
            // Stays null when the reply has no usable user-ID section, and is passed on as null in
            // that case.
            List<string> lstDeviceUserId = null;
            int iEngineCount = 0;
            double dDeviceOffset = 0;
            CollectDeviceLogs(WriteReadPJL, bClearDeviceLogs, ref sJobLogs, ref lstDeviceUserId, out iEngineCount, out dDeviceOffset);

            // dDeviceOffset is server-minus-device seconds, so log times can be shifted onto the
            // server clock.
            return PjlJobLogBase.EnumPjlJobLogs(iP_ID, sJobLogs, lstDeviceUserId, iEngineCount, dDeviceOffset);
        }

        /// <summary>
        /// First step. Gets response with PJL logs from device and partially parses it to find DateTime offset on device
        /// </summary>
        public static void CollectDeviceLogs(WriteReadPJLDelegate WriteReadPJL, bool bClearDeviceLogs, ref string strPrintQueueJobLogs, ref List<string> lstDeviceUserId, out int iEngineCount, out double dDeviceOffset)
        {
            // Both out values are set before the try, so they are 0 if GetDeviceOffset throws.
            dDeviceOffset = 0;
            iEngineCount = 0;

            try
            {
                // The offset is read before the upload, so a failed clock query skips the rest of
                // the collection.
                dDeviceOffset = GetDeviceOffset(WriteReadPJL);

                string response = GetPJLJobLogs(WriteReadPJL);
                // On an empty reply the ref arguments keep the caller's values and the device logs
                // are not cleared.
                if (!string.IsNullOrEmpty(response))
                    SplitResponse(response, out strPrintQueueJobLogs, out lstDeviceUserId, out iEngineCount);

                // Clearing happens only after the reply was read and split, so logs are deleted
                // only when something was actually received.
                if (bClearDeviceLogs && !string.IsNullOrEmpty(response))
                    ClearDeviceLogs(WriteReadPJL);
            }
            catch (Exception ex)
            {
                Testing.wError(ex);
                // Only the log text is reset here; lstDeviceUserId and iEngineCount keep whatever
                // SplitResponse had already assigned.
                strPrintQueueJobLogs = string.Empty;
            }
        }


        /// <summary>
        /// Clears device logs after all log were processed
        /// </summary>
        public static string ClearDeviceLogs(WriteReadPJLDelegate WriteReadPJL)
        {
            // The delete command deletes every log (LOGNUM=ALL), so any log not yet saved by the
            // caller is lost.
            string strCommand = sPJL_OKIJA_INFO_ID + "\r\n" +
                "@PJL OKIJOBACCOUNTLOGDELETE LOGNUM=ALL" + "\r\n" +
                "@PJL DINQUIRE OKIJOBACCOUNTSERVERID" + "\r\n";

            // Returns the raw device reply; CollectDeviceLogs ignores it.
            return WriteReadPJL(strCommand, sPJL_OKIJA_SERVERID);

        }

        /// <summary>
        /// Gets device date-time offset
        /// </summary>
        public static double GetDeviceOffset(WriteReadPJLDelegate WriteReadPJL)
        {
            double dDeviceOffset = 0;
            // The device reports its clock as seconds counted from 2000-01-01.
            string strCommand = sPJL_OKIJA_INFO_ID + "\r\n" +
                sPJL_OKIJA_RELATIVETIME + "\r\n" +
               sPJL_OKIJA_SERVERID + "\r\n";
            string strJAResponse = WriteReadPJL(strCommand, sPJL_OKIJA_SERVERID);

            PJLParser.PjlDictionary dResponse = PJLParser.ParseMultiplePJLCommands(strJAResponse);
            if (dResponse.ContainsKey(OKIJA_RELATIVETIME))
            {
                long lDeviceSeconds = 0;
                // If the value does not parse, lDeviceSeconds stays 0 and the device time is taken
                // as 2000-01-01.
                long.TryParse(dResponse.PjlValue(OKIJA_RELATIVETIME), out lDeviceSeconds);
                DateTime dtDevice = new DateTime(2000, 1, 1).AddSeconds(lDeviceSeconds);

                DateTime dtServer = DateTime.Now;
                // Worked example: if the device time works out to 11:59:00 while local
                // DateTime.Now is 12:00:30, the offset is 90. A positive offset means the device
                // clock is behind the server.
                TimeSpan tsDiff = dtServer - dtDevice;
                dDeviceOffset = tsDiff.TotalSeconds;
            }

            // Stays 0 when the reply has no relative-time key.
            return dDeviceOffset;
        }


        /// <summary>
        /// Collects only job logs from the device
        /// </summary>
        public static string GetPJLJobLogs(WriteReadPJLDelegate WriteReadPJL)
        {
            // Each request produces its own form-feed-separated section in the reply, and
            // SplitResponse relies on this when it splits on "\f".
            string strCommand = sPJL_OKIJA_INFO_ID + "\r\n" +
                "@PJL OKIJOBACCOUNTLOGUPLOAD LOGNUM=ALL" + "\r\n" +
                "@PJL OKIJOBACCOUNTIDUPLOAD LOGNUM=ALL" + "\r\n" +
                "@PJL DINQUIRE OKIPAGECOUNT" + "\r\n" +
               sPJL_OKIJA_SERVERID + "\r\n";

            return WriteReadPJL(strCommand, sPJL_OKIJA_SERVERID);
        }


        /// <summary>
        /// Splits response to get logs that we need
        /// </summary>
        public static void SplitResponse(string strResponse, out string strPrintQueueJobLogs, out List<string> lstDeviceUserId, out int iEngineCount)
        {
            strPrintQueueJobLogs = string.Empty;
            lstDeviceUserId = null;

            string strHeadName = "OKIJOBACCOUNTLOGUPLOAD LOGNUM";
            string strHeadID = "OKIJOBACCOUNTIDUPLOAD LOGNUM";
            string strHeadEngineCount = "DINQUIRE OKIPAGECOUNT";

            string strMID = string.Empty;
            iEngineCount = 0;

            bool bColor = false;

            // Empty sections are dropped, so the number of sections counts only non-empty pages.
            string[] arrPLJCommands = strResponse.Split(new string[] { "\f" }, StringSplitOptions.RemoveEmptyEntries);  // /f - new page delimeter

            // look for which printer model
            foreach (string strLog in arrPLJCommands)
            {
                // The INFO ID branch is tested first, so a section that also holds a log header is
                // used only for the model check.
                if (strLog.IndexOf("INFO ID") >= 0)
                {
                    if (strLog.ContainsInv("MB460") || strLog.ContainsInv("MB470") || strLog.ContainsInv("MB480") || strLog.ContainsInv("3640A3"))
                        bColor = true;
                }
                else if (strLog.IndexOf(strHeadName) >= 0)
                    strPrintQueueJobLogs = strLog;
                else if (strLog.IndexOf(strHeadEngineCount) >= 0)
                    strMID = strLog;
            }

            // parse engine count from device
            string[] sEngineCounts = string.IsNullOrEmpty(strMID) ? null : strMID.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            // The count is the second CRLF line of the page-count section; a missing or
            // non-numeric line leaves iEngineCount at 0.
            if (sEngineCounts != null && sEngineCounts.Length > 1)
                int.TryParse(sEngineCounts[1], out iEngineCount);



            // With no log section found, strPrintQueueJobLogs is empty and the ID is empty too.
            string strLogMatchingID = GetMatchingID(strPrintQueueJobLogs);

            // color devices always have DEVICE USER NAMES section, but Return empty list (will use 'device user name' parsed from the log)
            if (arrPLJCommands.Length < 2 || (!bColor && string.IsNullOrEmpty(strLogMatchingID)))
                return;


            string sDeviceUserIDLog = string.Empty;
            int iUserIDIndex = -1;

            // Split Devise User ID log 
            for (int i = 0; i < arrPLJCommands.Length; i++)
            {
                // Only the first section with the ID-upload header is used.
                if (arrPLJCommands[i].IndexOf(strHeadID) >= 0)
                {
                    sDeviceUserIDLog = arrPLJCommands[i];
                    iUserIDIndex = i;
                    break;
                }
            }

            string sDUmatchingID = GetMatchingID(sDeviceUserIDLog);

            // if the engine user id log is NOT color product and MatchingID values do not match OR there is no ID section on color product then no ids are parsed (return empty; will default to log-parsed userID)
            if (!bColor && strLogMatchingID != sDUmatchingID)
                return;

            // A color model reaches this point even without an ID section, so this check covers
            // that case.
            if (iUserIDIndex < 0)
                return;

            char[] columnSeparators = new char[] { '\t' };

            string[] arrDomainName = arrPLJCommands[iUserIDIndex].Split(new string[] { "\r\n", "\f", "\n" }, StringSplitOptions.RemoveEmptyEntries);

            // With fewer than two lines the list stays null; the loop below then does not run,
            // because startIndex is at least 1.
            if (arrDomainName.Length >= 2)
                lstDeviceUserId = new List<string>();

            int startIndex = 2; // if MATCHINGID section is present

            if (string.IsNullOrEmpty(sDUmatchingID))
                startIndex = 1;

            for (int i = startIndex; i < arrDomainName.Length; i++)
            {
                string[] arrUserName = arrDomainName[i].Split(columnSeparators, StringSplitOptions.RemoveEmptyEntries);
                // Only the first tab-separated column of each line is kept as the user ID.
                string sUserName = arrUserName[0];
                lstDeviceUserId.Add(sUserName);
            }
        }


        /// <summary>
        /// retrieve the matchung ID from teh log - like MATCHINGID=6de6b725d8693d2bcbb95bb382bb6fe5
        /// </summary>
        /// <param name="strLogResponse"></param>
        /// <returns></returns>
        public static string GetMatchingID(string strLogResponse)
        {
            // Example: "...MATCHINGID=ab12\r\nrest" returns "ab12", the text between the marker
            // and the next CRLF.
            string strLogMatchingID = "MATCHINGID=";

            int iIndexRangeStart = strLogResponse.IndexOf(strLogMatchingID);
            // An empty or marker-free string gives an empty ID, which the callers treat as "no
            // matching ID".
            if (iIndexRangeStart < 0)
                return string.Empty;

            iIndexRangeStart = iIndexRangeStart + strLogMatchingID.Length;
            int iIndexRangeFinish = strLogResponse.IndexOf("\r\n", iIndexRangeStart);

            return strLogResponse.Substring(iIndexRangeStart, iIndexRangeFinish - iIndexRangeStart);
        }


        /// <summary>
        /// Compare current configuration to try to reset it
        /// </summary>
        public static void ConfigurePrinter(WriteReadPJLDelegate WriteReadPJL, string sManagementLevel)
        {
            try
            {
                // Reads the current log and system settings in one batch so ConfigureJA can
                // compare them with the expected values.
                string strCommand = sPJL_OKIJA_INFO_ID + "\r\n" +
                    sPJL_OKIJA_SYSTEM + "\r\n" +
                    sPJL_OKIJA_LOG + "\r\n" +
                    sPJL_OKIJA_SERVERID + "\r\n";

                string sResponse = WriteReadPJL(strCommand, sPJL_OKIJA_SERVERID);

                PJLParser.PjlDictionary dResponse = PJLParser.ParseMultiplePJLCommands(sResponse);
                // The parsed settings come from this reply only; a missing key reaches ConfigureJA
                // as whatever PjlValue returns for it.
                ConfigureJA(WriteReadPJL, dResponse, sManagementLevel);
            }
            catch (Exception ex)
            {
                TraceUtil.LogError(ex);
            }
        }

        /// <summary>
        /// Sends one DEFAULT batch that switches logging and the accounting system only where the
        /// current value is exactly the opposite state. It returns true only if at least one of the
        /// two was switched, and false on a send failure. The overwrite mode and the time or
        /// server-ID line are sent either way.
        /// </summary>
        public static bool ConfigureJA(WriteReadPJLDelegate WriteReadPJL, PJLParser.PjlDictionary dResponse, string sManaging)
        {
            string sJobAcctLog = dResponse.PjlValue(OKIJA_LOG);
            string sJobAcctSystem = dResponse.PjlValue(OKIJA_SYSTEM);

            string sSystemExpectedValue;
            string sLogExpectedValue;

            GetExpectedJAValues(sManaging, sJobAcctLog, out sSystemExpectedValue, out sLogExpectedValue);

            string strCommand = sPJL_OKIJA_INFO_ID + "\r\n";

            // Whether or not anything else changes, the device is told to overwrite old entries
            // when its log is full.
            strCommand += "@PJL DEFAULT OKIJOBACCOUNTLOGFULLMODE=LOGOVERWRITE\r\n";         //overwrite on 

            bool bConfigured = false;

            // ON_OFF gives the opposite of the expected value, so this matches only when the
            // device holds the wrong state. An empty or "?" value never matches and is left alone.
            if (sJobAcctLog == ON_OFF(sLogExpectedValue))
            {
                strCommand += "@PJL DEFAULT OKIACCOUNTLOG=" + sLogExpectedValue + "\r\n";
                bConfigured = true;
            }

            if (sJobAcctSystem == ON_OFF(sSystemExpectedValue))
            {
                strCommand += "@PJL DEFAULT OKIJOBACCOUNTSYSTEM=" + sSystemExpectedValue + "\r\n";
                bConfigured = true;
            }

            if (sManaging != "false")
            {
                DateTime dtCurrent = DateTime.Now;
                // Seconds since 2000-01-01, the same clock base that GetDeviceOffset reads back.
                // The int cast drops the fraction.
                TimeSpan tsDate = dtCurrent.Subtract(new DateTime(2000, 1, 1, 0, 0, 0));
                double dblSeconds = tsDate.TotalSeconds;
                int iSeconds = (int)dblSeconds;
                strCommand += "@PJL DEFAULT OKIRELATIVETIME=" + iSeconds + "\r\n";
            }
            else
            {
                // When management is "false", the server ID is reset to 0 instead of syncing the
                // clock.
                strCommand += "@PJL DEFAULT OKIJOBACCOUNTSERVERID=0\r\n";
            }

            // The log setting is read back only when it was changed; the system setting is always
            // read back last.
            if (sJobAcctLog == ON_OFF(sLogExpectedValue))
                strCommand += "@PJL DINQUIRE OKIACCOUNTLOG\r\n";
            strCommand += "@PJL DINQUIRE OKIJOBACCOUNTSYSTEM\r\n";

            // do not check error and do not display message if user unconfigures the server - service may already have been stopped, no need to waste time
            try
            {
                // The system inquiry is the last command, which is why sPJL_OKIJA_SYSTEM is passed
                // as the second argument.
                WriteReadPJL(strCommand, sPJL_OKIJA_SYSTEM);
                return bConfigured;
            }
            catch (Exception ex)
            {
                TraceUtil.LogError(ex);
                return false;
            }
        }

        /// <summary>
        /// server configuration expectation
        /// </summary>
        public static void GetExpectedJAValues(string sManaging, string sJobAcctLog, out string sSystemExpectedValue, out string sLogExpectedValue)
        {
            const string ON = "ON", OFF = "OFF"; // States of collection of ja settings
            // An empty value or one containing "?" is treated as the device default.
            bool bJobAcctDefault = string.IsNullOrEmpty(sJobAcctLog) || sJobAcctLog.Contains("?");

            // Example: "logging" with a log value of "ON" gives system OFF and log ON; "logging"
            // with "?" gives both ON. Any value other than "false", null included, makes the log
            // expectation ON.
            sSystemExpectedValue = (sManaging == "true") || (sManaging == "loggingMFP") || ((sManaging == "logging") && bJobAcctDefault) ? ON : OFF;
            sLogExpectedValue = sManaging != "false" ? ON : OFF;
        }

        /// <summary> As ConfigureJA does, the device's login state leaves the expectation as it is. </summary>
        public static void GetExpectedJAValues(string sManaging, string sJobAcctLog, bool bUserLoggedIntoDevice, out string sSystemExpectedValue, out string sLogExpectedValue)
        {
            // bUserLoggedIntoDevice is never read.
            GetExpectedJAValues(sManaging, sJobAcctLog, out sSystemExpectedValue, out sLogExpectedValue);
        }

        /// <summary>
        /// Returns "OFF" for "ON" and "ON" for anything else, null included.
        /// </summary>
        static string ON_OFF(string value) { return value == "ON" ? "OFF" : "ON"; }
    }
}
