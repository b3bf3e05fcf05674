using PSVCore;

namespace OBTAVEL.Web
{
    /// <summary>
    /// The data points (VarVal keys) that the status page reads and queries: the printer's on-line
    /// state (TRUE/FALSE, the key that PJL's ONLINE fills), its system name and vendor status message.
    /// </summary>
    public static class SNMP
    {
        public const int dpOnline = 124;
        public const int dpSystemName = (int)DDK.SystemName;
        public const int dpVendorStatusMsg = (int)DDK.VendorStatusMsg;
    }

    /// <summary> The status page's query parameters, each named as its member. </summary>
    public static class Params
    {
        public const string stsMsg = "stsMsg";
        public const string Empty = "Empty";
    }
}
