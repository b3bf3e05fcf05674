/*
 * Prints files by starting the lpr command-line tool once per file and printer. FilePrintOne runs
 * a single job and throws on failure. FilePrintMulti loops over every address and file, turning
 * each outcome into a FilePrintItem status instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Web;
using System.Web.Services;
using System.Xml.Serialization;

namespace OBTAVEL.Web
{
[WebService(Namespace = "http://service.example/")]
[WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
[ToolboxItem(false)]
public class DPrintWS : System.Web.Services.WebService
{
    public class FilePrintItem
    {
        [XmlAttribute]public int iId;
        [XmlAttribute]public string sAddress;
        [XmlAttribute]public string sQueue;
        [XmlAttribute]public string sFilename;
        [XmlAttribute]public string sStatus;
        [XmlAttribute]public DateTime dtScheduled;
        [XmlAttribute]public DateTime dtSending;
        [XmlAttribute]public int iTryMax;
        [XmlAttribute]public int iTryCount;
    }

    [WebMethod]
    public string FilePrintOne(string sFile, string sAddress, string sQueue)
    {
        Process proc = new Process();
        // Run invocation
        proc.StartInfo.FileName = "lpr.exe";
        proc.StartInfo.UseShellExecute = false;
        proc.StartInfo.CreateNoWindow = true;
        proc.StartInfo.RedirectStandardOutput = true;
        // Each value is wrapped by QuoteArg so a path or queue name containing spaces stays one
        // argument.
        proc.StartInfo.Arguments = " -S " + QuoteArg(sAddress) + " -P " + QuoteArg(sQueue) + " -o l " + QuoteArg(sFile);
        if (!proc.Start())
        {
            throw new Exception("could not start lpr.exe");
        }
        // Standard output is read to the end before WaitForExit so a full output pipe cannot block
        // lpr while this thread waits.
        string sOutput = proc.StandardOutput.ReadToEnd();
        proc.WaitForExit();
        if (proc.ExitCode != 0)
        {
            throw new Exception("lpr.exe exited with code " + proc.ExitCode);
        }
        return sOutput;
    }

    /// <summary>
    /// Wraps a value in double quotes for Windows argument parsing: embedded quotes are removed and
    /// trailing backslashes are doubled so the closing quote is not escaped. For example, C:\jobs\
    /// becomes "C:\jobs\\" and null becomes "".
    /// </summary>
    private static string QuoteArg(string s)
    {
        string sArg = (s ?? "").Replace("\"", "");
        sArg += new string('\\', sArg.Length - sArg.TrimEnd('\\').Length);
        return "\"" + sArg + "\"";
    }

    [WebMethod]
    public void SaveItems(string sUsername, string sPassword, List<FilePrintItem> aItems)
    {
    }

    [WebMethod]
    public List<FilePrintItem> GetItems(string sUsername, string sPassword, DateTime dtFrom, DateTime dtTo)
    {
        return new List<FilePrintItem>();
    }

    [WebMethod]
    public List<FilePrintItem> FilePrintMulti(string[] aFiles, string[] aAddresses, string sQueue)
    {
        // Invoke lpr.exe for every file/address combinatior

        List<FilePrintItem> aItems = new List<FilePrintItem>();

        // Addresses form the outer loop, so 2 addresses and 3 files give 6 items ordered by
        // address; each item is added before printing so failed jobs are listed too.
        foreach (string sAddress in aAddresses)
        {
            foreach (string sFile in aFiles)
            {
                FilePrintItem item = new FilePrintItem();
                item.sAddress = sAddress;
                item.sFilename = sFile;
                item.dtSending = DateTime.Now;

                aItems.Add(item);

                try
                {
                    FilePrintOne(sFile, sAddress, sQueue);
                    item.sStatus = "OK";
                }
                catch(Exception e)
                {
                    item.sStatus = "Error: " + e.Message;
                }
            }
        }
        return aItems;
    }
}
}
