/*
 * Groups zip-code points into map items, then renders them as an HTML fragment that builds a
 * Datamap bubble map with inline JavaScript. Add looks each zip up through ZipCodes and merges it
 * into a MapItem keyed by the zip or by its state, keeping every description and the highest
 * status level. GetBubbleMap reads width, fills, both click-handler expressions and every item in
 * dItems. Set mapType before the first Add, because it decides each item's key and location, and
 * call Add before GetBubbleMap.
 */
using System.Collections.Generic;

using System.Linq;
using System.Text;
using System.Web;

namespace OBTAVEL.Web
{
    public class WebMap{
        public MapTypes mapType;
        /// <summary>
        /// Holds one entry per key: the zip string in zip mode, or zc.state in state mode.
        /// </summary>
        public Dictionary<string, MapItem> dItems = new Dictionary<string, MapItem>();
        /// <summary>
        /// variables to be inserted into the web page
        /// </summary>
        public int width=1000;
        public IEnumerable<Fill> fills;
        public string onStateClickFunction;
        public string onBubbleClickFunction;

        public enum MapTypes
        {
            zip, state,
            /// <summary>
            /// Cities and States share the values of zip and state, so code that compares against
            /// either name gives the same result.
            /// </summary>
            Cities = zip, States = state
        }

        /// <summary>
        /// Add a point to this map
        /// </summary>
        /// <param name="zipCode"></param>
        /// <param name="desc"></param>
        /// <param name="iStatusLevel">Used for setting color </param>
        public void Add(string zipCode, string desc, int  iStatusLevel)
        {
            ZipCodes.ZipCode zc = ZipCodes.Get(zipCode);
            // An unknown zip is skipped, so nothing is added and no item is created.
            if (zc == null)return;
            // In state mode, two zips in the same state resolve to the same name, so they merge
            // into a single bubble with both descriptions.
            string name = mapType == MapTypes.zip ? zipCode : zc.state;
            MapItem mi;
            if (!dItems.ContainsKey(name))
            {
                mi = new MapItem { name = name };
                dItems[name] = mi;
                if (mapType == MapTypes.zip)
                {
                    mi.latitute = zc.latitude;
                    mi.longitude = zc.longitude;
                    mi.title = zc.city + ", " + zc.state + " " + zc.zip;
                }
                else if (mapType == MapTypes.state)
                {
                    // GetState can return null for a state without averaged data; the zip's own
                    // location is used then.
                    ZipCodes.StateInfo si = ZipCodes.GetState(zc.state);
                    mi.latitute = si != null ? si.latitude : zc.latitude;
                    mi.longitude = si != null ? si.longitude : zc.longitude;
                    mi.title = si != null ? si.state : zc.state;

                }
            }
            else
            {
                mi = dItems[name];
            }
            mi.descs.Add(desc);
            // Keeps the highest level among all the points merged into the item. The item starts
            // at 0, so negative levels never change it.
            if (iStatusLevel > mi.iStatusLevel)mi.iStatusLevel = iStatusLevel;
        }

        /// <summary>
        /// Generats references to display map.  Will need to add some div controls to get it to display properly
        /// </summary>
        /// <returns></returns>
        public string GetBubbleMap(string scope)
        {
            StringBuilder sb = new StringBuilder(10000);
            // Integer math keeps a 10:6 ratio: a width of 1000 gives 600, and 1001 gives 6006 / 10
            // = 600.
            int height = width * 6 / 10;
            // The two click-handler fields are inserted as they are, without encoding, so each
            // must hold a JavaScript expression such as a function name.
            sb.Append("<style> .map { position: relative; margin: 0 auto; width: " + width + "px; height: " + height + "px;} </style>" +
                "<script src='x/d3/d3.v3.js'></script>\r\n" +
                "<script src='x/DataMaps/topojson.js'></script>\r\n" +
                "<script src='x/DataMaps/datamaps.usa.min.js'></script>"+
                "<div class='map' id='map1'></div><script>\r\n" +  
                "  var onStateClickFunction=" + onStateClickFunction + ";\r\n" +
                "  var onBubbleClickFunction=" + onBubbleClickFunction + ";\r\n" +
                "  var bubble_map = new Datamap({\r\n" +
                "  scope: '" + HttpUtility.JavaScriptStringEncode(scope) + "',\r\n" +
                "  element: document.getElementById('map1'),\r\n" +
                "  done: function(datamap) {\r\n" +
                "            datamap.svg.selectAll('.datamaps-subunit').on('click', function(geography) { onStateClickFunction(geography.id, geography.properties.name); }); \r\n" +
                "        },\r\n" +
                "  geographyConfig: {\r\n" +
                "    popupOnHover: false,\r\n" +
                "    highlightOnHover: false\r\n" +
                "  },\r\n" +
                "  fills: {\r\n" +
                "    defaultFill: '#ABDDA4'");
         
          if(fills != null)
            {
            foreach(Fill f in fills)
            {
                // Each fill appends ", key: 'color'" after defaultFill. The key is written
                // unquoted, so it must be a valid JavaScript property name.
                sb.Append(", " + f.key + ": '" + HttpUtility.JavaScriptStringEncode(f.color) + "'");
            }
            }
            sb.Append(

                "}\r\n" + 
                "});\r\n"+
                "bubble_map.bubbles([");
       
            // Places a comma between bubble objects and never before the first one.
            bool bFirst=true;
            foreach (MapItem mi in dItems.Values)
            {
                if (bFirst)
                {
                    bFirst = false;
                }
                else { sb.Append(","); 
                }

                // Latitude and longitude are strings written without quotes, so they reach the
                // script as numeric literals. desc is already HTML from MapItem and is only
                // escaped for the JavaScript string here.
                sb.Append("{ name: '" + HttpUtility.JavaScriptStringEncode(mi.name) + "', latitude: " +
                    mi.latitute + ", longitude: " + mi.longitude + ", radius: " +
                    mi.radius + ", fillKey: '" + HttpUtility.JavaScriptStringEncode(mi.fillKey) + "', desc: '" + HttpUtility.JavaScriptStringEncode(mi.desc) + "' }\r\n");
            }

            // The bubble click handler parses the bubble's data-info JSON and passes its name,
            // which is the zip or state key, to onBubbleClickFunction.
            sb.Append("\r\n], {\r\n" +
              "  popupTemplate: function(geo, data) {\r\n" +
              "    return '<div class=\"hoverinfo\">' + data.desc + '</div>';\r\n" +
              "  }\r\n" +
            "});\r\n" +
            "bubble_map.svg.selectAll('.datamaps-bubble').on('click', function() {var elem1=this.getAttribute('data-info'); var json1=JSON.parse(elem1); var name1=json1.name;onBubbleClickFunction(name1);});\r\n" +
            "</script>");




                return sb.ToString();
        }

        public class MapItem
        {
            public string name;
            public string title;
            public string fillKey;
            /// <summary>
            /// Rebuilt on every read from the HTML-encoded title plus one "&lt;li&gt;" per
            /// description. For example, title "A" with descs "x" and "y" gives
            /// "A&lt;li&gt;x&lt;li&gt;y".
            /// </summary>
            public string desc
            {
                get
                {
                    string d = HttpUtility.HtmlEncode(title);
                    foreach (string s in descs)
                    {
                        d += "<li>" + HttpUtility.HtmlEncode(s);
                    }
                    return d;
                }
            }
            public string latitute;
            public string longitude;
            public int iStatusLevel;
            /// <summary>
            /// Add never changes the radius, so every bubble uses this size unless a caller sets
            /// it.
            /// </summary>
            public int radius=5;
            public List<string> descs = new List<string>();
        }

        /// <summary>
        /// Maps a fill key, which MapItem.fillKey refers to, onto a colour in the Datamap fills
        /// object.
        /// </summary>
        public class Fill
        {
            public string key;
            public string color;
        }
    }
}
