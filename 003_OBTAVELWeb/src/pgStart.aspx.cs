/*
 * Writes a style block and one rounded link box built from data dictionary key 4143.
 */
using System;
using System.Web;
using PSVCore;

namespace OBTAVEL.Web
{
	public class Start: PageBase4
	{
		protected void Page_Load(Object sender, EventArgs e)
		{
			wCss();
			wLink(4143);
		}

		private void wCss()
		{
			w(@"<style>
.rounded3 { background: azure;border: 1px solid navy;
border-radius: 10px 2px 10px 2px;
width: 150px;
margin: auto;
font-weight: bold;
color: navy;
font-size: 12pt;
}</style>");
		}

		private void wLink(int key)
		{
			// Entry 9 of the key supplies the image source and entry 1 the link target. GetString
			// fills the shown text and the tooltip.
			var ek = DataDict.GetString1(key, 9);

			string sLink = DataDict.GetString1(key, 1).Name;

			string Name = null, value=null;
			GetString(key, ref Name, ref value);
			w("<div class='rounded3'><a href='"+sLink+"' title='"+value+"'>");
			w("<table><tr><td><img src='"+ek.Name+"'></td><td>"+Name+"</td></tr></table>");
			w("</a></div>");
		}
	}
}
