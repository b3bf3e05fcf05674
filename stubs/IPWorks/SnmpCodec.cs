// Part of the working replacement of the IPWorks SNMP manager, written from its callers: the BER
// encoding and decoding of SNMP v1/v2c messages (RFC 1157, RFC 3416) that Snmpmgr sends over UDP.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;

namespace nsoftware.IPWorks
{
    /// <summary>One variable binding: its OID, its BER type tag and its value.</summary>
    internal class SnmpVar
    {
        public const byte tInteger = 0x02, tOctetString = 0x04, tNull = 0x05, tObjectID = 0x06,
            tIPAddress = 0x40, tCounter32 = 0x41, tGauge32 = 0x42, tTimeTicks = 0x43, tOpaque = 0x44,
            tCounter64 = 0x46, tNoSuchObject = 0x80, tNoSuchInstance = 0x81, tEndOfMibView = 0x82;

        public string Oid = "";
        public int Type = tNull;
        // the value as the caller set it (text) or as the agent sent it (BER content bytes)
        string text;
        byte[] content;

        public string Text
        {
            get { return text ?? ContentToText(); }
            set { text = value; content = null; }
        }

        /// <summary>The value's bytes: the string's bytes for text types, the BER content else.</summary>
        public byte[] Bytes
        {
            get { return content ?? TextToContent(); }
            set { content = value; text = null; }
        }

        public void SetReceived(int type, byte[] value)
        {
            Type = type;
            content = value;
            text = null;
        }

        string ContentToText()
        {
            if (content == null) return "";
            switch (Type)
            {
                case tInteger:
                    return Ber.ToSigned(content).ToString(CultureInfo.InvariantCulture);
                case tCounter32: case tGauge32: case tTimeTicks: case tCounter64:
                    return Ber.ToUnsigned(content).ToString(CultureInfo.InvariantCulture);
                case tObjectID:
                    return Ber.DecodeOid(content);
                case tIPAddress:
                    return content.Length == 4 ? new IPAddress(content).ToString() : "";
                case tOctetString: case tOpaque:
                    return Ber.BytesToText(content);
                default:
                    return "";
            }
        }

        byte[] TextToContent()
        {
            string s = text ?? "";
            switch (Type)
            {
                case tInteger:
                    return Ber.FromSigned(s.Length == 0 ? 0 : long.Parse(s, CultureInfo.InvariantCulture));
                case tCounter32: case tGauge32: case tTimeTicks: case tCounter64:
                    return Ber.FromUnsigned(s.Length == 0 ? 0 : ulong.Parse(s, CultureInfo.InvariantCulture));
                case tObjectID:
                    return Ber.EncodeOid(s);
                case tIPAddress:
                    return IPAddress.Parse(s).GetAddressBytes();
                case tOctetString: case tOpaque:
                    return Encoding.UTF8.GetBytes(s);
                default:
                    return new byte[0];
            }
        }
    }

    /// <summary>One decoded SNMP message.</summary>
    internal class SnmpPdu
    {
        public int Version;
        public string Community;
        public byte PduType;
        public int RequestId, ErrorStatus, ErrorIndex;
        public List<SnmpVar> Vars = new List<SnmpVar>();
    }

    internal static class Ber
    {
        public const byte tSequence = 0x30, pduGet = 0xA0, pduGetNext = 0xA1, pduResponse = 0xA2,
            pduSet = 0xA3;

        static readonly string[] errorNames = {
            "noError", "tooBig", "noSuchName", "badValue", "readOnly", "genErr", "noAccess",
            "wrongType", "wrongLength", "wrongEncoding", "wrongValue", "noCreation",
            "inconsistentValue", "resourceUnavailable", "commitFailed", "undoFailed",
            "authorizationError", "notWritable", "inconsistentName" };

        public static string ErrorText(int status)
        {
            return status >= 0 && status < errorNames.Length ? errorNames[status] : "error " + status;
        }

        /// <summary>Octet strings as text: UTF-8 when the bytes are valid UTF-8, else one char a byte.</summary>
        public static string BytesToText(byte[] b)
        {
            try { return new UTF8Encoding(false, true).GetString(b); }
            catch (ArgumentException) { return Encoding.GetEncoding(28591).GetString(b); }
        }

        #region encoding
        public static byte[] Tlv(int tag, byte[] content)
        {
            MemoryStream ms = new MemoryStream();
            ms.WriteByte((byte)tag);
            int len = content.Length;
            if (len < 0x80) ms.WriteByte((byte)len);
            else
            {
                byte[] lb = FromUnsigned((ulong)len);
                if (lb[0] == 0) lb = Sub(lb, 1, lb.Length - 1);
                ms.WriteByte((byte)(0x80 | lb.Length));
                ms.Write(lb, 0, lb.Length);
            }
            ms.Write(content, 0, len);
            return ms.ToArray();
        }

        static byte[] Concat(params byte[][] parts)
        {
            MemoryStream ms = new MemoryStream();
            foreach (byte[] p in parts) ms.Write(p, 0, p.Length);
            return ms.ToArray();
        }

        public static byte[] FromSigned(long v)
        {
            List<byte> b = new List<byte>();
            do { b.Insert(0, (byte)(v & 0xFF)); v >>= 8; }
            while (!((v == 0 && (b[0] & 0x80) == 0) || (v == -1 && (b[0] & 0x80) != 0)));
            return b.ToArray();
        }

        public static byte[] FromUnsigned(ulong v)
        {
            List<byte> b = new List<byte>();
            do { b.Insert(0, (byte)(v & 0xFF)); v >>= 8; } while (v != 0);
            if ((b[0] & 0x80) != 0) b.Insert(0, 0);
            return b.ToArray();
        }

        public static byte[] EncodeOid(string oid)
        {
            string[] parts = oid.Trim().Trim('.').Split('.');   // a caller walks a column by its prefix ("...2.1.")
            if (parts.Length < 2) throw new IPWorksException(ErrCodes.BadOid, "Invalid OID: " + oid);
            List<ulong> arcs = new List<ulong>();
            foreach (string p in parts) arcs.Add(ulong.Parse(p, CultureInfo.InvariantCulture));
            MemoryStream ms = new MemoryStream();
            WriteBase128(ms, arcs[0] * 40 + arcs[1]);
            for (int i = 2; i < arcs.Count; i++) WriteBase128(ms, arcs[i]);
            return ms.ToArray();
        }

        static void WriteBase128(MemoryStream ms, ulong v)
        {
            List<byte> b = new List<byte>();
            b.Add((byte)(v & 0x7F));
            for (v >>= 7; v != 0; v >>= 7) b.Insert(0, (byte)(0x80 | (v & 0x7F)));
            ms.Write(b.ToArray(), 0, b.Count);
        }

        /// <summary>
        /// A whole message. Get and GetNext carry NULL values; Set carries each value by its type.
        /// </summary>
        public static byte[] EncodeMessage(int version, string community, byte pduType, int requestId,
            IList<SnmpVar> vars)
        {
            MemoryStream vbl = new MemoryStream();
            foreach (SnmpVar v in vars)
            {
                byte[] value = pduType == pduSet ? Tlv(v.Type, v.Bytes) : Tlv(SnmpVar.tNull, new byte[0]);
                byte[] vb = Tlv(tSequence, Concat(Tlv(SnmpVar.tObjectID, EncodeOid(v.Oid)), value));
                vbl.Write(vb, 0, vb.Length);
            }
            byte[] pdu = Tlv(pduType, Concat(Tlv(SnmpVar.tInteger, FromSigned(requestId)),
                Tlv(SnmpVar.tInteger, FromSigned(0)), Tlv(SnmpVar.tInteger, FromSigned(0)),
                Tlv(tSequence, vbl.ToArray())));
            return Tlv(tSequence, Concat(Tlv(SnmpVar.tInteger, FromSigned(version)),
                Tlv(SnmpVar.tOctetString, Encoding.UTF8.GetBytes(community ?? "")), pdu));
        }
        #endregion

        #region decoding
        public static long ToSigned(byte[] b)
        {
            long v = b.Length > 0 && (b[0] & 0x80) != 0 ? -1 : 0;
            foreach (byte x in b) v = (v << 8) | x;
            return v;
        }

        public static ulong ToUnsigned(byte[] b)
        {
            ulong v = 0;
            foreach (byte x in b) v = (v << 8) | x;
            return v;
        }

        public static string DecodeOid(byte[] b)
        {
            StringBuilder sb = new StringBuilder();
            ulong v = 0;
            bool first = true;
            foreach (byte x in b)
            {
                v = (v << 7) | (uint)(x & 0x7F);
                if ((x & 0x80) != 0) continue;
                if (first)
                {
                    ulong a = v < 80 ? v / 40 : 2;
                    sb.Append(a).Append('.').Append(v - a * 40);
                    first = false;
                }
                else sb.Append('.').Append(v);
                v = 0;
            }
            return sb.ToString();
        }

        static byte[] Sub(byte[] b, int start, int len)
        {
            byte[] r = new byte[len];
            Array.Copy(b, start, r, 0, len);
            return r;
        }

        /// <summary>Reads one TLV at pos; returns the content and moves pos past it.</summary>
        static byte[] Read(byte[] b, ref int pos, out int tag)
        {
            tag = b[pos++];
            int len = b[pos++];
            if ((len & 0x80) != 0)
            {
                int n = len & 0x7F;
                len = 0;
                for (int i = 0; i < n; i++) len = (len << 8) | b[pos++];
            }
            if (len < 0 || pos + len > b.Length) throw new IPWorksException(ErrCodes.BadPacket, "Malformed SNMP packet");
            byte[] content = Sub(b, pos, len);
            pos += len;
            return content;
        }

        static byte[] Expect(byte[] b, ref int pos, int tag)
        {
            int t;
            byte[] c = Read(b, ref pos, out t);
            if (t != tag) throw new IPWorksException(ErrCodes.BadPacket, "Malformed SNMP packet");
            return c;
        }

        /// <summary>Decodes a v1/v2c message holding a PDU of the request/response form.</summary>
        public static SnmpPdu DecodeMessage(byte[] packet)
        {
            int pos = 0;
            byte[] msg = Expect(packet, ref pos, tSequence);
            SnmpPdu r = new SnmpPdu();
            pos = 0;
            r.Version = (int)ToSigned(Expect(msg, ref pos, SnmpVar.tInteger));
            // An SNMPv3 message has a header sequence at this position instead of the community
            // string, so Expect throws BadPacket here; IPWorks's secure SNMP manager decodes v3
            // messages.
            r.Community = BytesToText(Expect(msg, ref pos, SnmpVar.tOctetString));
            int pduTag;
            byte[] pdu = Read(msg, ref pos, out pduTag);
            r.PduType = (byte)pduTag;
            pos = 0;
            r.RequestId = (int)ToSigned(Expect(pdu, ref pos, SnmpVar.tInteger));
            r.ErrorStatus = (int)ToSigned(Expect(pdu, ref pos, SnmpVar.tInteger));
            r.ErrorIndex = (int)ToSigned(Expect(pdu, ref pos, SnmpVar.tInteger));
            byte[] vbl = Expect(pdu, ref pos, tSequence);
            pos = 0;
            while (pos < vbl.Length)
            {
                byte[] vb = Expect(vbl, ref pos, tSequence);
                int p = 0, type;
                SnmpVar v = new SnmpVar();
                v.Oid = DecodeOid(Expect(vb, ref p, SnmpVar.tObjectID));
                byte[] value = Read(vb, ref p, out type);
                v.SetReceived(type, value);
                r.Vars.Add(v);
            }
            return r;
        }
        #endregion
    }
}
