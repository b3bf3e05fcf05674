/*
 * Wraps a computer found in the directory, keeping its directory entry, the domain it was found in
 * and a short name that is also its display text.
 */
using System.DirectoryServices;

namespace PSVCore.ActiveDirectory
{
    public class ADComputer
    {
        private DirectoryEntry _DirectoryEntry;

        private ADDomain _Domain;

        private string _Name;

        public ADComputer(DirectoryEntry computer, ADDomain domain)
        {
            _DirectoryEntry = computer;
            _Domain = domain;
            // The first three characters of the entry name are dropped, so an entry named
            // "CN=PC01" gives "PC01"; a name shorter than three characters makes Substring throw.
            _Name = computer.Name.Substring(3);
        }

        /// <summary>
        /// Builds a computer from a bare name only, so DirectoryEntry stays null for objects made
        /// this way.
        /// </summary>
        public ADComputer(string name, ADDomain domain)
        {
            _Name = name;
            _Domain = domain;
        }

        public DirectoryEntry DirectoryEntry
        {
            get { return _DirectoryEntry; }
        }

        public ADDomain Domain
        {
            get { return _Domain; }
        }

        public string Name
        {
            get { return _Name; }
        }

        public override string ToString()
        {
            return _Name;
        }
    }
}
