using System;
using System.Text;
using System.Collections.Generic;
using System.Web.UI;
using PSVCore;
using OBTAVEL.Common;

namespace OBTAVEL.Web {
	public class DrumUsage : PsvCoreBase {
		private int lang = 11;

		public PsvDatabase pdb;
		/// <summary>Set by the page: tells whether the client still waits for the report.</summary>
		public Func<bool> _IsConnected;
		bool IsConnected() { return _IsConnected == null || _IsConnected(); }

		/// <summary>
		/// simple class to keep tract of how many times a value is seen
		/// </summary>
		class Stat {
			public void Add(int n) {
				// Counts how many times each value is added; Get returns 0 for a value never
				// added.
				sd[n] = sd.ContainsKey(n) ? sd[n] + 1: 1;
			}

			// return 0 if none
			public int Get(int n) {
				if (!sd.ContainsKey(n)) return 0;
				else return sd[n];
			}

			public SortedDictionary<int, int> sd= new SortedDictionary<int,int>();
		}

		public enum Views {Drum, Fuser, Belt, All, Drums = Drum, Fusers = Fuser, Belts = Belt}

		/// <summary>
		/// singleton object (for performance) to cache the varlog data, it will be accessed many times so it must be readily fetchable
		/// </summary>
		public static VarLogData vlData;
		internal static readonly object vlLock = new object();

		/// <summary>
		/// optimization of the varlog data into a in-memory database for speed
		/// indexed by printer id, key
		/// </summary>
		public class VarLogData {
			/// <summary>
			/// maintain a list of keys that has been loaded so they don't have to be reloaded
			/// </summary>
			public SortedDictionary<int, int> sdLoadedKeys= new SortedDictionary<int, int>();
			public SortedDictionary<int, K2LTV> sdP = new SortedDictionary<int, K2LTV>();

			/// <summary>
			/// for each known key for a printer, get just the keys that need loading by comparing against loadedkeys
			/// </summary>
			internal List<int> GetMissingKeys(IEnumerable<int> keys) {
				// Returns null rather than an empty list when every key is already loaded; callers
				// test for null.
				List<int> li = null;
				foreach (int k in keys) if (!sdLoadedKeys.ContainsKey(k)) {
					if (li==null) li = new List<int>();
					li.Add(k);
				}
				return li;
			}

			/// <summary>
			/// indicate that supplied keys have been loaded
			/// </summary>
			internal void SetLoadedKeys(IEnumerable<int> keys) {
				// Keys are marked loaded even if no rows came back for them, so they are not
				// queried again.
				foreach (int key in keys) sdLoadedKeys[key] = 1;
			}

			public class K2LTV : SortedDictionary<int, LTV> {}
			/// <summary>
			/// a class to keep tract of what we loaded.  all the data for a single key
			/// </summary>
			public class LTV {
				public List<TV> ltv= new List<TV>();
				/// <summary>
				/// Adding clears the flag so the next Sort or GetSorted sorts again.
				/// </summary>
				private bool isSorted = false;
				public void Add(TV item) { ltv.Add(item); isSorted = false; }

				public void Sort() {
					if (isSorted) return;
					ltv.Sort();
					isSorted = true;
				}

				/// <summary>
				/// get data ready to use
				/// </summary>
				/// <returns></returns>
				public IEnumerable<TV> GetSorted() {
					Sort();
					return ltv;
				}
			}
			public class TV : IComparable {
				/// <summary>
				/// the secs2000 timestamp of the varvallog
				/// </summary>
				public int t;
				public int v;

				/// <summary>
				/// Orders by timestamp only; two entries with the same t compare as equal and their
				/// order after sorting is not fixed.
				/// </summary>
				public int CompareTo(object obj) {
					var tv = (TV)obj;
					if (t == tv.t) return 0;
					else if (t > tv.t) return 1;
					else return -1;
				}

				public DateTime dt { get { return DateTimeUtil.Secs2DT(t);}}
			}

			public void Add(int p, int k, int t, int v) {
				if (!sdP.ContainsKey(p)) sdP[p] = new K2LTV();
				var k2v = sdP[p];
				if (!k2v.ContainsKey(k)) k2v[k] = new LTV();
				k2v[k].Add(new TV {t = t, v = v});
			}
			public class TData {
				public int t;  //timestamp stored as secs2000
				public SortedDictionary<int, TV> k2tv = new SortedDictionary<int, TV>();   //key and timestamp/value
				public int n;

				/// <summary>
				/// The clone copies the TV references, not the TV objects, and leaves n at zero.
				/// </summary>
				public TData Clone() {
					var tv = new TData {t = t};
					foreach(var kv in k2tv) tv.k2tv[kv.Key] = kv.Value;
					return tv;
				}
			}
			public class T2Data {
				public int t;
				public SortedDictionary<int, TV> k2tv = new SortedDictionary<int,TV>();
				public SortedDictionary<int, TV> k2tvPre = new SortedDictionary<int,TV>();
				public int tPre;
				public int n;

				/// <summary>
				/// k2tvPre is not copied, so a clone has an empty previous set.
				/// </summary>
				public T2Data Clone() {
					var tv = new T2Data {t = t, tPre = tPre};
					foreach(var kv in k2tv) tv.k2tv[kv.Key] = kv.Value;
					return tv;
				}
				public TV Get(int k) {
					if (!k2tv.ContainsKey(k)) return null; else return k2tv[k];
				}
				public TV GetPre(int k) {
					if (!k2tvPre.ContainsKey(k)) return null; else return k2tvPre[k];
				}
			}

			// iterator, return all the values in timestamp order
			public IEnumerable<TData> EnumByT(int p, IEnumerable<int> keys) {
				// Every key passed in must already be in sdP[p], otherwise the indexer throws;
				// callers pass the printer's own key set.
				SortedDictionary<int, LTV> k2ltv = sdP[p];
				var j = new SortedDictionary<int, int>();   //key, pos
				foreach(var k in keys) {
					j[k] = -1;
					k2ltv[k].Sort();
				}
				var card= new TData();
				// A k-way merge over the per-key sorted lists: each round finds the smallest next
				// timestamp, then advances every key that has a value at exactly that time.
				while (true) {
					int nearest = int.MaxValue;
					foreach(int j1 in keys) {
						List<TV> ltv = k2ltv[j1].ltv;
						int pos = j[j1] + 1;
						if (pos < ltv.Count) {
							TV tv = ltv[pos];
							if (tv.t < nearest) nearest = tv.t;
						}
					}
					// int.MaxValue means every list is used up, which ends the enumeration.
					if (nearest == int.MaxValue) break;

					foreach(int j1 in keys) {
						List<TV> ltv = k2ltv[j1].ltv;
						int pos = j[j1] + 1;
						if (pos < ltv.Count) {
							TV tv = ltv[pos];
							if (tv.t == nearest) {
								// card keeps the last value of keys that did not change this
								// round, so k2tv holds the latest known value per key as of
								// card.t.
								card.k2tv[j1] = tv;
								j[j1] = pos;
							}
						}
					}
					card.t = nearest;
					card.n++;
					// The same card object is yielded every time and changed in place afterwards.
					yield return card;
				}
			}
			public IEnumerable<T2Data> EnumByT2(int p, IEnumerable<int> keys) {
				SortedDictionary<int, LTV> k2ltv = sdP[p];
				var j = new SortedDictionary<int, int>();   //key, pos
				foreach(var k in keys) {
					j[k] = -1;
					k2ltv[k].Sort();
				}
				var card= new T2Data();
				int nearest;
				while (true) {
					nearest = int.MaxValue;
					foreach(int j1 in keys) {
						List<TV> ltv = k2ltv[j1].ltv;
						int pos = j[j1] + 1;
						if (pos < ltv.Count) {
							TV tv = ltv[pos];
							if (tv.t < nearest) nearest = tv.t;
						}
					}
					if (nearest == int.MaxValue) break;

					foreach(int j1 in keys) {
						List<TV> ltv = k2ltv[j1].ltv;
						int pos = j[j1] + 1;
						if (pos < ltv.Count) {
							TV tv = ltv[pos];
							if (tv.t == nearest) {
								// Before overwriting, the prior value of this key is kept in
								// k2tvPre so callers can compare consecutive readings of one key.
								if (card.k2tv.ContainsKey(j1)) card.k2tvPre[j1] = card.k2tv[j1];
								card.k2tv[j1] = tv;
								j[j1] = pos;
							}
						}
					}
					card.tPre = card.t;
					card.t = nearest;
					card.n++;
					yield return card;
				}
			}
		}

		public class ReportOptions {
			public enum PrintersStates {All = 0, InService = 1, NotInService = 2}   //these are group of printers, an enough that anything not in service hasn't respondederd in X days
			public enum SuppliesStates {All = 0, Installed = 1, Replaced = 2}   // these are group of supplies, at least one user that replaced might have installed
			//this selects the type of supplies
			public Views view;
			//of those printe5rs, which states
			public PrintersStates printersState;
			// of those supplies, which states
			public SuppliesStates suppliesState;
			//optional columns
			public bool showPages, showUsage, showPredict;
			// a generic number, whatever is left needs additional qualification
			public int percentRemaining = 100;
			public int daysResponded = 14;

			//useful for debugging main logic, see varlogs
			public bool showData = true;
		}

		public class KeyPair {
			public int keyCount, keySize;
		}
		// an important value has a key, value and when the data occured
		public class KeyVal {
			public int key, val;
			public DateTime dt;
			public KeyVal Clone() { return new KeyVal {key = key, val = val, dt = dt};}
		}
		// when a device sets for a supply, usually the always send eltid 342 (key 1090) near the same time: usage count, total pages, size of drum
		public class SupplyVals {
			public KeyVal count, size, pages;

			public SupplyVals Clone() { return new SupplyVals {
				count = count==null?null: count.Clone(),
				size = size==null?null: size.Clone(),
				pages = pages==null?null: pages.Clone()
			};}
		}

		/// <summary>
		/// for the device (printer) there is one of these for each of drum, fuser, belt
		/// </summary>
		public class SupplyData {
			public SupplyVals first, last;
		}

		/// <summary>
		/// one of these for each drum, fuser, belt
		/// </summary>
		public class SupplyItem {
			/// <summary>
			/// printer of this supply
			/// </summary>
			public PSVPrinter p;
			// the key for this drum/belt/fuser
			public KeyPair keys;
			public int keyPages;

			public SupplyVals latest, first;

			/// <summary>
			/// it is possile that a supply was cleared and measured.  this is each time a supply item was changed.  it is a list
			/// </summary>
			public List<SupplyData> data = new List<SupplyData>();

			// whenever an eltid is used by a key, remeber it (there are a fixed number)
			public SortedDictionary<int, int> sdKeyUsed2Key = new SortedDictionary<int,int>();

			// return true if ready to be part of a report like this
			public bool InService(int maxDaysResponded) {
				if (p.Status != PSVPrinter.iStatusActive) return false;
				double d = (DateTime.Now - p.LastRespondedDt).TotalDays;   // when was the last time this printer started in the eip cd 
				return d <= maxDaysResponded;
			}
		}
		class Converter {
			public static int? StrToIntn(string s) {
				int n;
				if (!string.IsNullOrEmpty(s) && int.TryParse(s, out n)) return n;
				else return null;
			}
			public static string IntnToStr(int? i) {
				if (i.HasValue) return i.ToString(); else return null;
			}
		}
		/// <summary>
		/// used to create the data structures with data in them for a report
		/// </summary>
		public class SupplyItemChange {
			public SupplyItem si;
			public SupplyData sd;
			public int changeCount;
			public int changePages;
			public bool isReplaced;

			public int? lastCount {get { return Converter.StrToIntn(DrumUsage.GetVal(sd.last.count));}}
			public int? lastSize {get { return Converter.StrToIntn(DrumUsage.GetVal(sd.last.size));}}
			public int? lastPercent {
				get {
					int? c = lastCount, s = lastSize;
					if (!c.HasValue || !s.HasValue || s==0) return null;	//for safety
					// Percent left of the supply, e.g. size 50000 and count 20000 gives
					// (50000-20000)*100/50000 = 60; integer division rounds down, and a count past
					// the size gives 0.
					int? n = (lastSize-lastCount) * 100 / lastSize;
					if (n<0) n = 0;
					return n;
				}
			}
			public DateTime? dtnSize {
				get {
					if (sd != null && sd.first != null && sd.last != null && sd.first.count != null && sd.last.count != null && sd.last.size != null) {
						int c1 = sd.first.count.val, c2 = sd.last.count.val, s = sd.last.size.val;
						// Equal counts mean no usage and the rate would divide by zero, so no
						// prediction is made.
						if (c2 != c1) {
							DateTime d1 = sd.first.count.dt, d2 = sd.last.count.dt;
							// Straight-line projection of when the count reaches the size, e.g.
							// count 1000 on day 0 and 3000 on day 10 with size 11000 gives day 0 +
							// 10*(11000-1000)/(3000-1000) = day 50.
							return d1.AddSeconds( ((d2.Subtract(d1)).TotalSeconds) * (s-c1) / (c2-c1) );
						}
					}
					return null;
				}
			}

			// 0 if today or past, 15 if two "weeks" (15 days)
			public int? DaysTo(DateTime? dtn) {
				if (!dtn.HasValue) return null;
				// The cast truncates partial days; a date already passed gives 0.
				var d = (int)(dtn.Value - DateTime.Now).TotalDays;
				return d < 0 ? 0 : d;
			}

			public static List<string> Headers(ReportOptions ro) {
				var li = new List<string>() {
					"Printer Id", "Printer Address", "Printer Model", "Serial Number", "Printer Status",
					"Supply Type", "Supply Status", "Supply Size",
					"First Date", "First Count"};
				if (ro.showPages) li.Add("First Pages");
				li.AddRange(new string[] {"Latest Date", "Latest Count", "Remaining %"});
				if (ro.showPages) li.Add("Latest Pages");
				if (ro.showUsage) {
					li.Add("Count Change");
					if (ro.showPages) {li.Add("Pages Change"); li.Add("Count/ Pages");}
				}
				if (ro.showPredict) {li.Add("Predicted 0%"); li.Add("Weeks To_0%");}
				return li;
			}

			// get the column values
			public List<string> Values(ReportOptions ro) {
				var inServ = si.InService(ro.daysResponded);
				var li = new List<string> {
					si.p.P_ID.ToString(), si.p.Address, si.p.Model, GetSerialNumber(si.p),   // 0 3
					inServ? "In Service": "Not In Service",   // 4
					PsvConfig.datadict.GetStringName(si.keys.keyCount, 11), isReplaced?"Replaced":"Installed", Converter.IntnToStr(lastSize),
					DateTimeUtil.DateStr(sd.first.count.dt), GetVal(sd.first.count)		};
				if (ro.showPages) li.Add(GetVal(sd.first.pages));
				li.Add(DateTimeUtil.DateStr(sd.last.count.dt));
				li.Add(Converter.IntnToStr(lastCount));
				li.Add(Converter.IntnToStr(lastPercent));
				if (ro.showPages) li.Add(GetVal(sd.last.pages));
				if (ro.showUsage) {
					li.Add(changeCount.ToString());
					if (ro.showPages) {
						li.Add(changePages.ToString());
						li.Add(changePages==0?"": string.Format("{0:N3}", (double)changeCount/(double)changePages));
					}
				}
				if (ro.showPredict) {
					// Replaced parts and printers not in service get empty prediction cells so the
					// columns still line up with the headers.
					if (!inServ || isReplaced) {li.Add(null); li.Add(null);}
					else {
						DateTime? dtn = dtnSize;
						li.Add(DateTimeUtil.DateStrN(dtnSize));
						int? n = DaysTo(dtn);
						// Whole weeks, rounded down: 20 days gives 2.
						li.Add(!n.HasValue?null: (n/7).ToString());
					}
				}
				return li;
			}
		}

		public void ShowReport(PSVData d, ReportOptions ro) {
			var startt = DateTime.Now;
			int itemsCount = 0, installCount = 0, replacedCount = 0;
			int maxPredictWeeks = 52;

			double totalCount = 0, totalPages = 0;
			var statPercent = new Stat();
			var statWeeks = new Stat();

			foreach(SupplyItemChange sic in EnumSupplyItemsChangesFromCache(d, ro.view)) {
				// Stops the report as soon as the client has gone away.
				if (!IsConnected()) {return;}

				//create a dynamic filter given the report options
				if (!IsMatch(ro, sic)) continue;

				// A new table with its header is started every 10 rows so output can be flushed as
				// it goes; without showData only a progress star is written.
				if (itemsCount % 10 == 0) {
					if (ro.showData) {
						if (itemsCount > 0) {w("</table>"); flush();}
						w(GetTableHeader(ro));
					} else {
						w(" *"); flush();
					}
				}

				//compute the stats if needed for charting

				int? n = sic.lastPercent;
				if (n.HasValue) statPercent.Add(n.Value);

				// Weeks are only charted for installed parts on printers in service, matching the
				// prediction columns.
				if (ro.showPredict && !sic.isReplaced && sic.si.InService(ro.daysResponded)) {
					int? days = sic.DaysTo(sic.dtnSize);
					if (days.HasValue) {
						int weeks = days.Value / 7;
						statWeeks.Add(weeks);
					}
				}

				itemsCount++;

				if (ro.showData) {
					var li = sic.Values(ro);
					string varLogsUri = string.Format("PrintersLog.aspx?mode=single&postback=true&P_ID={0}&fromdate={1}&todate={2}&View=All&ShowPageCounts=on&keys={3}&keys={4}&keys={5}&cmd=Show",
					                       sic.si.p.P_ID, DateTimeUtil.DateStr(sic.sd.first.count.dt), DateTimeUtil.DateStr(sic.sd.last.count.dt),
					                       sic.si.keys.keyCount, sic.si.keys.keySize, 125);
					w("<tr align=center>");
					wtd(string.Format("<a target='_blank' href='{0}'>{1}</a>", varLogsUri, sic.si.p.P_ID) );
					wtd(System.Web.HttpUtility.HtmlEncode(sic.si.p.Address));
					// Columns 0 and 1 are written above as a link and the address, so the loop
					// starts at 2.
					for (int i = 2 ; i < li.Count ; i++) {
						w("<td>" + System.Web.HttpUtility.HtmlEncode(li[i]) + "</td>");
					}
					w("</tr>");
				}

				if (sic.isReplaced) replacedCount++; else installCount++;
				totalCount += sic.changeCount;
				totalPages += sic.changePages;
			}
			if (ro.showData) {
				w("</table>");
			}
			w("<p>Total Installed: " + installCount + " Replaced: " + replacedCount);
			if (totalPages > 0) w("<p>Average Change Count / Change Pages: " + string.Format("{0:N3}", totalCount / totalPages));
			w("<p>Items Count: " + itemsCount + " Processing Time: " + DateTime.Now.Subtract(startt));

			wC3scripts();
			DrawChart(statPercent, "chart1", ro.view + ": Device Count / Latest % Remaining", "% remaining / device count", "bar", "steelblue", 0, 100, 10);
			if (ro.showPredict) DrawChart(statWeeks, "chart2", ro.view + ": Device Count / Weeks Remaining", "weeks remaining / device count", "area-spline", "darkorange", 0, maxPredictWeeks, 4);
		}

		static bool IsMatch(ReportOptions ro, SupplyItemChange sic) {
			var daysLastResponded = (DateTime.Now - sic.si.p.LastRespondedDt).TotalDays;

			//include of exclude printers
			if (ro.printersState == ReportOptions.PrintersStates.InService && !sic.si.InService(ro.daysResponded)) return false;
			if (ro.printersState == ReportOptions.PrintersStates.NotInService && sic.si.InService(ro.daysResponded)) return false;

			switch(ro.suppliesState) {
				case ReportOptions.SuppliesStates.Installed:
					if (sic.isReplaced) return false;
					// percentRemaining of 100 means no limit; lower values keep only parts with
					// that percent or less left.
					if (ro.percentRemaining < 100) {
						int? n = sic.lastPercent;
						if (!n.HasValue || n.Value > ro.percentRemaining) return false;
					}
					break;
				case ReportOptions.SuppliesStates.Replaced:
					if (!sic.isReplaced) return false;
					break;
			}

			// If there is little usage for this supply item, it may not have been revaluated in several days but
			// this is datecode usage
			if (daysLastResponded > ro.daysResponded) {
				var usageDays = sic.sd.last.count.dt.Subtract(sic.sd.first.count.dt).TotalDays;
				if (usageDays < 3) return false;
			}

			return true;
		}

		private void DrawChart(Stat st, string divName, string title, string label, string type, string color, int xMin, int xMax, int xStep) {
			w("<hr><h3>" + title + "</h3>");
			w("<div id='" + divName + "'></div>");
			w("<script>var " + divName + " = c3.generate({  bindto: '#" + divName + "'");
			w(", data: { columns: [ ['" + label + "'");
			// One value per integer from 0 to xMax, with 0 where nothing was counted, so the chart
			// has no gaps.
			for (int i = 0 ; i <= xMax ; i++) w("," + st.Get(i));
			w("] ]");
			w(", type: '" + type + "'");
			w(", colors: { '"+label+"':'"+color+"' }");
			w("}, bar: {\twidth: { ratio: 0.7 } }");
			w(", axis: { x: { tick: { values: [" + xMin );
			for (int i = xMin+xStep ; i <= xMax ; i += xStep) w(", " + i);
			w("] } } }");
			w("\t}); </script>");
		}
		// another scripts-> pages are self contained
		private void wC3scripts() {
			w("<link href='d3/css/c3.css' rel='stylesheet' type='text/css' />");
			w(GetJqueryScript());
			w("<script src='d3/js/d3.min.js' type='text/javascript'></script>");
			w("<script src='d3/js/c3.min.js' type='text/javascript'></script>");
		}
		public static string GetJqueryScript() {
			return  "<script src='d3/js/jquery-1.11.0.min.js' type='text/javascript'></script>";
		}

		public string GetCsv(PSVData d, ReportOptions ro) {
			var sb = new StringBuilder();
			// header
			bool b = true;
			foreach(var item in SupplyItemChange.Headers(ro)) {
				if (b) b = false; else sb.Append(',');
				sb.Append(item);
			}

			//data
			foreach (SupplyItemChange sic in EnumSupplyItemsChangesFromCache(d, ro.view)) {
				if (!IsConnected()) return null;

				//create a dynamic filter given the report options
				if (!IsMatch(ro, sic)) continue;

				sb.AppendLine();
				b = true;
				foreach(var item in sic.Values(ro)) {
					if (b) b = false; else sb.Append(',');
					sb.Append(item);
				}
			}
			return sb.ToString();
		}

		/// <summary>
		/// this causes the varlog cache to be loaded with the supplied keys
		/// </summary>
		public int ReadVarLogCache(IEnumerable<int> keys) {
			lock (vlLock) {
				if (vlData == null) vlData = new VarLogData();
				var lnew = vlData.GetMissingKeys(keys);
				// Nothing new to load: returns 0 without opening the database.
				if (lnew == null) return 0;
				using(var pdb = EditionOption.NewPsvDatabase()) {
					return LoadToVarLogCache(lnew, pdb);
				}
			}
		}

		/// <summary>
		/// getting all the suppley items is a great optimization when using multiple
		/// keys.  you can then read the varlog table once per printer and get all the supply
		/// items that got reset (as if a new supply item was added).
		/// 
		/// there can be multiple rows per supply item
		/// </summary>
		public IEnumerable<SupplyItemChange> EnumSupplyItemsChangesFromCache(PSVData d, Views view) {
			var keyPairs = GetSuppliesKeys(view);
			bool debug = false;
			var allItems = GetSupplyItems(d, keyPairs);
			var reportingKeys = GetAllUsedKeys(allItems);

			//load the cache of all needed data
			var dtstart = DateTime.Now;
			// Loads every key used by any item in one pass, so each printer is read from memory
			// afterwards.
			int count = ReadVarLogCache(reportingKeys.Keys);
			if (count > 0) w(" Data records: " + count + " time: " + (DateTime.Now - dtstart) + "<br>");

			// build the report sections from the cached values (fast!)
			foreach(var si in allItems) {
				if (debug) w("<hr>Printer: " + si.p.Title);
				if (debug) wValues("Latest Values", si.latest);
				lock (vlLock) {
					ReadVarLogFromCache(si, false);
				}
				if (debug) wValues("First Values", si.first);

				int n = 0;
				foreach(var sd in si.data) {	
					n++;
					//somehow we got the first and missing first data (except the last), never seen but this is an example
					if (sd.first == null || sd.first.count == null) {
						if (debug) w("<li>first missing: " + si.p.Title);
						continue;
					}

					// Every part except the last in si.data was replaced; the last is the one
					// installed now.
					yield return new SupplyItemChange {si = si, sd = sd, 
						changeCount = sd.last.count.val - sd.first.count.val, 
						changePages = (sd.last.pages == null || sd.first.pages == null) ? 0 : sd.last.pages.val - sd.first.pages.val,
						isReplaced = n < si.data.Count};
				}
			}
		}

		// different view open different supply settings
		static string GetTableHeader(ReportOptions ro) {
			string h = "<p><table class='table1'><tr>";
			foreach(var item in SupplyItemChange.Headers(ro)) {
				h += "<th>" + item.Replace(" ", "<br>") + "</th>";
			}
			h += "</tr>";
			return h;
		}

		private string SN(int key) {
			return PsvConfig.datadict.StringName(key, lang);
		}
		private void wValues(string title, SupplyVals sv) {
			if (sv == null) return;
			w("<p>" + title + "</p>");
			if (sv.count != null) w("<li>" + SN(sv.count.key) + " : " + sv.count.val + " : " + DateTimeUtil.DateStr(sv.count.dt));
			if (sv.size != null) w("<li>" + SN(sv.size.key) + " : " + sv.size.val + " : " + DateTimeUtil.DateStr(sv.size.dt));
			if (sv.pages != null) w("<li>" + SN(sv.pages.key) + " : " + sv.pages.val + " : " + DateTimeUtil.DateStr(sv.pages.dt));
		}

		public static List<KeyPair> GetSuppliesKeys(Views view) {
			var li = new List<KeyPair>();
			// Any view other than Belt or Fuser, All included, uses the drum keys.
			int[] arKey = view==Views.Belt? PSVPrinter.arrKeyBelt: (view==Views.Fuser? PSVPrinter.arrKeyFuser: PSVPrinter.arrKeyDrum);
			int[] arLimit = view==Views.Belt? PSVPrinter.arrBeltLimits: (view==Views.Fuser? PSVPrinter.arrFuserLimits: PSVPrinter.arrDrumLimits);
			for (int i = 0 ; i < arKey.Length ; i++) {
				// The key and limit arrays are paired by index and must have the same length.
				li.Add(new KeyPair {keyCount = arKey[i], keySize = arLimit[i]});
			}
			return li;
		}

		/// <summary>
		/// gets the supplies for the supplied pair of key/size
		/// the latest counts are read, one query per supply item type
		/// also save the keys used
		/// </summary>
		public List<SupplyItem> GetSupplyItems(PSVData d, List<KeyPair> keyPairs) {
			var li= new List<SupplyItem>();

			// benchmarks indicate this always perfomce better, no reduced eltid querys in favor of a small bit of branching and less loops
			int pages = 342;	

			//get the latest inventory for each printer
			var pi = new PrintersSnInfo(d);
			foreach(var p in d.AllPrintDevices) {
				if (p.Status == PSVPrinter.iStatusDisabled) continue;
				// One physical printer may show up under several addresses; only one of them is
				// reported.
				if (pi.IsDuplicate(p.P_ID)) continue;		//multiple net addresses from same printer must be excluded

				foreach(var keys in keyPairs) {
					int dt;
					int iEltId;
					string value = p.VarValQCE(keys.keyCount, false, out iEltId, out dt);
					// A printer with no current count for this key has no such supply and gets no
					// item.
					if (string.IsNullOrEmpty(value)) continue;
					int keyCount;
					if (!int.TryParse(value, out keyCount)) continue;

					var si = new SupplyItem {p = p, latest = new SupplyVals(), keys = keys, keyPages = pages};
					si.latest.count = new KeyVal {key = keys.keyCount, dt = DateTimeUtil.Mins2DT(dt), val = keyCount};
					si.sdKeyUsed2Key[iEltId] = keys.keyCount;

					value = p.VarValQCE(keys.keySize, false, out iEltId, out dt);
					int keySize = 0;
					if (!string.IsNullOrEmpty(value) && int.TryParse(value, out keySize)) {
						si.latest.size = new KeyVal {key = keys.keySize, dt = DateTimeUtil.Mins2DT(dt), val = keySize};
					}
					// The element id is stored even when the size could not be read, so its log
					// key still gets loaded.
					si.sdKeyUsed2Key[iEltId] = keys.keySize;

					value = p.VarValQCE(si.keyPages, false, out iEltId, out dt);
					int pageCount;
					if (!string.IsNullOrEmpty(value) && int.TryParse(value, out pageCount)) {
						si.latest.pages = new KeyVal {key = pages, dt = DateTimeUtil.Mins2DT(dt), val = pageCount};
					}
					si.sdKeyUsed2Key[iEltId] = si.keyPages;
					li.Add(si);
				}
			}
			return li;
		}

		public SortedDictionary<int, int> GetAllUsedKeys(List<SupplyItem> siList) {
			var k2k = new SortedDictionary<int, int>();	
			foreach(var si in siList) 
				foreach(var kv in si.sdKeyUsed2Key) 
					k2k[kv.Key] = kv.Value;
			return k2k;
		}

		/// <summary>
		///  the data is loaded with a simple query from this object's gui object
		///  then looped and loaded into the singleton for performance reasons
		/// </summary>
		public int LoadToVarLogCache(IEnumerable<int> keys, PSVCore.ObtavelDatabase pdb) {
			if (vlData == null) vlData = new VarLogData();

			//read usage
			string ksCsv = GetKeysCsv(keys);
			// With no keys the query would have an empty IN list, so it returns before querying.
			if (string.IsNullOrEmpty(ksCsv)) return 0;
			pdb.DotSql.Select.All.From.Tbl("VarLog").Where.Fld("Key").In.LP.AddSql(ksCsv).RP.GetReader();

			int n = 0;
			while (pdb.Read()) {
				n++;
				//varvallog presently only stores std column values
				string value = pdb.ReadStrN("Value");
				int iv;
				// Non-numeric or empty log values are skipped but still counted in n.
				if (string.IsNullOrEmpty(value) || !int.TryParse(value, out iv)) continue;

				int p = pdb.ReadInt("Printer"), k = pdb.ReadInt("Key");
				DateTime dt = pdb.ReadDt("DateTime");
				int tv = DateTimeUtil.DT2Secs(dt);

				vlData.Add(p, k, tv, iv);
			}
			// Keys are marked loaded only after all rows are read, so a failed read leaves them to
			// be loaded again.
			vlData.SetLoadedKeys(keys);
			return n;
		}

		void ReadVarLogFromCache(DrumUsage.SupplyItem si, bool debug) {
			// With no cached log for this printer si.data stays empty and the item yields no rows.
			if (!vlData.sdP.ContainsKey(si.p.P_ID)) return;

			int c = int.MinValue, s = int.MinValue, pages = int.MinValue;
			DateTime dtPrev = DateTime.MinValue, dt = DateTime.MinValue;
			// right-left, last always is latest
			SupplyVals gui1 = new SupplyVals(), prevGui1 = new SupplyVals();
			bool firstSupply = true;

			var supData = new SupplyData();

			//sampling of the hiflow varlog
			//for performance preload varlog cache all data in a page's keys
			//for each printer and store in the singleton
			var ltvs = vlData.sdP[si.p.P_ID];
			var keys = ltvs.Keys;
			// EnumByT yields the same TData instance each time, so any value kept past one
			// iteration must be cloned, as prevGui1 and supData are below.
			foreach(var td in vlData.EnumByT(si.p.P_ID, keys)) {
				var tdt = DateTimeUtil.Secs2DT(td.t);
				//exclude same timestamps?
				if (tdt != dt) {

					//  counts went from 100 to 0 to 100
					//  save the prior and set a new first
					if (prevGui1.count != null && prevGui1.count.val > gui1.count.val && prevGui1.count.val - gui1.count.val > 200) {
						if (debug) w("<p>" + DateTimeUtil.DateTimeStr(prevGui1.count.dt) + " | " + GetVal(prevGui1.count) + " | " + GetVal(prevGui1.size) + " | " + GetVal(prevGui1.pages) + " # Replaced");
						if (debug) w("<br>" + DateTimeUtil.DateTimeStr(gui1.count.dt) + " | " + GetVal(gui1.count) + " | " + GetVal(gui1.size) + " | " + GetVal(gui1.pages) + " = New");
						supData.last = prevGui1.Clone();
						si.data.Add(supData);
						supData = new SupplyData(); 
						supData.first = gui1.Clone();
					}

					// first
					//jam at power on sets count, size, but not pages so wait for the page count first
					if (firstSupply && gui1.count != null && gui1.pages != null) {
						if (debug) w("<p>" + DateTimeUtil.DateTimeStr(tdt) + " | " + GetVal(gui1.count) + " | " + GetVal(gui1.size) + " | " + GetVal(gui1.pages) + " = First</p>");
						firstSupply = false;
						si.first = gui1.Clone();
						supData.first = gui1.Clone();
					}
					prevGui1 = gui1.Clone();
					dtPrev = dt;
					dt = tdt;
				}

				//parse the data from this iteration
				foreach(var k in keys) if (si.sdKeyUsed2Key.ContainsKey(k)) {
						var key = si.sdKeyUsed2Key[k];

					if (!td.k2tv.ContainsKey(k)) continue;
					var tv = td.k2tv[k];
					int v = tv.v;
					var dt2 = DateTimeUtil.Secs2DT(tv.t);

					if (key == si.keys.keyCount) {c = v; if (gui1.count == null) gui1.count = new KeyVal {key = key}; gui1.count.val = v; gui1.count.dt = dt2;}
					else if (key == si.keys.keySize) {s = v; if (gui1.size == null) gui1.size = new KeyVal {key = key}; gui1.size.val = v; gui1.size.dt = dt2;}
					else if (key == si.keyPages) {pages = v; if (gui1.pages == null) gui1.pages = new KeyVal {key = key}; gui1.pages.val = v; gui1.pages.dt = dt2;}
				}
			}

			//when done set the latest value from one of the iterations
			if (debug) w("<p>" + DateTimeUtil.DateTimeStr(dtPrev) + " | " + GetVal(gui1.count) + " | " + GetVal(gui1.size) + " | " + GetVal(gui1.pages) + " = Latest ");
			// The values at the final timestamp close the last SupplyData, so si.data always ends
			// with the part still installed.
			supData.last = gui1.Clone();
			si.data.Add(supData);
		}

		// test an alternative convienince function: much faster and nearly as functional
		void ReadVarLogFromCache2(SupplyItem si, bool debug) {
			if (!vlData.sdP.ContainsKey(si.p.P_ID)) return;
			SupplyData sd = null;
			VarLogData.T2Data td2 = null;

			var ltvs = vlData.sdP[si.p.P_ID];
			foreach(var td in vlData.EnumByT2(si.p.P_ID, ltvs.Keys)) {
				var tv = td.Get(si.keys.keyCount);
				if (tv == null) continue;

				var tvPre = td.GetPre(si.keys.keyCount);
				// Same drop rule as ReadVarLogFromCache, but the previous values come from
				// k2tvPre, so the parts are split without cloning per timestamp.
				if (sd != null && tvPre != null && tvPre.v > tv.v && tvPre.v - tv.v > 200) {
					sd.last = GetPreSVs(si, td);
					si.data.Add(sd); 
					sd = new SupplyData(); 
					sd.first = GetSVs(si, td);
				}
				//start when the first valid data has all three counters (same as before)
				if (sd == null && td.Get(si.keyPages) != null) {
					sd = new SupplyData();
					sd.first = GetSVs(si, td);
				}
				td2 = td;
			}
			if (sd != null && td2 != null) {
				sd.last = GetSVs(si, td2);
				si.data.Add(sd);
			}
		}
		SupplyVals GetSVs(SupplyItem si, VarLogData.T2Data td) {
			return new SupplyVals {           //takes about 160ms (same as before (mostly)  per printer 
				count = GetSV(si.keys.keyCount, td.Get(si.keys.keyCount)),
				size = GetSV(si.keys.keySize, td.Get(si.keys.keySize)),
				pages = GetSV(si.keyPages, td.Get(si.keyPages))};
		}
		SupplyVals GetPreSVs(SupplyItem si, VarLogData.T2Data td) {
			return new SupplyVals {
				count = GetSV(si.keys.keyCount, td.GetPre(si.keys.keyCount)),
				size = GetSV(si.keys.keySize, td.GetPre(si.keys.keySize)),
				pages = GetSV(si.keyPages, td.GetPre(si.keyPages))};
		}
		KeyVal GetSV(int key, VarLogData.TV tv) {
			return tv==null? null : new KeyVal {key = key, dt = tv.dt, val = tv.v};
		}

		public static string GetVal(KeyVal kv) {return kv==null? null : kv.val.ToString();}

		static string GetKeysCsv(IEnumerable<int> keys) {
			string ks = null;
			foreach(var key in keys) {
				// Builds a comma list such as 10,20,30; no keys gives null.
				ks += (ks==null? null : ",") + key;
			}
			return ks;
		}

		static string GetSerialNumber(PSVPrinter p) {int kel, secs; return p.VarValQCE(1351, false, out kel, out secs);}	

	}
}
