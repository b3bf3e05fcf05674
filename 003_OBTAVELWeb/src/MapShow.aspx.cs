/*
 * Displays a group map with icons for the printers and remote sites placed on it. Page_Load
 * accepts a Printer id, a Group id or both. A printer given alone is first resolved to the one map
 * it is placed on, or to a list of maps when it has several. The group row then supplies the map
 * file and the title, and the page writes navigation buttons chosen by the user's rights, the map
 * image, and one icon per placed item through ShowIconOnMap. The xOffset and yOffset fields are
 * shared by the map div and every icon, so all of them move together when the page is not framed.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Data.SqlClient;
using Microsoft.VisualBasic;
using OBTAVEL.Common;


namespace OBTAVEL.Web
{
    public class MapShow : PageBase4
    {

        protected void Page_Load(object sender, System.EventArgs e)
        {
            string strSql = null;
            string strText = null;
            string strCaption = null;
            string strCommand = null;
            string strPrinter = null;
            string strGroup = null;
            string strTitle = null;
            string Map_File = null;
            string strSite = null;
            string pName = null;
            string pLocation = null;
            string pModel = null;
            string pAddress = null;
            string strImage = null;
            string pLocAddr = null;
            string strPicture = null;
            int iTemp = 0;
            int iPos = 0;
            int intID = 0;
            int intType = 0;
            int i1 = 0;
            int i2 = 0;

            bool bAddresses = OBTAVEL.Common.Engine.IsAddressColumnSelected();

            strCommand = RequestStr("command");

            if (strCommand == "")
            {
                strCommand = "Show";
            }

            w("<HTML>");

            PrintTextHead();

            w("<body bgcolor='white'>");

            strPrinter = RequestStr("Printer");
            strGroup = RequestStr("Group");

            // When both parameters are empty there is nothing to show.
            if (strPrinter == "" & strGroup == "")
            {
                w("wrong call.");
                return;
            }

            // Val reduces each id to integer text, so "7a" becomes "7", before the id is put into
            // any SQL.
            if (strPrinter != "")
                strPrinter = Convert.ToInt32(Conversion.Val(strPrinter)).ToString();
            if (strGroup != "")
                strGroup = Convert.ToInt32(Conversion.Val(strGroup)).ToString();

            using (PSVDB db = NewPSVDB())
            {
                // If one printer selected 
                if (strPrinter != "" & strGroup == "")
                {
                    // try to find out if printer is located on a global map. if no - show parent group map
                    strSql = "SELECT Count(*) FROM [PrinterGroup] WHERE ( PrinterGroup.Status = 0 or PrinterGroup.Status is NULL ) AND  X>0 AND Y>0 AND P_ID = " + strPrinter;
                    // The count is the number of maps on which the printer sits at a positive
                    // position.
                    iTemp = Convert.ToInt32(db.db.ExecSqlScalar(strSql));
                    // Exactly one placement skips this block and goes straight to finding that
                    // map.
                    if (iTemp != 1)
                    {
                        // The printer is looked up first, so an unknown id gives message 1149
                        // before any header is written.
                        strSql = "SELECT Name FROM [Printer] WHERE P_ID = " + strPrinter + OBTAVEL.Common.Engine.STATUS_CONDITION;
                        db.db.GetReader(strSql);
                        if (!db.db.Read())
                        {
                            GetString(1149, ref strCaption, ref strText);
                            w(strCaption);
                            db.db.CloseReader();
                            return;
                        }
                        pName = db.db.ReadStrE("Name");
                        db.db.CloseReader();
                        w("<form id=form1 name=form1>");
                        ShowPageHeader(718); // Printer 
                        // Zero placements end the page with the not-mapped message and a back
                        // button.
                        if (iTemp == 0)
                        {
                            GetString(779, ref strCaption, ref strText); // Printer is not mapped
                            w("<br><b>" + strCaption + Environment.NewLine);
                            wFormButtonBack();
                            return;
                        }
                        if (iTemp > 1)
                        {
                            GetString(781, ref strCaption, ref strText);
                            w("<br><b>" + strCaption + "</b><ul>");
                            // Each link carries both Printer and Group, so the next request skips
                            // this block and shows that map with only this printer.
                            strSql = "SELECT [Printer].[Name], [Printer].[P_ID] FROM [PrinterGroup] INNER JOIN [Printer] ON [Printer].[P_ID] = [PrinterGroup].[ParentP_ID] WHERE (PrinterGroup.Status = 0 or PrinterGroup.Status is NULL) AND [PrinterGroup].[P_ID] = " + strPrinter + " AND [PrinterGroup].[X] > 0 AND [PrinterGroup].[Y] > 0" + OBTAVEL.Common.Engine.STATUS_CONDITION;
                            db.db.GetReader(strSql);
                            while (db.db.Read())
                            {
                                w("<p><li><a href='MapShow.aspx?Printer=" + strPrinter + "&Group=" + HttpUtility.HtmlEncode(db.db.ReadStrE("P_ID")) + "'>" + HttpUtility.HtmlEncode(db.db.ReadStrE("Name")) + "</a>");
                            }
                            db.db.CloseReader();
                            w("</ul><hr size='1'>");
                            return;
                        }
                    }
                    // show group map (may be just one map, but not necessarily)
                    strSql = "SELECT ParentP_ID as PGroup FROM [PrinterGroup] WHERE ( PrinterGroup.Status = 0 or PrinterGroup.Status is NULL ) AND X>0 AND Y>0 AND P_ID = " + strPrinter;
                    // Only the first row is read; reaching this point means there is exactly one
                    // placement, so that row gives the printer's map group.
                    db.db.GetReader(strSql);
                    if (!db.db.Read())
                    {
                        GetString(1149, ref strCaption, ref strText); // No maps
                        w(strCaption);
                        db.db.CloseReader();
                        return;
                    }
                    strGroup = db.db.ReadStrE("PGroup");
                    db.db.CloseReader();
                }

                // show group map
                strSql = "SELECT * FROM [Printer] WHERE P_ID = " + strGroup + OBTAVEL.Common.Engine.STATUS_CONDITION;
                // A missing group row gives message 782.
                db.db.GetReader(strSql);
                if (!db.db.Read())
                {
                    GetString(782, ref strCaption, ref strText);
                    w(strCaption + "");
                    db.db.CloseReader();
                    return;
                }
                pName = db.db.ReadStrE("Name");
                pLocation = db.db.ReadStrE("Location");
                Map_File = db.db.ReadStrE("MapFile");
                db.db.CloseReader();
                // An empty map file leads to a page with a link to the group's printer list and
                // message 783 where the map would be.
                if (Map_File.Length < 1)
                {
                    w("<form>");
                    if (pLocation.Length > 0)
                        pName = pName + " (" + pLocation + ")";
                    GetString(710, ref strCaption, ref strText);
                    ShowPageHeader(710); // Printer Map
                    w("<input type='hidden' name='P_ID' value='" + strGroup + "'> ");
                    wButtonLink(strCaption, "Printers.aspx?GroupP_ID=" + strGroup + "");
                    GetString(783, ref strCaption, ref strText);
                    w("<br><br><span class=textBold>" + strCaption + "</span></form></body></html>");
                    return;
                }
                // strTitle is finished HTML: the names are encoded here, and the markup closes one
                // span and opens a pageSubHeader span for the location.
                if (pLocation.Length > 0)
                    strTitle = HttpUtility.HtmlEncode(pName) + "</span><span class='pageSubHeader'> (" + HttpUtility.HtmlEncode(pLocation) + ")";
                else
                    strTitle = HttpUtility.HtmlEncode(pName);

                // cookiecheck runs before bFrames is read; without frames, yOffset becomes 190,
                // which moves the map and, through the shared field, every icon.
                cookiecheck();
                if (!bFrames)
                {
                    yOffset += 95;
                }
                CreatePageHeader("map1.gif", strTitle, "help", "map", true);
                w("<form id=form1 name=form1>");

                // A map file made only of spaces passes the length test above but falls to the
                // else branch here, which shows message 783.
                if ((Map_File.Trim() ?? "") != "")
                {
                    GetString(710, ref strCaption, ref strText); // Back to Printer List
                    w("<nobr> <input type='button' class='menubutton' value='" + strCaption + "' onClick='JavaScript: history.go(-1);'> ");
                    // Group admins and full admins see the placement buttons; | evaluates both
                    // checks.
                    if (UserIsAdmin() | UserInGroupAdmin2(Convert.ToInt32(Conversion.Val(strGroup))))
                    {
                        // The printer placement button appears only when the group has at least
                        // one member printer.
                        strSql = "SELECT Count([Printer].[P_ID]) FROM [Printer] INNER JOIN [PrinterGroup] ON [Printer].[P_ID] = [PrinterGroup].[P_ID] WHERE ( [PrinterGroup].[Status] = 0 or [PrinterGroup].[Status] is NULL ) AND [PrinterGroup].[ParentP_ID] = " + strGroup + OBTAVEL.Common.Engine.STATUS_CONDITION;
                        i1 = Convert.ToInt32(db.db.ExecSqlScalar(strSql));
                        if (i1 > 0)
                        {
                            GetString(777, ref strCaption, ref strText); // Printers Location on the Map
                            wButtonLink(strCaption, "MapLocate.aspx?Group=" + strGroup);
                        }

                        // The remote-sites button appears when any remote site exists, whether or
                        // not it belongs to this group.
                        strSql = "SELECT Count(*) FROM [RemoteSite]";
                        i2 = Convert.ToInt32(db.db.ExecSqlScalar(strSql));
                        if (i2 > 0)
                        {
                            wButtonLink(StringName(452), "MapLocate.aspx?sites=true&Group=" + strGroup); // remote sites
                        }
                    }
                    GetString(778, ref strCaption, ref strText);
                    wButtonLink(strCaption, "Printers.aspx?GroupP_ID=" + strGroup);
                    // Only full admins get the Edit button for the group.
                    if (UserIsAdmin())
                    {
                        GetString(713, ref strCaption, ref strText); // Edit
                        wButtonLink(strCaption, "PrinterGroupEdit.aspx?P_ID=" + strGroup);
                    }
                    w("<DIV STYLE='position:absolute; left:" + xOffset + "; top:" + yOffset + ";'>");
                    // Icon positions use the same offsets as this div, so stored coordinates line
                    // up with the image.
                    w("<img src='maps/" + HttpUtility.HtmlEncode(Map_File) + "' usemap='#psv' border=0>");
                    w("</div>");
                }
                else
                {
                    GetString(710, ref strCaption, ref strText);
                    w("<input type='button' class='menubutton' value='" + strCaption + "' onClick='JavaScript: history.go(-1);'><br>");
                    GetString(783, ref strCaption, ref strText);
                    w("<br>" + strCaption);
                }
                // Only members with positive X and Y are drawn; when a printer was named, the
                // query is narrowed to that printer alone.
                strSql = "SELECT [Printer].*, X, Y FROM [Printer] INNER JOIN [PrinterGroup] ON [Printer].[P_ID] = [PrinterGroup].[P_ID] WHERE ( [PrinterGroup].[Status] = 0 or [PrinterGroup].[Status] is NULL ) AND [PrinterGroup].[ParentP_ID] = " + strGroup + " AND X > 0 AND Y > 0 " + strRSIDCondition + OBTAVEL.Common.Engine.STATUS_CONDITION;
                if (strPrinter != "")
                {
                    strSql = strSql + " AND [PrinterGroup].[P_ID] = " + strPrinter;
                }
                db.db.GetReader(strSql);
                while (db.db.Read())
                {
                    intID = Convert.ToInt32(db.db.ReadStrE("P_ID"));
                    intType = Convert.ToInt32(db.db.ReadStrE("Type"));
                    // A Type 0 printer gets a tooltip joining its address (if that column is
                    // selected), model, location and the site from VarValQE(intID, 125), for
                    // example "M1, Floor 2 [HQ]"; its icon comes from GetStatusIcon applied to the
                    // object returned by d.GetPrinter.
                    if (intType == 0)
                    {
                        pAddress = db.db.ReadStrE("Address");
                        db.db.ReadBool("Active", false);
                        pName = db.db.ReadStrE("Name");
                        pModel = db.db.ReadStrE("Model");
                        pLocation = db.db.ReadStrE("Location");
                        strSite = VarValQE(intID, 125);
                        if (bAddresses)
                        {
                            pLocAddr = pAddress + ", ";
                        }
                        else
                        {
                            pLocAddr = "";
                        }
                        pLocAddr += pModel;
                        if (pLocation != "")
                            pLocAddr = pLocAddr + ", " + pLocation;
                        if (strSite != "")
                            pLocAddr = pLocAddr + " [" + strSite + "]";
                        OBTAVEL.Common.PSVPrinter pr = d.GetPrinter(intID);
                        strImage = "icons/" + GetStatusIcon(pr);
                    }
                    else
                    {
                        // meters
                        pName = db.db.ReadStrE("Name");
                        pLocation = db.db.ReadStrE("Location");
                        if (pLocation != "")
                            pLocAddr = pName + "(" + pLocation + ")";
                        else
                            pLocAddr = pName;
                        strImage = "icons/map1.gif";
                    }

                    // The stored X and Y and the row's type go to ShowIconOnMap, which chooses the
                    // link from the type.
                    ShowIconOnMap(db.db.ReadInt0("X"), db.db.ReadInt0("Y"), intType, intID, pLocAddr, strImage);
                }
                db.db.CloseReader();

                // remote
                strSql = "SELECT RemoteGroup.RS_ID, X, Y, RemoteSite.Name, RemoteSite.Description, RemoteSite.URL_Server FROM RemoteGroup INNER JOIN RemoteSite ON RemoteGroup.RS_ID = RemoteSite.RS_ID WHERE RemoteGroup.ParentP_ID=" + strGroup + " AND X > 0 AND Y > 0 ORDER BY Name";
                // Remote sites are drawn as type 2, which ShowIconOnMap gives no link, so they
                // show only an icon and a tooltip.
                db.db.GetReader(strSql);
                while (db.db.Read())
                {
                    intID = db.db.ReadInt0("RS_ID");
                    pLocAddr = db.db.ReadStrE("Name");
                    // The tooltip adds the description and server when they are non-blank, for
                    // example "Plant (North) @srv1".
                    if (!Convert.IsDBNull(db.db.ReadStrN("Description")))
                    {
                        strText = db.db.ReadStrE("Description").Trim();
                        if (strText != "")
                            pLocAddr = pLocAddr + " (" + strText + ")";
                    }
                    if (!Convert.IsDBNull(db.db.ReadStrN("URL_Server")))
                    {
                        strText = db.db.ReadStrE("URL_Server").Trim();
                        if (strText != "")
                            pLocAddr = pLocAddr + " @" + strText;
                    }
                    strImage = "icons/distrib.gif";
                    ShowIconOnMap(db.db.ReadInt0("X"), db.db.ReadInt0("Y"), 2, intID, pLocAddr, strImage);
                }
                db.db.CloseReader();
            }
            w("</form></BODY></HTML>");
        }

        /// <summary>
        /// These are the page offsets for the map image and every icon; Page_Load raises yOffset by
        /// 95 when the page is not framed.
        /// </summary>
        private int xOffset = 10;
        private int yOffset = 95;

        //Show printer icon on map

        private void ShowIconOnMap(int mapX, int mapY, int Type, int intID, string title, string Picture)
        {
            // The icon is drawn 25 pixels left of and 30 above the stored point, then shifted by
            // the offsets: X 200 and Y 150 on a framed page give left 185 and top 215.
            int xPos = mapX - 25;
            int yPos = mapY - 30;
            // The title is encoded once here and reused as both the link title and the image alt
            // text.
            title = HttpUtility.HtmlEncode(title);
            // The two ints are added before any text is joined, so the style gets their sum rather
            // than two numbers written side by side.
            w("<DIV STYLE='position:absolute; left:" + (xPos + xOffset + "; top:" + (yPos + yOffset)) + ";'>");
            w("<table border=0 cellpadding=0 cellspacing=0><tr align='left'><td>");
            w("<table><tr><td>");
            // Type 0 links to the printer page and type 1 to another group map; other types get no
            // opening link.
            if (Type == 0)
            {
                w("<a href=\"Printer1.aspx?P_ID=" + intID + "\" title=\"" + title + "\"> ");
            }
            else if (Type == 1)
            {
                // map group
                w("<a href=\"MapShow.aspx?Group=" + intID + "\" title=\"" + title + "\"> ");
            }
            w("<img src='" + HttpUtility.HtmlEncode(Picture) + "' alt='" + title + "' border='0'> </a></td></tr></table>");
            w("</td></tr></table></div>");
        }
    }
}
