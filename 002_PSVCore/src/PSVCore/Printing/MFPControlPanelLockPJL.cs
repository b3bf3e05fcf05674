/*
 * Locks and unlocks a multifunction device's control panel by sending batches of PJL commands
 * through TCP9100.PJLWriteRead. While the panel is unlocked, it reads the device's job logs and
 * stores them as PjlJobLog rows tied to a directory user. UnlockWaitLock drives the cycle: it
 * unlocks, records the unlock time, and polls every 10 seconds, extending the window whenever new
 * logs arrive. It then locks the panel and does a final read. A process-wide dictionary, guarded
 * by a lock on the type, keeps the last unlock time per address so IsCpLockRequired can flag
 * panels left unlocked for over 60 seconds.
 */
using System;
using System.Collections.Generic;
using System.ServiceProcess;
using System.Threading;
using System.Data.SqlServerCe;

using PSVCore.Network;
using PSVCore.PJLJobLog;

namespace PSVCore.Printing
{
    public class MFPControlPanelLockPJL
    {
        public static void LockCpPJL(string address)
        {
            // With bUnlockCP true the lock batch turns OKIJOBACCOUNTSYSTEM ON; otherwise it sends
            // EnableUser1PJL, which deletes, re-registers and grants all functions to account 1.
            string enableUser1PJL = bUnlockCP ? "@PJL DEFAULT OKIJOBACCOUNTSYSTEM=ON" : EnableUser1PJL;

            // Each line ends in CR LF; the trailing DINQUIRE line is also passed to PJLWriteRead
            // as its third argument.
            string sPJL = "@PJL INFO ID\r\n" + enableUser1PJL + "\r\n@PJL DINQUIRE OKIJOBACCOUNTSERVERID\r\n";

            TCP9100.PJLWriteRead(address, sPJL, "@PJL DINQUIRE OKIJOBACCOUNTSERVERID");
        }
        public static void UnlockCpPJL(string address)
        {
            // Mirror of LockCpPJL: OKIJOBACCOUNTSYSTEM OFF, or only the deletion of account 1.
            string disableUser1PJL = bUnlockCP ? "@PJL DEFAULT OKIJOBACCOUNTSYSTEM=OFF" : DisableUser1PJL;
            string sPJL = "@PJL INFO ID\r\n" + disableUser1PJL + "\r\n@PJL DINQUIRE OKIJOBACCOUNTSERVERID\r\n";

            TCP9100.PJLWriteRead(address, sPJL, "@PJL DINQUIRE OKIJOBACCOUNTSERVERID");
        }

        static string EnableUser1PJL = "@PJL OKIJOBACCOUNTID DELETE=1\r\n@PJL OKIJOBACCOUNTID REGISTRATION=1\r\n@PJL OKIJOBACCOUNTATTRIBUTE JOBACCOUNTID=1 ATTRIBUTE=\"PRINT=ON SCANTOEMAIL=ON SCANTOSERVER=ON FAX=ON\"";
        static string DisableUser1PJL = "@PJL OKIJOBACCOUNTID DELETE=1\r\n";

        /// <summary>
        /// Chooses which command set LockCpPJL and UnlockCpPJL send; nothing in the shown code
        /// changes it.
        /// </summary>
        static bool bUnlockCP = true;

        /// <summary>
        /// When this is false, polling stops at the next loop check and UnlockWaitLock skips the
        /// final lock.
        /// </summary>
        public bool isActive = true;
        
        /// <summary>
        /// Created on first access through Address2CpUnlockedTime; every read and write via
        /// CpUnlockedTime and CpUnlocked holds the type lock.
        /// </summary>
        static Dictionary<string, DateTime?> dAddress2CpUnlockedTime = null;
        static Dictionary<string, DateTime?> Address2CpUnlockedTime
        {
            get
            {
                if (dAddress2CpUnlockedTime == null)
                    dAddress2CpUnlockedTime = new Dictionary<string, DateTime?>();

                return dAddress2CpUnlockedTime;
            }
        }

        /// <summary>
        ///	 Unlock the control panel
        /// Poll the job logs while jobs keep arriving
        /// Lock it up if timeout 
        /// </summary>
        /// <param name="address"></param>
        public void UnlockWaitLock(string address, int iP_ID, int iDirUserID)
        {
            try
            {
                // Unlock
                TraceUtil.LogMessage("Unlocking Control Panel: " + address);
                UnlockCpPJL(address);
                // The unlock time is recorded so IsCpLockRequired can age it.
                CpUnlocked(address, DateTime.Now);

                // Read job logs
                int timeout = 0;

                using (PsvDatabase pdb = EditionOption.NewPsvDatabase())
                {
                    // A round that reads logs resets timeout to 0, and its sleep then raises it to
                    // 1, so five more rounds follow. That is about 60 seconds of sleeps after the
                    // last productive round, or 60 seconds in total if no logs ever arrive.
                    int maximumTimeOut = 6;
                    while (isActive && timeout < maximumTimeOut)
                    {
                        TraceUtil.LogMessage("Reading Job Logs from device: " + address);
                        int iLogsRead = 0;
                        ReadAndSaveLogs(pdb, iP_ID, address, iDirUserID, out iLogsRead);

                        if (iLogsRead > 0)
                        {
                            TraceUtil.LogMessage("No of Job Logs Read=> " + iLogsRead);
                            timeout = 0; // Reset to 0 to allow iLogsRead more time
                            // Refreshing the unlock time keeps IsCpLockRequired from reporting the
                            // panel while jobs keep coming in.
                            CpUnlocked(address, DateTime.Now);

                        }

                        Thread.Sleep(10000);

                        timeout++;
                    }
                }
            }
            catch (Exception ex)
            {
                TraceUtil.LogError(ex);
            }

            // This also runs after an exception in the unlock or polling steps, so a failed read
            // still leads to a lock attempt.
            if (isActive)
                LockCpAndUpdateStatus(address, iP_ID, iDirUserID);

        }

        /// <summary>
        /// Lock control panel and save the job logs read from the device
        /// </summary>
        /// <param name="address"></param>
        public static void LockCpAndUpdateStatus(string address, int iP_ID, int iDirUserID)
        {
            // ensure lock
            int max_retries = 3;
            // There are up to three attempts, each followed by a 3 second wait unless it
            // succeeded; if all three fail, CpLocked is never called and the unlock time stays
            // recorded.
            for (int i = 0; i < max_retries; i++)
            {
                try
                {
                    TraceUtil.LogMessage("Locking Control Panel: " + address);
                    LockCpPJL(address);
                    CpLocked(address);

                    break;// Break out once locked
                }
                catch (Exception ex)
                {
                    TraceUtil.LogError(ex);
                }
                // Sleep for a little bit before retrying
                Thread.Sleep(3000);
            }

            // Read Job Logs only if dirUserID is defined
            if (iDirUserID != 0)
            {
                // Read Job Logs and Save
                using (PsvDatabase pdb = EditionOption.NewPsvDatabase())
                {
                    // The final read stores any logs produced between the last poll and the lock.
                    int iLogsRead = 0;
                    ReadAndSaveLogs(pdb, iP_ID, address, iDirUserID, out iLogsRead);
                }
            }
        }
        /// <summary>
        /// Reads the job logs from the device and saves them to the database
        /// </summary>
        /// <param name="pdb"></param>
        /// <param name="iP_ID"></param>
        /// <param name="address"></param>
        /// <param name="iDirUserIDFromCardId"></param>
        /// <param name="iLogsRead"></param>
        private static void ReadAndSaveLogs(PsvDatabase pdb, int iP_ID, string address, int iDirUserIDFromCardId, out int iLogsRead)
        {
            // The count rises once per inserted row; UnlockWaitLock uses a nonzero count to extend
            // the unlock window.
            iLogsRead = 0;
            // Logs are fetched and parsed over a NetworkPJLCommunication bound to this address,
            // and each one yields a PjlJobLog row.
            foreach (PjlJobLogBase.PJLJobLogForDB pjlJobLogForDB in PJLJobLogCollector.CollectAndParseJobLogs(iP_ID, new WriteReadPJLDelegate(new NetworkPJLCommunication(address).WriteReadPJL), true))
            {

                // map account id to diruserid
                if (pjlJobLogForDB.sAccountIDInPjlLog == "0")
                {
                    if (pjlJobLogForDB.sUserIDInPjlLog == "PRINT" || pjlJobLogForDB.sUserIDInPjlLog == "SCANNER")  // allow these guys anonymous access
                    {
                        // lstInsert alternates column names and values; the whole list becomes the
                        // argument array of Insert.
                        pjlJobLogForDB.lstInsert.Add("DirUserID");
                        pjlJobLogForDB.lstInsert.Add(iDirUserIDFromCardId);
                    }
                    else
                    {
                        pjlJobLogForDB.lstInsert.Add("DirUserID");
                        pjlJobLogForDB.lstInsert.Add(MapUserID2DirUserID(pdb, pjlJobLogForDB.sUserIDInPjlLog));
                    }
                }
                else
                {
                    pjlJobLogForDB.lstInsert.Add("DirUserID");
                    pjlJobLogForDB.lstInsert.Add(MapAccountID2DirUserID(pdb, pjlJobLogForDB.sAccountIDInPjlLog));
                }

                pjlJobLogForDB.lstInsert.Add("AccountID");
                pjlJobLogForDB.lstInsert.Add(pjlJobLogForDB.sAccountIDInPjlLog);

                pdb.Insert("PjlJobLog", pjlJobLogForDB.lstInsert.ToArray()).Exec();
                iLogsRead++;
            }
        }

        private static int MapAccountID2DirUserID(PsvDatabase pdb, string sAccountID)
        {
            try
            {
                // Only the first matching DirUser row is used; a query error is logged and falls
                // through to 0.
                pdb.DotSql.Select.Fld("ID").From.Tbl("DirUser").Where.Fld("AccountNum").EQ.Val(sAccountID).GetReader();
                
                if (pdb.Read())
                    return pdb.ReadInt0("ID");
            }
            catch (Exception ex) { TraceUtil.LogError(ex); }

            return 0;  // map no dir user to id 
        }

        private static int MapUserID2DirUserID(PsvDatabase pdb, string sUserID)
        {
            try
            {
                // username = userid? .. for now anyway...
                pdb.DotSql.Select.Fld("ID").From.Tbl("DirUser").Where.Fld("UserName").EQ.Val(sUserID).GetReader();

                // The first row whose UserName equals the log's user id wins; no match or an error
                // gives 0.
                if (pdb.Read())
                    return pdb.ReadInt0("ID");
            }
            catch (Exception ex) { TraceUtil.LogError(ex); }

            return 0;  // map no dir user to id 
        }

        public static DateTime? CpUnlockedTime(string address)
        {
            lock (typeof(MFPControlPanelLockPJL))
            {
                // Returns null both for addresses never seen and for locked panels, since CpLocked
                // stores null.
                return Address2CpUnlockedTime.ContainsKey(address) ? Address2CpUnlockedTime[address] : null;
            }
        }

        public static void CpUnlocked(string address, DateTime? dt)
        {
            lock (typeof(MFPControlPanelLockPJL))
            {
                Address2CpUnlockedTime[address] = dt;
            }
        }

        public static void CpLocked(string address)
        {
            CpUnlocked(address, null);
        }

        /// <summary>
        /// For example, a panel unlocked 65 seconds ago returns true, one unlocked 30 seconds ago
        /// returns false, and a locked or unknown one returns false.
        /// </summary>
        public static bool IsCpLockRequired(string address)
        {
            DateTime? dt = CpUnlockedTime(address);

            if (dt == null)
                return false;
            else
                return (DateTime.Now.Subtract((DateTime)dt).TotalSeconds > 60);
        }
    }
}
