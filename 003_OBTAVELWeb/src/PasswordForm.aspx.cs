/*
 * Lets a logged-in user change their password. Page_Load redirects to login when iU_ID is empty,
 * and sends a post from the Save button to PasswordSave. Otherwise it reads the user's Name and
 * renders old, new and confirm password fields that post back here. PasswordSave checks the new
 * password, compares the encoded old password with the stored one, requires a zero Status and then
 * updates the row. Afterwards it either signals the wizard frame or redirects to Intro.aspx.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;

using OBTAVEL.Common;
using OBTAVEL;
using PSVCore;
using OBTAVEL.Web;

namespace OBTAVEL.Web
{
    public partial class PasswordForm : PageBase
    {
        #region Web Form Designer generated code
        [System.Diagnostics.DebuggerStepThrough()]
        private void InitializeComponent()
        {

        }
        
        protected override void OnInit(EventArgs e) {
            base.OnInit(e);

            //
            // CODEGEN: This call is required by the ASP.NET Web Form Designer.
            //
            InitializeComponent();
        }

        #endregion

        protected void Page_Load(Object sender, EventArgs e)
        {
            string sql = null;
            string sPWfound = null;

            // -------------------------------------------------------
            // confirm that whoever is running this is logged in

            if ((iU_ID == "")){
                Response.Redirect("LoginForm.aspx");
                return;
            }

            // btnSave is the submit button's name, so only a post from this form's Save button
            // reaches PasswordSave. The return keeps the form from also being rendered.
            if (RequestStr("btnSave")!=""){
                PasswordSave();
                return;
            }
            // -------------------------------------------------------

            try {

                Response.Write("<HTML>");
                Response.Write("<body bgcolor = 'white'>");

                using (PSVDB DB = NewPSVDB()) {

                    // iU_ID is converted to Int64 before it goes into the SQL. A non-numeric value
                    // throws, and the catch below reports it through PopError.
                    sql = "SELECT Name FROM [User] WHERE U_ID = " + Convert.ToInt64(iU_ID);

                    DB.db.GetReader(sql);
                    // No row for this id means the session refers to a missing user; the reader is
                    // closed before the error is reported.
                    if (!(DB.db.Read())) {
                        DB.db.CloseReader();
                        PopError(StringName(MenuItems.UserID_201_1230));
                        return;
                    }
                    // Despite its name, sPWfound here holds the user's Name, which is HTML-encoded
                    // when displayed.
                    sPWfound = DB.db.ReadStrE("Name");
                    DB.db.CloseReader();
                }
                ShowPageHeader(MenuItems.Web_Change_Pass_1079);

	            w("<form action='PasswordForm.aspx' method='post'>");
                w("<table cellspacing='10'>");
                w("<tr><td>" + StringName(MenuItems.UsersUser_1232) + ":</td><td>" + HttpUtility.HtmlEncode(sPWfound) + "</td></tr>");
                w("<tr><td>" + StringName(MenuItems.Web_Change_Oldpass_1244) + ":</td><td><input maxlength=20 type='password' name='OldPass'></td></tr>");
                w("<tr><td>" + StringName(MenuItems.Web_Change_Newpass_1245) + ":</td><td><input maxlength=20 type='password' name='NewPass'></td></tr>");
                w("<tr><td>" + StringName(MenuItems.Web_Change_Conpass_1246) + ":</td><td><input maxlength=20 type='password' name='ConPass'></td></tr>");
                w("");
                w("<input type='submit' class='menubutton' name='btnSave' value='" + StringName(MenuItems.Save_809_1247) + "'>&nbsp;");
                w("<input type=button class='menubutton' value='" + StringName(MenuItems.Cancel_710) + "' onClick='JavaScript: history.go(-1);'>");
                w("</td></tr></table>");
                // Carries the wizard flag as a hidden field, so PasswordSave can see
                // Request["wizard"] on the post.
                if (Request["wizard"] != null) w("<input type='hidden' name='wizard' value='true'>");
                w("</form></body></html>");
            }catch (Exception ex) {
                PopError(ex.Message);
            }
        }

        private void PasswordSave()
        {
            string sOldPass = null;
            string sNewPass= null;
            string sConPass= null;
            string sql = null;

            string sPWfound= null;
            int iStatus= 0;

            // -------------------------------------------------------
            // confirm that whoever is running this is logged in

            if((iU_ID == "")){
                Response.Redirect("LoginForm.apsx");
                return;
            }

            try {

                Response.Write("<HTML>");
                PrintTextHead();

                Response.Write("<body bgcolor = 'white'>");
                sOldPass= RequestStr("OldPass");
                sNewPass= RequestStr("NewPass");
                sConPass= RequestStr("ConPass");

                // The old password is encoded with the same GetEncodedString as the new one, since
                // the stored Password column is compared in encoded form.
                sOldPass= Common.Engine.GetEncodedString(sOldPass);

                // Checks run in order: blank, shorter than 6 characters, then not equal to the
                // confirmation. Example: "abc12" fails on length, and "abcdef" confirmed as
                // "abcdeg" fails on mismatch. The checks use the typed text, before encoding.
                if((sNewPass == "")){
                    ShowErrorPage(MenuItems.Web_User_Blank_Error_126_1248);
                    return;
                }

                if ((sNewPass??"").Length < 6){
                    ShowErrorPage(MenuItems.ErrorIssues_Error_MsgBox_Text7_1249);
                    return;
                }
                if(sNewPass != sConPass){
                    ShowErrorPage(MenuItems.ErrorIssues_Error_MsgBox_Text8_1250);
                    return;
                }
                // Encoded only after validation, so the length rule applies to what the user
                // typed.
                sNewPass= Common.Engine.GetEncodedString(sNewPass);


                using (PSVDB DB = NewPSVDB()) {
                    sql = "SELECT * FROM [User] WHERE U_ID = " + Convert.ToInt64(iU_ID);
                    DB.db.GetReader(sql);
                    if ((!DB.db.Read())) {
                        ShowErrorPage(MenuItems.UserID_201_1230);
                        DB.db.CloseReader();
                        return;
                    }

                    sPWfound = DB.db.ReadStrE("Password");
                    iStatus = DB.db.ReadInt0("Status");
                    // A nonzero Status refuses the change even when the old password is correct.
                    if (iStatus != 0){
                        ShowErrorPage(MenuItems.Web_Account_Error_222_1251);
                        DB.db.CloseReader();
                        return;
                    }
                    // Exact string comparison of the encoded old password against the stored
                    // value.
                    if(sOldPass != sPWfound){
                        ShowErrorPage(MenuItems.Error_IP_Config_Error_287_1252);
                        DB.db.CloseReader();
                        return;
                    }
                    DB.db.CloseReader();

                    sql = " UPDATE [User]"; 
                    // Single quotes are doubled so the encoded value stays inside the SQL string
                    // literal.
                    sql += " SET [User].[Password] = '" + (sNewPass ?? "").Replace("'", "''") + "'"; 
                    sql += " WHERE [User].[U_ID] =" + Convert.ToInt64(iU_ID);
                    DB.db.ExecSql(sql);
                }

                Response.Write("<P><B>" + StringName(MenuItems.Web_User_Change_Message_1253) + "</B></P>");
                // In the wizard, a script calls changeIndex(1) on the parent's psvwizardbottom
                // frame and the page ends there; otherwise the user is redirected to Intro.aspx.
                if(Request["wizard"]!=null){
                    Response.Write("<SCRIPT>" + Environment.NewLine + "parent.psvwizardbottom.changeIndex(1);" + Environment.NewLine + "</SCRIPT>" + Environment.NewLine);
                    Response.Write("</body></html>");
                    return;
                }else{
                    Response.Write ("</body></html>");
                    Response.Redirect ("Intro.aspx");
                }
            }catch (Exception ex) {
                // Failures, including database errors, are reported through PopError instead of
                // being left unhandled.
                PopError(ex.Message);
            }
        }
    }
}
