/*
 * Builds the top-level frameset page with three frames: a menu frame, a list frame that loads
 * intro.aspx, and a help frame. The request and the feature setting decide which frames are
 * visible.
 */
namespace OBTAVEL.Web {
	using System;
	using System.Web;
	using System.Web.SessionState;

	public class Frames : PageBase {
		protected string strTargetPage;
		protected string strFromDemo = "";

		private void InitializeComponent() {
		}
		override protected void OnInit(EventArgs e) {
			base.OnInit(e);
			InitializeComponent();
		}

		protected void Page_Load(object sender, System.EventArgs e) {
			string features = "";
			string framesets = null;
			// A request with mode=setframes stores a COOKIEFRAME cookie with state=yes that never
			// expires, reusing the incoming cookie if there is one.
			if ("setframes" == RequestStr("mode")) {
				HttpCookie cky = Request.Cookies["COOKIEFRAME"];
				if (cky == null)
					cky = new HttpCookie("COOKIEFRAME");
				cky.Values.Set("state", "yes");
				cky.Expires = DateTime.MaxValue;
				Response.Cookies.Add(cky);
			}
			if (sFeatures != null)
				features = sFeatures;

			// The demo flag takes precedence over the feature setting. Column widths apply to
			// menu, list and help in that order, so "0,*,30%" hides the menu and gives help 30%.
			if (Request["fromdemo"] != null && Request["fromdemo"].ToString() == "true") {
				strTargetPage = "menu.aspx?menu=printers";
				framesets = "0,*,30%";
				strFromDemo = "?fromdemo=true";
			}
			else if (features == "" || features == "easy") {
				strTargetPage = "empty.htm";
				framesets = "0,*,30%";
			}
			else {
				strTargetPage = "menu.aspx?menu=printers";
				// Any other feature value shows the menu at 16% and hides the help frame.
				framesets = "16%,*,0";
			}

			w("<html><frameset name=frameset1 id=frameset1 cols=" + framesets + ">" + @"<frame name=psvmenu src='" + strTargetPage + @"' BORDERCOLOR=#CCCCCC MARGINHEIGHT=0 MARGINWIDTH=0 FRAMEBORDER=no BORDER=0 scrolling=no> <frame name=list src='intro.aspx " + strFromDemo + @"' BORDERCOLOR=#CCCCCC><frame name=psvhelp src='Help2.aspx?file=help&popUp=false&hid=Root' BORDERCOLOR=#CCCCCC></frameset></html>");
		}
	}
}
