/*
 * Renders the page for editing an existing event or event group, or for creating a new one, and
 * also handles that page's own submission. Page_Load sends users who are not logged in to the
 * login page. If the save button was posted, it hands off to EventSave. Otherwise it reads the
 * Event row named by E_ID to prefill the name, severity and type, then writes the form: hidden
 * E_ID and Type fields, a severity list for groups, and client scripts for confirming a delete.
 * EventSave removes a group, updates an existing row or inserts a new one, depending on the delete
 * flag and E_ID, and then redirects to the group list.
 */
using System;
using System.ComponentModel;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

namespace OBTAVEL.Web {
	public class EventForm : PageBase4 {

#region Web Form Designer generated code
      protected override void OnInit(EventArgs e)	      {
         base.OnInit(e);
         //
         // CODEGEN: This call is required by the ASP.NET Web Form Designer.
         //
         InitializeComponent();
      }

      /// <summary>
      /// Required method for Designer support - do not modify
      /// the contents of this method with the code editor.
      /// </summary>
      [System.Diagnostics.DebuggerStepThrough]
      private void InitializeComponent()      {
      }
#endregion

      /// <summary>
      /// Gives the number in canonical digits when value parses as a long, and an empty string for
      /// anything else, such as "12x" or a value beyond the long range. Only digits from here are
      /// put into SQL text, never the raw request value.
      /// </summary>
      private static string SqlNumber(string value)
      {
         long number;
         return long.TryParse(value, out number) ? number.ToString() : "";
      }

      protected void Page_Load(System.Object sender, System.EventArgs e) {
         // Empty iU_ID means no logged-in user, so the form is never built for such a request.
         if (iU_ID == "") { Response.Redirect("LoginForm.aspx"); return; }
	      string E_ID, mode, SQL;
	      string Name="";
	      int Severity = 0;
	      string SeverityName = "", SeverityMsg="";
	      string param = "";
	      string TypeName = "";
	      string DDKey = "", GenValValues = "";
	      string[] as1;
	      int type = 0;
	      short GenValType = 0, GenValFont = 0, GenValSize = 0;
         w("<HTML><HEAD><link rel='stylesheet' type='text/css' href='css/textstyle.css'></HEAD><body bgcolor='white'>" + Environment.NewLine);

         E_ID = RequestStr("E_ID");

	      mode = RequestStr("mode");

	      // The submit button written below is named btnSave, so any value for it means the form
	      // was posted back rather than opened.
	      if (RequestStr("btnSave") != "") { EventSave(); return; }

	      using (OBTAVEL.Common.PSVDB dc = NewPSVDB()) {

	      // With an E_ID the page edits that row. Otherwise mode picks a new group (type 1) or a
	      // new plain event (type 0), each with its own page header text.
	      if (E_ID != "")
	      {
	         SQL = "SELECT * FROM [Event] WHERE E_ID = " + SqlNumber(E_ID);
            dc.db.GetReader(SQL);
            // An unknown E_ID writes message 1166 and stops before any form is written.
            if (! dc.db.Read())
	         {
                  w(StringName(1166));
	               return;
	         }

            // A plain event (type "0") whose key is not "287" takes its display name from the
            // string table by key. Groups and key-287 rows use the stored Name column.
            if ((dc.db.ReadStrE("type") == "0"  & dc.db.ReadStrE("key") != "287" ))
	         {
	            Name = StringName(dc.db.ReadInt0("key"));
	         } else {
	            Name = dc.db.ReadStrE("Name");
	         }
	         // Severity and type are read before the reader is closed, because both are needed
	         // later to preselect the severity and pick the Back link.
	         Severity = dc.db.ReadInt0("Severity");
	         type = dc.db.ReadInt0("Type");
	         dc.db.CloseReader();
	         if (type == 0)
	         {
	            GetString(850, ref TypeName, ref param); // Event
	         } else {
	            GetString(833, ref TypeName, ref param); // Event Group
	         }
	         ShowPageHeader1(853, 713);
	      } else if (mode == "addgroup") {
	         ShowPageHeader1(853, 2134);
	         type = 1;
	      } else {
	         ShowPageHeader1(853, 1168);
	         type = 0;
	      }

	      }

	      if (E_ID != "")
	      {
	         // The validate script, and the onSubmit that calls it, are written only for existing
	         // records, because only they get the Delete checkbox that the script tests.
	         w("<SCRIPT LANGUAGE='JavaScript'>" + Environment.NewLine + "<!--" + Environment.NewLine + "function validate(){" + Environment.NewLine + "if (document.frmEvent.Delete.checked == true) {" + Environment.NewLine);
	         GetString(1169, ref TypeName, ref param); // Are you sure you wish to delete this type?
	         w("   if (confirm('" + param + "')) {" + Environment.NewLine + "      return true;" + Environment.NewLine + "   } else { " + Environment.NewLine + "      return false;" + Environment.NewLine + "   }" + Environment.NewLine + "}" + Environment.NewLine + "return true;" + Environment.NewLine + "}" + Environment.NewLine + "//-->" + Environment.NewLine + "</SCRIPT>");
	         w("<form name='frmEvent' action='EventForm.aspx' onSubmit='return validate();'>");
	      } else {
	         w("<form name='frmEvent' action='EventForm.aspx'>");
	      }

	      if (E_ID != "")
	      {
	         // The hidden E_ID carries the record id into the post, which is what makes EventSave
	         // update the row instead of inserting one.
	         w("<input type='hidden' name='E_ID' value='" + E_ID + "'>");
	      }

	      // The hidden Type is only used by EventSave when inserting, so a new group posted from
	      // "addgroup" mode is stored with type 1.
	      w("<input type='hidden' name='Type' value='" + type + "'><table>");
	      GetString(423, ref param, ref TypeName); // Name
	      w("<tr><td>" + param + ":</td><td><input name='Name' value='" + HttpUtility.HtmlEncode(Name) + "' maxlength=50></td></tr>");

	      // The severity list appears only for groups, whether existing (type 1) or being added.
	      if (type == 1 | mode == "addgroup")
	      {
            w("<tr><td>" + StringName(865) + ":</td><td>"); // Severity
		      w("<Select name='severity'>");
	         w("<option value='0'></option>");
	         // GetKey fills GenValValues with a comma-separated list of string ids. Each id
	         // becomes one option.
	         GetKey(865, ref DDKey, ref GenValType, ref GenValFont, ref GenValSize, ref SeverityName, ref SeverityMsg, ref GenValValues);
	         if (GenValValues != "")
	         {
	            as1 = GenValValues.Split(',');
               foreach (string item in as1)
	            {
		            // Items are trimmed, so a list like "10, 11" still converts. A non-numeric
		            // item makes Convert.ToInt32 throw.
		            string val = item.Trim();
		            GetString1(Convert.ToInt32(val), 1, ref param, ref TypeName); // Severity
                  w("<option value='" + param + "'");
		            // The option is preselected when its value text equals the stored Severity,
		            // for example "2" against 2. A new record has Severity 0, so it keeps the
		            // empty first option.
		            if (param == Severity.ToString())
                  {
		               w(" selected");
		            }
		            w(">" + StringName(Convert.ToInt32(val)) + "</option>");
	            };
	         }
	         w("</Select></td></tr>");
	      }

	      if (E_ID != "")
	      {
	      GetString(836, ref param, ref TypeName); // Delete
	      // Ticking Delete calls toggle. It disables the Name box, saving its value in vName1, and
	      // relabels the save button as Delete. Unticking restores the value, re-enables the box
	      // and puts the Save label back.
	      w("<tr><td>" + param + ":</td><td><input type='checkbox' name='Delete' onClick='toggle(this)'> " + TypeName + "</td></tr>");
         w("    <SCRIPT LANGUAGE='JavaScript'><!--" + Environment.NewLine + "var vName, vName1;");
	      w("function toggle(chkBox){" + Environment.NewLine + "if (chkBox.checked == true){" + Environment.NewLine);
	      w("if ( typeof (document.frmEvent.Name) == 'object')     {vName1 = document.frmEvent.Name.value; document.frmEvent.Name.disabled = true;}" + Environment.NewLine);
	      GetString(836, ref param, ref TypeName); // Delete
	      w("document.frmEvent.btnSave.value = '" + param + "';" + Environment.NewLine + "}else{" + Environment.NewLine);
	      GetString(809, ref param, ref TypeName); // Save
	      w("document.frmEvent.btnSave.value = '" + param + "';" + Environment.NewLine);
	      w("if ( typeof (document.frmEvent.Name) == 'object')     {document.frmEvent.Name.value = vName1; document.frmEvent.Name.disabled = false;}" + Environment.NewLine + "}");
	      w("return true;}" + Environment.NewLine + "//-->" + Environment.NewLine + "</SCRIPT>");
	      }

	      GetString(809, ref param, ref TypeName); // Save
	      // Browsers leave disabled inputs out of a post, so enableSubmit re-enables Name first.
	      // EventSave skips the name check only when delete is set.
	      w("<tr><td></td><td><br><input type='submit' name='btnSave' class='menubutton' value='" + param + "' name='btnSave' onClick='return enableSubmit()' style='width=100'>" + 
             // Set up events so the name becomes non-disabled if any edit boxes are present
             "<SCRIPT LANGUAGE='JavaScript'><!--" + Environment.NewLine +
             "   function enableSubmit(){" + Environment.NewLine +
             "       if ( typeof (document.frmEvent.Name) == 'object')     document.frmEvent.Name.disabled = false;" + Environment.NewLine +
             "       return true;   }" + Environment.NewLine +
             "//-->" + Environment.NewLine +
             "</SCRIPT>");
	      GetString(834, ref param, ref TypeName); // Back
	      // Plain events go back to the full list, and groups go back to the group list.
	      if (type == 0)
	      {
		      wButtonLink(param, "EventList.aspx");
	      } else {
		      wButtonLink(param, "EventList.aspx?mode=groups");
	      }
	      w("</td></tr></table></form>");
	}



      /// <summary>
      /// Runs on postback. It writes only the page head and then either shows an error through
      /// PopError and stops, or changes the database and redirects.
      /// </summary>
      private void EventSave()
      {
         string E_ID, Name, Severity, Type, Condition, SQL, param = "";
         string valueStr = "";
         short event1;
         int count;
         long lng;
         if (NoAccess()) { return; }

         w("<HTML><HEAD><link rel='stylesheet' type='text/css' href='css/textstyle.css'></HEAD><body bgcolor='white'>");
         E_ID = RequestStr("E_ID");
         // The trimmed name must be non-empty unless a delete was requested. A checkbox posts a
         // value only when ticked.
         Name = System.Convert.ToString(RequestStr("Name")).Trim();
         Severity = RequestStr("Severity");
         Type = RequestStr("Type");
         Condition = RequestStr("Condition");
         string delete=RequestStr("delete");
         if (Name == "" & delete == "") {
	         GetString(813, ref param, ref valueStr);
	         PopError(param); // You must enter a NAME
	         return;
	      }
	      using (OBTAVEL.Common.PSVDB dc = NewPSVDB())
	      {
	      if (delete != "") {
		      // The row is looked up first, so a stale E_ID yields error 1166 instead of a silent
		      // no-op.
		      SQL = "SELECT * FROM [Event] WHERE E_ID = " + SqlNumber(E_ID);
            dc.db.GetReader(SQL);
		      if (! dc.db.Read()) {
               dc.db.CloseReader();
               GetString(1166, ref param, ref valueStr);
               PopError(param);  // G_ID not found
	            return;
	         }
	         event1 = Convert.ToInt16(dc.db.ReadStrE("Type"));
            dc.db.CloseReader();
		      // Only type 1 rows are removed on this path. For any other type nothing is deleted
		      // and the method goes straight to the redirect.
		      if (event1 == 1) { // It's a group, delete it and it's group associations
			      SQL = "SELECT Count(*) FROM [Alert] WHERE E_ID = " + SqlNumber(E_ID) ;
			      count = Convert.ToInt32(dc.db.ExecSqlScalar(SQL));
			      // A group that any Alert row still references cannot be deleted, and error 814
			      // is shown instead.
			      if ( count > 0) {
				      GetString(814, ref param, ref valueStr);
                  PopError(valueStr);  // The type can not be deleted, because it is in use.
					   return;
				   }
			      // The Event row goes first, then every EventGroup row that has this group as
			      // parent, so no memberships point at the removed group.
			      SQL = "DELETE FROM [Event] WHERE E_ID = " + SqlNumber(E_ID) ;
			      count = dc.db.ExecSql(SQL);
               SQL = "DELETE FROM [EventGroup] WHERE ParentE_ID = " + SqlNumber(E_ID) ;
			      count = dc.db.ExecSql(SQL);
	            }
	      } else if (E_ID != "") {
		      // Name is quote-escaped. Severity and Condition pass through Val, which reads
		      // leading numeric characters and gives 0 for empty text. The form has no Condition
		      // field, so Condition is normally empty and is written as 0. Type is not changed on
		      // update.
		      SQL = "UPDATE [Event] SET [Event].[Name] = '" + OBTAVEL.Common.Engine.EscapeSingleQuote(Name) + "', [Event].[Severity] = " + Microsoft.VisualBasic.Conversion.Val(Severity) + ", [Event].[Condition] = " + Microsoft.VisualBasic.Conversion.Val(Condition) + " WHERE [Event].[E_ID] = " + SqlNumber(E_ID);
		      count = dc.db.ExecSql(SQL);
	      } else {
               // GetNextID supplies the new E_ID, which is then used in the INSERT.
               lng = OBTAVEL.Common.Engine.GetNextID(dc, "Event", "E_ID");
		      SQL = "INSERT INTO Event ([E_ID], [Type], [Name], [Severity], [Condition]) " +
		            " VALUES (" + lng + ", " + Microsoft.VisualBasic.Conversion.Val(Type) + ", '" + OBTAVEL.Common.Engine.EscapeSingleQuote(Name) + "' , " + Microsoft.VisualBasic.Conversion.Val(Severity) + ", " + Microsoft.VisualBasic.Conversion.Val(Condition) + ")";
		      count = dc.db.ExecSql(SQL);
	      }
	      }
	      // Every successful save lands on the group list, whatever the type of the record.
	      Response.Redirect("EventList.aspx?mode=groups");
        }
    }
}
