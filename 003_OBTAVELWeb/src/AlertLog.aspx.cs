/*
 * Code-behind for a page that lists alert event log entries in dgAlertEvent, a GridView bound to
 * the dsAlertEvent ObjectDataSource, with filters for printer, alert ID, date range and status,
 * plus a page-size choice. Page_Load emits a client confirm script, fills the drop-downs and
 * labels on first load, and normalizes the from/to dates through AlertEventLogDS on every request.
 * The delete and select buttons walk the grid rows, read the log ID from the first cell, and look
 * up that row's status in the DataView returned by the data source. Deletion writes the Deleted
 * status to the database and also patches the matching view row. OnPreRenderComplete then sets the
 * status message, page counters, summary, column visibility and which selector checkboxes stay
 * enabled.
 */
using System;
using System.Collections.Generic;
using System.Linq;  
using System.Data;
using System.Data.SqlClient;
using System.Data.OleDb;
using System.Web;
using System.Web.Security;
using System.Web.UI; 
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;

using System.Drawing;

using Microsoft.VisualBasic;

using PSVCore;
using static OBTAVEL.Common.Engine;

namespace OBTAVEL.Web
{
    public partial class AlertLog : OBTAVEL.Web.PageBase4
    {
        /// <summary>
        /// Normalized filter bounds, recomputed in Page_Load and the date TextChanged handlers;
        /// OnPreRenderComplete compares them to report an inverted range.
        /// </summary>
        DateTime dtFromTime = DateTime.MinValue;
        DateTime dtToTime = DateTime.MinValue;

        /// <summary>
        /// Column positions in dgAlertEvent; cell and Columns lookups cast these to int, so the
        /// order must match the grid's column order and the header array in
        /// AssignHeaderTextToColumns.
        /// </summary>
        private enum DataGridColumnIndices : int
        {
            LogID,              // 0 
            AlertID,            // 1
            Address,            // 2
            Model,              // 3
            Detected,           // 4
            Updated,            // 5
            EventType,          // 6
            PrinterStatus,      // 7
            AlertStatus,        // 8
            Delete,             // 9
            PageCount,          // 10
            UpdateTime,         // 11
            WorkingHours,       // 12
            WorkingTime,        // 13
            PrinterStatusCode   // 14
        } ; 

        /// <summary>
        /// Alert filter taken from the AlertID query string on first load; on postbacks it stays 0
        /// until OnPreRenderComplete reads cboAlertList, and 0 keeps the AlertID column visible.
        /// </summary>
        private int iA_ID = 0;

        protected void Page_Load(object sender, EventArgs e)
        {

            try
            {

                PrintCalendarJS();
                ShowPageHeader(3721);
                lblDate.Text = StringName(DDK.SelectDate) + " (" + System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern + "):";
                        
                int iTempSelectedID = 0;
                int.TryParse(q("DeleteEventID"), out iTempSelectedID);

                // Emits the client function del(), which shows the localized delete confirmation
                // and returns true only when the user confirms.
                w("<script language='JavaScript'>" + Environment.NewLine);
                w("function del() {" + Environment.NewLine);
                w(" if (confirm('" + StringName(DDK.Deleteconfirmmessage) + "')){ " + Environment.NewLine);
                w("   return true;" + Environment.NewLine);
                w(" } else {" + Environment.NewLine);
                w("   return false;" + Environment.NewLine);    
                w("  }}" +Environment.NewLine);  
                w("</script>" + Environment.NewLine);

                // First load only: fill the printer and alert lists, offer page sizes 10, 20 and
                // all (value 0), set labels and check all three status boxes.
                if (!IsPostBack)
                {

                    FillAlertIDList();
                    FillPrinterList();
                    lblPageSize.Text = StringName(DDK.PSVpager_itemsperpage) + ":";
                    cboPageSize.Items.Add(new ListItem("10", "10"));
                    cboPageSize.Items.Add(new ListItem("20", "20"));
                    cboPageSize.Items.Add(new ListItem(StringName(DDK.Allpager_numofpages), "0"));

                    lblActiveAlerts.Text = StringName(DDK.Showeventsasbelow) + ":";
                    chkShowActiveAlerts.Text = StringName(DDK.Activealerts);
                    chkShowClearedAlerts.Text = StringName(DDK.Clearedalerts);
                    chkShowDeletedAlerts.Text = StringName(DDK.Deletedalerts);
                    chkShowUpdateTime.Text = StringName(DDK.Updatetime);
                    chkWorkingTime.Text = StringName(DDK.Workingtime);
                    lblPrinter.Text = StringName(DDK.PrintersView);
                    lblAlertID.Text = StringName(DDK.AlertID);
                    lblFromDate.Text = StringName(DDK.From);
                    lblToDate.Text = StringName(DDK.To);
                    btn_Apply.Text = StringName(DDK.Apply);

                    lnkWorkingHours.Text = "<a href='WorkingHours.aspx' target='_blank'>" + StringName(DDK.Workinghours) + "</a>";            
                    
                    chkShowActiveAlerts.Checked = true;
                    chkShowClearedAlerts.Checked = true;
                    chkShowDeletedAlerts.Checked = true;
                    // The grid's declared PageSize must be 10 or 20 so a matching item exists; an
                    // unmatched value makes the setter throw and the outer catch skips the rest of
                    // the setup.
                    cboPageSize.SelectedValue = this.dgAlertEvent.PageSize.ToString();

                    int.TryParse(q("AlertID"), out iA_ID);
                    // Value 0 matches the first item added by FillAlertIDList; a query-string ID
                    // absent from the list throws the same way.
                    cboAlertList.SelectedValue = iA_ID.ToString();
                    txtToDate.Text = string.Empty;
                    txtFromDate.Text = string.Empty;

                    // Refreshes the cache dependency so the first display reads the log from the
                    // database.
                    InvalidateDataSource();

                }
                
                // Runs on every request: an empty or unparsable box leaves DateTime.MinValue, and
                // GetFromDate/GetToDate decide what that becomes; the results are written back so
                // both boxes always show a short date.
                DateTime.TryParse(txtFromDate.Text, out dtFromTime);
                dtFromTime = AlertEventLogDS.GetFromDate(dtFromTime);

                DateTime.TryParse(txtToDate.Text, out dtToTime);
                dtToTime = AlertEventLogDS.GetToDate(dtToTime);

                txtFromDate.Text = dtFromTime.ToShortDateString();
                txtToDate.Text = dtToTime.ToShortDateString();

                // A nonzero size turns paging on with that size; 0 (all) leaves AllowPaging as it
                // is, which cboPageSize_SelectedIndexChanged sets to false.
                if (int.Parse(this.cboPageSize.SelectedValue) != 0)
                {
                    this.dgAlertEvent.AllowPaging = true;
                    this.dgAlertEvent.PageSize = int.Parse(cboPageSize.SelectedValue);
                }

            }
            catch (Exception ex)
            {
                // Errors are only traced; the page still renders with whatever setup completed.
                PSVCore.TraceUtil.InstanceLogTrace("Error on AlertLog.aspx:" + ex.Message);
                PSVCore.TraceUtil.InstanceLogTrace(ex.StackTrace);
            }

        }

        //Enforce the DS to reload from DB
        private void InvalidateDataSource()
        {
            // Removing and re-adding the CacheKeyDependency entry expires any data the
            // ObjectDataSource cached under that key, forcing its next Select to query again.
            Cache.Remove(dsAlertEvent.CacheKeyDependency);
            Cache[dsAlertEvent.CacheKeyDependency] = "Validated";

        }

        /// <summary>
        /// Finds the log row by ID in the data source's view and writes both the numeric Status and
        /// its enum name into AStatus, so the grid reflects the change; nothing happens if the view
        /// is null or the ID is absent.
        /// </summary>
        private void UpdateDSLogItemStatus(int nLogItemID, OBTAVEL.Common.AlertEventStatus eStatus)
        {               
            string sSortState;
            string sLogIdKey = "ID";
            string s;

            DataView oView = (DataView)this.dsAlertEvent.Select();

            if (oView != null)
            {
                sSortState = oView.Sort;
                // DataView.Find searches on the sort key, so the view is sorted by ID for the
                // lookup and the caller's sort is restored afterwards.
                oView.Sort = sLogIdKey;
                DataRowView oRow;

                int nRowIndex = oView.Find(nLogItemID);

                if (nRowIndex >= 0)
                {
                    oRow = oView[nRowIndex];
                    oRow["Status"] = eStatus;
                    
                    s = Enum.GetName(typeof(OBTAVEL.Common.AlertEventStatus), eStatus);
                    oRow["AStatus"] = s;
                }

                oView.Sort = sSortState;

            }

        }

        /// <summary>
        /// Same ID lookup as UpdateDSLogItemStatus; when the view is null or the ID is not found it
        /// returns Cleared, so OnPreRenderComplete disables that row's selector.
        /// </summary>
        private OBTAVEL.Common.AlertEventStatus GetDSLogItemStatus(int nLogItemID)
        {
            OBTAVEL.Common.AlertEventStatus eStatus = OBTAVEL.Common.AlertEventStatus.Cleared;
            string sSavedSortState;
            string sLogIdKey = "ID";

            DataView oView = (DataView)this.dsAlertEvent.Select();

            if (oView != null)
            {
                sSavedSortState = oView.Sort;
                oView.Sort = sLogIdKey;

                DataRowView oRow;
                int nRowIndex = oView.Find(nLogItemID);

                if (nRowIndex >= 0)
                {
                    oRow = oView[nRowIndex];
                    eStatus = (OBTAVEL.Common.AlertEventStatus)(oRow["Status"]);

                }

                oView.Sort = sSavedSortState;

            }

            return eStatus;

        }
       
        /// <summary>
        /// Returns the row's PrinterStatus, or -1 when the view is null or the ID is missing, which
        /// never equals iStatusInactive unless that constant is -1.
        /// </summary>
        private int GetDSLogItemPrinterStatus(int nLogItemID)
        {
            int nPrinterStatusBlack = -1;
            string sSortState;
            string sLogIdKey = "ID";

            DataView oView = (DataView)this.dsAlertEvent.Select();

            if (oView != null)
            {
                sSortState = oView.Sort;
                oView.Sort = sLogIdKey;
                DataRowView oRow;
                int nRowIndex = oView.Find(nLogItemID);
                if (nRowIndex >= 0)
                {
                    oRow = oView[nRowIndex];
                    nPrinterStatusBlack = (int)(oRow["PrinterStatus"]);
                }

                oView.Sort = sSortState;

            }

            return nPrinterStatusBlack;

        }

        /// <summary>
        /// Counts every row the data source returns, not just the current page; 0 when Select
        /// yields null.
        /// </summary>
        private int GetTotalRowCount()
        {
            DataView oView;            
            int nTotalCount = 0;

            oView = (DataView)this.dsAlertEvent.Select();

            if (oView != null)
            {
                nTotalCount = oView.Count;
            }

            return nTotalCount;

        }

        /// <summary>
        /// For each checked row whose first cell parses as an ID and whose status is not already
        /// Deleted: mark it deleted in the database, patch the view row, then uncheck and disable
        /// its box and show the Deleted name in the status cell. One database connection serves all
        /// rows and is disposed at the end.
        /// </summary>
        protected void btnDeleteAlerts_Click(object sender, System.EventArgs e)
        {
            try
            {
                string statusdescr = Enum.GetName(typeof(OBTAVEL.Common.AlertEventStatus), OBTAVEL.Common.AlertEventStatus.Deleted);

                using (var db = PSVCore.EditionOption.Current.GetPsvDatabase())
                {
                    foreach (GridViewRow grow in this.dgAlertEvent.Rows)
                    {
                        CheckBox chkelector;
                        chkelector = (CheckBox)grow.FindControl("cbAlertSelector");
                        if (chkelector != null)
                        {
                            if (chkelector.Checked)
                            {
                                string s = grow.Cells[(int)DataGridColumnIndices.LogID].Text;
                                int i;
                                if (int.TryParse(s, out i))
                                {
                                    var y = this.GetDSLogItemStatus(i);
                                    if (y != OBTAVEL.Common.AlertEventStatus.Deleted)
                                    {
                                        this.DeleteEvent(db, i);
                                        this.UpdateDSLogItemStatus(i, OBTAVEL.Common.AlertEventStatus.Deleted);
                                        chkelector.Checked = false;
                                        chkelector.Enabled = false;
                                        grow.Cells[(int)DataGridColumnIndices.AlertStatus].Text = statusdescr;
                                    }
                                }
                            }
                        }

                    }

                }

            }
            catch (Exception ex)
            {
                if (bDebug == true)
                    w(ex.Message);
            }

        }

        /// <summary>
        /// Checks every row's selector regardless of its status or enabled state.
        /// </summary>
        protected void btnSelectAll_Click(object sender, System.EventArgs e)
        {
            try
            {
                foreach (GridViewRow grow in this.dgAlertEvent.Rows)
                {
                    CheckBox chkelector;
                    chkelector = (CheckBox)grow.FindControl("cbAlertSelector");
                    if (chkelector != null)
                    {
                        {
                            chkelector.Checked = true;
                        }

                    }

                }

            }
            catch (Exception ex)
            {
                if (bDebug == true)
                    w(ex.Message);
            }

        }

        /// <summary>
        /// Checks rows whose printer status equals iStatusInactive; boxes already checked on other
        /// rows are left as they are.
        /// </summary>
        protected void btnSelectInactive_Click(object sender, System.EventArgs e)
        {
            try
            {
                foreach (GridViewRow grow in this.dgAlertEvent.Rows)
                {
                    int i;
                    string s = grow.Cells[(int)DataGridColumnIndices.LogID].Text;
                    if (int.TryParse(s, out i))
                    {
                        int iPrinterStatusBlack = this.GetDSLogItemPrinterStatus(i);
                        CheckBox chkelector;
                        chkelector = (CheckBox)grow.FindControl("cbAlertSelector");
                        if (iPrinterStatusBlack == OBTAVEL.Common.PSVPrinter.iStatusInactive)
                        {
                            if (chkelector != null)
                            {
                                chkelector.Checked = true;
                            }
                        }

                    }

                }

            }
            catch (Exception ex)
            {
                if (bDebug == true)
                    w(ex.Message);
            }

        }

        /// <summary>
        /// Sets Status to Deleted instead of removing the row, so it remains listable when deleted
        /// alerts are shown; errors are written out only in debug mode.
        /// </summary>
        private void DeleteEvent(PSVCore.ObtavelDatabase pdb, int iDeleteE_ID)
        {
            try
            {
                pdb.DotSql.Update.Tbl("AlertEventLog").Set.Fld("Status").EQ.Val((int)OBTAVEL.Common.AlertEventStatus.Deleted).Where.Fld("ID").EQ.Val(iDeleteE_ID).Exec();
            }

            catch (Exception ex)
            {
                if (bDebug == true)
                    w(ex.Message);
            }

        }

        private void FillPrinterList()
        {
            try
            {
                var q = GetPrinterList(0, true, true, true, 0, false, false, 0);
                foreach (Common.Engine.PrinterDropDown q_item in q)
                {
                    string k =string.Empty;
                    // Keys may hold comma-separated parts; only the text before the first comma
                    // becomes the list value, for example "12,3" gives "12".
                    if(q_item.m_strKey.Contains ( ","))
                    {
                    k = q_item.m_strKey.Split(new char[]{','})[0];
                    }
                    else {
                            k = q_item.m_strKey;
                    }
                    this.cboPrinterList.Items.Add(new ListItem(q_item.m_strValue, k));
                    
                }

            }
            catch (Exception ex)
            {
                if (bDebug == true)
                    w(ex.Message);
            }

        }

        private void FillAlertIDList()
        {
            try
            {
                // The first entry always has value 0, the value the query-string default and iA_ID
                // use.
                this.cboAlertList.Items.Add(new ListItem(StringName(3748), "0"));

                using (OBTAVEL.Common.PSVDB db = new OBTAVEL.Common.PSVDB())
                {
                    // Lists alerts whose State is not 1 or is null; each ID becomes both text and
                    // value of its entry.
                    var reader = db.db.DotSql.Select.Fld("A_ID").From.Tbl("Alert").Where.Fld("State").NE.Val(1).Or.Fld("State").Is.Null.GetReader();
                    while (reader.Read())
                    {
                        int id;
                        id = reader.GetInt32(0);
                        this.cboAlertList.Items.Add(id.ToString());
                    }

                }

            }
            catch (Exception ex)
            {
                if (bDebug == true)
                    w(ex.Message);
            }

        }

        protected override void OnPreRenderComplete(EventArgs e)
        {
            // Runs after data binding, so dgAlertEvent.Rows holds only the rows of the current
            // page.
            base.OnPreRenderComplete(e);

            // On postbacks iA_ID is still 0 here, so it is taken from the current alert selection.
            if (iA_ID == 0)
            {
                int.TryParse(this.cboAlertList.SelectedValue, out iA_ID);

            }

            // An inverted date range takes priority over the empty-result and summary messages.
            if (dtFromTime > dtToTime)
            {
                this.lblStatusMsg.Text = "<b>" + StringName(DDK.Invalidtimeframe) + "!</b>";
            }
            else if (dgAlertEvent.Rows.Count == 0)
            {
                this.lblStatusMsg.Text = "<b>" + StringName(DDK.NoMatchingEvents) + "!</b>";
                this.lblCurrentPageHeader.Visible = false;
            }
            else if (dgAlertEvent.Rows.Count > 0)
            {
                AssignHeaderTextToColumns();
                int iSelectedSize = 0;
                int.TryParse(cboPageSize.SelectedValue, out iSelectedSize);
                // Reused as the page number shown: 1 when all rows are displayed, otherwise
                // PageIndex + 1; for example PageIndex 2 shows "Page 3 of" PageCount.
                iSelectedSize = (iSelectedSize == 0 ? 1 : (dgAlertEvent.PageIndex + 1));
                lblCurrentPageHeader.Visible = true;
                lblCurrentPageHeader.Text = StringName(DDK.Page) + " " + iSelectedSize + @" " + StringName(DDK.Pageof) + @" " + dgAlertEvent.PageCount;
                lblCurrentPageFooter.Text = StringName(DDK.Page) + " " + iSelectedSize + @" " + StringName(DDK.Pageof) + @" " + dgAlertEvent.PageCount;
                lblSummary.Text = StringName(DDK.TotalNumberofevents) + @": " + GetTotalRowCount();
                
                // Both session averages are set outside this file and are appended only while the
                // update-time box is checked.
                if (chkShowUpdateTime.Checked && Session["AverageUpdateHours"] != null )
                    lblSummary.Text = lblSummary.Text + @"<br>" + StringName(DDK.NotAnsweredPromptForUniqueAlerts) + @": " + Session["AverageUpdateHours"].ToString() ;

                if (chkShowUpdateTime.Checked && Session["AverageWorkingHours"] != null)
                    lblSummary.Text = lblSummary.Text + @"<br>" + StringName(DDK.AverageWorkingHours) + @": " + Session["AverageWorkingHours"].ToString();

            }

                // The AlertID column is shown only when no single alert is filtered; optional time
                // columns follow their checkboxes, and the printer status code column is always
                // hidden.
                dgAlertEvent.Columns[(int)DataGridColumnIndices.AlertID].Visible = ( 0==iA_ID);
                dgAlertEvent.Columns[(int)DataGridColumnIndices.UpdateTime].Visible = (chkShowUpdateTime.Checked);
                dgAlertEvent.Columns[(int)DataGridColumnIndices.WorkingHours].Visible = (chkWorkingHours.Checked);
                dgAlertEvent.Columns[(int)DataGridColumnIndices.WorkingTime].Visible = (chkWorkingTime.Checked);
                         
                dgAlertEvent.Columns[(int)DataGridColumnIndices.PrinterStatusCode].Visible = false;

            // Only New or Acknowledged rows keep an enabled selector; this runs on every render,
            // so rows deleted earlier stay disabled.
            for (int k = 0; k < dgAlertEvent.Rows.Count; k++)
            {
                string sLogItemID = dgAlertEvent.Rows[k].Cells[(int)DataGridColumnIndices.LogID].Text;

                int nLogItemID;

                if (int.TryParse(sLogItemID, out nLogItemID))
                {
                    OBTAVEL.Common.AlertEventStatus eLogItemStatus = this.GetDSLogItemStatus(nLogItemID);

                    CheckBox chkElector;

                    chkElector = (CheckBox)dgAlertEvent.Rows[k].FindControl("cbAlertSelector");
                    if (chkElector != null)
                    {
                        chkElector.Enabled = ((eLogItemStatus == OBTAVEL.Common.AlertEventStatus.New) ||
                            (eLogItemStatus == OBTAVEL.Common.AlertEventStatus.Acknowledged));
                    }

                }

            }

            int nTotal = GetTotalRowCount();
        }

        private void AssignHeaderTextToColumns()
        {
            // Order must match DataGridColumnIndices; the loop writes positions 0 to 14, so the
            // grid needs at least 15 columns.
            string[] aColNames = new string[] 
            {
                StringName(DDK.EventID), 
                StringName(DDK.AlertIdTableHeader),
                StringName(DDK.IpAddress), 
                StringName(DDK.NewModel), 
                StringName(DDK.Detected), 
                StringName(DDK.Updated), 
                StringName(DDK.EventType), 
                StringName(DDK.Printerstatus), 
                StringName(DDK.AlertStatus), 
	            StringName(DDK.Delete), 
                 StringName(DDK.Pages ), 
                 StringName(DDK.Updatetime), 
                 StringName(DDK.Workinghours), 
                 StringName(DDK.Workingtime),
                  "PrinterStatus"
            }; 

            for (int i=0; i < aColNames.Length ; i++)
            {
                dgAlertEvent.Columns[i].HeaderText = aColNames[i];
            }

            dgAlertEvent.Columns[(int)DataGridColumnIndices.Delete].HeaderStyle.ForeColor = Color.Black;

        }

        /// <summary>
        /// Value 0 (all) turns paging off; any other value becomes the page size.
        /// </summary>
        protected void cboPageSize_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            int iSelectedSize = 0;
            int.TryParse(cboPageSize.SelectedValue, out iSelectedSize);
            if (iSelectedSize == 0)
            {
                this.dgAlertEvent.AllowPaging = false;

            }
            else
            {
                this.dgAlertEvent.AllowPaging = true;
                this.dgAlertEvent.PageSize = iSelectedSize;

            }

        }

        /// <summary>
        /// Page_Load has already normalized and written back the box, so this reparses that text
        /// and yields the same bound.
        /// </summary>
        protected void txtFromDate_TextChanged(object sender, System.EventArgs e)
        {
            DateTime.TryParse(txtFromDate.Text, out dtFromTime);
            dtFromTime = AlertEventLogDS.GetFromDate(dtFromTime);

        }

        /// <summary>
        /// Same as the from-date handler, using GetToDate for the upper bound.
        /// </summary>
        protected void txtToDate_TextChanged(object sender, System.EventArgs e)
        {
            DateTime.TryParse(txtToDate.Text, out dtToTime);
            dtToTime = AlertEventLogDS.GetToDate(dtToTime);

        }



    }

}
