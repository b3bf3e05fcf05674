global using PeldaDexBase = PSVCore.PsvCoreBase;
global using ObtavelCoreBase = PSVCore.PsvCoreBase;
using System;
using PSVCore.Apps;
using PSVCore;

namespace PSVCore
{
    public class PsvCoreBase
    {
        public bool bDebug = false;

        public delegate void wDelegate(string s);
        public event wDelegate wEvent;

        public event wDelegate wlEvent;

        public delegate void stsDelegate(string s);
        public event stsDelegate stsEvent;


        public delegate void NoArgDelegate();
        public event NoArgDelegate flashEvent;

        public void flush() {
            if (flashEvent != null) {
                flashEvent();
            }
        }


		public event EventHandler<PsvProgressChangedEventArgs> ProgressChanged;
		public event EventHandler<PsvStatusReportedEventArgs> StatusReported;
		public event EventHandler<PsvErrorReportedEventArgs> ErrorReported;


        public void w(string s)
        {
            if (wEvent != null)
				wEvent(s);
        }

        /// <summary>
        ///  Writes string within table header tag
        /// </summary>
        /// <param name="s"></param>
        public void wth(string s)
        {
            w("<th>" + s + "</th>");
        }

        /// <summary>
        /// Writes string within table header tag of given width
        /// </summary>
        /// <param name="s">String</param>
        /// <param name="width">Width</param>
        public void wth(string s, int width)
        {
            w("<th width=" + width + ">" + s + "</th>");
        }

        /// <summary>
        /// Writes string within table data tag
        /// </summary>
        /// <param name="s"></param>
        public void wtd(string s)
        {
            w("<td>" + s + "</td>");
        }

        /// <summary>
        /// Writes string with a new line
        /// </summary>
        /// <param name="s"></param>
        public void wl(string s)
        {
            if (wlEvent != null)
                wlEvent(s);
        }

        public void DetachEvents()
        {
            wEvent = null;
            wlEvent = null;
        }

        public void AttachEvents(wDelegate wEvent, wDelegate wlEvent)
        {
            this.wEvent = wEvent;
            this.wlEvent = wlEvent;
        }

        /// <summary>
        /// Writes progress to the main status bar
        /// </summary>
        /// <param name="s"></param>
        public void sts(string s)
        {
            if (stsEvent != null)
                stsEvent(s);
            else
                ReportStatus(s);
        }

        /// <summary>
        /// Writes string but writes only if debug mode is turned on (bDebug = true)
        /// </summary>
        /// <param name="s"></param>
        public void wd(string s)
        {
            if (bDebug && wEvent != null)
                 wEvent(s);
        }

        /// <summary>
        /// Writes error string from the exception
        /// </summary>
        /// <param name="ex"></param>
        public void wError(Exception ex)
        {
            if (wEvent == null)
                return ;

            wEvent("Error: " + ex.Message);
            if (bDebug)
                wEvent("\r\n" + ex.StackTrace);
        }

        /// <summary>
        /// Invokes delegate but wraps it inside try { } catch { } blocks
        /// </summary>
        /// <param name="code">Delegate to invoke</param>
        public void TryCatch(NoArgDelegate code)
        {
            try
            {
                code();
            }
            catch (Exception ex)
            {
                this.wError(ex);
                TraceUtil.LogError(ex);
            }
        }

        public void TryLog(string msg, NoArgDelegate code)
        {
            wLog(msg);
            TryCatch(code);           
        }

        public void wLog(string s)
        {
            w(s);
            TraceUtil.LogMessage(s);
        }

        /// <summary>
        /// Measures time take to perform task with ability to specify how many time to do that.
        /// </summary>
        /// <param name="sTitle"></param>
        /// <param name="iTimes"></param>
        /// <param name="code"></param>
        private void MeasureTime(string sTitle, int iTimes, NoArgDelegate code)
        {
            DateTime dt;
            int i;

            try
            {
                dt = DateTime.Now;

                w("<p>Calling " + sTitle + " " + iTimes + " times...");
                for (i = 0; i < iTimes; i++)
                {
                    code();
                }

                TimeSpan diff = DateTime.Now.Subtract(dt);
                w("<p>Done. Total time: " + diff.TotalMilliseconds + " msec");
            }
            catch (Exception ex)
            {
                this.wError(ex);
            }

        }

		/// <summary>
		/// Reports the progress of a long-running task.  For example, scanning for new inventory records,
		/// performing a physical inventory comparison, or running a bulk data update.
		/// </summary>
		/// <param name="taskName">The name or ID of the long-running task.</param>
		/// <param name="percentComplete">The percentage of the task that has been completed as an integer between 0 and 100.</param>
		public void ReportProgress(string taskName, int percentComplete, string progressText)
		{
			if (percentComplete < 0 || percentComplete > 100)
			{
				throw new ArgumentOutOfRangeException("percentComplete", "percentComplete must be between 0 and 100.");
			}

			if (ProgressChanged != null)
				ProgressChanged(this, new PsvProgressChangedEventArgs(taskName, percentComplete, progressText, false));
		}

		/// <summary>
		/// Reports the progress of a long-running task and allows for cancellation of the task. 
		/// For example, scanning for new inventory records, performing a physical inventory comparison, or running a bulk data update.
		/// </summary>
		/// <param name="taskName">The name or ID of the long-running task.</param>
		/// <param name="percentComplete">The percentage of the task that has been completed as an integer between 0 and 100.</param>
		/// <param name="cancellationPending">Set to true when a handler requests cancellation of the task.</param>
		public void ReportProgress(string taskName, int percentComplete, string progressText, ref bool cancellationPending)
		{
			if (percentComplete < 0 || percentComplete > 100)
			{
				throw new ArgumentOutOfRangeException("percentComplete", "percentComplete must be between 0 and 100.");
			}

			if (ProgressChanged != null)
			{
				PsvProgressChangedEventArgs args = new PsvProgressChangedEventArgs(taskName, percentComplete, progressText, true);
				ProgressChanged(this, args);
				if (args.Cancel)
					cancellationPending = true;
			}
		}

		public void ReportStatus(string statusText)
		{
			if (StatusReported != null)
				StatusReported(this, new PsvStatusReportedEventArgs(statusText));
		}

		public void ReportError(string errorText, Exception error)
		{
			if (ErrorReported != null)
				ErrorReported(this, new PsvErrorReportedEventArgs(errorText, error));
		}

		public void AttachEventsTo(PsvCoreBase obj)
		{
			ProgressChanged += obj.ProgressChanged;
			StatusReported += obj.StatusReported;
			ErrorReported += obj.ErrorReported;
			stsEvent += obj.stsEvent;
			wEvent += obj.wEvent;
		}

        public static string s(string app, string id)
        {
            return Strings.String(app, id, PsvDataDict.GetUserLanguage());
        }
    }
}
