/*
 * Sends print files to network printers and reports each result as HTML. SendFiles reads the
 * selected printer rows and derives FTP credentials for each one through the CheckConditionEvent
 * callback. It resolves every file name to a path and sends it according to the sProtocol field,
 * through PrintLPR (lpr.exe), P9100PrintFile (raw TCP) or FtpUpload (IPWorks FTP). Progress is
 * written to the current HTTP response while it runs, so SendFiles needs a live request context.
 * LogPrintingStarted and LogPrintingCompleted are a separate pair that record one send in the
 * DPrintLog table, with the ID returned by the first passed to the second.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using OBTAVEL.DataDict;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Web;
using PSVCore;
using nsoftware.IPWorks;
using Microsoft.VisualBasic;
using System.Data.Common;
namespace OBTAVEL.Common
{
    public class DPrinting : CommonBase
    {
        #region "Fields"
        /// <summary>
        /// Callback that answers a numbered condition for one printer; SendFiles asks it about 148
        /// to pick the FTP user and 141 to decide whether the password comes from the MAC address.
        /// </summary>
        public delegate bool CheckConditionDelegate(int P_ID, string Address, int condition);
        public event CheckConditionDelegate CheckConditionEvent;
        public const string PROTOCOL_LPR = "LPR";
        public const string PROTOCOL_P9100 = "P9100";
        public const string PROTOCOL_FTP = "FTP";
        /// <summary>
        /// Selects the branch in SendFiles; a value other than the three protocol constants leaves
        /// ok false, so every file counts as failed.
        /// </summary>
        public string sProtocol = PROTOCOL_LPR;
        /// <summary>
        /// Queue handed to PrintLPR; null or empty falls back to "print" there.
        /// </summary>
        public string sLPRqueue;
        public const string UPLOAD_FOLDER = "upload";
        public int timeout = 60;
        /// <summary>
        /// Created on first use by FtpUpload and kept between calls; set back to null after any
        /// exception so the next upload starts with a new component.
        /// </summary>
        Ftp ipwFtp = null;
        int sL_ID;
        DataDictReader DataDict;
        #endregion
        #region "Constructors"
        /// <summary>
        /// method becomes the event's handler and must not be null, because SendFiles and
        /// GetUsernamePwdForFtp invoke the event without a null check.
        /// </summary>
        public DPrinting(DataDictReader objDataDict, int intL_ID, CheckConditionDelegate method)
        {
            sL_ID = intL_ID;
            DataDict = objDataDict;
            CheckConditionEvent = method;
        }
        #endregion
        #region "Methods"
        /// <summary>
        /// Logs on, uploads the local file under its bare name with spaces turned into underscores,
        /// and logs off; returns false with the exception message in errDesc if any step throws.
        /// </summary>
        public bool FtpUpload(string address, string username, string password, string filename, ref string errDesc, int timeout)
        {
            try
            {
                string RemoteFileName = null;
                int NotUsed = 0;

                if (ipwFtp == null)
                {
                    ipwFtp = new Ftp();
                }

                NotUsed = Strings.InStrRev(filename, @"\");
                RemoteFileName = filename.Substring(NotUsed).Replace(" ", "_");

                // Cleared before logon so a path or file left from an earlier call on the reused
                // component does not carry over.
                ipwFtp.RemotePath = "";
                ipwFtp.RemoteFile = "";
                ipwFtp.RemoteHost = address;
                ipwFtp.User = username;
                ipwFtp.Password = password;
                ipwFtp.Logon();

                ipwFtp.LocalFile = filename;
                ipwFtp.RemoteFile = RemoteFileName;

                // Uses the timeout parameter, not the field of the same name, and it is set only
                // after Logon.
                ipwFtp.Timeout = timeout;

                ipwFtp.Upload();
                ipwFtp.Logoff();

                return true;
            }
            catch (Exception exFTP)
            {
                errDesc = exFTP.Message;
                ipwFtp = null;
                return false;
            }

        }

        /// <summary>
        /// Keeps only the comma-separated pieces that parse as integers and rewrites them in
        /// canonical form, so " 1, 02,x,3" becomes "1,2,3"; null or empty input is returned
        /// unchanged.
        /// </summary>
        private static string ToIdList(string ids)
        {
            if (string.IsNullOrEmpty(ids))
            {
                return ids;
            }
            List<string> parts = new List<string>();
            foreach (string part in ids.Split(','))
            {
                int id;
                if (int.TryParse(part.Trim(), out id))
                {
                    parts.Add(id.ToString());
                }
            }
            return string.Join(",", parts.ToArray());
        }

        /// <summary>
        /// Returns the absolute path of name inside baseFolder, or null if the result lands outside
        /// that folder or path resolution throws.
        /// </summary>
        private static string ResolveUploadPath(string baseFolder, string name)
        {
            try
            {
                string root = Path.GetFullPath(baseFolder).TrimEnd('\\') + @"\";
                string full = Path.GetFullPath(root + name.Trim());
                return full.StartsWith(root, StringComparison.OrdinalIgnoreCase) ? full : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// For every printer row and every file name, sends the file and appends an HTML line with
        /// the result; returns the accumulated log and, unless blnForSchedule, writes it to the
        /// response.
        /// </summary>
        public string SendFiles(string P_IDs, string filenames, int timeout, bool blnShowAddress, bool blnForSchedule, int SC_ID, string strFTPFolderPath)
        {
            string SQL = null;
            string address = null;
            string UserName = null;
            string Password = null;
            string filename = null;
            string filepath = null;
            string logmsg = null;
            string errDesc = null;
            string identifier = null;

            int index = 0;
            int pass = 0;
            int fail = 0;

            DbDataReader objReader = null;
            Array files = null;
            string psvappspath = null;
            string log = "";
            PSVDB objPrint = null;
            PSVDB objTemp1 = null;

            string sPRN_model;
            int P_ID;
            string MACaddress;
            bool blnFWUpgrade;

            // MapPath requires HttpContext.Current, so this method cannot run outside an ASP.NET
            // request.
            psvappspath = HttpContext.Current.Server.MapPath(UPLOAD_FOLDER);
            // Names are split on commas without trimming; ResolveUploadPath trims them, the
            // DPrintLogEnabled branch does not.
            files = filenames.Split(',');

            // ToIdList reduces P_IDs to integers before they go into the IN list.
            SQL = "SELECT * FROM [Printer] WHERE P_ID IN ( " + ToIdList(P_IDs) + " ) " + Engine.STATUS_CONDITION;

            using (objPrint = NewPSVDB())
            {
                objReader = objPrint.db.GetReader(SQL);

                while (objReader.Read())
                {
                    address = objReader["address"].ToString();

                    sPRN_model = objReader["Model"].ToString();
                    // With blnShowAddress the label is "address (model)"; otherwise it is the
                    // model, followed by ", name" when the Name column is non-null and non-empty.
                    if (blnShowAddress)
                    {
                        identifier = address + " (" + objReader["Model"].ToString() + ")";
                    }
                    else
                    {
                        identifier = sPRN_model;
                        if (Convert.IsDBNull(objReader["Name"])==false && objReader["Name"].ToString() != "")
                        {
                            identifier = identifier + ", " + objReader["Name"].ToString();
                        }
                    }

                    P_ID = Engine.SafeCInt(objReader["P_ID"]);
                    // Credentials are fixed per printer before the file loop: user root when
                    // condition 148 holds, otherwise admin.
                    if (CheckConditionEvent(P_ID, address, 148))
                    {
                        UserName = "root";
                    }
                    else
                    {
                        UserName = "admin";
                    }
                    blnFWUpgrade = CheckConditionEvent(P_ID, address, 141);
                    if (blnFWUpgrade)
                    {
                        MACaddress = null;
                        try
                        {
                            MACaddress = objReader["MACaddress"].ToString();
                        }
                        catch (Exception)
                        {
                            MACaddress = "";
                        }
                        // Password is the MAC from character 10 on without dashes, in upper case:
                        // "00-11-22-33-44-55" gives "334455"; nine characters or fewer give an
                        // empty password.
                        Password = MACaddress.Length > 9 ? MACaddress.Substring(9).Replace("-", "").ToUpper() : "";
                    }
                    else
                    {
                        Password = "";
                    }

                    // One list item per printer; the file lines below are appended to it.
                    log = log + "<li>" + DataDict.StringName(717, sL_ID) + ": " + HttpUtility.HtmlEncode(identifier);

                    foreach (string f in files)
                    {
                        filename = f;
                        log = log + "<br> " + DataDict.StringName(1702, sL_ID) + ": " + HttpUtility.HtmlEncode(filename) + " ... ";
                        // Interactive mode flushes the log to the response before each send and
                        // clears it, so the user sees progress and the returned string keeps only
                        // what follows the last flush.
                        if (blnForSchedule == false)
                        {
                            // With DPrintLogEnabled the name is used as a path exactly as given;
                            // otherwise it must resolve inside the upload folder.
                            if (ObtavelConfig.DPrintLogEnabled)
                            {
                                filepath = filename;
                            }
                            else
                            {
                                filepath = ResolveUploadPath(psvappspath, filename);
                            }
                            HttpContext.Current.Response.Write(log);
                            HttpContext.Current.Response.Flush();
                            log = "";
                        }
                        else
                        {
                            if (ObtavelConfig.DPrintLogEnabled)
                            {
                                filepath = filename;
                            }
                            else
                            {
                                filepath = ResolveUploadPath(psvappspath, filename);
                            }
                            // Scheduled mode writes only the encoded path; the log keeps growing
                            // and is returned whole.
                            HttpContext.Current.Response.Write(HttpUtility.HtmlEncode(filepath));
                        }
                        bool ok = false;
                        // A name that ResolveUploadPath rejected is reported as failed without
                        // trying any protocol.
                        if (filepath == null)
                        {
                            errDesc = "Error: invalid file name";
                        }
                        else switch (this.sProtocol)
                        {
                            case PROTOCOL_LPR:
                                logmsg = DPrinting.PrintLPR(filepath, address, sLPRqueue);
                                // PrintLPR returns lpr.exe output or an error text; only an empty
                                // result counts as success, and any text is shown in the log.
                                if (string.IsNullOrEmpty(logmsg))
                                {
                                    ok = true;
                                }
                                else
                                {
                                    log += " LPR " + HttpUtility.HtmlEncode(logmsg) + " ";
                                }
                                break;
                            case PROTOCOL_P9100:

                                ok = P9100PrintFile(address, filepath, ref errDesc);
                                break;
                            case PROTOCOL_FTP:

                                ConditionElement o_Condition = null;
                                bool blnIsLaserJet = false;

                                o_Condition = this.DataDict.GetCondition(133);
                                // IndexOf is a substring test, so a model listed in condition 133
                                // gets no upload and ok stays false, counting as a failure; an
                                // empty model string always matches.
                                blnIsLaserJet = o_Condition.Value.IndexOf(sPRN_model) >= 0;

                                if (!blnIsLaserJet)
                                {
                                    ok = FtpUpload(address, UserName, Password, filepath, ref errDesc, timeout);
                                }

                                break;
                        }
                        if (ok)
                        {
                            log = log + "<img src='icons/check.gif'> " + DataDict.StringName(787, sL_ID);
                            pass++;
                        }
                        else
                        {
                            // errDesc holds whatever the last failing call or the null-path branch
                            // stored in it.
                            log = log + "<img src='icons/fail.gif'> <font color='red'>" + DataDict.StringName(1716, sL_ID) + " " + HttpUtility.HtmlEncode(errDesc) + " ()</font>";
                            fail++;
                            // In scheduled mode each failed file writes its own action-log entry
                            // with status -1 and the error text.
                            if (blnForSchedule)
                                using (objTemp1 = CommonBase.NewPSVDB())
                                    objTemp1.PopulateActionLog(0, SC_ID, 7, -1, errDesc);
                        }
                        log = log + " (" + this.sProtocol + ")";
                    }

                    log += "<BR><BR>";
                }
                objReader.Close();

                // Totals count printer-file pairs, so 2 printers and 3 files give 6, split into
                // pass and fail.
                log += "</ul>" + DataDict.StringName(1717, sL_ID) + " " + (pass + fail) + "&nbsp;&nbsp;&nbsp;&nbsp;" + DataDict.StringName(817, sL_ID) + ": " + pass + "&nbsp;&nbsp;&nbsp;&nbsp;" + DataDict.StringName(1718, sL_ID) + ": " + fail;
                if (blnForSchedule)
                {
                    // A scheduled run records one success entry only when no file failed;
                    // otherwise only the per-file failure entries exist.
                    if (fail == 0)
                        objPrint.PopulateActionLog(0, SC_ID, 7, 1, "");
                }
                else
                {
                    HttpContext.Current.Response.Write(log);
                    HttpContext.Current.Response.Flush();
                }
            }
            return log;
        }

        /// <summary>
        /// Applies the same user and password rules as SendFiles, but takes the MAC address as a
        /// parameter instead of reading it from a data reader.
        /// </summary>
        private void GetUsernamePwdForFtp(string Address, ref string username, ref string password, int iP_ID, string sMacAddress)
        {
            if (CheckConditionEvent(iP_ID, Address, 148))
            {
                username = "root";
            }
            else
            {
                username = "admin";
            }
            bool blnFWUpgrade = CheckConditionEvent(iP_ID, Address, 141);
            if (blnFWUpgrade)
            {
                string MACaddress = null;
                try
                {
                    MACaddress = sMacAddress;
                }
                catch (Exception)
                {
                    MACaddress = "";
                }
                password = MACaddress.Length > 9 ? MACaddress.Substring(9).Replace("-", "").ToUpper() : "";
            }
            else
            {
                password = "";
            }
        }

        #region "Logging"
        /// <summary>
        /// Closes a DPrintLog row made by LogPrintingStarted: stamps Sent with the current time and
        /// sets Status and Message. Does nothing when DPrintLogEnabled is off.
        /// </summary>
        public static void LogPrintingCompleted(int iStatus, double dSent, string strMessage, int iLogID)
        {
            if (ObtavelConfig.DPrintLogEnabled)
            {
                using (PSVDB psvdb = new PSVDB())
                {
                    PSVCore.DotSqlBuilder dotsql = psvdb.db.DotSql.Update.Tbl("DPrintLog")
                        .Set.Fld("Sent").EQ.Val(DateTime.Now).CM.Fld("Status").EQ.Val(iStatus).CM.Fld("Message").EQ.Val(strMessage);
                    // BytesSent is written only when dSent is non-zero, so a zero leaves the
                    // column unchanged.
                    if (dSent != 0)
                    {
                        dotsql = dotsql.CM.Fld("BytesSent").EQ.Val(dSent);
                    }
                    dotsql = dotsql.Where.Fld("ID").EQ.Val(iLogID);
                    dotsql.Exec();
                }
            }
        }

        /// <summary>
        /// Inserts a DPrintLog row for a send that is starting and returns its new ID, or 0 without
        /// touching the database when DPrintLogEnabled is off.
        /// </summary>
        public static int LogPrintingStarted(int iPrinterID, int iFileID, string sProtocol, int iBufferSize)
        {
            if (ObtavelConfig.DPrintLogEnabled == false)
            {
                return 0;
            }
            DateTime dteNow = DateTime.Now;
            string sProtoDescription = sProtocol;
            // Raw-port sends record their buffer size in the protocol text, for example "P9100
            // (8192)".
            if (sProtocol == DPrinting.PROTOCOL_P9100)
            {
                sProtoDescription += " (" + iBufferSize + ")";
            }
            using (PSVDB psvdb = new PSVDB())
            {
                //Insert New Data
                int iLogID = psvdb.db.GetNextID("DPrintLog", "ID");
                // The row starts with Status 3 and SendStarted set to now; LogPrintingCompleted
                // later overwrites Status for this ID.
                psvdb.db.DotSql.Insert.Tbl("DPrintLog").LP.Fld("P_ID").CM.Fld("FileID").CM.Fld("SendStarted").CM.Fld("Status").CM.Fld("Protocol").CM.Fld("ID").RP
                    .Values.LP.Val(iPrinterID).CM.Val(iFileID).CM.Val(dteNow).CM.Val(3).CM.Val(sProtoDescription).CM.Val(iLogID).RP
                    .Exec();
                return iLogID;
            }
        }
        #endregion

        #region "various print methods"
        /// <summary>
        /// Opens a TCP connection to port 9100 and writes the whole file as raw bytes; returns true
        /// with an empty sErrDesc, otherwise false with an "Error:" text.
        /// </summary>
        private bool P9100PrintFile(string sAddress, string sFilename, ref string sErrDesc)
        {
            TcpClient client = new TcpClient();
            NetworkStream stream = null;
            try
            {
                Int32 iPort = 9100;
                client.NoDelay = true;
                // IPAddress.Parse accepts only an IP literal; a host name throws, and the catch
                // reports it.
                IPAddress ipAdrNew = IPAddress.Parse(sAddress);
                client.Connect(ipAdrNew, iPort);
                stream = client.GetStream();

                if (stream.CanWrite)
                {
                    FileInfo info = new FileInfo(sFilename);

                    // The file is read fully into memory in one buffer, and its length is cast to
                    // int.
                    int numBytes = (int)info.Length;
                    FileStream fstream = new FileStream(sFilename, FileMode.Open, FileAccess.Read);
                    BinaryReader reader_Renamed = new BinaryReader(fstream);
                    byte[] toBytes = reader_Renamed.ReadBytes(numBytes);
                    reader_Renamed.Close();
                    fstream.Close();
                    stream.Write(toBytes, 0, toBytes.Length);
                    stream.Close();
                    sErrDesc = "";
                    return true;
                }
                else if (!(stream.CanWrite))
                {
                    sErrDesc = "Error: cannot write";
                }
            }
            catch (Exception ex)
            {
                sErrDesc = "Error: " + ex.Message;
            }
            finally
            {
                // Runs on every path, including the early return, so the connection is always
                // closed.
                client.Close();
                if (stream != null)
                    stream.Dispose();
            }
            return false;
        }

        /// <summary>
        /// Removes double quotes, spaces and tabs so the value stays a single lpr.exe argument: "my
        /// queue" becomes "myqueue"; null stays null.
        /// </summary>
        private static string CleanLprToken(string value)
        {
            if (value == null)
            {
                return null;
            }
            return value.Replace("\"", "").Replace(" ", "").Replace("\t", "");
        }

        /// <summary>
        /// Print a file using the LPR utility that comes with Windows.  
        /// </summary>
        /// <param name="sFile">Full path of the file that should be printed</param>
        /// <param name="sAddress">The IP address of the printer.</param>
        /// <param name="sQueue">raw queue or print queue.  raw = direct to printer. print = to spool</param>
        /// <returns>Reply from printer</returns>
        public static string PrintLPR(string sFile, string sAddress, string sQueue)
        {
            string args = "";
            try
            {
                if (string.IsNullOrEmpty(sQueue))
                {
                    sQueue = "print";
                }
                Process lprProcess = new Process();
                string fileName = "lpr.exe";
                // Produces " -S host -P queue -o l "path""; quotes are stripped from the path so
                // it cannot end its own quoting.
                args = " -S " + CleanLprToken(sAddress) + " -P " + CleanLprToken(sQueue) + " -o l \"" + (sFile == null ? null : sFile.Replace("\"", "")) + "\"";

                lprProcess.StartInfo.FileName = fileName;
                lprProcess.StartInfo.UseShellExecute = false;
                lprProcess.StartInfo.CreateNoWindow = true;
                lprProcess.StartInfo.RedirectStandardOutput = true;
                lprProcess.StartInfo.Arguments = args;
                if (lprProcess.Start() == false)
                {
                    return "Error: could not start lpr.exe";
                }
                else
                {
                    // Output is read to the end before WaitForExit, so a full redirected output
                    // buffer cannot block both processes.
                    string output = lprProcess.StandardOutput.ReadToEnd();
                    lprProcess.WaitForExit();
                    // A non-zero exit code becomes an error text only when lpr.exe printed
                    // nothing; any output is returned as is.
                    if (lprProcess.ExitCode != 0 && string.IsNullOrEmpty(output))
                    {
                        return "Error: lpr.exe exited with code " + lprProcess.ExitCode;
                    }
                    return output;
                }
            }
            catch (Exception ex)
            {
                // Exceptions, for example when lpr.exe cannot be found, are returned as text
                // together with the arguments that were used.
                return "Error: " + ex.Message + " (LPR " + args + ")";
            }
        }
        #endregion
        #endregion
    }
}
