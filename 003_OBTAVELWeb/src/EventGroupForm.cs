/*
 * Adds a plain event to an event group, or removes one, using rows in the EventGroup table.
 * Page_Load checks access and sends delete-mode requests and posted forms to EventGroupSave.
 * Otherwise it loads the parent group named by ParentE_ID for the page header, then writes a form
 * with a hidden ParentE_ID and a list of every type 0 event. EventGroupSave deletes the matching
 * parent/member row, or inserts it when it is not already present, and then redirects to the
 * group's member list.
 */
using System;
using System.ComponentModel;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using PSVCore;

namespace OBTAVEL.Web {
    public class EventGroupForm : PageBase4
    {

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
      /// Turns the value into canonical long digits, or an empty string when it does not parse,
      /// before it is placed in SQL text.
      /// </summary>
      private static string SqlNumber(string value)
      {
         long number;
         return long.TryParse(value, out number) ? number.ToString() : "";
      }

      protected void Page_Load(System.Object sender, System.EventArgs e) {
	      string ParentE_ID, E_ID, mode, SQL;
	      string Name="";
	      string lv = "", lm="";
	      string TypeName = "", SeverityName = "";
	      string param = "";
	      if (NoAccess()) { return; }

         w("<HTML><HEAD><link rel='stylesheet' type='text/css' href='css/textstyle.css'></HEAD><body bgcolor='white'>");

	      ParentE_ID = RequestStr("ParentE_ID");

	      mode = RequestStr("mode");
	      // Remove links in the member list arrive with mode=delete, and the form posts btnSave.
	      // Both are handled without rendering anything.
	      if (mode == "delete" || RequestStr("btnSave") != "") { EventGroupSave(); return; }

	      // Without a parent group id there is nothing to add to, so error 797 is shown.
	      if (ParentE_ID == "")
	      {
            GetString(797, ref param, ref TypeName);
            PopError(param); // You must enter the type ID
	         return;
	      }

	      using (OBTAVEL.Common.PSVDB dc = NewPSVDB())
	      {
	      SQL = "SELECT * FROM [Event] WHERE E_ID = " + SqlNumber(ParentE_ID);
	      dc.db.GetReader(SQL);
	      if (!dc.db.Read()) {
               dc.db.CloseReader();
               GetString(1166, ref param, ref TypeName);
               PopError(param);  // G_ID not found
	         return;
	      }

	      // Same naming rule as elsewhere: plain events other than key 287 use the string table,
	      // and all other rows use the stored Name.
	      if ((dc.db.ReadStrE("type") == "0"  & dc.db.ReadStrE("key") != "287" )) { 
	         Name = StringName(dc.db.ReadInt0("key"));
	      } else {
	         Name = dc.db.ReadStrE("Name");
	      }
            dc.db.CloseReader();

	      // "remove" only changes the header text and help topic. The form written below is the
	      // same in both cases.
	      if (mode == "remove") {
            GetString(853, ref param, ref TypeName); // Email Alert
            GetString(833, ref SeverityName, ref TypeName); // Event Group
            GetString(812, ref lm, ref TypeName); // Delete
            GetString(850, ref lv, ref TypeName); // Event
            CreatePageHeader("events-folder.gif", param + " > " + SeverityName + ": " + Name +
               " > " + "<span class=pageSubHeader>" + lm + " " + lv + " </span>", "help", "eventGroupRemove", true);
	         createLineSpace();
	      } else {
            GetString(853, ref param, ref TypeName); // Email Alert
            GetString(833, ref SeverityName, ref TypeName); // Event Group
            GetString(1168, ref lm, ref lv); // Add Group
            CreatePageHeader("events-folder.gif", param + " > " + SeverityName + ": " + Name +
               " > " + "<span class=pageSubHeader>" + lm + " </span>", "help", "eventGroupAdd", true);
	         createLineSpace();
		   }

	      w("<form action='EventGroupForm.aspx'>");
	      // ParentE_ID travels through the post so EventGroupSave knows which group to change and
	      // where to return.
	      w("<input type='hidden' name='ParentE_ID' value='" + ParentE_ID + "'>");
	      GetString(850, ref param, ref TypeName); // Event
	      w("<p>" + param + ": <select name='E_ID'>");
	      w("<option></option>");
	      // Only plain events (type 0) can be members. Rows are sorted by the stored Name column,
	      // even though the label shown may come from the string table.
	      SQL = "SELECT * FROM [Event] WHERE Type = 0 order by NAME";
            dc.db.GetReader(SQL);
	      while ( dc.db.Read()) {
	         E_ID = dc.db.ReadStrE("E_ID");
	         if ((dc.db.ReadStrE("type") == "0"  & dc.db.ReadStrE("key") != "287" )) { 
	            Name = StringName(dc.db.ReadInt0("key"));  
                  } else {
                     Name = dc.db.ReadStrE("Name");
                  }
	         // The option value is the member E_ID that EventGroupSave pairs with ParentE_ID.
	         w("<option value='" + E_ID + "'>" + Name + "</option>");
	         }
            dc.db.CloseReader();
	      }
	      GetString(809, ref param, ref TypeName); // save
	      w("</select><p><input type='submit' class='menubutton' name='btnSave' value='" + param + "'>");
	      GetString(834, ref param, ref TypeName); // back
	      // Back returns to this group's member list in EventList.
	      wButtonLink(param, "EventList.aspx?E_ID=" + ParentE_ID);
	      w("</form></body></html>");
	   }

      private void EventGroupSave()
      {
	      string ParentE_ID, E_ID="", mode, SQL;
	      int count;
	      if (NoAccess()) { return; }

         ParentE_ID = RequestStr("ParentE_ID");
         E_ID = RequestStr("E_ID");

         mode = RequestStr("mode");
	      using (OBTAVEL.Common.PSVDB dc = NewPSVDB())
	      {
	      if (mode == "delete") {
		      // Removes only the single row that matches both the parent and the member id.
		      SQL = "DELETE FROM [EventGroup] WHERE ParentE_ID = " + SqlNumber(ParentE_ID) + " AND E_ID = " + SqlNumber(E_ID);
		      count = dc.db.ExecSql(SQL);
	      } else {
		      // Checking the count first means posting the same pair twice still leaves exactly
		      // one EventGroup row.
		      SQL = "SELECT Count(*) FROM [EventGroup] WHERE ParentE_ID = " + SqlNumber(ParentE_ID) + " AND E_ID = " + SqlNumber(E_ID);
		      count = Convert.ToInt32(dc.db.ExecSqlScalar(SQL));
		      if (count == 0) {
			      SQL = "INSERT INTO EventGroup ([ParentE_ID], [E_ID])  VALUES (" + SqlNumber(ParentE_ID) + ", " + SqlNumber(E_ID) + ")";
			      count = dc.db.ExecSql(SQL);
		      }
		   }
	      }
	      // The redirect happens after either branch, returning to the parent group's member list.
	      Response.Redirect("EventList.aspx?E_ID=" + ParentE_ID);
        }
    }
}
