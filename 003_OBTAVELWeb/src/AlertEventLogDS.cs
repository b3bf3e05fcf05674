/*
 * Builds the alert event log table for a reporting page. GetAlertEventLogDS turns the two date
 * strings into a range (by default 30 days back through the end of today) and builds a query
 * joining AlertEventLog to Printer. It narrows that query by printer or group and by the status
 * flags, fills a DataSet, then walks the rows to add display columns. The status filter depends on
 * the m_bStatusCondition field shared with GetAlertCodition, and status descriptions are memoized
 * in dCode2Desc for the life of the instance. Average update and working hours are written to
 * session state.
 */
namespace OBTAVEL.Web
{
    using System;
    using System.Data;
    using System.Text;
    using System.Web;
    using System.Web.UI.WebControls;
    using System.Web.UI.HtmlControls;
    using System.Collections.Generic;
    using OBTAVEL.Common;

    public class AlertEventLogDS
    {
        /// <summary>
        /// Set by GetAlertCodition once the opening parenthesis of the status clause has been
        /// added; GetAlertEventLogDS checks it to append the matching closing parenthesis.
        /// </summary>
        private bool m_bStatusCondition = false;
        /// <summary>
        /// Maps a status code to its StatusCode description, or to null when no row matched;
        /// created on first use in GetStatusDescription.
        /// </summary>
        Dictionary<string, string> dCode2Desc = null;

		/// <summary>
		/// DateTime.MinValue is treated as "no date given" and replaced by the date parsed from
		/// Engine.GetDateS(-30); any other value is returned unchanged.
		/// </summary>
		public static DateTime GetFromDate(DateTime dtFrom)
		{
			DateTime dtDefaultFrom = DateTime.Parse(Engine.GetDateS(-30));

			if (dtFrom != DateTime.MinValue)
			{
				dtDefaultFrom = dtFrom;
			}
			return dtDefaultFrom;
		}
		public static DateTime GetToDate(DateTime dtTo)
		{
			DateTime dtDefaultTo = DateTime.Parse(Engine.GetDateS());
			if (dtTo != DateTime.MinValue)
			{
				dtDefaultTo = dtTo;
			}
			// Adds 23 h 59 min so the upper bound covers the whole day: a to-date of midnight
			// becomes 23:59 the same day, and the query's LE comparison then keeps rows updated up
			// to that minute.
			dtDefaultTo = dtDefaultTo.AddMinutes(1439);
			return dtDefaultTo;
		}

		/// <summary>
		/// Returns the log rows for one alert (iA_ID nonzero) or all alerts sorted by A_ID,
		/// optionally limited to a printer or group (iP_ID nonzero). The three status flags select
		/// which statuses are kept, and the other flags fill the time columns and session averages.
		/// </summary>
		public DataTable GetAlertEventLogDS(int iA_ID, bool bShowActiveAlerts, string
			strdtFromTime, string strdtToTime, int iP_ID, bool bShowClearedAlerts, bool bShowDeletedAlerts, bool bShowUpdateTime, bool
			bShowWorkingHours, bool bShowWorkingTime)
        {
			DateTime dtFrom = AlertEventLogDS.GetFromDate(OBTAVEL.Common.Engine.DateTimeParse(strdtFromTime));
			DateTime dtTo = AlertEventLogDS.GetToDate(OBTAVEL.Common.Engine.DateTimeParse(strdtToTime));
			TimeUtil tu = new TimeUtil();
			List<TimeUtil.WorkingTime> lwt = null;
			string strWorkingTime = PsvConfig.WorkingTime;
			// An empty working-time setting yields an empty list, which the block below then fills
			// with the default schedule.
			if (string.Empty == strWorkingTime)
            {
				lwt = new List<TimeUtil.WorkingTime>();
            }
			else
            {
				lwt = TimeUtil.String2LWT(PsvConfig.WorkingTime);
            }

			TimeUtil.WorkingTime wt1, wt2;

			// Default schedule when none is configured: days 1 through 5, hours 8 to 12 and 13 to
			// 17, so the hour from 12 to 13 does not count as working time.
			if (lwt.Count == 0)
			{
				wt1 = new TimeUtil.WorkingTime();

				wt1.iWorkFromDay = 1;
				wt1.iWorkThroughDay = 5;
				wt1.iWorkFromHour = 8;
				wt1.iWorkToHour = 12;

				wt2 = new TimeUtil.WorkingTime();

				wt2.iWorkFromDay = 1;
				wt2.iWorkThroughDay = 5;
				wt2.iWorkFromHour = 13;
				wt2.iWorkToHour = 17;

				lwt.Add(wt1);
				lwt.Add(wt2);
			}


            System.Data.DataSet dsAlertEventLogDS = new System.Data.DataSet();
			using (PSVDB pdb = new PSVDB())
			{
				string strTableName = "AlertEventLog";
				// The inner join keeps only log rows that have a Printer row, and the printer's
				// Status is returned as PrinterStatus. Rows must have Updated between dtFrom and
				// dtTo inclusive, and their printer must not be inactive.
				PSVCore.DotSqlBuilder db = pdb.db.DotSql.Select.Fld(strTableName, "ID").CM.Fld(strTableName, "A_ID").CM.Fld(strTableName, "P_ID").CM.Fld(strTableName, "E_ID").CM.Fld(strTableName, "Key").CM.Fld(strTableName, "Value")
								  .CM.Fld(strTableName, "PageCount").CM.Fld(strTableName, "Detected").CM.Fld(strTableName, "Updated").CM.Fld(strTableName, "status").CM.Fld("Printer", "Status").As.Fld("PrinterStatus")
								  .From.Tbl(strTableName).InnerJoin.Tbl("Printer").On.Fld(strTableName, "P_ID").EQ.Fld("Printer", "P_ID")
								  .Where.Fld(strTableName, "Updated").GE.Val(dtFrom).And.Fld(strTableName, "Updated").LE.Val(dtTo)
								  .And.Fld("Printer", "Status").NE.Val(PSVPrinter.iStatusInactive)
								 ;

				// The type of iP_ID decides the filter: a plain printer is matched directly by
				// P_ID, while any other type is expanded into the P_IDs of its member printers.
				if (iP_ID != 0)
				{
					int iType = 0;
					pdb.db.GetReader("SELECT Address, Name, Type FROM Printer WHERE P_ID=" + iP_ID + OBTAVEL.Common.Engine.STATUS_CONDITION);
					if (pdb.db.Read())
					{
						iType = pdb.db.ReadInt0("Type");
					}

					pdb.db.CloseReader();
					if (iType != (int)PSVPrinter.PSVPrinterType.Printer)
					{
						string sql = string.Empty;
						// A group is expanded to its member printers of type Printer. Any other
						// non-printer type is unioned with its own Printer row and its active
						// child printers.
						if (iType == (int)PSVPrinter.PSVPrinterType.Group)
						{
							sql = "SELECT DISTINCT [PRINTER].* From [PRINTERGROUP] LEFT JOIN [PRINTER] ON [PRINTER].[P_ID] = [PRINTERGROUP].[P_ID] WHERE [PRINTERGROUP].[PARENTP_ID] IN (" + iP_ID + ") AND TYPE=" + (int)PSVPrinter.PSVPrinterType.Printer + " " + " AND ( [PrinterGroup].[Status] = 0 or [PrinterGroup].[Status] is NULL ) " + Engine.RSIDCONDITION + Engine.STATUS_CONDITION + " ORDER BY [PRINTER].[ADDRESS] Desc";
						}
						else
						{
							sql = "SELECT [PRINTER].* From [Printer] Where P_ID = " + iP_ID + Engine.STATUS_CONDITION + " UNION SELECT [PRINTER].* From [PRINTERGROUP] LEFT JOIN [PRINTER] ON [PRINTER].[P_ID] = [PRINTERGROUP].[P_ID] WHERE [PRINTERGROUP].[PARENTP_ID] = " + iP_ID + " AND ( [PrinterGroup].[Status] = 0 or [PrinterGroup].[Status] is NULL ) " +
								  "AND Active = true AND TYPE=" + (int)PSVPrinter.PSVPrinterType.Printer + " " + Engine.RSIDCONDITION + Engine.STATUS_CONDITION + " ORDER BY [PRINTER].[ADDRESS] Desc";
						}

						pdb.db.GetReader(sql);
						StringBuilder sb = new StringBuilder();
						// Collects the P_IDs of the listed printers that have a non-empty Address
						// as a comma list, e.g. "12,15,20", for an IN clause.
						while (pdb.db.Read())
						{
							string sAddress = pdb.db.ReadStrN("Address");
							if (!string.IsNullOrEmpty(sAddress))
							{
								int iPrinterID = pdb.db.ReadInt0("P_ID");
								if (sb.Length != 0)
									sb.Append(",");
								sb.Append(iPrinterID.ToString());
							}
						}
						pdb.db.CloseReader();
						// When no member printer has an address, no P_ID clause is added at all,
						// so the query is not narrowed by printer.
						if (sb.Length != 0)
						{
							db = db.And.Fld(strTableName, "P_ID").In.AddSql(" (" + sb.ToString() + ")");
						}
					}
					else
					{
						db = db.And.Fld(strTableName, "P_ID").EQ.Int(iP_ID);
					}
				}

				// Before each selected status, GetAlertCodition adds "And (" the first time and
				// "Or" after that, and the check at 154 closes the parenthesis. With Active and
				// Deleted chosen, the intended clause is AND (status = Active OR status =
				// Deleted).
				if (bShowActiveAlerts)
				{
					GetAlertCodition(db);
					db = db.Fld(strTableName, "status").EQ.Int((int)AlertEventLog_Status.Active);
				}
				if (bShowClearedAlerts)
				{
					GetAlertCodition(db);
					db = db.Fld(strTableName, "status").EQ.Int((int)AlertEventLog_Status.Cleared);
				}
				if (bShowDeletedAlerts)
				{
					GetAlertCodition(db);
					db = db.Fld(strTableName, "status").EQ.Int((int)AlertEventLog_Status.Deleted);
				}
				if (m_bStatusCondition)
				{
					db = db.AddSql(")");
				}

				// With no status flag set, only rows whose status is none of Active, Cleared or
				// Deleted are kept.
				if (!bShowActiveAlerts && !bShowClearedAlerts && !bShowDeletedAlerts)
				{
					db = db.And.AddSql("(");
					db = db.Fld(strTableName, "status").NE.Int((int)AlertEventLog_Status.Active);
					db = db.And;
					db = db.Fld(strTableName, "status").NE.Int((int)AlertEventLog_Status.Cleared);
					db = db.And;
					db = db.Fld(strTableName, "status").NE.Int((int)AlertEventLog_Status.Deleted);
					db = db.AddSql(")");
				}

				// A single alert is filtered without ordering; the whole list is sorted by A_ID
				// instead.
				if (iA_ID != 0)
				{
					db = db.And.Fld("A_ID").EQ.Int(iA_ID);
				}
				else
				{
					db = db.OrderBy.Fld("A_ID").Asc;
				}

				db.Fill(dsAlertEventLogDS);
				// String columns filled for each row in the loop below.
				dsAlertEventLogDS.Tables[0].Columns.Add("Event Type");
				dsAlertEventLogDS.Tables[0].Columns.Add("AStatus");
				dsAlertEventLogDS.Tables[0].Columns.Add("IP Address");
				dsAlertEventLogDS.Tables[0].Columns.Add("Model");
				dsAlertEventLogDS.Tables[0].Columns.Add("Update Time");
				dsAlertEventLogDS.Tables[0].Columns.Add("Working Hours");
				dsAlertEventLogDS.Tables[0].Columns.Add("Working Time");
				TimeSpan tsUpdate, tsWorking;
				// MinValue marks "no total yet", so the first row's span replaces it instead of
				// being added to it.
				tsUpdate = tsWorking = TimeSpan.MinValue;
				List<int> lAlerts = new List<int>();
				// A_IDs of alerts whose State is not Cleared or is null; log rows whose A_ID is
				// missing from this list are treated below as belonging to a deleted alert.
				IDataReader adr = pdb.db.DotSql.Select.Fld("A_ID").From.Tbl("Alert").Where.Fld("State").NE.Val((int)AlertEventLog_Status.Cleared).Or.Fld("State").Is.Null.GetReader();
				while (adr.Read())
				{
					int iA_TID = adr.GetInt32(0);
					lAlerts.Add(iA_TID);
				}
				PSVData pd = PSVDataCache.Get();
				// Walks backwards so RemoveAt(i) only shifts rows that have already been visited.
				for (int i = dsAlertEventLogDS.Tables[0].Rows.Count - 1; i >= 0; i--)
				{
					DataRow dr = dsAlertEventLogDS.Tables[0].Rows[i];
					int iP_TID = (int)dr["P_ID"];
					bool bRemove = false;
					PSVPrinter pp = pd.GetPrinter(iP_TID);
					if (pp != null)
					{
						dr["IP Address"] = pp.Address;
						dr["Model"] = pp.Model;
					}

					int iKey = (int)dr["Key"];
					string sEventType = string.Empty;

					// Only these three keys are shown under their own localized name; every other
					// key is shown under the PrinterError event type name.
					if (iKey == (int)PSVCore.DDK._1321_AlertEventType_Printer || iKey == (int)PSVCore.DDK._1322_AlertEventType_Organizer || iKey == (int)PSVCore.DDK._125_AlertEventType_Monitor)
					{
						sEventType = PsvConfig.datadict.GetStringName(iKey, (short)PrintPageVars.SID.Enterprise);
					}
					else
					{
						sEventType = PsvConfig.datadict.GetStringName((int)PSVCore.DDK._3753_AlertEventType_PrinterError, (short)PrintPageVars.SID.Enterprise);
					}
					dr["Event Type"] = sEventType;

					int iStatus = (int)dr["status"];
					AlertEventLog_Status aes = (AlertEventLog_Status)iStatus;
					// An Active or Cleared entry whose alert is not in lAlerts is relabelled
					// Deleted when deleted alerts are requested; otherwise it is marked for
					// removal at the end of this iteration.
					if (aes == AlertEventLog_Status.Active || aes == AlertEventLog_Status.Cleared)
					{
						if (!lAlerts.Contains((int)dr["A_ID"]))
						{
							if (bShowDeletedAlerts)
							{
								aes = AlertEventLog_Status.Deleted;
								dr["status"] = (int)aes;
							}
							else
							{
								bRemove = true;
							}
						}
					}

					string sStatus = Enum.GetName(typeof(AlertEventLog_Status), aes);
					dr["AStatus"] = sStatus;

					DateTime dtDetected = (DateTime)dr["Detected"], dtUpdated = (DateTime)dr["Updated"];
					TimeSpan tsUpdateTime = TimeSpan.MinValue;
					if (bShowUpdateTime)
					{
						dr["Update Time"] = GetUpdateTime(dtDetected, dtUpdated, out tsUpdateTime);
						// Sums every row's Detected-to-Updated span for the average computed after
						// the loop.
						tsUpdate = tsUpdate == TimeSpan.MinValue ? tsUpdateTime : tsUpdate + tsUpdateTime;
					}
					else
					{
						dr["Update Time"] = string.Empty;
					}

					if (bShowWorkingHours || bShowWorkingTime)
					{
						// Working time is computed once when either flag is set, and tsWorking
						// accumulates it in both cases.
						TimeSpan tsWorkingTime = tu.WorkingTimeCalc1(dtDetected, dtUpdated, lwt);
						dr["Working Hours"] = bShowWorkingHours ? Math.Round(tsWorkingTime.TotalHours, 3).ToString() : string.Empty;
						tsWorking = tsWorking == TimeSpan.MinValue ? tsWorkingTime : tsWorking + tsWorkingTime;
						// For example, a span of 1 day, 3 h and 5 min renders as "1wd 3:5"; hours
						// and minutes are not zero-padded.
						dr["Working Time"] = bShowWorkingTime ? string.Format("{0}wd {1}:{2}", tsWorkingTime.Days, tsWorkingTime.Hours, tsWorkingTime.Minutes) : string.Empty;
					}

					string sValue = (string)dr["Value"];
					// The raw code in Value is replaced only when StatusCode has a description for
					// it; otherwise the code stays as it is.
					string sStatusDesc = GetStatusDescription(pdb, sValue);

					if (sStatusDesc != null)
					{
						dr["Value"] = sStatusDesc;
					}

					// Removal is the last step, so a removed row still goes through the processing
					// above.
					if (bRemove)
					{
						dsAlertEventLogDS.Tables[0].Rows.RemoveAt(i);
					}
				}

				if (bShowWorkingHours)
				{
					// Averages divide by the number of rows left after removals and are stored in
					// session for other pages to read.
					double dAverageWorkingHours = Math.Round(tsWorking.TotalHours / dsAlertEventLogDS.Tables[0].Rows.Count, 3);
					HttpContext.Current.Session["AverageWorkingHours"] = dAverageWorkingHours;
				}
				if (bShowUpdateTime)
				{
					double dAverageUpdateHours = Math.Round(tsUpdate.TotalHours / dsAlertEventLogDS.Tables[0].Rows.Count, 3);
					HttpContext.Current.Session["AverageUpdateHours"] = dAverageUpdateHours;
				}
				return dsAlertEventLogDS.Tables[0];
			}
		}

		/// <summary>
		/// Memoized lookup: a null result is cached too, so a code with no StatusCode row is not
		/// queried again on this instance.
		/// </summary>
		private string GetStatusDescription(OBTAVEL.Common.PSVDB pdb, string strCode)
		{
			if (dCode2Desc == null)
			{
				dCode2Desc = new Dictionary<string, string>();
			}

			if (dCode2Desc.ContainsKey(strCode))
			{
				return dCode2Desc[strCode];
			}

			string sDescription = null;
			if (pdb.db.DotSql.Select.Fld("Description").From.Tbl("StatusCode").Where.Fld("Code").EQ.Val(strCode).Read())
			{
				sDescription = pdb.db.ReadStr("Description", string.Empty);
			}

			dCode2Desc[strCode] = sDescription;
			return sDescription;
		}

		private string GetUpdateTime(DateTime dtDetected, DateTime dtUpdated, out TimeSpan dtUpdate)
		{
			dtUpdate = dtUpdated - dtDetected;

			// For example, Detected 08:00 and Updated 10:30 the next day gives "1d 2:30".
			return string.Format("{0}d {1}:{2}", dtUpdate.Days, dtUpdate.Hours, dtUpdate.Minutes);
		}

		/// <summary>
		/// Starts the parenthesized status group with "And (" on the first call and sets
		/// m_bStatusCondition; each later call adds "Or" between status tests.
		/// </summary>
		private void GetAlertCodition(PSVCore.DotSqlBuilder db)
		{
			if (!m_bStatusCondition)
			{
				db = db.And.AddSql("(");
				m_bStatusCondition = true;
			}
			else
			{
				db = db.Or;
			}
		}
	}
}
