/*
 * Lists, saves and resets template groups on a device's TopAccess web interface, each operation in
 * its own login session closed by Logout in a finally block. Load parses the lsTempGrpData
 * JavaScript string of the group list page into records. Save and Delete first select the group
 * with a TempGrp GET carrying the three-digit Id, then post to it.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using PSVCore.Web;
using OBTAVEL.Common.Accounting.TopAccess;

namespace OBTAVEL.Common.Scanning.TopAccess
{
	public class TopAccessTemplateGroup
	{
		public int Id
		{
			get { return _Id; }
			set
			{
				if (value < 1 || value > 200)
					throw new ArgumentOutOfRangeException("value", "Id must be between 1 and 200.");
				_Id = value;
			}
		}
		int _Id = 1;
		public string Name { get; set; }
		public string UserName { get; set; }

		/// <summary>
		/// Iterator: login waits until enumeration starts, and logout runs on completion or
		/// disposal. Records whose second field is empty are skipped. Fields 0, 2 and 3 give Id,
		/// Name and UserName, and the Id setter throws for values outside 1 to 200.
		/// </summary>
		public static IEnumerable<TopAccessTemplateGroup> Load(PrinterDevice device)
		{
			var cookies = TopAccessWeb.Login(device.Address, device.Password);
			try
			{
				var response = TopAccessWeb.Get(device.Address, "TopAccess/Registration/Template/TempGroupAllList.htm", cookies);
				var index = 0;
				response.FindEndOf("lsTempGrpData = new String(\"", ref index);
				var end = response.IndexOf("\"", index);
				var items = Regex.Split(response.Substring(index, end - index - 1).RemoveLeading("{").RemoveTrailing("}"), @"\},\{");
				for (var i = 0; i < items.Length; i++)
				{
					var properties = items[i].Split(',');
					if (properties[1] != string.Empty)
						yield return new TopAccessTemplateGroup
						{
							Id = int.Parse(properties[0]),
							Name = properties[2],
							UserName = properties[3]
						};
				}
			}
			finally
			{
				TopAccessWeb.Logout(device.Address, cookies);
			}
		}

		public void Save(PrinterDevice device)
		{
			var cookies = TopAccessWeb.Login(device.Address, device.Password);
			try
			{
				// Null names are sent as empty strings, and NOTIFI is always posted empty.
				TopAccessWeb.Get(device.Address, "{0}?GROUP={1:000}".Fill("REGIST/TEMP/TempGrp", Id), cookies);
				// Name and UserName are URL encoded into the form body.
				TopAccessWeb.Post(device.Address, "REGIST/TEMP/TempGrpSave", "GRPNAME={0}&OWNER={1}&NOTIFI=".Fill(Uri.EscapeDataString(Name ?? string.Empty), Uri.EscapeDataString(UserName ?? string.Empty)), cookies);
			}
			finally
			{
				TopAccessWeb.Logout(device.Address, cookies);
			}
		}

		public void Delete(PrinterDevice device)
		{
			var cookies = TopAccessWeb.Login(device.Address, device.Password);
			try
			{
				TopAccessWeb.Get(device.Address, "{0}?GROUP={1:000}".Fill("REGIST/TEMP/TempGrp", Id), cookies);
				// Sends an empty GrpReset post for the group selected by the GET above.
				TopAccessWeb.Post(device.Address, "REGIST/TEMP/GrpReset", string.Empty, cookies);
			}
			finally
			{
				TopAccessWeb.Logout(device.Address, cookies);
			}
		}
	}
}
