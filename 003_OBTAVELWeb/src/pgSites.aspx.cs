/*
 * Lists remote sites from the RemoteSite table, shows an edit form for one site and saves its
 * description and status. Page_Load saves first when cmdSave is present. It then shows either the
 * edit form or the filtered list, so the save message comes before whichever view follows. A
 * status of 0 counts as active both in the list and in what the save writes.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Data.OleDb;
using PSVCore;
using OBTAVEL.Common;

namespace OBTAVEL.Web
{
	public class Sites: PageBase4
	{
		/// <summary>
		/// Submits pgform whenever the view select changes, so switching between active and all
		/// reloads the list.
		/// </summary>
		private string sOnChange = " onChange='document.pgform.submit();'";

		protected void Page_Load(object sender, System.EventArgs e)
		{
			this.ShowPageHeader(1800);

			if (this.bq("cmdSave"))
			{
				SaveData();
			}

			if (this.q("mode") == "edit")
			{
				ShowEditForm();
				return;
			}

			bool bAll = q("view") == "all";

			ShowSelectForm(bAll);
			ShowHtmlTable(EnumRemoteSites(bAll), true, 10);
		}

		private void ShowSelectForm(bool bAll)
		{
			w("<br><form name=pgform action=sites.aspx method=get>");
			w(this.StringName(716) + ": ");
			w("<select name=view"+this.sOnChange+">");
			w("<option value=active" + (bAll ? "" : " selected") + ">" + this.StringName(2151) + "</option>");
			w("<option value=all" + (bAll ? " selected" : "") + ">" + this.StringName(1257) + "</option>");
			w("</select>");
			w("</form>");
		}

		public IEnumerable<List<string>> EnumRemoteSites(bool bAll)
		{
			// Because this is an iterator, the database stays open until the caller finishes or
			// disposes the enumeration. The first row yielded is the header.
			using (var psv = EditionOption.NewPsvDatabase())
			{
				yield return new List<string> {
					this.StringName(713),
					this.StringName(423),
					this.StringName(121),
					this.StringName(716),
					this.StringName(4611),
					this.StringName(100)
				};

				var ssql = psv.DotSql.Select.All.From.Tbl("RemoteSite");
				if (!bAll)
				{
					// A null Status also counts as active here.
					ssql = ssql.Where.Fld("Status").Is.Null.Or.Fld("Status").EQ.Int(0);
				}
				ssql.GetReader();

				while (psv.Read())
				{
					int RS_ID = psv.ReadInt0("RS_ID");
					int Status = psv.ReadInt0("Status");
					string Name = psv.ReadStrN("Name");
					string Description = psv.ReadStrN("Description");
					DateTime? LastComm = psv.ReadDtn("LastComm");
				
					// Name and Description are HTML-encoded, and a null LastComm prints as an
					// empty string. Links for inactive sites add sites=all to the printers page.
					yield return new List<string> {
						"<a href='sites.aspx?mode=edit&RS_ID="+RS_ID+"'>"+this.StringName(713)+"</a>",
						HttpUtility.HtmlEncode(Name),
						HttpUtility.HtmlEncode(Description),
						(Status==0?this.StringName(2151):this.StringName(4021)),
						LastComm.ToString(),
						"<a href='printers.aspx?RS_ID="+RS_ID+(Status==0?"":"&sites=all")+"'>"+this.StringName(100)+"</a>"
					};
				}
			}
		}

		private void ShowEditForm()
		{
			// A missing or zero RS_ID writes "?" and stops. An id with no matching row writes
			// "??".
			int RS_ID = qi0("RS_ID");
			if (RS_ID == 0)
			{
				w("?");
				return;
			}
			w("<form action=sites.aspx method=post>");
			using (PSVCore.ObtavelDatabase psv = PSVCore.EditionOption.NewPsvDatabase())
			{
				psv.DotSql.Select.All.From.Tbl("RemoteSite").Where.Fld("RS_ID").EQ.Int(RS_ID).GetReader();
				if (!psv.Read())
				{
					w("??");
					return;
				}

				// SaveData reads this hidden RS_ID when the form is submitted.
				w("<input type=hidden name=RS_ID value=" + RS_ID + ">");
				wTable();
				wField(psv, "RS_ID", this.StringName(2558), PageBase4.FieldType.Label, null);
				wField(psv, "Name", this.StringName(423), PageBase4.FieldType.Label, null);
				wField(psv, "Description", this.StringName(121), PageBase4.FieldType.Text, "size=70");
				wField(psv, "Status", this.StringName(2151), PageBase4.FieldType.Checkbox, null);
				wField(psv, "LastComm", this.StringName(4611), PageBase4.FieldType.Label, null);
				w("</table>");

				w("<input type=submit value='" + this.StringName(809) + "' name=cmdSave>");
			}
			w("</form>");
		}

		private void SaveData()
		{
			int RS_ID = qi0("RS_ID");
			if (RS_ID == 0)
			{
				w("?");
				return;
			}

			string Name = q("Name");

			string Description = q("Description");
			bool Status = bq("Status");
			// A checked box saves 0 (active) and an unchecked box saves 1. Only Description and
			// Status are updated.
			int iStatus = (Status) ? 0 : 1;

			var data = new DbData();
			data.Add("Description", Description);
			data.Add("Status", iStatus);

			using (var psv = PSVCore.EditionOption.NewPsvDatabase())
			{
				// The success string appears only when exactly one row was updated. Zero or
				// several rows give the other string.
				w("<p>" + (1 == psv.Update("RemoteSite", data.Array()).Where.Fld("RS_ID").EQ.Int(RS_ID).Exec() ? this.StringName(3958) : this.StringName(3954)) + "<p>");
			}
		}
	}
}
