/*
 * Encrypts and decrypts bytes and strings with RijndaelManaged (CBC mode and PKCS7 padding by
 * default), using either the base64 key and IV in the static fields or a caller-supplied pair. The
 * byte-level RdEnc and RdDec do the work, and the string overloads wrap them with UTF-8 and base64
 * conversion. The Rd class bundles a key pair so it need not be passed on each call. Decryption
 * needs the same key and IV that encrypted the data.
 */
using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;

namespace PSVCore.Util
{
    public class RdUtil
    {
        static string rd64key = "BASE64_KEY_PLACEHOLDER";
        static string rd64iv = "BASE64_IV_PLACEHOLDER";
        /// <summary>
        /// Decoded on every access, so each caller gets a fresh array.
        /// </summary>
        static byte[] rdKey {  get { return Convert.FromBase64String(rd64key); } }
        static byte[] rdIv { get {  return Convert.FromBase64String(rd64iv);} }
        public class Rd
        {
            public byte[] Key;
            public byte[] IV;
            public Rd(byte[] Key, byte[] IV) { this.Key = Key; this.IV = IV; }
            /// <summary>
            /// Uses the static key and IV, the same pair the parameterless static helpers use.
            /// </summary>
            public Rd() : this(rd64key, rd64iv) { }
            public Rd(string b64Key, string b64IV) { Key = Convert.FromBase64String(b64Key); IV = Convert.FromBase64String(b64IV); }
            public string Enc2B64(string text) { return RdUtil.RdEnc2B64(text, this.Key, this.IV); }
            public string DecB64(string encStr) { return RdUtil.RdDecB64(encStr, this.Key, this.IV); }
        }
        public static byte[] RdEnc(byte[] data,
            byte[] Key, byte[] IV)
        {
            // Empty input throws ArgumentNullException just as null does, so encrypting an empty
            // string through the string overloads throws rather than returning an empty
            // ciphertext.
            if (data == null || data.Length <= 0)
                throw new ArgumentNullException("data");
            if (Key == null || Key.Length <= 0)
                throw new ArgumentNullException("key");
            if (IV == null || IV.Length <= 0)
                throw new ArgumentNullException("iv");

            using (RijndaelManaged rmCrypto = new RijndaelManaged())
            {
                // Setting a key or IV whose length the algorithm does not support throws here.
                rmCrypto.Key = Key;
                rmCrypto.IV = IV;
                ICryptoTransform encryptor = rmCrypto.CreateEncryptor(
                    rmCrypto.Key, rmCrypto.IV);
                using (MemoryStream msEncrypt = new MemoryStream())
                using (CryptoStream csEncrypt = new CryptoStream(msEncrypt,
                    encryptor, CryptoStreamMode.Write))
                {
                    csEncrypt.Write(data, 0, data.Length);
                    // FlushFinalBlock writes the padded last block; reading the stream before this
                    // call would leave the ciphertext short.
                    csEncrypt.FlushFinalBlock();
                    return msEncrypt.ToArray();
                }
            }
        }

        public static byte[] RdDec(byte[] edata,
            byte[] Key, byte[] IV)
        {
            if (edata == null || edata.Length <= 0)
                throw new ArgumentNullException("edata");
            if (Key == null || Key.Length <= 0)
                throw new ArgumentNullException("key");
            if (IV == null || IV.Length <= 0)
                throw new ArgumentNullException("iv");

            using (RijndaelManaged rmCrypto = new RijndaelManaged())
            {
                rmCrypto.Key = Key;
                rmCrypto.IV = IV;
                ICryptoTransform decryptor = rmCrypto.CreateDecryptor(
                    rmCrypto.Key, rmCrypto.IV);
                using (MemoryStream msDecrypt = new MemoryStream(edata))
                using (CryptoStream csDecrypt = new CryptoStream(msDecrypt,
                    decryptor, CryptoStreamMode.Read))
                {
                    // Removing the padding means the plaintext is never longer than the
                    // ciphertext, so this buffer is big enough. For example, 32 bytes of
                    // ciphertext holding 20 bytes of text read 20 bytes, and the array is trimmed
                    // to 20.
                    byte[] data = new byte[edata.Length];
                    int total = 0, n;
                    // Read may return fewer bytes than requested, so the loop continues until the
                    // stream returns 0.
                    while ((n = csDecrypt.Read(data, total, data.Length - total)) > 0)
                        total += n;
                    Array.Resize(ref data, total);
                    return data;
                }
            }
        }
        public static string RdDec2Str(byte[] edata,
            byte[] Key, byte[] IV)
        {
            if (edata == null || edata.Length <= 0)
                throw new ArgumentNullException("edata");
            if (Key == null || Key.Length <= 0)
                throw new ArgumentNullException("Key");
            if (IV == null || IV.Length <= 0)
                throw new ArgumentNullException("IV");

            using (RijndaelManaged rmCrypto = new RijndaelManaged())
            {
                rmCrypto.Key = Key;
                rmCrypto.IV = IV;
                ICryptoTransform decryptor = rmCrypto.CreateDecryptor(
                    rmCrypto.Key, rmCrypto.IV);
                using (MemoryStream msDecrypt = new MemoryStream(edata))
                using (CryptoStream csDecrypt = new CryptoStream(msDecrypt,
                    decryptor, CryptoStreamMode.Read))
                using (StreamReader srDecrypt = new StreamReader(csDecrypt))
                {
                    // StreamReader decodes as UTF-8 by default, matching string2bytes on the
                    // encrypting side.
                    return srDecrypt.ReadToEnd();
                }
            }
        }
        #region automated with saved keys
        public static byte[] RdEnc(byte[] data)
        { return RdEnc(data, rdKey, rdIv); }
        public static byte[] RdDec(byte[] edata)
        { return RdDec(edata, rdKey, rdIv); }
        public static byte[] string2bytes(string text)
        { return new System.Text.UTF8Encoding().GetBytes(text); }
        public static string bytes2string(byte[] bytes)
        {
            return new System.Text.UTF8Encoding().GetString(bytes);
        }
        public static byte[] RdEnc(string text)
        { return RdEnc(string2bytes(text), rdKey, rdIv); }
        public static string RdDec2Str(byte[] edata)
        { return RdDec2Str(edata, rdKey, rdIv); }
        /// <summary>
        /// Inverse of RdEnc(string) once that output has been base64 encoded.
        /// </summary>
        public static string RdDecB64Str(string encStr)
        {
            byte[] edata = Convert.FromBase64String(encStr);
            return RdDec2Str(edata, rdKey, rdIv);
        }
        #endregion
        #region user-defined keys
        public static string RdEnc2B64(string text, byte[] Key, byte[] IV)
        {
            byte[] edata = RdEnc(string2bytes(text), Key, IV);
            return Convert.ToBase64String(edata); ;
        }
        public static string RdDecB64(string encStr, byte[] Key, byte[] IV)
        {
            byte[] edata = Convert.FromBase64String(encStr);
            return RdDec2Str(edata, Key, IV);
        }
        #endregion
        #region keygen
        /// <summary>
        /// Produces a random key and IV at the class defaults, a 256-bit key and a 128-bit IV, both
        /// base64 for use with Rd(string, string).
        /// </summary>
        public static void RdGenKeys(out string b64Key, out string b64IV)
        {
            using (RijndaelManaged rmCrypto = new RijndaelManaged())
            {
                rmCrypto.GenerateKey();
                rmCrypto.GenerateIV();
                b64Key = Convert.ToBase64String(rmCrypto.Key);
                b64IV = Convert.ToBase64String(rmCrypto.IV);
            }
        }
        #endregion
        /// <summary>
        /// Builds a new Rd on each call, so it decodes the static key pair every time.
        /// </summary>
        public static string RdEnc2B64(string text)
        { return new Rd().Enc2B64(text); }
        public static string RdDecB64(string text)
        { return new Rd().DecB64(text); }
    }
}
