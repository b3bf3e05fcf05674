/*
 * Shows one row of the Event table, chosen by the E_ID query value, as a titled table of status
 * descriptions and status codes. Events of type "0" whose key is not "287" take their title and
 * data type from the string tables through GetKey. Other events use the stored Name, and their
 * Value column as a comma-separated code list with data type "0". PrintCodes then writes a row for
 * each stored description and each code it can resolve; the severity read in Page_Load is held in
 * a field for its icon.
 */
using System;
using System.Web.UI.WebControls;
using OBTAVEL.Common;

namespace OBTAVEL.Web
{
	/// <summary>
	/// Summary description for EventShow.
	/// </summary>
	public class EventShow : PageBase4
	{
		/// <summary>
		/// Set from the Event row in Page_Load before PrintCodes reads it to choose the icon for
		/// the description rows.
		/// </summary>
		private string sSeverity;

		#region Web Form Designer generated code
		[System.Diagnostics.DebuggerStepThrough]
		private void InitializeComponent()
		{
		}

		protected override void OnInit(EventArgs e)
		{
			base.OnInit(e);
			InitializeComponent();
		}
		#endregion

        /// <include file='doc\default.uex' path='doc/page_load/*' />
		protected void Page_Load(object sender, System.EventArgs e)
		{
			// An empty user id sends the browser to the login page before any output.
			if (iU_ID=="")
			{
				Response.Redirect("LoginForm.aspx");
				return;
			}

			String sEID=null, sTitle=null, sStrKey=null, sName=null, sQuery=null,sStatus=null,sDCategory=null,sStatusCodes=null;
			short iPrinterType=0,iPrinterRange=0,iEventType=0;
			String sDataType=null, sRegExp=null,sD=null;			
			bool isAdmin=UserIsAdmin();
		
			sEID = RequestStr("E_ID");
			int iEID;
			// Parsing to int means only a number is placed in the query, and a non-numeric E_ID
			// becomes 0.
			int.TryParse(sEID, out iEID);
			
			w("<HTML>");

            using (OBTAVEL.Common.PSVDB db = NewPSVDB())
            {
                sQuery = "SELECT * FROM [Event] WHERE E_ID = " + iEID;
                db.db.GetReader(sQuery);
                // With no matching row, the reader is closed and a no-records message is written.
                if (!db.db.Read())
                {
                    db.db.CloseReader();
                    w(StringName(1166));	//No Matching Records		
                    return;
                }
                sStrKey = db.db.ReadStrE("Key");
                // Key 287 or any non-zero type takes the else branch, which uses the row's own
                // Name and Value.
                if (db.db.ReadStrE("type") == "0" && sStrKey != "287") //not showing a reported event
                {
                    sTitle = StringName(db.db.ReadInt0("key"));
                    GetKey(db.db.ReadInt0("key"), ref sName, ref iPrinterType, ref iPrinterRange, ref iEventType, ref sDCategory, ref sDataType, ref sRegExp);
                }
                else
                {

                    sTitle = db.db.ReadStrE("Name");
                    sDataType = "0";
                    sStatusCodes = db.db.ReadStrE("Value");
                }
                sStatus = db.db.ReadStrE("Status");
                sSeverity = db.db.ReadStrE("Severity");

                db.db.CloseReader();
            }

			ShowPageHeader1(853,sTitle);
			w("<br>");		
			GetString(1167,ref sName,ref sD); //All Events
			wButtonLink(sName, "EventList.aspx");        
			// The New Event button appears only for admins viewing an event with key 287.
			if (isAdmin & sStrKey == "287")
			{
				GetString(713,ref sName,ref sD);	//New Event
				wButtonLink(sName,"EventAdd.aspx?E_ID="+sEID);
			}
	
			w("<P><table border='0' cellspacing='1' bgcolor='gray'>");
			w("<tr bgcolor='#eeeeee'>");
			w("<th>" + StringName(865) + "</th><th>" + StringName(716) + "</th><th>"+  StringName(1390) + "</th></tr>"); //Icon

			// Data type "0" uses the codes from the Event row; any other type asks the Engine for
			// that type's code list.
			if (sDataType=="0")
				PrintCodes(sStatusCodes,sStatus);
			else
			{	
				OBTAVEL.DataDict.DataDictReader dd=null;
				sStatusCodes=OBTAVEL.Common.Engine.GetStatusCodeList(sDataType,ref dd);
				PrintCodes(sStatusCodes,sStatus);
			}
			w("</table>");
			w("</body></html>");
		}

		/// <summary>
		/// First writes one row per non-blank comma-separated description, using the event's
		/// severity icon. Then it writes one row per code that StatusCode2Key maps to a positive
		/// key, with an icon built from text 1 of that key, its name, and text 3. Codes are
		/// trimmed, so "A1, B2" looks up "A1" and "B2".
		/// </summary>
		private void PrintCodes(String sStatusCodes, String sStatusDescriptions)
		{
			String[] sCodes=null, sCodes1=null;
			String s1=null, s2=null, fn=null;
			int iKey=0;
			String sValue=OBTAVEL.Common.Engine.EventStatusIcon(sSeverity);

			if (sStatusDescriptions!=null && sStatusDescriptions.Trim().Length>0)
			{
				sCodes1=sStatusDescriptions.Split(',');
				foreach (string s in sCodes1)
				{
					if (s!=null && s.Trim()!="")
					{
						w("<tr bgcolor='white'>");
						w("<td align='center' valign='center'>" + sValue + "</td>");
						w("<td>&nbsp;" + s + "</td>");
						
						w("");
					}
				}
			}
			
											
			if (sStatusCodes!=null && sStatusCodes.Trim()!="")
				sCodes=sStatusCodes.Split(',');
			// With no codes, only the description rows are written.
			if (sCodes==null || sCodes.Length==0)
				return;

			foreach (string s in sCodes)
			{
                string sCode = s.Trim();
				iKey=this.DataDict.StatusCode2Key(sCode);

				if (iKey >0)
				{
                    w("<tr bgcolor='white'>");
                    GetString1(iKey, 1, ref s1, ref s2);
                    fn = OBTAVEL.Common.Engine.EventStatusIcon(s1);
					w("<td align='center' valign='center'>" + fn + "</td>");
                    GetString(iKey, ref s1, ref s2);
                    w("<td>&nbsp;" + s1 + "</td>");
                    GetString1(iKey, 3, ref s1, ref s2);
                    w("<td>&nbsp;" + s1 + "</td></tr>");
				}
			}
		}
	}
}
