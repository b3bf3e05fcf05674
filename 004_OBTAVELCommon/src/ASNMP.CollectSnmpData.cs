using System;
using System.Collections.Generic;
using System.Linq;
using PSVCore;
using System.Collections;

namespace OBTAVEL.Common
{
    public partial class ASNMP
    {
        public const string oidMacAddress = Oid.MACAddress;
        public const string oidMacAddress2 = Oid.MACAddress2;

        /// <summary> The OID of the printer state key (Key.PrinterState) in the data dictionary. </summary>
        public static string oidPrinterState
        {
            get { return PsvConfig.datadict.GetKey(Key.PrinterState).sOID; }
        }


        // fast multiple query including batching and retries
        public static IEnumerable<PrinterResponse> CollectSnmpData(List<PSVPrinter> lstPrinters, List<string> lstOIDs)
        {
            // Defaults to 10 rounds of one second each, and printers that only answered in part
            // are dropped.
            return CollectSnmpData(lstPrinters, lstOIDs, 10, false);
        }

        /// <summary>
        /// Sends one combined Get per printer, then checks once per second up to iRetryCount times.
        /// Each printer is yielded once, as soon as all its oids have arrived. Printers with an
        /// empty address are skipped. When two printers share an address, the later one replaces
        /// the earlier one. The results are produced lazily: the SNMP session lives only while the
        /// caller enumerates, and stopping early disposes it.
        /// </summary>
        public static IEnumerable<PrinterResponse> CollectSnmpData(List<PSVPrinter> lstPrinters, List<string> lstOIDs, int iRetryCount, bool returnIncomplete)
        {
            using (ASNMP am = new ASNMP())
            {
                // generic multiple printer retrieval function

                // While do not have full response for each printer:
                // Send all the requests, record to local result dictionary
                // For n times, 1 second sleep, count responses == local printers dictionary count, or until n times complete
                // Check responses received so far against missing printers or oids
                // Re-send missing requests

                // each printer, each oid.
                Dictionary<string, PrinterDetails> dIpAddress2PSVPrinter = new Dictionary<string, PrinterDetails>();
                
                // send
                foreach (PSVPrinter p in lstPrinters)
                {
                    string sAddress = p.IPaddress;
                    if (string.IsNullOrEmpty(sAddress))
                        continue;
                    TraceUtil.InstanceLogTrace("Sending combined SNMP Request to : " + sAddress);
                    // Keyed by address, because replies carry only their source address.
                    dIpAddress2PSVPrinter[sAddress] = new PrinterDetails() { bResponded = false, p = p };
                    am.Snmp1GetRequest(sAddress, p.GetCommunity(), lstOIDs);
                }
                // the receiver callback/event handler stores responses into a queue but we need to parse to extract which OIDs we got back
                // local printer details with a dictionary for response fields

                
                // retry loop: wait
                int iSnmpResponseCount = 0;
                int i = 0;
                while (i < iRetryCount)
                {
                    System.Threading.Thread.Sleep(1000);

                    // check responses
                    while (am.qSnmpResponses.Count > 0)
                    {
                        SnmpResponse sr = (SnmpResponse)am.qSnmpResponses.Dequeue();
                        TraceUtil.InstanceLogTrace("SNMP response from " + sr.address + " status: " + sr.errorStatus);
                        if (sr.errorStatus == 0)
                        {
                            // Replies from addresses that were never asked for are ignored.
                            if (dIpAddress2PSVPrinter.ContainsKey(sr.address))
                            {
                                PrinterDetails pd = dIpAddress2PSVPrinter[sr.address];
                                pd.bResponded = true;
                                if (pd.pr == null)
                                    pd.pr = new PrinterResponse(pd.p);
                                foreach (SnmpData sd in sr.data)
                                {
                                    // Values from later replies overwrite earlier ones, so retried
                                    // oids fill in gaps a little at a time.
                                    pd.pr.dOid2Value[sd.oid] = (sd.value == null ? null : sd.value.Trim());
                                    TraceUtil.InstanceLogTrace("OK OID: " + sd.oid + " value: " + sd.value);
                                }
                                    
                                // do we have the full set?
                                bool bDone = true;
                                foreach (string sOid in lstOIDs)
                                {
                                    if (!pd.pr.dOid2Value.ContainsKey(sOid))
                                    {
                                        bDone = false;
                                        break;
                                    }
                                }
                                // bCompleted stops a late duplicate reply from being counted or
                                // yielded a second time.
                                if (bDone && !pd.bCompleted)
                                {
                                    // count and set to "completed", stop retrying.
                                    iSnmpResponseCount++;
                                    pd.bCompleted = true;
                                    yield return pd.pr;
                                }
                            }
                        }
                        else
                        {
                            foreach (SnmpData sd in sr.data)
                            {
                                TraceUtil.InstanceLogTrace("Failed OID: " + sd.oid + " value: " + sd.value + " type: " + sd.type);
                            }
                        }
                    }
                    // exit condition
                    if (iSnmpResponseCount >= dIpAddress2PSVPrinter.Count)
                        break;      //<-- give up if got enough responses

                    // otherwise re-try request again for whichever printer/oids didn't respond successfully 
                    foreach (string sOid in lstOIDs)
                    {
                        foreach (PrinterDetails pd in dIpAddress2PSVPrinter.Values)
                        {
                            // pr is set whenever bResponded is true, so this check never
                            // dereferences a null pr. Completed printers have all their oids, so
                            // they are never asked again.
                            if (!pd.bResponded || !pd.pr.dOid2Value.ContainsKey(sOid))
                            {
                                TraceUtil.InstanceLogTrace("Retry request " + pd.p.Address + " OID: " + sOid);
                                am.Snmp1GetRequest(pd.p.IPaddress, pd.p.GetCommunity(), sOid);
                            }
                        }
                    }

                    // next loop
                    i++;
                }

                // Any remaining printers that responded but are incomplete:
                // return incomplete and caller can do something useful
                if (returnIncomplete)
                foreach (PrinterDetails pd in dIpAddress2PSVPrinter.Values)
                {
                    // Printers that never responded are never returned.
                    if (pd.bResponded && !pd.bCompleted)
                        yield return pd.pr;
                }       
            }  //using snmp
        }

        
        #region Nested class



        // details of a request going out,
        private class PrinterDetails
        {
            public PSVPrinter p;
            public bool bResponded;
            public bool bCompleted;      // got all responses, can stop sending for this printer
            public PrinterResponse pr;
        }

        #endregion


    }



}
