/*
 * Lets a logged-in user choose which list columns are shown, which page opens by default and how
 * many rows a printed page holds, and keeps all three in one '#'-separated string. Page_Load reads
 * that string from Session["CustColumns"] and renders a GET form with column checkboxes, a
 * page-size field and a default-page list. A submit through btnSave goes to CustomizeSave instead.
 * CustomizeSave rebuilds the string as keys#default#size#, stores it in the session and in the
 * User row's Customize column, and shows a read-only summary. Requests with an empty iU_ID are
 * sent to LoginForm.aspx on both paths.
 */
namespace OBTAVEL.Web {
	using System;
	using System.Text;
	using OBTAVEL.Common;
	using PSVCore;

	/// <summary>
	///    CustomizeForm lets the user choose the list columns, default page and page size
	/// </summary>
	public class CustomizeForm : PageBase4 {
		override protected void OnInit(EventArgs e) {
			base.OnInit(e);
			InitializeComponent();
		}

		/// <summary>
		///    Required method for Designer support - do not modify
		///    the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent() {
		}

		protected void Page_Load(System.Object sender, System.EventArgs e) {
			string s = null;
			string help = null;
			short key = 0;
			short rwReq = 0;
			short readable = 0;
			string[] sAry;
			string[] sAryDefCol;
			string sDefCol = null;  // default columns
			string border;
			string ld = null;
			string personalization;
			string PageSize;

			if (iU_ID == "") {
				Response.Redirect("LoginForm.aspx");
				return;
			}
			// Only a click on the btnSave submit button puts btnSave in the query string; every
			// other request renders the form.
			if (RequestStr("btnSave") != "") {
				CustomizeSave();
				return;
			}
			ShowPageHeader(477);
			w("<form action='CustomizeForm.aspx' name='frmCust'>");

			// Appending "###" makes Split yield at least four pieces, so pieces[1] and pieces[2]
			// exist even for an empty stored value. For example, "12,34#475#20#" gives "12,34",
			// "475" and "20", and "" gives four empty pieces.
			string skey = Session["CustColumns"].ToString() + "###";
			string[] pieces = skey.Split('#');

			string strkey = pieces[0];
			if (strkey == "") {
				strkey = DefaultColumns;
			}

			// The sDefCol value left by GetKey for entry 756 becomes the list of offered column
			// keys, not the saved selection. Each of those keys must parse as an integer at
			// Convert.ToInt32 below.
			GetKey(756
				, ref s, ref key, ref rwReq, ref readable, ref ld, ref help, ref sDefCol
			);

			personalization = sDefCol;
			sAryDefCol = strkey.Split(',');
			sAry = personalization.Split(',');

			if (Engine.IsMSIE()) {
				border = "0";
			} else {
				border = "1";
			}

			w("<p><table border='" + border + "' cellspacing='1' cellpadding='1' bgcolor='gray'>");

			GetString(831, ref s, ref help);  // L_Label_Column_320
			w("<tr bgcolor='#eeeeee'><th>" + s + "</th><th>");
			GetString(423, ref s, ref help);  // L_Description_Text
			w(s + "</th><th>");
			GetString(413, ref s, ref help);  // L_Help_Text
			w(s + "</th></tr>");

			// Every checkbox shares the name 'key'. A box is pre-checked only when the key's
			// integer text appears exactly in the saved or default list.
			foreach(string skey2 in sAry) {
				int tempkey = Convert.ToInt32(skey2);

				GetString(tempkey, ref s, ref help);
				w("<tr bgcolor='white'><td align='center'><input type='checkbox' name='key' value='" + tempkey + "'");
				if (Array.IndexOf(sAryDefCol, Convert.ToString(tempkey)) >= 0)
					w(" checked ");
				w("></td>" +
					"<td align='left'>" + s + "</td>" +
					"<td><font size='-1'>" + help + "</font></td></tr>"
				);
			}

			GetString(1749, ref s, ref help);  // L_PrintPageSize_Text
			// An empty stored size piece falls back to 10 rows.
			try {
				if (pieces[2] == "")
					PageSize = "10";
				else
					PageSize = pieces[2];
			}
			catch {
				PageSize = "10";  // hard code just in case
			}
			w("<tr bgcolor='white'><td align='center'><input type='text' name='pagesize' size='3' value='" + System.Web.HttpUtility.HtmlEncode(PageSize) + "'></td>");
			w("<td align='left'>" + s + "</td>" +
				"<td><font size='-1'>" + help + "</font></td></tr>"
			);

			// This is just a script, not shown in the UI.
			w("<SCRIPT LANGUAGE='JavaScript'><!--" + Environment.NewLine +
				"//function resetDefaults(chkDef){" + Environment.NewLine +
				"function resetDefaults(){" + Environment.NewLine +
				"   var i, j;" + Environment.NewLine +
				"   var sPLDefaultColumns = '" + DefaultColumns + "';" + Environment.NewLine +
				"   var rePat = /,/;" + Environment.NewLine +
				"   var arrItem = sPLDefaultColumns.split(rePat);" + Environment.NewLine +
				"   //if (chkDef.checked == true)" + Environment.NewLine +
				"       for (i=0; i<document.frmCust.key.length; ++i){" + Environment.NewLine +
				"           document.frmCust.key[i].checked = false;" + Environment.NewLine +
				"               for (j=0; j<arrItem.length; ++j)" + Environment.NewLine +
				"                   if (document.frmCust.key[i].value == arrItem[j])" + Environment.NewLine +
				"                       document.frmCust.key[i].checked = true;}" + Environment.NewLine +
				"   document.frmCust.pagesize.value = \"10\";" + Environment.NewLine +
				"   return true;" + Environment.NewLine +
				"}" + Environment.NewLine +
				"//-->" + Environment.NewLine + "</SCRIPT>"
			);

			w("</table>" + "<p>");

			w(StringName(1700) + ": <select name='mydefault'>");
			// An option is marked selected by comparing its value with pieces[1], the stored
			// default page.
			w("<option value='2198'" + (pieces[1] == "2198" ? " selected" : "") + ">" + StringName(2198) + "</option>");
			if (Edition != "ez") {
				// A stored value of 1442 also selects the 475 option.
				w("<option value='475'" + (pieces[1] == "475" | pieces[1] == "1442" ? " selected" : "") + ">" + StringName(475) + "</option>");
				w("<option value=''" + (pieces[1] == "" ? " selected" : "") + ">" + StringName(1637) + "</option>");
				w("<option value='473'" + (pieces[1] == "473" ? " selected" : "") + ">" + StringName(473) + "</option>");
			}
			else {
				// The "ez" edition offers only 2198, 473 and 1638, and an empty stored value
				// selects 473 there.
				w("<option value='473'" + (pieces[1] == "473" || pieces[1] == "" ? " selected" : "") + ">" + StringName(473) + "</option>");
			}
			w("<option value='1638' " + (pieces[1] == "1638" ? " selected" : "") + ">" + StringName(1638) + "</option>");
			w("</select></p>");

			w("<center><input type='submit' class='menubutton' name='btnSave' value='" + StringName(809) + "'> &nbsp;&nbsp;");
			w("<input type='button' class='menubutton' value='" + StringName(785) + "' onClick='resetDefaults(); document.frmCust.submit();'> &nbsp;&nbsp;"); //on submit not fired unless onclick is in form.
			w("<input type='button' class='menubutton' value='" + StringName(710) + "' onClick='JavaScript: history.go(-1);'></form></body></html>");
		}

		private void CustomizeSave() {
			string s = null;
			string help = null;
			string strkeys;
			string strdefaultpage;
			string[] sAry;
			string PageSize;

			if (iU_ID == "") {
				Response.Redirect("LoginForm.aspx");
				return;
			}
			GetString(477, ref s, ref help);
			CreatePageHeader("FolderOptions.gif", s);
			PageSize = RequestStr("pagesize");
			// Anything IsNumeric rejects, including an empty field, is saved as 10.
			if (!Microsoft.VisualBasic.Information.IsNumeric(PageSize)) {
				PageSize = "10";
			}
			// QueryString joins the values of all checked 'key' boxes with commas, so boxes 12 and
			// 34 arrive as "12,34". When no box is checked, the null becomes an empty string.
			strkeys = (Request.QueryString["key"] ?? "").Replace(" ", ""); // avoid line wrap in the real list.
			// This is the layout Page_Load parses: keys 12,34, default 475 and size 20 give
			// "12,34#475#20#".
			strdefaultpage = strkeys + "#" + Request["mydefault"] + "#" + PageSize + "#";
			Session["CustColumns"] = strdefaultpage;
			Session["menu"] = Request["mydefault"];
			StringBuilder sb = new StringBuilder();
			sb.Append("UPDATE [User] SET [User].[Customize] = '");
			// Doubling the single quotes keeps the stored value inside one SQL string literal.
			sb.Append(strdefaultpage.Replace("'", "''"));
			sb.Append("'  WHERE ([User].U_ID) = " + iU_ID);

			using (PSVDB pdb2 = NewPSVDB()) {
				pdb2.db.ExecSql(sb.ToString());
			}

			// An empty selection is saved empty but displayed as DefaultColumns, with message 786.
			// Page_Load falls back to DefaultColumns in the same way when it shows the form again.
			if (strkeys == "") {
				strkeys = DefaultColumns;
				GetString(786, ref s, ref help);
				w("<p>" + s);
			}
			sAry = strkeys.Split(',');
			if (Engine.IsMSIE()) {
				w("<p><table border='0' cellspacing='1' cellpadding='2' bgcolor='gray'>");
			}
			else {
				w("<p><table border='1' cellspacing='1' cellpadding='1' bgcolor='gray'>");
			}

			GetString(423, ref s, ref help);
			w("<tr bgcolor='#eeeeee'><th>" + s + "</th><th>");
			GetString(413, ref s, ref help);
			w(s + "</th></tr>");

			foreach(string skey2 in sAry) {
				// Each saved key must be integer text here, or Convert.ToInt32 throws.
				int tempkey = Convert.ToInt32(skey2);

				GetString(tempkey, ref s, ref help);
				w("<tr bgcolor='white'><td align='left'>" + s + "</td>" +
					"<td><font size='-1'>" + help + "</font></td></tr>"
				);
			}

			w("<tr bgcolor='white'><td align='left'>" + StringName(1749) + "</td>" +
				"<td><font size='-1'>" + System.Web.HttpUtility.HtmlEncode(PageSize) + "</font></td></tr>"
			);

			w("</table>");
			// go(-2) steps back past the form page, while the other button's go(-1) returns to the
			// form.
			w("<p><form><input type='button' class='menubutton' value='" + StringName(787) + "' onClick='JavaScript: history.go(-2);'> &nbsp;");
			w("<input type='button' class='menubutton' value='" + StringName(710) + "' onClick='JavaScript: history.go(-1);'></form>");
		}
	}
}
