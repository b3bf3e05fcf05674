/*
 * Exposes DDK members as int constants, so methods that take an int key can use them without a
 * cast. Each value is fixed when this code compiles.
 */
using PSVCore;

namespace OBTAVEL.Web
{
    /// <summary>The keys of the texts of the maintenance and login log pages, as ints (StringName, GetString,
    /// ShowPageHeader, ShowErrorPage): each is the DDK key of that name.</summary>
    public static class NStr
    {
        public const int ALLUsers = (int)DDK.ALLUsers;
        public const int AllSupplies = (int)DDK.AllSupplies;
        public const int Comment = (int)DDK.Comment;
        public const int Comments = (int)DDK.Comments;
        public const int Date = (int)DDK.Date;
        /// <summary>
        /// Inside NStr, the simple name DateTime means this constant rather than System.DateTime.
        /// </summary>
        public const int DateTime = (int)DDK.DateTime;
        public const int Display = (int)DDK.Display;
        public const int EnterMaintLog = (int)DDK.EnterMaintLog;
        public const int InvalidUserId = (int)DDK.InvalidUserId;
        public const int ListMaintenance = (int)DDK.ListMaintenance;
        public const int LoginDate = (int)DDK.LoginDate;
        public const int LoginLogList = (int)DDK.LoginLogList;
        public const int NoDate = (int)DDK.NoDate;
        public const int NoMaintenanceRecords = (int)DDK.NoMaintenanceRecords;
        public const int NoResultsFromYourSelection = (int)DDK.NoResultsFromYourSelection;
        public const int NoSuppliesforyourprinters = (int)DDK.NoSuppliesforyourprinters;
        public const int Price = (int)DDK.Price;
        public const int Printer = (int)DDK.Printer;
        public const int Save = (int)DDK.Save;
        public const int Show = (int)DDK.Show;
        public const int SortBy = (int)DDK.SortBy;
        public const int Supply = (int)DDK.Supply;
        public const int Total = (int)DDK.Total;
        public const int User = (int)DDK.User;
        /// <summary>
        /// The lower-case names cost and is are kept exactly as the DDK members are spelled.
        /// </summary>
        public const int cost = (int)DDK.cost;
        /// <summary>
        /// The @ prefix lets the keyword is serve as a name; callers write NStr.@is.
        /// </summary>
        public const int @is = (int)DDK.@is;
    }
}
