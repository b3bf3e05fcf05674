/*
 * Polls networked printers over SNMP and turns their replies into per-printer key/value sets,
 * which are then saved, checked against the database or handed to worker threads. Requests go out
 * through the inherited snmp1 manager, and replies are drained from the shared qSnmpResponses
 * queue inside loops that sleep one second per pass. CollectData builds per-printer key lists
 * through PrepareRequests, then alternates ProcessStatusDataResponses and SendRequestToPrinter
 * until no printer needs more requests. The SnmpQuery family are lazy iterators:
 * ThreadProcessPrinters pulls printers from them, so querying and per-printer processing
 * interleave. Host events tell the code whether the client is still connected and which keys to
 * try.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

using System.DirectoryServices;
using System.ComponentModel;
using System.Text;
using System.Data;

using OBTAVEL.Common;

using nsoftware.IPWorks; //Snmpmgr
using PSVCore;

using OBTAVEL.DataDict;

namespace OBTAVEL.Common
{
	/// <summary>
	/// Values collected for each printer land in its dVarValNew dictionary, keyed by data
	/// dictionary key number. A key present with a null value still counts as collected.
	/// </summary>
	public class AsyncSNMP : ASNMP
	{
		/// <summary>
		/// Every polling loop asks this before continuing, so that work stops once the client has
		/// gone away.
		/// </summary>
		public delegate bool IsClientConnectedDelegate();
		public event IsClientConnectedDelegate IsClientConnectedEvent;

		/// <summary>
		/// PrepareRequests reads the result as follows: 1 or more adds the key, and exactly 2 also
		/// stops it from trying any more sub-keys.
		/// </summary>
		public delegate int TryKeyDelegate( OBTAVELPrinter p, KeyElement ke );
		public event TryKeyDelegate TryKeyEvent;
		/// <summary>
		/// Must be handled whenever PrepareRequests runs with bTryKeys set, because it is invoked
		/// there without a null check.
		/// </summary>
		public delegate KeyElement GetKeyDelegate( int iKey );
		public event GetKeyDelegate GetKeyEvent;

		/// <summary>
		/// When set, extra progress lines are written, such as the address list, retries and
		/// skipped addresses.
		/// </summary>
		public bool bShowDetails = true;
		/// <summary>
		/// Upper bound on the outer passes in SnmpQuery and SnmpQueryNew. Each pass sleeps one
		/// second, and an idle pass counts double.
		/// </summary>
		public int iMaxWaitSeconds = 20; //Default 20 seconds
		/// <summary>
		/// How many OIDs SendRequests packs into one get request. A value of 1 sends them one at a
		/// time.
		/// </summary>
		public int iMaxOids = 1; //Default 1 oid at a time
		/// <summary>
		/// When false, Key2Oid resolves only keys already present in dKey2Oid and returns null for
		/// any others.
		/// </summary>
		public bool bUseDataDict = true;

		public const int keyMacAddress = 389;
		public const int keyMacAddress2 = 2768;
		public const int keyStatusCodes = 1321;
		public const int keyStatusDescs = 1322;
		public const int keyControlPanel = 125;

		/// <summary>
		/// Base OIDs of the status code and description tables. Replies are matched by containment
		/// and then walked with get-next requests.
		/// </summary>
		public const string oidStatusCode = "1.3.6.1.2.1.43.18.1.1.6.1";
		public const string oidStatusDesc = "1.3.6.1.2.1.43.18.1.1.8.1";

		/// <summary>
		/// Maps each OID to the keys that use it. It is rebuilt by every CollectData run and filled
		/// in PrepareRequests.
		/// </summary>
		private Dictionary<string, Dictionary<int, KeyElement>> dOid2Keys;
		/// <summary>
		/// Lazily created cache of IP to DNS name. Results are cached even when the lookup returns
		/// null, so a failed address is not looked up again.
		/// </summary>
		private Dictionary<string, string> dIP2DNSAddress = null;
		/// <summary>
		/// Created on first need and then reused for the rest of this instance's lifetime, bound to
		/// the address dictionary it was first built with.
		/// </summary>
		private MC560DataCollector objMC560DataCollector = null;

		//Keys  of Key2PJL for MC561 printer
		private static SortedDictionary<string, int> _TrayCountKey2Pjl;
		/// <summary>
		/// Cache of key to OID used by Key2Oid and OidKeys. SnmpQueryD can replace it with a
		/// caller-supplied map.
		/// </summary>
		public SortedDictionary<int, string> dKey2Oid;
		/// <summary>
		/// With 1, StartProcessPrinterThread runs each delegate inline; with more, it caps the
		/// worker threads.
		/// </summary>
		public int iMaxThreads = 10;
		public AsyncSNMP()
		{}

		/// <summary>
		/// If no handler is attached, the client is treated as connected.
		/// </summary>
		private bool IsClientConnected()
		{
			//terminate all processing if client is disconnected
			if( IsClientConnectedEvent != null && !IsClientConnectedEvent.Invoke() ) return false;
			return true;
		}

		/// <summary>
		/// Sends one get request for up to four OIDs. The object count is set by the highest
		/// non-null slot, and each used slot is reset to an empty null-typed value before sending.
		/// Exceptions are swallowed and only logged in debug mode, so a failed send simply yields
		/// no reply.
		/// </summary>
		public void Snmp1GetRequest( string address, string community, string oid, string oid2, string oid3, string oid4 )
		{
			try
			{
				iCountRequests++;
				if( bDebug ) wf("<li>GetRequest " + address + " : " + community + " : " + oid + " , "+oid2+" , "+oid3+" , "+oid4);
				int iObjCount;
				if( oid4 != null ) iObjCount = 4;
				else if( oid3 != null ) iObjCount = 3;
				else if( oid2 != null ) iObjCount = 2;
				else iObjCount = 1;

				snmp1.RemoteHost = address;//Make sure to set the device address
				snmp1.Community = community;
				snmp1.ObjCount = iObjCount;
				snmp1.ObjId[1] = oid;
				snmp1.ObjValue[1] = "";
				snmp1.ObjType[1] = SnmpmgrObjTypes.otNull;
				if( oid2 != null ){
					snmp1.ObjId[2] = oid2;
					snmp1.ObjValue[2] = "";
					snmp1.ObjType[2] = SnmpmgrObjTypes.otNull;
				}
				if( oid3 != null ){
					snmp1.ObjId[3] = oid3;
					snmp1.ObjValue[3] = "";
					snmp1.ObjType[3] = SnmpmgrObjTypes.otNull;
				}
				if( oid4 != null ){
					snmp1.ObjId[4] = oid4;
					snmp1.ObjValue[4] = "";
					snmp1.ObjType[4] = SnmpmgrObjTypes.otNull;
				}
				snmp1.SendGetRequest();
				snmp1.DoEvents();
				if( bDebug ) wf(" sent. ");
			}
			catch( Exception xpt )
			{
				if( bDebug ) wf("SNMP Get Error: "+xpt.Message);
			}
		}

		/// <summary>
		/// Lets replies that arrive from an IP address be matched to printers keyed by DNS name.
		/// Each IP is resolved at most once per instance.
		/// </summary>
		private string IP2DNSAddress( string sIP )
		{
			if( dIP2DNSAddress == null )
				dIP2DNSAddress = new Dictionary<string,string>();

			if( !dIP2DNSAddress.ContainsKey( sIP ) )
			{
				dIP2DNSAddress[sIP] = Engine.DnsAddress( sIP );
			}
			return dIP2DNSAddress[sIP];
		}

		/// <summary>
		/// Runs one full collection pass. First it probes every printer with a get-next on the
		/// status code table, and any reply counts as a response. It then queues key requests and
		/// loops until no printer is waiting on a retry or a request. Status values set here: 1
		/// responded, 2 never responded after iMaxRetry probes, and 3 when all of a printer's keys
		/// were collected and saved.
		/// </summary>
		public void CollectData( bool bAllData, Dictionary<string, PrinterData> dAddress2PrinterData, List<KeyElement> lKE, bool bTrySubKeys, PSVDB pdb, int iMaxRetry )
		{
			int iActionLogId = 0;
			DateTime dtEnd = DateTime.MinValue;
			DateTime dtStart = DateTime.Now;
			try
			{
				// The action code logged depends on whether all data or only status is being
				// collected.
				int iActC = bAllData? 3034 : 3033;
				iActionLogId = ActionLog.Insert( pdb.db, 0, 0, iActC, 1, "Started.");
				// These counters are local to this method and feed only the debug summary at the
				// end.
				int iCountRequests=0, iCountValValid=0, iCountNulls=0, iDictSize = 0, iResponses=0, iRetries=0;
				wf("<h3>" + s("Collecting_Status")+"</h3>");
				dOid2Keys = new Dictionary<string, Dictionary<int, KeyElement>>();
				StringBuilder sb = new StringBuilder();
				OBTAVELPrinter p;
				foreach( PrinterData pd in dAddress2PrinterData.Values )
				{
					p = pd.p;
					sb.Append( p.Address ).Append(" | ");
					Snmp1GetNextRequest( p.Address, p.GetCommunity(), oidStatusCode );
				}
				if( bShowDetails ) wf("<p>"+sb.ToString()+"</p>");
				// Must run after dOid2Keys is reset above, because it fills that map and each
				// printer's lKeys.
				PrepareRequests( lKE, bTrySubKeys, dAddress2PrinterData );

				if( bAllData ) wf("<h3>" + s("Collecting_Data")+"</h3>");

				SNMPOutput output = new SNMPOutput( new ResponseWriteDelegate( this.wf ), new ResponseFlushDelegate( this.flush ) );

				int iWait = 0;
				while( true )
				{
					// Draining happens only after a one-second pause, so every pass waits at least
					// one second.
					Thread.Sleep( 1000 ); //Give device time to respond
					while( qSnmpResponses.Count > 0 )
					{
						if( !IsClientConnected() )
							return;

						iWait = 0;

						SnmpResponse sr = (SnmpResponse)qSnmpResponses.Dequeue();
						iResponses += sr.data.Count;

						string sAddress = sr.address;
						// The reply address may be the IP while the dictionary is keyed by the
						// configured name. The DNS cache bridges that gap, and unmatched replies
						// are dropped.
						if( !dAddress2PrinterData.ContainsKey( sAddress ) )
						{
							sAddress = IP2DNSAddress( sr.address );
							if( sAddress==null || !dAddress2PrinterData.ContainsKey( sAddress ) )
							{
								if( bShowDetails ) wf("<li>Skip unknown address: "+sr.address);
								continue;
							}
						}

						PrinterData pd = dAddress2PrinterData[sAddress];

						// Runs once per printer, on its first reply of any kind. Depending on a
						// printer condition it either tries to wake the printer or, for one model
						// with PJL querying enabled, starts PJL data collection.
						if( !pd.responded )
						{
							pd.responded = true;
							pd.status = 1;
							wf("<li>"+s("Responded_")+":"+pd.p.Address);
							if( pd.p.CheckCond(308, false) )
								TryWakeUpPrinter(sAddress);
							else if(pd.p.Model == "MC560" && ObtavelConfig.QueryPJL)
							{
								if(objMC560DataCollector == null)
									objMC560DataCollector = new MC560DataCollector(bDebug, this.wf, dAddress2PrinterData);
								objMC560DataCollector.CollectPJLDataForMC560(pd);
							}
							if( sr.address != pd.p.Address ) wf(" ("+sr.address+")");
						}

						bool bIdle = ProcessStatusDataResponses(ref iCountRequests, ref iCountValValid, sr, pd);
						// The count check is a cheap filter. A full per-key check follows because
						// dVarValNew may hold keys that are not in lKeys, such as status arrays.
						if( !pd.bDataSavedAfterCollection && pd.p.dVarValNew.Count >= pd.lKeys.Count )
						{

							//Check if all (together with value==null) keys are collected for a printer
							bool bAllKeysCollected = true;
							foreach( KeyElement ke in pd.lKeys )
							{
								if( !pd.p.dVarValNew.ContainsKey(ke.iKey) )
								{
									bAllKeysCollected = false;
									break;
								}
							}
							if( bAllKeysCollected)
							{
								wf("<li>"+s("Completed_All")+":"+pd.p.Address +" : "+pd.p.Model+" : "+pd.p.dVarValNew.Count +" values</li>" );
								SNMPDataCollect.SaveOnePrinterNewData( output, bDebug, DateTime.Now, pd );
								pd.bDataSavedAfterCollection = true;
								pd.status = 3;
								// A saved printer gets no further request from this reply.
								continue;
							}
						}
						// bIdle is false when ProcessStatusDataResponses has already sent a
						// get-next to continue a status table walk. Sending another request now
						// would overlap with it.
						if( bIdle && pd.lKeys.Count > 0 )
							SendRequestToPrinter(iMaxRetry, ref iCountRequests, ref iRetries, pd);
					} //while file contents available

					iWait++;
					bool bNone = true;
					// After each drain, printers that have not replied are re-probed until iRetry
					// reaches iMaxRetry. Responding printers that are not done get another
					// request. bNone stays true only when neither case applies, which ends the
					// loop.
					foreach( PrinterData pd in dAddress2PrinterData.Values )
					{
						if( !pd.responded )
						{
							pd.iRetry++;
							if( pd.iRetry < iMaxRetry )
							{
								if( bShowDetails ) wf("<li>"+SN(DDK.Retrying)+":"+pd.p.Address+"</li>");
								bNone = false;
								Snmp1GetNextRequest( pd.p.Address, pd.p.GetCommunity(), oidStatusCode );
							}
							else
							{
								pd.status = 2;
							}
						}
						else if( !pd.IsDone )
						{
							bNone = false;
							SendRequestToPrinter(iMaxRetry, ref iCountRequests, ref iRetries, pd);
						}
					}
					if( bNone ) break;
					if( bShowDetails ) wf(" * ");
				}

				// Anything not saved as complete is saved here with whatever partial values were
				// collected.
				ShowLKeys( dAddress2PrinterData );

				//Save remaining data
				foreach( PrinterData pd in dAddress2PrinterData.Values )
				{
					if( !pd.bDataSavedAfterCollection )
					{
						SNMPDataCollect.SaveOnePrinterNewData( output, bDebug, DateTime.Now, pd );
						pd.bDataSavedAfterCollection = true;
					}
				}
				dtEnd = DateTime.Now;

				TimeSpan ts = dtEnd.Subtract(dtStart);
				if( bDebug ) wf("<hr>Size: "+iDictSize+"; "+iCountRequests+" requests; "+iResponses+" responses; "+
					iRetries+" retries; "+iCountValValid+" valid; "+iCountNulls+" nulls; in "+
					ts.TotalSeconds+" sec.");

				if (ObtavelConfig.PsvVersion > "3.7")
				{
					if (PJLUsageData.UsageReportVisible())
					{
						IEnumerable<OBTAVELPrinter> printers = RespondedPrintersForUsageReport(dAddress2PrinterData);
						// The usage report runs after SNMP collection, with each responding
						// printer passed to CollectUsageReportData, on threads when iMaxThreads
						// exceeds 1.
						ThreadProcessPrinters(printers, null, new ProcessPrinterDelegate(CollectUsageReportData), null);
						w(SN(DDK.DoneCollecting));
					}
				}

				ActionLog.Update( pdb.db, iActionLogId, 1, "Done." );

			}
			catch( Exception e )
			{
				// On failure the action log entry is closed with -1, but only if it was created.
				wf("<p>Error: " + e.Message +"<li>" + e.StackTrace );
				if ( iActionLogId > 0 )
					ActionLog.Update( pdb.db, iActionLogId, -1, e.Message );
			}
		}

		/// <summary>
		/// Failures are written to the trace log and to debug output, so collection continues past
		/// them.
		/// </summary>
		private void TryWakeUpPrinter( string sAddress )
		{
			try
			{
				wf(" "+SN(DDK.AttemptingToWakeUpPrinter));
				PSVCore.Network.Util.WakeUpPrinter( sAddress );
			}catch( Exception xpt )
			{
				if( bDebug ) wf( " Error: "+xpt.Message );
				TraceUtil.InstanceLogTrace( "WakeUp", xpt );
			}
		}


		/// <summary>
		/// Advances pd through its lKeys using pd.iIndex as a cursor and skips keys already in
		/// dVarValNew. Wrapping past the end starts a new retry round with bundle size reset to 1,
		/// and reaching iMaxRetry sets status 4. A status table key sends a get-next, another key
		/// sends a single get, and when the bundle size exceeds 1 uncollected OIDs are gathered
		/// into one request. Example: iSize 3 with three uncollected keys gathers 3 OIDs and sends
		/// them together.
		/// </summary>
		private void SendRequestToPrinter( int iMaxRetry, ref int iCountRequests, ref int iCountRetries, PrinterData pd )
		{
			List<string> oidS = null;
			while( pd.iRetry < iMaxRetry )
			{
				KeyElement ke = pd.lKeys[ pd.iIndex ];
				pd.iIndex++;
				if( bDebug )
					w( "<br/> Address: "+pd.p.Address
						+" iIndex: "+pd.iIndex
						+" Total Keys: "+pd.lKeys.Count
						+" iRetry: "+pd.iRetry
						);
				// These snapshots are taken before a possible wrap. The bundle decision below uses
				// the size that was in force when this key was picked, even if the wrap has just
				// reset pd.iSize to 1.
				int iTemp = pd.iRetry;
				int iTemp2 = pd.iSize;
				if( pd.iIndex >= pd.lKeys.Count )
				{
					pd.iIndex = 0;
					pd.iRetry = pd.iRetry + 1;
					if( pd.iRetry >= iMaxRetry )
					{
						pd.status = 4;
					}
					pd.iSize = 1;
					if( bDebug ) wf("<li>@@@@ Retry "+pd.iRetry+" @ "+pd.p.Address+" received: "+ pd.p.dVarValNew.Count +" Bundle: "+pd.iSize );
				}
				if( !pd.p.dVarValNew.ContainsKey( ke.iKey ) )
				{
					iCountRequests++;
					if( ke.iKey == keyStatusDescs || ke.iKey == keyStatusCodes )
					{
						Snmp1GetNextRequest( pd.p.Address, pd.p.GetCommunity(), ke.sOID );
						break; //Only breaks out when necessary!!! This is the major break!!!
					}
					else
					{
						if( bDebug && iTemp > 0 )
							iCountRetries++;
						if( iTemp2 > 1 )//Don't use get bulk
						{
							if( oidS == null ) oidS = new List<string>();
							oidS.Add( ke.sOID );
							if( oidS.Count < pd.iSize )
								continue;
							break;
						}
						else
						{
							Snmp1GetRequest( pd.p.Address, pd.p.GetCommunity(), ke.sOID );
							break;//Just one value
						}
					}
				}
			} //retry loop or done.
			// Sent after the loop, so a bundle cut short by the retry limit still goes out with
			// fewer OIDs.
			if( oidS != null )
			{
				Snmp1GetRequest( pd.p.Address, pd.p.GetCommunity(), oidS );
			}
		}

		/// <summary>
		/// Stores the values from one reply into pd. Returns false when a follow-up get-next was
		/// sent to keep walking a status table, so the caller does not send another request at the
		/// same time.
		/// </summary>
		private bool ProcessStatusDataResponses( ref int iCountRequests, ref int iCountValid, SnmpResponse sr, PrinterData pd )
		{
			bool bIdle = true;
			if( bDebug )
				wf("<hr>Processing Response from: "+sr.address+" Status: "+sr.errorStatus+" Items: "
					+sr.data.Count+" OID: "+sr.data[0].oid);
			// A failed reply with several OIDs is not processed; instead the bundle size drops to
			// 1, so SendRequestToPrinter asks for the OIDs one at a time later.
			if( sr.errorStatus == 0 || ( sr.errorStatus != 0 && sr.data.Count == 1 ) ) //Printer responded with errror but for single OID it's ok to try next
			{
				foreach( SnmpData sd in sr.data )
				{
					if( bDebug ) wf("<li> 1 Response from: "+sr.address+" : "+ sd.oid +" = "+ (sd.value==null?"[null]":sd.value) );
					int iKeysKey = 0;
					if( sd.oid.IndexOf( oidStatusCode ) >= 0 )
						iKeysKey = keyStatusCodes;
					else if( sd.oid.IndexOf( oidStatusDesc ) >= 0 )
						iKeysKey = keyStatusDescs;
					else if( dOid2Keys.ContainsKey( sd.oid ) )
					{
						// On an error reply the value stays null and is still stored, which marks
						// the key as collected. For the one model checked below, a null is not
						// stored, so the key stays open for retry.
						string sv = null;
						if( sr.errorStatus==0 )
						{
							sv = sd.value;
							iCountValid++;
						}
						bool bMC560 = pd.p.Model == "MC560";
						if( sv!=null || !bMC560)
						{
							foreach( KeyElement ke in pd.lKeys )
							{
								if( ke.sOID == sd.oid ) //SNMP 1 Response
								{
									if( bDebug ) wf("<br> ### Save Key "+ke.iKey+" Value: "+(sv==null?"NULL":sv));
									// A control panel reading of that exact text sets printer
									// status 5.
									if(ke.iKey == keyControlPanel && sv=="Sleep Mode")
										pd.status = 5;
									pd.p.dVarValNew[ke.iKey] = sv;
								}
							}
						}else if( bMC560 )
						{
							if( bDebug ) wf("<li> MC560 null for " + sd.oid);
						}
					}

					if( iKeysKey == keyStatusCodes ||  iKeysKey == keyStatusDescs ) //SNMP Array Response
					{
						iCountValid++;
						// Unreadable or null table entries become a single space so that the
						// comma-separated positions stay aligned. Negative numeric codes become
						// empty. Example: codes 3 then -1 then 7 end up as "3,,7".
						string sv = (sd.value!=null && Engine.IsReadable(sd.value))? sd.value : " ";
						if( iKeysKey == keyStatusCodes )
						{
							int i;
							if( Int32.TryParse( sv, out i ) )
								if( i < 0 ) sv = "";
						}
						if( pd.p.dVarValNew.ContainsKey( iKeysKey ) )
							pd.p.dVarValNew[iKeysKey] = pd.p.dVarValNew[iKeysKey] + "," + sv;
						else
							pd.p.dVarValNew[iKeysKey] = sv;

						//Unfortunatly Codes.Length not always equals Descs.length
						//Need to find out if LAST code/desc.

						//Sofar the following hack works on Toshiba, Konica, Sharp and Brother.
						if( (iKeysKey == keyStatusCodes && sd.oid != oidStatusCode)
							|| (iKeysKey == keyStatusDescs && sd.oid != oidStatusDesc) )
						{
							Snmp1GetNextRequest( pd.p.Address, pd.p.GetCommunity(), sd.oid );
							iCountRequests++;
							bIdle = false;
						}
					}
				} //response has multiple oids
			}
			else if( sr.errorStatus != 0 )
			{
				//Retry with Bulk size == 1
				pd.iSize = 1;
			}
			return bIdle;
		}

		/// <summary>
		/// Used as a thread body through ProcessPrinterDelegate. Errors are handled by
		/// TraceUtil.TryLog, and each call opens and disposes its own database connection. Printers
		/// meeting cached condition 344 are skipped.
		/// </summary>
		private void CollectUsageReportData(object obj)
		{
			TraceUtil.TryLog(
				delegate()
				{
					if (obj == null)
						return;
					OBTAVELPrinter p = obj as OBTAVELPrinter;
					if (p.CheckCondCached(344))
						return;

					string caAOutput = null;
					using (ObtavelDatabase pdb = EditionOption.Current.GetPsvDatabase())
					{
						if (p.Model == "MC560")
						{
							//(I) Fetch the FullCount and A4 Page count for tray 1(pc101), 2(pc102) and 3/4/5(pc103) through pjl commands
							GetPjlTrayPageCounts(pdb, p);
						}
						else
						{
							PJLUsageData.CollectUsageReportDataForPrinter(pdb, p, false, out caAOutput);
						}
					}
				}
			);
		}
		/// <summary>
		/// Built once and shared by all instances. It maps the level-2 string name of each sub-key
		/// of key 2671 to that sub-key's number, and sub-keys without such a string are left out.
		/// </summary>
		private SortedDictionary<string,int> TrayCountKey2Pjl
		{
			get
			{
				if(_TrayCountKey2Pjl == null)
				{
					KeyElement parentKey = ObtavelConfig.datadict.GetKey(2671);
					SortedDictionary<string, int> dictTrayCountKey2Pjl = new SortedDictionary<string,int>();
					foreach (KeyElement childKey in parentKey.alSubVars)
					{
						StringElement se = ObtavelConfig.datadict.GetString1(childKey.iKey, 2);
						if (se != null)
						{
							string name = se.Name;
							dictTrayCountKey2Pjl[name] = childKey.iKey;
						}
					}
					_TrayCountKey2Pjl = dictTrayCountKey2Pjl;
				}

				return _TrayCountKey2Pjl;
			}
		}

		/// <summary>
		/// Sends INFO ID and one DINQUIRE per tray counter name to port 9100. The trailing ECHO
		/// carries the current time, and that same text is passed as the marker that ends the read.
		/// Returns false when there is no reply or it cannot be parsed.
		/// </summary>
		private bool GetPjlTrayPageCounts(ObtavelDatabase pdb, OBTAVELPrinter p)
		{
			StringBuilder sbPJL = new StringBuilder("@PJL INFO ID\r\n");

			foreach (string pjlcmd in TrayCountKey2Pjl.Keys)
				sbPJL.Append("@PJL DINQUIRE "+pjlcmd+"\r\n");

			string echo = "@PJL ECHO " + DateTime.Now;
			string strPJLResponse = PSVCore.Network.TCP9100.PJLWriteRead(p.Address, 9100, PJLUsageData.iPjlTimeoutSec, sbPJL.ToString()+echo, true, echo);
			if (string.IsNullOrEmpty(strPJLResponse))
				return false;

			PSVCore.PJLParser.PjlDictionary pjldict = PSVCore.PJLParser.ParseMultiplePJLCommands(strPJLResponse, false);
			if(pjldict == null)
				return false;

			return true;
		}

		/// <summary>
		/// Lazy iterator: the summary line at the end is written only after the consumer has
		/// enumerated every printer. Only responding printers are yielded, limited to those whose
		/// vendor value is empty or matches the checked vendor, and one model is always skipped.
		/// </summary>
		private IEnumerable<OBTAVELPrinter> RespondedPrintersForUsageReport(Dictionary<string, PrinterData> dAddress2PrinterData)
		{
			int iCountResponded = 0, iCountVal = 0;
			wf("<br>" + s("Collecting_Usage_Report_") + "<br>");
			foreach( PrinterData pd in dAddress2PrinterData.Values )
			{
				if( pd.responded )
				{
					wf("<li>" + pd.p.Address + " : " + pd.p.Model + "<br>");
					iCountResponded++;
					iCountVal += pd.p.dVarValNew.Count;
					if( pd.p.dVarValNew.Count < pd.lKeys.Count )
					{
						wf("<li>"+SN(DDK.Status)+": " + pd.p.Address + " : " + pd.p.Model + " : " + pd.p.dVarValNew.Count + " " +
							SN(DDK.Of) + " " + pd.lKeys.Count + " " + SN(DDK.Columns) );
					}
					//Just query OKI machines
					string manufacturer = pd.p.GetVarVal(Engine.KEY_VENDOR);
					if(string.IsNullOrEmpty(manufacturer) || manufacturer.ContainsInv("OKI"))
					{
						if(pd.p.Model == "MB491")
							w(" Skip Usage Report ");
						else
							yield return pd.p;
					}
				}
			}
			//Count OBTAVELPrinters, count responded, count values
			wf("<p>"+ SN(DDK.Columns) + ": " + dAddress2PrinterData.Count
					+ " " + SN(DDK.Devices) + ", " + SN(DDK.Responded) + ": " + iCountResponded + " " + s("Values") +": "+iCountVal);
		}

		/// <summary>
		/// Registers every OID to poll in dOid2Keys and builds each printer's lKeys. The MAC
		/// address and control panel keys are registered only when bTryKeys is set. Key 1878 and
		/// the two status table keys are never added to lKeys. The status table keys are still
		/// requested separately, because CollectData probes every printer with the status code OID.
		/// </summary>
		private void PrepareRequests(List<KeyElement> lKE, bool bTryKeys, Dictionary<string, PrinterData> dAddress2PrinterData)
		{
			int iSendOidsFrequency = 1;

			if (bTryKeys)
			{
				int[] keyArray = { keyMacAddress, keyMacAddress2 };
				foreach (int key in keyArray)
				{
					//AddKeyMacAddress
					KeyElement kMacAddress = GetKeyEvent.Invoke(key);
					Dictionary<int, KeyElement> dictAddr = new Dictionary<int, KeyElement>();
					dictAddr[key] = kMacAddress;
					// Each MAC key gets a fresh map for its OID, replacing any earlier entry for
					// that OID.
					dOid2Keys[kMacAddress.sOID] = dictAddr;
				}

				//AddControlPanelKey
				KeyElement kControlPanel = GetKeyEvent.Invoke(keyControlPanel);
				dOid2Keys[kControlPanel.sOID] = new Dictionary<int, KeyElement>();
				dOid2Keys[kControlPanel.sOID][kControlPanel.iKey] = kControlPanel;
			}

			OBTAVELPrinter p;
			int iBulkCount;
			foreach (KeyElement ke in lKE)
			{
				if (1878 != ke.iKey && keyStatusCodes != ke.iKey && keyStatusDescs != ke.iKey)
				{
					//AddMainKeyEntries
					if (ke.sOID != null && ke.sOID != "")
					{
						if (!dOid2Keys.ContainsKey(ke.sOID))
							dOid2Keys[ke.sOID] = new Dictionary<int, KeyElement>();
						dOid2Keys[ke.sOID][ke.iKey] = ke;
					}

					//AddSubKeyEntries
					if (ke.alSubVars != null)
					{
						foreach (KeyElement keySub in ke.alSubVars)
						{
							if (keySub.sOID != null && keySub.sOID != "")
							{
								if (!dOid2Keys.ContainsKey(keySub.sOID))
									dOid2Keys[keySub.sOID] = new Dictionary<int, KeyElement>();
								dOid2Keys[keySub.sOID][keySub.iKey] = keySub;
							}
						}
					}

					//FinallyLoopForPrinterDetails
					foreach (PrinterData pd in dAddress2PrinterData.Values)
					{
						p = pd.p;
						// Without key trying every key counts as 2, so the key is added and its
						// sub-keys are not tried. With trying, sub-keys are tried only when the
						// key itself did not return 2, and the first sub-key returning 2 ends that
						// search.
						iBulkCount = bTryKeys ? TryKeyEvent.Invoke(p, ke) : 2;
						if (iBulkCount >= iSendOidsFrequency)
						{
							pd.lKeys.Add(ke);
							if (iBulkCount == 2)
								continue;
						}

						//OIDs in SubArray
						if (ke.alSubVars != null)
						{
							foreach (KeyElement s in ke.alSubVars)
							{
								iBulkCount = TryKeyEvent.Invoke(p, s);
								if (iBulkCount >= iSendOidsFrequency)
								{
									pd.lKeys.Add(s);
									if (iBulkCount == 2)
										break;
								}
							}
						}
					}
				}
			}
			// Shows the lKeys lists, only in debug mode.
			ShowLKeys(dAddress2PrinterData);
		}

		private void ShowLKeys(Dictionary<string, PrinterData> dAddress2PrinterData)
		{
			if (bDebug)
			{
				foreach (PrinterData pd in dAddress2PrinterData.Values)
				{
					wf("<h3>" + pd.p.Address + " " + pd.p.Model + "</h3>");
					foreach( KeyElement ke in pd.lKeys )
						wf("<li> KEY "+ke.iKey + " oid " + ke.sOID);
				}
			}
		}
		/// <summary>
		/// Disposes only the inherited snmp1 component.
		/// </summary>
		public void Dispose()
		{
			if (snmp1 != null)
				((Component)snmp1).Dispose();
		}

		/// <summary>
		/// Runs single-threaded against a caller-supplied key to OID map, with data dictionary
		/// lookups turned off, so only keys in that map are queried.
		/// </summary>
		public IEnumerable<OBTAVELPrinter> SnmpQueryD(IEnumerable<OBTAVELPrinter> aOBTAVELPrinters, SortedDictionary<int, string> dKey2Oid)
		{
			iMaxThreads = 1;
			this.dKey2Oid = dKey2Oid;
			bUseDataDict = false;
			foreach (OBTAVELPrinter p in this.SnmpQuery(aOBTAVELPrinters, OidKeys()))
				yield return p;
		}

		/// <summary>
		/// Query OBTAVEL Printers for a list of OIDs.
		/// </summary>
		/// <param name="aOBTAVELPrinters">OBTAVELPrinter instances to query.</param>
		/// <param name="aKeys">An array of OBTAVEL keys to query.</param>
		/// <returns>OBTAVELPrinters that responded.</returns>
		public IEnumerable<OBTAVELPrinter> SnmpQuery(IEnumerable<OBTAVELPrinter> aOBTAVELPrinters, IEnumerable<int> aKeys)
		{
			if (snmp1 == null)
				this.InitSnmp1();
			Address2OBTAVELPrinter dAddress2ObtavelPrinter = new Address2OBTAVELPrinter();
			foreach (OBTAVELPrinter p in aOBTAVELPrinters)
			{
				if (!string.IsNullOrEmpty(p.Address))
				{
					if (string.IsNullOrEmpty(p.IPaddress))
						wf("<br>Unable to convert DNS to IP address: " + p.Address);
					else
					{
						// Keyed by IPaddress because replies carry the IP. Printers without an
						// address or without a resolved IP are left out.
						dAddress2ObtavelPrinter[p.IPaddress] = p;
						p.dVarValNew = new Dictionary<int, string>();
						if (bDebug)
							wf("<br>SNMP Request: " + p.Model + " @ " + p.Address);
					}
				}
			}
			Oid2Key dOid2Key = new Oid2Key();
			string sOid;
			foreach (int key in aKeys)
			{
				// Keys without an OID are dropped here, so the completeness count below covers
				// only resolvable keys.
				sOid = Key2Oid(key);
				if (!string.IsNullOrEmpty(sOid))
					dOid2Key[sOid] = key;
			}

			Dictionary<OBTAVELPrinter, Queue<string>> dPrinter2QueuedOids = new Dictionary<OBTAVELPrinter, Queue<string>>();
			Queue<string> Oids;
			foreach (OBTAVELPrinter p in dAddress2ObtavelPrinter.Values)
			{
				Oids = new Queue<string>();
				dPrinter2QueuedOids[p] = Oids;

				foreach (string oid in dOid2Key.Keys)
					Oids.Enqueue(oid);
				Snmp1GetRequest(p.Address, p.GetCommunity(), "1.3.6.1.2.1.43.5.1.1.3.1");
			}
			int iWait = 0;
			string value, oidNext;
			int varKey;
			OBTAVELPrinter p2;
			Queue<string> oidsQueued;
			string oidToSend;

			while (iWait < iMaxWaitSeconds)
			{
				if (!this.IsClientConnected())
					break;

				bool bIdle = true;
				while (this.qSnmpResponses.Count > 0)
				{
					SnmpResponse sr = (SnmpResponse)this.qSnmpResponses.Dequeue();
					if (sr.errorStatus == 0 || sr.errorStatus == 1 || sr.errorStatus == 2)	// noError, tooBig, noSuchName
					{
						if (!dAddress2ObtavelPrinter.ContainsKey(sr.address))
							continue;
						OBTAVELPrinter obtavelWP = dAddress2ObtavelPrinter[sr.address];
						foreach (SnmpData obtavelOV in sr.data)
						{
							if (!string.IsNullOrEmpty(obtavelOV.oid) && dOid2Key.ContainsKey(obtavelOV.oid))
							{
								// noSuchName and null-typed values are stored as null, so the key
								// still counts as received.
								value = sr.errorStatus == 2 ? null : obtavelOV.value;
								varKey = dOid2Key[obtavelOV.oid];
								obtavelWP.dVarValNew[varKey] = obtavelOV.type == SnmpmgrObjTypes.otNull ? null : value;
							}
						}
						if (obtavelWP.dVarValNew.Count == dOid2Key.Count)
							yield return obtavelWP;

						Queue<string> qOids = dPrinter2QueuedOids[obtavelWP];
						if (bDebug)
							w("<br>" + obtavelWP.Address + " total oids: " + dOid2Key.Count + " queue: " + qOids.Count + " received: " + obtavelWP.dVarValNew.Count);
						if (qOids.Count > 0)
						{
							oidNext = qOids.Dequeue();
							Snmp1GetRequest(obtavelWP.Address, obtavelWP.GetCommunity(), oidNext);
						}
					}
					bIdle = false;
				}
				iWait += 1;
				if (bDebug)
					wf("<br>#SNMP Wait " + iWait + " ... ");
				Thread.Sleep(1000);
				foreach (KeyValuePair<OBTAVELPrinter, Queue<string>> kvp in dPrinter2QueuedOids)
				{
					p2 = kvp.Key;
					// A printer that has stored nothing yet is probed again; otherwise one more
					// queued OID is sent.
					if (p2.dVarValNew.Count == 0)
						Snmp1GetRequest(p2.Address, p2.GetCommunity(), "1.3.6.1.2.1.43.5.1.1.3.1");
					else
					{
						oidsQueued = kvp.Value;
						if (oidsQueued.Count > 0)
						{
							oidToSend = kvp.Value.Dequeue();
							Snmp1GetRequest(p2.Address, p2.GetCommunity(), oidToSend);
							bIdle = false;
						}
					}
				}
				// When nothing was received or sent in this pass, the pass counts twice toward the
				// wait limit.
				if (bIdle)
					iWait += 1;
			} // while (iWait < iMaxWaitSeconds)

			foreach (OBTAVELPrinter obtavelP in dAddress2ObtavelPrinter.Values)
			{
				// Catches printers that answered some OIDs but not all. A printer with no values
				// is never yielded.
				if (obtavelP.dVarValNew != null && obtavelP.dVarValNew.Count > 0 && obtavelP.dVarValNew.Count < dOid2Key.Count)
					yield return obtavelP;
			}
		} // IEnumerable<OBTAVELPrinter> SnmpQuery( OBTAVELPrinters aOBTAVELPrinters, int[] aKeys )

		/// <summary>
		/// Like SnmpQuery, with these differences: State moves from Busy to Done so each printer is
		/// yielded only once, and iWait resets on every reply. A key whose value comes back null is
		/// re-requested once, tracked through dVarTry. Queued OIDs go out through SendRequests in
		/// batches of iMaxOids. The loop ends early once every printer is done.
		/// </summary>
		public IEnumerable<OBTAVELPrinter> SnmpQueryNew(IEnumerable<OBTAVELPrinter> aOBTAVELPrinters, IEnumerable<int> aKeys)
		{
			if (snmp1 == null)
				this.InitSnmp1();
			Address2OBTAVELPrinter dAddress2ObtavelPrinter = new Address2OBTAVELPrinter();
			foreach (OBTAVELPrinter p in aOBTAVELPrinters)
			{
				if (!string.IsNullOrEmpty(p.Address))
				{
					if (string.IsNullOrEmpty(p.IPaddress))
						wf("<br>Unable to convert DNS to IP address: " + p.Address);
					else
					{
						dAddress2ObtavelPrinter[p.IPaddress] = p;
						p.dVarValNew = new Dictionary<int, string>();
						p.State = OBTAVELPrinter.States.Busy;
						if (bDebug)
							wf("<br>SNMP Request: " + p.Model + " @ " + p.Address);
					}
				}
			}
			Oid2Key dOid2Key = new Oid2Key();
			string sOid;
			foreach (int key in aKeys)
			{
				sOid = Key2Oid(key);
				if (!string.IsNullOrEmpty(sOid))
					dOid2Key[sOid] = key;
			}

			Dictionary<OBTAVELPrinter, Queue<string>> dPrinter2QueuedOids = new Dictionary<OBTAVELPrinter, Queue<string>>();
			Queue<string> Oids;
			foreach (OBTAVELPrinter p in dAddress2ObtavelPrinter.Values)
			{
				Oids = new Queue<string>();
				dPrinter2QueuedOids[p] = Oids;

				foreach (string oid in dOid2Key.Keys)
					Oids.Enqueue(oid);
				Snmp1GetRequest(p.Address, p.GetCommunity(), "1.3.6.1.2.1.43.5.1.1.3.1");
			}
			int iWait = 0;
			int iCountDone = 0;
			string value;
			int varKey;
			OBTAVELPrinter p2;
			Queue<string> oidsQueued;

			while (iWait < iMaxWaitSeconds)
			{
				if (!this.IsClientConnected())
					break;

				bool bIdle = true;
				while (this.qSnmpResponses.Count > 0)
				{
					iWait = 0;
					SnmpResponse sr = (SnmpResponse)this.qSnmpResponses.Dequeue();
					if (sr.errorStatus == 0 || sr.errorStatus == 1 || sr.errorStatus == 2)	// noError, tooBig, noSuchName
					{
						if (!dAddress2ObtavelPrinter.ContainsKey(sr.address))
							continue;
						OBTAVELPrinter obtavelWP = dAddress2ObtavelPrinter[sr.address];
						foreach (SnmpData obtavelOV in sr.data)
						{
							if (!string.IsNullOrEmpty(obtavelOV.oid) && dOid2Key.ContainsKey(obtavelOV.oid))
							{
								// Only a noError reply with a non-null type gives a value; tooBig
								// and noSuchName store null.
								value = sr.errorStatus == 0 //noError
									&& obtavelOV.type != SnmpmgrObjTypes.otNull ? obtavelOV.value : null;
								varKey = dOid2Key[obtavelOV.oid];
								obtavelWP.dVarValNew[varKey] = value;

								if(obtavelWP.State != OBTAVELPrinter.States.Done && sr.data.Count > 0 &&  value == null)
								{
									int? oidRetryCount = obtavelWP.GetVarTry(varKey);
									if(!oidRetryCount.HasValue)
									{
										if (bDebug)
											w("<p>Retry 1 OID: " + obtavelOV.oid + " @ " + sr.address);
										Snmp1GetRequest(obtavelWP.Address, obtavelWP.GetCommunity(), obtavelOV.oid);
										obtavelWP.dVarTry[varKey] = 1;
									}
								}
							}
						}
						// With iCountDone at the printer total, the inner loop stops. The outer
						// loop then ends after its one-second sleep and send pass.
						if (obtavelWP.State == OBTAVELPrinter.States.Busy && obtavelWP.dVarValNew.Count >= dOid2Key.Count)
						{
							obtavelWP.State = OBTAVELPrinter.States.Done;
							iCountDone++;
							yield return obtavelWP;
							w("<p> Done so far: " + iCountDone);
							if (iCountDone < dAddress2ObtavelPrinter.Count)
							{
								bIdle = false;
								continue;
							}
							break;
						}

						Queue<string> qOids = dPrinter2QueuedOids[obtavelWP];
						if (bDebug)
							w("<br>" + obtavelWP.Address + " total oids: " + dOid2Key.Count + " queue: " + qOids.Count + " received: " + obtavelWP.dVarValNew.Count);
						bIdle = this.SendRequests(obtavelWP, qOids);
					}
					bIdle = false;
				}
				iWait += 1;
				if (bDebug)
					wf("<br>#SNMP Wait " + iWait + " ... ");
				Thread.Sleep(1000);
				foreach (KeyValuePair<OBTAVELPrinter, Queue<string>> kvp in dPrinter2QueuedOids)
				{
					p2 = kvp.Key;
					if (p2.dVarValNew.Count == 0)
						Snmp1GetRequest(p2.Address, p2.GetCommunity(), "1.3.6.1.2.1.43.5.1.1.3.1");
					else
					{
						oidsQueued = kvp.Value;
						bIdle = this.SendRequests(p2, oidsQueued);
					}
				}
				if (iCountDone >= dAddress2ObtavelPrinter.Count)
					break;
				if (bIdle)
					iWait += 1;
			} // while (iWait < iMaxWaitSeconds)

			foreach (OBTAVELPrinter obtavelP in dAddress2ObtavelPrinter.Values)
			{
				if (obtavelP.dVarValNew != null && obtavelP.dVarValNew.Count > 0 && obtavelP.dVarValNew.Count < dOid2Key.Count && obtavelP.State == OBTAVELPrinter.States.Busy)
				{
					obtavelP.State = OBTAVELPrinter.States.Done;
					yield return obtavelP;
				}
			}
		} // IEnumerable<OBTAVELPrinter> SnmpQueryNew( OBTAVELPrinters aOBTAVELPrinters, int[] aKeys )
		
		/// <summary>
		/// Returns true only when the queue is empty and nothing was sent. Example: with iMaxOids 3
		/// and 5 OIDs queued, the first call sends 3 and the next call sends 2.
		/// </summary>
		private bool SendRequests(OBTAVELPrinter p, Queue<string> qOids)
		{
			if (qOids.Count == 0)
				return true;

			if (iMaxOids == 1)
			{
				string oidToSend = qOids.Dequeue();
				Snmp1GetRequest(p.Address, p.GetCommunity(), oidToSend);
			}
			else
			{
				List<string> oidsToSend = new List<string>();
				for (int j = 0; j < iMaxOids; j++)
				{
					if (qOids.Count == 0)
						break;
					oidsToSend.Add(qOids.Dequeue());
				}
				if (bDebug)
					wf("<br>#SNMP Requesting " + oidsToSend.Count + " OIDs");
				Snmp1GetRequest(p.Address, p.GetCommunity(), oidsToSend);
			}
			return false;
		}
		/// <summary>
		/// Iterates only while the caller keeps enumerating. The database connection stays open
		/// until the enumeration ends or is disposed.
		/// </summary>
		public IEnumerable<OBTAVELPrinter> SnmpQueryDB(IEnumerable<OBTAVELPrinter> aOBTAVELPrinters, IEnumerable<int> aKeys)
		{
			using (ObtavelDatabase pdb = EditionOption.Current.GetPsvDatabase())
			{
				foreach (OBTAVELPrinter p in this.SnmpQuery(aOBTAVELPrinters, aKeys))
					if (this.VerifyDeviceIsSame(pdb, p))
						yield return p;
			}
		}
		/// <summary>
		/// Checks that the device at this address is still the printer on record by comparing the
		/// collected MAC with the stored one. A missing MAC fails verification without any change.
		/// A different MAC marks the printer inactive.
		/// </summary>
		private bool VerifyDeviceIsSame(ObtavelDatabase pdb, OBTAVELPrinter p)
		{
			wTrace("Verifying", p, "...");
			string MAC = p.VarValNew2(keyMacAddress, keyMacAddress2);
			if (string.IsNullOrEmpty(MAC))
				return false;

			string serialNumber = p.VarValNew2(3425, 3425);
			if (p.MACaddress != MAC)
			{
				this.ChangePrinterToInactive(pdb, p);
				return false;
			}

			// Each of these keys is logged with the value collected now, which may be null.
			int[] updateKeys = { 481, 2640, 3425 };
			foreach (int key in updateKeys)
				VarValLog.SaveVarVal(pdb, new VarValLog(p.P_ID, key, p.VarValNew(key), DateTime.Now));
			if (!string.IsNullOrEmpty(serialNumber) && p.SerialNumber != serialNumber)
				UpdatePrinterSerialNumber(pdb, p, serialNumber);
			return true;
		}
		/// <summary>
		/// The database row and the in-memory object are updated together, and only when the new
		/// serial number is non-empty and different.
		/// </summary>
		private static void UpdatePrinterSerialNumber(ObtavelDatabase pdb, OBTAVELPrinter p, string sSerialNumber)
		{
			if (!string.IsNullOrEmpty(sSerialNumber) && p.SerialNumber != sSerialNumber)
			{
				pdb.DotSql.Update.Tbl("Printer").Set.Fld("SerialNumber").EQ.Val(sSerialNumber).Where.Fld("P_ID").EQ.Val(p.P_ID).Exec();
				p.SerialNumber = sSerialNumber;
			}
		}
		private void ChangePrinterToInactive(ObtavelDatabase pdb, OBTAVELPrinter p)
		{
			wTrace("Verifying", p, "Device has changed, marking inactive...");
			// Status 2 is written both to the object and to its database row.
			p.Status = 2;
			pdb.DotSql.Update.Tbl("Printer").Set.Fld("Status").EQ.Int(p.Status).Where.Fld("P_ID").EQ.Val(p.P_ID).Exec();
		}
		/// <summary>
		/// Yields printers that answer the MAC address, 194 and 2640 keys. The private instance is
		/// disposed when the enumeration ends.
		/// </summary>
		public static IEnumerable<OBTAVELPrinter> FilterRespondingPrinters(IEnumerable<OBTAVELPrinter> aPrinters)
		{
			using (AsyncSNMP asnmp = new AsyncSNMP())
			{
				asnmp.InitSnmp1();
				int[] aKeys = { keyMacAddress, 194, 2640 };
				foreach (OBTAVELPrinter p in asnmp.SnmpQueryNew(aPrinters, aKeys))
					yield return p;
			}
		}
		private void wTrace(string sAction, OBTAVELPrinter p, string sMessage )
		{
			wf("<br>" + sAction + ": " + p.Model + " @ " + p.Address + " : " + sMessage);
		}

		#region Static Utils
		/// <summary>
		/// Results are cached in dKey2Oid. The data dictionary is read only when bUseDataDict is
		/// set; otherwise an unmapped key gives null, and the SnmpQuery methods skip that key.
		/// </summary>
		public string Key2Oid( int iKey )
		{
			if( dKey2Oid == null )
				dKey2Oid = new SortedDictionary<int, string>();

			if( !dKey2Oid.ContainsKey(iKey) )
			{
				if( !bUseDataDict )
					return null;
				dKey2Oid[iKey] = ObtavelConfig.datadict.GetString( iKey, 3 ).Name;
			}
			return dKey2Oid[iKey];
		}

		/// <summary>
		/// Needs dKey2Oid to be set already, by SnmpQueryD or an earlier Key2Oid call. Keys come
		/// back in ascending order because the map is sorted.
		/// </summary>
		public IEnumerable<int> OidKeys()
		{
			List<int> aReturn = new List<int>();
			foreach( int iKey in dKey2Oid.Keys ) aReturn.Add( iKey );
			return aReturn.ToArray();
		}
		#endregion

		#region SNMP Query Process
		public class Oid2Key : Dictionary<string, int>
		{}
		public class Address2OBTAVELPrinter : Dictionary<string, OBTAVELPrinter>
		{}
		#endregion

		public delegate void ProcessPrinterDelegate( object obj );
		public delegate bool PreProcessPrinterDelegate( OBTAVELPrinter p );

		/// <summary>
		/// The lazy SnmpQueryDB chain feeds ThreadProcessPrinters, so each verified printer is
		/// processed as soon as it is yielded.
		/// </summary>
		public void ProcessPrinters( IEnumerable<OBTAVELPrinter> aOBTAVELPrinters, IEnumerable<int> aKeys, PreProcessPrinterDelegate xPreProcess, ProcessPrinterDelegate xProcess, ProcessPrinterDelegate xPostProcess )
		{
			ThreadProcessPrinters( SnmpProcessPrinters( aOBTAVELPrinters, aKeys ), xPreProcess, xProcess, xPostProcess );
		}

		//Collect update, device data check
		private IEnumerable<OBTAVELPrinter> SnmpProcessPrinters( IEnumerable<OBTAVELPrinter> aOBTAVELPrinters, IEnumerable<int> aKeys )
		{
			// With no keys given, every key currently cached in dKey2Oid is queried.
			if( aKeys == null )
				aKeys = this.OidKeys();
			foreach( OBTAVELPrinter p in SnmpQueryDB( aOBTAVELPrinters, aKeys ) )
				yield return p;
		}

		int iWaitingTraceInterval = 10;
		/// <summary>
		/// Runs optional pre-processing, then processing for each printer, then post-processing for
		/// those that passed. Every stage waits for all threads before the next one starts. A
		/// client disconnect stops enumeration and aborts pending threads.
		/// </summary>
		public void ThreadProcessPrinters( IEnumerable<OBTAVELPrinter> aOBTAVELPrinters, PreProcessPrinterDelegate xPreProcess, ProcessPrinterDelegate xProcess, ProcessPrinterDelegate xPostProcess )
		{
			DateTime dtStart = DateTime.Now;
			List<OBTAVELPrinter> lOBTAVELPrintersProcessed = new List<OBTAVELPrinter>();

			foreach( OBTAVELPrinter p in aOBTAVELPrinters )
			{
				if( !IsClientConnected() )
				{
					AbortThreads();	//Kill all pending threads
					return;
				}
				if( bDebug ) wTrace( "Pre Processing", p, "..." );
				if( xPreProcess == null || xPreProcess( p ) )
				{
					if( bDebug ) wTrace( "Processing", p, "..." );
					lOBTAVELPrintersProcessed.Add( p );
					StartProcessPrinterThread( xProcess, p );
				}
				flush();
			}

			if( iMaxThreads > 1 ) WhatForThreads( 0 );

			if( xPostProcess != null )
				foreach( OBTAVELPrinter p in lOBTAVELPrintersProcessed )
					StartProcessPrinterThread( xPostProcess, p );

			if( iMaxThreads > 1 ) WhatForThreads( 0 );

			w( "<p>" + SN(DDK.Total) + ": " + DateTime.Now.Subtract( dtStart ) );
		}

		#region MultiThreaded Support
		/// <summary>
		/// Threads started by StartProcessPrinterThread. WhatForThreads prunes it once each thread
		/// has finished.
		/// </summary>
		List<OBTAVELPrinterThread> aThreads;
	
		class OBTAVELPrinterThread
		{
			public OBTAVELPrinter p;
			public Thread t;
			public DateTime dtStart;
			public OBTAVELPrinterThread( OBTAVELPrinter p, Thread t )
			{
				this.p = p;
				this.t = t;
				this.dtStart = DateTime.Now;
			}
		}

		/// <summary>
		/// Blocks in WhatForThreads until at most iMaxThreads tracked threads remain, then starts
		/// the delegate on a new thread with the printer as its argument.
		/// </summary>
		private void StartProcessPrinterThread( ProcessPrinterDelegate xProcess, OBTAVELPrinter p )
		{
			if( iMaxThreads == 1 )
			{
				xProcess( p );
				return;
			}
			WhatForThreads( iMaxThreads ); //Wait for threads to end then start a new thread
			if( aThreads == null ) aThreads = new List<OBTAVELPrinterThread>();
			Thread t = new Thread( new ParameterizedThreadStart( xProcess ) );
			aThreads.Add( new OBTAVELPrinterThread( p, t ) );
			t.Start( p );
		}

		/// <summary>
		/// Polls once per second, removes finished threads, and returns once no more than iMax
		/// remain or the client disconnects. A running thread is traced when its elapsed seconds
		/// are a multiple of iWaitingTraceInterval, for example at 10, 20 and 30 seconds.
		/// </summary>
		private void WhatForThreads( int iMax )
		{
			if( aThreads == null ) return;
			while( aThreads.Count > iMax )
			{
				Thread.Sleep( 1000 );
				if( !IsClientConnected() ) return;
				for( int iThread = aThreads.Count-1; iThread >= 0; iThread-- )
				{
					OBTAVELPrinterThread pst = aThreads[iThread];
					if( !pst.t.IsAlive )
					{
						aThreads.Remove( pst );
						continue;
					}
					int iSecondsElapsed = (int)DateTime.Now.Subtract( pst.dtStart ).TotalSeconds;
					if( iWaitingTraceInterval <= 1 || iSecondsElapsed % iWaitingTraceInterval == 0 ) //Simple modulo frequency of output
						wTrace( "Waiting", pst.p, ""+iSecondsElapsed+" sec.");
				}
			}
		}

		private void AbortThreads()
		{
			if( aThreads == null )
				return;
			foreach( OBTAVELPrinterThread pst in aThreads )
				pst.t.Abort();
		}
		#endregion
	}
}
