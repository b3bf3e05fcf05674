using System.Web;
#if ASP
using System.Web.UI.WebControls;
#else
using System.Web.Services;
#endif

namespace PSVCore.Reporting
{    
    public class WebBase
    {
        protected string q(string sName)
        {
            if (HttpContext.Current.Request[sName] == null)
                return "";
            return HttpContext.Current.Request[sName].ToString();
        }

        protected string qn(string sName)
        {
            if (HttpContext.Current.Request[sName] == null)
                return null;
            return HttpContext.Current.Request[sName].ToString();
        }

        protected int qi(string sName)
        {
            return int.Parse(q(sName));
        }

        protected string q(string sName, string sDefault)
        {
            if (HttpContext.Current.Request[sName] == null)
                return sDefault;
            return HttpContext.Current.Request[sName].ToString();
        }

        protected int? qin(string sName)
        {
            string s=q(sName);
            int iTmp;
            if(!string.IsNullOrEmpty(s) && int.TryParse(s, out iTmp))
                return iTmp;
            return null;
        }

        protected bool qb(string sName)
        {
            string s = q(sName);
            return !string.IsNullOrEmpty(s);
        }

        protected void w(string s) { HttpContext.Current.Response.Write(s); } 
        protected void wFlush(string s) { HttpContext.Current.Response.Write(s); HttpContext.Current.Response.Flush(); }   
        protected void wTh(string s) { w("<th>" + s + "</th>"); }   
       protected void wTrHeader() { w("<tr bgcolor=#e0e0e0>"); }       
       protected void wTrForm() { w("<tr valign=top class='opscolor'>"); }      
       protected void wTrCenter() { w("<tr bgcolor=white align=center>"); }
       protected void wTrRight() { w("<tr bgcolor=white align=right>"); }      
       protected void wTr() { w("<tr bgcolor=white>"); }
        public void wInputHidden(string name, string value) { w("<input type=\"hidden\" name=\""+ name + "\" value=\"" + HttpContext.Current.Server.HtmlEncode(value) + "\">");}  
        protected void wInputRadio(string name, string value, string selected, string title)
        {
            w("<input type=radio name='" + name + "' value='" + value + "'");
            if(value==selected)
                w(" checked");
            w(">" + title);
        }
    }
}
