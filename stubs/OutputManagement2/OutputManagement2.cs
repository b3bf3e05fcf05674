// Stand-in for the OutputManagement2 library: the client of the job-log web service that Output
// Management devices run (port 49629). That service's messages are not known here, so the calls
// that would reach a device fail with NotSupportedException; the reading of a job-log document
// (dates, the entries of a logs XML) is done for real.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Web.Services.Protocols;
using System.Xml;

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
        public string loginName;
        public string password;
        public string port;
        public DateTime? dtRegisterTimeFilter;

        public string GetLogs(string ipAddress)
        {
            throw new NotSupportedException("The job-log web service of " + ipAddress + " cannot be reached: its client is not available here.");
        }

        public static OutputManagementFault.OutputManageFaultType TestLogin(string ipAddress, string loginName, string password)
        {
            throw new NotSupportedException("The job-log web service of " + ipAddress + " cannot be reached: its client is not available here.");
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
