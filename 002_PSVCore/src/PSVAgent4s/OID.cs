/*
 * Gathers the SNMP object identifiers used by the agent's queries as named string constants, and
 * maps a small fixed set of identifiers to display names.
 */
namespace PSVAgent4s
{
    public class OID
    {
        public const string okiTotalPages = "1.3.6.1.4.1.2001.1.1.1.1.100.1.1.1.3.1";
        public const string okiModelName = "1.3.6.1.4.1.2001.1.1.1.1.1.3530.0";
        public const string sysMacAddress = "1.3.6.1.2.1.2.2.1.6.1";
        public const string sysMacAddress2 = "1.3.6.1.2.1.2.2.1.6.2";
        public const string printerManufacturer = "1.3.6.1.2.1.43.8.2.1.14.1.1";
        public const string printerDeviceDesc = "1.3.6.1.2.1.25.3.2.1.3.1";
        public const string lexmarkModelName = "1.3.6.1.4.1.641.2.1.2.1.2.1";
        /// <summary>
        /// Holds the same OID string as printerDeviceDesc, so both constants address one object.
        /// </summary>
        public const string SystemModel = "1.3.6.1.2.1.25.3.2.1.3.1";
        public const string SystemVendor = "1.3.6.1.2.1.43.9.2.1.8.1.1";
        public const string TtecTotalPages = "1.3.6.1.4.1.1129.2.3.50.1.3.21.6.1.2.1.4";
        /// <summary>
        /// Matches the exact OID text, with no prefix matching. An unlisted OID comes back
        /// unchanged, and a null argument falls to the default branch and returns null, so the
        /// result can be shown wherever the input could.
        /// </summary>
        public static string oidToName(string oid)
        {
            switch (oid)
            {
                case "1.3.6.1.2.1.1.1.0": return "sysDescr";
                case "1.3.6.1.2.1.1.2.0": return "sysObjectID";
                case "1.3.6.1.2.1.1.3.0": return "sysUpTime";
                case "1.3.6.1.2.1.1.4.0": return "sysContact";
                case "1.3.6.1.2.1.1.5.0": return "sysName";
                case "1.3.6.1.2.1.1.6.0": return "sysLocation";
                case "1.3.6.1.2.1.1.7.0": return "sysServices";
                case "1.3.6.1.6.3.1.1.5.1": return "coldStart";
                case "1.3.6.1.6.3.1.1.5.2": return "warmStart";
                case "1.3.6.1.6.3.1.1.5.3": return "linkDown";
                case "1.3.6.1.6.3.1.1.5.4": return "linkUp";
                case "1.3.6.1.6.3.1.1.5.5": return "authenticationFailure";
                default:
                    return oid;
            }
        }
    }
}
