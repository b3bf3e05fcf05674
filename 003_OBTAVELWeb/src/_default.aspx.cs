/*
 * Entry page. It makes sure a header cookie exists (defaulting to "Okips") and sets
 * PageBase.headerType from it. It then applies the mode command: demo login, exit from demo
 * restoring the saved user, frames on or off through the COOKIEFRAME cookie, or the PPC flag.
 * Finally it writes a Pocket PC launcher, a demo frameset or a normal frameset, or it redirects to
 * Intro.aspx.
 */
using System;
using OBTAVEL.DataDict;
using PSVCore;
using OBTAVEL.Common;

namespace OBTAVEL.Web{
	public class _default : PageBase4{
		protected void Page_Load(object sender, System.EventArgs e){ 
			string sMode = RequestStr("mode");
			// Only mode=frames in this same request sets this true. The stored COOKIEFRAME state
			// is not read here, so any other non-demo request is redirected.
			bool frames = false; // Default No Frames
            if (Request.Cookies["COOKIEHEADER"] == null)
            {
                System.Web.HttpCookie cookieheader = new System.Web.HttpCookie("COOKIEHEADER");
                cookieheader.Values.Add("header", "Okips");
                // The DateTime.MaxValue expiry keeps the cookie in the browser indefinitely.
                cookieheader.Expires = DateTime.MaxValue;
                Response.Cookies.Add(cookieheader);
                Request.Cookies.Add(cookieheader); // ASP.NET shows a response cookie in the request; Mono does not
            }
			System.Web.HttpCookie CookieFrame = Request.Cookies["COOKIEFRAME"];
			if (CookieFrame == null) // a new browser has none yet (as Frames.aspx makes it)
				CookieFrame = new System.Web.HttpCookie("COOKIEFRAME");
            string theheader = null;
            System.Collections.Specialized.NameValueCollection theCookieheader = null;

			theCookieheader = Request.Cookies["COOKIEHEADER"].Values;
			// Only the exact value "Classic" picks the classic header; anything else, a missing
			// value included, gives "Okips". headerType is set through the type, so one value is
			// shared by all requests.
			theheader = Server.HtmlEncode(theCookieheader["header"]);
			if (theheader == "Classic")
			{
				PageBase.headerType = "Classic";
			}
			else
			{
				PageBase.headerType = "Okips";
			}

            // The connection is used only for the login calls and is disposed after the switch.
            using (PSVDB pdb = NewPSVDB())
            {
			switch (sMode){
				case "demo": // Activate Demo-mode! 
					Session["demomode"] = "true";
					IsDemoMode = true;
					CookieFrame.Values.Set("state","no");
					CookieFrame.Expires = DateTime.MaxValue;
					Response.Cookies.Add(CookieFrame);
					this.bFrames = false;
					frames = false;
					// Save data for later:
					Session["PrevU_ID"]=Session["U_ID"];
					Session["PrevLanguage"]=Session["Language"];
					Session["PrevCustColumns"] = Session["CustColumns"];
					 //Login as demo!
					Engine.SaveLoginData(48, 0, "", pdb);
					break;
				case "exitdemo":
					Session["demomode"] = "";
					IsDemoMode = false;
					// The user saved when demo mode began is logged back in.
					Engine.SaveLoginData(Convert.ToInt32(Microsoft.VisualBasic.Conversion.Val(Session["PrevU_ID"])), Convert.ToInt32(Microsoft.VisualBasic.Conversion.Val(Session["PrevLanguage"])), Convert.ToString(Session["PrevCustColumns"]),pdb);
					break;
				case "frames": // Enable Frames-view
					CookieFrame.Values.Set("state","yes");
					CookieFrame.Expires = DateTime.MaxValue;
					Response.Cookies.Add(CookieFrame);
					frames = true;
					break;
				case "noframes": // Disable Frames-view
					CookieFrame.Values.Set("state","no");
					CookieFrame.Expires = DateTime.MaxValue;
					Response.Cookies.Add(CookieFrame);
					frames = false;
					break;
				case "PPC": // Enable PPC Support
					isPPC = true; 
					break;
				case "noPPC": // Disable PPC Support
                    isPPC = false; 
				    break;
			}
            }

			// PPC output takes precedence over demo mode, which takes precedence over the normal
			// page.
			if (isPPC)
			{
				w("<HTML><script>function PPCwindow() {window.open('Intro.aspx?mode=intro', 'ppc', 'width=240,height=320,scrollbars=yes');}</script>");
				w("<BODY onLoad='javascript:PPCwindow();'><a href='javascript:PPCwindow()'>Pocket PC testing</a></BODY></HTML>");
			}
			else if (IsDemoMode == true)
			{
				w("<html><title>"+BrandAppName+"</title>");
				// The demo case sets frames to false, so entering demo mode always writes the
				// two-row frameset. The three-row one needs mode=frames while demo mode is already
				// on.
				if (frames == true)
				{
					w("<frameset rows=\"40,70,*\" frameborder=\"0\" framespacing=\"0\" border=\"0\">");
					w("<frame name=\"psvdemo\" src=\"demo.aspx\" MARGINHEIGHT=\"0\" MARGINWIDTH=\"0\" SCROLLING=\"NO\" noresize border=\"0\" frameborder=\"0\" framespacing=\"0\"></frame>");
					w("<frame name=\"psvheader\" src=\"Header.aspx?fromdemo=true\" MARGINHEIGHT=\"0\" MARGINWIDTH=\"0\" SCROLLING=\"NO\" noresize border=\"0\" frameborder=\"0\" framespacing=\"0\"></frame>");
					w("<frame name=\"psvmain\" src=\"Frames.aspx?fromdemo=true\" border=\"0\"></frame>");
				}
				else
				{
					w("<frameset rows=\"40,*\" frameborder=\"0\" framespacing=\"0\" border=\"0\">");
					w("<frame name=\"psvdemo\" src=\"demo.aspx\" MARGINHEIGHT=\"0\" MARGINWIDTH=\"0\" SCROLLING=\"NO\" noresize border=\"0\" frameborder=\"0\" framespacing=\"0\"></frame>");
					w("<frame name=\"psvframe\" src=\"Intro.aspx?fromdemo=true\" border=\"0\"></frame>");
				}
				w("</frameset></html>");
			}
			else // No Demo
			{
				if (frames == true)
				{
                    w("<html><title>"+BrandAppName+"</title>");
						string sRows;
						// An unset header type falls back to "Okips".
						if (PageBase.headerType == "" || PageBase.headerType == null)
						{
							PageBase.headerType = "Okips";
						}
						
						// The Okips header gets a 105-pixel row, and the classic header gets a
						// 70-pixel row.
						if (PageBase.headerType == "Okips")
						{
							sRows = "105,*";
						}
						else
						{
							sRows = "70,*";
						}
						w("<frameset rows=\""+sRows+"\" frameborder=\"0\" framespacing=\"0\" border=\"0\">");
						w("<frame name=\"psvheader\" src=\"Header.aspx\" MARGINHEIGHT=\"0\" MARGINWIDTH=\"0\" SCROLLING=\"NO\" noresize border=\"0\" frameborder=\"0\" framespacing=\"0\"></frame>");
						w("<frame name=\"psvmain\" src=\"Frames.aspx\" border=\"0\"></frame>");
						w("</frameset></html>");
				}
				else
					Response.Redirect("Intro.aspx");
			}
		} // page_load()
	} // page class
} //namespace
