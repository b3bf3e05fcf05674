using System.Net;
using System.Net.Sockets;

namespace PSVCore.Network
{
    public class Util
    {
        /// <summary>
        /// Wakes a printer from power save by asking it for its id over its raw port.
        /// </summary>
        public static void WakeUpPrinter(string address)
        {
            TCP9100.PJLWriteRead(address, "@PJL INFO ID");
        }

        /// <summary>
        /// The first IPv4 address of this host's name, else the loopback address.
        /// </summary>
        public static IPAddress LocalHostAddress()
        {
            foreach (IPAddress ip in Dns.GetHostAddresses(Dns.GetHostName()))
                if (ip.AddressFamily == AddressFamily.InterNetwork)
                    return ip;
            return IPAddress.Loopback;
        }
    }
}
