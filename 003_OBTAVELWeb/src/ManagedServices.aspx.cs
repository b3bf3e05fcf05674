using System;
using System.ComponentModel;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

namespace OBTAVEL.Web
{
	/// <summary>
	/// Summary description for Managed_Services.
	/// </summary>
	public class ManagedServices : PageBase4
	{
		protected System.Web.UI.HtmlControls.HtmlForm Form1;
	
		protected void Page_Load(object sender, System.EventArgs e)
		{
			ShowPageHeader(2898);

			string szURL = "http://www.examplesoft.example/mkt/html/nf/ManagedServices.html";
			w("<ul><table><tr><td align=center><b>Save up to 30% on your printing costs</b>");
			w("<p><a href='"+szURL+"' target='_blank'>");
			w("<p><img border='0' src='img/ManagedServices.jpg' >");
			w("<p>Examplesoft Managed Services</a></td></tr></table></ul>");
		}

		#region Web Form Designer generated code
		override protected void OnInit(EventArgs e)
		{
			//
			// CODEGEN: This call is required by the ASP.NET Web Form Designer.
			//
			InitializeComponent();
			base.OnInit(e);
		}
		
		/// <summary>
		///		Required method for Designer support - do not modify
		///		the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{    

		}
		#endregion
	}
}
