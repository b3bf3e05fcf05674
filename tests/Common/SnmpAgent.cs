/*
 * The thread started by the constructor receives each datagram. Answer unwraps the BER message
 * down to its variable bindings, records their OIDs, looks them up in the OID-sorted table that
 * Str, Bytes and Int fill, and builds a GetResponse that Serve sends after Delay. Read and Write
 * handle tag-length-value framing, EncodeOid and DecodeOid the OID bytes, and CompareOid the
 * numeric order that GetNext walks. Dispose closes the socket, which ends the thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Tests.Common
{
    // A printer's SNMP v1 agent on 127.0.0.1 for the tests: answers Get, GetNext and Set from its
    // own table with minimal BER (noSuchName, error index of the first unknown OID, for a missing
    // one) and records the OIDs of every request; Delay (ms) makes it answer as a slow printer.
    public sealed class SnmpAgent : IDisposable
    {
        readonly UdpClient udp;
        readonly Thread thread;
        /// <summary>
        /// Keyed by OID in numeric arc order (CompareOid), so enumerating the keys gives the walk
        /// order of GetNext; each value is a BER tag (0x04 octet string or 0x02 integer) with its
        /// content bytes.
        /// </summary>
        readonly SortedDictionary<string, Tuple<byte, byte[]>> table =
            new SortedDictionary<string, Tuple<byte, byte[]>>(Comparer<string>.Create(CompareOid));
        /// <summary>
        /// One entry per answered request, holding its OIDs in request order; requests refused for
        /// their community are not recorded. The serving thread adds entries under a lock on the
        /// list.
        /// </summary>
        public readonly List<List<string>> Requests = new List<List<string>>();
        /// <summary>
        /// Null accepts any community; otherwise a request with another community gets no reply at
        /// all.
        /// </summary>
        public string Community;
        public int Delay;

        /// <summary>
        /// Port 0 lets the system choose a free port, read back through Port; the tests that pass
        /// 161 need that port free on the loopback address.
        /// </summary>
        public SnmpAgent(int port = 0)
        {
            udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
            thread = new Thread(Serve) { IsBackground = true };
            thread.Start();
        }

        public int Port => ((IPEndPoint)udp.Client.LocalEndPoint).Port;

        public SnmpAgent Str(string oid, string value) => Set(oid, 0x04, Encoding.ASCII.GetBytes(value));
        public SnmpAgent Bytes(string oid, params byte[] value) => Set(oid, 0x04, value);
        public SnmpAgent Int(string oid, int value)
        {
            // Big-endian two's-complement content with leading zero bytes dropped but at least one
            // byte kept: 123456 (0x0001E240) gives 01 E2 40.
            var b = BitConverter.GetBytes(value).Reverse().SkipWhile((x, i) => i < 3 && x == 0).ToArray();
            // For a non-negative value, a leading byte with its top bit set would read as
            // negative, so a zero is put in front: 200 gives 00 C8.
            if (b[0] >= 0x80) b = new byte[] { 0 }.Concat(b).ToArray();
            return Set(oid, 0x02, b);
        }
        /// <summary>
        /// Replaces any earlier value of the OID and returns the agent, so calls can be chained.
        /// </summary>
        SnmpAgent Set(string oid, byte tag, byte[] value) { table[oid] = Tuple.Create(tag, value); return this; }
        public string Text(string oid) => Encoding.ASCII.GetString(table[oid].Item2);

        void Serve()
        {
            while (true)
            {
                IPEndPoint from = null;
                byte[] packet;
                // Receive throws once Dispose closes the socket, which ends this loop and the
                // thread.
                try { packet = udp.Receive(ref from); } catch { return; }
                try
                {
                    byte[] reply = Answer(packet);
                    // The request is already recorded and any Set already applied before this
                    // wait, so a client that times out still leaves its trace.
                    Thread.Sleep(Delay);
                    if (reply != null) udp.Send(reply, reply.Length, from);
                }
                catch (Exception) { }
            }
        }

        byte[] Answer(byte[] packet)
        {
            int pos = 0;
            // The outer SEQUENCE's content holds version, community and PDU in that order; the
            // PDU's own tag (0xA0 Get, 0xA1 GetNext, 0xA3 Set) picks the handling below.
            byte[] msg = Read(packet, ref pos, out _);
            pos = 0;
            byte[] version = Read(msg, ref pos, out _);
            string community = Encoding.ASCII.GetString(Read(msg, ref pos, out _));
            byte pduType;
            byte[] pdu = Read(msg, ref pos, out pduType);
            if (Community != null && community != Community) return null;
            pos = 0;
            byte[] reqId = Read(pdu, ref pos, out _);
            // The request's error status and error index are skipped.
            Read(pdu, ref pos, out _);
            Read(pdu, ref pos, out _);
            byte[] vbs = Read(pdu, ref pos, out _);
            var oids = new List<string>();
            var sent = new List<Tuple<byte, byte[]>>();
            // Each binding is a SEQUENCE of an OID and a value: the value to write for a Set,
            // normally NULL otherwise.
            for (int p = 0; p < vbs.Length;)
            {
                byte[] vb = Read(vbs, ref p, out _);
                int q = 0;
                oids.Add(DecodeOid(Read(vb, ref q, out _)));
                byte tag;
                byte[] v = Read(vb, ref q, out tag);
                sent.Add(Tuple.Create(tag, v));
            }
            lock (Requests) Requests.Add(oids);

            int error = 0, index = 0;
            var outVbs = new MemoryStream();
            for (int i = 0; i < oids.Count; i++)
            {
                string oid = oids[i];
                Tuple<byte, byte[]> value;
                if (pduType == 0xA1)
                {
                    // GetNext answers with the first stored OID numerically after the one asked,
                    // and names that OID in the reply; past the last key none is found, which
                    // counts as noSuchName.
                    oid = table.Keys.FirstOrDefault(k => CompareOid(k, oids[i]) > 0);
                    value = oid == null ? null : table[oid];
                }
                else table.TryGetValue(oid, out value);
                // Error status 2 is noSuchName; the index is 1-based and names only the first OID
                // that failed.
                if (value == null && error == 0) { error = 2; index = i + 1; }
                // A Set on a known OID answers with the value it was sent.
                if (pduType == 0xA3 && value != null) value = sent[i];
                Write(outVbs, 0x30, Tlv(0x06, EncodeOid(oid ?? oids[i])).Concat(
                    value == null ? new byte[] { 0x05, 0 } : Tlv(value.Item1, value.Item2)).ToArray());
            }
            // A Set writes all its values or none: one unknown OID leaves the whole table
            // unchanged.
            if (pduType == 0xA3 && error == 0)
                for (int i = 0; i < oids.Count; i++) table[oids[i]] = sent[i];
            if (error != 0)   // v1: on an error the request's bindings come back as sent
            {
                outVbs = new MemoryStream();
                foreach (string oid in oids)
                    Write(outVbs, 0x30, Tlv(0x06, EncodeOid(oid)).Concat(new byte[] { 0x05, 0 }).ToArray());
            }
            // The request id is echoed as its raw bytes; error and index are each written as one
            // content byte.
            byte[] body = Tlv(0x02, reqId).Concat(Tlv(0x02, new[] { (byte)error }))
                .Concat(Tlv(0x02, new[] { (byte)index })).Concat(Tlv(0x30, outVbs.ToArray())).ToArray();
            byte[] all = Tlv(0x02, version).Concat(Tlv(0x04, Encoding.ASCII.GetBytes(community)))
                .Concat(Tlv(0xA2, body)).ToArray();
            return Tlv(0x30, all);
        }

        static byte[] Read(byte[] b, ref int pos, out byte tag)
        {
            // Only single-byte tags are read. A length byte of 0x80 or more gives, in its low
            // bits, the count of big-endian length bytes that follow: 82 01 2C is 300.
            tag = b[pos++];
            int len = b[pos++];
            if (len >= 0x80)
            {
                int n = len & 0x7F;
                len = 0;
                for (int i = 0; i < n; i++) len = (len << 8) | b[pos++];
            }
            byte[] content = new byte[len];
            Array.Copy(b, pos, content, 0, len);
            pos += len;
            return content;
        }

        static byte[] Tlv(byte tag, byte[] content)
        {
            var m = new MemoryStream();
            Write(m, tag, content);
            return m.ToArray();
        }

        static void Write(MemoryStream m, byte tag, byte[] content)
        {
            m.WriteByte(tag);
            // Short form under 128 bytes, otherwise always the two-byte long form 0x82, which
            // holds up to 65535 bytes.
            if (content.Length < 0x80) m.WriteByte((byte)content.Length);
            else { m.WriteByte(0x82); m.WriteByte((byte)(content.Length >> 8)); m.WriteByte((byte)content.Length); }
            m.Write(content, 0, content.Length);
        }

        static string DecodeOid(byte[] b)
        {
            // The first byte holds the first two arcs as 40*X+Y: 0x2B (43) is 1.3. Later arcs are
            // base-128 groups, a set top bit meaning more follow: 82 37 is 2*128+55 = 311.
            var parts = new List<long> { b[0] / 40, b[0] % 40 };
            long v = 0;
            for (int i = 1; i < b.Length; i++)
            {
                v = (v << 7) | (uint)(b[i] & 0x7F);
                if ((b[i] & 0x80) == 0) { parts.Add(v); v = 0; }
            }
            return string.Join(".", parts);
        }

        static byte[] EncodeOid(string oid)
        {
            long[] p = oid.Split('.').Select(long.Parse).ToArray();
            var m = new List<byte> { (byte)(p[0] * 40 + p[1]) };
            foreach (long x in p.Skip(2))
            {
                var chunk = new List<byte> { (byte)(x & 0x7F) };
                // Higher groups go in front of the last 7 bits, each with the continuation bit
                // set: 311 gives 82 37.
                for (long y = x >> 7; y > 0; y >>= 7) chunk.Insert(0, (byte)(0x80 | (y & 0x7F)));
                m.AddRange(chunk);
            }
            return m.ToArray();
        }

        static int CompareOid(string a, string b)
        {
            // Arcs compare as numbers, not text: 1.3.6.1.9 comes before 1.3.6.1.10, and a prefix
            // comes before its longer OIDs, so 1.3.6 is before 1.3.6.1.
            long[] x = a.Split('.').Select(long.Parse).ToArray(), y = b.Split('.').Select(long.Parse).ToArray();
            for (int i = 0; i < Math.Min(x.Length, y.Length); i++)
                if (x[i] != y[i]) return x[i].CompareTo(y[i]);
            return x.Length.CompareTo(y.Length);
        }

        public void Dispose()
        {
            udp.Close();
            // Waits at most one second for the thread to leave Serve.
            thread.Join(1000);
        }
    }
}
