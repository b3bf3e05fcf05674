/*
 * Loads variable definitions from UsageReportVars.xml under the static folder. They are exposed
 * through three case-insensitive lookups: by model, by oid, and by a key built from paper size,
 * side and color. The first read of any lookup property runs LoadModelX, which fills all three at
 * once, so folder must be set before then. Localized descriptions come from per-language
 * UsageReportVars_<lang>.xml files, each loaded on the first request for its language and then
 * cached.
 */
using System;
using System.Collections.Generic;

using System.Xml;
using System.IO;

using System.Windows.Forms;

namespace PSVCore.ModelX
{
    public class ModelVarXs
    {
        /// <summary>
        /// Holds one var element's attributes as raw strings. Setting models also rebuilds
        /// sdModels.
        /// </summary>
        public class VarX
        {
            /// <summary>
            /// example: 1.3.6.1.4.1.236.11.5.1.1.4.1.0
            /// </summary>
            public string oid;
            public string info;
            public string id;
            public string required;
            public string supply_type;
            public string color;
            public string count_type;
            public string key;
            public string name;
            public string paperSize;
            public string side;
            public string count;
            public SortedDictionary<string, bool> sdModels;

            private string _models;
            public string models
            {
                get
                {
                    return _models;
                }
                set
                {
                    // Splits on commas and trims, so "A, b" yields keys "A" and "b". An empty
                    // attribute yields the single key "". Lookups ignore case.
                    _models = value;
                    sdModels = new SortedDictionary<string, bool>(StringComparer.InvariantCultureIgnoreCase);
                    foreach (string m in _models.Split(','))
                    {
                        sdModels[m.Trim()] = true;
                    }
                }
            }
            /// <summary>
            /// Prefers info, falling back to name when info is empty.
            /// </summary>
            public string infoOrName
            {
                get
                {
                    if (!string.IsNullOrEmpty(info))
                        return info;
                    return name;
                }
            }
        }
        public static string folder;
        static string xmlfile
        {
            get
            {
                return folder + @"\UsageReportVars.xml";
            }
        }

        static SortedDictionary<string, List<VarX>> _sdModel2VarXs;

        /// <summary>
        /// Reading this or either other lookup property before any load parses the XML and fills
        /// all three dictionaries.
        /// </summary>
        public static SortedDictionary<string, List<VarX>> sdModel2VarXs
        {
            get
            {
                if (_sdModel2VarXs == null)
                {
                    LoadModelX();
                }
                return _sdModel2VarXs;
            }
        }

        static SortedDictionary<string, VarX> _sdOid2VarX;

        public static SortedDictionary<string, VarX> sdOid2VarX
        {
            get
            {
                if (_sdOid2VarX == null)
                {
                    LoadModelX();
                }
                return _sdOid2VarX;
            }
        }

        static SortedDictionary<string, VarX> _sdPjl2VarX;

        public static SortedDictionary<string, VarX> sdPjl2VarX
        {
            get
            {
                if (_sdPjl2VarX == null)
                {
                    LoadModelX();
                }
                return _sdPjl2VarX;
            }
        }

        /// <summary>
        /// Private, so the type is used only through its static members.
        /// </summary>
        ModelVarXs() { }

        static Dictionary<string, Dictionary<string, string>> dLang2Id2Info;


        static void LoadModelX()
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(xmlfile);

            

            _sdModel2VarXs = new SortedDictionary<string, List<VarX>>(StringComparer.InvariantCultureIgnoreCase);
            // "_all_" lists every var, including those with required="false", which are left out
            // of the per-model lists and the paper-size lookup.
            _sdModel2VarXs["_all_"] = new List<VarX>();
            _sdOid2VarX = new SortedDictionary<string, VarX>(StringComparer.InvariantCultureIgnoreCase);
            _sdPjl2VarX = new SortedDictionary<string, VarX>(StringComparer.InvariantCultureIgnoreCase);

            foreach (XmlElement e in doc.SelectNodes("//var"))
            {
                Add(new VarX()
                {
                    oid = e.GetAttribute("oid"),
                    info = e.GetAttribute("info"),
                    models = e.GetAttribute("models"),
                    id = e.GetAttribute("id"),
                    required = e.GetAttribute("required"),
                    supply_type = e.GetAttribute("supply_type"),
                    color = e.GetAttribute("color"),
                    count_type = e.GetAttribute("count_type"),
                    key = e.GetA("key"),
                    name = e.GetA("name"),
                    paperSize = e.GetA("paperSize"),
                    side = e.GetA("side"),
                    count = e.GetA("count"),
                });
            }
        }

        static void Add(VarX vx)
        {
            // Vars without an oid are left out of the oid lookup. A repeated oid keeps the last
            // one read.
            if (!string.IsNullOrEmpty(vx.oid))
                _sdOid2VarX[vx.oid] = vx;

            _sdModel2VarXs["_all_"].Add(vx);
            if (vx.required == "false") return;
            // A var is added to the list of each model it names, and each list is created on first
            // use.
            foreach (string m in vx.sdModels.Keys)
            {
                if (!_sdModel2VarXs.ContainsKey(m)) _sdModel2VarXs[m] = new List<VarX>();
                _sdModel2VarXs[m].Add(vx);
            }

            // list on sdPjl2VarX
            {
                string pjlpart = null;
                // Only vars with a paper size and count "Sheets" get a key. Example: side
                // "Duplex", color "Black" and paperSize "A4" give "DUPLEX BLACK|A4". With side or
                // color empty the key is "NUMSHEET|A4". A repeated key keeps the last var.
                if (!string.IsNullOrEmpty(vx.paperSize) && vx.count == "Sheets")
                {
                    if (!string.IsNullOrEmpty(vx.side) && !string.IsNullOrEmpty(vx.color))
                        pjlpart = (vx.side + " " + vx.color + "|" + vx.paperSize).ToUpper();
                    else
                        pjlpart = ("NUMSHEET|" + vx.paperSize).ToUpper();
                    
                }
                if (pjlpart != null) _sdPjl2VarX[pjlpart] = vx;
            }
            
        }

        public static string GetVarInfo(VarX varx, string langId)
        {
            // Localized text wins. The info attribute is the fallback when the language file lacks
            // the id or cannot be read.
            string s = GetVarInfo(varx.id, langId);
            if (!string.IsNullOrEmpty(s))
                return s;
            return varx.info;

        }

        public static string GetVarInfo(string id, string lang)
        {
            try
            {
                if (dLang2Id2Info == null) dLang2Id2Info = new Dictionary<string, Dictionary<string, string>>();
                Dictionary<string, string> d = null;
                // The language's dictionary is stored before its file is read. A missing or
                // failing file therefore leaves an empty entry, and later calls for that language
                // return null without retrying.
                if (!dLang2Id2Info.ContainsKey(lang))
                {
                    d = new Dictionary<string, string>();
                    dLang2Id2Info[lang] = d;
                    string xPath = ModelVarXs.folder + @"\UsageReportVars_" + lang + ".xml";
                    if (!File.Exists(xPath)) return null;
                        XmlDocument doc = new XmlDocument();
                        doc.Load(xPath);
                        // Each p element maps its id attribute to its inner text, and a repeated
                        // id keeps the last.
                        foreach (XmlElement e in doc.SelectNodes("//p"))
                        {
                            d[e.GetAttribute("id")] = e.InnerText;
                        }
                }
                else d = dLang2Id2Info[lang];
                return d.ContainsKey(id)?d[id]:null;
                
            }
            catch (Exception ex)
            {
                // Any failure is logged and reported as no text rather than thrown.
                TraceUtil.LogError(ex);
                return null;
            }
        }

        /// <summary>
        /// return true if the supported list contains the model
        /// </summary>
        public static bool? ModelSupportOid(string model, string oid)
        {
            // Null means the oid is unknown. False means the oid exists but the model is not in
            // its models list. The model match ignores case.
            if (!sdOid2VarX.ContainsKey(oid))
                return null;
            return sdOid2VarX[oid].sdModels.ContainsKey(model);
        }

        /// <summary>
        /// Returns null rather than throwing for an unknown oid. Touching sdOid2VarX may trigger
        /// the initial XML load.
        /// </summary>
        public static VarX Oid2VarX(string oid)
        {
            if (!sdOid2VarX.ContainsKey(oid))
                return null;
            return sdOid2VarX[oid];
        }

    }
}
