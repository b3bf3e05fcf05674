/*
 * Deletes print files that were never printed, and their database records, on a background thread.
 * StartDeleteUnprintedFilesThread creates a fresh stop event and launches DeleteUnprintedFiles.
 * That method asks PrintFilesDb for unprinted files older than the given age. For each one it
 * removes the record and then the file under PrintFilesLocation. Stop sets the event, and the loop
 * checks it before each entry, so a run can end part-way.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.IO;
using PSVCore.PSVAgent;

namespace PSVCore.Printing
{
	public class PrintFileManager : PsvCoreBase
	{
		public PrintFileManager()
		{

		}

		public bool IsRunning
		{
			get
			{
				return this.isRunning;
			}
		}
		private bool isRunning;

		private ManualResetEvent stopEvent = null;
		/// <summary>
		/// Waits on the event with a zero timeout, so this only polls and never blocks. It stays
		/// false until a thread has been started, because stopEvent is null before then.
		/// </summary>
		private bool ShouldStop
		{
			get
			{
				return this.stopEvent != null && this.stopEvent.WaitOne(0, false);
			}
		}

		public void DeleteUnprintedFiles(object receivedAgeInMinutes)
		{
			try
			{
				// If the argument is not a boxed int, the cast throws and the outer catch logs it.
				// isRunning has not been set by then, so it stays false.
				int ageInMinutes = (int)receivedAgeInMinutes;
				TraceUtil.LogMessage("Starting DeleteUnprintedFiles - age in minutes is " + ageInMinutes);
				this.isRunning = true;

				List<PrintFilesDb.PrintFileStatus> statusList = null;
				statusList = PrintFilesDb.GetUnprintedFiles(ageInMinutes);
				for (int i = 0; i < statusList.Count; i++)
				{
					if (this.ShouldStop)
						// If the stop bit is on, the service is shutting down, so get out.
						break;
					PrintFilesDb.PrintFileStatus pf = statusList[i];
					// The record is deleted before the file. A failure to delete the file is
					// logged and the loop moves on to the next entry, so the record is gone even
					// when the file remains.
					PrintFilesDb.DeleteUnprintedFile(pf);
					try
					{
						FileInfo fi = new FileInfo(PSVCore.PSVAgent.PSVAgentConfig.Local.PrintFilesLocation + "\\" + pf.filename);
						fi.Delete();
					}
					catch (Exception ex2)
					{
						TraceUtil.LogError(ex2);
					}

				}
			}
			catch (Exception ex1)
			{
				TraceUtil.LogError(ex1);
			}

			TraceUtil.LogMessage("Exiting DeleteUnprintedFiles");

			this.isRunning = false;
		}

		/// <summary>
		/// Has no effect before the first start. The event stays set until the next start replaces
		/// it.
		/// </summary>
		public void Stop()
		{
			if (this.stopEvent != null)
				this.stopEvent.Set();
		}


		/// <summary>
		/// Start delete thread, if not yet IsRunning.
		/// </summary>
		public bool StartDeleteUnprintedFilesThread(int receivedAgeInMinutes)
		{
			bool ran = false;
			if (!this.IsRunning)
			{
				Thread t = null;
				// Each run gets a new unsignalled event, so a Stop aimed at an earlier run does
				// not end this one.
				this.stopEvent = new ManualResetEvent(false);
				t = new Thread(new ParameterizedThreadStart(this.DeleteUnprintedFiles));
				// As a background thread it does not keep the process alive at shutdown.
				t.IsBackground = true;
				t.Start(receivedAgeInMinutes);
				ran = true;
			}
			return ran;
		}
	}
}
