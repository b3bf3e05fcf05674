/*
 * Gets page counts for a list of printers, keyed by printer ID. GetPageCounts first submits a
 * page-count job through PrintManager and logs the first result's code, then reads MAC, state and
 * page-count OIDs over SNMP for each printer. A count is kept only when the reported MAC equals
 * the stored one. A non-numeric count becomes 0, and devices with a mismatched MAC are only
 * logged.
 */
using System.Collections.Generic;
using PSVCore;
using System;

namespace OBTAVEL.Common.Network
{
    class DPrinting_PageCount : PSVCore.PsvCoreBase
    {
        protected const string oidPageCount = "1.3.6.1.4.1.2001.1.1.1.1.100.1.1.1.3.1";

        public Dictionary<int, int> GetPageCounts(List<PSVPrinter> lstPrinters)
        {
            Dictionary<int, int> retVal = new Dictionary<int, int>();

            // An empty list returns at once, with no job submitted and no SNMP query made.
            if (lstPrinters.Count == 0)
                return retVal;

            List<string> oids = new List<string>() {
                ASNMP.oidMacAddress,
                ASNMP.oidMacAddress2,
                ASNMP.oidPrinterState,
                oidPageCount
            };




            // Only the first result's code is logged, however many printers were submitted. Codes
            // not listed below log nothing.
            switch (PrintManager.Get().SubmitPrintJobs(PrintManager.PrintJob.PageCount,lstPrinters)[0].eResult)
            {
                case PrintManager.PrintResult.ResultCode.Error:
                    w("Engine Pagecount switch error");
                    break;
                case PrintManager.PrintResult.ResultCode.CopyQueryOk:
                    w("Engine Pagecount switch copy query ok");
                    break;
                case PrintManager.PrintResult.ResultCode.NoDefaultCopyQueryButPrintOk:
                    w("Engine Pagecount switch no default");
                    break;
                case PrintManager.PrintResult.ResultCode.NoResponse:
                    w("Engine Pagecount switch no response");
                    break;
                case PrintManager.PrintResult.ResultCode.Ok:
                    w("Engine Pagecount switch ok");
                    break;
                case PrintManager.PrintResult.ResultCode.TimedOut:
                    w("Engine Pagecount switch time out");
                    break;
            }

            string strMac, strPageCount, strPrinterState;
            List<ASNMP.PrinterResponse> responses = new List<ASNMP.PrinterResponse>(ASNMP.CollectSnmpData(lstPrinters, oids));
            foreach (ASNMP.PrinterResponse r in responses)
            {
                strMac = string.Empty;
                strPrinterState = string.Empty;
                strPageCount = string.Empty;
                foreach (KeyValuePair<string, string> kv in r.dOid2Value)
                {
                    // The MAC may come from either OID. An empty value is skipped, and if both
                    // OIDs carry text, the one met later in the loop wins.
                    if (kv.Key == ASNMP.oidMacAddress || kv.Key == ASNMP.oidMacAddress2)
                    {
                        if (!string.IsNullOrEmpty(kv.Value))
                        {
                            strMac = kv.Value.Trim();
                            continue;
                        }
                    }

                    if (kv.Key == ASNMP.oidPrinterState)
                    {
                        strPrinterState = kv.Value.Trim();
                        if (strPrinterState == string.Empty)
                            strPrinterState = "online";
                    }
                    else if (kv.Key == oidPageCount)
                    {
                        strPageCount = kv.Value.ToString();
                    }

                }
                // This is an exact string compare, so a MAC written in another format, or no MAC
                // at all, counts as a different device.
                if (strMac == r.p.MACaddress) {
                    int iPageCount;
                    // For example, "12345" gives 12345, while an empty or text value gives 0.
                    if (!Int32.TryParse(strPageCount, out iPageCount))
                        iPageCount = 0;

                    // The indexer overwrites, so a repeated printer ID keeps the last response.
                    retVal[r.p.P_ID] = iPageCount;
                } else {
                    w("Device with different Mac address found at address " + r.p.Address + "(" + r.p.IPaddress + ")<br />");
                    w("Old MacAddress: " + r.p.MACaddress + " New MacAddress:" + strMac + "<br />");
                    w("Print job was not sent to this device <br/>");
                }
            }
            return retVal;
        }
    }
}
