/*
 * Keeps a database record of incoming print files and tracks each one's progress. The PrintFile
 * table definition is built once on first access and then shared by schema registration, inserts,
 * queries and updates. Add inserts a row from name/value pairs, and UserModelPrintFiles lists a
 * user's files that still have no status for a device. The status updates mark files "printed" or
 * "canceled", and can also resolve the printer's P_ID from its address. GetNextId hands out row
 * ids, reading a seed from the database once and then counting up in memory.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace PSVCore.Printing
{
    public class PrintFilesIndex : PsvCoreBase
    {
        const string _status = "_status";
        const string _printed = "printed";
        const string _canceled = "canceled";
        private static DbTable _PrintFilesTable;

        public static DbTable PrintFilesTable {
            get {
                // Built on the first read and reused afterwards, so every caller sees the same
                // field list and table name.
                if (_PrintFilesTable == null) {
                    _PrintFilesTable = new DbTable("PrintFile")
                       .AddField("Id", DType.INT, 4, false)
                       .AddField("Received", DType.DATETIME, 8, false)
                       .AddField("Status", DType.STRING, 100, true)
                       .AddField("UserName", DType.STRING, 255, false)
                       .AddField("DocumentName", DType.STRING, 255, false)
                       .AddField("FileName", DType.STRING, 255, false)
                       .AddField("SizeBytes", DType.INT, 4, false)
                       .AddField("ComputerName", DType.STRING, 255, false)
                       .AddField("Device_Name", DType.STRING, 255, false)
                       .AddField("P_ID", DType.INT, 4, true)
                       .AddField("PrintedToAddress", DType.STRING, 30, true)
                       .AddField("Printed", DType.DATETIME, 8, true)
                       .AddPK("Id")
                       .AddIndex("UserName", false);
                }
                return _PrintFilesTable;
            }
        }

        public static void Add2Schema(DbSchema dbs)
        {
            // Assigning by table name replaces any earlier entry, so registering twice leaves one
            // definition.
            dbs.dTables[PrintFilesTable.name] = PrintFilesTable;
        }

        public static void Add(Dictionary<string, object> dName2Value)
        {
            List<object> en = new List<object>();
            StringBuilder sb = new StringBuilder("PrintFile Insert\r\n");
            foreach (DbField dbField in PrintFilesTable.Fields)
            {
                // Underscored field names are looked up with spaces, so "Device_Name" is matched
                // by the key "Device Name" and "P_ID" by "P ID". Fields with no matching key are
                // left out of the insert, and keys that match no field are ignored.
                string keyName = dbField.name.Replace("_"," "); // use spaces in case they came from an http query
                if (dName2Value.ContainsKey(keyName)) {
                    object val = dName2Value[keyName];
                    // en alternates column name and value, for example ["Id", 5, "UserName",
                    // "bob"], which is the pair list Insert receives.
                    en.Add(dbField.name);
                    en.Add(val);
                    String line = dbField.name + ": " + val;
                    sb.AppendLine(line);
                }
            }
            // The log is written before the insert runs, so it appears even when the insert fails.
            TraceUtil.LogMessage(sb.ToString());

            using (PsvDatabase psvDb = EditionOption.NewPsvDatabase()) {
                psvDb.Insert(PrintFilesTable.name, en.ToArray()).Exec();
            }
        }

        public class PrintFileJob
        {
            public string filename;
            public int id;
        }
        public static List<PrintFileJob> UserModelPrintFiles(string UserName, string Device_Name)
        {
            List<PrintFileJob> ret = new List<PrintFileJob>();
            using (PsvDatabase psvDb = EditionOption.NewPsvDatabase()) {
                // A null Status marks a file that was neither printed nor canceled. Device_Name
                // matches as a substring, so "HP" matches "Office HP 400".
                psvDb.DotSql.Select
                    .Fld("FileName").CM.Fld("Id").From.Tbl(PrintFilesTable.name).Where
                        .LP.Fld("Status").Is.Null.RP
                        .And.Fld("UserName").EQ.Val(UserName)
                        .And.Fld("Device_Name").AddSql(" LIKE ").Val("%" + Device_Name + "%")
                    .GetReader();
                // Each returned row becomes one job holding its file name and id.
                while (psvDb.Read()) {
                    ret.Add(new PrintFileJob() { filename = psvDb.ReadStrE("FileName"), id = psvDb.ReadInt0("Id") });
                }
            }
            return ret;
        }

        public static void ChangeJobStatusAndUpdateP_ID(int id, string status, string Address)
        {
            TraceUtil.LogMessage("Changing status of PrintFile: " + id + " to: " + status);
            using (PsvDatabase psvDb = EditionOption.NewPsvDatabase()) {
                // A p_id of 0 means the address was empty, matched no printer, or the lookup
                // threw. In that case P_ID is left unchanged and only Status is set.
                int p_id = GetP_IDFromAddress(psvDb, Address);
                var sql = psvDb.DotSql.Update.Tbl(PrintFilesTable.name)
                 .Set.Fld("Status").EQ.Val(status);
                if (p_id != 0) {
                    sql = sql.CM.Fld("P_ID").EQ.Val(p_id);
                }
                // The Where clause is appended after the optional P_ID assignment so the statement
                // stays in Set-then-Where order.
                sql = sql.Where.Fld("Id").EQ.Val(id);
                sql.Exec();
            }
        }

        /// <summary>
        /// Returns the P_ID of the first printer row whose Address matches. Errors are logged and
        /// swallowed, and the method falls back to 0.
        /// </summary>
        static int GetP_IDFromAddress(PsvDatabase pdb, string Address)
        {
            if (string.IsNullOrEmpty(Address)) {
                return 0;
            }
            try {
                pdb.DotSql.Select.Fld("P_ID").From.Tbl("Printer").Where.Fld("Address").EQ.Val(Address).GetReader();
                if (pdb.Read()) {
                    return pdb.ReadInt0("P_ID");
                }
            } catch (Exception exx) {
                TraceUtil.LogError(exx);
            }
            return 0;
        }

        public static void JobPrinted(PrintQueue.PrintJob pj)
        {
            ChangeJobStatusAndUpdateP_ID(pj.id, _printed, pj.address);
        }

        /// <summary>
        /// Unlike ChangeJobStatusAndUpdateP_ID, this stores the address text and the local time in
        /// Printed, and never touches P_ID.
        /// </summary>
        public static void UpdateJobStatus(int id, string status, string printedToAddress)
        {
            using (PsvDatabase psvDb = EditionOption.NewPsvDatabase()) {
                var sql = psvDb.DotSql.Update.Tbl(PrintFilesTable.name)
                    .Set.Fld("Status").EQ.Val(status)
                    .CM.Fld("PrintedToAddress").EQ.Val(printedToAddress)
                    .CM.Fld("Printed").EQ.Val(DateTime.Now)
                 .Where.Fld("Id").EQ.Val(id);
                sql.Exec();
            }
        }

        public static void UpdateJobFilename(int id, string filename)
        {
            using (PsvDatabase psvDb = EditionOption.NewPsvDatabase()) {
                var sql = psvDb.DotSql.Update.Tbl(PrintFilesTable.name)
                    .Set.Fld("FileName").EQ.Val(filename)
                 .Where.Fld("Id").EQ.Val(id);
                sql.Exec();
            }
        }

        public static void CancelPrintFile(int id)
        {
            TraceUtil.LogMessage("Canceling print file: " + id);
            // The empty address makes GetP_IDFromAddress return 0 without querying, so only Status
            // changes.
            ChangeJobStatusAndUpdateP_ID(id, _canceled, string.Empty);
        }

        private static int _nextId = 0;
        private static readonly object _nextIdLock = new object();
        /// <summary>
        /// The first call seeds the counter from the database, and later calls add 1 in memory
        /// under the lock. For example, a seed of 42 yields 42, then 43, then 44. If the seed is 0,
        /// the next call queries the database again.
        /// </summary>
        public static int GetNextId()
        {
            lock (_nextIdLock) {
                if (_nextId == 0) {
                    using (PsvDatabase pdb = EditionOption.NewPsvDatabase()) {
                        _nextId = pdb.GetNextID(PrintFilesTable.name, "Id");
                    }
                } else {
                    _nextId += 1;
                }
                return _nextId;
            }
        }
    }
}
