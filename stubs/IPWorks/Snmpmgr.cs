// Working replacement of the IPWorks SNMP manager component (nsoftware.IPWorks.Snmpmgr), written
// from its callers: SNMP v1/v2c Get, GetNext and Set over UDP (SnmpSession, SnmpCodec), with the
// numbered object properties (ObjCount, ObjId[i], ObjValue[i], ObjValueB[i], ObjType[i], from 1)
// that hold the request before a Send and the response after it, and the OnResponse event.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;

namespace nsoftware.IPWorks
{
    public enum SnmpmgrSNMPVersions
    {
        snmpverV1 = 1,
        snmpverV2c = 2,
        snmpverV3 = 3,
        // names of v1 in older releases of the component, used by some callers
        snmpvSNMP1 = snmpverV1,
        snmpvSNMPv1 = snmpverV1,
        snmpmgrSNMPv1 = snmpverV1,
    }

    /// <summary>The value types, numbered by their BER tags.</summary>
    public enum SnmpmgrObjTypes
    {
        otInteger = SnmpVar.tInteger,
        otOctetString = SnmpVar.tOctetString,
        otNull = SnmpVar.tNull,
        otObjectID = SnmpVar.tObjectID,
        otIPAddress = SnmpVar.tIPAddress,
        otCounter32 = SnmpVar.tCounter32,
        otGauge32 = SnmpVar.tGauge32,
        otTimeTicks = SnmpVar.tTimeTicks,
        otOpaque = SnmpVar.tOpaque,
        otNoSuchObject = SnmpVar.tNoSuchObject,
        // name of otNull in an older release, used by some callers
        sntNull = otNull,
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

    /// <summary>An indexed property of the component (ObjId[i] ...), numbered from 1.</summary>
    public sealed class SnmpmgrIndexed<T>
    {
        readonly Func<int, T> get;
        readonly Action<int, T> set;
        internal SnmpmgrIndexed(Func<int, T> get, Action<int, T> set) { this.get = get; this.set = set; }
        public T this[int index]
        {
            get { return get(index); }
            set { set(index, value); }
        }
    }

    public class Snmpmgr : Component
    {
        public delegate void OnResponseHandler(object sender, SnmpmgrResponseEventArgs e);
        public event OnResponseHandler OnResponse;

        readonly SnmpSession session;
        List<SnmpVar> own = new List<SnmpVar>(), received;
        System.Threading.Thread receiving;
        // the response's own objects for OnResponse (on the receiving thread), the caller's elsewhere
        List<SnmpVar> objs { get { return System.Threading.Thread.CurrentThread == receiving ? received : own; } }

        public Snmpmgr()
        {
            session = new SnmpSession(Received);
            ObjId = new SnmpmgrIndexed<string>(i => Obj(i).Oid, (i, v) => Obj(i).Oid = v);
            ObjValue = new SnmpmgrIndexed<string>(i => Obj(i).Text, (i, v) => Obj(i).Text = v);
            ObjValueB = new SnmpmgrIndexed<byte[]>(i => Obj(i).Bytes, (i, v) => Obj(i).Bytes = v);
            ObjType = new SnmpmgrIndexed<SnmpmgrObjTypes>(i => (SnmpmgrObjTypes)Obj(i).Type,
                (i, v) => Obj(i).Type = (int)v);
        }

        public Snmpmgr(IContainer container) : this()
        {
            container.Add(this);
        }

        public string About { get; set; }
        public SnmpmgrSNMPVersions SNMPVersion { get; set; } = SnmpmgrSNMPVersions.snmpverV1;
        /// <summary>Seconds a Send waits for its response; 0: the Send does not wait.</summary>
        public int Timeout { get; set; } = 60;
        public string RemoteHost { get; set; }
        public int RemotePort { get; set; } = 161;
        public string Community { get; set; } = "public";
        // SNMPv3 engine ids: kept, not used (v1/v2c only)
        public string LocalEngineId { get; set; }
        public byte[] LocalEngineIdB { get; set; }
        public string RemoteEngineId { get; set; }
        public byte[] RemoteEngineIdB { get; set; }

        public int RequestId { get; private set; }
        public int ErrorStatus { get; private set; }
        public int ErrorIndex { get; private set; }
        public string ErrorDescription { get; private set; }

        public SnmpmgrIndexed<string> ObjId { get; private set; }
        public SnmpmgrIndexed<string> ObjValue { get; private set; }
        public SnmpmgrIndexed<byte[]> ObjValueB { get; private set; }
        public SnmpmgrIndexed<SnmpmgrObjTypes> ObjType { get; private set; }

        SnmpVar Obj(int index)
        {
            lock (session.Sync)
            {
                if (index < 1 || index > objs.Count)
                    throw new IPWorksException(ErrCodes.BadOid, "Object index out of range: " + index);
                return objs[index - 1];
            }
        }

        /// <summary>Setting it keeps the first objects and adds or drops objects at the end.</summary>
        public int ObjCount
        {
            get { lock (session.Sync) return objs.Count; }
            set
            {
                lock (session.Sync)
                {
                    while (objs.Count > value) objs.RemoveAt(objs.Count - 1);
                    while (objs.Count < value) objs.Add(new SnmpVar());
                }
            }
        }

        public string Config(string setting)
        {
            return session.Config(setting);
        }

        public void SendGetRequest() { Send(Ber.pduGet); }
        public void SendGetNextRequest() { Send(Ber.pduGetNext); }
        public void SendSetRequest() { Send(Ber.pduSet); }

        void Send(byte pduType)
        {
            List<SnmpVar> request;
            lock (session.Sync) request = new List<SnmpVar>(objs);
            RequestId = session.Send((int)SNMPVersion, Community, RemoteHost, RemotePort, pduType, request, Timeout);
            if (Timeout > 0) own = received;
        }

        /// <summary>
        /// The responses are received and their events raised by the receiving thread, so there is
        /// nothing left to pump here; it gives that thread a turn.
        /// </summary>
        public void DoEvents()
        {
            System.Threading.Thread.Sleep(0);
        }

        /// <summary>Stores a response in the object properties, then raises OnResponse.</summary>
        void Received(SnmpPdu pdu, IPEndPoint from)
        {
            received = pdu.Vars;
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
