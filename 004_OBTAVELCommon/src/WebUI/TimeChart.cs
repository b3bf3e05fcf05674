/*
 * Builds an HTML table of day-by-day bar images from dated values between 0 and 100. AddItem takes
 * items in date order, fills skipped days with the previous value, and starts a new table cell at
 * each month change. GetChart closes the row and table and returns the accumulated markup.
 */
using System;
using System.Text;

namespace OBTAVEL.Common.WebUI
{
    public class TimeChart
    {
        private StringBuilder sb = new StringBuilder();
        private DateTime prevDt = DateTime.MinValue;
        private DateTime firstDt = DateTime.MinValue;
        private int prevValue = -1;
        private string monthsTr;
        private int daysInMonth;
        
        public TimeChart()
        {
            this.sb.Append("<table border=1 cellspacing=1 cellpadding=0><tr valign=bottom>");
            this.sb.Append("<td>");
        }
        
        public void AddItem(DateTime dt, int value)
        {
        	// Values outside 0..100 are dropped without moving prevDt, so the gap is later filled
        	// with the last accepted value.
        	if (value < 0 || value > 100)
        		return;
        		
        	if (prevDt != DateTime.MinValue)
        	{
	        	// For example, prevDt Jan 1 at 40 and dt Jan 4 give totalDays 3, so Jan 2 and Jan
	        	// 3 get filler bars of 40 before Jan 4's bar. Each AddBar returns its date,
	        	// advancing prevDt one day per pass.
	        	int totalDays = (int) dt.Subtract(prevDt).TotalDays;
        		for (int i = 1; i < totalDays; i++)
        		{
	        		this.prevDt = AddBar(prevDt.AddDays(1), prevValue);
        		}
        	}
        	
        	dt = AddBar(dt, value);
        	// Stored at midnight so the next day difference counts whole calendar days.
        	this.prevDt = new DateTime(dt.Year, dt.Month, dt.Day);
        	this.prevValue = value;
        }
        
        private DateTime AddBar(DateTime dt, int value)
        {
        	// Height is value+1 pixels, so a zero still shows a one-pixel bar; the tooltip gives
        	// the date and value.
        	this.sb.Append("<img align=left src='img/dot_black.gif' height='" + (value + 1) + "' width='3' title='" + dt + " = " + value + "'>");
			this.sb.Append("<img align=left src='img/dot-trans.gif'>");
			
			// prevDt still holds the previous day here, which is how a month boundary is detected;
			// callers update prevDt only after this returns.
			if (dt.Month != prevDt.Month)
			{
				this.sb.Append("</td><td>");
				this.daysInMonth = 0;
			}
			
			daysInMonth++;
			return dt;
        }
        
        public string GetChart()
        {
			this.sb.Append("</td>");
			this.sb.Append("</tr>");
			this.sb.Append("</table>");
			return sb.ToString();
        }
    }
}
