/*
 * Holds the per-address state gathered during a discovery run, and the request entries that the
 * SNMP loop sends.
 */
using System.Collections.Generic;
using OBTAVEL.DataDict;
using nsoftware.IPWorks;
using OBTAVEL.Common.Database;
using PSVCore;

namespace OBTAVEL.Common
{
	public partial class SNMPDiscovery
	{
		private class SnmpPrinter
		{
			public class Statuses
			{
				public const string Responded_1 = "1";
				public const string ModelRetry_2 = "2";
				public const string Done_3 = "3";
			}
			/// <summary>
			/// Collected values by data dictionary key. Reads and writes go through oLockKey2Value
			/// because the DNS callback can write from another thread.
			/// </summary>
			public Dictionary<int, string> dKey2Value = new Dictionary<int, string>();
			public object oLockKey2Value = new object();

			public string address;
			public string community;
			public string status;
			public bool bProcessed;

			public string macaddress;
			public string model;
			public string name;
			public string location;
			public string contact;
			public string manufacturer;

			/// <summary>
			/// Counts retries made while the loop is idle; SnmpDiscovery stops retrying at 2.
			/// </summary>
			public int retryCount = 0;

			public void SetKey2Value(int iKey, string sValue)
			{
				lock (oLockKey2Value)
					dKey2Value[iKey] = sValue;
			}
			public string GetValue(int key)
			{
				string s;
				lock (oLockKey2Value)
					s = dKey2Value.ContainsKey(key) ? dKey2Value[key] : null;
				return s;
			}

			public string DnsAddress
			{
				get { return GetValue(DnsNameKey); }
			}
		}

		private class SnmpRequest
		{
			public string address;
			/// <summary>
			/// Either a literal OID or a marker: "?" and "??" are probes, "#" asks for all identity
			/// OIDs, and "@" asks for all model OIDs. When the address is "subnet", this field
			/// holds a subnet ID.
			/// </summary>
			public string oid;
			public string community;

			public SnmpRequest(string address, string oid)
			{
				this.address = address;
				this.oid = oid;
			}

			public SnmpRequest(string address, string oid, string community)
			{
				this.address = address;
				this.oid = oid;
				this.community = community;
			}
		}
	}
}
