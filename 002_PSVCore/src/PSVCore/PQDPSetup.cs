/*
 * Reads and changes Windows printer configuration through the registry under Control\Print, either
 * on the local machine (Registry.LocalMachine) or through OpenRemoteBaseKey for a named computer.
 * The main enumeration path runs EnumPrintQueues, then GetPrintQueueProperties for each printer
 * subkey, then PortName2IpAddress. That last step tries three sources in order for the device
 * address: the Standard TCP/IP port key, the OKILPR RemoteHost key, and an address embedded in the
 * port name. The filtering enumerators (network-only, by model) are built on that path. Other
 * methods delete ports and printers, either by editing the registry around spooler
 * stop/start/restart calls or through PrintUIEntryW. They also set the spooler EventLog bitmask,
 * list directory children and enumerate installed drivers per environment. The only shared state
 * is static arrays of property names and column metadata.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Drawing.Printing;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices.ComTypes;
using System.Collections;
using System.Threading;
using Microsoft.Win32;

namespace PSVCore
{
    /// <summary>
    /// PrintEx Queue / Driver / Port Setup
    /// </summary>
    public  class PQDPSetup
    {
        private const string BaseSubKeyPrinters = "SYSTEM\\CurrentControlSet\\Control\\Print\\Printers";

        /// <summary>
        /// Dictionary keys used by GetPrintQueueProperties; the "IP Address" entry is computed from
        /// the port rather than read from the registry.
        /// </summary>
        public static string sQueueIpAddress = "IP Address";
        /// <summary>
        /// Added to a queue's dictionary only when a standard TCP/IP port supplied a PortNumber
        /// value.
        /// </summary>
        public static string sQueueTcpPort = "TCP Port";
        public static string sQueueIpAddressDb = "IP_Address";
        public static string sQueuePort = "Port";
        public static string sQueueDriver = "Printer Driver";
        /// <summary>
        /// Names read for each queue, in order; "Port" must stay before sQueueIpAddress because the
        /// address step reads the already-stored port value from the same dictionary.
        /// </summary>
        public static string[] aQueuePropertyNames = new string[] {
            "Name",
            sQueuePort, 
            sQueueDriver, 
            "Share Name", 
            "Status", sQueueIpAddress};

        /// <summary>
        /// Parallel to aQueuePropertyNames: entry i gives the data type of column i, so "Status"
        /// (index 4) is INT and all others are STRING.
        /// </summary>
        public static DType[] aQueuePropertyDataType = new DType[] {
            DType.STRING,
            DType.STRING, 
            DType.STRING, 
            DType.STRING, 
            DType.INT, 
            DType.STRING};
        
        /// <summary>
        /// Also parallel to aQueuePropertyNames: "Name" gets width 250 and "Status" width 50; any
        /// column added must be added to all three arrays at the same index.
        /// </summary>
        public static int[] aQueuePropertyWidth = new int[] {
            250,
            200, 
            200, 
            100, 
            50, 
            100 };

        /// <summary>
        /// Registry value names read by PrintersList(string); unlike aQueuePropertyNames it has no
        /// "Name" entry.
        /// </summary>
        private static string[] aRegNames = new string[] {
            "Port",
            "Printer Driver",
            "Status",
            "Share Name" };

        /// <summary>
        /// Flattened view of one queue returned by EnumPrintQueues(string[]); model holds the
        /// element of the models filter that matched the driver, or null when no filter was given.
        /// </summary>
        public class PrintQueue
        {
            public string name;
            public string driver;
            public string address;
            public string port;
            public string model;
        }

        /// <summary>
        /// Search print queue by [list] of models
        /// 
        /// If models == null, list all queues.
        /// </summary>
        /// <param name="models"></param>
        /// <returns></returns>
        public static IEnumerable<PrintQueue> EnumPrintQueues(string[] models)
        {
            // Reuses the dictionary enumeration and keeps a queue when its driver contains any
            // requested model, compared case-insensitively with the current culture; with models
            // == null MatchValue returns null but the check below lets every queue through.
            foreach (Dictionary<string, string> pq in PQDPSetup.EnumPrintQueues())
            {
                string driver = PQDPSetup.GetVal(pq, PQDPSetup.sQueueDriver);
                string model = PQDPSetup.MatchValue(models, driver);
                if ((models != null) && (model == null))
                    continue;
                yield return new PrintQueue()
                {
                    name = PQDPSetup.GetVal(pq, "Name"),
                    driver = driver,
                    address = PQDPSetup.GetVal(pq, PQDPSetup.sQueueIpAddress),
                    port = PQDPSetup.GetVal(pq, PQDPSetup.sQueuePort),
                    model = model
               };
            }
        }

        #region Enums

        /// <summary>
        /// Return local host print queues
        /// </summary>
        /// <returns></returns>
        public static IEnumerable<Dictionary<string, string>> EnumPrintQueues()
        {
            // Lazy iterator: the Printers key stays open while the caller consumes results, and
            // the finally block closes it when enumeration ends or the enumerator is disposed.
            string sSubKeyPrinters = "SYSTEM\\CurrentControlSet\\Control\\Print\\Printers" ;
            RegistryKey rkPrinters = null;
            try
            {
                rkPrinters = Registry.LocalMachine.OpenSubKey(sSubKeyPrinters);
                if (rkPrinters == null)
                    yield break;
                foreach (string sPrinter in rkPrinters.GetSubKeyNames())
                {
                    // Each printer subkey is reopened by name inside GetPrintQueueProperties;
                    // queues it rejects (no values, no port, or a port name starting with "TS")
                    // come back as null and are skipped.
                    Dictionary<string, string> h = GetPrintQueueProperties(sPrinter);
                    if (h == null)
                        continue;
                    yield return h;
                }
            }
            finally
            {
                if (rkPrinters != null)
                    rkPrinters.Close();
            }
        }

        /// <summary>
        /// Return print queues with ip address
        /// </summary>
        /// <returns></returns>
        public static IEnumerable<Dictionary<string, string>> EnumNetworkPrinters()
        {
            foreach (Dictionary<string, string> pq in PQDPSetup.EnumPrintQueues())
            {
                // Indexing is safe because GetPrintQueueProperties stores every name in
                // aQueuePropertyNames; the value is null or empty when no address could be
                // resolved.
                string ipAddress = pq[sQueueIpAddress];
                if (String.IsNullOrEmpty(ipAddress))
                    continue;
                yield return pq;
            }
        }
        /// <summary>
        /// Return print queues with ip address and driver model
        /// </summary>
        /// <returns></returns>
        public static IEnumerable<Dictionary<string, string>> EnumNetworkPrinters(IEnumerable<string> models)
        {
             // Each queue is yielded at most once: the inner loop breaks after the first model
             // that occurs in the driver name, ignoring case with the invariant culture.
             foreach (Dictionary<string, string> pq in PQDPSetup.EnumNetworkPrinters())
             {
                 string driver = pq[PQDPSetup.sQueueDriver];
                 foreach (string model in models)
                     if (driver.IndexOf(model, StringComparison.InvariantCultureIgnoreCase) >= 0)
                     {
                         yield return pq;
                         break;
                     }
             }
        }

        /// <summary>
        /// Return properties of one named printqueue
        /// </summary>
        /// <param name="printQueueName">example. "Queue$Host"</param>
        /// <returns>collection of properties</returns>
        public static Dictionary<string, string> GetPrintQueueProperties(string printQueueName)
        {
            string sSubKeyPrinters = "SYSTEM\\CurrentControlSet\\Control\\Print\\Printers";
            // Only the local machine is read here; the queue name is appended as a subkey path
            // segment.
            RegistryKey rkPrinters = Registry.LocalMachine.OpenSubKey(sSubKeyPrinters + "\\" + printQueueName);
            if (rkPrinters == null)
                return null;
            try
            {
                if (rkPrinters.ValueCount == 0) // --- skip
                    return null;
                string portName = (string)rkPrinters.GetValue(sQueuePort);
                // A queue without a Port value, or whose port name starts with "TS", is treated
                // like an empty key and returns null.
                if (String.IsNullOrEmpty(portName) || portName.StartsWith("TS")) // -- skip
                    return null;
                Dictionary<string, string> h = new Dictionary<string, string>();
                foreach (string sRegName in aQueuePropertyNames)
                {
                    string tcpPort = null;
                    // Ordinary names are read with Convert.ToString, so a missing registry value
                    // becomes an empty string. The address entry instead calls PortName2IpAddress
                    // with the port already stored, and it may stay null.
                    h[sRegName] = sRegName == sQueueIpAddress ? h[sRegName] = PortName2IpAddress(printQueueName, h[sQueuePort], out tcpPort) : Convert.ToString(rkPrinters.GetValue(sRegName));
                    if (!String.IsNullOrEmpty(tcpPort))
                        h[sQueueTcpPort] = tcpPort;
                }
                return h;
            }
            finally
            {
                rkPrinters.Close();
            }
        }

        #endregion
        #region Enums OLD

        /// <summary>
        /// Enum local printqueues
        /// </summary>
        /// <returns></returns>
        public static Hashtable PrintersList()
        {
            // Older local enumeration that returns a Hashtable keyed by printer subkey name; each
            // value is another Hashtable of properties plus "IPAddress" and, when known,
            // "PortNumber".
            string sSubKeyPrinters = "SYSTEM\\CurrentControlSet\\Control\\Print\\Printers";
            RegistryKey rkPrinters = null;
            RegistryKey rkPrinter = null;
            Hashtable ht = new Hashtable();

            bool bWrongPrinter = false;

            //Open into Printers Registry and get names of installed printers
            rkPrinters = Registry.LocalMachine.OpenSubKey(sSubKeyPrinters);

            foreach (string sPrinter in rkPrinters.GetSubKeyNames())
            {
                Hashtable hti = new Hashtable();
                rkPrinter = Registry.LocalMachine.OpenSubKey(sSubKeyPrinters + "\\" + sPrinter);

                try
                {
                    //Skip printer (its mean printer use TS port or maybe empty record)
                    if (rkPrinter.ValueCount == 0)
                        bWrongPrinter = true;
                    // bWrongPrinter marks a key with no values so it is left out of the result; it
                    // is cleared after each printer so the next one starts unflagged.
                    if (!bWrongPrinter)
                    {
                        //Get printer properties
                        string sPropertyList = "Port,Printer Driver,Status,Share Name,Name"; //Name must be last!

                        foreach (string sPropertyName in sPropertyList.Split(','))
                        {
                            string sPropertyValue = Convert.ToString(rkPrinter.GetValue(sPropertyName));

                            hti[sPropertyName] = sPropertyValue;
                        }
                        //Get IP and Port number
                        string portNumber;
                        // Only the Standard TCP/IP port key is consulted here; other port kinds
                        // leave "IPAddress" null and "PortNumber" absent.
                        hti["IPAddress"] =
                            PrinterAddressByPort(Convert.ToString(hti["Port"]), out portNumber);
                        if (!String.IsNullOrEmpty(portNumber))
                            hti["PortNumber"] = portNumber;

                        //Add printer to output hashtable
                        ht[sPrinter] = hti;
                    }
                    bWrongPrinter = false;
                }
                finally
                {
                    rkPrinter.Close();
                }
            }

            rkPrinters.Close();

            return ht;
        }

        /// <summary>
        /// Enum printer queues
        /// </summary>
        /// <param name="computer"></param>
        /// <returns></returns>
        public static IEnumerable<string> EnumPrinterQueues(string computer)
        {
            string sSubKeyPrinters = "SYSTEM\\CurrentControlSet\\Control\\Print\\Printers";
            RegistryKey rkPrinters = null;
            try
            {
                // Lists printer subkey names on the given computer without reading their values;
                // like EnumPrintQueues, the key is held open until enumeration finishes.
                rkPrinters = RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, computer).OpenSubKey(sSubKeyPrinters);
                foreach (string sPrinter in rkPrinters.GetSubKeyNames())
                {
                    yield return sPrinter;
                }
            }
            finally
            {
                if (rkPrinters != null)
                    rkPrinters.Close();
            }
        }
        /// <summary>
        /// Get queue properties (OLD!)
        /// </summary>
        /// <param name="computer"></param>
        /// <param name="printqueue"></param>
        /// <param name="aNames"></param>
        /// <returns></returns>
        public static Dictionary<string, object> PrinterQueueProperties(string computer, string printqueue, string[] aNames)
        {
            string sSubKeyPrinters = "SYSTEM\\CurrentControlSet\\Control\\Print\\Printers";
            RegistryKey rkPrinters = null;
            try
            {
                // Returns the raw registry objects for the requested names, so types follow the
                // registry (for example Status as an int), and null when the queue key is missing
                // or has no values.
                rkPrinters = RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, computer).OpenSubKey(sSubKeyPrinters + "\\" + printqueue);
                if (rkPrinters == null)
                    return null;
                if (rkPrinters.ValueCount == 0)
                    return null;
                Dictionary<string, object> h = new Dictionary<string, object>();
                foreach (string sRegName in aNames)
                    h[sRegName] = rkPrinters.GetValue(sRegName);
                string portName;
                // The address is looked up only when "Port" was among the requested names: "IP_"
                // ports go to the remote TCP/IP port key and "OKILPR" ports to the remote
                // RemoteHost key, both matched case-insensitively by prefix.
                if (h.ContainsKey("Port"))
                {
                    portName = h["Port"].ToString();
                    if (portName.StartsWith("IP_", StringComparison.InvariantCultureIgnoreCase))
                        h["IPAddress"] = PrinterAddressByPort(computer, Convert.ToString(h["Port"]));
                    else if (portName.StartsWith("OKILPR", StringComparison.InvariantCultureIgnoreCase))
                        h["IPAddress"] = PrinterAddressByOKILPR(computer, printqueue);
                }
                return h;
            }
            finally
            {
                if (rkPrinters != null)
                    rkPrinters.Close();
            }
        }
        /// <summary>
        /// Get queue properties (OLD!)
        /// </summary>
        /// <param name="computer"></param>
        /// <param name="printqueue"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        public static object PrinterQueueValue(string computer, string printqueue, string name)
        {
            string sSubKeyPrinters = "SYSTEM\\CurrentControlSet\\Control\\Print\\Printers";
            RegistryKey rkPrinters = null;
            try
            {
                // Single-value form of PrinterQueueProperties; returns null when the key is
                // missing, holds no values, or lacks the named value.
                rkPrinters = RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, computer).OpenSubKey(sSubKeyPrinters + "\\" + printqueue);
                if (rkPrinters == null)
                    return null;
                if (rkPrinters.ValueCount == 0)
                    return null;
                return rkPrinters.GetValue(name);
            }
            finally
            {
                if (rkPrinters != null)
                    rkPrinters.Close();
            }
        }

        /// <summary>
        /// Check if it paused or waiting for resume
        /// </summary>
        /// <param name="computer"></param>
        /// <param name="printerqueue"></param>
        /// <returns></returns>
        public static bool? PrinterQueuePaused(string computer, string printerqueue)
        {
            // The Status value is cast to int and its lowest bit decides the answer: Status 1 or 3
            // gives true, 0 or 2 gives false; null means the value could not be read.
            object o = PrinterQueueValue(computer, printerqueue, "Status");
            return o == null ? (bool?)null : (int)o % 2 == 1;
        }

        /// <summary>
        /// Enum printqueues for specific computer
        /// Extended properties (from Registry)
        /// </summary>
        /// <param name="computer"></param>
        /// <returns></returns>
        public static Hashtable PrintersList(string computer)
        {
            // Same shape as PrintersList() but for any computer; an empty name makes
            // OpenRemoteBaseKey open the local machine.
            string sSubKeyPrinters = "SYSTEM\\CurrentControlSet\\Control\\Print\\Printers";
            RegistryKey rkPrinters = null;
            RegistryKey rkPrinter = null;
            Hashtable ht = new Hashtable();

            bool bWrongPrinter = false;

            //Open into Printers Registry and get names of installed printers
            if (computer == "")
            {
                computer = string.Empty;
            }
            rkPrinters = RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, computer).OpenSubKey(sSubKeyPrinters);

            // The base key is reopened for every printer, and each printer key is closed at the
            // end of its own iteration.
            foreach (string sPrinter in rkPrinters.GetSubKeyNames())
            {
                Hashtable hti = new Hashtable();

                rkPrinter = RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, computer).OpenSubKey(sSubKeyPrinters + "\\" + sPrinter);

                //Skip printer (its mean printer use TS port or maybe empty record)
                if (rkPrinter.ValueCount == 0)
                    bWrongPrinter = true;
                if (!bWrongPrinter)
                {
                    //Get printer properties
                    foreach (string sPropertyName in aRegNames)
                    {
                        string sPropertyValue = Convert.ToString(rkPrinter.GetValue(sPropertyName));

                        hti[sPropertyName] = sPropertyValue;
                    }
                    //Get IP and Port number
                    if (RegMatch(Convert.ToString(hti["Port"]), "IP_.*"))
                        hti["IPAddress"] = PrinterAddressByPort(computer, Convert.ToString(hti["Port"]));
                    else if (RegMatch(Convert.ToString(hti["Port"]), "OKILPR.*"))
                        hti["IPAddress"] = PrinterAddressByOKILPR(computer, sPrinter);
                    else
                        hti["IPAddress"] = "";


                    //Add printer to output hashtable
                    ht[sPrinter] = hti;
                }
                bWrongPrinter = false;
                rkPrinter.Close();
            }

            rkPrinters.Close();

            return ht;
        }

        #endregion
        #region Print queues/drivers/ports

        /// <summary>
        /// Delete Port (disable Spooler)
        /// </summary>
        /// <param name="computer"></param>
        /// <param name="PortName"></param>
        public static void PortDelete(string computer, string PortName)
        {
            // Port settings for the standard TCP/IP monitor live under this key, one subkey per
            // port name, which is appended directly.
            string sRegPathStandardTCPPorts = @"SYSTEM\CurrentControlSet\Control\Print\Monitors\Standard TCP/IP Port\Ports\";

            if (computer == "")
                computer = string.Empty;

            //Stop spool service
            if (RemoteWinService.ServiceStop(computer, "Spooler"))
                Thread.Sleep(500);

            try
            {
                //Delete port specified by PortName
                RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, computer).DeleteSubKeyTree(sRegPathStandardTCPPorts + PortName);
            }
            finally
            {
                //Start spool service
                if (RemoteWinService.ServiceStart(computer, "Spooler"))
                    Thread.Sleep(500);
            }
        }

        /// <summary>
        /// Returns exitcode
        /// </summary>
        /// <param name="computer"></param>
        /// <param name="PrinterName"></param>
        public static int PrinterDelete(string computer, string PrinterName)
        {
            // The command becomes " /q /dl /c \\computer /n "PrinterName"", with the name in
            // double quotes (character 0x22) so names containing spaces stay one argument; an
            // empty computer drops the /c part so the local machine is used.
            string sComputerName = null;
            if (computer != "")
                sComputerName = "/c \\\\" + computer;
            else
                sComputerName = "";
            return PrintUIExec(" /q /dl " + sComputerName + " /n " + '\u0022' + PrinterName + '\u0022');
        }

        /// <summary>
        /// Deletes the printer's registry subtree directly without going through printui, then
        /// restarts the spooler; the restart comes after the deletion.
        /// </summary>
        public static void PritnerForceDelete(string Computer, String PrinterName)
        {
            string sSubKeyPrinters = @"SYSTEM\CurrentControlSet\Control\Print\Printers\";

            if (Computer == "")
                Computer = string.Empty;

            RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, Computer).DeleteSubKeyTree(sSubKeyPrinters + PrinterName);
            if (RemoteWinService.ServiceRestart(Computer, "Spooler"))
                Thread.Sleep(500);
        }

        #endregion
        #region Misc


        /// <summary>
        /// Imported with a byte array parameter, so the caller passes already-encoded UTF-16 bytes
        /// and the marshaller does no string conversion.
        /// </summary>
        [DllImport("printui", EntryPoint = "PrintUIEntryW", CharSet = CharSet.Ansi, SetLastError = true, ExactSpelling = true)]
        private static extern int printui(int hWnd, int hInst, byte[] lpszCmdLine, int nCmdShow);

        /// <summary>
        /// Execute printui.dll command line
        /// </summary>
        /// <param name="Command"></param>
        /// <returns></returns>
        public static int PrintUIExec(string Command)
        {
            // PrintUIEntryW expects unicode so need to append unicode marker \0
            byte[] bytes = Encoding.Unicode.GetBytes(Command);
            // GetUpperBound is Length - 1, so the new array is two bytes longer than the encoded
            // command. For example, "ab" encodes to 4 bytes, giving a 6-byte array whose last two
            // bytes stay zero after the copy.
            int iNewLength = bytes.GetUpperBound(0);
            byte[] bytes2 = new byte[iNewLength + 2 + 1];

            if (bytes != null)
                Array.Copy(bytes, bytes2, Math.Min(bytes.Length, bytes2.Length));
            bytes = bytes2;
            // Append Unicode terminator
            bytes[iNewLength] = 0;

            int iResult = 0;

            // The window handle, instance and show-command arguments are all passed as 0; the
            // return value is handed back to the caller unchanged as the exit code.
            iResult = printui(0, 0, bytes, 0);

            return iResult;
        }

        /// <summary>
        /// Spooler restart for remote computer
        /// </summary>
        /// <param name="computer"></param>
        public static void SpoolRestart(string computer)
        {
            // Waits 500 ms only when RemoteWinService.ServiceRestart reports true.
            if (RemoteWinService.ServiceRestart(computer, "Spooler"))
                Thread.Sleep(500);
        }

        /// <summary>
        /// Check if logging of print job is On
        /// </summary>
        /// <param name="iLogging"></param>
        /// <returns></returns>
        public static bool IsLoggingEnabled(uint iLogging)
        {
            // Tests the bit with value 4: a mask of 5 gives true, while 3 gives false.
            return ((iLogging & 4) != 0);
        }
        /// <summary>
        /// Logging Registry Path
        /// </summary>
        private const string PrintLogRegPath = @"SYSTEM\CurrentControlSet\Control\Print\Providers";
        /// <summary>
        /// Get Eventlog levels
        /// </summary>
        /// <param name="computer"></param>
        /// <returns></returns>
        public static uint GetLogging(string computer)
        {
            // Reads the "EventLog" value under the Print\Providers key and casts it to uint; an
            // empty computer name is passed for the local machine.
            return (uint)RegistryUtility.GetValue(computer, RegistryUtility.HKEY_LOCAL_MACHINE, PrintLogRegPath, "EventLog", RegistryBitVersion.Default);
        }        
        /// <summary>
        /// Set Eventlog levels
        /// </summary>
        /// <param name="computer"></param>
        /// <param name="BitMask"></param>
        public static void SetLogging(string computer, uint BitMask)
        {
            // The mask is written as REG_DWORD, and the spooler is restarted afterwards.
            RegistryUtility.SetValue(computer, 
                RegistryUtility.HKEY_LOCAL_MACHINE, 
                PrintLogRegPath, 
                RegistryBitVersion.Default,
                "EventLog", RegistryDataType.REG_DWORD, BitMask);
            RemoteWinService.ServiceRestart(computer, "Spooler");
        }
        /// <summary>
        /// Enable windows print job log
        /// </summary>
        /// <returns></returns>
        public static bool EnableWinJobLog()
        {
            // Works on the local machine only. It returns false without writing when the bit with
            // value 4 is already set; otherwise it writes the old mask with that bit added (1
            // becomes 5) and logs the value read back.
            uint iLogging = GetLogging("");
            TraceUtil.InstanceLogTrace("EnableWinJobLog: Before=" + iLogging);
            if (IsLoggingEnabled(iLogging))
                return false;
            uint iLoggingNew = iLogging | 4; // Add 3rd bit
            SetLogging("", iLoggingNew);
            uint iLoggingAfter = GetLogging("");
            TraceUtil.InstanceLogTrace("EnableWinJobLog: After=" + iLoggingAfter);
            return true;
        }

        /// <summary>
        /// Return value by name or null if missing
        /// </summary>
        /// <param name="d"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        public static string GetVal(Dictionary<string, string> d, string name)
        {
            // Lets callers read optional keys, such as "TCP Port", without a KeyNotFoundException.
            if (!d.ContainsKey(name))
                return null;
            return d[name];
        }

        /// <summary>
        /// Return first of values contained in value (case insensitive)
        /// </summary>
        /// <param name="values"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public static string MatchValue(string[] values, string value)
        {
            // Returns the first element of values, in array order, that occurs inside value
            // ignoring case. For values {"C5", "C53"} and value "X C532", "C5" wins because it
            // comes first; a null array or an empty value gives null.
            if (values == null || String.IsNullOrEmpty(value))
                return null;
            foreach (string v in values)
                if (value.IndexOf(v, StringComparison.CurrentCultureIgnoreCase) >= 0)
                    return v;
            return null;
        }

        #endregion
        #region For specific printqueue

        /// <summary>
        /// Find printer address by queue port (standard TCP/IP, OKI LPR or \\IP\ port)
        /// </summary>
        /// <param name="sQueue"></param>
        /// <param name="sPort"></param>
        /// <param name="portNumber"></param>
        /// <returns></returns>
        public static string PortName2IpAddress(string sQueue, string sPort, out string portNumber)
        {
            // portNumber is set only by the TCP/IP port lookup; on the OKILPR and embedded-address
            // paths it stays null.
            Match m = null;
            string address = PrinterAddressByPort(sPort, out portNumber);
            if (!String.IsNullOrEmpty(address))
                return address;
            // Falls back to the LPR utility's RemoteHost key, which is looked up by queue name
            // rather than by port name.
            if (RegMatch(sPort, "OKILPR.*"))
                return PrinterAddressByOKILPR(sQueue);
            // Last resort: the port name must contain a backslash, four dot-separated numbers each
            // in 0..255, and another backslash. The matched text, with its enclosing backslashes,
            // is then passed through RemoveLeading and RemoveTrailing with the backslash
            // character.
            if ((m = Regex.Match(sPort, @"\\\b(25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)\.(25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)\.(25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)\.(25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)\b\\")).Success)
                return m.Value.RemoveLeading('\\').RemoveTrailing('\\');
            return null;
        }

        /// <summary>
        /// Find printer IP address by port name
        /// </summary>
        /// <param name="computer"></param>
        /// <param name="PortName"></param>
        /// <returns></returns>
        public static string PrinterAddressByPort(string computer, string PortName)
        {
            string sRegPathStandardTCPPorts = @"SYSTEM\CurrentControlSet\Control\Print\Monitors\Standard TCP/IP Port\Ports\";
            RegistryKey rkPort = null;
            string tcpIpAddress = null; 

            if (computer == "")
                computer = string.Empty;

            // Remote variant: reads only "IPAddress", not HostName or PortNumber.
            rkPort = RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, computer).OpenSubKey(sRegPathStandardTCPPorts + PortName);
            tcpIpAddress = rkPort.GetValue("IPAddress").ToString();
            rkPort.Close();
            return tcpIpAddress;
        }

        /// <summary>
        /// For local host
        /// </summary>
        /// <param name="PortName"></param>
        /// <returns></returns>
        public static string PrinterAddressByPort(string PortName, out string portNumber)
        {
            portNumber = null;
            // A null or empty port name returns null before any registry access, leaving
            // portNumber null.
            if (String.IsNullOrEmpty(PortName))
                return null;
            try
            {
                string sRegPathStandardTCPPorts = @"SYSTEM\CurrentControlSet\Control\Print\Monitors\Standard TCP/IP Port\Ports\";
                RegistryKey rkPort = Registry.LocalMachine.OpenSubKey(sRegPathStandardTCPPorts + PortName);
                if (rkPort == null)
                    return null;
                string IPAddress = rkPort.GetValue("IPAddress").ToString();
                string hostName = rkPort.GetValue("HostName").ToString();
                portNumber = rkPort.GetValue("PortNumber").ToString();
                rkPort.Close();
                // The IPAddress value is preferred, and HostName is used when it is empty. The
                // catch below turns any failure, such as a missing value whose ToString would
                // throw, into a null result.
                return String.IsNullOrEmpty(IPAddress) ? hostName : IPAddress;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// For local host
        /// </summary>
        /// <param name="PrinterName"></param>
        /// <returns></returns>
        public static string PrinterAddressByOKILPR(string PrinterName)
        {
            string sRegPathLPR = @"SOFTWARE\Okidata\OKI LPR Utility\RemoteHost\";
            RegistryKey rkPort = null;
            string sIpAddress = null;

            rkPort = Registry.LocalMachine.OpenSubKey(sRegPathLPR + PrinterName);
            if (rkPort == null)
                return null;
            // Convert.ToString turns a missing value into an empty string, so an empty IPAddress
            // falls back to HostName; if both are missing the result is an empty string.
            sIpAddress = Convert.ToString(rkPort.GetValue("IPAddress"));
            if (sIpAddress == null || sIpAddress == "")
                sIpAddress = Convert.ToString(rkPort.GetValue("HostName"));

            rkPort.Close();
            return sIpAddress;
        }

        /// <summary>
        /// For remote computer
        /// </summary>
        /// <param name="computer"></param>
        /// <param name="PrinterName"></param>
        /// <returns></returns>
        public static string PrinterAddressByOKILPR(string computer, string PrinterName)
        {
            string sRegPathLPR = @"SOFTWARE\Okidata\OKI LPR Utility\RemoteHost\";
            RegistryKey rkPort = null;
            string sIpAddress = null;

            if (computer == "")
                computer = string.Empty;

            // Remote variant without the HostName fallback; it reads IPAddress from the key named
            // after the printer.
            rkPort = RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, computer).OpenSubKey(sRegPathLPR + PrinterName);
            sIpAddress = rkPort.GetValue("IPAddress").ToString();
            rkPort.Close();
            return sIpAddress;
        }
        #endregion

        #region Active Directory

        /// <summary>
        /// Get DirectoryEntry
        /// </summary>
        /// <param name="Domain"></param>
        /// <returns></returns>
        public static Hashtable ADBrowse(string Domain)
        {
            // Uses the WinNT provider and returns a Hashtable that maps each child entry's Name to
            // its Path; the result is built from rootEntry.Children.
            DirectoryEntry rootEntry = new DirectoryEntry("WinNT://" + Domain);
            DirectorySearcher searcher = new DirectorySearcher(rootEntry);
            Hashtable de = new Hashtable();

            searcher.Filter = "(objectclass = *)";

            foreach (DirectoryEntry entity in rootEntry.Children)
                de[entity.Name.ToString()] = entity.Path;
            return de;
        }

        #endregion

        #region Regex misc

        /// <summary>
        /// Builds a new case-insensitive Regex on each call; the pattern is not anchored, so a
        /// match anywhere in Sample counts.
        /// </summary>
        public static bool RegMatch(string Sample, string Pattern)
        {
            //http://msdn2.microsoft.com/en-us/library/ewy2t5e0.aspx
            Regex rx = new Regex(Pattern, RegexOptions.IgnoreCase);
            Match m = rx.Match(Sample);
            return m.Success;
        }
        #endregion

        #region Drivers

        /// <summary>
        /// One installed driver: its subkey name and the environment key name it was found under,
        /// such as "Windows x64".
        /// </summary>
        public class DriverInfo
        {
            public string name;
            public string arch;
        }

        /// <summary>
        /// Enum drivers
        /// </summary>
        /// <param name="Computer"></param>
        /// <param name="manufacturer"></param>
        /// <returns></returns>
        public static IEnumerable<DriverInfo> EnumDrivers(string Computer, string manufacturer)
        {
            string sSubKey="SYSTEM\\CurrentControlSet\\Control\\Print\\Environments\\";
            // Each environment name is probed in this order; environments with no Drivers key or
            // no groups are skipped.
            string[] aEnv = new string[] {"Windows 4.0", "Windows NT x86", "Windows IA64", "Windows NT Alpha_AXP", "Windows x64"};
            string envName = null;
            RegistryKey rkDrivers;

            if (String.IsNullOrEmpty(Computer))
                Computer = string.Empty;

            foreach (string env in aEnv)
            {
                envName = env;
                // An empty computer name opens the local registry; the base key is reopened for
                // every level of the walk Drivers\<group>\<driver>.
                rkDrivers = RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, Computer).OpenSubKey(sSubKey + envName + "\\Drivers\\");

                if (rkDrivers == null)
                    continue;

                string[] aDriverGroups = rkDrivers.GetSubKeyNames();

                if (aDriverGroups.Length == 0)
                    continue;

                foreach (string sGroup in aDriverGroups)
                {
                    RegistryKey rkDriverGroup = RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, Computer).OpenSubKey(sSubKey + envName + "\\Drivers\\" + sGroup + "\\");
                    string[] aDrivers = rkDriverGroup.GetSubKeyNames();

                    if (aDrivers.Length <= 0)
                    {
                        rkDriverGroup.Close();
                        continue;
                    }

                    foreach (string sDriver in aDrivers)
                    {
                        RegistryKey rkDriver = RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, Computer).OpenSubKey(sSubKey + envName + "\\Drivers\\" + sGroup + "\\" + sDriver + "\\");
                        string sManufacturer = (string)rkDriver.GetValue("Manufacturer");
                        // A null manufacturer lists every driver; otherwise the driver's
                        // Manufacturer value must equal it ignoring case.
                        if ((manufacturer != null)
                            && (String.Compare(sManufacturer, manufacturer, true) != 0))
                        {
                            rkDriver.Close();
                            continue;
                        }
                        // Lazy iterator: the current driver key stays open while the caller
                        // handles the yielded item and is closed when enumeration resumes.
                        yield return new DriverInfo() 
                        {
                            name = sDriver,
                            arch = envName
                        };
                        rkDriver.Close();
                    }

                    rkDriverGroup.Close();
                }

                rkDrivers.Close();
            }

        }

        /// <summary>
        /// Get local Oki drivers
        /// </summary>
        /// <returns></returns>
        public static SortedDictionary<string, DriverInfo> LocalOkiDrivers()
        {
            var hDrivers = new SortedDictionary<string, DriverInfo>();
            // Drivers are keyed by name, so a driver present in several environments keeps the
            // entry from the last environment in EnumDrivers' order; for example, one found under
            // both "Windows NT x86" and "Windows x64" ends up with arch "Windows x64".
            foreach (DriverInfo di in EnumDrivers(null, "OKI"))
                 hDrivers[di.name] = di;
            return hDrivers;
        }

        #endregion

    }
}
