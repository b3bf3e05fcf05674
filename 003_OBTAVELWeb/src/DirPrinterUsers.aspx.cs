/*
 * Shows the users page for one printer device: Page_Load writes the page header, then loads the
 * device named by the P_ID request value and puts its description in a label. If P_ID is missing,
 * is not an integer, or the load fails, the page writes a message and ends the response.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using OBTAVEL.Common;
using PSVCore;

namespace OBTAVEL.Web
{
    public partial class DirPrinterUsers : PageBase4
    {
        protected System.Web.UI.HtmlControls.HtmlForm form1;
        protected ObjectDataSource PrinterDirUserDataSource;
        protected ObjectDataSource DirUserDataSource;
        protected Label DirPrinterLabel;
        protected Label DirPrinterDisplayLabel;
        protected Label StatusFilterLabel;
        protected DropDownList StatusFilterList;
        protected GridView PrinterDirUserGrid;

        protected void Page_Load(object sender, EventArgs e)
        {
            ShowPageHeader(DDK.DirDevicesUsers);
            try
            {
                DirPrinterDisplayLabel.Text = PrinterDevice.Load(int.Parse(Request["P_ID"])).Description;
            }catch
            {
                w("Unable to load users for the current device.");
                Response.End();
            }
            
        }
        
        /// <summary>
        /// Formats a status string for display by splitting it with SplitOnUpper and joining the
        /// pieces with single spaces.
        /// </summary>
        protected string GetStatusDescription(string status)
        {
            return status.SplitOnUpper().Join(" ");
        }
    }
}
