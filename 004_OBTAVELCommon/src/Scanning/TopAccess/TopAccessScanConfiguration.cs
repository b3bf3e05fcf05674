/*
 * Holds a TopAccess device's scan-to-file and remote fax destination settings, reads them by
 * scraping the administrator setup page, and writes them back as one form post. Load logs in,
 * fetches the page, logs out, then walks the HTML in one forward pass with a shared cursor, so the
 * order of its lookups must follow the page's field order. Save builds the form body from the
 * properties, logs in, posts, and logs out in a finally block. DefaultScanDestination depends on
 * AllowRemoteScanDestination, so that flag must be set first.
 */
using System;
using System.Collections.Generic;
using System.Text;
using OBTAVEL.Common.Accounting.TopAccess;
using PSVCore;
using PSVCore.Web;

namespace OBTAVEL.Common.Scanning.TopAccess
{
    /// <summary>
    /// Defines the scan and fax remote destinations config.
    /// </summary>
    public class TopAccessScanConfiguration
    {
        /// <summary>
        /// Backing value for DefaultScanDestination; it is only read or written through that
        /// property, which coerces it whenever remote destinations are disabled.
        /// </summary>
        private TopAccessSaveAsFileDestination _DefaultScanDestination;

        /// <summary>
        /// The hash code for the current instance.
        /// </summary>
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// Determines whether the specified System.Object is equal to the current instance.
        /// </summary>
        public override bool Equals( object obj )
        {
            TopAccessScanConfiguration r = obj as TopAccessScanConfiguration;

            // DefaultScanDestination is compared through its getter, so two instances with remote
            // destinations disabled both read LocalStorage and match whatever was stored. Location
            // objects are equal when both are null or when TopAccessRemoteLocation.Equals says so.
            return r != null
                && r.UseSubFolder == this.UseSubFolder
                && r.DocumentExpirationDays == this.DocumentExpirationDays
                && r.AllowRemoteScanDestination == this.AllowRemoteScanDestination
                && r.DefaultScanDestination == this.DefaultScanDestination
                && r.AllowCustomRemoteScanLocation1 == this.AllowCustomRemoteScanLocation1
                && ( ( r.RemoteScanLocation1 == null && this.RemoteScanLocation1 == null ) || ( r.RemoteScanLocation1 != null && r.RemoteScanLocation1.Equals( this.RemoteScanLocation1 ) ) )
                && r.AllowCustomRemoteScanLocation2 == this.AllowCustomRemoteScanLocation2
                && ( ( r.RemoteScanLocation2 == null && this.RemoteScanLocation2 == null ) || ( r.RemoteScanLocation2 != null && r.RemoteScanLocation2.Equals( this.RemoteScanLocation2 ) ) )
                && r.AllowRemoteFaxDesintation == this.AllowRemoteFaxDesintation
                && ( ( r.RemoteFaxLocation == null && this.RemoteFaxLocation == null ) || ( r.RemoteFaxLocation != null && r.RemoteFaxLocation.Equals( this.RemoteFaxLocation ) ) );
        }

        /// <summary>
        /// The expiration days of documents. 0= disabled, number of days.
        /// </summary>
		public ushort DocumentExpirationDays
        {
            get;
            set;
        }

        /// <summary>
        /// Enable use of sub-folders, named by user login, dated by date scanned.
        /// </summary>
        public bool UseSubFolder
        {
            get;
            set;
        }

        /// <summary>
        /// Enable scan destinations other than local storage.
        /// </summary>
		public bool AllowRemoteScanDestination
        {
            get;
            set;
        }

        /// <summary>
        /// The default scan destination.
        /// </summary>
		public TopAccessSaveAsFileDestination DefaultScanDestination
        {
            get
            {
                // The getter also overwrites the stored value, so a destination kept from an
                // earlier enabled state is lost once the flag is off and the getter is read.
                if( !AllowRemoteScanDestination )
                    _DefaultScanDestination = TopAccessSaveAsFileDestination.LocalStorage;
                return _DefaultScanDestination;
            }
            // A value set while AllowRemoteScanDestination is false is replaced by the enum's zero
            // value. Setting the destination before enabling the flag therefore discards it.
            set { _DefaultScanDestination = (TopAccessSaveAsFileDestination)( AllowRemoteScanDestination ? (int)value : 0 ); }
        }

        /// <summary>
        /// Enable the user to define whatever remote scan destination the user wants to use instead of the default.
        /// </summary>
        public bool AllowCustomRemoteScanLocation1
        {
            get;
            set;
        }

        /// <summary>
        /// The configured remote scan destination.
        /// </summary>
        public TopAccessRemoteLocation RemoteScanLocation1
        {
            get;
            set;
        }

        /// <summary>
        /// Enable the user to define whatever remote scan destination the user wants to use instead of the default.
        /// </summary>
        public bool AllowCustomRemoteScanLocation2
        {
            get;
            set;
        }

        /// <summary>
        /// The configured remote scan destination.
        /// </summary>
        public TopAccessRemoteLocation RemoteScanLocation2
        {
            get;
            set;
        }

        /// <summary>
        /// Enable sending faxes to a remote destination.
        /// </summary>
        public bool AllowRemoteFaxDesintation
        {
            get;
            set;
        }

        /// <summary>
        /// The configured remote fax destination.
        /// </summary>
        public TopAccessRemoteLocation RemoteFaxLocation
        {
            get;
            set;
        }

        /// <summary>
        /// Loads the configuration from the specified device.
        /// </summary>
        public static TopAccessScanConfiguration Load( PrinterDevice device )
        {
            // The session ends before any parsing, so a parse failure below does not leave the
            // device logged in.
            CookieList cookies = TopAccessWeb.Login( device.Address, device.Password );
            string html = TopAccessWeb.Get( device.Address, "TopAccess/Administrator/Setup/ScanToFile/List.htm", cookies );
            TopAccessWeb.Logout( device.Address, cookies );
            // Shared search cursor: FindEndOf receives it by reference, and each later lookup
            // starts from it, so the checks below must stay in page order.
            int pos = 0;

            TopAccessScanConfiguration config = new TopAccessScanConfiguration();
            // The sub-folder option counts as on only when the radio with value 0 is the checked
            // one. Save writes the same inverted mapping back.
            config.UseSubFolder = html.FindEndOf( "<input type=\"radio\" name=\"RDOFLATSAVE\" value=\"0\" checked >", ref pos );
            // When the expiry radio with value 1 is checked, the day count is the first quoted
            // VALUE after the cursor; for VALUE="30" that yields 30. UInt16.Parse throws on text
            // that is not a number from 0 to 65535. Otherwise expiry is stored as 0, meaning
            // disabled.
            config.DocumentExpirationDays = html.FindEndOf( "<INPUT TYPE=\"radio\" NAME=\"RDOSTRAGEMAINT\" VALUE=\"1\" checked", ref pos )
                ? UInt16.Parse( GetQuotedValue( html,  html.IndexOf( "VALUE=", pos ) ) ) : (ushort)0;
            // This flag has to be assigned before the default destination below, or the setter
            // would drop the parsed value.
            config.AllowRemoteScanDestination = html.FindEndOf( "<INPUT TYPE=\"radio\" NAME=\"RDODEST\" VALUE=\"1\" checked", ref pos );
            // The cursor is passed by value here, so searching the select list does not move it.
            config.DefaultScanDestination = GetDefaultScanDestination( html, pos );
            // Custom location is assumed unless the radio with value 0 is checked; only then is a
            // fixed location parsed from the page.
            config.AllowCustomRemoteScanLocation1 = !html.FindEndOf( "<INPUT TYPE=\"radio\" NAME=\"RDOFIRSTSET\" VALUE=\"0\" checked", ref pos );

            // TopAccessRemoteLocation.Load also takes the cursor by value, so the second-location
            // search starts from the same position.
            if( config.AllowRemoteScanDestination && !config.AllowCustomRemoteScanLocation1 )
                config.RemoteScanLocation1 = TopAccessRemoteLocation.Load( html, pos );

            config.AllowCustomRemoteScanLocation2 = !html.FindEndOf( "<INPUT TYPE=\"radio\" NAME=\"RDOSECONDSET\" VALUE=\"0\" checked", ref pos );

            if( config.AllowRemoteScanDestination && !config.AllowCustomRemoteScanLocation2 )
                config.RemoteScanLocation2 = TopAccessRemoteLocation.Load( html, pos );

            config.AllowRemoteFaxDesintation = html.FindEndOf( "<INPUT TYPE=\"radio\" NAME=\"RDOPCFAXDEST\" VALUE=\"1\" checked", ref pos );

            // The fax location is parsed only when remote fax is enabled and is otherwise left
            // null.
            if (config.AllowRemoteFaxDesintation)
                config.RemoteFaxLocation = TopAccessRemoteLocation.Load(html,pos);
        
            return config;
        }

        /// <summary>
        /// Returns the text between the first double quote at or after startIndex and the next one.
        /// For startIndex at VALUE="7" the result is 7.
        /// </summary>
        internal static string GetQuotedValue( string html, int startIndex )
        {
            startIndex = html.IndexOf( "\"", startIndex );
            return html.Substring( startIndex + 1, html.IndexOf( "\"", startIndex + 1 ) - startIndex - 1 );
        }

        /// <summary>
        /// Limits the search to the SELDEFPATH select element and returns the first of option
        /// values 0, 1 or 2 marked Selected, cast to the enum. If none is marked, it throws
        /// ArgumentException.
        /// </summary>
        private static TopAccessSaveAsFileDestination GetDefaultScanDestination( string html, int startIndex )
        {
            startIndex = html.IndexOf( "<SELECT NAME=\"SELDEFPATH\" SIZE=1 >", startIndex );
            int endIndex = html.IndexOf( "</SELECT>", startIndex );

            for( int i = 0; i < 3; i++ )
                if( html.IndexOf( "<option value=" + i + " Selected", startIndex, endIndex - startIndex ) != -1 )
                    return (TopAccessSaveAsFileDestination)i;

            throw new ArgumentException( "Unable to locate default scan destination in html.", "html" );
        }

        /// <summary>
        /// Percent-encodes the value's text for the form body. A null value stays null, and
        /// StringBuilder.Append then adds nothing, so the field is sent empty.
        /// </summary>
        private static string FormEncode( object value )
        {
            return value == null ? null : Uri.EscapeDataString( value.ToString() );
        }

        /// <summary>
        /// Saves the configuration to the specified device.
        /// </summary>
        public void Save( PrinterDevice device )
        {
            if( device == null )
                throw new ArgumentNullException( "device" );

            // Form body in application/x-www-form-urlencoded style. Keys and values mirror the
            // radio and select fields that Load reads.
            StringBuilder s = new StringBuilder( "MODE=ScanToFile" );
            s.Append( "&RDOFLATSAVE=" ).Append( UseSubFolder ? 0 : 1 );
            // A non-zero expiry sends 1 plus the day count; for example 30 days gives
            // RDOSTRAGEMAINT=1&STRDELDAYS=30. Zero sends only RDOSTRAGEMAINT=0.
            s.Append( "&RDOSTRAGEMAINT=" ).Append( DocumentExpirationDays == 0 ? 0 : 1 );

            if( DocumentExpirationDays > 0 )
                s.Append( "&STRDELDAYS=" ).Append( DocumentExpirationDays );

            s.Append( "&RDODEST=" ).Append( AllowRemoteScanDestination ? 1 : 0 );

            // Default path and both scan locations are sent only when remote destinations are
            // enabled; otherwise only RDODEST=0 goes out for them.
            if( AllowRemoteScanDestination )
            {
                s.Append( "&SELDEFPATH=" ).Append( (int)DefaultScanDestination );
                s.Append( "&RDOFIRSTSET=" ).Append( AllowCustomRemoteScanLocation1 ? 1 : 0 );

                // Location details are written only for a fixed location that has been set. The
                // server name is omitted for the Windows protocol, the port is sent only for FTP,
                // and the password is sent again in the confirm field.
                if( !AllowCustomRemoteScanLocation1 && RemoteScanLocation1 != null )
                {
                    s.Append( "&RDOFIRSTPROT=" ).Append( (int)RemoteScanLocation1.Protocol );
                    if( RemoteScanLocation1.Protocol != TopAccessRemoteLocation.TransferProtocol.Windows )
                        s.Append( "&STRFIRSTSERVNAME=" ).Append( FormEncode( RemoteScanLocation1.ServerName ) );
                    if( RemoteScanLocation1.Protocol == TopAccessRemoteLocation.TransferProtocol.FTP )
                        s.Append( "&STRFIRSTPORTNUMBERCOMMAND=" ).Append( RemoteScanLocation1.Port );
                    s.Append( "&STRFIRSTNETPATH=" ).Append( FormEncode( RemoteScanLocation1.NetworkPath ) );
                    s.Append( "&STRFIRSTUSERNAME=" ).Append( FormEncode( RemoteScanLocation1.UserName ) );
                    s.Append( "&STRFIRSTPASS=" ).Append( FormEncode( RemoteScanLocation1.Password ) );
                    s.Append( "&STRFIRSTCONFIRM=" ).Append( FormEncode( RemoteScanLocation1.Password ) );
                }

                s.Append( "&RDOSECONDSET=" ).Append( AllowCustomRemoteScanLocation2 ? 1 : 0 );

                // Same field rules as the first location, under the SECOND key prefix.
                if( !AllowCustomRemoteScanLocation2 && RemoteScanLocation2 != null )
                {
                    s.Append( "&RDOSECONDPROT=" ).Append( (int)RemoteScanLocation2.Protocol );
                    if( RemoteScanLocation2.Protocol != TopAccessRemoteLocation.TransferProtocol.Windows )
                        s.Append( "&STRSECONDSERVNAME=" ).Append( FormEncode( RemoteScanLocation2.ServerName ) );
                    if( RemoteScanLocation2.Protocol == TopAccessRemoteLocation.TransferProtocol.FTP )
                        s.Append( "&STRSECONDPORTNUMBERCOMMAND=" ).Append( RemoteScanLocation2.Port );
                    s.Append( "&STRSECONDNETPATH=" ).Append( FormEncode( RemoteScanLocation2.NetworkPath ) );
                    s.Append( "&STRSECONDUSERNAME=" ).Append( FormEncode( RemoteScanLocation2.UserName ) );
                    s.Append( "&STRSECONDPASS=" ).Append( FormEncode( RemoteScanLocation2.Password ) );
                    s.Append( "&STRSECONDCONFIRM=" ).Append( FormEncode( RemoteScanLocation2.Password ) );
                }
            }

            // The fax flag is always sent; its location follows the same field rules under the
            // PCFAX prefix.
            s.Append("&RDOPCFAXDEST=").Append(AllowRemoteFaxDesintation?1:0);

            if (AllowRemoteFaxDesintation && RemoteFaxLocation!=null)
            {
                s.Append("&RDOPCFAXPROT=").Append((int)RemoteFaxLocation.Protocol);
                if (RemoteFaxLocation.Protocol != TopAccessRemoteLocation.TransferProtocol.Windows)
                    s.Append("&STRPCFAXSERVNAME=").Append(FormEncode(RemoteFaxLocation.ServerName));
                if (RemoteFaxLocation.Protocol == TopAccessRemoteLocation.TransferProtocol.FTP)
                    s.Append("&STRPCFAXPORTNUMBERCOMMAND=").Append(RemoteFaxLocation.Port);
                s.Append("&STRPCFAXNETPATH=").Append(FormEncode(RemoteFaxLocation.NetworkPath));
                s.Append("&STRPCFAXUSERNAME=").Append(FormEncode(RemoteFaxLocation.UserName));
                s.Append("&STRPCFAXPASS=").Append(FormEncode(RemoteFaxLocation.Password));
                s.Append("&STRPCFAXCONFIRM=").Append(FormEncode(RemoteFaxLocation.Password));
            }

            // Login happens only after the body is built, so a failure while building it needs no
            // logout.
            CookieList cookies = TopAccessWeb.Login( device.Address, device.Password );

            // The finally block ends the device session even when the post throws.
            try
            {
                TopAccessWeb.Post( device.Address, "ADMIN/SETUP/Save", s.ToString(), cookies );
            }
            finally
            {
                TopAccessWeb.Logout( device.Address, cookies );
            }
        }
    }
}
