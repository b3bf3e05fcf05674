/*
 * Serves the add, edit and delete form for an Event row. Page_Load exits when NoAccess is true and
 * shows a status-message table for mode ViewMessages. Otherwise it checks posted buttons in order:
 * delete removes the row, add rejects a duplicate name before inserting, and save rejects a name
 * used by another event before updating by E_ID; each then redirects to EventList.aspx. With no
 * button posted it loads the event named by E_ID, or blank defaults, and writes the form, severity
 * list and alert-code checkboxes.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

using PSVCore;
using OBTAVEL.Common;

namespace OBTAVEL.Web
{
	public class EventAdd : OBTAVEL.Web.PageBase4
	{
		/// <summary>
		/// Holds the name as loaded, sent back in the hidden EName input so a save may keep its own
		/// name.
		/// </summary>
		public string eName = "";
		protected void Page_Load(object sender, System.EventArgs e)
		{
			if (NoAccess())
			{
				return;
			}
	        
			if (q("mode") == "ViewMessages")
			{
				ViewMessages();
		        return;
			}
			
			string iE_ID = null;
			string sSQL = null;
			string sName = "";
			using (PSVDB pdb = NewPSVDB())
			{
				// Delete is tested first because the delete checkbox is posted together with the
				// save button, so ticking it deletes instead of saving.
				if (!(RequestStr("delete") == ""))
				{
					DeleteEventFromDb(pdb);
					Response.Redirect("EventList.aspx");
					return;
				}
				else if (!(RequestStr("add") == ""))
				{
					PsvDatabase.SqlParams p0 = new PsvDatabase.SqlParams(pdb.db);
					string sSQLCheck = RequestStr("Name");
					// The name is passed as a parameter; a count above zero shows an error and
					// returns before any insert.
					sSQL = "Select count([Event].[Name]) as EventCount from [Event] Where [Event].[Name] = " + p0.NewParam(sSQLCheck, DType.Str);
					pdb.db.GetReaderParams(sSQL,p0);
					if (pdb.db.Read() && pdb.db.ReadInt0("EventCount") > 0)
					{
						PopError(StringName(DDK.LicenseSiteEdit_aspx_SubmitBtn_Click_A_agent_with_this_name_already_exists));
						return;
					}

					AddEventToDb(pdb);

					Response.Redirect("EventList.aspx");
					return;
				}
				else
				{
					// E_ID is empty for a new event; a non-empty value both selects the row to
					// load and keys the save.
					iE_ID = RequestStr("E_ID");
					if (!(RequestStr("save") == ""))
					{
						eName = RequestStr("EName").ToString();
						sSQL = "Select [Event].[Name] FROM Event";
						pdb.db.GetReader(sSQL);
						
						while (pdb.db.Read())
						{
							// Any stored name equal to the posted one, other than the original
							// EName, rejects the save. Renaming 'Paper' to 'Toner' fails when
							// 'Toner' exists, while saving 'Paper' unchanged passes. The reader is
							// closed on both exits.
							if (pdb.db.ReadStrE("Name") == Request["Name"].ToString() && pdb.db.ReadStrE("Name") != eName)
							{
								pdb.db.CloseReader();
								PopError(StringName(DDK.LicenseSiteEdit_aspx_SubmitBtn_Click_A_agent_with_this_name_already_exists));
								return;
							}
						}
						pdb.db.CloseReader();

						PsvDatabase.SqlParams pp = new PsvDatabase.SqlParams("Event");
						pp.WhereEq("E_ID", iE_ID, DType.Int);
						pp.SetEq("Name", RequestStr("Name"), DType.Str);
						// Value gets the posted codes with spaces removed, and Severity is written
						// as an integer.
						pp.SetEq("Value", qs("codes").Replace(" ", ""), DType.Xml);
						pp.SetEq("Severity", RequestStr("Severity"), DType.Int);
						pp.SetEq("Status", RequestStr("Status"), DType.Xml);
						pdb.db.ExecSqlUpdateParams(pp);
						Response.Redirect("EventList.aspx");
						return;
					}
				}
			
				string sID = null;
				string sLanguage = null;
				string sDesc = null;
				string sFam = null;
				string[] sCodes = null;
				string sCodeList = null;
				string sVersion = null;
				string sCodesChecked = null;
				string sChecked = null;
                string sDevice = null;
                string sSeverity = null;
                short iValueRow = 0;
                short iValueCol = 0;
				short iValueLen = 0;
				string sSeverities = null;

				w("<HTML><HEAD><link rel='stylesheet' type='text/css' href='css/textstyle.css'>");
				
				wScriptValidate();
				w("</HEAD><body bgcolor='white'>");
				sName = StringName(DDK.EventAdd_aspx_Edit_Event);
				// Read errors are logged rather than shown, the reader is closed in finally, and
				// the fields stay null when no row matches.
				if (iE_ID != "")
				{
					try
					{
						PsvDatabase.SqlParams pSel = new PsvDatabase.SqlParams(pdb.db);
						sSQL = "SELECT * FROM [Event] WHERE E_ID = " + pSel.NewParam(iE_ID, DType.Int);
						pdb.db.GetReaderParams(sSQL, pSel);
						if (pdb.db.Read())
						{
							sDevice = pdb.db.ReadStrE("Name");
							eName = sDevice;
							sCodesChecked = pdb.db.ReadStrE("Value");
							sSeverity = pdb.db.ReadStrE("Severity");
							sVersion = pdb.db.ReadStrE("Status");
						}
					}
					catch(Exception ex)
					{
						Engine.LogError(ex);
					}
					finally
					{
						pdb.db.CloseReader();
					}
				}
				else
				{
					StringName(DDK.LicenseSite_aspx_AddNew);
					sDevice = "";
					sCodesChecked = "";
					// A new event starts with severity '0', which selects the blank first option.
					sSeverity = "0";
				}

			
				ShowPageHeader2((int)DDK.LicenseSite_aspx_Event, (int)DDK.LicenseSite_aspx_AddNew);
				w("<form name='frmEvent' method='POST' action='EventAdd.aspx' "
				+ "onSubmit='return validate(this)'>");
				w("<input type='hidden' value='" + HttpUtility.HtmlEncode(eName) + "' name='EName' >");
				w("<table border='0' cellspacing='1' bgcolor='white'>");
				w("<tr><td>" + StringName(DDK.LicenseSite_aspx_Name) + ":</td><td><input name='name' value=\"" + HttpUtility.HtmlEncode(sDevice) + "\" maxlength=50></td></tr>");
				w("<tr><td>" + StringName(DDK.LogonHard_aspx_Severity) + ":</td><td><Select name='severity'>");
				w("<option value='0'></option>");
				// GetKey returns the severity ids as a comma list in its last argument. Each is
				// trimmed and passed to Convert.ToInt32, and an option is selected when its sID
				// equals the stored severity.
				GetKey(Convert.ToInt32(DDK.LogonHard_aspx_Severity), ref sDesc, ref iValueRow, ref iValueCol, ref iValueLen, ref sLanguage, ref sFam, ref sSeverities);
				if ((Convert.ToString(sSeverities ?? "").Trim() != ""))
				{
					foreach (string s1 in sSeverities.Split(','))
					{
						string st0 = s1;
						st0 = st0.Trim();
						GetString1(Convert.ToInt32(st0), 1, ref sID, ref sDesc);
						w("<option value='" + sID + "'");
						if ((sID == (sSeverity ?? "")))
						{
							w(" selected");
						}
						w(">" + StringName(Convert.ToInt32(st0)) + "</option>");
					}
				}
				w("</select></td></tr>");
				w("<tr><td><a target=_blank title='View available status messages' href=EventAdd.aspx?mode=ViewMessages>" + StringName(DDK.TPM) + "</a>:</td><td><input name=status value=\"" + HttpUtility.HtmlEncode(sVersion) + "\" size=100> (" + StringName(DDK.Common_xml) + ")</td></tr>");
				// Only an existing event gets the delete row. When the box is ticked, the script
				// saves and disables the name field and relabels the save button; unticking
				// restores both. A disabled field is not posted, so a delete carries no Name.
				if (iE_ID != "")
				{
					GetString((int)DDK.LicenseSite_aspx_Delete_this_device, ref sID, ref sDesc);
					w("<tr><td>" + sID + ":</td><td><input type='checkbox' name='delete' onClick='toggle(this)'> " + sDesc + "</td></tr>");
					w("    <SCRIPT LANGUAGE='JavaScript'><!--" + Environment.NewLine + "var vName, vName1;"
					+ "function toggle(chkBox){" + Environment.NewLine
					+ "if (chkBox.checked == true){" + Environment.NewLine
					+ "if ( typeof (document.frmEvent.name) == 'object') " + "    {vName1 = document.frmEvent.name.value; "
					+ "document.frmEvent.name.disabled = true;}" + Environment.NewLine);
					GetString((int)DDK.LicenseSite_aspx_Delete_this_device, ref sID, ref sDesc);
					w("document.frmEvent.save.value = '" + sID + "';" + Environment.NewLine
					+ "}else{" + Environment.NewLine);
					GetString((int)DDK.Common_Save, ref sID, ref sDesc);
					w("document.frmEvent.save.value = '" + sID + "';" + Environment.NewLine
					+ "if ( typeof (document.frmEvent.name) == 'object') " + "    {document.frmEvent.name.value = vName1; "
					+ "document.frmEvent.name.disabled = false;}" + Environment.NewLine
					+ "}return true;}" + Environment.NewLine + "//-->" + Environment.NewLine
					+ "</SCRIPT>");
				}

		        w("");
				wCancelButton();
				w("");
				wSaveButton(iE_ID);
				w("");
				w("</table>");
				GetKey((int)PsvKeys.alert_codes, ref sDesc, ref iValueRow, ref iValueCol, ref iValueLen, ref sLanguage, ref sFam, ref sCodeList);
				
				string sTmp = null;
				sCodes = sCodeList.Split(',');
				w("<br><table border='0' cellspacing='1' bgcolor='gray'><tr bgcolor='#EEEEEE'><th>" + StringName(DDK.Widget_btnSelect) + "</th><th>" + StringName(DDK.LogonHard_aspx_Severity) + "</th><th>" + StringName(DDK.MGuidelineEdit_aspx_Code) + "</th><th>" + StringName(DDK.Work_Instruction) + "</th></tr>");
				// Entries that do not parse as integers, or whose code string from GetString1 is
				// empty, get no row.
				foreach (string fd0 in sCodes)
				{
					string cd = fd0;
					int codeInt;
					if (int.TryParse(cd, out codeInt))
					{
						GetString1(codeInt, 3, ref sTmp, ref sDesc);
						sTmp = sTmp.Trim();
						if (!string.IsNullOrEmpty(sTmp))
						{
							w("<tr bgcolor='white'>");
							// The checked state is a substring test on the stored Value, so code
							// '1' shows checked when Value holds '12'.
							if (sCodesChecked.IndexOf(sTmp, 0) + 1 > 0)
							{
								sChecked = " checked ";
							}
							else
							{
								sChecked = "";
							}
							w("<td align='center'><input type='checkbox' name='codes' value='" + sTmp + "' " + sChecked + "></td>");
							GetString1(codeInt, 1, ref sID, ref sDesc);	
							w("<td align='center'>" + Engine.EventStatusIcon(sID) + "</td>");
							GetString(codeInt, ref sID, ref sDesc);
							w("<td align='center'>" + sTmp + "</td>");
							w("<td>&nbsp;" + sID + "</td>");
							w("");
						}
					}
				}
				w("</table><P>");
				w("</form></body></html>");
			}
		}

		private void wCancelButton()
		{
			string sViewName = StringName(DDK.Common_Cancel);
			wButtonLink(sViewName, "EventList.aspx");
		}

		/// <summary>
		/// The button's name picks the branch on postback: an existing event posts save plus a
		/// hidden E_ID, and a new one posts add.
		/// </summary>
		private void wSaveButton(string iE_ID)
		{
			if (iE_ID != "")
			{
				var sViewName0 = StringName(DDK.Common_Save);
				w("<input type='submit' class='menubutton' value='" + sViewName0 + "' name='save' >");
				w("<input type='hidden' value='" + iE_ID + "' name='E_ID' >");
			}
			else
			{
				var sViewName1 = StringName(DDK.LicenseSite_aspx_AddNew);
				w("<input type='submit' class='menubutton' value='" + sViewName1 + "' name='add' >");
			}
		}

		/// <summary>
		/// The client check rejects a blank or whitespace-only name and requires either a ticked
		/// code or a non-empty status.
		/// </summary>
		private void wScriptValidate()
		{
			w("<Script language='javascript'>");
			w("    function validate(theForm) {");
			w("        re = /^\\s*$/;");
			w("        if ( re.test(theForm.name.value) ) {");
			w("            window.alert('" + StringName(DDK.Common_Request_A_valid_name_for_this_event) + "');");
			w("            theForm.name.focus();");
			w("            return false;");
			w("        }");
			w("        var blncode = false;");
			w("        for (var i=0; i < theForm.codes.length; i++) {");
			w("            if ( theForm.codes[i].checked ) {");
			w("                blncode = true;");
			w("                break;");
			w("            }");
			w("        }");
			w("        if ( ! blncode && theForm.status.value == '' ) {");
			w("            window.alert('" + StringName(DDK.Common_Please_check_at_least_one_agent_event_or_select_at_least_one_status_message) + "');");
			w("            theForm.name.focus();");
			w("            return false;");
			w("        }");
			w("        return true;");
			w("    }");
			w("</Script>");
		}

		/// <summary>
		/// The id comes from Engine.GetNextID, and Type and Key are fixed. Value is written only
		/// when at least one code box was posted.
		/// </summary>
		private void AddEventToDb(PSVDB pdb)
		{
			int iE_ID = 0;

			iE_ID = Engine.GetNextID(pdb, "Event", "E_ID");
				
			PsvDatabase.SqlParams p = new PsvDatabase.SqlParams("Event");
			p.SetEq("E_ID", iE_ID, DType.Int);
			p.SetEq("Type", 0, DType.Int);
			p.SetEq("Key", 287, DType.Int);
			p.SetEq("Name", RequestStr("Name"), DType.Str);
			if ((Request.Form["codes"] != null))
			{
				p.SetEq("Value", Request.Form["codes"].ToString().Replace(" ", ""), DType.Xml);
			}
			p.SetEq("Severity", RequestStr("Severity"), DType.Int);
			p.SetEq("Status", RequestStr("Status"), DType.Xml);
			pdb.db.ExecSqlInsertParams(p);
		}

		private void DeleteEventFromDb(PSVDB pdb)
		{
			string iE_ID = RequestStr("E_ID");
			int iID;
			// A non-numeric E_ID returns without deleting; because only the parsed int is
			// concatenated, the SQL can only hold a number.
			if (!int.TryParse(iE_ID, out iID))
			{
				return;
			}
			string sSQL = ("DELETE FROM [Event] WHERE E_ID = " + iID);
			pdb.db.ExecSql(sSQL);
		}

		/// <summary>
		/// Reads the CSV below PsvConfig.TargetDirectory, treats its first row as the header and
		/// writes it as one HTML table.
		/// </summary>
		private void ViewMessages()
		{
			w("<html><body>");
		    w("<h3>B6500 Status Messages</h3>");

		    string sFileName = PsvConfig.TargetDirectory + "\\ModelX\\Devices\\B679\\B6500_Status_Messages.csv";
			FormatDataTable fd = new FormatDataTable();
			fd.llData = ParseCSV.ParseFile(sFileName);
			fd.iCountHeader = 1;
			w(fd.SimpleHtmlTable(true));
			
			w("</body></html>");
		}
	}
}
