/*
 * Serves HTTP on port 8888 in a blocking loop, answering "/" with a short text page and "/scan"
 * with the bytes of the file whose path AcquireImage returns. Requests are handled one at a time
 * on the calling thread, so Start does not return unless the listener itself throws.
 */
using System;
using System.IO;
using System.Net;
using System.Text;

namespace PSVCore.Printing
{
    class HttpPrintListener:PsvCoreBase
    {
        static void w1(string s)
        {
            TraceUtil.LogMessage(s);
        }

        public static void Start()
        {
            try
            {
                HttpListener listener = new HttpListener();

                listener.Prefixes.Add("http://+:8888/"); 
                listener.Start();
                while (true)
                {
                    // GetContext blocks until the next request arrives.
                    HttpListenerContext context = listener.GetContext();
                    try
                    {
                        if (context.Request.RawUrl == "/")
                            SendIndex(context);
                        else if (context.Request.RawUrl == "/scan")
                        {
                            w1("Scan request...");
                            string path = AcquireImage();
                            w1("Send image back: " + path);
                            SendImageFile(context, path);
                        }

                        // Closing sends the response; any other path gets an empty body with the
                        // default status.
                        context.Response.Close();
                    }
                    catch (Exception e)
                    {
                        TraceUtil.LogError(e);
                        // Abort drops the connection instead of finishing a partly written
                        // response.
                        context.Response.Abort();
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached when setup or GetContext fails; the loop then ends and Start returns.
                TraceUtil.LogError(ex);
            }
        }

        private static void SendIndex(HttpListenerContext context)
        {
            string responseString = "Hello!";
            byte[] buffer = System.Text.Encoding.ASCII.GetBytes(responseString);
            // The length is set before writing so the body is sent with a fixed length.
            context.Response.ContentLength64 = buffer.Length;
            context.Response.ContentType = "text/html";
            context.Response.OutputStream.Write(buffer, 0, buffer.Length);
        }

        private static void SendImageFile(HttpListenerContext context, string temporaryPath)
        {
            // The whole file is read into memory; a missing file throws here and the caller aborts
            // the response.
            byte[] buffer = File.ReadAllBytes(temporaryPath);
            context.Response.ContentLength64 = buffer.Length;
            context.Response.ContentType = "image/jpeg";
            context.Response.OutputStream.Write(buffer, 0, buffer.Length);
        }

        private static string AcquireImage()
        {
            return @"d:\tmp\lh6.jpg";
        }
    }
}
