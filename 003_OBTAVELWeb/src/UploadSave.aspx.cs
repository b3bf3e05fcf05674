/*
 * Confirmation page shown after an upload, printing the count from the query string with a
 * localized label. Unless page=maps, a Back button returns to PrinterGroupEdit.aspx. Without a
 * P_ID it forwards the current query string plus mode=addgroup; with a P_ID it passes only that
 * ID. With page=maps it shows a link to add a group instead.
 */
using System;
using System.Web;

using PSVCore;

namespace OBTAVEL.Web
{
	/// <summary>
	/// Summary description for UploadSave.
	/// </summary>
	public class UploadSave : PageBase
	{
	
		#region Web Form Designer generated code
		override protected void OnInit(EventArgs e)
		{
			base.OnInit(e);
			InitializeComponent();
		}
		
		/// <summary>
		///		Required method for Designer support - do not modify
		///		the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{    

		}
		#endregion

		protected void Page_Load(object sender, System.EventArgs e)
		{
			string P_ID = this.RequestStr("P_ID");
			string count = this.RequestStr("count");

			this.w("<HTML>" + Environment.NewLine);
			this.PrintTextHead();
			this.w("<body bgcolor='white'>" + Environment.NewLine);

			this.CreatePageHeader("map-new.gif", this.StringName(101) + " > " + this.StringName(807), "help", "uploadMap", true);

			// count comes straight from the query string and is HTML-encoded before it is written.
			this.w("<br>" + HttpUtility.HtmlEncode(count) + " " + this.StringName(DDK.C4165) + "<p>");

			if (this.Request.QueryString["page"] != "maps") {

				this.w("<form name='frmBack'><input type='button' onClick=\"JavaScript: document.location.href='PrinterGroupEdit.aspx?");
				// With no P_ID, the whole current query string, including count and page, is
				// forwarded along with mode=addgroup.
				if (P_ID.Length == 0) {
					this.w(this.Request.QueryString.ToString() + "&mode=addgroup'\" value='" + this.StringName(DDK.C710) + "' name='btnBack'> "
						+ this.StringName(DDK.C1383) + " <b>" + this.StringName(DDK.C833) + " > " + this.StringName(DDK.C824) + "</b>.</form>");
				} else {
					// P_ID is URL-encoded for the query and then JavaScript-string-encoded,
					// because it sits inside a quoted script in the onClick attribute.
					this.w("P_ID=" + HttpUtility.JavaScriptStringEncode(HttpUtility.UrlEncode(P_ID)) +  "'\" value='Back' name='btnBack'> to <b>" + this.StringName(DDK.C833) + " > " + this.StringName(DDK.C713) + "</b>.</form>");
				}
			} else {
				this.w("<a href='PrinterGroupEdit.aspx?mode=addgroup' class=help>");
				this.w(this.StringName(DDK.C1543) + "</a>");
			}
				
			this.w("</body></html>");
		}
	}
}
