/*
 * Loads a data dictionary from XML into in-memory tables indexed by number and answers lookups on
 * them: key elements by key id, string elements by key and language column, condition elements by
 * id, and language elements by id. InitXml must run first, because it sizes the string and
 * language tables, fills all three tables from Key, String and Condition elements, links keys to
 * their subkeys and then builds the status-code pattern table. LoadLanguages, LoadStrings and
 * SetString only write into tables that InitXml created. String lookups fall back from the
 * requested language to a language mapped from the region table and then to column 11. The PJL and
 * parent-key maps are built lazily, once, from that state and are never rebuilt, and GetDataDict
 * hands out one shared instance.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using PSVCore;

namespace OBTAVEL.DataDict
{
	/// <summary>
	/// The loaded tables are public fields, so callers that index seArray, keArray or ceArray
	/// directly skip the range checks and fallbacks of the Get methods.
	/// </summary>
	public class DataDictReader
    {
        #region Constants
        /// <summary>
        /// Fixed capacity of keArray, so Key elements with larger ids are dropped. seArray starts
        /// with this many rows but AddStringElement can grow it past this.
        /// </summary>
        public const int maxKeys = 10000;
        /// <summary>
        /// Rows are key ids and columns are language ids. It is created in InitXml with
        /// intMaxRegion + 1 columns, so it is null until then.
        /// </summary>
        public StringElement[,] seArray;
        /// <summary>
        /// Indexed directly by key id; a slot stays null when no Key element defined that id.
        /// </summary>
        public KeyElement[] keArray = new KeyElement[maxKeys];
        /// <summary>
        /// Condition ids are limited to 0..599; AddConditionElement drops larger ids.
        /// </summary>
        public ConditionElement[] ceArray = new ConditionElement[600];
        /// <summary>
        /// Indexed by the ID attribute of Language elements. It is sized in InitXml, so
        /// LoadLanguages must be called after it.
        /// </summary>
        private LanguageElement[] leArray;
        private static DataDictReader datadict;

        /// <summary>
        /// Maps status-code patterns, lowercased with wildcard letters turned into dots, to key
        /// ids; filled by SetStatusCode2Key.
        /// </summary>
        private Hashtable htStatusCode2Key = new Hashtable();
        /// <summary>
        /// Maps a language id to a fallback column. GetString, StringName and StringDesc use it
        /// when the requested column has no name.
        /// </summary>
        private Hashtable htRegLang = new Hashtable();
        /// <summary>
        /// Keys whose iType is PSVKeyType.Variable, in ascending key order, rebuilt at the end of
        /// each InitXml.
        /// </summary>
        public List<KeyElement> listVarKeys;
        #endregion

        private SortedDictionary<string, List<int>> _dPJL2Keys = null;
        /// <summary>
        /// Maps each trimmed, non-empty column-2 name of a variable key to every key id that shares
        /// it, in ascending key order; e.g. names "ABC" and " ABC " both land under "ABC". Reading
        /// it before InitXml fails, because listVarKeys is still null.
        /// </summary>
        public SortedDictionary<string, List<int>> dPJL2Keys
        {
            get
            {
                // Built only on the first read, so names written into column 2 later by
                // LoadStrings or SetString do not show up in it.
                if (_dPJL2Keys == null)
                {
                    _dPJL2Keys = new SortedDictionary<string, List<int>>();
                    foreach (KeyElement keyEl in listVarKeys)
                    {
                        // Column 2 is also the column GetPJLString reads first.
                        StringElement seEl = seArray[keyEl.iKey, 2];
                        if (seEl != null && seEl.Name != null)
                        {
                            string sPJL = seEl.Name.Trim();
                            if (!"".Equals(sPJL))
                            {
                                if (!_dPJL2Keys.ContainsKey(sPJL))
                                {
                                    _dPJL2Keys[sPJL] = new List<int>();
                                }
                                _dPJL2Keys[sPJL].Add(keyEl.iKey);
                            }
                        }
                    }
                }
                
                return _dPJL2Keys;
            }
        }

        #region Constructors and Destructors
		/// <summary>
		/// Private, so instances come only from GetDataDict.
		/// </summary>
		private DataDictReader()
		{
		}

        /// <summary>
        /// Creates the instance on the first call and returns that same instance afterwards; it
        /// stays empty until InitXml is called on it.
        /// </summary>
        public static DataDictReader GetDataDict()
        {
            if (datadict == null)
            {
                datadict = new DataDictReader();
            }
            return datadict;
        }
        #endregion

        #region InitXml
		/// <summary>
		/// Returns false only when opening or reading the file fails; a bad single element is
		/// dropped or logged and loading goes on. Each call replaces seArray, leArray, htRegLang
		/// and listVarKeys, but keArray and ceArray keep entries from earlier calls.
		/// </summary>
		public bool InitXml(string filename, int intMaxRegion, Hashtable htRegionLang)
		{
			XmlTextReader reader = null;
            try 
            {
                // One column per region id 0..intMaxRegion; e.g. intMaxRegion 11 gives 12 columns.
                // The fallbacks read column 11, so with a smaller intMaxRegion those reads go out
                // of range.
                seArray = new StringElement[maxKeys, intMaxRegion + 1];
                leArray = new LanguageElement[intMaxRegion + 1];
                htRegLang = htRegionLang;
                reader = new XmlTextReader(filename);
                // With no resolver, external DTDs and entities that the file refers to are not
                // fetched.
                reader.XmlResolver = null;
                reader.WhitespaceHandling = WhitespaceHandling.None;
                while (reader.Read())
                {
                    XmlNodeType nType = reader.NodeType;
                    if (nType == XmlNodeType.Element)
                    {
                        // Only element start tags are handled, and attributes are read in place,
                        // so how these elements are nested in the file does not matter.
                        switch (reader.Name)
                        {
                            case "Key":
                                AddKeyElement(reader);
                                break;
                            case "String":
                                AddStringElement(reader);
                                break;
                            case "Condition":
                                try
                                {
                                    AddConditionElement(reader);
                                }
                                catch (Exception e)
                                {
                                    TraceUtil.InstanceLogTrace(e.Message + " : " + e.StackTrace);
                                }
                                break;
                            default:
                                continue;
                        }
                    }
                }

                // This second pass runs after all Key and String elements exist, because subkeys
                // may refer to keys defined later in the file and the sOID copy needs column 3
                // loaded.
                try
                {
                    listVarKeys = new List<KeyElement>();
                    // Starts at 1, so a key with id 0 is never listed as a variable or linked to
                    // subkeys.
                    for (int ik = 1; ik < maxKeys; ik++)
                    {
                        KeyElement ke = GetKey(ik);
                        if (ke != null)
                        {
                            if (PSVKeyType.Variable == ke.iType)
                            {
                                listVarKeys.Add(ke);
                                if (seArray[ke.iKey, 3] != null) // English : 3
                                {
                                    ke.sOID = seArray[ke.iKey, 3].Name; // old Snmp string
                                }
                            }

                            // sSubKeys is a comma-separated list of key ids. int.TryParse accepts
                            // surrounding spaces, and a non-numeric or unknown id is skipped.
                            if (ke.sSubKeys != null && ke.sSubKeys.Length > 0)
                            {
                                ke.alSubkeys = new List<KeyElement>();
                                foreach (string sKey in ke.sSubKeys.Split(','))
                                {
                                    try
                                    {
                                        int iKey;
                                        if (int.TryParse(sKey, out iKey))
                                        {
                                            KeyElement subkey = GetKey(iKey);
                                            if (subkey != null)
                                            {
                                                ke.alSubkeys.Add(subkey);
                                                // A variable subkey gets as keEqToVar only the first
                                                // parent that lists it, by ascending parent id.
                                                // GetPJLString follows this link when the subkey has
                                                // no column-2 name of its own.
                                                if (PSVKeyType.Variable == subkey.iType && subkey.keEqToVar == null)
                                                {
                                                    subkey.keEqToVar = ke;
                                                }
                                            }
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        TraceUtil.InstanceLogTrace(e.Message + " : " + e.StackTrace);
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    TraceUtil.InstanceLogTrace(e.Message + " : " + e.StackTrace);
                }
                // Must come after the subkey pass, because it reads the subkey list of key 597.
                LoadStatusCodesInHash();
                if (TraceUtil.bLog)
                {
                    TraceUtil.wLog("DataDict loaded.");
                }

                return true;
            } 
            catch(Exception e)
            {
                TraceUtil.LogError(e);
                return false;
            }
			finally
			{
				if(reader != null)
				{
					// Closing in finally releases the file even when a read throws partway
					// through.
					reader.Close();
				}
			}
		}

        /// <summary>
        /// A missing or non-numeric ID drops the element silently. Ids at or beyond keArray.Length
        /// are dropped because keArray is not grown, and negative ids throw into the empty catch.
        /// </summary>
        private void AddKeyElement(XmlTextReader reader)
        {
            try
            {
                string sKey = reader["ID"];

                string sDesc = reader["Desc"];
                string sType = reader["KType"];
                string sFlag = reader["KFlags"];
                string sGUI = reader["KGUI"];
                string sDataType = reader["Datatype"];
                string sCondition = reader["Condition"];
                string sSubKeys = reader["Subkeys"];

                int iKey = int.Parse(sKey);
                KeyElement ke = new KeyElement();
                ke.iKey = iKey;

                if (sDesc == null)
                {
                    ke.Desc = "";
                }
                else
                {
                    ke.Desc = sDesc;
                }

                // Type keeps the raw text; iType is set only when that text parses as an integer
                // and otherwise keeps the value it had in the new element.
                if (sType == null)
                {
                    ke.Type = "";
                }
                else
                {
                    ke.Type = sType;
                    try
                    {
                        ke.iType = int.Parse(sType);
                    }
                    catch { }
                }

                if (sFlag == null)
                {
                    ke.Flag = "";
                }
                else
                {
                    ke.Flag = sFlag;
                }

                if (sGUI == null)
                {
                    ke.GUI = "";
                }
                else
                {
                    ke.GUI = sGUI;
                }

                if (sDataType == null)
                {
                    ke.DataType = "";
                }
                else
                {
                    ke.DataType = sDataType;
                }


                if (sSubKeys == null)
                {
                    ke.SubKeys = "";
                }
                else
                {
                    ke.SubKeys = sSubKeys;
                }

                try
                {
                    // An empty or non-numeric Condition attribute leaves iCondition at the value
                    // it had in the new element.
                    if (sCondition != null && "" != sCondition)
                    {
                        ke.iCondition = int.Parse(sCondition);
                    }
                }
                catch { }

                if (iKey < keArray.Length)
                {
                    keArray[iKey] = ke;
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// Copies every element into a new array of DesiredSize; a DesiredSize below the original
        /// length makes Array.Copy throw.
        /// </summary>
        private static KeyElement[] RedimKeArray(KeyElement[] OriginalArray, int DesiredSize)
        {
            KeyElement[] keNewArray = new KeyElement[DesiredSize];
            System.Array.Copy(OriginalArray, keNewArray, OriginalArray.Length);
            return keNewArray;
        }


		/// <summary>
		/// Grows the table when key is out of range; a language outside the columns or bad Key or
		/// Language attributes drop the element without logging.
		/// </summary>
		private void AddStringElement(XmlTextReader reader)
		{
            try
            {
                string sName = reader["Name"];
                string sDesc = reader["Desc"];
                string sKey = reader["Key"];
                string sLang = reader["Language"];

                StringElement se = new StringElement();
                if (sName == null)
                {
                    se.Name = "";
                }
                else
                {
                    se.Name = sName;
                }

                if (sDesc == null)
                {
                    se.Desc = "";
                }
                else
                {
                    se.Desc = sDesc;
                }

                // Key and Language are parsed again at each use. A missing attribute makes
                // int.Parse throw, and the catch drops the element; a negative key also throws on
                // the write and is dropped.
                if (int.Parse(sKey) < seArray.GetLength(0) && int.Parse(sLang) < seArray.GetLength(1))
                {
                    seArray[int.Parse(sKey), int.Parse(sLang)] = se;
                }
                else if (int.Parse(sLang) >= 0 && int.Parse(sLang) < seArray.GetLength(1))
                {
                    // Grows rows by 10% steps until the key fits, e.g. key 12000 tries 13200 rows
                    // first. The column count is kept, so a language id beyond it is not grown
                    // and the element is dropped.
                    double dTemp = int.Parse(sKey) * 1.1;
                    
                    while (true)
                    {
                        try
                        {
                            int iTemp = Convert.ToInt32(dTemp);
                            // The grown table replaces seArray for every later lookup. LoadStrings
                            // never grows it, so a key past the current rows fails there.
                            seArray = RedimSeArray(seArray, iTemp, seArray.GetLength(1));
                            seArray[int.Parse(sKey), int.Parse(sLang)] = se;
                            break;
                        }
                        catch (IndexOutOfRangeException)
                        {
                            dTemp *= 1.1;
                        }
                    }
                }               
            }
            catch
            {

            }
		}

        /// <summary>
        /// Array.Copy treats both arrays as flat row-major sequences, so cells keep their positions
        /// only because the column count is unchanged; e.g. with 12 columns, [5,3] is flat index 63
        /// in both arrays.
        /// </summary>
        private static StringElement[,] RedimSeArray(StringElement[,] OriginalArray, int DesiredSize, int DesiredSize2)
        {
            StringElement[,] seNewArray = new StringElement[DesiredSize, DesiredSize2];
            System.Array.Copy(OriginalArray, seNewArray, OriginalArray.Length);
            return seNewArray;
        }

		/// <summary>
		/// Unlike the other Add methods this has no try, so a bad attribute throws out to InitXml,
		/// which logs it and skips the element.
		/// </summary>
		private void AddConditionElement(XmlTextReader reader)
		{
			string sName = reader["Name"];
			string sRelation = reader["Relation"];
			string sKey = reader["Key"];
			string sValue = reader["Value"];
			string sCond1 = reader["Cond1"];
			string sCond2 = reader["Cond2"];
			string sID = reader["ID"];
			
			ConditionElement ce = new ConditionElement();
			if(sName == null)
			{
				ce.Name = "";
			}
			else
			{
				ce.Name = sName;
			}
			if(sRelation == null)
			{
				ce.Relation = 0;
			}
			else
			{
				// Missing numeric attributes default to 0, but non-numeric text makes
				// Convert.ToInt32 throw and the whole element is lost.
				ce.Relation = Convert.ToInt32(sRelation);
			}
			if(sKey == null)
			{
				ce.Key = 0;
			}
			else
			{
				ce.Key = Convert.ToInt32(sKey);
			}
			if(sValue == null)
			{
				ce.Value = "";
			}
			else
			{
				ce.Value = sValue;
			}
			if(sCond1 == null)
			{
				ce.Cond1 = 0;
			}
			else
			{
				ce.Cond1 = Convert.ToInt32(sCond1);
			}
			if(sCond2 == null)
			{
				ce.Cond2 = 0;
			}
			else
			{
				ce.Cond2 = Convert.ToInt32(sCond2);
			}
			// A missing ID makes int.Parse throw; ids of 600 or more are dropped.
			if (int.Parse(sID) < ceArray.Length)
			{
                ceArray[int.Parse(sID)] = ce;
            }
		}
        #endregion

        #region Get*
        /// <summary>
        /// No language fallback; an empty cell or an out-of-range index gives null.
        /// </summary>
        public string GetStringName(int key, int lang)
        {
            try
            {
                StringElement se = seArray[key, lang];
                if (se == null)
                {
                    return null;
                }
                else
                {
                    return se.Name;
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Same single-cell lookup as GetStringName, with no fallback.
        /// </summary>
        public string GetStringNameE(int key, int lang) //E is Empty string instead of null
        {
            try
            {
                StringElement se = seArray[key, lang];
                if (se == null)
                {
                    return "";
                }
                else
                {
                    return se.Name;
                }
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Tries the requested column, then the column htRegLang maps lang to, then column 11, and
        /// finally a new empty StringElement; a cell with an empty Name counts as missing. Only the
        /// first read is inside the try, so a key outside the rows throws from the fallback reads.
        /// </summary>
        public StringElement GetString(int key, int lang)
        {
            StringElement se = null;
            try
            {
                se = seArray[key, lang];
            }
            catch
            {
                //out of range
            }
            if (se == null || se.Name == null || se.Name.Equals(""))
            {
                if (htRegLang != null && seArray != null)
                {
                    // Convert.ToInt32 turns a missing hashtable entry (null) into 0, so an
                    // unmapped language falls back to column 0.
                    se = seArray[key, Convert.ToInt32(htRegLang[lang])];
                }
                else
                {
                    se = null;
                }
                if (se == null || se.Name == null || se.Name.Equals(""))
                {
                    se = seArray[key, 11];
                    if (se == null)
                    {
                        se = new StringElement();
                    }
                }
            }
            return se;
        }

        /// <summary>
        /// No fallback and no try: out-of-range indexes throw, and an empty cell gives a new
        /// StringElement.
        /// </summary>
        public StringElement GetString1(int key, int lang)
        {
            StringElement se = seArray[key, lang];
            if (se == null)
            {
                se = new StringElement();
            }
            return se;
        }

        /// <summary>
        /// Reads column 3, the same column InitXml copies into sOID; non-positive or out-of-range
        /// keys give null.
        /// </summary>
        public string GetSnmpString(int iKey)
        {
            try
            {
                // In English
                if (iKey > 0 && seArray[iKey, 3] != null)
                {
                    return seArray[iKey, 3].Name;
                }                
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// When the key has no column-2 name, follows keEqToVar to the parent variable set in
        /// InitXml and returns that parent's string. E.g. subkey 120, listed by parent 100 whose
        /// column-2 name is "X", returns "X".
        /// </summary>
        public string GetPJLString(int iKey)
        {
            if (seArray[iKey, 2] != null && !String.IsNullOrEmpty(seArray[iKey, 2].Name))
            {
                return seArray[iKey, 2].Name;
            }
            else
            {
                KeyElement kEl = GetKey(iKey);
                if (kEl != null && kEl.keEqToVar != null)
                {
                    return GetPJLString(kEl.keEqToVar.iKey);
                }
            }
            return null;
        }

        /// <summary>
        /// Column 1 only, with no fallback; an out-of-range key throws.
        /// </summary>
        public string GetMetaString(int iKey)
        {
            if (seArray[iKey, 1] != null)
            {
                return seArray[iKey, 1].Name;
            }
            return null;
        }
        /// <summary>
        /// Returns the column-6 name or null. LoadKey2ParentKey treats any non-null result as
        /// present, even an empty name.
        /// </summary>
        public string GetXmlString(int iKey)
        {
            if (seArray[iKey, 6] != null)
            {
                return seArray[iKey, 6].Name;
            }
            return null;
        }

        /// <summary>
        /// Same fallback chain as GetString, but returns the Name. Any index error, including one
        /// in the fallbacks, gives null.
        /// </summary>
        public string StringName(int key, int lang)
        {
            try
            {
                StringElement se = seArray[key, lang];
                if (se == null || se.Name == null || se.Name == "")
                {
                    try
                    {
                        se = seArray[key, Convert.ToInt32(htRegLang[lang])];
                    }
                    catch
                    {
                        se = null;
                    }
                    if (se == null || se.Name == null || se.Name == "")
                    {
                        se = seArray[key, 11];
                        if (se == null)
                        {
                            se = new StringElement();
                        }
                    }
                }
                return se.Name;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// lang must be a decimal integer string; int.Parse throws otherwise, and this happens
        /// outside the try of the other overload.
        /// </summary>
        public string StringName(int key, string lang)
        {
            return StringName(key, int.Parse(lang));
        }

        /// <summary>
        /// Picks the cell by its Name, as StringName does, but returns its Desc. It returns null
        /// rather than an empty element when no column-11 cell exists.
        /// </summary>
        public string StringDesc(int key, int lang)
        {
            try
            {
                StringElement se = seArray[key, lang];
                if (se == null || se.Name == null || se.Name == "")
                {
                    try
                    {
                        se = seArray[key, Convert.ToInt32(htRegLang[lang])];
                    }
                    catch
                    {
                        se = null;
                    }
                    if (se == null || se.Name == null || se.Name == "")
                    {
                        se = seArray[key, 11];
                        if (se == null)
                        {
                            return null;
                        }
                    }
                }
                return se.Desc;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Null for ids with no loaded Language element or outside leArray. It is also null before
        /// InitXml, because reading the null table throws into the catch.
        /// </summary>
        public LanguageElement GetLanguage(int lang)
        {
            try
            {
                return leArray[lang];
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns null for negative ids and for ids with no element; an index past the array
        /// throws into the catch, which also gives null.
        /// </summary>
        public KeyElement GetKey(int key)
        {
            try
            {
                if (key < 0 || key > keArray.Length)
                {
                    return null;
                }
                
                return keArray[key];

            }
            catch
            {
                return null;
            }
        }


        /// <summary>
        /// Null for ids 600 and above, for negative ids, and for ids with no Condition element.
        /// </summary>
        public ConditionElement GetCondition(int cond)
        {
            try
            {
                return ceArray[cond];
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Lowercases first, so uppercase X, Y, T and Z also become wildcards; e.g. "12XX5" is
        /// stored as "12..5". Only patterns whose dots are all trailing can be reached by the
        /// fallback in StatusCode2Key.
        /// </summary>
        public void SetStatusCode2Key(string sCode, int iKey)
        {
            string sKey = sCode.ToLower().Replace("x", ".").Replace("y", ".").Replace("t", ".").Replace("z", ".").Trim();
            htStatusCode2Key[sKey] = iKey;
        }

        /// <summary>
        /// Tries the trimmed code exactly, then, for five-character codes, replaces trailing
        /// characters with dots one at a time; e.g. "13205" tries "1320.", "132..", "13..." and
        /// "1....". It returns 0 when nothing matches. The lookup does not lowercase, so codes
        /// containing letters match only lowercase patterns.
        /// </summary>
        public int StatusCode2Key(string sCode)
        {
            try
            {
                sCode = sCode.Trim();
                if (htStatusCode2Key.Contains(sCode))
                {
                    return (int)htStatusCode2Key[sCode];
                }
                if (sCode.Length != 5)
                {
                    return 0;
                }

                sCode = sCode.Substring(0, 4) + ".";
                if (htStatusCode2Key.Contains(sCode))
                {
                    return (int)htStatusCode2Key[sCode];
                }

                sCode = sCode.Substring(0, 3) + "..";
                if (htStatusCode2Key.Contains(sCode))
                {
                    return (int)htStatusCode2Key[sCode];
                }

                sCode = sCode.Substring(0, 2) + "...";
                if (htStatusCode2Key.Contains(sCode))
                {
                    return (int)htStatusCode2Key[sCode];
                }

                sCode = sCode.Substring(0, 1) + "....";
                if (htStatusCode2Key.Contains(sCode))
                {
                    return (int)htStatusCode2Key[sCode];
                }

                return 0;

            }
            catch
            {
                return 0;
            }
        }
        #endregion

        /// <summary>
        /// Fills one language column from s elements with k, n and d attributes, overwriting
        /// existing cells, so InitXml must run first to create seArray. A bad element, including a
        /// key or lang outside the table, is logged and skipped; the method returns false only when
        /// the file cannot be opened or read.
        /// </summary>
        public bool LoadStrings(string filename, int lang)
        {
            XmlTextReader reader = null;
            try
            {
                reader = new XmlTextReader(filename);
                reader.XmlResolver = null;
                reader.WhitespaceHandling = WhitespaceHandling.None;
                while (reader.Read())
                {
                    try
                    {
                        XmlNodeType nType = reader.NodeType;
                        if (nType == XmlNodeType.Element)
                        {
                            switch (reader.Name)
                            {
                                case "s":
                                    string sKey = reader["k"];
                                    string sName = reader["n"];
                                    string sDesc = reader["d"];

                                    StringElement se = new StringElement();
                                    if (sName == null)
                                    {
                                        se.Name = "";
                                    }
                                    else
                                    {
                                        se.Name = sName;
                                    }

                                    if (sDesc == null)
                                    {
                                        se.Desc = "";
                                    }
                                    else
                                    {
                                        se.Desc = sDesc;
                                    }

                                    int iKey;
                                    if (int.TryParse(sKey, out iKey))
                                    {
                                        // Unlike AddStringElement, this never grows seArray.
                                        seArray[iKey, lang] = se;
                                    }

                                    break;
                                default:
                                    break;
                            }
                        }
                    }
                    catch (Exception e2)
                    {
                        TraceUtil.LogError(e2);
                    }
                }

                return true;
            }
            catch (Exception e)
            {
                TraceUtil.LogError(e);
                return false;
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                }
            }
        }

        /// <summary>
        /// Fills leArray by the ID attribute; a missing Name, ShortName or Charset keeps the
        /// element's default. A bad or out-of-range ID drops the element silently, and a call
        /// before InitXml drops every element because leArray is null.
        /// </summary>
        public bool LoadLanguages(string filename)
        {
            XmlTextReader reader = null;
            try
            {
                reader = new XmlTextReader(filename);
                reader.XmlResolver = null;
                reader.WhitespaceHandling = WhitespaceHandling.None;
                while (reader.Read())
                {
                    XmlNodeType nType = reader.NodeType;
                    if (nType == XmlNodeType.Element)
                    {
                        switch (reader.Name)
                        {
                            case "Language":
                                try
                                {
                                    string sName = reader["Name"];
                                    string sShortName = reader["ShortName"];
                                    string sCharSet = reader["Charset"];
                                    string sID = reader["ID"];
                                    LanguageElement le = new LanguageElement();
                                    if (sName != null)
                                    {
                                        le.Name = sName;
                                    }
                                    if (sShortName != null)
                                    {
                                        le.ShortName = sShortName;
                                    }
                                    if (sCharSet != null)
                                    {
                                        le.CharSet = sCharSet;
                                    }
                                    leArray[int.Parse(sID)] = le;
                                }
                                catch { }
                                break;
                            default:
                                break;
                        }
                    }
                }

                return true;
            }
            catch
            {
                return false;
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                }
            }
        }


        /// <summary>
        /// Overwrites one cell; returns false when key or lang is outside the table or seArray has
        /// not been created yet.
        /// </summary>
        public bool SetString(int key, int lang, string name, string desc)
        {
            try
            {
                seArray[key, lang] = new StringElement(name, desc);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The column-3 name of each subkey of key 597 becomes the status-code pattern registered
        /// for that subkey; subkeys with an empty name or no cell are skipped. If key 597 or its
        /// subkey list is missing, the error is logged and nothing is loaded.
        /// </summary>
        public void LoadStatusCodesInHash()
        {
            try
            {
                List<KeyElement> list = GetKey(597).alSubkeys;
                foreach (KeyElement ke in list)
                {
                    try
                    {
                        int iKey = ke.iKey;
                        string sCode = GetString1(iKey, 3).Name; // English
                        if (sCode != "")
                        {
                            SetStatusCode2Key(sCode, iKey);
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch (Exception e)
            {
                TraceUtil.LogError(e);
            }
        }

        /// <summary>
        /// Delegates to the parent's KeyElement; an unknown iParentKey throws
        /// NullReferenceException.
        /// </summary>
        public bool KeyEqKey(int iKey, int iParentKey)
        {
            KeyElement keEl = GetKey(iParentKey);
            return keEl.KeyEqKey(iKey);
        }

        /// <summary>
        /// Static, so the map is built once per process and shared by every reader of
        /// Key2ParentKey.
        /// </summary>
        private static Dictionary<int, int> dKey2ParentKey = null; // iKey to iParentKey

        public Dictionary<int, int> Key2ParentKey
        {
            get
            {
                if (dKey2ParentKey == null)
                {                
                    dKey2ParentKey = LoadKey2ParentKey();
                }
                return dKey2ParentKey;
            }
        }

        /// <summary>
        /// Walks the subkeys of key 756. Each one maps to itself when it has an sOID, a column-6
        /// cell or a PJL string, and each of its alSubVars with such a string maps to it. E.g.
        /// subkey 800 with sub-variable 801 gives 800→800 and 801→800. A later parent overwrites an
        /// earlier one for a shared sub-variable, and a missing key 756 throws.
        /// </summary>
        public Dictionary<int, int> LoadKey2ParentKey()
        {
            KeyElement keParent = GetKey(756);
            Dictionary<int, int> dictIkey2IparentKey = new Dictionary<int, int>();
            foreach (KeyElement keEl in keParent.alSubkeys)
            {
                int iKey = keEl.iKey;
                KeyElement ke = GetKey(iKey);
                if (!string.IsNullOrEmpty(ke.sOID) || GetXmlString(iKey) != null || !String.IsNullOrEmpty(GetPJLString(iKey)))
                {
                    dictIkey2IparentKey[iKey] = iKey;
                }
                if (ke.alSubVars != null)
                {
                    foreach (KeyElement subKe in ke.alSubVars)
                    {
                        if (!string.IsNullOrEmpty(subKe.sOID) || GetXmlString(subKe.iKey) != null || !String.IsNullOrEmpty(GetPJLString(subKe.iKey)))
                        {
                            dictIkey2IparentKey[subKe.iKey] = iKey;
                        }
                    }
                }
            }
            return dictIkey2IparentKey;
        }

        /// <summary>
        /// Values start at 1 and count up, so OR is 4, OR_Conditions_Group is 9 and OR_Values_Group
        /// is 16. These numbers must match the numeric Relation attributes read into
        /// ConditionElement.Relation.
        /// </summary>
        public enum DDCondRelation
        {
            EQ = 1, Contains, AND, OR, NOT, TRUE, FALSE,
            AND_Conditions_Group, OR_Conditions_Group,
            GT_Value, LT_Value, GE_Value, LE_Value, EQ_Value,
            OR_Keys_Group, OR_Values_Group, IsLogin, IsAdmin,
            NE_String, Version_GE, Enabled
        }; 

        /// <summary>
        /// Collects model names from the OR branches of a condition tree into sdModels, each mapped
        /// to the Name of the condition that lists it; a later condition overwrites an earlier name
        /// for the same model. Other relations and unknown condition ids add nothing.
        /// </summary>
        public void AddCondModels(SortedDictionary<string, string> sdModels, int iCond, string[] excludes)
        {
            ConditionElement ce = GetCondition(iCond);
            if (ce == null)
            {
                return;
            }
            if (ce.Relation == (int)DDCondRelation.OR_Conditions_Group)
            {
                foreach (int iCnd in ce.IntValues)
                {
                    AddCondModels(sdModels, iCnd, excludes);
                }
            }
            else if (ce.Relation == (int)DDCondRelation.OR_Values_Group)
            {
                foreach(string sModel in ce.StrValues)
                {
                    if (!string.IsNullOrEmpty(sModel) & !IsExcluded(excludes, sModel))
                    {
                        sdModels[sModel] = ce.Name;
                    }
                }
            }
            else if (ce.Relation == (int)DDCondRelation.OR)
            {
                AddCondModels(sdModels, ce.Cond1, excludes);
                AddCondModels(sdModels, ce.Cond2, excludes);
            }
        }

        /// <summary>
        /// Case-insensitive substring test; e.g. excludes {"demo"} excludes "Demo Model 2". An
        /// empty exclude entry matches every model, because IndexOf of "" returns 0, and an empty
        /// array excludes nothing.
        /// </summary>
        public static bool IsExcluded(string[] excludes, string model)
        {
            foreach (string sEx in excludes)
            {
                if (model.IndexOf(sEx, StringComparison.InvariantCultureIgnoreCase) >= 0)
                {
                    return true;
                }
            }
            return false;
        }
    }

}
