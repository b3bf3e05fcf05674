/*
 * Lists maintenance records, filtered by user, printer, supply, date range and comment text, and
 * totals their cost. Page_Load copies the request values into the fields, validates the dates,
 * writes the header and calls ShowSelectForm. ShowSelectForm renders the filter form from those
 * same fields and may rewrite sPrinter. Page_Load then builds a query with parameters made by
 * NewParam and writes one table row per record plus a total row. The user, printer and supply
 * columns are left out when a filter already fixes them.
 */
using System;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Globalization;
using Infragistics.WebUI.UltraWebChart;
using Infragistics.UltraChart.Core.Primitives;

using OBTAVEL.Common;
using PSVCore;


namespace OBTAVEL.Web
{
    public class MaintList : PageBase4
    {
        /// <summary>
        /// These filter values from the request are shared between Page_Load and ShowSelectForm.
        /// ShowSelectForm runs before the query is built and replaces an empty sPrinter with "0".
        /// </summary>
        string sPrinter;
        string sDateFrom;
        string sDateTo;
        string sComment;
        string sSupplies;
        string sSort;
        string sUser;

		protected void Page_Load(object sender, System.EventArgs e)
		{
            string sql = null;
            int PrinterId = 0;
            int Result = 0;
            double dbSum = 0;
            string strError = null;
            string bDisplayinB = "1";

			if (iU_ID == "")
			{
                Response.Redirect("LoginForm.aspx");
                return;
			}
			int Rows = 0;


			w("<HTML>");
            PrintTextHead();
            w("<body bgcolor = 'white'>");

            sUser = RequestStr("User");
            string pid = RequestStr("P_ID");

            // P_ID may be a comma list, and only its first entry becomes the printer filter: 5,7
            // gives 5.
            if (pid.IndexOf(",") >= 0)
            {
                sPrinter = pid.Split(',')[0];
            }
            else
            {
                sPrinter = pid;
            }

			sDateFrom = RequestStr("DateFrom").Trim();
			sDateTo = RequestStr("DateTo").Trim();
			sComment = RequestStr("Comment").Trim();
			sSupplies = RequestStr("frmSupplies");
			sSort = RequestStr("Sort");


			strError = Engine.ValidateFromAndToDates(iLanguageId, sDateFrom, sDateTo);
			if (strError != "")
			{
				PopError(strError);
                return;
			}


            ShowPageHeader(NStr.ListMaintenance);
			ShowSelectForm();

            // Flushing here sends the header and the filter form, so the Response.Clear further
            // down can only drop the table output written after this point.
            Response.Flush();

			using (PSVDB psvdb = NewPSVDB())
            {
                if (Engine.IsMSIE())
                {
                    bDisplayinB = "0";
                }

                w("<p></font><table border='" + bDisplayinB + "' cellspacing='1' cellpadding='2' bgcolor='gray'>");
                w("");
                w("<th>" + StringName(NStr.DateTime) + "</th>");

                // When sPrinter was empty, ShowSelectForm has already set it to "0", so both
                // values mean all printers.
                if (sPrinter == "" | sPrinter == "0")
                {
                	w("<th>" + StringName(NStr.Printer) + "</th>");
				}

                if (sSupplies == "")
                {
					w("<th>" + StringName(NStr.Supply) + "</th>");
				}

                if (sUser == "")
                {
					w("<th>" + StringName(NStr.User) + "</th>");
				}

				w("<th>" + StringName(NStr.Comment) + "</th><th>" + StringName(NStr.cost) + "</th></tr>");

                PsvDatabase.SqlParams prm = new PsvDatabase.SqlParams(psvdb.db.DBType);

				sql = "SELECT [Supplies].[Name] as Supplies, [Maint].[Comment], [Maint].[Cost], [Maint].[DateTime], [Printer].[P_ID],[Printer].[Address], [Printer].[Name] AS PrinterName, [User].[Name] AS UserName ";

				if (Result == 1)
				{
                    sql += "FROM (([Maint] INNER JOIN [User] ON [Maint].[User] = [User].U_ID) INNER JOIN [Printer] ON [Maint].Printer = [Printer].[P_ID]) LEFT JOIN [Supplies] ON [Supplies].[s_id] = [Maint].[Supplies] WHERE [Maint].Printer IN (SELECT [PrinterGroup].[P_ID] FROM [PrinterGroup] WHERE ([PrinterGroup].[STATUS] = 0 OR [PRINTERGROUP].[STATUS] IS NULL) AND [PrinterGroup].[PARENTP_ID] IN (" + pid + ")) ";
				}
				else
				{
					sql += " FROM (([Maint] INNER JOIN [User] ON [Maint].[User] = [User].U_ID) LEFT JOIN [Supplies] ON [Supplies].[s_id] = [Maint].[Supplies]) INNER JOIN [Printer] ON [Maint].[Printer] = [Printer].P_ID WHERE 1=1 ";

					if (sPrinter != "0" & sPrinter != "")
					{
                        // int.Parse throws on a non-numeric value, and the same holds for the user
                        // and supply filters below.
                        sql = sql + " AND [Maint].[Printer] = " + prm.NewParam(int.Parse(sPrinter));
					}
				}

				if (sUser != "")
				{
                    sql = sql + " AND [Maint].[User] = " + prm.NewParam(int.Parse(sUser));
				}

				if (sSupplies != "")
				{
                    sql = sql + " AND [Maint].Supplies = " +prm.NewParam(int.Parse(sSupplies));
				}

				if (sDateFrom != "")
				{
                    sql = sql + " AND [Maint].DateTime >=" + prm.NewParam(DateTime.Parse(sDateFrom));
				}

				if (sDateTo != "")
				{
                    // DateTime.Parse uses the server culture, and both date bounds are inclusive.
                    sql = sql + " AND [Maint].DateTime <=" + prm.NewParam(DateTime.Parse(sDateTo));
				}

				if (sComment != "")
				{
					// The comment text is wrapped in % wildcards, so any record whose comment
					// contains it matches.
					sql = sql + " AND [Maint].Comment LIKE " + prm.NewParam("%" + sComment + "%", DType.chars);
				}

                sql = sql + Engine.STATUS_CONDITION;

                // Date orders newest first across all printers. Any other value, including the
                // empty sort of a first visit, groups by printer with the newest first inside each
                // group.
                if (sSort == "Date")
				{
					sql = sql + " ORDER BY [Maint].DateTime DESC, [Printer].P_ID";
				}
				else
				{
					sql = sql + " ORDER BY [Printer].P_ID, [Maint].DateTime DESC";
				}

				psvdb.db.GetReaderParams(sql, prm);


			    while (psvdb.db.Read())
			    {
					Rows = Rows + 1;
					w("<tr bgcolor='white'>");
                    // Dates are shown in the browser's first preferred language from
                    // Accept-Language. When none is sent, the server culture is used.
                    string[] acceptedlanguage = Request.UserLanguages;
                    CultureInfo culture = (acceptedlanguage != null && acceptedlanguage.Length > 0) ? System.Globalization.CultureInfo.CreateSpecificCulture(acceptedlanguage[0]) : System.Globalization.CultureInfo.CurrentCulture;
					w("<td> " + Convert.ToDateTime(psvdb.db.ReadStrE("DateTime")).ToString("d", culture) + " </td>");

                    if (sPrinter == "" || sPrinter == "0")
                    {
                        PrinterId = psvdb.db.ReadInt0("P_ID");
                        PSVPrinter aPSVPrinter = d.GetPrinter(PrinterId);
                        // When GetPrinter returns null, no printer cell is written for that row.
                        if (aPSVPrinter != null)
                        {
                            string msg1 = Engine.GetPrinterString(aPSVPrinter.Address, aPSVPrinter.Name, aPSVPrinter.Model, aPSVPrinter.Location, 30);
                            w("<td><a href='Printer1.aspx?P_ID=" + PrinterId + "'>" + HttpUtility.HtmlEncode(msg1) + "</a></td>");
                        }
                    }

					if (sSupplies == "")
					{
						w("<td> " + HttpUtility.HtmlEncode(psvdb.db.ReadStrE("Supplies")) + "&nbsp;</td>");
					}

					if (sUser == "")
					{
						w("<td> " + HttpUtility.HtmlEncode(psvdb.db.ReadStrE("UserName")) + "&nbsp;</td>");
					}

					w("<td bgcolor='#eeeeee'> " + HttpUtility.HtmlEncode(psvdb.db.ReadStrE("Comment")) + "&nbsp;</td>");
					w("<td bgcolor='#eeeeee' align=right> " + Engine.GetHTMLCurrencyFormat(Convert.ToDouble(psvdb.db.ReadStrE("cost"))) + "</td>");
					w("");
					// The total adds up the raw cost values, while each cell shows its cost
					// through GetHTMLCurrencyFormat.
					dbSum = dbSum + Convert.ToDouble(psvdb.db.ReadStrE("cost"));
				}

				psvdb.db.CloseReader();
			}

            if (Rows == 0)
            {
                // Clear only drops output buffered since the last flush. The page header and
                // filter form stay, and the table start is replaced by the no-records message.
                Response.Clear();
                w("<br><br><span class=textBold>" + StringName(NStr.NoMaintenanceRecords) + "</span>");
			}
			else
			{
				w("<tr bgcolor='white'><td colspan='7' align='right'>" + StringName(NStr.Total) + ": " + Engine.GetHTMLCurrencyFormat(dbSum) + "</td></tr>");
			}

			w("</table>");

			w("<p>");
			wButtonLink(StringName(NStr.EnterMaintLog), "MaintForm.aspx");
			wDistance();
            wButtonLink(StringName(NStr.Supply), "SuppliesList.aspx");

            w("</form></body></html>");
        }

        /// <summary>
        /// Renders the filter form, which submits by GET to MaintList.aspx, and preselects the
        /// options that match the current filter fields.
        /// </summary>
        void ShowSelectForm()
        {
            // Setting "0" here makes the later query and column checks treat "no printer" and
            // printer 0 alike.
            if (sPrinter == "")
            {
                sPrinter = "0";
            }
            w("<form name=\"form1\" action='MaintList.aspx'>");
			Response.Flush();
			PrintCalendarJS();
			w("<table class='opscolor' border='0' cellspacing='3'>");

			w("<tr class='opscolor'><td>" + StringName(NStr.User) + ":</td><td class='textPlain'><select name='User'><option value=''>" + StringName(NStr.ALLUsers) + "</option>");
			string sql;
            // Only users of Type 0 are offered.
            sql = "SELECT * FROM [User] Where Type = 0 order by Username";
            string sUId;
            int curPrinterId;

            using (PSVDB psvdb = NewPSVDB())
            {
                psvdb.db.GetReader(sql);

                while (psvdb.db.Read())
                {
                    sUId = psvdb.db.ReadStrE("U_ID");
                    w("<option value='" + sUId + "'");
                    if (sUser == sUId)
                    {
                        w(" selected");
                    }
                    w(">" + HttpUtility.HtmlEncode(psvdb.db.ReadStrE("Name")) + "</option>");
                }

                psvdb.db.CloseReader();

                w("</select></td></tr>");
                w("<tr><td>" + StringName(NStr.Printer) + ":</td><td class='textPlain'>");
                w("<select name='P_ID'><option value=''>" + SN(DDK.ALLPrints) + "</option>");

                // Only printers that have maintenance records are offered, and ids that GetPrinter
                // cannot resolve are skipped.
                sql = "select distinct [Printer] from [Maint]";

                psvdb.db.GetReader(sql);

                // A non-numeric sPrinter leaves curPrinterId at 0, so no printer is preselected
                // unless one has id 0.
                int.TryParse(sPrinter, out curPrinterId);
                int printerId;
    
                while (psvdb.db.Read())
                {
                    printerId = psvdb.db.ReadInt0("Printer");
                    PSVPrinter aPSVPrinter = d.GetPrinter(printerId);
                    if (aPSVPrinter != null)
                    {
                        w("<option value='" + aPSVPrinter.P_ID + "'");
                        if (curPrinterId == printerId)
                        {
                            w(" selected");
                        }
                        w(">" + HttpUtility.HtmlEncode(aPSVPrinter.Address + ", " + aPSVPrinter.Model + ", " + aPSVPrinter.Name + ", " + aPSVPrinter.Location) + "</option>");
                    }
                }
                psvdb.db.CloseReader();
                w("</select></td></tr>");

                w("<tr><td>" + StringName(NStr.Supply) + ":</td><td class='textPlain'><select name='frmSupplies'>");
                w("<option value=''>" + StringName(NStr.AllSupplies) + "</option>");
                sql = "select s_id, name from [Supplies] order by name";

                psvdb.db.GetReader(sql);
    
                while (psvdb.db.Read())
                {
                    w("<option value='" + psvdb.db.ReadStrE("s_id") + "'");
                    // The selection compares the s_id text read from the database with the request
                    // value.
                    if (sSupplies == psvdb.db.ReadStrE("s_id"))
                    {
                        w(" selected");
                    }
                    w(">" + HttpUtility.HtmlEncode(psvdb.db.ReadStrE("name")) + "</option>");
                }
                psvdb.db.CloseReader();
            }
            w("</select></td></tr>");
            string strSiteColor = null;
			string NameText = null;

            GetString(NStr.Date, ref NameText, ref strSiteColor);
			w("<tr><td>" + NameText + "(" + System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern + "):</TD><TD>");
			PrintCalendarField("DateFrom", sDateFrom);
			w("&nbsp; " + strSiteColor + " ");
			PrintCalendarField("DateTo", sDateTo);
			w("");

            string bDisplayinI = null;

            if (Engine.IsMSIE())
            {
                bDisplayinI = "50";
            }
            else
            {
                bDisplayinI = "28";
            }

            w("<tr><td>" + StringName(NStr.Comments) + ":</td><td><input name='Comment' size='" + bDisplayinI + "' value='" + HttpUtility.HtmlEncode(sComment) + "' maxlength=100></td></tr>");

			w("<tr><td>" + StringName(NStr.SortBy) + ":</td><td><input type='radio' name='Sort' Value='Date' ");

			// The Date radio is checked for any sort other than Printer, including no sort at all.
			if (!(sSort == "Printer"))
			{
				w(" checked");
			}

			w(" > " + StringName(NStr.DateTime) + " <input type='radio' name='Sort' Value='Printer' ");

			if (sSort == "Printer")
			{
				w(" checked");
			}

			w("> " + StringName(NStr.Printer) + "</td></tr>");
			w("<tr><td></td><td colspan='2'><input type='submit' class='menubutton' value='   " + StringName(NStr.Display) + "   '></td></tr></table></form>");
		}


    }
}
