/*
 * Collects usage counters from every printer in a printer group over SNMP, adds MFP-specific and
 * PJL usage data, stores the values in the database and renders them as CSV, XML and HTML reports.
 * PrepareKeys registers the VKeys (OID, key id and name) that become report columns. GetDataAsync
 * probes each printer, fills a per-printer request queue once it answers and drains responses
 * until three passes in a row bring nothing, then runs GetAdditionalData and SavePrinterData. All
 * results sit in the shared `data` object, filled either by GetDataAsync or by LoadValuesFromDB,
 * and the Create*Report methods only read it. Keys must be prepared before values are collected or
 * reported, and the CSV and HTML builders share one StringBuilder, so report calls must not
 * overlap.
 */
using PSVCore;
using agsXMPP.protocol.extensions.privatexml;
using nsoftware.Async;
using nsoftware.IPWorks;
using System;
using System.Collections.Generic;
using System.Data.Linq;
using System.Drawing;
using System.Linq;
using System.Net.Mime;
using System.Net.Sockets;
using System.Text;
using System.Web;
using System.Xml;
using PSVCore.ModelX;
using OBTAVEL.DataDict;
using PSVCore.Web;
using System.Threading;

namespace OBTAVEL.Common
{
    /// <summary>
    /// IPWorks Async.
    /// </summary>
    public class UsageReportData : CommonBase, IDisposable
    {
        /// <summary>
        /// Prefix of a job-log table: a full OID is this prefix plus a column number, a dot and a
        /// row suffix. For example, column 6 with row suffix ".100" gives the prefix followed by
        /// "6.100". LoadLogNames and the page-count expansion in GetDataAsync build OIDs this way.
        /// </summary>
        public const string oidJobLogBase = "1.3.6.1.4.1.2001.1.1.1.1.11.1.10.150.1.";
        /// <summary>
        /// Column 2 of the job-log table; its values are paper size names, recorded per row suffix
        /// in data.dPaperSize2Index.
        /// </summary>
        public const string oidJobLogPaperSize = "1.3.6.1.4.1.2001.1.1.1.1.11.1.10.150.1.2.";
        /// <summary>
        /// Column 5 of the job-log table. A GetNext on this prefix walks its rows, and every row
        /// with a positive count causes the other columns of that row to be queued.
        /// </summary>
        public const string oidJobLogPageCount = "1.3.6.1.4.1.2001.1.1.1.1.11.1.10.150.1.5.";

        /// <summary>
        /// SNMPv1 error-status values compared with SnmpResponse.errorStatus; in SNMPv1 a single
        /// unknown variable makes the whole multi-variable request fail with noSuchName.
        /// </summary>
        private const int snmp_NoSuchName = 2;
        private const int snmp_OK = 0;


        /// <summary>
        /// One report variable: its key id, the OID (or PJL name) it is requested or matched by,
        /// its display name, and optional model metadata used for model filtering and XML attribute
        /// naming.
        /// </summary>
        public class VKey
        {
            public int iKey;
            public string sOID;
            public string sName;
            public ModelVarXs.VarX varx;
        }

        /// <summary>
        /// All collected state shared between collection and reporting; every report method reads
        /// only from here.
        /// </summary>
        public class UD
        {
            public VKey vkDateTime;
            public int iPG_ID;
            public SortedDictionary<string, Dictionary<int, string>> dAddress2Data = new SortedDictionary<string, Dictionary<int, string>>();
            /// <summary>
            /// Paper size name to job-log row suffix such as ".100". Only the first suffix seen for
            /// a name is kept, across all printers; the HTML report walks these suffixes to build
            /// job-log rows.
            /// </summary>
            public SortedDictionary<string, string> dPaperSize2Index = new SortedDictionary<string, string>();
            /// <summary>
            /// Report column order: the fixed keys from PrepareKeys first, then the model-defined
            /// counters from AddNewVarKeys.
            /// </summary>
            public List<VKey> lVKeys = new List<VKey>();
            /// <summary>
            /// OID lookup used by GetVKey; an OID missing here gets a new VKey on first lookup.
            /// </summary>
            public Dictionary<string, VKey> dOID2VKey = new Dictionary<string, VKey>();
            /// <summary>
            /// Key id lookup. AddVKey overwrites by id, so when two OIDs resolve to the same id the
            /// later VKey wins; ShowKeyWeb indexes this directly.
            /// </summary>
            public Dictionary<int, VKey> dVKeys = new Dictionary<int, VKey>();
            /// <summary>
            /// Keys found in PJL responses, sorted by id; the CSV writes them in descending id
            /// order.
            /// </summary>
            public SortedDictionary<int, VKey> dPJLVKeys = new SortedDictionary<int, VKey>();
        }

        /// <summary>
        /// Receiver of HTML progress and diagnostic text produced during collection.
        /// </summary>
        public delegate void wDelegate(string s);
        public event wDelegate wEvent;

        // ------------------------------------------------------------
        private void w(string s)
        {
            // With no subscriber the text is dropped; nothing is buffered.
            if (wEvent != null)
            {
                wEvent(s);
            }
        }

        /// <summary>
        /// Behaves exactly like w; callers use it for header and keep-alive text sent to the
        /// browser.
        /// </summary>
        private void wf(string s)
        {
            if (wEvent != null)
            {
                wEvent(s);
            }
        }

        /// <summary>
        /// Owns the database wrapper; released in Dispose.
        /// </summary>
        private PdbOnDemand pdbod = new PdbOnDemand();

        /// <summary>
        /// When set, collection writes verbose per-request and per-value diagnostics through
        /// wEvent.
        /// </summary>
        public bool bDebug;

        /// <summary>
        /// Keys requested from every printer in PrepareRequestOids; both AddVKey2 and
        /// AddCounterVKey append here.
        /// </summary>
        public List<VKey> lBaseVKeys = new List<VKey>();
        public UD data = new UD();

        private Dictionary<string, string> dLogName;

        /// <summary>
        /// dtStart and iElapsedSecs let wCounts print at most one progress line per whole elapsed
        /// second.
        /// </summary>
        private DateTime dtStart;
        private int iElapsedSecs;
        /// <summary>
        /// Must be set, together with data.iPG_ID, before IpAddress2PSVPrinter is first read,
        /// because that property loads once and caches the result.
        /// </summary>
        public int iRS_ID;

        /// <summary>
        /// Key ids shown at the top of each printer's HTML info table; AddCounterVKey appends the
        /// model-defined counters to this list.
        /// </summary>
        List<int> aBaseKeys = new List<int>() {  // not including Date/Time.
            194, // Model
            2640, // Serial Number
            4351, // Equivalent A4/Letter Mono Impressions
            4350 // Equivalent A4/Letter Color Impressions
        };

        private SortedDictionary<string, PSVPrinter> _IpAddress2PSVPrinter;
        /// <summary>
        /// Loaded lazily on first access and cached; later changes to data.iPG_ID or iRS_ID have no
        /// effect on an already loaded map.
        /// </summary>
        public SortedDictionary<string, PSVPrinter> IpAddress2PSVPrinter
        {
            get
            {
                if (_IpAddress2PSVPrinter == null)
                {
                    _IpAddress2PSVPrinter = LoadPrinters(pdbod.pdb, data.iPG_ID, iRS_ID);
                }
                return _IpAddress2PSVPrinter;
            }
        }

        /// <summary>
        /// Engine counters; when bShowEngineCounts is false they are left out of the CSV and XML
        /// columns and of the HTML info table.
        /// </summary>
        List<int> aCounterKeys = new List<int>() {
            1694, // Mono Printed Pages
            1693, // Color Printed Pages
            844 // Total Page Count
        };

        public bool bShowEngineCounts = true;

        /// <summary>
        /// Shared output buffer for CreateCsvReport and CreateHtmlReport; each of them replaces it
        /// at the start, so they must run one after another.
        /// </summary>
        private StringBuilder sb;

        /// <summary>
        /// Builds the address-to-printer map for one group, skipping printers using the PJL
        /// protocol and those without an IP address. Printers sharing an address collapse to the
        /// last one enumerated.
        /// </summary>
        public static SortedDictionary<string, PSVPrinter> LoadPrinters(PsvDatabase pdb, int iPG_ID, int iRS_ID)
        {
            PSVData pd = PSVDataCache.Get(iRS_ID, pdb);
            SortedDictionary<string, PSVPrinter> d = new SortedDictionary<string, PSVPrinter>(); // sort by IpAddress.
            foreach (PSVPrinter p in pd.GetPrinter(iPG_ID).Printers.Values)
            {
                if (p.Protocol == "PJL") continue;
                if (p.IPaddress == null) continue;
                d[p.IPaddress] = p;
            }
            return d;
        }

        /// <summary>
        /// The database is held in pdbod and released by Dispose.
        /// </summary>
        public UsageReportData(PsvDatabase pdb)
        {
            pdbod.pdb = pdb;
        }

        public void Dispose()
        {
            pdbod.Dispose();
        }

        static int iMinVKeyId = 0;  // id=0 may be used for non-var keys.

        /// <summary>
        /// Registers a VKey under both its OID and its id, replacing any earlier entry for either.
        /// Positive ids take their name from the configured string table, falling back to sName
        /// when that lookup is empty. It does not add the key to any column list.
        /// </summary>
        private VKey AddVKey(int iKey, string sOID, string sName)
        {
            string sVarName = iKey > 0 ? PsvConfig.StringName(iKey) : sName;
            if (string.IsNullOrEmpty(sVarName))
            {
                sVarName = sName;
            }
            VKey v = new VKey();
            v.iKey = iKey;
            v.sOID = sOID;
            v.sName = sVarName;
            data.dOID2VKey[sOID] = v;
            data.dVKeys[iKey] = v;
            return v;
        }

        /// <summary>
        /// Resolves the key id for the OID through PSVVarKey.GetKeyByOid and then registers it
        /// under that id.
        /// </summary>
        private VKey AddVKey(string sOID, string sName)
        {
            int id = PSVVarKey.GetKeyByOid(pdbod, sName, sOID);
            return AddVKey(id, sOID, sName);
        }

        /// <summary>
        /// Never returns null on the shown paths: an unknown OID is registered with no fallback
        /// name, so every OID or PJL name seen in a response gets a key id that values can be
        /// stored under.
        /// </summary>
        public VKey GetVKey(string sOID)
        {
            if (!data.dOID2VKey.ContainsKey(sOID))
            {
                return AddVKey(sOID, null);
            }
            else
            {
                return data.dOID2VKey[sOID];
            }
        }

        /// <summary>
        /// Builds the fixed column set; the order of the AddVKey2 calls is the column order of the
        /// CSV and XML reports. GetDataAsync(true) calls this, and LoadValuesFromDB and the report
        /// methods need it to have run.
        /// </summary>
        public void PrepareKeys()
        {
            // Set before any of the ModelVarXs lookups below are made.
            ModelVarXs.folder = PsvConfig.TargetDirectory + "\\ModelX\\Apps\\UsageReport"; 
            DataDictReader dd = PsvConfig.datadict;
            // these are assumed to be same for all printers.
            int imono = 5264;
            int icolor = 5265;
            int iwhite = 5266;
            int iclear = 5267;
            int iwhitemax = 5268;
            int iclearmax = 5269;

            int iwhiterepl = 5273;
            int iclearrepl = 5274;
            int iwhitedruminuse = 5275;
            int iclearclearinuse = 5276;
            // add most important values.
            AddVKey2(194, "1.3.6.1.4.1.2001.1.1.1.1.1.3530.0", "Model");
            AddVKey2(2640, "1.3.6.1.4.1.2001.1.1.1.1.11.1.10.45.0", "Serial Number");
            AddVKey2(1694, "1.3.6.1.4.1.2001.1.1.1.1.11.1.10.130.0", "Mono Printed Pages");
            AddVKey2(1693, "1.3.6.1.4.1.2001.1.1.1.1.11.1.10.140.0", "Color Printed Pages");
            AddVKey2(844, "1.3.6.1.4.1.2001.1.1.1.1.100.1.1.1.3.1", "Total Page Count");

            // Trailing spaces in these names only show when the configured string lookup for the
            // id is empty and the given name is used.
            AddVKey2(326, "1.3.6.1.4.1.2001.1.1.1.1.100.3.1.1.3.2.0", "Cyan Toner ");
            AddVKey2(327, "1.3.6.1.4.1.2001.1.1.1.1.100.3.1.1.3.3.0", "Magenta Toner ");
            AddVKey2(328, "1.3.6.1.4.1.2001.1.1.1.1.100.3.1.1.3.4.0", "Yellow Toner ");
            AddVKey2(329, "1.3.6.1.4.1.2001.1.1.1.1.100.3.1.1.3.1.0", "Black Toner ");
            AddVKey2(imono, dd.GetKey(imono).sOID, "White Toner ");
            AddVKey2(icolor, dd.GetKey(icolor).sOID, "Clear Toner ");

            AddVKey2(333, "1.3.6.1.4.1.2001.1.1.1.1.100.4.1.1.3.2.0", "Cyan Drum Count ");
            AddVKey2(334, "1.3.6.1.4.1.2001.1.1.1.1.100.4.1.1.3.3.0", "Magenta Drum Count ");
            AddVKey2(335, "1.3.6.1.4.1.2001.1.1.1.1.100.4.1.1.3.4.0", "Yellow Drum Count ");
            AddVKey2(336, "1.3.6.1.4.1.2001.1.1.1.1.100.4.1.1.3.1.0", "Black Drum Count ");
            AddVKey2(iwhite, dd.GetKey(iwhite).sOID, "White Drum Count");
            AddVKey2(iclear, dd.GetKey(iclear).sOID, "Clear Drum Count");

            AddVKey2(1418, "1.3.6.1.4.1.2001.1.1.1.1.100.4.1.1.4.2", "Cyan Drum Max Level");
            AddVKey2(1419, "1.3.6.1.4.1.2001.1.1.1.1.100.4.1.1.4.3", "Magenta Drum Max Level");
            AddVKey2(1420, "1.3.6.1.4.1.2001.1.1.1.1.100.4.1.1.4.4", "Yellow Drum Max Level");
            AddVKey2(1417, "1.3.6.1.4.1.2001.1.1.1.1.100.4.1.1.4.1", "Black Drum Max Level");
            AddVKey2(iwhitemax, dd.GetKey(iwhitemax).sOID, "White Drum Max Level");
            AddVKey2(iclearmax, dd.GetKey(iclearmax).sOID, "Clear Drum Max Level");

            AddVKey2(340, "1.3.6.1.4.1.2001.1.1.1.1.100.5.1.1.3.1", "Belt Usage ");
            AddVKey2(1421, "1.3.6.1.4.1.2001.1.1.1.1.100.5.1.1.4.1", "Belt Max Level");
            AddVKey2(341, "1.3.6.1.4.1.2001.1.1.1.1.100.6.1.1.3.1.0", "Fuser Count");        // fuser
            AddVKey2(1422, "1.3.6.1.4.1.2001.1.1.1.1.100.6.1.1.4.1", "Fuser Max Level");

            // replacement counts.
            AddVKey2(3391, "1.3.6.1.4.1.2001.1.1.1.1.100.3.1.1.7.1", "Black Toner Replacement Count");
            AddVKey2(3392, "1.3.6.1.4.1.2001.1.1.1.1.100.3.1.1.7.2", "Cyan Toner Replacement Count");
            AddVKey2(3393, "1.3.6.1.4.1.2001.1.1.1.1.100.3.1.1.7.3", "Magenta Toner Replacement Count");
            AddVKey2(3394, "1.3.6.1.4.1.2001.1.1.1.1.100.3.1.1.7.4", "Yellow Toner Replace Count");
            AddVKey2(iwhiterepl, dd.GetKey(iwhiterepl).sOID, "White Toner Replace Count");
            AddVKey2(iclearrepl, dd.GetKey(iclearrepl).sOID, "Clear Toner Replace Count");

            AddVKey2(3395, "1.3.6.1.4.1.2001.1.1.1.1.100.4.1.1.7.1", "Black Drum Replacement Count");
            AddVKey2(3396, "1.3.6.1.4.1.2001.1.1.1.1.100.4.1.1.7.2", "Cyan Drum Replacement Count");
            AddVKey2(3397, "1.3.6.1.4.1.2001.1.1.1.1.100.4.1.1.7.3", "Magenta Drum Replacement Count");
            AddVKey2(3398, "1.3.6.1.4.1.2001.1.1.1.1.100.4.1.1.7.4", "Yellow Drum Replacement Count");
            AddVKey2(iwhitedruminuse, dd.GetKey(iwhitedruminuse).sOID, "White Drum Replacement Count");
            AddVKey2(iclearclearinuse, dd.GetKey(iclearclearinuse).sOID, "Clear Drum Replacement Count");

            AddVKey2(3399, "1.3.6.1.4.1.2001.1.1.1.1.100.5.1.1.7.1", "Belt Replacement Count");
            AddVKey2(3400, "1.3.6.1.4.1.2001.1.1.1.1.100.6.1.1.7.1", "Fuser Replacement Count");

            AddVKey2(484, "1.3.6.1.2.1.25.3.2.1.3.1", "Device Description");

            AddVKey2(3571, "1.3.6.1.4.1.2001.1.1.1.1.11.1.10.170.1.8.1", "Equivalent A4/Letter Total Impressions");
            AddVKey2(4350, "1.3.6.1.4.1.2001.1.1.1.1.11.1.10.170.1.6.1", "Equivalent A4/Letter Color Impressions");
            AddVKey2(4351, "1.3.6.1.4.1.2001.1.1.1.1.11.1.10.170.1.7.1", "Equivalent A4/Letter Mono Impressions");

            // DateTime is special cased since its a report column, not a value.
            data.vkDateTime = AddVKey("", "Date/Time");

            // Model-defined counters are added after all fixed keys, so they form the last columns
            // of lVKeys.
            AddNewVarKeys();
        }

        /// <summary>
        /// Adds a fixed key to both the request list and the report column list, and attaches the
        /// model metadata found for its OID, which may be null.
        /// </summary>
        void AddVKey2(int iKey, string sOID, string sName)
        {
            VKey v = AddVKey(iKey, sOID, sName);
            lBaseVKeys.Add(v);
            data.lVKeys.Add(v);
            v.varx = ModelVarXs.Oid2VarX(sOID);
        }


        /// <summary>
        /// Takes every variable from the "_all_" model list that is not marked required="false",
        /// has no supply type, has an OID, and whose OID has no {paperSize} placeholder.
        /// </summary>
        private void AddNewVarKeys()
        {
            foreach (ModelVarXs.VarX varx in ModelVarXs.sdModel2VarXs["_all_"])
            {
                if (varx.required != "false" && string.IsNullOrEmpty(varx.supply_type) && varx.oid != null
                    && varx.oid.IndexOf("{paperSize}") <0)
                {
                    AddCounterVKey(varx);
                }
            }
        }

        /// <summary>
        /// The name passed in is only a fallback: AddVKey prefers the configured string name
        /// whenever the resolved id is positive. The key also goes into aBaseKeys so it appears in
        /// the HTML info table.
        /// </summary>
        private void AddCounterVKey(ModelVarXs.VarX varx)
        {
            string sName = ModelVarXs.GetVarInfo(varx, PsvConfig.LanguageID);
            VKey v = AddVKey(varx.oid, sName);
            v.varx = varx;
            aBaseKeys.Add(v.iKey);
            lBaseVKeys.Add(v);
            data.lVKeys.Add(v);
        }


        /// <summary>
        /// Maps job-log column prefixes to labels; each key ends with "." so it matches an OID with
        /// its row suffix cut off.
        /// </summary>
        private void LoadLogNames()
        {
            dLogName = new Dictionary<string, string>();
            dLogName[oidJobLogPaperSize] = "Paper Size";
            dLogName[oidJobLogBase + "3."] = "Color Pages";
            dLogName[oidJobLogBase + "4."] = "Mono Pages";
            dLogName[oidJobLogPageCount] = "Total Pages";
            dLogName[oidJobLogBase + "6."] = "Total Sheets";
            dLogName[oidJobLogBase + "7."] = "1-Side Color Sheets";
            dLogName[oidJobLogBase + "8."] = "2-Side Color Sheets";
            dLogName[oidJobLogBase + "9."] = "1-Side Mono Sheets";
            dLogName[oidJobLogBase + "10."] = "2-Side Mono Sheets";
        }

        /// <summary>
        /// Builds a label from a job-log OID. For the prefix followed by "7.100", sOidBase is the
        /// prefix plus "7.", the row is "100", and the paper size is read from the prefix plus
        /// "2.100", giving for example "A4 1-Side Color Sheets". Without a paper size the result
        /// starts with a space; with neither part it is null.
        /// </summary>
        private string LogName(string sOid, Dictionary<int, string> dKey2Value)
        {
            if (dLogName == null)
            {
                LoadLogNames();
            }

            int ipos = sOid.LastIndexOf('.');
            ipos++;
            string sOidBase = sOid.Substring(0, ipos);
            string sSheet = sOid.Substring(ipos); // the last (sheet) number.
            string sOid2 = oidJobLogPaperSize + sSheet;
            string s = null;  // default (for no sheetnames inside pages)
            // GetVKey registers the paper-size OID if it has not been seen, so the lookup always
            // yields an id.
            int iKey2 = GetVKey(sOid2).iKey;
            if (dKey2Value.ContainsKey(iKey2))
            {
                s += dKey2Value[iKey2];
            }

            if (dLogName.ContainsKey(sOidBase))
            {
                s += " " + dLogName[sOidBase];
            }
            return s;
        }

        /// <summary>
        /// Fills the printer's request queue from lBaseVKeys after its first response. A key is
        /// skipped if it is on the exclusion list for a particular model, if its data-dictionary
        /// condition fails for the printer, if the printer reports it unsupported, or if its
        /// metadata lists models that do not include this one. Ids of zero or below skip the first
        /// two checks. Requests are only queued here; SendNextRequest sends them.
        /// </summary>
        private void PrepareRequestOids(PrinterData pd)
        {
            if (bDebug)
            {
                w("<li>Prepare " + HttpUtility.HtmlEncode(pd.p.Address) + " : " + HttpUtility.HtmlEncode(pd.p.Model));
            }

            foreach (VKey v in lBaseVKeys)
            {
                if (v.iKey > 0)
                {
                    if (pd.p.Model == "MB491" && NotSupportedByMB491(v.iKey))
                    {
                        if (bDebug) // these have incomplete OID tree, so don't query them
                        {
                            w("<br>" + v.iKey + " not for MB491");
                        }
                        continue;
                    }

                    DataDict.KeyElement key = PsvConfig.datadict.GetKey(v.iKey);
                    if (key != null && key.iCondition > 0)
                    {
                        bool PrinterIsNotCond;
                        // The assignment inside the condition stores the negated cached condition
                        // result and tests it in one step.
                        if (PrinterIsNotCond = !pd.p.CheckCondCached(key.iCondition))
                        {
                            if (bDebug)
                            {
                                w("<br>No Condition Key:" + v.iKey + " Cond:" + key.iCondition);
                            }
                            continue;
                        }
                    }
                }
                if (pd.p.NotSupportedKey(v.iKey, pdbod))
                {
                    if (bDebug)
                    {
                        w("<br>Not supported Key:" + v.iKey + " OID: " + v.sOID);
                    }
                    continue;
                }

                // A key with no metadata or no model list is requested from every printer that
                // passed the checks above.
                if (v.varx == null || v.varx.sdModels == null || v.varx.sdModels.ContainsKey(pd.p.Model))
                {
                    pd.qRequests.Enqueue(v.sOID);
                }
            }
        }

        /// <summary>
        /// Linear scan of the exclusion list; it is checked only for printers whose model string
        /// equals the one tested in PrepareRequestOids.
        /// </summary>
        private bool NotSupportedByMB491(int key)
        {
            for (int i = 0; i < noMB491.Length; i++)
            {
                if (key == noMB491[i])
                    return true;
            }
            return false;
        }


        private static int[] noMB491 = new int[] {
            326, 327, 328, // Cyan, Magenta, Yellow toner
            334, 335, // Magenta, Yellow drum count
            1418, 1419, 1420, // Cyan, Magenta, Yellow drum max
            340, 1421, // belt count, belt max
            341, 1422, // fuser count, fuser max
            3392, 3393, 3394, // Cyan, Magenta, Yellow toner replacement
            3396, 3397, 3398, // Cyan, Magenta, Yellow drum replacement
            3399, 3400, // belt, fuser replacement
        };

        /// <summary>
        /// Runs one complete collection pass inside TraceUtil.TryLog. After building per-printer
        /// state it sends a probe, processes responses as they arrive and feeds each printer its
        /// next request. When three passes in a row bring no response it fetches MFP and PJL data
        /// and saves everything. A client disconnect ends it early, before anything is saved.
        /// </summary>
        public void GetDataAsync(bool bPrepareKeys)
        {
            TraceUtil.TryLog(() =>
            {
                using (AsyncSNMP aSNMP = new AsyncSNMP())
                {
                    aSNMP.InitSnmp1();
                    // iSize 10 means requests go out in batches of up to 10 OIDs until a batch
                    // fails and the printer drops to single-OID requests.
                    Dictionary<string, PrinterData> dAddress2PrData = new Dictionary<string, PrinterData>();
                    foreach (PSVPrinter p in IpAddress2PSVPrinter.Values)
                    {
                        PrinterData pd = new PrinterData();
                        pd.p = p;
                        pd.iSize = 10;
                        dAddress2PrData[p.IPaddress] = pd;
                    }

                    wf("<p>"); // send header to browser, keep alive.

                    // Keys must be ready before the first response is handled, because
                    // PrepareRequestOids reads lBaseVKeys and value storage needs data.vkDateTime.
                    if (bPrepareKeys)
                    {
                        PrepareKeys();
                    }


                    // Every printer gets the same single-OID probe; whichever printers answer are
                    // marked as responding. The probe's answer then goes through normal value
                    // storage under its own key.
                    foreach (PSVPrinter p in IpAddress2PSVPrinter.Values)
                    {
                        aSNMP.Snmp1GetRequest(p.IPaddress, PsvConfig.SnmpGetCommunity,
                            "1.3.6.1.2.1.43.5.1.1.3.1");
                    }

                    dtStart = DateTime.Now;

                    // iLoopCount counts outer passes in a row that found no response; any response
                    // resets it, so the loop ends after about three idle one-second passes.
                    int iLoopCount = 0; // premature exit counter.
                    int iMaxRetries = 3;
                    while (iLoopCount < iMaxRetries)
                    {
                        while (aSNMP.qSnmpResponses.Count > 0)
                        {
                            // Returning here skips GetAdditionalData and SavePrinterData, so
                            // values collected so far are not stored.
                            if (!PSVCore.Web.Hx.IsClientConnected)
                            {
                                return;
                            }

                            iLoopCount = 0;

                            SnmpResponse sr = (SnmpResponse)aSNMP.qSnmpResponses.Dequeue();
                            // Responses from addresses outside the printer map are dropped.
                            if (dAddress2PrData.ContainsKey(sr.address))
                            {
                                PrinterData pd = dAddress2PrData[sr.address]; // pd.p
                                // Only a printer's first response builds its request queue and
                                // counts it as found; later responses skip this.
                                if (!pd.responded)
                                {
                                    pd.responded = true;
                                    aSNMP.iCountPrinters++;
                                    PrepareRequestOids(pd);
                                }

                                // The next request is sent before the current response is stored,
                                // so each response from a printer triggers that printer's next
                                // batch.
                                SendNextRequest(aSNMP, pd);
                                // Progress is attempted at every hundredth request; wCounts itself
                                // limits output to once per second.
                                if (aSNMP.iCountRequests % 100 == 0)
                                {
                                    wCounts(aSNMP, IpAddress2PSVPrinter.Count);
                                }
                                if (bDebug)
                                {
                                    w("<li>Response from: " + sr.address + " status: " + sr.errorStatus + " count: " + sr.data.Count);
                                }

                                // is this a paper size response with no matches?
                                if (sr.errorStatus == snmp_NoSuchName)
                                {
                                    // A multi-variable request failed as a whole. The printer
                                    // switches to single-OID requests and every OID of the failed
                                    // batch is queued again on its own, so only the truly missing
                                    // OIDs end up unanswered; nothing from this response is
                                    // stored.
                                    if (sr.data.Count > 1)
                                    {
                                        pd.iSize = 1;
                                        foreach (SnmpData snmpData in sr.data)
                                        {
                                            pd.qRequests.Enqueue(snmpData.oid);
                                        }
                                        continue;
                                    }
                                }

                                // Values are stored for successful responses and for a single-OID
                                // noSuchName, whose one variable is then recorded as missing.
                                if (sr.errorStatus == snmp_OK ||
                                    sr.errorStatus == snmp_NoSuchName && sr.data.Count == 1)
                                {
                                    if (bDebug)
                                    {
                                        w("<br> === " + HttpUtility.HtmlEncode(sr.data[0].oid) + " " + sr.data[0].type + " " + HttpUtility.HtmlEncode(sr.data[0].value));
                                    }

                                    // this retries similar responses without the trailing ".0".
                                    if (sr.errorStatus == snmp_NoSuchName)
                                    {
                                        // When a single OID ending in ".0" has no value, the same
                                        // OID without ".0" is queued. The mapping keeps the
                                        // original OID, so that when the shorter OID answers its
                                        // value is stored under the original key. For example, a
                                        // value for X arrives for an earlier request of X.0 and is
                                        // saved under X.0's id.
                                        string sResp = sr.data[0].oid; 
                                        if (sr.data[0].type == SnmpmgrObjTypes.otNoSuchObject || sr.data[0].type == SnmpmgrObjTypes.otNull)
                                        {
                                            if (sResp.EndsWith(".0"))
                                            {
                                                string s = sResp.Substring(0, sResp.Length - 2);
                                                pd.qRequests.Enqueue(s);
                                                if (!dOid2EqOid.ContainsKey(s))
                                                {
                                                    dOid2EqOid[s] = sResp;
                                                }
                                            }

                                        }
                                    }
                                    // The first stored response for an address creates its value
                                    // map and stamps the Date/Time key with the local time of that
                                    // moment as a string.
                                    Dictionary<int, string> dAddress2Data;
                                    if (!data.dAddress2Data.ContainsKey(sr.address))
                                    {
                                        dAddress2Data = new Dictionary<int, string>();
                                        data.dAddress2Data[sr.address] = dAddress2Data;
                                        dAddress2Data[data.vkDateTime.iKey] = System.DateTime.Now.ToString();
                                    }
                                    else
                                    {
                                        dAddress2Data = data.dAddress2Data[sr.address];
                                    }

                                    foreach (SnmpData snmpData in sr.data)
                                    {
                                        if (bDebug)
                                        {
                                            w("<li>Processing: " + HttpUtility.HtmlEncode(sr.address) + " : " + HttpUtility.HtmlEncode(snmpData.oid) +
                                              " = " + HttpUtility.HtmlEncode(snmpData.value) + " : " + snmpData.type);
                                        }
                                        // Counted per returned variable, not per response.
                                        aSNMP.iCountResponses++;
                                        // A missing value is stored as null under the OID's key.
                                        // In the ".0" retry case, the value from the shorter OID
                                        // later replaces it under the same id.
                                        if (snmpData.type == SnmpmgrObjTypes.otNoSuchObject || snmpData.type == SnmpmgrObjTypes.otNull)
                                        {
                                            // this handles no value for the key selected.
                                            VKey vk = GetVKey(snmpData.oid);
                                            if (vk != null)
                                            {
                                                dAddress2Data[vk.iKey] = null;
                                            }
                                        }
                                        else if (snmpData.oid.IndexOf(oidJobLogPageCount) >= 0)
                                        {
                                            // GetNext moves on to the next job-log row, whatever
                                            // this row's count is. When the next OID leaves column
                                            // 5 it falls through to the generic branch below, is
                                            // stored under its own key, and the walk stops.
                                            aSNMP.Snmp1GetNextRequest(sr.address, pd.p.GetCommunity(), snmpData.oid);
                                            int iTotalPageCountSheets;
                                            // Only rows with a positive page count are stored and
                                            // expanded. For a row suffix ".101" with value "12",
                                            // the OIDs for columns 2, 3, 4 and 6 to 10 with ".101"
                                            // are queued; column 5 is skipped because it is the
                                            // one just received.
                                            if (int.TryParse(snmpData.value, out iTotalPageCountSheets) && iTotalPageCountSheets > 0)
                                            {
                                                dAddress2Data[GetVKey(snmpData.oid).iKey] = snmpData.value;
                                                string s = snmpData.oid;
                                                // The suffix keeps its leading dot, so appending it
                                                // to the prefix plus column number gives a complete
                                                // OID.
                                                string s2 = s.Substring(s.LastIndexOf('.')); // ".xxx";

                                                for (int iSpecialOid = 2; iSpecialOid <= 10; iSpecialOid++)
                                                {
                                                    if (iSpecialOid == 5)
                                                        continue; // already handled.
                                                    {
                                                        string sSpecialOid = oidJobLogBase + iSpecialOid.ToString() + s2;
                                                        pd.qRequests.Enqueue(sSpecialOid);
                                                    }
                                                }
                                            }
                                        }
                                        else if (snmpData.oid.IndexOf(oidJobLogPaperSize) >= 0)
                                        {
                                            // The first row suffix seen for a paper size name is
                                            // kept for all printers, and the name is also stored
                                            // as this printer's value for that OID.
                                            string sPaperSize = snmpData.value;
                                            string sOidEnd = snmpData.oid.Substring(snmpData.oid.LastIndexOf('.'));
                                            if (!data.dPaperSize2Index.ContainsKey(sPaperSize))
                                            {
                                                data.dPaperSize2Index[sPaperSize] = sOidEnd;
                                            }
                                            dAddress2Data[GetVKey(snmpData.oid).iKey] = sPaperSize;
                                        }
                                        else
                                        {
                                            // Generic value: if this OID was a ".0"-less retry,
                                            // the value is stored under the key of the OID
                                            // originally requested.
                                            string sNewOid = snmpData.oid;
                                            if (dOid2EqOid.ContainsKey(sNewOid))
                                            {
                                                sNewOid = dOid2EqOid[sNewOid];
                                            }
                                            int iKey = GetVKey(sNewOid).iKey;
                                            dAddress2Data[GetVKey(sNewOid).iKey] = snmpData.value;
                                        }
                                    }
                                }
                            }
                        }

                        iLoopCount++;


                        // Each idle or busy pass probes non-responding printers again while their
                        // retry count is at most iMaxRetries. Responding printers get another
                        // request, so a printer whose reply went missing still moves on through
                        // its queue.
                        foreach (PrinterData pr in dAddress2PrData.Values)
                        {
                            if (!pr.responded)
                            {
                                if (pr.iRetry <= iMaxRetries)
                                {
                                    aSNMP.Snmp1GetRequest(pr.p.Address, pr.p.GetCommunity(), "1.3.6.1.2.1.43.5.1.1.3.1");
                                    pr.iRetry++;
                                }
                            }
                            else
                            {
                                SendNextRequest(aSNMP, pr);
                                wCounts(aSNMP, IpAddress2PSVPrinter.Count);
                            }
                        }
                        wf("\r\n"); // server may close prematurely, this helps the browser to give good output.
                        // One second between passes; together with the three-pass limit this sets
                        // how long the loop waits for late replies.
                        Thread.Sleep(1000);
                    } // --- end of big loop! while loop count
                    wCounts(aSNMP, IpAddress2PSVPrinter.Count);
                    // Runs before saving, so values from the MFP and PJL fetches are stored too.
                    GetAdditionalData();
                    SavePrinterData();

                    w("<p>Done. " + dAddress2PrData.Count + " addresses, " +
                        aSNMP.iCountRequests + " requests, " +
                        aSNMP.iCountResponses + " responses.");

                }
            });
        }

        /// <summary>
        /// Writes every collected value of each known address with one timestamp per printer. This
        /// includes null values, the Date/Time string and the raw PJL response kept under key 3424.
        /// Addresses missing from the printer map are skipped.
        /// </summary>
        private void SavePrinterData()
        {
            PsvDatabase pdb = pdbod.pdb;
            foreach (KeyValuePair<string, Dictionary<int, string>> kv in data.dAddress2Data)
            {
                string sAddress = kv.Key;
                if (IpAddress2PSVPrinter.ContainsKey(sAddress))
                {
                    PSVPrinter p = IpAddress2PSVPrinter[sAddress];
                    DateTime dt = System.DateTime.Now;
                    foreach (KeyValuePair<int, string> kv2 in kv.Value)
                    {
                        p.SaveVarVal(pdb, kv2.Key, kv2.Value, dt);
                    }
                }
            }
        }

        /// <summary>
        /// Runs after SNMP collection, for each address that produced data. Color MFPs, detected
        /// from the model name key, get extra usage counts. Mono MFPs, detected from the device
        /// description key, get their own counters. Some printers also get a PJL usage report over
        /// port 9100. Fetched values are merged into the same per-address map, replacing values
        /// with the same key, and an exception in an MFP fetch is logged while the loop goes on.
        /// </summary>
        private void GetAdditionalData()
        {
            // Key of one specific job-log page-count row; a printer that reported a value for it
            // qualifies for the PJL request below.
            int imcproot = GetVKey("1.3.6.1.4.1.2001.1.1.1.1.11.1.10.150.1.5.100").iKey;
            foreach (var v in data.dAddress2Data)
            {
                string s = v.Key;
                var d = v.Value;
                string okimodelname = KeyValue(d, DDKeys.VelrotroModelName);

                if (okimodelname != null && PX724LMFP.IsColorMFP(okimodelname))
                {
                    try
                    {
                        w("<br>" + HttpUtility.HtmlEncode(s) + " : " + HttpUtility.HtmlEncode(okimodelname) + " Getting Color MFP Usage ...");
                        var px = PX724LMFP.GetC5550UsageCounts(s);
                        foreach (var v2 in px)
                        {
                            d[v2.Key] = v2.Value;
                        }
                    }
                    catch (Exception ex)
                    {
                        w("Error: " + ex.Message + "\r\n");
                        if (bDebug)
                        {
                            w(ex.StackTrace);
                        }
                    }
                }

                string ddmodel = KeyValue(d, DDKeys.DeviceDescription);
                if (ddmodel != null && MonoMfp.IsMonoMFP(ddmodel))
                {
                    try
                    {
                        w("<br>" + HttpUtility.HtmlEncode(s) + " : " + HttpUtility.HtmlEncode(ddmodel) + " Getting Mono MFP Usage ...");
                        var sd = MonoMfp.GetMonoMfpData(s, PsvConfig.datadict);
                        foreach (var v2 in sd)
                        {
                            if (bDebug)
                            {
                                string sName = PsvConfig.datadict.GetStringName(v2.Key, 11);
                                w("<li>" + v2.Key + " : " + HttpUtility.HtmlEncode(sName) + " : " + HttpUtility.HtmlEncode(v2.Value));
                            }
                            d[v2.Key] = v2.Value;
                        }
                    }
                    catch (Exception ex)
                    {
                        w("Error: " + ex.Message + "\r\n");
                        if (bDebug)
                        {
                            w(ex.StackTrace);
                        }
                    }
                }
                bool bEFI = IsEFI(okimodelname);
                // PJL is requested only when the device description contains none of the listed
                // unsupported strings. It also needs one of the following: the model name is in
                // the EFI list, the job-log row above was reported, or the description contains a
                // specific model string.
                if (!ddmodel.ContainsInv(PJLUsageData.arrPJLNotSupported))
                {
                    if (bEFI || d.ContainsKey(imcproot) || ddmodel.ContainsInv("MC860"))
                    {
                        // The PJL exchange may wait up to 60 seconds per printer, which adds to
                        // the total run time.
                        int iMaxWaitSec = 60;
                        wf("<br>" + HttpUtility.HtmlEncode(s) + " : " + HttpUtility.HtmlEncode(ddmodel) + " Getting Usage Report data...");
                        if (!GetP9100PjlUsageReport(s, iMaxWaitSec, P9100AsyncAll.pjlUsageReport))
                        {
                            w("Error communicating with printing device.");
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Returns null both when the key is absent and when it was stored as null.
        /// </summary>
        private string KeyValue(Dictionary<int, string> dKey2Value, DDKeys iKey)
        {
            if (!dKey2Value.ContainsKey((int)iKey)) { return null; }
            else
            {
                return dKey2Value[(int)iKey];
            }
        }

        /// <summary>
        /// Tests the model name against a list kept in the value of data-dictionary condition 141.
        /// That comma-separated list is read once into a static cache, with entries trimmed and
        /// upper-cased, and the test trims and upper-cases the name the same way. A null or empty
        /// name returns false before the cache is touched.
        /// </summary>
        private bool IsEFI(string sVelrotroModelName)
        {
            if (string.IsNullOrEmpty(sVelrotroModelName)) return false;
            this.TryCatch(() =>
            {
                if (dEfiModels == null)
                {
                    dEfiModels = new Dictionary<string, bool>();
                    string s = PsvConfig.datadict.GetCondition(141).Value;
                    foreach (string t in s.Split(','))
                    {
                        string u = t.Trim();
                        if (u != "")
                        {
                            dEfiModels[u.ToUpper()] = true;
                        }
                    }
                }
            });
            return dEfiModels.ContainsKey(sVelrotroModelName.Trim().ToUpper());
        }


        /// <summary>
        /// Static, so the EFI list is loaded once and shared by every instance.
        /// </summary>
        private static Dictionary<string, bool> dEfiModels = null;

        /// <summary>
        /// Fills data from the last stored values instead of querying printers; each known address
        /// gets a fresh value map. A stored raw PJL response is parsed first so dPJLVKeys is
        /// rebuilt. The id loop then runs over dVKeys, which includes ids the parse just
        /// registered, so stored values replace parsed ones. PrepareKeys must have run for the base
        /// ids to be present.
        /// </summary>
        public void LoadValuesFromDB()
        {
            PsvDatabase pdb = pdbod.pdb;
            foreach (KeyValuePair<string, PSVPrinter> kv in IpAddress2PSVPrinter)
            {
                data.dAddress2Data[kv.Key] = new Dictionary<int, string>();
                Dictionary<int, string> dAddress2Data = data.dAddress2Data[kv.Key];
                PSVPrinter p = kv.Value;

                VarValLog vv = VarValLog.GetVarVal(pdb, p.P_ID, 3424);
                if (vv != null && !string.IsNullOrEmpty(vv.sValue))
                {
                    ParseAndLoadPJLResponse(kv.Key, vv.sValue);
                }
                foreach (int iKey in data.dVKeys.Keys)
                {
                    VarValLog vv2 = VarValLog.GetVarVal(pdb, p.P_ID, iKey);
                    if (vv2 != null && !string.IsNullOrEmpty(vv2.sValue))
                    {
                        dAddress2Data[iKey] = vv2.sValue;
                    }
                }
            }
        }

        /// <summary>
        /// Sends the PJL command over TCP port 9100, waiting up to iMaxWaitSec for a reply, and
        /// parses the reply into data. An empty reply or any exception returns false, with details
        /// written only in debug mode.
        /// </summary>
        private bool GetP9100PjlUsageReport(string sAddress, int iMaxWaitSec, string sPJLCommand)
        {
            try
            {
                int iPortPJL = 9100;
                string sPJLResp = string.Empty;
                if (bDebug)
                {
                    wf("<br>Sending PJL request to: " + sAddress + " : " + sPJLCommand);
                }
                sPJLResp = Port9100.PJLWriteRead(sAddress, iPortPJL, iMaxWaitSec, sPJLCommand, true);
                if (string.IsNullOrEmpty(sPJLResp))
                {
                    if (bDebug)
                    {
                        w("\r\n Error: no PJL response.");
                    }
                    return false;
                }
                ParseAndLoadPJLResponse(sAddress, sPJLResp);
                return true;
            }
            catch (Exception ex)
            {
                if (bDebug)
                {
                    w("\r\n Error: " + ex.Message + "\r\n" + ex.StackTrace);
                }
                return false;
            }
        }

        /// <summary>
        /// Requires an existing value map for the address, since the indexer throws otherwise. The
        /// raw response is kept under key 3424. Only names containing ALLNUMPAGE or NUMPAGE-MAIN
        /// become values, registered in dPJLVKeys with the PJL name as their OID. The first
        /// matching name fixes the prefix that is stripped from display names, for example
        /// "ALLNUMPAGE|NUMSHEET|TOTAL" shows as "NUMSHEET|TOTAL".
        /// </summary>
        private void ParseAndLoadPJLResponse(string sAddress, string sPJLResponse)
        {
            Dictionary<string, Dictionary<string, string>> dPJLResults = PJLParser.ParseMultiplePJLCommands(sPJLResponse);

            Dictionary<int, string> dAddress2Data = data.dAddress2Data[sAddress];

            dAddress2Data[3424] = sPJLResponse;

            string sPrefix = string.Empty;
            foreach (Dictionary<string, string> dNameValue in dPJLResults.Values)
            {
                foreach (KeyValuePair<string, string> kv in dNameValue)
                {
                    if (kv.Key.ContainsInv(new string[] { "ALLNUMPAGE", "NUMPAGE-MAIN" }))
                    {
                        if (string.IsNullOrEmpty(sPrefix))
                        {
                            sPrefix = kv.Key.ContainsInv("ALLNUMPAGE") ?
                                "ALLNUMPAGE" + "|" :
                                "NUMPAGE-MAIN" + "|";
                        }
                        VKey v = GetVKey(kv.Key);
                        v.sName = kv.Key.Replace(sPrefix, string.Empty);
                        dAddress2Data[v.iKey] = kv.Value;
                        // A later response with the same name overwrites the value but keeps the
                        // same id, since GetVKey returns the existing key.
                        data.dPJLVKeys[v.iKey] = v;
                    }
                }
            }
        }

        // called from Usage Report
        private void wCounts(AsyncSNMP aSNMP, int iAddressCount)
        {
            DateTime dt = System.DateTime.Now;
            TimeSpan ts = dt.Subtract(dtStart);
            int iElapsedSecs2 = (int)ts.TotalSeconds;
            if (iElapsedSecs2 == iElapsedSecs)
            {
                return;
            }
            iElapsedSecs = iElapsedSecs2;
            w("<br> Addresses: " + aSNMP.iCountPrinters + " / " + iAddressCount +
                " Data: " + aSNMP.iCountResponses + " / " + aSNMP.iCountRequests);
            wf(" Time: " + ts.TotalSeconds.ToString("N1") + " sec.");
        }

        /// <summary>
        /// With queued OIDs it sends one OID when the printer is in single mode, else a batch of up
        /// to 10. With an empty queue on a responding printer, the first call starts the job-log
        /// walk with a GetNext on the page-count prefix, except for one excluded model. Later calls
        /// only mark the address as finished. Rows found by the walk refill the queue, so the
        /// printer is revisited.
        /// </summary>
        private void SendNextRequest(AsyncSNMP aSNMP, PrinterData pd)
        {
            string sCommunity = pd.p.GetCommunity();
            if (pd.qRequests.Count > 0)
            {
                if (pd.iSize == 1)
                {
                    string s = pd.qRequests.Dequeue();
                    if (bDebug)
                    {
                        wf("<li>Requesting: " + HttpUtility.HtmlEncode(pd.p.Address) + " : " + HttpUtility.HtmlEncode(s));
                    }
                    aSNMP.Snmp1GetRequest(pd.p.Address, sCommunity, s);
                }
                else
                {
                    List<string> a = new List<string>();
                    for (int i = 0; i < 10 && pd.qRequests.Count > 0; i++)
                    {
                        a.Add(pd.qRequests.Dequeue());
                    }
                    aSNMP.Snmp1GetRequest(pd.p.Address, sCommunity, a);
                    if (bDebug)
                    {
                        wf("<li>Requesting: " + HttpUtility.HtmlEncode(pd.p.Address) + " : " + HttpUtility.HtmlEncode(String.Join(",", a)));
                    }
                }
            }
            else // this printer is done.
            {
                if (pd.responded)
                {
                    string s;
                    if (!dAddr2Sts.ContainsKey(pd.p.Address))
                    {
                        s = "1";
                    }
                    else
                    {
                        s = "2";
                    }
                    dAddr2Sts[pd.p.Address] = s;
                    if (s == "1")
                    {   // THIS IS FIRST RESPONSE, query for multi oid before the final query (or its moot)
                        bool bSupported = pd.p.Model != "MB491";
                        if (bDebug)
                        {
                            w("<br>supported? " + HttpUtility.HtmlEncode(pd.p.Model) + " : " + oidJobLogPageCount + " : " + bSupported);
                        }
                        if (bSupported)
                        {
                            aSNMP.Snmp1GetNextRequest(pd.p.Address, sCommunity, oidJobLogPageCount);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Maps an OID retried without ".0" back to the OID first requested, so a late value is
        /// stored under the original key; the first mapping for an OID is kept.
        /// </summary>
        private Dictionary<string, string> dOid2EqOid = new Dictionary<string, string>(); // in case the oid doesn't match, this contains the next oid to query.
        /// <summary>
        /// Per-address progress once the queue has emptied: "1" after the first time, when the
        /// job-log walk is started, and "2" afterwards.
        /// </summary>
        private Dictionary<string, string> dAddr2Sts = new Dictionary<string, string>();


        private void wb(string s)
        {
            sb.Append(s);
        }

        /// <summary>
        /// White, centered table row used for every data row.
        /// </summary>
        private void wbtrc()
        {
            sb.Append("<tr bgcolor='white' align='center'>");
        }
        private void wbtr(string sColor)
        {
            sb.Append("<tr bgcolor='" + sColor + "'>");
        }
        private void wbtd(string s)
        {
            // Replaces an empty value with a non-breaking space so the cell keeps its border; the
            // content is not HTML-encoded, so callers encode values themselves.
            if (string.IsNullOrEmpty(s)) s = "&nbsp;"; // <td> empty table cell data tag
            sb.Append("<td>" + s + "</td>");
        }
        private void wbth(string s)
        {
            sb.Append("<th>" + s + "</th>");
        }// <th> column header table cell data

        /// <summary>
        /// Looks up a configured display string for a DDK value.
        /// </summary>
        protected string SN(PSVCore.DDK eKey)
        {
            return PsvConfig.StringName(eKey);
        }

        /// <summary>
        /// Builds CSV text with two header lines, one of column names and one of OID-based ids,
        /// followed by one line per address in sorted address order. Columns are grouped as
        /// address, Date/Time, lVKeys (without engine counters when hidden), PJL keys, color-MFP
        /// counters and mono-MFP counters. The same filters are used in all three parts so the
        /// columns line up. Values are written as they are, without quoting.
        /// </summary>
        public string CreateCsvReport()
        {
            bool bMonoMFPFound = false;
            bool bColorMFPFound = false;
            List<int> aKey = null;

            // The capacity is only a size hint of 1000 characters per printer.
            sb = new StringBuilder(1000 * data.dAddress2Data.Count);
            // The PJL ids are copied into an array so the header and data loops can walk them in
            // the same reverse order by index.
            int[] aPjlKeys = new int[data.dPJLVKeys.Count];
            data.dPJLVKeys.Keys.CopyTo(aPjlKeys, 0);
            Dictionary<int, bool> dCounters = null;
            // dCounters is built only when counters are hidden; every use is guarded by
            // bShowEngineCounts first, so it is never read while null.
            if (!bShowEngineCounts) {
                dCounters = new Dictionary<int, bool>();
                foreach (int ik in aCounterKeys)
                {
                    dCounters[ik] = true;
                }
            }
            // ====================== HEADER ROW 
            // === header NAME row
            wb("Address,");
            wb("Date/Time,");
            foreach (VKey v in data.lVKeys)
            {
                if (bShowEngineCounts || !dCounters.ContainsKey(v.iKey))
                {
                    wb(v.sName + ",");
                }
            }
            bool bPjlKeys = data.dPJLVKeys != null && 0 < data.dPJLVKeys.Count;
            if (bPjlKeys)
            {
                // Descending id order, skipping the ROWS and Columns names; the id row and the
                // data rows repeat exactly this walk.
                for (int i = aPjlKeys.Length - 1; i >= 0; i--)
                {
                    VKey v = data.dPJLVKeys[aPjlKeys[i]];
                    if (v.sName == "ROWS" || v.sName == "Columns")
                    {
                        continue;
                    }

                    wb(v.sName + ",");
                }
            }
            // Decides whether the MFP column groups appear at all; each data row then fills them,
            // or leaves them empty.
            GetDeviceStatus(out bColorMFPFound, out bMonoMFPFound);

            if (bColorMFPFound)
            {
                foreach (string sName in PX724LMFP.GetCounterNames())
                {
                    wb(sName + ",");
                }
            }
            if (bMonoMFPFound)
            {
                foreach (int k in MonoMfp.aKeysMonoMFP)
                {
                    string sName = PsvConfig.datadict.StringName(k, 11);
                    wb(sName + ",");
                }
            }

            wb("\r\n"); // ---- end name row
            // The two leading empty cells sit under Address and Date/Time. Each id is the OID with
            // the common vendor prefix removed, so the prefix followed by ".1.3530.0" shows as
            // ".1.3530.0".
            wb(",,"); // ---- id key row
            string sOidProot = "1.3.6.1.4.1.2001.1.1.1.1";
            foreach (VKey v in data.lVKeys)
            {
                if (bShowEngineCounts || !dCounters.ContainsKey(v.iKey))
                {
                    wb(v.sOID.Replace(sOidProot, "") + ",");
                }
            }
            if (bPjlKeys)
            {
                for (int i = aPjlKeys.Length - 1; i >= 0; i--)
                {
                    VKey v = data.dPJLVKeys[aPjlKeys[i]];
                    if (v.sName == "ROWS" || v.sName == "Columns")
                    {
                        continue;
                    }
                    wb("PJL" + v.iKey + ",");
                }
            }
            if (bColorMFPFound)
            {
                aKey = PX724LMFP.GetCounterIds();
                foreach (int i in aKey)
                {
                    wb("ColorMFP" + i + ",");
                }
            }
            if (bMonoMFPFound)
            {
                foreach (int k in MonoMfp.aKeysMonoMFP)
                {
                    wb("MonoMFP" + k + ",");
                }
            }

            wb("\r\n"); // --- end ID row
            //=========================== end HEADER row

            foreach (var kv in data.dAddress2Data)
            {
                string sAddress = kv.Key;
                var dKey2Value = kv.Value;
                wb(sAddress + ",");
                if (data.vkDateTime != null && dKey2Value.ContainsKey(data.vkDateTime.iKey))
                {
                    wb(dKey2Value[data.vkDateTime.iKey]);
                }
                wb(",");

                foreach (VKey v in data.lVKeys)
                {
                    if (bShowEngineCounts || !dCounters.ContainsKey(v.iKey))
                    {
                        if (dKey2Value.ContainsKey(v.iKey))
                        {
                            string s = dKey2Value[v.iKey];
                            // Empty values and values starting with "-" give a blank cell, but the
                            // comma is always written so later columns stay aligned.
                            if (!string.IsNullOrEmpty(s) && !s.StartsWith("-"))
                            {
                                wb(s);
                            }
                        }
                        wb(",");
                    }
                }

                if (bPjlKeys)
                {
                    for (int i = aPjlKeys.Length - 1; i >= 0; i--)
                    {
                        VKey v = data.dPJLVKeys[aPjlKeys[i]];
                        if (v.sName == "ROWS" || v.sName == "Columns")
                        {
                            continue;
                        }
                        // A missing PJL value still writes its separator to keep the column count.
                        if (!dKey2Value.ContainsKey(v.iKey))
                        {
                            wb(",");
                            continue;
                        }
                        wb(dKey2Value[v.iKey] + ",");
                    }
                }

                if (bColorMFPFound)
                {
                    // Rows that are not color MFPs get one empty cell per color-MFP counter, so
                    // later columns stay aligned.
                    string s1 = Key2Value(dKey2Value, 194);
                    if (!string.IsNullOrEmpty(s1) && PX724LMFP.IsColorMFP(s1))
                    {
                        foreach (int i in aKey)
                        {
                            if (dKey2Value.ContainsKey(i))
                            {
                                wb(dKey2Value[i]);
                            }
                            wb(",");
                        }
                    }
                    else
                    {
                        foreach (int i in aKey) // just make an empty row.
                        {
                            wb(",");
                        }
                    }
                }

                // The model comes from key 194, or from the device description key 484 when 194 is
                // empty.
                string sVelrotroModelName = Key2Value(dKey2Value, 194);
                if (string.IsNullOrEmpty(sVelrotroModelName))
                {
                    sVelrotroModelName = Key2Value(dKey2Value, 484);
                }
                if (MonoMfp.IsMonoMFP(sVelrotroModelName))
                {
                    foreach (int k in MonoMfp.aKeysMonoMFP)
                    {
                        if (dKey2Value.ContainsKey(k))
                        {
                            wb(dKey2Value[k]);
                        }
                        wb(",");
                    }
                }
                else if (bMonoMFPFound)
                {
                    foreach (int k in MonoMfp.aKeysMonoMFP)
                    {
                        wb(",");
                    }
                }

                wb("\r\n");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Checks the key set to see if any of the printers are MFPs.
        /// </summary>
        /// <param name="bColorMFPFound"></param>
        /// <param name="bMonoMFPFound"></param>
        private void GetDeviceStatus(out bool bColorMFPFound, out bool bMonoMFPFound)
        {
            bColorMFPFound = false;
            bMonoMFPFound = false;
            string sVelrotroModelName = string.Empty;
            Dictionary<int, string> dKey2Value;
            // Color MFPs are found by the key 194 model name. Mono MFPs are checked only when that
            // name is empty, using key 484. The scan stops once both kinds are found.
            foreach (var kv2 in data.dAddress2Data)
            {
                dKey2Value = kv2.Value;
                sVelrotroModelName = Key2Value(dKey2Value, 194);
                if (!bColorMFPFound && PX724LMFP.IsColorMFP(sVelrotroModelName) && dKey2Value.Count > 0)
                {
                    bColorMFPFound = true;
                }

                if (!bMonoMFPFound && string.IsNullOrEmpty(sVelrotroModelName))
                {
                    sVelrotroModelName = Key2Value(dKey2Value, 484);
                    if (MonoMfp.IsMonoMFP(sVelrotroModelName) && dKey2Value.Count > 0)
                    {
                        bMonoMFPFound = true;
                    }
                }
                if (bMonoMFPFound && bColorMFPFound)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Builds an XML document with site attributes on the root, then a names element, an IDs
        /// element and one Printer element per address. Attribute names are "k" plus the key id, or
        /// plus the metadata key when a variable has one. The dictionary d holds that mapping so
        /// all three sections use the same attribute name for a key.
        /// </summary>
        public string CreateXmlReport()
        {
            string s = string.Empty;
            bool bMonoMFPFound = false;
            bool bColorMFPFound = false;
            List<int> aKey = null;

            XmlDocument xd = new XmlDocument();
            xd.LoadXml("<data/>");
            SetSiteAttributes(xd);
            Dictionary<int, bool> dCounters = null;
            if (!bShowEngineCounts)
            {
                dCounters = new Dictionary<int, bool>();
                foreach (int ik in aCounterKeys)
                {
                    dCounters[ik] = true;
                }
            }
            GetDeviceStatus(out bColorMFPFound, out bMonoMFPFound);
            XmlElement xNames = xd.CreateElement("names");
            xNames.SetAttribute("address", "address");
            xNames.SetAttribute("dt", "Date/Time");
            Add2Xml_ReportPropertiesKeysNames(xNames);
            SortedDictionary<int, string> d = new SortedDictionary<int, string>();
            foreach (VKey v in data.lVKeys)
            {
                if (bShowEngineCounts || !dCounters.ContainsKey(v.iKey))
                {
                    // Variables with a metadata key are named after that key and described by its
                    // info text, falling back to its name.
                    if (v.varx != null && !string.IsNullOrEmpty(v.varx.key))
                    {
                        d[v.iKey] = v.varx.key;
                        string s2 = !string.IsNullOrEmpty(v.varx.info) ? v.varx.info : v.varx.name;
                        xNames.SetA("k" + v.varx.key, s2);
                    }
                    else
                    {
                        xNames.SetAttribute("k" + v.iKey, v.sName);
                    }
                }
            }
            bool bPjlKeys = data.dPJLVKeys != null && 0 < data.dPJLVKeys.Count;
            if (bPjlKeys)
            {
                foreach (VKey v in data.dPJLVKeys.Values)
                {
                    // PJL names are normalized, with LONGEDGE removed and A4LETTERPAGES renamed,
                    // then looked up in the PJL metadata map. On a match the PJL value shares the
                    // metadata key and so can land on the same attribute as an SNMP value.
                    string s2 = (v.sName ?? string.Empty).Replace("LONGEDGE", "").Replace("A4LETTERPAGES", "EQUIVALENT A4/LETTER");
                    var varx = ModelVarXs.sdPjl2VarX.ContainsKey(s2) ? ModelVarXs.sdPjl2VarX[s2] : null;
                    if (varx != null && !string.IsNullOrEmpty(varx.key))
                    {
                        d[v.iKey] = varx.key;
                        xNames.SetAttribute("k" + varx.key, varx.name);
                    }
                    else
                    {
                        xNames.SetAttribute("k" + v.iKey, s2);
                    }
                }
            }
            if (bColorMFPFound)
            {
                aKey = PX724LMFP.GetCounterIds();
                foreach (int i in aKey)
                {
                    xNames.SetAttribute("k" + i, PsvConfig.datadict.GetStringName(i, 11));
                }
            }
            if (bMonoMFPFound)
            {
                foreach (int k in MonoMfp.aKeysMonoMFP)
                {
                    xNames.SetAttribute("k" + k, PsvConfig.datadict.GetStringName(k, 11));
                }
            }
            // must come after the report properties keys!
            xd.DocumentElement.AppendChild(xNames);

            XmlElement xKeyIds = xd.CreateElement("IDs");
            string sOidProot = "1.3.6.1.4.1.2001.1.1.1.1";
            xKeyIds.SetAttribute("Base_SNMP_OID", sOidProot);
            Add2Xml_ReportPropertiesKeysSnmp(xKeyIds);
            foreach (VKey v in data.lVKeys)
            {
                if (bShowEngineCounts || !dCounters.ContainsKey(v.iKey))
                {
                    // The value of each id attribute is the OID with the common prefix removed.
                    s = d.ContainsKey(v.iKey) ? d[v.iKey] : v.iKey.ToString();
                    xKeyIds.SetAttribute("k" + s, v.sOID.Replace(sOidProot, ""));
                }
            }
            if (bPjlKeys)
            {
                foreach (VKey v in data.dPJLVKeys.Values)
                {
                    string s3 = v.sName;
                    string s2;
                    // A mapped PJL key keeps any id already set for the same attribute by an SNMP
                    // key; unmapped PJL keys get their own attribute holding the PJL name.
                    if (!string.IsNullOrEmpty(s3) && d.ContainsKey(v.iKey))
                    {
                        s = d[v.iKey];
                        s2 = "k" + s;
                        if (!xKeyIds.HasAttribute(s2))
                        {
                            xKeyIds.SetAttribute(s2, s3);
                        }
                    }
                    else
                    {
                        xKeyIds.SetAttribute("k" + v.iKey, s3);
                    }
                }
            }
            if (bColorMFPFound)
            {
                foreach (int i in aKey)
                {
                    xKeyIds.SetAttribute("k" + i, "ColorMFP" + i);
                }
            }
            if (bMonoMFPFound)
            {
                foreach (int k in MonoMfp.aKeysMonoMFP)
                {
                    xKeyIds.SetAttribute("k" + k, "MonoMFP" + k);
                }
            }
            xd.DocumentElement.AppendChild(xKeyIds);

            XmlElement xPrinters = xd.CreateElement("Printers");
            foreach (var kv in data.dAddress2Data)
            {
                XmlElement xPrinter = xd.CreateElement("Printer");
                xPrinters.AppendChild(xPrinter);
                var dKey2Value = kv.Value;
                string sAddress = kv.Key;
                xPrinter.SetAttribute("address", sAddress);
                // Adds p_id and the configured report property values before the collected values.
                Add2Xml_ReportPropertiesData(xPrinter, sAddress);

                if (data.vkDateTime != null && dKey2Value.ContainsKey(data.vkDateTime.iKey))
                {
                    xPrinter.SetAttribute("dt", dKey2Value[data.vkDateTime.iKey]);
                }

                foreach (VKey v in data.lVKeys)
                {
                    if (bShowEngineCounts || !dCounters.ContainsKey(v.iKey))
                    {
                        if (dKey2Value.ContainsKey(v.iKey))
                        {
                            string sValue = dKey2Value[v.iKey];
                            // Empty values and values starting with "-" are left out instead of
                            // being written as empty attributes.
                            if (!string.IsNullOrEmpty(sValue) && !sValue.StartsWith("-"))
                            {
                                string sKeyId = d.ContainsKey(v.iKey) ? d[v.iKey] : v.iKey.ToString();
                                string sAttribute = "k" + sKeyId;
                                xPrinter.SetAttribute(sAttribute, sValue);
                            }
                        }
                    }
                }

                if (bPjlKeys)
                {
                    foreach (VKey v in data.dPJLVKeys.Values)
                    {
                        if (dKey2Value.ContainsKey(v.iKey))
                        {
                            string sKeyId = d.ContainsKey(v.iKey) ? d[v.iKey] : v.iKey.ToString();
                            string sAttribute = "k" + sKeyId;
                            string sValue = dKey2Value[v.iKey];
                            int iValue;
                            // When the attribute already exists, because an SNMP value or another
                            // PJL name maps to the same key, and the PJL value is an integer, the
                            // two are added. For example, an existing "100" and a PJL "25" give
                            // "125"; otherwise the PJL value replaces the attribute.
                            if (xPrinter.HasAttribute(sAttribute) && int.TryParse(sValue, out iValue))
                            {
                                sValue = (iValue + xPrinter.GetAInt(sAttribute)).ToString();
                            }

                            xPrinter.SetAttribute(sAttribute, sValue);
                        }
                    }
                }


                if (bColorMFPFound)
                {
                    string sVelrotroModelName = Key2Value(dKey2Value, 194);
                    if (!string.IsNullOrEmpty(sVelrotroModelName) && PX724LMFP.IsColorMFP(sVelrotroModelName))
                    {
                        foreach (int i in aKey)
                        {
                            if (dKey2Value.ContainsKey(i))
                            {
                                xPrinter.SetAttribute("k" + i, dKey2Value[i]);
                            }
                        }
                    }
                }

                if (bMonoMFPFound)
                {
                    string sVelrotroModelName = Key2Value(dKey2Value, 194);
                    if (string.IsNullOrEmpty(sVelrotroModelName))
                    {
                        sVelrotroModelName = Key2Value(dKey2Value, 484);
                    }
                    if (MonoMfp.IsMonoMFP(sVelrotroModelName))
                    {
                        foreach (int k in MonoMfp.aKeysMonoMFP)
                        {
                            if (dKey2Value.ContainsKey(k))
                            {
                                xPrinter.SetAttribute("k" + k, dKey2Value[k]);
                            }
                        }
                    }
                }

            }
            xd.DocumentElement.AppendChild(xPrinters);
            return xd.OuterXml;
        }

        /// <summary>
        /// Stamps the report creation time and the configured site identity on the root element.
        /// </summary>
        private static void SetSiteAttributes(XmlDocument xd)
        {
            XmlElement xe = xd.DocumentElement;
            xe.SetA("reportCreated", PSVCore.DateTimeUtil.NowDateTime());
            xe.SetA("siteGUID", PsvConfig.SiteGUID);
            xe.SetA("siteName", PsvConfig.Read(PSVCore.DDK.SITE_NAME));
            xe.SetA("siteLocation", PsvConfig.Read(PSVCore.DDK.SITE_LOCATION));
            xe.SetA("siteInfo", PsvConfig.Read(PSVCore.DDK.SITE_INFO));
        }

        /// <summary>
        /// Names for the configured report properties: positive ids come from the data dictionary,
        /// other ids from the var-key table, or an empty string when neither has an entry.
        /// </summary>
        private void Add2Xml_ReportPropertiesKeysNames(XmlElement xe)
        {
            SortedDictionary<int, PSVVarKey.VarKey> sd = PSVVarKey.Key2VarKey;
            foreach (int i in PsvConfig.ReportProperties)
            {
                string s = i > 0 ? PsvConfig.datadict.GetStringNameE(i, 11) :
                    sd.ContainsKey(i) ? sd[i].name : "";
                xe.SetAttribute("k" + i, s);
            }
        }

        /// <summary>
        /// Only positive ids with a non-empty SNMP string get an attribute here.
        /// </summary>
        private void Add2Xml_ReportPropertiesKeysSnmp(XmlElement xe)
        {
            foreach (int i in PsvConfig.ReportProperties)
            {
                if (i > 0)
                {
                    string s = PsvConfig.datadict.GetSnmpString(i);
                    if (!string.IsNullOrEmpty(s))
                    {
                        xe.SetAttribute("k" + i, s);
                    }
                }
            }
        }

        /// <summary>
        /// Addresses not in the printer map get no p_id or property attributes; property values
        /// that come back null are omitted.
        /// </summary>
        private void Add2Xml_ReportPropertiesData(XmlElement xePrinter, string sAddress)
        {
            if (!IpAddress2PSVPrinter.ContainsKey(sAddress)) { return; }
            PSVPrinter p = IpAddress2PSVPrinter[sAddress];
            xePrinter.SetAttribute("p_id", p.P_ID.ToString());
            foreach (int i in PsvConfig.ReportProperties)
            {
                string s = p.GetVarValValue(i);
                if (s != null)
                {
                    xePrinter.SetAttribute("k" + i, s);
                }
            }
        }

        /// <summary>
        /// Same lookup as KeyValue but with a plain int key; it returns null for absent keys.
        /// </summary>
        private string Key2Value(Dictionary<int, string> dKey2Value, int iKey)
        {
            if (!dKey2Value.ContainsKey(iKey)) { return null; }
            else
            {
                return dKey2Value[iKey];
            }
        }

        /// <summary>
        /// Builds one outer table per address. The left side holds printer info, base keys and
        /// engine counters, then the Date/Time text. The right side holds consumables, then either
        /// a PJL usage table or a job-log table, and extra color-MFP HTML. Every address in data
        /// must exist in the printer map, because the indexer below has no fallback.
        /// </summary>
        public string CreateHtmlReport()
        {
            sb = new StringBuilder(2000 * data.dAddress2Data.Count);
            PsvDatabase pdb = pdbod.pdb;
            foreach (var kv in data.dAddress2Data)
            {
                string sAddress = kv.Key;
                var dKey2Value = kv.Value;

                wb("<table><tr valign=top cellspacing=10><td>"); // left table: print info
                wb("<table border=0 cellspacing=1 bgcolor=silver>");
                wbtr("#f0f0f0");
                wbth(SN(PSVCore.DDK.Printer));
                wbth(SN(PSVCore.DDK.Value));
                wb("</tr>");
                PSVPrinter p = IpAddress2PSVPrinter[sAddress];
                // Host-name row only for printers added by DNS name; the IP row follows in every
                // case.
                if (p.Protocol == "DNS")
                {
                    wbtrc();
                    wbtd(SN(PSVCore.DDK.ColHostName));
                    wbtd(HttpUtility.HtmlEncode(p.Address));
                    wb("</tr>");
                }

                wbtrc();
                wbtd(s("IP_Address"));
                wbtd(HttpUtility.HtmlEncode(sAddress));
                wb("</tr>");

                wbtrc();
                wbtd(SN(PSVCore.DDK.MAC_Address));
                wbtd(HttpUtility.HtmlEncode(p.MACaddress));
                wb("</tr>");

                // ShowKeyWeb skips keys this printer has no usable value for, so the table shows
                // only what was collected.
                foreach (int iKey in aBaseKeys)
                {
                    ShowKeyWeb(dKey2Value, iKey);
                }

                string sVelrotroModelName = Key2Value(dKey2Value, 194);
                // For models whose upper-cased name contains one of these strings, the Mono
                // Printed Pages row (1694) is replaced by the value of key 3571.
                string[] aEco = new string[] { "B410", "B420", "B430", "B440", "ES4140" };
                bool bEco = false;
                foreach (string sEco in aEco)
                {
                    if (!string.IsNullOrEmpty(sVelrotroModelName) && sVelrotroModelName.ToUpper().Contains(sEco))
                    {
                        bEco = true;
                        break;
                    }
                }
                if (bShowEngineCounts)
                {
                    foreach (int iKey in aCounterKeys)
                    {
                        if (bEco && iKey == 1694)
                        {
                            ShowKeyWeb(dKey2Value, 3571);
                        }
                        else
                        {
                            ShowKeyWeb(dKey2Value, iKey);
                        }
                    }
                }
                if (string.IsNullOrEmpty(sVelrotroModelName))
                {
                    sVelrotroModelName = Key2Value(dKey2Value, 484);
                }
                // Mono MFPs show the device description plus every mono-MFP counter that has a
                // value.
                if (MonoMfp.IsMonoMFP(sVelrotroModelName))
                {
                    ShowKeyWeb(dKey2Value, 484);
                    if (data.dAddress2Data.ContainsKey(sAddress))
                    {
                        var d = data.dAddress2Data[sAddress];
                        foreach (int k in MonoMfp.aKeysMonoMFP)
                        {
                            if (d.ContainsKey(k))
                            {
                                ShowKeyWeb2(d, k);
                            }
                        }
                    }
                }
                wb("</table>");
                if (data.vkDateTime != null && dKey2Value.ContainsKey(data.vkDateTime.iKey))
                {
                    wb(HttpUtility.HtmlEncode(dKey2Value[data.vkDateTime.iKey]));
                }

                wb("<td>"); //right supplies data
                wb("<table border=0 cellspacing=1 bgcolor=silver>");
                wbtr("#f0f0f0");
                wbth(s("Consumable_"));
                wbth(SN(PSVCore.DDK.Value));
                wbth(s("Max_"));
                wbth(s("Remaining_"));
                wbth(s("Replaced_"));
                wb("</tr>");
                // Toner rows pass 0 as max key, so their value is shown as a percentage of 100.
                // Drum, belt and fuser rows compute the percentage from their max key.
                wbConsumableUsage(dKey2Value, SN(PSVCore.DDK.Black), 329, 0, 3391);
                wbConsumableUsage(dKey2Value, SN(PSVCore.DDK.Cyan), 326, 0, 3392);
                wbConsumableUsage(dKey2Value, SN(PSVCore.DDK.Magenta), 327, 0, 3393);
                wbConsumableUsage(dKey2Value, SN(PSVCore.DDK.Yellow), 328, 0, 3394);
                wbConsumableUsage(dKey2Value, SN(PSVCore.DDK.White), 5264, 0, 5273);
                wbConsumableUsage(dKey2Value, SN(PSVCore.DDK.CrearVarnish), 5265, 0, 5274);

                wbConsumableUsage(dKey2Value, SN(PSVCore.DDK.BlackDrum), 336, 1417, 3395);
                wbConsumableUsage(dKey2Value, SN(PSVCore.DDK.CyanDrum), 333, 1418, 3396);
                wbConsumableUsage(dKey2Value, SN(PSVCore.DDK.MagentaDrum), 334, 1419, 3397);
                wbConsumableUsage(dKey2Value, SN(PSVCore.DDK.YellowDrum), 335, 1420, 3398);
                wbConsumableUsage(dKey2Value, SN(PSVCore.DDK.whitedrum), 5266, 5268, 5275);
                wbConsumableUsage(dKey2Value, SN(PSVCore.DDK.ClearDrum), 5267, 5269, 5276);
                wbConsumableUsage(dKey2Value, SN(PSVCore.DDK.Belt), 340, 1421, 3399);
                wbConsumableUsage(dKey2Value, SN(PSVCore.DDK.Fuser), 341, 1422, 3400);
                wb("</table>");
                wb("<p>");
                // GetVKey registers these names if they are missing, so the ids always exist;
                // which one has a value selects the PJL table layout, with ALLNUMPAGE taken first.
                int iTA4LPC = GetVKey("ALLNUMPAGE|NUMSHEET|TOTAL").iKey;
                string s2 = string.Empty;
                int iA4LPC = GetVKey("NUMPAGE-MAIN|A4LETTERCOLOR|TOTAL").iKey;
                if (dKey2Value.ContainsKey(iTA4LPC))
                {
                    s2 = "ALLNUMPAGE";
                }
                else if (dKey2Value.ContainsKey(iA4LPC))
                {
                    s2 = "NUMPAGE-MAIN";
                }
                if (!string.IsNullOrEmpty(s2))
                {
                    Dictionary<string, string> dOidValue = new Dictionary<string, string>();
                    // PJL values are passed on keyed by their VKey OID, which for PJL keys is the
                    // PJL name itself.
                    foreach (VKey v in data.dPJLVKeys.Values)
                    {
                        if (dKey2Value.ContainsKey(v.iKey))
                        {
                            dOidValue[v.sOID] = dKey2Value[v.iKey];
                        }
                    }
                    if (dOidValue.Count > 0)
                    {
                        wb(s2 == "ALLNUMPAGE" ? PSVCore.HtmlTables.GetAllNumTable(dOidValue) : PSVCore.HtmlTables.GetNumPageMainTable(dOidValue));
                    }
                }
                else
                {
                    bool bFirst = true;
                    // Column order of the job-log table; columns 3, 4 and 5 are omitted when
                    // engine counts are hidden.
                    int[] ia = new int[] { 2, 7, 8, 9, 10, 6, 3, 4, 5 };
                    // Row suffixes come from every printer's paper sizes, so each printer shows
                    // only the rows it has a page-count value for.
                    foreach (string sOid2 in data.dPaperSize2Index.Values)
                    {
                        // The prefix has no trailing dot because the suffix brings its own, as in
                        // "...150.1.5" plus ".100".
                        string sOid = "1.3.6.1.4.1.2001.1.1.1.1.11.1.10.150.1.5" + sOid2;
                        VKey v = GetVKey(sOid); // sOid2 = .100, .101 for sheetcount equivalent.

                        if (dKey2Value.ContainsKey(v.iKey))
                        {
                            if (bFirst)
                            { // also header for this table
                                wb("<table border=0 cellspacing=1 bgcolor=silver>");
                                wbtr("#f0f0f0");
                                // The header labels come from dLogName, which is rebuilt here.
                                LoadLogNames();
                                foreach (int iOid in ia)
                                {
                                    if (bShowEngineCounts || 
                                        (iOid != 3 && iOid != 4 && iOid != 5))
                                    {
                                        wbth(dLogName[oidJobLogBase + iOid + "."]);
                                    }
                                }
                                wb("</tr>");
                                bFirst = false;
                            }
                            wbtrc();
                            foreach (int iOid in ia)
                            {
                                if (bShowEngineCounts ||
                                        (iOid != 3 && iOid != 4 && iOid != 5))
                                {
                                    string sOid3 = oidJobLogBase + iOid + sOid2;
                                    VKey v2 = GetVKey(sOid3);
                                    if (dKey2Value.ContainsKey(v2.iKey))
                                    {
                                        wbtd(HttpUtility.HtmlEncode(dKey2Value[v2.iKey]));
                                    }
                                    else
                                    {
                                        wbtd(string.Empty);
                                    }
                                }
                            }
                            wb("</tr>");
                        }
                    }
                    if (!bFirst)
                    {
                        wb("</table>");
                    }
                }
                // Extra HTML for color MFPs, built from the same value map.
                if (data.dAddress2Data.ContainsKey(sAddress) && dKey2Value.ContainsKey(194)
                    && PX724LMFP.IsColorMFP(dKey2Value[194]))
                {
                    wb(PX724LMFP.C5550UsageHtml(dKey2Value));
                }
                wb("<p>");

                wb("</tr></table>");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Shows a label and value row unless the key is absent, blank or "-1". The label is the
        /// metadata info or name when present, else the VKey name; the key must exist in
        /// data.dVKeys.
        /// </summary>
        private void ShowKeyWeb(Dictionary<int, string> dKey2Value, int iKey)
        {
            if (!dKey2Value.ContainsKey(iKey)) { return; } // no such key.
            string s = dKey2Value[iKey];
            if (string.IsNullOrEmpty(s) || s.Trim() == "" || s == "-1") { return; } // empty value
            wbtrc();
            VKey v = data.dVKeys[iKey];
            string sVarKeyDescription = v.varx != null && !string.IsNullOrEmpty(v.varx.infoOrName) ?
                v.varx.infoOrName :
                v.sName;
            wbtd(sVarKeyDescription);
            wbtd(HttpUtility.HtmlEncode(s));
            wb("</tr>");
        }
        /// <summary>
        /// Like ShowKeyWeb, but the label comes from the data dictionary and "-1" is shown rather
        /// than skipped.
        /// </summary>
        private void ShowKeyWeb2(Dictionary<int, string> dKey2Value, int iKey)
        {
            if (!dKey2Value.ContainsKey(iKey)) { return; } // no such key.
            string s = dKey2Value[iKey];
            if (string.IsNullOrEmpty(s) || s.Trim() == "") { return; } // empty value
            wbtrc();
            string sName = PsvConfig.datadict.StringName(iKey, 11);
            wbtd(sName);
            wbtd(HttpUtility.HtmlEncode(s));
            wb("</tr>");
        }

        /// <summary>
        /// Writes one consumable row: title, value, max, used percent and replacement count. With a
        /// max key, the percent is computed only when both numbers parse and max is non-zero,
        /// otherwise it stays blank. Without one, max shows "100" and the value itself is the
        /// percent, so "45" shows as "45 %". The row is skipped when the count is absent or blank.
        /// </summary>
        private void wbConsumableUsage(Dictionary<int, string> dKey2Value, string sTitle, int iKeyCount, int iKeyMax, int iKeyReplaced)
        {
            if (!dKey2Value.ContainsKey(iKeyCount)) { return; } // no such key.
            string s = dKey2Value[iKeyCount];
            if (string.IsNullOrEmpty(s)) { return; } // empty value
            if (s.Trim() == "") { return; }

            string sMax = "";
            string sPct = "";
            int iValue, iMax;
            if (iKeyMax != 0)
            {
                if (dKey2Value.ContainsKey(iKeyMax))
                {
                    sMax = dKey2Value[iKeyMax];
                    if (int.TryParse(s, out iValue) && int.TryParse(sMax, out iMax) && iMax != 0)
                    {
                        double pctValUsed = PSVPrinter.ValAndMaxToPercent(iValue, iMax);
                        sPct = pctValUsed.ToString("N1") + " %";
                    }
                }
            }
            else
            {
                sMax = "100";
                sPct = s + " %";
            }
            string sReplaced = dKey2Value.ContainsKey(iKeyReplaced) ? HttpUtility.HtmlEncode(dKey2Value[iKeyReplaced]) : "&nbsp;";

            wbtrc();
            wbtd(sTitle);
            wbtd(HttpUtility.HtmlEncode(s));
            wbtd(HttpUtility.HtmlEncode(sMax));
            wbtd(HttpUtility.HtmlEncode(sPct));
            wbtd(sReplaced);
            wb("</tr>");
        }

        /// <summary>
        /// Returns three attachments, HTML, CSV and XML, all built from the current data. They
        /// share a file name made of a configured string with spaces removed plus a timestamp, and
        /// differ only in extension and content type. The reports are built one after another,
        /// which the shared StringBuilder requires.
        /// </summary>
        public Email.EmailAttachments[] EmailMessage()
        {
            Email.EmailAttachments[] aAttachments = new Email.EmailAttachments[3];
            // "hh" is the 12-hour hour field, so the timestamp does not show AM or PM.
            string sFileName = StringName(3374).Replace(" ", "") + "_" + System.DateTime.Now.ToString("yyyyMMdd-hhmmss");

            aAttachments[0] = new Email.EmailAttachments();
            aAttachments[0].report = CreateHtmlReport(); // body ;
            ContentType ct = new ContentType("text/html");
            ct.Name = sFileName + ".htm";
            aAttachments[0].contentType = ct;

            aAttachments[1] = new Email.EmailAttachments();
            aAttachments[1].report = CreateCsvReport(); // attachment
            ct = new ContentType("text/plain");
            ct.Name = sFileName + ".csv";
            aAttachments[1].contentType = ct;

            aAttachments[2] = new Email.EmailAttachments();
            aAttachments[2].report = CreateXmlReport(); // attachment
            ct = new ContentType("text/xml");
            ct.Name = sFileName + ".xml";
            aAttachments[2].contentType = ct;
            return aAttachments;
        }
    }

}
