/*
 * Page code-behind deriving from PageBase whose Page_Load is empty, adding no load-time behavior.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using PSVCore;
using OBTAVEL.Web;

namespace OBTAVEL.Web
{
    public partial class P9100PJL : PageBase {
        
        protected void Page_Load(object sender, EventArgs e) {
        }
    }
}
