namespace OBTAVEL.Web
{
    /// <summary>
    /// The schedule types (Schedule.Type, the type= of Schedule.aspx) as the pages link them: 1 from
    /// the discovery page, 4 the counter list, 5 the toner form, 353/3374/3249/2855/4390 the report and
    /// export pages, 4474 the supplies levels export (its caption key). 2, 3 and 7 follow the order of
    /// the scheduled e-mail subjects (Email_Scheduling: 1, 2, 3, 4, 5, 7).
    /// </summary>
    public static class SchedEngine
    {
        public const string SCHEDTYPE_DISCOVERY = "1";
        public const string SCHEDTYPE_DISTRIB_COLLECT = "2";
        public const string SCHEDTYPE_DISTRIB_UPDATEDCARTRIDGES = "3";
        public const string SCHEDTYPE_REPORT_PAGESPERDAY = "4";
        public const string SCHEDTYPE_REPORT_SUPPLIESUSAGE = "5";
        public const string SCHEDTYPE_FTPPRINTING = "7";
        public const string SCHEDTYPE_TonerChanges = "353";
        public const string SCHEDTYPE_USAGE_REPORT = "3374";
        public const string SCHEDTYPE_PRINTERDATA = "3249";
        public const string SCHEDTYPE_ColorMonoPageReport = "2855";
        public const string SCHEDTYPE_EXPORT_SUPPLIES_LEVELS = "4474";
        public const string SCHEDTYPE_MonthlyReport = "4390";
    }
}
