/*
 * Loads a catalog of supply items from an XML file in the data directory and finds items by
 * matching search words, or a printer model, supply type and color, against item text. The item
 * list and the results of the two cached lookups are kept in static fields that are filled on
 * first use. ClearCache drops all three, so the next call reloads the file. When several items
 * match, the lookups prefer the one with the largest size in thousands, which comes from the Size
 * attribute or is read out of the product name.
 */
using System;
using System.Collections.Generic;
using System.Xml;
namespace OBTAVEL.Common
{
    public class Supplies
    {
        static Supplies()
        {
        }

        /// <summary>
        /// Null until Items is first read. LoadItems then replaces it with a new list, which is
        /// empty when the file does not exist.
        /// </summary>
        static List<Item> _Items;
        public static List<Item> Items
        {
            get
            {
                if (_Items == null)
                {
                    LoadItems();
                }
                return Supplies._Items;
            }
        }
        static void LoadItems()
        {
            List<Item> lItems = new List<Item>();

            // The file name carries the configured SuppliesID, so a different setting selects
            // another catalog file once the cache is cleared.
            string strSupplyFile = ObtavelConfig.DataDirectory + @"\Supplies" + ObtavelConfig.SuppliesID + ".xml";
            if (System.IO.File.Exists(strSupplyFile))
            {
                XmlDocument xd = new XmlDocument();
                xd.Load(strSupplyFile);
                // Each item element at any depth becomes one Item, in document order. Later
                // lookups keep that order, so it decides ties.
                foreach (XmlElement xe in xd.SelectNodes("//item"))
                {
                     lItems.Add(new Item(xe.GetAttribute("Category"), xe.GetAttribute("Product_Name"), xe.GetAttribute("Product_Code"), xe.GetAttribute("Size")));
                }

            }
            _Items = lItems;
        }
        static string[] AllToMatch(string sAllToMatch)
        {
            // Uppercases the text and joins " MFP" to the word before it, the same rewrite
            // MatchTitle gets. For example "Model 20 MFP" becomes the words MODEL and 20MFP.
            sAllToMatch = sAllToMatch.ToUpper().Replace(" MFP", "MFP");
            return PSVCore.StringUtil.Split(sAllToMatch, ' ');
        }
        /// <summary>
        /// Lazily yields, in catalog order, each item whose MatchTitle contains all words of the
        /// search text.
        /// </summary>
        public static IEnumerable<Supplies.Item> Match(string sAllToMatch)
        {
            string[] a = AllToMatch(sAllToMatch);
            foreach (Item i in Items)
            {
                if (MatchItem(i, a))
                {
                    yield return i;
                }
            }
        }
        /// <summary>
        /// Returns the matching item with the largest SizeK, or null if none match. An item without
        /// a size is replaced by any later match, while an item with a size is kept against later
        /// items of equal, smaller or no size. For matches sized 5, none, 10 in that order, the
        /// result is the 10 item.
        /// </summary>
        public static Item MatchMaxSize(string sAllToMatch)
        {
            string[] allToMatch = AllToMatch(sAllToMatch);
            Item item = null;
            foreach (Item i in Items)
            {
                if (MatchItem(i, allToMatch))
                {
                    if (item != null && item.SizeK != null)
                    {
                        if (i.SizeK == null || i.SizeK <= item.SizeK)
                        {
                            continue;
                        }
                    }
                    item = i;
                }
            }
            return item;
        }

        /// <summary>
        /// Caches MatchMaxSize results by the exact search text, null results included, so an
        /// unmatched text is not searched again until ClearCache.
        /// </summary>
        static Dictionary<string, Supplies.Item> dMatchMaxSize;
        public static Item MatchMaxSizeCached(string sAllToMatch)
        {
            if (dMatchMaxSize == null)
            {
                dMatchMaxSize = new Dictionary<string, Supplies.Item>();
            }
            if (!dMatchMaxSize.ContainsKey(sAllToMatch))
            {
                dMatchMaxSize[sAllToMatch] = MatchMaxSize(sAllToMatch);
            }
            return dMatchMaxSize[sAllToMatch];
        }
        /// <summary>
        /// True when every word occurs anywhere in the title, ignoring case, so "20" also matches
        /// "200". An empty word array matches every item.
        /// </summary>
        static bool MatchItem(Item i, string[] aAllToMatch)
        {
            foreach (string sPart in aAllToMatch)
            {
                if (i.MatchTitle.IndexOf(sPart, StringComparison.InvariantCultureIgnoreCase) < 0)
                {
                    return false;
                }
            }
            return true;

        }

        /// <summary>
        /// Resets the item list and both lookup caches together, because cached results hold items
        /// of the old list.
        /// </summary>
        public static void ClearCache()
        {
            Supplies.dMatchMaxSize = null;
            Supplies._Items = null;
            Supplies.sdModelKey2Item = null;
        }
        static SortedDictionary<string, Supplies.Item> sdModelKey2Item;
        /// <summary>
        /// Caches MatchSupplyItem1 by model and supply key joined with a bar, null results
        /// included.
        /// </summary>
        public static Item MatchSupplyItem(string model, int key)
        {
            if (sdModelKey2Item == null)
            {
                sdModelKey2Item = new SortedDictionary<string, Supplies.Item>();
            }
            string skey = model + "|" + key.ToString();
            if (!sdModelKey2Item.ContainsKey(skey))
            {
                sdModelKey2Item[skey] = MatchSupplyItem1(model, key);
            }
            return sdModelKey2Item[skey];
        }
        /// <summary>
        /// Turns the supply key into a color and a type. When black toner finds nothing, it falls
        /// back first to toner of any color, then to a cartridge of any color.
        /// </summary>
        public static Supplies.Item MatchSupplyItem1(string model, int key)
        {
            string color = OBTAVELPrinter.SupplyColor(key);
            string type = OBTAVELPrinter.SupplyType(key);
            Item ret = MatchSupplyItem(model, type, color);
            if (ret == null && string.Compare(type, "Toner", true) == 0 && string.Compare(color, "black", true) == 0)
            {
                ret = MatchSupplyItem(model, type, null);
                if (ret == null)
                {
                    ret = MatchSupplyItem(model, "Cartridge", null);
                }
            }
            return ret;
        }
        /// <summary>
        /// Picks the largest-size match. Unlike MatchMaxSize, once an item is chosen, candidates
        /// without a size are skipped, and a chosen item without a size is never replaced, so a
        /// first match without a size wins.
        /// </summary>
        public static Supplies.Item MatchSupplyItem(string model, string supplyType, string color)
        {
            Item item = null;
            foreach (Item i in EnumMatchSupplyItem(model, supplyType, color))
            {
                if (item != null)
                {
                    if (i.SizeK == null || item.SizeK == null)
                    {
                        continue;
                    }
                    if (i.SizeK <= item.SizeK)
                    {
                        continue;
                    }
                }
                item = i;
            }
            return item;
        }
        /// <summary>
        /// Tests Name only, not Category, with case-insensitive substring checks. The model gets
        /// the same " MFP" join as Item names, and a null or "gray" color accepts any name.
        /// </summary>
        public static IEnumerable<Item> EnumMatchSupplyItem(string model, string supplyType, string color)
        {
            model = model.Replace(" MFP", "MFP");
            foreach (Item item in Items)
            {
                if (!string.IsNullOrEmpty(item.Name) && item.Name.IndexOf(model, StringComparison.InvariantCultureIgnoreCase) >= 0)
                {
                    if (color == null || color == "gray" || item.Name.IndexOf(color, StringComparison.InvariantCultureIgnoreCase) >= 0)
                    {
                        if (item.Name.IndexOf(supplyType, StringComparison.InvariantCultureIgnoreCase) >= 0)
                        {
                            yield return item;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Returns the codes of all matches in catalog order, or null rather than an empty list
        /// when nothing matches.
        /// </summary>
        public static List<string> GetMatchingSKUs(string model, string supplyType, string color)
        {
            List<string> lSKU = null;
            foreach (Item item in EnumMatchSupplyItem(model, supplyType, color))
            {
                if (lSKU == null)
                {
                    lSKU = new List<string>();
                }
                lSKU.Add(item.Code);
            }
            return lSKU;
        }
        public class Item
        {
            public string Category;
            public string Name;
            public string Code;
            public float? SizeK;
            public Item(string Category, string Name, string Code, string Size)
            {
                this.Category = Category;
                // Name is stored with " MFP" joined, but the size fallback below reads the
                // unmodified Name parameter.
                this.Name = Name.Replace(" MFP", "MFP");
                this.Code = Code;
                float f;
                // Size is parsed with the invariant culture, so "2.5" reads as 2.5 on any machine.
                // An empty or unparsable Size falls back to a size read from the name.
                this.SizeK = (string.IsNullOrEmpty(Size) || !float.TryParse(Size, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out f)) ? Supplies.Item.Name2SizeK_Float(Name) : f;
            }
            private string _MatchTitle;
            public string MatchTitle
            {
                get {
                    if (_MatchTitle == null)
                    {
                        // Built once from category and name. " MONO " becomes " BLACK ", so a
                        // search for black also finds mono items. Later changes to Category or
                        // Name do not refresh it.
                        _MatchTitle = (Category + " " + Name).ToUpper().Replace(" MFP", "MFP").Replace(" MONO ", " BLACK ");
                    }
                    return _MatchTitle; 
                }
            }
            public static float? Name2SizeK_Float(string sName)
            {
                if (string.IsNullOrEmpty(sName))
                {
                    return null;
                }

                // Matches a number followed by K, with a space, hyphen, comma or parenthesis on
                // each side. "Toner (12.5K)" gives 12.5, while a name that begins with "12K " or
                // ends with "12K" gives no match.
                string s = @"[ \-,\(]([0-9\.]+)K[ \-,\)]";
                System.Text.RegularExpressions.Regex r = 
                    new System.Text.RegularExpressions.Regex(s, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                // Returns the first capture that parses. A capture such as "1.2.3" fails to parse,
                // and the search moves on to the next match.
                for (System.Text.RegularExpressions.Match m = r.Match(sName); m.Success; m = m.NextMatch())
                {
                    string str = m.Groups[1].Value;
                    float f;
                    if (float.TryParse(str, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out f))
                    {
                        return f;
                    }
                }
                return null;
            }
                        
        }
    }
}
