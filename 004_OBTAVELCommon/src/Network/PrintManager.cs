using System;
using System.Collections.Generic;
using System.Net.Sockets;
using PSVCore;
using PSVCore.Network;

namespace OBTAVEL.Common.Network
{
    /// <summary>
    /// Sends a PJL job to each printer's raw port (9100) and tells per printer how it went:
    /// Ok when the printer answered, TimedOut when it took the job but gave no answer in time,
    /// NoResponse when it could not be reached, Error on any other fault.
    /// </summary>
    public class PrintManager
    {
        public enum PrintJob { PageCount }

        public class PrintResult
        {
            public enum ResultCode { Ok, Error, NoResponse, TimedOut, CopyQueryOk, NoDefaultCopyQueryButPrintOk }
            public ResultCode eResult;
        }

        const string pjlPageCount = "@PJL INFO PAGECOUNT";

        static PrintManager instance = new PrintManager();

        public static PrintManager Get()
        {
            return instance;
        }

        /// <summary>
        /// One result per printer, in the order of the list.
        /// </summary>
        public List<PrintResult> SubmitPrintJobs(PrintJob job, List<PSVPrinter> lstPrinters)
        {
            List<PrintResult> results = new List<PrintResult>();
            foreach (PSVPrinter p in lstPrinters)
            {
                PrintResult r = new PrintResult();
                try
                {
                    string sResponse = TCP9100.PJLWriteRead(p.IPaddress, pjlPageCount);
                    r.eResult = sResponse.IndexOf("PAGECOUNT", StringComparison.OrdinalIgnoreCase) >= 0
                              ? PrintResult.ResultCode.Ok
                              : PrintResult.ResultCode.TimedOut;
                }
                catch (SocketException)
                {
                    r.eResult = PrintResult.ResultCode.NoResponse;
                }
                catch (Exception ex)
                {
                    TraceUtil.LogError(ex);
                    r.eResult = PrintResult.ResultCode.Error;
                }
                results.Add(r);
            }
            return results;
        }
    }
}
