/*
 * Page that fetches job logs from a device at an address the user enters and shows them as an HTML
 * table. The form posts back to the same page, and only a posted cmdGetLogs makes ShowLogs call
 * GetLogs. GetLogs asks WebServiceClient for the raw XML and reports its size and elapsed time.
 * XmlData parses that XML into records keyed by integer, and XmlData.logItemNames sets both the
 * column order and the header names.
 */
using System;
using System.Collections.Generic;
using OBTAVEL.Common.Data;
using PSVCore;
using OutputManagement2;

using OBTAVEL.Common;
using PSVCore.Web;


namespace OBTAVEL.Web
{
    public class OutputMan : PageBase4
    {
        const string aspx = "OutputMan.aspx";

        protected void Page_Load(object sender, EventArgs e)
        {
            TryCatch(delegate
            {
                ShowHeaderNomenu("MFP Output Management", "icons/export.gif", null, "VELROTRO CX4545 MFP, CX3535 MFP Job Logs and related info");

                wForm();

                if (bq("cmdGetLogs"))
                {
                    ShowLogs(q("address"));
                }
            });
        }

        bool TtecFilter(PSVPrinter p)
        {
            return p.Model == "CX4545 MFP" || p.Model == "CX3535 MFP";
        }

        void wForm()
        {
            w("<p><form action=" + aspx + " method=post>");

            wInput("Address", "address", "172.31.19.57");
            wSubmit("cmdGetLogs", "Get Logs");

            w("</form>");
        }

        void ShowLogs(string address)
        {
            string xmlString = GetLogs(address);
            SortedDictionary<int, Dictionary<string, string>> idaLogs = XmlData.ParseLogsXmlString(xmlString);
            wTable();
            wtr(true);

            foreach (string fieldName in XmlData.logItemNames)
            {
                // Header text drops the "BasicInfo/" and "/Item" parts and all underscores, e.g.
                // "BasicInfo/Job_ID/Item" becomes "JobID".
                wth(fieldName.Replace("BasicInfo/","").Replace("/Item","").Replace("_",""));
            }
            wtr_();

            // Rows follow the ascending integer key order of the sorted dictionary. A field
            // missing from a record is passed to wtd as null.
            foreach (Dictionary<string, String> lrec in idaLogs.Values)
            {
                wtr(true);
                foreach (string fieldName in XmlData.logItemNames)
                {
                    wtd(lrec.ContainsKey(fieldName) ? lrec[fieldName] : null);
                }
                wtr_();
            }
            wtable_();
        }

        string GetLogs(string address)
        {
            wf("<p>Getting Job Logs from: " + System.Web.HttpUtility.HtmlEncode(address) + " ... ");
          
            DateTime t0 = DateTime.Now;
            WebServiceClient cli = new WebServiceClient();
            string result = cli.GetLogs(address);
            wf("Done. Size: " + result.Length + " Time: " + DateTimeUtil.ElapesedTime(t0) + "<p>");
            return result;
        }


    }
}
