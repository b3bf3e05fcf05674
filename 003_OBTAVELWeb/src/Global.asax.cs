using System;
using System.Web;
using System.Web.SessionState;
using System.Threading;
using PSVCore;
using OBTAVEL.Common;
using System.Data;

namespace OBTAVEL.Web
{
	/// <summary>
	/// Summary description for Global.
	/// </summary>
	public class Global : System.Web.HttpApplication
	{

		public Global()
		{
			InitializeComponent();
		}

		[System.Diagnostics.DebuggerStepThrough]
		private void InitializeComponent()
		{
		}

        public void Application_Start(Object sender, EventArgs e)
        {
            TraceUtil.EnableTrace(PsvConfig.DataDirectory + "\\PSVWebLog.txt", 1000000);
            TraceUtil.LogMessage("Version: " + PsvConfig.Version);
            TraceUtil.TryLog(OnAppStart);
        }

        private void OnAppStart()
        {
            // Setup default editions option
            EditionOption.Current = new PSVEditionOption(); 

            try
            {
                if (System.IO.File.Exists(PsvConfig.DataDirectory + @"\psv.mdb"))
                    Application["UseSQLServer"] = false;
                else
                    Application["UseSQLServer"] = true;
            }
            catch
            {
                Application["UseSQLServer"] = false;
            }
            
            string sBrand;
            int iRegionId;
            string sErrMsg;
            string sPort;
            Engine.ReadRegionTxt(PsvConfig.DataDirectory, out sBrand, out iRegionId, out sErrMsg, out sPort);
            Context.Application["BrandAppName"] = "PrintSuperVision";

            // Get Web Setting Timeout values from DB
            string sConn = null;
            PSVDBType dbType = default(PSVDBType);
            try
            {
                Application["TimeOutStatus"] = 1;
                Application["TimeOutOther"] = 10;
                Application["TimeOutSnmpGet"] = 2;
                if (!Engine.GetConnectionString(out sConn, out dbType))
                    return;
                using (OBTAVEL.Common.PSVDB db = new OBTAVEL.Common.PSVDB(sConn,dbType))
                {
                    string sKey = null;
                    db.db.GetReader("SELECT * FROM Config WHERE [Key] IN (2087,2088,2089) ORDER BY [Key]");
                    while (db.db.Read())
                    {
                        switch (db.db.ReadInt0("Key"))
                        {
                            case 2087:
                                sKey = "TimeOutStatus";
                                break;
                            case 2088:
                                sKey = "TimeOutOther";
                                break;
                            case 2089:
                                sKey = "TimeOutSnmpGet";
                                break;
                            default:
                                break;
                        }
                        if (!Convert.IsDBNull(db.db.ReadStrN("Value")))
                            Application[sKey] = db.db.ReadStrE("Value");
                    }
                    db.db.CloseReader();
                }
            }
            catch
            { //suppress errors, Engine is called too often than db can handle
            }
        }

        public void Session_Start(Object sender, EventArgs e)
        {
            Session.Timeout = 1000;
            Engine.AuthenticateWindowsUser();

            //demo stuff
            this.Session["demomode"] = "";
        }

        public void Application_BeginRequest(Object sender, EventArgs e)
        {
            if (Request.Path.IndexOf('\\') >= 0 || System.IO.Path.GetFullPath(Request.PhysicalPath) != Request.PhysicalPath)
                throw new HttpException(404, "File Not Found");
        }

        public void Application_AuthenticateRequest(Object sender, EventArgs e)
		{

		}

		public void Application_Error(Object sender, EventArgs e)
		{
            Server.Transfer("Errors.aspx");
        }

		public void Session_End(Object sender, EventArgs e)
		{
		}

        /// <summary>
        /// This event occurs only once after all events in the pipeline execution of
        /// the last request to the application and raised when the HttpApplication 
        /// instance is destroyed. Application code never explicitly makes this call, 
        /// it is done by the infrastructure. This is possibly the best place to do the 
        /// dispose work on any private objects created within the Global class - hence 
        /// making this the last event actually processed within the lifetime of 
        /// an application.  
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void Application_End(Object sender, EventArgs e)
        {
			Engine.LogTrace("Application_End, # of Open Connections: " + PsvDatabase.iOpenConnections);
        }
	}
}
