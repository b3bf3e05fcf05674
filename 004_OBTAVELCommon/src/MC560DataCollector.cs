/*
 * Queries MC560 printers over PJL asynchronously and stores selected answers on their PrinterData.
 * CollectPJLDataForMC560 resolves a printer's address to an IP, sends one prebuilt command block
 * on port 9100 through an AsyncPJLClient, and returns without waiting. Client1_DataReceived later
 * matches the reply to a printer by IP in the shared dictionary, parses it, and writes values into
 * dVarValNew through the PJL-to-key map built by MC560PJLCommands.
 */
using System;
using System.Collections.Generic;
using System.Web;

using PSVCore;

namespace OBTAVEL.Common
{
    public class MC560DataCollector
    {
        public delegate void ResponseWrite(string s);

        /// <summary>
        /// Shared with the caller and keyed by IP string; replies from an IP with no entry are
        /// dropped.
        /// </summary>
        Dictionary<string, PrinterData> dAddress2PrinterData;

        MC560PJLCommands objMC560PJLCommands;
        bool bDebug;
        ResponseWrite objResponseWrite;

        public MC560DataCollector(bool bDebug, ResponseWrite wf, Dictionary<string, PrinterData> dAddress2PrinterData)
        {
            this.dAddress2PrinterData = dAddress2PrinterData;
            this.bDebug = bDebug;
            this.objResponseWrite = wf;
            // Built once from the MC560_keys_DC list with no selection filter, so every collector
            // sends the same commands.
            objMC560PJLCommands = new MC560PJLCommands(MC560PJLCommands.MC560_keys_DC, null);
        }

        public void wf(string s)
        {
            if(objResponseWrite != null) objResponseWrite(s);
        }

        public void CollectPJLDataForMC560(PrinterData pd)
        {
            if (bDebug)
            {
                this.wf("collecting PJL Data for MC560");
            }

            if (objMC560PJLCommands == null)
            {
                objMC560PJLCommands = new MC560PJLCommands(MC560PJLCommands.MC560_keys_DC, null);
            }

            string sPJLCommand = objMC560PJLCommands.PJLCommands;

            string address = pd.p.Address;
            string ip = Engine.IsIPFormated(address) ? address : Engine.DNS2IPaddress(address);
            // A name that does not resolve leaves the printer without a request and without any
            // error output.
            if (string.IsNullOrEmpty(ip)) return;

            AsyncTcpClient client1 = new AsyncPJLClient(ip);
            client1.wEvent += new AsyncTcpClient.wDelegate(wf);
            client1.wErrorEvent += new AsyncTcpClient.wErrorDelegate(Client1_wErrorEvent);

            if (bDebug)
            {
                wf("PJL Sent to: " + pd.p.Address + " : <pre>" + sPJLCommand + " </pre>");
            }


            client1.DataReceived += new AsyncTcpClient.DataReceivedDelegate(Client1_DataReceived);
            // Starts the exchange and returns at once; results arrive only through the
            // DataReceived handler.
            client1.StartClient(9100, sPJLCommand);
        }

        void Client1_DataReceived(AsyncTcpClient objTcpClient)
        {
            string sResponse = objTcpClient.response.ToString();

            // The connection is closed as soon as the reply text is taken, before any parsing.
            objTcpClient.CloseConnection();

            string address = objTcpClient.IPAddress.ToString();
            if (!dAddress2PrinterData.ContainsKey(address) ) {
                return;
            }

            PrinterData pd = dAddress2PrinterData[address];

            if (bDebug) wf(" PJL Response from " + HttpUtility.HtmlEncode(address) + ": <pre>" + HttpUtility.HtmlEncode(sResponse) + "</pre>");

            PJLParser.PjlDictionary responseDict = PJLParser.ParseMultiplePJLCommands(sResponse);

            foreach (Dictionary<string, string> dResponses in responseDict.Values)
            {
                foreach (KeyValuePair<string, string> kvpPJLReturn in dResponses)
                {
                    // A quoted question mark counts as no value and is never stored, which leaves
                    // the existing dVarValNew entry as it was.
                    string v = (kvpPJLReturn.Value == "\"?\"") ? null : kvpPJLReturn.Value;
                    v = (v != null && kvpPJLReturn.Key == "INFO ID")
                        ? v.Trim().RemoveLeadingAndTrailing("\"").RemoveLeading("VELROTRO ")
                        : v;

                    // Response keys with no entry in PJL2Key are ignored; the map's keys are the
                    // command texts without the @PJL prefix.
                    if (objMC560PJLCommands.PJL2Key.ContainsKey(kvpPJLReturn.Key))
                    {
                        int iKey = objMC560PJLCommands.PJL2Key[kvpPJLReturn.Key];
                        if (bDebug)
                        {
                            wf("<li> " + iKey + " : " + HttpUtility.HtmlEncode(v));
                        }

                        if (v != null)
                            pd.p.dVarValNew[iKey] = v;
                    }

                }
            }
        }

        void Client1_wErrorEvent(Exception ex)
        {
            TraceUtil.LogMessage(ex.Message);
            TraceUtil.LogMessage(ex.StackTrace);
        }
    }

}
