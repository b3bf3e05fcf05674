/*
 * Listens on one configured local address and port for raw print jobs and saves each connection's
 * bytes to a file in a per-day folder under the configured print folder. It then parses the file's
 * PJL header, stores the job in PrintFilesDb and raises ProcessReceivedPrintFileEvent. Start runs
 * Run on a new thread; Run accepts connections while active and gives each socket its own
 * ReceivePrintFile thread, counting it in the statistics. Stop clears active and stops the
 * TcpListener, which makes the blocked AcceptSocket throw; Run then skips the error log because
 * active is false. address, port and deviceModel must be set before Start.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.IO;

namespace PSVCore.Printing
{
    public class PrintListener : PsvCoreBase
    {
        public string address;
        public int port = 9100; // default
        public string actions;
        public string printTo;
        public string deviceModel;
        public SpManager spMan;
        /// <summary>
        /// Receives the listener itself plus the parsed header values with the added metadata.
        /// </summary>
        public delegate void ProcessDataDelegate(PrintListener listener, Dictionary<string, object> dName2Value);
        public event ProcessDataDelegate ProcessReceivedPrintFileEvent;
        /// <summary>
        /// Cleared by Stop; Run checks it both in its loop and when deciding whether an exception
        /// is an error.
        /// </summary>
        public bool active = true;

        private Thread thread;
        /// <summary>
        /// Read once when the type is initialised, so a later change to the configuration does not
        /// move where files go.
        /// </summary>
        static string printFolder = PSVCore.PSVAgent.PSVAgentConfig.Local.PrintFilesLocation;
        private TcpListener listener;

        #region statistics
        /// <summary>
        /// Counts accepted connections, not saved files. AddJobReceived runs before any data is
        /// read, so connections that send nothing are counted too.
        /// </summary>
        class PrintListenerStats
        {
            public int printJobsReceived; // since last reset
            public DateTime timeStarted;
            public DateTime timeLastPrintJob;
            public PrintListenerStats()
            {
                printJobsReceived = 0;
                timeStarted = DateTime.Now;
                timeLastPrintJob = DateTime.MinValue;
            }
            public void AddJobReceived()
            {
                printJobsReceived++;
                timeLastPrintJob = DateTime.Now;
            }
        }
        private PrintListenerStats listenerStats;
        public int PrintJobsReceived
        {
            get { return listenerStats.printJobsReceived; }
        }
        public DateTime TimeStarted
        {
            get { return listenerStats.timeStarted; }
        }
        public DateTime TimeLastPrintJob
        {
            get { return listenerStats.timeLastPrintJob; }
        }
        #endregion "statistics"

        public PrintListener()
        {
            listenerStats = new PrintListenerStats();
        }

        public void Start()
        {
            thread = new Thread(new ThreadStart(this.Run));
            thread.Start();
        }

        /// <summary>
        /// IPAddress.Parse accepts only a literal IP address. Any other text throws, and the catch
        /// below logs it.
        /// </summary>
        private void Run()
        {
            try
            {
                IPAddress localAddr = IPAddress.Parse(address);
                listener = new TcpListener(localAddr, port);
                listener.Start();

                w("Started Print Listener: " + address + ":" + port);
                while (active)
                {
                    // wait for a connection (normally from a printer).
                    Socket socket = listener.AcceptSocket();
                    if (socket.Connected)
                    {
                        w("Print request from: " + socket.RemoteEndPoint.ToString());
                        listenerStats.AddJobReceived();
                        // socket is declared inside the loop, so each lambda captures its own
                        // connection.
                        ThreadStart start = new ThreadStart(() =>
                        {
                            // run in a thread in case multiple clients at once
                            ReceivePrintFile(socket);
                        });
                        new Thread(start).Start();
                    }
                }
            }
            catch (Exception ex)
            {
                if (active) // otherwise we've stopped so just exit
                {
                    w("Error: " + ex.Message);
                    TraceUtil.LogError(ex);
                }
            }
            w("Stopped Print Listener: " + address + ":" + port);
        }
        public void Stop()
        {
            active = false;
            if (listener != null)
                listener.Stop();
        }

        /// <summary>
        /// Creates the day's folder under printFolder if it is missing. Returns a path relative to
        /// printFolder; for example, job 17 from address A at 09:15:30 gives
        /// "&lt;yyyyMMdd&gt;\091530_17_A.prn".
        /// </summary>
        private string PrintFileName(string address, int id)
        {
            // folder | filename.
            // Folder yyyyMMdd
            // filename HHmmss_id_ipaddress
            DateTime now = DateTime.Now;
            string folder = now.ToString("yyyyMMdd");
            string todayDir = printFolder + "\\" + folder;
            if (!Directory.Exists(todayDir))
                Directory.CreateDirectory(todayDir);
            string file = now.ToString("HHmmss") + "_" + id + "_" + address + ".prn";
            return folder + "\\" + file;
        }
        
        /// <summary>
        /// Rejects anything but IPv4 clients. Reads until the peer closes the connection, then
        /// hands the saved file on for processing. A connection that sends nothing leaves an empty
        /// file and raises no event. handlerSocket is set to null after it is closed, so the
        /// finally block only closes it on the error path.
        /// </summary>
        public void ReceivePrintFile(Socket handlerSocket)
        {
            try
            {
                if (handlerSocket.RemoteEndPoint.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
                    throw new ApplicationException("protcol " + handlerSocket.RemoteEndPoint.AddressFamily + " not supported yet.");

                IPEndPoint remoteIpEndPoint = (IPEndPoint)handlerSocket.RemoteEndPoint;
                string remoteComputerAddress = remoteIpEndPoint.Address.ToString();
                w("PrintListener " + address + ":" + port + " print file from: " + remoteComputerAddress);


                // The id is taken before any data is read, so connections that send nothing also
                // request one.
                int id = PrintFilesDb.GetNextId(); // new print jobid
                string filename = PrintFileName(remoteIpEndPoint.Address.ToString(), id);
                string filepath = printFolder + "\\" + filename;

                int blockSize = 1024;
                Byte[] dataByte = new Byte[blockSize];
                int totalBytes = 0;
                using (NetworkStream networkStream = new NetworkStream(handlerSocket))
                {
                    using (FileStream fileStream = File.OpenWrite(filepath))
                    {
                        while (true)
                        {
                            int thisRead = networkStream.Read(dataByte, 0, blockSize);
                            if (thisRead == 0)
                                break; // end of transmission;
                            fileStream.Write(dataByte, 0, thisRead);
                            totalBytes += thisRead;
                        }
                    }
                    networkStream.Close();
                    handlerSocket.Close();
                    handlerSocket = null;
                }
                if (totalBytes == 0)
                    return;

                TraceUtil.LogMessage("Received print file: " + filepath);

                w("Received Print File: " + filepath);

                handlerSocket = null;

                // filename is the relative path stored with the job; filepath is the absolute one
                // used for parsing.
                ProcessReceivedPrintFile(remoteComputerAddress, filename, totalBytes, filepath, id );
            }
            catch (Exception ex)
            {
                w("Error: " + ex.Message);
                TraceUtil.LogError(ex);
            }
            finally
            {
                if (handlerSocket != null)
                {
                    handlerSocket.Close();
                }
            }

        }
        // processes print file header.    
        private void ProcessReceivedPrintFile(string fromAddress, string filename, int sizeBytes, string filePath, int id)
        {
            // With no subscriber nothing is parsed or stored in PrintFilesDb. Any exception thrown
            // here is logged by ReceivePrintFile, and the file stays on disk without a database
            // record.
            if (ProcessReceivedPrintFileEvent == null)
                return;
            // parse the @PJL JOB NAME field and @PJL COMMENT field
            Dictionary<string, object> dName2Value = PrintFileParser.ParsePjlHeader(filePath);
            // These keys overwrite any same-named values taken from the header.
            dName2Value["Id"] = id;
            dName2Value["FromAddress"] = fromAddress;
            dName2Value["FileName"] = filename;
            dName2Value["Received"] = System.DateTime.Now;
            dName2Value["SizeBytes"] = sizeBytes;
            // default computername to fromAddress if not defined in JOB.
            if (!dName2Value.ContainsKey("ComputerName"))
                dName2Value["ComputerName"] = fromAddress;
            // A configured model name replaces any "Device Name" from the header.
            if (!string.IsNullOrEmpty(deviceModel))
                dName2Value["Device Name"] = deviceModel;
            // All three keys are required before the job is stored; missing any one throws.
            if (!dName2Value.ContainsKey("UserName"))
                throw new ApplicationException("UserName missing in " + filename);
            if (!dName2Value.ContainsKey("DocumentName"))
                throw new ApplicationException("DocumentName missing in " + filename);
            if (!dName2Value.ContainsKey("Device Name"))
                throw new ApplicationException("Device Name missing in " + filename);

            PrintFilesDb.Add(dName2Value);

            ProcessReceivedPrintFileEvent(this, dName2Value);
        }
    }
}
