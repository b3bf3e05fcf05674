/*
 * Fetches and posts HTTP or HTTPS pages on a device addressed by host, returning the body as raw
 * bytes or an ASCII string. Every Get overload funnels into one of two GetBinary bodies, and each
 * shorter Post overload into the eight-argument Post. All of them build their URL through
 * PrepareUrl and, when HTTPS is asked for, accept any server certificate for that request.
 * Credentials go either as a hand-built Basic header or through a CredentialCache, which is either
 * passed in or built here for Digest. A reply carrying a Location header is fetched again by
 * GetBinary, so redirects recurse until a response without Location arrives.
 */
using System;
using System.Net;
using System.IO;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Collections.Generic;
using System.Web;

namespace OBTAVEL.Common
{
    public class OkiWeb
    {
        public static string Get(string address, string relativePath, string adminPassword)
        {
            // Passes no cache and plain HTTP, so this resolves to the five-argument GetBinary
            // path, which uses Basic authentication as root when a password is given.
            return Get(address, relativePath, adminPassword, null, false);
        }
        
        public static string Get(string address, string relativePath, string adminPassword, CredentialCache credentialCache)
        {
            return Get(address, relativePath, adminPassword, credentialCache, false);
        }

        public static string Get(string address, string relativePath, string adminPassword, bool useHTTPS)
        {
            return Get(address, relativePath, adminPassword, null, useHTTPS);
        }
        
        public static string Get(string address, string relativePath, string adminPassword, bool useHTTPS, bool useDigest)
        {
            return Get(address, relativePath, adminPassword, null, useHTTPS, useDigest);
        }
        
        public static string Get(string address, string relativePath, string adminPassword, CredentialCache credentialCache, bool useHTTPS, bool useDigest)
        {
        	// Decodes with ASCII, so any byte above 127 in the body comes back as '?'.
        	return Encoding.ASCII.GetString(GetBinary(address, relativePath, adminPassword, credentialCache, useHTTPS, useDigest));
        }
		
        public static byte[] GetBinary(string address, string relativePath, string adminPassword, bool useHTTPS, bool useDigest)
        {
            return GetBinary(address, relativePath, adminPassword, null, useHTTPS, useDigest);
        }
        
        /// <summary>
        /// Chooses among three authentication modes. With no cache and no Digest, a Basic header is
        /// added directly. With no cache but Digest, a new cache is built for the exact request
        /// URI. Otherwise the caller's cache is used as is. Without a password, no credentials are
        /// sent at all.
        /// </summary>
        public static byte[] GetBinary(string address, string relativePath, string adminPassword, CredentialCache credentialCache, bool useHTTPS, bool useDigest)
        {
            string uri = PrepareUrl(address, relativePath, useHTTPS);
            HttpWebRequest request = (HttpWebRequest) WebRequest.Create(uri);
            
            if (useHTTPS)
            	AcceptSelfSignedCertificates(request);
            
            if (adminPassword != null)
            {
            	// The user name is fixed here; only Post lets the caller choose it.
            	string username = "root";
            	if (credentialCache == null && !useDigest)
            	{
					// For password "pw" the header becomes "Basic " plus the Base64 of "root:pw",
					// that is "Basic cm9vdDpwdw==".
					request.Headers.Add(HttpRequestHeader.Authorization, "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(username + ":" + adminPassword)));
            	}
            	else if (credentialCache == null)
            	{
	        		// Because the local variable now holds this cache, a redirect below passes it
	        		// on instead of falling back to a Basic header.
	        		credentialCache = new CredentialCache();
					credentialCache.Add(new Uri(uri), "Digest", new NetworkCredential(username, adminPassword));
					request.Credentials = credentialCache;
            	}
				else
				{
					request.Credentials = credentialCache;
				}
            }
			
            // With Credentials set, this lets the handler send the authorization header up front
            // on later requests to the same URI instead of waiting for a 401 challenge.
            request.PreAuthenticate = true;
            HttpWebResponse response = (HttpWebResponse) request.GetResponse();
            
            if (!string.IsNullOrEmpty(response.Headers[HttpResponseHeader.Location]))
            {
            	string location = response.Headers[HttpResponseHeader.Location];
            	response.Close();
            	// The redirect is re-requested through the five-argument overload, which has no
            	// Digest flag: it uses the cache if one is set and otherwise a Basic header. An
            	// absolute Location contains "http", so PrepareUrl passes it through unchanged.
            	return GetBinary(address, location, adminPassword, credentialCache, useHTTPS);
            }
            
            using (Stream stream = response.GetResponseStream())
            {
            	// The whole body is collected before the response is closed; the using block then
            	// disposes the stream.
            	byte[] data = stream.ReadToEnd();
            	response.Close();
            	return data;
            }
        }
        
        public static string Get(string address, string relativePath, string adminPassword, CredentialCache credentialCache, bool useHTTPS)
        {
        	return Encoding.ASCII.GetString(GetBinary(address, relativePath, adminPassword, credentialCache, useHTTPS));
        }
		
        public static byte[] GetBinary(string address, string relativePath, string adminPassword, bool useHTTPS)
        {
            return GetBinary(address, relativePath, adminPassword, null, useHTTPS);
        }
        
        public static byte[] GetBinary(string address, string relativePath, string adminPassword, CredentialCache credentialCache, bool useHTTPS)
        {
            string uri = PrepareUrl(address, relativePath, useHTTPS);
            HttpWebRequest request = (HttpWebRequest) WebRequest.Create(uri);

            if (useHTTPS)
            	AcceptSelfSignedCertificates(request);

            if (adminPassword != null)
            {
				// Same steps as the Digest-aware overload, minus the Digest branch: a null cache
				// means a Basic header as root.
				if (credentialCache == null)     
            	{
					request.Headers.Add(HttpRequestHeader.Authorization, "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("root:" + adminPassword)));
            	}
				else
				{
					request.Credentials = credentialCache;
				}
            }
            request.PreAuthenticate = true;
            HttpWebResponse response = (HttpWebResponse) request.GetResponse();
            
            if (!string.IsNullOrEmpty(response.Headers[HttpResponseHeader.Location]))
            {
            	string location = response.Headers[HttpResponseHeader.Location];
            	response.Close();
            	return GetBinary(address, location, adminPassword, credentialCache, useHTTPS);
            }
            
            using (Stream stream = response.GetResponseStream())
            {
            	byte[] data = stream.ReadToEnd();
            	response.Close();
            	return data;
            }
        }
        
        private static string PrepareUrl(string address, string relativePath, bool useHTTPS)
        {
         	if (relativePath.IndexOf("http") == -1)
            {
	            return string.Format("http" + (useHTTPS ? "s" : "") + "://{0}/{1}", address, relativePath.RemoveLeading('/'));
            }
            return relativePath;
        }
        
        private static void AcceptSelfSignedCertificates(HttpWebRequest request)
        {
            // The callback is attached to this request only, not process-wide through
            // ServicePointManager.
            request.ServerCertificateValidationCallback += 
                delegate(
                    Object sender1, 
                    X509Certificate certificate, 
                    X509Chain chain, 
                    SslPolicyErrors sslPolicyErrors) 
            		{
            			return true; // **** Always accept the printer's certificate, for this request alone
            		};
        }
        
		public static string PackAttributesForPost(Dictionary<string, string> dAttributes)
		{
			StringBuilder sb = new StringBuilder();
			foreach(KeyValuePair<string, string> kvp in dAttributes)
			{
				if (sb.Length > 0)
					sb.Append("&");
				// Keys are appended raw and only values are URL-encoded, joined by '&' in the
				// dictionary's enumeration order. For example, {a:"x y", b:"1"} gives "a=x+y&b=1",
				// and an empty dictionary yields an empty string.
				sb.Append(kvp.Key + "=" + HttpUtility.UrlEncode(kvp.Value));
			}
			return sb.ToString();
		}
		
		public static string Post(string address, string relativePath, string postData, string adminPassword)
        {
        	// Defaults to plain HTTP, Basic authentication and the user name root.
        	return Post(address, relativePath, postData, adminPassword, null, false, "root", false);
        }
        
        public static string Post(string address, string relativePath, string postData, string adminPassword, CredentialCache credentialCache)
        {
        	return Post(address, relativePath, postData, adminPassword, credentialCache, false, "root", false);
        }

        public static string Post(string address, string relativePath, string postData, string adminPassword, bool useHTTPS, bool useDigest)
        {
        	return Post(address, relativePath, postData, adminPassword, null, useHTTPS, "root", useDigest);
        }
        
        public static string Post(string address, string relativePath, string postData, string adminPassword, CredentialCache credentialCache, bool useHTTPS, string adminUsername, bool useDigest)
        {
        	string uri = PrepareUrl(address, relativePath, useHTTPS);
        	HttpWebRequest request = (HttpWebRequest) WebRequest.Create(uri);

			if (useHTTPS)
            	AcceptSelfSignedCertificates(request);
			
			// Automatic redirects are turned off, so a Location reply reaches the code below and
			// is fetched by GET, rather than the handler following it itself.
			request.AllowAutoRedirect = false;
			
			if (adminPassword != null)
			{
				// Unlike GetBinary, a supplied cache takes precedence over the Digest flag, and
				// Basic uses adminUsername rather than a fixed name.
				if (credentialCache != null)
				{
					request.Credentials = credentialCache;
				}
				else if (useDigest)
				{
	        		credentialCache = new CredentialCache();
					credentialCache.Add(new Uri(uri), "Digest", new NetworkCredential(adminUsername, adminPassword));
					request.Credentials = credentialCache;
				}
				else
				{
					request.Headers.Add(HttpRequestHeader.Authorization, "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(adminUsername + ":" + adminPassword)));
				}
			}

			request.PreAuthenticate = true;

        	// Both this request's service point and the process-wide default are told not to send
        	// Expect: 100-continue, so the body goes out with the headers. The global setting also
        	// affects service points created later in the process.
        	request.ServicePoint.Expect100Continue = false;
        	ServicePointManager.Expect100Continue = false;
			// The configured value is treated as seconds and scaled to the milliseconds that
			// Timeout expects.
			request.Timeout = 1000 * ObtavelConfig.ReadInt(5209);
        	request.Method = "POST";
        	
			// The body is sent as ASCII, which fits the output of PackAttributesForPost, whose
			// values are URL-encoded.
			byte[] postDataBytes = Encoding.ASCII.GetBytes(postData);
			using (Stream stream = request.GetRequestStream())
				stream.Write(postDataBytes, 0, postDataBytes.Length);
			
			HttpWebResponse response = (HttpWebResponse)request.GetResponse(); //Get response from web
			if (!string.IsNullOrEmpty(response.Headers[HttpResponseHeader.Location]))
			{
				string location = response.Headers[HttpResponseHeader.Location];
				response.Close();
				// The follow-up is a GET to the redirect target with the same credentials, and its
				// text is returned in place of the POST reply.
				return Get(address, location, adminPassword, credentialCache, useHTTPS);
			}
			
			string answer;
			using (Stream stream = response.GetResponseStream())
				answer = Encoding.ASCII.GetString(stream.ReadToEnd());
			response.Close();
			
			return answer;
        }
    }
}
