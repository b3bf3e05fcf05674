/*
 * Maps printer model names to image files listed in img/printers/index.xml, and writes the chosen
 * image to the current HTTP response. The map is a static SortedDictionary keyed by upper-cased
 * model; it is filled on first use by Model2Img, or again when a request carries reload=true.
 * GetImgPath reads the model request parameter, resolves it through the map and MapPath, and falls
 * back to img/empty.gif; ShowModelImg then streams that file.
 */
using System;
using System.Web;
using System.IO;
using System.Drawing;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Xml;

namespace PSVCore
{
    /* PrinterImgs class */
    public class PrinterImgs
    {
        /// <summary>
        /// Null until LoadModel2Img runs; it is shared by every request in the process, and a
        /// reload replaces it with a new dictionary.
        /// </summary>
        static SortedDictionary<string, string> dModel2Img;
        private PrinterImgs() { }
        public static void LoadModel2Img()
        {
            dModel2Img = new SortedDictionary<string, string>();
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.Load(HttpContext.Current.Server.MapPath("img/printers/index.xml"));
            foreach (XmlElement eItem in xmlDoc.SelectNodes("//item"))
            {
                string model = eItem.GetAttribute("model");
                string img = eItem.GetAttribute("img");
                // Keys are upper-cased so that lookups ignore case; a later item with the same
                // model overwrites an earlier one.
                dModel2Img[model.ToUpper()] = img;
            }
        }
        public static string Model2Img(string sModel)
        {
            if (dModel2Img == null) LoadModel2Img();
            sModel = sModel.ToUpper();
            if (dModel2Img.ContainsKey(sModel)) return "img/printers/" + dModel2Img[sModel];
            // If the exact name is not listed, every occurrence of the literal prefix text is
            // removed and the lookup is tried once more; null means the model has no image.
            sModel = sModel.Replace("OKI ", "");
            if (dModel2Img.ContainsKey(sModel)) return "img/printers/" + dModel2Img[sModel];
            return null;
        }
        public static void ShowImg(string sImgFilePath)
        {
            if (!File.Exists(sImgFilePath)) return;
            using (Bitmap img = new Bitmap(sImgFilePath))
            {
                HttpResponse Response = HttpContext.Current.Response;
                // The content type and encoding follow the file extension: .jpg is sent as JPEG,
                // .png as PNG, and any other extension is re-encoded as GIF. A missing file writes
                // nothing.
                if (sImgFilePath.EndsWith(".jpg", StringComparison.InvariantCultureIgnoreCase))
                {
                    Response.ContentType = "image/jpeg";
                    img.Save(Response.OutputStream, ImageFormat.Jpeg);
                }
                else if (sImgFilePath.EndsWith(".png", StringComparison.InvariantCultureIgnoreCase))
                {
                    Response.ContentType = "image/png";
                    img.Save(Response.OutputStream, ImageFormat.Png);
                }
                else
                {
                    Response.ContentType = "image/gif";
                    img.Save(Response.OutputStream, ImageFormat.Gif);
                }
            }
        }
        public static Bitmap GetImg(string sImgFilePath, out string format)
        {
            // format stays null only when the file is missing, and any extension other than .jpg
            // or .gif is reported as png; the caller owns the returned Bitmap and disposes it.
            format = null;
            if (!File.Exists(sImgFilePath)) return null;
            string ImgPathLower = sImgFilePath.ToLower();
            format = ImgPathLower.EndsWith(".jpg") ? "jpg" :
                     ImgPathLower.EndsWith(".gif") ? "gif" : "png";
            return new Bitmap(sImgFilePath);
        }
        public static void ShowModelImg()
        {
            string sImgPath = GetImgPath();
            ShowImg(sImgPath);
        }
        public static string GetImgPath()
        {
            // reload=true rebuilds the map before this lookup, so edits to index.xml take effect
            // without a restart.
            if (HttpContext.Current.Request["reload"] == "true")
                LoadModel2Img();
            string sModel = HttpContext.Current.Request["model"];
            string sImgFile = String.IsNullOrEmpty(sModel) ? null : Model2Img(sModel.ToUpper());
            // Model2Img returns a path relative to the current request, which MapPath turns into a
            // physical file path.
            string sPath = String.IsNullOrEmpty(sImgFile) ? null : HttpContext.Current.Server.MapPath(sImgFile);
            if (String.IsNullOrEmpty(sPath))
                sPath = HttpContext.Current.Server.MapPath("img/empty.gif");
            return sPath;
        }
    }
}
