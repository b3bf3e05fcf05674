using System;
using System.ComponentModel;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using Infragistics.WebUI.UltraWebChart;

namespace OBTAVEL.Web
{
	/// <summary>
	/// Summary description for ImagePipe1.
	/// </summary>
	public class ImagePipe1 : System.Web.UI.Page
	{
        protected HtmlForm ImagePipe;
        protected SecureImagePipe SecureImagePipe1;

        #region Web Form Designer generated code
        override protected void OnInit(EventArgs e)
        {
            base.OnInit(e);
            //
            // CODEGEN: This call is required by the ASP.NET Web Form Designer.
            //
            InitializeComponent();
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        [System.Diagnostics.DebuggerStepThrough]
        private void InitializeComponent()
        {

        }
        #endregion

		protected void Page_Load(object sender, System.EventArgs e)
		{
		}
	}
}
