/*
 * Works out which scan-profile attributes on an MB460 device must change so that they match a
 * stored ScanProfile. It returns only those attribute keys, each mapped to its new string value.
 * Compare reads the device's current attributes from spInDevice, where null means none are known.
 * It then checks protocol, target URL, port, user ID, password and the subfolder flag in turn.
 * Missing or non-numeric device numbers fall back to defaults before comparing, and some changes
 * also write companion keys.
 */
using System;
using System.Collections.Generic;

namespace OBTAVEL.Common.Scanning
{
    /// <summary>
    /// Compares Scanning Profiles for MB460.
    /// </summary>
    public class MB460ProfileCompare : IProfileCompare
    {
        /// <summary>
        /// Maps protocol names to the numeric codes the device stores under WLSPROFILEPROTOCOL;
        /// these codes are written back as decimal strings.
        /// </summary>
        enum ProfileProtocol
        {
            FTP = 1353,
            CIFS = 1352
        }

        #region IProfileCompare Members

        /// <summary>
        /// spFromDB must not be null, because its Protocol is read directly. An empty result means
        /// the device already matches.
        /// </summary>
        public Dictionary<string, string> Compare(ScanProfile spFromDB, ScanProfileInDevice spInDevice)
        {
            Dictionary<string, string> dicDataInDevice = (spInDevice == null ? null : spInDevice.AttributesInDevice);
            Dictionary<string, string> dicDifferences = new Dictionary<string, string>();

            //Protocol
            string strOldProtocol = dicDataInDevice != null && dicDataInDevice.ContainsKey("WLSPROFILEPROTOCOL") ? dicDataInDevice["WLSPROFILEPROTOCOL"] : null;
            // An empty or null protocol means FTP; otherwise case and surrounding spaces are
            // ignored, so " cifs " becomes "CIFS".
            string strNewProtocol = string.IsNullOrEmpty(spFromDB.Protocol) ? "FTP" : spFromDB.Protocol.Trim().ToUpper();
            // Any other name, for example "HTTP", falls through the switch and keeps this FTP
            // default.
            ProfileProtocol newProtocol = ProfileProtocol.FTP;
            switch (strNewProtocol)
            {
                case ("FTP"):
                    newProtocol = ProfileProtocol.FTP;
                    break;
                case ("CIFS"):
                    newProtocol = ProfileProtocol.CIFS;
                    break;
            }
            int intOldProtocol = 0;
            // A missing or non-numeric device value is treated as CIFS. A stored protocol of CIFS
            // against an empty device therefore gives no protocol change, while FTP gives 1353
            // plus its encipher code.
            if (!Int32.TryParse(strOldProtocol, out intOldProtocol))
                intOldProtocol = (int)ProfileProtocol.CIFS;
            if ((int)newProtocol != intOldProtocol)
            {
                // The encipher key is written only together with a protocol change, never on its
                // own.
                dicDifferences["WLSPROFILEPROTOCOL"] = ((int)newProtocol).ToString();
                //Also check Encipher
                if (newProtocol == ProfileProtocol.FTP)
                    dicDifferences["WLSPROFILEENCIPHER"] = "1407";
                if (newProtocol == ProfileProtocol.CIFS)
                    dicDifferences["WLSPROFILEENCIPHER"] = "1410";
            }

            //TargetURL
            string strOldTargetURL = dicDataInDevice != null && dicDataInDevice.ContainsKey("WLSPROFILETARGETURL") ? dicDataInDevice["WLSPROFILETARGETURL"] : null;
            // Built from Address and Folder, so Address "srv" and Folder "scans" give
            // "//srv/scans". A null part is concatenated as an empty string.
            string strNewTargetURL = "//" + spFromDB.Address + "/" + spFromDB.Folder;
            // Case-insensitive, as for the other string fields but the password.
            if (string.Compare(strOldTargetURL, strNewTargetURL, StringComparison.InvariantCultureIgnoreCase) != 0)
            {
                // The protocol-specific URL key follows the new protocol. It is written only when
                // the generic URL differs, not when the protocol alone changes.
                dicDifferences["WLSPROFILETARGETURL"] = strNewTargetURL;
                //Also change the specific field for the protocol
                if (newProtocol == ProfileProtocol.FTP)
                    dicDifferences["WLSPROFILETARGETURLFTP"] = strNewTargetURL;
                if (newProtocol == ProfileProtocol.CIFS)
                    dicDifferences["WLSPROFILETARGETURLCIFS"] = strNewTargetURL;
            }

            string strOldPort = dicDataInDevice != null && dicDataInDevice.ContainsKey("WLSPROFILEPORT") ? dicDataInDevice["WLSPROFILEPORT"] : null;
            int intNewPort = spFromDB.Port;
            int intOldPort = -1;
            // A missing or non-numeric port is taken as 445, so a stored port of 445 then counts
            // as unchanged.
            if (!Int32.TryParse(strOldPort, out intOldPort))
                intOldPort = 445;
            if (intNewPort != intOldPort)
            {
                dicDifferences["WLSPROFILEPORT"] = intNewPort.ToString();
            }

            string strOldUserId = dicDataInDevice != null && dicDataInDevice.ContainsKey("WLSPROFILEUSERID") ? dicDataInDevice["WLSPROFILEUSERID"] : null;
            string strNewUserId = spFromDB.Username;
            // string.Compare orders null before any string, so a device without a user ID always
            // differs unless Username is also null.
            if (string.Compare(strOldUserId, strNewUserId, StringComparison.InvariantCultureIgnoreCase) != 0)
            {
                dicDifferences["WLSPROFILEUSERID"] = strNewUserId;
            }

            string strOldPasswd = dicDataInDevice != null && dicDataInDevice.ContainsKey("WLSPROFILEPASSWD") ? dicDataInDevice["WLSPROFILEPASSWD"] : null;
            string strNewPasswd = spFromDB.Password;
            // A null stored password against an absent device value compares equal, so nothing is
            // written for it.
            if (string.Compare(strOldPasswd, strNewPasswd, StringComparison.Ordinal) != 0)
            {
                dicDifferences["WLSPROFILEPASSWD"] = strNewPasswd;
            }

            //Subfolder
            string strOldSubFolderEnabled = dicDataInDevice != null && dicDataInDevice.ContainsKey("WLSPROFILESUBFOLDER") ? dicDataInDevice["WLSPROFILESUBFOLDER"] : null;
            string strNewSubfolderEnabled = "1356"; // (1356 = enable)

            // The wanted flag is fixed, so any other value, or no value on the device, adds this
            // key.
            if (string.Compare(strOldSubFolderEnabled, strNewSubfolderEnabled, StringComparison.InvariantCultureIgnoreCase) != 0)
            {
                dicDifferences["WLSPROFILESUBFOLDER"] = strNewSubfolderEnabled;
            }
            return dicDifferences;
        }

        #endregion
    }
}
