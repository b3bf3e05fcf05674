/*
 * Keeps a device's department list in step with this code by sending form posts and page requests
 * through TopAccessWeb, each inside a login and logout pair. Instances are built only by the
 * listing Load, which parses the device's department page into ID, name and code. The lookup
 * overloads search device.Departments by code. Create and Save send the same CreateDept form:
 * Create sends DEPTNO=0 and Save sends the department's own ID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

using PSVCore;
using PSVCore.Web;


namespace OBTAVEL.Common.Accounting.TopAccess
{
    public class TopAccessDepartment
    {
        TopAccessDevice _Device;
        int _ID;

        /// <summary>
        /// Private, so departments come only from parsing the device's list page.
        /// </summary>
        private TopAccessDepartment(int id, TopAccessDevice device)
        {
            _Device = device;
            _ID = id;
        }

        public TopAccessDevice Device { get { return _Device; } }
        public int ID { get { return _ID; } }
        public string Name { get; set; }
        public int Code { get; set; }

        /// <summary>
        /// Opens its own session and logs out in finally, so the session closes even when the post
        /// throws.
        /// </summary>
        public void Save()
        {
            CookieList cl = TopAccessWeb.Login(this.Device.Address, this.Device.Password);
            try { Save(cl); }
            finally { TopAccessWeb.Logout(this._Device.Address, cl); }
        }

        public void Save(CookieList cookies)
        {
            // The check counts characters of the int: 12345 passes, while 1234 and 123456 throw.
            // Because Code is an int, a code with leading zeros such as 01234 cannot be held.
            if (this.Code.ToString().Length != 5)
                throw new ArgumentOutOfRangeException("The department code must include five digits.", "code");

            StringBuilder sb = new StringBuilder();

            // DEPTNO carries the existing ID, so the post edits this department rather than adding
            // one.
            sb.Append("DEPTNO=");
            sb.Append(this.ID);
            sb.Append("&DEPTNAME=");
            // The name is form encoded so that characters such as "&" or "=" stay within the field.
            sb.Append(Uri.EscapeDataString(this.Name ?? ""));
            sb.Append("&DEPTCODE=");
            sb.Append(this.Code);
            // Both limit fields are always sent as 0.
            sb.Append("&DEPTFULLCOLORLIMIT=0&DEPTLIMIT=0");

            TopAccessWeb.Post(_Device.Address, "USERMGMNT/CONFIRM_CREATE_EDIT/DEPT/CreateDept", sb.ToString(), cookies);
        }

        public void Delete()
        {
            CookieList cl = TopAccessWeb.Login(this.Device.Address, this.Device.Password);
            try { Delete(cl); }
            finally { TopAccessWeb.Logout(this._Device.Address, cl); }
        }

        /// <summary>
        /// The caller owns the session and stays logged in afterwards.
        /// </summary>
        public void Delete(CookieList cookies)
        {
            TopAccessWeb.Get(this.Device.Address, "USERMGMNT/CONFIRM_CREATE_EDIT/DeptEditDelete?DEPTNO=" + this.ID, cookies);
            // After deletion the ID is 0, so a later Save would send DEPTNO=0, the same value
            // Create sends.
            _ID = 0;
        }

        /// <summary>
        /// As an iterator, this does not log in or fetch the page until enumeration begins, and it
        /// repeats both on each enumeration.
        /// </summary>
        public static IEnumerable<TopAccessDepartment> Load(TopAccessDevice device)
        {
            CookieList cookies = TopAccessWeb.Login(device.Address, device.Password);
            string sPage = TopAccessWeb.Get(device.Address, "TopAccess/UserManagement/Confirm_Create_Edit/Department/List.htm", cookies);
            TopAccessWeb.Logout(device.Address, cookies);

            // The greedy group runs to the last quote on the page, taking in the whole embedded
            // table string.
            Match m = Regex.Match(sPage, @"szTableData\s*=\s*new\s*String\(\""(?<json>.*)\""");
            if (m.Success)
            {
                // Example: "{1,Sales,12345},{2,HR,23456}" loses its outer braces and splits into
                // "1,Sales,12345" and "2,HR,23456".
                string[] sa = Regex.Split(m.Groups["json"].Value.RemoveLeading('{').RemoveTrailing('}'), @"\},\{");
                foreach (string ss in sa)
                {
                    string[] ssa = ss.RemoveLeading("{").RemoveTrailing("}").Split(',');
                    // Records with fewer than three fields are skipped rather than parsed.
                    if (ssa.Length < 3) continue;

                    TopAccessDepartment t = new TopAccessDepartment(int.Parse(ssa[0]), device);
                    t.Name = ssa[1].Trim();
                    t.Code = int.Parse(ssa[2]);
                    yield return t;
                }
            }
        }

        // Returns a department with the specified code or null if not found.
        public static TopAccessDepartment Load(int code, TopAccessDevice device)
        {
            // Returns the first department whose code matches.
            foreach (TopAccessDepartment dept in device.Departments)
                if (dept.Code == code)
                    return dept;

            return null;
        }
        
        // Will create a department with the specified code if it doesn't exist.
        public static TopAccessDepartment Load(string name, int code, bool createIfNotExists, TopAccessDevice device)
        {
            foreach (TopAccessDepartment dept in device.Departments)
                if (dept.Code == code)
                {
                    // A name mismatch with createIfNotExists renames and saves the department;
                    // without the flag, the method returns null even though the code exists.
                    if (dept.Name != name)
                        if (createIfNotExists)
                        {
                            dept.Name = name;
                            dept.Save();
                        }
                        else
                            return null;

                    return dept;
                }

            if (createIfNotExists)
            {
                Create(name, code, device);
                // The recursive call passes false, so it cannot create again; it returns the new
                // department or null.
                return Load(name, code, false, device);
            }

            return null;
        }

        public static void Create(string name, int code, TopAccessDevice device)
        {
            if (code.ToString().Length != 5)
                throw new ArgumentOutOfRangeException("The department code must include five digits.", "code");

            StringBuilder sb = new StringBuilder("DEPTNO=0");

            sb.Append("&DEPTNAME=");
            sb.Append(Uri.EscapeDataString(name ?? ""));
            sb.Append("&DEPTCODE=");
            sb.Append(code);
            sb.Append("&DEPTFULLCOLORLIMIT=0&DEPTLIMIT=0");

            CookieList cl = TopAccessWeb.Login(device.Address, device.Password);
            string resp = TopAccessWeb.Post(device.Address, "USERMGMNT/CONFIRM_CREATE_EDIT/DEPT/CreateDept", sb.ToString(), cl);
            TopAccessWeb.Logout(device.Address, cl);

            // The device signals a rejected post through this script marker, and the code treats
            // it as a duplicate code.
            if (resp.IndexOf("var gsSuccess = \"FAIL\"") != -1)
                throw new ApplicationException("Another department with the same code already exists.");
        }
    }
}
