/*
 * Sets up one SNMPv1 manager component per ASNMP instance, sends Get and GetNext requests through
 * it, and turns each reply into an SnmpResponse on a synchronized queue that consumers such as
 * CollectSnmpData dequeue and parse. Every request method overwrites the component's RemoteHost,
 * Community and object list before sending, so the object list describes only the latest request.
 * Debug and error text leaves the class only through the ResponseWrite and ResponseFlush events,
 * and Dispose releases the component.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections;
using PSVCore;
using PSVCore.Apps;

namespace OBTAVEL.Common
{
    public partial class ASNMP : IDisposable
    {
        #region Delegates

        public delegate void ResponseFlushDelegate();
        public delegate void ResponseWriteDelegate(string s);

        private ResponseWriteDelegate mResponseWrite;
        private ResponseFlushDelegate mResponseFlush;

        #endregion

        #region Events

        /// <summary>
        /// The Synchronized accessors lock the instance while combining or removing handlers, so
        /// subscriptions from different threads do not lose each other.
        /// </summary>
        public event ResponseWriteDelegate ResponseWrite
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add { mResponseWrite += value; }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove { mResponseWrite -= value; }
        }

        public event ResponseFlushDelegate ResponseFlush
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add { mResponseFlush += value; }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove { mResponseFlush -= value; }
        }

        #endregion

        /// <summary>
        /// Writes and then flushes, so each debug line reaches subscribers at once; with no
        /// subscribers both steps do nothing.
        /// </summary>
        protected void wf(string s)
        { 
            w(s);
            flush();
        }

        protected void w(string s)
        {
            if (mResponseWrite != null)
                mResponseWrite(s);
        }

        protected void flush()
        {
            if (mResponseFlush != null)
                mResponseFlush();
        }

        protected string s(string id)
        {
            return Strings.String("PSV", id, PsvConfig.GetLanguageId());
        }

        protected string SN(DDK eKey)
        {
            return PsvConfig.StringName(eKey);
        }
    

        /// <summary>
        /// Because the constructor calls InitSnmp1, creating an ASNMP throws ApplicationException
        /// in read-only mode, before any request can be made.
        /// </summary>
        public ASNMP()
        {
            InitSnmp1();
        }
        

        #region SNMP 1

        public nsoftware.IPWorks.Snmpmgr snmp1;
        public Queue qSnmpResponses;    // if use a list, need to lock and/or copy, hence threadsafe queue
        public int iCountResponses = 0;
        public int iCountRequests = 0;
        public int iCountPrinters = 0;

        public bool bDebug = false;

        public void InitSnmp1()
        {
            // The check comes before the component is created, so read-only mode never allocates
            // one.
            if (PsvConfig.ReadOnlyMode)
                throw new ApplicationException("SNMP is disabled. PSV is running in Read-only mode.");
            snmp1 = new nsoftware.IPWorks.Snmpmgr();
            snmp1.SNMPVersion = nsoftware.IPWorks.SnmpmgrSNMPVersions.snmpmgrSNMPv1;
            // The handler is attached before any request is sent, so every reply is queued.
            snmp1.OnResponse += new nsoftware.IPWorks.Snmpmgr.OnResponseHandler(snmp1_OnGetResponse);
            snmp1.Config("ForceLocalPort=False");
            snmp1.Timeout = 0;      // (sec)
            // to get responses
            qSnmpResponses = Queue.Synchronized(new Queue());
        }

        /// <summary>
        /// Copies every returned object into an SnmpResponse and queues it.
        /// </summary>
        void snmp1_OnGetResponse(object sender, nsoftware.IPWorks.SnmpmgrResponseEventArgs e)
        {
            // Exceptions here are caught and reported through wf whether or not bDebug is set, so
            // they do not escape the response event.
            try
            {
                string sAddress = e.SourceAddress;
                if (bDebug) wf("<li>Response from: " + sAddress + " status: " + e.ErrorStatus);

                // implies that we need a thread safe queue to enqueue results e.g. Queue.Syncronized
                SnmpResponse sr = new SnmpResponse(e.SourceAddress);
                // Consumers decide on this status; CollectSnmpData merges values only when it is 0
                // and just logs the objects otherwise.
                sr.errorStatus = e.ErrorStatus;
                // extract all the oid values
                for (int i = 1; i <= snmp1.ObjCount; i++)
                {
                    // Objects are read from index 1 to ObjCount, the same 1-based indexing the
                    // send methods use when filling the list.
                    string oid = snmp1.ObjId[i];
                    string sVal;
                    // These two OIDs are read from their byte value and formatted by
                    // SnmpUtil.FormatMacAddressB; every other OID keeps the component's string
                    // value.
                    if (oid == "1.3.6.1.2.1.2.2.1.6.1" || oid == "1.3.6.1.2.1.2.2.1.6.2")
                        sVal = SnmpUtil.FormatMacAddressB(snmp1.ObjValueB[i]);
                    else
                        sVal = snmp1.ObjValue[i];
                    // The type is kept so failed responses can be logged with it.
                    sr.AddData(oid, sVal, snmp1.ObjType[i]); 
                    if (bDebug) wf(" ... " + sAddress + " : " + oid + " = " + sVal + " <br />");
                }
                // return the SnmpResponse to the consumer, which can parse out the meaningful fields etc.
                // this should be threadsafe for concurrent access
                qSnmpResponses.Enqueue(sr);
            }
            catch (Exception ex)
            {
                wf("Error response: " + ex.Message);
            }
        }
        
        
        // snmp1 multiple version, at most one pass of asynchronicity
        public void Snmp1GetRequest(string address, string community, List<string> oids)
        {
            // Failures are swallowed and only written when bDebug is set, so a failed send shows
            // up to the caller only as a missing response; CollectSnmpData's retry loop then
            // re-sends the missing OIDs.
            try
            {
                // Counted before sending, so requests that throw are counted too.
                iCountRequests++;
                if (bDebug) wf("<li>GetRequest[] " + address + " : " + community + " : ");

                // Set SNMP receiver.
                snmp1.RemoteHost = address;
                snmp1.Community = community;
                // Sizes the object list to the OID list: three OIDs give ObjCount 3 filled at
                // indexes 1 to 3; an empty list sends a request with no objects.
                snmp1.ObjCount = oids.Count;

                int n=1;
                foreach (string oid in oids)
                {   if (bDebug) wf(" " + oid + "<br />");
                    snmp1.ObjId[n] = oid;
                    snmp1.ObjValue[n] = "";
                    snmp1.ObjType[n] = nsoftware.IPWorks.SnmpmgrObjTypes.sntNull; //<- essential to stop it trying to send all fields 
                    n++;
                }
                // Send.
                snmp1.SendGetRequest();
                snmp1.DoEvents();
                if (bDebug) wf(" sent. ");
            }
            catch (Exception ex)
            {
                if (bDebug) wf("SNMP Get Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Single-OID form, used by CollectSnmpData's retry loop to ask again for each OID a
        /// printer has not yet returned.
        /// </summary>
        public void Snmp1GetRequest(string address, string community, string oid)
        {
            try
            {
                iCountRequests++;
                if (bDebug) wf("<li>SNMP 1 Get Request " + address + " : " + community + " : " + oid);

                // Set SNMP receiver.
                snmp1.RemoteHost = address;
                snmp1.Community = community;
                snmp1.ObjCount = 1;
                snmp1.ObjId[1] = oid;
                snmp1.ObjValue[1] = "";
                snmp1.ObjType[1] = nsoftware.IPWorks.SnmpmgrObjTypes.sntNull; //<- essential to stop it trying to send all fields 
                
                
                // Send.
                snmp1.SendGetRequest();
                snmp1.DoEvents();
            }
            catch (Exception ex)
            {
                if (bDebug) wf("Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Asks for the object that follows oid in the agent's tree; the reply arrives through the
        /// same handler and queue as a Get reply.
        /// </summary>
        public void Snmp1GetNextRequest(string address, string community, string oid)
        {
            try
            {
                iCountRequests++;
                if (bDebug) wf("<li>GetNextRequest " + address + " : " + community + " : " + oid);

                // Set SNMP receiver.
                snmp1.RemoteHost = address;
                snmp1.Community = community;
                snmp1.ObjCount = 1;
                //set the OID of the object to get
                snmp1.ObjId[1] = oid;
                snmp1.ObjValue[1] = "";
                snmp1.ObjType[1] = nsoftware.IPWorks.SnmpmgrObjTypes.sntNull; //<- essential to stop it trying to send all fields 
                // Send.
                snmp1.SendGetNextRequest();
                snmp1.DoEvents();
                if (bDebug) wf(" sent. ");
            }
            catch (Exception ex)
            {
                if (bDebug) wf("SNMP Get Next Error: " + ex.Message);
            }
        }
        #endregion SNMP 1


        #region IDisposable Members

        /// <summary>
        /// Releases only the component; responses already queued stay in qSnmpResponses.
        /// </summary>
        public void Dispose()
        {
            if (snmp1 != null)
            {
                snmp1.Dispose();
            }
        }

        #endregion

        #region Nested classes

        /// <summary>
        /// Holds one printer and its values keyed by OID; CollectSnmpData stores each value
        /// trimmed, and null values stay null.
        /// </summary>
        public class PrinterResponse
        {
            public PSVPrinter p;
            public Dictionary<string, string> dOid2Value;
            public PrinterResponse(PSVPrinter p)
            {
                this.p = p;
                dOid2Value = new Dictionary<string, string>();
            }
            /// <summary>
            /// Returns null for an OID that was never received, otherwise the stored value trimmed.
            /// </summary>
            public string GetOidValN(string oid)
            {
                if (!dOid2Value.ContainsKey(oid))
                    return null;
                else
                    return dOid2Value[oid].Trim();
            }
        }

        #endregion


    }
}
