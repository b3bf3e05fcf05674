/*
 * Renders the alert list page as raw HTML. Page_Load writes the header and action buttons, and
 * when an admin sends cmd=Reset with an AID it clears that alert's LastProcessing. It then runs a
 * single query joining Alert to Printer, Event, User and RemoteSite and writes one table row per
 * alert. Because the reset runs before that query, the list already shows the cleared value. When
 * P_ID is in the query string, the rows are still all read but only those with that P_ID are
 * written. Rows are read with a do/while, so the first Read decides between the table and the "no
 * records" message.
 */
namespace OBTAVEL.Web
{
	using System;
	using System.Data;
	using System.Web;
	using System.Web.UI.WebControls;
	using System.Web.UI.HtmlControls;
	using Microsoft.VisualBasic;
	using OBTAVEL.Common;

	public class AlertList : PageBase4
	{
		protected void Page_Load(object sender, System.EventArgs e)
		{
			ShowPageHeader((PSVCore.DDK)1877);

			string mydatareader = null;
			string sPrinterID = null;
			string sTemp = null;
			string strTemp1 = null;
			string strTemp2 = null;
			string PrinterName = null, PrinterModel = null;
			string UserName = null, AlertPrinter = null, EventName = null, EventIcon = null, EventLink = null;
			int PID, EID, AUserID, ID, aremote_site = 0;
			int lFormat = 0;
			int AlertTypeInt, intBasedOn = 0;
			short EventSeverity = 0, AlertPrinterType = 0, EventType = 0, AlertUserType = 0;
			bool bAdmin = UserIsAdmin();
			bool bShowAddress = OBTAVEL.Common.Engine.IsAddressColumnSelected();

			// Parallel arrays: iIntervals[k] is a stored Interval value and strIntervals[k] is its
			// label. A stored 5, for example, is found at index 1 and shown with the label for key
			// 3696.
			string[] strIntervals = new string[] { StringName((PSVCore.DDK)1999), StringName((PSVCore.DDK)3696), StringName((PSVCore.DDK)1914), StringName((PSVCore.DDK)1829), StringName((PSVCore.DDK)1830), StringName(PSVCore.DDK.Monthly) };
			int[] iIntervals = new int[] { 0, 5, 1, 2, 3, 4 };
			
			sPrinterID = RequestStr("P_ID");
			using (PSVDB pdb = NewPSVDB())
			{
				int iPrinterID;
				// The printer name is looked up only for a numeric P_ID, but the row filter
				// further down compares the raw string through Conversion.Val.
				if (sPrinterID != "" && int.TryParse(sPrinterID, out iPrinterID))
				{
					sTemp = "SELECT * FROM [Printer] WHERE P_ID = " + iPrinterID + Engine.STATUS_CONDITION;
					pdb.db.GetReader(sTemp);
					if (pdb.db.Read())
					{
						strTemp1 = pdb.db.ReadStrE("Name");
					}
					pdb.db.CloseReader();
				}

				w("<form><P>");
				GetString(PSVCore.DDK.Add_Alert, ref strTemp1, ref strTemp2);
				if (UserIsAdmin())
				{
					if (!Email.IsEmailConfigured(pdb))
					{
						wError(StringName((PSVCore.DDK)1724));
						w("<p>");
					}
				}
				wButtonLink(strTemp1, "AlertForm.aspx?P_ID=" + sPrinterID);

				if (UserIsAdmin())
				{
					showButtonLink(PSVCore.DDK.Configure_Email_Page);
					showButtonLink(PSVCore.DDK.Select_Properties_For_Email);
					showButtonLink((PSVCore.DDK)853);
					showButtonLink((PSVCore.DDK)3022);
					showButtonLink((PSVCore.DDK)1080);
					showButtonLink(PSVCore.DDK.Process_Alerts_Now);
					if (PsvConfig.UsageAlertsEnabled)
					{
						showButtonLink((PSVCore.DDK)3721);
					}

					// Admin-only reset: clears LastProcessing for alert AID. An AID that is
					// missing or not numeric parses to 0 and nothing is updated.
					if (Request["cmd"] == "Reset")
					{
						int aid;
						int.TryParse(Request["AID"], out aid);
						if (aid != 0)
						{
							pdb.db.DotSql.Update.Tbl("Alert").Set.Fld("LastProcessing").EQ.Null
										   .Where.Fld("A_ID").EQ.Val(aid).Exec();
						}
					}
				}
				w("</form>");

				// The LEFT JOINs keep alerts whose printer, event, user or site row is missing.
				// The WHERE clause keeps alerts whose printer Status is 0 or null, which includes
				// alerts with no Printer row, and drops alerts in the Cleared state.
				mydatareader = "SELECT [Alert].*, [Printer].[Name] as PrinterName, [Printer].[Model] as ModelName, [Printer].[Address] as Address, " +
					"[Printer].[Type] AS PrinterType, [Event].[Name] AS EventName, " +
					"[Event].[Type] AS EventType, [Event].[Severity] AS EventSeverity, [Event].[Key] AS EventKey, [User].[Name] AS UserName, " +
					"[User].[Type] AS UserType, [RemoteSite].[Name] AS SiteName " +
					"FROM ((([Alert] LEFT JOIN [Printer] ON [Alert].[P_ID] = [Printer].[P_ID]) " +
					"LEFT JOIN [Event] ON [Alert].[E_ID] = [Event].[E_ID]) " +
					"LEFT JOIN [User] ON [Alert].[U_ID] = [User].[U_ID]) " +
					"LEFT JOIN [RemoteSite] ON [Alert].[RS_ID] = [RemoteSite].[RS_ID] " +
					"WHERE (Printer.Status = 0 OR Printer.Status IS Null) "
					+ "And (Alert.State <> " + ((int)AlertEventLog_Status.Cleared).ToString() + " OR Alert.State IS Null)";

				pdb.db.GetReader(mydatareader);
				// This first Read both chooses between the table and the no-records message and
				// positions the reader on the first row used by the do/while.
				if (pdb.db.Read())
				{
					w("<p>");
					WriteHtmlTable();

					// Column
					if (iU_ID != "")
					{
						GetString(PSVCore.DDK.Edit, ref strTemp1, ref strTemp2);
						w("<th>" + strTemp1 + "</th>");
					}
					string printerStr = null, printerStr2 = null;
					// printerStr holds the Group label, which is appended in parentheses to
					// organizer printers, events and users.
					GetString(PSVCore.DDK.Group, ref printerStr, ref printerStr2);
					GetString(PSVCore.DDK.Printer, ref strTemp1, ref strTemp2);
					w("<th>" + strTemp1 + "</th>");
					GetString((PSVCore.DDK)850, ref strTemp1, ref strTemp2);
					w("<th>" + strTemp1 + "</th>");
					GetString(PSVCore.DDK.Users, ref strTemp1, ref strTemp2);
					// With usage alerts enabled, the user column is headed Action and its cell is
					// prefixed with the Email label.
					if (PsvConfig.UsageAlertsEnabled)
					{
						strTemp2 = StringName(PSVCore.DDK.Action);
					}
					w("<th>" + strTemp2 + "</th>");
					w("<th>" + StringName(PSVCore.DDK.Interval) + "</th>");
					w("<th>" + StringName((PSVCore.DDK)1835) + "</th>");
					w("<th>" + StringName(PSVCore.DDK.Status) + "</th>");
					w("");

					do
					{
						// retrieve a number of data items
						PID = pdb.db.ReadInt0("P_ID");
						EID = pdb.db.ReadInt0("E_ID");
						AUserID = pdb.db.ReadInt0("U_ID");
						ID = pdb.db.ReadInt0("A_ID");
						aremote_site = pdb.db.ReadInt0("RS_ID");
						lFormat = pdb.db.ReadInt0("Format");
						AlertTypeInt = pdb.db.ReadInt0("AlertType");

						// printer
						if (PID == 0)
						{
							AlertPrinter = StringName(PSVCore.DDK.All_Printers);	// any printer
						}
						else
						{
							AlertPrinterType = pdb.db.ReadInt160("PrinterType");
							if (AlertPrinterType == (int)PSVPrinter.PSVPrinterType.Organizer)
							{
								AlertPrinter = pdb.db.ReadStrE("PrinterName") + " (" + printerStr + ")";
							}
							else
							{
								string PrinterAddress = pdb.db.ReadStrE("Address");
								PrinterName = pdb.db.ReadStrE("PrinterName");
								PrinterModel = pdb.db.ReadStrE("ModelName");
								AlertPrinter = PrinterModel;
								if (PrinterName.Trim() != "")
								{
									AlertPrinter += ", " + PrinterName;
								}
								if (bShowAddress & PrinterAddress != "")
								{
									AlertPrinter = PrinterAddress + "(" + AlertPrinter + ")";
								}
							}
						}

						// Event
						intBasedOn = pdb.db.ReadInt0("BasedOn");
						// BasedOn 0 is an event alert. An event of type 0 with a key other than
						// "287" is named by the localized string for its numeric key; all others
						// use the stored event name.
						if (intBasedOn == 0)
						{
							sTemp = pdb.db.ReadStrE("EventKey");
							EventType = pdb.db.ReadInt160("EventType");
							if (EventType == 0 && sTemp != "287")
							{
								int keyNum = 0;
								if (int.TryParse(sTemp, out keyNum))
								{
									EventName = StringName(keyNum);
								}
							}
							else
							{
								EventName = pdb.db.ReadStrE("EventName");
							}

							if (EventType == (int)PSVEvent.PSVEventType.Organizer)
							{
								EventName = EventName + " (" + printerStr + ")";
							}
						}
						else if (intBasedOn == 1)
						{
							// BasedOn 1 builds the label from the comma-separated Keys: each
							// numeric key becomes its localized name and non-numeric keys are
							// skipped. Keys "3,7" with Value 10 give "name3, name7 <= 10".
							string sKeys = pdb.db.ReadStrE("Keys");
							EventName = "";
							foreach (string key in sKeys.Split(','))
							{
								int keyNum = 0;
								if (int.TryParse(key, out keyNum))
								{
									if (!string.IsNullOrEmpty(EventName))
									{
										EventName += ", ";
									}
									string eventstring = StringName(keyNum);
									EventName += @eventstring;
								}
							}
							EventName = EventName + " <= " + pdb.db.ReadStrE("Value");
						}

						// user
						int alerttype = pdb.db.ReadInt0("AlertType");
						if (alerttype == (int)AlertEventLog.AlertEventAlertType.User)
						{
							UserName = pdb.db.ReadStrE("UserName");
							AlertUserType = Convert.ToInt16(pdb.db.ReadInt0("UserType"));
							if (AlertUserType == (int)PSVUser.PSVUserType.Organizer)
							{
								UserName = UserName + " (" + printerStr + ")";
							}
						}

						// The printer filter is applied here rather than in SQL: with no P_ID
						// every alert is written, otherwise only those whose P_ID equals the
						// requested value.
						if (sPrinterID == "" || Conversion.Val(sPrinterID) == PID)
						{
							// display the alert
							w("<tr bgcolor='white'>");

							if (iU_ID != "")
							{
								// edit button
								w("<td align='center'>");
								// The edit link is shown to admins, or when the alert's owner id
								// numerically equals the current user id.
								if (bAdmin || Conversion.Val(AUserID) == Conversion.Val(iU_ID))
								{
									w("<a href='AlertForm.aspx?A_ID=" + ID + "'>");
									if (!PsvConfig.UsageAlertsEnabled)
									{
										w("<img src='icons/alert16.gif' ");
										w(" title=' Edit Alert' border='0'>");
									}

									if (PsvConfig.UsageAlertsEnabled)
									{
										// display the Alert ID
										w(ID.ToString());
									}
									w("</a>");
								}
								w("");
							}

							// Printer
							w("<td>");
							// All-printers and group entries get a folder icon, while plain
							// printers (type 0) get a network printer icon and no link.
							if (PID == 0)
							{
								if (Convert.IsDBNull(pdb.db.ReadStrN("SiteName")))
								{
									w("<a href='Printers.aspx'><img src='icons/printer-folder16.gif' border='0'> " + AlertPrinter + "</a>");
								}
								else
								{
									w("<img src='icons/printer-folder16.gif' border='0'> " + AlertPrinter);
								}
							}
							else if (AlertPrinterType == 0)
							{
								w("<img src='icons/netprinter16.gif' border='0'> " + AlertPrinter);
							}
							else
							{
								if (Convert.IsDBNull(pdb.db.ReadStrN("SiteName")))
								{
									w("<a href='Printers.aspx?GroupP_ID=" + PID + "'>" + "<img src='icons/printer-folder16.gif' border='0'> " + AlertPrinter + "</a>");
								}
								else
								{
									w("<img src='icons/printer-folder16.gif' border='0'> " + AlertPrinter);
								}
							}
							w("");

							// Event
							w("<td>");
							if (intBasedOn == 0)
							{
								// Information, Attention and Error severities map to blue, yellow
								// and red icons; any other severity gets no icon.
								EventSeverity = (short)pdb.db.ReadInt0("EventSeverity");
								switch (EventSeverity)
								{
									case (int)PSVEvent.PSVEventSeverity.Information:
										EventIcon = "<img border='0' alt='Information' src='icons/event_blue.gif'>";
										break;
									case (int)PSVEvent.PSVEventSeverity.Attention:
										EventIcon = "<img border='0' alt='Warning' src='icons/event_yellow.gif'>";
										break;
									case (int)PSVEvent.PSVEventSeverity.Error:
										EventIcon = "<img border='0' alt='Error' src='icons/event_red.gif'>";
										break;
									default:
										EventIcon = "";
										break;
								}
								// Events of type 0 link to EventShow.aspx and all other types to
								// EventList.aspx.
								if (EventType == 0)
								{
									EventLink = "EventShow.aspx?E_ID=" + EID;
								}
								else
								{
									EventLink = "EventList.aspx?E_ID=" + EID;
								}

								w(EventIcon + " <a title='View Event' href='" + EventLink + "'>" + EventName + "</A>");
							}
							else if (intBasedOn == 1)
							{
								w(EventName);
							}

							w("");

							// User
							w("<td>");
							if (alerttype == (int)AlertEventLog.AlertEventAlertType.User)
							{
								if (PsvConfig.UsageAlertsEnabled)
								{
									w(StringName(PSVCore.DDK.Email) + ": ");
								}

								if (AlertUserType == 0)
								{
									w("<img src='icons/user16.gif'>");
								}
								else
								{
									w("<a href='UserList.aspx?U_ID=" + AUserID + "'>" + "<img src='icons/user-folder16.gif' border='0'>");
								}
								w(" " + UserName + "</a>");
							}
							else if (alerttype == (int)AlertEventLog.AlertEventAlertType.RemoteSite)
							{
								string location = pdb.db.ReadStrN("Location");
								w(StringName(PSVCore.DDK.Run) + ": " + location);
							}

							w("");

							// Interval
							short interval = pdb.db.ReadInt160("Interval");
							// Finds the label slot for the stored Interval value in iIntervals.
							int intervalIndex = Array.IndexOf<int>(iIntervals, interval);
							w("<td>" + strIntervals[intervalIndex] + "</td>");

							// Last Process Time And Status
							string sLastProcessing = pdb.db.ReadStrE("LastProcessing");

							// For admins the last processing time is a link back to this page with
							// cmd=Reset for this alert.
							if (UserIsAdmin())
							{
								w("<td>&nbsp;<a title='" + StringName((PSVCore.DDK)3732) + "' href='AlertList.aspx?cmd=Reset&AID=" + ID + "'>" +
									sLastProcessing + "</a></td>");
							}
							else
							{
								w("<td>&nbsp;" + sLastProcessing + "</td>");
							}


							string strLastProcessStatus;
							// A processing status is shown only when the alert has a last
							// processing time.
							if (sLastProcessing != "")
							{
								strLastProcessStatus = pdb.db.ReadInt0("ProcessingStatus") + " "
									+ StringName((PSVCore.DDK)2001);
							}
							else
							{
								strLastProcessStatus = "";
							}

							w("<td>&nbsp;" + strLastProcessStatus + "</td>");


							w("");

						}
					} while (pdb.db.Read());
					pdb.db.CloseReader();


					w("</table>");

				}
				else      // no records
				{
					// Shown when the query returned no alerts at all, before any P_ID filtering.
					w("<P>" + DataDict.GetString(1455, iLanguageId).Desc + "</P>");
				}


			}
            w("</form></body></html>");

		}
	}
}
