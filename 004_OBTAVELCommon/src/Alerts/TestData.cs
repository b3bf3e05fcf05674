using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.IO;
using OBTAVEL.DataDict;

namespace OBTAVEL.Common.Alerts
{
    /// <summary>
    /// Replays printer values from TestData.xml and records values seen into NewData.xml.
    /// </summary>
    class TestData
  {
    static XmlDocument xdTestData;
    static XmlDocument xdNewData;
    static SortedDictionary<int, int> dKeys;

    /// <summary>
    /// When testing, if this option is enabled, the data will be taken from
    /// the Data directory, instead of from the datadict.
    /// </summary>
    public static void LoadTestData()
    {
      string sDataFileName = ObtavelConfig.DataDirectory + @"\TestData.xml";

      if (File.Exists(sDataFileName))
      {
        xdTestData = new XmlDocument();
        xdTestData.XmlResolver = null;
        xdTestData.Load(sDataFileName);
      }

      // Recording only starts when NewData.xml already exists; the file is then rewritten from
      // scratch on save.
      if (File.Exists(NewDataFileName()))
      {
        xdNewData = new XmlDocument();
        xdNewData.LoadXml("<data />");
        xdNewData.DocumentElement.SetAttribute("created", DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff"));
      }
    }

    /// <summary>
    /// Saves the report of printer variable names into a file.  So that they have some
    /// sense of the names present in the run time database.
    /// </summary>
    public static void SaveNewData()
    {
      if (xdNewData == null) return;
      DataDict.DataDictReader kdb = ObtavelConfig.datadict;
      // Writes one Key element for each key number recorded since loading, in ascending order.
      if (dKeys != null)
      foreach (int ui in dKeys.Keys)
      {
        KeyElement ky = kdb.GetKey(ui);
        XmlElement xe = xdNewData.CreateElement("Key");
        xdNewData.DocumentElement.AppendChild(xe);
        xe.SetAttribute("id", ui.ToString());
        xe.SetAttribute("desc", ky.sDesc);
        xe.SetAttribute("OID", ky.sOID);
      }
      xdNewData.Save(NewDataFileName());
    }

    private static string NewDataFileName()
    {
      return ObtavelConfig.DataDirectory + @"\NewData.xml";
    }

    /// <summary>
    /// The traffic simulator can request a traffic request from the actual printer.  This 
    /// function can put that MIB information into the dVarValNew, instead.
    /// </summary>
    /// <param name="p"></param>
    public static void InsertTestData2VarValNew_SaveNewData(OBTAVELPrinter p)
    {
      if (p == null) return;
      XmlElement xe;
      if (xdNewData != null && p.dVarValNew != null)
      {
        xe = xdNewData.CreateElement("Printer");
          xdNewData.DocumentElement.AppendChild(xe);
        xe.SetAttribute("P_ID", p.P_ID.ToString());
        xe.SetAttribute("dt", DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff"));
        if (dKeys == null) dKeys = new SortedDictionary<int, int>();

        foreach (int keyNum in p.dVarValNew.Keys)
        {
          dKeys[keyNum] = 1;
        }

        // Every key seen so far is checked, but only the keys this printer has are written as
        // attributes.
        foreach (int keyNum in dKeys.Keys)
        {
          if (p.dVarValNew.ContainsKey(keyNum))
            xe.SetAttribute("k" + keyNum, p.dVarValNew[keyNum] ?? "{{null}}");
        }
      }
      // Values from the test file are written after recording, so they replace live values only
      // for attributes named k followed by a number.
      if (xdTestData != null && p.dVarValNew != null)
      {
        xe = (XmlElement)xdTestData.SelectSingleNode("//Printer[@P_ID='" + p.P_ID + "']");
        if (xe == null) return;
        foreach (XmlAttribute xa in xe.Attributes)
        {
          int uk;
          if (xa.Name.StartsWith("k") && int.TryParse(xa.Name.Substring(1), out uk))
          {
            p.dVarValNew[uk] = xa.Value;
          }
        }
      }
    }
  }
}
