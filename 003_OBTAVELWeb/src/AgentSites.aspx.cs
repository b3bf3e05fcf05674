/*
 * Shows a paged grid of device and site activity bound through the ObjectDataSource dsAgentSites.
 * On every request Page_Load opens a database connection, which the data source's ObjectCreating
 * handler passes into each AgentSitesDS it builds, and OnUnload disposes of it. The Apply button
 * and the first load invalidate the data source's cache dependency so the grid data is fetched
 * again. After binding, the pager rows get their page text and buttons; just before rendering, the
 * column headers are assigned or a no-records message is shown.
 */
#region Using Directives
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;

using OBTAVEL.Common;
using PSVCore;
#endregion

namespace OBTAVEL.Web
{
	public class AgentSites : PageBase4
	{
		#region Private Members
		/// <summary>
		/// Opened in Page_Load on every request and disposed in OnUnload. It must exist before data
		/// binding raises ObjectCreating.
		/// </summary>
		private PsvDatabase m_objPdb;
		#endregion

		protected System.Web.UI.HtmlControls.HtmlForm form1;
		protected System.Web.UI.WebControls.ObjectDataSource dsAgentSites;
		protected System.Web.UI.WebControls.Label LblSite;
		protected System.Web.UI.WebControls.DropDownList cboSites;
		protected System.Web.UI.WebControls.Label lblSearch;
		protected System.Web.UI.WebControls.TextBox txtSearch;
		protected System.Web.UI.WebControls.Label SearchFields;
		protected System.Web.UI.WebControls.Label lblActive;
		protected System.Web.UI.WebControls.Label lblLessThan;
		protected System.Web.UI.WebControls.TextBox txtDays;
		protected System.Web.UI.WebControls.Label lblDays;
		protected System.Web.UI.WebControls.DropDownList cboActivityFilter;
		protected System.Web.UI.WebControls.Label lblPageSize;
		protected System.Web.UI.WebControls.DropDownList cboPageSize;
		protected System.Web.UI.WebControls.Button btn_Apply;
		protected System.Web.UI.WebControls.Literal lblStatusMsg;
		protected System.Web.UI.WebControls.GridView dgAgentSites;
		protected System.Web.UI.WebControls.Literal lblSummary;


		#region Event Handlers
		protected void Page_Load(object sender, System.EventArgs e)
		{
			ShowPageHeader(DDK.Site_Activity_Per_Device);
			// Attached on every request, because event handlers added in code do not survive a
			// postback.
			dsAgentSites.ObjectCreating += new ObjectDataSourceObjectEventHandler(dsAgentSites_ObjectCreating);
			m_objPdb = EditionOption.Current.GetPsvDatabase();
			if (PsvConfig.LogsAndQuotaManagementEnabled)
			{
				string stitle = null;
				string scontent = null;
				GetString(DDK.Tip_Title_Device_Activity, ref stitle, ref scontent);
				// Each period gets a line break after it, e.g. "A. B." becomes "A.<br> B.<br>".
				scontent = scontent.Replace(".", ".<br>");
				this.w("<br><b>" + stitle + "</b><br>" + scontent);
			}

			if (!IsPostBack)
			{
				// Sets the cache dependency key on the first load so the data source has a
				// dependency entry from the start.
				InvalidateDataSource();
				lblPageSize.Text = StringName(DDK.Page_Size) + ":";
				cboPageSize.Items.Add(new ListItem("10", "10"));
				cboPageSize.Items.Add(new ListItem("20", "20"));
				// "all" has the value "0", which SetPageSizeForGrid treats as no paging.
				cboPageSize.Items.Add(new ListItem(StringName(DDK.all), "0"));
				cboActivityFilter.Items.Add(new ListItem(StringName(DDK.Active_or_Inactive), "0"));
				cboActivityFilter.Items.Add(new ListItem(StringName(DDK.Active), "1"));
				cboActivityFilter.Items.Add(new ListItem(StringName(DDK.Inactive), "2"));
				LocalizeLabels();
				PopulateSiteList();
			}
			// Applied on every request, so the grid always follows the page size currently
			// selected.
			SetPageSizeForGrid();
		}

		private void PopulateSiteList()
		{
			// The site list appears only when this site accepts data from remote sites. Its
			// entries are "0" for this site, then one entry per RemoteSite row keyed by RS_ID,
			// with the ID used as the text when the name is empty.
			if (!WebSelectRemoteSite.IsDataAcceptedFromRemoteSites())
			{
				cboSites.Visible = false;
				LblSite.Visible = false;
				return;
			}

			cboSites.Items.Clear();
			cboSites.Items.Add(new ListItem(StringName(DDK.This_Site), "0"));
			using (PsvDatabase pdb = EditionOption.Current.GetPsvDatabase())
			{
				pdb.DotSql.Select.All.From.Tbl("RemoteSite").GetReader();
				while (pdb.Read())
				{
					string sSite = pdb.ReadStrE("Name");
					int rs_ID = pdb.ReadInt0("RS_ID");
					if (string.IsNullOrEmpty(sSite))
					{
						sSite = rs_ID.ToString();
	}
					cboSites.Items.Add(new ListItem(sSite, rs_ID.ToString()));
				}
			}
		}

		protected override void OnUnload(EventArgs e)
		{
			if (m_objPdb != null)
			{
				m_objPdb.Dispose();
				m_objPdb = null;
			}
			base.OnUnload(e);
		}
		private void SetPageSizeForGrid()
		{
			int size = 0;
			// An unparsable value leaves size at 0, which also turns paging off.
			int.TryParse(cboPageSize.SelectedValue, out size);
			if (size == 0)
			{
				dgAgentSites.AllowPaging = false;
				return;
			}
			dgAgentSites.AllowPaging = true;
			dgAgentSites.PageSize = size;
		}
		#endregion


		#region Local Methods
        
		/// <summary>
		/// Localize labels.
		/// </summary>
		private void LocalizeLabels()
		{
			lblActive.Text = StringName(DDK.Status) + ":";
			lblLessThan.Text = StringName(DDK.Older_Than);
			lblDays.Text = StringName(DDK.Days);
			btn_Apply.Text = StringName(DDK.Apply);
			lblPageSize.Text = StringName(DDK.PageSize) + ":";
			lblSearch.Text = StringName(DDK.Search_for) + ":";
			LblSite.Text = StringName(DDK.Site) + ":";
		}

		protected void btn_Apply_Click(object sender, EventArgs e)
		{
			string sDays = this.txtDays.Text;
			int iDays = 0;
			// An empty days box is allowed. A non-integer value only shows a message and keeps the
			// current data.
			if (!string.IsNullOrEmpty(sDays) && !int.TryParse(sDays, out iDays))
			{
				this.lblStatusMsg.Text = this.StringName(DDK.NotValidPositiveNumber);
				return;
			}
			InvalidateDataSource();
		}

		protected override void OnPreRenderComplete(EventArgs e)
		{
			if (!PsvConfig.LogsAndQuotaManagementEnabled)
			{
				// The last grid column is hidden when logs and quota management is disabled.
				dgAgentSites.Columns[dgAgentSites.Columns.Count - 1].Visible = false;
				}
			// With no rows the headers are left as they are and only the no-records message is
			// shown.
			if (dgAgentSites.Rows.Count == 0)
			{
				this.lblStatusMsg.Text = "<b>" + StringName(DDK.No_Records_Found) + "!</b>";
				return;
			}
			else
			{
				this.AssignHeaderTextToColumns();
			}
		}

		private void AssignHeaderTextToColumns()
		{
			// Headers are assigned by position to the first eight columns. This order must match
			// the grid's column order, and the grid needs at least eight columns.
			string[] providedList = new string[]
			{ 
				StringName(DDK.Site_Name), 
				StringName(DDK.Last_Agent_Transactions),
				StringName(DDK.Last_Print_Transaction),
				StringName(DDK.Last_Scan_Download_Transaction),
				StringName(DDK.Inactive_For), 
				StringName(DDK.Status), 
				StringName(DDK.Version),
				StringName(DDK.Jobs_Stuck)
			};
			for (int i = 0; i < providedList.Length; i++)
			{
				dgAgentSites.Columns[i].HeaderText = providedList[i];
			}
		}
		#endregion


		#region AgentSitesDS Events


		/// <summary>
		/// Invalidates the cached data of the data source.
		/// </summary>
		private void InvalidateDataSource()
		{
			// Removing and re-adding the CacheKeyDependency entry expires any data the
			// ObjectDataSource cached against it. The stored text does not matter, but the key
			// must exist again so later caching has something to depend on.
			Cache.Remove(dsAgentSites.CacheKeyDependency);
			Cache[dsAgentSites.CacheKeyDependency] = "Validated";
		}

		/// <summary>
		/// Handles the ObjectCreating event of the dsAgentSites control.
		/// </summary>
		/// <param name="sender">The source of the event.</param>
		/// <param name="e">The <see cref="System.Web.UI.WebControls.ObjectDataSourceEventArgs"/> instance containing the event data.</param>
		private void dsAgentSites_ObjectCreating(object sender, ObjectDataSourceEventArgs e)
		{
			e.ObjectInstance = new OBTAVEL.Web.AgentSitesDS(m_objPdb, iLanguageId);
		}
		#endregion


		#region dgAgentSites Events

		protected void dgAgentSites_DataBound(object sender, EventArgs e)
		{
			// Runs only when there is more than one page. Both the top and bottom pager rows are
			// expected to contain lblMessage and the four navigation buttons.
			if (dgAgentSites.Rows.Count > 0 && dgAgentSites.PageCount > 1)
			{
				Label lblTopPage = (Label)dgAgentSites.TopPagerRow.Cells[0].FindControl("lblMessage");
				Label lblBottomPage = (Label)dgAgentSites.BottomPagerRow.Cells[0].FindControl("lblMessage");
				LinkButton lbtnFirstTop = (LinkButton)dgAgentSites.TopPagerRow.Cells[0].FindControl("btnFirst");
				LinkButton lbtnFirstBottom = (LinkButton)dgAgentSites.BottomPagerRow.Cells[0].FindControl("btnFirst");
				LinkButton lbtnPrevTop = (LinkButton)dgAgentSites.TopPagerRow.Cells[0].FindControl("btnPrev");
				LinkButton lbtnPrevBottom = (LinkButton)dgAgentSites.BottomPagerRow.Cells[0].FindControl("btnPrev");
				LinkButton lbtnNextTop = (LinkButton)dgAgentSites.TopPagerRow.Cells[0].FindControl("btnNext");
				LinkButton lbtnNextBottom = (LinkButton)dgAgentSites.BottomPagerRow.Cells[0].FindControl("btnNext");
				LinkButton lbtnLastTop = (LinkButton)dgAgentSites.TopPagerRow.Cells[0].FindControl("btnLast");
				LinkButton lbtnLastBottom = (LinkButton)dgAgentSites.BottomPagerRow.Cells[0].FindControl("btnLast");
				
				// PageIndex starts at zero, e.g. index 1 of 3 pages shows "page 2 of 3". The first
				// page hides First and Prev and the last page hides Next and Last, so with two
				// pages each page hides one pair.
				int currentPage = dgAgentSites.PageIndex + 1;
				string msg = StringName(DDK.page) + " " + currentPage.ToString() + " " + StringName(DDK.of) + " " + dgAgentSites.PageCount.ToString();
				lblTopPage.Text = msg;
				lblBottomPage.Text = msg;

				if (dgAgentSites.PageIndex == 0)
				{
					lbtnFirstTop.Visible = false;
					lbtnFirstBottom.Visible = false;
					lbtnPrevTop.Visible = false;
					lbtnPrevBottom.Visible = false;
				}
				if (dgAgentSites.PageIndex == dgAgentSites.PageCount - 1)
				{
					lbtnNextTop.Visible = false;
					lbtnNextBottom.Visible = false;
					lbtnLastTop.Visible = false;
					lbtnLastBottom.Visible = false;
				}
			}
		}
		#endregion

		protected void cboPageSize_SelectedIndexChanged(object sender, EventArgs e)
		{
			SetPageSizeForGrid();
		}
	}
}
