/*
 * Prints one file by starting the system lpr.exe with the printer's address, the queue name and
 * the file path. Success or failure is recorded in the inherited state and error fields. Progress
 * is not tracked during the transfer.
 */
using System;
using System.Net.Sockets;
using PSVCore;
using System.Diagnostics;

namespace OBTAVEL.Common
{
    public class DPrinting_LPR : DPrintingBase
    {
        public string sQueue;
        
        public DPrinting_LPR(int iCountSending, string sIPAddress, string sAddress, 
                             string sFilename, string sQueue, int iLogID)
            : base(iCountSending, sIPAddress, sAddress, sFilename, iLogID)
        {
            this.sQueue = sQueue;
        }

        /// <summary>
        /// Runs on the controller's background thread. Every failure is turned into Error state
        /// with a message that includes the lpr arguments.
        /// </summary>
        public override void PrintFile()
        {
            string sArgs = "";
            try
            {
                this.lBytesSent = 0;
                if (string.IsNullOrEmpty(sQueue))
                {
                    // An empty queue name falls back to "print".
                    sQueue = "print";
                }
                Process proc = new Process();
                string sProcExe = "lpr.exe";
                // Double quotes are removed from the host and queue before each is wrapped in
                // quotes.
                sArgs = " -S \"" + (sIPAddress ?? string.Empty).Replace("\"", "") + "\" -P \"" + sQueue.Replace("\"", "") + "\" -o l " + "\"" + sFilename + "\"";
                proc.StartInfo.FileName = sProcExe;
                proc.StartInfo.UseShellExecute = false;
                proc.StartInfo.CreateNoWindow = true;
                proc.StartInfo.RedirectStandardOutput = true;
                proc.StartInfo.Arguments = sArgs;
                if (!proc.Start()) { throw new ApplicationException("Error: could not start lpr.exe"); }
                // Stdout is read to the end before waiting, so a full output pipe cannot block the
                // exit. A non-zero exit code from lpr is reported as an error.
                proc.StandardOutput.ReadToEnd();
                proc.WaitForExit();
                if (proc.ExitCode != 0) { throw new ApplicationException("Error: lpr.exe exited with code " + proc.ExitCode); }
                // lpr gives no byte progress, so the sent count jumps from 0 to the total on
                // success.
                lBytesSent = lTotalBytes;
                state = States.Done;
            }
            catch (System.Exception ex)
            {
                sErrDesc = "Error: " + ex.Message + " (LPR " + sArgs + ")";
                state = States.Error;
            }
        }
    }
}
