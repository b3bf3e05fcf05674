/*
 * Streams a file to a network printer over a raw TCP socket on port 9100 and reports progress
 * either as HTML/JavaScript fragments for a live web page or as plain HTML lines for scheduled
 * runs. DPrinting_P9100.PrintFile opens the connection and copies the file in iBufferSize chunks.
 * After every chunk it passes any printer reply to ReadResponse, which adds it to sPjlResponse and
 * may send a reboot command once a firmware write reports success. The outcome is left in the
 * inherited state and sErrDesc fields. DPrinting_UI must emit InsertProgressScript and
 * DisplayTableHeader before AddRow, ShowProgress and DisplayResult, because those later calls
 * invoke the script functions and table id written earlier.
 */
using System;
using System.Net.Sockets;
using System.Net;
using System.IO;
using PSVCore;

namespace OBTAVEL.Common
{
	public class DPrinting_P9100 : DPrintingBase
    {
        /// <summary>
        /// Size of the reply buffer; each Read takes at most this many bytes, and longer replies
        /// are gathered over several reads.
        /// </summary>
        private const int readBufferSize = 1000;

        /// <summary>
        /// Number of bytes read from the file and written to the socket on each pass of the send
        /// loop.
        /// </summary>
        public int iBufferSize;
        public string sFromAddress;
        public string sToAddress;
        /// <summary>
        /// Allocated on the first ReadResponse call and reused by later calls on the same instance.
        /// </summary>
        private byte[] readBuffer;

        public DPrinting_P9100(int iCountSending, string sIPAddress, string sAddress, string sFilename, int iBufferSize, int iLogID, string sFromAddress, string sToAddress) : 
            base(iCountSending, sIPAddress, sAddress, sFilename, iLogID)
        {
            this.iBufferSize = iBufferSize;
            this.sFromAddress = sFromAddress;
            this.sToAddress = sToAddress;
        }

        public override void PrintFile()
        {
            // Resets per-run results so that progress and the firmware keyword check start from
            // nothing on each call.
            lBytesSent = 0;
            sPjlResponse = null;

            TcpClient m_objClient = new TcpClient();
            NetworkStream netStream = null;
			FileStream objFileStream = null;
			BinaryReader objBinaryReader=null;
			BinaryWriter objBinaryWriter=null;

            try
            {
                // Raw printing port; the file bytes are written to the socket unchanged.
                int port = 9100;

                // Disable the Nagle Buffer Algorithm
                m_objClient.NoDelay = true;
                m_objClient.Client.NoDelay = true;

                // Parse accepts only a literal IP address; a host name throws a FormatException,
                // which the general catch turns into state Error.
                IPAddress ipAddress = IPAddress.Parse(sIPAddress);

                //Request a connection to the Remote Printer 
                m_objClient.Connect(ipAddress, port);
                netStream = m_objClient.GetStream();

				if (netStream.CanWrite)
				{

                    //Open the file and send it to the Remote Printer
                    objFileStream = new FileStream(sFilename, FileMode.Open, FileAccess.Read);
					objBinaryReader = new BinaryReader(objFileStream);
					objBinaryWriter = new BinaryWriter(netStream);

					// Remaining byte count; it sets the size of the next read and ends the loop at
					// zero.
					long fileLen = objFileStream.Length;

					//Calculate the number of bytes that we have to Read from the File
					//It should be iBufferSize KB at a time

					do
					{
						// Reads a full buffer except for the tail. Example: a 2500-byte file with
						// iBufferSize 1000 reads 1000, 1000, then 500, leaving fileLen at 1500,
						// 500 and 0. An empty file still makes one pass that writes nothing.
						int iReadLength = (fileLen < iBufferSize ? (int) fileLen : iBufferSize);
						byte[] cReadBytes = objBinaryReader.ReadBytes(iReadLength);
						objBinaryWriter.Write(cReadBytes, 0, cReadBytes.Length);
						// Flushing each chunk writes it out before the reply is polled.
						objBinaryWriter.Flush();

						fileLen -= cReadBytes.Length;
						// The sent count is derived from the inherited lTotalBytes rather than
						// summed, so it matches the bytes written only when lTotalBytes holds this
						// file's length.
						lBytesSent = lTotalBytes - fileLen;

                        //***Introduce a delay, so that synchronous display of progress doesn't flood the server
                        //if an intermediate TCP proxy/tunnel is present, as could be the case running an 
                        //instance of PSV Tunnel behind a CITRIX proxy tunnel.
                        if (fileLen <= 0)
                        {
                            System.Threading.Thread.Sleep(5000);
                        }

                        // Polls without blocking: ReadResponse only takes bytes already waiting,
                        // so a reply that arrives later is picked up on a following pass or by the
                        // call after the loop.
                        ReadResponse(netStream, objBinaryWriter);
                    }

                    while (fileLen > 0);

                    objBinaryWriter.Flush();
                    // One more poll after the last chunk picks up replies that arrived after the
                    // final pass.
                    ReadResponse(netStream, objBinaryWriter);

                    TraceUtil.InstanceLogTrace("DPrinting completed sending to: " + this.sAddress);
                    objBinaryWriter.Close();

                    netStream.Close();

                    // A successful run clears any earlier error text.
                    sErrDesc = "";
					state = States.Done;
				}
				else if (!netStream.CanWrite)
				{
					sErrDesc = "Error: cannot write";
					state = States.Error;
				}
            }
            catch (SocketException se)
            {
                TraceUtil.InstanceLogTrace(se);
                // Socket failures keep their native error code in the message. Every other
                // exception, including file and address parse errors, falls through to the general
                // handler.
                sErrDesc = "Error in sending data. Code : " + se.ErrorCode + "  " + se.Message;
                state = States.Error;
            }
            catch (Exception e)
            {
                TraceUtil.InstanceLogTrace(e);
                sErrDesc = "Error: " + e.Message;
                state = States.Error;
            }

			finally
			{
				// Each resource is closed only if it was created, because a failure can stop the
				// try block at any step.
				if (objBinaryReader != null)
					objBinaryReader.Close();

				if (objFileStream != null)
				{
					objFileStream.Close();
					objFileStream.Dispose();
				}

				if (objBinaryWriter != null)
					objBinaryWriter.Close();

				if (netStream != null)
				{
					netStream.Close();
					netStream.Dispose();
				}

                // The client is closed unconditionally because it is created before the try block.
                m_objClient.Close();
			}
		}

        /// <summary>
        /// last PJL response is to be saved to track if firmware write passed
        /// 
        /// when flash memory write fails, printer automatically try to restore with old firmware.
        /// so checking for the keywords, "OKIWRITE" and "PASSED" together.
        /// </summary>
        private void ReadResponse(NetworkStream netStream, BinaryWriter bw)
        {
            TraceUtil.TryLog(delegate ()
            {
                if (!netStream.CanRead)
                    return;

                if (readBuffer == null)
                    readBuffer = new byte[readBufferSize];

                string s = null;
                // Reads only while bytes are already buffered on the socket, so the call never
                // waits for the printer; s stays null when nothing was waiting.
                while (netStream.DataAvailable)
                {
                    int iRead = netStream.Read(readBuffer, 0, readBufferSize);
                    if (iRead == 0)
                        break;
                    s += System.Text.Encoding.ASCII.GetString(readBuffer, 0, iRead);
                }
                // Returning on null leaves sPjlResponse untouched and skips the firmware check
                // when the printer sent nothing.
                if (s == null) return;
                // Replies accumulate across the whole run, so OKIWRITE and PASSED may arrive in
                // different reads and still be matched together; once both are present, every
                // later call that receives data meets the condition again.
                sPjlResponse += s;
                if (bRestartAfterFwPassed && IsFwWritePassed(sPjlResponse))
                {
                    RestartPrintDevice(bw);
                }
            });
        }

        private bool IsFwWritePassed(string pjl)
        {
            // Both keywords must appear somewhere in the text, in any order and not necessarily
            // adjacent; the match is case-sensitive.
            return pjl.IndexOf("OKIWRITE") >= 0 
                && pjl.IndexOf("PASSED") >= 0;
        }

        private void RestartPrintDevice(BinaryWriter bw)
        {
            string missage = "Restarting " + sAddress + " after firmware write...";
            TraceUtil.LogMessage(missage);
            string pjl = "@PJL OKISYSTEM REBOOT=NORMAL";
            byte[] bytes = GetPjlBytes(pjl);
            // The reboot command goes out on the same writer as the print data, partway through
            // the send loop if the match happens there.
            bw.Write(bytes, 0, bytes.Length);

            // The message is echoed, as an HTML list item, only when a listener is attached.
            if (wEvent != null)
            {
                wEvent("<li>" + missage);
            }
        }

        private byte[] GetPjlBytes(string pjl)
        {
            // The command line is wrapped before and after in the same escape sequence and ended
            // with CRLF, then encoded as ASCII, one byte per character.
            string sPJLCommand = "\x1B%-12345X" + pjl + "\r\n\x1B%-12345X";
            return System.Text.Encoding.ASCII.GetBytes(sPJLCommand);
        }
    }

    /// <summary>
    /// Output sink for unattended runs: the progress and table calls do nothing, and only the final
    /// result is written, as HTML line-break text, through wEvent.
    /// </summary>
    public class DPrinting_Scheduled : IDPrintOutput
    {
        public PsvCoreBase.wDelegate wEvent;

        public DPrinting_Scheduled(PsvCoreBase.wDelegate w)
        {
            // Adding a null w leaves wEvent null, and w() then writes nothing.
            wEvent += w;
        }

        public void w(string s)
        {
            if (wEvent != null) wEvent(s);
        }

        // dummy methods when printing from scheduled jobs
        public void ShowProgress(int iCountSending, long iBytesSent, long iTotalBytes)
        {
        }
        public void DisplayTableHeader()
        {
        }
        public void AddRow(int iCountSending, string Address, string filename)
        {
        }
        public void InsertProgressScript()
        {
        }

        public void DisplayResult(int iCountSending, string strFileName, string strIPAddress, 
            string strAddress, string strResult)
        {
            // When the printer was given by an address string different from its IP string, that
            // address is appended in parentheses after the IP.
            w("<br> " + DateTime.Now.ToString() + ": Printing Completed for File: " + strFileName + " on Printer Address: " + strIPAddress);
            if (strIPAddress != strAddress)
            {
                w(" (" + strAddress + ")");
            }
            w("<br> Result: " + strResult);
        }

        public bool IsClientConnected()
        {
            // Always true, as there is no client connection to lose.
            return true;
        }
    }

    /// <summary>
    /// Output sink for a live web page: each call writes script blocks through wEvent that build
    /// and update one table row per send, identified by iCountSending.
    /// </summary>
    public class DPrinting_UI : IDPrintOutput
    {
        public PsvCoreBase.wDelegate wEvent;
        /// <summary>
        /// Start time of the current row; AddRow resets it, so the elapsed and remaining times
        /// cover one file each.
        /// </summary>
        private DateTime dtStart = DateTime.Now;

        public DPrinting_UI(PsvCoreBase.wDelegate w)
        {
            wEvent += w;
        }

        public void w(string s)
        {
            if (wEvent != null) wEvent(s);
        }

        public void ShowProgress(int iCountSending, long iBytesSent, long iTotalBytes)
        {
            // Integer percentage, truncated: 999 of 1000 bytes gives 99.
            long percentage = 100 * iBytesSent / iTotalBytes;

            DateTime end = DateTime.Now;
            TimeSpan span = end.Subtract(dtStart);
            // The remaining time scales the elapsed time by the unsent share. Example: 10 s
            // elapsed at 25% gives 10 / 25 * 75 = 30 s. At 0% the estimate falls back to 100 times
            // the elapsed time.
            TimeSpan rem = (percentage == 0) ? new TimeSpan(span.Ticks * 100) : new TimeSpan(span.Ticks / percentage * (100 - percentage));

            // Only the Hours, Minutes and Seconds components are shown, so any whole days in a
            // span are dropped.
            string sec = String.Format("{0:D2}:{1:D2}:{2:D2}", span.Hours, span.Minutes, span.Seconds);
            string rem2 = String.Format("{0:D2}:{1:D2}:{2:D2}", rem.Hours, rem.Minutes, rem.Seconds);

            w("\r\n<script>");
            // Calls the Chart function defined by InsertProgressScript; sec and rem are passed as
            // quoted strings and the numbers unquoted.
            w("Chart(" + iCountSending + "," + iBytesSent + "," + percentage + ",'" + sec + "','" + rem2 +"');");
            w("</script>");			
        }
		
        public void AddRow(int iCountSending, string Address, string filename)
        {
            this.dtStart = DateTime.Now;

            FileInfo fi = new FileInfo(filename);
            w("<script>");
            // The address and file name are HTML-encoded for display and then JS-escaped because
            // they sit inside single-quoted script strings. The empty divs carry ids (sent, i, d,
            // sec, rem, result) suffixed with iCountSending that Chart and DisplayResult later
            // fill, and the cell order matches the header columns.
            w("addtr('white',['" + JsEscape(System.Web.HttpUtility.HtmlEncode(Address)) +"','" + JsEscape(System.Web.HttpUtility.HtmlEncode(fi.Name)) + "','" + fi.Length + "',\"<div id='sent" + iCountSending + "'></div>\",\"<div id='i" + iCountSending + "'></div>\"," +
                "\"<div id='d" + iCountSending + "'></div>\",\"<div id='sec" + iCountSending + "'></div>\",\"<div id='rem" + iCountSending + "'></div>\"" +
                ",\"<div id='result" + iCountSending + "'></div>\"]);");

            // Styles the new d div as the red bar whose width Chart sets.
            w("SetColors(" + iCountSending + ");");
            w("</script>");
        }

        public void DisplayTableHeader()
        {
            w("<table bgcolor=silver cellspacing=1 cellpadding=2 border=0>");
            // The tbody id t1 is the same id that InsertProgressScript passes to DHTMLUtil.
            w("<tbody id='t1'>");
            w("<tr bgcolor=#f0f0f0 align='center'><td>Address</td><td>Filename</td><td width='100'>Size</td><td width='100'>Sent</td><td width='30'>%</div></td>" +
                  "<td width='100'>Chart</td><td>Time</td><td>Remaining</td><td>Result</td></tr>");
            w("</tbody>");
            w("</table>");
        }
        public void DisplayResult(int iCountSending, string strFileName, string strIPAddress, 
            string strAddress, string s)
        {
            w("<script>");
            // The result text is encoded the same way as AddRow's cells before it replaces the
            // content of the result div.
            w("DisplayResult(" + iCountSending + ",'" + JsEscape(System.Web.HttpUtility.HtmlEncode(s)) + "');");
            w("</script>");
        }

        private static string JsEscape(string s)
        {
            if (s == null) return "";
            // Backslashes are doubled first so that the backslashes added by later replacements
            // are not doubled again. Angle brackets become hex escapes so that text such as
            // </script> cannot end the enclosing script block. Example: it's becomes it\'s.
            return s.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\"", "\\\"")
                .Replace("\r", "\\r").Replace("\n", "\\n").Replace("<", "\\x3c").Replace(">", "\\x3e");
        }

        public void InsertProgressScript()
        {
            w("\r\n<script>");

            w("function SetColors(iCounter){");
            w(" var\td1=document.getElementById('d' + iCounter);");
            w("\td1.style.height='20px';");
            w("d1.style.width='0px';");
            w("\td1.style.backgroundColor='red';");
            w("};");

            w("function Chart(iCounter, sent, percentage, sec, rem) {");
            w(" var\td1=document.getElementById('d' + iCounter);");
            w(" var\ti1=document.getElementById('i' + iCounter);");
            
            w(" var\tsent1=document.getElementById('sent' + iCounter);");
            w(" var\tsec1=document.getElementById('sec' + iCounter);");
            w(" var\trem1=document.getElementById('rem' + iCounter);");
            w(" var\tresult1=document.getElementById('result' + iCounter);");


            // The percentage becomes a pixel width, so a finished send draws a 100-pixel bar,
            // matching the 100-wide Chart column.
            w("\t d1.style.width= percentage +'px';");
            w("\t i1.innerHTML=percentage;");
                      
            w("\t sent1.innerHTML=sent;");
            w("\t sec1.innerHTML=sec;");
            w("\t rem1.innerHTML=rem;");
            w("};");

            w("function DisplayResult(iCounter, sResult) {");
            w("  var result1=document.getElementById('result' + iCounter);");
            w("\t result1.innerHTML=sResult;");
            w("};");

            w(OBTAVEL.Common.Web.DHTMLUtil.InsertScriptForAddingTR("t1"));

            w("</script>");
        }

        // for web UI, send after closing the browser, won't save time nor memory.
        public bool IsClientConnected()
        {
            // Each link is checked because HttpContext.Current is null outside a request; any null
            // yields false.
            return System.Web.HttpContext.Current != null 
                && System.Web.HttpContext.Current.Response != null 
                && System.Web.HttpContext.Current.Response.IsClientConnected;
        }
    }
}
