/*
 * Wraps one SNMPv1 manager to read and write printer values, either synchronously when the timeout
 * is non-zero or asynchronously when it is zero, in which case an event handler queues each
 * response into qSnmpResponses. Every request reuses the manager's shared 1-based object slots
 * (ObjCount, ObjId, ObjValue, ObjType), so one instance serves one request at a time. For batches,
 * callers register OIDs against data-dictionary keys with QueueAdd, run QueueGetSync, read results
 * with KeyValue and reset with QueueClear. QueueGetSync falls back to per-OID QueueGet1 (and
 * GetIndexed for console tables). Messages and a cancel check go through the ResponseWrite and
 * IsClientConnected events.
 */
using OBTAVEL.Common;

namespace OBTAVEL.Web
{
  using System;
  using System.Collections;
  using System.Collections.Generic;
  using System.Data;
  using System.Web;
  using System.Web.SessionState;
  using System.Web.UI;
  using System.Web.UI.HtmlControls;
  using System.Web.UI.WebControls;
  using System.Text;

  using PSVCore;
  using OBTAVEL.Common;
  using nsoftware.IPWorks;

  /// <summary>
  /// Owns the Snmpmgr and releases it in Dispose, so the static helpers create instances inside a
  /// using block.
  /// </summary>
  public class SnmpUtil : IDisposable
  {
    /// <summary>
    /// Holds the slots of the most recent request, and every method overwrites them.
    /// </summary>
    public Snmpmgr snmp1;

    public delegate void ResponseWriteDelegate(string sMsg);
    private ResponseWriteDelegate _ResponseWrite;
    /// <summary>
    /// The add and remove accessors store handlers in a private delegate so that w can invoke it;
    /// with no subscriber, messages are dropped.
    /// </summary>
    public event ResponseWriteDelegate ResponseWrite
    {
      add
      {
        _ResponseWrite += value;
      }
      remove
      {
        _ResponseWrite -= value;
      }
    }

    /// <summary>
    /// Forwards HTML fragments to the ResponseWrite subscriber and does nothing when there is none.
    /// </summary>
    public void w(string s)
    {
      if (_ResponseWrite != null)
        _ResponseWrite(s);
    }

    public delegate bool IsClientConnectedDelegate();
    private IsClientConnectedDelegate _IsClientConnected;
    public event IsClientConnectedDelegate IsClientConnected
    {
      add
      {
        _IsClientConnected += value;
      }
      remove
      {
        _IsClientConnected -= value;
      }
    }

    /// <summary>
    /// Lets the queue loops abort by throwing when the subscriber reports the client gone; with no
    /// subscriber it never throws, and neither queue loop catches this exception.
    /// </summary>
    private void TestClientConnected()
    {
      if (_IsClientConnected != null)
      {
        if (_IsClientConnected() == false)
        {
          throw new System.Exception("Stopped by user");
        }
      }
    }

    public void Dispose()
    {
      if (snmp1 != null)
        snmp1.Dispose();
    }

    // Initialize the class
    public SnmpUtil(int iTimeout)
    {
      snmp1 = new Snmpmgr();
      // All requests are SNMPv1.
      snmp1.SNMPVersion = SnmpmgrSNMPVersions.snmpvSNMPv1;
      // Every synchronous method checks this value, and zero marks the instance as asynchronous.
      snmp1.Timeout = iTimeout;
      snmp1.Config("ForceLocalPort=False");

      // async only
      if (iTimeout == 0)
      {
        // The handler and queue are created only for asynchronous instances, so qSnmpResponses
        // stays null when the timeout is non-zero.
        snmp1.OnResponse += new nsoftware.IPWorks.Snmpmgr.OnResponseHandler(this.snmp1_OnGetResponse);
        // The synchronized wrapper lets the event handler enqueue while other code dequeues.
        this.qSnmpResponses = System.Collections.Queue.Synchronized(new System.Collections.Queue());
      }
    }

    // Get the result
    private void snmp1_OnGetResponse(object sender, nsoftware.IPWorks.SnmpmgrResponseEventArgs e)
    {
      // Exceptions are swallowed, so a response that fails to parse is silently dropped rather
      // than escaping from the component's event.
      try
      {
        string s = e.SourceAddress;
        // e.ErrorStatus should be set for a SET error!
        SnmpResponse r = new SnmpResponse(s);
        r.errorStatus = e.ErrorStatus;
        // Slots are 1-based, hence the inclusive loop from 1 to ObjCount.
        for (int i = 1; i <= (int)snmp1.ObjCount; i++)
        {
          string oid = snmp1.ObjId[i];
          string sValue;
          // MAC address OIDs are read as raw bytes and turned into hyphenated hex; all other
          // values are taken as strings.
          if (oid == oidMacAddress || oid == oidMacAddress2)
          {
            sValue = FormatMacAddressB(snmp1.ObjValueB[i]);
          }
          else
          {
            sValue = (string)snmp1.ObjValue[i];
          }
          r.AddData(oid, sValue, snmp1.ObjType[i]);
        }
        qSnmpResponses.Enqueue(r);
      }
      catch
      {
      }
    }

    // Execute the Set request and return any error.
    public string SetRequest(string address, string community, string oid, string value)
    {
      // Without an explicit type, the value is sent as an octet string.
      SnmpmgrObjTypes objType = SnmpmgrObjTypes.otOctetString;
      return SetRequest(address, community, oid, objType, value);
    }

    // Execute the Set request and return any error.
    public string SetRequest(string address, string community, string oid, SnmpmgrObjTypes objType, string value)
    {
      try
      {
        snmp1.RemoteHost = address;
        snmp1.Community = community;
        snmp1.ObjCount = 1;
        snmp1.ObjId[1] = oid;
        snmp1.ObjValue[1] = value;
        snmp1.ObjType[1] = objType;
        snmp1.SendSetRequest();
        snmp1.DoEvents();
        // In asynchronous mode the outcome is not known yet, so "" only means the request was
        // sent.
        if (snmp1.Timeout == 0)
          return "";
        if (snmp1.ErrorStatus == 0)
        {
          return "";
        }
        else
        {
          return snmp1.ErrorDescription;
        }
      }
      catch (System.Exception e)
      {
        w("<p>SNMP Get Error: " + e.Message);
        // The exception text is also returned, so only "" means success.
        return e.Message;
      }
    }

    // Execute the Set request and return any error.
    public string SetRequest(string address, string community, string[] oid, string[] value)
    {
      // The oid and value arrays are parallel; a shorter value array throws inside the try and
      // comes back as the message.
      try
      {
        snmp1.RemoteHost = address;
        snmp1.Community = community;
        snmp1.ObjCount = oid.Length;
        for (int i = 0; i < oid.Length; i++)
        {
          snmp1.ObjId[i + 1] = oid[i];
          snmp1.ObjValue[i + 1] = value[i];
          // Every value in this overload is sent as an octet string.
          snmp1.ObjType[i + 1] = SnmpmgrObjTypes.otOctetString;
        }
        snmp1.SendSetRequest();
        snmp1.DoEvents();
        snmp1.DoEvents();
        if (snmp1.Timeout == 0)
          return "";
        if (snmp1.ErrorStatus == 0)
        {
          return "";
        }
        else
        {
          return snmp1.ErrorDescription;
        }
      }
      catch (System.Exception e)
      {
        w("<p>SNMP Get Error: " + e.Message);
        return e.Message;
      }
    }

    /// <summary>
    /// Fire-and-forget get: in asynchronous mode the answer arrives through snmp1_OnGetResponse; in
    /// synchronous mode it is left in slot 1. Errors are only reported through w.
    /// </summary>
    public void GetRequest(string address, string community, string oid)
    {
      try
      {
        int count = 1;
        snmp1.RemoteHost = address;
        snmp1.Community = community;
        snmp1.ObjCount = count;
        snmp1.ObjId[1] = oid;
        snmp1.ObjValue[1] = "";
        snmp1.ObjType[1] = SnmpmgrObjTypes.otNull;
        snmp1.SendGetRequest();
        snmp1.DoEvents();
      }
      catch (System.Exception e)
      {
        w("<p>SNMP Get Error: " + e.Message);
      }
    }

    // synchronous request returns "" (ok) or error text.
    public string Get1(string address, string community, string oid, out string value)
    {
      // Value stays null unless the agent returns no error status.
      value = null;
      try
      {
        if (snmp1.Timeout == 0)
          throw new System.Exception("SNMP sync call on async");
        snmp1.RemoteHost = address;
        snmp1.Community = community;
        snmp1.ObjCount = 1;
        snmp1.ObjId[1] = oid;
        snmp1.ObjValue[1] = "";
        snmp1.ObjType[1] = SnmpmgrObjTypes.otNull;
        snmp1.SendGetRequest();
        snmp1.DoEvents();
        snmp1.DoEvents();
        if (snmp1.ErrorStatus == 0)
        {
          // The value is returned raw here, without the MAC formatting that Get applies.
          value = snmp1.ObjValue[1];
          return "";
        }
        else
        {
          return snmp1.ErrorDescription;
        }
      }
      catch (System.Exception e)
      {
        w("<p>SNMP Get Error: " + e.Message);
        return e.Message;
      }
    }

    /// <summary>
    /// Throws whenever the status overload reports anything, including unsupported OIDs.
    /// </summary>
    public string Get(string address, string community, string oid)
    {
      string status;
      string d = Get(address, community, oid, out status);
      if (!String.IsNullOrEmpty(status))
        throw new Exception(status);
      return d;
    }

    public string Get(string address, string community, string oid, out string status)
    {
      // Status stays null on success; the guard and any component exception are outside a try, so
      // they reach the caller.
      status = null;
      if (snmp1.Timeout == 0)
        throw new System.Exception("SNMP sync call on async");
      snmp1.RemoteHost = address;
      snmp1.Community = community;
      snmp1.ObjCount = 1;
      snmp1.ObjId[1] = oid;
      snmp1.ObjValue[1] = "";
      snmp1.ObjType[1] = SnmpmgrObjTypes.otNull;
      snmp1.SendGetRequest();
      snmp1.DoEvents();
      if (snmp1.ErrorStatus == 0)
      {
        if (oid == oidMacAddress || oid == oidMacAddress2)
        {
          return FormatMacAddressB(snmp1.ObjValueB[1]);
        }
        else
        {
          return snmp1.ObjValue[1];
        }
      }
      else
      {
        // errorStatus 2 = NoSuchName
        // objtype 128 = unsupported
        if (snmp1.ErrorStatus == 2 || (int)snmp1.ObjType[1] == 128)
        {
          // Unsupported OIDs return null with a status but, unlike other errors, are not reported
          // through w.
          status = "OID " + oid + " is not supported";
          return null;
        }
        w("<p>SNMP Error " + oid + ": " + snmp1.ErrorDescription);
        status = snmp1.ErrorDescription;
        return null;
      }
    }

    // SNMP key array
    public const int keyStatusCodes = 1321;
    public const int keyStatusDescs = 1322;

    // Printer MAC address
    public const string oidMacAddress = "1.3.6.1.2.1.2.2.1.6.1";
    /// <summary>
    /// Both OIDs get byte formatting in the event handler, in Get and in QueueGetSync; QueueGet1
    /// inherits this through Get.
    /// </summary>
    public const string oidMacAddress2 = "1.3.6.1.2.1.2.2.1.6.2";

    public Queue qSnmpResponses;
    /// <summary>
    /// Ordered list of OIDs to request, which may hold duplicates because QueueAdd appends every
    /// call.
    /// </summary>
    public List<string> lOidsQueue;
    /// <summary>
    /// Maps each OID to every key that wants its value.
    /// </summary>
    private Dictionary<string, List<int>> dOid2Keys;
    /// <summary>
    /// Results by key, where null means the OID was unsupported or failed; it is created only by
    /// QueueGetSync, QueueGet1 or GetIndexed.
    /// </summary>
    public Dictionary<int, string> dKey2Value;

    public string KeyValue(int iKey)
    {
      // dKey2Value must already exist, because KeyValue is null-unsafe after QueueClear or before
      // any queue get; a missing key and a stored null both give null.
      if (!dKey2Value.ContainsKey(iKey))
        return null;
      return dKey2Value[iKey];
    }

    public string KeyValue(DDKeys ddKey)
    {
      return KeyValue((int)ddKey);
    }

    /// <summary>
    /// A null OID is ignored. For example, QueueAdd("x",5) then QueueAdd("x",7) gives lOidsQueue
    /// [x,x] and dOid2Keys[x]=[5,7], so both keys receive the same value.
    /// </summary>
    public void QueueAdd(string sOid, int iKey)
    {
      if (sOid == null)
        return;
      if (lOidsQueue == null)
        lOidsQueue = new List<string>();
      if (dOid2Keys == null)
        dOid2Keys = new Dictionary<string, List<int>>();
      lOidsQueue.Add(sOid);
      if (!dOid2Keys.ContainsKey(sOid))
        dOid2Keys.Add(sOid, new List<int>());
      dOid2Keys[sOid].Add(iKey);
    }

    public void QueueClear()
    {
      // Results are dropped too, so read KeyValue before clearing.
      lOidsQueue = null;
      dOid2Keys = null;
      dKey2Value = null;
    }

    public bool QueueGetSync(string address, string community)
    {
      if (snmp1.Timeout == 0)
        throw new System.Exception("SNMP sync call on async object?");
      if (dKey2Value == null)
        dKey2Value = new Dictionary<int, string>();
      snmp1.RemoteHost = address;
      snmp1.Community = community;
      int start = 0;
      // Needs lOidsQueue filled by QueueAdd first.
      int iRemainingRequests = lOidsQueue.Count;
      foreach (string sOid in lOidsQueue)
      {
        if (start == 0)
        {
          // Each batch holds at most 10 OIDs; 23 queued OIDs go out as 10, 10 and 3, because
          // remaining is 3 when the 21st OID starts a batch.
          snmp1.ObjCount = iRemainingRequests > 10 ? 10 : iRemainingRequests;
        }
        start++;
        iRemainingRequests--;

        snmp1.ObjId[start] = sOid;
        snmp1.ObjValue[start] = "";
        snmp1.ObjType[start] = SnmpmgrObjTypes.otNull;

        // The request is sent only when the batch is full, which also covers the short final
        // batch.
        if (start >= (int)snmp1.ObjCount)
        {
          start = 0;
          TestClientConnected();
          snmp1.SendGetRequest();
          snmp1.DoEvents();
          if (snmp1.ErrorStatus == 0)
          {
            for (int index = 1; index <= (int)snmp1.ObjCount; index++)
            {
              string s = snmp1.ObjId[index];
              // Returned OIDs that were never registered are skipped.
              if (dOid2Keys.ContainsKey(s))
              {
                string sValue;
                // Type 128 marks an unsupported object, stored as null.
                if ((int)snmp1.ObjType[index] == 128)
                {
                  sValue = null;
                }
                else if (s == oidMacAddress || s == oidMacAddress2)
                {
                  sValue = FormatMacAddressB(snmp1.ObjValueB[index]);
                }
                else
                {
                  sValue = (string)snmp1.ObjValue[index];
                }
                foreach (int iKey in dOid2Keys[s])
                {
                  dKey2Value[iKey] = sValue;
                }
              }
            }
          }
          else
          {
            // NoSuchName on GetRequest (not just GetNextRequest!)
            if (snmp1.ErrorStatus == 2)
            {
              // Any NoSuchName in a batch abandons batching and refetches the whole list one OID
              // at a time, including OIDs already stored, then returns false.
              QueueGet1(address, community);
              return false;
            }

            // Other errors leave that batch's keys unset, and the loop carries on with the next
            // batch.
            w("<li>SNMP Error " + sOid + ": " + snmp1.ErrorDescription);
          }
        }
      }
      w(" SNMP queue get ok ");
      // Returns true even if some batches failed with errors other than NoSuchName.
      return true;
    }

    // individual request for old printers that don't support full queue requests
    public void QueueGet1(string address, string community)
    {
      if (dKey2Value == null)
        dKey2Value = new Dictionary<int, string>();
      // Counts communication timeouts, and resets only on a successful Get; three timeouts without
      // a success in between rethrow.
      int CommunicationFail = 0;
      foreach (string sOid in lOidsQueue)
      {
        TestClientConnected();
        try
        {
          if (sOid.StartsWith(sOidConsolePrinterMIB))
          {
            w(" **** GETTING CONSOLE DISPLAY **** ");
            // Console-display OIDs are walked as a table and stored under key 4409, not under the
            // keys registered for that OID; the bool result is ignored.
            this.GetIndexed(address, community, 4409, sOidConsolePrinterMIB);
          }
          else
          {
          string sStatus;
          string sResult = Get(address, community, sOid, out sStatus);
          if (dOid2Keys.ContainsKey(sOid))
          {
            foreach (int iKey in dOid2Keys[sOid])
            {
              // A failed Get returns null, and that null is still stored, so the keys read back as
              // null.
              dKey2Value[iKey] = sResult;
            }
          }
          if (String.IsNullOrEmpty(sStatus))
          {
            CommunicationFail = 0;
          }
          else
          {
            w("<li>SNMP Get1: " + sOid + " Error: " + sStatus);
          }
          }
        }
        catch (nsoftware.IPWorks.IPWorksException ex)
        {
          // IPWorks errors with other codes are only reported; non-IPWorks exceptions, such as a
          // user stop or the sync guard, propagate.
          w("<li>SNMP Get1: " + sOid + " Exception: " + ex.Message);
          // 201 = communication timeout with the SNMP agent
          if (ex.Code == 201)
          {
            CommunicationFail++;
            // this can occur on the first reading. If it occurs more than twice, throw the error
            if (CommunicationFail > 2)
            {
              throw ex;
            }
          }
        }
      }
    }

    // get all console display strings (these don't have to be in order)
    // This code flaw - GetNextRequest doesn't return an error if the OID doesn't exist
    public bool GetIndexed(string address, string community, int iKey, string oidstart)
    {
      // Walks with GetNext from oidstart for at most 100 steps; each send reuses ObjId[1], which
      // now holds the OID the previous response returned. Values are joined with commas: prefix P
      // returning P1="Ready", then P2="Toner low", then an OID outside P gives "Ready,Toner low".
      if (dKey2Value == null)
        dKey2Value = new Dictionary<int, string>();
      snmp1.RemoteHost = address;
      snmp1.Community = community;
      snmp1.ObjCount = 1;
      snmp1.ObjId[1] = oidstart;
      StringBuilder sb = new StringBuilder();
      bool ok = false;
      for (int i = 0; i < 100; i++)
      {
        try
        {
          snmp1.ObjValue[1] = "";
          snmp1.ObjType[1] = SnmpmgrObjTypes.otNull;
          snmp1.SendGetNextRequest();
          // ok becomes true once any send succeeds, so an error status on the first step stores ""
          // rather than null.
          ok = true;
          if (snmp1.ErrorStatus != 0)
            break;
          string oido = snmp1.ObjId[1];
          string sValue = (string)snmp1.ObjValue[1];
          int ot = (int)snmp1.ObjType[1];
          w("<li> " + oido + " : " + sValue + " : " + ot);
          // The length check keeps Substring from throwing on short OIDs.
          if (oido.Length < oidstart.Length || oido.Substring(0, oidstart.Length) != oidstart)
            break;
          if (sb.Length > 0)
            sb.Append(",");
          sb.Append(sValue);
        }
        catch (System.Exception ex)
        {
          w(" Exception: " + ex.Message);
          // On an exception the key is left untouched and false is returned.
          return false;
        }
      }
      dKey2Value[iKey] = ok ? sb.ToString() : null;
      return true;
    }


    // ---- utility functions -----------------

    // Format a MacAddress as a hex string.
    // From Velrotro "MACaddressGet_pm" in PCOut.bas
    public static string FormatMacAddressB(byte[] macaddress)
    {
      try
      {
        // A null array throws and is caught, so null, a wrong length or an all-zero address all
        // yield null.
        if (macaddress.Length != 6)
          return null;
        int s1;
        StringBuilder sb = new StringBuilder();
        for (int i = 0; i <= 5; i++)
        {
          s1 = (int)macaddress[i];
          // {0:X} gives one digit below 16, so a zero is padded: {0x00,0x1A,0x2B,0x0C,0xFF,0x05}
          // becomes "00-1A-2B-0C-FF-05".
          if (s1 < 16)
          {
            // Add Leading Zero
            sb.Append("0");
          }
          // Add Hex String
          sb.Append(String.Format("{0:X}", s1));
          if (i < 5)
          {
            // Add Hyphen Separator
            sb.Append("-");
          }
        }
        string s = sb.ToString();
        if (s == "00-00-00-00-00-00")
          return null;
        return s;
      }
      catch
      {
        return null;
      }
    }

    /// <summary>
    /// The trailing dot makes StartsWith and GetIndexed's prefix test match only entries below this
    /// node.
    /// </summary>
    public const string sOidConsolePrinterMIB = "1.3.6.1.2.1.43.16.5.1.2.1.";

    /* Zenlavo Printer Mib (same on Velrotro printers?)
    3.50.1.3.15.2.1.15.1.1.1 - IN1 Cassette Installed
    3.50.1.3.15.2.1.16.1.1.1 - IN2 Cassette Installed
    3.50.1.3.15.2.1.17.1.1.1 - IN3 Cassette Installed
     */
    public const string ZenlavoOidConsolePrinterMIB = "1.3.6.1.4.1.1129.2.3.50.1.3.15.2.1.8.1.";

    // Get the printer online yes/no status for an individual printer - data-driven OID
    public static string GetPrinterOnline(PSVPrinter p)
    {
      // Uses its own synchronous instance, and returns null on any reported status; component
      // exceptions still propagate.
      using (SnmpUtil snmp = new SnmpUtil(3))
      {
        // get the printer online yes/no oid
        string oid = PsvConfig.datadict.GetString(4315, 3).Name;
        string status;
        string d = snmp.Get(p.Address, p.GetCommunity(), oid, out status);
        if (!String.IsNullOrEmpty(status))
        {
          return null;
        }
        return d;
      }
    }

    // resolve a dd key to an Snmp OID
    public static string Key2Oid(int iKey)
    {
      // GetPrinterOnline and SetPrinterOnline repeat this lookup inline for key 4315.
      return PsvConfig.datadict.GetString(iKey, 3).Name;
    }

    public string GetPrinterKey(PSVPrinter p, int iKey)
    {
      // Runs on this instance, so it must be synchronous; reads use the read community.
      string status;
      string d = Get(p.Address, p.GetCommunity(), SnmpUtil.Key2Oid(iKey), out status);
      if (!String.IsNullOrEmpty(status))
      {
        return null;
      }
      return d;
    }

    public bool SetPrinterKey(PSVPrinter p, int iKey, string sValue)
    {
      // The value is always sent as an integer using the write community; true means the agent
      // reported no error.
      string s = SetRequest(p.Address, p.GetSnmpWriteCommunity(), SnmpUtil.Key2Oid(iKey), SnmpmgrObjTypes.otInteger, sValue);
      // returns "" if ok
      return String.IsNullOrEmpty(s);
    }

    // set the printer online yes/no status (false=failed, true= ok)
    public static bool SetPrinterOnline(PSVPrinter p, bool bOnline)
    {
      // bOnline true sends "0" and false sends "1".
      using (SnmpUtil snmp = new SnmpUtil(3))
      {
        // get the printer online yes/no oid
        string oid = PsvConfig.datadict.GetString(4315, 3).Name;
        // returns "" if ok
        return String.IsNullOrEmpty(snmp.SetRequest(p.Address, p.GetSnmpWriteCommunity(), oid, SnmpmgrObjTypes.otInteger, bOnline ? "0" : "1"));
      }
    }
  }
}
