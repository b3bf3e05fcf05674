/*
 * Email is tested end to end over loopback: a task plays a one-message SMTP server on a listener,
 * and the test sends through Email with the NetStream mechanism and checks the text captured after
 * DATA. The first test starts the listener and the server task before sending, and it reads the
 * result only after waiting on the task. The second test frees a port before sending, so the
 * connection is refused.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using OBTAVEL.Common;
using Xunit;

namespace Tests.Common
{
    // Alert and report mail (Email with the default mechanism, NetStream: Email_Net attaching from
    // memory) sent to the test's own SMTP server on 127.0.0.1.
    public class EmailTests
    {
        // Plays an SMTP server for one message; returns what came after DATA.
        internal static Task<string> SmtpServer(TcpListener listener)
        {
            // The server runs on a pool thread so the test thread can make the blocking send. It
            // accepts one connection only, so a second message on the same listener would find
            // nothing accepting it.
            return Task.Run(() =>
            {
                using (TcpClient c = listener.AcceptTcpClient())
                using (var s = c.GetStream())
                using (var r = new StreamReader(s, Encoding.ASCII))
                using (var w = new StreamWriter(s, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true })
                {
                    w.WriteLine("220 test ESMTP");
                    var data = new StringBuilder();
                    string line;
                    while ((line = r.ReadLine()) != null)
                    {
                        // Commands are matched by prefix, ignoring case. Any command not listed
                        // here, such as MAIL FROM or RCPT TO, gets a plain 250 so the client goes
                        // on.
                        string cmd = line.ToUpperInvariant();
                        if (cmd.StartsWith("EHLO") || cmd.StartsWith("HELO")) w.WriteLine("250 test");
                        else if (cmd.StartsWith("DATA"))
                        {
                            w.WriteLine("354 go on");
                            while ((line = r.ReadLine()) != null && line != ".") data.AppendLine(line);
                            w.WriteLine("250 queued");
                        }
                        else if (cmd.StartsWith("QUIT")) { w.WriteLine("221 bye"); break; }
                        else w.WriteLine("250 ok");
                    }
                    // Only the message text is returned (headers, body and encoded attachments),
                    // not the commands around it.
                    return data.ToString();
                }
            });
        }

        static Email Mail(int port) => new Email(" ops@example.test", "psv@example.test", "127.0.0.1", "Toner low",
            "<b>Cyan 5%</b>", Email.MailType.Html, "", "", port, false, EMailMechanism.NetStream);

        [Fact]
        public void HtmlMailGoesOutWithItsAttachmentWhichIsThenCleared()
        {
            // Port 0 lets the system pick a free port, which is read back from LocalEndpoint.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                Task<string> server = SmtpServer(listener);
                Email mail = Mail(((IPEndPoint)listener.LocalEndpoint).Port);
                mail.AddAttachment("supplies.csv", "Printer,Cyan\nP1,5", "text/csv");

                // Success shows as a null status. The second test shows that a failure gives a
                // non-empty one.
                Assert.Null(mail.SendEmailStatus());

                // The wait is bounded so a stalled exchange fails the test instead of hanging it.
                Assert.True(server.Wait(5000));
                string msg = server.Result;
                Assert.Contains("Subject: Toner low", msg);
                Assert.Contains("To: ops@example.test", msg);
                Assert.Contains("text/html", msg);
                Assert.Contains("supplies.csv", msg);
                // The 17 bytes encode to 24 base64 characters, short enough that no line wrap in
                // the message can split them.
                Assert.Contains(Convert.ToBase64String(Encoding.Default.GetBytes("Printer,Cyan\nP1,5")), msg);
                Assert.Empty(mail.Attachments);
            }
            finally { listener.Stop(); }
        }

        // A server that cannot be reached: the status carries the error and SendEmail throws.
        [Fact]
        public void UnreachableServerIsReportedAndThrown()
        {
            // Starting and stopping the listener yields a port that was free a moment ago and now
            // has no listener, so a connection to it is refused.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            Assert.False(string.IsNullOrEmpty(Mail(port).SendEmailStatus()));
            Assert.Throws<ApplicationException>(() => Mail(port).SendEmail());
        }
    }
}
