/*
 * Remoting endpoint served as a single-call IPC object: each Send raises
 * IpcListener.MessageReceived and returns the Response a handler set.
 */
using System;

namespace PSVCore.Remoting
{
    sealed class IpcMessage : MarshalByRefObject
    {
        public IpcMessageResponse Send(string action, string[] message, string senderListeningPortName)
        {
            // The listening port name is set at the end of IpcListener.Start and cleared by Stop,
            // so calls arriving while stopped throw instead of raising the event.
            if (IpcListener.ListeningPortName != null)
            {
                IpcMessageReceivedEventArgs args = new IpcMessageReceivedEventArgs(action, message, senderListeningPortName);
                IpcListener.OnMessageReceived(this, args);
                return args.Response;
            }
            else
            {
                throw new InvalidOperationException("The recipient is not currently listening on the specified port.");
            }        
        }
    }
}
