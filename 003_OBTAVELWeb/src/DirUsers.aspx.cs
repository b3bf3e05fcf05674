/*
 * Lists directory users in a grid, filtered by site, search text, status and recent printing
 * activity, with optional columns and paging. Page_Load opens one PsvDatabase per request into
 * m_objPdb, the ObjectCreating handler passes it to each DirUsersDS the data source builds, and
 * OnUnload disposes it. The data source caches its results; InvalidateDataSource resets the cache
 * key on first load and when Apply is clicked. DirUsersDS.GetDirUsers selects a site's users in
 * SQL, then filters and annotates rows in memory before the grid binds them.
 */
using System;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Linq;
using OBTAVEL.Common;
using OBTAVEL.Common.Database;
using OBTAVEL.Common.Database.Tables;
using System.Runtime.Remoting.Messaging;
using System.Collections.Generic;
using System.Security.Principal;
using static OBTAVEL.Common.Engine;
using PSVCore;
using PSVCore.Apps;
using OBTAVEL.Common.Accounting;
using DAMK = OBTAVEL.Common.Database.DataAccessMappingKeys.DataAccessMappingKey<OBTAVEL.Common.Database.DataAccessMappingKeys.DPF>;
using System.Configuration.Provider;
using System.Drawing;

namespace OBTAVEL.Web
{
    public partial class DirUsers : PageBase4
    {
        /// <summary>
        /// Connection shared with DirUsersDS for the length of one request; it is disposed in
        /// OnUnload, so data source objects holding it must not be used after the page unloads.
        /// </summary>
        PsvDatabase m_objPdb = null;

        protected void Page_Load(object sender, EventArgs e)
        {
            ShowPageHeader(4104);
            w("<p><a href=DataSync.aspx>" + SN(DDK.Data_Sync) + ": Import Users from Active Directory</a>");
            w(" | <a href=ExportImport.aspx?mode=ImportDirUsers>" + SN(DDK.ExportImport) + ": Import Users from CSV or XML file</a>");
            m_objPdb = EditionOption.Current.GetPsvDatabase();

            // Event handlers are not kept across requests, so the subscription is made on every
            // load, before the data source creates its object.
            dsDirUsers.ObjectCreating += new ObjectDataSourceObjectEventHandler(dsDirUsers_ObjectCreating);
            
            if (!IsPostBack)
            {
                InvalidateDataSource();
                PopulateSiteList();
                InvalidateDataSource();
            }

            // Column visibility and page size are recomputed on every request from the current
            // filter controls.
            ShowHideColumns();
            SetPageSizeForGrid();
        }

        protected override void OnUnload(EventArgs e)
        {
            base.OnUnload(e);
            if (m_objPdb != null)
            {
                m_objPdb.Dispose();
                m_objPdb = null;
            }
        }

        private void ShowHideColumns()
        {
            // Columns are matched by SortExpression rather than position, so reordering the grid's
            // columns keeps this working.
            for (int i = 0; i < dgDirUsers.Columns.Count; i++)
            {
                switch (dgDirUsers.Columns[i].SortExpression)
                {
                    case "StatusText":
                        // Status shows only for "-1". GetDirUsers keeps every status for a
                        // negative option but only one status for a non-negative option.
                        dgDirUsers.Columns[i].Visible = StatusFilterComboBox.SelectedValue == "-1" ? true : false;
                        break;
                    case "UserGroups":
                        dgDirUsers.Columns[i].Visible = ShowMemberOfCheckBox.Checked;
                        break;
                    case "Email":
                        dgDirUsers.Columns[i].Visible = ShowEmailCheckBox.Checked;
                        break;
                    case "QuotaMono":
                    case "QuotaColor":
                    case "QuotaScan":
                        dgDirUsers.Columns[i].Visible = ShowQuotaCheckBox.Checked;
                        break;
                    default:
                        break;
                }
            }
        }

        private void PopulateSiteList()
        {
            // When remote site data is not accepted, the site picker is hidden and left empty.
            if (WebSelectRemoteSite.IsDataAcceptedFromRemoteSites() == false)
            {
                cboSites.Visible = false;
                lblSite.Visible = false;
                return; //no point to populate all the sites
            }
            // "0" is the local site; GetDirUsers maps 0 to rows whose RS_ID is NULL or 0.
            cboSites.Items.Add(new ListItem(StringName(DDK.Local_Site), "0"));
            using (PsvDatabase db = EditionOption.Current.GetPsvDatabase())
            {

                db.DotSql.Select.All.From.Tbl(DAMK.RemoteSite.en).GetReader();
                while (db.Read())
                {
                    string siteName = db.ReadStrE(DAMK.RemoteSite.Name);
                    int id = db.ReadInt0(DAMK.RemoteSite.RS_ID);
                    if (String.IsNullOrEmpty(siteName))
                    {
                        // Unnamed sites are listed by their ID.
                        siteName = id.ToString(); 
                    }
                    cboSites.Items.Add(new ListItem(siteName, id.ToString()));
                }
            }
        }

        private void SetPageSizeForGrid()
        {
            // A value of 0, or text that does not parse, turns paging off to show all rows; any
            // other value becomes the page size.
            int iPageSize = 0;
            int.TryParse(cboPageSize.SelectedValue, out iPageSize);
            if (iPageSize == 0)
            {
                dgDirUsers.AllowPaging = false;
                return;
            }
            dgDirUsers.AllowPaging = true;
            dgDirUsers.PageSize = iPageSize;
        }

        protected void btn_Apply_Click(object sender, EventArgs e)
        {
            InvalidateDataSource();
        }

        private void InvalidateDataSource()
        {
            // Only the presence of this key matters to the cache dependency, not the text stored
            // under it.
            Cache.Remove(dsDirUsers.CacheKeyDependency);
            Cache[dsDirUsers.CacheKeyDependency] = "DirUsers";
        }

        private void dsDirUsers_ObjectCreating(object sender, ObjectDataSourceEventArgs e)
        {
            // Without an instance set here, ObjectDataSource would need a parameterless
            // constructor; this passes the shared connection and the language instead.
            e.ObjectInstance = new DirUsersDS(m_objPdb, iLanguageId);
        }

        protected void cboPageSize_SelectedIndexChanged(object sender, EventArgs e)
        {
            SetPageSizeForGrid();
        }

        protected void dgDirUsers_DataBound(object sender, EventArgs e)
        {
            // The custom pager is filled only when there is data and more than one page.
            if (dgDirUsers.Rows.Count > 0)
            {
                if (dgDirUsers.PageCount > 1)
                {
                    // Requires both pager rows to contain controls with these IDs, since the
                    // results are cast and used without checks.
                    Label topLabel = (Label)dgDirUsers.TopPagerRow.Cells[0].FindControl("lblMessage");
                    Label bottomLabel = (Label)dgDirUsers.BottomPagerRow.Cells[0].FindControl("lblMessage");

                    LinkButton tbtnFirst = (LinkButton)dgDirUsers.TopPagerRow.Cells[0].FindControl("btnFirst");
                    LinkButton bbtnFirst = (LinkButton)dgDirUsers.BottomPagerRow.Cells[0].FindControl("btnFirst");
                    LinkButton tbtnPrev = (LinkButton)dgDirUsers.TopPagerRow.Cells[0].FindControl("btnPrev");
                    LinkButton bbtnPrev = (LinkButton)dgDirUsers.BottomPagerRow.Cells[0].FindControl("btnPrev");
                    LinkButton tbtnNext = (LinkButton)dgDirUsers.TopPagerRow.Cells[0].FindControl("btnNext");
                    LinkButton bbtnNext = (LinkButton)dgDirUsers.BottomPagerRow.Cells[0].FindControl("btnNext");
                    LinkButton tbtnLast = (LinkButton)dgDirUsers.TopPagerRow.Cells[0].FindControl("btnLast");
                    LinkButton bbtnLast = (LinkButton)dgDirUsers.BottomPagerRow.Cells[0].FindControl("btnLast");

                    // PageIndex is 0-based, so the first page reads "Page 1 of N".
                    int pageid = dgDirUsers.PageIndex + 1;
                    string paginginfo = StringName(DDK.Page) + " " + pageid + " " + StringName(DDK.of) + " " + dgDirUsers.PageCount;
                    topLabel.Text = paginginfo;
                    bottomLabel.Text = paginginfo;

                    //If you are in first page hide the first and previous buttton
                    if (dgDirUsers.PageIndex == 0)
                    {
                        // On the first page there is nothing before it, so First and Prev are
                        // hidden in both pagers.
                        bbtnFirst.Visible = false;
                        tbtnFirst.Visible = false;
                        bbtnPrev.Visible = false;
                        tbtnPrev.Visible = false;
                    }

                    //If you are in last page hide the next and last button
                    if (dgDirUsers.PageIndex == (dgDirUsers.PageCount - 1))
                    {
                        // On the last page Next and Last are hidden; with two pages each page
                        // hides one pair.
                        bbtnNext.Visible = false;
                        tbtnNext.Visible = false;
                        bbtnLast.Visible = false;
                        tbtnLast.Visible = false;
                    }
                }
            }
        }

        protected void AddUserButton_Click(object sender, EventArgs e)
        {
            Response.Redirect("DirUserEdit.aspx");
        }
    }

    class DirUsersDS
    {
        PsvDatabase m_objPdb = null;
        int m_iLanguageId = 0;

        /// <summary>
        /// Keeps the caller's connection without owning it; the page disposes it.
        /// </summary>
        public DirUsersDS(PsvDatabase objPdb, int languageId)
        {
            m_objPdb = objPdb;
            m_iLanguageId = languageId;
        }

        /// <summary>
        /// Empty searchText skips the search, a negative iStatusOptionSelected keeps all statuses,
        /// recentActivityDays is used only when filterOnRecentActivity is set, and an iRS_ID of 0
        /// selects the local site.
        /// </summary>
        public DataTable GetDirUsers(string searchText, 
                                     int iStatusOptionSelected,
                                     bool filterOnRecentActivity,
                                     int recentActivityDays,
                                     int iRS_ID)
        {
            DataSet ds = new DataSet();

            // exclude the user "", it's the default account for the 'everyone' group
            DotSqlBuilder dotSql = m_objPdb.DotSql.Select.All.From.Tbl(DAMK.DirUser.en).Where.Fld(DAMK.DirUser.UserName).NE.Val("");
            if (iRS_ID != 0)
            {
                dotSql.And.Fld(DAMK.DirUser.RS_ID).EQ.Val(iRS_ID);
            }
            else
            {
                // Local-site users are stored with RS_ID NULL or 0, so both are matched.
                dotSql.And.LP.Fld(DAMK.DirUser.RS_ID).Is.Null.Or.Fld(DAMK.DirUser.RS_ID).EQ.Val(0).RP.AddSql("");
            }

            dotSql.Fill(ds);

            // Display columns filled per row below.
            ds.Tables[0].Columns.Add("Days since");
            ds.Tables[0].Columns.Add("Recent Activity");
            ds.Tables[0].Columns.Add("StatusText");
            ds.Tables[0].Columns.Add("Configured");
            ds.Tables[0].Columns.Add("ConfiguredColor", typeof(System.Drawing.Color));
            ds.Tables[0].Columns.Add("ConfiguredText");

            // Iterates backwards so that removing rows does not skip any unvisited rows.
            for (int i = ds.Tables[0].Rows.Count - 1; i >= 0; i--)
            {
                DataRow rw = ds.Tables[0].Rows[i];

                // DBNull returned for RS_ID , so, make this 0
                if (rw["RS_ID"] is DBNull)
                {
                    // Makes local-site rows uniformly 0.
                    rw["RS_ID"] = 0;
                }

                // implement simple search
                bool bIsNotSearchTextFilteredOut = true;
                // Case-insensitive substring match on user name, domain, name or groups, skipping
                // NULL fields; e.g. "sal" matches groups text containing "Sales".
                if (!String.IsNullOrEmpty(searchText))
                {
                    bIsNotSearchTextFilteredOut = (!(rw["UserName"] is DBNull) && ((string)rw["UserName"]).IndexOf(searchText, StringComparison.CurrentCultureIgnoreCase) >= 0)
                             || (!(rw["NTDomainName"] is DBNull) && ((string)rw["NTDomainName"]).IndexOf(searchText, StringComparison.CurrentCultureIgnoreCase) >= 0)
                             || (!(rw["Name"] is DBNull) && ((string)rw["Name"]).IndexOf(searchText, StringComparison.CurrentCultureIgnoreCase) >= 0)
                             || (!(rw["UserGroups"] is DBNull) && ((string)rw["UserGroups"]).IndexOf(searchText, StringComparison.CurrentCultureIgnoreCase) >= 0);
                }
                if (bIsNotSearchTextFilteredOut == false)
                {
                    ds.Tables[0].Rows.Remove(rw);
                    continue;
                }

                // fill in status
                int userStatus = ((rw["Status"] is DBNull) ? 0 : (int)rw["Status"]);
                // A NULL status counts as 0 when compared with the selected option.
                if (iStatusOptionSelected >= 0) // i.e. not "-- All --"
                {
                    if (userStatus != iStatusOptionSelected)
                    {
                        ds.Tables[0].Rows.Remove(rw);
                        continue;
                    }
                }

                bool bIsAfterRecentActivityCutoffTime = false;
                bool bIsFilteredOutByRecentActivity = false;

                DateTime lastPrintDateTime = DateTime.MinValue;

                // If there is no last print date, we set the value to NULL.
                // So, WHERE <whatever> >= NULL, will always be false and we will ignore it.
                int? iDaysSinceLastJob = null;

                // Whole days since the last print, rounded down: 36 hours gives 1. With no last
                // print the value stays null, so the user never counts as recent.
                if (!(rw["LastPrinting"] is DBNull))
                {
                    lastPrintDateTime = (DateTime)(rw["LastPrinting"]);
                    TimeSpan timeSpan = (DateTime.Now - lastPrintDateTime);
                    iDaysSinceLastJob = timeSpan.Days;
                }


                // Recent means at most recentActivityDays: with 30, a user idle 30 days is recent
                // and one idle 31 days is not.
                bIsAfterRecentActivityCutoffTime = iDaysSinceLastJob != null && iDaysSinceLastJob <= recentActivityDays;
                rw["Days Since"] = (iDaysSinceLastJob == null ? String.Empty : iDaysSinceLastJob.ToString());
                if (bIsAfterRecentActivityCutoffTime)
                {
                    rw["Recent Activity"] = PsvConfig.StringName(526 /*"Yes"*/, m_iLanguageId);
                }
                else
                {
                    rw["Recent Activity"] = PsvConfig.StringName(527 /*"No"*/, m_iLanguageId);
                }

                // Only enabled and disabled get a StatusText; any other value leaves it empty.
                DirUser.UserStatus iUserStatus = (DirUser.UserStatus)(rw["Status"] is DBNull ? 0 : rw["Status"]);
                if (iUserStatus == DirUser.UserStatus.enabled)
                {
                    rw["StatusText"] = PsvConfig.StringName(4508 /*"enabled"*/, m_iLanguageId);
                }
                else if (iUserStatus == DirUser.UserStatus.disabled)
                {
                    rw["StatusText"] = PsvConfig.StringName(4021 /*"disabled"*/, m_iLanguageId);
                }

                // Configured means a non-empty AccountNum. Red marks enabled or other non-disabled
                // users that are not configured; disabled users stay black either way.
                bool bIsConfigured = (!(rw["AccountNum"] is DBNull) && ((string)rw["AccountNum"]).Length > 0);
                rw["ConfiguredColor"] = (bIsConfigured || iUserStatus == DirUser.UserStatus.disabled ? Color.Black : Color.Red);
                rw["ConfiguredText"] = PsvConfig.StringName(bIsConfigured ? 526 /*"Yes"*/ : 527 /*"No"*/, m_iLanguageId);

                // chk for recent activity
                if (filterOnRecentActivity && bIsAfterRecentActivityCutoffTime == false)
                {
                    // The activity filter is applied after annotation; it only removes rows and
                    // changes no values in the rows that stay.
                    bIsFilteredOutByRecentActivity = true;
                }

                if (bIsFilteredOutByRecentActivity)
                {
                    ds.Tables[0].Rows.Remove(rw);
                }
            }
            return ds.Tables[0];
        }
    }
}
