/*
 * Renders a page of static month calendars for a date range and can mark each day with
 * supply-empty events and maintenance records per printer. Page_Load validates the DateFrom and
 * DateTo query values and fills in a missing end from the month boundaries. It then reads the
 * display flags, loads the matching rows and a table of printer labels into fields, and adds one
 * Calendar control per month. Each calendar's DayRender event runs Calendar1_DayRender, which
 * reads those fields while rendering. The fields must therefore be filled before the controls
 * render.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using OBTAVEL.Common;
using System.Data.OleDb;
using OBTAVEL.DataDict;
using PSVCore;
using PSVCore.Web;
namespace OBTAVEL.Web
{
	public class Calendar : PageBase4
	{
		#region HTML Elements
		protected System.Web.UI.HtmlControls.HtmlForm Form1;
		protected System.Web.UI.WebControls.PlaceHolder PlaceHolder1;
		protected System.Web.UI.WebControls.PlaceHolder PlaceHolder2;
		#endregion

		/// <summary>
		/// Filled in Page_Load only when the matching show flag is set, and read by
		/// Calendar1_DayRender during rendering.
		/// </summary>
		DataTable dtSuppliesStart;
		DataTable dtMaint;
		/// <summary>
		/// Maps each printer's P_ID to an HTML-encoded label: either its address or "Model, Name".
		/// </summary>
		Hashtable htPrinters;

		/// <summary>
		/// Set from the suppempty and maint query values. blnShowData is true when either is set,
		/// and it also switches the layout to one taller calendar per row.
		/// </summary>
		bool blnShowSuppEmpty;
		bool blnShowMaint;
		bool blnShowData;
		/// <summary>
		/// Filled by GetString and used as tooltip text on the supply-empty entries.
		/// </summary>
		string strSuppName;
		string strSuppDesc;

		#region Web Form Designer generated code
		[System.Diagnostics.DebuggerStepThrough()]
		private void InitializeComponent()
		{
		}
		protected override void OnInit(EventArgs e)
		{
			// CODEGEN: This call is required by the ASP.NET Web Form Designer.
			base.OnInit(e);
			InitializeComponent();
		}
		#endregion
		protected void Page_Load(object sender, EventArgs e)
		{
			ShowPageHeader(PAGENAME_ID.eCALENDAR);

			string strDateFrom = null;
			string strDateTo = null;
			string strAddr = null;
			string strName = null;
			string strModel = null;
			string strQuery = null;
			System.DateTime DateToday = DateTime.MinValue;
			
			int i = 0;
			int intMonthsDiff = 0;
			int intCellWidth = 0;
			int intP_ID = 0;

			DateTime DateTimeFrom = System.DateTime.MinValue;
			DateTime DateTimeTo = System.DateTime.MinValue;
			DateTime DateToday0 = System.DateTime.MinValue;

			DataSet dsAll = null;
			bool blnUseAddress = OBTAVEL.Common.Engine.IsAddressColumnSelected();


			// Optional image above the calendars. Both the file name and the width attribute are
			// HTML-encoded before they are written.
			if (RequestStr("calimage") != "")
			{
				string WidthStr = RequestStr("imgwidth");

				if (WidthStr != "")
				{
					WidthStr = " width=\"" + HttpUtility.HtmlEncode(WidthStr) + "\"";
				}

				PlaceHolder1.Controls.Add(new LiteralControl("<img border='0' src=\"calimg/" + HttpUtility.HtmlEncode(Request["calimage"]) + "\" " + WidthStr + ">"));
			}

			//dates
			strDateFrom = Convert.ToString(RequestStr("DateFrom")).Trim();
			strDateTo = Convert.ToString(RequestStr("DateTo")).Trim();
			//validate dates
			string strDateError;

			// A non-empty message means the dates are invalid, so the page stops before any
			// defaults or queries run.
			strDateError = OBTAVEL.Common.Engine.ValidateFromAndToDates(iLanguageId, strDateFrom, strDateTo);

			if (strDateError != "") 
			{
				PopError(strDateError);
				return;
			}

			// If both dates are missing, the current month is used. If only DateFrom is missing,
			// it becomes the first day of DateTo's month. If only DateTo is missing, it becomes
			// the last day of DateFrom's month; for example, the 15th of March gives the 31st of
			// March.
			if ((strDateFrom == "") & (strDateTo == ""))
			{
				DateToday0 = DateTime.Now;

				System.DateTime FirstDay0 = new DateTime(DateToday0.Year, DateToday0.Month, 1);
				strDateFrom = FirstDay0.ToShortDateString();

				System.DateTime LastDay0 = new DateTime(DateToday0.Year, DateToday0.Month, System.DateTime.DaysInMonth(DateToday0.Year, DateToday0.Month));
				strDateTo = LastDay0.ToShortDateString();
			}
			else if (strDateFrom == "")
			{
				DateToday = System.Convert.ToDateTime(strDateTo);
				System.DateTime dFirstDay = new DateTime(DateToday.Year, DateToday.Month, 1);
				strDateFrom = dFirstDay.ToShortDateString();
			}
			else if (strDateTo == "")
			{
				DateToday = System.Convert.ToDateTime(strDateFrom);
				System.DateTime dLastDay = new DateTime(DateToday.Year, DateToday.Month, System.DateTime.DaysInMonth(DateToday.Year, DateToday.Month));
				strDateTo = dLastDay.ToShortDateString();
			}

			DateTimeFrom = System.Convert.ToDateTime(strDateFrom);
			DateTimeTo = System.Convert.ToDateTime(strDateTo);

			//show supplies (such as empty toner alert) or maintenance

			if (RequestStr("suppempty") != "")
			{
				blnShowSuppEmpty = true;
			}
			if (RequestStr("maint") != "")
			{
				blnShowMaint = true;
			}
			// Any requested overlay turns on data loading and the larger one-per-row layout.
			if (blnShowSuppEmpty | blnShowMaint)
			{
				blnShowData = true;
			}

			// The database object is disposed at the end of this block, after all data is copied
			// into the DataSet and htPrinters.
			using (PSVDB db = NewPSVDB())
			{

				if (blnShowData)
				{
					// get data: Suplies start or maintenance from and to dates
					dsAll = new DataSet();

					if (blnShowSuppEmpty)
					{
						GetString(StringCode.eIDS_SUPP_EMPTY, ref strSuppName, ref strSuppDesc);

						try
						{
							// Upper bound is midnight after DateTo with LT, so events on the whole
							// last day are included. Only rows with a negative Key are loaded.
							// Only printers of Type 0 that pass the engine's extra conditions are
							// included.
							db.db.DotSql.Select.Fld("*")
								.From.Tbl("SuppliesStart")
								.Where.Fld("SuppliesStart", "DateTime")
								.GE.Val(DateTime.Parse(strDateFrom))
								.And.Fld("SuppliesStart", "DateTime")
								.LT.Val(DateTime.Parse(strDateTo).AddDays(1).Date)
								.And.Fld("Key")
								.LT.Int(0)
								.And.Fld("P_ID").In.LP
								.Select.Fld("P_ID")
										.From.Tbl("Printer")
										.Where.Fld("Type").EQ.Int(0)
										.AddSql(Engine.RSIDCONDITION + Engine.STATUS_CONDITION)
								.RP.Fill(dsAll, "SuppliesStart");
						}
						catch (System.Exception ex)
						{
							// On a query error, the exception text is written out and the page
							// ends without building any calendars.
							w("<pre> Error: " + ex.Message + "<br>" + ex.StackTrace + "</pre>");
							return;
						}
						dtSuppliesStart = dsAll.Tables["SuppliesStart"];
					}

					if (blnShowMaint)
					{
						
						// The left join keeps maintenance rows that have no supply. Their Name is
						// DBNull, and Calendar1_DayRender checks for that.
						db.db.DotSql.Select.Fld(new string[] {"Maint", "*"})
							.CM.Fld(new string[] {"Supplies", "Name"})
							.From.Tbl("Maint")
							.LeftJoin.Tbl("Supplies")
							.On.Fld(new string[] {"Maint", "Supplies"})
							.EQ.Fld(new string[] {"Supplies", "s_id"})
							.Where.Fld(new string[] {"Maint", "DateTime"})
							.GE.Val(DateTime.Parse(strDateFrom))
							.And.Fld(new string[] {"Maint", "DateTime"})
							.LT.Val(DateTime.Parse(strDateTo).AddDays(1).Date)
							.Fill(dsAll, "Maint");
					
						dtMaint = dsAll.Tables["Maint"];
					}

					//printers
					htPrinters = new Hashtable();
					// Uses the same printer conditions as the supplies subquery, so every P_ID
					// loaded from SuppliesStart has a label here.
					strQuery = "SELECT P_ID, Address,[Model],[Name] FROM Printer WHERE Type=0" + Engine.RSIDCONDITION + Engine.STATUS_CONDITION;
					db.db.GetReader(strQuery);
					while (db.db.Read())
					{
						intP_ID = db.db.ReadInt0("P_ID");
						strAddr = db.db.ReadStrE("Address");

						if (blnUseAddress)
						{
							htPrinters[intP_ID] = HttpUtility.HtmlEncode(strAddr);
						}
						else
						{
							strName = db.db.ReadStrE("Name");
							strModel = db.db.ReadStrE("Model");

							// The name is appended only when present, giving "Model, Name" or just
							// "Model".
							if (strName != "")
							{
								strModel = strModel + ", " + strName;
							}

							htPrinters[intP_ID] = HttpUtility.HtmlEncode(strModel);
						}
					}
					db.db.CloseReader();
				}
			}

			// Counts the months between the two dates, so intMonthsDiff + 1 calendars are built.
			// For example, November of one year to February of the next gives 0*12 + (12-11) + 2 =
			// 3, which means four calendars.
			if (DateTimeFrom.Year == DateTimeTo.Year & DateTimeFrom.Month == DateTimeTo.Month)
			{
				intMonthsDiff = 0;
			}
			else if (DateTimeTo.Year - DateTimeFrom.Year == 0)
			{
				intMonthsDiff = DateTimeTo.Month - DateTimeFrom.Month;
			}
			else
			{
				intMonthsDiff = (DateTimeTo.Year - DateTimeFrom.Year - 1) * 12;
				intMonthsDiff += 12 - DateTimeFrom.Month;
				intMonthsDiff += DateTimeTo.Month;
			}

			System.Web.UI.WebControls.Calendar[] Calendar1 = new System.Web.UI.WebControls.Calendar[intMonthsDiff + 1];

			// Cell width is chosen so that one, two or three calendars share a row: 99, 49 or 33
			// percent.
			if (blnShowData)
			{
				intCellWidth = 99;
			}
			else if (intMonthsDiff==0)
			{
				intCellWidth = 99;
			}
			else if (intMonthsDiff == 1) 
			{
				intCellWidth = 49;
			}
			else if (intMonthsDiff.CompareTo(1) > 0)
			{
				intCellWidth = 33;
			}

			PlaceHolder1.Controls.Add(new LiteralControl("<table width=\"100%\"><tr>"));

			// The DayRender handler is attached before the control is added, so it runs for every
			// day cell at render time. A row break follows every third calendar, or each calendar
			// when data is shown.
			for (i = 0; i <= intMonthsDiff; i++)
			{
				PlaceHolder1.Controls.Add(new LiteralControl("<td VALIGN=\"TOP\" width=\"" + intCellWidth + "%\">"));

				Calendar1[i] = new System.Web.UI.WebControls.Calendar();
				SetCalendarProperties(ref Calendar1[i], DateTimeFrom.AddMonths(i));

				Calendar1[i].DayRender += new DayRenderEventHandler(Calendar1_DayRender);
				PlaceHolder1.Controls.Add(Calendar1[i]);
				PlaceHolder1.Controls.Add(new LiteralControl("<p style='page-break-before:always;'> </td></p>"));
				if (blnShowData | ((i + 1) % 3) == 0)
				{
					PlaceHolder1.Controls.Add(new LiteralControl("</tr><tr>"));
				}
			}

			PlaceHolder1.Controls.Add(new LiteralControl("</tr></table>"));

			PlaceHolder2.Controls.Add(new LiteralControl("<br><font face=\"verdana\" size='-1' color=\"#000066\"><i>" + BrandAppName + ", " + DateTime.Now + ". </i></font>"));

			// The listed brands get no extra footer line. Every other brand gets the company line.
			switch (Brand)
			{
				case PrinterBrand.eCannon:
				case PrinterBrand.eCompaq:
				case PrinterBrand.eNashuato:
				case PrinterBrand.eDigital:
					break;
				default:
					PlaceHolder2.Controls.Add(new LiteralControl("<i>Velrotro Data Americas, Inc</i>"));
					break;
			}
		}

		/// <summary>
		/// Sets the properties of the asp control
		/// Sets it on the required date
		/// </summary>
		private void SetCalendarProperties(ref System.Web.UI.WebControls.Calendar Calendar1, DateTime dtVisibleDate)
		{
			// VisibleDate picks the month shown. With selection off and no next or previous links,
			// each calendar is a fixed, read-only month.
			Calendar1.VisibleDate = dtVisibleDate;

			Calendar1.BorderColor = Color.FromArgb(0, 0, 102);
			Calendar1.Font.Name = "Verdana";
			Calendar1.Width = Unit.Percentage(100);
			Calendar1.Font.Size = FontUnit.XSmall;
			Calendar1.Font.Name = "Verdana";
			Calendar1.BorderWidth = Unit.Pixel(1);
			Calendar1.ShowGridLines = true;
			Calendar1.SelectionMode = CalendarSelectionMode.None;

			Calendar1.ShowNextPrevMonth = false;

			// Taller, even-width day cells leave room for the printer entries written into each
			// cell.
			if (blnShowData)
			{
				Calendar1.DayStyle.Width = Unit.Percentage(14);
				Calendar1.DayStyle.Height = Unit.Pixel(60);
			}

			Calendar1.DayStyle.VerticalAlign = VerticalAlign.Top;

			Calendar1.SelectedDayStyle.BackColor = Color.Navy;
			Calendar1.SelectedDayStyle.VerticalAlign = VerticalAlign.Top;

			Calendar1.TitleStyle.Font.Bold = true;
			Calendar1.TitleStyle.Font.Size = FontUnit.Large;
			Calendar1.TitleStyle.BackColor = Color.FromArgb(153, 204, 255);

			Calendar1.WeekendDayStyle.BackColor = Color.AntiqueWhite;
		}

		///<summary>
		///Sets the events in the calendar cells
		///</summary>
		public void Calendar1_DayRender(Object sender, DayRenderEventArgs e)
		{
			CalendarDay calendardate = null;
			TableCell celldate = null;
			DataRow[] drFilteredRows = null;

			int i = 0;
			int intP_ID = 0;
			int intP_cur = 0;

			string strLink = "";
			string strComment = null;
			string strAll = null;
			string strCost = null;

			calendardate = e.Day;
			celldate = e.Cell;

			//if day is fromain another month, erase any preexisting links
			if (calendardate.IsOtherMonth)
			{
				// Days from the adjacent months are blanked, so each event appears only in the
				// calendar of its own month.
				celldate.Controls.Clear();
				celldate.Controls.Add(new LiteralControl("&nbsp;"));

				return;
			}

			try
			{
				//supplies empty
				if (blnShowSuppEmpty)
				{
					// Matches rows from the start of this day to 23:59:59 by comparing date
					// strings.
					drFilteredRows = dtSuppliesStart.Select("DateTime >= '" + calendardate.Date.ToShortDateString() + "' AND DateTime <= '" + calendardate.Date.ToShortDateString() + " 23:59:59'");
			
					int intLength = drFilteredRows.Length;
					for (i = 0; i < intLength; i++)
					{
						intP_ID = Convert.ToInt32(drFilteredRows[i]["P_ID"]);
				
						// A printer link is written only for the first row or when P_ID differs
						// from the previous row. For example, P_IDs 5, 5, 7 give a link for 5, two
						// entries, then a link for 7 and one entry. Only consecutive repeats are
						// grouped.
						if ((i == 0 | intP_ID != intP_cur))
						{
			
							strLink = strLink + "<BR><A Title=\"" + strSuppDesc + "\" HREF=\"Printer1.aspx?P_ID=" + intP_ID + "\">" + htPrinters[intP_ID].ToString() + "</A>";

						}

						// Keys were loaded as negative numbers, so the absolute value is passed to
						// StringName to get the text shown.
						strLink = strLink + " <SPAN Title=\"" + strSuppName + "\">" + StringName(Math.Abs((Convert.ToInt32(drFilteredRows[i]["Key"])))) + "</SPAN><BR>";
						intP_cur = intP_ID;
					}
					if (strLink != "")
					{
						celldate.Controls.Add(new LiteralControl(strLink));
					}
				}

				if (blnShowMaint)
				{
					// Clears the supplies markup so it is not added to the cell a second time with
					// the maintenance entries.
					strLink = "";

					drFilteredRows = dtMaint.Select("DateTime >= '" + calendardate.Date.ToShortDateString() + "' AND DateTime <= '" + calendardate.Date.ToShortDateString() + " 23:59:59'");
					int intLength = drFilteredRows.Length;
					for (i = 0; i < intLength; i++)
					{
						intP_ID = Convert.ToInt32(drFilteredRows[i]["Printer"]);

						if ((i == 0 | intP_ID != intP_cur))
						{

							strLink = strLink + "<BR><A HREF=\"MaintList.aspx?P_ID=" + intP_ID + "\">" + htPrinters[intP_ID].ToString() + "</A>";
						}
						// The cost is shown after every maintenance entry, whichever label is
						// used.
						strCost = Engine.GetHTMLCurrencyFormat(Convert.ToDouble(drFilteredRows[i]["Cost"]));

						if (!Convert.IsDBNull(drFilteredRows[i]["Comment"]))
						{
							strComment = HttpUtility.HtmlEncode(drFilteredRows[i]["Comment"].ToString());
						}
						else
						{
							strComment = "";
						}

						// The label is the supply name plus cost when a supply is linked,
						// otherwise the comment plus cost. The comment is always the tooltip.
						if (!Convert.IsDBNull(drFilteredRows[i]["Name"]))
						{
							strAll = HttpUtility.HtmlEncode(drFilteredRows[i]["Name"].ToString()) + " " + strCost;
						}
						else
						{
							strAll = strComment + " " + strCost;
						}
						strLink = strLink + " <SPAN Title=\"" + strComment + "\">" + strAll + "</SPAN><BR>";
						intP_cur = intP_ID;
					}
					if (strLink != "")
					{
						celldate.Controls.Add(new LiteralControl(strLink));
					}
				}

			}
			catch (Exception ex)
			{
				// An error writes only its message, and the rest of this day's entries are
				// skipped.
				w(ex.Message);
			}
		}
	}
}
