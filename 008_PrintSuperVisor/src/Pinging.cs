/*
 * Checks which active printers answer a ping and logs only when a printer's answer state changes.
 * PingAll reads the printers from the database, resolves each address to an IP and pings it. It
 * then waits 30 seconds while ping1_OnResponse marks the hosts that answered. UpdatePingResponding
 * compares these results with the previous run and logs the changes. A certificate policy class is
 * also declared here that accepts a certificate only when no problem is reported.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Xml.Xsl;
using System.Xml.XPath;

using PSVCore;
using OBTAVEL.Common;

using nsoftware.IPWorks;

namespace PrintSuperVisor
{
    #region class Pinging
    public class Pinging : IDisposable
    {
        #region Main
        /// <summary>
        /// Call every 2 minutes.
        /// </summary>
        public void PingAll()
        {
            try
            {
                // PingAll builds a new Ping on each call, because the finally block disposes it at
                // the end.
                ping1 = new Ping();

                ping1.OnResponse += new Ping.OnResponseHandler(ping1_OnResponse);
                ping1.Timeout = 0;

                using (PsvDatabase Db = EditionOption.NewPsvDatabase())
                {
                    // Selects printers whose RS_ID is 0 or null, whose Type is Printer and whose
                    // Status is Active.
                    Db.DotSql.Select.Fld("Address").CM.Fld("Protocol")
                        .From.Tbl("Printer")
                        .Where.LP.Fld("RS_ID").EQ.Int(0).Or.Fld("RS_ID").Is.Null.RP.And
                                .Fld("Type").EQ.Int((int)PSVPrinter.Types.Printer).And
                                .Fld("Status").EQ.Int((int)PSVPrinter.Statuses.Active)
                        .GetReader();

                    while (Db.Read())
                    {
                        string sAddress = Db.ReadStrE("Address");
                        string sProtocol = Db.ReadStrE("Protocol");

                        // Protocol "IP" uses the address as it is, and "DNS" resolves it through
                        // the engine. Any other protocol gives null, so the printer is skipped
                        // below.
                        string sIP = sProtocol == "IP" ? sAddress :
                                        (sProtocol == "DNS" ? Engine.DNS2IPaddress(sAddress) : null);

                        if (!string.IsNullOrEmpty(sIP))
                        {
                            wDebug("ping: " + sIP + (sIP != sAddress ? " (" + sAddress + ")" : null));
                            
                            // The host is marked false before the ping. The response handler only
                            // updates keys that already exist, so an answer from an address that
                            // was not pinged is ignored.
                            dResponded[sIP] = false;
                            ping1.PingHost(sIP);

                            System.Threading.Thread.Sleep(5);
                        }
                    }
                }

                // Replies arrive through ping1_OnResponse during this wait, so the wait ends the
                // window for answers.
                System.Threading.Thread.Sleep(30000);

                UpdatePingResponding();

                w("Pinging completed.");
            }
            catch (Exception E)
            {
                TraceUtil.LogError(E);
            }
            finally
            {
                Dispose();
            }

        }

        void w(string s)
        {
            TraceUtil.LogMessage(s);
        }
        void wDebug(string s)
        {
            TraceUtil.InstanceLogTrace(s);
        }
        #endregion

        #region ping1_OnResponse
        void ping1_OnResponse(object sender, PingResponseEventArgs e)
        {
            try
            {
                wDebug("ping response from: " + e.ResponseSource + " time: " + e.ResponseTime);

                string sIP = e.ResponseSource;

                // bListening is false while UpdatePingResponding reads dResponded, so no reply
                // changes the dictionary during that loop.
                if (bListening && dResponded.ContainsKey(sIP))
                {
                    dResponded[sIP] = true;
                }
            }
            catch (Exception E)
            {
                TraceUtil.LogError(E);
            }
        }
        SortedDictionary<string, bool> dResponded = new SortedDictionary<string, bool>();

        void UpdatePingResponding()
        {
            try
            {
                if (dPrevResponded == null)
                {
                    dPrevResponded = new SortedDictionary<string, bool>();
                }

                bListening = false;
                {
                    foreach (KeyValuePair<string, bool> kvPair in dResponded)
                    {
                        // A host is logged the first time it is seen and after any change. For
                        // example, a host that was true and is now false logs "not responding",
                        // and if it stays false on the next run nothing is logged.
                        if (! dPrevResponded.ContainsKey(kvPair.Key) || dPrevResponded[kvPair.Key] != kvPair.Value)
                        {
                            w("#Ping# " + (kvPair.Value ? "is" : "not") + " responding: " + kvPair.Key);

                            dPrevResponded[kvPair.Key] = kvPair.Value;
                        }
                    }
                }
                bListening = true;
            }
            catch (Exception E)
            {
                TraceUtil.LogError(E);
            }
        }
        /// <summary>
        /// This field is static, so the last known state is shared by every Pinging instance and
        /// survives from one run to the next.
        /// </summary>
        static SortedDictionary<string, bool> dPrevResponded = null;
        bool bListening = true;
        #endregion

        public void Dispose()
        {
            if (ping1 != null)
            {
                ping1.Dispose();
            }
        }

        private Ping ping1;
    }
    #endregion class Pinging

    #region class PSVTrustCertificatePolicy
    public class PSVTrustCertificatePolicy : System.Net.ICertificatePolicy
    {
        #region ctor
        public PSVTrustCertificatePolicy()
        {
        }
        #endregion ctor

        #region ICertificatePolicy Members
        /// <summary>
        /// Accepts the certificate only when no validation problem was reported.
        /// </summary>
        /// <param name="sp"></param>
        /// <param name="cert"></param>
        /// <param name="req"></param>
        /// <param name="problem"></param>
        /// <returns></returns>
        public bool CheckValidationResult(ServicePoint sp,
          System.Security.Cryptography.X509Certificates.X509Certificate cert,
          WebRequest req, int problem)
        {
            return problem == 0;
        }
        #endregion ICertificatePolicy Members
    }
    #endregion class PSVTrustCertificatePolicy
}
