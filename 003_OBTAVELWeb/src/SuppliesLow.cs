/*
 * Holds printer supply threshold rules loaded from a CSV in the data directory, with columns
 * address, model, supply type, supply size and percent low. The items property parses the file on
 * first use and caches the list in a static field shared by every caller; SaveCsv writes new text
 * and calls Clear so the next access reparses it. When no file exists, ReadCsv returns default
 * text of comment lines, a header and one wildcard rule. GetMatch returns the first rule, in file
 * order, whose address, model and supply type fit and whose size is within 9 of the given size.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using PSVCore;
using OBTAVEL.Common;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.IO;
using System.Collections.Generic;
using System.Xml.XPath;
using System.Web.Configuration;
using System.Net.Sockets;
using nsoftware.IPWorks;
using System.CodeDom.Compiler;
using PSVCore.Web;
using System.Net.NetworkInformation;

namespace OBTAVEL.Web
{
    public class SuppliesLow
    {
        /// <summary>
        /// One rule row; address and model may be "*" to match anything, and percentLow is kept
        /// between 0 and 100 by the parser.
        /// </summary>
        public class Item
        {
            public string address;
            public string model;
            public string supplyType;
            public int supplySize;
            public int percentLow;
        }
        public static string CsvFilePath { get { return PsvConfig.DataDirectory + @"\SuppliesLow.csv"; } }
        /// <summary>
        /// A null value means not yet loaded; items fills it and Clear resets it.
        /// </summary>
        static List<Item> _items;
        public static List<Item> items
        {
            get
            {
                // If parsing throws, the exception reaches the caller and the cache stays null, so
                // the next access tries again.
                if (_items == null)
                    _items = ParseCsvToItems(ReadCsv());
                return _items;
            }
        }
        public static List<Item> ParseCsvToItems(string csvText)
        {
            var items = new List<Item>();
            // Counts every non-comment row, header included; row 0 is the header and is skipped.
            // For the default text the two "#" lines are skipped, the header is row 0, and the "*,
            // C531" rule is row 1 and becomes the only item.
            var i = 0;
            foreach (var csv in CsvParser.ParseCsvTextToEnumArrays(csvText))
            {
                if (csv.Length > 0 && csv[0].StartsWith("#"))
                    continue;   // the notes that ReadCsv's text starts with
                try
                {
                    if (i > 0)
                    {
                        // Too few columns throw IndexOutOfRangeException and a non-numeric size or
                        // percent throws FormatException; the catch below rethrows both with the
                        // row attached.
                        var item = new Item
                        {
                            address = csv[0],
                            model = csv[1],
                            supplyType = csv[2],
                            supplySize = int.Parse(csv[3]),
                            percentLow = int.Parse(csv[4])
                        };
                        if (item.supplySize < 0)
                            throw new Exception("Supply size cannot be negative: " + item.supplySize + "<br/>Line: " + i);
                        if (item.percentLow < 0 || item.percentLow > 100)
                            throw new Exception("PercentLow must be between 0 and 100 " + item.percentLow + "<br/>Line: " + i);
                        items.Add(item);
                    }
                    i++;
                }
                catch (Exception e)
                {
                    // The message uses "<br/>" breaks, so it is formatted for display in a page,
                    // and includes the offending row joined back with commas.
                    throw new Exception(e.Message + "<br/>" + csv.Join(",") + "<br/>Line: " + i);
                }
            }
            return items;
        }
        public static void SaveCsv(string csvText)
        {

            // The file is overwritten first; Clear runs only if the write succeeds, so a failed
            // write keeps the old cached rules.
            File.WriteAllText(CsvFilePath, csvText);
            Clear();
        }
        public static string ReadCsv()
        {
            if (!File.Exists(CsvFilePath))
                return "# SupplyType: i.e. Toner, Black Toner, Cyan Drum, Fuser, Belt\r\n" +
                    "# Address or Model could be * to match any \r\n" +
                    "Address, Model, SupplyType, SupplySize, PercentLow\r\n" +
                    "*, C531, Toner, 1000, 50";
            return File.ReadAllText(CsvFilePath);
        }
        public static void Clear()
        {
            _items = null;
        }
        public static Item GetMatch(string address, string model, string supplyType, int supplySize)
        {
            foreach (var item in items)
            {
                if (item.address != "*" && address.IndexOf(item.address, StringComparison.InvariantCultureIgnoreCase) < 0)
                    continue;
                if (item.model != "*" && model.IndexOf(item.model, StringComparison.InvariantCultureIgnoreCase) < 0)
                    continue;
                // Supply type has no wildcard; it matches by substring, so the rule "Toner"
                // matches "Black Toner".
                if (supplyType.IndexOf(item.supplyType, StringComparison.InvariantCultureIgnoreCase) < 0)
                    continue;
                // Sizes match within plus or minus 9, so a rule size of 1000 accepts 991 through
                // 1009.
                if (!(item.supplySize - 9 <= supplySize && supplySize <= item.supplySize + 9))
                    continue;
                return item;
            }
            return null;
        }
    }
}
