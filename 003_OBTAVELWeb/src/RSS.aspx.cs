/*
 * Builds a fixed RSS 2.0 feed as an XmlDocument on each load and passes its serialized markup to w
 * with a text/xml content type. Page_Load creates the document and stores it in the xd field,
 * which addxe and addxeval both use to create new elements, so those helpers only work after
 * Page_Load has set xd. All channel, image and item values are literal strings.
 */
using System;
using System.ComponentModel;
using System.Data.SqlClient;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using PSVCore;
using OBTAVEL;
using OBTAVEL.Common;
using System.Xml;

namespace OBTAVEL.Web
{
    public partial class RSS : PageBase
    {
        /// <summary>
        /// Shared by the two helpers below; it is null until Page_Load assigns it, and a new
        /// document replaces it on every load.
        /// </summary>
        XmlDocument xd;

        #region Web Form Designer generated code
        override protected void OnInit(EventArgs e)
        {
            //
            // CODEGEN: This call is required by the ASP.NET Web Form Designer.
            //
            InitializeComponent();
            base.OnInit(e);
        }

        /// <summary>
        ///		Required method for Designer support - do not modify
        ///		the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
        }
        #endregion

        /// <summary>
        /// Creates an element owned by xd, appends it as the last child of xe and returns it so
        /// further children can be nested under it.
        /// </summary>
        XmlElement addxe(XmlElement xe, string sName)
        {
            XmlElement xearg1 = xd.CreateElement(sName);
            xe.AppendChild(xearg1);
            return xearg1;
        }
        /// <summary>
        /// Leaf version of addxe: sets text content and returns nothing; InnerText escapes markup
        /// characters on output, so the &amp; in an item link is written as &amp;amp;.
        /// </summary>
        void addxeval(XmlElement xe, string sName, string sValue)
        {
            XmlElement xearg1 = xd.CreateElement(sName);
            xearg1.InnerText = sValue;
            xe.AppendChild(xearg1);
        }
        protected void Page_Load(object sender, System.EventArgs e)
        {
            xd = new XmlDocument();
            // Parsing a bare root gives DocumentElement the rss element that the channel is
            // appended under.
            xd.LoadXml("<rss version=\"2.0\"/>");

            XmlElement xchannel = addxe(xd.DocumentElement, "channel");

            addxeval(xchannel, "title", "TechNet Events");
            addxeval(xchannel, "link", "http://www.technetevents.com/");
            addxeval(xchannel, "description", "Learn about the free TechNet Events happening around the country that provide an opportunity to brush up on the new tools and advanced technologies needed to take your skills to the next level.");
            addxeval(xchannel, "language", "en-us");
            addxeval(xchannel, "lastBuildDate", "Wed, 21 Sep 2005 19:48:35 GMT");

            // Image and items are children of the channel element.
            XmlElement ximage = addxe(xchannel, "image");

            addxeval(ximage, "url", "http://www.technetevents.com/images/banner.gif");
            addxeval(ximage, "title", "TechNet Events");
            addxeval(ximage, "link", "http://www.technetevents.com");

            // Appends two identical item elements after image, in document order.
            for (int iitem = 0; iitem < 2; iitem++)
            {
                XmlElement xitem = addxe(xchannel, "item");

                addxeval(xitem, "title", "Portland, OR 09/22/2005");
                addxeval(xitem, "link", "http://msevents.microsoft.com/cui/EventDetail.aspx?culture=en-US&EventID=1032277441");
                addxeval(xitem, "description", "Get the scoop on all the free TechNet Events in your local area. These lively sessions...");
            }

            // Set before the markup is passed to w.
            Response.ContentType = "text/xml";
            w(xd.OuterXml);
        }
    }
}
