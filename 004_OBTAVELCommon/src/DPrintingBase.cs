/*
 * Holds the shared state of one file transfer to one printer. Subclasses implement PrintFile,
 * which runs on a worker thread and updates state, lBytesSent, sErrDesc and sPjlResponse, while
 * the controller polls those public fields from its own loop. The constructor reads the file size
 * up front, so a missing file throws before any thread starts.
 */
using System.IO;
using PSVCore;


namespace OBTAVEL.Common
{
    public abstract class DPrintingBase
    {
        public States state;
        public int iCountSending;
        public string sIPAddress;
        public string sAddress;
        public string sFilename;
        public int iLogID;
        public long lBytesSent;
        public long lTotalBytes;
        public string sPjlResponse;
        public bool bRestartAfterFwPassed;
        public PsvCoreBase.wDelegate wEvent;

        abstract public void PrintFile();

        public DPrintingBase(int iCountSending, string sIPAddress, string sAddress,
                             string sFilename, int iLogID)
        {
            this.iCountSending = iCountSending;
            this.sIPAddress = sIPAddress;
            this.sAddress = sAddress;
            this.sFilename = sFilename;
            this.iLogID = iLogID;
            FileInfo fi = new FileInfo(sFilename);
            lTotalBytes = fi.Length;
        }

        public bool IsFinished()
        {
            // Done and Error both count as finished; only Sending keeps the transfer active.
            return (state != States.Sending);
        }

        public string sErrDesc = string.Empty;
    }

    /// <summary>
    /// State of one transfer; Sending is the default, so a new transfer is not finished.
    /// </summary>
    public enum States
    {
        Sending,
        Done,
        Error
    }
}
