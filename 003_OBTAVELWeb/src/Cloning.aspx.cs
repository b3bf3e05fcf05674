/*
 * A four-step wizard page that copies chosen printer values from one source printer to one or more
 * target printers, with the step picked by the "mode" request value: group, one, two, three, four.
 * Each step writes a form that posts back to cloning.aspx with the next mode and carries group,
 * P_FROM and P_TO forward in hidden fields. The steps pick a printer group, pick a source printer
 * in it, tick target printers (checkboxes named P_TO<id>) and tick the source's values (checkboxes
 * named keys). The last step writes each ticked value to every target through PSVIP.SetValue,
 * reads it back and shows a check or fail icon. Page_Load sets the fields sP_FROM, Address and
 * Model, which the helper methods then read, so it must fill them before it calls those helpers.
 */
using System;
using System.Drawing;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using Microsoft.VisualBasic;
using OBTAVEL.Common;

namespace OBTAVEL.Web
{
	public class Cloning : PageBase4
	{

		/// <summary>
		/// Source printer id taken from the request; GetCellValue, ShowVariables and ShowVar
		/// convert it to an int on every call.
		/// </summary>
		private string sP_FROM;
		/// <summary>
		/// Holds the address of the printer being handled; in step four it is overwritten with each
		/// target's address in turn.
		/// </summary>
		private string Address;
		/// <summary>
		/// Filled with the source printer's key 126 value at the start of steps two to four, then
		/// tested in the step two row filter.
		/// </summary>
		private string Model;
		/// <summary>
		/// Adds or removes the address column in ShowPrinterHeader, ShowPrinter and the step one
		/// and two rows, so header and rows stay aligned.
		/// </summary>
		private bool blnShowAddress = true;

		/// <summary>
		/// These four arrays are read in parallel by index in ShowVariables2, so row ti uses
		/// aikTray[ti] with aikPaperSize[ti], aikMediaType[ti] and aikMediaWeight[ti]. All four
		/// must keep the same length, because the loop is bounded by aikTray.Length alone.
		/// </summary>
		int[] aikTray		= { 158, 159, 679, 684, 689, 688 };
		int[] aikPaperSize  = { 160, 271, 678, 685, 690, 1089 };
		int[] aikMediaType  = { 161, 272, 680, 686, 691, 1090 };
		int[] aikMediaWeight= { 162, 273, 681, 687, 692, 1091 };

		protected void Page_Load(object sender, System.EventArgs e)
		{
			string mode=null,group=null;
			string tmp=null;
			string tmp1=null;
			string tmp2=null;
			string tmpText=null, sOid=null;
			string sP_TO=null;
			int P_ID=0;
			int keyMemoryUsed;

			try{
			
				// The long timeout gives step four time to write every ticked key to every target
				// and read each one back.
				Server.ScriptTimeout = 300; // 5 min
			
				mode = RequestStr("mode");
				group = RequestStr("group");
				sP_FROM = RequestStr("P_FROM");

				// Falls back to earlier steps when required input is missing, so a bare request
				// starts at the group list and a step never runs without its data.
				if ((mode == "") || (group == ""))  mode = "group";
				if ((mode == "two") && sP_FROM == "")  mode = "one";
				
				if (mode == "three")
				{
					sP_TO = "";
					// Target ids come from the names of ticked checkboxes: fields P_TO17 and
					// P_TO23 give sP_TO "17,23".
					foreach (string key in Request.Form)  if (key.Substring(0,4) == "P_TO")  { if (sP_TO != "") sP_TO += ","; sP_TO += key.Substring(4); }
					if (sP_TO == "")  mode = "two";
				}
				else if (mode == "four")
				{
					sP_TO = RequestStr("P_TO");
					// Both checks run in order, so with P_TO empty and no keys posted the mode
					// ends as "three", not "two".
					if (sP_TO == "")  mode = "two";
					if (Request.Form.GetValues("keys")==null) mode = "three";
				}

				w("<HTML>");

				tmp = null;
				tmp1 = null;
				tmp2 = null;
				string sComputerName = null;
				string sQueueName = null;
				string GroupName = null;
				string sql = null;

				PSVDB db = NewPSVDB();
			try {
				if (mode == "group")
				{
					// Each step loads its own page title and intro text into tmp1 and tmp2 through
					// GetString.
					GetString(1388, ref tmp1, ref tmp2);
				}
				else if (mode == "one")
				{
					if (group == "all") 
					{	GroupName = "All Printers"; }
					else
					{
						sql = "SELECT Name FROM [Printer] WHERE Type = 1 And P_ID = " + Convert.ToInt32(group) + Engine.STATUS_CONDITION;
						db.db.GetReader(sql);
						if (db.db.Read())
							GroupName = db.db.ReadStrE("Name") + "Group";
						db.db.CloseReader();
					}
					GetString(1373, ref tmp1, ref tmp2);
					tmp2 = tmp2 + " " + StringName(1382).ToLower() + " " + GroupName;
				}
				else if (mode == "two")
				{
					GetString(1374, ref tmp1, ref tmp2);
				}
				else if (mode == "three")
				{
					GetString(1375, ref tmp1, ref tmp2);
				}
				else if (mode == "four")
				{
					GetString(1376, ref tmp1, ref tmp2);
				}
				else
				{
					// Any unknown mode writes one message and ends the response without a page
					// header.
					w(StringName(797));
					Response.End();
					return;
				}

				ShowPageHeader1(1357, tmp1);
				w("<BR Clear='All'>"+tmp2);

				w("<center>");
				// Flushing here sends the header to the browser before the slower per-printer
				// reads below.
				Response.Flush();


				string IP;
				bool has_data;
				PSVIP ip = null;

				if ((mode == "two") || (mode == "three") || (mode == "four"))
				{
					// Steps two to four all start by reading the source printer row; a missing row
					// writes message 796 and ends the response.
					sql = "SELECT * FROM [Printer] WHERE P_ID = " + Convert.ToInt32(sP_FROM) + Engine.STATUS_CONDITION;
					db.db.GetReader(sql);
					if (!db.db.Read())
					{	w(StringName(796));
						db.db.CloseReader();
						Response.End();
					}

					Address = db.db.ReadStrE("Address");
					// Key 126 is read with subkeys into the Model field, which step two's filter
					// later uses.
					has_data = VarValue(Convert.ToInt32(sP_FROM), Address, 126, out P_ID, "TRUE", ref Model, true);

					if (has_data) 
					{
						ShowPrinterHeader(StringName(1382), "lightblue");
						ShowPrinter("+", Convert.ToInt32(sP_FROM), Address);
						db.db.CloseReader();
					}
					w("</table>");
	
				}

	
			

				if ((mode == "three") || (mode=="four"))
				{
					ShowPrinterHeader(StringName(1383), "orange");
					// Lists every chosen target as a ">" row under the orange header.
					string[] aIP_TOO = sP_TO.Split(new Char[]{','});
					foreach (string aP_ID in aIP_TOO)
					{
						int P_IDD = Convert.ToInt32(aP_ID);
						sql = "SELECT * FROM [Printer] WHERE P_ID = " + P_IDD + Engine.STATUS_CONDITION;
						db.db.GetReader(sql);

						if (!db.db.Read())
						{	w(StringName(796));
							db.db.CloseReader();
							Response.End();
						}
						ShowPrinter(">", P_IDD, db.db.ReadStrE("Address"));
						db.db.CloseReader();
					}

					w("</table>");
				}

				Response.Flush();

				if (mode == "group")
					{
						w("<P>");

						w("<form action='cloning.aspx' method='post'>");
						w("<input type='hidden' name='mode' value='one'><center>");

						w("<p><table border='0' cellspacing='1' cellpadding='3' bgcolor='gray' width='100%'>");
				
						w("<tr bgcolor='#eeeeee'><th>" + StringName(1382) + "</th><th>" + StringName(122) + "</th><th>" + StringName(123) + "</th></tr>");
						// Type 1 rows are the printer groups; the radio value is the group's P_ID,
						// and a last "all" row selects every printer.
						sql = "SELECT * FROM [Printer] WHERE Type = 1 " + Engine.RSIDCONDITION + Engine.STATUS_CONDITION + " ORDER BY Name";
						db.db.GetReader(sql);
						while (db.db.Read())
						{
							w("<tr bgcolor='white'><td align='center'><input type='radio' name='group' value='" + db.db.ReadStrE("P_ID") + "'></td>");
							w("<td>" + db.db.ReadStrE("Name") + "</td><td>" + db.db.ReadStrE("Location") + "</td></tr>");
						}
						w("<tr bgcolor='white'><td align='center'><input type='radio' name='group' value='all'></td>");
						w("<td>" + StringName(473) + "</td><td>&nbsp;</td></tr>");
	
						db.db.CloseReader();
						w("</table><p><input type='submit' class='menubutton' value='" + StringName(1377) + " > (2)'></form>");
						

					}
				else if (mode == "one")
					{
						// The progress bar shown here is hidden again on both the empty and the
						// normal exit of this step.
						OBTAVEL.Common.Engine.ProgBarSet("0","center",true);
						Response.Flush();

						w("<form action='cloning.aspx' method='post'><input type='hidden' name='group' value='" + HttpUtility.HtmlEncode(group) + "'>");
						w("<input type='hidden' name='mode' value='two'><center>");
				

						if (group == "all") 
						{
							sql = "SELECT * FROM [Printer] WHERE Type = 0 " + Engine.RSIDCONDITION + Engine.STATUS_CONDITION + " ORDER BY Name";
						}
						else
						{
							// The IN list joins the chosen group id directly to the subgroup list
							// string, so that string must be empty or begin with a comma to keep
							// the SQL valid. DISTINCT removes the duplicate rows the join gives
							// when a printer sits under several of these groups.
							sql = "SELECT DISTINCT [Printer].* FROM [Printer] INNER JOIN [PrinterGroup] ON [Printer].[P_ID] = [PrinterGroup].[P_ID] "
									+"WHERE TYPE=0 "
									+" AND ([PrinterGroup].[Status] = 0 or [PrinterGroup].[Status] is NULL ) "
									+" AND [PrinterGroup].[ParentP_ID] IN (" + Convert.ToInt32(group) + Engine.GetSubgroupsCommaSeparatedList(Convert.ToInt32(group),db, 0) + ") " 
									+ Engine.RSIDCONDITION + Engine.STATUS_CONDITION
									+" ORDER BY Address DESC";

						}

						db.db.GetReader(sql);

						has_data = false;
						while (db.db.Read())
						{
							P_ID = db.db.ReadInt0("P_ID");
							Address = db.db.ReadStrE("Address");

							tmp = "";
							tmp1 = "";

							// A printer is offered as a source only when keys 389 and 126 both
							// return non-blank values.
							if (VarValue(P_ID, Address, 389, out keyMemoryUsed, "TRUE", ref tmp))
							{
								if (VarValue(P_ID, Address, 126, out keyMemoryUsed, "TRUE", ref tmp1, true))
								{
									if ((tmp != null) && (tmp.Trim() != "") && (tmp1 != null) && (tmp1.Trim() != ""))
									{
										sComputerName = "";
										sQueueName = "";
										VarValue(P_ID, Address, 122, out keyMemoryUsed, "TRUE", ref sComputerName);
										VarValue(P_ID, Address, 123, out keyMemoryUsed, "TRUE", ref sQueueName);

										// The table header is written only once a qualifying row
										// is found, so an empty result leaves no empty table
										// behind.
										if (!has_data)
										{
											has_data = true;
											ShowPrinterHeader(StringName(1382), "lightblue");

										}

										w("<tr bgcolor='white'><td align='center'><input type='radio' name='P_FROM' value='" + P_ID + "'></td>");
										if (blnShowAddress) w("<td>" + HttpUtility.HtmlEncode(Address) + "</td>");

										w("<td>" + HttpUtility.HtmlEncode(tmp1) + "</td><td>" + HttpUtility.HtmlEncode(sComputerName) + "</td><td>" + HttpUtility.HtmlEncode(sQueueName) + "</td></tr>");
									}
								}
							}

						}
						db.db.CloseReader();

						// With no candidates, an error row and a Back button are written and the
						// method returns early; the finally block still disposes db.
						if (!has_data)
						{
							w("<p><table border='0' cellspacing='1' cellpadding='3' bgcolor='gray' width='100%'>");
							w("<tr bgcolor='white'><td colspan='5' align='left'><SPAN class='textError'>");
							w(StringName(1149)+": "+StringName(1389));
							w("</td></tr></table>");
							w("<P><center><input type=button class='menubutton' name='b1' value="+ StringName(710)+" onClick='JavaScript: history.go(-1);'>");
							OBTAVEL.Common.Engine.ProgBarHide();
							w("</body></html>");
							return;
						}
						w("</table><p><input type='submit' class='menubutton' value='" + StringName(1377) + " > (3)'></form>");
						OBTAVEL.Common.Engine.ProgBarHide();
					}
				else if (mode=="two")
					{
						w("<P>");
						OBTAVEL.Common.Engine.ProgBarSet("0","center",true);
						Response.Flush();

						w("<form action='cloning.aspx' method='post'><input type='hidden' name='mode' value='three'><center>");
						w("<input type='hidden' name='group' value='" + HttpUtility.HtmlEncode(group) + "'><input type='hidden' name='P_FROM' value='" + HttpUtility.HtmlEncode(sP_FROM) + "'>");
					
						// Candidate targets are all Type 0 printers except the source, ordered by
						// location and name.
						sql = "SELECT * FROM [Printer] WHERE Type = 0 " + Engine.RSIDCONDITION + Engine.STATUS_CONDITION + " And P_ID <> " + Convert.ToInt32(sP_FROM) + " ORDER BY Location, Name";
						db.db.GetReader(sql);

						has_data = false;
						while (db.db.Read())
						{
							P_ID = db.db.ReadInt0("P_ID");
							Address = db.db.ReadStrE("Address");

							if (VarValue(P_ID, Address, 389, out keyMemoryUsed, "TRUE", ref tmp))
							{
								VarValue(P_ID, Address, 126, out keyMemoryUsed, "TRUE", ref tmp1, true);
								// Model is the source printer's key 126 value, so that part of the
								// condition is the same for every row; rows also need a non-blank
								// key 389 value and a non-null key 126 value.
								if ((tmp != null) && (tmp.Trim() != "") && (tmp1 != null) && (Model.Trim() != ""))
								{
									if (!has_data)
									{
										has_data = true;
										ShowPrinterHeader(StringName(1383), "orange");
									}

									VarValue(P_ID, Address, 122, out keyMemoryUsed, "TRUE", ref sComputerName);
									VarValue(P_ID, Address, 123, out keyMemoryUsed, "TRUE", ref sQueueName);

									w("<tr bgcolor='white'><td align='center' width='8%'><input type='checkbox' name='P_TO" + P_ID + "'></td>");
									if (blnShowAddress) w("<td width='23%'>" + HttpUtility.HtmlEncode(Address) + "</td>");
										w("<td width='23%'>" + HttpUtility.HtmlEncode(tmp1) + "</td><td width='23%'>" + HttpUtility.HtmlEncode(sComputerName) + "</td><td width='23%'>" + HttpUtility.HtmlEncode(sQueueName) + "</td></tr>");
								}
							}

						}
						db.db.CloseReader();

						if (!has_data)
						{
							w("<p><table border='0' cellspacing='1' cellpadding='3' bgcolor='gray' width='100%'>");
							w("<tr bgcolor='white'><td colspan='5' align='left'><SPAN class='textError'>");
							w(StringName(1149)+": "+StringName(1378));
							w("</td></tr></table>");
							w("<P><center><input type=button class='menubutton' name='b1' value="+ StringName(710)+" onClick='JavaScript: history.go(-1);'>");
							OBTAVEL.Common.Engine.ProgBarHide();
							w("</body></html>");
							return;
						}
						w("</table><p><input type='submit' class='menubutton' value='" + StringName(1377) + " > (4)'></form>");
						OBTAVEL.Common.Engine.ProgBarHide();
					}
				else if (mode=="three")
					{
						w("<P>");
						OBTAVEL.Common.Engine.ProgBarSet("0","center",true);

						w("<form action='cloning.aspx' method='post'><input type='hidden' name='mode' value='four'><center>");
						w("<input type='hidden' name='group' value='"+HttpUtility.HtmlEncode(group) +"'><input type='hidden' name='P_FROM' value='"+HttpUtility.HtmlEncode(sP_FROM) +"'>");
						w("<input type='hidden' name='P_TO' value='"+HttpUtility.HtmlEncode(sP_TO) +"'>");
						// The tray grid and the key list both write checkboxes named keys, so step
						// four receives the values ticked in either table.
						ShowVariables2();
						w("<p><table border='0' cellspacing='1' cellpadding='3' bgcolor='gray'>");
						// ShowVariables returns false when the source has no non-empty value for
						// any key listed under key 1357; the error names the source address and
						// links back to the first step.
						if (!ShowVariables(1357))
						{
							w("<tr bgcolor='white'><td colspan='3' align='left'><SPAN class='textError'>");
							w(StringName(1149)+": "+StringName(1379) + " " + HttpUtility.HtmlEncode(Address) + " .");
							w("</td></tr></table>");
							w("<P><center><input type=button class='menubutton' name='b1' value="+ StringName(710)+" onClick='JavaScript: location.href=\"Cloning.aspx\";'>");
							w("</body></html>");
							return;
						}
						w("</table><p><input type='submit' class='menubutton' value='" + StringName(1380) + "'></form>");
					}
				else if (mode == "four")
					{
						w("</center><P><table border='0' cellspacing='1' cellpadding='3' bgcolor='gray'>");
						w("<tr bgcolor='#eeeeee'><th>" + StringName(1381) + "<th>" + StringName(1182) + "</tr>");

			
					
						int vi = 0;
						int key = 0;
						string value = null;
						string abbr = null;
						string descr = null;
						string permissions=null;
						string dependency=null;
						string keylist=null;
						short type = 0;
						short category = 0;
						short formatType = 0;

						// The loop index is 1-based, so each value is read at vi-1.
						for (vi=1; vi<=Request.Form.GetValues("keys").Length; vi++)
						{
							key = Convert.ToInt32(Request.Form.GetValues("keys")[vi-1]);
							// First lists the source values that are about to be copied, each with
							// its label.
							if (VarValue(Convert.ToInt32(sP_FROM), Address, key,out keyMemoryUsed, "TRUE", ref value))
							{
								w("<tr bgcolor='white'><td>" + StringName(key) + "</td><td>" + value + "</td></tr>");
							}
						}
						w("</table></P>");

						w("<P>");
						OBTAVEL.Common.Engine.ProgBarSet("0","center",true);
	
						w("<dl>");
						foreach (string aP_TO in sP_TO.Split(new Char[]{','}))
						{
							int P_ID_TO = Convert.ToInt32(aP_TO);
							sql = "SELECT * FROM [Printer] WHERE P_ID = " + P_ID_TO + Engine.STATUS_CONDITION;
							db.db.GetReader(sql);

							if (!db.db.Read())
							{	w(StringName(796));
								db.db.CloseReader();
								Response.End();
							}

							Address = db.db.ReadStrE("Address");

							// The target's label is its address, or its key 126 value plus key 122
							// value when addresses are hidden.
							if (blnShowAddress)
								tmp2 = Address;
							else
							{
								VarValue(P_ID_TO, Address, 126, out keyMemoryUsed, "TRUE", ref tmp, true);
								VarValue(P_ID_TO, Address, 122, out keyMemoryUsed, "TRUE", ref sComputerName);
								tmp2 = tmp;
								if (sComputerName != "")
									tmp2 = tmp2 + ", " + sComputerName;
							}

							w("<dt valign='center'><img src='img/netprinter.gif' valign='center' border='0'><B>&nbsp;" + StringName(1357) + " " + StringName(1383) + "</B> <SPAN class='pageSubHeader'>" + HttpUtility.HtmlEncode(tmp2) + "</SPAN></dt>");
							Response.Flush();

							
							// Address and Community are read before CloseReader; a blank community
							// falls back to PsvConfig.SnmpGetCommunity.
							IP = Address;

							tmpText = db.db.ReadStrE("Community");
							if (tmpText == "")
								tmpText = PsvConfig.SnmpGetCommunity;

							db.db.CloseReader();

				
						
							tmp2 = "";
							ip = null;

							for (vi=1; vi<=Request.Form.GetValues("keys").Length; vi++)
							{
								// Writing stops as soon as the browser disconnects, so no further
								// targets are changed.
								if (!Response.IsClientConnected)
								{
									Response.End();
									return;
								}

								key = Convert.ToInt32(Request.Form.GetValues("keys")[vi-1]);

								// Reads the value again from the source printer, with P_ID taken
								// from sP_FROM, for each target and key.
								VarValue(Convert.ToInt32(sP_FROM), Address, key,out keyMemoryUsed, "COLLECT", ref value);
								GetKey(key, ref descr, ref type, ref category, ref formatType, ref permissions, ref dependency, ref keylist);
								GetString1(key, 3, ref abbr, ref tmp );
								sOid = abbr + tmp2;
								// One PSVIP object is created per target on its first key and
								// reused for that target's remaining keys.
								if (ip == null) ip = new PSVIP();
								ip.SetValue(IP, sOid, value, tmpText);

								// The target is read back after the write, and the icon shows
								// whether its value now equals the source value.
								VarValue(P_ID_TO, Address, key, out keyMemoryUsed, "FALSE", ref tmp1);
								w("<dd>" + StringName(key) + "    ...    ");
								if (tmp1 == value)
									w("<img border='0' src='icons/check.gif'>");
								else
									w("<img border='0' src='icons/fail.gif'>");
								w("");
								Response.Flush();
							}
							w("");
						}

						w("");
						OBTAVEL.Common.Engine.ProgBarHide();

					}

	


			} finally {
				// The database object is disposed on every exit from the inner block, including
				// the early returns.
				if (db != null) {
					((IDisposable)db).Dispose();
				}
			}

						w("</body></html>");

			}
			catch(Exception err)
			{
				// Any exception in a step writes message 1149 with the error text and stack trace,
				// then hides the progress bar.
				wf(StringName(1149)+": "+err.Message+"<br>"+err.StackTrace);
				OBTAVEL.Common.Engine.ProgBarHide();
			}

		}

		/// <summary>
		/// Reads a key's value from printer P_ID. It gets a PSVPrinter for P_ID from d and passes
		/// it to VarValSnmp2, which may replace iKeyUsed with the key actually read. sAddress and
		/// sMemory are not used, so the "TRUE", "COLLECT" and "FALSE" arguments don't change the
		/// read. It returns false when no printer is found, when any exception is thrown, or when
		/// the value is null.
		/// </summary>
		private bool VarValue(int P_ID, string sAddress, int iKey, out int iKeyUsed, string sMemory, ref string sValue, bool bDoSubKeys)
		{
			sValue = null;
			iKeyUsed = iKey;

			try {
				PSVPrinter p = d.GetPrinter(P_ID);
				if (p == null) {
					return false;
				}
				sValue = VarValSnmp2(p, iKey, "", out iKeyUsed, bDoSubKeys);
			} catch {
				return false;
			}

			return (sValue != null);
		}

		private bool VarValue(int P_ID, string sAddress, int iKey, out int iKeyUsed, string sMemory, ref string sValue)
		{
			// The short form never reads subkeys.
			return VarValue(P_ID, sAddress, iKey, out iKeyUsed, sMemory, ref sValue, false);
		}

		/// <summary>
		/// Builds one tray grid cell: a keys checkbox with the key VarValue reports as used,
		/// disabled when the source has no value, followed by the value text.
		/// </summary>
		private string GetCellValue(int ikey)
		{

			string tmp = null;
			int ikeyMemory;

			try {
				VarValue(Convert.ToInt32(sP_FROM), Address, ikey, out ikeyMemory, "TRUE", ref tmp);
			}
			catch {
				// Returns an empty cell when the call throws, for example when sP_FROM isn't a
				// number.
				return "";
			}
			string navname = "<input type='checkbox' name='keys' value='" + ikeyMemory + "' ";
			navname = navname + (tmp == null ? "disabled" : "");		
			navname = navname +  "/>" ;
			navname = navname + tmp;
			return navname;
		}

		/// <summary>
		/// Writes the tray grid, one row per entry in aikTray, with the tray's description and
		/// three cells from GetCellValue; it always returns true.
		/// </summary>
		private bool ShowVariables2()
		{
			w("<table border=0 cellspacing=1 cellpadding=5 bgcolor=silver>");
			w("<tr bgcolor='#e0e0e0' align=center>");
			wtd("Tray");
			wtd("Paper Size");
			wtd("Media Type");
			wtd("Media Weight");
			w("");

			for (int ti=0; ti<aikTray.Length; ti++)
			{
				w("<tr bgcolor=white align=left>");
				OBTAVEL.DataDict.KeyElement ke = this.DataDict.GetKey(aikTray[ti]);
				w("<td>" + ke.Desc + "</td>");
				w("<td>" + GetCellValue(aikPaperSize[ti]) + "</td>");
				w("<td>" + GetCellValue(aikMediaType[ti]) + "</td>");
				w("<td>" + GetCellValue(aikMediaWeight[ti]) + "</td>");
				w("");
			}
			
			wf("</table>");
			return true;
		}

		/// <summary>
		/// Lists the source values for the comma-separated key list that GetKey returns for Key. A
		/// header row is written before the first row, and the return value tells whether any row
		/// was written. keylist must be non-null and hold only numbers, or Split or ToInt32 throws.
		/// </summary>
		private bool ShowVariables(int Key)
		{
			string tmp = null;
			string descr = null;
			string permissions=null;
			string dependency=null;
			string keylist=null;
			short type = 0;
			short category = 0;
			short formatType = 0;

			bool first = false;
			bool has_value = false;

			int keyMemory;
			GetKey(Key, ref descr, ref type, ref category, ref formatType, ref permissions, ref dependency, ref keylist);
			Response.Flush();

			first = false;

			string[] keys = keylist.Split(new Char[]{','});

			foreach (string K in keys)
			{
				int Key2 = Convert.ToInt32(K);
				has_value = VarValue(Convert.ToInt32(sP_FROM), Address, Key2, out keyMemory, "TRUE", ref tmp);

				if (has_value)
				{
					// has_value already rules out null, so in effect this only skips empty
					// strings.
					if ((tmp == null) || (tmp!=""))
					{
						if (!first)
						{
							first = true;
							w("<tr bgcolor='#eeeeee'><th>" + StringName(831) + "<th>" + StringName(1381) + "<th>" + StringName(1182) + "</tr>");
						}
						w("<tr bgcolor='white'><td align='center'><input type='checkbox' name='keys' value='" + keyMemory + "'></td>");
						w("<td>" + StringName(Key2) + "</td><td>" + tmp + "</td></tr>");
					}
				}
			}
			OBTAVEL.Common.Engine.ProgBarHide();
			return (first);
		}

		/// <summary>
		/// Opens a table and writes its header row; the caller adds rows from ShowPrinter and
		/// writes the closing tag.
		/// </summary>
		private void ShowPrinterHeader(string fth, string bgcolor)
		{
			w("<p><table border='0' cellspacing='1' cellpadding='3' bgcolor='gray' width='100%'>");
			w("<tr bgcolor='#eeeeee'><th width='8%'>" + fth+"</th>");
			if (blnShowAddress) w("<th width='23%'>"+StringName(715)+"</th>");
			w("<th width='23%'>"+StringName(126)+"</th><th width='23%'>"+StringName(423)+"</th><th width='23%'>"+StringName(123)+"</th></tr>");
		}

		/// <summary>
		/// Writes one printer row with a marker cell ("+" for the source, "&gt;" for a target) and
		/// the key 126, 122 and 123 values, HTML-encoded.
		/// </summary>
		private void ShowPrinter(string ftd, int P_ID, string Address)
		{
			string tmp1=null, tmp2=null, tmp3=null;
			int keyMemory;

			VarValue(P_ID, Address, 126, out keyMemory, "TRUE", ref tmp1, true);
			VarValue(P_ID, Address, 122, out keyMemory, "TRUE", ref tmp2); 
			VarValue(P_ID, Address, 123, out keyMemory, "TRUE", ref tmp3);
			
			w("<tr bgcolor='white'><td align='center' width='8%'>"+ftd + "</td>");
			if (blnShowAddress) w("<td width='23%'>"+HttpUtility.HtmlEncode(Address)+"</td>");
			w("<td width='23%'>" + HttpUtility.HtmlEncode(tmp1) +"</td><td width='23%'>" + HttpUtility.HtmlEncode(tmp2) +"</td><td width='23%'>" + HttpUtility.HtmlEncode(tmp3)+"</td></tr>");
		}

		/// <summary>
		/// Draws a percentage bar from two images: "30" gives a 30% coloured image and a 70% gray
		/// one, "0" only the gray one and "100" only the coloured one. A non-numeric value writes
		/// nothing.
		/// </summary>
		private void ShowColor(string color, string sPercent)
		{
			int i = 0;

			if (!Information.IsNumeric(sPercent)) return;

			i = Convert.ToInt32(sPercent);

			w("<td width='10%'>"+sPercent+"%</td><td width='50%' noWrap>");
			w("<TABLE border='0' cellpadding='0' cellspacing='0' width='98%'><TBODY><TR><td>");

			if (i>0)
				w("<img src='img/dot_"+color+".gif' width='"+i+"%' height='20'>");
			if (i<100)
				w("<img src='img/dot_gray.gif' width='"+(100-i)+"%' height='20'>");
			
			w("</td></TR></TBODY></TABLE>");
			w("");

		}

		/// <summary>
		/// Writes one label and value row for a source key; keys 466 to 469 are drawn as cyan,
		/// magenta, yellow and black bars, and any other key as plain text.
		/// </summary>
		private bool ShowVar(string Address, int Key)
		{
		
			bool has_value = false;
			string tmp=null;
			string tmp1=null;
			string tmp2=null;
			int keyMemory;

			has_value = VarValue(Convert.ToInt32(sP_FROM), Address, Key, out keyMemory, "TRUE", ref tmp);

			if (has_value)
			{
				GetString(Key, ref tmp1, ref tmp2);
				w("<tr bgcolor='white'><td width='40%'>" + tmp1 + "</td>");

				if (Key == 466) ShowColor("cyan", tmp);
				else if (Key == 467) ShowColor("magenta", tmp);
				else if (Key == 468) ShowColor("yellow", tmp);
				else if (Key == 469) ShowColor("black", tmp);
				else w("<td colspan='2' width='60%'>" + tmp + "</td>");

				w("");
			}
			return(has_value);
		}

		/// <summary>
		/// Opens a table whose header links to PrinterShow.aspx for P_ID and shows the name with
		/// the location in parentheses.
		/// </summary>
		private void ShowHeader(string P_ID, string Name, string Location)
		{
			w("<p><table border='0' bordercolor='silver' cellspacing='1' cellpadding='2' bgcolor='gray' width='95%'>");
			w("<tr><th colspan='4' bgcolor='lightblue' align='center'><a href='PrinterShow.aspx?P_ID=" + P_ID + "'>" + Name + " (" + Location + ")</a></td></tr>");
		
		}
	}
}
