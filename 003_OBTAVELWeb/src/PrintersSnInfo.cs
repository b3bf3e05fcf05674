/*
 * Groups print devices by machine serial number, ignoring case. It counts how many devices repeat
 * a serial and finds, within each group, devices whose active period lies inside the previous
 * device's period (overlaps) or whose location changed (moves). Results are exposed as public
 * counters and dictionaries. They are also available as a location-sorted enumeration and as an
 * overlap lookup by device id.
 */
namespace OBTAVEL.Web {
	using System;
	using System.Collections.Generic;
	using OBTAVEL.Common;
	using PSVCore;

	public class PrintersSnInfo {
		public class PrinterInfo {
			public PSVPrinter p;
			public String sn, location;
			public DateTime dtFirst, dtLatest;
			public bool moved, overlap;
		}

		/// <summary>
		/// countDuplicates counts devices beyond the first for each serial, so three devices
		/// sharing one serial add 2.
		/// </summary>
		public int count, countDuplicates, countMoved, countOverlaps;
		public SortedDictionary<String,List<PrinterInfo>> sn2printers = new SortedDictionary<String,List<PrinterInfo>>(StringComparer.InvariantCultureIgnoreCase);
		/// <summary>
		/// Earliest parsed introduction timestamp across all devices; stays at DateTime.MaxValue if
		/// none parses.
		/// </summary>
		public DateTime dt0 = DateTime.MaxValue;
		SortedDictionary<int, PSVPrinter> overlaps = new SortedDictionary<int, PSVPrinter>();

		public PrintersSnInfo(PSVData d) {
			foreach (PSVPrinter p in d.AllPrintDevices) {
				count++;
				String sn = p.VarValQCE(DDK.MachineSerialNumber);
				if (!String.IsNullOrEmpty(sn)) {
					if (!sn2printers.ContainsKey(sn)) {
						sn2printers[sn] = new List<PrinterInfo>();
					} else {
						countDuplicates++;
					}
					var pi = new PrinterInfo { p=p, sn=sn };
					// For the DM customer, location is the first five characters of the address
					// when it has at least five, so devices at addresses sharing that prefix count
					// as the same location.
					pi.location = PsvConfig.Customer=="DM" && pi.p.Address.Length>=5? pi.p.Address.Substring(0,5) : pi.p.Address;
					sn2printers[sn].Add( pi );
				}
			}
			foreach (var kv in sn2printers) {
				var l = kv.Value;
				PrinterInfo pi_latest = null;
				foreach (PrinterInfo pi in l) {
					String s0 = pi.p.VarValQCE(DDK.MachineTimestampIntro);
					if (!String.IsNullOrEmpty(s0) && DateTime.TryParse(s0, out pi.dtFirst)) {
						if (pi.dtFirst < dt0) {
							dt0 = pi.dtFirst;
						}
						String s1 = pi.p.VarValQCE(DDK.MachineTimestampLastAppear);
						if (!String.IsNullOrEmpty(s1) && DateTime.TryParse(s1, out pi.dtLatest)) {
							// Each device is compared with the previous device in the same group
							// whose two timestamps parsed, in AllPrintDevices order. For example,
							// if the previous device ran from the 1st to the 20th, one running
							// from the 5th to the 20th overlaps, because the 20th is before the
							// 21st.
							pi.overlap = (pi_latest!=null && pi_latest.dtFirst<pi.dtFirst && pi.dtLatest<pi_latest.dtLatest.AddDays(1));
							if (pi.overlap) {
								countOverlaps++;
								overlaps[pi.p.P_ID] = pi.p;
							} else {
								// Moves are only checked for devices that do not overlap.
								pi.moved = (pi_latest!=null && pi_latest.location!=pi.location);
								if (pi.moved) {
									countMoved++;
								}
							}
							pi_latest = pi;
						}
					}
				}
			}
		}

		public IEnumerable<PrinterInfo> EnumByLocation() {
			var o = new SortedDictionary<String, PrinterInfo>(StringComparer.InvariantCultureIgnoreCase);
			foreach (List<PrinterInfo> l in sn2printers.Values) {
				foreach (var pi in l) {
					// The key orders entries by address, then serial, then device id; the device
					// id keeps keys unique.
					o[pi.p.Address + "|" + pi.sn + "|" + pi.p.P_ID] = pi;
				}
			}
			return o.Values;
		}

		/// <summary>
		/// True only for devices flagged as overlapping, not for every device that shares a serial.
		/// </summary>
		public bool IsDuplicate(int p_id) {
			return overlaps.ContainsKey(p_id);
		}
	} 
}
