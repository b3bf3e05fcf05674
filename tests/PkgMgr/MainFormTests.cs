using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using PkgMgr;
using Xunit;

namespace Tests.PkgMgr
{
    // Configure picks the package by the OS version and the v= argument and runs its batch files
    // from the program's folder. The test's own batch files only write their names to the log.
    public class MainFormTests
    {
        [Fact]
        public void ConfigureWithV451RunsTheBatchFileOfItsPackage()
        {
            string data = Path.Combine(Path.GetTempPath(), "pkgmgr-test-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
            string log = Path.Combine(data, "temp", "prlog.txt");
            string[] names = { "iis7.bat", "iis7_NoWinAuth.bat", "iisWin8.bat", "IISWin8_NoWinAuth.bat",
                               "iis8_ASP45.bat", "iis8_ASP45_NoWinAuth.bat" };
            foreach (string name in names)
            {
                string path = AppDomain.CurrentDomain.BaseDirectory + name;
                File.WriteAllText(path, "#!/bin/sh\nmkdir -p '" + data + "/temp'\necho " + name + " >> '" + log + "'\n");
                Process.Start("chmod", "+x " + path).WaitForExit();
            }

            var form = new MainForm(new[] { "v=4.5.1" });
            var done = new ManualResetEvent(false);
            form.InstallationCompleted += (s, e) => done.Set();
            typeof(MainForm).GetMethod("btnConfigure_Click", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(form, new object[] { null, EventArgs.Empty });

            Assert.True(done.WaitOne(30000));
            // This host has no IIS Windows Authentication component: the _NoWinAuth forms run.
            Version v = Environment.OSVersion.Version;
            string expected = v.Major == 6 && v.Minor >= 2 ? "iis8_ASP45_NoWinAuth.bat" : "iis7_NoWinAuth.bat";
            Assert.Equal(new[] { expected }, File.ReadAllLines(log));
        }
    }
}
