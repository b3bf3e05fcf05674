/*
 * Wraps one database connection and gives printer discovery, printer detail, logging, per-printer
 * variable storage, config rows and native backup, restore and rename on top of it. Each instance
 * loads its connection in a constructor and every method reaches it through the db property,
 * mostly opening one reader at a time and closing it with CloseReader before the next query or
 * write. The three VarVal and VarLog parameter sets are built on first use and then reused by
 * position, so one instance keeps that state across calls. Backup, restore and rename choose their
 * behaviour from the concrete database class and read file or catalog names out of the connection
 * string. Progress and errors for backup and restore go out through the wStsEvent event.
 */
#region Using
using PSVCore;
using System;
using System.Data;
using System.Collections;
using System.Data.Common;
using System.Text;
using System.Security.Cryptography;
#endregion Using

namespace OBTAVEL.Common
{
	/// <summary>
	/// Owns the loaded database and disposes it in Dispose; most methods turn exceptions into a
	/// failure result instead of throwing.
	/// </summary>
	public class PSVDB : PSVCore.PsvCoreBase, IDisposable
	{
		/// <summary>
		/// Built on the first InsertVarVal call and reused afterwards by overwriting values by
		/// index; see InsertVarVal.
		/// </summary>
		PSVCore.ObtavelDatabase.SqlParams spInsertVarVal = null;
		PSVCore.ObtavelDatabase.SqlParams spUpdateVarVal = null;
		PSVCore.ObtavelDatabase.SqlParams spInsertVarLog = null;
		/// <summary>
		/// The loaded database; the db property returns it and Dispose disposes it.
		/// </summary>
		PSVCore.ObtavelDatabase _DBCore;
		public PSVCore.PSVDBType dbType;

		/// <summary>
		/// Uses the connection string and database type from PsvConfig.
		/// </summary>
		public PSVDB()
		{
			dbType = PsvConfig.DbType;
			_DBCore = PSVCore.ObtavelDatabase.Load(PsvConfig.ConnectionString, dbType);
		}

		/// <summary>
		/// Returns a separate database from the same PsvConfig settings, not wrapped in a PSVDB, so
		/// the caller must dispose it.
		/// </summary>
		public static PSVCore.ObtavelDatabase New()
		{
			return PSVCore.ObtavelDatabase.Load(PsvConfig.ConnectionString, PsvConfig.DbType);
		}

		public PSVDB(string connection, PSVCore.PSVDBType dbtype)
		{
			dbType = dbtype;
			_DBCore = PSVCore.ObtavelDatabase.Load(connection, dbtype);
		}

		/// <summary>
		/// Disposes the wrapped database, after which no other member of this instance can run
		/// queries.
		/// </summary>
		public void Dispose()
		{
			db.Dispose();
		}

		public delegate void wStsDelegate(string sMsg);
		private PSVDB.wStsDelegate gh;
		public event PSVDB.wStsDelegate wStsEvent
		{
			// Synchronized add and remove lock the instance, so subscribing from several threads
			// does not lose handlers.
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			add
			{
				gh += value;
			}
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			remove
			{
				gh -= value;
			}
		}
		/// <summary>
		/// Sends a status message to the subscribed handlers and does nothing when there are none.
		/// </summary>
		protected void wSts(string sMsg)
		{
			if (gh != null)
				gh(sMsg);
		}

		/// <summary>
		/// Passes null through unchanged; any other value has its single quotes escaped by
		/// Engine.EscapeSingleQuote before it is put inside a quoted SQL literal.
		/// </summary>
		private static string EscapeSql(string sValue)
		{
			return sValue == null ? null : Engine.EscapeSingleQuote(sValue);
		}

		public PSVCore.ObtavelDatabase db
		{
			get { return _DBCore; }
		}

		/// <summary>
		/// Returns code "0" on success and "1" with a message on bad input or any exception, and
		/// the finally block closes the reader on every path.
		/// </summary>
		public PSVReturn GetPrintersInRange(string sSubnetID, ref DiscoveredPrinter[] existingPrinters,
			Hashtable htAllPrintersinDB)
		{
			try
			{
				int iSubnetID;
				// The subnet id is parsed to an int before it is appended to the SQL text; for
				// example "12a" returns "Invalid subnet id" without querying.
				if (!int.TryParse(sSubnetID, out iSubnetID))
					return new PSVReturn("1", "Invalid subnet id");

				string sSql = "SELECT P_ID, Address,MACaddress, Model, Location  FROM Printer  WHERE SubnetID = " +
					iSubnetID;

				DbDataReader rdr = db.GetReader(sSql);
				ArrayList arPrinters = new ArrayList();

				// Each printer row in the subnet becomes one DiscoveredPrinter, with null columns
				// read as empty strings through ToString.
				while (rdr.Read())
				{
					DiscoveredPrinter dp = new DiscoveredPrinter();
					dp.PID = rdr.GetInt32(rdr.GetOrdinal("P_ID"));
					dp.ipaddress = rdr.GetValue(rdr.GetOrdinal("Address")).ToString();
					dp.macaddress = rdr.GetValue(rdr.GetOrdinal("MACaddress")).ToString();
					dp.model = rdr.GetValue(rdr.GetOrdinal("Model")).ToString();
					arPrinters.Add(dp);
				}

				// The ref array is replaced by a new array sized exactly to the rows read, so zero
				// rows gives an empty array, not null.
				existingPrinters = new DiscoveredPrinter[arPrinters.Count];

				arPrinters.CopyTo(existingPrinters);

				// if hashtable is not null fill it
				if (htAllPrintersinDB != null)
				{
					// Maps Address to MACaddress for every row with TYPE 0 and RS_ID 0, whatever
					// the subnet; when two rows share an address, the later row overwrites the
					// earlier one.
					sSql = "SELECT P_ID, Address, MACaddress FROM [PRINTER] WHERE [TYPE]=0 AND RS_ID=0";
					rdr = db.GetReader(sSql);
					while (rdr.Read())
					{
						htAllPrintersinDB[rdr.GetValue(rdr.GetOrdinal("Address")).ToString()] =
							rdr.GetValue(rdr.GetOrdinal("MACaddress")).ToString();
					}
				}
				return new PSVReturn("0", "Success");

			}
			catch (Exception err)
			{
				return new PSVReturn("1", err.Message);
			}
			finally
			{
				db.CloseReader();
			}
		}

		public PSVReturn UpdatePrinterDetails(int iPID, string sMacAddress, string sNewIPAddress, string sModel,
			string sCommunity, bool bNewIPAddress)
		{
			try
			{
				// When bNewIPAddress is true the method returns code "0" at once and writes
				// nothing.
				if (bNewIPAddress) return new PSVReturn("0", "???");

				int iSiteID = -1;

				IDataReader idr;
				string sSql;
				// The Subnet row whose P_ID matches gives the SubnetID that is written back; with
				// no matching row the printer is saved with SubnetID -1.
				sSql = "SELECT [ID] FROM [Subnet] WHERE P_ID=" + iPID;
				idr = db.GetReader(sSql);
				if (idr.Read())
				{
					iSiteID = idr.GetInt32(idr.GetOrdinal("ID"));
				}
				db.CloseReader();

				PsvDatabase.SqlParams p = new PsvDatabase.SqlParams("Printer");
				p.SetEq("LastUpdate", DateTime.Now, DType.DATE);
				p.SetEq("Address", sNewIPAddress, DType.STR);
				p.SetEq("MACaddress", sMacAddress, DType.STR);
				p.SetEq("Model", sModel, DType.STR);
				p.SetEq("community", sCommunity, DType.STR);
				p.SetEq("SubnetID", iSiteID, DType.INT);
				p.WhereEq("P_ID", iPID, DType.INT);

				// Success needs exactly one affected row; zero rows, such as an unknown P_ID,
				// reports failure.
				if (1 == db.ExecSqlUpdateParams(p))
				{
					return new PSVReturn("0", "Success");
				}
				else
				{
					return new PSVReturn("1", "Fail: Could not update the database.");
				}
			}
			catch (Exception err)
			{
				return new PSVReturn("1", err.Message);
			}
			finally
			{
				db.CloseReader();
			}
		}

		/// <summary>
		/// Run this function to write to log
		/// </summary>
		/// <param name="dtDate">TimeStamp</param>
		/// <param name="sUser">Lingon</param> 
		/// <param name="sStatus">OK or Fail</param>
		public PSVReturn WriteLog(DateTime dtDate, string sUser, int iP_ID, string sOperation,
			string sStatus, string sIPAddress, string sMACAddress)
		{
			try
			{
				// Inserts a single SmartConfigLog row; the affected row count is not checked, so
				// only an exception yields code "1".
				PsvDatabase.SqlParams p = new PsvDatabase.SqlParams("SmartConfigLog");
				p.SetEq("DateTime", dtDate, DType.DATE);
				p.SetEq("User", sUser, DType.STR);
				p.SetEq("Operation", sOperation, DType.STR);
				p.SetEq("Status", sStatus, DType.STR);
				p.SetEq("P_ID", iP_ID, DType.INT);
				p.SetEq("MACAddress", sMACAddress, DType.STR);
				p.SetEq("IPAddress", sIPAddress, DType.STR);

				db.ExecSqlInsertParams(p);

				return new PSVReturn("0", "Success");
			}
			catch (Exception err)
			{
				return new PSVReturn("1", err.Message);
			}
		}

		/// <summary>
		/// For a new printer it copies Name, Location and Contact from the group row (Type 1, P_ID
		/// equal to the parsed sGroup) onto printer iPID. Otherwise it only reads the printer's own
		/// values into the ref parameters.
		/// </summary>
		public PSVReturn UpdateNameLocationOfPrinter(int iPID, string sIPAddress, string sGroup, ref string sName,
			ref string sLocation, ref string sContact, bool bNewPrinter)
		{
			try
			{
				string sSql;
				if (bNewPrinter)
				{
					int iGroup;
					if (!int.TryParse(sGroup, out iGroup))
						return new PSVReturn("1", "Invalid group id");
					sSql = "Select Name, Location, Contact from [Printer] Where Type=1 And P_ID=" + iGroup;
				}
				else
				{
					sSql = "Select Name, Location, Contact from [Printer] Where P_ID=" + iPID;
				}
				DbDataReader dr = db.GetReader(sSql);
				// With no matching row the ref parameters keep the values the caller passed in.
				if (dr.Read())
				{
					sName = db.ReadStrE("Name");
					sLocation = db.ReadStrE("Location");
					sContact = db.ReadStrE("Contact");
				}
				db.CloseReader();
				if (bNewPrinter)
				{
					// Replaces the "branch:" text in the copied name before it is saved to the new
					// printer.
					sName = sName.Replace("branch:", "B6300 loc ");
					PsvDatabase.SqlParams p = new PsvDatabase.SqlParams("Printer");
					p.SetEq("LastUpdate", DateTime.Now, DType.DATE);
					p.SetEq("Name", sName, DType.STR);
					p.SetEq("Location", sLocation, DType.STR);
					p.SetEq("Contact", sContact, DType.STR);
					p.WhereEq("P_ID", iPID, DType.INT);

					db.ExecSqlUpdateParams(p);
				}

				return new PSVReturn("0", "success");
			}
			catch (Exception err)
			{
				// Closes the reader on failure, because this method has no finally block.
				db.CloseReader();
				return new PSVReturn("1", err.Message);
			}
		}

		public PSVReturn GetUserName(int sUID, out string sUserName)
		{
			// sUserName is empty unless a row is found, and a missing user returns code "1" with
			// "can not read db".
			sUserName = "";
			try
			{
				string sSql = "Select Name from [User] Where U_ID=" + sUID;
				IDataReader idr = db.GetReader(sSql);
				if (idr.Read())
				{
					sUserName = db.ReadStrE("Name");
					return new PSVReturn("0", "success");

				}
				return new PSVReturn("1", "can not read db");
			}
			catch (Exception err)
			{
				return new PSVReturn("1", err.Message);
			}
			finally
			{
				db.CloseReader();
			}
		}

		/// <summary>
		/// Passes straight to ActionLog.Insert on this instance's database and returns its result.
		/// </summary>
		public int PopulateActionLog(int SiteID, int SC_ID, int Type, int Status, string Message)
		{
			return ActionLog.Insert(db, SiteID, SC_ID, Type, Status, Message);
		}

		/// <summary>
		/// Opens and disposes its own database for each call and logs with SiteID and SC_ID set to
		/// 0.
		/// </summary>
		public static void LogAction(System.DateTime started, int type, int status, string message)
		{
			using (PsvDatabase db = EditionOption.NewPsvDatabase())
			{
				ActionLog.Insert(db, 0, 0, type, status, message);
			}
		}

		/// <summary>
		/// Reads the newest DateTime for the given action type from the first row of a descending
		/// sort, or null when that type has no rows.
		/// </summary>
		public static DateTime? GetLastLoggedActionDT(int type)
		{
			DateTime? dt = null;
			using (PsvDatabase db = EditionOption.Current.GetPsvDatabase())
			{
				if (db.DotSql.Select.Top(1)
					.Fld("DateTime").From.Tbl("ActionLog")
					.Where.Fld("Type").EQ.Int(type)
					.OrderBy.Fld("DateTime").Desc
					.Read())
				{
					dt = db.ReadDtn("DateTime");
				}
			}
			return dt;
		}

		#region VarVal & VarLog Functions

		/// <summary>
		/// Using primary key(Printer+Key) get 'Value'
		/// </summary>
		/// <param name="iP_ID">Printer</param>
		/// <param name="iKey">Variable</param>
		/// <returns>Value</returns>
		public string GetVarVal(int iP_ID, int iKey)
		{
			try
			{
				DbDataReader odr = db.GetReader("SELECT [Value] FROM [VarVal] WHERE [P_ID]=" + iP_ID + " AND [Key]=" + iKey);

				if (odr.Read())
					return db.ReadStrN("Value");
			}
			catch (Exception ex)
			{
				Engine.LogError(ex);
			}
			finally
			{
				db.CloseReader();
			}
			return null;
		}

		/// <summary>
		/// Tries an update first and inserts only when the update affects no rows or fails. For a
		/// new (P_ID, Key) pair, the update returns false and the insert creates the row.
		/// </summary>
		public bool SaveVarVal(int iP_ID, int iKey, string sValue, DateTime dt)
		{
			if (UpdateVarVal(iP_ID, iKey, sValue, dt))
				return true;
			return InsertVarVal(iP_ID, iKey, sValue, dt);
		}

		public bool UpdateVarVal(int iP_ID, int iKey, string sValue, DateTime dt)
		{
			try
			{
				// The first call adds the where and set parameters in this order, and later calls
				// overwrite them by index, so where 0 is P_ID, where 1 is KEY, set 0 is VALUE and
				// set 1 is DT. Changing the order of the calls above breaks these indexes.
				if (spUpdateVarVal == null)
				{
					spUpdateVarVal = new PsvDatabase.SqlParams("VarVal");
					spUpdateVarVal.WhereEq("P_ID", iP_ID, DType.INT);
					spUpdateVarVal.WhereEq("KEY", iKey, DType.INT);
					spUpdateVarVal.SetEq("VALUE", sValue, DType.STR);
					spUpdateVarVal.SetEq("DT", dt, DType.DATE);
				}
				else
				{
					spUpdateVarVal.lWhereParams[0].value = iP_ID;
					spUpdateVarVal.lWhereParams[1].value = iKey;
					spUpdateVarVal.lParams[0].value = sValue;
					spUpdateVarVal.lParams[1].value = dt;
				}

				// Only an exact PsvDatabaseSql instance uses the sVarValUpdate stored procedure;
				// every other type gets a generated UPDATE. Either path counts as success only
				// when more than zero rows change.
				if (db.GetType() == typeof(PsvDatabaseSql))
					return db.ExecSpParam(spUpdateVarVal, "sVarValUpdate") > 0;
				else
					return db.ExecSqlUpdateParams(spUpdateVarVal) > 0;
			}
			catch { return false; }
		}

		public bool InsertVarVal(int iP_ID, int iKey, string sValue, DateTime dt)
		{
			try
			{

				// Same reuse scheme as the update: the four set parameters sit at indexes 0 to 3
				// in the order P_ID, KEY, VALUE, DT.
				if (spInsertVarVal == null)
				{
					spInsertVarVal = new PsvDatabase.SqlParams("VarVal");
					spInsertVarVal.SetEq("P_ID", iP_ID, DType.INT);
					spInsertVarVal.SetEq("KEY", iKey, DType.INT);
					spInsertVarVal.SetEq("VALUE", sValue, DType.STR);
					spInsertVarVal.SetEq("DT", dt, DType.DATE);
				}
				else
				{
					spInsertVarVal.lParams[0].value = iP_ID;
					spInsertVarVal.lParams[1].value = iKey;
					spInsertVarVal.lParams[2].value = sValue;
					spInsertVarVal.lParams[3].value = dt;
				}
				if (db.GetType() == typeof(PsvDatabaseSql))
					return db.ExecSpParam(spInsertVarVal, "sVarValInsert") > 0;
				else
					return db.ExecSqlInsertParams(spInsertVarVal) > 0;
			}
			catch { return false; }
		}

		public bool InsertVarLog(int iP_ID, int iKey, string sValue, DateTime dt)
		{
			try
			{
				// VarLog uses different column names (Printer, Key, Value, DateTime), but the
				// index order 0 to 3 follows the same pattern as VarVal.
				if (spInsertVarLog == null)
				{
					spInsertVarLog = new PsvDatabase.SqlParams("VarLog");
					spInsertVarLog.SetEq("Printer", iP_ID, DType.INT);
					spInsertVarLog.SetEq("Key", iKey, DType.INT);
					spInsertVarLog.SetEq("Value", sValue, DType.STR);
					spInsertVarLog.SetEq("DateTime", dt, DType.DATE);
				}
				else
				{
					spInsertVarLog.lParams[0].value = iP_ID;
					spInsertVarLog.lParams[1].value = iKey;
					spInsertVarLog.lParams[2].value = sValue;
					spInsertVarLog.lParams[3].value = dt;
				}

				// Exceptions from either path are swallowed and reported as false.
				if (db.GetType() == typeof(PsvDatabaseSql))
					return db.ExecSpParam(spInsertVarLog, "sVarLogInsert") > 0;
				else
					return db.ExecSqlInsertParams(spInsertVarLog) > 0;
			}
			catch { return false; }
		}

		#endregion

		#region Data Stores

		/// <summary>
		/// This function updates the config table
		/// </summary>
		public bool UpdateConfigRow(int iKey, string sValue, string sDesc, string sCl)
		{
			// Updates the Value of the Config row with key iKey and inserts a full row when no row
			// matched. Exceptions are rethrown to the caller, not turned into false.
			string sSql = null;

			try
			{
				if (sValue != null)
				{
					// Each non-null argument is escaped and wrapped in single quotes here, so the
					// SQL below appends them without adding quotes.
					sValue = "'" + Engine.EscapeSingleQuote(sValue) + "'";
				}
				else sValue = "";

				if (sDesc != null)
				{
					sDesc = "'" + Engine.EscapeSingleQuote(sDesc) + "'";
				}
				else sDesc = "";

				if (sCl != null)
				{
					sCl = "'" + Engine.EscapeSingleQuote(sCl) + "'";
				}
				else sCl = "";

				sSql = "UPDATE [Config] SET [Config].[Value] = " + sValue +
					" WHERE [Config].[Key] = " + iKey;
				int iRowsEffected = db.ExecSql(sSql);

				// Zero affected rows means the key does not exist yet, so a new row is inserted
				// with key, description, value and class.
				if (iRowsEffected == 0) // new row insert
				{
					sSql = "INSERT INTO Config([Key], [Desc], [Value], [Class]) " +
						"VALUES(" + iKey + ", " + sDesc + "," + sValue + ", " + sCl + " )";
					db.ExecSql(sSql);
				}

				return true;
			}
			catch (Exception err)
			{
				throw err;
			}
		}	//end UpdateConfigRow

		/// <summary>
		/// An empty array returns false. Each printer is still attempted after a failure, and the
		/// results are ANDed. For example, with three printers where the second fails, the result
		/// is false but the third is still updated.
		/// </summary>
		public bool UpdatePrinterPWD(PSVPrinter[] psvPrinter)
		{
			bool ret = true;

			try
			{
				if (psvPrinter.Length < 1) return false;

				for (int i = 0; i < psvPrinter.Length; i++)
				{
					try
					{
						ret &= UpdatePrinterPWD(psvPrinter[i].P_ID, psvPrinter[i].Pwd);
					}
					catch { ret = false; }
				}

				return ret;
			}
			catch { return false; }
		}

		public bool UpdatePrinterPWD(int iPID, string sPWD)
		{
			try
			{
				// A null password yields '' in the SQL, because EscapeSql returns null and
				// concatenation treats it as empty.
				string sSql = "UPDATE [Printer] SET  [Printer].[Pwd] = '" + EscapeSql(sPWD) + "' WHERE [Printer].[P_ID] = " + iPID;
				return db.ExecSql(sSql) > 0;
			}
			catch { return false; }
		}

		public bool UpdatePrinterContact(int iPID, PPIDData ppidData)
		{
			try
			{
				PsvDatabase.SqlParams p = new PsvDatabase.SqlParams("Printer");
				p.SetEq("LastUpdate", DateTime.Now, DType.DATE);
				p.SetEq("Name", ppidData.sName, DType.STR);
				p.SetEq("Location", ppidData.sLocation, DType.STR);
				p.SetEq("Contact", ppidData.sContact, DType.STR);
				p.WhereEq("P_ID", iPID, DType.INT);

				return db.ExecSqlUpdateParams(p) > 0;
			}
			catch { return false; }
		}

		/// <summary>
		/// Has no try block, so database exceptions reach the caller. With a SaveType other than
		/// INSERT or UPDATE, nothing is written and the result is false.
		/// </summary>
		public bool SavePrinterDiscovery(PsvDatabase.SaveType st, ref int p_id, string address, string MACaddress, string model,
			string name, string location, string contact, int SubnetID, string protocol, int Status)
		{
			if (st == PsvDatabase.SaveType.INSERT)
			{
				// Before inserting, it looks for a printer with the same MAC whose Status and
				// RS_ID are each 0 or null. A match switches the save to an UPDATE of that P_ID,
				// so rediscovery does not add a second row.
				db.DotSql.Select.Fld("P_ID").From.Tbl("Printer").Where.Fld("MACaddress").EQ.Val(MACaddress).And.LP
					.Fld("Status").EQ.Val(0).Or.Fld("Status").Is.Null.RP.And.LP.Fld("RS_ID").EQ.Val(0).Or.Fld("RS_ID").Is.Null.RP
					.GetReader();
				if (db.Read())
				{
					p_id = db.ReadInt0("P_ID");
					st = PsvDatabase.SaveType.UPDATE;
				}
			}

			PsvDatabase.SqlParams p = new PsvDatabase.SqlParams("Printer");
			int rtnval = 0;

			p.SetEq("Address", address, DType.STR);
			p.SetEq("MACaddress", MACaddress, DType.STR);
			p.SetEq("Model", model, DType.STR);
			p.SetEq("Name", name, DType.STR);
			p.SetEq("Location", location, DType.STR);
			p.SetEq("Contact", contact, DType.STR);
			p.SetEq("SubnetID", SubnetID, DType.INT);
			// Discovered printers are always saved with Type 0, which is the type
			// GetPrintersInRange uses to fill its address table.
			p.SetEq("Type", 0, DType.INT);
			p.SetEq("Status", Status, DType.INT);
			p.SetEq("LastUpdate", DateTime.Now, DType.DATE);
			p.SetEq("Protocol", protocol, DType.STR);

			if (st == PsvDatabase.SaveType.INSERT)
			{
				// A new P_ID comes from GetNextID and is returned to the caller through the ref
				// parameter.
				p_id = db.GetNextID("Printer", "P_ID");
				p.SetEq("P_ID", p_id, DType.INT);
				rtnval = db.ExecSqlInsertParams(p);
			}
			else if (st == PsvDatabase.SaveType.UPDATE)
			{
				p.WhereEq("P_ID", p_id, DType.INT);
				rtnval = db.ExecSqlUpdateParams(p);
			}

			return rtnval != 0;
		}

		public bool SavePrinterGroup(int ParentP_ID, int P_ID)
		{
			// Inserts one parent-child row and returns true when any row was inserted; exceptions
			// propagate.
			PsvDatabase.SqlParams p = new PsvDatabase.SqlParams("PrinterGroup");
			p.SetEq("ParentP_ID", ParentP_ID, DType.INT);
			p.SetEq("P_ID", P_ID, DType.INT);
			p.SetEq("LastUpdate", DateTime.Now, DType.DATE);

			int rtnval = db.ExecSqlInsertParams(p);
			if (rtnval != 0)
			{
				return true;
			}

			return false;
		}

		#endregion

		#region Native backup / restore

		/// <summary>
		/// Uses is, so subclasses of each database type match here, unlike NativeRestore which
		/// compares exact types. An unsupported type reports through the status event and then
		/// still reaches the final return true.
		/// </summary>
		public bool NativeBackup(string sBackupFile)
		{
			wSts("Database backup started...");
			if (db is PsvDatabaseAccess)
			{
				string sConn = "";
				int startIndx = db.sConnection.IndexOf("Data Source=");
				if (0 > startIndx)
				{
					Engine.LogMessage("MS Access connection string does not have a file name");
					return false;
				}
				// Skips the 12 characters of "Data Source=" and takes the text up to the next ';'.
				// For example, "Data Source=a.mdb;Mode=1" gives "a.mdb". The backup is a file copy
				// that overwrites sBackupFile.
				string sRight = db.sConnection.Substring(startIndx + 12);
				int endIndx = sRight.IndexOf(';');

				if (0 > endIndx) sConn = sRight;
				else sConn = sRight.Substring(0, endIndx);

				try
				{
					System.IO.File.Copy(sConn, sBackupFile, true);
				}
				catch (Exception ex)
				{
					wSts("Error: " + ex.Message);
					Engine.LogError(ex);
					return false;
				}
			}
			else if (db is PsvDatabaseSqlCe) // Sql Compact
			{
				string sConn = "";
				// The SQL Compact branch looks for "Data Source = " with spaces, which is 14
				// characters, so a connection string written without spaces returns false here.
				int startIndx = db.sConnection.IndexOf("Data Source = ");
				if (0 > startIndx)
				{
					Engine.LogMessage("SQL Compact connection string does not have a file name");
					return false;
				}
				string sRight = db.sConnection.Substring(startIndx + 14);
				int endIndx = sRight.IndexOf(';');

				if (0 > endIndx) sConn = sRight;
				else sConn = sRight.Substring(0, endIndx);

				try
				{
					System.IO.File.Copy(sConn, sBackupFile, true);
				}
				catch (Exception ex)
				{
					wSts("Error: " + ex.Message);
					Engine.LogError(ex);
					return false;
				}
			}
			else if (db is PsvDatabaseSql)
			{
				string sCatalog = "";
				int i = db.sConnection.IndexOf("Initial Catalog=");
				if (0 > i)
				{
					Engine.LogMessage("SQL connection string does not have a database name");
					return false;
				}
				// Skips the 16 characters of "Initial Catalog=" to get the database name. For
				// example, "Initial Catalog=Psv;User ID=x" gives "Psv".
				string sRight = db.sConnection.Substring(i + 16);
				int i2 = sRight.IndexOf(';');

				if (0 > i2) sCatalog = sRight;
				else sCatalog = sRight.Substring(0, i2);

				// Removes the OLE DB provider entry from the stored connection string itself, so
				// the change stays in effect for later calls on this database.
				if (0 <= db.sConnection.IndexOf("Provider=SQLOLEDB"))
					db.sConnection = db.sConnection.Replace("Provider=SQLOLEDB", "");

				StringBuilder sql = new StringBuilder("BACKUP DATABASE ");
				sql.Append("[" + sCatalog + "]");
				sql.Append(" TO DISK='");
				sql.Append(EscapeSql(sBackupFile));
				sql.Append("'");
				try
				{
					// Runs BACKUP DATABASE on the server with 1800 as the second ExecSql argument;
					// on failure the SQL text is logged along with the error.
					db.ExecSql(sql.ToString(), 1800);
				}
				catch (Exception ex)
				{
					wSts("Error: " + ex.Message);
					Engine.LogError(ex);
					Engine.LogMessage(sql.ToString());
					return false;
				}
			}
			else
			{
				wSts("Error: Not Supported");
			}

			return true;
		}

		/// <summary>
		/// Mirrors NativeBackup with the copy direction reversed: the backup file overwrites the
		/// database file. Database types are matched by exact type here.
		/// </summary>
		public bool NativeRestore(string sBackupFile)
		{
			wSts("Database restore started...");

			if (db.GetType() == typeof(PsvDatabaseAccess))
			{
				string sConn = "";
				int startIndx = db.sConnection.IndexOf("Data Source=");
				if (0 > startIndx)
				{
					Engine.LogMessage("MS Access connection string does not have a file name");
					return false;
				}
				string sRight = db.sConnection.Substring(startIndx + 12);
				int endIndx = sRight.IndexOf(';');

				if (0 > endIndx) sConn = sRight;
				else sConn = sRight.Substring(0, endIndx);

				try
				{
					System.IO.File.Copy(sBackupFile, sConn, true);
				}
				catch (Exception ex)
				{
					wSts("Error: " + ex.Message);
					Engine.LogError(ex);
					return false;
				}
			}
			else if (db.GetType() == typeof(PsvDatabaseSqlCe)) // Sql Compact
			{
				string sConn = "";
				int startIndx = db.sConnection.IndexOf("Data Source = ");
				if (0 > startIndx)
				{
					Engine.LogMessage("Sql Compact connection string does not have a file name");
					return false;
				}
				string sRight = db.sConnection.Substring(startIndx + 14);
				int endIndx = sRight.IndexOf(';');

				if (0 > endIndx) sConn = sRight;
				else sConn = sRight.Substring(0, endIndx);
				try
				{
					System.IO.File.Copy(sBackupFile, sConn, true);
				}
				catch (Exception ex)
				{
					wSts("Error: " + ex.Message);
					Engine.LogError(ex);
					return false;
				}
			}
			else if (db.GetType() == typeof(PsvDatabaseSql))
			{
				string sCatalog = "";
				int i = db.sConnection.IndexOf("Initial Catalog=");
				string sRight = db.sConnection.Substring(i + 16);
				int i2 = sRight.IndexOf(';');
				if (0 > i2) sCatalog = sRight;
				else sCatalog = sRight.Substring(0, i2);

				if (0 <= db.sConnection.IndexOf("Provider=SQLOLEDB"))
					db.sConnection = db.sConnection.Replace("Provider=SQLOLEDB", "");

				// Sends one batch that switches to master and forces single-user mode, rolling
				// back other sessions. It then restores with REPLACE over the existing database
				// and returns it to multi-user mode.
				StringBuilder sql = new StringBuilder(" USE master ");
				sql.Append(" ALTER DATABASE ").Append(
					"[" + sCatalog + "]").Append(" SET SINGLE_USER WITH ROLLBACK IMMEDIATE");
				sql.Append(" RESTORE DATABASE ");
				sql.Append("[" + sCatalog + "]");
				sql.Append(" FROM DISK='");
				sql.Append(EscapeSql(sBackupFile));
				sql.Append("'");
				sql.Append(" WITH REPLACE");
				sql.Append(" ALTER DATABASE  ").Append(
					"[" + sCatalog + "]").Append(" SET MULTI_USER ");
				try
				{
					// Passes 0 as the second ExecSql argument, where the backup passes 1800.
					db.ExecSql(sql.ToString(), 0);
				}
				catch (Exception ex)
				{
					wSts("Error: " + ex.Message);
					Engine.LogError(ex);
					Engine.LogMessage(sql.ToString());
					return false;
				}
			}
			else
			{
				wSts("Error: Not Supported");
			}

			return true;
		}

		/// <summary>
		/// Works only on an exact PsvDatabaseSql; any other type does nothing and returns true.
		/// </summary>
		public bool RenameDB()
		{
			try
			{
				if (db.GetType() == typeof(PsvDatabaseSql))
				{
					string sCatalog = "";
					int i = db.sConnection.IndexOf("Initial Catalog=");
					string sRight = db.sConnection.Substring(i + 16);
					int i2 = sRight.IndexOf(';');
					if (0 > i2) sCatalog = sRight;
					else sCatalog = sRight.Substring(0, i2);
					// Renames the catalog to the same name with a leading underscore through
					// sp_renamedb in master. For example, catalog Psv becomes _Psv.
					string sql = @"use [MASTER] EXEC sp_renamedb '" + sCatalog + "', + '_" + sCatalog + "'";
					try
					{
						db.ExecSql(sql);
					}
					catch (Exception ex)
					{
						Engine.LogError(ex);
						return false;
					}
				}
				return true;
			}
			catch { return false; }
		}

		#endregion
	}
}
