/*
 * Holds compile-time constants for the schedule pages: integer text keys taken from DDK, page file
 * names, query-string names and values, icon file names and help topic names. Nothing here runs;
 * callers read the values directly. Because they are const, C# copies each value into every
 * assembly that uses it at compile time, so a change here takes effect only once those callers are
 * rebuilt.
 */
using PSVCore;

namespace OBTAVEL.Web
{
    /// <summary>
    /// The names that the schedule page uses: the keys of its texts (str..., DDK keys as ints), its
    /// pages and query values, the icons and help topics of its headers.
    /// </summary>
    public static class StringIDs
    {
        /// <summary>
        /// Each str constant is the DDK member cast to int, so the key can go wherever an int text
        /// number is taken, in the way UserForm passes both DDK members and bare numbers such as
        /// 1260 to StringName; the cast is a constant expression, which is what lets these be const
        /// rather than static readonly.
        /// </summary>
        public const int strAM = (int)DDK.AM;
        public const int strAdd = (int)DDK.Add;
        public const int strCollecting = (int)DDK.Collecting;
        public const int strCurrentSystemTime = (int)DDK.CurrentSystemTime;
        public const int strDate = (int)DDK.Date;
        public const int strDelete = (int)DDK.Delete;
        public const int strDescription = (int)DDK.Description;
        public const int strDistribCollectNoSchedules = (int)DDK.DistribCollectNoSchedules;
        public const int strDistribCollectScheduling = (int)DDK.DistribCollectScheduling;
        public const int strDistribCollectScheduling_Edit = (int)DDK.DistribCollectScheduling_Edit;
        public const int strDistribNewCollScheduleMenu = (int)DDK.DistribNewCollScheduleMenu;
        public const int strDistribNewUpdatedCartridgesScheduleMenu = (int)DDK.DistribNewUpdatedCartridgesScheduleMenu;
        public const int strDistribUpdatedCartridgesNoSchedules = (int)DDK.DistribUpdatedCartridgesNoSchedules;
        public const int strDistribUpdatedCartridgesScheduling = (int)DDK.DistribUpdatedCartridgesScheduling;
        public const int strDistribUpdatedCartridgesScheduling_Edit = (int)DDK.DistribUpdatedCartridgesScheduling_Edit;
        public const int strEdit = (int)DDK.Edit;
        public const int strEnterValidDate = (int)DDK.EnterValidDate;
        public const int strFTPPrintingNoSchedules = (int)DDK.FTPPrintingNoSchedules;
        public const int strFTPPrintingSchCaption = (int)DDK.FTPPrintingSchCaption;
        public const int strFTPPrintingSchEditCaption = (int)DDK.FTPPrintingSchEditCaption;
        public const int strImport = (int)DDK.Import;
        public const int strInterval = (int)DDK.Interval;
        public const int strListOfScheduledDiscoveries = (int)DDK.ListOfScheduledDiscoveries;
        public const int strListOfScheduledFTPPrinting = (int)DDK.ListOfScheduledFTPPrinting;
        public const int strNavPathRemoteSuppliesMonitoring = (int)DDK.NavPathRemoteSuppliesMonitoring;
        public const int strPM = (int)DDK.PM;
        public const int strPagesperDay = (int)DDK.PagesperDay;
        public const int strPleaseSelectRemoteSite = (int)DDK.PleaseSelectRemoteSite;
        public const int strPrinters = (int)DDK.Printers;
        public const int strRecipient = (int)DDK.Recipient;
        public const int strRemoteSitesLower = (int)DDK.RemoteSitesLower;
        public const int strRepPagesPerDaySch = (int)DDK.RepPagesPerDaySch;
        public const int strRepPagesPerDaySchEdit = (int)DDK.RepPagesPerDaySchEdit;
        public const int strRepSuppliesUsageSch = (int)DDK.RepSuppliesUsageSch;
        public const int strRepSuppliesUsageSchEdit = (int)DDK.RepSuppliesUsageSchEdit;
        /// <summary>
        /// strSave maps to DDK.Common_Save, not to the DDK.Save that UserForm and UserGroupForm
        /// pass straight to StringName; the two are separate DDK member names.
        /// </summary>
        public const int strSave = (int)DDK.Common_Save;
        public const int strSchedFTPPrinting = (int)DDK.SchedFTPPrinting;
        public const int strScheduleAdd = (int)DDK.ScheduleAdd;
        public const int strSchedule_Edit_Disc = (int)DDK.Schedule_Edit_Disc;
        public const int strSchedule_New_Disc = (int)DDK.Schedule_New_Disc;
        public const int strScheduledCollects = (int)DDK.ScheduledCollects;
        public const int strScheduledUpdatedCartridges = (int)DDK.ScheduledUpdatedCartridges;
        public const int strSchedulesMenu = (int)DDK.SchedulesMenu;
        public const int strSending = (int)DDK.Sending;
        public const int strSetFilenames = (int)DDK.SetFilenames;
        public const int strSetPrinterSet = (int)DDK.SetPrinterSet;
        public const int strStatus = (int)DDK.Status;
        /// <summary>
        /// The constant name drops the underscore of its DDK member Supplies_Usage, as strSave
        /// renames Common_Save, so trace a text by the DDK member on the right rather than by the
        /// constant name.
        /// </summary>
        public const int strSuppliesUsage = (int)DDK.Supplies_Usage;
        public const int strTime = (int)DDK.Time;
        public const int strToolDiscovery = (int)DDK.ToolDiscovery;
        public const int strToolReports = (int)DDK.ToolReports;

        /// <summary>
        /// Page names are bare file names with no folder or query, so a link is built by appending
        /// ?name=value parts, as UserForm does when it builds UserList.aspx?U_ID= from a literal.
        /// </summary>
        public const string PAGE_Schedule = "Schedule.aspx";
        public const string PAGE_DPrint = "DPrint.aspx";
        public const string PAGE_Distrib = "Distrib.aspx";
        public const string PAGE_UserList = "UserList.aspx";
        /// <summary>The help file of CreatePageHeader (as the other pages pass it)</summary>
        public const string PAGE_help = "help";

        /// <summary>
        /// QSPARAM values are the action words add, edit and delete themselves, bare values rather
        /// than name=value pairs.
        /// </summary>
        public const string QSPARAM_add = "add";
        public const string QSPARAM_edit = "edit";
        public const string QSPARAM_delete = "delete";

        /// <summary>
        /// Most URL constants are bare parameter names that still need '=' and a value appended;
        /// URL_mode_site and URL_cmd_edit below are whole name=value pairs and go into a query as
        /// they stand.
        /// </summary>
        public const string URL_frmSchedule = "frmSchedule";
        public const string URL_date = "date";
        /// <summary>
        /// Desc is capitalised while its neighbours are lower case; the string value, not the
        /// constant name, is what ends up in the link.
        /// </summary>
        public const string URL_desc = "Desc";
        public const string URL_rs_id = "rs_id";
        /// <summary>
        /// U_ID is the same parameter name that UserForm and UserGroupForm read with RequestStr and
        /// that they put on their UserList redirects.
        /// </summary>
        public const string URL_U_ID = "U_ID";
        public const string URL_mode_site = "mode=site";
        public const string URL_cmd_edit = "cmd=edit";

        /// <summary>The daterange value of a fixed From/To range (CounterList's form)</summary>
        public const string DATE_fixed = "fixed";

        /// <summary>[User].Type of a Windows (network) user group; 0 is a local user</summary>
        public const string USERTYPE_NET = "1";

        /// <summary>
        /// All seven icon values end in .gif, though ICON_export's name lacks the gif suffix that
        /// the other six names carry.
        /// </summary>
        public const string ICON_discoverygif = "discovery.gif";
        public const string ICON_distribgif = "distrib.gif";
        public const string ICON_export = "export.gif";
        public const string ICON_pages_perdaygif = "pages_perday.gif";
        public const string ICON_schedulegif = "schedule.gif";
        public const string ICON_tonergif = "toner.gif";
        public const string ICON_uploadpfgif = "uploadpf.gif";

        // help topics
        public const string HelpTopic_MultiFilePrintSchedule = "MultiFilePrintSchedule";
        /// <summary>
        /// Each rep topic comes in a set of three, a base name plus the same name with Add and with
        /// Edit appended, e.g. repPagesPerDaySchedule, repPagesPerDayScheduleAdd and
        /// repPagesPerDayScheduleEdit; the discovery and distrib topics stand alone.
        /// </summary>
        public const string HelpTopic_adddiscoveryschedule = "adddiscoveryschedule";
        public const string HelpTopic_distribcollecting = "distribcollecting";
        public const string HelpTopic_distribsending = "distribsending";
        public const string HelpTopic_repColorMonoPagesSchedule = "repColorMonoPagesSchedule";
        public const string HelpTopic_repColorMonoPagesScheduleAdd = "repColorMonoPagesScheduleAdd";
        public const string HelpTopic_repColorMonoPagesScheduleEdit = "repColorMonoPagesScheduleEdit";
        public const string HelpTopic_repExportDataSchedule = "repExportDataSchedule";
        public const string HelpTopic_repExportDataScheduleAdd = "repExportDataScheduleAdd";
        public const string HelpTopic_repExportDataScheduleEdit = "repExportDataScheduleEdit";
        public const string HelpTopic_repMonthlyReportSchedule = "repMonthlyReportSchedule";
        public const string HelpTopic_repMonthlyReportScheduleAdd = "repMonthlyReportScheduleAdd";
        public const string HelpTopic_repMonthlyReportScheduleEdit = "repMonthlyReportScheduleEdit";
        public const string HelpTopic_repPagesPerDaySchedule = "repPagesPerDaySchedule";
        public const string HelpTopic_repPagesPerDayScheduleAdd = "repPagesPerDayScheduleAdd";
        public const string HelpTopic_repPagesPerDayScheduleEdit = "repPagesPerDayScheduleEdit";
        public const string HelpTopic_repSuppliesUsageSchedule = "repSuppliesUsageSchedule";
        public const string HelpTopic_repSuppliesUsageScheduleAdd = "repSuppliesUsageScheduleAdd";
        public const string HelpTopic_repSuppliesUsageScheduleEdit = "repSuppliesUsageScheduleEdit";
        public const string HelpTopic_repTonerChangesSchedule = "repTonerChangesSchedule";
        public const string HelpTopic_repTonerChangesScheduleAdd = "repTonerChangesScheduleAdd";
        public const string HelpTopic_repTonerChangesScheduleEdit = "repTonerChangesScheduleEdit";
        public const string HelpTopic_repUsageReportSchedule = "repUsageReportSchedule";
        public const string HelpTopic_repUsageReportScheduleAdd = "repUsageReportScheduleAdd";
        public const string HelpTopic_repUsageReportScheduleEdit = "repUsageReportScheduleEdit";
        public const string HelpTopic_schedulediscovery = "schedulediscovery";
    }
}
