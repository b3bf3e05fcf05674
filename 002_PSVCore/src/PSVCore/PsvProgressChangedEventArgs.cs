using System;

namespace PSVCore
{
	public class PsvProgressChangedEventArgs: EventArgs
	{
		#region PsvProgressReportedEventArgs members (default values initialized in constructor)
		protected string _TaskName;
		protected int _ProgressPercentage;
		protected string _ProgressText;
		protected bool _Cancellable;
		#endregion

		#region PsvProgressReportedEventArgs properties
		/// <summary>
		/// The name of the task being executed.
		/// </summary>
		public string TaskName
		{
			get {return this._TaskName;}
		}
		/// <summary>
		/// Percentage of the task's completion.
		/// </summary>
		public int ProgressPercentage
		{
			get {return this._ProgressPercentage;}
		}
		/// <summary>
		/// The progress text for this task.
		/// </summary>
		public string ProgressText
		{
			get {return this._ProgressText;}
		}
		public bool Cancellable
		{
			get{return this._Cancellable;}
		}
	
		/// <summary>
		/// Whether or not we cancel the task.
		/// </summary>
		public bool Cancel { get; set; }
		#endregion

		public PsvProgressChangedEventArgs():base()
		{
			this._TaskName="";
			this._ProgressPercentage=0;
			this._ProgressText="";
			this._Cancellable=false;				
			this.Cancel=false;
		}
		public PsvProgressChangedEventArgs(string taskName, int progressPercentage, string progressText, bool cancellable):base()
		{
			this._TaskName=taskName;
			this._ProgressPercentage=progressPercentage;
			this._ProgressText=progressText;
			this._Cancellable=cancellable;				
			this.Cancel=false;
		}		
	}
}
