/*
 * Logs the user out. With no U_ID in the session it redirects to the login form. Otherwise it
 * clears the user's session keys and profile, then sends PPC clients to intro.aspx and reloads the
 * top frame at Default.aspx for everyone else.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using nsoftware.IPWorks;
using OBTAVEL.Common;
using PSVCore;
using OBTAVEL.Web;
using OBTAVEL.DataDict;
using OutputManagement2;

namespace OBTAVEL.Web {
	public class LogoutSave : PageBase    {
		protected void Page_Load(object sender, System.EventArgs e)
		{
            string sUser = Convert.ToString(Session["U_ID"]);
            // Convert.ToString of a missing session value yields "", so an absent U_ID counts as
            // not logged in.
            if (sUser == "")
            {
                Response.Redirect("LoginForm.aspx");
                return;
            }

            Session["U_ID"] = null;
            Session["Language"] = null;
            Session["UserIsAdmin"] = null;
            Session["Header"] = "";
            PsvConfig.ClearProfile();
            if (isPPC)
            {
                Response.Redirect("intro.aspx");
                // just redirect
            }
            else
            { 
                // Page Redirect...
                w("<html><body onLoad=\"JavaScript: top.document.location.href='Default.aspx';\"></body></html>");
            }
 		}

    }
}
