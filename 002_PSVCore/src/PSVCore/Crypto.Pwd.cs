namespace PSVCore
{
	public partial class Crypto
	{
		/// <summary>
		/// Device passwords as they are stored: DES with deskey, base-64 encoded. Null stays null.
		/// </summary>
		public class Pwd
		{
			public static string Encrypt(string password)
			{
				if (password == null)
					return null;
				string encrypted = null;
				new Crypto().DES_B64_Enc(password, deskey, ref encrypted);
				return encrypted;
			}

			public static string Decrypt(string encrypted)
			{
				return encrypted == null ? null : DES_B64_Dec(encrypted, deskey);
			}

			public string Dec(string encrypted)
			{
				return Decrypt(encrypted);
			}
		}
	}
}
