using OBTAVEL.Common;

namespace OBTAVEL.Web
{
    /// <summary>The int values of PSVPrinter.Type and PSVPrinter.Status, to compare with those int fields.</summary>
    public static class PSVPrinters
    {
        /// <summary>A device itself, not a group</summary>
        public const int Origin = (int)PSVPrinter.Types.Printer;
        public const int Active = (int)PSVPrinter.Statuses.Active;
    }
}
