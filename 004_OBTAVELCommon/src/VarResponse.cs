/*
 * Defines the VarResponse table and inserts rows into it. Add2Schema adds the table with its four
 * integer and date fields to a schema, and SaveVarResponse writes one row of those fields through
 * the fluent SQL builder.
 */
using System;

using PSVCore;

namespace OBTAVEL.Common
{
    class VarResponse
    {
    	public static void Add2Schema(DbSchema dbs)
		{
        	DbTable dbt = new DbTable("VarResponse");
			dbt.AddField("P_ID", DType.Int, 4, true);
			dbt.AddField("Key", DType.Int, 4, true);
			dbt.AddField("DateTime", DType.DateTime, 8, true);
			dbt.AddField("Status", DType.Int, 4, true);

			// The table is keyed by its name, so a second call replaces the earlier definition.
			dbs.dTables[dbt.name] = dbt;
		}
        
        public static int SaveVarResponse(ObtavelDatabase pdb, int iP_ID, int iKey, int iStatus, DateTime dt)
        {
        	try
        	{
        		return pdb.DotSql.Insert.Tbl("VarResponse").LP.
        			Fld("P_ID").CM.
        			Fld("Key").CM.
        			Fld("DateTime").CM.
        			Fld("Status").RP.Values.
        			LP.Val(iP_ID).CM.
        			Val(iKey).CM.
        			Val(dt).CM.
        			Val(iStatus).RP.Exec();
        	}
        	catch (Exception e)
        	{
        		// Any failure is logged and reported as 0 instead of being thrown.
        		TraceUtil.LogError(e);
        		return 0;
        	}
        }
    }
}
