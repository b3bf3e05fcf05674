/*
 * Adds a ProductType extension to OperatingSystem. It asks the Win32 GetVersionEx call for the
 * extended version structure and returns that structure's product-type byte as an OSProductType.
 * The struct mirrors OSVERSIONINFOEXW field for field in sequential Unicode layout, and its size
 * must be set before the call.
 */
using System.Runtime.InteropServices;

namespace System
{
    static public class OperatingSystemExtension
    {
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct OSVERSIONINFOEX
        {
            public int dwOSVersionInfoSize;
            public int dwMajorVersion;
            public int dwMinorVersion;
            public int dwBuildNumber;
            public int dwPlatformId;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string szCSDVersion;
            public short wServicePackMajor;
            public short wServicePackMinor;
            public short wSuiteMask;
            public byte wProductType;
            public byte wReserved;
        }

        [DllImport("Kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern bool GetVersionEx(ref OSVERSIONINFOEX osVersionInfo);

        /// <summary>
        /// Gets the product type (workstation, domain controller or server) of the operating system.
        /// </summary>
        public static OSProductType ProductType(this OperatingSystem os)
        {
            OSVERSIONINFOEX info = new OSVERSIONINFOEX();
            // GetVersionEx reads this size to tell the extended structure from the basic one, and
            // fails without it.
            info.dwOSVersionInfoSize = Marshal.SizeOf(typeof(OSVERSIONINFOEX));
            GetVersionEx(ref info);
            return (OSProductType)info.wProductType;
        }
    }
}
