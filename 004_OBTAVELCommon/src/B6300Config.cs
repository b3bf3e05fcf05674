/*
 * Changes a networked device's address to a fixed one in one of two ways: a series of SNMP get and
 * set requests on the inherited snmp1 component, or two form posts to the device's web pages. Both
 * ways first read the current subnet mask and gateway from the device's nwsummary.htm page into
 * the shared mask and gateway fields, and the SNMP sequence writes those values back along with
 * the new address. Each path then polls the new address with GetObjectIDAndMacAddress and
 * WaitForID, and counts the change as good only if newmacaddress matches the MAC already known for
 * the device. Failures come back as a message string or as an OBTAVELReturn whose ErrorCode is
 * "1"; neither path lets an exception escape.
 */
using System;
using System.Threading;
using System.Net.Sockets;

namespace OBTAVEL.Common
{
    public class B6300Config : PSVIP
    {
        public B6300Config()
        {
        }

        public string ConfigureStaticIP(string Address, string newAddress, string community)
        {
            try
            {
                // Clears the shared fields so that values left from an earlier call can't make the
                // probe loop think the device answered.
                gateway = "";
                mask = "";
                model = "";

                // Up to three probes, 100 ms apart; the loop ends early once a reply has filled
                // model.
                for(int i=0; i<3; i++)
                {

                    // The requests fill slots 1 through ObjCount of the ObjId, ObjValue and
                    // ObjType arrays, so ObjCount must match the highest slot set below.
                    snmp1.ObjCount = 4;
                    snmp1.RemoteHost = Address;       
                    snmp1.Community = community;
                    snmp1.ObjId[1] = "1.3.6.1.4.1.2001.1.1.1.1.1.3530.0";
                    snmp1.ObjValue[1] = "";
                    // In a get request the value is an empty placeholder typed otNull; the reply
                    // supplies the real value.
                    snmp1.ObjType[1] = nsoftware.IPWorks.SnmpmgrObjTypes.otNull;

                    snmp1.ObjId[2] = "1.3.6.1.2.1.2.2.1.6.1";
                    snmp1.ObjValue[2] = "";
                    snmp1.ObjType[2] = nsoftware.IPWorks.SnmpmgrObjTypes.otNull;

                    snmp1.ObjId[3] = "1.3.6.1.4.1.2001.1.2.1.1.170.0";
                    snmp1.ObjValue[3] = "";
                    snmp1.ObjType[3] = nsoftware.IPWorks.SnmpmgrObjTypes.otNull;

                    snmp1.ObjId[4] = "1.3.6.1.4.1.2001.1.2.1.1.180.0";
                    snmp1.ObjValue[4] = "";
                    snmp1.ObjType[4] = nsoftware.IPWorks.SnmpmgrObjTypes.otNull;

                    snmp1.SendGetRequest();

                    // WaitForID blocks until the reply is handled; the loop then reads model to
                    // decide whether the device answered.
                    WaitForID();
                    if(model!="") break;
                    Thread.Sleep(100);
                }

                // Nothing has been written to the device yet, so a missing reply or any model
                // other than "B6300" leaves it unchanged.
                if(model=="")
                    return "Device not found.";
                else if(model!="B6300")
                    return "B6300 not found.";
            
                // Loads the mask and gateway fields that the address set request below sends; if
                // the page can't be read, the method stops before any set request.
                OBTAVELReturn psvreturn = GetMaskAndGatewayViaHTTP(Address);

                if(psvreturn.ErrorCode.Equals("1"))
                {
                    return psvreturn.Message;
                }


                snmp1.ObjCount = 4;
                snmp1.RemoteHost = Address;       
                snmp1.Community = community; 

                snmp1.ObjId[1] = "1.3.6.1.4.1.253.8.51.8.2.1.2.1";   //ipTcpConfigMethod
                snmp1.ObjValue[1] = "4"; 
                snmp1.ObjType[1] = nsoftware.IPWorks.SnmpmgrObjTypes.otInteger;

                snmp1.ObjId[2] = "1.3.6.1.4.1.253.8.51.8.2.1.3.1"; //ipTcpConfigHostname
                snmp1.ObjValue[2] = "FujiXeroxExodus";
                snmp1.ObjType[2] = nsoftware.IPWorks.SnmpmgrObjTypes.otOctetString;

                snmp1.ObjId[3] = "1.3.6.1.4.1.253.8.51.8.2.1.4.1"; //ipTcpConfigDomainname
                snmp1.ObjValue[3] = "1.3.6.1.4.1.253.8.51.8.2";
                snmp1.ObjType[3] = nsoftware.IPWorks.SnmpmgrObjTypes.otObjectID;				

                snmp1.ObjId[4] = "1.3.6.1.4.1.253.8.51.8.2.1.5.1";   //ipTcpConfigcpHostTTL
                snmp1.ObjValue[4] = "300"; 
                snmp1.ObjType[4] = nsoftware.IPWorks.SnmpmgrObjTypes.otInteger;


                // Only the polling loops test WaitForID's result, so each set step here goes on
                // whether or not the device confirmed it.
                snmp1.SendSetRequest();

                WaitForID();

                // With ObjCount at 1, only slot 1 goes into this request, even though slots 2 to 4
                // still hold the previous values.
                snmp1.ObjCount = 1;
                snmp1.RemoteHost = Address;       
                snmp1.Community = community;  
			

                // This same object is set again further down, to "4", after the address values
                // have been written. The order 6, then address, then 4 is kept as written.
                snmp1.ObjId[1] = "1.3.6.1.4.1.253.8.51.9.2.1.2.10.1"; //stack1IpConfigMethod
                snmp1.ObjValue[1] = "6"; 
                snmp1.ObjType[1] = nsoftware.IPWorks.SnmpmgrObjTypes.otInteger;

                snmp1.SendSetRequest();

                WaitForID();


                // Writes the new address together with the mask and gateway read over HTTP. If the
                // page lacked them, mask and gateway are empty strings here.
                snmp1.ObjCount = 4;
                snmp1.RemoteHost = Address;       
                snmp1.Community = community; 

                snmp1.ObjId[1] = "1.3.6.1.4.1.253.8.51.10.2.1.7.10.14130101";
                snmp1.ObjValue[1] = newAddress;
                snmp1.ObjType[1] = nsoftware.IPWorks.SnmpmgrObjTypes.otOctetString;

                snmp1.ObjId[2] = "1.3.6.1.4.1.253.8.51.10.2.1.5.10.14130400";
                snmp1.ObjValue[2] = "2"; 
                snmp1.ObjType[2] = nsoftware.IPWorks.SnmpmgrObjTypes.otInteger;

                snmp1.ObjId[3] = "1.3.6.1.4.1.253.8.51.10.2.1.7.10.14130102";
                snmp1.ObjValue[3] = mask;
                snmp1.ObjType[3] = nsoftware.IPWorks.SnmpmgrObjTypes.otOctetString;

                snmp1.ObjId[4] = "1.3.6.1.4.1.253.8.51.10.2.1.7.10.14130104";
                snmp1.ObjValue[4] = gateway;
                snmp1.ObjType[4] = nsoftware.IPWorks.SnmpmgrObjTypes.otOctetString;

                snmp1.SendSetRequest();

                WaitForID();

                snmp1.ObjCount = 3;
                snmp1.RemoteHost = Address;       
                snmp1.Community = community; 

                snmp1.ObjId[1] = "1.3.6.1.4.1.253.8.51.9.2.1.2.10.1";   //stack1IpConfigMethod
                snmp1.ObjValue[1] = "4"; 
                snmp1.ObjType[1] = nsoftware.IPWorks.SnmpmgrObjTypes.otInteger;

                snmp1.ObjId[2] = "1.3.6.1.4.1.253.8.51.9.2.1.4.10.1";
                snmp1.ObjValue[2] = "4"; 
                snmp1.ObjType[2] = nsoftware.IPWorks.SnmpmgrObjTypes.otInteger;

                snmp1.ObjId[3] = "1.3.6.1.4.1.253.8.51.9.2.1.3.10.1";
                snmp1.ObjValue[3] = "10"; 
                snmp1.ObjType[3] = nsoftware.IPWorks.SnmpmgrObjTypes.otInteger;

                snmp1.SendSetRequest();

                WaitForID();

                snmp1.ObjCount = 2;
                snmp1.RemoteHost = Address;       
                snmp1.Community = community; 


                // The values this get request returns are not used later in this method.
                snmp1.ObjId[1] = "1.3.6.1.4.1.253.8.51.9.2.1.5.10.1";	//stack1IpConfigMethodHostname
                snmp1.ObjValue[1] = ""; 
                snmp1.ObjType[1] = nsoftware.IPWorks.SnmpmgrObjTypes.otNull;
                snmp1.ObjId[2] = "1.3.6.1.4.1.253.8.51.9.2.1.6.10.1";	//stack1IpConfigMethodDomain
                snmp1.ObjValue[2] = ""; 
                snmp1.ObjType[2] = nsoftware.IPWorks.SnmpmgrObjTypes.otNull;

                snmp1.SendGetRequest();

                WaitForID();

                // Cleared so that the compare at the end can only match a MAC read back from the
                // new address.
                newmacaddress = "";

                snmp1.ObjCount = 1;
                snmp1.RemoteHost = Address;       
                snmp1.Community = community; 

                // Last set request; it writes "8" to the object that was given "4" in the
                // three-object request above.
                snmp1.ObjId[1] = "1.3.6.1.4.1.253.8.51.9.2.1.4.10.1";
                snmp1.ObjValue[1] = "8"; 
                snmp1.ObjType[1] = nsoftware.IPWorks.SnmpmgrObjTypes.otInteger;

                snmp1.SendSetRequest();

                WaitForID();

                // Waits about 30 seconds, one second per pass, calling snmp1.DoEvents each time so
                // the component keeps handling events while the thread sleeps.
                for(int i=0; i < 30; i++)
                {
                    System.Threading.Thread.Sleep(1000);
                    snmp1.DoEvents();
                }

                // Polls the new address up to 30 times, one second apart, using the configured get
                // community rather than the community argument. It stops at the first WaitForID
                // that returns true.
                for(int i=0; i < 30; i++)
                {

                    GetObjectIDAndMacAddress(newAddress,ObtavelConfig.SnmpGetCommunity);
                    if(WaitForID()==true)
                    {
                        break;
                    }
                    System.Threading.Thread.Sleep(1000);
                }
                // If no poll succeeded, newmacaddress stays empty and the compare fails unless
                // macaddress is empty too.
                if(newmacaddress != macaddress)
                {
                    return "Some error occurred...";
                }

                // An empty string is the only value that means success; every failure returns a
                // non-empty message.
                return "";
			

            }
            catch(Exception ex)
            {
                // Exception text is returned like any other failure message, so callers can only
                // test for the empty string.
                return ex.Message;
            }
        }

        /// <summary>
        /// Forwards to the base class implementation with the same arguments.
        /// </summary>
        public string SNMPGet1(string sAddress, string sOID, string sCommunity)
        {
            return base.SNMPGet1(sAddress, sOID, sCommunity);
        }
        

        public OBTAVELReturn ConfigureStaticIPHTTP(DiscoveredPrinter printer, string sNewAddress, string sCommunity)
        {
            OBTAVELReturn status = null;
            string postData = string.Empty;
            string url = string.Empty;

            try
            {
                // Fills the shared mask and gateway fields first; a failed read returns that error
                // before anything is posted.
                OBTAVELReturn maskReturn = GetMaskAndGatewayViaHTTP(printer.ipaddress);
                if(maskReturn.ErrorCode.Equals("1"))
                {
                    return maskReturn;
                }
                string sMask = mask;
                string sGateway = gateway;

                if(printer != null)
                {                                                   
                    url = "http://" + printer.ipaddress + "/TCPMODE.cmd";	
                    string sPwd;
                    string referer = "http://" + printer.ipaddress + "/prpttcp.htm";
                    // HOST comes from printer.model, and IP, MASK and GW come from the new address
                    // and the values just read. Every other form field is sent as a fixed value.
                    postData = "HOST=" + printer.model + "&IPRS=MN" + "&IP=" + sNewAddress + "&MASK=" + sMask + "&GW=" + sGateway + 
                        "&DNDH=off&D1=0.0.0.0&D2=0.0.0.0&D3=0.0.0.0&DOM=&DSL=on&DM1=&DM2=&DM3=&DTO=1&DUD=off&WSDH=off&W1=0.0.0.0&W2=0.0.0.0";

                    // When no password is stored, it is the last six characters of the MAC with
                    // dashes removed. For example, "00-11-22-AA-BB-CC" becomes "001122AABBCC" and
                    // then "AABBCC". A MAC shorter than six characters makes Substring throw,
                    // which ends in the catch block.
                    if(printer.sPwd.Trim().Length == 0) 
                    {
                        sPwd = printer.macaddress.Replace("-", string.Empty); 
                        sPwd = sPwd.Substring(sPwd.Length - 6); 
                    }
                    else
                    { 
                        sPwd = printer.sPwd; 
                    }

                    PSVIP.PostData(url, postData, "root", sPwd, referer, "POST");

                    // Second post, using the same "root" credentials: OPR=REBOOT to DEVCTRL.cmd,
                    // with reset.htm as the referer.
                    postData = "OPR=REBOOT";
                    url = "http://" + printer.ipaddress + "/DEVCTRL.cmd";
                    referer = "http://" + printer.ipaddress + "/reset.htm";
                    PSVIP.PostData(url, postData, "root", sPwd, referer, "POST");
                    // Provisional result; the checks after polling always replace it.
                    status = new OBTAVELReturn("0", "success");

                    newmacaddress="";

                    for(int i=0; i < 30; i++)
                    {
                        System.Threading.Thread.Sleep(1000);
                        snmp1.DoEvents();
                    }							

                    // Unlike the SNMP path, these polls use the community passed in by the caller.
                    for(int i=0; i < 30; i++)
                    {

                        GetObjectIDAndMacAddress(sNewAddress, sCommunity);
                        if(WaitForID()==true)
                            break;
                        System.Threading.Thread.Sleep(1000);
                    }

                    // An empty MAC means no poll got an answer. A different MAC means some other
                    // device answered at the new address.
                    if (newmacaddress == string.Empty )
                    {
                        status = new OBTAVELReturn("1", "Printer not responding after configuration.");
                    }
                    else if(newmacaddress != printer.macaddress)
                    {
                        status = new OBTAVELReturn("1", "Duplicate IP address. Another device is using same IP address.");
                    }
                    else
                    {
                        status = new OBTAVELReturn("0", "success");
                    }
                }
                else
                {
                    status = new OBTAVELReturn("1", "Error");
                }
            }
            catch (Exception ex)
            {
                // The exception message becomes an error result, so callers only ever receive an
                // OBTAVELReturn.
                status = new OBTAVELReturn("1", ex.Message);
            }

            return status;
        }

        /// <summary>
        /// Fetches nwsummary.htm with a plain GET and no credentials. It stores the parsed mask and
        /// gateway in the shared fields and also returns them in Message, joined by CRLF. If
        /// fetching or parsing throws, the fields keep their earlier values and ErrorCode is "1".
        /// </summary>
        public OBTAVELReturn GetMaskAndGatewayViaHTTP(string ipaddress)
        {
            OBTAVELReturn ret = null;
            string url = string.Empty;

            try
            {
                url = "http://" + ipaddress + "/nwsummary.htm";								

                string sResult = PostData(url, "", "", "", "", "GET");								
                string _mask;		
                string _gateway;

                FormatMaskAndGateway(sResult, out _mask, out _gateway);

                mask = _mask;
                gateway = _gateway;
                ret = new OBTAVELReturn("0",_mask + "\r\n" + _gateway);
            }
            catch (Exception ex)
            {
                ret = new OBTAVELReturn("1",ex.Message);
            }
            return ret;
        }

        /// <summary>
        /// Takes the text between "var net=[" and the next "];", splits it on commas, and strips
        /// single quotes. Element 1 is the mask and element 2 is the gateway. For example, "var
        /// net=['A','M','G','B'];" gives mask M and gateway G. With three or fewer elements, both
        /// outputs stay empty strings.
        /// </summary>
        private void FormatMaskAndGateway(string sr, out string sMask, out string sGateway)
        {
            sMask = "";
            sGateway = "";
            try
            {
                string temp;
                string tbeg = "var net=[";
                string tend = "];";
		
                int j = sr.IndexOf(tbeg, 0) + tbeg.Length;
                int k = sr.IndexOf(tend, j);
                temp = sr.Substring(j, k - j);

                string[] s = temp.Split(',');

                if(s != null && s.Length > 3 )
                {
                    sMask = s[1].Replace("'", string.Empty);
                    sGateway = s[2].Replace("'", string.Empty);
                }
            }
            catch(Exception ex)
            {
                throw ex;
            }
        }
    }
}
