using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.ServiceProcess;
using System.Data.SqlClient;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections;
using System.Threading;

using PSVCore;
using PSVCore.Remoting;

namespace PSVCore.PSVAgent
{
    /// <summary>
    /// This class hooks SIDE into configuration database to locate all drivers supported by SIDE
    /// and provides utility functions to configure a printer queue with a driver that supports
    /// auto-configuration with the account code and/or print code from the user.
    /// </summary>
    public static class DriverConfig
    {
        /// <summary>
        /// Configures a printer queue with a driver that supports auto-config with the account code
        /// and/or print code.
        /// </summary>
        /// <param name="queueName">Queue name of the printer queue to be configured.</param>
        /// <param name="accountID">Account code to auto-configure the driver, or null if driver configuration is not to be performed.</param>
        /// <param name="printID">Print code to auto-configure the driver, or null if driver configuration is not to be performed.</param>
        public static void ConfigureDriver(string queueName, string accountID, string printID)
        {
            DateTime time = DateTime.Now;
            while (IsRunning() &&
                (DateTime.Now.Subtract(time).TotalMinutes < 2))
            {
                Thread.Sleep(1000);
            }

            Process process = new Process();
            process.StartInfo.FileName = AppDomain.CurrentDomain.BaseDirectory + "\\DriverMan.exe";
            process.StartInfo.Arguments = string.Format("/Printer \"{0}\"", SanitizeArgument(queueName));
            if (accountID != null)
                process.StartInfo.Arguments += string.Format(" /USERID {0}", SanitizeArgument(accountID, ' ', '\t'));
            if (printID != null)
                process.StartInfo.Arguments += string.Format(" /PIN {0}", SanitizeArgument(printID, ' ', '\t'));
            process.StartInfo.CreateNoWindow = true;
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.RedirectStandardError = true;
            process.Start();

            string loErrMsg;
            if (process.WaitForExit(120000))
            {
                string error = process.StandardError.ReadToEnd();
                if (!string.IsNullOrEmpty(error))
                {
                    Match match = Regex.Match(error, ":=(?<error>[^;]+);");
                    string msg = match?.Groups["error"]?.Value ?? string.Empty;
                    loErrMsg = msg.Trim();
                    throw new ApplicationException(loErrMsg.Length > 0 ? loErrMsg : error);
                }
            }
            else
            {
                Abort();
                throw new System.TimeoutException("The driver configuration process timed out.");
            }
        }

        /// <summary>
        /// Requests the PSVAgent service to temporarily grant the specifed print queue to be managed by the user.
        /// </summary>
        /// <param name="queueName">The queue name of the printer queue whose MANAGE_PRINTER permission is to be temporarily granted.</param>
        /// <param name="timeout">The timeout interval to grant the MANAGE_PRINTER permission.</param>
        public static bool RequestEnablePrinterManagement(string queueName, TimeSpan timeout)
        {
            //format : name, domain, queueName
            IpcMessageResponse response = IpcSender.SendMessage("PSVAgent", "EnablePrinterManagement", new string[]
            {
                Environment.UserName,
                Environment.UserDomainName,
                queueName
            }, null, timeout);
            if (response.Status != "OK")
                throw new ApplicationException(string.Format("Failed to enable printer management for \"{0}\".", queueName));

            return bool.Parse(response.Message[0]);
        }

        /// <summary>
        /// Request the disable the temporary grant of MANAGE_PRINTER permission for the user to the specified 
        /// printer queue previousy obtained by calling RequestEnablePrinterManagement.
        /// </summary>
        /// <param name="queueName">The printer queue to be returned back to read-only permission.</param>
        /// <param name="timeout">The maximum time for this request </param>
        public static void RequestDisablePrinterManagement(string queueName, TimeSpan timeout)
        {
            //format : name, domain, queueName
            IpcMessageResponse response = IpcSender.SendMessage("PSVAgent", "DisablePrinterManagement", new string[]
            {
                Environment.UserName,
                Environment.UserDomainName,
                queueName
            }, null, timeout);
            if (response.Status != "OK")
                throw new ApplicationException(string.Format("Failed to disable printer management for \"{0}\".", queueName));
        }

        /// <summary>
        /// Grant the MANAGE_PRINTER right to allow a printer's driver to be reconfigured
        /// by the user.
        /// </summary>
        /// <param name="userKey">User name to be granted permission.</param>
        /// <param name="queueName">Name of the printer queue</param>
        /// <returns>true if MANAGE_PRINTER was able to be granted, false otherwise.</returns>
        public static bool EnablePrinterManagement(string userKey, string queueName)
        {
            bool userRemoveGrant = true;
            try
            {
                if (!File.Exists(AppDomain.CurrentDomain.BaseDirectory + "\\SetACL.exe"))
                    throw new FileNotFoundException("Could not find SetACL.exe.  This file must reside in the PSVAgent directory.");

                //Search for MANAGE_PRINTER permission first
                Process process = new Process();
                process.StartInfo.FileName = AppDomain.CurrentDomain.BaseDirectory + "\\SetACL.exe";
                process.StartInfo.Arguments = string.Format("-ot prn -on \"{0}\" -actn list", SanitizeArgument(queueName));
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.RedirectStandardOutput = true;
                process.Start();
                System.Threading.Tasks.Task<string> listOutput = process.StandardOutput.ReadToEndAsync();
                if (process.WaitForExit(120000))
                {
                    string output = listOutput.Result;
                    if (output.IndexOf("SetACL finished successfully.") == -1)
                    {
                        Testing.Trace("Error in SetACL for queue " + queueName + " output :" + output);
                        throw new ApplicationException("SetACL failed to retrieve user rights.");
                    }
                    userRemoveGrant = output.IndexOf(string.Format(":{0},manage_printer,allow", userKey), StringComparison.CurrentCultureIgnoreCase) == -1;
                }
                else
                {
                    AbortSetACL();
                    throw new System.TimeoutException("SetACL process timed out.");
                }

                //Grant MANAGE_PRINTER permission if not exists
                if (userRemoveGrant)
                {
                    process = new Process();
                    process.StartInfo.FileName = AppDomain.CurrentDomain.BaseDirectory + "\\SetACL.exe";
                    process.StartInfo.Arguments = string.Format("-ot prn -on \"{0}\" -actn ace -ace \"n:{1};s:n;p:man_printer;m:grant\"", SanitizeArgument(queueName), SanitizeArgument(userKey, ';'));
                    process.StartInfo.CreateNoWindow = true;
                    process.StartInfo.UseShellExecute = false;
                    process.StartInfo.RedirectStandardOutput = true;
                    process.Start();
                    if (process.WaitForExit(120000))
                    {
                        string output = process.StandardOutput.ReadToEnd();
                        if (output.IndexOf("SetACL finished successfully.") == -1)
                        {
                            Testing.Trace("Error in SetACL for queue " + queueName + " output :" + output);
                            throw new ApplicationException("SetACL failed to retrieve user rights.");
                        }
                    }
                    else
                    {
                        AbortSetACL();
                        throw new System.TimeoutException("SetACL process timed out.");
                    }
                }
            }
            catch (Exception ex)
            {
                Testing.Trace("Error in EnablePrinterManagement : " + ex.Message + ex.StackTrace);
                userRemoveGrant = false;
            }
            return userRemoveGrant;
        }

        /// <summary>
        /// Revokes the MANAGE_PRINTER right to prevent a printer's driver from configured by the user.
        /// </summary>
        /// <param name="userKey">User to have permission revoked</param>
        /// <param name="queueName">Name of the printer queue</param>
        public static void DisablePrinterManagement(string userKey, string queueName)
        {
            try
            {
                if (!File.Exists(AppDomain.CurrentDomain.BaseDirectory + "\\SetACL.exe"))
                    throw new FileNotFoundException("Could not find SetACL.exe.  This file must reside in the PSVAgent directory.");
                Process process = new Process();
                process.StartInfo.FileName = AppDomain.CurrentDomain.BaseDirectory + "\\SetACL.exe";
                process.StartInfo.Arguments = string.Format("-ot prn -on \"{0}\" -actn ace -ace \"n:{1};s:n;p:man_printer;m:revoke\"", SanitizeArgument(queueName), SanitizeArgument(userKey, ';'));
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.RedirectStandardOutput = true;
                process.Start();
                if (process.WaitForExit(120000))
                {
                    string output = process.StandardOutput.ReadToEnd();
                    if (output.IndexOf("SetACL finished successfully.") == -1)
                    {
                        Testing.Trace("Error in SetACL for queue " + queueName + " output :" + output);
                        throw new ApplicationException("SetACL failed to retrieve user rights.");
                    }
                }
                else
                {
                    AbortSetACL();
                    throw new System.TimeoutException("SetACL process timed out.");
                }
            }
            catch (Exception ex)
            {
                Testing.Trace("Error occured in DisablePrinterManagement " + ex.Message + ex.StackTrace);
                throw;
            }
        }

        /// <summary>
        /// Returns the queue names of all printer queues that have drivers supporting auto-configuration.
        /// </summary>
        /// <param name="accountID">The account ID that must be supported, or null.</param>
        /// <param name="printID">The print ID that must be supported, or null.</param>
        /// <param name="mustSupportAutoConfig">True to only include printer queues with drivers that support
        /// the currently logged on user's account code/print code, or false to include any printer
        /// queue with a driver that SIDE supports.</param>
        public static List<string> GetSupportedPrinterQueueNames(string accountID, string printID, bool mustSupportAutoConfig, string[] queueNameFilter)
        {
            List<string> queueNames = new List<string>();
            foreach (SupportedPrinterQueue pq in GetSupportedPrinterQueues(accountID, printID, mustSupportAutoConfig, queueNameFilter))
            {
                queueNames.Add(pq["Name"]);
            }

            queueNames.Sort();
            return queueNames;
        }

        /// <summary>
        /// Returns all printer queues that have drivers that support SIDE.
        /// </summary>
        /// <param name="accountID">The account ID that must be supported, or null.</param>
        /// <param name="printID">The print ID that must be supported, or null.</param>
        /// <param name="mustSupportAutoConfig">True to only include printer queues with drivers that support
        /// the currently logged on user's account code/print code, or false to include any printer
        /// queue with a driver that SIDE supports.</param>
        public static List<SupportedPrinterQueue> GetSupportedPrinterQueues(string accountID, string printID, bool mustSupportAutoConfig, string[] queueNameFilter)
        {
            List<Dictionary<string, string>> pqs = new List<Dictionary<string, string>>(PQDPSetup.EnumPrintQueues());
            List<SupportedPrinterQueue> supportedPQs = new List<SupportedPrinterQueue>();
            UniqueValueList<string> supportedModels;
            Dictionary<string, SupportedDriver> supportedDrivers = GetSupportedDrivers(pqs, accountID, printID, mustSupportAutoConfig, out supportedModels);
            foreach (Dictionary<string, string> pq in pqs)
            {
                if (supportedDrivers.ContainsKey(pq["Printer Driver"]))
                {
                    if ((queueNameFilter == null) || (queueNameFilter.Length == 0) || (queueNameFilter.Contains(pq["Name"], StringComparison.CurrentCulture)))
                        supportedPQs.Add(new SupportedPrinterQueue(pq, supportedDrivers[pq["Printer Driver"]]));
                }
            }

            return supportedPQs;
        }

        /// <summary>
        /// Returns all models that SIDE supports as indicated by the models specified in
        /// DriverMan.csv file that bears our OK in the PreAutoConfig column.
        /// </summary>
        /// <param name="pqs">List of PrintQueue objects</param>
        /// <param name="accountID">ChargeLog or CostRecovery account code or null.</param>
        /// <param name="printID">Secure printing print code or null.</param>
        /// <returns>List of models</returns>
        public static UniqueValueList<string> GetSupportedModels(IEnumerable<Dictionary<string, string>> pqs, string accountID, string printID)
        {
            UniqueValueList<string> ret;
            GetSupportedDrivers(pqs, accountID, printID, false, out ret);
            return ret;
        }

        /// <summary>
        /// Goes through each printer queue and finds any driver that has a CSV entry in DriverMan.csv that
        /// has an OK listed in the PreAutoConfig column for that driver.
        /// </summary>
        /// <param name="pqs">List of PrintQueue objects retrieved from the system's WinSpool driver.</param>
        /// <param name="accountID">ChargeLog or CostRecovery account code or null.</param>
        /// <param name="printID">Secure printing print code or null.</param>
        /// <param name="mustSupportAutoConfig">True to only include drivers that can be auto-configured
        /// by SIDE with the given account ID and print ID.  False to return any driver that SIDE has
        /// in its internal list.</param>
        /// <param name="supportedModels">Returns a list of supported models as indicated by the driver's
        /// models in the OK PreAutoConfig column.</param>
        /// <returns>Returns a dictionary where the key is the driver name and the value is the SupportedDriver object.</returns>
        public static Dictionary<string, SupportedDriver> GetSupportedDrivers(IEnumerable<Dictionary<string, string>> pqs, string accountID, string printID, bool mustSupportAutoConfig, out UniqueValueList<string> supportedModels)
        {
            //Go through all of the OK's in the DriverMan.csv for every known driver.
            Dictionary<string, SupportedDriver> supportedDrivers = new Dictionary<string, SupportedDriver>(StringComparer.InvariantCultureIgnoreCase);
            supportedModels = new UniqueValueList<string>();

            if (accountID != null || printID != null || !mustSupportAutoConfig)
            {
                UniqueValueList<string> driverNames = GetDriverNames(new List<Dictionary<string, string>>(pqs));
                using (StreamReader reader = new StreamReader(AppDomain.CurrentDomain.BaseDirectory + "\\DriverMan.csv"))
                {
                    string header = reader.ReadLine();
                    if (!reader.EndOfStream)
                    {
                        //Count field indexes for enhanced OK checking
                        Dictionary<string, int> fieldIndexes = GetFieldIndexes(header);

                        //Start reading actual permissions
                        string row = reader.ReadLine();
                        while (row != null)
                        {
                            CheckDriverSupport(row, fieldIndexes, driverNames, supportedDrivers, supportedModels, accountID, printID, mustSupportAutoConfig);
                            row = reader.ReadLine();
                        }
                    }
                }

                //Manually add any driver names we know that are not included in the DriverMan.csv
                if (!mustSupportAutoConfig)
                {
                    foreach (string driverName in driverNames)
                    {
                        if (driverName.StartsWith("oki ", StringComparison.InvariantCultureIgnoreCase))
                        {
                            supportedDrivers[driverName] = new SupportedDriver(driverName, true, false, false, false);
                            supportedModels.Add("OKI");
                        }
                    }
                }
            }

            return supportedDrivers;
        }

        private static UniqueValueList<string> GetDriverNames(IEnumerable<Dictionary<string, string>> pqs)
        {
            UniqueValueList<string> driverNames = new UniqueValueList<string>();
            foreach (Dictionary<string, string> pq in pqs)
            {
                driverNames.Add(pq["Printer Driver"]);
            }
            return driverNames;
        }

        private static void CheckDriverSupport(string driverRow, Dictionary<string, int> fieldIndexes, UniqueValueList<string> driverNamesToCheck, Dictionary<string, SupportedDriver> supportedDrivers, UniqueValueList<string> supportedModels, string accountID, string printID, bool mustSupportAutoConfig)
        {

            string[] split = driverRow.Split(',');
            if (split.Length <= fieldIndexes["DateTested"])
                return;

            //Convenience labels, easier to read col names than split[number]
            string driver = split[fieldIndexes["Driver"]];
            string model = split[fieldIndexes["Model"]];
            string platform = split[fieldIndexes["Platform"]];
            string lang = split[fieldIndexes["Lang"]];
            bool supportsAccountCodeAutoConfig = string.Compare(split[fieldIndexes["AccountID"]], "OK", StringComparison.InvariantCultureIgnoreCase) == 0 && accountID != null;
            bool supportsPrintCodeAutoConfig = string.Compare(split[fieldIndexes["PrintID"]], "OK", StringComparison.InvariantCultureIgnoreCase) == 0 && printID != null;
            bool requiresAccountID = string.Compare(split[fieldIndexes["AccountID"]], "N/A", StringComparison.InvariantCultureIgnoreCase) != 0;
            bool requiresPrintID = string.Compare(split[fieldIndexes["PrintID"]], "N/A", StringComparison.InvariantCultureIgnoreCase) != 0;

            if (!driverNamesToCheck.Contains(driver, StringComparison.CurrentCultureIgnoreCase))
                return;

            //Must be on the OS platform or the driver has not been tested to SIDE's standards, no auto-config
            if (string.Compare(platform, WinProcess.OSPlatform.ToString(), StringComparison.InvariantCultureIgnoreCase) != 0)
                return;

            //Must be the same language or the driver has not been tested to SIDE's standards, no auto-config
            if (string.Compare(lang, Thread.CurrentThread.CurrentUICulture.ToString().Split('-')[0], StringComparison.InvariantCultureIgnoreCase) != 0)
                return;

            //Check advanced parameters
            if (mustSupportAutoConfig && !supportsAccountCodeAutoConfig && !supportsPrintCodeAutoConfig)
                return;

            supportedModels.Add(model);
            supportedDrivers[driver] = new SupportedDriver(driver, requiresAccountID, supportsAccountCodeAutoConfig, requiresPrintID, supportsPrintCodeAutoConfig);
            driverNamesToCheck.Remove(driver, StringComparison.CurrentCultureIgnoreCase);
        }

        //Counts the indexes of the field titles in the csv
        private static Dictionary<string, int> GetFieldIndexes(string headerRow)
        {
            Dictionary<string, int> ret = new Dictionary<string, int>();
            string[] split = headerRow.Split(',');
            for (int i = 0; i < split.Length; i++)
            {
                if (split[i] != string.Empty)
                    ret[split[i]] = i;
            }
            return ret;
        }

        //Removes quotes and the given characters so a value cannot break out of its command line argument
        private static string SanitizeArgument(string value, params char[] invalidChars)
        {
            if (value == null)
                return null;

            StringBuilder builder = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                if (c != '"' && Array.IndexOf(invalidChars, c) == -1)
                    builder.Append(c);
            }
            return builder.ToString();
        }

        private static bool IsRunning()
        {
            return Process.GetProcessesByName("DriverMan").Length > 0;
        }

        /// <summary>
        /// Terminates all active instances of DriverMan to stop DriverMan from hanging.
        /// </summary>
        public static void Abort()
        {
            Process[] processes = Process.GetProcessesByName("DriverMan");
            foreach (Process process in processes)
            {
                process.Kill();
            }
        }

        /// <summary>
        /// Terminates all active instances of SetACL to stop SetACL from hanging.
        /// </summary>
        public static void AbortSetACL()
        {
            Process[] processes = Process.GetProcessesByName("SetACL");
            foreach (Process process in processes)
            {
                process.Kill();
            }
        }
    }
}
