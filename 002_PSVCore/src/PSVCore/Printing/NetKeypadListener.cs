/*
 * Runs a TCP server that prompts each client for a PIN, saves the raw bytes it receives to a file
 * and raises ProcessEvent with the typed text and the client's endpoint. Listen starts an accept
 * loop on its own thread. Each accepted socket is pushed onto a shared list under lock(this), and
 * a handler thread is started that pops the most recently added socket. The handler writes the
 * prompt and reads until the client pauses or closes. It then passes non-empty input to
 * subscribers, sends an acknowledgement and closes the connection.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Net.Sockets;
using PSVCore.PSVAgent;
using System.Collections.Generic;

namespace PSVCore.Printing
{
    public class NetKeypadListener : PsvCoreBase
    {
        private int serverPort = 41;
        /// <summary>
        /// Folder for the raw capture files. It must already exist, because File.OpenWrite does not
        /// create directories; if it is missing, SocketRead returns null and the handler closes the
        /// socket.
        /// </summary>
        private string printFolder = @"d:\tmp";
        private List<Socket> sockets;
        public event SpListeners.ProcessDelegate ProcessEvent;
        private static void w(string s) { TraceUtil.LogMessage(s); }

        /// <summary>
        /// Binds to the first address the host name resolves to, so on a host with several
        /// interfaces only that one is served.
        /// </summary>
        private IPAddress HostAddress() 
        {
            IPHostEntry host = Dns.GetHostByName(Dns.GetHostName());
            return host.AddressList[0];
        }
        /// <summary>
        /// Returns as soon as the accept thread has started. A failure to bind the port is reported
        /// by listenerThread, not here.
        /// </summary>
        public void Listen()
        {
           try
            {
                sockets = new List<Socket>();
                Thread threadJobsMaint = new Thread(new ThreadStart(listenerThread));
                threadJobsMaint.Start();
                TraceUtil.LogMessage("NumKeypadListener started at port " + serverPort);
            }
            catch (Exception ex)
            {
                wError(ex);
            }
        }
        /// <summary>
        /// Accepts connections indefinitely. Any exception, including a failure to bind, ends the
        /// loop, and the listener is not started again.
        /// </summary>
        public void listenerThread()
        {
            try
            {
                TcpListener listener = null;
                listener = new TcpListener(HostAddress(), serverPort);
                listener.Start();
                while (true)
                {
                    Socket s = listener.AcceptSocket();
                    if (s.Connected)
                    {
                        w("server: " + s.RemoteEndPoint.ToString() + " connected.");
                        // The socket reaches the handler through the shared list rather than as a
                        // parameter, so the list has to be updated before the thread starts.
                        lock (this)
                        {
                            sockets.Add(s);
                        }
                        //create instances to start listening / serving
                        Thread t = new Thread(new ThreadStart(handlerThread));
                        t.Start();
                    }
                }
            }
            catch (Exception ex)
            {
                wError(ex);
            }
        }
        public void handlerThread()
        {
            Stream fileStream = null;
            NetworkStream networkStream = null;
            try
            {
                Socket s;
                lock (this)
                {
                    // Takes the last socket added. If two connections arrive before either handler
                    // runs, each handler still gets one socket, though not necessarily the one
                    // accepted just before its thread was started.
                    s = sockets[sockets.Count - 1];
                    sockets.RemoveAt(sockets.Count - 1);
                }
                networkStream = new NetworkStream(s);
                SocketWrite(networkStream, "Type PIN       and press [Enter]");
                int thisRead = 0;
                int blockSize = 1024;
                Byte[] dataByte = new Byte[blockSize];
                string file = PrintFilename();
                string input;
                // Repeats while the read returns empty text and the peer is still connected. Poll
                // returning true with Available at 0 means the peer has closed, which ends the
                // loop, and a null result from a failed read also ends it.
                do
                {
                    w("waiting... " + System.DateTime.Now);
                    input = SocketRead(ref fileStream, networkStream, ref thisRead, blockSize, dataByte, file);
                    w("received: " + (input == null ? 0 : input.Length) + " characters");
                }
                while ( input != null && input.Length <= 0 && !(s.Poll(0, SelectMode.SelectRead) && s.Available == 0) );

                // Null or empty input closes the socket without raising ProcessEvent or sending a
                // reply.
                if (string.IsNullOrEmpty(input))
                {
                    s.Close();
                    return;
                }

                // Subscribers get null for the username and the action, the typed text as the
                // accountId, and the remote endpoint text (address:port) as the address.
                if (ProcessEvent != null)
                    ProcessEvent(null, input, s.RemoteEndPoint.ToString(), null);

                SocketWrite(networkStream, "Msg Received.");
                networkStream.Close();
                s.Close();
                s = null;
            }
            catch (Exception ex)
            {
                w("Exception type: " + ex.GetType().Name);
                wError(ex);
            }
            finally
            {
                if (fileStream != null)
                    fileStream.Dispose();
                if (networkStream != null)
                    networkStream.Dispose();
            }
        }
        /// <summary>
        /// Reads blocks until Read returns 0 or throws. After the first block the read timeout
        /// drops to one second, so a pause of about a second ends collection through the caught
        /// exception. Every byte goes to the file, but each block adds to the text only up to and
        /// including its first '.': for example, the block "1234.xx" writes 7 bytes and yields
        /// "1234.".
        /// </summary>
        private string SocketRead(ref Stream fileStream, NetworkStream networkStream, ref int thisRead, int blockSize, Byte[] dataByte, string filename)
        {
            try
            {
                // The stream is handed back by ref so that the handler's finally block can dispose
                // it if an exception escapes from here.
                fileStream = File.OpenWrite(filename);
                StringBuilder sb = new StringBuilder();
                while (true)
                {
                    try
                    {
                        thisRead = networkStream.Read(dataByte, 0, blockSize);
                    }
                    catch
                    {
                        thisRead = 0;
                    }
                    if (thisRead == 0)
                        break; // end of transmission;
                    fileStream.Write(dataByte, 0, thisRead);

                    // wait for a . then break
                    networkStream.ReadTimeout = 1000;
                    for(int i=0; i<thisRead; i++)
                    {
                        // Each byte is cast directly to a char, so only single-byte characters map
                        // one-to-one.
                        char c = (char) dataByte[i];
                        sb.Append(c);
                        if (c == '.')
                            break;
                    }
                }
                fileStream.Close();
                return sb.ToString();
            }
            catch (Exception ex)
            {
                wError(ex);
                return null;
            }
        }
        private void SocketWrite(NetworkStream networkStream, string msg)
        {
            Byte[] sendBytes = Encoding.ASCII.GetBytes(msg);
            networkStream.Write(sendBytes, 0, sendBytes.Length);
            w("Socket Writen: " + msg);
        }
        private string PrintFilename()
        {
            // Names carry a timestamp to the millisecond, in the form print_yyMMdd-HHmmss-fff.prn
            // under printFolder.
            string executed = "print";
            string filename = printFolder + "\\" + executed + "_"
                + System.DateTime.Now.ToString("yyMMdd-HHmmss-fff") + ".prn";
            return filename;
        }
    }
}
