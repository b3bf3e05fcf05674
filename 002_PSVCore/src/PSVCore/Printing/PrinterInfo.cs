/*
 * Reads printer rows (id, address, model) from the Printer table through the PsvDatabase fluent
 * DotSql builder and uses them to push job-logging setup over PJL. The address-less
 * EnsurePrinterConfigurationForSP enumerates printers whose VarVal management level is
 * "loggingMFP" and hands each address to the per-address overload. That overload configures the
 * printer's job-log collector and then locks its control panel, optionally only when a lock is
 * reported as required. Errors are logged per printer so one failing device does not stop the
 * rest.
 */
using System;
using System.Collections.Generic;

namespace PSVCore.Printing
{
    public class PrinterInfo
    {
        public int P_ID;
        public string Address;
        public string Model;
        public static PrinterInfo LoadPrinterFromAddress(PsvDatabase pdb, string Address)
        {
            PrinterInfo objPrinterInfo = null;

            try
            {
                // LP and RP group the Status test so that only active rows (Status 0 or null) with
                // this address match; only the first returned row is used.
                pdb.DotSql.Select.Fld("Printer", "P_ID").CM.Fld("Printer", "Address").CM.Fld("Printer", "Model").
                From.Tbl("Printer").Where.LP.Fld("Printer", "Status").EQ.Val(0).Or.Fld("Printer", "Status").Is.Null.RP.And.Fld("Printer", "Address").EQ.Val(Address).GetReader();

                if (pdb.Read())
                {
                    objPrinterInfo = new PrinterInfo()
                    {
                        P_ID = pdb.ReadInt0("P_ID"),
                        Model = pdb.ReadStrE("Model"),
                        Address = pdb.ReadStrE("Address")
                    };
                }
            }
            catch (Exception ex1)
            {
                // A failed query is logged and yields null, the same result as no matching
                // printer.
                TraceUtil.LogError(ex1);
            }
            return objPrinterInfo;
        }
        public static IEnumerable<PrinterInfo> EnumPrinters(PsvDatabase pdb, string sManagementLevel)
        {
            // Joins Printer to VarVal on P_ID; with no management level given, a printer can
            // appear once per VarVal row it has.
            DotSqlBuilder x = pdb.DotSql.Select.Fld("Printer", "P_ID").CM.Fld("Printer", "Address").CM.Fld("Printer", "Model").
                From.Tbl("Printer").CM.Tbl("VarVal").
                Where.LP.Fld("Printer", "Status").EQ.Val(0).Or.Fld("Printer", "Status").Is.Null.RP.And.Fld("VarVal", "P_ID").EQ.Fld("Printer", "P_ID");
            if (!string.IsNullOrEmpty(sManagementLevel))
            {
                // Key is compared to the integer value of DDK.Managed_Device and Value to the
                // level text.
                x = x.And.LP.Fld("VarVal", "Key").EQ.Val((int)DDK.Managed_Device).And.Fld("VarVal", "Value").EQ.Val(sManagementLevel).RP;
            }
            // This is an iterator, so the query runs only when enumeration starts and reads from
            // pdb, which must stay open until the loop ends.
            x.GetReader();
            while (pdb.Read())
            {
                yield return new PrinterInfo()
                {
                    P_ID = pdb.ReadInt0("P_ID"),
                    Model = pdb.ReadStrE("Model"),
                    Address = pdb.ReadStrE("Address")
                };
            }
        }

        public static void EnsurePrinterConfigurationForSP(bool bCheckForUnlcokedCP)
        {
            try
            {
                // The whole enumeration happens inside this using block, before the database is
                // disposed.
                using (var pdb = EditionOption.NewPsvDatabase())
                {
                    foreach (var printerInfo in PrinterInfo.EnumPrinters(pdb, "loggingMFP"))
                    {
                        try
                        {
                            EnsurePrinterConfigurationForSP(bCheckForUnlcokedCP, printerInfo.Address);
                        }
                        catch (Exception ex2)
                        {
                            TraceUtil.LogError(ex2);
                            //Log error and continue with the next printer;
                        }
                    }
                }
            }
            catch (Exception ex1)
            {
                TraceUtil.LogError(ex1);
                //Log error and continue;
            }
        }

        public static void EnsurePrinterConfigurationForSP(bool bCheckForUnlcokedCP, string address)
        {
            string sLoggingHostname = "loggingMFP";

            // Reduces to: act when no check is asked for, or when IsCpLockRequired reports true
            // for this address.
            if (!bCheckForUnlcokedCP || (bCheckForUnlcokedCP && MFPControlPanelLockPJL.IsCpLockRequired(address)))
            {
                // Configuration is sent first, using the connection's WriteReadPJL as the
                // transport, and the panel is locked only afterwards.
                PSVCore.PJLJobLog.PJLJobLogCollector.ConfigurePrinter(new PSVCore.Network.NetworkPJLCommunication(address).WriteReadPJL, sLoggingHostname);
                MFPControlPanelLockPJL.CpLocked(address);
            }
        }
    }

}
