/*
 * Represents one dictionary key: its id, type code, flags, condition id and raw comma-separated
 * Subkeys text, together with the links DataDictReader.InitXml builds from that text. alSubkeys
 * holds the resolved children. alSubVars and EqKeysCSV derive the variable children from alSubkeys
 * when first read, and keEqToVar points back to the parent that first listed this key.
 */
using System;
using System.Collections.Generic;

namespace OBTAVEL.DataDict
{
    public class KeyElement
    {
        public int iKey;
        public string sDesc;
        public string sType;
        public int iType;
        public string sFlag;
        public string sGUI;
        public string sDataType;
        public int iCondition;
        public string sSubKeys;
        /// <summary>
        /// Null until InitXml resolves sSubKeys; a key with empty Subkeys keeps null.
        /// </summary>
        public List<KeyElement> alSubkeys = null;
        private List<KeyElement> _alSubVars = null;

        /// <summary>
        /// Computed once. If read before alSubkeys is assigned, it caches an empty list and never
        /// updates.
        /// </summary>
        public List<KeyElement> alSubVars
        {
            get
            {
                if (_alSubVars == null)
                {
                    List<KeyElement> listVars = new List<KeyElement>();
                    if (alSubkeys != null)
                    {
                        foreach (KeyElement keEl in alSubkeys)
                        {
                            if (keEl.iType == PSVKeyType.Variable)
                            {
                                listVars.Add(keEl);
                            }
                        }
                    }
                    _alSubVars = listVars;
                }
                return _alSubVars;
            }
        }

        /// <summary>
        /// Set by InitXml from column 3, for variable keys only; otherwise null.
        /// </summary>
        public string sOID;

        public KeyElement keEqToVar = null;

        public KeyElement()
        {
            // Initialize strings to not null
            sDesc = "";
            sType = "";
            sFlag = "";
            sGUI = "";
            sDataType = "";
            sSubKeys = "";
        }

        public string Desc
        {
            get
            {
                return sDesc;
            }
            set
            {
                sDesc = value;
            }
        }
        public string Type
        {
            get
            {
                return sType;
            }
            set
            {
                sType = value;
            }
        }
        public string Flag
        {
            get
            {
                return sFlag;
            }
            set
            {
                sFlag = value;
            }
        }
        public string GUI
        {
            get
            {
                return sGUI;
            }
            set
            {
                sGUI = value;
            }
        }
        public string DataType
        {
            get
            {
                return sDataType;
            }
            set
            {
                sDataType = value;
            }
        }
        public string SubKeys
        {
            get
            {
                return sSubKeys;
            }
            set
            {
                sSubKeys = value;
            }
        }

        private string sEqKeysCSV = null;
        /// <summary>
        /// This key's own id followed by each variable child's id. For example, key 120 with
        /// variable children 121 and 125 gives "120,121,125". Cached on first read, like alSubVars.
        /// </summary>
        public string EqKeysCSV
        {
            get
            {
                if (sEqKeysCSV == null)
                {
                    sEqKeysCSV = iKey.ToString();
                    if (alSubVars != null)
                    {
                        foreach (KeyElement ke in alSubVars)
                        {
                            sEqKeysCSV += "," + ke.iKey.ToString();
                        }
                    }
                }

                return sEqKeysCSV;
            }
        }

        /// <summary>
        /// True for this key's own id or for any direct variable child's id; non-variable children
        /// and deeper levels do not count.
        /// </summary>
        public bool KeyEqKey(int iKey)
        {
            if (iKey == this.iKey)
            {
                return true;
            }
            try
            {
                if (alSubVars == null)
                {
                    return false;
                }
                foreach (KeyElement ke in alSubVars)
                {
                    if (iKey == ke.iKey)
                    {
                        return true;
                    }
                }
            }
            catch
            {
            }
            return false;
        }

    }
}
