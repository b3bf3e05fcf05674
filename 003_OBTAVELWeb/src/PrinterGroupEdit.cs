/*
 * Serves a page for viewing and editing one printer group and the print devices under it, or all
 * devices when the group id is 0. Page_Load reads the request, loads the group record, handles
 * Save or Delete (redirecting on success), applies any bulk command to the devices checked in the
 * list, then writes the edit form, the device list, the sub-groups and the subnets. Membership
 * lives in PrinterGroup rows keyed by ParentP_ID and P_ID, where Status 0 means included and 1
 * means excluded or retired. Groups and devices share the Printer table, told apart by Type 1 and
 * Type 0. The fields iP_ID, iParentP_ID, pg, sMode and sLinkFrom are set during Page_Load and read
 * by the later writing steps, so those steps must run after it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.UI;
using System.Web.UI.WebControls;
using PSVCore;
using OBTAVEL.Common;
using OBTAVEL.Common.Data;

namespace OBTAVEL.Web
{
    public partial class PrinterGroupEdit : PageBase4
    {
        /// <summary>
        /// Used as the post target of the device-list form and passed to wFormTable for the edit
        /// form, so the buttons on this page post back to it.
        /// </summary>
        private const string aspx = "PrinterGroupEdit.aspx";
        /// <summary>
        /// Id of the group being shown; 0 lists all devices. Replaced by GroupP_ID when
        /// cmdEditGroup is posted, and set to the new row's id by SavePrinterGroup after an insert.
        /// </summary>
        int iP_ID;
        /// <summary>
        /// Parent group preselected in the edit form; filled by ReadRequestAndShowForm and read by
        /// wFormPrinterGroupSelectBox. SavePrinterGroup uses its own local of the same name
        /// instead.
        /// </summary>
        int iParentP_ID;
        /// <summary>
        /// Group record for iP_ID, loaded in Page_Load (null stops the page) and reloaded after a
        /// new group is inserted, so UpdateModelsInGroup works on the saved group.
        /// </summary>
        PSVPrinter pg;
        /// <summary>
        /// Request mode: "reload" only calls ReloadPSVData and stops, "addgroup" shows a blank form
        /// for a new group and hides the device list.
        /// </summary>
        string sMode;
        /// <summary>
        /// When this is "discovery", a successful delete redirects to the discovery types form
        /// instead of the group list.
        /// </summary>
        string sLinkFrom;

        /// <summary>
        /// Form field names of the device-list buttons; ProcessSelectedPrinters tests the same
        /// names as string literals, so a rename must change both.
        /// </summary>
        class Names
        {
            public const string cmdDeleteSelected = "cmdDeleteSelected";
            public const string cmdSetActive = "cmdSetActive";
            public const string cmdSetInactive = "cmdSetInactive";
            public const string showInactive = "showInactive";
        }

        /// <summary>
        /// Report counts of each devices.
        /// This is for one printer group.
        /// </summary>
        class CountValues
        {
            /// <summary>
            /// status -> count
            /// </summary>
            Dictionary<int, int> dStatus2Count = new Dictionary<int, int>();

            /// <summary>
            /// Counts one more row for the status, starting its tally at 1 the first time that
            /// status is seen.
            /// </summary>
            public void Add(int status)
            {
                dStatus2Count[status] = dStatus2Count.ContainsKey(status) ? dStatus2Count[status] + 1 : 1;
            }

            /// <summary>
            /// Returns 0 for a status never added, so callers may ask for any status without a key
            /// check; wPrinterList asks for 0, 1 and 2 for its totals.
            /// </summary>
            public int Get(int status)
            {
                return dStatus2Count.ContainsKey(status) ? dStatus2Count[status] : 0;
            }
        }

        /// <summary>
        /// Applies one bulk command to the devices checked in the list. It returns before writing
        /// anything when none of the six command buttons was posted or when no checked id resolves
        /// to a known device. The loop's else-if chain applies only the first matching command to
        /// every device.
        /// </summary>
        void ProcessSelectedPrinters()
        {
            bool cmdSetActive = bq("cmdSetActive");
            bool cmdSetInactive = bq("cmdSetInactive");
            bool cmdDeleteSelected = bq("cmdDeleteSelected");
            bool cmdInclude = bq("cmdInclude");
            bool cmdExclude = bq("cmdExclude");
            bool cmdAddToGroup = bq("cmdAddToGroup");

            if (!cmdSetActive && !cmdSetInactive && !cmdAddToGroup && !cmdExclude && !cmdInclude && !cmdDeleteSelected)
            {
                return;
            }
            List<PSVPrinter> lpSelected = GetSelectedPrinters();
            if (lpSelected.Count == 0)
            {
                return;
            }
            // Group picked in the select box from wSelectPrinterGroup; only cmdAddToGroup uses it,
            // and a 0 or unknown id stops that command with a prompt before any device is touched.
            int iGroupP_ID = qi0("GroupP_ID");

            PSVPrinter pGroup = d.GetPrinter(iGroupP_ID);
            w("<h2>");
            if (cmdAddToGroup)
            {
                if (iGroupP_ID == 0 || pGroup == null)
                {
                    w("<p>Please select a group");
                    return;
                }
                w ("<p>" + StringName(871) + ": " + Server.HtmlEncode(pGroup.Name) );
            } else if (cmdSetActive)
            {
                w("<p>Set Active");
            }
            else if (cmdSetInactive)
            {
                w("<p>Set Inactive");
            }
            else if (cmdInclude)
            {
                w("<p>Include" );
            }
            else if (cmdExclude)
            {
                w("<p>Exclude");
            }else if( cmdDeleteSelected )
            {
                w ("<p>Deleting Selected Print Devices" );
            }
            w("</h2>");


            // Each device is handled in its own try, so one failure is reported through wError and
            // the remaining devices are still processed.
            foreach (PSVPrinter p in lpSelected)
            {
                wf("<h4>Processing: " + p.Title + "...</h4>");
                try
                {
                    if (cmdAddToGroup)
                    {
                        // On a fresh insert AddToGroup also stores the device in pGroup.Printers;
                        // RealodPrinterGroups then moves the state back to DeviceListQueried after
                        // each device.
                        AddToGroup(pGroup, p);
                        RealodPrinterGroups();
                    }
                    else if (cmdExclude || cmdInclude)
                    {
                        // Include and Exclude act on the page's own group iP_ID, not on GroupP_ID,
                        // so they only make sense while a group is shown; the Exclude button is
                        // written only in that case.
                        ChangeInGroupStatus(iP_ID, p, cmdInclude);
                        RealodPrinterGroups();
                    }
                    else if (cmdSetActive)
                    {
                        ChangePrinterStatus(p, PSVPrinter.Statuses.Active);
                    }
                    else if (cmdSetInactive)
                    {
                        ChangePrinterStatus(p, PSVPrinter.Statuses.Inactive);
                    }
                    else if (cmdDeleteSelected)
                    {
                        // Deletion runs inside TryCatch, with the archive helper given wf; the
                        // "Deleted" line follows only when ArchiveAndDeletePrinter returns without
                        // throwing.
                        TryCatch(delegate()
                        {
                            new ArchiveAndDeletePrinters(wf).ArchiveAndDeletePrinter(p, pdbx);
                            w("<p>Deleted: " + p.Title + "</p>");
                        });
                    }
                }
                catch (Exception exc)
                {
                    wError(exc);
                }

            }
            w("<p>All Done.</p>");
            // ReloadPSVData runs once after the whole batch and only for deletion; the other
            // commands rely on the state reset or on the Status set in place.
            if (cmdDeleteSelected)
            {
                ReloadPSVData();
            }
        }

        /// <summary>
        /// Sets the membership row for this group and device to Status 0 when including and 1 when
        /// excluding, and stamps LastUpdate with the current local time as text. When the pair has
        /// no row nothing changes; this never inserts a row.
        /// </summary>
        void ChangeInGroupStatus(int groupP_ID, PSVPrinter p, bool bInclude)
        {
            pdbx.ExecSql("UPDATE [PrinterGroup] SET [STATUS]=" +
                (bInclude ? 0 : 1) + ", [LastUpdate]='" + DateTime.Now.ToString()+"' where ParentP_ID="
                + groupP_ID + " AND P_ID=" + p.P_ID);
        }

        /// <summary>
        /// Adds a membership row linking the device to pGroup. If the insert throws, for any
        /// reason, the pair is set to included instead, which reactivates a row that already
        /// exists. The in-memory pGroup.Printers entry is added only when the insert succeeds.
        /// </summary>
        void AddToGroup(PSVPrinter pGroup, PSVPrinter p)
        {
            try
            {
                pdbx.DotSql.Insert.Tbl("PrinterGroup").LP.Fld("ParentP_ID").CM.Fld("P_ID").RP.Values.LP.Val(pGroup.P_ID).CM.Val(p.P_ID).RP.Exec();
                pGroup.Printers[p.P_ID] = p;
            }
            catch
            {
                ChangeInGroupStatus(pGroup.P_ID, p, true);
            }
        }

        /// <summary>
        /// set Active or set Inactive
        /// </summary>
        /// <param name="p"></param>
        /// <param name="status"></param>
        protected void ChangePrinterStatus(PSVPrinter p, PSVPrinter.Statuses status)
        {
            // Updates the device's Printer row, also forcing Type to 0 so the row stays a device.
            // The in-memory Status is set even when no row matched; "Not updated" is the only sign
            // of that.
            PsvDatabase.SqlParams sp = new PsvDatabase.SqlParams("Printer");
            sp.WhereEq("P_ID", p.P_ID);
            sp.SetEq("Type", 0);
            sp.SetEq("Status", (int)status);
            int n = pdbx.ExecSqlUpdateParams(sp);
            w(n > 0 ? "Updated" : "Not updated");
            p.Status = (int)status;
        }

        /// <summary>
        /// Only moves the state back to PSVData.States.DeviceListQueried; nothing is reloaded here.
        /// </summary>
        void RealodPrinterGroups()
        {
            d.state = PSVData.States.DeviceListQueried;
        }

        /// <summary>
        /// Turns the comma-separated CheckedP_ID values posted by the row check boxes into devices.
        /// Parts that are not integers or not known ids are skipped: "12,x,15" gives devices 12 and
        /// 15 if both exist, and an empty value gives an empty list.
        /// </summary>
        List<PSVPrinter> GetSelectedPrinters()
        {
            string sCheckedP_ID = qs("CheckedP_ID");
            List<PSVPrinter> lpSelected = new List<PSVPrinter>();
            foreach (string sP_ID in sCheckedP_ID.Split(','))
            {
                int P_ID;
                if (int.TryParse(sP_ID, out P_ID))
                {
                    PSVPrinter p = d.GetPrinter(P_ID);
                    if (p != null)
                    {
                        lpSelected.Add(p);
                    }
                }
            }
            return lpSelected;
        }

        /// <summary>
        /// Validates and saves the edit form, inserting a new group when iP_ID is 0 and updating it
        /// otherwise. Checks run in order: no parent cycle (existing groups only), not its own
        /// parent, non-empty name, name not taken. Any failure writes a message and returns false,
        /// so Page_Load redraws the form; success also saves the model list and reloads the data.
        /// </summary>
        public bool SavePrinterGroup()
        {
            string sName = RequestStr("Name").Trim();
            // Parent posted from the form's select box; this local hides the field of the same
            // name.
            int iParentP_ID = qi0("ParentP_ID");
            PSVPrinter pThis = d.GetPrinter(iP_ID);
            PSVPrinter pParent = d.GetPrinter(iParentP_ID);

            // A new group has no descendants to loop back to, so only existing groups go through
            // NotRecursiveGroup.
            if (this.iP_ID != 0 && !PSVData.NotRecursiveGroup(pParent, pThis))
            {
                wc("Invalid Parent Group Selection", "red");
                return false;
            }
            // don't set its own parent.
            if ((this.iP_ID != 0) && (this.iP_ID == iParentP_ID))
            {
                w(StringName(3511));
                return false;
            }

            if (sName == "")
            {
                w(StringName(4097) + "!");
                return false;
            }
            string sLocation = RequestStr("Location");
            string sContact = RequestStr("Contact");
            string sCommunity = RequestStr("Community");
            string sMapFile = RequestStr("MapFile");
            // An empty map choice is stored as a single space, never as an empty string; the
            // change test further down compares against that same value.
            if (sMapFile == "")
            {
                sMapFile = " ";
            }

            // For a new group an empty id string goes to the same-name lookup; any non-zero result
            // means the name is taken and nothing is saved.
            string sThisP_ID = (iP_ID == 0) ? "" : iP_ID.ToString();
            int iP_ID_sameName = OBTAVEL.Common.Database.Tables.PrinterGroup.GetPrinterGroupWithSameName(pdbx, sThisP_ID, sName);
            if (iP_ID_sameName != 0)
            {
                w(StringName(814));
                return false;
            }

            if (this.iP_ID == 0) // new group
            {
                try
                {
                    // The out argument is the iP_ID field itself, so after a successful insert the
                    // page refers to the new group, and pg is then loaded for it.
                    bool bInserted = OBTAVEL.Common.Database.Tables.PrinterGroup.AddNewPrinterGroup(pdbx, sName, sLocation, sContact, sCommunity, sMapFile, iParentP_ID, out iP_ID);

                    if (!bInserted)
                    {
                        w(StringName(4062));
                        return false;
                    }

                    pg = d.GetPrinter(iP_ID);
                }
                catch (Exception e)
                {
                    w("Error: " + e.Message);
                    return false;
                }
            }
            else
            {
                try
                {
                    // The old map file name is read before UpdateDb overwrites it, so it can be
                    // checked for deletion afterwards.
                    string mapFile = GetMapFileName(this.iP_ID);
                    if (this.UpdateDb(sName, sLocation, sContact, sCommunity, sMapFile) == 0)
                    {
                        w(StringName(4062));
                        return false;
                    }

                    // Puts the group under the chosen parent; UpdatePrinterGroup retires its links
                    // to any other parent.
                    this.UpdatePrinterGroup(iParentP_ID, this.iP_ID);
                    // Only when the map file changed: the old image is removed if no active
                    // Printer row still names it. The group's own row already holds the new name
                    // here, so it does not count as a user.
                    if (mapFile != "" && mapFile != sMapFile)
                        DeleteMapFileAfterCheck(mapFile);
                }
                catch (Exception e)
                {
                    w("Error: " + e.Message);
                    return false;
                }
            }
            // Runs for both new and updated groups, once pg points at the saved group.
            UpdateModelsInGroup();
            ReloadPSVData();
            
            return true;
        }
        #region
        /// <summary>
        /// Writes the form values to the Printer row of iP_ID with Type 1, marking it as a group,
        /// and returns the affected row count; SavePrinterGroup treats 0 as failure.
        /// </summary>
        int UpdateDb(string sName, string sLocation, string sContact, string sCommunity, string sMapFile)
        {
            return pdbx.ExecSqlUpdateParams(
                 new PsvDatabase.SqlParams("Printer")
                    .WhereEq("P_ID", iP_ID)
                    .SetEq("Type", 1)
                 .SetEq("Name", sName)
                 .SetEq("Location", sLocation)
                 .SetEq("Contact", sContact)
                 .SetEq("MapFile", sMapFile)
                 .SetEq("Community", sCommunity)
                 .SetEq("LastUpdate", DateTime.Now)
             );
        }

        /// <summary>
        /// Logs the posted ModelsInGroup text for this group under key 4408, the same key wForm
        /// reads back to prefill the field, then passes it with pg to UpdatePrinterGroupModels.
        /// </summary>
        void UpdateModelsInGroup()
        {
            string sModelsIngroup = q("ModelsInGroup");
            VarValLog.SaveVarVal(pdbx, new VarValLog(iP_ID, 4408, sModelsIngroup, DateTime.Now));
            OBTAVEL.Common.PrinterGroup.UpdatePrinterGroupModels(pdbx, d, pg, sModelsIngroup);       
        }
        #endregion

        /// <summary>
        /// Makes iParentP_ID the group's only active parent link. Links of iP_ID to every other
        /// parent get Status 1; then the chosen pair is inserted if it has no row, or set to 0 if
        /// it was inactive. Example: moving group 7 from parent 3 to 5 sets row (3,7) to 1 and
        /// inserts (5,7), or reactivates it if it exists.
        /// </summary>
        void UpdatePrinterGroup(int iParentP_ID, int iP_ID)
        {
            // Stays null when the chosen pair has no row, which selects the insert branch below.
            int? oldStatus = null;
            pdbx.DotSql.Select.Fld("Status").From.Tbl("PrinterGroup").Where.Fld("ParentP_ID").EQ.Val(iParentP_ID).And.Fld("P_ID").EQ.Val(iP_ID).GetReader();
            if (pdbx.Read())
            {
                oldStatus = pdbx.ReadInt0("Status");
            }
            /// clean them up. just mark them not active.
            string sSql = "Update [PrinterGroup] SET [STATUS] = 1, [LastUpdate]='"+DateTime.Now.ToString()
                    + "' where [P_ID]=" + iP_ID + " and [ParentP_ID] <> " + iParentP_ID;
            pdbx.ExecSql(sSql);
                    
            if (!oldStatus.HasValue)
            {
                /// only add it if it does not exist.
                
                    pdbx.ExecSqlInsertParams(
                        new PsvDatabase.SqlParams("PrinterGroup").SetEq("ParentP_ID", iParentP_ID).SetEq("P_ID", iP_ID)
                        .SetEq("LastUpdate", DateTime.Now)
                    );
            }
            else if( oldStatus.Value != 0)
            {
                //make it active if it is not active
                pdbx.DotSql.Update.Tbl("PrinterGroup").Set.Fld("Status").EQ.Int(0).Where.Fld("ParentP_ID").EQ.Int(iParentP_ID).And.Fld("P_ID").EQ.Int(iP_ID).Exec();
            }
        }

        /// <summary>
        /// Soft-deletes a group: its Printer row and every membership row where it is child or
        /// parent get Status 1, and subnets assigned to it get P_ID 0. Returns false with the error
        /// text when any step throws.
        /// </summary>
        bool DeletePrinterGroup(int iP_ID)
        {
            try
            {
                pdbx.DotSql.Update.Tbl("Printer")
                    .Set.Fld("Status").EQ.Val(1).CM.Fld("LastUpdate").EQ.Val(DateTime.Now)
                    .Where.Fld("P_ID").EQ.Val(iP_ID).Exec();

                pdbx.DotSql.Update.Tbl("PrinterGroup")
                    .Set.Fld("Status").EQ.Val(1).CM.Fld("LastUpdate").EQ.Val(DateTime.Now)
                    .Where.Fld("P_ID").EQ.Val(iP_ID).Exec();

                pdbx.DotSql.Update.Tbl("PrinterGroup")
                   .Set.Fld("Status").EQ.Val(1).CM.Fld("LastUpdate").EQ.Val(DateTime.Now)
                   .Where.Fld("ParentP_ID").EQ.Val(iP_ID).Exec();

                pdbx.DotSql.Update.Tbl("Subnet")
                    .Set.Fld("P_ID").EQ.Val(0)
                    .Where.Fld("P_ID").EQ.Val(iP_ID).Exec();
                // The map check runs after the group's own row got Status 1, so that row no longer
                // counts as an active user of the file.
                DeleteMapFileAfterCheck(GetMapFileName(iP_ID));
                return true;
            }
            catch (Exception e)
            {
                w("Error: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Lists names in the maps folder whose lower-cased name contains an image extension after
        /// the first character: "floor.png" is listed, ".png" is not. The break yields each file at
        /// most once even if it contains two extensions.
        /// </summary>
        IEnumerable<string> GetMapFiles()
        {
            string[] extList = { ".gif", ".jpg", ".png", ".bmp" };
            string[] names = Directory.GetFiles(Server.MapPath("maps"));
            for (int i = 0; i < names.Length; i++)
            {
                string name = names[i];
                FileInfo x = new FileInfo(name);
                foreach (string ext in extList)
                {
                    if (x.Name.ToLower().IndexOf(ext) > 0)
                    {
                        yield return x.Name;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// gets the file name of a particular printer (set by p_id)
        /// </summary>
        string GetMapFileName(int p_id)
        {
            /// find the set file name
            pdbx.GetReader("select [MapFile] from [Printer] where [P_ID] = " + p_id);
            // An id with no Printer row gives an empty string, which SavePrinterGroup skips and
            // DeleteMapFileAfterCheck refuses to delete.
            if (!pdbx.Read())
                return "";
            return pdbx.ReadStrE("MapFile");
        }

        /// <summary>
        /// this function will delete a file if it is NOT mapped by any active printer
        /// </summary>
        void DeleteMapFileAfterCheck(string sMapFileName)
        {
            /// check if any active printer uses this file
            string statement = "select count (*) from [Printer] where [MapFile] = '" + (sMapFileName ?? "").Replace("'", "''") + "' And ([Status] = 0 or [Status] IS NULL)";
            // Counts active Printer rows (Status 0 or NULL) that name this file; quotes in the
            // name are doubled so it stays inside the SQL literal.
            Object count = pdbx.ExecSqlScalar(statement);
            if (Convert.ToInt32(count) == 0)      /// there are no printers that uses this, so delete that file
            {
                // Names that are empty or hold characters invalid in a file name, which include
                // directory separators, are never deleted, so only a plain name in the maps folder
                // can reach the delete.
                if (string.IsNullOrEmpty(sMapFileName) || sMapFileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                {
                    return;
                }
                // The trailing separator makes the prefix test below match only paths inside maps
                // itself, not a sibling folder such as maps2.
                string mapsDir = Path.GetFullPath(Server.MapPath("maps")).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                string path = Path.GetFullPath(Path.Combine(mapsDir, sMapFileName));
                // Skips any name whose full path lands outside the maps folder; for example ".."
                // has no invalid characters, but it resolves to the parent folder, which does not
                // start with mapsDir.
                if (!path.StartsWith(mapsDir, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
        }

        #region PAGE LOAD
		/// <summary>
		/// Handles every request in a fixed order: optional reload, loading the group, the Save or
		/// Delete button, bulk device commands, then the form and lists. A failed Save or Delete
		/// falls through, so the page is redrawn below its error message.
		/// </summary>
		protected void Page_Load(object sender, EventArgs e)
        {
            ShowPageHeader(2957);
            sMode = RequestStr("mode");
            if (sMode == "reload")
            {
                ReloadPSVData();
                w("Reloaded Cache");
                return;
            }

            sLinkFrom = RequestStr("linkfrom");
            // The group id comes from P_ID; the edit button below may replace it before the record
            // is loaded.
            iP_ID = qiN("P_ID", null, null, 0).Value;
            // cmdEditGroup is the edit button beside the group select box, so the page switches to
            // the group picked there.
            if( bq( "cmdEditGroup" ))
            {
                iP_ID = qi0 ("GroupP_ID");
            }
            pg = d.GetPrinter(iP_ID);
            // Any id without a record, including a picked GroupP_ID that resolves to nothing,
            // stops the page here before any button is handled.
            if (pg == null)
            {
                wError("Missing ID");
                return;
            }
            /// Button handling
            if (bq("btnSave"))
            {
                if (SavePrinterGroup())
                {
                    w("<p><b>" + StringName(3958) + "</b></p>");
                    Response.Redirect("PrinterGroups.aspx");
                    return;
                }
            }
            else if (bq("btnDelete"))
            {
                if (DeletePrinterGroup(iP_ID))
                {
                    this.ReloadPSVData();
                    if (sLinkFrom == "discovery")
                        Response.Redirect("Discovery.aspx?mode=typesform");
                    else
                        Response.Redirect("PrinterGroups.aspx");
                    return;
                }
            }
            // Bulk commands run after Save and Delete and before the list is written, so the list
            // reflects their changes.
            this.ProcessSelectedPrinters();
            // The form is shown for an existing group or in addgroup mode; in addgroup mode
            // ReadRequestAndShowForm returns false, so only the form is written.
            if (iP_ID != 0 || sMode == "addgroup")
            {
                if (!ReadRequestAndShowForm())
                    return;
            }
            wPrinterList(iP_ID);
            wSubGroups();
            wSubnets();
        }
        #endregion

        /// <summary>
        /// Picks the form's starting values: from the request in addgroup mode, otherwise from pg.
        /// Returns false in addgroup mode so Page_Load stops before the device list.
        /// </summary>
        private bool ReadRequestAndShowForm()
        {
            /////////// Enable new input form, whether for a new group or to edit a group.
            string sName = "";
            string sLocation = "";
            string sContact = "";
            string sMapFile = "";
            string sCommunity = "";

            if (sMode == "addgroup")
            {
                // ParentP_ID comes from the add-group links; an empty value leaves the field as it
                // was, and a non-number makes TryParse set it to 0.
                string id = RequestStr("ParentP_ID");
                if ("" != id)
                    Int32.TryParse(id, out iParentP_ID);
                sName = RequestStr("Name");
                sLocation = RequestStr("Location");
                sContact = RequestStr("Contact");
                sCommunity = RequestStr("Community");
            }
            else
            {
                // A group without a parent keeps iParentP_ID at 0, which selects the top-group
                // option.
                if (pg.pGroup != null)
                {
                    iParentP_ID = pg.pGroup.P_ID;
                }
                sName = pg.Name;
                sLocation = pg.Location;
                sContact = pg.Contact;
                sMapFile = pg.MapFile;
                sCommunity = pg.Community;
            }

            wForm(iP_ID, sName, sLocation, sContact, sMapFile, sCommunity);
            if (sMode == "addgroup")
                return false;
            return true;
        }

        /// <summary>
        /// Lists the direct sub-groups of pg under an add link that opens a new-group form with
        /// this group preset as parent. The link is written even when there are no sub-groups, the
        /// table is not; nothing is written when SubGroups is null.
        /// </summary>
        void wSubGroups()
        {
            if (pg != null)
            {
                if (pg.SubGroups != null)
                {
                    w("<p><b>" + StringName(4090) + "</b>");
                    wDistance();
                    w("<a href='PrinterGroupEdit.aspx?mode=addgroup&ParentP_ID=" + iP_ID + "'>" + SN(2024) + "</a>");

                    if (pg.SubGroups.Count == 0)
                        return;
                    w("<p><table bgcolor='#e0e0e0' border=0 cellspacing=1 cellpadding=1>");
                    w("<tr bgcolor='#f0f0f0'><th>Group Name</th><th>" + StringName(123) + "</th></tr>");

                    foreach (PSVPrinter p in pg.SubGroups.Values)
                    {
                        w("<tr bgcolor=white><td><a href='PrinterGroupEdit.aspx?P_ID=" + p.P_ID + "'>" + Server.HtmlEncode(p.Name)
                            + "</a></td><td>" + Server.HtmlEncode(p.Location) + "</td></tr>");
                    }
                    w("</table>");
                }
            }
        }

        /// <summary>
        /// Writes one link per subnet of pg to its Discovery form, adding " - " and the second
        /// address, and " / " and the mask, only when each is set. The heading appears only when at
        /// least one subnet exists.
        /// </summary>
        void wSubnets()
        {
            if( this.pg != null )
            {
                if(pg.subnets != null)
                {
                    if (pg.subnets.Count > 0)
                    {
                        this.w("<p><b>" + SN(476) + " " + SN(3637) + "</b>");
                        foreach (PSVSubnet subnet in pg.subnets)
                        {
                            this.w("<li><a href='Discovery.aspx?mode=form&id=" + subnet.iSubnetID + "'>" + Server.HtmlEncode(subnet.sAddress) + " " + Server.HtmlEncode(subnet.sAddress) + 
                                ((!string.IsNullOrEmpty(subnet.sAddress2)) ? (" - " + Server.HtmlEncode(subnet.sAddress2)) : "") +
                                ((!string.IsNullOrEmpty(subnet.sMask)) ? (" / " + Server.HtmlEncode(subnet.sMask)) : "") + "</a>");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes the edit form. Hidden P_ID carries 0 for a new group so SavePrinterGroup inserts;
        /// Mode and linkfrom are posted back with the form.
        /// </summary>
        void wForm(int iP_ID, string sName, string sLocation, string sContact, string sMapFile, string sCommunity)
        {
            wFormTable(aspx);
            w("<input type=hidden name='P_ID' id='P_ID' value='" + iP_ID + "'>");
            w("<input type=hidden name='Mode' value='" + Server.HtmlEncode(sMode) + "'>");
            w("<input type=hidden name='linkfrom' value='" + Server.HtmlEncode(sLinkFrom) + "'>");
            wFormInput2("Name", "Name", sName);
            wFormPrinterGroupSelectBox();
            wFormInput2("Location", "Location", sLocation);
            wFormInput2("Contact", "Contact", sContact);
            wTrMapFile(sMapFile);
            ///////////      community string
            w("<tr class='opscolor'><td>" + StringName(1899) + ":</td><td>");
            w("<input name='Community' id='Community' value='" + (sCommunity != null ? Server.HtmlEncode(sCommunity) : "") + "'>");
            w(StringName(4088) + " ; " + StringName(4089) + "!</td></tr>");   /// The community string to be used for access to this group.(Warning: Changes to this item will be applied to devices next time they are accessed.)"
            ///////////      Models in group attribute
            w("<tr class='opscolor'><td>" + StringName(4408) + ":</td><td>");
            // Prefilled with the value UpdateModelsInGroup logged under key 4408 for this group.
            string sModelsIngroup = OBTAVEL.Common.VarValLog.GetVarValue(pdbx, iP_ID, 4408);
            w("<input name='ModelsInGroup' size='50' value='" + Server.HtmlEncode(sModelsIngroup) + "'>");
            w(StringDesc(4408) + "</td></tr>");   /// A list of models in group

            w("<tr class='opscolor'>");
            /// cancel button
            w("<td><input type=button class='menubutton' value='" + StringName(710) + "' onClick='document.location=\"PrinterGroups.aspx\";'></td>");
            w("<td><input class='menubutton' type='submit' name='btnSave' value='  Save  '>");
            // The delete button calls makeSure, which wPrinterList writes later on the same page;
            // wPrinterList always runs outside addgroup mode, the only case where this button
            // appears.
            if (sMode != "addgroup")   // only if it is an existing group.
            {
                w("&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;<input type='submit' class='menubutton' name='btnDelete' value='"
                    + StringName(836) + "' onClick='return makeSure()' align='right'>");
            }
            w("");	// opscolor form
            ///////////
            w("</table><p>");	// border

            w("</form>");
        }

        /// <summary>
        /// Builds the map select from the image files in maps and marks the stored name as
        /// selected; a stored single space matches no file, so the browser shows the first option.
        /// </summary>
        void wTrMapFile(string sMapFile)
        {
            w("<tr class='opscolor'><td>" + StringName(837) + ":</td><td><select name='MapFile'>");   /// Map file
            foreach (var file in GetMapFiles())
            {
                w("<option" + ((file == sMapFile) ? " selected" : "") + ">" + file + "</option>");
            }
            w("</select>");
            w("&nbsp;&nbsp;<input type=button class='menubutton' value='Upload New Map' name='btnUpload' onClick='javascript:Upload();'></td></tr>");
            // the map upload page; it hands the group on to UploadSave, whose Back returns here
            w("<script>function Upload(){ document.location.href='UploadForm.aspx" + (iP_ID != 0 ? "?P_ID=" + iP_ID : "") + "'; }</script>");
        }

        /// <summary>
        /// Writes the device list with view links and bulk command buttons. With a group id it
        /// joins that parent's PrinterGroup rows, excluded ones included; with 0 it reads every
        /// Type 0 device. Only rows whose RS_ID is 0 or NULL are read, then filtered by device
        /// Status for the chosen view.
        /// </summary>
        void wPrinterList(int iGroupP_ID)
        {
            bool bGroupSelected = iGroupP_ID != 0; // current is a group. false means it is all printers.
            bool bShowAll = RequestStr("ShowAll") == "true";
            bool bShowInactive = q("showInactive") == "true";
            // Active view is the default when neither ShowAll nor showInactive is set; if both are
            // set, every status is printed because ShowAll passes all rows.
            bool bShowActive = (!bShowAll && !bShowInactive);
            int iRow = 0;
            // Indexed by device Status: 0 Active, 1 Disabled, 2 Inactive, matching the totals
            // line.
            string[] aMonState = new string[] { "Active", "Disabled", "Inactive" };
            CountValues counts = new CountValues();
            w("<form action=" + aspx + " method=post><br>");
            if (!bShowActive)
            {
                w("<a href='PrinterGroupEdit.aspx?P_ID=" + iGroupP_ID + "' title='" + StringName(4092) + "'>" + SN(2151)+" "+SN(100)+"</a>");
            }
            else
            {
                w("<b>" + SN(2151)+" "+SN(100)+ "</b>");
            }
            wSeparator();
            string s = "Show Inactive";
            if (bShowInactive)
            {
                w("<b>"+s+"</b>");
            }
            else
            {
                w("<a href='PrinterGroupEdit.aspx?P_ID=" + iGroupP_ID + "&showInactive=true'>" + s + "</a>");
            }
            wSeparator();
            if (!bShowAll)
            {
                w("<a href='PrinterGroupEdit.aspx?P_ID=" + iGroupP_ID + "&ShowAll=true' title='" + StringName(4093) + "'> " + SN(1606) + " </a>");
            }
            else
            {
                w("<b>" + SN(1606) + "</b>");
            }
            /// If read only mode do not show the Add menu items
            if (!PsvConfig.ReadOnlyMode || PsvConfig.isBRAVERIA_MPS)
            {
                wSeparator();
                w("<a href=" + (iGroupP_ID == 0 ? "'PrinterForm.aspx'" : "'AddPrinterToGroup.aspx?GroupP_ID=" + iGroupP_ID + "&mode=group'") + ">" + SN(711) + "</a>");
                wSeparator();
                w("<a href=PrinterGroupEdit.aspx?mode=addgroup&ParentP_ID=0>Add Group</a>");
            }
            wSeparator();
            w("<a href=Attr.aspx?mode=edit&P_ID=" + iGroupP_ID + ">" + StringName(3251) + "</a>");
            wSeparator();
            w("<a href=Printers.aspx?GroupP_ID=" + iGroupP_ID + ">" + SN(754) + "</a>");
            wSeparator();
            w("<a href=PrinterGroups.aspx>" + SN(3039) + "</a>");

            // Rows per table: every 20 printed rows the table is closed and the header written
            // again.
            int iCount = 20;
            /// default to all printers. if bGroupSelected is true then we have a different SQL clause
            DotSqlBuilder x = bGroupSelected ?
                pdbx.DotSql.Select.Fld("Printer", "P_ID")
                .CM.Fld("PrinterGroup", "Status").CM.Fld("PrinterGroup", "LastUpdate").From.Tbl("PrinterGroup")
                .InnerJoin.Tbl("Printer").On.Fld("PrinterGroup", "P_ID").EQ.Fld("Printer", "P_ID")
                .Where.Fld("ParentP_ID").EQ.Int(iGroupP_ID).And.Fld("Printer", "Type").EQ.Int(0).And.LP.Fld("Printer", "RS_ID").EQ.Int(0)
                .Or.Fld("Printer", "RS_ID").Is.Null.RP
                 : pdbx.DotSql.Select.Fld("P_ID").From.Tbl("Printer")
                .Where.Fld("Type").EQ.Int(0).And.LP.Fld("Printer", "RS_ID").EQ.Int(0).Or.Fld("Printer", "RS_ID").Is.Null.RP
                .OrderBy.Fld("Address") /// default, order by Address
                ;
            // Group lists sort by LastEdit newest first unless order=asc, or by Address ascending
            // unless order=desc; the all-devices query already orders by Address and only gets
            // Desc added.
            if (bGroupSelected)
            {
                if (this.q("sort") == "LastEdit")
                {
                    x = x.OrderBy.Fld("PrinterGroup", "LastUpdate");
                    if (q("order") != "asc")
                        x = x.Desc;
                }
                else
                {
                    x = x.OrderBy.Fld("Printer", "Address");
                    if (q("order") == "desc")
                        x = x.Desc;
                }
            }
			else
			{
				if (q("order") == "desc")
				{
					x = x.Desc;
				}
			}
			x.GetReader();
            while (pdbx.Read())
            {
                int iP_ID = pdbx.ReadInt0("P_ID");
                PSVPrinter p = d.GetPrinter(iP_ID);
                /// PrinterGroup could say Removed from a group but the Printer table says still belongs to this group.
                //STATUS: this is the status of a printer.
                bool bIsIncludedInGroup = bGroupSelected ? pdbx.ReadInt0("Status") == 0 : true;
                // In the default view a Status 2 device is skipped, showInactive prints only
                // Status 2, and ShowAll prints 0, 1 and 2. Only printed rows are counted.
                bool bPrint = (bShowActive && p.Status == 0) || (bShowAll) || (bShowInactive && p.Status == 2);
                if (bPrint)
                {
                    counts.Add( p.Status );
                    DateTime? dtLastUpdate = bGroupSelected ? pdbx.ReadDtn("LastUpdate") : (DateTime?)null;
                    // With 45 printed rows the header is written at rows 0, 20 and 40, each
                    // earlier table closed first, giving three tables.
                    if ((iRow % iCount) == 0)
                    {
                        if (iRow > 0)
                        {
                            wf("</table>");
                        }
                        wPrinterListHeader(bShowAll, bGroupSelected);
                    }
                    iRow++;
                    wPrinter(iGroupP_ID, bShowAll, aMonState, p, bIsIncludedInGroup, dtLastUpdate);
                }
            }
            // Buttons and totals appear only when at least one row was printed; otherwise only the
            // empty-list message is written.
            if (iRow > 0)
            {
                w("</table>");
                /// If read only mode do not show the buttons
                if (!PsvConfig.ReadOnlyMode || PsvConfig.isBRAVERIA_MPS)
                {
                    // Uses the page's iP_ID field; the loop's local of the same name is out of
                    // scope here.
                    w("<input type=hidden name=p_id value=" + iP_ID + ">");
                    w("<input type=hidden name=ShowAll value='" + Server.HtmlEncode(q("ShowAll")) + "'>");
                    w("<p>Selected: ");
                    w(" <input type=submit name=cmdSetInactive value='Set Inactive' title='Inactive monotiring print devices are not visible and data are not collected. They become Active when discovered again.'>");
                    // Set Active appears only in the show-all view and only when some printed row
                    // has Status 2.
                    if (bShowAll && counts.Get(2) > 0)
                    {
                        w(" <input type=submit name=cmdSetActive value='Set Active'>");
                    }
                    w(" <input type=submit name=cmdDeleteSelected value='Delete Selected' onClick='javascript:return confirm(\"Are you sure you want to delete selected print devices? (no undelete)\")'>");
                    if (iGroupP_ID != 0)
                    {
                        w(" <input type=submit name=cmdExclude title='Exclude from this Group' value='Exclude'>");
                    }
                    wSelectPrinterGroup();
                }
                w("</form>");
                // The totals line is written only for the all-devices view.
                if (iP_ID == 0)
                {
                    w("<p>Total: " + iRow + " print devices" +
                        (bShowAll ? (" Active: " + counts.Get(0)
                        + " Inactive: " + counts.Get(2)
                        + " Disabled: " + counts.Get(1)) : ""));
                }
            }
            else
            {
                w("<p>" + SN(4095));
            }
            string sLocDelete = SN(836);
            w("<SCRIPT LANGUAGE='JavaScript'><!--\r\n function makeSure(s){\r\n txt = '" + sLocDelete + "';" +
"\r\n txt += '\\n" + StringName(4096) + "?'; \r\n return confirm(txt);}\r\n//-->\r\n</SCRIPT>");

        }

        /// <summary>
        /// Writes one table row. Its colour shows exclusion first (beige), then status: white for
        /// 0, light grey for 2, pink otherwise. The columns must match wPrinterListHeader for the
        /// same show-all and group conditions.
        /// </summary>
        void wPrinter(int iGroupP_ID, bool bShowAll, string[] aMonState, PSVPrinter p, bool bIncludedInGroup, DateTime? dtLastUpdate)
        {
            wtrc( !bIncludedInGroup ? "beige" : p.Status == 0 ? "white" : p.Status == 2 ? "#f0f0f0": "#fff0f0");
            w("<td><input type=checkbox name=CheckedP_ID value=" + p.P_ID + "></td>");
            w("<td align=center><a href='PrinterEdit.aspx?P_ID=" + p.P_ID + "&GroupP_ID=" + iGroupP_ID + "'><img src='icons/netprinter16.gif' title='Edit Printer' border=0></a></td>");
            // PJL devices show the address as plain text; others link to http on that address in a
            // new window.
            if (p.Protocol == "PJL")
                wtd(p.Address);
            else
                wtd("<a target='_blank' href='http://" + p.Address + "'>" + p.Address + "</a>");
            wtd(p.Model);
            wtd(p.MACaddress);
            wtd(p.SerialNumber);
            if (bShowAll)
            {
                wtd(p.P_ID);
                // Status indexes aMonState, so only 0, 1 and 2 have a name there.
                wtd(aMonState[p.Status]);
                if (iGroupP_ID != 0)
                {
                    wtd(bIncludedInGroup ? "Included" : "Excluded");
                }
            }
            wtd(DateTimeUtil.DateTimeStr(p.dtStatusUpdated));
            // The last-edit cell is added only when a membership LastUpdate was read, which only
            // group lists do.
            if (dtLastUpdate != null)
            {
                wtd(DateTimeUtil.DateTimeStrN(dtLastUpdate));
            }
            w("");
        }

        /// <summary>
        /// Writes the group select shared by Add to Group and Edit Group. It offers groups (Type 1)
        /// with RS_ID 0 or NULL that resolve to a record with Status 0, ordered by name, with the
        /// current group preselected.
        /// </summary>
        void wSelectPrinterGroup()
        {
            w(" " + SN(833) + ": ");
            w(" <select name=GroupP_ID>");
            pdbx.DotSql.Select.Fld("P_ID").CM.Fld("Name").From.Tbl("Printer")
            .Where.Fld("Type").EQ.Int(1).And.LP.Fld("RS_ID").EQ.Int(0).Or.Fld("RS_ID").Is.Null.RP
            .OrderBy.Fld("Name").GetReader();
            while (pdbx.Read())
            {
                int iP_ID = pdbx.ReadInt0("P_ID");
                PSVPrinter p = d.GetPrinter(iP_ID );
                if (p != null)
                {
                    if (p.Status == 0) /// active groups only
                        w("<option value=" + iP_ID + (iP_ID == this.iP_ID ? " selected" : "") + ">" + pdbx.ReadStrE("Name") + "</option>");
                }
            }
            w("</select>");
            w(" <input type=submit name=cmdAddToGroup value='" + StringName(871) + "'>");
            w(" <input type=submit name=cmdEditGroup value='" + StringName(713) + "'>");
        }

        /// <summary>
        /// Writes the header row; its columns follow the same show-all and group conditions as
        /// wPrinter.
        /// </summary>
        void wPrinterListHeader(bool bShowAll, bool bGroupSelected)
        {
            w("<p><table bgcolor='#e0e0e0' border=0 cellspacing=1 cellpadding=3>");
            w("<tr bgcolor='#f0f0f0'>");
            wth("Select");
            wth(SN(713));
            // The Address link flips the order: it asks for desc unless the current order is desc,
            // so order=desc gives a link with order=asc.
            wth("<a href='PrinterGroupEdit.aspx?P_ID=" + iP_ID + "&sort=Address&order=" + (this.q("order") != "desc" ? "desc" : "asc") + "'>"+SN(715)+"</a>");
            wth(SN(126)); /// printer Model
            wth(SN(4045));    ///       MAC Address
            wth(SN( 3933));	/// Serial Number
            if (bShowAll)
            {
                wth("ID");
                wth(SN( 4046 )); 	/// status:Active/Inactive
                if (bGroupSelected)
                {
                    wth("In Group");
                }
            }
            wth(SN( 3922 ));					/// last update
            if (bGroupSelected)
            {
                // With no order set this link asks for desc, matching the LastEdit default of
                // newest first; a second click then asks for asc.
                wth("<a href='PrinterGroupEdit.aspx?P_ID=" + iP_ID + "&sort=LastEdit&order=" + (q("order") == "desc" ? "asc" : "desc") + "'>"+SN(4173)+"</a>");	/// last edit
            }
            w("");
        }

        /// <summary>
        /// Writes the form's parent row, linking to the parent when pg has one, and a select whose
        /// first option 0 is the top group; wPrinterGroupOption adds options starting from record
        /// 0, with iParentP_ID selected. Returns iParentP_ID.
        /// </summary>
        private int wFormPrinterGroupSelectBox()
        {
            w("<tr class='opscolor'><td>");

            if (pg != null && pg.pGroup != null)
            {
                w("<a href='PrinterGroupEdit.aspx?P_ID=" + pg.pGroup.P_ID + "'>" + StringName(2025) + "</a>");
            }
            else
            {
                w(StringName(2025));
            }
            w("</td><td><select name='ParentP_ID' id='ParentP_ID'><option value=0>" + StringName(1257) + "</option>");   /// (top group)
            PSVPrinter pAll = d.GetPrinter(0);
            wPrinterGroupOption(pAll, iParentP_ID,0);
            w("</select>");
            w("");

            return iParentP_ID;
        }
	}
}
