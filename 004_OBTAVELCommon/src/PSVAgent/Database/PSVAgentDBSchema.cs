/*
 * Describes the agent database as a DbSchema made of tables defined here in code and tables added
 * by other classes, all held in dTables keyed by table name. PSVAgentDB loads it to synchronize
 * the agent database, and AgentDataExport loads it to list the fields it writes.
 */
using System;

using PSVCore;
using PSVCore.Printing;
using OBTAVEL.Common.Network;
using OBTAVEL.Common.Accounting;

namespace OBTAVEL.Common.PSVAgent.Database
{
    /// <summary>
    /// Database Tables and Field Mappings for Class Objects
    /// </summary>
    public class PSVAgentDBSchema
    {
		public static DbSchema LoadSchemaCSharp(PSVCore.PSVDBType dbType)
		{
			DbSchema schema = new DbSchema();
			DbTable table = null;

			table = new DbTable("Config");

			table.AddField("Key", DType.Int, 4, false);
			table.AddField("Desc", DType.String, 50, true);
			table.AddField("Value", DType.Memo, 536870910, true);
			table.AddField("Class", DType.String, 20, true);
			// Unique primary-key index on Key, so each Config key holds one row.
			table.AddIndex("PrimaryKey", true, true, DbSchema.CSV2List("Key"));

            // Tables are registered by name, so a later table with the same name replaces this
            // one.
            schema.dTables[table.name] = table;

			table = PSVCore.PjlJobLogBase.GetSchemaTable();
			schema.dTables[table.name] = table;

			table = new DbTable("Printer");

			table.AddField("P_ID", DType.Int, 4, false);
			table.AddField("Address", DType.String, 255, true);
			table.AddField("Model", DType.String, 255, true);
			table.AddField("MACaddress", DType.String, 255, true);
			table.AddField("SerialNumber", DType.String, 30, true);
			table.AddField("Status", DType.Int, 4, true);

			table.AddIndex("PrimaryKey", true, true, DbSchema.CSV2List("P_ID"));

			schema.dTables[table.name] = table;

			// PSV Directory User table
			PrinterDirUser.Add2OBTAVELAgentDbSchema(schema);

			table = DirUser.GetDbTableForPSVAgent();

			schema.dTables[table.name] = table;

            // cardreader config schema
            CardReaderConfig.Add2Schema(schema);

            table = new PSVCore.DbTable("VarVal");
			table.AddField("P_ID", PSVCore.DType.Int, 4, false);
			table.AddField("Key", PSVCore.DType.Int, 4, false);
			// The size of the Value column depends on dbType through MaxStringSize; this is the
			// only use of dbType here.
			table.AddField("Value", PSVCore.DType.String, PSVCore.ObtavelDatabase.MaxStringSize(dbType), true);
			table.AddField("DT", PSVCore.DType.DateTime, 8, true);
			// Unique index on P_ID and Key, allowing one value per printer and key.
			table.AddIndex("P_ID_Key", true, true, DbSchema.CSV2List("P_ID,Key"));

			schema.dTables[table.name] = table;

			PrintFilesDb.Add2Schema(schema);
			return schema;
		}

    }
}
