/*
 * Helpers for Windows services and the engine process: finding, querying, starting, stopping and
 * installing services, reading and setting their start type, and finding a free TCP port. Most
 * methods catch exceptions and report failure as false, an empty or "Not installed" string, or a
 * default value instead of throwing. The EWS helpers check the service with GetStatus first. When
 * it reports "Running", they talk to the engine process over IPC, addressed by PSVEngineExe.
 */
using System;
using System.ServiceProcess;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Microsoft.Win32;
using PSVCore;
using PSVCore.Apps;
using PSVCore.Remoting;

namespace OBTAVEL.Common
{
    /// <summary>
    /// Utility methods for working with Windows services
    /// </summary>
    public class ServiceUtil
    {
        /// <summary>
        /// EWS and PSVisor hold the same service name, so a comparison with either matches both.
        /// PSVEngineExe is a process name without extension, used for killing and for IPC.
        /// </summary>
        public const string IIS = "W3SVC";
        public const string EWS = "ZentaDor Engine";
        public const string PSVisor = "ZentaDor Engine";
        public const string MSSQLServerXpress = "MSSQL$SQLEXPRESS";
        public const string MSSQLServer2000 = "MSSQLSERVER";
        public const string PSVEngineExe = "PSVEngine";

        
        #region DLL Imports
        /// <summary>
        /// Win32 service manager entry points; handles come back as IntPtr, and InstallService
        /// treats a zero handle as failure.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("advapi32.dll")]

        private static extern IntPtr OpenSCManager(string lpMachineName,string
lpSCDB,int scParameter);
        [System.Runtime.InteropServices.DllImport("Advapi32.dll")]

        private static extern IntPtr CreateService(IntPtr SC_HANDLE,string
lpSvcName,string lpDisplayName,
int dwDesiredAccess,int dwServiceType,int dwStartType,int dwErrorControl,string
lpPathName,
string lpLoadOrderGroup,int lpdwTagId,string lpDependencies,string
lpServiceStartName,string lpPassword);
        [System.Runtime.InteropServices.DllImport("advapi32.dll")]

        private static extern void CloseServiceHandle(IntPtr SCHANDLE);
        [System.Runtime.InteropServices.DllImport("advapi32.dll")]

        private static extern int StartService(IntPtr SVHANDLE,int
dwNumServiceArgs,string lpServiceArgVectors);
        [System.Runtime.InteropServices.DllImport("advapi32.dll",SetLastError=true)]

        private static extern IntPtr OpenService(IntPtr SCHANDLE,string
lpSvcName,int dwNumServiceArgs);
        [System.Runtime.InteropServices.DllImport("advapi32.dll")]

        private static extern int DeleteService(IntPtr SVHANDLE);
        [System.Runtime.InteropServices.DllImport("kernel32.dll")]

        private static extern int GetLastError();
        #endregion

        public ServiceUtil()
        {
        }

        /// <summary>
        /// Outside Windows NT, existence comes from ServiceControllerExtension.IsInstalled. On
        /// Windows, the GetServices list is compared through ToUpper, so "w3svc" finds "W3SVC".
        /// Returns null when nothing matches.
        /// </summary>
        public static ServiceController GetService(string name)
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)   // the service manager's stand-in
                return ServiceControllerExtension.IsInstalled(name) ? new ServiceController(name) : null;
            ServiceController[] services = ServiceController.GetServices();
            foreach (ServiceController service in services)
            {
                if (service.ServiceName.ToUpper() == name.ToUpper())
                    return service;
            }
            return null;
        }

        /// <summary>
        /// Same case-insensitive match on a remote machine's list; exceptions from
        /// GetServices(machineName) reach the caller.
        /// </summary>
        public static ServiceController GetService(string name, string machineName)
        {
            ServiceController[] services = ServiceController.GetServices(machineName);
            foreach (ServiceController service in services)
            {
                if (service.ServiceName.ToUpper() == name.ToUpper())
                    return service;
            }
            return null;
        }

        public static bool IsServiceInstalled(string name)
        {
            return (null != GetService(name));
        }

        public static bool IsServiceInstalled(string name, string machineName)
        {
            return (null != GetService(name, machineName));
        }

        /// <summary>
        /// Any status other than Running, Stopped or Paused yields its enum name, e.g. StartPending
        /// gives "StartPending". If the lookup throws, the service list decides: absent gives "Not
        /// installed", present gives an empty string.
        /// </summary>
        public static string GetStatus(string servicename)
        {
            try
            {
                ServiceControllerStatus status = ServiceControllerExtension.GetStatus(servicename);
                switch (status)
                {
                    case ServiceControllerStatus.Running:
                        return "Running";
                    case ServiceControllerStatus.Stopped:
                        return "Stopped";
                    case ServiceControllerStatus.Paused:
                        return "Paused";
                    default:
                        return Enum.GetName(typeof(ServiceControllerStatus), status);
                }
            }
            catch
            {
                ServiceController sc = GetService(servicename);
                if (sc == null)
                {
                    return "Not installed";
                }
                return "";
            }
        }

        /// <summary>
        /// Reading Status throws for a name that does not exist, and every exception here is
        /// reported as not installed and not running.
        /// </summary>
        public static string GetStatus(string serviceName, out bool installed, out bool running)
        {
            try
            {
                using (ServiceController sc = new ServiceController(serviceName))
                {
                    ServiceControllerStatus status = sc.Status;
                    installed = true;
                    running = status == ServiceControllerStatus.Running;
                    return status.ToString();
                }
            }
            catch
            {
                installed = false;
                running = false;
                return "Not installed";
            }

        }

        /// <summary>
        /// Starts only if not already running, waits up to 15 seconds, and returns true only if the
        /// final status is Running. For the engine service name, a Status read that throws returns
        /// false before any start.
        /// </summary>
        public static bool StartService(string servicename)
        {
            try
            {
                ServiceController sc = new ServiceController(servicename);
                if (servicename == PSVisor)
                {
                    try
                    {
                        ServiceControllerStatus status = sc.Status;
                    }
                    catch
                    {
                        return false;
                    }
                }
                if (sc.Status != ServiceControllerStatus.Running)
                    sc.Start();
                sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(15));
                if (sc.Status != ServiceControllerStatus.Running)
                    return false;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
          
        }

        /// <summary>
        /// For the engine service names the process to kill is PSVEngineExe, because the process
        /// name differs from the service name. A service that is still not stopped after the
        /// 15-second wait leads to KillProcess on the service name; a KillProcess failure there
        /// gives false. Exceptions are logged and give false.
        /// </summary>
        public static bool StopService(string serviceName)
        {
            try
            {
                string processName = serviceName;
                // substitute process name for service name
                if (serviceName == PSVisor || serviceName == EWS)
                    processName = PSVEngineExe;
                // stop the service
                ServiceController sc = new ServiceController(serviceName);
                sc.Stop();
                sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(15));
                // if attempt failed, kill the process
                if (sc.Status != ServiceControllerStatus.Stopped)
                    if (!ServiceUtil.KillProcess(serviceName))
                        return false;
                // make sure the process is also dead, even if service was reported stopped
                if (ServiceUtil.KillProcess(processName))
                    return true;
                else
                    return true;
            }
            catch (Exception ex)
            {
                TraceUtil.LogError(ex);
                return  false;
            }
        }

        /// <summary>
        /// Kills each process whose name matches exactly and returns true if at least one died. The
        /// first Kill that throws, e.g. for access denied, ends the scan with false.
        /// </summary>
        public static bool KillProcess(string processName)
        {
            bool rc = false;
            Process[] AllProcesses = Process.GetProcesses();
            foreach (Process process in AllProcesses)
            {
                if (process.ProcessName == processName)
                {
                    try
                    {
                        process.Kill();
                        rc = true;
                    }
                    catch
                    {
                        // ignore - access denied
                        return false;
                    }
                }
            }
            return rc;
        }

        public static bool ProcessExistsInMemory(string sExeName)
        {
            Process[] MarProcesses = Process.GetProcessesByName(sExeName);
            return (MarProcesses != null && MarProcesses.Length > 0);
        }

        /// <summary>
        /// Registers svcPath as an auto-start service in its own process with normal error control,
        /// optionally starting it. Returns false when either handle is zero, StartService returns
        /// zero, or anything throws.
        /// </summary>
        public static bool InstallService(string svcPath,
                                        string svcName,
                                        string svcDispName,
                                        bool startService)
        {
            //Open Service Control Manager 
            int SC_MANAGER_CREATE_SERVICE =0x0002;
            int SERVICE_WIN32_OWN_PROCESS=0x00000010;
            int SERVICE_ERROR_NORMAL=0x00000001;
            int STANDARD_RIGHTS_REQUIRED = 0xf0000;
            int SERVICE_QUERY_CONFIG = 0x0001;
            int SERVICE_CHANGE_CONFIG = 0x0002;
            int SERVICE_QUERY_STATUS = 0x0004;
            int SERVICE_ENUMERATE_DEPENDENTS = 0x0008;
            int SERVICE_START = 0x0010;
            int SERVICE_STOP = 0x0020;
            int SERVICE_PAUSE_CONTINUE = 0x0040;
            int SERVICE_INTERROGATE = 0x0080;
            int SERVICE_USER_DEFINED_CONTROL = 0x0100;
            int SERVICE_ALL_ACCESS = (STANDARD_RIGHTS_REQUIRED | SERVICE_QUERY_CONFIG | 
                                        SERVICE_CHANGE_CONFIG | SERVICE_QUERY_STATUS | 
                                        SERVICE_ENUMERATE_DEPENDENTS | SERVICE_START | 
                                        SERVICE_STOP | SERVICE_PAUSE_CONTINUE | 
                                        SERVICE_INTERROGATE | SERVICE_USER_DEFINED_CONTROL);

            int SERVICE_AUTO_START=0x00000002;

            try
            {
                IntPtr sc_handle = OpenSCManager(null,null,SC_MANAGER_CREATE_SERVICE);

                if (sc_handle.ToInt32() != 0)
                {
                    //Install the Service into SCManager

                    IntPtr sv_handle = CreateService(sc_handle,svcName,svcDispName,
                                                SERVICE_ALL_ACCESS,SERVICE_WIN32_OWN_PROCESS,
                                                SERVICE_AUTO_START,SERVICE_ERROR_NORMAL,
                                                svcPath,null,0,null,null,null);
                    if (sv_handle.ToInt32()==0)
                    {
                        CloseServiceHandle(sc_handle);
                        return false;
                    }
                    else
                    {
                        //try to start the service
                        bool bRet = true;
                        if (startService)
                        {
                            int i = StartService(sv_handle, 0, null);
                            if (i == 0)
                            {
                                bRet = false;
                            }
                        }
                        //Close Service handle
                        CloseServiceHandle(sc_handle);
                        return bRet;
                    }
                }
                return false;
            }
            catch (Exception) {return false;}
        }

        public static bool UnInstallService(string svcName)
        {
            return true;
        }

        /// <summary>
        /// A missing key or Start value makes the read or the cast throw, which yields Disabled;
        /// finally closes the key on every path.
        /// </summary>
        public static ServiceStartupType GetStartupType(string serviceName)
        {
            RegistryKey key = null;

            try
            {
                key = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\" + serviceName);
                return (ServiceStartupType)key.GetValue("Start");
            }
            catch
            {
                return ServiceStartupType.Disabled;
            }
            finally
            {
                if (key != null)
                    key.Close();
                key = null;
            }
        }

        public static bool SetStartupType(string serviceName, ServiceStartupType startupType)
        {
            try
            {
                ServiceController sc = new ServiceController(serviceName);
                sc.SetStartupType(startupType);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Binds a TCP listener on all IPv4 addresses and closes it; any bind or listen failure,
        /// such as a port in use, gives false.
        /// </summary>
        public static bool IsPortAvailable(ushort portnum)
        {
            Socket s = null;
            try
            {
                s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                IPEndPoint localEP = new IPEndPoint(IPAddress.Any, portnum);
                s.Bind(localEP);
                s.Listen(4);
                return true;
            }
            catch
            {
                return false;
            }
            finally
            {
                if (s != null)
                    s.Close();
            }
        }

        /// <summary>
        /// Port 81 is tried first when start is 81. Any start below 1024 is tried once, then
        /// scanning moves upward from 1024. Example: start 80 tries 80, then 1024, 1025 and so on;
        /// a busy 81 is retried once and scanning then continues from 1024.
        /// </summary>
        public static ushort GetNextAvailablePort(ushort start)
        {
            // first choice for EWS port is 81
            if (start == 81)
                if (IsPortAvailable(81))
                    return 81;
            // the only ports we are going to choose are between 1024 and 65535
            if (start < 1024)
            {
                if (IsPortAvailable(start))
                    return start;
                start = 1024;
            }
            // continue choosing an available port
            for (ushort i = start; i <= 65535; i++)
            {
                if (IsPortAvailable(i))
                    return i;
            }
            throw new ApplicationException("No available ports could be found");
        }

        public static void StartEWS()
        {
            // While the service runs, the web server is started by an IPC message. A failed send
            // is retried once after one second, and a second failure propagates. Otherwise the
            // service itself is started through ServiceController with a 30-second argument.
            if (ServiceUtil.GetStatus(ServiceUtil.EWS) == "Running")
            {
                try
                {
                    IpcSender.SendMessage(ServiceUtil.PSVEngineExe, "StartEWS");
                }
                catch
                {
                    System.Threading.Thread.Sleep(1000);
                    IpcSender.SendMessage(ServiceUtil.PSVEngineExe, "StartEWS");
                }
            }
            else
            {
                ServiceController ewssvc = new ServiceController(ServiceUtil.EWS);
                ewssvc.Start(TimeSpan.FromSeconds(30));
            }
        }

        public static void StopEWS()
        {
            if (ServiceUtil.GetStatus(ServiceUtil.EWS) == "Running")
            {
                IpcSender.SendMessage(ServiceUtil.PSVEngineExe, "StopEWS");
            }
        }

        /// <summary>
        /// Needs the service "Running" and an IPC reply whose Status text parses as a boolean; any
        /// send or parse failure gives false.
        /// </summary>
        public static bool IsEWSRunning()
        {
            if (GetStatus(ServiceUtil.EWS) != "Running")
                return false;
            try
            {
                return bool.Parse(IpcSender.SendMessage(ServiceUtil.PSVEngineExe, "IsEWSRunning", null).Status);
            }
            catch { return false; }
        }
    }
}
