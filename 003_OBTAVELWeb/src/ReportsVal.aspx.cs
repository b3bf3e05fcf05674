/*
 * The load handler is empty, so this class writes no output of its own when the page loads.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using OBTAVEL.Common;
using PSVCore;

namespace OBTAVEL.Web
{
    public partial class ReportsVal : PageBase4
    {
        protected void Page_Load(object sender, EventArgs e)
        {
        }
    }
}
