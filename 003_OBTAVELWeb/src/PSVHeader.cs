/*
 * Builds the site's page chrome as HTML strings: the document start with styles and menu script
 * setup, a top navigation bar, a search box, hover drop-down menus and a content heading. The top
 * bar from ShowMenuLinks and the hidden tables from DropDownMenus are linked by position. Item n
 * gets the id PSVmenu_n and points at PSVmenu_nM, so both methods should be given lists in the
 * same order. DropDownMenus ends by calling igmenu_initMenu, which needs the ig_webmenu2.js script
 * that topheader loads to be on the page first.
 */
namespace OBTAVEL.Web
{
	using System;
	using System.Collections.Generic; 
	public class PSVHeader
	{
		/// <summary>
		/// Shared by every instance; topheader reads it for the logo image.
		/// </summary>
		public static string logoimg ="img/velrotro_logo11.gif";
		public string sMainTitle;
		public string searchAction;
		public List<PSVmenuItem> menu;

		public PSVHeader()
		{
		   
		}

		//==============================================
		//Create header
		public string topheader()
		{
		string sb = null;
		sb = "<html>";
            sb+="<body><link rel='stylesheet' type='text/css' href='css/textstyle.css'>";
            sb+="<meta http-equiv='Content-Type' content='text/html'>";

			sb+= "<script language='javascript' src='javascript/ig_webmenu2.js'></script>" + Environment.NewLine;
			sb+="<script language='javascript'>" + Environment.NewLine;
			sb+="igmenu_PSVmenu_Menu=[\"PSVmenu\",1,1,\"\",\"Rollover\",\"\",\"\",false,\"300\",\"100\",\"NotSet\",\"#D3D3D3\",\"5\",\"200\",\"\",\"\",\"DisabledClass\",false];" + Environment.NewLine;
			sb+="igmenu_PSVmenu_Events = [[\"\",0],[\"\",0],[\"\",0],[\"\",0],[\"\",0]];" + Environment.NewLine;
			sb+="</script>" ;
			
			sb+="<style type=\"text/css\">" + Environment.NewLine;
			sb+=".MenuStyle { background:#FFFFFF; border-color:#000000; color:#000080; border-style:groove; border-width:1px; cursor:pointer; cursor:hand; }" + Environment.NewLine;
			sb+=".HoverStyle { background:#99CCFF; color:#000080; }" + Environment.NewLine;
			sb+="</style>" ;


            sb += "<LINK href='css/okips.css' rel='stylesheet' type='text/css'>";

			sb+="<DIV id=Logo><A target='_blank' href='http://vendor.example/home.html'><IMG class='img1' src='" + logoimg +"'></A></DIV>" ; 

			return sb;
		}
		public string ShowMenuLinks(List<PSVmenuItem> linkMenu )
		{
			string linkHtml ="";
			string sItemid=null;

			linkHtml="<DIV id=TopNav><br><br>";
			linkHtml +="<table id='PSVmenu_MainM' cellpadding='0' cellspacing='0' border='0' onselectstart=\"igmenu_selectStart();\" onmouseover=\"igmenu_mouseover(this, event);\" onmouseout=\"igmenu_mouseout(this, event);\" onmousedown=\"igmenu_mousedown(this, event);\" onmouseup=\"igmenu_mouseup(this, event);\" >";
			linkHtml+="<tr valign='top'>";  
			linkHtml+="<td width='150'></td>";

			int icount = 1;
			foreach (PSVmenuItem oItem in linkMenu)
			{
				// icount starts at 1, so the first item gets PSVmenu_1 with child PSVmenu_1M,
				// matching the first table DropDownMenus emits.
				sItemid = " id='PSVmenu_" + icount + "' igTag='' igChildId='PSVmenu_" + icount + "M' igTop='1'";
				// Item link, title and description are written into the markup as given, without
				// encoding. Every cell, including the last, ends with a | separator.
				linkHtml +="<td" + sItemid + "><a  href='"+oItem.link+"' title=\"" + oItem.title + "\">"+oItem.description +"</a> &nbsp;|&nbsp; </td>";
				icount++;
			}
			linkHtml+="</tr></table></DIV>";	

			return linkHtml;
		}
		public string htmlMainHeader()
		{
			string sb=null;

			// Appending to a null string treats it as empty, so sb starts as <br>; the same holds
			// for htmlHeader in ShowPageHeader.
			sb += "<br>";
 			sb+="<DIV id=SubNav><DIV id=SubNavTitle><b class='b1'>";
            sb+="PrintSuperVision</b></DIV>";
			sb +="<DIV id=SubNavSearchOn>";
			sb +="<FORM class='form1' name='HeaderSearchform' action='Search.aspx' >";
			sb +="<INPUT class='input1' type='text' size=20 name='Search'>";
			sb +="<INPUT type='submit'  value=\" Search \">&nbsp;</FORM></DIV></DIV>";
			
			return sb;
		}

		public string DropDownMenus(List<PSVmenuItem> headerMenu )
		{
			// Both counters start at 1. iSubMenu restarts for each menu, so the second menu's rows
			// get ids PSVmenu_2_1, PSVmenu_2_2 and so on.
			int MenuNumCount=1; 
			int iSubMenu = 1;
			string dropMenu=null;

			foreach (PSVmenuItem oMenu in headerMenu )
			{
				dropMenu =dropMenu + "<table border='0' cellpadding='2' cellspacing='0' id='PSVmenu_" + MenuNumCount + "M' class=\"MenuStyle\" style='position:absolute;z-index:10000;visibility:hidden;display:none;' onselectstart=\"igmenu_selectStart();\" onmouseover=\"igmenu_mouseover(this, event);\" onmouseout=\"igmenu_mouseout(this, event);\" onmousedown=\"igmenu_mousedown(this, event);\" onmouseup=\"igmenu_mouseup(this, event);\">";
		
				// A menu with a null submenu still gets its empty hidden table, so the id its
				// top-bar cell points at exists.
				if (oMenu.submenu !=null)
				{
					foreach (PSVmenuItem oSubmenu in oMenu.submenu)
					{
				 		dropMenu = dropMenu + "<tr title=\"" + oSubmenu.description + "\" id='PSVmenu_" + MenuNumCount + "_" + iSubMenu + "' igTag='' igHov='HoverStyle' igUrl=\""+ oSubmenu.link +"\"><td><img src='"+ oSubmenu.icon + "' height='16' border='0' title=\"" + oSubmenu.description + "\"></td><td>" + oSubmenu.title +"</td><td>&nbsp;</td></tr>";
						iSubMenu++;
					}
				}
 
				MenuNumCount = MenuNumCount + 1;
				iSubMenu =1;
			}

			dropMenu +="</table>";
			// Initializes the menu and marks it loaded once all drop-down tables are in the page.
			dropMenu +="<SCRIPT language=javascript>igmenu_initMenu('PSVmenu');igmenu_menuState['PSVmenu'].MenuLoaded=true;</SCRIPT>";
			return dropMenu;
		}

		public string ShowPageHeader(PSVmenuItem menu)
		{
			string htmlHeader=null;

			htmlHeader  += "<br>";
			htmlHeader +="<DIV id=contentHeadOneTxtImg><H2><img src='"+ menu.icon +"'>"+ menu.title +"</H2></DIV>" ;
			htmlHeader +="<DIV id=contentHeadOneImg></DIV>";
			htmlHeader +="<DIV id=SubHeadTwo><a href='javascript:window.print()'><img class='img1' src='img/print16.gif' align='right' alt='Print this page'></a>";
			htmlHeader +="</DIV>";
				
			htmlHeader +="<DIV id=flclear></DIV>";

			// The returned fragment closes body and html, so anything written after it falls
			// outside the closed document.
			htmlHeader +="</body></html>";			
			return htmlHeader;
		}	
	}
	
	/// <summary>
	/// One menu entry. Top-bar cells use link, title and description; drop-down rows and the page
	/// heading also use icon; submenu holds the rows shown under a top-level item.
	/// </summary>
	public class PSVmenuItem
	{
		public string title;
		public string description;
		public string icon;
		public string link;
		public List<PSVmenuItem> submenu;
	}
}
