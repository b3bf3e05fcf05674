// Working replacement of the IPWorks secure SNMP manager (nsoftware.IPWorksSSNMP.Snmpmgr), written
// from its callers: SNMP v1/v2c Get, GetNext and Set over UDP through the same session and codec
// as nsoftware.IPWorks.Snmpmgr, with the Objects collection that holds the request before a Send
// and the response after it, and the OnResponse event. SNMPv3 (Discover, user, authentication and
// encryption) is refused with an IPWorksException.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;
using nsoftware.IPWorks;

namespace nsoftware.IPWorksSSNMP
{
    public enum SnmpmgrSNMPVersions
    {
        snmpverV1 = 1,
        snmpverV2c = 2,
        snmpverV3 = 3,
    }

    public enum SnmpmgrAuthenticationProtocols { }

    public enum SnmpmgrEncryptionAlgorithms { }

    /// <summary>The value types, numbered by their BER tags.</summary>
    public enum SNMPObjectTypes
    {
        otOctetString = SnmpVar.tOctetString,
        otNull = SnmpVar.tNull,
        otNoSuchObject = SnmpVar.tNoSuchObject,
    }

    public class SnmpmgrResponseEventArgs : EventArgs
    {
        public int RequestId { get; internal set; }
        public string SourceAddress { get; internal set; }
        public int SourcePort { get; internal set; }
        public int ErrorStatus { get; internal set; }
        public int ErrorIndex { get; internal set; }
        public string ErrorDescription { get; internal set; }
    }

    public class SNMPObject
    {
        internal readonly SnmpVar v;

        internal SNMPObject(SnmpVar v) { this.v = v; }

        public SNMPObject(string oid) : this(new SnmpVar())
        {
            v.Oid = oid;
        }

        public SNMPObject(string oid, byte[] value, SNMPObjectTypes objectType) : this(oid)
        {
            v.Type = (int)objectType;
            if (value != null) v.Bytes = value;
        }

        public string Oid { get { return v.Oid; } set { v.Oid = value; } }
        public string Value { get { return v.Text; } set { v.Text = value; } }
        public byte[] ValueB { get { return v.Bytes; } set { v.Bytes = value; } }
        public SNMPObjectTypes ObjectType { get { return (SNMPObjectTypes)v.Type; } set { v.Type = (int)value; } }
    }

    public class SNMPObjectList : List<SNMPObject>
    {
    }

    public class Snmpmgr : Component
    {
        public delegate void OnResponseHandler(object sender, SnmpmgrResponseEventArgs e);
        public event OnResponseHandler OnResponse;

        readonly SnmpSession session;
        SNMPObjectList objects = new SNMPObjectList(), received;
        System.Threading.Thread receiving;

        public Snmpmgr()
        {
            session = new SnmpSession(Received);
        }

        public SnmpmgrSNMPVersions SNMPVersion { get; set; } = SnmpmgrSNMPVersions.snmpverV1;
        /// <summary>Seconds a Send waits for its response; 0: the Send does not wait.</summary>
        public int Timeout { get; set; } = 60;
        public string RemoteHost { get; set; }
        public int RemotePort { get; set; } = 161;
        public string Community { get; set; } = "public";
        // SNMPv3 settings: kept, refused on Discover and on a v3 Send
        public string User { get; set; }
        public string AuthenticationPassword { get; set; }
        public SnmpmgrAuthenticationProtocols AuthenticationProtocol { get; set; }
        public string EncryptionPassword { get; set; }
        public SnmpmgrEncryptionAlgorithms EncryptionAlgorithm { get; set; }

        public int RequestId { get; private set; }
        public int ErrorStatus { get; private set; }
        public int ErrorIndex { get; private set; }
        public string ErrorDescription { get; private set; }

        /// <summary>The request's objects before a Send, the response's after a Send that waits; OnResponse
        /// (on the receiving thread) sees its response's own, apart from the caller's next request.</summary>
        public SNMPObjectList Objects { get { return System.Threading.Thread.CurrentThread == receiving ? received : objects; } }

        public string Config(string setting)
        {
            return session.Config(setting);
        }

        /// <summary>SNMPv3 engine discovery: not supported by this replacement.</summary>
        public void Discover()
        {
            throw new IPWorksException(ErrCodes.NotSupported, "SNMPv3 is not supported by this SNMP manager (v1 and v2c only)");
        }

        public void SendGetRequest() { Send(Ber.pduGet); }
        public void SendGetNextRequest() { Send(Ber.pduGetNext); }
        public void SendSetRequest() { Send(Ber.pduSet); }

        void Send(byte pduType)
        {
            List<SnmpVar> request = new List<SnmpVar>();
            lock (session.Sync)
                foreach (SNMPObject o in Objects) request.Add(o.v);
            RequestId = session.Send((int)SNMPVersion, Community, RemoteHost, RemotePort, pduType, request, Timeout);
            if (Timeout > 0) objects = received;
        }

        /// <summary>
        /// The responses are received and their events raised by the receiving thread, so there is
        /// nothing left to pump here; it gives that thread a turn.
        /// </summary>
        public void DoEvents()
        {
            System.Threading.Thread.Sleep(0);
        }

        /// <summary>Stores a response in a list of its own, then raises OnResponse.</summary>
        void Received(SnmpPdu pdu, IPEndPoint from)
        {
            received = new SNMPObjectList();
            foreach (SnmpVar v in pdu.Vars) received.Add(new SNMPObject(v));
            receiving = System.Threading.Thread.CurrentThread;
            RequestId = pdu.RequestId;
            ErrorStatus = pdu.ErrorStatus;
            ErrorIndex = pdu.ErrorIndex;
            ErrorDescription = pdu.ErrorStatus == 0 ? "" : Ber.ErrorText(pdu.ErrorStatus);
            if (OnResponse != null)
                OnResponse(this, new SnmpmgrResponseEventArgs {
                    RequestId = pdu.RequestId, SourceAddress = from.Address.ToString(), SourcePort = from.Port,
                    ErrorStatus = pdu.ErrorStatus, ErrorIndex = pdu.ErrorIndex, ErrorDescription = ErrorDescription });
        }

        protected override void Dispose(bool disposing)
        {
            session.Dispose();
            base.Dispose(disposing);
        }
    }
}
