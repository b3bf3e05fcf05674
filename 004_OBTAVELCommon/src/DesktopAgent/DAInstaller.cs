/*
 * Installs and removes a desktop agent on a remote machine by running xcmd.exe against a \\machine
 * target, then polling that machine's service list until the agent service appears or disappears.
 * Install and Uninstall each build an argument string and pass it to xCmd, which runs the tool
 * without a window and turns a timeout or any standard-error text into an exception. The
 * iWaitSeconds field is shared by these calls: Install raises it to 120 for one installer kind,
 * and later calls on the same instance keep that value.
 */
using System.Diagnostics;
using System.ServiceProcess;
using System.Threading;
using System;
using PSVCore;

namespace OBTAVEL.Common.DesktopAgent
{
    public class DAInstaller
    {
        private const string XCMD_FILENAME = "xcmd.exe";
        private string _xCmdPath;

        public DAInstaller(string xCmdFolder)
        {
            // The folder goes through RemoveTrailing('\\') before a single backslash and the
            // tool's file name are appended.
            _xCmdPath = xCmdFolder.RemoveTrailing('\\') + @"\" + XCMD_FILENAME;
        }

        protected void xCmd(string arguments)
        {
            using (Process proc = new Process())
            {
                proc.StartInfo.FileName = _xCmdPath;
                proc.StartInfo.Arguments = arguments;
                proc.StartInfo.CreateNoWindow = true;
                proc.StartInfo.UseShellExecute = false;
                proc.StartInfo.RedirectStandardInput = true;
                proc.StartInfo.RedirectStandardError = true;
                proc.StartInfo.RedirectStandardOutput = true;

                proc.Start();

                // Both streams are read asynchronously before waiting, so the child cannot stall
                // on a full output pipe while WaitForExit blocks.
                var outTask = proc.StandardOutput.ReadToEndAsync();
                var errTask = proc.StandardError.ReadToEndAsync();

                // With the default of 30 seconds this is 30000 ms; after a PSVAgent-style Install
                // it is 120000 ms.
                int timeout = (int)TimeSpan.FromSeconds(iWaitSeconds).TotalMilliseconds;

                if (!proc.WaitForExit(timeout))
                {
                    try
                    {
                        // Kill can throw if the process exits between the wait and this call; that
                        // is ignored because a TimeoutException follows either way.
                        proc.Kill();
                    }
                    catch
                    {
                    }
                    throw new System.TimeoutException();
                }

                // Carriage returns become spaces and line feeds are dropped, so "a\r\nb" becomes
                // "a b". Any remaining stderr text fails the call, because the exit code is not
                // read.
                string strError = errTask.Result.Replace("\r", " ").Replace("\n", "").Trim();

                if (strError != string.Empty)
                    throw new ApplicationException(strError);
            }
        }

        private int iWaitSeconds = 30;


        public void Install(string machineName, string installerPath, uint interval, string serverAddress, uint serverPort, string serverVirDir, bool createShortCuts)
        {
            string strArguments;

            if (installerPath.Contains("PSVAgent"))
            {
                strArguments = string.Format("\\\\{0} /c \"{1}\" \" /S /Interval={2} /url='http://{3}:{4}/{5}'\"", machineName, installerPath, interval, serverAddress, serverPort, serverVirDir, createShortCuts);
                iWaitSeconds = 120;
            }
            else
            {
                // The bool is formatted as True or False, for example /CS=True.
                strArguments = string.Format("\\\\{0} /c \"{1}\" \" /S /I={2} /SRV={3} /P={4} /VP={5} /CS={6}\"", machineName, installerPath, interval, serverAddress, serverPort, serverVirDir, createShortCuts);
            }
            if (string.IsNullOrEmpty(strArguments))
                throw new ApplicationException("Error in install arguments");

            xCmd(strArguments);

            DateTime dtStart = DateTime.Now;
            // The check runs before each 3-second sleep, so the loop can run a little past 60
            // seconds before the TimeoutException.
            while (!ServiceControllerExtension.IsInstalled("PrintSuperVision Agent", machineName))
            {
                if (DateTime.Now.Subtract(dtStart).TotalSeconds > 60)
                    throw new System.TimeoutException();
                Thread.Sleep(3000);
            }
        }

        public void Uninstall(string machineName, string installationFolder)
        {
            string strArguments = string.Format("\\\\{0} /D:\"{1}\" uninst1.exe \" /S\"", machineName, installationFolder.RemoveTrailing('\\'));
            xCmd(strArguments);

            DateTime dtStart = DateTime.Now;
            // The loop waits for the service to disappear, with a limit of 30 seconds instead of
            // 60.
            while (ServiceControllerExtension.IsInstalled("PrintSuperVision Agent", machineName))
            {
                if (DateTime.Now.Subtract(dtStart).TotalSeconds > 30)
                    throw new System.TimeoutException();
                Thread.Sleep(3000);
            }
        }
    }
}
