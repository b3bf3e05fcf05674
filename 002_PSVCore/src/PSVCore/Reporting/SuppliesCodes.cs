/*
 * Loads supply products from an XML file in the application's Data folder and finds the products
 * that fit a printer model and a supply type. The list is kept in static fields and loaded on
 * first use through Items or Supported, or again whenever LoadItems is called. Each load also
 * resets the cache of earlier match results that MatchingItemsCached keeps.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace PSVCore.Reporting
{
    public class SuppliesCodes
    {
        private SuppliesCodes()
        {
        }

        /// <summary>
        /// Loads the list if needed and returns false instead of throwing when the file cannot be
        /// loaded or parsed.
        /// </summary>
        public static bool Supported
        {
            get
            {
                try
                {
                    if (lItems == null)
                        LoadItems();
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        private static string m_strSuppliesFileName = "supplies11.xml";
        public static string SuppliesFileName
        {
            get
            {
                return m_strSuppliesFileName;
            }
            // A new name takes effect only at the next LoadItems call; a list that is already
            // loaded stays in use.
            set
            {
                m_strSuppliesFileName = value;
            }
        }

        private static List<Item> lItems = null;
        public static List<Item> Items
        {
            get
            {
                if (lItems == null)
                    LoadItems();
                return lItems;
            }
        }
        public static void LoadItems()
        {
            string sPath = EditionOption.Current.ApplicationPath + @"\Data\" + m_strSuppliesFileName;
            XmlDocument xDoc = new XmlDocument();
            xDoc.Load(sPath);
            // Both collections are replaced, so a reload discards earlier cached matches.
            lItems = new List<Item>();
            dModelSupply2Items = new Dictionary<string, List<Item>>();
            foreach (XmlElement e in xDoc.SelectNodes("//item"))
            {
                Item x = new Item();
                x.sName = e.GetAttribute("Product_Name");
                x.sCompatible = "";
                int i = x.sName.IndexOf("Compatible with:");
                // The name is split only when the marker comes after the first character, e.g.
                // "Toner Compatible with: X1" gives name "Toner " and compatible " X1", with the
                // spaces kept.
                if (i > 0)
                {
                    x.sCompatible = x.sName.Substring(i + "Compatible with:".Length);
                    x.sName = x.sName.Substring(0, i);
                }
                x.sCode = e.GetAttribute("Product_Code");
                x.sURL = e.GetAttribute("URL");
                x.sImg = e.GetAttribute("img");
                lItems.Add(x);
            }
        }

        public class Item
        {
            public string sCode;
            public string sURL;
            public string sImg;
            public string sName;
            public string sCompatible;
        }

        /// <summary>
        /// A model matches when it appears, ignoring case, anywhere in the product name or in the
        /// compatible text.
        /// </summary>
        private static bool ModelMatch(string sModel, string sName, string sCompatible)
        {
            return ((sCompatible.IndexOf(sModel, StringComparison.InvariantCultureIgnoreCase) >= 0) ||
                (sName.IndexOf(sModel, StringComparison.InvariantCultureIgnoreCase) >= 0));
        }

        public static List<Item> MatchingItems(string sModel, string sSupplyType)
        {
            List<Item> lResult = new List<Item>();
            // Every space-separated word must appear in the product name. An empty supply type
            // yields one empty word, which IndexOf finds at 0, so every model match passes.
            string[] ssMatch = sSupplyType.Split(' ');
            foreach (Item item in SuppliesCodes.Items)
            {
                if (ModelMatch(sModel, item.sName, item.sCompatible))
                {
                    // "C710" is a substring of "C7100", so items that also match C7100 are left
                    // out of the C710 results.
                    if (sModel == "C710" && ModelMatch("C7100", item.sName, item.sCompatible))
                        continue;
                    bool bOk = true;
                    foreach (string s in ssMatch)
                    {
                        if (item.sName.IndexOf(s, StringComparison.InvariantCultureIgnoreCase) < 0)
                        {
                            bOk = false;
                            break;
                        }
                    }
                    if (bOk)
                    {
                        lResult.Add(item);
                    }
                }
            }
            return lResult;
        }


        private static Dictionary<string, List<Item>> dModelSupply2Items = null;
        /// <summary>
        /// The key joins model and type with '#'. The dictionary is created by LoadItems, so the
        /// list must already be loaded (through Items, Supported or LoadItems). Later callers with
        /// the same key all receive the same list object.
        /// </summary>
        public List<Item> MatchingItemsCached(string sModel, string sSupplyType)
        {
            string fullKey = sModel + "#" + sSupplyType;
            if (dModelSupply2Items.ContainsKey(fullKey))
            {
                return dModelSupply2Items[fullKey];
            }
            List<Item> ssValue = MatchingItems(sModel, sSupplyType);
            dModelSupply2Items[fullKey] = ssValue;
            return ssValue;
        }
    }

}
