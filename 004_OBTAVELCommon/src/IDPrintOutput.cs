namespace OBTAVEL.Common
{
    /// <summary>
    /// Where the direct-printing controller reports progress: a web page (DPrinting_UI) or a
    /// scheduled job's log (DPrinting_Scheduled).
    /// </summary>
    public interface IDPrintOutput
    {
        void w(string s);
        void ShowProgress(int iCountSending, long iBytesSent, long iTotalBytes);
        void DisplayTableHeader();
        void AddRow(int iCountSending, string Address, string filename);
        void InsertProgressScript();
        void DisplayResult(int iCountSending, string strFileName, string strIPAddress, string strAddress, string strResult);
        bool IsClientConnected();
    }
}
