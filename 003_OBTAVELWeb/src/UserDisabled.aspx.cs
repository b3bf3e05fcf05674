/*
 * Tells a disabled user that the account is disabled, showing the signed-in name and, when one is
 * found, a mailto link to a user whose group parent id is 1, then abandons the session.
 */
using System;

namespace OBTAVEL.Web
{
	public class UserDisabled : PageBase
	{
		[System.Diagnostics.DebuggerStepThrough]
		private void InitializeComponent()
		{

		}
		public UserDisabled()
		{
		}
		protected override void OnInit(EventArgs e)
		{
			base.OnInit(e);
			InitializeComponent();
		}

		protected void Page_Load(Object sender, EventArgs e)
		{
			const string sQuery = "SELECT [User].Email, [User].Name FROM [User] INNER JOIN UserGroup ON [User].U_ID = UserGroup.U_ID WHERE Trim(Email)<>'' AND UserGroup.ParentU_ID=1";
			w("<HTML>");
			PrintTextHead();
			w("<BODY>");
			ShowPageHeader(308);

			createLineSpace();
			string sPage = null, sUserName = User.Identity.Name;
			string sDesc = null;
			GetString(398, ref sPage, ref sDesc);
			w("<P><SPAN class=\"pageRedTopic\">" + sPage + " <I>" + sUserName + "</I> " + sDesc + ".</SPAN></P>");
			string sEmail = "";
			 using (OBTAVEL.Common.PSVDB pdb = NewPSVDB())
			{
				pdb.db.GetReader(sQuery);
				// Only the first row is read; the link is written only when its Email is neither
				// DBNull nor empty.
				if (pdb.db.Read() && !Convert.IsDBNull(pdb.db.ReadStrN("Email"))
					&& pdb.db.ReadStrE("Email") != "") 
				{
					sEmail = "(<A href='mailto:" + pdb.db.ReadStrE("Email") + "'>" + pdb.db.ReadStrE("Email")  + "</A>)";
				}
				pdb.db.CloseReader();
			}
			GetString(403, ref sPage, ref sDesc);
			w("<P>" + sPage + sEmail + " " + sDesc +".</P>");

			w("</BODY></HTML>");
			// Runs after the whole page is written, so the next request starts a new session.
			Session.Abandon();
		}
	}
}
