/*
 * Holds a zip code table, loaded once from zipcode_usa.csv in the data directory, and answers
 * lookups by zip code and by state. GetZipCodes loads the table on first use and then reuses it;
 * Get returns one row or null. GetStates groups every row into StateInfo objects whose coordinates
 * are averages, and GetState caches that result on its first call.
 */
using System;
using System.Collections.Generic;

using System.Linq;

using OBTAVEL.Common;
using System.Data.SqlClient;

namespace OBTAVEL.Web
{
    public class ZipCodes
    {
        private static ZipCodes _zcs;


        private static SortedDictionary<string, StateInfo> _dStates;
        public SortedDictionary<string, ZipCode> zip2data = new SortedDictionary<string, ZipCode>();

        private ZipCodes() { }

        public static ZipCodes GetZipCodes()
        {
            if (_zcs == null)
            {
                LoadZipData();
            }
            return _zcs;
        }

        /// <summary>
        /// Load the zip codes from the CSV file and store it in memory
        /// </summary>
        private static void LoadZipData()
        {



            ZipCodes zcs = new ZipCodes();
            // Row 0 is the header and is skipped. Columns are read by position: zip, city, state,
            // latitude, longitude, time zone, DST.
            List<List<String>> lines = PSVCore.ParseCSV.ParseFile(PsvConfig.DataDirectory + "\\zipcode_usa.csv");
            for(int i=1;i<lines.Count;i++){
                List<String> l=lines[i];
                ZipCode zc = new ZipCode
                {
                    zip = l[0],
                    city = l[1],
                    state = l[2],
                    latitude = l[3],
                    longitude = l[4],
                    timezone=l[5],
                    dst=l[6]
                };
                // A zip code that appears twice keeps its last row.
                zcs.zip2data[zc.zip] = zc;
            }

            _zcs = zcs;
            
        }


        /// <summary>
        /// returns item for the zip code if found
        /// </summary>
        /// <param name="zip"></param>
        /// <returns></returns>
        public static ZipCode Get(string zip)
        {
            SortedDictionary<string, ZipCode> dZips = GetZipCodes().zip2data;
            if (!dZips.ContainsKey(zip)) return null;
            return dZips[zip];
        }

        /// <summary>
        /// Returns an average list of states based on the zips from the zip code table
        /// </summary>
        /// <returns></returns>
        public static SortedDictionary<string, StateInfo> GetStates()
        {
            // Builds a new dictionary on every call; GetState is the cached path.
            SortedDictionary<string, StateInfo> dStates = new SortedDictionary<string, StateInfo>();
            foreach (ZipCode zc in GetZipCodes().zip2data.Values)
            {
                if (!dStates.ContainsKey(zc.state))
                {
                    dStates[zc.state] = new StateInfo { state = zc.state };
                }
                dStates[zc.state].AddZip(zc);
            }
            return dStates;
        }

        public static StateInfo GetState(string name)
        {
            if (_dStates == null)
            {
                // Built on the first call and reused afterwards. A name that is not in the table
                // returns null.
                _dStates = ZipCodes.GetStates();
            }

            if (!_dStates.ContainsKey(name))
            {
                return null;
            }
            return _dStates[name];
        }

        public class ZipCode
        {
            public string zip;
            public string city;
            public string state;
            public string latitude;
            public string longitude;
            public string timezone;
            public string dst;

            /// <summary>
            /// Gives the same text that WebMap.Add builds as the title of a zip item.
            /// </summary>
            public string title { get { return city + ", " + state + " " + zip; } }

        }

        public class StateInfo
        {
            public string state;
            public int countZips;
            string _longitude;
            string _latitude;

            double sumLong;
            double sumLat;

            public void AddZip(ZipCode zc)
            {
                countZips++;
                // Coordinates are parsed with double.Parse, which throws on text that isn't a
                // number in the current culture's format.
                sumLong += double.Parse(zc.longitude);
                sumLat += double.Parse(zc.latitude);

            }

            public string longitude
            {
                get
                {
                    // The average is computed on first read and cached, so zips added after that
                    // do not change it. With no zips it stays null. For example, latitudes 30 and
                    // 32 give 31.
                    if (_longitude == null && countZips > 0)
                    {
                        _longitude = (sumLong / countZips).ToString();
                    }
                    return _longitude;

                }
            }
            public string latitude
            {
                get
                {
                    if (_latitude == null && countZips > 0)
                    {
                        _latitude = (sumLat / countZips).ToString();
                    }
                    return _latitude;

                }
            }


        }
    }
}
