global using DeviceManagement = OBTAVEL.Common.Accounting.ManagingType;
using System.Collections.Generic;
using PSVCore;

namespace OBTAVEL.Common.Accounting
{
    /// <summary>
    /// How the software manages a device (setting 4270): not at all, only its logs, or its users
    /// as well (Exclusive; SoftwareSolution is the same).
    /// </summary>
    public enum ManagingType
    {
        None,
        Logging,
        Exclusive,
        SoftwareSolution = Exclusive
    }

    /// <summary>
    /// A user's state on one device, stored as a number in PrinterDirUser.Status; ActiveMono
    /// (ColorDisabled) is active without colour.
    /// </summary>
    public enum PrinterDirUserStatus
    {
        Inactive = 0,
        Active = 1,
        ActiveMono = 2,
        ColorDisabled = ActiveMono
    }

    /// <summary> Result of one synchronization, stored as a number in PrinterSyncLog.Status. </summary>
    public enum PrinterSyncLogStatus
    {
        Completed = 0,
        Warning = 1,
        Incomplete = 2,
        Failed = 3
    }

    /// <summary>
    /// The stage of a synchronization run: Init, also called CollectCounters (counters first),
    /// then UpdateUsers.
    /// </summary>
    public enum AccountingSyncStep
    {
        Init,
        UpdateUsers,
        CollectCounters = Init
    }

    /// <summary> A user account as it stands in a device. </summary>
    public interface IPrinterDeviceUser
    {
        void Save(object deviceParams);
        void Delete(object deviceParams);
    }

    /// <summary>
    /// A device whose counters and users PrinterDirUserSync synchronizes; deviceParams is the
    /// device's session (cookies, PJL requests) that Synchronize passes in.
    /// </summary>
    public interface IAccountingDevice
    {
        void Synchronize(AccountingSyncStep? syncStep, PsvCoreBase.wDelegate wEvent, bool bTakeOver);
        void VerifyDeviceConfiguration(object deviceParams);
        string CollectCounters(object deviceParams);
        Dictionary<string, IPrinterDeviceUser> CollectDeviceUsers(object deviceParams);
        string GetDeviceUserKey(DirUser user);
        IPrinterDeviceUser CreateUserObject(PrinterDirUser user);
        void UpdateUserObject(PrinterDirUser user, IPrinterDeviceUser deviceUser);
        void CommitChanges(object deviceParams);
    }

    /// <summary> A device whose admin password the software can set. </summary>
    public interface IPasswordChangeableDevice
    {
        void ChangePassword(string password);
    }
}
