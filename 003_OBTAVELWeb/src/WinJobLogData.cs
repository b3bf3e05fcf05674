namespace PSV.Core
{
    /// <summary>One row of the WinJobLog table (a job logged by a Windows print queue), handed to IDisplay.
    /// No code reads its fields yet, so it holds none.</summary>
    public class WinJobLogData
    {
    }

    /// <summary>The totals of one printer, handed to IDisplay.DisplayLogsByPrinter. No code reads its
    /// fields yet, so it holds none.</summary>
    public class SumByPrinterData
    {
    }
}
