using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using OBTAVEL.Common;
using PSVCore;

namespace OBTAVEL.Common.Accounting.TopAccess
{
    /// <summary>
    /// Collects job logs from the TopAccess log web page of a device and
    /// distributes the changes of the device's SNMP counters over the collected jobs.
    /// </summary>
    public class TopAccessJobLogsHtml
    {
        /// <summary>
        /// Page Count.
        /// </summary>
        public const int Page_Count = 2347;
        /// <summary>
        /// Print Count Simplex SNMP Variable
        /// </summary>
        public const int Print_count_Simplex = 4715;
        /// <summary>
        /// Print Count Duplex SNMP Variable
        /// </summary>
        public const int Print_count_Duplex = 4713;
        /// <summary>
        /// Full Color Total SNMP Variable
        /// </summary>
        public const int Full_Color_Total = 4299;
        /// <summary>
        /// Twin Color Total SNMP Variable
        /// </summary>
        public const int Twin_Color_Total = 4301;
        /// <summary>
        /// Black Total SNMP Variable
        /// </summary>
        public const int Black_Totoal = 4302;
        /// <summary>
        /// Copy Count Simplex SNMP Variable
        /// </summary>
        public const int Copy_count_Simplex = 4722;
        /// <summary>
        /// Copy Count Duplex SNMP Variable
        /// </summary>
        public const int Copy_count_Duplex = 4723;

        /// <summary>
        /// Local cache for dPID2SnmpValues.
        /// </summary>
        public static Dictionary<int, Dictionary<int, string>> _dPID2SnmpValues; // Printer ID to DIct of previous SNMP values.

        /// <summary>
        /// Gets the content of the device's web page as a string.
        /// </summary>
        /// <param name="strURL">The URL of the device's web page, e.g. Log webpage</param>
        /// <returns>The HTML text from the specified site</returns>
        private static string GetHttpPage(string strURL)
        {
            // The page is decoded as ASCII, so characters outside ASCII in document or user names
            // become '?'.
            using (WebClient webclient = new WebClient())
            {
                return Encoding.ASCII.GetString(webclient.DownloadData(strURL));
            }
        }

        /// <summary>
        /// Created on demand. This is a static cache of the last SNMP values per printer ID, shared
        /// by all callers without locking.
        /// </summary>
        public static Dictionary<int, Dictionary<int, string>> dPID2SnmpValues
        {
            get
            {
                if (TopAccessJobLogsHtml._dPID2SnmpValues == null)
                {
                    TopAccessJobLogsHtml._dPID2SnmpValues = new Dictionary<int, Dictionary<int, string>>();
                }
                return TopAccessJobLogsHtml._dPID2SnmpValues;
            }
        }
        /// <summary>
        /// Retrieves Previous Values collected for Select SNMP Variables.
        /// </summary>
        /// <param name="p">Printer</param>
        /// <returns>Dictionary: SNMP_Key: SNMP_Value</returns>
        public static Dictionary<int, string> GetPreviousSnmpValuesForPrinter(OBTAVELPrinter p)
        {
            // The cached values win over the stored ones. An empty cached dictionary is treated as
            // missing and reloaded.
            if (dPID2SnmpValues.ContainsKey(p.P_ID) && dPID2SnmpValues[p.P_ID] != null && dPID2SnmpValues[p.P_ID].Count > 0)
            {
                return TopAccessJobLogsHtml.dPID2SnmpValues[p.P_ID];
            }
            Dictionary<int, string> dKey2Value = new Dictionary<int, string>();
            foreach (int iKey in DevJobLogUtility.GetKeysForDataCollection(p.Model))
            {

                string x = p.GetVarValValue(iKey);
                // A missing stored value counts as "0", so the first run treats the whole counter
                // as new usage.
                dKey2Value[iKey] = !string.IsNullOrEmpty(x) ? x : "0";
            }
            TopAccessJobLogsHtml.dPID2SnmpValues[p.P_ID] = dKey2Value;
            return dKey2Value;
        }
        /// <summary>
        /// Saves the Current SNMP Values in the local cache, and saves it to database
        /// </summary>
        /// <param name="pdb">Database Handle</param>
        /// <param name="objPrinter">Printer for which we are saving the SNMP values</param>
        /// <param name="dSnmpCollectedValues">Current SNMP Values for Printer</param>
        public static void SaveSnmpValuesForPrinter(ObtavelDatabase pdb, PrinterDetails objPrinter, Dictionary<int, string> dSnmpCollectedValues)
        {
            // Save the Current Values in the local cache
            TopAccessJobLogsHtml.dPID2SnmpValues[objPrinter.p.P_ID] = dSnmpCollectedValues;
            foreach (KeyValuePair<int, string> kvp in dSnmpCollectedValues)
            {
                objPrinter.p.SaveVarVal(pdb, kvp.Key, kvp.Value, objPrinter.dtCollection);
            }
        }
        /// <summary>
        /// Collects the logs from the topaccess webpage for the given printer. Saves those
        /// logs in the DevJobLogs table.
        /// </summary>
        /// <param name="objPrinter">Printer Object</param>
        /// <param name="dtRetrieved">The out parameter. It is marked out because it is just being used to return that back to caller.</param>
        /// <returns>Number of logs collected.</returns>
        public static int CollectLogsForTopAccess(PrinterDetails objPrinter, out DateTime dtRetrieved)
        {
            int iLogsCollected = 0;
            dtRetrieved = DateTime.MinValue;
            Dictionary<int, string> dPreviousValues = null;
            List<PrintLog> lPrintLogs=new List<PrintLog>();
            try
            {
                using (ObtavelDatabase pdb = EditionOption.Current.GetPsvDatabase())
                {
                    // Downloads and parses the logs first, dropping any whose raw-data hash is
                    // already stored, so that only new jobs share the counter changes.
                    foreach (PrintLog objParsedLog in GetPrintLogsFromDevice(objPrinter.strIPAddress, objPrinter.p.P_ID))
                    {
                        objParsedLog.P_ID = objPrinter.p.P_ID; 
                        if (!DevJobLogUtility.IsLogDuplicate(pdb, objParsedLog.P_ID, DevJobLog.ComputeHash(objParsedLog.m_RawData), false))
                        {
                            lPrintLogs.Add(objParsedLog);
                        }
                    }
                    dtRetrieved = DateTime.Now;
                    iLogsCollected = lPrintLogs.Count;
                    dPreviousValues = GetPreviousSnmpValuesForPrinter(objPrinter.p);
                    Dictionary<int, string> dCurrentValues =  objPrinter.dSnmpCollectedValues;
                    // Each total is the counter change since the last saved values. A counter
                    // reset gives a negative total.
                    int iTotalSimplex = GetDiffInValues(dPreviousValues, dCurrentValues, Print_count_Simplex);
                    iTotalSimplex += GetDiffInValues(dPreviousValues, dCurrentValues, Copy_count_Simplex);
                    int iTotalDuplex = GetDiffInValues(dPreviousValues, dCurrentValues, Print_count_Duplex);
                    iTotalDuplex += GetDiffInValues(dPreviousValues, dCurrentValues, Copy_count_Duplex);
                    int iTotalColor = GetDiffInValues(dPreviousValues, dCurrentValues, Full_Color_Total) + GetDiffInValues(dPreviousValues, dCurrentValues, Twin_Color_Total);
                    int iTotalMono = GetDiffInValues(dPreviousValues, dCurrentValues, Black_Totoal);
                    int iProcessedLogs = 0;
                    int iUsedSimplex = 0;
                    int iUsedDuplex = 0;
                    int iUsedColor = 0;
                    int iUsedMono = 0;
                    int iPageTotal = 0;
                    foreach (PrintLog objPrintLog in lPrintLogs)
                    {
                        objPrintLog.dtRetrieved = dtRetrieved;
                        int iPages = objPrintLog.m_iPages;
                        iPageTotal += iPages;
                        // Never zero inside the loop, because iProcessedLogs stays below
                        // iLogsCollected.
                        int iRemainingLogs = iLogsCollected - iProcessedLogs;
                        // The division is integer division before the float cast, so Floor changes
                        // nothing. For example, 7 remaining across 2 logs gives 3 for this log.
                        int iDiffPrintsPerLog = (int) Math.Floor((float)((iTotalSimplex - iUsedSimplex) / iRemainingLogs));
                        int iDiffCopiesPerLog = (int) Math.Floor((float)((iTotalDuplex - iUsedDuplex) / iRemainingLogs));
                        // Splits this job's pages in the ratio of the per-log simplex and duplex
                        // shares. For example, with 3 simplex and 1 duplex share, 8 pages give 8 ×
                        // 1 / 4 = 2 duplex pages.
                        objPrintLog.iDuplex = ((iDiffPrintsPerLog+iDiffCopiesPerLog) > 0)?(iDiffCopiesPerLog * iPages) / (iDiffPrintsPerLog + iDiffCopiesPerLog):0;
                        iUsedDuplex += objPrintLog.iDuplex;
                        objPrintLog.iSimplex = iPages - objPrintLog.iDuplex;
                        iUsedSimplex += objPrintLog.iSimplex;
                        // Two duplex pages fill one sheet, rounded up, so 3 duplex pages use 2
                        // sheets.
                        objPrintLog.iSheets = objPrintLog.iSimplex + (int) Math.Ceiling(objPrintLog.iDuplex / 2.0);

                        int iDiffColorPerLog = (int) Math.Floor((float)((iTotalColor - iUsedColor) / iRemainingLogs));
                        int iDiffMonoPerLog = (int) Math.Floor((float)((iTotalMono - iUsedMono) / iRemainingLogs));

                        // Colour and mono follow the same proportional split as duplex and
                        // simplex, using the colour and mono counter changes.
                        objPrintLog.iColor = ((iDiffColorPerLog+iDiffMonoPerLog) > 0)?(iDiffColorPerLog * iPages) / (iDiffColorPerLog + iDiffMonoPerLog):0;
                        iUsedColor += objPrintLog.iColor;
                        objPrintLog.iMono = iPages - objPrintLog.iColor;
                        iUsedMono += objPrintLog.iMono;
                        objPrintLog.SaveToDevJobLogsTable(pdb);
                        iProcessedLogs++;
                    }
                    // Page_Count is only moved forward if a previous value exists. The previous
                    // count plus the parsed pages replaces the device reading.
                    int iLastPageCount = TopAccessJobLogsHtml.GetValueIfPresent(dPreviousValues, TopAccessJobLogsHtml.Page_Count);
                    if (iLastPageCount != 0)
                    {
                        dCurrentValues[TopAccessJobLogsHtml.Page_Count] = (iLastPageCount + iPageTotal).ToString();
                    }
                    // The current values become the baseline for the next run, even when no new
                    // logs were found.
                    SaveSnmpValuesForPrinter(pdb, objPrinter, dCurrentValues);
                }
            }
            catch (Exception e)
            {
                TraceUtil.LogError(e);
            }

            return iLogsCollected;
        }
        /// <summary>
        /// Returns the Integer Value if present. 0 other wise. The function never throws.
        /// </summary>
        /// <param name="dKey2Value">Dict from SNMP Key to SNMP Values</param>
        /// <param name="iKey">SNMP Key</param>
        /// <returns></returns>
        private static int GetValueIfPresent(Dictionary<int, string> dKey2Value, int iKey)
        {
            int iValue;
            // Missing, null or non-numeric values all read as 0.
            if (dKey2Value == null || !dKey2Value.ContainsKey(iKey) || !int.TryParse(dKey2Value[iKey], out iValue))
            {
                iValue = 0;
            }
            return iValue;
        }
        /// <summary>
        /// Gets the difference in the values.
        /// </summary>
        /// <param name="dPreviousValues">Dict for Previous Values  SNMP Key to Value</param>
        /// <param name="dCurrentValues">Dict for Current Values SNMP Key to Value</param>
        /// <param name="iKey">SNMP Key</param>
        /// <returns></returns>
        private static int GetDiffInValues(Dictionary<int, string> dPreviousValues, Dictionary<int, string> dCurrentValues, int iKey)
        {
            int iPreviousValue = GetValueIfPresent(dPreviousValues, iKey);
            int iCurrentValue = GetValueIfPresent(dCurrentValues, iKey);
            return iCurrentValue  - iPreviousValue;
        }
        
        /// <summary>
        /// Parses and retrieves logs corresponding to the individual jobs from the log web page.
        /// </summary>
        /// <param name="strIPAddress">IP Address of the device</param>
        /// <param name="iP_ID">Printer Id</param>
        /// <returns>An array containing each log as a PrintLog object, as specified.</returns>
        public static List<PrintLog> GetPrintLogsFromDevice(string strIPAddress, int iP_ID)
        {
            List<PrintLog> lLogs = new List<PrintLog>();
            // The log list page is fetched over HTTP on port 8080 at a fixed path.
            string log_path_filename = "http://" + strIPAddress + ":8080/TopAccess/Logs/PrintLogs/LogList.htm";

            string s = string.Empty;
            try
            {
                s = GetHttpPage(log_path_filename); // Input: URL of the web page, Output: HTML text from the specified site
            }
            catch (Exception e)
            {
                TraceUtil.InstanceLogTrace("Error in retrieving TopAccess logs page!! " + e.Message);
            }


            // A failed download is traced and gives an empty list.
            if (string.IsNullOrEmpty(s))
            {
                return lLogs;
            }
            string strStart = "new String(\"{";
            string strEnd = "}\");";
            // The log list sits inside a JavaScript string between "new String(\"{" and "}\");".
            // The -1 keeps the opening '{', so the first record starts with '{' just as the later
            // ones do after splitting on "},".
            int i = s.IndexOf(strStart) + strStart.Length - 1;
            int n = s.IndexOf(strEnd);
            string strLogs = s.Substring(i, n - i);
            string[] splitterCurlyB = { "}," };
            string[] allLogs = strLogs.Split(splitterCurlyB, StringSplitOptions.RemoveEmptyEntries); 
            foreach (string strLog in allLogs)
            {
                PrintLog pl = ParseSingleLogRecord(strLog, iP_ID);
                if (pl != null)
                {
                    lLogs.Add(pl); 
                }
            }
            return lLogs;
        }

        /// <summary>
        /// Each job log is parsed from its comma separated fields.
        /// </summary>
        /// <param name="strLog">The actual text of the job log</param>
        /// <param name="iP_ID">Printer Id</param>
        /// <returns>PrintLog object containing the parsed information about the job log. Null, if the log is not parseable</returns>
        private static PrintLog ParseSingleLogRecord(string strLog, int iP_ID)
        {
            PrintLog pl = null;
            try
            {
                // A record needs exactly 10 comma fields, so a comma inside a field causes the
                // record to be skipped. Field 5 is not used.
                string[] arrayJobLogElements = strLog.Split(new char[] { ',' });
                if (arrayJobLogElements.Length != 10)
                {
                    return null;
                }
                // "&nbsp;" marks an empty field in the HTML.
                int? iID = null;
                if (arrayJobLogElements[0].StartsWith("{"))
                {
                    int iTest = 0;
                    string strID = arrayJobLogElements[0].Substring(1, arrayJobLogElements[0].Length - 1);
                    // A zero or unparsable value leaves the field null; a zero ID is treated as
                    // missing.
                    int.TryParse(strID, out iTest);
                    if (iTest != 0)
                    {
                        iID = iTest;
                    }
                }

                string strDocument = null;

                if (arrayJobLogElements[1].Trim() != "&nbsp;")
                {
                    strDocument = arrayJobLogElements[1];
                }
                string strPrint = string.Empty;
                int? dtPrint = null;
                if (arrayJobLogElements[2].Trim() != "&nbsp;")
                {
                    int iTest = 0;
                    strPrint = arrayJobLogElements[2];
                    int.TryParse(strPrint, out iTest);
                    if (iTest != 0)
                    {
                        dtPrint = iTest;
                    }
                }
                string strType = null;
                if (arrayJobLogElements[3].Trim() != "&nbsp;")
                {
                    strType = arrayJobLogElements[3];
                }
                string strUser = null;
                // Unlike fields 1 to 3, these are compared without Trim, so "&nbsp;" with padding
                // around it is kept as text.
                if (arrayJobLogElements[4] != "&nbsp;")
                {
                    strUser = arrayJobLogElements[4];
                }
                string strPaper = null;
                if (arrayJobLogElements[6] != "&nbsp;")
                {
                    strPaper = arrayJobLogElements[6];
                }
                string strStatus = null;
                if (arrayJobLogElements[7] != "&nbsp;")
                {
                    strStatus = arrayJobLogElements[7];
                }
                // Pages default to 0 rather than null, because the base constructor takes an int.
                int iPages=0;
                if (arrayJobLogElements[8] != "&nbsp;")
                {
                    int iTest = 0;
                    int.TryParse(arrayJobLogElements[8], out iTest);
                    if (iTest != 0)
                    {
                        iPages = iTest;
                    }
                }
                int? iSets=null;
                if (arrayJobLogElements[9] != "&nbsp;")
                {
                    int iTest=0;
                    int.TryParse(arrayJobLogElements[9],out iTest);
                    if (iTest != 0)
                    {
                        iSets = iTest; 
                    }
                }
                pl = new PrintLog(
                    iID, strDocument, dtPrint, strType, strUser, strPaper, strStatus, iPages, iSets, strLog, iP_ID);
            }
            catch (Exception ex)
            {
                pl = null;
            TraceUtil.InstanceLogTrace("Error in Parsing 1145 Logs" + strLog + " Error " + ex.Message);
            }

            return pl;
        }
        /// <summary>
        /// Represents each log entry. Derived from DevJobLogEntry
        /// </summary>
        public class PrintLog : DevJobLogEntry
        {
            /// <summary>
            /// Id of the log.
            /// </summary>
            int? m_iID;
            /// <summary>
            /// Indicates the time at which the print job ended. The total time the printer spent to print the stuff.
            /// </summary>
            int? m_dtPrint;
            /// <summary>
            /// The paper tray from which the paper was used
            /// </summary>
            string m_strPaper;
            /// <summary>
            /// Success or failure.
            /// </summary>
            string m_strStatus;
            /// <summary>
            /// Number of sets.
            /// </summary>
            int? m_iSets;
            /// <summary>
            /// The constructor sets all the private variables as per the input.
            /// Calls the constructor of the base class DevJobLogEntry with the iP_ID and iPages as input.
            /// </summary>
            public PrintLog(int? iID, string strDocument, int? dtPrint, string strType, string strUser, string strPaper, string strStatus, int iPages, int? iSets, string strRawData, int iP_ID)
                : base(iP_ID, iPages)
            {
                m_iID = iID;
                m_strDocument = strDocument;
                m_dtPrint = dtPrint;
                m_strType = strType;
                m_strUser = strUser;
                m_strPaper = strPaper;
                m_strStatus = strStatus;
                m_iSets = iSets;
                m_RawData = strRawData;
            }

            /// <summary>
            /// The User ID of the user, who initiated the print job.
            /// </summary>
            public int UserID
            {
                get
                {
                    return JobLogUser.GetUserID(this.m_strUser);
                }
            }
            /// <summary>
            /// The total time spent by the device to print the jobs.
            /// </summary>
            public uint? Printing
            {
                get
                {
                    if (this.m_dtPrint != null)
                    {
                        return (uint?)this.m_dtPrint;
                    }
                    return null;
                }
            }
            /// <summary>
            /// Gets or sets the Printer Id.
            /// </summary>
            public int P_ID
            {
                get { return this.iP_ID; }
                set { this.iP_ID = value; }
            }

            /// <summary>
            /// Print values are seconds since 1 Jan 1970. The time zone is not applied.
            /// </summary>
            static DateTime dtStart = new DateTime(1970, 1, 1);
            /// <summary>
            /// Calculates the End time of the job from the print value as seconds since 1970-01-01.
            /// </summary>
            public DateTime? EndTime
            {
                get
                {
                    if (m_dtPrint != null)
                    {
                       return PrintLog.dtStart.AddSeconds((int)this.m_dtPrint);
                    }
                    return null;
                }
            }
           /// <summary>
            /// Converts the log to string.
            /// </summary>
            /// <returns>The text as a string</returns>
            public override string  ToString()
            {
                return " Log: ID" + this.m_iID + " : Document " + this.m_strDocument  + " : Print " + this.m_dtPrint + " : Type  : User " + this.m_strUser + "  : Paper " + this.m_strPaper + " : Pages " + this.m_iPages + " : Sets " + this.m_iSets;
            }
            /// <summary>
            /// Saves the object in the DevJobLog table.
            /// </summary>
            /// <param name="pdb">Database Handle</param>
            /// <returns>true if saved. False otherwise</returns>
            public bool SaveToDevJobLogsTable(ObtavelDatabase pdb)
            {
                bool bRetVal = true;
                try
                {
                    // Returns false when the insert status is anything other than Success, for
                    // example a duplicate, and when an exception is caught and traced.
                    bRetVal = DevJobLog.AddJobLogToDb(pdb,
                        this.P_ID, this.ToDBArray(), m_RawData) == DevJobLog.JobLogInsertStatus.Success;
                }
                catch (Exception e)
                {
                    TraceUtil.InstanceLogTrace("Error in saving 1145 Logs" + e.Message);
                    bRetVal = false;
                }
                return bRetVal;
            }
        }
    }
}
