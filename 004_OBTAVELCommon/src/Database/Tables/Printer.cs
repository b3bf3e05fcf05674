/*
 * Saves printers reported by a discovery agent into the Printer table and keeps the in-memory
 * OBTAVELData cache matching those rows. SavePrinter first checks the identity each protocol needs
 * and resolves the address to an IP. FindPrinterInDb then decides whether the report matches an
 * existing row, should reactivate one, or needs a new row, and it marks displaced rows inactive
 * along the way. SavePrinter then updates or inserts the row, patches the cached OBTAVELPrinter,
 * links old and new P_IDs through VarVal entries, and for PJL saves the reported values after
 * alert processing. PrinterGroup creates group rows (Type 1) and membership rows. CleanupPrinters
 * is a two-step duplicate pass: InspectPrinter collects P_IDs, then InvalidateDuplicates
 * deactivates them.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Data.OleDb;
using System.Data.SqlTypes;
using System.Data.Common;
using PSVCore;
using OBTAVEL.Common.Data;

namespace OBTAVEL.Common.Database.Tables
{
    /// <summary>
    /// Static helpers that write printer rows to the database and keep the in-memory OBTAVELData
    /// cache in step with those rows. The class also holds the duplicate cleanup pass.
    /// </summary>
    public class Printer
    {
        // Field names of the Printer table, as the DPrint log page reads them.
        public const string dfPID = "P_ID", dfAddress = "Address", dfModel = "Model";

        /// <summary>
        /// Convenience overload for callers that don't need the previous assistant version; it
        /// forwards to the full SavePrinter and discards that output.
        /// </summary>
        public static DDK SavePrinter(ObtavelDatabase pdb, OBTAVELData d, string strAddress, string strPort, 
            string strModelname, string strSerialNumber, string strProtocol, string strMacAddress, 
            string name, string location, string contact, int? SubnetID, int iP_IDForUpdate,
            Dictionary<int, string> dNewData, bool bProcessAlerts, out OBTAVELPrinter p, out int iConflictingP_ID) 
        {
            string strOldAssistantVersion;
            return SavePrinter(pdb, d, strAddress, strPort, strModelname, strSerialNumber, strProtocol,
                strMacAddress, name, location, contact, SubnetID, iP_IDForUpdate, dNewData, bProcessAlerts, 
                out p, out iConflictingP_ID, out strOldAssistantVersion);
        }

        /// <summary>
        /// Overload for the assistant's PJL data (pjldata): saves the printer into the local site's
        /// data with no P_ID to update. The assistant's folder and the client type that the caller
        /// passes are not used: what they do is not in the code.
        /// </summary>
        public static DDK SavePrinter(ObtavelDatabase pdb, string strAssistantFolderPath, string strAddress, string strPort,
            string strModelname, string strSerialNumber, string strProtocol, string strMacAddress,
            string name, string location, string contact, int? SubnetID, int iClientType,
            Dictionary<int, string> dNewData, bool bProcessAlerts, ref OBTAVELPrinter p, ref int iConflictingP_ID, ref string strOldAssistantVersion)
        {
            // The ref arguments are passed on as out, so whatever the caller put in p,
            // iConflictingP_ID and strOldAssistantVersion is always overwritten.
            return SavePrinter(pdb, OBTAVELDataCache.Get(0, pdb), strAddress, strPort, strModelname, strSerialNumber,
                strProtocol, strMacAddress, name, location, contact, SubnetID, 0, dNewData, bProcessAlerts,
                out p, out iConflictingP_ID, out strOldAssistantVersion);
        }

        /// <summary>
        /// Returns a DDK code that tells the caller which path was taken: rejected, conflict,
        /// existing, reactivated, DHCP reinstall or new insert. p receives the cached printer and
        /// iConflictingP_ID the row that blocked an update or a disabled twin. A nonzero
        /// iP_IDForUpdate forces that row to be updated instead of the matched one.
        /// </summary>
        public static DDK SavePrinter(ObtavelDatabase pdb, OBTAVELData d, string strAddress, string strPort, 
            string strModelname, string strSerialNumber, string strProtocol, string strMacAddress, 
            string name, string location, string contact, int? SubnetID, int iP_IDForUpdate,
            Dictionary<int, string> dNewData, bool bProcessAlerts, out OBTAVELPrinter p, out int iConflictingP_ID, out string strOldAssistantVersion)
        {
            // determine community in specific subnet
            // ------------------------------------------------------------------------------
            string subnetCommunity = GetSubnetCommunity(d, SubnetID);
            // A community configured on the subnet's group printer takes precedence over the
            // global SNMP community.
            string strCommunity = !String.IsNullOrEmpty(subnetCommunity) ? subnetCommunity : ObtavelConfig.SnmpGetCommunity;

            // add new attributes to PrinterAttributes table
            TraceUtil.TryLog(() => PrinterAttributes.AppendAttributes(pdb, strAddress, strProtocol, dNewData));

            // The outputs are reset here, so an exception thrown by the checks below leaves p null
            // and both other outputs at their defaults.
            strOldAssistantVersion = string.Empty;
            p = null;
            iConflictingP_ID = 0;

            // PJL reports need a serial number, and IP reports need both a MAC address and an
            // address, because these are the identity keys GetPrintersWithSameIdentity searches
            // on. Other protocols, such as DNS, pass through with no further check.
            if (String.IsNullOrEmpty(strProtocol))
                throw new ApplicationException("Protocol not specified!");

            if (strProtocol == "PJL")
            {
                if (String.IsNullOrEmpty(strSerialNumber))
                    throw new ApplicationException("Protocol is PJL, Serial Number Missing!!");
            }
            else if (strProtocol == "IP")
            {
                if (String.IsNullOrEmpty(strMacAddress) || String.IsNullOrEmpty(strAddress))
                    throw new ApplicationException("Protocol is IP, Mac Address or Printer Address Missing!!");
            }

            int iP_ID;
            // The same timestamp is used for LastUpdate, every VarVal written below and
            // dtStatusUpdated, so one save shows a single time everywhere.
            DateTime dtNow = DateTime.Now;

            //Always resolve DNS because IP could have been changed since last update
            string strIPAddress = Engine.IsIPFormated(strAddress) ? strAddress : Engine.DNS2IPaddress(strAddress);
            
            int iP_IDWithSameAddress, iP_IDMoved;

            // This call may already change the database by marking other rows inactive or
            // reactivating a matched row, even though the save has not happened yet.
            DDK ddk = FindPrinterInDb(strProtocol, strPort, strAddress, strIPAddress, strSerialNumber, strMacAddress, 
                pdb, iP_IDForUpdate, out iP_ID, out iP_IDWithSameAddress, out iP_IDMoved, out iConflictingP_ID);

            // A disabled printer with the same identity blocks the save completely: nothing is
            // written, p stays null and iConflictingP_ID names the disabled row.
            if (ddk == DDK.iDBE_INVALID_PRINTER)
                return ddk;

            // In update mode, a conflict with another active row is reported back without writing.
            // Any other outcome is overridden so that the requested P_ID is updated, even when
            // FindPrinterInDb returned 0 or a different match.
            if (iP_IDForUpdate != 0)
            {
                if (ddk == DDK.iDBE_UPDATING_CONFLICTING_ADDRESS)
                    return ddk;

                iP_ID = iP_IDForUpdate;
            }

            // The same field set serves both the UPDATE and the INSERT below. Optional fields are
            // added only when non-empty, so an update never blanks a stored MAC, name, location,
            // contact, subnet or IP.
            ObtavelDatabase.SqlParams docFieldsForUpdate = new ObtavelDatabase.SqlParams("Printer");

            docFieldsForUpdate.SetEq("Address", strAddress, DType.String);
            docFieldsForUpdate.SetEq("Model", strModelname, DType.String);
            docFieldsForUpdate.SetEq("Type", 0, DType.Int);        // this is printer
            docFieldsForUpdate.SetEq("Protocol", strProtocol, DType.String);
            docFieldsForUpdate.SetEq("Status", 0, DType.Int);
            docFieldsForUpdate.SetEq("LastUpdate", dtNow, DType.Date);
            
            if (!String.IsNullOrEmpty(strMacAddress))
                docFieldsForUpdate.SetEq("MACaddress", strMacAddress, DType.String);

            if (!String.IsNullOrEmpty(name))
                docFieldsForUpdate.SetEq("Name", name, DType.String);

            if (!String.IsNullOrEmpty(location))
                docFieldsForUpdate.SetEq("Location", location, DType.String);

            if (!String.IsNullOrEmpty(contact))
                docFieldsForUpdate.SetEq("Contact", contact, DType.String);

            if (SubnetID.HasValue)
                docFieldsForUpdate.SetEq("SubnetID", SubnetID.Value, DType.Int);

            if (!string.IsNullOrEmpty(strIPAddress))
            {
                // The column name IPaddres is spelled as in the table and must stay that way.
                docFieldsForUpdate.SetEq("IPaddres", strIPAddress, DType.String);
            }

            // Existing row path: the row is updated in place and its cached object is refreshed.
            if (iP_ID != 0)     // found
            {
                p = d.GetPrinter(iP_ID);
                docFieldsForUpdate.WhereEq("P_ID", iP_ID, DType.Int);
                docFieldsForUpdate.SetEq("Community", strCommunity, DType.String);

                pdb.ExecSqlUpdateParams(docFieldsForUpdate);

                // The cache may not yet hold a printer that another process inserted. Marking the
                // data Old makes the next GetPrinter reload the caches, and if the row is still
                // missing after that, the save fails with an exception.
                if (p == null)              // happens with new printers
                {
                    d.state = OBTAVELData.States.Old;
                    p = d.GetPrinter(iP_ID);

                    if (p == null)
                        throw new ApplicationException("Error updating cache when saving printer!");
                }

                p.Community = strCommunity;

                if (p.Address != strAddress)
                    p.Address = strAddress;

                if (strProtocol == "PJL" || ddk == DDK.iDBE_PRINTERS_REINSTALLED_USINGDHCP)
                    p.Address = strAddress;

                // The cached status becomes active to match the Status value of 0 written to the
                // row above.
                p.Status = OBTAVELPrinter.iStatusActive;
            }
            else        // new printer
            {
                // New row path: the object is built with P_ID 0 and gets its real ID only after
                // the insert succeeds.
                p = new OBTAVELPrinter(0);

                iP_ID = pdb.GetNextID("Printer", "P_ID");
                docFieldsForUpdate.SetEq("P_ID", iP_ID, DType.Int);

                // The serial number is written only when a row is created, so updates never change
                // a stored serial.
                if (!String.IsNullOrEmpty(strSerialNumber))
                    docFieldsForUpdate.SetEq("SerialNumber", strSerialNumber, DType.String);

                docFieldsForUpdate.SetEq("Community", strCommunity, DType.String);
                p.Community = strCommunity;

                pdb.ExecSqlInsertParams(docFieldsForUpdate);

                p.P_ID = iP_ID;
                p.Model = strModelname;
                    
                p.Address = strAddress;
                p.Protocol = strProtocol;

                if (!String.IsNullOrEmpty(strMacAddress))
                    p.MACaddress = strMacAddress;

                // Make sure OBTAVELData has latest version and add new printer locally

                d.ReplacePrinter(p);            // duplicate printers from another data partition are possible and will cause problems later

                // The printer cached under P_ID 0 holds a Printers map keyed by P_ID. The new
                // printer is added there so later lookups find it without a cache reload.
                OBTAVELPrinter pPrinters = d.GetPrinter(0);
                pPrinters.Printers[iP_ID] = p;

                // Only PJL printers are auto-grouped by the configured address mask.
                if (strProtocol == "PJL")
                    AddToGroupFromAutoGroupMask(d, p);

                // When a new row replaces an active device at the same address or port, which
                // FindPrinterInDb has already made inactive, both rows get a VarVal pointing at
                // the other: key 3781 on the new row and key 4698 on the old one.
                if (iP_IDWithSameAddress != 0)
                {
                    // we use P_ID only in case of listing by address or IP.
                    p.SaveVarVal(pdb, 3781, iP_IDWithSameAddress.ToString(), dtNow);
                    OBTAVELPrinter p2 = d.GetPrinter(iP_IDWithSameAddress);
                    p2.SaveVarVal(pdb, 4698, iP_ID.ToString(), dtNow);      // 4698 - Upgraded to duplicate P_ID
                }

                // iP_IDMoved is the last matching row that FindPrinterInDb deactivated because it
                // sat on another network. It is linked to the new row in both directions, with
                // 4701 on the new row and 4700 on the old one.
                if (iP_IDMoved != 0)
                {
                    p.SaveVarVal(pdb, 4701, iP_IDMoved.ToString(), dtNow);
                    OBTAVELPrinter pa2 = d.GetPrinter(iP_IDMoved);
                    pa2.SaveVarVal(pdb, 4700, iP_ID.ToString(), dtNow);     // 4700 - Upgraded to moved P_ID
                }
            }

            // the address is kept under the printer's P_ID, which a new printer has only now
            if (!string.IsNullOrEmpty(strIPAddress))
                VarValLog.SaveVarVal(pdb, new VarValLog(iP_ID, 450, strIPAddress, DateTime.Now));

            p.dtStatusUpdated = dtNow;          // always update this date even if it's the same time as prev.

            if (strProtocol == "PJL")    // No values are processed for IP/DNS printers
            {
                strOldAssistantVersion = p.GetVarVal(3019);         // 3019 - Page Count Assistant Version
                // A null dNewData skips saving values and processing alerts, so a PJL report can
                // still just register or refresh the printer.
                if (dNewData != null)
                    SavePrinterDataAndProcessAlerts(d, dNewData, p, dtNow, pdb, strModelname, bProcessAlerts);
            }
            // For example, a brand-new IP printer with no twin returns iDBE_INSERT_PRINTER, with p
            // being the newly cached object.
            return ddk;
        }

        /// <summary>
        /// Follows the chain subnet, then the subnet's group P_ID, then the group printer's
        /// community. It returns null at the first missing link: no SubnetID, no subnet map or
        /// entry, a group ID of 0, or no cached group printer.
        /// </summary>
        private static string GetSubnetCommunity(OBTAVELData d, int? SubnetID)
        {
            if (!SubnetID.HasValue || d.dSubnets == null || !d.dSubnets.ContainsKey(SubnetID.Value))
            {
                return null;
            }

            OBTAVELSubnet ps = d.dSubnets[SubnetID.Value];
            if (ps == null || ps.iGroupID == 0)
            {
                return null;
            }

            OBTAVELPrinter gp = d.GetPrinter(ps.iGroupID);
            if (gp != null)
            {
                // return alternative snmp community
                return gp.GetCommunity();
            }

            return null;
        }

        /// <summary>
        /// Holds a snapshot of one Printer row read by GetPrintersWithSameIdentity, so that
        /// decisions can be made after the shared reader has moved on.
        /// </summary>
        private class PrinterRecord
        {
            public int P_ID;
            public int Status;
            public string Model;
            public string SerialNumber;
            public string Address;
            public string Protocol;
            public string IPAddres;
        }

        private static DDK FindPrinterInDb(string strProtocol, string strPort, string strAddress, 
            string strIPAddress, string strSerialNumber, string strMacAddress, ObtavelDatabase pdb,
            int iP_IDForUpdate, out int iP_ID, out int iP_IDWithSameAddress, out int iP_IDMoved, 
            out int iConflictingP_ID)
        {
            iP_IDWithSameAddress = 0;
            iP_IDMoved = 0;
            iP_ID = 0;
            iConflictingP_ID = 0;

            List<PrinterRecord> lPrintersWithSameIdentity = GetPrintersWithSameIdentity(
                pdb, strAddress, strProtocol, strMacAddress, strSerialNumber, iP_IDForUpdate);

            if (lPrintersWithSameIdentity.Count == 0)
            {
                GetActiveDeviceWithSameAddress(pdb, strProtocol, strAddress, strIPAddress, strPort, 
                    out iP_IDWithSameAddress);

                if (iP_IDWithSameAddress != 0)
                {
                    if (iP_IDForUpdate != 0)
                    {
                        iConflictingP_ID = iP_IDWithSameAddress;
                        return DDK.iDBE_UPDATING_CONFLICTING_ADDRESS;
                    }

                    UpdatePrinterStatus(pdb, iP_IDWithSameAddress, OBTAVELPrinter.iStatusInactive);
                }
                return DDK.iDBE_INSERT_PRINTER;
            }

            foreach (PrinterRecord pr in lPrintersWithSameIdentity)
            {
                // Disabled twins are checked in a separate pass before any status change, so a
                // disabled printer blocks the save before any other row is touched.
                if (pr.Status == OBTAVELPrinter.iStatusDisabled)
                {
                    iConflictingP_ID = pr.P_ID;
                    iP_ID = 0;
                    return DDK.iDBE_INVALID_PRINTER;
                }
            }

            foreach (PrinterRecord pr in lPrintersWithSameIdentity)
            {
                // In update mode, only active twins count as a conflict. Inactive ones are
                // skipped, and the loop ends with iP_ID 0, which SavePrinter replaces with
                // iP_IDForUpdate.
                if (iP_IDForUpdate != 0)
                {
                    if (pr.Status == OBTAVELPrinter.iStatusActive)
                    {
                        iConflictingP_ID = pr.P_ID;
                        return DDK.iDBE_UPDATING_CONFLICTING_ADDRESS;
                    }

                    continue;
                }

                string strIPAddressInDB = GetIPAddressFromDB(pdb, pr, strProtocol);

                // The first twin at the same address wins, and later records are not examined.
                if (IsAddressSame(strProtocol, strAddress, strIPAddress, pr.Address, strIPAddressInDB))
                {
                    iP_ID = pr.P_ID;
                    if (pr.Status == OBTAVELPrinter.iStatusInactive)
                    {
                        UpdatePrinterStatus(pdb, pr.P_ID, OBTAVELPrinter.iStatusActive);
                        return DDK.iDBE_INACTIVE_PRINTER_REACTIVATED;
                    }

                    return DDK.iDBE_EXISTING_PRINTER;
                }

                if (IsLocationSame(strProtocol, strAddress, strIPAddress, pr.Address, strIPAddressInDB))
                {
                    iP_ID = pr.P_ID;
                    return DDK.iDBE_PRINTERS_REINSTALLED_USINGDHCP;
                }

                // A twin on a different network is treated as moved. Each such twin is made
                // inactive, but iP_IDMoved keeps only the last one for the VarVal links in
                // SavePrinter.
                UpdatePrinterStatus(pdb, pr.P_ID, OBTAVELPrinter.iStatusInactive);
                iP_IDMoved = pr.P_ID;
            }

            iP_ID = 0;
            return DDK.iDBE_INSERT_PRINTER_TO_NEW_IP;
        }

        /// <summary>
        /// PJL devices are looked up by address or IP together with the JetDirect port, and other
        /// protocols by address, stored IP or IP VarVal. Only the first active row found is
        /// reported, and 0 means none.
        /// </summary>
        private static void GetActiveDeviceWithSameAddress(ObtavelDatabase pdb, string strProtocol, 
            string strAddress, string strIPAddress, string strPort, out int iP_IDWithSameAddress)
        {
            iP_IDWithSameAddress = 0;

            DbDataReader dr;

            if (strProtocol == "PJL")
            {
                dr = GetPreviousDeviceAtSamePort(pdb, strAddress, strIPAddress, strPort);
            }
            else
            {
                dr = GetPreviousDeviceAtSameAddress(pdb, strAddress, strIPAddress);
            }

            if (dr.Read())
            {
                iP_IDWithSameAddress = pdb.ReadInt0("P_ID");
            }
        }

        /// <summary>
        /// Protocols other than IP and DNS fall into the PJL query. That query joins VarVal and
        /// uses DISTINCT, so a printer whose serial matches several keys is listed once. Both
        /// queries keep only rows whose RS_ID is null or 0, the filter that
        /// GetPrinterGroupWithSameName describes as not a backup copy.
        /// </summary>
        private static List<PrinterRecord> GetPrintersWithSameIdentity(
            ObtavelDatabase pdb, string strAddress, string strProtocol, string strMacAddress, 
            string strSerialNumber, int iP_IDForUpdate)
        {
            List<PrinterRecord> lPrintersWithSameIdentity = new List<PrinterRecord>();

            DotSqlBuilder dbld;

            if (strProtocol == "IP" || strProtocol == "DNS")
            {
                dbld = pdb.DotSql.Select.All.From.Tbl("Printer").Where
                        .Fld("MACaddress").EQ.Val(strMacAddress)
                        .And.LP.Fld("RS_ID").Is.Null.Or.Fld("RS_ID").EQ.Val(0).RP;
            }
            else         // PJL
            {
                dbld = pdb.DotSql.Select.Distinct.Fld("Printer", "*").From.Tbl("Printer").CM.Tbl("VarVal").Where
                        .Fld("Printer", "P_ID").EQ.Fld("VarVal", "P_ID").And
                        .Fld("Printer", "Address").EQ.Val(strAddress)
                        .And.LP.Fld("SerialNumber").EQ.Val(strSerialNumber).Or
                        .LP.Fld("VarVal", "Key").In.LP.AddSql(" 1351, 2640, 495, 3425 ").RP
                        .And.Fld("VarVal", "value").EQ.Val(strSerialNumber).RP// Serial Number
                        .RP
                        .And.LP.Fld("Printer", "RS_ID").Is.Null.Or.Fld("Printer", "RS_ID").EQ.Val(0).RP;
            }

            // Excludes the row being updated so it is never reported as its own twin.
            if (iP_IDForUpdate != 0)
            {
                dbld = dbld.And.Fld("Printer", "P_ID").NE.Val(iP_IDForUpdate);
            }

            dbld.GetReader();
            // The rows are read through pdb, which holds the reader opened by GetReader, and are
            // copied into records so that later queries on pdb do not disturb them.
            while (pdb.Read())
            {
                lPrintersWithSameIdentity.Add(new PrinterRecord {
                    Address = pdb.ReadStrE("Address"),
                    Model = pdb.ReadStrE("Model"),
                    P_ID = pdb.ReadInt0("P_ID"),
                    Status = pdb.ReadInt0("Status"),
                    Protocol = pdb.ReadStrE("Protocol"),
                    SerialNumber = pdb.ReadStrE("SerialNumber"),
                    IPAddres = pdb.ReadStrE("IPaddres") });
            }

            return lPrintersWithSameIdentity;
        }

        private static bool IsLocationSame(string strProtocol, string strAddress, string strIPAddress, 
            string strAddressInDB, string strIPAddressInDB)
        {
            if (strProtocol == "PJL")
            {
                return String.Equals(strAddress, strAddressInDB, StringComparison.InvariantCultureIgnoreCase);
            }
            else
            {
                // compare network (ignore last byte of IP address)
                return String.Equals(Location(strIPAddress), Location(strIPAddressInDB), StringComparison.InvariantCultureIgnoreCase);
            }
        }

        /// <summary>
        /// PJL printers are matched by the reported address string, and others by resolved IP. Both
        /// comparisons ignore case.
        /// </summary>
        private static bool IsAddressSame(string strProtocol, string strAddress, string strIPAddress, 
            string strAddressInDB, string strIPAddressInDB)
        {
            if (strProtocol == "PJL")
            {
                return String.Equals(strAddress, strAddressInDB, StringComparison.InvariantCultureIgnoreCase);
            }
            else
            {
                return String.Equals(strIPAddress, strIPAddressInDB, StringComparison.InvariantCultureIgnoreCase);
            }
        }

        /// <summary>
        /// Finds the stored IP in this order: the IPaddres column, then Address if it is already an
        /// IP, then the first VarVal under one of the IP keys, and finally a live DNS lookup of
        /// Address. PJL gets an empty string because its matching does not use IPs.
        /// </summary>
        private static string GetIPAddressFromDB(ObtavelDatabase pdb, PrinterRecord pr, string strProtocol)
        {
            if (strProtocol == "PJL")
            {
                return String.Empty;
            }

            if (!string.IsNullOrEmpty(pr.IPAddres))
            {
                return pr.IPAddres;
            }

            if (Engine.IsIPFormated(pr.Address))
            {
                return pr.Address;
            }

            string strIPAddressInDB = null;

            pdb.DotSql.Select.Fld("Value").From.Tbl("VarVal").Where
                .Fld("VarVal", "P_ID").EQ.Val(pr.P_ID)
                .And.Fld("VarVal", "Key").In.LP.AddSql(" 450, 363, 2889, 364, 4407 ").RP// IPAddress location attributes
                .GetReader();

            if (pdb.Read())
            {
                strIPAddressInDB = pdb.ReadStrE("Value");
            }

            //DNS is resolved on first install and should get stored, but ping it in case device was turned off during original resolution attempt.
            if (string.IsNullOrEmpty(strIPAddressInDB))
            {
                strIPAddressInDB = Engine.DNS2IPaddress(pr.Address);
            }
            return strIPAddressInDB;
        }

        private static string Location(string strIPAddress)
        {
            if (String.IsNullOrEmpty(strIPAddress))
                return strIPAddress;

            return strIPAddress.Substring(0, strIPAddress.LastIndexOf('.'));
        }

        /// <summary>
        /// Writes the status to the database only. The cached OBTAVELPrinter is not changed here.
        /// </summary>
        private static void UpdatePrinterStatus(ObtavelDatabase pdb, int iP_ID, int iStatus)
        {
            pdb.DotSql.Update.Tbl("Printer").Set.Fld("Status").EQ.Val(iStatus).Where.Fld("P_ID").EQ.Val(iP_ID).Exec();
        }

        /// <summary>
        /// A row matches when its Address or IPAddres column equals the report, or when one of its
        /// IP VarVals equals the resolved IP. Rows whose Status is null count as active.
        /// </summary>
        private static DbDataReader GetPreviousDeviceAtSameAddress(ObtavelDatabase pdb, string strAddress, 
            string strIPAddress)
        {
            DotSqlBuilder dbld = pdb.DotSql.Select.Fld("Printer", "P_ID").From.Tbl("Printer").CM.Tbl("VarVal").Where
                .Fld("Printer", "P_ID").EQ.Fld("VarVal", "P_ID").And
                .Fld("VarVal", "Key").In.LP.AddSql(" 450, 363, 2889, 364, 4407 ").RP// IPAddress location attributes
                .And.LP.Fld("Address").EQ.Val(strAddress).Or.Fld("IPAddres").EQ.Val(strIPAddress)
                .Or.Fld("VarVal", "value").EQ.Val(strIPAddress).RP
                .And.LP.Fld("Status").EQ.Val(OBTAVELPrinter.iStatusActive).Or.Fld("Status").Is.Null.RP
                .And.LP.Fld("RS_ID").Is.Null.Or.Fld("RS_ID").EQ.Val(0).RP;

            return dbld.GetReader();
        }

        /// <summary>
        /// The match requires the same address or IP and the same port stored under VarVal key
        /// 3016. Rows whose Status is null count as active.
        /// </summary>
        private static DbDataReader GetPreviousDeviceAtSamePort(ObtavelDatabase pdb, string strAddress, string strIPAddress, string strPort)
        {
            DotSqlBuilder dbld = pdb.DotSql.Select.Fld("Printer", "P_ID").From.Tbl("Printer").CM.Tbl("VarVal").Where
                .Fld("Printer", "P_ID").EQ.Fld("VarVal", "P_ID").And
                .Fld("VarVal", "Key").EQ.Val(3016)// VarVal.Key.dbiKeyJetDirectPort
                .And.LP.Fld("Address").EQ.Val(strAddress).Or.Fld("IPAddres").EQ.Val(strIPAddress).RP
                .And.Fld("VarVal", "Value").EQ.Val(strPort)
                .And.LP.Fld("Status").EQ.Val(OBTAVELPrinter.iStatusActive).Or.Fld("Status").Is.Null.RP
                .And.LP.Fld("RS_ID").Is.Null.Or.Fld("RS_ID").EQ.Val(0).RP;

            return dbld.GetReader();
        }

        /// <summary>
        /// Order matters here. dVarValNew is set before alerts are processed so that
        /// ProcessStatusAlerts sees the new values next to the stored ones, and the values are
        /// saved only after that, as the existing comment requires. Once all values are saved,
        /// LastUpdate is written again with p.dtStatusUpdated.
        /// </summary>
        private static void SavePrinterDataAndProcessAlerts(OBTAVELData d, Dictionary<int, string> dNewData, OBTAVELPrinter p,
            DateTime dtNow, ObtavelDatabase pdb, string sModel, bool bProcessAlerts)
        {
            p.dVarValNew = dNewData;
            StatusAlerts stAlerts;
            bool bHasUpgrade;
            int Upgraded;

            if (bProcessAlerts)
            {
                // processing of alerts must be done before save in order for switches to be properly detected
                stAlerts = new StatusAlerts(d, pdb);
                bHasUpgrade = false;
                AlertsFromValues afv = new AlertsFromValues();

                Upgraded = 0;
                // The boolean result of KeyVal100 on keys 472 and 1417 alone decides bHasUpgrade.
                // The Upgraded value it returns is not read here.
                if (p.KeyVal100(472, 1417, true, out Upgraded))
                {
                    bHasUpgrade = true;
                }

                stAlerts.ProcessStatusAlerts(p, bHasUpgrade);             // counters need to be in p.dVarValNew
            }

            // B4350 is Konica Minolta printer, need to reverse supplies and counters data
            if (sModel.IndexOf("B4350", StringComparison.InvariantCultureIgnoreCase) >= 0 && dNewData != null && dNewData.ContainsKey(469))
                dNewData[2267] = dNewData[469];    // 469- Supplies containers, 2267 - Counters container

            //Save values
            foreach (KeyValuePair<int, string> kvp in dNewData)
            {
                int iVarValKey = kvp.Key;
                string strNew = kvp.Value;
                // Each reported key is saved through the printer object, using the shared
                // timestamp that SavePrinter set.
                p.SaveVarVal(pdb, iVarValKey, strNew, dtNow);
            }

            UpdatePrinterLastUpdate(pdb, p.P_ID, p.dtStatusUpdated);
        }

        /// <summary>
        /// Writes only the LastUpdate column of one row, using the caller's connection.
        /// </summary>
        public static void UpdatePrinterLastUpdate(ObtavelDatabase pdb, int iP_ID, DateTime dt)
        {
            ObtavelDatabase.SqlParams docFieldsForUpdate = new ObtavelDatabase.SqlParams("Printer");

            docFieldsForUpdate.WhereEq("P_ID", iP_ID, DType.Int);
            docFieldsForUpdate.SetEq("LastUpdate", dt, DType.Date);

            pdb.ExecSqlUpdateParams(docFieldsForUpdate);
        }

        /// <summary>
        /// Opens its own database connection for the write and disposes it when done.
        /// </summary>
        public static void UpdatePrinterLastUpdate(int iP_ID, DateTime dt)
        {
            using (ObtavelDatabase pdb = EditionOption.NewPsvDatabase())
            {
                UpdatePrinterLastUpdate(pdb, iP_ID, dt);
            }
        }

        /// <summary>
        /// Derives a group name from the printer's address using the configured mask. For example,
        /// with the mask xxxGGxx the G run covers positions 3 to 4, so the address PRNAB12 gives AB
        /// and the group Group AB. A Type 1 row with that name is reused, or it is inserted with
        /// Address set to the extracted letters, and then a PrinterGroup link is added. Any
        /// exception, such as one from a null address, is swallowed, so grouping never makes
        /// SavePrinter fail.
        /// </summary>
        public static void AddToGroupFromAutoGroupMask(OBTAVELData d, OBTAVELPrinter p)
        {
            try
            {
                string strGroupMask = ObtavelConfig.VELSAREXSubGroup;

                if (String.IsNullOrEmpty(strGroupMask))
                    return;

                int iGMStart = strGroupMask.IndexOf("G");

                if (iGMStart < 0)
                    return;

                int iGMLength = iGMStart;

                // Extends the end index over consecutive G characters. iGMLength ends as the index
                // of the last G, not as a length.
                while (((iGMLength + 1) < strGroupMask.Length) && (strGroupMask.Substring(iGMLength + 1, 1) == "G"))
                    iGMLength++;

                // The address must reach past the last mask position. Otherwise Substring would
                // throw, so the printer is left ungrouped.
                if (iGMLength >= p.Address.Length)    // "Group XX"
                    return;

                string strG = p.Address.Substring(iGMStart, iGMLength - iGMStart + 1);

                int iPG_P_ID = 0;

                string strName = "Group " + strG;

                // Uses a new connection, separate from the one SavePrinter works with.
                using (ObtavelDatabase pdb = EditionOption.NewPsvDatabase())
                {
                    pdb.DotSql.Select.Fld("P_ID").From.Tbl("Printer").Where
                        .Fld("Type").EQ.Val(1).And.Fld("Name").EQ.Val(strName)
                        .GetReader();
                    if (pdb.Read())
                    {
                        iPG_P_ID = pdb.ReadInt0("P_ID");
                        OBTAVELPrinter pg = d.GetPrinter(iPG_P_ID);      // will reload all caches if already added
                    }
                    else
                    {
                        iPG_P_ID = pdb.GetNextID("Printer", "P_ID");
                        pdb.Insert("Printer",
                            new object[]                    // can't use SqlParams, Type and Active needs to be set
                                {   "P_ID", iPG_P_ID,
                                    "Type", 1,  
                                    "Name", strName,
                                    "Active", 1,
                                    "Address", strG,
                                    "LastUpdate", DateTime.Now, 
                                    "Status", 0, 
                                    "RS_ID", 0, 
                                    "RP_ID", 0}).Exec();                        
                    }

                    // A failed link insert is logged and not rethrown, so the cache is still
                    // marked stale below.
                    try
                    {
                        pdb.Insert("PrinterGroup",
                            new object[]
                                {   "ParentP_ID", iPG_P_ID,
                                    "P_ID", p.P_ID,
                                    "LastUpdate", DateTime.Now }).Exec();
                    }
                    catch (Exception ex)
                    {
                        Engine.LogMessage(ex.Message);
                    }
                }

                d.state = OBTAVELData.States.Old;      // will reload the caches next time
            }
            catch
            {
            }
        }

        /// <summary>
        /// Meant to be used once per pass: call InspectPrinter for every printer, then
        /// InvalidateDuplicates. The lookup maps ignore case and live as long as the instance does.
        /// </summary>
        public class CleanupPrinters
        {
            SortedDictionary<string, int> dAddressToP_ID = new SortedDictionary<string, int>(StringComparer.InvariantCultureIgnoreCase);
            SortedDictionary<string, int> dIpAddressToP_ID = new SortedDictionary<string, int>(StringComparer.InvariantCultureIgnoreCase);
            SortedDictionary<string, int> dMacAddressToP_ID = new SortedDictionary<string, int>(StringComparer.InvariantCultureIgnoreCase);
            List<int> lstP_IDsToInactivate = new List<int>();

            /// <summary>
            /// Does nothing in read-only mode. IP and DNS printers are checked by MAC, then
            /// Address, then (DNS only) IP address, and checking stops at the first hit. PJL
            /// printers use an Address|SerialNumber key in the same map as plain addresses. Any
            /// other protocol is ignored.
            /// </summary>
            public void InspectPrinter(OBTAVELPrinter p)
            {
                if (ObtavelConfig.ReadOnlyMode)
                    return;

                if (p.Protocol == "IP" || p.Protocol == "DNS")
                {
                    if (IsDuplicate(p, p.MACaddress, dMacAddressToP_ID, "MAC Address"))
                        return;

                    if (IsDuplicate(p, p.Address, dAddressToP_ID, "Address"))
                        return;

                    if (p.Protocol == "DNS")
                    {
                        if (IsDuplicate(p, p.IPaddress, dIpAddressToP_ID, "IP Address"))
                            return;
                    }
                }
                else
                {
                    if (p.Protocol == "PJL")
                    {
                        IsDuplicate(p, p.Address + @"|" + p.SerialNumber, dAddressToP_ID, "PJL Address");
                    }
                }
            }

            /// <summary>
            /// An empty value marks the current printer for inactivation, except for IP Address,
            /// which only stops the checks. A value already held by another P_ID marks the earlier
            /// printer, not the current one, and leaves the map pointing at the earlier printer.
            /// For example, P_IDs 5 and 9 with the same MAC lead to 5 being inactivated. Three
            /// printers sharing a value list the first P_ID twice.
            /// </summary>
            private bool IsDuplicate(OBTAVELPrinter p, string Address, SortedDictionary<string, int> dAddressToP_ID, string addressType)
            {
                if (String.IsNullOrEmpty(Address))
                {
                    if (addressType == "IP Address")
                        return true;

                    TraceUtil.LogMessage(@"Missing " + addressType + @" P_ID=" + p.P_ID + " inactivated");
                    lstP_IDsToInactivate.Add(p.P_ID);
                    return true;
                }

                if (dAddressToP_ID.ContainsKey(Address) && dAddressToP_ID[Address] != p.P_ID)
                {
                    TraceUtil.LogMessage(@"Duplicate " + addressType + @"=" + Address + " P_ID1=" +
                        dAddressToP_ID[Address] + " P_ID2=" + p.P_ID + " inactivated");

                    lstP_IDsToInactivate.Add(dAddressToP_ID[Address]);
                    return true;
                }

                dAddressToP_ID[Address] = p.P_ID;
                return false;
            }

            /// <summary>
            /// Only P_IDs present in dPrinters are changed. Both the database row and the cached
            /// object are set to inactive, and repeated IDs simply repeat the same write.
            /// </summary>
            public void InvalidateDuplicates(ObtavelDatabase pdb, SortedDictionary<int, OBTAVELPrinter> dPrinters)
            {
                foreach (int P_ID in lstP_IDsToInactivate)
                {
                    if (dPrinters.ContainsKey(P_ID))
                    {
                        UpdatePrinterStatus(pdb, P_ID, OBTAVELPrinter.iStatusInactive);
                        OBTAVELPrinter pd = dPrinters[P_ID];
                        pd.Status = OBTAVELPrinter.iStatusInactive;

                        TraceUtil.LogMessage(@"Printer made inactive, P_ID= " + P_ID);
                    }
                }
            }

        }
    }

    /// <summary>
    /// Printer groups are Printer rows with Type 1. Membership is stored as PrinterGroup rows that
    /// link ParentP_ID to a member P_ID.
    /// </summary>
    public class PrinterGroup
    {
        /// <summary>
        /// Returns the ID of an existing group with the same name if there is one, so duplicates by
        /// name are not created. It returns 0 only when the insert affects no rows.
        /// </summary>
        public static int AddPrinterGroup(ObtavelDatabase pdb, string sName, string sLocation,
            string sContact, string sCommunity, string sMapFile, int? iParentP_ID = null)
        {
            int iP_ID = GetPrinterGroupWithSameName(pdb, "", sName);
            if (iP_ID != 0)
                return iP_ID;   // already exist

            if (AddNewPrinterGroup(pdb, sName, sLocation, sContact, sCommunity, sMapFile, iParentP_ID, out iP_ID))
            {
                return iP_ID;
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// Under the isBRAVERIA_MPS setting the ID comes from GetNextMinID, otherwise from
        /// GetNextID. The parent link is added only after the group row is inserted.
        /// </summary>
        public static bool AddNewPrinterGroup(ObtavelDatabase pdb, string sName, string sLocation,
            string sContact, string sCommunity, string sMapFile, int? iParentP_ID, out int iP_ID)
        {
            if (ObtavelConfig.isBRAVERIA_MPS)
                iP_ID = pdb.GetNextMinID("Printer", "P_ID");
            else
                iP_ID = pdb.GetNextID("Printer", "P_ID");

            int iRecordsAffected = 0;

            iRecordsAffected = pdb.ExecSqlInsertParams(
                new ObtavelDatabase.SqlParams("Printer")
                    .SetEq("P_ID", iP_ID, DType.Int)
                    .SetEq("Type", 1, DType.Int)        // this is printer group
                    .SetEq("Name", sName, DType.String)
                    .SetEq("Location", sLocation, DType.String)
                    .SetEq("Contact", sContact, DType.String)
                    .SetEq("MapFile", sMapFile, DType.String)
                    .SetEq("Community", sCommunity, DType.String)
                    .SetEq("LastUpdate", DateTime.Now, DType.Date));

            if (iRecordsAffected == 0)
                return false;

            if (iParentP_ID != null)
            {
                InsertIntoPrinterGroup(pdb, (int)iParentP_ID, iP_ID);
            }

            return true;
        }

        private static void InsertIntoPrinterGroup(ObtavelDatabase pdb, int iParentP_ID, int iP_ID)
        {
            pdb.ExecSqlInsertParams(
                new ObtavelDatabase.SqlParams("PrinterGroup")
                    .SetEq("ParentP_ID", iParentP_ID, DType.Int)
                    .SetEq("P_ID", iP_ID, DType.Int)
                    .SetEq("LastUpdate", DateTime.Now, DType.Date));
        }

        /// <summary>
        /// An empty sP_ID means no row is excluded, and any other value excludes that P_ID from the
        /// match. Engine.STATUS_CONDITION is appended as raw SQL. The first matching P_ID is
        /// returned, or 0 when there is none.
        /// </summary>
        public static int GetPrinterGroupWithSameName(ObtavelDatabase pdb, string sP_ID, string sName)
        {
            int iP_ID = 0;

            DotSqlBuilder dbld = pdb.DotSql.Select.Fld("P_ID").From.Tbl("Printer").Where
                .Fld("Name").EQ.Val(sName).And.Fld("Type").EQ.Val(1)        // 1 - PrinterGroup type
                .And.LP.Fld("RS_ID").Is.Null.Or.Fld("RS_ID").EQ.Val(0).RP;      // not a backup copy

            if (sP_ID != "")
                dbld = dbld.And.Fld("P_ID").NE.Val(sP_ID);  // different printer group

            dbld = dbld.AddSql(Engine.STATUS_CONDITION);

            dbld.GetReader();

            if (pdb.Read())
            {
                iP_ID = pdb.ReadInt0("P_ID");
            }
            return iP_ID;
        }

        /// <summary>
        /// Checks whether the link already exists before inserting, so calling this twice adds one
        /// row. Any database error is silently ignored.
        /// </summary>
        public static void AddPrinterToPrinterGroup(ObtavelDatabase pdb, int iPrinterGroupID, int iP_ID)
        {
            try
            {
                pdb.DotSql.Select.Fld("ParentP_ID").From.Tbl("PrinterGroup").Where
                    .Fld("ParentP_ID").EQ.Val(iPrinterGroupID)
                    .And.Fld("P_ID").EQ.Val(iP_ID)
                    .GetReader();
                if (pdb.Read())
                {
                    return;     // already in the group
                }

                InsertIntoPrinterGroup(pdb, iPrinterGroupID, iP_ID);
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary> The source of an agent's printer data, as SavePrinter's protocol (PJL: the assistant's PJL data). </summary>
    public enum AgentSource
    {
        PJL
    }

    /// <summary> The kind of client that sent a printer's data (SavePrinter). The code names only Unknown and
    /// gives no number: it takes 0. </summary>
    public enum EnumClientType
    {
        Unknown = 0
    }
}
