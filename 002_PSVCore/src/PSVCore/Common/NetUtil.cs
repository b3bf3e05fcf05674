/*
 * Helpers that resolve a host name to an address string and check dotted-quad IPv4 text.
 */
using System;
using System.Net;

namespace PSVCore.Common
{
    public class NetUtil
    {
        public static string DNS2IPaddress(string sDnsName)
        {
            try
            {
                IPHostEntry ipHostInfo = Dns.GetHostByName(sDnsName);
                if (ipHostInfo.AddressList.Length > 0)
                {
                    // Only the first resolved address is returned; null means there was no address
                    // or the lookup failed.
                    return ipHostInfo.AddressList[0].ToString();
                }
                return null;
            }
            catch
            {
                return null;
            }
        }

        public static bool IsIPFormated(string sAddress)
        {
            if (string.IsNullOrEmpty(sAddress))
            {
                return false;
            }
            string[] sSplit = sAddress.Split('.');
            if (sSplit.Length != 4)
            {
                return false;
            }
            for (int ix = 0; ix < sSplit.Length; ix++)
            {
                int i;
                // TryParse accepts a leading sign and surrounding spaces, so the 0 to 255 range
                // check is what rejects negatives and large parts. Example: five parts, or any
                // part such as 300, gives false.
                if (!Int32.TryParse(sSplit[ix], out i))
                {
                    return false;
                }
                if (i < 0 || i > 255)
                {
                    return false;
                }
            }
            return true;                     
        }
    }
}
