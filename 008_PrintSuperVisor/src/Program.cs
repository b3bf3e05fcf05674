using System;
using System.Threading;

using PSVCore;
using OBTAVEL.Common;

namespace PrintSuperVisor
{
    /// <summary>
    /// The service's start: logs to the data directory's engine log and pings the printers every
    /// 2 minutes, each run with a new Pinging, until the process is stopped.
    /// </summary>
    static class Program
    {
        static void Main()
        {
            TraceUtil.EnableTrace(PsvConfig.DataDirectory + "\\PSVEngineLog.txt", 1000000);
            EditionOption.Current = new PSVEditionOption();
            while (true)
            {
                DateTime dtNext = DateTime.Now.AddMinutes(2);
                new Pinging().PingAll();
                TimeSpan tsWait = dtNext - DateTime.Now;
                if (tsWait > TimeSpan.Zero)
                    Thread.Sleep(tsWait);
            }
        }
    }
}
