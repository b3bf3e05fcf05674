using System;
using System.Collections.Generic;
using System.Web;
using System.Xml;
using OBTAVEL.Common;
using PSVCore;

namespace OBTAVEL.Web
{
    /// <summary>
    /// The supplies usage report (Reports.aspx), which TonerForm's form sends with mode=usage: for
    /// the printer, group or all printers (P_ID) and the supply types chosen (supplytype: toner,
    /// drum, belt, fuser), each supply's level left, its level when it was put in and its last
    /// level from VarLog, and the day it runs out at that rate; as a table or a table with bars
    /// (format htmltable, htmlchart), the report XML, or CSV with a forecast (Reports_CSV). Levels
    /// not updated for dataolderdays days are left out; a level at or under showredpercent, or
    /// running out within showreddays days, shows red. ?action=ClearCache reloads the printers and
    /// their values. Also what the supplies report pages call of the report: the names of the
    /// report properties, and a supply's start and end levels read from the printer's VarLog.
    /// </summary>
    public class Reports : PageBase4
    {
        // the supply keys of each type, and the key of each one's maximum (0: a level in percent)
        static readonly int[] aSupplyKeys = { 466, 467, 468, 469, 463, 470, 471, 472, 464, 465 };
        static readonly int[] aMaxKeys = { 0, 0, 0, 0, 1418, 1419, 1420, 1417, 1421, 1422 };
        static readonly string[] aSupplyType = { "toner", "toner", "toner", "toner", "drum", "drum", "drum", "drum", "belt", "fuser" };
        // TonerForm's printer options and report options, with the header key of each
        static readonly string[] aPrinterOptions = { "printeraddress", "printermodel", "printername", "printerlocation" };
        static readonly int[] aPrinterOptionKeys = { 715, 126, 424, 123 };
        static readonly string[] aOptions = { "percentleft", "percentused", "changebydate", "daysleft", "startdate", "startvalue", "currentvalue", "maximumvalue" };
        static readonly string[] aOptionAttrs = { "percentLeft", "percentUsed", "changeByDate", "daysLeft", "startDate", "startValue", "currentValue", "maximumValue" };
        static readonly int[] aOptionKeys = { 1588, 1589, 1590, 1591, 1198, 1592, 1593, 1594 };

        protected void Page_Load(object sender, EventArgs e)
        {
            TryCatch(delegate
            {
                if (RequestStr("action") == "ClearCache")
                {
                    ReloadPSVData();
                    w("<p>Cache cleared: " + DateTime.Now + "</p>");
                    return;
                }
                ShowUsage();
            });
        }

        private void ShowUsage()
        {
            DateTime dtStart = DateTime.Now;
            string format = RequestStr("format");
            int P_ID = Convert.ToInt32(Microsoft.VisualBasic.Conversion.Val(RequestStr("P_ID")));
            string supplytype = RequestStr("supplytype");
            string printeroptions = RequestStr("printeroptions", "printeraddress,printermodel,printername");
            string options = RequestStr("options", "percentleft,changebydate,daysleft");
            int[] aNumbers = new int[4];    // dataolderdays, showredpercent, showreddays, minDaysForForecast
            string[] aNumberFields = { "dataolderdays", "showredpercent", "showreddays", "minDaysForForecast" }, aDefaults = { "30", "10", "30", "7" };
            for (int i = 0; i < aNumberFields.Length; i++)
            {
                if (!int.TryParse(RequestStr(aNumberFields[i], aDefaults[i]), out aNumbers[i]))
                {
                    PopError(aNumberFields[i] + ": not a number: " + HttpUtility.HtmlEncode(RequestStr(aNumberFields[i])));
                    return;
                }
            }
            int dataolderdays = aNumbers[0], showredpercent = aNumbers[1], showreddays = aNumbers[2], minDays = aNumbers[3];
            PSVPrinter pSelected = d.GetPrinter(P_ID);
            if (pSelected == null)
            {
                PopError(StringName(1230));    //Not found
                return;
            }
            IEnumerable<PSVPrinter> printers = P_ID == 0 ? d.ActivePrintDevices :
                pSelected.IsGroup ? (IEnumerable<PSVPrinter>)d.GetAllPrintersInGroupDict(P_ID, pdbx).Values : new PSVPrinter[] { pSelected };

            XmlDocument xd = new XmlDocument();
            xd.LoadXml("<SuppliesUsage/>");
            xd.DocumentElement.SetAttribute("ShowRedDays", showreddays.ToString());
            xd.DocumentElement.SetAttribute("ShowRedPercent", showredpercent.ToString());
            CalcStartEndValues calc = new CalcStartEndValues(pdbx);
            foreach (PSVPrinter p in printers)
            {
                if (!p.IsDevice)
                    continue;
                XmlElement xePrinter = null;
                for (int i = 0; i < aSupplyKeys.Length; i++)
                {
                    int key = p.GetKeyUsed(aSupplyKeys[i]), percentLeft, max = 100;   // the key (or its equivalent) that holds the level
                    PSVPrinter.VarV vv = key == 0 ? null : p.GetVarV(key);
                    if (supplytype != "" && supplytype.IndexOf(aSupplyType[i]) < 0 || vv == null || vv.dtUpdated < dtStart.AddDays(-dataolderdays)
                        || !p.KeyVal100(aSupplyKeys[i], aMaxKeys[i], false, out percentLeft)
                        || aMaxKeys[i] != 0 && !int.TryParse(p.VarValQCE(aMaxKeys[i], false), out max))
                        continue;
                    StartAndEndValues sv = calc.FindStartAndEndValues(p, key, aSupplyType[i], true, max);
                    if (xePrinter == null)
                    {
                        xePrinter = xd.CreateElement("printer");
                        xd.DocumentElement.AppendChild(xePrinter);
                        xePrinter.SetAttribute("p_id", p.P_ID.ToString());
                        xePrinter.SetAttribute("address", p.Address);
                        xePrinter.SetAttribute("model", p.Model);
                        xePrinter.SetAttribute("name", p.Name);
                        xePrinter.SetAttribute("location", p.Location);
                        foreach (PsvProperty prop in PsvConfig.ReportProperties)
                            xePrinter.SetAttribute(GetXmlAttrNameForProperty(prop), p.VarValQC100E((int)prop, false) ?? "");
                    }
                    XmlElement xe = xd.CreateElement("supply");
                    xePrinter.AppendChild(xe);
                    string name = StringName(aSupplyKeys[i]);
                    xe.SetAttribute("type", (name == "" ? aSupplyType[i] + " " + aSupplyKeys[i] : name).Replace(" ", "_"));
                    xe.SetAttribute("percentLeft", percentLeft + "%");
                    xe.SetAttribute("percentUsed", (100 - percentLeft) + "%");
                    string unit = aMaxKeys[i] == 0 ? "%" : "";
                    xe.SetAttribute("maximumValue", max.ToString());
                    if (sv == null)
                        continue;
                    xe.SetAttribute("startDate", sv.dtStart.ToString("yyyy-MM-dd HH:mm"));
                    xe.SetAttribute("startValue", sv.vStart + unit);
                    xe.SetAttribute("currentValue", sv.vEnd + unit);
                    xe.SetAttribute("endDate", sv.dtEnd.ToString("yyyy-MM-dd HH:mm"));
                    ValStartEnd val = new ValStartEnd() { vStart = sv.vStart, vEnd = sv.vEnd, vMax = max, dtStart = sv.dtStart, dtEnd = sv.dtEnd };
                    if (val.dtChange != null)
                    {
                        xe.SetAttribute("changeByDate", val.dtChange.Value.ToString("yyyy-MM-dd"));
                        xe.SetAttribute("daysLeft", val.daysToChange.ToString());
                    }
                }
            }

            string filename = "filename=PSVSuppliesUsage_" + DateTime.Now.ToString("yyyyMMdd-hhmm");
            switch (format)
            {
                case "xml":
                    Response.ContentType = "text/xml";
                    w(xd.OuterXml);
                    break;

                case "CSV":
                    Response.ContentType = "text/csv";
                    Response.AddHeader("Content-Disposition", filename + ".csv");
                    Reports_CSV csv = new Reports_CSV();
                    csv.minDaysForForecast = minDays;
                    w(csv.FormatCSV(xd, DateTime.Now - dtStart));
                    break;

                default:
                    ShowPageHeader(1735);
                    ShowUsageTable(xd, format != "htmltable", printeroptions, options, showredpercent, showreddays);
                    w("</body></html>");
                    break;
            }
        }

        private void ShowUsageTable(XmlDocument xd, bool bChart, string printeroptions, string options, int showredpercent, int showreddays)
        {
            if (xd.DocumentElement.SelectNodes("//supply").Count == 0)
            {
                w("<p><b>" + StringName(DDK.NoDataAvailable) + ".</b></p>");
                return;
            }
            w("<p><table cellpadding='2' cellspacing='0' border='1' bordercolor='silver' style='border-collapse: collapse;'><tr bgcolor='#eeeeee'>");
            for (int i = 0; i < aPrinterOptions.Length; i++)
                if (printeroptions.IndexOf(aPrinterOptions[i]) >= 0)
                    w("<th>" + StringName(aPrinterOptionKeys[i]) + "</th>");
            w("<th>" + StringName(1584) + "</th>");
            for (int i = 0; i < aOptions.Length; i++)
                if (options.IndexOf(aOptions[i]) >= 0)
                    w("<th>" + StringName(aOptionKeys[i]) + "</th>");
            w("</tr>");
            foreach (XmlElement xePrinter in xd.DocumentElement.SelectNodes("printer"))
            {
                foreach (XmlElement xe in xePrinter.SelectNodes("supply"))
                {
                    int percentLeft = int.Parse(xe.GetAttribute("percentLeft").TrimEnd('%')), daysLeft;
                    bool red = percentLeft <= showredpercent || int.TryParse(xe.GetAttribute("daysLeft"), out daysLeft) && daysLeft <= showreddays;
                    w("<tr bgcolor='white'>");
                    for (int i = 0; i < aPrinterOptions.Length; i++)
                        if (printeroptions.IndexOf(aPrinterOptions[i]) >= 0)
                            w("<td>" + HttpUtility.HtmlEncode(xePrinter.GetAttribute(aPrinterOptions[i].Substring(7))) + "&nbsp;</td>");
                    w("<td>" + HttpUtility.HtmlEncode(xe.GetAttribute("type").Replace("_", " ")) + "</td>");
                    for (int i = 0; i < aOptions.Length; i++)
                    {
                        if (options.IndexOf(aOptions[i]) < 0)
                            continue;
                        string value = HttpUtility.HtmlEncode(xe.GetAttribute(aOptionAttrs[i]));
                        if (red && i < 4)
                            value = "<font color='red'>" + value + "</font>";
                        if (bChart && i == 0)
                            value = "<div style='float:left; background-color:" + (red ? "#cc3333" : "#3366cc") + "; height:12px; width:" + Math.Max(0, percentLeft) + "px'></div>&nbsp;" + value;
                        w("<td>" + value + "&nbsp;</td>");
                    }
                    w("</tr>");
                }
            }
            w("</table>");
        }

        /// <summary>
        /// The printer attribute that holds the property in the report XML ("k" + key, as
        /// UsageReportData writes it).
        /// </summary>
        public static string GetXmlAttrNameForProperty(PsvProperty prop)
        {
            return "k" + (int)prop;
        }

        /// <summary>
        /// A key's English name, or a user attribute's name; empty when neither is known.
        /// </summary>
        public static string GetPropertyName(PsvProperty prop)
        {
            int i = (int)prop;
            return i > 0 ? PsvConfig.datadict.GetStringNameE(i, 11) : PSVVarKey.UserAttributeName(i) ?? "";
        }

        public class StartAndEndValues
        {
            public int vStart;
            public int vEnd;
            public int vMax;
            public DateTime dtStart;
            public DateTime dtEnd;
        }

        /// <summary>
        /// Finds, for one supply of a printer, the level when it was put in (start) and its last
        /// level (end), counting the supplies and the log rows it reads.
        /// </summary>
        public class CalcStartEndValues
        {
            PsvDatabase pdb;
            public int countSupplies;
            public int countProcessedLogs;

            public CalcStartEndValues(PsvDatabase pdb)
            {
                this.pdb = pdb;
            }

            /// <summary>
            /// Reads the supply's levels newest first; the start is the oldest level before the
            /// level last rose (a new supply). With bCurrentValue the end is the printer's current
            /// reading instead of the newest logged one. Null when nothing is logged.
            /// </summary>
            public StartAndEndValues FindStartAndEndValues(PSVPrinter p, int keySupply, string supplyType, bool bCurrentValue, int maxValue)
            {
                countSupplies++;
                StartAndEndValues sv = null;
                foreach (VarLogData.ViDT v in VarLogData.ReadDLFromDbDesc(pdb, p.P_ID, keySupply, DateTime.MaxValue))
                {
                    countProcessedLogs++;
                    if (sv == null)
                    {
                        sv = new StartAndEndValues() { vStart = v.value, dtStart = v.dt, vEnd = v.value, dtEnd = v.dt, vMax = maxValue };
                        continue;
                    }
                    if (v.value < sv.vStart)
                        break;  // lower before a higher level: the supply was changed in between
                    sv.vStart = v.value;
                    sv.dtStart = v.dt;
                }
                int iCurrent;
                PSVPrinter.VarV vv = bCurrentValue ? p.GetVarV(keySupply) : null;
                if (sv != null && vv != null && int.TryParse(vv.Value, out iCurrent))
                {
                    sv.vEnd = iCurrent;
                    sv.dtEnd = vv.dtUpdated;
                }
                return sv;
            }
        }

        public class VarLogData
        {
            public class ViDT
            {
                public int value;
                public DateTime dt;
            }

            /// <summary>
            /// The printer's integer values of the key logged before dtBefore, newest first. The
            /// query runs when the enumeration starts; the reader closes when it ends.
            /// </summary>
            public static IEnumerable<ViDT> ReadDLFromDbDesc(PsvDatabase pdb, int p_id, int key, DateTime dtBefore)
            {
                PSVCore.DotSqlBuilder sql = pdb.DotSql.Select.Fld("Value").CM.Fld("DateTime").From.Tbl("VarLog")
                    .Where.Fld("Printer").EQ.Val(p_id).And.Fld("Key").EQ.Val(key);
                if (dtBefore != DateTime.MaxValue)
                    sql = sql.And.Fld("DateTime").LT.Val(dtBefore);
                sql.OrderBy.Fld("DateTime").Desc.GetReader();
                try
                {
                    int iValue;
                    while (pdb.Read())
                    {
                        if (!int.TryParse(pdb.ReadStrN("Value"), out iValue)) continue;
                        yield return new ViDT() { value = iValue, dt = pdb.ReadDt("DateTime") };
                    }
                }
                finally
                {
                    pdb.Reader.Close();
                }
            }
        }
    }
}
