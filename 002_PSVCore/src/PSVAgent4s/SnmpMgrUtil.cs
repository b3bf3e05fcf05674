/*
 * Queries SNMP agents for OID values through one IPWorks SNMP manager component, either
 * synchronously, where a call blocks until the reply arrives, or asynchronously, where replies
 * come in through OnResponse. The asynchronous path runs in a fixed order: GetAsync or GetAsyncAll
 * switches to async mode, installs a fresh qResponses, and sends one get per target. It then polls
 * that queue once a second and folds each entry into per-address dictionaries. OnResponse fills
 * the queue and the wait loop reads it, so both lock it. PollPrintDevices uses GetAsync to find
 * printers that report a model name and a MAC address.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using PSVCore;
using System.Threading;
using static PSVCore.Printing.SpConfigXml;
using nsoftware.IPWorksSSNMP;

namespace PSVAgent4s
{
    public class SnmpMgrUtil : PsvCoreBase, IDisposable
    {
        /// <summary>
        /// Reserved key under which GetAsync stores, in each address's result dictionary, the
        /// community of that address's responses.
        /// </summary>
        public const string _community_ = "_community_";
        Snmpmgr snmpmgr1;
        public int delayMsec;

        /// <summary>
        /// A zero Timeout makes sends return at once, so the OnResponse handler has to be attached
        /// here for any reply to be seen.
        /// </summary>
        public SnmpMgrUtil()
        {
            this.snmpmgr1 = new nsoftware.IPWorksSSNMP.Snmpmgr();
            this.snmpmgr1.OnResponse += new Snmpmgr.OnResponseHandler(snmpmgr1_OnResponse);
            this.snmpmgr1.Timeout = 0;
        }
        /// <summary>
        /// Zero gives the asynchronous setup with the handler attached. Any other value makes gets
        /// block for up to that many seconds, with no handler, so replies are read back from the
        /// component after each call.
        /// </summary>
        public SnmpMgrUtil(int timeoutSeconds)
        {
            this.snmpmgr1 = new nsoftware.IPWorksSSNMP.Snmpmgr();
            if (timeoutSeconds == 0)
                this.snmpmgr1.OnResponse += new Snmpmgr.OnResponseHandler(snmpmgr1_OnResponse);
            this.snmpmgr1.Timeout = timeoutSeconds;
            this.snmpmgr1.SNMPVersion = SnmpmgrSNMPVersions.snmpverV1;
        }
        public void Dispose()
        {
            this.snmpmgr1.Dispose();
        }
        /// <summary>
        /// Synchronous mode uses syncWaitSeconds (5) as the blocking timeout, and asynchronous mode
        /// uses zero. GetAsync, GetAsyncAll, GetSync and WalkSync each call this first, which also
        /// resets any version set by ConfigV3.
        /// </summary>
        public void ConfigV1(bool syncrhonous)
        {
            this.snmpmgr1.SNMPVersion = SnmpmgrSNMPVersions.snmpverV1;
            this.snmpmgr1.Timeout = syncrhonous ? syncWaitSeconds : 0;
            this.snmpmgr1.Config("ForceLocalPort=False");
        }
        public void SetCommunity(string community)
        {
            this.snmpmgr1.Community = community;
        }
        public void ConfigV3(nsoftware.IPWorksSSNMP.SnmpmgrSNMPVersions version, string contextName, string snmpV3User,
            SnmpmgrEncryptionAlgorithms encrType, string encrPassword,
            SnmpmgrAuthenticationProtocols authType, string authPassword)
        {
            this.snmpmgr1.SNMPVersion = version;
            this.snmpmgr1.Timeout = syncWaitSeconds;  // SNMPAutoDiscovery requires sync mode.
            this.snmpmgr1.Config("ForceLocalPort=False");
            // Only SNMPv3 gets user credentials and engine discovery. For other versions, only the
            // version and the synchronous timeout are applied and the remaining arguments are
            // ignored.
            if (snmpmgr1.SNMPVersion == SnmpmgrSNMPVersions.snmpverV3)
            {
                if (!string.IsNullOrEmpty(contextName))
                    this.snmpmgr1.Config("ContextName=" + contextName);
                this.snmpmgr1.User = snmpV3User;
                this.snmpmgr1.EncryptionAlgorithm = encrType;
                this.snmpmgr1.EncryptionPassword = encrPassword;
                this.snmpmgr1.AuthenticationProtocol = authType;
                this.snmpmgr1.AuthenticationPassword = authPassword;
                this.snmpmgr1.Discover();
            }
        }
        /// <summary>
        /// Reads status, objects and community from the component rather than from the event
        /// arguments, and queues one Response per returned object.
        /// </summary>
        void snmpmgr1_OnResponse(object sender, SnmpmgrResponseEventArgs e)
        {
            string address = e.SourceAddress;
            int estat = this.snmpmgr1.ErrorStatus;
            wd("snmp response: " + address + " status: " + estat);
            for (int i = 0; i < this.snmpmgr1.Objects.Count; i++)
            {
                SNMPObjectTypes ot = this.snmpmgr1.Objects[i].ObjectType;
                string oid = this.snmpmgr1.Objects[i].Oid;
                // A value is kept only when the reply has no error status and the object exists;
                // otherwise it is null. The two MAC OIDs are read as raw bytes and formatted, so
                // bytes 00 1A 2B 3C 4D 5E become 00-1A-2B-3C-4D-5E.
                Response res = new Response()
                {
                    status = estat,
                    address = address,
                    oid = oid,
                    value = (estat == 0 && ot != SNMPObjectTypes.otNull && ot != SNMPObjectTypes.otNoSuchObject)
                        ? ((oid == OID.sysMacAddress || oid == OID.sysMacAddress2)
                            ? FormatMacAddressB(this.snmpmgr1.Objects[i].ValueB)
                            : this.snmpmgr1.Objects[i].Value)
                        : null,
                    community = this.snmpmgr1.Community
                };
                wd(" oid: " + res.oid + " value: " + res.value);
                // Reads the field once, so the null check and the lock use the same queue even if
                // qResponses is replaced in between. When no queue is installed, the response is
                // only logged.
                Queue<Response> q = qResponses;
                if (q != null)
                    lock (q) q.Enqueue(res);
            }
        }
        public Queue<Response> qResponses = null;
        public static string GetVal(Dictionary<string, string> d, string name)
        {
            if (!d.ContainsKey(name)) return null;
            return d[name];
        }
        /// <summary>
        /// Non-null only while a wait loop runs. StopAsyncWait signals it to end the wait early and
        /// does nothing outside a wait.
        /// </summary>
        AutoResetEvent stopWaiting = null;
        int syncWaitSeconds = 5;
        public void StopAsyncWait()
        {
            if (stopWaiting != null) stopWaiting.Set();
        }

        public Dictionary<string, Dictionary<string, string>> GetAsync(IEnumerable<string> addresses, IEnumerable<string> oids, int maxWaitSeconds)
        { return GetAsync(addresses, oids, maxWaitSeconds, null); }
        /// <summary>
        /// Sends one get per community and address pair; for example, two communities and three
        /// addresses give six requests. Returns a map from address to OID to value, plus
        /// _community_. Addresses that never reply are absent, and a maxWaitSeconds of 0 returns an
        /// empty dictionary.
        /// </summary>
        public Dictionary<string, Dictionary<string, string>> GetAsync(IEnumerable<string> addresses, IEnumerable<string> oids, int maxWaitSeconds, List<string> communities)
        {
            this.ConfigV1(false);
            this.qResponses = new Queue<Response>();
            Dictionary<string, Dictionary<string, string>> dAllResps = new Dictionary<string, Dictionary<string, string>>();
            int cRequests = 0;

            wd("Async SNMP timeout: " + this.snmpmgr1.Timeout);
            DateTime dtStart = DateTime.Now;
            if (communities == null) 
                communities = new List<string>() { "public" };
            foreach (string community in communities)
            {
                foreach (string address in addresses)
                {
                    cRequests++;
                    this.snmpmgr1.RemoteHost = address;
                    this.snmpmgr1.Community = community;
                    this.snmpmgr1.Objects.Clear();
                    foreach (string oid in oids)
                        this.snmpmgr1.Objects.Add(new SNMPObject(oid, null, SNMPObjectTypes.otOctetString));
                    this.snmpmgr1.SendGetRequest();
                    this.snmpmgr1.DoEvents();
                    this.snmpmgr1.DoEvents();
                    if (delayMsec > 0)
                        Thread.Sleep(delayMsec);
                }
            }
            wd("Sent request to " + cRequests + " addresses, time: " + DateTimeUtil.ElapesedTime(dtStart));

            stopWaiting = new AutoResetEvent(false);
            for (int iSecond = 0; iSecond < maxWaitSeconds; iSecond++)
            {
                wd(" wait... " + iSecond);
                // Each pass waits one second, so maxWaitSeconds 3 allows at most three passes. A
                // stop signal exits before that pass's copy, leaving whatever earlier passes
                // merged.
                if (stopWaiting.WaitOne(1000, false))
                    break;
                Response[] pending;
                // Copies under the lock so OnResponse can keep appending while entries are merged.
                lock (this.qResponses) pending = this.qResponses.ToArray();
                foreach (Response res in pending)
                {
                    if (!dAllResps.ContainsKey(res.address))
                        dAllResps[res.address] = new Dictionary<string, string>();
                    // The whole queue is merged again on every pass. Repeated address and OID
                    // pairs overwrite each other, so the last queued response wins, including for
                    // the stored community.
                    dAllResps[res.address][res.oid] = res.value;
                    dAllResps[res.address][SnmpMgrUtil._community_] = res.community;
                }
            }
            stopWaiting = null;

             return dAllResps;
        }

        /// <summary>
        /// Same send-and-wait cycle as GetAsync, but it uses the component's current community,
        /// sends one request per address, and adds no _community_ entry.
        /// </summary>
        public Dictionary<string, Dictionary<string, string>> GetAsyncAll(IEnumerable<string> addresses, IEnumerable<string> oids, int maxWaitSeconds)
        {
            this.ConfigV1(false);
            this.qResponses = new Queue<Response>();
            Dictionary<string, Dictionary<string, string>> dAllResps = new Dictionary<string, Dictionary<string, string>>();
            int cRequests = 0;

            wd("Async SNMP timeout: " + this.snmpmgr1.Timeout);
            DateTime dtStart = DateTime.Now;
                foreach (string address in addresses)
                {
                    cRequests++;
                    this.snmpmgr1.RemoteHost = address;
                    this.snmpmgr1.Objects.Clear();
                    foreach (string oid in oids)
                        this.snmpmgr1.Objects.Add(new SNMPObject(oid, null, SNMPObjectTypes.otOctetString));
                    this.snmpmgr1.SendGetRequest();
                    this.snmpmgr1.DoEvents();
                    if (delayMsec > 0)
                        Thread.Sleep(delayMsec);
                }
            wd("Sent request to " + cRequests + " addresses, time: " + DateTimeUtil.ElapesedTime(dtStart));
            stopWaiting = new AutoResetEvent(false);
            for (int iSecond = 0; iSecond < maxWaitSeconds; iSecond++)
            {
                w(" wait... " + iSecond);
                if (stopWaiting.WaitOne(1000, false))
                    break;
                Response[] pending;
                lock (this.qResponses) pending = this.qResponses.ToArray();
                foreach (Response res in pending)
                {
                    if (!dAllResps.ContainsKey(res.address))
                        dAllResps[res.address] = new Dictionary<string, string>();
                    dAllResps[res.address][res.oid] = res.value;
                }
            }
            stopWaiting = null;
            return dAllResps;
        }

        /// <summary>
        /// Blocks for up to syncWaitSeconds and reports only the first object; extra OIDs are sent
        /// but their values are dropped. A nonzero status yields the error description instead of a
        /// value.
        /// </summary>
        public Response GetSync(string address, IEnumerable<string> oids)
        {
            this.ConfigV1(true);
            this.snmpmgr1.RemoteHost = address;
            this.snmpmgr1.Objects.Clear();
            foreach (string oid in oids)
                this.snmpmgr1.Objects.Add(new SNMPObject(oid, null, SNMPObjectTypes.otNull));
            this.snmpmgr1.SendGetRequest();
            Response res = new Response();
            res.status = this.snmpmgr1.ErrorStatus;
            res.oid = this.snmpmgr1.Objects[0].Oid;
            if (res.status == 0)
                res.value = this.snmpmgr1.Objects[0].Value;
            else
                res.error = this.snmpmgr1.ErrorDescription;

            return res;
        }
        /// <summary>
        /// Returns null when the get fails, the value is empty, or the value does not parse as an
        /// int: "42" gives 42, "4.2" gives null. Exceptions from GetSync are not caught here.
        /// </summary>
        public int? GetIntN(string address, string oid)
        {
            Response resp = GetSync(address, new List<string>() { oid });
            int v;
            if (resp == null || resp.status != 0 || string.IsNullOrEmpty(resp.value) || !int.TryParse(resp.value, out v)) return null;
            return v;
        }
        public string GetStrN(string address, string oid)
        {
            try
            {
                Response res = GetSync(address, new List<string>() { oid });
                return (res == null || res.status != 0) ? null : res.value;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// A lazy iterator: nothing is sent until enumeration starts. The component stays set to
        /// this address throughout, so other calls on the instance must wait until enumeration
        /// ends.
        /// </summary>
        public IEnumerable<Response> WalkSync(string address, string oidStart, int count)
        {
            this.ConfigV1(true);
            this.snmpmgr1.RemoteHost = address;
            this.snmpmgr1.Objects.Clear();
            this.snmpmgr1.Objects.Add(new SNMPObject(oidStart, null, SNMPObjectTypes.otOctetString));
            // The loop starts at 1, so count 5 yields four responses, and count 1 or less yields
            // none.
            for (int i = 1; i < count; i++)
            {
                // Each get-next replaces Objects[0] with the following OID and its value, so the
                // next pass continues the walk from there.
                this.snmpmgr1.SendGetNextRequest();
                Response resp = new Response();
                resp.status = this.snmpmgr1.ErrorStatus;
                resp.oid = this.snmpmgr1.Objects[0].Oid;
                if (resp.status == 0)
                    resp.value = this.snmpmgr1.Objects[0].Value;
                else
                    resp.error = this.snmpmgr1.ErrorDescription;

                yield return resp;
            }
        }
        public class Response
        { public int status; public string address; public string error;
          public string oid; public string value;
          public string community;
        }
        internal int broadcastId;
        #region misc
        /// <summary>
        /// Returns null for anything other than exactly six bytes, and for the all-zero address.
        /// </summary>
        public static string FormatMacAddressB(byte[] macaddress)
        {
            try
            {
                if (macaddress == null || macaddress.Length != 6)
                    return null;
                int charVal;
                StringBuilder buffer = new StringBuilder();
                for (int i = 0; i <= 5; i++)
                {
                    charVal = (int)macaddress[i];
                    if (charVal < 16)
                        buffer.Append("0");
                    buffer.Append(String.Format("{0:X}", charVal));
                    if (i < 5)
                        buffer.Append("-");
                }

                string s = buffer.ToString();
                return s == "00-00-00-00-00-00" ? null : s;
            }
            catch
            {
                return null;
            }
        }
        #endregion
        /// <summary>
        /// Polls each address once with the default community and a three-second wait. Keeps only
        /// devices that report both a model and a MAC address, keyed by address.
        /// </summary>
        public static Dictionary<string, PrintDevice> PollPrintDevices(List<string> listAddresses, int delayMsec)
        {
            Dictionary<string, PrintDevice> dDevices = new Dictionary<string, PrintDevice>();

            using (SnmpMgrUtil smu = new SnmpMgrUtil())
            {
                smu.delayMsec = delayMsec;
                var qr = smu.GetAsync(listAddresses,
                    new string[] { OID.okiModelName, OID.sysMacAddress, OID.sysMacAddress2, OID.lexmarkModelName,  OID.printerManufacturer, OID.printerDeviceDesc }, 3);
                foreach (var kvp in qr)
                {
                    Dictionary<string, string> dProps = kvp.Value;
                    if (dProps == null)
                        continue;
                    string man = GetVal(dProps, OID.printerManufacturer);
                    string model = GetVal(dProps, OID.okiModelName);
                    // The model falls back from the first model OID to the second. It falls back
                    // to the device description only when the manufacturer string contains the
                    // substring checked here.
                    if (string.IsNullOrEmpty(model))
                        model = GetVal(dProps, OID.lexmarkModelName);
                    if (string.IsNullOrEmpty(model) && !string.IsNullOrEmpty(man) && man.IndexOf("OKI") >= 0)
                        model = GetVal(dProps, OID.printerDeviceDesc);
                    string mac = GetVal(dProps, OID.sysMacAddress);
                    if (string.IsNullOrEmpty(mac))
                        mac = GetVal(dProps, OID.sysMacAddress2);
                    PrintDevice pd = new PrintDevice() { address = kvp.Key, model = model, macAddress = mac };
                    if (!string.IsNullOrEmpty(pd.model) && !string.IsNullOrEmpty(pd.macAddress))
                        dDevices[pd.address] = pd;
                }
            }
            return dDevices;
        }
    }
}
