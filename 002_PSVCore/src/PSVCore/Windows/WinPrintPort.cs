using Microsoft.Win32;

//****************************************************** TCP Port Registry Settings *******************************
// Registry path: HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\Print\Monitors\Standard TCP/IP Port\Ports\
// For each port you'll find a sub-key in this format:
// HostName REG_SZ hostname
// IPAddress REG_DWORD hostip
// PortNumber REG_DWORD 00002382 (hex only)
// Protocol REG_DWORD 00000002 (1 for RAW, 2 for LPR)
// SNMP Enabled REG_DWORD 00000000

namespace PSVCore.Windows
{
    /// <summary>
    /// Values for one Standard TCP/IP printer port sub-key, matching the registry layout described
    /// above.
    /// </summary>
    internal class WinPrintPort
    {
        public string name;
        public string HostName;
        /// <summary>
        /// Held as a string although the registry value is listed as a DWORD.
        /// </summary>
        public string IpAddress; // dword
        public int PortNumber;   // dword
        public int Protocol;     // dword
        public int SnmpEnabled; // dword

        /// <summary>
        /// Value names must match the registry names exactly, including the space in "SNMP
        /// Enabled".
        /// </summary>
        WinRegKey TcpPort2RegKey() {
            WinRegKey ret = new WinRegKey()
                .AddVal("HostName", RegistryDataType.REG_SZ, HostName)
                .AddVal("IPAddress", RegistryDataType.REG_DWORD, IpAddress)
                .AddVal("PortNumber", RegistryDataType.REG_DWORD, PortNumber)
                .AddVal("Protocol", RegistryDataType.REG_DWORD, Protocol)
                .AddVal("SNMP Enabled", RegistryDataType.REG_DWORD, SnmpEnabled);
            return ret;
        }

        /// <summary>
        /// Only name, HostName and IpAddress are filled; PortNumber, Protocol and SnmpEnabled stay
        /// 0. GetVal returns null for a missing value, which makes the .value access throw.
        /// </summary>
        public static WinPrintPort ReadTcpPort(string name)
        {
            string path = name;
            WinRegKey wrk = WinRegUtil.ReadKey(path);

            WinPrintPort port = new WinPrintPort() {
                name = name,
                HostName = (string) wrk.GetVal("HostName").value,
                IpAddress = (string) wrk.GetVal("IPAddress").value,
            };
            return port;
        }
    }
}
