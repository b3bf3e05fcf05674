using System;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Serialization.Formatters;

namespace PSVCore.Remoting
{
    /// <summary>
    /// Provides functions to send messages to a specified port using .NET Remoting.
    /// </summary>
    public static class IpcSender
    {
        private static IpcMessage OpenPort(string portName)
        {
            ClosePort(portName);

            ChannelServices.RegisterChannel(new IpcClientChannel("ipc client " + portName, new SoapClientFormatterSinkProvider()), false);
            return (IpcMessage)Activator.GetObject(typeof(IpcMessage), "ipc://" + portName + "/IPCMessage");
        }

        private static void ClosePort(string portName)
        {
            IpcClientChannel channel = (IpcClientChannel)ChannelServices.GetChannel("ipc client " + portName);
            if (channel != null)
            {
                foreach (IChannel regchannel in ChannelServices.RegisteredChannels)
                {
                    if (regchannel.ChannelName == channel.ChannelName)
                    {
                        ChannelServices.UnregisterChannel(channel);
                    }
                }
            }
        }

        /// <summary>
        /// Sends specified message to a specified port, waiting for the specified amount of time.
        /// </summary>
        /// <param name="portName">Port name to send the message to.</param>
        /// <param name="action">Name of the action to be performed by the recipient.</param>
        /// <param name="message">Message to send in an array of strings.</param>
        /// <param name="timeout">Time to elapse while waiting for the recipient to process the message.</param>
        /// <returns>IpcMessageResponse object received as response from the recipient.</returns>
        public static IpcMessageResponse SendMessage(string portName, string action, string[] message, string senderListeningPortName, TimeSpan timeout)
        {
            if (timeout == TimeSpan.Zero)
                return SendMessage(portName, action, message, senderListeningPortName);

            SendMessageDelegate send = new SendMessageDelegate(SendMessage);
            IAsyncResult result = send.BeginInvoke(portName, action, message, senderListeningPortName, null, null);
            if (!result.AsyncWaitHandle.WaitOne((int)timeout.TotalMilliseconds, false))
                throw new TimeoutException();
            return send.EndInvoke(result);
        }

        private delegate IpcMessageResponse SendMessageDelegate(string portName, string action, string[] message, string senderListeningPortName);

        /// <summary>
        /// Sends specified message to a specified port.
        /// </summary>
        /// <param name="portName">Port name to send the message to.</param>
        /// <param name="action">Name of the action to be performed by the recipient.</param>
        /// <param name="message">Message to send in an array of strings.</param>
        /// <param name="senderListeningPortName">The port name the the message is being sent from.</param>
        public static IpcMessageResponse SendMessage(string portName, string action, string[] message = null, string senderListeningPortName = null)
        {
            IpcMessage ipcMessage = OpenPort(portName);
            IpcMessageResponse response = ipcMessage.Send(action, message, senderListeningPortName);
            ClosePort(portName);
            return response;
        }
    }
}
