/*
 * Keeps a database table of received print files and updates each row's status over the file's
 * life. Add inserts a row from a name-to-value dictionary like the one PrintFileParser builds, and
 * the other methods read or update rows by Id. Each public operation opens its own connection
 * through EditionOption.NewPsvDatabase and disposes it before returning. The queries treat a null
 * Status as a job still waiting; printing, cancelling and cleanup of old unprinted files overwrite
 * that status with one of the constants below. New ids come from GetNextId, which asks the
 * database once and then counts up in memory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using PSVCore.PSVAgent;
using System.Xml;
using System.Data.Common;
using System.Runtime.CompilerServices;

namespace PSVCore.Printing
{
    public class PrintFilesDb : PsvCoreBase
    {
        /// <summary>
        /// Values written to the Status column. GetUnprintedFiles, FindLastPrintedToAddress and
        /// DeleteUnprintedFile compare against them, so changing a value changes which rows those
        /// methods pick.
        /// </summary>
        private const string status_printed = "printed";
        private const string status_canceled = "canceled";
        private const string status_deletedNeverPrinted = "deleted_never_printed";
        private const string status_canceledDeleted = "canceled-";
        private const string status_fileNotFound = "file_not_found";

        /// <summary>
        /// Table definition, built on the first read of PrintFilesTable and reused after that.
        /// </summary>
        private static DbTable _PrintFilesTable;
        public static DbTable PrintFilesTable
        {
            get
            {
                if (_PrintFilesTable == null)
                {
                    // Field names double as dictionary keys in Add, with each underscore read as a
                    // space, so Device_Name is filled from "Device Name".
                    _PrintFilesTable = new DbTable("PrintFile").
                        AddField("Id", DType.INT, 4, false).
                        AddField("Received", DType.DATETIME, 8, false). // This is the microsoft datetime
                        AddField("Status", DType.STRING, 100, true). // printed, canceled, 
                        AddField("UserName", DType.STRING, 255, false).
                        AddField("DocumentName", DType.STRING, 255, false).
                        AddField("FileName", DType.STRING, 255, false).
                        AddField("SizeBytes", DType.INT, 4, false).
                        AddField("ComputerName", DType.STRING, 255, false).
                        AddField("Device_Name", DType.STRING, 255, false).
                        AddField("P_ID", DType.INT, 4, true).
                        AddField("PrintedToAddress", DType.STRING, 30, true).  // set by the agent when printing to the printer
                        AddField("Printed", DType.DATETIME, 8, true).  // Local QueueAgent time when we marked it as "Printed"
                        AddPK("Id").AddIndex("UserName", false);
                }
                return _PrintFilesTable;
            }
        }
        public static void Add2Schema(DbSchema dbs)
        {
             // Stores the table under its name, replacing any existing entry with that name.
             dbs.dTables[PrintFilesTable.name] = PrintFilesTable;
        }
        public static void Add(Dictionary<string, object> dName2Value)
        {
            // collect values into param arrray
            List<object> pars = new List<object>();
            StringBuilder log = new StringBuilder("PrintFile Insert\r\n");
            // Only fields whose name (underscores turned into spaces) is in the dictionary are
            // inserted, as alternating name and value entries; other dictionary keys are ignored.
            // For example, {UserName: ann, "Device Name": B710} gives [UserName, ann, Device_Name,
            // B710].
            foreach (DbField dbField in PrintFilesTable.Fields)
            {
                string dispName = dbField.name.Replace("_", " ");
                if (dName2Value.ContainsKey(dispName))
                {
                    object val = dName2Value[dispName];
                    pars.Add(dbField.name);
                    pars.Add(val);
                    log.AppendLine(dbField.name + ": " + val);
                }
            }
            // Every inserted field and value is logged before the insert runs.
            TraceUtil.LogMessage(log.ToString());
            using (PsvDatabase pdb = EditionOption.NewPsvDatabase())
            {
                pdb.Insert(PrintFilesTable.name, pars.ToArray()).Exec();
            }
        }
        #region PrintFileJob
        /// <summary>
        /// Row view returned by the queries: the stored file name and the row Id used for later
        /// updates.
        /// </summary>
        public class PrintFileJob
        {
            public string filename;
            public int id;
        }
        public class PrintFileStatus : PrintFileJob
        {
            public string status;
        }
        #endregion
        /// <summary>
        /// Doubles each single quote so the value stays inside the hand-built quoted LIKE literal.
        /// </summary>
        private static string SqlLikeValue(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }
        public static List<PrintFileJob> UserModelPrintFiles(string UserName, string Device_Name)
        {
            List<PrintFileJob> aPrintedFiles = new List<PrintFileJob>();
            using (PsvDatabase pdb = EditionOption.NewPsvDatabase())
            {
                // Returns rows with a null Status for this exact user whose Device_Name contains
                // Device_Name anywhere, so "B710" matches "OKI B710(PS)". The LIKE part is
                // appended as raw SQL text rather than through Val, which is why the value goes
                // through SqlLikeValue first.
                pdb
                    .DotSql.Select.
                        Fld("FileName").CM.Fld("Id").
                        From.Tbl(PrintFilesTable.name).
                        Where.LP.Fld("Status").Is.Null.RP.And.Fld("UserName").EQ.Val(UserName).
                        And.Fld("Device_Name").AddSql(" LIKE '%" + SqlLikeValue(Device_Name) + "%' ").GetReader();
                while (pdb.Read())
                    aPrintedFiles.Add(new PrintFileJob() { filename = pdb.ReadStrE("FileName"), id = pdb.ReadInt0("Id") });
            }
            return aPrintedFiles;
        }
        public static List<PrintFileStatus> GetUnprintedFiles(int receivedAgeInMinutes)
        {
            List<PrintFileStatus> aPrintedFiles = new List<PrintFileStatus>();
            // The cutoff is the local time minus the age, written to the minute as yyyy-MM-dd
            // HH:mm. For example, 30 minutes at 14:45 gives a cutoff of 14:15. Rows received
            // before it whose Status is null or canceled are returned.
            DateTime dt = DateTime.Now;
            DateTime dtPrint = dt.AddMinutes(-receivedAgeInMinutes);
            string sDBDateTime = String.Format("{0:D4}-{1:D2}-{2:D2} {3:D2}:{4:D2}", dtPrint.Year, dtPrint.Month, dtPrint.Day, dtPrint.Hour, dtPrint.Minute);
            using (PsvDatabase pdb = EditionOption.NewPsvDatabase())
            {
                pdb.DotSql.
                    Select.Fld("FileName").CM.Fld("Id").CM.Fld("Status").
                    From.Tbl(PrintFilesTable.name).
                    Where.LP.Fld("Status").Is.Null.Or.Fld("Status").EQ.
                    Val(status_canceled).RP.
                    And.Fld("Received").LT.Val(sDBDateTime).GetReader();
                while (pdb.Read())
                    aPrintedFiles.Add(new PrintFileStatus() 
                    { 
                        filename = pdb.ReadStrE("FileName"), 
                        id = pdb.ReadInt0("Id"),
                        status = pdb.ReadStrE("Status"),
                    });
            }
            return aPrintedFiles;
        }

        public static void ChangeJobStatusAndUpdateP_ID(int id, string status, string Address)
        {
            TraceUtil.LogMessage("Changing status of PrintFile: " + id + " to: " + status);
            using (PsvDatabase pdb = EditionOption.NewPsvDatabase())
            {
                // The printer lookup and the update share this one connection. Status is always
                // set, and P_ID only when the address matches a Printer row.
                int P_ID = GetP_IDFromAddress(pdb, Address);
                DotSqlBuilder update = pdb.DotSql.
                    Update.Tbl(PrintFilesTable.name).
                    Set.Fld("Status").EQ.Val(status);
                if (P_ID != 0)
                    update = update.CM.Fld("P_ID").EQ.Val(P_ID);
                update.
                    Where.Fld("Id").EQ.Val(id).Exec();
            }
        }
        private static int GetP_IDFromAddress(PsvDatabase pdb, string Address)
        {
            if (string.IsNullOrEmpty(Address))
                return 0;
            try
            {
                pdb.DotSql.Select.Fld("P_ID").From.Tbl("Printer").Where.Fld("Address").EQ.Val(Address).GetReader();
                if (pdb.Read())
                    return pdb.ReadInt0("P_ID");
            }
            catch (Exception exc)
            {
                TraceUtil.LogError(exc);
            }
            return 0;
        }
        public static void JobPrinted(PrintQueue.PrintJob pj)
        {
            // The job's target address is used to look up P_ID.
            ChangeJobStatusAndUpdateP_ID(pj.id, status_printed, pj.address);
        }
        public static void UpdateJobStatus(int id, string status, string printedToAddress)
        {
            // Unlike ChangeJobStatusAndUpdateP_ID, this also stamps PrintedToAddress and Printed
            // with the current local time and leaves P_ID alone. FindLastPrintedToAddress later
            // orders rows by this Printed time.
            using (PsvDatabase pdb = EditionOption.NewPsvDatabase())
            {
                DotSqlBuilder update = pdb.DotSql.
                    Update.Tbl(PrintFilesTable.name).
                    Set.Fld("Status").EQ.Val(status).CM.
                    Fld("PrintedToAddress").EQ.Val(printedToAddress).CM.
                    Fld("Printed").EQ.Val(DateTime.Now).
                    Where.Fld("Id").EQ.Val(id);
                update.Exec();
            }
        }
        public static void UpdateJobFilename(int id, string filename)
        {
            using (PsvDatabase pdb = EditionOption.NewPsvDatabase())
            {
                DotSqlBuilder update = pdb.DotSql.
                    Update.Tbl(PrintFilesTable.name).
                    Set.Fld("FileName").EQ.Val(filename).
                    Where.Fld("Id").EQ.Val(id);
                update.Exec();
            }
        }

        public static void CancelPrintFile(int id)
        {
            TraceUtil.LogMessage("Canceling print file: " + id);
            // An empty address means P_ID is not looked up or changed.
            ChangeJobStatusAndUpdateP_ID(id, status_canceled, string.Empty);
        }
        /// <summary>
        /// Cancels the user's waiting jobs for the model and returns how many.
        /// </summary>
        public static int CancelPrintJobs(string UserName, string Device_Name)
        {
            // Each waiting job is updated separately, each with its own connection. The count
            // returned is the number of jobs found.
            List<PrintFileJob> jobs = UserModelPrintFiles(UserName, Device_Name);
            foreach (PrintFileJob job in jobs)
                CancelPrintFile(job.id);
            return jobs.Count;
        }
        public static void PrintFileNotFound(int id)
        {
            TraceUtil.LogMessage("Print file not found: " + id);
            ChangeJobStatusAndUpdateP_ID(id, status_fileNotFound, string.Empty);
        }

        public static void DeleteUnprintedFile(PrintFileStatus pj)
        {
            string status;
            // Maps the status read by GetUnprintedFiles to the status recorded at deletion: null
            // or empty becomes deleted_never_printed, canceled becomes canceled-, and any other
            // value is written back unchanged.
            if (string.IsNullOrEmpty(pj.status))
                status = status_deletedNeverPrinted;
            else if (pj.status == status_canceled) 
                status = status_canceledDeleted;
            else
                status = pj.status;
            ChangeJobStatusAndUpdateP_ID(pj.id, status, string.Empty);
        }
        /// <summary>
        /// Cached after the first database query and then incremented in memory; calls are
        /// serialised, so concurrent callers get distinct ids.
        /// </summary>
        static volatile int _nextId;
        /// <summary>
        /// The Synchronized attribute locks for the whole call, so the zero check, the database
        /// read and the increment act as one step. If the database returns 120, calls yield 120,
        /// 121, 122 and so on with no further queries.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static int GetNextId()
        {
            if (_nextId == 0)
            {
                // need to query the database
                using (PsvDatabase pdb = EditionOption.NewPsvDatabase())
                {
                    _nextId = pdb.GetNextID(PrintFilesTable.name, "Id");
                }
            }
            else
                _nextId++;
            return _nextId;
        }
        public static string FindLastPrintedToAddress(string userName, string deviceModel)
        {
            // Returns null without querying when either argument is null or empty. Otherwise it
            // returns the PrintedToAddress of this user's most recently printed job whose
            // Device_Name contains deviceModel, or null if there is none.
            if (string.IsNullOrEmpty(userName) || string.IsNullOrEmpty(deviceModel))
                return null;
            using (PsvDatabase pdb = EditionOption.NewPsvDatabase())
            {
                pdb.DotSql.Select.Fld("PrintedToAddress").From.Tbl(_PrintFilesTable.name).
                    Where.Fld("UserName").EQ.Val(userName).
                    And.Fld("Device_Name").AddSql(" LIKE '%" + SqlLikeValue(deviceModel) + "%' ").
                    And.Fld("Status").EQ.Val(status_printed).
                    OrderBy.Fld("Printed").Desc.GetReader();
                return pdb.Read() ? pdb.ReadStrN("PrintedToAddress") : null;
            }
        }

        public static string GetPrintFilesXml()
        {
            using (PsvDatabase pdb = EditionOption.NewPsvDatabase())
            {
                // get only values from last day
                DateTime yesterday = DateTime.Now.Subtract(TimeSpan.FromDays(1));
                // Selects all columns for rows received in the last 24 hours, newest first, and
                // writes one PrintFile element per row with one attribute per column. A database
                // null comes back as DBNull, not null, so ToString writes it as an empty
                // attribute.
                DbDataReader reader = pdb.DotSql.Select.All.
                    From.Tbl(PrintFilesTable.name).
                    Where.Fld("Received").GE.Val(yesterday).OrderBy.Fld("Received").Desc.GetReader();
                XmlDocument xd = XmlUtil.NewXmlDocument("data");
                while (pdb.Read())
                {
                    XmlElement xePrintFile = XmlUtil.AddElement(xd, "PrintFile");
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        object value = reader.GetValue(i);
                        if (value != null)
                            xePrintFile.SetAttribute(reader.GetName(i), value.ToString());
                    }
                }
                return xd.OuterXml;
            }
        }
    }
}
