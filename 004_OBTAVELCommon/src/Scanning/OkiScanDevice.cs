/*
 * Brings a device's scan profiles into line with a set of profiles from the database. The device's
 * profiles are loaded lazily on first access to Profiles; each one carries its attributes and an
 * action that starts as Delete. Sync marks each database profile found on the device as NoAction
 * and updates any attributes that differ. It adds the database profiles the device lacks, then
 * deletes every device profile still marked Delete. Model-specific OkiWebScan and IProfileCompare
 * helpers, chosen in the constructor, make the web calls and compare the attributes.
 */
using System;
using System.Collections.Generic;
using PSVCore;

namespace OBTAVEL.Common.Scanning
{
    public class OkiScanDevice : OBTAVEL.Common.Accounting.VelrotroPjlDevice, IScanDevice
    {
        private OkiWebScan m_objOkiWebScan;
        private IProfileCompare m_objProfileCompare;
        private Dictionary<string, ScanProfileInDevice> m_dProfiles = null;

        public OkiScanDevice(int p_id, string model, string address, string  macAddress, string manufacturer, string strPassword)
            : base(p_id, model, address, macAddress, manufacturer)
        {
            // Only MC860 and MB460 get helpers; for any other model both helper fields stay null.
            switch (model)
            {
                case "MC860":
                    m_objOkiWebScan = new MC860Scan(address, "root", strPassword);
                    m_objProfileCompare = new MC860ProfileCompare();
                    break;
                case "MB460":
                    m_objOkiWebScan = new MB460Scan(address, "root", strPassword);
                    m_objProfileCompare = new MB460ProfileCompare();
                    break;
            }
        }

        #region IScanDevice Members


        /// <summary>
        /// Delegates to Sync. pdb and updateFolder are not used, and errors reach the caller as the
        /// exception Sync throws.
        /// </summary>
        public void SetProfiles(IEnumerable<ScanProfile> profiles, ObtavelDatabase pdb, UpdateScanProfileFolder updateFolder)
        {
            List<string> lstErrors = new List<string>();
            Sync(profiles, out lstErrors);
        }

        #endregion

        #region IScanDevice Members


        /// <summary>
        /// Loaded on first access and then kept for the lifetime of this instance; adds and deletes
        /// made by Sync are not read back into it.
        /// </summary>
        public Dictionary<string, ScanProfileInDevice> Profiles
        {
            get
            {
                if (m_dProfiles != null)
                {
                    return m_dProfiles;
                }
                LoadProfiles();
                return m_dProfiles;
            }
        }

        /// <summary>
        /// Lists the device's profiles and fetches each one's attributes, keyed by lower-cased name
        /// so that lookups ignore case. Two names that differ only in case share one entry, and the
        /// later one wins. Any error string is rethrown as an exception.
        /// </summary>
        private void LoadProfiles()
        {
            string strError = string.Empty;
            m_dProfiles = new Dictionary<string, ScanProfileInDevice>();

            Dictionary<int, string> profilesOnPrinter = m_objOkiWebScan.GetScanProfiles(out strError);
            if (!string.IsNullOrEmpty(strError))
            {
                throw new Exception(strError);
            }

            foreach (var item in profilesOnPrinter)
            {

                Dictionary<string, string> attributes = m_objOkiWebScan.GetProfileAttributes(item.Key, null,out strError);
                if (!string.IsNullOrEmpty(strError))
                {
                    throw new Exception(strError);
                }

                m_dProfiles[item.Value.ToLower()] = new ScanProfileInDevice(item.Value, item.Key, attributes);
            }
        }

        #endregion

        #region IScanDevice Members

        /// <summary>
        /// Matches database profiles to device profiles by lower-cased name. Errors from single
        /// updates, adds and deletes are collected so the remaining profiles are still processed.
        /// At the end they are joined without separators into one exception. An unexpected
        /// exception is added to the list and rethrown at once.
        /// </summary>
        public void Sync(IEnumerable<ScanProfile> profiles, out List<string> lstErrors)
        {
            lstErrors = new List<string>();
            string strError = string.Empty;
            try
            {
                foreach (ScanProfile profileFromDB in profiles)
                {
                    if (this.Profiles.ContainsKey(profileFromDB.Name.ToLower()))
                    {
                        ScanProfileInDevice profileInDevice = this.Profiles[profileFromDB.Name.ToLower()];
                        // Clearing the default Delete action keeps this profile out of the
                        // deletion pass below.
                        profileInDevice.eAction = Action.NoAction;
                        // Compare returns only the differing attributes, so a profile that already
                        // matches causes no post.
                        Dictionary<string, string> dAttribDifferences = m_objProfileCompare.Compare(profileFromDB, profileInDevice);
                        if (dAttribDifferences.Count > 0)
                        {
                            strError = string.Empty;
                            m_objOkiWebScan.SetProfileAttributes(profileInDevice.ProfileID, dAttribDifferences, out strError);
                            if (!string.IsNullOrEmpty(strError))
                            {
                                lstErrors.Add(strError);
                            }
                        }
                    }
                    else
                    {
                        strError = string.Empty;
                        this.AddProfileToDevice(profileFromDB, out strError);
                        if (!string.IsNullOrEmpty(strError))
                        {
                            lstErrors.Add(strError);
                        }
                    }
                }

                // Profiles added above never enter this dictionary, so only device profiles with
                // no database counterpart are still marked Delete here.
                foreach (ScanProfileInDevice profileInDevice in this.Profiles.Values)
                {
                    switch (profileInDevice.eAction)
                    {
                        case Action.Delete:
                            strError = string.Empty;
                            m_objOkiWebScan.DeleteProfile(profileInDevice.ProfileID, out strError);
                            if (!string.IsNullOrEmpty(strError))
                            {
                                lstErrors.Add(strError);
                            }
                            break;
                        default:
                            break;
                    }
                }

            }
            catch (Exception ex)
            {
                lstErrors.Add(ex.Message);
                throw ex;
            }

            if (lstErrors != null && lstErrors.Count > 0)
            {                    
                string strErrorMessage = string.Empty;
                foreach (string err in lstErrors)
                {
                    strErrorMessage += err;
                }
                
                throw new Exception(strErrorMessage);
            }
        }

        /// <summary>
        /// Builds the target from the profile's address and folder: address host and folder scans
        /// give //host/scans. Comparing against a null device profile yields the attributes to set
        /// on the new profile.
        /// </summary>
        private void AddProfileToDevice(ScanProfile spFromDB, out string strError)
        {
            strError = string.Empty;
            string strFtpTarget = "//" + spFromDB.Address + "/" + spFromDB.Folder;
            Dictionary<string, string> dAttributes = m_objProfileCompare.Compare(spFromDB, null);
            this.m_objOkiWebScan.AddProfile(spFromDB.Name, strFtpTarget, dAttributes, out strError);
        }

        #endregion
    }
}
