/*
 * Builds the database schema as a DbSchema: a set of DbTable definitions keyed by table name, each
 * listing its fields with a DType and a size and its indexes with their column lists. Many tables
 * are declared inline, while others are contributed by their own classes through GetTable,
 * GetSchema or Add2Schema calls. Several parts depend on configuration read at call time:
 * DPrintLogEnabled, UsingTdata, the PsvVersion thresholds, IncludedForPSVAgent31 and UsingVLI. The
 * same dbType can therefore yield different schemas under different settings. Within this method
 * dbType sets the width of the VarLog and VarVal Value columns and is handed on to several
 * Add2Schema calls.
 */
using System;
using PSVCore;

namespace OBTAVEL.Common
{
    /// <summary>
    /// Static holder of the schema definition with no state of its own; LoadSchemaCSharp creates a
    /// new DbSchema on every call.
    /// </summary>
    public class Psv4Schema
    {
        /// <summary>
        /// Length given to every memoType field declared in this class.
        /// </summary>
        public const int AccessMemoSize = 536870910; //DB_MEMO_LEN

        #region "CSharp Code"
        /// <summary>
        /// The variable t is reassigned for each inline table, and each block ends by storing t in
        /// s.dTables under its name. A table that is not stored before t is reassigned is left out
        /// of the schema. The braces after each new DbTable only group that table's statements.
        /// </summary>
        public static DbSchema LoadSchemaCSharp(PSVDBType dbType)
        {
            DbSchema s = new DbSchema();

            // ActionLog comes from its own class; ActionType, declared next, is inline.
            s.AddTable(OBTAVEL.Common.Database.ActionLog.GetTable());

            DbTable t = new DbTable("ActionType");
            {
                // Each AddField call gives the column name, its DType, a size and a flag. Each
                // AddIndex call gives the index name, two flags and a column list built from a
                // comma-separated string such as "ParentE_ID,E_ID".
                t.AddField("ID", DType.intType, 4, false);
                t.AddField("Name", DType.strType, 50, true);
                t.AddField("Key", DType.strType, 50, true);
                t.AddIndex("PrimaryKey", true, true, DbSchema.CSV2List("ID"));
                // Like the other secondary indexes in this method, the Key index passes false for
                // both flags, while every index named PrimaryKey passes true for both.
                t.AddIndex("Key", false, false, DbSchema.CSV2List("Key"));
                s.dTables[t.name] = t;
            }

            // The alert tables are defined by their own classes and added through their GetSchema
            // methods.
            s.AddTable(OBTAVEL.Common.Database.Tables.Alert.GetSchema());
            s.AddTable(AlertEventLog.GetSchema());

            s.AddTable(OBTAVEL.Common.Alerts.AlertEmailLog.GetSchema());

            // DPrintFile and DPrintLog are in the schema only if DPrintLogEnabled is set when the
            // schema is loaded. DPrintFile declares no index.
            if (PsvConfig.DPrintLogEnabled)
            {
                t = new DbTable("DPrintFile");
                {
                    t.AddField("ID", DType.intType, 4, false);
                    t.AddField("Name", DType.strType, 200, false);
                    t.AddField("Uploaded", DType.dtType, 8, true);
                    t.AddField("User", DType.intType, 4, false);
                    t.AddField("Size", DType.realType, 8, true);
                    t.AddField("Status", DType.intType, 4, true);

                    s.dTables[t.name] = t;
                }

                t = new DbTable("DPrintLog");
                {
                    // DPrintLog has no index named PrimaryKey: ID gets only the plain Identifier
                    // index, and the Sending index covers P_ID followed by SendStarted.
                    t.AddField("ID", DType.intType, 4, true);
                    t.AddField("P_ID", DType.intType, 4, false);
                    t.AddField("FileID", DType.intType, 4, false);
                    t.AddField("SendStarted", DType.dtType, 8, true);
                    t.AddField("Sent", DType.dtType, 8, true);
                    t.AddField("Status", DType.intType, 4, true);
                    t.AddField("Message", DType.strType, 255, true);
                    t.AddField("Protocol", DType.strType, 20, true);
                    t.AddField("BytesSent", DType.realType, 8, true);

                    t.AddIndex("Sending", false, false, DbSchema.CSV2List("P_ID,SendStarted"));
                    t.AddIndex("Identifier", false, false, DbSchema.CSV2List("ID"));
                    s.dTables[t.name] = t;
                }
            }

            // Config is keyed by the integer Key and keeps its Value in a memo column sized by
            // AccessMemoSize.
            t = new DbTable("Config");
            {
                t.AddField("Key", DType.intType, 4, false);
                t.AddField("Desc", DType.strType, 50, true);
                t.AddField("Value", DType.memoType, AccessMemoSize, true);
                t.AddField("Class", DType.strType, 20, true);

                t.AddIndex("PrimaryKey", true, true, DbSchema.CSV2List("Key"));
                s.dTables[t.name] = t;
            }

            // Event is keyed by E_ID. EventGroup, below, is keyed by the ParentE_ID,E_ID pair, and
            // each column of that pair also has its own index.
            t = new DbTable("Event");
            {
                t.AddField("E_ID", DType.intType, 4, false);
                t.AddField("Type", DType.intType, 4, true);
                t.AddField("Name", DType.strType, 255, true);
                t.AddField("Condition", DType.intType, 4, true);
                t.AddField("Key", DType.intType, 4, true);
                t.AddField("Value", DType.memoType, AccessMemoSize, true);
                t.AddField("Severity", DType.intType, 4, true);
                t.AddField("Status", DType.strType, 255, true);

                t.AddIndex("PrimaryKey", true, true, DbSchema.CSV2List("E_ID"));
                t.AddIndex("Key", false, false, DbSchema.CSV2List("Key"));
                s.dTables[t.name] = t;
            }

            t = new DbTable("EventGroup");
            {
                t.AddField("ParentE_ID", DType.intType, 4, false);
                t.AddField("E_ID", DType.intType, 4, false);

                t.AddIndex("PrimaryKey", true, true, DbSchema.CSV2List("ParentE_ID,E_ID"));
                t.AddIndex("E_ID", false, false, DbSchema.CSV2List("E_ID"));
                t.AddIndex("Parent_ID", false, false, DbSchema.CSV2List("ParentE_ID"));
                s.dTables[t.name] = t;
            }

            // EventLog, LoginLog and Maint declare only secondary indexes and no PrimaryKey index.
            t = new DbTable("EventLog");
            {
                t.AddField("DateTime", DType.dtType, 8, true);
                t.AddField("E_ID", DType.intType, 4, true);
                t.AddField("P_ID", DType.intType, 4, true);
                t.AddField("U_ID", DType.intType, 4, true);
                t.AddField("Key", DType.intType, 4, true);
                t.AddField("Value", DType.strType, 50, true);
                t.AddField("PageCount", DType.intType, 4, true);

                t.AddIndex("E_ID", false, false, DbSchema.CSV2List("E_ID"));
                t.AddIndex("Key", false, false, DbSchema.CSV2List("Key"));
                t.AddIndex("P_ID", false, false, DbSchema.CSV2List("P_ID"));
                t.AddIndex("U_ID", false, false, DbSchema.CSV2List("U_ID"));
                s.dTables[t.name] = t;
            }

            t = new DbTable("LoginLog");
            {
                t.AddField("U_ID", DType.intType, 4, true);
                t.AddField("DateTime", DType.dtType, 8, true);

                t.AddIndex("U_ID", false, false, DbSchema.CSV2List("U_ID"));
                s.dTables[t.name] = t;
            }

            t = new DbTable("Maint");
            {
                t.AddField("Printer", DType.intType, 4, true);
                t.AddField("User", DType.intType, 4, true);
                t.AddField("DateTime", DType.dtType, 8, true);
                t.AddField("Comment", DType.strType, 255, true);
                t.AddField("Cost", DType.realType, 8, true);
                t.AddField("Supplies", DType.intType, 4, true);

                t.AddIndex("DateTime", false, false, DbSchema.CSV2List("DateTime"));
                t.AddIndex("Printer", false, false, DbSchema.CSV2List("Printer"));
                t.AddIndex("User", false, false, DbSchema.CSV2List("User"));
                s.dTables[t.name] = t;
            }

            // OMDLog declares no index, and every column except DateTime is a memo.
            t = new DbTable("OMDLog");
            {
                t.AddField("DateTime", DType.dtType, 8, true);
                t.AddField("Type", DType.memoType, AccessMemoSize, true);
                t.AddField("Status", DType.memoType, AccessMemoSize, true);
                t.AddField("Message", DType.memoType, AccessMemoSize, true);
                t.AddField("Response", DType.memoType, AccessMemoSize, true);

                s.dTables[t.name] = t;
            }

            // Printer is keyed by P_ID. Its index names do not always match their columns: R_ID
            // covers RP_ID and RL_ID covers RS_ID.
            t = new DbTable("Printer");
            {
                t.AddField("P_ID", DType.intType, 4, false);
                t.AddField("Type", DType.intType, 4, true);
                t.AddField("Name", DType.strType, 255, true);
                t.AddField("Address", DType.strType, 255, true);
                t.AddField("MACaddress", DType.strType, 255, true);
                t.AddField("Model", DType.strType, 255, true);
                t.AddField("Location", DType.strType, 255, true);
                t.AddField("WinName", DType.strType, 255, true);
                t.AddField("Active", DType.logType, 2, true);
                t.AddField("MapFile", DType.strType, 255, true);
                t.AddField("IPaddres", DType.strType, 255, true);
                t.AddField("IPXaddress", DType.strType, 255, true);
                t.AddField("Protocol", DType.strType, 3, true);
                t.AddField("RS_ID", DType.intType, 4, true);
                t.AddField("RP_ID", DType.intType, 4, true);
                t.AddField("LastUpdate", DType.dtType, 8, true);
                t.AddField("community", DType.strType, 255, true);
                t.AddField("Status", DType.intType, 4, true);
                t.AddField("SubnetID", DType.intType, 4, true);
                t.AddField("ADMIN", DType.intType, 4, true);
                t.AddField("GUID", DType.strType, 255, true);
                t.AddField("Contact", DType.strType, 255, true);
                t.AddField("Pwd", DType.strType, 255, true);
                t.AddField("SerialNumber", DType.strType, 30, true);
                t.AddField("PasswordStatus", DType.intType, 4, true);

                t.AddIndex("PrimaryKey", true, true, DbSchema.CSV2List("P_ID"));
                t.AddIndex("R_ID", false, false, DbSchema.CSV2List("RP_ID"));
                t.AddIndex("RL_ID", false, false, DbSchema.CSV2List("RS_ID"));
                t.AddIndex("SubnetID", false, false, DbSchema.CSV2List("SubnetID"));
                s.dTables[t.name] = t;
            }

            // PrinterGroup is keyed by the ParentP_ID,P_ID pair and stores X and Y per pair; each
            // column of the pair is also indexed alone.
            t = new DbTable("PrinterGroup");
            {
                t.AddField("ParentP_ID", DType.intType, 4, false);
                t.AddField("P_ID", DType.intType, 4, false);
                t.AddField("X", DType.intType, 4, true);
                t.AddField("Y", DType.intType, 4, true);
                t.AddField("LastUpdate", DType.dtType, 8, true);
                t.AddField("Status", DType.intType, 4, true);

                t.AddIndex("PrimaryKey", true, true, DbSchema.CSV2List("ParentP_ID,P_ID"));
                t.AddIndex("P_ID", false, false, DbSchema.CSV2List("P_ID"));
                t.AddIndex("ParentP_ID", false, false, DbSchema.CSV2List("ParentP_ID"));
                s.dTables[t.name] = t;
            }

            // PSVSystem holds name/value pairs keyed by Name. DD2DB.Synchronize keeps its
            // DDVersion row here, and Value is a 255-character string column.
            t = new DbTable("PSVSystem");
            {
                t.AddField("Name", DType.strType, 50, false);
                t.AddField("Value", DType.strType, 255, true);

                t.AddIndex("PrimaryKey", true, true, DbSchema.CSV2List("Name"));
                s.dTables[t.name] = t;
            }

            // RemoteGroup has the same shape as PrinterGroup but pairs ParentP_ID with RS_ID, the
            // key column of RemoteSite.
            t = new DbTable("RemoteGroup");
            {
                t.AddField("ParentP_ID", DType.intType, 4, false);
                t.AddField("RS_ID", DType.intType, 4, false);
                t.AddField("X", DType.intType, 4, true);
                t.AddField("Y", DType.intType, 4, true);

                t.AddIndex("PrimaryKey", true, true, DbSchema.CSV2List("ParentP_ID,RS_ID"));
                t.AddIndex("ParentP_ID", false, false, DbSchema.CSV2List("ParentP_ID"));
                t.AddIndex("RS_ID", false, false, DbSchema.CSV2List("RS_ID"));
                s.dTables[t.name] = t;
            }

            // RemoteSite is keyed by RS_ID. Description and PublicKey are memos, and its other
            // text fields are bounded strings of 50 to 255 characters.
            t = new DbTable("RemoteSite");
            {
                t.AddField("RS_ID", DType.intType, 4, false);
                t.AddField("Name", DType.strType, 50, true);
                t.AddField("Status", DType.dblType, 2, true);
                t.AddField("Firewall", DType.logType, 2, true);
                t.AddField("Role", DType.intType, 4, true);
                t.AddField("URL_Server", DType.strType, 255, true);
                t.AddField("URL_PortNumber", DType.intType, 4, true);
                t.AddField("URL_VirDir", DType.strType, 50, true);
                t.AddField("RUsername", DType.strType, 50, true);
                t.AddField("RPassword", DType.strType, 50, true);
                t.AddField("Description", DType.memoType, AccessMemoSize, true);
                t.AddField("U_ID", DType.intType, 4, true);
                t.AddField("Timezone", DType.strType, 50, true);
                t.AddField("LastComm", DType.dtType, 8, true);
                t.AddField("LastStatus", DType.intType, 4, true);
                t.AddField("PublicKey", DType.memoType, AccessMemoSize, true);
                t.AddField("Protocol", DType.strType, 50, true);
                t.AddField("Version", DType.strType, 50, true);
                t.AddField("LastTransfer", DType.dtType, 8, true);
                t.AddField("MaxVals", DType.strType, 255, true);
                t.AddField("SiteGuid", DType.strType, 100, true);

                t.AddIndex("PrimaryKey", true, true, DbSchema.CSV2List("RS_ID"));
                s.dTables[t.name] = t;
            }

            // The Schedule table is defined by its own class.
            s.AddTable(OBTAVEL.Common.Database.Schedule.GetDbTable());

            // SmartConfigLog stores P_ID as realType, unlike the intType P_ID columns of the other
            // inline tables, and it declares no index.
            t = new DbTable("SmartConfigLog");
            {
                t.AddField("DateTime", DType.dtType, 8, true);
                t.AddField("User", DType.memoType, AccessMemoSize, true);
                t.AddField("Operation", DType.memoType, AccessMemoSize, true);
                t.AddField("Status", DType.memoType, AccessMemoSize, true);
                t.AddField("P_ID", DType.realType, 8, true);
                t.AddField("IPAddress", DType.memoType, AccessMemoSize, true);
                t.AddField("MACAddress", DType.memoType, AccessMemoSize, true);

                s.dTables[t.name] = t;
            }

            // StatusCode is the table DD2DB.StatusCodes inserts into and updates. Code is its
            // primary key and holds at most 10 characters, and Key holds the data dictionary
            // element number written by that sync.
            t = new DbTable("StatusCode");
            {
                t.AddField("Code", DType.strType, 10, false);
                t.AddField("Description", DType.strType, 255, true);
                t.AddField("Severity", DType.intType, 4, true);     // Current Severity may be customized
                t.AddField("DefaultSeverity", DType.intType, 4, true);
                t.AddField("Key", DType.intType, 4, true);

                t.AddIndex("PrimaryKey", true, true, DbSchema.CSV2List("Code"));
                t.AddIndex("Key", false, false, DbSchema.CSV2List("Key"));
                s.dTables[t.name] = t;
            }

            // Subnet, and Supplies after it, are each keyed by a single integer column; Subnet
            // also has an index on P_ID.
            t = new DbTable("Subnet");
            {
                t.AddField("ID", DType.intType, 4, false);
                t.AddField("Protocol", DType.strType, 50, true);
                t.AddField("Name", DType.strType, 255, true);
                t.AddField("Address", DType.strType, 50, true);
                t.AddField("Mask", DType.strType, 50, true);
                t.AddField("Segment", DType.strType, 50, true);
                t.AddField("LastDiscovery", DType.dtType, 8, true);
                t.AddField("P_ID", DType.intType, 4, true);
                t.AddField("Address2", DType.strType, 50, true);

                t.AddIndex("PrimaryKey", true, true, DbSchema.CSV2List("ID"));
                t.AddIndex("P_ID", false, false, DbSchema.CSV2List("P_ID"));
                s.dTables[t.name] = t;
            }

            t = new DbTable("Supplies");
            {
                t.AddField("s_id", DType.intType, 4, false);
                t.AddField("name", DType.strType, 255, true);
                t.AddField("type", DType.intType, 4, true);
                t.AddField("model", DType.strType, 255, true);
                t.AddField("sku", DType.strType, 255, true);
                t.AddField("instock", DType.intType, 4, true);
                t.AddField("price", DType.realType, 8, true);
                t.AddField("lastmodified", DType.dtType, 8, true);
                t.AddField("modifiedby", DType.intType, 4, true);

                t.AddIndex("PrimaryKey", true, true, DbSchema.CSV2List("s_id"));
                s.dTables[t.name] = t;
            }

            // SuppliesStart is keyed by the P_ID,Key pair, where Key is a dblType column of size
            // 2, and each column of the pair is also indexed alone.
            t = new DbTable("SuppliesStart");
            {
                t.AddField("P_ID", DType.intType, 4, false);
                t.AddField("Key", DType.dblType, 2, false);
                t.AddField("DateTime", DType.dtType, 8, true);
                t.AddField("Value", DType.strType, 50, true);
                t.AddField("LastUpdate", DType.dtType, 8, true);

                t.AddIndex("PrimaryKey", true, true, DbSchema.CSV2List("P_ID,Key"));
                t.AddIndex("Key", false, false, DbSchema.CSV2List("Key"));
                t.AddIndex("P_ID", false, false, DbSchema.CSV2List("P_ID"));
                s.dTables[t.name] = t;
            }

            // User is keyed by U_ID; UserConfig, UserGroup, LoginLog and EventLog also carry a
            // U_ID column.
            t = new DbTable("User");
            {
                t.AddField("U_ID", DType.intType, 4, false);
                t.AddField("Type", DType.intType, 4, true);
                t.AddField("Username", DType.strType, 100, true);
                t.AddField("Name", DType.strType, 255, true);
                t.AddField("Email", DType.strType, 100, true);
                t.AddField("Tel", DType.strType, 20, true);
                t.AddField("Password", DType.strType, 100, true);
                t.AddField("Status", DType.intType, 4, true);
                t.AddField("Language", DType.intType, 4, true);
                t.AddField("Customize", DType.memoType, AccessMemoSize, true);
                t.AddField("ExtSystem", DType.intType, 4, true);
                t.AddField("ExtUsername", DType.strType, 50, true);

                t.AddIndex("PrimaryKey", true, true, DbSchema.CSV2List("U_ID"));
                s.dTables[t.name] = t;
            }

            // Name is part of UserConfig's composite PrimaryKey, so its 50-character width bounds
            // every name stored per user.
            t = new DbTable("UserConfig");
            {
                t.AddField("U_ID", DType.intType, 4, false);
                t.AddField("Name", DType.strType, 50, false); // this should be memoType but memoType can't participate in a multicolumn index
                t.AddField("Value", DType.memoType, AccessMemoSize, true);

                t.AddIndex("PrimaryKey", true, true, DbSchema.CSV2List("U_ID,Name"));
                t.AddIndex("Key", false, false, DbSchema.CSV2List("Name"));
                t.AddIndex("U_ID", false, false, DbSchema.CSV2List("U_ID"));
                s.dTables[t.name] = t;
            }

            // Index names here differ from their columns: the index named ID covers ParentU_ID,
            // and the one named Parent_ID covers U_ID.
            t = new DbTable("UserGroup");
            {
                t.AddField("ParentU_ID", DType.intType, 4, false);
                t.AddField("U_ID", DType.intType, 4, false);

                t.AddIndex("PrimaryKey", true, true, DbSchema.CSV2List("ParentU_ID,U_ID"));
                t.AddIndex("ID", false, false, DbSchema.CSV2List("ParentU_ID"));
                t.AddIndex("Parent_ID", false, false, DbSchema.CSV2List("U_ID"));
                s.dTables[t.name] = t;
            }

            // The VarKey table that DD2DB.VarKeys fills is defined by PSVVarKey and added here.
            s.AddTable(PSVVarKey.GetVarKeyTable());

            // VarLog and VarVal size their Value strings with PsvDatabase.MaxStringSize(dbType),
            // so the width depends on the database type. VarLogMemo and VarValMemo repeat these
            // tables' other columns, but with a memo Value.
            t = new DbTable("VarLog");
            {
                t.AddField("Printer", DType.intType, 4, true);
                t.AddField("Key", DType.intType, 4, true);
                t.AddField("DateTime", DType.dtType, 8, true);
                t.AddField("Value", DType.strType, PsvDatabase.MaxStringSize(dbType), true);

                // The only VarLog index covers Printer, Key and DateTime in that order.
                t.AddIndex("PrinterKeyDateTime", false, false, DbSchema.CSV2List("Printer,Key,DateTime"));
                s.dTables[t.name] = t;
            }

            t = new DbTable("VarVal");
            {
                t.AddField("P_ID", DType.intType, 4, false);
                t.AddField("Key", DType.intType, 4, false);
                t.AddField("Value", DType.strType, PsvDatabase.MaxStringSize(dbType), true);
                t.AddField("DT", DType.dtType, 8, true);

                if (PsvConfig.UsingTdata)
                {
                    t.AddField("I", DType.intType, 4, true);
                }

                // VarVal has no index named PrimaryKey; P_ID_Key over the P_ID,Key pair passes the
                // same two true flags that the PrimaryKey indexes pass.
                t.AddIndex("P_ID_Key", true, true, DbSchema.CSV2List("P_ID,Key"));
                s.dTables[t.name] = t;
            }

            t = new DbTable("VarLogMemo");
            {
                t.AddField("Printer", DType.intType, 4, true);
                t.AddField("Key", DType.intType, 4, true);
                t.AddField("DateTime", DType.dtType, 8, true);
                t.AddField("Value", DType.memoType, AccessMemoSize, true);

                // Unlike VarLog, VarLogMemo has three separate indexes, and the widest of them
                // covers only Printer and Key.
                t.AddIndex("DateTime", false, false, DbSchema.CSV2List("DateTime"));
                t.AddIndex("Printer", false, false, DbSchema.CSV2List("Printer"));
                t.AddIndex("PrinterKey", false, false, DbSchema.CSV2List("Printer,Key"));
                s.dTables[t.name] = t;
            }

            t = new DbTable("VarValMemo");
            {
                t.AddField("P_ID", DType.intType, 4, false);
                t.AddField("Key", DType.intType, 4, false);
                t.AddField("Value", DType.memoType, AccessMemoSize, true);
                t.AddField("DT", DType.dtType, 8, true);

                t.AddIndex("P_ID_Key", true, true, DbSchema.CSV2List("P_ID,Key"));
                s.dTables[t.name] = t;
            }

            // Add in things only added in 3.2 or later
            VarResponse.Add2Schema(s); // In 3.2
            PSVCore.Reporting.Scheduling.Add2Schema(s);   // the reporting tasks that the engine processes (Schedule2)

            #region " 3.7 "
            // The tables in each version block are added only when PsvConfig.PsvVersion compares
            // at or above the given threshold; with a lower setting they are left out of the
            // schema.
            if (PsvConfig.PsvVersion >= "3.7")
            {
                SiteData.Add2Schema(s); // In 3.7
                Accounting.PjlJobLog.Add2Schema(s);
                Accounting.PrinterSyncLog.Add2Schema(s, dbType);
            }
            #endregion

            #region " PSV Agent 3.1"
            // The agent tables depend on IncludedForPSVAgent31 rather than on PsvVersion.
            if (PsvConfig.IncludedForPSVAgent31)
            {
                Accounting.WinJobLog.PrintQueue.Add2Schema(s);
                Accounting.WinJobLog.AddAgentSite2Schema(s);
                Accounting.WinJobLog.Add2Schema(s, dbType);
            }
            #endregion
            #region " 3.8 "
            if (PsvConfig.PsvVersion >= "3.8")
            {
                Accounting.PrinterDirUser.Add2Schema(s);                
                Accounting.DirUserUsage.Add2Schema(s, dbType);
                
                PView.Add2Schema(s, dbType);

                OBTAVEL.Common.Data.UsageLog.Database.AddTable(s);
            }
            #endregion
            // These four Add2Schema calls run in every configuration, after all the conditional
            // groups above.
            Accounting.DevJobLog.Add2Schema(s, dbType);
            Accounting.TopAccess.TopAccessJobLogCSV.Add2Schema(s, dbType);
            Accounting.JobLogUser.Add2Schema(s, dbType);
            Scanning.ScanProfile.Add2Schema(s, dbType);   // ScanProfiles.aspx's table

            #region " VLI "
            // The Vdb tables are added last, and only when UsingVLI is set.
            if (PsvConfig.UsingVLI)
            {
                OBTAVEL.Common.Database.Vdb.Add2Schema(s, dbType);
            }
            #endregion
            return s;
        }
        #endregion

    }
}
