/*
 * Writes one PrintQueue element per print queue under the document's root, with an attribute for
 * every listed queue property.
 */
using System;
using System.Xml;

namespace PSVCore.Windows
{
    //this class is supposed to encapsulate all references to printing stuff
    //leaving some more room for uncoupling dependencies
    public class WinPrintQueues
    {
        public static void AddPrintQueuesToXml(XmlDocument xd)
        {
            foreach (var dQueue in PSVCore.PQDPSetup.EnumPrintQueues())
            {
                xd.DocumentElement.AppendChild(xd.CreateWhitespace("\r\n"));

                var xePq = xd.CreateElement("PrintQueue");
                xd.DocumentElement.AppendChild(xePq);

                for (var i=0;i<PQDPSetup.aQueuePropertyNames.Length;i++)
                {
                    var pn = PQDPSetup.aQueuePropertyNames[i];
                    // A property the queue lacks is written as an empty attribute, so every
                    // element carries the full set; spaces in names become underscores to form
                    // valid attribute names.
                    var pv = dQueue.ContainsKey(pn) ? dQueue[pn] : "";

                    xePq.SetAttribute(pn.Replace(' ','_'), pv);
                }

                if (dQueue.ContainsKey("_Status"))
                    xePq.SetAttribute("_Status", dQueue["_Status"]);
            }
        }
    }
}
