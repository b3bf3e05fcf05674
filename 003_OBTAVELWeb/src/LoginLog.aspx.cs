/*
 * Lists logins of users with Type 0, newest first, filtered by a date range that the page's own
 * form posts back. Page_Load checks for a logged-in user, fills in a default range and validates
 * the dates. It then writes the header and the filter form from ShowLogSelectionForm, builds a
 * query with parameters made by NewParam, and writes each row into an HTML table.
 */
using System;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using OBTAVEL.Common;
using PSVCore;

namespace OBTAVEL.Web
{
	public class LoginLog : PageBase4
	{
        [System.Diagnostics.DebuggerStepThrough()]
        private void InitializeComponent()
        {
        }

        protected override void OnInit(EventArgs e)
        {
            // CODEGEN: このコール　ASP.NET Web フォーム デザイナで必要とされます。
            base.OnInit(e);
            InitializeComponent();
        }

		protected void Page_Load(object sender, System.EventArgs e)
		{
            // An empty iU_ID means no user is logged in, so the browser is sent to the login form
            // instead of the page being rendered.
            if (iU_ID == "")
            {
                Response.Redirect("LoginForm.aspx");
                return;
            }
			string sql = null;
			string bDisplayinI = null;
            string FromDate, ToDate;
            string errMsg = null;

            FromDate = RequestStr("FromDate");
            ToDate = RequestStr("ToDate");
            // Only a first visit gets the default range of the last seven days: no dates and no
            // showlogs submit button. After the form is submitted, clearing both fields shows
            // every login.
            if (FromDate == "" & ToDate == "" & RequestStr("showlogs") == "")
            {
                DateTime currentDateTime = System.DateTime.Now;
                DateTime startDateTime = currentDateTime.AddDays(-7); //7日前
                // The "d" format gives the short date of the current culture, the same pattern the
                // form label shows.
                FromDate = startDateTime.ToString("d");
            }

            errMsg = Engine.ValidateFromAndToDates(iLanguageId, FromDate, ToDate);
            if (errMsg != "")
            {   
                PopError(errMsg);
                return;
            }
            w("<HTML>");
            ShowPageHeader(NStr.LoginLogList);

            ShowLogSelectionForm(FromDate, ToDate);

            // When Engine.IsMSIE is true the table border is 0, otherwise 1.
            if (Engine.IsMSIE())
            {
                bDisplayinI = "0";
            }
            else
            {
                bDisplayinI = "1";
            }

            using (PSVDB psvdb = NewPSVDB())
            {
                PsvDatabase.SqlParams prm = new PsvDatabase.SqlParams(psvdb.db.DBType);
                sql = "SELECT [User].Name, LoginLog.DateTime FROM LoginLog INNER JOIN [User] ON LoginLog.U_ID = [User].U_ID WHERE [User].Type = 0 ";

                if (FromDate != "")
                {
                    sql = sql + "AND LoginLog.DateTime >=" + prm.NewParam(Engine.DateTimeParse(FromDate));

                }

                if (ToDate != "")
                {
                    // The upper bound is midnight after ToDate, used with a strict less-than, so
                    // all of that day is included. For ToDate 3/5, logins up to 3/5 23:59:59 are
                    // kept and those at 3/6 00:00 are dropped.
                    sql = sql + "AND LoginLog.DateTime < " + prm.NewParam(Engine.DateTimeParse(ToDate).AddDays(1).Date);
                }

                sql += " ORDER BY LoginLog.DateTime DESC";

                psvdb.db.GetReaderParams(sql, prm);

                // This test consumes the first Read, so the loop below is do-while in order to
                // write that row before reading on. An empty result prints the no-results message
                // instead.
                if (psvdb.db.Read())
                {
                    w("<p><table border='" + bDisplayinI + "' cellspacing='1' cellpadding='2' bgcolor='gray'>");
                    w("<tr bgcolor='#eeeeee'><th>" + StringName(NStr.User) + "</th><th>" + StringName(NStr.LoginDate) + "</th></tr>");
                    do
                    {
                        w("<tr bgcolor='white'>");
                        w("<td>" + HttpUtility.HtmlEncode(psvdb.db.ReadStrE("Name")) + "</td>");
                        w("<td>" + psvdb.db.ReadStrE("DateTime") + "</td>");
                        w("");
                    }
                    while (psvdb.db.Read());

                    w("</table>");
                }
                else
                {
                    w("<p></p><span class=textBold>" + StringName(NStr.NoResultsFromYourSelection) + ".</span>");
                }
                psvdb.db.CloseReader();
            }
            w("</body></html>");
        }

        /// <summary>
        /// Writes a form that posts back to LoginLog.aspx, with FromDate and ToDate calendar fields
        /// prefilled from the current values. Its submit button is named showlogs, which Page_Load
        /// uses to tell a submitted search from a first visit. The second string returned by
        /// GetString is printed between the two date fields.
        /// </summary>
        private void ShowLogSelectionForm(string FromDate, string ToDate)
        {
            string strSiteColor = null;
            string NameText = null;

            PrintCalendarJS();

            w("<FORM NAME=\"form1\" METHOD=\"post\" ACTION='LoginLog.aspx'>");
            w("<INPUT TYPE=\"HIDDEN\" NAME=\"mode\" VALUE=\"logs\">");

            w("<table class='opscolor' border=0 cellpadding=2 cellspacing=10>");
            GetString(NStr.Date, ref NameText, ref strSiteColor);
            // The label shows the current culture's short date pattern as the expected input
            // format.
            w("<TR><TD>" + NameText + "(" + System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern + "):</TD><TD>");
            PrintCalendarField("FromDate", FromDate);
            w("&nbsp; " + strSiteColor + " ");
            PrintCalendarField("ToDate", ToDate);
            w("");
            w("<tr><td>&nbsp;</td><td><input type=\"submit\" class=\"menubutton\" name=\"showlogs\" value=\"" + StringName(NStr.Show) + "\"></td></tr>");

            w("</table></FORM>");
        }
	}

}
