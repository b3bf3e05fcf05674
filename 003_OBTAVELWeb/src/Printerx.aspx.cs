/*
 * Shows a form for a device address and, when the cmdShow value is set and an address was entered,
 * a line naming that device. Page_Load runs these steps inside TryCatch.
 */
using System;
using System.Web;
using System.Web.UI.WebControls;
using PSVCore;
using OBTAVEL.Web;
using OBTAVEL.Common;

namespace OBTAVEL.Web
{
    public partial class PrinterX : PageBase4
    {
        private string address;

        protected void Page_Load(object sender, EventArgs e)
        {
            TryCatch(delegate
            {
                ShowPageHeader(4818);
                ShowForm();
                if (bq("cmdShow") && !string.IsNullOrEmpty(address))
                {
                    ShowDevice();
                }
            });
        }

        void ShowForm()
        {
            w("<form action=printerx.aspx>");
            // ShowForm must run before the check in Page_Load, because it is what fills address.
            address = wInput("Address", "address");
            wSubmit("cmdShow", "Show");
            w("</form>");
        }

        void ShowDevice()
        {
            w("<p>Print device at address: " + HttpUtility.HtmlEncode(address));
            using (AsyncSNMP async = new AsyncSNMP())
            {
            }
        }
    }
}
