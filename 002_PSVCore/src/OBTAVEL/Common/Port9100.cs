/*
 * Sends PJL to printers over raw TCP. The PJLWriteRead overloads forward to
 * PSVCore.Network.TCP9100, and the shorter one passes the request itself as the last-line marker.
 * SendPjl wraps a command in Universal Exit Language sequences, and Send opens a socket to port
 * 9100, writes the bytes and closes it.
 */
using System;
using System.Text;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace OBTAVEL.Common
{
    public class Port9100
    {


        /// <summary>
        /// PJL Universal Exit Language sequence, placed before and after commands to enter and
        /// leave PJL mode.
        /// </summary>
        public const string PJLesc = "\x1B%-12345X";

        public static string PJLWriteRead(string sAddress, int iPort, int iMaxWaitSec, string sPJL, bool bReadResponse)
        {
            return PJLWriteRead(sAddress, iPort, iMaxWaitSec, sPJL, bReadResponse, sPJL);
        }

        public static string PJLWriteRead(string sAddress, int iPort, int iMaxWaitSec, string sPJL, bool bReadResponse, string sLastPJL)
        {
            return PSVCore.Network.TCP9100.PJLWriteRead(sAddress, iPort, iMaxWaitSec, sPJL, bReadResponse, sLastPJL);
        }

        public static void SendPjlControlPanelMsg(string sAddress, string sProtocol, string sMessage)
        {
            // The display is cleared first, so a null or empty message leaves it blank instead of
            // showing the previous text.
            SendPjl(sAddress, sProtocol, "@PJL RDYMSG DISPLAY = \"\"" + "\r\n");
            if(!string.IsNullOrEmpty(sMessage))
            {
                SendPjl(sAddress, sProtocol, "@PJL RDYMSG DISPLAY = \"" + sMessage + "\"" + "\r\n");
            }
        }

        public static void SendPjl(string sAddress, string sProtocol, string sPJL)
        {
            Send(sAddress, sProtocol, Port9100.PJLesc + sPJL + Port9100.PJLesc + "\r\n");
        }

        public static void Send(string sAddress, string addressType, string sData)
        {
            Socket s = null;
            try
            {
                // ASCII encoding replaces any character outside 7-bit ASCII with '?'.
                byte[] data = System.Text.Encoding.ASCII.GetBytes(sData);
                int port = 9100;

                // Only an address type equal to DNS, in any letter case, is resolved; any other
                // value must already be a numeric IPv4 address, or IPAddress.Parse throws.
                string ipAddress = (addressType.ToUpper() == "DNS") ? PSVCore.Common.NetUtil.DNS2IPaddress(sAddress) : sAddress;
                IPEndPoint remoteEndPoint = new IPEndPoint(IPAddress.Parse(ipAddress), port);

                s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                s.Connect(remoteEndPoint);

                int bytesSent = s.Send(data, data.Length, SocketFlags.None);
                if (bytesSent == 0)
                {
                    throw new Exception("Error while sending");
                }
            }
            finally
            {
                // Runs on success and on any exception, so the socket is closed either way.
                if (s != null)
                {
                    s.Close();
                }
            }
        }



        public static string PjlPrintJob(string jobName, string text)
        {
            return "\x1B%-12345X@PJL JOB NAME=" + "\"" + jobName + "\"" + "\r\n" + text + "\x1B%-12345X@PJL EOJ"; 
        }

        public static string ReadTextFile(string filePath)
        {
            string s;
            using (StreamReader sr = new StreamReader(filePath))
            {
                s = sr.ReadToEnd();
            }
            return s;
        }
    }
}
