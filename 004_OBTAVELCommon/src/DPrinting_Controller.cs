/*
 * Sends stored print files to a list of printers over P9100, LPR or FTP, with each transfer
 * running on its own background thread. MainLoop turns the printer IDs and file IDs into one file
 * queue per resolved printer. For firmware runs it marks the printers busy in the database and has
 * MC560 devices prove they can print an info page first. When IP filtering is on, it is enabled on
 * B6500 devices before sending. It then starts transfers for idle printers up to the thread limit,
 * polls them once a second, and logs each finished job. This repeats until no Ready printer has
 * work left, after which the filtering and status changes are undone.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Threading;

using PSVCore;
using OBTAVEL.Common.Network;
using OBTAVEL.Common.Database.Tables;

namespace OBTAVEL.Common
{
    /// <summary>
    /// All methods are static; a run's state lives in the locals of MainLoop and in the per-printer
    /// objects it builds.
    /// </summary>
    public class DPrinting_Controller
    {
        /// <summary>
        /// Chooses a sender by an exact, case-sensitive match on the protocol string and starts its
        /// PrintFile on a background thread. The sender is returned at once, so the caller polls
        /// its fields for progress instead of waiting.
        /// </summary>
        public static DPrintingBase PrintFile(int iCountSending,
                                              string strProtocol, string sIPAddress, string sAddress,
                                              string sFilename, int iBufferSize, int iLogID,
                                              int iTimeout, string strLPRQueue,
                                              string sFromAddress, string sToAddress, PSVPrinter p, IDPrintOutput objOutput)
        {
            DPrintingBase retval = null;
            if (strProtocol == "P9100")
            {
                retval = new DPrinting_P9100(iCountSending, sIPAddress, sAddress, sFilename, iBufferSize, iLogID,
                                             sFromAddress, sToAddress);
            }
            else if (strProtocol == "LPR")
            {
                retval = new DPrinting_LPR(iCountSending, sIPAddress, sAddress, sFilename, strLPRQueue, iLogID);
            }
            else if (strProtocol == "FTP")
            {
                string sUsername;
                string sPassword;
                // The credentials always come back as empty strings here, so the FTP sender is
                // built with an empty user name and password.
                GetUsernamePwdForFTP(p, out sUsername, out sPassword);
                retval = new DPrinting_FTP(iCountSending, sIPAddress, sAddress, sFilename, iTimeout, sUsername, sPassword, iLogID);
                // The model is searched for as a substring of this condition's value. A hit counts
                // as not capable, and so does an empty model name, since IndexOf("") returns 0.
                DataDict.ConditionElement c = PsvConfig.datadict.GetCondition(133);
                bool bModelNotCapable = (c.Value.IndexOf(p.Model) >= 0);
                if (bModelNotCapable)
                {
                    retval.sErrDesc = "Model does not support FTP";
                    retval.state = States.Error;
                    // Returning here skips the thread start, so the caller receives a sender that
                    // is already in Error with sErrDesc set.
                    return retval;
                }
            }
            Thread t = new Thread(retval.PrintFile);
            // A background thread does not keep the process alive if the caller exits while a
            // transfer is still running.
            t.IsBackground = true;
            t.Start();
            return retval;
        }

        /// <summary>
        /// The printer argument is not read; both out values are set to empty strings.
        /// </summary>
        private static void GetUsernamePwdForFTP(PSVPrinter p, out string sUsername, out string sPassword)
        {
            sUsername = string.Empty;
            sPassword = string.Empty;
        }

        /// <summary> 
        /// sending print job to print routines for each printer (only sends files which match their _inclusion filter_).
        /// </summary>
        public static string MainLoop(PSVData d, string protocol, string P_IDs, string files, string strLPRQueue,
                                      int iTimeout, int iBufferSize, int iMaxThreads, 
                                      bool bFirmwareUpgrade, bool bEnableIPFiltering, IDPrintOutput idp)
        {
            TraceUtil.InstanceLogTrace("DPrinting_P9100.MainLoop Started");
            // Error text builds up here as HTML fragments that start with "<br>". Appending to
            // null yields the text, so the method returns null when nothing failed.
            string sStatus = null;
            // Stays empty unless IP filtering is enabled. The same value is passed as both the
            // from and to address, both to the filter and to each P9100 sender.
            string sFromAddress = string.Empty;
            // Printers whose IDs do not parse or cannot be found are dropped silently, while
            // unresolvable addresses add a note to sStatus through the ref argument.
            List<PrinterWithFiles4Sending> lstPrinterFiles = PreparePrinterFilesList(d, P_IDs, files, ref sStatus);
            if (bFirmwareUpgrade)
            {
                // Printers are marked with status 2 for the length of a firmware run and reset to
                // 0 at the end, or when the MC560 info-page step throws.
                ChangePrinterStatus(2, lstPrinterFiles, P_IDs);
            }
            TraceUtil.InstanceLogTrace("Count of Printers for sending files " + lstPrinterFiles.Count);
            if (bEnableIPFiltering)
            {
                // The local machine's address is used as both ends of the filter range passed to
                // each B6500.
                sFromAddress = Engine.ComputerIPAddress();
                EnableIpFiltering(idp, sFromAddress, sFromAddress, lstPrinterFiles);
            }
            /* for MC560 FW upgrade. Find out the page count before and after firmware upgrade info print page.
             * if the page count after upgrade info print page was printed does not increase, abort the fw update process. */
            bool bMC560Upgrade = false;
            if (bFirmwareUpgrade) 
            {
                // Can throw if the browser disconnects, which ends the whole loop before any files
                // are sent; IP filtering and the printer status are reset before it is passed on.
                try
                {
                    // Sets MC560 printers to WaitingPrint or Error, or back to Ready. Only
                    // printers left in Ready state are given files below.
                    MC560PrintInfoPages(lstPrinterFiles, idp, out bMC560Upgrade); 
                }
                catch
                {
                    if (bEnableIPFiltering)
                    {
                        DisableIpFiltering(idp, lstPrinterFiles);
                    }
                    ChangePrinterStatus(0, lstPrinterFiles, P_IDs);
                    throw;
                }
            }
                                              
            // Running job number shared by all printers. It is the sender's iCountSending and the
            // row key in the output table, so the first job is 1.
            int iTotalPrinted = 0;
            // Seconds to sleep between polls of the active senders.
            int iSleep = 1;
            List<DPrintingBase> lstSendings = new List<DPrintingBase>();
            List<DPrintingBase> lstDonePrintings = new List<DPrintingBase>();
            if (idp != null)
            {
                idp.DisplayTableHeader();
            }
            // Keyed by IP address, it holds the last byte count traced, so a trace line is written
            // only when the count changes. Printers that share an address also share an entry.
            SortedDictionary<string, long> dStatus = new SortedDictionary<string, long>();
            // The loop ends only at the break below. That break is reached only on a pass that has
            // a free slot and finds no outstanding work.
            while (true)
            {
                // While every slot is busy, no new work is handed out and the completion test is
                // skipped; only polling runs.
                if (lstSendings.Count < iMaxThreads)
                {
                    // Stays true only if every printer has either emptied its queue with no
                    // transfer running, or is not Ready. Printers left in WaitingPrint or Error
                    // therefore never hold up the end of the loop.
                    bool bDoneWithAllPrintings = true;      // assume done, will be checked/updated below
                    foreach (PrinterWithFiles4Sending pf in lstPrinterFiles)
                    {
                        try
                        {
                            if (pf.DonePrintingAllFiles) continue;
                            if (pf.state != PrinterWithFiles4Sending.States.Ready) continue;
                            bDoneWithAllPrintings = false;
                            // Each printer has at most one transfer at a time. A busy printer has
                            // still set the flag above to false, so the loop keeps waiting for it.
                            if (pf.bIdle)
                            {
                                iTotalPrinted++;
                                // The queue cannot be empty here, because an idle printer with an
                                // empty queue was skipped as done.
                                FileInfo fileInfo = pf.qFiles.Dequeue();
                                string sFilename = fileInfo.sFileName;
                                // The log row is created before sending, and its ID travels with
                                // the sender so SaveStatus can complete the same row.
                                int iLogID = DPrinting.LogPrintingStarted(pf.p.P_ID, fileInfo.iFileID, protocol, iBufferSize);
                                pf.objSending = PrintFile(iTotalPrinted, protocol, pf.strPrinterIPAddress, pf.p.Address, sFilename,
                                                          iBufferSize, iLogID, iTimeout, strLPRQueue, sFromAddress, sFromAddress, pf.p, idp);
                                if (idp != null)
                                {
                                    pf.objSending.wEvent += new PsvCoreBase.wDelegate(idp.w);
                                }
                                // Any file name containing "RESTART", in any case, flags the
                                // sender, but only during a firmware run.
                                if (bFirmwareUpgrade && (sFilename.IndexOf("RESTART", StringComparison.InvariantCultureIgnoreCase) >= 0))
                                {
                                    pf.objSending.bRestartAfterFwPassed = true;
                                }

                                if (idp != null)
                                {
                                    idp.AddRow(iTotalPrinted, pf.p.Address, sFilename);
                                }
                                lstSendings.Add(pf.objSending);
                                if (lstSendings.Count >= iMaxThreads)
                                {
                                    // Leaving the foreach here still leaves the done flag false.
                                    // Printers not yet reached are served on a later pass.
                                    break;
                                }
                            }
                        }
                        catch (System.Exception ex)
                        {
                            // A failure for one printer is logged and noted, and the others are
                            // still served. If it happens after the dequeue, that file is not
                            // retried.
                            TraceUtil.LogError(ex);
                            sStatus += "<br>" + ex.Message;
                        }
                    }// foreach printerfiles
                    if (bDoneWithAllPrintings)
                    {
                        break;
                    }
                }
                try
                {
                    // The sleep runs on every pass, so a newly started sender is first checked at
                    // least one second after it starts.
                    Thread.Sleep(iSleep * 1000);
                    bool bHasFinished = false;
                    // progress report
                    foreach (DPrintingBase s in lstSendings)
                    {
                        // This only decides whether the list of active senders must be rebuilt
                        // below.
                        if (s.IsFinished() == true)
                        {
                            bHasFinished = true;
                        }

                        if (!dStatus.ContainsKey(s.sIPAddress) || (dStatus[s.sIPAddress] != s.lBytesSent))
                        {
                            TraceUtil.InstanceLogTrace(s.sIPAddress + ": Bytes Sent " + s.lBytesSent + ": Total Bytes " + s.lTotalBytes);
                            dStatus[s.sIPAddress] = s.lBytesSent;
                        }
                        if (idp != null)
                        {
                            idp.ShowProgress(s.iCountSending, s.lBytesSent, s.lTotalBytes);
                            // A PJL response is shown at most once and then cleared; it is echoed
                            // only during a firmware run. Clearing happens only when an output
                            // object exists.
                            if (s.sPjlResponse != null)
                            {
                                if (bFirmwareUpgrade)
                                {
                                    idp.w("<li>Response from " + s.sAddress + ": " +
                                          s.sPjlResponse.Replace("@PJL ", "").Replace("OKIRESOURCEWRITE LOCATION=", ""));
                                }
                                s.sPjlResponse = null;
                            }
                        }
                    }
                    if (bHasFinished)
                    {
                        // Finished senders are moved out of the active list, so each one is
                        // displayed and saved exactly once and frees a slot for the next pass.
                        List<DPrintingBase> lst = new List<DPrintingBase>();
                        foreach (DPrintingBase x in lstSendings)
                        {
                            if (x.IsFinished() == false)
                            {
                                lst.Add(x);
                            }
                            else
                            {
                                lstDonePrintings.Add(x);
                                if (idp != null)
                                {
                                    idp.DisplayResult(x.iCountSending, x.sFilename, x.sIPAddress, x.sAddress,
                                                      string.IsNullOrEmpty(x.sErrDesc) ? "Done" : x.sErrDesc);
                                }
                                SaveStatus(x);
                            }
                        }
                        lstSendings = lst;
                    }
                }
                catch (System.Exception ex)
                {
                    // A polling error is logged and noted, and the loop continues with the next
                    // pass.
                    TraceUtil.InstanceLogTrace("Error in MainLoop " + ex.Message);
                    Engine.LogError(ex);
                    sStatus += "<br>" + ex.Message;
                }
            }

            // for MC560 FW upgrade.
            if (bFirmwareUpgrade && !bMC560Upgrade)
            {
                // Skipped whenever any MC560 was in the list. The flag is set as soon as one is
                // found, even if its info page was never sent.
                VerifyFirmwareAfterUpgrade(d, idp, P_IDs);      // Verify Firmware After Upgrade
            }
            if (bEnableIPFiltering)
            {
                DisableIpFiltering(idp, lstPrinterFiles);
            }
            if (bFirmwareUpgrade)
            {
                ChangePrinterStatus(0, lstPrinterFiles, P_IDs);
            }
            TraceUtil.InstanceLogTrace("DPrinting_P9100.MainLoop Completed");
            return sStatus;
        }

        /// <summary>
        /// Does nothing unless the stored PJL response contains "OKIWRITE PASSED"; otherwise it
        /// only writes a restart message to the output.
        /// </summary>
        private static void RestartAfterFirmwareWrite(DPrintingBase objSending, IDPrintOutput idp)
        {
            if (objSending.sPjlResponse.IndexOf("OKIWRITE PASSED") < 0) return;
            idp.w("<br>Restarting print device...");
        }

        private static void ChangePrinterStatus(int iPrinterStatus, List<PrinterWithFiles4Sending> lstPrinterwithFiles, string P_IDs)
        {
            // Each ID is passed through int parsing, so only integers reach the SQL IN list. For
            // example, "3, 7,x" becomes "3,7", because leading white space is accepted and "x" is
            // dropped.
            List<string> lstSafeP_IDs = new List<string>();
            foreach (string sP_ID in (P_IDs ?? string.Empty).Split(','))
            {
                int iP_ID;
                if (int.TryParse(sP_ID, out iP_ID)) lstSafeP_IDs.Add(iP_ID.ToString());
            }
            using (PsvDatabase pdb = EditionOption.Current.GetPsvDatabase())
            {
                pdb.DotSql.Update.Tbl("Printer").Set.Fld("Status").EQ.Val(iPrinterStatus).Where.Fld("P_ID").In.LP.AddSql(string.Join(",", lstSafeP_IDs)).RP.
                           Exec();
            }
            // The database update covers every parsed ID, but only printers that made it into the
            // list have their in-memory Status changed as well.
            foreach (PrinterWithFiles4Sending pw in lstPrinterwithFiles)
            {
                pw.p.Status = iPrinterStatus;
            }
        }

        /// <summary>
        /// Finds the MC560 printers and reads each one's page count. It sends a PJL info page to
        /// each over port 9100, then checks which counts go up. Printers whose count rises return
        /// to Ready, those whose send fails become Error, and the rest stay in WaitingPrint so
        /// MainLoop never sends them files.
        /// </summary>
        private static void MC560PrintInfoPages(List<PrinterWithFiles4Sending> lstPrintersWithFiles, IDPrintOutput objOutput, out bool bMC560Upgrade)
        {
            TraceUtil.InstanceLogTrace("MC560PrintInfoPages Started");
            bMC560Upgrade = false;
            Dictionary<int, PrinterWithFiles4Sending> dIP2PrintersWithFiles = new Dictionary<int, PrinterWithFiles4Sending>();
            List<PSVPrinter> lstMC560Printers = new List<PSVPrinter>();
            foreach (PrinterWithFiles4Sending p in lstPrintersWithFiles)
            {
                if (p.p.Model != "MC560") continue;
                int P_ID = p.p.P_ID;
                dIP2PrintersWithFiles[P_ID] = p;
                lstMC560Printers.Add(p.p);
            }
            if (dIP2PrintersWithFiles.Count == 0) return;
            // The flag is set before the info-page file is read. If that file is missing, the
            // method returns with the flag true and every MC560 still Ready.
            bMC560Upgrade = true;
            string sFwInfoPjlPrintJob = MC560_FW_Upgrade_Test();
            if (string.IsNullOrEmpty(sFwInfoPjlPrintJob)) return;
            OBTAVEL.Common.Network.DPrinting_PageCount obj = new DPrinting_PageCount();
            obj.wEvent += new PsvCoreBase.wDelegate(objOutput.w);      // pass through events to user
            objOutput.w("<p>Collecting PageCount before Printing Firmware Info Page</p>");
            Dictionary<int, int> d1 = obj.GetPageCounts(lstMC560Printers);
            objOutput.w("<p>Printing Firmware Info pages to MC560 devices...</p>");
            string sFwInfoDescription = "Firmware Upgrade Info";
            List<PSVPrinter> lstFwInfoPagePjlPrinted = new List<PSVPrinter>();
            foreach (PrinterWithFiles4Sending x in dIP2PrintersWithFiles.Values)
            {
                try
                {
                    Port9100.Send(x.p.Address, x.p.Protocol, Port9100.PjlPrintJob(sFwInfoDescription, sFwInfoPjlPrintJob));
                    // Marked as waiting before any proof of printing, so a printer that never
                    // shows a page count increase stays excluded.
                    x.state = PrinterWithFiles4Sending.States.WaitingPrint;
                    lstFwInfoPagePjlPrinted.Add(x.p);
                }
                catch (Exception ex)
                {
                    x.state = PrinterWithFiles4Sending.States.Error;
                    TraceUtil.LogError(ex);
                    objOutput.w("Error: " + x.p.Address + " : " + x.p.Model + " : " + ex.Message + "<br>\r\n"); continue;
                }
            }
            objOutput.w("<p>Collecting PageCount after Printing Firmware Info Page</p>");
            // Polls at most 6 times, 20 seconds apart, so the check lasts at most about two
            // minutes. It stops early once every sent page has been confirmed.
            for (int iIterations = 0; ((iIterations < 6) && (lstFwInfoPagePjlPrinted.Count > 0)); iIterations++)
            {
                if (!objOutput.IsClientConnected())
                {
                    // Thrown to stop the firmware run when the client has gone away; MainLoop
                    // undoes filtering and status and then passes it on.
                    throw new ApplicationException("Browser not connected!!");
                }
                Thread.Sleep(20 * 1000);
                Dictionary<int, int> d2 = obj.GetPageCounts(lstFwInfoPagePjlPrinted);
                foreach (KeyValuePair<int, int> kvp in d2)
                {
                    int P_ID = kvp.Key;
                    // Compared with the count read before the page was sent. For example, 1200
                    // before and 1201 after moves the printer back to Ready.
                    int iPageCountBefore = d1[P_ID];
                    int iPageCountAfter = kvp.Value;
                    if (iPageCountAfter > iPageCountBefore)     // page count increased? 
                    {
                        PrinterWithFiles4Sending pPrinterWithFileToChange = dIP2PrintersWithFiles[P_ID];
                        pPrinterWithFileToChange.state = PrinterWithFiles4Sending.States.Ready;     // printed correctly.
                        // Removing the printer here also removes it from the next page-count
                        // request.
                        lstFwInfoPagePjlPrinted.Remove(pPrinterWithFileToChange.p);
                    }
                }
            }
            foreach (PSVPrinter x in lstFwInfoPagePjlPrinted)
            {
                objOutput.w("<li>" + x.Address + " " + x.Model + " did not print info page. Not upgrading firmware.");
                TraceUtil.InstanceLogTrace(x.Address + " " + x.Model + " did not print info page. Not upgrading firmware.");
            }
            objOutput.w("<pre>" + sFwInfoPjlPrintJob + "</pre>");
            TraceUtil.InstanceLogTrace("MC560PrintInfoPages Completed");
        }

        /// <summary>
        /// Returns the contents of the MC560 info-page text file in the Data folder. Returns null
        /// if the file is missing or if reading it throws, which makes the info-page step skip
        /// sending.
        /// </summary>
        public static string MC560_FW_Upgrade_Test()
        {
            try
            {
                string sFwText = PsvConfig.TargetDirectory + "\\Data\\" + "MC560_CU_FW_update.txt";
                if (!System.IO.File.Exists(sFwText)) return null;
                return Port9100.ReadTextFile(sFwText);
            }
            catch (Exception ex)
            {
                TraceUtil.LogError(ex); return null;
            }
        }

        /// <summary>
        /// Affects only B6500 printers. A failure is written to the output and the next printer is
        /// tried; idp is used without a null check.
        /// </summary>
        private static void DisableIpFiltering(IDPrintOutput idp, List<PrinterWithFiles4Sending> lstPrinterFiles)
        {
            foreach (PrinterWithFiles4Sending x in lstPrinterFiles)
            {
                if (x.p.Model == "B6500")
                {
                    try
                    {
                        idp.w("<li>Disabling IP Filtering at " + x.p.Address + " ... ");
                        OBTAVEL.Common.Web.B6500Web.DisableIpFiltering(x.p.Address);
                        idp.w(" Done");
                    }
                    catch (Exception ex)
                    {
                        TraceUtil.LogError(ex);
                        idp.w("Error: " + ex.Message); continue;
                    }
                }
            }
        }

        /// <summary>
        /// Mirror of DisableIpFiltering with the same B6500-only selection and the same per-printer
        /// error handling.
        /// </summary>
        private static void EnableIpFiltering(IDPrintOutput idp, string sFromAddress, string sToAddress, List<PrinterWithFiles4Sending> lstPrinterFiles)
        {
            foreach (PrinterWithFiles4Sending x in lstPrinterFiles)
            {
                if (x.p.Model == "B6500")
                {
                    try
                    {
                        idp.w("<li>Enabling IP Filtering at " + x.p.Address + " ... ");
                        OBTAVEL.Common.Web.B6500Web.EnableIpFiltering(x.p.Address, sFromAddress, sToAddress);
                        idp.w(" Done");
                    }
                    catch (Exception ex)
                    {
                        TraceUtil.LogError(ex);
                        idp.w("Error: " + ex.Message); continue;
                    }
                }
            }
        }

        private static void VerifyFirmwareAfterUpgrade(PSVData d, IDPrintOutput idp, string P_IDs)
        {
            // The 90-second wait is passed to VerifyFirmware, and the same figure is shown to the
            // user.
            int iWait = 90;
            idp.w("<p>Waiting " + iWait + " seconds for devices to reboot after firmware update...<br>");
            OBTAVEL.Common.Network.DPrinting_Firmware obj = new DPrinting_Firmware();
            obj.wEvent += new PsvCoreBase.wDelegate(idp.w);
            obj.VerifyFirmware(d, P_IDs, iWait);
        }

        /// <summary>
        /// Builds one entry per parseable, existing printer ID in the order given. A repeated ID
        /// yields a repeated entry, each with its own copy of the file queue.
        /// </summary>
        private static List<PrinterWithFiles4Sending> PreparePrinterFilesList(PSVData d, string P_IDs, string files, ref string sStatus)
        {
            List<PrinterWithFiles4Sending> lstPrinterFiles = new List<PrinterWithFiles4Sending>();
            foreach (string strP_ID in P_IDs.Split(','))
            {
                try
                {
                    int iP_ID;
                    if (int.TryParse(strP_ID, out iP_ID))
                    {
                        PSVPrinter p = d.GetPrinter(iP_ID);
                        if (p != null)
                        {
                            PrinterWithFiles4Sending pf = new PrinterWithFiles4Sending(p, files);
                            // Printers with the DNS protocol are resolved to an IP address; for
                            // all others the stored address is used as is.
                            pf.strPrinterIPAddress = (pf.p.Protocol == "DNS")
                                                   ? Engine.DNS2IPaddress(pf.p.Address)
                                                   : pf.p.Address;
                            if (string.IsNullOrEmpty(pf.strPrinterIPAddress))
                            {
                                sStatus += "<br>Could not resolve Printer Address: " + p.Address;
                                continue;
                            }
                            lstPrinterFiles.Add(pf);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Engine.LogError(ex);
                    sStatus += "<BR>" + ex.Message;
                    TraceUtil.InstanceLogTrace("Error in PreparePrinterFilesList " + ex.Message);
                }
            }
            return lstPrinterFiles;
        }

        private static void SaveStatus(DPrintingBase obj)
        {
            // A job counts as successful exactly when it has no error text, whatever its byte
            // count.
            DPrintFile.DPrintStatus status = string.IsNullOrEmpty(obj.sErrDesc)
                                           ? DPrintFile.DPrintStatus.Success
                                           : DPrintFile.DPrintStatus.Failed;
            DPrinting.LogPrintingCompleted((int)status, obj.lBytesSent, obj.sErrDesc, obj.iLogID);
        }

        class FileInfo
        {
            public int iFileID;
            public string sFileName;
        }
        class PrinterWithFiles4Sending
        {
            /// <summary>
            /// A new object starts as Ready, the first value, so only the MC560 step moves printers
            /// out of it.
            /// </summary>
            public enum States { Ready, WaitingPrint, Done, Error };
            public Queue<FileInfo> qFiles = new Queue<FileInfo>();
            /// <summary>
            /// Static cache of file names shared by every instance and every run. A file ID that
            /// resolved to an empty name keeps that empty name and is not looked up again.
            /// </summary>
            public static Dictionary<int, string> dFileID2Info = new Dictionary<int, string>();
            public PSVPrinter p;
            public string strPrinterIPAddress;
            public States state;
            public DPrintingBase objSending;
            /// <summary>
            /// Idle means no transfer has been started yet or the last one has finished.
            /// </summary>
            public bool bIdle { get { return (objSending == null || objSending.IsFinished()); } }
            public PrinterWithFiles4Sending(PSVPrinter p, string files)
            {
                this.p = p;
                foreach (string sFileID in files.Split(','))
                {
                    int iFileID;
                    if (int.TryParse(sFileID, out iFileID))
                    {
                        string sFileName = string.Empty;
                        if (dFileID2Info.ContainsKey(iFileID))
                        {
                            sFileName = dFileID2Info[iFileID];
                        }
                        else
                        {
                            sFileName = DPrintFile.GetFileNameFromDB(iFileID);
                            dFileID2Info[iFileID] = sFileName;
                        }
                        // A file is queued only if it has a name and exists when the object is
                        // built. Queue order follows the order of the file IDs string.
                        if (!string.IsNullOrEmpty(sFileName) && System.IO.File.Exists(sFileName))
                        {
                            qFiles.Enqueue(new FileInfo() { iFileID = iFileID, sFileName = sFileName });
                        }
                    }
                }
            }
            /// <summary>
            /// True only when nothing is running and nothing is queued.
            /// </summary>
            public bool DonePrintingAllFiles { get { return (bIdle && qFiles.Count == 0); } }
        }
    }
}
