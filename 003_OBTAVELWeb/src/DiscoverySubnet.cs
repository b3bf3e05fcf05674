/*
 * Page whose load handler calls the inherited ShowPageHeader with a fixed number, then passes the
 * literal "Test" to w.
 */
namespace OBTAVEL.Web {
    using System;
    using System.Web;
    using System.Web.SessionState;
    using System.Web.UI;
    using System.Web.UI.HtmlControls;
    using System.Web.UI.WebControls;

    public class DiscoverySubnet : PageBase4 {

        protected void Page_Load(object sender, System.EventArgs e) {
            this.ShowPageHeader(2955);
            w("Test");
        }
    }
}
