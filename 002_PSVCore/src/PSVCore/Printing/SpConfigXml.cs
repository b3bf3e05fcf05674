/*
 * Keeps an in-memory copy of the SpConfig.xml configuration for the whole process and offers
 * queries and edits on it. The document is loaded on first use of xd, and from then on a file
 * watcher swaps in a freshly loaded copy whenever the file changes on disk. Getters run XPath
 * queries against the current document. Updaters change elements in place and call Save(), which
 * writes the file back and so also wakes the watcher. UpdatePrintDevicesFromServer pulls the
 * server's printer list, merges each printer by address or MAC address, and keeps a backup of the
 * prior file when anything changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Runtime.Remoting;

namespace PSVCore.Printing
{
	public class SpConfigXml
	{
		public class PrintListener
		{
			public string address;
			public string port;
			public string actions;

			/// <summary>
			/// Built from an element; GetAttribute gives an empty string for a missing attribute,
			/// so these fields are never null here.
			/// </summary>
			public PrintListener(XmlElement xe)
			{
				address = xe.GetAttribute("address");
				port = xe.GetAttribute("port");
				actions = xe.GetAttribute("actions");
			}
		}

		public class ControlPanel
		{
			public string address;
			public string printDeviceAddresses;
			public ControlPanel(XmlElement xe)
			{
				address = xe.GetAttribute("address");
				printDeviceAddresses = xe.GetAttribute("printDeviceAddresses");
			}
		}

		public class PrintDevice
		{
			public string address;
			public string model;
			public string macAddress;
			public string p_id;

			public PrintDevice(XmlElement xe)
			{
				this.address = xe.GetAttribute("address");
				this.model = xe.GetAttribute("model");
				this.macAddress = xe.GetAttribute("macAddress");
				this.p_id = xe.GetAttribute("p_id");
			}

			/// <summary>
			/// Leaves all fields null; callers fill them before passing the object to the updaters.
			/// </summary>
			public PrintDevice()
			{
			}

		}

		private SpConfigXml()
		{
		}

		/// <summary>
		/// Throws when no server URL is set; otherwise it posts an empty body and expects an XML
		/// reply, counting every printer element at any depth. For example, 5 printers with 2
		/// updated returns "Received: 5 Changed: 2", and only then are the backup and the file
		/// written.
		/// </summary>
		static public string UpdatePrintDevicesFromServer()
		{
			if (string.IsNullOrEmpty(PSVCore.PSVAgent.PSVAgentConfig.Local.ServerUrl))
				throw new ApplicationException("Server URL is not configured");
			string url = PSVCore.PSVAgent.PSVAgentConfig.Local.ServerUrl + "/AgentData.aspx?mode=GetPrintDevices";
			string data = PSVCore.Web.HTTPUtil.PostData(url, "text/custom", "");
			XmlDocument xdPrintDevices = new XmlDocument();
			xdPrintDevices.LoadXml(data);

			int n = 0;
			int nChanged = 0;
			XmlDocument xdBefore = (XmlDocument)xd.Clone();
			foreach (XmlElement xe in xdPrintDevices.SelectNodes("//printer"))
			{
				n++;
				if (UpdatePrintDevice(new PrintDevice(xe)))
					nChanged++;
			}
			// The backup is written from a copy taken before the updates, so it keeps the prior
			// configuration.
			if( nChanged > 0)
			{
				xdBefore.Save(BackupFilePath);
				Save();
			}
			return "Received: " + n + " Changed: " + nChanged;
		}

		/// <summary>
		/// Matches the incoming device by address first and then by macAddress. No match on either
		/// adds a new element; a MAC-only match moves the element to the new address. An address
		/// match compares model and macAddress, which are always overwritten, even with empty
		/// values, while p_id is compared only when supplied. Every check runs rather than stopping
		/// at the first change, so all differing attributes get updated.
		/// </summary>
		static public bool UpdatePrintDevice(PrintDevice pd)
		{
			bool changed = false;
			XmlElement xeOld = GetElement("PrintDevice", "address", pd.address);
			if (xeOld == null)
			{
				// Case New Box when new box is installed
				xeOld = GetElement("PrintDevice", "macAddress", pd.macAddress);
				if( xeOld == null)
					AddPrintDevice(pd);
				else
					UpdatePrintDeviceAddress(pd, xeOld);
				changed = true;
			}
			else
			{
				// Case Box Swap when bad box is replaced with replacement box
				// Case Typo when box is set with typo in IP address etc.
				if (CheckIfPrintDeviceAttributeIsChanged(pd, xeOld, "model", pd.model))
					changed = true;
				if (CheckIfPrintDeviceAttributeIsChanged(pd, xeOld, "macAddress", pd.macAddress))
					changed = true;

                if (!string.IsNullOrEmpty(pd.p_id))
                {
                    if (CheckIfPrintDeviceAttributeIsChanged( pd, xeOld, "p_id", pd.p_id))
                        changed = true;
                }
            }
			return changed;
		}

		private static void AddPrintDevice(PrintDevice pd)
		{
			// A line-break text node goes before the element so the saved file keeps one element
			// per line.
			XmlElement xeNew = xd.CreateElement("PrintDevice");
			xd.DocumentElement.AppendChild(xd.CreateWhitespace("\r\n"));
			xd.DocumentElement.AppendChild(xeNew);
			xeNew.SetAttribute("address", pd.address);
			xeNew.SetAttribute("model", pd.model);
			xeNew.SetAttribute("macAddress", pd.macAddress);
            if (!string.IsNullOrEmpty(pd.p_id))
                xeNew.SetAttribute("p_id", pd.p_id);
        }


		/// <summary>
		/// Besides renaming the device, this rewrites every auth device list that named the old
		/// address, so those assignments still point at the same box.
		/// </summary>
		private static void UpdatePrintDeviceAddress(PrintDevice pd, XmlElement xeOld)
		{
			string oldAddr = xeOld.GetAttribute("address");
			TraceUtil.LogMessage("Warning: UpdatePrintDevice(), address changed, same macAddress=" + pd.macAddress + ", old address=" + oldAddr + ", new address=" + pd.address);
			xeOld.SetAttribute("address", pd.address);
			UpdateAuthListeners_AddressChanged(oldAddr, pd.address);
		}

		private static void UpdateAuthListeners_AddressChanged(string oldAddress, string newAddress)
		{
			// The relative XPath selects only CardReader and NetKeyPad elements that are direct
			// children of the root.
			foreach (XmlElement xe in xd.DocumentElement.SelectNodes("CardReader|NetKeyPad"))
			{
				
				string addresses = xe.GetAttribute("printDeviceAddresses");
				string addressesNew = ("," + addresses + ",").Replace("," + oldAddress + ",", "," + newAddress + ",").Trim(new char[] { ',' });
				xe.SetAttribute("printDeviceAddresses", addressesNew);
			}
		}

		private static bool CheckIfPrintDeviceAttributeIsChanged(PrintDevice pd, XmlElement xeOld, string attrName, string newValue)
		{
			string oldValue = xeOld.GetAttribute(attrName);
			// Ordinal string comparison; an attribute missing on the element reads as empty, so an
			// empty new value counts as unchanged.
			if (oldValue == newValue)
				return false;
			// else
			TraceUtil.LogMessage("Warning: UpdatePrintDevice(), '" + attrName + "' changed, oldValue=" + oldValue + ", newValue=" + newValue + ", same 'address'=" + pd.address);
			xeOld.SetAttribute(attrName, newValue);
			return true;
		}

		/// <summary>
		/// Used by MakePrint CDX reader and RFID auth devices to assign print device
		/// </summary>
		/// <param name="authDeviceType"></param>
		/// <param name="authDeviceAddress"></param>
		/// <param name="printDeviceAddress"></param>
		/// <returns></returns>
		static public string AssignPrintDeviceToAuthDevice( string authDeviceType, string authDeviceAddress, string printDeviceAddress)
		{
			string eleName = AuthDevice.AuthTypeName2XmlElementName(authDeviceType);
			// A null element name means the type is not supported, and nothing is written.
			if (eleName == null)
				return "Auth device type not supported";

			string attrName = "printDeviceAddresses";

			XmlElement xe = GetElement( eleName, "address", authDeviceAddress);

			string result = null;

			if (xe == null)
			{
				// An unknown auth device is created already holding this one print device and
				// marked with signUp="true".
				xd.DocumentElement.AppendChild(xd.CreateWhitespace("\r\n"));
				xe = xd.CreateElement(eleName);
				xd.DocumentElement.AppendChild(xe);
				xe.SetAttribute("address", authDeviceAddress);
				xe.SetAttribute(attrName, printDeviceAddress);
				xe.SetAttribute("signUp", "true");
				result = "Added";
			}
			else
			{
				string printDeviceAddresses = xe.GetAttribute(attrName);
				if( ("," + printDeviceAddresses + ",").IndexOf("," + printDeviceAddress + ",") >= 0)
					return "Already there";
				// The comma is added only when the list already has entries: "A" plus "B" gives
				// "A,B", and an empty list plus "B" gives "B".
				printDeviceAddresses = printDeviceAddresses + ((!string.IsNullOrEmpty(printDeviceAddresses)) ? "," : null)+ printDeviceAddress;
				xe.SetAttribute(attrName, printDeviceAddresses);
				result = "Updated";
			}

			Save();
			return result + " Saved.";
		}

		#region XML File IO

		public static string XmlFilePath
		{
			get
			{
				return EditionOption.Current.ApplicationPath + "\\SpConfig.xml";
			}
		}

		private static XmlDocument _xd;
		public static XmlDocument xd
		{
			get
			{
				// Loaded once on first access, which also starts the watcher. Later reloads
				// replace _xd directly rather than going through this branch.
				if (_xd == null)
				{
					_xd = XmlUtil.GetXmlDocument(XmlFilePath, "PsvSpConfig");
					WatchFileChange();
				}
				return _xd;
			}
		}

		private static void WatchFileChange()
		{
			fsw = new FileSystemWatcher();
			fsw.Changed += new FileSystemEventHandler(fsw_Changed);
			FileInfo fi = new FileInfo(XmlFilePath);
			fsw.Path = fi.DirectoryName;
			fsw.Filter = fi.Name;
			fsw.EnableRaisingEvents = true;
		}

		private static FileSystemWatcher fsw;

		private static bool busy = false;
		private static readonly object reloadLock = new object();
		/// <summary>
		/// Reloads the file into a new document and swaps it in when the file changes on disk, so
		/// readers of the old document are not disturbed. The busy flag drops events
		/// that arrive while a reload is running, and our own Save() also raises this event. The
		/// 100 ms pause gives the writer time to finish before Load reads the file.
		/// </summary>
		static void fsw_Changed(object sender, FileSystemEventArgs e)
		{
			lock (reloadLock)
			{
				if (busy)
					return;
				busy = true;
			}
			try
			{
				TraceUtil.LogMessage("SpConfig.XML changed; Re-loaded.");
				System.Threading.Thread.Sleep(100);
				XmlDocument fresh = new XmlDocument();
				// The new document copies the whitespace setting, so later saves keep the same
				// formatting as the document being replaced.
				fresh.PreserveWhitespace = xd.PreserveWhitespace;
				fresh.Load(XmlFilePath);
				_xd = fresh;
			}
			catch (Exception ex)
			{
				TraceUtil.LogError(ex);
			}
			finally
			{
				busy = false;
			}
		}



		/// <summary>
		/// Reloads into the existing document instance, unlike the watcher, which builds a new one
		/// and swaps it in.
		/// </summary>
		public static void Load()
		{
			xd.Load(XmlFilePath);
		}

		public static void Save()
		{
			xd.Save(XmlFilePath);
		}

		public static string BackupFilePath
		{
			get
			{
				return EditionOption.Current.ApplicationPath + "\\SpConfig_backup.xml";
			}
		}

		public static void Backup()
		{
			xd.Save(BackupFilePath);
		}

		public static void Restore()
		{
			// Overwrites the live file with the backup; this method does not touch the in-memory
			// document.
			File.Copy(BackupFilePath, XmlFilePath, true);
		}
		#endregion

		#region Getters
		static public IEnumerable<XmlElement> EnumElements(string name)
		{
			foreach (XmlElement xe in xd.SelectNodes("//" + name))
				yield return xe;
		}

		static public IEnumerable<string> EnumElementAttr(string elementName, string attributeName)
		{
			foreach (XmlElement xe in xd.SelectNodes("//" + elementName))
				yield return xe.GetAttribute(attributeName);
		}

		/// <summary>
		/// Searches the whole document and returns the first match in document order, or null. The
		/// comparison is case-sensitive.
		/// </summary>
		static public XmlElement GetElement(string elementName, string attrNameEq, string attrValueEq)
		{
			return (XmlElement)xd.SelectSingleNode("//" + elementName + "[@" + attrNameEq + "='" + attrValueEq + "']");
		}

		/// <summary>
		/// Matches case-insensitively by walking every element. An element without the attribute
		/// never matches, even when the wanted value is empty.
		/// </summary>
		static public XmlElement GetElementIgnoreCase(string elementName, string attrNameEq, string attrValueEq)
		{
			foreach (XmlElement xe in xd.SelectNodes("//" + elementName))
			{
				if (xe.HasAttribute(attrNameEq) && string.Compare(xe.GetAttribute(attrNameEq), attrValueEq, StringComparison.InvariantCultureIgnoreCase) == 0)
					return xe;
			}
			return null;
		}

		/// <summary>
		/// Returns null both when no element matches and when the attribute is absent, so an
		/// existing empty attribute can be told apart from a missing one.
		/// </summary>
		static public string GetElementAttr(string elementName, string attrNameEq, string attrValueEq, string getAttrName)
		{
			XmlElement xe = (XmlElement)xd.SelectSingleNode("//" + elementName + "[@" + attrNameEq + "='" + attrValueEq + "']");
			if (xe == null)
				return null;
			if (!xe.HasAttribute(getAttrName))
				return null;
			return xe.GetAttribute(getAttrName);
		}

		static public IEnumerable<PrintListener> EnumPrintListeners()
		{
			foreach (XmlElement xe in EnumElements("PrintListener"))
				yield return new PrintListener(xe);
		}

		/// <summary>
		/// Compares address and port as plain strings, so "9100" and "09100" differ.
		/// </summary>
		static public PrintListener GetPrintListener(string address, string port)
		{
			foreach (PrintListener pl in SpConfigXml.EnumPrintListeners())
				if (pl.address == address && pl.port == port)
					return pl;
			return null;
		}

		static public IEnumerable<ControlPanel> EnumControlPanels()
		{
			foreach (XmlElement xe in EnumElements("ControlPanel"))
				yield return new ControlPanel(xe);
		}

		static public ControlPanel GetControlPanel(string address)
		{
			foreach (ControlPanel cp in EnumControlPanels())
				if (cp.address == address && cp.printDeviceAddresses.Contains(address))
					return cp;
			return null;
		}

		/// <summary>
		/// Filters on the exact model attribute; an empty model matches only elements whose model
		/// attribute is set to an empty value.
		/// </summary>
		static public IEnumerable<PrintDevice> EnumPrintDevices(string model)
		{
			foreach (XmlElement xe in xd.SelectNodes("//PrintDevice[@model='" + model + "']"))
				yield return new PrintDevice(xe);
		}


		static public IEnumerable<PrintDevice> EnumPrintDevices()
		{
			foreach (XmlElement xe in EnumElements("PrintDevice"))
				yield return new PrintDevice(xe);
		}

		/// <summary>
		/// Used by AddPrintListener() in AgentCommand
		/// </summary>
		/// <param name="address"></param>
		/// <returns></returns>
		static public int GetMaxPrintListenerPort(string address)
		{
			// The result never drops below 9100, and ports that are not numbers are skipped. Ports
			// 9100, 9105 and "x" give 9105; no listeners gives 9100.
			int result = 9100;
			foreach (XmlElement xe in xd.SelectNodes("//PrintListener[@address='" + address + "']"))
			{
				string p = xe.GetAttribute("port");
				if (string.IsNullOrEmpty(p))
					continue;
				int n;
				if( int.TryParse(p, out n))
				{
					if (n > result)
						result = n;
				}
			}
			return result;
		}

		/// <summary>
		/// Used by GetControlConfig() in AgentQuery
		/// </summary>
		/// <param name="itemName"></param>
		/// <param name="keyName"></param>
		/// <param name="valueName"></param>
		/// <returns></returns>
		static public SortedDictionary<string,string> GetSortedItems( string itemName, string keyName, string valueName)
		{
			// When keys repeat, the last element in document order wins. A missing key attribute
			// becomes the empty-string key. Entries come back ordered by the default string
			// comparer.
			SortedDictionary<string, string> result = new SortedDictionary<string, string>();
			foreach (XmlElement xe in xd.SelectNodes("//" + itemName))
				result[xe.GetAttribute(keyName)] = xe.GetAttribute(valueName);
			return result;
		}
		#endregion

		#region Updaters

		/// <summary>
		/// Used by AddPrintListener() in AgentCommand
		/// </summary>
		/// <param name="address"></param>
		/// <param name="port"></param>
		/// <param name="actions"></param>
		/// <param name="deviceModel"></param>
		static public void SavePrintListener( string address, string port, string actions, string deviceModel)
		{
			string elemName = "PrintListener";
			// Upsert keyed on address and port together: a new element gets both, while actions
			// and deviceModel are overwritten in either case. The file is saved on every call.
			XmlElement xe = (XmlElement)xd.SelectSingleNode("//" + elemName + "[@address='" + address + "' and @port='" + port + "']");
			if (xe == null)
			{
				xe = AddXmlElement( elemName);
				xe.SetAttribute( "address", address);
				xe.SetAttribute("port", port);
			}
			xe.SetAttribute("actions", actions);
			xe.SetAttribute("deviceModel", deviceModel);
			Save();
		}


		#endregion

		#region Implementation

		private static XmlElement AddXmlElement(string elemName)
		{
			// Appended as the last child of the root, after a line-break text node; callers set
			// the attributes afterwards.
			XmlElement xe = xd.CreateElement(elemName);
			xd.DocumentElement.AppendChild(xd.CreateWhitespace("\r\n"));
			xd.DocumentElement.AppendChild(xe);
			return xe;
		}

		#endregion
	}
}
