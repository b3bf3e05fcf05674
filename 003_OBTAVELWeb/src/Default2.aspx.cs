/*
 * Page whose load handler does nothing, so it adds no output of its own.
 */
using System;
using PSVCore;

namespace OBTAVEL.Web
{
	public class Default2 : PageBase4
	{
		protected void Page_Load(object sender, System.EventArgs e)
		{
		}
	}
}
