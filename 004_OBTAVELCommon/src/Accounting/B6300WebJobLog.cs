/*
 * Downloads the job history page with OkiWeb.Get, writes its length and fetch time through w, then
 * cuts two JavaScript array literals out of the page text: column headers and log rows. SplitLog
 * breaks one row into fields.
 */
using System;
namespace OBTAVEL.Common.Accounting
{
	public class B6300WebJobLog : PSVCore.PsvCoreBase
	{
		public string page;
		public string[] header;
		public string[] logs;
		public void GetJobHistory(string sAddress, string sPassword)
		{
			string sFile = "/jbhist.htm";
			DateTime d = DateTime.Now;

			page = OkiWeb.Get(sAddress,sFile,sPassword);
			if(string.IsNullOrEmpty(page))
			{
				throw new ApplicationException("Empty web job log?");
			}


			w("<li>Len: " + page.Length + " Time: " + DateTime.Now.Subtract(d));

			ParseHeader();
			ParseLogs();
		}

		private void ParseHeader()
		{
			string beg = "var hdrs=[";
			int i = page.IndexOf(beg) + beg.Length;
			int f = page.IndexOf("];",i);
			// Skips the quote after "[" and the one before "];": "['A','B'];" gives A','B, which
			// splits into A and B.
			string list  = page.Substring(i + 1,f-i-2);
			header = System.Text.RegularExpressions.Regex.Split(list,"','");
		}

		private void ParseLogs()
		{
			string beg = "var jHst=[[";
			string fin = "]];";

			int i = page.IndexOf(beg) + beg.Length;
			int f = page.IndexOf(fin,i);
			string list  = page.Substring(i,f-i);
			// Splitting on "],[" leaves each row as a bare comma list for SplitLog.
			logs = System.Text.RegularExpressions.Regex.Split(list,@"\],\[");
		}

		public string[] SplitLog(string s)
		{
			string[] a = s.Split(new char[] {','});
			for(int i = 0;i<a.Length;i++)
			{
				string x = a[i];
				// Only fields wrapped in single quotes lose them; other fields stay as written.
				if(x.Length >= 2 && x.Substring(0,1) == "'" && x.Substring(x.Length-1,1) == "'")
				{
					a[i] = x.Substring(1,x.Length-2);
				}
			}
			return a;
		}
	}
}
