/*
 * Lets a browser user pick a supported multifunction device on their own subnet, read its fax or
 * email address book over PJL into editable text areas, and write edited values back. Page_Load
 * loads the chosen form's XML description, applies a pending Set, then calls ShowForm to render
 * the page. ShowForm and SetDevice both walk the same Field elements: each field's "key" names the
 * textarea that ShowForm writes and that SetDevice reads back from the request. The subnet and
 * model filter in IsPrinterSupported limits both the printer list and the Set action.
 */
using System;
using System.ComponentModel;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Text;
using System.Xml;
using System.Collections.Generic;
using System.Net.Sockets;
using nsoftware.IPWorks;
using PSVCore;
using PSVCore.Network;
using OBTAVEL.Common;
using wDelegate = PSVCore.PsvCoreBase.wDelegate;

namespace OBTAVEL.Web
{
    public class ConfigMFP : PageBase4
    {
        protected void Page_Load(object sender, System.EventArgs e)
        {
            TryCatch(delegate
            {
                // Put user code to initialize the page here
                bDebug = bq("debug");

                ShowHeaderNomenu(4823);

                string configForm = q("configForm");

                XmlDocument xdModelX = GetModelX(configForm);

                int? P_ID0 = qiN("P_ID");

                PSVPrinter p = P_ID0 == null ? null : d.GetPrinter((int)P_ID0);

                string[] aIp = Request.UserHostAddress.Split('.');

                // Set runs only when the posted printer passes the same subnet and model check
                // used to build the list, so a P_ID for another subnet is ignored here.
                if (bq("cmdSet") && xdModelX != null && p != null
                    && IsPrinterSupported(p, aIp[0] + "." + aIp[1] + "." + aIp[2] + "."))
                {
                    // Writing before ShowForm means the values read back and shown afterwards
                    // include this write.
                    SetDevice(xdModelX, p);
                }

                ShowForm(configForm, xdModelX, p);
            });
        }

        private void ShowForm(string configForm, XmlDocument xdModelX, PSVPrinter p)
        {
            string strIP = Request.UserHostAddress;

            if (bDebug) w("<p>Address of web browser: " + strIP);            

            w("<p><form action=ConfigMFP.aspx method=post>");

            if (bDebug) wInputCheckbox("debug", "Debug", true);

            string strSelectLocalPrinter = HtmlSelectLocalPrinter(p, strIP);

            // Null means no printer passed the subnet and model filter, so the rest of the form is
            // not rendered.
            if (strSelectLocalPrinter == null)
            {
                w("No compatible device managed by the system is found in this subnet. Please contact the admin.");
                return;
            }


            w("<table cellspacing=5>");

            wtrTop();
            wtd("Print Device:");
            wtd(strSelectLocalPrinter);
            wtr_();

            wtrTop();
            wtd("Config Form:");
            wtd(HtmlSelectConfigForm(configForm) + " " + HtmlImputSubmit("cmdGet", "Get Current Configuration"));
            wtr_();

            wtable_();




            if (xdModelX != null && p != null)
            {
                wf("<p>Getting data from print device...");

                // In debug mode the page's writer is passed so the PJL exchange is echoed;
                // otherwise no trace is written.
                Dictionary<string, string> dictData
                                    = ConfigureDevices.GetAndParsePjlData(p, xdModelX.DocumentElement, bDebug ? new wDelegate(w) : null);

                if (dictData == null || dictData.Count == 0)
                {
                    w("<p>Device is not responding.");
                }
                else
                {

                    if (bDebug)
                        foreach (KeyValuePair<string, string> k in dictData)
                            w("<li>" + HttpUtility.HtmlEncode(k.Key) + ": " + HttpUtility.HtmlEncode(k.Value));

                    w("<table cellspacing=5>");

                    foreach (XmlElement xeField in xdModelX.SelectNodes("//Field"))
                    {
                        string fieldName = xeField.GetAttribute("Name");
                        string key = xeField.GetAttribute("key");
                        // A field the device did not return falls back to the field's "columns"
                        // attribute as its shown value.
                        string value = dictData.ContainsKey(fieldName) ? dictData[fieldName] : xeField.GetAttribute("columns");

                        wtrTop();

                        wtd(xeField.GetAttribute("Title") + ":<br><i>" + xeField.GetAttribute("Description") + "</i>", 200);
                        // The textarea is named by the field's key, which is the parameter
                        // SetDevice reads on the next post.
                        wtd("<textarea rows=6 cols=70 name="+key+">" + HttpUtility.HtmlEncode(value) + "</textarea>");

                        wtr_();
                    }
                }

                wtrTop();
                wtd("");
                wtd(HtmlImputSubmit("cmdSet", "Set Device"));
                wtr_();

                wtable_();
            }
 
            w("</form>");
        }








        private XmlDocument GetModelX(string configForm)
        {
            if (string.IsNullOrEmpty(configForm))
                return null;

            string modelxFileName
                = configForm == "fax" ? "Fax_Phone_Book.xml"
                : configForm == "email" ? "Email_Address_Book.xml"
                : null;

            // Any configForm other than "fax" or "email" gives null, which turns off both reading
            // and setting the device.
            return modelxFileName == null ? null : ModelxFiles.GetXml(@"\MB4x0\" + modelxFileName);
        }

        private void SetDevice(XmlDocument xdModelX, PSVPrinter p)
        {
            foreach (XmlElement xeField in xdModelX.SelectNodes("//Field"))
            {
                string fieldName = xeField.GetAttribute("Name");
                string fieldTitle = xeField.GetAttribute("Title");
                string key = xeField.GetAttribute("key");
                string pjlSet = xeField.GetAttribute("pjlset");
                string value = q(key);

                // Empty values are skipped, so clearing a textarea sends nothing for that field.
                if (!string.IsNullOrEmpty(value))
                {
                    wf("<li>Set " + fieldTitle);

                    // SIZE counts the value plus its trailing CRLF: a 10-character value gives
                    // SIZE=12.
                    string pjlData = "@PJL " + pjlSet + " " + fieldName + " SIZE="
                                        + (value.Length + 2) + "\r\n"
                                        + value + "\r\n";

                    if (bDebug)
                        wf("<p><pre>" + HttpUtility.HtmlEncode(pjlData) + "</pre>");

                    // Each non-empty field is sent as its own PJL write to the printer's address.
                    TCP9100.PJLWrite(p.Address, pjlData);
                }
            }
        }



        private string HtmlSelectLocalPrinter(PSVPrinter selectedP, string clientIpAddress)
        {
            string[] aIp = clientIpAddress.Split('.');
            string addrStart = aIp[0] + "." + aIp[1] + "." + aIp[2] + ".";

            // The list is filtered with the same IsPrinterSupported test as Page_Load and comes
            // out in the sorted dictionary's key order.
            SortedDictionary<string, PSVPrinter> dictPrinter
                = ModelxFiles.SelectSortPrinters(
                            d.GetPrinter(0),
                            delegate(PSVPrinter p) { return IsPrinterSupported(p, addrStart); }
                            );

            StringBuilder sb = new StringBuilder("<select name=P_ID>");

            // A blank first option appears only when no printer has been chosen yet.
            if (selectedP == null)
                sb.Append("<option></option>");

            int cnt = 0;

            foreach (PSVPrinter p in dictPrinter.Values)
            {
                sb.Append("<option value='" + p.P_ID + "'"
                            + (p == selectedP ? " selected" : "")
                            + ">" + HttpUtility.HtmlEncode(p.Address + ", " + p.Model + ", " + p.Location + ", " + p.Name) + "</option>");

                cnt++;
            }

            sb.Append("</select>");

            // The markup is built even when nothing matched, but null is returned in that case.
            return cnt <= 0 ? null : sb.ToString();
        }

        private bool IsPrinterSupported(PSVPrinter p, string addrStart)
        {
            // The prefix keeps its trailing dot, so "10.1.2." does not match 10.1.20.5.
            if (!p.IPaddress.StartsWith(addrStart)) return false;

            // Model names must match exactly, including case.
            return p.Model == "MB460" || p.Model == "MB470" || p.Model == "MB480" || p.Model == "MC360" || p.Model == "MPS480mb";
        }

        private string HtmlSelectConfigForm(string configForm)
        {
            string html = "<select name=configForm>"
                            + HtmlOption("fax", "Fax Phone Book", configForm)
                            + HtmlOption("email", "Scan to Email Address Book", configForm)
                            + "</select>";

            return html;

        }
        private string HtmlOption(string value, string title, string selectedValue)
        {
            // The option is marked selected only when its value equals the current configForm
            // exactly.
            return "<option value='" + value + "'" + (value == selectedValue ? " selected" : "") + ">" + title + "</option>";
        }






        
    }
}
