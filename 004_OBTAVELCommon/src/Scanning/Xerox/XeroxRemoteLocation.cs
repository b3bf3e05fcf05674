/*
 * Holds one remote scan destination read from a Xerox device and compares destinations field by
 * field. Load builds an instance from an array of raw, mostly quoted strings taken from the
 * device.
 */
using System;
using System.Web;

namespace OBTAVEL.Common.Scanning.Xerox
{
	/// <summary>
	/// http://download.support.xerox.com/pub/docs/7535/userdocs/any-os/en/71025_0506_ALL_DC_MO.pdf
	/// </summary>
	public class XeroxRemoteLocation
	{
		/// <summary>
		/// This is just used to identify which remote destination to modify
		/// </summary>
		internal int Id { get; set; }
		public string Name { get; set; }
		public TransferProtocol Protocol { get; set; }
		public string Address { get; set; }
		public ushort Port { get; set; }
		public string NetworkPath { get; set; }
		/// <summary>
		/// Directory to save to
		/// </summary>
		public string DocumentPath { get; set; }
		public string UserName { get; set; }
		public string Password { get; set; }

		public override int GetHashCode()
		{
			return base.GetHashCode();
		}

		/// <summary>
		/// Null and empty count as equal for NetworkPath, DocumentPath and UserName, but Name,
		/// Address and Password must match exactly, so null and empty differ for those.
		/// </summary>
		public override bool Equals(object obj)
		{
			XeroxRemoteLocation other;
			return
				(other = obj as XeroxRemoteLocation) != null &&
				other.Id == Id &&
				other.Name == Name &&
				other.Protocol == Protocol &&
				other.Address == Address &&
				other.Port == Port &&
				(other.NetworkPath ?? string.Empty) == (NetworkPath ?? string.Empty) &&
				(other.DocumentPath ?? string.Empty) == (DocumentPath ?? string.Empty) &&
				(other.UserName ?? string.Empty) == (UserName ?? string.Empty) &&
				other.Password == Password;
		}

		/// <summary>
		/// Reads positions 0, 1, 3, 4, 5, 7 and 8. Surrounding quotes are stripped, and every text
		/// field except Address is HTML decoded. Protocol comes from an integer, so 2 becomes SMB,
		/// and a port above 65535 makes ushort.Parse throw.
		/// </summary>
		internal static XeroxRemoteLocation Load(int id, string[] remoteLocationParams)
		{
			if (remoteLocationParams[0] == "\"\"") // no remote location defined
				return null;
			return new XeroxRemoteLocation
			{
				Id = id,
				Name = HttpUtility.HtmlDecode(remoteLocationParams[0].RemoveLeadingAndTrailing('\"')),
				Protocol = (TransferProtocol)int.Parse(remoteLocationParams[1]),
				Address = remoteLocationParams[3].RemoveLeadingAndTrailing('\"'),
				Port = ushort.Parse(remoteLocationParams[4]),
				NetworkPath = HttpUtility.HtmlDecode(remoteLocationParams[5].RemoveLeadingAndTrailing('\"')),
				DocumentPath = HttpUtility.HtmlDecode(remoteLocationParams[7].RemoveLeadingAndTrailing('\"')),
				UserName = HttpUtility.HtmlDecode(remoteLocationParams[8].RemoveLeadingAndTrailing('\"'))
			};
		}

		/// <summary>
		/// The values match the integer codes that Load parses from position 1.
		/// </summary>
		public enum TransferProtocol
		{
			FTP = 1,
			SMB = 2,
			HTTP = 3,
			HTTPS = 4
		}
	}
}
