/*
 * An administration page that works only on SQL Server and manages monthly archive files in the
 * configured archive folder. It shows the first and last archived year-months, and offers to
 * archive every month from the month after the last archived one up to the start of the current
 * month. It also shows the records of one chosen archive, either for all print devices or for one
 * of them. Page_Load always writes the form before acting, because wForm sets the archiveFrom and
 * archiveTo fields that StartArchiving reads later in the same request.
 */
namespace OBTAVEL.Web {
	using System;
	using System.Data;
	using System.Web;
	using System.Web.Security;
	using System.Web.UI;
	using System.Web.UI.HtmlControls;
	using System.Web.UI.WebControls;
	using System.Web.UI.WebControls.WebParts;
	using System.Xml.Linq;
	using System.Xml;
	using OBTAVEL.Common;
	using System.IO;
	using PSVCore.Web;
	using System.Collections.Generic;
	using PSVCore;
	using PSVCore.Archive;

	public class Archive : PageBase4 {

		class Names {
			public const string archiveFrom = "archiveFrom";
			public const string archiveTo = "archiveTo";
			public const string actionArchiveDb = "actionArchive";
			public const string trimFrom = "trimFrom";
			public const string trimTo = "trimTo";
			public const string actionTrimDb = "actionTrimDb";
			public const string actionView = "actionView";
		}

		/// <summary>
		/// Set by wForm and read by StartArchiving; archiveFrom stays null when no archive exists
		/// yet.
		/// </summary>
		DateTime? archiveFrom, archiveTo, trimFrom, trimTo;

		protected void Page_Load(object sender, EventArgs e) {
			TryCatch(delegate {
				ShowPageHeader(DDK.Archive__Trim);
				if (PsvConfig.DbType!=PSVDBType.MsSql) {
					w("This feature is currently only supported with SQL Server.");
					return;
				}
				wForm();
				if (bq("actionArchive")) {
					StartArchiving();
				} else if (bq("actionView")) {
					ViewArchive( q("fn") );
				}
			});
		}

		void ListArchivedDeleted() {
			foreach (var fi in OBTAVEL.Common.Data.ArchiveAndDeletePrinters.EnumArchiveFiles()) {
				w("<li><a href='Archive.aspx?action=view&fn="+fi.Name+"'>"+fi.Name+"</a> : "+DateTimeUtil.DateTimeStr(fi.LastWriteTime)+" : "+fi.Length+" B");
			}
		}
		void ViewArchivedDeleted(String fn) {
			var d = OBTAVEL.Common.Data.ArchiveAndDeletePrinters.GetArchivedXml(fn);
			// The angle brackets are escaped so the raw XML shows as text, and a line break is
			// added after each closing bracket.
			w("<pre>" + d.OuterXml.Replace("<","&lt;").Replace(">","&gt;<br>") + "</pre>");
			var e = OBTAVEL.Common.Data.ArchiveAndDeletePrinters.GetPrinterElement(d);
			foreach (XmlAttribute attr in e.Attributes) {
				w("<li>"+attr.Name + " : " + attr.Value);
			}
		}

		void wForm() {
			var afs = new ArchiveFiles(PsvConfig.ArchiveFolder);
			w("<p><form action=Archive.aspx method=post>");
			w("'Archieves' are montly data logs saved in compressed files, taking about 10-20 times less space. ");
			String yearMonth = afs.GetFirstArchivedYearMonth();
			String yearMonthLast = afs.GetLastArchivedYearMonth();
			if (yearMonth!=null) {
				w("<p>Already archived (year-month) First: <b>"+yearMonth + "</b> Last: <b>"+yearMonthLast+"</b>");
			}
			string nextYearMonth = ArchiveFiles.DT2YearMonth(DateTime.Now.AddMonths(-1));
			DateTime? dtFirst = yearMonth==null? null : new DateTime?(ArchiveFiles.YearMonth2DT(yearMonth));
			// The end of the last archived month, which is the start of the month after it; this
			// is where the next archive run begins.
			DateTime? dtLast = yearMonthLast==null? null : new DateTime?(ArchiveFiles.YearMonth2DT(yearMonthLast).AddMonths(1));
			DateTime? dtArchive = dtLast;
			DateTime dtMonthStart = DateTimeUtil.GetStartOfThisMonth();
			// When no archive exists, dtArchive is null and never equals the month start, so the
			// archive offer still appears with an empty From date.
			if (dtArchive!=dtMonthStart) {
				w("<p>Add to archive: ");
				archiveFrom = dtArchive;
				archiveTo = dtMonthStart;
				w(" From (including): " + DateTimeUtil.DateStrN(archiveFrom) );
				w(" To (excluding): " + DateTimeUtil.DateStrN(archiveTo) );
				wSubmit(Names.actionArchiveDb, "Archive Database Logs");
			} else {
				w(" (up to date)");
			}
			// The archive picker is shown only when a last archived month was found.
			if (dtArchive!=null) {
				ListArchives(afs);
			}
			w("</form>");
		}

		void ListArchives(ArchiveFiles afs) {
			String fn = q("fn") ;
			w("<p>View Archive<br>(Year-Month): ");
			w("<select name='fn'>");
			foreach (String a in afs.Keys) {
				// The option value keeps the full key, the visible text drops the "PSV_VL_"
				// prefix, and the file chosen before stays selected.
				w("<option value='"+a+"'"+(a==fn?" selected":null)+">"+a.Replace("PSV_VL_","")+"</option>");
			}
			w("</select>");
			{
				// A device id of 0 stands for "All" devices.
				int p_id = qi0("p_id");
				w(" Device:<select name='p_id'>");
				w("<option value='0'>All</option>");
				foreach (var p in d.AllPrintDevicesSortedByAddress) {
					w("<option value='"+p.P_ID+"'"+(p.P_ID==p_id?" selected":"")+">" + p.Title + "</option>");
				}
				w("</select>");
				wSubmit(Names.actionView, "View");
			}
		}

		void StartArchiving() {
			var a = new TsvxArchive(PsvConfig.ArchiveFolder);
			a.wEvent = wfl;
			a.ExportMonths(archiveFrom, archiveTo);
			ListArchiveFiles();
			wContinue();
		}

		void wContinue() {
			w("<p><a href='archive.aspx'>Continue</a>");
		}

		void ListArchiveFiles() {
			w("<hr>Archive files:<ul>");
			var afs = new ArchiveFiles(PsvConfig.ArchiveFolder);
			foreach (var fi in afs.Values) {
				String n = afs.CleanName(fi.Name);
				w("<li>"+n+" : "+fi.Length+" bytes");
			}
			w("</ul>");
		}

		void wfl(String s) {
			wf("<br>"+s);
		}

		void ViewArchive(String fn) {
			var fpath = PsvConfig.ArchiveFolder + "\\" + TsvxArchive.prefix + fn + TsvxArchive.fileExt;
			String baseFull = Path.GetFullPath(PsvConfig.ArchiveFolder + "\\");
			String pathFull = Path.GetFullPath(fpath);
			// GetFullPath resolves any ".." segments in fn, so a path that ends up outside the
			// archive folder is refused with the same message as a missing file.
			if (!pathFull.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase) || !File.Exists(fpath)) {
				w("File not found.");
				return;
			}
			int p_id2View = qi0("p_id");
			var pr2View = d.GetPrinter(p_id2View);
			// A nonzero id with no matching device stops the view, while id 0 goes on and shows
			// every device.
			if (p_id2View!=0 && pr2View==null) {
				w("Unknown print device.");
				return;
			}
			wTag("h3", fn + " | " + (pr2View==null ? "All" : pr2View.Title));
			var a = new TsvxArchive(PsvConfig.ArchiveFolder);
			a.ReadFile(fpath, delegate(int p, int k, int t, String v) {
				// When p_id2View is 0, the check stops there, so pr2View is not dereferenced when
				// it is null.
				if (p_id2View==0 || pr2View.P_ID==p) {
					wPKTV(p, k, t, v);
				}
			});
		}

		void wPKTV(int p, int k, int t, String v) {
			// t is a count of seconds, which Secs2DT turns into a DateTime before it is shown.
			w("<li>"+p+" | "+k+" | "+DateTimeUtil.Secs2DT(t)+" | "+v);
		}
	}
}
