/*
 * Defines access right names and a check against a comma-joined rights string, plus a directory
 * user record loaded from the DirUser table by account number or card id. An empty rights string
 * grants every right, "NONE" grants none, and otherwise a right is granted when the string
 * contains it.
 */
using System;

using PSVCore;
using System.Collections.Generic;

namespace PSVCore {
    public static class UserRights {
        public const string PRINT = "PRINT";
        public const string COLOR = "COLOR";
        public const string SCANTOEMAIL = "SCANTOEMAIL";
        public const string SCANTOSERVER = "SCANTOSERVER";
        public const string SCANTOUSBMEMORY = "SCANTOUSBMEMORY";
        public const string FAX = "FAX";
        public const string NO_ACCESS = "NONE";

        /// <summary>
        /// For example, "PRINT,FAX" with FAX gives true, null or "" gives true, and "NONE" gives
        /// false.
        /// </summary>
        public static Boolean DoesUserHaveRights(String AccessRights, String RequestedRight) {
            if (String.IsNullOrEmpty(AccessRights))
                return true;

            if (AccessRights == NO_ACCESS)
                return false;

            if (AccessRights.ContainsInv(RequestedRight))
                return true;

            return false;

        }

        public static String UserRightsToString(List<string> lstUserRights) {
            // A null or empty list becomes "NONE", so it is read back as denying all rights rather
            // than granting all.
            if (lstUserRights == null ||
                lstUserRights.Count == 0)
                return NO_ACCESS;
            else
                return String.Join(",", lstUserRights.ToArray());

        }
    }

    public class DirUser1 {

        public int ID;
        public string CardID;
        public string AccountID;
        public String AccessRights;
        public string UserName;

        /// <summary>
        /// A user with empty AccessRights has every right.
        /// </summary>
        public Boolean DoesUserHaveRights(string requestedRight) {
            return UserRights.DoesUserHaveRights(AccessRights, requestedRight);
        }

        /* Static */

        public static DirUser1 LoadDirUserFromAccountID(PsvDatabase pdb, string AccountID) {

            // Returns null when no row matches or the query fails (the error is logged); if
            // several rows match, the first is used.
            DirUser1 dirUser = null;

            try {
                pdb.DotSql.Select
                    .All.From.Tbl("DirUser")
                    .Where.Fld("AccountNum").EQ.Val(AccountID)
                    .GetReader();

                if (pdb.Read()) {
                    dirUser = new DirUser1() {
                        ID = pdb.ReadInt0("ID"),
                        UserName = pdb.ReadStrE("UserName"),
                        AccountID = pdb.ReadStrE("AccountNum"),
                        CardID = pdb.ReadStrE("CardID"),
                        AccessRights = pdb.ReadStrE("AccessRights"),
                    };

                }
            }
            catch (Exception e) {
                TraceUtil.LogError(e);
            }

            return dirUser;
        }

        public static DirUser1 LoadDirUserFromCardID(PsvDatabase pdb, string CardID) {

            // Returns null when no row matches or the query fails (the error is logged); if
            // several rows match, the first is used.
            DirUser1 dirUser = null;

            try {
                pdb.DotSql.Select
                    .All.From.Tbl("DirUser")
                    .Where.Fld("CardID").EQ.Val(CardID)
                    .GetReader();

                if (pdb.Read()) {
                    dirUser = new DirUser1() {
                        ID = pdb.ReadInt0("ID"),
                        UserName = pdb.ReadStrE("UserName"),
                        AccountID = pdb.ReadStrE("AccountNum"),
                        CardID = pdb.ReadStrE("CardID"),
                        AccessRights = pdb.ReadStrE("AccessRights"),
                    };
                }
            }
            catch (Exception e) {
                TraceUtil.LogError(e);
            }

            return dirUser;
        }
    }
}
