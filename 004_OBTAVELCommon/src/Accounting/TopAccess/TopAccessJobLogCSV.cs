/*
 * Defines the print job log table and fills it from the device's CSV job log export. Each column
 * is mapped either to a CSV position or to null when the value is supplied locally: device id,
 * retrieval time and the raw line. CollectTopAccessCSVLog logs in, exports and parses the CSV,
 * then reads the newest (Time, LogID) already stored for the device. It inserts only the rows that
 * sort after that pair. A failure on one row is logged and that row is skipped; any other failure
 * is logged and the method returns without rethrowing.
 */
using System;
using System.Collections.Generic;

using PSVCore;
using PSVCore.Web;

namespace OBTAVEL.Common.Accounting.TopAccess
{
    public class TopAccessJobLogCSV
    {
        public static string TableName = "TopAccessJobLog";

        /// <summary>
        /// A column definition that also carries the zero-based CSV column it is read from. A null
        /// position means the value is filled in by CollectTopAccessCSVLog instead of taken from
        /// the file.
        /// </summary>
        public class TopAccessField : DbField
        {
            public int? iCSVPosition = null;

            public TopAccessField(string name, DType type, int maxLen, bool nullable, int? iPositionInCSV)
                : base(name, type, maxLen, nullable)
            {
                iCSVPosition = iPositionInCSV;
            }
        }

        /// <summary>
        /// Null CSV position: filled with the caller's iP_ID. CSV column 5 is not mapped to any
        /// field.
        /// </summary>
        public static TopAccessField dfP_ID = new TopAccessField("P_ID", DType.Int, sizeof(Int32), false, null);
        public static TopAccessField dfLogID = new TopAccessField("LogID", DType.Int, sizeof(Int32), false, 0);
        public static TopAccessField dfUserID = new TopAccessField("UserID", DType.Int, sizeof(Int32), true, 1);
        public static TopAccessField dfDocument = new TopAccessField("DocumentName", DType.String, 255, true, 2);
        public static TopAccessField dfTime = new TopAccessField("Time", DType.DateTime, 8, false, 3);
        public static TopAccessField dfType = new TopAccessField("Type", DType.String, 50, true, 4);
        public static TopAccessField dfPages = new TopAccessField("Pages", DType.Int, sizeof(Int32), true, 6);
        public static TopAccessField dfSize = new TopAccessField("Size", DType.String, 25, true, 7);
        public static TopAccessField dfRetrievedTime = new TopAccessField("Retrieved", DType.DateTime, 8, false, null);
        public static TopAccessField dfJALog = new TopAccessField("JALog", DType.Text, 65000, false, null);

        /// <summary>
        /// This order fixes the order of the name/value pairs passed to Insert.
        /// </summary>
        public static TopAccessField[] dfaAllFields = { dfP_ID, dfLogID, dfUserID, dfDocument, dfTime, dfType, dfPages, dfSize, dfRetrievedTime, dfJALog };
        /// <summary>
        /// Composite key of device, time and log id, so the same log id can appear at different
        /// times and on different devices.
        /// </summary>
        public static DbField[] dfaPKFields = { dfP_ID, dfTime, dfLogID };

        /// <summary>
        /// Adds the table to the schema and indexes the retrieval-time column under the index name
        /// "Retrieved".
        /// </summary>
        public static void Add2Schema(DbSchema dbs, PSVDBType dbtype)
        {
            DbTable dbtDevice = DbSchema.Add2Schema(dbs, dbtype, TableName, dfaAllFields, dfaPKFields);
            dbtDevice.AddIndex("Retrieved", false, new List<string>() { dfRetrievedTime.name });
        }

        public static string CreateExport(
            string Address,
            string password,
            TimeSpan timeout)
        {
            // Login throws when the password is wrong. That exception reaches the outer catch in
            // CollectTopAccessCSVLog.
            CookieList cookies = TopAccessWeb.Login(Address, password);

            return TopAccessExport.CreateExport(
                TopAccessWeb.Page.PrintJobLogExport,
                TopAccessWeb.Page.PrintJobLogExportClear,
                "frmPrintLog",
                "Print",
                Address,
                cookies,
                timeout);
        }

        public static void CollectTopAccessCSVLog(int iP_ID, string Address, string Password)
        {
            try
            {
                // The wait for the device to produce the export is limited to two minutes.
                string HTML = CreateExport(Address, Password, TimeSpan.FromMinutes(2));

                // should have created by now
                ParseCSV Parser = new ParseCSV(HTML, ',');
                // One timestamp is shared by every row inserted in this run, so all of them carry
                // the same Retrieved value.
                DateTime dtNow = DateTime.Now;
                List<List<string>> DBActivityList = Parser.ParseFile();

                using (ObtavelDatabase Psvdb = EditionOption.NewPsvDatabase())
                {
                    int iLatestLogIDInDB = 0;
                    DateTime dtLatestLogTimeInDB = DateTime.MinValue;

                    // The baseline is read once, before the loop. Rows inserted during this run do
                    // not move it, so a repeated row within the same CSV is not filtered here; its
                    // insert fails on the key and is logged.
                    GetLatestLogRecordInDB(Psvdb, iP_ID, out dtLatestLogTimeInDB, out iLatestLogIDInDB);

                    // for each DB activity
                    foreach (List<string> ActivityRecord in DBActivityList)
                    {
                        try
                        {
                            // validation
                            int iLogID;
                            // Eight fields are needed because the highest mapped position is 7
                            // (Size). Rows that are shorter, or whose LogID is not an integer,
                            // such as a header line, are skipped silently.
                            if (ActivityRecord.Count < 8 || !Int32.TryParse(ActivityRecord[dfLogID.iCSVPosition.Value], out iLogID))
                                continue;

                            // if already there, no need to insert
                            if (IsDuplicateLogRecord(ActivityRecord, dtLatestLogTimeInDB, iLatestLogIDInDB))
                                continue;

                            // insert new job log
                            List<object> JobLogNewRecord = new List<object>();

                            // The record alternates column name and value, for example "P_ID", 5,
                            // "LogID", "123", and so on, one pair per field in dfaAllFields.
                            foreach (TopAccessField dbField in dfaAllFields)
                            {
                                JobLogNewRecord.Add(dbField.name);

                                if (dbField.iCSVPosition != null)
                                {
                                    string value = ActivityRecord[dbField.iCSVPosition.Value];

                                    // The CSV user value is not stored as is. It goes through
                                    // JobLogUser.GetUserID, and the result is stored instead.
                                    if (dfUserID.name == dbField.name)
                                    {
                                        // patch user id
                                        JobLogNewRecord.Add(JobLogUser.GetUserID(value));
                                    }
                                    else
                                    {
                                        JobLogNewRecord.Add(value);
                                    }
                                }
                                else if (dbField.name == dfP_ID.name)
                                {
                                    JobLogNewRecord.Add(iP_ID);
                                }
                                else if (dbField.name == dfRetrievedTime.name)
                                {
                                    JobLogNewRecord.Add(dtNow);
                                }
                                else if (dbField.name == dfJALog.name)
                                {
                                    // The full CSV row is kept as text, its fields rejoined with
                                    // commas.
                                    JobLogNewRecord.Add(ActivityRecord.ToArray().Join(","));
                                }
                            }

                            // An exception here, for example a key violation, is caught below, and
                            // the loop moves on to the next row.
                            Psvdb.Insert(TableName, JobLogNewRecord.ToArray()).Exec();
                        }
                        catch (Exception exRecord)
                        {
                            TraceUtil.LogError(exRecord, "Error in Inserting job log for CX1145");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                TraceUtil.LogError(ex);
            }
        }

        /// <summary>
        /// Tells whether a row is already stored, by comparing its (Time, LogID) with the newest
        /// stored pair. For example, if the stored pair is (T, 40), a row at T with LogID 40 is a
        /// duplicate, a row at T with LogID 41 is new, and any row before T is a duplicate. A row
        /// whose time does not parse is treated as new.
        /// </summary>
        static bool IsDuplicateLogRecord(List<string> LogRecord, DateTime dtTimeInDb, int iLogIDInDb)
        {
            string sTime = LogRecord.Count >= dfTime.iCSVPosition ? LogRecord[dfTime.iCSVPosition.Value] : null;
            DateTime dtTime = new DateTime();
            if (!DateTime.TryParse(sTime, out dtTime))
                return false;

            // time in CSV file is less than time in DB
            if (dtTime < dtTimeInDb)
                return true;

            // same time, compare LogID
            if (dtTime == dtTimeInDb)
            {
                string sLogID = LogRecord.Count >= dfLogID.iCSVPosition ? LogRecord[dfLogID.iCSVPosition.Value] : null;
                int iLogID;

                if (!String.IsNullOrEmpty(sLogID) && Int32.TryParse(sLogID, out iLogID) && iLogID <= iLogIDInDb)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Selects the device's newest row, ordered by Time and then LogID, both descending. With
        /// no rows, it returns DateTime.MinValue and 0, so every row with a parseable time counts
        /// as new.
        /// </summary>
        static void GetLatestLogRecordInDB(ObtavelDatabase pdb, int iP_ID, out DateTime dtTime, out int iLogID)
        {
            dtTime = DateTime.MinValue;
            iLogID = 0;

            pdb.DotSql.Select
                .Top(1).All.From.Tbl(TableName)
                .Where.Fld(dfP_ID).EQ.Val(iP_ID)
                .OrderBy.Fld(dfTime).Desc.CM.Fld(dfLogID).Desc.GetReader();

            if (pdb.Read())
            {
                dtTime = pdb.ReadDt(dfTime);
                iLogID = pdb.ReadInt0(dfLogID);
            }
        }
    }
}
