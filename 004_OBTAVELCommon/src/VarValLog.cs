/*
 * Stores and reads string values keyed by a P_ID and an integer key, keeping one current row per
 * pair plus an appended history row per save, each in a plain or a memo table chosen by the key's
 * data type. Reads go through GetVarVal, which checks an optional static cache before querying the
 * database. SaveVarVal trims non-memo values, compares them with the stored row, then inserts or
 * updates and appends a log row. Both static caches stay null, and unused, until SetCacheUpdated
 * or SetCacheVV is called; reads and saves then fill them. KeyDataType derives a key's data type
 * from a fixed memo-key list, built on first use.
 */
using System;
using System.Collections.Generic;
using PSVCore;

namespace OBTAVEL.Common
{
	#region class VarValLog

	/// <summary>
	/// This class is the template class for VarVal and VarLog
	/// </summary>
	public class VarValLog
	{
		public const string sVarValTable = "VarVal";
		public const string sVarLogTable = "VarLog";
		public const string sVarValMemoTable = "VarValMemo";
		public const string sVarLogMemoTable = "VarLogMemo";

		public static PSVCore.DbField dfP_ID = new DbField("P_ID",DType.Int,4,false);
		public static PSVCore.DbField dfKey = new DbField("Key",DType.Int,4,false);
		public static PSVCore.DbField dfValue = new DbField("Value",DType.Str,255,true);
		public static PSVCore.DbField dfDT = new DbField("DT",DType.DT,8,true);

		public static PSVCore.DbField dfPrinter = new DbField("Printer",DType.Int,4,false);
		public static PSVCore.DbField dfDateTime = new DbField("DateTime",DType.DT,8,true);

		public static PSVCore.DbField[] dfaVarVal = {dfP_ID,dfKey,dfValue,dfDT};
		/// <summary>
		/// The log table uses Printer and DateTime where the current table uses P_ID and DT, and
		/// its column order differs; InsertVarLog writes iP_ID into Printer.
		/// </summary>
		public static PSVCore.DbField[] dfaVarLog = {dfPrinter,dfKey,dfDateTime,dfValue};

		public int iP_ID, iKey;

		/// <summary>
		/// Last saved dt per P_ID, then per key; written only by SaveVarVal and read only by
		/// GetUpdated.
		/// </summary>
		static SortedDictionary<int, SortedDictionary<int,DateTime?>> dP_ID2Key2Updated=null;
		/// <summary>
		/// Holds object references, so changing a VarValLog returned from a cache hit also changes
		/// the cached entry.
		/// </summary>
		static SortedDictionary<int, SortedDictionary<int,VarValLog>> dP_ID2Key2VV=null;

		public DateTime? dt;
		public string sValue;
		public VarValLog(int iP_ID, int iKey, string sValue, DateTime dt)
		{
			this.iP_ID = iP_ID;
			this.iKey = iKey;
			this.sValue = sValue;
			this.dt = dt;
		}
		public VarValLog(int iP_ID, int iKey, bool bValue, DateTime dt)
		{
			this.iP_ID = iP_ID;
			this.iKey = iKey;
			// Booleans are stored as the strings "true" and "false", which GetVarValueB compares
			// against.
			this.sValue = (bValue ? "true" : "false");
			this.dt = dt;
		}
		public VarValLog ()
		{
		}

		// Get our table names based upon our datatype
		static string GetVarValTableName(KeyDataType.DataType datatype)
		{
			if(datatype==KeyDataType.DataType.Memo)
				return sVarValMemoTable;
			// Str and Unknown keys both use the plain table.
			return sVarValTable;
		}

		static string GetVarLogTableName(KeyDataType.DataType datatype)
		{
			if(datatype==KeyDataType.DataType.Memo)
				return sVarLogMemoTable;
			return sVarLogTable;
		}

		// Get the value by printer but we do not know the datatype yet
		public static VarValLog GetVarVal(PsvDatabase pdb, int iP_ID, int iKey)
		{
			// Keys absent from the memo list resolve to Unknown and so read the plain table.
			return GetVarVal(pdb, iP_ID, iKey, KeyDataType.GetDataType(iKey));
		}

		// Get the value but we already know the datatype
		public static VarValLog GetVarVal(PsvDatabase pdb, int iP_ID, int iKey, KeyDataType.DataType datatype)
		{
			VarValLog vv = null;
			// A hit returns without touching the database; a query that finds no row caches
			// nothing, so a missing key is queried again on every call.
			if(dP_ID2Key2VV!=null)
			{
				if( GetCachedVV(iP_ID,iKey,out vv) )
					return vv;
			}
			pdb.DotSql.Select.Fld(dfValue).CM.Fld(dfDT).From.Tbl(GetVarValTableName(datatype)).Where.Fld(dfP_ID).EQ.Int(iP_ID).And.Fld(dfKey).EQ.Int(iKey).GetReader();
			// Only the first row is read; with no row the result stays null.
			if(pdb.Read())
			{
				vv = new VarValLog();
				vv.iP_ID = iP_ID;
				vv.iKey = iKey;
				vv.sValue = pdb.ReadStrN(dfValue.name);
				vv.dt = pdb.ReadDtn(dfDT.name);
			}
			// The reader is closed before caching so the connection can run the next command.
			pdb.CloseReader();
			if(dP_ID2Key2VV!=null && vv!=null)
				CacheVV(vv);
			return vv;
		}
		// Get just the value
		public static string GetVarValue(PsvDatabase pdb, int iP_ID, int iKey)
		{
			VarValLog vv = GetVarVal(pdb,iP_ID,iKey);
			if(vv==null)
				return null;
			return vv.sValue;
		}
		// Get just the value of a boolean variable (stored as true|false strings)
		public static bool GetVarValueB(PsvDatabase pdb, int iP_ID, int iKey)
		{
			// A null or any other stored string gives false.
			return GetVarValue(pdb,iP_ID,iKey)=="true";
		}

		public class DirVarValLog : Dictionary<int, VarValLog>
		{
			public DirVarValLog()
				:base()
			{
			}
		}

		public static DirVarValLog GetVarVals(PsvDatabase pdb, int iP_ID, int[] iaKey)
		{
			DirVarValLog dvv = new DirVarValLog();
			foreach(int iKey in iaKey)
			{
				// Keys with no stored value still appear, mapped to null.
				dvv[iKey] = GetVarVal(pdb,iP_ID,iKey);
			}
			return dvv;
		}

		// A simple SaveVarVal function
		public static bool SaveVarVal(int iP_ID, int iKey, string value, DateTime dt)
		{
			using (PsvDatabase pdb = EditionOption.NewPsvDatabase())
			{
				return VarValLog.SaveVarVal(pdb,new VarValLog(iP_ID,iKey,value,dt));
			}
		}
		// A simple DeleteVarValue function - Set the value to null
		public static bool DeleteVarVal(int iP_ID, int iKey)
		{
			// Nothing is removed: a null value is saved with the current time, which also appends
			// a log row.
			return SaveVarVal(iP_ID,iKey,(string)null,DateTime.Now);
		}
		// SaveVarVal determines whether this goes in VarValMemo or VarVal
		public static bool SaveVarVal(PsvDatabase pdb, VarValLog vv)
		{
			return SaveVarVal(pdb,vv, false);
		}

		public static bool SaveVarVal(PsvDatabase pdb, VarValLog vv, bool logDuplicates)
		{
			try
			{
				// Force the value to be short iff the data type is not memo
				KeyDataType.DataType datatype = KeyDataType.GetDataType(vv.iKey);
				// Memo keys keep their full length; other values are cut with Left to
				// pdb.MaxStrLen, changing the caller's object.
				if(!string.IsNullOrEmpty(vv.sValue) && datatype!=KeyDataType.DataType.Memo)
					vv.sValue = vv.sValue.Left(pdb.MaxStrLen);

				// This lookup may be served from the cache rather than the database.
				VarValLog prev_vv = VarValLog.GetVarVal(pdb,vv.iP_ID,vv.iKey,datatype);

				// The updated time is cached before any database write in this call.
				if(dP_ID2Key2Updated!=null)
					CacheUpdated(vv);

				if(prev_vv==null)
					InsertVarVal(pdb,vv,datatype);
				else
				{
					// When the caller re-saves the very object held in the cache, the values
					// always compare equal, so the reference check forces a full update anyway.
					if(prev_vv.sValue!=vv.sValue || ReferenceEquals(prev_vv,vv))
						UpdateVarVal(pdb,vv,datatype);
					else
					{
						// Same value: only the timestamp moves, and unless logDuplicates is set no
						// log row is written and false is returned.
						UpdateVarValDT(pdb,vv,datatype);
						if(!logDuplicates)
						{
							return false;
						}
					}
				}
				// Reached for a new row, a changed value, or a repeated value when logDuplicates
				// is set.
				VarValLog.InsertVarLog(pdb,vv,datatype);

				if(dP_ID2Key2VV!=null)
					CacheVV(vv);
				return true;
			}
			catch(Exception ex)
			{
				TraceUtil.LogError(ex);
				return false;
			}
		}
		// INSERT functions
		public static int InsertVarVal(PsvDatabase pdb, VarValLog vv, KeyDataType.DataType datatype)
		{
			return pdb.DotSql
				.Insert.Tbl(VarValLog.GetVarValTableName(datatype))
				.LP.Fld(dfP_ID).CM.Fld(dfKey).CM.Fld(dfValue).CM.Fld(dfDT).RP
				.Values
				.LP.Val(vv.iP_ID).CM.Val(vv.iKey).CM.Val(vv.sValue).CM.Val(vv.dt).RP
				.Exec();
		}
		public static int InsertVarLog(PsvDatabase pdb, VarValLog vv, KeyDataType.DataType datatype)
		{
			return pdb.DotSql
				.Insert.Tbl(VarValLog.GetVarLogTableName(datatype))
				.LP.Fld(dfPrinter).CM.Fld(dfKey).CM.Fld(dfDateTime).CM.Fld(dfValue).RP
				.Values
				.LP.Val(vv.iP_ID).CM.Val(vv.iKey).CM.Val(vv.dt).CM.Val(vv.sValue).RP
				.Exec();
		}

		// UPDATE functions
		public static int UpdateVarVal(PsvDatabase pdb, VarValLog vv, KeyDataType.DataType datatype)
		{
			return pdb.DotSql
				.Update.Tbl(VarValLog.GetVarValTableName(datatype))
				.Set.Fld(dfValue).EQ.Val(vv.sValue).CM.Fld(dfDT).EQ.Val(vv.dt)
				.Where.Fld(dfP_ID).EQ.Int(vv.iP_ID).And.Fld(dfKey).EQ.Val(vv.iKey)
				.Exec();
		}
		/// <summary>
		/// Leaves Value untouched; used when a save repeats the stored value.
		/// </summary>
		public static int UpdateVarValDT(PsvDatabase pdb, VarValLog vv, KeyDataType.DataType datatype)
		{
			return pdb.DotSql
				.Update.Tbl(VarValLog.GetVarValTableName(datatype))
				.Set.Fld(dfDT).EQ.Val(vv.dt)
				.Where.Fld(dfP_ID).EQ.Int(vv.iP_ID).And.Fld(dfKey).EQ.Val(vv.iKey)
				.Exec();
		}

		// Cache Management

		public static void SetCacheUpdated()
		{
			// Calling again keeps existing entries; no shown method clears either cache.
			if(dP_ID2Key2Updated==null)
				dP_ID2Key2Updated = new SortedDictionary<int, SortedDictionary<int, DateTime?>>();
		}
		public static void SetCacheVV()
		{
			if(dP_ID2Key2VV==null)
				dP_ID2Key2VV = new SortedDictionary<int, SortedDictionary<int, VarValLog>>();
		}
		static void CacheUpdated(VarValLog vv)
		{
			// Assumes the cache exists; SaveVarVal checks for null before calling.
			if(!dP_ID2Key2Updated.ContainsKey(vv.iP_ID))
				dP_ID2Key2Updated[vv.iP_ID] = new SortedDictionary<int, DateTime?>();
			dP_ID2Key2Updated[vv.iP_ID][vv.iKey] = vv.dt;
		}
		static void CacheVV(VarValLog vv)
		{
			if(!dP_ID2Key2VV.ContainsKey(vv.iP_ID))
				dP_ID2Key2VV[vv.iP_ID] = new SortedDictionary<int, VarValLog>();
			dP_ID2Key2VV[vv.iP_ID][vv.iKey] = vv;
		}
		static DateTime? GetUpdated(int iP_ID, int iKey)
		{
			// Returns null both when nothing is cached and when a null dt was saved.
			if(dP_ID2Key2Updated==null || !dP_ID2Key2Updated.ContainsKey(iP_ID))
				return null;
			SortedDictionary<int,DateTime?> d = dP_ID2Key2Updated[iP_ID];
			if(!d.ContainsKey(iKey))
				return null;
			return d[iKey];
		}
		static bool GetCachedVV(int iP_ID, int iKey, out VarValLog vv)
		{
			// Assumes the cache exists; GetVarVal checks for null before calling.
			if(!dP_ID2Key2VV.ContainsKey(iP_ID))
			{
				vv = null;
				return false;
			}
			SortedDictionary<int, VarValLog> d = dP_ID2Key2VV[iP_ID];
			if(d.ContainsKey(iKey))
			{
				vv = d[iKey];
				return true;
			}
			vv = null;
			return false;
		}
	}
	#endregion

	#region class KeyDataType

	public class KeyDataType
	{
		public enum DataType { Str, Memo, Unknown=-1 };

		/// <summary>
		/// Keys listed here are Memo; every other key is Unknown.
		/// </summary>
		public static int[] arrMemoKeys = new int[] { 3424 };

		#region Key to DataType Table

		static SortedDictionary<int, DataType> dKey2DataType = null;
		public static SortedDictionary<int, DataType> Key2DataType
		{
			get
			{
				// Built once on first access and reused after.
				if(dKey2DataType==null)
				{
					dKey2DataType = new SortedDictionary<int,DataType>();
					foreach(int key in arrMemoKeys)
					{
						dKey2DataType[key] = DataType.Memo;
					}
				}
				return dKey2DataType;
			}
		}
		#endregion

		#region "IsMemoKey"'s
		public static DataType GetDataType(int iKey)
		{
			// Unlisted keys give Unknown rather than Str.
			if(!Key2DataType.ContainsKey(iKey))
				return DataType.Unknown;
			return Key2DataType[iKey];
		}
		public static bool IsMemoKey(int iKey)
		{
			return Key2DataType.ContainsKey(iKey) && Key2DataType[iKey]==DataType.Memo;
		}
		#endregion
	}

	#endregion
}
