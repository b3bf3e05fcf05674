// Plain device stand-in for the MFP's MJL protocol as the scan profiles page (ConfigureMFPs) calls
// it: the device's scan profiles, read as CSV (a header line of field names, then one line a
// profile, RecordID first), edited, added and deleted. The protocol itself is not in the code: the
// stand-in keeps each device's profiles in Data\Devices\<address>\ScanProfiles.csv (MfpDeviceFiles)
// and answers only for an address whose folder exists. The device numbers its profiles: the page
// sends a RecordID as "00", "01", ... and looks records up by the number ("0", "1"), so a RecordID
// is kept as its number. An edit writes a profile whether or not the device holds it (the page sets
// its templates so); an add refuses a RecordID that the device holds.
using System;

namespace OBTAVEL.Web
{
    public static class MJL
    {
        const string table = "ScanProfiles";
        const string emptyHeader = "RecordID\r\n";

        public static string GetScanProfiles(string address)
        {
            return MfpDeviceFiles.Read(address, table, emptyHeader);
        }

        public static bool EditScanProfiles(string address, string csvFieldNames, string[] arrCsvFieldValues)
        {
            return MfpDeviceFiles.Write(address, table, emptyHeader, csvFieldNames, arrCsvFieldValues, false, RecordNumber);
        }

        public static bool AddScanProfiles(string address, string csvFieldNames, string[] arrCsvFieldValues)
        {
            return MfpDeviceFiles.Write(address, table, emptyHeader, csvFieldNames, arrCsvFieldValues, true, RecordNumber);
        }

        public static bool DeleteScanProfile(string address, string recordId)
        {
            return MfpDeviceFiles.Delete(address, table, emptyHeader, new string[] { recordId }, RecordNumber);
        }

        static string RecordNumber(string recordId)
        {
            int i;
            return int.TryParse(recordId, out i) ? i.ToString() : recordId.Trim();
        }
    }
}
