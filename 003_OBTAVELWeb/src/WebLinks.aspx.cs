/*
 * Edits an XML list of supply product links, stored as item elements with id, Product_Name, URL,
 * img and Product_Code attributes. When info\supplies.xml is missing, Page_Load first copies a
 * seed file into it from the data folder, then loads it into xmlDoc and runs the action named by
 * mode. The save, delete, updateimg and updateid modes change the document, write it back to
 * filename and reset mode to "", so the same request goes on to the listing, ten items per table.
 * Mode "form" writes the add or edit form, which posts back with mode save. ValidateUserInput
 * gates saves, and the HTTP helpers probe or fetch remote files.
 */
using System;
using System.IO;
using System.Xml;
using System.Net;
using System.ComponentModel;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using OBTAVEL.Common;

namespace OBTAVEL.Web
{
	public class WebLinks : PageBase4
	{

		/// <summary>
		/// Full path of the XML file, set in Page_Load and used by every Save.
		/// </summary>
		private string filename;
		/// <summary>
		/// Holds the loaded file for the whole request; every mode edits this one instance and
		/// saves it back to filename.
		/// </summary>
		private XmlDocument xmlDoc = new XmlDocument();

		#region Web Form Designer generated code
		override protected void OnInit(EventArgs e)
		{
			base.OnInit(e);
			//
			// CODEGEN: This call is required by the ASP.NET Web Form Designer.
			//
			InitializeComponent();
		}
		
		/// <summary>
		///		Required method for Designer support - do not modify
		///		the contents of this method with the code editor.
		/// </summary>
		[System.Diagnostics.DebuggerStepThrough]
		private void InitializeComponent()
		{    
		}
		#endregion

		protected void Page_Load(object sender, System.EventArgs e)
		{		
			string mode = null;
			string file = null;
			mode = RequestStr("mode");
			file = RequestStr("file");
			// The requested file value is replaced by "supplies", so the page always works on
			// info\supplies.xml and every link it writes carries file=supplies.
			file = "supplies";
			
			w("<HTML><HEAD><link rel='stylesheet' type='text/css' href='css/textstyle.css'>");
			w("</HEAD><body bgcolor='white'>");
			string strIcon = null; 
			string strTitle = null; 
			string strSubTitle = null;
			string strHeader = null;

			GetString1(1883, 9, ref strIcon, ref strHeader);   //supply purchase product
			GetString(1884, ref strTitle, ref strHeader);    //edit top search items
			GetString(1883, ref strSubTitle, ref strHeader);
			CreatePageHeader(strIcon.Replace("icons/", ""), strTitle + " > " + strSubTitle, "help", "suppliesOnlineEdit", true);
			w("<span class='pageTopic'>" + strHeader + "</span><p>");

			w("<p>" + StringName(2554));    //This page allows you to edit the product infomation links for supply purchasing.
			w("<br>" + StringName(2555));    //Entering an ID, enables you to find the corresponding top item data when finding supplies to purchase for a device on the Supply Purchase page.
			filename = "info\\" + file + ".xml";
			filename = Request.PhysicalApplicationPath + filename;
			// The seed is copied only when the working copy is missing, and all later edits go to
			// the copy. Brand 17 copies supplies17.xml; other brands copy the file named by
			// PsvConfig.SuppliesID, and only that branch creates the info folder first.
			if (!File.Exists(filename))
			{
				if (Brand == 17)
				{
					File.Copy(Request.PhysicalApplicationPath + "..\\data\\supplies17.xml", filename);
				}
				else
				{
                    string filefolder = Request.PhysicalApplicationPath + "info";
                    if (!Directory.Exists(filefolder))
                    {
                        Directory.CreateDirectory(filefolder);
                    }
					string sourcefile = Request.PhysicalApplicationPath + "..\\data\\supplies" + OBTAVEL.Common.PsvConfig.SuppliesID + ".xml";
					File.Copy(sourcefile, filename);
				}
			}
			try
			{
				// With no resolver, Load does not fetch external DTDs or entities that the file
				// refers to.
				xmlDoc.XmlResolver = null;
				xmlDoc.Load(filename);
			}
			catch
			{ 
				// A file that cannot be loaded or parsed ends the request with this message.
				w("<font color='red'>Error: can not load file: " + filename + "</font>");
				Response.End();
				return;
			}

			string id = null;
			string title = null;
			string URL = null;
			string Product_Code = null;

			string img = null;
			string queryString = null;
			string sResult = null;
			XmlElement itemElem = null;
			XmlNodeList itemList = null;

			int itemNum = 0;
			int i = 0;
			int maxid = 0;

			if (mode == "save")
			{
				id = RequestStr("id");
				// An empty id means a new item, whose id is one above the largest numeric id
				// found.
				if (id == "")
				{
					maxid = 0;
					itemList = xmlDoc.SelectNodes("//item");
					itemNum = itemList.Count;
					for (i = 0; i < itemNum; i++)
					{
						itemElem = (System.Xml.XmlElement)itemList[i];
						id = itemElem.GetAttribute("id") ?? "";
						// Val reads the leading number of each id and gives 0 for non-numeric
						// text, so ids "3", "7" and "x" give maxid 7 and a new id of "8".
						if (Microsoft.VisualBasic.Conversion.Val(id) > maxid)
						{
							maxid = Convert.ToInt32(Microsoft.VisualBasic.Conversion.Val(id));
						}
					}
					id = Convert.ToString(maxid + 1);
					itemElem = xmlDoc.CreateElement("item");
					itemElem.SetAttribute("id", id);
					// The new element is appended to the root in memory only; it reaches the file
					// only if validation passes and Save runs.
					xmlDoc.DocumentElement.AppendChild(itemElem);
				}
				else
				{
					// An existing item is found by exact match on its id attribute, and an unknown
					// id ends the page with an error.
					queryString = "//item[@id='" + id + "']";
					itemElem = (XmlElement)xmlDoc.SelectSingleNode(queryString);
					if (itemElem == null)
					{
						w("Error. Wrong id.");
						return;
					}
				}

				URL = RequestStr("sURL");
				title = RequestStr("title");
				img = RequestStr("img");
				Product_Code = RequestStr("code");
				// On failure, mode becomes "form". A new item's form is refilled from the posted
				// values still held in URL, title, img and Product_Code. An existing item's form
				// is reloaded from its attributes, which were not changed.
				if (!ValidateUserInput())
				{
					mode = "form";
				}
				else
				{
					itemElem.SetAttribute("URL", URL);
					itemElem.SetAttribute("Product_Name", title);
					itemElem.SetAttribute("img", img);
					itemElem.SetAttribute("Product_Code", Product_Code);
					xmlDoc.Save(filename);
					mode = "";		//drop through to print all
				}
			}
			else if (mode == "delete")
			{
				id = RequestStr("id");
				if (id == "")
				{
					w("Error. No id.");
					return;
				}
				queryString = "//item[@id='" + id + "']";
				itemElem = (XmlElement)xmlDoc.SelectSingleNode(queryString);
				if (itemElem == null)
				{
					w("Error. Wrong id.");
					return;
				}
				// The item is detached from the root and the whole document is written back.
				xmlDoc.DocumentElement.RemoveChild(itemElem);
				xmlDoc.Save(filename);
				mode = "";		//drop through to print all
			}
			else if (mode == "updateimg")
			{
				// Rechecks every item. In Product_Name, "/9" is replaced by "/C9", which stays
				// stable on reruns because "/C9" contains no "/9". img is set to the first of the
				// .gif and .jpg addresses built from Product_Code that HTTPdownloadTest can fetch,
				// or to "" when neither can be fetched.
				itemList = xmlDoc.SelectNodes("//item");
				itemNum = itemList.Count;
				for (i = 0; i < itemNum; i++)
				{
					itemElem = (System.Xml.XmlElement)itemList[i];
					Product_Code = itemElem.GetAttribute("Product_Code") ?? "";
					title = itemElem.GetAttribute("Product_Name") ?? "";
					title = title.Replace("/9", "/C9");
					img = "http://esales.example/Images/Catalog/ProductImages/" + Product_Code + ".gif";
					if (!HTTPdownloadTest(img))
					{
						img = "http://esales.example/Images/Catalog/ProductImages/" + Product_Code + ".jpg";
						if (!HTTPdownloadTest(img))
						{
							img = "";
						}
					}
					itemElem.SetAttribute("img", img);
					itemElem.SetAttribute("Product_Name", title);
				}
				xmlDoc.Save(filename);
				mode = "";
			}
			else if (mode == "updateid")
			{
				// Two passes: the first finds the largest numeric id, and the second numbers items
				// without an id upward from it in document order. With maxid 7, two blank items
				// get 8 and 9.
				itemList = xmlDoc.SelectNodes("//item");
				maxid = 0;
				itemNum = itemList.Count;
				for (i = 0; i < itemNum; i++)
				{
					itemElem = (System.Xml.XmlElement)itemList[i];
					id = itemElem.GetAttribute("id") ?? "";
					if (Microsoft.VisualBasic.Conversion.Val(id) > maxid)
					{
						maxid = Convert.ToInt32(Microsoft.VisualBasic.Conversion.Val(id));
					}
				}
				itemNum = itemList.Count;
				for (i = 0; i < itemNum; i++)
				{
					itemElem = (System.Xml.XmlElement)itemList[i];
					id = itemElem.GetAttribute("id") ?? "";
					if (id == "")
					{
						maxid = maxid + 1;
						itemElem.SetAttribute("id", Convert.ToString(maxid));
					}
				}
				xmlDoc.Save(filename);
				mode = "";
			}
			// Reached directly or after a successful change, since those modes set mode to ""; any
			// other mode value writes neither a list nor a form.
			if (mode == "")
			{
				itemList = xmlDoc.SelectNodes("//item");
				itemNum = itemList.Count;
				for (i = 0; i < itemNum; i++)
				{
					// Every tenth item starts a new table with its own two header rows, so items
					// 0, 10 and 20 each open one. From the second table on, the previous one is
					// closed and the response flushed, so a long list arrives in chunks.
					if (i % 10 == 0) 
					{
						if (i > 0) 
						{
							w("</table><p>");
							Response.Flush();
						}
						w("<table border=1 cellpadding=2 cellspacing=0 bordercolor='silver' style='border-collapse: collapse;' width='95%'>");
						w("<tr width='5%' bgcolor='#f0f0f0'><td>" + StringName(713) + "</td>");   //edit
						w("<td width='70%' colspan='2'>" + StringName(2556) + "</td>");   //Product name
						w("<td width='25%' rowspan='2'>" + StringName(2557) + "</td></tr>");   //Image
						w("<tr align='center' bgcolor='#f0f0f0'><td><font size='-2'>" + StringName(2558) + "</font></td>");    //ID
						w("<td align='left'><font size='-2'>" + StringName(1390) + "</font></td>");   //Part No.
						w("<td align='left'><font size='-2'></font></td>");
					}
					//set the variables
					itemElem = (System.Xml.XmlElement)itemList[i];
					id = itemElem.GetAttribute("id") ?? "";
					title = itemElem.GetAttribute("Product_Name") ?? "";
					URL = itemElem.GetAttribute("URL") ?? "";
					Product_Code = itemElem.GetAttribute("Product_Code") ?? "";
					img = itemElem.GetAttribute("img") ?? "";
					if (img != "") 
					{
						if (img.Length < 7 || img.Substring(0, 7).ToLower() != "http://") 
						{
							img = "img/supplies/" + img;
						}
					}
					sResult = "";
					//These colors are a bug fix because of _column enabled...setting directly
					w("<tr bgcolor='white'><td align='center'><a href='WebLinks.aspx?file=" + file + "&mode=form&id=" + HttpUtility.HtmlEncode(HttpUtility.UrlEncode(id)) + "'><img width='16' height='16' src='icons/globe.gif' border='0' alt='Edit'></a></td>");
					w("<td colspan='2' bgcolor='white'>");
					if (URL != "") 
					{
						w("<a target='_blank' href='" + HttpUtility.HtmlEncode(URL) + "'>");
					}
					w(HttpUtility.HtmlEncode(title));
					if (URL != "") 
					{
						w("</a>");
					}
					w("</td><td rowspan='2' align='center'>");
					if (img != "") 
					{
						w("<img height='70' alt='' src='" + HttpUtility.HtmlEncode(img) + "'>");   // height='70' 
					}
					w("");
					w("<tr align='center' bgcolor='white'><td><font size='-2'>" + HttpUtility.HtmlEncode(id) + "</font></td>");  //26
					w("<td width='15%'><font size='-2'>" + HttpUtility.HtmlEncode(Product_Code) + "</font></td>");   //27
					w("<td><font size='-2'>" + sResult + "</font></td>");
				}
				w("</table><p>");
				// The add link opens the form without an id, which the save branch treats as a new
				// item.
				w("<a href='WebLinks.aspx?file=" + file + "&mode=form'><img width='16' height='16' src='icons/globe.gif' border='0' alt='" + StringName(824) + "' align='left'><b>" + StringName(2631) + "</b></a>");//Add A New Record Click
			}
			
			//add or edit form
			else if (mode == "form") 
			{
				id = RequestStr("id");
				// With an id, the fields are filled from that item; without one, they keep
				// whatever the locals already hold.
				if (id != "")
				{
					queryString = "//item[@id='" + id + "']";
					itemElem = (XmlElement)xmlDoc.SelectSingleNode(queryString);
					if (itemElem == null)
					{
						w("Error: no id?");
						return;
					}
					URL = itemElem.GetAttribute("URL") ?? "";
					title = itemElem.GetAttribute("Product_Name") ?? "";
					img = itemElem.GetAttribute("img") ?? "";
					Product_Code = itemElem.GetAttribute("Product_Code") ?? "";
				}
				w("<form action='WebLinks.aspx' method='post'>");
				// The hidden mode and id fields send the post into the save branch, with an empty
				// id for a new item.
				w("<input type='hidden' name='mode' value='save'>");
				w("<input type='hidden' name='id' value='" + HttpUtility.HtmlEncode(id) + "'>");
				w("<table>");
				w("<tr valign='top'><td>" + StringName(PSVCore.DDK.Id) + ":</td><td>" + HttpUtility.HtmlEncode(id) + "</td></tr>");   // ID
    w("<tr valign='top'><td>" + StringName(PSVCore.DDK.Name) + ":</td><td><input size='100' name='title' value='" + HttpUtility.HtmlEncode(title) + "'></td></tr>");   //Name
				w("<tr valign='top'><td>" + StringName(PSVCore.DDK.URL) + ":</td><td><input size='100' name='sURL' value='" + HttpUtility.HtmlEncode(URL) + "'></td></tr>");   //Product Link
				w("<tr valign='top'><td>" + StringName(PSVCore.DDK.Picture) + ":</td><td><input size='100' name='img' value='" + HttpUtility.HtmlEncode(img) + "'></td></tr>");   //Image URL
				w("<tr valign='top'><td>" + StringName(PSVCore.DDK.Code) + ":</td><td><input size='20' name='code' value='" + HttpUtility.HtmlEncode(Product_Code) + "'></td></tr>");  //Part No.
				w("</table><p>");
				w("<input class='menubutton' type='button' value=" + StringName(710) + " onclick='history.back()'>");    // Cancel
				w("&nbsp;&nbsp;&nbsp;<input type='submit' value=" + StringName(809) + " class='menubutton'>");    // Save
				// Delete is offered only for an existing item and goes through the delete mode by
				// id.
				if (id != "")
				{
					wDistance(7);
					wButtonLink(StringName(836), "WebLinks.aspx?mode=delete&id=" + HttpUtility.UrlEncode(id));   // Delete
				}
				w("</form>");
			}
			w("</body></html>");
		}	
		/// <summary>
		/// Reads the posted fields again and returns false at the first failing check, after
		/// writing its message. A non-empty URL must start with "http" in any case, and a non-empty
		/// img, once trimmed and lowercased, must end in .jpg, .bmp, .gif or .png. Empty fields,
		/// title and code always pass.
		/// </summary>
		private bool ValidateUserInput()
		{
			string sURL = RequestStr("sURL");
			string title = RequestStr("title");
			string img = RequestStr("img");
			string code = RequestStr("code");
			if (!string.IsNullOrEmpty(sURL) && sURL.StartsWith("http", StringComparison.InvariantCultureIgnoreCase) == false)
			{
				w("<br><font color='red'>" + StringName(PSVCore.DDK.URL_must_start_with_http) + "</font><br>");    //URL InvalId
				return false;
			}

			if (!string.IsNullOrEmpty(img))
			{
				img = img.ToLower().Trim();
				if (!(img.EndsWith(".jpg") || img.EndsWith(".bmp") || img.EndsWith(".gif") || img.EndsWith(".png")))
				{
					w("<br><font color='red'>" + StringName(PSVCore.DDK.Incorrect_File_format_Upload_jpg_bmp_gif) + "</font><p><br>");    // Please enter a valid url
					return false;
				}
			}
			return true;
		}



		/// <summary>
		/// Saves the resource at sURL to localfile and reports whether the file exists afterwards;
		/// download errors are not caught here.
		/// </summary>
		public bool HTTPdownloadFile(string sURL, string localfile)
		{
			WebClient client = new WebClient();
			client.DownloadFile(sURL, localfile);
			return File.Exists(localfile);
		}
		/// <summary>
		/// Downloads the whole resource only to learn whether it can be fetched: any exception,
		/// such as an HTTP error status or a network failure, gives false.
		/// </summary>
		public bool HTTPdownloadTest(string sURL)
		{
			try
			{
				WebClient client = new WebClient();
				byte[] searchData = client.DownloadData(sURL);
				return true;
			}
			catch
			{
				return false;
			}
		}
		/// <summary>
		/// Returns the response body decoded as ASCII, so bytes outside ASCII become '?', or "" on
		/// any failure.
		/// </summary>
		public string HTTPdownloadPage(string sURL)
		{
			try
			{
				WebClient client = new WebClient();
				return System.Text.Encoding.ASCII.GetString(client.DownloadData(sURL));
			}
			catch
			{
				return "";
			}
		}
	}
}
