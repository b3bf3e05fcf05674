/*
 * Holds a queue of print jobs for one printer address and drains it on a background thread that
 * sends each spooled file to the printer over a raw TCP connection. AddPrintJob enqueues a job,
 * and RunPrinting starts a worker if none is marked active. The worker dequeues jobs until the
 * queue is empty, records each success in PrintFilesDb, and deletes the sent file unless DEBUG is
 * set; it then asks PowerSave to re-enable power saving for the address. The queue and the active
 * flag change together under lockQueue, so once a worker has found the queue empty, a later
 * RunPrinting call starts a new one. Jobs with a print id or account id have their PJL header
 * rewritten as they are sent, and UpdatePrintFile applies the same rewrite to a new file on disk.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net.Sockets;
using System.Threading;
using System.IO;
using PSVCore.PSVAgent;
using PSVCore.Network;

namespace PSVCore.Printing
{
    public class PrintQueue : PsvCoreBase
    {
        /// <summary>
        /// Jobs waiting to be sent, accessed only under lockQueue.
        /// </summary>
        private Queue<PrintJob> PrintJobs = new Queue<PrintJob>();
        public string address;
        private object lockQueue = new object();
        /// <summary>
        /// Set true by RunPrinting. It is cleared when the worker finds the queue empty, when Stop
        /// is called, or when the current worker exits.
        /// </summary>
        private bool active;
        /// <summary>
        /// The most recently started worker, compared at worker exit so an older thread never
        /// clears a newer one's flag.
        /// </summary>
        private Thread thread;

        /// <summary>
        /// One queued print job. filename is relative to PrintFilesLocation, id is the PrintFilesDb
        /// row, and a non-null printId or accountId selects the header-rewriting send.
        /// </summary>
        public class PrintJob
        {
            public string filename;
            public string address;
            public string deviceModel;
            public int id;
            public int port;
            public string printId;
            public string accountId;
        }
        public void SendFile(string filename, string address, int port)
        {
            using (TcpFile tcpConn = new TcpFile())
            {
                tcpConn.Connect(address, port, 600);
                tcpConn.WriteFile(filename);
            }
        }

        public void SendFile(string filename, string address, int port, string printId, string accountId)
        {
            try
            {
                // Takes the per-address lock before opening the file, and the finally block
                // releases it even if reading or sending throws.
                TCP9100Locking.Lock(address);
                using (Stream input = File.OpenRead(filename))
                {
                    long streamLength = input.Length;
                    // Reads the whole file into memory. The header window is the first 1000 bytes,
                    // or the whole file if it is shorter.
                    byte[] buffer = new byte[streamLength];
                    input.Read(buffer, 0, (int)streamLength);

                    //modify it here
                    int iEnterLanguagePos = (int)Math.Min(1000, streamLength);
                    // Assume the header is at the start of the file
                    string line = Encoding.GetEncoding(28591).GetString(buffer, 0, iEnterLanguagePos);

                    // Find end of PJL header
                    int posEnterLanguage = line.IndexOf("@PJL ENTER LANGUAGE=PCL");
                    // If ENTER LANGUAGE=PCL appears after position 0, the header is cut just
                    // before it and the body starts there; otherwise the whole window counts as
                    // header. With the marker at 412, bytes 0 to 411 are rewritten and bytes from
                    // 412 on are copied unchanged.
                    if (posEnterLanguage > 0)
                    {
                        line = line.Substring(0, posEnterLanguage);
                        iEnterLanguagePos = posEnterLanguage;
                    }
                    // Inserts a password line right after the exit sequence, giving for example
                    // "%-12345X@PJL OKISECURE PASSWORD=1234 PERMANENT=ONCE\r\n@PJL". Replace
                    // applies this at every occurrence of the sequence inside the header.
                    if (string.IsNullOrEmpty(printId) == false && line.IndexOf("@PJL OKISECURE PASSWORD=") < 0)  // not already there...
                    {
                        //isert the printid
                        //for some reason only inserts a single line if there's an extra \r 
                        line = line.Replace("%-12345X@PJL", "%-12345X@PJL OKISECURE PASSWORD=" + printId + " PERMANENT=ONCE\r\n@PJL");
                    }
                    // Only the literal JOBACCOUNTID=0 followed by a space is replaced, so any
                    // other account id already in the header is kept.
                    if (string.IsNullOrEmpty(accountId) == false)
                        line = line.Replace("JOBACCOUNTID=0 ", "JOBACCOUNTID=" + accountId + " ");

                    // The header is decoded and encoded as Latin-1, so every byte in the window
                    // maps back to itself; the body after the window is sent byte for byte.
                    TcpClient client = new TcpClient(address, port);
                    client.SendTimeout = 600000; // 10minutes
                    using (NetworkStream networkStream = client.GetStream())
                    {
                        Byte[] bytes = Encoding.GetEncoding(28591).GetBytes(line);
                        networkStream.Write(bytes, 0, bytes.GetLength(0));
                        // the rest of the output
                        networkStream.Write(buffer, iEnterLanguagePos, (int)streamLength - iEnterLanguagePos);
                        networkStream.Close();
                    }
                }
            }
            finally
            {
                TCP9100Locking.Unlock(address);
            }
        }

        /// <summary>
        /// Applies the same header rewrite as SendFile but writes the result to newFileName,
        /// leaving the source file as it is; both names are relative to PrintFilesLocation. The
        /// account id swap replaces the AccountId previously parsed into dName2Value rather than
        /// the 0 placeholder.
        /// </summary>
        public static void UpdatePrintFile(string fileName, string newFileName, string printId, string accountId, Dictionary<string, object> dName2Value)
        {
            using (Stream input = File.OpenRead(PSVAgentConfig.Local.PrintFilesLocation+"\\"+fileName))
            {
                long streamLength = input.Length;
                byte[] buffer = new byte[streamLength];
                input.Read(buffer, 0, (int)streamLength);

                int iEnterLanguagePos = (int)Math.Min(1000, streamLength);
                // Assume the header is at the start of the file
                string line = Encoding.GetEncoding(28591).GetString(buffer, 0, iEnterLanguagePos);

                // Find end of PJL header
                int posEnterLanguage = line.IndexOf("@PJL ENTER LANGUAGE=PCL");
                if (posEnterLanguage > 0)
                {
                    line = line.Substring(0, posEnterLanguage);
                    iEnterLanguagePos = posEnterLanguage;
                }
                if (string.IsNullOrEmpty(printId) == false && line.IndexOf("@PJL OKISECURE PASSWORD=") < 0)  // not already there...
                {
                    TraceUtil.LogMessage("Adding PrintID to " + fileName);
                    //isert the printid
                    //for some reason only inserts a single line if there's an extra \r 
                    line = line.Replace("%-12345X@PJL", "%-12345X@PJL OKISECURE PASSWORD=" + printId + " PERMANENT=ONCE\r\n@PJL");
                }
                if (string.IsNullOrEmpty(accountId) == false)
                {
                    string prevAccountId = dName2Value.ContainsKey("AccountId") ? (string) dName2Value["AccountId"] : null;
                    TraceUtil.LogMessage("Updating AccountID " + accountId + " to " + fileName);
                    // Without a parsed AccountId the header's account id is left as it was, even
                    // though the update is logged.
                    if (prevAccountId != null)
                        line = line.Replace("JOBACCOUNTID=" + prevAccountId + " ", "JOBACCOUNTID=" + accountId + " ");
                }

                using (Stream os = File.Create(PSVAgentConfig.Local.PrintFilesLocation + "\\" + newFileName))
                {
                    Byte[] bytes = Encoding.GetEncoding(28591).GetBytes(line);
                    os.Write(bytes, 0, bytes.GetLength(0));
                    // the rest of the output
                    os.Write(buffer, iEnterLanguagePos, (int)streamLength - iEnterLanguagePos);
                    os.Close();
                }
            }
        }
        /// <summary>
        /// Only enqueues. RunPrinting must then be called to start a worker if none is running.
        /// </summary>
        public void AddPrintJob(PrintJob pj)
        {
            lock (lockQueue)
                PrintJobs.Enqueue(pj);
        }
        /// <summary>
        /// returns null when there are no jobs
        /// </summary>
        /// <returns>null or PrintJob</returns>
        public PrintJob GetPrintJob()
        {
            // Monitor locks are re-entrant, so the worker calling this while already holding
            // lockQueue does not block.
            lock (lockQueue)
            {
                return PrintJobs.Count > 0 ? PrintJobs.Dequeue() : null;
            }
        }
        public void PrintFromQueueThread()
        {
            TraceUtil.TryLog(delegate()
            {
                w("Printing started for: " + this.address );
                string deviceModel = null;
                while (active)
                {
                    PrintJob pj;
                    lock (lockQueue)
                    {
                        // Taking a job and clearing active happen in one lock hold. RunPrinting
                        // therefore sees either a running worker or a stopped one with an empty
                        // queue, never a worker about to exit with a job still waiting.
                        pj = GetPrintJob();
                        if (pj == null)
                            this.active = false;
                    }
                    if (pj == null)  // no print jobs - exit the thread
                        break;

                    // Remembers the model of the last job taken so the power-save step after the
                    // loop can use it. It stays null if no job was taken.
                    deviceModel = pj.deviceModel;
                    // print it
                    try
                    {
                        string file = PSVAgentConfig.Local.PrintFilesLocation + "\\" + pj.filename;
                        w("Printing " + file + " to " + pj.address + ":" + pj.port);
                        // Jobs with neither id are sent unchanged through TcpFile. If either id is
                        // set, the header-rewriting overload is used.
                        if (pj.accountId == null && pj.printId == null)
                            this.SendFile(file, pj.address, pj.port);
                        else
                        {
                            SendFile(file, pj.address, pj.port, pj.printId, pj.accountId);
                        }
                        // mark the job as printed
                        PrintFilesDb.UpdateJobStatus(pj.id, "printed", this.address);

                        // and delete the file
                        if (PSVAgentConfig.Local.DEBUG == false)
                        {
                            FileInfo fi = new FileInfo(file);
                            fi.Delete();
                            w("Deleted " + file);
                        }
                    }
                    catch (FileNotFoundException)
                    {
                        // A missing file marks the row file_not_found, and the loop moves on to
                        // the next job.
                        PrintFilesDb.PrintFileNotFound(pj.id);
                    }
                    catch (Exception exc)
                    {
                        TraceUtil.LogError(exc);
                        w("Error: " + exc.Message);
                    }
                }
                w("Printing done for: " + this.address );
                // now that printing is done - enable power save on that device
                string powerSaveMessage = PowerSave.EnablePowerSave(this.address, deviceModel);
                w("PowerSave " + this.address + "\r\n" + powerSaveMessage);
            }
            );
            lock (lockQueue)
            {
                // Clears active only if this thread is still the recorded worker, so it cannot
                // switch off a newer worker started in the meantime.
                if (this.thread == Thread.CurrentThread)
                    this.active = false;
            }
        }
        /// <summary>
        /// Starts a thread only if none is marked active; the check and set are made under the
        /// queue lock.
        /// </summary>
        public void RunPrinting()
        {
            try
            {
                lock (lockQueue)
                {
                    if (this.active == false)
                    {
                        this.active = true;
                        // fire up printing thread
                        this.thread = new Thread(this.PrintFromQueueThread);
                        this.thread.IsBackground = true;
                        this.thread.Start();
                    }
                }
            }
            catch (Exception exc)
            {
                TraceUtil.LogError(exc);
            }
        }
        public void Stop()
        {
            // Clears active without taking the lock. The worker finishes its current job, exits at
            // the next loop check, and still runs the power-save step; jobs still queued stay in
            // the queue.
            this.active = false;
        }
    }
}
