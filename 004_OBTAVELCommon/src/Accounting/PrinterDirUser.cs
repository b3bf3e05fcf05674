/*
 * Keeps the link rows between a printer (P_ID) and a directory user, with the last reported color,
 * mono and scan counters, plus a log table of counter snapshots. The static Save overload handles
 * incoming reports. It resolves the row through Load, either by device user key or by a DirUser
 * name lookup that can create an Inactive row. Then, in one transaction, it logs a snapshot,
 * spreads counter deltas over calendar months into DirUserUsage and stores the new counters.
 * LoadUsers and LoadPrinters stream the links from either side, and RequiresSync compares the
 * row's LastSync with the user's change times. Printer devices are cached in a static dictionary
 * guarded by a lock.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using PSVCore;

namespace OBTAVEL.Common.Accounting
{
	/// <summary>
	/// Class to mainain a link between a DirUser object and a Printer object.
	/// </summary>
	public class PrinterDirUser
	{
		/// <summary>
		/// Table name shared by every query in this class; the column names sit in DbFld below.
		/// </summary>
		public const string DbTable = "PrinterDirUser";
		public static class DbFld
		{
			public const string IID = "IID";
			public const string DirUserID = "DirUserID";
			public const string P_ID = "P_ID";
			public const string LastDeviceUserKey = "LastDeviceUserKey";
			public const string Status = "Status";
			public const string ColorCount = "ColorCount";
			public const string MonoCount = "MonoCount";
			public const string ScanCount = "ScanCount";
			public const string FirstReceived = "FirstReceived";
			public const string LastReceived = "LastReceived";
			public const string LastSync = "LastSync";
			public const string RS_ID = "RS_ID";
			public const string R_IID = "R_IID";
		}

		private int _IID;
		private int _P_ID;
		private int _DirUserId;
		private DirUser _DirUser;

		/// <summary>
		/// Returns MAX(LastSync) over all rows; an empty table or all-null column gives NULL, which
		/// becomes DateTime.MinValue, so the final .Value cannot throw.
		/// </summary>
		public static DateTime LastSyncWithDevice
		{
			get
			{
				DateTime? dt = DateTime.MinValue;
				using (ObtavelDatabase pdb = EditionOption.Current.GetPsvDatabase())
				{
					pdb.DotSql.Select.Max.LP.Fld("LastSync").RP.As.Fld("LatestSync").From.Tbl(PrinterDirUser.DbTable).GetReader();
					if (pdb.Read())
						dt = pdb.ReadDtn("LatestSync") ?? DateTime.MinValue;
				}
				return dt.Value;
			}
		}

		#region Schema

		/// <summary>
		/// The primary key on (P_ID, DirUserID) allows one link per printer-user pair. IID is a
		/// separate unique number that Save updates by and that the log table keys on, together
		/// with Received, so two snapshots of one link with the same timestamp would collide.
		/// </summary>
		public static void Add2Schema(DbSchema dbs)
		{
			DbTable dbt = new DbTable(DbTable);
			dbt.AddField("P_ID", DType.Int, 4, false);
			dbt.AddField("DirUserID", DType.Int, 4, false);
			dbt.AddField("IID", DType.Int, 4, false);
			dbt.AddField("Status", DType.Int, 4, false);
			dbt.AddField("LastDeviceUserKey", DType.Str, 255, true);
			dbt.AddField("FirstReceived", DType.DT, 8, true);
			dbt.AddField("LastReceived", DType.DT, 8, true);
			dbt.AddField("ColorCount", DType.Int, 4, true);
			dbt.AddField("MonoCount", DType.Int, 4, true);
			dbt.AddField("ScanCount", DType.Int, 4, true);
			dbt.AddField("LastSync", DType.DT, 8, true);
			dbt.AddField("RS_ID", DType.Int, 4, true);
			dbt.AddField("R_IID", DType.Int, 4, true);
			dbt.AddIndex("IID", true);
			dbt.AddIndex("Status", false);
			dbt.AddPK(new List<string>() { "P_ID", "DirUserID" });
			dbs.AddTable(dbt);

			dbt = new DbTable("PrinterDirUserLog");
			dbt.AddField("IID", DType.Int, 4, false);
			dbt.AddField("Received", DType.DT, 8, false);
			dbt.AddField("ColorCount", DType.Int, 4, true);
			dbt.AddField("MonoCount", DType.Int, 4, true);
			dbt.AddField("ScanCount", DType.Int, 4, true);
			dbt.AddPK(new List<string>() { "IID", "Received" });
			dbs.AddTable(dbt);
		}

		/// <summary>
		/// Add to OBTAVELAgent's database scheme.
		/// </summary>
		/// <param name="dbs"></param>
		public static void Add2OBTAVELAgentDbSchema(DbSchema dbs)
		{
			// The agent table carries only the identity and status columns, with no counters,
			// timestamps, key or index.
			DbTable dbt = new DbTable(DbTable);
			dbt.AddField("IID", DType.Int, 4, false);
			dbt.AddField("P_ID", DType.Int, 4, false);
			dbt.AddField("DirUserID", DType.Int, 4, false);
			dbt.AddField("Status", DType.Int, 4, false);
			dbs.AddTable(dbt);
		}
		#endregion

		#region Construction
		/// <summary>
		/// IID -1 marks an object not yet stored; Save inserts whenever IID is not positive.
		/// </summary>
		public PrinterDirUser(int p_id, int dirUserId)
		{
			_IID = -1;
			_P_ID = p_id;
			_DirUserId = dirUserId;
		}

		/// <summary>
		/// Used for rows read from the database, whose IID is already assigned.
		/// </summary>
		public PrinterDirUser(int iid, int p_id, int dirUserId)
		{
			_IID = iid;
			_P_ID = p_id;
			_DirUserId = dirUserId;
		}
		#endregion

		
		public int IID { get { return _IID; } }
		public int P_ID { get { return _P_ID; } }
		public int DirUserId { get { return _DirUserId; } }
		public PrinterDirUserStatus Status { get; set; }
		public string LastDeviceUserKey { get; set; }
		public DateTime? FirstReceived { get; set; }
		public DateTime? LastReceived { get; set; }
		public DateTime? LastSync { get; set; }
		public int? ColorCount { get; set; }
		public int? MonoCount { get; set; }
		public int? ScanCount { get; set; }

		/// <summary>
		/// Filled only by LoadUsers; the Load overloads leave it null.
		/// </summary>
		public string LogLink { get; set; }

		/// <summary>
		/// Link to DirUser object.
		/// </summary>
		public DirUser DirUser { get { return _DirUser; } }

		/// <summary>
		/// Load the DirUsers that have a connection with the given Printer ID.
		/// </summary>
		/// <param name="p_id"></param>
		/// <param name="statusFilter"></param>
		/// <param name="withAccountNumOnly"></param>
		/// <param name="withoutAccountNumOnly"></param>
		/// <returns></returns>
		public static IEnumerable<PrinterDirUser> LoadUsers(int p_id, PrinterDirUserStatus? statusFilter, bool withAccountNumOnly, bool withoutAccountNumOnly)
		{
			return LoadUsers(p_id, statusFilter, withAccountNumOnly, withoutAccountNumOnly, null);
		}

		/// <summary>
		/// Load the DirUsers that have a connection with the given Printer ID.
		/// </summary>
		/// <param name="p_id"></param>
		/// <param name="statusFilter"></param>
		/// <param name="withAccountNumOnly"></param>
		/// <param name="withoutAccountNumOnly"></param>
		/// <returns>Enumerator to PrinterDirUser objects.</returns>
		public static IEnumerable<PrinterDirUser> LoadUsers(int p_id, PrinterDirUserStatus? statusFilter, bool withAccountNumOnly, bool withoutAccountNumOnly, DateTime? dtDataNewerThan)
		{
			// Because this is an iterator, this check and the query below run only when the caller
			// starts enumerating, and the connection stays open until enumeration ends or the
			// enumerator is disposed.
			if (withAccountNumOnly && withoutAccountNumOnly)
				throw new ArgumentException("withAccountNumOnly and withoutAccountNumOnly cannot both be set to true.");

			// A p_id of 0 yields an empty sequence without touching the database.
			if (p_id != 0)
			{
				// The device is loaded only to pick the LogLink page: Oki PJL devices link to the
				// job log list, others to the per-user counter log.
				PrinterDevice pd = PrinterDevice.Load(p_id);
				using (ObtavelDatabase pdb = EditionOption.Current.GetPsvDatabase())
				{
					DotSqlBuilder dsq = pdb.DotSql.Select
						.Fld("P_ID").CM.Fld("IID").CM.Fld(DbTable, "DirUserID").CM.Fld("UserName").CM.Fld("NTDomainName").CM
						.Fld(DbTable, "Status").CM.Fld(DbTable, "LastDeviceUserKey").CM.Fld("FirstReceived").CM.Fld("LastReceived").CM.Fld(DbTable, "LastSync").CM
						.Fld("ColorCount").CM.Fld("MonoCount").CM.Fld("ScanCount")
						.From.Tbl(DbTable)
						.InnerJoin.Tbl("DirUser").On.Fld("DirUser", "ID").EQ.Fld(DbTable, "DirUserID")
						.Util.AndWhere().Fld("P_ID").EQ.Int(p_id);

					// The parentheses keep the OR inside the AND chain; filtering on Active gives
					// (Status = Active OR Status = ActiveMono), so mono-only users count as
					// active.
					if (statusFilter.HasValue)
					{
						dsq.Util.AndWhere().LP.Fld(DbTable, "Status").EQ.Val((int)statusFilter.Value);
						if (statusFilter.Value == PrinterDirUserStatus.Active)
							dsq.Or.Fld(DbTable, "Status").EQ.Int((int)PrinterDirUserStatus.ActiveMono);
						dsq = dsq.RP;
					}

					// Both conditions must hold, so a user with an empty AccountNum is excluded
					// here and included by the opposite filter.
					if (withAccountNumOnly)
						dsq = dsq.Util.AndWhere().Not.Fld("DirUser", "AccountNum").Is.Null.And.Fld("DirUser", "AccountNum").NE.Val("");
					if (withoutAccountNumOnly)
						dsq = dsq.Util.AndWhere().LP.Fld("DirUser", "AccountNum").Is.Null.Or.Fld("DirUser", "AccountNum").EQ.Val("").RP;

					// A row passes when any of the five timestamps is at or after the threshold;
					// NULL timestamps never satisfy >=.
					if (dtDataNewerThan != null)
						dsq = dsq.Util.AndWhere().LP.Fld("DirUser", "LastSync").GE.Val(dtDataNewerThan.Value).Or.Fld("DirUser", "LastEdit").GE.Val(dtDataNewerThan.Value).Or.Fld("DirUser", "LastPrinting").GE.Val(dtDataNewerThan.Value).Or.Fld(DbTable, "LastReceived").GE.Val(dtDataNewerThan.Value).Or.Fld(DbTable, "LastSync").GE.Val(dtDataNewerThan.Value).RP;

					dsq.OrderBy.Fld("UserName").CM.Fld("NTDomainName").GetReader();
					while (pdb.Read())
					{
						// Each row triggers a separate DirUser.Load while this reader is still
						// open.
						yield return new PrinterDirUser(pdb.ReadInt0("IID"), pdb.ReadInt0("P_ID"), pdb.ReadInt0("DirUserID"))
						{
							Status = (PrinterDirUserStatus)pdb.ReadInt0("Status"),
							LastDeviceUserKey = pdb.ReadStrN("LastDeviceUserKey"),
							FirstReceived = pdb.ReadDtn("FirstReceived"),
							LastReceived = pdb.ReadDtn("LastReceived"),
							LastSync = pdb.ReadDtn("LastSync"),
							ColorCount = pdb.ReadIntN("ColorCount"),
							MonoCount = pdb.ReadIntN("MonoCount"),
							ScanCount = pdb.ReadIntN("ScanCount"),
							LogLink= string.Format(pd is OkiPjlDevice ? "JobLogs.aspx?mode=list&PID={0}&UserID={1}" : "PrinterDirUserLogs.aspx?P_ID={0}&DirUserID={1}", p_id, pdb.ReadInt0("DirUserID")),
							_DirUser = DirUser.Load(pdb.ReadInt0("DirUserID"))
						};
					}
				}
			}
		}

		/// <summary>
		/// Load the printers that have a connection with the given DirUser ID.
		/// </summary>
		/// <param name="dirUserId"></param>
		/// <returns>Enumerator to Printer objects.</returns>
		public static IEnumerable<PrinterDevice> LoadPrinters(int dirUserId, PrinterDirUserStatus? statusFilter, bool managedOnly)
		{
			// As in LoadUsers, nothing runs until enumeration, and dirUserId 0 yields nothing.
			// Each row reloads its full device. managedOnly is applied after the query, so
			// unmanaged printers are still read and then skipped.
			if (dirUserId != 0)
			{
				using (ObtavelDatabase pdb = EditionOption.Current.GetPsvDatabase())
				{
					DotSqlBuilder dsq = pdb.DotSql.Select
						.Fld(PrinterDirUser.DbTable, "P_ID").CM.Fld("Printer", "Address")
						.From.Tbl(PrinterDirUser.DbTable)
						.InnerJoin.Tbl("Printer").On.Fld(PrinterDirUser.DbTable, "P_ID").EQ.Fld("Printer", "P_ID")
						.Util.AndWhere().Fld("DirUserID").EQ.Int(dirUserId);
					if (statusFilter.HasValue)
					{
						dsq.Util.AndWhere().LP.Fld(PrinterDirUser.DbTable, "Status").EQ.Val((int)statusFilter.Value);
						if (statusFilter.Value == PrinterDirUserStatus.Active)
							dsq.Or.Fld(PrinterDirUser.DbTable, "Status").EQ.Int((int)PrinterDirUserStatus.ActiveMono);
						dsq = dsq.RP;
					}
					dsq.OrderBy.Fld("Address").GetReader();

					while (pdb.Read())
					{
						PrinterDevice pd = PrinterDevice.Load(pdb.ReadInt0("P_ID"));
						if (managedOnly && pd.ManagingType == DeviceManagement.None)
							continue;
						yield return pd;
					}
				}
			}
		}
		
		public void Save(ObtavelDatabase pdb)
		{
			Save(pdb, null);
		}

		/// <summary>
		/// An existing row is updated by IID, not by the (P_ID, DirUserID) pair. An insert writes
		/// neither LastDeviceUserKey nor LastSync, so those columns get values only through a later
		/// update.
		/// </summary>
		public void Save(ObtavelDatabase pdb, DbTransaction dbt)
		{
			if (IID > 0)
			{
				pdb.Update(DbTable,
					DbFld.Status, (int)Status,
					DbFld.LastDeviceUserKey, LastDeviceUserKey,
					DbFld.FirstReceived, FirstReceived,
					DbFld.LastReceived, LastReceived,
					DbFld.LastSync, LastSync,
					DbFld.ColorCount, ColorCount,
					DbFld.MonoCount, MonoCount,
					DbFld.ScanCount, ScanCount)
					.Where.Fld(DbFld.IID).EQ.Int(IID)
					.Exec(0);
			}
			else
			{
				// GetNextID supplies the IID before the insert, because the column is a plain int
				// with a unique index.
				int iid = pdb.GetNextID(DbTable, DbFld.IID);
				pdb.Insert(DbTable,
					DbFld.IID, iid,
					DbFld.P_ID, P_ID,
					DbFld.DirUserID, DirUserId,
					DbFld.Status, (int)Status,
					DbFld.FirstReceived, FirstReceived,
					DbFld.LastReceived, LastReceived,
					DbFld.ColorCount, ColorCount,
					DbFld.MonoCount, MonoCount,
					DbFld.ScanCount, ScanCount)
					.Exec(0);

				// Storing the new IID makes the next Save on this object an update instead of a
				// second insert.
				_IID = iid;
			}
		}

		public static PrinterDirUserStatus GetStatus(int p_id, int dirUserId)
		{
			using (ObtavelDatabase pdb = EditionOption.Current.GetPsvDatabase())
			{
				return GetStatus(pdb, p_id, dirUserId);
			}
		}

		/// <summary>
		/// A missing row reports Inactive; exists lets the caller tell that apart from a stored
		/// Inactive row.
		/// </summary>
		public static PrinterDirUserStatus GetStatus(ObtavelDatabase pdb, int p_id, int dirUserId, out bool exists)
		{
			exists = pdb.DotSql.Select.Fld(DbFld.Status).From.Tbl(DbTable).Where.Fld(DbFld.P_ID).EQ.Int(p_id).And.Fld(DbFld.DirUserID).EQ.Int(dirUserId).Read();
			if (!exists)
				return PrinterDirUserStatus.Inactive;
			return (PrinterDirUserStatus)pdb.ReadInt0(DbFld.Status);
		}

		public static PrinterDirUserStatus GetStatus(ObtavelDatabase pdb, int p_id, int dirUserId)
		{
			bool exists;
			return GetStatus(pdb, p_id, dirUserId, out exists);
		}

		public static void SetStatus(int p_id, int dirUserId, PrinterDirUserStatus status)
		{
			using (ObtavelDatabase pdb = EditionOption.Current.GetPsvDatabase())
			{
				SetStatus(pdb, p_id, dirUserId, status, null);
			}
		}

		/// <summary>
		/// Callers that already know whether the row exists can pass exists to skip the lookup
		/// query.
		/// </summary>
		public static void SetStatus(ObtavelDatabase pdb, int p_id, int dirUserId, PrinterDirUserStatus status, bool? exists = null)
		{
			if (exists == null)
				exists = pdb.DotSql.Select.Fld(DbFld.IID).From.Tbl(DbTable).Where.Fld(DbFld.P_ID).EQ.Int(p_id).And.Fld(DbFld.DirUserID).EQ.Int(dirUserId).Read();

			if (exists.Value)
				pdb.Update(DbTable, DbFld.Status, (int)status).Where.Fld(DbFld.P_ID).EQ.Int(p_id).And.Fld(DbFld.DirUserID).EQ.Int(dirUserId).Exec();
			else
			{
				// A missing pair is created only for Active or ActiveMono; any other status for a
				// missing pair does nothing.
				if (status == PrinterDirUserStatus.Active || status == PrinterDirUserStatus.ActiveMono)
				{
					int iid = pdb.GetNextID(DbTable, DbFld.IID);
					// A new link starts with zero counters and both received times set to now. The
					// zero log entry after it gives later reports a baseline to diff against.
					pdb.Insert(DbTable,
						DbFld.IID, iid,
						DbFld.P_ID, p_id,
						DbFld.DirUserID, dirUserId,
						DbFld.Status, (int)status,
						DbFld.ColorCount, 0,
						DbFld.MonoCount, 0,
						DbFld.ScanCount, 0,
						DbFld.FirstReceived, DateTime.Now,
						DbFld.LastReceived, DateTime.Now)
						.Exec();

					PrinterDirUserLogs.Insert(pdb, new PrinterDirUser(iid, p_id, dirUserId), DateTime.Now, 0, 0, 0);
				}
			}
		}

		public static void SetInactive(ObtavelDatabase pdb, int p_id)
		{
			// Rows are kept; only their status changes, so counters and history survive.
			pdb.Update(DbTable, DbFld.Status, (int)PrinterDirUserStatus.Inactive).Where.Fld(DbFld.P_ID).EQ.Int(p_id).Exec();
		}

		public static PrinterDirUser Load(ObtavelDatabase pdb, int p_id, DirUser dirUser)
		{
			// If no row exists, an Inactive row is created and saved, so this overload returns a
			// stored object unless Save throws.
			pdb.DotSql.Select.All.From.Tbl(DbTable).Where.Fld(DbFld.DirUserID).EQ.Val(dirUser.ID).And.Fld(DbFld.P_ID).EQ.Val(p_id).GetReader();
			if (pdb.Read())
				return new PrinterDirUser(pdb.ReadInt0(DbFld.IID), p_id, dirUser.ID)
				{
					Status = (PrinterDirUserStatus)pdb.ReadInt0(DbFld.Status),
					LastDeviceUserKey = pdb.ReadStrN(DbFld.LastDeviceUserKey),
					FirstReceived = pdb.ReadDtn(DbFld.FirstReceived),
					LastReceived = pdb.ReadDtn(DbFld.LastReceived),
					LastSync = pdb.ReadDtn(DbFld.LastSync),
					ColorCount = pdb.ReadIntN(DbFld.ColorCount),
					MonoCount = pdb.ReadIntN(DbFld.MonoCount),
					ScanCount = pdb.ReadIntN(DbFld.ScanCount),
					_DirUser = dirUser
				};
			PrinterDirUser pdu = new PrinterDirUser(p_id, dirUser.ID)
			{
				Status = PrinterDirUserStatus.Inactive,
				FirstReceived = DateTime.Now,
				LastReceived = DateTime.Now,
				LastSync = DateTime.Now, // This won't necessarily be true, but should...
				_DirUser = dirUser
			};
			pdu.Save(pdb);
			return pdu;
		}

		/// <summary>
		/// Entries are added on first request for a P_ID and are not refreshed, so device changes
		/// after the first load are not seen here. The lock serializes both the lazy creation of
		/// the dictionary and the fill.
		/// </summary>
		static Dictionary<int, PrinterDevice> _P_ID2Device = null;
		static readonly object _P_ID2DeviceLock = new object();
		public static PrinterDevice GetPrinterDevice(ObtavelDatabase pdb, int p_id)
		{
			lock (_P_ID2DeviceLock)
			{
				if (_P_ID2Device == null)
					_P_ID2Device = new Dictionary<int,PrinterDevice>();
				if (!_P_ID2Device.ContainsKey(p_id))
					_P_ID2Device[p_id] = PrinterDevice.Load(p_id);

				return _P_ID2Device[p_id];
			}
		}

		public static PrinterDirUser Load(ObtavelDatabase pdb,
			int p_id, string deviceUserKey, DirUser.UserAccountType accountType, string sUserName)
		{
			// An exact match on the last device user key for this printer wins; the stored
			// DirUserID then chooses the user.
			pdb.DotSql.Select.All.From.Tbl(DbTable).Where.Fld(DbFld.P_ID).EQ.Val(p_id).And.Fld(DbFld.LastDeviceUserKey).EQ.Val(deviceUserKey).GetReader();
			if (pdb.Read())
				return new PrinterDirUser(pdb.ReadInt0(DbFld.IID), p_id, pdb.ReadInt0(DbFld.DirUserID))
				{
					Status = (PrinterDirUserStatus)pdb.ReadInt0(DbFld.Status),
					LastDeviceUserKey = pdb.ReadStrN(DbFld.LastDeviceUserKey),
					FirstReceived = pdb.ReadDtn(DbFld.FirstReceived),
					LastReceived = pdb.ReadDtn(DbFld.LastReceived),
					LastSync = pdb.ReadDtn(DbFld.LastSync),
					ColorCount = pdb.ReadIntN(DbFld.ColorCount),
					MonoCount = pdb.ReadIntN(DbFld.MonoCount),
					ScanCount = pdb.ReadIntN(DbFld.ScanCount),
					_DirUser = DirUser.Load(pdb.ReadInt0(DbFld.DirUserID))
				};
			PrinterDevice pd = GetPrinterDevice(pdb, p_id);
			// If it's OkiPjlDevice, always do a name match...
			/* ...and update Okis if authen user can be found. So it supposed to
			 * be a name match when the user account is found at the point of adding a new one. */
			string name = string.IsNullOrEmpty(sUserName) ? deviceUserKey : sUserName;
			// The third argument is true both for Oki PJL devices and for System accounts.
			DirUser du = DirUser.Load(name, accountType, pd is OkiPjlDevice || accountType == DirUser.UserAccountType.System);
			// Null means no matching user, and the caller then stores nothing.
			if (du == null) return null;
			return PrinterDirUser.Load(pdb, p_id, du);
		}

		public static void Save(ObtavelDatabase pdb,
			int iP_ID, string deviceUserKey, DirUser.UserAccountType accountType, string userName, DateTime dtReceived, int iColorCount, int iMonoCount, int iScanCount, string sData)
		{
			// Reports that resolve to no user are dropped silently.
			PrinterDirUser pdu = PrinterDirUser.Load(pdb, iP_ID, deviceUserKey, accountType, userName);
			if (pdu != null)
			{
				pdb.BeginTransaction();
				try
				{
					// Add/update PrinterDirUserLogs
					if ((pdu.ColorCount != iColorCount || pdu.MonoCount != iMonoCount))
					{
						PrinterDirUserLogs pdls = PrinterDirUserLogs.Insert(pdb, pdu, dtReceived, iColorCount, iMonoCount, iScanCount);

						// Update last printing
						pdu.DirUser.LastPrinting = dtReceived;
						pdu.DirUser.Save();
						
						// Update monthly usage
						if ((pdu.LastReceived ?? dtReceived) < pdls.Received) // in time order
						{
							// The stored counters become the previous snapshot; null counts are
							// treated as 0.
							PrinterDirUserLogs plsPrev = new PrinterDirUserLogs(0, iP_ID, null, pdu.DirUserId, null, (DateTime)pdu.LastReceived, pdu.ColorCount ?? 0, pdu.MonoCount ?? 0, pdu.ScanCount ?? 0);
							// The loop visits the first day of every month from the previous
							// snapshot's month to the new one, inclusive. For example, a previous
							// report in month 11 and a new one in month 1 of the next year gives
							// three iterations: 11, 12 and 1.
							for (DateTime dtFrom = new DateTime(plsPrev.Received.Year, plsPrev.Received.Month, 1), dtTo = new DateTime(pdls.Received.Year, pdls.Received.Month, 1); dtFrom <= dtTo; dtFrom = dtFrom.AddMonths(1))
							{
								int iCCDelta, iMCDelta, iSCDelta;
								JobLogUsage.GetPrinterDirUserLogsCounts(plsPrev, pdls, dtFrom.Year, dtFrom.Month, out iCCDelta, out iMCDelta, out iSCDelta);
								// Months with no positive color or mono delta are skipped, even
								// when scans changed.
								if (iCCDelta > 0 || iMCDelta > 0)
									DirUserUsage.Add(pdb, pdu.DirUserId, dtFrom, iCCDelta, iMCDelta, iSCDelta);
							}
						}
					}
					
					// Update PrinterDirUser
					pdu.LastReceived = dtReceived;
					pdu.ColorCount = iColorCount;
					pdu.MonoCount = iMonoCount;
					pdu.ScanCount = iScanCount;
					// A System account report always reactivates the link.
					if (accountType == DirUser.UserAccountType.System)
						pdu.Status = PrinterDirUserStatus.Active;
					pdu.Save(pdb);

					pdb.CommitTransaction();
				}
				catch (Exception ex)
				{
					// Rollback undoes the log, usage and link updates made on pdb before the
					// exception is passed on.
					pdb.RollbackTransaction();
					throw ex;
				}
			}
		}

		public bool RequiresSync(VarValLog vvIsColorDisabled)
		{
			// && binds tighter than ||, so a null vvIsColorDisabled simply drops the last test.
			// Any user timestamp or color-disabled change newer than LastSync forces a sync. A
			// comparison with a null operand is false, so a missing user timestamp never forces
			// one.
			return LastSync == null || DirUser.LastPrinting > LastSync || DirUser.LastSync > LastSync || DirUser.LastEdit > LastSync || vvIsColorDisabled != null && vvIsColorDisabled.dt > LastSync;
		}
	}
}
