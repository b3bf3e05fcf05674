/*
 * Page that only renders the shared application header through the base class's DisplayHeader.
 */
namespace OBTAVEL.Web {
	using System;
	using System.Web;
	using System.Web.SessionState;

	public class Header : PageBase {
		private void InitializeComponent() {
		}
		override protected void OnInit(EventArgs e) {
			base.OnInit(e);
			InitializeComponent();
		}

		protected void Page_Load(object sender, System.EventArgs e) {
			DisplayHeader();
		}
	}
}
