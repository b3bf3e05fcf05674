/*
 * Reads and writes up to four scan file destinations through a Xerox device's embedded web pages.
 * Loading fetches the file-repository setup page, cuts out the script block that fills fileDests,
 * and passes each AddEntry(...) argument list to XeroxRemoteLocation.Load under its slot index.
 * Saving first reloads the device's current destinations, then compares them slot by slot: a slot
 * set to null that was filled is deleted, a changed slot is edited, a newly filled slot is added,
 * and an unchanged or still-empty slot sends nothing. Parse failures while loading are reported as
 * InvalidOperationException with one shared message.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

using OBTAVEL.Common.Accounting.Xerox;

namespace OBTAVEL.Common.Scanning.Xerox
{
    public class XeroxScanConfiguration
    {
        private const string ERROR_UNABLE_TO_LOAD_REMOTE_LOCATIONS = "Unable to load remote locations from device.";

        /// <summary>
        /// Four fixed slots, where the array index is the device slot number sent as delIndex and
        /// no=; in Save, a null entry means the slot should be empty.
        /// </summary>
        private XeroxRemoteLocation[] _RemoteLocations = new XeroxRemoteLocation[4];
        /// <summary>
        /// Returns the array itself, so callers change slots in place and then call Save.
        /// </summary>
        public XeroxRemoteLocation[] RemoteLocations { get { return _RemoteLocations; } }

        public static XeroxScanConfiguration Load(XeroxDevice device)
        {
            XeroxScanConfiguration scanConfig = new XeroxScanConfiguration();

            scanConfig.LoadRemoteLocations(device);

            return scanConfig;
        }

        /// <summary>
        /// The device is read again before anything is posted, so that only slots that differ from
        /// the device's current state are deleted, edited or added.
        /// </summary>
        public void Save(XeroxDevice device)
        {
            XeroxScanConfiguration oldScanConfig = Load(device);

            SaveRemoteLocations(device, oldScanConfig);
        }

        private void LoadRemoteLocations(XeroxDevice device)
        {
            // Get the list of file destinations from the device.
            string sHtml = XeroxWeb.Get(device.Address, "properties/Services/networkScanning/netScan_fileRepSetup.dhtml",
                device.Password);

            // The first "fileDests[i++]=new" statement anchors the list, and the next "}" after it
            // ends it.
            int iPosOpen = sHtml.IndexOf("fileDests[i++]=new");
            if (iPosOpen == -1)
            {
                throw new InvalidOperationException(ERROR_UNABLE_TO_LOAD_REMOTE_LOCATIONS);
            }

            int iPosClose = sHtml.IndexOf("}", iPosOpen);
            if (iPosClose == -1)
            {
                throw new InvalidOperationException(ERROR_UNABLE_TO_LOAD_REMOTE_LOCATIONS);
            }

            string[] saDestinations = sHtml.Substring(iPosOpen, iPosClose - iPosOpen - 1).Trim().Split('\n');

            // Parse the file destinations in 'saDestinations'.
            for (int i = 0; i < RemoteLocations.Length; i++)
            {
                // Parse the next item from the list of file destinations.
                iPosOpen = 0;
                // iPosOpen is reset to 0 for each line and passed by ref; on success it is used as
                // the start of the argument text.
                if (!saDestinations[i].FindEndOf("AddEntry(", ref iPosOpen))
                {
                    throw new InvalidOperationException(ERROR_UNABLE_TO_LOAD_REMOTE_LOCATIONS);
                }

                iPosClose = saDestinations[i].IndexOf(")", iPosOpen);
                if (iPosClose == -1)
                {
                    throw new InvalidOperationException(ERROR_UNABLE_TO_LOAD_REMOTE_LOCATIONS);
                }

                // Store the retrieved file destination.
                try
                {
                    // The substring again stops one character before ")"; for example, iPosOpen 10
                    // and iPosClose 20 give characters 10 to 18. The text is split on every comma,
                    // and any exception from parsing is wrapped with the shared message.
                    RemoteLocations[i] = XeroxRemoteLocation.Load(i,
                        saDestinations[i].Substring(iPosOpen, iPosClose - iPosOpen - 1).Split(','));
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException(ERROR_UNABLE_TO_LOAD_REMOTE_LOCATIONS, ex);
                }
            }
        }

        private void SaveRemoteLocations(XeroxDevice device, XeroxScanConfiguration oldScanConfig)
        {
            // Get the list of file destinations from the device.
            XeroxWeb.Get(device.Address, "properties/Services/networkScanning/netScan_fileRepSetup.dhtml",
                device.Password);

            // Save each file destination.
            for (int i = 0; i < RemoteLocations.Length; i++)
            {
                // A null builder means nothing is posted for this slot.
                StringBuilder sb = null;

                // Check if should remove this file destination.
                if (RemoteLocations[i] == null)
                {
                    // A delete is sent only when the device had a destination in this slot.
                    if (oldScanConfig.RemoteLocations[i] != null)
                    {
                        XeroxWeb.Post(device.Address, "properties/Services/networkScanning/netScanDelFileDest.cgi",
                            "delIndex=" + i.ToString(), device.Password);
                    }
                }
                // Check if should modify this file destination.
                else if (oldScanConfig.RemoteLocations[i] != null)
                {
                    // Check if the file destination has changed.
                    if (!RemoteLocations[i].Equals(oldScanConfig.RemoteLocations[i]))
                    {
                        // Build the URL to edit an existing file destination.
                        sb = new StringBuilder("action=2&editType=1&no=" + i);
                    }
                }
                else
                {
                    // Build the URL to add a new file destination.
                    sb = new StringBuilder("action=1&addType=1");
                }

                // Check if need to build the URL to modify a file destination.
                if (sb != null)
                {
                    // The slot index tells the device which entry to add or replace.
                    sb.Append("&no=");
                    sb.Append(i);

                    sb.Append("&friendlyName=");
                    sb.Append(EncodeFormValue(RemoteLocations[i].Name));

                    sb.Append("&protocol=");
                    // The protocol is sent as the integer value of its enum.
                    sb.Append((int) RemoteLocations[i].Protocol);

                    sb.Append("&destHostType=");
                    sb.Append((Regex.IsMatch(RemoteLocations[i].Address.Trim(),
                        "\\b(25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)\\.(25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)\\.(25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)\\.(25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)\\b") ? "1" : "2"));

                    sb.Append("&destHostAddress=");
                    sb.Append(RemoteLocations[i].Address);

                    sb.Append("&portNo=");
                    sb.Append(RemoteLocations[i].Port);

                    // NetworkPath is sent as shareName for SMB and as httpPath for HTTP or HTTPS;
                    // other protocols send neither field.
                    if (RemoteLocations[i].Protocol == XeroxRemoteLocation.TransferProtocol.SMB)
                    {
                        sb.Append("&shareName=");
                        sb.Append(EncodeFormValue(RemoteLocations[i].NetworkPath));
                    }

                    if (RemoteLocations[i].Protocol == XeroxRemoteLocation.TransferProtocol.HTTP ||
                        RemoteLocations[i].Protocol == XeroxRemoteLocation.TransferProtocol.HTTPS)
                    {
                        sb.Append("&httpPath=");
                        sb.Append(EncodeFormValue(RemoteLocations[i].NetworkPath));
                    }

                    sb.Append("&docPath=");
                    sb.Append(EncodeFormValue(RemoteLocations[i].DocumentPath));

                    sb.Append("&loginName=");
                    sb.Append(EncodeFormValue(RemoteLocations[i].UserName));

                    sb.Append("&password=");
                    // The same password fills both password and confirmPassword; a null password
                    // encodes to null, so both fields are sent empty and saveNewPassword is OFF.
                    sb.Append(EncodeFormValue(RemoteLocations[i].Password));

                    sb.Append("&confirmPassword=");
                    sb.Append(EncodeFormValue(RemoteLocations[i].Password));

                    sb.Append("&saveNewPassword=");
                    sb.Append(RemoteLocations[i].Password != null ? "ON" : "OFF");
                }

                // Check if should submit the file destination for modification.
                if (sb != null)
                {
                    // Adds and edits post to the same endpoint; the action field set above tells
                    // them apart.
                    XeroxWeb.Post(device.Address, "properties/Services/networkScanning/netScanAddFileDest.cgi", sb.ToString(),
                        device.Password);
                }
            }
        }

        /// <summary>
        /// Null passes through unchanged, so Append adds nothing; any other value is
        /// percent-encoded, for example "My Docs" becomes "My%20Docs".
        /// </summary>
        private static string EncodeFormValue(string value)
        {
            return value == null ? null : Uri.EscapeDataString(value);
        }
    }
}
