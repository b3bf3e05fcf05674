/*
 * Reads, inserts and deletes printer log rows, each holding a printer id, an integer key, a time
 * and a value. Most readers build a query with pdb.DotSql, start it with GetReader and then step
 * through rows with pdb.Read rather than a separate reader object, yielding one object per row.
 * Because they are iterators, no query runs until the caller starts enumerating. ReadInts, Insert,
 * DeletePrinterEntries and ReadStartDt choose between the VLI table (time as DateTimeUtil seconds,
 * integer value) and the VarLog table (DateTime, text value) by ObtavelConfig.UsingVLI. The TL
 * readers first look up PKDI entries and then map TL rows back to printer and key through them.
 */
using PSVCore;
using System;
using System.Collections.Generic;
using System.Text;

namespace OBTAVEL.Common.Data {
	/// <summary>Table VarLog [Printer, Key, DateTime, Value]</summary>
	public class VarLog {
		private class P_idKey { public int p_id, key; }

		/// <summary>
		/// One log row. The value is kept as text and may be null, since the readers fill it with
		/// ReadStrN.
		/// </summary>
		public int printer;
		public int key;
		public DateTime datetime;
		public String value;

		/// <summary>Keeps only characters that may appear in a list of ids, so the list can be placed in SQL</summary>
		private static string SafeCsv(string csv) {
			// Null or empty input is returned unchanged, so a null list stays null.
			if (String.IsNullOrEmpty(csv))
				return csv;
			StringBuilder sb = new StringBuilder(csv.Length);
			foreach (char c in csv) {
				// Every other character is dropped. For example, "1, 2;x" becomes "1, 2".
				if (Char.IsDigit(c) || c == ',' || c == '-' || c == ' ' || c == '\'')
					sb.Append(c);
			}
			return sb.ToString();
		} // SafeCsv

		/// <summary>Given printer ids, and keys as comma seperated values, returns a generator of VarLog objects</summary>
		public static IEnumerable<VarLog> Read(ObtavelDatabase pdb, string csvP_IDs, string csvKeys) {
			// Filters on both the printer list and the key list, and returns rows newest first.
			pdb.DotSql.Select.All.From.Tbl("VarLog").Where
				.Fld("Printer").In.LP.AddSql(SafeCsv(csvP_IDs)).RP.And
				.Fld("Key").In.LP.AddSql(SafeCsv(csvKeys)).RP
				.OrderBy.Fld("DateTime").Desc.GetReader();

			while (pdb.Read()) {
				VarLog vl = new VarLog();
				vl.printer = pdb.ReadInt0("Printer");
				vl.key = pdb.ReadInt0("Key");
				vl.datetime = pdb.ReadDt("DateTime");
				vl.value = pdb.ReadStrN("Value");
				yield return vl;
			}
		} // Read

		/// <summary>Given keys as comma seperated values, returns a generator of all VarLog records</summary>
		public static IEnumerable<VarLog> ReadAll(ObtavelDatabase pdb, string csvKeys) {
			// Same as Read but without the printer filter or any ordering, so row order is left to
			// the database.
			pdb.DotSql.Select.All.From.Tbl("VarLog").Where
				.Fld("Key").In.LP.AddSql(SafeCsv(csvKeys)).RP.GetReader();

			while (pdb.Read()) {
				VarLog vl = new VarLog();
				vl.printer = pdb.ReadInt0("Printer");
				vl.key = pdb.ReadInt0("Key");
				vl.datetime = pdb.ReadDt("DateTime");
				vl.value = pdb.ReadStrN("Value");
				yield return vl;
			}
		} // ReadAll

		/// <summary>Used when VarLog.Value is an Int: returns a generator of all VarLog records where Keys are csv</summary>
		public static IEnumerable<VarLogInt> ReadAllInt(ObtavelDatabase pdb, string csvKeys) {
			// Value is read first, so rows whose text is null or not an int are skipped before the
			// other columns are read. The time is turned into seconds with DT2Secs.
			pdb.DotSql.Select.All.From.Tbl("VarLog").Where.Fld("Key").In.LP.AddSql(SafeCsv(csvKeys)).RP.GetReader();

			String value;
			int intVal;
			while (pdb.Read()) {
				value = pdb.ReadStrN("Value");
				if (!int.TryParse(value, out intVal)) {
					continue;
				}
				yield return new VarLogInt {
					printer = pdb.ReadInt0("Printer"),
					key = pdb.ReadInt0("Key"),
					t = DateTimeUtil.DT2Secs(pdb.ReadDt("DateTime")),
					value = intVal
				};
			}
		}

		/// <summary>Used when VarLog.Value is an Int: returns a generator of all VarLog records where Keys are csv</summary>
		public static IEnumerable<VarLog> ReadAllVLI(ObtavelDatabase pdb, string csvKeys) {
			// Reads VLI, where the printer is in ID, the time is in TS as seconds and the value is
			// in Val as an int. Each is converted back to the VarLog shape, with the value as
			// decimal text.
			pdb.DotSql.Select.All.From.Tbl("VLI").Where.Fld("Key").In.LP.AddSql(SafeCsv(csvKeys)).RP.GetReader();

			while (pdb.Read()) {
				yield return new VarLog {
					printer = pdb.ReadInt0("ID"),
					key = pdb.ReadInt0("Key"),
					datetime = DateTimeUtil.Secs2DT(pdb.ReadInt("TS")),
					value = pdb.ReadInt("Val").ToString()
				};
			}
		} // ReadAllVLI

		/// <summary>Used when VarLog.Value is an Int: returns a generator of all VarLog records where Keys are csv</summary>
		public static IEnumerable<VarLog> ReadAllTL(ObtavelDatabase pdb, string csvKeys) {
			DateTime started = DateTime.Now;
			pdb.DotSql.Select.All.From.Tbl("PKDI").Where
				.Fld("Key").In.LP.AddSql(SafeCsv(csvKeys)).RP.And
				.Fld("D").EQ.Int(0).GetReader();
			StringBuilder iList = new StringBuilder();
			var iP_Id = new SortedDictionary<int, P_idKey>();
			int i;
			while (pdb.Read()) {
				// ... PKDI (I, P_ID, Key, Descr, D)
				i = pdb.ReadInt("I"); // 1, 2, 3
				iP_Id[i] = new P_idKey { p_id = pdb.ReadInt("P_ID"), key = pdb.ReadInt("Key") };
				if (iList.Length > 0) {
					iList.Append(',');
				}
				iList.Append(i);
			}
			PSVCore.Web.Hx.wf("<p>ReadAllTL: Is.len " + iList.Length + " time: " + DateTimeUtil.ElapesedTime(started));
			// iList holds only integers built above, so it is not passed through SafeCsv. It is
			// empty when no PKDI row matched.
			pdb.DotSql.Select.All.From.Tbl("TL").Where.Fld("I").In.LP.AddSql(iList.ToString()).RP.GetReader();

			while (pdb.Read()) {
				// ... TL (I, T, V)
				int iKey = pdb.ReadInt("I");
				P_idKey pk = iP_Id[iKey];
				yield return new VarLog {
					printer = pk.p_id,
					key = pk.key,
					datetime = DateTimeUtil.Secs2DT(pdb.ReadInt("T")),
					value = pdb.ReadInt("V").ToString()
				};
			}
		} // ReadAllTL

		/// <summary>
		/// Like ReadAllTL, but it fetches the whole TL table and drops unmatched rows in memory
		/// instead of filtering in SQL.
		/// </summary>
		public static IEnumerable<VarLog> ReadAllTL2(ObtavelDatabase pdb, string csvKeys) {
			DateTime started = DateTime.Now;
			pdb.DotSql.Select.All.From.Tbl("PKDI").Where
				 .Fld("Key").In.LP.AddSql(SafeCsv(csvKeys)).RP.And
				 .Fld("D").EQ.Int(0).GetReader();
			var iP_Id = new SortedDictionary<int, P_idKey>();
			int i;
			while (pdb.Read()) {
				// ... PKDI (I, P_ID, Key, Descr, D)
				i = pdb.ReadInt("I"); // 1, 2, 3
				iP_Id[i] = new P_idKey { p_id = pdb.ReadInt("P_ID"), key = pdb.ReadInt("Key") };
			}
			PSVCore.Web.Hx.wf("<p>ReadAllTL: i.count: " + iP_Id.Count + " time: " + DateTimeUtil.ElapesedTime(started));
			pdb.DotSql.Select.All.From.Tbl("TL").GetReader();

			while (pdb.Read()) {
				// ... TL (I, T, V)
				int iKey = pdb.ReadInt("I");
				if (!iP_Id.ContainsKey(iKey))
					continue;
				P_idKey pk = iP_Id[iKey];
				yield return new VarLog {
					printer = pk.p_id,
					key = pk.key,
					datetime = DateTimeUtil.Secs2DT(pdb.ReadInt("T")),
					value = pdb.ReadInt("V").ToString()
				};
			}
		} // ReadAllTL2		

		/// <summary>
		/// Also works in two steps, but a null or empty csvKeys removes both key filters: every
		/// PKDI row with D equal to 0 is loaded and the whole TL table is read.
		/// </summary>
		public static IEnumerable<VarLog> ReadAllTL4(ObtavelDatabase pdb, string csvKeys) {
			DateTime started = DateTime.Now;
			StringBuilder iList = new StringBuilder();
			var pdBld = pdb.DotSql.Select.All.From.Tbl("PKDI").Where.Fld("D").EQ.Int(0);
			if (!String.IsNullOrEmpty(csvKeys))
				pdBld = pdBld.And.Fld("Key").In.LP.AddSql(SafeCsv(csvKeys)).RP;
			pdBld.GetReader();
			var iP_Id = new SortedDictionary<int, P_idKey>();
			int i;
			while (pdb.Read()) {
				// ... PKDI (I, P_ID, Key, Descr, D)
				i = pdb.ReadInt("I"); // 1, 2, 3
				iP_Id[i] = new P_idKey { p_id = pdb.ReadInt("P_ID"), key = pdb.ReadInt("Key") };
				if (iList.Length > 0) {
					iList.Append(',');
				}
				// Each PKDI entry requests two TL ids, I+2 and I+3. For example, I 8 adds "10,11".
				iList.Append(i + 2); // T
				iList.Append(',');
				iList.Append(i + 3); // V
			}
			PSVCore.Web.Hx.wf("<p>ReadAllTL4: Is.len " + iList.Length + " time: " + DateTimeUtil.ElapesedTime(started));
			pdBld = pdb.DotSql.Select.All.From.Tbl("TL");
			if (!String.IsNullOrEmpty(csvKeys))
				pdBld = pdBld.Where.Fld("I").In.LP.AddSql(iList.ToString()).RP;
			pdBld.GetReader();

			int iMiss = 0;
			while (pdb.Read()) {
				// ... TL (I, T, V)
				int iKey = pdb.ReadInt("I");
				iKey -= iKey % 4;
				if (!iP_Id.ContainsKey(iKey)) {
					// Unmatched rows are counted and skipped instead of failing the lookup.
					iMiss++;
					continue;
				}
				P_idKey pk = iP_Id[iKey];
				yield return new VarLog {
					printer = pk.p_id,
					key = pk.key,
					datetime = DateTimeUtil.Secs2DT(pdb.ReadInt("T")),
					value = pdb.ReadInt("V").ToString()
				};
			}
			// Reached only once the caller enumerates to the end, because code after the loop in
			// an iterator runs only then.
			PSVCore.Web.Hx.wf("<p>Missing " + iMiss);
		} // ReadAllTL4		

		/// <summary>
		/// Reads VL directly. Each key requests K values key*10+2 and key*10+3, and integer
		/// division by 10 recovers the key. For example, key 5 requests 52 and 53, and both map
		/// back to 5.
		/// </summary>
		public static IEnumerable<VarLogInt> ReadAllVL4(ObtavelDatabase pdb, string csvKeys) {
			DateTime started = DateTime.Now;
			StringBuilder iList = new StringBuilder();
			if (!String.IsNullOrEmpty(csvKeys)) {
				// Entries go through int.Parse instead of SafeCsv. An empty or non-numeric entry
				// such as in "1,,2" throws FormatException when enumeration starts, while spaces
				// around a number are accepted.
				foreach (string id in csvKeys.Split(',')) {
					int a = int.Parse(id) * 10;
					if (iList.Length > 0) {
						iList.Append(',');
					}
					iList.Append(a + 2); // T
					iList.Append(',');
					iList.Append(a + 3); // V
				}
			}
			PSVCore.Web.Hx.wf("<p>ReadAllVL4: Is.len " + iList.Length + " time: " + DateTimeUtil.ElapesedTime(started));
			var pdBld = pdb.DotSql.Select.All.From.Tbl("VL");
			// With no keys, the whole VL table is read and T is kept as seconds.
			if (!String.IsNullOrEmpty(csvKeys))
				pdBld = pdBld.Where.Fld("K").In.LP.AddSql(iList.ToString()).RP;
			pdBld.GetReader();

			int iKey;
			while (pdb.Read()) {
				// ... VL (K, P, T, V)
				iKey = pdb.ReadInt("K");
				iKey /= 10;
				yield return new VarLogInt {
					printer = pdb.ReadInt("P"),
					key = iKey,
					t = pdb.ReadInt("T"),
					value = pdb.ReadInt("V")
				};
			}
		} // ReadAllVL4		

		/// <summary>
		/// One integer reading: its value, time and key. The printer is not included because the
		/// caller supplies p_id.
		/// </summary>
		public class ValIntDt { public int value; public DateTime dt; public int key; }

		public static IEnumerable<ValIntDt> ReadInts(ObtavelDatabase pdb, int p_id, String keys,
			DateTime? dtnFrom, DateTime? dtnTo, VarLogOptions sqlOptions) {
			int val;
			// With UsingVLI, it queries VLI and compares times as DT2Secs seconds. Otherwise it
			// queries VarLog by DateTime. The yield break ensures only one branch runs.
			if (ObtavelConfig.UsingVLI) {
				var pdBld = sqlOptions.useDistinct ? pdb.DotSql.Select.Distinct : pdb.DotSql.Select;
				pdBld = pdBld.Fld("Val").CM.Fld("TS").CM.Fld("ID").CM.Fld("Key")
				.From.Tbl("VLI").Where.Fld("Key").In.LP.AddSql(SafeCsv(keys)).RP;
				// dtnFrom is inclusive and dtnTo exclusive. A null bound leaves that side open.
				if (dtnFrom.HasValue)
					pdBld = pdBld.And.Fld("TS").GE.Val(DateTimeUtil.DT2Secs(dtnFrom.Value));
				if (dtnTo.HasValue)
					pdBld = pdBld.And.Fld("TS").LT.Val(DateTimeUtil.DT2Secs(dtnTo.Value));
				pdBld = pdBld.And.Fld("ID").EQ.Int(p_id);
				// A sortBy value other than these three adds no ORDER BY.
				switch (sqlOptions.sortBy) {
					case VarLogOptions.Sort.ByDateAscending: pdBld = pdBld.OrderBy.Fld("TS"); break;
					case VarLogOptions.Sort.ByDateDescending: pdBld = pdBld.OrderBy.Fld("TS").Desc; break;
					case VarLogOptions.Sort.ByPrinterThenTimeStamp: pdBld = pdBld.OrderBy.Fld("ID").CM.Fld("TS"); break;
				}
				pdBld.GetReader();
				while (pdb.Read()) {
					// Rows whose Val reads as null are skipped.
					int? iVal = pdb.ReadIntN("Val"); // string returned for devnull
					if (!iVal.HasValue) {
						continue;
					}
					yield return new ValIntDt {
						dt = DateTimeUtil.Secs2DT(pdb.ReadInt("TS")),
						key = pdb.ReadInt("Key"),
						value = iVal.Value
					};
				}
				yield break;
			}
			var pdBld2 = sqlOptions.useDistinct ? pdb.DotSql.Select.Distinct : pdb.DotSql.Select;
			pdBld2 = pdBld2.Fld("Value").CM.Fld("DateTime").CM.Fld("Printer").CM.Fld("Key")
			.From.Tbl("VarLog").Where.Fld("Key").In.LP.AddSql(SafeCsv(keys)).RP;
			if (dtnFrom.HasValue)
				pdBld2 = pdBld2.And.Fld("DateTime").GE.Val(dtnFrom);
			if (dtnTo.HasValue)
				pdBld2 = pdBld2.And.Fld("DateTime").LT.Val(dtnTo);
			pdBld2 = pdBld2.And.Fld("Printer").EQ.Int(p_id);
			switch (sqlOptions.sortBy) {
				case VarLogOptions.Sort.ByDateAscending: pdBld2 = pdBld2.OrderBy.Fld("DateTime"); break;
				case VarLogOptions.Sort.ByDateDescending: pdBld2 = pdBld2.OrderBy.Fld("DateTime").Desc; break;
				case VarLogOptions.Sort.ByPrinterThenTimeStamp: pdBld2 = pdBld2.OrderBy.Fld("Printer").CM.Fld("DateTime"); break;
			}
			pdBld2.GetReader();
			while (pdb.Read()) {
				// VarLog keeps Value as text, so rows that are null or do not parse as an int are
				// skipped.
				string value = pdb.ReadStrN("Value");
				if (!int.TryParse(value, out val))
					continue;
				yield return new ValIntDt {
					dt = pdb.ReadDt("DateTime"),
					key = pdb.ReadInt("Key"),
					value = val,
				};
			}
		} // ReadInts

		public static IEnumerable<ValIntDt> ReadInts(ObtavelDatabase pdb, int p_id, List<int> listKeys,
			DateTime? dtnFrom, DateTime? dtnTo, VarLogOptions sqlOptions) {
			var sb = new System.Text.StringBuilder();
			for (int i = 0; i < listKeys.Count; i++) {
				// Joins the keys with commas, so [3, 7] gives "3,7". This overload is not an
				// iterator; it returns the string overload's generator at once, and the query
				// waits for enumeration.
				sb.Append((i < listKeys.Count-1) ? listKeys[i] + "," : listKeys[i].ToString());
			}
			return ReadInts(pdb, p_id, sb.ToString(), dtnFrom, dtnTo, sqlOptions);
		} // ReadInts

		public static IEnumerable<ValIntDt> ReadInts(ObtavelDatabase pdb, int p_id, int key,
			DateTime? dtnFrom, DateTime? dtnTo, VarLogOptions sqlOptions) {
			List<int> keys = new List<int>();
			// Wraps the single key in a list for the overload above.
			keys.Add(key);
			return ReadInts(pdb, p_id, keys, dtnFrom, dtnTo, sqlOptions);
		} // ReadInts

		/// <summary>default VarLogOptions (no duplicates removed)</summary>
		public static IEnumerable<ValIntDt> ReadInts(ObtavelDatabase pdb, int p_id, int key,
			DateTime? dtnFrom, DateTime? dtnTo, bool descending) {
			// descending picks ByDateDescending, otherwise ByDateAscending.
			var opts = new VarLogOptions(descending
				? VarLogOptions.Sort.ByDateDescending
				: VarLogOptions.Sort.ByDateAscending, false);
			return ReadInts(pdb, p_id, key, dtnFrom, dtnTo, opts);
		} // ReadInts

		/// <summary>Deletes all log entries of the given printer, returns the number of deleted rows</summary>
		public static int DeletePrinterEntries(PSVDB pdb, int p_id) {
			int result = 0;
			// Deletes from VLI by ID or from VarLog by Printer, depending on UsingVLI. p_id is an
			// int, so only its digits and sign go into the SQL text.
			if (ObtavelConfig.UsingVLI) {
				result = pdb.db.ExecSql("Delete from [VLI] where [ID] = " + p_id);
				return result;
			}
			result = pdb.db.ExecSql("Delete from [VarLog] where [Printer] = " + p_id);
			return result;
		} // DeletePrinterEntries

		/// <summary>
		/// Writes one row to the table chosen by UsingVLI. VLI stores the time as DT2Secs seconds
		/// and the value as an int. VarLog stores the DateTime and the value as decimal text, which
		/// ReadInts parses back. Returns the result of Exec.
		/// </summary>
		public static int Insert(ObtavelDatabase pdb, int p_id, ValIntDt logValue) {
			int result = 0;
			if (ObtavelConfig.UsingVLI) {
				int T = DateTimeUtil.DT2Secs(logValue.dt);
				result = pdb.DotSql.Insert.Tbl("VLI").LP.
					Fld("ID").CM.Fld("Key").CM.Fld("TS").CM.Fld("Val").RP.Values.LP.
					Val(p_id).CM.Val(logValue.key).CM.Val(T).CM.Val(logValue.value).RP.Exec();
			}
			else {
				result = pdb.DotSql.Insert.Tbl("VarLog").LP.
				Fld("Printer").CM.Fld("Key").CM.Fld("DateTime").CM.Fld("Value").RP.Values.LP.
				Val(p_id).CM.Val(logValue.key).CM.Val(logValue.dt).CM.Val(logValue.value.ToString()).RP.Exec();
			}
			return result;
		} // Insert

		/// <summary>
		/// Returns the earliest time logged for this printer and key, because ascending order with
		/// Top(1) keeps only the first row. Returns null when no row exists.
		/// </summary>
		public static DateTime? ReadStartDt(ObtavelDatabase pdb, int p_id, int key) {
			if (ObtavelConfig.UsingVLI) {
				pdb.DotSql.Select.Top(1).Fld("TS").From.Tbl("VLI").Where.Fld("ID").EQ.Int(p_id).And.Fld("Key").EQ.Int(key)
					.OrderBy.Fld("TS").GetReader();
				if (!pdb.Read()) {
					return null;
				}
				return DateTimeUtil.Secs2DT(pdb.ReadInt("TS"));
			}
			pdb.DotSql.Select.Top(1).Fld("DateTime").From.Tbl("VarLog").Where.Fld("Printer").EQ.Int(p_id).And.Fld("Key").EQ.Int(key)
				.OrderBy.Fld("DateTime").GetReader();
			if (!pdb.Read()) {
				return null;
			}
			// The VarLog branch uses the nullable reader, so a null DateTime in that row also
			// gives null.
			return pdb.ReadDtn("DateTime"); 
		} // ReadStartDt
	} // VarLog
} // OBTAVEL.Common
