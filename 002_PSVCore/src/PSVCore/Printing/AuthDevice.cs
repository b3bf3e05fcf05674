/*
 * Maps each authentication device kind to a default TCP port, a display name, a configuration
 * element name and the attribute used to look up a user for that device. Every member is a static
 * switch with a fallback for input it does not match, so the device finder and the directory
 * lookup can move between the enum and its strings without holding any state. Name and Name2Type
 * are inverses for every enum member, including Unknown, whose name maps back through the default
 * branch.
 */
namespace PSVCore.Printing
{
    public class AuthDevice
    {
        /// <summary>
        /// Unknown is also what Name2Type returns for any string that matches no display name.
        /// </summary>
        public enum DeviceType
        {
            Unknown,
            IdCardReader,
            IdCardReaderEthernet241,
            NumericKeypad,
            NumericKeypadTelnet,
            ControlPanel,
            WebBrowser
        };

        /// <summary>
        /// The finder probes this port for the TCP-based kinds, and NumericKeypad's 41 is also
        /// NetworkKeypadMonitor's default port. Unknown and any other unmatched value give 0. The
        /// finder scans the two card reader kinds over UDP instead, but it still passes this value
        /// to its callback.
        /// </summary>
        public static int TcpDefaultPort(AuthDevice.DeviceType type)
        {
            switch (type)
            {
                case AuthDevice.DeviceType.WebBrowser:
                    return 80;
                case AuthDevice.DeviceType.ControlPanel:
                    return 9100;
                case AuthDevice.DeviceType.NumericKeypadTelnet:
                    return 23;
                case AuthDevice.DeviceType.NumericKeypad:
                    return 41;
                case AuthDevice.DeviceType.IdCardReader:
                    return 10001;
                case AuthDevice.DeviceType.IdCardReaderEthernet241:
                    return 2000;
                default:
                    return 0;
            }
        }

        public static string Name(AuthDevice.DeviceType type)
        {
            switch (type)
            {
                case AuthDevice.DeviceType.WebBrowser:
                    return "Browser";
                case AuthDevice.DeviceType.ControlPanel:
                    return "Control Panel";
                case AuthDevice.DeviceType.NumericKeypadTelnet:
                    return "Possible Numeric Keypad";
                case AuthDevice.DeviceType.NumericKeypad:
                    return "Numeric Keypad";
                case AuthDevice.DeviceType.IdCardReaderEthernet241:
                    return "Id Card Reader Ethernet 241";
                case AuthDevice.DeviceType.IdCardReader:
                    return "Id Card Reader";
                default:
                    return "Unknown";
            }
        }

        /// <summary>
        /// Matches the exact, case-sensitive display names that Name returns; any other string,
        /// including null, falls through to Unknown.
        /// </summary>
        public static AuthDevice.DeviceType Name2Type(string name)
        {
            switch (name)
            {
                case "Id Card Reader":
                    return AuthDevice.DeviceType.IdCardReader;
                case "Id Card Reader Ethernet 241":
                    return AuthDevice.DeviceType.IdCardReaderEthernet241;
                case "Numeric Keypad":
                    return AuthDevice.DeviceType.NumericKeypad;
                case "Possible Numeric Keypad":
                    return AuthDevice.DeviceType.NumericKeypadTelnet;
                case "Control Panel":
                    return AuthDevice.DeviceType.ControlPanel;
                case "Browser":
                    return AuthDevice.DeviceType.WebBrowser;
                default:
                    return AuthDevice.DeviceType.Unknown;
            }
        }

        /// <summary>
        /// Both keypad kinds share one element name, and WebBrowser and Unknown both get the
        /// "Unknown" fallback.
        /// </summary>
        public static string ConfigElement(AuthDevice.DeviceType type)
        {
            switch (type)
            {
                case AuthDevice.DeviceType.IdCardReader:
                    return "CardReader";
                case AuthDevice.DeviceType.IdCardReaderEthernet241:
                    return "CardReaderEthernet241";
                case AuthDevice.DeviceType.NumericKeypad:
                case AuthDevice.DeviceType.NumericKeypadTelnet:
                    return "NetKeyPad";
                case AuthDevice.DeviceType.ControlPanel:
                    return "ControlPanel";
                default:
                    return "Unknown";
            }
        }

        /// <summary>
        /// Names the attribute or column that DirUserInfo.Get searches: card readers look up by
        /// card id, the browser by username, and every other kind, keypads included, by account id.
        /// </summary>
        public static string IdAtttribute(AuthDevice.DeviceType type)
        {
            switch (type)
            {
                case AuthDevice.DeviceType.IdCardReaderEthernet241:
                case AuthDevice.DeviceType.IdCardReader:
                    return "cardId";
                case AuthDevice.DeviceType.WebBrowser:
                    return "username";
                default:
                    return "accountId";
            }
        }

        /// <summary>
        /// Takes a display name rather than the enum and covers only three kinds; "Possible Numeric
        /// Keypad", "Control Panel", "Browser" and anything else return null, where ConfigElement
        /// would return a name or "Unknown".
        /// </summary>
        public static string AuthTypeName2XmlElementName(string authDeviceType)
        {
            switch (authDeviceType)
            {
                case "Id Card Reader":
                    return "CardReader";
                case "Id Card Reader Ethernet 241":
                    return "CardReaderEthernet241";
                case "Numeric Keypad":
                    return "NetKeyPad";
                default:
                    return null;
            }
        }
    }
}
