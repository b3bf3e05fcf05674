/*
 * Returns HTML and JavaScript snippets as strings: a countdown that resubmits a form, and a button
 * that toggles a hidden div.
 */
using System;

namespace PSVCore
{
    public class JavaScriptUtil
    {
        /// <summary>
        /// The countdown input starts at seconds+1 and drops by one each second. Example: 10 starts
        /// at 11, reaches 0 after eleven ticks, and the next tick submits the form named formName,
        /// about 11 seconds in. The markup must sit inside that form so that
        /// document.formName.RefreshIn resolves.
        /// </summary>
        public static string RefreshPageScript(string formName, int iRefreshTimeoutSeconds) 
        {                        
            return DateTime.Now + " | Refresh in:<input name='RefreshIn' value='" + (iRefreshTimeoutSeconds+1)
                                 + "' size='1'><td>seconds.</td><script>function RefreshStatusNow(){try{document."
                                 + formName + ".submit();}catch(e){}};var refreshTimer;function RefreshStatusTimer(){ try"
                                 + "{  var refreshCount = document." + formName + ".RefreshIn.value;  if (refreshCount <= 0) { RefreshStatusNow(); }  else { document." + formName + ".RefreshIn.value = refreshCount-1;"
                                 + "          refreshTimer=setTimeout(\"RefreshStatusTimer()\",1000); }}catch(e){};};RefreshStatusTimer();</script>";                 
        }

        public static string ShowHide()
        {
            return "function ShowHide(id){var x=document.getElementById(id);if(x.style.display=='block'){"
                   + "x.style.display='none';}else{x.style.display='block';};}";
        }

        public static string Script(string s) 
        {
         
            return "<script>" + s + "</script>";
        }

        /// <summary>
        /// Returns null when id or text is empty. Otherwise it emits the ShowHide function, the
        /// button and a div that starts hidden, so the first click shows the div.
        /// </summary>
        public static string ShowHideButtonText(string title, string id, string text)
        {
            if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(text))
            {
                return null;
            }
            return Script(ShowHide()) + ShowHideButton(title, id) +
                   "<div id='" + id + "' style='display:none'>" + text + "</div>";
                    
            
        }

        public static string ShowHideButton(string title, string divId)
        {            
            return "<input type=button class=menubutton onclick='javascript:ShowHide(\"" + divId + "\");' value='" + title + "' title='Show/Hide'/>";
        }

        

        /// <summary>
        /// Expects a form named form1 in the page.
        /// </summary>
        public static string SetTarget()
        {
            return "function setTarget(strTarget){document.form1.target=strTarget;}";
            
        }
        
        
    }
}
