/*
 * Loads and caches XML definition files from the device folder under the configured target
 * directory, and maps web form titles and device models to those files. Four static dictionaries
 * are filled lazily on first use, and ClearCache empties them all so the next call reads the disk
 * again. Form-title lookups load each file through GetXml, and DeviceModel2XmlFiles builds on the
 * unfiltered title map. It also reads language-specific application text files, selects and sorts
 * printers, and builds PJL query text from a form's fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using OBTAVEL.Common;
using PSVCore;

namespace OBTAVEL.Web
{
    /// <summary>
    /// This class manages ModelX files
    /// </summary>
    class ModelxFiles
    {
        /// <summary>
        /// Parsed documents keyed by path relative to modelxFolder, such as a path starting with
        /// "\MB4x0\".
        /// </summary>
        static SortedDictionary<string, XmlDocument> _Path2Xml;
        /// <summary>
        /// Per requested model, form title to relative XML path; the empty string key holds the
        /// unfiltered map.
        /// </summary>
        static SortedDictionary<string, SortedDictionary<string,string>> _Model2FormTitle2XmlFile; 
        static SortedDictionary<string, List<string>> _DeviceModel2XmlFiles;
        static SortedDictionary<string, string> _AppFile2Text;

        /// <summary>
        /// Setting the fields to null is enough, because every accessor recreates its dictionary
        /// when it finds null.
        /// </summary>
        public static void ClearCache()
        {
            _Path2Xml = null;
            _Model2FormTitle2XmlFile = null;
            _DeviceModel2XmlFiles = null;
            _AppFile2Text = null;
        }

        private ModelxFiles()
        {
        }

        public static string modelxFolder
        {
            get
            {
                return PsvConfig.TargetDirectory + "\\modelx\\Devices";
            }
        }

        /// <summary>
        /// FormTitle[]=ModelxLIst, where modelxList = "DCP-8074,DCP-8076,HL-3191.."
        /// </summary>
        public static SortedDictionary<string, string> FormTitles2XmlFiles
        {
            get
            {
                return Model2FormTitle2XmlFile("");
            }
        }


        /// <summary>
        /// FormTitle[]=ModelxLIst, where modelxList = "DCP-8074,DCP-8076,HL-3191.."
        /// </summary>
        public static SortedDictionary<string, string> Model2FormTitle2XmlFile(string model)
        {
            // A model's map is built only once; files added later are seen only after ClearCache.
            if (_Model2FormTitle2XmlFile == null)
            {
                _Model2FormTitle2XmlFile = new SortedDictionary<string, SortedDictionary<string,string>>();
            }
            if (!_Model2FormTitle2XmlFile.ContainsKey(model))
            {

                SortedDictionary<string, string> dictFormTitles2XmlFiles = new SortedDictionary<string, string>();
                // Only the MB4x0 subfolder and its subfolders are scanned, not the whole Devices
                // folder.
                foreach (string fullPath in Directory.GetFiles(modelxFolder+"\\MB4x0",
                    "*.xml",
                    SearchOption.AllDirectories))
                {
                    // Stripping the folder prefix leaves a relative key starting with a backslash,
                    // which GetXml and SaveXml join back onto modelxFolder.
                    string xmlFile = fullPath.Replace(modelxFolder, "");

                    XmlDocument xdModelx = GetXml(xmlFile);
                    string modelxModels = xdModelx.DocumentElement.GetAttribute("models");

                    // filter?
                    if (!string.IsNullOrEmpty(model) && modelxModels.IndexOf(model) < 0)  // one file can have multile models: **x/ctx15x.xml
                    {
                        // The test looks for the model as a substring of the raw models attribute,
                        // so a file listing several models is kept when the text appears anywhere
                        // in it.
                        continue;
                    }

                    XmlElement xeWebPage = (XmlElement)xdModelx.SelectSingleNode("//WebPage");
                    // Files with no WebPage element are left out of the map.
                    if (xeWebPage != null)
                    {
                        string title = xeWebPage.GetAttribute("Title");
                        // In the unfiltered map the model list is appended, for example "Setup ---
                        // A,B". Titles then differ between files that share a page title.
                        if (string.IsNullOrEmpty(model)) 
                            title += " --- " + modelxModels;

                        // If two files give the same title, the file enumerated later replaces the
                        // earlier one.
                        dictFormTitles2XmlFiles[title] = xmlFile;
                    }
                }
                _Model2FormTitle2XmlFile[model] = dictFormTitles2XmlFiles;
            }

                return _Model2FormTitle2XmlFile[model];
        }        

        /// <summary>
        /// "Device Model" --> List of xml files that support this device model
        /// </summary>
        public static SortedDictionary<string, List<string>> DeviceModel2XmlFiles
        {
            get
            {
                if (_DeviceModel2XmlFiles == null)
                {
                    _DeviceModel2XmlFiles = new SortedDictionary<string, List<string>>();

                    // Process all xml files
                    foreach (string xmlFile in FormTitles2XmlFiles.Values)
                    {
                        XmlDocument xdModelx = GetXml(xmlFile);
                        if (xdModelx != null)
                        {
                            string models = xdModelx.DocumentElement.GetAttribute("models");
                            if (!string.IsNullOrEmpty(models))
                            {
                                // The split does not trim, so "A, B" yields the keys "A" and " B".
                                foreach (string deviceModel in models.Split(','))
                                {
                                    if (!_DeviceModel2XmlFiles.ContainsKey(deviceModel))
                                    {
                                        _DeviceModel2XmlFiles[deviceModel] = new List<string>();
                                    }
                                    // A file appears once in each model's list it names, so one
                                    // file can sit under several models.
                                    _DeviceModel2XmlFiles[deviceModel].Add(xmlFile);
                                }
                            }
                        }

                    }
                }
                return _DeviceModel2XmlFiles;
            }
        }

        public static XmlDocument GetXml(string xmlFile)
        {
            // Empty or null paths return null without touching the cache.
            if (string.IsNullOrEmpty(xmlFile)) return null;

                if (_Path2Xml == null)
                {
                    _Path2Xml = new SortedDictionary<string, XmlDocument>();
                }

                if (!_Path2Xml.ContainsKey(xmlFile))
                {
                    XmlDocument xd = new XmlDocument();
                    // Whitespace is kept so that a document saved through SaveXml keeps its
                    // original layout.
                    xd.PreserveWhitespace = true;
                    string path = modelxFolder + xmlFile;
                    // If Load throws, nothing is cached and the exception reaches the caller.
                    xd.Load(path);
                    _Path2Xml[xmlFile] = xd;
                }
                return _Path2Xml[xmlFile];
        }

        public static XmlElement GetForm(XmlDocument xdModelx)
        {
            // The // path returns the first WebPage element anywhere in the document.
            return (XmlElement)xdModelx.SelectSingleNode("//WebPage");
        }


        public static bool IsModelSupported(XmlDocument xdModelx, string deviceModel)
        {

            string modelxModels = xdModelx.DocumentElement.GetAttribute("models");
            if (!string.IsNullOrEmpty(modelxModels))
            {
                // This is an exact match on each comma-separated entry, unlike the substring
                // filter in Model2FormTitle2XmlFile; "A,B" supports "B" but not "A,B".
                return modelxModels.Split(',').Contains(deviceModel);

            }
            return false;
        }

        public static void SaveXml(XmlDocument xd, string xmlFile)
        {
            // xmlFile must be the relative form with a leading backslash, the same form used as a
            // key by GetXml.
            string path = modelxFolder + xmlFile;
                xd.Save(path);

        }

        /// <summary>
        /// Appliation file: like modelx/Apps/TM/commands.htm_9.js, for language 9, with alt version 11
        /// </summary>
        public static string GetAppFile(string path)
        {
            string filePath = PsvConfig.TargetDirectory + "\\modelx\\apps\\" + path;
            // A missing file gives null instead of an exception, which the language fallback below
            // relies on.
            if (!File.Exists(filePath)) return null;

            return File.ReadAllText(filePath);
        }
        /// <summary>
        /// get file from "modelx\apps\AppName"
        /// </summary>
        public static string GetAppFile(string appName, string fileName, string fileType, int lang, int altLang)
        {
            // With appName "TM", fileName "commands.htm", fileType "js", lang 9 and altLang 11, it
            // reads "TM\commands.htm_9.js", then "TM\commands.htm_11.js" if the first is missing.
            string s = GetAppFile(appName + "\\" + fileName + "_" + lang + "." + fileType);
            if (s == null && lang != altLang)
                return GetAppFile(appName + "\\" + fileName + "_" + altLang + "." + fileType);
            else
                return s;
        }


        /// <summary>
        /// get file from "modelx\apps\AppName" in the current language, falling back to language 11
        /// </summary>
        public static string GetAppFile(string appName, string fileName, string fileType)
        {
            // Language 11 serves as the fallback; when the current language is 11, only one file
            // is tried.
            return GetAppFile(appName, fileName, fileType, 
                PsvConfig.GetLanguageId(),
                11
                );
        }

        /// <summary>
        /// Appliation file CACHED: like modelx/Apps/TM/commands.htm_9.js, for language 9, with alt version 11
        /// </summary>
        public static string GetAppFileCache(string path)
        {
            if (_AppFile2Text == null)
            {
                _AppFile2Text = new SortedDictionary<string, string>();
            }
            if (!_AppFile2Text.ContainsKey(path))
                _AppFile2Text[path] = GetAppFile(path);

            return _AppFile2Text[path];
        }

        public delegate bool IsModelCompatibleDelegate(PSVPrinter p);

        /// <summary>
        /// Return printer list:
        /// (1) printer is not removed
        /// (2) printer is not USB
        /// (3) printer is supported: IsModelCompatibleDelegate(p) is true
        /// key is address, to be sorted
        /// </summary>
        /// <param name="p0"></param>
        /// <param name="filter"></param>
        public static SortedDictionary<string, PSVPrinter> SelectSortPrinters(PSVPrinter p0, IsModelCompatibleDelegate filter)
        {
            SortedDictionary<string, PSVPrinter> dictPrinters = new SortedDictionary<string, PSVPrinter>();

            // A printer is kept only when its Type and Status match the listed values, its
            // Protocol is "IP" or "DNS", and the filter returns true.
            foreach (PSVPrinter p in p0.Printers.Values)
            {
                // Select only active printers
                if (p.Type == PSVPrinters.Origin)
                {
                    if (p.Status == PSVPrinters.Active)
                    {
                        if (
                            p.Protocol == "IP" ||
                            p.Protocol == "DNS"
                        )
                        {
                            if (filter(p))
                            {

                                // Keying by Address sorts the result by address string and keeps
                                // only the last printer found for a repeated address.
                                dictPrinters[p.Address] = p;
                            }
                        }
                    }
                }
            }
            return dictPrinters;

        }

 
        /// <summary>
        /// Builds Pjl text:
        /// @PJL INFO ID
        /// @PJL (pjlget) (Name) for each field
        /// @PJL ECHO (current time)
        /// </summary>
        public static string PjlGetCommands(XmlElement xeWebPage)
        {
            // Each line ends with CRLF except the final ECHO line.
            string   s = "@PJL INFO ID\r\n";
            // The // path searches the whole owning document, not only the children of xeWebPage.
            foreach (XmlElement xeField in xeWebPage.SelectNodes("//Field"))
             {
                 string pjlget = xeField.GetAttribute("pjlget");
                 string Name = xeField.GetAttribute("Name");

                 if (!string.IsNullOrEmpty(pjlget))
                 {
                     // For a Field with pjlget "INQUIRE" and Name "COPIES", this adds "@PJL
                     // INQUIRE COPIES".
                     s += "@PJL " + pjlget + " " + Name + "\r\n";
                 }
             }
            // The time is formatted with the current culture's default DateTime format.
            s += "@PJL ECHO " + DateTime.Now;
            return s;
        }




    }
}
