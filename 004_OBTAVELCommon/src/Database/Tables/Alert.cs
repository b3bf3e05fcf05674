/*
 * Builds the Alert table definition and marks alerts as deleted. GetSchema lists the columns and
 * indexes, and DeleteAlert flags a row by setting its State column instead of removing it.
 */
namespace OBTAVEL.Common.Database.Tables
{
	using PSVCore; 

	public class Alert
	{
		public static DbTable GetSchema()
		{
			// get the query, datadictionary info from template
			DbTable schema = new DbTable("Alert"); 
			// A_ID is the only field added with false as the last flag, and it backs the unique
			// PrimaryKey index.
			schema.AddField("A_ID", DType.int_type, 4, false); 
			schema.AddField("U_ID", DType.int_type, 4, true); 
			schema.AddField("E_ID", DType.int_type, 4, true); 
			schema.AddField("P_ID", DType.int_type, 4, true); 
			schema.AddField("RS_ID", DType.int_type, 4, true);
			schema.AddField("Interval", DType.int_type, 4, true); 
			schema.AddField("FromTime", DType.string_type, 50, true); 
			schema.AddField("ToTime", DType.string_type, 50, true); 
			schema.AddField("LastProcessing", DType.date_time_type, 8, true); 
			schema.AddField("ProcessingStatus", DType.system_type, 2, true);
			schema.AddField("Format", DType.int_type, 4, true); 
			schema.AddField("AlertType", DType.int_type, 4, true); 
			schema.AddField("BasedOn", DType.int_type, 4, true); 
			schema.AddField("Location", DType.string_type, 255, true); 
			schema.AddField("Properties", DType.string_type, 255, true); 
			schema.AddField("Keys", DType.string_type, 255, true); 
			schema.AddField("Value", DType.string_type, 255, true); 
			schema.AddField("Duplicates", DType.int_type, 4, true); 
			schema.AddField("State", DType.int_type, 4, true); 
			schema.AddField("WaitDays", DType.int_type, 4, true); 
			schema.AddField("WaitPages", DType.int_type, 4, true); 

			schema.AddIndex("PrimaryKey", true, true,	DbSchema.CSV2List("A_ID")); 
			// The index names EG_ID and PG_ID cover the columns E_ID and P_ID.
			schema.AddIndex("EG_ID", false, false,		DbSchema.CSV2List("E_ID")); 
			schema.AddIndex("PG_ID", false, false,		DbSchema.CSV2List("P_ID")); 
			schema.AddIndex("RS_ID", false, false,		DbSchema.CSV2List("RS_ID")); 
			schema.AddIndex("U_ID", false, false,		DbSchema.CSV2List("U_ID")); 
			return schema; 
		}

		/// <summary>
		/// Sets State to 1 on the row with this A_ID, so the row stays in the table, and returns
		/// whatever Exec returns.
		/// </summary>
		public static int DeleteAlert(ObtavelDatabase pdb, int iA_ID)
		{
			return pdb.DotSql.Update.Tbl("Alert").
				Set.Fld("State").EQ.Val(1).
				Where.Fld("A_ID").EQ.Val(iA_ID).
				Exec(); 
		}
	}
}
