/*
 * Adds extension and static helpers for Windows services. They start, stop and restart a service
 * with a bounded wait, and force-kill its processes. They read the executable path and startup
 * type from the registry, change the startup type through WMI, and install or uninstall a service
 * through InstallUtil. Stop falls back to Kill when its wait times out, and Restart is built from
 * Stop and Start. The static installation and status checks hand off to WindowsServiceManager when
 * not running on Windows NT.
 */
using System;
using System.ServiceProcess;
using System.Diagnostics;
using System.Security.Principal;
using System.IO;
using System.Management;
using PSVCore;

namespace System.ServiceProcess
{
    static public class ServiceControllerExtension
    {
        /// <summary>
        /// Returns at once if the service is already running; otherwise it starts the service and
        /// waits up to timeout. A timeout is swallowed, and the current status, possibly still
        /// StartPending, is returned for the caller to check.
        /// </summary>
        public static ServiceControllerStatus Start(this ServiceController sc, TimeSpan timeout)
        {
            if (sc.Status == ServiceControllerStatus.Running)
                return ServiceControllerStatus.Running;

            sc.Start();
            try
            {
                sc.WaitForStatus(ServiceControllerStatus.Running, timeout);
            }
            catch(TimeoutException)
            { }
            return sc.Status;
        }

        /// <summary>
        /// Same as the other Start, but passes args to the service.
        /// </summary>
        public static ServiceControllerStatus Start(this ServiceController sc, string[] args, TimeSpan timeout)
        {
            if (sc.Status == ServiceControllerStatus.Running)
                return ServiceControllerStatus.Running;

            sc.Start(args);
            try
            {
                sc.WaitForStatus(ServiceControllerStatus.Running, timeout);
            }
            catch (TimeoutException)
            { }
            return sc.Status;
        }

        /// <summary>
        /// Stops the service and waits up to timeout. On timeout it kills the service's processes
        /// and pauses one second so the status can settle before it is read. Kill errors are
        /// ignored, so the returned status may still not be Stopped.
        /// </summary>
        public static ServiceControllerStatus Stop(this ServiceController sc, TimeSpan timeout)
        {
            if (sc.Status == ServiceControllerStatus.Stopped)
                return ServiceControllerStatus.Stopped;

            sc.Stop();
            try
            {
                sc.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
            }
            catch (TimeoutException)
            {
                try
                {
                    sc.Kill();
                    System.Threading.Thread.Sleep(1000);
                }
                catch { }
            }
            return sc.Status;
        }

        /// <summary>
        /// Throws TimeoutException unless the stop reaches Stopped; the result of the start is
        /// returned as is, so callers should compare it with Running.
        /// </summary>
        public static ServiceControllerStatus Restart(this ServiceController sc, TimeSpan timeout)
        {
            if (sc.Stop(timeout) != ServiceControllerStatus.Stopped)
                throw new TimeoutException("The service failed to restart.");
            return sc.Start(timeout);
        }

        public static ServiceControllerStatus Restart(this ServiceController sc, string[] args, TimeSpan timeout)
        {
            if (sc.Stop(timeout) != ServiceControllerStatus.Stopped)
                throw new TimeoutException("The service failed to restart.");
            return sc.Start(args, timeout);
        }

        /// <summary>
        /// Kills each running process whose name equals, ignoring case, the last
        /// backslash-separated segment of the service's ImagePath; a failure on one process does
        /// not stop the others.
        /// </summary>
        static public void Kill(this ServiceController sc)
        {
            Process[] ps = Process.GetProcesses();
            foreach (Process p in ps)
            {
                string path = sc.GetPath();
                string pname = path.Substring(path.LastIndexOf('\\') + 1);
                if (p.ProcessName.ToLowerInvariant() == pname.ToLowerInvariant())
                {
                    try { p.Kill(); }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Reads the ImagePath value under the service's registry key on the controller's machine.
        /// </summary>
        public static string GetPath(this ServiceController sc)
        {
            return (string)RegistryUtility.GetValue(sc.MachineName, RegistryKeys.HKEY_LOCAL_MACHINE, 
                "SYSTEM\\CurrentControlSet\\Services\\" + sc.ServiceName, "ImagePath", RegistryBitVersion.Default);
        }

        /// <summary>
        /// Casts the Start registry value to ServiceStartupType; any failure in the read or the
        /// cast yields Unknown.
        /// </summary>
        public static ServiceStartupType GetStartupType(this ServiceController sc)
        {
            try
            {
                return (ServiceStartupType)RegistryUtility.GetValue(sc.MachineName, RegistryKeys.HKEY_LOCAL_MACHINE, 
                    "SYSTEM\\CurrentControlSet\\Services\\" + sc.ServiceName, "Start", RegistryBitVersion.Default);
            }
            catch
            {
                return ServiceStartupType.Unknown;
            }
        }

        /// <summary>
        /// Calls the WMI Win32_Service ChangeStartMode method with the enum's name as the mode
        /// string; a nonzero return code throws.
        /// </summary>
        public static void SetStartupType(this ServiceController sc, ServiceStartupType startupType)
        {
            using (ManagementObject svc = new ManagementObject("Win32_Service.Name='" + sc.ServiceName + "'"))
            {
                ManagementBaseObject inParams = svc.GetMethodParameters("ChangeStartMode");
                inParams["startmode"] = startupType.ToString();
                ManagementBaseObject outParams = svc.InvokeMethod("ChangeStartMode", inParams, null);

                uint returnCode = (uint)outParams.Properties["ReturnValue"].Value;
                if (returnCode != 0)
                    throw new AccessViolationException("Failed to set service startup type with WMI.  Error code = " + returnCode);
            }
        }

        /// <summary>
        /// Reading Status throws InvalidOperationException when no such service exists, and that
        /// exception is turned into false.
        /// </summary>
        public static bool IsServiceInstalled(this ServiceController sc, string name)
        {
            try
            {
                ServiceController scTest = new ServiceController(name);
                ServiceControllerStatus status = scTest.Status;
                return true;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }

        public static bool IsServiceInstalled(this ServiceController sc, string name, string machineName)
        {
            try
            {
                ServiceController scTest = new ServiceController(name, machineName);
                ServiceControllerStatus status = scTest.Status;
                return true;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }

        /// <summary>
        /// Runs InstallUtil on the quoted path, waits for it to finish, then returns a controller
        /// for name. This is allowed only for the local machine, given as "." or as its own name in
        /// any case.
        /// </summary>
        public static ServiceController InstallDotNetService(this ServiceController sc, string name, string path)
        {
            if (sc.MachineName != "." && String.Compare(sc.MachineName, Environment.MachineName, true) != 0)
                throw new NotSupportedException("This method is not supported for remote machines.");
            if (!File.Exists(path))
                throw new FileNotFoundException("The service file could not be found.", path);

            Process p = new Process();
            p.StartInfo.FileName = GetDotNetDirectory() + "\\InstallUtil.exe";
            p.StartInfo.Arguments = "\"" + path + "\"";
            p.StartInfo.CreateNoWindow = true;
            p.StartInfo.UseShellExecute = false;

            p.Start();
            p.WaitForExit();
            return new ServiceController(name);
        }

        /// <summary>
        /// Runs InstallUtil with /u on the executable path read from the registry; local machine
        /// only.
        /// </summary>
        public static void UninstallDotNetService(this ServiceController sc)
        {
            if (sc.MachineName != "." && String.Compare(sc.MachineName, Environment.MachineName, true) != 0)
                throw new NotSupportedException("This method is not supported for remote machines.");

            Process p = new Process();
            p.StartInfo.FileName = GetDotNetDirectory() + "\\InstallUtil.exe";
            p.StartInfo.Arguments = "/u " + GetPath(sc);
            p.StartInfo.CreateNoWindow = true;
            p.StartInfo.UseShellExecute = false;

            p.Start();
            p.WaitForExit();
        }

        const string DotNetRegKey = "SOFTWARE\\Microsoft\\.NETFramework";
        const string DotNetVersion = "2.0.50727";

        /// <summary>
        /// Joins InstallRoot from the 32-bit registry view with the fixed version folder. Returns
        /// an empty string if that directory does not exist or the lookup fails.
        /// </summary>
        private static string GetDotNetDirectory()
        {
            try
            {
                string s = (string)RegistryUtility.GetValue(RegistryKeys.HKEY_LOCAL_MACHINE, 
                    DotNetRegKey, "InstallRoot", RegistryBitVersion.x86) + "v" + DotNetVersion;
                if (Directory.Exists(s))
                    return s;
                else
                    return "";
            }
            catch
            {
                return "";
            }
        }

        #region Service Status
        /// <summary>
        /// A machine name equal to this one, ignoring case, uses the local check. For any other
        /// machine, a failure while reading Status counts as not installed.
        /// </summary>
        public static bool IsInstalled(string serviceName, string machineName)
        {
            if (String.Compare(machineName, Environment.MachineName, true) == 0)
                return IsInstalled(serviceName);

            try
            {
                ServiceController svc = new ServiceController(serviceName, machineName);
                ServiceControllerStatus status = svc.Status;
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary> The local service's status; off Windows from the service manager's stand-in. </summary>
        public static ServiceControllerStatus GetStatus(string serviceName)
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                return WindowsServiceManager.GetStatus(serviceName);
            return new ServiceController(serviceName).Status;
        }

        /// <summary>
        /// Off Windows NT this defers to WindowsServiceManager; otherwise it scans all services for
        /// an exact, case-sensitive name match.
        /// </summary>
        public static bool IsInstalled(string serviceName)
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                return WindowsServiceManager.IsInstalled(serviceName);
            foreach (ServiceController s in ServiceController.GetServices())
                if (s.ServiceName == serviceName)
                    return true;
            return false;
        }
        #endregion
    }
}
