using System;
using System.ServiceProcess;
using System.Configuration.Install;
using System.Security.Principal;
using System.Diagnostics;
using PSVCore;


namespace PSVCore
{
    public class WinServiceUtil
    {        
        /// <summary>
        /// This function is used to get the details of the service
        /// </summary>
        /// <param name="servicename">Pass the service name to this variable,
        /// for which you want to get the Details</param>
        /// <example>
        /// 1.Service Name is PSVService, OS is XP
        /// <code>
        /// >>>>>WinServiceUtil.GetStatus("PSVService");
        /// "Running"
        /// </code>
        /// </example>
        public static string GetStatus(string servicename)
        {
            try
            {
                
                ServiceController service = new ServiceController(servicename);                
                if (service == null)
                {
                    return "Not installed";
                }
                else
                {
                    if (service.Status == ServiceControllerStatus.Running)
                    {
                        return "Running";
                    }
                    else if (service.Status == ServiceControllerStatus.Stopped)
                    {
                        return "Stopped";
                    }
                    else if (service.Status == ServiceControllerStatus.Paused)
                    {
                        return "Paused";
                    }
                    else
                    {
                        return System.Enum.GetName(typeof(ServiceControllerStatus), service.Status);
                    }
                }
            }
            catch (Exception ex)
            {                
                TraceUtil.LogError(ex);
                return "";
            }
        }
        /// <summary>
        /// This function is used to get the Service Controller
        /// for the input Service Name
        /// </summary>
        /// <param name="name">Pass the service name to this variable</param>
        /// <example>
        /// <code>
        /// >>WinServiceUtil.GetService("PSVService");
        /// System.ServiceProcess.ServiceController
        /// </code>
        /// </example>
        public static ServiceController GetService(string name)
        {
            foreach (ServiceController service in ServiceController.GetServices())
            {
                if (service.ServiceName.ToUpper() == name.ToUpper())
                {
                    return service;
                }
            }
            return null;
        }

        /// <summary>
        /// This function will help in starting the service
        /// if the service is not in running mode
        /// </summary>
        /// <param name="servicename">Pass the service name to this variable 
        /// which you want to start</param>
        /// <example>
        /// 1.Service is stopped
        /// <code>
        /// >>WinServiceUtil.GetStatus("PSVService");
        /// "Stopped"
        /// >>WinServiceUtil.StartService("PSVService");
        /// True
        /// >>WinServiceUtil.GetStatus("PSVService");
        /// "Running"        
        /// </code>
        /// </example> 
        public static bool StartService(string servicename)
        {
            ServiceController service = new ServiceController(servicename);            
            if (service.Status != ServiceControllerStatus.Running)
            {
                service.Start();
            }
            service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(15));
            return service.Status == ServiceControllerStatus.Running;
        }

        public static bool StopService(string serviceName)
        {            
            ServiceController service = new ServiceController(serviceName);
            service.Stop();            
            service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(15));
            if (service.Status != ServiceControllerStatus.Stopped)
            {
                if (!KillProcess(serviceName))
                {
                    return false;
                }  
            }

            string exeName = serviceName;

            if (KillProcess(exeName))
            {
                return true;
            }

            return true;
        }

        public static bool KillProcess(string processName)
        {
            bool bKilled = false;

            foreach (Process p in Process.GetProcesses())
            {
                if (p.ProcessName == processName)
                {
                    try
                    {
                        p.Kill();
                        bKilled = true;
                    }
                    catch { return false; }
                }
            }

            return bKilled;
           
        }

        
    }
}
