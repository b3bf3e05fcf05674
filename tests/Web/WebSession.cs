using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using PSVCore;

namespace Tests.Web
{
    // A browser's session with the web application as build/web-start.sh serves it (address in
    // WEB_URL, else http://127.0.0.1:8080/), logged in as the first operator (admin / password):
    // pages fetched and forms posted with the cookies, and a WebForms page's own hidden fields
    // (__VIEWSTATE, __EVENTVALIDATION) posted back with the fields given. Db opens the database
    // that the start made (DB_NAME, DB_USER, DB_PASS, else psv), for the rows a test sets up;
    // Values and PutBack put settings that a test changes back as they were.
    public sealed class WebSession : IDisposable
    {
        public static readonly Uri Site = new Uri(Environment.GetEnvironmentVariable("WEB_URL") ?? "http://127.0.0.1:8080/");
        readonly HttpClient client;

        // kept as a browser keeps them (HttpClient's cookie container splits a value at its commas)
        readonly Dictionary<string, string> cookies = new Dictionary<string, string>();

        public WebSession()
        {
            var handler = new HttpClientHandler { UseCookies = false, AllowAutoRedirect = false };
            client = new HttpClient(handler) { BaseAddress = Site, Timeout = TimeSpan.FromMinutes(3) };
            Get("LoginForm.aspx");
            Login("admin", "password");
            Get("default.aspx");
        }

        /// <summary>Logs in on the login form; the page that it leads to.</summary>
        public string Login(string username, string password) => Post("LoginForm.aspx", new Dictionary<string, string>
        {
            { "username", username }, { "password", password }, { "submit", "Login" }, { "redir", "" }, { "mode", "" },
        });

        /// <summary>The address the last answer came from (after redirects).</summary>
        public Uri Last { get; private set; }

        public string Get(string url) => Send(HttpMethod.Get, new Uri(Site, url), null);

        public string Post(string url, Dictionary<string, string> fields) => Send(HttpMethod.Post, new Uri(Site, url), new FormUrlEncodedContent(fields));

        /// <summary>Posts a WebForms page back: its hidden fields from the page's HTML, then the fields given,
        /// and the file (field name, file name, content) as a browser uploads it; without a file, from
        /// another address of this host if one is given (a browser on another host, as the page sees it).</summary>
        public string PostBack(string url, string page, Dictionary<string, string> fields, Tuple<string, string, byte[]> file = null, string from = null)
        {
            var all = new Dictionary<string, string>();
            foreach (Match m in Regex.Matches(page, "<input type=\"hidden\" name=\"(__\\w+)\" id=\"\\w+\" value=\"([^\"]*)\""))
                all[m.Groups[1].Value] = WebUtility.HtmlDecode(m.Groups[2].Value);
            foreach (var kv in fields)
                all[kv.Key] = kv.Value;
            if (file == null)
                return from == null ? Post(url, all) : PostFrom(from, url, all);
            var content = new MultipartFormDataContent();
            foreach (var kv in all)
                content.Add(new StringContent(kv.Value), kv.Key);
            var part = new ByteArrayContent(file.Item3);   // an empty file name as a browser sends it for no file
            part.Headers.ContentDisposition = new System.Net.Http.Headers.ContentDispositionHeaderValue("form-data") { Name = "\"" + file.Item1 + "\"", FileName = "\"" + file.Item2 + "\"" };
            content.Add(part);
            return Send(HttpMethod.Post, new Uri(Site, url), content);
        }

        // the form posted with the cookies over a connection from the address given: the answer's body
        string PostFrom(string from, string url, Dictionary<string, string> fields)
        {
            string body = new FormUrlEncodedContent(fields).ReadAsStringAsync().Result;
            using (var tcp = new TcpClient(new IPEndPoint(IPAddress.Parse(from), 0)))
            {
                tcp.Connect(Site.Host, Site.Port);
                byte[] request = Encoding.UTF8.GetBytes("POST " + new Uri(Site, url).PathAndQuery + " HTTP/1.0\r\nHost: " + Site.Authority
                    + "\r\nCookie: " + string.Join("; ", cookies.Select(kv => kv.Key + "=" + kv.Value))
                    + "\r\nContent-Type: application/x-www-form-urlencoded\r\nContent-Length: " + Encoding.UTF8.GetByteCount(body) + "\r\n\r\n" + body);
                tcp.GetStream().Write(request, 0, request.Length);
                string answer = new System.IO.StreamReader(tcp.GetStream()).ReadToEnd();
                return answer.Substring(answer.IndexOf("\r\n\r\n") + 4);
            }
        }

        // the request with the cookies, the answer's cookies kept and its redirects followed
        string Send(HttpMethod method, Uri url, HttpContent content)
        {
            while (true)
            {
                var request = new HttpRequestMessage(method, url) { Content = content };
                if (cookies.Count > 0)
                    request.Headers.Add("Cookie", string.Join("; ", cookies.Select(kv => kv.Key + "=" + kv.Value)));
                HttpResponseMessage r = client.SendAsync(request).Result;
                IEnumerable<string> set;
                if (r.Headers.TryGetValues("Set-Cookie", out set))
                    foreach (string c in set)
                    {
                        string pair = c.Split(';')[0];
                        int eq = pair.IndexOf('=');
                        cookies[pair.Substring(0, eq).Trim()] = pair.Substring(eq + 1);
                    }
                if ((int)r.StatusCode / 100 != 3 || r.Headers.Location == null)
                {
                    Last = url;
                    return r.Content.ReadAsStringAsync().Result;
                }
                url = new Uri(url, r.Headers.Location);
                method = HttpMethod.Get;
                content = null;
            }
        }

        public static ObtavelDatabase Db()
        {
            string Env(string name) => Environment.GetEnvironmentVariable(name) ?? "psv";
            string conn = "Driver={MariaDB Unicode};Socket=/run/mysqld/mysqld.sock;database=" + Env("DB_NAME") + ";User=" + Env("DB_USER") + ";Password=" + Env("DB_PASS") + ";";
            return ObtavelDatabase.Load(conn, ObtavelDatabase.GetDbType(conn));
        }

        /// <summary>The [Key], [Value] rows of Config, or of VarVal for one printer, as PutBack puts them back.</summary>
        public static Dictionary<int, string> Values(ObtavelDatabase db, string table, int p_id = -1)
        {
            var values = new Dictionary<int, string>();
            db.GetReader("SELECT [Key], [Value] FROM [" + table + "]" + (p_id < 0 ? "" : " WHERE P_ID = " + p_id));
            while (db.Read())
                values[db.ReadInt0("Key")] = db.ReadStrN("Value");
            db.CloseReader();
            return values;
        }

        /// <summary>The rows as Values read them: a row added since is deleted, a changed value set back.</summary>
        public static void PutBack(ObtavelDatabase db, string table, Dictionary<int, string> before, int p_id = -1)
        {
            foreach (var row in Values(db, table, p_id))
            {
                string was;
                bool had = before.TryGetValue(row.Key, out was);
                if (had && was == row.Value)
                    continue;
                var sql = (had ? db.Update(table, "Value", was) : db.DotSql.Delete.Tbl(table)).Where.Fld("Key").EQ.Int(row.Key);
                (p_id < 0 ? sql : sql.And.Fld("P_ID").EQ.Int(p_id)).Exec();
            }
        }

        public void Dispose() => client.Dispose();
    }
}
