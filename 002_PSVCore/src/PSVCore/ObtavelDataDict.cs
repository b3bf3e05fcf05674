/*
 * Looks up localized names and descriptions for numeric keys in XML files under the application's
 * Data folder, and keeps every result in static caches. LoadDataDict reads DataDict.xml and resets
 * the caches. StringName and StringDesc call it on first use. For language codes above 11 they
 * first try a per-language Strings file, then fall back to DataDict.xml. GetKey, and the methods
 * built on it, need one of those calls first, because its cache and document are null until then.
 * SN and SD take the language from the web session and fall back to English.
 */
global using PsvDataDict = PSVCore.ObtavelDataDict;
using System;
using System.Xml;
using System.Collections.Generic;
using System.Web;
using System.Runtime.CompilerServices;

namespace PSVCore
{
    public class ObtavelDataDict
    {

        static XmlDocument xdEnglish = null;
        /// <summary>
        /// Per-language Strings documents, loaded on demand and keyed by language code.
        /// LoadDataDict does not clear this, so they survive a reload.
        /// </summary>
        static Dictionary<int,XmlDocument> dLanguageDocument = new Dictionary<int,XmlDocument>();
        static SortedDictionary<int, string> dStringName = null;
        static SortedDictionary<int, string> dStringDesc = null;
        /// <summary>
        /// Caches the element found for each key. A null result is stored too, so a missing key is
        /// not searched again.
        /// </summary>
        static SortedDictionary<int, XmlElement> dKey2XE = null;

        public enum KeyType
        {
            Start = 1,
            Group,
            Variable,
            Option,
            GUI,
            Event,

        }

        public enum Language
        {
            PJL = 2,
            SNMP = 3,
            English = 11,
            Spanish = 13,
        }

        /// <summary>
        /// Member names are culture codes with the dash removed, and their values are Language
        /// values. GetLanguageFromCode parses against this enum.
        /// </summary>
        enum RegionCode
        {
            enUS = (int)Language.English,
        }

        static string DataFolder()
        {
            return EditionOption.Current.ApplicationPath + @"\Data\";
        }

        /// <summary>
        /// Synchronized on a static method locks on the type, which serializes it with the other
        /// synchronized lookups. Calling it again replaces the document and empties the name,
        /// description and key caches.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void LoadDataDict()
        {
            xdEnglish = new XmlDocument();
            xdEnglish.Load(DataFolder() + "DataDict.xml");
            dKey2XE = new SortedDictionary<int, XmlElement>();

            dStringName = new SortedDictionary<int, string>();
            dStringDesc =  new SortedDictionary<int, string>();
        }


        [MethodImpl(MethodImplOptions.Synchronized)]
        public static string StringName(int iKey, int iLang)
        {
            if (dStringName == null) { LoadDataDict(); }

            // Packs key and language into one cache index, for example key 5 with language 13
            // gives 5*65536+13 = 327693. Indexes stay distinct only while iLang is below 65536.
            int iX = iKey * 65536 + iLang;

            if (dStringName.ContainsKey(iX))
            {
                return dStringName[iX];
            }

            // double=lookup

            string s = null;

            // Only codes above 11, such as Spanish 13, read a Strings file. English, PJL and SNMP
            // go straight to DataDict.xml.
            if (iLang > 11)
            {

                XmlDocument xM = null;

                if (dLanguageDocument.ContainsKey(iLang)) { xM = dLanguageDocument[iLang]; }

                if (xM == null)
                {
                    xM = new XmlDocument();

                    string sFile = "Strings" + iLang.ToString() + ".xml";
                    // If the file cannot be loaded, Load throws and nothing is cached for this
                    // language.
                    xM.Load(DataFolder() + sFile);

                    dLanguageDocument[iLang] = xM;
                }

                // Strings files use short names: s elements with attribute k for the key, n for
                // the name and d for the description.
                XmlElement oElem = (XmlElement)xM.SelectSingleNode("//s[@k='" + iKey + "']");
                if (oElem != null && oElem.HasAttribute("n"))
                {
                    s = oElem.GetAttribute("n");
                }
            }

            // fallback

            if (s == null)
            {
                // The fallback still requires Language to equal iLang. A miss returns null without
                // caching, so it is searched again on every call.
                XmlElement oElem = (XmlElement)xdEnglish.SelectSingleNode("//String[@Key='" + iKey + "' and @Language='" + iLang + "']");
                if (oElem == null || !oElem.HasAttribute("Name"))
                { return null; }
                s = oElem.GetAttribute("Name");
            }

            dStringName[iX] = s;
            return s;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public static string StringDesc(int iKey, int iLang)
        {
            // Mirrors StringName but reads the d and Desc attributes into its own cache.
            if (dStringDesc == null) { LoadDataDict(); }

            int iX = iKey * 65536 + iLang;

            if (dStringDesc.ContainsKey(iX))
            {
                return dStringDesc[iX];
            }

            // double=lookup

            string s = null;

            if (iLang > 11)
            {

                XmlDocument xM = null;
               
                if (dLanguageDocument.ContainsKey(iLang)) { xM = dLanguageDocument[iLang]; }

                if (xM == null)
                {
                    xM = new XmlDocument();

                    string sFile = "Strings" + iLang.ToString() + ".xml";
                    xM.Load(DataFolder() + sFile);

                    dLanguageDocument[iLang] = xM;
                }

                XmlElement oElem = (XmlElement)xM.SelectSingleNode("//s[@k='" + iKey + "']");
                if (oElem != null && oElem.HasAttribute("d"))
                {
                    s = oElem.GetAttribute("d");
                }
            }

            // fallback

            if (s == null)
            {
                XmlElement oElem = (XmlElement)xdEnglish.SelectSingleNode("//String[@Key='" + iKey + "' and @Language='" + iLang + "']");
                if (oElem == null || !oElem.HasAttribute("Desc"))
                { return null; }
                s = oElem.GetAttribute("Desc");
            }

            dStringDesc[iX] = s;
            return s;
        }

        public static List<int> EquiVarKeys(int iKey)
        {
            XmlElement e = GetKey(iKey);
            // A missing attribute gives an empty string and so an empty list. Pieces that do not
            // parse are skipped, so "12, 7,x" yields 12 and 7.
            string sSubkeys = e.GetAttribute("Subkeys");
            int x;
            List<int> v = new List<int>();
            foreach (string ss  in sSubkeys.Split(','))
            {
                if (int.TryParse(ss, out x))
                {
                    v.Add(x);
                }
            }

            return v;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public static XmlElement GetKey(int iKey)
        {
            if (!dKey2XE.ContainsKey(iKey))
            {
                // Not loaded lazily: dKey2XE and xdEnglish must already be set by LoadDataDict.
                dKey2XE[iKey] = (XmlElement)xdEnglish.SelectSingleNode("//Key[@ID='" + iKey + "']");
            }
            return dKey2XE[iKey];
        }


        public static string GetKeyDesc(int iKey)
        {
            XmlElement e = GetKey(iKey);
            if (e != null)
            {
                return e.GetAttribute("Desc");
            }
            return null;
        }

        /// <summary>
        /// Reads the current language code out of an HTTP session
        /// </summary>
        public static int GetUserLanguage()
        {
            // Defaults to English (11). A session value is used only as a nonzero int or a
            // positive numeric string.
            int lang = 11;
            int iParse;
            if (System.Web.HttpContext.Current != null)
            {
                object cookie = System.Web.HttpContext.Current.Session["Language"];

                if (cookie != null)
                {
                    if (cookie is int && ((int)cookie) != 0)
                    {
                        lang = (int)cookie;
                    }
                    else if (cookie is string && int.TryParse((string)cookie, out iParse) && iParse>0)
                    {
                        lang = iParse;
                    }
                }
            }
            
            return lang;
        }

        public static string SN(DDK eKey)
        {
            int iLang = GetUserLanguage();
            // If the user's language has no entry, the English entry is tried. Null comes back
            // only when both lookups miss.
            return StringName((int)eKey, iLang) ?? StringName((int)eKey, 11);
        }

        public static string SD(DDK eKey)
        {
            int iLang = GetUserLanguage();
            return StringDesc((int)eKey, iLang) ?? StringDesc((int)eKey, 11);
        }

        public static string s(string app, string id)
        {
            return PSVCore.Apps.Strings.String(app, id, GetUserLanguage());
        }

        public static ObtavelDataDict.Language GetLanguageFromCode(string code)
        {
            try
            {
                // Dashes are removed and case is ignored, so "en-US" becomes enUS and returns
                // English. Enum.Parse also accepts numeric strings, so "13" gives Spanish.
                ObtavelDataDict.Language l = (ObtavelDataDict.Language)
                               Enum.Parse(
                                    typeof(RegionCode), 
                                    // Remove any dash 
                                    code.Replace("-", ""), 
                                    // ignore case
                                    true);
                return l;
            }
            catch
            { 
                // Null or unparseable codes throw inside the try, and all of them end up as
                // English.
                return ObtavelDataDict.Language.English;
            }

      }

    }

}
