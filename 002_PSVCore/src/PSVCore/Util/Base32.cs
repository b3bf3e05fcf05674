/*
 * Converts bytes to and from a 32-symbol text code made of the digits and the letters A to Z
 * without I, L, O and U. It also computes EHash, a hashed-then-encrypted signature carried as that
 * text. Encode and Decode expand bytes into arrays of single bits and regroup them, five at a time
 * for characters and eight at a time for bytes. Hex2Bytes and Bytes2Hex work one character per
 * byte.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace PSVCore.Util
{
    public class Base32
    {
        const int iCode0 = 48;
        const bool bUpper = true;
        static int iCodeA { get { return 65; } }
        /// <summary>
        /// Pads the bit string at the front with zeros to a multiple of five, using pad as the
        /// write position so data bits follow the zeros. Each 5-bit group 0-31 then maps to '0'-'9'
        /// or 'A'-'V'. For example, byte 0xFF becomes 0011111111, giving groups 7 and 31, so "7V".
        /// An empty array leaves s null and returns null.
        /// </summary>
        public static string Encode(byte[] ba)
        {
            int nBits = ba.Length * 8;
            int rem = (nBits % 5);
            int pad = (rem == 0) ? 0 : 5 - rem;
            byte[] abits = new byte[nBits + pad];
            for (int i = 0; i < pad; i++)
                abits[i] = 0;
            foreach (byte b in ba)
            {
                int bi = b;
                for (int j = 0; j < 8; j++)
                {
                    abits[pad++] = (byte)((bi >> (7 - j)) % 2);
                }
            }
            string s = null;
            for (int k = 0; k < abits.Length - 4; k += 5)
            {
                int x = abits[k] * 16 + abits[k + 1] * 8
                    + abits[k + 2] * 4 + abits[k + 3] * 2
                    + abits[k + 4];
                int xx = (x < 10) ? (iCode0 + x) : (iCodeA + x - 10);
                switch (xx)
                {
                    case 85: xx = 90; break;
                    case 79: xx = 89; break;
                    case 76: xx = 88; break;
                    case 73: xx = 87; break;
                }
                s += (char)xx;
            }

            return s;
        }
        public static byte[] Decode(string sEnc)
        {
            if (string.IsNullOrEmpty(sEnc))
                return null;
            sEnc = sEnc.Replace("-", "");
            sEnc = sEnc.ToUpper();

            byte[] ab = System.Text.Encoding.ASCII.GetBytes(sEnc);
            int nBits = ab.Length * 5;
            byte[] abBits = new byte[nBits];
            for (int j = 0; j < ab.Length; j++)
            {
                int i = ab[j];
                switch (i)
                {
                    case 90: i = 85; break;
                    case 89: i = 79; break;
                    case 88: i = 76; break;
                    case 87: i = 73; break;
                    case 85: i = 86; break; // U -> V
                    case 79: i = 48; break; // O -> 0
                    case 76: i = 49; break; //  L -> 1
                    case 73: i = 49; break; // I -> 1
                }
                if (i >= iCode0 && i <= 57)
                    i -= iCode0;
                else if (i >= iCodeA && i <= iCodeA + 22)
                {
                    i -= iCodeA;
                    i += 10;
                }
                else
                    return null;

                for (int k = 4; k >= 0; k-- )
                {

                    abBits[j * 5 + (4 - k)] = (byte)((i >> k) % 2);
                }
            }
            int pad = nBits % 8;
            List<byte> abb = new List<byte>();
            for (int j = pad; j < abBits.Length - 7; j += 8)
            {
                int i = abBits[j] * 128 + abBits[j + 1] * 64
                    + abBits[j + 2] * 32 + abBits[j + 3] * 16
                    + abBits[j + 4] * 8 + abBits[j + 5] * 4
                    + abBits[j + 6] * 2 + abBits[j + 7];
                abb.Add((byte)i);
            }
            return abb.ToArray();
        }
        /// <summary>
        /// Each character becomes one byte holding its digit value, not two characters per byte:
        /// "1F" gives {1, 15}.
        /// </summary>
        public static byte[] Hex2Bytes(string str)
        {
            if (string.IsNullOrEmpty(str))
                return null;
            List<byte> listBuf = new List<byte>();
            byte b;
            foreach (char c in str.ToUpper().ToCharArray())
            {
                b = (byte)(c >= '0' && c <= '9' ? c - iCode0 : (c - 'A') + 10);
                listBuf.Add(b);
            }
            return listBuf.ToArray();
        }
        /// <summary>
        /// Reverses Hex2Bytes one byte per character, mapping 0-9 to digits and 10-15 to A-F.
        /// </summary>
        public static string Bytes2Hex(byte[] bytes)
        {
            string s = "";
            foreach (byte b in bytes)
            {
                s += (char)(b >= 0 && b <= 9 ? iCode0 + b : 'A' + b - 10);
            }
            return s;
        }
    }
    /// <summary>
    /// A signature over data bound to a computer id and a timestamp string: the SHA-256 of data
    /// followed by the ASCII of compId + sdtz, encrypted with RdUtil's stored key and
    /// Base32-encoded into digsig. The parameterless form takes the id from WMIutil.GetCompId and
    /// the time from DateTimeUtil.UtcNowDateTime. Both values are kept in fields, and the
    /// three-argument constructor recomputes the same digsig from them.
    /// </summary>
    public class EHash
    {
        public string compId;
        public string sdtz;
        public string digsig;
        public EHash(byte[] data)
        {
            CalcDigSig(data, WMIutil.GetCompId(), DateTimeUtil.UtcNowDateTime());
        }
        public EHash(byte[] data, string compId, string sdtz)
        {
            CalcDigSig(data, compId, sdtz);
        }
        void CalcDigSig(byte[] data, string compId, string sdtz)
        {
            this.compId = compId;
            this.sdtz = sdtz;
            byte[] bsdt = Encoding.ASCII.GetBytes(compId + sdtz);
            byte[] bmsg = new byte[data.Length + bsdt.Length];
            Buffer.BlockCopy(data, 0, bmsg, 0, data.Length);
            Buffer.BlockCopy(bsdt, 0, bmsg, data.Length, bsdt.Length);
            var sha256 = new System.Security.Cryptography.SHA256Managed();
            byte[] bhash = sha256.ComputeHash(bmsg);
            byte[] be = RdUtil.RdEnc(bhash);
            // The 32-byte hash encrypts to 48 bytes under the default 128-bit block and PKCS7
            // padding, which Encode turns into 77 characters.
            digsig = Base32.Encode(be);
        }
    }
}
