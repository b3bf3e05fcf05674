// The MFP's address books over the device's MJL protocol: the scan-to-e-mail address book
// (MjlEmailBook) and the fax phone book (MjlFaxBook), each a CSV book of entries and a CSV book
// of groups. The layout is the one that ConfigureDevices reads and writes: an entry is
// RecordID, ID (three digits), name, an empty column, address; a group is RecordID, ID (two
// digits), name, the members' RecordIDs joined by ';'. The header lines' field names are not in
// the code and were chosen here. Reading and writing the books on the device goes over the MJL
// protocol, which the code does not show: those members are a stand-in that throws
// NotSupportedException.
using System;

namespace OBTAVEL.Web
{
    public abstract class MjlMfpBook : IDisposable
    {
        protected readonly string address;

        protected MjlMfpBook(string address)
        {
            this.address = address;
        }

        public int ItemIdIndex { get { return 1; } }
        public int ItemNameIndex { get { return 2; } }
        public int ItemAddressIndex { get { return 4; } }
        public string ItemIdPrefix { get { return ""; } }
        public int ItemIdLength { get { return 3; } }

        public int GroupIdIndex { get { return 1; } }
        public int GroupNameIndex { get { return 2; } }
        public int GroupMemberIndex { get { return 3; } }
        public string GroupIdPrefix { get { return ""; } }
        public int GroupIdLength { get { return 2; } }

        public abstract string BookHeader { get; }
        public string GroupHeader { get { return "RecordID,ID,Name,Members\r\n"; } }

        public string GetBook() { throw NotAvailable(); }
        public bool EditItems(string csvFieldNames, string[] arrCsvFieldValues) { throw NotAvailable(); }
        public bool AddItems(string csvFieldNames, string[] arrCsvFieldValues) { throw NotAvailable(); }
        public bool DeleteItems(string[] recordIDs) { throw NotAvailable(); }

        public string GetGroups() { throw NotAvailable(); }
        public bool EditGroups(string csvFieldNames, string[] arrCsvFieldValues) { throw NotAvailable(); }
        public bool AddGroups(string csvFieldNames, string[] arrCsvFieldValues) { throw NotAvailable(); }
        public bool DeleteGroups(string[] recordIDs) { throw NotAvailable(); }

        public void Dispose()
        {
        }

        private NotSupportedException NotAvailable()
        {
            return new NotSupportedException("The address book of " + address
                + " is read and written over the device's MJL protocol, which is not available here.");
        }
    }

    public class MjlEmailBook : MjlMfpBook
    {
        public MjlEmailBook(string address) : base(address) { }

        public override string BookHeader { get { return "RecordID,ID,Name,,EmailAddress\r\n"; } }
    }

    public class MjlFaxBook : MjlMfpBook
    {
        public MjlFaxBook(string address) : base(address) { }

        public override string BookHeader { get { return "RecordID,ID,Name,,FaxNumber\r\n"; } }
    }
}
