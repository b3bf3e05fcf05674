/*
 * Stores the point where an item was clicked on a group map, then returns to that map. Page_Load
 * reads the group id, the printer or remote-site id and the image click point, and checks admin
 * rights for the group. It then counts the existing placement rows: when there are none it runs an
 * INSERT, otherwise an UPDATE of X and Y. A remote-site id selects RemoteGroup; otherwise
 * PrinterGroup is used. When neither id is given, an error popup is shown instead.
 */
using System;
using System.Drawing;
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
    public class MapLocateSave : PageBase
    {

        #region web form designer generated code
        override protected void OnInit(EventArgs e)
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
            int ipParentPID = 0;
            int intPID = 0;
            int intRSID = 0;
            int intXCoord = 0;
            int intYCoord = 0;
            int intcount = 0;
            string strLink = null;
            string strWait = null;

            // Val turns a missing or non-numeric value into 0, so an absent id reads as 0.
            ipParentPID = Convert.ToInt32(Conversion.Val(RequestStr("ParentP_ID")));
            intPID = Convert.ToInt32(Microsoft.VisualBasic.Conversion.Val(RequestStr("P_ID")));
            intRSID = Convert.ToInt32(Conversion.Val(RequestStr("RS_ID")));


            if (!UserIsAdmin() & !UserInGroupAdmin2(Convert.ToInt32(Conversion.Val(ipParentPID))))
            {
                NoAccessMsg();
                return;
            }

            // | evaluates both tests; any nonzero P_ID, or an RS_ID above zero, lets the save
            // proceed.
            if (intPID != 0 | intRSID > 0)
            {
                string TableName;
                string KeyColumn = null;
                int KeyValue = 0;
                // When both ids arrive, the remote site is used.
                if (intRSID > 0)
                {
                    TableName = "RemoteGroup";
                    KeyColumn = "RS_ID";
                    KeyValue = intRSID;
                }
                else
                {
                    TableName = "PrinterGroup";
                    KeyColumn = "P_ID";
                    KeyValue = intPID;
                }
                //
                // X coordinates and Y coordinates are left and top margin of the image location
                //
                intXCoord = Convert.ToInt32(Conversion.Val(RequestStr("Image.X")));
                // These values come from the image input named image on MapLocate; a missing value
                // gives 0.
                intYCoord = Convert.ToInt32(Conversion.Val(RequestStr("Image.Y")));

                using (PSVDB db = NewPSVDB())
                {
                    if (TableName == "PrinterGroup")
                    {
                        // For PrinterGroup, only rows with Status 0 or NULL count as existing;
                        // RemoteGroup rows are counted without a status filter.
                        strWait = "SELECT Count(*) FROM ["+ TableName +"]  WHERE ( [PrinterGroup].[Status] = 0 or [PrinterGroup].[Status] is NULL ) AND  ParentP_ID = " + ipParentPID + " AND " + KeyColumn + " = " + KeyValue;
                    }
                    else
                    {
                        strWait = "SELECT Count(*) FROM [" + TableName + "] WHERE ParentP_ID = " + ipParentPID + " AND " + KeyColumn + " = " + KeyValue;
                    }
                    
                    intcount = 0;
                    // If printer is not located yet
                    intcount = Convert.ToInt32(db.db.ExecSqlScalar(strWait));
                    // With no existing row a new one is inserted; a PrinterGroup row also gets
                    // LastUpdate set to DateTime.Now as text in the server's culture format.
                    if (intcount == 0)
                    {
                        // create
                        if (TableName == "PrinterGroup")	// Add info for current printer
                        {
                            strWait = "INSERT INTO " + TableName + " ([ParentP_ID], [" + KeyColumn + "], [X], [Y], [LastUpdate]) " + " VALUES (" + ipParentPID + ", " + KeyValue + ", " + intXCoord + ", " + intYCoord + ", '" + DateTime.Now.ToString() + "')";
                        }
                        else
                        {
                            strWait = "INSERT INTO " + TableName + " ([ParentP_ID], [" + KeyColumn + "], [X], [Y]) " + " VALUES (" + ipParentPID + ", " + KeyValue + ", " + intXCoord + ", " + intYCoord + ")";
                        }
                        intcount = db.db.ExecSql(strWait);
                    }
                    //update
                    else
                    {
                        // The UPDATE has no status filter, so it applies to every row for this
                        // group and key whatever its Status.
                        strWait = "UPDATE [" + TableName + "] SET [" + TableName + "].[X] = " + intXCoord + " , [" + TableName + "].[Y] = " + intYCoord + " WHERE ParentP_ID = " + ipParentPID + " AND " + KeyColumn + " = " + KeyValue;
                        intcount = db.db.ExecSql(strWait);
                    }
                }
                // The redirect shows the group map with the new position.
                Response.Redirect("MapShow.aspx?Group=" + ipParentPID);
            }
            else
            {
                // String 784 is shown in a popup when neither a printer nor a remote site was
                // chosen.
                GetString(784, ref strLink, ref strWait);
                PopError(strLink);
            }
        }
    }
}
