/*
 * Wraps an IPWorks SNMP manager so callers can send get and set requests by OID. A nonzero timeout
 * makes calls block for a reply. A zero timeout instead makes replies arrive through the
 * OnResponse event into a queue. The full constructor sets SNMPv3 credentials and runs engine
 * discovery before applying the caller's timeout. SnmpV3Managers caches one wrapper per address
 * and disposes them together.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using nsoftware.IPWorksSSNMP;
using UInt64 = System.UInt64;

namespace OBTAVEL.Common.Network {
    public class SNMPv3 :IDisposable {
        public class SnmpV3Response {
            public string address;
            public int errorStatus;
            public SNMPObjectList objects;
        }
        public static string okicontext = "v3context";
        public Queue<SnmpV3Response> qResponses;
        public Snmpmgr sm = new Snmpmgr();

        // Only use this for the detect, you must override later
        public SNMPv3(int timeout) {
            sm.SNMPVersion = SnmpmgrSNMPVersions.snmpverV1;
            ConfigureTimeout(timeout);
        }
        /// <summary>
        /// A zero timeout selects asynchronous mode: the response handler is attached and the queue
        /// created, so sm_OnResponse has somewhere to store replies; any other timeout leaves
        /// qResponses null.
        /// </summary>
        void ConfigureTimeout(int timeout) {
            if (timeout == 0) {
                sm.OnResponse += new Snmpmgr.OnResponseHandler(sm_OnResponse);
                qResponses = new Queue<SnmpV3Response>();
            }
            sm.Timeout = timeout;
        }
        public void Dispose() {
            sm.Dispose();
        }
        public SNMPv3(string address, int timeout, string user, string context, string apassword, SnmpmgrAuthenticationProtocols auth, string epassword, SnmpmgrEncryptionAlgorithms encrypt) {
            sm.SNMPVersion = SnmpmgrSNMPVersions.snmpverV3;
            sm.RemoteHost = address;
            sm.User = user;
            sm.Config("ContextName=" + context);

            // work around so we can be in NAT
            sm.Config("ForceLocalPort=False");

            sm.AuthenticationPassword = apassword;
            sm.AuthenticationProtocol = auth;
            sm.EncryptionPassword = epassword;
            sm.EncryptionAlgorithm = encrypt;
            // Discovery uses this fixed 60-second timeout; the caller's timeout is applied only
            // afterwards by ConfigureTimeout.
            sm.Timeout = 60;

            // We need the EngineID
            // This will waste 60 seconds if its a non v3 device - you've been warned
            sm.Discover();

            // Now that we have the ID reconfigure
            ConfigureTimeout(timeout);
        }
        void sm_OnResponse(object sender, SnmpmgrResponseEventArgs e) {
            // Replies are queued only when the object was configured with a zero timeout.
            if (qResponses == null) return;
            SnmpV3Response r = new SnmpV3Response();
            r.address = e.SourceAddress;
            r.errorStatus = e.ErrorStatus;
            // Stores the response's own Objects collection.
            r.objects = sm.Objects;
            qResponses.Enqueue(r);
        }
        public SnmpV3Response Get(List<string> oids) {
            // Clearing first ensures only the OIDs passed in are sent, each with a null value.
            sm.Objects.Clear();
            foreach (string oid in oids) {
                sm.Objects.Add(new SNMPObject(oid, null, SNMPObjectTypes.otOctetString));
            }
            sm.SendGetRequest();
            // With Timeout 0 the reply comes later through qResponses, so null is returned here; a
            // nonzero error status also yields null.
            if (sm.Timeout == 0 || sm.ErrorStatus != 0) return null;
            return new SnmpV3Response() {
                address = sm.RemoteHost,
                errorStatus = sm.ErrorStatus,
                objects = sm.Objects
            };
        }
        public SnmpV3Response Get(string oid) {
            return Get(new List<string>() {oid});
        }
        public int Set(string oid, string value) {
            sm.Objects.Clear();
            SNMPObject sobj = new SNMPObject(oid);
            sobj.Value = value;
            sobj.ObjectType = SNMPObjectTypes.otOctetString;
            sm.Objects.Add(sobj);
            sm.SendSetRequest();
            // Zero means the agent accepted the set.
            return sm.ErrorStatus;
        }
    }
    public class SnmpV3Managers : IDisposable {
        Dictionary<string,SNMPv3> dAddr2SnmpV3 = new Dictionary<string, SNMPv3>();
        private OBTAVELData d;
        public SnmpV3Managers(OBTAVELData d) {
            this.d=d;
        }
        public SNMPv3 GetSnmpV3(string address, int timeout) {
            // A cached instance is returned as is, so timeout only matters on the first call for
            // an address.
            if (dAddr2SnmpV3.ContainsKey(address)) return dAddr2SnmpV3[address];
            SNMPv3 sm = new SNMPv3(timeout);
            dAddr2SnmpV3[address] = sm;
            return sm;
        }
        void IDisposable.Dispose() {
            // Every cached manager is disposed, but the dictionary keeps its entries.
            foreach (SNMPv3 sm in dAddr2SnmpV3.Values) {
                sm.Dispose();
            }
        }
    }
}
