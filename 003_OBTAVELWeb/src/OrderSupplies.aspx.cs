/*
 * Renders a supplies-ordering page, and the mode request value decides what it shows: a menu, a
 * model list, matching supplies, a review page, or admin forms for a printed message and for the
 * supplies XML source. Page_Load first handles an online-order redirect, then saves admin
 * settings, loads the supplies XML into xmlDoc and branches on mode. Selected models go into
 * htModels, either from the Printer table or from the model request value. ListMatchingSupplies
 * then keeps each XML item whose Product_Name contains every word of some selected model. Quantity
 * inputs named q plus the product code carry the choices into the review step, which builds a form
 * for the online store, or into SearchRedirect, which builds a basket redirect.
 */
using System;
using System.Xml;
using System.Collections;
using System.Collections.Generic;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using Microsoft.VisualBasic;

using OBTAVEL.Common;
using PSVCore;
using OBTAVEL.Web;

using OBTAVEL;

namespace OBTAVEL.Web
{
public partial class OrderSupplies : PageBase4 {
/// <summary>
/// Supplies catalog loaded by Page_Load before it branches on mode. ListMatchingSupplies and
/// ShowReviewPage query its item elements by XPath, so those modes need a successful load.
/// </summary>
private XmlDocument xmlDoc;

// config variables
private string mode;

/// <summary>
/// Built on the first MatchItemModels call and then reused. It maps each non-empty selected model,
/// compared case-insensitively, to its space-separated words. Because it is built only once per
/// page instance, htModels must be filled before the first match.
/// </summary>
private Dictionary<string, string[]> dMatchModels;

protected void Page_Load(object sender, EventArgs e)
{
	if (!bShowMenuItem(MenuItems.Supply_Order_1884)) return;

	string sValue=null, sSKU=null;
	int iQTY=0, cnt=0;
	
	bool bIsAdmin = UserIsAdmin();

	// mode is a field, so the helper methods read it directly. Page_Load overwrites it after a
	// save or a failed XML load, which changes the branch taken below.
	mode = RequestStr("mode");
	
	string sModel = RequestStr("model");
	string sBut = RequestStr("btnOnline");
	
	XmlElement xeConfig = ConfigGet("OrderSupplies");
	string sOnlineVerify = xeConfig.GetAttribute("onlineVerify") ?? "";
	
	// A non-empty btnOnline means an order-online submit was used. The redirect is tried only
	// outside search mode, when SuppliesID is "11" and onlineVerify is blank. The page stops here
	// only if SearchRedirect reports that it redirected.
	if(sBut!=""){ // they are trying to order
		if(mode !="search"){
			if("11"==PsvConfig.SuppliesID && "" == sOnlineVerify){
				if (SearchRedirect(ref sValue ,ref sSKU ,ref iQTY ,ref cnt)){
					return;
				}
			}
		}
	}
	
	w("<HTML><HEAD><link rel='stylesheet' type='text/css' href='css/textstyle.css'>");
	w("<title>" + BrandAppName + " > " + StringName(MenuItems.Supply_Order_1884) + "</title>");
	w("</HEAD><body bgcolor='white'>");

	ShowPageHeader();

	// A SuppliesID of "0" ends the page right after the header, with a notice.
	if (PsvConfig.SuppliesID=="0"){
		wTag("h3", "This feature is not available for region 'Other'");
		return;
	}
	
	// Admin saves copy the posted fields into the OrderSupplies config element. An unchecked
	// checkbox is not posted, so Request gives null and the ?? stores an empty string. That empty
	// value later reads as off: printEnable is tested against "on", and onlineLink and
	// onlineVerify against empty. Clearing mode sends the user to the main menu.
	if(bIsAdmin && mode=="customizeSave"){	
		string[] aTags="printEnable,printTo,printFrom,printSubject,printText".Split(',');
		foreach(string tag in aTags)
			xeConfig.SetAttribute(tag, Request[tag]??"");	
		ConfigSave();mode="";
	}else if(bIsAdmin && mode=="configSave"){ 
		string[] aTags="xmlSource,xmlURL,onlineLink,onlineVerify".Split(',');
		foreach(string tag in aTags)
			xeConfig.SetAttribute(tag, Request[tag]??"");	
		ConfigSave();mode="";
	}
		
	// get config params
	string sXmlSource = xeConfig.GetAttribute("xmlSource") ??"";
	string sOnlineLink = xeConfig.GetAttribute("onlineLink") ??"";
	string sXmlUrl = null;
	// default uses a file named with SuppliesID in the data folder one level above the application
	// root. edit uses a file under info. url uses the stored xmlURL. Any other value, including
	// none, leaves the path empty.
	if(sXmlSource=="default"){
		sXmlUrl = Request.PhysicalApplicationPath + @"..\data\supplies" + PsvConfig.SuppliesID + ".xml";
	}else if(sXmlSource=="edit"){
		sXmlUrl = Request.PhysicalApplicationPath + @"info\supplies.xml";
	}else if(sXmlSource=="url"){
		sXmlUrl = xeConfig.GetAttribute("xmlURL") ??"";
	}else{
		sXmlUrl = "";
	}
	// A failed load prints the path, HTML-encoded, and switches to the config form so the source
	// can be changed.
	if(sXmlUrl!=""&!LoadCacheXML(sXmlUrl, false, ref xmlDoc)){
		w("<img src='icons/event_red.gif'>&nbsp;<font color=red><b>Error reading XML file: " + HttpUtility.HtmlEncode(sXmlUrl)	+ "</b></font><p>");
		mode="configForm";
	}

	string title = null, img = null, xPath = null;
	XmlElement x = null;
		
	// main menu
	if(mode==""){
		
		// With an empty path the menu shows only the admin links.
		ShowMenu(bIsAdmin, sXmlUrl);
		 
		// customize form
	}else if(mode=="customizeForm"){	
		
		ShowCustomizeForm(xeConfig);
			
		// config form
	}else if(mode=="configForm"){
		
		sXmlUrl = ShowConfigForm(xeConfig, sOnlineVerify, sXmlSource, sOnlineLink, sXmlUrl);

		// list models
	}else if (mode=="listModels"){
		
		ListModels();
		
		// list supplies
	}else if(mode=="listItems" || mode=="listAll" || mode=="search"){	

		// listItems, listAll and search share one path. ShowItemsList fills htModels according to
		// mode before the supplies are listed.
		ShowItemsList(sBut,ref sModel, sXmlSource, sOnlineLink);
				
		// review preview, before order
	}else if(mode=="review"){	  

		// The ref arguments serve ShowReviewPage as scratch values; Page_Load does not read them
		// afterwards.
		ShowReviewPage(ref sValue, ref sSKU, ref iQTY, ref cnt,xeConfig, sXmlSource, sOnlineLink, ref title, ref img, ref xPath, ref x);
	}
	// The footer's closing form tag closes the form opened by whichever branch ran.
	w("<p><hr size='1'>" + DateTime.Now + "&nbsp; "+BrandAppName+" " + GetFooter());
	w("</form></body></html>");
}
/// <summary>
/// Builds one AddToBasket segment, joined by &amp;, for each posted field starting with q whose
/// quantity parses above zero. Example: q123=2 and q456=0 give one segment with sku=123 and qty=2.
/// With fewer than 12 such items, zero included, it redirects and returns true. With 12 or more it
/// returns false and Page_Load renders the page.
/// </summary>
private bool SearchRedirect(ref string sValue, ref string sSKU, ref int iQTY, ref int cnt)
{
	// setup string to redirect to the online store
	bool bSearchRedirect=false;
	string sRoute = "http://esales.vendor.example/";
	cnt=0;
	foreach (string name in Request.Form){
		// Strings.Mid is 1-based, so this tests the first character; the rest of the field name is
		// the product code.
		if (Strings.Mid(name,1,1)=="q") {
			sValue = Request[name];
			// Conversion.Val reads a leading number and yields 0 for text that doesn't start with
			// one, so blank or non-numeric quantities are skipped. For example, "3 boxes" gives 3.
			iQTY=Convert.ToInt32(Conversion.Val(sValue));
			if (iQTY > 0){ // found an order
				sSKU = name.Substring(1);
				if(cnt>0)sRoute += "&";
				cnt = cnt + 1;
				sRoute += "OMBasketDetail.process?OMAction=AddToBasket" +
					"&RestartFlow=t" +
					"&OMLineMerchantID=1" +
					"&sku=" + sSKU + 
					"&OMQuantity=1" + 
					"&qty=" + iQTY;
			}	
		}
	}
	if(cnt<12){
		Response.Redirect(sRoute);
		bSearchRedirect=true;	
	}
	return bSearchRedirect;
}
/// <summary>
/// An optional admin message comes first, then a form that posts hidden SKU/QTY pairs to the store.
/// Each posted q field with a quantity above zero is looked up by Product_Code in xmlDoc; codes
/// with no matching item are skipped and not numbered. The buttons appear only when at least one
/// item was listed.
/// </summary>
private void ShowReviewPage(ref string sValue, ref string sSKU, ref int iQTY, ref int cnt,XmlElement xeConfig, string sXmlSource, string sOnlineLink, 
	                        ref string title, ref string img, ref string xPath, ref XmlElement x)
{
	int nExtraRows = 0;
	
	// admin defined message
	if("on"==xeConfig.GetAttribute("printEnable")){
		// nExtraRows shifts where the tables break. With 3, (cnt+3)%11 is 0 at cnt 8, 19 and 30,
		// so the first table holds 7 items and later ones 11. Without the message, breaks fall at
		// 11 and 22, giving 10 items and then 11.
		nExtraRows = 3;
		w("<table border=1 cellpadding=1 cellspacing=0 bordercolor='silver' style='border-collapse: collapse;'>");
		// To, From and body text are HTML-encoded with newlines turned into br tags so multi-line
		// values keep their lines; the subject is encoded as a single line.
		w("<tr valign='top'><td align='right'>"+StringName(MenuItems.Web_Review_Message_To)+":</td><td>" +
			HttpUtility.HtmlEncode(xeConfig.GetAttribute("printTo")??"").Replace("\n","<br>") + "</td></tr>");
		w("<tr valign='top'><td align='right'>"+StringName(MenuItems.Web_Review_Message_From)+":</td><td>" +
			HttpUtility.HtmlEncode(xeConfig.GetAttribute("printFrom")??"").Replace("\n","<br>") + "</td></tr>");
		w("<tr valign='top'><td align='right'>"+StringName(MenuItems.Web_Review_Message_Subject)+":</td><td>" +
			HttpUtility.HtmlEncode(xeConfig.GetAttribute("printSubject")) + "</td></tr>");
		w("<tr valign='top'><td align='right'>"+StringName(MenuItems.Web_Review_Message_Body)+":</td><td>" +
			HttpUtility.HtmlEncode(xeConfig.GetAttribute("printText")??"").Replace("\n","<br>") + "</td></tr>");
		w("</table>");
	}
	
	// setup a form so that this can be submitted to the online store if supplies are found 
	w("<form name='form1' method='post' action='http://esales.vendor.example/IWCatOrderBySKUAdd.process'>");
	// Fixed hidden parameters that the store's add-by-SKU endpoint receives together with the
	// repeated SKU and QTY pairs below.
	w("<input type='HIDDEN' name='RestartFlow' value='t'>");
	w("<input type='HIDDEN' name='IWAction' value='AddSKU'>");
	w("<input type='HIDDEN' name='PMMerchantId' value='1'>");
	w("<input type='HIDDEN' name='Section_Id' value=''>");
	w("<input type='HIDDEN' name='Catalog_Id' value=''>");
	
	cnt=0;
	foreach (string name in Request.Form){
		if (Strings.Mid(name,1,1)=="q") {
			sValue = Request[name];
			iQTY=Convert.ToInt32(Conversion.Val(sValue));
			if (iQTY > 0){ // found an order
				sSKU = name.Substring(1);
				// Selects the first item whose Product_Code equals the code taken from the field
				// name.
				xPath = "//item[@Product_Code='" + sSKU + "']";
				x = (XmlElement)xmlDoc.SelectSingleNode(xPath);
	   			if(x!=null){
					cnt = cnt + 1;

	   				//  draw table after every 11 rows
	   				if ((cnt+nExtraRows)%11==0 | cnt == 1){
	   					// The first item opens a table. Each later break closes the previous
	   					// table, and when sRegion is "11" it adds a page break before the next
	   					// one.
	   					if(cnt>1){
							w("</table><p>");
							if("11"==sRegion) w("<p style='page-break-before:always;'>");
						}
	   					w("<table align='center' width='95%' border=1 cellpadding=1 cellspacing=0 bordercolor='silver' style='border-collapse: collapse;'>");
	   					w("<tr bgcolor='#e0e0e0'><th align='center'>#</th><th>"+StringName(MenuItems.Web_Supply_Image_2557)+"</th><th>"+StringName(MenuItems.Web_Supply_Title_4020)+"</th><th>"+StringName(MenuItems.Web_Supply_Code_1394)+"</th><th>"+StringName(MenuItems.Web_Supply_Qty_2565)+"</th></tr>");
	   				}
	   				title = x.GetAttribute("Product_Name")??"";
	   				img = x.GetAttribute("img")??"";
					w("<tr align='center' bgcolor='white'>");
	   				w("<td>" + cnt + "</td><td>");
	   				if(img!=""){
		   				// An image name whose first four characters are not "http"
		   				// (case-insensitive) is taken as relative to img/supplies.
		   				if(0!=String.Compare(img.Substring(0,4),"http",true))
							img = "img/supplies/" + img;
		   				w("<img height='70' src='" + img + "'>");}
	   				w("</td><td align='left'>" + title + "</td>");
				   	// Every listed item adds inputs named SKU and QTY, so the store receives
				   	// parallel repeated values in item order.
				   	w("<td><input size='10' type='hidden' name='SKU' value='" + HttpUtility.HtmlAttributeEncode(sSKU) + "'>" + HttpUtility.HtmlEncode(sSKU) + "</td>");
				   	w("<td><input size='2' type='hidden' name='QTY' value='" + iQTY + "'>" + iQTY + "</td></tr>");
				}
			}	
		}
	}

	w("</table>"); 
	w("<input type='hidden' name='SKU' value=''><input type='hidden' name='QTY' value=''>");
	w("<input type='hidden' name='SKU' value=''><input type='hidden' name='QTY' value=''>");
	w("<input type='hidden' name='SKU' value=''><input type='hidden' name='QTY' value=''>");

	if(cnt>0){	
		w("<p><input class='menubutton' type='button' value=' < " + StringName(MenuItems.Cancel_710) + " ' onclick='history.back()'>");
		w("&nbsp;&nbsp;&nbsp;<input type='button' class='menubutton' value='" + StringName(MenuItems.Print_1491) + " ' onClick='window.print()'>");
		// The online submit appears only for the default source when onlineLink is set and
		// SuppliesID is "11".
		if(sXmlSource=="default" & sOnlineLink!="" & "11" == PsvConfig.SuppliesID )
			w("&nbsp;&nbsp;&nbsp;<input class='menubutton' type='submit' value=\"" + StringName(MenuItems.IMC_CreateOnline) + "\">");
	}
}
/// <summary>
/// Fills htModels, which maps a model key to a count, according to mode. It then opens a form that
/// posts back in review mode, with ListMatchingSupplies inside it. listAll adds no keys, since that
/// list is not filtered.
/// </summary>
private void ShowItemsList(string btnOnline, ref string model, string sXmlSource, string sOnlineLink)
{
	// construct a list of part code modes for 'listItems'
	if (mode=="listItems"){
		string sql = "SELECT * FROM [Printer] Where Type = 0 " + Engine.RSIDCONDITION + Engine.STATUS_CONDITION + " ORDER BY Model ";

		using (PSVDB DB = NewPSVDB()) {
			DB.db.GetReader(sql);
			while (DB.db.Read())
			{
				model = DB.db.ReadStrE("model");
				model = Strings.Left(model, 20);
	   			int nSpace = Strings.InStrRev(model, " ", -1, CompareMethod.Binary);
			   	if(nSpace>2)model = model.Substring(0,nSpace-1);
				htModels[model] = Convert.ToDouble(htModels[model])+1;
			}
		}
	}else if (mode=="search"){
        string[] values = null;
        // The value is split on commas, and each piece, such as a typed phrase like "C5300 Toner",
        // becomes its own key.
        values = RequestStr("model").Split(',');
        foreach (string v in values){
			htModels[v] = Convert.ToDouble(htModels[v])+1;
		}
	}

	w("<form action='OrderSupplies.aspx' name='form1' method='post'>");
	
	ListMatchingSupplies();

	w("<input type='hidden' name='mode' value='review'>");
	w("<p><input class='menubutton' type='button' value=' "+StringName(MenuItems.Cancel_710)+"' onclick='history.back()'>");
	// Without btnOnline a preview submit is offered. With it, a hidden btnOnline=on is carried, so
	// the posted review request passes the online-order check at the top of Page_Load.
	if(btnOnline=="")
		w("&nbsp;&nbsp;<input class='menubutton' type='submit' name='btnPrint' value='" + StringName(MenuItems.Web_Supply_Preview_2566) + "'>");
	else
		w("<input type='hidden' name='btnOnline' value='on'>");
	// The online button also requires a brand other than RALVIRIX.
	if(sXmlSource=="default" && sOnlineLink!="" && PsvConfig.SuppliesID=="11" && Brand != (int)BrandName.RALVIRIX)
		w("&nbsp;&nbsp;<input class='menubutton' type='submit' name='btnOnline' value=\"" + StringName(MenuItems.IMC_CreateOnline) + "\">");

}

/// <summary>
/// Lists each Printer row with a checkbox whose value is the shortened model. The form submits by
/// GET in search mode, so the checked values come back as the model request value that
/// ShowItemsList splits.
/// </summary>
private void ListModels()
{
	w("<form action='OrderSupplies.aspx' method='GET'>");
	w("<input type='hidden' name='mode' value='search'>");

	w("<table align='center' border=1 cellpadding=1 cellspacing=0 bordercolor='silver' style='border-collapse: collapse;'>");
	w("<tr bgcolor='#e0e0e0'><th>"+StringName(MenuItems.ErrorIssues_DataList_General_Model_194)+"</th><th>"+StringName(MenuItems.Basic_IP_Address_715)+"</th><th>"+StringName(MenuItems.Web_Server_Name_424)+"</th><th>"+StringName(MenuItems.Web_Printer_Location_427)+"</th></tr>");
	string sql = "SELECT * FROM [Printer] Where Type = 0 " + Engine.RSIDCONDITION + Engine.STATUS_CONDITION + " ORDER BY Model ";
	
	using (PSVDB DB = NewPSVDB()) {
		DB.db.GetReader(sql);

		//first list the devices in the database
		w("<blockquote>");
		while (DB.db.Read())
		{
			 string model = DB.db.ReadStrE("model");
			 string modelStripped = Strings.Left(model, 20);
			 int nSpace = Strings.InStrRev(modelStripped, " ", -1, CompareMethod.Binary);
			// Same shortening as in ShowItemsList, so the checkbox values line up with the keys
			// that listItems would build; the label still shows the full model.
			if(nSpace>2)modelStripped = modelStripped.Substring(0,nSpace-1);
			string ip_address = DB.db.ReadStrE("address");
			string name = DB.db.ReadStrE("name");
			string location = DB.db.ReadStrE("location");
				w("<tr><td><input type='checkbox' name='model' value='" + modelStripped + "'> " + model + "<td>" + ip_address + "<td>" + name + "<td>" + location  + "</tr>");
		}

		DB.db.CloseReader();
	}
	w("</table>");
	w("<p><input class='menubutton' type='button' value=' " + StringName(MenuItems.Cancel_710) + " ' onclick='history.back()'>");
	w("&nbsp;&nbsp;<input type='submit' class='menubutton' value=' " + StringName(MenuItems.Web_List_Supplies_Button_1708) + " '>");

}
/// <summary>
/// Renders the source choices as radios checked from the stored settings and posts them in
/// configSave mode. Returns the stored xmlURL, or a fixed placeholder that also fills the URL box
/// when none is stored.
/// </summary>
private string ShowConfigForm(XmlElement xeConfig,string sOnlineVerify, string sXmlSource, string sOnlineLink, string sXmlUrl)
{
	w("<form action='OrderSupplies.aspx' method='post'>");
	w("<input type='hidden' name='mode' value='configSave'>");
	w("<table><tr><td>" + StringName(MenuItems.Supply_Source_Title_2562) + ":<blockquote>");

	sXmlUrl = xeConfig.GetAttribute("xmlURL") ??"";
	if(sXmlUrl=="") sXmlUrl = "http://***/PrintSuperVision/info/supplies.xml";
	w("<p><input type='radio' name='xmlSource' value='default'");
	    if(sXmlSource=="default") w(" checked");
	w("> " + StringName(MenuItems.Web_Supply_Default_2563) + " ");
	// The store hint and the onlineLink/onlineVerify checkboxes appear only for the two VELROTRO
	// brands, and the checkboxes also need SuppliesID and LanguageID to be "11". Where they are
	// absent, a save posts neither, so both settings are cleared.
	if (Brand==(int)BrandName.VELROTRO_ENGLAND || Brand==(int)BrandName.VELROTRO_USA) {
        switch (PsvConfig.SuppliesID) {
            case "18":
                w("(www.vendor-uk.example)");
                break;
            case "11":
                w("(esales.vendor.example)");
                break;
        }
		if("11"==PsvConfig.SuppliesID && "11"==OBTAVEL.Common.PsvConfig.LanguageID){
			w("&nbsp;&nbsp;<input type='checkbox' name='onlineLink'");
		       if(sOnlineLink!="") w(" checked");
			w(">" + s("Online_Link"));
		}
		if("11"==PsvConfig.SuppliesID && "11"==OBTAVEL.Common.PsvConfig.LanguageID){
			w("&nbsp;&nbsp;<input type='checkbox' name='onlineVerify'");
				   if(sOnlineVerify!="") w(" checked");
			w(">"+StringName(MenuItems.Supply_OnlineVerify_4019));
		}	
	}
	// The edit-file source is offered only when sFeatures is "advanced".
	if (sFeatures == "advanced"){
		w("<p><input type='radio' name='xmlSource' value='edit'");
			if(sXmlSource=="edit") w(" checked");
		w("> <a href='WebLinks.aspx?file=Supplies'>" + StringName(MenuItems.Sppply_Edit_1883) + "</a> ");
	}
	w("<p><input type='radio' name='xmlSource' value='url'");
		if(sXmlSource=="url") w(" checked");
	w("> <input size='50' name='xmlURL' value='" + HttpUtility.HtmlAttributeEncode(sXmlUrl) + "'>");
	w("<p><input type='radio' name='xmlSource' value='none'");
	    if(sXmlSource=="none") w(" checked");
	w("> " + StringName(MenuItems.Web_No_Supply_2564));
	w("</blockquote>");
	
	w("</td></tr></table><p>");
	w("<input class='menubutton' type='button' value=' " + StringName(MenuItems.Cancel_710) + " ' onclick='history.back()'>");
	w("&nbsp;&nbsp;&nbsp;<input type='submit' class='menubutton' value=' " + StringName(MenuItems.Save_809) + " '>");
	return sXmlUrl;
}
/// <summary>
/// Posts in customizeSave mode. A checked printEnable box posts "on", which is the value
/// ShowReviewPage tests before printing the message block. Stored values are HTML-encoded back into
/// their inputs.
/// </summary>
private void ShowCustomizeForm(XmlElement xeConfig)
{
	w("<form action='OrderSupplies.aspx' method='post'>");
	w("<input type='hidden' name='mode' value='customizeSave'>");
		
	w("<b>" + StringName(MenuItems.Supply_Message_2560) + ": <input type='checkbox' name='printEnable'");
	    if(xeConfig.GetAttribute("printEnable")=="on")w(" checked");
	w(">&nbsp;" + StringName(MenuItems.Supply_Message_2561));
		
	w("<p><table border=1 cellpadding=1 cellspacing=0 bordercolor='silver' style='border-collapse: collapse;'>");
	w("<tr valign='top'><td align='right'>"+StringName(MenuItems.Web_Review_Message_To)+":</td><td><textarea name='printTo' cols='60' rows='3'>" +
		HttpUtility.HtmlEncode(xeConfig.GetAttribute("printTo")) + "</textarea></td></tr>");
	w("<tr valign='top'><td align='right'>"+StringName(MenuItems.Web_Review_Message_From)+":<td><textarea name='printFrom' cols='60' rows='3'>" +
		HttpUtility.HtmlEncode(xeConfig.GetAttribute("printFrom")) + "</textarea></td></tr>");
	w("<tr valign='top'><td align='right'>"+StringName(MenuItems.Web_Review_Message_Subject)+":<td><input name='printSubject' size='80' value='" +
		HttpUtility.HtmlAttributeEncode(xeConfig.GetAttribute("printSubject")) + "'></td></tr>");
	w("<tr valign='top'><td align='right'>"+StringName(MenuItems.Web_Review_Message_Body)+":<td><textarea name='printText' cols='60' rows='3'>" +
		HttpUtility.HtmlEncode(xeConfig.GetAttribute("printText")) + "</textarea></td></tr>");
	w("</table><p>");
	
	w("<input class='menubutton' type='button' value=' " + StringName(MenuItems.Cancel_710) + " ' onclick='history.back()'>");
	w("&nbsp;&nbsp;&nbsp;<input type='submit' class='menubutton' value='" + StringName(MenuItems.Save_809) + " '>");

	w("</blockquote>");
}
/// <summary>
/// The choices are radios named mode in a GET form, so the chosen value becomes mode on the next
/// request. The choices are hidden when no source path resolved. Admins always get the source link;
/// the message link needs a source, and the edit link needs advanced features.
/// </summary>
private void ShowMenu(bool bIsAdmin, string sXmlUrl)
{
	// Show these only if the supplies xml config is setup ok
	if(!string.IsNullOrEmpty(sXmlUrl)){
		w("<form action='OrderSupplies.aspx' method='GET'>");
		w("<table><tr class='opscolor'><td>");
		w("<img src='icons/toner.gif' align='left'><b>" + StringName(MenuItems.Web_Enter_Models_Title_2547) + "</b>");
		w("<blockquote>");
		    w("<input type='radio' name='mode' value='search' checked> " + StringName(MenuItems.Web_Enter_Models_Item1_479) + ": <input name='model' size='30'> (i.e. '");
			if (Brand != (int)BrandName.RALVIRIX)
				w("C5300 ");
        w("Toner')");
		w("<p><input type='radio' name='mode' value='listModels'> " + StringName(MenuItems.Web_List_Models_Item2_2544));
		w("<p><input type='radio' name='mode' value='listItems'> " + StringName(MenuItems.Web_List_Supplies_Item3_2545));
		w("<p><input type='radio' name='mode' checked='true' value='listAll'> " + StringName(MenuItems.Web_List_All_Supplies_Item4_2546));
		w("<p><input type='submit' class='menubutton' value=" + StringName(MenuItems.Web_List_Supplies_Button_1708) + " >");
		w("</blockquote>");
	}
	if(bIsAdmin){
		if(!string.IsNullOrEmpty(sXmlUrl)){
			w("<p><img src='icons/comment-add.gif' align='left'><b><a href='OrderSupplies.aspx?mode=customizeForm'>" + StringName(MenuItems.Supply_Message_2548) + "</a></b><br>"
				+ StringName(MenuItems.Supply_Message_2548));
		}
		w("<p><img src='icons/reports-configure.gif' align='left'><b><a href='OrderSupplies.aspx?mode=configForm'>" + StringName(MenuItems.Supply_Source_2551) + "</a></b><br>"
			+ StringName(MenuItems.Supply_Source_2552));
	     if (sFeatures == "advanced"){
				  w("<p><img src='icons/printerglobe.gif' align='left'><b><a href='WebLinks.aspx?file=supplies'>" + StringName(MenuItems.Sppply_Edit_1883) + "</a></b><br>"
					+ StringName(MenuItems.Supply_Source_2552));
	     }
	}

	w("</td></tr></table>");
	if(!string.IsNullOrEmpty(sXmlUrl))
		w("<p>(" + HttpUtility.HtmlEncode(sXmlUrl) + ")");
}
/// <summary>
/// Reads mode to add the customize or config form name to the title, so mode must be set before
/// this runs.
/// </summary>
private void ShowPageHeader()
{
	string sIcon="", sTitle="" , sTopic="";
	GetString1(MenuItems.Supply_Order_1884,9,ref sIcon, ref sTopic);
	
	// The icon is fixed to supplies.gif, and CreatePageHeader receives it without the icons/
	// prefix.
	sIcon = string.Format("icons/{0}", "supplies.gif");
	
	GetString(MenuItems.Supply_Order_1884,ref sTitle, ref sTopic);
	
	if(mode=="customizeForm") sTitle = sTitle + " > " + StringName(MenuItems.Supply_Message_2548);
	if(mode=="configForm") sTitle = sTitle + " > " + StringName(MenuItems.Supply_Source_2551);
	CreatePageHeader(sIcon.Replace("icons/",""), sTitle, "help", "OrderSupplies",true);
	w( String.Format("<span class='pageTopic'>{0}</span><p>", sTopic));
}

/// <summary>
/// Outside listAll it first echoes the selected models, HTML-encoded. It walks every item element,
/// shows all of them in listAll, and otherwise shows only those MatchItemModels accepts.
/// </summary>
public void ListMatchingSupplies()
{
	XmlNodeList xnodes = null;
	XmlElement xe = null;
	int nChildren=0, nCount=0, nMatch=0;
	
	if(mode!="listAll"){
		w(StringName(MenuItems.Web_Enter_Models_Item1_479) + ":");
		int i=0;
		foreach (string m in htModels.Keys){
			if(i>0) w(", ");
			i=i+1;
			w(HttpUtility.HtmlEncode(m));
		}
		w("<p>");
	}

	// a supported device has been chosen
	// next, get the supplies that can be ordered for this device from the xml file	
	xnodes = xmlDoc.SelectNodes("//item");

	nChildren = xnodes.Count;
	nCount = 0;
	for(int k = 0; k < nChildren; k++)
	{
		xe = (XmlElement)xnodes[k];
	
		string title = xe.GetAttribute("Product_Name");
		// Reset for each item because MatchItemModels adds to it. In listAll the || skips the
		// match, so nMatch stays 0 and nothing is prefilled.
		nMatch=0;

		// need to check that title contains all models selected by user
		if(mode=="listAll" || MatchItemModels(title, ref nMatch)){
				String URL = xe.GetAttribute("URL")??"";
				String Code = xe.GetAttribute("Product_Code")??"";
		        String img = xe.GetAttribute("img")??"";
			
				nCount = nCount + 1;
	   			//  draw table after every 11 rows
	   			if (nCount%11==0 | nCount == 1){
	   				// The break test is nCount%11==0 or nCount==1, so the first table holds 10
	   				// items and later ones 11. When SuppliesID is "11" each new table starts on a
	   				// new printed page.
	   				if(nCount>1){
						w("</table><p>");
						if("11"==PsvConfig.SuppliesID)w("<p style='page-break-before:always;'>");
					}
	   				w("<table align='center' width='95%' border=1 cellpadding=1 cellspacing=0 bordercolor='silver' style='border-collapse:collapse;'>");
	   				w("<tr bgcolor='#e0e0e0'><th width='20%'>"+StringName(MenuItems.Web_Supply_Image_2557)+"</th><th width='60%'>"+StringName(MenuItems.Web_Supply_Title_2556)+"</th><th width='15%'>"+StringName(MenuItems.Web_Supply_Code_1390)+"</th><th width='5%'>"+StringName(MenuItems.Web_Supply_Qty_2565)+"</th></tr>");
	   			}
				
				w("<tr bgcolor='white'><td align='center'>");
				if(img!=""){
		   			if(0!=String.Compare(img.Substring(0,4),"http",true))
						img = "img/supplies/" + img;
		   			w("<img height='70' src='" + img + "'>");
				}
				w("");

				string cpl = string.Empty;
				// Text from "Compatible with:" onward (case-insensitive) leaves the visible title.
				// With product-line phrases removed, it becomes the link tooltip. A match at index
				// 0 stays in the title.
				Int32 cplIndex = title.IndexOf("Compatible with:",StringComparison.OrdinalIgnoreCase);
				if(cplIndex>0) {
					cpl = title.Substring(cplIndex);
					title = title.Substring(0,cplIndex);
				}
				cpl = cpl.Replace("Color LED Printer",string.Empty)
					.Replace("Color Signage Printer",string.Empty)
					.Replace("Digital Mono Printer",string.Empty)
					.Replace("Marketing Edition",string.Empty)
					.Replace("Convenience Color Copier System",string.Empty)
					.Replace("Real Estate Edition Color Printer",string.Empty)
					.Replace("Studio Edition",string.Empty);
				
				if(URL!="")w("<a target='_blank' title='" + cpl + "' href='" + URL + "'>");
				w(title);
				if(URL!="")w("</a>");
				w("</td><td align='center'>" + Code + "</td>");
				// The input name is q plus the product code, which SearchRedirect and
				// ShowReviewPage read back by its leading q. It is prefilled with nMatch only
				// outside listItems.
				w("<td align='center'><input size='2' maxlength='3' name='q" + Code + "'");
				    if(nMatch>0 & mode!="listItems") w(" value='" + nMatch + "'");
				w("");
		}
	}
	if(nCount>0) w("</table>");
}
/// <summary>
/// Substring variant: each word of the upper-cased model must appear anywhere in the upper-cased
/// title, after " MFP" is joined to "MFP" in both, so "C53" would match "C5300". Counting follows
/// the same multi-word rule as MatchItemModels.
/// </summary>
public bool MatchItemModels_old(string title, ref int count)
{
	bool bMatch=false;
	string[] aTest;
	bool bTitleMatch;
	string sTest, sTitle;
	foreach(string m in htModels.Keys){
		sTest = m.ToUpper().Replace(" MFP", "MFP");
		aTest = sTest.Split(' ');
		if(aTest.Length==0){
			return false;
		}
		bTitleMatch=true;
		sTitle = title.ToUpper().Replace(" MFP", "MFP");
		foreach(string t in aTest){

			if(sTitle.IndexOf(t) < 0){
				bTitleMatch=false;
			}
		}
		if(bTitleMatch){
			//only increment count if one TEXT matched, not just model
			if(aTest.Length>1) // a match on the model alone does not set a quantity
				count = count + Convert.ToInt32(htModels[m]);
			bMatch=true;
		}
	}
	return bMatch;
}

/// <summary>
/// Whole-word match: true when some selected model has every one of its words in the title. count
/// grows by that model's htModels value only for models of two or more words.
/// </summary>
public bool MatchItemModels(string title, ref int count)
{
	if(dMatchModels==null)
		LoadMatchModels();
	bool bMatch=false;
	string[] match_words;
	bool match_ok;
	string[] sTitle;
		
	IEqualityComparer<string> strCase = StringComparer.InvariantCultureIgnoreCase;
	string punctuation = @" ,/():;";
	
	foreach (KeyValuePair<string, string[]> m in dMatchModels){
		match_words = m.Value;
		match_ok = true;
		// create a mini dictionary: sTitle, for this item Title to look up the words -  remove punctuation
		sTitle = title.Split(punctuation.ToCharArray());
		Dictionary<string, int> titleWords = new Dictionary<string, int>(strCase);
		foreach(string t in sTitle){
			titleWords[t] = 1;
		}
		for (int z = 0; z < match_words.Length; z++)
	        {
				string t = match_words[z];
	            if (!titleWords.ContainsKey(t))
	            {
	                match_ok = false;
					break;
	            }
        }
		
		if(match_ok){
			//only increment count if one TEXT matched, not just model
			if(match_words.Length>1){ // a match on the model alone does not set a quantity
				// Example: key "C5300 Toner" with count 1 matches that title and adds 1, which
				// prefills the quantity. Key "C5300" matches too but adds nothing, having one
				// word.
				string mm = m.Key;
				count = count + Convert.ToInt32(htModels[mm]);
            }
			bMatch=true;
		}
	}
	return bMatch;
}
/// <summary>
/// Skips the empty key that an empty search value creates. Since the dictionary ignores case,
/// htModels keys that differ only in case become one entry.
/// </summary>
private void LoadMatchModels(){
	dMatchModels = new Dictionary<string, string[]>(StringComparer.InvariantCultureIgnoreCase);
	// split each selected model into its words
	foreach(string mod in htModels.Keys) {

		if(mod==""){
			continue;
		}
        string[] mod_words = mod.Split(' ');
		dMatchModels[mod] = mod_words;
	}
}

private Hashtable htCode2SType = new Hashtable();
/// <summary>
/// Case-sensitive map from a model string to a numeric count; ShowItemsList fills it, and the
/// matching code reads it.
/// </summary>
private Hashtable htModels = new Hashtable();

} // end of OrderSupplies class --------------------------------------------
}
