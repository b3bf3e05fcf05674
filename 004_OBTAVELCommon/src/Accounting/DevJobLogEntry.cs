using System;
using System.Collections.Generic;
using PSVCore;

namespace OBTAVEL.Common.Accounting
{
	/// <summary>
	/// Represents a generic device log that can be tightly managed with simplex/duplex color/mono reconciliation
	/// </summary>
	public class DevJobLogEntry
	{
		public int iP_ID;							///< P_ID corresponding to the device
		public int m_iPages;						///< job pages
		public string m_strType;					///< job type - PSV-2417
		public string m_strDocument;				///< document name
		public string m_strUser;					///< username
		public string m_RawData;					///< (JALog) - csv data itself
		public int iSimplex;						///< simplex
		public int iDuplex;							///< duplex
		public int iColor;							///< color
		public int iMono;							///< mono
		public int iSheets;							///< sheets
		public DateTime dtEnd;						///< job end
		public DateTime dtRetrieved;				///< job Retrieved
		public DateTime dtStart;					///< job Start

		/// <summary>
		/// Constructor takes in the P_ID for which this is a job log is generated
		///  and the page count which is mandatory
		/// </summary>
		/// <param name="P_ID">the P_ID which is corresponding to the device</param>
		/// <param name="numPages">the job page count</param>
		public DevJobLogEntry(int P_ID, int numPages)
		{
			// defaults
			iP_ID = P_ID;
			m_iPages = numPages;

			// simple/duplex
			SetSimplexDefault();
			SetDuplexDefault();

			// color/mono
			SetColorDefault();
			SetMonoDefault();

			// sheets
			iSheets = -1;

			// initialize
			dtEnd = dtStart = dtRetrieved = DateTime.MinValue;
			// Defaults to "", not null, so ToDBArray always sends a UserID pair unless the caller
			// sets it to null.
			m_strUser = "";
		}

		/// <summary>
		/// sed to set the simplex default if we don't have the data from printers -
		/// explicitly set simplex to -1
		/// </summary>
		public void SetSimplexDefault()
		{
			iSimplex = -1;		// unknown simplex
		}
		/// <summary>
		/// sed to set the duplex default if we don't have the data from printers -
		/// explicitly set duplex to -1
		/// </summary>
		public void SetDuplexDefault()
		{
			iDuplex = -1;		// unknown duplex
		}
		/// <summary>
		/// sed to set the color default if we don't have the data from printers -
		/// explicitly set color to -1
		/// </summary>
		public void SetColorDefault()
		{
			iColor = -1;		// unknown color
		}
		/// <summary>
		/// sed to set the mono default if we don't have the data from printers -
		/// explicitly set mono to -1
		/// </summary>
		public void SetMonoDefault()
		{
			iMono = -1;		// unknown mono
		}

		/// <summary>
		/// tests if the simplex and duplex are exceeding the page count
		///  - if they are this means the printer logging has a bug which
		///  affects later jobs in some cases!
		/// </summary>
		/// <returns></returns>
		public bool DoesSimplexDuplexExceedPages()
		{
			// Negative values (unknown) count as 0, for example simplex 3, duplex -1, pages 2
			// gives 3 > 2, so the log is bad.
			return Math.Max(iSimplex, 0) + Math.Max(iDuplex, 0) > Math.Max(m_iPages, 0);
		}


		/// <summary>
		/// tests if the color and mono are exceeding the page count
		///  - if they are this means the printer logging has a bug which
		///  affects later jobs in some cases!
		/// </summary>
		/// <returns></returns>
		public bool DoesColorMonoExceedPages()
		{
			return Math.Max(iColor, 0) + Math.Max(iMono, 0) > Math.Max(m_iPages, 0);
		}

		/// <summary>
		/// Create a database fields and values array that can be used for DB insert
		/// into the DevJobLog table
		/// </summary>
		/// <returns>array of field names and values</returns>
		/// <remarks>we cannot INSERT '-1' values for simplex/duplex/color/mono so check
		/// if these values are 0 or greater before creating the array</remarks>
		public object[] ToDBArray()
		{
			List<object> lValues = new List<object>();

			// Insert P_ID
			lValues.Add(DevJobLog.dfP_ID.name);
			lValues.Add(iP_ID);

			// insert pages - this value MUST exist
			lValues.Add(DevJobLog.dfPages.name);
			lValues.Add(m_iPages);

			// document name
			if (m_strDocument != null)
			{
				lValues.Add(DevJobLog.dfDocument.name);
				lValues.Add(m_strDocument);
			}

			// job type - PSV-2417
			if (m_strType != null)
			{
				lValues.Add(DevJobLog.dfJobType.name);
				lValues.Add(m_strType);
			}

			// username
			if (m_strUser != null)
			{
				lValues.Add(DevJobLog.dfUserID.name);
				// The username string is sent in the UserID slot; PrepareDataForDb swaps it for an
				// ID before insert.
				lValues.Add(m_strUser);
			}

			// jalog - the raw data itself
			if (m_RawData != null)
			{
				lValues.Add(DevJobLog.dfJALog.name);
				lValues.Add(m_RawData);
			}

			// insert simplex if it's 0 or greater
			if (-1 != iSimplex)
			{
				lValues.Add(DevJobLog.dfSimplex.name);
				lValues.Add(iSimplex);
			}
			// insert duplex if it's 0 or greater
			if (-1 != iDuplex)
			{
				lValues.Add(DevJobLog.dfDuplex.name);
				lValues.Add(iDuplex);
			}
			if (-1 != iColor)
			{
				lValues.Add(DevJobLog.dfColor.name);
				lValues.Add(iColor);
			}
			if (-1 != iMono)
			{
				lValues.Add(DevJobLog.dfMono.name);
				lValues.Add(iMono);
			}
			if (-1 != iSheets)
			{
				lValues.Add(DevJobLog.dfSheets.name);
				lValues.Add(iSheets);
			}

			if (DateTime.MinValue != dtStart)
			{
				lValues.Add(DevJobLog.dfStartTime.name);
				lValues.Add(dtStart);
			}
			if (DateTime.MinValue != dtEnd)
			{
				lValues.Add(DevJobLog.dfEndTime.name);
				lValues.Add(dtEnd);
			}
			if (DateTime.MinValue != dtRetrieved)
			{
				lValues.Add(DevJobLog.dfRetrievedTime.name);
				lValues.Add(dtRetrieved);
			}

			return lValues.ToArray();
		}
	}
}
