using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using PSVCore;
namespace OBTAVEL.Common.Accounting
{
	/// <summary>
	/// Job log data processing
	/// </summary>
	public class DevJobLog
	{
		public static string TableName = "DevJobLog";

		public static DbField dfP_ID 		= new DbField("P_ID", DType.Integer, 4, false);
		public static DbField dfHash		= new DbField("Hash", DType.String, 100, false);
		public static DbField dfUserID		= new DbField("UserID", DType.Integer, 4, true);
		public static DbField dfDocument	= new DbField("JobName", DType.String, 255, true);
		public static DbField dfSheets		= new DbField("Sheets", DType.Integer, 4, true);
		public static DbField dfPages		= new DbField("Pages", DType.Integer, 4, false);
		public static DbField dfStartTime	= new DbField("StartTime", DType.DateTime, 8, true);
		public static DbField dfEndTime		= new DbField("EndTime", DType.DateTime, 8, true);
		public static DbField dfRetrievedTime= new DbField("Retrieved", DType.DateTime, 8, false);
		public static DbField dfSimplex		= new DbField("Simplex", DType.Integer, 4, true);
		public static DbField dfDuplex		= new DbField("Duplex", DType.Integer, 4, true);
		public static DbField dfColor		= new DbField("Color", DType.Integer, 4, true);
		public static DbField dfMono		= new DbField("Mono", DType.Integer, 4, true);
		public static DbField dfJALog		= new DbField("JALog", DType.Memo, 65000, false);
		public static DbField dfJobType		= new DbField("JobType", DType.String, 5, true);

		/// <summary>
		/// dfaAllFields declared before Schema, so that the PRE tSQL 
		/// upgrade can make full use of these
		/// </summary>
		public static DbField[] dfaAllFields = {dfP_ID, dfHash, dfUserID, dfDocument, dfSheets, dfPages, 
			dfSimplex, dfDuplex, dfColor, dfMono, dfStartTime, dfEndTime, dfRetrievedTime, dfJALog, dfJobType};

		/// <summary>
		/// The primary key is (P_ID, Hash), so the same log line from two printers is stored twice,
		/// but it is stored only once per printer.
		/// </summary>
		public static DbField[] dfaPKFields = { dfP_ID, dfHash };

		/// <summary>
		/// Matches the width of dfHash.
		/// </summary>
		private const int MAX_HASH_LENGTH = 100;	// @ PSV-1732
		/// <summary>
		/// Must match the width of dfJobType (5).
		/// </summary>
		public const int MAX_JOBTYPE_LENGTH = 5;	// PSV-392
		/// <summary>
		/// @ingroup DbSchemaFunc
		/// Add this table DevJobLog to the appropriate SQL Server or
		/// Postgresql Schema appropriately. This function adds default fields/primary keys and indexes
		/// </summary>
		/// <param name="dbs">DbSchema object</param>
		/// <param name="dbtype">Database type for which schema is being built - SQL Server or Postgresql</param>
		public static void Add2Schema(DbSchema dbs, PSVDBType dbtype)
		{
			DbTable dbt = DbSchema.Add2Schema(dbs, dbtype, TableName, dfaAllFields, dfaPKFields);

			dbt.AddIndex("Retrieved", false, new List<string>(new string[] { dfRetrievedTime.name }));
			// PSV-392 -> sorting jobs by hash would speed up sorting @ reports
			dbt.AddIndex("HashIndex", false, new List<string>(new string[] { dfHash.name }));
		}

		/// <summary>
		/// JobLogInsert Status
		/// </summary>
		public enum JobLogInsertStatus
		{
			Error,			///< failure to insert
			Duplicate,		///< entry already exists in DB
			Success			///< success in insert
		}
		#region Common utility functions for log parsing

		/// <summary>
		/// Each helper appends a field-name/value pair only when the offset exists and the value
		/// parses; otherwise nothing is added, so the column falls back to its database default or
		/// null.
		/// </summary>
		public class CsvUtil
		{
			/// <summary>
			/// Add the field name and the string value at the offset to the insert list
			/// </summary>
			/// <param name="iOffSet">Offset in string lstLogData to get string from</param>
			/// <param name="lstLogData">List of strings output from CSV parse</param>
			/// <param name="lInsertList">List of argument name value pairs to retur</param>
			/// <param name="df">DbField from 'lInsertList' 's .name property</param>
			/// <returns></returns>
			public static bool InsertString(int iOffSet, List<string> lstLogData, List<object> lInsertList, DbField df)
			{
				// ignore invalid offsets
				if (lstLogData.Count <= iOffSet)
				{
					return false;
				}

				lInsertList.Add(df.name);
				string strValue = lstLogData[iOffSet];		// from csv
				lInsertList.Add(strValue);
				return true;
			}

			public static bool InsertInt(int iOffset, List<string> lstLogData, List<object> lInsertList, DbField df)
			{
				// convert to integer and insert
				if (lstLogData.Count <= iOffset)
				{
					return false;
				}
				string strValue = lstLogData[iOffset];
				int iValue;
				// An empty or non-numeric value returns false, so this column is left out; for
				// Pages, which is NOT NULL, the insert then depends on the schema.
				bool bOkay = int.TryParse(strValue, out iValue);
				if (!bOkay)
				{
					return false;
				}
				lInsertList.Add(df.name);
				lInsertList.Add(iValue);

				return true;
			}

			public static bool InsertDateTime(int iOffset, List<string> lstLogData, List<object> lInsertList, DbField df)
			{
				if (lstLogData.Count <= iOffset)
				{
					return false;
				}
				string strValue = lstLogData[iOffset];
				long lSecs = 0;
				// A negative number gives a time before 2000; a very large one makes AddSeconds
				// throw ArgumentOutOfRangeException.
				bool bOkay = long.TryParse(strValue, out lSecs);
				if (!bOkay)
				{
					return false;
				}
				// Epoch is 2000-01-01 00:00, so for example 86400 becomes 2000-01-02 00:00, with
				// no time zone applied.
				DateTime dt = new DateTime(2000, 1, 1, 0, 0, 0);	// PSV-189
				dt = dt.AddSeconds(lSecs);
				lInsertList.Add(df.name);
				lInsertList.Add(dt);

				return true;
			}

		}
		#endregion

		#region Database Access functions
		/// <summary>
		/// Prepare the Log Data to be inserted into the database
		/// </summary>
		/// <param name="pdb"></param>
		/// <param name="iP_ID"></param>
		/// <param name="fields"></param>
		/// <param name="hashData"></param>
		/// <returns></returns>
		public static JobLogInsertStatus AddJobLogToDb(PsvDatabase pdb, int iP_ID, object[] fields, string hashData)
		{
			JobLogInsertStatus jobLogStatus = JobLogInsertStatus.Success;
			try
			{
				string strHash = ComputeHash(hashData);

				// OVE2-3706 check for duplicates
				if (DevJobLogUtility.IsLogDuplicate(pdb, iP_ID, strHash, true))
				{
					jobLogStatus = JobLogInsertStatus.Duplicate;
				}
				else
				{
					// prepare and insert the data
					object[] arrInsertFields = new object[fields.Length + 2];
					Array.Copy(fields, arrInsertFields, fields.Length);
					arrInsertFields[arrInsertFields.Length - 2] = DevJobLog.dfHash.name;
					arrInsertFields[arrInsertFields.Length - 1] = strHash;

					// validate values pairs e.g. convert all string user names to user ids etc.
					PrepareDataForDb(arrInsertFields);

					DotSqlBuilder dsb = pdb.Insert(TableName, arrInsertFields);
					dsb.Exec();
				}
			}
			catch (SqlException x)
			{
				// OVE-2349 if job log exists, nothing should be done.
				// as the job was already written to DB
				if (x.Number != 2627 && x.Number != 2601)
				{
					TraceUtil.InstanceLogTrace("Device Job Log SQL Error DB Insert: " + x.Message + " " + x.ErrorCode);
					jobLogStatus = JobLogInsertStatus.Error;
				}
				else
				{
					jobLogStatus = JobLogInsertStatus.Duplicate;
				}
			}
			catch (Exception x)
			{
				TraceUtil.InstanceLogTrace("Device Job Log Error DB Insert: " + x.Message);
				jobLogStatus = JobLogInsertStatus.Error;
			}

			return jobLogStatus;
		}
		#endregion

		#region Tweaks on the Db Values before insert or verify

		/// <summary>
		/// Validate data before DB Insert
		/// </summary>
		/// <param name="fields"></param>
		private static void PrepareDataForDb(object[] fields)
		{
			// Expects alternating name/value entries; an odd length would read past the end when i
			// + 1 is used.
			for (int i = 0; i < fields.Length; i += 2)
			{
				string strField = null;
				if (fields[i] is DbField)
				{
					strField = (fields[i] as DbField).name;
				}
				else if (fields[i] is string)
				{
					strField = (string)fields[i];
				}
				if (strField != null)
				{
					// if user name convert to User
					if (String.Compare(DevJobLog.dfUserID.name, strField) == 0
						&& fields[i + 1] is string)
					{
						// Turns a username string left in the UserID slot (as
						// DevJobLogEntry.ToDBArray leaves it) into an ID; values already numeric
						// are kept.
						fields[i + 1] = JobLogUser.GetUserID((string)fields[i + 1]);
					}
					if (String.Compare(DevJobLog.dfJobType.name, strField) == 0)
					{
						// Assumes the JobType value is a string; a null or another type throws
						// here.
						fields[i + 1] = ((string)fields[i + 1]).TrimLength(MAX_JOBTYPE_LENGTH);
					}
				}
			}
		}

		/// <summary>
		/// returns the portion of hashdata that can be hashed
		/// when in the job log we can have hash for uniqueness
		/// </summary>
		/// <param name="hashData"></param>
		/// <returns></returns>
		public static string ComputeHash(string hashData)	// static for test
		{
			string strHash = string.Empty;
			if (hashData != null)
			{
				strHash = DigitalSignature.GetMD5Hash(hashData);
			}
			return strHash.TrimLength(MAX_HASH_LENGTH);
		}
		#endregion
	}
}
