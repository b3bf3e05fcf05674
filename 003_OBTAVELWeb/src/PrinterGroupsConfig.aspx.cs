/*
 * Renders a tabbed printer-group configuration page whose mode parameter picks the Introduction,
 * Configure or Logs screen, each built as HTML strings. The Configure screen runs as a sequence of
 * requests driven by the cmd parameter. A group search packs the chosen group's fields into the
 * comma-separated selectedValue field. Discovery splits that value, scans the address range and
 * keeps the resulting DiscoveredPrinter array in Session["DiscoveredPrinters"]. Configure and
 * print-test requests then index into that array by the posted radio values, and ConfigureB6300
 * clears it when done, so those steps only work after a discovery in the same session.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Data;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Text;
using OBTAVEL.Common;
using PSVCore.Web;
using DataDictionary = OBTAVEL.DataDict.DataDictReader;

namespace OBTAVEL.Web
{
	/// <summary>
	/// Page_Load draws the tab strip and calls one screen method; the configure screen then
	/// dispatches again on cmd, so every request renders exactly one tab body.
	/// </summary>
	public class SmartConfig:PageBase4 
	{
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		[System.Diagnostics.DebuggerStepThrough]
		private void InitializeComponent()
		{
		}
		/// <summary>
		/// base.OnInit runs before the empty designer method, keeping the PageBase4 initialisation
		/// ahead of any page setup.
		/// </summary>
		protected override void OnInit(EventArgs e)
		{
			base.OnInit(e);
			InitializeComponent();
		}
		/// <summary>
		/// Both switches below read strMode, and the first one normalises it to "0" for unknown or
		/// missing values, so the second switch never sees anything outside "0" to "3".
		/// </summary>
		protected void Page_Load(object sender, System.EventArgs e)
		{
			ShowPageHeader(2954);
			w("<p>");
			string selectedMode=null;
			string strTabDesc=null;
			string strTabURL=null;
			string strName=null;
			string strMode=null;
			// Request's indexer looks in the query string and the posted form, so mode can come
			// from a link or from the hidden mode field that the screens write into their forms.
			strMode = Request["mode"] ;
			// selectedMode must equal a trimmed tab label to be highlighted; for example mode=1
			// gives "Configuring", which matches the "Configuring    " tab once its padding is
			// trimmed.
			switch(strMode)
			{
				case "0":
					selectedMode="Introduction";
					strMode="0";
					break;
				case "1":
					selectedMode="Configuring";
					break;
				case "2":
					selectedMode="Template";
					break;
				case "3":
					selectedMode="Logs";
					break;
				default:
					selectedMode="Introduction";
					strMode="0";
					break;
			}
			// The three lists are built in parallel and split on commas, so each label,
			// description and URL must be added at the same position and must not itself contain a
			// comma.
			strName="Introduction to Config...";
			strTabDesc="Introduction";
			strTabURL="SmartConfig.aspx?mode=0";

			strName=strName+",Configure Groups...";
			strTabDesc=strTabDesc+",Configuring    ";
			strTabURL=strTabURL+","+"SmartConfig.aspx?mode=1";

			strName=strName+",logs...";
			strTabDesc=strTabDesc+",Logs  ";
			strTabURL=strTabURL+","+"SmartConfig.aspx?mode=3";
			
			// strTabDesc is passed as the tab-mode array and strName as the description array, so
			// the short labels serve both as the highlight key and as the link text, while the
			// longer names become the link tooltips.
			ShowTabs(selectedMode,strTabDesc.Split(new char[]{','}),strName.Split(new char[]{','}),strTabURL.Split(new char[]{','}),"");
			// Mode "2" has no case here, so for it only the tab strip (with no tab highlighted)
			// and the closing markup are written.
			switch(strMode)
			{
				case "0":
					ShowIntroduction("Introduction to Smart Client");
					break;
				case "1":
					ShowConfigureScreen();
					break;
				case "3":
                    string lcommand = Request["cmd"];
					ShowLogs();
					break;
				default:
					break;
			}
			w("</HTML>");
		}
		
		
		/// <summary>
		/// Forwards to the five-argument overload with an empty description.
		/// </summary>
		private void ShowTabs(string strSelectedMode,string[] arrTabModes,string[] arrTabDesc,string[] arrTabURLs)
		{
			ShowTabs(strSelectedMode,arrTabModes, arrTabDesc,  arrTabURLs, "");
			
		}		
		/// <summary>
		/// Writes the header row from GetTabHeader, then one button cell plus separator per entry,
		/// then closes the table; the loop runs to arrTabDesc.Length, so arrTabModes and arrTabURLs
		/// must be at least that long.
		/// </summary>
		private void ShowTabs(string strSelectedMode,string[] arrTabModes,string[] arrTabDesc,string[] arrTabURLs, string strDesc)
		{
			DataDictionary dd = OBTAVEL.Common.PsvConfig.datadict;
	
			//Compose the Data Selection Menu
			Hx.w(GetTabHeader( strSelectedMode,arrTabModes));
			int i;
			int j;
			j=arrTabDesc.Length;
			for(i=0; i < j; i++)
			{
				ShowTabButton(arrTabModes[i],arrTabModes[i],arrTabDesc[i], strSelectedMode,arrTabURLs[i]);
			}
			Hx.w("</tr></table><p>");
		}
				
		/// <summary>
		/// Builds a thin colour strip with one colspan-2 cell per tab, so each strip cell sits
		/// above a button cell and its gray separator; the selected tab's strip is orange and the
		/// rest are silver.
		/// </summary>
		private string GetTabHeader(string strSelectedMode,string[] arrTabs)
		{
			System.Text.StringBuilder sb = new System.Text.StringBuilder("");
			int i=0;
			// GetUpperBound(0) is the last index, which is why the loop below uses <=.
			int j=arrTabs.GetUpperBound(0);

			sb.Append("<table border='0' cellspacing='0'>");

			//Print tab colors
			sb.Append("<tr height='2'>");
			for(i=0; i <= j; i++)
			{
				if(arrTabs[i].Trim()==strSelectedMode)
					sb.Append("<td colspan=2 bgcolor='orange'></td>");
				else
					sb.Append("<td colspan=2 bgcolor='silver'></td>");
			}
			sb.Append("<td bgcolor='gray' width='1'> </td></tr>");
			sb.Append("<tr bgcolor='silver' height='24'>");
			sb.Append("<td bgcolor='silver' width='1'> </td>");
			// The returned markup leaves the second row open; ShowTabs appends the button cells
			// and the closing tags.
			return sb.ToString();
		}
		/// <summary>
		/// The selected tab gets a white background and no menubutton class; the others are gray
		/// and use the menubutton class, using the same trimmed comparison as GetTabHeader.
		/// </summary>
		private void ShowTabButton(string strMode, string sName, string sDesc,string strSelectedMode, string sLinkPage)
		{
			string sColor=null;
			string sClass=null;
			if(strMode.Trim()==strSelectedMode)
			{
				sColor="#FFFFFF";
				sClass="";
			}
			else
			{
				sColor="#DDDDDD";
				sClass="class='menubutton'";
			 }
			Hx.w("<td width=50 "+sClass+" bgcolor='"+sColor+"' NOWRAP><nobr>" + "&nbsp;&nbsp;&nbsp;<a title=\"" + sDesc + "\" href='" + sLinkPage + "'>"+"<SPAN class='textplain'>" + sName + "</SPAN></a>&nbsp;&nbsp;&nbsp;</nobr></td>");
			Hx.w("<td bgcolor='gray' width='1'> </td>");
		}
		/// <summary>
		/// Combines localised strings looked up by StringName with fixed English text into a nested
		/// list of the configuration steps; sDesc does not appear in the output.
		/// </summary>
		private void ShowIntroduction(string sDesc)
		{
			//-------------Show Introduction
			w("<table><tr><td>"); 
			w(StringName(PSVCore.DDK.SmartConfigIntroduction));
			w("<p>"+StringName(PSVCore.DDK.ListOfProcesses)+":"); 
			w("<ul><li><b>"+StringName(PSVCore.DDK.DesignatedSubnetRegion)+":</b> Select a network location (printer group, subnet) i.e. based on the branch office number.");
			w("<p><li><b>Discovery:</b> Discover printers in the selected subnet.");
			w("<p><li><b>Configure:</b> If a new unconfigured B6300 printer is found, a user is given an option to configure it. ");
			w("<p><ul><li><b>Replacement:</b> If some B6300 printer that was in the PrintSuperVision database is not found during discovery, the new printer will get address and configuration from the previous printer. ");
			w("<p><li><b>New printer:</b> If there is no printer \"missing\" in the selected subnet, the new printer is assigned an address based on standard network policy and a default configuration. ");
			w("<p><li><b>PrintSuperVision</b> database is updated. ");
			w("</ul></ul></td></tr></table>");
		}

		/// <summary>
		/// Opens the form that every configure step posts back through, then picks the step from
		/// cmd; any exception is caught and dropped, so the output simply ends where it was thrown.
		/// </summary>
		private void ShowConfigureScreen()
		{
			string cmd=null;
			string group=null;
			try
			{
				// The form has no method attribute, so browsers submit it as GET, and cmd, mode
				// and the other fields arrive in the query string.
				w("<form name='SmartConfig' action='SmartConfig.aspx'>");
				w("<input type='hidden' name='cmd' id='cmd' value=''>");
				// The hidden mode=1 keeps the next submission on this Configure tab.
				w("<input type='hidden' name='mode' value='1'>");
				
				cmd=Request["cmd"];
				// Null cmd becomes empty so the Equals calls below cannot throw.
				if(cmd == null) cmd = "";
				if(cmd.Equals("discovery"))
				{
					DoDiscovery();
				}
				else if(cmd.Equals("configure"))
				{
					ConfigureB6300();
				} 
				else if(cmd.Equals("print"))
				{
					PrintTestPage();
				}
				else
				{
					// Search screen: it draws the text box and, when txtGroup was posted, the
					// matching groups beneath it.
					w("<div id='Div1' style='display:block'>");
					w("<table cellspacing='1' border='0'>");
					w("");
					w("<table cellspacing='1' border='0'>");
					w("<tr><td colspan=3></td></tr>");
					w("<tr><td width='260px'> Enter branch office number or Location :</td>");
					/* user search text box */
					group = Request["txtGroup"];
					if(group==null) group="";
					// The previous search text is written back through HtmlAttr so it stays inside
					// the single-quoted value attribute.
					w("<td width='180px'><input size='14' maxlength='10' type='text' name='txtGroup' id='txtGroup' value='"+HtmlAttr(group)+"'></td>");
					w("<td width='100px'><input type='button' class='menubutton' value='&nbsp;&nbsp;Search&nbsp;&nbsp;' onClick=\"Javascript:navigate('1')\"></td>");
					w("</table>");
					w("");

					/* user clicked on Search */
					if(cmd.Equals("")) cmd = "search";
					if(cmd.Equals("search"))
						SearchGroups();
								
					w("</td></tr></table>");
					w("</div>");
				}
				w(" </form>");
				Response.Flush();
			}
			catch
			{}
		}
		/// <summary>
		/// Looks up printer groups whose name or location contains the search text and writes one
		/// radio row per match; each row carries the group's packed fields for the discovery step.
		/// </summary>
		private void SearchGroups()
		{
			string search=null;
			string location=null;
			int P_ID=0;
			string sGroupName=null;
			string sLocation=null;
			int nProtocol=0;
			string sSNMP=null;
			string strOptions=null;
			string sCleanName=null;
			string sAddress1=null;
			string sAddress2=null;
			string strSubmission="";

			try
			{
				try
				{
					location=Request["txtGroup"];
					if(location==null) location="";
					// An empty or missing search term returns before any query, and the finally
					// block still flushes the response.
					if(location=="") return;
					// Single quotes are doubled so the text stays inside the quoted LIKE literals;
					// for example O'Hare becomes O''Hare.
					string sSearchText = location.Replace("'", "''");
					int nFound=0;
					using (PSVDB pdb = NewPSVDB())
					{
						// Each Printer row joins to its Subnet rows on P_ID, so a group with
						// several subnets shows one row per subnet.
						search = "SELECT Printer.P_ID as PID, Subnet.ID as ID, Printer.Name as GroupName, Printer.Location as Loc, Subnet.Protocol as Protocol, Subnet.Mask as Mask, Subnet.Segment as Segment,"
							+ " Subnet.Name as Name, Subnet.Address as Add1, Subnet.Address2 as Add2, Printer.community as community FROM Printer INNER JOIN"
							+ " Subnet ON Printer.P_ID = Subnet.P_ID"
							+ " WHERE Printer.Name like '%" + sSearchText + "%' or Printer.Location like '%" + sSearchText + "%'";
						pdb.db.GetReader(search);

						w("<p><p> Following group(s) found with the given search criteria.<p><p>");
						w("<table border='0' cellpadding='2' cellspacing='1' bgcolor='gray'>");
						w("<tr bgcolor='#eeeeee' align='center'>");
						w("<th>"+StringName(831)+"</th>");
						w("<th width='100px'>Group Name</th>");
						w("<th width='200px'>Location</th>");
						w("<th width='180px'>Address Range</th>");
						w("");

						while (pdb.db.Read()) 
						{
							P_ID= pdb.db.ReadInt0("PID");
							sGroupName=pdb.db.ReadStrE("GroupName");
							sLocation=pdb.db.ReadStrE("Loc"); 
							sAddress1=pdb.db.ReadStrE("Add1");
							sAddress2=pdb.db.ReadStrE("Add2");
							nProtocol=pdb.db.ReadInt0("Protocol");
							// sCleanName reads the same GroupName column as sGroupName.
							sCleanName=pdb.db.ReadStrE("GroupName");
							strOptions=pdb.db.ReadStrE("ID");
							sSNMP=pdb.db.ReadStrE("community");

							// Field positions are 0 P_ID, 1 group name, 2 start address, 3 end
							// address, 4 protocol, 5 group name, 6 SNMP community, 7 subnet ID;
							// DoDiscovery, ShowDiscoveredPrinters and ConfigureB6300 split
							// selectedValue by these positions, so a comma inside any field shifts
							// every later index.
							strSubmission  =  P_ID + "," + sGroupName
								+ "," + sAddress1 + "," + sAddress2  
								+ "," + nProtocol +  "," +  sCleanName 
								+ ","+  sSNMP + "," + strOptions;

							w("<tr bgcolor='white'><td colspan='5'></td></tr>");
							w("<tr bgcolor='white' >");
							// The packed value is JavaScript-string-encoded for the call argument
							// and then HTML-encoded because it sits inside a single-quoted onclick
							// attribute.
							w("<td width='50px'><input type='radio' name='rdGroup' id='rdGroup' GroupName='rdGroup' align='center' onclick='javascript:SetValue3(\"" + HtmlAttr(HttpUtility.JavaScriptStringEncode(strSubmission)) + "\")'> </td>");
							w("<td width='80px'>"+sCleanName+"</td> ");
							w("<td> "+sLocation+"</td>");
							w("<td>From " + sAddress1 + System.Environment.NewLine + " To " + sAddress2 + "</td> ");
							w("");
							nFound++;
						}
						
						pdb.db.CloseReader();	
						w("</table>");
					}
					// Zero rows writes a notice and returns before the hidden fields and the
					// Discovery button, so discovery cannot start from an empty result.
					if(nFound==0)
					{
						w("<p><b>No groups found.</b>");
						return;
					}
					// selectedValue starts empty and is what DoDiscovery reads; searchgroup
					// carries the search text forward so later screens can write it back.
					w("<input type='hidden' name='selectedValue' value='' > ");
					w("<input type='hidden' name='searchgroup' value='" + HtmlAttr(location) + "' > ");
					w("");
					w("");
					w("");
					w("");
					w("<input type='button' class='menubutton' value='&nbsp;&nbsp;Discovery&nbsp;&nbsp;' onClick=\"Javascript:navigate('2')\">");
				}
				catch(Exception ex)
				{
					w("<p>Exception:" + ex.Message);
				}
			}
			finally
			{
				//Send out the javascript as well as the html
				Response.Flush();
			}
		}

		/// <summary>
		/// Runs discovery on the address range of the selected group and,
		/// if it succeeds, lists the discovered printers so that a new or
		/// replacement printer can be configured.
		/// </summary>
		private void DoDiscovery()
		{
			// The work runs inside a try whose finally always hides the status box and the
			// progress bar, even on the early return or an exception.
			string strSelectedValue=null;
			string search_start=null;
			string search_end=null;
			string sCommunity=null;
			string sSubnet=null;
			string[] arrValues=null;
			B6300Util b6300 = new B6300Util();				
			OBTAVEL.Common.DiscoveredPrinter[] plist = null;
			try
			{
				Engine.ProgBarSet("0","center",true);
				
				w("<div id='divDisStatus'><b>Discovering...</b>");
				w("</div>");
				// Flushing here sends the "Discovering..." message before the discovery call,
				// which can take a while.
				Response.Flush();
				
				strSelectedValue= Request["selectedValue"];
				if(strSelectedValue==null) strSelectedValue="";
				// With no group selected the method returns at once, and the finally block still
				// removes the status box.
				if(strSelectedValue=="") 
				{
					//Alert user they must select a branch office number to begin discovery!
					w("<P class='pageRedTopic'>Please select the group to do discovery.</P>");
					return;
				}
				// Indices 2 and 3 are the start and end addresses, 6 the community and 7 the
				// subnet ID, as packed by SearchGroups.
				arrValues=strSelectedValue.Split(new char[]{','});

				search_start= arrValues[2];
				search_end= arrValues[3];

				sCommunity= arrValues[6];
				sSubnet= arrValues[7];
				// A blank community falls back to Engine.DEFAULT_COMMUNITY.
				if(sCommunity.Trim()=="")
					sCommunity=Engine.DEFAULT_COMMUNITY;
				
				PSVReturn preturn = b6300.DoDiscovery(search_start, search_end,
					sCommunity, sSubnet, ref plist);	
				// Only ErrorCode "0" stores and shows the list; any other code leaves the Session
				// entry as it was and writes no printer table.
				if (preturn.ErrorCode.Equals("0"))
				{
					// The stored array is what ConfigureB6300 and PrintTestPage index into later,
					// so its order must match the radio values written by ShowDiscoveredPrinters.
					Session["DiscoveredPrinters"] = plist;
					ShowDiscoveredPrinters(plist);
				}
                
			}
			catch (Exception _e)
			{
				w("<P class='pageRedTopic'>System error: "+ _e.Message + ".</P>");
			}
			finally
			{
				w("<script>try{");
				w("if(document.all){document.all.divDisStatus.style.display='none';}" +Environment.NewLine);
				w("else if(document.getElementById){document.getElementById('divDisStatus').style.display='none';}" +Environment.NewLine);
				w("}catch(e){}</script>"+Environment.NewLine);
				
				Engine.ProgBarHide();
			}
		}

		/// <summary>
		/// Lists the discovered printers, with a radio only on those to be configured, then offers
		/// reuse, new and manual addresses plus the hidden fields that ConfigureB6300 reads.
		/// </summary>
		private void ShowDiscoveredPrinters(OBTAVEL.Common.DiscoveredPrinter[] plist)
		{
			string strSelectedValue=null;
			string search=null;
			string sBranchOffice=null;
			string sSubnetName=null;
			string sSubnet=null;
			string sTotalPrinters=null;
			string[] arrValues=null;
		
			// A null or empty list writes nothing at all.
			if(plist!=null && plist.Length>0)
			{
				strSelectedValue= Request["selectedValue"];
				search= Request["searchgroup"];
				if(strSelectedValue==null)strSelectedValue="";
			
				if(strSelectedValue=="") 
				{
					w("<P class='pageRedTopic'>System Error: Cannot display the discovered printers, please try again.</P>");
					return;
				}
				// Here index 1 is the group name, while 2 and 3 are the start and end addresses,
				// which are passed to GetNextAvailableIP as its low and high bounds.
				arrValues= strSelectedValue.Split(new char[]{','});
				sBranchOffice = arrValues[1];
				sSubnetName = arrValues[2];
				sSubnet = arrValues[3];
				sTotalPrinters = arrValues[4];
			
				w("<script>function ShowAddress(address){try{" +Environment.NewLine);
				w("if(document.all){document.all.RequestAddress.innerHTML=address;}" +Environment.NewLine);
				w("else if(document.getElementById){document.getElementById('RequestAddress').innerHTML=address;}" +Environment.NewLine);
				w("}catch(e){}}</script>"+Environment.NewLine);

				w("<table id='RequestAddressTable' border='1'><tr><td>Request Address:</td><td><div id='RequestAddress'></td></tr></table>");
				Response.Flush();
			
				w("<div id='Div2' style='display:block'>");
				w("<input type='button' class='menubutton' value='Back to Search Results' onClick=\"Javascript:navigate('3');\">");
				w("</div>");
			
				int i = 0;
				// sTotalPrinters holds the protocol field from position 4, converted to an int for
				// StringName; a non-numeric value throws, and the caller's catch handles it.
				w("<P><SPAN class='onlineTopic'> Printers in " + HtmlAttr(sBranchOffice) + "(" + StringName(Convert.ToInt32(sTotalPrinters)) + ") </SPAN>");
				w("<table border='0' cellpadding='5' cellspacing='1' bgcolor='gray'>" +Environment.NewLine);
				w("<tr bgcolor='#eeeeee'><th >select</th>"+Environment.NewLine);
				w("<th >"+StringName(715)+ "</th>"+Environment.NewLine);
				w("<th >"+StringName(126)+"</th>"+Environment.NewLine);
				w("<th >Address&nbsp;Type</th>" + Environment.NewLine);
				w("<th >"+StringName(716)+"</th></tr>"+Environment.NewLine);
				
				// Becomes true once any listed printer is flagged for configuration, and it
				// decides whether the address selection and Configure button are drawn.
				bool bFoundNewReplacedPrinter=false; 
				for (i=0; i<plist.Length; i++)
				{
					// Entries without a model are skipped in this table, but they still count for
					// indexing because radio values use the array index i.
					if (plist[i].model!=null && plist[i].model!="")
					{
						if(!bFoundNewReplacedPrinter)
							bFoundNewReplacedPrinter=plist[i].bPrinterToBeConfigured;
						if(plist[i].bPrinterToBeConfigured)
						{
							// The radio value is the array index, which ConfigureB6300 reads back
							// as rdSelected to pick the printer.
							w("<tr align='center' bgcolor='white'><td >"+
								"<input type='radio' name='rdGroup' id='rdGroup' GroupName='rdGroup' " +
								"value='"+i.ToString()+"' "+
								"onclick=\"javascript:setValue('"+i.ToString()+"');\">"+
								"</td>"+Environment.NewLine);
						}
						else
							w("<tr align='center' bgcolor='white'><td></td>"+Environment.NewLine);
					
						w("<td><a target='_blank' href='http://"+plist[i].ipaddress+" ' "+
							"onMouseOver='JavaScript: window.status=\"\";return true;' >"+plist[i].ipaddress+"</a></td>"+Environment.NewLine);
						w("<td valign=top>"+plist[i].model+"</td>");
						w("<td valign=top>"+plist[i].AddressType+"</td>");
						w("<td>"+plist[i].status+"</td></tr>");
					}
				}
				w("</table>");

				// Without a printer to configure, only a notice is written and none of the hidden
				// fields, so Configure cannot be posted from this view.
				if(bFoundNewReplacedPrinter)
				{
					w("<p><p><input type='button' class='menubutton' value='Print Test Page' onClick=\"Javascript:navigate('9')\"> &nbsp;");
					w("<p><p><b>Select New IP Address.</b>");
					w("<table border='0' cellpadding='2' cellspacing='1' bgcolor='gray'>" +Environment.NewLine);
					w("<tr bgcolor='#eeeeee'><th width=30>select</th>"+Environment.NewLine);
					w("<th width=140>"+StringName(715)+"</th>"+Environment.NewLine);

					//First add the addresses that can be reused
					for(i=0;i<plist.Length;i++)
					{
						// Reuse is offered only when the status string matches this exact markup
						// and the model is "B6300"; any change to the status text produced by
						// discovery removes these rows.
						if(plist[i].status=="<font color=red >Address in database, not responding.</font>" 
							&& plist[i].model.Equals("B6300"))
						{
							w("<tr bgcolor='white'><td width='30px'>"+
								"<input type='radio' name='rdGroup2' id='rdGroup2' GroupName='rdGroup2' value='"+i.ToString()+"' "+
								"onclick=\"javascript:setValue2('"+i.ToString()+"');\"></td>"+Environment.NewLine);
							w("<td width=170 valign=top>"
								+plist[i].ipaddress+ " (Reuse)  </td></tr>"+Environment.NewLine);
						}
					}

					//Then a new IP address
					string newIP=GetNextAvailableIP(plist,sSubnetName,sSubnet);

					// After the loops i equals plist.Length, so the new address gets value
					// plist.Length+1; for example with 3 printers the reuse values are 0 to 2 and
					// the new one is 4, and ConfigureB6300 treats any rdSelected2 at or above
					// plist.Length as not a reuse.
					w("<tr bgcolor='white'><td width='30px'>"+
						"<input type='radio' name='rdGroup2' id='rdGroup2' GroupName='rdGroup2' value='"+(i+1).ToString()+"' "+
						"onclick=\"javascript:setValue2('"+(i+1).ToString()+"');\"></td>"+Environment.NewLine);
					// The proposed address is also stored in hdNewIPAddress, which ConfigureB6300
					// uses as the last fallback.
					w("<td width=170 valign=top>"+HtmlAttr(newIP)+" (New)  </td></tr>"+Environment.NewLine);

					//Add a manual selection in case the client wants to use a reserve ip that's not in the range
					w("<tr bgcolor='white'><td width='30px'>"+
						"<input type='radio' name='rdGroup2' id='rdGroup2' GroupName='rdGroup2' value='"+(i+1).ToString()+"' "+
						"onclick=\"javascript:setValue4('"+ (i+2).ToString()+"');\"></td>"+Environment.NewLine);
					// The manual field is disabled when drawn, and browsers do not submit disabled
					// inputs, so its value reaches ConfigureB6300 only after something enables it.
					w("<td width=170 valign=top><input type='text' name='txtUIIPAddress' id='uiipAddress' disabled='true' />(Enter new IP Address) </td></tr>"+Environment.NewLine);
					
					w("</table><p><p>");
					w("Enter printer's password if different than default: &nbsp;");
					w("<input type='text' name='txtpwd' id='txtpwd' value='' /><p><p>");
					
					// selectedValue is written again so the configure request can still split it;
					// the empty rdSelected fields are the ones ConfigureB6300 reads for the chosen
					// printer and address.
					w("<input type='hidden' name='selectedValue' value='"+HtmlAttr(strSelectedValue)+"' > ");
					w("<input type='hidden' name='rdSelected' value='' > ");
					w("<input type='hidden' name='rdSelected2' value='' > ");
					w("<input type='hidden' name='rdSelected3' value='' > ");
					w("<input type='hidden' name='searchgroup' value='"+HtmlAttr(search)+"' > ");
					w("<input type='hidden' name='hdNewIPAddress' value='"+HtmlAttr(newIP)+"' > ");
					w("<input type='hidden' name='rdSelectedPWD' value='' > ");
					w("<input type='button' class='menubutton' value='&nbsp;&nbsp;Configure&nbsp;&nbsp;' onClick=\"JavaScript:navigate('10');\"> &nbsp;");
				} 
				else
				{
					w("<p><p>No printers to be configured.");
				}
				
				// The left-frame refresh script is skipped only when Session["frames"] is exactly
				// "no".
				if(Convert.ToString(Session["frames"]) != "no")
				{
					w(Engine.GetJavaScriptToRefeshLeftFrame());
				}
				// Hides the "Request Address" table drawn above once the list is complete.
				w("<script>try{");
				w("if(document.all){document.all.RequestAddressTable.style.display='none';}" +Environment.NewLine);
				w("else if(document.getElementById){document.getElementById('RequestAddressTable').style.display='none';}" +Environment.NewLine);
				w("}catch(e){}</script>"+Environment.NewLine);
			}
		}


		/// <summary>
		/// Returns the first address of the range, starting 41 above the last octet of
		/// sAdd1 and ending at the last octet of sAdd2, that no discovered printer uses.
		/// </summary>
		string GetNextAvailableIP(DiscoveredPrinter[] plist,string sAdd1,string sAdd2)
		{
			// The table keys are the discovered addresses, so an address counts as taken when any
			// discovered printer reports it.
			Hashtable htbIP = new Hashtable();
			string IP=String.Empty;
			try
			{
				foreach( DiscoveredPrinter _printer in plist)
				{
					// Hashtable.Add throws on a duplicate key, so two entries with the same
					// address send control to the catch, and the method returns the empty string.
					htbIP.Add(_printer.ipaddress,_printer.model);
				}
				
				string []strArrLoAdd = sAdd1.Split('.');
				int _iMaxOcteate=0;
				int _siLastOcteat=0;
				if(strArrLoAdd.Length==4)
					_siLastOcteat=Convert.ToInt32(strArrLoAdd[3])+41;
				string []strArrHiAdd = sAdd2.Split('.');
				// The upper bound comes only from the high address's last octet, while the first
				// three octets come from the low address.
				_iMaxOcteate=Convert.ToInt32(strArrHiAdd[3]);
				string _strIP=strArrLoAdd[0]+"."+strArrLoAdd[1]+"."+strArrLoAdd[2]+".";
						
				String ip="";
				// If every candidate is taken, or the start is above the end, the loop ends and
				// the empty string is returned.
				for(int i=_siLastOcteat;i<=_iMaxOcteate;i++)
				{
					ip=_strIP+i.ToString();
					if(htbIP.ContainsKey(ip)==false)
					{
						IP=ip;
						return IP;
					}
				}//for i
			}
			catch
			{
			}
			finally
			{
				// Dropping the table reference has no effect on the return value.
				htbIP=null;
			}
			return IP;
		}
		
		
		/// <summary>
		/// Applies the chosen address to the chosen discovered printer, updates its database record
		/// and SNMP values, logs the outcome and prints a confirmation page; the finally block
		/// always clears the Session list.
		/// </summary>
		private void ConfigureB6300()
		{
			B6300Util b6300Util = new B6300Util();
			string sBranchOffice=null;
			string ID=String.Empty;
			string[] arrValues=null;
			string rdSelected=null;
			string rdSelected2=null;
			B6300Config config = new B6300Config();
			string _sName="",_sLocation="",_sUIIPAddress="";
			
			string strStatus="Fail";
			string strOperationType=null;
			string _sPassword = String.Empty;
			int P_ID=0;
			DiscoveredPrinter[] plist = null;
			string sCommunity=null;
			
			try 
			{
				// The early returns below still reach the finally block, which hides the progress
				// bar and clears Session["DiscoveredPrinters"].
				Engine.ProgBarSet("0","center",true);
				w("<p>");	
				Response.Flush();

				string strSelectedValue= Request["selectedValue"] ;
				if(strSelectedValue==null) strSelectedValue="";
				if(strSelectedValue=="") 
				{
					//Alert user they must select a branch office number to begin discovery!
					w("<P class='pageRedTopic'>Please select the group to do discovery.</P>");
					return;
				}
				arrValues=strSelectedValue.Split(new char[]{','});

				// Position 0 of selectedValue is the group's P_ID, which is passed on as
				// sBranchOffice.
				sBranchOffice = arrValues[0];
				sCommunity = arrValues[6];
				
				rdSelected=Request["rdSelected"];
				if(rdSelected==null)rdSelected="";
				
				rdSelected2=Request["rdSelected2"];
				if(rdSelected2==null)rdSelected2="";

				_sPassword = RequestStr("txtpwd");
                if (sCommunity.Trim() == "") 
					sCommunity = Engine.DEFAULT_COMMUNITY;

				PSVReturn psvReturn=null;
				int nIndex = 0;	
				bool bFirstTimeConfigDPr=false;
				using(PSVDB psvdb = NewPSVDB())
				{
					// At least one of the two radio values must be posted; otherwise the method
					// writes a prompt and returns.
					if(rdSelected.Length>0 ||  rdSelected2.Length>0)  
					{
						w("<b>Please wait... Configuring might take up to a minute...");					
						Response.Flush();
						// The cast returns null if discovery has not run in this session, and the
						// first index access then throws into the catch.
						plist = (DiscoveredPrinter[]) Session["DiscoveredPrinters"];
						string strNewIPAddress = String.Empty;
						// Reuse case: rdSelected2 must be a valid index, and then both the address
						// and the existing P_ID come from that entry; for example rdSelected2 "1"
						// with 3 printers reuses plist[1].
						if( rdSelected2!=null && ""!=rdSelected2 && Convert.ToInt32(rdSelected2)<plist.Length)
						{
							strNewIPAddress=plist[Convert.ToInt32(rdSelected2)].ipaddress;
							P_ID=plist[Convert.ToInt32(rdSelected2)].PID;
							strOperationType="Configured to reused IP address";
						}
						else if(Request["txtuiipaddress"]!=null && ""!=Request["txtuiipaddress"])
						{
							// A manual address, when posted, takes priority over the proposed one,
							// and P_ID 0 marks the printer as new.
							strNewIPAddress=Request["txtuiipaddress"];
							bFirstTimeConfigDPr=true;
							P_ID=0;
							strOperationType="Configured to new user entered IP address";
						}
						else
						{
							// The fallback is the address GetNextAvailableIP proposed when the
							// list was drawn.
							strNewIPAddress=Request["hdNewIPAddress"];
							bFirstTimeConfigDPr=true;
							P_ID=0;
							strOperationType="Configured to new IP address";
						}
						// rdSelected must be numeric; an empty value makes Convert.ToInt32 throw,
						// and the catch writes the error.
						nIndex = Convert.ToInt32(rdSelected);
						if(_sPassword.Length!=0)
						{
							// A typed password replaces the stored one on the Session copy of the
							// entry before the configure call.
							plist[nIndex].sPwd=_sPassword;
						}

						//Try to configure
						string UserName=null;
						psvdb.GetUserName(Convert.ToInt32(HttpContext.Current.Session["U_ID"]),
								out UserName);
						// The printer is moved to strNewIPAddress; the SNMP writes that follow go
						// to that new address.
						psvReturn = b6300Util.ConfigureB6300StaticIP(plist[nIndex], strNewIPAddress,sCommunity);
						// ErrorCode "1" is treated as a failed configuration: the DHCP advice and
						// a Back link are written.
						if (psvReturn.ErrorCode.Equals("1"))
						{
							w("<P class='pageRedTopic'>System Error: "+ psvReturn.Message + "</P> Please configure printer from control panel to use DHCP and try again.");
							w("<p>"+Server.HtmlEncode("Menu->Admin Menu->Network Port->TCP/IP Settings->Get IP Address->DHCP/Autonet-> [select]-< back to top menu."));
							string link="smartconfig.aspx?mode=1";
							wButtonLink("&nbsp;&nbsp;&nbsp;Back&nbsp;&nbsp;&nbsp;",link);

							//Create a log entry
							psvReturn=psvdb.WriteLog(DateTime.Now,UserName,P_ID,strOperationType, "Fail",strNewIPAddress,plist[nIndex].macaddress);
							// Returns after logging the failure, and the finally block still
							// clears the Session list.
							return;
						}

						// Reuse case: the name is read over SNMP from the printer's new address
						// and stored in the database, and the location and contact returned
						// through the ref arguments are then written back to the printer.
						if (bFirstTimeConfigDPr==false)
						{
							_sName = config.SNMPGet1(strNewIPAddress,"1.3.6.1.2.1.1.5.0", sCommunity);
							psvReturn=psvdb.UpdateNameLocationOfPrinter(P_ID,strNewIPAddress,sBranchOffice,
								ref _sName,ref _sLocation,ref _sUIIPAddress,bFirstTimeConfigDPr);

							//Then we need to put the default location and contact
							psvReturn= config. SetValue(strNewIPAddress, "1.3.6.1.2.1.1.6.0", _sLocation, sCommunity);
							psvReturn= config. SetValue(strNewIPAddress, "1.3.6.1.2.1.1.4.0", _sUIIPAddress, sCommunity);
						
						}
						// New-printer case: the database update supplies the name, location and
						// contact through the ref arguments, and all three are written to the
						// printer.
						if(bFirstTimeConfigDPr ==true)
						{
							psvReturn=psvdb.UpdateNameLocationOfPrinter(P_ID,strNewIPAddress,sBranchOffice,
								ref _sName,ref _sLocation,ref _sUIIPAddress,bFirstTimeConfigDPr);
							//Then we need to put the default location and contact
							psvReturn= config.SetValue(strNewIPAddress, "1.3.6.1.2.1.1.5.0", _sName, sCommunity);
							psvReturn= config.SetValue(strNewIPAddress, "1.3.6.1.2.1.1.6.0", _sLocation, sCommunity);
							psvReturn= config.SetValue(strNewIPAddress, "1.3.6.1.2.1.1.4.0", _sUIIPAddress, sCommunity);

						}
						//Create a log entry
						strStatus="Success";
						// The log entry is always written as "Success" on this path, whatever the
						// SNMP and database calls returned.
						psvReturn=psvdb.WriteLog(DateTime.Now,UserName,P_ID,strOperationType, strStatus,strNewIPAddress,plist[nIndex].macaddress);
						// This print call produces the psvReturn that is checked below, so the
						// success message depends on the confirmation page being printed.
						psvReturn = b6300Util.B6300PrintTestPage(strNewIPAddress,_sName,UserName,_sLocation,
							plist[nIndex].macaddress,"Printer is successfully configured",false);
					}
					else
					{
						w("Please select the radio button to configure.");
						Response.Flush();
						return;
					}

					if (psvReturn.ErrorCode.Equals("0"))
					{
						w("<p>Configuring the printer is done successfully.");
						w("<p>A confirmation page is printed.</b>");
					}
					else
						w("<P class='pageRedTopic'>Error: "+ psvReturn.Message + "</P>");

					// selectedValue is written back so the Back button can resubmit the group; ID
					// is always the empty string here.
					w("<input type='hidden' name='selectedValue' value='"+HtmlAttr(strSelectedValue)+"' > ");
					w("<input type='hidden' name='ID' value='"+HtmlAttr(ID)+"' > ");
                
					w("<p><p><input type='button' class='menubutton' value='&nbsp;&nbsp;Back&nbsp;&nbsp;' onClick=\"Javascript:navigate('2')\">");
					Response.Flush();
				}
			}
			catch(Exception _e)
			{
				w("<P class='pageRedTopic'>System Error: "+ _e.Message + "</P>");
			}
			finally
			{
				// Clearing the list forces a new discovery before another configure or test-page
				// request.
				Session["DiscoveredPrinters"] = null;
				Engine.ProgBarHide();
			}
		}

		/// <summary>
		/// Prints a test page on the printer whose index came back in rdSelected and then redraws
		/// the discovered list; it needs the Session list and selectedValue from the same request
		/// flow.
		/// </summary>
		private void PrintTestPage()
		{
			B6300Util b6300Util = new B6300Util();
			string strIPAddress=null;
			object sid=String.Empty;
			DiscoveredPrinter[] plist=null;
			int nIndex=0;
			try
			{
			plist = (DiscoveredPrinter[]) Session["DiscoveredPrinters"];
			sid= Request["rdSelected"];
			if(sid==null)sid="";
			// An empty rdSelected makes Convert.ToInt32 throw, and the outer empty catch ends the
			// method without output.
			nIndex= Convert.ToInt32(sid);
			strIPAddress=plist[nIndex].ipaddress;

			string SQL=null;
			string strName=null;
			// iU_ID is concatenated directly into the query text.
			SQL="SELECT Name FROM [User] WHERE U_ID = "+ iU_ID;
			using(PSVDB psvdb = NewPSVDB())
			{

				psvdb.db.GetReader(SQL);
				if(psvdb.db.Read())
				{
					strName=psvdb.db.ReadStrE("Name");
				}
				else if(strName=="")
				{
					strName= Session["WinUserName"].ToString();
				}
				psvdb.db.CloseReader();
				string UserName=null;
				PSVReturn psvReturn=psvdb.GetUserName(Convert.ToInt32(HttpContext.Current.Session["U_ID"]),
						out UserName);
				// A failed user-name lookup writes an error but does not stop the print.
				if (psvReturn.ErrorCode.Equals("1"))
				{
					w("<P class='pageRedTopic'>System error : "+ psvReturn.Message + ".</P>");
				}

				string sPrinterName=null;
				string sBranchOffice=null;
				// Printer name and branch office are passed as null to the print call.
				psvReturn = b6300Util.B6300PrintTestPage(strIPAddress,sPrinterName,UserName,sBranchOffice,
					plist[nIndex].macaddress,"Test Page",true);
			}
			// The message and the redrawn list are written without checking psvReturn from the
			// print call.
			w("<P><b>Printed the test page successfully.</b>");
			ShowDiscoveredPrinters(plist);

			}catch{}
		
			
		}
		
		#region Template
		/// <summary>
		/// Builds a form with eight option rows in a StringBuilder and writes it in one piece;
		/// exceptions are caught and dropped.
		/// </summary>
		private void ShowTemplateScreen()
		{
	
			StringBuilder sb = new StringBuilder("");
			try
			{
				sb.Append("<form name='SmartConfig' action='SmartConfig.aspx'>");
				sb.Append("<input type='hidden' name='cmd' id='cmd' value=''>");

				sb.Append("<table cellspacing='1' border='0'>");
				sb.Append("<tr align='right'><td width='100px'> Option 1 :</td>");
				sb.Append("<td width='180px'><input size='14' maxlength='10' type='text' name='txtOpt1' id='txtGroup' value=''></td>");
				sb.Append("</tr>");
				
				sb.Append("<tr align='right'><td width='100px'> Option 2 :</td>");
				sb.Append("<td width='180px'><input size='14' maxlength='10' type='text' name='txtOpt1' id='txtGroup' value=''></td>");
				sb.Append("</tr>");

				sb.Append("<tr align='right'><td width='100px'> Option 3 :</td>");
				sb.Append("<td width='180px'><input size='14' maxlength='10' type='text' name='txtOpt1' id='txtGroup' value=''></td>");
				sb.Append("</tr>");

				sb.Append("<tr align='right'><td width='100px'> Option 4 :</td>");
				sb.Append("<td width='180px'><input size='14' maxlength='10' type='text' name='txtOpt1' id='txtGroup' value=''></td>");
				sb.Append("</tr>");


				sb.Append("<tr align='right'><td width='100px'> Option 5 :</td>");
				sb.Append("<td width='180px'><input size='14' maxlength='10' type='text' name='txtOpt1' id='txtGroup' value=''></td>");
				sb.Append("</tr>");

				sb.Append("<tr align='right'><td width='100px'> Option 6 :</td>");
				sb.Append("<td width='180px'><input size='14' maxlength='10' type='text' name='txtOpt1' id='txtGroup' value=''></td>");
				sb.Append("</tr>");

				sb.Append("<tr align='right'><td width='100px'> Option 7 :</td>");
				sb.Append("<td width='180px'><input size='14' maxlength='10' type='text' name='txtOpt1' id='txtGroup' value=''></td>");
				sb.Append("</tr>");

				sb.Append("<tr align='right'><td width='100px'> Option 8 :</td>");
				sb.Append("<td width='180px'><input size='14' maxlength='10' type='text' name='txtOpt1' id='txtGroup' value=''></td>");
				sb.Append("</tr>");
				sb.Append("</table>");

				sb.Append("<input type='submit' class='menubutton' value='Save' name='cmdSave' id='cmdSave' > &nbsp;");
				sb.Append(" </form>");

				// The whole form is written at once, so an exception while building it writes
				// nothing.
				w(sb.ToString());
				Response.Flush();
			}
			catch
			{}
		}
		#endregion
		/// <summary>
		/// Draws the date-range form and, when it was posted with show=logs, a table of
		/// SmartConfigLog rows between the two dates, newest first.
		/// </summary>
		public void ShowLogs()
		{
			StringBuilder sb = new StringBuilder("");
			string sSQl=String.Empty;
			string strFromDate=null;
			string strToDate=null;
			string strFromDate2=null;
			string strToDate2=null;
			
			try
			{
				// The form posts with method post and mode=3, so the submission stays on the Logs
				// tab.
				w("<form name='SmartConfig' action='SmartConfig.aspx' method='post'>");
				w("<input type='hidden' name='cmd' id='Idcmd' value=''>");
				w("<input type='hidden' name='mode' value='3'>");
				PrintCalendarJS();
				
				// The hidden show=logs is how a submission is told apart from the first visit,
				// which only draws the form.
				w("<INPUT TYPE='HIDDEN' NAME='show' VALUE='logs'>");
				w("<table border=0 cellpadding=2 cellspacing=10>");
				// GetString fills the From and To labels for key 1777 through its ref parameters.
				GetString(1777,ref strFromDate,ref strToDate);
				w("<TR><TD>"+strFromDate+"("+System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern+"):</TD><TD>");
				// The defaults are thirty days ago and today.
				PrintCalendarField("FromDate", Engine.GetDateS(-30));
				w("&nbsp; "+strToDate+" ");
				PrintCalendarField("ToDate", Engine.GetDateS());
				w("");
				w("<tr><td>&nbsp;</td><td><input type='submit' class='menubutton' name='showlogs' value='"+StringName(720)+"'></td></tr>");
				w("</table>");
			
				if(Request["show"]!="logs")
				{
					w("</form>");
					return;
				}
		
				strFromDate2=Request["FromDate"];
				strToDate2=Request["ToDate"];
				
				// Empty dates close the form and return without querying.
				if(strFromDate2 =="" || strToDate2=="")
				{
					w("</form>");
					return;
				}
				
				sb.Append("<p><table bgcolor='silver' border=0 cellspacing=1 cellpadding=2>");
				sb.Append("<tr width=100 bgcolor='#eeeeee' align='center'>");
				sb.Append("<th>DateTime</th>");
				sb.Append("<th width=60> User </th>");
				sb.Append("<th width=250> Operation </th>");
				sb.Append("<th width=60>  Status  </th>");
				sb.Append("<th width=100> Printer ID  </th>");
				sb.Append("<th width=100> IP Address  </th>");
				sb.Append("<th width=120> MAC Address  </th>");
				sb.Append("</tr>");

				string strDate=string.Empty; string strUsers=string.Empty; String strP_ID=null; string strIPAddress=null;
				object strMACAddress=string.Empty; object strOperation=string.Empty; object strStatus=string.Empty;
				using(PSVDB psvdb = NewPSVDB()) 
				{
					// Dates go in as typed parameters built by pmDb rather than as literal text.
					PSVCore.ObtavelDatabase.SqlParams pmDb =new PSVCore.ObtavelDatabase.SqlParams(psvdb.db.DBType);
					sSQl= "SELECT * FROM SmartConfigLog ";
					// The To date is shifted to the next day's midnight and compared with <, so
					// the To day is included; for example To 5 March covers times up to but not
					// including 6 March 00:00.
					if(strFromDate2 !="" ) 
						sSQl+=" WHERE  SmartConfigLog.DateTime >=" + pmDb.NewParam(Engine.DateTimeParse(strFromDate2), PSVCore.DType.DTE);
					if(strToDate2 !="") 
						sSQl+=" AND SmartConfigLog.DateTime <" + pmDb.NewParam(Engine.DateTimeParse(strToDate2).AddDays(1).Date, PSVCore.DType.DTE);
					sSQl+=" ORDER BY SmartConfigLog.DateTime DESC";
	
					// The SQL text and its parameters must come from the same pmDb instance.
					psvdb.db.GetReaderParams(sSQl, pmDb);
					while (psvdb.db.Read()) 
					{
						strDate=psvdb.db.ReadStrE("DateTime");
						strUsers=psvdb.db.ReadStrE("User");
						strIPAddress=psvdb.db.ReadStrE("IPAddress");
						strMACAddress=psvdb.db.ReadStrE("MACAddress");
						strOperation=psvdb.db.ReadStrE("Operation");
						strStatus=psvdb.db.ReadStrE("Status");
						
						strP_ID = psvdb.db.ReadStrE("P_ID");
						sb.Append("<tr bgcolor=white align=center>");
						sb.Append("<td>" + strDate + "</td>");
						sb.Append("<td>" + HtmlAttr(strUsers) + "</td>");
						sb.Append("<td>" + strOperation + "</td>");
						sb.Append("<td>" + strStatus + "</td>");
						// The P_ID cell links to Printer1.aspx for that printer.
						sb.Append("<td><a target='_blank' href='Printer1.aspx?P_ID=" + strP_ID + " '");
						sb.Append(" onMouseOver='JavaScript: window.status=\"\";return true;'").Append(">" + strP_ID + "</td>");
						sb.Append("<td><a target='_blank' href='http://" + HtmlAttr(strIPAddress) + " '");
						sb.Append(" onMouseOver='JavaScript: window.status=\"\";return true;'").Append(">" + HtmlAttr(strIPAddress) + "</a></td>");
						sb.Append("<td>" + HtmlAttr((string)strMACAddress) + "</td>");
						sb.Append("</tr>");
					}

					psvdb.db.CloseReader();
				}

				sb.Append("</table>");
				sb.Append("</form>");
			
			}
			catch(Exception ex)
			{
				sb.Append("<P class='pageRedTopic'>System error : "+ ex.Message + ".</P>");
			}
			finally
			{
				// The finally block writes the table or the error text in every case after the
				// form controls.
				w(sb.ToString());
				Response.Flush();
			}
			
		}

		#region common methods
		/// <summary>
		/// Server.HtmlEncode followed by replacing any remaining ' with &amp;#39; lets a value sit
		/// inside the single-quoted attributes this page writes; null gives the empty string.
		/// </summary>
		private string HtmlAttr(string s)
		{
			if(s==null) return "";
			return Server.HtmlEncode(s).Replace("'", "&#39;");
		}

		/// <summary>
		/// Returns true when the user is not an admin, after issuing the redirect to
		/// Loginform.aspx, and false for admins.
		/// </summary>
		private bool HasAccess()
		{
			bool bHasNoAccessRight=false;
			if(!UserIsAdmin())
			{
				Response.Redirect("Loginform.aspx");
				bHasNoAccessRight=true;
			}
			else
				bHasNoAccessRight=false;

			return bHasNoAccessRight;
		}

		/// <summary>
		/// Returns the Value of the Config row for Key, or the empty string when there is no row,
		/// the value is null or reading fails; the finally block closes the reader on every path.
		/// </summary>
		string GetConfigValue(int Key, ref PSVDB pdb)
		{
			string strValue=string.Empty;
			string SQL="SELECT * FROM [Config] WHERE [Key] = " + Key;
			pdb.db.GetReader(SQL);
			try 
			{		
				
				if (pdb.db.Read()) 
				{
					if (pdb.db.ReadStrN("Value") != null)		
						strValue = pdb.db.ReadStrE("Value");
						
				}
				return strValue;
				
			}
			catch
			{
				return strValue;
			}
			finally
			{
				pdb.db.CloseReader();
			}
			
		}
		/// <summary>
		/// Uses port 9100 when none is given.
		/// </summary>
		private void PrintTestPage(string P_ID)
		{
			PrintTestPage(P_ID,9100);
		}
		/// <summary>
		/// Loads the printer's address and details by P_ID, writes them to a text file, reads the
		/// file back and sends its bytes over TCP to the printer's address and port.
		/// </summary>
		private void PrintTestPage(string P_ID,int port)
		{
			Socket socket =null;
			string sIPAddress=string.Empty;
			byte[] bytes=null;	
			string SQL=null;
            StreamReader sr=null;
			try
			{

			
			string PrinterName=null;
			string MACAddress=null;
			string Location=null;
			
			// Converting P_ID to int first means a non-numeric P_ID throws before any query and
			// ends in the catch.
			SQL="SELECT * FROM Printer WHERE Printer.P_ID = " + Convert.ToInt32(P_ID) ;
			using (PSVDB pdb = NewPSVDB())
			{

				pdb.db.GetReader(SQL);
				if (pdb.db.Read()) 
				{
					sIPAddress=pdb.db.ReadStrE("Address");
					Location=pdb.db.ReadStrE("Location");
					MACAddress=pdb.db.ReadStrE("MACaddress");
					PrinterName=pdb.db.ReadStrE("Name");
				}

				pdb.db.CloseReader();	
			}

			socket = new Socket(System.Net.Sockets.AddressFamily.InterNetwork,SocketType.Stream,ProtocolType.Tcp);
			// When no row was found sIPAddress is empty, IPAddress.Parse throws, and the catch
			// writes "Error Conecting".
			socket.Connect(new IPEndPoint(IPAddress.Parse(sIPAddress),port));
			// The relative path resolves against the process's current directory, and each call
			// overwrites the file.
			StreamWriter sw = new StreamWriter("PrintTestPage.txt");
			sw.WriteLine("Printer IP: " + sIPAddress);
			sw.WriteLine("Printer Name: " + PrinterName);
			sw.WriteLine("Printer MACaddress: " + MACAddress);
			sw.WriteLine("Printer Location: " + Location);
			sw.Flush();	
			sw.Close();
			
			sr = new StreamReader("PrintTestPage.txt");
			string SendData = sr.ReadToEnd();
			// Encoding.ASCII turns any non-ASCII character into '?'.
			bytes=System.Text.Encoding.ASCII.GetBytes(SendData);
		    sr.Close();

			socket.Send(bytes);
								
			// Shutdown before Close lets pending sent data finish before the connection is
			// released.
			socket.Shutdown(SocketShutdown.Both); 
			socket.Close();
			}
			catch(Exception e)
			{
				w("Error Conecting " + e.Message );
			}
			finally
			{
				// Closes the socket only if it is still connected, for example after a failure
				// once the connection was open.
				if(socket!=null && socket.Connected)socket.Close();
				socket=null;
				sr = null;
				bytes = null;
				Response.Flush();
			}
			
		}
		#endregion
	}
}
