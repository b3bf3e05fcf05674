using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using Xunit;

namespace Tests.Web
{
    // The web application as build/web-start.sh serves it (address in WEB_URL, else
    // http://127.0.0.1:8080/): the login page, then a page behind it, once logged in as the
    // first operator (admin / password, 003_OBTAVELWeb/Data/FirstRows.xml).
    public class WebStartTests
    {
        static readonly Uri Site = new Uri(Environment.GetEnvironmentVariable("WEB_URL") ?? "http://127.0.0.1:8080/");

        [Fact]
        public void LoginPageThenIntroBehindIt()
        {
            var handler = new HttpClientHandler { CookieContainer = new CookieContainer() };
            using (var client = new HttpClient(handler) { BaseAddress = Site, Timeout = TimeSpan.FromMinutes(2) })
            {
                // not logged in: the printers tab sends to the login page
                var before = client.GetAsync("intro.aspx?menu=printers").Result;
                Assert.Contains("LoginForm.aspx", before.RequestMessage.RequestUri.ToString());

                var login = client.GetAsync("LoginForm.aspx").Result;
                Assert.Equal(HttpStatusCode.OK, login.StatusCode);
                string form = login.Content.ReadAsStringAsync().Result;
                Assert.Contains("name='username'", form);
                Assert.Contains("name='password'", form);

                var post = client.PostAsync("LoginForm.aspx", new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    { "username", "admin" }, { "password", "password" }, { "submit", "Login" }, { "redir", "" }, { "mode", "" },
                })).Result;
                Assert.Contains("default.aspx", post.Content.ReadAsStringAsync().Result);

                // where the login sends the browser: default.aspx, without frames on to Intro.aspx
                var home = client.GetAsync("default.aspx").Result;
                Assert.Contains("Intro.aspx", home.RequestMessage.RequestUri.ToString());
                Assert.Contains("intro.aspx?menu=printers", home.Content.ReadAsStringAsync().Result);

                var intro = client.GetAsync("intro.aspx?menu=printers").Result;
                Assert.Equal(HttpStatusCode.OK, intro.StatusCode);
                Assert.Contains("intro.aspx", intro.RequestMessage.RequestUri.ToString());
                string page = intro.Content.ReadAsStringAsync().Result;
                Assert.Contains("Printers.aspx", page);   // the tab's menu
                Assert.Contains("intro.aspx?menu=config", page);   // the header's tabs
            }
        }
    }
}
