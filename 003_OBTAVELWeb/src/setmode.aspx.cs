using System;
using System.ComponentModel;
using System.Data.SqlClient;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using OBTAVEL;

public partial class setmode : System.Web.UI.Page
{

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

    /// <summary>
    /// Stores the framed or unframed choice in session, then always redirects home.
    /// </summary>
    protected void Page_Load(object sender, System.EventArgs e)
    {
        string smode = null;
        smode = Request["mode"] ?? "";
        // Only "frames" and "noframes" change the session; any other value leaves it as it was.
        if (smode != "")
        {
            if (smode == "frames")
            {
                Session["frames"] = "yes";
            }
            else if (smode == "noframes")
            {
                Session["frames"] = "no";
            }

        }
        // Redirect is reached in every case, so this page never renders its own content.
        Response.Redirect("Default.aspx");
    }
}
