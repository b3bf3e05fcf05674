/*
 * Exports the VarLog table into per-printer TSVx files, each written once as plain text and once
 * gzip-compressed, under the adata folder of the configured target directory. Page_Load runs the
 * export and then writes the total elapsed time. Every row is loaded into a single PTKVx object
 * first, and the per-printer files are written only after the whole table has been read.
 */
using System;
using PSVCore;
using System.Web;
using System.IO;
using System.Text;
using System.Web.UI;
using System.Web.Services;
using System.IO.Compression;
using OBTAVEL.Web;
using OBTAVEL.Common;
using PSVCore.Archive;

namespace OBTAVEL.Web
{
	public partial class AData : PageBase4
	{
        protected void Page_Load(object sender, EventArgs e)
        {
            // The export runs inside the TryCatch delegate, and the elapsed time after the
            // horizontal rule covers the whole run.
            TryCatch(delegate()
            {
                DateTime t0 = DateTime.Now;

                TestPTKVs();

                w("<hr>" + DateTimeUtil.ElapesedTime(t0));
            });
        }

        /// <summary>
        /// The path ends in a backslash, so callers append only a file or subfolder name.
        /// </summary>
        string folder { get { return PsvConfig.TargetDirectory + "\\adata\\"; } }

        private void TestPKTVs()
        {
            int i = 0, p_id, key, t;
            DateTime dt;
            string value;

            var pktv = new PSVCore.Archive.PKTVx();

            var rdr = pdbx.DotSql.Select.All.From.Tbl("VarVal").GetReader();
            while(pdbx.Read())
            {
                p_id = pdbx.ReadInt("P_ID");
                key = pdbx.ReadInt("Key");
                dt = pdbx.ReadDt("DT");
                value = pdbx.ReadStrN("Value");
                t = DateTimeUtil.DT2Secs(dt);
                pktv.Set(p_id, key, t, value);
                i++;
            }

            pktv.GetAllTsvx();
            w("<li>Total lines saved: " + i);

            string text = System.IO.File.ReadAllText(folder + "VV.tsvx");
            var pktv2 = new PSVCore.Archive.PKTVx();

            int linex = pktv2.ParseAllTsvx(text);
            w("<li>Parsed lines: " + linex);
            string text2 = pktv2.GetAllTsvx();
            System.IO.File.WriteAllText(folder + "VV2.tsvx", text2);
            w("<li>Saved 2.");
        }
        private void TestPTKVs()
        {
            wf("Testing VarLog Export to PTKVs TSVx");
            int i = 0, p_id, key, t;
            DateTime dt;
            string value;

            DateTime t0 = DateTime.Now;
            var ptkv = new PSVCore.Archive.PTKVx();
            var rdr = pdbx.DotSql.Select.All.From.Tbl("VarLog").GetReader();
            // Each row supplies a printer id, a key, a timestamp and a nullable value; DT2Secs
            // turns the DateTime into integer seconds before it is stored in PTKVx.
            while (pdbx.Read())
            {
                p_id = pdbx.ReadInt("Printer");
                key = pdbx.ReadInt("Key");
                dt = pdbx.ReadDt("DateTime");
                value = pdbx.ReadStrN("Value");
                t = DateTimeUtil.DT2Secs(dt);
                ptkv.Set(p_id, key, t, value);
                i++;
            }

            int total = 0;
            w("<hr>Total items: " + i + " time: " + DateTimeUtil.ElapesedTime(t0));

            // A single builder is reused for every printer, so setting Length to 0 keeps one
            // printer's lines out of the next printer's file.
            var sb = new StringBuilder();
            // Each printer id in dp gets its own pair of files: printer 12, for example, produces
            // PTKV\P_12.tsvx and PTKV_GZ\P_12.tsvx.gz.
            foreach (int p in ptkv.dp.Keys)
            {
                sb.Length = 0;
                int r = ptkv.GetTsvx(p, sb);
                wf("<li>p: " + p + " lines: " + r);
                total += r;
                
                string tsvxFile = folder + "\\PTKV\\P_" + p + ".tsvx";
                string tsvx = sb.ToString();
                File.WriteAllText(tsvxFile, tsvx);
                tsvxFile = folder + "\\PTKV_GZ\\P_" + p + ".tsvx.gz";
                // The gzip file is compressed from the same string as the plain file, so the two
                // hold identical content.
                byte[] gz = ZipUtil.GzCompress(tsvx);
                File.WriteAllBytes(tsvxFile, gz);
            }
            w("<li>Total lines saved: " + i + " time: " + DateTimeUtil.ElapesedTime(t0));
        }
    }
}
