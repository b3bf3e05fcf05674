/*
 * Renders a read-only HTML table of every row in the Supplies table, sorted by name, and sends
 * users without a session ID to the login page first. Header cells and buttons come from localized
 * strings looked up by number. Admins get an extra first column that links each row to
 * SuppliesForm.aspx, plus an extra button under the table. Output goes straight to the response,
 * so the header, rows and footer must be written in this order.
 */
using System;
using OBTAVEL.Common;

namespace OBTAVEL.Web
{
	public class SuppliesList: PageBase4
	{
		protected void Page_Load(object sender, System.EventArgs e)
		{
			// An empty user ID means no logged-in session, and the return stops the rest of the
			// page from rendering after the redirect.
			if (iU_ID == "")
			{
				Response.Redirect("LoginForm.aspx");
				return;
			}

			string val = null;
			string displayed = null;
			string border = null;
			string query = null;
			string id = null;
			string name = null;
			string model = null;
			string sku = null;
			string instock = null;
			string price = null;
			string type = null;
			bool isAdmin = false;

			isAdmin = this.UserIsAdmin();

			this.w("<HTML>");
			this.ShowPageHeader(1393);

			if (Engine.IsMSIE())
				border = "0";
			else
				border = "1";

			this.w("<P><table border='" + border + "' cellspacing='1' cellpadding='2' bgcolor='gray'><tr bgcolor='#eeeeee'>");
			// This admin-only header cell must stay in step with the admin-only cell written for
			// each row below, or every column shifts by one.
			if (isAdmin)
			{
				this.GetString(713, ref val, ref displayed);
				this.w("<th>" + val + "</th>");
			}
			this.GetString(423, ref val, ref displayed);
			this.w("<th>" + val + "</th>");
			this.GetString(126, ref val, ref displayed);
			this.w("<th>" + val + "</th>");
			this.GetString(1394, ref val, ref displayed);
			this.w("<th>" + val + "</th>");
			this.w("<th>" + this.StringName(1424) + "</th>");
			this.GetString(1396, ref val, ref displayed);
			this.w("<th>" + val + "</th>");
			this.GetString(1397, ref val, ref displayed);
			this.w("<th>" + val + "</th></tr>");

			using(PSVDB psvdb = this.NewPSVDB()) {
				query = "SELECT * FROM Supplies ORDER BY Name";
				psvdb.db.GetReader(query);
				while (psvdb.db.Read())
				{
					id = psvdb.db.ReadStrE("s_id");
					name = psvdb.db.ReadStrE("name");
					model = psvdb.db.ReadStrE("model");
					sku = psvdb.db.ReadStrE("sku");
					instock = psvdb.db.ReadStrE("instock");
					price = psvdb.db.ReadStrE("price");

					// A NULL type and a type of 0 both print a non-breaking space so the cell is
					// not empty; any other value is printed as read, so type 3 shows "3".
					if (Convert.IsDBNull(psvdb.db.ReadStrN("type")))
						type = "&nbsp;";
					else if (psvdb.db.ReadInt0("type") == 0)
						type = "&nbsp;";
					else
						type = psvdb.db.ReadStrE("type");

					this.w("<tr bgcolor='white'>");
					if (isAdmin)
					{
						this.w("<td align='center'>");
						this.w("<a href='SuppliesForm.aspx?S_ID=" + id + "'><img src='icons/box.gif' border='0'></a>");
						this.w("");
					}
					this.w("<td>" + name + "</td>");
					this.w("<td>" + model + "</td>");
					this.w("<td>" + sku + "</td>");
					this.w("<td>" + type + "</td>");
					this.w("<td align='right'>" + instock + "</td>");
					this.w("<td align='right'>" + price + "</td>");
					this.w("");

				}
				// The reader is closed inside the using block, before the database wrapper is
				// disposed.
				psvdb.db.CloseReader();
			}
			this.w("</table><br>");
			this.w("<form>");
			this.wButtonLink(3028);
			if (isAdmin) {
				this.w("");
				this.wButtonLink(1395);
			}
			this.w("</form>");

			this.w("</body></html>");

		}
	}
}
