/*
 * Serves an image as the HTTP response and picks its source from the query. A file under the
 * ModelX Apps folder is used when app is given, a pie or bar chart drawn on the fly when draw is
 * given, and otherwise the image at the path PrinterImgs.GetImgPath returns. Page_Load gets a
 * Bitmap from the chosen source, and RespondImg encodes it onto the response stream in the
 * requested or file-derived format. The finally block disposes the bitmap once it is written. Draw
 * reads chart size, values, labels and colors from the current request, so it only works inside an
 * HTTP request. When no bitmap results, no image is written.
 */
using System;
using System.IO;
using System.Drawing;
using OBTAVEL.Common;
using PSVCore;
using System.Drawing.Imaging;

namespace OBTAVEL.Web
{
	public class Img : PageBase4
	{
		protected void Page_Load(object sender, System.EventArgs e)
		{
            TryCatch(
            ()=>
            {
                Bitmap bmp = null;
                try
                {
                    string useApp = q("app");
                    string drawWhat = q("draw");
                    string format = q("format", "png");
                    if (!string.IsNullOrEmpty(useApp))
                    {
                        string imgName = q("img");

                        string appsDir = Path.GetFullPath(PsvConfig.TargetDirectory + "\\ModelX\\Apps\\");
                        // GetFullPath resolves any .. segments in app or img, so the check below
                        // compares the real location. A path that ends up outside the Apps folder
                        // leaves bmp null and gives an empty response.
                        string pn = Path.GetFullPath(appsDir + useApp + "\\" + imgName);
                        if (pn.StartsWith(appsDir, StringComparison.OrdinalIgnoreCase))
                        {
                            // The out parameter replaces the format taken from the query with the
                            // one PrinterImgs reports for the file, so RespondImg encodes to match
                            // it.
                            bmp = PrinterImgs.GetImg(pn, out format);
                        }
                    }
                    else if (!string.IsNullOrEmpty(drawWhat))
                    {
                        // A drawn chart keeps the format from the query, which is png by default.
                        bmp = Draw(drawWhat);
                    }
                    else
                    {
                        string fn = PrinterImgs.GetImgPath();
                        bmp = PrinterImgs.GetImg(fn, out format);
                    }
                    if (bmp != null)
                    {
                        RespondImg(bmp, format);
                    }
                }
                finally
                {
                    // Disposal runs after RespondImg has written the bytes, and also when reading
                    // or drawing throws.
                    if (bmp != null)
                    {
                        bmp.Dispose();
                    }
                }
            }
            );
		}

        /// <summary>
        /// Returns null, and so makes Page_Load write nothing, when data is missing or draw names
        /// neither chart type. barChart ignores the size and data parameters.
        /// </summary>
        public static Bitmap Draw(string draw)
        {
            System.Web.HttpRequest r = System.Web.HttpContext.Current.Request;
            // The HttpRequest indexer searches the query string, form, cookies and server
            // variables in turn, so these values may come from a GET or a POST.
            string widthStr = r["width"];
            string heightStr = r["height"];
            // a size that is no number, or outside 1..2000 (the widest the pages offer: the
            // dashboard's Full Screen map), takes the default
            int w;
            if (string.IsNullOrEmpty(widthStr) || !int.TryParse(widthStr, out w) || w < 1 || w > 2000)
            {
                w = 600;
            }
            int h;
            if (string.IsNullOrEmpty(heightStr) || !int.TryParse(heightStr, out h) || h < 1 || h > 2000)
            {
                h = 400;
            }
            string dataStr = r["data"];
            if (string.IsNullOrEmpty(dataStr))
            {
                return null;
            }
            // data, names and colors are parallel comma lists matched by position. names and
            // colors may be shorter than data or absent.
            string[] data = dataStr.Split(',');
            string namesStr = r["names"];
            string[] names = String.IsNullOrEmpty(namesStr) ? null : namesStr.Split(',');
            string colorsStr = r["colors"];
            string[] colors = String.IsNullOrEmpty(colorsStr) ? null : colorsStr.Split(',');

            if (draw.EqInv("pieChart"))
            {
                return DrawPieChart(w, h, data, names, colors);
            }
            else if (draw.EqInv("barChart"))
            {
                return DrawBarChart();
            }
            return null;
        }

        static void RespondImg(Bitmap bmp, string format)
        {
            if (bmp == null)
            {
                return;
            }
            System.Web.HttpResponse r = System.Web.HttpContext.Current.Response;
            // Format names are compared with EqInv. A name other than gif, jpg or png writes
            // nothing.
            if (format.EqInv("gif"))
            {
                r.ContentType = "image/gif";
                bmp.Save(r.OutputStream, ImageFormat.Gif);
            }
            else if (format.EqInv("jpg"))
            {
                r.ContentType = "image/jpg";
                bmp.Save(r.OutputStream, ImageFormat.Jpeg);
            }
            else if (format.EqInv("png"))
            {
                r.ContentType = "image/png";
                // The PNG encoder in System.Drawing needs a seekable stream, and the response
                // output stream is not seekable. The image is therefore encoded into memory first
                // and then copied out.
                using (MemoryStream ms = new MemoryStream())
                {
                    bmp.Save(ms, ImageFormat.Png);
                    ms.WriteTo(r.OutputStream);
                }
            }
        }

        /// <summary>
        /// Draws the pie as a height-by-height circle at the left and a legend to its right, one
        /// row per value. Each value must parse as a double, or Double.Parse throws.
        /// </summary>
        public static Bitmap DrawPieChart(int width, int height, string[] data, string[] names, string[] colors)
        {
            //画像を作成
            Bitmap b = new Bitmap(width, height, PixelFormat.Format24bppRgb);

            Graphics g = Graphics.FromImage(b);
            SolidBrush wBrush = new SolidBrush(Color.White);
            SolidBrush bBrush = new SolidBrush(Color.Black);
            g.FillRectangle(wBrush, 0, 0, width, height); //四角形を描く
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;//きれいに描画

            //データ総和
            double sum = 0;
            for (int i = 0; i < data.Length; i++)
            {
                sum += Double.Parse(data[i]);
            }
            // A total of zero would divide by zero below. With 1 instead, every slice gets a zero
            // angle.
            if (sum == 0)
            {
                sum = 1;
            }

            int render_size = 10;
            int render_interval = 10;

            //円グラフ描画
            float startAngle = 0; //開始角度
            // Values without a color get a random one. Next(255) gives 0 to 254 per channel, so
            // these colors change from request to request.
            Random rdm = new Random(); //色

            for (int i = 0; i < data.Length; i++)
            {
                SolidBrush aBrush;
                if (colors != null && i < colors.Length)
                {
                    aBrush = new SolidBrush(Color.FromName(colors[i]));
                }
                else
                {
                    aBrush = new SolidBrush(Color.FromArgb(rdm.Next(255), rdm.Next(255), rdm.Next(255)));
                }
                // Example: data 1,3 gives sum 4, sweeps of 90 and 270 degrees, and percentages
                // 90/3.6 = 25 and 270/3.6 = 75. Rounding each slice separately can make the shown
                // percentages not add up to 100.
                float sweepAngle = (float)(Double.Parse(data[i]) / sum * 360);//描画角度
                int p = (int)System.Math.Round(sweepAngle / 3.6); //割合

                //円グラフ
                g.FillPie(aBrush, 0, 0, height, height, startAngle, sweepAngle);
                //呼び出し部分
                g.FillRectangle(aBrush, height + 10, i * (render_size + render_interval) + 10, render_interval, render_interval);
                
                //文字列
                string s = (names != null && i < names.Length ? names[i] + " : " : "") + data[i] + " (" + p + "%)";
                // Legend rows are 20 pixels apart (render_size plus render_interval). The 10-pixel
                // swatch sits at x = height + 10 and the text starts at x = height + 25, so any
                // width beyond height is room for labels.
                g.DrawString(s, new Font("Arial", 8),bBrush,height+15 + render_interval, i* (render_size+render_interval)+7);

                // Slices are laid end to end clockwise, starting at zero degrees, which is the 3
                // o'clock position in GDI+.
                startAngle += sweepAngle;
            }
            return b;
        }

        /// <summary>
        /// Draws a 500 by 500 bar chart of the values in number, with the x axis along y = 480 and
        /// the y axis along x = 20.
        /// </summary>
        public static Bitmap DrawBarChart()
        {
            string[] number = {"2","3","4" };
            Bitmap b = new Bitmap(500, 500);
            Graphics g = Graphics.FromImage(b);
            SolidBrush wBrush = new SolidBrush(Color.White);
            SolidBrush bBrush = new SolidBrush(Color.Black);
            Pen blackpen = new Pen(Color.Black, 2);

            g.FillRectangle(wBrush, 0, 0, 500, 500); //四角形を描く
            //x軸を描く
            g.DrawLine(blackpen, new Point(20, 480), new Point(480, 480));
            g.DrawLine(blackpen, new Point(20, 20), new Point(20, 480));

            //最大値
            float maxnumbers = float.Parse( number[0]) ;
            // maxnumbers becomes the largest value, or 1 when it is zero. Bars are scaled so the
            // largest one is 450 pixels tall.
            for (int i = 1; i < number.Length; i++)
            {
                if (maxnumbers < float.Parse(number[i]))
                {
                    maxnumbers = float.Parse(number[i]);
                }
            }
            if (maxnumbers == 0)
            {
                maxnumbers = 1;
            }
            Random rdm = new Random();

            //１つの値の幅
            int width = Convert.ToInt32(440 / number.Length - 0.3 * (440 / number.Length));
            //値どおしの幅
            int widthDiff = Convert.ToInt32(0.3 * (440 / number.Length));

            // With fewer than six bars the computed sizes are replaced by fixed 60-pixel bars with
            // 20-pixel gaps. For three values the formulas would give 440/3 = 146, a width of 102
            // and a gap of 44.
            if (number.Length < 6)
            {
                width = 60;
                widthDiff = 20;
            }
            float[] values = new float[number.Length];
            // With the fixed sizes, bar i starts at x = i * 80 + 40 and rises from y = 478.
            // Example: a value of 4 with a maximum of 4 is 450 pixels tall, and a value of 2 is
            // 225.
            for (int i = 0; i < values.Length; i++)
            {
                //割合
                values[i] = float.Parse(number[i]) / maxnumbers * 450;

                //表を書く
                g.FillRectangle(new SolidBrush(Color.FromArgb(rdm.Next(255), rdm.Next(255), rdm.Next(255))), i * (widthDiff + width) + 40, 478 - values[i], width, values[i]);
                //Ｙ軸に数値    
                g.DrawString(number[i], new Font("Arial", 8), bBrush, new Point(0, Convert.ToInt32(465 - values[i])));
                //点を入れてＹ軸の値と表を接続
                g.DrawString("--", new Font("Arial", 8), bBrush, new Point(15, Convert.ToInt32(470 - values[i])));
                //表の下にＸ軸を記す
                //マジックナンバーに気をつけろ。
                g.DrawString((i + 1).ToString(), new Font("Arial", 8), bBrush, new Point(i * (widthDiff + width) + 40 + width / 2, 485));
                // Each value is printed twice: once beside the y axis and once above the top-left
                // corner of its bar, 13 pixels above the bar top (465 against 478).
                g.DrawString(number[i], new Font("Arial", 8), bBrush, new Point(i * (widthDiff + width) + 40, Convert.ToInt32(465 - values[i])));
            }
            return b;
        }
    }

}
