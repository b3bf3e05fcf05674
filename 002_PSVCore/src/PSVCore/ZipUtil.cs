/*
 * Gzips strings into a byte array prefixed with the original byte length, restores them, and
 * offers Base64 string forms of both.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using PSVCore;

namespace PSVCore
{
    public class ZipUtil
    {
        public static string GzCompressUtf8Base64(string text)
        {
            return Convert.ToBase64String(GzCompress(text, Encoding.UTF8));
        }
        public static string GzDecompressBase64Utf8(string compressedText)
        {
            return GzDecompress(Convert.FromBase64String(compressedText), Encoding.UTF8);
        }

        public static byte[] GzCompress(string text)
        {
            return GzCompress( text, Encoding.UTF8);
        }

        public static byte[] GzCompress(string text, Encoding encoding)
        {
            // Null text gives null, not an empty array.
            if (text == null)
                return null;

            byte[] buffer = encoding.GetBytes(text);
            var ms = new MemoryStream();
            // leaveOpen is true so the memory stream stays usable after the gzip stream is
            // disposed, which is what flushes its final block.
            using (var zip = new GZipStream(ms, CompressionMode.Compress, true))
            {
                zip.Write(buffer, 0, buffer.Length);
            }

            ms.Position = 0;
            var outStream = new MemoryStream();

            var compressed = new byte[ms.Length];
            ms.Read(compressed, 0, compressed.Length);

            // The layout is a 4-byte length of the uncompressed bytes, as BitConverter writes it,
            // followed by the gzip stream; "abc" in UTF-8 gives length 3 followed by the
            // compressed data.
            var gzBuffer = new byte[compressed.Length + 4];
            System.Buffer.BlockCopy(compressed, 0, gzBuffer, 4, compressed.Length);
            System.Buffer.BlockCopy(BitConverter.GetBytes(buffer.Length), 0, gzBuffer, 0, 4);
            return gzBuffer;
        }

        public static string GzDecompress(byte[] data)
        {
            return GzDecompress(data, Encoding.UTF8);
        }

        public static string GzDecompress(byte[] data, Encoding encoding)
        {
            if (data == null)
                return null;

            using (var ms = new MemoryStream())
            {
                // The length prefix sizes the output buffer; the loop reads until the buffer is
                // full or the gzip data ends.
                int msgLength = BitConverter.ToInt32(data, 0);
                ms.Write(data, 4, data.Length - 4);

                var buffer = new byte[msgLength];

                ms.Position = 0;
                using (var zip = new GZipStream(ms, CompressionMode.Decompress))
                {
                    int offset = 0, read;
                    while (offset < buffer.Length && (read = zip.Read(buffer, offset, buffer.Length - offset)) > 0)
                        offset += read;
                }

                // Must decode with the encoding used to compress, since the prefix counts bytes,
                // not characters.
                return encoding.GetString(buffer);
            }
        }
    }
    
}
