/*
 * Merges a SecurePrint XML element into the agent database and keeps the agent's schema current.
 * AgentDataImport walks each child element. It treats the element name as the table and the
 * element's attributes as column values, and uses a per-table TableId key description to decide
 * between insert and update. The TableId descriptors are static fields that InitializeForImport
 * creates lazily; ImportXmlDataToDB calls it before its loop. AgentDB copies an empty Access file
 * when one is needed, then synchronizes the schema built in code into the configured database.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using PSVCore.PJLJobLog;
using System.DirectoryServices;


namespace PSVCore.PSVAgent
{
    public class AgentDataImport
    {
        /// <summary>
        /// Describes how a table's rows are identified: the table name and the key columns whose
        /// values together pick one row.
        /// </summary>
        class TableId
        {
            public string TableName;
            public string[] IdColumns;

            /// <summary>
            /// Returns false at once if any key column is missing from dValue, so a partial key
            /// never reaches the query. Otherwise it selects the first key column from the table,
            /// with one equality condition per key column, and reports whether a row comes back.
            /// For VarVal, both P_ID and Key must be present and both must match.
            /// </summary>
            public bool IsIdPresentInDB(PsvDatabase pdb, Dictionary<string, string> dValue)
            {
                foreach (var sIdColumn in this.IdColumns)
                {
                    if (!dValue.ContainsKey(sIdColumn))
                    {
                        return false;
                    }
                }
                
                var q = pdb.DotSql.Select.Fld(this.IdColumns[0]).From.Tbl(this.TableName);
                foreach (var sIdColumn in this.IdColumns)
                {
                    q = q.Util.AndWhere().Fld(sIdColumn).EQ.Val(dValue[sIdColumn]);
                }

                q.GetReader();
                if (pdb.Read())
                {
                    return true;
                }
                return false;
            }
        }

        static TableId tdPrinter;
        static TableId tdDirUser;
        static TableId tdPrinterDirUser;
        static TableId tdVarVal;

        /// <summary>
        /// Builds each descriptor once. Later calls find the fields non-null and leave them as they
        /// are.
        /// </summary>
        static void InitializeForImport()
        {
            if (tdPrinter == null)
            {
                tdPrinter = new TableId() { TableName = "Printer", IdColumns = new string[] { "P_ID" } };
            }
            if (tdDirUser == null)
            {
                tdDirUser = new TableId() { TableName = "DirUser", IdColumns = new string[] { "ID" } };
            }
            if (tdPrinterDirUser == null)
            {
                tdPrinterDirUser = new TableId() { TableName = "PrinterDirUser", IdColumns = new string[] { "IID" } };
            }
            if (tdVarVal == null)
            {
                tdVarVal = new TableId() { TableName = "VarVal", IdColumns = new string[] { "P_ID", "Key" } };
            }
        }

        /// <summary>
        /// A null element is ignored. Each child element is handled on its own, and names other
        /// than Printer, DirUser, PrinterDirUser and VarVal are skipped. An exception from one
        /// child is logged and the remaining children are still imported.
        /// </summary>
        public static void ImportXmlDataToDB(PsvDatabase pdb, XmlNode xdSecurePrint)
        {
            if (xdSecurePrint == null)
            {
                return;
            }

            InitializeForImport();

            foreach (XmlNode xn in xdSecurePrint.ChildNodes)
            {
                try
                {
                    var sTableName = xn.Name;

                    var dValue = new Dictionary<string, string>();
                    // Each attribute becomes a column name with its text value. Attribute names
                    // are passed straight through, so they must match the target table's column
                    // names.
                    foreach (XmlAttribute xa in xn.Attributes)
                    {
                        dValue[xa.Name] = xa.Value;
                    }
                    bool bInsert = true;
                    TableId td = null;
                    if (sTableName == "Printer")
                    {
                        td = tdPrinter;
                    }
                    else if (sTableName == "DirUser")
                    {
                        td = tdDirUser;
                    }
                    else if (sTableName == "PrinterDirUser")
                    {
                        td = tdPrinterDirUser;
                    }
                    else if (sTableName == "VarVal")
                    {
                        td = tdVarVal;
                    }
                    if (td == null)
                    {
                        continue;
                    }
                    // A row whose key attributes are incomplete, or not found in the table, is
                    // inserted. A row whose key matches an existing row is updated.
                    bInsert = !td.IsIdPresentInDB(pdb, dValue);

                    // Flattens the attributes into alternating name and value entries. For
                    // example, attributes P_ID=3 and Model=X give P_ID, 3, Model, X; this is the
                    // form passed to both Insert and Update.
                    var lstColumns = new List<string>();
                    foreach (var kv in dValue)
                    {
                        lstColumns.Add(kv.Key);
                        lstColumns.Add(kv.Value);
                    }
                    if (bInsert)
                    {
                        pdb.Insert(sTableName, lstColumns.ToArray()).Exec();
                    }
                    else
                    {
                        // The update sets every attribute column, key columns included, and is
                        // limited by the same key equality conditions used in the existence check.
                        var q = pdb.Update(sTableName, lstColumns.ToArray());
                        foreach (var sIdColumn in td.IdColumns)
                        {
                            q = q.Util.AndWhere().Fld(sIdColumn).EQ.Val(dValue[sIdColumn]);
                        }
                        q.Exec();
                    }
                }
                catch (Exception ex1)
                {
                    TraceUtil.LogError(ex1);
                }
            }
        }
    }


    public class AgentDB : PsvCoreBase
    {
        /// <summary>
        /// For an Access database copies the empty template only when the file is missing, then
        /// always brings the schema up to date.
        /// </summary>
        public static void CreateOrUpdateDb()
        {
            if (PsvDatabase.GetDbType(PSVAgentEditionOption.DbConnectionString) == PSVDBType.MsAccess && !System.IO.File.Exists(PSVAgentEditionOption.DBFile))
            {
                System.IO.File.Copy(PSVAgentConfig.Local.InstallLocation + "\\data\\PSVA_empty.mdb", PSVAgentEditionOption.DBFile);
            }

            UpdateSchema();
        }

        /// <summary>
        /// Registers LoadSchema as the source of the code-defined schema. It then synchronizes that
        /// schema, with no source connection, into the database named by the agent connection
        /// string.
        /// </summary>
        private static void UpdateSchema()
        {
            var ud = new DbSchemaUpdator();
            ud.LoadSchemaCSharpCallback += LoadSchema;
            ud.SynchronizeSchemas(PSVDBType.CSharp, null, PsvDatabase.GetDbType(PSVAgentEditionOption.DbConnectionString),
                PSVAgentEditionOption.DbConnectionString);
        }

        /// <summary>
        /// Returns the same two table definitions, print files and directory users, whatever
        /// database type is requested.
        /// </summary>
        private static DbSchema LoadSchema(PSVDBType dbType)
        {
            var s = new DbSchema();
            {
                s.AddTable(PSVCore.Printing.PrintFilesDb.PrintFilesTable);
                s.AddTable(PSVCore.Printing.DirUserInfo.Db.Schema.Table);
            }
            return s;
        }
    }

    public class PSVAgentDDK
    {
        public const int LastDataSent = 7001;
        public const int SupportedModels = 4781;
        public const int ArchiveFolder = 4782;
        public const int Last_Archive = 4783;
        public const int Last_Getting_Data = 4785;
        public const int LocalDeviceLogsFilesLocation = 4786;
    }
}
