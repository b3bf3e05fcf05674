using System.Collections.Generic;
using System.IO;
using PSVCore.Web;

namespace System
{
    /// <summary> Joining strings with a separator, as string.Join does. </summary>
    public static class StringArrayExtension
    {
        public static string Join(this IEnumerable<string> values, string separator)
        {
            return string.Join(separator, values);
        }

        public static string Join(this string[] values, string separator, int startIndex, int count)
        {
            return string.Join(separator, values, startIndex, count);
        }

        /// <summary> The text contains one of the values, ignoring case (see ContainsInv). </summary>
        public static bool ContainsPartOf(this string[] values, string text)
        {
            return text != null && text.ContainsInv(values);
        }
    }

    /// <summary> "{0}?GROUP={1:000}".Fill(a, b) is string.Format with the string as the format. </summary>
    public static class StringFormatExtension
    {
        public static string Fill(this string format, params object[] args)
        {
            return string.Format(format, args);
        }
    }

    /// <summary> Reads a stream from its position to its end. </summary>
    public static class StreamExtension
    {
        public static byte[] ReadToEnd(this Stream stream)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                stream.CopyTo(ms);
                return ms.ToArray();
            }
        }
    }
}

namespace System.Net
{
    /// <summary>
    /// Keeps the session cookies that a device's web server sets: each Set-Cookie header's
    /// name=value goes into the cookie list sent with the next request.
    /// </summary>
    public static class HttpWebResponseExtension
    {
        public static void SetCookies(this HttpWebResponse response, CookieList cookies)
        {
            string[] setCookies = response.Headers.GetValues("Set-Cookie");
            if (setCookies == null)
                return;
            foreach (string setCookie in setCookies)
            {
                string pair = setCookie.Split(';')[0];
                int eq = pair.IndexOf('=');
                if (eq > 0)
                    cookies.SetCookieValue(pair.Substring(0, eq), pair.Substring(eq + 1));
            }
        }
    }
}
