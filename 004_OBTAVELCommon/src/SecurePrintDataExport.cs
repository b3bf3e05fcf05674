/*
 * Builds the secure-print export for one agent site as XML elements appended flat under one parent
 * element. It reads the qualifying print queues into a list, then for each printer that the data
 * object knows it appends the printer's name setting, the printer itself, its user links and each
 * linked user. A timestamp other than MinValue narrows the queues and user links to those changed
 * since then. Errors are logged and swallowed, so the parent may be left with a partial export.
 */
using System;
using PSVCore;
using System.Collections.Generic;
using OBTAVEL.Common.Accounting;
using System.Xml;
using System.Security;

namespace OBTAVEL.Common
{
    public class SecurePrintDataExport
    {
        /// <summary>
        /// xdResponse only creates the elements; every element goes under xeSecurePrintData.
        /// Passing DateTime.MinValue asks for a full export rather than a change-only one.
        /// </summary>
        public static void AppendSecurePrintData(OBTAVELData d, XmlDocument xdResponse, int iAgentSiteID, XmlElement xeSecurePrintData, ObtavelDatabase pdb, DateTime dtLastSecurePrintDataSent)
        {
            try
            {
                // Selects queues that have a printer ID, an RS_ID that is null or 0, and a
                // QueueStatus of 0. The LP and RP calls bracket the OR, so it reads as P_ID not
                // null AND (RS_ID null OR RS_ID = 0) AND QueueStatus = 0.
                var dotSql = pdb.DotSql.Select.All.From.Tbl("PrintQueue").
                                Where.Fld("P_ID").Is.Not.Null.And.LP.Fld("RS_ID").Is.Null.Or.Fld("RS_ID").EQ.Val(0).RP.
                                And.Fld("QueueStatus").EQ.Val(0);

                if (dtLastSecurePrintDataSent != DateTime.MinValue)
                {
                    // Queues with LastUpdate equal to the timestamp are still included, because
                    // the test is GE.
                    dotSql = dotSql.And.Fld("LastUpdate").GE.Val(dtLastSecurePrintDataSent);
                }

                dotSql = dotSql.And.Fld("AgentSite").EQ.Val(iAgentSiteID);
                // The result rows are read through pdb itself. The later per-printer queries reuse
                // pdb, so this result set is read to the end into a list first.
                dotSql.GetReader();

                List<PrinterInfo> lstPrinters = new List<PrinterInfo>();
                while (pdb.Read())
                {
                    lstPrinters.Add(new PrinterInfo()
                    {
                        strPrintQueue = pdb.ReadStrE("Name"),
                        iP_ID = pdb.ReadInt0("P_ID")
                    });
                }

                // Holds the directory user IDs already written across all printers, so each user's
                // DirUser element appears once per export.
                Dictionary<int, string > dicSentDirUsers = new Dictionary<int,string>();

                foreach (PrinterInfo p in lstPrinters)
                {
                    OBTAVELPrinter prn = d.GetPrinter(p.iP_ID);
                    // Printer IDs from the queue table that the data object cannot resolve are
                    // skipped without any output.
                    if (prn == null)
                        continue;

                    pdb.DotSql.Select.All.
                        From.Tbl("Varval")
                        .Where.Fld("P_ID").EQ.Val(prn.P_ID)
                        .And.Fld("Key").EQ.Val((int)PrinterProperty.Printername).GetReader();

                    // Only the first matching name row is exported. A printer without one gets no
                    // VarVal element, but its Printer element is still written.
                    if (pdb.Read())
                    {
                        XmlElement xeVarVal = xdResponse.CreateElement("VarVal");
                        xeSecurePrintData.AppendChild(xeVarVal);
                        xeVarVal.SetAttribute("P_ID", pdb.ReadInt0("P_ID").ToString());
                        xeVarVal.SetAttribute("Key", pdb.ReadInt0("Key").ToString());
                        xeVarVal.SetAttribute("Value", pdb.ReadStrE("Value").ToString());
                        xeVarVal.SetAttribute("DT", pdb.ReadDt("DT").ToString());
                    }

                    XmlElement xeSPPrinter = xdResponse.CreateElement("Printer");
                    xeSPPrinter.SetAttribute("P_ID", prn.P_ID.ToString());
                    xeSPPrinter.SetAttribute("Address", prn.Address);
                    xeSPPrinter.SetAttribute("Model", prn.Model);
                    xeSPPrinter.SetAttribute("MACaddress", prn.MACaddress);
                    xeSPPrinter.SetAttribute("SerialNumber", prn.SerialNumber);
                    xeSPPrinter.SetAttribute("Status", prn.Status.ToString());

                    xeSecurePrintData.AppendChild(xeSPPrinter);

                    // The same timestamp filters these links, so an incremental run sends only the
                    // links that changed.
                    foreach (PrinterDirUser pu in PrinterDirUser.LoadUsers(p.iP_ID, null, true, false, dtLastSecurePrintDataSent))
                    {
                        int _dirUserID = pu.DirUser.ID;

                        XmlElement xeSPPrinterDirUser = xdResponse.CreateElement("PrinterDirUser");

                        xeSPPrinterDirUser.SetAttribute("IID", pu.IID.ToString());
                        xeSPPrinterDirUser.SetAttribute("P_ID", pu.P_ID.ToString());
                        xeSPPrinterDirUser.SetAttribute("DirUserID", pu.DirUser.ID.ToString());
                        xeSPPrinterDirUser.SetAttribute("Status", ((int)pu.Status).ToString());

                        xeSecurePrintData.AppendChild(xeSPPrinterDirUser);

                        // If printers 3 and 5 both link user 7, two PrinterDirUser elements are
                        // written but only one DirUser element, which follows printer 3's link.
                        if (!dicSentDirUsers.ContainsKey(_dirUserID))
                        {

                            dicSentDirUsers[_dirUserID] = pu.DirUser.UserName;

                            XmlElement xeSPDirUser = xdResponse.CreateElement("DirUser");
                            xeSPDirUser.SetAttribute("ID", _dirUserID.ToString());
                            xeSPDirUser.SetAttribute("AccountNum", pu.DirUser.AccountNum);
                            xeSPDirUser.SetAttribute("UserName", pu.DirUser.UserName);
                            xeSPDirUser.SetAttribute("CardID", pu.DirUser.CardID);
                            xeSPDirUser.SetAttribute("AccessRights", pu.DirUser.AccessRights);
                            xeSPDirUser.SetAttribute("Status", ((int)pu.DirUser.Status).ToString());

                            xeSecurePrintData.AppendChild(xeSPDirUser);
                        }
                    }

                }
            }
            catch (Exception ex)
            {

                // The exception is not rethrown. Elements appended before the failure stay in
                // xeSecurePrintData.
                TraceUtil.LogError(ex);
            }
        }

        /// <summary>
        /// A row buffer for the queue query that keeps the printer ID and queue name apart from
        /// pdb's reader.
        /// </summary>
        class PrinterInfo
        {
            public int iP_ID;
            public string strPrintQueue;
        }
    }
}
