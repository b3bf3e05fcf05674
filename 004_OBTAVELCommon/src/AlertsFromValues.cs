using System;
using System.Collections.Generic;
using System.Text;
using PSVCore;

namespace OBTAVEL.Common
{
    /// <summary>
    /// Turns the values collected for a printer into status codes and descriptions, and checks that
    /// the printer still reports the expected hardware address.
    /// </summary>
    public class AlertsFromValues : CommonBase
    {
        /// <summary>
        /// Status updates are skipped until this is set, so a partly filled dVarValNew never
        /// produces status codes.
        /// </summary>
        public bool bAllData; // User sets this to indicate that all the data is available

        #region KeyVal
        /// <summary>
        /// KeyVal tries to find the given key.  Failing that, it tries the SubKeys.
        /// </summary>
        public bool KeyVal(Dictionary<int, string> d, int iKey, out string sVal)
        {
            if (bDebug) w ("<p>KeyVal " + iKey);
            // A key present with an empty value counts as missing, so the subkeys are tried next.
            sVal = d.ContainsKey(iKey) ? d[iKey] : null;
            if (!string.IsNullOrEmpty(sVal)) return true;
            DataDict.KeyElement ke = ObtavelConfig.datadict.GetKey(iKey);
            // A key with no subkeys and no value gives false with sVal null or empty.
            if (ke.alSubkeys == null) return false;
            // Subkeys are tried in their list order and the first non-empty value wins.
            foreach (DataDict.KeyElement keySub in ke.alSubkeys)
            {
                if (bDebug) w (" SubKey "+ keySub.iKey);
                if (d.ContainsKey(keySub.iKey))
                {
                    sVal = d[keySub.iKey];
                    if (!string.IsNullOrEmpty(sVal))
                    {
                        return true;
                    }
                }
            }
            return false;
        }
        enum Rel { LT, LE, GT, GE }
        /// <summary>
        /// Appends the SNMP code and name of iKey to the comma-separated lists when iVal1 relates
        /// to iVal2 as r says. For example LE with 12 and 15 adds the code; with 16 and 15 it adds
        /// nothing. Returns whether anything was appended.
        /// </summary>
        private bool Val2Sts(int iVal1, Rel r, int iVal2, int iKey, ref string sCodes, ref string sDescs)
        {
            string sName = StringName(iKey);
            string sSnmp = ObtavelConfig.datadict.GetSnmpString(iKey);
            bool bChanged = false;
            switch (r)
            {
                case Rel.LT: bChanged = iVal1 < iVal2; break;
                case Rel.LE: bChanged = iVal1 <= iVal2; break;
                case Rel.GT: bChanged = iVal1 > iVal2; break;
                case Rel.GE: bChanged = iVal1 >= iVal2; break;
                default: return false;
            }
            if (bChanged)
            {
                // A separator goes in only when the list already has something, so there is never
                // a leading comma.
                if (!string.IsNullOrEmpty(sCodes)) sCodes = sCodes + ",";
                sCodes = sCodes + sSnmp;
                if (!string.IsNullOrEmpty(sDescs)) sDescs = sDescs + ",";
                sDescs = sDescs + sName;
            }
            return bChanged;
        }

        #endregion

        #region Update Statuses

        /// <summary>
        /// Returns true when the address is missing or differs from the expected one, and callers
        /// then skip the normal status work for this pass.
        /// </summary>
        private bool MacAddressMissingOrChanged(OBTAVELPrinter p)
        {
            // Check the MAC address.  If this printer entry is 
            // supposed to have a MAC address and it's missing, or only
            // a partial address so far (because the printer is coming
            // up still processing packets at a slow or variable rate).
            string MAC;
            if (string.IsNullOrEmpty(p.MACaddress)) return false;
            // A missing or empty address counts as not ready yet; the printer is left unchanged
            // and the status update is skipped.
            if (!KeyVal(p.dVarValNew, 389, out MAC)) return true;
            // Addresses are compared ignoring case, so the same address in upper or lower case is
            // not flagged.
            if (string.Compare(MAC, p.MACaddress, StringComparison.InvariantCultureIgnoreCase) == 0) return false;

            // MAC address error!
            w("<br>MAC Address Changed: " + MAC + "; Expected: " + p.MACaddress);

            // Clear out statuses so that it does not show other incorrect errors
            p.dVarValNew = new Dictionary<int, string>();

            // On a changed address the status lists hold only this single code and description,
            // because every other value was just cleared.
            int iStatuseKey2 = 2236;
            string sCodes = ObtavelConfig.datadict.GetSnmpString(iStatuseKey2);
            string sDescs = StringName(iStatuseKey2);
            p.dVarValNew[SnmpUtil.keyStatusCodes] = sCodes; // List of status codes and descriptions
            p.dVarValNew[SnmpUtil.keyStatusDescs] = sDescs;
            p.Status = CPrinterProc.STS_ERROR_2;

            // Update the table
            using (PSVDB db = NewPSVDB())
            {
                // The database row is marked as well, so the error shows even though dVarValNew
                // holds no readings.
                db.db.DotSql
                    .Update.Tbl("Printer").Set.Fld("Status").EQ.Int(2)  // Mark the printer to show that there's an error
                    .Where.Fld("P_ID").EQ.Val(p.P_ID)
                    .Exec();
            }
            return true;
        }

        /// <summary>
        /// Inspects the values in p.dVarValNew to find which consumables are exceeding their normal limits.
        /// Any values found in excess of the limits, are accumulated into the accumulators passed in.  The 
        /// list of keys and values are intended to be used in log records, and the iKeys are intended to be
        /// used to set up alert messages.
        /// </summary>
        public void GetKeysInAlert(OBTAVELPrinter p, string[] arrstrKeys, int iUserLimit
            , out List<int> lstKeysMatched, out List<int> lstValuesMatched
            , out List<int> lstKeysNotMatched, out List<int> lstMatchedLogKeys)
        {
            lstKeysNotMatched = new List<int>();
            lstKeysMatched = new List<int>();
            lstValuesMatched = new List<int>();
            lstMatchedLogKeys = new List<int>();

            int iKeysToCheck;
            int pct1, plog1, i, pctz, ploz;
            foreach (string sKy in arrstrKeys)
            {
                iKeysToCheck = 0;
                // Entries that are not whole numbers, and key numbers not handled below, are
                // skipped without error.
                if (!int.TryParse(sKy, out iKeysToCheck)) continue;
                switch (iKeysToCheck)
                {
                    case 258: // Toner Cartridge
                        // Toner cartridges may be named, with some of them having just numbers, and 
                        // others having color names.  These numbers show up as percentages and need
                        // to be tested similarly to how pages of paper need to be tested.
                        foreach (int ky in OBTAVELPrinter.arrKeyToner)
                        {
                            pct1 = -1;
                            if (p.KeyVal100(ky, 0, true, out pct1, out i))
                            {
                                // The limit is inclusive: with iUserLimit 10, a reading of exactly
                                // 10 percent is matched.
                                if (pct1 <= iUserLimit)
                                {
                                    lstKeysMatched.Add(ky);
                                    lstValuesMatched.Add(pct1);
                                    lstMatchedLogKeys.Add(i);
                                }
                                else lstKeysNotMatched.Add(ky);
                            }
                        }
                        break;
                    case 267: // Drum
                        // Drums are a pair: Bottom and Top.
                        for (i = 0; i < OBTAVELPrinter.arrKeyDrum.Length; ++i)
                        {
                            pct1 = OBTAVELPrinter.arrKeyDrum[i];
                            plog1 = OBTAVELPrinter.arrDrumLimits[i];

                            pctz = -1;
                            if (p.KeyVal100(pct1, plog1, true, out pctz, out ploz))
                            {
                                if (pctz <= iUserLimit)
                                {
                                    lstKeysMatched.Add(pct1);
                                    lstValuesMatched.Add(pctz);
                                    lstMatchedLogKeys.Add(ploz);
                                }
                                else lstKeysNotMatched.Add(pct1);
                            }
                        }
                        break;
                    case 464: // Belt
                        // Belts are a pair: Bottom and Top.
                        for (i = 0; i < OBTAVELPrinter.arrKeyBelt.Length; ++i)
                        {
                            pct1 = OBTAVELPrinter.arrKeyBelt[i];
                            plog1 = OBTAVELPrinter.arrBeltLimits[i];

                            pctz = -1;
                            if (p.KeyVal100(pct1, plog1, true, out pctz, out ploz))
                            {
                                if (pctz <= iUserLimit)
                                {
                                    lstKeysMatched.Add(pct1);
                                    lstValuesMatched.Add(pctz);
                                    lstMatchedLogKeys.Add(ploz);
                                }
                                else lstKeysNotMatched.Add(pct1);
                            }
                        }
                        break;
                    case 465: // Fuser
                        // Fusers are a pair: Bottom and Top.
                        for (i = 0; i < OBTAVELPrinter.arrKeyFuser.Length; ++i)
                        {
                            pct1 = OBTAVELPrinter.arrKeyFuser[i];
                            plog1 = OBTAVELPrinter.arrFuserLimits[i];

                            pctz = -1;
                            if (p.KeyVal100(pct1, plog1, true, out pctz, out ploz))
                            {
                                if (pctz <= iUserLimit)
                                {
                                    lstKeysMatched.Add(pct1);
                                    lstValuesMatched.Add(pctz);
                                    lstMatchedLogKeys.Add(ploz);
                                }
                                else lstKeysNotMatched.Add(pct1);
                            }
                        }

                        break;
                    default:
                        break;
                }
            }
        }
        /// <summary>
        /// Update the p.dVarValNew dictionary with the list of status codes and descriptions.  This code uses
        /// the value collected to come up with appropriate status codes and descriptions.
        /// </summary>
        public void UpsateStatusBasedOnValuesForOnePrinter(OBTAVELPrinter p)
        {
            int pctWaste = 0;
            bool bk472WasteTank = true;
            // A readable waste tank value is used as the sign that this pass holds a reading to
            // work from.
            if (!p.KeyVal100(472, 1417, true, out pctWaste)) bk472WasteTank = false;
            // Do not do atatus, when all values not copied in dVarValNew
            if (bAllData == false || !bk472WasteTank)
                return;

            // When this returns true the status lists were already rebuilt for the address error,
            // so they must not be overwritten here.
            if (MacAddressMissingOrChanged(p)) return;

            Dictionary<int, string> dvv = p.dVarValNew;
            if (dvv.ContainsKey(SnmpUtil.keyStatusCodes))
            {
                string sRawCodes = dvv[SnmpUtil.keyStatusCodes];

                if (!string.IsNullOrEmpty(sRawCodes))
                {
                    StringBuilder sb = new StringBuilder();

                    int i;
                    // Existing codes are cleaned up first: entries that are not numbers and
                    // negative entries are dropped. For example "5,-1,x,7" becomes "5,7".
                    foreach (string sKy in sRawCodes.Split(','))
                    {
                        i = 0;
                        if (!int.TryParse(sKy, out i)) continue;
                        if (i < 0) continue;
                        sb.Append(i.ToString() + ",");
                    }
                    // Removes the trailing comma left by the loop.
                    if (sb.Length > 0) sb.Remove(sb.Length - 1, 1);

                    dvv[SnmpUtil.keyStatusCodes] = sb.ToString();
                }
            }
            string sCodes = dvv.ContainsKey(SnmpUtil.keyStatusCodes) ? dvv[SnmpUtil.keyStatusCodes] : null;
            string sDescs = dvv.ContainsKey(SnmpUtil.keyStatusDescs) ? dvv[SnmpUtil.keyStatusDescs] : null;
            
            // Drum, Belt, Fuser, and Toner
            int pctx, pcty;

            // Each consumable can add up to three codes: one at 1 percent or below, one at 15
            // percent or below, and one when the current reading is above the other reading, which
            // suggests a part was replaced. A reading of 1 percent adds both of the first two.
            if (p.KeyVal100(466, 0, true, out pctx))
            {
                Val2Sts(pctx, Rel.LE, 1, 1661, ref sCodes, ref sDescs);
                Val2Sts(pctx, Rel.LE, 15, 1642, ref sCodes, ref sDescs);
                if (p.KeyVal100(466, 0, false, out pcty))
                {
                    Val2Sts(pctx, Rel.GT, pcty, 1646, ref sCodes, ref sDescs);
                }
            }
            if (p.KeyVal100(467, 0, true, out pctx))
            {
                Val2Sts(pctx, Rel.LE, 1, 1662, ref sCodes, ref sDescs);
                Val2Sts(pctx, Rel.LE, 15, 1643, ref sCodes, ref sDescs);
                if (p.KeyVal100(467, 0, false, out pcty))
                {
                    Val2Sts(pctx, Rel.GT, pcty, 1647, ref sCodes, ref sDescs);
                }
            }

            if (p.KeyVal100(468, 0, true, out pctx))
            {
                Val2Sts(pctx, Rel.LE, 1, 1663, ref sCodes, ref sDescs);
                Val2Sts(pctx, Rel.LE, 15, 1644, ref sCodes, ref sDescs);
                if (p.KeyVal100(468, 0, false, out pcty))
                {
                    Val2Sts(pctx, Rel.GT, pcty, 1648, ref sCodes, ref sDescs);
                }
            }
            if (p.KeyVal100(469, 0, true, out pctx))
            {
                Val2Sts(pctx, Rel.LE, 1, 1660, ref sCodes, ref sDescs);
                Val2Sts(pctx, Rel.LE, 15, 1641, ref sCodes, ref sDescs);
                if (p.KeyVal100(469, 0, false, out pcty))
                {
                    Val2Sts(pctx, Rel.GT, pcty, 1645, ref sCodes, ref sDescs);
                }
            }

            if (p.KeyVal100(463, 1418, true, out pctx))
            {
                Val2Sts(pctx, Rel.LE, 1, 1665, ref sCodes, ref sDescs);
                Val2Sts(pctx, Rel.LE, 15, 1653, ref sCodes, ref sDescs);
                if (p.KeyVal100(463, 1418, false, out pcty))
                {
                    Val2Sts(pctx, Rel.GT, pcty, 1657, ref sCodes, ref sDescs);
                }
            }

            if (p.KeyVal100(470, 1419, true, out pctx))
            {
                // These three use strictly less than, not at or below: here a reading of exactly 1
                // adds the 15 percent code only.
                Val2Sts(pctx, Rel.LT, 1, 1666, ref sCodes, ref sDescs);
                Val2Sts(pctx, Rel.LT, 15, 1654, ref sCodes, ref sDescs);
                if (p.KeyVal100(470, 1419, false, out pcty))
                {
                    Val2Sts(pctx, Rel.GT, pcty, 1658, ref sCodes, ref sDescs);
                }
            }
            if (p.KeyVal100(471, 1420, true, out pctx))
            {
                Val2Sts(pctx, Rel.LT, 1, 1667, ref sCodes, ref sDescs);
                Val2Sts(pctx, Rel.LT, 15, 1655, ref sCodes, ref sDescs);
                if (p.KeyVal100(471, 1420, false, out pcty))
                {
                    Val2Sts(pctx, Rel.GT, pcty, 1659, ref sCodes, ref sDescs);
                }
            }
            if (p.KeyVal100(472, 1417, true, out pctx))
            {
                Val2Sts(pctx, Rel.LT, 1, 1664, ref sCodes, ref sDescs);
                Val2Sts(pctx, Rel.LT, 15, 1652, ref sCodes, ref sDescs);
                if (p.KeyVal100(472, 1417, false, out pcty))
                {
                    Val2Sts(pctx, Rel.GT, pcty, 1656, ref sCodes, ref sDescs);
                }
            }

            if (bDebug) w("<p> FINAL STATUS: " + sCodes);

            // Both lists are always written back, even when nothing was added, so they may end up
            // null when the keys were absent.
            dvv[SnmpUtil.keyStatusCodes] = sCodes;
            dvv[SnmpUtil.keyStatusDescs] = sDescs;
        }
        #endregion
    }
}
