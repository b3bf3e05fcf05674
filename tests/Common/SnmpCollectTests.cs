using System;
using System.Collections.Generic;
using System.Linq;
using OBTAVEL.Common;
using Xunit;

namespace Tests.Common
{
    // SNMP data collection against the test's own agent on 127.0.0.1.
    public class SnmpCollectTests
    {
        const string Mac = "1.3.6.1.2.1.2.2.1.6.1";
        const string PageCount = "1.3.6.1.2.1.43.10.2.1.4.1.1";
        const string Serial = "1.3.6.1.2.1.43.5.1.1.17.1";

        static PSVPrinter Printer() => new PSVPrinter("127.0.0.1", "IP") { Community = "fleet" };

        // ASNMP.CollectSnmpData (IP addressing, firmware and page-count jobs) asks the printers on
        // the agent port of the code (161): one combined Get, the MAC address formatted from its
        // bytes, values trimmed.
        [Fact]
        public void CollectorReturnsEveryValueOfThePrinterWithItsMacAddress()
        {
            using (var agent = new SnmpAgent(161) { Community = "fleet" })
            {
                agent.Str(Serial, " AK47X01 ").Int(PageCount, 123456).Bytes(Mac, 0, 26, 75, 10, 255, 1);
                PSVPrinter p = Printer();

                var r = Assert.Single(ASNMP.CollectSnmpData(new List<PSVPrinter> { p }, new List<string> { Serial, PageCount, Mac }));

                Assert.Same(p, r.p);
                Assert.Equal("AK47X01", r.dOid2Value[Serial]);
                Assert.Equal("123456", r.dOid2Value[PageCount]);
                Assert.Equal("00-1A-4B-0A-FF-01", r.dOid2Value[Mac]);
                Assert.Single(agent.Requests);
            }
        }

        // A printer that lacks one OID refuses the combined Get (noSuchName): the collector asks
        // again one OID at a time and, asked for it, returns what it got.
        [Fact]
        public void RefusedCombinedGetIsRetriedOidByOidAndTheIncompletePrinterReturned()
        {
            using (var agent = new SnmpAgent(161) { Community = "fleet" })
            {
                agent.Int(PageCount, 77);
                var oids = new List<string> { PageCount, Serial };

                var r = Assert.Single(ASNMP.CollectSnmpData(new List<PSVPrinter> { Printer() }, oids, 2, true));

                Assert.Equal("77", r.dOid2Value[PageCount]);
                Assert.False(r.dOid2Value.ContainsKey(Serial));
                Assert.Contains(agent.Requests, q => q.SequenceEqual(new[] { PageCount }));
                Assert.Empty(ASNMP.CollectSnmpData(new List<PSVPrinter> { Printer() }, oids, 1, false));
            }
        }

        // The MAC address rule of the collectors: six bytes, upper-case hex pairs joined by
        // dashes; an all-zero or short address is no address.
        [Fact]
        public void MacAddressIsSixBytesAndNotAllZero()
        {
            Assert.Equal("0A-00-FF-10-0F-C8", SnmpUtil.FormatMacAddressB(new byte[] { 10, 0, 255, 16, 15, 200 }));
            Assert.Null(SnmpUtil.FormatMacAddressB(new byte[6]));
            Assert.Null(SnmpUtil.FormatMacAddressB(new byte[] { 1, 2, 3, 4, 5 }));
        }

        // The printer page's SNMP read (Printer1: OBTAVEL.Web.SnmpUtil.QueueGetSync): at most 10
        // OIDs a request, every key of an OID gets its value, the MAC address from its bytes.
        [Fact]
        public void PrinterPageReadsItsQueueTenOidsARequest()
        {
            using (var agent = new SnmpAgent())
            using (var snmpu = new OBTAVEL.Web.SnmpUtil(3))
            {
                snmpu.snmp1.RemotePort = agent.Port;
                for (int i = 1; i <= 10; i++)
                {
                    agent.Str("1.3.6.1.4.1.99.1." + i, "v" + i);
                    snmpu.QueueAdd("1.3.6.1.4.1.99.1." + i, i);
                }
                agent.Bytes(Mac, 0, 0x80, 0x92, 1, 2, 3);
                snmpu.QueueAdd(Mac, 11);
                snmpu.QueueAdd("1.3.6.1.4.1.99.1.1", 12);

                Assert.True(snmpu.QueueGetSync("127.0.0.1", "public"));

                Assert.Equal(new[] { 10, 2 }, agent.Requests.Select(q => q.Count));
                Assert.Equal("v10", snmpu.KeyValue(10));
                Assert.Equal("v1", snmpu.KeyValue(12));
                Assert.Equal("00-80-92-01-02-03", snmpu.KeyValue(11));
            }
        }

        // An old printer that refuses a many-OID Get (noSuchName) is read one OID at a time:
        // its values are kept, the missing one is null, and the page is told (false).
        [Fact]
        public void PrinterPageFallsBackToOneOidAtATime()
        {
            using (var agent = new SnmpAgent())
            using (var snmpu = new OBTAVEL.Web.SnmpUtil(3))
            {
                snmpu.snmp1.RemotePort = agent.Port;
                agent.Int(PageCount, 5000);
                snmpu.QueueAdd(PageCount, 1);
                snmpu.QueueAdd(Serial, 2);

                Assert.False(snmpu.QueueGetSync("127.0.0.1", "public"));

                Assert.Equal("5000", snmpu.KeyValue(1));
                Assert.Null(snmpu.KeyValue(2));
                Assert.Equal(3, agent.Requests.Count);
            }
        }
    
        // The printer page's status messages (keys 1321/1322: OBTAVEL.Web.SnmpUtil.GetIndexed)
        // walk a table with GetNext and join its values until the walk leaves the table.
        [Fact]
        public void PrinterPageWalksATableUntilItLeavesIt()
        {
            const string Alerts = "1.3.6.1.2.1.43.18.1.1.8.1";
            using (var agent = new SnmpAgent())
            using (var snmpu = new OBTAVEL.Web.SnmpUtil(3))
            {
                snmpu.snmp1.RemotePort = agent.Port;
                agent.Str(Alerts + ".1", "Toner low").Str(Alerts + ".2", "Paper jam").Int("1.3.6.1.2.1.43.18.1.1.9.1.1", 4);

                Assert.True(snmpu.GetIndexed("127.0.0.1", "public", 1322, Alerts));

                Assert.Equal("Toner low,Paper jam", snmpu.KeyValue(1322));
                Assert.Equal(3, agent.Requests.Count);
            }
        }
    
        // Device settings written by SNMP (PrinterConfig: OBTAVEL.Web.SnmpUtil.SetRequest): no
        // error text when the printer takes the value, the printer's error when it refuses.
        [Fact]
        public void SettingIsWrittenOrTheRefusalReported()
        {
            const string Contact = "1.3.6.1.2.1.1.4.0";
            using (var agent = new SnmpAgent())
            using (var snmpu = new OBTAVEL.Web.SnmpUtil(3))
            {
                snmpu.snmp1.RemotePort = agent.Port;
                agent.Str(Contact, "nobody");

                Assert.Equal("", snmpu.SetRequest("127.0.0.1", "private", Contact, "ops desk"));
                Assert.Equal("ops desk", agent.Text(Contact));
                Assert.Equal("noSuchName", snmpu.SetRequest("127.0.0.1", "private", "1.3.6.1.4.1.99.9.0", "x"));
            }
        }
    }
}
