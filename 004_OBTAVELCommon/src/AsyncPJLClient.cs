/*
 * Specializes the TCP client for PJL traffic. Each outgoing message is wrapped in the PjlEsc
 * sequence, and the last command line is remembered so that a reply can be recognized as complete.
 */
using System;

namespace OBTAVEL.Common
{
    public class AsyncPJLClient : AsyncTcpClient
    {
        private string strLastPJL = string.Empty;

        public AsyncPJLClient(string address)
            : base(address)
        {
        }

        public override void Communicate(string msg)
        {
            string esc = PjlEsc();
            if (!msg.StartsWith(esc))
                msg = esc + msg;
            if (!msg.EndsWith(esc))
                msg += esc;
            // Only the final non-empty line left after stripping the escape is kept, since
            // IsResponseComplete searches the reply for it.
            strLastPJL = LastPJL(msg);
            base.Communicate(msg);
        }

        private string LastPJL(string sPJLs)
        {
            string s = sPJLs.RemoveLeadingAndTrailing(PjlEsc());
            string[] sPJLarray = s.Split(new string[] { "\r\n" }, System.StringSplitOptions.RemoveEmptyEntries);
            return sPJLarray.Length > 0 ? sPJLarray[sPJLarray.Length - 1] : null;
        }

        public override bool IsResponseComplete()
        {
            string _private = response.ToString();
            // The reply is complete once it contains the remembered command and a form feed
            // appears after the command's first occurrence. For example, "@PJL INFO ID\r\nX\r\n\f"
            // completes a send ending in "@PJL INFO ID".
            return !string.IsNullOrEmpty(strLastPJL) && _private.IndexOf(strLastPJL) >= 0 && _private.IndexOf('\x000C', _private.IndexOf(strLastPJL)) > 0;
        }

    }
}
