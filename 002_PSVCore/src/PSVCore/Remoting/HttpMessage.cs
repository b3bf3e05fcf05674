/*
 * Remoting endpoint that turns a remote Send call into an HttpListener.MessageReceived event.
 */
using System;

namespace PSVCore.Remoting
{
    sealed class HttpMessage : MarshalByRefObject
    {
        public HttpMessageResponse Send(string action, string[] message, string senderUrl)
        {
            HttpMessageReceivedEventArgs args = new HttpMessageReceivedEventArgs(action, message, senderUrl);
            HttpListener.OnMessageReceived(this, args);
            // This is null unless a handler sets Response.
            return args.Response;
        }
    }
}
