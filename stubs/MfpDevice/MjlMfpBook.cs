// The MFP's address books over the device's MJL protocol: the scan-to-e-mail address book
// (MjlEmailBook) and the fax phone book (MjlFaxBook), each a CSV book of entries and a CSV book
// of groups. The layout is the one that ConfigureDevices reads and writes: an entry is
// RecordID, ID (three digits), name, an empty column, address; a group is RecordID, ID (two
// digits), name, the members' RecordIDs joined by ';'. The header lines' field names are not in
// the code and were chosen here. The MJL protocol itself is not in the code: reading and writing
// the books is a plain device stand-in that keeps each device's books in
// Data\Devices\<address>\<Email|Fax><Book|Groups>.csv (MfpDeviceFiles), answering only for an
// address whose folder exists; a RecordID ("#000", "00") is kept as the caller gives it.
using System;

namespace OBTAVEL.Web
{
    public abstract class MjlMfpBook : IDisposable
    {
        protected readonly string address;
        readonly string bookName;

        protected MjlMfpBook(string address, string bookName)
        {
            this.address = address;
            this.bookName = bookName;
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

        public string GetBook() { return MfpDeviceFiles.Read(address, bookName + "Book", BookHeader); }
        public bool EditItems(string csvFieldNames, string[] arrCsvFieldValues) { return Write("Book", BookHeader, csvFieldNames, arrCsvFieldValues, false); }
        public bool AddItems(string csvFieldNames, string[] arrCsvFieldValues) { return Write("Book", BookHeader, csvFieldNames, arrCsvFieldValues, true); }
        public bool DeleteItems(string[] recordIDs) { return MfpDeviceFiles.Delete(address, bookName + "Book", BookHeader, recordIDs, AsGiven); }

        public string GetGroups() { return MfpDeviceFiles.Read(address, bookName + "Groups", GroupHeader); }
        public bool EditGroups(string csvFieldNames, string[] arrCsvFieldValues) { return Write("Groups", GroupHeader, csvFieldNames, arrCsvFieldValues, false); }
        public bool AddGroups(string csvFieldNames, string[] arrCsvFieldValues) { return Write("Groups", GroupHeader, csvFieldNames, arrCsvFieldValues, true); }
        public bool DeleteGroups(string[] recordIDs) { return MfpDeviceFiles.Delete(address, bookName + "Groups", GroupHeader, recordIDs, AsGiven); }

        public void Dispose()
        {
        }

        bool Write(string part, string header, string csvFieldNames, string[] arrCsvFieldValues, bool add)
        {
            return MfpDeviceFiles.Write(address, bookName + part, header, csvFieldNames, arrCsvFieldValues, add, AsGiven);
        }

        static string AsGiven(string recordId)
        {
            return recordId.Trim();
        }
    }

    public class MjlEmailBook : MjlMfpBook
    {
        public MjlEmailBook(string address) : base(address, "Email") { }

        public override string BookHeader { get { return "RecordID,ID,Name,,EmailAddress\r\n"; } }
    }

    public class MjlFaxBook : MjlMfpBook
    {
        public MjlFaxBook(string address) : base(address, "Fax") { }

        public override string BookHeader { get { return "RecordID,ID,Name,,FaxNumber\r\n"; } }
    }
}
