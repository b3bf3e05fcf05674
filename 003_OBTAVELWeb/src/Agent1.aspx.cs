/*
 * Forwards the request to Printer.aspx in desktop mode, passing along the value q returns for
 * SiteGUID as-is.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using PSVCore;

namespace OBTAVEL.Web
{
	public class Agent1 : PageBase4
	{
		protected void Page_Load(object sender, EventArgs e)
		{
			string SiteGUID = q("SiteGUID");
			Response.Redirect("Printer.aspx?mode=desktop&SiteGUID=" + SiteGUID);
		}
	}
}
