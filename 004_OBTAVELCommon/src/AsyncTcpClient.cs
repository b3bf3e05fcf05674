/*
 * Runs one request and response exchange over TCP. StartClient begins an asynchronous connect, and
 * ConnectCallback then calls Communicate, which sends the stored command. The send callback starts
 * a receive loop that appends ASCII text to response until the subclass's IsResponseComplete
 * returns true or the peer closes. Completion sets IsJobComplete and either raises DataReceived
 * or, with no handler, logs through wEvent and closes the socket. A static dictionary guarded by
 * objLock holds one client per address string; GetTcpClient reuses entries and CloseConnection
 * removes them.
 */
using System;
using System.Text;
using System.Net.Sockets;
using System.Net;
using System.Collections.Generic;
using System.Threading;
namespace OBTAVEL.Common
{
    public abstract class AsyncTcpClient
    {
        public delegate void wDelegate(string s);
        private wDelegate et;

        public delegate void wErrorDelegate(Exception ex);
        private wErrorDelegate eu;

        /// <summary>
        /// Communicate replaces this with a new builder, so each exchange starts empty.
        /// </summary>
        public StringBuilder response;
        /// <summary>
        /// One shared buffer that is reused for every chunk, so each receive reads at most
        /// BufferSize (256) bytes.
        /// </summary>
        public byte[] buffer = new byte[BufferSize];
        public const int BufferSize = 256;
        /// <summary>
        /// Communicate resets this, and it is set on completion and on a connect or receive
        /// failure, so a caller can wait on it for one exchange.
        /// </summary>
        public ManualResetEvent IsJobComplete = new ManualResetEvent(false);
        /// <summary>
        /// Holds the command between StartClient and ConnectCallback; Send encodes and sends it.
        /// </summary>
        private string strPJLCommand = string.Empty;

        private Socket ClientSocket;
        private DataReceivedDelegate ev;
        public delegate void DataReceivedDelegate(AsyncTcpClient objTcpClient);
        public IPAddress IPAddress;
        /// <summary>
        /// dOpenConnections is static, so one shared lock guards it for all instances.
        /// </summary>
        public static object objLock = new object();
        public DateTime? dtStartTime;
        public DateTime? dtEndTime;

        /// <summary>
        /// Dictionary of open connections
        /// </summary>
        public static Dictionary<string, AsyncTcpClient> dOpenConnections = null;

        /// <summary>
        /// Subclasses inspect the accumulated response after each chunk; returning true ends the
        /// receive loop.
        /// </summary>
        public abstract bool IsResponseComplete();

        /// <summary>
        /// Returns the registered client for strAddress with state Existing, or else creates and
        /// registers one with state New. Only AsyncPJLClient is constructed here, and a type that
        /// is not an AsyncTcpClient subclass returns null.
        /// </summary>
        public static AsyncTcpClient GetTcpClient(Type t, string strAddress, out TcpClientState eClientState)
        {
            eClientState = TcpClientState.New;
            lock (objLock)
            {
                if (dOpenConnections == null)
                    dOpenConnections = new Dictionary<string, AsyncTcpClient>();
                if (dOpenConnections.ContainsKey(strAddress))
                {
                    eClientState = TcpClientState.Existing;
                    return dOpenConnections[strAddress];
                }

                if (!t.IsSubclassOf(typeof(AsyncTcpClient)))
                    return null;

                AsyncTcpClient objClient = null;
                if (t == typeof(AsyncPJLClient))
                    objClient = new AsyncPJLClient(strAddress);

                dOpenConnections[strAddress] = objClient;

                return objClient;
            }
        }

        /// <summary>
        /// Keys are copied to an array first because each CloseConnection removes its own entry.
        /// The nested lock in CloseConnection succeeds because Monitor locks are reentrant on the
        /// same thread.
        /// </summary>
        public static void ClearConnections(int iSeconds)
        {
            if (dOpenConnections == null)
                return;
            lock (objLock)
            {
                string[] addresses = new string[dOpenConnections.Keys.Count];
                dOpenConnections.Keys.CopyTo(addresses, 0);
                for (int i = addresses.Length - 1; i >= 0; i--)
                {
                    string address = addresses[i];
                    AsyncTcpClient objClient = dOpenConnections[address];
                    objClient.CloseConnection();
                }
            }

        }

        public event wDelegate wEvent
        {
            // Synchronized accessors lock on the instance, so concurrent subscribes and
            // unsubscribes do not lose handlers.
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add
            {
                et += value;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove
            {
                et -= value;
            }
        }

        /// <summary>
        /// Raises the log event; with no subscribers, the message is dropped.
        /// </summary>
        protected void w(string s)
        {
            if (et != null)
                et(s);
        }

        public event wErrorDelegate wErrorEvent
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add
            {
                eu += value;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove
            {
                eu -= value;
            }
        }

        public void wError(Exception ex)
        {
            if (eu != null)
                eu(ex);
        }

        ///<summary>
        ///Returns when the asynchronous data received
        ///</summary>
        public event DataReceivedDelegate DataReceived
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add
            {
                ev += value;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove
            {
                ev -= value;
            }
        }

        private void OnDataReceived()
        {
            IsJobComplete.Set();

            if (ev != null)
                ev(this);
            else
            {
                // dtStartTime is set by Communicate before any send, so it has a value here.
                TimeSpan ts = DateTime.Now - dtStartTime.Value;
                w("Completed from asyncTCPClient: " + response.Length + " received from " + IPAddress.ToString() + " in " + ts.TotalSeconds + " sec.");   // Call when complete and no DataReceived event handler
                CloseConnection();
            }
        }

        /// <summary>
        /// Requires a literal IP address string; IPAddress.Parse throws on a host name.
        /// </summary>
        public AsyncTcpClient(string address)
        {
            IPAddress = IPAddress.Parse(address);
        }

        /// <summary>
        /// Only begins the connect; msg is sent later from ConnectCallback, so this returns before
        /// any data moves.
        /// </summary>
        public void StartClient(int port, string msg)
        {
            try
            {
                dtStartTime = DateTime.Now;
                IPEndPoint remoteEP = new IPEndPoint(IPAddress, port);
                strPJLCommand = msg;
                // InterNetwork limits the socket to IPv4 addresses.
                ClientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                ClientSocket.BeginConnect(remoteEP, new AsyncCallback(ConnectCallback), null);
            }
            catch (Exception ex)
            {
                wError(ex);
            }
        }

        /// <summary>
        /// Starts an exchange on a connected socket by clearing the event, the start time and the
        /// response, then sending msg. ConnectCallback uses it for the first command, and calling
        /// it again reuses the open connection.
        /// </summary>
        public virtual void Communicate(string msg)
        {
            IsJobComplete.Reset();
            dtStartTime = DateTime.Now;
            response = new StringBuilder();
            strPJLCommand = msg;
            Send();
        }

        public void CloseConnection()
        {
            if (ClientSocket != null)
            {
                try
                {
                    // Shutdown throws if the socket never connected or is already closed; catching
                    // those exceptions lets Close and the dictionary removal still run.
                    ClientSocket.Shutdown(SocketShutdown.Both);
                }
                catch (SocketException) { }
                catch (ObjectDisposedException) { }
                ClientSocket.Close();
            }
            if (dOpenConnections != null && dOpenConnections.ContainsKey(IPAddress.ToString()))
                lock (objLock)
                    dOpenConnections.Remove(IPAddress.ToString());
        }

        private void ConnectCallback(IAsyncResult ar)
        {
            try
            {
                ClientSocket.EndConnect(ar);
                Communicate(strPJLCommand);
            }
            catch (Exception ex)
            {
                wError(ex);
                // Releases any thread waiting on IsJobComplete even though no response arrived.
                IsJobComplete.Set();
                CloseConnection();
            }
        }

        private void Receive()
        {
            try
            {
                ClientSocket.BeginReceive(buffer, 0, BufferSize, SocketFlags.None, new AsyncCallback(ReceiveCallback), null);
            }
            catch (Exception ex)
            {
                wError(ex);
            }
        }

        private void ReceiveCallback(IAsyncResult ar)
        {
            try
            {
                // Read data from the remote device.
                int bytesRead = ClientSocket.EndReceive(ar);
                // A positive count means data arrived; zero means the remote side closed its
                // sending direction.
                if (bytesRead > 0)
                {
                    response.Append(Encoding.ASCII.GetString(buffer, 0, bytesRead));
                    if (IsResponseComplete())
                    {
                        dtEndTime = DateTime.Now;
                        OnDataReceived();
                        return;
                    }
                    // The reply is not complete yet, so the next chunk is read into the same
                    // buffer, whose bytes were already appended to response.
                    ClientSocket.BeginReceive(buffer, 0, BufferSize, SocketFlags.None, new AsyncCallback(ReceiveCallback), null);
                }
                else
                {
                    // All data has been read: disconnect
                    OnDataReceived();
                    return;
                }
            }
            catch (Exception ex)
            {
                wError(ex);
                IsJobComplete.Set();
                CloseConnection();
            }
        }

        private void Send()
        {
            // Encoding.ASCII turns each character outside ASCII into '?'.
            byte[] byteData = Encoding.ASCII.GetBytes(strPJLCommand);
            ClientSocket.BeginSend(byteData, 0, byteData.Length, SocketFlags.None, new AsyncCallback(SendCallback), null);
        }

        private void SendCallback(IAsyncResult ar)
        {
            try
            {
                ClientSocket.EndSend(ar);
                // Receiving starts only after the whole command has been handed to the socket.
                Receive();
            }
            catch (Exception ex)
            {
                wError(ex);
            }
        }

        public static string PjlEsc()
        {
            // Character 27 is ASCII escape; followed by "%-12345X", it forms the PJL Universal
            // Exit Language sequence.
            return Convert.ToChar(27) + "%-12345X";
        }

    }
}
