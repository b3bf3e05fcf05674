/*
 * Builds a supplies usage report for printers from their stored log rows and writes it as HTML,
 * XML or CSV, with optional e-mail alerts for supplies that pass the configured filters.
 * EnumPrinterSupplies picks each printer's serial number once and calls ProcessLogs, which walks
 * that printer's logs from newest to oldest to find the current run of each supply, then estimates
 * today's level and the date it reaches zero and marks the supplies that pass FilterItem. The HTML
 * path renders those marked supplies through the nested FormatSupplies builder and, when alerts
 * are on, collects one message per recipient user, records each alert in a log table, and mails
 * the messages after all printers are done. All text output goes through the w method to whatever
 * handlers are attached to wEvent, so WriteToBuffer must be called before GetReport.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Xml;

using static PSVCore.Reporting.Scheduling;


namespace PSVCore.Reporting
{
	public class SuppliesUsageReport
	{
		/// <summary>
		/// Supply index order shared by every parallel array below; indexes 0 to 3 are toners,
		/// whose log field is read as a percentage, and indexes 4 and up are computed from a count
		/// and a limit.
		/// </summary>
		public enum SupplyTypeIndex
		{
			TonerCyanIndex, TonerMagentaIndex, TonerYellowIndex, TonerBlackIndex,
			DrumCyanIndex, DrumMagentaIndex, DrumYellowIndex, DrumBlackIndex,
			BeltIndex, FuserIndex
		};

		public delegate void wDelegate(string s);

		/// <summary>
		/// Supply type names used in the XML, CSV and alert output, indexed by supply type.
		/// </summary>
		public static string[] asSupplyType =
		{
			"TonerCyan", "TonerMagenta", "TonerYellow", "TonerBlack",
			"DrumCyan", "DrumMagenta", "DrumYellow", "DrumBlack",
			"Belt", "Fuser"
		};

		/// <summary>
		/// PrinterLog column read for each supply type; for toners it holds the value itself, for
		/// the rest it holds the used count.
		/// </summary>
		public static string[] aFldsCount =
		{
			"TonerC", "TonerM", "TonerY", "TonerK",
			"DrumCountC", "DrumCountM", "DrumCountY", "DrumCountK",
			"BeltCount", "FuserCount"
		};

		/// <summary>
		/// PrinterLog column with the limit for each supply type; toners have none because their
		/// count field is already the value.
		/// </summary>
		public static string[] aFldsLimit =
		{
			null, null, null, null,
			"DrumLimitC", "DrumLimitM", "DrumLimitY", "DrumLimitK",
			"BeltLimit", "FuserLimit"
		};

		/// <summary>
		/// Integer keys per supply type, in the same order as the field arrays.
		/// </summary>
		public static int[] aKeysCount =
		{
			466, 467, 468, 469,
			463, 470, 471, 472,
			340, 341,
		};
		/// <summary>
		/// Integer keys for the limit fields, with zero in the toner slots that have no limit
		/// field.
		/// </summary>
		public static int[] aKeysLimit =
		{
			0, 0, 0, 0,
			1418, 1419, 1420, 1417,
			1421, 1422,
		};
		public static string[] aFldNamesEnglish =
		{
			"Cyan Toner", "Magenta Toner", "Yellow Toner", "Black Toner",
			"Cyan Drum", "Magenta Drum", "Yellow Drum", "Black Drum",
			"Belt", "Fuser"
		};
		public static string[] aFldNamesSpanish =
		{
			"Tóner Cian", "Tóner Magenta", "Tóner Amarillo", "Tóner Negro",
			"Tambor Cian", "Tambor Magenta", "Tambor Amarillo", "Tambor Negro",
			"Correa", "Fusor"
		};

		/// <summary>
		/// Names of the supplies translated to current language.
		/// </summary>
		public string[] aFldNames
		{
			get
			{
				// Only Spanish selects the Spanish names; every other language falls back to
				// English.
				return iLang == PsvDataDict.Language.Spanish ? aFldNamesSpanish : aFldNamesEnglish;
			}
		}

		/// <summary>
		/// Bar colour per supply type used in the HTML chart column.
		/// </summary>
		static string[] aColor =
		{
			"#33FFFF", "#FF33FF", "#FFFF33", "#333333",
			"#66FFFF", "#FF66FF", "#FFFF66", "#666666",
			"#FF9966", "#66FF66"
		};
		/// <summary>
		/// Row background colour per supply type; the toner and drum of one colour share a
		/// background.
		/// </summary>
		static string[] aBgColor =
		{
			"#EEFFFF", "#FFEEFF", "#FFFFEE", "#F0F0F0",
			"#EEFFFF", "#FFEEFF", "#FFFFEE", "#F0F0F0",
			"#FFEEDD", "#EEFFEE"
		};
		/// <summary>
		/// Part of the bar image file name, used as img/3dbar_{name}.gif when image bars are
		/// enabled.
		/// </summary>
		static string[] aImg =
		{
			"cyan", "magenta", "yellow", "black",
			"cyan", "magenta", "yellow", "black",
			"gray", "gray"
		};

		/// <summary>
		/// Keys every alert log row, so duplicate detection only compares alerts from the same
		/// schedule.
		/// </summary>
		public int iScheduleID;

		private const string sDbTable = "SuppliesUsageEmailLog";

		/// <summary>
		/// One message buffer per recipient user ID, created on the first alert and sent by
		/// SendEmails.
		/// </summary>
		Dictionary<int, StringBuilder> dUserId2EmailMsg;

		public string sFormat;
		public string sSelectedModel;
		public PsvDataDict.Language iLang = PsvDataDict.Language.English;
		public string strPrinterList;
		public bool bSeparatePrinters = true;
		/// <summary>
		/// Nullable filters: null turns the filter off, otherwise FilterItem compares against the
		/// value.
		/// </summary>
		public int? iTableSize = null;
		public int? iMaxDaysTo0 = null;
		public int? iMaxValNow = null;
		public int? iLastData = null;
		public bool bAlertsNoDuplicates = true;
		public bool bAlertsResellers = false;
		public bool bAlertsCustomers = false;
		public bool bAlertsAdmins = false;
		public bool bShowUser = true;
		public bool bShowFirstLast = true;
		public bool bShowImgBars;
		public bool bShowSNlink = true;
		public bool bShowCodes;

		/// <summary>
		/// Heading placed at the top of each alert message.
		/// </summary>
		string sHeader = "<h2>VELROTRO PrintSuperVision Reporter: Supplies Usage</h2>";
		private EditionOption opt;
		/// <summary>
		/// Recipient used for administrator alerts; set from the last user who was sent mail in
		/// SendEmails.
		/// </summary>
		private int? iAdminUserId = null;
		/// <summary>
		/// One reading of a supply: the date received and the value in percent.
		/// </summary>
		public class DtVal
		{
			public DateTime dt;
			public int val;
			public DtVal(DateTime dt, int val)
			{
				this.dt = dt;
				this.val = val;
			}
		}

		/// <summary>
		/// Run of readings of one supply since it was last replaced, plus the estimates derived
		/// from it.
		/// </summary>
		public class DtVals
		{
			public int iSupplyType;
			/// <summary>
			/// Oldest reading of the current run; because logs are read newest first, each Add
			/// moves it further back in time.
			/// </summary>
			public DtVal first;
			/// <summary>
			/// Newest reading; set only by the first Add and kept afterwards.
			/// </summary>
			public DtVal last;
			/// <summary>
			/// Set when an older log shows a replacement, so later rows are ignored for this
			/// supply.
			/// </summary>
			public bool bDone;
			/// <summary>
			/// Set by FilterItem when the supply passes every active filter; only marked supplies
			/// are shown or alerted.
			/// </summary>
			public bool bMatch;

			public DateTime? dtnZero = null;
			public int? inDaysToZero = null;
			public int? inValNow = null;
			public DtVals(int iSupplyType)
			{
				this.iSupplyType = iSupplyType;
			}

			/// <summary>
			/// Each call replaces first, so after the whole walk first is the oldest accepted
			/// reading and last the newest.
			/// </summary>
			public void Add(DateTime dt, int val)
			{
				DtVal dvNow = new DtVal(dt, val);

				first = dvNow;
				if (last == null) last = dvNow;
			}

		}

		// Row in table, report row
		public class PrinterSupplies
		{
			public string sModel;
			public string sSN;
			public UserData user;
			public DateTime? dtReceived;
			public int iId; // PrinterLog.ID
			/// <summary>
			/// Keyed by supply type index.
			/// </summary>
			public Dictionary<int, DtVals> supl2dtvals = new Dictionary<int,DtVals>();
		}

		/// <summary>
		/// User record as loaded by UserId2UserData, which fills only ID, ResellerID, Registered
		/// and Email.
		/// </summary>
		public class UserData
		{
			public int ID;
			public string UserType;
			public string FirstName;
			public string LastName;
			public string CompanyName;
			public string Email;
			public DateTime Registered;
			public int? ResellerID = null;
		}

		public SuppliesUsageReport()
		{
			// The edition options supply database connections and group manager lookups for the
			// whole run.
			opt = EditionOption.Current;
		}

		/// <summary>
		/// Declares the alert log table; ID is the primary key and is assigned by GetNextId, and
		/// EstZero is the only nullable column.
		/// </summary>
		public static void Add2Schema(DbSchema dbs)
		{
			dbs.AddTable(sDbTable).AddField("ID", DType.INT, 4, false).AddField("ScheduleID", DType.INT, 4, false)
				.AddField("SerialNum", DType.STRING, 50, false).AddField("SupplyType", DType.INT, 4, false)
				.AddField("UserID", DType.INT, 4, false).AddField("FirstData", DType.DATETIME, 8, false)
				.AddField("EstValNow", DType.INT, 4, false).AddField("EstZero", DType.DATETIME, 8, true)
				.AddField("EmailSent", DType.DATETIME, 9, false)
				.AddField("Repeated", DType.INT, 4, false)
				.AddPK("ID");
		}

		/// <summary>
		/// The first alert for a user starts the message with the header and the report time; later
		/// tables are appended to that same message.
		/// </summary>
		void Append2Email(int iResellerID, string sTable, DateTime now)
		{
			if(dUserId2EmailMsg == null)
				dUserId2EmailMsg = new Dictionary<int,StringBuilder>();
			StringBuilder sb;

			if (!dUserId2EmailMsg.ContainsKey(iResellerID))
			{
				sb = new StringBuilder(2000);
				dUserId2EmailMsg[iResellerID] = sb;
				sb.Append(sHeader + "<p>" + SN(DDK.Current_Time) + ": " + now);
			}
			else
				sb = dUserId2EmailMsg[iResellerID];

			sb.Append("<p>" + sTable);
		}

		/// <summary>
		/// Writes an alert line for the printer, then builds alerts for the printer's user, for
		/// each group manager of that user and for the administrator, depending on which alert
		/// options are on.
		/// </summary>
		void PrepareEmails(FormatSupplies fs, PrinterSupplies ps)
		{
			w("<p>" + SN(DDK.Alerts) + ": " + HttpUtility.HtmlEncode(ps.sSN) + " " + HttpUtility.HtmlEncode(ps.sModel));

			if ((bAlertsCustomers || bAlertsResellers) && ps.user != null)
			{
				w(" " + SN(DDK.Userid) + ": " + ps.user.ID);

				if (bAlertsCustomers)
				{
					PrinterUserEmailAlerts(fs, ps, ps.user.ID);
				}
				if (bAlertsResellers)
				{
					// Group managers are looked up by serial number and user; a null result means
					// no reseller alerts.
					List<int> ai = opt.GetGroupManagerIDs(null, ps.sSN, ps.user.ID);
					if (ai != null)
					{
						foreach (int iGroupManagerID in ai)
						{
							PrinterUserEmailAlerts(fs, ps, iGroupManagerID);
						}
					}
				}
			}

			if (bAlertsAdmins && iAdminUserId != null)
			{
				PrinterUserEmailAlerts(fs, ps, iAdminUserId.Value);
			}
		}

		/// <summary>
		/// Builds one alert table for one recipient from the printer's marked supplies and appends
		/// it to that recipient's message if at least one supply was added.
		/// </summary>
		void PrinterUserEmailAlerts(FormatSupplies fs, PrinterSupplies ps, int iUserID)
		{
			// The builder is shared with the on-screen output, so its buffer is cleared before the
			// alert rows are added.
			fs.Reset();
			bool bAddedSupply = false;

			for (int iSupply = 0; iSupply < aFldsCount.Length; iSupply++)
			{
				if(ps.supl2dtvals.ContainsKey(iSupply))
				{
					DtVals dvs = ps.supl2dtvals[iSupply];
					if (dvs.bMatch)
					{
						// Negative estimates are shown as 0.
						int iValue = dvs.inValNow > 0 ? dvs.inValNow.Value : 0;
						w("<li>" + asSupplyType[iSupply] + " : " + iValue);
						if (dvs.first != null)
						{
							DateTime dtFirst = dvs.first.dt;
							DateTime? dtLogFirst;
							int? iRepeat;
							// Looks for an earlier alert for the same schedule, printer, supply,
							// user and run start date.
							int iLogID = GetLog(ps.sSN, iSupply, iUserID, dtFirst, out dtLogFirst, out iRepeat);

							// GetLog only returns a non-zero ID for a row with this same first
							// date, so with duplicates suppressed any earlier alert for this run
							// skips the supply.
							if (bAlertsNoDuplicates && iLogID != 0 && dvs.first.dt == dtLogFirst) continue;

							// No earlier alert: a new log row is stored with repeat count 0;
							// otherwise the repeat count of the found row is raised by one.
							if (iLogID == 0)
							{
								InsertLog(ps.sSN, iSupply, iUserID, dtFirst, iValue, dvs.dtnZero);
							}
							else
								UpdateLog(iLogID, iRepeat.Value + 1);

							fs.AddSupply(ps, iSupply, dvs);
							bAddedSupply = true;
						}
					}
				}
			}

			if (bAddedSupply)
			{
				string sTable = fs.GetTable();

				Append2Email(iUserID, sTable, fs.now);
			}
		}

		/// <summary>
		/// Sends each collected message as an HTML attachment to the user's stored address; users
		/// without an address are skipped, and a failed send is written to the output and the loop
		/// continues.
		/// </summary>
		void SendEmails()
		{
			using (PsvDatabase pdb2 = opt.GetPsvDatabase())
			{
				if (dUserId2EmailMsg == null) return;

				foreach (KeyValuePair<int, System.Text.StringBuilder> kv in dUserId2EmailMsg)
				{
					int iUserId = kv.Key;
					string sMsg = kv.Value.ToString();
					UserData user = UserId2UserData(pdb2, iUserId);

					if (user != null && !string.IsNullOrEmpty(user.Email))
					{
						iAdminUserId = user.ID;

						w("<hr>" + SN(DDK.Email) + " " + SN(DDK.Userid) + ":" + iUserId + " " + SN(DDK.Email) + ": " + user.Email + "<p>" + sMsg);
						try
						{
							string strContentType = "application/octet-stream";
							string sSubject = SN(DDK.EmailMessage_CheckAttachment);
							EmailAttachments objAttachment = EmailAttachments.CreateAttachment("SuppliesUsageAlert.html", sMsg, strContentType);

							List<EmailAttachments> objAttachments = new List<EmailAttachments>();
							objAttachments.Add(objAttachment);

							EmailUtil.SendEmailWithAttachments(pdb2, user.Email, SN(DDK.Supplies_Usage), sSubject, objAttachments, iUserId);
						}
						catch (Exception e)
						{
							w("<br>Error sending email: " + e.Message + "<p>");
						}
					}
				}
			}
		}

		/// <summary>
		/// Sends a whole report to one user in the same attachment form as the alert messages.
		/// </summary>
		public void SendEmail(PsvDatabase pdb, UserData ud, string sMsg)
		{
			string strContentType = "application/octet-stream";
			string sSubject = SN(DDK.EmailMessage_CheckAttachment);
			EmailAttachments objAttachment = EmailAttachments.CreateAttachment("SuppliesUsageAlert.html", sMsg, strContentType);

			List<EmailAttachments> objAttachments = new List<EmailAttachments>();
			objAttachments.Add(objAttachment);

			EmailUtil.SendEmailWithAttachments(pdb, ud.Email, SN(DDK.PSVOnline) + " " + SN(DDK.Supplies_Usage), sSubject, objAttachments, ud.ID);
		}

		/// <summary>
		/// Runs a scheduled report: copies the schedule options, captures the output in a buffer,
		/// renders it as HTML and mails the result to the schedule's EmailTo user if that user has
		/// an address.
		/// </summary>
		public static void ProcessSchedule(Scheduling.Schedule2 sch)
		{
			SuppliesUsageReport sur = new SuppliesUsageReport();
			sur.sSelectedModel = sch.GetOptionStr("Model");
			sur.iMaxValNow = (sch.GetOptionInt("MaxValNow"));
			sur.iMaxDaysTo0 = (sch.GetOptionInt("MaxDaysTo0"));
			sur.iLastData = (sch.GetOptionInt("LastData"));
			sur.sFormat = "HTML";
			sur.bAlertsResellers = sch.GetOptionBool("AlertsResellers", false);
			sur.bAlertsCustomers = sch.GetOptionBool("AlertsCustomers", false);
			sur.bAlertsAdmins = sch.GetOptionBool("bAlertsAdmins", false);
			sur.bAlertsNoDuplicates = sch.GetOptionBool("AlertsNoDuplicates", false);
			sur.iLang = sch.GetOptionStr("Language") == "Spanish" ?
				PsvDataDict.Language.Spanish : PsvDataDict.Language.English;
			// Must come before ProcessPrinters, otherwise the output has no handler and GetReport
			// has no buffer.
			sur.WriteToBuffer();
			// Set before processing because the alert log rows are keyed on it.
			sur.iScheduleID = sch.Id;

			sur.ProcessPrinters();

			string sMsg = sur.GetReport();

			if (sch.EmailTo == null) return;
			using (PsvDatabase pdb = EditionOption.Current.GetPsvDatabase())
			{
				UserData user = sur.UserId2UserData(pdb, sch.EmailTo.Value);
				if (user == null || string.IsNullOrEmpty(user.Email)) return;

				sur.SendEmail(pdb, user, sMsg);
			}
		}

		/// <summary>
		/// Returns the ID of the matching log row with the highest repeat count, or 0 when there is
		/// none or the query fails; when found, dtLogFirst is the requested date and iRepeat the
		/// stored count.
		/// </summary>
		int GetLog(string sSN, int iSupplyType, int iUserID, DateTime dtDataFirst,
			out DateTime? dtLogFirst, out int? iRepeat)
		{
			int iLogID = 0;
			iRepeat = 0;
			dtLogFirst = null;
			try
			{
				using (PsvDatabase pdb = opt.GetPsvDatabase())
				{
					if (pdb.DotSql.Select.Top(1).Fld("ID").CM.Fld("Repeated").From.Tbl(sDbTable).Where.Fld("ScheduleID").EQ.Val(iScheduleID).And.
						Fld("SerialNum").EQ.Val(sSN).And.Fld("SupplyType").EQ.Val(iSupplyType).And.Fld("UserID").EQ.Val(iUserID).And.
						Fld("FirstData").EQ.Val(dtDataFirst).OrderBy.Fld("Repeated").Desc.Read())
					{
						iLogID = pdb.ReadInt0("ID");
						iRepeat = pdb.ReadInt0("Repeated");
						dtLogFirst = dtDataFirst;
					}
				}
			}
			catch (Exception) { }
			return iLogID;
		}

		/// <summary>
		/// Next ID is one more than the current maximum in the table; the reader is closed in all
		/// cases, including the early returns.
		/// </summary>
		public static int GetNextId(PsvDatabase pdb, string sTableName)
		{
			try
			{
				pdb.GetReader("select max(ID) as MaxID from [" + sTableName + "]");
				if (pdb.Read()) return pdb.ReadInt0("MaxID") + 1;
				return 1;
			}
			finally { pdb.CloseReader(); }
		}

		/// <summary>
		/// Writes a new alert row with the current time as EmailSent and a repeat count of 0;
		/// errors are written to the output and not thrown.
		/// </summary>
		void InsertLog(string sSN, int iSupplyType, int iUserID, DateTime dtFirst, int? iEstValueNow, DateTime? dtEstValueZero)
		{
			try
			{
				using (PsvDatabase pdb2 = opt.GetPsvDatabase())
				{
					int iNextID = GetNextId(pdb2, sDbTable);
					pdb2.DotSql.Insert.Tbl(sDbTable).LP.Fld("ID").CM.Fld("ScheduleID").CM.Fld("SerialNum").CM.Fld("SupplyType").CM.
						Fld("UserID").CM.Fld("FirstData").CM.Fld("EstValNow").CM.Fld("EstZero").CM.
						Fld("EmailSent").CM.Fld("Repeated").RP.Values.LP.
						Val(iNextID).CM.Val(iScheduleID).CM.Val(sSN).CM.Val(iSupplyType).CM.Val(iUserID).CM.Val(dtFirst).CM.Val(iEstValueNow).CM.Val(dtEstValueZero).CM.Val(DateTime.Now).CM.Val(0).RP.Exec();
				}
			}
			catch (Exception e) { w("<br>Error insering log: " + e.Message); }
		}

		/// <summary>
		/// Marks an existing alert row as sent again now with the given repeat count; errors are
		/// written to the output.
		/// </summary>
		void UpdateLog(int iLogID, int iRepeat)
		{
			try
			{
				using (PsvDatabase pdb2 = opt.GetPsvDatabase())
				{
					pdb2.DotSql.Update.Tbl(sDbTable).Set.Fld("EmailSent").EQ.Val(DateTime.Now).CM.Fld("Repeated").EQ.Val(iRepeat).Where.Fld("ID").EQ.Val(iLogID).Exec();
				}
			}
			catch (Exception e) { w("<br>Error updaging log: " + e.Message); }
		}

		/// <summary>
		/// Keeps only the characters of a list of printer IDs.
		/// </summary>
		static string SafeIdList(string s)
		{
			// The result is inserted as raw SQL after IN, so everything except digits, commas,
			// parentheses and spaces is dropped, e.g. "(1, 2;x)" becomes "(1, 2)".
			StringBuilder sbIds = new StringBuilder(s.Length);
			foreach (char c in s)
			{
				if ((c >= '0' && c <= '9') || c == ',' || c == '(' || c == ')' || c == ' ') sbIds.Append(c);
			}
			return sbIds.ToString();
		}

		/// <summary>
		/// For latest log entry of each printer with stats found return instance of class PrinterSupplies.
		/// </summary>
		public IEnumerable<PrinterSupplies> EnumPrinterSupplies()
		{
			// Serial numbers already returned; the query is sorted by latest log time, so each
			// printer appears once with its newest row.
			Dictionary<string, PrinterSupplies> dSN2PS = new Dictionary<string, PrinterSupplies>();
			using (PsvDatabase pdb = opt.GetPsvDatabase())
			{
				DotSqlBuilder dsb = pdb.DotSql.Select.Fld("Printer", "Model").CM.Fld("Printer", "SerialNum").CM.
					Fld("Printer", "AgentID").CM.Fld("PrinterLog", "Received").CM.Fld("Agent", "UserID").
					From.Tbl("Printer").LeftJoin.Tbl("PrinterLog").On.Fld("Printer", "LastestLogID").
					EQ.Fld("PrinterLog", "ID").LeftJoin.Tbl("Agent").On.Fld("Printer", "AgentID").
					EQ.Fld("Agent", "ID");
				// "(all)" means no model filter.
				if (sSelectedModel != "(all)")
				{
					dsb.Util.AndWhere().Fld("Printer", "Model").EQ.Val(sSelectedModel);
				}

				if (!string.IsNullOrEmpty(strPrinterList))
				{
					dsb.Util.AndWhere().Fld("Printer", "ID").In.AddSql(SafeIdList(strPrinterList));
				}
				dsb.OrderBy.Fld("PrinterLog", "Received").Desc.CM.Fld("Printer", "Model").Desc.CM.Fld("SerialNum").
					Desc.GetReader();
				string sSql = dsb.Sql;

				// A second connection is needed because the first one is still reading printer
				// rows while the logs and users are loaded.
				using (PsvDatabase pdb2 = opt.GetPsvDatabase())
				{
					while (pdb.Read())
					{
						string sSerialNumber = pdb.ReadStrN("SerialNum");
						string sModel = pdb.ReadStrN("Model");
						// For models matching this string any change of a value ends the run, not
						// only a drop.
						bool bDetectAnyChange = sModel.Contains("KX-MB3030");

						// Serial numbers containing '@' are skipped.
						if (sSerialNumber.IndexOf("@") < 0 && !dSN2PS.ContainsKey(sSerialNumber))
						{
							PrinterSupplies ps = ProcessLogs(pdb2, sSerialNumber, false, bDetectAnyChange);
							ps.sModel = sModel;
							int iUserID = pdb.ReadInt0("UserID");
							ps.user = this.UserId2UserData(pdb2, iUserID);
							ps.dtReceived = pdb.ReadDtn("Received");
							dSN2PS[sSerialNumber] = ps;
							// Lazy iterator: both connections stay open while the caller loops and
							// are closed when the loop ends or stops early.
							yield return ps;
						}
					}
				}
			}
		}

		/// <summary>
		/// Reads the log rows of one printer and collects the supply values, optionally
		/// writing them as a detailed table.
		/// </summary>
		public PrinterSupplies ProcessLogs(PsvDatabase pdb, string sSN, bool bShowDetails, bool bDetectAnyChange)
		{
			// The details table lists only rows where a supply value changed.
			if (bShowDetails)
			{
				w("<p>Printer Serial Number: " + HttpUtility.HtmlEncode(sSN));
				w("<p><table bgcolor=silver cellspacing=1 border=0><tr bgcolor=#f0f0f0>");
				w("<th>Pages<th>Type<th>Received<th>%<th>Count<th>Limit<th>Status</tr>");
			}

			PrinterSupplies ps = new PrinterSupplies();
			ps.sSN = sSN;

			DotSqlBuilder dsb = pdb.DotSql.Select.All.From.Tbl("PrinterLog").Where.Fld("SerialNumber").EQ.Val(sSN);
			if (!string.IsNullOrEmpty(strPrinterList))
			{
				dsb.And.Fld("PrinterID").In.AddSql(SafeIdList(strPrinterList));
			}
			// Newest logs come first, so the walk goes back in time from the current state.
			dsb.OrderBy.Fld("Received").Desc.GetReader();

			while (pdb.Read())
			{
				DateTime dtnReceived = pdb.ReadDt("Received");

				int? inPagesTotal = pdb.ReadIntN("PagesTotal");

				if (string.IsNullOrEmpty(ps.sModel))
				{
					ps.sModel = pdb.ReadStrN("Model");
				}

				// Stays true only when every supply is already done, which ends the walk early.
				bool bAllDone = true;


				for (int iSupplyType = 0; iSupplyType < asSupplyType.Length; iSupplyType++)
				{
					string sFldCount = aFldsCount[iSupplyType];

					DtVals dvs;
					if (ps.supl2dtvals.ContainsKey(iSupplyType))
					{
						dvs = ps.supl2dtvals[iSupplyType];
						if (dvs.bDone) continue;
					}
					else
					{
						dvs = new DtVals(iSupplyType);
						ps.supl2dtvals[iSupplyType] = dvs;
					}

					int? value = null;
					int? inCount = null;
					int? inLimit = null;


					if (iSupplyType < 4)
					{
						value = pdb.ReadIntN(sFldCount);
					}
					else
					{
						inCount = pdb.ReadIntN(sFldCount);
						inLimit = pdb.ReadIntN(aFldsLimit[iSupplyType]);
						// Drums, belt and fuser get the percent left, e.g. limit 1000 and count
						// 250 give (750 * 100) / 1000 = 75.
						if (inCount != null && inLimit != null)
						{
							if (inLimit != 0 || inLimit == null)
								value = ((inLimit - inCount) * 100) / inLimit;
						}
					}

					if (value != null)
					{

						// Same value as the oldest reading so far: the run's start date moves back
						// to this older row.
						if (dvs.first != null && dvs.first.val == value.Value)
						{
							dvs.first.dt = dtnReceived;
						}
						else
						{
							// Going back in time the value should rise or stay; a lower older
							// value means the supply was replaced after that row, so this row and
							// all older ones are ignored.
							if (dvs.first != null && value.Value < dvs.first.val) dvs.bDone = true;
							if (bDetectAnyChange && dvs.first != null)
							{
								if (value.Value != dvs.first.val) dvs.bDone = true;
							}

							if (bShowDetails)
							{
								w("<tr bgcolor=white align=center><td>" + inPagesTotal + "<td>" + aFldNames[iSupplyType] + "<td>" + dtnReceived + "<td>" + value);
								if (iSupplyType >= 4) w("<td>" + inCount + "<td>" + inLimit + "<td>"); else w("");
								if (dvs.bDone) w("Change Detected.");
							}

							if (dvs.bDone) continue;

							dvs.Add(dtnReceived, value.Value);
						}
					}

					// Reached for every supply still in progress, including ones with no value in
					// this row.
					bAllDone = false;
				}

				if (bAllDone) break;
			}

			// After the walk each supply gets its estimates and is checked against the filters,
			// which sets bMatch.
			foreach (DtVals dvs in ps.supl2dtvals.Values)
			{
				dvs.dtnZero = EstimatedDtZero(dvs);
				if (dvs.dtnZero != null)
				{
					// Whole days from now, truncated; negative when the estimated date has passed.
					dvs.inDaysToZero = (int)dvs.dtnZero.Value.Subtract(DateTime.Now).TotalDays;
				}
				dvs.inValNow = EstimatedValNow(dvs);
				// With a single reading there is no trend, so the newest value is used as today's
				// value.
				if (dvs.inValNow == null && dvs.last != null)
				{
					dvs.inValNow = dvs.last.val;
				}
				FilterItem(dvs);
			}

			if (bShowDetails) w("</table><p>");
			return ps;
		}

		public event wDelegate wEvent;

		/// <summary>
		/// Output goes to every handler attached to wEvent; with none, text is dropped.
		/// </summary>
		private void w(string s)
		{
			if (wEvent != null) wEvent(s);
		}

		/// <summary>
		/// Localized string for a key in the report's language.
		/// </summary>
		string SN(DDK iKey)
		{
			return PsvDataDict.StringName((int)iKey, (int)iLang);
		}

		StringBuilder sb1;

		void wsb1(string s)
		{
			sb1.Append(s);
		}

		/// <summary>
		/// Adds a handler that appends all output to a new buffer returned by GetReport.
		/// </summary>
		public void WriteToBuffer()
		{
			sb1 = new StringBuilder(10000);
			this.wEvent += new wDelegate(wsb1);
		}

		public string GetReport()
		{
			return sb1.ToString();
		}



		/// <summary>
		/// Linear extrapolation of the run to 0%: the time from last to zero is the run length
		/// times last.val over the drop, e.g. 80% on day 0 and 60% on day 10 give 10 * 60 / 20 = 30
		/// days, so zero on day 40; null without two different values.
		/// </summary>
		DateTime? EstimatedDtZero(DtVals dvs)
		{
			if (dvs.first == null || dvs.last == null || object.ReferenceEquals(dvs.first, dvs.last) || dvs.first.val == dvs.last.val)
				return null;

			TimeSpan span2 = dvs.last.dt.Subtract(dvs.first.dt);
			TimeSpan span3 = new TimeSpan((span2.Ticks * dvs.last.val / (dvs.first.val - dvs.last.val)));

			return dvs.last.dt + span3;
		}

		/// <summary>
		/// Linear estimate of today's value from the first and last readings; the denominator
		/// equals the run length, e.g. 80% on day 0, 60% on day 10 and now day 15 give (60 * 15 -
		/// 80 * 5) / 10 = 50.
		/// </summary>
		int? EstimatedValNow(DtVals dvs)
		{
			if (dvs.first == null || dvs.last == null || object.ReferenceEquals(dvs.first, dvs.last))
				return null;

			DateTime dt = DateTime.Now;

			TimeSpan span1 = dt.Subtract(dvs.first.dt);
			TimeSpan span2 = dt.Subtract(dvs.last.dt);
			long lDenominator = span1.Ticks - span2.Ticks;
			long lEstValNow = (dvs.last.val * span1.Ticks - dvs.first.val * span2.Ticks) / lDenominator;

			return (int)lEstValNow;
		}



		public void wFlush()
		{
			// Outside a web request, and after the client has left, nothing is flushed.
			if (HttpContext.Current == null || !HttpContext.Current.Response.IsClientConnected) return;

			HttpContext.Current.Response.Flush();
		}



		public bool IsClientConnected()
		{
			// Outside a web request the client counts as connected, so scheduled runs go through
			// every printer.
			return HttpContext.Current == null || HttpContext.Current.Response.IsClientConnected;
		}

		Dictionary<int, UserData> dUserId2UserData;
		/// <summary>
		/// Caches users by ID, including a null for an unknown ID, so each user is queried at most
		/// once per report.
		/// </summary>
		private UserData UserId2UserData(PsvDatabase pdb2, int iUserID)
		{
			if(dUserId2UserData == null)
				dUserId2UserData = new Dictionary<int,UserData>();

			if (dUserId2UserData.ContainsKey(iUserID))
				return dUserId2UserData[iUserID];

			UserData ud = null;
			pdb2.DotSql.
				Select.All.From.Tbl("User").
				Where.Fld("ID").EQ.Int(iUserID).
				GetReader();
			if (pdb2.Read())
			{
				ud = new UserData();
				ud.ID = pdb2.ReadInt0("ID");
				ud.ResellerID = pdb2.ReadIntN("ResellerID");
				ud.Registered = pdb2.ReadDt("Registered");

				string sEncEmail = pdb2.ReadStrE("EmailAddressEnc");
				// A stored value of three asterisks is treated as no address.
				if (sEncEmail == "***") sEncEmail = null;
				if (!string.IsNullOrEmpty(sEncEmail))
				{
					CryptoDES cryptoDES = new CryptoDES();
					ud.Email = cryptoDES.DES_B64_Dec(sEncEmail);
				}
			}

			dUserId2UserData[iUserID] = ud;
			return ud;
		}

		#region Printers

		public void ProcessPrinters()
		{
			// Any other format value produces no output.
			switch (this.sFormat)
			{
				case "HTML": ProcessPrintersHtml1(); break;
				case "XML": ProcessPrintersXmlWriter(); break;
				case "CSV": ProcessPrintersCsv(); break;
			}
		}

		/// <summary>
		/// Returns true when the supply is excluded; every active filter must pass, and only then
		/// is bMatch set.
		/// </summary>
		public bool FilterItem(DtVals dvs)
		{
			if (iMaxDaysTo0 != null)
			{
				if (dvs.inDaysToZero == null || dvs.inDaysToZero > iMaxDaysTo0)
					return true;
			}

			if (iMaxValNow != null)
			{
				if (dvs.inValNow == null || dvs.inValNow > iMaxValNow)
					return true;
			}

			if (iLastData != null)
			{
				// Excludes supplies whose newest reading is too old, e.g. newest on the 1st,
				// LastData 7 and today the 9th gives the 8th, which is before the 9th, so
				// excluded.
				if (dvs.last == null || dvs.last.dt.Date.AddDays(iLastData.Value) < DateTime.Now.Date) return true;
			}

			dvs.bMatch = true;

			return false;
		}

		public void ShowSupplies(PrinterSupplies ps)
		{
			// Renders one printer's marked supplies as a table with the current time as the
			// reference for "days ago".
			FormatSupplies fc = new FormatSupplies(this);
			fc.now = DateTime.Now;
			w(fc.ShowSupplies(ps));
		}

		/// <summary>
		/// Writes the matching supplies of each printer as HTML tables for viewing, printing or copying
		/// to clipboard, and sends the e-mail alerts if any are enabled.
		/// </summary>
		public void ProcessPrintersHtml1()
		{
			if (sSelectedModel != "(all)")
			{
				w("<h3>" + SN(DDK.Model) + ": " + HttpUtility.HtmlEncode(sSelectedModel) + "</h3>");
			}

			// This time is used both for the "days ago" values and in the closing summary line.
			DateTime dtnStart = DateTime.Now;

			w("<p>");

			this.wFlush();

			DateTime dtnNow = DateTime.Now;

			int iPrinters = 0;

			FormatSupplies fc = new FormatSupplies(this);
			fc.now = dtnStart;

			// Any alert option turns on alert collection and sending.
			bool bAnyEmailAlerts = bAlertsResellers || bAlertsCustomers || bAlertsAdmins;

			foreach (PrinterSupplies ps in EnumPrinterSupplies())
			{
				iPrinters++;
				// The table is written before PrepareEmails because PrepareEmails clears the same
				// builder's buffer.
				w(fc.ShowSupplies(ps));

				if (bAnyEmailAlerts)
				{
					PrepareEmails(fc, ps);
				}

				// If the client disconnects the method returns at once, so no alerts are sent and
				// no totals are written.
				if (!IsClientConnected()) return;
				this.wFlush();
			}

			if (bAnyEmailAlerts)
			{
				SendEmails();
			}

			DateTime dtnEnd = DateTime.Now;
			TimeSpan tsDiff = dtnEnd.Subtract(dtnNow);
			w("<p>" + SN(DDK.Total) + ": " + iPrinters + " " + SN(DDK.Printers));
			w("<p>" + SN(DDK.Server) + " " + SN(DDK.Current_Time) + ": " + dtnStart);
		}

		/// <summary>
		/// Builds the whole XML document in memory with one item element per supply that passes the
		/// filters, and writes it at the end.
		/// </summary>
		public void ProcessPrintersXmlDom()
		{
			XmlDocument xd = new XmlDocument();
			xd.LoadXml("<SuppliesUsageReport/>");
			xd.DocumentElement.SetAttribute("CurrentDT", DateTime.Now.ToString());

			foreach (PrinterSupplies ps in EnumPrinterSupplies())
			{
				foreach (DtVals dvs in ps.supl2dtvals.Values)
				{
					if (!FilterItem(dvs))
					{
						XmlElement elem = xd.CreateElement("item");
						xd.DocumentElement.AppendChild(elem);

						elem.SetAttribute("SerialNumber", ps.sSN);
						elem.SetAttribute("Model", ps.sModel);
						elem.SetAttribute("SuppliesType", asSupplyType[dvs.iSupplyType]);

						if (dvs.first != null)
						{
							elem.SetAttribute("FirstDT", dvs.first.dt.ToString());
							elem.SetAttribute("FirstVal", dvs.first.val.ToString());
						}

						if (dvs.last != null)
						{
							elem.SetAttribute("LastDT", dvs.last.dt.ToString());
							elem.SetAttribute("LastVal", dvs.last.val.ToString());
						}

						if (dvs.dtnZero != null) elem.SetAttribute("EmptyDT", dvs.dtnZero.ToString());
						if (dvs.inDaysToZero != null) elem.SetAttribute("DaysToEmpty", dvs.inDaysToZero.ToString());
					}
				}

				if (!IsClientConnected()) return;
			}

			w(xd.OuterXml);
		}

		private string NoNeg(int? i)
		{
			// A null or negative value is written as "0".
			return i > 0 ? i.ToString() : "0";
		}

		/// <summary>
		/// Similar to ProcessPrintersXmlDom, but writes the supplies grouped by printer
		/// directly to the response.
		/// </summary>
		public void ProcessPrintersXmlWriter()
		{
			// Writes straight to the current HTTP response, so it needs a web request.
			XmlTextWriter xtw = new XmlTextWriter(HttpContext.Current.Response.Output);
			xtw.WriteStartDocument();
			xtw.WriteStartElement("SuppliesUsageReport");
			xtw.WriteAttributeString("NowDT", DateTime.Now.ToString());

			foreach (PrinterSupplies ps in EnumPrinterSupplies())
			{
				bool bPrinterElementStarted = false;
				foreach (DtVals dvs in ps.supl2dtvals.Values)
				{
					if (!FilterItem(dvs))
					{
						// A Printer element is opened only when at least one supply passes, and
						// closed after its supplies.
						if (!bPrinterElementStarted)
						{
							xtw.WriteStartElement("Printer");
							xtw.WriteAttributeString("SerialNumber", ps.sSN);
							xtw.WriteAttributeString("Model", ps.sModel);
							bPrinterElementStarted = true;
						}

						xtw.WriteStartElement("Supply");
						xtw.WriteAttributeString("Type", asSupplyType[dvs.iSupplyType]);

						if (dvs.first != null)
						{
							xtw.WriteAttributeString("FirstDT", dvs.first.dt.ToString());
							xtw.WriteAttributeString("FirstVal", NoNeg(dvs.first.val));
						}

						if (dvs.last != null)
						{
							xtw.WriteAttributeString("LastDT", dvs.last.dt.ToString());
							xtw.WriteAttributeString("LastVal", NoNeg(dvs.last.val));
						}

						if (dvs.inValNow != null)
							xtw.WriteAttributeString("EstValNow", NoNeg(dvs.inValNow));

						if (dvs.dtnZero != null)
							xtw.WriteAttributeString("EstEmptyDT", dvs.dtnZero.ToString());

						if (dvs.inDaysToZero != null)
							xtw.WriteAttributeString("DaysToEmpty", NoNeg(dvs.inDaysToZero));

						xtw.WriteEndElement();
					}
				}
				if (bPrinterElementStarted) xtw.WriteEndElement();

				if (!IsClientConnected()) return;
			}
			xtw.WriteEndElement();
			xtw.WriteEndDocument();
		}

		/// <summary>
		/// Writes a header and one line per supply that passes the filters and has both readings;
		/// fields are written as they are.
		/// </summary>
		public void ProcessPrintersCsv()
		{
			w("SerialNumber,Model,SuppliesType,FirstDT,FirstVal,LastDT,LastVal,EmptyDT,DaysToEmpty\r\n");

			foreach (PrinterSupplies ps in EnumPrinterSupplies())
			{
				foreach (DtVals dvs in ps.supl2dtvals.Values)
				{
					if (!FilterItem(dvs) && dvs.first != null && dvs.last != null)
					{
						w(ps.sSN + "," + ps.sModel + "," + asSupplyType[dvs.iSupplyType] + "," + dvs.first.dt + "," + dvs.first.val + "," + dvs.last.dt + "," + dvs.last.val + "," + (dvs.dtnZero != null ? dvs.dtnZero.ToString() : "") + "," + (dvs.inDaysToZero != null ? dvs.inDaysToZero.ToString() : "") + ",\r\n");
					}
				}

				if (!IsClientConnected()) break;
			}
		}

		/// <summary>
		/// Builds the HTML tables for the report and the alerts in its own buffer; because
		/// bSeparatePrinters is always true here, each printer gets its own table with a header
		/// block.
		/// </summary>
		class FormatSupplies
		{
			bool bTableStarted = false;
			int iCountRows;
			public DateTime now;
			/// <summary>
			/// Rows per table, used only when printers share a table.
			/// </summary>
			public int iTableSize = 20;
			System.Text.StringBuilder sb = new StringBuilder(2000);
			private bool bSeparatePrinters = true;
			private SuppliesUsageReport sur;

			public FormatSupplies(SuppliesUsageReport sur)
			{
				this.sur = sur;
			}

			public string SN(DDK eKey)
			{
				return this.sur.SN(eKey);
			}

			void wb(string s)
			{
				sb.Append(s);
			}

			/// <summary>
			/// Clears the text only; the table state is reset by EndHtmlTableB.
			/// </summary>
			public void Reset()
			{
				sb.Length = 0;
			}

			/// <summary>
			/// Returns the complete tables for one printer, discarding anything left in the buffer
			/// before.
			/// </summary>
			public string ShowSupplies(PrinterSupplies ps)
			{
				Reset();
				ShowSuppliesB(ps);
				return sb.ToString();
			}

			/// <summary>
			/// Writes the printer details and the two header rows; the columns shown depend on the
			/// first/last and SKU options.
			/// </summary>
			void AddHeader(PrinterSupplies ps)
			{
				wb("<p><table border=0 cellspacing=1 cellpadding=3 bgcolor=silver>");
				if (bSeparatePrinters)
				{
					wb("<tr bgcolor=white><td align=right>" + SN(DDK.Printer_Serial_Number) + ":<td colspan=11>");
					if (sur.bShowSNlink)
						wb("<a href='SuppliesUsage.aspx?SN=" + HttpUtility.HtmlEncode(HttpUtility.UrlEncode(ps.sSN)) + "'>" + HttpUtility.HtmlEncode(ps.sSN) + "</a>");
					else
						wb(HttpUtility.HtmlEncode(ps.sSN));
					wb("<tr bgcolor=white><td align=right>" + SN(DDK.Model) + ":<td colspan=11>" + HttpUtility.HtmlEncode(ps.sModel));
					if (sur.bShowUser && ps.user != null)
					{
						wb("<tr bgcolor=white><td align=right>" + SN(DDK.User) + ":<td colspan=11>" + SN(DDK.Id) + ":" + ps.user.ID + "; " + SN(DDK.Registered) + ":" + ps.user.Registered);
						if (ps.user.ResellerID != null)
						{
							wb("<tr bgcolor=white><td align=right>" + this.sur.opt.GroupManagerLabel + ":<td colspan=11>" + ps.user.ResellerID);
						}
					}
					wb("<tr bgcolor=white><td align=right>" + SN(DDK.Latest_Data) + ":<td colspan=11>" + ps.dtReceived);
				}
				wb("<tr align=center bgcolor=#f0f0f0>");
				if (!bSeparatePrinters)
					wb("<th>" + SN(DDK.Printer_Serial_Number) + "<th>" + SN(DDK.Model));
				wb("<th rowspan=2>" + SN(DDK.Supplies_Type));
				if (sur.bShowFirstLast)
					wb("<th colspan=2>" + SN(DDK.First) + "<th colspan=2>" + SN(DDK.Last));
				wb("<th colspan=2>" + SN(DDK.Estimated) + " " + SN(DDK.Now) + "<th colspan=2>" + SN(DDK.Estimated) + " 0%");
				if (sur.bShowCodes) wb("<th rowspan=2>SKU");
				wb("<tr align=center bgcolor=#f0f0f0>");
				if (sur.bShowFirstLast)
					wb("<th>" + SN(DDK.Date) + "<th>" + SN(DDK.Value) + "<th>" + SN(DDK.Date) + "<th>" + SN(DDK.Value));
				wb("<th>" + SN(DDK.Value) + "<th width=100>" + SN(DDK.Chart) + "<th>" + SN(DDK.Days) + " " + SN(DDK.To) + "<th>" + SN(DDK.Date));

				bTableStarted = true;
			}

			/// <summary>
			/// Writes one row for a supply, opening the table first if needed.
			/// </summary>
			public void AddSupply(PrinterSupplies ps, int iSupply, DtVals dvs)
			{
				bool bMB3030 = false;
				// For models matching this string, percentages are not shown; the value column
				// shows a state word and no bar or days are drawn.
				bMB3030 = bMB3030 || ps.sModel.Contains("KX-MB3030");

				const int iNoTape = 0;

				string sName = sur.aFldNames[iSupply];

				if (!bTableStarted) AddHeader(ps);

				wb("<tr bgcolor=" + aBgColor[iSupply] + " align=center>");
				if (!bSeparatePrinters)
					wb("<td><a href='SuppliesUsage.aspx?SN=" + HttpUtility.HtmlEncode(HttpUtility.UrlEncode(ps.sSN)) + "'>" + HttpUtility.HtmlEncode(ps.sSN) + "</a><td>" + HttpUtility.HtmlEncode(ps.sModel));
				wb("<td>" + sName);

				if (sur.bShowFirstLast)
				{
					if (!bMB3030)
					{
						if (dvs.first != null)
							wb("<td><span title='" + (int)now.Subtract(dvs.first.dt.Date).TotalDays + " " + SN(DDK.Days) + " " + SN(DDK.ago) + "'>" + dvs.first.dt.ToShortDateString() + "</span><td>" + (dvs.first.val > 0 ? dvs.first.val : 0) + "%");
						else
							wb("");

						if (dvs.last != null)
							wb("<td><span title='" + (int)now.Subtract(dvs.last.dt.Date).TotalDays + " " + SN(DDK.Days) + " " + SN(DDK.ago) + "'>" + dvs.last.dt.ToShortDateString() + "<td>" + (dvs.last.val > 0 ? dvs.last.val : 0) + "%");
						else
							wb("");

					}
					else
					{
						if (dvs.first != null)
							wb("<td><span title='" + (int)now.Subtract(dvs.first.dt.Date).TotalDays + " " + SN(DDK.Days) + " " + SN(DDK.ago) + "'>" + dvs.first.dt.ToShortDateString() + "</span><td>&nbsp;</td>");
						else
							wb("");

						if (dvs.last != null)
							wb("<td><span title='" + (int)now.Subtract(dvs.last.dt.Date).TotalDays + " " + SN(DDK.Days) + " " + SN(DDK.ago) + "'>" + dvs.last.dt.ToShortDateString() + "<td>&nbsp;</td>");
						else
							wb("");
					}
				}
				if (dvs.inValNow != null)
				{
					int iValue = dvs.inValNow > 0 ? dvs.inValNow.Value : 0;

					if (!bMB3030)
						wb("<td><b>" + iValue + "</b>%<td align=left bgcolor=white>");
					else
					{
						// The state depends only on whether the estimate is zero: index 3 shows
						// "Exists", other supplies "Usable", and zero shows "Not Usable".
						string sValue = iSupply == 3 ? dvs.inValNow != iNoTape ? "Exists" : "Not Usable" : dvs.inValNow != iNoTape ? "Usable" : "Not Usable";
						wb("<td><b>" + sValue + "</b><td align=left");
					}

					string sTitle = "title='" + sName + ": " + iValue + "%'";
					// Bar width in pixels equals the percent; at 0% a red marker is shown instead.
					if (iValue > 0)
					{
						
						if (!bMB3030)
						{
							if(sur.bShowImgBars)
								wb("<img src='img/3dbar_" + aImg[iSupply] + ".gif' height='15' width='" + iValue + "' " + sTitle + ">");
							else
								wb("<div "+sTitle+" style='background-color:" + aColor[iSupply] + "; width:" + iValue + "px; height:15px;overflow:hidden'></div>");

						}
						else
							wb("");
					}
					else
						wb("<span style='color:red; font-weight:bold' "+sTitle+">!!!</span>");
				}
				else
					wb("");



				if (dvs.inDaysToZero != null && !bMB3030)
				{
					// Fewer than 30 days is shown in bold, and zero or fewer days shows the
					// overdue text.
					wb("<td>" + (dvs.inDaysToZero < 30 ? "<b>" : "") + (dvs.inDaysToZero > 0 ? dvs.inDaysToZero.ToString() : SN(DDK.Overdue)));
					wb("<td>" + dvs.dtnZero.Value.ToShortDateString());
				}
				else
					wb("");
				if (sur.bShowCodes && SuppliesCodes.Supported)
				{
					wb("<td>");
					// Supply codes are matched with the English supply name and the model name
					// with the prefix string removed.
					string sFldName = SuppliesUsageReport.aFldNamesEnglish[iSupply];
					int iActive = 0;
					string sModel = ps.sModel.Replace("VELROTRO ", "");
					foreach (SuppliesCodes.Item item in SuppliesCodes.MatchingItems(sModel, sFldName))
					{
						if (iActive > 0) wb(", ");
						iActive++;
						if (item.sURL != null)
						{
							wb("<a target='_blank' href='" + item.sURL + "'>");
						}
						// Apostrophes are replaced so the name cannot end the single-quoted title
						// attribute.
						string sComments = item.sName.Replace("'", " ");
						wb("<span title='" + sComments + "'>" + item.sCode + "</span>");
						if (item.sURL != null)
						{
							wb("</a>");
						}
					}
				}

				wb("");

				iCountRows++;

				// When printers share tables, a table is closed after iTableSize rows and the next
				// row opens a new one.
				if (!bSeparatePrinters && iCountRows >= iTableSize)
					this.EndHtmlTableB();
			}

			/// <summary>
			/// Closes the open table and returns the whole buffer.
			/// </summary>
			public string GetTable()
			{
				EndHtmlTableB();
				return sb.ToString();
			}

			void ShowSuppliesB(PrinterSupplies ps)
			{
				for (int iSupply = 0; iSupply < aFldsCount.Length; iSupply++)
				{
					if (ps.supl2dtvals.ContainsKey(iSupply))
					{
						DtVals dvs = ps.supl2dtvals[iSupply];

						if (dvs.bMatch)
						{
							AddSupply(ps, iSupply, dvs);
						}
					}
				}

				if (bSeparatePrinters) EndHtmlTableB();
			}

			/// <summary>
			/// Does nothing if no table is open; otherwise closes it and resets the row count.
			/// </summary>
			private void EndHtmlTableB()
			{
				if (!bTableStarted) return;
				wb("</table><p>");
				bTableStarted = false;
				iCountRows = 0;
			}
		}

		#endregion

	}
}
