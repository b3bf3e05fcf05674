using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using OBTAVEL.Common;
using OBTAVEL.DataDict;
using Xunit;

namespace Tests.Common
{
    // The shipped data dictionary with a printer that answers the standard MIBs (MIB-II, Host
    // Resources, Printer MIB), played by the test's own SNMP agent: the printer check that adds
    // and discovers printers, the printer page's refresh (Printer1), the status codes and the
    // colour-device condition that ColorControl filters by.
    [Collection("DataDict")]
    public class PrinterDictionaryTests
    {
        static DataDictReader Load()
        {
            DataDictReader dd = Tests.DataDict.DataDictReaderTests.Load();
            PsvConfig.datadict = dd;
            return dd;
        }

        static SnmpAgent Printer(int port = 0)
        {
            var agent = new SnmpAgent(port);
            agent.Int("1.3.6.1.2.1.43.5.1.1.3.1", 3)                      // prtGeneralReset: notResetting
                .Str("1.3.6.1.2.1.1.5.0", "lobby-printer")
                .Bytes("1.3.6.1.2.1.2.2.1.6.1", 2, 0x50, 0x4e, 0, 0x0a, 1)
                .Str("1.3.6.1.2.1.25.3.2.1.3.1", "Laser M1")               // hrDeviceDescr
                .Str("1.3.6.1.2.1.43.5.1.1.17.1", "SN-0042")               // prtGeneralSerialNumber
                .Int("1.3.6.1.2.1.43.10.2.1.4.1.1", 12345)                 // prtMarkerLifeCount
                .Int("1.3.6.1.2.1.43.11.1.1.9.1.1", 64)                    // supply 1 level: black toner
                .Int("1.3.6.1.2.1.43.18.1.1.6.1.1", 40021)                 // an alert: its code, its text
                .Str("1.3.6.1.2.1.43.18.1.1.8.1.1", "Front door open")
                .Int("1.3.6.1.2.1.43.18.1.1.9.1.1", 1);
            return agent;
        }

        // The printer check (PrinterForm, Discovery): a device that answers the Printer MIB's
        // general reset is a printer; one that answers only MIB-II and whose system object is
        // in no printer list (key 2095) is not.
        [Fact]
        public void PrinterCheckTakesAPrinterMibDeviceAndRefusesAnOtherDevice()
        {
            Load();
            using (var printer = Printer())
            using (var other = new SnmpAgent())
            using (var check = new PortPSVIP(printer.Port))
            using (var check2 = new PortPSVIP(other.Port))
            {
                other.Str("1.3.6.1.2.1.1.2.0", "1.3.6.1.4.1.32473.9").Str("1.3.6.1.2.1.1.5.0", "switch-1");

                Assert.True(check.DiscoverPrinter("127.0.0.1", "public", 1));
                Assert.False(check2.DiscoverPrinter("127.0.0.1", "public", 1));
            }
        }

        // The printer page's refresh (Printer1.RefreshStatus/RefreshCapabilities, then one read)
        // asks the OIDs that the dictionary gives its keys; the serial, page count, model and
        // toner then resolve through the keys' sub-variables, the status from the alert table.
        [Fact]
        public void PrinterPageRefreshReadsTheValuesOfAPrinterMibDevice()
        {
            Load();
            using (var agent = Printer())
            using (var snmpu = new OBTAVEL.Web.SnmpUtil(3))
            {
                snmpu.snmp1.RemotePort = agent.Port;
                var p = new PSVPrinter("127.0.0.1", "IP") { Community = "public" };
                typeof(PSVPrinter).GetField("_dVarV", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                    .SetValue(p, new System.Collections.Generic.SortedDictionary<int, PSVPrinter.VarV>());   // no stored values yet
                var page = (OBTAVEL.Web.Printer1)FormatterServices.GetUninitializedObject(typeof(OBTAVEL.Web.Printer1));
                foreach (var f in new[] { Tuple.Create("p", (object)p), Tuple.Create("snmpu", (object)snmpu),
                                          Tuple.Create("iRefreshLevel", (object)1), Tuple.Create("sCommunity", (object)"public") })
                    typeof(OBTAVEL.Web.Printer1).GetField(f.Item1, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                        .SetValue(page, f.Item2);

                page.RefreshStatus();
                page.RefreshCapabilities();
                snmpu.QueueGetSync("127.0.0.1", "public");
                p.dVarValNew = snmpu.dKey2Value;

                Assert.Equal("SN-0042", p.VarValQC(1351, true));
                Assert.Equal("12345", p.VarValQC(342, true));
                Assert.Equal("Laser M1", p.VarValQC(126, true));
                Assert.Equal("64", p.VarValQC(469, true));
                Assert.Equal("02-50-4E-00-0A-01", p.VarValQC(389, true));
                Assert.Equal("40021", p.dVarValNew[1321]);
                Assert.Equal("Front door open", p.dVarValNew[1322]);
            }
        }

        // The printer page's Printer and Network tabs (keys 115, 118) ask the OIDs of their values;
        // a model that the dictionary gives a picture (key 126's sub-keys) is one whose trays it shows.
        [Fact]
        public void PrinterAndNetworkTabsReadTheirValuesAndAModelWithAPictureShowsTheTrays()
        {
            Load();
            using (var agent = Printer().Str("1.3.6.1.2.1.2.2.1.2.1", "eth0"))
            using (var snmpu = new OBTAVEL.Web.SnmpUtil(3))
            {
                snmpu.snmp1.RemotePort = agent.Port;
                var p = new PSVPrinter("127.0.0.1", "IP") { Community = "public" };
                typeof(PSVPrinter).GetField("_dVarV", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                    .SetValue(p, new System.Collections.Generic.SortedDictionary<int, PSVPrinter.VarV>());
                var page = (OBTAVEL.Web.Printer1)FormatterServices.GetUninitializedObject(typeof(OBTAVEL.Web.Printer1));
                foreach (var f in new[] { Tuple.Create("p", (object)p), Tuple.Create("snmpu", (object)snmpu), Tuple.Create("iRefreshLevel", (object)1) })
                    typeof(OBTAVEL.Web.Printer1).GetField(f.Item1, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                        .SetValue(page, f.Item2);

                page.RefreshKey(115);
                page.RefreshKey(118);
                snmpu.QueueGetSync("127.0.0.1", "public");

                Assert.Equal("lobby-printer", snmpu.dKey2Value[122]);
                Assert.Equal("SN-0042", snmpu.dKey2Value[3425]);
                Assert.Equal("02-50-4E-00-0A-01", snmpu.dKey2Value[389]);
                Assert.Equal("eth0", snmpu.dKey2Value[9356]);
                bool fromDictionary;
                Assert.Equal("img/printers/StandInColour.gif", OBTAVEL.Web.DataDictX.ModelPicture("Stand-in Colour Laser C4", p, out fromDictionary));
                Assert.True(fromDictionary);
                OBTAVEL.Web.DataDictX.ModelPicture("Laser M1", p, out fromDictionary);
                Assert.False(fromDictionary);
            }
        }

        // Status codes (Printer1's icons, StatusCodes' table) are found by their code, wildcard
        // codes by their prefix; a colour device (ColorControl) has more than one colorant.
        [Fact]
        public void StatusCodesAndTheColourDeviceCondition()
        {
            DataDictReader dd = Load();
            int door = dd.StatusCode2Key("40021");
            Assert.Equal("Door open", dd.StringName(door, 11));
            Assert.Equal("3", dd.GetStringName(door, 1));
            Assert.Equal(2174, dd.StatusCode2Key("-27"));
            Assert.Equal(0, dd.StatusCode2Key("99999"));

            var p = new PSVPrinter("127.0.0.1", "IP");
            p.dVarValNew = new System.Collections.Generic.Dictionary<int, string> { { 9341, "4" } };
            Assert.True(p.CheckCond(COND.ColorDevice, true));
            p.dVarValNew[9341] = "1";
            Assert.False(p.CheckCond(COND.ColorDevice, true));
        }

        // The code's printer check with its SNMP manager pointed at the test agent's port.
        class PortPSVIP : PSVIP
        {
            public PortPSVIP(int port) { snmp1.RemotePort = port; }
        }
    }
}
