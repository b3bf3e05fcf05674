using System;
using System.Collections;
using System.Net;
using System.IO;
using System.Text;
using nsoftware.IPWorks;
using System.Threading;

namespace OBTAVEL.Common
{
    /// <summary>
    /// PSVIP Class that acts as the base class for all the operations related to the SNMP Protocols.
    /// </summary>
    public class PSVIP :IDisposable
    {
        #region Class Variables

        // List to hold the printers that have been discovered.
        private System.Collections.ArrayList alDiscoverdPrinters = null;
        // Id of the request being sent to the printer.
        private int iWaitRequestID;

        // Class that encapsulates the SNMP Operations.
        protected Snmpmgr snmp1 = null;

        // Class that encapsulates the PING operations.
        private Ping ping1 = null;

        // Gateway address of the network where the printers need to be discovered.
	    protected string  gateway;
        // Mask used to identify the printers on the network.
        protected string mask;
        // Model of the printer found.
	    protected string  model;
        // MAC Address of the printer found.
        protected string macaddress;
        // New MAC Address
	    protected string  newmacaddress;
        
        // Discovery status flag to indicate whether the discovery over our network is complete or not.
        private bool bDiscoveryDone = false;

        // SNMP OID - mac address
        private const string OIDMACADDRESS = "1.3.6.1.2.1.2.2.1.6.1";

        private string sGetRequestOID;
        private string sGetRequestAddress;
        private string sGetResponseValue;

        // Ids of the requests that have been answered.
        private System.Collections.Hashtable htRequestID = new System.Collections.Hashtable();
        #endregion

        #region Constructors

        /// <summary>
        /// Default constructor for the PSVIP Class. We keep this for backward compatibility.
        /// ie. when the printers were to be discovered in the network.
        /// </summary>
        public PSVIP() : this(0)
        {            
        }

        /// <summary>
        /// Creates the instance of the class, Snmpmgr and sets the timeout. The events and raised and handled from
        /// the class that extends this.
        /// </summary>
        /// <param name="iTimeout">Integer that represents the timeout.</param>
        /// <remarks>
        /// This is default constructor. The different derived classes must handle the events.
        /// </remarks>
        public PSVIP(int iTimeout)
        {
            // All replies arrive through snmp1_OnResponse. The methods below only send and then
            // pump events while they wait, so results depend on the handler's state fields.
            snmp1 = new Snmpmgr();
            snmp1.About = "";
            // SNMP v1 only. The community string set per request is the only credential.
            snmp1.SNMPVersion = nsoftware.IPWorks.SnmpmgrSNMPVersions.snmpverV1;

            // Lets the component pick its local port.
            snmp1.Config("ForceLocalPort=False");
            snmp1.Timeout = iTimeout;
            snmp1.OnResponse += new nsoftware.IPWorks.Snmpmgr.OnResponseHandler(snmp1_OnResponse);
        }

        #endregion

        public void CleanUp()
        {
            // After this the instance cannot send requests.
            snmp1.Dispose();
            snmp1 = null;
        }

        /// <summary>
        /// Returns true, meaning free, when the ping throws, i.e. no reply within the 1-second
        /// timeout. A host that answers gives false.
        /// </summary>
        public bool CheckIfIPAvailable(string ip)
        {
            try
            {
                if (null == ping1)
                {
                    ping1 = new Ping();
                    ping1.About = "";
                    ping1.OnError += new nsoftware.IPWorks.Ping.OnErrorHandler(ping1_OnError);
                }
                ping1.PacketSize = 32;
                ping1.Timeout = 1;
                ping1.PingHost(ip);
                return false;
            }
            catch (Exception ex)
            {
                string errmsg = ex.Message;
                return true;
            }
        }

        public string GetNextAvailableIPInRange(string startIP, string endIP)
        {
            string freeIP = string.Empty;
            // Iterate this way so that we can find out the first the available DHCP Address
            string[] startIPaddr = startIP.Split('.');
            int start = 0;
            int end = 0;
            // A start address without four parts begins the scan at octet 0.
            if (startIPaddr.Length == 4)
            {
                start = Convert.ToInt32(startIPaddr[3]);
            }
            string[] endIPaddr = endIP.Split('.');
            end = Convert.ToInt32(endIPaddr[3]);
            string tmp = "";
            string ip = startIPaddr[0] + "." + startIPaddr[1] + "." + startIPaddr[2] + ".";
            for (int i =start; i <= end;i++)
            {
                tmp = ip + i.ToString();
                if (CheckIfIPAvailable(tmp))
                {
                    freeIP = tmp;
                    break;
                }
            }

            return freeIP;
        }

        /// <summary>
        /// Sends one request per address without waiting for replies, then pumps events for 30 ×
        /// 100 ms = 3 s. Replies arriving later are lost.
        /// </summary>
        public void DoDiscovery(string startip, string endip, string community, ref DiscoveredPrinter[] plist)
        {
            string[] startIPaddr = startip.Split('.');
            int start = 0;
            int end = 0;

            if (startIPaddr.Length == 4)
            {
                start = Convert.ToInt32(startIPaddr[3]);
            }
            string[] endIPaddr = endip.Split('.');
            end = Convert.ToInt32(endIPaddr[3]);
            string tmp = "";
            string ip = startIPaddr[0] + "." + startIPaddr[1] + "." + startIPaddr[2] + ".";

            // instantiate arraylist class to hold the list of discovered printers
            alDiscoverdPrinters = new ArrayList();
            for (int i = start; i <= end; i++)
            {
                try 
                {
                    tmp = ip + i.ToString();
                    // Identify at the moment if the current ip address is associated with a printer or not.
                    bDiscoveryDone = false;
                    SendRequest(tmp,community);
                } 
                catch 
                {
                }
            }

            // Wait for the responses to come in, this is required as other wise the DoEvents will not work
            SNMPWait(30);
            // Copy the discovered printers only if the discovery is complete
            if (bDiscoveryDone == true)
            {
                plist = new DiscoveredPrinter[alDiscoverdPrinters.Count];
                alDiscoverdPrinters.CopyTo(plist);
                // Nullify the pointer.
                alDiscoverdPrinters = null;
            }
        }

#region Methods
		/// <summary>
        /// Method that will be used for the SNMP Discovery.
        /// </summary>
        /// <param name="sAddress">IP Address of the printer that needs to be discovered.</param>
        /// <param name="sCommunity">Community strings to be used for communication.</param>
        /// <param name="iSNMPTimeout">Number of 100 ms steps to wait for the responses.</param>
        /// <returns>Boolean flag that indicates whether the printer was found or not.</returns>
		public bool DiscoverPrinter(string sAddress , string sCommunity , int iSNMPTimeout)
		{
            try
            {
                // OID's used in the Discovery process.
                string[] oid = { "1.3.6.1.2.1.43.5.1.1.3.1", "1.3.6.1.2.1.1.2.0" };

                // Go thru all the OID's available for discovery. This is used for better discovery of the PML devices.
                foreach (string s in oid)
                {
                    // Identify at the moment if the current ip address is associated with a printer or not.
                    bDiscoveryDone = false;
                    // instantiate arraylist class to hold the list of discovered printers
                    alDiscoverdPrinters = new ArrayList();

                    // Send the request and the response will be received in the snmp1_OnResponse event.
                    SendRequest(sAddress, s, sCommunity);
                    
                    // If no printer has been found yet, wait for the responses to come in.
                    if (bDiscoveryDone && alDiscoverdPrinters.Count == 0)
                    {
                        // Wait for the responses to come in, this is required as other wise the DoEvents will not work
                        SNMPWait(iSNMPTimeout);
                    }

                    // If we have discovered the printer, then exit, if not try the next OID
                    if (bDiscoveryDone && alDiscoverdPrinters.Count > 0)
                    {
                        return true;
                    }
                }
            }
            catch 
            { 
            }

            return false;
		}

        /// <summary>
        /// Gets the Model & Mac Address of the printers available in the plist.
        /// </summary>
        /// <param name="plist">PList to look fot the printers</param>
        /// <param name="sCommunity">String to set the community.</param>
        public void GetModel_MacAddress(ref DiscoveredPrinter[] plist, string sCommunity)
        {
            // Replies are matched in the handler by their three-OID shape. The resulting plist
            // holds only printers that answered, in reply order.
            alDiscoverdPrinters = new ArrayList();

            // Step1 : Get Model & Mac Address of the printers available in the plist.
            for (int i = 0; i < plist.Length; i++)
            {
                // OID's used in the Discovery process.
                string[] oid = { "1.3.6.1.4.1.2001.1.1.1.1.1.3530.0", OIDMACADDRESS, "1.3.6.1.4.1.253.8.64.4.2.1.5.10.14130105" };

                // Send a SNMP GET Request.
                snmp1.ObjCount = 3;
                snmp1.RemoteHost = plist[i].ipaddress;
                snmp1.Community = sCommunity;

                // ObjId, ObjValue and ObjType are indexed from 1, hence oid[k-1].
                for (int k = 1; k <= 3; k++)
                {
                    snmp1.ObjId[k] = oid[k-1];
                    snmp1.ObjValue[k] = "";
                    snmp1.ObjType[k] = nsoftware.IPWorks.SnmpmgrObjTypes.otNull;
                }

                // Send the request and the response will be received in the snmp1_OnResponse event.
                snmp1.SendGetRequest();

                // Wait for the response to come in, this is required as other wise the DoEvents will not work
                WaitForID();
            }

            // Wait for the responses to come in, this is required as other wise the DoEvents will not work
            SNMPWait(20);
            // The caller's array is replaced by what was collected, even when that is empty.
            plist = new DiscoveredPrinter[alDiscoverdPrinters.Count];
            alDiscoverdPrinters.CopyTo(plist);
            alDiscoverdPrinters = null;
        }

		/// <summary>
		/// Fills AddressType from the printer's TCP/IP web page. Any failure (HTTP error, MAC
		/// shorter than 6 digits, page without the info array) leaves it empty.
		/// </summary>
		private void GetAddressType(DiscoveredPrinter plist)
		{
			string pageLoc = "";
			string retval = "";
			string strStart = "";
			string[] typeResult = {"Manual", "DHCP", "BOOTP", "RARP", "DHCP/Autonet"};

			try
			{
				pageLoc = "http://" + plist.ipaddress + "/prpttcp.htm";
                // Read the net part of MAC address to used it as password.
                string pwd = plist.macaddress.Replace("-", string.Empty);
                // Last six hex digits of the MAC, e.g. "00-11-22-AA-BB-CC" gives "AABBCC".
                pwd = pwd.Substring(pwd.Length - 6);
                retval = PostData(pageLoc, "", "root", pwd, "", "GET");

				strStart = "var info=[";
				string strEnd = "];";

				int indStart = retval.IndexOf(strStart, 0) + strStart.Length;
				int indEnd = retval.IndexOf(strEnd, indStart);

				retval = retval.Substring(indStart, indEnd - indStart);

				string[] iRet = retval.Split(',');

				if (iRet != null)
				{
					// The second element of the info array is an index into typeResult.
					strStart = iRet[1];
				}

				if (strStart != "")
					plist.AddressType = typeResult[Convert.ToInt32(strStart)];
			}
			catch
			{
				plist.AddressType = "";
			}
		}
#endregion

		#region SNMP Methods used for Device Configuration

		/// <summary>
		/// Method to set the Name & Location of the machine.
		/// </summary>
		/// <param name="sNewIPAddress">IP Address of the machine whose Name & Location needs to be changed.</param>
		/// <param name="sName">String representing the Name of the machine.</param>
		/// <param name="sLocation">String representing the Location of the machine.</param>
		/// <returns></returns>
		public PSVReturn SetNameLocation(string sNewIPAddress, string sName, string sLocation, string sCommunity)
		{
			PSVReturn objRet = null;
			try
			{
		        //=================================================
		        // Set Name
		        //=================================================
				snmp1.ObjCount = 2;
				snmp1.RemoteHost = sNewIPAddress;
                snmp1.Community = sCommunity;

				snmp1.ObjId[1] = "1.3.6.1.2.1.1.5.0";
				snmp1.ObjValue[1] = sName;
				snmp1.ObjType[1] = nsoftware.IPWorks.SnmpmgrObjTypes.otOctetString;

		        snmp1.ObjId[2] = "1.3.6.1.2.1.1.6.0";
		        snmp1.ObjValue[2] = sLocation;
		        snmp1.ObjType[2] = nsoftware.IPWorks.SnmpmgrObjTypes.otOctetString;

				snmp1.SendSetRequest();
				WaitForID();

                // Query what we have set.
                snmp1.ObjCount = 2;
				snmp1.RemoteHost = sNewIPAddress;
                snmp1.Community = sCommunity;

                snmp1.ObjId[1] = "1.3.6.1.2.1.1.5.0";
		        snmp1.ObjValue[1] = "";
		        snmp1.ObjType[1] = nsoftware.IPWorks.SnmpmgrObjTypes.otNull;
		        snmp1.ObjId[2] = "1.3.6.1.2.1.1.6.0";
		        snmp1.ObjValue[2] = "";
		        snmp1.ObjType[2] = nsoftware.IPWorks.SnmpmgrObjTypes.otNull;
				snmp1.SendGetRequest();
                snmp1.DoEvents();
				WaitForID();

				// "0" signals success and "1" an exception, whose message is passed through.
				objRet = new PSVReturn("0" , "success");
			}
			catch (Exception e)
			{
				objRet = new PSVReturn("1" , e.Message);
			}
			return objRet;
		}


		/// <summary>
		/// Method to Set the Value.
		/// </summary>
		/// <param name="sIPAddress">IP Address of the machine where the value needs to be set.</param>
		/// <param name="sOID">SNMP OID to be used for the set.</param>
		/// <param name="sValue">Value that needs to be set.</param>
		/// <returns></returns>
        public PSVReturn SetValue(string sIPAddress, string sOID, string sValue, string sCommunity)
        {
            PSVReturn objRet = null;
            try
            {
                snmp1.ObjCount = 1;
                snmp1.RemoteHost = sIPAddress;
                snmp1.Community = sCommunity;

                snmp1.ObjId[1] = sOID;
                snmp1.ObjValue[1] = sValue;
                snmp1.ObjType[1] = nsoftware.IPWorks.SnmpmgrObjTypes.otOctetString;

                snmp1.SendSetRequest();
                WaitForID();
				objRet = new PSVReturn("0" , "success");
			}
			catch (Exception e)
			{
				objRet = new PSVReturn("1" , e.Message);
			}
			return objRet;
		}

		/// <summary>
		/// Method that sends a get request for the TCP/IP setting of the machine.
		/// </summary>
		/// <param name="sIPAddress">IP Address of the machine to be queried.</param>
		/// <param name="sNewIP">New IP Address for the above printer</param>
		/// <returns></returns>

        public PSVReturn SetMultiValue(string sIPAddress, string sNewIP, string sCommunity)
        {
            PSVReturn objRet = null;
            try
            {
                snmp1.ObjCount = 3;
                snmp1.RemoteHost = sIPAddress;
                snmp1.Community = sCommunity;

                // Set the value for the TCPIP OID.
                snmp1.ObjId[1] = "1.3.6.1.4.1.253.8.64.4.2.1.5.10.14130101";
                snmp1.ObjValue[1] = "0";
                snmp1.ObjType[1] = nsoftware.IPWorks.SnmpmgrObjTypes.otInteger;

                snmp1.SendGetRequest();
                WaitForID(); 
                
                objRet = new PSVReturn("0", "success");
            }
            catch (Exception e)
            {
                objRet = new PSVReturn("1", e.Message);
            }
            return objRet;
        }

        public string SNMPGet1(string sAddress, string sOID, string sCommunity)
        {
            return SNMPGet1(sAddress , sOID , sCommunity , 1);
        }

        /// <summary>
        /// iTimeout counts roughly 100 ms steps, plus the polling in WaitForID. Returns null when
        /// no matching reply arrives.
        /// </summary>
        public string SNMPGet1(string sAddress , string sOID , string sCommunity , int iTimeout)
        {
            // The handler uses these two fields to recognise the reply to this request. They are
            // cleared afterwards so later replies are not taken for it.
            sGetRequestOID = sOID;
            sGetRequestAddress = sAddress;
            sGetResponseValue = null;
            for (int i = 0; i < 1; ++i)
            {
                snmp1.ObjCount = 1;
                snmp1.RemoteHost = sAddress;
                snmp1.Community = sCommunity;

                snmp1.ObjId[1] = sOID;
                snmp1.ObjValue[1] = "";
                snmp1.ObjType[1] = nsoftware.IPWorks.SnmpmgrObjTypes.otNull;
                snmp1.SendGetRequest();

                for (int j=0 ; j<iTimeout ; ++j)
                {
                    if (WaitForID())
                    {
                        break;
                    }
                    Thread.Sleep(100);
                    if (WaitForID())
                    {
                        break;
                    }
                }
            }
            sGetRequestOID = null;
            sGetRequestAddress = null;
            return sGetResponseValue;
        }
		#endregion

        /// <summary>
        /// Basic credentials are always sent for POST, but for GET only when sPwd is non-empty.
        /// Only GET returns the response body; POST returns "". Both timeouts are 120 s.
        /// </summary>
        public static string PostData(string sUrl, string sData, string sUid, string sPwd, string sReferer, string method)
        {
            HttpWebRequest WebRequest = null;
            HttpWebResponse WebResponse = null;
            StreamWriter oWriter = null;
            string retVal = string.Empty;
            Uri uri = new Uri(sUrl);

            try
            {
                WebRequest = (HttpWebRequest)HttpWebRequest.Create(uri);
                if ("POST" == method)
                {
                    NetworkCredential networkCredential = new NetworkCredential(sUid, sPwd);
                    CredentialCache credent = new CredentialCache();
                    credent.Add(uri, "Basic", networkCredential);
                    Version version_1_1 = new Version(1, 1);

                    WebRequest.ProtocolVersion = version_1_1;
                    WebRequest.Method = method;
                    WebRequest.ContentLength = sData.Length;

                    WebRequest.ContentType = "application/x-www-form-urlencoded ";
                    WebRequest.Accept = "image/gif, image/x-xbitmap, image/jpeg, image/pjpeg, application/vnd.ms-excel, application/vnd.ms-powerpoint, application/msword, */* ";
                    WebRequest.Referer = sReferer;
                    WebRequest.UserAgent = "PrintSuperVision.Net";
                    WebRequest.PreAuthenticate = true;
                    WebRequest.Credentials = credent;
                }

                WebRequest.ReadWriteTimeout = 120000;

                if ("POST" == method)
                {
                    oWriter = new StreamWriter(WebRequest.GetRequestStream());
                    oWriter.Write(sData); // Writing the data.
                    oWriter.Close();
                }

                // If the method is GET & the Password supplied is not null, then assume that the merged user & password to follow.
                // Applies for RC5, RC5e and NRS601 Firmwares
                if (("GET" == method) && ("" != sPwd))
                {
                    NetworkCredential networkCredential = new NetworkCredential(sUid, sPwd);
                    CredentialCache credent = new CredentialCache();
                    credent.Add(uri, "Basic", networkCredential);
                    WebRequest.Credentials = credent;
                }

                WebRequest.Timeout = 120000;
                WebResponse = (HttpWebResponse)WebRequest.GetResponse();
                retVal = "";

                if ("GET" == method)
                {
                    StreamReader oReader = new StreamReader(WebResponse.GetResponseStream());
                    retVal = oReader.ReadToEnd();
                    oReader.Close();
                }
            }
            finally
            {
                // The response is closed even when the request throws. The exception still reaches
                // the caller.
                if (null != WebResponse)
                    WebResponse.Close();

                WebRequest = null;
                uri = null;
                WebResponse = null;
            }

            return retVal;
        }

        /// <summary>
        /// Waits for the reply to the most recent request: up to 10 × 10 ms while pumping events.
        /// Only replies the handler marks in htRequestID count.
        /// </summary>
        protected bool WaitForID()
        {
            iWaitRequestID = snmp1.RequestId;
            for (int i = 0; i < 10 && !htRequestID.Contains(iWaitRequestID) ; i++)
            {
                snmp1.DoEvents();
                System.Threading.Thread.Sleep(10);
            }
            return htRequestID.Contains(iWaitRequestID);
        }

        /// <summary>
        /// Pumps events for count × 100 ms.
        /// </summary>
        protected void SNMPWait(int count)
        {
            for (int i=0;i<count;i++)
            {
                System.Threading.Thread.Sleep(100);
                snmp1.DoEvents();
            }
        }

        /// <summary>
        /// Fire and forget. The MAC, if it arrives during these DoEvents calls, ends up in
        /// newmacaddress.
        /// </summary>
        protected void GetObjectIDAndMacAddress( string newAddress , string community)
        {
            // Send a SNMP GET Request.
            //Get ObjectID anc Macaddress
            snmp1.ObjCount = 2;
            snmp1.RemoteHost = newAddress;
            snmp1.Community = community;
            snmp1.ObjId[1] = "1.3.6.1.2.1.1.2.0";
            snmp1.ObjValue[1] = "";
            snmp1.ObjType[1] = nsoftware.IPWorks.SnmpmgrObjTypes.otNull;
            snmp1.ObjId[2] = OIDMACADDRESS;
            snmp1.ObjValue[2] = "";
            snmp1.ObjType[2] = nsoftware.IPWorks.SnmpmgrObjTypes.otNull;

            // Send the request and the response will be received in the snmp1_OnResponse event.
            snmp1.SendGetRequest();
            snmp1.DoEvents();
            snmp1.DoEvents();
            snmp1.DoEvents();
            snmp1.DoEvents();
        }

        /// <summary>
        /// Checks are made in order. A reply to the pending SNMPGet1 request comes first, then the
        /// two discovery OIDs, then the model/MAC query, then any other successful reply.
        /// </summary>
        private void snmp1_OnResponse(object sender, SnmpmgrResponseEventArgs e)
        {
            DiscoveredPrinter p = null;
            if (0 == e.ErrorStatus && null != sGetRequestAddress && sGetRequestAddress == e.SourceAddress
                && null != sGetRequestOID && sGetRequestOID == snmp1.ObjId[1])
            {
                // MAC OIDs are returned as formatted text rather than as raw bytes.
                if (sGetRequestOID == OIDMACADDRESS || sGetRequestOID == "1.3.6.1.2.1.2.2.1.6.2")
                {
                    sGetResponseValue = FormatMacAddressB(snmp1.ObjValueB[1]);
                }
                else
                {
                    sGetResponseValue = snmp1.ObjValue[1];
                }
                htRequestID[snmp1.RequestId] = true;
            }
            else if (snmp1.ObjId[1] == "1.3.6.1.2.1.43.5.1.1.3.1")
            {
                bDiscoveryDone = true;

                // Supporting the new HP Printer id :  "1.3.6.1.2.1.43.5.1.1.3.1"
                p = new DiscoveredPrinter();
                // Only the value "3" adds the address as a printer, but any reply marks discovery
                // as done.
                if (snmp1.ObjValue[1].ToString() == "3")
                {
                    p.ipaddress = e.SourceAddress;
                    alDiscoverdPrinters.Add(p);
                }
            }
            else if ("1.3.6.1.2.1.1.2.0" == snmp1.ObjId[1] && snmp1.ObjCount == 1)
            {
                bDiscoveryDone = true;

                if (SNMPDiscovery.PrinterOIDCheck(snmp1.ObjValue[1]))
                {
                    p = new DiscoveredPrinter();
                    p.ipaddress = e.SourceAddress;
                    alDiscoverdPrinters.Add(p);
                }
            }
            else
            {

                if (snmp1.ObjCount == 3 &&
                     snmp1.ObjId[1] == "1.3.6.1.4.1.2001.1.1.1.1.1.3530.0" &&
                     snmp1.ObjId[2] == OIDMACADDRESS &&
                     snmp1.ObjId[3] == "1.3.6.1.4.1.253.8.64.4.2.1.5.10.14130105")
                {
                    p = new DiscoveredPrinter();
                    p.ipaddress = e.SourceAddress;
                    p.macaddress = FormatMacAddressB(snmp1.ObjValueB[2]);
                    p.model = snmp1.ObjValue[1].ToString();
                    // Only this model also gets its address type, taken from the third OID.
                    if (p.model == "B6300")
                    {
                        p.AddressType = this.B6300AddressType(snmp1.ObjValue[3].ToString());
                    }
                    alDiscoverdPrinters.Add(p);
                }
                else if (e.ErrorStatus == 0)
                {
                    if (snmp1.ObjId[1] == "1.3.6.1.2.1.1.2.0"
                        && snmp1.ObjId[2] == OIDMACADDRESS)
                    {
                        newmacaddress = FormatMacAddressB(snmp1.ObjValueB[2]);
                    }
                    // Records the request as answered so that WaitForID can stop waiting.
                    htRequestID[snmp1.RequestId] = true;
                }
            }
        }


        /// <summary>
        /// Maps this model's address-type code to text. Unknown codes give "".
        /// </summary>
        private string B6300AddressType(string sCode)
        {
            switch (sCode)
            {
                case "3":
                    return "Manual";
                case "6":
                    return "DHCP";
                case "4":
                    return "RARP";
                case "5":
                    return "BOOT";
                case "7":
                    return "DHCP/Autonet";
            }
            return "";
        }

        private void ping1_OnError(object sender, PingErrorEventArgs e)
        {
        }


        /// <summary>
        /// Six bytes become uppercase hex pairs joined by '-', e.g. {0x00,0x1A,0x2B,0x3C,0x4D,0x5E}
        /// gives "00-1A-2B-3C-4D-5E". Any other length, or null, gives null.
        /// </summary>
        public static string FormatMacAddressB(byte[] macaddress)
        {
            try
            {
                if (macaddress.Length != 6)
                    return null;

                int b;
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i <= 5; i++)
                {
                    b = macaddress[i];
                    if (b < 16)
                    {
                        sb.Append("0");
                    }
                    sb.Append(String.Format("{0:X}", b));
                    if (i < 5) sb.Append("-");
                }

                return sb.ToString();
            }
            catch
            {
                return null;
            }
        }

        private void SendRequest(string Address, string Community)
        {
            try
            {
                SendRequest(Address, "1.3.6.1.2.1.43.5.1.1.3.1", Community);
            }
            catch (Exception ex)
            {

            }
        }

        private void SendRequest(string Address, string sOid, string Community)
        {
            try
            {
                snmp1.RemoteHost = Address;
                snmp1.ObjCount = 1;
                snmp1.ObjId[1] = sOid;
                snmp1.ObjType[1] = nsoftware.IPWorks.SnmpmgrObjTypes.otNull;
                snmp1.Community = Community;
                // Set before sending, so callers treat a sent request as a discovery attempt. Send
                // errors are swallowed.
                bDiscoveryDone = true;
                snmp1.SendGetRequest();

                snmp1.DoEvents();
                snmp1.DoEvents();
            }
            catch (Exception ex)
            {

            }
        }

        public void Dispose()
        {
            if (null != snmp1)
                snmp1.Dispose();
        }
    }

    /// <summary>
    /// One printer found by discovery. Unset text fields stay as "" rather than null.
    /// </summary>
    public class DiscoveredPrinter
    {
        #region Variables
        public bool bPrinterToBeConfigured = false;
        // Printer ID of the printer that has been discovered on the network.
        public int PID = -1;
        // IP Address of the printer that has been discovered and to be configured.
        public string ipaddress = string.Empty;
        // Model information of the printer that has been discovered.
        public string model = string.Empty;
        // Mac Address of the printer that has been discovered.
        public string macaddress = string.Empty;
        // Status of the printer that has been discovered.
        public string status = string.Empty;
        // AddressType of the printer that has been discovered.
        public string AddressType = "";
        // Device is PML & the password to be used for PML Login operation.
        public string sPwd = "";

        #endregion
    }
}
