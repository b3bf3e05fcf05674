/*
 * Provides a maintenance page that repairs stored printer data. Posting the form with cmdStart
 * scans VarLog history for the EqKeysCSV keys of entries 342 and 465 and reports page counts that
 * go backwards for a printer and key. When chkDelete is checked, it deletes the offending rows
 * through the pdb2 connection while the scan's own reader stays open. A second routine maps subnet
 * definitions to single IP addresses and checks each print device's SubnetID and active
 * PrinterGroup parents against that map, optionally correcting them. VarLogX entries hold the
 * short window of recent readings that the scan compares against.
 */
namespace OBTAVEL.Web {
    using System;
    using System.Collections.Generic;
    using OBTAVEL.Common;
    using PSVCore;


    public class DataCleanup : PageBase4 {
        public DataCleanup() {
        }

        /// <summary>
        /// Second database connection, used for deletes and by ExecSql2; it is created on first
        /// need and disposed at the end of CleanUpVarLogPageCounts.
        /// </summary>
        private PSVDB pdb2;

        /// <summary>
        /// A post with cmdStart runs the scan and returns before the form is written again; without
        /// chkDelete the scan only reports and deletes nothing.
        /// </summary>
        protected void Page_Load(object sender, System.EventArgs e) {
            ShowPageHeader(3023);
            if ("" != RequestStr("cmdStart")) {
                bool bDelete = RequestStr("chkDelete") != "";
                CleanUpVarLogPageCounts(bDelete);
                return;
            }
            w("<p><b><font color=red>" + StringName(1150) + "! " + StringName(3633) + "!</font></b>");
            w("<form action='DataCleanup.aspx' method='post'>");
            w("<input type=checkbox name=chkDelete>" + StringName(3634));
            w("<p><input type=submit name=cmdStart value='" + StringName(DDK.Start) + "'>");
            w("</form>");
        }

        /// <summary>
        /// Runs raw SQL on pdb2, creating it on first use; a failure is written to the page with
        /// the statement text instead of being thrown.
        /// </summary>
        private void ExecSql2(string sql)
        {
            if (pdb2 == null)
            {
                pdb2 = NewPSVDB();
            }
            try
            {
                pdb2.db.ExecSql(sql);
            }
            catch (Exception ex)
            {
                w(StringName(1149) + ": " + ex.Message + "<br>" + sql);
            }
        }
        /// <summary>
        /// Runs a parameterised delete on the given connection and writes any failure to the page
        /// rather than throwing, so one failed delete does not stop the scan.
        /// </summary>
        private void ExecSqlDeleteParams(PSVDB pdb, PsvDatabase.SqlParams sqlParams)
        {
            if (pdb == null)
            {
                pdb = NewPSVDB();
            }
            try
            {
                pdb.db.ExecSqlDeleteParams(sqlParams);
            }
            catch (Exception ex)
            {
                w(StringName(1149) + " : " + ex.Message);
            }
        }
        /// <summary>
        /// Walks the readings of each printer and key in time order, keeping a window of up to n
        /// accepted values in varLog, with i the index of the newest. A reading below varLog[i] is
        /// searched back toward older entries for one not above it, and the newer entries after
        /// that point are dropped; if none qualifies, the new reading itself is dropped. Example
        /// with readings 100, 500, 120: the window becomes [100, 500], then 120 finds 100 at k=0,
        /// so 500 is dropped and the window becomes [100, 120].
        /// </summary>
        private void CleanUpVarLogPageCounts(bool bDelete)
        {
            int numDeleted = 0;
            int numLines = 0;                                              // count of processed VarLog lines
            // pdb2 is opened up front when deleting, because the deletes run while the reader on
            // pdb is still being iterated.
            if (bDelete && pdb2 == null)
                pdb2 = NewPSVDB();
            using (PSVDB pdb = NewPSVDB()) {
                // Ordering by Printer, Key and DateTime keeps each printer/key series contiguous
                // and in time order; both the series change test and the backwards comparison rely
                // on this.
                pdb.db.GetReader("select * from [VarLog] where [Key] in (" + this.DataDict.GetKey(342).EqKeysCSV +
                    "," + this.DataDict.GetKey(465).EqKeysCSV +
                    ") order by [Printer],[Key],[DateTime]");

                int Printer = -1;   // Printer from last record
                int Key = -1;       // key from last record
                int Printer2;       // Printer from this record
                int Key2;           // Key from this record
                int iValue;         //
                DateTime dt;        //
                const int n = 3;    // max number of VarLog records to save for comparing
                int i = -1;         // index into varLog entries
                var varLog = new VarLogX[n];
                for (int j = 0; j < n; j++)
                    varLog[j] = new VarLogX();
                while (pdb.db.Read()) {
                    string s = pdb.db.ReadStrN("Value");
                    // Rows with a null or non-integer Value are skipped entirely and are not
                    // counted in numLines.
                    if (s == null || !int.TryParse(s, out iValue))
                        continue;
                    Printer2 = pdb.db.ReadInt0("Printer");
                    Key2     = pdb.db.ReadInt0("Key");
                    dt       = pdb.db.ReadDt("DateTime");
                    ++numLines;
                    // A new printer/key pair starts a fresh series: a heading is written, with
                    // only the raw IDs when either lookup fails, and i goes back to -1 so the
                    // first reading is always accepted.
                    if (Printer2 != Printer || Key2 != Key) {
                        PSVPrinter Pr = d.GetPrinter(Printer2);
                        OBTAVEL.DataDict.KeyElement Ke = DataDict.GetKey(Key2);
                        if (Pr == null || Ke == null) {
                            w("<hr><b> " + StringName(717) + "=" + Printer2 + " " + StringName(3623) + "=" + Key2 + "</b>");
                        } else {
                            w("<hr><b> " + StringName(717) + ": " + Pr.P_ID + "; " + Pr.Address + "; " + Pr.Model +
                                StringName(3623) + " : " + Key2 + "; " + Ke.sDesc + "</b>");
                        }
                        i = -1;
                        Printer = Printer2;
                        Key = Key2;
                    }
                    w("<li>" + iValue + " @ " + dt);
                    if (i >= 0 && iValue < varLog[i].iValue) {  // backwards page count
                        w(" ????? ");
                        bool bFound = false;
                        // The search runs from the entry just older than the newest down to the
                        // oldest; when i is 0 the loop does not run, so for readings 100 then 90
                        // the 90 falls to the not-found case.
                        for (int k = i - 1; k >= 0; k--) {
                            if (iValue >= varLog[k].iValue) {   // found a valid place in the list to insert
                                // Every entry newer than k was higher than the new reading, so
                                // each one is reported and, when deleting, removed by matching
                                // DateTime, Printer, Key and Value text.
                                for (int m = k + 1; m <= i; m++) {
                                    if (!bDelete)
                                        w(" " + StringName(1383) + " ");
                                    w(" " + StringName(836) + ": " + varLog[m].iValue + " @ " + varLog[m].dt);
                                    if (bDelete) {
                                        ++numDeleted;
                                        pdb2.db.DotSql.Delete.Tbl("VarLog").Where.Fld("DateTime").EQ.Val(varLog[m].dt).And.Fld("Printer").EQ.Val(Printer).
                                            And.Fld("Key").EQ.Val(Key).And.Fld("Value").EQ.Val(varLog[m].iValue.ToString()).Exec();
                                    }
                                }
                                // The new reading overwrites slot k+1 and becomes the newest,
                                // which discards the dropped entries from the window.
                                i = k + 1;  // index of entry
                                VarLogX varLog_i = varLog[i];
                                varLog_i.dt = dt;
                                varLog_i.iValue = iValue;
                                bFound = true;
                                break;
                            }
                        }
                        // No older reading is low enough, so the new reading is taken as the bad
                        // one and the window stays unchanged.
                        if (!bFound) {
                            if (!bDelete)
                                w(" " + StringName(1383) + " ");
                            w(StringName(836) + " : " + iValue + " @ " + dt);
                            if (bDelete) {
                                ++numDeleted;
                                ExecSqlDeleteParams(pdb2,
                                    (new PsvDatabase.SqlParams("VarLog"))
                                    .WhereEq("DateTime", dt, DType.DT_DATETIME)
                                    .WhereEq("Printer", Printer, DType.DT_INTEGER)
                                    .WhereEq("Key", Key, DType.DT_INTEGER)
                                    .WhereEq("Value", iValue.ToString(), DType.DT_VARSTRING));
                            }
                        }
                    } else {
                        // A non-decreasing reading is appended. When the window is full (i is
                        // n-1), values shift one slot toward 0, dropping the oldest, and i stays
                        // at n-1 so the new value overwrites the last slot; otherwise i advances
                        // by one.
                        if (i >= n - 1)  // last element of varLog array
                            for (int j = 1; j < n; j++) {  // shift the data in the array down 1 spot
                                varLog[j - 1].iValue = varLog[j].iValue;
                                varLog[j - 1].dt = varLog[j].dt;
                            }
                        else
                            ++i;
                        // Entries are updated in place, because the array holds VarLogX objects
                        // created once before the loop.
                        VarLogX varLog_i = varLog[i];
                        varLog_i.dt = dt;
                        varLog_i.iValue = iValue;
                    }
                }  // while
            }  // using
            if (this.pdb2 != null) {
                this.pdb2.Dispose();
            }
            // numLines counts parsed readings and numDeleted counts deleted entries, which stays 0
            // without chkDelete.
            w("<hr><b>" + StringName(787) + " " + StringName(2130) +
                ": " + numLines + " " + StringName(3635) + ": " + numDeleted);
        }  // CleanUpVarLogPageCounts

        /// <summary>
        /// The form is written on every call; the checks start only when cmdStart is posted, and
        /// the correct checkbox turns on the database fixes.
        /// </summary>
        private void CleanUpGroups() 
        {
            d.state = PSVData.States.Load2;  // read all the tables

            w("<form action='DataCleanup.aspx' method='post'>");
            w("<p><input type=checkbox name=correct>Correct Errors");
            w("<br><input type=submit name=cmdStart value='  " + StringName(1227) + "  '></form>");
            if ("" == RequestStr("cmdStart")) {
                return;
            }
            bool bCorrect = ("" != RequestStr("correct"));

            // IP Matching table
            var ipToSubnetTable = new Dictionary<String, PSVSubnet> (); 
            int numSubnetsFound = 0;  // used to check if significant subnets were found                    
            // Each accepted subnet adds one key per host address, and a later subnet covering the
            // same address replaces the earlier one. Keys are plain strings, so a printer matches
            // only when its Address text is identical.
            foreach (PSVSubnet ss in d.dSubnets.Values) {
                string[] ary = ss.sAddress.Split('.');                    
                int first = 0, last = 0;  // first and last IP addresses used
                if (ss.sProtocol == "829") {
                    if (ss.sMask != "255.255.255.0") continue;
                    string[] ary2 = ss.sMask.Split('.');
                    if(Util.BadAddress(ary) || Util.BadAddress(ary2)) continue;
                    first = 1;
                    last = 254;
                }
                else if (ss.sProtocol == "2217") {
                    string[] ary2 = ss.sAddress2.Split('.');                    
                    if(Util.BadAddress(ary) || Util.BadAddress(ary2)) continue;
                    bool bSkip = true;
                    for (int i = 0; i < 3; ++i) {
                        if (ary[i] != ary2[i]) {
                            bSkip = false;
                            break;
                        }
                    }
                    if (!bSkip || !int.TryParse(ary[3], out first) || !int.TryParse(ary2[3], out last))
                        continue;
                }  // "2217"
                ++numSubnetsFound;
                string ip = ary[0] + "." + ary[1] + "." + ary[2] + ".";
                for (int last1 = first; last1 <= last; ++last1) {
                    string ip2 = ip + last1;
                    ipToSubnetTable[ip2] = ss;
                }
            }  // for
            wf("<p>" + StringName(2130) + ": " + ipToSubnetTable.Count + " " + StringName(715) + " " + StringName(3636) + " " +
                numSubnetsFound + " " + StringName(3637) + "<p>");
            {
                // Maps each P_ID to all its active parent IDs; rows with Status 1 are excluded,
                // which is how this routine retires wrong memberships.
                var groupTable = new Dictionary<int, List<int>> ();
                int numErrors = 0, numCorrected = 0;
                using (PSVDB db = NewPSVDB()) {
                    db.db.GetReader("select * from [PrinterGroup] WHERE ( PrinterGroup.Status = 0 or PrinterGroup.Status is NULL )");
                    while (db.db.Read()) {
                        int ParentP_ID = db.db.ReadInt0("ParentP_ID");
                        int P_ID = db.db.ReadInt0("P_ID");
                        List<int> ary;
                        if (groupTable.ContainsKey(P_ID))
                            ary = groupTable[P_ID];
                        else {
                            ary = new List<int>();
                            groupTable[P_ID] = ary;
                        }
                        ary.Add(ParentP_ID);
                    }
                    foreach (PSVPrinter pr in d.AllPrintDevices) {
                        // Devices whose address falls in no subnet are listed but not counted as
                        // errors.
                        if (!ipToSubnetTable.ContainsKey(pr.Address)) {
                            wf("<li>" + pr.Address + " : " + StringName(3638) + " " + StringName(3637) + ".");
                        }
                        else {
                            PSVSubnet ss = ipToSubnetTable[pr.Address];
                            // A SubnetID mismatch counts as one error; with correction on, the
                            // Printer row is updated and counted as corrected only when exactly
                            // one row changes.
                            if (pr.SubnetID != ss.iSubnetID) {
                                wf("<li>" + pr.Address + " : " + StringName(3639) + " " + StringName(3640) + " " + ss.sName + " ");
                                ++numErrors;
                                if (bCorrect) {
                                    try {
                                        var sqlParams = new PsvDatabase.SqlParams("Printer");
                                        sqlParams.SetEq("SubnetID", ss.iSubnetID, DType.DT_INTEGER);
                                        sqlParams.WhereEq("P_ID", pr.P_ID, DType.DT_INTEGER);
                                        if (1 == db.db.ExecSqlUpdateParams(sqlParams)) {
                                            wf(" " + StringName(3641) + "!");
                                            ++numCorrected;
                                        }
                                        else {
                                            wf(StringName(3603));
                                        }
                                    }
                                    catch (Exception ex) {
                                        wf(StringName(3603) + ": " + ex.Message);
                                    }
                                }
                            }
                            else {
                                wf("<li>" + pr.Address + " : " + StringName(3640) + " " + StringName(1152) + " ");
                            }
                            // A parent equal to the subnet's group marks the device as found, any
                            // other positive parent is a wrong membership, and parents of 0 or
                            // less are ignored.
                            bool bGroupFound = false;
                            if (groupTable.ContainsKey(pr.P_ID)) {
                                List<int> ary = groupTable[pr.P_ID];
                                foreach (int parent in ary) {
                                    if (parent == ss.iGroupID) {
                                        bGroupFound = true;
                                    }
                                    else if (parent > 0) {
                                        wf("<li>" + pr.Address + " (" + pr.P_ID + ") in wrong group (" + parent + "); ");
                                        ++numErrors;
                                        if (bCorrect) {
                                            try {
                                                // Wrong memberships are not deleted; they are set to
                                                // Status 1 with a LastUpdate stamp, which drops them
                                                // from the active-row query above.
                                                if (1 == db.db.ExecSql("UPDATE [PrinterGroup] SET [STATUS] = 1 , [LastUpdate]='" +
                                                    DateTime.Now.ToString() +
                                                    "' where [ParentP_ID]=" +
                                                    parent + " and [P_ID]=" + pr.P_ID
                                                )) {
                                                    wf(" " + StringName(3642) + "!");
                                                    ++numCorrected;
                                                }
                                                else {
                                                    wf(StringName(3643));
                                                }
                                            }
                                            catch (Exception ex) {
                                                wf(StringName(3643) + ex.Message);
                                            }
                                        }  // if bCorrect
                                    }  // if parent > 0
                                }  // foreach parent
                            }
                            // Lacking the subnet's group counts as an error even when the device
                            // had no PrinterGroup rows at all; correction inserts a new membership
                            // row.
                            if (!bGroupFound) {
                                wf("<li>" + pr.Address + " (" + pr.P_ID + ") " + StringName(3644) + " (" + ss.iGroupID + ")");
                                ++numErrors;
                                if (bCorrect) {
                                    try {
                                        var sqlParams = new PsvDatabase.SqlParams("PrinterGroup");
                                        sqlParams.SetEq("ParentP_ID", ss.iGroupID, DType.DT_INTEGER);
                                        sqlParams.SetEq("P_ID", pr.P_ID, DType.DT_INTEGER);
                                        sqlParams.SetEq("LastUpdate", DateTime.Now, DType.DT_DATETIME);
                                        if (1 == db.db.ExecSqlInsertParams(sqlParams)) {
                                            wf(" " + StringName(3641) + " ");
                                            ++numCorrected;
                                        }
                                        else {
                                            wf(" " + StringName(3645) + "!");
                                        }
                                    }
                                    catch (Exception ex) {
                                        wf(" " + StringName(3645) + ": " + ex.Message);
                                    }
                                }
                            }
                        }
                    }  // foreach printer
                }  // using
                wf("<p><h2>" + StringName(3641) + "! " + numErrors + " " + StringName(3646) + " " + numCorrected + " " + StringName(3647) + "<h2>");
                // ReloadPSVData runs after all checks, whether or not anything was corrected.
                ReloadPSVData();
            }
        }


        /// <summary>
        /// Holds one reading in the comparison window; instances are changed in place rather than
        /// replaced.
        /// </summary>
        private class VarLogX {
            public DateTime dt;
            public int iValue;
        }
    }
}
