using System;
using System.Collections.Generic;
using OBTAVEL.Common;
using System.ServiceProcess;

namespace OBTAVEL.Common.Accounting
{
	/// <summary>
	/// details about printer passed to the B6500/B6300 job accounting route
	/// </summary>
	public class PrinterDetails
	{
		public string strIPAddress;				///< printer IP address
		/// <summary>
		/// Both retrieval paths read p.P_ID, so p must not be null.
		/// </summary>
		public PSVPrinter p;					///< pointer to existing PSVPrinter file
		public string CurrentPageCount;			///< current page count
		public DateTime dtCollection;			///< date of collection
		/// <summary>
		/// collected values against the oid
		/// </summary>
		public Dictionary<int, string> dSnmpCollectedValues;

		/// <summary>
		/// default constructor
		/// </summary>
		/// <param name="IPAddress">Printer ip address</param>
		/// <param name="p">pointer to PSVPrinter structure with model and printer type info</param>
		/// <param name="sCurrentPageCount">current total page count</param>
		/// <param name="dt">date time of collection</param>
		/// <param name="dSnmpCollectedValues">collected values against the oid</param>
		public PrinterDetails(string IPAddress, PSVPrinter p, string sCurrentPageCount, DateTime dt, 
			Dictionary<int, string> dSnmpCollectedValues)
		{
			this.strIPAddress = IPAddress;
			this.p = p;
			this.CurrentPageCount = sCurrentPageCount;
			this.dtCollection = dt;
			this.dSnmpCollectedValues = dSnmpCollectedValues;
		}
	}
}
