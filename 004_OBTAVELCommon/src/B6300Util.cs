/*
 * Discovers and configures B6300 network printers through SNMP, raw port 9100 and the printer's
 * web forms, and reports progress as HTML fragments through the ResponseWrite event. DoDiscovery
 * runs SNMP discovery through B6300Config and reads the subnet's printers from the database. It
 * then passes both lists to GetFinalDiscoveryList, which gives each entry a status string.
 * Configuration methods build form data and post it with PSVIP.PostData as user root; the memory
 * methods use the last six MAC hex digits when the stored password is blank. The memory methods
 * share one chain: GetFreeMemPage fetches the memory page, Parse4Memory and GetCurrentSettings
 * read it, GetXml4MemorySettings builds the allocation, and Reboot restarts the printer after the
 * post.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Data;
using System.Text;
using System.Xml;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Runtime.CompilerServices;
using OBTAVEL.DataDict;
using System.Threading;
using System.Web;
using nsoftware.IPWorks;

namespace OBTAVEL.Common
{

    /// <summary>
    /// The only instance state is the ew handler list, so the static memory helpers need no
    /// instance and send no progress messages.
    /// </summary>
    public class B6300Util : CommonBase
    {
        public delegate void ResponseWriteDelegate(string sMsg);

        /// <summary>
        /// Backing delegate for ResponseWrite. Several methods invoke it without a null check, so a
        /// handler has to be attached before calling them: ChangePassword, B6300GroupConfig,
        /// checkError, the instance PostMemorySettings, and the instance GetMemeorySettings for
        /// unreachable printers.
        /// </summary>
        private ResponseWriteDelegate ew;

        public event ResponseWriteDelegate ResponseWrite
        {
            // Add and remove lock the instance, so handlers attached or detached from several
            // threads do not overwrite each other's delegate combination.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                ew += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                ew -= value;
            }
        }

        /// <summary>
        /// GetFinalDiscoveryList assigns these HTML-colored strings to DiscoveredPrinter.status.
        /// </summary>
        public const string PRINTERNEW = "<font color=blue>Address not in database, to be configured.</font>";
        public const string PRINTEREXIST = "<font color=green >Address in database.</font>";
        public const string PRINTERNOTEXIST = "<font color=red >Address in database, not responding.</font>";
        public const string PRINTERTOCONFIGURE = "<font color=blue >Address in database, to be configured.</font>";
        /// <summary>
        /// Holds the values that PostPowerSaveSettings sends; Parse fills the fields from form text
        /// and collects every rule broken rather than stopping at the first.
        /// </summary>
        public class PowerSaveOptions
        {
            public bool lowPowerEnable;
            public bool sleepEnable;

            public int lowPowerTimeout = 0;
            public int sleepTimeout = 0;

            public const int minLowPowerTimeout = 1;
            public const int maxLowPowerTimeout = 60;

            public const int minSleepTimeout = 5;
            public const int maxSleepTimeout = 60;

            /// <summary>
            /// The enable flags accept on or off in any case; String.Compare orders null before any
            /// string, so a null flag falls through to the error. A failed TryParse writes 0 into
            /// the field, so a bad timeout also feeds 0 into the cross-checks below. Example: 'on',
            /// '10', 'on', '5' gives timeouts 10 and 5, passes both range checks and fails only the
            /// rule that low power must not exceed sleep.
            /// </summary>
            public List<string> Parse(string sLowPowerEnable, string sLowPowerTimeout, string sSleepEnable, string sSleepTimeout)
            {
                List<string> errors = new List<string>();

                if (String.Compare(sLowPowerEnable, "on", true) == 0)
                    lowPowerEnable = true;
                else if (String.Compare(sLowPowerEnable, "off", true) == 0)
                    lowPowerEnable = false;
                else
                    errors.Add("'Low Power Enable' must be 'on' or 'off'");

                // Empty text is rejected before TryParse; the range is inclusive, 1 to 60.
                if (String.IsNullOrEmpty(sLowPowerTimeout)
                    || !int.TryParse(sLowPowerTimeout, out lowPowerTimeout)
                    || (lowPowerTimeout < minLowPowerTimeout || lowPowerTimeout > maxLowPowerTimeout))
                    errors.Add("'Low Power Timeout' must be a number between " + minLowPowerTimeout + " and " + maxLowPowerTimeout);

                if (String.Compare(sSleepEnable, "on", true) == 0)
                    sleepEnable = true;
                else if (String.Compare(sSleepEnable, "off", true) == 0)
                    sleepEnable = false;
                else
                    errors.Add("'Sleep Enable' must be 'on' or 'off'");

                // The sleep range is inclusive, 5 to 60.
                if (String.IsNullOrEmpty(sSleepTimeout)
                    || !int.TryParse(sSleepTimeout, out sleepTimeout)
                    || (sleepTimeout < minSleepTimeout || sleepTimeout > maxSleepTimeout))
                    errors.Add("'Sleep Timeout' must be a number between " + minSleepTimeout + " and " + maxSleepTimeout);

                // This is compared even when a timeout failed to parse, in which case that side is
                // 0.
                if (lowPowerTimeout > sleepTimeout)
                    errors.Add("'Low Power Timeout' must be less or equal 'Sleep Timeout'");

                // A flag that failed to parse keeps its previous value here, false on a new
                // instance.
                if (!lowPowerEnable && !sleepEnable)
                    errors.Add("'Low Power' and 'Sleep' can not be both disabled at the same time");

                // An empty list means every field passed.
                return errors;
            }
        }

        /// <summary>
        /// Returns code 0 on success and code 1 with the exception text on any failure. plist is
        /// rewritten in place with the merged list; after a failure it may hold a partly processed
        /// SNMP list.
        /// </summary>
        public PSVReturn DoDiscovery(string startip, string endip, string community, string subnetid, ref DiscoveredPrinter[] plist)
        {
            B6300Config b6300config = new B6300Config();
            PSVDB db = null;
            PSVReturn psrReturn;
            DiscoveredPrinter[] dpList = null;
            Hashtable htAllPrintersinDB = null;
            try
            {
                // The database connection is disposed even when discovery or the merge throws.
                using (db = CommonBase.NewPSVDB())
                {
                    // use SNMP for discovery of devices for all SNMP capable printers
                    b6300config.DoDiscovery(startip, endip, community, ref plist);

                    // get actual model and macaddress
                    b6300config.GetModel_MacAddress(ref plist, community);

                    // The table is created here so GetPrintersInRange can fill it;
                    // GetFinalDiscoveryList then checks MAC addresses against its values.
                    if (htAllPrintersinDB == null)
                    {
                        htAllPrintersinDB = new Hashtable();
                    }

                    // get printers in the range from group settings
                    db.GetPrintersInRange(subnetid, ref dpList, htAllPrintersinDB);

                    // dpList holds the subnet's database printers. The merge replaces plist with
                    // the SNMP results followed by the database entries that did not answer.
                    GetFinalDiscoveryList(ref plist, ref dpList,  htAllPrintersinDB);

                    psrReturn = new PSVReturn("0", "Success");
                }
            }
            catch (Exception ex)
            {
                psrReturn = new PSVReturn("1", ex.Message);
            }
            return psrReturn;
        }

        /// <summary>
        /// Changes a discovered printer's address through its web interface. An empty new address
        /// returns code 1 with a prompt. A null one throws on Equals and comes back as code 1 with
        /// the exception text.
        /// </summary>
        public PSVReturn ConfigureB6300StaticIP(DiscoveredPrinter plist, string sNewIPAddress, string sCommunity)
        {
            PSVReturn prReturn = null;
            B6300Config b6300Config = new B6300Config();
            try
            {
                if (!sNewIPAddress.Equals(string.Empty))
                {
                    prReturn = b6300Config.ConfigureStaticIPHTTP(plist, sNewIPAddress, sCommunity);
                    // ErrorCode "0" is the success code in these PSVReturn values; on success the
                    // B6300Config message is replaced with one naming the new address, and a
                    // failure result is returned unchanged.
                    if (prReturn.ErrorCode.Equals("0"))
                    {
                        prReturn = new PSVReturn("0", "Configured with new ip static address " + sNewIPAddress);
                    }

                    return prReturn;
                }
                else
                {
                    prReturn = new PSVReturn("1", "Please select a valid IP address to configure.");
                }
            }
            catch (Exception ex)
            {
                prReturn = new PSVReturn("1", ex.Message);
            }
            return prReturn;
        }

        /// <summary>
        /// Sets a static address by IP and then sends a test page to the new address. The test
        /// page's result is not used, so a failed print does not change the returned code. The
        /// range ends only feed the message shown when the new address is empty.
        /// </summary>
        public PSVReturn ConfigureB6300StaticIP(string sIPAddress, string sEndIPAddress, string sNewIPAddress, string sCommunity)
        {
            PSVReturn prReturn = null;
            B6300Config b6300Config = new B6300Config();
            sNewIPAddress = (sNewIPAddress != null && sNewIPAddress == String.Empty) ? String.Empty : sNewIPAddress;
            try
            {
                if (!sNewIPAddress.Equals(string.Empty))
                {
                    // The text B6300Config returns becomes the success message.
                    string sValue = b6300Config.ConfigureStaticIP(sIPAddress, sNewIPAddress, sCommunity);
                    B6300PrintTestPage(sNewIPAddress, "sName", "sUser", "sLocation", "plist[index].macaddress", "", false);
                    prReturn = new PSVReturn("0", sValue);
                }
                else
                {
                    prReturn = new PSVReturn("1", "No ip address is available with in the range " + sIPAddress + " and " + sEndIPAddress);
                }
            }
            catch (Exception ex)
            {
                prReturn = new PSVReturn("1", ex.Message);
            }
            return prReturn;
        }

        /// <summary>
        /// Sends a plain-text page to the printer's raw port 9100 so it prints directly. The page
        /// is written to PrintTestPage.txt under the install directory, read back and encoded as
        /// ASCII, which turns any non-ASCII character into '?'. It is sent in one Send, then the
        /// file is deleted. Returns code 0, or code 1 with the exception text; an exception after
        /// the file is written leaves the file in place.
        /// </summary>
        public PSVReturn B6300PrintTestPage(string sIPAddress, string sName, string sUser, string sLocation, string sMACAddress, string sTitle, bool bPrintWarning)
        {
            PSVReturn prReturn = null;
            Socket s = null;
            int iPort = 9100;
            byte[] sMsg;
            StreamWriter stWriter = null;
            StreamReader stReader = null;

            try
            {
                s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                // Connecting first means an unreachable printer fails before any file is written.
                s.Connect(new IPEndPoint(IPAddress.Parse(sIPAddress), iPort));
                // The install directory comes from the registry value sTargetDirectory.
                string sFilePath = this.GetInstallDir("sTargetDirectory");
                stWriter = new StreamWriter(sFilePath + "\\PrintTestPage.txt");
                stWriter.WriteLine("----------------------------------------------------------------------\r\n");
                stWriter.WriteLine("\t\t\t" + sTitle);
                stWriter.WriteLine("----------------------------------------------------------------------\r\n");
                stWriter.WriteLine("Tool:        PrintSuperVision Smart Config");
                stWriter.WriteLine("Date/Time:   " + DateTime.Now.ToString());
                stWriter.WriteLine("User:        " + sUser);


                stWriter.WriteLine("\r\n");

                stWriter.WriteLine("Printer Details");
                stWriter.WriteLine("\r\n");

                stWriter.WriteLine("Model:       B6300");
                stWriter.WriteLine("Name:        " + sName);
                stWriter.WriteLine("Location:    " + sLocation);
                stWriter.WriteLine("MAC Address: " + sMACAddress);
                stWriter.WriteLine("IP Address:  " + sIPAddress);

                // Ten blank lines separate the printer details from the control-panel
                // instructions.
                for (int i = 0; i < 10; ++i)
                {
                    stWriter.WriteLine("");
                }
                stWriter.WriteLine("To print system configuration, follow steps below from control panel:");
                stWriter.WriteLine("Menu->Report/List->System Settings->[select]\r\n\r\n");

                // The page tells the user how to switch the printer back to DHCP only when
                // bPrintWarning is set.
                if (bPrintWarning)
                {
                    stWriter.WriteLine("Note: If printer cannot be discovered after configuration,\r\n follow steps below from control panel:");
                    stWriter.WriteLine("Menu->Admin Menu->Network Port->TCP/IP Settings->Get IP Address->DHCP/Autonet-> [select]-< back to top menu.");
                }

                // The writer is closed before a reader opens the same path.
                stWriter.Flush();
                stWriter.Close();

                stReader = new StreamReader(sFilePath + "\\PrintTestPage.txt");
                string sAllLines = stReader.ReadToEnd();
                sMsg = System.Text.Encoding.ASCII.GetBytes(sAllLines);
                stReader.Close();
                s.Send(sMsg);
                // Closing the connection marks the end of the job data for the raw port.
                s.Shutdown(SocketShutdown.Both);
                s.Close();

                if (File.Exists(sFilePath + "\\PrintTestPage.txt"))
                {
                    (new FileInfo(sFilePath + "\\PrintTestPage.txt")).Delete();
                }

                prReturn = new PSVReturn("0", "Success, printed the test page");
            }
            catch (Exception ex)
            {
                prReturn = new PSVReturn("1", ex.Message);
            }
            finally
            {
                if (s.Connected)
                {
                    s.Close();
                }
                if (stWriter != null)
                    stWriter.Close();
                stWriter = null;
                if (stReader != null)
                    stReader.Close();
                s = null;
                stReader = null;
                sMsg = null;
            }

            return prReturn;
        }
        /// <summary>
        /// Changes the web administration password of the given printers.
        /// </summary>
        /// <param name="pdb"></param>
        /// <param name="psvPrinters"></param>
        /// <param name="sNewPWD"></param>
        /// <param name="bUpdateDBToo"></param>
        /// <returns></returns>
        public bool ChangePassword(PSVDB pdb, PSVPrinter[] psvPrinters, string sNewPWD, bool bUpdateDBToo)
        {
            // Posts the new password to each printer's web form as root, using the password
            // currently stored for that printer, and optionally stores the new one in the
            // database. Printers with an empty address are skipped. The first exception ends the
            // loop and returns false; printers already handled keep the new password and, with
            // bUpdateDBToo, their new database value.
            B6300Config b6300config = null;
            try
            {
                //change the password for all the printers
                if (sNewPWD == null || sNewPWD == "")
                {
                    // A null or empty password is refused before any printer is contacted.
                    ew("<br><br><font color='Red'>Error: New password is empty.</font>");
                    return false;
                }

                for (int i = 0; i < psvPrinters.Length; i++)
                {
                    if (psvPrinters[i].Address.Length > 0)
                    {
                        // The address is HTML-encoded for the progress link but used as-is in the
                        // request URLs.
                        string sHtmlAddress = HttpUtility.HtmlEncode(psvPrinters[i].Address);
                        ew("<br>Changing password of printer <A target='_blank' href='http://"+ sHtmlAddress+"' onMouseOver='JavaScript: window.status=\"\";return true;'>"+ sHtmlAddress+"</A>... ");
                        string strReferer = @"http://" + psvPrinters[i].Address + @"/EWSMODE.cmd";
                        string strUrl = @"http://" + psvPrinters[i].Address + @"/prews.htm";
                        // The password is URL-encoded because it goes into a form body; for
                        // example, 'a&b' becomes 'a%26b' so it is not read as a second field.
                        string strData = @"INT=120&LANG=&PWD=" + HttpUtility.UrlEncode(sNewPWD);
                        if (b6300config == null)
                        {
                            b6300config = new B6300Config();
                        }

                        PSVIP.PostData(strReferer, strData, "root", psvPrinters[i].Pwd, strUrl, "POST");

                        // The database is updated only after the post returns without an
                        // exception.
                        if (bUpdateDBToo)
                        {
                            pdb.UpdatePrinterPWD(psvPrinters[i].P_ID, sNewPWD);
                        }
                        ew("Done.");
                    }
                }
            }
            catch (Exception ex)
            {
                if (ew != null)
                    ew("<br><font color='Red'>Error: " + HttpUtility.HtmlEncode(ex.Message) + "</font>");
                return false;
            }
            // Reached only when every printer was processed without an exception.
            if (ew != null)
                ew("<br>Password successfully changed.");
            return true;
        }

        /// <summary>
        /// Configs the group.
        /// </summary>
        /// <param name="psvdb">The PSVDB.</param>
        /// <param name="psvPrinters">The PSV printers.</param>
        /// <returns></returns>
        public bool B6300GroupConfig(PSVDB psvdb, PSVPrinter[] psvPrinters)
        {
            // Replays each form from the settings XML against every printer in turn. The four
            // arrays from GetConfigValues are parallel, one entry per form. A failed form is
            // reported and the next form is tried, and a failed printer does not stop the next
            // one. So true means the config file was read, not that every post succeeded.
            try
            {
                string[] ReferArray = null;
                string[] UrlArray = null;
                string[] TitleArray = null;
                string[] XmlArray = null;

                //reading of the config file in array list
                bool bXml = GetConfigValues(ref ReferArray, ref UrlArray, ref TitleArray, ref XmlArray);
                // False means the file could not be loaded or parsed; an empty array means it has
                // no form elements.
                if (!bXml)
                {
                    ew.Invoke("<br><font color='Red'>Error: Error reading the config file.</font>");
                    return false;
                }
                if (UrlArray == null || UrlArray.Length == 0)
                {
                    ew.Invoke("<br><font color='Red'>Error: Could not find the config file.</font>");
                    return false;
                }
                if (TitleArray == null || TitleArray.Length == 0)
                {
                    ew.Invoke("<br><font color='Red'>Error: Could not find the config file.</font>");
                    return false;
                }
                if (XmlArray == null || XmlArray.Length == 0)
                {
                    ew.Invoke("<br><font color='Red'>Error: Could not find the config file.</font>");
                    return false;
                }

                string sPwd;
                string IP_Address;
                for (int iSelPrinter = 0; iSelPrinter < psvPrinters.Length; iSelPrinter++)
                {
                    IP_Address = psvPrinters[iSelPrinter].Address;
                    sPwd = psvPrinters[iSelPrinter].Pwd;
                    try
                    {
                        // Iterates by ReferArray's length; GetConfigValues makes all four arrays
                        // the same length.
                        for (int iLoop = 0; iLoop < ReferArray.Length; iLoop++)
                        {
                            // The referer is built from the form's action attribute and the target
                            // URL from its name attribute, as GetConfigValues stores them.
                            string strReferer = @"http://" + IP_Address + @"/" + UrlArray[iLoop];
                            string strUrl = @"http://" + IP_Address + @"/" + ReferArray[iLoop];
                            string strData = XmlArray[iLoop];
                            ew.Invoke("<br>" + TitleArray[iLoop] + " settings...");
                            try
                            {
                                PSVIP.PostData(strReferer, strData, "root", sPwd, strUrl, "POST");
                                ew.Invoke("Done.");
                                // Once the fourth form posts successfully, the remaining forms are
                                // skipped for this printer. A failure on that form is not
                                // reported, and the loop goes on to the next form.
                                if (iLoop == 3)
                                    break;
                            }
                            catch (Exception ex)
                            {
                                if (iLoop != 3)
                                    ew.Invoke("<font color='Red'>Error: " + HttpUtility.HtmlEncode(ex.Message) + "</font>");
                            }
                            // A 200 ms pause follows each form that did not end the loop.
                            System.Threading.Thread.Sleep(200);

                        }
                    }
                    catch (Exception ex1)
                    {
                        // Catches anything thrown outside the per-form handler, such as from the
                        // title message, then moves to the next printer.
                        ew.Invoke("<br><font color='Red'>Error: " + HttpUtility.HtmlEncode(ex1.Message) + "</font>");
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                ew.Invoke("<br><font color='Red'>Error: " + HttpUtility.HtmlEncode(ex.Message) + "</font>");
                return false;
            }

        }

        /// <summary>
        /// Writes Done when the two strings match exactly (ordinal comparison); otherwise writes an
        /// error naming sValue2Set.
        /// </summary>
        private void checkError(string s1, string s2, string sValue2Set)
        {
            if (s1 == s2)
            {
                ew.Invoke("Done");
            }
            else
            {
                ew.Invoke("<font color='Red'>Error in settting " + sValue2Set + "</font>");
            }
        }

        /// <summary>
        /// Loads the template XML from the install directory's www\Templates folder. The name,
        /// action, title and values attributes of every form element, at any depth, go into four
        /// equal-length arrays in document order. A missing attribute gives an empty string. A load
        /// or parse failure returns false before any array is assigned.
        /// </summary>
        private bool GetConfigValues(ref string[] arReferer, ref string[] arUrl, ref string[] arTitle, ref string[] arXml)
        {
            // reading of the config file in array list
            XmlDocument xd = null;
            try
            {
                string sConfigFilePath = GetInstallDir("sTargetDirectory") + "\\www\\Templates\\Alrarel_custom.xml";
                xd = new XmlDocument();
                xd.Load(sConfigFilePath);
                XmlNodeList nl = xd.SelectNodes("//form");
                arReferer = new string[nl.Count];
                arUrl = new string[nl.Count];
                arTitle = new string[nl.Count];
                arXml = new string[nl.Count];
                int iLoop = 0;
                foreach (XmlElement el in nl)
                {
                    arReferer[iLoop] = el.GetAttribute("name");
                    arUrl[iLoop] = el.GetAttribute("action");
                    arTitle[iLoop] = el.GetAttribute("title");
                    arXml[iLoop] = el.GetAttribute("values");
                    iLoop += 1;
                }
                return true;
            }
            catch
            {
                return false;
            }
            finally
            {
                xd = null;
            }
        }

        /// <summary>
        /// Returns the text of AdvanceConfig.htm when iType is 1 and of Password_reset.htm for any
        /// other value, read from a fixed directory. Any read failure returns the literal string
        /// "error" instead of throwing.
        /// </summary>
        public string B6300ShowForm(int iType)
        {
            StreamReader sReader = null;
            try
            {
                string sPath = @"E:\Work\PSV4\Source\Data\";
                if (iType == 1)
                {
                    sPath += @"AdvanceConfig.htm";
                }
                else
                {
                    sPath += @"Password_reset.htm";
                }
                sReader = new StreamReader(sPath);
                return sReader.ReadToEnd();
            }
            catch
            {
                return "error";
            }
            finally
            {
                if (sReader != null) { sReader.Close(); }
            }
        }

        /// <summary>
        /// Gets the memory for all the configured printer in the group
        /// </summary>
        /// <param name="pGroup">The p group.</param>
        /// <param name="sOmitPrinters">The s omit printers.</param>
        /// <returns></returns>
        public bool GetMemeorySettings(PSVPrinter pGroup, string sOmitPrinters)
        {
            // Reports the memory test page state of each B6300 in the group through ew, one
            // comma-separated line per printer. Each line holds P_ID, the mode (Off, Memory or
            // other), the configured size, whether it can be set, and whether it is configured.
            // Always returns true.
            string sCurrent = "";
            string sFolderName = "";
            string sFree;
            string sReturn;
            string sPwd;

            string sTemp;
            int iTemp;
            string sInClause;
            bool isConfigured, canSet;
            foreach (PSVPrinter p in pGroup.Printers.Values)
            {
                if (p.Model != "B6300")
                {
                    continue;
                }
                // This is a substring test, so sOmitPrinters can be any text containing the MACs
                // to skip.
                if (sOmitPrinters.Contains(p.MACaddress))
                {
                    continue;
                }
                if (p.Pwd.Trim().Length == 0)
                {
                    //send mac address
                    sPwd = p.MACaddress.Replace("-", String.Empty);
                    sPwd = sPwd.Substring(sPwd.Length - 6);
                }
                else
                {
                    sPwd = p.Pwd;
                }
                sTemp = GetFreeMemPage(p);
                // An unreachable printer gets a line ending in false,false. Its mode and size
                // fields repeat whatever sCurrent and sFolderName hold at that point, empty for
                // the first printer.
                if (sTemp.Length == 0)
                {
                    ew(p.P_ID + "," + sCurrent + "," + sFolderName + ",false,false");
                    continue;
                }
                sFree = Parse4Memory(sTemp);

                GetCurrentSettings(sTemp, out sCurrent, out sFolderName);

                // Unparsable free memory counts as 0, so canSet becomes false.
                if (!int.TryParse(sFree, out iTemp))
                {
                    iTemp = 0;
                }
                if (sCurrent == "0")
                {
                    sCurrent = "Off";
                }
                else if (sCurrent == "1")
                {
                    sCurrent = "Memory";
                }
                else
                {
                    sCurrent = "other";
                }

                sInClause = sFolderName;

                sReturn = "true,";
                // Configured means Memory mode with a size of exactly 10240, and 10240 of free
                // memory or more allows setting. Example: mode 1, size 10240 and free 20480 give
                // isConfigured true, so the line reads 'id,Memory,10240,false,,True,'.
                isConfigured = (sCurrent == "Memory" && sFolderName == "10240");
                canSet = (iTemp >= 10240);
                if (isConfigured || !canSet)
                {
                    sReturn = "false,";
                }
                sTemp = p.P_ID + "," + sCurrent + "," + sInClause + "," + sReturn + "," + isConfigured + ",";
                if (ew != null)
                {
                    ew(sTemp);
                }
            }

            return true;
        }

        /// <summary>
        ///  Get the memory test page configuration for the specified printer 
        ///  B6300 is the only printer model which can support the memory test page.
        ///  The printer can be in one of the 3 following modes: unconfigured, memory test, other test
        /// </summary>
        /// <param name="p">The printer.</param>
        /// <param name="sMemAvailable">The amount of available memory</param>
        /// <param name="sLPD">The mode in which the memoey test page is</param>
        /// <param name="sCurMem">The amount of memory configured for the memory test page</param>
        /// <param name="bIsConfigured">Is the memory test page configured?</param>
        /// <param name="bCanConfigure">Can we configure the memory test page?
        ///                             Yes, if more than 10240KB of memory is available</param>
        /// <returns> true, if no issues are encountered in checking the memory test page status; false, otherwise</returns>
        public static bool GetMemeorySettings(PSVPrinter p, out string sMemAvailable, out string sLPD, out string sCurMem, out bool bIsConfigured, out bool bCanConfigure)
        {
            // Makes the same checks for one printer and returns them through out parameters.
            // Returns false for a non-B6300, an unreachable printer, unparsable free memory or an
            // exception. bIsConfigured is set before the free memory is parsed, so it can be true
            // when false is returned. bCanConfigure needs strictly more than 10240.
            string sTemp;
            int iTemp;

            // All outputs start as null or false, so every early return leaves defined values.
            sCurMem = sLPD = sMemAvailable = null;
            bIsConfigured = bCanConfigure = false;

            try
            {
                if (p.Model != "B6300")
                {
                    return false;
                }

                sTemp = GetFreeMemPage(p);
                if (sTemp.Length == 0)
                {
                    // can't communicate with printer, hence cannot determine memory test page status
                    return false;
                }

                // Memory available on the printer, could be used to configure memory test page
                sMemAvailable = Parse4Memory(sTemp);

                // sLPD receives the raw mode field and sCurMem the configured size. Both stay
                // empty when the page lacks the LPD entry, and an empty mode maps to 'other'.
                GetCurrentSettings(sTemp, out sLPD, out sCurMem);

                // determine mode of printer
                if (sLPD == "0")
                {
                    sLPD = "Off";
                }
                else if (sLPD == "1")
                {
                    sLPD = "Memory";
                }
                else
                {
                    sLPD = "other";
                }

                // printer is configured only if it is in memory mode with the expected amount of memory
                bIsConfigured = (sLPD == "Memory" && sCurMem == "10240");

                if (!int.TryParse(sMemAvailable, out iTemp))
                {
                    return false;
                }
                
                // printer can be configured only if more than 10240KB of memory is available
                bCanConfigure = (iTemp > 10240);
            }
            catch 
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Applies the memory layout to each printer in turn and reboots it. A printer without
        /// enough free memory is skipped, the rest of the batch continues, and false is returned.
        /// </summary>
        public static bool PostMemorySettings(Dictionary<int, PSVPrinter> dPrinter)
        {
            // Exceptions are caught only around the whole loop, so one failed post or reboot
            // returns false at once. Printers earlier in the loop have already been updated and
            // rebooted.
            try
            {
                string strReferer;
                string strUrl;
                string strData;
                string sPwd;
                bool bAllApplied = true;

                foreach (PSVPrinter p in dPrinter.Values)
                {
                    // A blank stored password is replaced by the last six characters of the MAC
                    // with dashes removed; for example, 00-11-22-AA-BB-CC gives AABBCC. A MAC
                    // shorter than six characters after removal makes Substring throw.
                    if (p.Pwd.Trim().Length == 0)
                    {
                        //send mac address
                        sPwd = p.MACaddress.Replace("-", String.Empty);
                        sPwd = sPwd.Substring(sPwd.Length - 6);
                    }
                    else
                    {
                        sPwd = p.Pwd;
                    }

                    strReferer = @"http://" + p.Address + @"/MEMMODE.cmd";
                    strUrl = @"http://" + p.Address + @"/prram.htm";

                    string sFree = GetFreeMemPage(p);

                    // If the memory page could not be read, sFree and sRes are empty and
                    // GetXml4MemorySettings returns empty, so the printer is skipped.
                    string sRes = Parse4Memory(sFree);
                    string sCurrent;
                    string sFolder;

                    GetCurrentSettings(sFree, out sCurrent, out sFolder);


                    // Empty data means less than 10240 free. That printer is skipped and the batch
                    // result becomes false.
                    strData = GetXml4MemorySettings(p, sRes);
                    if (strData.Length == 0)
                    {
                        bAllApplied = false;
                        continue;
                    }
                    if (strData.Length > 0)
                    {
                        PSVIP.PostData(strReferer, strData, "root", sPwd, strUrl, "POST");
                    }
                    else
                    {
                        return false;
                    }

                    // The reboot uses the same password, after the settings post.
                    Reboot(p.Address, sPwd);
                }
                return bAllApplied;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Applies the memory layout to one printer, addressed through its IPaddress property, and
        /// reports progress through ew. bApplied becomes true only after both the settings post and
        /// the reboot request return without an exception. On failure, the exception text is
        /// HTML-encoded into the message.
        /// </summary>
        public void PostMemorySettings(PSVPrinter p, out bool bApplied)
        {
            bApplied = false;
            try
            {
                string sPwd;

                if (p.Pwd.Trim().Length == 0)
                {
                    //send mac address
                    sPwd = p.MACaddress.Replace("-", String.Empty);
                    sPwd = sPwd.Substring(sPwd.Length - 6);
                }
                else
                {
                    sPwd = p.Pwd;
                }

                string strReferer = @"http://" + p.IPaddress + @"/MEMMODE.cmd";
                string strUrl = @"http://" + p.IPaddress + @"/prram.htm";
                string strData;

                string sFree = GetFreeMemPage(p);
                string sRes = Parse4Memory(sFree);
                string sCurrent;
                string sFolder;
                GetCurrentSettings(sFree, out sCurrent, out sFolder);

                // Empty data also results when the memory page could not be read, and that case is
                // reported the same way as lack of free space.
                strData = GetXml4MemorySettings(p, sRes);
                if (strData.Length == 0)
                {
                    ew("Error: Not enough free space available.");
                    return;
                }
                PSVIP.PostData(strReferer, strData, "root", sPwd, strUrl, "POST");
                ew("<br>Setting up memory completed.");
                Reboot(p.IPaddress, sPwd);
                ew("<br>Restarting...");
                bApplied = true;
            }
            catch (Exception e)
            {
                ew("<br>Error: " + HttpUtility.HtmlEncode(e.Message));
            }
        }

        /// <summary>
        /// Sends the values in x as they stand; range checks happen only in PowerSaveOptions.Parse.
        /// With both modes on and timeouts 10 and 30, the body is
        /// LPE=on&amp;LPW=10&amp;SLE=on&amp;SLP=30. Returns PostData's response text, authenticated
        /// with the printer's GetPassword.
        /// </summary>
        public string PostPowerSaveSettings(PSVPrinter p, PowerSaveOptions x)
        {
            string strReferer;
            string strUrl;
            string strData;

            strData =
                "LPE=" + (x.lowPowerEnable ? "on" : "off")
                + "&LPW=" + x.lowPowerTimeout
                + "&SLE=" + (x.sleepEnable ? "on" : "off")
                + "&SLP=" + x.sleepTimeout;

            strReferer = @"http://" + p.Address + @"/PWRMODE.cmd";
            strUrl = @"http://" + p.Address + @"/prpsv.htm";

            return PSVIP.PostData(strReferer, strData, "root", p.GetPassword(), strUrl, "POST");
        }

        /// <summary>
        /// Takes the text from the first 'LPD','LPD' marker up to the next ], and splits it on
        /// commas. Zero-based fields 3 and 4 become the mode and the size. For a segment
        /// 'LPD','LPD',a,1,10240,b the split gives six fields, so the mode is 1 and the size 10240.
        /// A marker at position 0, a missing end or five or fewer fields leave both outputs empty.
        /// </summary>
        private static void GetCurrentSettings(string s, out string sONOFF, out string sCurMem)
        {
            string sStart, sEnd;
            int iFirst, iLast;
            sONOFF = "";
            sCurMem = "";

            sStart = "'LPD','LPD'";
            sEnd = "],";
            iFirst = s.IndexOf(sStart);
            if (iFirst <= 0)
            {
                return;
            }
            iLast = s.IndexOf(sEnd, iFirst);
            if (iLast <= 0)
            {
                return;
            }
            string sTemp = s.Substring(iFirst, iLast - iFirst);
            string[] sTemps = sTemp.Split(new char[] { ',' });
            if (sTemps.Length > 5)
            {
                sONOFF = sTemps[3];
                sCurMem = sTemps[4];
            }
            
        }
        /// <summary>
        /// Builds the fixed allocation form, with LPD spool set to RD and LPD sized 10240, only
        /// when sMemAvailable parses to 10240 or more. Otherwise it returns empty, which callers
        /// treat as not enough memory. p is not read.
        /// </summary>
        private static string GetXml4MemorySettings(PSVPrinter p, string sMemAvailable)
        {
            string s = @"PI=64&SI=64&USB=64&AT=256&SMBSPL=NO&SMB=256&NW=256";
            string sRest = @"&IPP=256&P9100=256&PSMEM=12288&HPMEM=64";
            string ret = "";
            int iTemp;

            if (int.TryParse(sMemAvailable, out iTemp))
            {
                if (iTemp >= 10240)
                {
                    ret = s + @"&LPDSPL=RD&LPD=" + 10240 + sRest;
                }
            }

            return ret;
        }
        /// <summary>
        /// Fetches the memory page with a GET, using the IPaddress property and GetPassword. Any
        /// exception yields an empty string, which callers treat as unreachable.
        /// </summary>
        private static string GetFreeMemPage(PSVPrinter p)
        {
            string sRes = "";
            string sPwd = p.GetPassword();
            try
            {
                string strReferer = @"http://" + p.IPaddress + @"/prram.htm";
                string strUrl = @"http://" + p.IPaddress + @"/pnmemory.htm";
                string strData = @"";
                sRes = PSVIP.PostData(strReferer, strData, "root", sPwd, strUrl, "GET");
            }
            catch { }
            return sRes;
        }
        /// <summary>
        /// Returns the text between 'var mem=[' and the next comma; for example, 'var
        /// mem=[20480,512]' gives '20480'. Empty input, a marker at position 0 or absent, or no
        /// comma after it all give an empty string. In the last case the negative length throws and
        /// is caught.
        /// </summary>
        private static string Parse4Memory(string sRes)
        {
            try
            {
                if (sRes.Length <= 0) { return string.Empty; }

                string sStart = "var mem=[";
                int iPos = -1;
                if ((iPos = sRes.IndexOf(sStart)) <= 0) { return string.Empty; }
                return sRes.Substring(iPos + sStart.Length, sRes.IndexOf(",", iPos + sStart.Length) - iPos - sStart.Length);
            }
            catch
            {
                return string.Empty;
            }
        }
        /// <summary>
        /// Posts OPR=REBOOT to the reset page as root; exceptions from PostData reach the caller.
        /// </summary>
        private static void Reboot(string sAddress, string sPwd)
        {
            string sReferer = @"http://" + sAddress + @"/DEVCTRL.cmd";
            string sUrl = @"http://" + sAddress + @"//reset.htm";
            string sData = "OPR=REBOOT";
            PSVIP.PostData(sReferer, sData, "root", sPwd, sUrl, "POST");
        }

        /// <summary>
        /// Merges the SNMP results with the subnet's database printers, both keyed by IP address,
        /// and replaces plist with the result. Every SNMP entry comes first in its original order,
        /// then the database entries SNMP did not find, marked not responding. A repeated IP in
        /// either list makes Hashtable.Add throw, which DoDiscovery returns as code 1.
        /// </summary>
        private void GetFinalDiscoveryList(ref DiscoveredPrinter[] plist, ref DiscoveredPrinter[] existingPrinters,  Hashtable htAllPrintersinDB)
        {
            Hashtable htOnRange = new Hashtable();
            Hashtable htOnSNMP = new Hashtable();
            int iCntr;
            for (iCntr = 0; iCntr < plist.Length; iCntr++)
            {
                htOnSNMP.Add(plist[iCntr].ipaddress, plist[iCntr].macaddress);
            }

            for (iCntr = 0; iCntr < existingPrinters.Length; iCntr++)
            {
                htOnRange.Add(existingPrinters[iCntr].ipaddress, existingPrinters[iCntr].macaddress);
            }
            ArrayList arFinal = new ArrayList();

            for (int indx = 0; indx < plist.Length; indx++)
            {
                // Only B6300 entries whose AddressType is not MANUAL (in any case) are flagged for
                // configuration, whether or not the address is in range. An out-of-range MANUAL
                // B6300 is labelled by whether its MAC is among the database table's values. An
                // out-of-range non-B6300 keeps the status it came with.
                if (htOnRange.ContainsKey(plist[indx].ipaddress))
                {
                    //printer is in the same subnet and also appears in snmp
                    if (!plist[indx].AddressType.ToUpper().Equals("MANUAL") && plist[indx].model == "B6300")
                    {
                        plist[indx].status = PRINTERTOCONFIGURE;
                        plist[indx].bPrinterToBeConfigured = true;
                    }
                    else
                    {
                        plist[indx].status = PRINTEREXIST;
                    }
                }
                else
                {
                    if (plist[indx].model == "B6300")
                    {

                        if (!plist[indx].AddressType.ToUpper().Equals("MANUAL"))
                        {
                            //printer appears in snmp and is not configured manually
                            plist[indx].status = PRINTERNEW;
                            plist[indx].bPrinterToBeConfigured = true;
                        }
                        else
                        {
                            //check if its already configured in the db
                            if (htAllPrintersinDB.ContainsValue(plist[indx].macaddress))
                            {
                                //printer not in this subnet and ALREADY in db
                                plist[indx].status = "Address not in group, configured";
                            }
                            else //printer not in db
                            {
                                plist[indx].status = "Address not in database, configured";
                            }
                        }
                    }
                }
                arFinal.Add(plist[indx]);

            }
            //add the printers which are in the database 
            //but do not appear in the snmp discovery
           
            for (int indx = 0; indx < existingPrinters.Length; indx++)
            {
                // Presence is decided by IP address alone.
                if (!htOnSNMP.ContainsKey(existingPrinters[indx].ipaddress))
                {
                    existingPrinters[indx].status = PRINTERNOTEXIST;
                    arFinal.Add(existingPrinters[indx]);
                }
            }

            plist = new DiscoveredPrinter[arFinal.Count];
            arFinal.CopyTo(plist);

            htOnRange = null;
            htOnSNMP = null;
            arFinal = null;
        }

        /// <summary>
        /// Returns the named registry value through PsvConfig; the paths in this class append a
        /// backslash and a file name to it.
        /// </summary>
        private string GetInstallDir(string key)
        {
            return PsvConfig.GetRegistryValue(key);
        }
    }
}
