/*
 * Shows and saves one directory user, chosen by the ID query value, and manages which printers are
 * assigned to that user. On the first request Page_Load either fills the controls from the stored
 * user or sets defaults for a new one. Later requests keep the controls from view state.
 * SaveButton_Click validates the form, then calls UpdateUser or CreateUser. Both check that the
 * name is unique, save, sync printer group membership where needed and notify the agent. The
 * UserID hidden field carries the ID across postbacks, and "0" means a new user. The grid and
 * drop-down events change the status of printer assignments for that ID.
 */
namespace OBTAVEL.Web
{
 using System;
 using System.Collections.Generic;
 using System.Drawing;
 using System.Drawing.Imaging;
 using System.Web;
 using System.Web.UI;
 using System.Web.UI.WebControls;
 using System.Web.UI.HtmlControls;
 using System.Xml.Xsl;
 using System.Web.Services.Protocols;
 using Common;
 using OBTAVEL.Common.Accounting;
 using PSVCore;

  public class DirUserEdit : PageBase4
  {
    protected HtmlForm form1;
    protected HiddenField UserID;
    protected ObjectDataSource UserPrinterDataSource;
    protected ObjectDataSource PrinterDataSource;
    protected Button DirUsersButton;
    protected Button WindowsJobLogsButton;
    protected Button DeviceJobLogsButton;
    protected Label StatusLabel;
    protected Label SiteID;
    protected TextBox txtSiteID;
    protected Label lblSiteIDDescr;
    protected Label UserNameLabel;
    protected TextBox UserNameTextBox;
    protected RequiredFieldValidator UserNameRequiredFieldValidator;
    protected Label UserDescriptionLabel;
    protected Label NTDomainNameLabel;
    protected TextBox NTDomainNameTextBox;
    protected Label NTDomainDescriptionLabel;
    protected Label FQDomainNameLabel;
    protected TextBox FQDomainNameTextBox;
    protected Label FQDomainDescriptionLabel;
    protected Label NameLabel;
    protected TextBox NameTextBox;
    protected Label NameDescriptionLabel;
    protected Label UserGroupsLabel;
    protected TextBox UserGroupsTextBox;
    protected Label UserGroupsDescriptionLabel;
    protected Label EmailLabel;
    protected TextBox EmailTextBox;
    protected RegularExpressionValidator EmailRegularExpressionValidator;
    protected Label EmailDescriptionLabel;
    protected Label QuotaColorLabel;
    protected TextBox QuotaColorTextBox;
    protected RangeValidator RangeValidator1;
    protected Label QuotaColorDescriptionLabel;
    protected Label QuotaMonoLabel;
    protected TextBox QuotaMonoTextBox;
    protected Label QuotaMonoDescriptionLabel;
    protected Label QuotaScanLabel;
    protected TextBox QuotaScanTextBox;
    protected Label QuotaScanDescriptionLabel;
    protected Label UserStatusLabel;
    protected RadioButton Status_Active;
    protected RadioButton Status_Inactive;
    protected Label UserStatusDescriptionLabel;
    protected Label AccountTypeLabel;
    protected Label AccountTypeDisplayLabel;
    protected Label AccountTypeDescriptionLabel;
    protected Label AccountNumLabel;
    protected TextBox AccountNumTextBox;
    protected Label AccountNumDescriptionLabel;
    protected Label PINLabel;
    protected TextBox PINTextBox;
    protected RegularExpressionValidator PINRegularExpressionValidator;
    protected Label PINDescriptionLabel;
    protected Label CardIDLabel;
    protected TextBox CardIDTextBox;
    protected Label CardIDDescriptionLabel;
    protected Label AccessRightsLabel;
    protected CheckBox chkPrintAccess;
    protected CheckBox chkColorAccess;
    protected CheckBox chkScanToEmailAccess;
    protected CheckBox chkScanToServerAccess;
    protected CheckBox chkScanToUSBMemoryAccess;
    protected CheckBox chkFaxAccess;
    protected Label AccessRightsDescription;
    protected Label LastPrintingLabel;
    protected Label LastPrintingDisplayLabel;
    protected Label LastPrintingDescriptionLabel;
    protected Label LastEditLabel;
    protected Label LastEditDisplayLabel;
    protected Label LastEditDescriptionLabel;
    protected Label LastSyncLabel;
    protected Label LastSyncDisplayLabel;
    protected Label LastSyncDescriptionLabel;
    protected Label UsageLabel;
    protected Label UsageDisplayLabel;
    protected Label UsageDescriptionLabel;
    protected Label Remainingabel;
    protected Label RemainingDisplayLabel;
    protected Label RemainingDescriptionLabel;
    protected Button SaveButton;
    protected Label PrinterLabel;
    protected GridView UserPrinterGrid;
    protected Label AddPrinterLabel;
    protected DropDownList AddPrinterList;

    protected void Page_Load(object sender, System.EventArgs e)
    {
      // An ID that is missing or not a number gives 0; for example "ID=abc" gives 0. Any value
      // that is not above zero shows the create header.
      int userId  = (Int32.TryParse( Request["ID"], out userId ) ) ? userId : 0;
      // Stored in the hidden field so postback handlers can read the ID; SaveButton_Click compares
      // it with "0" to choose between update and create.
      UserID.Value = userId.ToString();
      ShowPageHeader( (userId > 0) ? DDK.Web_DirUserEdit_EditUser_header : DDK.Web_DirUserEdit_CreateUser_header );

      // Hidden on every request so an earlier message does not stay on screen. Click handlers run
      // after Page_Load and can show it again.
      StatusLabel.Visible = false;

      // The controls are filled only on the first request. On a postback they hold the user's
      // edits, and reloading here would overwrite those edits before the click handler reads them.
      if ( !Page.IsPostBack )
      {
        if ( userId > 0 )
          LoadUserDetails( userId );
        else
        {
          txtSiteID.Text = StringName(DDK.deviceinfo_siteid_not_applicable);
          // A user without stored rights has them all, so a new user's boxes start ticked.
          chkPrintAccess.Checked = chkColorAccess.Checked = chkScanToEmailAccess.Checked = true;
          chkScanToServerAccess.Checked = chkScanToUSBMemoryAccess.Checked = chkFaxAccess.Checked = true;
        }

        // When the account number doubles as the PIN, there is no separate PIN to type.
        PINTextBox.Enabled = ! OBTAVEL.Common.PsvConfig.AccountNumIsPIN;
        
        // Captions are set once; after that, view state keeps them across postbacks.
        PrinterLabel.Text = s("Directory_Printers") + ":";
        chkPrintAccess.Text = SN( DDK.PRINT_ );
        UserPrinterGrid.EmptyDataText = s("Not_Assigned_Directory_Printers"); // Not Assigned
        chkColorAccess.Text = SN( DDK.COLOR );
        chkScanToEmailAccess.Text = s("ScanToEmail_");
        chkScanToServerAccess.Text = s("ScanToServer_");
        chkScanToUSBMemoryAccess.Text = s("ScanToUsbMemory_");
        chkFaxAccess.Text = s("Fax_");
      }
    }

    protected void EmailRegularExpressionValidator_Init(object sender, System.EventArgs e)
    {
      // Set in the Init handler so the pattern is in place before Page.Validate runs.
      EmailRegularExpressionValidator.ValidationExpression = NetUtil.sEmailRegexDefault;
    }

    private void LoadUserDetails( int userId )
    {
      // Reads the stored user fresh each time. UpdateUser calls this again after saving, so the
      // shown values and derived fields reflect what was stored.
      DirUser user = DirUser.Load( userId);

      UserNameTextBox.Text = user.UserName;
      NTDomainNameTextBox.Text = user.NTDomainName;
      FQDomainNameTextBox.Text = user.FQDomainName;
      NameTextBox.Text = user.Name;
      UserGroupsTextBox.Text = user.UserGroups;
      EmailTextBox.Text = user.Email;
      // A null quota shows as a blank box, and a blank box is parsed back to null when saving.
      QuotaColorTextBox.Text = ( user.UserQuotaColor != null ) ? ( user.UserQuotaColor.ToString() ): "";
      QuotaMonoTextBox.Text = ( user.UserQuotaMono != null ) ? ( user.UserQuotaMono.ToString() ): "";
      QuotaScanTextBox.Text = ( user.UserQuotaScan != null ) ? ( user.UserQuotaScan.ToString() ): "";

      if ( user.Status == DirUser.UserStatus.Active )
        Status_Active.Checked = true;
      else
        Status_Inactive.Checked = true;

      // Any other account type leaves these labels unchanged.
      if ( user.AccountType == DirUser.UserAccountType.LocalUser )
      {
        AccountTypeDisplayLabel.Text = StringName( DDK.Web_DirUserEdit_LocalUser );
        AccountTypeDescriptionLabel.Text = StringDesc( DDK.Web_DirUserEdit_LocalUser );
      }
      else if ( user.AccountType == DirUser.UserAccountType.DirectoryUser )
      {
        AccountTypeDisplayLabel.Text = StringName( DDK.Web_DirUserEdit_DirectoryUser );
        AccountTypeDescriptionLabel.Text = StringDesc( DDK.Web_DirUserEdit_DirectoryUser );
      }

      AccountNumTextBox.Text = user.AccountNum;
      CardIDTextBox.Text = user.CardID;

      chkPrintAccess.Checked = user.DoesUserHaveRights("PRINT");
      chkColorAccess.Checked = user.DoesUserHaveRights("COLOR");
      chkScanToEmailAccess.Checked = user.DoesUserHaveRights("SCANTOEMAIL");
      chkScanToServerAccess.Checked = user.DoesUserHaveRights("SCANTOSERVER");
      chkScanToUSBMemoryAccess.Checked = user.DoesUserHaveRights("SCANTOUSBMEMORY");
      chkFaxAccess.Checked = user.DoesUserHaveRights("FAX");

      // With the account number as PIN, the box shows a descriptive text instead of the stored
      // PIN, and the PIN validator is turned off so that text cannot fail its pattern.
      PINTextBox.Text = PsvConfig.AccountNumIsPIN ?
              StringName( DDK.DirGrpEdit_pin_is_accountid ) : user.PIN;
      PINRegularExpressionValidator.Enabled = ! PsvConfig.AccountNumIsPIN;

      LastPrintingDisplayLabel.Text = (user.LastPrinting != null ) ? ( user.LastPrinting.ToString() ) : "";
      LastEditDisplayLabel.Text = (user.LastEdit != null ) ? ( user.LastEdit.ToString() ) : "";
      LastSyncDisplayLabel.Text = ( user.LastSync != null ) ? ( user.LastSync.ToString() ) : "";

      // Label text is written as HTML, so the &nbsp; entities put visible spacing between the
      // three counts.
      UsageDisplayLabel.Text = StringName( DDK.COLOR ) + ": " + user.UsageColor + "&nbsp;&nbsp;&nbsp;" +
                               StringName( DDK.Web_DirUserEdit_Mono ) + ": " + user.UsageMono + "&nbsp;&nbsp;&nbsp;" +
                               StringName( DDK.Web_DirUserEdit_Scan ) + ": " + user.UsageScan;

      // Remaining is quota minus usage; for example, colour quota 500 with usage 120 shows 380.
      // When a quota is null, the lifted subtraction yields null and nothing appears after that
      // colon.
      RemainingDisplayLabel.Text =  StringName( DDK.COLOR ) + ": " + ( user.QuotaColor - user.UsageColor ) + "&nbsp;&nbsp;&nbsp;" +
                                    StringName( DDK.Web_DirUserEdit_Mono ) + ": " + ( user.QuotaMono - user.UsageMono ) + "&nbsp;&nbsp;&nbsp;" +
                                    StringName( DDK.Web_DirUserEdit_Scan ) + ": " + ( user.QuotaScan - user.UsageScan );
      
      // The log buttons are made visible only once a stored user is loaded, because they need its
      // name or ID.
      WindowsJobLogsButton.Visible = true;
      DeviceJobLogsButton.Visible = true;

      // Both a null and a zero RS_ID show the not-applicable text.
      txtSiteID.Text = user.RS_ID != null && user.RS_ID != 0 ? user.RS_ID.Value.ToString() : StringName(DDK.deviceinfo_siteid_not_applicable);

      // Directory users are shown read-only: identity, quota, status, account and PIN fields and
      // the Save button are disabled. The rights boxes and card ID box stay enabled. A red warning
      // explains why.
      if ( user.AccountType == DirUser.UserAccountType.DirectoryUser )
      {
        UserNameTextBox.Enabled = false;
        NTDomainNameTextBox.Enabled = false;
        FQDomainNameTextBox.Enabled = false;
        NameTextBox.Enabled = false;
        UserGroupsTextBox.Enabled = false;
        EmailTextBox.Enabled = false;
        QuotaColorTextBox.Enabled = false;
        QuotaMonoTextBox.Enabled = false;
        QuotaScanTextBox.Enabled = false;
        Status_Active.Enabled = false;
        Status_Inactive.Enabled = false;
        AccountNumTextBox.Enabled = false;
        PINTextBox.Enabled = false;
        SaveButton.Enabled = false;

        StatusLabel.ForeColor = Color.Red;
        StatusLabel.Text = StringName( DDK.Web_DirUserEdit_warning_local_user ) + ".";
        StatusLabel.Visible = true;
      }
      else
      {
        // Local users can have their status switched.
        Status_Active.Enabled = true;
        Status_Inactive.Enabled = true;
      }
    }

    private void UpdateUser( int userId )
    {
      try
      {
        // The stored record is loaded first and the form values are laid over it, so properties
        // without a control keep their stored values.
        DirUser user = DirUser.Load( userId);
        // The old groups and status are kept so that membership is synced only when one of them
        // changes.
        string oldUserGroups = user.UserGroups;
        DirUser.UserStatus oldStatus = user.Status;
        DateTime saveTime =  DateTime.Now;

        user.UserName = UserNameTextBox.Text.Trim();
        user.NTDomainName = NTDomainNameTextBox.Text.Trim();
        user.FQDomainName = FQDomainNameTextBox.Text.Trim();
        user.Name = TrimStrN(NameTextBox.Text);
        user.UserGroups = TrimStrN(UserGroupsTextBox.Text);
        user.Email = TrimStrN(EmailTextBox.Text);

        int convNum;
        // Only a whole number of zero or more is stored; anything else becomes null. For example,
        // "250" gives 250, while "-3", "" and "abc" give null. The && binds tighter than ?:, so
        // both tests form the condition.
        user.QuotaColor = (Int32.TryParse(QuotaColorTextBox.Text, out convNum))
                            && (convNum >= 0) ? convNum : (int?)null;
        user.QuotaMono = (Int32.TryParse(QuotaMonoTextBox.Text, out convNum))
                            && (convNum >= 0) ? convNum : (int?)null;
        user.QuotaScan = (Int32.TryParse(QuotaScanTextBox.Text, out convNum))
                            && (convNum >= 0) ? convNum : (int?)null;

        user.Status = ( Status_Active.Checked ) ? DirUser.UserStatus.Active : DirUser.UserStatus.Inactive;
        // ParseIntStr normalises these values; for example "0042" becomes "42".
        user.AccountNum = ParseIntStr(AccountNumTextBox.Text);
        user.PIN = ParseIntStr(PINTextBox.Text);
        user.CardID = ParseIntStr(CardIDTextBox.Text);

        // The ticked boxes give the full rights list, and UpdateUserRights receives it as one
        // list.
        user.UpdateUserRights(CheckedRights());

        user.LastEdit = saveTime;
        // Another user with the same name and NT domain but a different ID blocks the save. The
        // exception ends up in the catch block and its message is shown.
        DirUser sameName = DirUser.Load( user.UserName, user.NTDomainName, null, false);
        if ( (sameName != null) && (sameName.ID != user.ID) )
        {
          throw new InvalidOperationException(StringName(DDK.Web_DirUserEdit_msg_update_fail_notunique) + ".");
        }

        user.Save();
        // A change of groups or status can change printer assignments, so membership is synced and
        // the grid is rebound to show the result.
        if (user.UserGroups != oldUserGroups || user.Status != oldStatus)
        {
          using ( PsvDatabase psvDB = EditionOption.Current.GetPsvDatabase() )
          {
            PrinterDirUserGroupMembers.SyncPrinterDirUser( psvDB, user.ID);
          }
          UserPrinterGrid.DataBind();
        }

        // Reloading shows the values as stored, for example quotas after parsing.
        LoadUserDetails( userId );
        StatusLabel.ForeColor = Color.Black;
        StatusLabel.Text = StringName(DDK.Web_DirUserEdit_msg_update_ok);
        StatusLabel.Visible = true;

        // The agent is told about the change only after the save succeeds.
        UpdateAgentSp( user.UserName );
      }
      catch (Exception ex)
      {
        // Any failure shows its message in red. A failure after Save, for example during the sync,
        // leaves the saved record in place.
        StatusLabel.ForeColor = Color.Red;
        StatusLabel.Text = ex.Message;
        StatusLabel.Visible = true;
      }
    }

    // Return a null string if the specified string is null or empty. Otherwise, return the trimmed string.
    // The rights whose check boxes are ticked.
    private List<string> CheckedRights()
    {
      // These right names match those that LoadUserDetails checks with DoesUserHaveRights, so a
      // saved right shows as ticked on reload.
      List<string> rights = new List<string>();
      if ( chkPrintAccess.Checked )
        rights.Add("PRINT");
      if ( chkColorAccess.Checked )
        rights.Add("COLOR");
      if ( chkScanToEmailAccess.Checked )
        rights.Add("SCANTOEMAIL");
      if ( chkScanToServerAccess.Checked )
        rights.Add("SCANTOSERVER");
      if ( chkScanToUSBMemoryAccess.Checked )
        rights.Add("SCANTOUSBMEMORY");
      if ( chkFaxAccess.Checked )
        rights.Add("FAX");
      return rights;
    }

    /// <summary>
    /// " Bob " gives "Bob" and "" gives null. A string of only spaces is not empty, so it comes
    /// back as "" rather than null.
    /// </summary>
    private  string TrimStrN(string s)
    {
      return  String.IsNullOrEmpty( s ) ? null : s.Trim();
    }

    // Returns null if the specified string is null or empty or not convertible to an
    // integer value. Otherwise, return the parsed value as a string.
    private string ParseIntStr(string sValue)
    {
      // Int64.TryParse accepts surrounding spaces and a sign. So " 007 " gives "7", "12a" gives
      // null, and a number too large for a long gives null.
      long  id;
     return ! String.IsNullOrEmpty( sValue ) && Int64.TryParse( sValue, out id ) ? id.ToString() : null;
    }

    private void CreateUser()
    {
      try
      {
        // The user name and NT domain are trimmed here, as in UpdateUser, so the uniqueness check
        // below compares trimmed values.
        DirUser newUser = new DirUser( UserNameTextBox.Text.Trim(), NTDomainNameTextBox.Text.Trim() );
        newUser.FQDomainName = FQDomainNameTextBox.Text.Trim();
        newUser.Name = ( ! String.IsNullOrEmpty( NameTextBox.Text.Trim() )  ) ? NameTextBox.Text.Trim() : null;
        newUser.UserGroups = (  ! String.IsNullOrEmpty( UserGroupsTextBox.Text.Trim() )  ) ? UserGroupsTextBox.Text.Trim() : null;
        newUser.Email = (  ! String.IsNullOrEmpty( EmailTextBox.Text.Trim() )  ) ? EmailTextBox.Text.Trim() : null;

      int convNum;
      // A blank or non-numeric quota becomes null.
      newUser.QuotaMono = (Int32.TryParse(QuotaMonoTextBox.Text, out convNum)) ? convNum : (int?)null;
      newUser.QuotaColor = (Int32.TryParse(QuotaColorTextBox.Text, out convNum)) ? convNum : (int?)null;
      newUser.QuotaScan = (Int32.TryParse(QuotaScanTextBox.Text, out convNum)) ? convNum : (int?)null;

      // New users always start as active local users.
      newUser.Status = DirUser.UserStatus.Active;
      newUser.AccountType = DirUser.UserAccountType.LocalUser;
      newUser.AccountNum = ParseIntStr(AccountNumTextBox.Text);
      newUser.PIN = ParseIntStr(PINTextBox.Text);
      newUser.CardID = ParseIntStr(CardIDTextBox.Text);

      newUser.UpdateUserRights(CheckedRights());
      newUser.LastEdit = DateTime.Now;

      DirUser newUserCheck = newUser;
      // The new user has not been saved yet, so any existing user with the same name and domain
      // rejects the create.
      DirUser sameName = DirUser.Load( newUserCheck.UserName, newUserCheck.NTDomainName, null, false);
      if ( sameName != null )
      {
        throw new InvalidOperationException(StringName(DDK.Web_DirUserEdit_msg_update_fail_notunique) + ".");
      }

      newUser.Save();
      using ( PsvDatabase psvDB = EditionOption.Current.GetPsvDatabase() )
      {
        // A new user's groups need printer assignments, so membership is synced once after the
        // first save.
        PrinterDirUserGroupMembers.SyncPrinterDirUser( psvDB, newUser.ID);
      }
        
      UpdateAgentSp( newUser.UserName );

      // Redirecting to the page with the new ID puts it into edit mode, so later saves go through
      // UpdateUser.
      Response.Redirect("DirUserEdit.aspx?ID=" + newUser.ID );
      }
      catch (Exception ex)
      {
        StatusLabel.ForeColor = Color.Red;
        StatusLabel.Text = ex.Message;
        StatusLabel.Visible = true;
      }
    }

    protected void SaveButton_Click(object sender, System.EventArgs e)
    {
      // A lone "?" in the card box asks the agent to read a card; the text is replaced with the ID
      // it returns before validation runs.
      if ( CardIDTextBox.Text == "?" )
      {
        GetCardId();
      }

      // Validators are run before anything is saved, and nothing is saved when any of them fails.
      Page.Validate();
      if ( Page.IsValid == true )
      {
        // update some fields for the user
        UserGroupsTextBox.Text = WinJobLog.FormatUserGroups( UserGroupsTextBox.Text );

        // The hidden field still holds the page's ID; "0" means there is no stored user yet.
        if ( UserID.Value != "0" )
          UpdateUser( Int32.Parse( UserID.Value ) );
        else
          CreateUser();
      }
    }

    private void GetCardId()
    {
      TryCatch(delegate
      {
        string [] result = AgentIPC.CallAgentIpc("ReadCardID", null);
        // The first returned value is taken as the card ID; an empty result gives null, which
        // leaves the box blank.
        string cardId = (result.Length > 0) ? result[0] : null;
        w("<p>Read Card ID: " + cardId);
        CardIDTextBox.Text = cardId;
      });
    }

    private void UpdateAgentSp(string username)
    {
      // Nothing is sent when the agent is not installed.
      if (!AgentIPC.IsPsvAgentSpInstalled())
        return;

      w("<p>Updating Agent...");
      TryCatch(delegate
      {
        AgentIPC.CallAgentIpc("UpdateDirUsers", new string[] { username } );
      });
    }

    protected void UserPrinterGrid_RowCommand(object sender, GridViewCommandEventArgs e)
    {
      if (e.CommandName == "Remove" )
      {
        // The command argument is the row index, and DataKeys maps it to the printer ID. The
        // assignment is set inactive rather than removed, and then the grid is rebound.
        PrinterDirUser.SetStatus((int)UserPrinterGrid.DataKeys[int.Parse(e.CommandArgument.ToString())].Value,
          int.Parse(UserID.Value), PrinterDirUserStatus.Inactive );
        UserPrinterGrid.DataBind();
      }

    }
    protected void AddPrinterList_SelectedIndexChanged ( object sender, System.EventArgs e )
    {
      // The selected value is the printer ID.
      int printerId = int.Parse( AddPrinterList.SelectedValue );

      using (PsvDatabase psvDB = EditionOption.NewPsvDatabase())
      {
        // A printer with colour disabled gets the ColorDisabled status; any other printer gets
        // Active.
        PrinterDirUser.SetStatus( psvDB, printerId,
            int.Parse( UserID.Value ), PrinterDevice.IsColorDisabled( psvDB, printerId ) ? PrinterDirUserStatus.ColorDisabled : PrinterDirUserStatus.Active);
      }

      // Resetting to the first entry means choosing the same printer again still counts as a
      // change and raises this event.
      AddPrinterList.SelectedIndex = 0;
      UserPrinterGrid.DataBind();
    }

    protected void DirUsersButton_Click(object sender, System.EventArgs e)
    {
      Response.Redirect("DirUsers.aspx");
    }

    protected void WindowsJobLogsButton_Click(object sender, System.EventArgs e)
    {
      // The name is URL-encoded; for example "a b" becomes "a+b".
      Response.Redirect("WindowsPrintJobLog.aspx?UserName=" + Server.UrlEncode(UserNameTextBox.Text.Trim()) );
    }

    protected void DeviceJobLogsButton_Click(object sender, System.EventArgs e)
    {
      // The user's ID is passed from the hidden field, so this works even when the name box is
      // disabled.
      Response.Redirect("JobLogs.aspx?mode=list&UserID=" + Server.UrlEncode(UserID.Value.Trim()) );
    }
  }
}
