// Stand-in for the MFP's MJL protocol as the scan profiles page (ConfigureMFPs) calls it: the
// device's scan profiles read as CSV (a header line of field names, then one line a profile,
// RecordID first), edited, added and deleted. The protocol itself is not in the code, so every
// call throws NotSupportedException.
using System;

namespace OBTAVEL.Web
{
    public static class MJL
    {
        public static string GetScanProfiles(string address) { throw NotAvailable(address); }

        public static bool EditScanProfiles(string address, string csvFieldNames, string[] arrCsvFieldValues)
        {
            throw NotAvailable(address);
        }

        public static bool AddScanProfiles(string address, string csvFieldNames, string[] arrCsvFieldValues)
        {
            throw NotAvailable(address);
        }

        public static bool DeleteScanProfile(string address, string recordId) { throw NotAvailable(address); }

        private static NotSupportedException NotAvailable(string address)
        {
            return new NotSupportedException("The scan profiles of " + address
                + " are read and written over the device's MJL protocol, which is not available here.");
        }
    }
}
