using System;
using System.Net.Http;
using System.Text;
using Tests.Common;
using Xunit;

namespace Tests.Web
{
    // A printer's values on the running web application: the web service's GetProperties
    // (psv.asmx) names every collected key, and a printer added by PrinterForm, the test's own
    // SNMP agent on 127.0.0.1, has its added date (dashboard) from the log of the values it read.
    public class PrinterValuesTests
    {
        // a usage report counter (844) and a key that the collection numbered itself (negative, VarKey's)
        [Fact]
        public void GetPropertiesListsEveryCollectedKey()
        {
            using (var db = WebSession.Db())
            {
                int p_id = ReportPagesTests.AddPrinter(db, 844, DateTime.Now, "1200", -99999, DateTime.Now, "7");
                try
                {
                    string soap = "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\">"
                        + "<soap:Body><GetProperties xmlns=\"http://webservice.example/\"><P_ID>" + p_id + "</P_ID></GetProperties></soap:Body></soap:Envelope>";
                    var request = new StringContent(soap, Encoding.UTF8, "text/xml");
                    request.Headers.Add("SOAPAction", "\"http://webservice.example/GetProperties\"");
                    string answer = new HttpClient().PostAsync(new Uri(WebSession.Site, "psv.asmx"), request).Result.Content.ReadAsStringAsync().Result;

                    Assert.DoesNotContain("Error", answer);
                    Assert.Contains("Key=\"844\" Name=\"Total Page Count\" Value=\"1200\"", answer);
                    Assert.Contains("Key=\"-99999\"", answer);
                }
                finally { ReportPagesTests.RemovePrinter(db, p_id); }
            }
        }

        [Fact]
        public void PrinterAddedByPrinterFormHasItsAddedDate()
        {
            using (var agent = new SnmpAgent(161))
            using (var db = WebSession.Db())
            using (var web = new WebSession())
            {
                agent.Int("1.3.6.1.2.1.43.5.1.1.3.1", 3).Bytes("1.3.6.1.2.1.2.2.1.6.1", 2, 0x50, 0x4E, 0, 0x0D, 1)
                    .Str("1.3.6.1.2.1.25.3.2.1.3.1", "Added Laser A1");
                db.ExecSql("DELETE FROM [Printer] WHERE [Address] = '127.0.0.1'");
                web.Get("PrinterForm.aspx?address=127.0.0.1&community=public&cmdAdd=Add");
                int p_id = Convert.ToInt32(db.ExecSqlScalar("SELECT [P_ID] FROM [Printer] WHERE [Address] = '127.0.0.1'"));
                try
                {
                    string day = DateTime.Today.ToString("yyyy-MM-dd");
                    Assert.Matches("127\\.0\\.0\\.1, Added Laser A1[^<]*</a>, Added: " + day, web.Get("dashboard.aspx?view=dateAdded&value=" + day));
                }
                finally { ReportPagesTests.RemovePrinter(db, p_id); }
            }
        }
    }
}
