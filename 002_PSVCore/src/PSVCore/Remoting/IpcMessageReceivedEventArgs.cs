/*
 * Carries one received IPC message to IpcListener.MessageReceived handlers: the action name, the
 * string payload and the sender's listening port name.
 */
using System;

namespace PSVCore.Remoting
{
    public class IpcMessageReceivedEventArgs : EventArgs
    {
        protected string _SenderListeningPortName;
        protected string[] _Message;
        protected string _Action;
        protected string[] _Parameters;

        public IpcMessageReceivedEventArgs(string action, string[] message, string senderListeningPortName)
        {
            _Action = action;
            _Message = message;
            _SenderListeningPortName = senderListeningPortName;
        }

        public string SenderListeningPortName
        {
            get { return _SenderListeningPortName; }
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
        /// A handler sets this to reply, and IpcMessage.Send returns it to the sender. IpcSender
        /// callers such as DriverConfig compare its Status with "OK" and read Message, so leaving
        /// it null gives them no response object.
        /// </summary>
        public IpcMessageResponse Response
        {
            get;
            set;
        }
    }
}
