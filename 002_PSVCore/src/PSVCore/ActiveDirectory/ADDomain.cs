/*
 * Wraps a directory Domain for display and caches its NT-style name. The name is looked up through
 * ADUtil the first time NTName is read, and later reads reuse it. Setting NTName replaces the
 * cached value directly.
 */
using System.DirectoryServices.ActiveDirectory;

namespace PSVCore.ActiveDirectory
{
    public class ADDomain
    {
        private Domain _Domain;

        private string _Name;
        private string _NTName;

        public ADDomain(Domain domain)
        {
            _Name = domain.Name;
            _Domain = domain;
        }

        public Domain Domain
        {
            get { return _Domain; }
        }

        public string Name
        {
            get { return _Name; }
        }

        /// <summary>
        ///   Get the Windows NT form of this domain.
        /// </summary>
        public string NTName
        {
            get
            {
                // Null means no lookup has happened yet. A failed lookup stores an empty string,
                // so it is not retried on later reads.
                if (_NTName == null)
                {
                    try
                    {
                        _NTName = ADUtil.GetNTDomainName(_Domain);
                    }
                    catch
                    {
                        _NTName = string.Empty;
                    }
                }
                return _NTName;
            }
            // Assigning null makes the next read run the lookup again.
            set { _NTName = value; }
        }

        public override string ToString()
        {
            return _Name;
        }
    }
}
