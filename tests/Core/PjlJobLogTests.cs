/*
 * Each test drives the collector through a delegate that plays the device's side: it records every
 * PJL string sent and answers from its content, giving the device clock for a relative-time query,
 * the log block for a log upload (or a timeout when there is none) and the ID and server-ID
 * replies for anything else. The first test checks the parsed job's fields and that the log
 * deletion is sent last, the second the pairing of account IDs with their log, the third that a
 * failed read deletes nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PSVCore;
using PSVCore.PJLJobLog;
using Xunit;

namespace Tests.Core
{
    // Job-log collection from an MFP (MFPControlPanelLockPJL: PJLJobLogCollector.CollectAndParseJobLogs
    // with the device's WriteReadPJL). Here the device is the test's own answer to each request.
    public class PjlJobLogTests
    {
        /// <summary>
        /// Every reply block ends with a form feed; each answer of the device delegate starts with
        /// this ID block and ends with the server-ID block.
        /// </summary>
        const string Id = "@PJL INFO ID\r\n\"C711\"\r\n\f";
        const string ServerId = "@PJL DINQUIRE OKIJOBACCOUNTSERVERID\r\n0\r\n\f";
        const int DeviceNow = 100000;   // the device's clock: seconds since 2000-01-01

        /// <summary>
        /// The account block counts for the job only when its MATCHINGID equals the log block's
        /// ab12. The job ran from 100 to 60 seconds before DeviceNow (40 s), and its page-detail
        /// rows sum to 3 sheets (2+1) and 4 mono pages (3+1).
        /// </summary>
        static string Logs(string idMatchingId) =>
            Id +
            "@PJL OKIJOBACCOUNTLOGUPLOAD LOGNUM=ALL\r\nMATCHINGID=ab12\r\n" +
            "LOGSTART\r\nLOGID=7\r\nUSERID=\"alice\"\r\nJOBNAME=\"report.pdf\"\r\nNUMPAGE=4\r\n" +
            "STARTTIME=" + (DeviceNow - 100) + "\r\nENDTIME=" + (DeviceNow - 60) + "\r\n" +
            "PAGEDETAIL [3 TABLE]\r\nPAPERSIZE\tNUMPAPER\tMONO NUMPAGE\r\nA4\t2\t3\r\nLETTER\t1\t1\r\n\f" +
            "@PJL OKIJOBACCOUNTIDUPLOAD LOGNUM=ALL\r\nMATCHINGID=" + idMatchingId + "\r\nacct42\tAlice\r\n\f" +
            "@PJL DINQUIRE OKIPAGECOUNT\r\n1234\r\n\f" + ServerId;

        static WriteReadPJLDelegate Device(List<string> sent, string logs)
        {
            return (pjl, last) =>
            {
                sent.Add(pjl);
                // The relative-time check comes first, so a clock query never reaches the log
                // branch.
                if (pjl.Contains("OKIRELATIVETIME"))
                    return Id + "@PJL DINQUIRE OKIRELATIVETIME\r\n" + DeviceNow + "\r\n\f" + ServerId;
                if (pjl.Contains("OKIJOBACCOUNTLOGUPLOAD"))
                    return logs ?? throw new TimeoutException("no answer");
                return Id + ServerId;
            };
        }

        [Fact]
        public void CollectedJobHasItsCountsUserAccountAndServerTimeThenDeviceLogsAreCleared()
        {
            var sent = new List<string>();
            DateTime before = DateTime.Now;
            // before and after bracket the call, so the end time, moved to the server's clock
            // while it runs, can be checked within a range.
            var jobs = PJLJobLogCollector.CollectAndParseJobLogs(9, Device(sent, Logs("ab12")), true).ToList();
            DateTime after = DateTime.Now;

            var job = Assert.Single(jobs);
            var row = new Dictionary<string, object>();
            // lstInsert alternates field name and value.
            for (int i = 0; i < job.lstInsert.Count; i += 2)
                row[(string)job.lstInsert[i]] = job.lstInsert[i + 1];
            Assert.Equal(9, row["P_ID"]);
            Assert.Equal(7, row["LogID"]);
            Assert.Equal("alice", row["UserID"]);
            Assert.Equal("report.pdf", row["JobName"]);
            Assert.Equal(4, row["TotalPages"]);
            Assert.Equal(3, row["PrintedSheets"]);   // summed over the page-detail rows
            Assert.Equal(4, row["PagesMono"]);
            Assert.Equal("|A4|LETTER", row["PageSize"]);
            Assert.Equal(1234, row["EngineCount"]);
            Assert.Equal("acct42", job.sAccountIDInPjlLog);
            // device times moved to the server's clock: the job ended 60 s before the device's now
            DateTime end = (DateTime)row["EndTime"];
            // One second either side of 60 s before the call's start and end.
            Assert.InRange(end, before.AddSeconds(-61), after.AddSeconds(-59));
            Assert.Equal(end.AddSeconds(-40), (DateTime)row["StartTime"]);
            Assert.Contains("OKIJOBACCOUNTLOGDELETE", sent.Last());
        }

        [Fact]
        public void AccountIdsOfAnotherLogAreNotUsed()
        {
            string logs;
            List<string> users;
            int engineCount;
            PJLJobLogCollector.SplitResponse(Logs("ff99"), out logs, out users, out engineCount);

            Assert.Contains("LOGSTART", logs);
            Assert.Null(users);
            Assert.Equal(1234, engineCount);
        }

        [Fact]
        public void FailedReadLeavesTheDeviceLogs()
        {
            var sent = new List<string>();

            // With no logs the delegate throws a timeout on the log upload.
            Assert.Empty(PJLJobLogCollector.CollectAndParseJobLogs(9, Device(sent, null), true));
            Assert.DoesNotContain(sent, pjl => pjl.Contains("OKIJOBACCOUNTLOGDELETE"));
        }
    }
}
