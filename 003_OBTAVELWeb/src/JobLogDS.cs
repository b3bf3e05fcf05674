/*
 * Runs the job log query for the grid and shapes its rows. GetJobLogDS joins job, agent, queue and
 * user tables and narrows them in SQL by queue IDs, date range, agent and site. It then walks the
 * result, drops rows that fail the search text or the color category flags, labels each kept row's
 * category and fills in its cost. It uses the database object and language passed in by the page
 * and does not dispose them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using PSVCore;
using OBTAVEL.Common;
using OBTAVEL.Common.Accounting;

namespace OBTAVEL{
	namespace Web{
		public class JobLogDS
		{
			private PsvDatabase m_objPdb;
			private int m_iLanguageId;

			public JobLogDS(PsvDatabase pdb, int languageId)
			{
				m_objPdb = pdb;
				m_iLanguageId = languageId;
			}
			/// <summary>
			/// Empty text, no queue list and an agent of 0 or less each skip their filter; the site
			/// filter is always applied, with 0 meaning the local site.
			/// </summary>
			public DataTable GetJobLogDS(string strFromTime, string strToTime, int iAgentSite, string strSearch, string strPrintQueues, bool bShowColor, bool bShowMono, bool bShowOtherDriver, bool bShowOtherPorts, int iRS_ID)
			{
				DateTime parsedFromDateTime = DateTime.MinValue;
				DateTime parsedToDateTime = DateTime.MinValue;

				DataSet objDs = new DataSet();
				DotSqlBuilder objDotSql = m_objPdb.DotSql.Select
					.Fld("AgentSite", "ComputerName").CM
					.Fld("WinJobLog", "DateTime").CM
					.Fld("WinJobLog", "AgentSite").CM
					.Fld("DirUser", "UserName").CM
					.Fld("Num").CM
					.Fld("Document").CM
					.Fld("Owner").CM
					.Fld("PrintQueue", "Name").CM
					.Fld("PrintQueue", PQDPSetup.sQueueIpAddressDb).CM
					.Fld("PrintQueue", "Printer_Driver").CM
					.Fld("WinJobLog", "Port").CM
					.Fld("Size").CM
					.Fld("Pages").CM
					.Fld("Price")
					.From.Tbl(WinJobLog.sLogTable).CM
					.Tbl(WinJobLog.sAgentTable).CM
					.Tbl(WinJobLog.sQueueTable).CM
					.Tbl(WinJobLog.sUserTable);
				// The tables are joined through these equalities, so a job without a matching
				// agent, queue or user row is not returned.
				objDotSql = objDotSql.Util.AndWhere().Fld(WinJobLog.sLogTable, "AgentSite").EQ.Fld("AgentSite", "ID");
				objDotSql = objDotSql.Util.AndWhere().Fld(WinJobLog.sLogTable, "PrinterQueue").EQ.Fld("PrintQueue", "ID");
				objDotSql = objDotSql.Util.AndWhere().Fld(WinJobLog.sLogTable, "User").EQ.Fld("DirUser", "ID");

				if (!string.IsNullOrEmpty(strPrintQueues))
				{
					List<string> lstPrintQueueIds = new List<string>();
					// Each piece is parsed and rewritten as an integer, so only numbers reach the
					// SQL text: "3, x,5" becomes "3,5". When no piece is valid the list becomes
					// -1, which keeps the IN clause well formed.
					foreach (string sPrintQueueId in strPrintQueues.Split(','))
					{
						int iPrintQueueId;
						if (int.TryParse(sPrintQueueId.Trim(), out iPrintQueueId))
						{
							lstPrintQueueIds.Add(iPrintQueueId.ToString());
						}
					}
					string sPrintQueueIds = lstPrintQueueIds.Count > 0 ? string.Join(",", lstPrintQueueIds.ToArray()) : "-1";
					objDotSql = objDotSql.Util.AndWhere().Fld(WinJobLog.sLogTable, "PrinterQueue").In.LP.AddSql(sPrintQueueIds).RP;
				}

				if (!string.IsNullOrEmpty(strFromTime))
				{
					DateTime.TryParse(strFromTime, out parsedFromDateTime);
					if (parsedFromDateTime != DateTime.MinValue)
					{
						objDotSql = objDotSql.Util.AndWhere().Fld("WinJobLog", "DateTime").GE.Val(parsedFromDateTime);
					}
				}
				if (!string.IsNullOrEmpty(strToTime))
				{
					DateTime.TryParse(strToTime, out parsedToDateTime);
					// Adds 1439 minutes (23 hours 59 minutes), so a date-only end value includes
					// jobs from that whole day.
					parsedToDateTime = parsedToDateTime.AddMinutes(((60 * 24 - 1)));
					if (parsedToDateTime != DateTime.MinValue)
					{
						objDotSql = objDotSql.Util.AndWhere().Fld("WinJobLog", "DateTime").LE.Val(parsedToDateTime);
					}
				}
				if (iAgentSite > 0)
				{
					objDotSql = objDotSql.Util.AndWhere().Fld("WinJobLog", "AgentSite").EQ.Val(iAgentSite);
				}


				// Site 0 also takes queues whose RS_ID is null.
				if (iRS_ID == 0)
				{
					objDotSql = objDotSql.Util.AndWhere().LP.Fld("PrintQueue", "RS_ID").EQ.Val(iRS_ID).Or.Fld("PrintQueue", "RS_ID").Is.Null.RP;
				}
				else
				{
					objDotSql = objDotSql.Util.AndWhere().Fld("PrintQueue", "RS_ID").EQ.Val(iRS_ID);
				}

				objDotSql.Fill(objDs);


				DataTable dtJobLog = objDs.Tables[0];

				ColorMonoModels objColorMonoModels = new ColorMonoModels();
				// Both columns are added without a type and so hold strings.
				dtJobLog.Columns.Add("Cost");
				dtJobLog.Columns.Add("ColorMono");

				// Walks backwards because rows are removed inside the loop; removing the row at
				// the current index leaves the indexes of the rows still to visit unchanged.
				for (int row = dtJobLog.Rows.Count - 1;row >= 0;row--)
				{
					DataRow objRow = dtJobLog.Rows[row];
					bool bOkay = true;
					bool bAllowShow = true;

					//'Search
					if (!string.IsNullOrEmpty(strSearch))
					{
						// With search text, a row stays only if UserName, Owner, queue Name or
						// Port contains it, ignoring case; null fields never match.
						bOkay = false;
						if(!(objRow["UserName"] is DBNull) && ((string)objRow["UserName"]).IndexOf(strSearch, StringComparison.InvariantCultureIgnoreCase) >= 0)
						{
							bOkay = true;
						}
						else if (!(objRow["Owner"] is DBNull) && ((string)objRow["Owner"]).IndexOf(strSearch, StringComparison.InvariantCultureIgnoreCase) >= 0)
						{
							bOkay = true;
						}
						else if (!(objRow["Name"] is DBNull) && ((string)objRow["Name"]).IndexOf(strSearch, StringComparison.InvariantCultureIgnoreCase) >= 0)
						{
							bOkay = true;
						}
						else if (!(objRow["Port"] is DBNull) && ((string)objRow["Port"]).IndexOf(strSearch, StringComparison.InvariantCultureIgnoreCase) >= 0)
						{
							bOkay = true;
						}

						if (!bOkay)
						{
							bAllowShow = false;
						}
					}

					if (!bAllowShow)
					{
						dtJobLog.Rows.Remove(objRow);
					}
					else
					{
						//'Color
						if (!(objRow["Printer_Driver"] is System.DBNull))
						{
							// Only rows with a driver are classified; a row whose driver is null
							// keeps an empty ColorMono and is shown whatever the check boxes say.
							string driverName = (string)objRow["Printer_Driver"];
							string port = Convert.ToString(objRow["Port"]);
							string hostaddress = Convert.ToString(objRow[PQDPSetup.sQueueIpAddressDb]);

							// The row stays only when the flag for its category is on, and
							// ColorMono gets that category's caption in the page language; any
							// other combination removes it.
							ColorMonoModels.ColorType ctColorType = objColorMonoModels.GetType(hostaddress, port, driverName);
							string sTemp = string.Empty;
							if ((ctColorType == ColorMonoModels.ColorType.Color) && (bShowColor == true))
							{
								sTemp = PsvConfig.StringName((int)DDK.Color, m_iLanguageId);
								bAllowShow = true;
							}
							else if ((ctColorType == ColorMonoModels.ColorType.Mono) && (bShowMono == true))
							{
								sTemp = PsvConfig.StringName((int)DDK.Mono, m_iLanguageId);
								bAllowShow = true;
							}
							else if ((ctColorType == ColorMonoModels.ColorType.OtherDrivers) && (bShowOtherDriver == true))
							{
								sTemp = PsvConfig.StringName((int)DDK.UnmapPrinter, m_iLanguageId);
								bAllowShow = true;
							}
							else if ((ctColorType == ColorMonoModels.ColorType.OtherPorts) && (bShowOtherPorts == true))
							{
								sTemp = PsvConfig.StringName((int)DDK.MapPrinter, m_iLanguageId);
								bAllowShow = true;
							}
							else
							{
								bAllowShow = false;
							}

							objRow["ColorMono"] = sTemp;
						}

						if (!bAllowShow)
						{
							dtJobLog.Rows.Remove(objRow);
						}
					}
				}

				foreach (DataRow objRow in dtJobLog.Rows)
				{
					// Cost is Price times Pages for rows that have a price, so Price 5 and Pages 3
					// give "15"; rows without a price keep an empty cost.
					int iPrice = 0;
					if (!(objRow["Price"] is System.DBNull))
					{
						iPrice = (int)objRow["Price"];
						int iPages = (int)objRow["Pages"];
						objRow["Cost"] = iPrice * iPages;
					}
				}

				// The same table as dtJobLog, now filtered and filled in.
				return objDs.Tables[0];
			}
		}
	}
}
