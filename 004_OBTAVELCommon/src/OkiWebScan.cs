using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using PSVCore.Web;
using System.Web;

namespace OBTAVEL.Common
{
    /// <summary>
    /// Base for the printer web-admin clients. Subclasses supply the form field names through
    /// Elements. Failures are returned through strError rather than thrown.
    /// </summary>
    public abstract class OkiWebScan : OkiWeb
    {
        /// <summary>
        /// Last field of the profile form. SetProfileAttributes takes its presence with a value as
        /// the sign that the form was read completely.
        /// </summary>
        public const string WLSPROFILEEND = "WLSPROFILEEND";
        protected string m_strIPAddress;
        protected string m_strUserName;
        protected string m_strPassword;
        private CredentialCache m_Cache;
        protected abstract List<ElementType> Elements { get; }

        public OkiWebScan(string strIPAddress, string strUserName, string strPassword)
        {
            m_strIPAddress = strIPAddress;
            m_strUserName = strUserName;
            m_strPassword = strPassword;
        }

        /// <summary>
        /// Built once for the first URL requested. Later calls return that same cache whatever auth
        /// type or URL they pass.
        /// </summary>
        protected CredentialCache GetCredentialCache(string strAuthType, string strUrl)
        {
            if (m_Cache != null)
            {
                return m_Cache;
            }
            m_Cache = new CredentialCache();
            m_Cache.Add(new Uri(strUrl), strAuthType, new NetworkCredential(m_strUserName, m_strPassword));
            return m_Cache;
        }

        /// <summary>
        /// Starts from the default values of the add page so every form field is posted. Name and
        /// both target URLs are then overridden. Caller attributes replace only keys that exist on
        /// the form; any others are dropped.
        /// </summary>
        public void AddProfile(string strProfileName, string strFtpTarget,
            Dictionary<string, string> dAttributes, out string strError)
        {
            strError = string.Empty;
            try
            {
                string strSetDataUrl = "http://" + m_strIPAddress + "/profileadd.htm";
                CredentialCache m_Cache = GetCredentialCache("Digest", strSetDataUrl);
                HtmlParser objParser = new HtmlParser(Get(m_strIPAddress, "profileadd.htm",
                    m_strPassword, m_Cache));

                Dictionary<string, string> dAttributesInDevice = objParser.GetValuesForElements(Elements);
                dAttributesInDevice["WLSPROFILENAME"] = strProfileName;
                dAttributesInDevice["WLSPROFILETARGETURL"] = strFtpTarget;
                dAttributesInDevice["WLSPROFILETARGETURLFTP"] = strFtpTarget;
                // Set on every post to default.cgi, as in SetProfileAttributes.
                dAttributesInDevice["submitflag"] = "1";
                if (dAttributes != null)
                {
                    foreach (var item in dAttributes)
                    {
                        if (dAttributesInDevice.ContainsKey(item.Key))
                        {
                            dAttributesInDevice[item.Key] = item.Value;
                        }
                    }
                }

                string strData = GetDataToPost(dAttributesInDevice);
                Post(m_strIPAddress, "printer/default.cgi", strData, m_strPassword, m_Cache);
            }
            catch (Exception ex)
            {
                strError = strError + ex.Message;
                return;
            }
        }

        public void DeleteProfile(int iProfileNumber, out string strError)
        {
            strError = string.Empty;
            try
            {
                string strSetDataUrl = "http://" + m_strIPAddress + "/printer/default.cgi";
                CredentialCache m_Cache = GetCredentialCache("Digest", strSetDataUrl);
                // For example, profile 3 gives "WLSPROFILEDELETE=3&WLSPROFILEEND=1".
                string strData = "WLSPROFILEDELETE=" + iProfileNumber + "&WLSPROFILEEND=1";
                Post(m_strIPAddress, "printer/default.cgi", strData, m_strPassword, m_Cache);
            }
            catch (Exception ex)
            {
                strError = strError + ex.Message;
                return;
            }
        }

        public void SetTargetFtpUrl(int iProfileNumber, string strFtpUrl, out string strError)
        {
            Dictionary<string, string> dProfileAttributesToSet = new Dictionary<string, string>();
            dProfileAttributesToSet["submitflag"] = "1";
            dProfileAttributesToSet["WLSPROFILETARGETURL"] = strFtpUrl;
            dProfileAttributesToSet["WLSPROFILETARGETURLFTP"] = strFtpUrl;
            strError = string.Empty;
            SetProfileAttributes(iProfileNumber, dProfileAttributesToSet, out strError);
        }   

        /// <summary>
        /// Profiles are read from the options of the delete list box: an option's value is the
        /// profile number and its display string is the name. Options whose value is not an integer
        /// are skipped. On error, returns whatever was collected so far and sets strError.
        /// </summary>
        public Dictionary<int, string> GetScanProfiles(out string strError)
        {
            strError = string.Empty;
            Dictionary<int, string> dProfiles = new Dictionary<int, string>();
            try
            {
                string strSetDataUrl = "http://" + m_strIPAddress + "/profile_top.htm";
                CredentialCache m_Cache = GetCredentialCache("Digest", strSetDataUrl);
                HtmlParser objParser = new HtmlParser(Get(m_strIPAddress, "profile_top.htm",
                    m_strPassword, m_Cache));

                List<Dictionary<string, string>> lstOptions = objParser.GetOptionsInListBox("WLSPROFILEDELETE");
                foreach (var option in lstOptions)
                {
                    int iProfileNumber = 0;
                    string strProfileName = string.Empty;
                    bool bOK = false;
                    foreach (var attrib in option)
                    {
                        string strOptionType = attrib.Key;
                        if (strOptionType.ContainsInv("value") && Int32.TryParse(attrib.Value,out iProfileNumber)) 
                        {
                            bOK = true;
                        }
                        if (strOptionType.ContainsInv("DisplayString"))
                        {
                            strProfileName = attrib.Value;
                        }
                    }
                    if (bOK)
                    {
                        // If two options have the same number, the later one wins.
                        dProfiles[iProfileNumber] = strProfileName;
                    }
                
                }
            }
            catch (Exception ex)
            {               
                strError = strError + ex.Message;
                return dProfiles;
            }
            return dProfiles;
        }

        /// <summary>
        /// A null lstElements means the model's full field list is used. Otherwise WLSPROFILEEND is
        /// appended to the caller's own list, which changes that list.
        /// </summary>
        public virtual Dictionary<string, string> GetProfileAttributes(int iProfile, List<ElementType> lstElements, out string strError)
        {
            strError = string.Empty;
            Dictionary<string, string> dAttributes = new Dictionary<string, string>();
            try
            {
                string strGetDataUrl = "http://" + m_strIPAddress + "/profilemodify.htm&profilenum=" + iProfile + "&";
                CredentialCache m_Cache = GetCredentialCache("Digest", strGetDataUrl);
                HtmlParser objParser = new HtmlParser(Get(m_strIPAddress, "profilemodify.htm" + "&profilenum="+ iProfile +"&", m_strPassword, m_Cache));

                if (lstElements == null)
                {
                    lstElements = Elements;
                }
                else
                {
                    lstElements.Add(new ElementType { name = "WLSPROFILEEND", type = "input" });
                }

                dAttributes = objParser.GetValuesForElements(lstElements);
            }
            catch (Exception ex)
            {
                strError = strError + ex.Message;
                return dAttributes;
            }
            return dAttributes;
        }

        public void SetProfileAttributes(int iProfile, 
               Dictionary<string, string> dValuesToChange, out string strError)
        {
            strError = string.Empty;

            try
            {
                string strGetDataUrl = "http://" + m_strIPAddress + "/profilemodify.htm&profilenum=" + iProfile + "&";
                CredentialCache m_Cache = GetCredentialCache("Digest", strGetDataUrl);
                HtmlParser objParser = new HtmlParser(Get(m_strIPAddress, "profilemodify.htm" + "&profilenum="
                    + iProfile + "&", m_strPassword, m_Cache));

                Dictionary<string, string> dAttributes = objParser.GetValuesForElements(Elements);

                // Stops before posting, so a form that was not read completely is never written
                // back.
                if (!dAttributes.ContainsKey(WLSPROFILEEND) || string.IsNullOrEmpty(dAttributes[WLSPROFILEEND]))
                {
                    throw new Exception("Error in getting Profile Attributes.");
                }
                

                // WLSPROFILEEND always keeps the device's value. Only keys present on the form are
                // applied; unknown keys are ignored.
                foreach (var item in dValuesToChange)
                {
                    if (item.Key == WLSPROFILEEND)
                    {
                        continue;
                    }

                    if (dAttributes.ContainsKey(item.Key))
                    {
                        dAttributes[item.Key] = item.Value;
                    }
                }

                // Added even if the form did not contain it.
                dAttributes["submitflag"] = "1";
                
                string strData = GetDataToPost(dAttributes);
                Post(m_strIPAddress, "printer/default.cgi", strData, m_strPassword, m_Cache);
            }
            catch (Exception ex)
            {
                strError = strError + ex.Message;
                return;
            }
        }
        
        /// <summary>
        /// Joins the fields as key=value pairs separated by "&amp;". For example, {A:"x y", B:"1"}
        /// gives "A=x+y&amp;B=1". The password value is URL encoded like every other value. An empty
        /// dictionary leaves objData null, so ToString throws.
        /// </summary>
        private static string GetDataToPost(Dictionary<string, string> dAttributes)
        {
            StringBuilder objData = null;
            foreach (var item in dAttributes)
            {
                string strValue = HttpUtility.UrlEncode(item.Value);
                 
                string strAttribute = item.Key + "=" + strValue;
                if (objData == null) 
                {
                    objData = new StringBuilder();
                    objData.Append(strAttribute);
                }
                else 
                {
                    objData.Append("&" + strAttribute);
                }
            }
            return objData.ToString();
        
        }
    }

    /// <summary>
    /// Form fields of the MB460 profile pages. The parser reads values only for these names, so a
    /// field left out here is neither read nor posted.
    /// </summary>
    public class MB460Scan : OkiWebScan
    {
        List<ElementType> _Elements;

        public MB460Scan(string strIPAddress, string strUserName, string strPassword)
            : base(strIPAddress, strUserName, strPassword)
        {
            List<ElementType> elements = new List<ElementType>();

            elements.Add(new ElementType() { name = "WLSPROFILENUMBER", type = "input" });
            elements.Add(new ElementType() { name = ScanProfileAttrib.WLSPROFILETARGETURL, type = "input" });
            elements.Add(new ElementType() { name = ScanProfileAttrib.WLSPROFILENAME, type = "input" });
            elements.Add(new ElementType() { name = ScanProfileAttrib.WLSPROFILEPROTOCOL, type = "select" });
            elements.Add(new ElementType() { name = "WLSPROFILETARGETURLCIFS", type = "input" });
            elements.Add(new ElementType() { name = ScanProfileAttrib.WLSPROFILETARGETURLFTP, type = "input" });
            elements.Add(new ElementType() { name = ScanProfileAttrib.WLSPROFILEPORT, type = "input" });
            elements.Add(new ElementType() { name = "WLSPROFILEFTPPASVMODE", type = "select" });
            elements.Add(new ElementType() { name = "WLSPROFILEUSERID", type = "input" });
            elements.Add(new ElementType() { name = "WLSPROFILEPASSWD", type = "input" });
            elements.Add(new ElementType() { name = "WLSPROFILECIFSCODETYPE", type = "select" });
            elements.Add(new ElementType() { name = "WLSPROFILEENCIPHER", type = "select" });
            elements.Add(new ElementType() { name = "WLSPROFILEFILENAME", type = "input" });
            elements.Add(new ElementType() { name = "WLSPROFILESUBFOLDER", type = "select" });
            elements.Add(new ElementType() { name = "WLSSCANTOSERVERDENSITY", type = "select" });
            elements.Add(new ElementType() { name = "WLSSCANTOSERVERDOCUMENTSIZE", type = "select" });
            elements.Add(new ElementType() { name = "WLSSCANTOSERVERCOLORFILE_FORMAT", type = "select" });
            elements.Add(new ElementType() { name = "WLSSCANTOSERVERCOLORPDFCOMP", type = "select" });
            elements.Add(new ElementType() { name = "WLSSCANTOSERVERCOLORRESOLUTION", type = "select" });
            elements.Add(new ElementType() { name = "WLSSCANTOSERVERGRAYSCALE", type = "select" });
            elements.Add(new ElementType() { name = "WLSSCANTOSERVERMONOFILEFORMAT", type = "select" });
            elements.Add(new ElementType() { name = "WLSSCANTOSERVERMONOCOMPRESSIONRATE", type = "select" });
            elements.Add(new ElementType() { name = "WLSSCANTOSERVERMONORESOLUTION", type = "select" });
            // Must stay in the list: SetProfileAttributes refuses to post when this field has no
            // value.
            elements.Add(new ElementType() { name = "WLSPROFILEEND", type = "input" });
            _Elements = elements;
        }

        protected override List<ElementType> Elements
        {
            get { return _Elements; }
        }
    }
}
