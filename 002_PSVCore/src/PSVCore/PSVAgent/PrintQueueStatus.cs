/*
 * Pauses and resumes a named print queue through native functions in WinIoLib1.dll, returning the
 * native call's boolean.
 */
using System.Runtime.InteropServices;

namespace PSVCore.PSVAgent
{
	public class PrintQueueStatus
	{
        /// <summary>
        /// LPStr marshals the printer name as an ANSI string.
        /// </summary>
        [DllImport("WinIoLib1.dll", EntryPoint = "PauseQueue")]
        private static extern bool PauseQueue([MarshalAs(UnmanagedType.LPStr)]string pPrinterName);
        [DllImport("WinIoLib1.dll", EntryPoint = "ResumeQueue")]
        private static extern bool ResumeQueue([MarshalAs(UnmanagedType.LPStr)]string pPrinterName);

        /// <summary>
        /// No validation or error translation happens here, so a false result goes straight back to
        /// the caller.
        /// </summary>
        public static bool Pause(string sPrinterName)
        {
            return PauseQueue(sPrinterName);
        }

        public static bool Resume(string sPrinterName)
        {
            return ResumeQueue(sPrinterName);
        }
    }
}
