using System;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Http;
using System.Runtime.Remoting.Messaging;
using System.Net.Sockets;

namespace PSVCore.Remoting
{
    /// <summary>
    /// Provides functions to listen for messages on a port using .NET Remoting.
    /// </summary>
    public static class HttpListener
    {
        /// <summary>
        /// Notifies that a message has been received.
        /// </summary>
        public static event EventHandler<HttpMessageReceivedEventArgs> MessageReceived;


        internal static void OnMessageReceived(object sender, HttpMessageReceivedEventArgs e)
        {
            if (MessageReceived != null)
                MessageReceived(sender, e);
        }
    }
}
