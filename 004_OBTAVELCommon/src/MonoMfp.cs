using System.Collections.Generic;
using OBTAVEL.DataDict;

namespace OBTAVEL.Common
{
    /// <summary>
    /// Mono MFPs: the models of data dictionary condition 217 (the condition SNMPDataCollect checks
    /// before reading them) and the extra values of the keys tied to that condition.
    /// </summary>
    public static class MonoMfp
    {
        const int iCondMonoMfp = 217;

        public static bool IsMonoMFP(string model)
        {
            ConditionElement c = PsvConfig.datadict.GetCondition(iCondMonoMfp);
            return c != null && c.Value != null && model != null && c.Value.IndexOf(model) >= 0;
        }

        /// <summary> The data dictionary keys whose condition is 217. </summary>
        public static int[] aKeysMonoMFP
        {
            get
            {
                List<int> keys = new List<int>();
                foreach (KeyElement ke in PsvConfig.datadict.keArray)
                {
                    if (ke != null && ke.iCondition == iCondMonoMfp)
                        keys.Add(ke.iKey);
                }
                return keys.ToArray();
            }
        }

        /// <summary> The model name that the printer at address gives by SNMP (its description if none). </summary>
        public static string GetModelName(string address)
        {
            SnmpUtil snmpu = new SnmpUtil(4);
            try
            {
                string model = snmpu.Get(address, PsvConfig.SnmpGetCommunity, PSVAgent4s.OID.okiModelName);
                return string.IsNullOrEmpty(model) ? snmpu.Get(address, PsvConfig.SnmpGetCommunity, PSVAgent4s.OID.printerDeviceDesc) : model;
            }
            finally
            {
                snmpu.Dispose();
            }
        }

        /// <summary> Reads the printer's MAC address by SNMP: the wired one, else the wireless one. </summary>
        public static void GetParameters(string address, ref string sMacAddr)
        {
            SnmpUtil snmpu = new SnmpUtil(4);
            try
            {
                sMacAddr = snmpu.Get(address, PsvConfig.SnmpGetCommunity, SnmpUtil.oidMacAddress);
                if (string.IsNullOrEmpty(sMacAddr) || sMacAddr == "00-00-00-00-00-00")
                    sMacAddr = snmpu.Get(address, PsvConfig.SnmpGetCommunity, SnmpUtil.oidMacAddress2);
            }
            finally
            {
                snmpu.Dispose();
            }
        }

        /// <summary>
        /// The values of those keys read from the printer at address by SNMP (their OIDs), by key;
        /// empty when no known printer has that address or it does not answer.
        /// </summary>
        public static Dictionary<int, string> GetMonoMfpData(string address, DataDictReader ddr)
        {
            Dictionary<int, string> data = new Dictionary<int, string>();
            PSVPrinter p = PSVDataCache.Get().GetPrinterByAddress(address);
            if (p == null)
                return data;
            Dictionary<string, int> oid2Key = new Dictionary<string, int>();
            foreach (int key in aKeysMonoMFP)
            {
                KeyElement ke = ddr.GetKey(key);
                if (!string.IsNullOrEmpty(ke.sOID))
                    oid2Key[ke.sOID] = key;
            }
            foreach (ASNMP.PrinterResponse r in ASNMP.CollectSnmpData(new List<PSVPrinter> { p }, new List<string>(oid2Key.Keys), 10, true))
            {
                foreach (KeyValuePair<string, string> kv in r.dOid2Value)
                {
                    if (oid2Key.ContainsKey(kv.Key))
                        data[oid2Key[kv.Key]] = kv.Value;
                }
            }
            return data;
        }
    }
}
