/*
 * Lists print queues in a pageable grid filtered by site and agent. On the first request Page_Load
 * takes the agent from q and derives its remote site. It then fills the site, agent and page-size
 * lists and stamps the data source's cache key, while postbacks rely on view state. The grid's
 * rows come from a PrintQueueDS created in dsPrintQueue_ObjectCreating with the page's database
 * object, which OnUnload disposes. After binding, the pager text and the column captions,
 * including the edit command's text, are set.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Linq;

using PSVCore;
using System.Collections.Generic;
using OBTAVEL.Common;

namespace OBTAVEL.Web
{
	public class PrintQueue : PageBase4
	{
		/// <summary>
		/// Opened on every Page_Load, shared with the agent lookups and PrintQueueDS, and disposed
		/// in OnUnload.
		/// </summary>
		private PsvDatabase m_objPDB;
		private string m_strQueueNameForUpdate = string.Empty;
		protected HtmlForm form1;
		protected ObjectDataSource dsPrintQueue;
		protected Label lblSite;
		protected DropDownList cboSites;
		protected Label lblAgentSiteID;
		protected DropDownList cboAgentSite;
		protected Label lblStatus;
		protected CheckBox chkActiveOnly;
		protected Label lblPageSize;
		protected DropDownList cboPageSize;
		protected Literal lblStatusMsg;
		protected GridView dgPrintQueue;
		protected Literal lblSummary;

		protected void Page_Load(object sender, EventArgs e)
		{
			// 0 is the local site and stays so unless the agent's site is found.
			int iRS_ID = 0;
			ShowPageHeader((int)DDK.PrintQueue);
			// Attached on every request because handlers attached in code do not persist; it
			// supplies PrintQueueDS with the database object.
			this.dsPrintQueue.ObjectCreating += new ObjectDataSourceObjectEventHandler(this.dsPrintQueue_ObjectCreating);
			m_objPDB = EditionOption.Current.GetPsvDatabase();

			if (!IsPostBack)
			{
				int iAgentSite = -1;
				if (!string.IsNullOrEmpty(this.q("AgentSite")))
				{
					int.TryParse(this.q("AgentSite"), out iAgentSite);
				}
				// Only a positive agent ID is looked up; a null RS_ID on that agent maps to site
				// 0.
				if (iAgentSite > 0)
				{
					m_objPDB.DotSql.Select.Fld("RS_ID").From.Tbl("AgentSite").Where.Fld("ID").EQ.Val(iAgentSite).GetReader();
					if (m_objPDB.Read())
					{
						int? iRS_ID_param = m_objPDB.ReadIntN("RS_ID");
						iRS_ID = (iRS_ID_param == null ? 0 : (int)iRS_ID_param);
					}
				}

				PopulateSiteList(iRS_ID);
				PopulateAgentSiteList(iRS_ID, iAgentSite);
				// Expires cached results so the first binding queries fresh data.
				InvalidateDataSource();

				lblPageSize.Text = StringName(DDK.PageSize) + ":";
				cboPageSize.Items.Add(new ListItem("10", "10"));
				cboPageSize.Items.Add(new ListItem("20", "20"));
				// The "All" entry has value 0, which SetPageSizeForGrid reads as paging off.
				cboPageSize.Items.Add(new ListItem(StringName(DDK.All), "0"));

				lblAgentSiteID.Text = StringName(DDK.Agent) + ":";
				lblSite.Text = StringName(DDK.Remotesites) + ":";
				lblStatus.Text = StringName(DDK.show) + ":";			
				chkActiveOnly.Text = StringName(DDK.activeonly);
			}

			SetPageSizeForGrid();
		}
		
		/// <summary>
		/// Rebuilds the agents of one site after a blank entry valued -1, which is selected when -1
		/// is passed. Site 0 also lists agents with a null RS_ID, and agents without a computer
		/// name are skipped. Reads through m_objPDB.
		/// </summary>
		private void PopulateAgentSiteList(int iRS_ID, int iAgentSite)
		{
			this.cboAgentSite.Items.Clear();
			this.cboAgentSite.Items.Add(new ListItem(string.Empty, "-1"));
			DotSqlBuilder objDotSqlAgentSite = m_objPDB.DotSql.Select.Distinct
				.Fld("ID").CM.Fld("ComputerName")
				.From.Tbl("AgentSite").Where.Fld("RS_ID").EQ.Val(iRS_ID);
			if (iRS_ID == 0)
			{
				objDotSqlAgentSite = objDotSqlAgentSite.Or.Fld("RS_ID").Is.Null;
			}
			objDotSqlAgentSite.GetReader();
			while (m_objPDB.Read())
			{
				int iListItem = m_objPDB.ReadInt0("ID");
				string sListItem = m_objPDB.ReadStrE("ComputerName");
				if (!string.IsNullOrEmpty(sListItem))
				{
					this.cboAgentSite.Items.Add(new ListItem(sListItem, iListItem.ToString()));
				}
			}
			// SelectedValue must name an existing item. An agent absent from the rebuilt list
			// leaves the blank first entry selected.
			if (this.cboAgentSite.Items.FindByValue(iAgentSite.ToString()) != null)
			{
				this.cboAgentSite.SelectedValue = iAgentSite.ToString();
			}
		}
		/// <summary>
		/// Starts with the local site valued 0 and then adds every RemoteSite row, naming a
		/// nameless site by its ID. The list and its label are hidden when remote data is not
		/// accepted. Uses a separate database object disposed by the using block.
		/// </summary>
		private void PopulateSiteList(int iRS_ID)
		{
			bool bAcceptedDataFromRemoteSites = WebSelectRemoteSite.IsDataAcceptedFromRemoteSites();
			if (!bAcceptedDataFromRemoteSites)
			{
				this.cboSites.Visible = false;
				this.lblSite.Visible = false;
				return;
			}

			this.cboSites.Items.Clear();
			this.cboSites.Items.Add(new ListItem(StringName(DDK.LocalSite), "0"));

			using (PsvDatabase objPDB = EditionOption.Current.GetPsvDatabase())
			{
				objPDB.DotSql
					.Select.All
					.From.Tbl("RemoteSite").GetReader();

				while (objPDB.Read())
				{
					string sRemoteSiteName = objPDB.ReadStrE("Name");
					int iID = objPDB.ReadInt0("RS_ID");

					if (string.IsNullOrEmpty(sRemoteSiteName))
					{
						sRemoteSiteName = iID.ToString();
					}

					this.cboSites.Items.Add(new ListItem(sRemoteSiteName, iID.ToString()));
				}

				// An ID not in the list leaves the first, local entry selected.
				if (this.cboSites.Items.FindByValue(iRS_ID.ToString()) != null)
				{
					this.cboSites.SelectedValue = iRS_ID.ToString();
				}
			}
		}
		protected override void OnUnload(EventArgs e)
		{
			if (m_objPDB != null)
			{
				m_objPDB.Dispose();
				m_objPDB = null;
			}
			base.OnUnload(e);
		}
		/// <summary>
		/// 0 or an unparsable value disables paging; otherwise the grid pages by the chosen size.
		/// </summary>
		private void SetPageSizeForGrid()
		{
			int iPageSize = 0;
			int.TryParse(this.cboPageSize.SelectedValue, out iPageSize);
			if (iPageSize == 0)
			{
				this.dgPrintQueue.AllowPaging = false;
			}
			else
			{
				this.dgPrintQueue.AllowPaging = true;
				this.dgPrintQueue.PageSize = iPageSize;
			}
		}
		private void dsPrintQueue_ObjectCreating(object sender, ObjectDataSourceEventArgs e)
		{
			e.ObjectInstance = new PrintQueueDS(m_objPDB, iLanguageId);
		}
		protected void cboPageSize_SelectedIndexChanged(object sender, EventArgs e)
		{
			SetPageSizeForGrid();
		}
		/// <summary>
		/// Expires cached results and resets the agent list to the new site's agents with the blank
		/// entry selected.
		/// </summary>
		protected void cboSites_SelectedIndexChanged(object sender, EventArgs e)
		{
			InvalidateDataSource();

			int iRS_ID = 0;
			int.TryParse(this.cboSites.SelectedValue, out iRS_ID);

			PopulateAgentSiteList(iRS_ID, -1);
		}
		/// <summary>
		/// Removing the CacheKeyDependency entry expires any results cached against it, and putting
		/// it back gives the next cached result a key to depend on.
		/// </summary>
		private void InvalidateDataSource()
		{
			Cache.Remove(dsPrintQueue.CacheKeyDependency);
			Cache[dsPrintQueue.CacheKeyDependency] = "Validated";
		}

		/// <summary>
		/// Runs after binding; captions are set only when the grid has rows.
		/// </summary>
		protected override void OnPreRenderComplete(EventArgs e)
		{
			if (dgPrintQueue.Rows.Count > 0)
			{
				AssignHeaderTextToColumns();
			}
		}

		/// <summary>
		/// The first eleven columns get captions by position, so the grid's column order must
		/// follow this array. The last column is cast to CommandField, so the grid must end with
		/// one, and its edit link text becomes the ConfigQueue caption.
		/// </summary>
		private void AssignHeaderTextToColumns()
		{
			string[] arrCaptions = new string[] { 
						StringName(DDK.Agent)
						, StringName(DDK.UNC)
						, StringName(DDK.ip_address)
						, StringName(DDK.NetPQName)
						, StringName(DDK.NetSJName)
						, StringName(DDK.JobLimit)
						, StringName(DDK.AccessLogin)
						, StringName(DDK.Quota)
						, StringName(DDK.ipprinter)
						, StringName(DDK.port)
						, StringName(DDK.reservation)
			};

			for (int i = 0; i < arrCaptions.Length; i++)
			{
				dgPrintQueue.Columns[i].HeaderText = arrCaptions[i];
			}

			CommandField btn = (CommandField)dgPrintQueue.Columns[dgPrintQueue.Columns.Count - 1];
			btn.EditText = StringName(DDK.ConfigQueue);
		}

		/// <summary>
		/// Runs only with more than one page, so both pager rows exist. It writes "page X of Y"
		/// into each of them, hides First and Prev on the first page and hides Next and Last on the
		/// last page. Each pager template must contain the controls looked up here.
		/// </summary>
		protected void dgPrintQueue_DataBound(object sender, EventArgs e)
		{
			if (dgPrintQueue.Rows.Count > 0 && dgPrintQueue.PageCount > 1)
			{
				Label lblMessageTop = (Label)dgPrintQueue.TopPagerRow.Cells[0].FindControl("lblMessage");
				Label lblMessageBottom = (Label)dgPrintQueue.BottomPagerRow.Cells[0].FindControl("lblMessage");

				LinkButton btnFirstTop = (LinkButton)dgPrintQueue.TopPagerRow.Cells[0].FindControl("btnFirst");
				LinkButton btnFirstBottom = (LinkButton)dgPrintQueue.BottomPagerRow.Cells[0].FindControl("btnFirst");
				LinkButton btnPrevTop = (LinkButton)dgPrintQueue.TopPagerRow.Cells[0].FindControl("btnPrev");
				LinkButton btnPrevBottom = (LinkButton)dgPrintQueue.BottomPagerRow.Cells[0].FindControl("btnPrev");
				LinkButton btnNextTop = (LinkButton)dgPrintQueue.TopPagerRow.Cells[0].FindControl("btnNext");
				LinkButton btnNextBottom = (LinkButton)dgPrintQueue.BottomPagerRow.Cells[0].FindControl("btnNext");
				LinkButton btnLastTop = (LinkButton)dgPrintQueue.TopPagerRow.Cells[0].FindControl("btnLast");
				LinkButton btnLastBottom = (LinkButton)dgPrintQueue.BottomPagerRow.Cells[0].FindControl("btnLast");

				int pageIndex = dgPrintQueue.PageIndex + 1;
				string sPage = StringName(DDK.Page2) + " " + pageIndex.ToString() + " " + StringName(DDK.of) + " " + dgPrintQueue.PageCount.ToString();

				lblMessageTop.Text = sPage;
				lblMessageBottom.Text = sPage;

				//First top and bottom page
				if (dgPrintQueue.PageIndex == 0)
				{
					btnFirstBottom.Visible = false;
					btnFirstTop.Visible = false;
					btnPrevTop.Visible = false;
					btnPrevBottom.Visible = false;
				}

				// With 4 pages, PageIndex 3 is the last page and hides Next and Last.
				if (dgPrintQueue.PageIndex == dgPrintQueue.PageCount - 1)
				{
					btnNextBottom.Visible = false;
					btnNextTop.Visible = false;
					btnLastBottom.Visible = false;
					btnLastTop.Visible = false;
				}
			}
		}
	}
}
