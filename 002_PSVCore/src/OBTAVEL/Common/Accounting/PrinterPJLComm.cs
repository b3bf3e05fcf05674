/*
 * Abstract base that holds a printer's name, address, MAC, manufacturer, protocol, file name and
 * port name; derived classes supply the identifiers and the PJL request/response exchange.
 */
using PSVCore;
using PSVCore.Common;
using System.Management;
using OBTAVEL.Common;


namespace OBTAVEL.Common.Accounting
{
    public abstract class PrinterPJLComm
    {
        protected string m_strPrinterName;
        /// <summary>
        /// Holds whatever the derived constructor is given; under the DNS protocol this is a host
        /// name rather than a numeric address.
        /// </summary>
        protected string m_strIPAddress;
        protected string m_strMacAddress;
        protected string m_strManufacturer;
        protected PrinterProtocol m_eProtocol;
        protected string m_strFileName;
        protected string m_strPortName;

        public abstract string Identifier { get; }
        public abstract string PrinterIdentifier { get; }
        public abstract string WriteReadPJL(string strPJL, string strLastPJL);

        public string FileName { get { return m_strFileName; } }        
        public string PrinterName { get { return m_strPrinterName; } }
        public string PortName { get { return m_strPortName; } }        
        public string Address { get { return m_strIPAddress; } }
        public string MACAddress { get { return m_strMacAddress; } set{ m_strMacAddress = value;} }
        public virtual string Manufacturer { get { return m_strManufacturer; } }        
        public PrinterProtocol Protocol { get { return m_eProtocol; } set { m_eProtocol = value; } }

        /// <summary>
        /// Used with TrimEnd to strip any trailing CR and LF characters from PJL text.
        /// </summary>
        public static char[] aCRLF = new char[] { '\r', '\n'};
        
        public PrinterPJLComm(string strPrinterName) 
        {
            m_strPrinterName = strPrinterName;
        }                                                                                               
    }
}
