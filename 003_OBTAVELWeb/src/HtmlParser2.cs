using System;

namespace OBTAVEL.Web
{
    /// <summary>Reads values out of a device's web pages.</summary>
    public static class HtmlParser2
    {
        /// <summary>The text of the page's title element, trimmed; null when there is none.</summary>
        public static string ExtractTitle(string html)
        {
            int start = html.IndexOf("<title", StringComparison.OrdinalIgnoreCase);
            if (start < 0) return null;
            start = html.IndexOf('>', start);
            if (start < 0) return null;
            int end = html.IndexOf("</title", start, StringComparison.OrdinalIgnoreCase);
            if (end < 0) return null;
            return html.Substring(start + 1, end - start - 1).Trim();
        }

        /// <summary>
        /// The text of the first tag element after name, from startPos on, e.g. for
        /// "&lt;td&gt;MAC Address&lt;/td&gt;&amp;nbsp;&lt;td&gt;24-B6-FD-66-3D-AB&lt;/td&gt;" and "td" the address;
        /// startPos moves past it. Null when not found.
        /// </summary>
        public static string ExtractTagValueAfterName(string html, string name, string tag, ref int startPos)
        {
            int iName = html.IndexOf(name, startPos, StringComparison.OrdinalIgnoreCase);
            if (iName < 0) return null;
            int iTag = html.IndexOf("<" + tag, iName + name.Length, StringComparison.OrdinalIgnoreCase);
            if (iTag < 0) return null;
            int start = html.IndexOf('>', iTag);
            if (start < 0) return null;
            int end = html.IndexOf("</" + tag, start, StringComparison.OrdinalIgnoreCase);
            if (end < 0) return null;
            startPos = end;
            return html.Substring(start + 1, end - start - 1).Trim();
        }
    }
}
