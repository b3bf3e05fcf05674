/*
 * Shows and saves the maintenance-log entry form. A request without btnSave renders the form: the
 * logged-in user's name, a printer drop-down, a list of in-stock supplies, a date, a comment and a
 * cost. Choosing a supply fills the cost field through a small script. mode=edit with P_ID
 * preloads the stored values for that printer. A request with btnSave runs MaintSave, which
 * validates the fields, inserts or updates a Maint row, lowers the chosen supply's stock by one
 * and redirects to MaintList. The form has no method attribute, so the browser submits it by GET.
 */
using System;
using System.Data.OleDb;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Security.Cryptography;
using Microsoft.VisualBasic;
using OBTAVEL.Common;
using Infragistics.UltraChart.Core.Primitives;
using PSVCore;

namespace OBTAVEL.Web
{
	public class MaintForm : PageBase4
	{
		protected void Page_Load(object sender, System.EventArgs e)
		{
            string sql = null;
            string UserName = null;

			if (iU_ID == "")
			{
                Response.Redirect("LoginForm.aspx");
                return;
			}
			// btnSave is present only when the submit button was pressed, so its presence alone
			// decides between saving and rendering.
			if (RequestStr("btnSave") != "")
			{
                MaintSave();
                return;
			}
			string mode = RequestStr("mode");
			string p_id = RequestStr("P_ID");
			string bDisplayinI = null;

			w("<HTML>");
			PrintTextHead();
			w("<body bgcolor = 'white'>");
			PrintCalendarJS();
			// setPrice looks up the chosen supply's s_id in the supplies array, which is filled
			// further down, and copies that price into Cost. The empty option clears Cost.
			w("<SCRIPT>var supplies = new Array(); " + Environment.NewLine + "   function setPrice(objSelect) {" + Environment.NewLine + "      value = objSelect.options[objSelect.selectedIndex].value;      if (value == '' ) {" + Environment.NewLine + "          document.form1.Cost.value = '';" + Environment.NewLine + "      } else {" + Environment.NewLine + "          document.form1.Cost.value = supplies[value];" + Environment.NewLine + "      }" + Environment.NewLine + "   }" + Environment.NewLine + "</SCRIPT>" + Environment.NewLine);
			ShowPageHeader2(NStr.ListMaintenance, NStr.EnterMaintLog);
			w("<form name=\"form1\" action='MaintForm.aspx'>");

			// Flushing sends the header and the start of the form before the database work below.
			Response.Flush();

			w("<table class='opscolor' border='0' cellspacing='10'>");

			string cost="";
			string comment = "";
			string datetime = "";
			using (PSVDB psvdb = NewPSVDB())
			{
				if (mode == "edit")
				{
					// Convert.ToInt32 throws on a non-numeric P_ID. When several Maint rows share
					// the printer, the loop keeps the values of the last row read.
					sql = "SELECT * FROM [Maint] where [Printer]=" + Convert.ToInt32(p_id);
					psvdb.db.GetReader(sql);

			        while (psvdb.db.Read())
			        {
						cost = psvdb.db.ReadStrE("Cost");
                        comment = psvdb.db.ReadStrE("Comment");
						datetime = Convert.ToDateTime(psvdb.db.ReadStrE("DateTime")).ToString("d");
					}
					psvdb.db.CloseReader();
					w("<INPUT type='hidden' name='mode' value='edit'>");
				}

				sql = "SELECT * FROM [user] WHERE U_ID = " + iU_ID;

				psvdb.db.GetReader(sql);

                // For an unknown user the reader is closed before PopError ends the page.
                if (!psvdb.db.Read())
				{
					psvdb.db.CloseReader();
					PopError(StringName(NStr.InvalidUserId));
					return;
				}
				else
				{
					UserName = psvdb.db.ReadStrE("Name");
				}

				psvdb.db.CloseReader();

				w("");

				w("<tr><td>" + StringName(NStr.User) + ":</td><td>" + HttpUtility.HtmlEncode(UserName) + "</td></tr>");
				w("<tr><td>" + StringName(NStr.Printer) + ":</td><td class='textPlain'>");
				if (mode == "edit")
				{
					w(PrintPrinterDropDown(0, "Printer", false, false, false, Convert.ToInt32(p_id)));
				}
				else
				{
					w(PrintPrinterDropDown(0, "Printer", false, false));
				}

				w("");
				w("<tr><td><a href='SuppliesList.aspx'>" + StringName(NStr.Supply) + "</a>:</td><td class='textPlain'>");
				sql = "SELECT s_id, name, price  FROM [Supplies] WHERE instock > 0 ORDER BY name";
				psvdb.db.GetReader(sql);

                if (psvdb.db.Read())
				{
					w("<select name='frmSupplies' onChange=\"setPrice(this)\"><option value=''>&nbsp;</option>");

	                do
					{
						w("<option value='" + psvdb.db.ReadStrE("s_id") + "'>" + HttpUtility.HtmlEncode(psvdb.db.ReadStrE("name")) + "</option>");
					}
                    while (psvdb.db.Read());

					w("</select> (" + StringName(NStr.Price) + ")");

					psvdb.db.CloseReader();
					// A forward-only reader cannot be rewound, so the same query runs again to
					// write the s_id-to-price script after the select list.
					psvdb.db.GetReader(sql);

					w("<script>");

                    while (psvdb.db.Read())
					{
						w(" supplies[" + psvdb.db.ReadStrE("s_id") + "] = \"" + psvdb.db.ReadStrE("price") + "\"; ");
					}

					w("</script>");
				}
				else
				{
					// With nothing in stock the form still submits an empty frmSupplies. MaintSave
					// turns this into 0 and so skips the stock update.
					w("<INPUT type='hidden' name='frmSupplies' value=''>" + StringName(NStr.NoSuppliesforyourprinters));
				}

				psvdb.db.CloseReader();

				w("</select></td></tr>");
			}

			w("<TR><TD>" + StringName(NStr.DateTime) + "(" + System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern + "):</TD><TD>");

			// A new entry defaults to today's short date. In edit mode the stored date is kept.
			if (mode != "edit")
			{
				datetime = System.DateTime.Now.ToShortDateString();
			}

			PrintCalendarField("DateTime", datetime);

			w("");

			// The comment box is 50 characters wide when Engine.IsMSIE is true, else 28.
			if (Engine.IsMSIE())
			{
				bDisplayinI = "50";
			}
			else
			{
				bDisplayinI = "28";
			}

			w("<tr><td>" + StringName(NStr.Comment) + ":</td><td><input name='Comment' value='" + HttpUtility.HtmlEncode(comment) + "' size='" + bDisplayinI + "' maxlength=100></td></tr>");
			w("<tr><td>" + StringName(NStr.cost) + ":</td><td><input name='Cost' value='" + cost + "'  size='10' maxlength=9></td></tr>");
			w("");

			wButtonBack();
			w("</td><td><input type='submit' name='btnSave' class='menubutton' value='" + StringName(NStr.Save) + "'></td></tr></table></form>");
		}

        /// <summary>
        /// Validation stops at the first failure, in the order printer, user, date, cost. Any
        /// exception during saving is shown through PopError, and success redirects to
        /// MaintList.aspx.
        /// </summary>
        private void MaintSave()
        {
            string sql = null;
            string MessageInvalid = null;
            string QuoteText = null;

            try
            {
                if (iU_ID == "")
                {
                    Response.Redirect("LoginForm.aspx");
                    return;
                }

                string p_id = RequestStr("Printer");
                string datetime = RequestStr("DateTime").Trim();
                string comment = RequestStr("Comment").Trim();
                string cost = RequestStr("Cost").Trim();
                string mode = RequestStr("mode");
                // Conversion.Val reads the leading number of the text and gives 0 for empty or
                // non-numeric input, so a missing supply becomes 0.
                int supplies = Convert.ToInt32(Conversion.Val(RequestStr("frmSupplies")));

                GetString(NStr.@is, ref QuoteText, ref MessageInvalid);

                if (p_id == "")
                {
                    PopError(QuoteText + " '" + StringName(NStr.Printer) + "' " + MessageInvalid);
                    return;
                }

                if (iU_ID == "")
                {
                    PopError(QuoteText + " '" + StringName(NStr.User) + "' " + MessageInvalid);
                    return;
                }

                if (datetime == "" | !Information.IsDate(datetime))
                {
                    ShowErrorPage(NStr.NoDate);
                    return;
                }

                // IsNumeric is checked first, so double.Parse only runs on numeric text. Negative
                // costs are refused and zero is allowed.
                if (!Information.IsNumeric(cost) || double.Parse(cost) < 0)
                {
                    PopError(QuoteText + " '" + StringName(NStr.cost) + "' " + MessageInvalid);
                    return;
                }

                using (PSVDB psvdb = NewPSVDB())
                {
                    PsvDatabase.SqlParams prm = new PsvDatabase.SqlParams("Maint");
                    // Cost is stored rounded to two decimals, for example 12.3456 becomes 12.35.
                    prm.SetEq("Cost",Math.Round(Convert.ToDouble(cost),2),DType.number);
                    prm.SetEq("DateTime",datetime,DType.date);
                    prm.SetEq("Supplies",supplies, DType.integer);
                    prm.SetEq("User",iU_ID,DType.INT);

                    if (mode == "edit")
                    {
                        // When editing, an empty comment is stored as a single space. A new entry
                        // instead leaves the Comment column out of the insert.
                        if (comment == "")
                        {
                            comment = " ";
                        }
                        prm.SetEq("Comment",comment,DType.chars);
                        // The update's only condition is the printer, so it rewrites every Maint
                        // row of that printer.
                        prm.WhereEq("Printer",p_id, DType.INT);
                        try
                        {
                            psvdb.db.ExecSqlUpdateParams(prm);
                        }
                        catch (Exception ex)
                        {
                            // Update errors are logged, and the method goes on to the stock change
                            // and the redirect.
                            Engine.LogError(ex);
                        }
                    }
                    else
                    {
                        if (comment != "")
                        {
                            prm.SetEq("Comment",comment,DType.chars);
                        }
                        prm.SetEq("Printer",p_id, DType.INT);
                        try
                        {
                            psvdb.db.ExecSqlInsertParams(prm);
                        }
                        catch
                        {
                        }
                    }
                    // Stock drops by one on every save that names a supply, edits included.
                    if (supplies > 0)
                    {
                        sql = "UPDATE [Supplies] SET [Supplies].[instock] = [Supplies].[instock] - 1 WHERE [Supplies].[s_id] = " + supplies;
                        psvdb.db.ExecSql(sql);
                    }
                }
            }

            catch (Exception ex)
            {
                PopError(ex.Message);
                return;
            }

            Response.Redirect("MaintList.aspx");
        }

    }
}
