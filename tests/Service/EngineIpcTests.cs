using System;
using System.Collections.Generic;
using System.Threading;
using OBTAVEL.Web;
using PrintSuperVisor;
using PSVCore.Remoting;
using Xunit;
using Intervals = OBTAVEL.Common.Database.Schedule.Intervals;

namespace Tests.Service
{
    // The engine (008) as the web pages reach it: an IPC action sent by IpcSender through the
    // engine's handler, on a port of the test's own (the machine's PSVEngine may be taken).
    public class EngineIpcTests
    {
        // AlertForm's engine test of an alert's program: StartRunProgram answers "Started", then
        // CheckRunProgramStatus hands on the program's lines, its error lines marked [STDERR],
        // until it no longer answers "Running"; an action the engine does not know gets "Error".
        [Fact]
        public void ProgramOutputAndErrorLinesComeBackOverIpc()
        {
            const string port = "PSVEngineTest";
            new EngineService().Listen(port);
            try
            {
                var r = IpcSender.SendMessage(port, "StartRunProgram",
                    new[] { "/bin/sh", "-c \"echo out; echo err >&2; exit 3\"", TimeSpan.Zero.ToString() }, null, TimeSpan.FromSeconds(10));
                Assert.Equal("Started", r.Status);
                var lines = new List<string>();
                do
                {
                    Thread.Sleep(200);
                    r = IpcSender.SendMessage(port, "CheckRunProgramStatus", null, null, TimeSpan.FromSeconds(10));
                    lines.AddRange(r.Message ?? new string[0]);
                }
                while (r.Status == "Running");
                // stdout and stderr come on two readers, in no fixed order between them
                Assert.Contains("out", lines);
                Assert.Contains("[STDERR]err", lines);
                Assert.Equal("Exit code: 3", lines[lines.Count - 1]);
                Assert.Equal("Error", IpcSender.SendMessage(port, "NoSuchAction", null, null, TimeSpan.FromSeconds(10)).Status);
            }
            finally
            {
                IpcListener.Stop();
            }
        }

        // A due schedule moves on by its interval to its first time after now; a one-time
        // schedule does not move (it ran, and stays as it was).
        [Fact]
        public void ScheduleMovesOnByItsIntervalPastNow()
        {
            DateTime t = new DateTime(2024, 1, 31, 9, 0, 0), now = new DateTime(2024, 3, 5, 12, 0, 0);
            Assert.Null(SchedEngine.NextTime(t, Intervals.OneTime, now));
            Assert.Equal(new DateTime(2024, 3, 5, 12, 15, 0), SchedEngine.NextTime(t, Intervals.FifteenMinutes, now));
            Assert.Equal(new DateTime(2024, 3, 6, 9, 0, 0), SchedEngine.NextTime(t, Intervals.Daily, now));
            Assert.Equal(new DateTime(2024, 3, 6, 9, 0, 0), SchedEngine.NextTime(t, Intervals.Weekly, now));
            Assert.Equal(new DateTime(2025, 1, 31, 9, 0, 0), SchedEngine.NextTime(t, Intervals.Yearly, now));
        }
    }
}
