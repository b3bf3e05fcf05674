// Stand-in for the OutputManagement2 library: the client of the job-log web service that Output
// Management devices run (port 49629). That service's messages are not known here, so a call that
// would reach a device answers from a plain device stand-in's data instead: the files of the
// device's folder under the data directory (Data\Devices\<address>\, the folder the MFP
// stand-ins use; the install folder read from the registry value InstallLocation, as PsvConfig
// reads it). A device answers while its folder exists; JobLogs.xml is its job-log document (none:
// no entries), Login.txt its admin login as "name,password" (none: admin and the factory password
// 123456 that Models.OutputManagementDefaultPassword names; a client given no login uses it). The reading of a job-log document
// (dates, the entries of a logs XML) is done for real.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Web.Services.Protocols;
using System.Xml;
using Microsoft.Win32;

namespace OutputManagement2
{
    public class OutputManagementFault
    {
        public enum OutputManageFaultType
        {
            None = 0,
            noFault = None,
            LoginFailed,
            UnknownException
        }

        public OutputManagementFault(OutputManageFaultType faultType)
        {
            FaultType = faultType;
        }

        public OutputManageFaultType FaultType { get; private set; }

        public static bool IsLoginFault(OutputManageFaultType faultType)
        {
            return faultType == OutputManageFaultType.LoginFailed;
        }
    }

    public static class SoapExceptionUtil
    {
        /// <summary> A fault whose code or text speaks of login or authentication is a login fault. </summary>
        public static OutputManagementFault Translate(SoapException ex)
        {
            string text = (ex.Code != null ? ex.Code.Name : "") + " " + ex.Message;
            bool login = text.IndexOf("login", StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf("auth", StringComparison.OrdinalIgnoreCase) >= 0;
            return new OutputManagementFault(login ? OutputManagementFault.OutputManageFaultType.LoginFailed
                : OutputManagementFault.OutputManageFaultType.UnknownException);
        }
    }

    public class WebServiceClient
    {
        // a client that is given no login uses the devices' factory login
        public string loginName = Device.FactoryLogin[0];
        public string password = Device.FactoryLogin[1];
        public string port = "49629";
        public DateTime? dtRegisterTimeFilter;

        /// <summary>
        /// The device's job-log document, only the entries registered at or after
        /// dtRegisterTimeFilter when it is set. A refused login is a SOAP fault that speaks of it.
        /// </summary>
        public string GetLogs(string ipAddress)
        {
            string folder = Device.Folder(ipAddress);
            if (!Directory.Exists(folder))
                throw new WebException("Unable to connect to " + ipAddress + ":" + port, WebExceptionStatus.ConnectFailure);
            if (TestLogin(ipAddress, loginName, password) != OutputManagementFault.OutputManageFaultType.None)
                throw new SoapException("Login failed for " + loginName, SoapException.ClientFaultCode);

            string path = Path.Combine(folder, "JobLogs.xml");
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(File.Exists(path) ? File.ReadAllText(path) : "<JobLogs/>");
            if (dtRegisterTimeFilter.HasValue)
            {
                DateTime from = dtRegisterTimeFilter.Value.ToUniversalTime();
                List<XmlNode> older = new List<XmlNode>();
                foreach (XmlNode entry in doc.DocumentElement.ChildNodes)
                {
                    XmlNode time = entry.NodeType == XmlNodeType.Element ? entry.SelectSingleNode("RegisteredTime") : null;
                    if (time != null && XmlData.SchemaDateToUtc(time.InnerText) < from)
                        older.Add(entry);
                }
                foreach (XmlNode entry in older)
                    doc.DocumentElement.RemoveChild(entry);
            }
            return doc.OuterXml;
        }

        public static OutputManagementFault.OutputManageFaultType TestLogin(string ipAddress, string loginName, string password)
        {
            string folder = Device.Folder(ipAddress);
            if (!Directory.Exists(folder))
                return OutputManagementFault.OutputManageFaultType.UnknownException;
            string path = Path.Combine(folder, "Login.txt");
            string[] login = File.Exists(path) ? File.ReadAllText(path).Trim().Split(new char[] { ',' }, 2) : Device.FactoryLogin;
            return login.Length == 2 && login[0] == loginName && login[1] == password
                ? OutputManagementFault.OutputManageFaultType.None
                : OutputManagementFault.OutputManageFaultType.LoginFailed;
        }
    }

    /// <summary> Where the device stand-in keeps a device's data. </summary>
    static class Device
    {
        public static readonly string[] FactoryLogin = { "admin", "123456" };
        const string installKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\{BB14497F-0E1B-4E79-8B02-DEC377154856}";

        public static string Folder(string address)
        {
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (RegistryKey key = baseKey.OpenSubKey(installKey))
            {
                string install = key == null ? null : key.GetValue("InstallLocation") as string;
                return Path.Combine(install ?? "", "Data", "Devices", address);
            }
        }
    }

    public static class XmlData
    {
        public const string SCANJOB_TYPE = "Scan";

        /// <summary> The fields of a log entry, as ParseLogsXmlString names them. </summary>
        public static readonly string[] logItemNames =
        {
            "RegisteredTime", "DocumentName", "BasicInfo/Status", "BasicInfo/StartTime", "BasicInfo/FinishTime",
            "TotalPapers", "PrintedPages", "OriginalPages", "ColorMode/Item"
        };

        /// <summary> An xsd:dateTime as UTC; DateTime.MinValue when it cannot be read. </summary>
        public static DateTime SchemaDateToUtc(string value)
        {
            DateTime dt;
            return DateTime.TryParse(value, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out dt) ? dt : DateTime.MinValue;
        }

        public static string FormatAsDateTimeSchema(DateTime? value)
        {
            return value.HasValue ? XmlConvert.ToString(value.Value, XmlDateTimeSerializationMode.Utc) : string.Empty;
        }

        public static bool IsMono(string colorMode)
        {
            return colorMode != null && (colorMode.IndexOf("mono", StringComparison.OrdinalIgnoreCase) >= 0
                || colorMode.IndexOf("black", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// The entries (children of the document element) numbered from 0: each one's fields by
        /// path ("BasicInfo/StartTime"), its whole XML under "_XML_" and, for scan jobs, "_Type"
        /// SCANJOB_TYPE.
        /// </summary>
        public static SortedDictionary<int, Dictionary<string, string>> ParseLogsXmlString(string xml)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            SortedDictionary<int, Dictionary<string, string>> entries = new SortedDictionary<int, Dictionary<string, string>>();
            foreach (XmlNode node in doc.DocumentElement.ChildNodes)
            {
                if (node.NodeType != XmlNodeType.Element)
                    continue;
                Dictionary<string, string> fields = new Dictionary<string, string>();
                AddFields(node, "", fields);
                fields["_XML_"] = node.OuterXml;
                if (node.LocalName.IndexOf(SCANJOB_TYPE, StringComparison.OrdinalIgnoreCase) >= 0)
                    fields["_Type"] = SCANJOB_TYPE;
                entries[entries.Count] = fields;
            }
            return entries;
        }

        private static void AddFields(XmlNode node, string path, Dictionary<string, string> fields)
        {
            foreach (XmlNode child in node.ChildNodes)
            {
                if (child.NodeType != XmlNodeType.Element)
                    continue;
                string childPath = path + child.LocalName;
                bool hasElements = false;
                foreach (XmlNode n in child.ChildNodes)
                    hasElements |= n.NodeType == XmlNodeType.Element;
                if (hasElements)
                    AddFields(child, childPath + "/", fields);
                else
                    fields[childPath] = child.InnerText;
            }
        }
    }
}
