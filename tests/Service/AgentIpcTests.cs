using System;
using System.IO;
using PSVAgent4s;
using PSVCore;
using PSVCore.Printing;
using PSVCore.PSVAgent;
using PSVCore.Remoting;
using Xunit;

namespace Tests.Service
{
    // The agent (009) as DirUserEdit reaches it: an IPC action handed to the agent's handler of
    // its port PSVAgent4s (the IPC round trip itself is EngineIpcTests'; on Mono a listener once
    // started stays registered in the process).
    public class AgentIpcTests
    {
        // DirUserEdit's "?" card id: ReadCardID answers the digits of the card last read at a card
        // reader of SpConfig.xml, once (none when no card was read since); an action the agent
        // does not know is not answered OK.
        [Fact]
        public void ReadCardIdAnswersTheLastCardReadOnce()
        {
            string dir = Path.Combine(Path.GetTempPath(), "agentipc" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            PSVAgentConfig cfg = PSVAgentConfig.Local;
            string installLocation = cfg.InstallLocation;
            try
            {
                cfg.InstallLocation = dir;
                EditionOption.Current = new PSVAgentEditionOption();
                File.WriteAllText(Path.Combine(dir, "SpConfig.xml"), "<PsvSpConfig><CardReader address='127.0.0.71' /></PsvSpConfig>");
                SpConfigXml.Load();
                SpAuthLog.Log("127.0.0.71", "ID:0042-7");

                IpcMessageResponse r = Send("ReadCardID");
                Assert.Equal("OK", r.Status);
                Assert.Equal(new[] { "00427" }, r.Message);
                Assert.Empty(Send("ReadCardID").Message);
                Assert.NotEqual("OK", Send("NoSuchAction").Status);
            }
            finally
            {
                EditionOption.Current = new OBTAVEL.Common.PSVEditionOption();   // the program's own edition again, for the tests after this one
                cfg.InstallLocation = installLocation;
                Directory.Delete(dir, true);
            }
        }

        static IpcMessageResponse Send(string action)
        {
            var e = new IpcMessageReceivedEventArgs(action, null, null);
            AgentIpc.MessageReceived(null, e);
            return e.Response;
        }
    }
}
