/*
 * Resolves a printer model name to a picture path. ModelPicture walks the subkeys of data
 * dictionary key 126. Unconditioned subkeys match when their stored model name occurs in the given
 * name. Conditioned subkeys must pass the printer's CheckCond and may supply a picture from their
 * nested subkeys or from themselves. A dictionary hit is prefixed with "img/printers/" and flagged
 * through the out parameter; otherwise the name is looked up in models.xml. GetPictureFromModelx
 * is a separate path that reads picture and condition attributes from device XML files under the
 * ModelX folder.
 */
using System;
using System.IO;
using System.Xml;
using System.Data;
using System.Text;
using System.Collections.Generic;
using OBTAVEL.Common;
using OBTAVEL.DataDict;
using PSVCore;

namespace OBTAVEL.Web
{
    public class DataDictX
    {
        /// <summary>
        /// Any exception inside yields an empty string, with the flag left false.
        /// </summary>
        public static string ModelPicture(string ModelName, PSVPrinter p, out bool bModelImgFromDD)
        {
            bModelImgFromDD = false;
            try
            {
                DataDictReader ddreader = PsvConfig.datadict;
                string old_PictureNam = null;
                string old_ModelName = null;
                string s = "";
                // Both sides of every substring test are trimmed and upper-cased, so matching
                // ignores case. An empty name skips the dictionary, and models.xml then finds
                // nothing, because IndexOf of a non-empty name in an empty string is -1.
                ModelName = ModelName.Trim().ToUpper();
                if (ModelName != "")
                {
                    // 当model字符串取出来，依次和DB中对应的字符串匹配
                    KeyElement mainKey = ddreader.GetKey(126);
                    foreach (KeyElement subkey in mainKey.alSubkeys)
                    {
                        // 取出条件
                        int conditionKey = subkey.iCondition;
                        // A subkey with condition 0 is tested by name only: its picture (string 9)
                        // must be non-empty and its model name (string 11) must occur in
                        // ModelName.
                        if (conditionKey == 0)
                        {
                            old_PictureNam = ddreader.GetString1(subkey.iKey, 9).Name;
                            if (old_PictureNam != "")
                            {
                                StringElement se = ddreader.GetString(subkey.iKey, 11);
                                old_ModelName = se.Name;
                                string des = se.Desc;
                                old_ModelName = old_ModelName.Trim().ToUpper();
                                // IndexOf(...) + 1 > 0 means the stored name occurs anywhere, e.g.
                                // stored "CX35" matches "CX3535 MFP". The first match ends the
                                // whole search.
                                if (old_ModelName != "" & ModelName.IndexOf(old_ModelName, 0) + 1 > 0)
                                {
                                    s = old_PictureNam;
                                    break;
                                }
                            }
                            // An unconditioned subkey that does not match is skipped and never
                            // reaches the fallback picture below.
                            continue;
                        }
                        if (!p.CheckCond(conditionKey, false))
                        {
                            continue;
                        }
                        if (subkey.alSubkeys != null)
                        {
                            // Sorts the dictionary's own list in place by descending iKey, so
                            // higher nested keys are tried first.
                            subkey.alSubkeys.Sort(new AllSubkeysCompare());
                            foreach (KeyElement subkey2 in subkey.alSubkeys)
                            {
                                int conditionKey2 = subkey2.iCondition;
                                if (conditionKey2 == 0) { continue; }
                                if (!p.CheckCond(conditionKey2, false))
                                {
                                    continue;
                                }
                                StringElement picElem = ddreader.GetString1(subkey2.iKey, 9);

                                // When a stricter nested match is found, its picture replaces the
                                // nested subkey's picture.
                                KeyElement ke = DataDictUtil.StrictConditionMatch_SubkeyPrior(subkey2, p);
                                if (ke != null)
                                {
                                    picElem = ddreader.GetString1(ke.iKey, 9);
                                }

                                if (!string.IsNullOrEmpty(picElem.Name))
                                {
                                    s = picElem.Name;
                                    break;
                                }
                            }
                        }
                        // The first nested key with a non-empty picture wins. Otherwise the
                        // conditioned subkey's own picture is used, and if that is empty the
                        // search moves on to the next subkey.
                        if (!string.IsNullOrEmpty(s))
                        { break; }
                        // 依次从DB中对应的字符串匹配model字符串，并记录图片名
                        StringElement se2 = ddreader.GetString1(subkey.iKey, 9);
                        if (!(se2.Name != ""))
                        { continue; }
                        s = se2.Name;
                        if (string.IsNullOrEmpty(s))
                        { continue; }
                        break;
                    }
                }
                if (s != "")
                {
                    s = "img/printers/" + s;
                    bModelImgFromDD = true;
                }
                else
                {
                    s = PictureFromModelsXml(ModelName);
                }

                return s;

            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Loads models.xml from the target directory. If loading fails the document stays empty,
        /// so no items are found and the result is empty.
        /// </summary>
        static string PictureFromModelsXml(string ModelName)
        {
            string sPictureName = "";
            XmlDocument modelsXmlDoc = new XmlDocument();
            string sModelsXmlFileName = OBTAVEL.Common.PsvConfig.TargetDirectory + "\\www\\info\\models.xml";
            try
            {
                modelsXmlDoc.Load(sModelsXmlFileName);
            }
            catch
            {
                sPictureName = "";
            }
            XmlNodeList Allitems = modelsXmlDoc.SelectNodes("//item");
            for (int k11 = 0; k11 < Allitems.Count; k11++)
            {
                XmlNode Tempnode = Allitems[k11];
                XmlElement xe1 = (XmlElement)Tempnode;
                string sModelName1 = xe1.GetAttribute("Product_Name") ?? "";
                sModelName1 = sModelName1.Trim().ToUpper();
                // Takes the img of the first item whose Product_Name occurs in ModelName. A
                // matching item without an img does not stop the scan.
                if (sModelName1 != "" & ModelName.IndexOf(sModelName1, 0) + 1 > 0)
                {
                    sPictureName = xe1.GetAttribute("img") ?? "";
                    if (sPictureName != "")
                    {
                        break;
                    }
                }
            }
            return sPictureName;
        }

        /// <summary>
        /// Returns the first non-empty picture across the device documents. Any exception is logged
        /// and gives null, and so does no match.
        /// </summary>
        static string GetPictureFromModelx(string model, PSVPrinter p)
        {
            try
            {
                foreach (XmlDocument xd in ModelxDevices())
                {
                    string picname = ModelxModel2Picture(xd, model);
                    if (!string.IsNullOrEmpty(picname)) { return picname; }
                }
            }
            catch (Exception exc) { TraceUtil.LogError(exc); }
            return null;
        }

        /// <summary>
        /// Key elements with a picture attribute are tried in document order. An element with no
        /// condition matches at once. Otherwise the named Condition's comma-separated models list
        /// must contain the model exactly after trimming, e.g. "A, B" matches "B" but not "b".
        /// </summary>
        static string ModelxModel2Picture(XmlDocument xd, string model)
        {
            foreach (XmlElement xe in EnumXmlElementsWithAttr(xd, "Key", "picture"))
            {
                string picname = xe.GetAttribute("picture");
                if (!string.IsNullOrEmpty(picname))
                {
                    string condname = xe.GetAttribute("condition");
                    if (string.IsNullOrEmpty(condname)) { return picname; }
                    XmlElement xcond = GetModelxContidion(xd, condname);
                    string mlist = xcond.GetAttribute("models");
                    if (!string.IsNullOrEmpty(mlist))
                    {
                        foreach (string m in mlist.Split(','))
                        {
                            if (model == m.Trim()) { return picname; }
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Yields matching elements lazily, one at a time, as the caller iterates.
        /// </summary>
        static IEnumerable<XmlElement> EnumXmlElementsWithAttr(XmlDocument xd, string elem, string attr)
        {
            XmlNodeList xns = xd.SelectNodes("//" + elem);
            foreach (XmlElement xe in xns)
            {
                if (xe.HasAttribute(attr)) { yield return xe; }
            }
        }

        static XmlElement GetModelxContidion(XmlDocument xd, string conditionName)
        {
            return (XmlElement)xd.SelectSingleNode("//Condition[@name='" + conditionName + "']");
        }

        static IEnumerable<XmlDocument> ModelxDevices()
        {
            string dir1 = PsvConfig.TargetDirectory + "\\ModelX\\Devices\\";
            // Only a file named FX750.xml is considered. A file that fails to load, or whose root
            // element is not PSVDD, is skipped, and load errors are logged.
            foreach (string xfile in Directory.GetFiles(dir1, "FX750.xml"))
            {
                XmlDocument xd = new XmlDocument();
                try
                {
                    xd.Load(xfile);
                    if(xd.DocumentElement.Name != "PSVDD") { continue; }
                }
                catch (Exception exc) { TraceUtil.LogError(exc); continue; }
                yield return xd;
            }
        }
    }

    public class AllSubkeysCompare : System.Collections.Generic.IComparer<OBTAVEL.DataDict.KeyElement>
    {
        public int Compare(OBTAVEL.DataDict.KeyElement fristData, OBTAVEL.DataDict.KeyElement secondData)
        {
            if (fristData == null) throw new ArgumentNullException("fristData");
            if (secondData == null) throw new ArgumentNullException("secondData");

            // The arguments are swapped to give descending order by iKey, e.g. keys 5 and 9 sort
            // as 9, 5. A null element throws.
            return secondData.iKey.CompareTo(fristData.iKey);

        }
    }
}
