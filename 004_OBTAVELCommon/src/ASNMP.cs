/*
 * Holds decoded SNMP replies: an SnmpResponse carries the sender address, the error status and an
 * ordered list of SnmpData entries. Each entry pairs one OID with its value text and numeric type
 * code.
 */
using System.Collections.Generic;
using PSVCore;
using PSVCore.Apps;


namespace OBTAVEL.Common
{
    public class SnmpResponse
    {
        public string address;
        public int errorStatus;
        public List<SnmpData> data;
        public SnmpResponse(string address)
        {
            this.address = address;
            data = new List<SnmpData>();
        }

        public void AddData(string oid, string value, int type)
        {
            data.Add(new SnmpData(oid, value, type));
        }
    }

    public class SnmpData
    {
        public string oid;
        public string value;
        public int type;

        public SnmpData(string oid, string value, int type)
        {
            this.oid = oid;
            this.value = value;
            this.type = type;
        }
    } // end SNMPData
}
