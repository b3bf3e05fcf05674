/*
 * Edits the outgoing mail settings stored through PsvConfig, sends a test mail using the saved
 * settings, and edits which property keys are selected for mail. Page_Load routes on the mode
 * query value. "ClearCache" clears the config cache and ends the response. "properties" either
 * saves the posted keys or writes a separate hand-built form and returns. Otherwise, on a first
 * request, the form fields are filled from PsvConfig. Save runs ValidateForm and then
 * SaveFormValues. Send Email first checks HasUserModifiedData and refuses while the form differs
 * from what is stored, so the test always reflects saved values. All feedback goes through the
 * write-only ShowMessage property.
 */
using System;
using System.Collections.Generic;
using System.Web.UI.WebControls;
using System.Web;

using PSVCore;
using OBTAVEL.Common;

namespace OBTAVEL.Web
{
	/// <summary>
	/// Summary description for EmailConfig.
	/// </summary>
	public class EmailConfig : PageBase4
	{
        protected System.Web.UI.HtmlControls.HtmlForm frmEmailConfig;
        protected Panel pnlTable;
        protected Label Label1;
        protected TextBox txtMailServer;
        protected Label Label5;
        protected Label Label2;
        protected TextBox txtEmail;
        protected Label Label6;
        protected Label Label3;
        protected TextBox txtFrom;
        protected Label Label7;
        protected Label LabelMailMethod;
        protected DropDownList cboMailMethod;
        protected Label Label13;
        protected Label lblUsername1;
        protected TextBox txtUserName;
        protected Label lblUsername2;
        protected Label lblPassword1;
        protected TextBox txtPassword;
        protected Label lblPassword2;
        protected Label lblPort1;
        protected TextBox txtPort;
        protected Label lblPort2;
        protected Label lblSSL1;
        protected CheckBox chkSSL;
        protected Label lblSSL2;
        protected Label Label4;
        protected TextBox txtSubject;
        protected Label Label8;
        protected Label Label10;
        protected TextBox txtRetry;
        protected Label Label11;
        protected Button btnSave;
        protected Button btnSendEmail;
        protected TextBox lblHidden1;
        protected Label Label9;

        /// <summary>
        /// Filled by LoadProperties from PsvConfig.EmailProperties; it is only set once
        /// ShowProperties has called LoadProperties.
        /// </summary>
        private List<int> lstProperties;

		/// <include file='doc\eventlist.uex' path='doc/page_load/*' />
		protected void Page_Load(System.Object sender, System.EventArgs e)
        {
            String sCache = q("mode");
            if (sCache == "ClearCache")
            {
                OBTAVEL.Common.PsvConfig.ClearCache();
                w("done.");
                // Response.End stops the page here, so no header or form is written after "done.".
                Response.End();
                return;
            }

			ShowPageHeader(3290);	// E-Mail Configuration
             
            //load saved vaues from config before other requests
            if ("properties" == RequestStr("mode")) 
            {
                // The submit button written by ShowProperties posts "  Save  ", which trims to
                // "Save", so saving falls through to the normal page. Any other request in this
                // mode shows the property editor and stops.
                if ("Save" == RequestStr("cmdSave").Trim())
                    SaveProperties();
                else
                {
                    pnlTable.Attributes.Add("Style", "display:none;");
                    ShowProperties();
                    return;
                }
            }

            // Only on the first request, so values the user posted back are not overwritten by
            // stored ones.
            if (!IsPostBack)
			{
                txtEmail.Text = OBTAVEL.Common.PsvConfig.Read(671);	//get and put
                txtMailServer.Text = OBTAVEL.Common.PsvConfig.Read(670);
                txtFrom.Text = OBTAVEL.Common.PsvConfig.Read(675);
                txtSubject.Text = OBTAVEL.Common.PsvConfig.Read(676);
                txtUserName.Text = OBTAVEL.Common.PsvConfig.Read(2873);
                txtPassword.Text = OBTAVEL.Common.PsvConfig.Read(2874);
                string sPort = OBTAVEL.Common.PsvConfig.Read(2517);
                // An empty stored port is shown as "25".
                txtPort.Text = String.IsNullOrEmpty(sPort) ? "25" : sPort;
                // SSL is stored as the string "true" or "false"; any other stored text leaves the
                // box unchecked.
                chkSSL.Checked = OBTAVEL.Common.PsvConfig.Read(3356) == "true";
                txtRetry.Text = OBTAVEL.Common.PsvConfig.EmailMaxRetry.ToString();

                // Save the Referring page URL
                string sOption = q("from") ?? q("_back");
                lblHidden1.Text = sOption;

                // Load items
                for (int i = 1; i <= Enum.GetValues(typeof(OBTAVEL.Common.EMailMechanism)).Length; i++)
                {
                    cboMailMethod.Items.Add(new ListItem(i.ToString()));
                }
                cboMailMethod.SelectedIndex = OBTAVEL.Common.PsvConfig.EmailMethod - 1;
			}
        }
        #region Web Form Designer generated code
        /// <summary>
        /// The labels are filled by InitializeComponent before base.OnInit runs.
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
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent() 
        {
            string sFormElement = "";
          	string sTitle = "";

            GetString(670, ref sFormElement, ref sTitle); // Set Mail Server (Profile: Mail)
            Label1.Text = sFormElement;
            Label5.Text = sTitle;
            GetString(671, ref sFormElement, ref sTitle); // Email Address
            Label2.Text = sFormElement;
            Label6.Text = sTitle;
            GetString(675, ref sFormElement, ref sTitle); // Send Email From
            Label3.Text = sFormElement;
            Label7.Text = sTitle;
            GetString(676, ref sFormElement, ref sTitle); // Email Subject
            Label4.Text = sFormElement;
            Label8.Text = sTitle;
            GetString(2873, ref sFormElement, ref sTitle); // Email Username 
            lblUsername1.Text = sFormElement;
            lblUsername2.Text = sTitle;
            GetString(2874, ref sFormElement, ref sTitle); // Email Password
            lblPassword1.Text = sFormElement;
            lblPassword2.Text = sTitle;
            GetString(2517, ref sFormElement, ref sTitle); // SMTP Port
            lblPort1.Text = sFormElement;
            lblPort2.Text = sTitle;
            GetString(3356, ref sFormElement, ref sTitle); // Enable SSL (Recommended)
            lblSSL1.Text = sFormElement;
            lblSSL2.Text = sTitle;
            GetString(3417, ref sFormElement, ref sTitle); // Number of retries before email fails
            Label10.Text = sFormElement;
            Label11.Text = sTitle;
            GetString(3504, ref sFormElement, ref sTitle); // Email Method
            LabelMailMethod.Text = sFormElement;            
            Label13.Text = sTitle; // Default: Mechanism

            btnSendEmail.Text = StringName(1181);          // Send Email
            btnSave.Text = "  " + StringName(809) + "  "; // Save
        }
        #endregion
		
        /// <summary>
        /// Validation failures have already written their message. After a successful save,
        /// UpdateUI(false) re-enables the Send Email button.
        /// </summary>
        protected void btnSave_Click(object sender, System.EventArgs e)
        {
            try
            {
                if (!ValidateForm())
                {
                    return;
                }

                SaveFormValues();
                UpdateUI(false);
            }
            catch (Exception ex)
            {
                w("System Error :" + ex.Message + "<p>" + ex.StackTrace);
            }
        }

        /// <summary>
        /// Sends the browser to DataAlerts.aspx with status and alerts flags set.
        /// </summary>
        protected void btnProcessNow_Click(object sender, System.EventArgs e)
        {
			try
            {
                this.Response.Redirect("DataAlerts.aspx?status=true&alerts=true");
            }
            catch (Exception ex)
            {
                w("System Error :" + ex.Message + "<p>" + ex.StackTrace);
            }
        }

        protected void btnSendEmail_Click(object sender, System.EventArgs e)
        {
            string sMail = "";
            string sName = "";
            string sEmail = "";

            try
            {
                string strFMsg;
                // When the form differs from the stored settings, the send button is disabled and
                // the text of key 3507 is shown instead of sending.
                if (HasUserModifiedData())
                {
                    UpdateUI(true);
                    
                    string sTitle = string.Empty;
                    string iMessage = string.Empty;
                    GetString(3507, ref sTitle, ref iMessage);
                    ShowMessage = sTitle;

                    return;
                }
                
                if (sMail == "")
                {
					// When iLanguageId is 15, the sender name is fixed and the body comes from the
					// DDK strings. For any other language, the stored From name and Subject are
					// used, followed by the method label and number.
					if (iLanguageId==15)
					{
						sName = "PrintSuperVisor";
						strFMsg = StringName(DDK.SEND_TEST_EMAIL);

						strFMsg += " " + StringName(DDK.MECHANISM) + " " + PsvConfig.EmailMethod;
					}
					else
					{
						sName = PsvConfig.Read(675);	//made up, for test email only
						strFMsg = PsvConfig.Read(676);
						string tit="",msg="";
                        GetString(3504, ref tit, ref msg);
						strFMsg += " " + tit + " " + PsvConfig.EmailMethod;
					}

                    string tit2 = "";
                    string msg2 = "";
                    sEmail = PsvConfig.Read(671);
					string fromEmail = "\"" + sName + "\"<" + sEmail + ">";
                    GetString(2521, ref msg2, ref tit2);
                    OBTAVEL.Common.Email email = new OBTAVEL.Common.Email(fromEmail, strFMsg, msg2, Email.MailType.Test);
					// A failed send shows the text of key 1740 together with the errors collected
					// on the Email object; success shows the second text of key 1181.
					try
					{
						email.SendTestEmail();
						GetString(1181, ref tit2, ref msg2);
						ShowMessage = msg2;
					}
					catch (Exception)
					{						
						ShowMessage = StringName(1740) + "<p>" + email.sErrors;
					}
                }
                else
                ShowMessage = sMail;
            }
            catch (Exception ex)
            {
                ShowMessage = StringName(1740) + ": " + ex.Message;
            }
        }
		
        protected void btnSelectProperties_Click(object sender, System.EventArgs e)
        {
            this.Response.Redirect("PViews.aspx?View=756"); //System Message (Default)
            pnlTable.Attributes.Add("Style", "display:none;");
            ShowProperties();
        }

        /// <summary>
        /// Checks fields in order and stops at the first failure, setting ShowMessage and focusing
        /// that field. Any exception also counts as invalid.
        /// </summary>
        private bool ValidateForm()
        {
            try
            {
                //Check Email from configuration
                System.Text.RegularExpressions.Regex thisRegex = new System.Text.RegularExpressions.Regex(PSVCore.NetUtil.sDnsRegex);

                //Check Mail Server
                if (txtMailServer.Text == null || txtMailServer.Text.Trim().Equals(String.Empty))
                {
                    ShowMessage = StringName(1177);//"Please enter a valid mail server"
                    txtMailServer.Focus();
                    return false;
                }

                //Check Email Address
                if (txtEmail.Text == null || txtEmail.Text.Trim().Equals(String.Empty))
                {
                    ShowMessage = StringName(1179);//"Please enter a valid Email address");                    
                    txtEmail.Focus();
                    return false;
                }
                else
                {
                    if (!NetUtil.ValidateEmail(txtEmail.Text.Trim()))
                    {
                        ShowMessage = StringName(2531); //Invalid email address
                        txtEmail.Focus();
                        return false;
                    }
                }

                //Check From Address                
                if (txtFrom.Text == null || txtFrom.Text.Trim().Equals(String.Empty))
                {
                    ShowMessage = StringName(DDK.Error) + " : " + StringName(DDK.CANNOT_BE_BLANK) + " " + StringName(675);
                    txtFrom.Focus();
                    return false;
                }
                
                //Check Email subject                
                if (txtSubject.Text == null || txtSubject.Text.Trim().Equals(String.Empty))
                {
                    ShowMessage = StringName(DDK.Error) + " : " + StringName(DDK.CANNOT_BE_BLANK) + " " + StringName(676);
                    txtSubject.Focus();
                    return false;
                }

                //Check SMTP Port (must be a number)        
                string port = txtPort.Text.Trim();
                int portNumber;
                // An empty port passes. A non-empty port must parse to a positive integer, so "0"
                // or "abc" is rejected.
                if (!string.IsNullOrEmpty(port) && (!int.TryParse(port, out portNumber) || portNumber <= 0))
                {
                    ShowMessage = StringName(DDK.Error) + " : " + StringName(DDK.CANNOT_BE_BLANK) + " " + StringName(DDK.INVALID) + " " + StringName(2517);
                    txtPort.Focus();
                    return false;
                }

                string password = txtPassword.Text.Trim();
                string username = txtUserName.Text.Trim();
                string strPassword = Common.PsvConfig.Read(2874);

                // Username & Password : This is to do with User Authentication.
                if (!string.IsNullOrEmpty(username) && string.IsNullOrEmpty(password) && string.IsNullOrEmpty(strPassword))
                {
                    ShowMessage = StringName(DDK.Error) + " : " + StringName(DDK.CANNOT_BE_BLANK) + " " + StringName(2874);
                    txtPassword.Focus();
                    return false;
                }
                // A password without a username is always rejected.
                if (!string.IsNullOrEmpty(txtPassword.Text.Trim()) && string.IsNullOrEmpty(txtUserName.Text.Trim()))
                {
                    ShowMessage = StringName(DDK.Error) + " : " + StringName(DDK.CANNOT_BE_BLANK) + " " + StringName(2873);
                    txtUserName.Focus();
                    return false;
                }

                int retry;
                // Retries must be an integer within the inclusive range iEmailMaxRetryMinValue to
                // iEmailMaxRetryMaxValue.
                if (string.IsNullOrEmpty(txtRetry.Text.Trim()) || !int.TryParse(txtRetry.Text, out retry) || retry > PsvConfig.iEmailMaxRetryMaxValue || retry < PsvConfig.iEmailMaxRetryMinValue)
                {
                    ShowMessage = StringName(DDK.Error) + " : " + StringName(DDK.CANNOT_BE_BLANK) + " " + StringName(DDK.ALERT_INVALID_RETRIES) +" "+ PsvConfig.iEmailMaxRetryMinValue+ "-" + PsvConfig.iEmailMaxRetryMaxValue + " for Email retry attempts";
                    txtRetry.Focus();
                    return false;
                }

                return true;
            }
            catch (Exception e1)
            {
                ShowMessage = "Error: " + e1.Message;
                return false;
            }
        }
		
        /// <summary>
        /// Validates again even though btnSave_Click already did, so a direct call cannot store
        /// unchecked values.
        /// </summary>
        private void SaveFormValues()
        {
            if (!ValidateForm())
            {
                return;
            }

            try
            {
                using (OBTAVEL.Common.PSVDB db = NewPSVDB())
                {
                    db.UpdateConfigRow(671, txtEmail.Text.Trim(), StringName(671), StringName(117)); // Email Address (Email)

                    // Apostrophes in the address are doubled for the SQL string literal before the
                    // Email column of the User row with U_ID 48 is set.
                    string sql = "Update [User] SET [User].[Email] = '" + txtEmail.Text.Trim().Replace("'", "''") + "' Where [User].[U_ID] = 48";
                    db.db.ExecSql(sql);

                    OBTAVEL.Common.PsvConfig.Save(670, txtMailServer.Text.Trim());
                    OBTAVEL.Common.PsvConfig.Save(671, txtEmail.Text.Trim());
                    OBTAVEL.Common.PsvConfig.Save(675, txtFrom.Text.Trim());
                    OBTAVEL.Common.PsvConfig.Save(676, txtSubject.Text.Trim());

                    string username = txtUserName.Text.Trim();
                    string password = txtPassword.Text.Trim();
                    OBTAVEL.Common.PsvConfig.Save(2873, username);
                    // If both username and password are given, the new password is stored. If both
                    // are empty, the stored password is cleared. A username with an empty password
                    // keeps the stored password, which ValidateForm required to exist.
                    if (!string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password))
                    {
                        OBTAVEL.Common.PsvConfig.Save(2874, password);
                    }
                    else if (string.IsNullOrEmpty(username) && string.IsNullOrEmpty(password))
                    {
                        OBTAVEL.Common.PsvConfig.Save(2874, password);
                    }
                    OBTAVEL.Common.PsvConfig.Save(2517, txtPort.Text.Trim());
                    OBTAVEL.Common.PsvConfig.Save(3356, chkSSL.Checked ? "true" : "false");

                    // Retries were range-checked by ValidateForm, and the method value is one of
                    // the items "1" to N added in Page_Load, so both parse to integers.
                    OBTAVEL.Common.PsvConfig.EmailMaxRetry = int.Parse(txtRetry.Text.Trim());
                    OBTAVEL.Common.PsvConfig.EmailMethod = int.Parse(cboMailMethod.SelectedValue);

                    ShowMessage = StringName(2169); //Configuration Has Been Saved Successfully
                }

                // Only reached when the database block finished without an exception.
                UnloadAlertsCache();
            }
            catch (Exception ex)
            {
                w("Error: " + ex.Message + "<br>" + ex.StackTrace);
            }
        }
		
        /// <summary>
        /// The value is written as HTML, after two non-breaking spaces, and makes Label9 visible.
        /// </summary>
        private string ShowMessage
        {
            set
            {
                Label9.Text = "&nbsp;&nbsp;" + value;
                Label9.Visible = true;
            }
        }

        /// <summary>
        /// Property editor
        /// </summary>
        private void ShowProperties()
        {
            LoadProperties();

            OBTAVEL.DataDict.KeyElement kpc= this.DataDict.GetKey(756); // Default Properties
            OBTAVEL.DataDict.KeyElement kva= this.DataDict.GetKey(3251); // User Defined Properties

            w("<form method='post' action='EmailConfig.aspx'>");
            w("<table  width='800' border='0'>");
            bool bTitle = true, bTitle2 = true;

            var oPrinterCond = kva.alSubkeys.GetEnumerator();
            var oVarKeys = OBTAVEL.Common.PSVVarKey.GetUserAttributes().GetEnumerator();

            foreach (OBTAVEL.DataDict.KeyElement key in kpc.alSubkeys)
            {
                if (key.iKey != 715)
                {
                    wtra();
                    if (bTitle)
                    {
                        w("<td>");
                        wDistance();
                        w("<b>" + SN(1073) + "</b>"); // Property
                        w("");
                        wDistance();
                        w("<b>" + SN(3251) + "</b>"); // User Defined Properties
                        w("");
                        wtra();
                        bTitle = false;
                    }
                    w("<td>&nbsp;&nbsp;<input type='checkbox' name='key' value='" + key.iKey + "'"); 
                    if (lstProperties.Contains(key.iKey)) 
                        w(" checked"); 
                    w("> " + StringName(key.iKey));
                    // In debug mode, each key number is shown next to its label.
                    if (bDebug) 
                        w(" (" + key.iKey + ")");
                    w("");

                    if (oPrinterCond.MoveNext())
                    {
                        var kPrinterDetails = oPrinterCond.Current;
                        if (kPrinterDetails.iType == 7)
                        {
                            w("&nbsp;&nbsp;&nbsp;&nbsp;<input type='checkbox' name='key' value='" + kPrinterDetails.iKey + "'");
                            if (lstProperties.Contains(kPrinterDetails.iKey))
                                w(" checked");
                            w("> " + StringName(kPrinterDetails.iKey));
                            if (bDebug)
                                w(" (" + kPrinterDetails.iKey + ")");
                        }
                    }
                    else if (oVarKeys.MoveNext())
                    {
                        if (bTitle2)
                        {
                            wDistance();
                            w("<b> User Attributes </b>");
                            bTitle2 = false;
                        }
                        else
                        {
                            var VarKeyName = oVarKeys.Current;
                            w("&nbsp;&nbsp;&nbsp;&nbsp;<input type='checkbox' onClick='javascript: document.all.chkAll.checked=false'  name='key' value='" + VarKeyName.Key + "'");
                            if (lstProperties.Contains(VarKeyName.Key))
                                w(" checked");
                            w(" title='Key " + VarKeyName.Key + "'> " + VarKeyName.Value);
                        }
                    }


                    w("");
		        }
            }
	        w("");
	        w("<input type='hidden' name='mode' value='properties'>");
	        w("<br><p>&nbsp;&nbsp;<input type='submit' class='menubutton' name='cmdSave' value='  Save  '>");
            w("</td><td/></tr></table>");
            w("</form>");
        }

        private void LoadProperties()
        {
            lstProperties = PsvConfig.EmailProperties;
        }

	    private void SaveProperties()
        {
            // Stores the checked "key" values through SetEmailProperties and then unloads the
            // alerts cache.
            OBTAVEL.Common.PsvConfig.SetEmailProperties = this.qs("key");
            UnloadAlertsCache();
        }

        /// <summary>
        /// The send button is disabled while the form holds unsaved changes.
        /// </summary>
        private void UpdateUI(bool bCacheDirty)
        {
            btnSendEmail.Enabled = !bCacheDirty;
        }

        /// <summary>
        /// Is the data state dirty?
        /// </summary>
        /// <returns></returns>
        private bool HasUserModifiedData()
        {
            string port = PsvConfig.Read(2517);
            if ((txtEmail.Text != PsvConfig.Read(671))
                || (txtMailServer.Text != PsvConfig.Read(670))
                || (txtFrom.Text != PsvConfig.Read(675))
                || (txtSubject.Text != PsvConfig.Read(676))
                || (txtUserName.Text != PsvConfig.Read(2873))
                || ((txtPassword.Text != String.Empty) && (txtPassword.Text != PsvConfig.Read(2874)))
                || (chkSSL.Checked != (PsvConfig.Read(3356) == "true"))
                || (txtPort.Text != port)
                || (txtRetry.Text != PsvConfig.EmailMaxRetry.ToString())
                || (cboMailMethod.SelectedItem.ToString() != PsvConfig.EmailMethod.ToString()))
            {
                return true;
            }
            return false;
        }
    }
}
