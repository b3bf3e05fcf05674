/*
 * Describes one remote scan destination of a TopAccess device (protocol, server, port, network
 * path and credentials) and compares two of them by value. Load reads one such destination out of
 * the HTML of the device's configuration page. It does this by position: the text inputs are read
 * in turn for server, port, path and user name, followed by the password input. Each lookup starts
 * where the previous one ended, so the order of those inputs in the HTML decides which value lands
 * in which property.
 */
using System;
using System.Text.RegularExpressions;

namespace OBTAVEL.Common.Scanning.TopAccess
{
    public class TopAccessRemoteLocation
    {
        /// <summary>
        /// The numbers match the radio-button VALUE attributes that LoadProtocol searches for.
        /// Windows is another name for SMB, and no member has the value 2.
        /// </summary>
        public enum TransferProtocol
        {
            SMB = 0,
            FTP = 1,
            IPX_SPX = 3,
            TCP_IP = 4,
            Windows = SMB,
        }

        public TransferProtocol Protocol { get; set; }

        public string ServerName { get; set; }

        public ushort Port { get; set; }

        public string NetworkPath { get; set; }

        public string UserName { get; set; }

        public string Password { get; set; }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// Equal only when the other object is also a TopAccessRemoteLocation and all six
        /// properties match. Strings are compared with ==, which is ordinal and case-sensitive.
        /// </summary>
        public override bool Equals(object obj)
        {
            TopAccessRemoteLocation rl = obj as TopAccessRemoteLocation;
            return rl != null
                && rl.Protocol == this.Protocol
                && rl.ServerName == this.ServerName
                && rl.Port == this.Port
                && rl.NetworkPath == this.NetworkPath
                && rl.UserName == this.UserName
                && rl.Password == this.Password;
        }

        /// <summary>
        /// The block runs from startIndex up to the first "&lt;/TD&gt;" after the first password
        /// input at or after startIndex. Everything after that is read inside this block only,
        /// which is why startIndex is reset to 0. Each read finds the next matching input after the
        /// previous position and adds 6 to skip "VALUE=".
        /// </summary>
        internal static TopAccessRemoteLocation Load(string html, int startIndex)
        {
            int htmlEnd = html.IndexOf("</TD>", html.IndexOf("<INPUT TYPE=\"password\"", startIndex));
            string remoteLocationHtml = html.Substring(startIndex, htmlEnd - startIndex);
            startIndex = 0;

            TopAccessRemoteLocation rl = new TopAccessRemoteLocation();
            rl.Protocol = LoadProtocol(remoteLocationHtml);
            // The first text input is always read, even for SMB, so that the position moves past
            // it before the port is read.
            string serverName = TopAccessScanConfiguration.GetQuotedValue(remoteLocationHtml, startIndex = remoteLocationHtml.IndexOf("VALUE=", remoteLocationHtml.IndexOf("<INPUT TYPE=\"text\"", startIndex)) + 6);
            // For SMB the server name is not stored and ServerName stays null.
            if (rl.Protocol != TransferProtocol.SMB)
            {
                rl.ServerName = serverName;
            }
            ushort port;
            // The second text input is the port. If it does not parse as an unsigned 16-bit
            // number, TryParse leaves port at 0.
            UInt16.TryParse(TopAccessScanConfiguration.GetQuotedValue(remoteLocationHtml, startIndex = remoteLocationHtml.IndexOf("VALUE=", remoteLocationHtml.IndexOf("<INPUT TYPE=\"text\"", startIndex)) + 6), out port);
            rl.Port = port;
            if (rl.Protocol == TransferProtocol.FTP)
                rl.Port = port;
            // The third and fourth text inputs hold the network path and the user name, and the
            // password comes from the password input after them.
            rl.NetworkPath = TopAccessScanConfiguration.GetQuotedValue(remoteLocationHtml, startIndex = remoteLocationHtml.IndexOf("VALUE=", remoteLocationHtml.IndexOf("<INPUT TYPE=\"text\"", startIndex)) + 6);
            rl.UserName = TopAccessScanConfiguration.GetQuotedValue(remoteLocationHtml, startIndex = remoteLocationHtml.IndexOf("VALUE=", remoteLocationHtml.IndexOf("<INPUT TYPE=\"text\"", startIndex)) + 6);
            rl.Password = TopAccessScanConfiguration.GetQuotedValue(remoteLocationHtml, startIndex = remoteLocationHtml.IndexOf("VALUE=", remoteLocationHtml.IndexOf("<INPUT TYPE=\"password\"", startIndex)) + 6);

            return rl;
        }

        private static TransferProtocol LoadProtocol(string remoteLocationHtml)
        {
            // Tries the values 0 to 4 in turn and returns the first one whose radio input (ID
            // "Protocol" plus one digit) is marked checked. A checked value of 2 is cast to an
            // enum value that has no name.
            for (int protocolValue = 0; protocolValue < 5; protocolValue++)
            {
                if (Regex.IsMatch(remoteLocationHtml, "ID=\\\"Protocol[0-9]\\\"\\sVALUE=\\\"" + protocolValue + "\\\"\\schecked"))
                {
                    return (TransferProtocol)protocolValue;
                }
            }

            // Reached when no protocol radio in the block is checked, so every caller of Load can
            // get this exception.
            throw new ArgumentException("Unable to find protocol in specified html block.", remoteLocationHtml);
        }
    }
}
