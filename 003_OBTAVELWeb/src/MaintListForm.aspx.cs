/*
 * Renders the search form for the maintenance comment list once a logged-in user is confirmed.
 * Page_Load writes the page head, the calendar script and the header, then builds a form that
 * submits to MaintList.aspx by GET (the form sets no method). The form offers filters for user,
 * printer, supply, a date range and comment text, plus a sort choice. The user and supply
 * dropdowns are filled by two queries run one after the other on a single database object, and
 * each reader is closed before the next one opens. This page only gathers the criteria and
 * produces no results itself.
 */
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
	///		Summary description for MaintList.
	/// </summary>
	public class MaintListForm : PageBase4
	{
		#region Web Form Designer generated code
		override protected void OnInit(EventArgs e)
		{
			//
			// CODEGEN: This call is required by the ASP.NET Web Form Designer.
			//
			base.OnInit(e);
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

            // An empty user id means there is no logged-in session, so the request goes to the
            // login page and rendering stops before any output or database work.
            if (this.iU_ID == "")
            {
                Response.Redirect("LoginForm.aspx");
                return;
            }


            PrintTextHead();
            w("<body bgcolor = 'white'>");
            PrintCalendarJS();

            CreatePageHeader("comment-list.gif", StringName(105) + " > " + StringName(1074) + " > " + StringName(831), "help", "listMaint", true);

            w("<form name=\"form1\" action='MaintList.aspx'>");
            // Flushing sends the head and the opening of the form to the browser before the
            // dropdown queries run.
            Response.Flush();
            w("<table class='opscolor' border='0' cellspacing='10'>");

            // Filter by User dropdown

            w("<tr class='opscolor'><td>" + StringName(1232) + ":</td><td class='textPlain'><select name='User'><option value=''>" + StringName(1238) + "</option>");
            // Only users with Type 0 are offered, ordered by Username; choosing the first option,
            // whose value is empty, leaves the user filter unset.
            string SQL = "SELECT * FROM [User] Where Type = 0 order by Username";
            using (PSVDB db = NewPSVDB())
            {
                db.db.GetReader(SQL);
                while (db.db.Read())
                {
                    w("<option value='" + HttpUtility.HtmlEncode(db.db.ReadStrE("U_ID")) + "'>" + HttpUtility.HtmlEncode(db.db.ReadStrE("Name")) + "</option>");
                }
                db.db.CloseReader();

                w("</select></td></tr>");


                // Filter by Printer (w dropdown) 
                w("<tr><td>" + StringName(717) + ":</td><td class='textPlain'>");
                w(PrintPrinterDropDown(0, "Printer", true, true));

                w("");
                w("<tr><td>" + StringName(1393) + ":</td><td class='textPlain'><select name='frmSupplies'>");
                w("<option value=''>" + StringName(1412) + "</option>");
                SQL = "select s_id, name from [Supplies] order by name";
                db.db.GetReader(SQL);
                while (db.db.Read())
                {
                    w("<option value='" + HttpUtility.HtmlEncode(db.db.ReadStrE("s_id")) + "'>" + HttpUtility.HtmlEncode(db.db.ReadStrE("name")) + "</option>");
                }
                db.db.CloseReader();
            }
            w("</select></td></tr>");


            string strTimeFrom = null;
            string strTimeTo = null;
            // GetString fills both labels through ref arguments, the first for the start of the
            // range and the second for its end.
            GetString(1777, ref strTimeFrom, ref strTimeTo);
            // The current culture's short date pattern is shown so users know the expected format,
            // for example M/d/yyyy under en-US.
            w("<tr><td>" + strTimeFrom + "(" + System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern + "):</TD><TD>");
            PrintCalendarField("DateFrom");

            w("&nbsp; " + strTimeTo + " ");

            PrintCalendarField("DateTo");

            w("");

            // The comment box is 50 characters wide for Internet Explorer and 28 otherwise;
            // maxlength caps the input at 100 characters in both cases.
            string sSize = null;
            if (OBTAVEL.Common.Engine.IsMSIE())
            {
                sSize = "50";
            }
            else
            {
                sSize = "28";
            }

            w("<tr><td>" + StringName(1235) + ":</td><td><input name='Comment' size='" + sSize + "' maxlength=100></td></tr>");

            // Date is preselected, so a submit that leaves the sort untouched sorts by date.
            w("<tr><td>" + StringName(1239) + ":</td><td><input type='radio' name='Sort' Value='Date' checked> " + StringName(1223) + " <input type='radio' name='Sort' Value='Printer'> " + StringName(717) + "</td></tr>");

            w("<tr><td></td><td colspan='2'><input type='submit' class='menubutton' value='   " + StringName(1174) + "   '></td></tr></table></form>");
        }
	}
}
