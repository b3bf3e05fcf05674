using System;
using PSVCore;
using System.Net.Sockets;
using System.Xml.Serialization;
using System.Xml.XPath;
using nsoftware.IPWorks;

namespace OBTAVEL.Common
{
    /// <summary>
    /// Summary description for Direct access.
    /// </summary>
    /// 
    [Serializable()]
    internal class IPXSNMP // has to be in every DLL
    {
        /// <summary>
        /// Parameterless constructor kept so the type can be created without arguments.
        /// </summary>
        public IPXSNMP() {}
    }
}
