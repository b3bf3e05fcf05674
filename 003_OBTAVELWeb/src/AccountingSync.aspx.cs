/*
 * Lets an administrator set and run accounting sync: a daily sync time and syncs per day, the
 * Active Directory custom-property and device options, and the forwarding of data to a remote
 * site. Page_Load first checks the "mode" query value, and its special modes write raw output and
 * end the response. Otherwise the first load fills the controls from PsvConfig. Each Save method
 * runs an Update method that writes PsvConfig, then the matching Load method, so the controls show
 * the stored, normalised values. Test, sync and test-and-save send a start message to the
 * "PSVEngine" process over IpcSender, poll its status every three seconds, write its messages
 * straight to the response, and end the response.
 */
#region Using Directives
using System;
using System.Web;
using System.Xml;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using OBTAVEL.Common;
using static OBTAVEL.Common.DataServiceUtil;
using PSVCore;
using PSVCore.Remoting;
using PSVCore.Web;
using System.Runtime.CompilerServices;

#endregion

namespace OBTAVEL.Web
{
	public class AccountingSync : PageBase4
	{
		protected System.Web.UI.HtmlControls.HtmlForm form1;
		protected System.Web.UI.WebControls.Label Label1;
		protected System.Web.UI.WebControls.TextBox SyncTimeTextBox;
		protected System.Web.UI.WebControls.RegularExpressionValidator RegularExpressionValidator1;
		protected System.Web.UI.WebControls.RequiredFieldValidator RequiredFieldValidator1;
		protected System.Web.UI.WebControls.Label Label2;
		protected System.Web.UI.WebControls.Label Label15;
		protected System.Web.UI.WebControls.TextBox txtDataSyncInterval;
		protected System.Web.UI.WebControls.Label lblHours;
		protected System.Web.UI.WebControls.Panel pnlADSync;
		protected System.Web.UI.WebControls.CheckBox chkSyncAD;
		protected System.Web.UI.WebControls.Literal lblSyncAD;
		protected System.Web.UI.WebControls.Label Label3;
		protected System.Web.UI.WebControls.Label Label4;
		protected System.Web.UI.WebControls.Label Label5;
		protected System.Web.UI.WebControls.Label Label6;
		protected System.Web.UI.WebControls.Label Label7;
		protected System.Web.UI.WebControls.Label Label8;
		protected System.Web.UI.WebControls.Label Label11;
		protected System.Web.UI.WebControls.Label Label12;
		protected System.Web.UI.WebControls.Label Label13;
		protected System.Web.UI.WebControls.Label Label14;
		protected System.Web.UI.WebControls.Label Label19;
		protected System.Web.UI.WebControls.TextBox CustomPropertyFieldTextBox;
		protected System.Web.UI.WebControls.RegularExpressionValidator RegularExpressionValidator2;
		protected System.Web.UI.WebControls.Label Label20;
		protected System.Web.UI.WebControls.Label Label21;
		protected System.Web.UI.WebControls.CheckBox ValidateCustomPropertyFieldCheckBox;
		protected System.Web.UI.WebControls.Label Label22;
		protected System.Web.UI.WebControls.Label Label23;
		protected System.Web.UI.WebControls.CheckBox OverrideManuallyEditedUsersCheckBox;
		protected System.Web.UI.WebControls.Label Label24;
		protected System.Web.UI.WebControls.Label StatusLabel;
		protected System.Web.UI.WebControls.HyperLink DirUsersHyperLink;
		protected System.Web.UI.WebControls.HyperLink ScheduleLogsHyperLink;
		protected System.Web.UI.WebControls.LinkButton TestADButton;
		protected System.Web.UI.WebControls.LinkButton SyncADButton;
		protected System.Web.UI.WebControls.LinkButton SyncADAndDevicesButton;
		protected System.Web.UI.WebControls.Panel SyncDevicesPanel;
		protected System.Web.UI.WebControls.CheckBox chkSyncDevices;
		protected System.Web.UI.WebControls.Literal lblSyncDevices;
		protected System.Web.UI.WebControls.HyperLink lnkManagedDevices;
		protected System.Web.UI.WebControls.Panel ReceiveDataPanel;
		protected System.Web.UI.WebControls.Label lblAcceptRemoteSiteData;
		protected System.Web.UI.WebControls.CheckBox chkAcceptRemoteSite;
		protected System.Web.UI.WebControls.Literal Literal1;
		protected System.Web.UI.WebControls.Label lblSiteName;
		protected System.Web.UI.WebControls.TextBox txtSiteName;
		protected System.Web.UI.WebControls.Label Label10;
		protected System.Web.UI.WebControls.Label ForwardToUrlLabel;
		protected System.Web.UI.WebControls.TextBox ForwardToUrl;
		protected System.Web.UI.WebControls.Button btnTest;
		protected System.Web.UI.WebControls.Label lblProxy;
		protected System.Web.UI.WebControls.Label lblProxyConfig;
		protected System.Web.UI.WebControls.Label lblProxyDesc;
		protected System.Web.UI.WebControls.Label lblIncludeStatus;
		protected System.Web.UI.WebControls.CheckBox chkIncludeStatus;
		protected System.Web.UI.WebControls.Label lblIncludeAddresses;
		protected System.Web.UI.WebControls.CheckBox chkIncludeAddresses;
		protected System.Web.UI.WebControls.Label lblClearSavepoint;
		protected System.Web.UI.WebControls.CheckBox chkClear;
		protected System.Web.UI.WebControls.Button btnSendData;
		protected System.Web.UI.WebControls.HyperLink lnkScheduleLogs;
		protected System.Web.UI.WebControls.Label lblStatus;
		protected System.Web.UI.WebControls.Button btnSave;

		protected void Page_Load(object sender, System.EventArgs e)
		{

			// The three special modes write directly to the response and call Response.End, so the
			// page header and the controls are never rendered for them.
			string mode = q("mode");
			if (mode == "ImportDirUsers")
			{
				ImportDirUsers();
				Response.End();
				return;
			}
			if (mode == "ExportDirUsers")
			{
				ExportDirUsers();
				Response.End();
				return;
			}
			if (mode == "TestData")
			{
				TestData(mode);
				Response.End();
				return;
			}

			ShowPageHeader(DDK.Accounting_Sync);

			// Values are filled only on the first request, so a postback keeps what the user typed
			// for the click handlers to read and save.
			if (!IsPostBack)
			{
				LoadSyncTime();
				LoadSiteSyncDetails();
				// The AD and device options are only loaded here, and only saved by btnSave_Click,
				// when this version check passes; otherwise the AD panel and the managed-devices
				// link are hidden.
				if (PsvConfig.PsvVersion >= "3.8")
				{
					LoadADSyncDetails();
					LoadDeviceSyncDetails();
				}
				else
				{
					pnlADSync.Visible = false;
					lnkManagedDevices.Visible = false;
				}

				DirUsersHyperLink.Text = s("Directory_Users_and_Groups");
				ScheduleLogsHyperLink.Text = s("Schedule_Logs");

				TestADButton.Text = s("Test_AD");
				SyncADButton.Text = s("Sync_AD_Now");
				SyncADAndDevicesButton.Text = s("Sync_AD_And_Devices_Now");
				lnkManagedDevices.Text = SN(DDK.Managed_Devices);

				this.ForwardToUrlLabel.Text = s("Send_Data_To_Url");
				btnTest.Text = s("Test_And_Save");
				this.lblProxy.Text = SN(DDK.Proxy) + ":";
				lblProxyDesc.Text = s("Can_Be_Configured_Using_Setup");
				btnSendData.Text = SN(DDK.Send_Now);
				lnkScheduleLogs.Text = SN(DDK.Schedule_Logs);
			}
		}

		/// <summary>
		/// Writes a small form whose hidden "mode" field and "cmdUnpack" button bring the posted
		/// data back through this method, which then shows the unpacked text. The form posts to
		/// DataSync.aspx.
		/// </summary>
		private void TestData(string mode)
		{
			if (bq("cmdUnpack"))
			{
				string data = q("data");
				string str = ZipUtil.GzDecompressBase64Utf8(data);
				// HtmlEncode runs before the Replace, so only the encoded "&gt;" sequences gain
				// the br tags and the decoded text cannot inject markup.
				w(Server.HtmlEncode(str).Replace("&gt;", "&gt;<br>") + "<hr>");
			}
			w("<form action=DataSync.aspx method=post>");
			wInputHidden("mode", mode);
			w("Data: <textarea name=data rows=5 cols=50></textarea>");
			wSubmit("cmdUnpack", "Unpack");
			w("</form>");
		}

		private void LoadSyncTime()
		{
			// A blank stored time is replaced by "00:00" in the config itself, so after this
			// method the key is never empty.
			if (string.IsNullOrEmpty(PsvConfig.Read(DDK.Accounting_Sync_Time).Trim()))
			{
				PsvConfig.Save(DDK.Accounting_Sync_Time, "00:00");
			}

			SyncTimeTextBox.Text = PsvConfig.Read(DDK.Accounting_Sync_Time).Trim();

			// A blank syncs-per-day value is likewise stored as "1" before it is shown.
			if (string.IsNullOrEmpty(PsvConfig.Read(DDK.Accounting_Syncs_PerDay).Trim()))
			{
				PsvConfig.Save(DDK.Accounting_Syncs_PerDay, "1");
			}

			txtDataSyncInterval.Text = PsvConfig.Read(DDK.Accounting_Syncs_PerDay);
		}

		private void LoadSiteSyncDetails()
		{
			// The receive-data panel is shown only when the edition is "ent".
			if (this.Edition != "ent")
			{
				ReceiveDataPanel.Visible = false;
			}

			// Only the exact lowercase string "true" checks the box; UpdateSiteSyncOptions stores
			// exactly "true" or "false".
			if ("true" == PsvConfig.Read(DDK.Accept_Data_From_Remote_Sites))
			{
				chkAcceptRemoteSite.Checked = true;
			}
			else
			{
				chkAcceptRemoteSite.Checked = false;
			}

			ForwardToUrl.Text = PsvConfig.SiteDataForwardingURL;

			txtSiteName.Text = PsvConfig.LocalSiteName;

			HttpProxyConfig proxyConfig = PsvConfig.ProxyConfig;
			// The proxy is shown only when it is enabled and has an address, e.g. address "proxy"
			// and port 3128 give "proxy:3128"; otherwise the text is "None specified.".
			lblProxyConfig.Text = proxyConfig.Enabled && !string.IsNullOrEmpty(proxyConfig.Address) ?
				proxyConfig.Address + ":" + proxyConfig.Port : "None specified.";

			chkIncludeStatus.Checked = PsvConfig.IncludeStatus;
			chkIncludeAddresses.Checked = PsvConfig.IncludeAddresses;

			chkIncludeStatus.Visible = PsvConfig.IncludeStatusVisible;
			lblIncludeStatus.Visible = PsvConfig.IncludeStatusVisible;

			// The clear-savepoint checkbox appears only with debug=true in the query;
			// btnSendData_Click uses it to blank DataLastTimeMsgIdSent.
			if (q("debug") == "true")
			{
				lblClearSavepoint.Visible = true;
				chkClear.Visible = true;
			}
		}

		private void LoadADSyncDetails()
		{
			// A blank custom property field name is stored as "info" before it is shown, matching
			// the default UpdateADSyncDetails applies.
			if (string.IsNullOrEmpty(PsvConfig.Read(DDK.Includes_In_User_CustomProperty_Field).Trim()))
			{
				PsvConfig.Save(DDK.Includes_In_User_CustomProperty_Field, "info");
			}

			CustomPropertyFieldTextBox.Text = PsvConfig.Read(DDK.Includes_In_User_CustomProperty_Field).Trim();
			// An empty or missing value here reads as unchecked, like the
			// Sync_AD_Automatically read below, which falls back to "false".
			bool bChecked;
			ValidateCustomPropertyFieldCheckBox.Checked = Boolean.TryParse(PsvConfig.Read(DDK.Is_Empty_Include_All), out bChecked) && bChecked;
			OverrideManuallyEditedUsersCheckBox.Checked = Boolean.TryParse(PsvConfig.Read(DDK.Override_Manually_Edited_Custom_Properties), out bChecked) && bChecked;

			string value = PsvConfig.Read(DDK.Sync_AD_Automatically);
			// Empty reads as false, but any other text that is not "true" or "false" in any letter
			// case makes Boolean.Parse throw.
			value = String.IsNullOrEmpty(value) ? "false" : value;
			chkSyncAD.Checked = Boolean.Parse(value);
		}

		private void LoadDeviceSyncDetails()
		{
			string value = PsvConfig.Read(DDK.Sync_Devices_Automatically);
			value = String.IsNullOrEmpty(value) ? "false" : value;
			chkSyncDevices.Checked = Boolean.Parse(value);
		}

		/// <summary>
		/// The sync time and interval are saved first. If either is invalid, the exception stops
		/// this method before any AD option is stored and before the engine cache is cleared.
		/// </summary>
		private void UpdateADSyncDetails()
		{
			SaveSyncTime();

			// A blank field is written back into the textbox as "info", so the saved value and the
			// displayed value agree.
			if (string.IsNullOrEmpty(CustomPropertyFieldTextBox.Text.Trim()))
			{
				CustomPropertyFieldTextBox.Text = "info";
			}

			PsvConfig.Save(DDK.Includes_In_User_CustomProperty_Field, CustomPropertyFieldTextBox.Text.Trim());
			// Booleans are stored as lowercase "true" or "false".
			PsvConfig.Save(DDK.Is_Empty_Include_All, ValidateCustomPropertyFieldCheckBox.Checked.ToString().ToLowerInvariant());
			PsvConfig.Save(DDK.Override_Manually_Edited_Custom_Properties, OverrideManuallyEditedUsersCheckBox.Checked.ToString().ToLowerInvariant());
			PsvConfig.Save(DDK.Sync_AD_Automatically, chkSyncAD.Checked.ToString().ToLowerInvariant());

			// Cleared after all saves so the engine rereads the new AD options.
			PsvConfig.ClearEngineCache();
		}

		private void UpdateDeviceSyncDetails()
		{
			PsvConfig.Save(DDK.Sync_Devices_Automatically, chkSyncDevices.Checked.ToString().ToLowerInvariant());
		}

		/// <summary>
		/// Update then Load: the textbox ends up showing the stored form, e.g. " 7:5 " is shown as
		/// "07:05".
		/// </summary>
		private void SaveSyncTime()
		{
			UpdateSyncTime();
			LoadSyncTime();
		}

		private void UpdateSyncTime()
		{
			// The text must be "hour:minute". A value without a colon fails on timeParts[1], and
			// non-numeric parts make int.Parse throw. Either way the exception reaches the caller.
			string[] timeParts = SyncTimeTextBox.Text.Trim().Split(':');
			int Hour = int.Parse(timeParts[0]);
			int Minute = int.Parse(timeParts[1]);

			// Only the hour is range-checked in this method.
			if (Hour > 23)
			{
				throw new ApplicationException("The Sync Time is invalid.");
			}

			// The hour and minute are padded to two digits, e.g. 7 and 5 become "07:05".
			PsvConfig.Save(DDK.Accounting_Sync_Time, Hour.ToString("00") + ":" + Minute.ToString("00"));

			double SyncsPerDay = 1;
			// Syncs per day must parse as a number greater than 0 and at most 24, e.g. "0.5" and
			// "24" pass while "0" and "25" throw. The time has already been stored by this point,
			// so a bad interval leaves the new time saved.
			if (!double.TryParse(txtDataSyncInterval.Text, out SyncsPerDay) || SyncsPerDay <= 0 || SyncsPerDay > 24)
			{
				throw new ApplicationException("Sync Interval is Invalid");
			}
			PsvConfig.Save(DDK.Accounting_Syncs_PerDay, SyncsPerDay.ToString());
		}

		/// <summary>
		/// Asks the engine for its domain name with a 10-second timeout; on "Success" the first
		/// message element is the domain name. The output goes straight to the response, which is
		/// ended after a Back link to DataSync.aspx.
		/// </summary>
		protected void TestAD()
		{
			try
			{
				wf("<p>" + StringName(DDK.Testing_Active_Directory_Connection) + "...<br>");
				IpcMessageResponse response = IpcSender.SendMessage("PSVEngine", "GetComputerNTDomainName", null, null, System.TimeSpan.FromSeconds(10));
				if (response.Status == "Success")
				{
					wfbr(StringName(DDK.Active_Directory_Domain) + " '" + response.Message[0] + "' " + StringName(DDK.Is_OK) + ".");
				}
				else
				{
					wfbr(StringName(DDK.Error) + ": ");
					wError(response.Message[0]);
				}
			}
			catch (Exception ex)
			{
				wfbr(StringName(DDK.Active_Directory_Test_Failed) + ":");
				wError(ex.Message);
				wfbr("<br>" + StringName(DDK.Please_Review_The_Error_Message) + ".");
			}
			wf("<p><a href='DataSync.aspx'>" + StringName(DDK.Back) + "</a>");
			Response.End();
		}

		/// <summary>
		/// The two flags reach the engine as "True" or "False" strings. Only a "Started" reply
		/// begins polling. The request thread then stays in this loop until the engine reports any
		/// status other than "Running".
		/// </summary>
		protected void PerformAccountingSync(bool syncAD, bool syncDevices)
		{
			try
			{
				wf("<p>" + StringName(DDK.Active_Directory_Sync_in_progress) + "...<br>");

				IpcMessageResponse response = IpcSender.SendMessage("PSVEngine", "StartAccountingSync", new string[] { syncAD.ToString(), syncDevices.ToString() }, null, System.TimeSpan.FromSeconds(10));
				if (response.Status == "Started")
				{
					do
					{
						// Waits three seconds between status checks; each check has its own
						// 10-second timeout.
						System.Threading.Thread.Sleep(3000);
						response = IpcSender.SendMessage("PSVEngine", "CheckAccountingSyncStatus", null, null, System.TimeSpan.FromSeconds(10));
						if (response.Message != null && response.Message.Length > 0)
						{
							foreach (string messageLine in response.Message)
							{
								this.wfbr(messageLine);
							}
						}
						else
						{
							// A dot is written for each poll that brings no messages, so progress
							// stays visible.
							wf(".");
						}
					}
					while (response.Status == "Running"); 
				}
				else
				{
					wfbr(StringName(DDK.Accounting_Sync_failed) + ":");
					if (response.Message != null)
					{
						wError(response.Message[0]);
					}
					else
					{
						wError(StringName(DDK.Unknown_Error) + ".");
					}
				}
			}
			catch (Exception ex)
			{
				wfbr(StringName(DDK.Active_Directory_Test_Failed) + ":");
				wError(ex.Message);
				wfbr("<br>" + StringName(DDK.Please_Review_The_Error_Message) + ".");
			}
			wf("<p><a href='DataSync.aspx'>" + StringName(DDK.Back) + "</a>");
			Response.End();
		}

		protected void TestADButton_Click(object sender, System.EventArgs e)
		{
			TestAD();
		}

		/// <summary>
		/// The sync starts only if SaveChanges succeeded, so the engine runs with the settings just
		/// saved.
		/// </summary>
		protected void SyncADButton_Click(object sender, System.EventArgs e)
		{
			if (SaveChanges())
			{
				PerformAccountingSync(true, false);
			}
		}

		protected void SyncADAndDevicesButton_Click(object sender, System.EventArgs e)
		{
			if (SaveChanges())
			{
				PerformAccountingSync(true, true);
			}
		}

		/// <summary>
		/// Returns false without touching the status label when a validator fails. An exception
		/// during saving, such as a bad sync time, is shown in the status label and also returns
		/// false. On success the AD controls are reloaded from the stored values.
		/// </summary>
		protected bool SaveChanges()
		{
			bool result;
			if (Page.IsValid)
			{
				try
				{
					UpdateADSyncDetails();
					StatusLabel.Text = StringName(DDK.Your_changes_have_been_saved);
					LoadADSyncDetails();
					result = true;
				}
				catch (Exception ex)
				{
					StatusLabel.Text = "Error: " + ex.Message;
					result = false;
				}
				StatusLabel.Visible = true;
			}
			else
			{
				result = false;
			}
			return result;
		}

		/// <summary>
		/// Streams the DirUser table as XML ordered by user name: one DirUser element per row, with
		/// one attribute per field of the table definition. Null columns are left out rather than
		/// written empty.
		/// </summary>
		private void ExportDirUsers()
		{
			using (PsvDatabase pdb = EditionOption.Current.GetPsvDatabase())
			{
				pdb.DotSql.Select.All.From.Tbl("DirUser").OrderBy.Fld(OBTAVEL.Common.Accounting.DirUser.dfUserName).GetReader();

				XmlDocument xml = new XmlDocument();
				xml.LoadXml("<DirUsers/>");
				DbTable table = OBTAVEL.Common.Accounting.DirUser.GetDbTable(pdb.DBType);
				while (pdb.Read())
				{
					XmlElement el = xml.CreateElement("DirUser");
					xml.DocumentElement.AppendChild(el);
					foreach (DbField f in table.Fields)
					{
						string str = pdb.ReadStrN(f.name);
						if (str != null)
						{
							el.SetAttribute(f.name, str);
						}
					}
				}

				Response.ContentType = "text/xml";
				w(xml.OuterXml);
			}
		}

		/// <summary>
		/// Does nothing when the URL query value is empty; otherwise it echoes the HTML-encoded
		/// URL.
		/// </summary>
		private void ImportDirUsers()
		{
			string URL;

			URL = q("URL");
			if (string.IsNullOrEmpty(URL))
			{
				return;
			}
			wf("Import DirUsers with PSV at: " + Server.HtmlEncode(URL));
		}

		protected void btnTest_Click(object sender, System.EventArgs e)
		{
			try
			{
				// The URL is trimmed and passed through RemoveTrailing('/') before it is tested,
				// and SaveSiteSyncOptions applies the same step before storing it.
				ForwardToUrl.Text = ForwardToUrl.Text.Trim().RemoveTrailing('/');
				wf("<p>" + StringName(DDK.Testing_connection_to_remote_site) + "...<br>");
				HttpProxyConfig proxyConfig = PsvConfig.ProxyConfig;

				// The proxy settings go to the engine as strings, in the order URL, auto-detect,
				// enabled, address, port.
				IpcMessageResponse response = IpcSender.SendMessage("PSVEngine", "StartTestSendData",
						new string[] { ForwardToUrl.Text,
							proxyConfig.AutoDetect.ToString(),
							proxyConfig.Enabled.ToString(),
							proxyConfig.Address, proxyConfig.Port.ToString() },
						null, System.TimeSpan.FromSeconds(10));

				if (response.Status == "Started")
				{
					bool transferError = false;
					do
					{
						System.Threading.Thread.Sleep(3000);
						response = IpcSender.SendMessage("PSVEngine", "CheckTestSendDataStatus", null, null, System.TimeSpan.FromSeconds(10));
						if (response.Message != null && response.Message.Length > 0)
						{
							foreach (string messageLine in response.Message)
							{
								this.wfbr(messageLine);
								// The flag only ever turns on: any line starting with "Error:" or
								// "Connection failed." in any poll stops the settings from being
								// saved.
								transferError |= messageLine.StartsWith("Error:") || messageLine.StartsWith("Connection failed.");
							}
						}
						else
						{
							wf(".");
						}
					}
					while (response.Status == "Running"); 

					// The forwarding options are saved only after a test run with no error lines.
					if (!transferError)
					{
						wfbr(StringName(DDK.Saving) + "... ");
						try
						{
							SaveSiteSyncOptions();
							wf(StringName(DDK.Your_changes_have_been_saved) + ".");
					}
						catch (Exception ex2)
						{
							wf(StringName(DDK.Error) + ".");
							wError(ex2);
						}
					}
				}
				else
				{
					wfbr(StringName(DDK.Accounting_Sync_failed) + ":");
					if (response.Message != null)
					{
						wError(response.Message[0]);
					}
					else
					{
						wError(StringName(DDK.Error_Connection_Failed) + ".");
					}
				}
			}
			catch (Exception ex)
			{
				wfbr(StringName(DDK.Active_Directory_Test_Failed) + ":");
				wError(ex.Message);
				wfbr("<br>" + StringName(DDK.Please_Review_The_Error_Message) + ".");
		}
			wf("<p><a href='DataSync.aspx'>" + StringName(DDK.Back) + "</a>");
			Response.End();
	}

		protected void btnSendData_Click(object sender, System.EventArgs e)
		{
			string sError = String.Empty;
			bool clearSavepoint = false;
			// The savepoint is blanked before the forwarding check below, so it is cleared even
			// when the send is then refused.
			if (chkClear.Checked)
			{
				PsvConfig.Save(DDK.DataLastTimeMsgIdSent, String.Empty);
				clearSavepoint = true;
			}

			if (!SendToDataService.CanDataBeForwarded())
			{
				w(StringName(DDK.Site_is_not_configured_to_send_data_to_a_remote_site) + "!");
				return;
			}

			// The include flags are stored before sending.
			PsvConfig.IncludeAddresses = chkIncludeAddresses.Checked;
			PsvConfig.IncludeStatus = chkIncludeStatus.Checked;
			// The start time is taken before sending, so the log entry records when the send
			// began.
			System.DateTime dt = System.DateTime.Now;
			string logComment = StringName(DDK.Send_now) + ".";
			SendToDataService svc = new SendToDataService(this.Response);
			svc.SendData(clearSavepoint, out sError);
			// The action is logged with 1 when SendData returns no error text, and with -1 and the
			// error text otherwise.
			if (string.IsNullOrEmpty(sError))
			{
				PSVDB.LogAction(dt, (int)DDK.Accounting_Sync, 1, logComment);
			}
			else
			{
				logComment = StringName(DDK.An_error_occurred) + ". " + sError;
				PSVDB.LogAction(dt, (int)DDK.Accounting_Sync, -1, logComment);
			}
		}

		private void SaveSiteSyncOptions()
		{
			UpdateSiteSyncOptions();
			LoadSiteSyncDetails();
		}

		private void SaveDeviceSyncOptions()
		{
			UpdateDeviceSyncDetails();
			LoadDeviceSyncDetails();
		}

		/// <summary>
		/// Stores the forwarding URL, site name and include flags, and saves the accept flag as the
		/// lowercase "true" or "false" that LoadSiteSyncDetails compares against.
		/// </summary>
		private void UpdateSiteSyncOptions()
		{
			ForwardToUrl.Text = ForwardToUrl.Text.Trim().RemoveTrailing('/');
			PsvConfig.SiteDataForwardingURL = ForwardToUrl.Text;
			PsvConfig.LocalSiteName = txtSiteName.Text;

			if (chkAcceptRemoteSite.Checked)
			{
				PsvConfig.Save(DDK.Accept_Data_From_Remote_Sites, "true");
			}
			else
			{
				PsvConfig.Save(DDK.Accept_Data_From_Remote_Sites, "false");
			}

			PsvConfig.IncludeStatus = chkIncludeStatus.Checked;
			PsvConfig.IncludeAddresses = chkIncludeAddresses.Checked;
			lblStatus.Text = StringName(DDK.Your_changes_have_been_saved);
		}

		/// <summary>
		/// The sync time is saved before anything else; a bad time or interval is shown as an
		/// error once the remaining options are saved.
		/// </summary>
		protected void btnSave_Click(object sender, System.EventArgs e)
		{
			// A bad time is only recorded here, so the device and site options below are still
			// saved.
			string syncTimeError = null;
			try
			{
				SaveSyncTime();
			}
			catch (Exception ex)
			{
				syncTimeError = ex.Message;
			}
			if (PsvConfig.PsvVersion >= "3.8")
			{
				// SaveChanges runs SaveSyncTime again through UpdateADSyncDetails, so a bad time
				// or interval also stops the AD options from being saved.
				SaveChanges();
				SaveDeviceSyncOptions();
			}
			SaveSiteSyncOptions();
			// Set after SaveChanges, so this error replaces whatever status that method wrote.
			if (syncTimeError != null)
			{
				StatusLabel.Text = "Error: " + syncTimeError;
				StatusLabel.Visible = true;
			}

			OBTAVEL.Common.Web.WebConfig.Current.ClearPublicSiteCache();
			// The engine runs the sync and the data forwarding at the saved times: it rereads them.
			PsvConfig.ClearEngineCache();
    }
	}
}
