/*
 * Static helpers over HttpContext.Current for writing to the response and reading request values.
 * The writers w, wtd and wError go through isWeb. isWeb records on its first read whether a
 * context existed, and it keeps that answer for the life of the process. wf checks the context on
 * every call and also flushes. The query helpers all build on q and convert its string into a
 * trimmed value, a flag, an int with or without a range, or a date.
 */
using System;
using System.Web;

namespace PSVCore.Web
{
    public class Hx
    {
        /// <summary>
        /// Null until isWeb is first read, and fixed after that.
        /// </summary>
        private static bool? _isWeb = null;
        public static bool isWeb { get { if (!_isWeb.HasValue) _isWeb = null != HttpContext.Current; return _isWeb.Value; } }

        public static void w(string s) 
        { 
            // Both checks are needed, because isWeb may have been cached as true while no context
            // exists on the current thread.
            if (isWeb && HttpContext.Current != null) 
                HttpContext.Current.Response.Write(s); 
        }

        public static void wf(string s) 
        { 
            if (HttpContext.Current != null) 
            {
                HttpContext.Current.Response.Write(s); 
                HttpContext.Current.Response.Flush();
            }
        }

        public static void wtd(string s) { w("<td>" + s + "</td>"); }
        public static void wError(Exception ex) { w("<p style='color:red'>Error: " + ex.Message + "</p>"); }

        public static HttpResponse Response
        {
            get
            {
                if (HttpContext.Current == null || HttpContext.Current.Response == null)
                    return null;
                return HttpContext.Current.Response;
            }
        }

        public static bool IsClientConnected
        {
            // Reports true when there is no context or response, so callers outside a request
            // always see a connected client.
            get { return HttpContext.Current == null || HttpContext.Current.Response == null || HttpContext.Current.Response.IsClientConnected; }
        }

        /// <summary>
        /// The Request indexer searches the query string, form, cookies and server variables in
        /// turn. This helper assumes a current context.
        /// </summary>
        public static string q(string name) { return HttpContext.Current.Request[name]; }

        public static string q(string name, string defaultValue) { return q(name) ?? defaultValue; }

        public static string qs(string name) { string s = q(name); return s == null ? "" : s.Trim(); }
        /// <summary>
        /// True for any non-empty value, including "0" or "false".
        /// </summary>
        public static bool bq(string name) { return string.IsNullOrEmpty(q(name)) ? false : true; }
        
        /// <summary>
        /// A missing or non-numeric value gives 0, so a literal 0 cannot be told apart from
        /// absence.
        /// </summary>
        public static int qi0(string name) { int i; return int.TryParse(q(name), out i) ? i : 0; }
        public static int? qiN(string name) { int i; return int.TryParse(q(name), out i) ? (int?)i : null; }
        /// <summary>
        /// For example, a value of 15 with min 1 and max 10 becomes null, and defautValue is
        /// returned. A value of 5 is returned as it is.
        /// </summary>
        public static int? qiN(string name, int? minValue, int? maxValue, int? defautValue) 
        { 
            // returns defaultValue if the input value is null or value is not between minValue and maxValue
            int? n = qiN(name);
            if (n != null)
            {
                if (minValue != null && n < minValue)
                    n = null;
                else if (maxValue != null && n > maxValue)
                    n = null;
            }

            return n != null ? n : defautValue;
        }

        /// <summary>
        /// An empty value gives null and a missing one gives defaultValue. Anything else goes to
        /// DateTime.Parse, which throws on text it cannot read.
        /// </summary>
        public static DateTime? qdtN(string name, DateTime? defaultValue) { string s = q(name); if (s == "") return null; return s == null ? defaultValue : DateTime.Parse(s); }

        public static string RequestStr(string name)
        {
            // Returns an empty string rather than null when there is no context, request or value.
            return (HttpContext.Current == null
                || HttpContext.Current.Request == null || string.IsNullOrEmpty(HttpContext.Current.Request[name]))
                    ? string.Empty : HttpContext.Current.Request[name];
        }

        public static string EncodeNameValue(string name, string value)
        {
            // Empty values give null. String concatenation treats null as nothing, so the pair
            // drops out of a built query string.
            if(string.IsNullOrEmpty(value))
                return null;
            return "&" + name + "=" + HttpContext.Current.Server.UrlEncode(value);
        }

        public static HttpServerUtility Server { get { return HttpContext.Current.Server; } }

        public static string jsOnChangeSubmit(string formName)
        {
            // formName is placed into the script exactly as given.
            return " onChange='document." + formName + ".submit();'";
        }
    }
}
