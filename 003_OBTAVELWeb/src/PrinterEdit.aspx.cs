/*
 * Serves the printer edit page and two small companion pages. PrinterEdit.Page_Load parses P_ID,
 * loads the printer into the shared field p, and rejects a missing printer or one whose Type is
 * nonzero. It then branches. An admin request in DeleteFromDatabase mode runs the two-step
 * archive-and-delete flow. A btnSave post runs SavePrinter, and a btnVerifyWebPassword post runs
 * VerifyPassword against a PrinterDevice loaded from p. ShowForm then renders the form, after both
 * steps, so it shows the values they wrote. PrinterList forwards to the printer list, and
 * PrinterOnline renders web links read from an XML file that is chosen by the supplies and
 * language settings.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Linq;
using OBTAVEL.Common;
using System.Linq.Expressions; 
using System.Data.SqlClient;
using OBTAVEL.Common.Database;
using J = OBTAVEL.Common.Database.Tables;
using OBTAVEL.Common.Database.Tables;
using PSVCore;
using OutputManagement2;
using System.Data.OleDb;

namespace OBTAVEL.Web
{
	/// <summary>
	/// Page state lives in iP_ID and p, which Page_Load sets before any other method runs.
	/// ShowForm, ShowPrinterGroups, VerifyPassword and DeleteFromDatabase all read the field p.
	/// </summary>
	public class PrinterEdit : PageBase4
	{
		/// <summary>
		/// Parsed from the P_ID request value in Page_Load. SavePrinter's normal update uses this
		/// field, not p.P_ID, in its WHERE clause.
		/// </summary>
		int iP_ID = 0;
		/// <summary>
		/// Null until Page_Load's lookup succeeds. Page_Load returns before any rendering method if
		/// the lookup fails.
		/// </summary>
		PSVPrinter p; // the printer that we are editing

		/// <summary>
		/// Written instead of the form when P_ID is not an integer, names no printer, or names one
		/// whose Type is nonzero. The message links back to Printers.aspx.
		/// </summary>
		private void wNotFound()
		{
			w("<b><a href=Printers.aspx>" + StringName(DDK.Printer_not_found) + "</a></b>");
		}
		/// <summary>
		/// Emits one two-cell row and writes both values as given, so callers HTML-encode user text
		/// themselves, as ShowForm does for Location and Contact.
		/// </summary>
		private void wNameValue(string sName, string sValue)
		{
			w("<tr class='opscolor'>");
			wtd(sName);
			wtd(sValue);
			w("</tr>");
		}
		protected void Page_Load(object sender, EventArgs e)
		{
			// The header is written before validation, so the not-found message appears beneath
			// it.
			ShowPageHeader(3015);
			string sMode = RequestStr("mode"); // "DeleteFromDatabase"
			string sP_ID = RequestStr("P_ID");

				// validate the requested P_ID
				if (!int.TryParse(sP_ID, out iP_ID))
				{
					wNotFound();
					return;
				}
				p = d.GetPrinter(iP_ID);
				// Only printers with Type 0 are editable here. Any other type is reported exactly
				// like an unknown ID.
				if (p == null || p.Type != 0)
				{
					wNotFound();
					return;
				}

			// Delete mode needs admin rights. If DeleteFromDatabase returns true (confirmation
			// prompt shown, or deletion run), the page ends here. If ConfirmDelete has any other
			// value it returns false, and the edit form still renders below its message.
			if ( sMode == "DeleteFromDatabase" && this.UserIsAdmin() && DeleteFromDatabase() )
				return;

			if ("" != RequestStr("btnSave"))
			{
				// The success message is written only when SavePrinter returns true. Its failure
				// paths write their own messages.
				if (SavePrinter(p))
				{
					w("<b>" + StringName(DDK.Printer_has_been_updated) + ".</b>");
				}
			}

			// Loaded after the save step. VerifyPassword falls back to this device's
			// DefaultPassword when no Pwd value is posted.
			PrinterDevice device = PrinterDevice.Load(p);

			// verify web password if requested
			if ("" != RequestStr("btnVerifyWebPassword"))
			{
				// Runs before ShowForm, so the result appears above the form, and ShowForm then
				// refills the Pwd field from the posted value instead of p.Pwd.
				VerifyPassword(device);
			}

			// show page for printer editing
			ShowForm(sP_ID, device);
		}

		/// <summary>
		/// Writes the edit table that posts back to this page; the hidden P_ID and optional
		/// GroupP_ID carry identity across the post. Editable address, model and name inputs appear
		/// only for the special-cased customer with test=virtual in the query. Their names
		/// _address_, _model_ and _name_ match what SavePrinter reads.
		/// </summary>
		private void ShowForm(string sP_ID, PrinterDevice device)
		{
			bool isBRAVERIAVirtualPrinter = OBTAVEL.Common.PsvConfig.Customer == "BRAVERIA" && this.q("test") == "virtual";
			wFormTable("PrinterEdit.aspx");
			w("<input type=hidden name='P_ID' value='" + sP_ID + "'>");
			string sGroupP_ID = q("GroupP_ID");
			if (!string.IsNullOrEmpty(sGroupP_ID))
			{
				// Kept across posts so the group-members link below can still be shown.
				w("<input type=hidden name='GroupP_ID' value='" + HttpUtility.HtmlAttributeEncode(sGroupP_ID) + "'>");
			}

			wNameValue(SN(DDK.Printer_ID), p.P_ID.ToString());
			w("</tr>");

			// note: Hyperlink for the IP will be shown only for non PJL printers
			//       PJL is a local printer connected via a USB port, we can not represent the IP/URL
			//		 of such printers in a web-based viewer
			w("<tr class='opscolor'><td>" + StringName(DDK.Address) + "</td><td>");
			if (p.Protocol != PSVPrinter.Protocols.PJL) {
				if (isBRAVERIAVirtualPrinter) {
					w("<input name='_address_' value='" + HttpUtility.HtmlAttributeEncode(p.Address) + "'>");
				} else {
					w("<a target='_blank' href='http://" + HttpUtility.HtmlAttributeEncode(p.Address) + "'>" + HttpUtility.HtmlEncode(p.Address) + "</a>");    // hyperlink
				}
			} else {
				w(HttpUtility.HtmlEncode(p.Address));
			}
			w("</td></tr>");

			if (p.Protocol != PSVPrinter.Protocols.PJL)
			{
				w("<tr class='opscolor'><td>" + StringName(DDK.MAC) + "</td><td>" + p.MACaddress + "</td></tr>");
			}

			w("<tr class='opscolor'><td>" + StringName(DDK.Model) + "</td><td>" +
				(isBRAVERIAVirtualPrinter ? "<input name='_model_' value='" + HttpUtility.HtmlAttributeEncode(p.Model) + "'>" : HttpUtility.HtmlEncode(p.Model))
				 + "</td></tr>");
			w("<tr class='opscolor'><td>"
				+ SN(DDK.Name)
				+ "</td><td>"
				+ (isBRAVERIAVirtualPrinter ? "<input name='_name_' value='" + HttpUtility.HtmlAttributeEncode(p.Name) + "'>" : HttpUtility.HtmlEncode(p.Name))
				+ "</td></tr>");
			wNameValue(SN(DDK.Location), HttpUtility.HtmlEncode(p.Location));
			wNameValue(SN(DDK.Contact), HttpUtility.HtmlEncode(p.Contact));
			// Group membership is not shown in the "ez" edition.
			if (Edition != "ez")
			{
				ShowPrinterGroups();
			}
			
			w("</td></tr>");
			// A SubnetID of 0 or less means no subnet. A lookup that returns null also leaves the
			// row out.
			if (p.SubnetID > 0)
			{
				PSVSubnet subnet = d.GetSubnet(p.SubnetID);
				if (subnet != null)
				{
					w("<tr class='opscolor'><td>" + StringName(DDK.Subnet) + "</td><td>" + subnet.sName + " (" + subnet.sAddress + " ...)" + "</td></tr>");
				}
			}

			w("<tr class='opscolor' valign='top'><td>" + StringName(DDK.Status) + ":</td><td>");
				// The radio values are literals posted as status. They must stay equal to
				// PSVPrinter.iStatusInactive and iStatusDeleted, because SavePrinter accepts only
				// 0 and those two constants.
				wInputRadio("status", "0", p.Status == 0, StringName(DDK.Active), StringName(DDK.Specifies_a_printer_being_active_in_the_system));
				wInputRadio("status", "2", p.Status == PSVPrinter.iStatusInactive, StringName(DDK.Inactive), StringName(DDK.Printer_is_exist_but_inactive));
				wInputRadio("status", "1", p.Status == PSVPrinter.iStatusDeleted, StringName(DDK.Deleted), StringName(DDK.Printer_has_been_removed));
			w("</td></tr>");

			// Community and web password rows apply only to network printers, not PJL ones.
			if (p.Protocol != PSVPrinter.Protocols.PJL)
			{
				wFormInput(StringName(DDK.Community_Name), "Community", p.Community, StringName(DDK.enter_your_devices_Community));

				// output management models show the password only when the enterprise edition is enabled
				if (PsvConfig.IsEntEditionEnabled || !Models.IsOutputManagementModel(p.Model))
				{
					wUseHTTPS(p);
					string sDefaultPassword = device.DefaultPassword;
					// After a verify post the field shows the password just tried, not the stored
					// p.Pwd, so the user can adjust and retry. The note shows p.PasswordStatus.
					wFormInput(StringName(DDK.Web_Password), "Pwd", (RequestStr("btnVerifyWebPassword")=="")
						? p.Pwd : RequestStr("Pwd"), "<input type='submit' class='menubutton' name='btnVerifyWebPassword' value='" + StringName(DDK.Verify) + "' />"
							+ "&nbsp;&nbsp;" + StringName(DDK.Web_Password_Verification) + " Password Status: " + p.PasswordStatus);
				}
			}
			w("<tr class='opscolor'>");
			wtd(""); // placeholder for the next column
			w("<td><input class='menubutton' type='submit' name='btnSave' value='  " + StringName(DDK.Save) + "  '>");
			w("</td></tr>");

			w("</table><p>");

			if (!string.IsNullOrEmpty(sGroupP_ID))
			{
				wButtonLink(StringName(DDK.Printer_Group_Members), "PrinterGroupEdit.aspx?P_ID=" + HttpUtility.UrlEncode(sGroupP_ID));
			}

			wButtonLink(StringName(DDK.Printer_Details), "Printer.aspx?P_ID=" + p.P_ID);
			// A case-insensitive edition check: in "ez" the config, attributes and delete links
			// are all hidden.
			if (string.Compare(Edition, "ez", StringComparison.InvariantCultureIgnoreCase) != 0)
			{
				// The config link needs admin rights or app access to the PrinterConfig feature.
				if (this.UserIsAdmin() || Features.HasAppAccess((int)DDK.PrinterConfig))
				{
					wButtonLink(StringName(DDK.PrinterConfig), "PrinterConfig.aspx?P_ID=" + p.P_ID);
				}
				wButtonLink(StringName(DDK.Attributes), "Attr.aspx?mode=edit&P_ID=" + p.P_ID);
				wDistance();
				wDistance();

				if (this.UserIsAdmin())
				{
					// This link enters the confirmation step of DeleteFromDatabase. It does not
					// delete anything on its own.
					wButtonLink("Delete from Database", "PrinterEdit.aspx?P_ID=" + p.P_ID + "&mode=DeleteFromDatabase");
				}
			}

			w("</form>");
		}

		/// <summary>
		/// Renders the useHTTPS checkbox from the printer's useHTTPS flag. SavePrinter reads it
		/// back with bq, but only in the enterprise edition.
		/// </summary>
		private void wUseHTTPS(PSVPrinter p)
		{
			w("<tr class='opscolor'><td>"
				+ SN(DDK.Use_HTTPS)
                + "</td><td>"
				+ "<input name='useHTTPS' type=checkbox" + (p.useHTTPS ? " checked" : "") + ">"
				+ StringDesc(DDK.Use_HTTPS)
				+ "</td></tr>");
		}

		/// <summary>
		/// Lists the active groups that contain p: PrinterGroup rows whose P_ID is this printer and
		/// whose Status is 0 or NULL, joined to Printer on ParentP_ID to get each group's name.
		/// Each group becomes a PrinterGroupEdit.aspx link followed by a comma, and rows with
		/// ParentP_ID "0" are skipped.
		/// </summary>
		private void ShowPrinterGroups()
		{
			string sql = "SELECT PrinterGroup.ParentP_ID, Printer.P_ID, Printer.Name as Name, PrinterGroup.P_ID " +
				" FROM PrinterGroup INNER JOIN Printer ON PrinterGroup.ParentP_ID = Printer.P_ID" +
				" Where ( PrinterGroup.Status = 0 or PrinterGroup.Status is NULL ) AND PrinterGroup.P_ID= " + p.P_ID;

			using (PSVDB db = this.NewPSVDB()) {
				db.db.GetReader(sql, 0);
				w("<tr class='opscolor'><td>" + SN(DDK.Printer_Groups) + "</td><td>");
				while (db.db.Read())
				{
					string sParentP_ID = db.db.ReadStrE("ParentP_ID");
					if (sParentP_ID != "0")
					{
						w("<a href='PrinterGroupEdit.aspx?P_ID=" + sParentP_ID + "'>" + db.db.ReadStrE("Name") + "</a>,");
						wDistance();
					}
				}
			}
			wDistance();
			if (this.UserIsAdmin())
			{
				// Only admins get the button that adds this printer to another group.
				wButtonLink(SN(DDK.Add_Printer), "AddPrinterToGroup.aspx?PrinterP_ID=" + p.P_ID + "&mode=printer");
			}
			w("</td></tr>");
		}

		/// <summary>
		/// Tests a web password, reports the result, then stores the status and the tested password
		/// on p. The posted Pwd is used, or the device default when Pwd is empty. Output management
		/// models go through VerifyOutManPassword, which can also return UnknownError; other models
		/// get only Good or Bad. An exception is written through wError, and then nothing is saved.
		/// </summary>
		private void VerifyPassword(PrinterDevice device)
		{
			wf(StringName(DDK.Verifying_WebPassword) + " ");
			try
			{
				string passwordError = null;
				// 0 is only a starting value; both branches below overwrite it.
				PSVPrinter.PasswordStatuses passwordStatus = 0;

				string tempPassword = q("Pwd");
				string password = string.IsNullOrEmpty(tempPassword)?
					device.DefaultPassword : tempPassword;

				if (! Models.IsOutputManagementModel(p.Model))
				{
					passwordStatus = device.VerifyPassword(password)
						? PSVPrinter.PasswordStatuses.Good : PSVPrinter.PasswordStatuses.Bad;
				}
				else
				{
					passwordStatus = VerifyOutManPassword(password, out passwordError);
				}
				// UnknownError falls to the last branch, which appends the fault name from
				// VerifyOutManPassword. For other models passwordError stays null.
				if (passwordStatus == PSVPrinter.PasswordStatuses.Good) {
					wf(StringName(DDK.Web_Password_Is_Good));
				} else if (passwordStatus == PSVPrinter.PasswordStatuses.Bad) {
					wf("<span style='color:red'>"
						+ StringName(DDK.Web_Password_Is_Bad)
						+ "</span>");
				} else {
					wf("<span style='color:red'>"
						+ PSVCore.Apps.Strings.String("PSV", "Verify_Password_Error", PsvConfig.GetLanguageId())
						+ " " + passwordError + "</span>");
				}

				// save the result - verify status to db
				p.SavePasswordStatus(this.pdbx, passwordStatus, password);
                
                PsvConfig.ClearEngineCache();
			}
			catch (Exception ex)
			{
				wError(ex);
			}
		}

		/// <summary>
		/// Logs in as "admin" at p.Address through the web service and maps the fault. noFault
		/// gives Good, a login fault gives Bad, and anything else gives UnknownError. passwordError
		/// always receives the fault's string form, including on success.
		/// </summary>
		private PSVPrinter.PasswordStatuses VerifyOutManPassword(string password, out string passwordError)
		{
			OutputManagementFault.OutputManageFaultType faultType = 
				WebServiceClient.TestLogin(p.Address, "admin", password);
			passwordError = faultType.ToString();
			if (faultType == OutputManagementFault.OutputManageFaultType.noFault)
			{
				return PSVPrinter.PasswordStatuses.Good;
			}
			if (OutputManagementFault.IsLoginFault(faultType))
			{
				return PSVPrinter.PasswordStatuses.Bad;
			}
			return PSVPrinter.PasswordStatuses.UnknownError;
		}

		/// <summary>
		/// Writes one radio button, then its title, description and a line break. All arguments are
		/// written as given.
		/// </summary>
		public void wInputRadio(string name, string value, bool bChecked, string title, string desc)
		{
			w("<input type='radio' name='" + name + "' value='" + value + "'");
			if (bChecked) 
				w(" checked");
			w(">&nbsp;" + title + ": " + desc + "<br>");
		}
		
		// make sure selected action is valid for this printer
		private bool ValidPrinterAction(int iP_ID, int iStatus)
		{
			// Reassigns the page's p field, replacing the printer that Page_Load loaded.
			p = d.GetPrinter(iP_ID);
			if (p == null) 
			{
				return false;
			}

			if (iStatus != PSVPrinter.iStatusActive) { // setting status of inactive or removed printer is ok
				return true;
			}

			// if we are trying to Enable this printer, check for duplicate active printers
			foreach (PSVPrinter p2 in d.AllPrintDevices)
			{
				// A conflict is another active printer at the same address with a different P_ID.
				// When p uses PJL, no printer ever counts as a conflict.
				if (p2 != p &&                             // not the same printer
					p.Protocol != PSVPrinter.Protocols.PJL &&  // ignore USB printers
					p2.Address == p.Address && p2.P_ID != p.P_ID &&
					p2.Status == PSVPrinter.iStatusActive)
				{
					w("<b><font color=red>" + StringName(DDK.You_have_entered_a_duplicate_printer_address) + "</font></b>");
					w(" <a href=Printer.aspx?P_ID=" + p2.P_ID + "><img border=0 src=icons/netprinter16.gif></a>");  
					return false;
				}
			}
			return true;
		}

		// enable/disable printer
		public bool SavePrinter(PSVPrinter p)
		{
			// BRAVERIA modify the printer's model
			if (OBTAVEL.Common.PsvConfig.Customer == "BRAVERIA")
			{
				// get _name_ from user input
				// hack for BRAVERIA json creation - so they can user their own printer model (optional)
				string _model_ = this.q("_model_");
				string _address_ = this.q("_address_");
				string _name_ = this.q("_name_");
				// A post carrying both _model_ and _address_ overwrites Address, Model and Name in
				// one UPDATE and returns true, skipping the status, community and HTTPS handling.
				// _name_ may be empty and is written as posted. If either _model_ or _address_ is
				// empty, the normal path below runs.
				if (!string.IsNullOrEmpty(_model_) && !string.IsNullOrEmpty(_address_)) {
					int affected = this.pdbx.DotSql.Update.Tbl("Printer")
						.Set.Fld("Address").EQ.Val(_address_).CM
							.Fld("Model").EQ.Val(_model_).CM
							.Fld("Name").EQ.Val(_name_)
						.Where.Fld("P_ID").EQ.Val(p.P_ID).Exec();
					this.w("Set 'Virtual' Address=" + HttpUtility.HtmlEncode(_address_) + " Model=" + HttpUtility.HtmlEncode(_model_) + " Name=" + HttpUtility.HtmlEncode(_name_) + " updated=" + affected + "<p>");
					// The in-memory p changes only when exactly one row was updated.
					if (affected == 1) {
						p.Address = _address_;
						p.Model = _model_;
						p.Name = _name_;
					}
					return true;
				}
			}


			string sStatus = RequestStr("Status");
			int iStatus;

			// Status must parse and be one of the three values the form offers. For example, a
			// posted "5" or "abc" writes the invalid-status message and saves nothing.
			if (!int.TryParse(sStatus, out iStatus) || (iStatus != 0 &&
				iStatus != PSVPrinter.iStatusDeleted && iStatus != PSVPrinter.iStatusInactive))
			{
				w(StringName(DDK.Invalid_Printer_Status));
				return false;
			}

			// Activating a printer that is not already active goes through J.Printer.SavePrinter,
			// which checks other printers at the same address. In this branch the posted Community
			// and useHTTPS values are not saved.
			if (p.Status != iStatus && iStatus == PSVPrinter.iStatusActive) // need to call special function to enable printer
			{ // printer address can be overridden if there are other printers with that address - in this case we get a different p
				using (PsvDatabase psvdb2a = PSVCore.EditionOption.Current.GetPsvDatabase()) {

					int existingP_ID;
					// A nonzero existingP_ID or a Printer_already_exists result counts as a
					// duplicate. The message then links to the existing printer's ID.
					DDK err = J.Printer.SavePrinter(psvdb2a, d, p.Address, p.VarValQCE(3016, false), p.Model, p.SerialNumber,
						p.Protocol,	p.MACaddress, p.Name, p.Location, p.Contact, null, p.P_ID,
						null, false,out p, out existingP_ID);

					if (err == DDK.Printer_already_exists || existingP_ID != 0)
					{
						w("<b><font color=red>" + StringName(DDK.You_have_entered_a_duplicate_printer_address) + "</font></b>");
						w(" <a href=Printer.aspx?P_ID=" + existingP_ID + "><img border=0 src=icons/netprinter16.gif></a>");  
						return false;
					}
				}
	
				return true;
			}
			// we don't try to update the IP address for existing printer because it may conflict with
			// other printers in the database
			string sCommunity = RequestStr("Community");
			string sPwd = RequestStr("Pwd");

			using (PSVDB db = this.NewPSVDB())
			{
				try
				{
					DateTime now = DateTime.Now;
					// The row is matched by the page's iP_ID, and exactly one row must change.
					// Zero or several rows count as failure, and p is left untouched.
					if (1 != db.db.ExecSqlUpdateParams(
						new PsvDatabase.SqlParams("Printer")
							.WhereEq("P_ID", iP_ID)
							.SetEq("Status", iStatus)
							.SetEq("Community", sCommunity)))
					{
						w(StringName(DDK.Error_Updating_Printer));
						return false;
					}

					// The in-memory copy changes only after the database write succeeds, so
					// ShowForm shows the saved values.
					p.Status = iStatus;
					p.Community = sCommunity;

					if (PsvConfig.IsEntEditionEnabled)
					{
						// bq yields a nullable bool, which is passed as is to SaveVarValBoolN
						// under the Use_HTTPS key.
						bool? bUseHTTPS = this.bq("useHTTPS");
						p.SaveVarValBoolN(db.db, (int)DDK.Use_HTTPS, bUseHTTPS, DateTime.Now);
					}

					return true;
				}
				catch (Exception ex)
				{
					// Exceptions become an inline message and a false result, so Page_Load still
					// renders the form.
					w("Error: " + ex.Message);
					return false;
				}
			}
		}

		/// <summary>
		/// A two-step delete. Without ConfirmDelete it shows the printer with Go Back and Confirm
		/// Delete links and returns true, so no form follows. With ConfirmDelete=True it archives
		/// and deletes p inside TryCatch, reloads the in-memory data and returns true. Any other
		/// value writes NOT DELETED and returns false.
		/// </summary>
		private bool DeleteFromDatabase()
		{
			w("<h3>Archive and Delete a Printer from database. No restore.</h3>");
			ShowPrinterInfo(p);
			string confirmDelete = this.q("ConfirmDelete");
			if (string.IsNullOrEmpty(confirmDelete))
			{
				wButtonLink("Go Back", "PrinterEdit.aspx?P_ID=" + p.P_ID);
				wDistance();
				wDistance();
				wButtonLink("Confirm Delete", "PrinterEdit.aspx?mode=DeleteFromDatabase&P_ID=" + p.P_ID + "&ConfirmDelete=True" );
				return true;
			}
			if (confirmDelete == "True")
			{
				this.TryCatch(delegate() {
					OBTAVEL.Common.Data.ArchiveAndDeletePrinters data = 
                    new OBTAVEL.Common.Data.ArchiveAndDeletePrinters(wf); 
                    data.ArchiveAndDeletePrinter(p, this.pdbx);
					this.w("<h3>DELETED!</h3>");
					ReloadPSVData();    // refresh the memory copy
					this.wButtonLink("Printers", "Printers.aspx");
				});
				return true;
			}
			w("<h3>NOT DELETED.</h3>");
			return false;
		}

		private void ShowPrinterInfo(PSVPrinter p)
		{
			// P_ID is the only value left unencoded; every text field is HTML-encoded before it
			// enters the table.
			var vt = new PSVCore.HtmlW().table()
				.trNameValue("ID", p.P_ID)
				.trNameValue("Address", HttpUtility.HtmlEncode(p.Address))
				.trNameValue("Model", HttpUtility.HtmlEncode(p.Model))
				.trNameValue("Serial Number", HttpUtility.HtmlEncode(p.SerialNumber))
				.trNameValue("Name", HttpUtility.HtmlEncode(p.Name))
				.trNameValue("Location", HttpUtility.HtmlEncode(p.Location))._table();
			this.w(vt.ToString() + "<p>");
		}
	}

	/// <summary>
	/// Server.Transfer hands the request to Printers.aspx on the server, so the browser's URL stays
	/// the same.
	/// </summary>
	public class PrinterList : PageBase
	{
		protected void Page_Load(object sender, System.EventArgs e)
		{
			Server.Transfer("Printers.aspx");  
		}
	}

	public class PrinterOnline : PageBase4
	{
		protected void Page_Load(object sender, System.EventArgs e)
		{
			ShowPageHeader(1306);
			// Exceptions from ShowWebLinks go to TryCatch instead of failing the page.
			TryCatch(delegate() {
				ShowWebLinks();
			});
		}

		private void ShowWebLinks()
		{
			// only find out the "model type" if the printer can be found
			string sModel = null;
            int P_ID = this.qi0("P_ID");
            // With P_ID 0 or an unknown printer, sModel stays null.
            if (P_ID != 0)
            {
                PSVPrinter p = d.GetPrinter(P_ID); // look up printer by P_ID
                if (p != null) {
                    sModel = p.Model;
                }
			}

			// files are differentiated by their supplies system ID
            string subfix = PsvConfig.SuppliesID == "18" && PsvConfig.LanguageID == "11" ? "18" :
                PsvConfig.SuppliesID == "18" && PsvConfig.LanguageID == "12" ? "53" :
                PsvConfig.SuppliesID == "18" && PsvConfig.LanguageID == "19" ? "58" :
                PsvConfig.SuppliesID == "18" && PsvConfig.LanguageID == "14" ? "35" :
                PsvConfig.SuppliesID == "11" && PsvConfig.LanguageID == "24" ? "11" :
                PsvConfig.SuppliesID == "11" && PsvConfig.LanguageID == "25" ? "11" :
                PsvConfig.SuppliesID == "11" && PsvConfig.LanguageID == "26" ? "11" :
                PsvConfig.SuppliesID == "0" ? "0"
                : PsvConfig.LanguageID;

            // Looks in the data folder one level above the application's physical path. For
            // example, SuppliesID "18" with LanguageID "12" gives weblinks53.xml, and SuppliesID
            // "11" with "24" gives weblinks11.xml. An unlisted pair uses LanguageID, and a missing
            // file falls back to weblinks0.xml.
            string fileName = Request.PhysicalApplicationPath + "..\\data\\weblinks" + subfix + ".xml";
			if (! System.IO.File.Exists(fileName))
			{
				fileName = Request.PhysicalApplicationPath + "..\\data\\weblinks0.xml";
			}

            System.Xml.XmlDocument xml = new System.Xml.XmlDocument();
            // With no resolver, external DTDs and entities referenced by the file are not fetched.
            xml.XmlResolver = null;
            // If loading fails, weblinks<SuppliesID>.xml is tried instead. If that also fails, the
            // method returns before writing any table.
            try	{ xml.Load(fileName); }
            catch {
                string subfix2 = (PsvConfig.SuppliesID ?? ""); 
                fileName = Request.PhysicalApplicationPath + "..\\data\\weblinks" + subfix2 + ".xml";
                try { xml.Load(fileName); } catch { return; }
                
            }
			w("<p><table border=0 cellpadding=0 cellspacing=0>");
			string sHomePage = "";
			System.Xml.XmlNodeList xnl = null; 
			string sModelType = "";
			// A null sModel passes this test and concatenates as empty, so the query looks for
			// model[@name=''].
			if (sModel != "")
			{
				xnl = xml.SelectNodes("//model[@name='" + sModel + "']");
				if (xnl.Count > 0)
				{
					// Only the first matching model node's modeltype is used.
					sModelType = xnl[0].Attributes["modeltype"].Value ?? "";
				}
			}
			// Select all link nodes:
			xnl = xml.SelectNodes("//link");
			for (int i = 0; i < xnl.Count; i ++)
			{
				// A failure on one node skips only that link.
				try
				{
					System.Xml.XmlNode rowXmlNode = xnl[i];
					System.Xml.XmlElement rowElement = (System.Xml.XmlElement) rowXmlNode; // OK, we need to cast it to XmlElement
					string sHyperLink = rowElement.HasAttribute("url") ? rowElement.GetAttribute("url") : "";
					string sTitle = rowElement.HasAttribute("title") ? rowElement.GetAttribute("title") : "";
					string sDesc = rowElement.HasAttribute("desc") ? rowElement.GetAttribute("desc") : "";
					string sMT = rowElement.HasAttribute("modeltype") ? rowElement.GetAttribute("modeltype") : "";
					// A link is shown when no model type is known, when it has no modeltype, when
					// its modeltype matches, or when it is the HOMEPAGE link. For example, with
					// sModelType "A", links typed "A", untyped links and HOMEPAGE appear, but
					// links typed "B" do not.
					if (sModelType == "" | sMT == "" | sMT == sModelType | sMT == "HOMEPAGE")
					{
						w("<tr><td width=36 rowspan=2 valign=top align=center>");
						w("<a target='_blank' href='" + sHyperLink + "'>");
						w("<img width=16 height=16 src='icons/globe.gif' border=0 alt='"+StringName(DDK.Globe)+"'></a></td>");
						w("<td class=onlineTopic>");
						w("<a target='_blank' title='" + sHyperLink + "' href='" + sHyperLink + "'>" + sTitle + "</a>");
						if ( sMT == "HOMEPAGE" )
						{
							sHomePage = sHyperLink.Replace("http://", "");
						}
						w("</td></tr>");
						w("<tr><td class=onlineDesc><p align=justify>" + sDesc + "<br><br></p></td></tr>");
					}
				}
				catch
				{
				}
			}
			w("</table></ul>");
			if ( sHomePage != null  && sHomePage.Length >=4 && sHomePage.Substring(0,4).ToUpper() == "WWW.")
			{  
				sHomePage = sHomePage.Substring(4);
			}
			if (sHomePage.Length > 1 && sHomePage.Substring(sHomePage.Length -1) == "/")
			{
				sHomePage = sHomePage.Substring(0, sHomePage.Length -1);
			}
			// The trimmed home page fills the domains and sitesearch hidden fields, limiting the
			// Google search to that site. Both fields are empty when no HOMEPAGE link was shown.
			w("<p><FORM method=GET action=\"http://www.google.com/search\" target=\"_blank\"><input type=hidden name=ie value=UTF-8><input type=hidden name=oe value=UTF-8><TABLE bgcolor=\"#FFFFFF\"><tr><td><A HREF=\"http://www.google.com/\"><IMG SRC=\"http://www.google.com/logos/Logo_40wht.gif\" border=\"0\" ALT=\"Google\"></A></td><td><INPUT TYPE=text name=q size=31 maxlength=255 value=\"\"><INPUT type=submit name=btnG VALUE=\"Google Search\"><font size=-1><input type=hidden name=domains value=\"" + sHomePage + "\"><br><input type=hidden name=sitesearch value=\"" + sHomePage + "\">" + sHomePage + "</font></td></tr></TABLE></FORM>");
			w("</body></html>");
		}
	}
}
