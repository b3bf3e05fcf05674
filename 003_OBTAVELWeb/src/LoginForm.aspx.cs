/*
 * Shows the login form and authenticates the user. Page_Load reads redir into sRedir, builds the
 * submit label, and calls LoginSave when the form is posted. A successful login ends the page. A
 * failed one writes an error message and falls through so the form is drawn again. LoginSave looks
 * the user up, checks status and the encoded password, saves the login through
 * Engine.SaveLoginData, then redirects. A script redirect is used for normal clients and
 * Response.Redirect for PPC clients. The getpass mode shows a request form that posts back with
 * mode=sendpass.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using nsoftware.IPWorks;
using OBTAVEL.Common;
using PSVCore;
using OBTAVEL.Web;

namespace OBTAVEL.Web
{
	public class LoginForm : PageBase4
	{
        /// <summary>
        /// Set by Page_Load before LoginSave runs. LoginSave reads it to choose the page to open
        /// after login.
        /// </summary>
        private string sRedir;
        protected void Page_Load(object sender, System.EventArgs e)
        {
            ShowPageHeader(1733);       // Page Title
            sRedir = RequestStr("redir");
            int iRedir = SafeCInt(sRedir);
            // A positive redir is also treated as a string ID, and its text is shown in the notice
            // beside string 2259.
            if (iRedir > 0)
            {
                w("<p><b>" + StringName(2259) + " " + StringName(iRedir) + "</b>");
            }
            string mode = null;
            string ButtonText = null;
            string alt = null;
            string strMessage = null;

            mode = RequestStr("mode");
            GetString(794, ref ButtonText, ref alt);
            // In getpass mode the label gets a suffix, giving for example "<login text> >
            // <get-pass text>?".
            if (mode == "getpass") ButtonText = ButtonText + " > " + StringName(DDK.tGetPass) + "?";

            // Only a successful LoginSave stops the page. A failed one has already written its
            // error, and the form below lets the user retry.
            if (RequestStr("submit") != "" && LoginSave()) return;

            if (mode == "getpass")
            {
                w("<B>" + StringName(DDK.tLogin_GetPass) + "</B>");
                w("<form method='post' action='LoginForm.aspx'><input type='hidden' name='mode' value='sendpass'>");
                w("<p><table cellspacing=2 cellpadding=10><tr bgcolor=#f5f5f5><td>" + StringName(DDK.Username) + ":<td><input name='username'><tr bgcolor=#f5f5f5><td>" + StringName(DDK.tEmailAddress) + " " + StringName(DDK.tOptional) + ":<td><input name='email' size='30'></table> <p> <input type='submit' value='Request' class='menubutton'></form>");
                return;
            }
            if (mode == "sendpass")
            {
                w("@@ TO DO");
                return;
            }

            // mode and redir are attribute-encoded into hidden fields, so both come back on the
            // POST that LoginSave handles.
            w("<form method='post' action='LoginForm.aspx'><input type='hidden' name='mode' value='" + HttpUtility.HtmlAttributeEncode(mode) + "'>" + Environment.NewLine);
            w("<input type='hidden' name='redir' value='" + HttpUtility.HtmlAttributeEncode(sRedir) + "'>");
            w("<blockquote><table cellspacing='2' cellpadding='10'>");

            // The instruction row appears only when showinstruct is set and the request comes from
            // the loopback address.
            if (RequestStr("showinstruct") != "" && Request.UserHostAddress == "127.0.0.1")
            {
                w("<tr><td colspan='2' align='left'><span class='onlineDesc'>" + StringName(2004) + "</span></td></tr>");
                w("<tr><td colspan='2' align='left'>&nbsp;</td></tr>");
            }
            GetString(795, ref alt, ref strMessage); // Username
            w("<tr class='opscolor' valign='top'><td><b>" + alt + "</b>:&nbsp;</td>");
            w("<td><input type='text' name='username'></td>");
            w("");
            GetString(384, ref alt, ref strMessage); // Password
            w("<tr class='opscolor'><td><b>" + alt + "</b>:&nbsp;</td>");
            w("<td><input type='password' name='password'></td></tr>");
            w("<tr class='opscolor' align=center><td colspan='2' align='center'><input name='submit' type='submit' class='menubutton' value='" + ButtonText + "'></td></tr></table></blockquote></form>");
            w("</body></html>");
        }

        private bool LoginSave()
        {
            bool result = false;

            // The username is trimmed and lowercased before the lookup, while the password is used
            // exactly as typed.
            string username = RequestStr("username").Trim().ToLower();
            string password = RequestStr("password");
            
            if (username == "" || password == "")
            {
                w("<P><FONT size='2' color='red'>" + StringName(DDK.tUserPw) + ".</FONT></P>");
                return false;
            }
            using (var ps = NewPSVDB())
            {
                // Check valid Operator username, password
                var SqlUser = new PsvDatabase.SqlParams(ps.dbType);
                // SqlEq builds the condition into SqlUser, which is passed to GetReaderParams
                // together with the SQL text.
                string SSQL = "select * from [User] where " + SqlUser.SqlEq("Username", username, DType.STRING);

                ps.db.GetReaderParams( SSQL, SqlUser);
                // If no user row matches, the retry message is shown and the reader is closed
                // before returning.
                if (!ps.db.Read())
                {
                    w("<P><FONT size='2' color='red'>" + StringName(DDK.tLogin_Retry) + ".</FONT></P>");
                    ps.db.CloseReader();
                    return false;
                }

                // Login accepted (Check for Active and not Locked Out):
                int u_id = ps.db.ReadInt0("U_ID");
                string username2 = ps.db.ReadStrE("Name");
                string password2 = ps.db.ReadStrE("Password");
                int? status2 = ps.db.ReadIntN("Status");
                int language = 0;
                // If reading Language fails, language stays 0 and that value is passed to
                // SaveLoginData.
                try 
                {
                    language = ps.db.ReadInt0("Language"); // it's missing in some pc orders
                }
                catch { /* not to break the login */ }

                
                string customize = ps.db.ReadStrE("Customize");
                // The reader is closed once every needed column has been read, before the checks
                // below and before SaveLoginData reuses ps.
                ps.db.CloseReader();
                // An empty stored password or a Status of 1 counts as inactive and is rejected
                // before the password is checked. A null Status passes this test.
                if (password2 == "" || status2 == 1)
                {
                    w("<P><FONT size='2' color='red'>" + StringName(DDK.tLogin_NotActive) + ".</FONT></P>");
                    return false;
                }
                // The stored value is compared with the encoded form of the typed password, not
                // with the plain text.
                if (Engine.GetEncodedString(password) != password2)
                {
                    w("<P><FONT size='2' color='red'>" + StringName(DDK.tInvalidPw) + ".</FONT></P>");
                    return false;
                }

                w("<P><B>" + StringName(1497) + " " + username2);

                Engine.SaveLoginData(u_id, language, customize, ps);

                // Page Redirect...
                if (!isPPC)
                {
                    string strURL = "default.aspx";
                    if (sRedir != "")
                    {
                        try
                        {
                            int p_id = int.Parse(sRedir);
                            string sub = "";
                            string name = "";
                            this.GetString1(p_id, 1, ref sub, ref name);
                            if (sub != "") strURL = sub;
                        }
                        catch { }
                    }

                    PsvConfig.ClearProfile();
                    w("<script>top.document.location='" + strURL + "';</script> <a target='_top' href='Default.aspx'>" + StringName(DDK.tOK) + "</a>");
                    w("</body></html>");
                }
            } 

            result = true;
            // Response.Redirect ends the response, so for PPC clients the return is never reached.
            // By then the using block has already disposed ps.
            if (isPPC)
            {
                // redirect
                Response.Redirect("intro.aspx");
            }
            return result;
        }
	}
}
