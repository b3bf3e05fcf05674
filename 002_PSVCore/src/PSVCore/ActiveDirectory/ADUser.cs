/*
 * Wraps one directory user entry. It copies the account name, display name, mail and group list
 * when constructed, and reads the disabled and locked bits from two account-control attributes.
 * Multi-valued attributes arrive from ADUtil.GetPropertyValue as one "; "-joined string, which
 * ADUserGroupCollection.Parse splits back into group names. Custom attributes that hold name=value
 * lines are parsed only on request and cached per attribute name. Their collection's indexers give
 * null or a default, rather than throwing, for missing or unparsable entries.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Management;

namespace PSVCore.ActiveDirectory
{
    public class ADUser
    {
        private string _FQDomainName;
        private string _NTDomainName;
        private string _UserName;
        public bool isDisabled = false;
        public bool isLocked = false;

        private ADUserGroupCollection _UserGroups;

        private Dictionary<string, ADCustomPropertyCollection> _CustomProperties;
        private DirectoryEntry _DirectoryEntry;

        internal ADUser(DirectoryEntry entry, string domainName, string ntDomainName)
        {
            _DirectoryEntry = entry;
            _FQDomainName = domainName;
            _NTDomainName = ntDomainName.RemoveTrailing('\\');
            _UserName = ADUtil.GetPropertyValue(entry, "sAMAccountName");
            DisplayName = ADUtil.GetPropertyValue(entry, "displayName");
            Email = ADUtil.GetPropertyValue(entry, "mail");
            _UserGroups = ADUserGroupCollection.Parse(ADUtil.GetPropertyValue(entry, "memberOf"));

            ReadDisabledAndLocked(entry);
        }

        private void ReadDisabledAndLocked(DirectoryEntry entry)
        {
            int userFlags = Convert.ToInt32(entry.Properties["userAccountControl"][0]);
            // Bit 0x0002 is the account-disabled flag, e.g. a value of 514 (512 + 2) reads as
            // disabled. Bit 0x0010 of the computed flags is the lockout flag.
            isDisabled = (userFlags & 0x0002) == 2;
            // The computed control attribute is built by the directory and is returned only when
            // asked for explicitly, so it is loaded into the property cache before it is read.
            entry.RefreshCache(new[] {"msDS-User-Account-Control-Computed"});
            int computedFlags = Convert.ToInt32(entry.Properties["msDS-User-Account-Control-Computed"].Value);
            // A computed value of 16, or 528 (512 + 16), reads as locked; 512 alone reads as not
            // locked.
            isLocked = (computedFlags & 0x0010) == 16;

        }

        public string FQDomainName
        {
            get { return _FQDomainName; }
        }

        public string NTDomainName
        {
            get { return _NTDomainName; }
        }

        public string UserName
        {
            get { return _UserName; }
        }

        public string DisplayName { get; set; }

        public string Email { get; set; }

        public ADUserGroupCollection UserGroups
        {
            get { return _UserGroups; }
        }

        /// <summary>
        /// Each attribute is parsed at most once per user. Later calls for the same name return the
        /// same cached collection, so edits made to it persist and directory changes after the
        /// first call are not seen.
        /// </summary>
        public ADCustomPropertyCollection GetCustomProperties(string customPropertyField)
        {
            if (_CustomProperties == null)
            {
                _CustomProperties = new Dictionary<string, ADCustomPropertyCollection>();
            }

            if (!_CustomProperties.ContainsKey(customPropertyField))
            {
                _CustomProperties[customPropertyField] = ADCustomPropertyCollection.Parse(
                    ADUtil.GetPropertyValue(DirectoryEntry, customPropertyField));
            }

            return _CustomProperties[customPropertyField];
        }

        public override string ToString()
        {
            return NTDomainName + @"\" + UserName;
        }

        public string ToString(bool includeDisplayName)
        {
            if (includeDisplayName)
            {
                // The " (Display Name)" suffix is added only when a display name is present;
                // otherwise the result matches ToString().
                return NTDomainName + @"\" + UserName +
                       (!string.IsNullOrEmpty(DisplayName) ? " (" + DisplayName + ")" : "");
            }
            return ToString();
        }

        public DirectoryEntry DirectoryEntry
        {
            get { return _DirectoryEntry; }
        }
    }

    public sealed class ADCustomPropertyCollection : Dictionary<string, string>
    {
        private ADCustomPropertyCollection()
        {
        }

        /// <summary>
        /// This hides the base indexer, so a missing key reads as null instead of throwing. A
        /// reference typed as Dictionary&lt;string, string&gt; still gets the throwing base
        /// indexer.
        /// </summary>
        public string this[string propertyName]
        {
            get { return ContainsKey(propertyName) ? base[propertyName] : null; }
            set { base[propertyName] = value; }
        }

        /// <summary>
        ///   Returns the typed property value, or null, if the property
        ///   is not found.
        /// </summary>
        public object this[string propertyName, Type propertyType]
        {
            get
            {
                // A missing value returns null before the type is checked, so an unsupported type
                // throws only when a value exists.
                if (this[propertyName] == null || propertyType == typeof (string))
                {
                    return this[propertyName];
                }
                else if (propertyType == typeof (int))
                {
                    int n;
                    if (Int32.TryParse(this[propertyName], out n))
                    {
                        return n;
                    }
                    return null;
                }
                else if (typeof (Enum).IsAssignableFrom(propertyType))
                {
                    try
                    {
                        // Parsing ignores case and also accepts numeric text. For "99" with no
                        // matching named member, ToString stays "99" and the check below returns
                        // null. A number that matches a member comes back as that member.
                        var ret = Enum.Parse(propertyType, this[propertyName], true);
                        int n;
                        return Int32.TryParse(ret.ToString(), out n)
                                   ? null
                                   : ret; // don't return enums that are equal to a number
                    }
                    catch
                    {
                        return null;
                    }
                }
                else
                {
                    throw new ArgumentException("Property type not supported.", "propertyType");
                }
            }
        }

        /// <summary>
        ///   Returns a default value for a property if the property is not found.
        /// </summary>
        public object this[string propertyName, object defaultValue]
        {
            get
            {
                if (defaultValue == null)
                {
                    // With no default there is no type to convert to, so the raw string or null is
                    // returned.
                    return this[propertyName];
                }

                // The default's runtime type picks the conversion. A default of 5 with stored
                // "abc" yields 5, and stored "7" yields 7. A default of an unsupported type throws
                // when the key holds a value.
                return this[propertyName, defaultValue.GetType()] ?? defaultValue;
            }
        }

        public static ADCustomPropertyCollection Parse(string customPropertyList)
        {
            var col = new ADCustomPropertyCollection();

            if (!string.IsNullOrEmpty(customPropertyList))
            {
                foreach (string line in customPropertyList.Split(new[] {'\r', '\n'}, StringSplitOptions.RemoveEmptyEntries))
                {
                    // Each line is split only at its first '=' and empty parts are dropped. So
                    // "a=b=c" stores "a" with value "b=c", "key=" stores "key" with null, "=x"
                    // stores "x" with null, and a bare "=" is skipped. A repeated key keeps its
                    // last value.
                    string[] val = line.Split(new[] {'='}, 2, StringSplitOptions.RemoveEmptyEntries);
                    if (val.Length != 0)
                    {
                        if (val.Length == 1)
                        {
                            col[val[0]] = null;
                        }
                        else
                        {
                            col[val[0]] = val[1];
                        }
                    }
                }
            }
            return col;
        }

        public bool ContainsKeys(string[] keys)
        {
            // True only when every key is present; an empty array gives true.
            if (keys == null) throw new ArgumentNullException("keys");

            foreach (string key in keys)
            {
                if (!ContainsKey(key))
                {
                    return false;
                }
            }
            return true;
        }
    }

    public sealed class ADUserGroupCollection : List<string>
    {
        private ADUserGroupCollection()
        {
        }

        public static ADUserGroupCollection Parse(string userGroupList)
        {
            var l = new ADUserGroupCollection();

            if (!string.IsNullOrEmpty(userGroupList))
            {
                // Splits on line breaks and semicolons and trims each piece, which undoes the "; "
                // joins made by ADUtil.GetPropertyValue. Order and duplicates are kept.
                string[] parts = userGroupList.Split(new[] {'\r', '\n', ';'}, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < parts.Length; i++)
                {
                    l.Add(parts[i].Trim());
                }
            }

            return l;
        }

        public override string ToString()
        {
            return string.Join("; ", ToArray()).TrimEnd();
        }
    }
}
