/*
 * Stores what a print-monitoring agent sends as an XML document. The agent row is found or created
 * by MAC address, PrintQueue elements become rows in the queue table, and WinJobLog elements
 * become job log rows with per-user usage. Queue rows are versioned by QueueStatus: 0 marks the
 * current row and superseded rows are set to 1 rather than deleted. SaveWinJobLog only advances
 * last-print dates for queue names already in the shared dictionary, so LoadLastPrintDictionary
 * and SavePrintQueues must fill it first, and SaveLastPrintForPrintQueue writes it back
 * afterwards.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Xml;

namespace OBTAVEL.Common.Accounting
{
	/// <summary> PrintQueue.QueueStatus: the agent's current report of a queue has 0 (older rows are set to 1). </summary>
	public enum PSV_QueueStatus { Enabled = 0 }

	/// <summary>
	/// Has only static members besides the nested PrintQueue; the table names below are public
	/// static fields, so reassigning one changes every query in this class.
	/// </summary>
	public class WinJobLog
	{
		#region User Group List
		/// <summary>
		/// Parse a "userGroupList" string into a list of individual user groups
		/// </summary>
		public static string[] ParseUserGroups(string userGroupList)
		{
			// A null list gives an empty array, so FormatUserGroups(null) ends up returning null.
			if(userGroupList == null) return new string[0];
			// Empty pieces between adjacent separators are dropped before trimming, so "a;\r\nb"
			// splits into just "a" and "b".
			string[] userGroups = userGroupList.Split(new char[]{'\r', '\n', ';'}, StringSplitOptions.RemoveEmptyEntries);
			for(int i = 0; i < userGroups.Length; i++)
			{
				userGroups[i] = userGroups[i].Trim();
			}
			return userGroups;
		}

		public static string SerializeUserGroups(string[] userGroups)
		{
			// Returns null rather than an empty string when there are no groups.
			if(userGroups == null || userGroups.Length == 0) return null;
			return string.Join("; ", userGroups).TrimEnd();
		}

		public static string FormatUserGroups(string userGroupList)
		{
			// Normalizes separators and spacing, e.g. "a;b\r\nc" becomes "a; b; c".
			return SerializeUserGroups(ParseUserGroups(userGroupList));
		}
		#endregion

		public static string sLogTable = "WinJobLog";
		public static string sQueueTable = "PrintQueue";
		public static string sAgentTable = "AgentSite";
		public static string sUserTable = "DirUser";

		public static void Add2Schema(PSVCore.DbSchema dbs, PSVCore.PSVDBType dbtype)
		{
			PSVCore.DbTable table = new PSVCore.DbTable(sLogTable);
			// AgentSite is added ahead of the per-column fields and is the first part of the
			// primary key built below.
			table.AddField("AgentSite", PSVCore.DType.INTEGER, 4, false);
			for(int i = 0; i < WinJobLogs.aWinJobLogColumnDataType.Length; i++)
			{
				string strColumn = WinJobLogs.aWinJobLogColumnName[i];
				PSVCore.DType dtype = WinJobLogs.aWinJobLogColumnDataType[i];
				// DateTime and Num join AgentSite in the primary key, so they get false as the
				// last AddField argument, as AgentSite does; every other log column gets true and
				// a size of 255.
				bool bNullAllowed = (strColumn == "DateTime" || strColumn == "Num");
				table.AddField(strColumn, dtype, 255, !bNullAllowed);
			}
			// IsDuplicateWinJobLog checks this same AgentSite, DateTime and Num triple before each
			// insert.
			table.AddPK(new List<string>(new string[]{"AgentSite", "DateTime", "Num"}));
			dbs.AddTable(table);

			table = DirUser.GetDbTable(dbtype);
			dbs.AddTable(table);

			table = new PSVCore.DbTable("DirPrintUsage");
			table.AddField("ID", PSVCore.DType.INTEGER, 4, false);
			table.AddField("DirItemID", PSVCore.DType.INTEGER, 4, false);
			table.AddField("From", PSVCore.DType.DATETIME, 8, false);
			table.AddField("To", PSVCore.DType.DATETIME, 8, true);
			table.AddField("WinPrintedMono", PSVCore.DType.INTEGER, 4, false);
			table.AddField("WinPrintedColor", PSVCore.DType.INTEGER, 4, false);
			table.AddField("DevPrintedMono", PSVCore.DType.INTEGER, 4, false);
			table.AddField("DevPrintedColor", PSVCore.DType.INTEGER, 4, false);
			table.AddPK("ID");

			dbs.AddTable(table);
		}

		/// <summary>
		/// GetAgentSiteID only matches rows whose RS_ID is 0 or null.
		/// </summary>
		public static void AddAgentSite2Schema(PSVCore.DbSchema dbs)
		{
			PSVCore.DbTable table = new PSVCore.DbTable(sAgentTable);
			table.AddField("ID", PSVCore.DType.INTEGER, 4, false);
			table.AddField("MacAddress", PSVCore.DType.STRING, 50, false);
			table.AddField("ComputerName", PSVCore.DType.STRING, 50, false);
			table.AddField("FirstDataPosted", PSVCore.DType.DATETIME, 8, false);
			table.AddField("Version", PSVCore.DType.STRING, 50, false);
			table.AddField("LatestDataPosted", PSVCore.DType.DATETIME, 8, false);
			table.AddField("RS_ID", PSVCore.DType.INTEGER, 8, true);
			table.AddField("R_ID", PSVCore.DType.INTEGER, 8, true);
			dbs.AddTable(table);
		}

		/// <summary>
		/// Looks the agent up by the root element's MACAddress; an existing row gets its name,
		/// version and LatestDataPosted refreshed, otherwise a new row is inserted.
		/// </summary>
		public static int GetAgentSiteID(PSVCore.ObtavelDatabase pdb, XmlDocument xd,  out DateTime dtPreviousDataPosted)
		{
			// Stays MinValue for a newly inserted agent, so callers can tell a first report from a
			// repeat one.
			dtPreviousDataPosted = DateTime.MinValue;
			//	<InventoryAgent MachineName="..." MACAddress="...">
			string sMacAddress = xd.DocumentElement.GetAttribute("MACAddress");
			string sComputerName = xd.DocumentElement.GetAttribute("MachineName");
			string sVersion = string.Empty;
			// XmlElement.GetAttribute returns an empty string when the attribute is absent, so a
			// missing Version is stored as empty.
			sVersion = xd.DocumentElement.GetAttribute("Version");
			int iAgentSiteID = 0;
			PSVCore.DotSqlBuilder dsqlb = pdb.DotSql.Select.Fld("ID").CM.Fld("LatestDataPosted").From.Tbl(sAgentTable).Where.Fld("MacAddress").EQ.Val(sMacAddress);
			// The parentheses keep the OR inside the MAC address condition: MacAddress matches AND
			// (RS_ID is 0 OR RS_ID is null).
			dsqlb = dsqlb.And.LP.Fld("RS_ID").EQ.Int(0).Or.Fld("RS_ID").Is.Null.RP;
			if(dsqlb.Read())//get the ID and LatestDataPosted Time
			{
				iAgentSiteID = pdb.ReadInt0("ID");
				// Read before the update below overwrites LatestDataPosted, so the out value is
				// the previous post time.
				dtPreviousDataPosted = pdb.ReadDt("LatestDataPosted");
				pdb.DotSql.Update.Tbl(sAgentTable).Set.Fld("ComputerName").EQ.Val(sComputerName).CM.Fld("LatestDataPosted").EQ.Val(DateTime.Now).CM.Fld("Version").EQ.Val(sVersion).Where.Fld("ID").EQ.Val(iAgentSiteID).Exec();
			}
			else
			{
				iAgentSiteID = pdb.GetNextID(sAgentTable, "ID");
				pdb.DotSql.Insert.Tbl(sAgentTable)
					.LP.Fld("ID").CM.Fld("MacAddress").CM.Fld("ComputerName").CM.Fld("Version").CM.Fld("FirstDataPosted").CM.Fld("LatestDataPosted").RP
					.Values.LP.Val(iAgentSiteID).CM.Val(sMacAddress).CM.Val(sComputerName).CM.Val(sVersion).CM.Val(DateTime.Now).CM.Val(DateTime.Now).RP.Exec();
			}
			return iAgentSiteID;
		}
		/// <summary>
		/// Entries still at MinValue mean no print was ever seen for that queue and are skipped.
		/// The update matches on name and agent only, so superseded rows with the same name are
		/// updated too.
		/// </summary>
		public static void SaveLastPrintForPrintQueue(PSVCore.ObtavelDatabase pdb, Dictionary<string, DateTime> dPrintQueue2LastPrint, int iAgentSite)
		{
			foreach(KeyValuePair<string, DateTime> pair in dPrintQueue2LastPrint)
			{
				if(pair.Value == DateTime.MinValue) continue;
				pdb.DotSql.Update.Tbl(sQueueTable).Set.Fld("LastPrinting").EQ.Val(pair.Value).CM.Fld("LastUpdate").EQ.Val(DateTime.Now).Where.Fld("Name").EQ.Val(pair.Key).And.Fld("AgentSite").EQ.Val(iAgentSite).Exec();
			}
		}
		/// <summary>
		/// A null LastPrinting becomes MinValue and rows without a name are skipped. When several
		/// rows share a name, as current and superseded rows can, the last one read wins.
		/// </summary>
		public static Dictionary<string, DateTime> LoadLastPrintDictionary(PSVCore.ObtavelDatabase pdb, int iAgentSiteID)
		{
			Dictionary<string, DateTime> dPrintQueueLastPrinting = new Dictionary<string, DateTime>();
			pdb.DotSql.Select.Fld("Name").CM.Fld("LastPrinting").From.Tbl("PrintQueue").Where.Fld("AgentSite").EQ.Val(iAgentSiteID).GetReader();
			while(pdb.Read())
			{
				string sPrintQueueName = pdb.ReadStrE("Name");
				if(string.IsNullOrEmpty(sPrintQueueName)) continue;
				DateTime? lastPrinting = pdb.ReadDtn("LastPrinting");
				if(!lastPrinting.HasValue) lastPrinting = DateTime.MinValue;
				dPrintQueueLastPrinting[sPrintQueueName] = lastPrinting.Value;
			}
			return dPrintQueueLastPrinting;
		}
		public static void SavePrintQueues(PSVCore.ObtavelDatabase pdb, int iAgentSiteID, XmlDocument xd, Dictionary<string, DateTime> dPrintQueueLastPrinting)
		{
			bool bAnyStatusUpdated = false;
			foreach(XmlElement xe in xd.SelectNodes("//PrintQueue"))
			{
				if(!bAnyStatusUpdated)
				{
					// All of this agent's queue rows are set to 1 once, before the first element,
					// so the duplicate check below only finds rows written earlier in this same
					// report. A report with no PrintQueue elements resets nothing.
					UpdateStatus(pdb, iAgentSiteID);
					bAnyStatusUpdated = true;
				}
				string sPrintQueueName = string.Empty;
				if(xe.HasAttribute("Name"))
				{
					sPrintQueueName = xe.GetAttribute("Name");
				}
				if(!string.IsNullOrEmpty(sPrintQueueName))
				{
					// New names are seeded with MinValue so SaveWinJobLog can record their job
					// dates; if none arrive, SaveLastPrintForPrintQueue skips them.
					if(!dPrintQueueLastPrinting.ContainsKey(sPrintQueueName))
					{
						dPrintQueueLastPrinting[sPrintQueueName] = DateTime.MinValue;
					}
				}
				List<object> parms = new List<object>();
				// An element without a Name makes the check return false at once, so it is always
				// inserted.
				if(!IsDuplicatePrintQueueLog(pdb, xe, iAgentSiteID))
				{
					int iPrintQueueID = pdb.GetNextID(sQueueTable, "ID");

					parms.Add("ID"); parms.Add(iPrintQueueID);
					parms.Add("AgentSite"); parms.Add(iAgentSiteID);
					parms.Add("LastUpdate"); parms.Add(DateTime.Now);
					parms.Add("QueueStatus"); parms.Add(0);

					foreach(string strPropName in PSVCore.PQDPSetup.aQueuePropertyNames)
					{
						string strPropName2 = strPropName;
						// Property names map to attribute and column names with spaces replaced by
						// underscores, so "A B" becomes "A_B".
						strPropName2 = strPropName2.Replace(' ', '_');
						if(xe.HasAttribute(strPropName2))
						{
							string strVal = xe.GetAttribute(strPropName2);
							// Values are passed as the raw attribute strings, whatever the
							// column's data type.
							parms.Add(strPropName2); parms.Add(strVal);
						}
					}

					// Insert takes the list as alternating column names and values.
					pdb.Insert(sQueueTable, parms.ToArray()).Exec();
				}
			}
		}

		/// <summary>
		/// Marks every queue row of the agent as superseded (1); the update runs inside
		/// TraceUtil.TryLog.
		/// </summary>
		private static void UpdateStatus(PSVCore.ObtavelDatabase pdb, int iAgentSiteID)
		{
			PSVCore.TraceUtil.TryLog(()=>
		        {
		            pdb.DotSql.Update.Tbl(sQueueTable).Set.Fld("QueueStatus").EQ.Int(1).Where.Fld("AgentSite").EQ.Int(iAgentSiteID).Exec();
		        });
		}

		public static void SaveWinJobLog(PSVCore.ObtavelDatabase pdb, int iAgentSiteID, XmlDocument xd, Dictionary<string, DateTime> dPrintQueueLastPrint)
		{
			// Collects the latest job time for each user ID, so DirUser is written at most once
			// per user after the loop.
			Dictionary<int, DateTime> dict = new Dictionary<int, DateTime>();
			
			// Seven fractional digits are required. ParseExact here and in
			// UpdateLastPrintDictionary is outside any try, so a malformed DateTime throws out of
			// this method and stops the loop.
			const string requestedFormat = "yyyy-MM-dd'T'HH:mm:ss.fffffff";
            
			ColorMonoModels cmm = new ColorMonoModels();
			foreach(XmlElement xe in xd.SelectNodes("//WinJobLog"))
			{
				int iPages = 0;
				List<object> parms = new List<object>();
				int iUser = 0;

				DateTime dt = DateTime.MinValue;
				// Runs before the duplicate check, so even a job that was already stored still
				// advances its queue's last-print date.
				UpdateLastPrintDictionary(dPrintQueueLastPrint, xe);

				// A job already stored is skipped completely, so no usage is counted twice.
				if(!IsDuplicateWinJobLog(pdb, xe, iAgentSiteID))
				{
					PrintQueue pq = null;
					parms.Add("AgentSite"); parms.Add(iAgentSiteID);
					for(int i = 0; i < WinJobLogs.aWinJobLogColumnName.Length; i++)
					{
						string field = WinJobLogs.aWinJobLogColumnName[i];
						PSVCore.DType dType = WinJobLogs.aWinJobLogColumnDataType[i];
						if(xe.HasAttribute(field))
						{
							object obj = null;
							obj = xe.GetAttribute(field);
							if(field == "PrinterQueue")
							{// we have to see if (1) the name is already in use; (2) queue is the same
								// The stored PrinterQueue column holds the queue row ID rather
								// than the name, and the row is created if no current one exists.
								pq = GetPrinterQueue(pdb, iAgentSiteID, obj, xe);
								obj = pq.iPrintQueueID;
							}
							else if(field == "User")
							{
								iUser = DirUser.Load((string)obj, DirUser.UserAccountType.Standard, true).ID;
								obj = iUser;
							}
							else if(dType == PSVCore.DType.DATETIME)
							{
								// dt keeps the value of the last DATETIME column parsed and is
								// what the per-user latest time uses.
								dt = DateTime.ParseExact((String)obj, requestedFormat, null);
								obj = dt;
							}
							else if(dType == PSVCore.DType.INTEGER)
							{
								// If parsing fails, the raw string is stored instead, and for
								// Pages iPages stays 0, so no pages are counted.
								try
								{
									int iVal = int.Parse((String)obj);
									obj = iVal;
									if(field == "Pages")
									{
										iPages = iVal;
									}
								}
								catch(Exception) { /*does not matter. it is not critical*/}
							}

							parms.Add(field); parms.Add(obj);
						}
					}

					// iUser stays 0 when there is no User attribute, and such jobs are not tracked
					// per user.
					if(iUser != 0)
					{
						// Keeps the latest time, e.g. jobs at 10:00 and then 09:00 for one user
						// leave 10:00.
						if(!dict.ContainsKey(iUser))
						{
							dict[iUser] = dt;
						}
						else if(dict.ContainsKey(iUser) && dt > dict[iUser])
						{
							dict[iUser] = dt;
						}
					}

					// The log row and the usage row are committed together; any exception rolls
					// both back and the loop moves on.
					try
					{
						pdb.BeginTransaction();
						pdb.Insert(sLogTable, parms.ToArray()).Exec();
						// Pages count as color or mono according to the model type; any other
						// result leaves both counts at 0.
						ColorMonoModels.ColorType t = cmm.GetType(pq.strIPAddress, pq.strPort, pq.strDriver);
						int iWinColor = 0;
						int iWinMono = 0;
						if(t == ColorMonoModels.ColorType.Color)
						{
							iWinColor = iPages;
						}
						else if(t == ColorMonoModels.ColorType.Mono)
						{
							iWinMono = iPages;
						}
						// For a queue linked to a P_ID whose UseHardwareJobLog value is set to
						// anything but empty or "false", the job row is committed but no usage is
						// added.
						if(pq.iP_ID != 0)
						{
							string s1 = string.Empty;
							VarValLog val = VarValLog.GetVarVal(pdb, pq.iP_ID, (int)PSVCore.ObtavelVar.UseHardwareJobLog);
							if(val != null) s1 = val.sValue;
							if(!string.IsNullOrEmpty(s1) && s1 != "false")
							{
								pdb.CommitTransaction();
								continue;
							}
						}
						// Usage is stamped with the current time, not the job's DateTime.
						DirUserUsage.Add(pdb, iUser, DateTime.Now, iWinColor, iWinMono, 0);
						pdb.CommitTransaction();
					}
					catch(Exception)
					{
						pdb.RollbackTransaction();
					}
				}
			}

			// LastPrinting is only ever moved forward, and users with no DirUser row are skipped.
			foreach(KeyValuePair<int, DateTime> pair in dict)
			{
				if(pdb.DotSql.Select.Fld("LastPrinting").From.Tbl("DirUser").Where.Fld("ID").EQ.Val(pair.Key).Read())
				{
					DateTime dt = pdb.ReadDt("LastPrinting");
					if(dt < pair.Value)
					{
						pdb.DotSql.Update.Tbl(sUserTable).Set.Fld("LastPrinting").EQ.Val(pair.Value).Where.Fld("ID").EQ.Val(pair.Key).Exec();
					}
				}
			}
		}

		/// <summary>
		/// Only updates queue names already in the dictionary and only to a later time; a job
		/// without PrinterQueue looks up the empty name, which the loaders never add.
		/// </summary>
		private static void UpdateLastPrintDictionary(Dictionary<string, DateTime> dPrintQueueLastPrint, XmlElement xe)
		{
			DateTime dt = DateTime.MinValue;
			string sQueueName = string.Empty;
			if(xe.HasAttribute("PrinterQueue"))
			{
				sQueueName = xe.GetAttribute("PrinterQueue");
			}
			if(xe.HasAttribute("DateTime"))
			{
				dt = DateTime.ParseExact(xe.GetAttribute("DateTime"), "yyyy-MM-dd'T'HH:mm:ss.fffffff", null);
			}
			if(dPrintQueueLastPrint.ContainsKey(sQueueName) && DateTime.MinValue != dt)
			{
				DateTime dtLastPrinting = dPrintQueueLastPrint[sQueueName];
				if(dt > dtLastPrinting)
				{
					dPrintQueueLastPrint[sQueueName] = dt;
				}
			}
		}

		/// <summary>
		/// Returns the agent's current (status 0) row for the queue name. If there is none, it
		/// inserts a minimal row and returns it with empty IP and driver and P_ID 0, so the
		/// hardware-log check in SaveWinJobLog is skipped.
		/// </summary>
		private static PrintQueue GetPrinterQueue(PSVCore.ObtavelDatabase pdb, int iAgentSiteID, object obj, XmlElement xe)
		{
			PrintQueue pq = null;
			string sName = (string)obj;
			if(pdb.DotSql.Select.All.From.Tbl(sQueueTable).Where.Fld("AgentSite").EQ.Val(iAgentSiteID).And.Fld("Name").EQ.Val(sName).And.Fld("QueueStatus").EQ.Val(0).Read())
			{
				pq = new PrintQueue(pdb.ReadInt0("ID"), pdb.ReadStrE("IP_Address"), pdb.ReadStrE("Port"), pdb.ReadStrE("Printer_Driver"), pdb.ReadInt0("P_ID"));
			}
			else
			{
				int iNewPrintQueueID = pdb.GetNextID(sQueueTable, "ID");
				string strIPAddress = string.Empty;
				string strPort = string.Empty;
				if(xe.HasAttribute("PrinterQueue"))
				{
					// The PrinterQueue attribute fills the Name column of the new row.
					strIPAddress= xe.GetAttribute("PrinterQueue");
				}
				if(xe.HasAttribute("Port"))
				{
					strPort = xe.GetAttribute("Port");
				}
				pdb.DotSql.Insert.Tbl(sQueueTable)
					.LP.Fld("ID").CM.Fld("AgentSite").CM.Fld("Name").CM.Fld("Port").CM.Fld("QueueStatus").CM.Fld("LastUpdate").RP
					.Values.LP.Val(iNewPrintQueueID).CM.Val(iAgentSiteID).CM.Val(strIPAddress).CM.Val(strPort).CM.Val(0).CM.Val(DateTime.Now).RP
					.Exec();
				pq = new PrintQueue(iNewPrintQueueID, string.Empty, strPort, string.Empty, 0);
			}

			return pq;
		}

		/// <summary>
		/// Returns true when the element needs no new row. That happens when the single current row
		/// matches every compared attribute, or when the element is marked removed, which
		/// supersedes that row. Otherwise it returns false: with no Name, no current row, more than
		/// one current row (all superseded first), or a changed attribute (old row superseded).
		/// </summary>
		private static bool IsDuplicatePrintQueueLog(PSVCore.ObtavelDatabase pdb, XmlElement xe, int iAgentSiteID)
		{
			string strName = string.Empty;
			if(!xe.HasAttribute("Name")) return false;
			strName = xe.GetAttribute("Name");
			pdb.DotSql.Select.Count.LP.All.RP.As.AddSql(" QueueLogCount ").From.Tbl(sQueueTable).Where.Fld("AgentSite").EQ.Val(iAgentSiteID).And.Fld("Name").EQ.Val(strName).And.Fld("QueueStatus").EQ.Val(0).GetReader();
			if(!pdb.Read()) return false;
			int iCount = pdb.ReadInt0("QueueLogCount");
			if(iCount == 0)	return false;
			if(iCount > 1)
			{
				//somehow we have duplicated info in db, clean it
				//using xe is not the perfect way to clean as the given xe may be different with the duplicated one in db
				//but we would rather have a different one than keep the duplication in db forever
				//use xe to insert a new row should be OK because we use this xe to find the 2 duplicated rows in db
				PSVCore.DotSqlBuilder dsqlb = pdb.DotSql.Update.Tbl(sQueueTable).Set.Fld("QueueStatus").EQ.Val(1).CM.Fld("LastUpdate").EQ.Val(DateTime.Now).Where.Fld("AgentSite").EQ.Val(iAgentSiteID).And.Fld("Name").EQ.Val(strName).And.Fld("QueueStatus").EQ.Val(0);
				dsqlb.Exec();
				return false;
			}
			int iPrintQueueID = 0;
			// Positions the reader on the single current row, which the ReadStrE calls in the loop
			// below read from.
			if(pdb.DotSql.Select.All.From.Tbl(sQueueTable).Where.Fld("AgentSite").EQ.Val(iAgentSiteID).And.Fld("Name").EQ.Val(strName).And.Fld("QueueStatus").EQ.Val(0).Read())
			{
				iPrintQueueID = pdb.ReadInt0("ID");
			}

			if(xe.HasAttribute("_Status"))
			{
				string strStatus = xe.GetAttribute("_Status");
				if(strStatus == "removed")
				{
					RemoveQueue(pdb, iPrintQueueID);
					return true;					
				}
			}
			bool bDifference = true;
			foreach(string strPropName in PSVCore.PQDPSetup.aQueuePropertyNames)
			{
				string strPropName2 = strPropName;
				strPropName2 = strPropName2.Replace(' ', '_');
				// The status is updated after this print and we check the previous status
				if(!xe.HasAttribute(strPropName2) || strPropName2 == "Status") continue;
				string strValNew= xe.GetAttribute(strPropName2);
				string strValOld = pdb.ReadStrE(strPropName2);
				if(strValNew != strValOld)
				{
					bDifference = false;
					break;
				}
			}
			// bDifference is still true only when no compared attribute differed.
			if(bDifference)	return true;
			RemoveQueue(pdb, iPrintQueueID);
			return false;
		}

		/// <summary>
		/// Supersedes the row by setting status 1 and LastUpdate; rows are never deleted here.
		/// </summary>
		private static void RemoveQueue(PSVCore.ObtavelDatabase pdb, int iPrintQueueID)
		{
			PSVCore.DotSqlBuilder dsqlb = pdb.DotSql.Update.Tbl(sQueueTable);
			dsqlb = dsqlb.Set.Fld("QueueStatus").EQ.Val(1).CM.Fld("LastUpdate").EQ.Val(DateTime.Now);
			dsqlb = dsqlb.Where.Fld("ID").EQ.Val(iPrintQueueID);
			dsqlb.Exec();
		}

		/// <summary>
		/// Both Num and DateTime are needed; without either the job counts as new. If TryParse
		/// fails, dt stays MinValue and is compared as such.
		/// </summary>
		private static bool IsDuplicateWinJobLog(PSVCore.ObtavelDatabase pdb, XmlElement xe, int iAgentSiteID)
		{
			string strNum = string.Empty;
			DateTime dt = DateTime.MinValue;
			if(!xe.HasAttribute("Num")) return false;
			strNum = xe.GetAttribute("Num");
			if(!xe.HasAttribute("DateTime")) return false;
			DateTime.TryParse(xe.GetAttribute("DateTime"), out dt);
			if(pdb.DotSql.Select.Count.LP.All.RP.As.AddSql(" LogCount ").From.Tbl(sLogTable).Where.Fld("AgentSite").EQ.Val(iAgentSiteID).And.Fld("DateTime").EQ.Val(dt).And.Fld("Num").EQ.Val(strNum).Read())
			{
				int iCount = pdb.ReadInt0("LogCount");
				if(iCount > 0)
				{
					return true;
				}
			}
			return false;
		}

		public class PrintQueue
		{
			public int iPrintQueueID;
			public string strIPAddress;
			public string strPort;
			public string strDriver;
			/// <summary>
			/// 0 means the queue has no P_ID link; SaveWinJobLog tests for this.
			/// </summary>
			public int iP_ID;

			public PrintQueue(int iPrintQueueID, string strIPAddress, string strPort, string strDriver, int iP_ID)
			{
				this.iPrintQueueID = iPrintQueueID;
				this.strIPAddress = strIPAddress;
				this.strPort = strPort;
				this.strDriver = strDriver;
				this.iP_ID = iP_ID;
			}

			/// <summary>
			/// Add the DbTable(s) to the DB Schema
			/// </summary>
			/// <param name="dbs"></param>
			public static void Add2Schema(PSVCore.DbSchema dbs)
			{
				// The queue properties from PQDPSetup become columns with spaces replaced by
				// underscores, matching the attribute names SavePrintQueues copies.
				PSVCore.DbTable table = new PSVCore.DbTable(WinJobLog.sQueueTable);
				table.AddField("ID", PSVCore.DType.INTEGER, 4, false);
				table.AddField("AgentSite", PSVCore.DType.INTEGER, 4, false);
				for(int i = 0; i < PSVCore.PQDPSetup.aQueuePropertyNames.Length; i++)
				{
					string strColumn = PSVCore.PQDPSetup.aQueuePropertyNames[i];
					PSVCore.DType dtype = PSVCore.PQDPSetup.aQueuePropertyDataType[i];
					strColumn = strColumn.Replace(' ', '_');
					// Name is the only property column that gets true as the last AddField
					// argument.
					bool bNullAllowed = (strColumn == "Name");
					table.AddField(strColumn, dtype, 255, !bNullAllowed);
				}
				table.AddField("Price", PSVCore.DType.DOUBLE, 8, true);
				// 0 marks the current row for a queue and 1 marks a superseded one.
				table.AddField("QueueStatus", PSVCore.DType.INTEGER, 4, true);
				table.AddField("P_ID", PSVCore.DType.INTEGER, 4, true);
				table.AddField("LastPrinting", PSVCore.DType.DATETIME, 8, true);
				table.AddField("LastUpdate", PSVCore.DType.DATETIME, 8, true);
				table.AddField("R_ID", PSVCore.DType.INTEGER, 4, true);
				table.AddField("RS_ID", PSVCore.DType.INTEGER, 4, true);
				table.AddPK(new List<string>(new string[]{"ID"}));
				dbs.AddTable(table);
			}
		}
	}
}
