/*
 * Writes the demo guide bar. With mode=intro it writes a standalone intro page and stops; its
 * button posts mode=demo to Default.aspx. Any other request gets client scripts, a select filled
 * from the comma-separated sub-keys of one data dictionary key (each kept only if it passes the
 * access check), a hidden-array of descriptions shown in a div, and prev/next arrows. Picking an
 * option loads its value as a URL into a frame chosen by the session "frames" flag. Only
 * ApplicationException messages are caught and written after a prefix string.
 */
using System;
using PSVCore;
using OBTAVEL.DataDict;
using OBTAVEL.Common;
using Microsoft.VisualBasic;

namespace OBTAVEL.Web{
public class Demo : PageBase4 {
		protected void Page_Load(object sender, System.EventArgs e){	
			// A missing mode becomes empty, so only the exact value "intro" shows the intro page.
			string demomode = Request["mode"] ?? "";
			if (demomode == "intro"){ // Show intro page
				w("<HTML>");
				PrintTextHead();
				w("<BODY>");
				CreatePageHeader("netprinter.gif", StringName(DDK.s2204)); // Demo Guide
				createLineSpace();
				w(DataDict.GetString((int)DDK.s2207, iLanguageId).Desc); // demo guide intro text
				w("<Form target='_top' action='Default.aspx'><input type=hidden name='mode' value='demo'><INPUT Type='Submit' class='menubutton' Value=' "+StringName(DDK.s2535)+" '></Form>"); // Start Demo
				w("</BODY></HTML>");
				return;
			}

			int i = 0, iKeyRef = 0;
			StringElement Element = null;
			string Description=null, name = null, desc =null;
			string[] demopages;

			try{
				w("<html><head><link rel='stylesheet' type='text/css' href='css/headerstyle.css'>");
				w("<body bgcolor='#EFF7FE' text='White' topmargin='0' leftmargin='0' STYLE='margin-top: 0px; margin-left: 0px; margin-right: 0px'>"+Environment.NewLine);
				
				// Func to show description in div-tag, and open the page in frames
				w("<script>function showd(){var x=document.forms[0].demo; var link=x.options[x.selectedIndex].value; ShowDescription(); SwapImage();");
				// The generated script targets the list frame inside psvmain when the session flag
				// is "yes". Otherwise it targets psvframe, which is also the case when the session
				// value is null, because Convert.ToString turns null into an empty string.
				if (Convert.ToString(Session["frames"]) == "yes")
					w("top.psvmain.list.location=link;");
				else
					w("top.psvframe.location=link;");

				w("}</script>"+Environment.NewLine);

				// changeIndex steps back for -1 and forward for any other value. At either end it
				// returns without calling showd, so the frame keeps its page.
				w("<SCRIPT>"+Environment.NewLine +
					"function changeIndex(prevnext){   var intSelIndex = document.forms[0].demo.selectedIndex;"+Environment.NewLine+
					"   if (intSelIndex < 0) intSelIndex = 0;"+Environment.NewLine+
					"   if (prevnext == -1) {"+Environment.NewLine+
					"       if (intSelIndex == 0) return;"+Environment.NewLine+
					"       document.forms[0].demo.selectedIndex = --intSelIndex;"+Environment.NewLine+
					"   } else {"+Environment.NewLine+
					"       if (intSelIndex == (document.forms[0].demo.options.length -1)) return;"+Environment.NewLine+
					"       document.forms[0].demo.selectedIndex = ++intSelIndex;"+Environment.NewLine+
					"   }"+Environment.NewLine+
					"   showd();"+Environment.NewLine+
					"}"+Environment.NewLine);
				// ShowDescription reads arrDesc at the selected index, so arrDesc must hold
				// exactly one entry per written option, in the same order. Script errors are
				// swallowed, which covers pages where no arrDesc was written.
				w("function ShowDescription() {try{"+Environment.NewLine+
				"var desc;"+Environment.NewLine+
				"desc = arrDesc[document.forms[0].demo.selectedIndex];"+Environment.NewLine+
				"var theObj;"+Environment.NewLine+
				"if (document.all) { //IE4+"+Environment.NewLine+
				"   theObj = document.all('description');"+Environment.NewLine+
				"}"+Environment.NewLine+
				"else if (document.getElementById) { //NS6, IE5+"+Environment.NewLine+
				"   theObj = document.getElementById('description');"+Environment.NewLine+
				"}"+Environment.NewLine+
				"if (theObj) {"+Environment.NewLine+
				"   theObj.innerHTML = desc;"+Environment.NewLine+
				"}"+Environment.NewLine+
				"}catch(e){}}"+Environment.NewLine+
				"function SwapImage() {try{"+Environment.NewLine+
				"   var intSelIndex = document.forms[0].demo.selectedIndex;"+Environment.NewLine+
				"   if (intSelIndex == 0) {"+Environment.NewLine+
				"       document.imgPrev.src = \"img/empty.gif\";"+Environment.NewLine+
				"   } else {"+Environment.NewLine+
				"       document.imgPrev.src = \"icons/prev.gif\";"+Environment.NewLine+
				"   }"+Environment.NewLine+
				"   if (intSelIndex == (document.forms[0].demo.options.length -1)) {"+Environment.NewLine+
				"       document.imgNext.src = \"img/empty.gif\";"+Environment.NewLine+
				"   } else {"+Environment.NewLine+
				"       document.imgNext.src = \"icons/next.gif\";"+Environment.NewLine+
				"   }"+Environment.NewLine+
				"}catch(e){}}"+Environment.NewLine+
				"</SCRIPT>"+Environment.NewLine);

				// Complete header again
				w("<form><table width='100%' border='0' cellspacing='0' cellpadding='0'><tr valign='middle'>");
				w("<td><font size='+2' face='Verdana' color='#D21C22'><b>Demo</b>&nbsp;&nbsp;");
				w("<a href='default.aspx?mode=exitdemo' target='_top' title='Exit Demo Mode'><font size='-2' color='navy' face='Tahoma,Arial'>Exit</font></a>"); 
				w("");

				w("<td>&nbsp;&nbsp;<select name='demo' onChange='showd()'>");
				// Prepare...
				IsUserAdmin = UserIsAdmin();

				// Show List of demopages in select
				demopages = DataDict.GetKey((int)DDK.s2204).SubKeys.Split(',');
				int ub = demopages.Length;
				// Each sub-key must parse to an int. A bad entry or a failing lookup is logged and
				// skipped, and the loop goes on with the next page.
				for ( i = 0; i < ub; i++ ){ 
					try
					{
						iKeyRef = Convert.ToInt32(demopages[i]);
						if (CheckAccessCondition(iKeyRef))
						{
							// showd uses the option value as the frame URL, so this name must be a
							// page address.
							name = DataDict.GetString1(iKeyRef, 1).Name; // US English Value
							Element = DataDict.GetString(iKeyRef, this.iLanguageId); 
							desc = Element.Name;
							// Each description gets a "#," marker in front of it. For example,
							// pages with descriptions A and B build "#,A#,B".
							Description = Description+"#,"+Element.Desc;
							w("<option value='"+name+"'>"+desc+"</option>");
						}
					}
					catch(Exception ex){Engine.LogError(ex);}
				}
				w("</select></td>");
					
				// The string is null when no page passed the access check; then neither the array
				// nor the description div is written.
				if (!string.IsNullOrEmpty(Description)) 
				{
					// Dropping the leading "#," and splitting on the marker turns "#,A#,B" into
					// ["A","B"], one entry for each written option.
					Description = Description.Substring(2);
					demopages = Strings.Split(Description, "#,", -1);
					w(Environment.NewLine+"<SCRIPT>"+Environment.NewLine);
					w("var arrDesc = new Array("+demopages.Length+");"+Environment.NewLine);
					i=0;
					foreach (string str in demopages){
						w("arrDesc["+i+"] = \""+str+"\";"+Environment.NewLine);
						i++;
					}
					w("</SCRIPT>"+Environment.NewLine);
					w("<td height=40><font face='Tahoma,Arial' size='-5' color=navy'><DiV ID=\"description\"> </DiV></font></td>");
				}

				// Arrows and if there aren't previous or next then place an empty image.
				w("<td align='right' valign='middle'><A HREF=\"javascript:changeIndex(-1)\"><img name='imgPrev' border=0 src='img/empty.gif' alt='Previous'></A>");
				w("&nbsp;&nbsp;<A HREF=\"javascript:changeIndex(1)\"><img name='imgNext' border=0 src='icons/next.gif' alt='Next'></A></td>");
                w("</tr></table></form>");
			}
            catch(ApplicationException ex)
			{
 				// Other exception types are not caught here and leave the handler.
 				w(StringName(DDK.s1149)+ex.Message);
			}
		} // page load
		#region Web Form Designer generated code
		override protected void OnInit(EventArgs e)
		{
			// The base initialisation runs before the designer hook.
			base.OnInit(e);
			InitializeComponent();
		}
		
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		[System.Diagnostics.DebuggerStepThrough]
		private void InitializeComponent()
		{    
		}
		#endregion

    }
}
