using System;
using System.ComponentModel;
using System.Data.SqlClient;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using PSVCore;
using OBTAVEL;
using OBTAVEL.Common;


namespace OBTAVEL.Web
{
    public partial class Queues : PageBase
    {

        #region Web Form Designer generated code
        /// <summary>
        /// InitializeComponent runs before base.OnInit so designer wiring is in place before base
        /// initialisation.
        /// </summary>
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

        /// <summary>
        /// Writes the page head and header directly to the response; the title and help target come
        /// from string table entries.
        /// </summary>
        protected void Page_Load(object sender, System.EventArgs e)
        {
            w("<HTML><HEAD><link rel='stylesheet' type='text/css' href='css/textstyle.css'>");
            w("<title>" + StringName(DDK.PSVConfiguration) + "</title></HEAD>");
            string sHelp = StringName(DDK.UserManual);
            // Passes the help string and "Queues" caption; the final true is a PageBase option
            // whose meaning lies in CreatePageHeader.
            CreatePageHeader("printer.gif", sHelp, "help", "Queues", true);
            // Print icon that calls the browser's print dialog for the current page.
            w("<a href='javascript:window.print()'><img src='icons/print16.gif' border='0' alt='Print this page'></a>");
        }
    }
}
