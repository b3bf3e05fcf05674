/*
 * Sends HTTP GET and POST requests to a device's embedded web server and returns the response
 * body. Requests use Basic authentication as the admin user. Both methods follow redirects by
 * hand: automatic redirects are off, and a Location header leads to a new GET that carries the
 * same password. An optional CookieList is sent as a Cookie header and updated from each response.
 * Page holds the paths these helpers are called with.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using PSVCore.Web;

namespace OBTAVEL.Common.Accounting.Xerox
{
    public static class XeroxWeb
    {
        public static string Get(string address, string relativePath, string adminPassword)
        {
            return Get(address, relativePath, adminPassword, null);
        }

        public static string Get(string address, string relativePath, string adminPassword, CookieList cookies)
        {
            // Bodies are decoded as ASCII, so bytes outside that range come back as question
            // marks.
            return Encoding.ASCII.GetString(GetBinary(address, relativePath, adminPassword, cookies));
        }

        public static byte[] GetBinary(string address, string relativePath, string adminPassword, CookieList cookies)
        {
            // Initialize Request
            HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(
                relativePath.IndexOf("http") != -1 ? relativePath : 
                    string.Format("http://{0}/{1}", address, relativePath.RemoveLeading('/')));

            // Turned off so each redirect goes back through this method, which adds the cookies
            // and Authorization header again.
            request.AllowAutoRedirect = false;

            // Cookie
            if (cookies != null && !string.IsNullOrEmpty(cookies.ToString()))
            {
                request.Headers.Add("Cookie", cookies.ToString());
            }

            // Authen
            if (adminPassword != null) request.Headers.Add(HttpRequestHeader.Authorization, "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("admin:" + adminPassword)));

            // Get Response
            HttpWebResponse response = (HttpWebResponse)request.GetResponse();
            // Cookies set by the device are copied into the list before any redirect, so the next
            // request in the chain sends them.
            response.SetCookies(cookies);

            // Redirect
            if (!string.IsNullOrEmpty(response.Headers[HttpResponseHeader.Location]))
            {
                string location = response.Headers[HttpResponseHeader.Location];
                response.Close();
                // Followed recursively with the same password and cookie list until a response has
                // no Location header.
                return GetBinary(address, location, adminPassword, cookies);
            }

            // Read and close connection
            byte[] retVal;
            using (Stream stream = response.GetResponseStream())
            {
                // The whole body is buffered as bytes before the response is closed.
                retVal = stream.ReadToEnd();
            }
            response.Close();
            return retVal;
        }

        public static string Post(string address, string relativePath, string postData, string adminPassword)
        {
            return Post(address, relativePath, postData, adminPassword, null);
        }
        public static string Post(string address, string relativePath, string postData, string adminPassword, CookieList cookies)
        {
            // Initialize Request
            HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(
                string.Format("http://{0}/{1}", address, relativePath.RemoveLeading('/')));

            request.AllowAutoRedirect = false;

            // Cookie
            if (cookies != null && !string.IsNullOrEmpty(cookies.ToString()))
            {
                request.Headers.Add("Cookie", cookies.ToString());
            }

            // Authen
            if (adminPassword != null) request.Headers.Add(HttpRequestHeader.Authorization, "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("admin:" + adminPassword)));
            
            request.Method = "POST";
            // The body is sent as ASCII bytes exactly as given, so callers must URL-encode values
            // themselves, as ChangePassword does.
            byte[] postBytes = Encoding.ASCII.GetBytes(postData);

            // Write Data
            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(postBytes, 0, postBytes.Length);
            }

            // Get Response
            HttpWebResponse response = (HttpWebResponse)request.GetResponse();
            response.SetCookies(cookies);

            // Redirect
            if (!string.IsNullOrEmpty(response.Headers[HttpResponseHeader.Location]))
            {
                string location = response.Headers[HttpResponseHeader.Location];
                response.Close();
                // A redirect after a POST is followed with a GET through the overload without
                // cookies, so the cookie list is not passed on.
                return Get(address, location, adminPassword);
            }

            // Read and close connection
            string retVal;
            using (Stream stream = response.GetResponseStream())
            {
                retVal = Encoding.ASCII.GetString(stream.ReadToEnd());
            }
            response.Close();
            return retVal;
        }

        #region Pages
        /// <summary>
        /// Paths relative to the device root, joined to the address by Get and Post;
        /// AccountingReport is the CSV export that XeroxDevice downloads after posting to
        /// GenerateAccountingReport.
        /// </summary>
        public static class Page
        {
            public const string SaveChanges = "SaveChanges.cgi";

            public const string EnableDisableAccounting =
                "properties/GeneralSetup/XeroxStdAccounting/XSAEnableDisableAccounting.cgi";
            public const string ManageAccountingView =
                "properties/GeneralSetup/XeroxStdAccounting/ManageAccounting_view.dhtml";
            public const string GenerateAccountingReport =
                "properties/GeneralSetup/XeroxStdAccounting/XSAGenerateReport.cgi";
            public const string AccountingReport = "XSA_Report.csv";

            public const string UsageCounters =
                "properties/GeneralSetup/BillingCounters/usage_counters.dhtml";

            public const string Groups =
                "properties/GeneralSetup/XeroxStdAccounting/groupAccounts.dhtml";
            public const string GroupSetDefault =
                "properties/GeneralSetup/XeroxStdAccounting/XSASetDefaultGrpAccount.cgi";
            public const string GroupSave =
                "properties/GeneralSetup/XeroxStdAccounting/XSAManageGroupAccountSave.cgi";
            public const string GroupDelete =
                "properties/GeneralSetup/XeroxStdAccounting/XSADeleteGroupAccount.cgi";
            public const string GroupCreate =
                "properties/GeneralSetup/XeroxStdAccounting/XSAAddGroupAccount.cgi";

            public const string Users =
                "properties/GeneralSetup/XeroxStdAccounting/ManageAccounting.dhtml";
            public const string UserSave = "properties/GeneralSetup/XeroxStdAccounting/XSALimitAccess.cgi";
            public const string UserDelete = 
                "properties/GeneralSetup/XeroxStdAccounting/XSARemoveAccount.cgi";
            public const string UserCreate =
                "properties/GeneralSetup/XeroxStdAccounting/XSAAddUser.cgi";

            public const string Maintenance =
                "properties/maintenance/maintenance.dhtml";

            public const string FileRepositorySetup =
                "properties/Services/networkScanning/netScan_fileRepSetup.dhtml";
            public const string FileRepositoryDelete =
                "properties/Services/networkScanning/netScanDelFileDest.cgi";
            public const string FileRepositoryAdd =
                "properties/Services/networkScanning/netScanAddFileDest.cgi";

            public const string ScanIndex =
                "scan/index.dhtml";
            public const string ScanDefaultTemplateDetails =
                "properties/Services/networkScanning/netScan_defaultTemp.dhtml";
            public const string ScanTemplateDetails =
                "scan/SCANTemplateDetails.cgi";
            public const string ScanDefaultTemplateOptions =
                "properties/Services/networkScanning/editDefTempScanOption.dhtml";
            public const string ScanTemplateOptions =
                "scan/editScanOption.dhtml";
        }
        #endregion
    }
}
