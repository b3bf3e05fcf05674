/*
 * Keeps an in-memory cache of the printers, printer groups, group memberships and subnets of one
 * region, read from the Printer, PrinterGroup and subnet tables. LoadPrinters drives a full
 * reload. It resets the derived caches, reads the printer rows under a synthetic "All" group with
 * P_ID 0, loads variable values for active devices and marks long-silent devices inactive. It then
 * builds group membership and exclusions, attaches subnets to groups, rolls subgroup printers up
 * into their parents and sorts subgroups. The dPrinters getter starts such a reload whenever state
 * is neither Valid nor Loading. The query properties and lookups all read from that dictionary,
 * and some build lazily cached indexes that the next load clears.
 */
global using PSVData = OBTAVEL.Common.OBTAVELData;
global using PSVSubnet = OBTAVEL.Common.OBTAVELSubnet;
using PSVCore;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace OBTAVEL.Common
{
    /// <summary>
    /// Property bag describing one region; it has no behaviour of its own.
    /// </summary>
    public class RegionData
    {
        public int RegionID { get; set; }
        public string RegionName { get; set; }
        public string HomePageUrl { get; set; }
        public int LanguageID { get; set; }
        public string SuppliesID { get; set; }
    }

    /// <summary>
    /// One row of the subnet table, filled by LoadSubnets; iGroupID holds the P_ID of the group
    /// that LoadSubnets adds this subnet to.
    /// </summary>
    public class OBTAVELSubnet
    {
        public int iSubnetID;
        /// <summary>
        /// Read from the P_ID column; LoadSubnets first resets it to 0 in the database for subnets
        /// whose group is a deleted group, so such subnets attach to the "All" group.
        /// </summary>
        public int iGroupID;
        public string sName;
        public string sProtocol;
        public string sAddress;     // Network Address
        public string sMask;        // Subnet Mask
        public string sAddress2;    // Last IP in Subnet Range
        public string sSegment;

        /// <summary>
        /// DateTime.MinValue is treated as "no discovery recorded".
        /// </summary>
        public DateTime   dtLastDiscovery = DateTime.MinValue;
        /// <summary>
        /// Returns an empty string for the MinValue marker instead of formatting it; other values
        /// use the current culture's default format.
        /// </summary>
        public string     sLastDiscovery()
        {
            if (DateTime.MinValue == dtLastDiscovery)
                return "";

            return dtLastDiscovery.ToString();
        }
    }

    /// <summary>
    /// Instances come only from NewOBTAVELData because the constructor is private, and each
    /// instance holds the data of one RS_ID.
    /// </summary>
    public class OBTAVELData : CommonBase
    {
        /// <summary>
        /// Multiplier that packs a (parent, child) P_ID pair into one int key for dGroupExlude:
        /// parent 3 and child 17 give 3 * 65536 + 17 = 196625. Keys stay distinct only while child
        /// P_IDs are below 65536.
        /// </summary>
        const int maxP_ID = 65536;

        /// <summary>
        /// Load2 and DeviceListQueried are aliases, so they compare equal to Old and GroupsOld. Any
        /// value other than Valid or Loading makes the next dPrinters access reload everything.
        /// </summary>
        public enum States
        {
            Empty,
            Valid,
            Old,
            GroupsOld,
            Loading,
            Load2 = Old,    // read all the tables again
            DeviceListQueried = GroupsOld
        }

        /// <summary>
        /// Set to Loading at the start of LoadPrinters and to Valid at its end. If a load step
        /// throws, it stays Loading, and dPrinters then returns whatever was built so far without
        /// retrying.
        /// </summary>
        public States state;

        // Region ID = 0 for Main and Non regional data 
        public int  _RS_ID = 0;
        /// <summary>
        /// Read-only view of _RS_ID; a value of 0 also matches rows whose RS_ID is NULL in the
        /// queries below.
        /// </summary>
        public int RS_ID
        {
            get { return _RS_ID; }
        }

        /// <summary>
        /// Keyed by P_ID; key 0 holds the synthetic "All" group after a load. Values can be null
        /// because GetPrinter caches the null returned for an ID missing from the database, which
        /// is why the enumerators skip nulls.
        /// </summary>
        SortedDictionary<int, OBTAVELPrinter> _dPrinters;   // P_ID -> Printer Entity
        /// <summary>
        /// Reloads with a fresh connection when the cache is stale. Loading is excluded so that
        /// reads made during a load (SortSubgroupsByName, LoadPrinterGroups) get the dictionary
        /// being built instead of starting a nested load.
        /// </summary>
        public SortedDictionary<int, OBTAVELPrinter> dPrinters
        {
            get
            {
                if (state != States.Valid && state != States.Loading)
                {
                    LoadPrinters(null, true);
                }
                return _dPrinters;
            }
        }

        /// <summary>
        /// Also true for an ID that GetPrinter cached as null after a failed database lookup.
        /// </summary>
        public bool HasPrinter(int P_ID)
        {
            return dPrinters.ContainsKey(P_ID);
        }

        /// <summary>
        /// Subnets keyed by subnet ID; replaced by a new dictionary on every LoadSubnets call.
        /// </summary>
        public Dictionary<int, OBTAVELSubnet> dSubnets;

        /// <summary>
        /// Printers read with any non-active status during the last load; IsPrinterDeleted searches
        /// only this list.
        /// </summary>
        List<OBTAVELPrinter> lDeletedPrinters;
        /// <summary>
        /// Address index built on first use by dAddress2Printer and discarded by
        /// ClearAddress2Printer.
        /// </summary>
        SortedDictionary<string, OBTAVELPrinter> _dAddress2Printer = null;
        /// <summary>
        /// Cache behind ActiveGroupsAndPrintersSorted; it is reset only by LoadPrinters.
        /// </summary>
        SortedDictionary<string, OBTAVELPrinter> sdGroupsPrinterTitles2OBTAVELPrinter = null;
        /// <summary>
        /// Set of packed (parent, child) keys for PrinterGroup rows with deleted status; the value
        /// is always 1, and only key presence is checked.
        /// </summary>
        SortedDictionary<int, int> dGroupExlude;
        int minGP_ID = -1;

        /// <summary>
        /// Loads everything immediately on the caller's connection, which is not disposed here.
        /// </summary>
        private OBTAVELData(int RS_ID, ObtavelDatabase pdb)
        {
            _RS_ID = RS_ID;
            LoadPrinters(pdb, true);
        }

        public static OBTAVELData NewOBTAVELData(int RS_ID, ObtavelDatabase pdb)
        {
            return new OBTAVELData(RS_ID, pdb);
        }

        /// <summary>
        /// On a miss, opens a temporary database connection, reads the single row and caches the
        /// result even when it is null, so later lookups of an unknown ID return null without
        /// querying again.
        /// </summary>
        public OBTAVELPrinter GetPrinter(int iP_ID)
        {
            if (!dPrinters.ContainsKey(iP_ID))
            {
                using (var pdb = EditionOption.NewPsvDatabase())
                {
                    dPrinters[iP_ID] = GetPrinterFromDb(iP_ID, pdb);
                }
            }

            return dPrinters[iP_ID];
        }

        /// <summary>
        /// Same as the overload above, but it uses and leaves open the caller's connection.
        /// </summary>
        public OBTAVELPrinter GetPrinter(int P_ID, ObtavelDatabase pdb)
        {
            if (!dPrinters.ContainsKey(P_ID))
            {
                dPrinters[P_ID] = GetPrinterFromDb(P_ID, pdb);
            }

            return dPrinters[P_ID];
        }


        /// <summary>
        /// Queries one Printer row by P_ID and returns null when none exists. It passes null as the
        /// existing object to ReadPrinter and does not touch the cache.
        /// </summary>
        public OBTAVELPrinter GetPrinterFromDb(int iP_ID, ObtavelDatabase pdb)
        {
            pdb.DotSql.Select.All.From.Tbl("Printer").Where.Fld("P_ID").EQ.Int(iP_ID).GetReader();
            if (!pdb.Read())
                return null;

            return OBTAVELPrinter.ReadPrinter(pdb, null);
        }

        /// <summary>
        /// Built from dPrinters on first use. Entries with an empty address are skipped. When
        /// several printers share an address, the one with the highest P_ID wins, because the
        /// source dictionary enumerates in ascending P_ID order: P_IDs 5 and 9 with the same
        /// address leave 9.
        /// </summary>
        SortedDictionary<string, OBTAVELPrinter> dAddress2Printer
        {
            get
            {
                if (_dAddress2Printer == null)
                {
                    _dAddress2Printer = new SortedDictionary<string, OBTAVELPrinter>();
                    foreach (var p in dPrinters.Values)
                    {
                        if (p != null && !string.IsNullOrEmpty(p.Address))
                            _dAddress2Printer[p.Address] = p;
                    }
                }
                return _dAddress2Printer;
            }
        }

        /// <summary>
        /// Returns null for an address not in the index.
        /// </summary>
        public OBTAVELPrinter GetPrinterByAddress(string address)
        {
            if (!dAddress2Printer.ContainsKey(address)) 
                return null;
            return dAddress2Printer[address];
        }

        /// <summary>
        /// Called at the start of each load so the index is rebuilt from the newly read printers.
        /// </summary>
        void ClearAddress2Printer()
        {
            _dAddress2Printer = null;
        }

        /// <summary>
        /// Looks the group up through GetPrinter, so an unknown group ID costs one database query;
        /// it returns false when the group is not found.
        /// </summary>
        public bool GroupContainsPrinter(int iGroupP_ID, int iP_ID)
        {
            var pg = GetPrinter(iGroupP_ID);
            return pg != null ? pg.ContainsPrinter(iP_ID) : false;
        }



        /// <summary>
        /// Yields every non-null cached entry in P_ID order, including the synthetic group 0.
        /// </summary>
        public IEnumerable<OBTAVELPrinter> AllPritnerItems
        {
            get
            {
                foreach (var p in dPrinters.Values)
                {
                    if (p != null)
                        yield return p;
                }
            }
        }

        /// <summary>
        /// Lazy filter over AllPritnerItems keeping only entries of the printer type, whatever
        /// their status.
        /// </summary>
        public IEnumerable<OBTAVELPrinter> AllPrintDevices
        {
            get
            {
                foreach (var p in AllPritnerItems)
                {
                    if (p.Type == OBTAVELPrinter.iTypePrinter)
                        yield return p;
                }
            }
        }

        public IEnumerable<OBTAVELPrinter> AllPrintDevicesSortedByAddress
        {
            get
            {
                var sd = new SortedDictionary<string, OBTAVELPrinter>(StringComparer.InvariantCultureIgnoreCase);
                foreach (var p in AllPritnerItems)
                {
                    if (p.Type == OBTAVELPrinter.iTypePrinter)
                        sd[p.Address + "|" + p.P_ID] = p;
                }
                return sd.Values;
            }
        }


        /// <summary>
        /// Printer-type entries whose status is anything other than active, including inactive and
        /// deleted ones.
        /// </summary>
        public IEnumerable<OBTAVELPrinter> OldPrintDevices
        {
            get
            {
                foreach (var p in dPrinters.Values)
                {
                    if (p != null && p.Type == OBTAVELPrinter.iTypePrinter && p.Status != OBTAVELPrinter.iStatusActive)
                        yield return p;
                }
            }
        }

        public IEnumerable<OBTAVELPrinter> ActivePrintDevices
        {
            get
            {
                foreach (var p in AllPrintDevices)
                {
                    if (p.Status == OBTAVELPrinter.iStatusActive)
                        yield return p;
                }
            }
        }

        /// <summary>
        /// Lazy filter over AllPritnerItems keeping group-type entries whose status is active.
        /// </summary>
        public IEnumerable<OBTAVELPrinter> ActivePrinterGroups
        {
            get
            {
                foreach (var p in AllPritnerItems)
                {
                    if (p.Type == OBTAVELPrinter.iTypeGroup && p.Status == OBTAVELPrinter.iStatusActive)
                        yield return p;
                }
            }
        }

        /// <summary>
        /// Uses the default string comparer, which is case-sensitive, unlike
        /// SortedActivePrinterGroups. Appending |P_ID keeps groups that share a name.
        /// </summary>
        public IEnumerable<OBTAVELPrinter> ActivePrinterGroupsSorted
        {
            get
            {
                var sd = new SortedDictionary<string, OBTAVELPrinter>();
                foreach (var p in ActivePrinterGroups)
                    sd[p.Name + "|" + p.P_ID] = p;
                return sd.Values;
            }
        }

        /// <summary>
        /// Built once and reused until the next LoadPrinters. Status changes made without a reload
        /// are not reflected.
        /// </summary>
        public IEnumerable<OBTAVELPrinter> ActiveGroupsAndPrintersSorted
        {
            get
            {
                if (sdGroupsPrinterTitles2OBTAVELPrinter == null)
                    GetGroupPrinerTitles2OBTAVELPrinter();
                return sdGroupsPrinterTitles2OBTAVELPrinter.Values;
            }
        }

        /// <summary>
        /// Group titles are prefixed with two spaces, so a group and a device with the same Title
        /// get separate keys. Devices are keyed by bare Title, so two active devices with equal
        /// titles keep only the one with the higher P_ID.
        /// </summary>
        private void GetGroupPrinerTitles2OBTAVELPrinter()
        {
            var sd = new SortedDictionary<string, OBTAVELPrinter>();
            foreach (var p in AllPritnerItems)
            {
                if (p.Type == OBTAVELPrinter.iTypeGroup && p.Status == OBTAVELPrinter.iStatusActive)
                    sd["  " + p.Title] = p;
            }
            foreach (var p in AllPrintDevices)
            {
                if (p.Status == OBTAVELPrinter.iStatusActive)
                    sd[p.Title] = p;
            }
            sdGroupsPrinterTitles2OBTAVELPrinter = sd;
        }



        /// <summary>
        /// Keyed by Name alone with a case-insensitive comparer, so active groups named "Floor1"
        /// and "FLOOR1" collapse to the one with the higher P_ID.
        /// </summary>
        public IEnumerable<OBTAVELPrinter> SortedActivePrinterGroups
        {
            get
            {
                var sd = new SortedDictionary<string, OBTAVELPrinter>(StringComparer.InvariantCultureIgnoreCase);
                foreach (var p in AllPritnerItems)
                {
                    if (p.Type == OBTAVELPrinter.iTypeGroup && p.Status == OBTAVELPrinter.iStatusActive)
                        sd[p.Name] = p;
                }
                return sd.Values;
            }
        }

        /// <summary>
        /// Splits the search on single spaces, and each term must occur, ignoring case, in at least
        /// one of Address, Model, Location or Name. "hp 3rd" matches Model "HP LaserJet" at
        /// Location "3rd floor". An empty search yields every printer. After a load, the group's
        /// Printers also include printers rolled up from its subgroups.
        /// </summary>
        public IEnumerable<OBTAVELPrinter> FilterActivePrinters(int groupP_ID, string search)
        {
            var aSearch = string.IsNullOrEmpty(search) ? null : search.Split(' ');
            var pg = GetPrinter(groupP_ID);
            foreach (var p in pg.Printers.Values)
            {
                if (aSearch != null)
                {
                    bool match = true;
                    foreach (var s in aSearch)
                    {
                        if (p.Address.IndexOf(s, StringComparison.InvariantCultureIgnoreCase) < 0 &&
                            p.Model.IndexOf(s, StringComparison.InvariantCultureIgnoreCase) < 0 &&
                            p.Location.IndexOf(s, StringComparison.InvariantCultureIgnoreCase) < 0 &&
                            p.Name.IndexOf(s, StringComparison.InvariantCultureIgnoreCase) < 0)
                        {
                            match = false;
                            break;
                        }
                    }
                    if (!match)
                        continue;
                }
                yield return p;
            }
        }

        /// <summary>
        /// With bRecreate false, existing printer objects are updated in place and entries absent
        /// from the database stay cached. A connection is opened and disposed here only when pdb1
        /// is null.
        /// </summary>
        private void LoadPrinters(ObtavelDatabase pdb1, bool bRecreate)
        {
            // Setting Loading first keeps the dPrinters getter from starting a nested reload
            // during the steps below.
            state = States.Loading;

            ClearAddress2Printer();
            sdGroupsPrinterTitles2OBTAVELPrinter = null;

            bool isTemp = pdb1 == null;
            ObtavelDatabase pdb = null;
            try
            {
                pdb = isTemp ? EditionOption.NewPsvDatabase() : pdb1;

                // The "All" group's SubGroups and Printers are filled while rows are read, so it
                // has to exist before LoadPrintersFromDatabase runs.
                if (bRecreate || _dPrinters == null)
                    _dPrinters = new SortedDictionary<int, OBTAVELPrinter>();

                lDeletedPrinters = new List<OBTAVELPrinter>();

                var pAll = new OBTAVELPrinter(OBTAVELPrinter.iTypeGroup);
                pAll.P_ID = 0;
                pAll.Name = "All";
                _dPrinters[0] = pAll; // Always have number 0 printer exist, it means All

                LoadPrintersFromDatabase(bRecreate, pdb, pAll);

                // ActivePrintDevices filters on the Status just read from the database, before any
                // device is marked inactive.
                foreach (var p in ActivePrintDevices)
                {
                    p.LoadVarVal(pdb);
                }


                // Runs before LoadPrinterGroups, which adds only active devices to group Printers
                // lists, so devices set inactive here stay out of those lists. They remain in
                // All's Printers, which was filled during the read.
                SetStatusOfNotRespondingPrintersToInactive();

                LoadPrinterGroups(pdb);
                LoadSubnets(pdb);

                // The roll-up must follow LoadPrinterGroups, because it needs the SubGroups,
                // Printers and the exclusion set that step builds.
                SubPrinters(pAll);
                SortSubgroupsByName();
                // Reached only when no earlier step threw.
                state = States.Valid;
            }
            finally
            {
                // Disposes the connection only when it was opened here.
                if (isTemp && pdb != null)
                    pdb.Dispose();
            }
        }

        /// <summary>
        /// Skipped when ReadOnlyMode is on, unless the configured customer equals one specific
        /// value. It changes only the in-memory Status.
        /// </summary>
        private void SetStatusOfNotRespondingPrintersToInactive()
        {
            // don't run for ReadOnlyMode
            if (ObtavelConfig.Customer != "BRAVERIA" && ObtavelConfig.ReadOnlyMode)
                return;

            // Setting 9045 gives the number of days, defaulting to 14.
            int inactivityDays = ObtavelConfig.ReadInt(9045, 14); 

            // Example: with 14 days and a current date of the 20th, the cutoff is the 6th. A
            // device that last responded on the 5th is set inactive; one that never responded
            // (MinValue) is left alone.
            var dtCheck = DateTime.Now.AddDays(-inactivityDays);
            foreach (var p in ActivePrintDevices)
            {
                var dt = p.LastRespondedDt;
                if (dt != DateTime.MinValue && dt < dtCheck)
                {
                    TraceUtil.LogMessage("Seting device inactive, P_ID=" + p.P_ID + ", " + p.Title + " Last Responded: " + DateTimeUtil.DateTimeStr(dt));
                    p.Status = OBTAVELPrinter.iStatusInactive;
                }
            }

        }

        private void LoadPrintersFromDatabase(bool bRecreate, ObtavelDatabase pdb, OBTAVELPrinter pAll)
        {
            // The region ID is an int, so the concatenated SQL holds only digits; region 0 also
            // takes rows with a NULL RS_ID.
            string sql = "SELECT * FROM [Printer] Where [RS_ID] = " + RS_ID;
            if (RS_ID == 0)
                sql += " OR [RS_ID] IS NULL";

            pdb.GetReader(sql);

            // For the main region, active printer devices are passed to this helper while reading,
            // and it invalidates duplicates among them at the end; its matching rules live in that
            // helper.
            var cleanup = new OBTAVEL.Common.Database.Tables.Printer.CleanupPrinters();

            while (pdb.Read())
            {
                int iP_ID = pdb.ReadInt0("P_ID");

                OBTAVELPrinter p = null;
                // Reuses the cached object when not recreating so that references held elsewhere
                // see the new values.
                if (!bRecreate && _dPrinters.ContainsKey(iP_ID))
                {
                    p = _dPrinters[iP_ID];
                }

                p = OBTAVELPrinter.ReadPrinter(pdb, p);

                // Stored under the P_ID returned by ReadPrinter rather than the one read above.
                _dPrinters[p.P_ID] = p;

                // Identify and Invalidate duplicate printers
                if (RS_ID == 0 && p.Type == OBTAVELPrinter.iTypePrinter && p.Status == OBTAVELPrinter.iStatusActive)
                {
                    cleanup.InspectPrinter(p);
                }

                // Non-active rows go to the deleted list, while every active group and device
                // first becomes a direct child of All. LoadPrinterGroups later removes from All
                // the subgroups that have another parent.
                if (p.Status != OBTAVELPrinter.iStatusActive)
                {
                    lDeletedPrinters.Add(p);
                }
                else
                {
                    if (p.Type == OBTAVELPrinter.iTypeGroup)
                    {
                        pAll.SubGroups[p.P_ID] = p;
                    }
                    else if (p.Type == OBTAVELPrinter.iTypePrinter)
                    {
                        pAll.Printers[p.P_ID] = p;
                    }
                }
            }

            // Identify and Invalidate duplicate printers
            if (RS_ID == 0)
            {
                cleanup.InvalidateDuplicates(pdb, _dPrinters);
            }
        }

        /// <summary>
        /// Evaluates a lazy sequence once into a list, so the caller can modify the dictionaries it
        /// came from while looping over the copy; modifying a SortedDictionary during its own
        /// enumeration throws.
        /// </summary>
        public List<OBTAVELPrinter> Enum2List(IEnumerable<OBTAVELPrinter> ep)
        {
            var l = new List<OBTAVELPrinter>();
            foreach (var p in ep)
                l.Add(p);
            return l;
        }

        #region update groups of group by models
        /// <summary>
        /// For each active group, reads variable 4408 of that group and passes it to the
        /// group-model update. It then rebuilds membership so that the updated PrinterGroup rows
        /// are reflected.
        /// </summary>
        public void UpdatePrintersInGroupsByModels(ObtavelDatabase pdb)
        {
            foreach (var pg in Enum2List(ActivePrinterGroups))
            {
                var modelsInGroup = VarValLog.GetVarValue(pdb, pg.P_ID, 4408);
                PrinterGroup.UpdatePrinterGroupModels(pdb, this, pg, modelsInGroup);
            }
            LoadPrinterGroups(pdb);
        }
        #endregion


        /// <summary>
        /// Rebuilds alSubGroups of every group, ordered by name ignoring case; the |P_ID suffix
        /// keeps subgroups that share a name.
        /// </summary>
        void SortSubgroupsByName()
        {
            foreach (var p in dPrinters.Values)
            {
                if (p != null && p.Type == OBTAVELPrinter.iTypeGroup)
                {
                    var t = new SortedDictionary<string, OBTAVELPrinter>(StringComparer.InvariantCultureIgnoreCase);
                    foreach (var pm in p.SubGroups.Values)
                        t[pm.Name + "|" + pm.P_ID] = pm;
                    p.alSubGroups = new List<OBTAVELPrinter>();
                    foreach (var sname in t.Keys)
                    {
                        p.alSubGroups.Add(t[sname]);
                    }
                }
            }
        }

        /// <summary>
        /// Clears Printers of every group except All, whose direct printers were set during the
        /// read. SubGroups, _AllPrintersInGroup and listParentGroups are not cleared here.
        /// </summary>
        void LoadPrinterGroups(ObtavelDatabase pdb)
        {
            OBTAVELPrinter pAll = GetPrinter(0, pdb);
            foreach (var pGroup in AllPritnerItems)
            {
                if (pGroup.Type == OBTAVELPrinter.iTypeGroup && pGroup.P_ID != 0)
                {
                    pGroup.Printers = new Dictionary<int, OBTAVELPrinter>();
                }
            }

            // Selects links whose status is active or NULL and whose child printer belongs to this
            // region.
            string sql = "SELECT [PrinterGroup].[ParentP_ID], [PrinterGroup].[P_ID] FROM [PrinterGroup] inner join [Printer] on [PrinterGroup].P_ID = [Printer].P_ID "
                + " where ( [PrinterGroup].[Status] = " + OBTAVELPrinter.iStatusActive + " or [PrinterGroup].[Status] is NULL ) "
                + "  and ( [Printer].RS_ID = " + RS_ID + (RS_ID == 0 ? " or [Printer].RS_ID is NULL" : null) + " )";

            pdb.GetReader(sql);
            while (pdb.Read())
            {
                int iParentP_ID = pdb.ReadInt0("ParentP_ID");
                int iP_ID = pdb.ReadInt0("P_ID");

                // Links whose parent or child is not in the cache are skipped.
                if (dPrinters.ContainsKey(iParentP_ID) && dPrinters.ContainsKey(iP_ID))
                {
                    var pGroup = dPrinters[iParentP_ID];
                    if (pGroup.Type == OBTAVELPrinter.iTypeGroup && pGroup.Status != OBTAVELPrinter.iStatusDeleted)
                    {
                        var pSub = dPrinters[iP_ID];
                        // _AllPrintersInGroup records device members whatever their status, while
                        // Printers below receives only active ones.
                        if (pSub.Type == OBTAVELPrinter.iTypePrinter)
                        {
                            if (pGroup._AllPrintersInGroup == null)
                                pGroup._AllPrintersInGroup = new SortedDictionary<int, OBTAVELPrinter>();
                            pGroup._AllPrintersInGroup[pSub.P_ID] = pSub;
                        }

                        if (pSub.Status == OBTAVELPrinter.iStatusActive)
                        {
                            if (pSub.Type == OBTAVELPrinter.iTypePrinter)
                            {
                                pGroup.Printers[iP_ID] = pSub;
                            }
                            else if (pSub.Type == OBTAVELPrinter.iTypeGroup && NotRecursiveGroup(pGroup, pSub))
                            {
                                pGroup.SubGroups[iP_ID] = pSub;

                                // A group that has a real parent is removed from All's direct
                                // subgroups, so All lists only top-level groups.
                                if (pGroup.P_ID != 0)
                                {
                                    // Remove subgroups which have parents
                                    if (pAll.SubGroups.ContainsKey(iP_ID))
                                        pAll.SubGroups.Remove(iP_ID);
                                }
                            }
                        }

                        // Links from All do not set a parent. pGroup keeps the last parent read,
                        // while listParentGroups collects every parent.
                        if (iParentP_ID != 0)
                        {
                            pSub.pGroup = pGroup;

                            if (pSub.listParentGroups == null) pSub.listParentGroups = new List<OBTAVELPrinter>();
                            pSub.listParentGroups.Add(pGroup);
                        }
                    }
                }
            }

            // Loaded last in this method because SubPrinters checks exclusions right after it.
            LoadGroupExclude(pdb);
        }


        /// <summary>
        /// Returns false when pSub is pParent or pParent appears anywhere beneath pSub. If A
        /// already contains B, a link making A a subgroup of B calls this with (B, A), finds B
        /// among A's subgroups and returns false. Only links read so far are seen.
        /// </summary>
        public static bool NotRecursiveGroup(OBTAVELPrinter pParent, OBTAVELPrinter pSub)
        {
            if (pParent == pSub)
                return false;
            foreach (var p in pSub.SubGroups.Values)
            {
                if (pParent == p)
                    return false;
                if (!NotRecursiveGroup(pParent, p))
                    return false;
            }
            return true;
        }


        void LoadGroupExclude(ObtavelDatabase pdb)
        {
            dGroupExlude = new SortedDictionary<int, int>();

            // Only deleted-status rows are loaded; each marks a child as excluded from a parent
            // group.
            pdb.DotSql.Select.Fld("ParentP_ID").CM.Fld("P_ID").From.Tbl("PrinterGroup").Where.Fld("Status").EQ.Int(OBTAVELPrinter.iStatusDeleted).GetReader();
            while (pdb.Read())
            {
                int iParentP_ID = pdb.ReadInt0("ParentP_ID");
                int iP_ID = pdb.ReadInt0("P_ID");
                dGroupExlude[iParentP_ID * maxP_ID + iP_ID] = 1;
            }
        }

        public bool IsExludedFromGroup(int p_idGroup, int p_id)
        {
            // Same packing as in LoadGroupExclude: group 2 and P_ID 40 give key 131112.
            return dGroupExlude.ContainsKey(p_idGroup * maxP_ID + p_id);
        }

        /// <summary>
        /// Replaces only the dPrinters entry; the address index and the title cache are not
        /// rebuilt.
        /// </summary>
        public void ReplacePrinter(OBTAVELPrinter p)
        {
            dPrinters[p.P_ID] = p;
        }

        public OBTAVELSubnet GetSubnet(int iSubnetID)
        {
            // Returns null for an unknown ID; dSubnets must have been loaded first.
            if (!dSubnets.ContainsKey(iSubnetID))
                return null;

            return dSubnets[iSubnetID];
        }

        /// <summary>
        /// Returns null when the group is not found; otherwise it collects device members from the
        /// group and all its descendants, whatever their status.
        /// </summary>
        public SortedDictionary<int, OBTAVELPrinter> GetAllPrintersInGroupDict(int groupP_ID, ObtavelDatabase pdbx)
        {
            OBTAVELPrinter pg = GetPrinter(groupP_ID);
            if (pg == null)
                return null;
            var sd = new SortedDictionary<int, OBTAVELPrinter>();
            AddSubroupsPrinters(pg, sd);
            return sd;
        }

        /// <summary>
        /// Works post-order: descendants first, then the group's own devices, then everything
        /// excluded from this group is removed from the shared result. Group 1 with subgroup 2
        /// holding device 7 and an exclusion (1, 7) ends without 7.
        /// </summary>
        private void AddSubroupsPrinters(OBTAVELPrinter pg, SortedDictionary<int, OBTAVELPrinter> sd)
        {
            foreach (var p in pg.SubGroups.Values)
            {
                AddSubroupsPrinters(p, sd);
            }
            

            if (pg._AllPrintersInGroup != null)
            {
                foreach (var p in pg._AllPrintersInGroup.Values)
                {
                    sd[p.P_ID] = p;
                }
            }

            {
                // remove from the list printers which are not part of the group
                var lRemove = new List<int>();
                // IDs are collected first because removing entries while enumerating the
                // SortedDictionary would throw.
                foreach (var p in sd.Values)
                {
                    if (IsExludedFromGroup(pg.P_ID, p.P_ID))
                        lRemove.Add(p.P_ID);
                }
                foreach (var p_id in lRemove)
                {
                    sd.Remove(p_id);
                }
            }
        }

        /// <summary>
        /// Writes to the database before reading: subnets pointing to a deleted group get P_ID 0.
        /// It then reads all subnets ordered by address and attaches each to its group. Errors are
        /// logged and rethrown.
        /// </summary>
        public void LoadSubnets(ObtavelDatabase pdb)
        {
            try
            {
                pdb.DotSql.Update.Tbl("subnet").Set.Fld("P_ID").EQ.Val(0).Where.Fld("P_ID").In.LP.Select.Fld("P_ID").From.Fld("Printer").Where.Fld("Type").EQ.Val(OBTAVELPrinter.iTypeGroup).And.Fld("Status").EQ.Val(OBTAVELPrinter.iStatusDeleted).RP.Exec();

                dSubnets = new Dictionary<int, OBTAVELSubnet>();
                ObtavelDatabase pdb1 = pdb;
                string sql = "select * from [subnet] order by [address]";
                pdb1.GetReader(sql);
                while (pdb.Read())
                {
                    OBTAVELSubnet s = new OBTAVELSubnet();
                    s.iSubnetID = pdb.ReadInt0("ID");
                    s.sName = pdb.ReadStrE("name");
                    s.sProtocol = pdb.ReadStrE("protocol");
                    s.sAddress = pdb.ReadStrE("address");
                    s.sMask = pdb.ReadStrE("mask");
                    s.sAddress2 = pdb.ReadStrE("address2");
                    s.sSegment = pdb.ReadStrE("segment");
                    s.iGroupID = pdb.ReadInt0("P_ID");
                    s.dtLastDiscovery = pdb.ReadDt("LastDiscovery");

                    dSubnets[s.iSubnetID] = s;
                }

                // Clears every group's subnet list so that a repeated load does not add subnets
                // twice.
                foreach (var pg in AllPritnerItems)
                {
                    if (pg.Type == OBTAVELPrinter.iTypeGroup)
                        pg.subnets = null;
                }

                foreach (var s in dSubnets.Values)
                {
                    // An unknown group ID costs a database query and leaves a null cached for it;
                    // the subnet is then attached to no group.
                    var pg = GetPrinter(s.iGroupID, pdb);
                    if (pg != null)
                    {
                        if (pg.subnets == null)
                            pg.subnets = new List<OBTAVELSubnet>();
                        pg.subnets.Add(s);
                    }
                }

            }
            catch (Exception e)
            {
                Engine.LogError(e);
                throw e;
            }
        }

        /// <summary>
        /// Post-order roll-up: each group first absorbs its descendants' printers, then gains those
        /// of its subgroups unless excluded or already present. With All containing G1, G1
        /// containing G2 and G2 holding device 5, G1 gains 5, and All keeps 5 unless (0, 5) is
        /// excluded.
        /// </summary>
        void SubPrinters(OBTAVELPrinter pGroup)
        {
            foreach (var pg in pGroup.SubGroups.Values)
            {
                SubPrinters(pg);
                foreach (var p_id in pg.Printers.Keys)
                {
                    if (!pGroup.Printers.ContainsKey(p_id) && !IsExludedFromGroup(pGroup.P_ID, p_id))
                    {
                        pGroup.Printers[p_id] = pg.Printers[p_id];
                    }
                }
            }
        }

        /// <summary>
        /// Matches Address, MAC address and Model exactly and with case, against the non-active
        /// printers of the last load, and returns the first match.
        /// </summary>
        public bool IsPrinterDeleted(String strAddress, String strMacAddress, String strModel,
                out OBTAVELPrinter objDeletedPrinter)
        {
            objDeletedPrinter = null;

            foreach (var v in lDeletedPrinters)
            {
                if (v.Address == strAddress
                        && v.MACaddress == strMacAddress
                            && (v.Model == strModel))
                {
                    objDeletedPrinter = v;
                    return true;
                }
            }

            return false;
        }


        /// <summary>
        /// P_ID 0 means every active device; any other ID yields at most that one active device.
        /// </summary>
        public IEnumerable<OBTAVELPrinter> EnumActivePrintDevices(int P_ID)
        {
            if (P_ID != 0)
                return EnumPrintDevice1(P_ID);
            return ActivePrintDevices;
        }

        /// <summary>
        /// Yields nothing when the ID is unknown, is a group or is not active; an uncached ID is
        /// fetched from the database.
        /// </summary>
        IEnumerable<OBTAVELPrinter> EnumPrintDevice1(int P_ID)
        {
            var p = GetPrinter(P_ID);
            if (p != null && p.Type == OBTAVELPrinter.iTypePrinter && p.Status == OBTAVELPrinter.iStatusActive)
                yield return p;
        }
    }

}
