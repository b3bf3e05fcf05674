/*
 * Renders the menu frame's HTML for the printers menu and hosts a small SOAP service that
 * exchanges printer data. Page_Load reads the expand flags from the query string, writes the page
 * head and body, and calls showMenuPage. showMenuPage writes four collapsible sections: groups,
 * status, models and features. On DHTML-capable browsers the sections open and close in the page
 * through the emitted ShowHide and fnImgReplace scripts; on other browsers each toggle reloads
 * Menu.aspx with one flag flipped. Agent's GetData returns a fixed PrinterData, and SendData
 * writes a received PrinterData to a timestamped text file.
 */
using System;
using System.Text;
using System.Diagnostics;
using System.IO;
using System.Xml;
using System.Web;
using System.Web.Services;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

namespace OBTAVEL.Web
{
	public class Menu : PageBase4
	{
		/// <summary>
		/// Expand flags for the groups, help, status, models and features sections. Only the exact
		/// value "y" means expanded, and any other value, including a missing one, means collapsed.
		/// </summary>
		private string exGrp;
		private string exHlp;
		private string exStatus;
		private string exModel;
		private string exFeature;

/// <summary>
/// Evaluated when the page object is built. It chooses between toggling sections in the page with
/// client script and toggling them by reloading the page.
/// </summary>
private bool IsDHTML = OBTAVEL.Common.Engine.IsDHTMLCompatible();
		private bool IsMSIE;
		bool uIsAdmin;

		#region Web Form Designer generated code
		
	//Required by the Web Form Designer
    [System.Diagnostics.DebuggerStepThrough()]
    private void InitializeComponent()
    {
    }
		/// <summary>
		/// base.OnInit runs first, so the base page's initialization is complete before the
		/// designer hook runs.
		/// </summary>
		protected override void OnInit(EventArgs e)
		{
			// CODEGEN: This call is required by the ASP.NET Web Form Designer.
			base.OnInit(e);
            InitializeComponent();
		}

		#endregion
				
		/// <summary>
		/// Sets the user and browser fields and the expand flags first, because showMenuPage reads
		/// them while it writes the page body.
		/// </summary>
		protected void Page_Load(object sender, EventArgs e)
		{
			String menu;
			uIsAdmin = UserIsAdmin();
			IsMSIE = OBTAVEL.Common.Engine.IsMSIE();

			// Turning a missing parameter into "" lets later code compare against "y" without null
			// checks.
			exGrp = Request.QueryString["exGrp"] == null ? "" : Request.QueryString["exGrp"];
			exHlp = Request.QueryString["exHlp"] == null ? "" : Request.QueryString["exHlp"];
			exStatus = Request.QueryString["exStatus"] == null ? "" : Request.QueryString["exStatus"];
			exModel = Request.QueryString["exModel"] == null ? "" : Request.QueryString["exModel"];
			exFeature = Request.QueryString["exFeature"] == null ? "" : Request.QueryString["exFeature"];

			menu = RequestStr("menu");
			// A visitor without a user id who asks for reports, alerts, maintenance or tools gets
			// the printers menu. showMenuPage only writes output for "printers", so any other menu
			// value leaves the menu table empty.
			if ((iU_ID == "") && ((menu == "reports") || (menu == "alerts") || (menu == "maintenance") || (menu == "tools")))
			{
				menu = "printers";
			}


			w("<HTML><HEAD><link rel='stylesheet' type='text/css' href='css/menustyle.css'>");
			w("<meta http-equiv='Content-Type' content='text/html; charset=" + GetCharset() + "'>" + Environment.NewLine);
			if (IsDHTML)
			{
				// ShowHide flips an element's display between '' and 'none', looked up by id
				// through document.all or getElementById. It also sets the global vPic to the
				// matching open or closed icon, using the status, help or groups icon depending on
				// the id. The onClick handlers call ShowHide before fnImgReplace because
				// fnImgReplace reads vPic.
				w("<script>var vPic;" + Environment.NewLine
					+ "function ShowHide(layername) {"+ Environment.NewLine
					+ "var theObj;"+ Environment.NewLine
					+ "if (document.all) { //IE4+"+ Environment.NewLine
					+ "   theObj = document.all(layername).style;"+ Environment.NewLine
					+ "}"+ Environment.NewLine
					+ "else if (document.getElementById) { //NS6, IE5+"+ Environment.NewLine
					+ "   theObj = document.getElementById(layername).style;"+ Environment.NewLine
					+ "}"+ Environment.NewLine
					+ "if (theObj.display == 'none') {"+ Environment.NewLine
					+ "   theObj.display = '';"+ Environment.NewLine
						+ "   if (layername=='pstatus') vPic='icons/status-folder2open.gif'; else if (layername=='helpcontents') vPic='icons/helpbook-open.gif'; else vPic='icons/groups-opened.gif';" + Environment.NewLine
					+ "} else {"+ Environment.NewLine
					+ "   theObj.display = 'none';"+ Environment.NewLine
						+ "   if (layername=='pstatus') vPic='icons/status-folder2.gif'; else if (layername=='helpcontents') vPic='icons/helpbook-closed.gif'; else vPic='icons/groups-closed.gif';" + Environment.NewLine
						+ "}"+ Environment.NewLine
					+ "}" + Environment.NewLine);

				// fnImgReplace takes arguments in triples: a Netscape path, a path for other
				// browsers, and a new src. It uses the first or second path by navigator.appName.
				// If that browser lacks the collection named in the path, it shortens the path to
				// document.<name>. It evaluates the path and sets the image's src. The menu passes
				// one triple, such as ('document.imgGroup','document.imgGroup', vPic), so the loop
				// runs once with i=0.
				w("function fnImgReplace() {" + Environment.NewLine);
				w("  var i,j=0,objStr,obj,swapArray=new Array,oldArray=document.MM_swapImgData;" + Environment.NewLine);
				w("  for (i=0; i < (fnImgReplace.arguments.length-2); i+=3) {" + Environment.NewLine);
				w("    objStr = fnImgReplace.arguments[(navigator.appName == 'Netscape')?i:i+1];" + Environment.NewLine);
				w("    if ((objStr.indexOf('document.layers[')==0 && document.layers==null) ||" + Environment.NewLine);
				w("        (objStr.indexOf('document.all[')   ==0 && document.all   ==null))" + Environment.NewLine);
				w("      objStr = 'document'+objStr.substring(objStr.lastIndexOf('.'),objStr.length);" + Environment.NewLine);
				w("    obj = eval(objStr);" + Environment.NewLine);
				w("    if (obj != null) {" + Environment.NewLine);
				w("      swapArray[j++] = obj;" + Environment.NewLine);
				w("      swapArray[j++] = (oldArray==null || oldArray[j-1]!=obj)?obj.src:oldArray[j];" + Environment.NewLine);
				w("      obj.src = fnImgReplace.arguments[i+2];" + Environment.NewLine);
				w("  } }" + Environment.NewLine);
				w("  //document.MM_swapImgData = swapArray; //used for restore" + Environment.NewLine);
				w("}" + Environment.NewLine);
				w("</script>" + Environment.NewLine);
			}
			w("</HEAD><body ");
			if (headerType == "Classic")
			{
				w(" background='css/bgr.jpg'>");
			}
			if (headerType == "Okips")
			{
				w(" bgcolor='#F5F5F5'>");
			}


			w("<nobr><table align='top' background='#f5f5f5' width='100%' height='90%' cellpadding='0' cellspacing='5' border='0'><tr valign='top' height='90%'><td>  ");

			// The rows written by showMenuPage sit inside this form, which submits to
			// PrinterList.aspx in the frame named list.
			w("<form name='form1' action='PrinterList.aspx' target='list'>");
			w("<table cellpadding='0' cellspacing='0' border='0' width='100%'>");

			showMenuPage(menu);

			w("</table>");
			w("</form>");
			w("");

			w("</table></body></html>");

		}


		/// <summary>
		/// Writes one menu row: an optional linked icon cell, a zero-width spacer, and a text link
		/// with the same target, href and tooltip. When icon is "", the icon cell holds only the
		/// spacer. bFrames is read right after cookiecheck() runs. When bFrames is true, the
		/// onClick value opened here is closed by the "'&gt;" written next.
		/// </summary>
		public void ShowMenuItem(string icon, string link, string title, string name, string target)
		{
			w(Environment.NewLine + "<tr valign='middle'><td align='center' width='5%'><nobr>" + Environment.NewLine);
			if (icon != "")
			{
				w("<a target='" + target + "' href='" + link + "' title=\"" + title + "\">");
				w("<img src='" + icon + "' border='0'></a>");
			}
			w(Environment.NewLine + "<img src='img/WorkingB.gif' border=0 width=0 height=1></nobr></td><td align='left' width='95%'><a target='" + target + "' href='" + link + "' title=\"" + title + "\"");
			cookiecheck();
			if (bFrames)
			{
				w(" onClick='JavaScript: top.psvmain.psvmenu.focus();");
			}
			w("'>");
			w(name + "</a></td></tr>");
			w("");
		}

		/// <summary>
		/// A null menu is treated as "". Only "printers" writes anything. The printers menu writes
		/// the search form first, then the My printers and near-me items, then the four sections.
		/// Each section has the same shape: a toggle icon cell, a label linking to a
		/// PrinterList.aspx mode in the list frame, and a drop-down row whose div holds the section
		/// content.
		/// </summary>
		public void showMenuPage(string Menu)
		{
			string str = null;
			string title = null;

			string pMenu = Menu == null ? "" : Menu;
			switch (pMenu)
			{
				case "printers":
					OBTAVEL.Common.Engine.ShowSearchForm(iLanguageId, true);

					// The "ez" edition hides both items, and My printers is shown only to a
					// logged-in user.
					if (Edition != "ez")
					{
						if (iU_ID != "")
						{
							GetString(475, ref str, ref title);
							ShowMenuItem("icons/PrintersMy.gif", "PrinterList.aspx?mode=myprinters", title, str, "list");
						}

						GetString(1637, ref str, ref title);
						ShowMenuItem("icons/printcomp.gif", "PrinterList.aspx?mode=nearme", title, str, "list");
					}

					// png holds the current section's toggle icon and png2 its PrinterList link.
					// Both are reassigned for each section.
					string png;
					string png2;
					if (exGrp == "y")
					{
						png = "icons/groups-opened.gif";
					}
					else
					{
						png = "icons/groups-closed.gif";
					}

					png2 = "PrinterList.aspx?P_ID=0&mode=groups";

					w("<tr valign='middle'><td align='center' width='5%'>");

					w("<a ");
					// In DHTML mode, the img name must match the document.imgX path passed to
					// fnImgReplace. Otherwise the link reloads Menu.aspx with this flag inverted:
					// with exGrp=y it links to exGrp=n. That link carries only this one flag, so
					// the other sections come back collapsed after the reload.
					if (IsDHTML)
					{
						w("href='#'><img name=imgGroup src='" + png + "' ");
						w(" onClick=\"javascript:ShowHide('pgroups'); javascript:fnImgReplace('document.imgGroup','document.imgGroup', vPic);\"");
					}
					else
					{
						w("href='Menu.aspx?menu=printers&exGrp=");
						if (exGrp == "y")
						{
							w("n");
						}
						else
						{
							w("y");
						}

						w("'><img src='" + png + "' ");

					}
					// The same GetString call gives the alt text for all four toggle icons. The
					// second call fills the label (str) and tooltip (title) for this section.
					GetString(1144, ref str, ref title);
					w(" border='0' alt='" + str + "'></a></td>");
					GetString(2094, ref str, ref title);
					w("<td><table width=100% height=32 border=0 cellpadding=2 cellspacing=0><tr>");
					w("<td align='left' width='95%'><a target='list' href='" + png2 + "' title=\"" + title + "\">" + str + "</a></td>");
					w("");
					w("</tr></table></td>");
					w("");
					w("<tr><td colspan='2' class='menuDropDown'>");

					// In DHTML mode the div always starts hidden, whatever exGrp says. Without
					// DHTML it is visible only when exGrp is "y".
					if (IsDHTML)
					{
						w("<div id='pgroups' style='display:none'>");
					}
					else
					{
						if (exGrp == "y")
						{
							w("<div id='pgroups' style='display:inline'>");
						}
						else
						{
							w("<div id='pgroups' style='display:none'>");
						}
					}



					// One database object serves the groups tree and the models list and is
					// disposed when the using block ends. The status list and the features list
					// are built without it.
					using (OBTAVEL.Common.PSVDB DBRead = base.NewPSVDB())
					{
						w(OBTAVEL.Common.Engine.GetPrinterGroupsTree(iLanguageId, DBRead, true, 0));

						w("</div>");
						w("");

						if (exStatus == "y")
						{
							png = "icons/status-folder2open.gif";
						}
						else
						{
							png = "icons/status-folder2.gif";
						}
						png2 = "PrinterList.aspx?P_ID=0&mode=status";

						w("<tr valign='middle'><td align='center' width='5%' >");
						w("<a ");
						if (IsDHTML)
						{
							w("href='#'><img name=imgStatus src='" + png + "' ");
							w(" onClick=\"javascript:ShowHide('pstatus'); javascript:fnImgReplace('document.imgStatus','document.imgStatus', vPic);\"");
						}
						else
						{
							w("href='Menu.aspx?menu=printers&exStatus=");
							if (exStatus == "y")
							{
								w("n");
							}
							else
							{
								w("y");
							}

							w("'><img src='" + png + "' ");

						}
						GetString(1144, ref str, ref title);
						w(" border='0' alt='" + str + "'></a></td>");
						GetString(2285, ref str, ref title);
						w("<td><table width=100% height=32 border=0 cellpadding=2 cellspacing=0><tr>");
						w("<td align='left' width='95%' ><a target='list' href='" + png2 + "' title=\"" + title + "\">" + str + "</a></td>");
						w("");
						w("</tr></table></td>");
						w("");


						w("<tr><td colspan='2' class='menuDropDown'>");
						// In DHTML mode the status div starts open when sFeatures is "advanced".
						// Without DHTML, exStatus decides.
						if (IsDHTML)
						{
							if (sFeatures == "advanced")
							{
								w("<div id='pstatus'>");
							}
							else
							{
								w("<div id='pstatus' style='display:none'>");
							}
						}
						else
						{
							if (exStatus == "y")
							{
								w("<div id='pstatus' style='display:inline'>");
							}
							else
							{
								w("<div id='pstatus' style='display:none'>");
							}
						}

						w(OBTAVEL.Common.Engine.GetPrinterStatusList(true));

						w("</div>");
						w("");

						if (exModel == "y")
						{
							png = "icons/groups-opened.gif";
						}
						else
						{
							png = "icons/groups-closed.gif";
						}

						png2 = "PrinterList.aspx?P_ID=0&mode=models";

						w("<tr valign='middle'><td align='center' width='5%'>");

						w("<a ");
						if (IsDHTML)
						{
							w("href='#'><img name=imgModel src='" + png + "' ");
							w(" onClick=\"javascript:ShowHide('pmodels'); javascript:fnImgReplace('document.imgModel','document.imgModel', vPic);\"");
						}
						else
						{
							w("href='Menu.aspx?menu=printers&exModel=");
							if (exModel == "y")
							{
								w("n");
							}
							else
							{
								w("y");
							}

							w("'><img src='" + png + "' ");

						}
						GetString(1144, ref str, ref title);
						w(" border='0' alt='" + str + "'></a></td>");
						GetString(1736, ref str, ref title);
						w("<td><table width=100% height=32 border=0 cellpadding=2 cellspacing=0><tr>");
						w("<td align='left' width='95%' ><a target='list' href='" + png2 + "' title=\"" + title + "\">" + str + "</a></td>");
						w("");
						w("</tr></table></td>");
						w("");
						w("<tr><td colspan='2' class='menuDropDown'>");

						if (IsDHTML)
						{
							w("<div id='pmodels' style='display:none'>");
						}
						else
						{
							if (exModel == "y")
							{
								w("<div id='pmodels' style='display:inline'>");
							}
							else
							{
								w("<div id='pmodels' style='display:none'>");
							}
						}

						//w printer models
						w(OBTAVEL.Common.Engine.GetPrinterModelList(DBRead, true));
					}


					w("</div>");
					w("");

					if (exFeature == "y")
					{
						png = "icons/groups-opened.gif";
					}
					else
					{
						png = "icons/groups-closed.gif";
					}

					png2 = "PrinterList.aspx?P_ID=0&mode=features";

					w("<tr valign='middle'><td align='center' width='5%'>");

					w("<a ");
					if (IsDHTML)
					{
						w("href='#'><img name=imgFeature src='" + png + "' ");
						w(" onClick=\"javascript:ShowHide('pfeatures'); javascript:fnImgReplace('document.imgFeature','document.imgFeature', vPic);\"");
					}
					else
					{
						w("href='Menu.aspx?menu=printers&exFeature=");
						if (exFeature == "y")
						{
							w("n");
						}
						else
						{
							w("y");
						}

						w("'><img src='" + png + "' ");

					}
					GetString(1144, ref str, ref title);
					w(" border='0' alt='" + str + "'></a></td>");
					GetString(127, ref str, ref title);
					// This overwrites the label from GetString(127), so only that call's title is
					// used, as the tooltip.
					str = StringName(1083);
					w("<td><table width=100% height=32 border=0 cellpadding=2 cellspacing=0><tr>");
					w("<td align='left' width='95%' ><a target='list' href='" + png2 + "' title=\"" + title + "\">" + str + "</a></td>");
					w("");
					w("</tr></table></td>");
					w("");
					w("<tr><td colspan='2' class='menuDropDown'>");

					if (IsDHTML)
					{
						w("<div id='pfeatures' style='display:none'>");
					}
					else
					{
						if (exFeature == "y")
						{
							w("<div id='pfeatures' style='display:inline'>");
						}
						else
						{
							w("<div id='pfeatures' style='display:none'>");
						}
					}

					w(OBTAVEL.Common.Engine.GetPrinterFeatureList(iLanguageId, true));

					w("</div>");
					w("");

					break;
			}
		}
	}

	/// <summary>
	/// SOAP service exposing three web methods that exchange PrinterData. Its element types are
	/// nested classes serialized by XmlSerializer.
	/// </summary>
	[WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
	[WebService(Namespace = "http://printfleet.example/")]
	public class Agent : System.Web.Services.WebService
	{

		public Agent() 
		{
		}

		/// <summary>
		/// Returns the same constant string on every call.
		/// </summary>
		[WebMethod]
		public string GetCommands()
		{
			return "Hello World";
		}

		/// <summary>
		/// Builds a PrinterData from fixed literals, with two entries in each list. Any exception
		/// during construction returns null to the caller.
		/// </summary>
		[WebMethod]
		public PrinterData GetData()
		{
			try
			{
				PrinterData pr = new PrinterData();
				pr.systemdata = new System.Collections.Generic.List<system>();
				pr.statusdata = new System.Collections.Generic.List<status>();
				pr.vardata = new System.Collections.Generic.List<var>();

				pr.systemdata.Add(new system("port.address", "USB002"));
				pr.systemdata.Add(new system("port.type", "USB"));

				pr.statusdata.Add(new status("10091", "READY  /PWR SAVE"));
				pr.statusdata.Add(new status("10094", "ARRIVE  /PWR SAVE"));

				pr.vardata.Add(new var("OKIBLACKDRUMCOUNT", "852"));
				pr.vardata.Add(new var("OKIBLACKPAGECOUNT", "2023"));

				return pr;
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// Flattens the data to one line per entry. Null entries are skipped. System and var
		/// entries need both name and value. A status entry needs only a code, so status("1", null)
		/// becomes "status: 1 = " followed by CRLF. A null list, a missing directory or a write
		/// failure ends up in the catch. Success returns "", and failure returns "Error: " plus the
		/// exception message.
		/// </summary>
		[WebMethod]
		public string SendData(PrinterData data)
		{
			StringBuilder sb;
			string filename;
			string filepath;
			string tReturn;
			try
			{
				sb = new StringBuilder();

				foreach (system s in data.systemdata)
				{
					if (s != null && s.name != null && s.value != null) sb.Append("system: " + s.name + " = " + s.value + "\r\n");
				}

				foreach (status s in data.statusdata)
				{
					if (s != null && s.code != null) sb.Append("status: " + s.code + " = " + s.text + "\r\n");
				}

				// Here var names the nested class declared below, not an implicitly typed local,
				// because a type named var is in scope.
				foreach (var v in data.vardata)
				{
					if (v != null && v.name != null && v.value != null) sb.Append("var: " + v.name + " = " + v.value + "\r\n");
				}

				filename = "";
				// filename is "", so the name has the form yyyyMMdd_HHmmss_.txt under
				// pjldata/agentsoap, mapped by Server.MapPath. Two calls within the same second
				// target the same path, and StreamWriter(string) overwrites an existing file.
				filepath = Server.MapPath("pjldata/agentsoap/" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_" + filename + ".txt");
				using (StreamWriter sw = new StreamWriter(filepath))
				{
					sw.Write(sb.ToString());
				}
				tReturn = "";
			}
			catch (Exception err)
			{
				tReturn = "Error: " + err.Message;
			}

			return tReturn;
		}
		#region Inner classes

		/// <summary>
		/// The SOAP payload, made of three lists. Each item serializes its fields as XML
		/// attributes.
		/// </summary>
		public class PrinterData
		{
			public System.Collections.Generic.List<system> systemdata;

			public System.Collections.Generic.List<status> statusdata;

			public System.Collections.Generic.List<var> vardata;
		}

		public class system
		{
			[System.Xml.Serialization.XmlAttribute]
			public string name;

			[System.Xml.Serialization.XmlAttribute]
			public string value;

			/// <summary>
			/// XmlSerializer needs this parameterless constructor to rebuild incoming items. The
			/// same holds for status and var.
			/// </summary>
			public system()
			{
			}

			public system(string name, string value)
			{
				this.name = name;
				this.value = value;
			}
		}

		/// <summary>
		/// code is required for SendData to write an entry. text may be null.
		/// </summary>
		public class status
		{
			[System.Xml.Serialization.XmlAttribute]
			public string code;

			[System.Xml.Serialization.XmlAttribute]
			public string text;

			public status()
			{
			}

			public status(string code, string text)
			{
				this.code = code;
				this.text = text;
			}
		}

		public class var
		{
			[System.Xml.Serialization.XmlAttribute]
			public string name;

			[System.Xml.Serialization.XmlAttribute]
			public string value;

			public var()
			{
			}

			public var(string name, string value)
			{
				this.name = name;
				this.value = value;
			}
		}

		#endregion
	}
}
