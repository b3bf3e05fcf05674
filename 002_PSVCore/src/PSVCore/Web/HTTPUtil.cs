/*
 * Sends HTTP POST requests and returns the response body as a string, and reads details of the
 * current ASP.NET request. The shorter PostData overloads supply no timeout, no extra headers and
 * HttpProxyConfig.Default, then call the full overload. The full overload and PostDataBytes set up
 * the request the same way: a proxy only when the config is enabled, the given headers, and one
 * timeout used for both connecting and reading. The body is written and its stream closed before
 * GetResponse is called. ReadPostedString, IsMSIE and IsFirefox inspect the incoming request
 * rather than sending one.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using System.Web;

namespace PSVCore.Web
{
    public class HTTPUtil
    {
        public static string PostData(string sUrl, string sContentType, string sData)
        {
            // No timeout and no headers, so the full overload waits 120 seconds and adds nothing
            // beyond the content type.
            return PostData(sUrl, sContentType, sData, null, null);
        }

        public static string PostData(string sUrl, string sContentType, string sData, int? iTimeoutSeconds, NameValueCollection headers)
        {
            return PostData(sUrl, sContentType, sData, iTimeoutSeconds, headers, HttpProxyConfig.Default);
        }

        /// <summary> The page at sUrl, fetched with a GET. </summary>
        public static string GetWebPage(string sUrl)
        {
            // The client is disposed once the string is read, and a failed download surfaces as
            // the WebException thrown by DownloadString.
            using (WebClient client = new WebClient())
            {
                return client.DownloadString(sUrl);
            }
        }

        /// <summary> As PostData, with a body of bytes sent as they are. </summary>
        public static string PostDataBytes(string sUrl, string sContentType, byte[] data, int? iTimeoutSeconds, NameValueCollection headers, HttpProxyConfig proxyConfig)
        {
            HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(sUrl);
            // A null proxy sends the request directly instead of through any default system proxy.
            webRequest.Proxy = proxyConfig.Enabled ? new WebProxy(proxyConfig.Address, proxyConfig.Port) : null;
            webRequest.Method = "POST";
            // ContentLength must be set before the request stream is opened, and it must match the
            // number of bytes written below.
            webRequest.ContentLength = data.Length;
            webRequest.ContentType = sContentType;
            if (headers != null)
                webRequest.Headers.Add(headers);
            // A null timeout means 120 seconds, and 30 gives 30000 ms. The same value then bounds
            // the stream reads and writes and the wait for GetResponse.
            webRequest.ReadWriteTimeout = 1000 * (iTimeoutSeconds == null ? 120 : (int)iTimeoutSeconds);
            webRequest.Timeout = webRequest.ReadWriteTimeout;
            using (Stream requestStream = webRequest.GetRequestStream())
            {
                requestStream.Write(data, 0, data.Length);
            }
            using (HttpWebResponse response = (HttpWebResponse)webRequest.GetResponse())
            using (StreamReader responseReader = new StreamReader(response.GetResponseStream()))
            {
                return responseReader.ReadToEnd();
            }
        }

        /// <summary>
        /// A null content type becomes form-urlencoded.
        /// </summary>
        public static string PostData(string sUrl, string sContentType, string sData, int? iTimeoutSeconds, NameValueCollection headers, HttpProxyConfig proxyConfig)
        {
            HttpWebResponse response = null;

            if(sContentType == null)
            {
                sContentType="application/x-www-form-urlencoded";
            }

            try
            {
                HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(sUrl);

                webRequest.Proxy = proxyConfig.Enabled ? new WebProxy(proxyConfig.Address, proxyConfig.Port) : null;

                webRequest.Method="POST";
                // The length is counted in UTF-8 bytes, not characters, because a StreamWriter
                // given no encoding writes UTF-8 without a preamble. For example, "é" is one
                // character but two bytes.
                webRequest.ContentLength = Encoding.UTF8.GetByteCount(sData);
                webRequest.ContentType = sContentType;
                if(headers != null)
                {
                    webRequest.Headers.Add(headers);
				}

				int iTimeout = iTimeoutSeconds == null ? 120 : (int)iTimeoutSeconds;
				webRequest.ReadWriteTimeout = 1000 * iTimeout;
				webRequest.Timeout = webRequest.ReadWriteTimeout;

                // Disposing the writer flushes and closes the request stream, and that must happen
                // before GetResponse.
                using(StreamWriter requestWriter = new StreamWriter(webRequest.GetRequestStream()))
                {
                    requestWriter.Write(sData);
                }


                response = (HttpWebResponse)webRequest.GetResponse();
                using(StreamReader responseReader = new StreamReader(response.GetResponseStream()))
                {
                    return responseReader.ReadToEnd();
                }
            }
            finally
            {
                // The response is closed even when reading its body throws. It stays null if
                // GetResponse itself fails, so there is nothing to close.
                if(response != null)
                {
                    response.Close();
                }
            }
        }

        /// <summary> The body of the request, read from its start in the request's encoding. </summary>
        public static string ReadPostedString(HttpRequest request)
        {
            // Rewinding returns the whole body even if something has already read the stream.
            request.InputStream.Position = 0;
            StreamReader reader = new StreamReader(request.InputStream, request.ContentEncoding);
            return reader.ReadToEnd();
        }

        public static bool IsMSIE()
        {
            if(HttpContext.Current == null || HttpContext.Current.Request == null)
            {
                return false;
            }

            string sUserAgent = HttpContext.Current.Request.ServerVariables["HTTP_USER_AGENT"];
            // A case-insensitive substring test on the User-Agent header. A missing header gives
            // false.
            return sUserAgent != null && sUserAgent.IndexOf("MSIE", StringComparison.CurrentCultureIgnoreCase) >= 0;
        }

        public static bool IsFirefox()
        {
            if(HttpContext.Current == null || HttpContext.Current.Request == null)
            {
                return false;
            }

            string sUserAgent = HttpContext.Current.Request.ServerVariables["HTTP_USER_AGENT"];
            return sUserAgent != null && sUserAgent.IndexOf("Firefox", StringComparison.CurrentCultureIgnoreCase) >= 0;
        }
    }
}
