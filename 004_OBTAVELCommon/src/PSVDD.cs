/*
 * Loads a data dictionary XML file once into a process-wide singleton and answers lookups against
 * it. The private constructor streams the file, storing Key elements in dKeys, attaching String
 * names to keys already read, and parsing Condition elements into dConds. A second pass then turns
 * each key's comma-separated subkey IDs into object lists and links its condition. Last, it builds
 * dStatusCodes from the children of the PJL status key. Lookups then run by ID, by status-code
 * prefix with trailing dots as wildcards, and through CheckCondValue, which evaluates a condition
 * tree against a value.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace OBTAVEL.Common
{
    public class PSVDD
    {
        /// <summary>
        /// Keys by their ID attribute; a repeated ID keeps the last Key element read.
        /// </summary>
        public Dictionary<int, DDKey> dKeys;
        /// <summary>
        /// Conditions by ID; as with keys, a later duplicate ID replaces the earlier one.
        /// </summary>
        public Dictionary<int, DDCond> dConds;
        /// <summary>
        /// Type 4 children of the PJL status key, indexed by their SNMP-language name for
        /// StatusCode2Key; stays empty if that key or its children are missing.
        /// </summary>
        public Dictionary<string, DDKey> dStatusCodes;

        /// <summary>
        /// Created on the first GetDD call, so the file is read only then and later edits to it are
        /// not seen by this process.
        /// </summary>
        private static PSVDD dd = null;

        public static PSVDD GetDD()
        {
            if (dd == null)
            {
                dd = new PSVDD();
            }

            return dd;
        }

        private PSVDD()
        {
            string ddFile = PsvConfig.TargetDirectory + @"\data\DataDict.xml";
            dKeys = new Dictionary<int, DDKey>();
            dConds  = new Dictionary<int, DDCond>();
            // XmlTextReader reads forward only, so String elements can attach only to keys already
            // seen, and subkey and condition links have to wait for the second pass below.
            XmlTextReader xmlTextReader = new XmlTextReader(ddFile );
            xmlTextReader.WhitespaceHandling = WhitespaceHandling.None;
            while (xmlTextReader.Read())
            {
                if (xmlTextReader.NodeType == XmlNodeType.Element)
                {
                    if (xmlTextReader.Name == "Key")
                    {// read all keys
                        try
                        {
                            string sKey = xmlTextReader["ID"];
                            int iKey;

                            if (!Int32.TryParse(sKey, out iKey))
                            {
                                // The continue inside the try still advances the outer while loop,
                                // so a Key without a numeric ID or KType is skipped entirely.
                                continue;
                            }
                            string sKType = xmlTextReader["KType"];
                            int iKType;
                            if (!Int32.TryParse(sKType, out iKType))
                            {
                                continue;
                            }
                            DDKey ddKey = new DDKey();
                            ddKey.iKey = iKey;
                            ddKey.iType = iKType;
                            ddKey.sKGUI = xmlTextReader["KGUI"];
                            string sCond = xmlTextReader["Condition"];
                            // A missing Condition attribute gives null, which passes this test;
                            // TryParse then fails and sets iCond to 0, which the second pass reads
                            // as no condition.
                            if (String.Empty != sCond)
                            {
                                Int32.TryParse(sCond, out ddKey.iCond);
                            }
                            ddKey.sSubkeys = xmlTextReader["Subkeys"];
                            // Indexer assignment rather than Add, so a repeated ID replaces the
                            // earlier key instead of throwing.
                            dKeys[ddKey.iKey]=ddKey;
                        }
                        catch
                        {
                        }
                    }
                    else if (xmlTextReader.Name == "String")
                    {
                        try
                        {
                            string sKey = xmlTextReader["Key"];
                            string sLanguage = xmlTextReader["Language"];
                            int iKeyID;
                            int iLanguage;
                            if (!Int32.TryParse(sKey, out iKeyID) ||
                                !Int32.TryParse(sLanguage, out iLanguage))
                            {
                                continue;
                            }
                            // A String naming a key not yet read, or never defined, is dropped;
                            // strings must follow their Key in the file.
                            if (!dKeys.ContainsKey(iKeyID))
                            {
                                continue;
                            }
                            DDKey ddKey = dKeys[iKeyID];
                            string sName = xmlTextReader["Name"];
                            // Language 1 fills sMeta, 2 sPJL, 3 sSNMP and 11 sEng; any other
                            // language number is ignored.
                            if (1 == iLanguage)
                            {
                                ddKey.sMeta = sName;
                            }
                            else if (2 == iLanguage)
                            {
                                ddKey.sPJL = sName;
                            }
                            else if (3 == iLanguage)
                            {
                                ddKey.sSNMP = sName;
                            }
                            else if (11 == iLanguage)
                            {
                                ddKey.sEng = sName;
                            }
                        }
                        catch
                        {
                        }
                    }
                    else if (xmlTextReader.Name == "Condition")
                    {// read all conditions, no constraints
                        try
                        {
                            DDCond cond = new DDCond();
                            string sID = xmlTextReader["ID"];
                            if (!Int32.TryParse(sID , out cond.id ))
                            {
                                continue;
                            }
                            cond.name = xmlTextReader["Name"];
                            string sRelation = xmlTextReader["Relation"];
                            if (!Int32.TryParse(sRelation , out cond.relation ))
                            {
                                continue;
                            }
                            cond.key = xmlTextReader["Key"];
                            // Relation 3 is the two-operand form that CheckCondValue evaluates as
                            // an AND, so both Cond1 and Cond2 must parse or the whole condition is
                            // dropped.
                            if (3 == cond.relation)
                            {
                                string sCond1 = xmlTextReader["Cond1"];
                                if (!Int32.TryParse(sCond1 , out cond.cond1 ))
                                {
                                    continue;
                                }
                                string sCond2 = xmlTextReader["Cond2"];
                                if (!Int32.TryParse(sCond2 , out cond.cond2 ))
                                {
                                    continue;
                                }
                            }
                            cond.value = xmlTextReader["Value"];
                            // A missing Value yields null, which passes this check; for relations
                            // 16 and 9 the Trim call then throws and the catch drops the
                            // condition.
                            if (String.Empty != cond.value)
                            {
                                if (16 == cond.relation)
                                {
                                    cond.dValues = new Dictionary<string, int>();
                                    int iValue = 0;
                                    string[] valueList = cond.value.Trim().Split(new char[] { ','});
                                    foreach (string s in valueList)
                                    {
                                        // Each x, y, z or t becomes a dot so the pattern lines up
                                        // with MatchStatusCode's trailing-dot probes; for example
                                        // 10xxx is stored as 10..., which matches code 10001. Only
                                        // the keys are consulted, and every stored value is 0.
                                        string sValue = s.Replace("x", ".").Replace("y", ".").Replace("z", ".").Replace("t", ".");
                                        cond.dValues[sValue] = iValue;
                                    }
                                }
                                else if (9 == cond.relation)
                                {
                                    cond.lConds = new List<int>();
                                    string[] condList = cond.value.Trim().Split(new char[] { ','});
                                    foreach (string s in condList)
                                    {
                                        int iCond;
                                        // Relation 9 lists the IDs of conditions that
                                        // CheckCondValue ORs together; entries that do not parse
                                        // are skipped.
                                        if (Int32.TryParse(s , out iCond ))
                                        {
                                            cond.lConds.Add(iCond);
                                        }
                                    }
                                }
                            }
                            dConds[cond.id] = cond;
                        }
                        catch
                        {
                        }
                    }
                }
            }
            xmlTextReader.Close();
            
            // A second pass over all keys, so subkeys and conditions can refer to elements that
            // appear later in the file.
            foreach (DDKey ddKey in dKeys.Values)
            {
                if (null != ddKey.sSubkeys && "" != ddKey.sSubkeys)
                {// create children, but no links to conditions 
                    string[] subkeyList = ddKey.sSubkeys.Split(new char[] { ','});
                    foreach (string s in subkeyList)
                    {
                        int iKey;
                        if (Int32.TryParse(s , out iKey ))
                        {
                            // Subkey IDs that do not parse or name no key are skipped; the lists
                            // stay null if no subkey resolves.
                            if (dKeys.ContainsKey(iKey))
                            {
                                if (null == ddKey.lSubkeys)
                                {
                                    ddKey.lSubkeys = new List<DDKey>();
                                }
                                DDKey subkey = dKeys[iKey];
                                ddKey.lSubkeys.Add(subkey);
                                // Keys of type 3 also get the same children in lSubVars; both
                                // lists hold references to the shared DDKey objects.
                                if (3 == ddKey.iType)
                                {
                                    if (null == ddKey.lSubVars)
                                    {
                                        ddKey.lSubVars = new List<DDKey>();
                                    }
                                    ddKey.lSubVars.Add(subkey);
                                }
                            }
                        }
                    }
                    ddKey.sSubkeys = null;
                }
                // An iCond of 0 means no condition, and an ID absent from dConds leaves cond null.
                if (0 != ddKey.iCond && dConds.ContainsKey(ddKey.iCond))
                {// link to conditions, 2 pass calculation 
                    ddKey.cond = dConds[ddKey.iCond];
                }
            }
            dStatusCodes = new Dictionary<string, DDKey>();
            try
            {
                // If the status key is missing or has no children, the null dereference throws and
                // the catch leaves dStatusCodes empty. A repeated sSNMP keeps the last child, and
                // a null one throws, ending the loop but keeping the entries added so far.
                foreach (DDKey k in GetKey(Engine.KEY_PJLSTATUS).lSubkeys)
                {
                    if (k.iType == 4)
                    {
                        dStatusCodes[k.sSNMP] = k;
                    }
                }
            }
            catch
            {
            }
        }

        public DDKey GetKey(int iKey)
        {
            if (dKeys.ContainsKey(iKey))
            {
                return dKeys[iKey];
            }
            else
            {
                return null;
            }
        }

        public DDCond GetCond(int iCond)
        {
            if (dConds.ContainsKey(iCond))
            {
                return dConds[iCond];
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Tries the full code, then ever shorter prefixes padded with dots back to the original
        /// length, and returns true on the first key found. For 10001 the probes are 10001, 1000.,
        /// 100.., 10... and 1...., so the pattern 10... matches. sCode must not be null; an empty
        /// code matches nothing.
        /// </summary>
        public bool MatchStatusCode(Dictionary<string, int> dValues , string sCode)
        {
            if (null == dValues)
                return false;
            string sDots = "";
            for (int iLength = sCode.Length; iLength > 0; --iLength)
            {
                string s = sCode.Substring(0 , iLength) + sDots;
                if (dValues.ContainsKey(s))
                {
                    return true;
                }
                sDots += ".";
            }
            return false;
        }

        public bool MatchStatusDescription(Dictionary<string, int> dStatusDescription, string sCode)
        {
            if ((null == dStatusDescription) || (null == sCode) || "" == sCode)
                return false;

            return dStatusDescription.ContainsKey(sCode);
        }

        /// <summary>
        /// Returns true when some key occurs, ignoring case, in the new panel text but not in the
        /// old text, so only text that has newly appeared counts. Both texts have runs of spaces
        /// collapsed first, so a change in spacing alone does not cause a match. Any null or empty
        /// argument gives false.
        /// </summary>
        public bool MatchControlPanel(Dictionary<string, int> dStatusDescription, string sNewControlPanel,  string sOldControlPanel)
        {
            if ((null == dStatusDescription) || (null == sNewControlPanel ) || "" == sNewControlPanel || sOldControlPanel == "" || sOldControlPanel == null)
                return false;

            string sNewControlPanelRemovedSpaces = RemoveExtraSpaces(sNewControlPanel);
            string sOldControlPanelRemovedSpaces = RemoveExtraSpaces(sOldControlPanel);

            foreach (string s in dStatusDescription.Keys)
            {
                if (sNewControlPanelRemovedSpaces.IndexOf(s, StringComparison.InvariantCultureIgnoreCase) >= 0)
                {
                    if (sOldControlPanelRemovedSpaces.IndexOf(s, StringComparison.InvariantCultureIgnoreCase) < 0)
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Trims both ends and collapses each run of space characters to one, so "  a   b " becomes
        /// "a b". Only ' ' is collapsed, and tabs are kept. Null or blank input is returned
        /// unchanged.
        /// </summary>
        private string RemoveExtraSpaces(string s)
        {
            if (s == null || s.Trim() == "")
                return s;

            char[] cs = s.Trim().ToCharArray();
            string sReturn = "";

            if (cs != null)
            {
                bool bSkipSpace = false;
                for (int i = 0; i < cs.Length; i++)
                {
                    if (cs[i] != ' ')
                    {
                        sReturn += cs[i];
                        bSkipSpace = false;
                    }
                    else
                    {
                        if (false == bSkipSpace && cs[i] == ' ')
                        {
                            sReturn += cs[i];
                            bSkipSpace = true;
                        }
                    }
                }
            }

            return sReturn;
        }
        
        /// <summary>
        /// Uses the same probe order as MatchStatusCode but returns the matched key, so the longest
        /// matching prefix wins; returns null when nothing matches.
        /// </summary>
        public DDKey StatusCode2Key(string sCode)
        {
            if (null == dStatusCodes )
                return null;
            string sDots = "";
            for (int iLength = sCode.Length; iLength > 0; --iLength)
            {
                string s = sCode.Substring(0, iLength) + sDots;
                if (dStatusCodes.ContainsKey(s))
                {
                    return dStatusCodes[s];
                }
                sDots += ".";
            }
            return null;
        }

        /// <summary>
        /// Branches on the condition's relation: 3 requires both cond1 and cond2, 9 requires any
        /// listed condition, 11 tests sValue less than value, 12 tests sValue at least value, and
        /// 16 matches a status-code pattern. Unknown IDs, other relations, non-integer operands and
        /// any exception all give false. For relation 11 with value 5, an sValue of 3 gives true
        /// and 7 gives false.
        /// </summary>
        public bool CheckCondValue(int iCond , string sValue)
        {
            try
            {
                DDCond cond = this.GetCond(iCond);
                if (null == cond)
                {
                    return false;
                }
                if (3 == cond.relation)
                {
                    return (CheckCondValue(cond.cond1, sValue) && CheckCondValue(cond.cond2, sValue));
                }
                else if (9 == cond.relation)
                {
                    foreach (int i in cond.lConds)
                    {
                        if (CheckCondValue(i, sValue))
                        {
                            return true;
                        }
                    }
                }
                else if (11 == cond.relation)
                {
                    return (Convert.ToInt32(sValue) < Convert.ToInt32(cond.value));
                }
                else if (12 == cond.relation)
                {
                    return (Convert.ToInt32(sValue) >= Convert.ToInt32(cond.value));
                }
                else if (16 == cond.relation)
                {
                    return MatchStatusCode(cond.dValues , sValue);
                }
            }
            catch 
            {
            }
            return false;
        }
    }

    public class DDKey
    {
        public int iKey;
        public int iType;
        public string sMeta;
        public string sKGUI;
        public string sSNMP;
        public string sPJL;
        public string sEng;
        public int iCond;
        public string sSubkeys;
        public DDCond cond;
        public List<DDKey> lSubkeys;
        public List<DDKey> lSubVars;
    }

    /// <summary>
    /// One parsed Condition element: cond1 and cond2 are set only for relation 3, dValues only for
    /// 16, and lConds only for 9.
    /// </summary>
    public class DDCond
    {
        public int id;
        public string name;
        public int relation;
        public string key;
        public string value;
        public int cond1;
        public int cond2;
        public Dictionary<string , int> dValues;
        public List<int> lConds;
    }
}
