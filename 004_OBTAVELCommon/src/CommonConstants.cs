using PSVCore;

namespace OBTAVEL.Common
{
    /// <summary> User table Type: 0 a user, 1 a group of users. </summary>
    public enum USER_TYPES
    {
        USER = 0,
        GROUP = 1
    }

    /// <summary> Data dictionary conditions, by the number their names carry. </summary>
    public static class PSVCondition
    {
        public static class CID
        {
            public const int LOW_20083 = 20083;
        }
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
}
