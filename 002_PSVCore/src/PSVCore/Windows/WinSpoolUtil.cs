/*
 * Pauses, resumes, purges or sets the status of a Windows printer by name through winspool.drv
 * calls. Each wrapper opens the printer, sends one SetPrinter control command at level 0 with no
 * info structure, and closes the handle. Any step that fails throws a Win32Exception carrying the
 * last Win32 error code. The info structures and status flags mirror the Win32 spooler
 * definitions, for callers that marshal printer data themselves.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace PSVCore.Windows
{
    //P/Invoke the entire way (kind of, the managed platform sdk has no printer support)
    //http://www.pinvoke.net/default.aspx/winspool.enumprinters
    //http://msdn.microsoft.com/en-us/library/windows/desktop/dd162673(v=vs.85).aspx
    public class WinSpoolUtil
    {
        #region API DLL imports
        /// <summary>
        /// SetLastError is set on each import so that ThrowWin32Error can read the failing call's
        /// error code.
        /// </summary>
        [DllImport("winspool.drv", CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern bool OpenPrinter(string pPrinterName, out IntPtr pPrinter, ref PRINTER_DEFAULTS pDefault);
        [DllImport("winspool.drv", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern bool ClosePrinter(IntPtr hPrinter);
        [DllImport("winspool.drv", CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern bool GetPrinter(IntPtr hPrinter, uint dwLevel, IntPtr pPrinter, uint dwBuf, ref uint dwNeeded);
        /// <summary>
        /// Bound to the ANSI entry point by name; ExactSpelling keeps the marshaller from looking
        /// for other variants.
        /// </summary>
        [DllImport("winspool.drv", EntryPoint = "SetPrinterA", SetLastError = true, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        public static extern bool SetPrinter( IntPtr hPrinter, uint Level, IntPtr pPrinter, uint Command);
        #endregion

        #region structs and defs
        /// <summary>
        /// Passed by reference to OpenPrinter; the wrapper leaves the data type and device mode
        /// null and sets only the requested access.
        /// </summary>
        public struct PRINTER_DEFAULTS
        {
            public IntPtr pDatatype;
            public IntPtr pDevMode;
            public int DesiredAccess;
        }

        //http://msdn.microsoft.com/en-us/library/windows/desktop/dd162845(v=vs.85).aspx
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct PRINTER_INFO_2
        {
            /// <summary>
            /// Field order and types must match the native PRINTER_INFO_2 exactly, because
            /// sequential layout maps each field to its native slot; the string fields are
            /// marshalled as platform-width string pointers.
            /// </summary>
            [MarshalAsAttribute(UnmanagedType.LPTStr)]
            public string pServerName;
            [MarshalAsAttribute(UnmanagedType.LPTStr)]
            public string pPrinterName;
            [MarshalAsAttribute(UnmanagedType.LPTStr)]
            public string pShareName;
            [MarshalAsAttribute(UnmanagedType.LPTStr)]
            public string pPortName;
            [MarshalAsAttribute(UnmanagedType.LPTStr)]
            public string pDriverName;
            [MarshalAsAttribute(UnmanagedType.LPTStr)]
            public string pComment;
            [MarshalAsAttribute(UnmanagedType.LPTStr)]
            public string pLocation;
            /// <summary>
            /// The device mode stays a raw pointer and is not marshalled into a managed structure.
            /// </summary>
            public IntPtr pDevMode;
            [MarshalAsAttribute(UnmanagedType.LPTStr)]
            public string pSepFile;
            [MarshalAsAttribute(UnmanagedType.LPTStr)]
            public string pPrintProcessor;
            [MarshalAsAttribute(UnmanagedType.LPTStr)]
            public string pDatatype;
            [MarshalAsAttribute(UnmanagedType.LPTStr)]
            public string pParameters;
            public IntPtr pSecurityDescriptor;         
            public uint Attributes; 
            public uint Priority;
            public uint DefaultPriority;
            public uint StartTime;       
            public uint UntilTime;
            /// <summary>
            /// Holds a combination of the Status flag bits defined below.
            /// </summary>
            public uint Status;
            public uint cJobs;
            public uint AveragePPM;
        };

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct PRINTER_INFO_6
        {
            /// <summary>
            /// The only member, so this level carries nothing but the status bit mask.
            /// </summary>
            public uint Status;
        };

        /// <summary>
        /// Single-bit flags, one per condition, that combine with bitwise OR into a printer status
        /// value.
        /// </summary>
        public class Status
        {
            public const uint PAUSED = 0x00000001;
            public const uint ERROR = 0x00000002;
            public const uint PENDING_DELETION = 0x00000004;
            public const uint PAPER_JAM = 0x00000008;
            public const uint PAPER_OUT = 0x00000010;
            public const uint MANUAL_FEED = 0x00000020;
            public const uint PAPER_PROBLEM = 0x00000040;
            public const uint OFFLINE = 0x00000080;
            public const uint IO_ACTIVE = 0x00000100;
            public const uint BUSY = 0x00000200;
            public const uint PRINTING = 0x00000400;
            public const uint OUTPUT_BIN_FULL = 0x00000800;
            public const uint NOT_AVAILABLE = 0x00001000;
            public const uint WAITING = 0x00002000;
            public const uint PROCESSING = 0x00004000;
            public const uint INITIALIZING = 0x00008000;
            public const uint WARMING_UP = 0x00010000;
            public const uint TONER_LOW = 0x00020000;
            public const uint NO_TONER = 0x00040000;
            public const uint PAGE_PUNT = 0x00080000;
            public const uint USER_INTERVENTION = 0x00100000;
            public const uint OUT_OF_MEMORY = 0x00200000;
            public const uint DOOR_OPEN = 0x00400000;
            public const uint SERVER_UNKNOWN = 0x00800000;
            public const uint POWER_SAVE = 0x01000000;
        };

        /// <summary>
        /// Command values for SetPrinter at level 0; each wrapper passes one of them.
        /// </summary>
        private const UInt32 PRINTER_CONTROL_PAUSE = 1;
        private const UInt32 PRINTER_CONTROL_RESUME = 2;
        private const UInt32 PRINTER_CONTROL_PURGE = 3;
        private const UInt32 PRINTER_CONTROL_SET_STATUS = 4;
        #endregion

        #region wrappers
        /// <summary>
        /// Opens the printer, issues one SetPrinter command and closes the handle; each failing
        /// step throws through ThrowWin32Error.
        /// </summary>
        private static void OpenSetClosePrinter(string printerName, uint level, IntPtr ptr, uint command)
        {
            PRINTER_DEFAULTS Default = new PRINTER_DEFAULTS {
                DesiredAccess = 983052, pDatatype = IntPtr.Zero, pDevMode = IntPtr.Zero
            };

            IntPtr hPrinter;

            if (!OpenPrinter(printerName, out hPrinter, ref Default))
                ThrowWin32Error();
            // A zero handle is treated as failure even if OpenPrinter reported success.
            if (hPrinter == IntPtr.Zero)
                ThrowWin32Error();

            if (!SetPrinter(hPrinter, level, ptr, command))
                ThrowWin32Error(); 

            if (!ClosePrinter(hPrinter))
                ThrowWin32Error();
        }

        private static void ThrowWin32Error()
        {
            // Must run straight after the failing call, before any other call that sets the last
            // error.
            int error = Marshal.GetLastWin32Error();
            throw new Win32Exception(error);
        }

        public static void PausePrinter(string printerName)
        {
            OpenSetClosePrinter(printerName, 0, IntPtr.Zero, PRINTER_CONTROL_PAUSE);
        }

        public static void ResumePrinter(string printerName)
        {
            OpenSetClosePrinter(printerName, 0, IntPtr.Zero, PRINTER_CONTROL_RESUME);
        }

        public static void PurgePrinter(string printerName)
        {
            OpenSetClosePrinter(printerName, 0, IntPtr.Zero, PRINTER_CONTROL_PURGE);
        }

        public static void SetPrinterStatus(string printerName, uint status)
        {
            // For the set-status command the status value itself goes in the pointer argument, so
            // no buffer is allocated; a mask built from Status flags can be passed.
            OpenSetClosePrinter(printerName, 0, new IntPtr(status), PRINTER_CONTROL_SET_STATUS);
        }
        #endregion
    }
}
