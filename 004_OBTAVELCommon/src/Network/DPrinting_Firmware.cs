/*
 * Waits a given number of seconds, then reads identifying values over SNMP from a set of printers
 * and writes them as an HTML table. VerifyFirmware turns the comma-separated ID list into printers
 * and collects four OIDs for each one. It saves the model code and firmware values under keys 731
 * and 732. It adds a row only when the MAC value read back equals the printer's stored MAC
 * address, and otherwise writes a mismatch notice. Output goes through the inherited w, wth, wtd
 * and flush methods.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using PSVCore;
using System.Collections.Generic;
using System.Threading;
using OBTAVEL.Common.Web;
using static OBTAVEL.Common.ASNMP;

namespace OBTAVEL.Common.Network
{
    public class DPrinting_Firmware : PsvCoreBase
    {
        public DPrinting_Firmware()
        {
        }
        public void VerifyFirmware(PSVData d, string sP_IDs, int waitSeconds)
        {
            // Shows progress during the wait: a dot for each second and the count at every tenth.
            // For example, 25 seconds prints nine dots, 10, nine dots, 20, then five dots.
            for (int i = 1; i <= waitSeconds; i++)
            {
                Thread.Sleep(1000);
                this.w(i % 10 == 0 ? i.ToString() : ". ");
                flush();
            }

            this.w("<p>");


			// An empty or null ID list falls back to the single ID 0; empty entries between commas
			// are dropped.
			string[] sPIDs = !string.IsNullOrEmpty(sP_IDs) 
                ? sP_IDs.Split(new char[]{','}, StringSplitOptions.RemoveEmptyEntries)
                : new string[]{"0"};

			List<string> lOids = new List<string>{
			    "1.3.6.1.2.1.2.2.1.6.1",
				"1.3.6.1.4.1.2001.1.1.1.1.2.20.0",
				"1.3.6.1.4.1.2001.1.1.1.1.1.3160.0",
                "1.3.6.1.4.1.2001.1.1.1.1.1.3170.0",
            };
            
            List<PSVPrinter> lP = new List<PSVPrinter>();
            	
			foreach(string sP_ID in sPIDs)
			{
			    int record;
			    // Non-numeric IDs are skipped without notice.
			    if (int.TryParse(sP_ID, out record))
			    {
				PSVPrinter p = d.GetPrinter(record);
				lP.Add(p);
                            }
			}

			this.w("<table bgcolor='silver' border=0 cellspacing=1 cellpadding=2>");
			this.w("<tr bgcolor=#f0f0f0 align=center>");

			// Seven header cells; each matched row below also writes seven cells.
			this.wth(PsvConfig.StringName(715,11));	     
			this.wth(PsvConfig.StringName(194,11));	     
			this.wth(PsvConfig.StringName(122,11));	     
			this.wth(PsvConfig.StringName(123,11));	     
			this.wth(PsvConfig.StringName(430,11));	     
            this.wth(PsvConfig.StringName(429,11));
            this.wth(PsvConfig.StringName(125, 11));	     
			this.w("</tr>");

            using (PsvDatabase db = PSVCore.EditionOption.NewPsvDatabase())
            {
                // Copying into a list enumerates the whole collection result before any row is
                // written.
                List<PrinterResponse> pr = new List<PrinterResponse>(CollectSnmpData(lP, lOids, 10, true));
                foreach (PrinterResponse p1 in pr)
                {
                    string sMacAddress = string.Empty;
                    string sSerialNum = string.Empty;
                    string sModelCode = string.Empty;
                    string sFirmwareCurrent = string.Empty;
                    foreach (KeyValuePair<string, string> kvp in p1.dOid2Value)
                    {
                        // Empty values are skipped, so each variable keeps its empty default when
                        // its OID returned nothing.
                        if (string.IsNullOrEmpty(kvp.Value)) continue;

                        // Interface index 1 or 2 of the standard interface physical-address OID is
                        // accepted as the MAC address, although only index 1 is requested.
                        if (kvp.Key == "1.3.6.1.2.1.2.2.1.6.1" || kvp.Key == "1.3.6.1.2.1.2.2.1.6.2")
                        {
                            sMacAddress = kvp.Value;
                        }

					    else if (kvp.Key == "1.3.6.1.4.1.2001.1.1.1.1.2.20.0")
					    {
						    sSerialNum = kvp.Value;
						    if(sSerialNum==string.Empty) sSerialNum = "online";
					    }

					    else if (kvp.Key == "1.3.6.1.4.1.2001.1.1.1.1.1.3160.0")
					    {
						    sModelCode = kvp.Value;
						    // Saved at once with the current time, before the MAC check, so values
						    // are stored even for a printer that ends in the mismatch branch.
						    p1.p.SaveVarVal(db, 731, sModelCode, DateTime.Now);
					    }
					    else if (kvp.Key == "1.3.6.1.4.1.2001.1.1.1.1.1.3170.0")
					    {
						    sFirmwareCurrent = kvp.Value;
						    p1.p.SaveVarVal(db, 732, sFirmwareCurrent, DateTime.Now);
					    }
                    }
                    // If the MAC OID returned nothing, the empty string is compared with the
                    // stored address, and the printer goes to the mismatch branch unless the
                    // stored address is also empty.
                    if (sMacAddress == p1.p.MACaddress)
                    {
                        this.w("<tr bgcolor=white align=center>");
                        // All printer fields are HTML-encoded, and the ID is URL-encoded, before
                        // being written into markup.
                        this.wtd("<a target='_blank' href='http://" + HttpUtility.HtmlEncode(p1.p.Address) + "'>" + HttpUtility.HtmlEncode(p1.p.Address) + "</a>");
                        this.wtd("<a target='_blank' href='Printer1.aspx?P_ID=" + HttpUtility.UrlEncode(Convert.ToString(p1.p.P_ID)) + "'>" + HttpUtility.HtmlEncode(p1.p.Model) + "</a>");
                        this.wtd(HttpUtility.HtmlEncode(p1.p.Name));
                        this.wtd(HttpUtility.HtmlEncode(p1.p.Location));
                        this.wtd(HttpUtility.HtmlEncode(sFirmwareCurrent));
                        this.wtd(HttpUtility.HtmlEncode(sModelCode));
                        this.wtd(HttpUtility.HtmlEncode(sSerialNum));
                        this.w("</tr>");
					    flush();
                    }
                    else
                    {
                        w("Device with different Mac address found at address " + HttpUtility.HtmlEncode(p1.p.Address) + "<br />");
                        w("Old MacAddress: " + HttpUtility.HtmlEncode(p1.p.MACaddress) + " New MacAddress:" + HttpUtility.HtmlEncode(sMacAddress)  +"<br />");
                
                    }
                }
            }
                

			this.w("</table>");
        }
    }
}
