/*
 * Reads scan-to profiles from an MC860 device's web pages by giving the shared OkiWebScan logic a
 * fixed list of form fields, and releases the device's profile lock after each read. The
 * constructor builds the field list once and stores it in _Elements, which the base class reads
 * through the Elements override. GetProfileAttributes runs the base read first, because the unlock
 * token is one of the values that read returns. It then posts that token back to the device so the
 * same profile can be read again later. Errors from either step end up in strError, not in an
 * exception.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Security.Cryptography;
using PSVCore.Web;

namespace OBTAVEL.Common
{
    /// <summary>
    /// MC860-specific scanner access: it only adds the field list and the unlock step to the shared
    /// OkiWebScan behaviour.
    /// </summary>
    public class MC860Scan :OkiWebScan
    {
        /// <summary>
        /// Holds the complete field list built in the constructor. It is never changed afterwards
        /// and is handed out as is by Elements.
        /// </summary>
        List<ElementType> _Elements;

        public MC860Scan(string strIPAddress, string strUserName, string strPassword)
            : base(strIPAddress, strUserName, strPassword)
        {
            // Each entry pairs a device form field name with the kind of control it is listed
            // under, "input" or "select". Entries are added in a fixed order, so inserting a field
            // means adding it at the position where it should be read.
            List<ElementType> elements = new List<ElementType>();
            ElementType profileIndexElement = new ElementType();
            // The profile number and name fields come first, followed by the destination settings:
            // protocol, the per-protocol target URLs, port, passive mode, credentials, encipher
            // and file name.
            profileIndexElement.name = "WLSPROFILENUMBER";
            profileIndexElement.type = "input";
            elements.Add(profileIndexElement);
            ElementType profileTargetURLElement = new ElementType();
            profileTargetURLElement.name = "WLSPROFILETARGETURL";
            profileTargetURLElement.type = "input";
            elements.Add(profileTargetURLElement);
            ElementType profileNameElement = new ElementType();
            profileNameElement.name = "WLSPROFILENAME";
            profileNameElement.type = "input";
            elements.Add(profileNameElement);
            ElementType profileProtocolElement = new ElementType();
            profileProtocolElement.name = "WLSPROFILEPROTOCOL";
            profileProtocolElement.type = "select";
            elements.Add(profileProtocolElement);
            ElementType profileURLCIFSElement = new ElementType();
            profileURLCIFSElement.name = "WLSPROFILETARGETURLCIFS";
            profileURLCIFSElement.type = "input";
            elements.Add(profileURLCIFSElement);
            ElementType profileURLFTPElement = new ElementType();
            profileURLFTPElement.name = "WLSPROFILETARGETURLFTP";
            profileURLFTPElement.type = "input";
            elements.Add(profileURLFTPElement);
            ElementType profileURLHTTPElement = new ElementType();
            profileURLHTTPElement.name = "WLSPROFILETARGETURLHTTP";
            profileURLHTTPElement.type = "input";
            elements.Add(profileURLHTTPElement);
            ElementType profilePortElement = new ElementType();
            profilePortElement.name = "WLSPROFILEPORT";
            profilePortElement.type = "input";
            elements.Add(profilePortElement);
            ElementType profileFTPPASVModeElement = new ElementType();
            profileFTPPASVModeElement.name = "WLSPROFILEFTPPASVMODE";
            profileFTPPASVModeElement.type = "select";
            elements.Add(profileFTPPASVModeElement);
            ElementType profileUserIDElement = new ElementType();
            profileUserIDElement.name = "WLSPROFILEUSERID";
            profileUserIDElement.type = "input";
            elements.Add(profileUserIDElement);
            ElementType profilePasswordElement = new ElementType();
            profilePasswordElement.name = "WLSPROFILEPASSWD";
            profilePasswordElement.type = "input";
            elements.Add(profilePasswordElement);
            ElementType profileEncipherElement = new ElementType();
            profileEncipherElement.name = "WLSPROFILEENCIPHER";
            profileEncipherElement.type = "select";
            elements.Add(profileEncipherElement);
            ElementType profileFileNameElement = new ElementType();
            profileFileNameElement.name = "WLSPROFILEFILENAME";
            profileFileNameElement.type = "input";
            elements.Add(profileFileNameElement);
            ElementType profileModeSettingElement = new ElementType();
            // From here the WLSSCANTOFUNC fields hold the scan settings of the profile: mode,
            // density, resolution, size, colour, file format, compression and the erase options.
            profileModeSettingElement.name = "WLSSCANTOFUNCMODESETTING";
            profileModeSettingElement.type = "select";
            elements.Add(profileModeSettingElement);
            ElementType profileBGRemovalModeElement = new ElementType();
            profileBGRemovalModeElement.name = "WLSSCANTOFUNCBACKGROUNDREMOVALMODE";
            profileBGRemovalModeElement.type = "select";
            elements.Add(profileBGRemovalModeElement);
            ElementType profileDensityElement = new ElementType();
            profileDensityElement.name = "WLSSCANTOFUNCDENSITY";
            profileDensityElement.type = "select";
            elements.Add(profileDensityElement);
            ElementType profileResolutionElement = new ElementType();
            profileResolutionElement.name = "WLSSCANTOFUNCRESOLUTION";
            profileResolutionElement.type = "select";
            elements.Add(profileResolutionElement);
            ElementType profileDocumentSizeElement = new ElementType();
            profileDocumentSizeElement.name = "WLSSCANTOFUNCDOCUMENTSIZE";
            profileDocumentSizeElement.type = "select";
            elements.Add(profileDocumentSizeElement);
            ElementType profileScanContrastElement = new ElementType();
            profileScanContrastElement.name = "WLSSCANTOFUNCSCANCONTRAST";
            profileScanContrastElement.type = "select";
            elements.Add(profileScanContrastElement);
            ElementType profileScanHueElement = new ElementType();
            profileScanHueElement.name = "WLSSCANTOFUNCSCANHUE";
            profileScanHueElement.type = "select";
            elements.Add(profileScanHueElement);
            ElementType profileScanSaturationElement = new ElementType();
            profileScanSaturationElement.name = "WLSSCANTOFUNCSCANSATURATION";
            profileScanSaturationElement.type = "select";
            elements.Add(profileScanSaturationElement);
            ElementType profileScanGrayscaleElement = new ElementType();
            profileScanGrayscaleElement.name = "WLSSCANTOFUNCGRAYSCALE";
            profileScanGrayscaleElement.type = "select";
            elements.Add(profileScanGrayscaleElement);
            ElementType profileScanRedDensityElement = new ElementType();
            profileScanRedDensityElement.name = "WLSSCANTOFUNCSCANREDDENSITY";
            profileScanRedDensityElement.type = "select";
            elements.Add(profileScanRedDensityElement);
            ElementType profileScanGreenDensityElement = new ElementType();
            profileScanGreenDensityElement.name = "WLSSCANTOFUNCSCANGREENDENSITY";
            profileScanGreenDensityElement.type = "select";
            elements.Add(profileScanGreenDensityElement);
            ElementType profileScanBlueDensityElement = new ElementType();
            profileScanBlueDensityElement.name = "WLSSCANTOFUNCSCANBLUEDENSITY";
            profileScanBlueDensityElement.type = "select";
            elements.Add(profileScanBlueDensityElement);
            ElementType profileColorFileFormatElement = new ElementType();
            profileColorFileFormatElement.name = "WLSSCANTOFUNCCOLORFILEFORMAT";
            profileColorFileFormatElement.type = "select";
            elements.Add(profileColorFileFormatElement);
            ElementType profileGrayFileFormatElement = new ElementType();
            profileGrayFileFormatElement.name = "WLSSCANTOFUNCGRAYFILEFORMAT";
            profileGrayFileFormatElement.type = "select";
            elements.Add(profileGrayFileFormatElement);
            ElementType profileMonoFileFormatElement = new ElementType();
            profileMonoFileFormatElement.name = "WLSSCANTOFUNCMONOFILEFORMAT";
            profileMonoFileFormatElement.type = "select";
            elements.Add(profileMonoFileFormatElement);
            ElementType profileColorCompressionRateElement = new ElementType();
            profileColorCompressionRateElement.name = "WLSSCANTOFUNCCOLORCOMPRESSIONRATE";
            profileColorCompressionRateElement.type = "select";
            elements.Add(profileColorCompressionRateElement);
            ElementType profileGrayCompressionRateElement = new ElementType();
            profileGrayCompressionRateElement.name = "WLSSCANTOFUNCGRAYCOMPRESSIONRATE";
            profileGrayCompressionRateElement.type = "select";
            elements.Add(profileGrayCompressionRateElement);
            ElementType profileMonoCompressionRateElement = new ElementType();
            profileMonoCompressionRateElement.name = "WLSSCANTOFUNCMONOCOMPRESSIONRATE";
            profileMonoCompressionRateElement.type = "select";
            elements.Add(profileMonoCompressionRateElement);
            ElementType profileEdgeEraseSettingElement = new ElementType();
            profileEdgeEraseSettingElement.name = "WLSSCANTOFUNCEDGEERASESETTING";
            profileEdgeEraseSettingElement.type = "select";
            elements.Add(profileEdgeEraseSettingElement);
            ElementType profileEdgeEraseMMElement = new ElementType();
            profileEdgeEraseMMElement.name = "WLSSCANTOFUNCEDGEERASEMM";
            profileEdgeEraseMMElement.type = "select";
            elements.Add(profileEdgeEraseMMElement);
            ElementType profileEdgeEraseInchElement = new ElementType();
            profileEdgeEraseInchElement.name = "WLSSCANTOFUNCEDGEERASEINCH";
            profileEdgeEraseInchElement.type = "select";
            elements.Add(profileEdgeEraseInchElement);
            ElementType profileCenterEraseSettingElement = new ElementType();
            profileCenterEraseSettingElement.name = "WLSSCANTOFUNCCENTERERASESETTING";
            profileCenterEraseSettingElement.type = "select";
            elements.Add(profileCenterEraseSettingElement);
            ElementType profileCenterEraseMMElement = new ElementType();
            profileCenterEraseMMElement.name = "WLSSCANTOFUNCCENTERERASEMM";
            profileCenterEraseMMElement.type = "select";
            elements.Add(profileCenterEraseMMElement);
            ElementType profileCenterEraseInchElement = new ElementType();
            profileCenterEraseInchElement.name = "WLSSCANTOFUNCCENTERERASEINCH";
            profileCenterEraseInchElement.type = "input";
            elements.Add(profileCenterEraseInchElement);
            // Uses the base-class constant instead of a literal. GetProfileAttributes looks up the
            // same key to find the unlock token, so both places must keep using the one name.
            ElementType profileEnd = new ElementType();
            profileEnd.name = WLSPROFILEEND;
            profileEnd.type = "input";
            elements.Add(profileEnd);
            // The submitflag field is appended last, after the end marker.
            ElementType submitflag = new ElementType();
            submitflag.name = "submitflag";
            submitflag.type = "input";
            elements.Add(submitflag);

            // Assigned only once the list is complete, so Elements never returns a partially
            // filled list.
            _Elements = elements;
        }

        /// <summary>
        /// Calls the base read, then posts WLSPROFILELOCKCANCEL with the token that came back under
        /// WLSPROFILEEND. If the base returns null, the ContainsKey call throws, the catch adds the
        /// message to strError, and null is returned. If the base read succeeds but the unlock post
        /// throws, the attributes already read are still returned, with the error text added to
        /// strError.
        /// </summary>
        public override Dictionary<string, string> GetProfileAttributes(int iProfile, List<ElementType> lstElements, out string strError)
        {
            strError = string.Empty;
            Dictionary<string, string> profileAttributes = null;
            try
            {
                // The same relative page is used both to scope the credentials and as the target
                // of the unlock post.
                string homePage = "printer/default.cgi";

                //load the credential details for this page only
                CredentialCache nc = GetCredentialCache("Digest", homePage);
                // The base read may already write text into strError; the catch below appends to
                // that text rather than replacing it.
                profileAttributes = base.GetProfileAttributes(iProfile, lstElements, out strError);

                //We have to unlock the profile after retrieving it so we can read it again
                string token = profileAttributes.ContainsKey(WLSPROFILEEND) ? profileAttributes[WLSPROFILEEND] : null;
                if (!string.IsNullOrEmpty(token))
                {
                    // The token is appended to the form body exactly as it was read. The result of
                    // the post is not checked.
                    OkiWeb.Post(m_strIPAddress, homePage, "WLSPROFILELOCKCANCEL=" + token, m_strPassword, nc);
                }
                
            }
            catch (Exception ex)
            {
                // Keeps any message the base read put in strError and appends the exception text
                // to it, so the caller sees both.
                strError = strError + ex.Message;
            }

            return profileAttributes;
        }

        #region IScan Members

        protected override List<ElementType> Elements
        {
            get { return _Elements; }
        }

        #endregion
    }
}
