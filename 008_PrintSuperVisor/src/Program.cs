using System;
using System.Net;

using PSVCore;
using OBTAVEL.Common;

namespace PrintSuperVisor
{
    /// <summary>
    /// The service's start: set up as the web application's start is (engine log in the data
    /// directory, edition option), trusts the certificates that show no problem (as DPSVUtility does
    /// for its remote sites), then runs the engine on IPC port PSVEngine until the process is stopped.
    /// </summary>
    static class Program
    {
        static void Main()
        {
            TraceUtil.EnableTrace(PsvConfig.DataDirectory + "\\PSVEngineLog.txt", 1000000);
            TraceUtil.LogMessage("Version: " + PsvConfig.Version);
            EditionOption.Current = new PSVEditionOption();
            ServicePointManager.CertificatePolicy = new PSVTrustCertificatePolicy();
            new EngineService().Run("PSVEngine");
        }
    }
}
