using System;
using System.ComponentModel;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

using OBTAVEL.Common;
using PSVCore;

namespace OBTAVEL.Web
{
	public class Errors : PageBase4
	{


		#region Web Form Designer generated code
		override protected void OnInit(EventArgs e)
		{
			base.OnInit(e);
//CODEGEN: This call is required by the ASP.NET Web Form Designer.
			InitializeComponent();
		}
		
		/// <summary>
		///		Required method for Designer support - do not modify
		///		the contents of this method with the code editor.
		/// </summary>
		[System.Diagnostics.DebuggerStepThrough()]
		private void InitializeComponent()
		{    

		}
		#endregion

		protected void Page_Load(object sender, System.EventArgs e)
		{
			//Page_Load Init
			
			System.Exception ex = Server.GetLastError();
			if (ex != null)
			{
				try
				{
					Response.Clear();
				}
				catch
				{
				}
				while (ex.InnerException != null)
				{
					ex = ex.InnerException;
				}

				string src = Engine.GetErrorSourceFromException(ex);

				Engine.LogError(ex);
				
				string sAppname = null;
				try
				{
					sAppname = Application["BrandAppName"].ToString();
				}
				catch
				{
					sAppname = "PrintSuperVision";
				}
				w("<HTML><BODY>");
				w(@"<BR><FONT COLOR=""RED"">An error occurred in " + sAppname + ".</FONT><BR><BR>Error Details: " + HttpUtility.HtmlEncode(ex.Message) + "<BR><BR>Source: " + src);
				Engine.ProgBarHide();
				w("</BODY></HTML>");
			}
			Server.ClearError();
		}


	}
}
