// Working replacement of the IPWorks HTTP component (nsoftware.IPWorks.Http), written from its
// callers: GET and POST through System.Net.HttpWebRequest, with Basic or Digest authentication;
// the response's headers come through OnHeader and its body through OnTransfer.
using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Text;

namespace nsoftware.IPWorks
{
    public enum HttpAuthSchemes { authBasic = 0, authDigest = 1 }

    public class HttpTransferEventArgs : EventArgs
    {
        /// <summary>0: sent to the server, 1: received from it.</summary>
        public int Direction { get; internal set; }
        public long BytesTransferred { get; internal set; }
        public string Text { get; internal set; }
        public byte[] TextB { get; internal set; }
    }

    public class HttpHeaderEventArgs : EventArgs
    {
        public string Field { get; internal set; }
        public string Value { get; internal set; }
    }

    public class Http : Component
    {
        public delegate void OnTransferHandler(object sender, HttpTransferEventArgs e);
        public delegate void OnHeaderHandler(object sender, HttpHeaderEventArgs e);
        public event OnTransferHandler OnTransfer;
        public event OnHeaderHandler OnHeader;

        public string User { get; set; }
        public string Password { get; set; }
        public HttpAuthSchemes AuthScheme { get; set; }
        /// <summary>The form data that Post sends.</summary>
        public string PostData { get; set; }
        /// <summary>Seconds; 0 waits without limit.</summary>
        public int Timeout { get; set; } = 60;

        public void Get(string url)
        {
            Do(url, "GET", null);
        }

        public void Post(string url)
        {
            Do(url, "POST", Encoding.UTF8.GetBytes(PostData ?? ""));
        }

        void Do(string url, string method, byte[] body)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = method;
            req.Timeout = Timeout > 0 ? Timeout * 1000 : System.Threading.Timeout.Infinite;
            if (!string.IsNullOrEmpty(User) || !string.IsNullOrEmpty(Password))
            {
                if (AuthScheme == HttpAuthSchemes.authDigest)
                {
                    CredentialCache cc = new CredentialCache();
                    cc.Add(req.RequestUri, "Digest", new NetworkCredential(User, Password));
                    req.Credentials = cc;
                }
                else
                    req.Headers[HttpRequestHeader.Authorization] = "Basic " +
                        Convert.ToBase64String(Encoding.UTF8.GetBytes(User + ":" + Password));
            }
            HttpWebResponse resp;
            try
            {
                if (body != null)
                {
                    // The content type is always form-encoded because this stub has no ContentType
                    // property, unlike IPWorks's Http, where that property sets this header.
                    req.ContentType = "application/x-www-form-urlencoded";
                    req.ContentLength = body.Length;
                    using (Stream s = req.GetRequestStream()) s.Write(body, 0, body.Length);
                }
                resp = (HttpWebResponse)req.GetResponse();
            }
            catch (WebException e)
            {
                HttpWebResponse r = e.Response as HttpWebResponse;
                if (r == null) throw new IPWorksException((int)e.Status, e.Message);
                using (r) throw new IPWorksException((int)r.StatusCode, (int)r.StatusCode + " " + r.StatusDescription);
            }
            using (resp)
            {
                if (OnHeader != null)
                    foreach (string field in resp.Headers.AllKeys)
                        OnHeader(this, new HttpHeaderEventArgs { Field = field, Value = resp.Headers[field] });
                MemoryStream ms = new MemoryStream();
                using (Stream s = resp.GetResponseStream()) s.CopyTo(ms);
                byte[] data = ms.ToArray();
                Encoding enc = Encoding.UTF8;
                try { if (!string.IsNullOrEmpty(resp.CharacterSet)) enc = Encoding.GetEncoding(resp.CharacterSet); }
                catch (ArgumentException) { }
                // This is raised once, after the whole body has been read, with BytesTransferred
                // set to its full length, and the posted body is never reported. IPWorks raises
                // Transfer in parts as the data arrives.
                if (OnTransfer != null)
                    OnTransfer(this, new HttpTransferEventArgs {
                        Direction = 1, BytesTransferred = data.Length, TextB = data, Text = enc.GetString(data) });
            }
        }
    }
}
