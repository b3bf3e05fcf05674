/*
 * Emits an HTML page whose inline script either sends the browser to an SWF document when
 * FlashMode is true, or writes a fallback message with a download link into the page. The message
 * text comes from GetString and StringName, which take numeric ids, and is escaped for a
 * JavaScript string literal before it is embedded.
 */
using System;
using System.Runtime;
using OBTAVEL;

namespace OBTAVEL.Web
{
    public partial class ShowDemo : PageBase
    {

        #region Web Form Designer generated code
        override protected void OnInit(EventArgs e)
        {
            InitializeComponent();
            base.OnInit(e);
        }

        private void InitializeComponent()
        {
        }
        #endregion

        protected void Page_Load(object sender, System.EventArgs e)
        {
            string smsg = null;
            string downlink = null;
            string smsg1 = null;
            string smsg2 = null;

            // GetString fills both ref strings; they start as null, and C# concatenation treats a
            // null as empty text in the message below.
            GetString(1462, ref smsg1, ref smsg2);
            downlink = "http://www.macromedia.com/shockwave/download/index.cgi?P1_Prod_Version=ShockwaveFlash";
            // This HTML is placed inside a single-quoted JavaScript string, so backslashes and
            // single quotes are escaped before it is written.
            smsg = "<P><Font color=\"red\"> " + smsg1 + "</Font></P><table align=center><tr><td>" + smsg2 + " <A target=\"_blank\" href=\"" + downlink + "\">" + StringName(1160) + "</A></td></tr></table>";
            // Backslashes are doubled first so the backslashes added before quotes are not doubled
            // again; for example it's becomes it\'s.
            smsg = smsg.Replace("\\", "\\\\").Replace("'", "\\'");
            w("<HTML><HEAD><link rel='stylesheet' type='text/css' href='css/textstyle.css'>");
            // FlashMode is not declared in this block; it has to come from the script loaded just
            // before, so the two tags must keep this order.
            w("<SCRIPT language=JavaScript src='javascript/detectFlashPlayer.js'></Script> " + System.Environment.NewLine +
            "<SCRIPT language=JavaScript>" + System.Environment.NewLine +
            "if ( FlashMode ) {" + System.Environment.NewLine +
            "   window.location.href=\"docs/Printers.swf\" " + System.Environment.NewLine +
            "} else {" + System.Environment.NewLine +
            "   document.write('" + smsg + "');" + System.Environment.NewLine +
            "}" + System.Environment.NewLine +
            "</SCRIPT>");
            w("</HEAD><body bgcolor='white'>");
            w("</body></HTML>");
        }
    }
}
