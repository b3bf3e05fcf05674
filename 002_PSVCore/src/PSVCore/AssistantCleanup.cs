using System;
using System.Collections.Generic;
using System.Text;
using System.ServiceProcess;
using PSVCore.Common;
using PSVCore;
using System.Runtime.Remoting;
using System.Management;
namespace PSVCore
{
    // Cleanup of old keys in service and agent.
    // For every variable in the assistant's VarList, the old keys stored for the same PJL command
    // that differ from the variable's current key are redundant.
    // The values stored under those redundant keys are removed from the DB.
    public class AssistantCleanup
    {
        static string RedundantKeys;
        private static string GetRedundantKeys(SortedDictionary<string, List<int>> dOldAssistantKeys)
        {
            if (!string.IsNullOrEmpty(RedundantKeys))
            {
                return RedundantKeys;
            }
            StringBuilder sb = null;
            List<Int32> lOldkeys;
            foreach (Assistant.Var oVar in Assistant.VarList)
            {
                if (string.IsNullOrEmpty(oVar.pjl) || !dOldAssistantKeys.ContainsKey(oVar.pjl))
                {
                    continue;
                }
                lOldkeys = dOldAssistantKeys[oVar.pjl];
                foreach (Int32 iOldKey in lOldkeys)
                {
                    if (iOldKey != oVar.key)
                    {
                        if (sb == null)
                        {
                            sb = new StringBuilder();
                        }
                        else
                        {
                            sb.Append(",");
                        }
                        sb.Append(iOldKey);
                    }
                }                
            }
            RedundantKeys = sb == null ? "" : sb.ToString();
            return RedundantKeys;
        }
        public static void Cleanup(PsvDatabase pdb, int iPID, SortedDictionary<string, List<int>> dOldAssistantKeys)
        {            
            string sRedundantKeys = GetRedundantKeys(dOldAssistantKeys);   
            if (string.IsNullOrEmpty(sRedundantKeys))
            {
                return;
            }
            pdb.DotSql.Delete.Tbl("VarVal").Where.Fld("Key").In.LP.AddSql(sRedundantKeys).RP.And.Fld("P_ID").EQ.Val(iPID).Exec();
        }
    }
}
