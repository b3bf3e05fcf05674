/*
 * Deletes log rows from the EVENTLOG, VARLOG, MAINT and LOGINLOG tables, optionally limited by a
 * date range and a printer. Page_Load works in two passes. Without the btnClean parameter it
 * renders a GET form back to the same script. Once that button is submitted, it validates the
 * input and clears the chosen tables through ClearTable. Deletion happens only when the confirm
 * checkbox is ticked; otherwise a warning with a back button is shown. In the ez edition the
 * printer and table choices are not offered, and all four tables are cleared.
 */
namespace OBTAVEL.Web {
    using System;
    using System.Data.OleDb;
    using System.Globalization;
    
    using OutputManagement2;
    using PSVCore;
    using OBTAVEL.Common;
    using OBTAVEL.DataDict;
    
    
    public class ClearLogs : PageBase4
	{
		protected void Page_Load(object sender, System.EventArgs e)
		{
			// Put user code to initialize the page here
			String ret=null;String msgerr= null;
			String DateTo=null;
			String DateFrom=null;
         String supStr=null;
			String myurl =null;
			string sClean=null;
			String statusHeader=null;
			long iTotalTime =0;
			int iClean=0;
			int iPrinter=0;
			int i=0;
			bool bClear=false;
			
			// SCRIPT_NAME makes the form submit to whichever path served this page.
			myurl = Request.ServerVariables["SCRIPT_NAME"];
			sClean= RequestStr("clean");
			// A checkbox is sent only when ticked, with the value on, so an unticked or missing
			// box leaves bClear false.
			bClear = (RequestStr("Clear")== "on");

			switch(sClean)
			{
				case "reports":
					statusHeader= " > " + SN(717) + " " + SN(104);
					break;
				case "maint":
					statusHeader=" > " + SN(105);
					break;
			}
			w("<HTML>");
			
			PrintCalendarJS();
			ShowPageHeader(1066);
			// An empty btnClean means the form has not been submitted yet, so only the form is
			// drawn.
			if (RequestStr("btnClean") =="")
			{
				Response.Flush();
                w("<form name=\"form1\" action='" + myurl + "'>");
				w("<table class='opscolor' border=0 cellpadding=2 cellspacing=10>");
				
				String s1 = null, s2 = null;
				GetString(1777, ref s1, ref s2);
				w("<TR><TD>" + s1 + "(" + CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern + "):</TD><TD>");
				PrintCalendarField("DateFrom");
				w ("&nbsp; " + s2 + " ");
				PrintCalendarField("DateTo");
				w ("");
					if ((Edition.ToLower() != "ez")) 
					{ 	
					GetString(717, ref s1, ref s2);
				w("<tr valign='top'><td>" + s1);
				w(":</td><td class='textPlain'>");
				w(PrintPrinterDropDown(0, "P_ID", false, true));
				w ("");
						
					w("<tr><td valign=top>"); 
						// When the page is opened with clean=reports or clean=maint, a hidden
						// field fixes that choice. Otherwise the user ticks maint and/or users.
						if (sClean == "reports" || sClean == "maint") 
						{
						w("<input type=hidden name=clean value='" + sClean + "'><td></td>"); 
						}
						else
						{
						GetString(1185, ref s1, ref s2);
                        w(s1 + ":</td><td>");
						GetString(105, ref s1, ref s2);
						w("<label for=chkM><input id=chkM type=checkbox name=clean value=maint>"  + " " + s1 + "</label><br>"); 
					    GetString(794, ref s1, ref s2);
					    w("<label for=chkU><input id=chkU type=checkbox name=clean value=users>"  + " " + s1  + "</label><br>"); 
						}
					    w ("");
					w("</table><br>"); 
					}
        	w("<table><tr>");
					w("<td><font color=red>"); GetString(2906, ref s1, ref s2); 
					w("<b>" + s1 + "<br>"); 
					GetString(2907, ref s1, ref s2); 
					w(s1 + "</b>");
					w("<input type = 'checkbox' name= 'clear' ");
						// Re-checks the confirm box when the page was opened with Clear=on.
						if (bClear) {w("checked");} w("");
				    GetString(1066, ref s1, ref s2); 
				    w("</td><td><input type=submit class='menubutton' name=btnClean value='" + s1 + "'></td></tr>");
				w("</table></form>");
			}	
			else
			{
					DateTo = System.Convert.ToString(RequestStr("DateTo")).Trim();
					DateFrom = System.Convert.ToString(RequestStr("DateFrom")).Trim();

				// Outside ez, the date range must validate and at least one clean value must be
				// present before anything is deleted. Either failure pops an error and returns
				// before the closing tags are written.
				if (Edition.ToLower() != "ez")									
				{
						// Convert.ToInt32 of a missing P_ID gives 0, meaning all printers; a
						// non-numeric value throws.
						iPrinter = System.Convert.ToInt32(Request["P_ID"]);
						supStr= Engine.ValidateFromAndToDates(iLanguageId, DateFrom, DateTo);
						if (supStr != "")
						{
								PopError(supStr);
								return;
						}

						// no one checkbox was check
						if (Request.QueryString.GetValues("clean") == null)
						{
							GetString(1185, ref ret, ref supStr);
							PopError(supStr);
							return;
						}
				}
				iTotalTime= 0;
				// In ez there are no clean values, so one pass is made. Outside ez, the earlier
				// null check guarantees that GetValues returns at least one value.
				iClean = Edition.ToLower() != "ez" ? Request.QueryString.GetValues("clean").Length : 1;
				if (bClear)
				{
					// Each ticked value runs once. In ez, sClean is empty and every branch fires
					// through the Edition test, so all four tables are cleared in that single
					// pass.
					for(i=1; i <= iClean; i++)					
					{
						// msgerr doubles as the extra WHERE text passed to ClearTable. Each branch
						// sets it only when a printer is chosen, because EVENTLOG names that
						// column P_ID while VARLOG and MAINT use PRINTER.
						msgerr = "";
						sClean = Edition.ToLower() != "ez" ? Request.QueryString.GetValues("clean")[i - 1] : "";
						if (sClean=="alerts" || Edition.ToLower() == "ez") 
						{
							if ( iPrinter != 0)
							{ 
								msgerr= " and P_ID = " + iPrinter;
							}
							iTotalTime = iTotalTime + ClearTable("EVENTLOG", DateFrom, DateTo, msgerr);
						}
						if (sClean=="reports" || Edition.ToLower() == "ez") 
						{
							if ( iPrinter != 0)
							{ 
								msgerr= " and PRINTER = " + iPrinter;
							}
							iTotalTime = iTotalTime + ClearTable("VARLOG", DateFrom, DateTo, msgerr);
						}
						if (sClean=="maint" || Edition.ToLower() == "ez") 
						{
							if ( iPrinter != 0)
							{ 
								msgerr= " and PRINTER = " + iPrinter;
							}
							iTotalTime = iTotalTime + ClearTable("MAINT", DateFrom, DateTo, msgerr);
						}
						if (sClean=="users" || Edition.ToLower() == "ez") 
						{
							// Login rows are cleared without any printer filter.
							msgerr= "";
							iTotalTime = iTotalTime + ClearTable("LOGINLOG", DateFrom, DateTo, msgerr);
						}
					}
						w(""); 
						// iTotalTime sums ClearTable's results across tables. Zero shows message
						// 1186, and its second text is added only when a printer or either date
						// was given.
						if (iTotalTime == 0)
						{
							GetString(1186, ref ret, ref msgerr);	
							w("<span class=textBold>" + ret + " ");
							if ((!((iPrinter == 0)) || DateFrom != "" || DateTo != "")) 
							{
								w(msgerr);
							}
							w(".</span>");
						}
						else	
						{
							GetString(1187, ref ret, ref msgerr);
							w("<span class=textBold>" + iTotalTime + " " + ret);
							w("</span>");
						}
				}
				else
				{
					// Reached when the confirm box was not ticked, so nothing has been deleted.
					w("<table><tr><td>");
					w("<font color='red'>"); GetString(2908, ref ret, ref msgerr); w(ret); w("</font></td>");
                    GetString(710, ref ret, ref msgerr);
						w("<br><tr><td><input type=submit class='menubutton' name=btnback value='" + ret + "' onclick='history.back()'></td></table>");
				}
			}
			w("</body></html>");
	}	
	/// <summary>
	/// Builds and runs one DELETE on tName. The caller's extra clause and the date bounds are ANDed
	/// onto 1=1, so each part can be appended on its own. Dates go in as parameters, while tName
	/// and strWhereClause are concatenated as given. The value from ExecSqlParams is returned for
	/// the caller to sum.
	/// </summary>
	long ClearTable(String tName, String DateFrom, String DateTo, String strWhereClause)
	{
		long la;

      // The connection is disposed at the end of each call, so each table's delete uses its own
      // PSVDB.
      using (PSVDB dbOps = NewPSVDB())
      {
			const DType DT_DATETIME =DType.DATETIME;			

        PsvDatabase.SqlParams inactParams= new PsvDatabase.SqlParams(dbOps.dbType);
        String Sqlop = "delete from [" + tName + "] where 1=1 " + strWhereClause;
			if (DateFrom != "") 
          {Sqlop = Sqlop + " and DATETIME >=" +  inactParams.NewParam(Engine.DateTimeParse(DateFrom), DT_DATETIME);}
			if (DateTo != "") 
          {	Sqlop = Sqlop + " and DATETIME <" + inactParams.NewParam(Engine.DateTimeParse(DateTo).AddDays(1).Date, DT_DATETIME);}
        la = dbOps.db.ExecSqlParams(Sqlop, inactParams, 0);
      } // using
      return la;
  	}	
    }
}
