/*
 * Reports whether printers in a chosen group have their usage report feature turned on, and lets
 * one printer's feature be switched on or off. A request with an address and mode "enable" or
 * "disable" only sends the PJL switch command over port 9100, waits, reads back the status and
 * stops. Any other request shows the descriptions and the group form. If a PG_ID is present,
 * ShowStatus sends SNMP requests to each printer in the group, stores each model name that comes
 * back in dAddress2Model, then asks that printer for its PJL usage report status.
 * DisplayPrinterReport then draws a row whose link calls this page again in toggle mode.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using OBTAVEL.Common;
using PSVCore;

namespace OBTAVEL.Web
{
	public class UsageReportFeature : PageBase4
	{
		private bool bShowPageCounters;
		private bool bShowAddresses;
		private int iPG_ID;
		private string sAddresses = string.Empty;

		private string sAspxName = "UsageReportFeature.aspx";

		/// <summary>
		/// Filled by ShowStatus from SNMP replies and read by DisplayPrinterReport, which draws
		/// nothing for an address missing here or mapped to an empty name.
		/// </summary>
		private Dictionary<string, string> dAddress2Model = new Dictionary<string, string>();

		protected void Page_Load(object sender, System.EventArgs e)
		{
			PsvPage(3422, opdb =>
			{
				// Any non-empty value turns the option on, so a checked checkbox with no value
				// attribute, which posts "on", is enough.
				bShowPageCounters = !string.IsNullOrEmpty(q("ShowPageCounters"));
				bShowAddresses = !string.IsNullOrEmpty(q("ShowAddresses"));
				bDebug = q("debug") == "true";
				string sAddress = q("address");
				string sMode = q("mode");
				// The toggle link from DisplayPrinterReport lands here; this branch returns before
				// the form, so a toggle request never shows the group status.
				if (!string.IsNullOrEmpty(sAddress) && (sMode == "enable" || sMode == "disable"))
				{
					bool bOK = ModifyUsageReportStatus(sAddress, sMode);
					if (bOK)
					{
						string sReport = (sMode == "enable") ? StringName(DDK.msgEnabled) : StringName(DDK.msgDisabled);
						w("<p> " + sReport + " " + sAddresses);
					}
					else
					{
						w("<p> " + StringName(DDK.msgAttempted2Change));
					}
					return;
				}
				ShowDesc(3580);
				ShowDesc(3424);
				ShowDesc(3423);
				string sPG_ID = q("PG_ID");
				if (string.IsNullOrEmpty(sPG_ID))
				{
					ShowForm();
					return;
				}
				// If parsing fails, TryParse sets iPG_ID to 0 and ShowStatus still runs with that
				// group id.
				int.TryParse(sPG_ID, out iPG_ID);
				ShowForm();
				ShowStatus();
			});
		}

		/// <summary>
		/// The switch command is sent without reading a reply, then after iSec seconds a status
		/// query is read back; the result is true whenever neither call throws, whatever the
		/// printer answered.
		/// </summary>
		private bool ModifyUsageReportStatus(string sAddress, string sMode)
		{
			try
			{
				w("Address: " + HttpUtility.HtmlEncode(sAddress) + "<p>");
				int iSec = 10;
				string sCommand;
				if (sMode == "enable")
				{
					w("Enabling");
					sCommand = P9100AsyncAll.pjlUsageReportEnable;
				}
				else
				{
					w("Disabling");
					sCommand = P9100AsyncAll.pjlUsageReportDisable;
				}
				wf(" Usage Report Feature. Please wait about " + iSec + " sec... ");
				Port9100.PJLWriteRead(sAddress, 9100, 5, sCommand, false);
				// Blocks the request thread for the whole wait, 10 × 1000 = 10000 ms.
				Thread.Sleep(iSec * 1000);
				string sRes = Port9100.PJLWriteRead(sAddress, 9100, 5, P9100AsyncAll.pjlUsageReportStatus, true);
				if (bDebug)
				{
					w("<p>Response: " + sRes);
				}
				return true;
			}
			catch (Exception ex)
			{
				if (bDebug)
				{
					w(ex.Message);
				}
				return false;
			}
		}

		private void ShowDesc(int iKey)
		{
			string sLabel = null, sDesc = null;
			GetString(iKey, ref sLabel, ref sDesc);
			// Periods and semicolons become line breaks, e.g. "A. B; C" becomes "A.<br> B;<br> C";
			// sDesc must be non-null after GetString or Replace throws.
			w("<p><b>" + sLabel + "</b>:<br>" + sDesc.Replace(".", ".<br>").Replace(";", ";<br>"));
		}

		private void ShowForm()
		{
			wFormTable(sAspxName);
			w("<tr class='opscolor' valign=top><td align=right>Group:</td><td>");
			wSelectPrinterGroup("PG_ID", iPG_ID);
			w("</tr>");

			w("<tr class='opscolor'><td>Show:</td><td>");
			wCheckBox("ShowAddresses", bShowAddresses, "Addresses");
			if (bDebug)
			{
				w("<input type=hidden name=debug value=true><br>debug");
			}
			w("</tr>");

			w("<tr class='opscolor'><td></td><td>");
			wSubmit("cmdReport", " Start ");
			w("</tr>");
			wFormEnd();
			w("<br>");
		}

		private void wCheckBox(string sName, bool bChecked, string sTitle)
		{
			w("<input type='checkbox' name='" + sName + "'");
			if (bChecked)
			{
				w(" checked");
			}
			w(">" + sTitle);
		}

		private string LastPJL(string sPJLs)
		{
			// Returns the text after the last CRLF, e.g. "X\r\nY" gives "Y"; a trailing CRLF gives
			// an empty string.
			string[] arr = Regex.Split(sPJLs, "\r\n");
			if (arr.Length > 0)
			{
				return arr[arr.Length - 1];
			}
			return null;
		}

		private void ShowStatus()
		{
			string sMessage = "Checking Usage Report";
			int iWorkDone = 1;
			// Keys are printer IP addresses, kept in sorted order.
			SortedDictionary<string, PSVPrinter> dIpAddress2PSVPrinter = UsageReportData.LoadPrinters(pdbx, iPG_ID, 0);
			MeasureTime(sMessage, iWorkDone, delegate
			{
				int iRetryCountDefault = 3;
				using (AsyncSNMP snmp = new AsyncSNMP())
				{
					snmp.InitSnmp1();
					w("Requesting: ");
					string sOidName = DataDict.GetString1(194, 3).Name;
					// Every request is sent before any reply is read; replies are collected from
					// the queue in the retry loop below.
					foreach (string ip in dIpAddress2PSVPrinter.Keys)
					{
						if (bShowAddresses)
						{
							w(ip + "; ");
						}
						snmp.Snmp1GetRequest(ip, PsvConfig.SnmpGetCommunity, sOidName);
					}
					int iRetryRestCount = iRetryCountDefault;
					// Each pass empties the reply queue, sleeps one second and writes "*". A
					// matching reply sets iTry to 0, which the loop increment makes 1, so the loop
					// ends two quiet passes after the pass that held the last reply.
					for (int iTry = 0; iTry < iRetryRestCount; iTry++)
					{
						// Stops waiting as soon as the browser has disconnected.
						if (!Response.IsClientConnected)
						{
							return;
						}
						while (snmp.qSnmpResponses.Count > 0)
						{
							SnmpResponse v = (SnmpResponse)snmp.qSnmpResponses.Dequeue();
							// Only replies whose first value matches the requested OID are used;
							// all others are dequeued and dropped.
							if (v.data[0].oid == sOidName)
							{
								string sName = v.data[0].value;
								if (bShowAddresses)
								{
									wf("<li>" + v.address + " responded " + sName);
								}
								if (!string.IsNullOrEmpty(sName))
								{
									dAddress2Model[v.address] = sName;
									try
									{
										// The PJL query runs synchronously inside the drain loop;
										// if one printer fails, it is skipped and the others
										// continue.
										string strPrinterReponse = Port9100.PJLWriteRead(v.address, 9100, 5, P9100AsyncAll.pjlUsageReportStatus, true, LastPJL(P9100AsyncAll.pjlUsageReportStatus));
										DisplayPrinterReport(v.address, strPrinterReponse);
									}
									catch (Exception pjle)
									{
										if (bDebug)
										{
											w("<p>Error: " + pjle.Message);
										}
									}
								}
								iTry = 0;
							}
						}
						Thread.Sleep(1000);
						wf("*");
					}
				}
			});
			w("<p>Done.");
		}

		private void wPJL(string sPjlResponse)
		{
			// Writes the raw response, then each parsed command followed by its name/value pairs
			// as list items.
			wf("<br>" + sPjlResponse);
			Dictionary<string, Dictionary<string, string>> dPJL2Data = PJLParser.ParseMultiplePJLCommands(sPjlResponse);
			foreach (KeyValuePair<string, Dictionary<string, string>> pPJL in dPJL2Data)
			{
				w("<p>Command: " + pPJL.Key + "</p>");
				foreach (KeyValuePair<string, string> pPJLData in pPJL.Value)
				{
					w("<li>" + pPJLData.Key + " = " + pPJLData.Value);
				}
			}
		}

		private string PjlValue(Dictionary<string, Dictionary<string, string>> dPJL2Data, string sCommand, string sName)
		{
			// Returns null when either the command or the field is missing.
			if (dPJL2Data.ContainsKey(sCommand))
			{
				Dictionary<string, string> dPJLData = dPJL2Data[sCommand];
				if (dPJLData.ContainsKey(sName))
				{
					return dPJLData[sName];
				}
			}
			return null;
		}

		private void DisplayPrinterReport(string sAddress, string strPrinterReponse)
		{
			Dictionary<string, Dictionary<string, string>> dPJL2Data = PJLParser.ParseMultiplePJLCommands(strPrinterReponse);
			string sModelName = null;
			if (dAddress2Model.ContainsKey(sAddress))
			{
				sModelName = dAddress2Model[sAddress];
			}
			if (string.IsNullOrEmpty(sModelName))
			{
				return;
			}
			string sKeyUsageReportStatus = P9100AsyncAll.pjlUsageReportStatusKey;
			// The status key is used both as the command name and as the field name inside it.
			string sCmdUsageReportStatus = PjlValue(dPJL2Data, sKeyUsageReportStatus, sKeyUsageReportStatus);
			if (string.IsNullOrEmpty(sCmdUsageReportStatus))
			{
				// A missing status shows as "?", which matches neither branch below.
				sCmdUsageReportStatus = "?";
			}
			if (bShowPageCounters)
			{
				// With page counters on, an outer table puts the status table and the counter
				// table side by side.
				w("<table><tr valign=top cellspacing=10><td>");
			}
			w("<table border=0 cellspacing=1 cellpadding=1 bgcolor=silver>");
			w("<tr align=center>");
			wth("Address");
			wth("Model");
			wth("Status");
			wth("Change Status");
			w("</tr>");
			w("<tr bgcolor=white align=center>");
			wtd(sAddress);
			wtd(sModelName);
			wtd(sCmdUsageReportStatus);
			string sMode = null;
			string sFeature = null;
			// ON offers Disable and OFF offers Enable. Any other status, such as "?", leaves both
			// null: the link has no text and "mode=" is empty, so Page_Load does not treat it as a
			// toggle.
			if ("ON" == sCmdUsageReportStatus)
			{
				sFeature = "Disable";
				sMode = "disable";
			}
			else if ("OFF" == sCmdUsageReportStatus)
			{
				sFeature = "Enable";
				sMode = "enable";
			}
			string sHref = sAspxName + "?address=" + sAddress + "&mode=" + sMode;
			wtd("<a target='_blank' href='" + sHref + "'>" + sFeature + "</a>");
			w("</tr></table>");
			if (bShowPageCounters)
			{
				w("</tr>");
				if (!string.IsNullOrEmpty(sCmdUsageReportStatus) && "ON" == sCmdUsageReportStatus)
				{
					// Columns taken from the usage report data, paired by position with their
					// display labels.
					string[] cNUMPAGE = new string[2] { "NUMSHEET", "KEY" };
					string[] cLabels = new string[2] { "Total", "Paper Sizes" };
					string sKeyAllNumPage = P9100AsyncAll.pjlUsageReportKey;
					if (dPJL2Data.ContainsKey(sKeyAllNumPage))
					{
						string sTableNUMPAGE = HtmlTables.GetModifiedHtmlTable("ALLNUMPAGE", dPJL2Data[sKeyAllNumPage], cNUMPAGE, cLabels, true);
						wtd(sTableNUMPAGE);
					}
				}
				w("</tr></table>");
			}
			wf("<p>");
		}
	}
}
