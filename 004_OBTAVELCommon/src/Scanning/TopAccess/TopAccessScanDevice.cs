/*
 * Pushes stored scan profiles to a TopAccess device as numbered template groups, and maps a device
 * subfolder name back to a stored profile. SetProfiles first deletes every template group on the
 * device. It then numbers the profiles from 1 and forces each folder's last segment to equal that
 * number. It also configures the shared remote location from the first profile and saves one
 * template group per profile. GetProfileId reverses the numbering: it reads the leading number of
 * a subfolder name and finds the stored profile for that device whose folder ends in the same
 * number.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OBTAVEL.Common.Accounting.TopAccess;
using PSVCore;
using OBTAVEL.Common.Scanning.TopAccess;

namespace OBTAVEL.Common.Scanning.TopAccess
{
    public class TopAccessScanDevice : TopAccessDevice, IScanDevice
    {
        #region IScanDevice Members

        public TopAccessScanDevice(int p_id, string model, string address, string macAddress)
            : base(p_id, model, address, macAddress)
        {
        }

        /// <summary>
        /// Existing groups are removed before any are saved. This way the new ids 1, 2, 3 cannot
        /// meet groups left from an earlier call.
        /// </summary>
        public void SetProfiles(IEnumerable<ScanProfile> profiles, PsvDatabase pdb, UpdateScanProfileFolder updateFolder)
        {
            foreach (var templateGroup in TopAccessTemplateGroup.Load(this))
            {
                templateGroup.Delete(this);
            }

            string folder = null;
            int templateId = 1;
            foreach (ScanProfile p in profiles)
            {
                // folder starts as the profile's own folder and is rewritten only when its last
                // segment is wrong. Only the first profile's folder, minus its last segment,
                // becomes the device's remote location path.
                folder = p.Folder;
                //PSV only supports two levels: \\server\share\[profileId]
                //So the subfolder created for PSV should one level lower if the profile has a folder specified.
                if (GetLowestSubFolder(p.Folder) != templateId.ToString())
                {
                    // The last segment is replaced by the profile's number, so the second
                    // profile's folder ending in 7 ends in 2 instead. updateFolder receives the
                    // profile name and the new folder; profiles that already end in the right
                    // number are not reported.
                    folder = RemoveLowestSubFolder(p.Folder) + "/" + templateId;
                    updateFolder(p.Name, folder);
                }

                //Remote location is set from the first profile
                if (templateId == 1)
                    ConfigureDevice(RemoveLowestSubFolder(folder), p);

                //The templateGroup is the equivalent of a scanning profile. Only one can exist for each profile at a time.
                TopAccessTemplateGroup templateGroup = new TopAccessTemplateGroup();
                // The group id equals the folder's final number, which is what GetProfileId later
                // matches against.
                templateGroup.Id = templateId;
                templateGroup.Name = p.Name;
                templateGroup.Save(this);

                //Each profile corresponds to a scan location, which can be ScanToFile or ScanToStore.
                TopAccessTemplate template = new TopAccessTemplate();
                // Each group holds exactly one template, with id 1, and Save is given templateId
                // to place it under its group. The settings below are the same for every profile.
                template.Id = 1;
                template.Agent = TopAccessTemplateAgent.ScanToFile;
                template.Caption1 = "Scan to";
                template.Caption2 = "Network";
                template.FileFormat = TopAccessFileFormat.PDF_Multi;
                template.FileUseRemoteLocation1 = true;
                template.FileDocName = "Scan";
                template.FileDocAddDateTime = true;
                template.ScanPageMode = TopAccessScanPageMode.DuplexBook;
                template.ScanColorMode = TopAccessScanColorMode.AutoColor;
                template.ScanPageSize = TopAccessScanPageSize.Auto;
                template.ScanResolution = TopAccessScanResolution._300dpi;
                template.ScanRotation = TopAccessScanRotation.Rotate0;
                template.Save(templateId, this);

                // The counter advances once per profile. With no profiles, nothing is configured
                // and the device is left with no template groups.
                templateId++;
            }
        }

        #endregion

        private static string RemoveLowestSubFolder(string folder)
        {
            // Both slash kinds separate segments and empty segments are dropped, so "\\srv\share\"
            // and "srv/share" split alike. A null folder becomes an empty string first.
            string[] parts = (folder ?? "").Split(new char[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
            return parts.Length == 0 ? "" : StringArrayExtension.Join(parts, "/", 0, parts.Length - 1);
        }
        /// <summary>
        /// Returns null when the folder has no segments.
        /// </summary>
        private static string GetLowestSubFolder(string folder)
        {
            // For example, "\\srv\scans\3" yields "3"; a trailing slash does not produce an empty
            // last segment.
            string[] parts = (folder ?? "").Split(new char[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
            return parts.Length == 0 ? null : parts[parts.Length - 1];
        }

        private TopAccessRemoteLocation.TransferProtocol GetDeviceProtocol(string profileProtocol)
        {
            return TopAccessRemoteLocation.TransferProtocol.FTP;
        }

        private void ConfigureDevice(string remoteLocationFolder, ScanProfile profile)
        {
            // The same remote location object is assigned to both scan locations below.
            TopAccessRemoteLocation rl = new TopAccessRemoteLocation();
            rl.Protocol = GetDeviceProtocol(profile.Protocol);
            rl.ServerName = profile.Address;
            // Port is narrowed to ushort, so the stored port must already lie in 0–65535 to arrive
            // unchanged.
            rl.Port = (ushort)profile.Port;
            rl.NetworkPath = remoteLocationFolder;
            rl.UserName = profile.Username;
            rl.Password = profile.Password;

            // The device's current configuration is loaded, the settings below are set on it, and
            // it is saved back.
            TopAccessScanConfiguration config = TopAccessScanConfiguration.Load(this);
            config.UseSubFolder = true;
            config.AllowRemoteScanDestination = true;
            config.DefaultScanDestination = TopAccessSaveAsFileDestination.RemoteLocation1;
            config.AllowCustomRemoteScanLocation1 = false;
            config.AllowCustomRemoteScanLocation2 = false;
            config.AllowRemoteFaxDesintation = false;
            config.DocumentExpirationDays = 30;
            config.RemoteScanLocation1 = rl;
            config.RemoteScanLocation2 = rl;
            config.Save(this);
        }

        /// <summary>
        /// Returns the stored profile id for p_id whose folder ends in the number that starts
        /// subFolder. It returns -1 when subFolder has no leading number or no row matches.
        /// subFolder must not be null.
        /// </summary>
        public static int GetProfileId(int p_id, string subFolder, PsvDatabase pdb)
        {
            //The subfolder must start with a number, otherwise it means we were not the ones who set it
            int templateId;
            // Only the text before the first '-' is parsed, so "2-Scan" gives 2, while "Scan-2"
            // fails and returns -1.
            if (!Int32.TryParse(subFolder.Split(new char[] { '-' })[0], out templateId))
                return -1;

            pdb.DotSql.Select.Fld(ScanProfile.dfID).CM.Fld(ScanProfile.dfFolder).From.Tbl(ScanProfile.TableName).Where.Fld(ScanProfile.dfP_ID).EQ.Int(p_id).GetReader();
            while (pdb.Read())
            {
                int dbId = pdb.ReadInt0(ScanProfile.dfID);
                string dbFolder = pdb.ReadStrN(ScanProfile.dfFolder);

                int templateIdFromDbFolder;
                // Rows with an empty folder or a non-numeric last segment are skipped, and the
                // first matching row in reader order wins.
                if (!string.IsNullOrEmpty(dbFolder) && Int32.TryParse(GetLowestSubFolder(dbFolder), out templateIdFromDbFolder) && templateId == templateIdFromDbFolder)
                    return dbId;
            }
            return -1;

        }
    }

}
