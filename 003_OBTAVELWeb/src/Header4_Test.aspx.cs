/*
 * Renders a page header and a two-level navigation menu by filling a PSVHeader object and writing
 * the HTML fragments it returns. Page_Load first writes the top summary header. It then builds
 * four top-level items (Printers, Tools, Options, Help), each with its own submenu list, and
 * stores them in the header's menu list. That same list is passed to the methods that emit the
 * menu links and the dropdown menus, so both show the same items in the same order. The Help item
 * alone is passed to ShowPageHeader last.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using PSVCore;
using OBTAVEL.DataDict;
using System.Security.AccessControl;
using System.Resources;
using System.Runtime.Serialization.Formatters.Binary;
using System.Globalization;
using System.Web.Configuration;
using System.Xml.Serialization;
using System.Reflection.Emit;
using System.Runtime.Serialization.Formatters;

namespace OBTAVEL.Web
{
    /// <summary>
    /// Page class deriving from PageBase whose only member is the load handler, so all of its
    /// output is produced during Page_Load.
    /// </summary>
    public class Header4_Test : PageBase
    {

        protected void Page_Load(object sender, EventArgs e)
        {
            // The header object is local to this request, and its title is set before any HTML is
            // generated from it.
            PSVHeader psvH = new PSVHeader();
            psvH.sMainTitle = "PrintSupervision";

            //general print information summary label on top
            PSVCore.Web.Hx.w(psvH.topheader()); 

                    //---- MENU -------------------
            psvH.menu = new List<PSVmenuItem>();
            // Each top-level item carries a display title, a description, a relative icon path and
            // a link; all four links go to intro.aspx and differ only in the menu query value.
            PSVmenuItem miPrinters = new PSVmenuItem();
            miPrinters.title = "Printer ";
            miPrinters.description = "  Printer";
            miPrinters.icon = "icons/netprinter.gif";
            miPrinters.link = "intro.aspx?menu=printers";
            PSVmenuItem miTools = new PSVmenuItem();
            miTools.title = "  Tools ";
            miTools.description = "Tools";
            miTools.icon = "icons/tools.gif";
            miTools.link = "intro.aspx?menu=tools";
            PSVmenuItem miConfig = new PSVmenuItem();
            miConfig.title = "  Options ";
            miConfig.description = " Options";
            miConfig.icon = "icons/setup.gif";
            miConfig.link = "intro.aspx?menu=config";
            PSVmenuItem miHelp = new PSVmenuItem();
            miHelp.title = "  Help ";
            miHelp.description = "Help";
            miHelp.icon = "icons/helpbook-open32.gif";
            miHelp.link = "intro.aspx?menu=help";

            //--- submenu PRINTERS -------
            PSVmenuItem miPrintersMy = new PSVmenuItem();
            // Printers submenu entries: three of them point to PrinterList.aspx and are told apart
            // by the mode query value (myprinters, nearme, status), while All Printers passes no
            // mode at all.
            miPrintersMy.title = "  My Printers ";
            miPrintersMy.description = "My Printers";
            miPrintersMy.icon = "icons/PrintersMy.gif";
            miPrintersMy.link = "PrinterList.aspx?mode=myprinters";
            PSVmenuItem miPrintersNearMe = new PSVmenuItem();
            miPrintersNearMe.title = "  Near Me ";
            miPrintersNearMe.description = " Near Me";
            miPrintersNearMe.icon = "icons/printcomp.gif";
            miPrintersNearMe.link = "PrinterList.aspx?mode=nearme";
            PSVmenuItem miPrintersALL = new PSVmenuItem();
            miPrintersALL.title = " All Printers ";
            miPrintersALL.description = "All Printers";
            miPrintersALL.icon = "icons/PrintersAll.gif";
            miPrintersALL.link = "PrinterList.aspx";
            PSVmenuItem miPrintersDiscovery = new PSVmenuItem();
            miPrintersDiscovery.title = "  Discovery ";
            miPrintersDiscovery.description = "Discovery";
            miPrintersDiscovery.icon = "icons/discovery.gif";
            miPrintersDiscovery.link = "Discovery.aspx";
            PSVmenuItem miPrintersSearch = new PSVmenuItem();
            miPrintersSearch.title = " Search ";
            miPrintersSearch.description = "Search";
            miPrintersSearch.icon = "icons/lupa.gif";
            miPrintersSearch.link = "Search.aspx";
            PSVmenuItem miPrintersStatus = new PSVmenuItem();
            miPrintersStatus.title = " By Status  ";
            miPrintersStatus.description = "By Status ";
            miPrintersStatus.icon = "icons/status-folder1.gif";
            miPrintersStatus.link = "PrinterList.aspx?mode=status";

            //--- SUBMENU TOOLS
            PSVmenuItem miToolsCalendar = new PSVmenuItem();
            miToolsCalendar.title = "  Calendar ";
            miToolsCalendar.description = "Calendar";
            miToolsCalendar.icon = "icons/calendar.gif";
            miToolsCalendar.link = "CalendarForm.aspx";

            //--- SUBMENU CONFIGURATION
            PSVmenuItem miConfigLanguage = new PSVmenuItem();
            miConfigLanguage.title = "  Locale ";
            miConfigLanguage.description = "Locale";
            miConfigLanguage.icon = "icons/lang.gif";
            miConfigLanguage.link = "LanguageForm.aspx";

            //--- SUBMENU HELP
            PSVmenuItem miHelpAbout = new PSVmenuItem();
            miHelpAbout.title = "  About ";
            miHelpAbout.description = "About";
            miHelpAbout.icon = "icons/help.gif";
            miHelpAbout.link = "about.aspx";

            // Submenus are attached as new lists only after every item is created; the order of
            // the Add calls is the stored order, giving six entries under Printers and one under
            // each other top-level item.
            miPrinters.submenu = new List<PSVmenuItem>();
            miPrinters.submenu.Add(miPrintersMy);
            miPrinters.submenu.Add(miPrintersNearMe);
            miPrinters.submenu.Add(miPrintersALL);
            miPrinters.submenu.Add(miPrintersDiscovery);
            miPrinters.submenu.Add(miPrintersSearch);
            miPrinters.submenu.Add(miPrintersStatus);

            miTools.submenu = new List<PSVmenuItem>();
            miTools.submenu.Add(miToolsCalendar);

            miConfig.submenu = new List<PSVmenuItem>();
            miConfig.submenu.Add(miConfigLanguage);

            miHelp.submenu = new List<PSVmenuItem>();
            miHelp.submenu.Add(miHelpAbout);

            // The stored top-level order is Printers, Tools, Options, Help, and every later
            // rendering call reads this one list.
            psvH.menu.Add(miPrinters);
            psvH.menu.Add(miTools);
            psvH.menu.Add(miConfig);
            psvH.menu.Add(miHelp);
            // Menu links are written only after the menu is complete; calling this before the Add
            // calls above would pass an incomplete list.
            w(psvH.ShowMenuLinks(psvH.menu));


            //Execute this in all pages ---
            w(psvH.htmlMainHeader());
            // The same psvH.menu list is passed again, so the dropdown menus show the same items
            // and submenus as the links written above.
            w(psvH.DropDownMenus(psvH.menu));

            // Only the Help top-level item is passed here, not the whole menu list.
            w(psvH.ShowPageHeader(miHelp));
        }

    }
}
