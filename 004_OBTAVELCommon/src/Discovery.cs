/*
 * Runs SNMP device discovery, either as a scheduled job or for a web request, and sends its
 * progress output through DiscoveryOutput. StartDiscovery calls InitDiscovery, which takes the
 * cached PSVData, copies request parameters onto the SNMPDiscovery object for interactive runs,
 * and wires its events to DiscoveryOutput handlers. An optional import step can replace the
 * address list before discovery runs. Afterwards the data cache is marked Old and the engine cache
 * is cleared. ShowDhtml emits the page skeleton and the Chart, Subnets and addtr script functions,
 * which the script snippets written during discovery call.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using PSVCore;
using PSVCore.Web;
using OBTAVEL.Common.Web;

namespace OBTAVEL.Common
{
    public class Discovery1
    {
        private static SNMPDiscovery InitDiscovery(bool bDebug, bool bScheduled, int iUser_ID, SNMPDiscovery.SNMPDiscoveryDelegate w, SNMPDiscovery.SNMPDiscoveryFlushDelegate f,
                                                        out DiscoveryOutput discOutput)
        {
            DateTime dtStartDiscovery = DateTime.Now;
            PSVData d = PSVDataCache.Get();
            SNMPDiscovery objMain = new SNMPDiscovery(d);
            discOutput = new DiscoveryOutput(d, bScheduled, dtStartDiscovery, w, f);


            // Scheduled runs keep the fixed mode and ignore request parameters; only interactive
            // runs read mode, subnets and addresses from the request.
            string strMode = ScheduledMode;
            if (!bScheduled)
            {
                strMode = Hx.RequestStr("mode");
                objMain.sSubnetIDs = Hx.RequestStr("SubnetID");
                objMain.sAddresses = Hx.RequestStr("a");
                // Any non-empty ShowAddresses value turns the flag on, even "0" or "false".
                objMain.bShowAddresses = Hx.RequestStr("ShowAddresses") != "";
                objMain.bAdd2MyPrinters = !string.IsNullOrEmpty(Hx.RequestStr("add2myprinters"));
            }

            objMain.bDebug = bDebug;
            objMain.bScheduled = bScheduled;
            objMain.sMode = strMode;
            objMain.Edition = PsvConfig.Edition;

            // Live DHTML output is used only for interactive runs outside TryAddresses mode. The
            // counter and subnet handlers below write script calls into that page, so they are
            // attached only in that case.
            objMain.bDHTML = !bScheduled && strMode != ModeTryAddresses;
            
            objMain.iU_ID = iUser_ID;
            objMain.IsClientConnectedEvent += discOutput.IsClientConnected;
            objMain.SNMPDiscoveryFlushEvent += discOutput.f;
            // Subscribing copies the delegate values that discOutput.w and discOutput.f hold now,
            // so reassigning those fields later does not change these events.
            objMain.SNMPDiscoveryResponseEvent += discOutput.w;

            if (objMain.bDHTML)
            {
                objMain.SNMPDiscoveryShowCountersEvent += discOutput.ShowCounters;
                objMain.SNMPDiscoveryShowSubnetDoneEvent += discOutput.ShowSubnetsDone;
            }

            return objMain;
        }

        public const string ScheduledMode = "scheduled";
        public const string ModeTryAddresses = "TryAddresses";
        public static string DoDiscoveryAndDataCollection(bool bDebug)
        {
            // The call is scheduled, with user 0, group -1, no address check, no addresses, no
            // import and null delegates. Output therefore goes to an OutputBuilder, whose wrapped
            // HTML is returned after data collection.
            string s = StartDiscovery(bDebug, true, 0, false, null, -1, false, null, null);
            SNMPDataCollect.CollectDataAndProcessAlerts(true /* st only */, true /* check next */,true /* no tables  */,             false /* overwrite Meta*/,            false /* float null values */, 
                                                        true /* bCallByDiscovery */, null, null);
            return s;
        }

        public static string StartDiscovery(bool bDebug, bool bScheduled, int iUser_ID, bool bCheckAddr, Dictionary<string, string> dAddresses, int iGroup, bool bImportOnly, SNMPDiscovery.SNMPDiscoveryDelegate w, SNMPDiscovery.SNMPDiscoveryFlushDelegate f)
        {
            string sResult = string.Empty;
            DiscoveryOutput discOutput = null;
            SNMPDiscovery objMain = InitDiscovery(bDebug, bScheduled, iUser_ID, w, f, out discOutput);

            // When an import is required, the importer's address map replaces the caller's
            // dAddresses and UpdateAttributes is attached to CustomMethod. Otherwise the caller's
            // addresses pass through unchanged.
            if (bImportOnly)
            {
                PrinterImportUtil bu = new PrinterImportUtil();
                bu.InitializeForScheduledMode();
                bu.ImportSubnetsAndPrepareAddressesForDiscovery();

                if (bu.m_bImportRequired)
                {
                    objMain.CustomMethod += bu.UpdateAttributes;
                    dAddresses = bu.dAddress2Community;
                }        
            }
            
            objMain.StartDiscovery(bCheckAddr,dAddresses, iGroup, bImportOnly);

            PSVDataCache.Get().state = PSVData.States.Old;
            PsvConfig.ClearEngineCache();

            // objScheduleOutput exists only when w or f was null, so a scheduled caller must not
            // pass both delegates. Interactive runs return an empty string.
            if (bScheduled)
                sResult = "<html>" + discOutput.objScheduleOutput.GetOutputString() + "</html>";
            
            return sResult;

        }
    }


    
    internal class DiscoveryOutput
    {
        private PSVData d;
        private bool bScheduled;
        /// <summary>
        /// The constructor always overwrites this initializer with the caller's start time.
        /// </summary>
        private DateTime dtStartDiscovery = DateTime.Now;
        public PSVCore.Web.OutputBuilder objScheduleOutput = null;  
        public SNMPDiscovery.SNMPDiscoveryDelegate w;
        public SNMPDiscovery.SNMPDiscoveryFlushDelegate f;

     

        public DiscoveryOutput(PSVData d, bool bScheduled, DateTime dtStartDiscovery, SNMPDiscovery.SNMPDiscoveryDelegate w, SNMPDiscovery.SNMPDiscoveryFlushDelegate f)
        {
            this.d = d;
            this.bScheduled = bScheduled;
            this.dtStartDiscovery = dtStartDiscovery;

            // Both delegates must be supplied; if only one is given, both are ignored and output
            // goes to a new OutputBuilder.
            if (w != null && f != null)
            {
                this.w += w;
                this.f += f;
            }
            else
            {
                objScheduleOutput = new OutputBuilder();
                this.w += objScheduleOutput.w;
                this.f += objScheduleOutput.f;
            }

            
                
        }


        public bool IsClientConnected()
        {
            return Hx.IsClientConnected;
        }


        public void ShowCounters(int iCountRequests, int iCountResponses, int iCountDone)
        {
            TimeSpan ts;
            DateTime dtNow = DateTime.Now;
            ts = dtNow.Subtract(dtStartDiscovery);


            // Each progress call is flushed at once. For example, counts 10, 5 and 2 after 65
            // seconds produce Chart(10,5,2,'00:01:05'). Only the hours component is shown, so
            // whole days are not counted.
            w("\r\n<script>Chart(" + iCountRequests + "," + iCountResponses + "," + iCountDone + ",'" + string.Format("{0:D2}", ts.Hours) + ":" + string.Format("{0:D2}", ts.Minutes) + ":" + string.Format("{0:D2}", ts.Seconds) + "')</script>");
            f();
        }

        public void ShowSubnetsDone(int iSubentID, int iCountSubnets, int iTotalSubnets)
        {
            string sSubnetName = "";
            // A null data object, a null subnet dictionary, an unknown ID or a blank name all
            // leave the name empty.
            PSVSubnet sbn = d != null && d.dSubnets != null && d.dSubnets.ContainsKey(iSubentID) ? d.dSubnets[iSubentID] : null;
            if (sbn != null)
                sSubnetName = (sbn.sName != null && sbn.sName.Trim() != "") ? sbn.sName : sSubnetName;


            // For example, 3 of 10 subnets gives "3 <done text> 10 <in text>: <name>", wrapped in
            // a Subnets call.
            w("\r\n<script>Subnets('" + iCountSubnets + " " + PsvConfig.StringName(DDK.SET_Subnets_done) + " " + iTotalSubnets + " " + PsvConfig.StringName(DDK.SET_in) + ": " + JsHtmlText(sSubnetName) + "');</script>");
            f();
        }

        // Encodes text for display through innerHTML and then for a single-quoted script string.
        private static string JsHtmlText(string s)
        {
            string h = System.Net.WebUtility.HtmlEncode(s ?? "");
            StringBuilder sb = new StringBuilder();
            foreach (char c in h)
            {
                if (char.IsLetterOrDigit(c) || c == ' ')
                    sb.Append(c);
                else
                    sb.Append("\\u" + ((int)c).ToString("x4"));
            }
            return sb.ToString();
        }



        /// <summary>
        /// The element IDs written here (i1 to i4, d1 to d3, subnets and t1) must match the names
        /// that Chart, Subnets and the row script look up.
        /// </summary>
        public static string ShowDhtml(int iCountTotal)
        {
            System.Text.StringBuilder objSB = new System.Text.StringBuilder();
            objSB.Append("<p><table>");
            objSB.Append("<tr><td>" + PsvConfig.s("Total_Addresses") + ":</td><td>" + iCountTotal + "</td></tr>");
            objSB.Append("<tr><td>" + PsvConfig.s("Requested_") + ":</td><td><div id='i1'>0</div></td><td><div id='d1'></div></td></tr>");
            objSB.Append("<tr><td>" + PsvConfig.s("Responded_") + ":</td><td><div id='i2'>0</div></td><td><div id='d2'></div></td></tr>");
            objSB.Append("<tr><td>" + PsvConfig.s("Discovered_") + ":</td><td><div id='i3'>0</div></td><td><div id='d3'></div></td></tr>");
            objSB.Append("<tr><td>" + PsvConfig.s("Elapsed_Time") + ":</td><td colspan='2'><div id='i4'>0</div></td></tr>");
            objSB.Append("<tr><td>" + PsvConfig.s("Subnets_Done") + ":</td><td colspan='2'><div id='subnets'>0</div></td></tr>");

            objSB.Append("</table><p>");
            objSB.Append("<table border='0' bgcolor='silver' cellspacing='1' cellpadding='2'><tbody id='t1'></tbody></table><p>");
            objSB.Append("\r\n<script>");

            objSB.Append("var i1,i2,i3,i4,d1,d2,d3;");
            objSB.Append("function SetColors(){");
            objSB.Append("\ti1=document.getElementById('i1');");
            objSB.Append("\ti2=document.getElementById('i2');");
            objSB.Append("\ti3=document.getElementById('i3');");
            objSB.Append("\ti4=document.getElementById('i4');");

            objSB.Append("\td1=document.getElementById('d1');");
            objSB.Append("\td2=document.getElementById('d2');");
            objSB.Append("\td3=document.getElementById('d3');");

            objSB.Append("\td1.style.height='20px';");
            objSB.Append("\td2.style.height='20px';");
            objSB.Append("\td3.style.height='20px';");

            objSB.Append("\td1.style.backgroundColor='PapayaWhip';");
            objSB.Append("\td2.style.backgroundColor='LightSkyBlue';");
            objSB.Append("\td3.style.backgroundColor='MediumSpringGreen';");

            objSB.Append("};");
            // SetColors runs when the script is parsed; the script is appended after the table
            // markup, so the elements already exist at that point.
            objSB.Append("SetColors();");
            objSB.Append("function Chart(v1,v2,v3,v4) {");
            // Only the request bar wraps, so 1234 requests draw 234 px. The response and discovery
            // bars grow one pixel per count.
            objSB.Append("\t d1.style.width=(v1 % 500) +'px';");
            objSB.Append("\t i1.innerHTML=v1;");

            objSB.Append("\t d2.style.width=v2+'px';");
            objSB.Append("\t i2.innerHTML=v2;");

            objSB.Append("\t d3.style.width=v3+'px';");
            objSB.Append("\t i3.innerHTML=v3;");

            objSB.Append("\t i4.innerHTML=v4;");

            objSB.Append("};");

            objSB.Append("function Subnets(txt) {");
            objSB.Append("\t var sn=document.getElementById('subnets');");
            objSB.Append("\t sn.innerHTML=txt;");
            objSB.Append("};");

            objSB.Append(DHTMLUtil.InsertScriptForAddingTR("t1"));
            // Adds a grey header row with ten column labels, which the discovered devices then
            // fill through further addtr calls.
            objSB.Append("addtr('#e0e0e0',['" + PsvConfig.SN(DDK.SET_IP_Address) + "','" + PsvConfig.SN(DDK.SET_Model) + "','" + PsvConfig.SN(DDK.SET_Contact) + "','" + PsvConfig.s("Manufacturer_") + "','" + PsvConfig.SN(DDK.SET_Location) + "','" + PsvConfig.SN(DDK.SET_Description) + "','" + PsvConfig.SN(DDK.SET_System_Uptime) + "','" + PsvConfig.SN(DDK.SET_Date_First_Found) + "','" + PsvConfig.SN(DDK.SET_MAC_Address) + "','" + PsvConfig.SN(DDK.SET_Serial_Number) + "']);");

            objSB.Append("</script>");
            return objSB.ToString();

        }
    }
}
