/*
 * Shows an introduction to the SOAP interface: Page_Load passes PsvPage the string id 2895 and a
 * delegate that writes localized text, an image, a link to psv.asmx and an iframe showing
 * psv.asmx.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using OBTAVEL.Common;


namespace OBTAVEL.Web
{
	public class WebServices : OBTAVEL.Web.PageBase4
	{

		protected void Page_Load(object sender, System.EventArgs e)
		{
			PsvPage(2895, delegate(OBTAVEL.Common.PSVDB DB)
            {
                w("<ul><table><tr><td align=center>");
                w("<p>" + s("Integrate_With_PSV_Data_Msg") );
                w("<p>" + s("Benefit_of_PSV_Web_Service_Msg"));
                w("<p><img border='0' src='img/WebServices.gif' >");
                w("<p><b><a href='psv.asmx' target='_blank'>" + s("PSV_SOAP_Interface") + "</a></b>");     
                w("</td></tr></table></ul>");
                w("<iframe width=97% height=400 src=psv.asmx></iframe>");
            });
		}
	}
}
