#if !NFUCONSOLE
using System;
using System.Collections.Generic;
using System.Linq;
using nsoftware.IPWorks;
using System.Windows.Forms;
using OBTAVEL.Common.Accounting;
using System.DirectoryServices;
using PSVCore;
#endif

namespace OBTAVEL.Common.Accounting
{
#if !NFUCONSOLE
    public class DirUser
    {
        public const string TableName = "DirUser";
        public enum UserStatus { Active = 0, Inactive = 1, enabled = Active, disabled = Inactive }
        public enum UserAccountType { Standard = 0, System = 1, User = Standard, Group = System, Guest = System, DirectoryUser = Standard, LocalUser = System, Username = Standard }

        public static class DbFld
        {
            public const string ID = "ID";
            public const string UserName = "UserName";
            public const string FQDomainName = "FQDomainName";
            public const string NTDomainName = "NTDomainName";
            public const string UserGroups = "UserGroups";
            public const string Name = "Name";
            public const string Email = "Email";
            public const string AccountNum = "AccountNum";
            public const string PIN = "PIN";
            public const string LastPrinting = "LastPrinting";
            public const string LastSync = "LastSync";
            public const string LastEdit = "LastEdit";
            public const string QuotaColor = "QuotaColor";
            public const string QuotaMono = "QuotaMono";
            public const string QuotaScan = "QuotaScan";
            public const string RS_ID = "RS_ID";
            public const string R_ID = "R_ID";
            public const string Status = "Status";
            public const string AccountType = "AccountType";
            public const string CardID = "CardID";
            public const string AccessRights = "AccessRights";
        }

        public static DbField dfID = new DbField(DbFld.ID, DType.Int, 4, false);
        public static DbField dfUserName = new DbField(DbFld.UserName, DType.Str, 255, false);
        public static DbField dfNTDomainName = new DbField(DbFld.NTDomainName, DType.Str, 20, true);
        public static DbField dfFQDomainName = new DbField(DbFld.FQDomainName, DType.Str, 100, true);
        public static DbField dfName = new DbField(DbFld.Name, DType.Str, 255, true);
        public static DbField dfUserGroups = new DbField(DbFld.UserGroups, DType.BigStr, 536870910, true);
        public static DbField[] aFields = new DbField[] { dfID, dfUserName, dfNTDomainName, dfFQDomainName, dfName, dfUserGroups };

        private int _DirUserId;
        private string _UserGroups;
        private Nullable<int> _RS_ID, _R_ID;
        private string _AccessRights;
        private string _PIN;
        private Nullable<int> _QuotaColor;
        private Nullable<int> _QuotaMono;
        private Nullable<int> _QuotaScan;
        private Nullable<int> _UsageColor;
        private Nullable<int> _UsageMono;
        private Nullable<int> _UsageScan;

        public DirUser(string userName, string ntDomainName)
        {
            _DirUserId = -1;
            UserName = userName.Trim();
            NTDomainName = ntDomainName.Trim();
        }

        public DirUser(int dirUserId, string userName, string ntDomainName)
        {
            _DirUserId = dirUserId;
            UserName = userName.Trim();
            NTDomainName = ntDomainName.Trim();
        }

        public DirUser(PsvDatabase pdb)
        {
            _DirUserId = pdb.ReadInt0(DbFld.ID);
            UserName = pdb.ReadStrE(DbFld.UserName);
            NTDomainName = pdb.ReadStrN(DbFld.NTDomainName);
            FQDomainName = pdb.ReadStrN(DbFld.FQDomainName);
            UserGroups = pdb.ReadStrN(DbFld.UserGroups);
            Name = pdb.ReadStrN(DbFld.Name);
            Email = pdb.ReadStrN(DbFld.Email);
            AccountNum = pdb.ReadStrN(DbFld.AccountNum);
            _PIN = pdb.ReadStrN(DbFld.PIN);
            _QuotaColor = pdb.ReadIntN(DbFld.QuotaColor);
            _QuotaMono = pdb.ReadIntN(DbFld.QuotaMono);
            _QuotaScan = pdb.ReadIntN(DbFld.QuotaScan);
            LastPrinting = pdb.ReadDtn(DbFld.LastPrinting);
            LastSync = pdb.ReadDtn(DbFld.LastSync);
            LastEdit = pdb.ReadDtn(DbFld.LastEdit);
            _RS_ID = pdb.ReadIntN(DbFld.RS_ID);
            _R_ID = pdb.ReadIntN(DbFld.R_ID);
            Status = (UserStatus)pdb.ReadInt0(DbFld.Status);
            AccountType = (UserAccountType)pdb.ReadInt0(DbFld.AccountType);
            CardID = pdb.ReadStrN(DbFld.CardID);
            _AccessRights = pdb.ReadStrN(DbFld.AccessRights);
        }


        public int ID { get { return _DirUserId; } }
        public string UserName { get; set; }
        public string NTDomainName { get; set; }
        public string FQDomainName { get; set; }
        public string UserGroups { get { return _UserGroups; } set { _UserGroups = WinJobLog.FormatUserGroups(value); } }
        public Nullable<int> RS_ID { get { return _RS_ID; } set { _RS_ID = value; } }
        public Nullable<int> R_ID { get { return _R_ID; } set { _R_ID = value; } }
        public string NTUserName { get { return string.IsNullOrEmpty(NTDomainName) ? UserName : NTDomainName + "\\" + UserName; } }
        public string Description { get { return string.IsNullOrEmpty(Name) ? NTUserName : NTUserName + " (" + Name + ")"; } }
        public string Name { get; set; }
        public string Email { get; set; }
        public string AccountNum { get; set; }
        public string CardID { get; set; }
        public string AccessRights {
            get { return _AccessRights; }
            set { _AccessRights = value; }
        }
        public bool DoesUserHaveRights(string requestedRight)
        {
            return PSVCore.UserRights.DoesUserHaveRights(_AccessRights, requestedRight);
        }
        public void UpdateUserRights(List<string> lstUserRights)
        {
            _AccessRights = PSVCore.UserRights.UserRightsToString(lstUserRights);
        }
        public string PIN 
        {
            get 
            {
                return PsvConfig.AccountNumIsPIN ? AccountNum : _PIN;
            }
            set
            {
                if (!PsvConfig.AccountNumIsPIN)  _PIN = value;
            }
        }
        public Nullable<DateTime> LastPrinting { get; set; }
        public Nullable<DateTime> LastSync { get; set; }
        public Nullable<DateTime> LastEdit { get; set; }
        public UserStatus Status { get; set; }
        public UserAccountType AccountType { get; set; }
        
        public Nullable<int> QuotaColor { 
            get 
            {
                int nColor;
                return _QuotaColor.HasValue ? _QuotaColor :
                    (int.TryParse(PsvConfig.Read(PSVCore.DDK.Quota_Color_Default), out nColor) ? (Nullable<int>)nColor : default(Nullable<int>));
            }
            set {_QuotaColor = value;}
        }

        public Nullable<int> QuotaMono
        {
            get
            {
                int nMono;
                return _QuotaMono.HasValue ? _QuotaMono :
                    (int.TryParse(PsvConfig.Read(PSVCore.DDK.Quota_Mono_Default), out nMono) ? (Nullable<int>)nMono : default(Nullable<int>));
            }
            set { _QuotaMono = value; }
        }

        public Nullable<int> QuotaScan
        {
            get
            {
                int nScan;
                return _QuotaScan.HasValue ? _QuotaScan :
                    (int.TryParse(PsvConfig.Read(PSVCore.DDK.Quota_Scan_Default), out nScan) ? (Nullable<int>)nScan : default(Nullable<int>));
            }
            set { _QuotaScan = value; }
        }

        // These are only here to allow saving of user-assigned quotas.
        // Normal values returned by QuotaMono will return default quotas if user quotas are not set.
        public Nullable<int> UserQuotaColor { get { return _QuotaColor; } set { _QuotaColor = value; } }
        public Nullable<int> UserQuotaMono { get { return _QuotaMono; } set { _QuotaMono = value; } }
        public Nullable<int> UserQuotaScan { get { return _QuotaScan; } set { _QuotaScan = value; } }

        public int UsageColor { get { if (!_UsageColor.HasValue) LoadUsage(); return _UsageColor.Value;} }
        public int UsageMono { get { if (!_UsageMono.HasValue) LoadUsage(); return _UsageMono.Value;} }
        public int UsageScan { get { if (!_UsageScan.HasValue) LoadUsage();  return _UsageScan.Value; } }

        void LoadUsage()
        {
            using (PsvDatabase pdb = EditionOption.Current.GetPsvDatabase())
            {
                DirUserUsage dirUserUsage = DirUserUsage.Get(pdb, ID);
                _UsageColor = dirUserUsage.Color;
                _UsageMono = dirUserUsage.Mono;
                _UsageScan = dirUserUsage.Scan;
            }
        }

        public static DateTime LatestEdit
        {
            get
            {
                DateTime? latestEdit = DateTime.MinValue;
                using (PsvDatabase pdb = EditionOption.Current.GetPsvDatabase())
                {
                    pdb.DotSql.Select.Max.LP.Fld("LastEdit").RP.As.Fld("LatestEdit").From.Tbl(TableName).GetReader();
                    if (pdb.Read())
                        latestEdit = pdb.ReadDtn("LatestEdit") ?? DateTime.MinValue;
                }
                return latestEdit.Value;
            }
        }

        #region database methods

        public static DbTable GetDbTable(PSVDBType dbtype)
        {
            DbTable dbt = new DbTable(TableName);
            dbt.AddField(DbFld.ID, DType.Int, 4, false);
            dbt.AddField(DbFld.UserName, DType.Str, 255, false);
            dbt.AddField(DbFld.NTDomainName, DType.Str, 20, true);
            dbt.AddField(DbFld.FQDomainName, DType.Str, 100, true);
            dbt.AddField(DbFld.Name, DType.Str, 255, true);
            dbt.AddField(DbFld.UserGroups, DType.Str, PsvDatabase.MaxStringSize(dbtype), true);
            dbt.AddField(DbFld.Email, DType.Str, 255, true);
            dbt.AddField(DbFld.QuotaMono, DType.Int, 4, true);
            dbt.AddField(DbFld.QuotaColor, DType.Int, 4, true);
            dbt.AddField(DbFld.QuotaScan, DType.Int, 4, true);
            dbt.AddField(DbFld.PIN, DType.Str, 30, true);
            dbt.AddField(DbFld.AccountNum, DType.Str, 30, true);
            dbt.AddField(DbFld.LastSync, DType.DTim, 8, true);
            dbt.AddField(DbFld.LastEdit, DType.DTim, 8, true);
            dbt.AddField(DbFld.LastPrinting, DType.DTim, 8, true);
            dbt.AddField(DbFld.RS_ID, DType.Int, 4, true);
            dbt.AddField(DbFld.R_ID, DType.Int, 4, true);
            dbt.AddField(DbFld.Status, DType.Int, 4, true);
            dbt.AddField(DbFld.AccountType, DType.Int, 4, true);
            dbt.AddField(DbFld.CardID, DType.Str, 30, true);
            dbt.AddField(DbFld.AccessRights, DType.Str, 255, true);

            dbt.AddPK(DbFld.ID);
            dbt.AddIndex("UserDomain", true, new List<string>() { DbFld.RS_ID, DbFld.UserName, DbFld.NTDomainName });
            return dbt;
        }

        public static DbTable GetDbTableForPSVAgent()
        {
            DbTable dbt = new DbTable(TableName);
            dbt.AddField(DbFld.ID, DType.Int, 4, false);
            dbt.AddField(DbFld.UserName, DType.Str, 255, false);
            dbt.AddField(DbFld.AccountNum, DType.Str, 30, true);
            dbt.AddField(DbFld.CardID, DType.Str, 30, true);
            dbt.AddField(DbFld.AccessRights, DType.Str, 255, true);
            dbt.AddField(DbFld.Status, DType.Int, 4, true);
            dbt.AddPK(DbFld.ID);
            return dbt;
        }

        public void Save()
        {
            using (PsvDatabase pdb = EditionOption.Current.GetPsvDatabase())
            {
                DirUser dirUser = Load(AccountNum, ID, pdb);

                if (dirUser != null)
                    throw new InvalidOperationException(String.Format(
                        "Cannot save directory user \"{0}\".  The Account ID must be unique and \"{1}\" has already be assigned to \"{2}\".",
                        NTUserName, AccountNum, dirUser.NTUserName));

                if (ID > 0)
                { // Do Update
                    pdb.Update(TableName, DbFldsAndVals(null)).Where.Fld(DbFld.ID).EQ.Int(ID).Exec();
                }
                else
                { // Do Insert
                    int newId = pdb.GetNextID(TableName, DbFld.ID);
                    pdb.Insert(TableName, DbFldsAndVals(newId)).Exec();
                    _DirUserId = newId;
                }
            }
        }

        public static DirUser Load(int id)
        {
            DirUser dirUser = null;
            using (PsvDatabase pdb = EditionOption.Current.GetPsvDatabase())
            {
                SelectDirUser(pdb).Where.Fld(DbFld.ID).EQ.Val(id).GetReader();
                if (pdb.Read()) dirUser = new DirUser(pdb);
            }
            return dirUser;
        }

        public static DirUser Load(string accountId, int excludeDirUserId, PsvDatabase pdb)
        {
            DirUser dirUser = null;
            SelectDirUser(pdb).Where.Fld(DbFld.AccountNum).EQ.Val(accountId).And.Fld(DbFld.ID).NE.Int(excludeDirUserId)
                .And.LP.Fld(DbFld.RS_ID).EQ.Int(0).Or.Fld(DbFld.RS_ID).Is.Null.RP.GetReader();
            if (pdb.Read()) dirUser = new DirUser(pdb);
            return dirUser;
        }

        /// <summary>
        /// Loads a directory user from the database matching the given userName parameter.
        /// If a match is not found and creation is requested, a new one is created and saved in the database.
        /// </summary>
        /// <param name="userName">The userName to match.</param>
        /// <param name="accountType">If a new directory user is created because a match was not found, assign this user type to the new object.</param>
        /// <param name="createIfNotExists">Set this to true if you want to create a new DirUser if the
        /// lookup fails to find a record with the given userName parameter.</param>
        /// <returns>The DirUser found in the database matching the given userName parameter or a newly
        /// created one if a match was not found. If a match is not found and createIfNotExists is set to
        /// false, null is returned.</returns>
        public static DirUser Load(string userName, UserAccountType accountType, bool createIfNotExists)
        {
            if (string.IsNullOrEmpty(userName)) return Load(string.Empty, string.Empty, accountType, createIfNotExists);

            string[] nameParts = userName.Split(new char[] { '\\' }, 2);
            if (nameParts.Length > 1) return Load(nameParts[1].Trim(), nameParts[0].Trim(), accountType, createIfNotExists);
            else return Load(nameParts[0].Trim(), string.Empty, accountType, createIfNotExists);
        }

        /// <summary>
        /// Loads a directory user from the database matching the given parameters.
        /// If a match is not found and creation is requested, a new one is created and saved in the database.
        /// </summary>
        /// <param name="userName">The userName to match.</param>
        /// <param name="ntDomainName">The domain name to match.</param>
        /// <param name="createIfNotExists">Set this to true if you want to create a new DirUser if the
        /// lookup fails to find a record with the given userName and domain name parameters.</param>
        /// <param name="accountType">If a new directory user is created because a match was not found, assign this user type to the new object.</param> 
        /// <returns>The DirUser found in the database matching the given userName and ntDomainName parameters
        /// or a newly created one if a match was not found. If a match is not found and createIfNotExists is
        /// set to false, null is returned.</returns>
        public static DirUser Load(string userName, string ntDomainName, Nullable<UserAccountType> accountType, bool createIfNotExists)
        {
            if (createIfNotExists && accountType == null)
                throw new ArgumentNullException("accountType", "The accountType cannot be null if createIfNotExists is set to true.");

            userName = (userName ?? string.Empty).Trim();
            ntDomainName = userName.Length == 0 ? string.Empty : (ntDomainName ?? string.Empty).Trim(); ;
            DirUser dirUser = null;
            using (PsvDatabase pdb = EditionOption.Current.GetPsvDatabase())
            {
                SelectDirUser(pdb).Where.Fld(DbFld.UserName).EQ.LTrim.LP.RTrim.LP.Val(userName).RP.RP
                    .And.Fld(DbFld.NTDomainName).EQ.LTrim.LP.RTrim.LP.Val(ntDomainName).RP.RP.GetReader();
                if (pdb.Read()) dirUser = new DirUser(pdb);      // DirUser found in database.  Return it.
                else if (createIfNotExists)                      // DirUser not found in database.  If requested create new one.
                {
                    dirUser = new DirUser(userName, ntDomainName);
                    dirUser.AccountType = accountType.Value;
                    dirUser.Save();
                }
            }
            return dirUser;
        }

        public static IEnumerable<DirUser> Load()
        {
            return Load(false);
        }
        public static IEnumerable<DirUser> Load(bool includeUndefinedUser)
        {
            using (PsvDatabase pdb = EditionOption.Current.GetPsvDatabase())
            {
                DotSqlBuilder dsb = SelectDirUser(pdb);
                if (!includeUndefinedUser) dsb.Where.LTrim.LP.RTrim.LP.Fld(DbFld.UserName).RP.RP.NE.Val(string.Empty);
                
                dsb.OrderBy.Fld(DbFld.NTDomainName).CM.Fld(DbFld.UserName).GetReader();
                while (pdb.Read())
                    yield return new DirUser(pdb);
            }
        }

        static DotSqlBuilder SelectDirUser(PsvDatabase pdb)
        {
            return pdb.DotSql.Select.Fld(DbFld.ID).CM.Fld(DbFld.UserName)
                .CM.Fld(DbFld.NTDomainName).CM.Fld(DbFld.FQDomainName).CM.Fld(DbFld.UserGroups).CM.Fld(DbFld.Name)
                .CM.Fld(DbFld.Email).CM.Fld(DbFld.AccountNum).CM.Fld(DbFld.PIN)
                .CM.Fld(DbFld.QuotaColor).CM.Fld(DbFld.QuotaMono).CM.Fld(DbFld.QuotaScan)
                .CM.Fld(DbFld.LastPrinting).CM.Fld(DbFld.LastSync).CM.Fld(DbFld.LastEdit).CM.Fld(DbFld.RS_ID).CM.Fld(DbFld.R_ID)
                .CM.Fld(DbFld.Status).CM.Fld(DbFld.AccountType).CM.Fld(DbFld.CardID).CM.Fld(DbFld.AccessRights)
                .From.Tbl(TableName);
        }

        object[] DbFldsAndVals(int? id)
        {
            List<object> fldsAndVals = new List<object>() { DbFld.UserName, UserName, DbFld.NTDomainName, NTDomainName,
                DbFld.FQDomainName, FQDomainName, DbFld.UserGroups, _UserGroups,
                DbFld.Name, Name, DbFld.Email, Email,
                DbFld.AccountNum, AccountNum, DbFld.PIN, _PIN,
                DbFld.QuotaColor, _QuotaColor, DbFld.QuotaMono, _QuotaMono, DbFld.QuotaScan, _QuotaScan,
                DbFld.LastPrinting, LastPrinting, DbFld.LastSync, LastSync, DbFld.LastEdit, LastEdit,
                DbFld.RS_ID, RS_ID, DbFld.R_ID, R_ID, DbFld.Status, (int)Status, DbFld.AccountType, (int)AccountType,
                DbFld.CardID, CardID, DbFld.AccessRights, AccessRights
            };

            if (id.HasValue)
            {
                fldsAndVals.Add(DbFld.ID);
                fldsAndVals.Add(id.Value);
            }
        
            return fldsAndVals.ToArray();
        }

        #region Legacy methods for querying IDs
        public static IEnumerable<int> GetIds(string userName)
        {
            using (PsvDatabase pdb = EditionOption.Current.GetPsvDatabase())
            {
                pdb.DotSql.Select.Fld(DbFld.ID).From.Tbl(TableName).Where.Fld(DbFld.UserName).AddSql(" LIKE ").Val("%" + userName + "%")
                    .OrderBy.Fld(DbFld.NTDomainName).CM.Fld(DbFld.UserName).GetReader();
                while (pdb.Read())
                    yield return pdb.ReadInt0(DbFld.ID);
            }
        }
        #endregion



        #endregion
    }
#endif
}
