/*
 * Narrows a list of printer IDs to those that answer an SNMP query with their stored MAC address
 * and whose control-panel message passes the include and exclude lists. Requests go out to every
 * candidate first, then responses are collected for about four seconds, and passing printers are
 * yielded as their responses are read. When the print log is enabled and duplicate checking is on,
 * printers that already have a status-1 log entry for the file are dropped before any request is
 * sent.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using PSVCore;
using OBTAVEL.Common.Network;

using System.Collections;
using System.Web;
using System.Web.Services;
using System.Web.Services.Protocols;
using nsoftware.IPWorks;
using System.Data.SqlClient;

namespace OBTAVEL.Common
{
    public class DPrinting_Filter : PSVCore.PsvCoreBase
    {
        /// <summary>
        /// Returns the passing IDs as a comma-separated string, e.g. "3,7", or an empty string if
        /// none pass.
        /// </summary>
        public static string FilterPrinters(string[] strIncludeStatuses, string[] strExcludeStatuses,
                                            string filenames, wDelegate w, PSVData d, bool bCheckNoDuplicates, string P_IDs)
        {
            string strRetvalValues = string.Empty;
            bool first = true;
            int iFileID = 0;

            if (PsvConfig.DPrintLogEnabled)
            {
                if (bCheckNoDuplicates)
                {
                    // Duplicate checking needs filenames to be a single numeric file ID; otherwise
                    // iFileID stays 0, which turns the check off.
                    if (!Int32.TryParse(filenames, out iFileID)) { iFileID = 0; }
                }
            }

            DPrinting_Filter obj = new DPrinting_Filter();
            // Filter is an iterator, so nothing is sent until the foreach below starts enumerating
            // it.
            obj.wEvent += new wDelegate(w.Invoke);
            foreach (PSVPrinter p in obj.Filter(d, P_IDs, strIncludeStatuses, strExcludeStatuses, iFileID, bCheckNoDuplicates))
            {
                if (first == false) { strRetvalValues += ","; }
                else { first = false; }
                strRetvalValues += p.P_ID;
            }
            return strRetvalValues;
        }
        public IEnumerable<PSVPrinter> Filter(PSVData d, string sP_IDs, string[] arrInclude, string[] arrExclude, int iFileID, bool bCheckNoDuplicates)
        {
            ASNMP objSnmp = new ASNMP();
            Dictionary<string, PSVPrinter> dAddresses = new Dictionary<string, PSVPrinter>();
            // A null or empty ID list becomes the single ID "0".
            string[] aP_IDs = !string.IsNullOrEmpty(sP_IDs) ? sP_IDs.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                                                           : new string[] { "0" };
            List<string> lstOids = new List<string>()
            { 
                   "1.3.6.1.2.1.2.2.1.6.1",                 // MAC Address for HP/Kyo/Lexmark 
                   "1.3.6.1.4.1.2001.1.1.1.1.2.20.0",       // Error Msg for Konica/Lanier 
            };
            using (PsvDatabase pdb = EditionOption.Current.GetPsvDatabase())
            {
                // for each printer address, send out snmp request
                foreach (string strP_ID in aP_IDs)
                {
                    int iP_ID;
                    if (int.TryParse(strP_ID, out iP_ID))
                    {
                        PSVPrinter p = d.GetPrinter(iP_ID);
                        string strPrinterIPAddress = (p.Protocol == "DNS")
                                                   ? Engine.DNS2IPaddress(p.Address)
                                                   : p.Address;
                        if (!string.IsNullOrEmpty(strPrinterIPAddress))
                        {
                            // Short-circuits, so the database is queried only when logging and
                            // duplicate checking are both on.
                            if (!PsvConfig.DPrintLogEnabled || bCheckNoDuplicates == false ||
                                FilterPrinterForDuplicateSending(pdb, iFileID, iP_ID))
                            {
                                // Responses are matched by resolved IP; if two printers resolve to
                                // the same IP, only the later one is kept.
                                dAddresses[strPrinterIPAddress] = p;
                                objSnmp.Snmp1GetRequest(strPrinterIPAddress, p.GetCommunity(), lstOids);
                            }
                        }
                    }
                }
            }// using (PsvDatabase pdb = EditionOption.Current.GetPsvDatabase())

            // waiting for snmp response for 4 seconds            
            int iReceivedCount = 0;
            int i = 0;
            // Runs at most four passes with a one-second sleep after each incomplete pass.
            while (i < 4)
            {
                while (objSnmp.qSnmpResponses.Count > 0)
                {
                    SnmpResponse response = (SnmpResponse)objSnmp.qSnmpResponses.Dequeue();
                    // Responses with an SNMP error or from an address that was not queried are
                    // ignored and do not count toward the total.
                    if (response.errorStatus == (int)SnmpErrorStatus.NONE && dAddresses.ContainsKey(response.address))
                    {
                        iReceivedCount++;
                        string strMac = string.Empty;
                        string strErrorMsg = string.Empty;
                        foreach (SnmpData data in response.data)
                        {
                            // The value of this OID or of its sibling ending in .2 is taken as the
                            // MAC, and a later non-empty value overwrites an earlier one.
                            if ((data.oid == lstOids[0]) || (data.oid == "1.3.6.1.2.1.2.2.1.6.2"))
                            {
                                if (!string.IsNullOrEmpty(data.value))
                                {
                                    strMac = data.value.Trim();
                                }
                            }
                            else if (data.oid == lstOids[1])    // Control Panel message
                            {
                                // A non-null but blank message becomes "online", so include and
                                // exclude lists can match an idle device by that word.
                                if (data.type != SnmpmgrObjTypes.otNull)
                                {
                                    strErrorMsg = data.value.Trim();
                                    if (strErrorMsg == string.Empty)
                                    {
                                        strErrorMsg = "online";
                                    }
                                }
                            }
                        }
                        PSVPrinter p = dAddresses[response.address];
                        // This is an exact string comparison; a MAC that differs in format or case
                        // from the stored value counts as a mismatch and the printer is skipped.
                        if (strMac == p.MACaddress)
                        {
                            if (FilterByControlPanel(strErrorMsg, arrInclude, arrExclude))
                            {
                                yield return p;
                            }
                            else
                            {
                                w("Printer at address: " + p.Address + " filtered for its control panel message: " + strErrorMsg);
                                TraceUtil.LogMessage("PRINTER FILTERED FOR CONTROL PANEL MSG " + p.Address);
                            }
                        }
                        else
                        {
                            // Device MacAddress mismatch
                            w("Device with different Mac address found at address " + p.Address + " (" + response.address + ") <br />");
                            w("Old MacAddress: " + p.MACaddress + " New MacAddress:" + strMac + "<br />");
                            w("Print job was not sent to this device <br/>");
                        }
                    }
                }
                // Printers that do not answer within the passes are not yielded.
                if (iReceivedCount >= dAddresses.Count)         // received responses from all the devices
                {
                    break;
                }
                Thread.Sleep(1000);
                i++;
            }
            yield break;
        }
        public static bool FilterPrinterForDuplicateSending(PsvDatabase pdb, int iFileID, int iP_ID)
        {
            // Returns false only for a positive file ID that already has a log row with status 1
            // for this printer; a file ID of 0 always passes.
            if ((iFileID > 0) &&
                (pdb.DotSql.Select.Fld("STATUS").From.Tbl("DPrintLog").
                     Where.Fld("P_ID").EQ.Val(iP_ID).And.Fld("FileID").EQ.Val(iFileID).And.Fld("STATUS").EQ.Val(1).Read()))
            {
                return false;
            }
            return true;
        }
        public static bool FilterByControlPanel(string strControlPanel, string[] strIncludeStatuses, string[] strExcludeStatuses)
        {
            if ((strIncludeStatuses != null) && (strIncludeStatuses.Length > 0))
            {
                // A null or empty list skips its check, so with both lists empty every message
                // passes; when both lists are given, the exclude check runs after the include
                // check.
                if (!strControlPanel.ContainsInv(strIncludeStatuses)) return false;
            }
            if ((strExcludeStatuses != null) && (strExcludeStatuses.Length > 0))
            {
                if (strControlPanel.ContainsInv(strExcludeStatuses)) return false;
            }
            return true;
        }
    }
}
