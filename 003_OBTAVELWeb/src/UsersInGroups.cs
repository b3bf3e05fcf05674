using PSVCore;
using System.Collections.Generic;
using System.Web;

namespace OBTAVEL.Web
{
    public class UsersInGroups
    {
        #region dUser2Groups -> u_id to parent u_id mapping - including u_id = 0 which is psv default

        private static SortedDictionary<int, List<int>> _dUser2Groups = null;

        /// <summary>
        /// takes care of finding what groups each user is part of
        /// - This has separate access to database PER instance since only needs to pull up data once for each web app instance
        /// </summary> 
        private static SortedDictionary<int, List<int>> dUser2Groups
        {
            get
            {
                if (_dUser2Groups == null)
                {
                    SortedDictionary<int, List<int>> _d = new SortedDictionary<int, List<int>>();

                    // All users are always part of the default group, even if nothing returned in the following datareader
                    _d[0] = new List<int>(); // 0 is the default the PSV group

                using (PSVCore.ObtavelDatabase pdb2 = PSVCore.EditionOption.NewPsvDatabase())
                {
                    pdb2.DotSql.Select.All.From.Tbl("UserGroup").GetReader();
                    while (pdb2.Read())
                    {
                        int ParentU_ID = pdb2.ReadInt0("ParentU_ID");
                        int U_ID = pdb2.ReadInt0("U_ID");

                        if (!_d.ContainsKey(U_ID)) _d[U_ID] = new List<int>();
                        _d[U_ID].Add(ParentU_ID);
                        }
                    }
                    _dUser2Groups = _d;
                }
                return _dUser2Groups;
            }
        }

        public static IEnumerable<int> GetGroupsForUser(int U_ID)
        {
            return dUser2Groups[dUser2Groups.ContainsKey(U_ID) ? U_ID : 0];
        }

        public static void Clear() { _dUser2Groups = null; }

        #endregion
    }
}
