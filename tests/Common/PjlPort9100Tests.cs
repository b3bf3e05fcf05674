/*
 * A fake printer on loopback port 9100 reads the PJL query until it is closed by the framing
 * sequence. It answers in two parts 200 ms apart, and the test checks that DataReceived fires only
 * after the last command's answer. The fake printer then holds the connection until the client
 * closes it or its read times out.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using OBTAVEL.Common;
using Xunit;

namespace Tests.Common
{
    // PJL queries over a printer's port 9100 (printer list refresh, MC560 data collection:
    // AsyncPJLClient.StartClient), to the test's own printer on 127.0.0.1:9100.
    [Collection("Port9100")]
    public class PjlPort9100Tests
    {
        /// <summary>
        /// This is PJL's Universal Exit Language sequence, which the client is expected to put
        /// before and after the commands.
        /// </summary>
        const string Esc = "\x1B%-12345X";

        [Fact]
        public void QueryIsFramedAndTheReplyWaitsForTheLastCommandsAnswer()
        {
            // The port is fixed because StartClient is called with 9100; the test fails if another
            // program already listens there.
            var listener = new TcpListener(IPAddress.Loopback, 9100);
            listener.Start();
            try
            {
                Task<string> printer = Task.Run(() =>
                {
                    using (TcpClient c = listener.AcceptTcpClient())
                    {
                        var s = c.GetStream();
                        var got = new StringBuilder();
                        var buf = new byte[1024];
                        // The length check stops a buffer holding only the opening sequence, which
                        // also ends with Esc, from counting as the end of the query.
                        while (got.Length <= Esc.Length || !got.ToString().EndsWith(Esc))
                            got.Append(Encoding.ASCII.GetString(buf, 0, s.Read(buf, 0, buf.Length)));
                        byte[] first = Encoding.ASCII.GetBytes("@PJL INFO ID\r\n\"C711\"\r\n\f");
                        s.Write(first, 0, first.Length);
                        // The pause splits the answer. A client that fired on the first form feed
                        // would report only the ID answer and fail the EndsWith check below.
                        Thread.Sleep(200);
                        byte[] last = Encoding.ASCII.GetBytes("@PJL INFO PAGECOUNT\r\n1234\r\n\f");
                        s.Write(last, 0, last.Length);
                        s.ReadTimeout = 3000;
                        // This read waits for the client to close; on a timeout the IOException is
                        // swallowed so the task still returns what it read.
                        try { s.Read(buf, 0, buf.Length); } catch (System.IO.IOException) { }
                        return got.ToString();
                    }
                });
                string reply = null;
                var done = new ManualResetEvent(false);
                var client = new AsyncPJLClient("127.0.0.1");
                // Closing the connection in the handler lets the printer's final Read end without
                // waiting for its timeout.
                client.DataReceived += c => { reply = c.response.ToString(); c.CloseConnection(); done.Set(); };

                client.StartClient(9100, "@PJL INFO ID\r\n@PJL INFO PAGECOUNT\r\n");

                Assert.True(done.WaitOne(4000));
                Assert.Equal(Esc + "@PJL INFO ID\r\n@PJL INFO PAGECOUNT\r\n" + Esc, printer.Result);
                // Together these two checks require both parts of the answer in one reply, with
                // the first part at the start.
                Assert.EndsWith("@PJL INFO PAGECOUNT\r\n1234\r\n\f", reply);
                Assert.StartsWith("@PJL INFO ID", reply);
            }
            finally { listener.Stop(); }
        }
    }
}
