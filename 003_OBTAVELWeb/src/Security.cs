/*
 * Renders a security admin page whose content is chosen by the "view" query value: an intro, the
 * password stored under key 9009 on printer record 0, per-device verified and attempted passwords,
 * a password change log file, per-device password history, and a bulk check of a password against
 * live devices. Page_Load writes the header and a tab bar built from Views.names. It then opens a
 * form that carries the view in a hidden field, so submit buttons stay on the same view, and calls
 * one writer method. Writers emit HTML through inherited helpers, read request values with q and
 * bq, and read or save printer variables through d and pdbx.
 */
using System;
using System.Linq;
using PSVCore;
using OBTAVEL.Common;

namespace OBTAVEL.Web
{
  public class Security : PageBase4
  {
    const string aspx = "security.aspx";
    protected void Page_Load(object sender, EventArgs e)
    {
      TryCatch(delegate ()
      {
        ShowPageHeader(9008);

        // Falls back to the intro view when no view is given; an unknown value matches no branch,
        // so only the tab bar and an empty form are written.
        var view = q("view", Views.intro);
        wViews(view);

        w("<form>");
        wInputHidden("view", view);

        // The two log views are not listed in Views.names, so they are reached only through the
        // links that wPwdTds writes, which also supply p_id.
        if(view == Views.intro)
          wIntro();
        else if(view == Views.defaultPassword)
          wDefaultPassword();
        else if(view == Views.currentPasswords)
          wCurrentPasswords();
        else if(view == Views.passwordChangesLog)
          wPasswordChangesLog();
        else if(view == Views.VerifiedLog)
          wVarLog(9011);
        else if(view == Views.AttemptedLog)
          wVarLog(9010);
        else if(view == Views.verifyPasswords)
          wVerifyPasswords();

        w("</form>");
      });
    }

    void wIntro()
    {
      w(ModelxFiles.GetAppFile("Security", "intro", "htm"));
      w("<hr>Supported Models: " + GroupConfig.PasswordSupportedModels.EnumSupported().Join(", "));
    }

    void wp(string s)
    {
      w("<p>" + s + "</p>");
    }

    void wViews(string view)
    {
      w("<h3> | ");
      // names holds name/title pairs, so the loop steps by two; with its 10 entries i takes 0, 2,
      // 4, 6, 8. The current view is written as plain text and the others as links.
      for(var i = 0; i < Views.names.Length - 1; i += 2)
      {
        var name = Views.names[i];
        var title = Views.names[i + 1];
        if(name == view)
          w(" " + title + " | ");
        else
          w(" <a href='security.aspx?view=" + name + "'><u>" + title + "</u></a> | ");
      }
      w("</h3>");
    }

    void wCurrentPasswords()
    {
      var statsOnly = bq(Name.bStatsOnly);
      var showCurrent = bq(Name.cmdCurrentPwds);
      var filter = wqInput("Filter by Address or Model", "filter", null, 10);
      wDistance();
      wCheckbox(Name.bStatsOnly, "Stats Only", statsOnly);
      wDistance();
      wSubmit(Name.cmdCurrentPwds, "Show");

      // The inputs are always drawn, but results appear only after the Show button was submitted.
      if(!showCurrent)
        return;

      const int pwdKey = 9009;
      var pdb0 = d.GetPrinter(0);
      // Each device's verified password is compared with this value to count devices still on the
      // default; when vPwd0 is null that count stays zero.
      var vPwd0 = pdb0.GetVarV(pwdKey);

      var ndevices = 0; // active devices matching the filter
      var ndevices2 = 0; // supported devices
      var ndevices3 = 0; // same as default

      if(!statsOnly)
        wPwdsHeader();
      var cryptoPwd = new Crypto.Pwd();
      foreach(var pdb in d.ActivePrintDevices)
      {
        // Devices outside the filter are not counted in any of the three totals.
        if(!IsFilterMatch(pdb, filter))
          continue;
        ndevices++;
        if(GroupConfig.PasswordSupportedModels.IsSupported(pdb.Model))
        {
          ndevices2++;

          // Key 9010 is shown as the attempted password and 9011 as the verified one; either may
          // be null.
          var vPwd = pdb.GetVarV(9010);
          var vVerifiedPwd = pdb.GetVarV(9011);

          if(!statsOnly)
            wPwdsPrinter(pdb, vPwd, vVerifiedPwd, cryptoPwd);

          // Compares the stored values directly, without decrypting them.
          if(vVerifiedPwd != null && vPwd0 != null && vVerifiedPwd.Value == vPwd0.Value)
            ndevices3++;
        }
      }

      if(showCurrent)
        wtable_();
      w("<p><hr><p>Total active devices: " + ndevices);
      w("<p>Supported devices: " + ndevices2);
      w("<p>Verified same as Default: " + ndevices3);
    }

    bool IsFilterMatch(PSVPrinter p, string filter)
    {
      // An empty filter matches every device; otherwise a case-insensitive substring of the
      // address or the model is enough, for example "b63" matches the model "B6300".
      return string.IsNullOrEmpty(filter)
        || p.Address.IndexOf(filter, StringComparison.InvariantCultureIgnoreCase) >= 0
        || p.Model.IndexOf(filter, StringComparison.InvariantCultureIgnoreCase) >= 0;
    }

    void wPwdsHeader()
    {
      wTable();
      wtr();
      wth("Config");
      wth("Address");
      wth("Model");
      wth("Verified Password");
      wth("Date Verified");
      wth("Attempted Password");
      wth("Date Attempted");
      wtr_();
    }

    void wPwdsPrinter(PSVPrinter pdb, PSVPrinter.VarV vPwdAttempted, PSVPrinter.VarV vPwdVerified, Crypto.Pwd cp)
    {
      // Writes one row: a config link, a link to the device's own web address, the model, then a
      // password and date cell pair for the verified value and another for the attempted value.
      wtr(true);
      wtd("<a href='PrinterConfig.aspx?p_id=" + pdb.P_ID + "' target='_blank'>Config</a>");
      wtd("<a href='http://" + pdb.Address + "' target='_blank'>" + pdb.Address + "</a>");
      wtd(pdb.Model);
      wPwdTds(pdb, cp, vPwdVerified, Views.VerifiedLog);
      wPwdTds(pdb, cp, vPwdAttempted, Views.AttemptedLog);
      wtr_();
    }

    void wPwdTds(PSVPrinter pdb, Crypto.Pwd cp, PSVPrinter.VarV vv, string view)
    {
      // The password cell links to the log view for this device and key; a null variable gives two
      // empty cells.
      wtd(vv == null ? "" : "<a target='_blank' title='Show Passwords Log' href='" + aspx
        + "?p_id=" + pdb.P_ID + "&view=" + view + "'>" + cp.Dec(vv.Value) + "</a>");
      wtd(vv == null ? "" : DateTimeUtil.DateTimeMinutes(vv.dtUpdated));
    }

    void wVarLog(int key)
    {
      var p_id = qi0("p_id");
      var pdb = d.GetPrinter(p_id);
      // A missing printer or a printer that is not a device writes nothing below the tab bar.
      if(pdb == null || !pdb.IsDevice)
        return;
      wTag("h3", pdb.Title + ": " + SN(key) + " Log");
      wPasswordLog(pdb.P_ID, key);
    }

    void wPasswordChangesLog()
    {
      var pwdsLogFilepath = PsvConfig.SetPwdLogFilePath;
      // When the configured log file is absent, only a message is written and the Show Log button
      // is not offered.
      if(!System.IO.File.Exists(pwdsLogFilepath))
      {
        w("Log file is not found");
        return;
      }
      wSubmit(Name.cmdShowLog, "Show Log");
      if(!bq(Name.cmdShowLog))
        return;
      wTsvFileAsHtmlTables(pwdsLogFilepath, 30);
    }

    void wTsvFileAsHtmlTables(string fp, int pageSize)
    {
      // The first line is taken as a tab-separated header and each later line becomes a row, with
      // the header repeated every pageSize rows.
      var lines = System.IO.File.ReadAllLines(fp);
      if(lines.Length == 0)
        return;
      var head = lines[0];
      var attrs = head.Split('\t');

      for(var i = 1; i < lines.Length; i++)
      {
        if(i % pageSize == 1)
        {
          if(i > 1)
            wtable_();
          wTable();
          wtr();
          foreach(var attr in attrs)
            wth(attr);
          wtr_();
        }
        wtr();
        var line = lines[i];
        var vals = line.Split('\t');
        foreach(var v in vals)
          wtd(v);
        wtr_();
      }

      wtable_();
    }

    void wDefaultPassword()
    {
      // Saving runs before a view is chosen, so the summary written below already shows the newly
      // saved value.
      if(bq(Name.cmdSaveDefPwd))
        SaveDefaultPassword();

      if(bq(Name.cmdEditDefPwd))
      {
        wDefPwdForm();
        return;
      }
      if(bq(Name.cmdDefPwdLog))
      {
        wDefPwdLog();
        return;
      }
      const int pwdKey = 9009;

      var pdb0 = d.GetPrinter(0);
      var pwdV = pdb0.GetVarV(pwdKey);

      wp();
      w(SN(pwdKey));

      // The stored value is encrypted and is decrypted here only for display; pwd stays null when
      // nothing is saved.
      var pwd = pwdV == null ? null : Crypto.Pwd.Decrypt(pwdV.Value);
      w(pwdV == null ? " is not saved." : ": <b>" + pwd + "</b><p>Updated: <b>" + DateTimeUtil.DateTimeStr(pwdV.dtUpdated) + "</b>");
      wp();

      wSubmit(Name.cmdEditDefPwd, "Edit Default Password");
      wDistance();
      wSubmit(Name.cmdDefPwdLog, "Changes Log");

      // Group config links are offered only when a non-empty password is saved.
      if(!string.IsNullOrEmpty(pwd))
        wLinkGroupConfig();
    }

    void wLinkGroupConfig()
    {
      wTag("h3", "Configure web password in print devices (Printer Group Config)");
      var txt1 = "Apply default web password on supported print devices that are not already configured";
      var href = "GroupConfig.aspx?template=Web_Password_Change&pwd=default";
      var href2 = href + "&GroupP_ID=0&btnSelectGroup=Show+Printers";

      w("<ul>");
      w("<p><li>");
      wa(href2, txt1);

      w("<p><li>");
      wa(href, "Configure by selected printer group and model");

      w("</ul>");
    }

    void wa(string href, string text)
    {
      w("<a target='_blank' href='" + href + "'>" + text + "</a>");
    }

    void wDefPwdForm()
    {
      wp();
      wqInput("New password", Name.newPassword, null, 20);
      wbr();
      wqInput("Confirm password", Name.confirmPassword, null, 20);

      wp();
      wSubmit(Name.cmdSaveDefPwd, "Save Default Web Password");

    }

    /// <summary>
    /// Applied to both the new and the confirm field in SaveDefaultPassword.
    /// </summary>
    const int minPasswordLen = 6;

    void SaveDefaultPassword()
    {

      var newPassword = q(Name.newPassword);
      var confirmPassword = q(Name.confirmPassword);

      // Checks run in order, length, then match, then sameness: "abc" fails on length and
      // "secret1" with "secret2" fails on the match.
      if(string.IsNullOrEmpty(newPassword) || string.IsNullOrEmpty(confirmPassword)
         || newPassword.Length < minPasswordLen || confirmPassword.Length < minPasswordLen)
      {
        wError("Password lenght must be at least " + minPasswordLen);
        return;
      }
      if(newPassword != confirmPassword)
      {
        wError("New and Confirm Password don't match");
        return;
      }
      var pdb = d.GetPrinter(0);
      var oldPassword = pdb.VarVal(9009);
      // Rejects a new password equal to the value currently stored under 9009 on printer record 0.
      if(oldPassword == newPassword)
      {
        wError("New password is same as old");
        return;
      }
      // Saved encrypted, with the current time, on printer record 0; wDefaultPassword reads it
      // back through Crypto.Pwd.Decrypt.
      pdb.SaveEncVarVal(pdbx, 9009, newPassword, DateTime.Now);
      w("<p>New default password is saved.");
    }

    void wDefPwdLog()
    {
      wTag("h4", "Default Web Password Log");
      // Printer id 0 is the same record that d.GetPrinter(0) returns in the other methods.
      var p_id = 0;
      var key = 9009;
      wPasswordLog(p_id, key);
    }

    void wPasswordLog(int p_id, int key)
    {
      var pwdo = new Crypto.Pwd();
      // Selects every VarLog row for this printer and key, newest first, read through the shared
      // pdbx reader.
      pdbx.DotSql.Select.Fld("Value").CM.Fld("DateTime").From.Tbl("VarLog").Where.Fld("Printer").EQ.Int(p_id).And.Fld("Key").EQ.Int(key).OrderBy.Fld("DateTime").Desc.GetReader();

      while(pdbx.Read())
      {
        var cf1 = pdbx.ReadStrN("Value");
        // A row whose value fails to decrypt or format is skipped silently, so the rest of the log
        // is still listed.
        try
        {
          w("<li>" + DateTimeUtil.DateTimeStr(pdbx.ReadDt("DateTime")) + " : " + pwdo.Dec(cf1));
        }
        catch { }
      }
    }



    void wVerifyPasswords()
    {
      var pwd = wqInput("Password To Verify", Name.confirmPassword, "", 10);
      var addressFilter = wqInput("Address Filter", Name.addressFilter, "", 10);
      // The model list comes from the supported models, with "B6300" as the default choice.
      var model = wqSelect1("Model: ", Name.model, GroupConfig.PasswordSupportedModels.EnumSupported(), "B6300");
      var wasAction = bq(Name.actionVerifyPasswords);
      // Before any submit, Skip Verified starts checked; after a submit it keeps the posted
      // checkbox state.
      var wasSkip = wasAction ? bq(Name.skipVerified) : true;
      wCheckbox(Name.skipVerified, "Skip Verified", wasSkip);

      wSubmit(Name.actionVerifyPasswords, "Verify Passwords");

      if(!wasAction)
        return;
      if(string.IsNullOrEmpty(pwd))
      {
        wc("Please enter 'Password To Verify'", "red");
        return;
      }
      wTag("h3", "Verifying passwords... ");

      var nDevices = 0;
      var nNowVerified = 0;
      var nSkipped = 0;

      // The decryptor is created only when skipping, because it is used only to read stored
      // verified passwords.
      var cp = wasSkip ? new Crypto.Pwd() : null;

      foreach(var pdb in d.ActivePrintDevices)
      {
        // Needs an exact, case-insensitive model match, and then an address substring match when
        // an address filter is given.
        if(string.Compare(pdb.Model, model, true) != 0)
          continue;
        if(!string.IsNullOrEmpty(addressFilter) && pdb.Address.IndexOf(addressFilter, StringComparison.InvariantCultureIgnoreCase) < 0)
          continue;
        nDevices++;

        if(wasSkip)
        {
          var vPwd = pdb.GetVarV(9011);
          if(vPwd != null)
          {
            var verifiedPwd = cp.Dec(vPwd.Value);
            // A device whose stored verified password already equals the entered one is counted as
            // skipped and is not contacted.
            if(pwd == verifiedPwd)
            {
              nSkipped++;
              continue;
            }
          }
        }

        // The title is written before the device is contacted, so the result text follows it on
        // the same list item.
        wf("<li>" + pdb.Title + " ... ");
        var nri = PrinterDevice.Load(pdb);
        // A null from PrinterDevice.Load is reported as not supported; the device still counts in
        // nDevices.
        if(nri == null)
        {
          w("Not supported");
          continue;
        }
        try
        {
          var isVerified = nri.VerifyPassword(pwd);
          if(isVerified)
          {
            wc("Success", "green");
            nNowVerified++;

            // Only a successful check is saved; a failure leaves the stored status unchanged.
            pdb.SavePasswordStatus(pdbx, PSVPrinter.PasswordStatuses.Verified, pwd);
          }
          else
          {
            wc("Failed", "red");
          }
        }
        catch(Exception ex)
        {
          // An error on one device is shown in orange, and the loop moves on to the next device.
          wc("Error: " + ex.Message, "orange");
          continue;
        }

      }
      w("<hr>Done. Print Devices: " + nDevices + " Now Verified: " + nNowVerified);
      if(wasSkip)
        w(" Previously Verified: " + nSkipped);
    }

    /// <summary>
    /// Request parameter names shared by form fields and the q and bq reads, so a field and its
    /// check must use the same constant.
    /// </summary>
    class Name
    {
      public const string newPassword = "newPassword";
      public const string confirmPassword = "confirmPassword";
      public const string cmdShowStatus = "cmdShowStatus";
      public const string cmdShowLog = "cmdShowLog";
      public const string cmdEditDefPwd = "cmdEditDefPwd";
      public const string cmdSaveDefPwd = "cmdSavePassword";
      public const string cmdDefPwdLog = "cmdDefPwdLog";
      public const string bStatsOnly = "bStatsOnly";
      public const string cmdCurrentPwds = "cmdCurrentPwds";
      public const string cmdApplyNow = "cmdApplyNow";
      public const string passwordToVerify = "passwordToVerify";
      public const string actionVerifyPasswords = "actionVerifyPasswords";
      public const string model = "model";
      public const string addressFilter = "addressFilter";
      public const string skipVerified = "skipVerified";
    }

    /// <summary>
    /// View ids for the "view" query value; names holds only the ones shown as tabs.
    /// </summary>
    class Views
    {
      public const string defaultPassword = "defaultPassword";
      public const string currentPasswords = "currentPasswords";
      public const string passwordChangesLog = "passwordChangesLog";
      public const string VerifiedLog = "VerifiedLog";
      public const string AttemptedLog = "AttemptedLog";
      public const string intro = "Intro";
      public const string verifyPasswords = "verifyPasswords";
      public static string[] names = new string[]
      {
        intro, "Introduction",
        defaultPassword, "Default Password",
        currentPasswords, "Current Passwords",
        passwordChangesLog, "Passwords Changes Log",
        verifyPasswords, "Verify Passwords"
      };
    }
  }
}
