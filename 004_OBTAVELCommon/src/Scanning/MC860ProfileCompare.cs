/*
 * Computes the attribute changes an MC860 device needs so that its scan profile matches a stored
 * ScanProfile. The returned dictionary holds only the keys whose values must change. Compare
 * checks protocol, target URL, port, user ID and password in that order against the device's
 * attributes, and treats a null spInDevice as a device with none set. Absent or non-numeric device
 * numbers fall back to fixed defaults before comparing. A protocol change also writes an encipher
 * code and two center-erase values, and a URL change also writes the URL key for the chosen
 * protocol.
 */
using System;
using System.Collections.Generic;

namespace OBTAVEL.Common.Scanning
{
    public class MC860ProfileCompare : IProfileCompare
    {
        /// <summary>
        /// Numeric protocol codes stored under WLSPROFILEPROTOCOL; HTTP is accepted here alongside
        /// FTP and CIFS.
        /// </summary>
        enum ProfileProtocol
        {
            FTP = 1376,
            CIFS = 1375,
            HTTP = 1377
        }

        #region IProfileCompare Members

        /// <summary>
        /// spFromDB must not be null. When device attributes are absent, most fields show up as
        /// differences.
        /// </summary>
        public Dictionary<string, string> Compare(ScanProfile spFromDB, ScanProfileInDevice spInDevice)
        {
            Dictionary<string, string> dicDataInDevice = (spInDevice == null ? null : spInDevice.AttributesInDevice);
            Dictionary<string, string> dicDifferences = new Dictionary<string, string>();

            //Protocol
            string strOldProtocol = dicDataInDevice != null && dicDataInDevice.ContainsKey("WLSPROFILEPROTOCOL") ? dicDataInDevice["WLSPROFILEPROTOCOL"] : null;
            // An empty or null Protocol means FTP, and " http " normalises to "HTTP", which
            // selects 1377.
            string strNewProtocol = string.IsNullOrEmpty(spFromDB.Protocol) ? "FTP" : spFromDB.Protocol.Trim().ToUpper();
            ProfileProtocol newProtocol = ProfileProtocol.FTP;
            // Names outside the three cases, such as "SMB", leave newProtocol at FTP.
            switch (strNewProtocol)
            {
                case ("FTP"):
                    newProtocol = ProfileProtocol.FTP;
                    break;
                case ("CIFS"):
                    newProtocol = ProfileProtocol.CIFS;
                    break;
                case ("HTTP"):
                    newProtocol = ProfileProtocol.HTTP;
                    break;
            }
            int intOldProtocol = 0;
            // With no readable device value the old protocol is assumed to be CIFS (1375). In that
            // case only FTP or HTTP is reported as a change.
            if (!Int32.TryParse(strOldProtocol, out intOldProtocol))
                intOldProtocol = (int)ProfileProtocol.CIFS;
            if ((int)newProtocol != intOldProtocol)
            {
                dicDifferences["WLSPROFILEPROTOCOL"] = ((int)newProtocol).ToString();
                //Also check Encipher
                if (newProtocol == ProfileProtocol.FTP)
                {
                    // The center-erase millimetre value depends on the protocol (1 for FTP, 3 for
                    // CIFS and HTTP), while the inch value stays 0.1. All three keys appear only
                    // with a protocol change.
                    dicDifferences["WLSPROFILEENCIPHER"] = "1423";
                    dicDifferences["WLSSCANTOFUNCCENTERERASEMM"] = "1";
                    dicDifferences["WLSSCANTOFUNCCENTERERASEINCH"] = "0.1";
                }
                if (newProtocol == ProfileProtocol.CIFS)
                {
                    dicDifferences["WLSPROFILEENCIPHER"] = "1429";
                    dicDifferences["WLSSCANTOFUNCCENTERERASEMM"] = "3";
                    dicDifferences["WLSSCANTOFUNCCENTERERASEINCH"] = "0.1";
                }
                if (newProtocol == ProfileProtocol.HTTP)
                {
                    dicDifferences["WLSPROFILEENCIPHER"] = "1426";
                    dicDifferences["WLSSCANTOFUNCCENTERERASEMM"] = "3";
                    dicDifferences["WLSSCANTOFUNCCENTERERASEINCH"] = "0.1";
                }
            }

            //TargetURL
            string strOldTargetURL = dicDataInDevice != null && dicDataInDevice.ContainsKey("WLSPROFILETARGETURL") ? dicDataInDevice["WLSPROFILETARGETURL"] : null;
            string strNewTargetURL = "//" + spFromDB.Address + "/" + spFromDB.Folder;
            if (string.Compare(strOldTargetURL, strNewTargetURL, StringComparison.InvariantCultureIgnoreCase) != 0)
            {
                // Only the URL key for the new protocol is set; the keys for the other protocols
                // are not included in the result.
                dicDifferences["WLSPROFILETARGETURL"] = strNewTargetURL;
                //Also change the specific field for the protocol
                if (newProtocol == ProfileProtocol.FTP)
                    dicDifferences["WLSPROFILETARGETURLFTP"] = strNewTargetURL;
                if (newProtocol == ProfileProtocol.CIFS)
                    dicDifferences["WLSPROFILETARGETURLCIFS"] = strNewTargetURL;
                if (newProtocol == ProfileProtocol.HTTP)
                    dicDifferences["WLSPROFILETARGETURLHTTP"] = strNewTargetURL;
            }

            string strOldPort = dicDataInDevice != null && dicDataInDevice.ContainsKey("WLSPROFILEPORT") ? dicDataInDevice["WLSPROFILEPORT"] : null;
            int intNewPort = spFromDB.Port;
            int intOldPort = -1;
            // An absent port defaults to 445, so a profile with Port 21 against an empty device
            // yields "21".
            if (!Int32.TryParse(strOldPort, out intOldPort))
                intOldPort = 445;
            if (intNewPort != intOldPort)
            {
                dicDifferences["WLSPROFILEPORT"] = intNewPort.ToString();
            }

            string strOldUserId = dicDataInDevice != null && dicDataInDevice.ContainsKey("WLSPROFILEUSERID") ? dicDataInDevice["WLSPROFILEUSERID"] : null;
            string strNewUserId = spFromDB.Username;
            // A null device value differs from any non-null Username, because string.Compare
            // orders null first.
            if (string.Compare(strOldUserId, strNewUserId, StringComparison.InvariantCultureIgnoreCase) != 0)
            {
                dicDifferences["WLSPROFILEUSERID"] = strNewUserId;
            }

            string strOldPasswd = dicDataInDevice != null && dicDataInDevice.ContainsKey("WLSPROFILEPASSWD") ? dicDataInDevice["WLSPROFILEPASSWD"] : null;
            string strNewPasswd = spFromDB.Password;
            // Passwords are compared exactly, including case.
            if (string.Compare(strOldPasswd, strNewPasswd, StringComparison.Ordinal) != 0)
            {
                dicDifferences["WLSPROFILEPASSWD"] = strNewPasswd;
            }

            // No subfolder flag is checked here. The result holds at most nine keys: protocol,
            // encipher, two erase values, the generic URL, one protocol-specific URL, port, user
            // ID and password.
            return dicDifferences;
        }        

        #endregion
    }
}
