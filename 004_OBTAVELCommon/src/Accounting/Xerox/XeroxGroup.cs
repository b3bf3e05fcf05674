using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace OBTAVEL.Common.Accounting.Xerox
{
    /// <summary>
    /// Represents a group account on the device; groups are read by scraping the groups page script
    /// and changed through form posts that identify the group by its device index. Load(name,
    /// createIfNotExists) searches the groups by name and can create one with the next free ID. It
    /// then reloads that group, so the returned object carries the index the device assigned.
    /// </summary>
    public class XeroxGroup
    {
        public int Index { get { return _Index; } }
        public int ID { get { return _ID; } }
        public XeroxDevice Device { get { return _Device; } }

        private int _Index;
        private int _ID;
        private XeroxDevice _Device;

        public string Name { get; set; }
        public bool IsDefault { get { return _IsDefault; } }
        private bool _IsDefault;

        public XeroxGroup(int index, int id, bool isDefault, XeroxDevice device)
        {
            _Index = index;
            _ID = id;
            _IsDefault = isDefault;
            _Device = device;
        }

        public void SetDefault()
        {
            // Posts only the index and marks this object default; other group objects already
            // loaded keep their old IsDefault value.
            XeroxWeb.Post(Device.Address, XeroxWeb.Page.GroupSetDefault, 
                "XSA_GRP_INDEX=" + Index, Device.Password);
            _IsDefault = true;
        }

        public void Save()
        {
            XeroxWeb.Post(Device.Address, XeroxWeb.Page.GroupSave, 
                "XSA_GROUP_ACCOUNT_NAME=" + Name + "&XSA_GROUP_ACCOUNT_INDEX=" + Index, Device.Password);
        }

        public void Delete()
        {
            XeroxWeb.Post(Device.Address, XeroxWeb.Page.GroupDelete, 
                "delIndex=" + Index, Device.Password);
        }

        public static IEnumerable<XeroxGroup> Load(XeroxDevice device)
        {
            foreach (Match match in Regex.Matches(
                XeroxWeb.Get(device.Address, XeroxWeb.Page.Groups, device.Password),
                @"grpAccountsTable\[[0-9]+\]=new\sAddGrpEntry\((?<group>[\"",.?\s\w]*)\);"))
            {
                yield return LoadFromMatch(match, device);
            }
        }

        public static XeroxGroup Load(string name, bool createIfNotExists, XeroxDevice device)
        {
            // A null or empty name is replaced by a fixed placeholder name before searching.
            if (String.IsNullOrEmpty(name))
            {
                // Default Group Name
                name = "??";
            }

            List<int> ids = new List<int>();
            foreach (XeroxGroup g in Load(device))
            {
                if (g.Name == name)
                {
                    return g;
                }
                else
                {
                    ids.Add(g.ID);
                }
            }

            if (createIfNotExists)
            {
                // A new group takes one more than the highest ID seen. Example: IDs 3, 1 and 5
                // give 6; no groups gives 1.
                ids.Sort();
                return Create(ids.Count > 0 ? ids[ids.Count - 1] + 1 : 1, name, device);
            }
            else
            {
                return null;
            }
        }

        private static XeroxGroup LoadFromMatch(Match match, XeroxDevice device)
        {
            // Quotes are stripped and fields are split by comma into index, ID, name, then "1" for
            // the default group. Example: "2","5","Sales","1" yields index 2, ID 5, name Sales,
            // default.
            string[] a = match.Groups["group"].Value.Replace("\"", "").Split(',');
            return new XeroxGroup(int.Parse(a[0]), int.Parse(a[1]), a[3] == "1", device)
            {
                Name = a[2]
            };
        }

        private static XeroxGroup Create(int id, string name, XeroxDevice device)
        {
            // Spaces in the name are sent as "+", as in form encoding.
            XeroxWeb.Post(device.Address, XeroxWeb.Page.GroupCreate,
                "XSA_GROUP_ACCOUNT_ID=" + id + "&XSA_GROUP_ACCOUNT_NAME=" + (name ?? "").Replace(" ", "+"), device.Password);

            // Reloading with createIfNotExists false fetches the device-assigned index without
            // creating again; a group still missing after the post raises an exception.
            XeroxGroup group = Load(name, false, device);
            if (group == null)
            {
                throw new ApplicationException("Failed to create new group.");
            }
            return group;
        }
    }
}
