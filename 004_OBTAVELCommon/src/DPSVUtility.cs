/*
 * Exchanges printer monitoring data with remote sites through a SOAP proxy, and holds the RSA, DES
 * and SHA1 helpers the exchange relies on. InvokeWebService reads a RemoteSite row and builds the
 * service URL. If no public key is stored for that site, it first fetches and saves one. It then
 * runs one of three commands: GetData pulls a signed XML document and passes it to
 * SaveXMLDataFromRemote; SendData builds, signs and pushes local data; Login sends RSA-encrypted
 * credentials in a signed DataSet. Incoming data is saved by the DataSet or the XML save methods,
 * which map remote printer ids to local ones through a Hashtable that the printer step must fill
 * before the dependent tables are written. Stored public and private keys are DES-encrypted Base64
 * text, decoded with deskey.
 */
#pragma warning disable 0219

using System;
using System.Data;
using System.Collections;
using System.Net;
using System.Xml;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Security.Cryptography.Xml;
using PSVCore;
using Microsoft.VisualBasic;
using OBTAVEL.Common.Web;
using System.Web;

namespace OBTAVEL.Common
{
	/// <summary>
	/// Methods read the database through a PSVDB passed in or opened with NewPSVDB, report failures
	/// as returned message strings rather than exceptions, and log errors through Engine.LogError.
	/// </summary>
	public class DPSVUtility : CommonBase
	{
        private PSVDB pdb;
        /// <summary>
        /// Overwritten by every DES_B64_Enc and DES_B64_Dec call with the first eight characters of
        /// the key string as UTF-8 bytes, and used right after being set.
        /// </summary>
        private byte[] key;

		/// <summary>
		/// Sent as the UserName parameter of each command; after a Login call it holds the Base64
		/// RSA ciphertext instead of the plain text.
		/// </summary>
		public string Username = "";
		/// <summary>
		/// Sent as the Password parameter; a Login call replaces it with its Base64 RSA ciphertext,
		/// so a second Login on the same instance would encrypt the ciphertext again.
		/// </summary>
		public string Password = "";
		/// <summary>
		/// Initialization vector passed to both the DES encryptor and decryptor; text encrypted
		/// with one value can only be decrypted with the same value.
		/// </summary>
		byte[] IV = { 0, 0, 0, 0, 0, 0, 0, 0 };
		/// <summary>
		/// DES key string used for every stored key; only its first eight characters are used, and
		/// a shorter string makes Substring throw, so the DES routines return false.
		/// </summary>
		public string deskey = "<DES-KEY>";
		/// <summary>
		/// Language id handed to the data dictionary by StringName when it looks up message texts.
		/// </summary>
		public int intL_ID = 11;

		/// <summary>
		/// Invoke the web service
		/// </summary>	
		public string InvokeWebService(int SiteID,OBTAVELWebServiceType Type,PSVDB pdb)
		{
			// Uses the caller's connection and records the action with schedule id 0.
			return this.InvokeWebService(SiteID,Type,pdb,0);
		}
		/// <summary>
		/// Invoke the Web service
		/// </summary>	
		public string InvokeWebService(int SiteID,OBTAVELWebServiceType Type)
		{			
			// Opens its own connection for the call and disposes it once the result is returned.
			using (PSVDB pdb = NewPSVDB())
			{
				return this.InvokeWebService(SiteID,Type,pdb,0) ;
			}
		}
		void w(string s)
		{
			// Writes raw HTML to the current response, so callers must encode any text they pass
			// in, as wError does.
			HttpContext.Current?.Response.Write(s);   // none when the engine runs a schedule
		}
		void wError(Exception ex)
		{
			// Both the message and the stack trace are HTML-encoded before they are written to the
			// page.
			w("<hr>Error: " + HttpUtility.HtmlEncode(ex.Message) + "<p>" + HttpUtility.HtmlEncode(ex.StackTrace));
		}

		/// <summary>
		/// Call web service engine wrapper and add log entry
		/// </summary>	
		public string InvokeWebService(int SiteID,OBTAVELWebServiceType Type,PSVDB pdb,int SC_ID)
		{			
			// Built only after the remote site row has been read; set to null in the finally
			// block.
			DPSVproxy1.DPSV1 WSProxy = null ;

			string SQL = null ;
			string RSiteURL = null ;
			string LocalSiteName = null ,RemoteSiteName = null ;
			string RemoteSiteProtocol = null;

			// Carries the Commands, Parameters and SiteDetails tables to the remote service and
			// receives its reply in place.
			DataSet Data = new DataSet();

			// Becomes -1 in either catch block; the finally block passes it to the action log with
			// the final message.
			int LogSuccess = 1;
			string Msg = "";
            string EncryptedUsername = null, EncryptedPassword = null;


            try
            {
                // A missing row ends the call with message 2591 after the reader is closed.
                SQL = "SELECT * FROM [RemoteSite] WHERE RS_ID = " + SiteID;
                pdb.db.GetReader(SQL);
                if (!pdb.db.Read())
                {
                    pdb.db.CloseReader();
                    throw new ApplicationException(this.StringName(2591));
                }
                // RSiteURL holds the Firewall flag for a moment: a remote site marked "True"
                // cannot be polled, so GetData fails with message 2592 there while other commands
                // go on.
                RSiteURL = pdb.db.ReadStrE("Firewall");

                if (RSiteURL == "True" && Type == OBTAVELWebServiceType.GetData)
                {
                    pdb.db.CloseReader();
                    throw new ApplicationException(this.StringName(2592));
                }

                RemoteSiteName = pdb.db.ReadStrE("Name");
                RemoteSiteProtocol = pdb.db.ReadStrN("Protocol");
                // Protocol, server, port and virtual directory from the same row are combined by
                // GetWebServiceURL into the .asmx address.
                RSiteURL = GetWebServiceURL(RemoteSiteProtocol, pdb.db.ReadStrE("URL_Server"), pdb.db.ReadStrE("URL_PortNumber"), pdb.db.ReadStrE("URL_VirDir"));
                // Stored DES-encrypted; an empty value means no key has been fetched from this
                // site yet.
                string rspubkey = pdb.db.ReadStrE("PublicKey");
                // The reader is closed before any other query runs on the same connection.
                pdb.db.CloseReader();

                WSProxy = new DPSVproxy1.DPSV1();
                WSProxy.Url = RSiteURL;
                // Timeout is in milliseconds, so 600000 allows ten minutes per call.
                WSProxy.Timeout = 600000;
                SetWebProxy(ref WSProxy, pdb);

                // ServicePointManager is process-wide, so this policy stays in force for every
                // later request in the process, not only this proxy.
                if (RemoteSiteProtocol == Uri.UriSchemeHttps)
                {
                    ServicePointManager.CertificatePolicy = new OBTAVELTrustCertificatePolicy();
                }

                // The local site name identifies the sender in every command and signature.
                Msg = Engine.GetLocalSiteName(ref LocalSiteName);
                if (!string.IsNullOrEmpty(Msg))
                {
                    throw new ApplicationException(Msg);
                }

                //get pub key
                if (rspubkey == "")
                {
                    // First contact: a separate round trip with only a GetPubKey command row asks
                    // the remote site for its key.
                    Msg = PrepareCommandsForRemote(ref Data);
                    if (Msg != "")
                    {
                        throw new ApplicationException(Msg);
                    }
                    Msg = AddCommandForRemote(OBTAVELWebServiceType.GetPubKey,
                                                LocalSiteName, Username, Password, ref Data);
                    if (Msg != "")
                    {
                        throw new ApplicationException(Msg);
                    }
                    // DistributedData takes the DataSet by reference, so the reply, including the
                    // remote SiteDetails, replaces it.
                    Msg = WSProxy.DistributedData(ref Data);
                    if (Msg != "")
                    {
                        throw new ApplicationException(Msg);
                    }

                    // Validates the returned key, stores it on the RemoteSite row and writes it
                    // back into rspubkey for the steps below.
                    Msg = SaveRemoteSitePublicKey(SiteID, Data, ref rspubkey, pdb);
                    if (Msg != "")
                    {
                        throw new ApplicationException(Msg);
                    }
                    // A fresh DataSet is needed because PrepareCommandsForRemote adds tables by
                    // fixed names and would fail on a DataSet that already has them.
                    Data = new DataSet();
                }
                string rspub = null;
                // Turns the stored key into RSA XML; on failure only a notice is written and rspub
                // stays null, so a Login then fails at the encryption step.
                if (!DES_B64_Dec(rspubkey, this.deskey, ref rspub))
                {
                    w("<p>Problem: Remote Public Key.");
                }
                //login
                if (Type == OBTAVELWebServiceType.Login)
                {
                    // Credentials are encrypted with the remote site's public key so only its
                    // private key can read them; either failure stops the call.
                    if (!RSA_B64_Encrypt(Username, rspub, ref EncryptedUsername))
                        throw new ApplicationException("Error Encrypting 1");
                    if (!RSA_B64_Encrypt(Password, rspub, ref EncryptedPassword))
                        throw new ApplicationException("Error Encrypting 2");
                    // The fields now hold ciphertext, and AddCommandForRemote below sends these
                    // values.
                    Username = EncryptedUsername;
                    Password = EncryptedPassword;
                }


                // Builds the tables for the real command on the DataSet, which is empty at this
                // point.
                Msg = PrepareCommandsForRemote(ref Data);
                if (Msg != "")
                {
                    throw new ApplicationException(Msg);
                }

                Msg = AddCommandForRemote(Type, LocalSiteName, Username, Password, ref Data);
                if (Msg != "")
                {
                    throw new ApplicationException(Msg);
                }

                if (Type == OBTAVELWebServiceType.GetData)
                {
                    //GetData
                    this.GetDistribXMLData(LocalSiteName, RemoteSiteName, ref WSProxy);
                }
                else if (Type == OBTAVELWebServiceType.SendData)
                {
                    //SendData
                    XmlDocument xmlData = new XmlDocument();
                    // Filled by SignXMLMessage and sent next to the XML, not inside it.
                    string sig = null;
                    // Replaces xmlData with a new document holding the local printers and the rows
                    // changed since the last successful send.
                    Msg = this.PrepareXMLDataForRemote(ref xmlData, SiteID, pdb);
                    if (Msg != "")
                    {
                        throw new ApplicationException(Msg);
                    }

                    // Command and FromSite are appended before signing, so the signature covers
                    // them too.
                    this.AddParamsInXML(ref xmlData, LocalSiteName);
                    // A signing failure stops the send with message 2593.
                    if (!this.SignXMLMessage(ref xmlData, ref sig))
                    {
                        throw new ApplicationException(this.StringName(2593));
                    }
                    // Passed by reference; the service may write a reply into xmlstr and sig,
                    // which this path does not read.
                    string xmlstr = xmlData.OuterXml;
                    Msg = WSProxy.DistribData(ref xmlstr, ref sig);
                    if (Msg != "")
                    {
                        throw new ApplicationException(Msg);
                    }
                }
                else if (Type == OBTAVELWebServiceType.Login)
                {

                    // Appends a Signature row over the upper-cased local site name to SiteDetails,
                    // which the remote side checks in MessageSignVerify.
                    this.SignMessage(ref Data, LocalSiteName);
                    Msg = WSProxy.DistributedData(ref Data);
                    // Both messages are joined so that a failed call or a failed save of the
                    // returned site details stops the login.
                    Msg += this.SaveRemoteSiteDetails(SiteID, Data, pdb);
                    if (Msg != "")
                    {
                        throw new ApplicationException(Msg);
                    }
                }
				// Reaching this point means success, and the action log receives an empty message.
				Msg = "" ;
			}
			catch (ApplicationException ex)
			{		
				// Both catch blocks do the same: show the error on the page if there is one, log
				// it, and return its message.
				wError(ex);
				Engine.LogError(ex);
				LogSuccess = -1 ;
				Msg = ex.Message ;
			}
			catch (Exception ex)
			{
				wError(ex);
				Engine.LogError(ex);
				LogSuccess = -1 ;
				Msg = ex.Message ;
			}
			finally
			{
				Data = null;
				WSProxy = null ;
				// Runs on success and on failure, so every call leaves an action log entry with
				// the command type as its number.
				pdb.PopulateActionLog(SiteID, SC_ID, Convert.ToInt32(Type), LogSuccess, Msg) ;								
			} 
			return Msg ;
		}
		public string PrepareDataForRemote(ref DataSet Data, int SiteID, PSVDB pdb)
		{
			string SQL = null ;
			string ColumnList = null ;
			string RemoteColumns = "" ;
			bool bShowPrnAddress =false;
			bool bShowPrnMACAddress = false ;
			object LastDate = null;
            PSVCore.DotSqlBuilder dotSql = null;

            try
            {
                // Config key 1885 switches the printer address on and the other key read here
                // switches the MAC address on; only the exact value "YES" enables either.
                pdb.db.GetReader("SELECT * FROM [Config] WHERE [Key] in (1885,1886) ORDER BY [Key]");
                while (pdb.db.Read())
                {
                    if (pdb.db.ReadInt0("Key") == 1885)
                    {
                        if (pdb.db.ReadStrE("Value") == "YES")
                            bShowPrnAddress = true;
                    }
                    else
                    {
                        if (pdb.db.ReadStrE("Value") == "YES")
                            bShowPrnMACAddress = true;
                    }
                }
                pdb.db.CloseReader();

                // Base printer columns; Address and MACaddress are added only when their option is
                // on.
                ColumnList = "P_ID, Type, Name, Model, Location, Active, MapFile";

                if (bShowPrnAddress)
                    ColumnList += ", Address";
                if (bShowPrnMACAddress)
                    ColumnList += ", MACaddress";

                // Local printers are those with RS_ID 0 or null; printers copied from remote sites
                // carry that site's RS_ID.
                SQL = "SELECT " + ColumnList + " FROM [Printer] WHERE (RS_ID = 0) OR (RS_ID Is Null)";
                pdb.db.GetAdapter(SQL, "select");
                pdb.db.Fill(ref Data, "Printer");

                // Group rows not marked Status 1 whose parent is a local printer of Type 1.
                SQL = "SELECT * FROM [PrinterGroup] "
                    + "WHERE  ( PrinterGroup.Status = 0 or PrinterGroup.Status is NULL ) and  "
                    + "ParentP_ID IN (SELECT Printer.P_ID FROM [Printer] WHERE Type=1 AND ((RS_ID = 0) OR (RS_ID Is Null)) )";
                pdb.db.GetAdapter(SQL, "select");
                pdb.db.Fill(ref Data, "PrinterGroup");

                // Time of the last successful send to this site (ActionLog types 3 and 9, Status
                // 1); DBNull when there is none.
                SQL = "SELECT Max([DateTime]) as LastDate FROM ActionLog WHERE ActionLog.RS_ID= " + SiteID
                    + " AND ActionLog.Type IN (3,9) AND Status=1";
                LastDate = pdb.db.ExecSqlScalar(SQL);

                // VarLog rows for local printers; the date filter below is added only when a
                // previous send exists.
                dotSql = pdb.db.DotSql
                    .Select.Fld("VarLog", "*")
                    .From.Tbl("VarLog").InnerJoin.Tbl("Printer")
                    .On.Fld("VarLog", "Printer").EQ.Fld("Printer", "P_ID")
                    .Where.LP.Fld("Printer", "RS_ID").EQ.Int(0)
                    .Or.Fld("Printer", "RS_ID").Is.Null.RP

                    ;
                // Without a previous send every VarLog row of the local printers is included.
                if (!Convert.IsDBNull(LastDate))
                {
                    dotSql = dotSql.And.Fld("DateTime").GT.Val(Convert.ToDateTime(LastDate));
                }
                dotSql.Fill(Data, "VarLog");

                dotSql = pdb.db.DotSql
                    .Select.Fld("VarValue", "*")
                    .From.Tbl("VarValue").InnerJoin.Tbl("Printer")
                    .On.Fld("VarValue", "Printer").EQ.Fld("Printer", "P_ID")
                    .Where.LP.Fld("Printer", "RS_ID").EQ.Int(0)
                    .Or.Fld("Printer", "RS_ID").Is.Null.RP

                    ;
                if (!Convert.IsDBNull(LastDate))
                {
                    dotSql = dotSql.And.Fld("DateTime").GT.Val(Convert.ToDateTime(LastDate));
                }
                // Hidden options also drop the matching VarValue keys: with both options off the
                // list is "715,450,363,364,368,369,372,389", with only the MAC option off it is
                // "389".
                if (!bShowPrnAddress)
                {
                    RemoteColumns = "715,450,363,364,368,369,372";
                }
                if (!bShowPrnMACAddress)
                {
                    if (RemoteColumns != "")
                        RemoteColumns += ",389";
                    else
                        RemoteColumns = "389";
                }
                if (RemoteColumns != "")
                {
                    // The key list is inlined into a NOT IN clause, so it must stay a comma list
                    // of integers.
                    dotSql = dotSql.And.Fld("VarValue", "Key").Not.In.LP.AddSql(RemoteColumns).RP;
                }


                dotSql.Fill(Data, "VarValue");

                // SuppliesStart rows of local printers are sent in full, with no date filter.
                SQL = "SELECT SuppliesStart.* FROM SuppliesStart INNER JOIN Printer " +
                            "ON SuppliesStart.P_ID = Printer.P_ID " +
                            "WHERE (Printer.RS_ID = 0 OR Printer.RS_ID Is Null)";
                pdb.db.GetAdapter(SQL, "select");
                pdb.db.Fill(ref Data, "SuppliesStart");

                // An empty string means every table was filled; any exception returns its message
                // instead.
                return "";
            }
            catch (Exception ex)
            {
                Engine.LogError(ex);
                return ex.Message;
            }
		} 

		/// <summary>
		/// process incoming data
		/// </summary>	
		public string SaveDataFromRemote(int SiteID, DataSet ds)
		{
			// Opens and disposes its own connection around the three-argument overload.
			using (PSVDB pdb = NewPSVDB())
			{
				return this.SaveDataFromRemote(SiteID,ds,pdb) ;
			}
		}
		public string SaveDataFromRemote(int SiteID, DataSet ds, PSVDB pdb)
		{			
			string Msg = "" ;
			// Created by SavePrinterData; without a Printer table it stays null, and every row of
			// the dependent tables then fails inside its own try and is skipped.
			Hashtable htRemoteToLocalPID = null ;			
			try
			{
				if(ds.Tables["Printer"] != null)
				{
					// Printers must be saved first because the later steps translate remote
					// printer ids through the map this call fills.
					Msg = this.SavePrinterData(SiteID,ds.Tables["Printer"].Rows,pdb,ref htRemoteToLocalPID) ;					
				}
				if(ds.Tables["VarValue"] != null)
				{
					// The later steps append their messages, so Msg is non-empty if any step
					// failed.
					Msg += this.SaveVarValueData(SiteID,ds.Tables["VarValue"].Rows,pdb,ref htRemoteToLocalPID) ;
				}				
				if(ds.Tables["PrinterGroup"] != null)
				{
					Msg += this.SavePrinterGroupData(SiteID,ds.Tables["PrinterGroup"].Rows,pdb,ref htRemoteToLocalPID) ;
				}				
				if(ds.Tables["VarLog"] != null)
				{
					Msg += this.SaveVarLogData(SiteID,ds.Tables["VarLog"].Rows,pdb,ref htRemoteToLocalPID) ;					
				}				
				if(ds.Tables["SuppliesStart"] != null)
				{
					Msg += this.SaveSuppliesStartData(SiteID,ds.Tables["SuppliesStart"].Rows,pdb,ref htRemoteToLocalPID) ;
				}

                // Data is passed on only when every step succeeded.
                if (Msg == "")
                {
                    // Config key 2253 holds a RemoteSite id to which the incoming data is
                    // forwarded; 0 or no row means no forwarding.
                    string SQL = "SELECT * FROM [Config] WHERE [Key] = 2253";
                    pdb.db.GetReader(SQL);
                    int remoteSiteID = 0;
                    if (pdb.db.Read() && !Convert.IsDBNull(pdb.db.ReadStrN("Value")))
                    {
                        remoteSiteID = Convert.ToInt32(Conversion.Val(pdb.db.ReadInt0("Value")));
                    }
                    pdb.db.CloseReader();

                    if (remoteSiteID > 0)
                    {
                        SQL = "SELECT * FROM [RemoteSite] WHERE RS_ID = " + remoteSiteID;
                        pdb.db.GetReader(SQL);
                        string RSiteURL = null;
                        if (pdb.db.Read())
                        {
                            RSiteURL = GetWebServiceURL(pdb.db.ReadStrE("Protocol"), pdb.db.ReadStrE("URL_Server"), pdb.db.ReadStrE("URL_PortNumber"),
                                                        pdb.db.ReadStrE("URL_VirDir"));
                            pdb.db.CloseReader();
                            DPSVproxy1.DPSV1 WSProxy = new DPSVproxy1.DPSV1();
                            WSProxy.Url = RSiteURL;
                            SetWebProxy(ref WSProxy, pdb);
                            // The whole incoming DataSet is sent on unchanged; the reply only
                            // matters through its message.
                            string msg = WSProxy.DistributedData(ref ds);
                            if (msg != "")
                            {
                                // A forwarding failure is added to the message after text 2594,
                                // while the local save has already happened.
                                Msg += " " + this.StringName(2594) + " " + msg;
                            }
                        }
                        else
                        {
                            pdb.db.CloseReader();
                        }
                    }
                }

				return Msg;
			}
			catch(Exception ex)
			{				
				Engine.LogError(ex);
				return ex.Message ;				
			}			
		} 
		private string SavePrinterData(int SiteID, DataRowCollection drcTable, PSVDB pdb, ref Hashtable htPID)
		{
			int RemoteP_ID = 0, UB = 0, Row = 0;
			short Type = 0;
			long LocalP_ID = 0;
			string SQL = null ;
			string Name = null ;
			string Address = null ;
			string Model = null ;
			string Location = null ;
			string Active = null ;
			string MACAddress = null ;
			string MapFile = null ;
			DataRow drValues = null ;
			
			bool Found =false ;
			try
			{
				// UB is the last row index, so an empty table gives -1.
				UB = drcTable.Count -1;
				// The map is created even for an empty table; returning there skips the delete
				// step, so no local printer is removed.
				htPID = new Hashtable(UB+1);
				if( UB == -1 )
					return "";

				// Collects every remote id for the deletion of printers that the remote site no
				// longer sends.
				string [] RPIDList = new string[UB + 1];

				for(Row =0;Row <= UB;Row++)
				{
				    try
				    {
					    drValues = drcTable[Row];
					    RemoteP_ID = Convert.ToInt32(drValues["P_ID"]);
					    RPIDList[Row] = Convert.ToString(RemoteP_ID);                        
					    Type = Convert.ToInt16(drValues["Type"]);
					    
					    // The Address and MACaddress columns are present only when the sender's
					    // options include them; a missing column makes the indexer throw and the
					    // value becomes empty.
					    try
					    {
						    Address = Convert.ToString(drValues["Address"]);
					    }
					    catch
					    {
						    Address = "";
					    }
					    Name = Convert.ToString(drValues["Name"]);
					    Model  = Convert.ToString(drValues["Model"]);
					    Location  = Convert.ToString(drValues["Location"]);
					    try
					    {
						    MACAddress = Convert.ToString(drValues["MACaddress"]);
					    }
					    catch
					    {
						    MACAddress = "" ;
					    }                        
					    Active  = Convert.ToString(drValues["Active"]);

					    MapFile = Convert.ToString(drValues["MapFile"]);
					    // An empty MapFile is stored as NULL.
					    if(MapFile == "")
					    {
						    MapFile = null;
					    }
					    // A printer from this site is found by its remote id stored in RP_ID.
					    SQL = "SELECT P_ID FROM [Printer] WHERE RS_ID = " + SiteID + 
						    "  AND RP_ID = " + RemoteP_ID;
					    pdb.db.GetReader(SQL);
					    if(pdb.db.Read())
					    {
						    Found= true;
						    LocalP_ID = Convert.ToInt64(pdb.db.ReadInt0("P_ID"));
					    }
					    else
					    {
						    Found= false;
					    }
					    pdb.db.CloseReader();	

					    // Existing rows are updated in place and keep their local P_ID; new ones
					    // get the next id from Engine.GetNextID.
					    if(Found)
					    {
                            pdb.db.DotSql.Update.Tbl("Printer")
                                .Set.Fld("Type").EQ.Val(Type)
                                .CM.Fld("Address").EQ.Val(Address)
                                .CM.Fld("Name").EQ.Val(Name)
                                .CM.Fld("Model").EQ.Val(Model)
                                .CM.Fld("Location").EQ.Val(Location)
                                .CM.Fld("MACaddress").EQ.Val(MACAddress)
                                .CM.Fld("Active").EQ.Val(Active)
                                .CM.Fld("MapFile").EQ.Val(MapFile)
                                .CM.Fld("LastUpdate").EQ.Val(DateTime.Now)
                                .Where.Fld("P_ID").EQ.Val(LocalP_ID)
                                .Exec();
					    }
					    else
					    {
						    LocalP_ID = Engine.GetNextID(pdb,"Printer","P_ID");						

                            pdb.db.Insert("Printer", new object[]{
                                "P_ID", LocalP_ID, 
                                "RS_ID" , SiteID,
                                "RP_ID" , RemoteP_ID,
                                "Type"  , Type,
                                "Address", Address,
                                "Name"  , Name,
                                "Model"  , Model,
                                "Location" , Location,
                                "MACaddress", MACAddress,
                                "Active", Active,
                                "MapFile"  , MapFile,
                                "LastUpdate", System.DateTime.Now
                                }).Exec();
					    }					
					    // Records remote to local id for the tables saved after the printers.
					    htPID[RemoteP_ID] = LocalP_ID;
				    }
				    catch
				    {
					    // A failing row is dropped and the loop moves on to the next row.
					    this.HttpContext_Current_Server_ClearError();
				    }
				}
				// Child rows are deleted before their printers. For example, ids 4 and 7 give
				// "4,7", and every printer of this site whose RP_ID is neither is removed along
				// with its VarLog, VarValue and SuppliesStart rows.
				try
				{
					string strSep = String.Join(",",RPIDList);
					SQL = "DELETE FROM [VarLog] WHERE Printer IN ("
						+ "SELECT P_ID FROM [Printer] WHERE RS_ID = " + SiteID
						+ " AND RP_ID NOT IN (" + strSep +"))";
                    pdb.db.ExecSql(SQL);
					SQL = "DELETE FROM [VarValue] WHERE Printer IN ("
						+ "SELECT P_ID FROM [Printer] WHERE RS_ID = " + SiteID
						+ " AND RP_ID NOT IN (" + strSep +"))";
                    pdb.db.ExecSql(SQL);
					SQL = "DELETE FROM [SuppliesStart] WHERE P_ID IN ("
						+ "SELECT P_ID FROM [Printer] WHERE RS_ID = " + SiteID
						+ " AND RP_ID NOT IN (" + strSep +"))";
                    pdb.db.ExecSql(SQL);
					SQL = "DELETE FROM [Printer] WHERE RS_ID = " + SiteID
						+ " AND RP_ID NOT IN (" + strSep +")";
                    pdb.db.ExecSql(SQL);
				}
				catch(Exception ex)
				{
					return ex.Message;
				}	
				return "" ; 
			}
			catch(Exception ex)
			{				
				return ex.Message ;				
			}
			finally
			{
				// Every path returns "" or an exception message; nothing is thrown to the caller.
				drValues = null ;
			}
		}               
		/// <summary>
		/// Upserts VarValue rows for mapped printers, matched on Printer, Key, Index and Language.
		/// </summary>
		private string SaveVarValueData(int SiteID, DataRowCollection drcTable, PSVDB pdb, ref Hashtable htPID)
		{
			int RemoteP_ID = 0, UB = 0,Row = 0, Key = 0 ;
			long LocalP_ID = 0;
			string Index, Value, strDate ;
			string SQL = null ;
			DataRow drValues = null ;	
		
			int Language ;
			int cnt ;
			object o ;

			try
			{
				UB = drcTable.Count -1;
				if( UB == -1 )
					return "";				

				for(Row =0;Row <= UB;Row++)
				{
				    try
				    {
					    drValues = drcTable[Row];
					    RemoteP_ID = Convert.ToInt32(drValues["Printer"]);			
					    Key = Convert.ToInt32(drValues["Key"]);			
					    Language  = Convert.ToInt32(drValues["Language"]);		
					    Index  = Convert.ToString(drValues["Index"]);			
					    Value  = Convert.ToString(drValues["Value"]);			
					    strDate  = Convert.ToString(drValues["DateTime"]);			
					    // Rows whose remote printer has no entry in the map are skipped.
					    o = htPID[RemoteP_ID];			
					    if(o!=null)
					    {
						    LocalP_ID = Convert.ToInt64(o);
                            // Updates first and inserts only when no row matched, so sending the
                            // same row again changes the value instead of adding a duplicate.
                            cnt = pdb.db.DotSql
                                .Update.Tbl("VarValue")
                                .Set.Fld("DateTime").EQ.Val(DateTime.Parse(strDate))
                                .CM.Fld("Value").EQ.Val(Value)
                                .Where.Fld("Printer").EQ.Val(LocalP_ID)
                                .And.Fld("Key").EQ.Val(Key)
                                .And.Fld("Index").EQ.Val(Index)
                                .And.Fld("Language").EQ.Val(3)
                                .Exec();
                            // Both the update and the insert use Language 3, whatever the incoming
                            // Language value is.
                            if (cnt == 0)
                            {
                                cnt = pdb.db.Insert("VarValue", new object[]
                                {
                                    "Printer", LocalP_ID,
                                    "Key", Key,
                                    "DateTime", DateTime.Parse(strDate),
                                    "Value", Value,
                                    "Index", Index,
                                    "Language", 3
                                })
                                .Exec();
                            }
					    }					
				    }
				    catch
				    {
					    this.HttpContext_Current_Server_ClearError();
				    }
				}				
				return "" ; 
			}
			catch(Exception ex)
			{				
				return ex.Message ;				
			}
			finally
			{
				drValues = null ;
			}
		}
		/// <summary>
		/// Replaces the group membership of this site's group printers with the incoming rows.
		/// </summary>
		private string SavePrinterGroupData(int SiteID, DataRowCollection drcTable, PSVDB pdb, ref Hashtable htPID)
		{
			int RemoteP_ID = 0,RemoteParentP_ID = 0, UB = 0, Row = 0  ;
			int LocalP_ID = 0,LocalParentP_ID ;
			string SQL = null ;		
			DataRow drValues = null ;
			object lPID = null,plPID = null;	
		
			int cnt ;
			
			try
			{
				UB = drcTable.Count -1;
				if( UB == -1 )
					return "";	

				// Marks every existing membership row under this site's Type 1 printers with
				// Status 1 before the incoming rows are inserted, so only the new rows stay
				// unmarked.
				SQL = "UPDATE [PrinterGroup] SET [STATUS] = 1, [LastUpdate] ='" + System.DateTime.Now.ToString() + "' WHERE ParentP_ID IN ("
					 + "SELECT Printer.P_ID FROM [Printer] WHERE RS_ID = " + SiteID + " AND Type=1)" ;

				cnt = pdb.db.ExecSql(SQL);
				for(Row =0;Row <= UB;Row++)
				{
				    try
				    {
					    drValues = drcTable[Row];
					    RemoteParentP_ID = Convert.ToInt32(drValues["ParentP_ID"]);
					    RemoteP_ID = Convert.ToInt32(drValues["P_ID"]);
					    plPID = htPID[RemoteParentP_ID];
					    lPID = htPID[RemoteP_ID];
					    // A row is saved only when both the group and the member printer have
					    // local ids.
					    if(!(plPID == null|| lPID == null))
					    {
						    LocalP_ID = Convert.ToInt32(lPID);
						    LocalParentP_ID = Convert.ToInt32(plPID);
						    // Each incoming pair is added as a new row; the rows marked above stay
						    // in the table.
						    SQL = "INSERT INTO PrinterGroup ([ParentP_ID], [P_ID], [LastUpdate]) Values ( " + 
							    LocalParentP_ID + ", " + LocalP_ID + ",'" + System.DateTime.Now.ToString() + "')";
						    cnt = pdb.db.ExecSql(SQL);
					    }
				    }
				    catch
				    {
					    this.HttpContext_Current_Server_ClearError();
				    }
				}				
				return "" ; 
			}
			catch(Exception ex)
			{				
				return ex.Message ;				
			}
			finally
			{
				drValues = null ;
			}
		}
		/// <summary>
		/// Upserts VarLog rows for mapped printers, matched on Printer, Key and DateTime; only
		/// Value is updated.
		/// </summary>
		private string SaveVarLogData(int SiteID, DataRowCollection drcTable, PSVDB pdb, ref Hashtable htPID)
		{
			int RemoteP_ID = 0 , UB = 0,Row = 0, Key = 0 ;
			long LocalP_ID = 0;
			string Value, strDate ;
			string SQL = null ;
			DataRow drValues = null ;	
		
			int cnt;
			object o;

			try
			{
				UB = drcTable.Count -1;
				if( UB == -1 )
					return "";				

				for(Row =0;Row <= UB;Row++)
				{
				    try
				    {
					    drValues = drcTable[Row];
					    RemoteP_ID = Convert.ToInt32(drValues["Printer"]);			
					    Key = Convert.ToInt32(drValues["Key"]);			
					    Value  = Convert.ToString(drValues["Value"]);			
					    strDate  = Convert.ToString(drValues["DateTime"]);			
					    o =  htPID[RemoteP_ID];			
					    if(o!=null)
					    {
						    LocalP_ID = Convert.ToInt64(o);
                            cnt = pdb.db.DotSql.Update 
                                .Tbl("VarLog")
                                .Set
                                .Fld("Value").EQ.Val(Value)
                                .Where
                                .Fld("Printer").EQ.Val(LocalP_ID)
                                .And
                                .Fld("Key").EQ.Val(Key)
                                .And
                                .Fld("DateTime").EQ.Val(DateTime.Parse(strDate))
                                .Exec();

						    // No row matched, so this entry is new and is inserted.
						    if(cnt == 0)
						    {
                                cnt = pdb.db.Insert("VarLog", new object[]{
                                    "Printer", LocalP_ID,
                                    "Key", Key,
                                    "DateTime", DateTime.Parse(strDate),
                                    "Value", Value
                                })
                                .Exec();
						    }
					    }					
				    }
				    catch
				    {
					    this.HttpContext_Current_Server_ClearError();
				    }
				}				
				return "" ; 
			}
			catch(Exception ex)
			{				
				return ex.Message ;				
			}
			finally
			{
				drValues = null ;
			}
		}
		/// <summary>
		/// Upserts VLI rows whose ID column holds the printer id, translated from the remote id
		/// through the map.
		/// </summary>
		private string SaveVLIData(int SiteID, DataRowCollection drcTable, PSVDB pdb, ref Hashtable htPID)
		{
			int RemoteP_ID, Row, Key, Val, TS ;
			int UB;
			long LocalP_ID ;
			DataRow drValues = null ;	
		
			int cnt;
			object o ;

			try
			{
				UB = drcTable.Count -1;
				if( UB == -1 )
					return "";				

				for(Row =0;Row <= UB;Row++)
				{
				    try
				    {
					    drValues = drcTable[Row];
					    RemoteP_ID = Convert.ToInt32(drValues["ID"]);			
					    Key = Convert.ToInt32(drValues["Key"]);			
					    Val = Convert.ToInt32(drValues["Val"]);			
					    TS = Convert.ToInt32(drValues["TS"]);			
					    o =  htPID[RemoteP_ID];			
					    if(o!=null)
					    {
						    LocalP_ID = Convert.ToInt64(o);
                            cnt = pdb.db.DotSql
                                .Update.Tbl("VLI")
                                .Set.Fld("Val").EQ.Val(Val)
                                .Where.Fld("ID").EQ.Val(LocalP_ID)
                                .And.Fld("Key").EQ.Val(Key)
                                .And.Fld("DateTime").EQ.Val(TS)
                                .Exec();
						    // The insert writes TS, Key, Val and the local ID when the update
						    // touched nothing.
						    if(cnt == 0)
						    {
                                cnt = pdb.db.Insert("VLI", new object[]{
                                    "ID",  LocalP_ID,
                                    "Key", Key,
                                    "TS", TS,
                                    "Val", Val
                                })
                                .Exec();
						    }
					    }					
				    }
				    catch
				    {
					    this.HttpContext_Current_Server_ClearError();
				    }
				}				
				return "" ; 
			}
			catch(Exception ex)
			{				
				return ex.Message ;				
			}
			finally
			{
				drValues = null ;
			}
		}
		/// <summary>
		/// Replaces all SuppliesStart rows of this site's printers with the incoming ones.
		/// </summary>
		private string SaveSuppliesStartData(int SiteID, DataRowCollection drcTable, PSVDB pdb, ref Hashtable htPID)
		{
			int RemoteP_ID, Row, Key  ;
			int UB;
			long LocalP_ID ;
			string Value, strDate ;
			string SQL = null ;
			DataRow drValues = null ;	

			int cnt;
			object o ;

			try
			{
				UB = drcTable.Count -1;
				if( UB == -1 )
					return "";				

                // Runs only when the incoming table has rows; every existing row for this site's
                // printers is deleted first, so the insert below needs no update step.
                SQL = "DELETE FROM [SuppliesStart] WHERE P_ID IN ("
					+ "SELECT Printer.P_ID FROM [Printer] WHERE RS_ID = " + SiteID + ")";
                pdb.db.ExecSql(SQL);

				for(Row =0;Row <= UB;Row++)
				{
				    try
				    {
					    drValues = drcTable[Row];
					    RemoteP_ID = Convert.ToInt32(drValues["P_ID"]);			
					    Key = Convert.ToInt32(drValues["Key"]);			
					    Value  = Convert.ToString(drValues["Value"]);			
					    strDate  = Convert.ToString(drValues["DateTime"]);			
					    o =  htPID[RemoteP_ID];			
					    if(o!=null)
					    {
						    LocalP_ID = Convert.ToInt64(o);
                            // Rows of unmapped printers are skipped, so their supplies data is
                            // lost after the delete above.
                            cnt = pdb.db.Insert("SuppliesStart", new object[]{
                                "P_ID", LocalP_ID,
                                "Key", Key,
                                "DateTime", DateTime.Parse(strDate),
                                "Value", Value
                            })
                            .Exec();
					    }					
				    }
				    catch
				    {
					    this.HttpContext_Current_Server_ClearError();
				    }
				}				
				return "" ; 
			}
			catch(Exception ex)
			{				
				return ex.Message ;				
			}
			finally
			{
				drValues = null ;
			}
		}
		/// <summary>
		/// The per-row catch blocks of the DataSet save methods call this; it does nothing, so the
		/// failed row is simply skipped.
		/// </summary>
		private void HttpContext_Current_Server_ClearError()
		{			

		} 
		
		//*********************************************************************************
		//Get the web service URL for the site
		//*********************************************************************************
		public static string GetWebServiceURL(string RemoteSiteProtocol,
										   string URL_Server, 
										   string URL_PortNumber, 
										   string URL_VirDir)
		{
			// An empty protocol falls back to http.
			string strRSiteURL = null;
			if (RemoteSiteProtocol != "")
				strRSiteURL = RemoteSiteProtocol;
			else
				strRSiteURL = Uri.UriSchemeHttp;

			// Uri.SchemeDelimiter is "://".
			strRSiteURL = strRSiteURL + Uri.SchemeDelimiter + URL_Server;
				
			if( !( URL_PortNumber == "80"  | URL_PortNumber == "") )
				strRSiteURL += ":" + URL_PortNumber;

			// The service file is always DPSV.asmx under the virtual directory; an empty directory
			// yields a double slash.
			strRSiteURL += "/" + URL_VirDir + "/DPSV.asmx" ;
			return strRSiteURL;
		}	
		//*********************************************************************************
		//Prepare the command
		//*********************************************************************************
		private string PrepareCommandsForRemote(ref DataSet Data)
		{
			// Adds the three tables every command DataSet needs; if any of them already exists,
			// the add throws and the message is returned.
			try
			{
				//Create the commands table and add it to the dataset
				DataTable WebServiceCommands = new DataTable("Commands") ;
				// One row per command, holding the OBTAVELWebServiceType value.
				WebServiceCommands.Columns.Add("Type",Type.GetType("System.Int32")) ;
				Data.Tables.Add(WebServiceCommands) ;

				//Create the parameters table and add it to the dataset
				DataTable WebServiceParameters = new DataTable("Parameters") ;
				// Parameters are name and value pairs tagged with the command type they belong to.
				WebServiceParameters.Columns.Add("Type",Type.GetType("System.Int32")) ;
				WebServiceParameters.Columns.Add("Name",Type.GetType("System.String")) ;
				WebServiceParameters.Columns.Add("Value",Type.GetType("System.String")) ;
				Data.Tables.Add(WebServiceParameters) ;

				//Create the site details table and add it to the dataset
				DataTable SiteDetails = new DataTable("SiteDetails") ;
				// SiteDetails describes the sending site as name and value pairs.
				SiteDetails.Columns.Add("Name",Type.GetType("System.String"));
				SiteDetails.Columns.Add("Value",Type.GetType("System.String"));
				Data.Tables.Add(SiteDetails) ;	

				return "";
			}
			catch(Exception ex)
			{				
				Engine.LogError(ex);
				return ex.Message ;
			}			
		}				
		//*************************************************************************
		//Add command for remote site
		//*************************************************************************
		private string AddCommandForRemote(OBTAVELWebServiceType Type, 
											 string SiteName,
											 string Username,
											 string Password,
											 ref DataSet Data)
		{			
			try
			{
				// The tables must already exist, which PrepareCommandsForRemote ensures.
				Data.Tables["Commands"].Rows.Add(new object[]{Type});
				// A GetPubKey request carries only the command row, with no credentials or site
				// details.
				if (Type == OBTAVELWebServiceType.GetPubKey)				
				    return "";

				// SiteName, UserName and Password are sent as text; for Login the caller has
				// already replaced the credentials with ciphertext.
				Data.Tables["Parameters"].Rows.Add(new object[]{Type,"SiteName",SiteName});
				Data.Tables["Parameters"].Rows.Add(new object[]{Type,"UserName",Username});
				Data.Tables["Parameters"].Rows.Add(new object[]{Type,"Password",Password});
				
				string strTemp = null;
				// Port and virtual directory of the local site are sent so the remote side can
				// build a URL back to it.
				Data.Tables["SiteDetails"].Rows.Add(new object[]{"Port", WebConfig.Current.InternalSite.Port.ToString() });
				Data.Tables["SiteDetails"].Rows.Add(new object[]{"VirDir", WebConfig.Current.InternalSiteVirDir });
				// The remote side stores this as the Firewall flag that InvokeWebService checks
				// before a GetData.
				if (Engine.IsLocalSiteBehindFirewall())
					strTemp = "True";
				else
					strTemp = "False";
				Data.Tables["SiteDetails"].Rows.Add(new object[]{"Firewall", strTemp });
				Data.Tables["SiteDetails"].Rows.Add(new object[]{"Role", Engine.GetSiteRole()});
												
                string version = GetVersion();

				if (Type == OBTAVELWebServiceType.Login) 
				{
					// Only Login carries the local public key, read from Config key 2239 in its
					// DES-encrypted form.
					Data.Tables["SiteDetails"].Rows.Add(new object[]{"PublicKey",Engine.GetConfigValue(2239)}) ;
				}

				// Protocol is sent lower-case, matching the scheme strings GetWebServiceURL
				// expects.
				Data.Tables["SiteDetails"].Rows.Add(new object[]{"Protocol", WebConfig.Current.InternalSite.Protocol.ToString().ToLowerInvariant() });
				Data.Tables["SiteDetails"].Rows.Add(new object[]{"Version",version});
				return "" ;
			}
			catch(Exception ex)
			{				
				Engine.LogError(ex);
				return ex.Message ;
			}			
		}      
		//*************************************************************************
		//Add Program Info for Remote Site
		//*************************************************************************
		public string AddSiteDetailsToReturn(ref DataSet Data)
		{
			// Builds the SiteDetails reply the remote caller reads with SaveRemoteSiteDetails; it
			// fails with the returned message if Data already has that table.
			try
			{				           
                //Create the site details table and add it to the dataset
                DataTable SiteDetails = new DataTable("SiteDetails");
                SiteDetails.Columns.Add("Name", Type.GetType("System.String"));
                SiteDetails.Columns.Add("Value", Type.GetType("System.String"));
                Data.Tables.Add(SiteDetails);

                // Role, Protocol and Version match the names SaveRemoteSiteDetails looks for.
                Data.Tables["SiteDetails"].Rows.Add(new object[] { "Role", Engine.GetSiteRole() });

                string version = GetVersion();

                Data.Tables["SiteDetails"].Rows.Add(new object[] { "Protocol", WebConfig.Current.InternalSite.Protocol.ToString().ToLowerInvariant() });
                Data.Tables["SiteDetails"].Rows.Add(new object[]{"Version",version });

				return "" ;
			}
			catch(Exception ex)
			{				
				Engine.LogError(ex);
				return ex.Message ;
			}			
		}     

		//*************************************************************************
		//Get Program Version
		//*************************************************************************
		private string GetVersion()
		{
            // Program version from ObtavelConfig, sent with the site details.
            return ObtavelConfig.Version;
		}
		//*************************************************************************
		//Add Public Key for Remote Site
		//*************************************************************************
		public string AddRemotePublicKeyToReturn(ref DataSet Data)
		{
			// Builds the reply to a GetPubKey request; the caller reads it with
			// SaveRemoteSitePublicKey.
			try
			{				
				//Create the site details table and add it to the dataset
				DataTable SiteDetails = new DataTable("SiteDetails") ;
				SiteDetails.Columns.Add("Name",Type.GetType("System.String")) ;
				SiteDetails.Columns.Add("Value",Type.GetType("System.String")) ;
				Data.Tables.Add(SiteDetails) ;
				
				// The key stays DES-encrypted here, and the receiver decrypts it with the same
				// deskey.
				Data.Tables["SiteDetails"].Rows.Add(new object[]{"PublicKey",Engine.GetConfigValue(2239)}) ;

				return "" ;
			}
			catch(Exception ex)
			{				
				Engine.LogError(ex);
				return ex.Message ;
			}			
		}
		//*************************************************************************
		//Save Remote Site Details
		//*************************************************************************
		public string SaveRemoteSiteDetails(int SiteID, DataSet Data, PSVDB pdb)
		{
			string SQL = null ;
			string Protocol = null;
			string Version =null;
			int Role = 0 ;
			int rc;


            try
            {
                // A reply without SiteDetails returns "" and changes nothing.
                if (Data.Tables["SiteDetails"] != null)
                {                    
                    DataRowCollection drcTable = Data.Tables["SiteDetails"].Rows;
                    int rows = drcTable.Count;
                    for (rc = 0; rc < rows; rc++)
                    {
                        switch (drcTable[rc]["Name"].ToString())
                        {
                            case "Role":
                                // Role is written as soon as it is read, and written again by the
                                // update below.
                                Role = Convert.ToInt32(drcTable[rc]["Value"]);				
						        SQL = "UPDATE [RemoteSite] SET [Role] = " + Role +  " WHERE [RS_ID] = " + SiteID + "";
                                pdb.db.ExecSql(SQL);
                                break;
                            case "Protocol":
                                Protocol = Convert.ToString(drcTable[rc]["Value"]);
                                break;
                            case "Version":
                                Version = Convert.ToString(drcTable[rc]["Value"]);
                                break;
                        }
                    }

                    string pver = GetVersion();
                    // A missing Role writes 0, and a missing Protocol or Version writes an empty
                    // string.
                    pdb.db.DotSql.Update.Tbl("RemoteSite")
                        .Set.Fld("Role").EQ.Val(Role)
                        .CM.Fld("Protocol").EQ.Val(Protocol ?? "")
                        .CM.Fld("Version").EQ.Val(Version ?? "")
                        .Where.Fld("RS_ID").EQ.Val(SiteID)
                        .Exec();

                }
                return "";
            }
            catch(Exception ex)
            {				
                Engine.LogError(ex);
                // The message starts with "<BR>" so it can be appended to other messages shown as
                // HTML.
                return "<BR>" + ex.Message ;
            }					
		}        
		//*************************************************************************
		//Save Public Key of Remote Site
		//*************************************************************************
		public string SaveRemoteSitePublicKey(int SiteID, DataSet Data, ref string RemotePublicKey)
		{
			// Passes a null connection to the four-argument overload.
			return this.SaveRemoteSitePublicKey(SiteID, Data, ref RemotePublicKey,null) ;
		}
		public string SaveRemoteSitePublicKey(int SiteID, DataSet Data, ref string RemotePublicKey, PSVDB pdb)
		{
			int rc ;
			try
			{			
				if(Data.Tables["SiteDetails"] != null)
				{
					DataRowCollection drcTable = Data.Tables["SiteDetails"].Rows;
					int rows = drcTable.Count ;
					for(rc = 0;rc < rows;rc++)
					{	
						switch(drcTable[rc]["Name"].ToString())
						{
							// The key is validated before it is stored; an invalid key returns an
							// error without updating the row, though RemotePublicKey already holds
							// the received value.
							case "PublicKey" : 
								RemotePublicKey = Convert.ToString(drcTable[rc]["Value"]);
                                if (!RSA_DES_B64_Verify_Key(RemotePublicKey))
                                {
                                    return "Remote Security Key is not valid.";
                                }
								// Stored in its encrypted form, exactly as received.
								pdb.db.DotSql.Update.Tbl("RemoteSite")
									.Set.Fld("PublicKey").EQ.Val(RemotePublicKey)
									.Where.Fld("RS_ID").EQ.Val(SiteID)
									.Exec();
								break;
						}
					}
				}
				return "";
			}
			catch(Exception ex)
			{				
				Engine.LogError(ex);
				return "<BR>" + ex.Message ;
			}				
		}
		
		//************************************
		//Encrypt Decrypt
		//************************************
		public bool RSA_GenKeys(ref string PublicKey, ref string PrivateKey)
		{			
			// Generates a new key pair in a machine-store container named "OBTAVEL"; the two XML
			// strings are the public part and the full pair.
			try
			{
				CspParameters par = new CspParameters() ;
				par.Flags = CspProviderFlags.UseMachineKeyStore ;
				par.KeyContainerName = "OBTAVEL";			
				RSACryptoServiceProvider rsaProvider = null ;	
				rsaProvider = new RSACryptoServiceProvider(par) ;									

				// With PersistKeyInCsp false, the provider removes the key from the container when
				// it is released, so only the returned strings keep it.
				rsaProvider.PersistKeyInCsp = false ;				
				PublicKey = rsaProvider.ToXmlString(false) ; 
				PrivateKey = rsaProvider.ToXmlString(true) ;
				
				return true;
			}
			catch(Exception ex)
			{
				Engine.LogError(ex);
				return false ;			
			}							
		} 
		//************************************
		//RSA Encrypt
		//************************************
		public bool RSA_Encrypt(string strMessage, string Key, ref string strEncMessage)
		{			
			// Encrypts with PKCS#1 v1.5 padding (OAEP off). Text is UTF-16, so a 1024-bit key (128
			// bytes) fits at most (128 − 11) / 2 = 58 characters.
			try
			{		

				CspParameters par = new CspParameters() ;
				par.Flags = CspProviderFlags.UseMachineKeyStore ;
				par.KeyContainerName = "OBTAVEL";			
				
				RSACryptoServiceProvider rsaProvider = new RSACryptoServiceProvider(par) ;									
				rsaProvider.PersistKeyInCsp = false ;
				// Loading the key replaces the container's own key for this provider.
				rsaProvider.FromXmlString(Key) ;
				{
					byte[] outBytes = rsaProvider.Encrypt(Encoding.Unicode.GetBytes(strMessage),false) ;
					// Packs the ciphertext bytes two per char, so a 128-byte result becomes a
					// 64-character string; RSA_Decrypt reverses this.
					char[] outChars = new char[outBytes.Length / 2] ;
					Buffer.BlockCopy(outBytes, 0, outChars, 0, outChars.Length * 2) ;
					strEncMessage = new string(outChars) ;	
					return true;
				}	
			} 
			catch(Exception ex)
			{
				Engine.LogError(ex);
				return false;
			} 
		} 
		//************************************
		//RSA Encrypt
		//************************************
		public bool RSA_B64_Encrypt(string strMessage, string Key, ref string strEncMessage)
		{			
			try
			{		

				CspParameters par = new CspParameters() ;
				par.Flags = CspProviderFlags.UseMachineKeyStore ;
				par.KeyContainerName = "OBTAVEL";			
				
				RSACryptoServiceProvider rsaProvider = new RSACryptoServiceProvider(par) ;									
				rsaProvider.PersistKeyInCsp = false ;
				rsaProvider.FromXmlString(Key) ;
				{
					// Same encryption as RSA_Encrypt, but the result is Base64 text: 128
					// ciphertext bytes give 172 characters.
					byte[] outBytes = rsaProvider.Encrypt(Encoding.Unicode.GetBytes(strMessage),false) ;
					strEncMessage = Convert.ToBase64String(outBytes) ;	
					return true;
				}	
			} 
			catch(Exception ex)
			{
				Engine.LogError(ex);
				return false;
			} 
		} 
		public bool RSA_DES_B64_Verify_Key(string encKey)
		{			
            // Returns true only if the text DES-decrypts and the result loads as an RSA key in XML
            // form; it does not check which site the key belongs to.
            try
            {
                string key = null;                
                if (!DES_B64_Dec(encKey, deskey, ref key))
                {
                    return false;
                }

                CspParameters par = new CspParameters();
                par.Flags = CspProviderFlags.UseMachineKeyStore;
                par.KeyContainerName = "OBTAVEL";

                RSACryptoServiceProvider rsaProvider = new RSACryptoServiceProvider(par);
                rsaProvider.PersistKeyInCsp = false;
                rsaProvider.FromXmlString(key);
                return true;
            }
            catch(Exception ex)
            {
                Engine.LogError(ex);
                return false;
            } 
		} 
		//************************************
		//RSA Decrypt
		//************************************
		public bool RSA_Decrypt(string strMessage, string Key, ref string strDecMessage)
		{			
			try
			{		
				CspParameters par = new CspParameters() ;
				par.Flags = CspProviderFlags.UseMachineKeyStore ;
				par.KeyContainerName = "OBTAVEL";			
				
				RSACryptoServiceProvider rsaProvider = new RSACryptoServiceProvider(par) ;									
				rsaProvider.PersistKeyInCsp = false ;
				rsaProvider.FromXmlString(Key) ;
				{
					// Unpacks two bytes per char, the reverse of RSA_Encrypt, so a 64-character
					// input gives the 128 bytes to decrypt.
					byte[] inBytes = new byte[strMessage.Length * 2] ;
					Buffer.BlockCopy(strMessage.ToCharArray(), 0, inBytes, 0, inBytes.Length) ;
					byte[] outBytes = rsaProvider.Decrypt(inBytes,false) ;
					// The decrypted bytes are read as UTF-16, matching the encoding used when
					// encrypting.
					strDecMessage = Encoding.Unicode.GetString(outBytes) ;	
					return true ;
				}	
			} 
			catch(Exception ex)
			{
				Engine.LogError(ex);
				return false;		
			} 
		} 
		//************************************
		//RSA Decrypt
		//************************************
		public bool RSA_B64_Decrypt(string strMessage, string Key, ref string strDecMessage)
		{			
			try
			{		
				CspParameters par = new CspParameters() ;
				par.Flags = CspProviderFlags.UseMachineKeyStore ;
				par.KeyContainerName = "OBTAVEL";			
				
				RSACryptoServiceProvider rsaProvider = new RSACryptoServiceProvider(par) ;									
				rsaProvider.PersistKeyInCsp = false ;
				rsaProvider.FromXmlString(Key) ;
				{
					// A bad Base64 string or a wrong key throws, which the catch turns into false.
					byte[] outBytes = rsaProvider.Decrypt(Convert.FromBase64String(strMessage),false) ;
					strDecMessage = Encoding.Unicode.GetString(outBytes) ;	
					return true ;
				}	
			} 
			catch(Exception ex)
			{
				Engine.LogError(ex);
				return false;		
			} 
		} 
		//***************************************
		//SHA1 hash
		//***************************************
		public bool SHA1_B64_hash(string message, ref string hash)
		{					
			try
			{
				// Hashes the UTF-16 bytes, so the same text in another encoding gives another
				// hash; 20 hash bytes become 28 Base64 characters.
				byte[] ubMessage = Encoding.Unicode.GetBytes(message) ;
				byte[] ubhash = null ;			
				SHA1 sha1provider = new SHA1CryptoServiceProvider() ;
				ubhash = sha1provider.ComputeHash(ubMessage) ;
				hash = Convert.ToBase64String(ubhash) ;				
				return true;
			}
			catch(Exception ex)
			{
				Engine.LogError(ex);
				return false ;				
			}			
		}		
		//***************************************
		//File methods
		//***************************************
		public static string FileToString(string fName) 
		{
			string strStr = null ;
			Stream s = null ;
			
			// Reads the whole file as text; errors are thrown to the caller.
			s = File.OpenRead(fName) ;
			StreamReader sr = new StreamReader(s) ;
			strStr = sr.ReadToEnd() ;
			sr.Close() ;
			s.Close() ;
			return strStr ;					
		}
		public static void StringToFile(string fileName, string Str)
		{
			Stream s = null ;
			// File.Create overwrites an existing file; the text is written by a StreamWriter with
			// its default encoding.
			s = File.Create(fileName);			
			StreamWriter sw =  new StreamWriter(s);
			sw.Write(Str) ;
			sw.Close() ;
			s.Close() ;			
		}		
		//***************************************
		//DES Encrypt Decrypt Routenes
		//***************************************
		public bool DES_B64_Enc(string stringToEncrypt, 
			string SEncryptionKey,
			ref string sEncrypted)
		{
			try 
			{ 
				// DES needs an 8-byte key, taken from the first eight characters of the key
				// string.
				key = System.Text.Encoding.UTF8.GetBytes(SEncryptionKey.Substring(0, 8));
				DESCryptoServiceProvider des = new DESCryptoServiceProvider();
				byte[] inputByteArray = Encoding.UTF8.GetBytes(stringToEncrypt);
				MemoryStream ms = new MemoryStream();
				// CBC mode with PKCS7 padding (the provider's defaults), so the output is rounded
				// up to a whole number of 8-byte blocks: 10 input bytes give 16, which Base64
				// turns into 24 characters.
				CryptoStream cs = new CryptoStream(ms, des.CreateEncryptor(key, IV), 
					CryptoStreamMode.Write); 
				cs.Write(inputByteArray, 0, inputByteArray.Length); 
				// FlushFinalBlock writes the padded last block; without it the final bytes would
				// be missing from the MemoryStream.
				cs.FlushFinalBlock();					
				sEncrypted = Convert.ToBase64String(ms.ToArray()); 
				return true ;
			} 
			catch(Exception ex)
			{ 
				Engine.LogError(ex);
				return false ;				
			} 						
		}		
		public bool DES_B64_Dec(string stringToDecrypt, 
			string sEncryptionKey,
			ref string sDecrypted)
		{					
			// stringToDecrypt must not be null: its Length is read before the try, so null throws
			// to the caller instead of returning false.
			byte[] inputByteArray = new byte[stringToDecrypt.Length +1];
			try 
			{ 
				key = System.Text.Encoding.UTF8.GetBytes(sEncryptionKey.Substring(0, 8));
				DESCryptoServiceProvider des = new DESCryptoServiceProvider();
				// Replaces the buffer allocated above; invalid Base64 throws and leads to false.
				inputByteArray = Convert.FromBase64String(stringToDecrypt);
				MemoryStream ms = new MemoryStream();
				CryptoStream cs = new CryptoStream(ms, des.CreateDecryptor(key, IV), 
					CryptoStreamMode.Write); 
				cs.Write(inputByteArray, 0, inputByteArray.Length); 
				// A wrong key or corrupt data usually fails the padding check here, leaving
				// sDecrypted unchanged.
				cs.FlushFinalBlock();
				Encoding encoding = Encoding.UTF8;
				sDecrypted = encoding.GetString(ms.ToArray());				
				return true ;
			} 
			catch(Exception ex)
			{ 
				Engine.LogError(ex);
				return false;				
			} 						
		}		
		//****************************************
		//Sign Message - Used for login attempts
		//****************************************
		public bool SignMessage(ref DataSet ds, string SiteName)						
		{
            // Config key 2240 holds the local key pair in DES-encrypted form.
            string dpk = Engine.GetConfigValue(2240);
            string dpkPair = null;
            if (!DES_B64_Dec(dpk, this.deskey, ref dpkPair))
            {
                return false ;
            }			
			string MessageSignature = null;
			// The signed message is the upper-cased site name, which MessageSignVerify upper-cases
			// in the same way.
			if(!RSA_B64_Sign(SiteName.ToUpper(),dpkPair,ref MessageSignature)) 
			{
				return false;
			}			
			// The signature travels as a SiteDetails row, so that table must already exist in ds.
			ds.Tables["SiteDetails"].Rows.Add(new object[] { "Signature", MessageSignature });
			return false ;
		}


		//****************************************
		//Verify Signature - Used for login attempts
		//****************************************
		public bool MessageSignVerify(string SiteName, ref DataSet ds, OBTAVELWebServiceType type)
		{
			string RemoteSign = "" ;
			// Signature rows are removed from SiteDetails after being read, so later processing of
			// the table does not see them; with several rows, the last one is used.
			DataRow[] rows = ds.Tables["SiteDetails"].Select("Name='" + "Signature" + "'");
			foreach(DataRow dRow in rows)
			{
				RemoteSign = System.Convert.ToString(dRow["Value"]);				
				ds.Tables["SiteDetails"].Rows.Remove(dRow);
			}

			if(RemoteSign == "") 
			{
				return false;
			}
			
			string remoteKey = "";
			try
			{
                // The stored key of the sending site is looked up by name; no row leaves it empty.
                using (PSVDB pdb = NewPSVDB())
                {
                    pdb.db.DotSql.Select.Fld("PublicKey").From.Tbl("RemoteSite")
                        .Where.Fld("Name").EQ.Val(SiteName)
                        .GetReader();
                    if (pdb.db.Read())
                    {
                        remoteKey = pdb.db.ReadStrE("PublicKey");
                    }
                    pdb.db.CloseReader();
                }
			}
            catch (Exception ex)
            {
                Engine.LogError(ex);
                return false;
            }

            // For Login, the key carried in the message must equal the stored key when one exists;
            // with none stored, the message key is used.
            if (type == OBTAVELWebServiceType.Login)
            {
                string keyInMessage = null;
                rows = ds.Tables["SiteDetails"].Select("Name='" + "PublicKey" + "'");
                foreach (DataRow dRow in rows)
                {
                    keyInMessage = System.Convert.ToString(dRow["Value"]);
                }
                if (keyInMessage == "")
                    return false;
                if (remoteKey != "")
                {
                    if (remoteKey != keyInMessage)
                        return false;
                } else
                {
                    remoteKey = keyInMessage;
                }
            }


            string RemotePublicKeyPair = null;
            // The key is stored DES-encrypted and must be decrypted before RSA can load it.
            if (!DES_B64_Dec(remoteKey, this.deskey, ref RemotePublicKeyPair))
            {
                return false;
            }
			// Verifies the signature over the upper-cased site name, the same text SignMessage
			// signs.
			return RSA_B64_VerifySignature(SiteName.ToUpper(), RemotePublicKeyPair, ref RemoteSign);
		}


		//**********************************
		//RSA Sign
		//**********************************
		public bool RSA_B64_Sign(string sMessage, string sPrivateKey, ref string sSignature)
		{	
			try
			{
				// ASCII encoding turns characters outside ASCII into '?', so signer and verifier
				// must both use ASCII on identical text.
				ASCIIEncoding asciiEnc = new ASCIIEncoding();
				byte[] bMessage = asciiEnc.GetBytes(sMessage) ;
				byte[] arryBuffer = new byte[bMessage.Length];
				// The stream wraps a buffer of exactly the message length and is rewound before
				// signing.
				MemoryStream ms = new MemoryStream(arryBuffer);
				ms.Write(bMessage, 0, bMessage.Length);
				ms.Flush();
				

				CspParameters par = new CspParameters() ;
				par.Flags = CspProviderFlags.UseMachineKeyStore ;
				par.KeyContainerName = "OBTAVEL";			
				
				RSACryptoServiceProvider rsaProvider = new RSACryptoServiceProvider(par) ;									
				rsaProvider.PersistKeyInCsp = false ;
				rsaProvider.FromXmlString(sPrivateKey) ;
	
				
				{
					byte[] bSignature = null;
					ms.Position = 0;
					// PKCS#1 v1.5 signature over a SHA1 hash of the stream contents.
					bSignature  = rsaProvider.SignData(ms, new SHA1CryptoServiceProvider());					
					ms.Close();					
					sSignature = Convert.ToBase64String(bSignature);

					return true;
				}	
			} 
			catch(ArgumentNullException ex)
			{
				Engine.LogError(ex);
				return false;
			} 
		}
		//**********************************
		//RSA Verify Signature
		//**********************************
		public bool RSA_B64_VerifySignature(string sMessage, string sPublicKey, ref string sSignature)
		{			
			try
			{
				// Invalid Base64 throws and is turned into false by the catch.
				byte[] bSignature = Convert.FromBase64String(sSignature);

				ASCIIEncoding asciiEnc = new ASCIIEncoding();
				byte[] bMessage = asciiEnc.GetBytes(sMessage) ;

				CspParameters par = new CspParameters() ;
				par.Flags = CspProviderFlags.UseMachineKeyStore ;
				par.KeyContainerName = "OBTAVEL";		

				RSACryptoServiceProvider RSA = new RSACryptoServiceProvider(par) ;
				RSA.PersistKeyInCsp = false;
				RSA.FromXmlString(sPublicKey);			
				
				// Returns true only if the signature matches the SHA1 hash of the ASCII bytes
				// under the given public key.
				return RSA.VerifyData(bMessage,new SHA1CryptoServiceProvider(),bSignature );

			}
			catch(Exception ex)
			{
				Engine.LogError(ex);
				return false;
			} 	
		}
		//*************************************************************************
		//Verify XML Message Signature
		//*************************************************************************
		public static bool VerifyXmlSignature(string strXML)
		{
			XmlDocument xmlDoc = new XmlDocument();
			// A null resolver stops external references from being fetched while loading.
			xmlDoc.XmlResolver = null;
			// Whitespace is kept so that the bytes checked are the bytes that were signed.
			xmlDoc.PreserveWhitespace = true ;
			xmlDoc.LoadXml(strXML);			
			SignedXml xml = new SignedXml(xmlDoc);
			// Only the first Signature element is checked; with none, nodeList[0] is null and
			// LoadXml throws to the caller.
			XmlNodeList nodeList = xmlDoc.GetElementsByTagName("Signature") ;
			xml.LoadXml((XmlElement)nodeList[0]);
			// CheckSignature uses the key given inside the signature's KeyInfo.
			return xml.CheckSignature() ;	
		}			
		//***************************************
		//Web Services Wrappers
		//***************************************
		public string GetConfigValue(int Key, PSVDB pdb)
		{
			string S = "" ;
			string SQL = "SELECT * FROM [Config] WHERE [Key] = " + Key;

			pdb.db.GetReader(SQL);
			// If several rows match, the last one wins; with none, an empty string is returned.
			while(pdb.db.Read())
			{
				S = pdb.db.ReadStrE("Value");
			}
			pdb.db.CloseReader();
			return S;
		}
		//***************************************
		//Set the firewall proxy
		//***************************************
		public void SetWebProxy(ref DPSVproxy1.DPSV1 wsProxy, PSVDB pdb)
		{
			string strSiteProxy = null ;
			string strPortNumber = null ;
			string strSvrName = null ;
		

			// Config key 2254 names a proxy host and key 2255 its port; an empty host leaves the
			// proxy setting alone.
			strSiteProxy = GetConfigValue(2254,pdb).ToString();
			if(strSiteProxy != "")
			{
				strPortNumber = GetConfigValue(2255,pdb).ToString();
				strSvrName = "http://" + strSiteProxy ;
				if(strPortNumber != "")
					strSvrName += ":" + strPortNumber ;					
				// true makes local addresses bypass the proxy.
				System.Net.WebProxy myProxy = new System.Net.WebProxy(strSvrName,true);
				wsProxy.Proxy = myProxy;
			}			
		}
		//***************************************
		//Forward message
		//***************************************
		public string ForwardMessage(string FromSiteName, ref XmlDocument Data, string Signature, PSVDB pdb)
		{
            string Msg = "";
            try
            {
                string remsite = "SELECT * FROM [Config] WHERE [Key] = 2253";
                pdb.db.GetReader(remsite);
                int remoteSiteID = 0;
                // Conversion.Val reads the leading number of the text, so "12" gives 12 and an
                // empty or non-numeric value gives 0, which turns forwarding off.
                if (pdb.db.Read() && !Convert.IsDBNull(pdb.db.ReadStrE("Value")))
                {
                    remoteSiteID = Convert.ToInt32(Conversion.Val(pdb.db.ReadStrE("Value")));
                }
                pdb.db.CloseReader();

                if (remoteSiteID > 0)
                {
                    string SQL = "SELECT * FROM [RemoteSite] WHERE RS_ID = " + remoteSiteID;
                    pdb.db.GetReader(SQL);
                    string RSiteURL = null;
                    if (pdb.db.Read())
                    {
                        RSiteURL = GetWebServiceURL(pdb.db.ReadStrE("Protocol"), pdb.db.ReadStrE("URL_Server"), pdb.db.ReadStrE("URL_PortNumber"),
                                                    pdb.db.ReadStrE("URL_VirDir"));
                        pdb.db.CloseReader();
                        DPSVproxy1.DPSV1 WSProxy = new DPSVproxy1.DPSV1();
                        WSProxy.Url = RSiteURL;
                        SetWebProxy(ref WSProxy, pdb);
                        // The XML and its original signature are passed on unchanged, so the next
                        // site can verify the original sender.
                        string msg = WSProxy.SendData(FromSiteName, Data, Signature);
                        if (msg != "")
                        {
                            // A forwarding failure is reported after text 2594; the local save is
                            // not undone.
                            Msg += " " + this.StringName(2594) + " " + msg;
                        }
                    }
                    else
                    {
                        pdb.db.CloseReader();
                    }
                }

                return Msg;
            }
            catch (Exception ex)
            {
                Engine.LogError(ex);
                return ex.Message;
            }
		}
		//***************************************
		//Process Incoming XML Data
		//***************************************
		public string GetPublicKeyOfRemoteSite(string FromSiteName)
		{
			// Returns the decrypted RSA key in XML form, or "" when the site is unknown, has no
			// key, or the key fails to decrypt.
			string RemoteKey = "" ;
			string keyValue = null;
		
			try
			{
				using (PSVDB pdb = NewPSVDB())
				{
				    pdb.db.DotSql.Select.Fld("PublicKey").From.Tbl("RemoteSite")
				        .Where.Fld("Name").EQ.Val(FromSiteName)
				        .GetReader();
				    if(pdb.db.Read())
				    {	
					    RemoteKey = pdb.db.ReadStrE("PublicKey");					
				    } 
				    pdb.db.CloseReader();
                }

                if (RemoteKey == "")
                {
                    return "";
                }

                if (!DES_B64_Dec(RemoteKey, this.deskey, ref keyValue))
                {
                    return "";
                }				
				return keyValue;
			}
            catch (Exception ex)
            {
                Engine.LogError(ex);
                return "";
            }				
		}
		public string SaveXMLDataFromRemote(string FromSiteName,ref XmlDocument Data, ref int SiteID, string Signature)
		{
			string Msg = "";
			string SQL = null ;
			PSVDB pdb = null ;
			Hashtable htRemoteToLocalPID = new Hashtable() ;
			try
			{				
				// The using block disposes the connection even on the early return below.
				using (pdb = CommonBase.NewPSVDB())
				{
					//Get Site ID
					pdb.db.DotSql.Select.Fld("RS_ID").From.Tbl("RemoteSite")
						.Where.Fld("Name").EQ.Val(FromSiteName)
						.GetReader();
					// An unknown sender name ends the call with message 2578.
					if(!pdb.db.Read())
					{
						pdb.db.CloseReader();	
                        pdb.db.CloseConnection();										
						return this.StringName(2578);
					}
					SiteID = pdb.db.ReadInt0("RS_ID");
					pdb.db.CloseReader();	
				
					//Get Remote P_ID
					SQL = "SELECT P_ID, RP_ID FROM [Printer] WHERE RS_ID = " + SiteID;
					pdb.db.GetReader(SQL);
					int iLocalPID,iRemotePID;
					while(pdb.db.Read())
					{	
						iRemotePID = pdb.db.ReadInt0("RP_ID");
						iLocalPID = pdb.db.ReadInt0("P_ID");
						htRemoteToLocalPID[iRemotePID] = iLocalPID;
					}
					pdb.db.CloseReader();	
					// Printers come first because they add mappings for new printers; groups and
					// the data tables are saved after them in this order.
					Msg += this.SaveXMLPrinterData(SiteID,ref Data,pdb,ref htRemoteToLocalPID) ;					
					Msg += this.SaveXMLPrinterGroupData(SiteID,ref Data,pdb,ref htRemoteToLocalPID) ;
					Msg += this.SaveXMLVarValueData(SiteID,ref Data,pdb,ref htRemoteToLocalPID) ;
					Msg += this.SaveXMLVarLogData(SiteID,ref Data,pdb,ref htRemoteToLocalPID) ;
					Msg += this.SaveXMLSuppliesStartData(SiteID,ref Data,pdb,ref htRemoteToLocalPID) ;
	                Msg += this.SaveXMLEventLogData(SiteID,Data,pdb,ref htRemoteToLocalPID);
					// Forwarding happens only when every save step returned an empty message.
					if(Msg == "" )
					{
						Msg += this.ForwardMessage(FromSiteName,ref Data, Signature, pdb);
					}
                    try
                    {
                        // LastTransfer is set even after errors, and a failure to set it is
                        // ignored.
                        pdb.db.DotSql.Update.Tbl("RemoteSite")
                            .Set.Fld("LastTransfer").EQ.Val(DateTime.Now)
                            .Where.Fld("RS_ID").EQ.Val(SiteID)
                            .Exec();
                    }
                    catch
                    { 
                        // ignored
                    }
                    pdb.db.CloseConnection();
				}

 
				return Msg ;
			}
			catch(Exception ex)
			{				
				Engine.LogError(ex);
				return ex.Message ;			
			}						
		}
		private string SaveXMLPrinterData(int SiteID, ref XmlDocument Data, PSVDB pdb, ref Hashtable htRemoteToLocalPID)
		{
			XmlNodeList nodes = null;
			int RemoteP_ID = 0, Type = 0, LocalP_ID = 0, Status = 0;
			string Name = null ;
			string Address = null ;
			string MACAddress = null ;
			string Model = null ;
			string Location = null ;
			string Active = null ;
			string MapFile = null ;
			bool Found = false ;
			string Msg = "";
			try
			{
				// Only direct Printer children of the Data root are read; without any, nothing
				// changes.
				nodes = Data.SelectNodes("/Data/Printer");
				if (nodes.Count == 0)
					return "";

				foreach (XmlElement xmlEl in nodes)
				{
				    try
				    {
					    // GetAttribute returns "" for a missing attribute, so a missing P_ID or
					    // Type makes the conversion throw and the row is logged and skipped.
					    RemoteP_ID = Convert.ToInt32(xmlEl.GetAttribute("P_ID"));
					    Type = Convert.ToInt16(xmlEl.GetAttribute("Type"));
					    try
					    {
						    Address = xmlEl.GetAttribute("Address");
					    }
					    catch
					    {
						    Address = "";
					    }
					    Name = xmlEl.GetAttribute("Name");
					    Model = xmlEl.GetAttribute("Model");
					    Location = xmlEl.GetAttribute("Location");
					    try
					    {
						    MACAddress = xmlEl.GetAttribute("MACaddress");
					    }
					    catch
					    {
						    MACAddress = "";
					    }
					    Active = xmlEl.GetAttribute("Active");
					    MapFile = xmlEl.GetAttribute("MapFile");
					    // Conversion.Val turns a missing or non-numeric Status into 0.
					    Status = Convert.ToInt32(Conversion.Val(xmlEl.GetAttribute("Status")));
					    if (MapFile == "")
					    {
						    MapFile = null;
					    }

					    // Unlike SavePrinterData, printers absent from the message are kept, since
					    // matching uses only the map built from the database.
					    if (htRemoteToLocalPID.Contains(RemoteP_ID))
					    {
						    Found = true;
						    LocalP_ID = Convert.ToInt32(htRemoteToLocalPID[RemoteP_ID]);
					    }
					    else
					    {
						    Found = false;
					    }

					    if (Found)
					    {
                            pdb.db.DotSql.Update.Tbl("Printer")
                                .Set.Fld("Type").EQ.Val(Type)
                                .CM.Fld("Address").EQ.Val(Address)
                                .CM.Fld("Name").EQ.Val(Name)
                                .CM.Fld("Model").EQ.Val(Model)
                                .CM.Fld("Location").EQ.Val(Location)
                                .CM.Fld("MACaddress").EQ.Val(MACAddress)
                                .CM.Fld("Active").EQ.Val(Active)
                                .CM.Fld("MapFile").EQ.Val(MapFile)
                                .CM.Fld("Status").EQ.Val(Status)
                                .CM.Fld("LastUpdate").EQ.Val(DateTime.Now)
                                .Where.Fld("P_ID").EQ.Val(LocalP_ID)
                                .Exec();
					    }
					    else
					    {
						    LocalP_ID = Engine.GetNextID(pdb, "Printer", "P_ID");

                            pdb.db.Insert("Printer", new object[]{
                                "P_ID", LocalP_ID,
                                "RS_ID", SiteID,
                                "RP_ID", RemoteP_ID,
                                "Type", Type,
                                "Address", Address,
                                "Name", Name,
                                "Model", Model,
                                "Location", Location,
                                "MACaddress", MACAddress,
                                "Active", Active,
                                "MapFile", MapFile,
                                "Status", Status,
                                "LastUpdate", System.DateTime.Now
                                }).Exec();
						    // New printers are added to the map so the later steps can write their
						    // data.
						    htRemoteToLocalPID[RemoteP_ID] = LocalP_ID;
					    }
				    }
				    catch (Exception ex)
				    {
					    // A failed row sets a fixed message and the loop continues; one failure is
					    // enough to block forwarding.
					    Msg = " Database Update Printer ";
					    Engine.LogError(ex);
				    }
				}
				return Msg;
			}
			catch (Exception ex)
			{
				Engine.LogError(ex);
				return ex.Message;
			}
		}
		private string SaveXMLVarValueData(int SiteID, ref XmlDocument Data, PSVDB pdb, ref Hashtable htRemoteToLocalPID)
		{
			XmlNodeList nodes = null;
			int RemoteP_ID = 0, LocalP_ID = 0, cnt = 0, Key = 0;
			int Language;
			string Index = null, Value = null, strDate = null;
			string Msg = "";
			try
			{
				nodes = Data.SelectNodes("/Data/VarValue");
				if (nodes.Count == 0)
					return "";

				foreach (XmlElement xmlEl in nodes)
				{
				    try
				    {
					    RemoteP_ID = Convert.ToInt32(xmlEl.GetAttribute("Printer"));
					    Key = Convert.ToInt32(xmlEl.GetAttribute("Key"));
					    Language = Convert.ToInt32(xmlEl.GetAttribute("Language"));
					    Index = xmlEl.GetAttribute("Index");
					    Value = xmlEl.GetAttribute("Value");
					    strDate = xmlEl.GetAttribute("DateTime");
					    // Entries for printers that are not mapped are ignored.
					    if (htRemoteToLocalPID.Contains(RemoteP_ID))
					    {
						    LocalP_ID = Convert.ToInt32(htRemoteToLocalPID[RemoteP_ID]);
                            // Matched on Printer, Key, Index and Language 3; both the update and
                            // the insert store Language 3.
                            cnt = pdb.db.DotSql
                                .Update.Tbl("VarValue")
                                .Set.Fld("DateTime").EQ.Val(DateTime.Parse(strDate))
                                .CM.Fld("Value").EQ.Val(Value)
                                .Where.Fld("Printer").EQ.Val(LocalP_ID)
                                .And.Fld("Key").EQ.Val(Key)
                                .And.Fld("Index").EQ.Val(Index)
                                .And.Fld("Language").EQ.Val(3)
                                .Exec();
                            if (cnt == 0)
                            {
                                cnt = pdb.db.Insert("VarValue", new object[]
                                {
                                    "Printer", LocalP_ID,
                                    "Key", Key,
                                    "DateTime", DateTime.Parse(strDate),
                                    "Value", Value,
                                    "Index", Index,
                                    "Language", 3
                                })
                                .Exec();
                            }
					    }
				    }
				    catch (Exception ex)
				    {
					    // Any failed row leaves text 2596 as the result; an error outside the loop
					    // returns text 2597.
					    Msg = " " + this.StringName(2596) + " ";
					    Engine.LogError(ex);
				    }
				}
				return Msg;
			}
			catch (Exception ex)
			{
				Engine.LogError(ex);
				return this.StringName(2597);
			}
		}
		private string SaveXMLVarLogData(int SiteID, ref XmlDocument Data, PSVDB pdb, ref Hashtable htRemoteToLocalPID)
		{
			XmlNodeList nodes = null;
			int RemoteP_ID = 0, LocalP_ID = 0, Key = 0;
			string Value = null, strDate = null;
			string Msg = "";
			try
			{
				nodes = Data.SelectNodes("/Data/VarLog");
				if (nodes.Count == 0)
					return "";

				foreach (XmlElement xmlEl in nodes)
				{
				    try
				    {
					    RemoteP_ID = Convert.ToInt32(xmlEl.GetAttribute("Printer"));
					    Key = Convert.ToInt32(xmlEl.GetAttribute("Key"));
					    Value = xmlEl.GetAttribute("Value");
					    strDate = xmlEl.GetAttribute("DateTime");
					    if (htRemoteToLocalPID.Contains(RemoteP_ID))
					    {
						    LocalP_ID = Convert.ToInt32(htRemoteToLocalPID[RemoteP_ID]);
                            // Insert only, with no update attempt, so the same VarLog entry
                            // received twice is inserted twice or rejected by the database.
                            pdb.db.Insert("VarLog", new object[]{
                                "Printer", LocalP_ID,
                                "Key", Key,
                                "DateTime", DateTime.Parse(strDate),
                                "Value", Value
                            })
                            .Exec();
					    }
				    }
				    catch (Exception ex)
				    {
					    Msg = " " + this.StringName(2598);
					    Engine.LogError(ex);
				    }
				}
				return Msg;
			}
			catch (Exception ex)
			{
				Engine.LogError(ex);
				return ex.Message;
			}
		}
		private string SaveXMLVLIData(int SiteID, ref XmlDocument Data, PSVDB pdb, ref Hashtable htRemoteToLocalPID)
		{
			XmlNodeList nodes = null;
			int RemoteP_ID = 0, LocalP_ID = 0, Key = 0, Val = 0, TS = 0;
			string Msg = "";
			try
			{
				// Reads VLI elements whose ID attribute is a remote printer id and inserts them
				// for the mapped local printer.
				nodes = Data.SelectNodes("/Data/VLI");
				if (nodes.Count == 0)
					return "";

				foreach (XmlElement xmlEl in nodes)
				{
				    try
				    {
					    RemoteP_ID = Convert.ToInt32(xmlEl.GetAttribute("ID"));
					    Key = Convert.ToInt32(xmlEl.GetAttribute("Key"));
					    Val = Convert.ToInt32(xmlEl.GetAttribute("Val"));
					    TS = Convert.ToInt32(xmlEl.GetAttribute("TS"));
					    if (htRemoteToLocalPID.Contains(RemoteP_ID))
					    {
						    LocalP_ID = Convert.ToInt32(htRemoteToLocalPID[RemoteP_ID]);
                            pdb.db.Insert("VLI", new object[]{
                                "ID", LocalP_ID,
                                "Key", Key,
                                "TS", TS,
                                "Val", Val
                            })
                            .Exec();
					    }
				    }
				    catch (Exception ex)
				    {
					    Msg = " " + this.StringName(2598);
					    Engine.LogError(ex);
				    }
				}
				return Msg;
			}
			catch (Exception ex)
			{
				Engine.LogError(ex);
				return ex.Message;
			}
		}
		private string SaveXMLSuppliesStartData(int SiteID, ref XmlDocument Data, PSVDB pdb, ref Hashtable htRemoteToLocalPID)
		{
			XmlNodeList nodes = null;
			int RemoteP_ID = 0, LocalP_ID = 0, cnt = 0, Key = 0;
			string Value = null, strDate = null;
			string Msg = "";
			try
			{
				nodes = Data.SelectNodes("/Data/SuppliesStart");
				if (nodes.Count == 0)
					return "";

				foreach (XmlElement xmlEl in nodes)
				{
				    try
				    {
					    RemoteP_ID = Convert.ToInt32(xmlEl.GetAttribute("P_ID"));
					    Key = Convert.ToInt32(xmlEl.GetAttribute("Key"));
					    Value = xmlEl.GetAttribute("Value");
					    strDate = xmlEl.GetAttribute("DateTime");
					    if (htRemoteToLocalPID.Contains(RemoteP_ID))
					    {
						    LocalP_ID = Convert.ToInt32(htRemoteToLocalPID[RemoteP_ID]);
                            // Matched on printer and Key only, so the incoming value replaces the
                            // stored one for that key; LastUpdate is set to now.
                            cnt = pdb.db.DotSql
                                .Update.Tbl("SuppliesStart")
                                .Set.Fld("DateTime").EQ.Val(DateTime.Parse(strDate))
                                .CM.Fld("Value").EQ.Val(Value)
                                .CM.Fld("LastUpdate").EQ.Val(DateTime.Now)
                                .Where.Fld("P_ID").EQ.Val(LocalP_ID)
                                .And.Fld("Key").EQ.Val(Key)
                                .Exec();
                            if (cnt == 0)
                            {
                                pdb.db.Insert("SuppliesStart", new object[]{
                                    "P_ID", LocalP_ID,
                                    "Key", Key,
                                    "DateTime", DateTime.Parse(strDate),
                                    "Value", Value,
                                    "LastUpdate", DateTime.Now
                                })
                                .Exec();
                            }
					    }
				    }
				    catch (Exception ex)
				    {
					    Msg = " " + this.StringName(2599);
					    Engine.LogError(ex);
				    }
				}
				return Msg;
			}
			catch (Exception ex)
			{
				Engine.LogError(ex);
				return ex.Message;
			}
		}
		private string SaveXMLPrinterGroupData(int SiteID, ref XmlDocument Data, PSVDB pdb, ref Hashtable htRemoteToLocalPID)
		{
			XmlNodeList nodes = null;
			int RemoteP_ID = 0, LocalP_ID = 0, LocalParentP_ID = 0, cnt = 0;
			string SQL = null;
			string Contains = null;
			string[] members = null;
			string LocalList = null;
			string Msg = "";
			try
			{
				// Only printers of Type 1 carry a Contains list of member ids, written by
				// PopulateXMLFromDB.
				nodes = Data.SelectNodes("/Data/Printer[@Type='1']");
				if (nodes.Count == 0)
					return "";

				foreach (XmlElement xmlEl in nodes)
				{
				    try
				    {
					    RemoteP_ID = Convert.ToInt32(xmlEl.GetAttribute("P_ID"));
					    // An empty Contains list means the group has no members.
					    Contains = xmlEl.GetAttribute("Contains") ?? "";
					    if (htRemoteToLocalPID.Contains(RemoteP_ID))
					    {
						    LocalParentP_ID = Convert.ToInt32(htRemoteToLocalPID[RemoteP_ID]);
						    LocalList = "";
						    if (Contains != "")
						    {
							    // Every member must be an integer; a bad entry throws and skips
							    // the rest of this group.
							    members = Contains.Split(new char[] { ',' });
							    foreach (string member in members)
							    {
								    if (htRemoteToLocalPID.Contains(Convert.ToInt32(member)))
								    {
									    LocalP_ID = Convert.ToInt32(htRemoteToLocalPID[Convert.ToInt32(member)]);
									    // A member row is inserted only when no row for this pair
									    // exists without Status 1.
									    SQL = "SELECT Count(*) FROM PrinterGroup WHERE ( [STATUS] = 0 OR [STATUS] is NULL ) AND  ParentP_ID="
										    + LocalParentP_ID + " AND P_ID=" + LocalP_ID;
									    cnt = Convert.ToInt32(pdb.db.ExecSqlScalar(SQL));
									    if (cnt == 0)
									    {
										    SQL = "INSERT INTO PrinterGroup ([ParentP_ID], [P_ID], [LastUpdate]) Values ( " +
											    LocalParentP_ID + ", " + LocalP_ID + " ,'" + System.DateTime.Now.ToString() + "')";
										    cnt = pdb.db.ExecSql(SQL);
									    }
									    if (LocalList == "")
										    LocalList = LocalP_ID.ToString();
									    else
										    LocalList = LocalList + "," + LocalP_ID;
								    }
							    }
						    }
						    // Marks the parent's other rows with Status 1. For example, Contains
						    // "5,9" with 5 mapped to 12 and 9 unmapped gives LocalList "12", so
						    // every row of the parent except member 12 is marked; an empty list
						    // marks them all.
						    SQL = "UPDATE [PrinterGroup] SET [STATUS] = 1, [LastUpdate] = '" + System.DateTime.Now.ToString()
							    + "' WHERE ParentP_ID = " + LocalParentP_ID;
						    if (LocalList != "")
						    {
							    SQL += " AND P_ID NOT IN (" + LocalList + ")";
						    }
						    cnt = pdb.db.ExecSql(SQL);
					    }
				    }
				    catch (Exception ex)
				    {
					    Msg = " " + this.StringName(2600);
					    Engine.LogError(ex);
				    }
				}
				return Msg;
			}
			catch (Exception ex)
			{
				Engine.LogError(ex);
				return ex.Message;
			}
		}
		private string SaveXMLEventLogData(int SiteID, XmlDocument Data, PSVDB pdb, ref Hashtable htRemoteToLocalPID)
		{
			XmlNodeList nodes = null;
			int RemoteP_ID = 0, LocalP_ID = 0, Key = 0, PageCount = 0;
			string Value = null, strDate = null;
			string Msg = "";
			try
			{
				nodes = Data.SelectNodes("/Data/EventLog");
				if (nodes.Count == 0)
					return "";

				foreach (XmlElement xmlEl in nodes)
				{
				    try
				    {
					    // PageCount is parsed with Conversion.Val, so a missing value gives 0;
					    // E_ID and U_ID are written as 0.
					    RemoteP_ID = Convert.ToInt32(xmlEl.GetAttribute("P_ID"));
					    Key = Convert.ToInt32(xmlEl.GetAttribute("Key"));
					    Value = xmlEl.GetAttribute("Value");
					    strDate = xmlEl.GetAttribute("DateTime");
					    PageCount = Convert.ToInt32(Conversion.Val(xmlEl.GetAttribute("PageCount")));
					    if (htRemoteToLocalPID.Contains(RemoteP_ID))
					    {
						    LocalP_ID = Convert.ToInt32(htRemoteToLocalPID[RemoteP_ID]);
                            pdb.db.Insert("EventLog", new object[]{
                                "P_ID", LocalP_ID,
                                "Key", Key,
                                "DateTime", DateTime.Parse(strDate),
                                "Value", Value,
                                "PageCount", PageCount,
                                "E_ID", 0,
                                "U_ID", 0
                            })
                            .Exec();
					    }
				    }
				    catch (Exception ex)
				    {
					    Msg = " " + this.StringName(2601);
					    Engine.LogError(ex);
				    }
				}
				return Msg;
			}
			catch (Exception ex)
			{
				Engine.LogError(ex);
				return ex.Message;
			}
		}
		//************************************
		//Send New Data
		//************************************
		public string PrepareXMLDataForRemote(ref XmlDocument Data, int SiteID, PSVDB pdb)
		{
            // Sends only new rows, using the last successful send as the cut-off.
            return PrepareXMLDataForRemote(ref Data, SiteID, pdb, true);
        }
        public string PrepareXMLDataForRemote(ref XmlDocument Data, int SiteID, PSVDB pdb, bool SendNew)
        {
            		
			string SQL = null ;
			string RemoteColumns = "" ;
			bool bShowPrnAddress =false;
			bool bShowPrnMACAddress = false ;
			object LastDate = null;
            PSVCore.DotSqlBuilder dotSql = null;

			try
			{
				// Replaces the caller's document; the root has an empty namespace so the
				// receiver's plain "/Data/..." XPath queries find its children.
				Data = new XmlDocument() ;
				Data.LoadXml("<Data xmlns=\"\" />");

                SQL = "SELECT * FROM [Config] WHERE [Key] in (1885,1886) ORDER BY [Key]";
                pdb.db.GetReader(SQL);
                while (pdb.db.Read())
                {
                    if (pdb.db.ReadInt0("Key") == 1885)
                    {
                        if (pdb.db.ReadStrE("Value") == "YES")
                            bShowPrnAddress = true;
                    }
                    else
                    {
                        if (pdb.db.ReadStrE("Value") == "YES")
                            bShowPrnMACAddress = true;
                    }
                }
                pdb.db.CloseReader();

                // Last successful send to this site, as in PrepareDataForRemote; DBNull when there
                // has been none.
                SQL = "SELECT Max([DateTime]) as LastDate FROM ActionLog WHERE ActionLog.RS_ID= " + SiteID
                    + " AND ActionLog.Type IN (3,9) AND Status=1";
                LastDate = pdb.db.ExecSqlScalar(SQL);

                //Printer
                dotSql = pdb.db.DotSql
                    .Select.Fld("P_ID")
                    .CM.Fld("Type")
                    .CM.Fld("Name")
                    .CM.Fld("Model")
                    .CM.Fld("Location")
                    .CM.Fld("Active")
                    .CM.Fld("MapFile")
                    .CM.Fld("Status")
                    ;
                if (bShowPrnAddress)
                    dotSql = dotSql.CM.Fld("Address");
                if (bShowPrnMACAddress)
                    dotSql = dotSql.CM.Fld("MACaddress");

                dotSql = dotSql
                    .From.Tbl("Printer")
                    .Where.LP.Fld("RS_ID").EQ.Int(0)
                    .Or.Fld("RS_ID").Is.Null.RP
                    ;
                // With SendNew, only printers never marked (LastUpdate null) or changed after the
                // last send are included; without a previous send, all local printers go.
                if (SendNew && !Convert.IsDBNull(LastDate))
                {
                    dotSql = dotSql.And.LP.Fld("LastUpdate").Is.Null
                        .Or.Fld("LastUpdate").GT.Val(Convert.ToDateTime(LastDate)).RP;
                }
                this.PopulateXMLFromDB(dotSql, "Printer", ref Data, pdb);


                //VarValue
                SQL = "SELECT VarValue.* FROM VarValue "
                    + "INNER JOIN Printer ON VarValue.Printer = Printer.P_ID"
                    + " WHERE (Printer.RS_ID = 0 OR Printer.RS_ID Is Null)";
                if (!bShowPrnAddress)
                {
                    RemoteColumns = "715,450,363,364,368,369,372";
                }
                if (!bShowPrnMACAddress)
                {
                    if (RemoteColumns != "")
                        RemoteColumns += ",389";
                    else
                        RemoteColumns = "389";
                }
                if (RemoteColumns != "")
                {
                    SQL += " AND VarValue.[Key] NOT IN (" + RemoteColumns + ")";
                }
                // The date is written as a literal, and the SQL is passed by reference to
                // Engine.DoSQLServerChanges before it runs.
                if (SendNew && !Convert.IsDBNull(LastDate))
                {
                    SQL += " AND DateTime > CDate('" + Convert.ToDateTime(LastDate).ToString() + "')";
                    Engine.DoSQLServerChanges(ref SQL);
                }
                this.PopulateXMLFromDB(SQL, "VarValue", ref Data, pdb);

                //SuppliesStart
                dotSql = pdb.db.DotSql
                    .Select.Fld("SuppliesStart","*")
                    .From.Tbl("SuppliesStart").InnerJoin.Tbl("Printer")
                    .On.Fld("SuppliesStart","P_ID").EQ.Fld("Printer","P_ID")
                    .Where.LP.Fld("Printer","RS_ID").EQ.Int(0)
                    .Or.Fld("Printer","RS_ID").Is.Null.RP
                    ;	
                if (SendNew && !Convert.IsDBNull(LastDate))
                {
                    dotSql = dotSql.And.LP.Fld("SuppliesStart","LastUpdate").Is.Null
                        .Or.Fld("SuppliesStart","LastUpdate").GT.Val(Convert.ToDateTime(LastDate)).RP;
                }
                this.PopulateXMLFromDB(dotSql, "SuppliesStart", ref Data, pdb);

                //VarLog
                if (Convert.IsDBNull(LastDate))
                    LastDate = DateTime.Now.AddDays(-7);

                dotSql = pdb.db.DotSql
                    .Select.Fld("VarLog","*")
                    .From.Tbl("VarLog").InnerJoin.Tbl("Printer")
                    .On.Fld("VarLog", "Printer").EQ.Fld("Printer", "P_ID")
                    .Where.LP.Fld("Printer", "RS_ID").EQ.Int(0)
                    .Or.Fld("Printer", "RS_ID").Is.Null.RP
                    .And.
                        Fld("DateTime").GT.Val(Convert.ToDateTime(LastDate))
                    ;
                this.PopulateXMLFromDB(dotSql, "VarLog", ref Data, pdb);

                //EventLog
                dotSql = pdb.db.DotSql
                    .Select
                        .Fld("EventLog", "DateTime")
                        .CM.Fld("EventLog", "P_ID")
                        .CM.Fld("EventLog", "Key")
                        .CM.Fld("EventLog", "Value")
                        .CM.Fld("EventLog", "PageCount")
                    .From.Tbl("EventLog").InnerJoin.Tbl("Printer")
                    .On.Fld("EventLog", "P_ID").EQ.Fld("Printer", "P_ID")
                    .Where.Fld("DateTime").GT.Val(Convert.ToDateTime(LastDate))
                    .AddSql(Engine.RSIDCONDITION)
                    ;
                this.PopulateXMLFromDB(dotSql, "EventLog", ref Data, pdb);

                //Mark the records as transfered
                pdb.db.DotSql
                    .Update.Tbl("Printer")
                    .Set.Fld("LastUpdate").EQ.Val(DateTime.Now)
                    .Where.Fld("LastUpdate").Is.Null
                    .Exec();
                pdb.db.DotSql
                    .Update.Tbl("SuppliesStart")
                    .Set.Fld("LastUpdate").EQ.Val(DateTime.Now)
                    .Where.Fld("LastUpdate").Is.Null
                    .Exec();

                // The document is complete; the caller still has to add Command and FromSite and
                // sign it.
                return "";
			}
			catch(Exception ex)
			{				
				Engine.LogError(ex);
				return ex.Message ;
			}						
		}
		public void PopulateXMLFromDB(string SQL,string TableName, ref XmlDocument Data, PSVDB pdb)
		{
			XmlElement xmlTableEl = null ;
			XmlAttribute xmlAtt = null ;			
			int fx, fcount;		
		
			string SQL1 = null ;
		
			// Needs the Data root created by PrepareXMLDataForRemote, because elements are
			// appended to DocumentElement.
			pdb.db.GetReader(SQL);
			while(pdb.db.Read())
			{			
				// One element per row, named after the table, with one attribute per column; a
				// column that cannot be read becomes "".
				xmlTableEl = Data.CreateElement(TableName);
				fcount = pdb.db.FieldCount() - 1;
				for(fx = 0;fx <=fcount;fx++)
				{					
					xmlAtt = Data.CreateAttribute(pdb.db.GetName(fx));
					try
					{
						xmlAtt.Value = pdb.db.ReadStrE(pdb.db.GetName(fx));
					}
					catch
					{
						xmlAtt.Value = "";
					}
					xmlTableEl.Attributes.Append(xmlAtt);					
				}
				// Group printers also get a Contains attribute listing their member P_IDs, for
				// example "4,8" for two members.
				if(TableName == "Printer" && pdb.db.ReadStrE("Type") == "1" )
				{
					string s = "";
					SQL1 = "SELECT P_ID FROM PrinterGroup WHERE ParentP_ID = " + pdb.db.ReadStrE("P_ID") + " and ( PrinterGroup.Status = 0 or PrinterGroup.Status is NULL )" ;
					// A second connection is used because the reader on pdb is still open on the
					// outer rows.
					using (PSVDB pdb1 = NewPSVDB())
					{
					    pdb1.db.GetReader(SQL1);
					    while(pdb1.db.Read())
					    {			
						    if(s=="")
						    {
							    s = pdb1.db.ReadStrE("P_ID");
						    }
						    else
						    {
							    s += "," + pdb1.db.ReadStrE("P_ID");
						    }
					    }
					    pdb1.db.CloseReader();
                    }
					xmlAtt = Data.CreateAttribute("Contains");
					xmlAtt.Value = s;
					xmlTableEl.Attributes.Append(xmlAtt);					
				}
				Data.DocumentElement.AppendChild(xmlTableEl);				
			}
			pdb.db.CloseReader();
		}		


        public void PopulateXMLFromDB(PSVCore.DotSqlBuilder dotSql, string TableName, ref XmlDocument Data, PSVDB pdb)
        {
            XmlElement xmlTableEl = null;
            XmlAttribute xmlAtt = null;
            int fx, fcount;

            // The builder must come from pdb.db.DotSql, because the rows are read back through
            // pdb.db.
            dotSql.GetReader();
			while(pdb.db.Read())
			{			
				xmlTableEl = Data.CreateElement(TableName);
				fcount = pdb.db.FieldCount() - 1;
				for(fx = 0;fx <=fcount;fx++)
				{					
					xmlAtt = Data.CreateAttribute(pdb.db.GetName(fx));
					try
					{
						xmlAtt.Value = pdb.db.ReadStrE(pdb.db.GetName(fx));
					}
					catch
					{
						xmlAtt.Value = "";
					}
					xmlTableEl.Attributes.Append(xmlAtt);					
				}
				if(TableName == "Printer" && pdb.db.ReadStrE("Type") == "1" )
				{
					string s = "";
					string SQL = "SELECT P_ID FROM PrinterGroup WHERE ParentP_ID = " + pdb.db.ReadStrE("P_ID") + " and ( PrinterGroup.Status = 0 or PrinterGroup.Status is NULL )" ;
					using (PSVDB pdb1 = NewPSVDB())
					{
					    pdb1.db.GetReader(SQL);
					    while(pdb1.db.Read())
					    {			
						    if(s=="")
						    {
							    s = pdb1.db.ReadStrE("P_ID");
						    }
						    else
						    {
							    s += "," + pdb1.db.ReadStrE("P_ID");
						    }
					    }
					    pdb1.db.CloseReader();
                    }
					xmlAtt = Data.CreateAttribute("Contains");
					xmlAtt.Value = s;
					xmlTableEl.Attributes.Append(xmlAtt);					
				}
				Data.DocumentElement.AppendChild(xmlTableEl);				
			}
			pdb.db.CloseReader();
        }



		public bool SignXMLMessage(ref XmlDocument Data, ref string Signature)
		{		
			//Sign data
            string dpk = Engine.GetConfigValue(2240);
            string dpkPair = null;
            if (!DES_B64_Dec(dpk, this.deskey, ref dpkPair))
            {
                return false;
            }
			// The signature is returned separately in Signature and is not added to the document.
			if(!RSA_B64_Sign(Data.OuterXml, dpkPair, ref Signature)) 
			{
				return false;
			}
			return true;
		}
		//************************************
		//Get and save distributted data
		//************************************
		public void GetDistribXMLData(string LocalSiteName, string SiteName, ref DPSVproxy1.DPSV1 wsProxy)
		{
			// Pulls data in two round trips: an unsigned GetSession request returns a session id,
			// then a signed GetData request with that id returns the data and its signature.
			string Msg = "" ;
			int SiteID = 0;
			XmlDocument xmlData = new XmlDocument() ;
			xmlData.XmlResolver = null;
			string sessionID = null;
			string Signature = "" ;
			// The enum value is written as its name, for example Type="GetSession".
			xmlData.LoadXml("<Data xmlns=\"\"><Command Type=\"" + OBTAVELWebServiceType.GetSession
				+ "\"/><FromSite Name=\"" + LocalSiteName + "\"/></Data>") ;
			
			string sdata = xmlData.OuterXml;
			// This first request goes with an empty signature; Signature is passed by reference,
			// so the service can write into it.
			Msg = wsProxy.DistribData( ref sdata,ref Signature) ;				
			if(Msg!= "")
			{
				throw new ApplicationException(Msg);
			}
			xmlData.LoadXml(sdata) ;
			// A reply without a Session element ends the pull with message 2589.
			XmlElement xmlSess = (XmlElement) xmlData.SelectSingleNode("/Data/Session");
			if(xmlSess!=null)
			{
				sessionID = xmlSess.GetAttribute("ID");
			}
			else
			{
				throw new ApplicationException(this.StringName(2589));
			}

			// A new document with the resolver turned off again, for the signed GetData request.
			xmlData = new XmlDocument() ;
			xmlData.XmlResolver = null;
			xmlData.LoadXml("<Data xmlns=\"\"><Command Type=\"" + OBTAVELWebServiceType.GetData
				+ "\"/><FromSite Name=\"" + LocalSiteName + "\"/><Session ID=\"" + sessionID + "\"/></Data>") ;

			//Sign data
			if(!this.SignXMLMessage(ref xmlData, ref Signature))
			{
				throw new ApplicationException(this.StringName(2593));
			}
			sdata = xmlData.OuterXml;
			// The reply replaces both the XML text and Signature, which now holds the remote
			// site's signature over the data.
			Msg = wsProxy.DistribData( ref sdata,ref Signature) ;			
			if(Msg!= "")
			{
				throw new ApplicationException(Msg);
			}																											
			xmlData.LoadXml(sdata) ;
			
			//Verify XML
			string strRemoteKey = null;
			// With no stored key for the site, the data is rejected with message 2602.
			strRemoteKey = this.GetPublicKeyOfRemoteSite(SiteName);
			if(strRemoteKey != "")
			{
				// The signature is checked against the OuterXml of the parsed reply, so it passes
				// only if the parsed text matches what the remote site signed; a mismatch gives
				// message 2585.
				if(!this.RSA_B64_VerifySignature(xmlData.OuterXml, strRemoteKey, ref Signature))
				{
					throw new ApplicationException(this.StringName(2585));
				}
			}
			else
			{
				throw new ApplicationException(this.StringName(2602));
			}

			// Only verified data reaches the save step, which can also forward it on.
			Msg = this.SaveXMLDataFromRemote(SiteName, ref xmlData, ref SiteID, Signature);
			if(Msg != "")
			{
				throw new ApplicationException(Msg);
			}
		}
		//************************************
		//Send message out
		//************************************
		public void AddParamsInXML(ref XmlDocument xmlData, string LocalSiteName)
		{
			XmlElement xmlEl = null;
			XmlAttribute xmlAtt = null ;		
			//Add Commands in
			xmlEl = xmlData.CreateElement("Command");
			xmlAtt = xmlData.CreateAttribute("Type");
			xmlAtt.Value = OBTAVELWebServiceType.SendData.ToString();
			xmlEl.Attributes.Append(xmlAtt);
			xmlData.DocumentElement.AppendChild(xmlEl);
			//Add From site
			xmlEl = xmlData.CreateElement("FromSite");
			xmlAtt = xmlData.CreateAttribute("Name");
			xmlAtt.Value = LocalSiteName;
			xmlEl.Attributes.Append(xmlAtt);
			xmlData.DocumentElement.AppendChild(xmlEl);
		}

        private string StringName(int Key)
        {

            try
            {
                // Returns the localized text for the key in language intL_ID; a failed lookup
                // returns "".
                return ObtavelConfig.datadict.StringName(Key, intL_ID);
            }
            catch (Exception ex)
            {
                Engine.LogError(ex);
                return "";
            }
           
        }
    }
}
