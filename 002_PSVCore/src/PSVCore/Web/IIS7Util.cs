using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace PSVCore.Web
{
    /// <summary>
    /// IIS 7 and later: the role and edition checks read the registry; site status and application
    /// pools go through IIS's own command line tool (appcmd).
    /// </summary>
    public class IIS7Util
    {
        const string InetStpKey = @"SOFTWARE\Microsoft\InetStp";

        /// <summary>
        /// Windows editions without IIS (Starter, Home Basic) are not valid; neither is a host
        /// that is not Windows.
        /// </summary>
        public static bool IsValidOSEdition()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
            {
                string edition = key == null ? null : key.GetValue("EditionID") as string;
                return !string.IsNullOrEmpty(edition) && edition.IndexOf("Starter", StringComparison.OrdinalIgnoreCase) < 0
                    && edition.IndexOf("HomeBasic", StringComparison.OrdinalIgnoreCase) < 0;
            }
        }

        /// <summary>
        /// The IIS role is installed in version 7 or later.
        /// </summary>
        public static bool IsIIS7Configured
        {
            get
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(InetStpKey))
                {
                    object major = key == null ? null : key.GetValue("MajorVersion");
                    return major is int && (int)major >= 7;
                }
            }
        }

        /// <summary>
        /// The Windows Authentication component of IIS is installed.
        /// </summary>
        public static bool IsWindowsAuthSupported()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(InetStpKey + @"\Components"))
            {
                object value = key == null ? null : key.GetValue("WindowsAuthentication");
                return value is int && (int)value == 1;
            }
        }

        /// <summary>
        /// The site's state as IIS names it (Started, Stopped, ...).
        /// </summary>
        public static string GetWebSiteStatus(string siteId)
        {
            return AppCmd("list site /id:" + siteId + " /text:state").Trim();
        }

        /// <summary>
        /// Gives the application of the virtual directory its own application pool, named after
        /// it, running .NET 4 in the integrated pipeline.
        /// </summary>
        public static void ConfigureAppPool(string virDirName)
        {
            AppCmd("add apppool /name:\"" + virDirName + "\" /managedRuntimeVersion:v4.0 /managedPipelineMode:Integrated");
            foreach (string app in AppCmd("list app /path:\"/" + virDirName + "\" /text:app.name").Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                AppCmd("set app \"" + app.Trim() + "\" /applicationPool:\"" + virDirName + "\"");
        }

        static string AppCmd(string arguments)
        {
            string exe = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"inetsrv\appcmd.exe");
            ProcessStartInfo psi = new ProcessStartInfo(exe, arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            };
            using (Process p = Process.Start(psi))
            {
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return output;
            }
        }
    }
}
