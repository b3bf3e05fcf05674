/*
 * Copies user attributes from a directory into the local DirUser records. SyncUsers walks the
 * given users and reads each one's custom properties from the named field. For each user it loads
 * the matching DirUser and works out the new values, falling back to the stored value when a
 * property is absent. Unchanged records are skipped; changed ones are saved with a fresh LastSync
 * time and counted. An exception on one user is logged and the loop moves on to the next user.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;

using PSVCore;
using PSVCore.ActiveDirectory;
using OBTAVEL.Common.Accounting;

namespace OBTAVEL.Common.ActiveDirectory
{
    public class ADSync
    {
        private ADSync()
        {
        }
        /// <summary>
        /// Returns how many records were actually saved. Users skipped by validation, by the edit
        /// guard or because nothing differs are not counted.
        /// </summary>
        public static int SyncUsers(IEnumerable<ADUser> users, string customPropertyField, bool validateCustomPropertyField, string[] requiredCustomProperties, bool overrideEditedUsers)
        {
            int syncedUsers = 0;
            using (var pdb = EditionOption.Current.GetPsvDatabase())
            {
                foreach (ADUser user in users)
                {
                    try
                    {
                        ADCustomPropertyCollection dict = user.GetCustomProperties(customPropertyField);
                        // The check only runs when validation is on and a required list is given.
                        // With requiredCustomProperties null, every user passes.
                        if (validateCustomPropertyField && requiredCustomProperties != null && !dict.ContainsKeys(requiredCustomProperties))
                            continue;

                        DirUser obtavelUser = DirUser.Load(user.UserName, user.NTDomainName, DirUser.UserAccountType.Standard, true);
                        // A record with LastEdit set is left as it is unless overrideEditedUsers
                        // is true.
                        if (obtavelUser.LastEdit != null && !overrideEditedUsers)
                            continue;

                        // The second index argument is the user's stored value, so a property
                        // missing from the directory keeps the current setting rather than
                        // clearing it.
                        int? userQuotaMono = (int?)dict["OBTAVEL_Quota_Mono", obtavelUser.UserQuotaMono];
                        int? userQuotaColor = (int?)dict["OBTAVEL_Quota_Color", obtavelUser.UserQuotaColor];
                        int? userQuotaScan= (int?)dict["OBTAVEL_Quota_Scan", obtavelUser.UserQuotaScan];
                        string accountNum = (string)dict["OBTAVEL_AccountID", obtavelUser.AccountNum];
                        string cardId = (string)dict["OBTAVEL_CardID", obtavelUser.CardID];

                        // When AccountNumIsPIN is set, the PIN mirrors the account number and
                        // OBTAVEL_PrintID is ignored.
                        string pin = ObtavelConfig.AccountNumIsPIN ? accountNum : (string)dict["OBTAVEL_PrintID", obtavelUser.PIN];
                        DirUser.UserStatus status = (DirUser.UserStatus)dict["OBTAVEL_Status", obtavelUser.Status];

                        // Stored UserGroups null is compared as an empty string, so null against
                        // an empty group list does not force a save. Every written field must
                        // appear here, or a change to it would be skipped.
                        if (obtavelUser.FQDomainName == user.FQDomainName && obtavelUser.Name == user.DisplayName &&
                            (obtavelUser.UserGroups ?? string.Empty) == user.UserGroups.ToString() && obtavelUser.Email == user.Email &&
                            obtavelUser.UserQuotaMono == userQuotaMono && obtavelUser.UserQuotaColor == userQuotaColor &&
                            obtavelUser.UserQuotaScan == userQuotaScan && obtavelUser.AccountNum == accountNum &&
                            obtavelUser.CardID  == cardId && obtavelUser.PIN == pin && obtavelUser.Status == status)
                            continue;

                        obtavelUser.FQDomainName = user.FQDomainName;
                        obtavelUser.Name = user.DisplayName;
                        obtavelUser.UserGroups = user.UserGroups.ToString();
                        obtavelUser.Email = user.Email;
                        obtavelUser.UserQuotaMono = userQuotaMono;
                        obtavelUser.UserQuotaColor = userQuotaColor;
                        obtavelUser.UserQuotaScan = userQuotaScan;
                        obtavelUser.AccountNum = accountNum;
                        obtavelUser.CardID = cardId;
                        obtavelUser.PIN = pin;
                        obtavelUser.Status = status;

                        // LastSync is stamped only when something changed, since unchanged users
                        // leave the loop earlier.
                        obtavelUser.LastSync = DateTime.Now;
                        obtavelUser.Save();
                        syncedUsers++;
                    }
                    catch (Exception ex)
                    {
                        // Errors are logged per user, so one bad entry does not stop the rest of
                        // the sync.
                        TraceUtil.LogError(ex);
                    }
                }
            }
            return syncedUsers;
        }
    }
}
