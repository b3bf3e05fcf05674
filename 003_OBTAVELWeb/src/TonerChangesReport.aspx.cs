/*
 * Builds a report of toner replacements, each one detected when a logged toner percentage jumps
 * upward, and a page showing one toner's level history day by day. Page_Load reads the request and
 * then shows the report, the single-toner history or the schedule form. For the report,
 * EnumTonerChangeItems reads time-ordered VarLog rows and maps each key to its combined key. It
 * records first and last readings per printer and key in a PKeyVarLog, and saves a TonerChangeItem
 * whenever a level rises by more than 15 points. DisplayReport or DisplayReport_CSV then walks the
 * saved items by printer and toner type and writes rows and statistics. HTML rows go through the
 * StringBuilder sb, which ShowReport must create before anything is written with wb.
 */
using System;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using PSVCore;
using OBTAVEL.DataDict;
using OBTAVEL.Common;

namespace OBTAVEL.Web
{
	public partial class TonerChangesReport : PageBase4
	{
		/// <summary>
		/// Key ids used by this page; their numeric values come from the data dictionary and are
		/// used as they stand.
		/// </summary>
		private class Keys
		{
			public const int TotalPages = 342;
			public const int ColorPages = 2738;
			public const int AllToners = 258;

			/// <summary>
			/// Both WriteTableHeader and ShowItem loop over this array in the same order, so header
			/// column groups and row cells stay aligned; adding a key here adds a three-column
			/// group to both.
			/// </summary>
			public static int[] counters = new int[] { TotalPages, ColorPages };
		}

		/// <summary>
		/// Opening tag and header row of a five-column table that StartMonth writes once per
		/// calendar month; ShowDateValue and ShowDateValue2 each write five cells to match it, and
		/// the table is left open for those rows.
		/// </summary>
		private const string htmlTable = "<table bgcolor='#e0e0e0' border=0 cellspacing=1 cellpadding=0><tr bgcolor='#f0f0f0'><th width=180>Toner Date/Time</th><th width=30>Toner %</th><th width=101>Chart</th><th width=50>Pages Value</th><th>Pages Date/Time</th></tr>";

		/// <summary>
		/// Cleared by GetUsersSelection for excel and csv output, which makes ShowItem write plain
		/// ids and names instead of links.
		/// </summary>
		bool bWeb = true;
		/// <summary>
		/// Number of report rows between repeated table headers; DisplayReport overwrites it from
		/// the request or with 100000.
		/// </summary>
		int iTableSize = 10000;
        /// <summary>
        /// Extra key appended to the key list in EnumTonerChanges_old; rows with this key update
        /// the snapshot's page count instead of its level.
        /// </summary>
        int iKeyVelrotroPrintedPages = 844;

		/// <summary>
		/// One detected replacement: the reading that jumped (iValue, dtDateTime), the reading just
		/// before it, and snapshots of the printer's first and last readings per key, which bound
		/// the toner's life.
		/// </summary>
		private class TonerChangeItem
		{
			public int iP_ID;			//id принтера
			public int iKey;			//ключ манипулируемый
			public int iValue;			//запись значения
			public int iKeyType;		//ключ, указывающий на тип расходного материала
			public DateTime dtDateTime;	//дата записи
			/// <summary>
			/// The last kept level before the jump, copied into a new item so later in-place
			/// updates of dVarLog do not change it.
			/// </summary>
			public VarLogItem vliBefore;
			/// <summary>
			/// Previous item in the same printer and toner-type list, set by SaveTCI; null for the
			/// first.
			/// </summary>
			public TonerChangeItem prev;
			/// <summary>
			/// Built by PKeyVarLog.GetLastValues at detection time, so it already includes the
			/// reading that triggered the item.
			/// </summary>
			public Dictionary<int, VarLogItem> lastValues;
			/// <summary>
			/// Either the previous item's lastValues or, for the first item found by GetLastTCI,
			/// the printer's earliest saved readings.
			/// </summary>
			public Dictionary<int, VarLogItem> firstValues;

			/// <summary>
			/// Returns null instead of throwing when the key had no reading for this printer;
			/// callers that dereference the result rely on the key having been logged.
			/// </summary>
			public VarLogItem GetLastValue(int key)
			{
				return !lastValues.ContainsKey(key) ? null : lastValues[key];
			}

			public VarLogItem GetFirstValue(int key)
			{
				return !firstValues.ContainsKey(key) ? null : firstValues[key];
			}

			/// <summary>
			/// True only when iKeyType equals 469; this picks TotalPages as the page counter, and
			/// every other type uses ColorPages.
			/// </summary>
			public bool IsBlackToner
			{
				get { return iKeyType == 469; }
			}

			public int PrintedPagesKey
			{
				get { return IsBlackToner ? Keys.TotalPages : Keys.ColorPages; }
			}

			/// <summary>
			/// Needs both snapshot readings of the relevant counter; then either condition is
			/// enough: first 500 and last 8000 gives true (first below 1000), first 5000 and last
			/// 2500 gives true (last below 3000), first 5000 and last 9000 gives false.
			/// </summary>
			public bool IsStarterToner
			{
				get
				{
					int key = PrintedPagesKey;
					VarLogItem vliLast = GetLastValue(key);
					VarLogItem vliFirst = GetFirstValue(key);
					return vliLast != null && vliFirst != null && (vliLast.iValue < 3000 || vliFirst.iValue < 1000);
				}
			}

			//only history, NOT toner replaced by user
			public int PrintedPages
			{
				get
				{
					int key = PrintedPagesKey;
					VarLogItem vliFirst = GetFirstValue(key);
					VarLogItem vliLast = GetLastValue(key);
					// Counter difference between the two snapshots, e.g. first 12000 and last
					// 15500 gives 3500; 0 when either reading is absent, which makes the report
					// loops drop the item because they require at least 100.
					return vliLast != null && vliFirst != null ? vliLast.iValue - vliFirst.iValue : 0;
				}
			}
		}

		/// <summary>
		/// First and last reading of one key for one printer; firstVal is set once when the entry
		/// is created and lastVal is replaced on every Save.
		/// </summary>
		class LogValues
		{
			public VarLogItem lastVal;
			public VarLogItem firstVal;
		}

		/// <summary>
		/// Two indexes per printer: readings per key, and detected items per toner type.
		/// SortedDictionary makes EnumPKSortedTCIs yield by ascending printer id, then ascending
		/// type, and each list stays in detection order.
		/// </summary>
		class PKeyVarLog
		{
			SortedDictionary<int, SortedDictionary<int, LogValues>> dP_ID2Key2Values = new SortedDictionary<int, SortedDictionary<int, LogValues>>();
			SortedDictionary<int, SortedDictionary<int, List<TonerChangeItem>>> dP_ID2Key2TCIs = new SortedDictionary<int, SortedDictionary<int, List<TonerChangeItem>>>();

			/// <summary>
			/// Creates the printer and key entries on demand; firstVal is fixed on the first Save
			/// after the entry is created, including the first Save after RemovePrinter.
			/// </summary>
			public void Save(int iP_ID, int iKey, int iValue, DateTime dtDateTime)
			{
				if (!dP_ID2Key2Values.ContainsKey(iP_ID))
				{
					dP_ID2Key2Values[iP_ID] = new SortedDictionary<int, LogValues>();
				}
				SortedDictionary<int, LogValues> dKey2Values = dP_ID2Key2Values[iP_ID];

				if (!dKey2Values.ContainsKey(iKey))
				{
					dKey2Values[iKey] = new LogValues();
				}
				LogValues lv = dKey2Values[iKey];
				// A new VarLogItem on each call, so snapshot dictionaries taken earlier keep
				// pointing at the older reading.
				lv.lastVal = new VarLogItem(iValue, dtDateTime);
				if (lv.firstVal == null)
				{
					lv.firstVal = lv.lastVal;
				}
            }

            /// <summary>
            /// Indexes the printer directly and throws KeyNotFoundException when the printer has no
            /// readings; EnumTonerChangeItems calls Save for the printer just before using this, so
            /// the entry exists there.
            /// </summary>
            public Dictionary<int, VarLogItem> GetLastValues(int p_id)
            {
                Dictionary<int, VarLogItem> res = new Dictionary<int, VarLogItem>();
                foreach (KeyValuePair<int, LogValues> logVal in dP_ID2Key2Values[p_id])
                {
                    res[logVal.Key] = logVal.Value.lastVal;
                }
                return res;
            }
            public Dictionary<int, VarLogItem> GetFirstValues(int p_id)
            {
                Dictionary<int, VarLogItem> res = new Dictionary<int, VarLogItem>();
                foreach (KeyValuePair<int, LogValues> logVal in dP_ID2Key2Values[p_id])
                {
                    res[logVal.Key] = logVal.Value.firstVal;
                }
                return res;
            }
            /// <summary>
            /// Null-tolerant lookup of the earliest reading, checking printer and key in turn.
            /// </summary>
            public VarLogItem GetFirstVal(int p_id, int key)
            {
                VarLogItem first =
                    !dP_ID2Key2Values.ContainsKey(p_id) ? null :
                    !dP_ID2Key2Values[p_id].ContainsKey(key) ? null :
                    dP_ID2Key2Values[p_id][key].firstVal;
                return first;
            }

			/// <summary>
			/// Drops the readings of every key of the printer, not only the reset one; detected
			/// item lists are kept, so the next item's firstValues is still taken from a previous
			/// item's lastValues when one exists.
			/// </summary>
			public void RemovePrinter(int iP_ID)
			{
				if (dP_ID2Key2Values.ContainsKey(iP_ID))
				{
					dP_ID2Key2Values.Remove(iP_ID);
				}
			}

			public LogValues Get(int iP_ID, int iKey)
			{
				return dP_ID2Key2Values.ContainsKey(iP_ID) && dP_ID2Key2Values[iP_ID].ContainsKey(iKey) ? dP_ID2Key2Values[iP_ID][iKey] : null;
			}

			/// <summary>
			/// Lists are keyed by iKeyType; prev is linked to the current last entry before the
			/// append, forming a backward chain per printer and type.
			/// </summary>
			public void SaveTCI(TonerChangeItem tci)
			{
				if (!dP_ID2Key2TCIs.ContainsKey(tci.iP_ID))
				{
					dP_ID2Key2TCIs[tci.iP_ID] = new SortedDictionary<int, List<TonerChangeItem>>();
				}
				SortedDictionary<int, List<TonerChangeItem>> dKey2TCIs = dP_ID2Key2TCIs[tci.iP_ID];

				if (!dKey2TCIs.ContainsKey(tci.iKeyType))
				{
					dKey2TCIs[tci.iKeyType] = new List<TonerChangeItem>();
				}
				List<TonerChangeItem> TCIs = dKey2TCIs[tci.iKeyType];
				// Empty list gives null, which marks the first replacement found for that printer
				// and type.
				tci.prev = TCIs.Count > 0 ? TCIs[TCIs.Count-1] : null;
				TCIs.Add(tci);
			}

			/// <summary>
			/// Null when the printer or key has no list; a list, once created, always has at least
			/// one item, so the last-index access cannot see an empty list.
			/// </summary>
			public TonerChangeItem GetLastTCI(int p_id, int key)
			{
				if (!dP_ID2Key2TCIs.ContainsKey(p_id))
				{
					return null;
				}
				SortedDictionary<int, List<TonerChangeItem>> dKey2TCIs = dP_ID2Key2TCIs[p_id];
				if (!dKey2TCIs.ContainsKey(key))
				{
					return null;
				}
				List<TonerChangeItem> TCIs = dKey2TCIs[key];
				return TCIs[TCIs.Count-1];
			}

			/// <summary>
			/// Lazy walk in sorted order; items must not be saved while this is being enumerated,
			/// because the sorted dictionaries would change under it.
			/// </summary>
			public IEnumerable<TonerChangeItem> EnumPKSortedTCIs()
			{
				foreach (SortedDictionary<int, List<TonerChangeItem>> dKey2TCIs in dP_ID2Key2TCIs.Values)
				{
					foreach (List<TonerChangeItem> TCIs in dKey2TCIs.Values)
					{
						foreach (TonerChangeItem tci in TCIs)
						{
							yield return tci;
						}
					}
				}
			}
		}

		/// <summary>
		/// Set of key ids; the dictionary values are unused, and adding an id twice has no effect.
		/// </summary>
		private class KeySet
		{
			SortedDictionary<int, int> sd = new SortedDictionary<int, int>();
			public void Add(int key)
			{
				sd[key] = 1;
			}
			public bool Contains(int key)
			{
				return sd.ContainsKey(key);
			}
		}

		/// <summary>
		/// Running count, long sum and a histogram of value to occurrences for the report
		/// statistics.
		/// </summary>
		private class Stats
		{
			public SortedDictionary<int, int> sd = new SortedDictionary<int, int>();
			public int count = 0;
			long sum = 0;
			public void Add(int value)
			{
				count++;
				sum += value;
				sd[value] = sd.ContainsKey(value) ? sd[value] + 1 : 1;
			}
			public long Average
			{
				// Integer division truncates: values 70, 75 and 81 sum to 226, and 226 / 3 gives
				// 75; empty stats give 0.
				get { return count == 0 ? 0 : sum / count; }
			}
		}
		/// <summary>
		/// Printed pages as a percentage of toner size, filled by ShowItem only for complete items.
		/// </summary>
		Stats printed_size_stats = new Stats();
		/// <summary>
		/// Remaining level just before each replacement, filled for every row ShowItem writes.
		/// </summary>
		Stats lastPercentStats = new Stats();
		/// <summary>
		/// Items whose first recorded level is below this are marked incomplete and kept out of
		/// printed_size_stats; ShowStats prints the threshold in its note.
		/// </summary>
		int minFirstValForStat = 80;

		public class Name
		{
			public const string tableSize = "TableSize";
			public const string format = "format";  //in query string
			public const string csv = "csv";        //value of formart param
		}

		/// <summary>
		/// One log row; EnumVarLogI and EnumVLI reuse a single instance for every row, so a
		/// consumer must copy the fields it needs before asking for the next row.
		/// </summary>
		private class VLI1
		{
			public int id;
			public int key;
			public int ts;
			public int val;
			public DateTime dt;
			public string sValue;
		}

		/// <summary>
		/// Reads the data the same way as DisplayReport and applies the same 100-page filter,
		/// writing each kept item as one CSV line with w.
		/// </summary>
		private void DisplayReport_CSV(String sFromDate, String sToDate, PSVPrinter objPrn, String sPrinters)
		{
			PKeyVarLog pkeyVarLog = GetTonerChangeData(sPrinters);
			iRecordsCount = 0;

			wCsvHeader();

			foreach (TonerChangeItem tci in pkeyVarLog.EnumPKSortedTCIs())
			{
				// Throws when the item's own type has no first reading; isIncomplete is passed on
				// to ShowItem_CSV.
				int firstValue = tci.GetFirstValue(tci.iKeyType).iValue;
				bool isIncomplete = firstValue < minFirstValForStat;
				if (tci.PrintedPages >= 100)
				{
					ShowItem_CSV(tci, isIncomplete);
					iRecordsCount++;
				}
			}
		}

		void wCsvHeader()
		{
			List<string> hdr = new List<string>();
			hdr.Add("P_ID");
			hdr.Add("Address");
			hdr.Add("Model");
			hdr.Add("Toner Type");
			hdr.Add("Date After");
			hdr.Add("Value After");
			hdr.Add("Date Last");
			hdr.Add("Value Last");
			hdr.Add("Date First");
			hdr.Add("Value First");
			hdr.Add("Toner Size");

			wCsvRow(hdr, false);
		}

		/// <summary>
		/// Fields are joined with commas as they are, without quoting; newLine puts CRLF before a
		/// row, so the header has none and the output ends without a trailing line break.
		/// </summary>
		void wCsvRow(List<string> a, bool newLine)
		{
			if (newLine)
				w("\r\n");
			for (int i = 0; i < a.Count; i++)
			{
				w((i > 0 ? "," : "") + a[i]);
			}
		}

		/// <summary>
		/// Column order must match wCsvHeader: id, address, model, toner name, the jump reading,
		/// the reading before it, the first reading of the type, then toner size.
		/// </summary>
		private void ShowItem_CSV(TonerChangeItem tci, bool isIcomplete)
		{
			PSVPrinter objPrn = d.GetPrinter(tci.iP_ID);
			List<string> a = new List<string>();

			a.Add(tci.iP_ID.ToString());
			a.Add(objPrn.Address);
			a.Add(objPrn.Model);
			// Looks up the combined key that the item's key belongs to; when that is AllToners,
			// the item's own key is used for the name and the toner-size key.
			int val = dKeyUsed2Key[tci.iKey];
			if (val == Keys.AllToners) //combined counter was converted to integer
				val = tci.iKey;
			string name = StringName(val);
			a.Add(name);
			a.Add(PSVCore.DateTimeUtil.DateStr(tci.dtDateTime));
			a.Add(tci.iValue.ToString());

			// The Date Last and Value Last columns take the level just before the jump, not the
			// lastValues snapshot.
			a.Add(DateTimeUtil.DateStr(tci.vliBefore.dtDateTime));
			a.Add(tci.vliBefore.iValue.ToString());

			VarLogItem vli = tci.GetFirstValue(tci.iKeyType);
			a.Add(DateTimeUtil.DateStr(vli.dtDateTime));
			a.Add(vli.iValue.ToString());

			// A size ending in 9 is raised by one, so 2019 becomes 2020 and 2006 stays 2006; the
			// increment changes the stored reading itself, and a missing size gives an empty
			// field.
			VarLogItem tonerSize = tci.GetFirstValue(PSVPrinter.TonerSizeKey(val));
			if (tonerSize != null && tonerSize.iValue % 10 == 9)
			{
				tonerSize.iValue++;
			}
			a.Add(tonerSize == null ? "":tonerSize.iValue.ToString());

			wCsvRow(a, true);
		}

		/// <summary>
		/// Null until IsGlitch first runs, then a set of lines read from the glitch file.
		/// </summary>
		private SortedDictionary<string, int> dVarLogGlitches;

		/// <summary>
		/// A missing file leaves the set empty, so no row is skipped; each line is used verbatim as
		/// a key and must match the string IsGlitch builds exactly.
		/// </summary>
		private void LoadVarLogGlitches()
		{
			dVarLogGlitches = new SortedDictionary<string, int>();
			string sPath = PsvConfig.DataDirectory + "\\VarLogGlitches" + PsvConfig.Customer + ".txt";
			if (!System.IO.File.Exists(sPath))
			{
				return;
			}
			foreach (string line in System.IO.File.ReadAllLines(sPath))
			{
				dVarLogGlitches[line] = 1;
			}
		}

		/// <summary>
		/// Called after the same-OID base key substitution, so entries in the file must name the
		/// substituted key and use the format written by DateTimeUtil.DateTimeStr.
		/// </summary>
		private bool IsGlitch(int p_id, int key, DateTime dt)
		{
			if (dVarLogGlitches == null)
			{
				LoadVarLogGlitches();
			}
			// For example, printer 12, key 258 and a time give "12,258," followed by that
			// formatted time.
			string sts = p_id + "," + key + "," + DateTimeUtil.DateTimeStr(dt);
			return dVarLogGlitches.ContainsKey(sts);
		}

		/// <summary>
		/// Runs the iterator to the end only for what it stores in pkeyVarLog; the empty loop body
		/// is enough because detection and saving happen inside the iterator.
		/// </summary>
		private PKeyVarLog GetTonerChangeData(String sPrinters)
		{
			PKeyVarLog pkeyVarLog = new PKeyVarLog();
			// Empty dates make PrepareDbQuery add no date bounds, so the whole stored history of
			// the listed printers is read.
			foreach (TonerChangeItem tci in EnumTonerChangeItems("", "", sPrinters, pkeyVarLog))
			{
			}
			return pkeyVarLog;
		}

        /// <summary>
        /// The caller must enumerate to the end: the dictionaries in px fill as rows are read, and
        /// the database objects are disposed only when the loop finishes.
        /// </summary>
        private IEnumerable<TonerChangeItem> EnumTonerChangeItems(String sFromDate, String sToDate, String sPrinters, PKeyVarLog px)
        {
            TonerChangeItem tci;
            SortedDictionary<int, int> keyUsed2key = new SortedDictionary<int, int>();

            //Equal realKey => keyUsed
            dKeyUsed2Key = new Dictionary<int, int>();
            dVarLog = new Dictionary<int, VarLogItem>();
            keyUsed2key = new SortedDictionary<int, int>();

            // Fills dKeyUsed2Key with the AllToners tree; the copy made next holds only these
            // keys, so counter and toner-size keys added later never get the base key
            // substitution.
            LoadKey2UsedKey(Keys.AllToners);
            foreach (KeyValuePair<int, int> kv in dKeyUsed2Key)  //check existance
            {
                keyUsed2key[kv.Key] = kv.Value;   //duplicate dictionary for faster search
            }

            // Keys in these sets are counters and toner sizes; their readings are saved for the
            // snapshots but never tested as toner levels.
            List<KeySet> KeySets = new List<KeySet>();

            // Each call also adds its keys to dKeyUsed2Key, which PrepareDbQuery turns into the
            // key list of the query.
            foreach (int key in Keys.counters)
            {
                KeySets.Add(LoadKey2UsedKey(key));
            }
            foreach (int key in PSVPrinter.arrTonerSize)
            {
                KeySets.Add(LoadKey2UsedKey(key));
            }

            using (PsvDatabase pdb = EditionOption.NewPsvDatabase())
            {
                // Must run after every LoadKey2UsedKey call, because the IN list is built from
                // dKeyUsed2Key at this moment; rows come back in DateTime order, which the jump
                // detection depends on.
                PrepareDbQuery(sFromDate, sToDate, sPrinters, pdb);
                using (PSVDB pdb2 = NewPSVDB())
                {
                    int iP_ID, iVal, iKey;
                    int iCountObjNew = 0;

                    //read one pkeyvarlog item and process it
                    while (pdb.Read())
                    {
                        iCountRead++;

                        iP_ID = pdb.ReadInt0("Printer");
                        iKey = pdb.ReadInt0("Key");
                        // Only keys of the toner tree are replaced by a base key with the same
                        // OID; a result of 0 keeps the key as read.
                        if (keyUsed2key.ContainsKey(iKey))
                        {
                            int baseKey = OBTAVEL.DataDict.SameOidKeysSupplies.BaseKeyWithSameOid(iKey);
                            if (baseKey != 0) //if found, replace toners
                            {
                                iKey = baseKey;
                            }
                        }
                        string sVal = pdb.ReadStrN("Value");
                        // Null or non-integer values are dropped before anything is saved.
                        if (sVal == null || !int.TryParse(sVal, out iVal))
                        {
                            continue;
                        }
                        DateTime dt = pdb.ReadDt("DateTime");
                        // Glitch rows are skipped before saving, so they affect neither snapshots
                        // nor detection.
                        if (IsGlitch(iP_ID, iKey, dt))
                        {
                            continue;
                        }
                        if (DateTime.MinValue == dt)
                        {
                            continue;       //skip empty rows in history
                        }

                        // Maps the used key to its combined key through the map LoadKey2UsedKey
                        // built.
                        int realKey = dKeyUsed2Key[iKey];
                        if (realKey == 258) //realKey was 258 if toner attached to 469
                        {
                            realKey = iKey;
                        }

                        bool keyPass = false;
                        foreach (KeySet ks in KeySets)
                        {
                            if (ks.Contains(realKey))
                            {
                                keyPass = true;
                                break;
                            }
                        }

                        //collect VarLog for lookup
                        px.Save(iP_ID, realKey, iVal, dt);

                        // Only toner-tree readings of at most 100 go on to detection.
                        if (keyPass || iVal > 100)           //don't need remaining range levels for values > 100
                        {
                            continue;
                        }

                        // Detection state is kept per printer and combined key, so two toner types
                        // of one printer are tracked separately.
                        int iPK = PrinterKeyHash(iP_ID, realKey);

                        // After the reset branch, any other negative value is skipped by the range
                        // check below.
                        if (iVal == -1)  //reset toner: clear printer's history
                        {
                            dVarLog.Remove(iPK);
                            px.RemovePrinter(iP_ID);
                            continue;
                        }
                        if (iVal < 0 || iVal > 100)
                        {
                            continue;       //skip forecasts and ranges
                        }
                        VarLogItem vliPrev = !dVarLog.ContainsKey(iPK) ? null : dVarLog[iPK];
                        // A rise of more than 15 points over the last kept reading counts as a new
                        // toner: 8 followed by 30 is a rise of 22 and makes an item, while 8
                        // followed by 20 does not. Either way, 20 or 30 becomes the new last kept
                        // reading, so a climb in steps of 15 or less never makes an item.
                        if (vliPrev != null)
                        {
                            //если больше 15% - значит новый тонер
                            if (iVal - vliPrev.iValue > 15)
                            {
                                TonerChangeItem tciPrev = px.GetLastTCI(iP_ID, iKey);
                                tci = new TonerChangeItem();
                                tci.iP_ID = iP_ID;
                                tci.iKey = iKey;
                                tci.dtDateTime = dt;
                                tci.iValue = iVal;
                                tci.iKeyType = realKey;
                                tci.vliBefore = new VarLogItem(vliPrev.iValue, vliPrev.dtDateTime);
                                // Taken after px.Save, so the snapshot contains the reading that
                                // triggered the item.
                                tci.lastValues = px.GetLastValues(iP_ID);
                                // The previous item's last snapshot starts this toner's life, so
                                // consecutive replacements share the boundary snapshot.
                                tci.firstValues = tciPrev == null ? px.GetFirstValues(iP_ID) : tciPrev.lastValues;
                                px.SaveTCI(tci);

                                yield return tci;
                            }
                            // The dVarLog entry is updated in place; vliBefore was copied above,
                            // so the item keeps the old value.
                            vliPrev.iValue = iVal;
                            vliPrev.dtDateTime = dt;
                        }
                        else
                        {
                            // The first reading for a printer and key only seeds the state;
                            // nothing is there to compare it with, so it never makes an item.
                            iCountObjNew++;
                            dVarLog[iPK] = new VarLogItem(iVal, dt);
                        }
                    }
                }
            }
        }

		/// <summary>
		/// Last kept level per PrinterKeyHash; EnumTonerChangeItems recreates it on every call.
		/// </summary>
		Dictionary<int, VarLogItem> dVarLog;
		/// <summary>
		/// Maps each used key to its combined key; also the source of the key list in
		/// PrepareDbQuery.
		/// </summary>
		Dictionary<int, int> dKeyUsed2Key;


		//combined toner to single toner
		KeySet LoadKey2UsedKey(int key)
		{
			KeySet ks = new KeySet();
			var oneKey = DataDict.GetKey(key);
			// The key maps to itself, so a combined key read directly still resolves in
			// dKeyUsed2Key.
			dKeyUsed2Key[key] = key;
			ks.Add(key);
			if (oneKey.alSubkeys == null)
			{
				return ks;
			}
			foreach (KeyElement subkey in oneKey.alSubkeys)
			{
				ks.Add(subkey.iKey);
				// A subkey shared by two trees keeps the mapping of the tree loaded last.
				dKeyUsed2Key[subkey.iKey] = key;
				if (subkey.alSubVars != null)
				{
					foreach (KeyElement subsupply in subkey.alSubVars)
					{
						dKeyUsed2Key[subsupply.iKey] = subkey.iKey;
					}
				}
			}
			return ks;
		}

		/// <summary>
		/// Builds the VarLog query from the printer list, the keys in dKeyUsed2Key and optional
		/// dates, then leaves the reader open on pdb for the caller.
		/// </summary>
		private void PrepareDbQuery(String sFromDate, String sToDate, String sPrinters, PsvDatabase pdb)
		{
			StringBuilder sbKeys = new StringBuilder();
			// Comma-separated list with no leading comma; keys come out in dictionary order, which
			// does not matter inside IN.
			foreach (int k in dKeyUsed2Key.Keys)
			{
				if (sbKeys.Length != 0)
				{
					sbKeys.Append(",");
				}
				sbKeys.Append(k);
			}

			PsvDatabase.SqlParams parameters = new PsvDatabase.SqlParams(pdb.DBType);

			string sql = "select * from [VarLog] Where [Printer] in (" + sPrinters + ") And [Key] in (" + sbKeys.ToString() + ")";
			if (sFromDate != "")
			{
				sql = sql + " And [DateTime] >= " + parameters.NewParam(Engine.DateTimeParse(sFromDate), DType.dtdt);
			}
			if (sToDate != "")
			{
				// The upper bound is midnight after the parsed day with a strict "<", so the whole
				// end day is included whatever time the input carries.
				sql = sql + " And [DateTime] < " + parameters.NewParam(Engine.DateTimeParse(sToDate).AddDays(1).Date, DType.dtdt);
			}
			// Ascending time order is required, because detection compares each reading with the
			// previous one.
			sql += " Order by [DateTime] ";
			pdb.GetReaderParams(sql, parameters);
		}

        //remember values with request cache.
        //many consequent toner replacements may select the same record

        private VarLogItem GetPreviousVarLogValue(PSVDB pdb2, int iP_ID, int iKey, DateTime dtDateTime, ref int iCountObjNew, int iPK)
        {
            // A cached null also counts as present, so a lookup that found nothing is not queried
            // again for the same pair.
            if (dVarLog.ContainsKey(iPK))
            {
                return dVarLog[iPK];
            }
            try
            {
                string sKeysWithSameOid = OBTAVEL.DataDict.SameOidKeysSupplies.KeysWithSameOidCsv(iKey);
                if (string.IsNullOrEmpty(sKeysWithSameOid))
                {
                    return null;
                }
                VarLogItem vli = null;
                DateTime dt;
                string sValue;
                int iVal;
                // Reads the latest row before midnight of the given day for this printer and any
                // key sharing the OID.
                if (pdb2.db.DotSql.Select.Top(1).
                        Fld("DateTime").CM.Fld("Value").From.Tbl("VarLog").
                        Where.Fld("DateTime").LT.Val(dtDateTime.Date).And.Fld("Printer").EQ.Val(iP_ID).
                        And.Fld("Key").In.LP.AddSql(sKeysWithSameOid).RP.
                        OrderBy.Fld("DateTime").Desc.Read())
                {
                    dt = pdb2.db.ReadDt("DateTime");
                    sValue = pdb2.db.ReadStrN("Value");
                    // Only values from 1 to 100 are accepted here, so a logged 0 is treated like
                    // no earlier reading.
                    if (sValue != null && int.TryParse(sValue, out iVal) && iVal > 0 && iVal <= 100 && DateTime.MinValue != dt)
                    {
                        vli = new VarLogItem(iVal, dt);
                        iCountObjNew += 1;
                    }
                }
                dVarLog[iPK] = vli;
                return vli;
            }
            finally
            {
                // Runs on every path out of the try, including the early return for an empty key
                // list, so the reader is closed each time.
                if (pdb2 != null && pdb2.db != null)
                {
                    pdb2.db.CloseReader();
                }
            }
        }

		/// <summary>
		/// Request parameters: Date is the last day shown, P_ID the printer, key the toner key and
		/// name a display label, which is HTML-encoded before output.
		/// </summary>
		private void ShowTonerChangeHistory2()
		{
			String sFromDate = RequestStr("Date");
			int iP_ID = SafeCInt(RequestStr("P_ID"));
			int iKey = SafeCInt(RequestStr("key"));
			String sName = q("name");

			// An unknown printer or a missing or non-numeric key, which SafeCInt turns into 0,
			// stops with a message before any table is written.
			PSVPrinter objPrn = d.GetPrinter(iP_ID);
			if (objPrn == null || iKey == 0)
			{
				w("Wrong request.");
				return;
			}

			w("<br>" + StringName(DDK.IPAdress) + ": <b>" + objPrn.Address + "</b>");
			w("<br>" + StringName(DDK.Model) + ": <b>" + objPrn.Model + "</b>");
			w("<br>" + StringName(DDK.PrinterName) + ": <b>" + objPrn.Name + "</b>");
			w("<br>" + StringName(DDK.Location) + ": <b>" + objPrn.GetLocation() + "</b>");
			w("<br>" + StringName(DDK.ContactPersonLog) + ": <b>" + objPrn.GetContact() + "</b>");
			w("<br>" + StringName(DDK.Toner) + ": <b>" + Server.HtmlEncode(sName) + "</b>");
			w("<p>");
			w("<h3>" + StringName(DDK.TonerPercentages) + "</h3>");
			// Each row is opened inside a table by StartMonth; on an exception, the open table is
			// closed and the message and stack trace are written into the page.
			try
			{
				foreach (var item in EnumTonerChangesFiltered(sFromDate, iP_ID, iKey))
				{
					ShowDateValue2(item.dtTonerLevel, item.iTonerLevel, item.bReal, item.iPageCount, item.dtPageCount);
				}
				w("</table>");
			}
			catch (Exception ex)
			{
				w("</table>Error: " + ex.Message);
				w("<p>" + ex.StackTrace);
			}
		}

		/// <summary>
		/// Yields each snapshot from EnumTonerChanges; before it, it yields vlsPrev once per whole
		/// day between this and the previous snapshot's dtMax, moving the copy's level date forward
		/// each time.
		/// </summary>
		IEnumerable<VarLogSnap> EnumTonerChangesFiltered(String sFromDate, int iP_ID, int iKey)
		{
			VarLogSnap vlsPrev = null;
			foreach (var vlsNow in EnumTonerChanges(sFromDate, iP_ID, iKey))
			{
				if (vlsPrev != null)
				{
					// Fields are copied into vlsPrev rather than keeping a reference, because
					// EnumTonerChanges yields the same object every time.
					var diff = vlsNow.dtMax.Subtract(vlsPrev.dtMax);
					int daysBetween = (int)diff.TotalDays;
					for (int i = 1; i <= daysBetween; i++)
					{
						vlsPrev.dtTonerLevel = vlsPrev.dtTonerLevel.AddDays(i);
						yield return vlsPrev;
					}
				}
				else
				{
					vlsPrev = new VarLogSnap();
					vlsPrev.bReal = false;
				}
				vlsPrev.dtMax = vlsNow.dtMax;
				vlsPrev.dtTonerLevel = vlsNow.dtTonerLevel;
				vlsPrev.iTonerLevel = vlsNow.iTonerLevel;
				vlsPrev.iPageCount = vlsNow.iPageCount;
				vlsPrev.dtPageCount = vlsNow.dtPageCount;
				yield return vlsNow;
			}
		}

		/// <summary>
		/// One row of the history table; bReal separates real readings from days filled in between
		/// them.
		/// </summary>
		private class VarLogSnap
		{
			public DateTime dtMin = DateTime.MinValue;
			public DateTime dtMax = DateTime.MinValue;
			private DateTime _dtTonerLevel;

			public int iTonerLevel
			{
				get;
				set;
			}

			/// <summary>
			/// Setting a later level date also raises dtMax, so dtMax only grows.
			/// </summary>
			public DateTime dtTonerLevel
			{
				get
				{
					return _dtTonerLevel;
				}
				set
				{
					_dtTonerLevel = value;
					if (value > dtMax)
					{
						dtMax = dtTonerLevel;
					}
				}
			}

			public int iPageCount
			{
				get;
				set;
			}

			public DateTime? dtPageCount
			{
				get;
				set;
			}

			public bool bReal
			{
				get;
				set;
			}
		}

        /// <summary>
        /// Reads the printer's rows up to the end of the given day; an unparseable date throws
        /// ApplicationException, and rows with the page key update the page count instead of the
        /// level.
        /// </summary>
        private IEnumerable<VarLogSnap> EnumTonerChanges_old(String sFromDate, int iP_ID, int iKey)
        {
            using (PsvDatabase pdb = EditionOption.NewPsvDatabase())
            {
                PsvDatabase.SqlParams parameters = new PsvDatabase.SqlParams(pdb.DBType);
                var keys = OBTAVEL.DataDict.SameOidKeysSupplies.KeysWithSameOidCsv(iKey);
                keys += "," + iKeyVelrotroPrintedPages;
                var edtFrom = new DateTime();
                // Unlike EnumTonerChanges, a date is required here.
                if (!DateTime.TryParse(sFromDate, out edtFrom))
                {
                    throw new ApplicationException("Date Format: " + sFromDate);
                }
                //last day to read
                var dtFrom = new DateTime(edtFrom.Year, edtFrom.Month, edtFrom.Day);
                dtFrom = dtFrom.AddDays(1);
                string sql = "select * from [VarLog] Where [Key] IN (" + keys + ") And [DateTime] < " + parameters.NewParam(dtFrom, DType.dtdt) +
                    " And [Printer]=" + parameters.NewParam(iP_ID) + " Order by [DateTime] asc";
                pdb.GetReaderParams(sql, parameters);
                DateTime dtPrev = DateTime.MinValue;
                int iPrevVal = -1;
                DateTime dt = DateTime.MinValue;
                VarLogSnap vls = new VarLogSnap();
                while (pdb.Read())
                {
                    dt = pdb.ReadDt("DateTime");
                    if (DateTime.MinValue == dt)
                    {
                        continue;
                    }
                    // ReadStrE with Trim treats a blank value like a missing one, and the row is
                    // skipped.
                    String sValue = pdb.ReadStrE("Value").Trim();
                    int iVal;
                    if (sValue == "" || !int.TryParse(sValue, out iVal))
                    {
                        continue;
                    }
                    int iKey1 = pdb.ReadInt0("Key");
                    if (iKey1 == iKeyVelrotroPrintedPages)
                    {
                        vls.iPageCount = iVal;
                        vls.dtPageCount = dt;
                    }
                    else if (iVal == -1 || 0 <= iVal && iVal <= 100)
                    {
                        // A -1 only rewrites sValue and yields nothing; repeated identical levels
                        // are also skipped.
                        if (sValue == "-1")
                        {
                            sValue = "*** " + StringName(4142) + " ***";
                        }
                        else if (iVal != iPrevVal) {
                            if (dtPrev != DateTime.MinValue)
                            {
                                double dDays = dt.Subtract(dtPrev).TotalDays;
                                int daysBetween = (int)dDays;
                                for (int i = 1; i <= daysBetween; i++)
                                {
                                    DateTime dt1 = dtPrev.AddDays(i);
                                    vls.dtTonerLevel = dt1;
                                    vls.bReal = false;
                                    yield return vls;
                                }
                            }
                            vls.dtTonerLevel = dt;
                            vls.iTonerLevel = iVal;
                            vls.bReal = true;
                            yield return vls;
                            dtPrev = dt;
                            iPrevVal = iVal;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// sToDate is the last day to read; empty or unparseable text leaves dtTo at MaxValue,
        /// which means no upper bound.
        /// </summary>
        private IEnumerable<VarLogSnap> EnumTonerChanges(String sToDate, int iP_ID, int iKey)
        {
            int totalPagesKey = GetKeyUsed(iP_ID, Keys.TotalPages);
            DateTime dtPrev = DateTime.MinValue;
            int iPrevVal = -1;
            VarLogSnap vls = new VarLogSnap();
            var keys = OBTAVEL.DataDict.SameOidKeysSupplies.KeysWithSameOidCsv(iKey);
            keys += "," + totalPagesKey;
            // With a parsed date, dtTo becomes midnight after that day, and the reader uses "<".
            DateTime dtTo = DateTime.MaxValue;

            if (!string.IsNullOrEmpty(sToDate))
            {
                DateTime dtParsed;
                if (DateTime.TryParse(sToDate, out dtParsed))
                {
                    //last day to read
                    var dtFrom = new DateTime(dtParsed.Year, dtParsed.Month, dtParsed.Day);
                    dtTo = dtFrom.AddDays(1); 
                }
            }
            // PsvConfig.UsingVLI chooses the source table; both readers yield the same VLI1 shape
            // in ascending time.
            IEnumerable<VLI1> EnumLog = OBTAVEL.Common.PsvConfig.UsingVLI
                ? EnumVLI(DateTime.MinValue, dtTo, iP_ID.ToString(), keys)
                : EnumVarLogI(DateTime.MinValue, dtTo, iP_ID.ToString(), keys);

            foreach (VLI1 vl in EnumLog)
            {
                // The counter reading is kept on the shared snapshot, so each level row yielded
                // later carries the latest page count seen before it.
                if (vl.key == totalPagesKey)
                {
                    vls.iPageCount = vl.val;
                    vls.dtPageCount = vl.dt;
                }
                else if (vl.val == -1 || (0 <= vl.val && vl.val <= 100))
                {
                    // Only a change in level yields; -1 and repeats of the previous level are
                    // ignored, and dtPrev moves only on a change.
                    if (vl.val != -1 && vl.val != iPrevVal)
                    {
                        if (dtPrev != DateTime.MinValue)
                        {
                            //fill gap levels between changing levels
                            var diff = vl.dt.Subtract(dtPrev);
                            double dDays = diff.TotalDays;
                            int daysBetween = (int)dDays;
                            // Whole days only: a change at 10:00 on day 1 and the next at 09:00 on
                            // day 4 is 2.96 days, giving fillers at 10:00 on days 2 and 3, then
                            // the real row on day 4.
                            for (int i = 1; i <= daysBetween; i++)
                            {
                                DateTime dt1 = dtPrev.AddDays(i);
                                vls.dtTonerLevel = dt1;
                                vls.bReal = false;
                                yield return vls;
                            }
                        }
                        vls.dtTonerLevel = vl.dt;
                        vls.iTonerLevel = vl.val;
                        vls.bReal = true;
                        yield return vls;
                        dtPrev = vl.dt;
                        iPrevVal = vl.val;
                    }
                }
            }
        }

        /// <summary>
        /// Asks the printer for the key it actually uses in place of the given key.
        /// </summary>
        private int GetKeyUsed(int iP_ID, int key)
        {
            PSVPrinter objPrn = d.GetPrinter(iP_ID);
            return objPrn.GetKeyUsed(key);
        }

        //read data without LINQ or DotSql
        //DateTime dtFrom, dtTo is open interval.
        //To read ALL: DateTime.MinValue, DateTime.MaxValue
        IEnumerable<VLI1> EnumVarLogI(DateTime dtFrom, DateTime dtTo, String ids, String keys)
        {
            // A single instance is reused for all rows; MinValue and MaxValue leave out the
            // matching bound.
            VLI1 vl = new VLI1();
            using (PsvDatabase pdb = EditionOption.NewPsvDatabase())
            {
                PsvDatabase.SqlParams parameters = new PsvDatabase.SqlParams(pdb.DBType);
                string sql = "select * from [VarLog] Where [Key] IN (" + keys + ")";
                if (dtFrom != DateTime.MinValue)
                {
                    sql += " And [DateTime] > " + parameters.NewParam(dtFrom, DType.dtdt);
                }
                if (dtTo != DateTime.MaxValue)
                {
                    sql += " And [DateTime] < " + parameters.NewParam(dtTo, DType.dtdt);
                }
                sql += " And [Printer] IN (" + ids + ") Order by [DateTime] asc";
                pdb.GetReaderParams(sql, parameters);
                while (pdb.Read())
                {
                    vl.dt = pdb.ReadDt("DateTime");
                    if (DateTime.MinValue == vl.dt)
                    {
                        continue;
                    }
                    vl.sValue = pdb.ReadStrE("Value").Trim();
                    if (vl.sValue == "" || !int.TryParse(vl.sValue, out vl.val))
                    {
                        continue;
                    }
                    vl.id = pdb.ReadInt0("Printer");
                    vl.key = pdb.ReadInt0("Key");
                    yield return vl;
                }
            }
        }

        //read from VLI (VarLogItem) highly optimized table
        IEnumerable<VLI1> EnumVLI(DateTime dtFrom, DateTime dtTo, String ids, String keys)
        {
            // Times are stored as TS integers and converted both ways with DT_TS; values are read
            // as integers without the empty or date checks of EnumVarLogI.
            VLI1 vl = new VLI1();
            using (PsvDatabase pdb = EditionOption.NewPsvDatabase())
            {
                PsvDatabase.SqlParams parameters = new PsvDatabase.SqlParams(pdb.DBType);
                string sql = "select * from [VLI] Where [Key] IN (" + keys + ")";
                if (dtFrom != DateTime.MinValue)
                {
                    sql += " And [TS] > " + OBTAVEL.Common.Database.DT_TS.dt2ts(dtFrom);
                }
                if (dtTo != DateTime.MaxValue)
                {
                    sql += " And [TS] < " + OBTAVEL.Common.Database.DT_TS.dt2ts(dtTo);
                }
                sql += " And [ID] IN (" + ids + ") Order by [TS] asc";
                pdb.GetReaderParams(sql, parameters);
                while (pdb.Read())
                {
                    vl.id = pdb.ReadInt0("id");
                    vl.key = pdb.ReadInt0("key");
                    vl.val = pdb.ReadInt0("val");
                    vl.ts = pdb.ReadInt0("ts");
                    vl.dt = OBTAVEL.Common.Database.DT_TS.ts2dt(vl.ts);
                    yield return vl;
                }
            }
        }

		/// <summary>
		/// Printer 12 and key 258 give 120258; pairs stay distinct only while keys are below 10000
		/// and iP_ID * 10000 fits in an int.
		/// </summary>
		private int PrinterKeyHash(int iP_ID, int iKey)
		{
			return iP_ID * 10000 + iKey;
		}

		/// <summary>
		/// If rows were already written, closes the previous table through wbf, so every block of
		/// iTableSize rows gets its own header.
		/// </summary>
		private void WriteTableHeader()
		{
			if (iRecordsCount > 0)
			{
				wbf("</table>");
				ShowCounts();
			}
			List<int> a = PsvConfig.ReportProperties;
			// The name group spans the ID and address columns plus one column per configured
			// report property.
			int n = a.Count + 2;
			wb("<p><table bgcolor='silver' border=0 cellspacing=1 cellpadding=1 width='100%'>");
			wb("<tr bgcolor='#eeeeee'><th colspan='" + n + "'>" + StringName(DDK.PrinterName) + "</th>");
			wb("<th rowspan='2'>" + StringName(DDK.Toner) + "</th>");
			wb("<th colspan='2'>" + StringName(DDK.Replaced) + "</th>");
			wb("<th colspan='2'>Last Recorded</th>");
			wb("<th colspan='2'>First Recorded</th>");
			foreach (int key in Keys.counters)
			{
				wb("<th colspan='3'>" + SN(key) + "</th>");
			}
			wb("<th rowspan='2'>Toner Size</th>");
			wb("<th rowspan='2'>Printed<br>/ Size %</th>");
			w("");
			wb("<tr bgcolor='#eeeeee'><th> ID</th><th>" + StringName(DDK.IPAdress) + "</th>");
			foreach (int p in a)
			{
				wb("<th>" + StringName(p) + "</th>");
			}
			// Three time/value pairs for the Replaced, Last Recorded and First Recorded groups, in
			// the order ShowItem writes them.
			for (int i = 0; i < 3; i++)
			{
				wb("<th>" + StringName(DDK.Time) + "</th>");
				wb("<th>Value</th>");
			}
			for (int i = 0; i < Keys.counters.Length; i++)
			{
				wb("<th>Last</th><th>First</th><th>Printed</th>");
			}
			wb("");
		}


		void ShowCounts()
		{
		}

		/// <summary>
		/// Writes one report row whose cells match WriteTableHeader, and adds the item to the
		/// statistics.
		/// </summary>
		private void ShowItem(TonerChangeItem tci, bool isIcomplete)
		{
			PSVPrinter objPrn = d.GetPrinter(tci.iP_ID);

			wb("<tr bgcolor='white' align='center'>");
			// In web mode, the first cell links to the printer log between the first and last
			// readings of this toner type.
			if (bWeb)
			{
				var args = new string[] {
					"PrintersLog.aspx?mode=single"
					+ "&postback=true"
					+ "&P_ID=" + tci.iP_ID
					+ "&fromdate=" + DateTimeUtil.DateTimeStr(tci.GetFirstValue(tci.iKeyType).dtDateTime)
					+ "&todate=" + DateTimeUtil.DateTimeStr(tci.GetLastValue(tci.iKeyType).dtDateTime)
					+ "&View=Velrotro+Toners"
					+ "&ShowAlertsLog=on&ShowAlertEmailsLog=on&ShowTonerBars=on&ShowPageCounts=on&cmd=Show"
				};
				wb("<td><a target='_blank' title='" + StringName(2636) + "' href='" + args[0] + "'><img src='img/print16.gif'></a></td>");
			}
			else
			{
				wb("<td>" + tci.iP_ID + "</td>");
			}
			wb("<td>" + objPrn.Address + "</td>");
			foreach (int itemKey in PsvConfig.ReportProperties)
			{
				wb("<td>" + VarValQE(objPrn.P_ID, itemKey) + "</td>");
			}
			// Same name mapping as ShowItem_CSV; k also selects the toner-size key below.
			int k = dKeyUsed2Key[tci.iKey];
			if (k == Keys.AllToners) //if combined counter was converted to integer
				k = tci.iKey;
			string n = StringName(k);
			if (bWeb)
			{
				wb("<td><a target='_blank' title='Show Log' href='PrintersLog.aspx?P_ID=" + tci.iP_ID + "&keys=" + tci.iKeyType + "&keys=" + tci.iKey + "&keys=" +
						objPrn.GetKeyUsed(tci.IsBlackToner ? Keys.TotalPages : Keys.ColorPages) + "&fromdate=" + DateTimeUtil.DateTimeStr(tci.GetFirstValue(tci.iKeyType).dtDateTime) +
						"&todate=" + DateTimeUtil.DateTimeStr(tci.GetLastValue(tci.iKeyType).dtDateTime) + "&mode=single&cmd=Show'>" + n + "</td>");
            }
			else
			{
				wb("<td>" + n + "</td>");
			}
			wb("<td><b>" + DateTimeUtil.DateStr(tci.dtDateTime) + "</b></td>");
			wb("<td>" + tci.iValue + "</td>");
			wb("<td>" + DateTimeUtil.DateStr(tci.vliBefore.dtDateTime) + "</td>");
			wb("<td><b>" + tci.vliBefore.iValue + "</b></td>");
			VarLogItem vliFirst = tci.GetFirstValue(tci.iKeyType);
			wb("<td>" + DateTimeUtil.DateStr(vliFirst.dtDateTime) + "</td>");
			wb("<td><b>" + vliFirst.iValue + "</b></td>");
			// The level just before the jump is taken as the remaining percentage at replacement.
			int iPercentLast = tci.vliBefore.iValue;
			lastPercentStats.Add(iPercentLast);
			//повторяющиеся:
			int totalPrinted = 0;
			//page counters printed, old & last
			foreach (int key in TonerChangesReport.Keys.counters)
			{
				VarLogItem vliLast2;
				VarLogItem vliFirst2;
				vliLast2 = tci.GetLastValue(key);
				wbDateAndValue(vliLast2);
				vliFirst2 = tci.GetFirstValue(key);
				//a current counter may be absent in history for a particular toner
				bool isImportantCounter =
                    ((tci.IsBlackToner && key == Keys.TotalPages) ||
                    (!tci.IsBlackToner && key != Keys.TotalPages));
                int value = 0;
				// The important counter is TotalPages for a black toner and every other counter
				// for the rest; for a starter toner, its printed value is the last reading itself,
				// e.g. 1800 pages, with no first-reading cell.
				if (isImportantCounter && tci.IsStarterToner)
				{
                    //printed pages value for starter toners
					wb("<td></td>");
                    value = vliLast2.iValue;
				}
				else
				{
					wbDateAndValue(vliFirst2);
                    if (vliFirst2 != null)
                    {
                        value = vliLast2.iValue - vliFirst2.iValue;
                    }
				}
                wb("<td>" + (isImportantCounter ? "<b>" : "") + value + (isImportantCounter ? "</b>" : "") + "</td>");
                if (isImportantCounter)
                {
                    // Keeps the value of the important counter; with the two counters in
                    // Keys.counters, exactly one counter qualifies for each toner.
                    totalPrinted = value;
                }
			}
			//toner size
			VarLogItem tonerSize = tci.GetFirstValue(PSVPrinter.TonerSizeKey(k));
			int tonerPercent = 0;
			if (tonerSize != null)
			{
				// average: 2006 -> 2009, 2012 -> 2019
				if (tonerSize.iValue % 10 == 9)
				{
					tonerSize.iValue++;
				}
				wbDateAndValue(tonerSize);
				tonerPercent = tonerSize.iValue;
			}
			else
			{
                // Without a logged size, 2000 is assumed for a starter toner and 5000 otherwise,
                // marked in the cell with "~" or "?".
                if (tci.IsStarterToner)
                {
                    tonerPercent = 2000;
                    wb("<td>~ " + (tonerPercent > 0 ? tonerPercent.ToString() : "?") + "</td>");
                }
                else
                {
                    tonerPercent = 5000;
                    wb("<td>? " + (tonerPercent > 0 ? tonerPercent.ToString() : "?") + "</td>");
                }
			}
			//printed vs toner Size
			if (!isIcomplete && totalPrinted > 0 && tonerPercent > 0)
			{
				int value = totalPrinted * 100 / tonerPercent;
				wb("<td>" + value + "</td>");
				printed_size_stats.Add(value);
			}
			else
			{
				wb("<td></td>");
			}
			wb("");
		}

		/// <summary>
		/// A null reading gives an empty cell; otherwise the value is shown with its date as a
		/// tooltip.
		/// </summary>
		private void wbDateAndValue(VarLogItem vli)
		{
			wb("<td>" + (vli == null ? "" : "<span title='" + DateTimeUtil.DateStr(vli.dtDateTime) + "'>" + vli.iValue.ToString() + "</span>") + "</td>");
		}

		/// <summary>
		/// Opens a new table whenever the year:month of the row changes; monthStart null means no
		/// table is open yet, so nothing is closed.
		/// </summary>
		private void StartMonth(DateTime dt)
		{
			String sNow = dt.Year + ":" + dt.Month;
			if (sNow != monthStart)
			{
				if (monthStart != null)
				{
					w("</table><p>");
				}
				w(htmlTable);
				monthStart = sNow;
			}
		}

		private void StartMonth2(DateTime dt)
		{
			String sNow = dt.Year + ":" + dt.Month;
			if (sNow != monthStart)
			{
				if (monthStart != null)
				{
					w("</table><p>");
				}
				w(htmlTable);
				monthStart = sNow;
			}
		}

		/// <summary>
		/// Writes one history row; a level of 0 still gets a bar one pixel wide, because the width
		/// is iVal + 1.
		/// </summary>
		private void ShowDateValue(DateTime dt, int iVal, bool showTime, int iPageCount, DateTime? dtPageCount)
		{
			StartMonth(dt);
			w("<tr bgcolor='white'>");
			wtd(showTime ? dt.ToString() : dt.ToShortDateString());
			w("<td align=right>" + iVal + "</td>");
			wtd("<img src='img/dot_black.gif' width='" + (iVal + 1) + "' height='10'>");
			wtd(iPageCount.ToString());
			wtd(dtPageCount.ToString());
			w("");
		}

		/// <summary>
		/// The caller passes bReal as showTime, so real readings show date and time, and filled
		/// days show the date only.
		/// </summary>
		private void ShowDateValue2(DateTime dt, int iVal, bool showTime, int iPageCount, DateTime? dtPageCount)
		{
			StartMonth(dt);
			w("<tr bgcolor='white'>");
			wtd(showTime ? dt.ToString() : dt.ToShortDateString());
			w("<td align=right>" + iVal + "</td>");
			wtd("<img src='img/dot_black.gif' width='" + (iVal + 1) + "' height='10'>");
			w("<td align=center>" + iPageCount + "</td>");
			wtd(dtPageCount.ToString());
			w("");
		}

		protected void Page_Load(object sender, System.EventArgs e)
		{
			// Report mode comes first, so a scheduled request or a cmdShowReport request never
			// reaches the history view or the form.
			TryCatch(delegate()
            {
                // Must be set before GetUsersSelection, which skips the remote-site and format
                // handling when scheduled.
                bSchedule = RequestStr("schedule").ToLower() == "true";
                GetUsersSelection();

                // The page header is written only for interactive web requests, so scheduled and
                // exported output start with the report itself.
                if (RequestStr("cmdShowReport") != "" || bSchedule)
                {
                    if (RequestStr("cmdShowReport") != "" && bWeb)
                    {
                        ShowPageHeader(353);
                        w("<p>");
                    }
                    ShowReport();
                    return;
                }
                else
                {
                    ShowPageHeader(353);
                    // cmd=logs shows the history of one toner, as linked from the report rows.
                    if ("logs" == RequestStr("cmd"))
                    {
                        ShowTonerChangeHistory2();
                        return;
                    }

                    w(WebSelectRemoteSite.GetRemoteSiteJSFunction("form1"));
                    w("<form name='form1' id='form1' action='TonerChangesReport.aspx' method='post'>");

                    ShowTonerChangesScheduleTable(iRS_ID, false, "form1");
                    w("</form>");

                    return;
                }
            });
		}

        bool bSchedule;
        int iRS_ID = 0;
        int iGroupP_ID = 0;

		/// <summary>
		/// Reads the remote site and printer group, and for interactive requests also the output
		/// format.
		/// </summary>
		void GetUsersSelection()
		{
			int.TryParse(q("rs_id"), out iRS_ID);
			int.TryParse(q("PrnGrp"), out iGroupP_ID);
			// Scheduled runs keep the group from the request and keep bWeb true.
			if (bSchedule)
			{
				return;
			}

			int iRS_ID2 = 0;
			int.TryParse(q("RemoteSite"), out iRS_ID2);
			// A change of remote site in the form makes the old group id invalid, so it is reset
			// to 0.
			if (iRS_ID2 != iRS_ID)
			{
				iGroupP_ID = 0;
			}

			String format = q("format");
			// Excel output is the same HTML sent with an Excel content type and a timestamped file
			// name.
			if ("excel" == format)
			{
				Response.ContentType = "application/vnd.ms-excel";
				Response.AddHeader("Content-Disposition", "filename=Report-TonerChanges-" + DateTime.Now.ToString("yyyyMMdd-hhmm") + ".xls");
				bWeb = false;
			}
			else if (Name.csv == format)
			{
				Response.ContentType = "application/csv";
				Response.AddHeader("Content-Disposition", "filename=Report-TonerChanges-" + DateTime.Now.ToString("yyyyMMdd-hhmm") + ".csv");
				bWeb = false;
			}
			return;
		}

		DateTime dtStart;
		String monthStart;
        int iRecordsCount = 0;
        int iCountRead = 0;
        StringBuilder sb;

		/// <summary>
		/// Buffers into sb only; nothing reaches the response until wbf.
		/// </summary>
		private void wb(string s)
		{
			sb.Append(s);
		}

		/// <summary>
		/// Appends and, unless scheduled, writes the buffer out with wf and empties it; a scheduled
		/// run keeps everything in sb.
		/// </summary>
		private void wbf(string s)
		{
			sb.Append(s);
			if (!bSchedule)
			{
				wf(sb.ToString());
				sb.Length = 0;
			}
		}

		/// <summary>
		/// Works out the dates and the printer list, then starts the HTML head in sb and hands off
		/// to the CSV or HTML report.
		/// </summary>
		private void ShowReport()
		{
			bDebug = true;
			dtStart = DateTime.Now;
			String sFromDate = RequestStr("FromDate");
			String sToDate = RequestStr("ToDate");

			// A scheduled run replaces the request dates with a period computed from noofunits and
			// period.
			if (bSchedule)
			{
				DateTime dtToDate, dtFromDate;
				GetFromAndToDates(RequestStr("noofunits"), RequestStr("period"), out dtFromDate, out dtToDate);
				sFromDate = dtFromDate.ToString();
				sToDate = dtToDate.ToString();
			}
			string sMsg = Engine.ValidateFromAndToDates(iLanguageId, sFromDate, sToDate);
			if (sMsg != "")
			{
				w(StringName(DDK.YouMustSetTheDateString));
				return;
			}
			PSVPrinter objPrn = d.GetPrinter(iGroupP_ID);
			if (objPrn == null)
			{
				w("Wrong printer group?");
				return;
			}
            string sPrinters;
			// A group is expanded into its printers; any other device is reported on its own.
			if (objPrn.Type == (int)PSVPrinter.Types.Group)
			{
				sPrinters = GetNoDuplicateDevicesInGroup(iGroupP_ID);
			}
			else
			{
				sPrinters = iGroupP_ID.ToString();
			}
			if (sPrinters.Trim() == "")
			{
				w("<p><b> " + StringName(DDK.NoDataAvailable) + ".</b>");
				return;
			}

			// The buffer is created here, so wb and wbf must not be used on paths that return
			// before this line.
			sb = new StringBuilder(10 * 1000);
			wb("<html><head><title>" + StringName(DDK.TonerChangesReport) + ": " + StringName(DDK.Printers) + "</title>");
			wbStyle();
			wb("</head><body>");

			if (q("format") == Name.csv)
			{
				DisplayReport_CSV(sFromDate, sToDate, objPrn, sPrinters);
			}
			else
			{
				DisplayReport(sFromDate, sToDate, objPrn, sPrinters);
			}
		}

		/// <summary>
		/// Builds a comma-separated id list, skipping disabled devices and devices that
		/// PrintersSnInfo reports as duplicates.
		/// </summary>
		private string GetNoDuplicateDevicesInGroup(int iGroupP_ID)
		{
			// Group id 0 means every print device, rather than the members of one group.
			IEnumerable<PSVPrinter> ePrinters = iGroupP_ID == 0 ? d.AllPrintDevices : d.GetAllPrintersInGroupDict(iGroupP_ID, pdbx).Values;
			PrintersSnInfo pSnInfo = new PrintersSnInfo(d);
			StringBuilder sb = new StringBuilder();
			foreach(PSVPrinter pr in ePrinters)
			{
				if (pr.Status == PSVPrinter.iStatusDisabled)
					continue;
				if (pSnInfo.IsDuplicate(pr.P_ID))
				{
                    continue;
				}
				if (sb.Length > 0)
				{
					sb.Append(",");
				}
				sb.Append(pr.P_ID);
			}
			return sb.ToString();
		}

		private void wbStyle()
		{
			wb("<style>");
			wb("A { CURSOR: hand; COLOR: navy; TEXT-DECORATION: none }");
			wb("BODY { FONT-FAMILY: Tahoma,Verdana,Arial,sans-serif; FONT-SIZE: 16px; }");
			wb("TH { FONT-FAMILY: Tahoma,Verdana,Arial,sans-serif; FONT-SIZE: 14px; FONT-WEIGHT: bold; COLOR: #666666;}");
			wb("TD { FONT-FAMILY: Tahoma,Verdana,Arial,sans-serif; FONT-SIZE: 14px; }");
			wb("</style>");
		}

		/// <summary>
		/// Reads and detects first, then writes rows for items with at least 100 printed pages,
		/// then the statistics.
		/// </summary>
		void DisplayReport(String sFromDate, String sToDate, PSVPrinter objPrn, String sPrinters)
		{
			PKeyVarLog pkeyVarLog = GetTonerChangeData(sPrinters);
			string sTableSize = q("TableSize");
			String format = q("format");
			// TableSize is used only with format=web and a valid integer; otherwise 100000 rows
			// share one header.
			if ("web" != format || !int.TryParse(sTableSize, out iTableSize))
			{
				iTableSize = 100 * 1000;
			}
			iRecordsCount = 0;
			foreach (TonerChangeItem tci in pkeyVarLog.EnumPKSortedTCIs())
			{
				int firstValue = tci.GetFirstValue(tci.iKeyType).iValue;
				bool isIncomplete = firstValue < minFirstValForStat;
				if (tci.PrintedPages >= 100)
				{
					// A header goes before record 0 and before every multiple of iTableSize.
					if (iRecordsCount % iTableSize == 0)
					{
						WriteTableHeader();
					}
					ShowItem(tci, isIncomplete);
					iRecordsCount++;
				}
			}
			// Closes the last table and flushes the buffered rows; ShowStats then writes directly
			// with w.
			wbf("</table>");

			ShowStats(format);
		}

		/// <summary>
		/// Writes two histograms: the remaining percentage at replacement, then printed/size
		/// percentages grouped in steps of 25; bar widths in web mode are the counts in pixels.
		/// </summary>
		private void ShowStats(String format)
		{
			w("<h3>Statistics: 'Toner Replaced At' ('Last Recorded %')</h3>");
            w("<table cellspacing=5><tr><th>Value</th><th>Count</th>");
			if (format == "web") w("<th>Chart</th>");
			w("");

			// One row per distinct percentage, in ascending order, because the histogram is
			// sorted.
			foreach (KeyValuePair<int, int> kvp in lastPercentStats.sd)
            {
				w("<tr><td align=right>" + kvp.Key + "%</td><td align=right>" + kvp.Value + "</td>");
				if (format == "web")
				{
					w("<td><div style='background-color:DarkOrange;width:" + kvp.Value + "px;'>&nbsp;</div></td>");
				}
				w("");
			}
			w("</table>");
			w("<p><b>Total " + lastPercentStats.count + " toners, replaced with remaining average: " + lastPercentStats.Average + " %</b>");

			string sExplanation = "'Printed Pages' / 'Toner Size' %";
			w("<h3>Statistics: " + sExplanation + "</h3>");
			SortedDictionary<int, int> sortedByGroup = new SortedDictionary<int, int>();
			int groupSize = 25;
			// A value of 70 falls in group 70 / 25 = 2, which is labelled "50% : 74%".
			foreach (KeyValuePair<int, int> kvp in printed_size_stats.sd)
			{
				int groupKey = kvp.Key / groupSize;
				sortedByGroup[groupKey] = sortedByGroup.ContainsKey(groupKey) ? sortedByGroup[groupKey] + kvp.Value : kvp.Value;
			}
			w("<table cellspacing=5><tr><th>Value</th><th>Count</th>");
			if (format == "web") w("<th>Chart</th>");
			w("");
			foreach (KeyValuePair<int, int> kvp in sortedByGroup)
			{
				// Group k covers k*25 to k*25+24, matching the integer division above.
				w("<tr><td align=center>" + (kvp.Key * groupSize) + "% : " + ((kvp.Key + 1) * groupSize - 1) + "%</td><td align=right>" + kvp.Value + "</td>");
				if (format == "web")
				{
					w("<td><div style='background-color:SteelBlue;width:" + kvp.Value + "px;'>&nbsp;</div></td>");
				}
				w("");
			}
			w("</table>");
			w("<p><b>Average " + sExplanation + ": " + printed_size_stats.Average + "</b>");
			w("<p>Note: " + sExplanation + " is calculated when 'First Recorded %' >= " + minFirstValForStat);
		}
	}
}
