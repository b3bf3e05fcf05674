using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace PSVCore.Printing
{
    /// <summary>
    /// Keeps a TCP connection to a network card reader; each card id it sends (a line ending in
    /// CR or LF) goes to ProcessEvent. A lost connection is retried every 5 seconds while active.
    /// </summary>
    public class NetCardReaderMonitor : AuthDeviceListener
    {
        private AuthDevice.DeviceType _type;
        private Socket _socket;

        public NetCardReaderMonitor()
            : this(AuthDevice.DeviceType.IdCardReader)
        {
        }

        public NetCardReaderMonitor(AuthDevice.DeviceType type)
        {
            _type = type;
        }

        public override AuthDevice.DeviceType Type
        {
            get { return _type; }
        }

        protected override void RunMonitor(IPAddress ipAddr, string name)
        {
            byte[] buffer = new byte[256];
            while (active)
            {
                try
                {
                    _socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    _socket.Connect(new IPEndPoint(ipAddr, port));
                    w("Connection established " + name + ":" + port);
                    DevStatus = AuthDeviceStatus.Responding;
                    StringBuilder sbLine = new StringBuilder();
                    while (active)
                    {
                        int count = _socket.Receive(buffer);
                        if (count <= 0)
                            throw new ApplicationException("Remote host closed connection");
                        foreach (char c in Encoding.ASCII.GetString(buffer, 0, count))
                        {
                            if (c == '\r' || c == '\n')
                            {
                                string cardId = sbLine.ToString().Trim();
                                sbLine.Length = 0;
                                if (cardId.Length > 0 && ProcessEvent != null)
                                    ProcessEvent(Type, cardId, address);
                            }
                            else
                                sbLine.Append(c);
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (active)
                    {
                        wError(ex);
                        DevStatus = AuthDeviceStatus.NotResponding;
                        Thread.Sleep(5000);
                    }
                }
                finally
                {
                    if (_socket != null)
                        _socket.Close();
                    _socket = null;
                }
            }
            TraceUtil.LogMessage("Card reader thread stopped " + name);
        }

        protected override void StopClient()
        {
            if (_socket != null)
                _socket.Close();
        }
    }
}
