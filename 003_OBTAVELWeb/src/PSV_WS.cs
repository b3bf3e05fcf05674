/*
 * Exposes printer and status data from the PSV database as an ASMX web service. Each database
 * method opens a PSVDB on demand through GetPdb, reads rows through its reader, and closes it in
 * finally through DisposePdb, so the pdb field does not stay open between calls. ReadPrinter
 * consumes the reader's current row, so it is called only inside a Read loop. Failures surface as
 * a generic exception, as an error string with a null output array for GetProperties, or unchanged
 * for StatusCodes. Methods without [WebMethod] are not published by the service.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Xml.Serialization;
using System.Web;
using System.Web.Services;
using System.Web.Services.Protocols;
using OutputManagement2;
using PSVCore;
using OBTAVEL.Common;
using OBTAVEL.DataDict;
using System.Collections.Generic;

namespace OBTAVEL.Web
{
	[WebService(Namespace="http://webservice.example/")]
	[WebServiceBinding(ConformsTo=WsiProfiles.BasicProfile1_1)]
	public class PSV_WS : System.Web.Services.WebService
	{
		#region MyCode

		/// <summary>
		/// These nested types serialize each field as an XML attribute rather than as a child
		/// element.
		/// </summary>
		public class VarVal
		{
			[XmlAttribute] public int P_ID;
			[XmlAttribute] public int Key;
			[XmlAttribute] public string Value;
			[XmlAttribute] public DateTime Updated;
		}
		public class VarValName
		{
			[XmlAttribute] public int P_ID;
			[XmlAttribute] public int Key;
			[XmlAttribute] public string Name;
			[XmlAttribute] public string Value;
			[XmlAttribute] public DateTime Updated;
		}
		public class VarKey
		{
			[XmlAttribute] public int Key;
			[XmlAttribute] public string Name;
			[XmlAttribute] public string Desc;
			[XmlAttribute] public int EqKey;
		}
		//===============================================
		public class StatusSeverity
		{
			[XmlAttribute] public int ID;
			[XmlAttribute] public string Name;
		}
		//===============================================
		public class P
		{
			[XmlAttribute] public int k;
			[XmlAttribute] public string v;
		}
		/// <summary>
		/// An Item is a list of P key/value pairs.
		/// </summary>
		public class Item : List<P> { }

		/// <summary>
		/// Connection for the current call; null outside a database method.
		/// </summary>
		PSVDB pdb;

		#endregion

		public PSV_WS() {
			//CODEGEN: This call is required by the ASP.NET Web Services Designer
			InitializeComponent();
		}

		#region Component Designer generated code
		
		//Required by the Web Services Designer 
		private IContainer components;
		        
		//NOTE: The following procedure is required by the Web Services Designer
		//It can be modified using the Web Services Designer.  
		//Do not modify it using the code editor.
		[System.Diagnostics.DebuggerStepThrough]
		private void InitializeComponent()
		{
			components = new System.ComponentModel.Container();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing && components != null )
				components.Dispose();
			base.Dispose(disposing);	
		}
		
		#endregion
		
		public string AboutData()
		{
			return "Hello Data!";
		}
		//================================================
		[WebMethod]
		public PSV_Printer[] AllPrinters()
		{
			return ReadPrinters(false);
		}
		//================================================
		[WebMethod]
		public PSV_Printer[] Printers()
		{
			return ReadPrinters(true);
		}
		//================================================
		PSV_Printer[] ReadPrinters(bool bActiveOnly)
		{
			try {
				GetPdb(); 
				List<PSV_Printer> printers = new List<PSV_Printer>();
				// Only rows with Type 0 that also meet Engine.RSIDCONDITION are listed. Printers()
				// further requires Status=0, and results are ordered by address, then name.
				string command = "SELECT * FROM [Printer] Where [Type]=0 " + Engine.RSIDCONDITION;
				if (bActiveOnly) command += " And [Status]=0";
				command += " ORDER BY Address, Name";
				pdb.db.GetReader(command);
				while(pdb.db.Read()) 
				{
					ReadPrinter(printers);
				}
				return printers.ToArray();
			} catch {				
				// Any failure, including a connection error from GetPdb, is replaced by this
				// generic message, and the original exception is not passed on.
				throw new Exception("Error reading database");
			} finally {
				DisposePdb();
			}
		}
		//================================================
		void ReadPrinter(List<PSV_Printer> aPrinters)
		{
			PSV_Printer printer;
			printer = default(PSV_Printer);
			printer.P_ID = pdb.db.ReadInt0("P_ID");
			// Embedded NUL characters become spaces, since XML serialization of the response
			// cannot carry them.
			printer.Address = pdb.db.ReadStrE("Address").Replace('\0', ' ');
			printer.Model =pdb.db.ReadStrE("model").Replace('\0', ' ');
			printer.Name = pdb.db.ReadStrE("name").Replace('\0', ' ');
			printer.Location = pdb.db.ReadStrE("location").Replace('\0', ' ');
			printer.MACaddress = pdb.db.ReadStrE("MACaddress").Replace('\0', ' ');
			printer.Contact = pdb.db.ReadStrE("Contact").Replace('\0', ' ');
			printer.Status = pdb.db.ReadInt0("Status");
			printer.LastUpdate = pdb.db.ReadDt("LastUpdate");

			aPrinters.Add(printer);
		}

		//================================================
		[WebMethod]
		public PSV_Printer[] Address2Printers(string Address)
		{
			try {
				GetPdb(); 
				// The address is matched exactly, with single quotes doubled inside the literal
				// and null treated as empty. Unlike ReadPrinters, there is no Type, RSID or status
				// filter.
				string command = "SELECT * FROM [Printer] Where [Address]='" + (Address ?? "").Replace("'", "''") + "'";
				pdb.db.GetReader(command);
				List<PSV_Printer> printers = new List<PSV_Printer>();
				while(pdb.db.Read()) 
				{
					ReadPrinter(printers);
				}
				return printers.ToArray();
			} catch  {				
				throw new Exception("Error reading database");
			} finally {
				DisposePdb();
			}
		}
		//================================================
		void GetPdb()
		{
			// Reuses an already open connection. Otherwise, a failed connection-string lookup
			// throws Connection Error.
			if (pdb != null) return;
			string connectionString;
			PSVCore.PSVDBType dbType;
			if (!Engine.GetConnectionString(out connectionString, out dbType)) throw new Exception("Connection Error");
			pdb = new PSVDB(connectionString, dbType);
		}
		void DisposePdb()
		{
			// Does nothing when no connection is open; clearing the field lets the next GetPdb
			// reconnect.
			if (pdb == null) return;
			pdb.Dispose();
			pdb = null;
		}
		//================================================
		[WebMethod]
		public string GetProperties(int P_ID, out PSV_Property[] Properties)
		{ 
			try {
				ArrayList props = new ArrayList();
				OBTAVEL.DataDict.DataDictReader dd = PsvConfig.datadict;
				GetPdb(); 
				pdb.db.GetReader("SELECT * FROM [VarVal] Where [P_ID]=" + P_ID);
				while(pdb.db.Read()) 
				{
					PSV_Property prop;
					prop = default(PSV_Property);
					int key = pdb.db.ReadInt0("Key");
					prop.Key = key;
					// The name comes from the data dictionary's string 11 for the key; the
					// fallbacks below run only when that string is empty.
					string name = dd.StringName(key, 11);
					if (name == "") {
						KeyElement ke = dd.GetKey(key);
						// a key that collection numbered itself (the usage report's counters, negative) is the VarKey table's
						if (ke == null) name = PSVVarKey.GetAttrName(key);
						else if (ke.keEqToVar != null) name = dd.StringName(ke.keEqToVar.iKey, 11);
					}
					prop.Name = name;
					prop.Value = pdb.db.ReadStrE("Value");
					// DT is read as text and converted with the current culture; an unparseable
					// value jumps to the catch and fails the whole call.
					prop.DateTime = Convert.ToDateTime(pdb.db.ReadStrE("DT"));
					props.Add(prop);
				}
				Properties = (PSV_Property[])props.ToArray(System.Type.GetType("PSV_Property"));
				// An empty string signals success. The catch below instead nulls Properties and
				// returns the message prefixed with Error [GetProperties].
				return ""; // OK
			} catch (Exception e) {				
				Properties = null;
				return "Error [GetProperties]: " + e.Message;
			} finally {
				DisposePdb();
			}
		}

		//================================================
		public string GetVarVals(int P_ID, out VarVal[] VarVals)
		{
			// Not a web method; it always yields a null array and an empty result string.
			VarVals = null;
			return "";
		}
		//================================================
		public string GetVarValNames(int P_ID, out VarValName[] VarValNames)
		{
			VarValNames = null;
			return "";
		}
		//================================================
		public string GetVarLogs(int P_ID, DateTime FromDate, out VarVal[] VarLogs)
		{
			VarLogs = null;
			return "";
		}

		//================================================
		public string GetVarKeys(out VarKey[] VarKeys)
		{
			VarKeys = null;
			return "";
		}

		public VarVal[] GetData()
		{
			return null;
		}
		[WebMethod]
		public string AboutVersion()
		{
			return PsvConfig.Version;
		}
		#region code for Coding Course
		//========================================================
		[WebMethod]
		public DD2DB.StatusCode[] StatusCodes()
		{
			try {
				GetPdb(); 
				List<DD2DB.StatusCode> items = new List<DD2DB.StatusCode>(); 
				// There is no catch here, so a database error reaches the caller unchanged, while
				// finally still closes the connection.
				pdb.db.GetReader("SELECT * FROM [StatusCode]");
				while(pdb.db.Read()) 
				{
					DD2DB.StatusCode code = new DD2DB.StatusCode();
					code.Code = pdb.db.ReadStrN("Code");
					code.Description = pdb.db.ReadStrN("Description");
					code.Key = pdb.db.ReadInt0("Key"); 
					code.Severity = pdb.db.ReadInt0("Severity"); 
					code.DefaultSeverity = pdb.db.ReadInt0("DefaultSeverity"); 
					items.Add(code);
				}
				return items.ToArray(); // OK
			} finally {
				DisposePdb();
			}
		}
		//========================================================
		[WebMethod]
		public StatusSeverity[] StatusSeverityNames()
		{
			// Each severity's ID is its array index: OK is 0, Info 1, Warning 2, Error 3 and
			// Unknown 4.
			string[] sevName=new string[]{
											 "OK", "Info", "Warning", "Error", "Unknown" };
			List<StatusSeverity> sevs = new List<StatusSeverity>();
			for (int i = 0; i < sevName.Length; i++) {
				StatusSeverity sev = new StatusSeverity();
				sev.ID = i;
				sev.Name = sevName[i];
				sevs.Add(sev);
			}
			return sevs.ToArray(); // OK
		}
		//========================================================
		public List<Item> UsageReport()
		{
			// Not a web method; it returns three identical items, each holding the pairs 1/one and
			// 2/two.
			List<Item> items = new List<Item>();
			for (int i = 0; i < 3; i++) {
				Item item = new Item();
				P p1 = new P();
				p1.k = 1;
				p1.v = "one";
				item.Add(p1);
				P p2 = new P();
				p2.k = 2;
				p2.v = "two";
				item.Add(p2);
				items.Add(item);
			}
			return items;
		}
		//========================================================
		#endregion
	}
}
