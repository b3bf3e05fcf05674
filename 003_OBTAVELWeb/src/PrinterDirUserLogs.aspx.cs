/*
 * Page that shows the descriptions of one printer and one directory user in labels, loaded from
 * the P_ID and DirUserId request values.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using PSVCore;
using PSVCore.Web;
using OBTAVEL.Common;
using OBTAVEL.Common.Accounting;

namespace OBTAVEL.Web
{
    public class PrinterDirUserLogs : PageBase4
    {
        protected HtmlForm form1;
        protected ObjectDataSource UserLogsDataSource;
        protected Label DirUserLabel;
        protected Label DirUserDisplayLabel;
        protected Label PrinterLabel;
        protected Label PrinterDisplayLabel;
        protected GridView UserLogsGrid;

        protected void Page_Load(object sender, EventArgs e)
        {
            ShowPageHeader(4313);
            // A missing or non-numeric id makes Int32.Parse throw, and a failed load can throw
            // too. The catch then writes a message and ends the response, after the header already
            // written above.
            try
            {
                PrinterDisplayLabel.Text = PrinterDevice.Load(Int32.Parse(Request["P_ID"])).Description;
                DirUserDisplayLabel.Text = DirUser.Load(Int32.Parse(Request["DirUserId"])).Description;
            }
            catch
            {
                w("Unable to load user logs.");
                Response.End();
            }
        }
    }
}
