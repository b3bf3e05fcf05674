/*
 * Shows a pick list of operators and groups to add to a group, or of its current members to
 * remove, and saves the choice when the page is posted back with btnSave. Page_Load first checks
 * that ParentU_ID names a group row (Type 1) on both paths. It then hands the same open database
 * to MemberSave, which checks the chosen U_ID, counts the group's members and inserts or deletes
 * one [UserGroup] row before redirecting to the group's page in UserList.
 */
using System;
using System.Web;
using OBTAVEL.Common;
using PSVCore;

namespace OBTAVEL.Web
{
	/// <summary>
	/// Adds a member to an operator group, or removes one, as the group's page in UserList opens it:
	/// UserGroupForm.aspx?ParentU_ID= (Add to Group) and ?mode=remove&amp;ParentU_ID= (Remove from
	/// group). A member is a [UserGroup] row (ParentU_ID = the group, U_ID = the member).
	/// </summary>
	public class UserGroupForm : PageBase4
	{
		protected void Page_Load(object sender, System.EventArgs e)
		{
			if (NoAccess())
				return;
			int parent = Convert.ToInt32(Microsoft.VisualBasic.Conversion.Val(RequestStr("ParentU_ID")));
			bool remove = RequestStr("mode") == "remove";
			string name;

			using (PSVDB DB = NewPSVDB())
			{
				// The Type = 1 condition makes an operator's U_ID given as ParentU_ID fail as not
				// found, so this page attaches members only to groups.
				DB.db.DotSql.Select.Fld("Name").From.Tbl("User").Where.Fld("U_ID").EQ.Val(parent).And.Fld("Type").EQ.Val(1).GetReader();
				if (!DB.db.Read())
				{
					DB.db.CloseReader();
					ShowErrorPage(1230);    //Not found
					return;
				}
				name = DB.db.ReadStrE("Name");
				DB.db.CloseReader();

				if (RequestStr("btnSave") != "")
				{
					int id = Convert.ToInt32(Microsoft.VisualBasic.Conversion.Val(RequestStr("U_ID")));
					// MemberSave reuses this open connection and ends in a redirect or an error
					// page, so the form below is not written on a post.
					MemberSave(DB, parent, id, remove);
					return;
				}

				w("<HTML><HEAD><link rel='stylesheet' type='text/css' href='css/textstyle.css'></HEAD><body bgcolor='white'>");
				ShowPageHeader1(695, 2144, StringName(DDK.Group) + ": " + HttpUtility.HtmlEncode(name) + ">" + StringName(remove ? 1256 : 1255));
				w("<form action='UserGroupForm.aspx' method='post'>");
				w("<input type='hidden' name='ParentU_ID' value='" + parent + "'>");
				if (remove)
				{
					w("<input type='hidden' name='mode' value='remove'>");
					DB.db.DotSql.Select.Fld("User", "U_ID").CM.Fld("User", "Name").CM.Fld("User", "Type").From.Tbl("User").InnerJoin.Tbl("UserGroup").On.
						Fld("User", "U_ID").EQ.Fld("UserGroup", "U_ID").Where.Fld("UserGroup", "ParentU_ID").EQ.Val(parent).
						OrderBy.Fld("User", "Name").GetReader();
				}
				else
				{
					// operators and groups that are not in the group yet, the group itself left out
					DB.db.DotSql.Select.Fld("U_ID").CM.Fld("Name").CM.Fld("Type").From.Tbl("User").Where.Fld("U_ID").NE.Val(parent).
						And.Fld("U_ID").Not.In.LP.Select.Fld("U_ID").From.Tbl("UserGroup").Where.Fld("ParentU_ID").EQ.Val(parent).RP.
						OrderBy.Fld("Type").CM.Fld("Name").GetReader();
				}
				w("<p>" + StringName(DDK.User) + ": <select name='U_ID'>");
				while (DB.db.Read())
				{
					string member = HttpUtility.HtmlEncode(DB.db.ReadStrE("Name"));
					// Groups can be members too; their option text gets the Group label prefixed
					// while the option value is still the plain U_ID.
					if (DB.db.ReadInt0("Type") == 1)
						member = StringName(DDK.Group) + ": " + member;
					w("<option value='" + DB.db.ReadInt0("U_ID") + "'>" + member + "</option>");
				}
				DB.db.CloseReader();
				w("</select>");
			}
			w("<p><input type='submit' class='menubutton' name='btnSave' value='" + StringName(DDK.Save) + "'>&nbsp;");
			wButtonLink(StringName(DDK.Cancel), "UserList.aspx?U_ID=" + parent);
			w("</form></body></html>");
		}

		private void MemberSave(PSVDB DB, int parent, int id, bool remove)
		{
			// The chosen id must exist and differ from the group, so a group cannot be added to
			// itself, and a missing U_ID, read as 0, is reported as not found unless a row with
			// U_ID 0 exists.
			DB.db.DotSql.Select.Fld("Type").From.Tbl("User").Where.Fld("U_ID").EQ.Val(id).And.Fld("U_ID").NE.Val(parent).GetReader();
			bool found = DB.db.Read();
			DB.db.CloseReader();
			if (!found)
			{
				ShowErrorPage(1230);    //Not found
				return;
			}
			// One pass over the group's rows gives both its member count and whether id is among
			// them; e.g. for the administrators' group, members 1 blocks the delete below and
			// members 2 allows it.
			DB.db.DotSql.Select.Fld("U_ID").From.Tbl("UserGroup").Where.Fld("ParentU_ID").EQ.Val(parent).GetReader();
			int members = 0;
			bool member = false;
			while (DB.db.Read())
			{
				members++;
				member |= DB.db.ReadInt0("U_ID") == id;
			}
			DB.db.CloseReader();

			if (remove && member && !(parent == (int)PSVCore.Security.UserGroup.ADMINS && members == 1))  // the administrators' group keeps its last member, as UserList offers
			{
				DB.db.DotSql.Delete.Tbl("UserGroup").Where.Fld("ParentU_ID").EQ.Val(parent).And.Fld("U_ID").EQ.Val(id).Exec();
			}
			else if (!remove && !member)
			{
				// Inserting only for a non-member keeps one row per pair; a posted add for an
				// existing member, or a blocked remove, changes nothing and still redirects.
				DB.db.DotSql.Insert.Tbl("UserGroup").LP.Fld("ParentU_ID").CM.Fld("U_ID").RP.Values.LP.Val(parent).CM.Val(id).RP.Exec();
			}
			// This runs after every save, including one where neither branch changed a row.
			UsersInGroups.Clear();
			Response.Redirect("UserList.aspx?U_ID=" + parent);
		}
	}
}
