using System;
using System.Text;
using System.Collections.Generic;

namespace OBTAVEL.Common
{
  
    /// <summary>
    /// In some cases we have to pass a list of printer Ids to storeproc.
    /// For that we need to Convert the list to CSV and then Convert it as a Table expression
    /// </summary>
    public static class OBTAVELPrinterExtension
    {
	/// <summary>
	/// Joins the P_IDs with commas and no spaces, for example 3, 7, 9 becomes "3,7,9". An empty
	/// sequence gives "".
	/// </summary>
	public static string ToCsv(this IEnumerable<OBTAVELPrinter> printers)
	{
		StringBuilder builder = new StringBuilder();
		foreach (OBTAVELPrinter printerItem in printers)
		{
			if (builder.Length>0)
			{
				builder.Append(',');
			}
			builder.Append(printerItem.P_ID);
		}

		return builder.ToString();
	}

	/// <summary>
	/// Copies the items into a new list in enumeration order. The source is enumerated once.
	/// </summary>
	public static List<OBTAVELPrinter> ToList(this IEnumerable<OBTAVELPrinter> printers)
	{
		List<OBTAVELPrinter> printerslist = new List<OBTAVELPrinter>();

		foreach (OBTAVELPrinter printerItem in printers)
		{
			printerslist.Add(printerItem);
		}

		return printerslist;
	}

    }
}
