using System.Web;

namespace PSVCore.Web
{
    /// <summary>
    /// A progress bar for pages that stream their output: InitProgressBar writes the bar (its end
    /// at max), each UpdateProgressBar a script that moves it to count and shows a message.
    /// </summary>
    public class DhtmlProgressBar
    {
        public static string InitProgressBar(string title, int max)
        {
            return "<div class='progressBar'><b>" + HttpUtility.HtmlEncode(title) + "</b>"
                + "<div style='width:300px;border:1px solid #888;height:14px'>"
                + "<div id='pbFill' style='width:0;height:14px;background:#4a7'></div></div>"
                + "<div id='pbMsg'></div></div>\r\n"
                + "<script type='text/javascript'>var pbMax=" + (max > 0 ? max : 1) + ";"
                + "function pbUpdate(n,msg){document.getElementById('pbFill').style.width=Math.min(300,Math.round(300*n/pbMax))+'px';"
                + "document.getElementById('pbMsg').innerHTML=msg;}</script>\r\n";
        }

        public static string UpdateProgressBar(int count, string msg)
        {
            return "<script type='text/javascript'>pbUpdate(" + count + ",'"
                + HttpUtility.JavaScriptStringEncode(msg) + "');</script>\r\n";
        }
    }
}
