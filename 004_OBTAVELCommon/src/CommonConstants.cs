using PSVCore;

namespace OBTAVEL.Common
{
    /// <summary> User table Type: 0 a user, 1 a group of users. </summary>
    public enum USER_TYPES
    {
        USER = 0,
        GROUP = 1
    }

    /// <summary>
    /// Site roles (Config key 1900, Engine.GetSiteRole) whose sites do not serve the data
    /// service: the menus know 0 main, 1 remote, 2 external and 3 none; the numbers of these are
    /// not given in this code, so they follow those.
    /// </summary>
    public enum SiteRole
    {
        ClientApp = 4,
        EmrSite = 5,
        MedicalTracker = 6
    }

    /// <summary> Data dictionary conditions, by the number their names carry. </summary>
    public static class PSVCondition
    {
        public static class CID
        {
            public const int LOW_20083 = 20083;
        }
    }

    /// <summary>
    /// Data dictionary conditions by name: ColorDevice holds for a colour print device. Its number
    /// is not given in this code; it takes one that no key or condition uses, below 600 (the
    /// highest condition id that DataDictReader keeps is 599).
    /// </summary>
    public static class COND
    {
        public const int ColorDevice = 590;
    }

    /// <summary> Printer properties stored in VarValue by key: the printer's name (sysName, 122). </summary>
    public enum PrinterProperty
    {
        Printername = 122
    }

    /// <summary> SnmpResponse.errorStatus: 0 is no error. </summary>
    public enum SnmpErrorStatus
    {
        NONE = 0
    }

    /// <summary> Printer Status set by data collection, by the number its name carries. </summary>
    public static class CPrinterProc
    {
        public const int STS_ERROR_2 = 2;
    }

    /// <summary> Setting keys by area: SPT, the discovery's manufacturer lists. </summary>
    public static class PSV_CFG
    {
        public static class SPT
        {
            public const int KEY_IncludeManufacturers = (int)DDK.IncludeManufacturers;
            public const int KEY_ExcludeManufacturers = (int)DDK.ExcludeManufacturers;
        }
    }

    /// <summary>
    /// ActionLog status: -1 an error (as DPrinting logs failures), 1 a message.
    /// </summary>
    public enum ResultStatus
    {
        Error = -1,
        Info = 1
    }

    /// <summary>
    /// ActionLog type of the data service's own messages. The other types are DDK numbers; this
    /// one has no number anywhere in this code: it is an unused one.
    /// </summary>
    public enum ActionType
    {
        OtherActivity = 9300
    }

    /// <summary>
    /// RemoteSite Status: 0 active, 1 inactive (numbered as printers' Active and Disabled; the
    /// code gives no number).
    /// </summary>
    public enum SiteStatus
    {
        Active = 0,
        Inactive = 1
    }

    /// <summary> PrinterGroup row Status: 0 a live membership, 1 a removed one (PSVPrinter's Deleted). </summary>
    public class PSVWebGroupInfo
    {
        public enum eGroupStatus
        {
            ALIVE = 0,
            DEAD = 1
        }
    }

    /// <summary> Printer Status numbers by name (PSVPrinter.Statuses: Disabled 1, Inactive 2). </summary>
    public enum WQID
    {
        STATUS_DISABLED = 1,
        STATUS_INACTIVE = 2
    }
}
