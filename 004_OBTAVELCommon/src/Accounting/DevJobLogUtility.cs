/*
 * Maps a printer model to the SNMP OIDs and data dictionary keys used for its job log check,
 * decides from configuration flags whether a model is supported, and passes log collection to the
 * collector for that model. Every model lookup tests the groups in the same order: the FX and XIP
 * accounting models together, then the 1145 MFP models, then the output management models, and
 * returns null for any other model. The OID maps are built on first use from the configured data
 * dictionary, and a per-printer hash cache in front of the database answers duplicate log checks.
 */
using System;
using System.Collections.Generic;

using PSVCore;

namespace OBTAVEL.Common.Accounting
{
    public static class DevJobLogUtility
    {
        #region constructor and fields

        /// <summary>
        /// Built on first access by OID2KeyForB6300 and reused afterwards. The other two maps
        /// follow the same pattern.
        /// </summary>
        private static Dictionary<string, int> _dOID2KeyForB6300 = null;

        private static Dictionary<string, int> _dOID2KeyForTopAccess = null;

        /// <summary>
        /// ProcessOneResponse reads these lists by position, using positions 0, 1 and 7. Reordering
        /// or shortening a list changes which values it checks.
        /// </summary>
        private static List<int> lstDataCollectionKeysForB6300 = new List<int>() { (int)DataDictionary.PageCntAll,
                                                                                  (int)DataDictionary.JAData,         
                                                                                };
        private static List<int> lstDataCollectionKeysForTopAccess = new List<int>() {  (int)DataDictionary.PaperDeliveredCounter,
                                                                                        (int)DataDictionary.PaperTransferCounter,
                                                                                        (int)DataDictionary.DeviceInformationDeviceSerialNumber,
                                                                                        (int)DataDictionary.DeviceInformationMacAddress,
                                                                                        (int)DataDictionary.ImageTransferOptionPictbridgePrintCounter,
                                                                                        (int)DataDictionary.ImageTransferOptionNetworkScanCounter,
                                                                                        (int)DataDictionary.JobLogCounterIndex,
                                                                                        (int)DataDictionary.JobLogCounterCopyPrintCopy, 
                                                                                        (int)DataDictionary.JobLogCounterCopyPrintPrintRxThermalPrintCopyDiePunchThermal,
                                                                                     };
        /// <summary>
        /// Position 7 here is PagesPerDay, which ProcessOneResponse adds to the value at position 1
        /// to form the page counter for output management models.
        /// </summary>
        private static List<int> lstDataCollectionKeysForOutputManagement = new List<int>() {  (int)DataDictionary.PaperDeliveredCounter,
                                                                                        (int)DataDictionary.PaperTransferCounter,
                                                                                        (int)DataDictionary.DeviceInformationDeviceSerialNumber,
                                                                                        (int)DataDictionary.DeviceInformationMacAddress,
                                                                                        (int)DataDictionary.ImageTransferOptionPictbridgePrintCounter,
                                                                                        (int)DataDictionary.ImageTransferOptionNetworkScanCounter,
                                                                                        (int)DataDictionary.JobLogCounterIndex,
                                                                                        (int)DataDictionary.PagesPerDay,
         };

        private static Dictionary<string, int> _dOID2KeyForOutputManagement = null;

        #endregion constructor and fields

        #region isModelSupported based on OEM flaggings

        /// <summary>
        /// Each of the four conditions pairs a configuration flag with a model group, and any one
        /// of them being true is enough.
        /// </summary>
        public static bool IsModelSupportedSNMP(string model)
        {
            bool x1 = (ObtavelConfig.ReadBool(DDK.C_4641_B6300_LOGS_ENABLED) && Models.IsFXJobAccountingModel(model));
            bool x2 = (ObtavelConfig.ReadBool(DDK.B6500_LOGS_ENABLED) && Models.IsXIPJobAccountingModel(model));
            bool x3 = (ObtavelConfig.ReadBool(DDK.C_4710_TOP_ACCESS_LOGS_ENABLED) && Models.Is1145MFP(model));
            bool x4 = (ObtavelConfig.ReadBool(DDK.OuputManagementSupport) && Models.IsOutputManagementModel(model));

            bool bSupported = (x1 || x2 || x3 || x4);

            TraceUtil.InstanceLogTrace("Model " + model + " Supported : " + bSupported);

            return bSupported;
        }

        /// <summary>
        /// Extends the SNMP check with NPAP models, which need two further configuration
        /// conditions. The SNMP request path uses IsModelSupportedSNMP alone.
        /// </summary>
        public static bool IsModelSupported(string model)
        {
            return IsModelSupportedSNMP(model) || (ObtavelConfig.IsMB7xxLoggingSupported() && ObtavelConfig.ReadBool(DDK.MB7XX_APP_LOGGING_ENABLED) && Models.IsNPAPModel(model));
        }

        public static bool IsXIPJobLogsEnabled()
        {
            return ObtavelConfig.ReadBool(DDK.B6500_LOGS_ENABLED);
        }

        #endregion isModelSupported based on OEM flaggings

        #region GetOIDs and Key2OID

        /// <summary>
        /// Returns the Keys view of the cached map, so the OIDs requested are exactly those the
        /// response mapping recognises.
        /// </summary>
        public static IEnumerable<string> GetOIDs(string modelName)
        {
            if (Models.IsFXJobAccountingModel(modelName) || (Models.IsXIPJobAccountingModel(modelName)))
            {
                return OID2KeyForB6300.Keys;
            }
            else if (Models.Is1145MFP(modelName))
            {
                return OID2KeyForTopAccess.Keys;
            }
            else if (Models.IsOutputManagementModel(modelName))
            {
                return OID2KeyForOutputManagement.Keys;
            }

            return null;
        }

        /// <summary>
        /// Returns the shared static list itself, so a caller that modifies it changes it for every
        /// later caller.
        /// </summary>
        public static List<int> GetKeysForDataCollection(string modelName)
        {
            if (Models.IsFXJobAccountingModel(modelName) || (Models.IsXIPJobAccountingModel(modelName)))
            {
                return lstDataCollectionKeysForB6300;
            }
            else if (Models.Is1145MFP(modelName))
            {
                return lstDataCollectionKeysForTopAccess;
            }
            else if (Models.IsOutputManagementModel(modelName))
            {
                return lstDataCollectionKeysForOutputManagement;
            }

            return null;
        }

        public static Dictionary<string, int> GetOID2Key(string modelName)
        {
            if (Models.IsFXJobAccountingModel(modelName) || (Models.IsXIPJobAccountingModel(modelName)))
            {
                return OID2KeyForB6300;
            }
            else if (Models.Is1145MFP(modelName))
            {
                return OID2KeyForTopAccess;
            }
            else if (Models.IsOutputManagementModel(modelName))
            {
                return OID2KeyForOutputManagement;
            }

            return null;
        }

        /// <summary>
        /// Once a map is built it is never rebuilt, so later changes to the data dictionary's SNMP
        /// strings are not picked up.
        /// </summary>
        static Dictionary<string, int> OID2KeyForB6300
        {
            get
            {
                if (_dOID2KeyForB6300 != null) return _dOID2KeyForB6300;
                _dOID2KeyForB6300 = GetOID2Key(lstDataCollectionKeysForB6300);
                return _dOID2KeyForB6300;
            }
        }

        static Dictionary<string, int> OID2KeyForTopAccess
        {
            get
            {
                if (_dOID2KeyForTopAccess != null) return _dOID2KeyForTopAccess;

                _dOID2KeyForTopAccess = GetOID2Key(lstDataCollectionKeysForTopAccess);

                return _dOID2KeyForTopAccess;
            }
        }

        static Dictionary<string, int> OID2KeyForOutputManagement
        {
            get
            {
                if (_dOID2KeyForOutputManagement != null) return _dOID2KeyForOutputManagement;

                _dOID2KeyForOutputManagement = GetOID2Key(lstDataCollectionKeysForOutputManagement);

                return _dOID2KeyForOutputManagement;
            }
        }

        /// <summary>
        /// Keys with no SNMP string are left out of the map. If two keys share one OID, the key
        /// later in the list wins.
        /// </summary>
        static Dictionary<string, int> GetOID2Key(List<int> lstKeysForDataCollection)
        {
            Dictionary<string, int> dOID2Key = new Dictionary<string, int>();

            string strOID = null;

            foreach (int iKey in lstKeysForDataCollection)
            {
                strOID = ObtavelConfig.datadict.GetSnmpString(iKey);

                if (!string.IsNullOrEmpty(strOID))
                {
                    dOID2Key[strOID] = iKey;
                }
            }

            return dOID2Key;
        }

        #endregion GetOIDs and Key2OID

        #region Collect Logs

        /// <summary>
        /// Calls the collector for the model and returns the number of logs counted. dtRetrieved
        /// starts as the current time, so it keeps that value when no collector runs, for example
        /// for an FX model when B6300 job logs are not supported. After any branch, the queue
        /// item's page count is saved as the printer's stored counter, stamped with the item's
        /// time, and becomes the baseline for the next SNMP check.
        /// </summary>
        public static int CollectLogs(PrinterDetails objPrinter, out DateTime dtRetrieved)
        {
            string modelName = objPrinter.p.Model;

            dtRetrieved = DateTime.Now;

            int iLogsCounted = 0;

            // FX models are tested before XIP models, so a model matching both goes to the B6300
            // collector.
            if (Models.IsFXJobAccountingModel(modelName))
            {
                if (ObtavelConfig.IsB6300JobLogsSupported)
                {

                    //Retrieve 'JA Data' from B6300 device and save the returned data to DevJobLog table.
                    iLogsCounted = B6300JobAcct.CollectJALogsForB6300(objPrinter, out dtRetrieved);
                }
            }
            else if (Models.Is1145MFP(modelName))
            {
                iLogsCounted = TopAccess.TopAccessJobLogsHtml.CollectLogsForTopAccess(objPrinter, out dtRetrieved);
            }
            else if (Models.IsOutputManagementModel(modelName))
            {
                PSVCore.TraceUtil.InstanceLogTrace("DevJobLogs: Geting OutputManagement Job Logs...");

                string strMsg;
                Exception eo;
                // The message and exception returned by this collector are not used.
                iLogsCounted = OutputManagementJobLogs.CollectLogsForOutputManagement(objPrinter, out dtRetrieved, out strMsg, out eo);

            }
            else if (Models.IsXIPJobAccountingModel(modelName))
            {
                iLogsCounted = B6500JobLogs.RetrieveAndSaveB6500JALogs(objPrinter, out dtRetrieved);
            }

            using (ObtavelDatabase pdb = EditionOption.Current.GetPsvDatabase())
            {
                objPrinter.p.SaveVarVal(pdb, (int)DataDictionary.JADeviceJobCount, objPrinter.CurrentPageCount, objPrinter.dtCollection);
            }

            return iLogsCounted;
        }

        #endregion Collect Logs

        #region Check for Duplicate Job Logs
        /// <summary>
        /// Per-printer cache of log hashes already seen or stored. It is static and shared by all
        /// collector threads, which lock it while reading or writing.
        /// </summary>
        private static Dictionary<int, Dictionary<string, bool>> dPID2HashCode = new Dictionary<int, Dictionary<string, bool>>();

        /// <summary>
        /// Answers from the cache first: a cached hash returns true without a database query. A
        /// printer's cache is emptied once it holds more than 100 hashes. Otherwise the database is
        /// queried for the hash and P_ID, and the hash is cached if it was found or if
        /// addToCacheIfNotPresent is set. With that flag set and the hash absent, this call returns
        /// false but the next call with the same hash returns true.
        /// </summary>
        public static bool IsLogDuplicate(ObtavelDatabase pdb, int iP_ID, string strHashCode, bool addToCacheIfNotPresent)
        {
            lock (dPID2HashCode)
            {
            if (dPID2HashCode.ContainsKey(iP_ID))
            {
                if (dPID2HashCode[iP_ID].ContainsKey(strHashCode)) return true;

                if (dPID2HashCode[iP_ID].Count > 100) dPID2HashCode[iP_ID].Clear();
            }
            else
            {
                dPID2HashCode[iP_ID] = new Dictionary<string, bool>();
            }
            }

            pdb.DotSql.Select.Fld(DevJobLog.dfHash).From.Tbl(DevJobLog.TableName).Where.Fld(DevJobLog.dfHash).EQ.Val(strHashCode).And.Fld(DevJobLog.dfP_ID).EQ.Val(iP_ID).GetReader();

            bool containInDb = pdb.Read();
            // Indexer, not Add: another thread may have cached the same hash while the database
            // was queried.
            lock (dPID2HashCode)
            {
                if (addToCacheIfNotPresent || containInDb) dPID2HashCode[iP_ID][strHashCode] = true;
            }

            return containInDb;
        }

        #endregion Check for Duplicate Job Logs

    }
}
