/*
 * Converts between UTF-8 text and gzip bytes in memory, and opens text writers and readers on
 * files that may be gzip-compressed. Gzip and UnGzip are inverses: the bytes from Gzip, passed to
 * UnGzip, give the text back. The nested wrappers expose their StreamWriter or StreamReader as a
 * public field; callers write or read through that field and then dispose the wrapper, which
 * disposes the whole chain of streams down to the file.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace PSVCore
{
    /// <summary>
    /// Plain gzip (.gz) data and text files, UTF-8.
    /// </summary>
    public class GzipUtil
    {
        public static byte[] Gzip(string text)
        {
            var ms = new MemoryStream();
            // leaveOpen is true, so ending this block flushes the gzip trailer into ms without
            // closing it; ToArray has to come after the block, or the output would lack its final
            // gzip data.
            using (var zip = new GZipStream(ms, CompressionMode.Compress, true))
            {
                byte[] buffer = Encoding.UTF8.GetBytes(text);
                zip.Write(buffer, 0, buffer.Length);
            }
            return ms.ToArray();
        }

        public static string UnGzip(byte[] data)
        {
            // Decompressing data that is not gzip makes the read throw; the reader consumes the
            // whole decompressed stream.
            using (var zip = new GZipStream(new MemoryStream(data), CompressionMode.Decompress))
            using (var sr = new StreamReader(zip, Encoding.UTF8))
                return sr.ReadToEnd();
        }

        /// <summary>
        /// A text writer on a file, gzip-compressed when gzip is true.
        /// </summary>
        public class StreamFileWriter : IDisposable
        {
            public StreamWriter sw;

            public StreamFileWriter(string filename, bool gzip)
            {
                Stream fs = File.Create(filename);
                // With gzip the GZipStream wraps the file stream, so the file holds a complete
                // gzip stream only after Dispose writes the trailer.
                if (gzip)
                    fs = new GZipStream(fs, CompressionMode.Compress);
                sw = new StreamWriter(fs, Encoding.UTF8);
            }

            public void Dispose()
            {
                // Disposing the writer closes every stream beneath it, including the file.
                sw.Dispose();
            }
        }

        /// <summary>
        /// A text reader on a file, gzip-compressed when gzip is true.
        /// </summary>
        public class StreamFileReader : IDisposable
        {
            public StreamReader sr;

            public StreamFileReader(string filename, bool gzip)
            {
                Stream fs = File.OpenRead(filename);
                if (gzip)
                    fs = new GZipStream(fs, CompressionMode.Decompress);
                sr = new StreamReader(fs, Encoding.UTF8);
            }

            public void Dispose()
            {
                sr.Dispose();
            }
        }
    }
}
