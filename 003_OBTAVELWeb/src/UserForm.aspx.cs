using System;
using System.Web;
using OBTAVEL.Common;
using PSVCore;

namespace OBTAVEL.Web
{
	/// <summary>
	/// Adds or edits an operator ([User] row of Type 0) or an operator group (Type 1), as UserList's
	/// buttons open it: UserForm.aspx adds an operator, ?mode=addgroup adds a group, ?U_ID= edits
	/// either. The password is stored as the login compares it (Engine.GetEncodedString); left empty
	/// when editing, it stays as it was.
	/// </summary>
	public class UserForm : PageBase4
	{
		protected void Page_Load(object sender, System.EventArgs e)
		{
			if (NoAccess())
				return;
			if (RequestStr("btnSave") != "")
			{
				UserSave();
				return;
			}

			int id = Convert.ToInt32(Microsoft.VisualBasic.Conversion.Val(RequestStr("U_ID")));
			bool group = RequestStr("mode") == "addgroup";
			string username = "", name = "", email = "", tel = "";

			w("<HTML><HEAD><link rel='stylesheet' type='text/css' href='css/textstyle.css'></HEAD><body bgcolor='white'>");
			if (id != 0)
			{
				using (PSVDB DB = NewPSVDB())
				{
					DB.db.DotSql.Select.All.From.Tbl("User").Where.Fld("U_ID").EQ.Val(id).GetReader();
					if (!DB.db.Read())
					{
						DB.db.CloseReader();
						ShowErrorPage(1230);    //Not found
						return;
					}
					group = DB.db.ReadInt0("Type") == 1;
					username = DB.db.ReadStrE("Username");
					name = DB.db.ReadStrE("Name");
					email = DB.db.ReadStrE("Email");
					tel = DB.db.ReadStrE("Tel");
					DB.db.CloseReader();
				}
				ShowPageHeader1(695, 2144, StringName(DDK.Edit) + ": " + HttpUtility.HtmlEncode(name));
			}
			else
			{
				ShowPageHeader2(695, group ? 2143 : 1255);    // Add Group, Add User
			}

			w("<form action='UserForm.aspx' method='post'>");
			w("<input type='hidden' name='U_ID' value='" + id + "'>");
			if (group && id == 0)
				w("<input type='hidden' name='mode' value='addgroup'>");
			w("<table cellspacing='10'>");
			if (!group)
				wField(StringName(DDK.Username), "text", "Username", username);
			wField(StringName(DDK.Name), "text", "Name", name);
			if (!group)
			{
				wField(StringName(DDK.Email), "text", "Email", email);
				wField(StringName(1260), "text", "Tel", tel);
				wField(StringName(DDK.Password), "password", "Password", "");
				wField(StringName(DDK.Confirm_Password), "password", "ConPass", "");
			}
			w("<tr><td></td><td><input type='submit' class='menubutton' name='btnSave' value='" + StringName(DDK.Save) + "'>&nbsp;");
			w("<input type=button class='menubutton' value='" + StringName(DDK.Cancel) + "' onClick='JavaScript: history.go(-1);'></td></tr>");
			w("</table></form></body></html>");
		}

		private void wField(string title, string type, string field, string value)
		{
			w("<tr><td>" + title + ":</td><td><input type='" + type + "' name='" + field + "' value='" + HttpUtility.HtmlAttributeEncode(value) + "'></td></tr>");
		}

		private void UserSave()
		{
			int id = Convert.ToInt32(Microsoft.VisualBasic.Conversion.Val(RequestStr("U_ID")));
			bool group = RequestStr("mode") == "addgroup";
			string username = RequestStr("Username").Trim();
			string name = RequestStr("Name").Trim();
			string password = RequestStr("Password");

			using (PSVDB DB = NewPSVDB())
			{
				if (id != 0)
				{
					DB.db.DotSql.Select.Fld("Type").From.Tbl("User").Where.Fld("U_ID").EQ.Val(id).GetReader();
					bool found = DB.db.Read();
					if (found)
						group = DB.db.ReadInt0("Type") == 1;
					DB.db.CloseReader();
					if (!found)
					{
						ShowErrorPage(1230);    //Not found
						return;
					}
				}
				if (name == "")
				{
					ShowErrorPage(2008);    // Missing Name.
					return;
				}
				if (!group)
				{
					if (username == "")
					{
						ShowErrorPage(2009);    // Missing Username.
						return;
					}
					DB.db.DotSql.Select.Fld("U_ID").From.Tbl("User").Where.Fld("Username").EQ.Val(username).And.Fld("U_ID").NE.Val(id).GetReader();
					bool taken = DB.db.Read();
					DB.db.CloseReader();
					if (taken)
					{
						PopError(DataDict.GetString(2010, iLanguageId).Name + " \"" + HttpUtility.HtmlEncode(username) + "\". " + DataDict.GetString(2010, iLanguageId).Desc);    // A user with this username already exists.
						return;
					}
					if (id == 0 || password != "")
					{
						if (password == "")
						{
							ShowErrorPage(MenuItems.Web_User_Blank_Error_126_1248);
							return;
						}
						if (password.Length < 6)
						{
							ShowErrorPage(MenuItems.ErrorIssues_Error_MsgBox_Text7_1249);
							return;
						}
						if (password != RequestStr("ConPass"))
						{
							ShowErrorPage(MenuItems.ErrorIssues_Error_MsgBox_Text8_1250);
							return;
						}
					}
				}

				PsvDatabase.SqlParams sqp = new PsvDatabase.SqlParams("User");
				sqp.SetEq("Name", name, DType.Str);
				if (!group)
				{
					sqp.SetEq("Username", username, DType.Str).SetEq("Email", RequestStr("Email").Trim(), DType.Str).
						SetEq("Tel", RequestStr("Tel").Trim(), DType.Str);
					if (password != "")
						sqp.SetEq("Password", Engine.GetEncodedString(password), DType.Str);
				}
				if (id != 0)
				{
					sqp.lWhereParams.Add(new PsvDatabase.SqlParams.Param("U_ID", id, DType.Int));
					DB.db.ExecSqlUpdateParams(sqp);
				}
				else
				{
					id = Engine.GetNextID(DB, "User", "U_ID");
					sqp.SetEq("U_ID", id, DType.Int).SetEq("Type", group ? 1 : 0, DType.Int);
					DB.db.ExecSqlInsertParams(sqp);
				}
			}
			Response.Redirect(group ? "UserList.aspx?U_ID=" + id : "UserList.aspx");
		}
	}
}
