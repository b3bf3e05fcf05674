using System;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using PSVCore;
using OBTAVEL.Common;

namespace OBTAVEL.Web
{
  /// <summary>
  /// Summary description for Style.
  /// </summary>
  public partial class Style : PageBase
  {
    protected System.Web.UI.HtmlControls.HtmlForm form1;
    protected System.Web.UI.WebControls.RadioButton RadioButton1;
    protected System.Web.UI.WebControls.RadioButton RadioButton2;
    protected System.Web.UI.WebControls.Button Button1;

    protected void Page_Load(object sender, System.EventArgs e)
    {

      ShowPageHeader(2952);   // Options
      
      if (!IsPostBack)
      {
        string header = null;

        //get cookie which will alwayse exist as it will be created when the user lands on default page
        HttpCookie Values = Request.Cookies["COOKIEHEADER"];

        System.Collections.Specialized.NameValueCollection nvc;

        nvc = Request.Cookies["COOKIEHEADER"].Values;

        header = Server.HtmlEncode(nvc["header"]);
        if(header == "Classic")
        {
          RadioButton2.Checked = true;
        }
        else  
        {
          RadioButton1.Checked = true;
        }
      }
    }

    protected void Button1_Click(object sender, System.EventArgs e)
    {
      HttpCookie Values = null;
      //get cookie which will alwayse exist as it will be created when the user lands on default page
      Values = Request.Cookies["COOKIEHEADER"];

      if (RadioButton1.Checked)
      {
        //change header based on user selection
        headerType = "Okips";
        //either add an element if its missing -
        Values.Values.Set("header", "Okips");
        //keep the options cookie indefinitely
        Values.Expires = DateTime.MaxValue;

        Response.Cookies.Add(Values);
      }
      else if (RadioButton2.Checked)
      {
        //change header based on user selection
        headerType = "Classic";
        //either add an element if its missing -
        Values.Values.Set("header", "Classic");
        //keep the options cookie indefinitely
        Values.Expires = DateTime.MaxValue;

        Response.Cookies.Add(Values);
      }

      Session["Header"] = "";

      w("<script>top.document.location='Default.aspx';</script> <a target='_top' href='Default.aspx'>" + StringName(803) + "</a>");
    }
  }
}
