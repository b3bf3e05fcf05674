/*
 * Keeps a TCP connection open to a network numeric keypad, shows a prompt on it, passes whatever
 * the user types to the inherited event processing, and writes the resulting message back to the
 * keypad display. RunMonitor keeps reconnecting while the listener is active, and within each
 * connection it waits with Socket.Select: input triggers a reply, and a timeout sends either a
 * heartbeat or, after a message, the prompt again. The setters turn configured text into bytes
 * ahead of time, using GetMessageBytes and FormatForDisplay to fit text into the display's rows
 * and columns. StopClient closes the socket from another thread to break the wait.
 */
using System;
using System.Collections;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace PSVCore.Printing
{
    public class NetworkKeypadMonitor : AuthDeviceListener
    {
        /// <summary>
        /// The current connection, shared by RunMonitor and StopClient; it is null between
        /// connections.
        /// </summary>
        private Socket _socket;
        private int _nHeartbeatInterval;
        private int _nMsgInterval;
        private int _nDisplayRows;
        private int _nDisplayCharsPerRow;
        private byte[] _heartbeatBytes;
        private byte[] _InitializeDeviceBytes;
        private byte[] _promptBytes;
        private byte[] _prependBytes;

        public NetworkKeypadMonitor()
        {
            _socket = null;
            // These intervals are passed to Socket.Select, which takes microseconds, so the
            // defaults are 5 seconds and 2 seconds.
            _nHeartbeatInterval = 5000000;
            _nMsgInterval = 2000000;
            _nDisplayRows = 2;
            _nDisplayCharsPerRow = 16;
            _heartbeatBytes = Encoding.ASCII.GetBytes(" \b");
            _InitializeDeviceBytes = null;
            _promptBytes = Encoding.ASCII.GetBytes("\x1FPIN: ");
            // Placed in front of every message that GetMessageBytes builds; the default prompt
            // starts with the same control byte.
            _prependBytes = Encoding.ASCII.GetBytes("\x001F");
            port = 41;
        }

        public override AuthDevice.DeviceType Type
        {
            get
            {
                return AuthDevice.DeviceType.NumericKeypad;
            }
        }

        public string HeartbeatMsg
        {
            set
            {
                // An empty string disables the heartbeat, because nothing is sent on a timeout
                // when these bytes are null. The value must not be null.
                _heartbeatBytes = (value.Length > 0 ? Encoding.ASCII.GetBytes(value) : null);
            }
        }

        public string PromptMsg
        {
            set
            {
                // Text set here is sent as it is, without the prepended byte or any display
                // formatting.
                _promptBytes = (value.Length > 0 ? Encoding.ASCII.GetBytes(value) : new byte[0]);
            }
        }

        public string SimplePromptMsg
        {
            set
            {
                if (!string.IsNullOrEmpty(value))
                {
                    // Splits on the two-character sequence of a backslash followed by n, not on a
                    // newline character, so a configuration value can mark row breaks in plain
                    // text.
                    string[] sArray = value.Split(new string[] {"\\n"}, StringSplitOptions.None);
                    if (sArray.Length == 1)
                    {
                        // A single line is word-wrapped across the display by FormatForDisplay,
                        // with the last row left unpadded.
                        _promptBytes = GetMessageBytes(sArray[0], true, false);
                    }
                    else
                    {
                        StringBuilder display = new StringBuilder();
                        // Each supplied row is cut to the row width and padded with spaces to that
                        // width, except the last display row, and rows beyond KeyPadDisplayRows
                        // are dropped. With 2 rows of 16, "Enter\nPIN" becomes "Enter", then 11
                        // spaces, then "PIN", 19 characters in all.
                        for (int row = 0; row < KeyPadDisplayRows; row++)
                        {
                            if (row < sArray.Length && sArray[row] != null)
                            {
                                display.Append(sArray[row].Substring(0, Math.Min(sArray[row].Length, KeyPadDisplayCharsPerRow)));
                            }
                            if (display.Length < (row + 1) * KeyPadDisplayCharsPerRow && row < KeyPadDisplayRows - 1)
                            {
                                display.Append(' ', (row + 1) * KeyPadDisplayCharsPerRow - display.Length);
                            }
                        }
                        _promptBytes = GetMessageBytes(display.ToString(), false, false);
                    }
                }
                else
                {
                    // Null or empty text leaves a prompt made of the prepended byte alone.
                    _promptBytes = GetMessageBytes(null, false, false);
                }
            }
        }

        public string InitializationMsg
        {
            set
            {
                // Empty text disables this; otherwise the bytes are sent once after every
                // successful connect, before the prompt.
                _InitializeDeviceBytes = (value.Length > 0 ? Encoding.ASCII.GetBytes(value) : null);
            }
        }

        public int KeyPadDisplayRows
        {
            get
            {
                return _nDisplayRows;
            }
            set
            {
                _nDisplayRows = value;
            }
        }

        public int KeyPadDisplayCharsPerRow
        {
            get
            {
                return _nDisplayCharsPerRow;
            }
            set
            {
                _nDisplayCharsPerRow = value;
            }
        }

        public int HeartbeatInterval
        {
            get
            {
                return _nHeartbeatInterval;
            }
            set
            {
                _nHeartbeatInterval = value;
            }
        }

        public int MessageInterval
        {
            get
            {
                return _nMsgInterval;
            }
            set
            {
                _nMsgInterval = value;
            }
        }

        /// <summary>
        /// Runs until active turns false and reconnects after any error. Each connection sends the
        /// optional initialization bytes and the prompt, then alternates between waiting for input
        /// and sending timed output. Device status becomes Responding on connect and on input,
        /// NotResponding after a connection ends while still active, and Stopped once the monitor
        /// is no longer active.
        /// </summary>
        protected override void RunMonitor(IPAddress ipAddr, string name)
        {
            byte[] reply = null;
            byte[] onTimeout = null;
            TraceUtil.LogMessage("Net Keypad Thread starting:  address: " + address + " port: " + port.ToString());
            // One Receive reads at most 100 bytes, so longer input is handled as several separate
            // events.
            byte[] received = new byte[100];
            int timeout;

            var ipep= new IPEndPoint(ipAddr, port);

            ArrayList arrayList = new ArrayList();
            while (active)
            {
                try
                {
                    _socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    _socket.NoDelay = true;
                    
                    _socket.Connect(ipep);

                    w("Connection established " + AuthDevice.Name(Type) + ": " + address + ":" + port.ToString());
                    DevStatus = AuthDeviceStatus.Responding;
                    if (_InitializeDeviceBytes != null)
                    {
                        _socket.Send(_InitializeDeviceBytes, _InitializeDeviceBytes.Length, SocketFlags.None);
                        w("Sent initialization data to device");
                    }
                    // _promptBytes must not be null here or Send throws and the connection is
                    // retried; PromptMsg set to "" stores an empty array so nothing is sent.
                    _socket.Send(_promptBytes, _promptBytes.Length, SocketFlags.None);
                    timeout = HeartbeatInterval;
                    onTimeout = _heartbeatBytes;
                    while (active)
                    {
                        arrayList.Clear();
                        arrayList.Add(_socket);
                        // If nothing becomes readable before the timeout, Select removes the
                        // socket from the list, and the empty-list branch below uses that to
                        // detect a timeout.
                        Socket.Select(arrayList, null, null, timeout);
                        if (!active)
                        {
                            // Jumps to the loop test, which is now false, so a stop exits without
                            // reading or sending.
                            continue;
                        }
                        if (arrayList.Count > 0)
                        {
                            int count = _socket.Receive(received);
                            if (count <= 0)
                            {
                                // A zero-byte read means the peer closed the connection; throwing
                                // sends control to the catch, and the outer loop reconnects.
                                throw new ApplicationException("Remote host closed connection");
                            }
                            string input = Encoding.ASCII.GetString(received, 0, count);
                            DevStatus = AuthDeviceStatus.Responding;
                            AuthResult authResult = ProcessEvent(Type, input, address);
                            string message = authResult.message;
                            if (!string.IsNullOrEmpty(message))
                            {
                                // A message stays on the display for MessageInterval, then the
                                // timeout branch restores the prompt. With no message, the prompt
                                // is shown again at once and heartbeats follow.
                                reply = GetMessageBytes(message, true, true);
                                timeout = MessageInterval;
                                onTimeout = _promptBytes;
                            }
                            else
                            {
                                reply = _promptBytes;
                                timeout = HeartbeatInterval;
                                onTimeout = _heartbeatBytes;
                            }
                            _socket.Send(reply, reply.Length, SocketFlags.None);
                        }
                        else if (onTimeout != null)
                        {
                            // Whatever was sent, the next timeout sends the heartbeat at
                            // HeartbeatInterval, so the prompt is restored only once after a
                            // message.
                            _socket.Send(onTimeout, onTimeout.Length, SocketFlags.None);
                            onTimeout = _heartbeatBytes;
                            timeout = HeartbeatInterval;
                        }
                    }
                }
                catch (Exception exception)
                {
                    wError(exception);
                    TraceUtil.LogError(exception, AuthDevice.Name(Type) + " address: " + address);
                }
                finally
                {
                    if (_socket != null && active)
                    {
                        w("Closing socket\r\n");
                        _socket.Close();
                        _socket = null;
                    }
                    _socket = null;
                    // NotResponding while still active comes just before the next connect attempt;
                    // Stopped marks the end of the loop.
                    DevStatus = (active ? AuthDeviceStatus.NotResponding : AuthDeviceStatus.Stopped);
                }
            }
            TraceUtil.LogMessage("NetKeyPad Thread stopped " + name);
        }

        /// <summary>
        /// Closing the socket from another thread makes the call RunMonitor is blocked in fail, so
        /// control leaves the inner loop through its catch.
        /// </summary>
        protected override void StopClient()
        {
            if (_socket != null)
            {
                _socket.Close();
            }
        }

        /// <summary>
        /// Builds the bytes sent to the keypad: the text, word-wrapped by FormatForDisplay if
        /// asked, encoded as ASCII with characters outside ASCII becoming '?', and with the prepend
        /// bytes in front. Null text gives the prepend bytes alone.
        /// </summary>
        private byte[] GetMessageBytes(string sMsg, bool bFormatForDisplay, bool bPadLastRow)
        {
            byte[] b = null;
            string str;
            if (sMsg != null)
            {
                if (bFormatForDisplay)
                {
                    str = NetworkKeypadMonitor.FormatForDisplay(sMsg, KeyPadDisplayRows, KeyPadDisplayCharsPerRow, bPadLastRow);
                }
                else
                {
                    str = sMsg;
                }
            }
            else
            {
                str = "";
            }
            if (_prependBytes != null)
            {
                byte[] bytes = Encoding.ASCII.GetBytes(str);
                b = new byte[_prependBytes.Length + bytes.Length];
                Array.Copy(_prependBytes, b, _prependBytes.Length);
                Array.Copy(bytes, 0, b, _prependBytes.Length, bytes.Length);
            }
            else
            {
                b = (str.Length > 0 ? Encoding.ASCII.GetBytes(str) : new byte[0]);
            }
            return b;
        }

        /// <summary>
        /// Word-wraps text into numRows rows of charsPerRow characters and returns them joined with
        /// no separator. Every row but the last is padded with spaces to full width, the last row
        /// only when bPadLastRow is set, and text that does not fit is dropped.
        /// </summary>
        public static string FormatForDisplay(string sMsg, int numRows, int charsPerRow, bool bPadLastRow)
        {
            int row = 0;
            int word = 0;
            char[] separators = new char[1] { ' ' };
            StringBuilder display = new StringBuilder();
            StringBuilder line = new StringBuilder();
            // Splitting on single spaces keeps empty entries, so runs of spaces survive as extra
            // spaces in the output.
            string[] words = sMsg != null ? sMsg.Split(separators, StringSplitOptions.None) : new string[0];
            for (; row < numRows; ++row)
            {
                bool rowDone = false;
                line.Remove(0, line.Length);
                while (line.Length < charsPerRow && !rowDone)
                {
                    if (word < words.Length)
                    {
                        // Trace with 2 rows of 16 and "Please swipe your card now": row 0 takes
                        // "Please " and "swipe " (13 characters), and adding "your" would make 17,
                        // so the row is padded to 16. Row 1 gets "your card now " (14 characters)
                        // and, without bPadLastRow, stays that length, giving 30 characters in
                        // all.
                        if (words[word].Length + line.Length <= charsPerRow)
                        {
                            line.Append(words[word]);
                            if (line.Length < charsPerRow)
                                line.Append(' ');
                            ++word;
                        }
                        else if (words[word].Length > charsPerRow)
                        {
                            // A word longer than a whole row is split: its first part fills the
                            // rest of the current row, and the remainder is kept for the next row.
                            int taken = charsPerRow - line.Length;
                            line.Append(words[word].Substring(0, charsPerRow - line.Length));
                            words[word] = words[word].Substring(taken);
                        }
                        else if (row < numRows - 1)
                        {
                            // Before the last row, a word that does not fit moves whole to the
                            // next row, and this row is filled with spaces.
                            line.Append(' ', charsPerRow - line.Length);
                        }
                        else
                        {
                            // On the last row, a word that does not fit is cut at the row's end,
                            // and the rest of the text is lost.
                            line.Append(words[word].Substring(0, charsPerRow - line.Length));
                        }
                    }
                    else
                    {
                        if (row < numRows - 1 || bPadLastRow)
                        {
                            line.Append(' ', charsPerRow - line.Length);
                        }
                        rowDone = true;
                    }
                }
                display.Append(line.ToString());
            }
            return display.ToString();
        }
    }
}
