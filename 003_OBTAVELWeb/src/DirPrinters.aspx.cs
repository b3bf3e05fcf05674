/*
 * Renders a page that lists print-queue locations for a chosen remote site. ShowForm writes a
 * filter form and records the selected site in iRS_ID, and ShowSelectionOption records the chosen
 * filter in iOptionSelected. ShowList then reads the queue table for that site and merges rows
 * that share a location key into one PQD each, and DisplayPrinters writes one table row per
 * location that UserRequestedPrinter accepts. Page_Load must call ShowForm before ShowList because
 * the list depends on both fields being set while the form is written.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using OBTAVEL.Common.Accounting;
using OBTAVEL.Common;
using PSVCore;

namespace OBTAVEL.Web
{
    public partial class DirPrinters : PageBase4
    {
        /// <summary>
        /// The numeric values match the option indexes in arrSelectionOption and the value
        /// attributes of the showoption select.
        /// </summary>
        private enum Selection : int { Respnded_Devices = 0, Valid_Ports = 1, All_Ports = 2 };
        /// <summary>
        /// Stays 0, the responded-devices filter, when the request has no showoption value.
        /// </summary>
        private int iOptionSelected = 0;
        /// <summary>
        /// Eight header labels, one for each of the eight cells that DisplayPrinters writes per
        /// row.
        /// </summary>
        public static DDK[] arrColumnName = new DDK[]
        {
            DDK.FilterShow,
            DDK.PrinterModel,
            DDK.PrinterLastPrinted,
            DDK.PrinterAgentComputerName,
            DDK.PrinterSerialNo,
            DDK.PrinterCountersMonitored,
            DDK.PrinterDescription,
            DDK.PrinterStatus
        };

        protected void Page_Load(object sender, EventArgs e)
        {
            ShowPageHeader(DDK.DirDevices);
            ShowForm();
            ShowList();
        }

        /// <summary>
        /// Indexed by Selection; ShowForm fills it before ShowSelectionOption loops over it.
        /// </summary>
        private string[] arrSelectionOption = new string[3];
        /// <summary>
        /// 0 stands for the local location; ShowList then matches rows whose RS_ID is 0 or NULL.
        /// </summary>
        private int iRS_ID = 0;

        private void ShowForm()
        {
            arrSelectionOption[0] = StringName(DDK.OptionRespondedDevice);
            arrSelectionOption[1] = StringName(DDK.OptionValidPortDevice);
            arrSelectionOption[2] = StringName(DDK.OptionAllPortDevice);

            // The form posts back to this page, and the rs_id and showoption fields it carries are
            // read again on the next request.
            w("<form name='form1' action='DirPrinters.aspx?mode=list' method='POST'>");
            w("<table border='0' cellpadding='5' cellspacing='2'>");
            using (PsvDatabase db = EditionOption.Current.GetPsvDatabase())
            {
                string sFormName = "form1";
                iRS_ID = WebSelectRemoteSite.GetRS_ID(Request, "rs_id");
                w(WebSelectRemoteSite.ShowRemoteSiteList(iRS_ID, db,
                    "rs_id", sFormName, StringName(DDK.RemoteSiteAll), StringName(DDK.RemoteSiteLocalLocation), "", "left"));
            }

            w("<tr class='opscolor'>");
            w("<td>" + StringName(DDK.FilterShow) + ":");
            w("<td>");

            // Writes the select inside the cell that was just opened.
            ShowSelectionOption();

            w("</tr><tr class='opscolor'><td></td><td>");
            wSubmit("Show", "Show");
            w("</table>");
            w("</form>");
        }
        private void ShowSelectionOption()
        {
            string sOptionSelected = q("showoption");
            if (!string.IsNullOrEmpty(sOptionSelected))
            {
                // TryParse sets iOptionSelected to 0 when the value is not a number. An
                // out-of-range value such as 5 marks no option as selected, and
                // UserRequestedPrinter then accepts every location.
                Int32.TryParse(sOptionSelected, out iOptionSelected);
            }

            w("<select name='showoption'>");

            for (int i = 0; i < arrSelectionOption.Length; i++)
            {
                w("<option ");
                // The value is the option's index, so the choice that is posted back parses
                // straight to a Selection value.
                w(" value=" + i.ToString());
                if (i == iOptionSelected)
                {
                    w(" selected ");
                }
                w(">");
                w(arrSelectionOption[i]);
                w("</option>");
            }
            w("</select>");
        }
        private void ShowList()
        {
            // Keyed by location, and each PQD gathers every queue row found at that location.
            Dictionary<string, PQD> dLocation2P_ID = new Dictionary<string, PQD>();

            // Loaded once with its own connection, so the row loop below only does dictionary
            // lookups.
            Dictionary<int, string> dAgentSite2ComputerName
                = GetAgentSite2ComputerName();

            using (PsvDatabase db = EditionOption.Current.GetPsvDatabase())
            {

                var printQueues = db.DotSql.Select.All.From.Tbl(WinJobLog.sQueueTable);

                // For the local location, rows with RS_ID 0 and rows with a NULL RS_ID are both
                // taken; for any other site, only rows with that exact RS_ID are taken.
                if (iRS_ID == 0)
                {
                    printQueues = printQueues.Util.AndWhere().LP.Fld("RS_ID").EQ.Val(0).
                        Or.Fld("RS_ID").Is.Null.RP;
                }
                else
                {
                    printQueues = printQueues.Util.AndWhere().Fld("RS_ID").EQ.Val(iRS_ID);
                }
                // GetReader opens the result on db, and db.Read then moves through its rows.
                printQueues.GetReader();
                int? inID, inAgentSite, inP_ID;
                while (db.Read())
                {
                    inID = db.ReadIntN("ID");
                    string sIPAddress = db.ReadStrN("IP_Address");
                    string sPort = db.ReadStrN("Port");
                    inAgentSite = db.ReadIntN("AgentSite");
                    inP_ID = db.ReadIntN("P_ID");
                    string sPrintJob_Driver = 
                        db.ReadStrN("Printer_Driver");
                    DateTime? dtLastPrinting = db.ReadDtn("LastPrinting");

                    string sServerName = string.Empty;
                    // A NULL AgentSite, or one missing from the map, leaves the server name empty,
                    // so the key becomes ":" plus the port.
                    if (inAgentSite.HasValue
                       && dAgentSite2ComputerName.ContainsKey(inAgentSite.Value))
                    {
                        sServerName = dAgentSite2ComputerName[inAgentSite.Value];
                    }

                    // Rows without a P_ID always key on server and port, such as "PS01:LPT1". Rows
                    // with a P_ID key on "IP:" plus the address when there is one, so a row with
                    // IP_Address "X" keys as "IP:X".
                    string sLocationKey = string.Empty;
                    //locations includes IP Port or ServerIP:Port
                    if (inP_ID == null)
                    {
                        sLocationKey = sServerName + ":" + sPort;
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(sIPAddress))
                            sLocationKey = "IP:" + sIPAddress;
                        else
                            sLocationKey = sServerName + ":" + sPort;
                    }
                    // For a repeated location the first row's P_ID, driver, port, agent and IP are
                    // kept. Only the last-printed time and the queue list change.
                    if (dLocation2P_ID.ContainsKey(sLocationKey))
                    {
                        PQD pqObject = dLocation2P_ID[sLocationKey];

                        if (dtLastPrinting.HasValue)
                        {
                            // The latest non-null time wins, so times of 09:00 then 10:30 leave
                            // 10:30, and a NULL time never overwrites a stored one.
                            if (!pqObject.dtLastPrinting.HasValue
                                || dtLastPrinting.Value > pqObject.dtLastPrinting)
                            {
                                pqObject.dtLastPrinting = dtLastPrinting;
                            }
                        }
                        if (inID.HasValue)
                        {
                            pqObject.lPrintQueus.Add(inID.Value);
                        }
                    }
                    else
                    {
                        // The first row at a location creates the entry, and the constructor
                        // records that row's queue ID.
                        dLocation2P_ID[sLocationKey] = new PQD(inP_ID, sPrintJob_Driver,
                            dtLastPrinting, sPort, inAgentSite, inID, sIPAddress);
                    }
                }
            }

            DisplayPrinters(dLocation2P_ID);
        }

        /// <summary>
        /// Holds one location's merged data: every field comes from the first row seen, except
        /// dtLastPrinting, which keeps the latest time, and lPrintQueus, which collects the queue
        /// ID of each row.
        /// </summary>
        private class PQD
        {
            public int? inP_ID;
            public string sModelDriver;
            public DateTime? dtLastPrinting;
            public string strPort;
            public string strIPAddress;
            public int? iAgentID;
            public int? iPrintQueueID;
            public List<int> lPrintQueus = new List<int>();

            public PQD(int? iP_ID, string strModelDriver,
                DateTime? dtLastPrinting, string strPort, int? iAgentID,
                int? iPrintQueueID, string strIPAddress)
            {

                this.inP_ID = iP_ID;
                this.sModelDriver = strModelDriver;
                this.dtLastPrinting = dtLastPrinting;
                this.strPort = strPort;
                this.strIPAddress = strIPAddress;
                this.iAgentID = iAgentID;
                this.iPrintQueueID = iPrintQueueID;
                if (iPrintQueueID.HasValue)
                {
                    this.lPrintQueus.Add(iPrintQueueID.Value);
                }
            }
        }
        /// <summary>
        /// Maps each AgentSite ID to its ComputerName; if an ID appears twice, the later row
        /// overwrites the earlier one.
        /// </summary>
        private Dictionary<int, string> GetAgentSite2ComputerName()
        {
            Dictionary<int, string> retValues = new Dictionary<int, string>();
            using (PsvDatabase db = EditionOption.Current.GetPsvDatabase())
            {
                db.DotSql.Select.Fld("ID").CM.Fld("ComputerName").From.Tbl("AgentSite").GetReader();
                while (db.Read())
                {
                    int iAgentSiteId = db.ReadInt0("ID");
                    string sComputerName = db.ReadStrE("ComputerName");

                    retValues[iAgentSiteId] = sComputerName;
                }
                return retValues;
            }
        }

        private void DisplayPrinters(Dictionary<string, PQD> dLocation2P_ID)
        {
            w("<table bgcolor=silver cellspacing=1 border=0 cellpadding=2>");
            w("<tr bgcolor=#e0e0e0 align=center>");
            foreach (DDK ddkColumnName in arrColumnName)
            {
                wth(StringName(ddkColumnName));
            }
            w("</tr>");
            foreach (KeyValuePair<string, PQD> kvp in dLocation2P_ID)
            {
                PQD pqdValue = kvp.Value;
                string sSerialNumber = string.Empty;
                string sCountersMonitored = string.Empty;

                string sModel = null;

                // Does a separate lookup for each location, and gets null when the location has no
                // P_ID.
                JobLogUsage.DbData.Printer objPrinterInfo = GetPrinterDetails(pqdValue.inP_ID);
                if (objPrinterInfo != null)
                {
                    sModel = objPrinterInfo.sModel;
                    sCountersMonitored = objPrinterInfo.sOkiJA;
                    sSerialNumber = objPrinterInfo.sSerialNumber;
                }
                // Falls back to the driver name when there is no printer record or the record has
                // no model.
                if (sModel == null)
                {
                    sModel = pqdValue.sModelDriver;
                }
                // The filter is checked here, after the lookup, so a rejected location still costs
                // a query but writes no row.
                if (UserRequestedPrinter(pqdValue))
                {
                    w("<tr bgcolor=white><td align='center'>");
                    if (pqdValue.inP_ID != null)
                    {
                        w("<a href='Printer1.aspx?P_ID=" + pqdValue.inP_ID.Value.ToString() + "'>" +
                            " <img border='0' src='icons/netprinter.gif'></a>");
                    }
                    w("<td align='center'>" + kvp.Key + "</td>");
                    w("<td align='center'>" + sModel + "</td>");
                    // A missing time shows as an empty cell; otherwise the default DateTime format
                    // of the current culture is used.
                    string strLastPrintDate = (pqdValue.dtLastPrinting == null) ? string.Empty :
                        pqdValue.dtLastPrinting.Value.ToString();
                    w("<td align='center'>" + strLastPrintDate + "</td>");
                    w("<td align='center'>" + sSerialNumber + "</td>");
                    w("<td align='center'>" + sCountersMonitored + "</td>");
                    w("<td align='center'>");
                    string sPrintQueueID;
                    // The queue log link appears only when the first row had both a queue ID and
                    // an agent. It lists every merged queue ID separated by commas, such as
                    // "4,9,12"; without it the cell stays empty.
                    if (pqdValue.iPrintQueueID != null && pqdValue.iAgentID != null)
                    {
                        sPrintQueueID = "";
                        foreach (int iPrintQueues in pqdValue.lPrintQueus)
                        {
                            if (sPrintQueueID.Length > 0)
                                sPrintQueueID += ',';
                            sPrintQueueID += iPrintQueues;
                        }
                        w("<a href='WindowsPrintJobLog.aspx?PrintQueue=" + sPrintQueueID +
                            "'>" + StringName(DDK.Log) + "</a>");
                    }
                    w("<td align='center'>");
                    if (pqdValue.inP_ID != null)
                    {
                        w("<a href='Joblogs.aspx?PID=" + pqdValue.inP_ID.Value
                            + "&mode=list'>" + StringName(DDK.Log) + "</a>");
                    }
                }
            }
            w("</table>");
        }

        /// <summary>
        /// Option 0 keeps only locations that have a P_ID. Option 1 drops locations whose IP, port
        /// and driver ColorMonoModels classifies as Invalid. Option 2, and any other value, keeps
        /// them all.
        /// </summary>
        private bool UserRequestedPrinter(PQD objValue)
        {
            if (iOptionSelected == (int)Selection.Respnded_Devices)
            {
                //user choose this option that means "Responder devices"
                return (objValue.inP_ID != null);
            }
            else if (iOptionSelected == (int)Selection.Valid_Ports)
            {
                //user choose this option that means "Valid Ports"
                ColorMonoModels.ColorType type =
                    new ColorMonoModels().GetType(
                                               objValue.strIPAddress, objValue.strPort,
                                                 objValue.sModelDriver);
                if (type == ColorMonoModels.ColorType.Invalid)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Returns the printer record for a P_ID, or null when there is none; the connection is
        /// disposed when the using block ends.
        /// </summary>
        private JobLogUsage.DbData.Printer GetPrinterDetails(int? iP_ID)
        {
            using (PsvDatabase db = EditionOption.Current.GetPsvDatabase())
            {
                JobLogUsage.DbData devices = new JobLogUsage.DbData(db);
                if (iP_ID != null)
                {
                    return devices.GetPrinter((int)iP_ID);
                }
            }
            return null;
        }
    }

}
