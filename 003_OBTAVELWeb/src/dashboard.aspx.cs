/*
 * Serves a printer dashboard that counts active print devices by model, manufacturer, date added,
 * status message or status severity, and plots them on a US bubble map by status, imported
 * locations or supply levels. Page_Load reads query fields into instance fields through
 * ReadRequest and then sends each request to one output: the full page (form, left chart or map,
 * right iframe), an iframe page (intro, map list, matching printers, store list), or a CSV/TSV
 * download. Charts and links are built from SortDirCount tallies that GetCounts fills. Map clicks
 * load wList into the iframe, passing fromView, mapView and id in the query. Severity levels 0 to
 * 5 index the parallel name, title and color arrays throughout.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.IO;
using System.Xml.Serialization;
using System.Collections;
using nsoftware.IPWorks;
using PSVCore;
using OBTAVEL.DataDict;
using OBTAVEL.Common;

namespace OBTAVEL.Web
{
	public class Dashboard : PageBase4
	{
		const string aspx = "dashboard.aspx";
		/// <summary>
		/// Device attribute key read with GetVarValValue wherever a device's zip code is needed for
		/// the map and the map lists.
		/// </summary>
		const int keyZipCode = 3258;

		/// <summary>
		/// Flat list of value/label pairs. An even index holds the query value and the next odd
		/// index holds its display label. wqSelect2 receives the list, and GetViewTitle walks it
		/// two entries at a time.
		/// </summary>
		static string[] viewOptions = new string [] {
			Views.model, "Model",
			Views.manufacturer, "Manufacturer",
			Views.dateAdded, "Date Added",
			Views.statusSeverity, "Status Severity",
			Views.statusMessages, "Status Messages",
			Views.statusMap, "Status Map",
			Views.localtionsMap, "Locations Map",
			Views.suppliesMap, "Supplies Map",
		};

		static string[] sortOptions = new string [] {
			"count", "Count",
			"name", "Name",
		};

		static string[] orderOptions = new string [] {
			"desc", "Descending",
			"asc", "Ascending",
		};

		static string[] formatOptions = new string [] {
			Formats.tableBarChart, "Table Bar Chart",
			Formats.table, "Table",
			Formats.csv, "CSV",
			Formats.tsv, "TSV",
		};

		/// <summary>
		/// The first pair ("1000") is the default width in ReadRequest and the selected value that
		/// wForm passes.
		/// </summary>
		static string[] mapWidthOptions = new string[] {
			"1000", "Medium",
			"1500", "Large",
			"2000", "Full Screen",
			"500", "Small",
		};

		/// <summary>
		/// The first pair (state) is the default mapView in ReadRequest.
		/// </summary>
		static string[] mapViewOptions = new string[] {
			MapViews.state, "State",
			MapViews.zipCode, "Zip Code",
		};
		
		/// <summary>
		/// Query values for the view field, compared against view and fromView in the routing and
		/// rendering methods.
		/// </summary>
		class Views
		{
			public const string model = "model";
			public const string manufacturer = "manufacturer";
			public const string dateAdded = "dateAdded";
			public const string colorMono = "colorMono";
			public const string statusMessages = "statusMessages";
			public const string statusSeverity = "statusSeverity";
			public const string intro = "intro";
			public const string statusMap = "statusMap";
			public const string localtionsMap = "locationsMap";
			public const string suppliesMap = "suppliesMap";
			public const string demoMap = "demoMap";
			public const string list = "list";
			public const string state = "state";
		}

		/// <summary>
		/// Holds parallel arrays indexed by SeverityLevel, so index 3 gives the name "error", the
		/// title "Error" and the color "red". Any reordering must be made in all three arrays
		/// together.
		/// </summary>
		public class Severity {
			public class Name {
				public const string ok = "ok";
				public const string info = "info";
				public const string warning = "warning";
				public const string error = "error";
				public const string unknown = "unknown";
				public const string all = "all";
			}

			public class SeverityLevel {
				public const int Ok = 0;
				public const int Info = 1;
				public const int Warning = 2;
				public const int Error = 3;
				public const int Unknown = 4;
				public const int All = 5;
			}

			public static string[] severityNames = new string[] {
				"ok",
				"info",
				"warning",
				"error",
				"unknown",
				"all"
			};

			public static string[] severityTitles = new string[] {
				"OK",
				"Info",
				"Warning",
				"Error",
				"Unknown",
				"All"
			};
			
			public static string[] severityColors = new string[] {
				"green",
				"blue",
				"yellow",
				"red",
				"gray",
				"orange"
			};
			
			/// <summary>
			/// Value/label pairs for a severity select. The leading pair has an empty value with
			/// the "All" title, so choosing it leaves the severity filter empty.
			/// </summary>
			public static string[] severityOptions = new string [] {
				"", severityTitles[5],
				severityNames[SeverityLevel.Ok], severityTitles[0],
				severityNames[SeverityLevel.Info], severityTitles[1],
				severityNames[SeverityLevel.Warning], severityTitles[2],
				severityNames[SeverityLevel.Error], severityTitles[3],
				severityNames[SeverityLevel.Unknown], severityTitles[4],
			};

			/// <summary>
			/// Searches the names in order with an exact, case-sensitive match. An unmatched name
			/// comes back unchanged, so "Foo" yields "Foo".
			/// </summary>
			public static string GetSeverityTitleFromName(string name)
			{
				for ( int i=0; i<severityNames.Length; i++ ) {
					if (name == severityNames[i] ) {
						return severityTitles[i];
					}
				}
				return name;
			}

			/// <summary>
			/// Same lookup as the title method. An unmatched name is returned as is and is then
			/// used as a CSS color value.
			/// </summary>
			public static string GetSeverityColorFromName(string name)
			{
				for ( int i=0; i<severityNames.Length; i++ ) {
					if (name == severityNames[i] ) {
						return severityColors[i];
					}
				}
				return name;
			}
		}

		class Formats {
			public const string tableBarChart = "tableBarChart";
			public const string table = "table";
			public const string csv = "csv";
			public const string tsv = "tsv";
		}

		class MapViews
		{
			public const string zipCode = "zipCode";
			public const string state = "state";
		}

		/// <summary>
		/// Query parameter names and the iframe element name used in generated links and script.
		/// </summary>
		public class Name {
			public const string action = "action";
			public const string clearLocationsCache = "clearLocationsCache";
			public const string fromView = "fromView";
			public const string dashIframe = "dashIframe";
		}

		class Field {
			public const string view = "view";
			public const string sort = "sort";
			public const string order = "order";
			public const string format = "format";
			public const string value = "value";
			public const string mapWidth = "mapWidth";
			public const string severity = "severity";
			public const string mapView = "mapView";
			public const string pagesLeftFilter = "pagesLeftFilter";
			public const string mapFilter = "mapFilter";
		}

		/// <summary>
		/// Request state filled by ReadRequest. The rendering methods read these fields rather than
		/// the query string, so ReadRequest must run before them.
		/// </summary>
		string format;
		string view;
		string sort;
		string order;
		string value;
		string mapWidth;
		string mapView;
		string severity;
		string mapFilter;
		int pagesLeftFilter;

		/// <summary>
		/// Branch order matters. The cache-clearing action returns before ReadRequest runs. The
		/// intro, state and list views answer iframe requests. A non-empty value lists matching
		/// printers before any CSV check. Only after all of these does a csv or tsv format produce
		/// a download instead of the full page.
		/// </summary>
		protected void Page_Load(object sender, EventArgs e)
		{
			TryCatch(delegate() {

				if ( q(Name.action) == "clearLocationsCache" )
				{
					LocationsData.ClearCache();
					w("Locations Cache Cleared.");
					return;       
				}

				ReadRequest();

				if ( view=="intro" )
				{
					wIntro();
				}
				else if ( view=="state" )
				{
					wState();
				}
				else if ( view=="list" )
				{
					wList();
				}
				else if ( !string.IsNullOrEmpty(value) && !string.IsNullOrEmpty(view) )
				{
					// Reached from the links built by GetViewLink, which carry the clicked value.
					ListPrintersMatchingValue();
				}
				else if ( format=="csv" || format=="tsv" )
				{
					// The download uses the same tally the table view shows, emitted in the
					// requested sort and order.
					wDataCsv(format, GetCounts(view));
				}
				else
				{
					ShowPageHeader(9021);
					wForm();
					wTableAndIframe();
				}
			});
		}

		/// <summary>
		/// Writes a D3 script that sizes one div per element of a fixed inline number array.
		/// </summary>
		void ShowD3DivBarChart(SortDirCount dc)
		{
			w("<div class='chart'></div>\r\n" +
				"<script src='d3/js/d3.v3.min.js'></script>\r\n" +
				"<script>\r\n" +
				"\r\n" +
				"var data = [4, 8, 15, 16, 23, 42];\r\n" +
				"\r\n" +
				"var x = d3.scale.linear()\r\n" +
				"    .domain([0, d3.max(data)])\r\n" +
				"    .range([0, 420]);\r\n" +
				"\r\n" +
				"d3.select('.chart')\r\n" +
				"  .selectAll('div')\r\n" +
				"    .data(data)\r\n" +
				"  .enter().append('div')\r\n" +
				"    .style('width', function(d) { return x(d) + 'px'; })\r\n" +
				"    .text(function(d) { return d; });\r\n" +
				"</script>");
		}

		/// <summary>
		/// Emits a C3 bar chart configuration with one column per tally entry, written as ['name',
		/// count]. Entry names go into single-quoted script strings as they are.
		/// </summary>
		void ShowC3Chart(SortDirCount dc)
		{
			wl("<div id='chart'></div>");
			wl("<link href='d3/css/c3.css' rel='stylesheet' type='text/css' />");
			wl("<script src='d3/js/jquery-1.11.0.min.js' type='text/javascript'></script>");
			wl("<script src='d3/js/d3.min.js' type='text/javascript'></script>");
			wl("<script src='d3/js/c3.min.js' type='text/javascript'></script>");
			wl("<script>");
			wl("var chart = c3.generate({");
			wl("\tdata: {");
			wl("\t\tcolumns: [");
			foreach ( KeyValuePair<string, int> typeCount in dc.dm ) {
				wl("\t\t\t['"+typeCount.Key+"', "+typeCount.Value+"],");
			}
			wl("\t\t],");
			wl("\t\ttype: 'bar'");
			wl("\t},");
			wl("\tbar: {");
			wl("\t\twidth: {");
			wl("\t\t\tratio: 0.5");
			wl("\t\t}");
			wl("\t}");
			wl("});");
			wl("</script>");
		}

		/// <summary>
		/// Tallies active print devices by the current view, and any other view returns an empty
		/// tally. For model, manufacturer and date added, each device adds one count, using "?" for
		/// a missing value. For status messages a device can add several counts: "Low Toner / Paper
		/// Jam," becomes "Low Toner" and "Paper Jam", and empty pieces are dropped. For severity,
		/// only devices with status codes are counted, each under the name of its highest severity.
		/// </summary>
		SortDirCount GetCounts(string view)
		{
			SortDirCount dc = new SortDirCount();

			if ( view==Views.model || view==Views.manufacturer || view==Views.dateAdded )
			{
				foreach ( PSVPrinter p in d.ActivePrintDevices )
				{
					string val = view==Views.model ? p.Model :
						view==Views.manufacturer ? p.VarVal(481) :
						view==Views.dateAdded ? GetDateAdded(p) :
						null;
					dc.Add(val==null ? "?" : val);
				}
			}
			else if ( view==Views.statusMessages )
			{
				foreach ( PSVPrinter p in d.ActivePrintDevices )
				{
					string msgs = GetStatusMessage(p);
					if ( !string.IsNullOrEmpty(msgs) )
					{
						string [] msgarr = msgs.Split(new char[]{',','/'});
						foreach ( string msg in msgarr )
						{
							string msgtrim = msg.Trim();
							if ( msgtrim!="" )
							{
								dc.Add(msg.Trim());
							}
						}
					}
				}
			}
			else if ( view==Views.statusSeverity )
			{
				foreach ( PSVPrinter p in d.ActivePrintDevices )
				{
					string codes = GetStatusCodes(p);
					if ( !string.IsNullOrEmpty(codes) )
					{
						int severity = GetSeverityIndex(codes);
						dc.Add(Severity.severityNames[severity]);
					}
				}
			}
			return dc;
		}

		/// <summary>
		/// Returns the stored date-added value reformatted through DateTimeUtil.DateStr, or null
		/// when none is stored. DateTime.Parse throws on text it cannot read.
		/// </summary>
		string GetDateAdded(PSVPrinter p)
		{
			string dtAdded = p.VarValQC(9042, false);
			return !string.IsNullOrEmpty(dtAdded) ? DateTimeUtil.DateStr(DateTime.Parse(dtAdded)) : null;
		}

		/// <summary>
		/// Uses the first status value and falls back to the second only when the first is null or
		/// empty.
		/// </summary>
		string GetStatusMessage(PSVPrinter p)
		{
			string msg = p.VarValQC(1322, false);
			return string.IsNullOrEmpty(msg) ? p.VarValQC(125, false) : msg;
		}

		string GetStatusCodes(PSVPrinter p)
		{
			return p.VarValQC(1321, false);
		}

		/// <summary>
		/// Picks the map builder by view. Any view other than the status map or the locations map
		/// gets the supplies map.
		/// </summary>
		void ShowMap()
		{
			WebMap wm = view == Views.statusMap ? GetWebMap_Status() :
				view == Views.localtionsMap ? GetWebMap_Locations() :
				GetWebMap_Supplies();
			w(wm.GetBubbleMap("usa"));
		}

		/// <summary>
		/// Adds one bubble entry per device that FilterMap keeps. Each entry is keyed by the
		/// device's zip code, carries the title and status value as text, and takes its level from
		/// GetStatusLevel.
		/// </summary>
		private WebMap GetWebMap_Status()
		{
			WebMap wm = NewWebMap();
			foreach ( PSVPrinter p in d.ActivePrintDevices )
			{
				string zipCode = p.GetVarValValue(keyZipCode);
				if ( !FilterMap(p, zipCode) )
				{
					int iStatusLevel = GetStatusLevel(p);

					string statusCode = p.GetVarValValue(1322);
					string desc = CleanStr(p.Title) + " | " + CleanStr(statusCode);
					wm.Add(zipCode, desc, iStatusLevel);
				}
			}
			SetFillAndRadius(wm);
			return wm;
		}

		/// <summary>
		/// Returns true when the device should be left off the map. A device with no zip code is
		/// always excluded. Otherwise the device is kept when mapFilter is empty, or when the
		/// filter occurs case-insensitively in the device title or in the title of its zip code
		/// entry. For example, the filter "denver" keeps a device titled "Front Desk" whose zip
		/// resolves to a title containing "Denver".
		/// </summary>
		private bool FilterMap(PSVPrinter p, string sZipCode)
		{
			if ( string.IsNullOrEmpty(sZipCode) )
			{
				return true;
			}

			ZipCodes.ZipCode zipCode = ZipCodes.Get(sZipCode);
			return !(string.IsNullOrEmpty(mapFilter) ||
				p.Title.IndexOf(mapFilter, StringComparison.InvariantCultureIgnoreCase) >= 0 ||
				(zipCode != null && zipCode.title.IndexOf(mapFilter, StringComparison.InvariantCultureIgnoreCase) >= 0));
		}

		/// <summary>
		/// Runs after all Add calls. Each item's status level indexes severityNames for its fill,
		/// so the level must lie in 0 to 5. The radius grows with the square root of the
		/// description count: 10 descriptions give 4 + 3 = 7.
		/// </summary>
		static void SetFillAndRadius(WebMap wm)
		{
			foreach ( WebMap.MapItem item in wm.dItems.Values )
			{
				item.fillKey = Severity.severityNames[item.iStatusLevel];
				item.radius = 4 + (int)Math.Sqrt(item.descs.Count);
			}
		}

		/// <summary>
		/// Adds imported location rows first at level 1 (info, blue) when location data is loaded.
		/// Devices that FilterMap keeps and that have a zip code are then added at level 3 (error,
		/// red).
		/// </summary>
		private WebMap GetWebMap_Locations()
		{
			WebMap wm = NewWebMap();

			if ( LocationsData.hasData )
			{
				AddLocationsToMap(wm);
			}

			foreach ( PSVPrinter p in d.ActivePrintDevices )
			{
				string sZipCode = p.GetVarValValue(keyZipCode);
				if ( !FilterMap(p, sZipCode) && !string.IsNullOrEmpty(sZipCode) )
				{
					wm.Add(sZipCode, CleanStr(p.Title), 3);
				}
			}
			SetFillAndRadius(wm);
			return wm;
		}

		/// <summary>
		/// Adds each location row that is long enough to contain the zip code column. The whole
		/// row, joined with commas, serves as the bubble text and as the text matched against
		/// mapFilter.
		/// </summary>
		private void AddLocationsToMap(WebMap wm)
		{
			int iZipCodeColumn = LocationsData.FindColumn("Zip Code");
			foreach ( string[] row in LocationsData.EnumRows() )
			{
				if ( iZipCodeColumn < row.Length )
				{
					string sDesc = string.Join(",", row);
					if ( string.IsNullOrEmpty(mapFilter) || sDesc.IndexOf(mapFilter, StringComparison.InvariantCultureIgnoreCase) >= 0 )
					{
						wm.Add(row[iZipCodeColumn], CleanStr(sDesc), 1);
					}
				}
			}
		}

		/// <summary>
		/// Adds one bubble entry per kept device and tracked supply whose remaining pages do not
		/// exceed pagesLeftFilter. Remaining pages of 200 or fewer count as error, up to 500 as
		/// warning, and above that as info. For example, 350 pages left gives warning.
		/// </summary>
		private WebMap GetWebMap_Supplies()
		{
			WebMap wm = NewWebMap();
			List<SuppliesLevels.SupplyKeys> sks = SuppliesLevels.GetKeys(true, true, false, false);

			int green = 500;
			int red = 200;

			foreach ( PSVPrinter p in d.ActivePrintDevices )
			{
				string sZipCode = p.GetVarValValue(keyZipCode);
				if ( !FilterMap(p, sZipCode) )
				{
					foreach ( SuppliesLevels.SupplyKeys sk in sks )
					{
						int pagesLeft;

						string suppInfo = GetSupplyInfo(p, sk, pagesLeftFilter, out pagesLeft);
						if ( suppInfo != null )
						{
							int iStatusLevel =
								pagesLeft <= red ? Severity.SeverityLevel.Error :
								pagesLeft <= green ? Severity.SeverityLevel.Warning :
								Severity.SeverityLevel.Info;
							wm.Add(sZipCode, CleanStr(p.Title) + " | " + suppInfo, iStatusLevel);
						}
					}
				}
			}

			SetFillAndRadius(wm);
			return wm;
		}

		/// <summary>
		/// Returns null, with pagesLeft 0, when the current level or the maximum is missing.
		/// Otherwise pagesLeft is the maximum scaled by the percent level in integer math, so a
		/// maximum of 3000 at 40% gives 1200. A result above pagesFilter also returns null. With
		/// the default filter of 2000, that supply is kept and described as "type | 40% | 1200
		/// pages left".
		/// </summary>
		private string GetSupplyInfo(PSVPrinter p, SuppliesLevels.SupplyKeys sk, int pagesFilter, out int pagesLeft)
		{
			SuppliesLevels.DtValKey vLevel = SuppliesLevels.GetCurrentValue(p, sk.keyLevel);
			pagesLeft = 0;
			if ( vLevel == null ) {
				return null;
			}

			SuppliesLevels.DtValKey vMax = SuppliesLevels.GetCurrentValue(p, sk.keyMax);
			if ( vMax == null ) { 
				return null;
			}
					
			SuppliesLevels.DtVal100  level100 = SuppliesLevels.GetCurrentVal100(p, sk, vLevel, vMax);

			pagesLeft = vMax.value * level100.val100 / 100;

			if ( pagesLeft > pagesFilter ) {
				return null;
			}

			return sk.supplyType + " | " + level100.val100 + "% | " + pagesLeft + " pages left";
		}

		/// <summary>
		/// Replaces single quotes, carriage returns and line feeds with spaces. Null and empty
		/// strings are returned unchanged.
		/// </summary>
		string CleanStr(string s)
		{
			return string.IsNullOrEmpty(s) ? s : s.Replace("'", " ").Replace("\r", " ").Replace("\n", " ");
		}

		/// <summary>
		/// Builds the map shared by the three map views. Unless mapView is "state", the map type is
		/// Cities. Clicks load wList into the dashboard iframe. With view statusMap the base link
		/// is "dashboard.aspx?view=list&amp;fromView=statusMap". A state click appends
		/// mapView=state plus id and name, and a bubble click appends the current mapView with the
		/// bubble name as id. For the supplies map the link also carries pagesLeftFilter.
		/// </summary>
		WebMap NewWebMap()
		{
			bool state = mapView != MapViews.state;
			string fromLink = aspx + "?view=list&fromView=" + view +
				(view == Views.suppliesMap ? "&pagesLeftFilter=" + pagesLeftFilter : null);
			WebMap wm = new WebMap {
				mapType = state ? WebMap.MapTypes.Cities : WebMap.MapTypes.States,
				fills = GetMapFills(),
				onStateClickFunction = "function(id, name){"+
					"document.getElementById('"+Name.dashIframe+"').src='"+fromLink+"&mapView=state&id='+id+'&name='+name;"+
					"}",
				onBubbleClickFunction = "function(name){"+
					"  var url='"+fromLink+"&mapView="+HttpUtility.UrlEncode(mapView)+"&id='+name;"+
					"  document.getElementById('"+Name.dashIframe+"').src=url;"+
					"}",
			};
			// A non-numeric width falls back to 1000 pixels.
			if (!int.TryParse(mapWidth, out wm.width)) {
				wm.width = 1000;
			}
			return wm;
		}

		/// <summary>
		/// Yields one fill per severity, pairing each name with its color, so every fillKey set in
		/// SetFillAndRadius has a matching fill.
		/// </summary>
		IEnumerable<WebMap.Fill> GetMapFills()
		{
			for ( int i=0; i<Severity.severityNames.Length; i++ ) {
				yield return new WebMap.Fill {
					key = Severity.severityNames[i],
					color = Severity.severityColors[i],
				};
			}
		}

		/// <summary>
		/// Iframe page that lists the devices behind a clicked map area; the local view holds the
		/// query's mapView, not the view field. In zip code mode, only devices whose zip equals id
		/// are shown. In state mode, each zip is resolved, must belong to state id, and its title
		/// is printed first. Any other mode lists every device that has a zip. Depending on
		/// fromView, status or supply lines follow each device.
		/// </summary>
		void wList()
		{
			w("<html><link rel='stylesheet' type='text/css' href='css/textstyle.css'>");
			string fromView = q(Name.fromView);
			string view = q(Field.mapView);
			string id = q("id");
			string name = q("name");
			string title = GetViewTitle(fromView) + " : ";
			if ( view == MapViews.zipCode )
			{
				ZipCodes.ZipCode zc = ZipCodes.Get(id);
				title += zc==null ? id : zc.title;
			}
			else
			{
				title += id + " " + name;
			}

			wTag("h3", HttpUtility.HtmlEncode(title));
			whr();
			// Supply keys are fetched only for the supplies map, since only that branch loops over
			// them.
			List<SuppliesLevels.SupplyKeys> sks = fromView == Views.suppliesMap ?
				SuppliesLevels.GetKeys(true, true, false, false) : null;
			foreach ( PSVPrinter p in d.ActivePrintDevices )
			{
				string zipCode = p.GetVarValValue(keyZipCode);

				// Devices without a zip code cannot appear on the map, so they are skipped here.
				if (!string.IsNullOrEmpty(zipCode) )
				{
					string pre = null;
					if ( view == MapViews.zipCode )
					{
						if (zipCode != id) {
							continue;
						}
					}
					else if ( view == MapViews.state )
					{
						ZipCodes.ZipCode zc = ZipCodes.Get(zipCode);
						if (zc == null || zc.state != id) {
							continue;
						}
						pre = zc.title + "<br>";
					}

					w(pre + " <a href='Printer1.aspx?P_ID="+p.P_ID+"&view=compact&nomenu=true'><img src='icons/netprinter16.gif' border='0'> "+p.Title+"</a>");
					if ( fromView == Views.statusMap )
					{
						string statusCode = p.GetVarValValue(1322);
						if ( !string.IsNullOrEmpty(statusCode) )
						{
							wTag("li", statusCode);
						}
					}
					else if ( fromView == Views.suppliesMap )
					{
						w("<font size=-1>");
						foreach ( SuppliesLevels.SupplyKeys sk in sks )
						{
							int pagesLeft;
							string suppInfo = GetSupplyInfo(p, sk, pagesLeftFilter, out pagesLeft);
							if ( !string.IsNullOrEmpty(suppInfo) )
							{
								wTag("li", suppInfo);
							}
						}
						w("</font>");
					}
					whr();
				}
			}
			if ( fromView == Views.localtionsMap )
			{
				ListLocations(view, id);
			}
		}

		/// <summary>
		/// Prints each location row whose matched column equals id. Values are labelled with the
		/// CSV header names, and empty values are skipped.
		/// </summary>
		private void ListLocations(string mapView, string id)
		{
			if ( LocationsData.hasData )
			{
				string[] head = LocationsData.CsvHeader;
				int iMatch = LocationsData.FindColumn(mapView == MapViews.zipCode ? "Zip Code" : "State");
				foreach ( string[] loc in LocationsData.EnumMatch(iMatch, id) )
				{
					wTag("b", "Location");
					w("<font size=-1>");
					for ( int j=0; j<loc.Length; j++ )
					{
						if ( j > loc.Length )
						{
							break;
						}
						string val = loc[j];
						if ( !string.IsNullOrEmpty(val) )
						{
							w("<br>" + head[j] + ": " + val);
						}
					}
					w("</font>");
					whr();
				}
			}
		}

		/// <summary>
		/// Returns the label paired with viewName in viewOptions, or viewName itself when it is not
		/// listed.
		/// </summary>
		static string GetViewTitle(string viewName)
		{
			for ( int i=0; i<viewOptions.Length; i += 2 )
			{
				if (viewOptions[i] == viewName) {
					return viewOptions[i+1];
				}
			}
			return viewName;
		}

		/// <summary>
		/// Returns the highest severity among the comma-separated codes. A code whose key is zero
		/// or less counts as warning (2). A keyed code uses the severity read by GetString1, and
		/// values that are not numbers in 0 to 5 are skipped. With no usable code the result is
		/// Unknown (4). For example, a code mapping to 1 plus an unkeyed code gives 2.
		/// </summary>
		int GetSeverityIndex(string statusCodes)
		{
			int severity = -1;
			string [] codes = statusCodes.Split(',');
			foreach ( string sCode in codes )
			{
				int key = DataDict.StatusCode2Key(sCode);
				int i;
				if ( key <= 0 )
				{
					i = 2; // warning, may be ok
				}
				else
				{
					string bitNo = null;
					string severityStr = null;
					GetString1(key, 1, ref severityStr, ref bitNo);
					if ( !int.TryParse(severityStr, out i) || i<0 || i>=Severity.severityNames.Length ) {
						continue;
					}
				}
				if ( i > severity ) {
					severity = i;
				}
			}
			if ( severity >= 0 ) {
				return severity;
			}
			return Severity.SeverityLevel.Unknown;
		}

		/// <summary>
		/// Fills the request fields, passing a second argument to q and qi as each field's default.
		/// The defaults are model view, count sort, descending order, table bar chart format, width
		/// 1000, state map view and 2000 pages left.
		/// </summary>
		void ReadRequest()
		{
			view = q(Field.view, Views.model);
			sort = q(Field.sort, "count");
			order = q(Field.order, "desc");
			format = q(Field.format, Formats.tableBarChart);
			value = q(Field.value);
			mapWidth = q(Field.mapWidth, mapWidthOptions[0]);
			mapView = q(Field.mapView, mapViewOptions[0]);
			severity = q(Field.severity);
			pagesLeftFilter = qi(Field.pagesLeftFilter, 2000);
			mapFilter = q(Field.mapFilter);
		}

		/// <summary>
		/// Lays out the full page. For map views the left 60% cell holds a map; otherwise it holds
		/// a plain table or a bar chart of GetCounts. The right cell is the dashIframe, which
		/// starts on the intro view and is the target of chart links and map clicks.
		/// </summary>
		void wTableAndIframe()
		{
			w("<table width='98%' height='70%'><tr valign='top'><td width='60%'>");

			if ( view == Views.statusMap || view == Views.localtionsMap || view == Views.suppliesMap )
			{
				ShowMap();
			}
			else if ( format == Formats.table )
			{
				wTable(GetCounts(view), sort, order);
			}
			else
			{
				wTableBarChart(GetCounts(view), sort, order);
			}

			w("</td><td width='40%'>");
			
			w("<iframe name='"+Name.dashIframe+"' id='"+Name.dashIframe+"' frameBorder='0' width='100%' height='100%' "+
			"src='"+aspx+"?view=intro&"+Name.fromView+"="+HttpUtility.UrlEncode(view)+"'></iframe>");

			w("</td></tr></table>");
		}

		/// <summary>
		/// GET form that resubmits on every select change. Map views, including demoMap, get map
		/// view, width and filter controls, plus a pages-left box for the supplies map. Other views
		/// get sort, order and format selects.
		/// </summary>
		void wForm()
		{
			bool hasMapCommands = view == Views.statusMap || view == Views.demoMap || view == Views.localtionsMap || view == Views.suppliesMap; 
			string formName = "form1";
			string onChange = " onchange='document."+formName+".submit();'";

			w("<form method=get name='"+formName+"' action='dashboard.aspx'>");
			w("<table><tr>");	
			wtd("View by");
			if ( !hasMapCommands )
			{
				wtd("Sort by");
				wtd("Order");
				wtd("Format");
			}
			else
			{
				wtd("Map View");
				wtd("Map Width");
				wtd("Filter");
				if ( view == Views.suppliesMap )
				{
					wtd("Pages Left");
				}
			}
			wtr_();
			w("");
			wqSelect2(Field.view, view, viewOptions, onChange);
			w_tdtd();
			if ( !hasMapCommands )
			{
				wqSelect2(Field.sort, sort, sortOptions, onChange);
				w_tdtd();
				wqSelect2(Field.order, order, orderOptions, onChange);
				w_tdtd();
				wqSelect2(Field.format, format, formatOptions, onChange);
			}
			else
			{
				wqSelect2(Field.mapView, null, mapViewOptions, onChange);
				w_tdtd();
				wqSelect2(Field.mapWidth, mapWidthOptions[0], mapWidthOptions, onChange);
				w_tdtd();
				w("<input size='8' type='search' name='"+Field.mapFilter+"' value='"+HttpUtility.HtmlEncode(mapFilter)+"'>");
				if ( view == Views.suppliesMap )
				{
					w_tdtd();
					w("<input size='5' name='"+Field.pagesLeftFilter+"' value='"+pagesLeftFilter+"'>");
				}
			}
			w_tdtd();
			w("<input type='submit' name='cmdShow' value='Show'>");
			w("</td></tr></table>");

			w("</form>");
		}

		private void w_tdtd() {
			w("");
		}

		/// <summary>
		/// Writes one row per tally entry, scaling the bar width to 300 pixels against the largest
		/// count: a count of 5 with a maximum of 20 draws 75 pixels. Severity bars take their color
		/// from the severity name, and other views use the single color from GetViewColor.
		/// </summary>
		void wTableBarChart(SortDirCount dc, string sort, string order)
		{
			wBarsStyle(GetViewColor(view));
			w("<table cellspacing=1 cellpadding=0>");
			foreach ( KeyValuePair<string, int> typeCount in dc.Enum(sort, order) )
			{
				string type = typeCount.Key;
				w("<tr><td align=right>" + GetViewLink(type) + "</td><td>");
				w("<div class='barChart' style='width:" + dc.Scale(typeCount.Value, 300) + "px;" +
					(view == Views.statusSeverity ? "background-color:" + Severity.GetSeverityColorFromName(type) + ";" : null) +
					"'>" + typeCount.Value + "</div>");
				w("");
			}
			w("</table>");
		}

		string GetViewColor(string view)
		{
			return 
				view==Views.model ? "SteelBlue" :
				view==Views.manufacturer ? "DarkCyan" :
				view==Views.dateAdded ? "DarkGreen" :
				"DarkOrange";
		}

		void wBarsStyle(string color)
		{
			w("<style>\r\n" +
				".barChart {\r\n" +
				"  font: 10px sans-serif;\r\n" +
				"  color: white;\r\n" +
				"  background-color: "+color+";\r\n" +
				"  text-align: right;\r\n" +
				"  padding: 3px;\r\n" +
				"  margin: 1px;\r\n" +
				"}\r\n" +
				"</style>");
		}

		/// <summary>
		/// Builds the link that loads ListPrintersMatchingValue into the iframe for one value.
		/// Severity values are shown by title but sent by name.
		/// </summary>
		string GetViewLink(string val)
		{
			string valDesc = view == Views.statusSeverity ? Severity.GetSeverityTitleFromName(val) : val;
			string viewParam = HttpUtility.UrlEncode(view);
			return "<a href='"+aspx+"?view=" + viewParam + "&value=" + HttpUtility.UrlEncode(val) + "'&view=" + viewParam + "' target='dashIframe'>" + HttpUtility.HtmlEncode(valDesc) + "</a>";
		}

		void wTable(SortDirCount dc, string sort, string order)
		{
			wTable();
			foreach ( KeyValuePair<string, int> v in dc.Enum(sort, order) )
			{
				wtr();
				wtd(GetViewLink(v.Key));
				wtd(v.Value);
				wtr_();
			}
			wtable_();
		}

		/// <summary>
		/// Iframe page listing the devices whose value for the current view matches value
		/// case-insensitively. It derives each value the same way GetCounts does, so each list
		/// corresponds to one counted entry. A status-message device is listed once even when
		/// several of its messages match.
		/// </summary>
		void ListPrintersMatchingValue()
		{
			PrintTextHead();
			w("<body><h3>"+HttpUtility.HtmlEncode(view) + " : "+HttpUtility.HtmlEncode(value)+"</h3>");
			whr();

			if ( view==Views.model || view==Views.manufacturer || view==Views.dateAdded )
			{
				foreach ( PSVPrinter p in d.ActivePrintDevices )
				{
					string val = view==Views.model ? p.Model :
						view==Views.manufacturer ? p.VarVal(481) :
						view==Views.dateAdded ? GetDateAdded(p) :
						null;
					if ( string.Compare(val, value, true)==0 )
					{
						w(GetPrinterLink(p) + ", Added: " + GetDateAdded(p));
						whr();
					}
				}
			}
			else if ( view==Views.statusMessages )
			{
				foreach ( PSVPrinter p in d.ActivePrintDevices )
				{
					string msgs = GetStatusMessage(p);
					if ( !string.IsNullOrEmpty(msgs) )
					{
						string [] msgarr = msgs.Split(new char[]{',','/'});
						foreach ( string msg in msgarr )
						{
							string msgtrim = msg.Trim();
							if ( string.Compare(msgtrim, value, true)==0 )
							{
								w(GetPrinterLink(p) + ", Status: " + msgs);
								whr();
								break;
							}
						}
					}
				}
			}
			else if ( view==Views.statusSeverity )
			{
				foreach ( PSVPrinter p in d.ActivePrintDevices )
				{
					string codes = GetStatusCodes(p);
					if ( !string.IsNullOrEmpty(codes) )
					{
						int severity = GetSeverityIndex(codes);
						string severityName = Severity.severityNames[severity];
						if ( string.Compare(severityName, value, true)==0 )
						{
							w(GetPrinterLink(p) + ", Status: " + GetStatusMessage(p));
							whr();
						}
					}
				}
			}
			

			w("</body></html>");
		}

		string GetPrinterLink(PSVPrinter p)
		{
			return "<a href='Printer1.aspx?P_ID="+p.P_ID+"' title='View in new window' target='_blank'><img src='icons/netprinter16.gif' border='0'></a>"+
				" <a href='Printer1.aspx?P_ID="+p.P_ID+"&view=compact&nomenu=true' title='Compact view'>"+p.Title+"</a>";
		}

		/// <summary>
		/// Iframe start page. Map views add notes on zip code attributes. The locations map also
		/// offers a link with the cache-clearing action when location data is loaded.
		/// </summary>
		void wIntro()
		{
			PrintTextHead();
			w("1. Select a view and options<p>2. Click on a name to get list of matching printers<p>3. Click on a printer for details.");
			string fromView = q(Name.fromView);
			if ( fromView == Views.localtionsMap ||
					fromView == Views.suppliesMap ||
					fromView == Views.statusMap )
			{
				w("<p>Maps feature is based on ZIP codes, and is currently supported for USA only.");
				w("<p>To be displayed on the map, print devices need to have 'Zip Code' Attribute assigned by 'Edit Attributes' or 'Import Attributes'");
				if ( fromView == Views.localtionsMap ) {
					w("<p>Configure Locations 'Import File Path' in 'Scheduled Import'<br>at <a target='_blank' href='PrinterImport.aspx'>"+StringName(3382)+"</a>");
					if ( LocationsData.hasData ) {
						w("<p>After updating CSV file <a href='Dashboard.aspx?action="+Name.clearLocationsCache+"'>Clear Locations Cache</a>");
					}
				}
			}
		}

		/// <summary>
		/// Sends the tally as a file download whose name includes the view and the current time,
		/// writing one line per entry in the requested sort and order.
		/// </summary>
		void wDataCsv(string format, SortDirCount dc)
		{
			if ( format != Formats.csv && format != Formats.tsv )
			{
				w("unknown format: " + format);
				return;
			}
			
			Response.ContentType = format == Formats.tsv ? "text/tsv" : "text/csv";
			Response.AddHeader("Content-Disposition", "filename=Printers-by-"+view+"_" + DateTimeUtil.NowDateTimeName()
                + (format == Formats.tsv ? ".tsv" : ".csv" ));

			foreach ( KeyValuePair<string, int> typeCount in dc.Enum(sort, order) )
			{
				wl(typeCount.Key + "," + typeCount.Value);
			}
		}

		/// <summary>
		/// Iframe page for store locations. A numeric id is treated as a zip code, and the stores
		/// with that zip are listed. Otherwise id is a state, and all its stores are listed. Both
		/// paths read the severity field, so ReadRequest must have run first.
		/// </summary>
		void wState()
		{
			PrintTextHead();
			string name = q("name");
			string id = q("id");
			int iZip;
			if (int.TryParse(id, out iZip) ) { // 5 digit zip code
				wTag("h3", "Zip Code: "+id);
				whr();
				foreach ( StoresData.StoreItem i in StoresData.GetDemoLocations(null, severity) )
				{
					if ( i.zipCode == id ) {
						w("Store #"+i.storeNum + ", "+i.city + ", " + i.state + " " + i.zipCode + ", "+i.address + ", " + i.phone + ", SHIP TO: "+i.shipTo);
						whr();
					}
				}
			}
			else {
				wTag("h3", HttpUtility.HtmlEncode("State: "+name + " ("+id+")"));
				whr();
				foreach ( StoresData.StoreItem i in StoresData.GetDemoLocations(id, severity) )
				{
					w("Store #"+i.storeNum + ", "+i.city + ", " + i.state + " " + i.zipCode + ", "+i.address + ", " + i.phone + ", SHIP TO: "+i.shipTo);
					whr();
				}
			}
		}

		void whr()
		{
			w("<hr size=1>");
		}

		/// <summary>
		/// Case-insensitive count per name that also tracks the largest count for Scale.
		/// </summary>
		class SortDirCount
		{
			int max = int.MinValue;

			public SortedDictionary<string, int> dm = new SortedDictionary<string, int>(StringComparer.InvariantCultureIgnoreCase);

			public void Add(string s)
			{
				// Increments or starts the count, then raises max if needed. Three Adds of "HP",
				// "hp" and "HP" leave one entry with a count of 3.
				dm[s] = dm.ContainsKey(s) ? dm[s]+1 : 1;
				if ( dm[s] > max ) {
					max = dm[s];
				}
			}

			/// <summary>
			/// Integer scaling to the given width relative to max. The result is only meaningful
			/// after at least one Add.
			/// </summary>
			public int Scale(int n, int width)
			{
				return n * width / max;
			}

			/// <summary>
			/// For descending order, copies the ascending dictionary order into a list and reverses
			/// it. Any other order yields the dictionary order as is.
			/// </summary>
			public IEnumerable<KeyValuePair<string,int>> EnumByName(string order)
			{
				if ( order == "desc" ) {
					List<KeyValuePair<string,int>> reverseOrder = new List<KeyValuePair<string, int>>();
					foreach ( var kv in dm )
					{
						reverseOrder.Add(kv);
					}
					reverseOrder.Reverse();
					foreach ( var kvRev in reverseOrder )
					{
						yield return kvRev;
					}
				}
				else {
					foreach ( var kv in dm)
					{
						yield return kv;
					}
				}
			}

			/// <summary>
			/// Orders by count using the sorted key sign*count*n + i, where n is the entry count
			/// and i is the name position. Since i is less than n, keys never collide, and ties
			/// stay in name order. With a=2, b=5 and c=2, descending keys -6, -14 and -4 give b, a,
			/// c, and ascending keys 6, 16 and 8 give a, c, b.
			/// </summary>
			public IEnumerable<KeyValuePair<string,int>> EnumByCount(string order)
			{
				SortedDictionary<int, KeyValuePair<string, int>> sd = new SortedDictionary<int, KeyValuePair<string, int>>();
				int n = dm.Count;
				int i=0;
				int mult = order == "desc" ? -1 : 1;
				foreach ( var kv in dm )
				{
					sd[mult*kv.Value*n + i] = kv;
					i++;
				}
				foreach ( var kv in sd.Values )
				{
					yield return kv;
				}
			}

			/// <summary>
			/// Only "name" sorts by name; any other value sorts by count.
			/// </summary>
			public IEnumerable<KeyValuePair<string,int>> Enum(string sort, string order)
			{
				return sort == "name" ? EnumByName(order) : EnumByCount(order);
			}
		}
	
		/// <summary>
		/// Source of the store list for wState, cached in a static field.
		/// </summary>
		public class StoresData
		{
			public static List<StoreItem> _listStoreInfo;

			/// <summary>
			/// Looks up the column index by header name, ignoring case. Returns null when the
			/// header is unknown or the row is too short.
			/// </summary>
			static string GetVal(List<string> lst, SortedDictionary<string,int> name2K, string name)
			{
				if ( !name2K.ContainsKey(name) ) {
					return null;
				}
				int i = name2K[name];
				if ( i >= lst.Count ) {
					return null;
				}
				return lst[i];
			}

			/// <summary>
			/// Reads a CSV whose first row is a header and gives each data row a random severity. A
			/// row is kept when severity is empty or equals that random name, and rows without a
			/// zip code are dropped.
			/// </summary>
			public static List<StoreItem> LoadDemoLocations_DM(string severity)
			{
				List<StoreItem> lst = new List<StoreItem>();
				List<List<string>> rows = PSVCore.ParseCSV.ParseFile(@"D:\_customers\JalvoDor\150602_MPS\Sam\DM_Store_Addresses.csv");
				SortedDictionary<string,int> name2K = new SortedDictionary<string, int>(StringComparer.InvariantCultureIgnoreCase);
				Random r = new Random();
				string [] names = rows[0].ToArray();
				for ( int i=0; i<names.Length; i++ ) {
					name2K[names[i]] = i;
				}
				for ( int i=1; i<rows.Count; i++ ) {
					int j = r.Next(Severity.severityNames.Length);
					string sev = Severity.severityNames[j];
					if ( string.IsNullOrEmpty(severity) || severity == sev )
					{
						List<string> row = rows[i];
						StoreItem si = new StoreItem();
						si.storeNum = GetVal(row, name2K, "Store#");
						si.shipTo = "";
						si.phone = "";
						si.address = GetVal(row, name2K, "Street Address");
						si.city = "";
						si.state = GetVal(row, name2K, "State");
						si.zipCode = GetVal(row, name2K, "Zip Code");
						si.open = "";
						si.severity = sev;
						if ( !string.IsNullOrEmpty(si.zipCode) ) {
							lst.Add(si);
						}
					}
				}
				return lst;
			}

			/// <summary>
			/// Applies the same random severity filter, but reads columns by fixed positions 0 to 8
			/// and skips the first row. A row with fewer columns throws on indexing.
			/// </summary>
			public static List<StoreItem> LoadDemoLocations_BRAVERIA(string severity)
			{
				List<StoreItem> lst = new List<StoreItem>();
				List<List<string>> rows = PSVCore.ParseCSV.ParseFile(@"D:\_customers\BRAVERIA_MPS\2014-12-04_Sam_ShipToNo\BRAVERIA CUST NO 09-17.csv");
				Random r = new Random();
				for ( int i=1; i<rows.Count; i++ ) {
					int j = r.Next(Severity.severityNames.Length);
					string sev = Severity.severityNames[j];
					if ( string.IsNullOrEmpty(severity) || severity == sev )
					{
						List<string> row = rows[i];
						StoreItem li = new StoreItem();
						li.storeNum = row[0];
						li.shipTo = row[1];
						li.phone = row[2];
						li.address = row[4];
						li.city = row[5];
						li.state = row[6];
						li.zipCode = row[7];
						li.open = row[8];
						li.severity = sev;
						lst.Add(li);
					}
				}
				return lst;
			}

			/// <summary>
			/// Loads the list on the first call, filtered by that call's severity, and reuses it on
			/// later calls. An empty state yields every store; otherwise each store's state is
			/// compared with EqInv.
			/// </summary>
			public static IEnumerable<StoreItem> GetDemoLocations(string state, string severity)
			{
				if ( _listStoreInfo == null ) {
					_listStoreInfo = LoadDemoLocations_DM(severity);
				}
				bool all = string.IsNullOrEmpty(state);
				foreach ( StoreItem si in _listStoreInfo ) {
					if ( all || si.state.EqInv(state) ) {
						yield return si;
					}
				}
			}

			/// <summary>
			/// One store record. Fields a loader does not fill hold empty strings or null.
			/// </summary>
			public class StoreItem {
				public string storeNum;
				public string zipCode;
				public string severity;

				public string shipTo;
				public string address;
				public string city;
				public string state;
				public string open;
				public string phone;
			}
		}
	}
}
