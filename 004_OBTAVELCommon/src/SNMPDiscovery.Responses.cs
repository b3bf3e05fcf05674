/*
 * Turns SNMP replies into printer records and holds the address and subnet helpers that the
 * discovery run uses. ProcessResponses drains the response queue and keeps one SnmpPrinter per
 * reply address. For each probe or data reply it either queues follow-up requests or stores
 * values, until MAC address, model and name are all known. ProcessPrinter then saves that printer,
 * links it to its group and writes a result row. InitDD must run before any response arrives,
 * because it fills the OID-to-key maps that both ProcessResponses and SendRequest read, and
 * LoadData fills the address and MAC caches that saving keeps current.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using OBTAVEL.DataDict;
using nsoftware.IPWorks;
using OBTAVEL.Common.Database;

using PSVCore;

namespace OBTAVEL.Common
{
	public partial class SNMPDiscovery
	{
		/// <summary>
		/// Data dictionary keys whose OIDs InitDD collects, in this order, into lIdentityOids. A
		/// "#" request sends one get for each of them, and keys whose dictionary entry has no OID
		/// are skipped there.
		/// </summary>
		private int[] aIdentityKeys = new int[] { 
			(int)DDK.Identity_MfgName_481,
			(int)DDK.Identity_SerialNumber_4426,
			(int)DDK.Identity_Model_4424,
			(int)DDK.Identity_DomainName_4425,
			(int)DDK.Identity_SNMP_2640,
			(int)DDK.Identity_Status1_3425,
			(int)DDK.Identity_RemainListPrints_2768,
			(int)DDK.Identity_MacAddress_389,
			(int)DDK.Identity_Model_194
			};

		/// <summary>
		/// Maps every known OID to its data dictionary key. ProcessResponses ignores any reply
		/// value whose OID is missing here.
		/// </summary>
		private Dictionary<string, int> dOid2Key;
		/// <summary>
		/// Identity OIDs in aIdentityKeys order, used as the request list for a "#" request.
		/// </summary>
		private List<string> lIdentityOids;
		/// <summary>
		/// OIDs of the model-related sub-keys. Each is sent on its own for an "@" request, and they
		/// fill SnmpPrinter.model while no model is known yet.
		/// </summary>
		private Dictionary<string, int> dModelOids;

		/// <summary>
		/// Drains qSnmpResponses until it is empty. It is called after each pass of the
		/// SnmpDiscovery loop, so the state for one address builds up over several calls. An
		/// exception stops the current drain and is written out and logged; the remaining responses
		/// wait for the next call.
		/// </summary>
		private void ProcessResponses()
		{
			try
			{
				while (qSnmpResponses.Count > 0)
				{
					SnmpResponse resp = (SnmpResponse)qSnmpResponses.Dequeue();
					SnmpPrinter sp;
					string address = resp.address;
					// An empty community in the reply falls back to the configured default, and
					// that community is reused for every follow-up request to this address.
					string community = String.IsNullOrEmpty(resp.community) ? PsvConfig.SnmpGetCommunity : resp.community;
					// The first reply from an address creates its SnmpPrinter. Later replies add
					// to the same object, which is how values from separate single-OID gets
					// accumulate.
					if (dAddress2SnmpPrinter.ContainsKey(address))
					{
						sp = dAddress2SnmpPrinter[address];
					}
					else
					{
						sp = new SnmpPrinter();
						sp.address = address;
						sp.community = community;
						dAddress2SnmpPrinter[address] = sp;
					}

					if (bDebug) w("<br>processing: " + resp.address + " count:" + resp.data.Count);

					//Check printer oids
					if (resp.data.Count == 1)
					{
						// A single-value reply to one of the two probe OIDs decides whether the
						// host is treated as a printer.
						if (resp.data[0].oid == "1.3.6.1.2.1.43.5.1.1.3.1" || resp.data[0].oid == "1.3.6.1.2.1.1.2.0")
						{
							// The device counts as a printer when the first probe returns "3", or
							// when the second returns an object ID that PrinterOIDCheck lists. It
							// is then marked Responded_1, and a "#" request for all identity OIDs
							// goes on qSnmpRequests1, which the loop drains before the normal
							// queue.
							if (resp.data[0].oid == "1.3.6.1.2.1.43.5.1.1.3.1" && resp.data[0].value == "3" ||
								resp.data[0].oid == "1.3.6.1.2.1.1.2.0" && SNMPDiscovery.PrinterOIDCheck(resp.data[0].value))
							{
								sp.status = SnmpPrinter.Statuses.Responded_1;
								iCountResponses++;
								ShowCounters(iCountRequests, iCountResponses, iCountDone);
								SnmpRequest sr = new SnmpRequest(address, "#", community);
								qSnmpRequests1.Enqueue(sr);
								continue;
							}
							else if (resp.data[0].oid == "1.3.6.1.2.1.43.5.1.1.3.1" && resp.errorStatus == 2)
							{
								SnmpRequest sr = new SnmpRequest(address, "??", community);
								qSnmpRequests.Enqueue(sr);
								continue;
							}
						}
					}

					
					// Only error-free replies carry usable values. Each value is stored under its
					// key, and then a few OIDs also fill the named fields.
					if (resp.errorStatus == 0)
					{
						for (int i = 0; i < resp.data.Count; i++)
						{
							SnmpData data = resp.data[i];
							if (!dOid2Key.ContainsKey(data.oid))
							{
								if (bDebug) w("<br> unknown oid: #"+data.oid+"# from "+ resp.address);
								continue;
							}
							sp.SetKey2Value(dOid2Key[data.oid], data.value);
							switch (data.oid)
							{
								case "1.3.6.1.2.1.2.2.1.6.1":
								case "1.3.6.1.2.1.2.2.1.6.2":
									// Two interface OIDs can carry the MAC, and an empty value
									// does not overwrite one already found.
									if (data.value != null && data.value != "")
										sp.macaddress = data.value;
									break;
								case "1.3.6.1.4.1.2001.1.1.1.1.1.3530.0":
									sp.model = data.value;
									break;
								case "1.3.6.1.2.1.1.5.0":
									sp.name = data.value;
									break;
								case "1.3.6.1.2.1.1.6.0":
									sp.location = data.value;
									break;
								case "1.3.6.1.2.1.1.4.0":
									sp.contact = data.value;
									break;
								case "1.3.6.1.2.1.43.8.2.1.14.1.1":
									sp.manufacturer = data.value;
									break;
								default:
									// Any other model-related OID fills the model only while none
									// is set, so the first such value to arrive is kept.
									if (sp.model == null)
										if (dModelOids.ContainsKey(data.oid))
											sp.model = data.value;
									break;
							}

							// have all needed info.
							if (sp.macaddress != null && sp.model != null && sp.name != null)
							{
								if (bDebug) w(" HAS ALL DATA ");
								if (!sp.bProcessed)
								{
									// Each save opens its own database connection, which is
									// disposed right after ProcessPrinter returns.
									using (PsvDatabase pdb = EditionOption.NewPsvDatabase())
										ProcessPrinter(sp, pdb);
								}
							}
						}

					}
					// Need more info? 1 Oid == printer model
					else if (resp.errorStatus == 2 && (sp.status == SnmpPrinter.Statuses.Responded_1) && resp.data.Count == 1 && resp.data[0].oid == "1.3.6.1.4.1.2001.1.1.1.1.1.3530.0")
					{
						// Reached when the vendor model OID answered with error status 2 after the
						// printer was confirmed. Every OID in dModelOids is then requested through
						// "@", and the status becomes ModelRetry_2, which lets SnmpDiscovery try
						// ProcessPrinter for it after the loop even if the model never arrives.
						SnmpRequest sr = new SnmpRequest(address, "@", community);
						qSnmpRequests1.Enqueue(sr);
						sp.status = SnmpPrinter.Statuses.ModelRetry_2;
					}
				} // end while
			}
			catch (Exception ex)
			{
				w("Error in processing: " + ex.Message + "<br>" + ex.StackTrace);
				Engine.LogError(ex);
			}
		}

		/// <summary>
		/// Saves one confirmed printer and reports it. A missing MAC returns before bProcessed is
		/// set, so a later reply can still trigger processing. A printer already at Done_3, or one
		/// from an excluded manufacturer, returns after bProcessed is set and is not processed
		/// again from ProcessResponses.
		/// </summary>
		private void ProcessPrinter(SnmpPrinter sp, PsvDatabase pdb)
		{
			if (sp.macaddress == null || sp.macaddress == "")
			{
				w("</table><br>" + sp.address + " : missing MAC address");
				return;
			}
			// For these model strings the manufacturer is set to a fixed name, both on the field
			// and in dKey2Value, so the exclusion check and the saved values both see it.
			if (sp.model == "MC561" || sp.model == "B721" ||
				sp.model == "MB480" || sp.model == "C711" || sp.model == "C531" || sp.model == "MC873" ||
				sp.model == "ES8473 MFP")
			{
				sp.manufacturer = "OKI DATA CORP";
				sp.dKey2Value[(int)DDK.Identity_MfgName_481] = sp.manufacturer;
			}

			sp.bProcessed = true;
			if (sp.status == SnmpPrinter.Statuses.Done_3)
				return;

			// Is Manufacturer in Exclude List?
			if (oExclMans == null)
				oExclMans = new ExludedManufactures();
			// The exclusion list is created on first use. An excluded manufacturer is listed but
			// not saved, and its status stays below Done_3, so the idle branch of SnmpDiscovery
			// may still send it retry requests.
			if (oExclMans.IsExcluded(sp.manufacturer))
			{
				w("<li>" + StringName((int)DDK.Notification_Manufacturer_4444) + " : " + WebUtility.HtmlEncode(sp.manufacturer) + " : " + WebUtility.HtmlEncode(sp.model) + " : " + sp.address);
				return;
			}

			// Done_3 and the counter are set before the save, so iCountDone counts every printer
			// handed to SavePrinter, whether or not it returns a printer.
			sp.status = SnmpPrinter.Statuses.Done_3;
			iCountDone++;
			ShowCounters(iCountRequests, iCountResponses, iCountDone);

			int iSubnetID = 0;
			PSVPrinter pGroup = null;
			string sGroupName = "";
			string sSubnetName = "";
			// Subnet and group names come from the subnet the address was queued for. Addresses
			// queued with a null subnet, such as the broadcast or TryAddresses entries, keep
			// subnet ID 0 and empty names.
			if (dAddress2PSVSubnet.ContainsKey(sp.address))
			{
				iSubnetID = 0;
				PSVSubnet sn = dAddress2PSVSubnet[sp.address];
				if (sn != null)
				{
					iSubnetID = sn.iSubnetID;
					sSubnetName = sn.sName;

					pGroup = d.GetPrinter(sn.iGroupID);
					if (pGroup != null)
						sGroupName = pGroup.Name;
				}
			}
			PSVPrinter p;
			int iWhy_Not_savedP_ID;
			// SavePrinter returns a DDK status code, which later picks the row colour and label. p
			// is the saved printer, or null when nothing was saved.
			DDK eStatus = OBTAVEL.Common.Database.Tables.Printer.SavePrinter(pdb, d,
								sp.address, "", sp.model, "", "IP", sp.macaddress, sp.name,
								sp.location, sp.contact, iSubnetID,
								0, sp.dKey2Value, false, out p, out iWhy_Not_savedP_ID);

			if (p != null)
			{
				DateTime now = DateTime.Now;
				// Every collected value is stored with one shared timestamp. The DNS name key is
				// skipped here because SaveDnsAddress stores it after the loop.
				foreach (KeyValuePair<int, string> kv in sp.dKey2Value)
					if (kv.Key != DnsNameKey)
						p.SaveVarVal(pdb, kv.Key, kv.Value, now);
			}


			string sStatus = StringName((int)eStatus);
			string sColor = "white";
			// Rows whose printer already exists in the group are light cyan, the three not-ready
			// statuses are light yellow, and every other status stays white.
			switch (eStatus)
			{
				case DDK.ExistInGroup_s_3517:
					sColor = "lightcyan";
					break;
				case DDK.NotReady_Only1_3516:
				case DDK.NotReady_4697_3584:
				case DDK.NotReady_Manufacturer_4697:
					sColor = "lightyellow";
					break;
				default:
					break;

			}

			if (p != null)
			{
				using (PSVDB pdb1 = CommonBase.NewPSVDB())
				{
					if (pGroup != null)
						if (p != null || p.pGroup != pGroup)
						{
							try
							{
								// Group link errors are ignored, so a failed insert does not stop
								// the caching and reporting that follow for this printer.
								SavePrinterGroup(pGroup.P_ID, p.P_ID, pdb);
							}
							catch (Exception)
							{
							}
						}
				}

				// Refreshes the lookup caches so that later replies and saves in the same run find
				// this printer by address or by MAC.
				dAddress2PSVPrinter[p.Address] = p;
				dMacAddr2PSVPrinter[p.MACaddress] = p;

				if (bSaveDNSnames)
					Address2DNS(sp);

				CallCustomMethod(p.P_ID, sp.address);

				// Printers are added to the current user's list only in interactive runs, and only
				// when the save produced a positive ID.
				if (p.P_ID > 0 && bAdd2MyPrinters && !bScheduled)
					Add2MyPrinter(p.P_ID);

				if (bDHTML)
				{
					if (p.P_ID > 0)
						sStatus = "<a target='_blank' href='PrinterEdit.aspx?P_ID=" + p.P_ID + "'>" + sStatus + "</a>";

					string sLink = "<a target='_blank' href='http://" + sp.address + "'>" + p.Address + "</a>";
					// In DHTML mode each printer becomes a script call to the page's addtr
					// function. The values go inside single-quoted JavaScript strings, so each one
					// passes through HtmlJsText or has its single quotes escaped, and the table
					// output below is skipped.
					w("\r\n<script>addtr('" + sColor + "',['" + sLink.Replace("'", "\\'") + 
						"','" + HtmlJsText(sp.macaddress) + 
						"','" + HtmlJsText(sp.model) + 
						"','" + HtmlJsText(sp.manufacturer) + 
						"','" + HtmlJsText(sp.name) + 
						"','" + HtmlJsText(sp.location) + 
						"','" + HtmlJsText(sp.contact) + 
						"','" + sSubnetName.Replace("'", "\\'") + 
						"','" + sGroupName.Replace("'", "\\'") + 
						"','" + sStatus.Replace("'", "\\'") + "']);</script>");
					return;
				}

				// iCountDone has already been incremented for this printer, so the header is
				// written once, ahead of the row for the first printer counted.
				if (iCountDone == 1)
					w("\r\n<table border=0 cellspacing=1 bgcolor=silver>" +
						"<tr bgcolor='#e0e0e0'>" +
						"<td> Address " +
						"<td> Model " +
						"<td> MAC Address " +
						"<td> Name " +
						"<td> Location " +
						"<td> Contact " +
						"<td> Status " +
						"</tr>\r\n");
				w("<tr bgcolor=white>" +
					"<td> " + sp.address +
					" <td> " + WebUtility.HtmlEncode(sp.model) +
					" <td> " + WebUtility.HtmlEncode(sp.macaddress) +
					" <td> " + WebUtility.HtmlEncode(sp.name) +
					" <td> " + WebUtility.HtmlEncode(sp.location) +
					" <td> " + WebUtility.HtmlEncode(sp.contact) +
					" <td> " + sStatus +
					" </tr>\r\n");
			}
		}

		/// <summary>
		/// HTML-encodes the text, then escapes backslashes, single quotes, carriage returns and
		/// line feeds so the result fits inside a single-quoted JavaScript string; null becomes an
		/// empty string. Backslashes are escaped first so that the backslashes added for quotes and
		/// newlines are not doubled.
		/// </summary>
		private static string HtmlJsText(string s)
		{
			if (s == null)
				return "";
			return WebUtility.HtmlEncode(s).Replace("\\", "\\\\").Replace("'", "\\'").Replace("\r", "\\r").Replace("\n", "\\n");
		}


		/// <summary>
		/// Inserts one PrinterGroup row linking a printer to its parent group, stamped with the
		/// current time. Returns whether the insert reported a nonzero count.
		/// </summary>
		public bool SavePrinterGroup(int ParentP_ID, int P_ID, PsvDatabase pdb)
		{
			PsvDatabase.SqlParams sp = new PsvDatabase.SqlParams("PrinterGroup");
			sp.SetEq("ParentP_ID", ParentP_ID, DType.Int);
			sp.SetEq("P_ID", P_ID, DType.Int);
			sp.SetEq("LastUpdate", DateTime.Now, DType.Time);
			int i = pdb.ExecSqlInsertParams(sp);
			if (i != 0)
				return true;
			else
				return false;
		}

		/// <summary>
		/// Passes each saved printer's ID and address to the CustomMethod subscriber, if there is
		/// one, after tracing the call.
		/// </summary>
		private void CallCustomMethod(int iP_ID, string sAddress)
		{
			if (CustomMethod != null)
			{
				TraceUtil.InstanceLogTrace("Calling the custom method for Printer P_ID=" + iP_ID + " address " + sAddress);
				CustomMethod(iP_ID, sAddress);
			}
		}

		/// <summary>
		/// Marks a printer as a custom printer with status 1, both in the Printer table and in
		/// memory. Printers already at status 1 are left unchanged.
		/// </summary>
		private void InvalidPrinterAction(PSVPrinter p)
		{
			if (p == null)
				return;
			if (p.Status == 1) // Render Manager not exist
				return;

			using (PsvDatabase pdb = EditionOption.Current.GetPsvDatabase())
			{
				PsvDatabase.SqlParams sp = new PsvDatabase.SqlParams("Printer");
				sp.WhereEq("P_ID", p.P_ID, DType.Int);
				sp.SetEq("Type", (int)DDK.gCustomPrinter_0, DType.Int);
				sp.SetEq("Status", "1", DType.String);
				pdb.ExecSqlUpdateParams(sp);
				p.Status = 1;
			}
		}

		/// <summary>
		/// Adds the printer to the current user's list by inserting a PrinterGroup row whose parent
		/// ID is the negated user ID; for user ID 7 the parent is -7. Nothing happens when no user
		/// is set, and insert errors are ignored.
		/// </summary>
		private void Add2MyPrinter(int iP_ID)
		{
			try
			{
				if (iU_ID == 0)
					return;
				using (PsvDatabase pdb = EditionOption.Current.GetPsvDatabase())
				{
					PsvDatabase.SqlParams sp = new PsvDatabase.SqlParams("PrinterGroup");
					sp.SetEq("ParentP_ID", -iU_ID, DType.Int);
					sp.SetEq("P_ID", iP_ID, DType.Int);
					sp.SetEq("LastUpdate", DateTime.Now, DType.Time);
					pdb.ExecSqlInsertParams(sp);
				}
			}
			catch (Exception)
			{
			}
		}


		/// <summary>
		/// Inserts or updates a printer and its values, and returns an empty string on success or
		/// an error text. A null p means a new printer: its ID comes back through
		/// SavePrinterDiscovery's ref argument, and a new PSVPrinter is added to both caches. A
		/// printer at status 1 is not touched and returns success.
		/// </summary>
		private string DBSavePrinter(string sAddress, string sProtocol, SnmpPrinter sn, PSVPrinter p, int iSubnetID, PSVPrinter pGroup, out int iP_ID)
		{
			iP_ID = -1;
			using (PSVDB pdb = CommonBase.NewPSVDB())
			{
				try
				{
					int iUP_ID = 0;

					PsvDatabase.SaveType eSaveType;

					if (p == null)
					{
						eSaveType = PsvDatabase.SaveType.Insert;
						iP_ID = 0;
					}
					else
					{
						iP_ID = p.P_ID;
						if (p.Status == 1)
							return "";
						eSaveType = PsvDatabase.SaveType.Update;
					}

					if (!pdb.SavePrinterDiscovery(eSaveType, ref iP_ID, sAddress, sn.macaddress, sn.model, sn.name, sn.location, sn.contact,
						iSubnetID, sProtocol, iUP_ID))
						return " Database error.";

					if (p == null)
					{
						p = new PSVPrinter(0);
						p.P_ID = iP_ID;
						p.Address = sAddress;
						p.MACaddress = sn.macaddress;
						p.Model = sn.model;
						p.Name = sn.name;
						p.Location = sn.location;
						p.Contact = sn.contact;
						p.SubnetID = iSubnetID;
						dAddress2PSVPrinter[p.Address] = p;
						dMacAddr2PSVPrinter[p.MACaddress] = p;
					}
					else if (p.Address != sAddress)
					{
						p.Address = sAddress;
						dAddress2PSVPrinter[sAddress] = p;
					}

					DateTime dtNow = DateTime.Now;
					// Values are written under the printer's lock. For each one, the write that
					// matches the save type is tried first, and when it returns false the other
					// write is tried, so a value missing on update is inserted and one already
					// present on insert is updated. A failure on one value is logged and the rest
					// continue.
					lock (sn.oLockKey2Value)
						foreach (KeyValuePair<int, string> item in sn.dKey2Value)
						{
							try
							{
								if (bDebug) w("<li>Key=" + item.Key + " value=" + (item.Value == null ? "[null]" : item.Value));
								bool bRes = false;
								if (eSaveType == PsvDatabase.SaveType.Insert)
								{
									bRes = pdb.InsertVarVal(iP_ID, item.Key, item.Value, dtNow);
								}
								else
								{
									bRes = pdb.UpdateVarVal(iP_ID, item.Key, item.Value, dtNow);
								}
								if (!bRes)
								{
									if (eSaveType == PsvDatabase.SaveType.Update)
										bRes = pdb.InsertVarVal(iP_ID, item.Key, item.Value, dtNow);
									else // Insert
										bRes = pdb.UpdateVarVal(iP_ID, item.Key, item.Value, dtNow);

								}
							}
							catch (Exception ex)
							{
								Engine.LogError(ex);
							}
						}

					if (pGroup != null)
						if (p == null || p.pGroup != pGroup)
						{
							try
							{
								pdb.SavePrinterGroup(pGroup.P_ID, iP_ID);
							}
							catch (Exception)
							{
							}
						}

					return DBSaveVar(pdb, iP_ID, p, sn);
				}
				catch (Exception ex)
				{
					w("<li>DB Save Error: " + ex.Message + "<p>" + ex.StackTrace);
					Engine.LogError(ex);
					return " Database error: " + ex.Message;
				}

			}
		}

		/// <summary>
		/// Writes a history entry for each identity field that differs from the cached printer, or
		/// for all of them when there is no cached printer, using one timestamp. Returns an empty
		/// string on success, or error text that includes the stack trace.
		/// </summary>
		private string DBSaveVar(PSVDB pdb, int iP_ID, PSVPrinter p, SnmpPrinter sn)
		{
			try
			{
				DateTime dt = DateTime.Now;
				if (p == null || p.Address != sn.address)
					pdb.InsertVarLog(iP_ID, (int)DDK.IP_d_Address_450, sn.address, dt);
				if (p == null || p.MACaddress != sn.macaddress)
					pdb.InsertVarLog(iP_ID, (int)DDK.Identity_MacAddress_389, sn.macaddress, dt);
				if (p == null || p.Model != sn.model)
					pdb.InsertVarLog(iP_ID, (int)DDK.Identity_Model_194, sn.model, dt);
				if (p == null || p.Name != sn.name)
					pdb.InsertVarLog(iP_ID, (int)DDK.Identity_SerialNumber_4426, sn.name, dt);
				if (p == null || p.Location != sn.location)
					pdb.InsertVarLog(iP_ID, (int)DDK.Identity_Model_4424, sn.location, dt);
				if (p == null || p.Contact != sn.contact)
					pdb.InsertVarLog(iP_ID, (int)DDK.Identity_DomainName_4425, sn.contact, dt);

				return "";
			}
			catch (Exception ex)
			{
				return " Error saving data: " + ex.Message + " " + ex.StackTrace;
			}
		}

		/// <summary>
		/// Removes repeated printer records that share address, MAC and model. The first one found
		/// in d.AllPrintDevices is kept; each later one has its values, history, printer row and
		/// alerts deleted, and its group links set to status 1. PJL printers are never compared,
		/// errors on a record are ignored, and afterwards the in-memory data is marked Old.
		/// </summary>
		private void DeleteDuplicatePrinters(PSVDB pdb)
		{
			Dictionary<string, PSVPrinter> dAddrMacModel = new Dictionary<string, PSVPrinter>();
			foreach (PSVPrinter p in d.AllPrintDevices)
			{
				if (p.Protocol == "PJL")
					continue;

				string sKey = p.Address + "#" + p.MACaddress + "#" + p.Model;
				if (dAddrMacModel.ContainsKey(sKey))
				{
					try
					{
						pdb.db.ExecSql("Delete from [VarVal] where [P_ID] = " + p.P_ID);
						pdb.db.ExecSql("Delete from [VarLog] where [Printer] = " + p.P_ID);
						pdb.db.ExecSql("Delete from [Printer] where [P_ID] = " + p.P_ID);
						pdb.db.ExecSql("Update [PrinterGroup] Set [Status] = 1, [LastUpdate] = '" + DateTime.Now + "' where [P_ID] = " + p.P_ID);
						pdb.db.ExecSql("Delete from [Alert] where [P_ID] = " + p.P_ID);
					}
					catch
					{
					}
				}
				else
					dAddrMacModel[sKey] = p; 
			}

			d.state = PSVData.States.Old;
		}


		/// <summary>
		/// Initialize Dictionaries and Translation arrays for Known OIDS
		/// </summary>
		private bool InitDD()
		{
			// Identity OIDs go into both dOid2Key and lIdentityOids.
			dOid2Key = new Dictionary<string, int>();

			lIdentityOids = new List<string>();
			foreach (int eKey in aIdentityKeys)
			{
				KeyElement kelm = PsvConfig.datadict.GetKey(eKey);
				if (kelm.sOID == null || "" == kelm.sOID)
					continue;
				dOid2Key[kelm.sOID] = kelm.iKey;
				lIdentityOids.Add(kelm.sOID);
			}
			dModelOids = new Dictionary<string, int>();
			
			// Model OIDs are the sub-keys of Identity_2_RQ_126 that have an OID, except
			// Identity_Model_194 and Identity_Undocumented_487. They also go into dOid2Key, where
			// they replace any identity entry with the same OID. A missing entry or sub-key list
			// throws, which aborts StartDiscovery.
			KeyElement el = PsvConfig.datadict.GetKey((int)DDK.Identity_2_RQ_126);
			if (el == null || el.alSubVars == null)
				throw new ApplicationException("Data Dict error.");

			foreach (KeyElement k in el.alSubVars)
			{
				if (k.sOID == null || "" == k.sOID)
					continue;
				if (k.iKey == (int)DDK.Identity_Model_194)
					continue;
				if (k.iKey == (int)DDK.Identity_Undocumented_487)
					continue;
				dOid2Key[k.sOID] = k.iKey;
				dModelOids[k.sOID] = k.iKey;
			}
			return true;
		}

		/// <summary>
		/// Rebuilds the address and MAC caches from print devices of type 0 that have no render
		/// manager ID, are not at status 1, and use IP, DNS or no protocol. A later device with the
		/// same address or MAC replaces an earlier one.
		/// </summary>
		private void LoadData()
		{
			dAddress2PSVPrinter = new Dictionary<string, PSVPrinter>();
			dMacAddr2PSVPrinter = new Dictionary<string, PSVPrinter>();
			foreach (PSVPrinter p in d.AllPrintDevices)
				if (p.Type == 0)
					if (p.RP_ID == 0) // for Printer, not render manager
						if (p.Status != 1) // Render Manager not exist
							if (p.Protocol == "" || p.Protocol == "IP" || p.Protocol == "DNS")
							{
								dAddress2PSVPrinter[p.Address] = p;
								dMacAddr2PSVPrinter[p.MACaddress] = p;
								// The value stored under IP_DeviceName_d_2768 is also used as a
								// MAC key when it is present.
								string sMAC = p.VarVal((int)DDK.IP_DeviceName_d_2768);
								if (sMAC != null)
									dMacAddr2PSVPrinter[sMAC] = p;
								// DNS printers are also indexed by the IP their name resolves to,
								// so that replies, which arrive from IP addresses, match them.
								if (p.Protocol == "DNS")
								{
									string sIp = Engine.DNS2IPaddress(p.Address);
									if (sIp != null)
										dAddress2PSVPrinter[sIp] = p;
								}
							}
		}

		/// <summary>
		/// True when PopulateIPExcludes put the address into dExcludeAddress.
		/// </summary>
		public bool IsAddressExcluded(string sAddress)
		{
			return dExcludeAddress.ContainsKey(sAddress);
		}

		/// <summary>
		/// Returns true unless the text is four dot-separated integers, each from 0 to 255. Empty
		/// input, three parts or a part of 256 all count as bad.
		/// </summary>
		public static bool BadAddress(string a)
		{
			if (String.IsNullOrEmpty(a))
				return true;
			string[] aip = a.Split('.');
			if (aip.Length != 4)
				return true;
			int i;
			for (int j = 0; j < 4; j++)
				if (!int.TryParse(aip[j], out i) || i < 0 || i > 255)
					return true;
			return false;
		}

		/// <summary>
		/// Add Subnet Addresses into Queue
		/// </summary>
		/// <param name="a">Address octets</param>
		/// <param name="aMask">Mask octets</param>
		/// <param name="sn">Subnet</param>
		private void AddSubnetAddresses(string[] a, string[] aMask, PSVSubnet sn)
		{
			int i, j;
			int lLoadMask3 = 0;
			int LoadMask4 = 0;
			int IndMask = 0;
			int mLoadMask3 = 0;
			int mLoadMask4 = 0;
			int LoadMask = 0;

			// Only the last two mask octets are used. Together they form a 16-bit value that must
			// equal 65536 minus a power of two from 1 to 65536; mask octets 255 and 0 give 65280,
			// which matches at 2 to the 8th, a block of 256.
			lLoadMask3 = Convert.ToInt32(aMask[2]) * 256;
			LoadMask4 = Convert.ToInt32(aMask[3]);
			LoadMask = lLoadMask3 + LoadMask4;
			string sCommunity = d.GetPrinter(sn.iGroupID).GetCommunity();

			for (i = 0; i <= 16; i++)
			{
				IndMask = Convert.ToInt32(Math.Pow(2, Convert.ToDouble(i)));
				mLoadMask3 = Convert.ToInt32(Math.Pow(2, 16) - Convert.ToDouble(IndMask));
				// A mask whose last two octets match no block size queues nothing, because the
				// loop simply ends.
				if (LoadMask == mLoadMask3)
				{
					// The last two address octets are rounded down to the block start, and the
					// first and last addresses of the block are left out. With octets 5 and 77 and
					// a block of 256: 1357 floors to 1280, counting starts at 1281, and 254
					// addresses are queued whose last two octets run from 5.1 to 5.254.
					j = Convert.ToInt32(a[2]) * 256 + Convert.ToInt32(a[3]);
					j = Convert.ToInt32(Math.Floor(((double)j) / IndMask) * IndMask);
					j += 1;
					mLoadMask4 = IndMask - 2;
					for (int l = 1; l <= mLoadMask4; l++)
					{
						string k = a[0] + "." + a[1] + "." + Convert.ToInt32(Math.Floor((Convert.ToDouble(j)) / 256)) + "." + j % 256;
						j++;
						// Excluded addresses are skipped. Each queued address records its subnet
						// so that ProcessPrinter can find its group.
						if (dExcludeAddress.ContainsKey(k))
							continue;
						SnmpRequest sr = new SnmpRequest(k, "?", sCommunity);
						qSnmpRequests.Enqueue(sr);
						dAddress2PSVSubnet[k] = sn;
					}
					return;
				}
			}
		}

		/// <summary>
		/// Splits a number into four octets by repeated division by 256, most significant first;
		/// 16909060 gives octets 1, 2, 3 and 4. A conversion error is logged and returns null.
		/// </summary>
		public static string GetIPFromNumber(long intIP)
		{
			int iOct0 = 0;
			int iOct1 = 0;
			int iOct2 = 0;
			int iOct3 = 0;

			try
			{
				iOct3 = Convert.ToInt32(intIP % 256);
				intIP = Convert.ToInt64(Math.Floor((intIP - iOct3) / 256.0));
				iOct2 = Convert.ToInt32(intIP % 256);
				intIP = Convert.ToInt64(Math.Floor((intIP - iOct2) / 256.0));
				iOct1 = Convert.ToInt32(intIP % 256);
				iOct0 = Convert.ToInt32(Math.Floor((intIP - iOct1) / 256.0));

				return iOct0 + "." + iOct1 + "." + iOct2 + "." + iOct3;
			}
			catch (Exception Ed)
			{
				Engine.LogError(Ed);
				return null;
			}
		}
		/// <summary>
		/// Get Number From IP Address.
		/// </summary>
		/// <param name="IPAddress">IP</param>
		/// <returns>Number</returns>
		public static long GetNumberFromIP(string IPAddress)
		{
			// Inverse of GetIPFromNumber. A missing or non-numeric octet throws here, so the
			// callers check the text with BadAddress first.
			string[] arrAddress = IPAddress.Split('.');

			return Convert.ToInt64(arrAddress[0]) * 256 * 256 * 256 + Convert.ToInt64(arrAddress[1]) * 256 * 256 +
					Convert.ToInt64(arrAddress[2]) * 256 + Convert.ToInt64(arrAddress[3]);
		}

		/// <summary>
		/// Built once on the first call and then shared by all instances.
		/// </summary>
		private static Dictionary<string, bool> dPrinterOids = null;
		public static bool PrinterOIDCheck(string sOid)
		{
			if (dPrinterOids == null)
			{
				dPrinterOids = new Dictionary<string, bool>();
				DataDictReader dd = DataDictReader.GetDataDict();
				// Snmp_PID_2095 holds a comma list of sub-key numbers. The description of each
				// parsed sub-key is taken as a printer object ID, and items that are not numbers
				// are skipped.
				KeyElement k = dd.GetKey((int)DDK.Snmp_PID_2095);
				foreach (string s1 in k.SubKeys.Split(','))
				{
					int iKey;
					if (int.TryParse(s1, out iKey))
					{
						dPrinterOids[dd.GetKey(iKey).Desc] = true;
					}
				}
			}
			return dPrinterOids.ContainsKey(sOid);
		}
	}
}
