/*
 * Computes per-day usage for each printer id and data key from logged counter readings, keeps it
 * in a static cache, and can also store it in a UsageLog table. GetKeys builds the comma-separated
 * key list that the loaders pass to the VarLog readers. The full loaders reduce the readings to
 * one snapshot per printer, key and day. UpdateCache turns rises between consecutive snapshots
 * into day usage through SetDayUsage, which fills the shared cache that GetDayUsage reads. The
 * Database helpers and SqlBulkInsert touch the table only when dbCaching is on, and LoadCache uses
 * dtnLoaded to decide when to rebuild.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Text;

namespace OBTAVEL.Common.Data {
public class UsageLog {

	/// <summary>
	/// Collects the keys of every group and field found under the type 2 subkeys of key element
	/// 4390, then joins them with commas. If no subkey matches, the result is an empty string.
	/// </summary>
	public static string GetKeys () {

		// add all the new trend keys, if any
		OBTAVEL.DataDict.KeyElement trendKey = ObtavelConfig.datadict.GetKey(4390);
		// Used as a set: assigning 1 overwrites instead of throwing, so a key that appears under
		// several groups is written out once.
		Dictionary<int, int> dKeys = new Dictionary<int, int>();   // key results

		foreach (OBTAVEL.DataDict.KeyElement sub in trendKey.alSubkeys) {
			// Trend Fields
			if (sub.iType == 2) {
				foreach (OBTAVEL.DataDict.KeyElement grp in sub.alSubVars) {
					dKeys[grp.iKey] = 1;
					foreach (OBTAVEL.DataDict.KeyElement fld in grp.alSubVars) {
						dKeys[fld.iKey] = 1;
					}
				}
			}
		}
		StringBuilder sb = new StringBuilder();
		foreach (int k in dKeys.Keys) {
			// The comma goes only between items, so there is no leading or trailing separator.
			if (sb.Length>0)
				sb.Append(',');
			sb.Append(k);
		}
		return sb.ToString();
	}

	/// <summary>
	/// One full row of the table, as produced by ReadAll.
	/// </summary>
	public class Item {
		public int p_id;
		public int key;
		public int yymmddhh;
		public int usage;
	}
	/// <summary>
	/// A partial row returned by Read; the printer and key are fixed by that query's filter.
	/// </summary>
	public class ItemUsage {
		public int yymmddhh;
		public int usage;
	}
	public static class Database {
		public const string table = "UsageLog";
	
		/// <summary>
		/// The primary key on P_ID, Key and YYMMDDHH allows only one usage value per printer, key
		/// and day stamp.
		/// </summary>
		public static void AddTable (PSVCore.DbSchema dbs) {
			dbs.AddTable(new PSVCore.DbTable(table)
				.AddField("P_ID", PSVCore.DType.Int)
				.AddField("Key", PSVCore.DType.Int)
				.AddField("YYMMDDHH", PSVCore.DType.Int)
				.AddField("Usage", PSVCore.DType.Int)
				.AddPK(new List<string>(){"P_ID", "Key", "YYMMDDHH" }));
		}
		/// <summary>
		/// An empty buffer whose column order matches the table. SqlBulkInsert.Add fills rows by
		/// position, so its object arrays must follow P_ID, Key, YYMMDDHH, Usage.
		/// </summary>
		public static DataTable GetDataTable() {
			DataTable dtab = new DataTable() {
				Columns = { { "P_ID", typeof(int) }, { "Key", typeof(int) }, { "YYMMDDHH", typeof(int) }, { "Usage", typeof(int) } }
			};
			return dtab;
		}
		/// <summary>
		/// Returns whatever Exec reports; IsertUsageLogs treats any result other than 1 as a failed
		/// insert.
		/// </summary>
		public static int Insert (PSVCore.ObtavelDatabase pdb, int p_id, int key, int yymmddhh, int usage) {
			return pdb.Insert(table, "P_ID", p_id, "Key", key, "YYMMDDHH", yymmddhh, "Usage", usage).Exec();
		}
		/// <summary>
		/// An iterator: the query runs only when enumeration starts, and rows come from pdb's
		/// current reader, ordered by day stamp, as the caller iterates.
		/// </summary>
		public static IEnumerable<ItemUsage> Read (PSVCore.ObtavelDatabase pdb, int p_id, int key) {
			pdb.DotSql.Select.Fld("YYMMDDHH").CM.Fld("Usage")
				.From.Tbl(table)
				.Where.Fld("P_ID").EQ.Int(p_id).And.Fld("Key").EQ.Int(key)
				.OrderBy.Fld("YYMMDDHH").GetReader();

			while (pdb.Read()) {
				yield return new ItemUsage() {
					yymmddhh = pdb.ReadInt("YYMMDDHH"),
					usage = pdb.ReadInt("Usage")
				};
			}
			yield break;
		}
		/// <summary>
		/// The same lazy reading, over every row of the table with no filter and no ordering.
		/// </summary>
		public static IEnumerable<Item> ReadAll (PSVCore.ObtavelDatabase pdb) {
			pdb.DotSql.Select.All.From.Tbl(table).GetReader();
			while (pdb.Read()) {
				yield return new Item() {
					p_id = pdb.ReadInt("P_ID"),
					key = pdb.ReadInt("Key"),
					yymmddhh = pdb.ReadInt("YYMMDDHH"),
					usage = pdb.ReadInt("Usage")
				};
			}
			yield break;
		}
	}

	public class Data {
		public static bool dbCaching = false; // Enableing this will cause a lot of Inserts over a day, and more when updated early in the morning.
		private static int countLoaded = 0;
		/// <summary>
		/// Cache shaped as printer id, then key, then day stamp from DT2YYMMDD00, then usage.
		/// SetDayUsage fills it, GetDayUsage reads it, and the enumerable ProcessVarLogAll and
		/// LoadAllFromDb replace it.
		/// </summary>
		static SortedDictionary<int, SortedDictionary<int, SortedDictionary<int, int>>> dP2K2D2Usage = null;
		static bool bInMem = true;		// faster and don't load per printer
		/// <summary>
		/// Time of the last completed full load; LoadCache compares its calendar date with today's.
		/// </summary>
		public static DateTime? dtnLoaded = null;

		/// <summary>
		/// Rebuilds when forced, when nothing has been loaded yet, or when the last load was on
		/// another calendar date. For example, a load at 23:50 followed by a call at 00:05 reloads.
		/// bArchivedDeleted also brings in readings from archived printers.
		/// </summary>
		public static void LoadCache (PSVCore.ObtavelDatabase pdb, bool bInteractive, bool bReloadCache, bool bArchivedDeleted) {
			// Load if: necessary and not after today
			if (bReloadCache || !dtnLoaded.HasValue || DateTime.Now.Date != dtnLoaded.Value.Date) {
				ProcessVarLogAll(pdb, GetKeys(), bInteractive, bArchivedDeleted);
			}
		}

		/// <summary>
		/// Returns the usage for dt's calendar day. With bInMem on, the first call builds the whole
		/// cache and any unknown printer or key gives 0. With it off, a missing printer or key is
		/// filled by walking that pair's log. A day with no entry also gives 0, so 0 can mean
		/// either no usage or no data.
		/// </summary>
		public static int GetDayUsage (PSVCore.ObtavelDatabase pdb, int p_id, int key, DateTime dt, bool bInteractive, bool bArchivedDeleted) {
			// If LoadCache has already run, the map is non-null and no second load happens here.
			if (dP2K2D2Usage == null) {
				dP2K2D2Usage = new SortedDictionary<int, SortedDictionary<int, SortedDictionary<int, int>>>();
				if (bInMem)
					ProcessVarLogAll(pdb, GetKeys(), bInteractive, bArchivedDeleted);
			}
			if (!dP2K2D2Usage.ContainsKey(p_id)) {
				if (bInMem)
					return 0;
				dP2K2D2Usage[p_id] = new SortedDictionary<int, SortedDictionary<int, int>>();
			}
			SortedDictionary<int, SortedDictionary<int, int>> dP2K2D2 = dP2K2D2Usage[p_id];

			if (!dP2K2D2.ContainsKey(key)) {
				if (bInMem)
					return 0;
				dP2K2D2[key] = GetUsageLog(pdb, p_id, key, bInteractive);
			}
			SortedDictionary<int, int> dK2D2 = dP2K2D2[key];
			
			// Builds the same day stamp that UpdateCache and ProcessVarLog use as keys.
			int day = PSVCore.DateTimeUtil.DT2YYMMDD00(dt);

			if (!dK2D2.ContainsKey(day)) {
				return 0; // don't exist yet, current day
			}
			return dK2D2[day];
		}

		/// <summary>
		/// Needs the cache to exist already; the loaders create it before calling this. It returns
		/// true only when the day is new, which UpdateCache relies on to queue exactly one table
		/// row per day. A repeated day with the same value returns false.
		/// </summary>
		public static bool SetDayUsage (int p_id, int key, int day0, int usage, int today0) {
			if (!dP2K2D2Usage.ContainsKey(p_id)) {
				dP2K2D2Usage[p_id] = new SortedDictionary<int,SortedDictionary<int,int>>();
			}
			SortedDictionary<int, SortedDictionary<int, int>> dP2K2D2 = dP2K2D2Usage[p_id];

			if (!dP2K2D2.ContainsKey(key)) {
				dP2K2D2[key] = new SortedDictionary<int, int>();
			}
			SortedDictionary<int, int> dK2D2 = dP2K2D2[key];

			if (!dK2D2.ContainsKey(day0)) {
				dK2D2[day0] = usage;
				return true; //inserted
			} else {
				// A different value for a past day throws; for example, stored 40 and offered 45.
				// For today's stamp the first value, 40, is kept and false is returned.
				if (dK2D2[day0] != usage && day0 != today0) {
					throw new ApplicationException("Calculated usage changed?");
				}
				return false;
			}
		}

		/// <summary>
		/// walk varlog for total usage for this machine/key
		/// </summary>
		/// <param name="pdb"></param>
		/// <param name="p_id"></param>
		/// <param name="key"></param>
		/// <param name="bDebug"></param>
		/// <returns></returns>
		public static SortedDictionary<int, int> GetUsageLog (PSVCore.ObtavelDatabase pdb, int p_id, int key, bool bDebug) {
			SortedDictionary<int, int>dDay2Usage = new SortedDictionary<int,int>();
			if (bDebug)
				PSVCore.Web.Hx.w("<hr>Reading usage data for p_id: " + p_id + " key: " + key + "\r\n");

			// With dbCaching on, stored rows are tried first. The log is walked only when none are
			// found.
			if (dbCaching) {
				foreach (var ui in UsageLog.Database.Read(pdb, p_id, key)) {
					dDay2Usage[ui.yymmddhh] = ui.usage;
				}
			}
			if (dDay2Usage.Count == 0) {
				ProcessVarLog(pdb, p_id, key, dDay2Usage, bDebug);
			}
			return dDay2Usage;
		}
		/// <summary>
		/// Adds up the drops between readings as usage, booking each drop on the day of the earlier
		/// reading. With dbCaching on, it then writes the result to the table.
		/// </summary>
		private static void ProcessVarLog (PSVCore.ObtavelDatabase pdb, int p_id, int key, SortedDictionary<int, int>dDay2Usage, bool bDebug) {
			VarLog.ValIntDt valCur = null;
			foreach (VarLog.ValIntDt valNew in VarLog.ReadInts(pdb, p_id, key, null, null, true)) {
				if (bDebug)
					PSVCore.Web.Hx.w("<li>" + PSVCore.DateTimeUtil.DateTimeStr(valNew.dt) + " = " + valNew.value + "<br>\r\n");

				if (valCur != null) {
					// Trace: readings 80, 75, 75, 70 give change 5 (valCur becomes 75), then 0
					// (ignored), then 5, so 10 in total.
					int change = valCur.value - valNew.value;
					if (change > 0) {
						int day0 = PSVCore.DateTimeUtil.DT2YYMMDD00(valCur.dt);
						dDay2Usage[day0] = dDay2Usage.ContainsKey(day0) ? (dDay2Usage[day0] + change) : (change);
						// valCur moves only after a drop. After a rise such as 70 to 100, the
						// reference stays at 70 until a later reading falls below it.
						valCur = valNew;
					} else if (change < 0) {
						if (bDebug)
							PSVCore.Web.Hx.w("<p>Bad Data? Prev: " + PSVCore.DateTimeUtil.DateTimeStr(valNew.dt) + " = " + valNew.value + " Change=" + change);
					}
				} else
					valCur = valNew;
			}
			if (dbCaching) {
				IsertUsageLogs(pdb, p_id, key, dDay2Usage, bDebug);
			}
		}

		/// <summary>
		/// Resets the cache, then only counts and times the rows from the two readers. No usage is
		/// stored, so the cache is empty afterwards.
		/// </summary>
		public static void LoadAllFromDb (PSVCore.ObtavelDatabase pdb, string csvKeys, bool bInteractive) {
			dP2K2D2Usage = new SortedDictionary<int, SortedDictionary<int, SortedDictionary<int, int>>>();
			DateTime dts = DateTime.Now;
			int countTL;
			PSVCore.Web.Hx.wf("<p>Reading TL ...");
			countTL = 0;
			foreach (VarLog vl in VarLog.ReadAllTL4(pdb, csvKeys)) {
				countTL++;
			}
			PSVCore.Web.Hx.wf("Done. Total: " + countTL + " Time: " + PSVCore.DateTimeUtil.ElapesedTime(dts));

			dts = DateTime.Now;
			PSVCore.Web.Hx.wf("<p>Reading VL ...");
			countTL = 0;
			foreach (VarLogInt vl in VarLog.ReadAllVL4(pdb, csvKeys)) {
				countTL++;
			}
			PSVCore.Web.Hx.wf("Done. Total: " + countTL + " Time: " + PSVCore.DateTimeUtil.ElapesedTime(dts));
		}

		/// <summary>
		/// Switch to string values
		/// </summary>
		/// <param name="pdb"></param>
		/// <param name="csvKeys"></param>
		/// <param name="bInteractive"></param>
		public static void ProcessVarLogStrAll (PSVCore.ObtavelDatabase pdb, string csvKeys, bool bInteractive) {
			// Unlike the enumerable loader, this keeps existing cache entries. SetDayUsage then
			// throws if a recomputed past day disagrees with what is stored.
			if (dP2K2D2Usage == null) {
				dP2K2D2Usage = new SortedDictionary<int, SortedDictionary<int, SortedDictionary<int, int>>>();
			}

			if (bInteractive)
				PSVCore.Web.Hx.wf("<p>Reading Logs All...");

			SortedDictionary<int, SortedDictionary<int, SortedDictionary<int, VarLog>>> dP_ID2Key2Day2VL = new SortedDictionary<int,SortedDictionary<int,SortedDictionary<int,VarLog>>>();
			int countTL = 0;
			DateTime dts = DateTime.Now;

			int countDistinct = 0;
			foreach (VarLog vl in VarLog.ReadAllTL4(pdb, csvKeys)) {
				countTL++;
				// In interactive mode, every millionth row aborts with an exception if the web
				// client has gone, and otherwise writes progress.
				if (bInteractive && countTL % 1000000 == 0) {
					if (!PSVCore.Web.Hx.IsClientConnected) {
						throw new ApplicationException("Client Disconnected");
					}
					PSVCore.Web.Hx.wf("<li>Read: " + countTL + " Time: " + PSVCore.DateTimeUtil.ElapesedTime(dts));
				}
				if (!dP_ID2Key2Day2VL.ContainsKey(vl.printer)) {
					dP_ID2Key2Day2VL[vl.printer] = new SortedDictionary<int, SortedDictionary<int, VarLog>>();
				}
				SortedDictionary<int, SortedDictionary<int, VarLog>> dK2Day2VL = dP_ID2Key2Day2VL[vl.printer];

				if (!dK2Day2VL.ContainsKey(vl.key)) {
					dK2Day2VL[vl.key] = new SortedDictionary<int, VarLog>();
				}
				SortedDictionary<int, VarLog> dDay2VL = dK2Day2VL[vl.key];
				// Groups readings by DT2Days day number and keeps the earliest reading of each day
				// as that day's snapshot.
				int day0 = PSVCore.DateTimeUtil.DT2Days(vl.datetime);
				if (!dDay2VL.ContainsKey(day0)) {
					dDay2VL[day0] = vl;
					countDistinct++;
				} else if (dDay2VL[day0].datetime > vl.datetime) {
					dDay2VL[day0] = vl; // earliest one of the day
				}
			} //foreach TL
			if (bInteractive)
				PSVCore.Web.Hx.wf("<p>Total Read: " + countTL + " Device/Days: " + countDistinct + " Time: " + PSVCore.DateTimeUtil.ElapesedTime(dts) + " Updating cache...");
			// This call resolves to the VarLog overload, which parses the string values.
			UpdateCache(pdb, bInteractive, dP_ID2Key2Day2VL, dts);
			if (bInteractive)
				PSVCore.Web.Hx.wf("<p>Done. Time: " + PSVCore.DateTimeUtil.ElapesedTime(dts));
			dtnLoaded = DateTime.Now;
		}
		/// <summary>
		/// Reads ReadAllVL4 integer rows, groups them by Secs2Days of t, and keeps the latest
		/// reading per day. Like the string loader, it keeps any existing cache.
		/// </summary>
		public static void ProcessVarLogAll_old (PSVCore.ObtavelDatabase pdb, string csvKeys, bool bInteractive) {
			if (dP2K2D2Usage == null) {
				dP2K2D2Usage = new SortedDictionary<int, SortedDictionary<int, SortedDictionary<int, int>>>();
			}

			if (bInteractive)
				PSVCore.Web.Hx.wf("<p>Reading Logs All...");

			SortedDictionary<int, SortedDictionary<int, SortedDictionary<int, VarLogInt>>> dP_ID2Key2Day2VL = new SortedDictionary<int,SortedDictionary<int,SortedDictionary<int,VarLogInt>>>();
			int countTL = 0;
			DateTime dts = DateTime.Now;

			int countDistinct = 0;
			foreach (VarLogInt var in VarLog.ReadAllVL4(pdb, csvKeys)) {
				countTL++;
				if (bInteractive && countTL % 1000000 == 0) {
					if (!PSVCore.Web.Hx.IsClientConnected) {
						throw new ApplicationException("Client Disconnected");
					}
					PSVCore.Web.Hx.wf("<li>Read: " + countTL + " Time: " + PSVCore.DateTimeUtil.ElapesedTime(dts));
				}
				if (!dP_ID2Key2Day2VL.ContainsKey(var.printer)) {
					dP_ID2Key2Day2VL[var.printer] = new SortedDictionary<int, SortedDictionary<int, VarLogInt>>();
				}
				SortedDictionary<int, SortedDictionary<int, VarLogInt>> dK2Day2VL = dP_ID2Key2Day2VL[var.printer];

				if (!dK2Day2VL.ContainsKey(var.key)) {
					dK2Day2VL[var.key] = new SortedDictionary<int, VarLogInt>();
				}
				SortedDictionary<int, VarLogInt> dDay2VL = dK2Day2VL[var.key];
				int day0 = PSVCore.DateTimeUtil.Secs2Days(var.t);
				if (!dDay2VL.ContainsKey(day0)) {
					dDay2VL[day0] = var;
					countDistinct++;
				} else if (dDay2VL[day0].t < var.t) {
					dDay2VL[day0] = var; // latest one of the day
				}
			} //foreach TL
			if (bInteractive)
				PSVCore.Web.Hx.wf("<p>Total Read: " + countTL + " Device/Days: " + countDistinct + " Time: " + PSVCore.DateTimeUtil.ElapesedTime(dts) + " Updating cache...");
			UpdateCache(pdb, bInteractive, dP_ID2Key2Day2VL, dts);
			if (bInteractive)
				PSVCore.Web.Hx.wf("<p>Done. Time: " + PSVCore.DateTimeUtil.ElapesedTime(dts));
			dtnLoaded = DateTime.Now;
		}
		/// <summary>
		/// Chooses the source: live readings only, or live readings followed by archived ones when
		/// bArchivedDeleted is set. Both sources are lazy, so the reading happens inside the
		/// processing loop.
		/// </summary>
		public static void ProcessVarLogAll (PSVCore.ObtavelDatabase pdb, string csvKeys, bool bInteractive, bool bArchivedDeleted) {
			IEnumerable<VarLogInt> enumVarLogInts = bArchivedDeleted ? ReadAllPlusDeleted(pdb, csvKeys) : VarLog.ReadAllInt(pdb, csvKeys);
			ProcessVarLogAll(pdb, bInteractive, enumVarLogInts);
		}
		/// <summary>
		/// Live rows are exhausted before archived rows start. Both feed the same grouping, so a
		/// printer present in both ends up as one series.
		/// </summary>
		private static IEnumerable<VarLogInt> ReadAllPlusDeleted (PSVCore.ObtavelDatabase pdb, string csvKeys) {
			foreach (VarLogInt vli in VarLog.ReadAllInt(pdb, csvKeys)) {
				yield return vli;
			}
			foreach (VarLogInt vli in ArchiveAndDeletePrinters.ReadVarLogs(csvKeys)) {
				yield return vli;
			}
		}
		public static void ProcessVarLogAll (PSVCore.ObtavelDatabase pdb, bool bInteractive, IEnumerable<VarLogInt> enumVarLogInts) {
			// The cache is replaced first. A failure partway through, such as a client disconnect,
			// leaves a partial cache and dtnLoaded at its previous value.
			dP2K2D2Usage = new SortedDictionary<int, SortedDictionary<int, SortedDictionary<int, int>>>();
			if (bInteractive)
				PSVCore.Web.Hx.wf("<p>Reading Logs All...");

			SortedDictionary<int, SortedDictionary<int, SortedDictionary<int, VarLogInt>>> dP_ID2Key2Day2VL = new SortedDictionary<int, SortedDictionary<int, SortedDictionary<int, VarLogInt>>>();
			int countTL = 0;
			int countDistinct = 0;
			DateTime dts = DateTime.Now;
			foreach (VarLogInt var in enumVarLogInts) {
				if (var.value != 0) {	// all varlog values just after a scan is zero (by design)
					countTL++;
					if (bInteractive && countTL % 1000000 == 0) {
						if (!PSVCore.Web.Hx.IsClientConnected) {
							throw new ApplicationException("Client Disconnected");
						}
						PSVCore.Web.Hx.wf("<li>Read: " + countTL + " Time: " + PSVCore.DateTimeUtil.ElapesedTime(dts));
					}
					if (!dP_ID2Key2Day2VL.ContainsKey(var.printer)) {
						dP_ID2Key2Day2VL[var.printer] = new SortedDictionary<int, SortedDictionary<int, VarLogInt>>();
					}
					SortedDictionary<int, SortedDictionary<int, VarLogInt>> dK2Day2VL = dP_ID2Key2Day2VL[var.printer];

					if (!dK2Day2VL.ContainsKey(var.key)) {
						dK2Day2VL[var.key] = new SortedDictionary<int, VarLogInt>();
					}
					SortedDictionary<int, VarLogInt> dDay2VL = dK2Day2VL[var.key];
					// Among readings on the same day, the later t wins. On equal t the higher
					// value wins; for example, 50 and 55 at the same second keep 55.
					int day0 = PSVCore.DateTimeUtil.Secs2Days(var.t);
					if (!dDay2VL.ContainsKey(day0)) {
						dDay2VL[day0] = var;
						countDistinct++;
					} else if (dDay2VL[day0].t < var.t || (dDay2VL[day0].t == var.t && dDay2VL[day0].value < var.value)) {
						dDay2VL[day0] = var; // latest timestamp and highest value
					}
				}
			} //foreach TL
			if (bInteractive)
				PSVCore.Web.Hx.wf("<p>Total Read: " + countTL + " Device/Days: " + countDistinct + " Time: " + PSVCore.DateTimeUtil.ElapesedTime(dts) + " Updating cache...");
			UpdateCache(pdb, bInteractive, dP_ID2Key2Day2VL, dts);
			if (bInteractive)
				PSVCore.Web.Hx.wf("<p>Done. Time: " + PSVCore.DateTimeUtil.ElapesedTime(dts));
			dtnLoaded = DateTime.Now;
		}

		/// <summary>
		/// Walks each printer and key's daily snapshots in ascending day order. The first snapshot
		/// is the baseline, and each rise over the previous snapshot becomes usage.
		/// </summary>
		private static void UpdateCache (PSVCore.ObtavelDatabase pdb, bool bInteractive, SortedDictionary<int, SortedDictionary<int, SortedDictionary<int, VarLogInt>>> dP_ID2Key2Day2VL, DateTime dtStart) {
			int count = 0;
			int today0 = PSVCore.DateTimeUtil.DT2YYMMDD00(DateTime.Now);
			SqlBulkInsert sbi = dbCaching ? new SqlBulkInsert(pdb, UsageLog.Database.table, UsageLog.Database.GetDataTable()) : null;
			
			foreach (SortedDictionary<int, SortedDictionary<int, VarLogInt>> dK2Day2VL in dP_ID2Key2Day2VL.Values) {
				foreach (SortedDictionary<int, VarLogInt> dDay2VL in dK2Day2VL.Values) {
					bool bFirst = true;
					int prevValue = 0;
					foreach (VarLogInt vl in dDay2VL.Values) {
						// Trace: snapshots 100, 130, 120, 150 give 30 on the second day, nothing
						// on the third, and 30 on the fourth. A fall only resets prevValue.
						if (!bFirst && vl.value > prevValue) {
							// Usage is booked on the later snapshot's calendar day, taken from its
							// datetime, not on the day number used for grouping.
							int day0 = PSVCore.DateTimeUtil.DT2YYMMDD00(vl.datetime);
							int usage = vl.value - prevValue;
							if (usage > 0 && SetDayUsage(vl.printer, vl.key, day0, usage, today0)) {
								if (dbCaching) {
									sbi.Add(new object[] { vl.printer, vl.key, day0, usage });
								}
								count++;
								// In interactive mode, every 100000 updates checks the client and
								// flushes queued rows, which limits how many rows the buffer
								// holds.
								if (bInteractive && count % 100000 == 0) {
									if (!PSVCore.Web.Hx.IsClientConnected) {
										throw new ApplicationException("Client Disconnected");
									}
									if (dbCaching)
										sbi.Insert();
									PSVCore.Web.Hx.wf("<li>Updated: " + count + " Time: " + PSVCore.DateTimeUtil.ElapesedTime(dtStart));
								}
							}
						}
						bFirst = false;
						prevValue = vl.value;
					}
				}
			}
			// Sends the rows queued since the last periodic flush.
			if (dbCaching)
				sbi.Insert();
			if (bInteractive)
				PSVCore.Web.Hx.wf("<p>Updated: " + count + " Time: " + PSVCore.DateTimeUtil.ElapesedTime(dtStart));

		} //UpdateCache
		/// <summary>
		/// The same day-difference walk as the VarLogInt overload, over string readings.
		/// </summary>
		private static void UpdateCache (PSVCore.ObtavelDatabase pdb, bool bInteractive, SortedDictionary<int, SortedDictionary<int, SortedDictionary<int, VarLog>>> dP_ID2Key2Day2VL, DateTime dtStart) {
			int count = 0;
			int today0 = PSVCore.DateTimeUtil.DT2YYMMDD00(DateTime.Now);
			SqlBulkInsert sbi = dbCaching ? new SqlBulkInsert(pdb, UsageLog.Database.table, UsageLog.Database.GetDataTable()) : null;

			foreach (SortedDictionary<int, SortedDictionary<int, VarLog>> dK2Day2VL in dP_ID2Key2Day2VL.Values) {
				foreach (SortedDictionary<int, VarLog> dDay2VL in dK2Day2VL.Values) {
					bool bFirst = true;
					int prevValue = 0;
					foreach (VarLog vl in dDay2VL.Values) {	//values are already in increasing time order
						int valInt;
						// Unparsable values are skipped entirely and never become the baseline, so
						// the next numeric snapshot is compared with the last numeric one.
						if (int.TryParse(vl.value, out valInt)) {
							if (!bFirst && valInt > prevValue) {
								int day0 = PSVCore.DateTimeUtil.DT2YYMMDD00(vl.datetime);
								int usage = valInt - prevValue;
								if (usage > 0 && SetDayUsage(vl.printer, vl.key, day0, usage, today0)) {
									if (dbCaching) {
										sbi.Add(new object[] { vl.printer, vl.key, day0, usage });
									}
									count++;
									if (bInteractive && count % 100000 == 0) {
										if (!PSVCore.Web.Hx.IsClientConnected) {
											throw new ApplicationException("Client Disconnected");
										}
										if (dbCaching)
											sbi.Insert();
										PSVCore.Web.Hx.wf("<li>Updated: " + count + " Time: " + PSVCore.DateTimeUtil.ElapesedTime(dtStart));
									}
								}
							} //if
							bFirst = false;
							prevValue = valInt;
						}
					}
				}
			}
			if (dbCaching)
				sbi.Insert();
			if (bInteractive)
				PSVCore.Web.Hx.wf("<p>Updated: " + count + " Time: " + PSVCore.DateTimeUtil.ElapesedTime(dtStart));

		} //UpdateCache

		/// <summary>
		/// Writes each computed day to the table one insert at a time. Failed inserts are only
		/// logged, never thrown.
		/// </summary>
		private static void IsertUsageLogs (PSVCore.ObtavelDatabase pdb, int p_id, int key, SortedDictionary<int, int>dDay2Usage, bool bDebug) {

			int today0 = PSVCore.DateTimeUtil.DT2YYMMDD00(DateTime.Now);
			foreach (KeyValuePair<int,int> dy2usage in dDay2Usage) {
				if (bDebug)
					PSVCore.Web.Hx.w("<br># " + PSVCore.DateTimeUtil.DateStr(PSVCore.DateTimeUtil.YYMMDDHH2DT(dy2usage.Key)) + " : " + dy2usage.Value);
				// Today's entry is not written; SetDayUsage likewise lets today's value differ
				// without an error.
				if (dy2usage.Key != today0) {
					if (1 != UsageLog.Database.Insert(pdb, p_id, key, dy2usage.Key, dy2usage.Value)) {
						PSVCore.TraceUtil.LogMessage("Error UsageLog Insert(" + p_id + "," + key + "," + dy2usage.Key + ")");
					}
				}
			}
		}

		/// <summary>
		/// Buffers rows in a DataTable and pushes them to the server in batches with SqlBulkCopy
		/// over pdb's connection.
		/// </summary>
		private class SqlBulkInsert {
			private DataTable dtab;
			private PSVCore.ObtavelDatabase pdb;
			string tableName;

			public SqlBulkInsert (PSVCore.ObtavelDatabase pdb, string tableName, DataTable dtab) {
				this.pdb = pdb;
				this.dtab = dtab;
				this.tableName = tableName;
			}
			/// <summary>
			/// data must match the buffer's column order, or assigning ItemArray fails or fills the
			/// wrong columns.
			/// </summary>
			public void Add (object[] data) {
				var newRow = dtab.NewRow();
				newRow.ItemArray = data;
				dtab.Rows.Add(newRow);
			}
			public void Insert () {
				// A SqlConnection cannot run another command while a data reader is open on it, so
				// the shared reader is closed before the bulk copy.
				pdb.CloseReader(); // this connection was open above
				using (SqlBulkCopy bc = new SqlBulkCopy((SqlConnection)pdb.Connection)) {
					bc.DestinationTableName = tableName;
					bc.WriteToServer(dtab);
					// Clearing after each write lets UpdateCache's periodic flushes send each row
					// only once.
					dtab.Clear();
				}
			}
		}

	} // Data()
}// UsageLog()
}
