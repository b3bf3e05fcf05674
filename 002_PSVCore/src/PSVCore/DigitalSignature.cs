/*
 * Makes and checks signatures: the data with a fixed seed appended is ASCII-encoded, MD5-hashed
 * and Base64-encoded. Validation recomputes this and compares the result with the received
 * signature by exact string equality.
 */
using System;
using System.Text;
using System.Security.Cryptography;

namespace PSVCore
{
    public class DigitalSignature
    {
        private const string m_sSeed = "SIGNATURE_SEED_PLACEHOLDER";
     
        public static string GetMD5Hash(string sData)
        {
            MD5 MD5HashProvider = new MD5CryptoServiceProvider();
            // ASCIIEncoding replaces each non-ASCII character with '?', so texts that differ only
            // in such characters get the same hash.
            ASCIIEncoding ASCII_Encoder = new ASCIIEncoding();

            byte[] MD5Bytes = MD5HashProvider.ComputeHash(ASCII_Encoder.GetBytes(sData));
            return Convert.ToBase64String(MD5Bytes);
        }

        public static string DigSig1(string sData)
        {
            return GetMD5Hash( sData + m_sSeed);
        }

        public static bool ValidateDigSig(string sReceivedData, string sReceivedDigSig)
        {
            string s = DigSig1(sReceivedData);
            return (s == sReceivedDigSig );
        }
    }
}
