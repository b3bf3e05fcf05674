using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.IO;
using System.Net.NetworkInformation;
using System.Net;
using System.Web;
using OBTAVEL.Common;
using OBTAVEL.Common.Web;
using OBTAVEL.Common.Database;
using PSVCore;
using PSVCore.Common;
using PSVCore.Web;
using NetUtil = PSVCore.Common.NetUtil;



namespace OBTAVEL.Web
{
	/// <summary>
	/// Shared page logic for the IP configuration screens; the public fields are per-request state
	/// that methods set and later read, so the order of calls within one request matters.
	/// </summary>
	public class ConfigIPBase : PageBase4
	{
		/// <summary>
		/// Set from the checkbox in FixManyGatewayAndSubnet; when true, no device is skipped from
		/// the log or treated as already configured, so every address is written to again.
		/// </summary>
		bool bSetNameLocationContact = false;
		public string modelName;
		public string macAddress;
		public string defaultPassword;
		/// <summary>
		/// Set by GetModelAndMacAddress for B4600 devices: true when the MAC address was found only
		/// in /netsum.htm rather than /status.htm. GetGatewayAndSubnet passes it on to
		/// VelrotroWebStaticIP.
		/// </summary>
		private bool isOldB4600;
		/// <summary>
		/// Device name, location, contact and asset values that SetGatewayAndSubnet1 copies onto
		/// the device object before writing; filled by PrepareNameLocationContact in batch runs or
		/// from posted fields in SetGatewayAndSubnet.
		/// </summary>
		public string valueName;
		public string valueLocation;
		public string valueContact;
		public string valueAsset;

		/// <summary>
		/// Renders the batch form and, if one of its three submit buttons was posted, runs that
		/// action. bSubmitted is passed to every input helper, so the helpers know whether the form
		/// is being reposted or shown for the first time.
		/// </summary>
		private void FixManyGatewayAndSubnet()
		{
			bool bFixGatewaysAndSubnets = bq("cmdFixGatewaysAndSubnets");
			bool bShowLog = bq("cmdShowLog");
			bool bShowStatus = bq("cmdShowStatus");
			bool bSubmitted = bFixGatewaysAndSubnets || bShowLog || bShowStatus;

			wp();
			string csvFilePath = qwInput("Addresses CSV file path", "csvFilePath", bSubmitted, PsvConfig.Read(DDK.CSV_Files), 60);
			wp();
			string otherPassword = qwInput("Non-default Password", "password", bSubmitted, null, 20);
			w("(to try when default password fails)");
			wp();
			// The mask and gateway inputs are not read here; FixGatewasAndSubnet reads them again
			// from the request by the same names, "sSubnetMask" and "sDefaultGatewayInSubnet",
			// with the same defaults.
			qwInput("Subnet Mask", "sSubnetMask", bSubmitted, "255.255.255.192", 20);
			qwInput("Default Gateway in Subnet", "sDefaultGatewayInSubnet", bSubmitted, "1", 2);
			wp();
			bool bSkipConfigured = qwCheckbox("SkipConfigured", "Skip Configured", bSubmitted, true);
			bool bSkipFailed = qwCheckbox("SkipFailed", "Skip Failed", bSubmitted, false);
			bSetNameLocationContact = qwCheckbox("SetNameLocationContact", "Set Name,Location,Contact", bSubmitted, false);
			wp();
			wSubmit("cmdFixGatewaysAndSubnets", "Fix Gateways and Subnets");
			wSubmit("cmdShowLog", "Show Log");
			wSubmit("cmdShowStatus", "Show Latest Log by Address");
			// Only one action runs per post, checked in this order: fix, then full log, then
			// latest status by address.
			if (bFixGatewaysAndSubnets)
			{
				FixGatewaysAndSubnets(csvFilePath, otherPassword, bSkipConfigured, bSkipFailed);
				return;
			}
			if (bShowLog)
			{
				ShowLog();
				return;
			}
			if (bShowStatus)
			{
				ShowLatestLog(csvFilePath, bSkipConfigured, bSkipFailed);
			}
		}

		/// <summary>
		/// One parsed log line, keyed by address in LoadLog; model and password stay null when the
		/// line has fewer than five fields.
		/// </summary>
		class LogItem
		{
			public string status;
			public string datetime;
			public string model;
			public string password;
		}
		/// <summary>
		/// Walks every valid address from the CSV, skips those the previous log marks as done or
		/// failed when asked, fixes the rest one by one, and appends each result to the log as
		/// datetime,address,status,model,password.
		/// </summary>
		void FixGatewaysAndSubnets(string csvFilePath, string password, bool bSkipConfigured, bool bSkipFailed)
		{
			wTag("h3", "Inspecting and fixing IP configuration of print devices. To stop click on 'X' in Web Browser");
			DateTime start = DateTime.Now;
			List<List<string>> sAddresses = LoadAddresses(csvFilePath);
			int countOfAttempts = 0;
			int countAddresses = sAddresses.Count;
			int countFixed = 0;
			int countFailed = 0;
			// Loaded before the log file is opened for appending, so the skip decisions use only
			// results from earlier runs, not lines written during this run.
			SortedDictionary<string, LogItem> logAddress2Item = LoadLog();
			using (StreamWriter swLog = new StreamWriter(LogFile, true))
			{
				foreach (List<string> item in sAddresses)
				{
					string address = item[0];
					// Lets the user stop a long run by closing the browser; the exception ends the
					// loop, but every line already written stays in the log because each one is
					// flushed.
					if (!Response.IsClientConnected)
					{
						throw new ApplicationException("Canceled from Web Browsers");
					}
					countOfAttempts++;
					LogItem logItem = logAddress2Item.ContainsKey(address)? logAddress2Item[address] : null;
					// A device is skipped only when it has a log entry, naming is not being set,
					// and either "Skip Configured" is on and its last status was "OK", or "Skip
					// Failed" is on and its last status was anything else. Addresses with no log
					// entry are always tried.
					if (logItem != null && !bSetNameLocationContact && ((bSkipConfigured && logItem.status == "OK") || (bSkipFailed && logItem.status != "OK")))
					{
						continue;
					}
					w("<hr>" + countOfAttempts + '/' + countAddresses + ' ' + DateTimeUtil.ElapesedTime(start) + " Inspect and fix: " + address + ' ');
					if (bSetNameLocationContact)
					{
						PrepareNameLocationContact(item, address);
					}
					string password1;
					// Returns null on success or an error text; password1 receives the password
					// the device accepted, or stays null when nothing was written.
					var sFixResult = FixGatewasAndSubnet(address, password, ref countFixed, out password1);
					if (sFixResult != null)
					{
						countFailed++;
						wError(sFixResult);
					}
					string status = sFixResult == null ? "OK" : sFixResult;
					// modelName is the field filled during this device's lookup;
					// FixGatewasAndSubnet resets it first, so a failed lookup logs an empty model
					// instead of the previous device's one.
					swLog.WriteLine(DateTimeUtil.NowDateTime() + ',' + address + ',' + status + ',' + modelName + ',' + password1);
					// Flushing after each device keeps the log complete up to the last device
					// handled if the run is cancelled or throws.
					swLog.Flush();
				}//foreach
			}//using
			w("<hr>Done. Total Time: " + DateTimeUtil.ElapesedTime(start));
			w("<p>Devices: " + countAddresses + " Fixed: " + countFixed + " Failed: " + countFailed);
		}

		void PrepareNameLocationContact(List<string> line, string address)
		{
			//  0.IPAddress, 1.PrinterServer, 2.StoreNumber, 3.City, 4.State
			string printerServer = line[1];
			string storeNumber = line[2];
			string city = line[3];
			string state = line[4];
			w(", " + HttpUtility.HtmlEncode(printerServer) + ", " + HttpUtility.HtmlEncode(storeNumber) + ", " + HttpUtility.HtmlEncode(city) + ", " + HttpUtility.HtmlEncode(state) + ' ');
			valueName = "Store " + storeNumber + ' ' + address.Substring(address.LastIndexOf('.'));
			valueLocation = city + ", " + state;
			valueContact = printerServer;
			// Asset is cleared so a value left over from a previous device or form post is not
			// written.
			valueAsset = null;
		}

		/// <summary>
		/// Parses the CSV and keeps only rows whose first column is an IP address, which drops
		/// header rows and blank lines; the other columns are kept for PrepareNameLocationContact.
		/// </summary>
		List<List<string>> LoadAddresses(string csvFileName)
		{
			List<List<string>> csvLines = ParseCSV.ParseFile(csvFileName);
			if (csvLines == null)
			{
				// ParseCSV returning null is treated as an unreadable file and stops the whole
				// action.
				throw new ApplicationException("Reading file " + csvFileName);
			}
			List<List<string>> sAddresses = new List<List<string>>();
			foreach (List<string> line in csvLines)
			{
				//  0.IPAddress, 1.PrinterServer, 2.StoreNumber, 3.City, 4.State
				String address = line[0];
				if (!NetUtil.IsIPFormated(address))
				{
					continue;
				}
				sAddresses.Add(line);
			}
			return sAddresses;
		}

		/// <summary>
		/// The single shared log in the temp directory; every batch run appends to it and LoadLog
		/// and ShowLog read it.
		/// </summary>
		public static string LogFile { get { return PsvConfig.TmpDirectory + "\\FixIpConfigLog.csv"; } }
		/// <summary>
		/// Reads the whole log into a map keyed by address. Because lines are read in order and
		/// each assignment overwrites, the latest line for an address wins; lines with fewer than
		/// three comma-separated fields are ignored.
		/// </summary>
		SortedDictionary<string, LogItem> LoadLog()
		{
			SortedDictionary<string, LogItem> logAddress2Item = new SortedDictionary<string, LogItem>();
			if (File.Exists(LogFile))
			{
				using (StreamReader sr = new StreamReader(LogFile))
				{
					while (true)
					{
						string line = sr.ReadLine();
						if (line == null)
						{
							break;
						}
						string[] fields = line.Split(',');
						if (fields.Length >= 3)
						{
							logAddress2Item[fields[1]] = new LogItem { datetime = fields[0], status = fields[2] };
							if (fields.Length >= 5)
							{
								logAddress2Item[fields[1]].model = fields[3];
								logAddress2Item[fields[1]].password = fields[4];
							}
						}
					}
				}
			}
			return logAddress2Item;
		}

		/// <summary>
		/// Shows the raw log file text; when no log exists, only the file path is written.
		/// </summary>
		void ShowLog()
		{
			wTag("h3", "Log");
			w(LogFile);
			if (!File.Exists(LogFile))
			{
				return;
			}
			string textLog = File.ReadAllText(LogFile);
			wTag("pre", textLog);
		}

		/// <summary>
		/// Handles one device: reads model and MAC, reads the current address settings, compares
		/// them with the desired mask and gateway, and writes new settings only when they differ or
		/// naming is being set. Any exception is logged and its message returned as the status.
		/// </summary>
		string FixGatewasAndSubnet(string address, string password, ref int countFixed, out string acceptedPassword)
		{
			acceptedPassword = null;
			try
			{
				modelName = macAddress = null;
				defaultPassword = null;
				string bad1 = GetModelAndMacAddress(address);
				if (bad1 != null) return bad1;

				// A null password is passed because only the current settings are read here;
				// passwords are supplied later in SetGatewayAndSubnet1.
				VelrotroWebStaticIP velrotroWeb = new VelrotroWebStaticIP(address, null, modelName);
				if (!velrotroWeb.GetCurrentAddressSettings())
				{
					return "Getting current configuration";
				}
				wColor("<p>Current: Static: <b>" + velrotroWeb.bStaticIP + "</b> Default Gateway: <b>" + velrotroWeb.strDefaultGateway + "</b> Subnet Mask: <b>" + velrotroWeb.strSubnetMask + "</b>", infoColor);

				string[] addrItems = address.Split('.');
				string desiredDefaultGateway = addrItems[0] + '.' + addrItems[1] + '.' + addrItems[2] + '.' + q("sDefaultGatewayInSubnet", "1");
				string desiredSubnetMask = q("sSubnetMask", "255.255.255.192");
				// Counts as already configured only when the device is static and both mask and
				// gateway match exactly as strings; this case leaves acceptedPassword null and
				// does not increase countFixed.
				if (!bSetNameLocationContact && (desiredSubnetMask == velrotroWeb.strSubnetMask) && (desiredDefaultGateway == velrotroWeb.strDefaultGateway) && (velrotroWeb.bStaticIP))
				{
					w("Already configured");
				}
				else
				{
					// Tries the default password derived from the MAC first and then the
					// non-default one; the last argument always requests a static address.
					acceptedPassword = SetGatewayAndSubnet2(address, password, defaultPassword, modelName, desiredDefaultGateway, desiredSubnetMask, true);
					if (acceptedPassword == null)
					{
						return "Setting print device failed.";
					}
					countFixed++;
					w(" Done.");
				}
				return null;
			}
			catch (Exception ex)
			{
				TraceUtil.LogError(ex);
				return ex.Message;
			}
		}

		/// <summary>
		/// Lists each CSV address with its latest log entry and then totals by status, by model and
		/// by both together. The counters are updated before the skip filter, so the totals cover
		/// every address, including the hidden ones.
		/// </summary>
		void ShowLatestLog(string csvFilePath, bool bSkipConfigured, bool bSkipFailed)
		{
			wTag("h3", "Latest Log by Address" + (bSkipConfigured ? ", Skip Configured" : "") + (bSkipFailed ? ", Skip Failed" : ""));
			List<List<string>> sAddresses = LoadAddresses(csvFilePath);
			SortedDictionary<string, LogItem> logAddress2Item = LoadLog();
			SortedDictionary<string, int> sdStatus2Count = new SortedDictionary<string, int>();
			SortedDictionary<string, int> sdModel2Count = new SortedDictionary<string, int>();
			SortedDictionary<string, int> sdStatusModel2Count = new SortedDictionary<string, int>();
			// Shared placeholder for addresses with no log entry, so they are counted under
			// "Unknown" for both status and model.
			LogItem logItemUnknown = new LogItem { status = "Unknown", model = "Unknown" };
			foreach (var item in sAddresses)
			{
				string address = item[0];
				var logItem = logAddress2Item.ContainsKey(address) ? logAddress2Item[address] : logItemUnknown;
				IncrementCounter(sdStatus2Count, logItem.status);
				IncrementCounter(sdModel2Count, logItem.model);
				IncrementCounter(sdStatusModel2Count, logItem.status + " - " + logItem.model);
				if ((logItem == null) || ((bSkipConfigured && logItem.status == "OK") || (bSkipFailed && logItem.status != "OK")))
				{
					continue;
				}
				w("<li>" + HttpUtility.HtmlEncode(address) + " : " + HttpUtility.HtmlEncode(logItem.model) + " : " + HttpUtility.HtmlEncode(logItem.status) + " : " + HttpUtility.HtmlEncode(logItem.datetime) + " : " + HttpUtility.HtmlEncode(logItem.password));
			}
			ShowCounts(sdStatus2Count, "Total by Status");
			ShowCounts(sdModel2Count, "Total by Model");
			ShowCounts(sdStatusModel2Count, "Total by Status - Model");
		}

		/// <summary>
		/// Adds one to the count for key, starting at 1 when the key is new.
		/// </summary>
		private static void IncrementCounter(SortedDictionary<string, int> sdStatus2Count, string key)
		{
			sdStatus2Count[key] = sdStatus2Count.ContainsKey(key) ? sdStatus2Count[key] + 1 : 1;
		}

		/// <summary>
		/// Writes the counts as a list in the dictionary's sorted key order.
		/// </summary>
		private void ShowCounts(SortedDictionary<string, int> sdStatus2Count, string title)
		{
			w("<hr>" + title + ":<ul>");
			foreach (var pair in sdStatus2Count)
			{
				w("<li>" + HttpUtility.HtmlEncode(pair.Key) + " : " + pair.Value);
			}
			w("</ul>");
		}

		/// <summary>
		/// Single-device screen: "Get Configuration" reads and shows the device's settings in
		/// editable fields, and the "Set Configuration" button those fields come with posts back to
		/// SetGatewayAndSubnet.
		/// </summary>
		void ConfigureGatewayAndSubnet()
		{
			wp();
			wInput("IP Address", "ipAddress");
			w(" ");
			wInput("Non-default Password", "password");
			wp();
			wSubmit("cmdGetGatewayAndSubnet", "Get Configuration");
			if (bq("cmdGetGatewayAndSubnet"))
			{
				GetGatewayAndSubnet();
			}
			else if (bq("cmdSetGatewayAndSubnet"))
			{
				SetGatewayAndSubnet();
			}
		}

		/// <summary>
		/// Reads the device's home page title as its model, then finds the MAC address on the page
		/// that model uses, and derives the default password from it. Returns null on success or an
		/// error text, and fills modelName, macAddress and defaultPassword as it goes, so a failure
		/// leaves them partly set.
		/// </summary>
		string GetModelAndMacAddress(string ipAddress)
		{
			try
			{
				if (string.IsNullOrEmpty(ipAddress))return "Address missing";
				wf("<p>Getting Model and basic info from: " + HttpUtility.HtmlEncode(ipAddress) + " ... ");
				string html = VelrotroWeb.Get(ipAddress, "/", null);
				if (string.IsNullOrEmpty(html))return "Unable to get first web page";
				modelName = HtmlParser2.ExtractTitle(html);
				if (string.IsNullOrEmpty(modelName))return "Unable to get model name";
				wColor("<p>Model: <b>" + HttpUtility.HtmlEncode(modelName) + "</b>", infoColor);
				string htmlB4600status = null;
				string htmlnetsum = null;
				// Only the models "B4600" and "B4350" get past this chain; any other title returns
				// "Model not supported".
				if (modelName == "B4600")
				{
					htmlB4600status = VelrotroWeb.Get(ipAddress, "/status.htm", null);//B4600 can have MAC Address in /status.htm or /netsum.htm
					// Newer B4600 pages carry the MAC on /status.htm; when nothing is found there,
					// the device is marked as an old B4600 and /netsum.htm is parsed with the
					// B4350 layout.
					macAddress = ExtractB4600MacAddress(htmlB4600status);
					if (string.IsNullOrEmpty(macAddress))
					{
						isOldB4600 = true;
						htmlnetsum = VelrotroWeb.Get(ipAddress, "/netsum.htm", null);
						macAddress = ExtractB4350MacAddress(htmlnetsum);
					}
					else
					{
						isOldB4600 = false;
					}
				}
				else if (modelName == "B4350")
				{
					htmlnetsum = VelrotroWeb.Get(ipAddress, "/netsum.htm", null);
					macAddress = ExtractB4350MacAddress(htmlnetsum);
				}
				else
				{
					return "Model not supported";
				}
				if (string.IsNullOrEmpty(macAddress))
				{
					// When no MAC is found, the fetched pages are saved to the temp directory as
					// <address>_MACmissing_status.htm or _netsum.htm for inspection.
					if (htmlB4600status != null)
					{
						File.WriteAllText(PsvConfig.TmpDirectory + '\\' + ipAddress + "_MACmissing_status.htm", htmlB4600status);
					}
					if (htmlnetsum != null)
					{
						File.WriteAllText(PsvConfig.TmpDirectory + '\\' + ipAddress + "_MACmissing_netsum.htm", htmlnetsum);
					}
					return "MAC address missing";
				}
				wColor(" MAC Address: <b>"+HttpUtility.HtmlEncode(macAddress)+"</b>", infoColor);
				defaultPassword = MacAddress2DefaultPassword(macAddress);
				if (string.IsNullOrEmpty(defaultPassword))
				{
					return "Wrong MAC address";
				}
				wColor(" Default Password: <b>" + HttpUtility.HtmlEncode(defaultPassword) + "</b>", infoColor);
				// The model and default password are written as hidden fields so the later "Set
				// Configuration" post can read them back in SetGatewayAndSubnet without fetching
				// the device again.
				wInputHidden("model", modelName);
				wInputHidden("defaultPassword", defaultPassword);
				return null;
			}
			catch (Exception ex)
			{
				return ex.Message;
			}
		}

		/// <summary>
		/// Finds the text "MAC Address" and returns the value of the next td tag after it, starting
		/// the search at the beginning of the page.
		/// </summary>
		string ExtractB4600MacAddress(string htmlStatus)
		{
			//td>MAC Address</td>&nbsp;&nbsp;<td>24-B6-FD-66-3D-AB</td>
			int startPos = 0;
			return HtmlParser2.ExtractTagValueAfterName(htmlStatus, "MAC Address", "td", ref startPos);
		}

		/// <summary>
		/// Takes the text between the first ": " after a case-insensitive "MAC Address" and the
		/// next "&lt;/". On the sample line shown, that is "24-B6-FD-4C-58-94". Returns null when
		/// any of the three marks is missing.
		/// </summary>
		string ExtractB4350MacAddress(string html)
		{
			//<strong>MAC Address</strong>: 24-B6-FD-4C-58-94</td>
			const string nameMark = "MAC Address";
			const string ddotMark = ": ";
			const string endMark = "</";
			var iName = html.IndexOf(nameMark, StringComparison.InvariantCultureIgnoreCase);
			if (iName < 0) return null;
			var iDdot = html.IndexOf(ddotMark, iName + nameMark.Length);
			if (iDdot < 0) return null;
			iDdot = iDdot + ddotMark.Length;
			var iEnd = html.IndexOf(endMark, iDdot);
			if (iEnd < 0) return null;
			return html.Substring(iDdot, iEnd - iDdot);
		}

		/// <summary>
		/// The printer defines the default password as the last 6 hexadecimal digits of its MAC address.
		/// </summary>
		/// <param name="macAddress">MAC Address</param>
		/// <returns>Default password 6 hexadecimal digits</returns>
		string MacAddress2DefaultPassword(string macAddress)
		{
			//macAddress format 24-B6-FD-66-3D-AB
			//default password 663DAB (last 3 bytes without separators)
			if (string.IsNullOrEmpty(macAddress) || (macAddress.Length != 17))
				return null;
			// Positions 9, 12 and 15 are the starts of the fourth, fifth and sixth two-digit
			// groups in the 17-character dash-separated form; any other length returns null, which
			// the caller reports as "Wrong MAC address".
			return macAddress.Substring(9, 2) + macAddress.Substring(12, 2) + macAddress.Substring(15, 2);
		}

		/// <summary>
		/// Shows a single device's current mode, gateway and mask in editable inputs, plus name,
		/// location and contact fields when the device returns them, ready for the "Set
		/// Configuration" post.
		/// </summary>
		void GetGatewayAndSubnet()
		{
			string ipAddress = q("ipAddress");
			string otherPassword = q("password");
			string bad = GetModelAndMacAddress(ipAddress);
			if (bad != null)
			{
				wError(bad);
				return;
			}
			wf("<p>Getting current configuration from: " + HttpUtility.HtmlEncode(ipAddress) + " ... ");
			VelrotroWebStaticIP velrotroWeb = new VelrotroWebStaticIP(ipAddress, defaultPassword, modelName);
			// Must be copied after GetModelAndMacAddress has run, because that call decides the
			// flag for this device.
			velrotroWeb.isOldB4600 = isOldB4600;
			if (!velrotroWeb.GetCurrentAddressSettings())
			{
				wError("Unable to get configuration data");
				return;
			}
			wColor("<p>Current: Static Address: <b>" + velrotroWeb.bStaticIP + "</b> Default Gateway: <b>" + velrotroWeb.strDefaultGateway + "</b> Subnet Mask: <b>" + velrotroWeb.strSubnetMask + "</b>", infoColor);
			wp();
			// The static checkbox is rendered with its default value rather than the device's
			// current mode.
			qwCheckbox("isStaticAddress", "Static Address", false, true);
			w(" ");
			wInput("Default Gateway", "defaultGateway", velrotroWeb.strDefaultGateway, 20);
			w(" ");
			wInput("Subnet Mask", "subnetMask", velrotroWeb.strSubnetMask, 20);

			//Let's get Name, Location, Contact
			if (velrotroWeb.GetNameLocationContactAsset())
			{
				wp();
				wField(DDK.Dev_Name, VelrotroWebStaticIP.fieldName, velrotroWeb.valueName);
				wField(DDK.Location, VelrotroWebStaticIP.fieldLocation, velrotroWeb.valueLocation);
				wField(DDK.Contact, VelrotroWebStaticIP.fieldContact, velrotroWeb.valueContact);
			}
			wp();
			wSubmit("cmdSetGatewayAndSubnet", "Set Configuration");
		}

		/// <summary>
		/// Renders an input only when the device returned a value for that field, so fields the
		/// device does not expose are left off the form.
		/// </summary>
		private void wField(DDK ddk, string field, string value)
		{
			if (value != null) wInput(SN(ddk), field, value, 20);
		}

		/// <summary>
		/// Reads the posted single-device form, including the hidden model and default password,
		/// and applies it; on success it waits while the device's network interface restarts.
		/// </summary>
		void SetGatewayAndSubnet()
		{
			string ipAddress = q("ipAddress");
			string otherPassword = q("password");
			string defaultPassword = q("defaultPassword");
			string model = q("model");
			string defaultGateway = q("defaultGateway");
			string subnetMask = q("subnetMask");
			bool isStaticAddress = bq("isStaticAddress");
			valueName = q(VelrotroWebStaticIP.fieldName);
			valueLocation = q(VelrotroWebStaticIP.fieldLocation);
			valueContact = q(VelrotroWebStaticIP.fieldContact);
			valueAsset = q(VelrotroWebStaticIP.fieldAsset);
			// A null result means neither password was accepted; SetGatewayAndSubnet1 has already
			// shown the error for each attempt.
			var acceptedPassword = SetGatewayAndSubnet2(ipAddress, otherPassword, defaultPassword, model, defaultGateway, subnetMask, isStaticAddress);
			if (acceptedPassword == null)
			{
				return;
			}
			wf("<p>Accepted password: " + HttpUtility.HtmlEncode(acceptedPassword) + "<p>Please wait 30 seconds... ");
			Thread.Sleep(30000);//the NIC in print device has to reset
			w("Done.");
			wbr();
		}

		/// <summary>
		/// Returns the first password that worked, trying the default password and then, only when
		/// one was given, the other password; returns null when both fail or no other password is
		/// set. An empty default password is still tried once.
		/// </summary>
		string SetGatewayAndSubnet2(string address, string password, string defaultPassword, string model, string defaultGateway, string subnetMask, bool isStaticAddress)
		{
			if (SetGatewayAndSubnet1(address, defaultPassword, model, defaultGateway, subnetMask, isStaticAddress))
			{
				return defaultPassword;
			}
			if (!string.IsNullOrEmpty(password))
			{
				if (SetGatewayAndSubnet1(address, password, model, defaultGateway, subnetMask, isStaticAddress))
				{
					return password;
				}
			}
			return null;
		}

		/// <summary>
		/// One attempt with one password. Success means only that ChangeToStaticAddress or
		/// ChangeToDynamicIP returned without throwing; any exception is shown and turned into
		/// false so the caller can try the next password.
		/// </summary>
		bool SetGatewayAndSubnet1(string address, string tryPassword, string model, string defaultGateway, string subnetMask, bool toStaticAddress)
		{
			w("<p>Setting: " + HttpUtility.HtmlEncode(address) + " with Password: "+HttpUtility.HtmlEncode(tryPassword));
			try
			{
				VelrotroWebStaticIP velrotroWeb = new VelrotroWebStaticIP(address, tryPassword, model);
				w("<p>Name: " + HttpUtility.HtmlEncode(valueName) + " Location: " + HttpUtility.HtmlEncode(valueLocation) + " Contact: " + HttpUtility.HtmlEncode(valueContact));
				// The current naming fields are handed to the device object before the change
				// call, so they are sent together with the address settings.
				velrotroWeb.valueName = valueName;
				velrotroWeb.valueLocation = valueLocation;
				velrotroWeb.valueContact = valueContact;
				velrotroWeb.valueAsset = valueAsset;
				if (toStaticAddress)
				{
					wf("<p>To Static Address, Gateway: " + HttpUtility.HtmlEncode(defaultGateway) + " Subnet: " + HttpUtility.HtmlEncode(subnetMask));
					velrotroWeb.ChangeToStaticAddress(address, subnetMask, defaultGateway);
				}
				else
				{
					wf("<p>To Dynamic Address");
					velrotroWeb.ChangeToDynamicIP();
				}
				return true;
			}
			catch (Exception ex)
			{
				wError(ex);
				return false;
			}
		}
		
		/// <summary>
		/// Writes the configuration form with a drop-down whose change posts the form back, then
		/// the section chosen by optConfigure. A public page has no drop-down and always shows the
		/// single-printer subnet screen.
		/// </summary>
		protected void ShowForm(bool bPublicPage, string submitPage)
		{
			w("<form name='frmConfigureIP' action=" + submitPage + " method='post' >");
			w("<script type='text/javascript'>");
			w("function ConfigureOnChange(){");
			w(" document.frmConfigureIP.submit();");
			w("}");
			w("</script>");
			string optConfigure = (bPublicPage ? "configureSinglePrinter" : q("optConfigure"));
			w("<p>" + SN(DDK.Supported) + ": " + VelrotroWebStaticIP.SupportedModelsCsv() + "<p>");
			w("<table cellspacing=3>");
			if (!bPublicPage)
			{
				w("");
				w("<td><select name='optConfigure' onchange='javascript:ConfigureOnChange();'>  ");
				wOption("intro", StringName(DDK.Intro_ConfigureIP), optConfigure);
				wOption("configureAllSubnets", StringName(DDK.Config_SubnetsBit), optConfigure);
				wOption("configureSinglePrinter", StringName(DDK.Config_SubnetBit), optConfigure);
				wOption("configureOneGatewayAndSubnet", "Cofigure One: Gateway, Subnet", optConfigure);
				wOption("fixManyGatewayAndSubnet", "Fix Many: Gateway, Subnet", optConfigure);
				w("");
			}
			// No selection, or "intro", shows the intro text with dots turned into paragraph
			// breaks and asterisks into list items.
			if (string.IsNullOrEmpty(optConfigure) || (optConfigure == "intro"))
			{
				string section2 = string.Empty;
				string section1 = string.Empty;
				GetString((int)DDK.Intro_ConfigureIP, ref section1, ref section2);
				section2 = section2.Replace(".", ".<p>").Replace("*", "<li>");
				wRow("", section2);
				wRow("", "<a align='left' href='PrinterImport.aspx'> " + SN(DDK.Prn_Import) + "</a> &nbsp; | &nbsp; <a align='right' href='PrinterGroups.aspx'> " + SN(DDK.QPGroup) + " </a>");
			}
			else if (optConfigure == "configureAllSubnets")
			{
				string section2 = string.Empty;
				string section1 = string.Empty;
				GetString((int)DDK.Config_SubnetsBit, ref section1, ref section2);
				section2 = section2.Replace(",", ",<br/>").Replace(".", ".<br/>");
				wRow("", section2);
				wSubmitRow("cmdShowPrintersFromDb", s("Inspect_Devices_from_DB"));
			}
			else if (optConfigure == "configureSinglePrinter")
			{
				string section2 = string.Empty;
				string section1 = string.Empty;
				GetString((int)DDK.Config_SubnetBit, ref section1, ref section2);
				section2 = section2.Replace(",", ",<br/>").Replace(".", ".<br/>").Replace(";", ";<br/>");
				wRow("", section2);
				int iSubnetCount;
				// On a public page only subnets that contain the visitor's IP are offered, so the
				// Start button appears only when at least one matches.
				wShowSubnetSelect(bPublicPage, out iSubnetCount);
				if (iSubnetCount > 0)
				{
					wSubmitRow("cmdStart", "Start");
				}
				else
				{
					wRow("", (bPublicPage ? "IP address of your computer " + Request.UserHostAddress + " is not part of any subnet currently managed by PrintSuperVision." : "PrintSuperVision does not have any subnets defined for Discovery"));
				}
			}
			w("</table>");
			// These two screens are written after the table is closed because they render their
			// own layout.
			if (optConfigure == "configureOneGatewayAndSubnet")
			{
				ConfigureGatewayAndSubnet();
			}
			else if (optConfigure == "fixManyGatewayAndSubnet")
			{
				FixManyGatewayAndSubnet();
			}
		}

		/// <summary>
		/// Loads the printer by its database ID, falls back to its stored password when none was
		/// given, reads its current address settings and shows the update form; any exception is
		/// logged and reported as one message.
		/// </summary>
		protected void DisplayCurrentConfig(string strP_ID, string strPassword, bool bAllowChangingToDynamicAddr)
		{
			wf("Getting Current Cofiguration...");
			try
			{
				Int32 iP_ID;
				if (!Int32.TryParse(strP_ID, out iP_ID))
				{
					w("Printer not found in Database");
					return;
				}

				PSVPrinter objPrinter = d.GetPrinter(iP_ID);
				if (objPrinter == null)
				{
					w("Printer not found");
					return;
				}
				
				if (String.IsNullOrEmpty(strPassword))
				{
					strPassword = objPrinter.GetPassword();
				}
				VelrotroWebStaticIP objConfig = new VelrotroWebStaticIP(objPrinter.Address, strPassword, objPrinter.Model);
				objConfig.GetCurrentAddressSettings();
				ShowUpdateConfigForm(objPrinter.Address, objPrinter.Model, strPassword, objConfig.bStaticIP, objConfig.bDynamicIP, objConfig.strSubnetMask, objConfig.strDefaultGateway, bAllowChangingToDynamicAddr, objPrinter);
			}
			catch (Exception xp)
			{
				w("Error in getting current configuration of the device.");
				TraceUtil.LogMessage(xp.Message + xp.StackTrace);
			}
		}
		
		/// <summary>
		/// For a dynamic device, shows inputs prefilled with the desired static settings of the
		/// selected subnet's group, falling back to the current values for each empty one; for a
		/// static device, shows the current values and optionally a button to switch to dynamic.
		/// Hidden address, model and password fields always follow so the next post knows which
		/// device to change.
		/// </summary>
		protected void ShowUpdateConfigForm(string strAddress, string strModel, string strPassword, bool bStaticIP, bool bDynamicIP, string strSubnetMask, string strGatewayAddress, bool bAllowChanges, PSVPrinter printer)
		{
			w("<table cellspacing=3>");
			
			if (bDynamicIP)
			{
				wRow("Current Configuration", "Dynamic IP");
				wRow("Current Address", HttpUtility.HtmlEncode(strAddress));
				string strSubnetID = q("4696");
				Int32 iSubnetID;
				string strDesiredAddress = string.Empty;
				string strDesiredSubnetMask = string.Empty;
				string strDesiredGatewayAddress = string.Empty;
				// Without a valid subnet ID in the request, the desired inputs stay empty instead
				// of falling back to the current values.
				if (Int32.TryParse(strSubnetID, out iSubnetID))
				{
					PrinterAddrConfiguration paConfig = GetDesiredAddressSettings(iSubnetID);
					strDesiredAddress = paConfig != null && !string.IsNullOrEmpty(paConfig.strDesiredAddress) ? paConfig.strDesiredAddress : strAddress;
					strDesiredSubnetMask = paConfig != null && !string.IsNullOrEmpty(paConfig.strDesiredSubnetMask) ? paConfig.strDesiredSubnetMask : strSubnetMask;
					strDesiredGatewayAddress = paConfig != null && !string.IsNullOrEmpty(paConfig.strDesiredGatewayAddress) ? paConfig.strDesiredGatewayAddress : strGatewayAddress;
				}
				// When changes are not allowed, the inputs are marked readonly but still posted.
				string readOnly = bAllowChanges ? string.Empty : "readonly";
				wRow("Desired Static Address", "<input " + readOnly + " type='text' name='StaticIP' value='" + HttpUtility.HtmlEncode(strDesiredAddress) + "'>");
				wRow("Desired Subnet Mask", "<input " + readOnly + " type='text' name='SubnetMask' value='" + HttpUtility.HtmlEncode(strDesiredSubnetMask) + "'>");
				wRow("Desired Default Gateway", "<input " + readOnly + " type='text' name='Gateway' value='" + HttpUtility.HtmlEncode(strDesiredGatewayAddress) + "'>");
				wSubmitRow("cmdUpdateAddr", "Update");
			}
			else if (bStaticIP)
			{
				wRow("Current Configuration", "Static IP");
				wRow("Current Address", HttpUtility.HtmlEncode(strAddress));
				if (!string.IsNullOrEmpty(strSubnetMask))
				{
					wRow("Current Subnet Mask", HttpUtility.HtmlEncode(strSubnetMask));
				}
				if (!string.IsNullOrEmpty(strGatewayAddress))
				{
					wRow("Current Default Gateway", HttpUtility.HtmlEncode(strGatewayAddress));
				}
	
				if (bAllowChanges)
				{
					wSubmitRow("cmdDynamicIP", "Change to Dynamic IP");	
				}
			}

			w("</table>");
			w("<input type=hidden name='Address' value='" + HttpUtility.HtmlEncode(strAddress) + "'/>");
			w("<input type=hidden name='Model' value='" + HttpUtility.HtmlEncode(strModel) + "'/>");
			w("<input type=hidden name='Password' value='" + HttpUtility.HtmlEncode(strPassword) + "'/>");
		}

		/// <summary>
		/// Desired static settings for a subnet's printer group, plus, when built by
		/// EnumPrintersForConfiguration, the printer ID and its current static or dynamic flags.
		/// </summary>
		public class PrinterAddrConfiguration
		{
			public Int32 iSubnetID;
			public Int32 iP_ID;
			public string strDesiredAddress;
			public string strDesiredGatewayAddress;
			public string strDesiredSubnetMask;
			public bool bStatic;
			public bool bDynamic;
		}
		
		/// <summary>
		/// The subnet's iGroupID is loaded as a printer record (the group), and its PrinterIP,
		/// SubnetMask and DefaultGateway user attributes become the desired values. Returns null
		/// when the subnet or group is missing; missing attributes leave the matching fields null.
		/// </summary>
		private PrinterAddrConfiguration GetDesiredAddressSettings(Int32 iSubnetID)
		{
			PSVSubnet objSubnet = d.GetSubnet(iSubnetID);
			if (objSubnet == null)
			{
				return null;
			}
			PSVPrinter objPrinter = d.GetPrinter(objSubnet.iGroupID);
			if (objPrinter == null)
			{
				return null;
			}
			PrinterAddrConfiguration config = new PrinterAddrConfiguration();
			config.iSubnetID = iSubnetID;
			config.strDesiredAddress = GetValueForUserAttr(objPrinter, "PrinterIP");
			config.strDesiredSubnetMask = GetValueForUserAttr(objPrinter, "SubnetMask");
			config.strDesiredGatewayAddress = GetValueForUserAttr(objPrinter, "DefaultGateway");
			return config;
		}

		/// <summary>
		/// Looks up the variable key for a user attribute name and returns the printer's trimmed
		/// value, or null when the key or value does not exist.
		/// </summary>
		string GetValueForUserAttr(PSVPrinter objPrinter, string strUserAttribute)
		{
			PSVVarKey.VarKey varKey = PSVVarKey.GetKeyByAttrName(strUserAttribute);
			if (varKey == null)
				return null;
			string value = objPrinter.GetVarValValue(varKey.key);
			return value != null ? value.Trim() : null;
		}
		
		/// <summary>
		/// GeneratePrinterAddresses runs when this method is called, so a bad or too large subnet
		/// throws here; the scanning and saving inside DiscoverAndSavePrinters are deferred and
		/// only run as the caller enumerates the result.
		/// </summary>
		protected IEnumerable<PSVPrinter> DiscoverAndSavePrintersInSubnet(Int32 iSubnetID)
		{
			List<PSVPrinter> lstPrinters = GeneratePrinterAddresses(iSubnetID);
			wf("<br/>Scanning the network for Printers..<br/>");
			return DiscoverAndSavePrinters(lstPrinters, iSubnetID);
		}
		
		/// <summary>
		/// Rediscovers the subnet named in the request, lists each saved printer as it is found and
		/// then offers them in a drop-down. Errors are traced, logged and shown; the return value
		/// is always null.
		/// </summary>
		protected string ProcessSubnet()
		{
			try
			{
				string strSubnetID = q("4696");
				Int32 iSubnetID;
				if (String.IsNullOrEmpty(strSubnetID) || !Int32.TryParse(strSubnetID, out iSubnetID))
				{
					throw new ApplicationException("Subnet ID?");
				}
				List<PSVPrinter> lstPrinters = new List<PSVPrinter>();
				foreach (PSVPrinter printer in this.DiscoverAndSavePrintersInSubnet(iSubnetID))
				{
					wf("<li>" + printer.Address + " : " + printer.Model);
					lstPrinters.Add(printer);
				}
				DisplayPrinterSelect(lstPrinters);
			}
			catch (Exception ex)
			{
				TraceUtil.InstanceLogTrace(ex.Message + ex.StackTrace);
				TraceUtil.LogMessage(ex.Message + ex.StackTrace);
				w("Error in discovering devices on network");
				this.wError(ex);
			}
			return null;
		}

		protected List<PSVPrinter> GeneratePrinterAddresses(int iSubnetID)
		{
			List<PSVPrinter> lstTmp = new List<PSVPrinter>();
			PSVSubnet objSubnet = this.d.GetSubnet(iSubnetID);
			if (objSubnet == null)
			{
				throw new ApplicationException("Invalid Subnet ID");
			}

			if (SNMPDiscovery.BadAddress(objSubnet.sAddress) || SNMPDiscovery.BadAddress(objSubnet.sAddress2))
			{
				throw new ApplicationException("Invalid IP Addresses in Subnet");
			}

			long lStart = SNMPDiscovery.GetNumberFromIP(objSubnet.sAddress);
			long lEnd = SNMPDiscovery.GetNumberFromIP(objSubnet.sAddress2);
			if (lStart > lEnd)
			{
				long lTmp = lStart;
				lStart = lEnd;
				lEnd = lTmp;
			}
			int iCounter = 0;
			for (long i = lStart; i <= lEnd; i++)
			{
				string ipAddress = SNMPDiscovery.GetIPFromNumber(i);
				lstTmp.Add(new PSVPrinter(ipAddress, "IP"));
				iCounter++;
				if (iCounter > 256)
				{
					//Lets not scan 256+ IPs
					throw new ApplicationException("Subnet has Large number of addresses");
				}
			}
			return lstTmp;
		}

		/// <summary>
		/// Saves each supported device found by SNMP into the subnet's printer group and yields it.
		/// The "not found" message is written only if the caller enumerates to the end without any
		/// printer being saved.
		/// </summary>
		protected IEnumerable<PSVPrinter> DiscoverAndSavePrinters(List<PSVPrinter> lstPrinters, int iSubnetID)
		{
			PSVSubnet prnSubnet = this.d.GetSubnet(iSubnetID);
			// With no subnet or group, printers are still saved but not added to any group.
			PSVPrinter prnFolder = prnSubnet != null ? d.GetPrinter(prnSubnet.iGroupID) : null;
			bool bNewPrintersAdded = false;
			foreach (PInfo objPrinter in DiscoverAndFilterPrintersByModel(lstPrinters))
			{
				PSVPrinter savedPrinter = this.Save1PrinterToDB(objPrinter, prnFolder);
				if (savedPrinter != null)
				{
					bNewPrintersAdded = true;
					yield return savedPrinter;
				}
			}
			if (!bNewPrintersAdded)
			{
				wf("<br/>Printers not found on the specified subnet.<br/>");
			}
		}

		/// <summary>
		/// Saves or updates the printer in its own database connection, records its model as a
		/// variable value, and adds it to the group both in the database and in the group's
		/// in-memory Printers map, without adding a duplicate key. Returns null when SavePrinter
		/// produces no printer.
		/// </summary>
		PSVPrinter Save1PrinterToDB(PInfo objPrinter, PSVPrinter pg)
		{
			PSVPrinter psvPrinter;
			int iStatus;
			PSVPrinter savedPrinter;
			using (PsvDatabase psvDb = EditionOption.NewPsvDatabase())
			{
				OBTAVEL.Common.Database.Tables.Printer.SavePrinter(psvDb, this.d, objPrinter.Address, null, objPrinter.ModelName, objPrinter.SerialNumber, "IP", objPrinter.MacAddress, null, null, null, null, 0, null, false, out psvPrinter, out iStatus);
				if (psvPrinter != null)
				{
					psvPrinter.SaveVarVal(psvDb, (int)DDK.Model, psvPrinter.Model, DateTime.Now);
					if (pg != null)
					{
						OBTAVEL.Common.Database.Tables.PrinterGroup.AddPrinterToPrinterGroup(psvDb, pg.P_ID, psvPrinter.P_ID);
						if (!pg.Printers.ContainsKey(psvPrinter.P_ID))
						{
							pg.Printers.Add(psvPrinter.P_ID, psvPrinter);
						}
					}
				}
				savedPrinter = psvPrinter;
			}
			return savedPrinter;
		}

		/// <summary>
		/// Starts the table and select only when the first printer arrives, so an empty list writes
		/// nothing; with printers, a password field and "Get Configuration" button follow the
		/// options.
		/// </summary>
		private void DisplayPrinterSelect(IEnumerable<PSVPrinter> lstPrinters)
		{
			int iCounter = 0;
			foreach (PSVPrinter prn in lstPrinters)
			{
				if (iCounter == 0)
				{
					this.w("<table cellspacing=3>");
					this.w("<tr><td>" + this.StringName(DDK.Prn_Title) + "</td><td>");
					this.w("<Select name='cboPrinters'>");
				}
				this.wOption(prn.P_ID.ToString(), prn.Address + " - " + prn.Model + " - " + prn.MACaddress, q("cboPrinters"));
				iCounter++;
			}
			if (iCounter > 0)
			{
				this.w("</select></td></tr>");
				this.wRow(this.StringName(DDK.Password), "<input name=k" + (int)DDK.Password + " value='" + HttpUtility.HtmlEncode(q("k" + (int)DDK.Password)) + "'" + " size=" + 11 + "> Leave empty if password is same as in database or default");
				this.wSubmitRow("cmdGetConfig", "Get Configuration");
				this.w("</table>");
			}
		}

		/// <summary>
		/// Device details read over SNMP during discovery, before the device is saved to the
		/// database.
		/// </summary>
		class PInfo
		{
			public string Address;
			public string MacAddress;
			public string ModelName;
			public string SerialNumber;
		}

		/// <summary>
		/// Queries every address for three values over SNMP and yields only devices whose reported
		/// model is present and supported by VelrotroWebStaticIP, taking the address, MAC and
		/// serial from the same response.
		/// </summary>
		private IEnumerable<PInfo> DiscoverAndFilterPrintersByModel(List<PSVPrinter> lstPrinters)
		{
			List<string> oidnames = new List<string>();
			oidnames.Add("1.3.6.1.4.1.2001.1.1.1.1.1.3530.0");
			oidnames.Add("1.3.6.1.2.1.2.2.1.6.1");
			oidnames.Add("1.3.6.1.4.1.2001.1.1.1.1.11.1.10.45.0");
			foreach (ASNMP.PrinterResponse printerResponse in ASNMP.CollectSnmpData(lstPrinters, oidnames, 3, false))
			{
				string modelName = printerResponse.GetOidValN("1.3.6.1.4.1.2001.1.1.1.1.1.3530.0");
				if (!string.IsNullOrEmpty(modelName) && VelrotroWebStaticIP.IsModelSupported(modelName))
				{
					string macAddress = printerResponse.GetOidValN("1.3.6.1.2.1.2.2.1.6.1");
					string serialNumber = printerResponse.GetOidValN("1.3.6.1.4.1.2001.1.1.1.1.11.1.10.45.0");
					PInfo info = new PInfo
					{
						Address = printerResponse.p.Address,
						ModelName = modelName,
						MacAddress = macAddress,
						SerialNumber = serialNumber
					};
					yield return info;
				}
			}
			yield break;
		}

		/// <summary>
		/// Switches a device to a static address after checking, by ping, that a changed address is
		/// free; when it is taken, the form is shown again as dynamic with the posted mask and
		/// gateway. After the change, it waits 30 seconds and rediscovers the subnet from the
		/// request.
		/// </summary>
		protected void ChangeToStaticAddress(string strOldAdress, string strModel, string strNewAddress, string password)
		{
			try
			{
				this.wf("Checking availability of the address..<br/>");
				// The ping check is skipped when the address stays the same, because the device
				// itself would answer.
				if (strNewAddress != strOldAdress && AddressInUse(strNewAddress))
				{
					this.wf("<br/> Address " + HttpUtility.HtmlEncode(strNewAddress) + " is currently in use.<br/> Please select some other address<br/>");
					this.ShowUpdateConfigForm(strOldAdress, strModel, password, false, true, q("SubnetMask"), q("Gateway"), true, null);
					return;
				}
				this.wf("Changing Address to " + HttpUtility.HtmlEncode(strNewAddress) + " <br/> ");
				VelrotroWebStaticIP objVelrotroPS = new VelrotroWebStaticIP(strOldAdress, password, strModel);
				objVelrotroPS.ChangeToStaticAddress(strNewAddress, q("SubnetMask"), q("Gateway"));
				this.wf("<br/>Waiting for Printer to change to New IP...");
				// Thirty one-second sleeps give the device time to come up on its new address
				// before rediscovery.
				for (int i = 0; i < 30; i++)
				{
					Thread.Sleep(1000);
				}
				this.ProcessSubnet();
			}
			catch (Exception xp)
			{
				this.w("Error in changing configuration to Static address");
				TraceUtil.LogMessage(xp.Message + xp.StackTrace);
			}
		}
		
		/// <summary>
		/// Treats an address as in use only when a ping with a 3000 ms timeout gets a successful
		/// reply; any other reply status counts as free, and an exception from Send goes to the
		/// caller.
		/// </summary>
		protected bool AddressInUse(string Address)
		{
			bool bAddressInUse = false;
			Ping pingSender = new Ping();
			string data = "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa";
			byte[] buffer = System.Text.Encoding.ASCII.GetBytes(data);
			int timeout = 3000;
			PingOptions options = new PingOptions(64, true);
			PingReply reply = pingSender.Send(Address, timeout);
			pingSender.Dispose();
			if (reply.Status == IPStatus.Success)
			{
				bAddressInUse = true;
			}
			return bAddressInUse;
		}
		
		/// <summary>
		/// Shows a table of printers from all eligible subnets with their current mode and desired
		/// static settings; only dynamic printers get a checkbox whose value is the printer ID. The
		/// header and the submit button appear only when at least one printer is listed.
		/// </summary>
		protected void ShowPrintersFromDB()
		{
			int iCounter = 0;
			foreach (PrinterAddrConfiguration paConfig in EnumPrintersForConfiguration())
			{
				PSVPrinter objPrinter = d.GetPrinter(paConfig.iP_ID);
				if (objPrinter != null)
				{
					if (iCounter == 0)
					{
						this.wTable();
						wtrCenter();
						wth(StringName(DDK.Prn_Title));
						wth(StringName(DDK.Model));
						wth(StringName(DDK.MAC));
						wth("Current Address Type");
						wth("Desired Static Address");
						wth("Desired Gateway Address");
						wth("Desired Subnet Mask");
						wth("Configure");
						this.w("");
					}
					wtrCenter();
					wtd(objPrinter.Address);
					wtd(objPrinter.Model);
					wtd(objPrinter.MACaddress);
					wtd(paConfig.bStatic ? "Static" : (paConfig.bDynamic ? "Dynamic" : "Unknown"));
					wtd(paConfig.strDesiredAddress);
					wtd(paConfig.strDesiredGatewayAddress);
					wtd(paConfig.strDesiredSubnetMask);
					if (paConfig.bDynamic)
					{
						wtd("<input type='checkbox' name='PA_Config' value='" + paConfig.iP_ID + "'>");
					}
					else
					{
						wtd(string.Empty);
					}
					this.w("");
					iCounter++;
				}
			}//foreach
			if (iCounter > 0)
			{
				this.w("</table>");
				wSubmit("cmdConfigureFromDB", "Configure selected printers");
			}
		}

		/// <summary>
		/// Lazily walks stored subnets with protocol "2217" that have an existing group whose three
		/// desired attributes are all set, and yields one entry per active, supported printer in
		/// that group whose current settings could be read. Progress and problems are written to
		/// the page while the caller enumerates.
		/// </summary>
		protected IEnumerable<PrinterAddrConfiguration> EnumPrintersForConfiguration()
		{
			foreach (PSVSubnet subnet in d.dSubnets.Values)
			{
				if (subnet.sProtocol != "2217")
				{
					continue;
				}
				if (subnet.iGroupID == 0)
				{
					continue;
				}
				PSVPrinter objPrinterFolder = d.GetPrinter(subnet.iGroupID);
				if (objPrinterFolder == null)
				{
					continue;
				}
				wf("<li> Inspecting subnet: " + subnet.sAddress + " - " + subnet.sAddress2 + " (Printer group " + objPrinterFolder.Name + ")");
				int iCounter = 0;
				PrinterAddrConfiguration objPA_Config = GetDesiredAddressSettings(subnet.iSubnetID);
				// Any missing desired value skips the whole subnet and shows a link to add the
				// required attributes to the group.
				if (objPA_Config == null || string.IsNullOrEmpty(objPA_Config.strDesiredAddress) || string.IsNullOrEmpty(objPA_Config.strDesiredGatewayAddress) || string.IsNullOrEmpty(objPA_Config.strDesiredSubnetMask))
				{
					wf("<br> Printer group " + objPrinterFolder.Name + " does not have all of following required attributes <br/> <b>" + PSVVarKey.GroupAttrForConfigStaticIP.Join("</b>,<b>") + "</b> ");
					wSeparator();
					wf(" <a href='Attr.aspx?mode=edit&P_ID=" + subnet.iGroupID + "&AddConfigIPAttr=true'> Add Attributes </a>");
				}
				else
				{
					foreach (PSVPrinter objPrinter_ in objPrinterFolder.Printers.Values)
					{
						if ((objPrinter_ == null) || objPrinter_.Type != (int)PSVPrinter.Types.Printer || objPrinter_.Status != PSVPrinter.iStatusActive || !VelrotroWebStaticIP.IsModelSupported(objPrinter_.Model))
							continue;
						VelrotroWebStaticIP objNetworkConfig = new VelrotroWebStaticIP(objPrinter_.Address, objPrinter_.GetPassword(), objPrinter_.Model);
						try
						{
							objNetworkConfig.GetCurrentAddressSettings();
						}
						catch (Exception xEx)
						{
							this.wf("<br/>Error occurred for Printer : " + objPrinter_.Address + " (" + objPrinter_.Model + " - " + objPrinter_.MACaddress + ") " + xEx.Message);
							// A printer whose current settings cannot be read is reported and left
							// out, but the rest of the group is still inspected.
							continue;
						}
						iCounter++;
						// Every printer in a group gets the same desired address, gateway and mask
						// taken from the group.
						yield return new PrinterAddrConfiguration() {
							iSubnetID = objPA_Config.iSubnetID,
							strDesiredAddress = objPA_Config.strDesiredAddress,
							strDesiredGatewayAddress = objPA_Config.strDesiredGatewayAddress,
							strDesiredSubnetMask = objPA_Config.strDesiredSubnetMask,
							bStatic = objNetworkConfig.bStaticIP,
							bDynamic = objNetworkConfig.bDynamicIP,
							iP_ID = objPrinter_.P_ID 
						};
					}
					if (iCounter == 0)
					{
						this.wf("<br/>No supported device found in the subnet.");
					}
				}//if config ok
			}
			yield break;
		}

		/// <summary>
		/// Splits the ID list on commas and drops empty entries, so "12,,15" configures printers 12
		/// and 15. IDs that do not parse or have no printer or subnet settings are skipped
		/// silently, and an exception for one printer is shown without stopping the others.
		/// </summary>
		protected void ConfigurePrinters(string strPAConfigKeys)
		{
			string[] strPrinters = strPAConfigKeys.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
			foreach (string strP_ID in strPrinters)
			{
				try
				{
					Int32 iP_ID;
					if (Int32.TryParse(strP_ID, out iP_ID))
					{
						PSVPrinter objPrinter = d.GetPrinter(iP_ID);
						if (objPrinter == null)
						{
							continue;
						}
						PrinterAddrConfiguration objPA_Config = GetDesiredAddressSettings(objPrinter.SubnetID);
						if (objPA_Config == null)
							continue;
						objPA_Config.iP_ID = iP_ID;
						ConfigureSinglePrinter(objPA_Config);
					}//if
				}
				catch (Exception xe)
				{
					wError(xe);
				}
			}//foreach
		}

		/// <summary>
		/// Changes one printer to its group's static settings after checking by ping that a changed
		/// address is free, waits 30 seconds, then rediscovers the subnet; the success line is
		/// written whether or not rediscovery finds the printer.
		/// </summary>
		void ConfigureSinglePrinter(PrinterAddrConfiguration paConfig)
		{
			PSVPrinter objPrinter = d.GetPrinter(paConfig.iP_ID);
			if (objPrinter == null)
			{
				wf("Printer with P_ID " + paConfig.iP_ID + " not found.");
				return;
			}

			VelrotroWebStaticIP objVelrotroWeb = new VelrotroWebStaticIP(objPrinter.Address, objPrinter.GetPassword(), objPrinter.Model);
			wf("Configuring printer (" + objPrinter.Address + " - " + objPrinter.Model + " - " + objPrinter.MACaddress + ") to static IP settings <br/>");
			wf("<br/>Static Address: " + paConfig.strDesiredAddress + "<br/>");
			wf("Subnet Mask: " + paConfig.strDesiredSubnetMask + "<br/>");
			wf("Default Gateway: " + paConfig.strDesiredGatewayAddress + "<br/>");

			wf("Checking availability of the address..<br/>");
			if (paConfig.strDesiredAddress != objPrinter.Address && AddressInUse(paConfig.strDesiredAddress))
			{
				wf("<br/> Address " + paConfig.strDesiredAddress + " is currently in use.<br/>");
				return;
			}
			wf("Changing Address to " + paConfig.strDesiredAddress + " <br/> ");
			objVelrotroWeb.ChangeToStaticAddress(paConfig.strDesiredAddress, paConfig.strDesiredSubnetMask, paConfig.strDesiredGatewayAddress);
			wf("<br/>Waiting for Printer to change to New IP...");
			for (int i = 0; i < 30; i++)
			{
				Thread.Sleep(1000);
			}
			// Enumerating here is what runs the scan and save; without the loop the deferred
			// discovery would not happen.
			foreach (PSVPrinter printer in DiscoverAndSavePrintersInSubnet(paConfig.iSubnetID))
			{
				wf("<li>" + printer.Address + " : " + printer.Model);
			}
			wf("<br/>Printer configuration updated successfully.");
		}

		/// <summary>
		/// Writes a submit button in a table row with an empty title; the name and title are
		/// inserted without encoding.
		/// </summary>
		protected void wSubmitRow(string name, string title)
		{
			this.wRow("", "<input type=submit name=" + name + " value='" + title + "'>");
		}
		
		/// <summary>
		/// Writes a row whose title and optional description come from the string table for key;
		/// the input is named "k" followed by the key.
		/// </summary>
		protected void wEditRow(Int32 key, string value, int size, bool bDescription)
		{
			string title = null;
			string description = null;
			this.GetString(key, ref title, ref description);
			this.wRow(title, "<input name=k" + key + " value='" + HttpUtility.HtmlEncode(value) + "'" + " size=" + size + ">" + (bDescription ? description : string.Empty));
		}

		protected void wTextRow(Int32 key)
		{
			string title = null;
			string description = null;
			this.GetString(key, ref title, ref description);
			this.wRow(title, description);
		}

		/// <summary>
		/// Writes a title and content pair, using a blank for an empty title and appending a colon
		/// otherwise.
		/// </summary>
		protected void wRow(string title, string content)
		{
			w("");
			w(string.IsNullOrEmpty(title) ? " " : title + ":");
			w("");
			w(content);
			w("");
		}

		string infoColor = "blue";
		protected void wColor(string s, string color)
		{
			w("<font color='" + color + "'>" + s + "</font>");
		}

		/// <summary>
		/// Writes a select named by the key 4696 and lists stored subnets with protocol "2217",
		/// labelled by range and group name when the group exists. On a public page only subnets
		/// whose range contains the client's IP are listed; iSubnetCount counts the options
		/// written.
		/// </summary>
		protected void wShowSubnetSelect(bool bPublicPage, out int iSubnetCount)
		{
			iSubnetCount = 0;
			var ddk = 4696;
			string subnetID = q(ddk.ToString());
			long ipNum = SNMPDiscovery.GetNumberFromIP(this.Request.UserHostAddress);
			w("");
			w(StringName(ddk));
			w("");
			this.w("<td><select name='" + ddk + "' >");
			foreach (PSVSubnet subnet in d.dSubnets.Values)
			{
				if (subnet.sProtocol == "2217")
				{
					if (!bPublicPage || this.IsClientInSubnet(subnet, ipNum))
					{
						string subnetName = string.Empty;
						if (subnet.iGroupID != 0)
						{
							PSVPrinter objPrinterFolder = d.GetPrinter(subnet.iGroupID);
							if (objPrinterFolder != null)
							{
								subnetName = objPrinterFolder.Name;
							}
						}
						string subnetRange = StringName(DDK.Subnet) + " : " + subnet.sAddress + " - " + subnet.sAddress2 + (string.IsNullOrEmpty(subnetName) ? string.Empty :" "+ StringName(DDK.Prn_Group) + " : " + subnetName);
						this.wOption(subnet.iSubnetID.ToString(), subnetRange, subnetID);
						iSubnetCount += 1;
					}
				}
			}
			this.w("</select></td></tr>");
		}
		
		/// <summary>
		/// Inclusive range check of the client IP, as a number, against the subnet's sAddress to
		/// sAddress2.
		/// </summary>
		private bool IsClientInSubnet(PSVSubnet sn, long lClientIPNum)
		{
			long loStart = SNMPDiscovery.GetNumberFromIP(sn.sAddress);
			long loEnd = SNMPDiscovery.GetNumberFromIP(sn.sAddress2);
			return lClientIPNum >= loStart && lClientIPNum <= loEnd;
		}
	}
}
