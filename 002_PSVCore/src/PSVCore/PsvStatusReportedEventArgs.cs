/*
 * Event data carrying one status message; the parameterless constructor sets it to an empty string
 * rather than null.
 */
using System;

namespace PSVCore
{
	public class PsvStatusReportedEventArgs: EventArgs
	{
		#region PsvStatusReportedEventArgs members (default values initialized in constructor)
		protected string _StatusText;
		#endregion
		#region PsvStatusReportedEventArgs properties
		/// <summary>
		/// The status message.
		/// </summary>
		public string StatusText
		{
			get {return this._StatusText;}
		}
		#endregion

		public PsvStatusReportedEventArgs():base()
		{
			this._StatusText="";
		}
		public PsvStatusReportedEventArgs(string statusText):base()
		{
			this._StatusText=statusText;
		}
	}
}
