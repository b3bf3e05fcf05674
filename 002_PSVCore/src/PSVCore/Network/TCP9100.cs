using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace PSVCore.Network
{
    /// <summary>
    /// PJL over a printer's raw port (9100): the request goes between two UEL sequences; the
    /// answer is read until the reply to the last PJL line has come (the printer ends each reply
    /// with a form feed) or the wait is over.
    /// </summary>
    public class TCP9100
    {
        public const string PJLesc = "\x1B%-12345X";
        const int iDefaultPort = 9100;
        const int iDefaultWaitSec = 10;

        public static string PJLWriteRead(string sAddress, string sPJL)
        {
            return PJLWriteRead(sAddress, sPJL, sPJL);
        }

        public static string PJLWriteRead(string sAddress, string sPJL, string sLastPJL)
        {
            return PJLWriteRead(sAddress, iDefaultPort, iDefaultWaitSec, sPJL, true, sLastPJL);
        }

        public static void PJLWrite(string sAddress, string sPJL)
        {
            PJLWriteRead(sAddress, iDefaultPort, iDefaultWaitSec, sPJL, false, null);
        }

        /// <summary>
        /// Returns what the printer answered (empty when bReadResponse is false). The read ends
        /// once the answer holds the last line of sLastPJL followed by a form feed, when the
        /// printer closes the connection, or after iMaxWaitSec.
        /// </summary>
        public static string PJLWriteRead(string sAddress, int iPort, int iMaxWaitSec, string sPJL, bool bReadResponse, string sLastPJL)
        {
            string terminator = LastLine(sLastPJL);
            StringBuilder sb = new StringBuilder();
            TCP9100Locking.Lock(sAddress);
            try
            {
                using (TcpClient client = new TcpClient())
                {
                    client.SendTimeout = iMaxWaitSec * 1000;
                    client.Connect(sAddress, iPort);
                    NetworkStream ns = client.GetStream();
                    byte[] request = Encoding.ASCII.GetBytes(PJLesc + sPJL.TrimEnd('\r', '\n') + "\r\n" + PJLesc);
                    ns.Write(request, 0, request.Length);
                    if (!bReadResponse)
                        return "";

                    DateTime dtEnd = DateTime.Now.AddSeconds(iMaxWaitSec);
                    byte[] buffer = new byte[4096];
                    while (DateTime.Now < dtEnd)
                    {
                        if (!ns.DataAvailable)
                        {
                            Thread.Sleep(50);
                            continue;
                        }
                        int read = ns.Read(buffer, 0, buffer.Length);
                        if (read <= 0)
                            break;
                        sb.Append(Encoding.ASCII.GetString(buffer, 0, read));
                        if (IsComplete(sb.ToString(), terminator))
                            break;
                    }
                }
            }
            finally
            {
                TCP9100Locking.Unlock(sAddress);
            }
            return sb.ToString();
        }

        static string LastLine(string sPJL)
        {
            if (string.IsNullOrEmpty(sPJL))
                return null;
            string[] lines = sPJL.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = lines.Length - 1; i >= 0; i--)
                if (lines[i].Trim().Length > 0)
                    return lines[i].Trim();
            return null;
        }

        static bool IsComplete(string response, string terminator)
        {
            if (terminator == null)
                return false;
            int i = response.IndexOf(terminator, StringComparison.OrdinalIgnoreCase);
            return i >= 0 && response.IndexOf('\f', i) >= 0;
        }
    }

    /// <summary>
    /// One lock per printer address, so that one connection at a time talks to a printer's port.
    /// </summary>
    public static class TCP9100Locking
    {
        static Dictionary<string, object> dAddress2Lock = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        static object GetLock(string address)
        {
            lock (dAddress2Lock)
            {
                object o;
                if (!dAddress2Lock.TryGetValue(address, out o))
                    dAddress2Lock[address] = o = new object();
                return o;
            }
        }

        public static void Lock(string address)
        {
            Monitor.Enter(GetLock(address));
        }

        public static void Unlock(string address)
        {
            Monitor.Exit(GetLock(address));
        }
    }
}
