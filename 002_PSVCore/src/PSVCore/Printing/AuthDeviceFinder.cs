/*
 * Scans a range of host numbers in one subnet for authentication devices of a given kind and
 * reports each responder through a delegate supplied by the caller. Card reader kinds are probed
 * by sending a UDP packet to every host and then collecting replies until a receive times out.
 * Every other kind is probed by starting an asynchronous TCP connect to its default port, and the
 * completion callback raises the delegate. The type and port fields hold the current scan's
 * settings so that the callback and the UDP receive loop can pass them on, and delayMiliSec spaces
 * out the probes.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace PSVCore.Printing
{
    public class AuthDeviceFinder : PsvCoreBase
    {
        private AuthDeviceFinder.AddressFoundDelegate AddressFoundEvent;
        private AuthDevice.DeviceType type;
        private int port;
        /// <summary>
        /// Pause in milliseconds after each probe; zero or a negative value sends the probes back
        /// to back.
        /// </summary>
        public int delayMiliSec;

        public void FindAuthDevices(string subnet, int fromAddr, int toAddr, AuthDevice.DeviceType type, AuthDeviceFinder.AddressFoundDelegate addrFoundDelegate)
        {
            this.type = type;
            this.port = AuthDevice.TcpDefaultPort(type);
            // Adds a trailing dot to a prefix that lacks one, so appending a host number forms a
            // full address.
            if (!subnet.EndsWith("."))
                subnet += ".";
            
            w("Find " + AuthDevice.Name(type) + " from: " + subnet + fromAddr + " to: " + subnet + toAddr + " delay msec: " + this.delayMiliSec);
            this.AddressFoundEvent += addrFoundDelegate;

            if (type == AuthDevice.DeviceType.IdCardReader || type == AuthDevice.DeviceType.IdCardReaderEthernet241)
            {
                // Waits 5 seconds for replies after the last probe; this path returns here and
                // logs its own completion message.
                this.FindRFIDeas(subnet, fromAddr, toAddr, 5, type == AuthDevice.DeviceType.IdCardReaderEthernet241);
                return;
            }
            else
            {
                w(" on TCP port: " + this.port);
                for (int host = fromAddr; host <= toAddr; ++host)
                {
                    string hostname = subnet + host;
                    try
                    {
                        TcpClient tcpClient = new TcpClient();
                        // The connect is only started here and the loop does not wait for it, so
                        // results arrive on callback threads and may come after "Find completed."
                        // has been logged.
                        tcpClient.BeginConnect(hostname, this.port, new AsyncCallback(this.CallBackMethod), tcpClient);

                        if (this.delayMiliSec > 0)
                        {
                            Thread.Sleep(this.delayMiliSec);
                        }
                    }
                    catch (Exception ex)
                    {
                        TraceUtil.LogError(ex);
                        w("Error: " + ex);
                    }
                }
            }
            w("Find completed.");
        }

        /// <summary>
        /// Raises the found event with the remote endpoint string, which includes the port, then
        /// ends the connect and closes the client. Any exception is swallowed, so one failing host
        /// does not affect the rest of the scan.
        /// </summary>
        private void CallBackMethod(IAsyncResult asyncresult)
        {
            try
            {
                TcpClient tClient = asyncresult.AsyncState as TcpClient;
                if (tClient.Client != null)
                {
                    if (this.AddressFoundEvent != null)
                    {
                        this.AddressFoundEvent(tClient.Client.RemoteEndPoint.ToString(), this.type, this.port);
                    }
                    tClient.EndConnect(asyncresult);
                    tClient.Close();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Binds a local UDP port, sends the same probe to every address in the range, then
        /// switches to listening. Each datagram received is reported by its sender's address, and
        /// the loop ends only when a receive times out after waitSeconds with nothing arriving.
        /// </summary>
        private void FindRFIDeas(string baseAddress, int fromAddr, int toAddr, int waitSeconds, bool isEthernet241)
        {
            UdpClient udpClient = null;
            try
            {
                int port1 = isEthernet241 ? 50000 : 28672;
                int port2 = isEthernet241 ? 11000 : 30718;
                // Binding a fixed local port fails if that port is already in use; the exception
                // goes to the outer catch, and the scan ends with nothing reported.
                udpClient = new UdpClient(port1);
                byte[] probe = !isEthernet241 ? new byte[4] { 0, 0, 0, 244 } : new byte[10] { 82, 70, 73, 68, 68, 73, 83, 67, 1, 0 };

                for (int host = fromAddr; host <= toAddr; ++host)
                {
                    string address = baseAddress + host;
                    IPEndPoint ep = new IPEndPoint(IPAddress.Parse(address), port2);
                    udpClient.Send(probe, probe.Length, ep);
                    if (this.delayMiliSec > 0)
                    {
                        Thread.Sleep(this.delayMiliSec);
                    }
                }

                byte[] rawBytes = null;
                // Each datagram that arrives restarts the wait, so listening continues for as long
                // as replies keep coming within the timeout.
                udpClient.Client.ReceiveTimeout = waitSeconds * 1000;
                while (true)
                {
                    try
                    {
                        IPEndPoint remoteEP = new IPEndPoint(IPAddress.Any, port2);
                        rawBytes = udpClient.Receive(ref remoteEP);

                        if (rawBytes != null)
                        {
                            string address = remoteEP.Address.ToString();
                            if (this.AddressFoundEvent != null)
                            {
                                // Reports the sender's IP without a port, unlike the TCP path, and
                                // passes the kind's default TCP port.
                                this.AddressFoundEvent(address, this.type, this.port);
                            }
                        }
                    }
                    catch (SocketException ex)
                    {
                        // A timeout ends the listening loop. Connection reset and refused errors
                        // are ignored without logging, other socket errors are logged, and in both
                        // cases the loop goes on.
                        if (ex.SocketErrorCode == SocketError.TimedOut)
                            break;
                        else if (ex.SocketErrorCode != SocketError.ConnectionReset && ex.SocketErrorCode != SocketError.ConnectionRefused)
                            wError(ex);
                    }
                    catch (Exception ex)
                    {
                        wError(ex);
                    }
                }
            }
            catch (Exception ex)
            {
                wError(ex);
            }
            finally
            {
                if(udpClient != null)
                udpClient.Close();
            }
            w("Find card readers completed.");
        }

        public delegate void AddressFoundDelegate(string address, AuthDevice.DeviceType type, int port);
    }
}
