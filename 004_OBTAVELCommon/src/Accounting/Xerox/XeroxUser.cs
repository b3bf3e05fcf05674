using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace OBTAVEL.Common.Accounting.Xerox
{
    /// <summary>
    /// Represents a user account on the device with a name and an optional mono quota, which is
    /// applied as both its print and copy limit. Users are read by scraping the accounts page
    /// script and written by form posts. Index -1 marks an object that is not yet on the device,
    /// and Save picks create or update from it.
    /// </summary>
    public class XeroxUser : IPrinterDeviceUser
    {
        public int Index { get { return _Index; } }
        public string ID { get { return _ID; } }
        public XeroxDevice Device { get { return _Device; } }

        private int _Index;
        private string _ID;
        private XeroxDevice _Device;

        public string Name { get; set; }
        public bool? QuotaMonoEnforced { get; set; }
        public int QuotaMono { get; set; }

        /// <summary>
        /// Starts with Index -1, so Save creates it.
        /// </summary>
        public XeroxUser(string id, XeroxDevice device)
        {
            _Index = -1;
            _ID = id;
            _Device = device;
        }

        public XeroxUser(int index, string id, XeroxDevice device)
        {
            _Index = index;
            _ID = id;
            _Device = device;
        }

        public void Save(object deviceParams)
        {
            if (Index >= 0)
            {
                Update();
                return;
            }
            Create();
        }

        private void Update()
        {
            System.Text.StringBuilder postBuilder = new System.Text.StringBuilder();
            postBuilder.Append("XSA_USER_INDEX=");
            postBuilder.Append(Index);
            postBuilder.Append("&XSA_USER_NAME=");
            postBuilder.Append(Name);

            // When the quota is enforced, both print and copy limits get QuotaMono; otherwise both
            // get the same fixed large value. Example: QuotaMono 70 posts
            // XSA_PRINT_LIMIT=70&XSA_COPY_LIMIT=70.
            if (QuotaMonoEnforced != null && QuotaMonoEnforced.Value)
            {
                postBuilder.Append(String.Format("&XSA_PRINT_LIMIT={0}&XSA_COPY_LIMIT={0}", QuotaMono));
            }
            else
            {
                postBuilder.Append("&XSA_PRINT_LIMIT=16000000&XSA_COPY_LIMIT=16000000");
            }

            // Management Access + Scan limit
            postBuilder.Append("&XSA_MANG_ACCESS=OFF&XSA_SCAN_LIMIT=16000000");

            XeroxWeb.Post(Device.Address, XeroxWeb.Page.UserSave, 
                postBuilder.ToString(), Device.Password);
        }

        private void Create()
        {
            System.Text.StringBuilder postBuilder = new System.Text.StringBuilder();

            // Check if user exists
            foreach (XeroxUser user in Load(Device))
            {
                // The device user list is fetched and scanned first, so a duplicate ID throws
                // before anything is posted.
                if (user.ID == ID)
                {
                    throw new InvalidOperationException("Another user account with the same ID already exists in the device.");
                }
            }

            postBuilder.Append("XSA_USER_ID=");
            postBuilder.Append(ID);
            postBuilder.Append("&XSA_USER_NAME=");
            // A null name is replaced by a fixed placeholder, and spaces become "+" as in form
            // encoding.
            postBuilder.Append((Name ?? "??").Replace(" ", "+"));

            if (QuotaMonoEnforced != null && QuotaMonoEnforced.Value)
            {
                postBuilder.Append(String.Format("&XSA_PRINT_LIMIT={0}&XSA_COPY_LIMIT={0}", QuotaMono));
            }
            else
            {
                // A null flag is settled to false, so after creation the object reports the quota
                // as not enforced.
                QuotaMonoEnforced = false;
                postBuilder.Append("&XSA_PRINT_LIMIT=16000000&XSA_COPY_LIMIT=16000000");
            }

            // Management Access + Scan limit
            postBuilder.Append("&XSA_MANG_ACCESS=OFF&XSA_SCAN_LIMIT=16000000");

            // Create
            XeroxWeb.Post(Device.Address, XeroxWeb.Page.UserCreate, 
                postBuilder.ToString(), Device.Password);
        }

        public void Delete(object deviceParams)
        {
            // Deletes by device index, as read from the accounts page.
            Delete(Index, Device);            
        }

        public static void Delete(int index, XeroxDevice device)
        {
            XeroxWeb.Post(device.Address, XeroxWeb.Page.UserDelete, 
                "delIndex=" + index, device.Password);
        }

        public static IEnumerable<XeroxUser> Load(XeroxDevice device)
        {
            foreach (Match match in Regex.Matches(
                XeroxWeb.Get(device.Address, XeroxWeb.Page.Users, device.Password),
                @"accountsTable\[[0-9]+\]=new\sAddEntry\((?<user>[\"",.?\s\w]*)\);"))
            {
                // Each enumeration fetches the accounts page again and yields one user per
                // accountsTable entry, in page order.
                yield return LoadFromMatch(match, device);
            }
        }

        public static XeroxUser Load(string id, XeroxDevice device)
        {
            foreach (XeroxUser u in Load(device))
            {
                // Returns the first user whose ID matches exactly, or null when none does.
                if (u.ID == id)
                {
                    return u;
                }
            }
            return null;
        }

        private static XeroxUser LoadFromMatch(Match match, XeroxDevice device)
        {
            // Quotes are stripped and fields are split by comma into index, ID and name. Example:
            // "4","1001","Sales" yields index 4, ID "1001" and name Sales; the ID stays a string.
            string[] a = match.Groups["user"].Value.Replace("\"", "").Split(',');
            return new XeroxUser(int.Parse(a[0]), a[1], device)
            {
                Name = a[2]
            };
        }
    }
}
