/*
 * Models one printer or one group of printers: its database fields, plus an in-memory cache of
 * per-key values (dVarV) read from the VarVal table. Reads go through layered lookups. VarValQ and
 * VarValQC resolve a data-dictionary key to its own value or to the first sub-key value, and
 * CheckCond tests dictionary conditions against those same values. Wrapper methods turn the
 * results into empty strings or supply percentages. Writes update the in-memory cache and go to
 * the database through VarValLog, either at once or buffered from VarValLogStart until
 * VarValLogSave. Static tables map supply keys to colours, types and limit keys.
 */
global using OBTAVELPrinter = OBTAVEL.Common.PSVPrinter;
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.VisualBasic;
using OBTAVEL.Common.Data;
using OBTAVEL.DataDict;
using PSVCore;
using static PSVCore.Crypto;
using System.Text.RegularExpressions;
using System.Runtime.CompilerServices;
using System.DirectoryServices;

namespace OBTAVEL.Common
{
    public class PSVPrinter
    {
        /// <summary>
        /// Condition results cached by CheckCondCached, keyed by condition number. It is created on
        /// first use and kept for the life of the instance; ReloadVarVal does not clear it.
        /// </summary>
        private Dictionary<int, bool> _conditions;

        /// <summary>
        /// Evaluates a condition against the loaded values (never dVarValNew) only once per
        /// instance and then returns the stored result. Later value changes are not reflected, so
        /// call CheckCond directly when the answer must track fresh data.
        /// </summary>
        public bool CheckCondCached(int cond)
        {
            if (_conditions == null)
                _conditions = new Dictionary<int, bool>();
            if (!_conditions.ContainsKey(cond))
                _conditions[cond] = CheckCond(cond, false);
            return _conditions[cond];
        }
        public const int keyBlackToner = 469;
        public const int keyBlackDrum = 472;
        public const int keyBlackDrumMax = 1417;
        public const int Type_Printer_0 = 0;
        public const int Type_Group_1 = 1;
        /// <summary>
        /// The toner, drum, size and drum-limit arrays are parallel. Index 0 to 3 is the colour
        /// order that SupplyColorN uses (cyan, magenta, yellow, black), so one index links a toner
        /// key, its size key, a drum key and that drum's limit key.
        /// </summary>
        public static int[] arrKeyToner = new int[] { 466, 467, 468, keyBlackToner };
        public static int[] arrTonerLimits = new int[4];
        public static int[] arrTonerSize = { 2686, 2687, 2688, 2685 }; // Matching Toner keys

        public static int[] arrKeyDrum = new int[] { 463, 470, 471, keyBlackDrum };
        /// <summary>
        /// Each drum limit key sits at the same index as its drum key in arrKeyDrum. For example,
        /// index 1 pairs drum key 470 with limit key 1419, and the capability/max maps are built
        /// from that pairing.
        /// </summary>
        public static int[] arrDrumLimits = { 1418, 1419, 1420, keyBlackDrumMax };

        public static int[] arrKeyBelt = new int[] { 464 };
        public static int[] arrBeltLimits = { 1421 };

        public static int[] arrKeyFuser = new int[] { 465 };
        public static int[] arrFuserLimits = { 1422 };

        /// <summary>
        /// Evaluates data-dictionary condition iCond against this printer's values, taken from
        /// dVarValNew when bUseVarValNew is set and from the loaded values otherwise. Compound
        /// relations recurse through Cond1, Cond2 or IntValues. Any exception, and any relation
        /// code not listed, yields false.
        /// </summary>
        public bool CheckCond(int iCond, bool bUseVarValNew)
        {
            try
            {
                // Conditions 0 and 144 count as satisfied without a dictionary lookup, so a key
                // whose iCondition is 0 is always tried.
                if ((iCond == 0) || (iCond == 144))
                {
                    return true;
                }
                // An unknown condition number evaluates to false rather than throwing, which makes
                // every key guarded by it unreadable.
                ConditionElement ce = PsvConfig.datadict.GetCondition(iCond);
                if (ce == null)
                {
                    return false;
                }
                int k = ce.Key;
                String val;
                switch (ce.Relation)
                {
                    case 1: /// "="
                        // Both sides are trimmed and upper-cased, so " laser " matches "LASER". A
                        // missing value (null) never matches, not even an empty condition value.
                        val = VarValQM(k, bUseVarValNew);
                        return ((val != null) && (ce.Value.ToUpper().Trim() == val.ToUpper().Trim()));
                    case 2: /// "CONTAINS"
                        // Only the condition text is trimmed, and the match ignores case, so
                        // condition "col" is true for a value "Color Printer".
                        val = VarValQM(k, bUseVarValNew);
                        return ((val != null) && (val.IndexOf(ce.Value.Trim(), StringComparison.InvariantCultureIgnoreCase) >= 0));
                    case 3: /// "AND"
                        // Short-circuits: Cond2 is not evaluated when Cond1 is false.
                        return CheckCond(ce.Cond1, bUseVarValNew) && CheckCond(ce.Cond2, bUseVarValNew);
                    case 4: /// "OR"
                        // Short-circuits: Cond2 is not evaluated when Cond1 is true.
                        return CheckCond(ce.Cond1, bUseVarValNew) || CheckCond(ce.Cond2, bUseVarValNew);
                    case 5: /// "NOT"
                        return !CheckCond(ce.Cond1, bUseVarValNew);
                    case 6: /// "True"
                        return true;
                    case 7: /// "False"
                        return false;
                    case 8: /// "All"
                        // Stops at the first failing member. An empty IntValues list gives true.
                        foreach (int iThisCondition in ce.IntValues)
                        {
                            if (!CheckCond(iThisCondition, bUseVarValNew))
                            {
                                return false;
                            }
                        }
                        return true;
                    case 9: /// "Any"
                        // Stops at the first passing member. An empty IntValues list gives false.
                        foreach (int iThisCondition in ce.IntValues)
                        {
                            if (CheckCond(iThisCondition, bUseVarValNew))
                            {
                                return true;
                            }
                        }
                        return false;
                    case 10: /// ">"
                        // Conversion.Val reads the leading number of the text and yields 0 when
                        // there is none, so "1200 pages" compares as 1200 and "n/a" as 0.
                        val = VarValQM(k, bUseVarValNew);
                        return ((val != null) && Conversion.Val(val) > Conversion.Val(ce.Value));
                    case 11: /// "<"
                        val = VarValQM(k, bUseVarValNew);
                        return ((val != null) && Conversion.Val(val) < Conversion.Val(ce.Value));
                    case 12: /// ">="
                        val = VarValQM(k, bUseVarValNew);
                        return ((val != null) && Conversion.Val(val) >= Conversion.Val(ce.Value));
                    case 13: /// "<="
                        val = VarValQM(k, bUseVarValNew);
                        return ((val != null) && Conversion.Val(val) <= Conversion.Val(ce.Value));
                    case 14: /// "=N"
                        // Unlike the other comparisons, this reads through GetVarVal, so it sees
                        // only the key's own stored value: no sub-keys, no custom keys and no
                        // Model shortcut.
                        val = GetVarVal(k, bUseVarValNew);
                        return ((val != null) && Conversion.Val(val) == Conversion.Val(ce.Value));
                    case 15: /// "in list"
                        val = VarValQM(k, bUseVarValNew);
                        if (val == null)
                        {
                            return false;
                        }
                        // Each list entry is a string id whose type-3 name is compared with the
                        // value exactly, with case and whitespace significant. Ids with no such
                        // string are skipped.
                        foreach (int StringKey in ce.IntValues)
                        {
                            string StringValue = null;
                            StringElement se = PsvConfig.datadict.GetString1(StringKey, 3);  // 3 = Name for condition
                            StringValue = (se != null) ? se.Name : null;

                            if (StringValue == val)
                            {
                                return true;
                            }
                        }
                        return false;
                    case 16: /// "Exactly"
                        val = VarValQM(k, bUseVarValNew);
                        if ((val == null) || ce.Value == null)
                        {
                            return false;
                        }
                        // For these two keys the value is split on commas without trimming the
                        // pieces. The condition is true when any piece occurs as a substring of
                        // ce.Value, case-sensitively.
                        if (ce.Key == 597 || ce.Key == 287) // Device Capabilities assume comma delimited values
                        {
                            //Support quickmark library condition string which splits the device capability name by comma
                            string[] capabilities = val.Trim().Split(',');
                            foreach (string thisCapability in capabilities)
                            {
                                if (ce.Value.IndexOf(thisCapability) >= 0)
                                {
                                    return true;
                                }
                            }
                        }
                        else
                        {
                            // Other keys compare the trimmed value against each entry of
                            // StrValues, ignoring case. A null StrValues gives false.
                            val = val.Trim();
                            if (ce.StrValues != null)
                            {
                                foreach (string s in ce.StrValues)
                                {
                                    if (string.Compare(s, val, true) == 0)
                                    {
                                        return true;
                                    }
                                }
                            }
                        }
                        return false;
                    case 17: /// "User is Signed On"
                        // True whenever PsvConfig reports a non-empty user id, whatever this
                        // printer's values are.
                        return !string.IsNullOrEmpty(PsvConfig.GetU_ID());
                    case 18: /// "User is Admin"
                        return PsvConfig.UserIsAdmin();
                    case 19: /// "IS NULL"
                        val = VarValQCE(k, bUseVarValNew);
                        return val != null && string.Compare(val, ce.Value.Trim()) != 0;
                    case 20: /// PSV version
                        // Uses string ordering of the version texts, not numeric ordering: true
                        // when Version sorts at or after ce.Value.
                        return 0 <= string.Compare(PsvConfig.Version, ce.Value);
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Maps toner or drum keys to a colour name by their index in the parallel arrays. Belt,
        /// fuser and unknown keys give null.
        /// </summary>
        public static string SupplyColorN(int key)
        {
            if (key == arrKeyToner[0] || key == arrKeyDrum[0])
            {
                return "Cyan";
            }
            if (key == arrKeyToner[1] || key == arrKeyDrum[1])
            {
                return "Magenta";
            }
            if (key == arrKeyToner[2] || key == arrKeyDrum[2])
            {
                return "Yellow";
            }
            if (key == arrKeyToner[3] || key == arrKeyDrum[3])
            {
                return "Black";
            }
            return null;
        }

        /// <summary>
        /// Lower-cased colour for display, with "gray" standing in for any key SupplyColorN cannot
        /// place (belt, fuser or unknown).
        /// </summary>
        public static string SupplyColor(int key)
        {
            string color = SupplyColorN(key);
            return color != null ? color.ToLower() : "gray";
        }

        /// <summary>
        /// Classifies a key by array membership. Keys found in none of the toner, drum, belt or
        /// fuser arrays give null.
        /// </summary>
        public static string SupplyType(int key)
        {
            if (key == arrKeyToner[0] || key == arrKeyToner[1] || key == arrKeyToner[2] || key == arrKeyToner[3])
            {
                return "Toner";
            }
            if (key == arrKeyDrum[0] || key == arrKeyDrum[1] || key == arrKeyDrum[2] || key == arrKeyDrum[3])
            {
                return "Drum";
            }
            if (key == arrKeyBelt[0])
            {
                return "Belt";
            }
            if (key == arrKeyFuser[0])
            {
                return "Fuser";
            }
            return null;
        }

        /// <summary>
        /// Joins colour and type with a space, for example "Cyan Toner" for key 466 or "Fuser" for
        /// 465. When both parts are null the concatenation yields an empty string, not null.
        /// </summary>
        public static string SupplyColorType(int key)
        {
            string color = SupplyColorN(key);
            string type = SupplyType(key);
            return (color == null ? null : color + " ") + type;
        }

        /// <summary>
        /// Finds the toner key's index and returns the size key at that index; for example
        /// keyBlackToner (index 3) gives 2685. Keys that are not toner keys give 0.
        /// </summary>
        public static int TonerSizeKey(int tonerKey)
        {
            for (int i = 0; i < arrKeyToner.Length; i++)
            {
                if (arrKeyToner[i] == tonerKey)
                {
                    return arrTonerSize[i];
                }
            }
            return 0;
        }

        // Printer status
        public enum States
        {
            Idle,
            Busy,
            Done
        }

        // Printer statuses
        public enum Statuses
        {
            Active,
            Disabled,
            Inactive,
            /// <summary>
            /// Aliases share the underlying value, so Deleted compares equal to Disabled, available
            /// to Active and Inactivated to Inactive.
            /// </summary>
            Deleted = Disabled,
            available = Active,
            Inactivated = Inactive,
        }

        // Types
        public enum Types
        {
            Printer,
            Group,
        }

        /// <summary> Types as the alert pages name them; an organizer is a group. </summary>
        public enum PSVPrinterType
        {
            Printer = Types.Printer,
            Group = Types.Group,
            /// <summary>
            /// Organizer has the same value as Group, so the two cannot be told apart once stored
            /// as an int.
            /// </summary>
            Organizer = Types.Group
        }

        /// <summary> The values of Type, as ints. </summary>
        public static class PrintDeviceType
        {
            /// <summary>
            /// Equals Type_Printer_0, the value that Type holds for a single device.
            /// </summary>
            public const int Printer = Type_Printer_0;
        }

        public delegate bool FilterDelegate(PSVPrinter p);

        public class DtValue
        {
            public DateTime dt;
            public string value;
        }

        public class Pattr
        {
            /// <summary>
            /// All three timestamps start at DateTime.MinValue until set.
            /// </summary>
            public DateTime dtRefreshedProperties = DateTime.MinValue;
            public DateTime dtRefreshedPrinter = DateTime.MinValue;
            public DateTime dtRefreshedNetwork = DateTime.MinValue;
        }

        /// <summary>
        /// One cached VarVal entry: the value text and its timestamp stored as Age, which is whole
        /// minutes after dt0 (see SetVarV).
        /// </summary>
        public class VarV
        {
            public int Age;
            public string Value;

            public DateTime dtUpdated
            {
                get
                {
                    return DateTimeUtil.Mins2DT(Age);
                }
            }
        }

        // Password statuses
        public enum PasswordStatuses
        {
            /// <summary>
            /// Every other member is an alias of one of these three values, so the aliases convert
            /// to and from _PasswordStatus like the value they share.
            /// </summary>
            Unknown = 0,
            Valid = 1,
            Invalid = 2,
            Good = Valid,
            Verified = Valid,
            Bad = Invalid,
            UnknownError = Unknown,
            NotSure = Unknown,
            PasswordWorked = Valid,
            PasswordFailed = Invalid
        }

        // Statuses
        public static int iStatusActive = (int)Statuses.Active;
        /// <summary>
        /// These int copies of the Statuses values are what the Status field holds, so comparisons
        /// against them work without casts.
        /// </summary>
        public static int iStatusDisabled = (int)Statuses.Disabled;
        public static int iStatusInactive = (int)Statuses.Inactive;
        public static int iStatusDeleted = (int)Statuses.Deleted;

        // Types
        public static int iTypePrinter = (int)Types.Printer;
        public static int iTypeGroup = (int)Types.Group;

        /// <summary>
        /// Zero point for every Age value: SetVarV, GetValueAge and Age2DateTime all count whole
        /// minutes from here.
        /// </summary>
        public static DateTime dt0 = new DateTime(2000, 1, 1);

        // Capability Keys and Max Keys
        #region Capability and Max Keys

        private static SortedDictionary<int, int> dMaxKey2CapabilityKey = null;
        /// <summary>
        /// Inverse of dMaxKey2CapabilityKey. Both maps are built on first access from the drum,
        /// belt and fuser arrays only, so toner keys are in neither.
        /// </summary>
        private static SortedDictionary<int, int> dCapabilityKey2MaxKey = null;
        public static SortedDictionary<int, int> MaxKey2CapabilityKey
        {
            get
            {
                if (dMaxKey2CapabilityKey == null)
                {
                    LoadMaxKey2CapabilityKey();
                }
                return dMaxKey2CapabilityKey;
            }
        }
        /// <summary>
        /// Fills the limit-key-to-capability-key map, for example 1422 to 465 for the fuser. A
        /// later entry with the same limit key would overwrite an earlier one.
        /// </summary>
        private static void LoadMaxKey2CapabilityKey()
        {
            dMaxKey2CapabilityKey = new SortedDictionary<int, int>();

            for (int iDrum = 0; iDrum < arrKeyDrum.Length; iDrum++)
            {
                dMaxKey2CapabilityKey[arrDrumLimits[iDrum]] = arrKeyDrum[iDrum];
            }
            for (int iBelt = 0; iBelt < arrKeyBelt.Length; iBelt++)
            {
                dMaxKey2CapabilityKey[arrBeltLimits[iBelt]] = arrKeyBelt[iBelt];
            }
            for (int iFuser = 0; iFuser < arrKeyFuser.Length; iFuser++)
            {
                dMaxKey2CapabilityKey[arrFuserLimits[iFuser]] = arrKeyFuser[iFuser];
            }
        }

        public static SortedDictionary<int, int> CapabilityKey2MaxKey
        {
            get
            {
                if (dCapabilityKey2MaxKey == null)
                {
                    LoadCapabilityKey2MaxKey();
                }
                return dCapabilityKey2MaxKey;
            }
        }
        /// <summary>
        /// Returns the limit key paired with a drum, belt or fuser capability key, or 0 for any
        /// other key. Callers use 0 to mean that no percentage can be derived.
        /// </summary>
        public static int GetCapabilityMaxKey(int iCapabilityKey)
        {
            if (!CapabilityKey2MaxKey.ContainsKey(iCapabilityKey))
            {
                return 0;
            }
            return CapabilityKey2MaxKey[iCapabilityKey];
        }
        /// <summary>
        /// Fills the capability-key-to-limit-key map from the same parallel arrays, for example 463
        /// to 1418.
        /// </summary>
        private static void LoadCapabilityKey2MaxKey()
        {
            dCapabilityKey2MaxKey = new SortedDictionary<int, int>();

            for (int iDrum = 0; iDrum < arrKeyDrum.Length; iDrum++)
            {
                dCapabilityKey2MaxKey[arrKeyDrum[iDrum]] = arrDrumLimits[iDrum];
            }
            for (int iBelt = 0; iBelt < arrKeyBelt.Length; iBelt++)
            {
                dCapabilityKey2MaxKey[arrKeyBelt[iBelt]] = arrBeltLimits[iBelt];
            }
            for (int iFuser = 0; iFuser < arrKeyFuser.Length; iFuser++)
            {
                dCapabilityKey2MaxKey[arrKeyFuser[iFuser]] = arrFuserLimits[iFuser];
            }
        }
        #endregion

        /// <summary>
        /// Remembers which key (the main key or one of its sub-keys) last supplied a value for a
        /// requested key. This lets VarValQCE skip condition checks on later reads. It is guarded
        /// by lock_dKey2KeyUsed and dropped by ReloadVarVal.
        /// </summary>
        private SortedDictionary<int, int> dKey2KeyUsed;
        private object lock_dKey2KeyUsed = new object();

        /// <summary>
        /// Returns the value for iKey from the loaded values or from dVarValNew. iReturnKey reports
        /// which key supplied it (0 when none did) and iAge gives its age in minutes after dt0.
        /// Errors are logged and give null with both outputs 0.
        /// </summary>
        public string VarValQCE(int iKey, bool bUseVarValNew, out int iReturnKey, out int iAge)
        {
            try
            {
                // Key 474 is answered from the in-memory group membership (csvParentGroups), not
                // from stored values, and reports age 0.
                if (iKey == 474)
                {
                    iReturnKey = iKey;
                    iAge = 0;
                    return csvParentGroups;
                }

                String rtn;
                // The key-to-key cache is used only for loaded values. Reads from dVarValNew
                // always resolve afresh because the new set can differ from the loaded one.
                var useDictionary = !bUseVarValNew;

                if (useDictionary)
                {
                    //first check if a key2key mappping has been cached.
                    iReturnKey = 0;
                    lock (lock_dKey2KeyUsed)
                    {
                        if (dKey2KeyUsed == null)
                        {
                            dKey2KeyUsed = new SortedDictionary<int, int>();
                        }
                        else if (dKey2KeyUsed.ContainsKey(iKey))
                        {
                            iReturnKey = dKey2KeyUsed[iKey];
                        }
                    }

                    // On a cache hit, conditions are not re-evaluated: the cached key's current
                    // value is returned, or "" when it has since gone.
                    if (iReturnKey != 0)
                    {
                        return ( GetVarValValue(iReturnKey, out iAge) ?? string.Empty );
                    }
                }

                rtn = null;
                // Negative keys are not dictionary keys and are read directly. A null or empty
                // value counts as not found, so it is not cached.
                if (iKey < 0)
                {
                    rtn = GetVarValValue(iKey, out iAge);
                    iReturnKey = (!string.IsNullOrEmpty(rtn)) ? iKey : 0;
                }
                else
                {
                    KeyElement ke = PsvConfig.datadict.GetKey(iKey);
                    // Dictionary keys go through the KeyElement overload, which turns "not found"
                    // into "" but leaves iReturnKey at 0, so nothing is cached.
                    rtn = VarValQCE(ke, bUseVarValNew, out iReturnKey, out iAge);
                }
                
                //cache a key2key mapping
                if (useDictionary && iReturnKey != 0)
                {
                    lock (lock_dKey2KeyUsed)
                    {
                        dKey2KeyUsed[iKey] = iReturnKey;
                    }
                }
                return rtn;
            }
            catch (Exception e1)
            {
                TraceUtil.LogMessage("Error in VarValQCE() P_ID=" + P_ID + " Key=" + iKey);
                TraceUtil.LogError(e1);
            }
            iReturnKey = iAge = 0;
            return null;
        }

        /// <summary>
        /// Returns the key that actually supplies key's loaded value, 0 when none does. As a side
        /// effect this fills the key-to-key cache.
        /// </summary>
        public int GetKeyUsed(int key)
        {
            int keyUsed, age;
            VarValQCE(key, false, out keyUsed, out age);
            return keyUsed;
        }

        public string VarValQCE(int iKey, bool bUseVarValNew)
        {
            int iReturnKey = 0, iAge = 0;
            return VarValQCE(iKey, bUseVarValNew, out iReturnKey, out iAge);
        }

        public string VarValQCE(DDK ddkey)
        {
            int iReturnKey, iAge;
            return VarValQCE((int)ddkey, false, out iReturnKey, out iAge);
        }

        public int GetKeyUsedForVarVal(int iKey)
        {
            int iReturnKey = 0, iAge = 0;
            VarValQCE(iKey, false, out iReturnKey, out iAge);
            return iReturnKey;
        }

        /// <summary>
        /// For drum, belt and fuser keys (those with a limit key) the result is the remaining
        /// percentage as text; all other keys return their plain value as VarValQCE does.
        /// </summary>
        public string VarValQC100E(int iKey, bool bUseVarValNew, out int iReturnKey, out int iAge)
        {
            iReturnKey = 0;
            iAge = 0;
            if (!CapabilityKey2MaxKey.ContainsKey(iKey))
            {
                return VarValQCE(iKey, bUseVarValNew, out iReturnKey, out iAge);
            }
            else
            {
                return GetSuppliesPercentage(iKey, bUseVarValNew, out iReturnKey, out iAge);
            }
        }

        public string VarValQC100E(int iKey, bool bUseVarValNew)
        {
            int iReturnKey = 0, iAge = 0;
            return VarValQC100E(iKey, bUseVarValNew, out iReturnKey, out iAge);
        }

        /// <summary>
        /// Reads loaded values and returns "" instead of null when no key supplies a value.
        /// </summary>
        public string VarValQCE(KeyElement ke)
        {
            int iReturnKey = 0, iAge = 0;
            string s = VarValQC(ke, false, out iReturnKey, out iAge);
            if (s != null)
            {
                return s;
            }
            return "";
        }

        /// <summary>
        /// Same as VarValQC, but with "" replacing null so callers can concatenate without checks.
        /// </summary>
        public string VarValQCE(KeyElement ke, bool bUseVarValNew, out int iReturnKey, out int iAge)
        {
            iReturnKey = 0;
            iAge = 0;
            string s = VarValQC(ke, bUseVarValNew, out iReturnKey, out iAge);
            if (s != null)
            {
                return s;
            }
            return "";
        }

        public string VarValQC(KeyElement ke)
        {
            int iReturnKey = 0, iAge = 0;
            return VarValQC(ke, false, out iReturnKey, out iAge);
        }

        /// <summary>
        /// Looks the key up in the data dictionary first. An unknown key makes VarValQC throw on
        /// the null element, which is not caught here.
        /// </summary>
        public string VarValQC(int iKey, bool bUseNewVarVal)
        {
            int iReturnKey = 0, iAge = 0;
            return VarValQC(PsvConfig.datadict.GetKey(iKey), bUseNewVarVal, out iReturnKey, out iAge);
        }

        public string VarValQC(DDK ddKey)
        {
            int iReturnKey = 0, iAge = 0;
            return VarValQC(PsvConfig.datadict.GetKey((int)ddKey), false, out iReturnKey, out iAge);
        }

        private string VarValQM(int iKey)
        {
            return VarValQM(iKey, false);
        }

        /// <summary>
        /// Model is answered from the Model field, not from stored values. Every other key goes
        /// through VarValQ, which applies no conditions.
        /// </summary>
        public String VarValQM(int iKey, bool bUseVarValNew)
        {
            int iReturnKey = 0, iAge = 0;

            if (iKey == Engine.KEY_MODEL)
            {
                return Model;
            }
            return VarValQ(iKey, bUseVarValNew, out iReturnKey, out iAge);
        }

        public String VarValQ(int iKey, out int iReturnKey, out int iAge)
        {
            return VarValQ(iKey, false, out iReturnKey, out iAge);
        }

        /// <summary>
        /// Resolves a dictionary key in a fixed order, and the first source that yields a value
        /// wins. The order is: fixed overrides from AdjustValue, computed custom keys, direct read
        /// for type-7 keys, the main key's own value, then each sub-key in list order. Exceptions
        /// are logged and give null.
        /// </summary>
        public string VarValQC(KeyElement ke, bool bUseNewVarVal, out int iReturnKey, out int iAge)
        {
            iAge = 0;
            iReturnKey = 0;

            // Asking for new values before any have been collected gives null rather than an
            // exception.
            if (bUseNewVarVal && dVarValNew == null)
            {
                return null;
            }

            string customValue;
            // Overrides come before every stored value, so a configured fixed limit replaces what
            // the device reported.
            if (AdjustValue(ke.iKey, bUseNewVarVal, out customValue))
            {
                iReturnKey = ke.iKey;
                return customValue;
            }

            try
            {
                String s = null;
                if (GetCustomValue(ke.iKey, ref s))
                {
                    iReturnKey = ke.iKey;
                    return s;
                }
                // Type-7 keys skip the condition check and the sub-key search entirely.
                if (ke.iType == 7) // Custom Variable Value use the key*100 index
                {
                    s = GetVarVal(ke.iKey, bUseNewVarVal);
                    if (s != null)
                    {
                        iReturnKey = ke.iKey;
                    }
                    return s;
                }
                // When the main key's condition fails, its sub-keys are not tried either.
                bool blCondMain = CheckCond(ke.iCondition, bUseNewVarVal);
                if (blCondMain == false)
                {
                    return null;
                }

                bool bHasVarMain = bUseNewVarVal ? dVarValNew.ContainsKey(ke.iKey) : this.VarValContainsKey(ke.iKey);
                if (bHasVarMain)
                {
                    StringElement seName = PsvConfig.datadict.GetString1(ke.iKey, 2);
                    // The main key's own value counts only when the key has a type-2 name string
                    // or an OID, or when the printer uses the PJL protocol. Otherwise the search
                    // goes straight to the sub-keys.
                    if ((seName != null && !String.IsNullOrEmpty(seName.Name))
                                || !string.IsNullOrEmpty(ke.sOID) || Protocol == "PJL")
                    {
                        s = bUseNewVarVal ? dVarValNew[ke.iKey] : GetVarValValue(ke.iKey, out iAge);
                        if (s != null)
                        {
                            iReturnKey = ke.iKey;
                            return s;
                        }
                    }
                }

                if (ke.alSubVars == null)
                {
                    return null;
                }
                // Sub-keys are tried in list order, each behind its own condition and override. A
                // sub-key whose stored value is null is passed over, so the next one can still
                // supply a value.
                foreach (KeyElement keSub in ke.alSubVars)
                {
                    /// SubKey level 1 Condition element
                    bool blCondSub1 = CheckCond(keSub.iCondition, bUseNewVarVal);
                    if (blCondSub1 == false)
                    {
                        continue;
                    }

                    // Adjust value, if necessary
                    if (AdjustValue(keSub.iKey, bUseNewVarVal, out customValue))
                    {
                        iReturnKey = keSub.iKey;
                        return customValue;
                    }

                    bool bHasVarSub = bUseNewVarVal ? dVarValNew.ContainsKey(keSub.iKey) : this.VarValContainsKey(keSub.iKey);
                    if (bHasVarSub)
                    {
                        String sSub = bUseNewVarVal ? dVarValNew[keSub.iKey] : GetVarValValue(keSub.iKey, out iAge);
                        if (sSub != null)
                        {
                            iReturnKey = keSub.iKey;
                            return sSub;
                        }
                    }
                }
            }
            catch (Exception e1)
            {
                TraceUtil.LogError(e1);
            }
            return null;
        }

        /// <summary>
        /// Returns a fixed value for certain keys instead of the stored one. Key 9017 always gets
        /// "90000", and so does keyBlackDrumMax while condition 367 holds. The four drum limit keys
        /// get "50000" while condition 502 holds. For example, 1419 with 502 true gives "50000".
        /// The 367 check runs first, so it wins for the black drum.
        /// </summary>
        private bool AdjustValue(int key, bool bUseNewVarVal, out string value)
        {
            if (key == 9017 ||
                (key == keyBlackDrumMax && CheckCond(367, bUseNewVarVal)))
            {
                TraceUtil.LogMessage("AdjustValue key=" + key);
                value = "90000";
                return true;
            }

            // Special handling for 50K drum
            if (key == keyBlackDrumMax || key == 1418 || key == 1419 || key == 1420)
            {
                if (CheckCond(502, bUseNewVarVal))
                {
                    TraceUtil.LogMessage("AdjustDrumSize50K key=" + key);
                    value = "50000";
                    return true;
                }
            }

            value = null;
            return false;
        }

        /// <summary>
        /// Per-instance cache for GetEqVarKeys. Each list is fixed the first time its key is asked
        /// for.
        /// </summary>
        Dictionary<int, int[]> dSubVarKeys;
        /// <summary>
        /// Returns the key followed by each sub-key whose condition held on the first call, as an
        /// array, for example [key, sub1, sub3]. Later condition changes do not alter the cached
        /// array. A key missing from the dictionary throws on the null element.
        /// </summary>
        public int[] GetEqVarKeys(int key)
        {
            if (dSubVarKeys == null)
                dSubVarKeys = new Dictionary<int, int[]>();
            if (!dSubVarKeys.ContainsKey(key))
            {
                List<int> lkeys = new List<int>();
                lkeys.Add(key);
                KeyElement ke = PsvConfig.datadict.GetKey(key);
                if (ke.alSubVars != null)
                {
                    foreach (KeyElement keSub in ke.alSubVars)
                    {
                        if (CheckCond(keSub.iCondition, false))
                            lkeys.Add(keSub.iKey);
                    }
                }
                dSubVarKeys[key] = lkeys.ToArray();
            }
            return dSubVarKeys[key];
        }

        /// <summary>
        /// Lighter lookup than VarValQC: no main-key or sub-key conditions and no overrides. It
        /// returns the first stored, non-null value among the key and its sub-keys. Key 0 and
        /// unknown keys give null.
        /// </summary>
        public String VarValQ(int iKey, bool bUseVarValNew, out int iReturnKey, out int iAge)
        {
            iAge = 0;
            iReturnKey = 0;

            // Key 0 is the "no key" value used elsewhere, so it is answered before any lookup.
            if (iKey == 0)
            {
                return null;
            }

            string s = null;
            if (GetCustomValue(iKey, ref s))
            {
                iReturnKey = iKey;
                return s;
            }
            if (iKey < 0)
            {
                iReturnKey = iKey;
                return GetVarVal(iKey, bUseVarValNew);
            }

            KeyElement ke = PsvConfig.datadict.GetKey(iKey);
            if (ke == null)
            {
                return null;
            }

            if (ke.iType == 7) // Custom Variable Value use the key*100 index
            {
                iReturnKey = iKey;
                return GetVarVal(iKey, bUseVarValNew);
            }

            bool bHasVar = bUseVarValNew ? dVarValNew.ContainsKey(iKey) : this.VarValContainsKey(iKey);
            if (bHasVar)
            {
                // Only keys with an OID, or any key on a PJL printer, may supply their own value;
                // otherwise only sub-keys are consulted.
                if ((ke != null && !String.IsNullOrEmpty(ke.sOID)) || Protocol == "PJL")
                {
                    s = bUseVarValNew ? dVarValNew[iKey] : GetVarValValue(iKey, out iAge);
                    if (s != null)
                    {
                        iReturnKey = iKey;
                        return s;
                    }
                }
            }
            if ((ke != null && ke.alSubVars != null))
            {
                foreach (KeyElement keSub in ke.alSubVars)
                {
                    bool bHasSubVar = bUseVarValNew ? dVarValNew.ContainsKey(keSub.iKey) : this.VarValContainsKey(keSub.iKey);
                    if (bHasSubVar)
                    {
                        s = bUseVarValNew ? dVarValNew[keSub.iKey] : GetVarValValue(keSub.iKey, out iAge);
                        if (s != null)
                        {
                            iReturnKey = keSub.iKey;
                            return s;
                        }
                    }
                }
            }
            return null;
        }

        public string GetVarVal(int iKey)
        {
            return GetVarVal(iKey, false);
        }

        /// <summary>
        /// In new mode, dVarValNew must exist or ContainsKey throws. In loaded mode the stored
        /// value is read directly, without the computed custom keys.
        /// </summary>
        public string GetVarVal(int iKey, bool bUseNewVarVal)
        {
            if (bUseNewVarVal)
            {
                if (!dVarValNew.ContainsKey(iKey))
                    return null;
                return dVarValNew[iKey];
            }
            return GetVarValValue(iKey);
        }

        public int TryKey(KeyElement ke)
        {
            return TryKey(ke, true);
        }
        /// <summary>
        /// Gives each key a code that tells the poller whether and how to query it. Checks run in
        /// order: -1 for keys without an OID or not on the special model's list, fixed codes for
        /// listed model exceptions, -2 when the key's condition fails, 1 when nothing is loaded or
        /// the key has no entry, 0 when the entry's value is null, and 2 otherwise.
        /// </summary>
        public int TryKey(KeyElement ke, bool bSpecialKeyFiltering)
        {
            bool bMC560 = bSpecialKeyFiltering && "MC560" == Model;
            if (ke.sOID == null || "" == ke.sOID)
                return -1;

            if (bMC560)
            {
                // For this model, only keys on the listed command set are queried. Every listed
                // key returns 1 here, before the condition check, which therefore does not apply
                // to it.
                if (!MC560PJLCommands.MC560_Keys.Contains(ke.iKey))
                    return -1;
                return 1; // Attempt only once
            }

            if ("MC561" == Model)
            {
                if (ke.iKey == 326 || ke.iKey == 327 || ke.iKey == 328 || ke.iKey == 329 || ke.iKey == 336
                    || ke.iKey == 340 || ke.iKey == 341 || ke.iKey == keyBlackDrumMax || ke.iKey == 1421 || ke.iKey == 1422)
                {
                    // Do not try some OIDs for MC561. 
                    return 2; // Do not retry 
                }
            }
            // B6500 Toner keys do not work
            if ("B6500" == Model && Models.IsB6500TonerKey(Model, ke.iKey))
                return 1;
            
            if (!CheckCond(ke.iCondition, false))
                return -2;
            if (VarValIsNull())
                return 1;
            if (bMC560)
                return 1; // Try once
            if (!VarValContainsKey(ke.iKey))
                return 1;
            if (GetVarValValue(ke.iKey) == null)
                return 0;
            return 2;
        }

        public static int TryKey(PSVPrinter p, KeyElement ke)
        {
            return p.TryKey(ke);
        }

        /// <summary>
        /// Computes a remaining percentage from a value key and its limit key. Both must read as
        /// plain integers, and the limit must be positive. With iKeyLimit 0 the raw integer is
        /// returned as it is. iReturnKey and iAge describe the value key, not the limit.
        /// </summary>
        public bool KeyVal100(int iKey, int iKeyLimit, bool bUseVarValNew, out int iVal100, out int iReturnKey, out int iAge)
        {
            iVal100 = -1;
            iReturnKey = 0;
            iAge = 0;
            int iVal, iValLimit;

            string s = VarValQCE(iKey, bUseVarValNew, out iReturnKey, out iAge);
            // Values such as "12.5" or "1,000" fail int.TryParse, so no percentage is produced and
            // iVal100 stays -1.
            if (string.IsNullOrEmpty(s) || !int.TryParse(s, out iVal))
            {
                return false;
            }
            if (iKeyLimit == 0)
            {
                iVal100 = iVal;
                return true;
            }
            s = VarValQCE(iKeyLimit, bUseVarValNew);
            if (string.IsNullOrEmpty(s) || !int.TryParse(s, out iValLimit) || iValLimit <= 0)
            {
                return false;
            }
            // For example, value 30000 against limit 90000 gives 66.
            iVal100 = ValAndMaxToPercent(iVal, iValLimit);
            return true;
        }

        public bool KeyVal100(int iKey, int iKeyLimit, bool bUseVarValNew, out int iVal100, out int iReturnKey)
        {
            iReturnKey = 0;
            int iAge = 0;
            return KeyVal100(iKey, iKeyLimit, bUseVarValNew, out iVal100, out iReturnKey, out iAge);
        }

        public bool KeyVal100(int iKey, int iKeyLimit, bool bUseVarValNew, out int iVal100)
        {
            int iReturnKey = 0, iAge = 0;
            return KeyVal100(iKey, iKeyLimit, bUseVarValNew, out iVal100, out iReturnKey, out iAge);
        }

        /// <summary>
        /// True only when a limit key exists and KeyVal100 produced a percentage. Otherwise iVal100
        /// is -1.
        /// </summary>
        private bool GetCapabilityPercentage(int iCapabilityKey, bool bUseVarValNew, out int iVal100)
        {
            iVal100 = -1;
            int iLimitKey = GetCapabilityMaxKey(iCapabilityKey);
            if (iLimitKey > 0)
            {
                KeyVal100(iCapabilityKey, iLimitKey, bUseVarValNew, out iVal100);
            }
            return (iVal100 != -1);
        }

        /// <summary>
        /// Returns the percentage as text, or "" when the key has no limit key or either value is
        /// missing or not an integer.
        /// </summary>
        private string GetSuppliesPercentage(int iCapabilityKey, bool bUseVarValNew, out int iReturnKey, out int iAge)
        {
            iReturnKey = 0;
            iAge = 0;
            int iLimitKey = GetCapabilityMaxKey(iCapabilityKey);
            if (iLimitKey == 0)
            {
                return string.Empty;
            }
            int iVal100;
            KeyVal100(iCapabilityKey, iLimitKey, bUseVarValNew, out iVal100, out iReturnKey, out iAge);
            if (iVal100 == -1)
            {
                return string.Empty;
            }
            return iVal100.ToString();
        }

        private string GetSuppliesPercentage(int iCapabilityKey, bool bUseVarValNew)
        {
            int iReturnKey = 0, iAge = 0;
            return GetSuppliesPercentage(iCapabilityKey, bUseVarValNew, out iReturnKey, out iAge);
        }

        /// <summary>
        /// Turns a used count and its limit into the remaining percentage with integer division:
        /// 100 * (90000 - 30000) / 90000 = 66. A value above the limit would give a negative
        /// result, so it is clamped to 0. iValLimit must be non-zero; callers here pass only
        /// positive limits.
        /// </summary>
        public static int ValAndMaxToPercent(int iVal, int iValLimit)
        {
            int ret = 100 * (iValLimit - iVal) / iValLimit;
            if (ret < 0)
                ret = 0; // Neverending
            else if (iVal > 100)
                iVal = 100; // Negative
            return ret;
        }

        /// <summary>
        /// Replaces negative integers with "0" for every key except the listed ones, which are
        /// returned unchanged. For example, "-5" becomes "0", but "-5.2" and non-numeric text fail
        /// int.TryParse and pass through as they are.
        /// </summary>
        public static string ChangeNegativeNumber(int key, string value)
        {
            // no rectifying key 4934
            // do not change Printer total mono/color page count
            // no rectifying key 4935
            if (key == 4934 || key == 4935 
                // no rectifying page count for markvision
                || key == 4401 || key == 597 || key == 4402 || key == 4399 || key == 4400 || key == 4403
                || key == 1321 // Xerox 6700 returns negative page counts
                || key == 5282 // Lexmark printer report time 
                || key == 3454 // value out of range
                || key == 3455 // value out of range
                || key == 3461

                // konica minolta key:3461,3462,3463  switch getting port count
                || key == 3462
                || key == 3463
               )
            {
                return value;
            }

            int iValue;
            bool b = int.TryParse(value, out iValue);
            if (b && iValue < 0)
            {
                value = "0";
            }
            return value;
        }

        // Status keys
        #region iStatusKeys

        private static List<int> lstPrinterStatusKeys = null;
        /// <summary>
        /// The status keys are these four parent keys plus all their sub-keys. The list is built
        /// once per process from the data dictionary, the first time PrinterStatusKeys is read.
        /// </summary>
        private static int[] PrinterStatusParentKeys = { SnmpUtil.keyStatusCodes, SnmpUtil.keyStatusDescs, Engine.KEY_CONTPNL, Engine.KEY_STATUS };
        public static List<int> PrinterStatusKeys
        {
            get
            {
                if (lstPrinterStatusKeys == null)
                {
                    LoadPrinterStatusKeys();
                }
                return PSVPrinter.lstPrinterStatusKeys;
            }
        }
        /// <summary>
        /// Sub-keys are added without checking their conditions, so the list does not depend on any
        /// printer.
        /// </summary>
        private static void LoadPrinterStatusKeys()
        {
            lstPrinterStatusKeys = new List<int>();
            foreach (int iKey in PrinterStatusParentKeys)
            {
                lstPrinterStatusKeys.Add(iKey);
                KeyElement ke = PsvConfig.datadict.GetKey(iKey);
                if (ke.alSubVars != null)
                {
                    foreach (KeyElement keSub in ke.alSubVars)
                    {
                        lstPrinterStatusKeys.Add(keSub.iKey);
                    }
                }
            }
        }
        /// <summary>
        /// Linear search of the list; the first call also triggers the load.
        /// </summary>
        internal static bool IsStatusKey(int iKey)
        {
            return PrinterStatusKeys.Contains(iKey);
        }

        #endregion
        // Address keys
        #region AddressKeys
        private static List<int> lstPrinterAddressKeys = null;
        /// <summary>
        /// The address keys are this parent key plus its sub-keys, built the same way as the status
        /// keys.
        /// </summary>
        private static int[] PrinterAddressParentKeys = { 450 };
        public static List<int> PrinterAddressKeys
        {
            get
            {
                if (lstPrinterAddressKeys == null)
                {
                    LoadPrinterAddressKeys();
                }
                return PSVPrinter.lstPrinterAddressKeys;
            }
        }
        private static void LoadPrinterAddressKeys()
        {
            lstPrinterAddressKeys = new List<int>();
            foreach (int iKey in PrinterAddressParentKeys)
            {
                lstPrinterAddressKeys.Add(iKey);
                KeyElement ke = PsvConfig.datadict.GetKey(iKey);
                if (ke.alSubVars != null)
                {
                    foreach (KeyElement keSub in ke.alSubVars)
                    {
                        lstPrinterAddressKeys.Add(keSub.iKey);
                    }
                }
            }
        }
        internal static bool IsAddressKey(int iKey)
        {
            return PrinterAddressKeys.Contains(iKey);
        }
        #endregion

        /// <summary>
        /// Keys computed on demand rather than stored: 1878 gives P_ID, 9020 the serial number of
        /// the printer that key 3781 points to, 9042 the date the printer was added, and 9044 the
        /// last response time. True means value was set, even when it was set to null.
        /// </summary>
        private bool GetCustomValue(int key, ref string value)
        {
            switch (key)
            {
                case 1878:
                    //some queries on VarVal don't join Printer table can refer to current printer's P_ID
                    value = P_ID.ToString();
                    break;
                case 9020:
                    value = GetReplacedSerialNumber();
                    break;
                case 9042:
                    value = GetAddedDateTime();
                    break;
                case 9044:
                    value = GetLastRespondedStr();
                    break;
                default:
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Key 3781 holds another printer's P_ID. That printer is looked up in PSVDataCache, and
        /// its key 1351 is read, the same key SerialNumber starts from. A missing or non-integer
        /// id, an unknown printer or any exception gives null.
        /// </summary>
        public string GetReplacedSerialNumber()
        {
            try
            {
                var key = 3781;
                var v = GetVarVal(key);
                int p_id;
                if (string.IsNullOrEmpty(v) || !int.TryParse(v, out p_id))
                {
                    return null;
                }
                var replacedPrinter = PSVDataCache.Get().GetPrinter(p_id);
                return replacedPrinter == null ? null : replacedPrinter.VarValQC(1351, false);
            }
            catch (Exception ex)
            {
                PSVCore.TraceUtil.LogError(ex);
            }
            return null;
        }

        /// <summary>
        /// Returns the stored key-9042 value when there is one. Otherwise it takes the start time
        /// that VarLog recorded for the key that supplied Model and writes the result back under
        /// 9042. GetVarVal reads the stored value without going through GetCustomValue, which keeps
        /// this from re-entering itself.
        /// </summary>
        public string GetAddedDateTime()
        {
            var key = 9042;
            var dtStr = GetVarVal(key);
            if (dtStr != null)
            {
                return dtStr;
            }
            int OID_Key;
            int age;
            VarValQCE(Engine.KEY_MODEL, false, out OID_Key, out age);
            // A printer whose Model value has no supplying key gets no database query and returns
            // null.
            if (OID_Key != 0)
            {
                using (var pdb = EditionOption.NewPsvDatabase())
                {
                    var addedDt = OBTAVEL.Common.Data.VarLog.
                                    ReadStartDt(pdb, P_ID, OID_Key);
                    dtStr = addedDt != null
                                ? DateTimeUtil.DateTimeStr(addedDt.Value)
                                : null;
                    SaveVarVal(pdb, key, dtStr, DateTime.Now);
                }
            }
            return dtStr;
        }

        public string GetLastRespondedStr()
        {
            var last = LastRespondedDt;
            if (last != DateTime.MinValue)
            {
                return DateTimeUtil.DateTimeStr(last);
            }
            return null;
        }

        /// <summary>
        /// Uses the timestamp of the Model value as the time the device last answered, and
        /// DateTime.MinValue when no key supplies Model.
        /// </summary>
        public DateTime LastRespondedDt
        {
            get
            {
                int OID_Key;
                int age;
                VarValQCE(Engine.KEY_MODEL, false, out OID_Key, out age);
                if (OID_Key == 0)
                {
                    return DateTime.MinValue;
                }
                return DateTimeUtil.Mins2DT(age);
            }
        }

        /// <summary>
        /// Reads this printer's row for key straight from the database, ignoring the cache, and
        /// returns null when there is no row.
        /// </summary>
        public DtValue ReadDtValue(PsvDatabase pdb, int key)
        {
            pdb.DotSql.Select.All.From.Tbl("VarVal").Where.Fld("Key").EQ.Int(key).
                And.Fld("P_ID").EQ.Int(P_ID).GetReader();
            if (!pdb.Read())
            {
                return null;
            }
            return new DtValue
            {
                dt = pdb.ReadDt("DT"),
                value = pdb.ReadStrN("Value")
            };
        }

        public bool IsDevice
        {
            get
            {
                return Type == (int)Types.Printer;
            }
        }

        public bool IsGroup
        {
            get
            {
                return Type == (int)Types.Group;
            }
        }

        /// <summary>
        /// An encrypted value under key 9011 takes precedence. The Pwd column (_Pwd) is used only
        /// when key 9011 has no value.
        /// </summary>
        public string Pwd
        {
            get
            {
                string enc = GetEncVarValValue(9011);
                return enc ?? _Pwd;
            }
            private set { _Pwd = value; }
        }

        /// <summary>
        /// True only when key 5225 holds exactly "true". A missing value counts as false.
        /// </summary>
        public bool useHTTPS
        {
            get
            {
                bool? use = GetVarValBoolN(5225);
                return use == true;
            }
        }

        private string AddComma(string s)
        {
            return string.IsNullOrEmpty(s) ? s : ", " + s;
        }

        /// <summary>
        /// A group shows "Group: " with its name and location, marked inactive or deleted by
        /// Status. A device shows address, model, name and location joined by ", ". Empty parts are
        /// skipped: a group named "Main" with no location shows "Group: Main".
        /// </summary>
        public string Title
        {
            get
            {
                if (!IsDevice)
                {
                    return "Group: " +
                            Name + AddComma(Location) +
                            (Status == (int)PSVPrinter.Statuses.Inactive ? " (Inactive)" :
                            (Status == (int)PSVPrinter.Statuses.Disabled ? " (Deleted)" : null));
                }
                return Address + 
                    AddComma(Model) + 
                    AddComma(Name) + 
                    AddComma(Location);
            }
        }

        /// <summary>
        /// Resolved once and cached, but only when the result is non-empty, so a failed DNS lookup
        /// is retried on the next read. Protocols other than "DNS" use Address unchanged.
        /// </summary>
        public string IPaddress
        {
            get
            {
                if (string.IsNullOrEmpty(_IPaddress))
                {
                    _IPaddress = Protocol == "DNS" ?
                                Engine.DNS2IPaddress(Address) : Address;
                }
                return _IPaddress;
            }
        }

        /// <summary>
        /// Resolved through key 1351 and its equivalent keys with trimming, and cached once
        /// non-empty. ReadPrinter fills it from the SerialNumber column through the setter.
        /// </summary>
        public string SerialNumber
        {
            get
            {
                if (string.IsNullOrEmpty(_SerialNumber))
                {
                    int age, keyUsed;
                    _SerialNumber = GetNonEmptyValue(1351, true, out age, out keyUsed);
                }
                return _SerialNumber;
            }
            set
            {
                _SerialNumber = value;
            }
        }

        /// <summary>
        /// Walks Key.EqVarKeys(keyStart) in order and returns the first value that is non-null and
        /// non-blank after optional trimming, together with its key and age. When none qualifies,
        /// the result is null and both outputs are 0.
        /// </summary>
        public string GetNonEmptyValue(int keyStart, bool trim,
                                        out int age, out int keyUsed)
        {
            foreach (int key in Key.EqVarKeys(keyStart))
            {
                var tempValue = GetVarValValue(key, out age);
                //Skip blank and null
                if (tempValue != null)
                {
                    if (trim) { tempValue = tempValue.Trim(); }
                    if (tempValue != "")
                    {
                        keyUsed = key;
                        return tempValue;
                    }
                }
            }
            keyUsed = age = 0;
            return null;
        }

        public object Context { get; set; }

        /// <summary>
        /// Joins the parent group names with ", ", for example "North, Lab". Null when the printer
        /// belongs to no group.
        /// </summary>
        public string csvParentGroups
        {
            get
            {
                if (listParentGroups == null || listParentGroups.Count == 0)
                {
                    return null;
                }
                string result = null;
                foreach (PSVPrinter grp in listParentGroups)
                {
                    if (result != null) result += ", ";
                    result += grp.Name;
                }
                return result;
            }
        }

        public Dictionary<int, PSVPrinter> Printers
        {
            get
            {
                return _Printers;
            }
            // Replacing the dictionary drops the sorted copy. Changing the contents of the
            // existing dictionary does not, so PrintersSorted can then be out of date.
            set
            {
                _Printers = value;
                _SortedPrinters = null;
            }
        }

        PSVPrinter[] _SortedPrinters;
        /// <summary>
        /// Members sorted by Address using the default string comparer and cached. Members that
        /// share an address collapse to the last one enumerated.
        /// </summary>
        public IEnumerable<PSVPrinter> PrintersSorted
        {
            get
            {
                if (_SortedPrinters == null)
                {
                    var sdPrinters = new SortedDictionary<string, PSVPrinter>();
                    foreach (var p in Printers.Values)
                    {
                        sdPrinters[p.Address] = p;
                    }
                    _SortedPrinters = new PSVPrinter[sdPrinters.Count];
                    int i = 0;
                    foreach (var p in sdPrinters.Values)
                    {
                        _SortedPrinters[i++] = p;
                    }
                }
                return _SortedPrinters;
            }
        }

        // Read PSVPrinter from Database
        public static PSVPrinter ReadPrinter(PSVCore.ObtavelDatabase pdb, PSVPrinter p)
        {
            if (p == null)
            {
                p = new PSVPrinter(pdb.ReadInt0("Type"));
            }
            p.P_ID = pdb.ReadInt0("P_ID");
            p.dtStatusUpdated = pdb.ReadDt("LastUpdate");
            p.Name = pdb.ReadStrE("Name");
            p.Location = pdb.ReadStrE("Location");
            p.Contact = pdb.ReadStrE("Contact");
            p.Address = pdb.ReadStrE("Address");
            p.Model = pdb.ReadStrE("Model");
            p.Protocol = pdb.ReadStrE("Protocol");
            p.Pwd = pdb.ReadStrE("Pwd");
            p.MACaddress = pdb.ReadStrE("MACaddress");
            p.Community = pdb.ReadStrE("Community");
            p.RS_ID = pdb.ReadInt0("RS_ID");
            p.RP_ID = pdb.ReadInt0("RP_ID");
            p.Status = pdb.ReadInt0("Status");
            p.Admin = pdb.ReadInt0("ADMIN");
            p.MapFile = pdb.ReadStrE("MapFile");
            p.SubnetID = pdb.ReadInt0("SubnetID");
            p.dtStatusUpdated = pdb.ReadDt("LastUpdate");
            p.SerialNumber = pdb.ReadStrE("SerialNumber");
            // A null PasswordStatus column stays null, which PasswordStatus reports as Unknown.
            p._PasswordStatus = pdb.ReadIntN("PasswordStatus");

            return p;
        }

        /// <summary>
        /// Reading dVarV loads the values from the database first when they are not in memory.
        /// </summary>
        public bool VarValIsNull()
        {
            return dVarV == null;
        }

        public bool VarValContainsKey(int iKey)
        {
            return dVarV.ContainsKey(iKey);
        }

        /// <summary>
        /// Computed custom keys are answered first and report age 0. A missing key and a key cached
        /// as absent (null entry) both give null with age 0.
        /// </summary>
        public string GetVarValValue(int iKey, out int iAge)
        {
            iAge = 0;
            string value = null;
            if (GetCustomValue(iKey, ref value))
            {
                return value;
            }
            if (!dVarV.ContainsKey(iKey) || dVarV[iKey] == null)
            {
                iAge = 0;
                return null;
            }
            var v = dVarV[iKey];
            iAge = v.Age;
            return v.Value;
        }

        /// <summary>
        /// Returns the value and its timestamp. Age 0 is treated as "no timestamp" and gives a null
        /// dtn.
        /// </summary>
        public string GetVarValDt(int key, out DateTime? dtn)
        {
            int age;
            var value = GetVarValValue(key, out age);
            dtn = age == 0 ? null : (DateTime?)Age2DateTime(age);
            return value;
        }
        /// <summary>
        /// Stored values only: unlike the overload with an age output, this does not answer the
        /// computed custom keys.
        /// </summary>
        public string GetVarValValue(int iKey)
        {
            if (!dVarV.ContainsKey(iKey) || dVarV[iKey] == null)
            {
                return null;
            }
            return dVarV[iKey].Value;
        }

        /// <summary>
        /// Decrypts the stored text, so an encrypted value such as key 9011 comes back as plain
        /// text.
        /// </summary>
        public string GetEncVarValValue(int iKey)
        {
            return PSVCore.Crypto.Pwd.Decrypt(GetVarValValue(iKey));
        }

        /// <summary>
        /// Creates or updates the in-memory entry. Age is minutes after dt0, truncated, so a dt one
        /// day after dt0 gives 1440. A null dt gives Age 0, which readers treat as "no timestamp".
        /// Going through dVarV loads the values first when they are not loaded.
        /// </summary>
        public void SetVarV(int iKey, string sValue, DateTime? dt)
        {
            VarV v = dVarV.ContainsKey(iKey) ? dVarV[iKey] : null;
            if (v == null)
            {
                v = new VarV();
                dVarV[iKey] = v;
            }
            v.Age = dt == null ? 0 : (int)((DateTime)dt).Subtract(dt0).TotalMinutes;
            v.Value = sValue;
        }

        /// <summary>
        /// Per-key try counts, created empty on first access. GetVarTry reports null for keys with
        /// no count.
        /// </summary>
        Dictionary<int, int> _dVarTry;
        public Dictionary<int, int> dVarTry
        {
            get
            {
                if (_dVarTry == null)
                {
                    _dVarTry = new Dictionary<int, int>();
                }
                return _dVarTry;
            }
        }

        /// <summary>
        /// GetVarTry() returns try count
        /// </summary>
        /// <returns>null if load was not done</returns>
        public int? GetVarTry(int iKey)
        {
            if (!dVarTry.ContainsKey(iKey))
                return null;
            return dVarTry[iKey];
        }

        /// <summary>
        /// Values collected separately from the loaded dVarV. Every bUseVarValNew read uses this
        /// dictionary and never falls back to dVarV.
        /// </summary>
        public Dictionary<int, string> dVarValNew;

        /// <summary>
        /// Latest DT seen by LoadVarVal. Later loads ask only for rows newer than this.
        /// </summary>
        private DateTime? dtLastLoadTimeStamp = null;

        /// <summary>
        /// Discards the cache and the load timestamp, then reads all rows again. The key-to-key
        /// cache is cleared after the load so that mappings are rebuilt against the fresh values.
        /// </summary>
        public void ReloadVarVal()
        {
            _dVarV = null;
            dtLastLoadTimeStamp = null;
            LoadVarVal();
            dKey2KeyUsed = null; // also clear key2key cache on ReloadVarVal.
        }

        public void LoadVarVal()
        {
            using (var pdb = EditionOption.NewPsvDatabase())
            {
                LoadVarVal(pdb);
            }
        }

        /// <summary>
        /// Merges this printer's rows into the cache. After the first load, only rows whose DT is
        /// strictly later than the newest one already seen are fetched. A row that fails to read is
        /// logged and skipped, and the remaining rows are still read.
        /// </summary>
        public void LoadVarVal(PsvDatabase pdb)
        {
            if (_dVarV == null)
            {
                _dVarV = new SortedDictionary<int, VarV>();
            }
            var dotSql = pdb.DotSql.Select.Fld("Key").CM.Fld("Value").CM.Fld("DT").
                                    From.Tbl("VarVal").Where.Fld("P_ID").EQ.Val(P_ID);
            if (dtLastLoadTimeStamp != null)
            {
                dotSql = dotSql.And.Fld("DT").GT.Val((DateTime)dtLastLoadTimeStamp);
            }
            dotSql.GetReader();
            while (pdb.Read())
            {
                try
                {
                    int key = pdb.ReadInt0("Key");
                    string value = pdb.ReadStrN("Value");
                    DateTime dt = pdb.ReadDt("DT");
                    SetVarV(key, value, dt);
                    // The timestamp is raised row by row, so it ends at the newest DT regardless
                    // of row order.
                    if (dtLastLoadTimeStamp == null || dt > dtLastLoadTimeStamp)
                    {
                        //only capture the most recent value.
                        dtLastLoadTimeStamp = dt;
                    }
                }
                catch (Exception e)
                {
                    TraceUtil.LogError(e);
                }
            }
            pdb.CloseReader();
        }

        /// <summary>
        /// Returns null instead of throwing when the key has no entry.
        /// </summary>
        public string VarVal(int key)
        {
            if (!VarValIsNull() && VarValContainsKey(key))
            {
                return GetVarValValue(key);
            }
            return null;
        }

        /// <summary>
        /// Null when no new values exist or the key is absent.
        /// </summary>
        public string VarValNew(int key)
        {
            return ((dVarValNew != null)
                && dVarValNew.ContainsKey(key))
                    ? dVarValNew[key] : null;
        }

        /// <summary>
        /// Falls back to key2 when key1 is missing or empty, for example when key1 gives "" and
        /// key2 gives "A4".
        /// </summary>
        public string VarValNew2(int key1, int key2)
        {
            string vv;
            if (  string.IsNullOrEmpty(vv = VarValNew(key1)) )
                vv = VarValNew(key2);
            return vv;
        }

        public string VarValNewS(int key)
        {
            return VarValNew(key) ?? string.Empty;
        }

        public bool ContainsPrinter(int iP_ID)
        {
            return ((Printers != null) && Printers.ContainsKey(iP_ID));
        }

        /// <summary>
        /// The printer's own contact wins when it is not blank after trimming, and it is returned
        /// untrimmed. Otherwise the direct group's contact is used when non-empty, and "" when
        /// neither has one.
        /// </summary>
        public String GetContact()
        {
            if (Contact != null && "" != Contact.Trim())
            {
                return Contact;
            }
            if (pGroup != null && pGroup.Contact != null && "" != pGroup.Contact)
            {
                return pGroup.Contact;
            }
            return "";
        }

        /// <summary>
        /// The same fallback as GetContact, applied to Location.
        /// </summary>
        public String GetLocation()
        {
            if (Location != null && "" != Location.Trim())
            {
                return Location;
            }
            if (pGroup != null && pGroup.Location != null && "" != pGroup.Location)
            {
                return pGroup.Location;
            }
            return "";
        }

        /// <summary>
        /// P_IDs of this device, or of each member of a group, joined with commas. "0" when there
        /// are none, so the result is never empty.
        /// </summary>
        public String PrintersCSV()
        {
            StringBuilder sb = new StringBuilder();
            foreach (var p in EnumDevices)
            {
                if (sb.Length > 0)
                { sb.Append(','); }
                sb.Append(p.P_ID);
            }
            return sb.Length > 0 ? sb.ToString() : "0";
        }
        #region Printer Fields
        public int P_ID;
        public int Type;
        public string Name;
        public string Location;
        public string Contact;
        public string Address;
        public string Model;
        public string Protocol;

        /// <summary> Values of Protocol: PJL for a printer reached by PJL only (e.g. USB). </summary>
        public static class Protocols
        {
            public const string PJL = "PJL";
        }
        public string _Pwd;
        public string MACaddress;
        public string Community;
        public string MapFile;
        public int Admin;
        public int RS_ID;
        public int RP_ID;
        public int Status;
        public int SubnetID;
        string _IPaddress;

        string _SerialNumber;
        public Pattr attr = new Pattr();
        public DateTime dtStatusUpdated;
        #endregion
        #region
        public PSVPrinter pGroup;
        public List<PSVPrinter> listParentGroups;
        public Dictionary<int, PSVPrinter> SubGroups;
        public List<PSVPrinter> alSubGroups;
        Dictionary<int, PSVPrinter> _Printers;
        private DirUserAccountInfo _DirUserInfo = new DirUserAccountInfo();  //Temporary holder of the logged account info who has signed in the control panel directly, not through MFPA Task.

        public List<PSVSubnet> subnets;
        /// <summary>
        /// Printers in the group, keyed by P_ID. Created empty only by the group constructor.
        /// </summary>
        public SortedDictionary<int, PSVPrinter> _AllPrintersInGroup = null;
        #endregion
        public States State = States.Idle;

        public PSVPrinter()
        {
        }

        /// <summary>
        /// Only groups get their member and subnet collections. Devices leave them null, so
        /// group-only members such as PrintersSorted are meant for groups.
        /// </summary>
        public PSVPrinter(int iType)
        {
            Type = iType;
            if (iType == (int)Types.Group)
            {
                SubGroups = new Dictionary<int, PSVPrinter>();
                Printers = new Dictionary<int, PSVPrinter>();
                subnets = new List<PSVSubnet>();
                _AllPrintersInGroup = new SortedDictionary<int, PSVPrinter>();
            }
        }

        /// <summary>
        /// Builds a device from an address and protocol. The other fields keep their default values
        /// until set.
        /// </summary>
        public PSVPrinter(string sAddress, string sProtocol)
        {
            Type = (int)Types.Printer;
            Address = sAddress;
            Protocol = sProtocol;
        }

        /// <summary>
        /// Falls back from the printer's own community to its direct group's, and then to the
        /// configured SNMP default.
        /// </summary>
        public string GetCommunity()
        {
            if (Community != null && "" != Community)
            {
                return Community;
            }
            if (pGroup != null && pGroup.Community != null && "" != pGroup.Community)
            {
                return pGroup.Community;
            }
            return PsvConfig.SnmpGetCommunity;
        }

        /// <summary>
        /// Uses key 4319 from memory, then the latest logged value from the database, and finally
        /// the read community when both are empty.
        /// </summary>
        public string GetSnmpWriteCommunity()
        {
            int key = 4319;
            if (!VarValIsNull() && VarValContainsKey(key))
            {
                return GetVarValValue(key);
            }

            using (var pdb = EditionOption.Current.GetPsvDatabase())
            {
                var value = VarValLog.GetVarValue(pdb, P_ID, key);
                return (!string.IsNullOrEmpty(value)) ? value : GetCommunity();
            }
        }

        /// <summary>
        /// Needs a MAC address of at least 17 characters, and otherwise gives null. Candidates are
        /// tried in order: the stored password, the default for certain models, fixed passwords
        /// tied to conditions 349 and 404 (evaluated once per instance), and finally the default
        /// stored for this P_ID.
        /// </summary>
        public string GetPassword()
        {
            if (string.IsNullOrEmpty(MACaddress) || MACaddress.Length < 17)
            {
                return null;
            }
            if (string.IsNullOrEmpty(Pwd))
            {
                // Output Management Services default password.
                if (Models.IsOutputManagementModel(Model))
                {
                    return Models.OutputManagementDefaultPassword();
                }

                if (CheckCondCached(349))
                {
                    return "aaaaaa";
                }
                if (CheckCondCached(404))
                {
                    return "999999";
                }
                return DefaultPassword(P_ID);
            }
            return Pwd;
        }

        /// <summary>
        /// Loads the device record for the id and returns its default password. A null record would
        /// throw here.
        /// </summary>
        public static string DefaultPassword(int iP_ID)
        {
            PrinterDevice pd = PrinterDevice.Load(iP_ID);
            return pd.DefaultPassword;
        }

        /// <summary>
        /// Deferred enumeration: a device yields itself, a group yields its members, and any other
        /// Type yields nothing. Printers is read only when the sequence is enumerated.
        /// </summary>
        public IEnumerable<PSVPrinter> EnumDevices
        {
            get
            {
                if (IsDevice)
                {
                    yield return this;
                }
                else if (IsGroup)
                {
                    foreach (var p in Printers.Values)
                    {
                        yield return p;
                    }
                }
                else
                {
                    yield break;
                }
            }
        }

        /// <summary>
        /// Deferred as well, so f runs during enumeration, not at this call.
        /// </summary>
        public IEnumerable<PSVPrinter> EnumFilterDevices(FilterDelegate f)
        {
            foreach (var p in EnumDevices)
            {
                if (f(p))
                    yield return p;
            }
        }

        /// <summary>
        /// Runs the filter at once and keys the matches by Address, so matches that share an
        /// address keep only the last one.
        /// </summary>
        public SortedDictionary<string, PSVPrinter> GetSortedFilderDevices
                                                        (FilterDelegate f)
        {
            SortedDictionary<string, PSVPrinter> s =
                new SortedDictionary<string, PSVPrinter>();
            foreach (var p in EnumDevices)
            {
                if (f(p))
                    s[p.Address] = p;
            }
            return s;
        }

        #region
        /// <summary>
        /// Null means buffering is off. VarValLogStart switches it on and VarValLogSave writes the
        /// buffer and switches it off again.
        /// </summary>
        List<VarValLog> lVarValLog;

        // VarValLog
        public void VarValLogStart()
        {
            if (lVarValLog == null)
            {
                lVarValLog = new List<VarValLog>();
            }
        }

        // Save VarValLog
        public void VarValLogSave(PSVCore.ObtavelDatabase pdb)
        {
            if (lVarValLog == null)
            {
                return;
            }
  
            foreach (VarValLog vvl in lVarValLog)
            {
                if (vvl.iKey == SnmpUtil.keyStatusCodes)
                {
                    dtStatusUpdated = vvl.dt.Value;
                }
                if ("MC560" != Model || vvl.sValue != null)
                {
                    VarValLog.SaveVarVal(pdb, vvl);
                }
            }
            lVarValLog = null;
        }

        public bool VarValLogEnabled()
        {
            return (lVarValLog != null);
        }

        /// <summary>
        /// Requires VarValLogStart to have been called, because the list is otherwise null. The
        /// entry is mirrored into memory so that reads before the save see it.
        /// </summary>
        public void VarValLogAdd(VarValLog vvl)
        {
            lVarValLog.Add(vvl);
            if (!VarValIsNull())
                SetVarV(vvl.iKey, vvl.sValue, vvl.dt);
        }
        #endregion

        public bool SaveVarVal(PSVCore.ObtavelDatabase pdb, int iKey, string sValue, DateTime dt)
        {
            return SaveVarVal(pdb, iKey, sValue, dt, false);
        }

        public bool SaveEncVarVal(PSVCore.ObtavelDatabase pdb, int iKey, string sValue, DateTime dt)
        {
            return SaveVarVal(pdb, iKey, PSVCore.Crypto.Pwd.Encrypt(sValue), dt);
        }

        /// <summary>
        /// Records the value in memory and writes it to the database at once, bypassing the buffer.
        /// logDuplicates is passed to VarValLog.SaveVarVal. A status-code key also moves
        /// dtStatusUpdated.
        /// </summary>
        public bool SaveVarVal(PSVCore.ObtavelDatabase pdb, int iKey, string sValue, DateTime dt, bool logDuplicates)
        {
            if (iKey == SnmpUtil.keyStatusCodes)
            {
                dtStatusUpdated = dt;
            }
            if (!VarValIsNull())
            {
                SetVarV(iKey, sValue, dt);
            }
            SetVarV(iKey, sValue, dt);
            return VarValLog.SaveVarVal(pdb, new VarValLog(P_ID, iKey, sValue, dt),logDuplicates);
        }

        /// <summary>
        /// Stores true as "true", false as "false" and null as a null value, which GetVarValBoolN
        /// reads back.
        /// </summary>
        public bool SaveVarValBoolN(PSVCore.ObtavelDatabase pdb, int iKey, bool? value, DateTime dt)
        {
            return SaveVarVal(pdb, iKey, 
                        value == null ? null : (value == true) ? "true" : "false", dt);
        }

        /// <summary>
        /// Exactly "true" gives true, any other non-null text gives false, and a missing value
        /// gives null.
        /// </summary>
        private bool? GetVarValBoolN(int key)
        {
            var v = GetVarVal(key);
            return v == null ? default(bool?) : ("true" == v);
        }
        SortedDictionary<int, VarV> _dVarV;
        /// <summary>
        /// Loads from the database on first access, so any read of dVarV can open a database
        /// connection.
        /// </summary>
        public SortedDictionary<int, VarV> dVarV
        {
            get
            {
                if (_dVarV == null)
                {
                    LoadVarVal();
                }
                return _dVarV;
            }
        }

        /// <summary>
        /// ValuesLastUpdated() return latest age in DateTime
        /// </summary>
        public DateTime? ValuesLastUpdated()
        {
            int age = 0;
            foreach (var kv in dVarV)
            {
                if (kv.Key != SnmpUtil.keyStatusCodes && kv.Key != SnmpUtil.keyStatusDescs && kv.Value != null && kv.Value.Age > age)
                    age = kv.Value.Age;
            }
            return age == 0 ? default(DateTime?) : DateTimeUtil.Mins2DT(age);
        }

        public string ValuesLastUpdatedStr()
        {
            var vlu = ValuesLastUpdated();
            return vlu == null ? null : vlu.Value.ToString("yyyy-MM-dd HH:mm:ss");
        }

        /// <summary>
        /// Inverse of the Age calculation in SetVarV: 1440 gives one day after dt0.
        /// </summary>
        public static DateTime Age2DateTime(int age)
        {
            return dt0.AddMinutes(age);
        }

        /// <summary>
        /// Returns the age of one key. A key not in the cache is queried on its own and the result
        /// is cached, with a missing row cached as null so that it is not queried again. Key 0 and
        /// any exception give 0.
        /// </summary>
        public int GetValueAge(PsvDatabase pdb, int iKey)
        {
            try
            {
                if (iKey == 0)
                    return 0;
                int age = 0;
                if (!dVarV.ContainsKey(iKey))
                {
                    pdb.DotSql.Select.Fld("dt").CM.Fld("value").From.Tbl("VarVal").Where.
                        Fld("P_ID").EQ.Int(P_ID).
                        And.Fld("Key").EQ.Int(iKey).GetReader();
                    if (pdb.Read())
                    {
                        DateTime dt = pdb.ReadDt("dt");
                        age = (int)dt.Subtract(dt0).TotalMinutes;
                        var vv = new VarV();
                        vv.Age = age;
                        vv.Value = pdb.ReadStrN("value");
                        dVarV[iKey] = vv;
                    }
                    else
                        dVarV[iKey] = null;
                }
                else
                {
                    var v = dVarV[iKey];
                    age = v != null ? v.Age : 0;
                }
                return age;
            }
            catch
            {
                return 0;
            }
        }

        public VarV GetVarV(int iKey)
        {
            return !dVarV.ContainsKey(iKey) ? null : dVarV[iKey];
        }

        /// <summary>
        /// Loads through the caller's connection instead of opening a new one, and only when
        /// nothing is loaded yet.
        /// </summary>
        public SortedDictionary<int, VarV> GetDVV(PdbOnDemand pdbod)
        {
            if (_dVarV == null)
            {
                LoadVarVal(pdbod.pdb);
            }
            return _dVarV;
        }
        /// <summary>
        /// True when the key has a cached entry whose value is null, meaning a row stored with no
        /// value. A key that has no entry at all gives false.
        /// </summary>
        public bool NotSupportedKey(int key, PdbOnDemand pdbod)
        {
            var dvv = GetDVV(pdbod);
            return dvv.ContainsKey(key) && dvv[key] != null && dvv[key].Value == null;
        }

        private int? _PasswordStatus;
        /// <summary>
        /// Stored as 0 for Valid, non-zero for Invalid and null for Unknown. Aliases such as
        /// Verified map to the same stored values.
        /// </summary>
        public PasswordStatuses PasswordStatus
        {
            get
            {
                if (_PasswordStatus == null)
                {
                    return PasswordStatuses.Unknown;
                }
                return (_PasswordStatus != 0)
                    ? PasswordStatuses.Invalid : PasswordStatuses.Valid;
            }
            private set
            {
                _PasswordStatus = (value == PasswordStatuses.Invalid)
                                    ? 1 : ((value == PasswordStatuses.Valid)
                                        ? 0 : (int?)null);
            }
        }

        /// <summary>
        /// Writes the status to the Printer row. When a password is given, the Pwd column is also
        /// cleared and the password is kept in memory. A Valid status additionally saves the
        /// password encrypted under key 9011, which the Pwd getter then prefers.
        /// </summary>
        public void SavePasswordStatus(PsvDatabase pdb,
            PasswordStatuses passwordStatus, string password)
        {
            PasswordStatus = passwordStatus;

            var dotSql = pdb.DotSql.Update.Tbl("Printer").Set.
                            Fld("PasswordStatus").EQ.Val(_PasswordStatus);

            if (!string.IsNullOrEmpty(password))
            {
                dotSql = dotSql.CM.Fld("Pwd").EQ.Val("");
                Pwd = password;
            }

            dotSql = dotSql.Where.Fld("P_ID").EQ.Int(P_ID);
            PasswordStatus = passwordStatus;
            dotSql.Exec();

            if (passwordStatus == PasswordStatuses.Valid)
            {
                SaveEncVarVal(pdb, 9011, password, DateTime.Now);
            }
        }

        /// <summary>
        /// Builds a map ordered by Address, with the default string comparer. Printers that share
        /// an address collapse to the last one.
        /// </summary>
        public static SortedDictionary<string, PSVPrinter>
            SortByAddress(IEnumerable<PSVPrinter> enumPrinters)
        {
            SortedDictionary<string, PSVPrinter> sdPrinters =
                new SortedDictionary<string, PSVPrinter>();
            foreach (var p in enumPrinters)
            {
                sdPrinters[p.Address] = p;
            }
            return sdPrinters;
        }

        public void LoginDirUser(String accountId)
        {
            _DirUserInfo.DirUserAccountId = accountId;
        }

        /// <summary>
        /// Clears both the account id and the logging-out flag, so that a later login starts clean.
        /// </summary>
        public void LogoutDirUser()
        {
            _DirUserInfo.DirUserAccountId = null;
            _DirUserInfo.IsLoggingOut = false;
        }

        public void SetDirUserLoggingOut()
        {
            _DirUserInfo.IsLoggingOut = true;
        }

        /// <summary>
        /// The answer comes from the holder's own IsLoggedIn test on the stored account.
        /// </summary>
        public bool IsDirUserLoggedIn()
        {
            return _DirUserInfo.IsLoggedIn();
        }

        public bool IsDirUserLoggingOut()
        {
            return _DirUserInfo.IsLoggingOut;
        }

        public String DirUserAccountId
        {
            get
            {
                return _DirUserInfo.DirUserAccountId;
            }
        }
    }
}
