/*
 * Lets an administrator place printers or remote sites on a group's map image. Page_Load requires
 * the user to be a full admin or an admin of the requested group, then loads the group row. When
 * the group has a map file, it writes a form that posts to MapLocateSave.aspx carrying the group
 * id, a dropdown choosing the item to place, and the map as an image input, so a click submits its
 * coordinates. Each item already placed in the group then gets a script entry, a CSS rule and an
 * icon div at its stored position shifted by fixed offsets. The sites=true query value switches
 * the whole page between remote sites and printers.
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
    public class MapLocate : PageBase4
    {

        #region web form designer generated code
        protected override void OnInit(System.EventArgs e)
        {
            // 
            //codegen: this call is required by the asp.net web form designer.
            //

            base.OnInit(e);
            InitializeComponent();
        }

        // note: the following procedure is required by the web form designer
        // it can be modified using the web form designer.
        // do not modify it using the code editor.
        [System.Diagnostics.DebuggerStepThrough()]
        private void InitializeComponent()
        {
        }
        #endregion

        protected void Page_Load(object sender, System.EventArgs e)
        {
            string sql = null;
            string ggID = null;
            string User_Printer = null;
            string strWait = null;
            string strLink = null;
            string Map_File = null;
            string mapName = null;
            string mapDesc = null;
            string pName = null;
            string URL_Server = null;
            string pLocation = null;
            string pAddress = null;
            string pModel = null;
            string Picture = null;
            string strTitle = null;
            int intCount = 0;
            int X_Position = 0;
            int Y_Position = 0;
            // These are the horizontal and vertical shifts from stored map coordinates to page
            // coordinates; yPrinter is set again below from the browser and frame state.
            int xPrinter = -10;
            int yPrinter = 82;
            int intID = 0;
            int rs_id = 0;
            int Meters = 0;
            bool bAddresses = false;
            string strID = null;

            bAddresses = OBTAVEL.Common.Engine.IsAddressColumnSelected();

            // Val keeps the leading number, so "12x" becomes "12" and a non-numeric value becomes
            // "0"; an absent group stays empty for the check further down.
            ggID = RequestStr("Group");
            if (ggID != "")
                ggID = Convert.ToInt32(Conversion.Val(ggID)).ToString();
            User_Printer = RequestStr("Printer");

            // The rights check runs before the empty-group check, with an empty group parsed as 0;
            // & evaluates both sides, and access needs either full admin or admin of this group.
            bool bAdmin2gg = UserInGroupAdmin2(Convert.ToInt32(Conversion.Val(ggID)));
            if (!UserIsAdmin() & !bAdmin2gg)
            {
                NoAccessMsg();
                return;
            }

            w("<HTML>");
            //Codes for positioning icon for Internet Explorer  
            if (OBTAVEL.Common.Engine.IsMSIE())
            {
                // Each browser gets its own drag script and body event hooks, written before the
                // group id is validated.
                w("<SCRIPT LANGUAGE='JavaScript' SRC='javascript/dragdropIE.js' TYPE='text/javascript'></SCRIPT>");
                w("<body bgcolor='white' onMouseDown=\"toggleEngage()\" onMouseMove=\"dragIt()\" >");
            }
                //Codes for positioning icon for Navigator 
            else
            {
                w("<SCRIPT LANGUAGE='JavaScript' SRC='javascript/dragdropNS.js' TYPE='text/javascript'></SCRIPT>");
                w("<body bgcolor='white' onLoad=\"setEvents()\" >");
            }

            // An empty group is reported only after the HTML and body tags have already been
            // written.
            if (ggID == "")
            {
                w("Wrong call.");
                return;
            }

            sql = "SELECT * FROM [Printer] WHERE P_ID = " + ggID + OBTAVEL.Common.Engine.STATUS_CONDITION;
            using (PSVDB db = NewPSVDB())
            {
                db.db.GetReader(sql);
                if (!db.db.Read())
                {
                    w("Error: non-existiong map/group");
                    db.db.CloseReader();
                    return;
                }
                Map_File = db.db.ReadStrE("MapFile");
                pName = db.db.ReadStrE("Name");
                db.db.CloseReader();
                // Only a map file that is non-blank after trimming leads to the placement form;
                // otherwise message 783 is shown.
                if (System.Convert.ToString(Map_File ?? "").Trim().Length > 0)
                {
                    ShowPageHeader(777); // Mapped Printers Location
                    w("<form name='frm' action='MapLocateSave.aspx'>");
                    // The hidden group id is submitted with the click, so MapLocateSave knows
                    // which map the coordinates belong to.
                    w("<input type='hidden' name='ParentP_ID' value='" + ggID + "'>");

                    // String 811 supplies the dropdown label in strLink and a text written after
                    // the dropdown in strWait; both variables are reused for strings 834 and 777.
                    GetString(811, ref strLink, ref strWait); //Printer 
                    bool isMSIE = OBTAVEL.Common.Engine.IsMSIE();
                    xPrinter = -10;
                    // Internet Explorer icons sit 102 pixels below their stored Y and other
                    // browsers' 82, and the same figure is handed to the page script as
                    // TopSubtract.
                    if (isMSIE)
                    {
                        yPrinter = 102;
                    }
                    else
                    {
                        yPrinter = 82;
                    }

                    w("<script>TopSubtract = " + yPrinter + ";</script>");
                    int mapTopX = 130;
                    // cookiecheck runs before bFrames is read; without frames, the icons, the
                    // script offset and the map top all move down, for example Internet Explorer
                    // icons by 102 + 75 = 177 and the map top from 130 to 220.
                    cookiecheck();
                    if (bFrames == false)
                    {
                        yPrinter += 75;
                        mapTopX += 90;
                        w("<script>TopSubtract += 75;</script>");
                    }

                    bool remoteSites = false;
                    string keyColumn = null;
                    // Only the exact value "true" selects remote-site mode.
                    if (Request["sites"] == "true")
                        remoteSites = true;
                    if (remoteSites == true)
                    {
                        // keyColumn is written into every script entry; in this mode the dropdown
                        // is named rs_id, and in printer mode it is named P_ID.
                        keyColumn = "RS_ID";
                        w("<nobr>" + StringName(2170) + ": "); // Remote Sites:
                        w("<SELECT NAME=\"rs_id\"><OPTION></OPTION>");
                        sql = "SELECT * FROM [RemoteSite] ORDER BY Name";
                        db.db.GetReader(sql);
                        while (db.db.Read())
                        {
                            w("<OPTION VALUE=\"" + HttpUtility.HtmlEncode(db.db.ReadStrE("RS_ID")) + "\">" + HttpUtility.HtmlEncode(db.db.ReadStrE("Name")) + "</OPTION>");
                        }
                        db.db.CloseReader();
                        w("</SELECT>" + Environment.NewLine);
                    }
                    else
                    {
                        // Show printer dropdown
                        keyColumn = "P_ID";
                        w("<nobr>" + strLink + ": ");
                        w(PrintPrinterDropDown(0, "P_ID", true, false, false, 0, Convert.ToInt32(ggID), true));
                    }

                    w(strWait);
                    GetString(834, ref strLink, ref strWait);
                    // This button returns to MapShow for the group without saving anything.
                    wButtonLink(strLink, "MapShow.aspx?Group=" + ggID);

                    w("</NoBR>");

                    GetString(777, ref strLink, ref strWait);
                    w("<BR><SPAN class=textPlain>" + strWait + "</SPAN>");
                    w("<br>");

                    if (isMSIE)
                    {
                        // Only Internet Explorer gets the map wrapped in an absolutely positioned
                        // div at mapTopX; other browsers place it in normal flow.
                        w("<DIV STYLE='position:absolute; left:10; top:" + mapTopX + ";'>");
                    }
                    // Clicking an image input submits the form with image.x and image.y, the click
                    // point within the image, which MapLocateSave stores as X and Y.
                    w("<input type='image' name='image' src='maps/" + HttpUtility.HtmlEncode(Map_File) + "' border=0>");
                    if (isMSIE)
                    {
                        w("</DIV>");
                    }
                    w("</form>");

                    // intCount numbers the script's printers entries from 0 and advances only for
                    // items that are drawn.
                    intCount = 0;
                    if (remoteSites == true)
                    {
                        sql = "SELECT RemoteGroup.RS_ID, X, Y, RemoteSite.Name, RemoteSite.Description, RemoteSite.URL_Server FROM RemoteGroup INNER JOIN RemoteSite ON RemoteGroup.RS_ID = RemoteSite.RS_ID WHERE RemoteGroup.ParentP_ID=" + ggID + " ORDER BY Name";
                    }
                    else
                    {
                        // Printer members are limited to group rows with Status 0 or NULL, plus
                        // strRSIDCondition and the engine status condition, and are ordered by
                        // Address descending.
                        sql = "SELECT [Printer].[P_ID], Name, Address, Model, Location, X, Y, Active, Type FROM [Printer] INNER JOIN [PrinterGroup] ON [Printer].[P_ID] = [PrinterGroup].[P_ID] WHERE ([PrinterGroup].[Status] = 0 or [PrinterGroup].[Status] is NULL) AND  [PrinterGroup].[ParentP_ID] = " + ggID + strRSIDCondition + OBTAVEL.Common.Engine.STATUS_CONDITION + " ORDER BY Address desc ";
                    }

                    db.db.GetReader(sql);
                    while (db.db.Read())
                    {
                        // Rows with X or Y of 0 or less count as unplaced and get no icon; both
                        // reads run because & does not short-circuit.
                        if (db.db.ReadInt0("X") > 0 & db.db.ReadInt0("Y") > 0)
                        {
                            X_Position = db.db.ReadInt0("X");
                            Y_Position = db.db.ReadInt0("Y");
                            if (remoteSites == true)
                            {
                                rs_id = db.db.ReadInt0("RS_ID");
                                // The remote-site title joins name, description and server, for
                                // example "Plant (North) @srv1", and skips blank parts.
                                strTitle = db.db.ReadStrE("Name");
                                if (!System.Convert.IsDBNull(db.db.ReadStrN("Description")))
                                {
                                    strWait = db.db.ReadStrE("Description").Trim();
                                    if (strWait != "")
                                        strTitle = strTitle + " (" + strWait + ")";
                                }
                                if (!System.Convert.IsDBNull(db.db.ReadStrN("URL_Server")))
                                {
                                    strWait = db.db.ReadStrE("URL_Server").Trim();
                                    if (strWait != "")
                                        strTitle = strTitle + " @" + strWait;
                                }
                                Picture = "icons/distrib.gif";
                            }
                            else
                            {
                                rs_id = db.db.ReadInt0("P_ID");
                                // Type 0 marks an ordinary printer; any other type is drawn with
                                // map1.gif and titled with its name and location, such as
                                // "Meter(Hall)".
                                Meters = db.db.ReadInt0("Type");
                                if (Meters == 0)
                                {
                                    pAddress = db.db.ReadStrE("Address");
                                    db.db.ReadBool("Active", false);
                                    pName = db.db.ReadStrE("Name");
                                    pModel = db.db.ReadStrE("Model");
                                    pLocation = db.db.ReadStrE("Location");
                                    if (bAddresses)
                                    {
                                        strTitle = pAddress + ", ";
                                    }
                                    else
                                    {
                                        strTitle = "";
                                    }
                                    strTitle += pModel;
                                    if (pLocation != "")
                                        strTitle = strTitle + ", " + pLocation;
                                    if (!string.IsNullOrEmpty(URL_Server))
                                        strTitle = strTitle + " [" + URL_Server + "]";
                                }
                                else
                                {
                                    pName = db.db.ReadStrE("Name");
                                    pLocation = db.db.ReadStrE("Location");
                                    if (pLocation != "")
                                        strTitle = pName + "(" + pLocation + ")";
                                    else
                                        strTitle = pName;
                                    Picture = "icons/map1.gif";
                                }
                            }
                            // The script entry carries the key column, the item id, the group id,
                            // the element id "pid" plus the id, the icon and the shifted position;
                            // with X 200 and Y 150 on a framed Internet Explorer page, the
                            // position is 190 and 252.
                            w("<script>printers[" + intCount + "] = new printer(\"" + keyColumn + "\", " + rs_id + ", " + ggID + ", 'pid" + rs_id + "', '" + Picture + "', " + (X_Position + xPrinter) + ", " + (Y_Position + yPrinter) + ");</script>");

                            // The CSS rule places the div with the same numbers as the script
                            // entry, so the icon starts where the script expects it.
                            w("<STYLE TYPE=\"text/css\">" + Environment.NewLine + " #pid" + rs_id + " {position:absolute; width:1; left:" + (X_Position + xPrinter) + "; top:" + (Y_Position + yPrinter) + "; CURSOR: hand;}" + Environment.NewLine + "</STYLE>");

                            // The div id matches the one in the script entry and the style rule,
                            // and the encoded title becomes the icon's hover text.
                            w("<DIV ID=\"pid" + rs_id + "\"><img src='" + HttpUtility.HtmlEncode(Picture) + "' alt='" + HttpUtility.HtmlEncode(strTitle) + "' border='0'></DIV>");

                            intCount = intCount + 1;
                        }
                    }
                    db.db.CloseReader();

                }
                else
                {
                    GetString(783, ref strLink, ref strWait);
                    w(strLink + "");
                }
            }

            w("</BODY></HTML>");
        }
    }
}
