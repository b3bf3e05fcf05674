using System;
using System.Data; 
using System.Data.Common;
using System.Web;
using System.Web.Security;
using System.Web.Services;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Xml;
using System.Xml.Serialization;
using System.Security.Cryptography.X509Certificates;

namespace OBTAVEL.Web
{
    /// <summary>
    /// This class provides PSV secure communication Web Services for Operating span
    /// </summary>
    [System.Web.Services.WebService(Namespace = "http://remotesite.example/")]
    public class DPSV : System.Web.Services.WebService
    {
        private OBTAVEL.Common.PSVDB pdb;
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Constructor
        /// </summary>
        public DPSV()
        {
            InitializeComponent();
        }

        #region Component Designer generated code
        [System.Diagnostics.DebuggerStepThrough()]
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        #endregion

        /// <summary> 
        /// Authenticate a remote site, save remote sites details and authenticate the username and password as well
        /// </summary>
        /// <param name="SiteName">Name of the Remote Site</param>
        /// <param name="Username">End User Username that has access to Remote Site</param>
        /// <param name="Password">End User Password</param>
        /// <param name="Data">Data tables containing Site Details. Table Name = SiteDetails </param>
        /// <returns>Returns empty string if successful else returns Error message</returns>
        public String Authenticate(String SiteName,String Username,String Password,ref DataSet Data)
        {
            string strSQL = null;
            int RownCount;
            string Addr = null;
            string Port = null;
            string VirDir = null;
            string Firewal = null;
            int SiteID = 0;
            string PublicKey = null;
            string StrProtocol = null;
            string Version=null ;
            DbDataReader dr=null;
            int Role = 0;
            int UserID = 0;
            string Result = "";

            int plogstatus=0;// to log action status
            
            OBTAVEL.Common.DPSVUtility clsDPSVUtil = new OBTAVEL.Common.DPSVUtility();
            bool UseridentityATWhreHose=false;
            try
            {
                //connection object to access database
                using (pdb = NewPSVDB())
                {              
                    UseridentityATWhreHose = false;
                    if (Username != "" & Password != "")
                    {
                        strSQL = "SELECT U_ID FROM [User] WHERE UserName = '" + SqlText(Username) + "' And Password='" + SqlText(OBTAVEL.Common.Engine.GetEncodedString(Password)) + "'";
                        dr = pdb.db.GetReader(strSQL);
                        if (!dr.Read())
                        {
                            pdb.db.CloseReader();
                            throw new ApplicationException(this.StringName(2550));
                        }
                        UserID = Convert.ToInt32(dr["U_ID"]);
                        pdb.db.CloseReader();
                        UseridentityATWhreHose = true;
                    }

                    strSQL = "SELECT RemoteSite.* FROM RemoteSite WHERE (RemoteSite.Name)='" + SqlText(SiteName) + "'";
                    dr = pdb.db.GetReader(strSQL);
                    if (!dr.Read())
                    {
                        pdb.db.CloseReader();
                        if (!UseridentityATWhreHose)
                        {
                            Result = this.StringName(2568);
                            return Result;
                        }
                        RownCount = Data.Tables["SiteDetails"].Rows.Count;

                        for (int i = 0; i < RownCount; i++)
                        {
                            switch (Data.Tables["SiteDetails"].Rows[i]["Name"].ToString())
                            {
                                case "Address":
                                    Addr = Data.Tables["SiteDetails"].Rows[i]["Value"].ToString();
                                    if ((Addr == ""))
                                        Addr = Context.Request.UserHostAddress;
                                    break;
                                case "Port":
                                    Port = Data.Tables["SiteDetails"].Rows[i]["Value"].ToString();
                                    break;
                                case "VirDir":
                                    VirDir = Data.Tables["SiteDetails"].Rows[i]["Value"].ToString();
                                    break;
                                case "Firewall":
                                    Firewal = Data.Tables["SiteDetails"].Rows[i]["Value"].ToString();
                                    break;
                                case "Role":
                                    Role = Convert.ToInt32(Data.Tables["SiteDetails"].Rows[i]["Value"]);
                                    break;
                                case "PublicKey":
                                    PublicKey = Convert.ToString(Data.Tables["SiteDetails"].Rows[i]["Value"]);
                                    break;
                                case "Protocol":
                                    StrProtocol = Data.Tables["SiteDetails"].Rows[i]["Value"].ToString();
                                    break;
                                case "Version":
                                    Version = Data.Tables["SiteDetails"].Rows[i]["Value"].ToString();
                                    break;
                                default:
                                    break;
                            }
                        }

                        // Add the site
                        Distrib objDistrib = new Distrib();
                        objDistrib.InsertSite(SiteName, "", Addr, Port, VirDir, Username, Password, Firewal, 1, Role, pdb, PublicKey, StrProtocol, Version, UserID);
                    }
                    else
                    {
                        SiteID = Convert.ToInt32(dr["RS_ID"]);
                        clsDPSVUtil.SaveRemoteSiteDetails(SiteID, Data, pdb); //Save Site Details

                        //' Check if site is enabled
                        if (Convert.IsDBNull(dr["Status"]))
                        {
                            throw new ApplicationException(StringName(2575));
                        }
                        else if (dr["Status"].ToString() == "-1")
                        {
                            throw new ApplicationException(StringName(2575));
                        }
                        else if (dr["Status"].ToString() == "0")
                        {
                            throw new ApplicationException(StringName(2576));
                        }

                        pdb.db.CloseReader();
                    }
                    pdb.db.CloseConnection();
                }
                return "";
            }
            catch (Exception ex)
            {
                OBTAVEL.Common.Engine.LogError(ex);
                Result = ex.Message;
                return Result;
            }
            finally
            {
                if (Result == "") { plogstatus = 1; } else { plogstatus = -1; }
                if (pdb != null)
                    pdb.PopulateActionLog(SiteID, 0, Convert.ToInt32(OBTAVEL.Common.OBTAVELWebServiceType.PSVSiteAuthentication), plogstatus, Result);
            }
        }

        /// <summary> 
        /// Get Data from this server, should be called after Authenticate() 
        /// </summary>
        /// <param name="SiteName">Name of the Remote Site</param>
        /// <param name="Username">End User Username that has access to Remote Site from current site</param>
        /// <param name="Password">End User Password </param>
        /// <param name="Data">Data tables previously created</param>
        /// <returns>Returns empty string if successful else returns Error message</returns>
        public String GetData(String SiteName, String Username, String Password, ref DataSet Data)
        {
            string strSQL=null;
            string EncStr = null;
            OBTAVEL.Common.DPSVUtility clsDPSVUtil = new OBTAVEL.Common.DPSVUtility();
            DbDataReader dr = null;
            int SiteID = 0;
            int plogstatus=0;// to log action status
            int role = 0;
            string Result = "";

            try
            {
                role = OBTAVEL.Common.Engine.GetSiteRole();
                if (role == (Int32)OBTAVEL.Common.SiteRole.ClientApp | role == (Int32)OBTAVEL.Common.SiteRole.EmrSite)
                {
                    Result = StringName(2577);
                    return Result;
                }

                var version = OBTAVEL.Common.PsvConfig.Version;

                //Authenticate the user
                EncStr = Authenticate(SiteName, Username, Password, ref Data);
                if (EncStr != "")
                    throw new ApplicationException(EncStr);

                //connection object to access database
                using (pdb = NewPSVDB())
                {
                    // to get Remote site ID
                    strSQL = "SELECT RS_ID FROM [RemoteSite] WHERE Name = '" + SqlText(SiteName) + "'";
                    dr = pdb.db.GetReader(strSQL);
                    if (!dr.Read())
                    {
                        throw new ApplicationException(this.StringName(2578));
                    }
                    SiteID = Convert.ToInt32(dr["RS_ID"]);
                    pdb.db.CloseReader();

                    //Prepare data to send to remote site
                    EncStr = clsDPSVUtil.PrepareDataForRemote(ref Data, SiteID, pdb);

                    if (EncStr != "")
                        throw new ApplicationException(EncStr);
                    else
                        return "";
                }
            }
            catch (Exception ex)
            {
                OBTAVEL.Common.Engine.LogError(ex);
                Result = ex.Message;
                return Result;
            }
            finally
            {
                if (Result == "") { plogstatus = 1; } else { plogstatus = -1; }
                if (pdb != null)
                    pdb.PopulateActionLog(SiteID, 0, 9, plogstatus, Result);
            }
        }

        /// <summary>
        /// Send information to this site 
        /// </summary>
        /// <param name="SiteName">Name of the Remote Site</param>
        /// <param name="Username">End User Username that has access to Remote Site from current site</param>
        /// <param name="Password">End User Password </param>
        /// <param name="Data">Data tables previously created</param>
        /// <returns>Returns empty string if successful else returns Error message</returns>
        public String SendData(String SiteName, String Username, String Password, ref DataSet Data)
        {
            string strSQL = null;
            string EncStr = null;
            OBTAVEL.Common.DPSVUtility clsDPSVUtil = new OBTAVEL.Common.DPSVUtility();
            DbDataReader dr = null;
            int SiteID = 0;
            int plogstatus=0;// to log action status
            int role = 0;
            string Result = "";
            try
            {
                //Check for Uscript
                role = OBTAVEL.Common.Engine.GetSiteRole();
                if (role == (Int32)OBTAVEL.Common.SiteRole.ClientApp || role ==(Int32)OBTAVEL.Common.SiteRole.MedicalTracker)
                {
                    Result = StringName(2579);
                    return Result;
                }

                //Authenticate the user
                EncStr = Authenticate(SiteName, Username, Password, ref Data);

                if (EncStr != "")
                    throw new ApplicationException(EncStr);

                //get siteid
                strSQL = "SELECT RS_ID FROM [RemoteSite] WHERE Name = '" + SqlText(SiteName) + "'";

                //connection object to access database
                using (pdb = NewPSVDB())
                {
                    // to get Remote site ID
                    dr = pdb.db.GetReader(strSQL);
                    if (!dr.Read())
                        throw new ApplicationException(this.StringName(2578));

                    SiteID = Convert.ToInt32(dr["RS_ID"]);

                    pdb.db.CloseReader();

                    //Save data from remote site
                    EncStr = clsDPSVUtil.SaveDataFromRemote(SiteID, Data, pdb);

                    if (EncStr != "")
                        throw new ApplicationException(EncStr);
                    else
                        return "";

                }
            }
            catch (Exception ex)
            {
                OBTAVEL.Common.Engine.LogError(ex);
                Result = ex.Message;
                return Result;
            }
            finally
            {
                if (Result == "") { plogstatus = 1; } else { plogstatus = -1; }
                if (pdb != null)
                    pdb.PopulateActionLog(SiteID, 0, 8, plogstatus, Result);
            }
        }

        /// <summary> 
        /// Process  all proccessing of a site asynchronously.
        /// Such as start/stop automatic data transfer for a site to and from remote site
        /// </summary>
        /// <param name="Data">dataset containing procc command in Commands table.</param>
        /// <returns> Empty string or error message</returns>
        [WebMethod]
        public String DistributedData(ref DataSet Data)
        {
            OBTAVEL.Common.OBTAVELWebServiceType CommandType=OBTAVEL.Common.OBTAVELWebServiceType.PSVAuthenticate;
            string SiteName = null;
            string UserName = null;
            string Password = null;
            string StrMessage = null;
            string StrReturnMessage = null;
            int RowCount;
            int ParaCount;
            DataRow[] drs = null;
            string ErrorMsg = "";
            OBTAVEL.Common.DPSVUtility clsDPSVUtil = new OBTAVEL.Common.DPSVUtility();
            try
            {
                Server.ScriptTimeout = 600;
                
                //Check for Use Script
                if (OBTAVEL.Common.Engine.GetSiteRole() == (Int32)OBTAVEL.Common.SiteRole.ClientApp)
                {
                    return SiteError(this.StringName(2580));
                }
                   
                try
                {   
                    RowCount = Data.Tables["Commands"].Rows.Count;

                    for (int i = 0; i < RowCount; i++)
                    {
                        try
                        {
                            CommandType = (OBTAVEL.Common.OBTAVELWebServiceType)(Data.Tables["Commands"].Rows[i]["Type"]);
                            drs = Data.Tables["Parameters"].Select("Type=" + Convert.ToInt32(CommandType));
                            ParaCount = drs.Length;
                            for (int j = 0; j < ParaCount; j++)
                            {
                                switch (drs[j]["Name"].ToString())
                                {
                                    case "SiteName":
                                        SiteName = drs[j]["Value"].ToString();
                                        break;
                                    case "UserName":
                                        UserName = drs[j]["Value"].ToString();
                                        break;
                                    case "Password":
                                        Password = drs[j]["Value"].ToString();
                                        break;
                                    default:
                                        break;
                                }
                            }

                            //Verify Signature of remote site ignore pull Public Key
                            if (CommandType != OBTAVEL.Common.OBTAVELWebServiceType.PSVPullPublicKey)
                                if (!clsDPSVUtil.MessageSignVerify(SiteName, ref Data, CommandType))
                                {
                                    return SiteError(this.StringName(2582));
                                }

                            // do function as per command received
                            switch (CommandType)
                            {
                                case OBTAVEL.Common.OBTAVELWebServiceType.PSVSendData: // Data being sent from remote site just call the function and leave
                                    StrMessage = SendData(SiteName, UserName, Password, ref Data);
                                    Data = new DataSet();
                                    break;
                                case OBTAVEL.Common.OBTAVELWebServiceType.PSVGetData: // Data request from remote site so call function to retrieve data to send                        
                                    StrMessage = GetData(SiteName, UserName, Password, ref Data);
                                    break;
                                case OBTAVEL.Common.OBTAVELWebServiceType.PSVAuthenticate:// Site Requesting Authenticatioan
                                    //Get Decrypted username and password
                                    string DESKey;
                                    string RemotePublicKey;
                                    string DecStr;
                                    string DecStr1;

                                    DESKey = OBTAVEL.Common.Engine.GetConfigValue(2240);//Get des key encrypetd by RSA
                                    RemotePublicKey = null;
                                    clsDPSVUtil.DES_B64_Dec(DESKey, clsDPSVUtil.deskey, ref RemotePublicKey);// DecKey is public key of remote site

                                    DecStr = null;
                                    DecStr1 = null;
                                    if (UserName != "")
                                    {
                                        if (!clsDPSVUtil.RSA_B64_Decrypt(UserName, RemotePublicKey, ref DecStr))
                                        {
                                            return SiteError(this.StringName(2583));
                                        }
                                        UserName = DecStr;//send the username decrypted using the utility
                                    }
                                    if (Password != "")
                                    {
                                        if (!clsDPSVUtil.RSA_B64_Decrypt(Password, RemotePublicKey, ref DecStr1))
                                        {
                                            return SiteError(this.StringName(2584));
                                        }
                                        Password = DecStr1;//send the password decrypted using the utility
                                    }
                                    StrMessage = Authenticate(SiteName, UserName, Password, ref Data);
                                    Data = new DataSet();

                                    // To send back other site information to remote site if 
                                    //they want to do secure connection
                                    StrReturnMessage = clsDPSVUtil.AddSiteDetailsToReturn(ref Data);
                                    if (StrReturnMessage != "")
                                    {
                                        StrMessage = StrMessage + "<BR>" + StrReturnMessage;
                                    }

                                    break;

                                case OBTAVEL.Common.OBTAVELWebServiceType.PSVPullPublicKey:

                                    Data = new DataSet();
                                    StrReturnMessage = clsDPSVUtil.AddRemotePublicKeyToReturn(ref Data);
                                    if (StrReturnMessage != "")
                                    {
                                        StrMessage = StrMessage + "<BR>" + StrReturnMessage;
                                    }

                                    break;

                                default:
                                    break;
                            }
                            if (!String.IsNullOrEmpty(StrMessage))
                            {
                                ErrorMsg = ErrorMsg + "<BR>" + StrMessage;
                                StrMessage = "";
                            }
                        }
                        catch (Exception ex)
                        {
                            ErrorMsg = ErrorMsg + "<BR>" + ex.Message;
                            OBTAVEL.Common.Engine.LogError(ex);
                        }
                    }
                }
                catch
                {
                    throw new ApplicationException(this.StringName(2581)); //"Invalid information in data set."
                }

            }
            catch (Exception ex)
            {
                OBTAVEL.Common.Engine.LogError(ex);
                return SiteError(ex.Message);
            }
            return SiteError(ErrorMsg);
        }

        /// <summary> 
        /// Format returned by website
        /// </summary>
        /// <param name="msg">Error Message</param>
        /// <returns> Empty string or error message</returns>
        static public string SiteError(string msg)
        {
            if (msg == "")
                return "";
            else
            {
                string Sitename = "";
                OBTAVEL.Common.Engine.GetLocalSiteName(ref Sitename);
                return "Error (" + Sitename + "): " + msg;
            }
        }

        /// <summary> 
        /// WebMethod to save data asynchronously with verification
        /// </summary>
        /// <param name="FromSiteName">Name of Site sending data</param>
        /// <param name="Data">Data Set previously created with Signature</param>
        /// <param name="Signature">Signature to check</param>
        /// <returns> Empty string or error message</returns>
        [WebMethod]
        public string SendData(String FromSiteName, XmlDocument Data, string Signature)
        {
            int role = 0;
            int iPstatus=0;// to log status
            int SiteID = 0;
            string PubKey = null;
            string Result = "";
            OBTAVEL.Common.DPSVUtility clsDPSVUtil = new OBTAVEL.Common.DPSVUtility();
            try
            {
                Server.ScriptTimeout = 600;

                //Check if Site supports setup data
                role = OBTAVEL.Common.Engine.GetSiteRole();
                if (role == (Int32)OBTAVEL.Common.SiteRole.ClientApp | role == (Int32)OBTAVEL.Common.SiteRole.MedicalTracker)
                {
                    Result = SiteError(this.StringName(2579));
                    return Result;
                }

                //Check if remote site public key is already downloaded on site
                PubKey = clsDPSVUtil.GetPublicKeyOfRemoteSite(FromSiteName);
                if (PubKey != "")
                {
                    //Verfiy Signature Data is signed
                    if (!clsDPSVUtil.RSA_B64_VerifySignature(Data.OuterXml, PubKey, ref Signature))
                    {
                        Result = SiteError(this.StringName(2585));// verification failed so return
                        return Result;
                    }
                }
                else
                {
                    Result = SiteError(this.StringName(2586));// Site public key is not downloaded so return
                    return Result;
                }

                //Save data sent to this site asynchronously
                Result = SiteError(clsDPSVUtil.SaveXMLDataFromRemote(FromSiteName, ref Data, ref SiteID, Signature));
                return Result;
            }
            catch (Exception ex)
            {
                OBTAVEL.Common.Engine.LogError(ex);
                Result = SiteError(ex.Message);
                return Result;
            }
            finally
            {
                if (Result == "") { iPstatus = 1; } else { iPstatus = -1; }
                if (pdb != null)
                    pdb.PopulateActionLog(SiteID, 0, 8, iPstatus, Result);
            }
        }
        
        /// <summary> 
        /// Webmethod to send and get data with verification and without session
        /// Works with xml data directly to reduce size of message
        /// </summary>
        /// <param name="PSVData">xml data file to send with all tables</param>
        /// <param name="Signature">String containing signature to pass</param>
        /// <returns> Empty string or error message</returns>
        [WebMethod]
        public string DistribData(ref string PSVData, ref string Signature)
        {
            /*
             * <Data>
             * <Command Type="3" />   ' the command to do
             * <FromSite Name="" /> ' Name of the site sending data
             * <BaseInformation></BaseInformation> ' this when sent from a site (Required for sendData in batch type talkthrough)
             * <OTHER TABLES></OTHER TABLES>
             * </Data>
             */
            string ErrorMsg = "";
            XmlDocument Data;
            string FromSiteName = null;
            string SessionID = null;
            OBTAVEL.Common.OBTAVELWebServiceType Type = OBTAVEL.Common.OBTAVELWebServiceType.PSVError;
            OBTAVEL.Common.DPSVUtility clsDPSVUtil = new OBTAVEL.Common.DPSVUtility();
            
            try
            {
                Data = new XmlDocument();
                Data.LoadXml(PSVData);
                GetInputInformation(ref Data, ref Type, ref FromSiteName);
                switch (Type)
                {
                    case OBTAVEL.Common.OBTAVELWebServiceType.PSVGetData:
                        ErrorMsg = this.GetData(FromSiteName, ref Data, ref Signature);
                        PSVData = Data.OuterXml;
                        break;
                    case OBTAVEL.Common.OBTAVELWebServiceType.PSVSendData:
                        ErrorMsg = this.SendData(FromSiteName, Data, Signature);
                        Signature = "";
                        PSVData = "";
                        break;
                    case OBTAVEL.Common.OBTAVELWebServiceType.SecureSession:
                        SessionID = GetSessionString(FromSiteName);
                        PSVData = "<Data xmlns=\"\"><Session ID=\"" + SessionID + "\"/></Data>";
                        break;
                    default:
                        ErrorMsg = SiteError(this.StringName(2587));//"Command not valid."
                        break;
                }

                return ErrorMsg;
            }
            catch (Exception ex)
            {
                OBTAVEL.Common.Engine.LogError(ex);
                return SiteError(ex.Message);
            }
        }

        // This overloaded function works with xml data directly to reduce size of message
        private string GetData(String FromSiteName, ref XmlDocument Data, ref string Signature)
        {
            //very important variables
            // FromSiteName - Name of the site requesting data
            // Data - xml of all tables data requested
            // Signature - signature on data

            int role = 0;
            int iPstatus=0;
            int SiteID = 0;
            string DecRemotePublicKey = null;
            OBTAVEL.Common.DPSVUtility clsDPSVUtil = new OBTAVEL.Common.DPSVUtility();
            string ErrorMsg = "";
            OBTAVEL.Common.PSVDB sitePdb = null;
            string Result = "";

            try
            {
                Server.ScriptTimeout = 600;

                //Check if Site supports setup data
                role = OBTAVEL.Common.Engine.GetSiteRole();
                if (role == (Int32)OBTAVEL.Common.SiteRole.ClientApp || role == (Int32)OBTAVEL.Common.SiteRole.EmrSite)
                {
                    Result = SiteError(this.StringName(2577));
                    return Result;
                }

                // Verify session
                ErrorMsg = VerifySessionString(ref Data, FromSiteName);
                if (ErrorMsg != "")
                {
                    Result = ErrorMsg;
                    return Result;
                }

                //Check if remote site public key is already downloaded on site
                DecRemotePublicKey = clsDPSVUtil.GetPublicKeyOfRemoteSite(FromSiteName);
                if (DecRemotePublicKey != "")
                {
                    //Verfiy Signature Data is signed
                    if (!clsDPSVUtil.RSA_B64_VerifySignature(Data.OuterXml, DecRemotePublicKey, ref Signature))
                    {
                        Result = SiteError(this.StringName(2585));// verification failed so return
                        return Result;
                    }
                }
                else
                {
                    // Site public key is not downloaded and it is not a new site so return
                    Result = SiteError(this.StringName(2586));
                    return Result;
                }


                //connection object to access database
                using (sitePdb = NewPSVDB())
                {
                    //Get ID of Remote site 
                    SiteID = GetSiteID(FromSiteName, sitePdb);
                    
                    //Prepare data to send to remote site
                    ErrorMsg = clsDPSVUtil.PrepareXMLDataForRemote(ref Data, SiteID, sitePdb, true);

                    // sign the Data only if no error occured above
                    if (ErrorMsg == "")
                        if (!clsDPSVUtil.SignXMLMessage(ref Data, ref Signature))
                        { ErrorMsg = this.StringName(2588); } // Signing error
                }

                Result = SiteError(ErrorMsg);
                return Result;
            }
            catch (Exception ex)
            {
                OBTAVEL.Common.Engine.LogError(ex);
                Result = SiteError(ex.Message);
                return Result;
            }
            finally
            {
                if (Result == "") { iPstatus = 1; } else { iPstatus = -1; }
                if (sitePdb != null)
                    sitePdb.PopulateActionLog(SiteID, 0, 9, iPstatus, Result);
            }
        }

        //Funtions used for Secure Page Request and Response from Web Server
        //Note* The algorithm logic is kept is such way that it should not use Database or PSV.Common 
        //       objects. So that it could be used with out having PSV object model installed

        //Purpose     : Read site name and Type of operation
        //              Read operation type and reset value to that operation to carry further
        //Called From : To Decode/Encode  Operation type
        private void GetInputInformation(ref XmlDocument Data, ref OBTAVEL.Common.OBTAVELWebServiceType Type, ref string FromSiteName)
        {
            XmlElement InfoElement = null;

            InfoElement = (XmlElement)Data.SelectSingleNode("/Data/Command");

            if (InfoElement != null)
            {
                Type = (OBTAVEL.Common.OBTAVELWebServiceType)Convert.ToInt32(InfoElement.GetAttribute("Type"));
            }

            InfoElement = (XmlElement)Data.SelectSingleNode("/Data/FromSite");

            if (InfoElement != null)
            {
                FromSiteName = InfoElement.GetAttribute("Name");
            }
        }

        // To get Remote site ID
        private int GetSiteID(string SiteName, OBTAVEL.Common.PSVDB pdb)
        {
            int SiteID = 0;
            string strSQL = null;

            strSQL = "SELECT RS_ID FROM [RemoteSite] WHERE Name = '" + SqlText(SiteName) + "'";
            pdb.db.GetReader(strSQL);
            if (!pdb.db.Read())
            {
                throw new ApplicationException(this.StringName(2578));//"Site Not Found ";
            }
            SiteID = pdb.db.ReadInt0("RS_ID");

            // Close Reader
            pdb.db.CloseReader();

            return SiteID;
        }

        private string GetSessionString(string FromSiteName)
        {
            string strKey;

            strKey = OBTAVEL.Common.Engine.GeneratePassword();
            Application[FromSiteName + "Session"] = strKey;
            return strKey;
        }
        private string VerifySessionString(ref XmlDocument Data, string FromSiteName)
        {
            string SessionID = "";
            XmlElement SessionElement = (XmlElement)Data.SelectSingleNode("/Data/Session");

            if (SessionElement != null)
            {
                SessionID = SessionElement.GetAttribute("ID");
            }
            else
            {
                return SiteError(this.StringName(2589)); // Session String has not been passed in data for verification;
            }

            if (SessionID == "" || SessionID != Application[FromSiteName + "Session"].ToString())
            {
                return SiteError(this.StringName(2590)); // Session string mismatch
            }
            Application[FromSiteName + "Session"] = "";
            return "";
        }

        // Get string from server key and language ID
        private string StringName(int Key)
        {
            try
            {
                return OBTAVEL.Common.PsvConfig.datadict.StringName(Key, OBTAVEL.Common.PsvConfig.DefaultLanguageId);
            }
            catch (Exception e)
            {
                OBTAVEL.Common.Engine.LogError(e);
                return Key.ToString();
            }
        }

        // Doubles single quotes so a value can be placed inside a SQL string literal
        private static string SqlText(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        public OBTAVEL.Common.PSVDB NewPSVDB()
        {
            string connectionString = null;
            PSVCore.PSVDBType type = default(PSVCore.PSVDBType);
            if (OBTAVEL.Common.Engine.GetConnectionString(out connectionString, out type))
            {
                return new OBTAVEL.Common.PSVDB(connectionString, type);
            }
            else
            {
                throw new Exception("Can not find database");
            }
        }
    }
}
