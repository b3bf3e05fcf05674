/*
 * Switches a printer between a static address and automatic addressing by reading its TCP/IP web
 * page, editing the form values, and posting them back. The constructor sets model flags from the
 * model name. Those flags choose the page URLs, form field names, Enable/Disable spellings and the
 * element list used for parsing. GetCurrentConfig fetches and parses the page.
 * GetCurrentAddressSettings reads the mode, mask and gateway from that result. SetAddressType
 * overwrites fields in the same dictionary and posts it, adding any name, location, contact and
 * asset values that GetNameLocationContactAsset stored earlier.
 */
using System;
using System.Collections.Generic;
using System.Web;
using PSVCore.Web;

namespace OBTAVEL.Common.Web
{
    /// <summary>
    /// Reads and changes the IP address configuration of supported printers through their web pages.
    /// </summary>
    public class OkiWebStaticIP:OkiWeb
    {
        #region Static API
        /// <summary>
        /// The URL to get the TCPIP config page
        /// </summary>
        private string URL_Get
        {
            get
            {
                // Only MB4x0 models use the admin path. B4600 and B4350 also fall through to
                // "/tcpip_top.htm" because their isMB4x0 flag stays false.
                return isMB4x0
                    ? "/admin/ad_tcpip_top.htm"
                    : "/tcpip_top.htm";
            }
        }

        /// <summary>
        /// TCPIP post URL.
        /// </summary>
        private string URL_Post
        {
            get
            {
                // B4600 and B4350 post to config.cgi. Every other supported model, including
                // MB4x0, posts to default.cgi.
                return (isB4600 || isB4350) ? "/config.cgi" : "/printer/default.cgi";
            }
        }

        private string IS_DYNAMIC
        {
            get
            {
                // The dynamic flag, static address, mask and gateway names all come in two
                // families: VARID_ names for B4600/B4350 and NIC names for the rest. Readers and
                // writers must use these properties so both families stay consistent.
                return (isB4600 || isB4350) ? "VARID_0106" : "NIC0x0601";
            }
        }

        private string STATIC_IP_ADDRESS
        {
            get
            {
                return (isB4600 || isB4350) ? "VARID_0102" : "NIC0x0603";
            }
        }

        private string SUBNET_MASK
        {
            get
            {
                return (isB4600 || isB4350) ? "VARID_0103" : "NIC0x0604";
            }
        }

        private string GATEWAY_ADDRESS
        {
            get
            {
                return (isB4600 || isB4350) ? "VARID_0104" : "NIC0x0605";
            }
        }

        private string ControlIDToChange
        {
            get
            {
                // Used only in SetAddressType's non-B4600/B4350 branch, as an extra control set to
                // the same Enable/Disable value as IS_DYNAMIC.
                return isMB4x0
                    ? "DUMMY_DHCP"
                    : "Auto_IP";
            }
        }

        private string Enable
        {
            get
            {
                // Used both to write values and to match the parsed dynamic field in
                // GetCurrentAddressSettings. B4600 and B4350 get the upper-case spelling because
                // isMB4x0 is false for them.
                return isMB4x0
                    ? "Enable"
                    : "ENABLE";
            }
        }

        private string Disable
        {
            get
            {
                return isMB4x0
                    ? "Disable"
                    : "DISABLE";
            }
        }

        private string EnableDisable(bool bEnable)
        {
            // Maps true to the model's Enable spelling. Both ChangeToDynamicIP and the
            // auto-configure fields pass the dynamic flag here, so dynamic means enabled.
            return (bEnable) ? Enable : Disable;
        }
        #endregion
        #region Static data for OkiWebStaticIP
        #region Public static non-readonly

        /// <summary>
        /// The printer host passed to every Get and Post. strPassword travels with it on each
        /// request.
        /// </summary>
        public string strCurrentAddress;

        public string strPassword;
        
        public string strModelName;

        /// <summary>
        /// The constructor sets at most one of these three flags. If none is set, the model is a
        /// plain B4x0.
        /// </summary>
        private bool isMB4x0 = false;

        private bool isB4600 = false;

        private bool isB4350 = false;

        /// <summary>
        /// The class itself never sets this. When a caller sets it, lstElements and the
        /// general-page fields use the B4350 lists instead of the B4600 ones.
        /// </summary>
        public bool isOldB4600 = false;

        /// <summary>
        /// Both stay false when the parsed page has no dynamic field or its value contains neither
        /// spelling.
        /// </summary>
        public bool bStaticIP;

        public bool bDynamicIP;
        
        public string strDefaultGateway;

        public string strSubnetMask;
        #endregion
        #region Elements list for Model types
        /// <summary>
        /// Form element names handed to HtmlParser for B4x0 and MB4x0 pages. Only the listed names
        /// come back in the dictionary that is later posted.
        /// </summary>
        private static List<ElementType> lstB4x0Elements = new List<ElementType>
            {
                new ElementType{name = "NIC0x0601", type="input"},
                new ElementType{name = "NIC0x0603", type="input"},
                new ElementType{name = "NIC0x0604", type="input"},
                new ElementType{name = "NIC0x0605", type="input"},
                new ElementType{name = "NIC0x0608", type="input"},
                new ElementType{name = "NIC0x0609", type="input"},
                new ElementType{name = "NIC0x060f", type="input"},
                new ElementType{name = "NIC0x0610", type="input"},
                new ElementType{name = "NIC0x0611", type="input"},
                new ElementType{name = "NIC0x060c", type="input"},
                new ElementType{name = "NIC0x060d", type="input"},
                new ElementType{name = "NIC0x060e", type="input"},
                new ElementType{name = "NIC0x060b", type="input"},
                new ElementType{name = "NIC0x060a", type="input"},
                new ElementType{name = "NIC0x2c01", type="input"},
                new ElementType{name = "NIC0x2c03", type="input"},
                new ElementType{name = "version_change", type="select"},
                new ElementType{name = "NIC0x0602", type="input"}
            };

        /// <summary>
        /// Elements parsed for B4600 pages unless isOldB4600 is set.
        /// </summary>
        private static List<ElementType> lstB4600Elements = new List<ElementType>
            {
                new ElementType{name = "VARID_0102", type="input"},
                new ElementType{name = "VARID_0103", type="input"},
                new ElementType{name = "VARID_0104", type="input"},
                new ElementType{name = "VARID_0106", type="input"},
                new ElementType{name = "VARID_0105", type="input"},
                new ElementType{name = "VARID_E0EF", type="input"},
                new ElementType{name = "VARID_0160", type="input"},
                new ElementType{name = "VARID_010D", type="input"},
                new ElementType{name = "VARID_010E", type="input"},
                new ElementType{name = "VARID_010F", type="input"},
                new ElementType{name = "VARID_0109", type="input"},
                new ElementType{name = "VARID_010A", type="input"},
            };

        /// <summary>
        /// Elements parsed for B4350 pages and for B4600 when isOldB4600 is set.
        /// </summary>
        private static List<ElementType> lstB4350Elements = new List<ElementType>
            {
                new ElementType{name = "VARID_E0EF", type="input"},
                new ElementType{name = "VARID_E0F0", type="input"},
                new ElementType{name = "VARID_0106", type="input"},
                new ElementType{name = "VARID_0105", type="input"},
                new ElementType{name = "VARID_E0F1", type="input"},
                new ElementType{name = "VARID_0102", type="input"},
                new ElementType{name = "VARID_0103", type="input"},
                new ElementType{name = "VARID_0104", type="input"},
                new ElementType{name = "VARID_0109", type="input"},
                new ElementType{name = "VARID_010A", type="input"},
            };

        /// <summary>
        /// Wraps each name as an "input" element for the parser. An empty array gives an empty
        /// list.
        /// </summary>
        private static List<ElementType> ToInputElementTypes(string[] fields)
        {
            var ret = new List<ElementType>();
            foreach (var f in fields)
            {
                var e = new ElementType
                {
                    name = f, type = "input"
                };
                ret.Add(e);
            }
            return ret;
        }
        #endregion
        #endregion
        #region Constructor and supporting static methods
        /// <summary>
        /// Only needs the IP, model name and password for this info. 
        /// It will parse the model to see it belongs. 
        /// </summary>
        public OkiWebStaticIP(string strCurrentAddress, string strPassword, string strModelName)
        {
            // The order of checks matters. A name matching several groups takes the first match:
            // B4600, then B4350, then MB4x0MFP, then B4x0.
            if (strModelName.ContainsInv(Models.B4600))
            {
                isB4600 = true;
            }
            else if (strModelName.ContainsInv(Models.B4350))
            {
                isB4350 = true;
            }
            else if (strModelName.ContainsInv(Models.MB4x0MFP))
            {
                isMB4x0 = true;
            }
            else if (strModelName.ContainsInv(Models.B4x0))
            {
                // A plain B4x0 leaves every flag false, which selects the default URLs and the NIC
                // field names.
                isMB4x0 = false;
                
            }
            else
            {
                // Unsupported names throw before any field is stored, so no half-built instance
                // escapes.
                throw new ApplicationException("Model " + strModelName + " not supported for configuring address type");
            }

            this.strCurrentAddress = strCurrentAddress;
            this.strPassword = strPassword;
            this.strModelName = strModelName;
        }

        /// <summary>
        /// Returns a string containing the list of supported models for Configuring IP types. 
        /// Comma delimited.
        /// </summary>
        public static string SupportedModelsCsv()
        {
            // Groups are joined in the order B4x0, MB4x0MFP, B4600, B4350. This is a different
            // order from the constructor's checks, but it covers the same four groups.
            return Models.B4x0.Join(",") + "," + Models.MB4x0MFP.Join(",") + "," + Models.B4600.Join(",") + "," + Models.B4350.Join(",");
        }

        /// <summary>
        /// Returns true if IP configuration is available for the model
        /// </summary>
        public static bool IsModelSupported(string model)
        {
            // Tests the same four groups as the constructor, so a true result means the
            // constructor will not throw for this name.
            return model.ContainsInv(Models.B4x0)
                || model.ContainsInv(Models.MB4x0MFP)
                || model.ContainsInv(Models.B4600)
                || model.ContainsInv(Models.B4350);
        }
        #endregion
        /// <summary>
        /// Change the address to a static address
        /// strGateway can be left null.
        /// </summary>
        public void ChangeToStaticAddress(string strNewAddress, string strSubnetMask, string strGatewayAddress)
        {
            // A null or empty gateway leaves the printer's current gateway in the posted form.
            SetAddressType(strNewAddress, false, strSubnetMask, strGatewayAddress);
        }

        /// <summary>
        /// Change the address to IP Auto configure.
        /// </summary>
        public void ChangeToDynamicIP()
        {
            // A null address is harmless because the static address is written only when not
            // dynamic. Empty mask and gateway keep their current values.
            SetAddressType(null, true, string.Empty, string.Empty);
        }

        /// <summary>
        /// Will populate the fields in this object: bStaticIP, bDynamicIP, Subnet and Gateway
        /// </summary>
        public bool GetCurrentAddressSettings()
        {
            var TheAttributes = GetCurrentConfig();
            // Returns false when the page could not be fetched or parsed to an empty set. In that
            // case the public fields keep their previous values.
            if (TheAttributes == null || TheAttributes.Count == 0) return false; // Could not get the config
            var DynamicInfo = TheAttributes.ContainsKey(IS_DYNAMIC) ? TheAttributes[IS_DYNAMIC] : null;

            // If dynamic is there set the IsDynamic accordingly
            bDynamicIP = (!String.IsNullOrEmpty(DynamicInfo)) && DynamicInfo.ContainsInv(Enable);
            bStaticIP = (!String.IsNullOrEmpty(DynamicInfo)) && DynamicInfo.ContainsInv(Disable);


            // Missing fields become empty strings rather than null.
            strSubnetMask = TheAttributes.ContainsKey(SUBNET_MASK) ? TheAttributes[SUBNET_MASK] : String.Empty;
            strDefaultGateway = TheAttributes.ContainsKey(GATEWAY_ADDRESS) ? TheAttributes[GATEWAY_ADDRESS] : String.Empty;
            return true;
        }
        #region Returns current values of configurable attributes
        public Dictionary<string, string> GetCurrentConfig()
        {
            var RetCurrentAddress_HTML = Get(this.strCurrentAddress, URL_Get, this.strPassword);
            // An empty response is reported as null, which callers treat as "no config".
            if (String.IsNullOrEmpty(RetCurrentAddress_HTML))return null; // Could not get the HTML

            var Current_HTMLParser = new HtmlParser(RetCurrentAddress_HTML);
            // The lstElements property picks the element list by model flags, so the keys match
            // the field-name properties above.
            return Current_HTMLParser.GetValuesForElements(lstElements);
        }

        /// <summary>
        /// Gets the Name, Location, Contact, Asset from the General page
        /// </summary>
        public bool GetNameLocationContactAsset()
        {
            // The B4350 and old B4600 general pages list the same four fields in a different
            // order.
            var fields = (isB4350 || isOldB4600) ? fieldsGeneralB4350 : fieldsGeneralB4600;
            // This local list shadows the lstElements property for the general page only.
            var lstElements = ToInputElementTypes(fields);

            var generalHtml = Get(this.strCurrentAddress, "/general_top.htm", this.strPassword);
            if (String.IsNullOrEmpty(generalHtml)) // Could not get the HTML
                return false;

            var htmlParser = new HtmlParser(generalHtml);
            var attributes = htmlParser.GetValuesForElements(lstElements);

            // Dictionary indexing throws KeyNotFoundException if the parser's result lacks any of
            // the four keys.
            valueName = attributes[fieldName];
            valueLocation = attributes[fieldLocation];
            valueContact = attributes[fieldContact];
            valueAsset = attributes[fieldAsset];

            return true;
        }

        /// <summary>
        /// Get the element objects to figure out the current settings here on this printer, 
        /// then manipulate them for the new settings and send the page back to the printer.
        /// </summary>
        private void SetAddressType(string strStaticAddress, bool bDynamic, string strSubnetMask, string strGatewayAddress)
        {
            // The current page values are the base of the post, so fields this method does not
            // touch are sent back unchanged.
            var TheAttributes = GetCurrentConfig();

            if (isB4350 || isB4600)
            {
                // computer addressing setup type
                TheAttributes["ipmethod"] = bDynamic ? "allauto" : "manual";
                // IP addressing setup type 
                TheAttributes["VARID_0105"] = EnableDisable(bDynamic);
                // IP Auto Configure
                TheAttributes["VARID_0106"] = EnableDisable(bDynamic);

                // VARID_E0F1 is parsed only for B4350. On B4600 it is added as an extra posted
                // field.
                TheAttributes["VARID_E0F1"] = EnableDisable(bDynamic);
            }
            else
            {
                TheAttributes[ControlIDToChange] = EnableDisable(bDynamic);
                TheAttributes[IS_DYNAMIC] = EnableDisable(bDynamic);
            }

            // Only change this for static mode setups
            if (!String.IsNullOrEmpty(strSubnetMask))
            {
                TheAttributes[SUBNET_MASK] = strSubnetMask;
            }

            // Only change this IF VALUE PASSED
            if (!String.IsNullOrEmpty(strGatewayAddress))
            {
                TheAttributes[GATEWAY_ADDRESS] = strGatewayAddress;
            }

            // Only change static address for static configurations
            if (!bDynamic)
            {
                TheAttributes[STATIC_IP_ADDRESS] = strStaticAddress;
            }

            // These fields are written only after GetNameLocationContactAsset (or a caller) has
            // set them. If they are null, any parsed values remain as they are.
            if (valueName != null)
            {
                TheAttributes[fieldName] = valueName;
            }
            if (valueLocation != null)
            {
                TheAttributes[fieldLocation] = valueLocation;
            }
            if (valueContact != null)
            {
                TheAttributes[fieldContact] = valueContact;
            }
            if (valueAsset != null)
            {
                TheAttributes[fieldAsset] = valueAsset;
            }

            var TheURLtoPost = URL_Post;
            // PackAttributesForPost turns the whole edited dictionary into the request body. The
            // request targets the current address, not the new static one.
            Post(this.strCurrentAddress, TheURLtoPost, PackAttributesForPost(TheAttributes), this.strPassword);
        }
        #endregion
        #region Members list based on lstElements
        /// <summary>
        /// Shared by all instances. These names serve both as general-page parse keys and as keys
        /// written into the TCP/IP post.
        /// </summary>
        public static string fieldName = "VARID_0122";
        public static string fieldLocation = "VARID_0123";
        public static string fieldContact = "VARID_0121";
        public static string fieldAsset = "ASSETNUM";
        private static string[] fieldsGeneralB4600 = new string[] { fieldName, fieldLocation, fieldAsset, fieldContact };
        private static string[] fieldsGeneralB4350 = new string[] { fieldContact, fieldName, fieldLocation, fieldAsset };
        /// <summary>
        /// Filled by GetNameLocationContactAsset and read by SetAddressType. They stay null until
        /// then.
        /// </summary>
        public string valueName;
        public string valueLocation;
        public string valueContact;
        public string valueAsset;
        #endregion
        #region Beginning for utility
        private List<ElementType> lstElements
        {
            get
            {
                // isOldB4600 is checked before isB4600. Example: with both true, the B4350 list is
                // used. With only isB4600 true, the B4600 list is used. Otherwise the B4x0 list is
                // used.
                return (isB4350 || isOldB4600)
                           ? lstB4350Elements
                           : isB4600
                                 ? lstB4600Elements
                                 : lstB4x0Elements;
            }
        }
        #endregion
    }
}
