using PSVCore;

namespace OBTAVEL.Common
{
    /// <summary>
    /// PJL of the usage report, sent to port 9100. The report itself is the statistic the
    /// Assistant reads (Assistant.pjlStatisticInfo); the status and enable commands and the
    /// closing DUPLEX inquiry, whose reply marks the end of a read, are not given anywhere in this
    /// code: these use the device variable OKIUSAGEREPORT, which must be checked on a device.
    /// </summary>
    public static class P9100AsyncAll
    {
        public static readonly string pjlUsageReport = "@PJL " + Assistant.pjlStatisticInfo;
        public static readonly string pjlUsageReportKey = Assistant.pjlStatisticInfo;
        public const string pjlUsageReportStatus = "@PJL DINQUIRE OKIUSAGEREPORT";
        public const string pjlUsageReportStatusKey = "OKIUSAGEREPORT";
        public const string pjlUsageReportEnable = "@PJL DEFAULT OKIUSAGEREPORT=ON";
        public const string pjlUsageReportDisable = "@PJL DEFAULT OKIUSAGEREPORT=OFF";
        public const string pjlDuplex = "@PJL INQUIRE DUPLEX";
    }
}
