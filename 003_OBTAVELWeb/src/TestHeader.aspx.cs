/*
 * Page with an empty load handler whose only work is designer-generated setup: an SNMP manager set
 * to version 2c, an FTP client and an SMTP client, all held in one component container.
 */
using System;
using System.ComponentModel;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

namespace OBTAVEL.Web
{
	public class TestHeader : System.Web.UI.Page
	{
		protected System.Web.UI.HtmlControls.HtmlForm Form1;
		protected nsoftware.IPWorks.Snmpmgr snmpmgr1;
		protected nsoftware.IPWorks.Ftp ftp1;
		protected nsoftware.IPWorks.Smtp smtp1;
		private System.ComponentModel.IContainer components;
	
		protected void Page_Load(object sender, System.EventArgs e)
		{
		}

		#region Web Form Designer generated code
		/// <summary>
		/// InitializeComponent runs before base.OnInit, so the components exist before the Init
		/// event is raised.
		/// </summary>
		override protected void OnInit(EventArgs e)
		{
			InitializeComponent();
			base.OnInit(e);
		}
		
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{  
			this.components = new System.ComponentModel.Container();
			this.snmpmgr1 = new nsoftware.IPWorks.Snmpmgr(this.components);
			this.ftp1 = new nsoftware.IPWorks.Ftp(this.components);
			this.smtp1 = new nsoftware.IPWorks.Smtp(this.components);
			// 
			// snmpmgr1
			// 
			this.snmpmgr1.About = "";
			this.snmpmgr1.LocalEngineId = "";
			this.snmpmgr1.LocalEngineIdB = new byte[0];
			this.snmpmgr1.RemoteEngineId = "";
			this.snmpmgr1.RemoteEngineIdB = new byte[0];
			this.snmpmgr1.SNMPVersion = nsoftware.IPWorks.SnmpmgrSNMPVersions.snmpverV2c;
			// 
			// ftp1
			// 
			this.ftp1.About = "";
			this.ftp1.FirewallPort = 1080;
			this.ftp1.FirewallType = nsoftware.IPWorks.FtpFirewallTypes.fwNone;
			this.ftp1.TransferMode = nsoftware.IPWorks.FtpTransferModes.tmDefault;
			// 
			// smtp1
			// 
			this.smtp1.About = "";
			this.smtp1.AuthMechanism = nsoftware.IPWorks.SmtpAuthMechanisms.amUserPassword;
			this.smtp1.FirewallPort = 1080;
			this.smtp1.FirewallType = nsoftware.IPWorks.SmtpFirewallTypes.fwNone;
			this.smtp1.Importance = nsoftware.IPWorks.SmtpImportances.epiUnspecified;
			this.smtp1.Priority = nsoftware.IPWorks.SmtpPriorities.epUnspecified;
			this.smtp1.Sensitivity = nsoftware.IPWorks.SmtpSensitivities.esUnspecified;

		}
		#endregion

	}
}
