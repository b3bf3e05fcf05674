// Stand-in, for PkgMgr only, for the one member of 002's PSVCore.Web.IISUtil that MainForm calls,
// with IIS7Util, the IIS 7 administration that it asks: 002_PSVCore/src/PeldaDex/Web/IISUtil.cs
// does not compile yet (it needs TraceUtil and the database layer). 007_PkgMgr/PkgMgr.csproj
// compiles this file only while that file is listed in build/not-built.txt.
using System;
using System.Runtime.InteropServices;

namespace PSVCore.Web
{
	internal sealed class IISUtil
	{
		private static bool? _IsWindowsAuthSupported = null;

		/// <summary>
		/// IIS5 - Indicates if Windows Authentication is recommended
		/// IIS6 and IIS7 always supports Windows Authentication.
		/// </summary>
		public static bool IsWindowsAuthSupported
		{
			get
			{
				if (!_IsWindowsAuthSupported.HasValue)
				{
					if (Environment.OSVersion.Version.Major < 6)
						_IsWindowsAuthSupported = true;
					else
						_IsWindowsAuthSupported = IIS7Util.IsWindowsAuthSupported();
				}
				return _IsWindowsAuthSupported.Value;
			}
		}
	}

	internal static class IIS7Util
	{
		[DllImport("Kernel32.dll", CharSet = CharSet.Unicode)]
		private static extern bool GetProductInfo(int osMajorVersion, int osMinorVersion, int spMajorVersion,
			int spMinorVersion, out uint edition);

		/// <summary>
		/// IIS 7's Windows Authentication is missing from the home and starter editions
		/// (PRODUCT_HOME_BASIC, PRODUCT_HOME_PREMIUM, PRODUCT_HOME_BASIC_N, PRODUCT_STARTER).
		/// </summary>
		public static bool IsWindowsAuthSupported()
		{
			uint edition;
			GetProductInfo(Environment.OSVersion.Version.Major, Environment.OSVersion.Version.Minor, 0, 0, out edition);
			return edition != 0x02 && edition != 0x03 && edition != 0x05 && edition != 0x0B;
		}
	}
}
