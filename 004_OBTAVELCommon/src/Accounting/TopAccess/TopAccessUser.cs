/*
 * Represents one user account on the device and keeps it in step with the device's web forms. Load
 * walks the user search list 100 rows at a time and builds instances from a table string embedded
 * in the returned page. Save either updates an existing account or creates a new one, depending on
 * whether an ID is known, and Delete removes an account by ID. The CookieList from
 * TopAccessWeb.Login is passed to Save and Delete as an untyped object and cast back, so anything
 * else passed there fails the cast.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

using PSVCore.Web;

namespace OBTAVEL.Common.Accounting.TopAccess
{
    public class TopAccessUser :
        IPrinterDeviceUser
    {
        /// <summary>
        /// -1 marks a user that is not yet on the device; Save uses it to choose Create over
        /// Update.
        /// </summary>
        private int _ID;
        private TopAccessDevice _Device;
        private string _UserName;
        private string _DomainName;
        private string _Password;

        public TopAccessUser(
            string userName, 
            string domainName, 
            TopAccessDevice device)
        {
            _ID = -1;
            _UserName = userName;
            _DomainName = domainName;
            _Device = device;
        }

        public TopAccessUser(
            int id, 
            string userName, 
            string domainName, 
            TopAccessDevice device)
        {
            _ID = id;
            _UserName = userName;
            _DomainName = domainName;
            _Device = device;
        }

        public int ID
        {
            get { return _ID; }
        }

        public TopAccessDevice Device
        {
            get { return _Device; }
        }

        public string UserName
        {
            get { return _UserName; }
        }

        public string DomainName
        {
            get { return _DomainName; }
        }

        /// <summary>
        /// Write-only. Update sends it only when it has been set, while Create always sends it.
        /// </summary>
        public string Password
        {
            set { _Password = value; }
        }

        public TopAccessDepartment Department
        {
            get;
            set;
        }

        public bool? QuotaColorEnforced
        {
            get;
            set;
        }

        public int QuotaColor
        {
            get;
            set;
        }

        public bool? QuotaMonoEnforced
        {
            get;
            set;
        }

        public int QuotaMono
        {
            get;
            set;
        }

        /// <summary>
        /// A user named "undefined" (any case, surrounding spaces ignored) is never written; Load
        /// skips the same name.
        /// </summary>
        public void Save(object deviceParams)
        {
            if (UserName.Trim().ToLowerInvariant() != "undefined")
            {
                if (this.ID != -1)
                    Update((CookieList)deviceParams);
                else
                    Create((CookieList)deviceParams);
            }
        }

        /// <summary>
        /// Builds a URL-encoded form body keyed by USERID. A quota flag that is null or false both
        /// send limit 0, so an update clears a limit unless the flag is true. The department is
        /// sent as the device's index for its code, not as the code itself.
        /// </summary>
        private void Update(CookieList cookies)
        {
            StringBuilder Post = new StringBuilder();
            
            Post.Append("USRNAME=");
            Post.Append(WebUtility.UrlEncode(UserName));

            Post.Append("&USERID=");
            Post.Append(this.ID);

            if (_Password != null)
            {
                Post.Append("&PASSWORD=");
                Post.Append(WebUtility.UrlEncode(_Password));
            }

            if (Department != null)
            {
                Post.Append("&COSTBEARDEPT=");
                Post.Append(Device.GetDepartmentIndex(Department.Code));
            }

            if (QuotaColorEnforced != null)
            {
                if (QuotaColorEnforced.Value)
                {
                    Post.Append("&USERFULLCOLORLIMIT=1");
                    Post.Append("&USERFULLCOLORLIMITMAX=");
                    Post.Append(QuotaColor);
                }
                else
                    Post.Append("&USERFULLCOLORLIMIT=0");
            }
            else
                Post.Append("&USERFULLCOLORLIMIT=0");

            if (QuotaMonoEnforced != null)
            {
                if (QuotaMonoEnforced.Value)
                {
                    Post.Append("&USERLIMIT=1");
                    Post.Append("&USERLIMITMAX=");
                    Post.Append(QuotaMono);
                }
                else
                    Post.Append("&USERLIMIT=0");
            }
            else
                Post.Append("&USERLIMIT=0");

            Post.Append("&ACCMGR=0&SEARCHSTARTCNT=1&SEARCHENDCNT=6&SEARCHSTARTUID=0&SEARCHENDUID=0&SEARCHCOSTBEARDEPT=0&SEARCHUSRNAME=&SEARCHDMNNAME=&SEARCHMODE=0&PAGE=EDIT&MGMTNO=");

            TopAccessWeb.Post(Device.Address, TopAccessWeb.Page.UserUpdate, Post.ToString(), cookies);
        }

        /// <summary>
        /// Unlike Update, null quota flags are written back as false, so after Create the object
        /// reflects what was actually sent.
        /// </summary>
        private void Create(CookieList cookies)
        {
            StringBuilder Post = new StringBuilder();

            Post.Append("USRNAME=");
            Post.Append(WebUtility.UrlEncode(UserName));

            Post.Append("&PASSWORD=");
            Post.Append(WebUtility.UrlEncode(_Password));

            if (Department != null)
            {
                Post.Append("&COSTBEARDEPT=");
                Post.Append(Device.GetDepartmentIndex(Department.Code));
            }

            if (QuotaColorEnforced != null && QuotaColorEnforced.Value)
            {
                Post.Append("&USERFULLCOLORLIMIT=1");
                Post.Append("&USERFULLCOLORLIMITMAX=");
                Post.Append(QuotaColor);
            }
            else
            {
                QuotaColorEnforced = false;
                Post.Append("&USERFULLCOLORLIMIT=0");
            }

            if (QuotaMonoEnforced != null && QuotaMonoEnforced.Value)
            {
                Post.Append("&USERLIMIT=1");
                Post.Append("&USERLIMITMAX=");
                Post.Append(QuotaMono);
            }
            else
            {
                QuotaMonoEnforced = false;
                Post.Append("&USERLIMIT=0");
            }

            Post.Append("&ACCMGR=0&SEARCHSTARTCNT=1&SEARCHENDCNT=100&SEARCHSTARTUID=0&SEARCHENDUID=0&SEARCHCOSTBEARDEPT=0&SEARCHUSRNAME=&SEARCHDMNNAME=&SEARCHMODE=0");

            // A response containing gsSuccess "2" is treated as a name clash; any other response
            // counts as success.
            string html = TopAccessWeb.Post(Device.Address, TopAccessWeb.Page.UserCreate, Post.ToString(), cookies);

            // if name collision

            if (html.Contains("var gsSuccess = \"2\";"))
                throw new ApplicationException("Another user with the same name already exists.");
        }

        /// <summary>
        /// Deletes by ID, so a user still at -1 posts MGMTNO=-1.
        /// </summary>
        public void Delete(object deviceParams)
        {
            TopAccessWeb.Post(
                Device.Address, 
                TopAccessWeb.Page.UserDelete,
                "MGMTNO=" + this.ID,
                (CookieList)deviceParams);
        }

        /// <summary>
        /// Requests pages 0, 1, 2 and so on until a page returns fewer than 100 entries. A device
        /// with exactly 100 users therefore costs one extra request that returns nothing.
        /// </summary>
        public static List<TopAccessUser> Load(TopAccessDevice device, CookieList cookies)
        {
            List<TopAccessUser> Users = new List<TopAccessUser>();

            int iPageIndex = 0;
            int iUsersLoaded;
            do
            {
                iUsersLoaded = TopAccessUser.Load(Users, iPageIndex++, device, cookies);
            }
            while (iUsersLoaded == 100);

            return Users;
        }

        private static int Load(List<TopAccessUser> users, int pageIndex, TopAccessDevice device, CookieList cookies)
        {
            StringBuilder Post = new StringBuilder();
            Post.Append("ID=&SEARCHSTARTUID=0&SEARCHENDUID=0&SEARCHCOSTBEARDEPT=0&SEARCHUSRNAME=&SEARCHDMNNAME=&SEARCHMODE=0&PAGE=LIST");

            Post.Append("&SEARCHSTARTCNT=");
            // Page 0 asks for rows 1 to 100, and page 1 asks for rows 101 to 200.
            Post.Append(100 * pageIndex + 1);

            Post.Append("&SEARCHENDCNT=");
            Post.Append(100 * pageIndex + 100);

            string html = TopAccessWeb.Post(device.Address, TopAccessWeb.Page.UserSearch, Post.ToString(), cookies);

            // The rows arrive as a JavaScript string literal. 25 is the length of this marker, so
            // idxStart moves to the first character inside the quotes. A missing marker or
            // terminator returns 0, which ends paging.
            int idxStart = html.IndexOf("sTableData = new String(\"");
            if (idxStart == -1)
                return 0;
            idxStart += 25;

            int idxEnd = html.IndexOf("\");", idxStart);
            if (idxEnd == -1)
                return 0;

            // sample
            // "{- 1,Admin,Company},{- 2,Sales,Company},{O 3,Accounting,Company},{x 4,Mktg,Company},{O 5,User,Company},"

            int iUsersLoaded = 0;
            string sTableData = html.Substring(idxStart, idxEnd - idxStart);

            if (!String.IsNullOrEmpty(sTableData))
            {
                // Entries are separated by "},{" once the outer braces are removed.
                string[] emuList = Regex.Split(
                    sTableData.RemoveLeading('{').RemoveTrailing('}'),
                    "\\},\\{");

                foreach (string emu in emuList)
                {
                    // UserI.D.,LoginName
                    // 5,User,Company

                    // avoid undefined user
                    string[] emuDetail = emu.Split(',');

                    // Field 1 is the login name and field 2 the domain. Field 0 holds a marker and
                    // the ID separated by a space, so "O 3" parses to ID 3.
                    if (String.Compare(emuDetail[1], "undefined", StringComparison.InvariantCultureIgnoreCase) != 0)
                    {
                        users.Add(
                             new TopAccessUser(
                                int.Parse(emuDetail[0].Substring(emuDetail[0].LastIndexOf(' ') + 1)),
                                emuDetail[1],
                                emuDetail[2],
                                device));
                    }

                    // Counted even when skipped, so an undefined row does not make a full page
                    // look short and end paging early.
                    iUsersLoaded++;
                }
            }
            return iUsersLoaded;
        }

        /// <summary>
        /// Derives the form name and the create argument from the enum name: a value printing as
        /// Foo targets form frmFooExport and posts CREATE=FOO.
        /// </summary>
        public static string CreateExport(
            UserExport exportType, 
            TopAccessDevice device, 
            CookieList cookies,
            TimeSpan timeout)
        {
            return TopAccessExport.CreateExport(
                TopAccessWeb.Page.UserListExport,
                TopAccessWeb.Page.UserListExportClear,
                String.Format("frm{0}Export", exportType.ToString()),
                exportType.ToString().ToUpperInvariant(),
                device.Address,
                cookies,
                timeout);
        }
    }
}
