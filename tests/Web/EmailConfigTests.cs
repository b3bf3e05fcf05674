using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

namespace Tests.Web
{
    // EmailConfig.aspx as build/web-start.sh serves it (address in WEB_URL): its settings are saved
    // twice with the same values (on MariaDB an UPDATE that changes nothing must still find its
    // Config row, else the page inserts a duplicate), then its test mail goes to the test's own
    // SMTP server on 127.0.0.1. The settings (Config, the guest user's e-mail) are put back at the end.
    public class EmailConfigTests
    {
        static readonly Uri Site = new Uri(Environment.GetEnvironmentVariable("WEB_URL") ?? "http://127.0.0.1:8080/");

        // the page's posted fields: its hidden state and text boxes, then the given ones
        static FormUrlEncodedContent Form(string page, params string[] nameValues)
        {
            var fields = new Dictionary<string, string>();
            foreach (Match m in Regex.Matches(page, "<input[^>]*type=\"(?:hidden|text|password)\"[^>]*>"))
            {
                string name = Regex.Match(m.Value, "name=\"([^\"]*)\"").Groups[1].Value;
                fields[name] = WebUtility.HtmlDecode(Regex.Match(m.Value, "value=\"([^\"]*)\"").Groups[1].Value);
            }
            for (int i = 0; i < nameValues.Length; i += 2)
                fields[nameValues[i]] = nameValues[i + 1];
            return new FormUrlEncodedContent(fields);
        }

        // an address typed without its domain is refused, at once
        [Fact]
        public void AddressWithoutItsDomainIsRefused()
        {
            using (var web = new WebSession())
            {
                string page = web.Get("EmailConfig.aspx");
                Task<string> saved = Task.Run(() => web.PostBack("EmailConfig.aspx", page, new Dictionary<string, string>
                {
                    { "txtMailServer", "127.0.0.1" }, { "txtEmail", "printer.alerts.main.office.floor2@" }, { "btnSave", "Save" },
                }));
                Assert.True(saved.Wait(TimeSpan.FromSeconds(30)));
                Assert.Contains("Invalid email address", saved.Result);
            }
        }

        [Fact]
        public void SavesTwiceThenItsTestMailReachesTheServer()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var handler = new HttpClientHandler { CookieContainer = new CookieContainer() };
            Dictionary<int, string> config;
            object guestEmail;
            using (var db = WebSession.Db())
            {
                config = WebSession.Values(db, "Config");
                guestEmail = db.ExecSqlScalar("SELECT [Email] FROM [User] WHERE U_ID = 48");
            }
            using (var client = new HttpClient(handler) { BaseAddress = Site, Timeout = TimeSpan.FromMinutes(2) })
            {
                try
                {
                    client.GetAsync("LoginForm.aspx").Wait();
                    client.PostAsync("LoginForm.aspx", new FormUrlEncodedContent(new Dictionary<string, string>
                    {
                        { "username", "admin" }, { "password", "password" }, { "submit", "Login" }, { "redir", "" }, { "mode", "" },
                    })).Wait();

                    string port = ((IPEndPoint)listener.LocalEndpoint).Port.ToString();
                    string page = client.GetStringAsync("EmailConfig.aspx").Result;
                    for (int i = 0; i < 2; i++)
                    {
                        page = client.PostAsync("EmailConfig.aspx", Form(page, "txtMailServer", "127.0.0.1",
                            "txtEmail", "ops@example.test", "txtFrom", "Fleet", "txtPort", port, "txtSubject", "Fleet test",
                            "txtRetry", "1", "cboMailMethod", "1", "btnSave", "Save")).Result.Content.ReadAsStringAsync().Result;
                        Assert.DoesNotContain("Error", page);
                        Assert.Contains("value=\"ops@example.test\"", page);
                    }

                    Task<string> server = Common.EmailTests.SmtpServer(listener);
                    // unsaved changes are not sent: the page asks to save them first
                    Assert.Contains("please save them first", client.PostAsync("EmailConfig.aspx", Form(page, "txtSubject", "Changed",
                        "btnSendEmail", "Send Email")).Result.Content.ReadAsStringAsync().Result);
                    Assert.Contains("The test e-mail is sent", client.PostAsync("EmailConfig.aspx", Form(page,
                        "btnSendEmail", "Send Email")).Result.Content.ReadAsStringAsync().Result);
                    Assert.True(server.Wait(TimeSpan.FromSeconds(30)));
                    Assert.Contains("<ops@example.test>", server.Result);
                }
                finally
                {
                    listener.Stop();
                    using (var db = WebSession.Db())
                    {
                        WebSession.PutBack(db, "Config", config);
                        db.Update("User", "Email", guestEmail is DBNull ? null : guestEmail).Where.Fld("U_ID").EQ.Int(48).Exec();
                    }
                    client.GetAsync("ClearCache.aspx").Wait();
                }
            }
        }
    }
}
