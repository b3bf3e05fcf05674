/*
 * Reads page usage and supplies counters from a device and maps them to data dictionary keys.
 * GetBinCounts sends a 20-byte request from BinRequest to TCP port 5548 and decodes consecutive
 * 4-byte big-endian counters from the reply into a dictionary keyed 1, 2, 3 and so on.
 * Offset2KeyMap is built once from the grandchildren of dictionary key 3426. GetC5550UsageCounts
 * uses it to re-key usage counts by dictionary key, which is the form C5550UsageHtml expects when
 * it builds its three-section table. The name tables and the offset map are static fields, filled
 * the first time they are needed and reused after that.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Security.Cryptography;
using System.Web;
using System.IO;
using OBTAVEL.DataDict;

namespace OBTAVEL.Common
{
    public class PX724LMFP
    {
        #region Copy Counters

        private static Dictionary< int, string > dC5550UsageNames = null;

        /// <summary>
        /// The first call builds the table. Offsets outside 1 to 4 return null instead of throwing.
        /// </summary>
        public static string C5550UsageName( int iOffset )
        {
            if( null == dC5550UsageNames )
            {
                //  Set up a dictionary of all the offsets & names.
                //  We need to hardcode the names because the TCC doesn't have any names for these.
                dC5550UsageNames = new Dictionary< int, string >();
                dC5550UsageNames[ 1 ] = "Total Pages";
                dC5550UsageNames[ 2 ] = "Sub Pages";
                dC5550UsageNames[ 3 ] = "B&W Copy Pages";
                dC5550UsageNames[ 4 ] = "Color Copy Pages";
            }
            //  See if this offset is one we know about.
            if( false == dC5550UsageNames.ContainsKey( iOffset ) )
            {
                return null;
            }
            return dC5550UsageNames[ iOffset ];
        }

        #endregion //  Copy Counters

        #region Bin Counters
        
        #region Request formatters
        public enum BinRequestType
        {
            Usage = 000,
            Supplies = 001
        }

        public const int port = 5548;
        
        /// <summary>
        /// Byte 0 is 32 and byte 1 selects the request: 43 for Usage, 45 for Supplies. Any other
        /// enum value leaves byte 1 at zero. Bytes 2 to 19 are zero.
        /// </summary>
        public static byte[] BinRequest( BinRequestType rt )
        {
            byte[] baRequest = new byte[20];

            baRequest[ 0 ] = 32;
            if( rt == BinRequestType.Usage )
            {
                baRequest[ 1 ] = 43;
            }
            else if( rt == BinRequestType.Supplies )
            {
                baRequest[ 1 ] = 45;
            }
            for( int i = 2; i < 20; i++ )
            {
                baRequest[ i ] = 0;
            }
            return baRequest;
        }
        #endregion


        /// <summary>
        /// Pairs a 1-based counter offset with its display name.
        /// </summary>
        public struct Counter
        {
            public int m_iOffset;
            public string m_strName;

            public Counter( int uiOffset, string strName )
            {
                m_iOffset = uiOffset;
                m_strName = strName;
            }
        }

        /// <summary>
        /// These offsets and names match entries 1 to 6 of C5550SuppliesName.
        /// </summary>
        public static Counter[] C550SuppliesCounters =
        {
            new Counter( 1, "K Drum Life"      ), 
            new Counter( 2, "C Drum Life"      ), 
            new Counter( 3, "M Drum Life"      ), 
            new Counter( 4, "Y Drum Life"      ), 
            new Counter( 5, "Belt Life"        ), 
            new Counter( 6, "Fuser Life"       )
        };
        public static Counter[] C550TonerCounters =
        {
            new Counter( 7, "K Toner Capacity" ), 
            new Counter( 8, "C Toner Capacity" ), 
            new Counter( 9, "M Toner Capacity" ), 
            new Counter( 10, "Y Toner Capacity" ), 
            new Counter( 11, "K Toner Remaining" ), 
            new Counter( 12, "C Toner Remaining" ), 
            new Counter( 13, "M Toner Remaining" ), 
            new Counter( 14, "Y Toner Remaining" )
        };

        static Dictionary< int, int > m_dOffset2Key = null;
        /// <summary>
        /// Built on first access from the data dictionary, then reused for the rest of the process.
        /// </summary>
        public static Dictionary< int, int > Offset2KeyMap
        {
            get
            {
                if( null == m_dOffset2Key )
                {
                    m_dOffset2Key = PopulateOffset2KeyMap();
                }
                return m_dOffset2Key;
            }
        }

        /// <summary>
        /// Walks two levels below key 3426 and parses each grandchild's meta string as an offset. A
        /// meta string that isn't an integer makes Int32.Parse throw. If two keys share an offset,
        /// the one visited later wins.
        /// </summary>
        static Dictionary< int, int > PopulateOffset2KeyMap()
        {
            Dictionary<int, int> dOffset2Key2 = new Dictionary<int, int>();

            string strOffset = string.Empty;
            int iOffset = 0;
            int iOffsetKey = 0;

            KeyElement meter = ObtavelConfig.datadict.GetKey( 3426 );
            foreach( KeyElement counter in meter.alSubkeys )
            {
                foreach( KeyElement offset in counter.alSubkeys )
                {
                    strOffset = ObtavelConfig.datadict.GetMetaString( offset.iKey );
                    iOffset = Int32.Parse( strOffset );
                    iOffsetKey = offset.iKey;
                    dOffset2Key2[ iOffset ] = iOffsetKey;
                }
            }
            return dOffset2Key2;
        }

        /// <summary>
        /// Uses the same traversal as GetCounterIds, so position i in this list names the key at
        /// position i there.
        /// </summary>
        public static List<string> GetCounterNames()
        {
            List<string> alCounterNames = new List<string>();
            string strOID = string.Empty;


            KeyElement meter = ObtavelConfig.datadict.GetKey(3426);
           
            foreach (KeyElement counter in meter.alSubkeys )
            {
                foreach (KeyElement offset in counter.alSubkeys )
                {
                    strOID = ObtavelConfig.datadict.GetStringName(offset.iKey, 11);
                    alCounterNames.Add(strOID);
                }
            }
            return alCounterNames;
        }

        /// <summary>
        /// The match is exact and case-sensitive, and only these two model strings count as color.
        /// </summary>
        public static bool IsColorMFP( string sModel )
        {
            if( ( "C5550 MFP" == sModel ) || ( "CX2032 MFP" == sModel ) )
            {
                return true;
            }
            return false;
        }

        public static List<int> GetCounterIds()
        {
            List<int> alCounterIds = new List<int>();

            KeyElement meter = ObtavelConfig.datadict.GetKey(3426);

            foreach (KeyElement counter in meter.alSubkeys )
            {
                foreach (KeyElement offset in counter.alSubkeys )
                {
                    alCounterIds.Add(offset.iKey);
                }
            }
            return alCounterIds;
        }

        /// <summary>
        /// Adds Scan, Print and Fax sections from keys 3427, 3428 and 3429. Each section gets a row
        /// only for children whose key is in dUsageCounts. Section headers are written even when a
        /// section has no rows.
        /// </summary>
        public static string C5550UsageHtml( Dictionary< int, string > dUsageCounts )
        {
            
            StringBuilder sbHtml = new StringBuilder( 1000 );
            sbHtml.Append("<table border=0 cellspacing=1 cellpadding=1 bgcolor=silver>");
            sbHtml.Append("<tr bgcolor='#f0f0f0'><th colspan='2'>Scan Counters</th></tr>");
            KeyElement usage = ObtavelConfig.datadict.GetKey(3427);
            foreach (KeyElement counter in usage.alSubkeys )
            {
                // The counts must be keyed by dictionary key, as GetC5550UsageCounts returns them,
                // not by raw offset.
                if( true == dUsageCounts.ContainsKey( counter.iKey ) )
                {
                    sbHtml.Append("<tr bgcolor=white>");
                    sbHtml.Append("<td>"+ ObtavelConfig.datadict.GetStringName( counter.iKey, 11 ) +"</td><td> " + dUsageCounts[ counter.iKey ] +"</td>");
                    sbHtml.Append("</tr>" );
                }
            }
            sbHtml.Append("<tr bgcolor='#f0f0f0'><th colspan='2'>Print Counters</th></tr>");
            usage = ObtavelConfig.datadict.GetKey(3428);
            foreach (KeyElement counter in usage.alSubkeys )
            {
                if( true == dUsageCounts.ContainsKey( counter.iKey ) )
                {
                    sbHtml.Append("<tr  bgcolor=white>");
                    sbHtml.Append("<td>"+ ObtavelConfig.datadict.GetStringName(counter.iKey, 11) +"</td><td> " + dUsageCounts[counter.iKey] +"</td>");
                    sbHtml.Append("</tr>" );
                }
            }
            sbHtml.Append("<tr bgcolor='#f0f0f0'><th colspan='2'>Fax Counters</th></tr>");
            usage = ObtavelConfig.datadict.GetKey(3429);
            foreach (KeyElement counter in usage.alSubkeys )
            {
                if( true == dUsageCounts.ContainsKey( counter.iKey ) )
                {
                    sbHtml.Append("<tr bgcolor=white>");
                    sbHtml.Append("<td>"+ ObtavelConfig.datadict.GetStringName(counter.iKey, 11) +"</td><td> " + dUsageCounts[counter.iKey] +"</td>");
                    sbHtml.Append("</tr>" );
                }
            }
            sbHtml.Append( "</table>" );
            return sbHtml.ToString();
        }

        #endregion //  Bin Counters

        #region Supplies Counters

        private static Dictionary< int, string > dC5550SuppliesNames = null;

        /// <summary>
        /// The first call builds the table. Offsets outside 1 to 14 return null.
        /// </summary>
        public static string C5550SuppliesName( int iOffset )
        {
            if( null == dC5550SuppliesNames )
            {
                //  Set up a dictionary of all the offsets & names.
                //  We need to hardcode the names because the TCC doesn't have any names for these.
                dC5550SuppliesNames = new Dictionary< int, string >();
                dC5550SuppliesNames[ 1 ]  = "K Drum Life";
                dC5550SuppliesNames[ 2 ]  = "C Drum Life";
                dC5550SuppliesNames[ 3 ]  = "M Drum Life";
                dC5550SuppliesNames[ 4 ]  = "Y Drum Life";
                dC5550SuppliesNames[ 5 ]  = "Belt Life";
                dC5550SuppliesNames[ 6 ]  = "Fuser Life";
                dC5550SuppliesNames[ 7 ]  = "K Toner Capacity";
                dC5550SuppliesNames[ 8 ]  = "C Toner Capacity";
                dC5550SuppliesNames[ 9 ]  = "M Toner Capacity";
                dC5550SuppliesNames[ 10 ] = "Y Toner Capacity";
                dC5550SuppliesNames[ 11 ] = "K Toner Remaining";
                dC5550SuppliesNames[ 12 ] = "C Toner Remaining";
                dC5550SuppliesNames[ 13 ] = "M Toner Remaining";
                dC5550SuppliesNames[ 14 ] = "Y Toner Remaining";
            }
            //  See if this offset is one we know about.
            if( false == dC5550SuppliesNames.ContainsKey( iOffset ) )
            {
                return null;
            }
            return dC5550SuppliesNames[ iOffset ];
        }

        /// <summary>
        /// Reads 24 usage counters starting at reply byte 28. Each offset in the map must lie
        /// between 1 and 24, or the lookup below throws KeyNotFoundException.
        /// </summary>
        public static Dictionary<int, string> GetC5550UsageCounts(string sAddress)
        {
            Dictionary<int, string> dUsageCounts2 = new Dictionary< int, string >();

            //  First get binary data from the device.
            Dictionary< int, string > dBinaryUsageCounts = GetBinCounts( sAddress, BinRequestType.Usage, 28, 24 );
            //  Then set up a dictionary keyed the way that we want.
            foreach( KeyValuePair< int, int > kvp in Offset2KeyMap )
            {
                dUsageCounts2[ kvp.Value ] = dBinaryUsageCounts[ kvp.Key ];
            }
            return dUsageCounts2;
        }

        public static Dictionary<int, string> GetC5550SuppliesCounts(string sAddress)
        {
            // Reads 14 counters starting at reply byte 24; keys 1 to 14 line up with
            // C5550SuppliesName.
            return GetBinCounts( sAddress, BinRequestType.Supplies, 24, 14 );
        }

        /// <summary>
        /// Opens a TCP connection with 5-second send and receive timeouts and sends the request. It
        /// reads the first reply part, then as much more as fits into the 1024-byte buffer, and
        /// closes the socket before decoding.
        /// </summary>
        public static Dictionary<int, string> GetBinCounts(string sAddress, BinRequestType brt, int iStartOffset, int iNumCounts)
        {
            Dictionary<int, string> dUsageCounts = new Dictionary<int, string>();

            Socket s = null;

            byte[] baReq1 = BinRequest( brt );
            byte[] rbuf = new byte[1024];
            s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
             
            s.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout, 5000);
            s.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, 5000);

            s.Connect(new IPEndPoint(IPAddress.Parse(sAddress), port));
            int i1 = s.Send(baReq1, 0, ( 20 ), SocketFlags.None);
            int byteRec = s.Receive(rbuf, 0, 20, SocketFlags.None);
            // Appends after whatever the first Receive returned, which may be fewer than 20 bytes.
            // Buffer bytes the device never sent stay zero, so their counters decode as 0.
            s.Receive(rbuf, byteRec, 1024-byteRec, SocketFlags.None);
       
            s.Shutdown(SocketShutdown.Both);
            s.Close();

            int iNextOffset = iStartOffset;
            // Counter i occupies bytes iStartOffset + 4(i-1) through +3, read big-endian. For
            // example, bytes 00 00 01 02 give ((0*256+0)*256+1)*256+2 = 258. The usage request
            // reads bytes 28 through 123.
            for( int i = 1; i <= iNumCounts; i++ )
            {
                UInt32 uiCounter = 0;
                for( int j = 0; j < 4; j++ )
                {
                    uiCounter = ( 256 * uiCounter ) + rbuf[ iNextOffset ];
                    iNextOffset++;
                }
                
                dUsageCounts[ i ] = uiCounter.ToString();
            }

            return dUsageCounts;
        }
        #endregion //  Supplies Counters

        public PX724LMFP()
        {
        }

        /// <summary>
        /// Every call throws, and arrCount is never touched.
        /// </summary>
        public bool GetDataFromDevice(string address, string model, ref ScanerCount[] arrCount)
        {
            throw new Exception("old code");
        }
    }
}
