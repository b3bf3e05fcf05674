using System;
using System.ComponentModel;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

using System.Data.SqlClient;

using OBTAVEL.Common;

namespace OBTAVEL.Web
{
	/// <summary>
	/// Summary description for Header_Test.
	/// </summary>
	public class Header_Test : PageBase
	{
        protected HtmlForm Form1;
        protected TextBox TextBox1;
        protected Button Button1;
        protected Label Label1;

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
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {

        }
        #endregion


        protected void Page_Load(object sender, System.EventArgs e)
        {
            CreatePageHeader("netprinter.gif", "TEST...", "help", "Int", true, "", "", "", "");
			
            OBTAVEL.Common.PSVDB db=NewPSVDB(); 
        }

        protected void Button1_Click(object sender, System.EventArgs e)
        {
            Label1.Text = "Hello, " + HttpUtility.HtmlEncode(TextBox1.Text);
        }
	}
}
