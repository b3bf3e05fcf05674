using System;
using System.Collections.Generic;
using PSVCore;
using System.Windows.Forms;

namespace OBTAVEL.Common
{
    public class PrinterGroup
    {
        // will do nothing if modelsInGroup is empty string 
        public static void UpdatePrinterGroupModels(PsvDatabase pdb, PSVData d, PSVPrinter pg, string modelsInGroup)
        {
            // Also returns when the list has only commas, since an empty dictionary would
            // otherwise remove every printer.
            if (string.IsNullOrEmpty(modelsInGroup))
                return;
            SortedDictionary<string, bool> revisedModels = Csv2Dict(modelsInGroup);
            if (revisedModels.Count == 0)
                return;
            // first, delete any printers no longer in pg, this can only matter after config change
            foreach (var p in pg.Printers.Values)
            {
                // Model matching is case-insensitive because the dictionary uses an invariant
                // ignore-case comparer.
                if (!revisedModels.ContainsKey(p.Model))
                    ChangePrinterGroupStatusDB(pdb, pg.P_ID, p.P_ID, 1); 
            }
            // second, find  all printers that match revisedModels in the group touched by the config change and
            // mark them as not deleted
            AddMatchingModelPrintersToGroup(pdb, pg.P_ID, revisedModels, pg, d); 
        }
        

        public static SortedDictionary<string, bool> Csv2Dict(string values)
        {
            var s = new SortedDictionary<string, bool>(StringComparer.InvariantCultureIgnoreCase);
            if (!string.IsNullOrEmpty(values))
            {
                var als = StringUtil.Split(values, ',');
                foreach (string st in als)
                    s[st.Trim()] = true;
            }
            return s;
        }

        // called at groups level
        private static void AddMatchingModelPrintersToGroup(PsvDatabase pdb, int iGroupP_ID
            , SortedDictionary<string, bool> dModels, PSVPrinter parentGroup, PSVData d)
        {
            // group0 (Printer Pool) is assigned devices directly 
            if (parentGroup == null || parentGroup.P_ID == 0)
            {
                foreach (var p in d.AllPrintDevices)
                {
                    if (dModels.ContainsKey(p.Model))
                        ChangePrinterGroupStatusDB(pdb, iGroupP_ID, p.P_ID, 0); // active
                }
            }
            // other groups are assigned printers via dissecting tree
            else if (parentGroup.subnets != null && parentGroup.subnets.Count > 0)
            {
                // Candidates are the direct children of the parent group in PrinterGroup rows,
                // whatever their status.
                foreach (var p in GetPrintersInGroup(pdb, parentGroup.P_ID, d))
                {
                    if (dModels.ContainsKey(p.Model))
                        ChangePrinterGroupStatusDB(pdb, iGroupP_ID, p.P_ID, 0); // active
                 }
            }
            else if (parentGroup.P_ID != 0)
            {
                // Climbs to the parent group until one with subnets or the pool is reached, still
                // assigning into the original group.
                AddMatchingModelPrintersToGroup(pdb, iGroupP_ID, dModels, parentGroup.pGroup, d);
            }
        }

        private static IEnumerable<PSVPrinter> GetPrintersInGroup(PsvDatabase pdb, int iGroupP_ID, PSVData d)
        {
            var lP = new List<PSVPrinter>();
            pdb.DotSql.Select.Fld("P_ID").From.Tbl("PrinterGroup").Where.Fld("ParentP_ID").EQ.Int(iGroupP_ID).GetReader();
            while (pdb.Read())
            {
                // Rows whose P_ID is not loaded in d are skipped.
                var pP = d.GetPrinter(pdb.ReadInt0("P_ID"));
                if (pP != null)
                    lP.Add(pP);
            }
            return lP;
        }

        /// <summary>
        /// Sets printer status in a group
        /// </summary>
        /// <param name="iParentP_ID">group P_ID</param>
        /// <param name="iP_ID">printer P_ID</param>
        /// <param name="iStatus_new">0: active | 1: deleted</param>
        ///
        private static void ChangePrinterGroupStatusDB(PsvDatabase pdb, int iParentP_ID, int iP_ID, int iStatus_new)
        {
            // check status
            pdb.DotSql.Select.Fld("Status").From.Tbl("PrinterGroup").Where.Fld("ParentP_ID").EQ.Int(iParentP_ID)
                .And.Fld("P_ID").EQ.Int(iP_ID).GetReader();
            if (pdb.Read())
            {
                var iStatus = pdb.ReadInt0("Status");
                // update status only if it differs from the old status 
                if (iStatus != iStatus_new)
                {
                    pdb.Update("PrinterGroup", new object[] { "Status", iStatus_new, "LastUpdate", DateTime.Now })
                        .Where.Fld("ParentP_ID").EQ.Int(iParentP_ID).And.Fld("P_ID").EQ.Int(iP_ID).Exec();
                }
            }
            // new printers are only added when they become active
            else if (iStatus_new == 0)
                pdb.Insert("PrinterGroup", new object[] { "ParentP_ID", iParentP_ID, "P_ID", iP_ID
                    , "LastUpdate", DateTime.Now }).Exec();
        }


        public static void AddPrinterToPrinterGroup(int iP_ID, int iParentP_ID, PsvDatabase pdb)
        {
            var sb = pdb.DotSql.Select.Fld("Status").From.Tbl("PrinterGroup").Where.Fld("P_ID").EQ.Val(iP_ID).And.Fld("ParentP_ID").EQ.Val(iParentP_ID);
        
            // statuses other than active or deleted are intentionally left unchanged
            sb.GetReader();
            if (pdb.Read())
            {
                var iStatus = pdb.ReadInt0("Status");
                if (iStatus == 0) // already exists in this group, no changes
                    return;
                // Statuses other than 0 and 1 fall through untouched.
                if (iStatus == 1)
                    pdb.DotSql.Update.Tbl("PrinterGroup").Set.Fld("Status").EQ.Val(0)
                    .CM.Fld("LastUpdate").EQ.Val(DateTime.Now).Where.Fld("P_ID").EQ.Val(iP_ID).And.Fld("ParentP_ID").EQ.Val(iParentP_ID).Exec();
            }
            else
            {
                // Insert sets no Status, so the new row's status comes from the table default.
                pdb.ExecSqlInsertParams(
                    new PsvDatabase.SqlParams("PrinterGroup")
                    .SetEq("ParentP_ID", iParentP_ID, DType.Int)
                    .SetEq("P_ID", iP_ID, DType.Int)
                    .SetEq("LastUpdate", DateTime.Now, DType.DateTime));
            }

        }
    }
}
