namespace OBTAVEL.Web {
	using System;

	/// <summary>
	///    DDHelp provides help description for Data Dictionary items.
	/// </summary>
	public class DDHelp : PageBase {
		override protected void OnInit(EventArgs e) {
			//
			// CODEGEN: This call is required by the ASP.NET Web Form Designer.
			//
			base.OnInit(e);
			InitializeComponent();
		}
		
		/// <summary>
		///    Required method for Designer support - do not modify
		///    the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent() {
		}

		protected void Page_Load(System.Object sender, System.EventArgs e) {
		}
	}
}
