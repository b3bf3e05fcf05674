using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using OBTAVEL.Common;
using OBTAVEL.Web;
using Xunit;

namespace Tests.WebPages
{
    // Device settings from a template (ConfigureDevices, ExportImport: TemplateMarkers): a value
    // with {ADDRESS}, {NAME} or {LOCATION}, in any case, gets the device's own. The device's web
    // pages over HTTPS (a printer with Use HTTPS, read through OkiWeb) take its own self-signed
    // certificate, for its requests alone.
    public class TemplateMarkersTests
    {
        [Fact]
        public void DeviceMarkersAreReplacedWhateverTheirCase()
        {
            var p = new PSVPrinter("127.0.0.1", "IP") { Name = "P-12", Location = "Floor 3" };
            string value = "scan-{name}@{Address} ({LOCATION}) {name}";

            Assert.True(TemplateMarkers.HasMarkers(value));
            Assert.False(TemplateMarkers.HasMarkers("plain"));
            Assert.Equal("scan-P-12@127.0.0.1 (Floor 3) P-12", TemplateMarkers.ReplaceMarkers(p, value, null));
        }

        [Fact]
        public void PrintersSelfSignedCertificateIsTakenForItsOwnRequestAlone()
        {
            string dir = Path.Combine(Path.GetTempPath(), "printer-tls-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var listener = new TcpListener(IPAddress.Loopback, 0);
            try
            {
                OpenSsl(dir, "req -x509 -newkey rsa:2048 -nodes -subj /CN=printer -days 1 -keyout key.pem -out cert.pem");
                OpenSsl(dir, "pkcs12 -export -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1 -passout pass: -inkey key.pem -in cert.pem -out cert.pfx");
                var cert = new X509Certificate2(File.ReadAllBytes(Path.Combine(dir, "cert.pfx")), "");
                listener.Start();
                Task.Run(() =>
                {
                    for (int i = 0; i < 2; i++)
                        using (TcpClient c = listener.AcceptTcpClient())
                        using (var ssl = new SslStream(c.GetStream()))
                            try
                            {
                                ssl.AuthenticateAsServer(cert);
                                var reader = new StreamReader(ssl);
                                while (!string.IsNullOrEmpty(reader.ReadLine())) { }
                                byte[] answer = Encoding.ASCII.GetBytes("HTTP/1.0 200 OK\r\nContent-Length: 7\r\nConnection: close\r\n\r\nprinter");
                                ssl.Write(answer, 0, answer.Length);
                            }
                            catch (Exception) { }   // the other request refuses the certificate
                });
                string address = "127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;

                Assert.Equal("printer", OkiWeb.Get(address, "status.htm", null, true));
                Assert.Throws<WebException>(() => WebRequest.Create("https://" + address + "/status.htm").GetResponse().Close());
            }
            finally
            {
                listener.Stop();
                Directory.Delete(dir, true);
            }
        }

        static void OpenSsl(string dir, string arguments)
        {
            using (var p = Process.Start(new ProcessStartInfo("openssl", arguments) { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardError = true }))
            {
                p.StandardError.ReadToEnd();
                p.WaitForExit();
            }
        }
    }
}
