using System;
using System.Data;
using System.Security.Cryptography;
using System.IO;
using System.Text;
using System.Xml;
using System.Security.Cryptography.Xml;

namespace PSVCore
{
	public partial class Crypto
	{
		/// <summary>
		/// This key is used to encrypt the Private Key used during the RSA License Verification Processes.
		/// </summary>
		public const string deskey = "DES_KEY_PLACEHOLDER"; 
		/// <summary>
		/// Gets a Public /Private RSA PubKey/PrivKey pair..
		/// </summary>
		/// <param name="PublicKey">String to Recieve Public Key</param>
		/// <param name="PrivateKey">String to Recieve Private Key</param>
		/// <returns>true if successful</returns>
		public bool RSA_GenKeys(ref string PublicKey, ref string PrivateKey)
		{
			try
			{
				CspParameters parms = new CspParameters();
				parms.Flags = CspProviderFlags.UseMachineKeyStore; 
				parms.KeyContainerName = "OBTAVEL";
				RSACryptoServiceProvider RSA = null; 
				RSA = new RSACryptoServiceProvider(parms);
				RSA.PersistKeyInCsp = false;
				PublicKey = RSA.ToXmlString(false);
				PrivateKey = RSA.ToXmlString(true);
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}
		/// <summary>
		/// Encrypts Text using a Specific RSA Public Key
		/// </summary>
		/// <param name="strMessage">string to encrypt</param>
		/// <param name="Key">rsa key to use for encryption</param>
		/// <param name="strEncMessage">Returns encrypted string</param>
		/// <returns>true if sucessful</returns>
		public bool RSA_Encrypt(string strMessage, string Key, ref string strEncMessage)
		{
			try
			{
				
				RSACryptoServiceProvider RSA = null; 
				CspParameters cspParams = new CspParameters(); 
				cspParams.Flags = CspProviderFlags.UseMachineKeyStore; 
				cspParams.KeyContainerName = "OBTAVEL"; 
				RSA = new RSACryptoServiceProvider(cspParams); 
				RSA.PersistKeyInCsp = false; 
				RSA.FromXmlString(Key);
				byte[] crypt = RSA.Encrypt(new UnicodeEncoding().GetBytes(strMessage), false);
				char[] cryptChars = new char[crypt.Length / 2];
				for (int i = 0; i < cryptChars.Length; i++)
				{
					cryptChars[i] = (char)(crypt[2 * i] | (crypt[2 * i + 1] << 8));
				}
				strEncMessage = new string(cryptChars);
				return true;
			}
			catch (Exception)
			{
				return false;
			
			}
		}
		/// <summary>
		/// For Encypting a string using a Public Key and returning a b64 encoded (QP Safe) string
		/// </summary>
		/// <param name="strMessage">string to encrypt</param>
		/// <param name="Key">rsa key to use for encryption</param>
		/// <param name="strEncMessage">Returns encrypted string</param>
		/// <returns>true if sucessful</returns>
		public bool RSA_B64_Encrypt(string strMessage, string Key, ref string strEncMessage)
		{
			try
			{
				
				RSACryptoServiceProvider RSA = null; 
				CspParameters cspParams = new CspParameters(); 
				cspParams.Flags = CspProviderFlags.UseMachineKeyStore; 
				cspParams.KeyContainerName = "OBTAVEL"; 
				RSA = new RSACryptoServiceProvider(cspParams); 
				RSA.PersistKeyInCsp = false; 
				RSA.FromXmlString(Key);
				byte[] crypt = RSA.Encrypt(new UnicodeEncoding().GetBytes(strMessage), false);
				strEncMessage = Convert.ToBase64String(crypt);
				return true;
			}
			catch (Exception)
			{
				return false;
			
			}
		}
		public bool RSA_DES_B64_Verify_Key(string encKey)
		{
			try
			{
				string Key = null;
				if (!DES_B64_Dec(encKey, deskey, ref Key))
				{
					return false;
				}
				RSACryptoServiceProvider RSA = null; 
				CspParameters cspParams = new CspParameters(); 
				cspParams.Flags = CspProviderFlags.UseMachineKeyStore; 
				cspParams.KeyContainerName = "OBTAVEL"; 
				RSA = new RSACryptoServiceProvider(cspParams); 
				RSA.PersistKeyInCsp = false; 
				RSA.FromXmlString(Key);
				return true;
			}
			catch (Exception)
			{
				return false;
			}

		}
		/// <summary>
		/// Decrypts Text using a Specific RSA Private Key
		/// </summary>
		/// <param name="strMessage">string to be decrypted</param>
		/// <param name="Key">RSA key to use for decryption</param>
		/// <param name="strDecMessage">return decrypted string</param>
		/// <returns>true if sucessful</returns>
		public bool RSA_Decrypt(string strMessage, string Key, ref string strDecMessage)
		{
			try
			{
				
				RSACryptoServiceProvider RSA = null; 
				CspParameters cspParams = new CspParameters(); 
				cspParams.Flags = CspProviderFlags.UseMachineKeyStore; 
				cspParams.KeyContainerName = "OBTAVEL"; 
				RSA = new RSACryptoServiceProvider(cspParams); 
				RSA.PersistKeyInCsp = false; 
				RSA.FromXmlString(Key);
				byte[] cipherBytes = new byte[strMessage.Length * 2];
				for (int i = 0; i < strMessage.Length; i++)
				{
					cipherBytes[2 * i] = (byte)(strMessage[i] & 0xFF);
					cipherBytes[2 * i + 1] = (byte)(strMessage[i] >> 8);
				}
				byte[] plaintext = RSA.Decrypt(cipherBytes, false);
				strDecMessage = new UnicodeEncoding().GetString(plaintext);
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}
		/// <summary>
		/// Deccypts a b64 string which has been encypted with a Private RSA Key
		/// </summary>
		/// <param name="strMessage">str to decrypt</param>
		/// <param name="Key">RSA Key</param>
		/// <param name="strDecMessage">Returned decypted Str</param>
		/// <returns>sucess</returns>
		public bool RSA_B64_Decrypt(string strMessage, string Key, ref string strDecMessage)
		{
			try
			{
				
				RSACryptoServiceProvider RSA = null; 
				CspParameters cspParams = new CspParameters(); 
				cspParams.Flags = CspProviderFlags.UseMachineKeyStore; 
				cspParams.KeyContainerName = "OBTAVEL"; 
				RSA = new RSACryptoServiceProvider(cspParams); 
				RSA.PersistKeyInCsp = false; 
				RSA.FromXmlString(Key);
				byte[] plaintext = RSA.Decrypt(Convert.FromBase64String(strMessage), false);
				strDecMessage = new UnicodeEncoding().GetString(plaintext);
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		public bool SHA1_B64_hash(string message, ref string hash)
		{
			try
			
			{
				byte[] MessageBytes = UnicodeEncoding.Unicode.GetBytes(message);
				byte[] HashValue = null;
				SHA1CryptoServiceProvider sha = new SHA1CryptoServiceProvider();
				HashValue = sha.ComputeHash(MessageBytes);
				hash = Convert.ToBase64String(HashValue);
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		} 
		private byte[] key = {}; 
		private byte[] IV =  {0x21, 0x43, 0x65, 0x78, 0x90, 0xAB, 0xCD, 0xEF};  
		public bool DES_B64_Enc(string stringToEncrypt, string SEncryptionKey, ref string sEncrypted)
		{
			try
			{
				key = Encoding.UTF8.GetBytes(SEncryptionKey.Substring(0, 8));
				DESCryptoServiceProvider des = new DESCryptoServiceProvider();
				byte[] inputByteArray = Encoding.UTF8.GetBytes(stringToEncrypt);
				MemoryStream ms = new MemoryStream();
				CryptoStream cs = new CryptoStream(ms, des.CreateEncryptor(key, IV), CryptoStreamMode.Write);
				cs.Write(inputByteArray, 0, inputByteArray.Length);
				cs.FlushFinalBlock();
				sEncrypted = Convert.ToBase64String(ms.ToArray());
				return true;
			}
			catch 
			{
				return false;
			}
		
		}
		/// <summary>
		/// A utility method to decrypt b64 encoded DES encypted streams
		/// </summary>
		/// <param name="stringToDecrypt">string to decrypt</param>
		/// <param name="sEncryptionKey">the key to use</param>
		/// <param name="sDecrypted">returned decrypted string</param>
		public bool DES_B64_Dec(string stringToDecrypt, string sEncryptionKey, ref string sDecrypted)
		{
			byte[] inputByteArray = new byte[stringToDecrypt.Length + 1];
			try
			{
				key = Encoding.UTF8.GetBytes(sEncryptionKey.Substring(0, 8));
				DESCryptoServiceProvider des = new DESCryptoServiceProvider();
				inputByteArray = Convert.FromBase64String(stringToDecrypt);
				MemoryStream ms = new MemoryStream();
				CryptoStream cs = new CryptoStream(ms, des.CreateDecryptor(key, IV), CryptoStreamMode.Write);
				cs.Write(inputByteArray, 0, inputByteArray.Length);
				cs.FlushFinalBlock();
				Encoding encoding = Encoding.UTF8;
				sDecrypted = encoding.GetString(ms.ToArray());
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		//static version
		public static string DES_B64_Dec(string stringToDecrypt, string sEncryptionKey)
		{
			byte[] inputByteArray = new byte[stringToDecrypt.Length + 1];
			byte[] key = Encoding.UTF8.GetBytes(sEncryptionKey.Substring(0, 8));
			DESCryptoServiceProvider des = new DESCryptoServiceProvider();
			inputByteArray = Convert.FromBase64String(stringToDecrypt);
			MemoryStream ms = new MemoryStream();
			byte[] IV =  {0x21, 0x43, 0x65, 0x78, 0x90, 0xAB, 0xCD, 0xEF};
			CryptoStream cs = new CryptoStream(ms, des.CreateDecryptor(key, IV), CryptoStreamMode.Write);
			cs.Write(inputByteArray, 0, inputByteArray.Length);
			cs.FlushFinalBlock();
			Encoding encoding = Encoding.UTF8;
			return encoding.GetString(ms.ToArray());
		}



		public bool SignMessage(string sePrivateKey, ref DataSet ds, string SiteName)
		{
			string sPrivateKey = null;
			string signature = null;
			if (!DES_B64_Dec(sePrivateKey, deskey, ref sPrivateKey))
			{
				return false;
			}
			if (!RSA_B64_Sign(SiteName.ToUpper(), sPrivateKey, ref signature))
			{
				return false;
			}
			ds.Tables["SiteDetails"].Rows.Add(new object[] {"Signature", signature});
			return true;
		}

		public bool RSA_B64_Sign(string sMessage, string sPrivateKey, ref string sSignature)
		{
			try
			{
				ASCIIEncoding enc = new ASCIIEncoding();
				byte[] baMessage = enc.GetBytes(sMessage);
				byte[] buffer = new byte[baMessage.Length];
				MemoryStream ms = new MemoryStream(buffer);
				ms.Write(baMessage, 0, baMessage.Length);
				ms.Flush();
				RSACryptoServiceProvider RSA = null; 
				CspParameters cspParams = new CspParameters(); 
				cspParams.Flags = CspProviderFlags.UseMachineKeyStore; 
				cspParams.KeyContainerName = "OBTAVEL"; 
				RSA = new RSACryptoServiceProvider(cspParams); 
				RSA.PersistKeyInCsp = false;  
				RSA.FromXmlString(sPrivateKey); 
				byte[] signature = null;
				ms.Position = 0;
				signature = RSA.SignData(ms, new SHA1CryptoServiceProvider());
				ms.Close();
				sSignature = Convert.ToBase64String(signature);
				return true;
			}
			catch (Exception)
			{
				return false;
			}

		}

		public bool RSA_B64_VerifySignature(string sMessage, string sPublicKey, ref string sSignature)
		{
			try
			{
				byte[] baSignature = Convert.FromBase64String(sSignature);
				ASCIIEncoding enc = new ASCIIEncoding();
				byte[] baMessage = enc.GetBytes(sMessage);
				RSACryptoServiceProvider RSA = null; 
				CspParameters cspParams = new CspParameters(); 
				cspParams.Flags = CspProviderFlags.UseMachineKeyStore; 
				cspParams.KeyContainerName = "OBTAVEL"; 
				RSA = new RSACryptoServiceProvider(cspParams); 
				RSA.PersistKeyInCsp = false;
				RSA.FromXmlString(sPublicKey); 
				return RSA.VerifyData(baMessage, new SHA1CryptoServiceProvider(), baSignature);
			}
			catch (Exception)
			{
				return false;
			}
		}

		public static bool VerifyXmlSignature(string strXML)
		{
			//create and load envelope
			XmlDocument xstrXML = new XmlDocument();
			xstrXML.PreserveWhitespace = true;
			xstrXML.XmlResolver = null;
			xstrXML.LoadXml(strXML);
			//Load Signed Document
			SignedXml SignedXML = new SignedXml(xstrXML);
			XmlNodeList SigNodes = xstrXML.GetElementsByTagName("Signature");
			SignedXML.LoadXml((XmlElement) SigNodes[0]);
			return SignedXML.CheckSignature();
		}


		public bool SignXMLMessage(string sePrivateKey, ref XmlDocument Data, ref string Signature)
		{
			string sPrivateKey = null;
			
			
			if (!DES_B64_Dec(sePrivateKey, deskey, ref sPrivateKey))
			{
				return false;
			}

			if (!RSA_B64_Sign(Data.OuterXml, sPrivateKey, ref Signature))
			{
				return false;
			}
			return true;
		}


		/// <summary>
		/// Hashing method for Sql server where both client and DB calculate a hash so it can be verified
		/// </summary>
		public int Hash32(string s)
		{
			ulong A = 256;
			ulong aggr = 0;

			// make 4 ASCII bytes into a 32bit unsigned integer, using overflow.
			for (int i = 0; i < s.Length; i += 4)
			{
				aggr += A*A*A*s[i];
				if (i+1 < s.Length) aggr += (A*A* s[i+1]);
				if (i+2 < s.Length) aggr += (A*s[i+2]);
				if (i+3 < s.Length) aggr += s[i+3];
			}

			// divide-add to bring the number down to 32bits 
			// hash 32 limits the max hash value 
			ulong divisor = A*A*A*A; 
			ulong aggr1 = aggr % divisor; 
			return  (int) (aggr1 + ((ulong)Int32.MaxValue) - divisor);

		}
	}
}
