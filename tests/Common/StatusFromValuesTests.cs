using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using OBTAVEL.Common;
using OBTAVEL.DataDict;
using Xunit;

namespace Tests.Common
{
    // Status codes made from the collected values (SNMPDataCollect: AlertsFromValues.
    // UpsateStatusBasedOnValuesForOnePrinter), with the shipped data dictionary and, for the keys
    // it does not have yet, the supply keys and status codes (SNMP code in language 3).
    [Collection("DataDict")]
    public class StatusFromValuesTests
    {
        static readonly string Data = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
            "..", "..", "..", "..", "003_OBTAVELWeb", "Data"));

        const string Extra =
            "<Key ID=\"466\" /><Key ID=\"469\" />" +
            "<Key ID=\"1660\" /><String Key=\"1660\" Language=\"3\" Name=\"40311\" /><String Key=\"1660\" Language=\"11\" Name=\"Black toner empty\" />" +
            "<Key ID=\"1641\" /><String Key=\"1641\" Language=\"3\" Name=\"40310\" /><String Key=\"1641\" Language=\"11\" Name=\"Black toner low\" />" +
            "<Key ID=\"1652\" /><String Key=\"1652\" Language=\"3\" Name=\"40320\" /><String Key=\"1652\" Language=\"11\" Name=\"Black drum low\" />";

        static void LoadDictionary()
        {
            string xml = File.ReadAllText(Path.Combine(Data, "DataDict.xml")).Replace("</DataDict>", Extra + "</DataDict>");
            string file = Path.GetTempFileName();
            File.WriteAllText(file, xml);
            int maxRegion = File.ReadAllLines(Path.Combine(Data, "Regions.txt"))
                .Where(l => l.Trim() != "").Max(l => int.Parse(l.Split(',')[0]));
            DataDictReader dd = DataDictReader.GetDataDict();
            Assert.True(dd.InitXml(file, maxRegion, new Hashtable()));
            File.Delete(file);
            PsvConfig.datadict = dd;
        }

        // Supplies at or under their limits add their codes after the device's own (cleaned of
        // negative and non-numeric entries); the drum's share is its use (its count as collected,
        // key 332) against its maximum (1417).
        // Nothing is done until all values are in.
        [Fact]
        public void SuppliesUnderTheirLimitsAddTheirStatusCodes()
        {
            LoadDictionary();
            var p = new PSVPrinter("127.0.0.1", "PJL") { MACaddress = "00-1A-4B-0A-FF-01" };
            p.dVarValNew = new Dictionary<int, string> {
                { 389, "00-1a-4b-0a-ff-01" }, { 469, "1" }, { 332, "85000" }, { 1417, "90000" }, { 1321, "5,-1,x,7" } };
            var afv = new AlertsFromValues();

            afv.UpsateStatusBasedOnValuesForOnePrinter(p);
            Assert.Equal("5,-1,x,7", p.dVarValNew[1321]);

            afv.bAllData = true;
            afv.UpsateStatusBasedOnValuesForOnePrinter(p);
            Assert.Equal("5,7,40311,40310,40320", p.dVarValNew[1321]);
            Assert.Equal("Black toner empty,Black toner low,Black drum low", p.dVarValNew[1322]);
        }

        // Supply alerts (StatusAlerts: GetKeysInAlert): toners and drums at or under the alert's
        // percent are matched, with the key their value came from; others are not; unknown
        // supply types are skipped.
        [Fact]
        public void SupplyAlertMatchesPartsAtOrUnderItsPercent()
        {
            LoadDictionary();
            var p = new PSVPrinter("127.0.0.1", "PJL");
            p.dVarValNew = new Dictionary<int, string> { { 466, "11" }, { 469, "10" }, { 472, "85000" }, { 1417, "90000" } };
            List<int> matched, values, notMatched, logKeys;

            new AlertsFromValues().GetKeysInAlert(p, new[] { "258", "267", "x", "999" }, 10,
                out matched, out values, out notMatched, out logKeys);

            Assert.Equal(new[] { 469, 472 }, matched);
            Assert.Equal(new[] { 10, 5 }, values);
            Assert.Equal(new[] { 469, 472 }, logKeys);
            Assert.Equal(new[] { 466 }, notMatched);
        }
    }
}
