/*
 * Lets a user add, edit or delete one Supplies row. Page_Load renders a form, prefilled from the
 * row given by S_ID when present; a delete link or an add/save submit instead routes to
 * SuppliesSave, which writes the change and redirects to the list. The hidden S_ID field is what
 * makes a save an update rather than an insert. The type list comes from key 1393's
 * comma-separated entries, keeping only those whose data-dictionary type is "4".
 */
using System;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

using PSVCore;
using OBTAVEL.Common;



namespace OBTAVEL.Web
{
	/// <summary>
	///Supplies Form
	/// </summary>
	public partial class SuppliesForm : PageBase4
	{

		protected void Page_Load(object sender, System.EventArgs e)
		{
			if (NoAccess())
				return;
			
			string sDisplayType = null;
			string sHelpString = null;
			string ID = null;
			string SQL = null;
			string name = null;
			string model = null;
			string sku = null;
			string instock = null;
			string price = null;
			string atype = null;
			string rstr = "";
			string mode = null;
			string kDesc = null;
			string sDataType = null;
			short kType = 0;
			short kFlag = 0;
			short kGui = 0;
			string kCond = null;
			string[] Arr = null;
			string s = null;
			string sel = null;
	
			ID = Request["S_ID"];
			mode = RequestStr("mode");
		
			// The clicked submit button's name (add or save) or the delete link's mode sends the
			// request to SuppliesSave, which handles the redirect.
			if (mode == "delete" || (RequestStr("add") != "" || RequestStr("save") != ""))
			{
				SuppliesSave();
				return;
			}
			
			using (PSVDB dbme = NewPSVDB())
			{

			if (ID != null)
			{
				int iId;
				// A non-numeric ID becomes 0, which normally matches no row and shows the error.
				SQL = "SELECT * FROM [Supplies] WHERE s_id = " + (int.TryParse(ID, out iId) ? iId : 0);
				dbme.db.GetReader(SQL);
				if (dbme.db.Read() == false)
				{
					// A missing row pops an error and stops before any form is written.
					GetString(1398, ref sDisplayType, ref sHelpString);
					PopError((sDisplayType == null) ? "" : sDisplayType);
					dbme.db.CloseReader();
					return;
				}
	
				name = dbme.db.ReadStrE("name");
				model = dbme.db.ReadStrE("model");
				sku = dbme.db.ReadStrE("sku");
				instock = dbme.db.ReadStrE("instock");
				price = dbme.db.ReadStrE("price");
				atype = dbme.db.ReadStrE("type");
	
				dbme.db.CloseReader();
				ShowPageHeader(3030); //"Edit Supplies"
			}
			else
			{
				ShowPageHeader(1395); //"Add Supplies"
			}

			}
		
			createLineSpace();
			w("<form action='SuppliesForm.aspx'>");
			w("<p></font>");
	
			w("<table cellspacing=10 cellpadding=0>");
			//name
			GetString(423, ref sDisplayType, ref sHelpString);//423 - ;Name 
			w("<tr valign='top'><td>" + sDisplayType + ": ");
			w("</td><td class='textPlain'><input type='text' name='name' value='" + HttpUtility.HtmlEncode(name) + "'>");
			w("");
	
			//model
			GetString(126, ref sDisplayType, ref sHelpString);//Key 126 - ;Model 
			w("<tr valign='top'><td>" + sDisplayType + ": ");
			w("</td><td class='textPlain'><input type='text' name='model' value='" + HttpUtility.HtmlEncode(model) + "'>");
			w("");
			//sku
			GetString(1394, ref sDisplayType, ref sHelpString);//Key 1394 - ;SKU 
			w("<tr valign='top'><td>" + sDisplayType + ": ");
			w("</td><td class='textPlain'><input type='text' name='sku' value='" + HttpUtility.HtmlEncode(sku) + "'>");
			w("");
	
			//type
			GetString(1424, ref sDisplayType, ref sHelpString);//Key 1424 - ;Type 
			w("<tr valign='top'><td>" + sDisplayType + ": ");
			w("</td><td class='textPlain'><select name='type'>");
			w("<option value='0'></option>");
			// Fills rstr with key 1393's comma-separated list of type keys.
			GetKey(1393, ref kDesc, ref kType, ref kFlag, ref kGui, ref sDataType, ref kCond, ref rstr);
			
			if ((rstr ?? "") != "")
			{
				Arr = rstr.Split(',');
				foreach (string ss in Arr)
				{
					s = ss;
					s = s.Trim();
					// Each entry must be numeric, or Convert.ToInt32 throws.
					if (this.DataDict.GetKey(Convert.ToInt32(s)).Type == "4")
					{
						// The row's stored type is compared as a string to preselect its option.
						if (s == atype)
						{
							sel = " selected ";
						}
						else
						{
							sel = "";
						}
						w("<option value='" + s + "'" + sel + ">" + StringName(Convert.ToInt32(s)) + "</option>");
					}
				}
			}
			w("</select>");
			w("");
	
			//instock
			GetString(1396, ref sDisplayType, ref sHelpString);//1396 - ;In Stock 
			w("<tr valign='top'><td>" + sDisplayType + ": ");
			w("</td><td class='textPlain'><input type='text' name='instock' value='" + instock + "' size='6'>");
			w("");
	
			//Price
			GetString(1397, ref sDisplayType, ref sHelpString);//1397 - ;Price 
			w("<tr valign='top'><td>" + sDisplayType + ": ");
			w("</td><td class='textPlain'><input type='text' name='price' value='" + price + "' size='6'>");
			w("");
			//----------------
			w("<tr valign='top'><td>");
			wButtonBack();
			w("");
			// A known ID adds the hidden S_ID, the save button and a delete link; otherwise only
			// the add button appears.
			if (ID != null)
			{
				w("<input type='hidden' name='S_ID' value='" + ID + "'>");
				GetString(809, ref sDisplayType, ref sHelpString);
				w("<input type='submit' class='menubutton' value='" + sDisplayType + "' name='save'>");
				wDistance();
				wDistance();
				GetString(836, ref sDisplayType, ref sHelpString);
				wButtonLink(sDisplayType, "SuppliesForm.aspx?mode=delete&S_ID=" + ID);//836 - ;Delete 
			}
			else
			{
				GetString(809, ref sDisplayType, ref sHelpString);
				w("<input type='submit' class='menubutton' value='" + sDisplayType + "' name='add'>");
			}
			w("");
			
			//----------------
			w("</table></form></body></html>");

		}

		private void SuppliesSave()
		{

			if (NoAccess())
				return;
			string sDisplayTypeSave = null;
			string sHelpString = null;
			string ID = null;
			string SQL = null;
			string name = null;
			string model = null;
			string sku = null;
			string intstock = null;
			string price = null;
			string atype = null;
			string tcheck = null;
			string mode = null;
			int size = 0;
			double dPrice = 0;
			
			try
			{
				ID = RequestStr("S_ID");
				mode = RequestStr("mode");
				name = RequestStr("name");
				model = RequestStr("model");
				sku = RequestStr("sku");
				intstock = RequestStr("instock");
				price = RequestStr("price");
				atype = RequestStr("type");
		
				// Blank stock or price defaults to "0" before validation.
				if (intstock.Trim() == "")
				{
					intstock = "0";
				}
				if (price.Trim() == "")
				{
					price = "0";
				}
			
				// Deletes skip field validation.
				if (mode != "delete")
				{
					if (name.Trim() == "")
					{
						ShowErrorPage(813);
						return;
					}
					// IsNumeric accepts "2.5", but int.TryParse below then fails and stores 0 in
					// stock.
					if (Microsoft.VisualBasic.Information.IsNumeric(intstock) == false)
					{
						ShowErrorPage(1778);
						return;
					}
					if (Microsoft.VisualBasic.Information.IsNumeric(price) == false)
					{
						ShowErrorPage(1779);
						return;
					}
				}
				
				using (PSVDB dbme = NewPSVDB())
				{
				if (mode == "delete")
				{
					// Deletion is refused while any Maint row references this supply.
					tcheck = "SELECT Supplies  FROM Maint WHERE Supplies = " + (int.TryParse(ID, out size) ? size : 0);
					dbme.db.GetReader(tcheck);
					if (dbme.db.Read())
					{
						GetString(1399, ref sDisplayTypeSave, ref sHelpString);
						PopError((sDisplayTypeSave == null) ? "" : sDisplayTypeSave);
						dbme.db.CloseReader();
						return;
					}
					dbme.db.CloseReader();
					SQL = "DELETE FROM Supplies WHERE s_id=" + (int.TryParse(ID, out size) ? size : 0);
					dbme.db.ExecSql(SQL);
					Response.Redirect("SuppliesList.aspx");
					return;
				}
				
				PsvDatabase.SqlParams sqp = new PsvDatabase.SqlParams("Supplies");
				sqp.lWhereParams.Add(new PsvDatabase.SqlParams.Param("s_id",int.TryParse(ID,out size)? size:0, DType.Str));
				// Price is rounded to two places, so "3.14159" is stored as 3.14; unparsable
				// values become 0.
				sqp.SetEq("name", name, DType.Str).SetEq("model", model, DType.Str).
					SetEq("sku", sku, DType.Str).SetEq("instock",int.TryParse(intstock,out size)? size:0, DType.Int).
					SetEq("price", Math.Round(double.TryParse(price, out dPrice) ? dPrice : 0, 2), DType.Double).
					SetEq("type", atype, DType.Str).SetEq("modifiedby", iU_ID, DType.Str).
					SetEq("lastmodified", DateTime.Now, DType.Date);

				// A non-empty S_ID updates the matching row; an empty one inserts with the next id
				// from Engine.GetNextID.
				if ((ID) != "")
				{
					dbme.db.ExecSqlUpdateParams(sqp);
				}
				else
				{
					sqp.SetEq("s_id", Engine.GetNextID(dbme, "Supplies", "s_id"), DType.Int);
					dbme.db.ExecSqlInsertParams(sqp);
				}

				}
			}
			catch (Exception ex)
			{
				// Any failure shows a popup and skips the redirect.
				PopError(ex.Message);
				return;
			}

			// Success returns to the supplies list.
			Response.Redirect("SuppliesList.aspx");
		}
	}
}
