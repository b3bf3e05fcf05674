namespace OBTAVEL.Common
{
    /// <summary>
    /// Printer statuses of version 2.4 databases, after those of PSVPrinter.Statuses (Active 0,
    /// Deleted 1, Inactive 2); Psv4Database turns Redirected rows into Unknown on upgrade.
    /// </summary>
    public enum PSVPrinterStatus
    {
        Unknown = 3,
        Redirected = 4
    }
}
