using System;
using System.Collections.Generic;
using System.Linq;

namespace PSVCore
{
    /// <summary>
    /// Maps parsed printer job language accounting logs to PjlJobLog rows. The field list and the
    /// key lookup are built lazily on first use and are never rebuilt.
    /// </summary>
    public class PjlJobLogBase
    {
        /// <summary>
        /// pjl to db mapping with types and field lengths
        /// </summary>
        public class Fld
        {
            public string[] pjl;
            public string name;
            public DType dtype;
            public int len;
            public bool nullable;
            public string title;

            public Fld(string[] pjl, string name, DType dtype, int len, bool nullable, string title)
            {
                this.pjl = pjl;
                this.name = name;
                this.dtype = dtype;
                this.len = len;
                this.nullable = nullable;
                this.title = title;
            }
        }
        public const string sTable = "PjlJobLog";
        /// <summary>
        /// Base of every device time value: device seconds are counted from this moment before the
        /// device offset is added.
        /// </summary>
        public static readonly DateTime dt0 = new DateTime(2000, 1, 1, 0, 0, 0);
        /// <summary>
        /// Built from flds on first read of DictPjl2Fld. A key listed under two fields resolves to
        /// the one defined later.
        /// </summary>
        private static Dictionary<string, Fld> dPjl2Fld = null;

        /// <summary>
        /// Page-detail keys arrive with a suffix per row, so they are matched by prefix and summed
        /// instead of looked up exactly.
        /// </summary>
        protected const string NUMPAPER = "PAGEDETAIL|NUMPAPER";
        protected const string COLORPAGECOUNT = "PAGEDETAIL|COLOR NUMPAGE";
        protected const string MONOPAGECOUNT = "PAGEDETAIL|MONO NUMPAGE";
        protected const string COLORSCANCOUNT = "COLORSCANPAGES";
        protected const string MONOSCANCOUNT = "GRAYSCALESCANPAGES";

        static List<Fld> _flds = null;
        /// <summary>
        /// Columns come from flds in definition order, so adding a Fld here also adds a column to
        /// the schema.
        /// </summary>
        public static DbTable GetSchemaTable()
        {
            DbTable t = new DbTable(sTable);
            foreach (var fld in flds)
                t.AddField(fld.name, fld.dtype, fld.len, fld.nullable);
            return t;
        }

        /// <summary>
        /// pjl to db mapping dictionary for an easy access - inits itslef first
        /// </summary>
        public static Dictionary<string, Fld> DictPjl2Fld
        {
            get
            {
                // if dictionary created return it
                if (dPjl2Fld == null)
                {
                    // Keys are matched case-sensitively, so a key must match the parsed log
                    // exactly.
                    dPjl2Fld = new Dictionary<string, Fld>();
                    foreach (var fld in flds)
                        foreach (var pjl in fld.pjl)
                            if (!string.IsNullOrEmpty(pjl)) // empty string means a field that will not be stored
                                dPjl2Fld[pjl] = fld;
                }

                return dPjl2Fld;
            }
        }
        /// <summary>
        /// Retrieves pjl field definition for a given field name from PJL
        /// </summary>
        /// <param name="pjl">field name from PJL</param>
        /// <returns></returns>
        public static Fld Pjl2Fld(string pjl)
        {
            // Returns null for unknown keys so callers can skip log entries that have no column.
            if (!DictPjl2Fld.ContainsKey(pjl))
                return null;
            return DictPjl2Fld[pjl];
        }

        #region Pjl2DbDictionary
        /// <summary>
        /// Prefixes whose numeric values are added up across all page-detail rows of one job. Each
        /// prefix must also be a key in flds, or the summed count is dropped.
        /// </summary>
        public static Dictionary<string, string> dPjlPageDetails = new Dictionary<string, string>
        {
            { NUMPAPER, "Sheets" },
            { "PAGEDETAIL|COLOR NUMPAGE", "PagesColor" },
            { "PAGEDETAIL|MONO NUMPAGE", "PagesMono" }
        };

        /// <summary>
        /// Not referenced in this file.
        /// </summary>
        public static string[] aPjlSystemUsers = new string[] { "scan", "server", "print", "0", "1879048192" };

        #endregion

        /// <summary>
        /// definition structure for the pjl to db conversion
        /// </summary>
        public static List<Fld> flds
        {
            get
            {
                // if not initialized - do it
                if (_flds == null)
                    InitFlds();
                // return
                return _flds;
            }
        }

        /// <summary>
        /// public class structure PJLJobLogForDB  parsed PJL log
        /// </summary>
        public class PJLJobLogForDB
        {
            /// <summary>
            /// insert command
            /// </summary>
            public List<Object> lstInsert;

            /// <summary>
            /// parsed PJL log
            /// </summary>
            public Dictionary<string, string> dParsedPJL;

            /// <summary>
            /// count generated by device - can be used instead of processed PJL
            /// </summary>
            public Dictionary<string, int> dPagesAndSheetsCount;

            /// <summary>
            /// determines if the log was produced by scan job - used to set start/end time to default
            /// </summary>
            public bool bScanJob;

            /// <summary>
            /// PJL account ID
            /// </summary>
            public string sAccountIDInPjlLog;

            /// <summary>
            /// PJL user ID
            /// </summary>
            public string sUserIDInPjlLog;

            /// <summary>
            /// end time of the print job
            /// </summary>
            public DateTime dtEndTimeOfPrint;
        }

        /// <summary>
        /// inits the db-pjl fild definitions
        /// </summary>
        private static void InitFlds()
        {
            // The empty key on DirUserID keeps that column in the schema without any log key
            // filling it.
            _flds = new List<Fld>
            {
                new Fld(new string[] { "PjlPrinterID" }, "P_ID", DType.INT, 4, false, "Printer"),
                new Fld(new string[] { "LOGID" }, "LogID", DType.INT, 4, false, "Log ID"),
                new Fld(new string[] { "DateTime" }, "DateTime", DType.DATETIME, 8, false, "Collected"),
                new Fld(new string[] { "PJLLOG" }, "PJLLOG", DType.MEMO, 65000, false, "Raw Data"),
                new Fld(new string[] { "" }, "DirUserID", DType.INT, 4, true, "User"),
                new Fld(new string[] { "USERID" }, "UserID", DType.STRING, 100, true, "User"),
                new Fld(new string[] { "JOBNAME" }, "JobName", DType.STRING, 255, true, "Document"),
                new Fld(new string[] { "NUMPAPER" }, "TotalSheets", DType.INT, 4, true, "Total Sheets"),
                new Fld(new string[] { "NUMPAGE" }, "TotalPages", DType.INT, 4, true, "Total Pages"),
                new Fld(new string[] { "PAGEDETAIL|ROWS", "SCANPAGESIZE" }, "PageSize", DType.STRING, 100, true, "Page Size"),
                new Fld(new string[] { NUMPAPER }, "PrintedSheets", DType.INT, 4, true, "Sheets"),
                new Fld(new string[] { COLORPAGECOUNT, COLORSCANCOUNT }, "PagesColor", DType.INT, 4, true, "Color Pages"),
                new Fld(new string[] { MONOPAGECOUNT, MONOSCANCOUNT }, "PagesMono", DType.INT, 4, true, "Mono Pages"),
                new Fld(new string[] { "TONERUSAGE|USED|CYAN" }, "TonerC", DType.INT, 4, true, "Cyan Toner"),
                new Fld(new string[] { "TONERUSAGE|USED|MAGENTA" }, "TonerM", DType.INT, 4, true, "Magenta Toner"),
                new Fld(new string[] { "TONERUSAGE|USED|YELLOW" }, "TonerY", DType.INT, 4, true, "Yellow Toner"),
                new Fld(new string[] { "TONERUSAGE|USED|BLACK" }, "TonerK", DType.INT, 4, true, "Black Toner"),
                new Fld(new string[] { "DRUMUSAGE|USED|MAGENTA" }, "DrumM", DType.INT, 4, true, "Magenta Drum"),
                new Fld(new string[] { "DRUMUSAGE|USED|CYAN" }, "DrumC", DType.INT, 4, true, "Cyan Drum"),
                new Fld(new string[] { "DRUMUSAGE|USED|YELLOW" }, "DrumY", DType.INT, 4, true, "Yellow Drum"),
                new Fld(new string[] { "DRUMUSAGE|USED|BLACK" }, "DrumK", DType.INT, 4, true, "Black Drum"),
                new Fld(new string[] { "STARTTIME" }, "StartTime", DType.DATETIME, 8, true, "Start Time"),
                new Fld(new string[] { "ENDTIME" }, "EndTime", DType.DATETIME, 8, true, "End Time"),
                new Fld(new string[] { "OKIPAGECOUNT" }, "EngineCount", DType.INT, 4, true, "Engine Count"),
                new Fld(new string[] { "PjlAccountID" }, "AccountID", DType.STRING, 30, true, "Account ID")
            };
        }


        /// <summary>
        /// enumerate db persistable jobs from raw pjl
        /// </summary>
        /// <param name="iP_id">printer id</param>
        /// <param name="strJobLogs">device response pjl</param>
        /// <param name="iEngineCount">device engine count - the count of pages printed - might be used to supplement the PJL page count</param>
        /// <returns></returns>
        public static IEnumerable<PJLJobLogForDB> EnumPjlJobLogs(int iP_id, string strJobLogs, List<string> lstUserIDs = null, int iEngineCount = 0, double dDeviceOffset = 0)
        {
            // The text before the first LOGSTART is a header, not a job, so the loop below starts
            // at index 1. With no LOGSTART, nothing is yielded.
            string[] arrstrPJLJob = strJobLogs.Split(new string[] { "LOGSTART" }, StringSplitOptions.RemoveEmptyEntries);

            int iDeviceUserIndex = 0;
            bool bDeviceUserIdExsists = false;

            // Device user IDs are used only when there is exactly one per job. On any count
            // mismatch every job gets an empty account ID instead of a shifted one.
            if (lstUserIDs != null && lstUserIDs.Count == (arrstrPJLJob.Length - 1))
                bDeviceUserIdExsists = true;

            for (int i = 1; i < arrstrPJLJob.Length; i++)
            {
                string strDeviceUserID = string.Empty;
                if (bDeviceUserIdExsists)
                    strDeviceUserID = lstUserIDs[iDeviceUserIndex];

                string strJobLog = arrstrPJLJob[i];

                // Split removes the marker, so it is put back to keep the job text the same as the
                // device sent it.
                strJobLog = "LOGSTART" + strJobLog;

                iDeviceUserIndex = iDeviceUserIndex + 1;

                if (!string.IsNullOrEmpty(strJobLog))
                    yield return ParseSingleJobLog(strJobLog, iP_id, strDeviceUserID, iEngineCount, dDeviceOffset);
            }
        }

        /// <summary>
        /// Creates insert command for an IDbCommElement with the parsed pjl values with a corresponding db field type and length
        /// </summary>
        /// <param name="iP_ID">printer ID</param>
        /// <param name="sJob">job log section</param>
        /// <param name="iEngineCount">device engine count - can be used to substitute or add to the PJL page counts</param>
        /// <returns></returns>
        /// 
        private static PJLJobLogForDB ParseSingleJobLog(string sJob, int iP_ID, string strDeviceUserID, int iEngineCount, double dDeviceOffset)
        {
            // parsed PJL dictionary
            sJob = "@PJL OKIJOBACCOUNTLOGUPLOAD \r\n" + sJob;

            if (!sJob.EndsWith("\f"))
                sJob = sJob + "\f";

            Dictionary<string, string> dParsedPJL = PJLParser.ParsePJL(sJob);

            // insert command data
            List<Object> lstInsert = new List<object>();
            Dictionary<string, int> dPagesAndSheetsCount = new Dictionary<string, int>();

            bool bScanJob = false;
            DateTime dtEndTimeOfPrint = DateTime.MinValue;
            string sUserId = string.Empty;
            // iterate over all pjl leys and find a corresponding db field in pjl2db mapping
            foreach (var key in dParsedPJL.Keys)
            {
                string sPJLKey = key;
                string sValue = TrimQuotes(dParsedPJL[key]);

                bool bNamePageDetails = false;
                foreach (var pageDetail in dPjlPageDetails.Keys)
                {
                    // Example: two rows of "PAGEDETAIL|MONO NUMPAGE" with 3 and 2 become PagesMono
                    // = 5. A non-numeric value is skipped but still marks the key as a page
                    // detail.
                    if (sPJLKey.StartsWith(pageDetail))
                    {
                        bNamePageDetails = true;
                        sPJLKey = pageDetail;
                        int NumPagesOrSheets = 0;
                        if (!int.TryParse(sValue, out NumPagesOrSheets))
                            break;

                        if (!dPagesAndSheetsCount.ContainsKey(sPJLKey))
                            dPagesAndSheetsCount[sPJLKey] = NumPagesOrSheets;
                        else
                        {
                            int nPageCount = dPagesAndSheetsCount[sPJLKey];
                            dPagesAndSheetsCount[sPJLKey] = nPageCount + NumPagesOrSheets;
                        }
                        break;
                    }
                }

                if (!bNamePageDetails)
                {
                    Fld fld = Pjl2Fld(sPJLKey);
                    if (fld == null)
                        continue;

                    if (fld.name == "UserID")
                    {
                        // An empty user ID is left out, so the column stays null rather than
                        // holding an empty string.
                        if (!string.IsNullOrEmpty(sValue))
                        {
                            lstInsert.Add(fld.name);
                            lstInsert.Add(sValue);
                            sUserId = sValue;
                        }
                        continue;
                    }

                    if (fld.dtype == DType.INT)
                    {
                        int iValue;
                        // Values that don't parse are left out rather than written as zero.
                        if (int.TryParse(sValue, out iValue))
                        {
                            lstInsert.Add(fld.name);
                            lstInsert.Add(iValue);
                        }
                        continue;
                    }

                    if (fld.dtype == DType.STRING)
                    {
                        // there is a scan job - no time conmvervsion from the device - assign current time of response parsing to sace from going to the DB as null or 0??
                        if (fld.name.ContainsInv("JobName") && sValue.ContainsInv("scan"))
                        {
                            bScanJob = true;
                        }

                        lstInsert.Add(fld.name);
                        lstInsert.Add(sValue);

                        continue;
                    }

                    if (fld.dtype == DType.DATETIME)
                    {
                        // the value is seconds since dt0 on the device clock - shift it by the device offset
                        int seconds = 0;
                        if (int.TryParse(sValue, out seconds))
                        {
                            lstInsert.Add(fld.name);

                            DateTime? dtValue = null;
                            // Zero means the device recorded no time and is stored as null.
                            // Example: 86400 gives 2000-01-02 plus the offset in seconds.
                            if (seconds != 0)
                            {
                                dtValue = dt0.Add(new TimeSpan(0, 0, seconds)).AddSeconds(dDeviceOffset);
                                if (fld.name == "EndTime")
                                    dtEndTimeOfPrint = dtValue.Value;
                            }

                            lstInsert.Add(dtValue);
                        }
                    }
                }
            }

            // Totals are added after the per-key values, so the summed value comes later in the
            // list than any single value with the same column name.
            foreach (var key in dPagesAndSheetsCount.Keys)
            {
                Fld fld = Pjl2Fld(key);
                if (fld != null)
                {
                    lstInsert.Add(fld.name);
                    lstInsert.Add(dPagesAndSheetsCount[key]);
                }
            }

            if (lstInsert.Count > 0)
            {
                // scan jobs dont produce starttime and endtime - will need to use current conversion time instead
                if (bScanJob)
                    if (!dParsedPJL.ContainsKey("STARTTIME"))
                    {
                        var dtCompTime = DateTime.Now;
                        lstInsert.Add("StartTime");
                        lstInsert.Add(dtCompTime);
                        lstInsert.Add("EndTime");
                        lstInsert.Add(dtCompTime);
                    }

                lstInsert.Add("P_ID");
                lstInsert.Add(iP_ID);

                lstInsert.Add("DateTime");
                lstInsert.Add(DateTime.Now);

                lstInsert.Add("PJLLOG");
                lstInsert.Add(sJob);

                // Add engine count if defined to use instead of PJL page counts
                if (iEngineCount != 0)
                {
                    lstInsert.Add("EngineCount");
                    lstInsert.Add(iEngineCount);
                }

            }

            return new PJLJobLogForDB
            {
                lstInsert = lstInsert,
                bScanJob = bScanJob,
                dParsedPJL = dParsedPJL,
                dPagesAndSheetsCount = dPagesAndSheetsCount,
                dtEndTimeOfPrint = dtEndTimeOfPrint,
                sAccountIDInPjlLog = strDeviceUserID,
                sUserIDInPjlLog = sUserId
            };
        }

        /// <summary>
        /// removes enclosing quotes in a PJL value
        /// </summary>
        /// <param name="sValue">value ro trim - like "smith johm"</param>
        /// <returns></returns>
        public static string TrimQuotes(string sValue)
        {
            // A single character is returned unchanged, even when it is a quote.
            if (string.IsNullOrEmpty(sValue) || sValue.Length < 2)
                return sValue;

            // Only one pair of enclosing quotes is removed; quotes inside the value stay.
            if (sValue.Substring(0, 1) == "\"" && sValue.Substring(sValue.Length - 1, 1) == "\"")
                sValue = sValue.Substring(1, sValue.Length - 2);

            return sValue;
        }

    }
}
