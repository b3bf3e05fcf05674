/*
 * Carries one received message's action name, string array payload and sender URL to event
 * handlers, with a settable Response slot for the reply.
 */
using System;

namespace PSVCore.Remoting
{
    public class HttpMessageReceivedEventArgs : EventArgs
    {
        protected string _SenderUrl;
        public string SenderUrl;
        protected string[] _Message;
        protected string _Action;
        protected string[] _Parameters;

        public HttpMessageReceivedEventArgs(string action, string[] message, string senderUrl)
        {
            _Action = action;
            _Message = message;
            _SenderUrl = senderUrl;
            SenderUrl = senderUrl;
        }

        public string[] Message
        {
            get { return _Message; }
        }

        public string Action
        {
            get { return _Action; }
        }

        public string[] Parameters
        {
            get { return _Parameters; }
        }

        /// <summary>
        /// Not set by the constructor, so it stays null until a handler assigns a response.
        /// </summary>
        public HttpMessageResponse Response
        {
            get;
            set;
        }
    }
}
