/*
 * Reads and writes the per-user counter logs for printer users: color, mono and scan counts
 * stamped with a received time. Log rows only store the PrinterDirUser IID, so every query joins
 * PrinterDirUser to get the printer ID and user ID. Load streams filtered ranges. LoadLast and
 * LoadFirst fetch the single neighbour before or after a time, and GetPrevious/GetNext use them to
 * step through one user's history. Insert writes a new row and returns the matching object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PSVCore;
using OBTAVEL.Common;
using OBTAVEL.Common.Accounting;

namespace OBTAVEL.Common.Accounting
{
	public class PrinterDirUserLogs
	{
		public static class DbFld
		{
			public const string IID = "IID";
			public const string Received = "Received";
			public const string ColorCount = "ColorCount";
			public const string MonoCount = "MonoCount";
			public const string ScanCount = "ScanCount";
		}
		public const string DbTable = "PrinterDirUserLog";

		/// <summary>
		/// Remembered from the loading call so GetPrevious/GetNext load neighbours the same way. It
		/// is false for objects returned by Insert.
		/// </summary>
		private bool _LoadNestedObjects;
		private int _IID;
		private int _P_ID;
		private PrinterDevice _Device;
		private int _DirUserId;
		private DirUser _DirUser;
		private DateTime _Received;
		private int _ColorCount;
		private int _MonoCount;
		private int _ScanCount;
		public PrinterDirUserLogs(int iid, int p_id, PrinterDevice device, int dirUserId, DirUser dirUser, DateTime received, int colorCount, int monoCount, int scanCount)
		{
			this._IID = iid;
			this._P_ID = p_id;
			this._Device = device;
			this._DirUserId = dirUserId;
			this._DirUser = dirUser;
			this._Received = received;
			this._ColorCount = colorCount;
			this._MonoCount = monoCount;
			this._ScanCount = scanCount;
		}
		public int IID { get { return _IID; } }
		public int P_ID { get { return _P_ID; } }
		public PrinterDevice Device { get { return _Device; } }
		public int DirUserId { get { return _DirUserId; } }
		public DirUser DirUser { get { return _DirUser; } }
		public DateTime Received { get { return _Received; } }
		public int ColorCount { get { return _ColorCount; } }
		public int MonoCount { get { return _MonoCount; } }
		public int ScanCount { get { return _ScanCount; } }

		/// <summary>
		/// Opens its own database and disposes it when enumeration ends or the enumerator is
		/// disposed.
		/// </summary>
		public static IEnumerable<PrinterDirUserLogs> Load(int? p_id, int? dirUserId, DateTime? from, DateTime? to, bool descendingOrder, bool loadNestedObjects)
		{
			using(ObtavelDatabase pdb = EditionOption.Current.GetPsvDatabase())
				foreach(PrinterDirUserLogs rLog in Load(pdb, p_id, dirUserId, from, to, descendingOrder, loadNestedObjects))
					yield return rLog;
		}
		/// <summary>
		/// Null or 0 for p_id or dirUserId means no filter on that column. Null, MinValue or
		/// MaxValue means an open date bound. from is inclusive and to is exclusive, so midnight to
		/// the next midnight covers exactly one day. Results are ordered by Received, descending on
		/// request.
		/// </summary>
		public static IEnumerable<PrinterDirUserLogs> Load(ObtavelDatabase pdb, int? p_id, int? dirUserId, DateTime? from, DateTime? to, bool descendingOrder, bool loadNestedObjects)
		{
			DotSqlBuilder db = pdb.DotSql.Select
				.Fld( DbTable, "IID" ).CM.Fld( "P_ID" ).CM.Fld( "DirUserID" ).CM.Fld( "Received" ).CM.Fld( DbTable, "ColorCount" ).CM.Fld( DbTable, "MonoCount" ).CM.Fld( DbTable, "ScanCount" )
				.From.Tbl( DbTable ).InnerJoin.Tbl( "PrinterDirUser" ).On.Fld( DbTable, "IID" ).EQ.Fld( "PrinterDirUser", "IID" );
			if(p_id.HasValue && p_id.Value != 0)
				db.Util.AndWhere().Fld( "P_ID" ).EQ.Int( p_id.Value );
			if(dirUserId.HasValue && (dirUserId.Value != 0 || !dirUserId.HasValue))
				db.Util.AndWhere().Fld( "DirUserID" ).EQ.Int( dirUserId.Value );
			if(from.HasValue && from.Value != DateTime.MinValue)
				db.Util.AndWhere().Fld( "Received" ).GE.Val( from.Value );
			if(to.HasValue && to.Value != DateTime.MaxValue)
				db.Util.AndWhere().Fld( "Received" ).LT.Val( to.Value );

			db.OrderBy.Fld( "Received" );
			if(descendingOrder)
				db = db.Desc;
			db.GetReader();

			while(pdb.Read())
			{
				// With loadNestedObjects, each row triggers separate PrinterDevice.Load and
				// DirUser.Load calls. Otherwise Device and DirUser are null and only the IDs are
				// filled.
				yield return new PrinterDirUserLogs( pdb.ReadInt0( "IID" ), pdb.ReadInt0( "P_ID" ), loadNestedObjects ? PrinterDevice.Load( pdb.ReadInt0( "P_ID" ) ) : null,
					pdb.ReadInt0( "DirUserID" ), loadNestedObjects ? DirUser.Load( pdb.ReadInt0( "DirUserID" ) ) : null, pdb.ReadDt( "Received" ),
					pdb.ReadInt0( "ColorCount" ), pdb.ReadInt0( "MonoCount" ), pdb.ReadInt0( "ScanCount" ) )
					{
						_LoadNestedObjects = loadNestedObjects
					};
			}
		}
		/// <summary>
		/// Uses a strict "Received &lt; this.Received", so a log with exactly the same timestamp is
		/// skipped, not returned.
		/// </summary>
		public PrinterDirUserLogs GetPrevious(ObtavelDatabase pdb, int? p_id, int? dirUserId)
		{
			return LoadLast( pdb, p_id, dirUserId, this.Received, _LoadNestedObjects );
		}
		public PrinterDirUserLogs GetPrevious(ObtavelDatabase pdb)
		{
			return GetPrevious( pdb, this.P_ID, this.DirUserId );
		}
		/// <summary>
		/// Uses a strict "Received &gt; this.Received", so logs sharing this timestamp are skipped.
		/// </summary>
		public PrinterDirUserLogs GetNext(ObtavelDatabase pdb, int? p_id, int? dirUserId)
		{
			return LoadFirst( pdb, p_id, dirUserId, this.Received, _LoadNestedObjects );
		}
		public PrinterDirUserLogs GetNext(ObtavelDatabase pdb)
		{
			return GetNext( pdb, this.P_ID, this.DirUserId );
		}
		/// <summary>
		/// Returns the latest log strictly before the given time, or null if none exists. A null or
		/// MaxValue time means the latest log overall.
		/// </summary>
		public static PrinterDirUserLogs LoadLast(ObtavelDatabase pdb, int? p_id, int? dirUserId, DateTime? before, bool loadNestedObjects)
		{
			DotSqlBuilder db = pdb.DotSql.Select.Top( 1 )
				.Fld( DbTable, "IID" ).CM.Fld( "P_ID" ).CM.Fld( "DirUserID" ).CM.Fld( "Received" ).CM.Fld( DbTable, "ColorCount" ).CM.Fld( DbTable, "MonoCount" ).CM.Fld( DbTable, "ScanCount" )
				.From.Tbl( DbTable ).InnerJoin.Tbl( "PrinterDirUser" ).On.Fld( DbTable, "IID" ).EQ.Fld( "PrinterDirUser", "IID" );
			if(p_id.HasValue && p_id.Value != 0)
				db.Util.AndWhere().Fld( "P_ID" ).EQ.Int( p_id.Value );
			if(dirUserId.HasValue && (dirUserId.Value != 0 || !dirUserId.HasValue))
				db.Util.AndWhere().Fld( "DirUserID" ).EQ.Int( dirUserId.Value );
			if(before.HasValue && before.Value != DateTime.MaxValue)
				db.Util.AndWhere().Fld( "Received" ).LT.Val( before.Value );
			// Top(1) combined with descending order on Received picks the newest qualifying row.
			db.OrderBy.Fld( "Received" ).Desc.GetReader();
			if(pdb.Read())
				return new PrinterDirUserLogs( pdb.ReadInt0( "IID" ), pdb.ReadInt0( "P_ID" ), loadNestedObjects ? PrinterDevice.Load( pdb.ReadInt0( "P_ID" ) ) : null,
					pdb.ReadInt0( "DirUserID" ), loadNestedObjects ? DirUser.Load( pdb.ReadInt0( "DirUserID" ) ) : null, pdb.ReadDt( "Received" ),
					pdb.ReadInt0( "ColorCount" ), pdb.ReadInt0( "MonoCount" ), pdb.ReadInt0( "ScanCount" ) )
					{
						_LoadNestedObjects = loadNestedObjects
					};
			return null;
		}
		/// <summary>
		/// Mirror of LoadLast: returns the earliest log strictly after the given time, or null. A
		/// null or MinValue time means the earliest log overall.
		/// </summary>
		public static PrinterDirUserLogs LoadFirst(ObtavelDatabase pdb, int? p_id, int? dirUserId, DateTime? after, bool loadNestedObjects)
		{
			DotSqlBuilder db = pdb.DotSql.Select.Top( 1 )
				.Fld( DbTable, "IID" ).CM.Fld( "P_ID" ).CM.Fld( "DirUserID" ).CM.Fld( "Received" ).CM.Fld( DbTable, "ColorCount" ).CM.Fld( DbTable, "MonoCount" ).CM.Fld( DbTable, "ScanCount" )
				.From.Tbl( DbTable ).InnerJoin.Tbl( "PrinterDirUser" ).On.Fld( DbTable, "IID" ).EQ.Fld( "PrinterDirUser", "IID" );
			if(p_id.HasValue && p_id.Value != 0)
				db.Util.AndWhere().Fld( "P_ID" ).EQ.Int( p_id.Value );
			if(dirUserId.HasValue && (dirUserId.Value != 0 || !dirUserId.HasValue))
				db.Util.AndWhere().Fld( "DirUserID" ).EQ.Int( dirUserId.Value );
			if(after.HasValue && after.Value != DateTime.MinValue)
				db.Util.AndWhere().Fld( "Received" ).GT.Val( after.Value );
			db.OrderBy.Fld( "Received" ).Asc.GetReader();
			if(pdb.Read())
				return new PrinterDirUserLogs( pdb.ReadInt0("IID"), pdb.ReadInt0("P_ID"), loadNestedObjects ? PrinterDevice.Load(pdb.ReadInt0("P_ID")) : null, 
					pdb.ReadInt0("DirUserID"), loadNestedObjects ? DirUser.Load(pdb.ReadInt0("DirUserID")) : null, pdb.ReadDt("Received"),
					pdb.ReadInt0("ColorCount"), pdb.ReadInt0("MonoCount"), pdb.ReadInt0("ScanCount"))
					{
						_LoadNestedObjects = loadNestedObjects
					};
			return null;
		}
		/// <summary>
		/// Only IID, Received and the three counts are stored. The printer and user links come from
		/// the PrinterDirUser row behind user.IID. The returned object has no Device and the IID is
		/// copied in, while the database IID column holds the PrinterDirUser key instead of a new
		/// log ID.
		/// </summary>
		public static PrinterDirUserLogs Insert(ObtavelDatabase pdb, PrinterDirUser user, DateTime dtReceived, int iColorCount, int iMonoCount, int iScanCount)
		{
			if(user == null) throw new ArgumentNullException( "user" );
			// The object is built before the insert runs, so if Exec fails nothing is returned.
			PrinterDirUserLogs rLog = new PrinterDirUserLogs( user.IID, user.P_ID, null, user.DirUserId, user.DirUser, dtReceived, iColorCount, iMonoCount, iScanCount );
			pdb.Insert( DbTable, "IID", user.IID, "Received", dtReceived, "ColorCount", iColorCount, "MonoCount", iMonoCount, "ScanCount", iScanCount ).Exec();
			return rLog;
		}
	}
}
