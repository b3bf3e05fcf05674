// Replacement for the NameTranslate object of the Active DS type library (ActiveDs, a Windows COM
// library that no registry serves), written from its one caller (ADUtil.GetNTDomainName): it
// turns a distinguished name (type 1, RFC 1779) into the NT4 form "DOMAIN\name" (type 3) by
// reading the domain's NetBIOS name from its crossRef object over LDAP (System.DirectoryServices).
using System;
using System.Collections.Generic;
using System.DirectoryServices;

namespace ActiveDs
{
    public class NameTranslateClass
    {
        const int ADS_NAME_TYPE_1779 = 1;
        const int ADS_NAME_TYPE_NT4 = 3;

        string server;
        string dn;

        /// <summary>
        /// Binds to a domain, server or global catalog (initType 1, 2 or 3) named by name.
        /// </summary>
        public void Init(int initType, string name)
        {
            server = name;
        }

        public void Set(int nameType, string name)
        {
            if (nameType != ADS_NAME_TYPE_1779)
                throw new NotSupportedException("Only distinguished names (type 1) can be set.");
            dn = name;
        }

        public string Get(int nameType)
        {
            if (nameType == ADS_NAME_TYPE_1779)
                return dn;
            if (nameType != ADS_NAME_TYPE_NT4)
                throw new NotSupportedException("Only types 1 and 3 can be read.");

            // The domain part of the name: its DC= components.
            List<string> dcs = new List<string>();
            foreach (string part in dn.Split(','))
                if (part.Trim().StartsWith("DC=", StringComparison.OrdinalIgnoreCase))
                    dcs.Add(part.Trim());
            string domainDn = string.Join(",", dcs.ToArray());

            string prefix = "LDAP://" + (string.IsNullOrEmpty(server) ? "" : server + "/");
            string netbios;
            using (DirectoryEntry rootDse = new DirectoryEntry(prefix + "RootDSE"))
            using (DirectoryEntry partitions = new DirectoryEntry(prefix + "CN=Partitions," + rootDse.Properties["configurationNamingContext"].Value))
            using (DirectorySearcher ds = new DirectorySearcher(partitions, "(&(objectClass=crossRef)(nCName=" + domainDn + "))", new string[] { "nETBIOSName" }))
            {
                SearchResult sr = ds.FindOne();
                if (sr == null)
                    throw new ArgumentException("No domain found for " + dn);
                netbios = (string)sr.Properties["nETBIOSName"][0];
            }

            if (string.Equals(domainDn, dn.Replace(", ", ","), StringComparison.OrdinalIgnoreCase))
                return netbios + "\\";
            using (DirectoryEntry de = new DirectoryEntry(prefix + dn))
                return netbios + "\\" + de.Properties["sAMAccountName"].Value;
        }
    }
}
