// Stand-in for the Windows service manager, the host that ServiceController asks, on hosts that
// have none: Mono on Linux implements no ServiceController (GetServices() and Status throw
// NotImplementedException). It knows a service as Windows' registry keeps it, by the key
// HKLM\SYSTEM\CurrentControlSet\Services\<name> and its ImagePath (the program; here written by
// the start's settings step, build/WebSetup, as a service's installer does on Windows), and tells
// the service running while a process runs that program (a /proc/<pid>/cmdline naming it).
// ServiceControllerExtension asks it only off Windows. Compiled into OBTAVELCommon.dll.
using System.IO;
using PSVCore;

namespace System.ServiceProcess
{
    public static class WindowsServiceManager
    {
        static string ImagePath(string serviceName)
        {
            return RegistryUtility.GetValue(RegistryUtility.HKEY_LOCAL_MACHINE, @"SYSTEM\CurrentControlSet\Services\" + serviceName, "ImagePath", RegistryBitVersion.Default) as string;
        }

        public static bool IsInstalled(string serviceName)
        {
            return !string.IsNullOrEmpty(ImagePath(serviceName));
        }

        /// <summary> Running or Stopped; a service that is not installed throws, as ServiceController.Status does. </summary>
        public static ServiceControllerStatus GetStatus(string serviceName)
        {
            string image = ImagePath(serviceName);
            if (string.IsNullOrEmpty(image))
                throw new InvalidOperationException("Service " + serviceName + " was not found on computer '.'.");
            image = Path.GetFullPath(image);
            foreach (string process in Directory.GetDirectories("/proc"))
            {
                try
                {
                    foreach (string arg in File.ReadAllText(process + "/cmdline").Split('\0'))
                        if (arg.StartsWith("/") && Path.GetFullPath(arg) == image)
                            return ServiceControllerStatus.Running;
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException)
                {
                    // not a process, or one that ended meanwhile
                }
            }
            return ServiceControllerStatus.Stopped;
        }
    }
}
