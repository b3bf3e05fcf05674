/*
 * Manages which users hold each of a fixed set of feature keys. The grants for a key are stored in
 * PsvConfig as a comma-separated list of U_IDs. Page_Load writes the header, loads the active
 * users, applies an add (cmdAdd) or a remove (cmd=remove) through Save, and then renders a table
 * of current grants with an add row below it. HasAppAccess tests whether the session's U_ID
 * appears in a key's list.
 */
using PSVCore;
using OBTAVEL.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace OBTAVEL.Web
{
    public class Features : PageBase4
    {

        #region features
        /// <summary>
        /// Only these keys are listed, offered for adding or accepted by Save. Any other key in a
        /// request is ignored.
        /// </summary>
        private int[] keys = new int[] { 
            4702,
            4104,
            3902,
            4813,
            4058,
            3015
        };
        #endregion

        #region Page_Load
        protected void Page_Load(object sender, EventArgs e)
        {
            TryCatch(delegate()
            {
                ShowPageHeader(1880);
                ReadUsers();
                // ReadUsers must run first because both the grant list and the user list read
                // dUsers and lUsers. Save runs before ShowForm so the table already shows the
                // change.
                if (bq("cmdAdd"))
                {
                    Save(true);
                }
                else if (q("cmd") == "remove")
                {
                    Save(false);
                }
                ShowForm();
            });
        }
        #endregion

        #region methods
        /// <summary>
        /// type 0 is a single user. Any other type is shown with the label "[Group]".
        /// </summary>
        private class DbUser
        {
            public int u_id, type;
            public string name, username;
            public string userNameGroup
            {
                get
                {
                    return type == 0 ? username : "[Group]";
                }
            }
        }

        /// <summary>
        /// dUsers resolves the ids stored in config, and lUsers keeps the name order from ReadUsers
        /// for the dropdown.
        /// </summary>
        private Dictionary<int, DbUser> dUsers = new Dictionary<int, DbUser>();
        private List<DbUser> lUsers = new List<DbUser>();

        /// <summary>
        /// Keys 4167 and 4177 are checked against the grant list of 4104.
        /// </summary>
        public static bool HasAppAccess(int key)
        {
            if (key == 4167 || key == 4177)
                key = 4104;

            string full = PsvConfig.Read(key);
            if (String.IsNullOrEmpty(full)) return false;

            // With no U_ID in the session, or no list stored for the key, the answer is false.
            object U_ID = HttpContext.Current.Session["U_ID"];
            if (U_ID == null) return false;

            // The commas on both sides force whole-id matches. For example ",5,12," contains
            // ",12," but not ",1,", so user 1 does not match 12.
            full = "," + full + ",";
            if (full.Contains("," + U_ID + ",")) return true;

            return false;
        }
        #endregion

        #region ShowForm

        private void ShowForm()
        {
            w("<form action=features.aspx method=post>");
            wTable();
            wtr("#f0f0f0");
            wth("Feature");
            wth("User");
            wth("Action");
            wtr_();
            wTrList();
            wTrAdd();
            wtable_();
            w("</form>");
        }

        /// <summary>
        /// Writes one row per stored grant. Ids that do not parse, or that are not active users in
        /// dUsers, are skipped here but stay in the stored list.
        /// </summary>
        private void wTrList()
        {
            foreach (int key in keys)
            {
                string ddk = SN(key);

                string value = PsvConfig.Read(key);
                if (String.IsNullOrEmpty(value)) continue;

                foreach (string U_ID_str in value.Split(','))
                {
                    int U_ID;
                    if (!int.TryParse(U_ID_str, out U_ID)) continue;
                    if (!dUsers.ContainsKey(U_ID)) continue;

                    DbUser user = dUsers[U_ID];

                    wtr(true);
                    wtd(ddk);
                    wtd(HttpUtility.HtmlEncode(user.userNameGroup + " : " + user.name));

                    // col - remove button
                    wtd("<input type=button value=Remove onClick=\"document.location='features.aspx?cmd=remove&key=" + key + "&u_id=" + U_ID + "'\">");
                    wtr_();
                }
            }
        }

        /// <summary>
        /// The key list offers every entry of keys. The user list offers only single users taken
        /// from lUsers.
        /// </summary>
        private void wTrAdd()
        {
            wtr(true);

            w("<td><select name=key>");
            w("<option></option>");
            foreach (int key in keys)
            {
                string ddk = SN(key);
                w("<option value=" + key + ">" + ddk + "</option>");
            }
            w("</select></td>");

            w("<td><select name=u_id>");
            w("<option></option>");
            foreach (DbUser user in lUsers)
            {
                if (user.u_id == 1) continue; // admin
                if (user.u_id == 48) continue; // guest
                if (user.type != 0) continue; // group
                w("<option value=" + user.u_id + ">" + HttpUtility.HtmlEncode(user.userNameGroup + " : " + user.name) + "</option>");
            }
            w("</select></td>");

            w("<td><input type=submit name=cmdAdd value='" + "Add" + "'></td>");

            wtr_();
        }
        #endregion

        #region Save, ReadUsers
        private void Save(bool add)
        {
            int U_ID = qi0("u_id");
            int key = qi0("key");
            // A non-positive U_ID, or a key that is not in keys, changes nothing.
            if (U_ID <= 0 || !keys.Contains(key)) return;

            string value = "," + PsvConfig.Read(key) + ",";

            if (add)
            {
                // Adding: stored "5,12" plus U_ID 7 becomes ",5,12,7", trimmed to "5,12,7". An
                // empty list becomes ",,7", trimmed to "7". An id already present returns without
                // saving.
                if (value.IndexOf("," + U_ID + ",") >= 0) return;
                value += U_ID;
                value = value.Trim(',');
            }
            else
            {
                if (value.IndexOf("," + U_ID + ",") < 0) return;
                // Removing: ",5,7,12," with ",7," replaced by "," gives ",5,12,", which trims to
                // "5,12".
                value = value.Replace("," + U_ID + ",", ",");
                value = value.Trim(',');
            }

            PsvConfig.Save(key, value);
        }

        /// <summary>
        /// Loads users ordered by Name and keeps only those with Status 0. A repeated U_ID
        /// overwrites its dUsers entry but appears twice in lUsers.
        /// </summary>
        private void ReadUsers()
        {
            pdbx.DotSql.Select.All.From
            .Tbl("User")
            .OrderBy.Fld("Name")
            .GetReader();

            while (pdbx.Read())
            {
                if (pdbx.ReadInt0("Status") != 0) continue;

                DbUser user = new DbUser
                {
                    u_id = pdbx.ReadInt0("U_ID"),
                    type = pdbx.ReadInt0("Type"),
                    username = pdbx.ReadStrN("Username"),
                    name = pdbx.ReadStrN("Name"),
                };
                dUsers[user.u_id] = user;
                lUsers.Add(user);
            }
        } 
        #endregion
    }
}
