namespace OBTAVEL.Common
{
    /// <summary>
    /// Printer row Type of the desktop printers' group (PsvConfig.DesktopGroupID): the number after
    /// Printer (0) and Group (1) of PSVPrinter.Types.
    /// </summary>
    public enum TypePrinter
    {
        LOCAL = 2
    }
}
