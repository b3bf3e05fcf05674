/*
 * Builds a tab-separated snapshot of printer tables, variable values, variable logs, the action
 * log and two log files from a start date, gzip-compresses it, optionally signs an encoded copy,
 * and delivers it by email, by HTTP POST, or both. SendDataAsNeeded is the static entry point: it
 * reads schedule settings from PsvConfig, decides whether a send is due and whether an earlier
 * worker thread is still running, then starts a background thread on PrepareAndSendData for a
 * fresh instance. That thread opens the database into pdbx, which every export method reads
 * through, calls ExportReportData, sends, and saves dtStart as the last send time so the next
 * window starts there. The static thread fields act as a single-run guard shared across calls.
 */
using System;
using System.Data.Common;
using System.Threading;
using System.Text;
using System.IO;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Net;
using PSVCore;
using PSVCore.Util;
using PSVCore.Web;


namespace OBTAVEL.Common.Data
{
public class MpsDataExport : PsvCoreBase
{
	public const string BRAVERIA_MPS_Email = "mps-supplies@customer.example";
	public bool testExport;
	/// <summary>
	/// Checked by wTestLog and on every 1000th VarLog row; when set, the export stops by throwing
	/// an ApplicationException.
	/// </summary>
	public bool canceling;
	public PsvDatabase pdbx;
	public DateTime dtFrom;
	public string emailTo;
	/// <summary>
	/// Taken when the instance is created; it is the upper end of the exported window in file
	/// names, email text and the saved LastSend value.
	/// </summary>
	public DateTime dtStart = DateTime.Now;
	/// <summary>
	/// Shared by all instances: a non-null threadRun means an export is in flight, and
	/// dtThreadStarted lets SendDataAsNeeded abort one that has run for 60 minutes or more.
	/// </summary>
	private static Thread threadRun = null;
	private static DateTime? dtThreadStarted = null;
	private static DateTime dtNow = DateTime.Now;

	/// <summary>
	/// Numeric PsvConfig setting keys read by the scheduler and sender; MPS_DS is also passed as
	/// the ActionLog action id.
	/// </summary>
	public class LKey
	{
		public const int MPS_DS = 9007;
		public const int IntervalHours = 9012;
		public const int LastSend = 9013;
		public const int SendToEmail = 9014;
		public const int StartTime = 9015;
		public const int AccessKey = 9053;
		public const int ImportedDataTom = 9054;
		public const int SendToWeb = 9056;
	}

	/// <summary>
	/// Sections are appended in a fixed order to one buffer, each opening with a '===' header, so a
	/// reader can split them apart. Only the group and VarKey sections are wrapped in TryCatch. The
	/// 5,000,000-character initial capacity only avoids repeated buffer growth.
	/// </summary>
	public string ExportDataTsv()
	{
		StringBuilder sb = new StringBuilder(5000000);
		ExportTableToTsv(sb, tablePrinter, null, dtFrom);
		if (testExport) wTestLog("Printers");
		TryCatch(delegate ()
		{
			ExportPrinterGroupTsv(sb, dtFrom);
		});
		if (testExport) wTestLog("Groups");
		TryCatch(delegate ()
		{
			ExportVarKeyTsv(sb, dtFrom);
		});
		if (testExport) wTestLog("VarKeys");
		ExportVarValTsv(sb, dtFrom);
		if (testExport) wTestLog("VarVal");
		ExportVarLogTsv(sb, dtFrom);
		if (testExport) wTestLog("VarLog");
		ExportTableToTsv(sb, "ActionLog", "Started", dtFrom);
		if (testExport) wTestLog("ActionLog");
		ExtractFromLogFile(sb, "PSVEngineLog.txt", dtFrom);
		ExtractFromLogFile(sb, "PSVWebLog.txt", dtFrom);
		if (testExport) w("<p>Total Length: " + sb.Length);
		return sb.ToString();
	}

	/// <summary>
	/// Copies a log file from the first line whose first 20 characters parse as a date at or after
	/// dtFrom; every later line is copied too, with or without a timestamp. FileShare.ReadWrite
	/// lets the file be read while the logger still has it open. The section header is written
	/// before the file is opened, so a failure reported through TraceUtil.TryLog leaves a header
	/// with no lines after it.
	/// </summary>
	void ExtractFromLogFile(StringBuilder sb, string filename, DateTime dtFrom)
	{
		TraceUtil.TryLog(delegate ()
		{
			string fpath = PsvConfig.DataDirectory + "\\" + filename;
			sb.AppendLine("===[[["+filename+"]]]===;from:" + DateTimeUtil.DateTimeStr(dtFrom));
			DateTime dt;
			bool bFound = false;
			using (FileStream fs = new FileStream(fpath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
			using (StreamReader sr = new StreamReader(fs))
			{
				 while (!sr.EndOfStream)
				{
					string s = sr.ReadLine();
					// Once bFound is set, no more lines are parsed, so the start point is the
					// first qualifying line in file order.
					if (!bFound && s != null && s.Length >= 20 && DateTime.TryParse(s.Substring(0, 20), out dt) && dt >= dtFrom)
					{
						bFound = true;
					}
					if (bFound)
					{
						sb.AppendLine(s);
					}
				}
			}
		});
	}

	private string GetDataFilename()
	{
		// PSV_from_2007-07-31_08-55-33.data
		return "PSV_from_" + dtFrom.ToString("yyyy-MM-dd_HH-mm-ss") + ".data";
	}

	private string GetMpsDataFilename()
	{
		// MPS_PSV_from_2007-07-31_08-55-33_to_2007-07-31_08-57-21.data
		return "MPS_PSV_from_" + dtFrom.ToString("yyyy-MM-dd_HH-mm-ss") + "_to_" + dtStart.ToString("yyyy-MM-dd_HH-mm-ss") + ".data";
	}

	/// <summary>
	/// One export result: file name, MIME type, gzip bytes in content, and an EHash built over the
	/// encoded bytes when signed.
	/// </summary>
	public class ReportData
	{
		public string filename;
		public string mime_type;
		public byte[] content;
		public EHash eh;

		public byte[] _edata;
		/// <summary>
		/// Encodes content with RdUtil.RdEnc on first access and keeps that result for later reads.
		/// </summary>
		public byte[] edata
		{
			get
			{
				if (_edata == null)
				{
					_edata = RdUtil.RdEnc(content);
				}
				return _edata;
			}
		}
	}
	
	/// <summary>
	/// Runs the full TSV export and gzip-compresses the text. When sign is true the EHash is built
	/// from edata, so the encoding is done here and cached on the returned object.
	/// </summary>
	public ReportData ExportReportData(bool sign)
	{
		string txt = ExportDataTsv();
		ReportData rd = new ReportData();
		rd.filename = GetMpsDataFilename();
		rd.mime_type = data_mime_type;
		rd.content = PSVCore.ZipUtil.GzCompress(txt);
		if (sign)
		{
			rd.eh = new EHash(rd.edata);
		}
		return rd;
	}

	public const string data_mime_type = "application/octet-stream";

	/// <summary>
	/// Selects all rows of the table, restricted to fieldFrom strictly greater than dtFrom when a
	/// field name is given. The header ends with ';Fields:' and no line break; the column-name line
	/// written by ExportTsvFromDatabase completes it.
	/// </summary>
	void ExportTableToTsv(StringBuilder sb, string table, string fieldFrom, DateTime dtFrom)
	{
		DotSqlBuilder dsb = pdbx.DotSql.Select.All.From.Tbl(table);
		if (!string.IsNullOrEmpty(fieldFrom))
		{
			dsb = dsb.Where.Fld(fieldFrom).GT.Val(dtFrom);
		}
		// GetReader leaves the open reader on pdbx, which ExportTsvFromDatabase then walks.
		dsb.GetReader();

		sb.Append("===" + table);
		sb.Append(";From:" + dtFrom.ToString("yyyy-MM-dd HH:mm:ss"));

		sb.Append(";Fields:");
		ExportTsvFromDatabase(pdbx, sb, table);
	}

	/// <summary>
	/// Called between sections: throws when canceling is set, otherwise writes the time elapsed
	/// since dtStart through w.
	/// </summary>
	void wTestLog(string name)
	{
		if (canceling) throw new ApplicationException("Disconnected");
		w("<li>Exported " + name + " time: " + DateTime.Now.Subtract(dtStart));
	}

	const string tablePrinter = "Printer";
	/// <summary>
	/// Writes column names once, before the first row, then one tab-joined line per row. Strings
	/// are escaped only when they contain a tab, backslash first, then tab, CR and LF; a value
	/// a&lt;TAB&gt;b\c becomes a\tb\\c. Dates go through DateTimeUtil.DateTimeStr and all other
	/// types through ToString.
	/// </summary>
	void ExportTsvFromDatabase(PsvDatabase pdb, StringBuilder sb, string table)
	{
		int count = 0;
		DbDataReader rd = pdb.Reader;
		while (pdb.Read())
		{
			if (count == 0)
			{
				for (int i = 0; i < pdb.Reader.FieldCount; i++)
				{
					if (i > 0) sb.Append('\t');
					sb.Append(pdb.Reader.GetName(i));
				}
				sb.AppendLine();
			}

			++count;


			for (int i = 0; i < rd.FieldCount; i++)
			{
				if (i > 0) sb.Append('\t');

				// The separator is already written, so skipping a null leaves an empty cell and
				// keeps later columns in place.
				if (rd.IsDBNull(i)) continue;
				object val = rd.GetValue(i);
				if (val.GetType() == typeof(DBNull)) continue;
				Type ft = rd.GetFieldType(i);
				if (ft == typeof(string))
				{
					string s = (string)val;
					if (s.IndexOf('\t') >= 0)
					{
						s = s.Replace("\\","\\\\")
							.Replace("\t", "\\t")
							.Replace("\r", "\\r")
							.Replace("\n", "\\n");
					}
					sb.Append(s);
				}
				else if (ft == typeof(DateTime))
				{	// translate datetime
					DateTime dt = (DateTime)val;
					sb.Append(DateTimeUtil.DateTimeStr(dt));
				}
				else
				{
					sb.Append(val.ToString());
				}
			}

			sb.AppendLine();
			
			// Only while exporting the Printer table and only when the address dictionary exists,
			// rows whose Model contains the marker are remembered by address for the extra
			// attachments in SendDataEmail.
			if (table == tablePrinter && dMB780Addresses != null){
				string model = pdb.ReadStrE("Model");
				string address = pdb.ReadStrE("Address");
				if (model.IndexOf("MB780") >= 0 && !string.IsNullOrEmpty(address)){
					TraceUtil.LogMessage("MB780 DeviceInfo @ " + address);
					dMB780Addresses[address] = model;
				}
			}


		} // for each row
	}

	/// <summary>
	/// Rows come ordered by DT then P_ID, and the time and printer id are written only when they
	/// differ from the previous row. For example, two rows at the same t10 for printer 5 give
	/// 't10\t5\tkey\tvalue' then '\t\tkey\tvalue'. Null values are skipped; non-empty ones are
	/// trimmed and passed through FormatUtil.EncodeSpecialChars.
	/// </summary>
	void ExportVarValTsv(StringBuilder sb, DateTime dtFrom)
	{
		sb.AppendLine("===VarVal:T10,P,K,V;From:" + dtFrom.ToString("yyyy-MM-dd HH:mm:ss"));
		// export complete varval on Monday, from dtFrom on other days
		bool bMon = DateTime.Now.DayOfWeek == DayOfWeek.Monday;
		DotSqlBuilder dsb = pdbx.DotSql.Select.All.From.Tbl("VarVal");
		if (!bMon)
		{
			dsb = dsb.Where.Fld("DT").GE.Val(dtFrom);
		}
		dsb.OrderBy.Fld("DT").CM.Fld("P_ID").GetReader();
		int ip, ik, t10;
		int tPrev = 0;
		int pidPrev = 0;
		DateTime dt;
		string val;
		while (pdbx.Read())
		{
			val = pdbx.ReadStrN("Value");
			if (val == null)
			{
				continue;
			}

			ip = pdbx.ReadInt("P_ID");
			ik = pdbx.ReadInt("Key");
			dt = pdbx.ReadDt("DT");
			t10 = DateTimeUtil.DT2Secs10(dt);
			if (!string.IsNullOrEmpty(val))
			{
				val = FormatUtil.EncodeSpecialChars(val.Trim());
			}
			if (tPrev != t10)
			{
				sb.Append(t10.ToString());
				tPrev = t10;
			}
			sb.Append('\t');
			if (pidPrev != ip)
			{
				sb.Append(ip.ToString());
				pidPrev = ip;
			}
			sb.Append('\t');
			sb.Append(ik.ToString());
			sb.Append('\t');
			sb.AppendLine(val);
		}
	}

	/// <summary>
	/// Exports the whole table whatever dtFrom is. ParentP_ID is written only when it changes, and
	/// starting from Int32.MaxValue makes the first row always print it; LastUpdate is written as
	/// DT2Secs10 and a null Status leaves the last cell empty.
	/// </summary>
	void ExportPrinterGroupTsv(StringBuilder sb, DateTime dtFrom)
	{
		sb.AppendLine("===PrinterGroup:ParentP_ID,P_ID,LastUpdate,Status;From:" + dtFrom.ToString("yyyy-MM-dd HH:mm:ss"));
		pdbx.DotSql.Select.All.From.Tbl("PrinterGroup").OrderBy.Fld("ParentP_ID").CM.Fld("P_ID").GetReader();
		int parentId, pid, t10;
		int parentIdPrev = Int32.MaxValue;
		DateTime dt;
		int? Status;
		while (pdbx.Read())
		{
			parentId = pdbx.ReadInt("ParentP_ID");
			pid = pdbx.ReadInt("P_ID");
			dt = pdbx.ReadDt("LastUpdate");
			Status = pdbx.ReadIntN("Status");
			t10 = DateTimeUtil.DT2Secs10(dt);
			if (parentIdPrev != parentId)
			{
				sb.Append(parentId);
				parentIdPrev = parentId;
			}
			sb.Append('\t');
			sb.Append(pid.ToString());
			sb.Append('\t');
			sb.Append(t10.ToString());
			sb.Append('\t');
			sb.AppendLine(!Status.HasValue ? null : Status.ToString());
		}
	}

	/// <summary>
	/// Only keys below zero are exported, in ascending order; dtFrom is not used.
	/// </summary>
	void ExportVarKeyTsv(StringBuilder sb, DateTime dtFrom)
	{
		sb.AppendLine("===VarKey:Key,Name");
		pdbx.DotSql.Select.All.From.Tbl("VarKey").Where.Fld("Key").LT.Int(0).OrderBy.Fld("Key").GetReader();
		while (pdbx.Read())
		{
			int key = pdbx.ReadInt("Key");
			string name = pdbx.ReadStrN("Name");
			sb.Append(key.ToString());
			sb.Append('\t');
			sb.AppendLine(name);
		}
	}
	
	/// <summary>
	/// Reads the whole VarLog table and drops rows older than dtFrom in code. Printer id, key and
	/// t10 are each written only when they change from the previous row, like VarVal but in P,K,T10
	/// order. On every 1000th row, counting from the first, progress is reported in test mode and
	/// canceling is checked.
	/// </summary>
	void ExportVarLogTsv(StringBuilder sb, DateTime dtFrom)
	{
		sb.AppendLine("===VarLog:P,K,T10,V;From:" + dtFrom.ToString("yyyy-MM-dd HH:mm:ss"));
		int pid, ik, t10;
		int pidPrev = 0;
		int ikPrev = 0;
		int t10Prev = 0;
		DateTime dt;
		string val;
		DotSqlBuilder dsb = pdbx.DotSql.Select.All.From.Tbl("VarLog");
	dsb.GetReader();
		int iCountDeb = 0;
		while (pdbx.Read())
		{
			dt = pdbx.ReadDt("DateTime");
			if (dt < dtFrom)
			{
				continue;
			}

			// The printer id column is named Printer, the same string as tablePrinter.
			pid = pdbx.ReadInt(tablePrinter);
			ik = pdbx.ReadInt("Key");
			val = pdbx.ReadStrN("Value");
			t10 = DateTimeUtil.DT2Secs10(dt);
			if (!string.IsNullOrEmpty(val))
			{
				val = FormatUtil.EncodeSpecialChars(val.Trim());
			}
			if (pidPrev != pid)
			{
				sb.Append(pid.ToString());
				pidPrev = pid;
			}
			sb.Append('\t');
			if (ikPrev != ik)
			{
				sb.Append(ik.ToString());
				ikPrev = ik;
			}
			sb.Append('\t');
			if (t10Prev != t10)
			{
				sb.Append(t10.ToString());
				t10Prev = t10;
			}
			sb.Append('\t');
			sb.AppendLine(val);
			if (iCountDeb % 1000 == 0)
			{
				if (testExport) w("<li>VarLog " + iCountDeb + " : " + DateTime.Now.Subtract(dtStart) + " len: " + sb.Length);
				if (canceling) throw new ApplicationException("Disconnected");
			}
			iCountDeb++;
		}
	}

	/// <summary>
	/// Returns without doing anything unless IntervalHours is a positive number, an email or web
	/// target is set, and StartTime joined to today's date parses as a DateTime.
	/// </summary>
	public static void SendDataAsNeeded()
	{
		string emailTo = PsvConfig.Read(LKey.SendToEmail);
		if (string.IsNullOrEmpty(emailTo) && PsvConfig.Customer == "BRAVERIA"){
			emailTo = BRAVERIA_MPS_Email;
		}
		string sendToWeb = PsvConfig.Read(LKey.SendToWeb);
		string intervalStr = PsvConfig.Read(LKey.IntervalHours);
		double interval;
		if (string.IsNullOrEmpty(intervalStr) || !double.TryParse(intervalStr, out interval) || interval <= 0) {
			interval = 0;
		}

		bool isActive = interval != 0 && (!string.IsNullOrEmpty(emailTo) || !string.IsNullOrEmpty(sendToWeb));
		
		if (!isActive)
		{
			return;
		}

		string strtime = PsvConfig.Read(LKey.StartTime);
		if (string.IsNullOrEmpty(strtime))
		{
			return;
		}

		DateTime tmStart;
		DateTime now = DateTime.Now;
		DateTime lastSend = now.AddDays(-1);
		if (!DateTime.TryParse(DateTimeUtil.DateStr(now) + " " + strtime, out tmStart))
		{
			return;
		}
		string strLast = PsvConfig.Read(LKey.LastSend);
		bool wasNotSent = string.IsNullOrEmpty(strLast) || !DateTime.TryParse(strLast, out lastSend);
		
		DateTime tmNextSend;
		
		// With no readable LastSend, the export is due at once and covers the previous 7 days.
		if (wasNotSent) {
			tmNextSend = now;
		}
		else 
		{
			// A 24-hour interval is pinned to the daily StartTime: with StartTime 02:00, a last
			// send today at 02:05 makes the next send tomorrow at 02:00, and a last send yesterday
			// makes it today at 02:00. Other intervals add hours to the last send, so 6 after
			// 08:00 gives 14:00.
			if (interval == 24)
			{
				tmNextSend = lastSend > tmStart ? tmStart.AddDays(1) : tmStart;
			}
			else
			{
				tmNextSend = lastSend.AddHours(interval);
			}
		}

		bool isTimeToSend = now >= tmNextSend;

		// A worker started 60 or more minutes ago is aborted, and a new one starts only if a send
		// is due; a worker still within that time makes this call return.
		bool threadRunTimeExpired = threadRun != null && dtThreadStarted != null && now.Subtract(dtThreadStarted.Value).TotalMinutes >= 60;
		
		DateTime fromDate = wasNotSent ? now.AddDays(-7) : lastSend;
		if (threadRunTimeExpired)
		{
			TraceUtil.TryLog(delegate()
			{
				threadRun.Abort();
			});
		}
		else if (threadRun != null)
		{
			return;
		}

		if (!isTimeToSend) return;


		// The address dictionary is created only when no prior send was recorded, which switches
		// on the device-page attachments for this run.
		MpsDataExport mde = new MpsDataExport();
		mde.dtFrom = fromDate;
		mde.emailTo = emailTo;
		if (wasNotSent){
			mde.dMB780Addresses = new Dictionary<string, string>();
		}
		mde.wEvent += TraceUtil.LogMessage;
		// threadRun and dtThreadStarted are set here and cleared by the worker when it finishes.
		threadRun = new Thread(mde.PrepareAndSendData);
		threadRun.IsBackground = true;
		threadRun.Start();
		dtThreadStarted = now;
	}

	/// <summary>
	/// Runs on the worker thread. The ActionLog entry records start, done or error. LastSend is
	/// saved only after every send completes, so after a failure the next call still finds the send
	/// due and exports from the same start.
	/// </summary>
	void PrepareAndSendData()
	{
		try
		{
			using (pdbx = EditionOption.NewPsvDatabase())
			{
				int lid = 0;
				try
				{
					lid = ActionLog.InsertStart(pdbx, 0, LKey.MPS_DS);
					ReportData rd = ExportReportData(true);

					if (!string.IsNullOrEmpty(emailTo))
					{
						SendDataEmail(rd);
					}

					string url = PsvConfig.Read(MpsDataExport.LKey.SendToWeb);
					
					if (!string.IsNullOrEmpty(url))
					{
						TraceUtil.LogMessage("MpsDataExport senting to: " + url);
						string answer = SendToWeb(url, rd);
						TraceUtil.LogMessage("response: " + answer);
					}

					// dtStart rather than the finish time, so rows written during the export fall
					// into the next window.
					PsvConfig.Save(LKey.LastSend, DateTimeUtil.DateTimeStr(dtStart));

					ActionLog.UpdateDone(pdbx, lid);
				}
				catch (Exception ex)
				{
					TraceUtil.LogError(ex);
					if (lid != 0)
					{
						ActionLog.UpdateError(pdbx, lid, ex);
					}
				}
			}
			
			// Reached after success or a failure caught by the inner handler; if an exception
			// reaches the outer catch, these fields stay set until the 60-minute expiry in
			// SendDataAsNeeded.
			dtThreadStarted = null;
			threadRun = null;
		}
		catch (Exception ex)
		{
			TraceUtil.LogError(ex);
		}
	}

	/// <summary>
	/// Subject and body give the dtFrom to dtStart window and the elapsed time, plus the signature
	/// fields when the data was signed. The attachment is the plain gzip content, not edata.
	/// </summary>
	public void SendDataEmail(ReportData rd)
	{
		string subj = PsvConfig.Customer + " MPS Data " + DateTimeUtil.DateTimeStr(dtFrom) + " - " + DateTimeUtil.DateTimeStr(dtStart);
		string msg = "MPS PSV data from: " + DateTimeUtil.DateTimeStr(dtFrom) + " to: " +
			DateTimeUtil.DateTimeStr(dtStart) + "\r\nProgram version: " + PsvConfig.Version + 
			"\r\nCustomer: " + PsvConfig.Customer + 
			"\r\nprocessing time: " + DateTime.Now.Subtract(dtStart);
		if (rd.eh != null)
		{
			msg += "\r\nCI: " + rd.eh.compId +
				"\r\nDT: " + rd.eh.sdtz +
				"\r\nDS: " + rd.eh.digsig;
		}
		Email m = new Email(emailTo, subj, msg, Email.MailType.Text);
		m.AddBinaryAttachment(GetMpsDataFilename(), rd.content, rd.mime_type);
		
		if (dMB780Addresses != null){
			AddDevicesInfoMB780(m);
		}
		
		m.SendEmail();
		TraceUtil.LogMessage("MpsDataExport() Email sent to: " + emailTo);
	}

	/// <summary>
	/// Posts RdUtil.RdEnc of the gzip content, with the file name renamed from .data to .edata in
	/// the FileName header and the signature fields in the other headers.
	/// </summary>
	public static string SendToWeb(string webUrl, ReportData rd)
	{
		string url = GetFullUrl(webUrl);
		byte[] content = RdUtil.RdEnc(rd.content);
		NameValueCollection headers = CreateHttpHeaders(rd.eh);
		headers.Add("FileName", rd.filename.Replace(".data", ".edata"));
		return HTTPUtil.PostDataBytes(url, "application/tsvx.gz.rd", content, null, headers, HttpProxyConfig.Default);
	}
	
	/// <summary>
	/// Adds a slash when the URL lacks one and does not contain .aspx, then appends mpsv.aspx; for
	/// example host/app becomes host/app/mpsv.aspx.
	/// </summary>
	public static string GetFullUrl(string url){
		if (url.IndexOf(".aspx") < 0 && !url.EndsWith("/"))
		{
			url = url + '/';
		}
		url = url + "mpsv.aspx";
		
		return url;
	}

	/// <summary>
	/// Customer is sent only when configured; without a signature, only a computer id from WMIutil
	/// is added.
	/// </summary>
	public static NameValueCollection CreateHttpHeaders(EHash eh)
	{
		NameValueCollection nv = new NameValueCollection();
		


		if (!string.IsNullOrEmpty(PsvConfig.Customer))
		{
			nv.Add("Customer", PsvConfig.Customer);
		}

		if (eh != null)
		{
			nv.Add("compId", eh.compId);
			nv.Add("sdtz", eh.sdtz);
			nv.Add("digsig", eh.digsig);
		}
		else
		{
			nv.Add("compId", WMIutil.GetCompId());
		}

		return nv;
	}


	/// <summary>
	/// Maps device address to model name; null unless SendDataAsNeeded creates it.
	/// </summary>
	private Dictionary<string, string> dMB780Addresses;
	/// <summary>
	/// Fetches a device info page from each remembered address over HTTP and attaches it as HTML.
	/// Each address runs inside TraceUtil.TryLog, so one unreachable device does not stop the
	/// others.
	/// </summary>
	private void AddDevicesInfoMB780(Email em)
	{
		TraceUtil.LogMessage("Adding MB780 DeviceInfos...");
		string devInfoUrl = "/cgi-bin/dynamic/printer/config/reports/deviceinfo.html";
		TraceUtil.LogMessage("AddDevicesInfoMB780()");
		
		foreach (string address in dMB780Addresses.Keys)
		{
			TraceUtil.TryLog(delegate()
			{
				TraceUtil.LogMessage("AddDevicesInfoMB780() address=" + address);
				string url = "http://" + address + devInfoUrl;
				string page = "<html><h1>" + address + "</h1>" + GetHttpPage(url);
				em.AddAttachment("MB780_" + address + "_DeviceInfo.html", page, "text/html");	
			});
		}
	}
	
	
	private static string GetHttpPage(string url)
	{
		// The response is decoded as ASCII, so non-ASCII characters are not kept.
		return System.Text.Encoding.ASCII.GetString(new WebClient().DownloadData(url));
	}

}
}
