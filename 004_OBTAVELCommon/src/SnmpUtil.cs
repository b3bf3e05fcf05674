/*
 * Wraps one IPWorks SNMP v1 manager component to read and write values on network devices, and
 * defines the small classes that carry replies and per-printer polling state. A zero timeout puts
 * the wrapper in asynchronous mode: replies arrive through the OnResponse handler and are queued
 * as SnmpResponse objects, and the synchronous reads throw. For batch reads, callers register OIDs
 * with QueueAdd, then QueueGet sends them in groups of ten and stores each value in dKey2Value
 * under the caller's key. On a noSuchName error it falls back to QueueGet1, which reads one OID at
 * a time. GetIndexed walks a subtree with GetNext. Every request overwrites the component's
 * shared, 1-based ObjId/ObjValue/ObjType slots.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net.Sockets;
using System.Collections;
using OBTAVEL.DataDict;
using System.Threading;

namespace OBTAVEL.Common
{
	public class SnmpUtil {
		public nsoftware.IPWorks.Snmpmgr snmp1;
		public delegate void ResponseWriteDelegate(string sMsg);
		public delegate bool IsClientConnectedDelegate();
		public event ResponseWriteDelegate ResponseWrite;
		/// <summary>
		/// Forwards progress and error text, which carries HTML fragments such as "&lt;p&gt;" or
		/// "&lt;li&gt;", to ResponseWrite subscribers; with no subscriber the text is dropped.
		/// </summary>
		public void w(string s) { if (ResponseWrite != null) { ResponseWrite(s); }}
		public event IsClientConnectedDelegate IsClientConnected;
		public const string oidMacAddress = "1.3.6.1.2.1.2.2.1.6.1";
		public const string oidMacAddress2 = "1.3.6.1.2.1.2.2.1.6.2";
		public const string oidPrtGeneralReset = "1.3.6.1.2.1.43.5.1.1.3.1";
		public const int keyStatusCodes = 1321;
		public const int keyStatusDescs = 1322;

		// shared field
		public Queue qSnmpResponses;
		/// <summary>
		/// OIDs in the order QueueAdd received them; a duplicate OID appears twice here but has
		/// only one entry in dOid2Key, holding the later key.
		/// </summary>
		public List<String> lOidsQueue;
		private Dictionary<string, int> dOid2Key;
		/// <summary>
		/// Results keyed by the caller's key; a null value means the device reported the object
		/// missing or the MAC was empty.
		/// </summary>
		public Dictionary<int, string> dKey2Value;
		/// <summary>
		/// Lets the host abort long batch loops: a false answer from the callback throws "Stopped
		/// by user", while no subscriber means keep going.
		/// </summary>
		private void TestClientConnected() {
			if (IsClientConnected == null) { return; }
			bool bConnected = IsClientConnected();
			if (!bConnected) { throw new Exception("Stopped by user"); }
		}

		public SnmpUtil(int iTimeout) {

			snmp1 = new nsoftware.IPWorks.Snmpmgr();
			snmp1.SNMPVersion = nsoftware.IPWorks.SnmpmgrSNMPVersions.snmpverV1; 
			snmp1.Timeout = iTimeout;
			snmp1.Config("ForceLocalPort=False");
			// Only asynchronous mode hooks the response event and creates the synchronized queue,
			// so in synchronous mode qSnmpResponses stays null.
			if (iTimeout == 0) {
				snmp1.OnResponse += new nsoftware.IPWorks.Snmpmgr.OnResponseHandler(snmp1_OnGetResponse);
				qSnmpResponses = Queue.Synchronized(new Queue());	
			}
		}

		
		/// <summary>
		/// Copies every object of an incoming reply into an SnmpResponse, converting the two MAC
		/// OIDs from raw bytes; any exception is swallowed, so a reply that fails to parse is
		/// silently lost.
		/// </summary>
		void snmp1_OnGetResponse(object sender, nsoftware.IPWorks.SnmpmgrResponseEventArgs e) {
			try {
				string sAddress = e.SourceAddress;
				
				SnmpResponse resp = new SnmpResponse(e.SourceAddress);
				resp.errorStatus = e.ErrorStatus;
				for (int i = 1; i <= snmp1.ObjCount; i++) {
						string c = snmp1.ObjId[i];
						string sValue;
						if (c == oidMacAddress || c == oidMacAddress2) {
							sValue = FormatMacAddressB(snmp1.ObjValueB[i]);
						} else {
							sValue = snmp1.ObjValue[i];
						}
						resp.AddData(c, sValue, snmp1.ObjType[i]);
				}
				qSnmpResponses.Enqueue(resp);
			} catch (Exception) { }
		}
		
		/// <summary>
		/// Sets one value as an octet string and returns "" on success, or else the agent's error
		/// description or the exception message; in async mode it returns "" right after sending
		/// because the outcome arrives through the handler.
		/// </summary>
		public string SetRequest(string address, string community, string oid, string value) {
			try {
				snmp1.RemoteHost = address;
				snmp1.Community = community;
				snmp1.ObjCount = 1;
				snmp1.ObjId[1] = oid;
				snmp1.ObjValue[1] = value;
				snmp1.ObjType[1] = nsoftware.IPWorks.SnmpmgrObjTypes.otOctetString; 
				snmp1.SendSetRequest();
				snmp1.DoEvents();
				if (snmp1.Timeout == 0) { return ""; }
				if (snmp1.ErrorStatus == 0) {
					return "";			       
				} else {
					return snmp1.ErrorDescription; 
				}
			} catch (Exception e) {
				w("<p>SNMP Get Error: "+ e.Message);
				return e.Message;
			}
		}

		/// <summary>
		/// oid and value are paired by index, so value must be at least as long as oid; slots are
		/// filled from 1 because the component's arrays are 1-based.
		/// </summary>
		public string SetRequest(string address, string community, string[] oid, string[] value) {
			try {
				snmp1.RemoteHost = address;
				snmp1.Community = community;
				snmp1.ObjCount = oid.Length;
				for (int i = 0; i < oid.Length; i++) {
					snmp1.ObjId[i+1] = oid[i];			
					snmp1.ObjValue[i+1] = value[i];			
					snmp1.ObjType[i+1] = nsoftware.IPWorks.SnmpmgrObjTypes.otOctetString; 
				}
				snmp1.SendSetRequest();
				snmp1.DoEvents();
				snmp1.DoEvents();
				if (snmp1.Timeout == 0) { return ""; }
				if (snmp1.ErrorStatus == 0) {
					return "";			       
				} else {
					return snmp1.ErrorDescription; 
				}
			} catch (Exception e) {
				w("<p>SNMP Get Error: "+ e.Message);
				return e.Message;
			}
		}

		/// <summary>
		/// Fire-and-forget read meant for async mode; the reply lands in qSnmpResponses, and
		/// failures are only reported through w.
		/// </summary>
		public void GetRequest(string address, string community, string oid) {
			try {
				int iC = 1;
				snmp1.RemoteHost = address;
				snmp1.Community = community;
				snmp1.ObjCount = iC;
				snmp1.ObjId[1] = oid;
				snmp1.ObjValue[1] = "";
				snmp1.ObjType[1] = nsoftware.IPWorks.SnmpmgrObjTypes.otNull; 
				snmp1.SendGetRequest();
				snmp1.DoEvents();
			} catch (Exception e) {
				w("<p>SNMP Get Error: "+ e.Message);
			}
		}

		/// <summary>
		/// Returns "" and sets value on success; on an agent error or exception it returns the
		/// message and leaves value null.
		/// </summary>
		public string Get1(string address, string community, string oid, out string value) {
			value = null;
			try {
				if (snmp1.Timeout == 0) { throw new Exception("SNMP sync call on async"); }
				snmp1.RemoteHost = address;
				snmp1.Community = community;
				snmp1.ObjCount = 1;
				snmp1.ObjId[1] = oid;
				snmp1.ObjValue[1] = "";
				snmp1.ObjType[1] = nsoftware.IPWorks.SnmpmgrObjTypes.otNull; 
				snmp1.SendGetRequest();
				snmp1.DoEvents();
				snmp1.DoEvents();
				if (snmp1.ErrorStatus == 0) {
					value = snmp1.ObjValue[1];
					return "";			       
				} else {
					return snmp1.ErrorDescription; 
				}
			} catch (Exception e) {
				w("<p>SNMP Get Error: "+ e.Message);
				return e.Message;
			}
		}

		
		/// <summary>
		/// Returns null both for error status 2 (noSuchName in SNMPv1) and for a noSuchObject
		/// reply, and throws for any other error, which lets QueueGet1 count real failures.
		/// </summary>
		public string Get(string address, string community, string oid) {
			if (snmp1.Timeout == 0) { throw new Exception("SNMP sync call on async"); }
			snmp1.RemoteHost = address;
			snmp1.Community = community;
			snmp1.ObjCount = 1;
			snmp1.ObjId[1] = oid;
			snmp1.ObjValue[1] = "";
			snmp1.ObjType[1] = nsoftware.IPWorks.SnmpmgrObjTypes.otNull; 
			snmp1.SendGetRequest();
			snmp1.DoEvents();
			string sValue = null;
			if (snmp1.ErrorStatus == 0) {
				if (oid == oidMacAddress || oid == oidMacAddress2) {
					sValue = FormatMacAddressB(snmp1.ObjValueB[1]);
				} else {
					sValue = snmp1.ObjValue[1];
				}
			} else if (snmp1.ErrorStatus == 2 || snmp1.ObjType[1] == nsoftware.IPWorks.SnmpmgrObjTypes.otNoSuchObject) {
			} else {
				w("<p>SNMP Error "+ oid +": "+ snmp1.ErrorDescription);
				throw new Exception(snmp1.ErrorDescription);
			}
			return sValue;
		} 

		/// <summary>
		/// A null OID is ignored; the lists are created lazily, so QueueAdd must come before
		/// QueueGet, which expects lOidsQueue to exist.
		/// </summary>
		public void QueueAdd(string sOid, int iKey) {
			if (sOid == null) { return; }
			if (lOidsQueue == null) { lOidsQueue = new List<string>(); }
			if (dOid2Key == null) { dOid2Key = new Dictionary<string, int>(); }
			lOidsQueue.Add(sOid);
			dOid2Key[sOid] = iKey;
		}

		/// <summary>
		/// Drops registered OIDs and collected values together; the next QueueAdd or read recreates
		/// them.
		/// </summary>
		public void QueueClear() {
			lOidsQueue = null;
			dOid2Key = null;
			dKey2Value = null;
		}

		/// <summary>
		/// Fills up to ten slots, then sends. For example, 23 OIDs go out as 10, 10 and a final 3,
		/// with ObjCount cut to 3 for the last batch. Returns false only when the one-by-one
		/// fallback ran, and dKey2Value has been filled by then. Other agent errors are logged, and
		/// that batch's values are skipped.
		/// </summary>
		public bool QueueGet(string address, string community) {
			if (snmp1.Timeout == 0) { throw new Exception("SNMP sync call on async"); }
			if (dKey2Value == null) { dKey2Value = new Dictionary<int, string>(); }
			snmp1.RemoteHost = address;
			snmp1.Community = community;
			snmp1.ObjCount = lOidsQueue.Count > 10 ? 10 : lOidsQueue.Count;
			int iQ = 0, ifldQ = 0;
			foreach (string oid in lOidsQueue) {
				iQ++; ifldQ++;
				snmp1.ObjId[ifldQ] = oid;
				snmp1.ObjValue[ifldQ] = "";
				snmp1.ObjType[ifldQ] = nsoftware.IPWorks.SnmpmgrObjTypes.otNull; 
				// Sends when ten slots are full or the last queued OID has been placed.
				if (ifldQ >= 10 || iQ == lOidsQueue.Count) {
					if (ifldQ < 10) {
						snmp1.ObjCount = ifldQ;
					}
					// Resetting the slot counter makes the next batch start again at slot 1.
					ifldQ = 0;
					TestClientConnected();
					snmp1.SendGetRequest();
					snmp1.DoEvents();
					if (snmp1.ErrorStatus == 0) {
						for (int i = 1; i <= snmp1.ObjCount; i++) {
							string sOid = snmp1.ObjId[i];
							// Replies are matched by the OID returned in each slot, not by slot
							// position.
							if (dOid2Key.ContainsKey(sOid)) {
								int iKey = dOid2Key[sOid];
								string sValue;
								if (snmp1.ObjType[i] == nsoftware.IPWorks.SnmpmgrObjTypes.otNoSuchObject) {
									sValue = null;
								} else if (sOid == oidMacAddress || sOid == oidMacAddress2) {
									sValue = FormatMacAddressB(snmp1.ObjValueB[i]);
								} else {
									sValue = snmp1.ObjValue[i];
								}
								dKey2Value[iKey] = sValue;
							}
						}
					} else if (snmp1.ErrorStatus == 2) {
						QueueGet1(address, community);
						return false;
					} else {
						w("<li>SNMP Error "+ oid +": "+ snmp1.ErrorDescription);
					}
				}
			}
			w(" queueget ok ");
			return true;
		}

		/// <summary>
		/// Reads each queued OID through Get; iTry counts consecutive failures and is reset by any
		/// success, so the fourth failure in a row rethrows and ends the pass.
		/// </summary>
		public void QueueGet1(string address, string community) {
			if (dKey2Value == null) { dKey2Value = new Dictionary<int, string>(); }
			int iTry = 0; 
			foreach (string oid in lOidsQueue) {
				TestClientConnected();
				
				try {
					string value = Get(address, community, oid);
					int iKey = dOid2Key[oid];
					dKey2Value[iKey] = value;
					iTry = 0;
				} catch (Exception e) {
					w("<li>SNMP Get1: "+ oid + " Exception: "+e.Message);				
					iTry++;
					if (iTry > 3) { throw e; }
				}
			}
		}

		/// <summary>
		/// Walks with GetNext for at most 100 steps. Each reply's OID stays in slot 1 and becomes
		/// the start of the next request. The values are joined with commas into dKey2Value[iKey],
		/// which ends up "" if the first reply is already outside the subtree. An exception returns
		/// false and leaves that key unchanged.
		/// </summary>
		public bool GetIndexed(string address, string community, int iKey, string oidstart) {

			if (dKey2Value == null) { dKey2Value = new Dictionary<int,string>(); }
			snmp1.RemoteHost = address;
			snmp1.Community = community;
			snmp1.ObjCount = 1;
			snmp1.ObjId[1] = oidstart;
			StringBuilder sb = new StringBuilder();
			bool bOk = false;
			for (int i = 0; i < 100; i++) {
				try {
					snmp1.ObjValue[1] = "";
					snmp1.ObjType[1] = nsoftware.IPWorks.SnmpmgrObjTypes.otNull; 
					snmp1.SendGetNextRequest();
					bOk = true;
					if (snmp1.ErrorStatus != 0) { 
						break;
					}

					string oid = snmp1.ObjId[1];
					string value = snmp1.ObjValue[1];
					int type = (int)snmp1.ObjType[1];
					w("<li> "+oid+" : "+ value +" : "+ type);
					// Stops once the returned OID no longer starts with oidstart; for example,
					// with start "1.3.6.1.2.1.43.5" a reply "1.3.6.1.2.1.43.6.1" ends the walk.
					if (oid.Length < oidstart.Length || oid.Substring(0, oidstart.Length) != oidstart) {
						break;
					}
					if (sb.Length > 0) { sb.Append(","); }
					sb.Append(value);
				} catch (Exception) {
					return false;
				}
			}
			dKey2Value[iKey] = bOk ? sb.ToString() : null;
			return true;
		}
			
		/// <summary>
		/// Turns six bytes into uppercase hex pairs joined by dashes, for example 0,27,10,255,1,2
		/// into "00-1B-0A-FF-01-02"; wrong length, null or all zeros give null.
		/// </summary>
		public static string FormatMacAddressB(byte[] macaddress) {
			try {
				if (macaddress == null || macaddress.Length != 6) { return null; }
				int b;
				StringBuilder sb = new StringBuilder();
				for (int i = 0; i <= 5; i++) {
					b = macaddress[i];
					// "{0:X}" prints one digit below 16, so the leading zero is added here.
					if (b < 16) { sb.Append("0"); }
					sb.Append(string.Format("{0:X}",b));
					if (i < 5) { sb.Append("-");}
				}
				string sResult = sb.ToString();
				if (sResult == "00-00-00-00-00-00") { sResult = null; }
				return sResult;
			} catch { return null; }

		} // FormatMacAddressB

		/// <summary>
		/// Releases the SNMP component; the instance must not be used afterwards.
		/// </summary>
		public void Dispose() {
			snmp1.Dispose();
		}

	} // SnmpUtil class

	/// <summary>
	/// Holds one asynchronous reply; dt is the local time of receipt, and community is not filled
	/// in by the handler.
	/// </summary>
	public class SnmpResponse {
		public string address;
		public DateTime dt;
		public string community;
		public List<SnmpData> data;
		public int errorStatus;
		public SnmpResponse(string sAddress) {
			address = sAddress;
			dt = DateTime.Now;
			data = new List<SnmpData>();
		}
		public void AddData(string oid, string value, nsoftware.IPWorks.SnmpmgrObjTypes type) {
			data.Add(new SnmpData() { oid = oid, value = value, type = type });
		}
	} // SnmpResponse

	public class SnmpData {
		public string oid;
		public string value;
		public nsoftware.IPWorks.SnmpmgrObjTypes type;
	} // SnmpData 

	/// <summary>
	/// Holds per-printer polling state: the current status, the key list and index, retry counters
	/// and the OID being retried.
	/// </summary>
	public class PrinterData {
		public const int stsIdle = 0;
		public const int stsDone = 1;
		public const int stsWaiting = 2;

		public enum Statuses {
			Start,
			Responded,
			NotResponded,
			Completed,
			MaxRetryExceeded,
			SleepMode,
		}
		
		public OBTAVELPrinter p;
		public bool responded;
		public int status;
		public List<KeyElement> lKeys;
		public int iIndex;
		public int iRetry;
		public Queue<string> qRequests = new Queue<string>();
		public string sOidStarted;
		public string sValueStarted;
		public Dictionary<string, DateTime> dOid2Retry;
		public bool bDataSavedAfterCollection;
		public bool _isUseOid = true;

		/// <summary>
		/// Completed, MaxRetryExceeded, NotResponded and SleepMode count as finished, while Start
		/// and Responded do not; status is an int compared with the enum values.
		/// </summary>
		public bool IsDone {
			get {
				return (status == (int)Statuses.Completed || status == (int)Statuses.MaxRetryExceeded || status == (int)Statuses.NotResponded || status == (int)Statuses.SleepMode);
			}
		}
	public System.DateTime dtRetryOidStartTime = System.DateTime.MinValue;

	public PrinterData(OBTAVELPrinter p) { this.p = p; }

	public PrinterData() { }

	public int iSize = 1;

		public Dictionary<int, bool> dKeyUpdated = new Dictionary<int, bool>();
	}
}
