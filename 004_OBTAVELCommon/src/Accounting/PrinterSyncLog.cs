/*
 * Stores one row per device sync run in the PrinterSyncLog table, keyed by printer id and start
 * time. Insert writes the row when a run starts, and Update later fills in the finish time,
 * status, message and optional gzip-compressed data by matching the same key. GetLastSync reads
 * back the newest finish time of a run that ended Completed or Warning.
 */
using System;

using PSVCore;

namespace OBTAVEL.Common.Accounting
{
    public class PrinterSyncLog
    {
        // database
        public const string TableName = "PrinterSyncLog";
        public static DbField dfP_ID = new DbField("P_ID", DType.Int, 4, false);
        public static DbField dfStarted = new DbField("Started", DType.Date, 8, false); // set when the user starts a synchronize/process
        public static DbField dfFinished = new DbField("Finished", DType.Date, 8, true); // set when the user finishes a synchronize/process
        public static DbField dfStatus = new DbField("Status", DType.Int, 4, true);
        public static DbField dfMessage = new DbField("Message", DType.Str, 0, true);
        public static DbField dfData = new DbField("Data", DType.Binary, 0, true);

        public static DbField[] dfaAllFields = new DbField[] { dfP_ID, dfStarted, dfFinished, dfStatus, dfMessage, dfData };
        /// <summary>
        /// The key is (P_ID, Started), so two runs of one printer need distinct start times.
        /// </summary>
        public static DbField[] dfaPKFields = new DbField[] { dfP_ID, dfStarted };

        public static void Add2Schema(DbSchema dbs, PSVDBType dbtype)
        {
            DbSchema.Add2Schema(dbs, dbtype, TableName, dfaAllFields, dfaPKFields);
        }

        // columns
        public int P_ID;
        public DateTime LatestSyncStarted;
        public DateTime LatestSyncFinished;
        public string Status;
        public string Data;

        public static int Insert(PsvDatabase pdb, int iP_ID, DateTime dtStarted)
        {
            return pdb.Insert(TableName, dfP_ID, iP_ID, dfStarted, dtStarted).Exec();
        }

        /// <summary>
        /// Returns the result of Exec. When sData is null, the Data column is left unchanged rather
        /// than cleared.
        /// </summary>
        public static int Update(PsvDatabase pdb, int iP_ID, DateTime dtStarted,
            DateTime? dtFinished, PrinterSyncLogStatus status, string sMsg, string sData)
        {
            if(sData != null)
                return pdb.Update(TableName, dfFinished, dtFinished, dfStatus, (int)status, dfMessage, sMsg, dfData, ZipUtil.GzCompress(sData)).
                    Where.Fld(dfP_ID).EQ.Int(iP_ID).And.Fld(dfStarted).EQ.Val(dtStarted).Exec();

            return pdb.Update(TableName, dfFinished, dtFinished, dfStatus, (int)status, dfMessage, sMsg).
                Where.Fld(dfP_ID).EQ.Int(iP_ID).And.Fld(dfStarted).EQ.Val(dtStarted).Exec();
        }

        /// <summary>
        /// Reads only the newest Finished value, and the parentheses make the P_ID filter apply to
        /// both statuses. Failed and Incomplete runs are ignored. A database connection is opened
        /// for each call.
        /// </summary>
        public static DateTime? GetLastSync(int p_id) // returns null if none found
        {
            using (PsvDatabase pdb = EditionOption.Current.GetPsvDatabase())
            {
                if (pdb.DotSql.Select.Top(1).Fld(dfFinished).From.Tbl(TableName).Where.Fld(dfP_ID).EQ.Int(p_id).And.
                    LP.Fld(dfStatus).EQ.Int((int)PrinterSyncLogStatus.Completed).Or.Fld(dfStatus).EQ.Int((int)PrinterSyncLogStatus.Warning).RP.
                    OrderBy.Fld(dfFinished).Desc.Read())
                    return pdb.ReadDtn(dfFinished);

                return null;
            }
        }
    }
}
