/*
 * Runs an SNMP printer discovery and reports its progress as HTML text through events.
 * StartDiscovery builds the excluded-address set, queues probe requests from subnets or address
 * lists, loads the caches and removes duplicate printer records. SnmpDiscovery then sends requests
 * from two queues, always draining qSnmpRequests1 first, while the OnResponse handler queues
 * replies for ProcessResponses after every pass. The loop ends once it has been idle for the
 * configured number of one-second waits, and reverse DNS names found along the way are confirmed
 * by a forward lookup and saved at the end. Each instance runs one discovery, because
 * StartDiscovery disposes the SNMP component when it finishes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using OBTAVEL.Common.Database;
using System.Threading;
using OBTAVEL.DataDict;
using nsoftware.IPWorks;

using PSVCore;
using PSVCore.Network;


namespace OBTAVEL.Common
{
	/// <summary>
	/// Summary description for Snmp.
	/// </summary>
	public partial class SNMPDiscovery : CommonBase, IDisposable
	{
		/// <summary>
		/// Data dictionary key under which the confirmed DNS name is stored among the SnmpPrinter
		/// values.
		/// </summary>
		private const int DnsNameKey = 3055;

		private bool bAsyncDNS = true;
		/// <summary>
		/// Lookup attempts per address. The DNS callbacks and the loop both use it, so every access
		/// goes through dnsRetryLock.
		/// </summary>
		private SortedDictionary<string, int> dnsAddress2Retry = new SortedDictionary<string, int>();
		private object dnsRetryLock = new object();

		/// <summary>
		/// Returns true and counts an attempt while the address is below PsvConfig.DnsRetryMax; the
		/// first call for an address is always allowed. With a maximum of 3, successive calls
		/// return true, true, true, then false.
		/// </summary>
		private bool DnsRetry(string address)
		{
			int iCount;
			bool bRetry = false;
			try
			{
				lock (dnsRetryLock)
				{
					if (!dnsAddress2Retry.ContainsKey(address))
					{
						dnsAddress2Retry[address] = 1;
						bRetry = true;
					}
					else
					{
						iCount = dnsAddress2Retry[address];
						if (iCount < PsvConfig.DnsRetryMax)
						{
							dnsAddress2Retry[address] = iCount + 1;
							bRetry = true;
						}
					}
				}
			}
			catch (Exception ex)
			{
				TraceUtil.LogError(ex);
			}
			return bRetry;
		}
		
		/// <summary>
		/// Starts a reverse lookup for the printer's IP. The asynchronous path hands the
		/// SnmpPrinter to HostEntryRecieved as state; the synchronous path keeps the name only if
		/// it resolves forward to some address.
		/// </summary>
		private void Address2DNS(SnmpPrinter sp)
		{
			string address = sp.address;
			if (bAsyncDNS)
			{
				System.Net.Dns.BeginGetHostEntry(address,
				new AsyncCallback(HostEntryRecieved), sp);
			}
			else
			{
				string sDnsName = Engine.DnsAddress(address);
				string sIP = Engine.DNS2IPaddress(sDnsName);
				if (sIP != null)
				{
					w("<li>" + address + " = " + WebUtility.HtmlEncode(sDnsName));
					sp.SetKey2Value(DnsNameKey, sDnsName);				
				}
			}
		}


		/// <summary>
		/// Callback for the reverse lookup. A name equal to the IP itself is ignored; otherwise the
		/// name is resolved forward and stored only if that lookup lists the original IP, and a
		/// mismatch is reported together with the addresses found. A failed forward lookup starts a
		/// new reverse lookup while DnsRetry allows it.
		/// </summary>
		private void HostEntryRecieved(IAsyncResult ar)
		{
			string address = null;
			try
			{
				SnmpPrinter sp = (SnmpPrinter)ar.AsyncState;
				if (sp == null || String.IsNullOrEmpty(sp.address))
					return;
				address = sp.address;
				IPHostEntry hostEntry = System.Net.Dns.EndGetHostEntry(ar);
				string sName = hostEntry.HostName;
				if (address != sName)
				{
					w("<li>IP: " + address + " = DNS: " + WebUtility.HtmlEncode(sName));

					bool bCorrect = false;
					try
					{
						System.Net.IPHostEntry iphe = System.Net.Dns.GetHostEntry(sName);
						for (int i = 0; i < iphe.AddressList.Length; i++)
						{
							string s = iphe.AddressList[i].ToString();
							if (s == address)
							{
								bCorrect = true;
								break;
							}
						}
						if (!bCorrect)
						{
							w(" === Wrong entry in DNS! ");
							for (int i = 0; i < iphe.AddressList.Length; i++)
								w(" " + iphe.AddressList[i].ToString());
						}
					}
					catch (Exception ex)
					{
						bool bRetry = DnsRetry(address);
						w("<br>DNS Error: " + ex.Message + (bRetry ? " retry" : ""));
						TraceUtil.LogMessage("DNS Error: " + ex.Message + " address: " + address + " retry: " + bRetry);
						if (bRetry)
							Address2DNS(sp);
					}
					
					if (bCorrect)
						sp.SetKey2Value(DnsNameKey, sName);
				}
			}
			catch (Exception ex)
			{
				if (bDebug)
					w("<br>DNS Error 2: " + address + ": " + ex.Message);
				TraceUtil.LogMessage("DNS Error 2: " + ex.Message + " address: " + address);
			}
		}


		/// <summary>
		/// Stores the DNS name for a cached printer and switches its Printer row to the DNS
		/// protocol. A name found in this run is saved as a value. Without one, the stored name is
		/// used only if it still resolves to this IP; otherwise nothing changes.
		/// </summary>
		private void SaveDnsAddress(SnmpPrinter sp, PsvDatabase pdb)
		{
			string sDNS = sp.DnsAddress;
			if (!dAddress2PSVPrinter.ContainsKey(sp.address))
				return;
			PSVPrinter pPrinter = dAddress2PSVPrinter[sp.address];
			if (String.IsNullOrEmpty(sDNS))
			{
				sDNS = pPrinter.VarVal(DnsNameKey);
				if (String.IsNullOrEmpty(sDNS))
					return;
				string sTestDnsIP = Engine.DNS2IPaddress(sDNS);
				if (sTestDnsIP != sp.address)
					return;
			}
			else
			{
				pPrinter.SaveVarVal(pdb, DnsNameKey, sp.DnsAddress, DateTime.Now);
			}
			pPrinter.SaveVarVal(pdb, (int)DDK.IP_d_Address_450, sp.address, DateTime.Now);
			UpdatePrinterDNSAddress(pdb, pPrinter.P_ID, sDNS, sp.address, "DNS");
		}
		
		/// <summary>
		/// Returns true only when exactly one Printer row was updated.
		/// </summary>
		public bool UpdatePrinterDNSAddress(PsvDatabase pdb, int p_id, string DNS_address, string IP_Address, string protocol)
		{
			PsvDatabase.SqlParams sp = new PsvDatabase.SqlParams("Printer");
			sp.SetEq("Address", DNS_address, DType.String);
			sp.SetEq("IPaddres", IP_Address, DType.String);
			sp.SetEq("Protocol", protocol, DType.String);
			sp.WhereEq("P_ID", p_id, DType.Int);
			return 1 == pdb.ExecSqlUpdateParams(sp);
		}

		

		/// <summary>
		/// Output and control hooks. w, f, ShowSubnetsDone and ShowCounters raise these when they
		/// have subscribers, and IsClientConnectedEvent lets the host stop the run.
		/// </summary>
		public delegate void SNMPDiscoveryDelegate(string sMsg);
		public event SNMPDiscoveryDelegate SNMPDiscoveryResponseEvent;

		public delegate void SNMPDiscoveryFlushDelegate();
		public event SNMPDiscoveryFlushDelegate SNMPDiscoveryFlushEvent;

		public delegate bool IsClientConnectedDelegate();
		public event IsClientConnectedDelegate IsClientConnectedEvent;

		public delegate void SNMPDiscoveryShowSubnetDoneDelegate(int iSubentID, int iCountSubnets, int iTotalSubnets);
		public event SNMPDiscoveryShowSubnetDoneDelegate SNMPDiscoveryShowSubnetDoneEvent;

		public delegate void SNMPDiscoveryShowCountersDelegate(int iCountRequests, int iCountResponses, int iCountDone);
		public event SNMPDiscoveryShowCountersDelegate SNMPDiscoveryShowCountersEvent;

		public delegate void CustomDelegate(int iP_ID, string sAddress);
		public event CustomDelegate CustomMethod;


		/// <summary>
		/// Printer, subnet and group data that the discovery reads and updates.
		/// </summary>
		protected PSVData d;

		/// <summary>
		/// Settings filled in by the caller before StartDiscovery. sSubnetIDs is a comma list of
		/// subnet IDs, and sAddresses is a comma list used when sMode is TryAddresses.
		/// </summary>
		public string sSubnetIDs = "";
		public bool bSaveDNSnames;
		public bool bScheduled;
		public bool bShowAddresses;
		public bool bDHTML;
		public bool bDebug;
		public string sMode = "";
		public string sAddresses = "";
		public bool bAdd2MyPrinters;
		public int iU_ID = 0;
		public string Edition = "";

		int iCountTotal = 0;
		int iCountRequests = 0;
		int iCountResponses = 0;
		int iCountDone = 0;

		int iTotalSubnets = 0;
		int iCountSubnets = 0;

		/// <summary>
		/// qSnmpRequests holds probes and retries in order, and qSnmpRequests1 holds follow-up
		/// requests for confirmed printers and is served first. qSnmpResponses holds replies from
		/// the response handler. StartDiscovery creates all three as synchronized wrappers.
		/// </summary>
		Queue qSnmpRequests;
		Queue qSnmpRequests1;
		Queue qSnmpResponses;

		Dictionary<string, int> dExcludeAddress;
		Dictionary<string, PSVPrinter> dAddress2PSVPrinter;
		Dictionary<string, PSVPrinter> dMacAddr2PSVPrinter;

		/// <summary>
		/// Maps each address to the subnet it was queued for, or to null. Its key count is the
		/// number of addresses to try, and it keeps SendSnmpRequests from queuing an address twice.
		/// </summary>
		Dictionary<string, PSVSubnet> dAddress2PSVSubnet;

		/// <summary>
		/// One SnmpPrinter per replying address for the current run.
		/// </summary>
		Dictionary<string, SnmpPrinter> dAddress2SnmpPrinter;

		ExludedManufactures oExclMans;

		protected string SN(DDK eKey)
		{
			return PsvConfig.StringName(eKey);
		}

		public void w(string s)
		{
			if (SNMPDiscoveryResponseEvent != null)
				SNMPDiscoveryResponseEvent(s);
		}

		/// <summary>
		/// Flushes output to the client only in interactive runs.
		/// </summary>
		public void f()
		{
			if (SNMPDiscoveryFlushEvent != null)
				if (!bScheduled)
					SNMPDiscoveryFlushEvent();
		}

		public void ShowSubnetsDone(int iSubentID, int iCountSubnets, int iTotalSubnets)
		{
			if (SNMPDiscoveryShowSubnetDoneEvent != null)
			{
				SNMPDiscoveryShowSubnetDoneEvent(iSubentID, iCountSubnets, iTotalSubnets);
			}
		}

		public void ShowCounters(int iCountRequests, int iCountResponses, int iCountDone)
		{
			if (SNMPDiscoveryShowCountersEvent != null)
				SNMPDiscoveryShowCountersEvent(iCountRequests, iCountResponses, iCountDone);
		}

		/// <summary>
		/// Throws when the host reports that the client has gone. This ends the loop and propagates
		/// out of StartDiscovery.
		/// </summary>
		private void TestClientConnected()
		{
			if (IsClientConnectedEvent != null)
				if (!IsClientConnectedEvent())
				{
					if (bDebug)
						w("Stopped by user");
					throw new Exception("Stopped by user");
				}
		}

		/// <summary>
		/// Refuses to create a discovery in read-only mode.
		/// </summary>
		public SNMPDiscovery(PSVData d)
		{
			if (PsvConfig.ReadOnlyMode)
				throw new ApplicationException("SNMP is disabled. PSV is running in Read-only mode.");
			this.d = d;
		}

		/// <summary>
		/// Each instance owns one SNMP manager; Dispose releases it and sets the field to null.
		/// </summary>
		protected Snmpmgr snmp1 = new Snmpmgr();
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		public void Dispose()
		{
			if (snmp1 != null)
				snmp1.Dispose();
			snmp1 = null;
		}


		public void StartDiscovery(bool bCheckAddr, Dictionary<string, string> dAddresses, int iGroup)
		{
			StartDiscovery(bCheckAddr, dAddresses, iGroup, false);
		}

		/// <summary>
		/// Runs a full discovery. With no address list, or in a scheduled run, it probes either the
		/// TryAddresses list or the selected subnets, and scheduled runs also add the given
		/// addresses; otherwise only the given addresses are probed. bCheckAddr only builds and
		/// shows the address lists, and bImportOnly skips subnet expansion. Errors are logged,
		/// marked on the action log when one was started, and rethrown, and Dispose always runs.
		/// </summary>
		public void StartDiscovery(bool bCheckAddr, Dictionary<string, string> dAddresses, int iGroup, bool bImportOnly)
		{
			int iMaxWait = PsvConfig.SnmpGetTimeout;
			// DNS names are saved only when the option reads exactly "true".
			bSaveDNSnames = PsvConfig.Read(DDK.DiscoveryOptions_g_SaveDNSDuringDiscovery_3656) == "true";

			int iActionLogId = 0;
			int iActionTypeID = 0;
			
			DateTime dtStart = DateTime.Now;
			try
			{
				TraceUtil.LogMessage("Discovery Started");

				if (!bScheduled)
				{
					using (PsvDatabase pdbActionLog = EditionOption.NewPsvDatabase())
						iActionLogId = ActionLog.InsertStart(pdbActionLog, iActionTypeID, 1);
				}

				// The queues and the subnet map are created fresh for each run. PopulateIPExcludes
				// must run before any address is queued, because the senders check
				// dExcludeAddress.
				qSnmpRequests = Queue.Synchronized(new Queue());
				qSnmpRequests1 = Queue.Synchronized(new Queue());
				qSnmpResponses = Queue.Synchronized(new Queue());

				dAddress2PSVSubnet = new Dictionary<string, PSVSubnet>();
				List<int> lSubnetIDs = new List<int>();

				// Fill Exclude Addresses and Ranges
				PopulateIPExcludes();

				if (dAddresses == null || dAddresses.Count == 0 || bScheduled)
				{
					if (sMode == "TryAddresses")
					{
						foreach (string p in sAddresses.Split(','))
						{
							dAddress2PSVSubnet[p] = null;
							SnmpRequest sr = new SnmpRequest(p, "?", PsvConfig.SnmpGetCommunity);
							qSnmpRequests.Enqueue(sr);
						}
					}
					else
					{
						// SUBNET DISCOVERY
						if (!bImportOnly)
						{
							GetSubnetList(lSubnetIDs);
							SendSnmpRequestsForSubnets(bCheckAddr, lSubnetIDs);
						}

						if (bScheduled)
							SendSnmpRequests(dAddresses, iGroup);
					}
					
					if (bShowAddresses)
					{
						w("<p>Exclude Addresses: ");
						foreach (string p in dExcludeAddress.Keys)
							w(p + " ");
						w("<p>Try Addresses: ");
						foreach (string p in dAddress2PSVSubnet.Keys)
							w(p + " ");
					}

				}
				// ONLY ADDRESSES/COMMUNITIES DISCOVERY
				else
				{
					SendSnmpRequests(dAddresses, iGroup);
				}

				// Counts distinct queued addresses, including the broadcast entry when one was
				// added.
				iCountTotal = dAddress2PSVSubnet.Count;

				// Check mode stops here without sending any request; the finally block still
				// disposes the SNMP component.
				if (bCheckAddr)
				{
					w("<br>Done.");
					return;
				}

				w("<p>" + SN(DDK.Notification_Requested_2130) + ": " + iCountTotal +
					" " + s("Addresses_To_Try") + "...");
				if (bDHTML)
				{
					w(DiscoveryOutput.ShowDhtml(iCountTotal));
					f();
				}

				// The OID maps and caches must be ready before the loop starts, because
				// SendRequest and ProcessResponses read them.
				InitDD();
				LoadData();

				using (PSVDB pdb = CommonBase.NewPSVDB())
				{
					DeleteDuplicatePrinters(pdb);

					DateTime dtStart1 = DateTime.Now;

					TraceUtil.LogMessage("SNMP Discovery started...");
					SnmpDiscovery(iMaxWait);
					TimeSpan iTimeElapsed = DateTime.Now.Subtract(dtStart1);
					TraceUtil.LogMessage("SNMP Discovery done in " + iTimeElapsed);

					iTimeElapsed = wDiscoveryResults(iTimeElapsed);

					d.UpdatePrintersInGroupsByModels(pdb.db);
					
					if (!bScheduled)
						ActionLog.UpdateDone(pdb.db, iActionLogId);
				}

				TraceUtil.LogMessage("Discovery completed in " + DateTime.Now.Subtract(dtStart));

			}
			catch (Exception ex)
			{
				TraceUtil.LogError(ex);

				if (iActionLogId != 0)
					TryCatchDb((pdb) =>
						ActionLog.UpdateError(pdb, iActionLogId, ex));
				throw ex;
			}
			finally
			{
				Dispose();
			}
		}

		/// <summary>
		/// Writes the closing summary of addresses requested, printers done and elapsed time as
		/// hours:minutes:seconds, and adds navigation buttons in DHTML mode; 3725 seconds shows as
		/// 01:02:05. Returns the time span unchanged.
		/// </summary>
		private TimeSpan wDiscoveryResults(TimeSpan ts)
		{
			if (!bDHTML)
				w("</table>\r\n");
			w("<p><b>" + SN(DDK.SNMP_Discovery_787) + "!</b> " + s("Requested_") + ": <b>" + iCountTotal + "</b> " + s("Addresses_LC") + "; " +
				s("Discovered_") + ": <b>" + iCountDone + "</b> " + s("Printers_LC") + "; " + SN(DDK.Notification_Time_3627) + ": <b>" +
				String.Format("{0:D2}", ts.Hours) + ":" + String.Format("{0:D2}", ts.Minutes) + ":" + String.Format("{0:D2}", ts.Seconds) + "</b><p>");

			if (bDHTML)
			{
				w("<br><form>");

				if (Edition == "ent")
					wButtonLink(SN(DDK.Notification_Printers_100), "Printers.aspx");
				else
					wButtonLink(SN(DDK.Notification_Printers_100), "Printers.aspx?btnRefresh=true");
				wDistance();
				wButtonLink(SN(DDK.Notification_Discovery_476), "Discovery.aspx");
				wDistance();
				wButtonLink(SN(DDK.Notification_Data_Alerts_1473), "DataAlerts.aspx?status=true&data=true");
				w("</form>");
			}

			return ts;
		}

		/// <summary>
		/// Interactive runs use the IDs in sSubnetIDs that exist in d.dSubnets and skip text that
		/// is not a number. Scheduled runs use every subnet.
		/// </summary>
		private void GetSubnetList(List<int> lSubnetIDs)
		{
			if (!bScheduled)
			{
				foreach (string s1 in sSubnetIDs.Split(','))
				{
					int iSnID;
					if (int.TryParse(s1, out iSnID))
					{
						if (d.dSubnets.ContainsKey(iSnID))
							lSubnetIDs.Add(iSnID);
					}
				}
			}
			else
			{
				foreach (PSVSubnet sn in d.dSubnets.Values)
				{
					if (bScheduled)
						lSubnetIDs.Add(sn.iSubnetID);
				}
			}
		}

		/// <summary>
		/// Send SNMP requests for addresses or subnets
		/// </summary>
		/// <param name="dAddresses"></param>
		/// <param name="iGroup"></param>
		private void SendSnmpRequests(Dictionary<string, string> dAddresses, int iGroup)
		{
			// A positive group ID creates a PSVSubnet carrying that group's name and ID, so that
			// ProcessPrinter links these printers to the group.
			PSVSubnet sn = null;
			PSVPrinter p = null;
			if (iGroup > 0)
			{
				p = d.GetPrinter(iGroup);
				if (p != null)
				{
					sn = new PSVSubnet();
					sn.sName = p.Name;
					sn.iGroupID = iGroup;
				}
			}
			if (dAddresses == null)
				return;
			foreach (string a in dAddresses.Keys)
			{
				// Excluded addresses are skipped only in scheduled runs, and an address that is
				// already queued is not queued again.
				if (bScheduled && dExcludeAddress.ContainsKey(a))
					continue;

				if (dAddress2PSVSubnet.ContainsKey(a))
					continue;
				
				// An empty community means the configured default.
				string sCommunity = dAddresses[a] == "" ? PsvConfig.SnmpGetCommunity : dAddresses[a];
				SnmpRequest sr = new SnmpRequest(a, "?", sCommunity);
				qSnmpRequests.Enqueue(sr);
				dAddress2PSVSubnet[a] = sn;
			}
		}


		/// <summary>
		/// Queues requests for each selected subnet according to its protocol code, followed by a
		/// "subnet" marker carrying the subnet ID. The queue is first-in first-out, so when the
		/// loop reaches the marker every request for that subnet has been sent, and the loop
		/// reports progress and stamps the subnet's LastDiscovery.
		/// </summary>
		private void SendSnmpRequestsForSubnets(bool bCheckAddr, List<int> lSubnetIDs)
		{
			foreach (int SnID in lSubnetIDs)
			{
				PSVSubnet sn = d.dSubnets[SnID];

				string sCommunity = d.GetPrinter(sn.iGroupID).GetCommunity();
				w("<li>Subnet: " + WebUtility.HtmlEncode(sn.sName) + " : ");
				// An IP subnet sends a single probe to the broadcast address with the default
				// community.
				if (sn.sProtocol == "IP")
				{
					string sBroadcast = "255.255.255.255";
					SnmpRequest sr = new SnmpRequest(sBroadcast, "?", PsvConfig.SnmpGetCommunity);
					qSnmpRequests.Enqueue(sr);
					dAddress2PSVSubnet[sBroadcast] = null;
					w(sBroadcast);
				}
				// SAddress / SMask
				else if (sn.sProtocol == "829")
				{
					string[] Aip = sn.sAddress.Split('.');
					string[] Amask = sn.sMask.Split('.');
					if (BadAddress(sn.sAddress) || BadAddress(sn.sMask))
						continue;
					w(sn.sAddress + " / " + sn.sMask);
					AddSubnetAddresses(Aip, Amask, sn);
				}
				// Single Addr
				else if (sn.sProtocol == "2216")
				{
					w(sn.sAddress);
					dAddress2PSVSubnet[sn.sAddress] = sn;
					SnmpRequest sr = new SnmpRequest(sn.sAddress, "?", sCommunity);
					qSnmpRequests.Enqueue(sr);

				}
				// SAddress - SAddress2
				else if (sn.sProtocol == "2217")
				{
					w(sn.sAddress + " - " + sn.sAddress2);
					if (BadAddress(sn.sAddress) || BadAddress(sn.sAddress2))
						continue;
					// Ranges are walked as numbers so that they can cross octet boundaries, and
					// reversed ends are swapped.
					long lStart = GetNumberFromIP(sn.sAddress);
					long lEnd = GetNumberFromIP(sn.sAddress2);
					if (lStart > lEnd)
					{
						long l = lStart;
						lStart = lEnd;
						lEnd = l;
					}
					int iCountSn = 0;
					for (long l = lStart; l <= lEnd; l++)
					{
						string sIPAddress = GetIPFromNumber(l);
						if (dExcludeAddress.ContainsKey(sIPAddress))
							continue;
						iCountSn++;
						// In check mode, an address already taken by another subnet is reported
						// instead of being assigned; otherwise it is assigned to this subnet and
						// queued.
						if (bCheckAddr && dAddress2PSVSubnet.ContainsKey(sIPAddress))
						{
							PSVSubnet snTmp = dAddress2PSVSubnet[sIPAddress];
							string sCheck = snTmp.sName;
							if (snTmp.sProtocol == "2217")
								sCheck = snTmp.sAddress + " - " + snTmp.sAddress2;
							else if (snTmp.sProtocol == "829")
								sCheck = snTmp.sAddress + " / " + snTmp.sMask;
							else if (snTmp.sProtocol == "2216")
								sCheck = snTmp.sAddress;
							w("<br>Warning: address: " + sIPAddress + " already in subnet: " + sCheck);
						}
						else
						{
							dAddress2PSVSubnet[sIPAddress] = sn;
							SnmpRequest sr = new SnmpRequest(sIPAddress, "?", sCommunity);
							qSnmpRequests.Enqueue(sr);
						}
					}
					// Check mode warns when a range holds more than 256 addresses that are not
					// excluded.
					if (bCheckAddr && iCountSn > 256)
					{
						w("<br><br>Warning: large number of addresses in subnet: " + sn.sAddress + " - " + sn.sAddress2 + "<br>");
					}
				}
				SnmpRequest sr2 = new SnmpRequest("subnet", SnID.ToString(), "");
				qSnmpRequests.Enqueue(sr2);
				iTotalSubnets++;
				f();
			}
		}

		/// <summary>
		/// Builds the excluded address set from subnets with code 2219, which holds one address,
		/// and code 2220, which holds an inclusive range. Ranges with a bad address are ignored,
		/// and reversed ends are swapped.
		/// </summary>
		public void PopulateIPExcludes()
		{
			dExcludeAddress = new Dictionary<string, int>();
			foreach (PSVSubnet snTmp in d.dSubnets.Values)
			{
				if (snTmp.sProtocol == "2219")
				{
					dExcludeAddress[snTmp.sAddress] = 1;
				}
				else if (snTmp.sProtocol == "2220")
				{
					if (BadAddress(snTmp.sAddress) || BadAddress(snTmp.sAddress2))
						continue;
					long lStart = GetNumberFromIP(snTmp.sAddress);
					long lEnd = GetNumberFromIP(snTmp.sAddress2);
					if (lStart > lEnd)
					{
						long tmp = lStart;
						lStart = lEnd;
						lEnd = tmp;
					}
					for (long l = lStart; l <= lEnd; l++)
					{
						string sIp = GetIPFromNumber(l);
						dExcludeAddress[sIp] = 1;
					}
				}
			}
		}

		/// <summary>
		/// Main loop. Each pass sends one request, preferring qSnmpRequests1; when both queues are
		/// empty it queues retries and waits one second instead. After every pass, ProcessResponses
		/// handles whatever has arrived. Sending resets iWait, so the loop ends only after iMaxWait
		/// idle passes in a row, and iMaxWait is at least 10.
		/// </summary>
		private void SnmpDiscovery(int iMaxWait)
		{
			if (iMaxWait < 10)
				iMaxWait = 10;

			dAddress2SnmpPrinter = new Dictionary<string, SnmpPrinter>();

			// Uses SNMP version 1 and routes replies to snmp1_OnGetResponse.
			snmp1.SNMPVersion = SnmpmgrSNMPVersions.snmpverV1;
			snmp1.OnResponse += new Snmpmgr.OnResponseHandler(snmp1_OnGetResponse);

			snmp1.Config("ForceLocalPort=False");
			snmp1.Timeout = 0;

			int iWait = 0;
			int iGetRequestPause = PsvConfig.ReadInt((int)DDK.SNMP_t_GetRequestPause_5213, 0);

			while (iWait < iMaxWait)
			{
				TestClientConnected();

				if (qSnmpRequests1.Count > 0)
				{
					iWait = 0;
					SnmpRequest sr = (SnmpRequest)qSnmpRequests1.Dequeue();
					SendRequest(sr.address, sr.community, sr.oid);
				}
				else if (qSnmpRequests.Count > 0)
				{
					iWait = 0;
					SnmpRequest sr = (SnmpRequest)qSnmpRequests.Dequeue();
					if (sr.address == "subnet")
					{
						int iSubnetID;
						if (int.TryParse(sr.oid, out iSubnetID))
						{
							ShowSubnetsDone(iSubnetID, ++iCountSubnets, iTotalSubnets);
							try
							{
								using (PsvDatabase dbShd = EditionOption.Current.GetPsvDatabase())
								{
									PsvDatabase.SqlParams sqlParams = new PsvDatabase.SqlParams("Subnet");
									sqlParams.WhereEq("ID", iSubnetID, DType.Int);
									sqlParams.SetEq("LastDiscovery", DateTime.Now, DType.Time);
									dbShd.ExecSqlUpdateParams(sqlParams);
								}
							}
							catch (Exception e)
							{
								Engine.LogError(e);
							}
						}
					}
					else
					{
						SendRequest(sr.address, sr.community, sr.oid);

						if (iGetRequestPause > 0) Thread.Sleep(iGetRequestPause);
					}

				}
				else
				{
					// Each printer not yet at Done_3 gets at most two "#" retries. When DNS saving
					// is on and no name is known yet, it also gets another lookup while DnsRetry
					// allows it.
					foreach (SnmpPrinter sp in dAddress2SnmpPrinter.Values)
					{
						if (sp.status != SnmpPrinter.Statuses.Done_3 && sp.retryCount < 2)
						{
							sp.retryCount++;
							AddRetry(sp.address, sp.community);
							if (bSaveDNSnames && String.IsNullOrEmpty(sp.DnsAddress) && DnsRetry(sp.address))
								Address2DNS(sp);
						}
					}
					f();
					System.Threading.Thread.Sleep(1000);
					iWait++;
				}

				ProcessResponses();
			}

			// After the loop, printers left in ModelRetry_2 without processing are saved with the
			// data they have, and DNS names are saved for every printer seen.
			using (PsvDatabase pdb = EditionOption.NewPsvDatabase())
			{
				foreach (SnmpPrinter sp in dAddress2SnmpPrinter.Values)
				{
					if (sp.status == SnmpPrinter.Statuses.ModelRetry_2 && !sp.bProcessed)
						ProcessPrinter(sp, pdb);
					if (bSaveDNSnames)
						SaveDnsAddress(sp, pdb);
				}
			}
			ShowCounters(iCountRequests, iCountResponses, iCountDone);
		}

		/// <summary>
		/// Sends one or more get requests for a queued entry, and returns false if the component
		/// throws. "#" sends one get per identity OID and "@" one per model OID. "?" and "??" each
		/// send a probe OID and count as requests, and any other value is sent as the OID itself.
		/// </summary>
		private bool SendRequest(string address, string community, string oid)
		{
			try
			{
				snmp1.RemoteHost = address;
				snmp1.Community = community;
				if (oid == "#")
				{
					if (bDebug)
						w("<br>Requesting # all from " + address + " : ");
					foreach (string sId in lIdentityOids)
					{
						snmp1.ObjCount = 1;
						snmp1.ObjId[1] = sId;
						snmp1.ObjValue[1] = "";
						snmp1.ObjType[1] = SnmpmgrObjTypes.otNull;
						snmp1.SendGetRequest();
						snmp1.DoEvents();
						snmp1.DoEvents();
					}
				}
				else if (oid == "@")
				{
					foreach (string sModelOid in dModelOids.Keys)
					{
						snmp1.ObjId[1] = sModelOid;
						snmp1.ObjValue[1] = "";
						snmp1.ObjType[1] = SnmpmgrObjTypes.otNull;
						if (bDebug)
							w("<li>Request to: " + address + " : " + sModelOid);
						snmp1.SendGetRequest();
						snmp1.DoEvents();
					}
				}
				else
				{
					if (oid == "?")
					{
						oid = "1.3.6.1.2.1.43.5.1.1.3.1";
						iCountRequests++;
						// Counters are shown on every 20th probe, for example at 20, 40 and 60.
						if (iCountRequests % 20 == 0)
							ShowCounters(iCountRequests, iCountResponses, iCountDone);
					}
					else if (oid == "??")
					{
						oid = "1.3.6.1.2.1.1.2.0";
						iCountRequests++;
					}
					snmp1.ObjCount = 1;
					snmp1.ObjId[1] = oid;
					snmp1.ObjValue[1] = "";
					snmp1.ObjType[1] = SnmpmgrObjTypes.otNull;
					snmp1.SendGetRequest();
					snmp1.DoEvents();
				}

				return true;
			}
			catch (Exception Er)
			{
				this.w("SNMP Send Exception: " + Er.Message + " (" + address + ")");
				Engine.LogError(Er);
				return false;
			}
		}


		/// <summary>
		/// Turns each reply into an SnmpResponse for ProcessResponses, and drops replies from
		/// excluded addresses. MAC OIDs are read as raw bytes and formatted. The community recorded
		/// is the one currently set on the component.
		/// </summary>
		private void snmp1_OnGetResponse(object sender, SnmpmgrResponseEventArgs e)
		{
			try
			{
				string sAddress = e.SourceAddress;

				if (bDebug)
				{
					w("<li>Response from: " + sAddress + " status: " + e.ErrorStatus + " ");
				}
				
				if (dExcludeAddress.ContainsKey(sAddress))
					return;

				SnmpResponse resp = new SnmpResponse(e.SourceAddress);
				resp.errorStatus = e.ErrorStatus;
				resp.community = snmp1.Community;

				bool bPause = false;

				for (int i = 1; i <= snmp1.ObjCount; i++)
				{
					string oid = snmp1.ObjId[i];
					string value;
					if (oid == "1.3.6.1.2.1.2.2.1.6.1" || oid == "1.3.6.1.2.1.2.2.1.6.2")
						value = SnmpUtil.FormatMacAddressB(snmp1.ObjValueB[i]);
					else
						value = snmp1.ObjValue[i];

					resp.AddData(oid, value, snmp1.ObjType[i]);

					if (bDebug)
						w(oid + "=" + WebUtility.HtmlEncode(value) + "; ");

					// For a few model values, the first reply from an address triggers a wake-up
					// and the reply is dropped; the retry queued by WakeUp collects the data
					// again.
					if (oid == "1.3.6.1.4.1.2001.1.1.1.1.1.3530.0")
						if (value == "B731" || value == "B721" || value == "C711" || value == "C610")
							bPause = WakeUp(sAddress, resp.community, value);
				}
				if (!bPause)
				{
					qSnmpResponses.Enqueue(resp);
				}
			}
			catch (Exception ex)
			{
				w("Error response: " + ex.Message);
			}
		}

		private SortedDictionary<string, int> dWakeUp = new SortedDictionary<string, int>();
		/// <summary>
		/// Wakes each address at most once per run. The first call returns true after queuing a "#"
		/// retry, while later calls, or a failure, return false so that the reply is kept.
		/// </summary>
		private bool WakeUp(string address, string community, string model)
		{
			try
			{
				if (!dWakeUp.ContainsKey(address))
				{
					if (bDebug)
						w("<br>WakeUp " + address + " " + model);
					dWakeUp[address] = 1;
					Util.WakeUpPrinter(address);
					AddRetry(address, community);
					return true;
				}
			}
			catch (Exception ex)
			{
				TraceUtil.LogError(ex);
			}
			
			return false;
		}

		/// <summary>
		/// Retries go on the normal queue, behind any pending probes.
		/// </summary>
		private void AddRetry(string address, string community)
		{
			if (bDebug)
				w("<br>AddRetry: " + address + " " + community);
			SnmpRequest sr = new SnmpRequest(address, "#", community);
			qSnmpRequests.Enqueue(sr);
		}

		private void wDistance()
		{
			w("");
		}

		/// <summary>
		/// Writes a button that navigates to the given page.
		/// </summary>
		private void wButtonLink(string sName, string sLocation)
		{
			w("<input type=button class='menubutton' value=' " + sName + " ' onClick='document.location=\"" + sLocation + "\";'>");
		}
	}
}
