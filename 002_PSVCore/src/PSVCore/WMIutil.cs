using System;
using System.Management;

namespace PSVCore
{
    public class WMIutil
    {
        /// <summary>
        /// Returns the MAC of the first IP-enabled adapter without colons, or an empty string when
        /// none is enabled.
        /// </summary>
        public static string GetMACAddress()
        {
            using (ManagementClass mc = new ManagementClass("Win32_NetworkAdapterConfiguration"))
            {
                ManagementObjectCollection moc = mc.GetInstances();
                string MacAddress = string.Empty;
                foreach (ManagementObject mo in moc)
                {
                    if (MacAddress == string.Empty && (bool)mo["IPEnabled"] == true) // only return MAC Address from first IP enabled card 
                    {
                        MacAddress = mo["MacAddress"].ToString();
                        break;
                    }
                    mo.Dispose();
                }
                MacAddress = MacAddress.Replace(":", "");
                return MacAddress;
            }
        }     

        /// <summary>
        /// An id of this computer: the MAC address of its first working network adapter (not the
        /// loopback), without separators.
        /// </summary>
        public static string GetCompId()
        {
            foreach (var nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Loopback
                    && nic.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up)
                    return nic.GetPhysicalAddress().ToString();
            }
            return string.Empty;
        }
    }
}
