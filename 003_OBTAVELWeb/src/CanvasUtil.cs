using System.Globalization;

namespace PSVCore
{
    /// <summary>
    /// Drawing on an HTML canvas as page script: CanvasScript writes the canvas and keeps its 2D
    /// context in the script variable ctx, LineScript draws a line on it.
    /// </summary>
    public static class CanvasUtil
    {
        public static string CanvasScript(string id, int width, int height)
        {
            return "<canvas id='" + id + "' width='" + width + "' height='" + height + "'></canvas>\r\n" +
                "<script type='text/javascript'>var ctx = document.getElementById('" + id + "').getContext('2d');</script>\r\n";
        }

        public static string LineScript(double x1, double y1, double x2, double y2, string color, int width)
        {
            CultureInfo ci = CultureInfo.InvariantCulture;
            return "<script type='text/javascript'>ctx.beginPath(); ctx.strokeStyle = '" + color + "'; ctx.lineWidth = " + width +
                "; ctx.moveTo(" + x1.ToString(ci) + ", " + y1.ToString(ci) + "); ctx.lineTo(" + x2.ToString(ci) + ", " + y2.ToString(ci) +
                "); ctx.stroke();</script>\r\n";
        }
    }
}
