global using VelrotroWebPage = OBTAVEL.Common.OkiWebPage;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Web;

namespace OBTAVEL.Common
{
	public static	class OkiWebPage
	{
        #region SnmpPages
        /// <summary>
		/// Use for OKI printers prior to C710
		/// </summary>
		public const string Snmp = "snmp_set.htm";
		
        /// <summary>
        /// Use for new firmware
        /// </summary>
		public const string SnmpV1 = "snmp_v1_top.htm";
		
        /// <summary>
        /// Use for new firmware
        /// </summary>
		public const string SnmpV3 = "snmp_v3_top.htm";
		
        /// <summary>
        /// Use for new firmware
        /// </summary>
		public const string SnmpV1V3 = "snmp_v1v3_top.htm";
        #endregion

        /// <summary>
		/// This appears to be valid for most printers
		/// </summary>
		public const string PrinterDefault = "printer/default.cgi";
		public const string AcceptDone = "accept_done.htm";
		public const string SetupForm = "setupfrm.htm";

        /// <summary>
        /// Use for some new printers, such as the C610
        /// </summary>
		public const string EditLinks = "change_link_top.htm";

        /// <summary>
        /// Contains name and other key info
        /// </summary>
		public const string GeneralPrn = "printer/generalprn_top.htm";

        public abstract class WebGetSet
	    {
		    protected string address;
		    protected string password;

		    /// <summary>
		    /// All these have the same POST page
		    /// </summary>
		    protected string PostPage;

		    protected string setSuccessful;

		    public Dictionary<string, string> dName2Value;

		    /// <summary>
		    /// Derived HTML defined name for each of the fields (by index)
		    /// </summary>
		    public abstract string[] FieldNames		{get;}

		    /// <summary>
		    /// Derived team defined titles
		    /// </summary>
		    public abstract string[] FieldTitles	{get;}

		    public abstract void Get();

		    public WebGetSet(string address, string password, string PostPage, string setSuccessful)
		    {
			    this.address		= address;
			    this.password		= password;
			    this.PostPage		= PostPage;
			    this.setSuccessful	= setSuccessful;
		    }

		    /// <summary>
		    /// To accommodate the html encode for '".' etc
		    /// </summary>
		    /// <returns></returns>
		    public string Set()
		    {
			    System.Text.StringBuilder postDataBuff = new System.Text.StringBuilder();
			    foreach(string name in FieldNames)
			    {
				    if(this.dName2Value.ContainsKey(name))
				    {
					    string sValue = this.dName2Value[name];
					    if(sValue != null)
					    {
						    // Fields are posted in FieldNames order as name=value joined by '&'.
						    // Names missing from the dictionary or with null values are left out.
						    if(postDataBuff.Length > 0) postDataBuff.Append("&");
						    // Values are URL-encoded so quotes, ampersands and spaces survive the
						    // form post.
						    postDataBuff.Append(name + "=" + HttpUtility.UrlEncode(sValue));
					    }
				    }
			    }
			    return OkiWeb.Post(address, PostPage, postDataBuff.ToString(), password);
		    }

		    public bool SetVerify()
		    {
			    string response = this.Set();
			    // Success needs a non-empty marker found after position 0. A marker at the very
			    // start of the response, or a missing marker, counts as failure.
			    return (!string.IsNullOrEmpty(response) && !string.IsNullOrEmpty(setSuccessful) && response.IndexOf(setSuccessful) > 0);
		    }

		    /// <summary>
		    /// To reduce whitespcace confusion, the functions against FieldTitles are case insensitive
		    /// </summary>
		    /// <param name="sTitle"></param>
		    /// <returns></returns>
		    public string TITLE2Value(string sTitle)
		    {
			    for(int i = 0; i < this.FieldTitles.Length; i++)
			    {
				    // Only the stored titles are upper-cased, so callers must pass an upper-case
				    // title such as "NAME".
				    if(sTitle == this.FieldTitles[i].ToUpper())
				    {
                        string sFieldName = this.FieldNames[i];
                        
						if(!this.dName2Value.ContainsKey(sFieldName))
						{
						    // A field the last Get could not read returns null, the same as an
						    // unknown title.
						    return null;
						}

						return this.dName2Value[this.FieldNames[i]];
				    }
			    }
			    return null;
		    }

		    /// <summary>
		    /// This function:
		    /// (1) reads the settings from the printer 
		    /// (2) edits according to the given setting dictionary
		    /// (3) updates the printer
		    /// This function tests it self against the CLIENT-provided HtmlTitles
		    /// </summary>
		    /// <param name="dTitle2Value"></param>
		    /// <returns></returns>
		    public string SetByTitle(Dictionary<string, string> dTitle2Value)
		    {
			    // Reading first means fields not named in dTitle2Value are posted back with their
			    // current printer values. Keys must be upper-case titles.
			    this.Get();
			    if(this.dName2Value == null) return null;
			    for(int i = 0; i < this.FieldNames.Length; i++)
			    {
				    string sTitle = this.FieldTitles[i].ToUpper();
				    if(dTitle2Value.ContainsKey(sTitle))
				    {
					    this.dName2Value[this.FieldNames[i]] = dTitle2Value[sTitle];
				    }
			    }
			    return this.Set();
		    }
		    /// <summary>
		    /// Keys match the upper-cased FieldTitles, so "NAME", "LOCATION" and "CONTACT" map
		    /// straight from TITLE2Value lookups.
		    /// </summary>
		    public static Dictionary<string, int> dTITLE2Key = new Dictionary<string, int>()
								{
									{"NAME", (int)PSVCore.ObtavelVar.HWName},
									{"LOCATION", (int)PSVCore.ObtavelVar.HWLocation},
									{"CONTACT", (int)PSVCore.ObtavelVar.HWContact}
								};
		    public static int TITLE2Key(string sTitle)
		    {
			    // An unknown title maps to 0.
			    if(!OkiWebPage.WebGetSet.dTITLE2Key.ContainsKey(sTitle))
			    {
				    return 0;
			    }
			    return OkiWebPage.WebGetSet.dTITLE2Key[sTitle];
		    }
	    }

	    public class C710GeneralPrn2 : WebGetSet
	    {
		    /// <summary>
		    /// Index i here pairs with index i in _FieldTitles. Both arrays must keep the same
		    /// order and length.
		    /// </summary>
		    private static string[] _FieldNames =
			    {"NIC0x0406",					// NetWare Print Server
					"NIC0x0407",					// NetWare Printer Name
					"NIC0x0405", 					// EtherTalk
					"NIC0x0001",					// Name
					"NIC0x0801",					// Sh Name
					"NIC0x0002",					// Location
					"OKIASSETNUMBER",				// Asset Number
					"NIC0x0003"						// Contact
				};

		    private static string[] _FieldTitles =
			    {
					"NetWare Print Server Name",
					"NetWare Printer Name",
					"EtherTalk",
					"Name",
					"Short Name",
					"Location",
					"Asset Number",
					"Contact"
			    };

		    public override string[] FieldNames{get {return _FieldNames;}}
		    public override string[] FieldTitles{get {return _FieldTitles;}}

		    /// <summary>
		    /// Posts go to the default CGI page. Success is detected by the "Setting Now" div in
		    /// the reply.
		    /// </summary>
		    public C710GeneralPrn2(string address, string password) : base(address, password, PrinterDefault, "<div id=\"setting\">Setting Now</div>") {}

		    public override void Get()
		    {
			    string page = OkiWeb.Get(address, GeneralPrn, password);
			    // A fresh dictionary is built on every Get, so values from an earlier read or edit
			    // are discarded.
			    dName2Value = new Dictionary<string, string>();
			    foreach(string name in FieldNames)
			    {
				    this.dName2Value[name] = this.GetValue(name, page);
			    }
		    }

		    private string GetValue(string name, string html)
		    {
			    // This matches a leading space, NAME="name", exactly one whitespace character,
			    // VALUE="..." and then '>'. Case is ignored. Inputs laid out differently yield
			    // null, and Set then omits that field.
			    Match m = Regex.Match(html, " NAME=\\\"" + name + "\\\"\\sVALUE=\\\"(?<value>[^\\\"]*)\\\"\\>", RegexOptions.IgnoreCase);
			    if(!m.Success) return null;
			    return m.Groups["value"].Value;
		    }
	    }

	    /// <summary>
	    /// Seems to work with the B6300n
	    /// </summary>
	    public class B6300GeneralPrn2 : WebGetSet
	    {
		    /// <summary>
		    /// Values are assigned to these names by position in the page's dsc array, so the order
		    /// must follow that array.
		    /// </summary>
		    public static string[] _FieldNames =
			    {
				    "Model",				// Model		
				    "SerNum",				// SerNum		
				    "NAME",					// Name			
				    "LOC",					// Location		
				    "CON",					// Contact		
				    "ADMIN",				// ADMIN		
				    "NOTE",					// Comment		
				    "MAIL"					// Machine Email
			    };

		    public static string[] _FieldTitles =
			    {
					"Model",
					"Serial Number",
					"Name",
					"Location",
					"Contact",
					"Admin Email",
					"Comment",
					"Machine Email"
			    };

		    public override string[] FieldNames{get {return _FieldNames;}}
		    public override string[] FieldTitles{get {return _FieldTitles;}}

		    public B6300GeneralPrn2(string address, string password) : base(address, password, "/DEVINFO.cmd", "Settings have been changed.") {}

		    public override void Get()
		    {
			    // dName2Value stays null when the page lacks the dsc array.
			    this.dName2Value = null;

			    string page = OkiWeb.Get(address, "prdsc.htm", password);
			    //Each field occupies one line
			    string sVar1 = "var dsc=[";
			    // A marker at position 0 is treated as not found.
			    int idx1 = page.IndexOf(sVar1);
			    if(idx1 > 0)
			    {
				    idx1 += sVar1.Length;
				    int idx2 = page.IndexOf("];", idx1+1);
				    if(idx2 > idx1)
				    {
					    this.dName2Value = new Dictionary<string, string>();
					    string sVarVal = page.Substring(idx1, idx2-idx1);
					    // Items are split on commas outside single quotes, with the quotes stripped. Items
					    // beyond the eighth are ignored, and fewer leave later fields absent.
					    string[] aLineVals = Regex.Split(sVarVal, ",(?=(?:[^']*'[^']*')*[^']*$)");
					    this.dName2Value = new Dictionary<string, string>();
					    for(int i = 0; i < Math.Min(aLineVals.Length, FieldNames.Length); i++)
					    {
						    this.dName2Value[FieldNames[i]] = aLineVals[i].Replace("'", "");
					    }
				    }
			    }
		    }
	    }
    }
}
