/*
 * Renders a page that draws a map and places a clickable marker for each printer group stored in
 * maps/alrarel.xml, and can rebuild that file by geocoding each active group's location. Page_Load
 * writes the map script and container through YMapTest, then emits one script block per valid
 * group, up to the max query value. Locations2Geocodes writes the group elements and adds lat and
 * lng when GetGeocode gets both from the remote service, which it queries through the static
 * WebRequest helper.
 */
using System;
using System.Text;
using System.Net;
using System.Xml.Serialization;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.IO;
using nsoftware.IPWorks;
using Infragistics.WebUI.UltraWebChart;
using OBTAVEL.Common;
using PSV.Core;
using System.Xml;
using System.Globalization;

namespace OBTAVEL.Web
{
	public class Ymaps : PageBase4
	{

		/// <summary>
		/// YMapTest must run before the marker loop, because the marker scripts call the global map
		/// variable that it creates.
		/// </summary>
		protected void Page_Load(object sender, System.EventArgs e)
		{  
			ShowPageHeader(718);
			YMapTest();

			// A missing, non-numeric or negative max falls back to 30; zero is kept and shows no
			// markers.
			string suiC = RequestStr("max");
			int iMax;
			if(!int.TryParse(suiC,out iMax) || iMax < 0 ){
				iMax = 30;
			}
			XmlDocument oDoc = new XmlDocument();
			oDoc.Load(Server.MapPath("maps/alrarel.xml"));
			int i=0;
			int iTmp;
			foreach(XmlElement oItem in oDoc.SelectNodes("//group")){
				string sId = oItem.GetAttribute("p_id");
				string sName = oItem.GetAttribute("name");
				string sLocation = oItem.GetAttribute("location");
				string lat = oItem.GetAttribute("lat");
				string lng =oItem.GetAttribute("lng");
				double dTmp;
				// Groups need an integer p_id and lat and lng that both parse as invariant-culture
				// floats, since lat and lng are written into the script as raw text.
				if(lng != "" && lat != "" && int.TryParse(sId,out iTmp)
					&& double.TryParse(lat, NumberStyles.Float, CultureInfo.InvariantCulture, out dTmp)
					&& double.TryParse(lng, NumberStyles.Float, CultureInfo.InvariantCulture, out dTmp) ) {
					// The counter rises before the test, so with max 30 the 31st valid group
					// breaks the loop and markers are numbered 1 to 30.
					if((i = i+1) > iMax) {break;}
					// Name and location are HTML-encoded for the popup, and the whole popup is
					// then JavaScript-encoded because it sits inside a single-quoted script
					// string.
					string sWindow = "<a target=_blank href=printers.aspx?GroupP_ID=" + iTmp + ">" + HttpUtility.HtmlEncode(sName) + "</a><br>" + HttpUtility.HtmlEncode(sLocation);
					w("<script>");
					// Suffixing each variable with i gives every marker its own global name, which
					// the click handler uses to find its marker.
					w("var myPoint" + i + " = new YGeoPoint(" + lat +"," + lng + "); ");
					w("var marker" + i + " = new YMarker(myPoint"+ i +"); " );
					w("marker" + i +".addLabel('*'); " );
					w("map.addOverlay(marker" + i +");");
					w("YEvent.Capture(marker" + i + ", EventsList.MouseClick, " +
						"function(){marker"+ i + ".openSmartWindow('" + HttpUtility.JavaScriptStringEncode(sWindow) + "');});");
					w("</script>");
				}
			}

			w("<form>Max:<input name=max size=2 value=" + iMax + "><input type=submit value=Show></form>");

			w("</body></html>");

		}

		private void YMapTest()
		{
			// Loads the map script, sizes the container to 900 by 450 pixels, closes the head and
			// creates the global map centred at 39,-95.
			w("<script type='text/javascript' src='http://api.maps.yahoo.com/ajaxymap?v=2.0&appid=YOUR_YAHOO_APP_ID'></script>");
			w("<style type='text/css'>#mapContainer { height: 450px; width: 900px; } </style> ");
			w("</head><body><div id='mapContainer'></div>");

			w("<script type='text/javascript'>");
			w("var myPoint = new YGeoPoint(39,-95); ");
			w(" var map = new  YMap(document.getElementById('mapContainer'));");
			w("  map.addZoomLong();");
			w("  map.drawZoomAndCenter(myPoint, 14);");
			w("</script>");
		}

		private void Locations2Geocodes()
		{
			// The local writer named w hides the page's w output method, so progress output in
			// this method goes through wf.
			XmlTextWriter w = new XmlTextWriter(Server.MapPath("maps/alrarel.xml"),Encoding.UTF8 );
			w.WriteStartElement("locations");
			try{					
				foreach(PSVPrinter oP in d.ActivePrinterGroups){
					wf( "<li>" + HttpUtility.HtmlEncode(oP.Name) +" : "+ HttpUtility.HtmlEncode(oP.Location) );
					w.WriteStartElement( "group");
					w.WriteAttributeString("p_id",oP.P_ID.ToString());
					w.WriteAttributeString("name",oP.Name);
					w.WriteAttributeString("location", oP.Location);
					w.WriteAttributeString("contact",oP.Contact);
					string subGroups = SubgroupsCSV(oP);
					// The subgroups attribute appears only when SubGroups is not null; an empty
					// collection gives an empty attribute.
					if(subGroups !=null){
						w.WriteAttributeString("subgroups",SubgroupsCSV(oP));
					}
					string lat, lon;
					// Blank locations are not geocoded, so those groups get no lat or lng and
					// Page_Load skips them.
					if(oP.Location != null && oP.Location.Trim() != "" ){
						if(GetGeocode(oP.Location , out lat, out lon)){
							wf( "<br>###### Lat: "+ HttpUtility.HtmlEncode(lat) +" Lng: "+ HttpUtility.HtmlEncode(lon) );
							w.WriteAttributeString("lat",lat);
							w.WriteAttributeString("lng",lon);
							// Waits one second after each successful lookup, spacing out requests
							// to the service.
							System.Threading.Thread.Sleep(1000);
						}
					}
					w.WriteEndElement();					
				}
				w.WriteFullEndElement();
			}finally{
				// Closing in finally releases the file even when a lookup or write throws partway
				// through.
				w.Close();
			}
		}

		/// <summary>
		/// Joins the integer subgroup keys with commas in enumeration order; keys 3 and 7 give
		/// "3,7", and null SubGroups gives null.
		/// </summary>
		private string SubgroupsCSV( PSVPrinter p){
			if(p.SubGroups == null){ return null;}
			string sRet="";
			foreach(int sub in p.SubGroups.Keys){
				if(sRet != "") { sRet += ",";}
				sRet += sub.ToString();
			}
			return sRet;
		}

		private bool GetGeocode(string sAddress, out string sLat, out string sLng)
		{
			// The out values keep "x" and "y" whenever the method returns false.
			sLat="x";
			sLng="y";
			w("<br>==== " + HttpUtility.HtmlEncode(sAddress));
			try{
				string sAppid = "YOUR_YAHOO_APP_ID";
				string sUrl= "http://api.local.yahoo.com/MapsService/V1/geocode?appid="+sAppid+"&location="+ Server.UrlEncode(sAddress);
				string s = WebRequest(sUrl,"","","","","GET");
				XmlDocument doc = new XmlDocument();
				doc.LoadXml(s);
				XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
				// The response elements are in the urn:yahoo:maps namespace, so the XPath needs
				// this prefix to match them.
				nsmgr.AddNamespace("ym", "urn:yahoo:maps");
				XmlElement xe2 =(XmlElement)doc.SelectSingleNode(@"//ym:Latitude", nsmgr);  
				if(xe2 != null ) sLat = xe2.InnerXml; else {
					w("<br>@@@ No Latitude: "+ HttpUtility.HtmlEncode(sAddress)); return false; }
				xe2 = (XmlElement)doc.SelectSingleNode(@"//ym:Longitude", nsmgr);  
				if(xe2 != null ) sLng = xe2.InnerXml; else {
					w("<br>@@@ No Longitude: "+ HttpUtility.HtmlEncode(sAddress)); return false; }
				return true;
			}catch(Exception e){
				w("<br> ---- Error: " + HttpUtility.HtmlEncode(e.Message) );
				return false;
			}
		}


		/// <summary>
		/// Sends a request and returns the whole response body as a string; exceptions are not
		/// caught here and pass to the caller.
		/// </summary>
		public static string WebRequest(string sUrl, string sData , string sUid , string sPwd ,string sReferer , string method)
		{
			HttpWebRequest req = null;
			HttpWebResponse res = null;
			StreamWriter writer=null;
			string result = String.Empty;
			System.Uri uri = new  System.Uri(sUrl);
			try
			{
				req = (HttpWebRequest)System.Net.WebRequest.Create(uri);
				// A POST uses HTTP 1.0 and Basic credentials sent up front, and writes sData as a
				// form-encoded body.
				if("POST" == method ){
					NetworkCredential myNetworkCredential = new NetworkCredential(sUid,sPwd);
					CredentialCache myCredentialCache = new CredentialCache();
					myCredentialCache.Add(uri,"Basic",myNetworkCredential);
          
					Version HttpVersion = new Version(1,0);
					req.ProtocolVersion = HttpVersion;
					req.Method = method;
					req.ContentLength = sData.Length;
					req.ContentType ="application/x-www-form-urlencoded ";
					req.Accept ="image/gif, image/x-xbitmap, image/jpeg, image/pjpeg, application/vnd.ms-excel, application/vnd.ms-powerpoint, application/msword, */* ";
					req.Referer = sReferer;
					req.UserAgent = "PrintSuperVision";
					req.PreAuthenticate = true;
					req.Credentials = myCredentialCache;
				}

				req.ReadWriteTimeout = 30000;
				
				if("POST" == method ){
					writer = new StreamWriter(req.GetRequestStream());
					writer.Write(sData);
					writer.Close();
				}

				// A GET adds Basic credentials only when a password is given; GetGeocode passes an
				// empty one, so it sends none.
				if("GET" == method  && "" != sPwd ){
					NetworkCredential myNetworkCredential = new NetworkCredential(sUid,sPwd);
					CredentialCache myCredentialCache = new CredentialCache();
					myCredentialCache.Add(uri,"Basic",myNetworkCredential);
					req.Credentials = myCredentialCache;
				}
				// Both timeouts are 30000 milliseconds, which is 30 seconds.
				req.Timeout =  30000;
				res = (HttpWebResponse)req.GetResponse();
				result = "";

				StreamReader sr = new StreamReader(res.GetResponseStream());
				result = sr.ReadToEnd();
				sr.Close();
			}
			finally{
				if(res != null) { res.Close();}
				req=null;
				uri = null;
				res = null;
			}
			return result;
		}

	}
}
