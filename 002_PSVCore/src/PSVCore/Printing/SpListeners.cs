/*
 * Hosts the print-service side. A TCP listener, on port 9100 by default, saves each incoming print
 * stream to a dated file and raises ProcessReceivedPrintFileEvent with the file's parsed header.
 * Other handlers release a user's held jobs to a printer. ListenerThread first connects login
 * monitoring to ProcessSecurePrintEvent and, when a card reader is configured, a card reader
 * monitor to ProcessCardIdEvent, then runs the accept loop on the same thread. Accepted sockets go
 * into a list under lockSockets, and each receive thread takes the next one by a running index.
 * Both handlers look up the user, queue that user's stored files for the device model in a shared
 * PrintQueue, and may start a background thread that unlocks the control panel.
 */
using System;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.Collections.Generic;

namespace PSVCore.Printing
{
    public class SpListeners : PsvCoreBase
    {
        /// <summary>
        /// Port for incoming print jobs, where 9100 is the standard raw printing port.
        /// PrintUserFiles also uses serverPortMin as the port when sending queued jobs.
        /// </summary>
        public int serverPort = 9100; // server port for new requests
        public const int serverPortMin = 9100;
        public const int serverPortMax = 65000;
        private object lockSockets = new object();
        /// <summary>
        /// Index of the next socket for ReceivePrintFile. It only grows, and the shown code never
        /// removes sockets from the list, so each accepted socket is claimed once by one receive
        /// thread.
        /// </summary>
        private int nextSocketIndex = 0;
        // key should be terminal serial number
        private List<Socket> _sockets;
        private List<Socket> sockets
        {
            get
            {
                if (_sockets == null)
                {
                    lock (lockSockets)
                    {
                        _sockets = new List<Socket>();
                    }
                }
                return _sockets;
            }
        }
        public Thread thdListener;
        /// <summary>
        /// Starts ListenerThread only when there is no live listener thread. As a background thread
        /// it does not keep the process alive.
        /// </summary>
        public void EnsureListenerIsRunning()
        {
            if (thdListener == null || !thdListener.IsAlive)
            {
                thdListener = new Thread(ListenerThread);
                thdListener.IsBackground = true;
                thdListener.Start();
            }
        }
        private TcpListener p9100Listener;
        private bool enabled = true;
        private ScanFileWatcher sfw;
        NetKeypadListener nkl;
        AuthDeviceListener crl;
        /// <summary>
        /// Static, so a single card session is tracked across all instances; ProcessCardIdEvent
        /// replaces it whenever a different card or address arrives.
        /// </summary>
        static CardReaderContPanel crcp = null;
        /// <summary>
        /// Acts only after the print listener has been created. Clearing enabled before Stop means
        /// the exception that AcceptSocket then throws is treated as shutdown and is not logged as
        /// an error.
        /// </summary>
        public void Stop()
        {
            if (p9100Listener == null)
                return;
            enabled = false;
            p9100Listener.Stop();
            foreach (Socket s in sockets)
            {
                s.Close(); // you never know.
            }
            if (sfw != null)
            {
                sfw.StopFileWatching();
                sfw = null;
            }
        }
        /// <summary>
        /// The secure-print setup and the card-reader setup each run in their own TryCatch, so a
        /// failure in one still lets the other and the print listener start.
        /// RunPrintServiceListener then holds this thread in its accept loop.
        /// </summary>
        private void ListenerThread()
        {
            TryCatch(() =>
            {
                // start the MFP login listener
                MfpLoginPjl.ProcessEvent += new ProcessDelegate(ProcessSecurePrintEvent);
                MfpLoginPjl.StartLoginWatcher(SecurePrintUsers.MB480Devices());
            });
            TryCatch(() =>
            {
                // if card reader supported, watch it and send printouts to printer at that location.
                string errmsg;
                string cardreaderConfig;
                if (CardReaderConfig.Read(out errmsg, out cardreaderConfig))
                {
                    crl = new NetCardReaderMonitor();
                    crl.ProcessEvent += new AuthDeviceListener.ProcessDelegate(ProcessCardIdEvent);
                    crl.wEvent += TraceUtil.LogMessage;
                    crl.address = cardreaderConfig;
                    crl.Start();
                }
            });

            // start the print spooler
            RunPrintServiceListener();
        }
        Thread threadPrintListener;
        /// <summary>
        /// Runs only the print listener, without the secure-print and card-reader setup, on a new
        /// thread that is not marked as background.
        /// </summary>
        public void StartPrintServiceListenerThread()
        {
            threadPrintListener = new Thread(RunPrintServiceListener);
            threadPrintListener.Start();
        }
        /// <summary>
        /// Clears enabled before stopping the listener so that the exception AcceptSocket throws is
        /// not logged as an error.
        /// </summary>
        public void StopPrintServiceListenerThread()
        {
            if (threadPrintListener != null)
            {
                w("Stopping listener thread... " + threadPrintListener.ThreadState);
                enabled = false;
                if (p9100Listener != null)
                {
                    p9100Listener.Stop();
                }
            }
        }
        private void RunPrintServiceListener()
        {
            IPAddress address = null; 
            try
            {
                address = PSVCore.Network.Util.LocalHostAddress();
                // establish the local endpoint 
                p9100Listener = new TcpListener(address, serverPort);
                p9100Listener.Start();
                w("Started Print Service listener at Address: " + address + " Port: " + serverPort);

                // enabled is checked only between accepts, so a blocked AcceptSocket ends only
                // when TcpListener.Stop makes it throw.
                while (enabled)
                {
                    w("listening...");
                    // wait for a connection (normally from a printer).
                    Socket s = p9100Listener.AcceptSocket();
                    if (s.Connected)
                    {
                        w("Print Service request from: " + s.RemoteEndPoint.ToString() + " connected.");
                        lock (lockSockets)
                        {
                            sockets.Add(s);
                        }

                        // The receive thread takes the next unclaimed socket by index rather than
                        // receiving this one as a parameter, so it may not handle the socket
                        // accepted just before it started.
                        Thread t = new Thread(ReceivePrintFile);
                        t.Start();
                    }
                }
            }
            catch (Exception ex)
            {
                if (enabled) // otherwise we've stopped so just exit
                {
                    w("Error: " + ex.Message);
                    TraceUtil.LogError(ex);
                }
            }
            w("Stopped Print Service listener at Address: " + address + " Port: " + serverPort);
        }
        #region processing events

        /// <summary>
        /// Returns a status message. If the account lookup fails, it returns the lookup's error
        /// text or "Unknown account.". A supplied username must match the account's name, ignoring
        /// case. Any action other than "Cancel" sends the user's files, and starts an unlock only
        /// when a username was given and the account allows it. "Cancel" cancels that user's jobs
        /// for the model instead.
        /// </summary>
        public static string ProcessSecurePrintEvent(string username, string accountId, string address, string action)
        {
            try
            {
                TraceUtil.LogMessage("AccountID received.");
                string modelName;
                DirUser1 objDirUser;
                int iP_ID;
                int numPrinted;
                bool unlockControlpanel;
                string errmsg;
                if (!SecurePrintUsers.UserHasAccount(accountId, address, out objDirUser, out iP_ID, out modelName, out unlockControlpanel, out errmsg))
                {
                    TraceUtil.LogMessage(errmsg);
                    if (!string.IsNullOrEmpty(errmsg))
                        return errmsg;
                    return "Unknown account.";
                }
                string userNamelocked = objDirUser.UserName;
                // A null username skips this check, and it also skips the control panel unlock
                // further down.
                if (username != null && string.Compare(username, userNamelocked, true) != 0)
                {
                    return "Invalid username.";
                }
                if (action != "Cancel")
                {
                    numPrinted = PrintUserFiles(address, userNamelocked, modelName);
                    if (username != null)
                    {
                        if (unlockControlpanel)
                        {
                            // The object is created only for the sake of its constructor, which
                            // starts the background unlock thread; the variable is not used
                            // afterwards.
                            var unlock = new WebControlPanelUnlock(address, iP_ID, objDirUser.ID);
                        }
                    }
                    return "Done. " + numPrinted + " print jobs sent";
                }
                // cancel
                int nCanceled = PrintFilesDb.CancelPrintJobs(userNamelocked, modelName);
                return "Canceled " + nCanceled + " Print Jobs.";
            }
            catch (Exception ex)
            {
                TraceUtil.LogError(ex);
                return "Error: " + ex.Message;
            }
        }
        /// <summary>
        /// Runs UnlockWaitLock on its own background thread, so the event handler returns its
        /// status message without waiting for that call to finish.
        /// </summary>
        class WebControlPanelUnlock 
        {
            public string address;
            public int iP_ID;
            public int iDirUserId;
            public Thread tCP;
            public WebControlPanelUnlock(string address, int iP_ID, int iDirUserId)
            {
                this.address = address;
                this.iP_ID = iP_ID;
                this.iDirUserId = iDirUserId;
                tCP = new Thread(Ulock);
                tCP.IsBackground = true;
                tCP.Start();
            }
            public void Ulock()
            {
                MFPControlPanelLockPJL cpLocking = new MFPControlPanelLockPJL();
                cpLocking.UnlockWaitLock(address, iP_ID, iDirUserId);
            }
        }
        /// <summary>
        /// The same card on the same address, while the previous session's thread is still alive,
        /// locks the panel; any other case starts a new session that unlocks it. For example, card
        /// X at printer A unlocks; X at A again while that thread runs locks; card Y replaces the
        /// session with a new unlock. The handler always returns a default AuthResult.
        /// </summary>
        public static AuthDeviceListener.AuthResult ProcessCardIdEvent(AuthDevice.DeviceType type, string cardId, string address)
        {
            if(crcp != null && crcp.t.IsAlive && crcp.address == address && crcp.cardId == cardId)
            {
                TraceUtil.LogMessage("Locking control panel by card on: " + address);
                crcp.LockCp(); // lock it if already unlocked
            }
            else
            {
                TraceUtil.LogMessage("Unlocking control panel by card on: " + address);
                crcp = new CardReaderContPanel(cardId, address);
            }
            return new AuthDeviceListener.AuthResult();
        }
        /// <summary>
        /// Holds one card session. The constructor starts UnlockPrintWaitLock at once, and LockCp
        /// can be called from another thread while that is running.
        /// </summary>
        class CardReaderContPanel
        {
            public string cardId;
            public string address;
            public Thread t;

            private MFPControlPanelLockPJL cpLocking;
            private DirUser1 objDirUser;
            private int iP_ID;

            public CardReaderContPanel(string cardId, string address)
            {
                this.cardId = cardId;
                this.address = address;
                t = new Thread(UnlockPrintWaitLock);
                t.IsBackground = true;
                t.Start();
            }
            /// <summary>
            /// Stores the user and printer ID it looks up in fields so that LockCp can use them.
            /// While they are unset, LockCp passes 0 for the printer ID and 0 for the user ID.
            /// </summary>
            public void UnlockPrintWaitLock()
            {
                try
                {
                    TraceUtil.LogMessage("CardID received: " + cardId);
                    bool unlockControlpanel;
                    string modelName;
                    string errmsg;
                    if (!SecurePrintUsers.CardUserHasRights(cardId, address, out objDirUser, out iP_ID, out modelName, out unlockControlpanel, out errmsg))
                    {
                        TraceUtil.LogMessage(errmsg);
                        return;
                    }
                    int numPrinted = PrintUserFiles(address, objDirUser.UserName, modelName);

                    if (unlockControlpanel)
                    {
                        cpLocking = new MFPControlPanelLockPJL();
                        cpLocking.UnlockWaitLock(address, iP_ID, objDirUser.ID);
                    }
                }
                catch (Exception ex)
                {
                    TraceUtil.LogError(ex, "Card reader unlocking control panel");
                }
            }

            /// <summary>
            /// Sets isActive to false on this session's lock object if one was created, then locks
            /// the panel in every case.
            /// </summary>
            public void LockCp()
            {
                if (cpLocking != null)
                    cpLocking.isActive = false;
                // now lock it in any case
                MFPControlPanelLockPJL.LockCpAndUpdateStatus(address, iP_ID, objDirUser != null ? objDirUser.ID : 0);
            }

        }
        #endregion event handlers

        private void sfw_ProcessFileEvent(string fileName)
        {
            TryCatch(() =>
            {
                TraceUtil.LogMessage("Scan File Detected: " + fileName);
                int underscorePos = fileName.IndexOf("_");
                if (underscorePos > 0)
                {
                    string userName = "jdoe";
                    string modelName = "OKI MB460";
                    string printerAddress = "172.31.19.58";
                    PrintUserFiles(printerAddress, userName, modelName);
                }
            });
        }

        /// <summary>
        /// Queues every stored file the user has for this model and returns how many were queued.
        /// RunPrinting is called even when nothing was queued. Models whose name contains "CX3641"
        /// are sent to serverPortMin + 2 (9102); all others go to 9100.
        /// </summary>
        private static int PrintUserFiles(string printerAddress, string userName, string modelName)
        {
            TraceUtil.LogMessage("PrintUserFiles: userName=" + userName + " modelName=" + modelName);
            int nPrinted = 0;
            List<PrintFilesDb.PrintFileJob> lst = PrintFilesDb.UserModelPrintFiles(userName, modelName);
            if (lst.Count > 0)
            {
                foreach(PrintFilesDb.PrintFileJob pjob in lst)
                {
                    // filepath is built only for the log line that follows.
                    var filepath = printFolder + @"\" + pjob.filename;
                    TraceUtil.LogMessage("Enqueue print file: " + userName + " : " + filepath);
                    printQueue.AddPrintJob(new PrintQueue.PrintJob()
                    {
                        address = printerAddress,
                        filename = pjob.filename,   // the print queue puts the print files' folder before it
                        id = pjob.id,
                        deviceModel = modelName,
                        port = modelName.Contains("CX3641") ? SpListeners.serverPortMin + 2 : SpListeners.serverPortMin
                    });
                    nPrinted++;
                }
            }
            printQueue.RunPrinting();

            return nPrinted;
        }
        /// <summary>
        /// A single queue created on first use and shared by every instance and by both static
        /// handlers.
        /// </summary>
        private static PrintQueue printQueue
        {
            get
            {
                if (_printQueue == null)
                {
                    _printQueue = new PrintQueue();
                }
                return _printQueue;
            }
        }
        private static PrintQueue _printQueue = null;
        /// <summary>
        /// Read once from the local agent configuration when the class is first used; later
        /// configuration changes are not picked up.
        /// </summary>
        private static string printFolder = PSVCore.PSVAgent.PSVAgentConfig.Local.PrintFilesLocation;
        /// <summary>
        /// Creates the day's folder if it is missing and returns a path relative to printFolder.
        /// For example, client X at 14:03:07.123 gives &lt;yyyyMMdd&gt;\140307-123_X.prn, and this
        /// relative form is what gets reported as FileName.
        /// </summary>
        private string PrintFileName(string address)
        {
            DateTime now = DateTime.Now;
            string folder = now.ToString("yyyyMMdd");
            string todayDir = printFolder + @"\" + folder;
            if (!System.IO.Directory.Exists(todayDir))
                System.IO.Directory.CreateDirectory(todayDir);
            string file = now.ToString("HHmmss-fff") + "_" + address + ".prn";
            return folder + @"\" + file;
        }
        public void ReceivePrintFile()
        {
            TryCatch(() =>
            {
                Socket handlerSocket;
                lock (lockSockets)
                {
                    handlerSocket = sockets[nextSocketIndex++];
                }
                // Only IPv4 peers go further; any other address family throws before anything is
                // read.
                if (handlerSocket.RemoteEndPoint.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
                    throw new ApplicationException("protcol " + handlerSocket.RemoteEndPoint.AddressFamily + " not supported yet.");

                IPEndPoint remoteIpEndPoint = (IPEndPoint)handlerSocket.RemoteEndPoint;
                string remoteComputerAddress = remoteIpEndPoint.Address.ToString();
                w("Receiving print file from client address: " + remoteComputerAddress);

                int id = 0; // no print job id
                string filename = PrintFileName(remoteIpEndPoint.Address.ToString());
                string filepath = printFolder + @"\" + filename;

                int blockSize = 1024;
                Byte[] dataByte = new Byte[blockSize];
                int totalBytes = 0;
                using (NetworkStream networkStream = new NetworkStream(handlerSocket))
                {
                    using (System.IO.FileStream fileStream = System.IO.File.OpenWrite(filepath))
                    {
                        // Reads until the sender closes its side and Read returns 0, counting each
                        // byte as it is saved.
                        while (true)
                        {
                            int thisRead = networkStream.Read(dataByte, 0, blockSize);
                            if (thisRead == 0)
                                break; // end of transmission;
                            fileStream.Write(dataByte, 0, thisRead);
                            totalBytes += thisRead;
                        }
                    }
                    // finished write to file
                    networkStream.Close();
                    handlerSocket.Close();
                }
                // An empty connection leaves a zero-length file on disk and raises no event.
                if (totalBytes == 0)
                    return;

                TraceUtil.LogMessage("Received print file: " + filepath);
                w("Received Print File: " + filepath);

                handlerSocket = null;

                ProcessReceivedPrintFile(remoteComputerAddress, filename, totalBytes, filepath, id);
            }
            );
        }
        // processes print file header.    
        private void ProcessReceivedPrintFile(string fromAddress, string filename, int sizeBytes, string filePath, int id)
        {
            if (ProcessReceivedPrintFileEvent == null)
                return;
            // parse the @PJL JOB NAME field and @PJL COMMENT field
            Dictionary<string, object> dName2Value = PrintFileParser.ParsePjlHeader(filePath);
            foreach (string key in dName2Value.Keys)
            {
                w(key + " = " + dName2Value[key]);
            }
            // ReceivePrintFile always passes 0 here.
            dName2Value["Id"] = id;
            dName2Value["FromAddress"] = fromAddress;
            dName2Value["FileName"] = filename;
            dName2Value["Received"] = System.DateTime.Now;
            dName2Value["SizeBytes"] = sizeBytes;
            // default computername to fromAddress if not defined in JOB.
            if (!dName2Value.ContainsKey("ComputerName"))
                dName2Value["ComputerName"] = fromAddress;
            ProcessReceivedPrintFileEvent(dName2Value);
        }
        public delegate void ProcessDataDelegate(Dictionary<string, object> dName2Value);
        public event ProcessDataDelegate ProcessReceivedPrintFileEvent;
        /// <summary>
        /// Signature for login handlers that take text and return a status message; MfpLoginPjl and
        /// NetKeypadListener declare their events with this type.
        /// </summary>
        public delegate string ProcessDelegate(string username, string accountId, string address, string action);
    }
}
