/*
 * Keeps the accounting users stored on printer devices in line with the directory users recorded
 * for each printer, and records every run in PrinterSyncLog. SynchronizeManagedDevices creates a
 * SyncProcessing object, which lists the printers to sync and hands them to AsyncSNMP. AsyncSNMP
 * calls ProcessPrinter and then PostProcessPrinter, and these ask each device to synchronize first
 * the CollectCounters step and then the UpdateUsers step. The static Synchronize runs whichever
 * steps an AccountingSyncContext kept on device.Context selects, and that context carries the
 * start time and accumulated errors from one call to the next. UpdateDeviceUsers then matches
 * directory users against the device's user list, creating, updating or deleting entries on the
 * device.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using PSVCore;

namespace OBTAVEL.Common.Accounting
{
    public class PrinterDirUserSync
    {
        /// <summary>
        /// Returns the error messages gathered per device, and the list is empty when every device
        /// succeeded. iP_ID is passed to EnumActivePrintDevices to choose the printers, and
        /// bTakeOver goes unchanged to each device's Synchronize call. Exceptions thrown by
        /// ProcessAll, such as a missing default domain, reach the caller instead of being added to
        /// the list.
        /// </summary>
        public static List<string> SynchronizeManagedDevices(PsvCoreBase.wDelegate wEvent, int iP_ID, bool bTakeOver)
        {
            if (string.IsNullOrEmpty(PsvConfig.DefaultDomain))
                throw new InvalidOperationException("The default domain has not been specified on Accounting Options page.");

            SyncProcessing p = new SyncProcessing();
            p.wEvent += wEvent;
            p.iP_ID = iP_ID;
            p.bTakeOver = bTakeOver;
            // The errors list is read only after ProcessAll has returned and its SNMP session has
            // been disposed.
            p.ProcessAll();
            return p.errors;
        }

        /// <summary>
        /// Writes "(time) description : message" to wEvent. A null or empty message, or a null
        /// wEvent, writes nothing. device must not be null because its Description is always read.
        /// </summary>
        private static void w(string message, PrinterDevice device, PsvCoreBase.wDelegate wEvent)
        {
            if (string.IsNullOrEmpty(message)) return;
            if (wEvent != null)
                wEvent(string.Format("({0}) {1} : {2}", System.DateTime.Now, device.Description, message));
        }

        /// <summary>
        /// Also appends the message followed by "; " to errors. Every caller in this class passes a
        /// null wEvent, so in practice the message is only appended.
        /// </summary>
        private static void wError(string message, PrinterDevice device, PsvCoreBase.wDelegate wEvent, StringBuilder errors)
        {
            if (string.IsNullOrEmpty(message)) return;
            if (wEvent != null)
                wEvent(string.Format("({0}) {1} : {2}", DateTime.Now, device.Description, message));

            if (errors != null)
                errors.Append(message + "; ");
        }


        /// <summary>
        /// Runs as a resumable step machine. A null SyncStep runs everything in a single call. Init
        /// collects counters and then advances the step to UpdateUsers. UpdateUsers runs only the
        /// user update. Any other step skips both blocks and only updates the log row.
        /// </summary>
        internal static void Synchronize(PrinterDevice device, object deviceParams, PsvCoreBase.wDelegate wEvent)
        {
            AccountingSyncContext ctx = device.Context as AccountingSyncContext;
            // The context stays on the device, so a later call for the next step sees the same
            // Started time and Errors buffer.
            if (ctx == null) device.Context = ctx = new AccountingSyncContext();

            using (PsvDatabase pdb = EditionOption.Current.GetPsvDatabase())
            {
                // Stays null unless counters are collected in this call. PrinterSyncLog.Update
                // leaves the Data column untouched when it receives null.
                string deviceCounterMessage = null;

                try
                {
                    if (!(device is IAccountingDevice))
                        throw new NotSupportedException("This device is not supported.  It must implement IAccountingDevice.");

                    if (ctx.SyncStep == null || ctx.SyncStep == AccountingSyncStep.Init)
                    {
                        // The row is keyed by P_ID and ctx.Started. Every later Update finds it
                        // again through those two values, so Started must not change between
                        // steps.
                        PrinterSyncLog.Insert(pdb, device.P_ID, ctx.Started);
                        w("Synchronize started...", device, wEvent);

                        if (string.IsNullOrEmpty(PsvConfig.DefaultDomain))
                            throw new InvalidOperationException("The default domain has not been specified.");

                        string newPassword;
                        // The password is changed only when the version is above 3.7, setting 4346
                        // reads "true" and the device password differs from setting 4345. The cast
                        // to IPasswordChangeableDevice throws for a device that does not implement
                        // it, and the catch below then marks the run Failed.
                        if (PsvConfig.PsvVersion > "3.7")
                            if (PsvConfig.Read(4346) == "true")
                                if (device.Password != (newPassword = PsvConfig.Read(4345)))
                                {
                                    w("Setting device password...", device, wEvent);
                                    ((IPasswordChangeableDevice)device).ChangePassword(newPassword);
                                }

                        w("Verifying device configuration...", device, wEvent);
                        ((IAccountingDevice)device).VerifyDeviceConfiguration(deviceParams);

                        w("Collecting device counters...", device, wEvent);
                        // The text returned here is saved, gzip-compressed, as the log row's Data.
                        deviceCounterMessage = ((IAccountingDevice)device).CollectCounters(deviceParams);
                        DirUserUsage.SaveCache(pdb);
                    }

                    // Versions below 3.8 stop after the counters and mark the run Completed
                    // without touching device users.
                    if (PsvConfig.PsvVersion < "3.8")
                    {
                        PrinterSyncLog.Update(pdb, device.P_ID, ctx.Started, DateTime.Now, PrinterSyncLogStatus.Completed,
                            "OK", deviceCounterMessage);

                        return;
                    }

                    if (ctx.SyncStep == null || ctx.SyncStep == AccountingSyncStep.UpdateUsers)
                    {
                        w("Updating device users...", device, wEvent);
                        UpdateDeviceUsers(pdb, device.P_ID, device, deviceParams, wEvent, ctx.Errors);
                    }
                    // Has a value only when the user step ran in this call. An Init call therefore
                    // leaves the row Incomplete with no finish time, and a following UpdateUsers
                    // call sets it to Completed or Warning.
                    DateTime? dtFinished = ctx.SyncStep == null || ctx.SyncStep == AccountingSyncStep.UpdateUsers ? (DateTime?)DateTime.Now : null;

                    // Errors collects text from every step run on this context, so a problem met
                    // during the Init call still turns the final status into Warning.
                    if (ctx.Errors.Length == 0)
                    {
                        if (dtFinished != null) w("Synchronize finished. Total time: " + ((DateTime)dtFinished).Subtract(ctx.Started), device, wEvent);

                        PrinterSyncLog.Update(pdb, device.P_ID, ctx.Started, dtFinished, dtFinished != null ? PrinterSyncLogStatus.Completed : PrinterSyncLogStatus.Incomplete,
                            dtFinished != null ? "OK" : "Not Completed", deviceCounterMessage);
                    }
                    else
                    {
                        if (dtFinished != null) w("Synchronize completed, but with errors. Total time: " +
                            ((DateTime)dtFinished).Subtract(ctx.Started) + ".  " +
                            "Review the Sync Log for details.", device, wEvent);

                        PrinterSyncLog.Update(pdb, device.P_ID, ctx.Started, dtFinished, dtFinished != null ? PrinterSyncLogStatus.Warning : PrinterSyncLogStatus.Incomplete,
                            "Completed, but with errors. " + ctx.Errors.ToString(), deviceCounterMessage);
                    }

                    // Moves the context on so that the next call runs only the user update. A null
                    // step is left null.
                    if (ctx.SyncStep == AccountingSyncStep.Init) ctx.SyncStep = AccountingSyncStep.UpdateUsers;
                }
                catch (Exception ex)
                {
                    // Any exception marks the row Failed, using the current time as the finish
                    // time. The exception is then logged and rethrown, so callers still see the
                    // failure.
                    PrinterSyncLog.Update(pdb, device.P_ID, ctx.Started, DateTime.Now, PrinterSyncLogStatus.Failed,
                        "Failed: " + ex.Message, deviceCounterMessage);

                    TraceUtil.LogError(ex);
                    throw ex;
                }
            }
        }

        /// <summary>
        /// deviceUsers acts as the working set. Every key that a directory user accounts for is
        /// removed from it, and whatever is left at the end is deleted from the device as
        /// unmanaged. CommitChanges runs once, after all creates, updates and deletes.
        /// </summary>
        static void UpdateDeviceUsers(PsvDatabase pdb, int p_id, PrinterDevice device, object deviceParams, PsvCoreBase.wDelegate wEvent, StringBuilder errors)
        {
            VarValLog vvIsColorDisabled = VarValLog.GetVarVal(pdb, p_id, 4267);
            Dictionary<string, IPrinterDeviceUser> deviceUsers = ((IAccountingDevice)device).CollectDeviceUsers(deviceParams);

            // Loads the directory users linked to printer p_id, each carrying LastDeviceUserKey,
            // the device key it was last synced under.
            List<PrinterDirUser> users = new List<PrinterDirUser>(PrinterDirUser.LoadUsers(p_id, null, false, false, null));

            // Runs before the main loop, so entries stored under a user's old key are deleted and
            // dropped from deviceUsers before the current keys are processed.
            RemoveDeviceUsersWithChangedKeys(pdb, device, deviceParams, users, deviceUsers, wEvent, errors);

            foreach (PrinterDirUser user in users)
            {
                string deviceUserKey = ((IAccountingDevice)device).GetDeviceUserKey(user.DirUser);
                string userDescription = GetUserDescription(user, deviceUserKey);

                // The status is fetched per user. An Inactive user with a valid key takes the
                // removal branch below.
                PrinterDirUserStatus pdus = PrinterDirUser.GetStatus(p_id, user.DirUserId);

                // A user with no device key, no account number, or a domain other than the default
                // (compared without regard to case) cannot be synced. The user's link is cleared,
                // and because the loop continues before the key is removed from deviceUsers, any
                // device entry under that key is deleted later as unmanaged.
                if (string.IsNullOrEmpty(deviceUserKey) || string.IsNullOrEmpty(user.DirUser.AccountNum) || string.Compare(user.DirUser.NTDomainName, PsvConfig.DefaultDomain, true) != 0) // if the people names are uploaded and the accounting ids are added manually, these people do not have default domains
                {
                    // Errors are reported only for users that are not inactive, have a description
                    // and are not System accounts, and only when an errors buffer was given.
                    if (pdus != PrinterDirUserStatus.Inactive && !string.IsNullOrEmpty(userDescription) &&
                        errors != null && user.DirUser.AccountType != DirUser.UserAccountType.System) // do not group together the deviceUserKey and AccountNum tests!  this line should not run if the user is inactive
                    {
                        // A domain mismatch takes precedence, so a user outside the default domain
                        // who also lacks an account ID is reported only for the domain.
                        if (string.Compare(user.DirUser.NTDomainName, PsvConfig.DefaultDomain, true) != 0)
                            errors.Append("Cannot sync " + userDescription + " because not in default domain; ");
                        else if (string.IsNullOrEmpty(deviceUserKey) || string.IsNullOrEmpty(user.DirUser.AccountNum))
                            errors.Append("Cannot sync " + userDescription + " with device because Account ID is missing; ");
                    }

                    user.LastDeviceUserKey = null;
                    user.Save(pdb);
                    continue; // cannot create the device user
                }

                string errMsg = null;

                // Any user reaching this line is already in the default domain, so the else branch
                // runs only for Inactive users.
                if (string.Compare(user.DirUser.NTDomainName, PsvConfig.DefaultDomain, true) == 0 && pdus != PrinterDirUserStatus.Inactive)
                    errMsg = SaveDeviceUser(pdb, device, deviceParams, vvIsColorDisabled, deviceUsers, deviceUserKey, userDescription, user, wEvent);
                else
                    errMsg = RemoveDeviceUser(deviceParams, deviceUsers, deviceUserKey, userDescription, user, wEvent);

                // LastSync is stamped and the user saved only on success. A failure appends the
                // message to errors without saving, so the LastDeviceUserKey changed by the
                // helpers is not persisted.
                if (errMsg == null) // the save was a success OR there was no previous save
                {
                    user.LastSync = DateTime.Now;
                    user.Save(pdb);
                }
                else wError(errMsg, device, null, errors);

                // Dropping the key stops RemoveUnmanagedDeviceUsers from deleting an entry this
                // loop has just created or updated.
                if (deviceUsers.ContainsKey(deviceUserKey))
                    deviceUsers.Remove(deviceUserKey);
            }

            RemoveUnmanagedDeviceUsers(device, deviceUsers, deviceParams, wEvent, errors);

            ((IAccountingDevice)device).CommitChanges(deviceParams);
        }

        /// <summary>
        /// Deletes the device entry only when it exists and is the key the user was last synced
        /// under. LastDeviceUserKey is cleared even when the delete fails. Example: key "100",
        /// LastDeviceUserKey "100", entry present: the entry is deleted and the link cleared. If
        /// LastDeviceUserKey were "200", nothing is deleted.
        /// </summary>
        static string RemoveDeviceUser(object deviceParams, Dictionary<string, IPrinterDeviceUser> deviceUsers, string deviceUserKey, string userDescription,
            PrinterDirUser user, PsvCoreBase.wDelegate wEvent)
        {
            string errMsg = null;
            if (deviceUsers.ContainsKey(deviceUserKey) && deviceUserKey == user.LastDeviceUserKey) // only remove users that are already in the device and previously managed by PSV.  This prevents removing of non-managed users that have the same unique key
            {
                try
                {
                    deviceUsers[deviceUserKey].Delete(deviceParams);
                }
                catch (Exception ex)
                {
                    errMsg = "Error removing user " + userDescription + " " + ex.Message;
                    TraceUtil.LogError(ex);
                }
            }
            user.LastDeviceUserKey = null;

            return errMsg;
        }

        /// <summary>
        /// Creates the device user when the key is absent and updates the existing entry otherwise.
        /// Either way the user is linked to deviceUserKey, even after an error, and the caller
        /// saves that link only when errMsg is null.
        /// </summary>
        static string SaveDeviceUser(PsvDatabase pdb, PrinterDevice device, object deviceParams, VarValLog vvIsColorDisabled,
            Dictionary<string, IPrinterDeviceUser> deviceUsers, string deviceUserKey, string userDescription, PrinterDirUser user, PsvCoreBase.wDelegate wEvent)
        {
            string errMsg = null;

            if (user.LastDeviceUserKey != null && user.LastDeviceUserKey != deviceUserKey) // the user is linked to another key and we need to re-link
            {
                // the device Id for the user has changed so reset the count because the PSV logs are now for the wrong user
                // insert a new record in dirUserLogs to reset the count to zero
                user.ColorCount = user.MonoCount = 0;
                // Writes a zero-count entry timestamped one second after now.
                PrinterDirUserLogs.Insert(pdb, user, System.DateTime.Now.AddSeconds(1), 0, 0, 0);
            }

            if (!deviceUsers.ContainsKey(deviceUserKey))
            {
                try
                {
                    ((IAccountingDevice)device).CreateUserObject(user).Save(deviceParams);
                }
                catch (Exception ex)
                {
                    TraceUtil.LogError(ex);
                    errMsg = "Error adding user " + userDescription + " " + ex.Message;
                }
            }
            else
            {
                bool isUpdateNeeded = true; // assume all devices need to update all users, at minimum

                if (isUpdateNeeded)
                {
                    try
                    {
                        // The device entry is changed in place by UpdateUserObject and then
                        // written back with Save.
                        IPrinterDeviceUser pu = deviceUsers[deviceUserKey];

                        ((IAccountingDevice)device).UpdateUserObject(user, pu);

                        pu.Save(deviceParams);
                    }
                    catch (Exception ex)
                    {
                        TraceUtil.LogError(ex);
                        errMsg = "Error updating user " + userDescription + " " + ex.Message;
                    }
                }
            }
            user.LastDeviceUserKey = deviceUserKey;

            return errMsg;
        }

        /// <summary>
        /// Returns NTUserName, with the device key appended in parentheses when the key is
        /// non-empty and differs from UserName. Example: NTUserName "user1", UserName "user1", key
        /// "10452" gives "user1 (10452)", while a key of "user1" gives just "user1".
        /// </summary>
        static string GetUserDescription(PrinterDirUser user, string deviceUserKey)
        {
            string userDescription = user.DirUser.NTUserName;
            if (!string.IsNullOrEmpty(deviceUserKey) && user.DirUser.UserName != deviceUserKey)
                userDescription += " (" + deviceUserKey + ")";
            return userDescription;
        }

        /// <summary>
        /// Deletes every entry still in the dictionary. A failed delete is logged and appended to
        /// errors, and the loop carries on with the rest.
        /// </summary>
        static void RemoveUnmanagedDeviceUsers(PrinterDevice device, Dictionary<string, IPrinterDeviceUser> deviceUsers, object deviceParams, 
            PsvCoreBase.wDelegate wEvent, StringBuilder errors)
        {
            if (deviceUsers == null) return;

            foreach (KeyValuePair<string, IPrinterDeviceUser> pu in deviceUsers)
            {
                try
                {
                    pu.Value.Delete(deviceParams);
                }
                catch (Exception ex)
                {
                    TraceUtil.LogError(ex);
                    wError("Error removing user " + pu.Key + " " + ex.Message, device, null, errors);
                }
            }
        }

        /// <summary>
        /// For each user whose stored key no longer matches the current key and still exists on the
        /// device, the old entry is deleted, dropped from deviceUsers, and the cleared link is
        /// saved. If the delete fails, the link is kept, so the error message names the old key.
        /// </summary>
        static void RemoveDeviceUsersWithChangedKeys(PsvDatabase pdb, PrinterDevice device, object deviceParams, List<PrinterDirUser> users,
            Dictionary<string, IPrinterDeviceUser> deviceUsers, PsvCoreBase.wDelegate wEvent, StringBuilder errors)
        {
            if (users == null) return;

            foreach (PrinterDirUser user in users)
            {
                // this removes the accounting id from the previous key if it has changed
                if (user.LastDeviceUserKey != null &&
                    user.LastDeviceUserKey != ((IAccountingDevice)device).GetDeviceUserKey(user.DirUser) &&
                    deviceUsers.ContainsKey(user.LastDeviceUserKey))
                {
                    try
                    {
                        deviceUsers[user.LastDeviceUserKey].Delete(deviceParams);

                        deviceUsers.Remove(user.LastDeviceUserKey);
                        user.LastDeviceUserKey = null;

                        user.Save(pdb);
                    }
                    catch (Exception ex)
                    {
                        TraceUtil.LogError(ex);
                        wError("Error removing user " + user.LastDeviceUserKey + " " + ex.Message, device, null, errors);
                    }
                }
            }
        }

        /// <summary>
        /// Holds the parameters of one run and the errors list that both SNMP callbacks share.
        /// </summary>
        class SyncProcessing
        {
            public PsvCoreBase.wDelegate wEvent;
            public int iP_ID;
            public bool bTakeOver;

            int iRS_ID;
            public List<string> errors = new List<string>();

            /// <summary>
            /// Starts an SNMP session and passes the printer enumeration to ProcessPrinters, with
            /// ProcessPrinter as the per-printer callback and PostProcessPrinter as the follow-up.
            /// wEvent also receives the SNMP responses.
            /// </summary>
            public void ProcessAll()
            {
                if (string.IsNullOrEmpty(PsvConfig.DefaultDomain))
                    throw new InvalidOperationException("The default domain has not been specified.");


                using (AsyncSNMP asnmp = new AsyncSNMP())
                {
                    asnmp.InitSnmp1();
                    asnmp.ResponseWrite += new ASNMP.ResponseWriteDelegate(wEvent.Invoke);
                    int[] oids = new int[] {
                        389,
                        2768,
                        481,
                        2640,
                        3425
                    };

                    asnmp.ProcessPrinters(EnumPsvPrinters(), oids, null,
                        new AsyncSNMP.ProcessPrinterDelegate(ProcessPrinter), new AsyncSNMP.ProcessPrinterDelegate(PostProcessPrinter));
                }
            }

            /// <summary>
            /// Yields only active printers that have a 4270 value record. A printer whose value is
            /// "false" is skipped unless that value changed after the last successful sync.
            /// Example: value "false" dated 10:00 with the last sync at 11:00 is skipped, but dated
            /// 12:00 it is yielded. Any other value is always yielded. Being an iterator, it keeps
            /// the database open until enumeration ends.
            /// </summary>
            public IEnumerable<PSVPrinter> EnumPsvPrinters()
            {
                using (PsvDatabase pdb = EditionOption.Current.GetPsvDatabase())
                {
                    PSVData psvData = PSVDataCache.Get(iRS_ID, (PsvDatabase)null);

                    foreach (PSVPrinter p in psvData.EnumActivePrintDevices(iP_ID))
                    {
                        VarValLog vv = VarValLog.GetVarVal(pdb, p.P_ID, 4270); // only get accounting enabled devices
                        if (vv != null)
                        {
                            DateTime? dtLastSync = PrinterSyncLog.GetLastSync(p.P_ID);
                            // A missing last sync also skips a "false" printer, because the check
                            // only lets through a value dated after a recorded sync.
                            if (vv.sValue == "false" && (dtLastSync == null || !(vv.dt > dtLastSync)))
                                continue; // already done with this printer

                            yield return p;
                        }
                    }
                }
            }

            /// <summary>
            /// Loads the device and runs its CollectCounters step. A failure is recorded in errors
            /// and sets FatalErrorOccurred, which makes PostProcessPrinter skip this device's user
            /// update.
            /// </summary>
            void ProcessPrinter(object obj)
            {
                TraceUtil.TryLog(delegate()
                {
                    PSVPrinter p = (PSVPrinter)obj;
                    PrinterDevice d = PrinterDevice.Load(p.P_ID);
                    // PostProcessPrinter reads the device back from p.Context, so it depends on
                    // this assignment having run first.
                    p.Context = d;

                    if (TraceUtil.bLog) TraceUtil.wLog("Accounting ProcessPrinter: " + p.Address + " " + p.Model);

                    AccountingSyncContext ctx = d.Context as AccountingSyncContext;
                    if (ctx == null)
                        d.Context = ctx = new AccountingSyncContext();

                    try
                    {
                        ((IAccountingDevice)d).Synchronize(AccountingSyncStep.CollectCounters, wEvent, bTakeOver);
                    }
                    catch (Exception ex)
                    {
                        // errors is shared by every callback, so additions are made under a lock.
                        lock (errors)
                            errors.Add("Failed to collect counters for \"" + d.Description + "\": " + ex.Message);
                        ctx.FatalErrorOccurred = true;
                    }
                });
            }

            /// <summary>
            /// Runs the UpdateUsers step only for versions above 3.7, and only when counter
            /// collection did not fail for this device. Failures are added to errors and do not
            /// rethrow.
            /// </summary>
            void PostProcessPrinter(object obj)
            {
                TraceUtil.TryLog(delegate()
                {
                    if (PsvConfig.PsvVersion > "3.7")
                    {
                        PSVPrinter p = (PSVPrinter)obj;
                        if (TraceUtil.bLog) TraceUtil.wLog("Accounting PostProcessPrinter: " + p.Address + " " + p.Model);
                        if (!((AccountingSyncContext)((PrinterDevice)p.Context).Context).FatalErrorOccurred)
                        {
                            try
                            {
                                ((IAccountingDevice)p.Context).Synchronize(AccountingSyncStep.UpdateUsers, wEvent, bTakeOver);
                            }
                            catch (Exception ex)
                            {
                                lock (errors)
                                    errors.Add("Failed to update users for \"" + ((PrinterDevice)p.Context).Description + "\": " + ex.Message);
                            }
                        }
                    }
                });
            }
        }
    }
}
