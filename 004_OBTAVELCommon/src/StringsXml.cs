/*
 * Looks up a localized name and description by integer key, searching the element //s[@k=key]
 * first in the language file chosen by PsvConfig and then in the English file, and HTML-decodes
 * the n (name) and d (description) attributes. Both documents are static and are loaded together
 * the first time either property is read. Several methods report failures in a Windows Forms
 * message box instead of throwing. LoadDataDict separately initializes the data dictionary reader
 * once per process.
 */
namespace OBTAVEL.Common
{
    using System;
    using System.Windows.Forms;
    using System.Xml;
    using System.Web;
    using OBTAVEL.DataDict;

    public class StringsXml
    {
        private static XmlDocument _Strings;
        private static XmlDocument _EnglishStrings;
        public static DataDictReader ddReader;

        /// <summary>
        /// xmlAttr must be "name" or "desc"; any other value gives an empty string. The English
        /// file is tried only when the localized file has no element for the key. An element
        /// without the requested attribute still yields an empty string, because GetAttribute
        /// returns empty for a missing attribute.
        /// </summary>
        public static string LocalizeText(int iKey, string xmlAttr)
        {
            string str = "";
            XmlElement element = (XmlElement) Strings.SelectSingleNode("//s[@k=" + iKey + "]");
            if (element != null) {
                if (xmlAttr == "name") {
                    str = HttpUtility.HtmlDecode(element.GetAttribute("n"));
                } else if (xmlAttr == "desc") {
                    str = HttpUtility.HtmlDecode(element.GetAttribute("d"));
                }
            } else {
                element = (XmlElement) EnglishStrings.SelectSingleNode("//s[@k=" + iKey + "]");
                if (element != null) {
                    if (xmlAttr == "name") {
                        str = HttpUtility.HtmlDecode(element.GetAttribute("n"));
                    } else if (xmlAttr == "desc") {
                        str = HttpUtility.HtmlDecode(element.GetAttribute("d"));
                    }
                }
            }
            return str;
        }

        /// <summary>
        /// Sets title and desc, and returns them as HTML in the form
        /// "&lt;p&gt;&lt;b&gt;title&lt;/b&gt;: desc". When neither file has the key, or when
        /// loading fails, the out values and the result are all empty strings.
        /// </summary>
        public static string KeyNameDesc(int iKey, out string title, out string desc)
        {
            title = desc = "";
            try
            {
                XmlElement element;
                // Reading Strings triggers the load; a load failure throws ApplicationException,
                // which the catch below shows in a message box.
                if (Strings == null)
                {
                    MessageBox.Show("Localized strings not loaded.");
                    return "";
                }
                element = (XmlElement)Strings.SelectSingleNode("//s[@k=" + iKey + "]");
                if (element != null)
                {
                    title = HttpUtility.HtmlDecode(element.GetAttribute("n"));
                    desc = HttpUtility.HtmlDecode(element.GetAttribute("d"));
                    return "<p><b>" + HttpUtility.HtmlDecode(element.GetAttribute("n")) + "</b>: " + HttpUtility.HtmlDecode(element.GetAttribute("d"));
                }
                element = (XmlElement)EnglishStrings.SelectSingleNode("//s[@k=" + iKey + "]");
                if (element != null)
                {
                    title = HttpUtility.HtmlDecode(element.GetAttribute("n"));
                    desc = HttpUtility.HtmlDecode(element.GetAttribute("d"));
                    return "<p><b>" + HttpUtility.HtmlDecode(element.GetAttribute("n")) + "</b>: " + HttpUtility.HtmlDecode(element.GetAttribute("d"));
                }
                return "";
            }
            catch (Exception exception)
            {
                MessageBox.Show(exception.Message);
                return "";
            }
        }

        /// <summary>
        /// Like KeyNameDesc, but returns only the decoded description, with the same fallback to
        /// English and the same empty result on failure.
        /// </summary>
        public static string KeyNameDesc2(int iKey)
        {
            try
            {
                XmlElement element;
                if (Strings == null)
                {
                    MessageBox.Show("xd not loaded?");
                    return "";
                }
                element = (XmlElement)Strings.SelectSingleNode("//s[@k=" + iKey + "]");
                if (element != null)
                {
                    return HttpUtility.HtmlDecode(element.GetAttribute("d"));
                }
                element = (XmlElement)EnglishStrings.SelectSingleNode("//s[@k=" + iKey + "]");
                if (element != null)
                {
                    return HttpUtility.HtmlDecode(element.GetAttribute("d"));
                }
                return "";
            }
            catch (Exception exception)
            {
                MessageBox.Show(exception.Message);
            }
            return "";
        }

        /// <summary>
        /// The getter loads lazily, and loading sets both documents at once. The setter lets a
        /// caller replace the document directly.
        /// </summary>
        public static XmlDocument Strings
        {
            get
            {
                if (_Strings == null)
                {
                    LoadStringsXmlDocument();
                }
                return _Strings;
            }
            set
            {
                _Strings = value;
            }
        }

        public static XmlDocument EnglishStrings
        {
            get
            {
                if (_EnglishStrings == null)
                {
                    LoadStringsXmlDocument();
                }
                return _EnglishStrings;
            }
            set
            {
                _EnglishStrings = value;
            }
        }

        /// <summary>
        /// Behaves like LocalizeText, but first checks that the localized document exists, showing
        /// a message box and returning empty when it does not.
        /// </summary>
        public static string LocalizeText1(int iKey, string xmlAttr)
        {
            if (Strings == null)
            {
                MessageBox.Show("Localized strings not loaded.");
                return string.Empty;
            }
            XmlElement element = (XmlElement) Strings.SelectSingleNode("//s[@k=" + iKey + "]");
            if (element != null)
            {
                if (xmlAttr == "name")
                {
                    return HttpUtility.HtmlDecode(element.GetAttribute("n"));
                }
                if (xmlAttr == "desc")
                {
                    return HttpUtility.HtmlDecode(element.GetAttribute("d"));
                }
            }
            else
            {
                element = (XmlElement) EnglishStrings.SelectSingleNode("//s[@k=" + iKey + "]");
                if (element != null)
                {
                    if (xmlAttr == "name")
                    {
                        return HttpUtility.HtmlDecode(element.GetAttribute("n"));
                    }
                    if (xmlAttr == "desc")
                    {
                        return HttpUtility.HtmlDecode(element.GetAttribute("d"));
                    }
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Removes CRLF pairs and starts each '*' on a new line, except at the first character. For
        /// example, "*a\r\n*b" becomes "*a", a newline, then "*b".
        /// </summary>
        public static string LocalizeTextStarLines(int iKey, string xmlAttr)
        {
            string s = LocalizeText1(iKey, xmlAttr);
            if (string.IsNullOrEmpty(s)) return s;
            return (s.Substring(0, 1) + s.Substring(1).Replace("\r\n", "").Replace("*", Environment.NewLine + "*"));
        }

        public static void LocalizeText(Control Ctrl, int iKey, string xmlAttr)
        {
            Ctrl.Text = LocalizeText1(iKey, xmlAttr);
        }

        /// <summary>
        /// Uses the file strings{lang}.xml, or strings_{lang}.xml when the first does not exist, so
        /// language id 7 tries strings7.xml and then strings_7.xml. English always comes from
        /// strings11.xml. XmlResolver is set to null so external references are not resolved. Any
        /// failure is rethrown as ApplicationException naming the path, which is null if the
        /// failure happened before the path was built.
        /// </summary>
        public static void LoadStringsXmlDocument()
        {
            string strStringsFilePath = null;
            try
            {
                int iLang = PsvConfig.GetLanguageId();
                strStringsFilePath = string.Concat(
                    new object[] { PsvConfig.TargetDirectory, @"\data\strings", iLang, ".xml" }
                );
                if (!System.IO.File.Exists(strStringsFilePath))
                {
                    strStringsFilePath = string.Concat(
                        new object[] { PsvConfig.TargetDirectory, @"\data\strings_", iLang, ".xml" }
                    );
                }
                Strings = new XmlDocument { XmlResolver = null };
                Strings.Load(strStringsFilePath);
                EnglishStrings = new XmlDocument { XmlResolver = null };
                EnglishStrings.Load(PsvConfig.TargetDirectory + @"\data\strings11.xml");
            }
            catch
            {
                throw new ApplicationException("Error loading strings from " + strStringsFilePath);
            }
        }

        /// <summary>
        /// The static ddReader guard means only the first call does the work. The region data read
        /// from Regions.txt supplies the default region and the region map passed to InitXml.
        /// </summary>
        public static void LoadDataDict()
        {
            if (ddReader == null)
            {
                ddReader = DataDictReader.GetDataDict();
                string[] s_Region = null;
                int iDefaultRegion = 0;
                System.Collections.Hashtable htRegionMap = new System.Collections.Hashtable();
                Engine.GetRegionData(
                    PsvConfig.Region,
                    PsvConfig.TargetDirectory + @"\data\Regions.txt",
                    ref s_Region,
                    ref iDefaultRegion,
                    ref htRegionMap
                );
                ddReader.InitXml(
                    PsvConfig.TargetDirectory + @"\Data\DataDict.xml",
                    iDefaultRegion,
                    htRegionMap
                );
            }
        }

        /// <summary>
        /// Makes sure the data dictionary is loaded, then returns the description for the key from
        /// the strings files.
        /// </summary>
        public static string GetToolTipText(int iKey)
        {
            LoadDataDict();
            return KeyNameDesc2(iKey);
        }
    }
}
