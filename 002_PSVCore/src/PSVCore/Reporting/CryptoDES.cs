/*
 * Encrypts a string into Base64 text of its DES ciphertext and decrypts such text back. The key
 * comes from the UTF-8 bytes of deskey and the IV is fixed, and both are reread on every call.
 * When the current edition reports encryption disabled, both directions return their input
 * unchanged, so callers get plain text back. EmailUtil uses the decrypt side on the configured
 * mail password.
 */
using PSVCore.Reporting;
using System;
using System.Linq;
using System.Text;

namespace PSVCore.Reporting 
{
    public class CryptoDES
    {
        public string deskey = "changeme";
        private byte[] key = { };
        private byte[] IV = { 0x21, 0x43, 0x65, 0x78, 0x90, 0xAB, 0xCD, 0xEF };
        public string DES_B64_Enc(string stringToEncrypt)
        {
            if (!EditionOption.Current.IsEncryptionEnabled())
                return stringToEncrypt;

            // The key is rebuilt from deskey on each call, so a new deskey takes effect at the
            // next call. DES needs it to encode to exactly 8 bytes, or CreateEncryptor throws.
            key = System.Text.Encoding.UTF8.GetBytes(deskey);
            System.Security.Cryptography.DESCryptoServiceProvider _encryptEncode = new System.Security.Cryptography.DESCryptoServiceProvider();
            byte[] _encryptedString = System.Text.Encoding.UTF8.GetBytes(stringToEncrypt);
            System.IO.MemoryStream ms = new System.IO.MemoryStream();
            System.Security.Cryptography.CryptoStream cs = new System.Security.Cryptography.CryptoStream(ms, _encryptEncode.CreateEncryptor(key, IV),
                System.Security.Cryptography.CryptoStreamMode.Write);
            cs.Write(_encryptedString, 0, _encryptedString.Length);
            // FlushFinalBlock writes the last padded block; without it ms would lack the final
            // block.
            cs.FlushFinalBlock();
            string _ret = System.Convert.ToBase64String(ms.ToArray());
            return _ret;
        }

        public string DES_B64_Dec(string stringToDecrypt)
        {
            if (!EditionOption.Current.IsEncryptionEnabled())
                return stringToDecrypt;

            // Null or blank input is returned as is rather than passed to FromBase64String.
            if (stringToDecrypt == null || stringToDecrypt.Trim() == "")
                return stringToDecrypt;

            byte[] inputByteArray = new byte[stringToDecrypt.Length + 1];
            key = System.Text.Encoding.UTF8.GetBytes(deskey);
            System.Security.Cryptography.DESCryptoServiceProvider _decryptEncode = new System.Security.Cryptography.DESCryptoServiceProvider();
            inputByteArray = System.Convert.FromBase64String(stringToDecrypt);
            System.IO.MemoryStream ms = new System.IO.MemoryStream();
            System.Security.Cryptography.CryptoStream cs = new System.Security.Cryptography.CryptoStream(ms, _decryptEncode.CreateDecryptor(key, IV),
                System.Security.Cryptography.CryptoStreamMode.Write);
            cs.Write(inputByteArray, 0, inputByteArray.Length);
            cs.FlushFinalBlock();
            System.Text.Encoding encoding = System.Text.Encoding.UTF8;
            // The decrypted bytes are read as UTF-8, which matches how DES_B64_Enc encoded the
            // plaintext.
            String _ret = encoding.GetString(ms.ToArray());
            return _ret;
        }
    }
}
