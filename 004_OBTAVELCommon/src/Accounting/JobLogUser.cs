using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using PSVCore;
namespace OBTAVEL.Common.Accounting
{
	/// <summary>
	/// Job log user table
	/// processing
	/// </summary>
	public class JobLogUser
	{
		/// <summary>
		/// The username is not a unique key in this table; IDs are handed out by GetNextID.
		/// </summary>
		public static string TableName = "JobLogUser";
		public const string RS_ID = "RS_ID";

		public static DbField dfID 			= new DbField("ID", DType.Integer, 4, false);
		public static DbField dfUserName	= new DbField("Username", DType.String, 100, true);
		public static DbField dfRS_ID		= new DbField("RS_ID", DType.Integer, 4, true);
		public static DbField dfR_ID		= new DbField("R_ID", DType.Integer, 4, true);	///< mirrored user ID
		public static DbField dfLastUpdate	= new DbField("LastUpdate", DType.DateTime, 8, true);

		public static DbField[] dfaAllFields = { dfID, dfUserName, dfLastUpdate, dfRS_ID, dfR_ID };
		public static DbField[] dfaPKFields = { dfID };

		/// <summary>
		/// A process-wide cache with no locking, keyed by the exact username string
		/// (case-sensitive), and never cleared.
		/// </summary>
		private static Dictionary<string, int> dJobLogUser = null;

		/// <summary>
		/// @ingroup DbSchemaFunc
		/// Add this table JobLogUser to the appropriate SQL Server or
		/// Postgresql Schema appropriately. This function adds default fields/primary keys and indexes
		/// </summary>
		/// <param name="dbs">DbSchema object</param>
		/// <param name="dbtype">Database type for which schema is being built - SQL Server or Postgresql</param>
		public static void Add2Schema(DbSchema dbs, PSVDBType dbtype)
		{
			DbSchema.Add2Schema(dbs, dbtype, TableName, dfaAllFields, dfaPKFields);
		}

		/// <summary>
		/// Get the userID for the user, inserting the verion from the current
		/// DB if it doesn't exist
		/// </summary>
		/// <param name="strUserName"></param>
		/// <returns></returns>
		public static int GetUserID(string strUserName)
		{
			// create a cache of users
			if (dJobLogUser == null)
			{
				dJobLogUser = new Dictionary<string, int>();
			}
			// A null username would make ContainsKey throw ArgumentNullException.
			if (dJobLogUser.ContainsKey(strUserName))
			{
				return dJobLogUser[strUserName];
			}

			// for each unique user, exactly 1 JobLogUser entry is created which the iUserID
			// identifies
			int iUserID = GetUserIDFromDB(strUserName);
			dJobLogUser[strUserName] = iUserID;

			return iUserID;
		}

		/// <summary>
		/// Get the UserID corresponding to the username, if this user doesn't exist
		/// create a new entry, insert it and add the new ID
		/// </summary>
		/// <param name="strUserName">user whose id we are retrieving</param>
		/// <returns></returns>
		private static int GetUserIDFromDB(string strUserName)
		{
			int iUserID = 0;
			using (PsvDatabase pdb = EditionOption.NewPsvDatabase())
			{
				// Only rows with RS_ID null or 0 are matched, so mirrored rows are never reused
				// for a local user.
				pdb.DotSql.Select.Fld(dfID).From.Tbl(TableName)
					.Where.Fld(dfUserName).EQ.Val(strUserName)
						.And.LP.Fld(dfRS_ID).Is.Null.Or.Fld(dfRS_ID).EQ.Val(0).RP
						.GetReader();
				if (pdb.Read())
				{
					iUserID = pdb.ReadInt(dfID);
				}
				else
				{
					// need to insert - because the table is not and shouldn't be unique - we can
					// read the ID before writing it
					// first we get the ID
					iUserID = pdb.GetNextID(TableName, dfID.name);

					pdb.DotSql.Insert.Tbl(TableName).LP.Fld(dfID).CM.Fld(dfUserName).CM.Fld(dfLastUpdate).RP.Values.LP.
						Val(iUserID).CM.Val(strUserName).CM.Val(DateTime.Now).RP.Exec();
				}
			}
			return iUserID;
		}
	}
}
