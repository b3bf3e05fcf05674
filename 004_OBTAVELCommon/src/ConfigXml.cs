/*
 * Keeps application settings as attributes on the root element of Config.xml in the data
 * directory. The document is loaded once into a static XmlDocument shared by all callers, and each
 * write saves the whole file.
 */
using System.ServiceProcess;
using System.Data.SqlClient;
using Microsoft.Win32;
using System.IO;
using System.Xml; 

namespace OBTAVEL.Common
{
    public class ConfigXml
    {
        static object _lockXd = new object();

        static XmlDocument _xd;
        /// <summary>
        /// Loads the document on first access and returns the cached copy afterwards, so later
        /// edits to the file on disk are not seen.
        /// </summary>
        static XmlDocument xd {
            get {
                if (_xd == null)
                    LoadXd();
                return _xd;
            }
        }

        static string XmlFilePath
        {
            get
            {
                return PsvConfig.DataDirectory + "\\Config.xml";
            }
        }

        /// <summary>
        /// A missing file yields an empty &lt;config/&gt; root, so reads return empty values and
        /// the first SetAttr creates the file.
        /// </summary>
        static void LoadXd()
        {
            lock (_lockXd)
            {
                _xd = new XmlDocument();
                if (File.Exists(XmlFilePath))
                {
                    _xd.Load(XmlFilePath);
                }
                else
                {
                    _xd.LoadXml("<config/>");
                }
            }
        }

        /// <summary>
        /// A missing attribute returns an empty string.
        /// </summary>
        public static string GetAttr(string name)
        {
            return xd.DocumentElement.GetAttribute(name);
        }
        
        /// <summary>
        /// Returns defaultValue when the attribute is missing or is not an integer, such as "abc".
        /// </summary>
        public static int GetAttrInt(string name, int defaultValue)
        {
            string sValue = xd.DocumentElement.GetAttribute(name).ToString();
            int iRet;
            if (!string.IsNullOrEmpty(sValue) && int.TryParse(sValue, out iRet))
            {
                return iRet;
            }
            return defaultValue;
        }

        /// <summary>
        /// Every call rewrites the whole document to XmlFilePath.
        /// </summary>
        public static void SetAttr(string name, string value)
        {
            xd.DocumentElement.SetAttribute(name, value);
            xd.Save(XmlFilePath);
        }

        public static void SetAttr(string name, int value)
        {
            SetAttr(name, value.ToString());
        }
    } 
}
