using Microsoft.Win32;

using System.IO;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.DirectoryServices;
using System.Net;
using System.ServiceProcess;
using System.Text;
using System.Diagnostics;
using PSVCore;

namespace PSVCore.Web
{
	/// <summary>
	/// This class provides access to utitlities for managing Microsoft IIS.
	/// </summary>
	public sealed class IISUtil
	{
		private static class MetabaseFlags
		{
			public const Int32 MD_ACCESS_READ = 1;
			public const Int32 MD_ACCESS_WRITE = 2;
			public const Int32 MD_ACCESS_SCRIPT = 512;
			public const Int32 MD_AUTH_ANONYMOUS = 1;
			public const Int32 MD_AUTH_NT = 4;
		}

		private const string ServerName = "LocalHost";
		private const string DotNetRegKey = @"SOFTWARE\Microsoft\.NETFramework";
		private const string DefaultDotNetVersion = "2.0.50727";
		private static string DotNetVersion = "2.0";
		private static string _DotNetVersionPrefix = "2.0.50727";
		/// <summary>
		/// Runs during type initialization, so the folder is resolved for the 2.0.50727 prefix
		/// before any setter runs; an empty result means no matching folder was found or the lookup
		/// failed.
		/// </summary>
		private static string _DotNetDirectory = GetDotNetDirectory(_DotNetVersionPrefix);
		private const string IISRegKey = @"SOFTWARE\MICROSOFT\InetStp";
		private const string W3SVCRegKey = @"SYSTEM\CurrentControlSet\Services\W3SVC";
		private const string W3SVC = "W3SVC";
		private const string MSFTPSVC = "MSFTPSVC";
		private const string IIsWebServer = "IIsWebServer";
		private const string IIsFtpServer = "IIsFtpServer";
		private const string IIsWebVirtualDir = "IIsWebVirtualDir";
		private const string IIsFtpVirtualDir = "IIsFtpVirtualDir";
		private const string IIsWebDirectory = "IIsWebDirectory";
		private const string IIsWebFile = "IIsWebFile";
		private static bool? _IsWindowsAuthSupported = null;

		/// <summary>
		/// Gets the path to the .Net Directory.
		/// </summary>
		/// <value>The path to the .Net Directory.</value>
		public static string DotNetDirectory
		{
			get { return _DotNetDirectory; }
		}

		/// <summary>
		/// Stores and determines which version of .NET Framework to use.
		/// Setting this property also determines the path to the .Net Directory.
		/// </summary>
		private static string DotNetVersionPrefix
		{
			set
			{
				_DotNetVersionPrefix = value;
				// The folder is recomputed on every set, so DotNetDirectory always follows the
				// latest prefix; both RegisterAspNet paths and the registration checks depend on
				// this.
				_DotNetDirectory = GetDotNetDirectory(_DotNetVersionPrefix);
			}
		}

		/// <summary>
		/// Returns the path to the CLR directory.
		/// </summary>
		/// <param name="dotNetVersionPrefix">The version prefix to look for in the .Net Directories.</param>
		public static string GetDotNetDirectory(string dotNetVersionPrefix)
		{
			string dir = "";
			try
			{
				// The 32-bit registry view is read, so InstallRoot is the 32-bit framework root
				// even in a 64-bit process. The value is expected to end with a separator, because
				// the folder name is appended without one.
				string dotNetParentDir = (string) RegistryUtility.GetValue(RegistryUtility.RootKey.HKEY_LOCAL_MACHINE, IISUtil.DotNetRegKey, "InstallRoot", RegistryBitVersion.x86);
				DirectoryInfo dotNetParentDirInfo = new DirectoryInfo(dotNetParentDir);
				DirectoryInfo[] dotNetDirs = dotNetParentDirInfo.GetDirectories();
				// The loop stops at the first match in enumeration order. Because the prefix "4"
				// matches any folder name starting with "v4", the first such folder wins.
				for (int x = 0; dir.Length == 0 && x < dotNetDirs.Length; x++)
				{
					// IndexOf(...) == 0 is a starts-with test. For example, prefix "2.0.50727"
					// matches "v2.0.50727" but does not match "v1.1.4322".
					if (dotNetDirs[x].Name.IndexOf("v" + dotNetVersionPrefix) == 0)
					{
						dir = dotNetParentDir + dotNetDirs[x].Name;
					}
				}
			}
			catch
			{ }

			// Any failure (missing key, missing folder, access denied) is swallowed and returns
			// "". Callers treat an empty string as .NET not being installed.
			return dir;
		}

		/// <summary>
		/// Gets or sets whether or not .NET Framework 4.0 should be used instead of the .NET Framework 2.0
		/// </summary>
		public static bool UseDotNet40
		{
			get
			{
				return (DotNetVersion == "4.0");
			}
			set
			{
				// DotNetVersion and the prefix change together. The full "2.0.50727" is restored
				// for false, while true uses only "4", so any 4.x folder matches.
				DotNetVersion = (value) ? "4.0" : "2.0";
				DotNetVersionPrefix = (value) ? "4" : IISUtil.DefaultDotNetVersion;
			}
		}

		/// <summary>
		/// Gets the value of a property on a DirectoryEntry as a string.
		/// </summary>
		/// <param name="entry">The directory entry</param>
		/// <param name="propertyName">The name of the property to get.</param>
		private static string GetEntryPropertyValue(DirectoryEntry entry, string propertyName)
		{
			// This returns "" only when the collection itself is null. A present property with a
			// null Value would still fail at ToString.
			if (entry.Properties[propertyName] == null)
				return "";
			else
				return entry.Properties[propertyName].Value.ToString().Trim();
		}

		/// <summary>
		/// Stops a Service using a ServiceController object.
		/// </summary>
		/// <param name="serviceName">The name of the service to stop.</param>
		private static void StopService(string serviceName)
		{
			// Stopping a service that is not installed does nothing. StartService has no such
			// check, so starting a missing service fails in the ServiceController.
			if (ServiceControllerExtension.IsInstalled(serviceName))
			{
				ServiceController svc = new ServiceController(serviceName);
				// The Stop call waits 30 seconds for the Stopped state; if that time runs out, a
				// timeout exception reaches the caller.
				if (svc.Status != ServiceControllerStatus.Stopped)
					svc.Stop(TimeSpan.FromSeconds(30));
			}
		}

		/// <summary>
		/// Starts a Service using a ServiceController object.
		/// </summary>
		/// <param name="serviceName">The name of the service to start.</param>
		private static void StartService(string serviceName)
		{
			ServiceController svc = new ServiceController(serviceName);

			if (svc.Status != ServiceControllerStatus.Running)
				svc.Start(TimeSpan.FromSeconds(30));
		}

		/// <summary>
		/// Queries a Service using a ServiceController object.
		/// </summary>
		/// <param name="serviceName">The name of the service to query.</param>
		private static string GetServiceStatus(string serviceName)
		{
			if (ServiceControllerExtension.IsInstalled(serviceName))
			{
				ServiceController svc = new ServiceController(serviceName);
				return svc.Status.ToString();
			}

			return "Not Installed";
		}

		/// <summary>
		/// Stops the Windows Web Services associated with IIS web sites.
		/// </summary>
		public static void StopWebService()
		{
			StopService(W3SVC);
		}

		/// <summary>
		/// Starts the Windows Web Services associated with IIS web sites.
		/// </summary>
		public static void StartWebService()
		{
			StartService(W3SVC);
		}

		/// <summary>
		/// Queries the Windows Web Service status.
		/// </summary>
		public static string GetWebServiceStatus()
		{
			return GetServiceStatus(W3SVC);
		}

		/// <summary>
		/// Stops the Windows Web Services associated with FTP web sites.
		/// </summary>
		public static void StopFtpService()
		{
			StopService(MSFTPSVC);
		}

		/// <summary>
		/// Starts the Windows Web Services associated with FTP web sites.
		/// </summary>
		public static void StartFtpService()
		{
			StartService(MSFTPSVC);
		}

		/// <summary>
		/// Queries the Windows FTP Service status.
		/// </summary>
		public static string GetFtpServiceStatus()
		{
			return GetServiceStatus(MSFTPSVC);
		}

		/// <summary>
		/// Gets if IIS is installed.
		/// </summary>
		public static bool IsIISInstalled
		{
			get
			{
				bool retVal = false;
				// Only major version 6 goes to the IIS7 check. Any other major, including later
				// ones, falls through to the registry test.
				if ((Environment.OSVersion.Version.Major == 6))
				{
					// For IIS 7, check if the IIS role is installed
					retVal = IIS7Util.IsValidOSEdition() && IIS7Util.IsIIS7Configured;
				}
				else
				{
					// SYSTEM\CurrentControlSet\Services\W3SVC and InetStp are required regsitry keys to indicate
					// IIS integrity during install
					if (RegistryUtility.KeyContainsSubKey(RegistryUtility.RootKey.HKEY_LOCAL_MACHINE, IISRegKey, RegistryBitVersion.Default)
						&& RegistryUtility.KeyContainsSubKey(RegistryUtility.RootKey.HKEY_LOCAL_MACHINE, W3SVCRegKey, RegistryBitVersion.Default))
					{
						//InetStp has to contain a subkey "MajorVersion";
						retVal = RegistryUtility.SubKeyContainsValue(RegistryUtility.RootKey.HKEY_LOCAL_MACHINE, IISRegKey, "MajorVersion", RegistryBitVersion.Default);
					}
				}
				return retVal;
			}
		}

		/// <summary>
		/// Gets if FTP is installed.
		/// </summary>
		public static bool IsFtpInstalled
		{
			get
			{
				// FTP counts as installed only when IIS itself is detected, even if the MSFTPSVC
				// service exists.
				return IISUtil.IsIISInstalled && ServiceControllerExtension.IsInstalled(MSFTPSVC);
			}
		}

		/// <summary>
		/// Starts the specified IIS 5.0 site service.
		/// </summary>
		private static void StartSite(string serviceName, string siteId)
		{
			try
			{
				if (ServiceControllerExtension.IsInstalled(serviceName))
				{
					ServiceController svc = new ServiceController(serviceName);
					// The owning service must already be running. Sites are never started
					// implicitly by starting the service, and an installed but stopped service
					// gets the same message as a missing one.
					if (svc.Status != ServiceControllerStatus.Running)
						throw new InvalidOperationException("The site cannot be started because the IIS \"" + serviceName + "\" service is not installed or is not running.");
				}
				else
					throw new InvalidOperationException("The site cannot be started because the IIS \"" + serviceName + "\" service is not installed or is not running.");

				// GetSiteStatus returns strings rather than throwing. An error result such as
				// "Error Getting Site Status" does not equal "Running", so Start is still invoked.
				string curSiteStatus = IISUtil.GetSiteStatus(serviceName, siteId);

				if (curSiteStatus == "Running")
					return;

				using (DirectoryEntry w3svc = new DirectoryEntry("IIS://" + IISUtil.ServerName + "/" + serviceName + "/" + siteId))
				{
					w3svc.Invoke("Start", new object[0]);
				}
			}
			catch (Exception err)
			{
				// Invoke wraps the COM error in a TargetInvocationException, so the inner
				// exception is rethrown to show the real cause. Rethrowing with "throw err" resets
				// the stack trace.
				if (err.InnerException == null)
					throw err;
				else
					throw err.InnerException;
			}
		}

		/// <summary>
		/// Stops the IIS 5.0 Web Portal site.
		/// </summary>
		private static void StopSite(string serviceName, string siteId)
		{
			try
			{
				if (ServiceControllerExtension.IsInstalled(serviceName))
				{
					ServiceController svc = new ServiceController(serviceName);
					// This reuses the start wording: a service that is not running blocks stopping
					// too.
					if (svc.Status != ServiceControllerStatus.Running)
						throw new InvalidOperationException("The site cannot be started because the IIS \"" + serviceName + "\" service is not installed or is not running.");
				}
				else
					throw new InvalidOperationException("The site cannot be started because the IIS \"" + serviceName + "\" service is not installed or is not running.");

				string curSiteStatus = IISUtil.GetSiteStatus(serviceName, siteId);

				if (curSiteStatus == "Stopped")
					return;

				using (DirectoryEntry w3svc = new DirectoryEntry("IIS://" + IISUtil.ServerName + "/" + serviceName + "/" + siteId))
				{
					w3svc.Invoke("Stop", new object[0]);
				}
			}
			catch (Exception err)
			{
				if (err.InnerException == null)
					throw err;
				else
					throw err.InnerException;
			}
		}

		/// <summary>
		/// Gets the status of a specific site.
		/// </summary>
		private static string GetSiteStatus(string serviceName, string siteId)
		{
			string status = String.Empty;
			int iisSiteStatus;

			try
			{
				// On major 6 and later, web site status comes from IIS7Util. FTP sites, and web
				// sites on older versions, are read through the metabase Status value.
				if ((Environment.OSVersion.Version.Major >= 6) && (serviceName == W3SVC))
				{
					return IIS7Util.GetWebSiteStatus(siteId);
				}
				else
				{
					using (DirectoryEntry w3svc = new DirectoryEntry("IIS://" + IISUtil.ServerName + "/" + serviceName + "/" + siteId))
					{
						iisSiteStatus = (int)w3svc.InvokeGet("Status");
					}
					// Metabase server state codes: 1 = Starting through 7 = Continuing. Any other
					// value becomes "Unknown". StartSite and StopSite compare against these exact
					// strings.
					switch (iisSiteStatus)
					{
						case 1:
							status = "Starting";
							break;
						case 2:
							status = "Running";
							break;
						case 3:
							status = "Stopping";
							break;
						case 4:
							status = "Stopped";
							break;
						case 5:
							status = "Pausing";
							break;
						case 6:
							status = "Paused";
							break;
						case 7:
							status = "Continuing";
							break;
						default:
							status = "Unknown";
							break;
					}
				}

			}
			catch (Exception)
			{
				// Every failure, including a missing site or a non-int Status, is reported as a
				// status string instead of an exception.
				status = "Error Getting Site Status";
			}

			return status;
		}

		/// <summary>
		/// Starts the specified Web Site using the site identifier.
		/// </summary>
		/// <param name="siteId">Identifies the site.</param>
		public static void StartWebSite(string siteId)
		{
			StartSite(W3SVC, siteId);
		}

		/// <summary>
		/// Stops the specified Web Site using the site identifier.
		/// </summary>
		/// <param name="siteId">Identifies the site.</param>
		public static void StopWebSite(string siteId)
		{
			StopSite(W3SVC, siteId);
		}

		/// <summary>
		/// Gets the status of the specified web site using the site identifier.
		/// </summary>
		/// <param name="siteId">Identifies the site.</param>
		public static string GetWebSiteStatus(string siteId)
		{
			return GetSiteStatus(W3SVC, siteId);
		}

		/// <summary>
		/// Starts the specified FTP site using the site identifier.
		/// </summary>
		/// <param name="siteId">Identifies the site.</param>
		public static void StartFtpSite(string siteId)
		{
			StartSite(MSFTPSVC, siteId);
		}

		/// <summary>
		/// Stops the specified FTP site using the site identifier.
		/// </summary>
		/// <param name="siteId">Identifies the site.</param>
		public static void StopFtpSite(string siteId)
		{
			StopSite(MSFTPSVC, siteId);
		}

		/// <summary>
		/// Gets the status of the specified FTP site using the site identifer.
		/// </summary>
		/// <param name="siteId">Identifies the site.</param>
		public static string GetFtpSiteStatus(string siteId)
		{
			return GetSiteStatus(MSFTPSVC, siteId);
		}

		/// <summary>
		/// Indicates if the web site requires SSL.
		/// </summary>
		/// <param name="siteEntry">The web site entry.</param>
		private static bool IsSSLRequiredForWebSite(DirectoryEntry siteEntry)
		{
			try
			{
				bool sslRequired = false;
				// SSL counts as required only when a certificate store is configured and the
				// ROOT's AccessSSLFlags has bit 8 set. For example, flags 264 (256 | 8) means
				// required, and 256 alone means not required.
				if (IsSSLEnabledForWebSite(siteEntry))
				{
					using (DirectoryEntry siteRootEntry = new DirectoryEntry("IIS://" + IISUtil.ServerName + "/" + IISUtil.W3SVC + "/" + siteEntry.Name + "/ROOT"))
					{
						int accessSSLFlags = System.Convert.ToInt32(siteRootEntry.Properties["AccessSSLFlags"].Value);
						if ((accessSSLFlags & 8) > 0)
							sslRequired = true;
					}
				}
				return sslRequired;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Indicates if the web site has been configured for SSL.
		/// </summary>
		/// <param name="siteEntry">The web site entry.</param>
		private static bool IsSSLEnabledForWebSite(DirectoryEntry siteEntry)
		{
			try
			{
				// A missing or empty SSLStoreName, or a null Value, counts as no SSL configured.
				return (siteEntry.Properties["SSLStoreName"].Value.ToString().Trim().Length > 0);
			}
			catch
			{
				return false;
			}
		}

		private static IISWebSite GetWebSite(DirectoryEntry siteEntry)
		{
			try
			{
				// Get site id
				string siteId = siteEntry.Name;

				// Get name
				PropertyValueCollection scCol = siteEntry.Properties["ServerComment"];
				if (scCol == null)
					return null;
				string name = scCol.Value.ToString();

				// Get protocol
				WebProtocol protocol = IISUtil.IsSSLRequiredForWebSite(siteEntry) ? WebProtocol.HTTPS : WebProtocol.HTTP;

				// Get hostname
				IPAddress hostName = IPAddress.Loopback;

				// HTTPS sites are read from SecureBindings, which have the form "IP:port".
				// ServerBindings have the form "IP:port:host", so index 1 is the port in both
				// cases.
				string propName = protocol == WebProtocol.HTTPS ? "SecureBindings" : "ServerBindings";
				PropertyValueCollection serCol = siteEntry.Properties[propName];
				if (serCol == null)
					return null;
				// For example, ":80:" splits into {"", "80", ""}, which gives port 80. The empty
				// IP leaves hostName at the loopback address.
				string[] serverBindings = serCol.Value.ToString().Split(':');
				if (serverBindings.Length < 2)
					return null;

				// Get the port.
				ushort port = ushort.Parse(serverBindings[1]);

				// Get the host address if non-SSL site.
				if (protocol == WebProtocol.HTTP)
					IPAddress.TryParse(serverBindings[0], out hostName);

				// Create web site object.
				return new IISWebSite(siteId, name, hostName, protocol, port);
			}
			catch (Exception err)
			{
				TraceUtil.LogError(err);
				// Any parse failure, such as a port outside the ushort range, is logged and the
				// site is skipped, not thrown.
				return null;
			}
		}

		/// <summary>
		/// Gets IIS web site data for the given site id.
		/// </summary>
		public static IISWebSite GetWebSite(string siteId)
		{
			try
			{
				string entryPath = "IIS://localhost/W3SVC/" + siteId;
				if (DirectoryEntry.Exists(entryPath))
				{
					using (DirectoryEntry siteEntry = new DirectoryEntry(entryPath))
					{
						return GetWebSite(siteEntry);
					}
				}
				return null;
			}
			catch (Exception err)
			{
				TraceUtil.LogError(err);
				return null;
			}
		}

		/// <summary>
		/// Gets the list of web sites configured in IIS.
		/// </summary>
		public static IEnumerable<IISWebSite> GetWebSites()
		{
			using (DirectoryEntry webServerEntry = new DirectoryEntry("IIS://" + IISUtil.ServerName + "/w3svc"))
			{
				// Each child is closed after it is used, even when the enumeration stops early.
				// Children that are not web servers, such as Filters or AppPools, are skipped.
				foreach (DirectoryEntry siteEntry in webServerEntry.Children)
				{
					try
					{
						if (siteEntry.SchemaClassName == IIsWebServer)
						{
							var tmpIisWebSite = GetWebSite(siteEntry);
							// Sites whose bindings cannot be read are left out rather than ending
							// the enumeration.
							if (tmpIisWebSite != null)
								yield return tmpIisWebSite;
						}
					}
					finally
					{
						siteEntry.Close();
					}
				}
			}
		}

		/// <summary>
		/// Unlike GetWebSite, nothing here is caught. A missing property or a port that cannot be
		/// parsed throws to the caller.
		/// </summary>
		private static IISFtpSite GetFtpSite(DirectoryEntry siteEntry)
		{
			// Get site id
			string siteId = siteEntry.Name;

			// Get name
			string name = siteEntry.Properties["ServerComment"].Value.ToString();

			// Get hostname
			string[] serverBindings = siteEntry.Properties["ServerBindings"].Value.ToString().Split(':');
			// An empty bound IP, as in ":21:", falls back to "localhost".
			string hostName = !string.IsNullOrEmpty(serverBindings[0]) ? serverBindings[0] : "localhost";

			// Get the port.				
			ushort port = ushort.Parse(serverBindings[1]);

			// Create FTP site object.
			return new IISFtpSite(siteId, name, hostName, port);

		}

		/// <summary>
		/// Gets IIS FTP site data for the given site id.
		/// </summary>
		public static IISFtpSite GetFtpSite(string siteId)
		{
			string entryPath = @"IIS://" + ServerName + "/MSFTPSVC/" + siteId;
			if (DirectoryEntry.Exists(entryPath))
			{
				using (DirectoryEntry siteEntry = new DirectoryEntry(entryPath))
				{
					return GetFtpSite(siteEntry);
				}
			}
			return null;
		}

		/// <summary>
		/// Gets the list of FTP sites configured in IIS.
		/// </summary>
		public static IEnumerable<IISFtpSite> GetFtpSites()
		{
			using (DirectoryEntry webServerEntry = new DirectoryEntry(@"IIS://" + IISUtil.ServerName + "/MSFTPSVC"))
			{
				foreach (DirectoryEntry siteEntry in webServerEntry.Children)
				{
					try
					{
						if (siteEntry.SchemaClassName == IIsFtpServer)
							yield return GetFtpSite(siteEntry);
					}
					finally
					{
						siteEntry.Close();
					}
				}
			}
		}

		/// <summary>
		/// Deletes the Web Virtual Directory.
		/// </summary>
		public static void DeleteWebVirDir(string siteID, string virDirName)
		{
			try
			{
				// Every failure, including a missing site or folder, is swallowed, so the delete
				// is best effort and silent. If an error occurs, rootEntry is not closed.
				DirectoryEntry rootEntry = new DirectoryEntry("IIS://" + ServerName + "/" + W3SVC + "/" + siteID + "/ROOT");

				DirectoryEntry childEntry = rootEntry.Children.Find(virDirName, "IISWebVirtualDir");
				rootEntry.Children.Remove(childEntry);
				rootEntry.CommitChanges();
				rootEntry.Close();
			}
			catch
			{ }
		}

		/// <summary>
		/// Deletes the FTP Virtual Directory.
		/// </summary>
		public static void DeleteFtpVirDir(string siteID, string virDirName)
		{
			try
			{
				DirectoryEntry rootEntry = new DirectoryEntry("IIS://" + ServerName + "/" + MSFTPSVC + "/" + siteID + "/ROOT");

				DirectoryEntry childEntry = rootEntry.Children.Find(virDirName, IIsFtpVirtualDir);
				rootEntry.Children.Remove(childEntry);
				rootEntry.CommitChanges();
				rootEntry.Close();
			}
			catch
			{ }
		}

		/// <summary>
		/// Determines if a IIS Web site specific virtual directory still exists.
		/// Returns TRUE if it exists, otherwise FALSE.
		/// </summary>
		public static bool WebVirDirExists(string siteId, string virDirName)
		{
			// A null or empty id or name returns false, so SaveWebVirDir treats the folder as new.
			if (string.IsNullOrEmpty(siteId) || string.IsNullOrEmpty(virDirName))
				return false;

			try
			{
				return DirectoryEntry.Exists("IIS://" + ServerName + "/" + W3SVC + "/" + siteId + "/ROOT/" + virDirName);
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Determines if a IIS FTP Site specific virtual directory still exists.
		/// Returns TRUE if it exists, otherwise FALSE.
		/// </summary>
		public static bool FtpVirDirExists(string siteId, string virDirName)
		{
			if (string.IsNullOrEmpty(siteId) || string.IsNullOrEmpty(virDirName))
				return false;

			try
			{
				return DirectoryEntry.Exists("IIS://" + ServerName + "/" + MSFTPSVC + "/" + siteId + "/ROOT/" + virDirName);
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Gets the authentication type as Windows Authentication or Anonymous
		/// </summary>
		public static WebAuthenticationType GetVirDirAuthType(string siteId, string virDirName)
		{
			try
			{
				WebAuthenticationType retVal = WebAuthenticationType.Anonymous;

				string virDirPath = "IIS://" + ServerName + "/" + W3SVC + "/" + siteId + "/ROOT/" + virDirName;
				DirectoryEntry entry = DirectoryEntry.Exists(virDirPath) ? new DirectoryEntry(virDirPath) : null;

				if (entry != null)
				{
					try
					{
						int authFlags = Int32.Parse(entry.Properties["AuthFlags"].Value.ToString());
						// Windows authentication means anonymous (bit 1) is clear and NT (bit 4)
						// is set. For example, 4 means Windows, while 5 or 1 means Anonymous.
						if ((authFlags & 1) == 0 && (authFlags & 4) > 0)
							retVal = WebAuthenticationType.WindowsAuthentication;
					}
					finally
					{
						entry.Close();
					}
				}
				return retVal;
			}
			catch
			{
				// Any failure, including a malformed AuthFlags value, reports Anonymous.
				return WebAuthenticationType.Anonymous;
			}
		}

		/// <summary>
		/// Gets a child entry.
		/// </summary>
		private static DirectoryEntry GetChildEntry(DirectoryEntry parent, string name, string schemaClassName)
		{
			try
			{
				return parent.Children.Find(name, schemaClassName);
			}
			catch
			{
				return parent.Children.Add(name, schemaClassName);
			}
		}

		/// <summary>
		/// Creates a Windows Authentication Web Virtual Directory
		/// </summary>
		public static void SaveWebVirDir(string siteID, string virDirName, string targetDirectory, WebAuthenticationType authType)
		{
			// This must be checked before GetChildEntry adds the child, or every folder would look
			// existing and AppCreate would never run.
			bool isNewVirDir = !WebVirDirExists(siteID, virDirName);

			using (DirectoryEntry rootEntry = new DirectoryEntry("IIS://" + ServerName + "/" + W3SVC + "/" + siteID + "/ROOT"))
			{
				using (DirectoryEntry childEntry = GetChildEntry(rootEntry, virDirName, "IISWebVirtualDir"))
				{
					// Read | Script = 1 | 512 = 513, which allows scripts to run but not write
					// access.
					childEntry.Properties["AccessFlags"][0] = IISUtil.MetabaseFlags.MD_ACCESS_READ | IISUtil.MetabaseFlags.MD_ACCESS_SCRIPT;
					// Insert(0) puts the target at the head of the Path values. For an existing
					// folder, the old path may remain after it.
					childEntry.Properties["Path"].Insert(0, targetDirectory);

					// The child is committed before the parent so the new key exists in the
					// metabase. AppCreate(true) makes it an in-process application only on first
					// creation.
					childEntry.CommitChanges();
					rootEntry.CommitChanges();

					if (isNewVirDir)
						childEntry.Invoke("AppCreate", new object[] { true });
				}
			}

			try
			{
				using (DirectoryEntry entry = new DirectoryEntry("IIS://" + ServerName + "/" + W3SVC + "/" + siteID + "/ROOT/" + virDirName))
				{
					// The Windows setting is NT only (4). Anonymous is 1 | 4 = 5, which
					// GetVirDirAuthType reads back as Anonymous because bit 1 is set.
					entry.Properties["AuthFlags"].Value = (authType == WebAuthenticationType.WindowsAuthentication) ? IISUtil.MetabaseFlags.MD_AUTH_NT : IISUtil.MetabaseFlags.MD_AUTH_ANONYMOUS | IISUtil.MetabaseFlags.MD_AUTH_NT;
					entry.CommitChanges();
				}
			}
			catch (Exception err)
			{
				throw new ApplicationException("Unable to set virtual directory '" + virDirName + "' authentication type to Windows Authentication.", err);
			}

			// Configure Application Pool if and this is a new virtual dirirectory
			if (isNewVirDir && (Environment.OSVersion.Version.Major >= 6))
			{
				IIS7Util.ConfigureAppPool(virDirName);
			}
		}

		/// <summary>
		/// Creates a FTP Virtual Directory
		/// </summary>
		public static void SaveFtpVirDir(string siteID, string virDirName, string targetDirectory)
		{
			using (DirectoryEntry rootEntry = new DirectoryEntry("IIS://" + ServerName + "/" + MSFTPSVC + "/" + siteID + "/ROOT"))
			{
				using (DirectoryEntry childEntry = GetChildEntry(rootEntry, virDirName, IIsFtpVirtualDir))
				{
					// FTP folders get Read | Write = 1 | 2 = 3. No application is created for FTP.
					childEntry.Properties["AccessFlags"][0] = IISUtil.MetabaseFlags.MD_ACCESS_READ | IISUtil.MetabaseFlags.MD_ACCESS_WRITE;
					childEntry.Properties["Path"].Insert(0, targetDirectory);

					childEntry.CommitChanges();
					rootEntry.CommitChanges();
				}
			}
		}

		/// <summary>
		/// Unloads the IIS application associated to the web virtual directory.  Needed to ensure
		/// no file locks remain prior to an uninstall.
		/// </summary>
		public static void UnloadWebVirDirApp(string siteId, string virDirName)
		{
			using (DirectoryEntry rootEntry = new DirectoryEntry("IIS://" + ServerName + "/" + W3SVC + "/" + siteId + "/ROOT"))
			{
				// Find throws if the folder is missing, so unloading a folder that is not there
				// fails.
				using (DirectoryEntry childEntry = rootEntry.Children.Find(virDirName, IIsWebVirtualDir))
				{
					childEntry.Invoke("AppUnload", new object[] { true });
					childEntry.CommitChanges();
					rootEntry.CommitChanges();
				}
			}
		}

		/// <summary>
		/// Assigns Anonymous Authentication to the web file with the specified relative path.
		/// </summary>
		public static void SetAnonymousAccessForWebFile(string relativePath, string webFileName)
		{
			DirectoryEntry entry = null;

			try
			{
				// Try using existing entry
				entry = new DirectoryEntry(relativePath + "/" + webFileName);
				entry.Properties["AuthFlags"].Value = IISUtil.MetabaseFlags.MD_AUTH_ANONYMOUS | IISUtil.MetabaseFlags.MD_AUTH_NT;
				entry.CommitChanges();
			}
			catch
			{
				// Create new entry
				entry = new DirectoryEntry(relativePath);
				// The first entry is replaced here without being closed, and only the new file
				// entry is closed in the finally block.
				entry = entry.Children.Add(webFileName, IIsWebFile);
				// The new file node is committed before AuthFlags is set, so the property is
				// written to an existing key.
				entry.CommitChanges();
				entry.Properties["AuthFlags"].Value = IISUtil.MetabaseFlags.MD_AUTH_ANONYMOUS | IISUtil.MetabaseFlags.MD_AUTH_NT;
				entry.CommitChanges();
			}
			finally
			{
				if (entry != null)
					entry.Close();
			}
		}

		/// <summary>
		/// Configures the specific web directory as read only.
		/// </summary>
		public static void SetReadOnlyForWebDir(string relativeParentPath, string webDir)
		{
			// Child entry must be created first.
			using (DirectoryEntry parentEntry = new DirectoryEntry(relativeParentPath))
			{
				using (DirectoryEntry childEntry = GetChildEntry(parentEntry, webDir, IIsWebDirectory)) 
				{
					// Ensure child is created prior to setting properties.
					childEntry.CommitChanges();
				}
			}

			// Set properties
			using (DirectoryEntry entry = new DirectoryEntry(relativeParentPath + @"/" + webDir))
			{
				// Read only (1): script and write access are removed at this directory.
				entry.Properties["AccessFlags"][0] = IISUtil.MetabaseFlags.MD_ACCESS_READ;
				entry.CommitChanges();
			}
		}

		/// <summary>
		/// Creates a local user.
		/// </summary>
		public static void CreateUser(string userName, string password, string description)
		{
			DirectoryEntry entry = null;
			DirectoryEntry user = null;
			DirectoryEntry grp = null;

			try
			{
				entry = new DirectoryEntry(@"WinNT://" + Environment.MachineName + ",computer");

				try
				{
					// An existing user is reused, so this call also resets the password and
					// description of an account that already exists.
					user = entry.Children.Find(userName, "user");
				}
				catch
				{
					user = entry.Children.Add(userName, "user");
				}
				user.Invoke("SetPassword", new object[] { password });
				user.Invoke("Put", new object[] { "Description", description });
				user.CommitChanges();

				// Find throws rather than returning null when the group is missing, so the null
				// check never applies.
				grp = entry.Children.Find("Users", "group");
				if (grp != null && !(bool)grp.Invoke("IsMember", new object[] { user.Path.ToString() }))
					grp.Invoke("Add", new object[] { user.Path.ToString() });
			}
			finally
			{
				if (grp != null)
					grp.Close();
				if (user != null)
					user.Close();
				if (entry != null)
					entry.Close();
			}
		}

		/// <summary>
		/// Deletes a local user.
		/// </summary>
		public static void DeleteUser(string userName)
		{
			DirectoryEntry entry = null;

			try
			{
				entry = new DirectoryEntry(@"WinNT://" + Environment.MachineName + ",computer");
				// Find throws if the user does not exist. If the entry constructor threw, entry
				// would still be null when Close is called in the finally block.
				DirectoryEntry user = entry.Children.Find(userName, "user");
				entry.Children.Remove(user);
			}
			finally
			{
				entry.Close();
			}
		}

		/// <summary>
		/// Registers ASP.Net as a service to the IIS Web Site.
		/// </summary>
		public static void RegisterAspNet(string siteId, string virDirName)
		{
			// Assure .NET has been installed.
			if (string.IsNullOrEmpty(IISUtil.DotNetDirectory))
				throw new DirectoryNotFoundException("Unable to locate the .NET installation folder.  The .NET Framework 2.0 must be installed and configured properly.");

			using (Process dotNetProc = new Process())
			{
				dotNetProc.StartInfo.FileName = IISUtil.DotNetDirectory + @"\aspnet_regiis.exe";
				// -ir installs ASP.NET without changing existing script maps, and -enable enables
				// it. This must run before -s maps the folder.
				dotNetProc.StartInfo.Arguments = @"-ir -enable";
				dotNetProc.StartInfo.CreateNoWindow = true;
				dotNetProc.StartInfo.UseShellExecute = false;
				dotNetProc.Start();

				// Exit codes are not checked, so a failed aspnet_regiis run goes unnoticed.
				dotNetProc.WaitForExit();
			}

			// Register APS.Net with IIS
			using (Process dotNetProc = new Process())
			{
				dotNetProc.StartInfo.FileName = IISUtil.DotNetDirectory + @"\aspnet_regiis.exe";
				// -s sets the script maps for this folder path and the paths below it to the
				// selected framework version.
				dotNetProc.StartInfo.Arguments = @"-s W3SVC/" + siteId + "/ROOT/" + virDirName;
				dotNetProc.StartInfo.CreateNoWindow = true;
				dotNetProc.StartInfo.UseShellExecute = false;
				dotNetProc.Start();

				dotNetProc.WaitForExit();
			}
		}

		/// <summary>
		/// Indicates if ASP.Net has been registered as a service to IIS.
		/// </summary>
		public static bool IsAspNetRegisteredWithIIS()
		{
			try
			{
				if (string.IsNullOrEmpty(IISUtil.DotNetDirectory))
					throw new DirectoryNotFoundException("Unable to locate the .NET installation folder.  The .NET Framework must be installed and configured properly.");

				using (Process dotNetProc = new Process())
				{
					dotNetProc.StartInfo.FileName = IISUtil.DotNetDirectory + @"\aspnet_regiis.exe";
					dotNetProc.StartInfo.Arguments = @"-lv";
					dotNetProc.StartInfo.CreateNoWindow = true;
					dotNetProc.StartInfo.UseShellExecute = false;
					dotNetProc.StartInfo.RedirectStandardOutput = true;
					dotNetProc.Start();

					// Waiting before reading can deadlock if -lv output fills the pipe buffer; the
					// output is short in practice.
					dotNetProc.WaitForExit();
					while (!dotNetProc.StandardOutput.EndOfStream)
					{
						// -lv lines begin with the version, so with UseDotNet40 the prefix "4"
						// matches any 4.x line.
						if (dotNetProc.StandardOutput.ReadLine().StartsWith(IISUtil._DotNetVersionPrefix))
							return true;
					}
				}
			}
			catch
			{}
			return false;
		}

		/// <summary>
		/// Registers ASP.Net to the IIS Web Service without updating an Virtual Directory.
		/// </summary>
		public static void RegisterAspNetWithIIS()
		{
			if (string.IsNullOrEmpty(IISUtil.DotNetDirectory))
				throw new DirectoryNotFoundException("Unable to locate the .NET installation folder.  The .NET Framework must be installed and configured properly.");

			using (Process dotNetProc = new Process())
			{
				dotNetProc.StartInfo.FileName = IISUtil.DotNetDirectory + @"\aspnet_regiis.exe";
				dotNetProc.StartInfo.Arguments = @"-ir -enable";
				dotNetProc.StartInfo.CreateNoWindow = true;
				dotNetProc.StartInfo.UseShellExecute = false;
				dotNetProc.Start();

				dotNetProc.WaitForExit();
			}
		}

		/// <summary>
		/// Indicates if ASP.Net has been registered to a IIS web site.
		/// </summary>
		public static bool IsAspNetRegisteredWithVirDir(string siteId, string virDirName)
		{
			using (DirectoryEntry entry = new DirectoryEntry("IIS://" + ServerName + "/" + W3SVC + "/" + siteId + "/ROOT/" + virDirName))
			{
				foreach (string value in entry.Properties["ScriptMaps"])
				{
					// An .aspx script map pointing into a folder with "v" plus the prefix (for
					// example "v2.0.50727") counts as registered for the selected version.
					if (value.StartsWith(".aspx") && value.IndexOf("v" + _DotNetVersionPrefix) != -1)
					{
						return true;
					}
				}
			}

			return false;
		}
		
		/// <summary>
		/// Registers ASP.Net to the IIS Web Site.
		/// </summary>
		public static void RegisterAspNetWithVirDir(string siteId, string virDirName)
		{
			// ensure .NET Framework is installed with IIS
			RegisterAspNetWithIIS();

			// Assure .NET has been installed.
			if (string.IsNullOrEmpty(IISUtil.DotNetDirectory))
				throw new DirectoryNotFoundException("Unable to locate the .NET installation folder.  The .NET Framework must be installed and configured properly.");

			// Register APS.Net with IIS
			using (Process dotNetProc = new Process())
			{
				dotNetProc.StartInfo.FileName = IISUtil.DotNetDirectory + @"\aspnet_regiis.exe";
				dotNetProc.StartInfo.Arguments = @"-s W3SVC/" + siteId + "/ROOT/" + virDirName;
				dotNetProc.StartInfo.CreateNoWindow = true;
				dotNetProc.StartInfo.UseShellExecute = false;
				dotNetProc.Start();

				dotNetProc.WaitForExit();
			}
		}

		/// <summary>
		/// Enables the IIS feature
		/// </summary>
		public static string EnableFeature(string featureName)
		{
			StringBuilder buffer = new StringBuilder();
			try
			{
				using (Process dismProc = new Process())
				{
					// /all also enables the parent features the named feature depends on, and
					// /online targets the running OS.
					string arguments = String.Format(@"/online /Enable-Feature /all /FeatureName:{0}", featureName);
					dismProc.StartInfo.FileName = Environment.SystemDirectory + @"\Dism.exe";
					dismProc.StartInfo.Arguments = arguments;
					dismProc.StartInfo.CreateNoWindow = true;
					dismProc.StartInfo.UseShellExecute = false;
					dismProc.StartInfo.RedirectStandardOutput = true;
					dismProc.Start();
					// Output is read before WaitForExit so a large output cannot stall. All errors are
					// swallowed, so an empty string also means DISM could not be run.
					buffer.Append(dismProc.StandardOutput.ReadToEnd());
					dismProc.WaitForExit();
				}
			}
			catch { } // swallow

			return buffer.ToString();
		}

		/// <summary>
		/// IIS5 - Indicates if Windows Authentication is recommended
		/// IIS6 and IIS7 always supports Windows Authentication.
		/// </summary>
		public static bool IsWindowsAuthSupported
		{
			get
			{
				// The result is computed once and cached for the life of the process.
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

		/// <summary>
		/// Indicates if IIS can be configured on the current OS.
		/// This condition is met if we are running Vista (or higher) and the os edition is one that contains IIS.
		/// </summary>
		public static bool CanConfigureIIS
		{
			get
			{
				// This requires major version 6 or later and an edition that includes IIS.
				return ((Environment.OSVersion.Version.Major >= 6) && IIS7Util.IsValidOSEdition());
			}
		}
	}
}
