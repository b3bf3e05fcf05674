/*
 * Collects print-job records from the local Windows System event log. The first enumeration of
 * EnumPrintLogs starts a listener, whose EntryWritten handler queues matching new entries, and
 * yields the existing Print-source entries; later enumerations drain that queue. EnumPrintJobs
 * flattens each entry into strings (time, user, then its replacement strings), and AddJobLogs
 * writes each list as a WinJobLog element. The listener, queue and lock are static, so all callers
 * in the process share one listener and one queue.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using PSVCore;
using System.Xml;
using System.ComponentModel;
using System.Net;

namespace OBTAVEL.Common.Accounting
{
    public class WinJobLogs
    {
        /// <summary>
        /// Attribute names AddJobLogs uses, by position in each flattened entry: 0 is the time, 1
        /// the user, and the rest line up with the replacement strings.
        /// </summary>
        public static string[] aWinJobLogColumnName = new string[] { "DateTime", "User", "Num", "Document", "Owner", "PrinterQueue", "Port", "Size", "Pages" };
        public static DType[] aWinJobLogColumnDataType = new DType[] { DType.DATETIME, DType.INT, DType.INT, DType.STRING, DType.STRING, DType.INT, DType.STRING, DType.INT, DType.INT };

        public static int[] aColumnWidth = { 150, 150, 40, 300, 100, 200, 120, 100, 100 };
        private static EventLog eventLog1 = null;
        private static Queue<EventLogEntry> queuePrintLogEvents = null;
        private static object objLock = new object();
        
        public static IEnumerable<List<string>> EnumPrintJobs(string sMachine)
        {
            foreach (EventLogEntry ele in EnumPrintLogs(null))
            {
                List<string> lData = new List<string>();
                // Local time with seven fractional-second digits, so records keep the full
                // timestamp precision.
                lData.Add(ele.TimeWritten.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff"));
                lData.Add(ele.UserName);

                foreach (string s in ele.ReplacementStrings)
                {
                    lData.Add(s);
                }
                yield return lData;
            }
                                   
        }

        private static void InitLogQueue(ISynchronizeInvoke objSynchObj)
        {
            // Only one listener is created per process; a second call leaves the existing
            // subscription and queue untouched.
            if (eventLog1 != null)
            {
                return;
            }
            // Making Queue for log entries
            queuePrintLogEvents = new Queue<EventLogEntry>();
            // Start event log listener            
            eventLog1 = new EventLog("System");
            ((System.ComponentModel.ISupportInitialize)(eventLog1)).BeginInit();
            eventLog1.MachineName = System.Net.Dns.GetHostName();
            if (objSynchObj != null)
            {
                eventLog1.SynchronizingObject = objSynchObj;
            }
            eventLog1.EnableRaisingEvents = true;
            eventLog1.EntryWritten += new EntryWrittenEventHandler(eventLog1_EntryWritten);
            ((System.ComponentModel.ISupportInitialize)(eventLog1)).EndInit();
        }

        private static void eventLog1_EntryWritten(object sender, EntryWrittenEventArgs e)
        {
            if (queuePrintLogEvents == null)
            {
                return;
            }
            EventLogEntry log;
            // The queue is a plain Queue, so the enqueue here and the dequeue in EnumPrintLogs
            // both take objLock. The handler can run on the event log's thread or, if one is set,
            // on the synchronizing object's thread.
            lock (objLock)
            {
                log = e.Entry;
                // First filter for required entries only
                if (log.EntryType != EventLogEntryType.Information || log.InstanceId != 1073741834)
                {
                    return;
                }                
                queuePrintLogEvents.Enqueue(log);
            }
        }

        // Enumerates entries of system event log for events of source Print
        // The first call starts the listener and then reads all existing entries,
        // later calls read from the queue of Print event log entries    
        public static IEnumerable<EventLogEntry> EnumPrintLogs(ISynchronizeInvoke oThis)
        {            
            // This is an iterator, so none of it runs until enumeration starts. The first
            // enumeration yields only the log's existing entries and ends, leaving newly queued
            // entries for the next call.
            if (eventLog1 == null)
            {
                InitLogQueue(oThis);
                
                EventLog event1 = new EventLog("System", Dns.GetHostName(), "Print");
                
                foreach (EventLogEntry log in event1.Entries)
                {                    
                    if (log.EntryType != EventLogEntryType.Information || log.InstanceId != 1073741834)
                    {
                        continue;
                    }                                        
                    yield return log;
                }                                               
                yield break;
            }
            while (queuePrintLogEvents.Count > 0)
            {
                // When a synchronizing object is passed, the loop only traces the queue size and
                // the oldest entry, then stops without dequeuing anything.
                if (oThis != null)
                {
                    Testing.w("No of Print Events in queue are: " + queuePrintLogEvents.Count);
                    EventLogEntry eeeee = queuePrintLogEvents.Peek();
                    Testing.w("The First(oldest) entry in queue is for following event" + Environment.NewLine);
                    Testing.w(eeeee.TimeWritten + " : " + eeeee.UserName + " : " + eeeee.Message);
                    yield break;
                }

                EventLogEntry entry = null;
                lock (objLock)
                {
                    entry = queuePrintLogEvents.Dequeue();
                }
                yield return entry;
            }            
        }

        public static void AddJobLogs(XmlDocument xd)
        {
            TraceUtil.InstanceLogTrace("Agent Adding WinJobLogs for Sending");
            XmlElement xeRoot;
            string sAttributeName;
            foreach (List<string> lData in EnumPrintJobs(""))
            {
                xeRoot = xd.CreateElement("WinJobLog");
                xd.DocumentElement.AppendChild(xeRoot);
                for (int ix = 0; ix < lData.Count; ix++)
                {
                    // Example: an entry with nine replacement strings gives eleven values. Indexes
                    // 0 to 8 use the column names, and indexes 9 and 10 become "_9" and "_10".
                    sAttributeName = ix < aWinJobLogColumnName.Length ? aWinJobLogColumnName[ix] : "_" + ix;
                    xeRoot.SetAttribute(sAttributeName, lData[ix]);
                }
            }
        }

        
        
    }
}
