// Working replacement of the IPWorks FTP component (nsoftware.IPWorks.Ftp), written from its
// callers: log on, upload and download of one file through System.Net.FtpWebRequest.
using System;
using System.ComponentModel;
using System.IO;
using System.Net;

namespace nsoftware.IPWorks
{
    public enum FtpFirewallTypes { fwNone = 0 }

    public enum FtpTransferModes { tmDefault = 0, tmBinary = 2 }

    public class Ftp : Component
    {
        public Ftp() { }

        public Ftp(IContainer container) : this()
        {
            container.Add(this);
        }

        public string About { get; set; }
        public int FirewallPort { get; set; }
        public FtpFirewallTypes FirewallType { get; set; }
        public FtpTransferModes TransferMode { get; set; }
        public string RemoteHost { get; set; }
        public string User { get; set; }
        public string Password { get; set; }
        public string RemotePath { get; set; }
        public string RemoteFile { get; set; }
        public string LocalFile { get; set; }
        /// <summary>Seconds; 0 waits without limit.</summary>
        public int Timeout { get; set; } = 60;

        FtpWebRequest Request(string file, string method)
        {
            if (string.IsNullOrEmpty(RemoteHost)) throw new IPWorksException(ErrCodes.BadHost, "RemoteHost is not set");
            string path = (RemotePath ?? "").Trim('/');
            string uri = "ftp://" + RemoteHost + "/" + (path.Length > 0 ? path + "/" : "") + (file ?? "").TrimStart('/');
            FtpWebRequest req = (FtpWebRequest)WebRequest.Create(uri);
            req.Method = method;
            req.Credentials = new NetworkCredential(User ?? "anonymous", Password ?? "");
            // both transfer modes the callers use send the file's bytes as they are
            req.UseBinary = true;
            req.Timeout = Timeout > 0 ? Timeout * 1000 : System.Threading.Timeout.Infinite;
            req.ReadWriteTimeout = req.Timeout;
            req.ConnectionGroupName = "ftp" + GetHashCode();
            return req;
        }

        /// <summary>Connects and logs on: the server's answer to PWD tells that the user is in.</summary>
        public void Logon()
        {
            try
            {
                using (FtpWebResponse resp = (FtpWebResponse)Request("", WebRequestMethods.Ftp.PrintWorkingDirectory).GetResponse()) { }
            }
            catch (WebException e) { throw Failed(e); }
        }

        /// <summary>Closes the connections that this component left open.</summary>
        public void Logoff()
        {
            try
            {
                ServicePoint sp = ServicePointManager.FindServicePoint(new Uri("ftp://" + RemoteHost + "/"));
                sp.CloseConnectionGroup("ftp" + GetHashCode());
            }
            catch (Exception) { }
        }

        /// <summary>Sends LocalFile to RemoteFile in RemotePath.</summary>
        public void Upload()
        {
            try
            {
                FtpWebRequest req = Request(RemoteFile, WebRequestMethods.Ftp.UploadFile);
                using (FileStream src = File.OpenRead(LocalFile))
                {
                    req.ContentLength = src.Length;
                    using (Stream dst = req.GetRequestStream()) src.CopyTo(dst);
                }
                using (req.GetResponse()) { }
            }
            catch (WebException e) { throw Failed(e); }
        }

        /// <summary>Fetches RemoteFile in RemotePath into LocalFile.</summary>
        public void Download()
        {
            try
            {
                // An empty or null LocalFile makes File.Create throw an ArgumentException, which
                // escapes this catch unwrapped; IPWorks instead hands the downloaded data to its
                // Transfer event in that case, an event this stub does not have.
                FtpWebRequest req = Request(RemoteFile, WebRequestMethods.Ftp.DownloadFile);
                using (WebResponse resp = req.GetResponse())
                using (Stream src = resp.GetResponseStream())
                using (FileStream dst = File.Create(LocalFile))
                    src.CopyTo(dst);
            }
            catch (WebException e) { throw Failed(e); }
        }

        static IPWorksException Failed(WebException e)
        {
            FtpWebResponse r = e.Response as FtpWebResponse;
            return new IPWorksException(r != null ? (int)r.StatusCode : (int)e.Status,
                r != null ? r.StatusDescription.Trim() : e.Message);
        }
    }
}
