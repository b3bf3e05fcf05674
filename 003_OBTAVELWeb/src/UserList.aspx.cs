/*
 * Renders one of three HTML lists of User records, chosen by the query string. A non-zero U_ID
 * shows the members of that group, mode "groups" shows all Type 1 records, and otherwise all Type
 * 0 users are shown. The first half writes the header and buttons for the chosen view, with add,
 * edit, import and membership buttons only for administrators. The second half picks the matching
 * SQL and column headers and writes one table row per record. One PSVDB stays open throughout, and
 * a second one is opened for each user row to choose the admin icon.
 */
using System;
using System.ComponentModel;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using OBTAVEL.Common;
using PSVCore;

namespace OBTAVEL.Web
{
	public class UserList : OBTAVEL.Web.PageBase4
	{

		#region Web Form Designer generated code
		override protected void OnInit(EventArgs e)
		{
			base.OnInit(e);
			//
			// CODEGEN: This call is required by the ASP.NET Web Form Designer.
			//
			InitializeComponent();
		}
		
		/// <summary>
		///		Required method for Designer support - do not modify
		///		the contents of this method with the code editor.
		/// </summary>
		[System.Diagnostics.DebuggerStepThrough]
		private void InitializeComponent()
		{    
        }
		#endregion

		protected void Page_Load(object sender, System.EventArgs e)
		{			
			string sql = null;
			string mode = null;
			string u_id = null;
			string check = null;
			string user = null;
			string name = null;
			string email = null;
			string tel = null;
			int id = 0;
			int type = 0;
			int adminnum = 0;

			// Read once and reused for every button and for the extra edit column in both headers
			// and rows, so their column counts stay aligned.
			bool isadmin = UserIsAdmin();

			w("<HTML><HEAD><link rel='stylesheet' type='text/css' href='css/textstyle.css'></HEAD><body bgcolor='white'>");

			// A missing U_ID gives 0 and selects one of the list views; a non-numeric value makes
			// Convert.ToInt32 throw.
			id = Convert.ToInt32(Request.QueryString["U_ID"]);
			mode = RequestStr("mode");
			id = Convert.ToInt32(Microsoft.VisualBasic.Conversion.Val(id.ToString()));
			using (var DB = NewPSVDB())
			{
				if (id != 0)
				{
					sql = "SELECT * FROM [User] WHERE U_ID = " + id;
					DB.db.GetReader(sql);
					// An unknown id writes the not-found string and stops before any table is
					// written.
					if (!DB.db.Read())   //No User
					{
						w(StringName(1230));    //Not found
						DB.db.CloseReader();
						return;
					}
					u_id = DB.db.ReadStrE("U_ID");
					name = DB.db.ReadStrE("Name");
					DB.db.CloseReader();
						// In this view the record is treated as a group: the header names it, and
						// the buttons lead to membership and edit forms for this U_ID.
						ShowPageHeader1(695, 2144, StringName(833) + ": " + HttpUtility.HtmlEncode(name));
						w("<p><form>" + Environment.NewLine);
						wButtonLink(StringName(1238), "UserList.aspx");
                        wButtonLink(StringName(1263), "UserList.aspx?mode=groups");
						if (isadmin)   //admin rights
						{
							wButtonLink(StringName(1255), "UserGroupForm.aspx?ParentU_ID=" + id);  // Add to Group
							// Counts the UserGroup rows whose ParentU_ID is this record, that is,
							// its members.
							sql = "SELECT count(*) FROM [UserGroup] WHERE ParentU_ID = " + id;
							adminnum = Convert.ToInt32(DB.db.ExecSqlScalar(sql));
							// The Remove button needs at least one member. For U_ID 1, the id the
							// rows below test for the admin icon, it is hidden when exactly one
							// member is left: id 1 with 2 members shows it, with 1 member it does
							// not.
							if (adminnum > 0 && !(id == 1 & adminnum == 1))      //dont allow remove admin group from admin user
							{
								wButtonLink(StringName(1256), "UserGroupForm.aspx?mode=remove&ParentU_ID=" + id);      // Remove from grou
							}
							wButtonLink(StringName(713), "UserForm.aspx?U_ID=" + id);    // Edit
						}
				}
                else if (mode == "groups")
                {
                    ShowPageHeader2(695, 1263);	//Users, Groups
                    w("<p><form>" + Environment.NewLine);
                    wButtonLink(StringName(1238), "UserList.aspx");
                    if (isadmin)
                    {
                        wButtonLink(StringName(2143), "UserForm.aspx?mode=addgroup");   // Add Group
                    }
                }
                else
				{
					ShowPageHeader1(695, 1257);
                    // The domain-app note appears only when the session holds a WinDomain value;
                    // Brand 23 uses string 2540 and every other brand uses 2152.
                    if (Convert.ToString(Session["WinDomain"]).Length != 0)
                    {
                        if (Brand == 23)
                        {
                            w("<P><SPAN class='pageSubHeader'>" + StringName(2540) + "</SPAN><BR>" + DataDict.GetString(2540, iLanguageId).Desc + "</P>");	// download Windows Domain App, PSV_WinDomain.exe, to automatically add user accounts
                        }
                        else
                        {
                            w("<P><SPAN class='pageSubHeader'>" + StringName(2152) + "</SPAN><BR>" + DataDict.GetString(2152, iLanguageId).Desc + "</P>");	// download Windows Domain App, PSV_WinDomain.exe, to automatically add user accounts
                        }
                    }
					w("<form>" + Environment.NewLine);	// stop postback errors to prevent repend of u_id
                    wButtonLink(StringName(1263), "UserList.aspx?mode=groups");  // Groups
                    if (isadmin)   //admin rights
					{
						wButtonLink(StringName(1255), "UserForm.aspx");  // Add
						wButtonLink(StringName(2007), "UserImportForm.aspx");    //Import
					}
				}

				//print messages
				w("<p>");

				WriteHtmlTable();

				//headers
				if (id != 0)
				{
					// Members are joined through UserGroup, so the result can hold both users and
					// groups, and the Type test in the loop renders each kind.
					sql = "SELECT [User].* FROM [User] INNER JOIN [UserGroup] ON [User].U_ID = UserGroup.U_ID WHERE UserGroup.ParentU_ID = " + id;
					w("<tr bgcolor='#eeeeee'>");
					if (isadmin)  //admin rights
					{
						w("<th>" + StringName(713) + "</th>");   //edit
					}
					w("<th>" + StringName(795) + "</th><th>" + StringName(1258) + "</th><th>" + StringName(1259) + "</th><th>" + StringName(1260) + "</th></tr>");
				}
				else if (mode == "groups")
				{
					// Groups and users live in the same table and are told apart by Type; both
					// lists are ordered by Name.
					sql = "SELECT Type, U_ID, Username, Name, Email, Tel FROM [User] Where Type = 1 ORDER BY Name";
					w("<tr bgcolor='#eeeeee'><th>" + StringName(720) + "</th><th>" + StringName(424) + "</th></tr>");
				}
				else
				{
					sql = "SELECT Type, U_ID, Username, Name, Email, Tel FROM [User] Where Type = 0 ORDER BY Name";
					w("<tr bgcolor='#eeeeee'>");
					if (isadmin)      //admin rights
					{
						w("<th>" + StringName(713) + "</th>");   //edit
					}
					w("<th>" + StringName(795) + "</th><th>" + StringName(1258) + "</th><th>" + StringName(1259) + "</th><th>" + StringName(1260) + "</th></tr>");

				}
				// Runs whichever query the branch above chose, on the connection already used for
				// the header.
				DB.db.GetReader(sql);
				while (DB.db.Read())
				{
					u_id = DB.db.ReadStrE("U_ID");
					user = HttpUtility.HtmlEncode(DB.db.ReadStrE("Username"));
					// &nbsp; is appended to name and tel so a cell still has content when the
					// value is empty.
					name = HttpUtility.HtmlEncode(DB.db.ReadStrE("Name")) + "&nbsp;";
					email = HttpUtility.HtmlEncode(DB.db.ReadStrE("Email"));
					tel = HttpUtility.HtmlEncode(DB.db.ReadStrE("Tel")) + "&nbsp;";
					type = DB.db.ReadInt0("Type");
					//cols
					w("<tr bgcolor='white'>");
					//value
					if (type == 0)   //Users
					{
						if (isadmin)   //--!! convoluted way to get admin ico :-) edit
						{
							// A user gets the admin icon when it has a UserGroup row under
							// ParentU_ID 1. A separate PSVDB is used because DB still has the list
							// reader open.
							check = "SELECT * FROM UserGroup WHERE U_ID = " + u_id + " AND ParentU_ID = " + 1;
							OBTAVEL.Common.PSVDB DB1 = NewPSVDB();
							try
							{
								DB1.db.GetReader(check);
								if (!DB1.db.Read())
								{
									w("<td align='center'> <a href='UserForm.aspx?U_ID=" + u_id + "'><img src='icons/user16.gif' border='0'></a> </td>");
								}
								else
								{
									w("<td align='center'> <a href='UserForm.aspx?U_ID=" + u_id + "'><img src='icons/user16admin.gif' alt='Administrator' border='0'></a> </td>");
								}
								DB1.db.CloseReader();
							}
							finally
							{
								if (DB1 != null)
									DB1.Dispose();
							}
						}
						w("<td> " + user + " </td>");
						w("<td> " + name + " </td>");
						w("<td> <a href='mailto:" + email + "'>" + email + "</a>&nbsp;</td>");
						w("<td> " + tel + " </td>");
					}
					else    //Group
					{
						// Group rows link back to this page with their U_ID, which opens the
						// member view for that group.
						w("<td align='center'> <a href='UserList.aspx?U_ID=" + u_id + "'><img src='icons/user-folder16.gif' border='0'></a> </td>");
						w("<td> " + name + " </td>");
					}
					w("");
				}
				DB.db.CloseReader();
				w("</table></form></body></html>");
			}
		}
	}
}
