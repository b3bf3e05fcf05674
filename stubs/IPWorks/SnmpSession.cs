// Part of the working replacement of the IPWorks SNMP manager, written from its callers: the UDP
// side shared by nsoftware.IPWorks.Snmpmgr and nsoftware.IPWorksSSNMP.Snmpmgr. It sends requests,
// receives the agents' responses on a background thread and hands each one to the manager.
// Timeout > 0: a Send waits (up to Timeout seconds) for the response to its request.
// Timeout 0: a Send returns at once; the responses come later through the manager's events.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace nsoftware.IPWorks
{
    internal static class ErrCodes
    {
        // 201: no answer within Timeout (a caller tests for it)
        public const int Timeout = 201, BadOid = 502, BadPacket = 503, NotSupported = 504,
            BadHost = 505;
    }

    internal class SnmpSession : IDisposable
    {
        /// <summary>Held while a response is stored and its event runs, and by the property setters.</summary>
        public readonly object Sync = new object();
        readonly Action<SnmpPdu, IPEndPoint> onResponse;
        volatile UdpClient udp;
        Thread reader;
        int nextRequestId = new Random().Next(1, 0x3FFFFFFF);
        int waitingFor;
        bool answered;
        readonly Dictionary<string, string> config = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public SnmpSession(Action<SnmpPdu, IPEndPoint> onResponse)
        {
            this.onResponse = onResponse;
        }

        /// <summary>
        /// Sets ("Name=Value") or reads ("Name") a setting. ForceLocalPort is taken as given: the
        /// requests always go out from a port that the system picks.
        /// </summary>
        public string Config(string setting)
        {
            int eq = setting.IndexOf('=');
            if (eq < 0)
            {
                string v;
                return config.TryGetValue(setting.Trim(), out v) ? v : "";
            }
            config[setting.Substring(0, eq).Trim()] = setting.Substring(eq + 1).Trim();
            return "";
        }

        static IPAddress Resolve(string host)
        {
            IPAddress ip;
            if (string.IsNullOrEmpty(host)) throw new IPWorksException(ErrCodes.BadHost, "RemoteHost is not set");
            if (IPAddress.TryParse(host, out ip)) return ip;
            try
            {
                foreach (IPAddress a in Dns.GetHostAddresses(host))
                    if (a.AddressFamily == AddressFamily.InterNetwork) return a;
            }
            catch (SocketException) { }
            throw new IPWorksException(ErrCodes.BadHost, "Cannot resolve host " + host);
        }

        void Open()
        {
            if (udp != null) return;
            udp = new UdpClient(new IPEndPoint(IPAddress.Any, 0));
            reader = new Thread(ReadLoop);
            reader.IsBackground = true;
            reader.Start(udp);
        }

        void ReadLoop(object state)
        {
            UdpClient socket = (UdpClient)state;
            while (true)
            {
                IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                byte[] packet;
                try { packet = socket.Receive(ref from); }
                catch (SocketException)
                {
                    if (socket == udp) continue;   // e.g. an ICMP unreachable from an earlier send
                    return;                        // closed by Dispose
                }
                catch (ObjectDisposedException) { return; }
                catch (NullReferenceException) { return; }   // Mono's UdpClient closed by Dispose while it receives
                SnmpPdu pdu;
                try { pdu = Ber.DecodeMessage(packet); }
                catch (Exception) { continue; }   // not an SNMP message we can read
                if (pdu.PduType != Ber.pduResponse) continue;
                lock (Sync)
                {
                    try { onResponse(pdu, from); }
                    catch (Exception) { }   // a failing handler must not stop the receiving
                    if (pdu.RequestId == waitingFor)
                    {
                        answered = true;
                        Monitor.PulseAll(Sync);
                    }
                }
            }
        }

        /// <summary>
        /// Sends one request PDU with the given variables and, when timeoutSeconds > 0, waits for
        /// its response; returns the request id.
        /// </summary>
        public int Send(int snmpVersion, string community, string host, int port, byte pduType,
            IList<SnmpVar> vars, int timeoutSeconds)
        {
            if (snmpVersion != 1 && snmpVersion != 2)
                throw new IPWorksException(ErrCodes.NotSupported, "SNMPv3 is not supported by this SNMP manager (v1 and v2c only)");
            IPEndPoint to = new IPEndPoint(Resolve(host), port);
            lock (Sync)
            {
                Open();
                int id = nextRequestId++;
                if (nextRequestId >= 0x7FFFFFFF) nextRequestId = 1;
                byte[] msg = Ber.EncodeMessage(snmpVersion - 1, community, pduType, id, vars);
                waitingFor = id;
                answered = false;
                udp.Send(msg, msg.Length, to);
                if (timeoutSeconds <= 0) return id;
                DateTime end = DateTime.UtcNow.AddSeconds(timeoutSeconds);
                while (!answered)
                {
                    TimeSpan left = end - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero) throw new IPWorksException(ErrCodes.Timeout, "Timeout");
                    Monitor.Wait(Sync, left);
                }
                return id;
            }
        }

        public void Dispose()
        {
            if (udp != null) udp.Close();
            udp = null;
        }
    }
}
