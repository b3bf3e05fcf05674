// Working replacement of the IPWorks Ping component (nsoftware.IPWorks.Ping), written from its
// callers: ICMP echo through System.Net.NetworkInformation.Ping.
// Timeout > 0: PingHost waits for the reply, raises OnResponse, and throws when none comes.
// Timeout 0: PingHost returns at once; the reply raises OnResponse later (OnError when none).
using System;
using System.ComponentModel;
using System.Net.NetworkInformation;

namespace nsoftware.IPWorks
{
    public class PingResponseEventArgs : EventArgs
    {
        public int RequestId { get; internal set; }
        public string ResponseSource { get; internal set; }
        /// <summary>Round trip in milliseconds.</summary>
        public int ResponseTime { get; internal set; }
    }

    public class PingErrorEventArgs : EventArgs
    {
        public int ErrorCode { get; internal set; }
        public string Description { get; internal set; }
    }

    public class Ping : Component
    {
        public delegate void OnResponseHandler(object sender, PingResponseEventArgs e);
        public delegate void OnErrorHandler(object sender, PingErrorEventArgs e);
        public event OnResponseHandler OnResponse;
        public event OnErrorHandler OnError;

        // how long a reply is awaited when Timeout is 0 (no wait in PingHost): the component's
        // default timeout
        const int asyncWaitSeconds = 60;
        int requestId;

        public string About { get; set; }
        public int PacketSize { get; set; } = 32;
        /// <summary>Seconds PingHost waits for the reply; 0: PingHost does not wait.</summary>
        public int Timeout { get; set; } = 60;

        public void PingHost(string host)
        {
            int id = ++requestId;
            byte[] data = new byte[PacketSize];
            System.Net.NetworkInformation.Ping ping = new System.Net.NetworkInformation.Ping();
            if (Timeout > 0)
            {
                using (ping)
                {
                    PingReply reply = ping.Send(host, Timeout * 1000, data);
                    if (reply.Status != IPStatus.Success)
                        throw new IPWorksException(reply.Status == IPStatus.TimedOut ? ErrCodes.Timeout : (int)reply.Status,
                            "No reply from " + host + ": " + reply.Status);
                    Responded(id, reply);
                }
                return;
            }
            ping.PingCompleted += delegate(object sender, PingCompletedEventArgs e)
            {
                try
                {
                    if (e.Error == null && e.Reply != null && e.Reply.Status == IPStatus.Success)
                        Responded(id, e.Reply);
                    else if (OnError != null)
                        OnError(this, new PingErrorEventArgs {
                            ErrorCode = e.Reply != null ? (int)e.Reply.Status : ErrCodes.Timeout,
                            Description = e.Error != null ? e.Error.Message : "No reply from " + host });
                }
                finally { ping.Dispose(); }
            };
            ping.SendAsync(host, asyncWaitSeconds * 1000, data, null);
        }

        void Responded(int id, PingReply reply)
        {
            if (OnResponse != null)
                OnResponse(this, new PingResponseEventArgs {
                    RequestId = id, ResponseSource = reply.Address.ToString(), ResponseTime = (int)reply.RoundtripTime });
        }
    }
}
