/*
 * Wraps one TCP connection for sending a whole file. Connect must run before WriteFile. WriteFile
 * streams the file in chunks and updates two public progress counters, and Dispose closes the
 * stream and the client.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.IO;

namespace PSVCore.Printing
{
    public class TcpFile : IDisposable
    {
        private TcpClient tcpCli;
        private NetworkStream netStream;
        /// <summary>
        /// Bytes written so far; updated after each chunk, so it ends equal to the total.
        /// </summary>
        public long lWriteFileBytesSent;
        /// <summary>
        /// File length, set at the start of WriteFile.
        /// </summary>
        public long lWriteFileTotalBytes;

        #region IDisposable Members

        public void Connect(string address, int port, int iMaxWaitSec)
        {
            tcpCli = new TcpClient();
            // Seconds are converted to milliseconds, e.g. 600 gives 600000.
            tcpCli.SendTimeout = iMaxWaitSec * 1000;
            tcpCli.ReceiveTimeout = iMaxWaitSec * 1000;
            // Disables Nagle batching, so each chunk is sent without waiting to coalesce.
            tcpCli.NoDelay = true;
            // Parse accepts only an address literal; a host name throws a FormatException.
            IPAddress ipAddr = IPAddress.Parse(address);
            tcpCli.Connect(ipAddr, port);
            netStream = tcpCli.GetStream();
        }

        /// <summary>
        /// Works even if Connect never ran, since each field is checked for null.
        /// </summary>
        public void Dispose()
        {
            if (netStream != null)
                netStream.Dispose();
            if (tcpCli != null)
                tcpCli.Close();
        }

        #endregion
        /// <summary>
        /// sends data in TcpClient.ReceiveBufferSize size blocks
        /// </summary>
        /// <param name="filename">max size is 2GB</param>
        public void WriteFile(string filename)
        {
            FileStream input = null;
            BinaryReader inputReader = null;
            try
            {
                FileInfo fileInfo = new FileInfo(filename); // Total file length
                lWriteFileTotalBytes = fileInfo.Length;
                // An empty file sends nothing and leaves the sent counter unchanged.
                if (lWriteFileTotalBytes == 0)
                    return;


                // The chunk size follows the client's receive buffer size, not its send buffer
                // size.
                int maxChunkSize = tcpCli.ReceiveBufferSize; // size of the data block we are sending at once
                input = new FileStream(filename, FileMode.Open, FileAccess.Read);
                inputReader = new BinaryReader(input); // we'll read with this
                long myStreamLength = input.Length; // Total file length 
                while (myStreamLength > 0)
                {
                    // Example: 20000 bytes with an 8192-byte buffer go out as 8192, 8192 and 3616.
                    int chunkSize = myStreamLength < maxChunkSize ? (int)myStreamLength : maxChunkSize;
                    byte[] chunk = inputReader.ReadBytes(chunkSize);
                    netStream.Write(chunk, 0, chunk.Length);
                    myStreamLength -= chunk.Length;
                    lWriteFileBytesSent = lWriteFileTotalBytes - myStreamLength;
                }

                inputReader.Close();
                input.Close();
            }
            finally
            {
                // clean up the streams
                if (inputReader != null)
                    inputReader.Close();
                // The streams may already be closed in the try block; closing them again here has
                // no effect.
                if (input != null)
                {
                    input.Close();
                    input.Dispose();
                }
            }
        }

    }
}
