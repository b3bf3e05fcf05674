/*
 * Drives a printer's built-in web pages to manage usage accounting: it turns accounting on or off,
 * reads total and per-account counters, and maps directory users to device accounts with quotas.
 * Counters flow from XeroxWeb page fetches into parsing code and then into the database. A total
 * impressions counter is stored through VarValLog, and each CSV report row is saved through
 * PrinterDirUser. The accounting-enabled flag is cached after the first read and reset when a
 * write fails. Password checks treat HTTP 401 as a wrong password and let other failures
 * propagate.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text.RegularExpressions;
using System.Web;
using OBTAVEL.Common.Accounting;
using PSVCore;
using PSVCore.Web;

namespace OBTAVEL.Common.Accounting.Xerox
{
    public class XeroxDevice : PrinterDevice, IAccountingDevice, IPasswordChangeableDevice
    {
        #region Instantiation

        public XeroxDevice(int p_id, string model, string address, string macAddress) : base(p_id, model, address, macAddress)
        {
        }

        #endregion


        #region Definitions

        /// <summary>
        /// Zero-based column positions in the comma-separated accounting report read by
        /// SaveUserData.
        /// </summary>
        protected static class ExportFld
        {
            public const int Name = 0;
            public const int ID = 1;
            public const int AccountType = 2;
            public const int BWCopyUsage = 4;
            public const int BWPrintUsage = 7;
            public const int ScanUsage = 10;
        }

        #endregion


        #region Properties

        public override string DefaultPassword
        {
            get { return "1111"; }
        }

        private bool? _AccountingEnabled;

        public bool AccountingEnabled
        {
            get
            {
                if (!_AccountingEnabled.HasValue)
                {
                    string html = XeroxWeb.Get(Address,
                        XeroxWeb.Page.ManageAccountingView, Password);
                    // Enabled only when the page script assigns exactly ENABLED to
                    // accountingEnable; any other page content reads as disabled.
                    _AccountingEnabled = Regex.Match(html, @"var\s*accountingEnable\s*=\s*\""ENABLED\"";").Success;
                }
                return _AccountingEnabled.Value;
            }
            set
            {
                try
                {
                    XeroxWeb.Post(Address, XeroxWeb.Page.EnableDisableAccounting, "XSA_ENABLE_ACCOUNTING=" + (value ? "1" : "0"), Password);
                    _AccountingEnabled = value;
                }
                catch (Exception ex)
                {
                    // Clearing the cache makes the next get read the real state from the device.
                    _AccountingEnabled = null;
                    throw ex;
                }
            }
        }

        #endregion


        #region Collect Counters (TEMPORARY CODE)

        private int GetTotalCounter(string name, string html)
        {
            try
            {
                // Finds the label cell, then the first right-aligned cell after it, and parses the
                // text up to the next tag; e.g. ">Black Impressions<" followed by
                // "align='right'>1234<" gives 1234.
                int pos = html.IndexOf(">" + name + "<", StringComparison.InvariantCultureIgnoreCase);
                if (pos == -1) throw new IndexOutOfRangeException();
                pos = html.IndexOf("align='right'>", pos, StringComparison.InvariantCultureIgnoreCase);
                if (pos == -1) throw new IndexOutOfRangeException();
                pos += 14; // the length of the search kriteria
                int end = html.IndexOf("<", pos);
                if (end == -1) throw new IndexOutOfRangeException();
                return int.Parse(html.Substring(pos, end - pos));
            }
            catch (Exception)
            {
                // Any failure, including a missing marker or non-numeric text, surfaces as one
                // ApplicationException naming the counter.
                throw new ApplicationException("Unable to load Total " + name);
            }
        }

        private bool CollectTotalCounters()
        {
            string sCounter;
            string lastCounter;
            using (ObtavelDatabase pdb = EditionOption.Current.GetPsvDatabase())
            {
                VarValLog vv = VarValLog.GetVarVal(pdb, P_ID, 4260);
                lastCounter = vv == null ? null : vv.sValue;
                sCounter = GetTotalCounter("Black Impressions", XeroxWeb.Get(Address,
                    XeroxWeb.Page.UsageCounters, Password)).ToString();
                // Counters are compared as strings, and a row is written only when the value
                // differs from the last saved one or nothing was saved yet.
                if (sCounter != lastCounter)
                {
                    VarValLog.SaveVarVal(pdb, new VarValLog(P_ID,
                        4260, sCounter, DateTime.Now));
                }
            }
            return sCounter != lastCounter;
        }

        #endregion


        #region Collect Counters

        private string CollectUserCounters()
        {
            // The report is generated on the device first and then downloaded as CSV, so these two
            // calls must run in this order.
            XeroxWeb.Post(Address, XeroxWeb.Page.GenerateAccountingReport, "", Password);
            string data = XeroxWeb.Get(Address, XeroxWeb.Page.AccountingReport, Password);

            // Save to database
            SaveData(data);
            return data;
        }

        public string CollectCounters(object deviceParams)
        {
            CollectTotalCounters();
            return CollectUserCounters();
        }

        private void SaveData(string data)
        {
            // Init
            string[] row = Regex.Split(data, "\r\n|\n");
            // The loop below skips the first line, so with fewer than two lines there is no
            // account row to save.
            if (row.Length < 2)
            {
                return;
            }

            using (ObtavelDatabase pdb = EditionOption.Current.GetPsvDatabase())
            {
                for (int r = 1; r < row.Length; r++)
                {
                    // Each row is stamped with its own DateTime.Now, so rows from one report can
                    // get slightly different times.
                    SaveUserData(pdb, DateTime.Now, row[r]);
                }
            }
        }

        private void SaveUserData(ObtavelDatabase pdb, DateTime dtReceived, string userData)
        {
            string[] a = userData.Split(',');
            // Blank or single-field lines, such as a trailing empty line, are skipped.
            if (a.Length < 2) return;

            // Account Type
            int iAccType;
            // Non-numeric types and types above 1 are skipped; 0 becomes User and any other
            // accepted value (1 or a negative number) becomes Group.
            if (!int.TryParse(a[ExportFld.AccountType], out iAccType) || iAccType > 1)
            {
                // not a valid user
                return;
            }
            DirUser.UserAccountType accType =
                iAccType == 0 ? DirUser.UserAccountType.User :
                DirUser.UserAccountType.Group;

            // Copy Usage
            int iTmp;
            // The copy count is the sum of the black-and-white copy and print columns; a
            // non-numeric column adds nothing, e.g. "12" and "x" give 12.
            int iCopyUsage = 0;
            if (int.TryParse(a[ExportFld.BWCopyUsage], out iTmp))
            {
                iCopyUsage += iTmp;
            }
            if (int.TryParse(a[ExportFld.BWPrintUsage], out iTmp))
            {
                iCopyUsage += iTmp;
            }

            // Print Usage
            int iPrintUsage = 0;
            // The print count comes from the scan column alone.
            if (int.TryParse(a[ExportFld.ScanUsage], out iTmp))
            {
                iPrintUsage += iTmp;
            }

            // The account ID column is the user key, and the raw CSV line is stored alongside the
            // parsed values.
            PrinterDirUser.Save(pdb, P_ID, a[ExportFld.ID], accType, a[ExportFld.Name],
                dtReceived, 0, iCopyUsage, iPrintUsage, userData);
        }

        #endregion


        #region Configure

        public void VerifyDeviceConfiguration(object deviceParams)
        {
            // Exclusive management turns device accounting on and makes the group loaded as
            // "Default" the device default; any other mode turns accounting off.
            if (ManagingType == ManagingType.Exclusive)
            {
                AccountingEnabled = true;
                XeroxGroup group = XeroxGroup.Load("Default", true, this);
                group.SetDefault();
            }
            else
            {
                AccountingEnabled = false;
            }
        }
        #endregion


        #region Users

        /// <summary>
        /// Get managed users in device.
        /// </summary>
        public Dictionary<string, IPrinterDeviceUser> CollectDeviceUsers(object deviceParams)
        {
            Dictionary<string, IPrinterDeviceUser> dict = new Dictionary<string, IPrinterDeviceUser>();

            foreach (XeroxUser user in XeroxUser.Load(this))
            {
                // Keyed by account ID; a repeated ID keeps the last user loaded.
                dict[user.ID] = user;
            }

            return dict;
        }

        public string GetDeviceUserKey(DirUser user)
        {
            // Users without an account number map to the empty key.
            return user.AccountNum == null ? "" : user.AccountNum;
        }

        public IPrinterDeviceUser CreateUserObject(PrinterDirUser user)
        {
            // User Info
            if (string.IsNullOrEmpty(user.DirUser.AccountNum))
            {
                // The device account is identified by the directory account number, so a user
                // without one can't be created.
                throw new InvalidOperationException("Cannot create " + user.DirUser.UserName + " (Acct# not set)");
            }
            XeroxUser u = new XeroxUser(user.DirUser.AccountNum, this)
            {
                Name = user.DirUser.UserName
            };

            // Quota
            u.QuotaMonoEnforced = user.DirUser.QuotaMono != null;
            if (u.QuotaMonoEnforced.Value)
            {
                // Device usage is taken as 0 here, so the quota is directory quota minus directory
                // usage.
                u.QuotaMono = CalculateDeviceQuota(
                    user.DirUser.QuotaMono.Value,
                    user.DirUser.UsageMono, 
                    0);
            }

            // Save
            return u;
        }

        public void UpdateUserObject(PrinterDirUser user, IPrinterDeviceUser deviceUser)
        {
            XeroxUser u = (XeroxUser)deviceUser;

            // User Info
            u.Name = user.DirUser.UserName;

            // Quota
            u.QuotaMonoEnforced = user.DirUser.QuotaMono != null;
            if (u.QuotaMonoEnforced.Value)
            {
                // The device's current mono count is added back on top of the directory's
                // remaining allowance.
                u.QuotaMono = CalculateDeviceQuota(
                   user.DirUser.QuotaMono.Value, 
                   user.DirUser.UsageMono, 
                   user.MonoCount ?? 0);
            }
        }

        protected int CalculateDeviceQuota(int userQuota, int userUsage, int deviceUsage)
        {
            // Example: quota 100, directory usage 30, device usage 5 gives 100 - 30 + 5 = 75;
            // directory usage of 100 or more gives 0 whatever the device count.
            if (userUsage >= userQuota)
            {
                return 0;
            }
            return userQuota - userUsage + deviceUsage;
        }

        #endregion

        #region Change Admin Password

        public void ChangePassword(string password)
        {
            // The change is posted with the current password, and SavePassword runs only if the
            // post does not throw.
            XeroxWeb.Post(Address, XeroxWeb.Page.SaveChanges, "GSI_NEW_USER_PASSWORD=" + Uri.EscapeDataString(password.Trim()), Password);
            SavePassword(password.Trim());
        }

        public override bool VerifyPassword(string password)
        {
            try
            {
                // A null or empty password is tried as the default password; any successful fetch
                // counts as a match.
                XeroxWeb.Get(Address, XeroxWeb.Page.Maintenance, string.IsNullOrEmpty(password) ? DefaultPassword : password);
                return true;
            }
            catch (WebException ex)
            {
                HttpWebResponse response = ex.Response as HttpWebResponse;
                if (response != null && response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    return false;
                }
                // Errors other than 401, such as an unreachable device, are rethrown rather than
                // treated as a wrong password.
                throw;
            }
        }

        #endregion

        #region Synchronization

        public void Synchronize(AccountingSyncStep? syncStep, ObtavelCoreBase.wDelegate wEvent, bool bTakeOver)
        {
            // Hands the whole sync to PrinterDirUserSync, passing this device and the event
            // callback.
            PrinterDirUserSync.Synchronize(this, null, wEvent);
        }
        #endregion


        public void CommitChanges(object deviceParams)
        {
        }
    }
}
