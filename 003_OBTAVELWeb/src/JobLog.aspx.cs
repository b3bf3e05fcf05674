/*
 * Shows a filterable, pageable print job log in a grid. On the first request Page_Load turns the
 * values from q into a remote site, agent, date range, print queue list and search text. It then
 * fills the site and agent drop-downs and stamps the data source's cache key, while postbacks keep
 * those controls from view state. The grid's rows come from a JobLogDS created in
 * dsJobLog_ObjectCreating around the page's database object m_objPDB, which stays open until
 * OnUnload disposes it. After binding, dgJobLog_DataBound writes the pager text, and
 * OnPreRenderComplete reports bad dates or empty results and sets the column captions.
 */
using System;
using System.Collections;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;

using PSVCore;
using OBTAVEL.Common;
using OBTAVEL.Common.Accounting;

namespace OBTAVEL.Web
{
	public class JobLog : PageBase4{
		/// <summary>
		/// Opened at each Page_Load and shared by the agent and site lookups and by the JobLogDS
		/// instance; disposed in OnUnload, so nothing may use it after the page unloads.
		/// </summary>
		private PsvDatabase m_objPDB;
		/// <summary>
		/// Remote site resolved on the first request; 0 stands for the local site and is the value
		/// when nothing resolves.
		/// </summary>
		private int iRS_ID;
		protected HtmlForm form1;
		protected ObjectDataSource dsJobLog;
		protected Label lblSite;
		protected DropDownList cboSites;
		protected Label lblAgentSiteID;
		protected DropDownList cboAgentSite;
		protected Label lblDate;
		protected Label lblFromDate;
		protected TextBox txtFromDate;
		protected Label lblToDate;
		protected TextBox txtToDate;
		protected Label lblSearch;
		protected TextBox txtSearch;
		protected Label SearchFields;
		protected Label lblShow;
		protected CheckBox chkShowColor;
		protected CheckBox chkShowMono;
		protected CheckBox chkShowOthers;
		protected CheckBox chkShowOtherPort;
		protected LinkButton lblPrinterConfiguration;
		protected Label lblPageSize;
		protected DropDownList cboPageSize;
		protected Button btn_Apply;
		protected Literal lblStatusMsg;
		protected GridView dgJobLog;
		protected Literal lblSummary;

		/// <summary>
		/// Sets captions for labels, check boxes and the apply button from StringName keys. Called
		/// only on the first request; later requests keep the texts from view state.
		/// </summary>
		private void LocalizeLabels()
		{
			lblAgentSiteID.Text = StringName(DDK.Agent) + ":";

			lblDate.Text = StringName(DDK.Date) + ":";
			lblFromDate.Text = StringName(DDK.From) + ":";
			lblToDate.Text = StringName(DDK.To) + ":";
			btn_Apply.Text = StringName(DDK.Apply);

			lblPageSize.Text = StringName(DDK.PageSize_JobLog) + ":";

			lblSearch.Text = StringName(DDK.Search) + ":";
			SearchFields.Text = " (" + StringName(DDK.SearchFields_JobLog) + ")";

			lblShow.Text = StringName(DDK.show) + ":";

			chkShowColor.Text = StringName(DDK.Color);
			chkShowMono.Text = StringName(DDK.Mono);
			chkShowOthers.Text = StringName(DDK.UnmapPrinter);
			chkShowOtherPort.Text = StringName(DDK.MapPrinter);

			lblPrinterConfiguration.Text = StringName(DDK.configureprinters);

			lblSite.Text = StringName(DDK.Remotesites) + ":";		
		}
		protected void Page_Load(object sender, EventArgs e)
		{		
			PrintCalendarJS();
			ShowPageHeader((int)DDK.joblog);
			// Attached on every request, postbacks included, because handlers attached in code do
			// not survive between requests; without it the data source would try to build JobLogDS
			// itself, and JobLogDS has no parameterless constructor.
			this.dsJobLog.ObjectCreating += new ObjectDataSourceObjectEventHandler(this.dsJobLog_ObjectCreating);
			m_objPDB = EditionOption.Current.GetPsvDatabase();
			string strPrintQueues = string.Empty;

			if (!IsPostBack)
			{
				if (!string.IsNullOrEmpty(q("RemoteSite")))
				{
					Int32.TryParse(q("RemoteSite"), out iRS_ID);
				}

				if (!string.IsNullOrEmpty(q("PrintQueue")))
				{
					strPrintQueues = q("PrintQueue");
				}
				// The queue list is handed to the data source as a fixed select parameter; an
				// empty string means no queue filter in JobLogDS.
				this.dsJobLog.SelectParameters.Add("strPrintQueues", TypeCode.String, strPrintQueues);

				// Only the first queue in the comma list decides the site: for "12,15" the RS_ID
				// of queue 12 is read, and a null RS_ID gives 0.
				if (!string.IsNullOrEmpty(strPrintQueues))
				{
					string[] sPrintQueues = strPrintQueues.Split(',');
					if (sPrintQueues.Length > 0 )
					{
						string sPrintQueueId = sPrintQueues[0];
						int iPrintQueueId = 0;
						if (int.TryParse(sPrintQueueId, out iPrintQueueId))
						{
							m_objPDB.DotSql.Select.Fld("RS_ID").From.Tbl("PrintQueue").Where.Fld("ID").EQ.Val(iPrintQueueId).GetReader();
							if (m_objPDB.Read())
							{
								int? iRS_ID_param = m_objPDB.ReadIntN("RS_ID");
								iRS_ID = (iRS_ID_param == null ? 0 : (int)iRS_ID_param);
							}
						}
					}
				}

				// -1 means no agent and also matches the blank first entry of the agent list. A
				// positive agent ID overrides any site taken from the queue, since its RS_ID is
				// read last.
				int iAgentSite = -1;
				if (!string.IsNullOrEmpty(this.q("AgentSiteID")))
				{
					int.TryParse(this.q("AgentSiteID"), out iAgentSite);
				}

				if (iAgentSite > 0)
				{
					m_objPDB.DotSql.Select.Fld("RS_ID").From.Tbl("AgentSite").Where.Fld("ID").EQ.Val(iAgentSite).GetReader();
					if (m_objPDB.Read())
					{
						int? iRS_ID_param = m_objPDB.ReadIntN("RS_ID");
						iRS_ID = (iRS_ID_param == null ? 0 : (int)iRS_ID_param);
					}
				}

				// Both lists take the resolved site, so the agent list only offers agents of the
				// selected site.
				PopulateSiteList(iRS_ID);
				PopulateAgentSiteList(iRS_ID, iAgentSite);
				
				DateTime dtFromDate = DateTime.MinValue;
				if (!string.IsNullOrEmpty(this.q("FromDate")))
				{
					DateTime.TryParse(this.q("FromDate"), out dtFromDate);
				}

				DateTime dtToDate = DateTime.MinValue;
				if (!string.IsNullOrEmpty(this.q("ToDate")))
				{
					DateTime.TryParse(this.q("ToDate"), out dtToDate);
				}

				// Missing or unparsable dates fall back to the first day of the current month for
				// the start and to Engine.GetDateS() for the end.
				txtFromDate.Text = (dtFromDate == DateTime.MinValue) ? new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1).ToShortDateString() : dtFromDate.ToShortDateString();
				txtToDate.Text = (dtToDate == DateTime.MinValue) ? Engine.GetDateS() : dtToDate.ToShortDateString();
				// Expires cached results so the first binding queries with the initial filter.
				InvalidateDataSource();

				// LocalizeLabels runs afterwards and replaces this caption with the
				// PageSize_JobLog text.
				lblPageSize.Text = StringName(DDK.PageSize) + ":";
				cboPageSize.Items.Add(new ListItem("10", "10"));
				cboPageSize.Items.Add(new ListItem("20", "20"));
				// The "All" entry has value 0, which SetPageSizeForGrid reads as paging off.
				cboPageSize.Items.Add(new ListItem(StringName(DDK.All), "0"));

				LocalizeLabels();

				string sUser = string.Empty;
				if (!string.IsNullOrEmpty(q("UserName")))
				{
					sUser = q("UserName");
					txtSearch.Text = sUser;
				}


				// Color and mono jobs are shown by default.
				chkShowColor.Checked = true;
				chkShowMono.Checked = true;
			}

			// Runs on every request so the grid's paging follows the current page-size choice
			// before binding.
			SetPageSizeForGrid();		
		}
		/// <summary>
		/// Rebuilds the agent drop-down for one site. A blank entry valued -1 comes first, so
		/// passing -1 selects it. Site 0 also takes agents whose RS_ID is null, matching how
		/// JobLogDS treats site 0. Agents without a computer name are left out. Reads through
		/// m_objPDB's current reader.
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
			// SelectedValue must match an existing item. An agent ID that is not in the rebuilt
			// list leaves the default selection.
			if (this.cboAgentSite.Items.FindByValue(iAgentSite.ToString()) != null)
			{
				this.cboAgentSite.SelectedValue = iAgentSite.ToString();
			}
		}
		/// <summary>
		/// Fills the site drop-down with a local entry valued 0 and then every RemoteSite row,
		/// naming a nameless site by its ID, so a site 7 without a name shows as "7". When remote
		/// data is not accepted, the list and its label are hidden and left unfilled. Uses its own
		/// database object, disposed when the using block ends.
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

			using(PsvDatabase objPDB = EditionOption.Current.GetPsvDatabase())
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
		/// <summary>
		/// A size of 0, or a value that does not parse, turns paging off and shows all rows; 10 or
		/// 20 page the grid by that size.
		/// </summary>
		private void SetPageSizeForGrid()
		{
			int iPageSize = 0;
			int.TryParse(this.cboPageSize.SelectedValue, out iPageSize);
			if (iPageSize == 0)
			{
				this.dgJobLog.AllowPaging = false;
			}
			else
			{
				this.dgJobLog.AllowPaging = true;
				this.dgJobLog.PageSize = iPageSize;
			}
		}
		/// <summary>
		/// Disposes the shared database object once the page, including its data binding, is done.
		/// </summary>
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
		/// Gives the data source a JobLogDS that runs on the page's open database object and in the
		/// page's language.
		/// </summary>
		private void dsJobLog_ObjectCreating(object sender, ObjectDataSourceEventArgs e)
		{	
			e.ObjectInstance = new JobLogDS(m_objPDB, iLanguageId);
		}
		/// <summary>
		/// Apply only expires the cached results, so the next binding queries again with the
		/// current filter values.
		/// </summary>
		protected void btn_Apply_Click(object sender, EventArgs e)
		{
			InvalidateDataSource();
		}
		protected void cboPageSize_SelectedIndexChanged(object sender, EventArgs e)
		{
			SetPageSizeForGrid();
		}
		/// <summary>
		/// Runs after data binding. A start date later than the end date takes precedence over the
		/// no-data message. Unparsable dates both become DateTime.MinValue, so they compare equal
		/// and pass. Captions are set only when rows exist.
		/// </summary>
		protected override void OnPreRenderComplete(EventArgs e)
		{
			DateTime dFrom = DateTime.MinValue; DateTime dTo = DateTime.MinValue;
			DateTime.TryParse(txtFromDate.Text, out dFrom);
			DateTime.TryParse(txtToDate.Text, out dTo);
			if (dFrom > dTo)
			{
				lblStatusMsg.Text = "<b>" + StringName(DDK.date_mustbe_less_than) + "!</b>";
				return;
			}

			if (dgJobLog.Rows.Count == 0)
			{
				lblStatusMsg.Text = "<b>" + StringName(DDK.NoData) + "!</b>";
				return;
			}

			if (dgJobLog.Rows.Count > 0)
			{
				AssignHeaderTextToColumns();
			}
		}

		/// <summary>
		/// Writes "page X of Y" into both pager rows and hides navigation at either end: PageIndex
		/// 0 of 3 pages shows 1 of 3 and hides First and Prev. Runs only when there is more than
		/// one page, so the pager rows exist. Each pager template must contain lblMessage,
		/// btnFirst, btnPrev, btnNext and btnLast, or a cast or dereference fails.
		/// </summary>
		protected void dgJobLog_DataBound(object sender, EventArgs e)
		{
			if (dgJobLog.Rows.Count > 0 && dgJobLog.PageCount > 1)
			{
				Label lblMessageTop = (Label)dgJobLog.TopPagerRow.Cells[0].FindControl("lblMessage");
				Label lblMessageBottom = (Label)dgJobLog.BottomPagerRow.Cells[0].FindControl("lblMessage");

				LinkButton btnFirstTop = (LinkButton)dgJobLog.TopPagerRow.Cells[0].FindControl("btnFirst");
				LinkButton btnFirstBottom = (LinkButton)dgJobLog.BottomPagerRow.Cells[0].FindControl("btnFirst");
				LinkButton btnPrevTop = (LinkButton)dgJobLog.TopPagerRow.Cells[0].FindControl("btnPrev");
				LinkButton btnPrevBottom = (LinkButton)dgJobLog.BottomPagerRow.Cells[0].FindControl("btnPrev");
				LinkButton btnNextTop = (LinkButton)dgJobLog.TopPagerRow.Cells[0].FindControl("btnNext");
				LinkButton btnNextBottom = (LinkButton)dgJobLog.BottomPagerRow.Cells[0].FindControl("btnNext");
				LinkButton btnLastTop = (LinkButton)dgJobLog.TopPagerRow.Cells[0].FindControl("btnLast");
				LinkButton btnLastBottom = (LinkButton)dgJobLog.BottomPagerRow.Cells[0].FindControl("btnLast");

				int pageIndex = dgJobLog.PageIndex + 1;
				string sPage = StringName(DDK.Page2) + " " + pageIndex.ToString() + " " + StringName(DDK.of) + " " + dgJobLog.PageCount.ToString();

				lblMessageTop.Text = sPage;
				lblMessageBottom.Text = sPage;

				//First top and bottom page
				if (dgJobLog.PageIndex == 0)
				{
					btnFirstBottom.Visible = false;
					btnFirstTop.Visible = false;
					btnPrevTop.Visible = false;
					btnPrevBottom.Visible = false;
				}

				// With 3 pages, PageIndex 2 is the last page and hides Next and Last.
				if (dgJobLog.PageIndex == dgJobLog.PageCount - 1)
				{
					btnNextBottom.Visible = false;
					btnNextTop.Visible = false;
					btnLastBottom.Visible = false;
					btnLastTop.Visible = false;
				}
			}
		}

		/// <summary>
		/// Captions go to the first twelve grid columns by position, so the column order must
		/// follow this array and the grid needs at least twelve columns.
		/// </summary>
		private void AssignHeaderTextToColumns()
		{
			string[] arrCaptions = new string[] { 
						StringName(DDK.Agent)
						, StringName(DDK.DateTime)
						, StringName(DDK.User)
						, StringName(DDK.Job)
						, StringName(DDK.Document)
						, StringName(DDK.Department)
						, StringName(DDK.Queue)
						, StringName(DDK.ip_address)
						, StringName(DDK.Driver)
						, StringName(DDK.Port)
						, StringName(DDK.Size)
						, StringName(DDK.Pages_JobLog)
			};

			for (int i = 0; i < arrCaptions.Length; i++)
			{
				dgJobLog.Columns[i].HeaderText = arrCaptions[i];
			}
		}
		/// <summary>
		/// Removes and re-adds the entry named by CacheKeyDependency. Removing it expires any
		/// results cached against it, and re-adding it gives the next cached result a key to depend
		/// on.
		/// </summary>
		private void InvalidateDataSource()
		{
			Cache.Remove(dsJobLog.CacheKeyDependency);
			Cache[dsJobLog.CacheKeyDependency] = "Validated";
		}
		/// <summary>
		/// Changing site expires cached results and rebuilds the agent list for the new site with
		/// the blank entry selected, because the previously chosen agent may belong to another
		/// site.
		/// </summary>
		protected void cboSites_SelectedIndexChanged(object sender, EventArgs e)
		{
			InvalidateDataSource();

			int iRS_ID = 0;
			int.TryParse(this.cboSites.SelectedValue, out iRS_ID);

			PopulateAgentSiteList(iRS_ID, -1);
		}
	}
}
