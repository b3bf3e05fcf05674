/*
 * Uploads one file to a printer's FTP server with the IPWorks Ftp component, on the worker thread
 * started by the controller. It logs on, uploads the file under its bare name and logs off. No
 * progress is tracked during the upload, so bytes sent jump straight to the file size on success.
 */
using System;
using PSVCore;
using nsoftware.IPWorks;
using Microsoft.VisualBasic;


namespace OBTAVEL.Common
{
    public class DPrinting_FTP : DPrintingBase
    {
        private int iTimeout;
        private string username;
        private string password;
        private Ftp ipwFtp;

        public DPrinting_FTP(int iCountSending, string sIPAddress, string sAddress, 
                             string sFilename, int iTimeout, string sUsername, string sPassword, int iLogID)
            : base(iCountSending, sIPAddress, sAddress, sFilename, iLogID)
        {
            this.iTimeout = iTimeout;
            this.username = sUsername;
            this.password = sPassword;
        }

        public override void PrintFile()
        {
            try
            {
                string sRemoteFile = null;
                int iPathIndex = 0;

                if (ipwFtp == null)
                {
                    ipwFtp = new Ftp();
                }
                // InStrRev is 1-based and returns 0 when there is no backslash. For example,
                // C:\jobs\my file.prn gives 8, Mid from 9 yields "my file.prn", and the file is
                // sent as "my_file.prn".
                iPathIndex = Strings.InStrRev(sFilename, "\\");
                sRemoteFile = Strings.Mid(sFilename, iPathIndex + 1).Replace(" ", "_");

                ipwFtp.RemotePath = "";
                ipwFtp.RemoteFile = "";
                ipwFtp.RemoteHost = sIPAddress;
                ipwFtp.User = username;
                ipwFtp.Password = password;
                ipwFtp.Logon();
                ipwFtp.LocalFile = sFilename;
                ipwFtp.RemoteFile = sRemoteFile;
                ipwFtp.Timeout = iTimeout;
                ipwFtp.Upload();
                ipwFtp.Logoff();
                state = States.Done;
                this.lBytesSent = this.lTotalBytes;
            }
            catch (System.Exception ex)
            {
                sErrDesc = ex.Message;
                // The component is dropped on error, so a later call on this object creates a
                // fresh one.
                ipwFtp = null;
                state = States.Error;
            }
        }
    }
}
