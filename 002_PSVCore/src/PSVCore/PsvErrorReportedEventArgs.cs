/*
 * Event data for a reported error, pairing a text summary with the exception, which may be null.
 */
using System;

namespace PSVCore
{
	public class PsvErrorReportedEventArgs: EventArgs
	{
		#region PsvErrorReportedEventArgs members (default values initialized in constructor)
		protected string _ErrorText;
		protected Exception _Error;
		#endregion
		#region PsvErrorReportedEventArgs properties
		/// <summary>
		/// Text summary of the error
		/// </summary>
		public string ErrorText
		{
			get {return this._ErrorText;}
		}
		public Exception Error
		{
			get {return this._Error;}
		}
		#endregion

		/// <summary>
		/// The parameterless form gives empty text and a null Error.
		/// </summary>
		public PsvErrorReportedEventArgs():base()
		{
			this._ErrorText="";
			this._Error=null;
		}
		
		public PsvErrorReportedEventArgs(string errorText,Exception error):base()
		{
			this._ErrorText=errorText;
			this._Error=error;
		}
	}
}
