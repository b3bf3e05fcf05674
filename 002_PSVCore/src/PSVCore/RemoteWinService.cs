/*
 * Starts, stops, restarts and reports Windows services on a named machine, or on the local one
 * when the name is empty, through ServiceController. Each change method sends a command only when
 * the current status calls for it. It then polls WaitForStatus in up to ten 5-second rounds, about
 * 50 seconds per phase. A timeout moves on to the next round, while any other exception ends the
 * method with false, and some of these paths show a message box first.
 */
using System;
using System.Windows.Forms;
using System.ServiceProcess;

namespace PSVCore
{
//http://msdn.microsoft.com/es-es/library/y463c4c3.aspx
    public class RemoteWinService
    {
        public static bool ServiceStart(string computer, string ServiceName)
        {
            // "." is ServiceController's name for the local machine, so an empty name targets this
            // computer; null is not converted.
            if(computer == "")
                computer = ".";
            ServiceController svc = new ServiceController(ServiceName, computer);
            ServiceControllerStatus status;

            try
            {
                // Reading Status queries the service, so a missing service or an unreachable
                // machine throws here and the method reports false.
                status = svc.Status;
            }
            catch
            {
                return false;
            }
            // A service that is already running is left alone and counts as success.
            if (status.Equals(ServiceControllerStatus.Running) != true)
            {
                svc.Start();

                // Each round waits up to 5 seconds; a timeout continues to the next round and
                // success breaks out, so the total wait is capped near 50 seconds.
                for (int i = 1; i <= 10; i++)
                {
                    try
                    {
                        svc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(5));
                    }
                    catch (System.ServiceProcess.TimeoutException)
                    {
                        continue;
                    }
                    catch (Exception)
                    {
                        return false;
                    }
                    break;
                }
            }
            // Reached when the service was already running, reached Running, or all ten rounds
            // timed out.
            return true;
        }

        public static bool ServiceStop(string computer, string ServiceName)
        {
            if(computer == "")
                computer = ".";
            ServiceController svc = new ServiceController(ServiceName, computer);
            ServiceControllerStatus status;

            try
            {
                status = svc.Status;
            }
            catch
            {
                MessageBox.Show("Error: Service " + ServiceName + "  Not Available");
                return false;
            }

            // Only a running service gets a Stop command; states such as pending or paused skip it
            // and go straight to waiting for Stopped.
            if (status.Equals(ServiceControllerStatus.Running))
            {
                svc.Stop();
            }
            else if (status.Equals(ServiceControllerStatus.Stopped))
            {
                return true;
            }

            for (int i = 1; i <= 10; i++)
            {
                try
                {
                    svc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(5));
                }
                catch (System.ServiceProcess.TimeoutException)
                {
                    continue;
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                    return false;
                }
                break;
            }
            return true;
        }


        /// <summary>
        /// Unlike the other methods, this one does not catch errors from reading Status, so a
        /// missing service throws to the caller; states other than running, stopped and paused come
        /// back as "Other".
        /// </summary>
        public static string ServiceStatus(string computer, string ServiceName)
        {
            if (computer == "")
                computer = ".";

            ServiceController svc = new ServiceController(ServiceName, computer);
            switch (svc.Status)
            {
                case ServiceControllerStatus.Running:
                    return "Running";
                case ServiceControllerStatus.Stopped:
                    return "Stopped";
                case ServiceControllerStatus.Paused:
                    return "Paused";
                default:
                    return "Other";
            }
        }

        public static bool ServiceRestart(string computer, string ServiceName)
        {
            if (computer == "")
                computer = ".";
            ServiceController svc = new ServiceController(ServiceName, computer);
            ServiceControllerStatus status;

            try
            {
                status = svc.Status;
            }
            catch
            {
                return false;
            }
            // The stop phase runs for any status other than Stopped and waits in up to ten
            // 5-second rounds, as ServiceStop does.
            if (status.Equals(ServiceControllerStatus.Stopped) != true)
            {
                svc.Stop();

                for (int i = 1; i <= 10; i++)
                {
                    try
                    {
                        svc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(5));
                    }
                    catch (System.ServiceProcess.TimeoutException)
                    {
                        continue;
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.Message);
                        return false;
                    }
                    break;
                }
            }
            // Start is issued only if the controller now reports Stopped; otherwise the method
            // returns true without starting.
            if (svc.Status.Equals(ServiceControllerStatus.Stopped) == true)
            {
                svc.Start();
                for (int i = 1; i <= 10; i++)
                {
                    try
                    {
                        svc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(5));
                    }
                    catch (System.ServiceProcess.TimeoutException)
                    {
                        continue;
                    }
                    catch (Exception)
                    {
                        return false;
                    }
                    break;
                }
            }
            return true;
        }
     
    }
}
