/*
 * Talks PJL to a network printer over raw TCP. The constructor records the address and marks it as
 * IP or DNS. The two-argument WriteReadPJL prepares a request, hands it to the three-argument
 * overload and checks that the reply is complete. A reply counts as complete when it contains the
 * last expected line, by default an appended PJL ECHO; when that line is missing, the reply is
 * logged and an exception is thrown. The three-argument overload picks the port, logs traffic when
 * tracing is on and turns any failure into an empty string, which the caller then reports as a
 * timeout.
 */
using System;
using System.Collections.Generic;
using PSVCore.Common;
using PSVCore;

namespace OBTAVEL.Common.Accounting
{
    public class NetworkPJLComm : PrinterPJLComm
    {
        public Dictionary<int, string> dProperties = new Dictionary<int, string>();                
        public NetworkPJLComm(string strIPAddress, string strPrinterName, string strManufacturer) : base(strPrinterName) 
        {
            m_strIPAddress = strIPAddress;
            m_strManufacturer = strManufacturer;
            // Four dot-separated numbers from 0 to 255 count as IP; any other text, such as a host
            // name, is stored as DNS.
            if (PSVCore.Common.NetUtil.IsIPFormated(strIPAddress))
            {
                m_eProtocol = PrinterProtocol.IP;
            }
            else
            {
                m_eProtocol = PrinterProtocol.DNS;
            }                        
        }

        public override string Identifier { get { return m_strIPAddress; } }
        public override string PrinterIdentifier { get { return m_strPrinterName + " : " + m_strIPAddress; } }

        public override string WriteReadPJL(string pjlRequest, string pjlLast)
        {

            // MC560 gets an INFO ID request in front of the request.
            if (PrinterName.StartsWith("MC560"))
            {
                pjlRequest = "@PJL INFO ID\r\n" + pjlRequest;
            }

            // With no end marker from the caller, an ECHO line built from
            // DateTimeUtil.NowDateTimeDecimals() is appended. The printer echoes it back, so
            // finding it in the reply marks the end of the response.
            if (pjlLast == null)
            {
                pjlLast = "@PJL ECHO " + DateTimeUtil.NowDateTimeDecimals();
                if (!pjlRequest.EndsWith("\r\n"))
                {
                    pjlRequest += "\r\n";
                }
                pjlRequest += pjlLast;
            }
            // Two minutes, passed on as 120 seconds.
            const int iMaxWaitMinutes = 2;

            string s = WriteReadPJL(pjlRequest, pjlLast, iMaxWaitMinutes * 60);

            // An empty but non-null pjlLast skips the completeness check and returns whatever came
            // back, even an empty string.
            if (string.IsNullOrEmpty(pjlLast) || (!string.IsNullOrEmpty(s) && s.IndexOf(pjlLast) >= 0))
            {
                return s;
            }
            TraceUtil.LogMessage("=== PJL timeout, incomplete response: " + m_strIPAddress + "\r\n" + s);
            throw new ApplicationException("Timeout, imcomplete response: " + m_strIPAddress + " : " + m_strPrinterName);
        }

        public string WriteReadPJL(string strPJL, string strLastPJL, int iMaxWaitSeconds)
        {
            try
            {
                if (!string.IsNullOrEmpty(strPJL))
                {
                    strPJL = strPJL.TrimEnd(PrinterPJLComm.aCRLF);
                }
                // Port 9101 is needed for PJL job accounting on the CX3641 printer.
                int iPort = m_strPrinterName == "CX3641 MFP" ? 9101 : 9100;            
                if (PSVCore.TraceUtil.bLog)
                {
                    PSVCore.TraceUtil.wLog("==== WriteReadPJL request: " + m_strPrinterName + " : " + m_strIPAddress + " : " + iPort + "\r\n" + strPJL);
                }
                string strResponse = Port9100.PJLWriteRead(m_strIPAddress, iPort, iMaxWaitSeconds, strPJL, true, strLastPJL);
                
                if (PSVCore.TraceUtil.bLog)
                {
                    PSVCore.TraceUtil.wLog("==== WriteReadPJL response: " + m_strPrinterName + " : " + m_strIPAddress + "\r\n" + strResponse);
                }
                return strResponse;    
            }
            catch (Exception ex)
            {
                if (PSVCore.TraceUtil.bLog)
                {
                    PSVCore.TraceUtil.wLog("==== WriteReadPJL error: " + m_strPrinterName + " : " + m_strIPAddress + " : " + ex.Message + "\r\n" + ex.StackTrace);
                }
                PSVCore.TraceUtil.LogError(ex);
                return string.Empty;
            }
        }
    }
}
