/*
 * Runs LDAP searches for user and computer accounts and wraps each hit in ADUser or ADComputer. It
 * also offers helpers for forest domains, NT-style domain names and flattened attribute values.
 * Every enumerator is an iterator, so no directory call happens until enumeration starts. Each
 * search copies its hits into a list inside the try block and disposes the searcher before
 * yielding, because C# forbids yield return inside a try block that has a catch clause. A
 * directory failure ends that domain's sequence empty instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.Runtime.InteropServices;

namespace PSVCore.ActiveDirectory
{
    public class ADUtil
    {
        public static IEnumerable<ADUser> GetUsers(string filter)
        {
            foreach (ADUser user in GetUsers(Domain.GetComputerDomain(), filter))
            {
                yield return user;
            }
        }

        /// <summary>
        /// Walks depth first: a domain's users come before those of its child domains, which are
        /// reached by recursing into Children.
        /// </summary>
        public static IEnumerable<ADUser> GetUsers(DomainCollection domains, string filter)
        {
            foreach (Domain domain in domains)
            {
                foreach (ADUser user in GetUsers(domain, filter))
                {
                    yield return user;
                }

                foreach (ADUser user in GetUsers(domain.Children, filter))
                {
                    yield return user;
                }
            }
        }

        public static IEnumerable<ADUser> GetUsers(Domain domain, string filter)
        {
            List<SearchResult> list = new List<SearchResult>();
            try
            {
                using (DirectoryEntry root = domain.GetDirectoryEntry())
                using (DirectorySearcher searcher = new DirectorySearcher(root,
                                          "(&(ObjectCategory=user)(sAMAccountType=805306368)" + (filter ?? "") + ")"))
                using (SearchResultCollection results = searcher.FindAll())
                {
                    foreach (SearchResult result in results)
                    {
                        list.Add(result);
                    }
                }
            }
            catch (ActiveDirectoryOperationException)
            {
                yield break;
            }
            catch (COMException)
            {
                yield break;
            }

            foreach (SearchResult result in list)
            {
                // The NT domain name is translated again for every user yielded.
                yield return new ADUser(result.GetDirectoryEntry(), domain.Name, GetNTDomainName(domain));
            }
        }

        public static IEnumerable<ADComputer> GetComputers(ADDomain domain, string filter)
        {
            List<SearchResult> list = new List<SearchResult>();
            try
            {
                using (DirectoryEntry root = domain.Domain.GetDirectoryEntry())
                using (DirectorySearcher searcher = new DirectorySearcher(root,
                                          "(&(ObjectCategory=computer)" + (filter ?? "") + ")"))
                using (SearchResultCollection results = searcher.FindAll())
                {
                    foreach (SearchResult result in results)
                    {
                        list.Add(result);
                    }
                }
            }
            catch (ActiveDirectoryOperationException)
            {
                yield break;
            }
            catch (COMException)
            {
                yield break;
            }

            foreach (SearchResult result in list)
            {
                yield return new ADComputer(result.GetDirectoryEntry(), domain);
            }
        }

        public static IEnumerable<ADDomain> GetDomains()
        {
            foreach (Domain domain in Forest.GetCurrentForest().Domains)
            {
                yield return new ADDomain(domain);
            }
        }

        public static string GetNTDomainName(Domain domain)
        {
            // Any failure in the name translation gives an empty string instead of an exception.
            try
            {
                ActiveDs.NameTranslateClass trans = new ActiveDs.NameTranslateClass();
                trans.Init(1, domain.Name);
                trans.Set(1, GetPropertyValue(domain.GetDirectoryEntry(), "distinguishedName"));
                return trans.Get(3).RemoveTrailing('\\');
            }
            catch
            {
                return "";
            }
        }

        public static string GetComputerNTDomainName()
        {
            return GetNTDomainName(Domain.GetComputerDomain());
        }

        public static string GetCurrentNTDomainName()
        {
            // Uses the domain of the current security context, whereas GetComputerNTDomainName
            // uses the machine's domain.
            return GetNTDomainName(Domain.GetCurrentDomain());
        }

        public static string GetPropertyValue(DirectoryEntry entry, string name)
        {
            var adVals = entry.Properties[name];
            string val = null;
            // Values are joined with "; ", so mail values "a" and "b" give "a; b". Null is
            // returned when the attribute has no values.
            foreach (object value in adVals)
            {
                if (!string.IsNullOrEmpty(val))
                {
                    val += "; ";
                }

                string strVal = value.ToString();
                if (name == "memberOf")
                {
                    // Each memberOf DN is cut to the text from its fourth character up to the
                    // first ",CN=", so "CN=Admins,CN=Users,DC=x" gives "Admins". A DN with no
                    // later ",CN=", such as one under an OU, is kept whole.
                    int i = strVal.IndexOf(",CN=");
                    if (i > 0)
                    {
                        strVal = strVal.Substring(3, i - 3);
                    }
                }
                val += strVal;
            }
            return val;
        }
    }
}
