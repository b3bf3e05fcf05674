/*
 * Low-level HTTP access to the device's web interface on port 8080. Login posts the admin
 * password, loads a page, and checks the session cookie. The CookieList it returns is then passed
 * to every Get, Post and GetBinary call. Each of these sends the cookies, passes the response to
 * SetCookies, follows Location redirects by hand, and rejects pages showing the session-timeout
 * message. Page holds the relative paths used by the other classes, and RegEx builds a pattern for
 * reading JavaScript variables out of returned pages.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.IO;

using PSVCore;
using PSVCore.Web;

namespace OBTAVEL.Common.Accounting.TopAccess
{
    public static class TopAccessWeb
    {
        public static class Page
        {
            public const string Login = "ADMIN/Login";
            public const string Logout = "ADMIN/LogOff";
            public const string LoginUserManagement = "Default?MAIN=USERMGMT&SUB=CONFCREATEDIT";
            public const string UserManagement = "TopAccess/UserManagement/Confirm_Create_Edit/UserList/UserList.htm";
            public const string UserListExport = "TopAccess/UserManagement/Confirm_Create_Edit/UserList/Export.htm";
            public const string UserListExportClear = "ADMIN/MAINT/ExportClear";
            public const string UserCreate = "USERMGMNT/CONFIRM_CREATE_EDIT/CreateUser";
            public const string UserSearch = "USERMGMNT/CONFIRM_CREATE_EDIT/USER/UserSearch";
            public const string UserInfoSearch = "USERMGMNT/CONFIRM_CREATE_EDIT/UserInfoSearch";
            public const string UserUpdate = "USERMGMNT/CONFIRM_CREATE_EDIT/UpdateUser";
            public const string UserDelete = "USERMGMNT/CONFIRM_CREATE_EDIT/UserDelete";
            public const string UserAuth = "TopAccess/UserManagement/Authentication/UserAuthentication/SetUserAuthMethod.htm";
            public const string UserAuthSave = "ADMIN/UserManagement/UserManageMethod";
            public const string UserGuestSetting = "ADMIN/UserManagement/GuestUserSetting";
            public const string AdminSetup = "TopAccess/Administrator/Setup/General/List.htm";
            public const string AdminSetupSave = "ADMIN/SETUP/Save";
            public const string DepartmentManagement = "TopAccess/UserManagement/Confirm_Create_Edit/Department/List.htm";
            public const string DepartmentCreate = "USERMGMNT/CONFIRM_CREATE_EDIT/DEPT/CreateDept";
            public const string DepartmentDelete = "USERMGMNT/CONFIRM_CREATE_EDIT/DeptEditDelete";
            public const string TotalCounts = "TopAccess/Counter/TotalCount/List.htm";
            public const string ScanLogs = "TopAccess/Logs/ScanLogs/LogList.htm";
            public const string ScanToFileList = "TopAccess/Administrator/Setup/ScanToFile/List.htm";
            public const string TemplateGroupList = "TopAccess/Registration/Template/TempGroupAllList.htm";
            public const string TemplateGroupSave = "REGIST/TEMP/TempGrpSave";
            public const string TemplateGroup = "REGIST/TEMP/TempGrp";
            public const string TemplateGroupReset = "REGIST/TEMP/GrpReset";
            public const string TemplateList = "TopAccess/Registration/Template/TempList.htm";
            public const string TemplateReset = "REGIST/TEMP/TempReset";
            public const string TemplateProperties = "REGIST/TEMP/TempProp";
            public const string TemplatePanelSettings = "TopAccess/Registration/Template/Config/File/PanelSet.htm";
            public const string TemplateFileSettings = "TopAccess/Registration/Template/Config/File/FileSet.htm";
            public const string TemplateScanSettings = "TopAccess/Registration/Template/Config/File/ScanSet.htm";
            public const string TemplateSaveProperties = "REGIST/TEMP/TempPropSave";
            public const string TemplateSavePanelSettings = "REGIST/TEMP/PanelSave";
            public const string TemplateSaveFileSettings = "REGIST/TEMP/FileSave";
            public const string TemplateSaveScanSettings = "REGIST/TEMP/ScanSave";
            public const string TemplateCheck = "REGIST/TEMP/CHKTEMP";
            public const string PrintJobLogExport = "TopAccess/Administrator/Maintenance/Export/List.htm";
            public const string PrintJobLogExportClear = "ADMIN/MAINT/ExportClear";
        }

        public static class RegEx
        {
            /// <summary>
            /// Matches var name = "value"; with flexible spacing and captures the value in group
            /// "var". varName is inserted unescaped, so any regex metacharacters in it keep their
            /// meaning.
            /// </summary>
            public static string JavaScriptVarDeclaration(string varName)
            {
                return @"var\s*" + varName + @"\s*=\s*\""(?<var>.+)\""\s*;";
            }
        }

        /// <summary>
        /// Always logs in as Admin. The follow-up GET uses the same path as
        /// Page.LoginUserManagement. The session is accepted only if SESSID is then present in the
        /// cookie list and does not start with "0,"; otherwise AccessViolationException is thrown.
        /// </summary>
        public static CookieList Login(string address, string password)
        {
            CookieList Cookies = new CookieList();

            Post(address,
                Page.Login,
                "USERNAME=Admin&PASS=" + WebUtility.UrlEncode(password),
                Cookies);

            // request to popup js friendly page
            Get(address,
                "Default?MAIN=USERMGMT&SUB=CONFCREATEDIT",
                Cookies);

            if (!IsValidSession(Cookies))
                throw new AccessViolationException("The device password stored in the database is missing or incorrect.");
            
            return Cookies;
        }

        /// <summary>
        /// Any failure, including a session timeout, is swallowed, so Logout never throws.
        /// </summary>
        public static void Logout(string address, CookieList cookies)
        {
            try { Get(address, Page.Logout, cookies); }
            catch { }
        }

        /// <summary>
        /// Decodes the page as ASCII, so non-ASCII bytes do not survive.
        /// </summary>
        public static string Get(string address, string relativePath, CookieList cookies)
        {
            return Encoding.ASCII.GetString(GetBinary(address, relativePath, cookies));
        }

        public static byte[] GetBinary(string address, string relativePath, CookieList cookies)
        {
            string url = relativePath.IndexOf("http") != -1
                ? relativePath
                : String.Format("http://{0}:8080/{1}", address, relativePath.RemoveLeading('/'));

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);

            // Redirects are handled by hand below, so each hop goes through the cookie handling
            // and the session check.
            request.AllowAutoRedirect = false;

            if (cookies != null && !String.IsNullOrEmpty(cookies.ToString()))
                request.Headers.Add("Cookie", cookies.ToString());

            HttpWebResponse response = (HttpWebResponse)request.GetResponse();

            response.SetCookies(cookies);

            // A Location header is followed by calling GetBinary again with the new path and the
            // same cookie list.
            if (!String.IsNullOrEmpty(response.Headers[HttpResponseHeader.Location]))
            {
                string location = response.Headers[HttpResponseHeader.Location];
                response.Close();
                return GetBinary(address, location, cookies);
            }
            else
            {
                using (Stream stream = response.GetResponseStream())
                {
                    byte[] htmlBinary = stream.ReadToEnd();

                    response.Close();

                    // IsSessionTimeout returns true when the timeout message is absent, so this
                    // throws only when the page contains it. Binary downloads are checked too,
                    // after an ASCII decode.
                    if (!IsSessionTimeout(Encoding.ASCII.GetString(htmlBinary)))
                        throw new TimeoutException("The session has timed out.");

                    return htmlBinary;
                }
            }
        }

        public static string Post(string address, string relativePath, string postData, CookieList cookies)
        {
            // Unlike GetBinary, the path is always treated as relative to the device.
            string url = String.Format("http://{0}:8080/{1}", address, relativePath.RemoveLeading('/'));

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);

            request.AllowAutoRedirect = false;

            if (cookies != null && !String.IsNullOrEmpty(cookies.ToString()))
                request.Headers.Add("Cookie", cookies.ToString());

            request.Method = "POST";

            // The body is sent as ASCII with no content type set here, so callers must URL-encode
            // values themselves, as TopAccessUser does.
            byte[] byteArray = Encoding.ASCII.GetBytes(postData);

            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(byteArray, 0, byteArray.Length);
            }

            HttpWebResponse response = (HttpWebResponse)request.GetResponse();

            response.SetCookies(cookies);

            if (!String.IsNullOrEmpty(response.Headers[HttpResponseHeader.Location]))
            {
                string location = response.Headers[HttpResponseHeader.Location];
                response.Close();
                // The redirect target is fetched with GET, so the returned HTML is that page
                // rather than the POST response body.
                return Get(address, location, cookies);
            }
            else
            {
                string html;

                using (Stream stream = response.GetResponseStream())
                {
                    html = Encoding.ASCII.GetString(stream.ReadToEnd());
                }

                response.Close();

                if (!IsSessionTimeout(html))
                    throw new TimeoutException("The session has timed out.");

                return html;
            }
        }

        /// <summary>
        /// A missing SESSID, or one beginning with "0,", is treated as a failed login.
        /// </summary>
        private static bool IsValidSession(CookieList cookies)
        {
            string sessionId = cookies.GetCookieValue("SESSID");

            return !String.IsNullOrEmpty(sessionId) && !sessionId.StartsWith("0,");
        }

        /// <summary>
        /// True when the device's timeout message is not in the response, meaning the session is
        /// still usable.
        /// </summary>
        private static bool IsSessionTimeout(string responseData)
        {
            return responseData.IndexOf("Session timeout.Please restart TopAccess") == -1;
        }
    }
}
