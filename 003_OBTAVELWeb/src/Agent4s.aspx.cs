/*
 * Receives XML posted by an agent and turns each printer's PJL reply into keyed values kept in XML
 * files. A request with mode=test only answers OK; any other request has its raw body logged, then
 * every PjlPrinter element is parsed. One DataDictX, loaded once per request and shared across
 * printers, maps each PJL item name to a stable integer ID. A VLX file per agent GUID and address
 * holds the latest value for each ID. Each printer also gets a .pjl dump of its raw reply and a
 * .txt trace of the mapping. Exceptions are caught at the top and reported back as plain text.
 */
using System;
using System.Data;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Xml;
using System.Text;
using System.Collections.Generic;
using System.IO;
using PSVCore;
using PSVCore.Web;

namespace OBTAVEL.Web
{
    public class Agent4s : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            ProcessRequest();
        }
        private void ProcessRequest()
        {
            try
            {
                string mode = Request["mode"];
                if (mode == "test")
                {
                    // Agent calls this on start-up to see whether WebSrvs are alive.
                    Hx.w("OK");
                    return;
                }
                RetrieveAndSaveData();
            }
            catch (Exception ex)
            {
                Hx.w("Error: " + ex.Message);
                Hx.w("\r\n" + ex.StackTrace);
            }
        }
        
        private string LogFolder { get { return OBTAVEL.Common.PsvConfig.DataDirectory + @"\Agent4sLog\"; } }

        /// <summary>
        /// Resolves a file name inside the log folder and throws ArgumentException when the result
        /// lands outside it, for example a name containing "..\" segments. Addresses and GUIDs from
        /// the posted XML reach file names through this method.
        /// </summary>
        private string LogPath(string fileName)
        {
            string baseDir = Path.GetFullPath(LogFolder);
            // The trailing separator keeps the prefix check from accepting a sibling folder whose
            // name starts with the same text.
            if (!baseDir.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                baseDir += Path.DirectorySeparatorChar;
            }
            string full = Path.GetFullPath(Path.Combine(baseDir, fileName));
            if (!full.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("Invalid log file name: " + fileName);
            }
            return full;
        }

        private void RetrieveAndSaveData()
        {
            // The raw body is logged under a timestamp name before parsing, so even XML that fails
            // to load remains on disk.
            string data = PostedData(Request);
            string dts = DateTime.Now.ToString("yyyyMMdd-hhmmss");
            File.WriteAllText(LogFolder + dts + ".xml", data);

            Hx.w("Received: " + data.Length + " bytes.");

            XmlDocument xd = new XmlDocument();
            // With XmlResolver null, external entities and DTD references in the posted XML are
            // not fetched.
            xd.XmlResolver = null;
            xd.LoadXml(data);
            string agentGUID = xd.DocumentElement.GetAttribute("AgentGUID");

            // A single dictionary instance serves every printer in the request, so IDs issued for
            // one printer are seen by the next.
            DataDictX ddx = new DataDictX(LogFolder + "DataDictX.xml");

            foreach (XmlElement pjlPrinter in xd.SelectNodes("//PjlPrinter"))
            {
                string address = pjlPrinter.GetAttribute("address");
                string pjlResponse = pjlPrinter.GetAttribute("pjlResponse");
                File.WriteAllText(LogPath(dts + "_" + address + ".pjl"), pjlResponse);
                ParsePjl(agentGUID, address, dts, pjlResponse, ddx);
            }
            
            Hx.w("Saved.");
        }

        /// <summary>
        /// Reads the whole request body in one call and decodes it as ASCII, so any byte above 127
        /// becomes '?'.
        /// </summary>
        public static string PostedData(HttpRequest Request) {
            Stream stream = Request.InputStream;
            int count = Convert.ToInt32(stream.Length);
            byte[] bytes = new byte[count];
            stream.Read(bytes, 0, count);
            ASCIIEncoding ascii = new ASCIIEncoding();
            return ascii.GetString(bytes);
        }


        /// <summary>
        /// Walks each group of the parsed reply, maps each PJL name to its ID and stores the value,
        /// and builds a trace with lines of the form "* name : id : value" under a "-----group"
        /// heading.
        /// </summary>
        void ParsePjl(string agentGUID, string address, string dts, string pjlResponse, DataDictX ddx)
        {
            StringBuilder sb = new StringBuilder();
            PJLParser.PjlDictionary dict = PJLParser.ParseMultiplePJLCommands(pjlResponse);
            VLX vlx = new VLX(address, LogPath(agentGUID + "_" + address + ".xml"));
            // The address and agent GUID go in under the pseudo-names "_Address" and "_AgentGUID",
            // which receive IDs from the same dictionary as real PJL items.
            vlx.SetVal(ddx.Pjl2Key("_Address"), address);
            vlx.SetVal(ddx.Pjl2Key("_AgentGUID"), agentGUID);
            foreach (var g in dict) {
                sb.AppendLine("-----" + g.Key);
                foreach (var kv in g.Value) {
                    var pjlKey = kv.Key;
                    var pjlVal = kv.Value;
                    var key = ddx.Pjl2Key(pjlKey);
                    sb.AppendLine("* " + pjlKey + " : " + key + " : " + pjlVal);
                    vlx.SetVal(key, pjlVal);
                }
            }
            // The dictionary is saved after each printer, so new IDs reach disk even if a later
            // printer fails.
            ddx.Save();
            vlx.Save();
            File.WriteAllText(LogPath(dts + "_" + address + ".txt"), sb.ToString());
        }

        /// <summary>
        /// Holds one device's latest values as Var elements with key, optional val and dt
        /// attributes, mirrored in key2val. A new file starts as an empty VLX root carrying the
        /// address and counts as changed, so it is written on the first Save.
        /// </summary>
        class VLX {
            string address;
            string xmlFileName;
            bool changed = false;
            XmlDocument xd = new XmlDocument();
            SortedDictionary<int, string> key2val = new SortedDictionary<int, string>();

            public VLX(string address, string xmlFileName)
            {
                this.address = address;
                this.xmlFileName = xmlFileName;
                if (File.Exists(xmlFileName))
                {
                    xd.Load(xmlFileName);
                    foreach (XmlElement e in xd.SelectNodes("//Var")) {
                        var key = int.Parse(e.GetAttribute("key"));
                        var val = e.HasAttribute("val") ? e.GetAttribute("val") : null;
                        key2val[key] = val;
                    }
                }
                else
                {
                    xd.LoadXml("<VLX/>");
                    xd.DocumentElement.SetAttribute("address", address);
                    changed = true;
                }
            }

            /// <summary>
            /// Returns false and leaves the dt stamp alone when the stored value already equals the
            /// new one; otherwise it updates or appends the Var element, stamps it and returns
            /// true.
            /// </summary>
            public bool SetVal(int key, string value) {
                XmlElement xe;
                if (key2val.ContainsKey(key)) {
                    if (key2val[key] == value) {
                        return false;
                    }
                    xe = (XmlElement)xd.SelectSingleNode("//Var[@key='" + key + "']");
                    // A null value is stored as a Var without a val attribute, which the
                    // constructor reads back as null.
                    if (value != null)
                    {
                        xe.SetAttribute("val", value);
                    }
                    else {
                        if (xe.HasAttribute("val")) { xe.RemoveAttribute("val"); }
                    }
                }
                else
                {
                    xe = xd.CreateElement("Var");
                    xd.DocumentElement.AppendChild(xe);
                    xe.SetAttribute("key", key.ToString());
                    if (value != null)
                    {
                        xe.SetAttribute("val", value);
                    }
                }
                xe.SetAttribute("dt", DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff"));
                key2val[key] = value;
                changed = true;
                return true;
            }

            /// <summary>
            /// Writes only when something changed since loading.
            /// </summary>
            public void Save() {
                if (changed) {
                    xd.Save(xmlFileName);
                }
            }
        }

        /// <summary>
        /// Persists the mapping from PJL item names to integer IDs as Key elements, so an item
        /// keeps the same ID across requests and devices.
        /// </summary>
        class DataDictX
        {
            int maxKey = 0;
            string xmlFileName;
            bool changed = false;

            public void Save() {
                if (changed) {
                    xd.Save(xmlFileName);
                }
            }
            XmlDocument xd = new XmlDocument();
            SortedDictionary<string,int> pjl2key = new SortedDictionary<string,int>();
            SortedDictionary<int,string> key2pjl = new SortedDictionary<int,string>();

            public DataDictX(string xmlFileName) 
            {
                this.xmlFileName = xmlFileName;
                if (File.Exists(xmlFileName))
                {
                    xd.Load(xmlFileName);
                    foreach (XmlElement e in xd.SelectNodes("//Key"))
                    {
                        var id = int.Parse(e.GetAttribute("id"));
                        var pjl = e.GetAttribute("pjl");
                        pjl2key[pjl] = id;
                        key2pjl[id] = pjl;
                        // maxKey ends up as the largest stored ID, so new IDs continue after it.
                        if (id > maxKey) { maxKey = id; }
                    }
                }
                else
                {
                    xd.LoadXml("<DataDictX/>");
                }
            }

            /// <summary>
            /// Returns the known ID, or issues the next one and records it with a timestamp; with
            /// stored IDs 1 to 5, an unseen name gets 6, and an empty dictionary starts at 1.
            /// </summary>
            public int Pjl2Key(string pjl) {
                if (!pjl2key.ContainsKey(pjl)) {
                    int id = ++maxKey;
                    pjl2key[pjl] = id;
                    key2pjl[id] = pjl;

                    XmlElement xe = xd.CreateElement("Key");
                    xd.DocumentElement.AppendChild(xe);
                    xe.SetAttribute("id", id.ToString());
                    xe.SetAttribute("pjl", pjl);
                    xe.SetAttribute("dt", DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff"));
                    changed = true;
                }
                return pjl2key[pjl];
            }
        }
    }
}
