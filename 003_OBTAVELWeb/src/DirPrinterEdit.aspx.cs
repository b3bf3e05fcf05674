/*
 * Code-behind for the printer edit page; its load handler is empty, so no server logic runs here.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using OBTAVEL.Common;

namespace OBTAVEL.Web
{
    public partial class DirPrinterEdit : System.Web.UI.Page
    {
        protected System.Web.UI.HtmlControls.HtmlForm form1;

        protected void Page_Load(object sender, EventArgs e)
        {
        }
    }
}
