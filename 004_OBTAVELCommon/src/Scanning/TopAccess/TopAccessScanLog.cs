using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using PSVCore;
using OBTAVEL.Common.Accounting.TopAccess;

namespace OBTAVEL.Common.Scanning.TopAccess
{
    /// <summary>
    /// Represents the log of a file that was scanned by a TopAccess device.
    /// </summary>
    public class TopAccessScanLog
    {
        /// <summary>
        /// Immutable: every field is set once in the constructor.
        /// </summary>
        private string _Filename;
        private string _UserName;
        private DateTime _DateTime;
        private int _Pages;

        public TopAccessScanLog( string filename, string userName, DateTime dateTime, int pages )
        {
            _Filename = filename;
            _UserName = userName;
            _DateTime = dateTime;
            _Pages = pages;
        }

        /// <summary>
        /// Gets the full filename.
        /// </summary>
        public string Filename
        {
            get { return _Filename; }
        }

        /// <summary>
        /// Gets the username of the user who created the scanned document.
        /// </summary>
        public string UserName
        {
            get { return _UserName; }
        }

        /// <summary>
        /// Gets the date and time of the creation of the scanned document.
        /// </summary>
        public DateTime DateTime
        {
            get { return _DateTime; }
        }

        /// <summary>
        /// Gets the number of pages in the scanned document.
        /// </summary>
        public int Pages
        {
            get { return _Pages; }
        }

        /// <summary>
        /// Loads a list of scan logs from the specified device.
        /// </summary>
        public static IEnumerable<TopAccessScanLog> Load( string address )
        {
            // No cookies are passed, so the log page is read without logging in.
            string html = TopAccessWeb.Get( address, "TopAccess/Logs/ScanLogs/LogList.htm", null );
            int pos = 0;

            // The logs sit in a JavaScript string made of records of the form {..},{..}; pos ends
            // up just after the first opening brace.
            if( !html.FindEndOf( "sTableData = new String(\"{", ref pos ) )
                throw new InvalidOperationException( "Failed to load scan logs from device." );

            int endPos = html.IndexOf( "}\");", pos );

            if( endPos == -1 )
                throw new InvalidOperationException( "Failed to load scan logs from device." );

            // Splitting on "},{" leaves each record without its braces.
            string[] logs = Regex.Split( html.Substring( pos, endPos - pos ), @"\},\{" );
            string lastID = null;

            for( int i = 0; i < logs.Length; i++ )
            {
                // Fields are split on plain commas, so a comma inside a filename or user name
                // would shift every later index.
                string[] values = logs[ i ].Split( ',' );

                // Only records whose type field is ST223C are kept, and a record is skipped when
                // its index-4 value matches the previous kept one.
                if( values[ 7 ] != "ST223C" || lastID == values[ 4 ] )
                    continue;

                // Index 4 is Unix time in seconds, for example 86400 gives 1970-01-02 00:00, and
                // the DateTime has Unspecified kind.
                yield return new TopAccessScanLog( values[ 2 ], values[ 1 ], new DateTime( 1970, 1, 1 ).AddMilliseconds( long.Parse( lastID = values[ 4 ] ) * 1000 ), int.Parse( values[ 5 ] ) );
            }
        }
    }
}
