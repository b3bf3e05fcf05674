/*
 * Defines a catalogue of printer readings, where each Var pairs a numeric key with a title, an
 * SNMP OID and/or a PJL variable name, a field name and a type. The catalogue is built lazily the
 * first time VarList is read. Every other lookup is derived from that one list and cached in a
 * static field on first use: key-to-Var, OID-to-Var, key-to-PJL and key-to-OID maps, plus PJL
 * request scripts and XML dumps. Values read from a device travel in a KeyValDict keyed by the
 * same numbers. PrinterView renders them as HTML rows and falls back from a parent key to its
 * sub-variants when the parent has no value.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Drawing;
using System.Windows.Forms;
using System.Xml;
using System.Data.SqlServerCe;
using System.Runtime.Remoting.Messaging;
using System.IO.Compression;
using System.Net;
using System.Net.Mail;

namespace PSVCore
{
    public class Assistant
    {
        /// <summary>
        /// Builds the catalogue in display order. Readings that have several candidate OIDs list
        /// them as sub-variants through AddSub, and those parents usually have no oid of their own;
        /// Black Drum (472) is the exception and has both.
        /// </summary>
        private static void InitVars()
        {
            var l = new List<Var>();
            l.Add(new Var { key = 194, title = "Model Name", oid = "1.3.6.1.4.1.2001.1.1.1.1.1.3530.0", pjl = "ID", field = "Model", type = "string" });
            l.Add(new Var { key = 484, title = "Description", oid = "1.3.6.1.2.1.25.3.2.1.3.1", type = "string" });

            l.Add(new Var { key = 1352, title = "Asset Number", oid = "1.3.6.1.4.1.2001.1.1.1.1.11.1.10.40.2.0", pjl = "OKIASSETNUMBER", field = "AssetNumber", type = "string" });
            l.Add(new Var { key = 2640, title = "Serial Number", oid = "1.3.6.1.4.1.2001.1.1.1.1.11.1.10.45.0", pjl = "PRINTERSERIALNUMBER", field = "SerialNumber", type = "string" });
            l.Add(new Var { key = 2347, title = "Total Page Count", oid = "1.3.6.1.2.1.43.10.2.1.4.1.1", pjl = "OKIPAGECOUNT", field = "PagesTotal", type = "int" });
            l.Add(new Var { key = 1694, title = "Mono Page Count", oid = "1.3.6.1.4.1.2001.1.1.1.1.11.1.10.130.0", pjl = "OKIMONOCHROPAGECOUNT", field = "PagesMono", type = "int" });
            l.Add(new Var { key = 1693, title = "Color Page Count", oid = "1.3.6.1.4.1.2001.1.1.1.1.11.1.10.140.0", pjl = "OKICOLORPAGECOUNT", field = "PagesColor", type = "int" });

            // Two sub-variants here share one OID string (keys 261 and 2286), so Oid2Var resolves
            // that OID to 2286, the one added later. The OID ending in ".0" is a separate key
            // there because lookups match the exact string.
            l.Add(new Var { key = 466, title = "Cyan Toner", pjl = "OKICYANTONERREMAIN", field = "TonerC", type = "int" }
    .AddSub(new Var { key = 261, oid = "1.3.6.1.4.1.2001.1.1.1.1.100.3.1.1.3.2" })
    .AddSub(new Var { key = 2286, oid = "1.3.6.1.4.1.2001.1.1.1.1.100.3.1.1.3.2" })
    .AddSub(new Var { key = 326, oid = "1.3.6.1.4.1.2001.1.1.1.1.100.3.1.1.3.2.0" })
    .AddSub(new Var { key = 4232, oid = "1.3.6.1.4.1.18334.1.1.1.5.7.4.4.1.3.1" })
    );
            l.Add(new Var { key = 467, title = "Magenta Toner", pjl = "OKIMAGENTATONERREMAIN", field = "TonerM", type = "int" }
    .AddSub(new Var { key = 262, oid = "1.3.6.1.4.1.2001.1.1.1.1.100.3.1.1.3.3" })
    .AddSub(new Var { key = 2287, oid = "1.3.6.1.4.1.2001.1.1.1.1.100.3.1.1.3.3" })
    .AddSub(new Var { key = 327, oid = "1.3.6.1.4.1.2001.1.1.1.1.100.3.1.1.3.3.0" })
    .AddSub(new Var { key = 4233, oid = "1.3.6.1.4.1.18334.1.1.1.5.7.4.4.1.3.2" })
    );
            l.Add(new Var { key = 468, title = "Yellow Toner", pjl = "OKIYELLOWTONERREMAIN", field = "TonerY", type = "int" }
    .AddSub(new Var { key = 263, oid = "1.3.6.1.4.1.2001.1.1.1.1.100.3.1.1.3.4" })
    .AddSub(new Var { key = 2288, oid = "1.3.6.1.4.1.2001.1.1.1.1.100.3.1.1.3.4" })
    .AddSub(new Var { key = 328, oid = "1.3.6.1.4.1.2001.1.1.1.1.100.3.1.1.3.4.0" })
    .AddSub(new Var { key = 4234, oid = "1.3.6.1.4.1.18334.1.1.1.5.7.4.4.1.3.3" })
    );
            // Keys 264, 2289, 2354 and 3474 all carry the same OID, so Oid2Var returns 3474 for
            // it. For display, val_ni_sub still tries them in the order listed.
            l.Add(new Var { key = 469, title = "Black Toner", pjl = "OKIBLACKTONERREMAIN", field = "TonerK", type = "int" }
    .AddSub(new Var { key = 264, oid = "1.3.6.1.4.1.2001.1.1.1.1.100.3.1.1.3.1" })
    .AddSub(new Var { key = 2289, oid = "1.3.6.1.4.1.2001.1.1.1.1.100.3.1.1.3.1" })
    .AddSub(new Var { key = 329, oid = "1.3.6.1.4.1.2001.1.1.1.1.100.3.1.1.3.1.0" })
    .AddSub(new Var { key = 4235, oid = "1.3.6.1.4.1.18334.1.1.1.5.7.4.4.1.3.4" })
    .AddSub(new Var { key = 1636, oid = "1.3.6.1.4.1.2001.1.1.1.1.100.3.1.1.13.1" })
    .AddSub(new Var { key = 2354, oid = "1.3.6.1.4.1.2001.1.1.1.1.100.3.1.1.3.1" })
    .AddSub(new Var { key = 306, oid = "1.3.6.1.4.1.2001.1.1.1.1.100.3.1.1.3.0" })
    .AddSub(new Var { key = 3474, oid = "1.3.6.1.4.1.2001.1.1.1.1.100.3.1.1.3.1" })
    .AddSub(new Var { key = 1539, oid = "1.3.6.1.2.1.43.11.1.1.9.1.1" })
    );

            l.Add(new Var { key = 463, title = "Cyan Drum", pjl = "OKICYANDRUMCOUNT", field = "DrumCountC", type = "int" }
    .AddSub(new Var { key = 269, oid = "1.3.6.1.4.1.2001.1.1.1.1.100.4.1.1.3.2" })
    .AddSub(new Var { key = 333, oid = "1.3.6.1.4.1.2001.1.1.1.1.100.4.1.1.3.2.0" })
    .AddSub(new Var { key = 2291, oid = "1.3.6.1.2.1.43.11.1.1.9.1.5" })
    );
            l.Add(new Var { key = 1418, title = "Cyan Drum Max", oid = "1.3.6.1.4.1.2001.1.1.1.1.100.4.1.1.4.2", pjl = "OKICYANDRUMLIMIT", field = "DrumLimitC", type = "int" });
            l.Add(new Var { key = 470, title = "Magenta Drum", pjl = "OKIMAGENTADRUMCOUNT", field = "DrumCountM", type = "int" }
    .AddSub(new Var { key = 270, oid = "1.3.6.1.4.1.2001.1.1.1.1.100.4.1.1.3.3" })
    .AddSub(new Var { key = 334, oid = "1.3.6.1.4.1.2001.1.1.1.1.100.4.1.1.3.3.0" })
    .AddSub(new Var { key = 2295, oid = "1.3.6.1.2.1.43.11.1.1.9.1.6" })
    );
            l.Add(new Var { key = 1419, title = "Magenta Drum Max", oid = "1.3.6.1.4.1.2001.1.1.1.1.100.4.1.1.4.3", pjl = "OKIMAGENTADRUMLIMIT", field = "DrumLimitM", type = "int" });
            l.Add(new Var { key = 471, title = "Yellow Drum", pjl = "OKIYELLOWDRUMCOUNT", field = "DrumCountY", type = "int" }
    .AddSub(new Var { key = 331, oid = "1.3.6.1.4.1.2001.1.1.1.1.100.4.1.1.3.4" })
    .AddSub(new Var { key = 335, oid = "1.3.6.1.4.1.2001.1.1.1.1.100.4.1.1.3.4.0" })
    .AddSub(new Var { key = 2296, oid = "1.3.6.1.2.1.43.11.1.1.9.1.7" })
    );
            l.Add(new Var { key = 1420, title = "Yellow Drum Max", oid = "1.3.6.1.4.1.2001.1.1.1.1.100.4.1.1.4.4", pjl = "OKIYELLOWDRUMLIMIT", field = "DrumLimitY", type = "int" });
            l.Add(new Var { key = 472, title = "Black Drum", oid = "1.3.6.1.4.1.2001.1.1.1.1.100.4.1.1.3.0", pjl = "OKIBLACKDRUMCOUNT", field = "DrumCountK", type = "int" }
    .AddSub(new Var { key = 332, oid = "1.3.6.1.4.1.2001.1.1.1.1.100.4.1.1.3.1" })
    .AddSub(new Var { key = 336, oid = "1.3.6.1.4.1.2001.1.1.1.1.100.4.1.1.3.1.0" })
    .AddSub(new Var { key = 2297, oid = "1.3.6.1.2.1.43.11.1.1.9.1.8" })
    );
            l.Add(new Var { key = 1417, title = "Black Drum Max", oid = "1.3.6.1.4.1.2001.1.1.1.1.100.4.1.1.4.1", pjl = "OKIBLACKDRUMLIMIT", field = "DrumLimitK", type = "int" });

            l.Add(new Var { key = 341, title = "Fuser Count", oid = "1.3.6.1.4.1.2001.1.1.1.1.100.6.1.1.3.1.0", pjl = "OKIFUSERCOUNT", field = "FuserCount", type = "int" });
            l.Add(new Var { key = 1422, title = "Fuser Max", oid = "1.3.6.1.4.1.2001.1.1.1.1.100.6.1.1.4.1", pjl = "OKIFUSERLIMIT", field = "FuserLimit", type = "int" });
            l.Add(new Var { key = 340, title = "Belt Count", oid = "1.3.6.1.4.1.2001.1.1.1.1.100.5.1.1.3.1", pjl = "OKIBELTCOUNT", field = "BeltCount", type = "int" });
            l.Add(new Var { key = 1421, title = "Belt Max", oid = "1.3.6.1.4.1.2001.1.1.1.1.100.5.1.1.4.1", pjl = "OKIBELTLIMIT", field = "BeltLimit", type = "int" });

            // PJL names beginning with an underscore are skipped by both script builders, so these
            // values are never requested through DINQUIRE.
            l.Add(new Var { key = 597, title = "Status Codes", oid = "1.3.6.1.4.1.2001.1.1.1.1.2.10", pjl = "_STATUS_CODES_", field = "StatusCodes", type = "string" });
            l.Add(new Var { key = 125, title = "Status Messages", oid = "1.3.6.1.4.1.2001.1.1.1.1.2.20.0", pjl = "_STATUS_DISPLAY_", field = "StatusMsgs", type = "string" });
            l.Add(new Var { key = 124, title = "Online", oid = "1.3.6.1.4.1.2001.1.1.1.1.2.30.0", pjl = "ONLINE", field = "StatusOnline", type = "string" });

            // This entry has no OID, and both script builders skip its PJL name, so neither
            // generated script asks for it.
            l.Add(new Var { key = 4429, title = "Pixel Count Dump", pjl = "OKIDUMP", field = "PixCountDump", type = "string" });
            l.Add(new Var { key = 142, title = "Two Sided Printing", oid = "1.3.6.1.4.1.2001.1.1.1.1.1.230.0", pjl = "DUPLEX", field = "Duplex", type = "string" });

            // "UsageReport" is not sent as a variable name. AssistantPJLs replaces it with the
            // pjlStatisticInfo resource read, and PjlGetVars skips it.
            l.Add(new Var { key = 3424, title = "Usage Report", pjl = "UsageReport", field = "UsageReport", type = "string" });

            // Both firmware entries contain "OKIREVISION", and AssistantPJLs sends a single "@PJL
            // INFO OKIREVISION" line that covers the two of them.
            l.Add(new Var { key = 731, title = "CU Firmware Version", oid = "1.3.6.1.4.1.2001.1.1.1.1.1.3160.0", pjl = "OKIREVISION FW", field = "CUFW", type = "string" });
            l.Add(new Var { key = 732, title = "PU Firmware Version", oid = "1.3.6.1.4.1.2001.1.1.1.1.1.3170.0", pjl = "OKIREVISION ENG", field = "PUFW", type = "string" });
            // With no pjl and no field, this entry is only reachable by OID. DataDef.GetVarsXml
            // writes just its key, title and oid.
            l.Add(new Var { key = 389, title = "Physical (MAC) Address", oid = "1.3.6.1.2.1.2.2.1.6.1", type = "string" });
            l.Add(new Var { key = 2768, title = "Physical (MAC) Address UAA", oid = "1.3.6.1.2.1.2.2.1.6.2", type = "string" });
            l.Add(new Var { key = 481, title = "Manufacturer", oid = "1.3.6.1.2.1.43.8.2.1.14.1.1", pjl = "PNPMANUFACTURER", type = "string" });
            l.Add(new Var { key = 3425, title = "Printer Serial Number", oid = "1.3.6.1.2.1.43.5.1.1.17.1", type = "string" });
            l.Add(new Var { key = 4192, title = "Oki Device Job Accounting", pjl = "OKIJOBACCOUNTSYSTEM", type = "string" });

            l.Add(new Var { key = 4350, title = "Equivalent A4/Letter Color Impressions", oid = "1.3.6.1.4.1.2001.1.1.1.1.11.1.10.170.1.6.1", type = "int" });
            l.Add(new Var { key = 4351, title = "Equivalent A4/Letter Mono Impressions", oid = "1.3.6.1.4.1.2001.1.1.1.1.11.1.10.170.1.7.1", type = "int" });

            // The list is assigned only after it is fully built. If the build throws, _VarList
            // stays null and the next read of VarList tries again.
            _VarList = l;
        }

        private static List<Var> _VarList = null;

        /// <summary>
        /// This is the single entry point to the catalogue, and every map and script below is built
        /// from it.
        /// </summary>
        public static List<Var> VarList
        {
            get
            {
                if (_VarList == null) InitVars();
                return _VarList;
            }
        }

        public static string pjlStatisticInfo = "OKIRESOURCEREAD LOCATION=\"PrintStatistic:getStatisticInfo\"";
        public static string pjlStatisticSystem = "OKIRESOURCEREAD LOCATION=\"PrintStatistic:getSystem\"";

        public static string AssistantPJLs()
        {
            string s = "@PJL INFO ID\r\n@PJL INFO STATUS\r\n@PJL INFO OKISTATUS\r\n";
            s += "@PJL " + pjlStatisticSystem + "\r\n";

            foreach (var v in VarList)
            {
                // Entries are skipped when they have no PJL name, a reserved underscore name, or a
                // name that the header or another request already covers.
                if (string.IsNullOrEmpty(v.pjl) || v.pjl.StartsWith("_") || v.pjl == "ID" || v.pjl == "ONLINE" || v.pjl == "OKIDUMP") continue;

                if (v.pjl == "UsageReport")
                {
                    s += "@PJL " + pjlStatisticInfo + "\r\n";
                    continue;
                }

                if (v.pjl.IndexOf("OKIREVISION") >= 0)
                {
                    // The check runs against the whole script built so far. The first firmware
                    // entry appends the INFO line and the second finds it already present.
                    if (s.IndexOf("OKIREVISION") < 0) s += "@PJL INFO OKIREVISION\r\n";
                    continue;
                }

                s += "@PJL DINQUIRE " + v.pjl + "\r\n";
            }
            return s;
        }

        /// <summary>
        /// Builds only the DINQUIRE lines, with no header. It also drops UsageReport and the
        /// OKIREVISION entries, and lines end in Environment.NewLine through AppendLine.
        /// </summary>
        public static string PjlGetVars()
        {
            StringBuilder sb = new StringBuilder();
            foreach (var v in VarList)
            {
                if (string.IsNullOrEmpty(v.pjl) || v.pjl.StartsWith("_") || v.pjl == "ID" || v.pjl == "ONLINE" || v.pjl == "OKIDUMP" || v.pjl == "UsageReport" || v.pjl.IndexOf("OKIREVISION") >= 0) continue;
                sb.AppendLine("@PJL DINQUIRE " + v.pjl);
            }
            return sb.ToString();
        }

        private static SortedDictionary<int, Var> dKey2Var = null;
        /// <summary>
        /// Unlike VarList, this map also indexes sub-variants, so GetVar(261) finds a sub-entry. A
        /// repeated key would keep the last Var assigned.
        /// </summary>
        public static SortedDictionary<int, Var> Key2Vars
        {
            get
            {
                if (dKey2Var == null)
                {
                    dKey2Var = new SortedDictionary<int, Var>();
                    foreach (var v in VarList)
                    {
                        dKey2Var[v.key] = v;
                        if (v.SubVars != null) { foreach (var vv in v.SubVars) { dKey2Var[vv.key] = vv; } }
                    }
                }
                return dKey2Var;
            }
        }

        /// <summary>
        /// Returns null for a key that is not in the catalogue.
        /// </summary>
        public static Var GetVar(int iKey)
        {
            if (!Key2Vars.ContainsKey(iKey)) return null;
            return Key2Vars[iKey];
        }

        /// <summary>
        /// Sub-variants have no title, so a sub key such as 261 returns null here even though the
        /// key exists.
        /// </summary>
        public static string GetTitle(int iKey)
        {
            if (!Key2Vars.ContainsKey(iKey)) return null;
            return Key2Vars[iKey].title;
        }

        /// <summary>
        /// Covers top-level entries only and omits empty attributes, so Cyan Toner becomes a var
        /// element with key, title and pjl but no oid.
        /// </summary>
        public static XmlDocument GetVarsXml()
        {
            XmlDocument xd = new XmlDocument();
            xd.LoadXml("<PSVAssistant/>");
            foreach (var v in VarList)
            {
                XmlElement e = xd.CreateElement("var");
                xd.DocumentElement.AppendChild(e);
                e.SetAttribute("key", v.key.ToString());
                if (!string.IsNullOrEmpty(v.title)) e.SetAttribute("title", v.title);
                if (!string.IsNullOrEmpty(v.pjl)) e.SetAttribute("pjl", v.pjl);
                if (!string.IsNullOrEmpty(v.oid)) e.SetAttribute("oid", v.oid);
            }
            return xd;
        }

        /// <summary>
        /// A catalogue entry. Top-level entries are created in InitVars, and sub-variants carry
        /// only a key and an oid.
        /// </summary>
        public class Var
        {
            public int key { get; set; }
            public string pjl { get; set; }
            public string title { get; set; }
            public string field { get; set; }
            public string type { get; set; }
            public string oid { get; set; }

            /// <summary>
            /// Stays null until the first AddSub call, and callers check for null before iterating.
            /// </summary>
            public List<Var> SubVars;
            /// <summary>
            /// Forms a chain from the parent to its first sub-variant and then from each
            /// sub-variant to the next, in the order they were added.
            /// </summary>
            public Var nextEq;
            /// <summary>
            /// Points to the Var itself for a top-level entry, and to the parent once AddSub has
            /// attached it.
            /// </summary>
            public Var rootEq;
            public Var()
            {
                rootEq = this;
            }
            /// <summary>
            /// Returns the parent rather than the added Var so that calls can be chained. For
            /// parent P, AddSub(A).AddSub(B) sets P.nextEq = A, A.nextEq = B, and A.rootEq =
            /// B.rootEq = P.
            /// </summary>
            public Var AddSub(Var v)
            {
                if (SubVars == null) SubVars = new List<Var>();
                if (SubVars.Count > 0) SubVars[SubVars.Count - 1].nextEq = v;
                else nextEq = v;
                SubVars.Add(v);
                v.rootEq = this;
                return this;
            }
        }




        /// <summary>
        /// An older view of the same catalogue. Its XML adds field and type attributes, and it
        /// tests attributes for null rather than for empty.
        /// </summary>
        public class DataDef
        {
            [Obsolete("Should use VarList instead")]
            public static XmlDocument GetVarsXml()
            {
                // The document is built once and then cached in xdDD, so later changes to
                // VarList's contents would not show up in it.
                if (xdDD == null)
                {
                    xdDD = new XmlDocument();
                    xdDD.LoadXml("<dd/>");
                    foreach (var v in VarList)
                    {
                        XmlElement e = xdDD.CreateElement("var");
                        xdDD.DocumentElement.AppendChild(e);
                        e.SetAttribute("key", v.key.ToString());
                        if (v.title != null) e.SetAttribute("title", v.title);
                        if (v.oid != null) e.SetAttribute("oid", v.oid);
                        if (v.pjl != null) e.SetAttribute("pjl", v.pjl);
                        if (v.field != null) e.SetAttribute("field", v.field);
                        if (v.type != null) e.SetAttribute("type", v.type);
                    }
                }
                return xdDD;
            }

            /// <summary>
            /// Matches the key of the "Oki Device Job Accounting" entry in the catalogue.
            /// </summary>
            public static int iKey_OKIJA = 4192;

            static Dictionary<int, string> dKey2PJL = null;
            [Obsolete("usage should be replaced by VarList")]   //meaning DataDef.Key2PJL()[..] ==> VarList.First(x => x.key == ..).pjl
            public static Dictionary<int, string> Key2PJL()
            {
                if (dKey2PJL == null)
                {
                    dKey2PJL = new Dictionary<int, string>();
                    foreach (var v in VarList)
                        if (v.pjl != null) dKey2PJL[v.key] = v.pjl;
                }
                return dKey2PJL;
            }

            static SortedDictionary<int, string> dKey2Oid = null;
            /// <summary>
            /// Includes sub-variant OIDs. Key 466 therefore has no entry, because the parent has no
            /// oid, while 261, 2286, 326 and 4232 do.
            /// </summary>
            public static SortedDictionary<int, string> Key2Oid()
            {
                if (dKey2Oid == null)
                {
                    dKey2Oid = new SortedDictionary<int, string>();
                    foreach (var v in VarList)
                    {
                        if (v.oid != null) dKey2Oid[v.key] = v.oid;
                        if (v.SubVars != null) foreach (var vv in v.SubVars) { if (vv.oid != null) dKey2Oid[vv.key] = vv.oid; }
                    }
                }
                return dKey2Oid;
            }
            private static XmlDocument xdDD = null;
        }

        private static SortedDictionary<string, Var> dOid2Var = null;
        /// <summary>
        /// Builds the OID index on the first call. Keys are exact strings, so "…3.2" and "…3.2.0"
        /// map to different Vars, and when an OID repeats, the entry added last wins. Returns null
        /// for an OID that is not in the catalogue.
        /// </summary>
        public static Var Oid2Var(string sOid)
        {
            if (dOid2Var == null)
            {
                dOid2Var = new SortedDictionary<string, Var>();
                foreach (var v in VarList)
                {
                    if (!string.IsNullOrEmpty(v.oid)) dOid2Var[v.oid] = v;
                    if (v.SubVars != null)
                    {
                        foreach (var vv in v.SubVars)
                        {
                            if (!string.IsNullOrEmpty(vv.oid)) dOid2Var[vv.oid] = vv;
                        }
                    }
                }
            }
            if (!dOid2Var.ContainsKey(sOid)) return null;
            return dOid2Var[sOid];
        }

        /// <summary>
        /// Holds values read from one device, keyed by catalogue key. A value may be a boxed int or
        /// a string.
        /// </summary>
        public class KeyValDict :Dictionary<int, object>
        {
            /// <summary>
            /// Returns null for an absent key, so callers cannot tell a missing key from a stored
            /// null.
            /// </summary>
            public object val(int key)
            {
                if (!ContainsKey(key)) return null;
                else return this[key];
            }
            /// <summary>
            /// Converts only a boxed int or a string that int.TryParse accepts. For example, "42"
            /// gives 42, while "42%", a boxed long or a missing key all give null.
            /// </summary>
            public int? val_ni(int key)
            {
                if (ContainsKey(key)) {
                    var v = this[key];
                    if (v is int) return (int)v;
                    int i;
                    if (v is string && int.TryParse((string)v, out i)) return i;
                }
                return null;
            }
        }

        /// <summary>
        /// Renders KeyValDict values as HTML rows through the w, table and tableEnd methods of its
        /// base class. Titles and values are HTML-encoded before they are written.
        /// </summary>
        public class PrinterView : HtmlW
        {
            string sImgFolder = "D:\\Work\\PSV4\\Source\\WWW\\img\\";
            /// <summary>
            /// Writes one row per top-level entry that has a title and a non-empty value; values
            /// stored under sub-variant keys are not shown here.
            /// </summary>
            public PrinterView HtmlTable(KeyValDict d)
            {
                table();
                foreach (var v in VarList) wFld(d, v);
                tableEnd();
                return this;
            }

            /// <summary>
            /// Lays out three cells: identity and page counters, supply levels, and a model image.
            /// Fields whose value is missing are left out.
            /// </summary>
            public PrinterView AssistantView(string sAddress, KeyValDict d)
            {
                table();
                w("<tr bgcolor=white valign=top align=center><td width=200>");
                table();

                wFld("Address", sAddress);
                wFld(d, 194);//Model-Name
                wFld(d, 2640);//Serial-Number
                wFld(d, 389);//MAC-Address
                wFld(d, 731);//CU-Firmware
                wFld(d, 732);//PU-Firmware
                wFld(d, 1694);//Mono Page Count
                wFld(d, 1693);//Color Page Count
                wFld(d, 2347);//Total Page Count
                tableEnd();
                w("</b></td><td width=250>");
                table();
                w("<tr bgcolor='#f0f0f0'><th>Supplies</th><th>%</th><th width=104>Remaining</th></tr>");
                // Toner readings are treated as a remaining percentage directly, while drums,
                // fuser and belt are computed from a count and a limit in the calls below.
                wFldP(d, GetTitle(466), val_ni_sub(d, 466), "3dbar_cyan.gif");
                wFldP(d, GetTitle(467), val_ni_sub(d, 467), "3dbar_magenta.gif");
                wFldP(d, GetTitle(468), val_ni_sub(d, 468), "3dbar_yellow.gif");
                wFldP(d, GetTitle(469), val_ni_sub(d, 469), "3dbar_black.gif");
                wFldP(d, GetTitle(463), 463, 1418, "3dbar_cyan.gif");
                wFldP(d, GetTitle(470), 470, 1419, "3dbar_magenta.gif");
                wFldP(d, GetTitle(471), 471, 1420, "3dbar_yellow.gif");
                wFldP(d, GetTitle(472), 472, 1417, "3dbar_black.gif");
                wFldP(d, GetTitle(341), 341, 1422, "3dbar_gray.gif");
                wFldP(d, GetTitle(340), 340, 1421, "3dbar_gray.gif");
                tableEnd();
                w("</td><td width=250>");

                // The cast assumes the model value is a string or absent, and an absent key yields
                // null, which skips the image.
                string sModel = (string)d.val(194);
                if (!string.IsNullOrEmpty(sModel))
                {
                    string sAppUrl = "http://printhost.example/PSVService/img.aspx";
                    w("<img src='" + WebUtility.HtmlEncode(sAppUrl + "?model=" + Uri.EscapeDataString(sModel)) + "' alt='' onerror=\"this.style.display='none'\">");
                }
                w("");
                tableEnd();
                return this;
            }

            /// <summary>
            /// Tries the parent key first, then each sub-variant in the order it was added, and
            /// returns the first value that parses as an int. For example, with 466 and 261 missing
            /// and 2286 = "35", the result is 35.
            /// </summary>
            int? val_ni_sub(KeyValDict d, int iKey)
            {
                int? iVal = d.val_ni(iKey);
                if (iVal != null) return iVal;
                Var v = GetVar(iKey);
                if (v == null || v.SubVars == null) return null;
                foreach (var sv in v.SubVars)
                {
                    iVal = d.val_ni(sv.key);
                    if (iVal != null) return iVal;
                }
                return null;
            }

            void wFld(KeyValDict d, Var v) { wFld(v.title, d.val(v.key)); }
            void wFld(KeyValDict d, int iKey) { wFld(d, GetVar(iKey)); }

            /// <summary>
            /// Drops the row when the title is empty or the value is null or an empty string, so
            /// unset readings leave no blank rows.
            /// </summary>
            void wFld(string sTitle, object oValue)
            {
                if (string.IsNullOrEmpty(sTitle) || oValue == null || (oValue is string && ((string)oValue) == string.Empty)) return;
                w("<tr bgcolor=white><td>" + WebUtility.HtmlEncode(sTitle) + "</td><td align=center>" + WebUtility.HtmlEncode(oValue.ToString()) + "</td></tr>");
            }

            /// <summary>
            /// Turns a usage count and its limit into a remaining percentage. With count 12345 and
            /// limit 30000, the usage is 41.15%, which truncates to 41 and leaves 59. With a count
            /// of 35000 the remaining value would be -16, which is clamped to 0. Only the count
            /// falls back to sub-variants.
            /// </summary>
            void wFldP(KeyValDict d, string sTitle, int iKeyCount, int iKeyMax, string sImg)
            {
                int? lCount = val_ni_sub(d, iKeyCount);
                int? lMax = d.val_ni(iKeyMax);
                // A missing or non-positive limit suppresses the row, which also avoids dividing
                // by zero.
                if (lCount == null || lMax == null || lMax <= 0) return;
                double prozent = 100d * lCount.Value / lMax.Value;
                int iRemaining = 100 - (int)prozent;
                if (iRemaining < 0) iRemaining = 0;
                wFldP(d, sTitle, iRemaining, sImg);
            }

            /// <summary>
            /// Writes the title, the number and a bar image whose width in pixels equals the
            /// percentage. Values outside 0..100 are dropped.
            /// </summary>
            void wFldP(KeyValDict d, string sTitle, int? iRemain, string sImg)
            {
                if (iRemain == null || (iRemain != null && iRemain > 100) || (iRemain != null && iRemain < 0)) return;
                w("<tr bgcolor=white><td>" + WebUtility.HtmlEncode(sTitle) + "</td>");
                if (iRemain != null)
                {
                    w("<td align=center>" + iRemain + "</td>");
                    // A value of 0 still draws a one-pixel bar, so an empty supply stays visible.
                    int imgw = iRemain > 0 ? iRemain.Value : 1;
                    w("<td><img src='" + sImgFolder + sImg + "' height='15' width='" + imgw + "'></td>");
                }
                else { w(""); w(""); }
                w("");
            }

        }

        /// <summary>
        /// Named constants for catalogue keys, matching the values used in InitVars. Keys 4192,
        /// 4350 and 4351 have no constant here.
        /// </summary>
        public static class Key
        {
            public const int Model_Name = 194;
            public const int Description = 484;
            public const int Asset_Number = 1352;
            public const int Serial_Number = 2640;
            public const int Total_Page_Count = 2347;
            public const int Mono_Page_Count = 1694;
            public const int Color_Page_Count = 1693;
            public const int Cyan_Toner = 466;
            public const int Magenta_Toner = 467;
            public const int Yellow_Toner = 468;
            public const int Black_Toner = 469;
            public const int Cyan_Drum_Count = 463;
            public const int Cyan_Drum_Max = 1418;
            public const int Magenta_Drum_Count = 470;
            public const int Magenta_Drum_Max = 1419;
            public const int Yellow_Drum_Count = 471;
            public const int Yellow_Drum_Max = 1420;
            public const int Black_Drum_Count = 472;
            public const int Black_Drum_Max = 1417;
            public const int Fuser_Count = 341;
            public const int Fuser_Max = 1422;
            public const int Belt_Count = 340;
            public const int Belt_Max = 1421;
            public const int Status_Codes = 597;
            public const int Status_Messages = 125;
            public const int Online = 124;
            public const int Pixel_Count_Dump = 4429;
            public const int Two_Sided_Printing = 142;
            public const int Usage_Report = 3424;
            public const int CU_Firmware_Version = 731;
            public const int PU_Firmware_Version = 732;
            public const int MAC_Address = 389;
            public const int MAC_Address_UAA = 2768;
            public const int Manufacturer = 481;
            public const int Printer_Serial_Number = 3425;
        }
    }
}
