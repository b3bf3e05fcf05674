using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using OBTAVEL.Common;
using PSVCore;

namespace OBTAVEL.Web
{
    public class About : PageBase4
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            ModeNlite(RequestStr("mode"));

            ShowPageHeader(DDK.About);
            String sExtraTitle = "";
            // The nLite suffix wins over Enterprise, so at most one edition label appears.
            if (bLite) {
                sExtraTitle = " nLite Edition";
            } else if (PsvConfig.IsEntEditionEnabled) {
                sExtraTitle = " Enterprise Edition";
            } 

            // The customer line is appended to the edition suffix, so with nLite and a customer
            // set the title ends with " nLite Edition<p>Customer: " followed by the name.
            if (!string.IsNullOrEmpty(PsvConfig.Customer)) {
                sExtraTitle += "<p>Customer: " + PsvConfig.Customer;
            }

            w("<img src='img/printers/PX723_MFP_FINISHER.gif' align='right' alt=''>");
            w("<table border=\"0\" width=\"100%\"><tr><td valign='top'><p><br><font color='red'><b>" + BrandAppName +"</b></font><br>Network Printers Management Program<p>Version: " +
               PsvConfig.Version + sExtraTitle);

            // The nLite explanation and its three-item Ez, Standard and Enterprise list appear
            // only in lite mode.
            if (bLite) {
                w("<font color=navy>");
                w("<p><b>PrintSuperVision nLite</b> " + StringName(DDK.Services4));
                w("<br>" + StringName(DDK.Services5));
                w("<br>" + StringName(DDK.Services6));
                w("<p>" + StringName(DDK.Services10));
                w("<br>" + StringName(DDK.Services8) + ":");
                w("<li><b>Ez</b> - " + StringName(DDK.Services14));
                w("<li><b>Standard</b> - " + StringName(DDK.Services12));
                w("<li><b>Enterprise</b> - " + StringName(DDK.Services13));
                w("</font>");
            }

            w("<p><font size='-2'>" + StringName(DDK.Services9) + ":<BR CLEAR=\"all\"><BR CLEAR=\"all\">");
            if (Brand == 27) {
                w("Copyright " + COPYRIGHT + " Melrovik Inc. and its suppliers., All Rights Reserved.<BR CLEAR=\"all\">");
            } else
                if (Brand == 21) {
                    w("Copyright " + COPYRIGHT + " Brightvale Imaging Inc. and its suppliers., All Rights Reserved.<BR CLEAR=\"all\">");
                } else
                    if (Brand == 17) {
                        w("Copyright " + COPYRIGHT + " Ixvivo Corporation and its suppliers., All Rights Reserved.<BR>");
                    } else {
                        w("This software system has been developed by Velrotro Data Americas, Inc. <br>");
                    }
            w ("<BR CLEAR=\"all\"></font><p></p></td><td align='middle'>");
            w("</td></tr></table><hr color='navy' size='1'>");

            if (Brand == 27) {
                w("Copyright (C) " + COPYRIGHT + " Melrovik Inc. and its suppliers.");
            } else
                if (Brand == 21) {
                    w("Copyright (C) Brightvale Imaging Inc. and its suppliers.");
                } else
                    if (Brand == 17) {
                        w("Copyright (C) " + COPYRIGHT + " IXVIVO Corporation and its suppliers.");
                    } else {
                        w("© " + COPYRIGHT + ", <A href=\"http://www.velrotro.example\" target=\"_blank\">Velrotro Data Corporation</A>");
                    }

            w("</body></HTML>");
        }
    }
}
