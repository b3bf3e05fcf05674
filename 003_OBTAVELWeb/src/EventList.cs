/*
 * Lists events in one of three views picked from the query string: the members of one group when
 * E_ID is a non-zero number, all groups when mode=groups, and otherwise all plain events.
 * Page_Load sends anonymous users to login. It then writes a header and navigation buttons for the
 * chosen view, with admin-only buttons gated by UserIsAdmin and sFeatures. Next it builds that
 * view's SQL and column headers, then writes one table row per Event row. Each row gets a severity
 * icon and links to the event, the group or, for admins in group view, the remove action in
 * EventGroupForm.
 */
using System;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using PSVCore;
using OBTAVEL.Common;

namespace OBTAVEL.Web {
	public class EventList : PageBase4 {

      protected void Page_Load(System.Object sender, System.EventArgs e) {
         string mode, SQL, Name="", Status = "";
	      int Severity;
	      string Class;
	      int E_ID = 0, E_ID_val = 0, type;
	      string parenttype = "", LB="", LC="";
	      if (iU_ID == "") { Response.Redirect("LoginForm.aspx"); return; }
	      bool isAdmin = UserIsAdmin();

	      w("");
	      using (OBTAVEL.Common.PSVDB dc = NewPSVDB())
	      {

	      // A missing or non-numeric E_ID leaves E_ID_val at 0. For example "abc" fails TryParse
	      // and the page falls back to the groups or all-events view.
	      if (RequestStr("E_ID") == "") {
		      E_ID_val = 0;
	      }else{
            int.TryParse(RequestStr("E_ID"), out E_ID_val);
	      }

	      mode = RequestStr("mode");
	      // Any non-zero id selects group view, but a missing row writes message 1166 and stops
	      // before the table.
	      if (E_ID_val != 0) {
		      SQL = "SELECT * FROM [Event] WHERE E_ID = " + E_ID_val;
            dc.db.GetReader(SQL);
            if (! dc.db.Read()) {
                  w(StringName(1166));
		         return;
		         }

		      if ((dc.db.ReadStrE("type") == "0"  && dc.db.ReadStrE("key") != "287" )) 
	         { 
	            Name = StringName(dc.db.ReadInt0("key"));
	         } 
	         else 
	         {
	            Name = dc.db.ReadStrE("Name");
	        } 
		      dc.db.CloseReader();
		      
		      ShowPageHeader1(853, 833);
            GetString(1167, ref LB, ref LC); // All Types
            w("<form><br>");
            wButtonLink(LB, "EventList.aspx");
            GetString(1889, ref LB, ref LC); // Manage Groups
            wButtonLink(LB, "EventList.aspx?mode=groups");
            // Adding members and editing group properties need both admin rights and the
            // "advanced" feature level.
            if (isAdmin && sFeatures == "advanced") {
                GetString(1168, ref LB, ref LC); // Add Group
                wButtonLink(LB, "EventGroupForm.aspx?ParentE_ID=" + E_ID_val);
                GetString(713, ref LB, ref LC); // Group Properties
                wButtonLink(LB, "EventForm.aspx?E_ID=" + E_ID_val);
		      }
            } else if (mode == "groups") {
		      ShowPageHeader1(853, 1889);
	         w("<form><br>");
            GetString(1167, ref LB, ref LC); // All Event types
            wButtonLink(LB, "EventList.aspx");
            if (isAdmin) {
               GetString(2134, ref LB, ref LC); // Add Event Group
               wButtonLink(LB, "EventForm.aspx?mode=addgroup");
            }
            } else {
		      ShowPageHeader(853);
		      w("<form><br>");
		      wButtonLink("Email Alerts", "AlertList.aspx");
		      wDistance(4);
	         // The add button is hidden for non-admins and at the "easy" feature level.
	         if (isAdmin && sFeatures != "easy")
             {
                GetString(1168, ref LB, ref LC); // Add Group
		        wButtonLink(LB, "EventAdd.aspx");
		        }
		    }

	      // Start of Table
	      w("<br>");
	      wTable();
	      // This test is "> 0" while the header test was "!= 0". A negative E_ID such as -5 gets
	      // the group header but the rows of the other views.
	      if (E_ID_val > 0)
	      {
	         // The join returns the member Event rows whose EventGroup row has this group as
	         // parent.
	         SQL = "SELECT [Event].* FROM [Event] INNER JOIN [EventGroup] ON [Event].[E_ID] = [EventGroup].[E_ID] WHERE [EventGroup].[ParentE_ID] = " + E_ID_val;
	         GetString(423, ref LB, ref LC);
            w("<tr bgcolor='#eeeeee'><th>" + StringName(865) + "</th><th>" + LB + "</th>");
	         // The extra column matches the trash-can cell that only admins get in each member
	         // row.
	         if (isAdmin)
	         {
                GetString(812, ref LB, ref LC);
               w("<th>" + LB + "</th>");
	         }
	         w("");
	      } else if (mode == "groups") {
	         SQL = "SELECT * FROM [Event] Where Type = 1 ORDER BY Name";
	         GetString(720, ref LB, ref LC);
	         GetString(423, ref Status, ref parenttype);
	         w("<tr bgcolor='#eeeeee'><th>" + LB + "</th><th>" + StringName(865) + "</th><th>" + Status + "</tdh></tr>");
	      } else {
	         // Plain events with Key > 0, most important ordering by Severity value.
	         SQL = "SELECT * FROM [Event] Where Type = 0 AND [Key] > 0 ORDER BY Severity";
            GetString(423, ref LB, ref LC);
            w("<tr bgcolor='#eeeeee'><th>" + StringName(DDK.type) + "</th><th>" + StringName(865) + "</th><th>" + LB + "</th>");
                       wth(PsvConfig.SN(DDK.PrintDevicesCurrentlyOffline)); // Status
	         wtr_();
	      }

         // Run the above query and display results

         dc.db.GetReader(SQL);
         while (dc.db.Read()) {
            E_ID = dc.db.ReadInt0("E_ID");
	         // Display name: the string table for plain events other than key 287, and the stored
	         // Name otherwise.
	         if ((dc.db.ReadStrE("type") == "0"  && dc.db.ReadStrE("key") != "287" )) { 
	            Name = StringName(dc.db.ReadInt0("key"));  
	         } else {
	            Name = dc.db.ReadStrE("Name");
	         }
		      Severity = dc.db.ReadInt0("Severity");
		      type = dc.db.ReadInt0("Type");
            w("<tr bgcolor='white'>");

	         // create the image of the event
	         int ix = Severity;
             // Severity 1, 2 and 3 map to blue, yellow and red icons. Any other value, including
             // 0, leaves the cell empty.
             switch (ix)
            {
                case 1:
		            Class = "<img border='0' alt='Information' src='icons/event_blue.gif'>";
                    break;
                case 2:
		            Class = "<img border='0' alt='Warning' src='icons/event_yellow.gif'>";
                    break;
                case 3:
		            Class = "<img border='0' alt='Error' src='icons/event_red.gif'>";
                    break;
		        default:
		            Class = "";
		            break;
            }

            if (type == 0) {
               wtd(dc.db.ReadInt0("E_ID"));
               w("<td align='center' valign='center'>" + Class + "</td>");
                    // Key 287 links to EventAdd.aspx and all other keys to EventShow.aspx, both
                    // with the event's E_ID.
                    int key = dc.db.ReadInt0("Key");
                    w("<td><a href='Event"
                      + ((key == 287) ? "Add.aspx?E_ID=" : "Show.aspx?E_ID=") + E_ID + "'>" + Name + "</a></td>");
		         // Only in group view, and only for admins, each member gets a link that
		         // EventGroupForm treats as a delete of this parent/member pair.
		         if (isAdmin && E_ID_val != 0)
                        {
                  GetString(1146, ref LB, ref LC); // delete
                  w("<td align='center'><a href='EventGroupForm.aspx?mode=delete&ParentE_ID="
               + E_ID_val + "&E_ID=" + E_ID + "'><img src='icons/trashcan.gif' border=0 alt='" + LB + "'></a></td>");
		         }
               wtd(dc.db.ReadStrN("Status"));
	         } else {
                // Group rows link a folder icon back to this page with the group's E_ID, which
                // opens its member view.
                w("<td align='center'> <a href='EventList.aspx?E_ID=" + E_ID + "'>"
                + "<img src='icons/events-folder16.gif' border='0'></a> </td>");
	            w("<td align='center' valign='center'>" + Class + "</td>");
                w("<td> " + Name + " </td>");
	         }
	         w("");
	      }
         dc.db.CloseReader();
	      }
	      w("</table></form></body></html>");
	   }

	}
}
