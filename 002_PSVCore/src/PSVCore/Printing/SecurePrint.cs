/*
 * Handles a SecurePrint XML payload and answers user and printer lookups against the agent
 * database. SaveSecurePrintData stores the storage interval, imports the element's rows through
 * AgentDataImport, then starts the login watcher for MB480 printers. UserHasAccount and
 * CardUserHasRights load a directory user by account ID or card ID. Both then share one check that
 * the printer is active and assigned to that user. Each public method opens its own database
 * through EditionOption.NewPsvDatabase.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Web;
using System.Security.Principal;
using System.Web.SessionState;
using System.Web.Caching;
using System.Data.SqlClient;
using System.DirectoryServices;


namespace PSVCore.Printing
{
    public class SecurePrint
    {
        #region Constants

        public const string STORAGE_INTERVAL_FOR_FILES = "StorageIntervalForFiles";

        #endregion
    }

    public class SecurePrintUsers
    {
        public static void SaveSecurePrintData(XmlDocument xd)
        {
            try
            {
                // Takes the first SecurePrint element anywhere in the document; if there is none,
                // nothing is changed.
                var xdSecurePrint = xd.SelectSingleNode("//SecurePrint");
                if (xdSecurePrint == null)
                {
                    return;
                }

                string sStorageIntervalForFiles = string.Empty;
                var xaStorageIntervalForFiles = xdSecurePrint.Attributes != null ? xdSecurePrint.Attributes[SecurePrint.STORAGE_INTERVAL_FOR_FILES] : null;
                if (xaStorageIntervalForFiles != null)
                {
                    sStorageIntervalForFiles = xaStorageIntervalForFiles.Value;
                    uint uiOut;
                    // A value that is not an unsigned integer, such as -5 or an empty string,
                    // falls back to 24. When the attribute is absent, the configured interval is
                    // left alone.
                    if (!uint.TryParse(sStorageIntervalForFiles, out uiOut))
                    {
                        uiOut = 24u;
                    }
                    PSVCore.PSVAgent.PSVAgentConfig.Local.StorageInterval = uiOut;
                }

                using (var pdb = EditionOption.NewPsvDatabase())
                {
                    PSVCore.PSVAgent.AgentDataImport.ImportXmlDataToDB(pdb, xdSecurePrint);

                    // Runs after the import so the watcher list reflects the printers just
                    // written. MB480Devices opens a second database while this one is still open.
                    MfpLoginPjl.StartLoginWatcher(MB480Devices());
                }
            }
            catch (Exception ex)
            {
                TraceUtil.LogError(ex);
            }
        }
               
        //returns all MB480 printers added in agent
        public static List<string> MB480Devices()
        {
            // Keeps logging printers whose model contains MB480, matched case-sensitively, and
            // whose address is non-empty. Errors are logged and the list gathered so far is
            // returned.
            var lstPrinters = new List<string>();

            try
            {
                using (var pdb = EditionOption.NewPsvDatabase())
                {
                    foreach (PrinterInfo objPrinterInfo in PrinterInfo.EnumPrinters(pdb, "loggingMFP"))
                    {
                        if( objPrinterInfo.Model.Contains("MB480") && !string.IsNullOrEmpty(objPrinterInfo.Address))
                        {
                            lstPrinters.Add(objPrinterInfo.Address);
                        }
                    }
                }
            }
            catch (Exception ex1)
            {
                TraceUtil.LogError(ex1);
            }
            return lstPrinters;
        }
    

        /// <summary>
        /// All out values are set before any lookup, so they are defined even on a false return.
        /// strStatus carries the reason on failure and is empty on success.
        /// </summary>
        public static bool UserHasAccount(string AccountID, string Address, out DirUser1 DirUser, out int iP_ID, out string ModelName,  out bool bUnlockCP, out string strStatus)
        {
            iP_ID = 0;
            bUnlockCP = false;
            DirUser = null;
            ModelName = null;

            using (var pdb = EditionOption.NewPsvDatabase())
            {
                DirUser = DirUser1.LoadDirUserFromAccountID(pdb, AccountID);

                if (DirUser == null || DirUser.ID == 0)
                {
                    strStatus = "DirUser not found for AccountID: " + AccountID;
                    return false;
                }

                return CheckUserRightsAndGetPrinterInfo(pdb, Address, DirUser, ref iP_ID, ref ModelName, ref bUnlockCP, out strStatus);
            }
        }

        
        static bool CheckUserRightsAndGetPrinterInfo(PsvDatabase pdb, string Address, DirUser1 DirUser, ref int iP_ID, ref string ModelName, ref bool bUnlockCP, out string strStatus)

        {
            PrinterInfo objPrinterInfo;
            if (!IsDirUserIDPresentInPrinter(pdb, DirUser.ID, Address, out objPrinterInfo, out strStatus))
            {
                return false;
            }

            iP_ID = objPrinterInfo.P_ID;
            ModelName = objPrinterInfo.Model;
                        
            // The control panel is unlocked if the user holds any one of the three scan rights.
            bUnlockCP = DirUser.DoesUserHaveRights("SCANTOSERVER") || DirUser.DoesUserHaveRights("SCANTOEMAIL") || DirUser.DoesUserHaveRights("SCANTOUSBMEMORY");

            return true;
        }

        /// <summary>
        /// Fails with a status message when the printer at the address is not active in the
        /// database. It also fails when no PrinterDirUser row with a Status other than 1 links that
        /// printer to the user.
        /// </summary>
        static bool IsDirUserIDPresentInPrinter(PsvDatabase pdb, int iDirUserID, string Address, out PrinterInfo objPrinterInfo, out string strStatus)
        {
            objPrinterInfo = PrinterInfo.LoadPrinterFromAddress(pdb, Address);

            strStatus = string.Empty;
            if (objPrinterInfo == null || objPrinterInfo.P_ID == 0)
            {
                strStatus = "Printer at address " + Address + " not found in Agent Database";
                return false;
            }
            pdb.DotSql.Select.Fld("PrinterDirUser", "DirUserID").
                From.Tbl("PrinterDirUser").
                Where.Fld("P_ID").EQ.Val(objPrinterInfo.P_ID).And.Fld("DirUserID").EQ.Val(iDirUserID).And.Fld("PrinterDirUser", "Status").NE.Val(1).
                GetReader();
            if (pdb.Read())
            {
                return true;
            }
            strStatus = "DirUserID not present in Printer (as per Agent Database)";
            return false;
        }


        public static bool CardUserHasRights(string CardID, string Address, out DirUser1 DirUser, out int iP_ID, out string ModelName, out bool bUnlockCP, out string strStatus)
        {
            iP_ID = 0;
            bUnlockCP = false;
            DirUser = null;
            ModelName = null;

            using (var pdb = EditionOption.NewPsvDatabase())
            {
                DirUser = DirUser1.LoadDirUserFromCardID(pdb, CardID);

                if (DirUser == null || DirUser.ID == 0)
                {
                    strStatus = "DirUser not found for CardID: " + CardID;
                    return false;
                }

                return CheckUserRightsAndGetPrinterInfo(pdb, Address, DirUser, ref iP_ID, ref ModelName, ref bUnlockCP, out strStatus);
            }
        }

        /// <summary>
        /// The array holds pairs, address then model for each printer, so its length is twice the
        /// printer count. On an error, the pairs read so far are returned.
        /// </summary>
        public static string[] PrintersAddresses()
        {
            var items = new List<string>();

            try
            {
                using (var pdb = EditionOption.NewPsvDatabase())
                {
                    foreach (var printerInfo in PrinterInfo.EnumPrinters(pdb, "loggingMFP"))
                    {
                        items.Add(printerInfo.Address);
                        items.Add(printerInfo.Model);
                    }
                }
            }
            catch (Exception ex1)
            {
                TraceUtil.LogError(ex1);
            }
            return items.ToArray();
        }

        public static List<string> SupportedModels = new List<string> { "MB480" };
    }
}
