using System;
using System.Collections;
using System.Linq;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Remoting.Messaging;

namespace PSVCore.Remoting
{
    /// <summary>
    /// Provides functions to listen for messages on a port using .NET Remoting.
    /// </summary>
    public static class IpcListener
    {
        private static string _ListeningPortName = null;
        public static string ListeningPortName
        {
            get { return _ListeningPortName; }
        }

        /// <summary>
        /// Starts a listener on the specified port.  An active listener must be stopped before
        /// a new one can be started.
        /// </summary>
        /// <param name="portName">Port to start listening on.</param>
        public static void Start(string portName)
        {
            if (ListeningPortName != null)
                throw new InvalidOperationException("The IpcListener is currently in the listening state and must be stopped first.");

            //If a listener is already running, stop it first
            Stop();

            IDictionary properties = new System.Collections.Hashtable();
            properties["portName"] = portName;
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)   // a Windows account lookup
                properties["authorizedGroup"] = SvcAPI.GetName("S-1-1-0");
            properties["exclusiveAddressUse"] = false;
            // the formatters that Windows gives a server channel by default, binary then SOAP (IpcSender sends SOAP)
            ChannelServices.RegisterChannel(new IpcServerChannel(properties,
                new BinaryServerFormatterSinkProvider { Next = new SoapServerFormatterSinkProvider() }), false);
            RemotingConfiguration.RegisterWellKnownServiceType(typeof(IpcMessage), "IPCMessage", WellKnownObjectMode.SingleCall);

            _ListeningPortName = portName;
        }

        //Threading method for Start with timeout
        private delegate void StartDelegate(string portName);

        /// <summary>
        /// Starts a listener on the specified port with a given timeout.  An active listener must be stopped before
        /// a new one can be started.   The Start operation executes on a seperate thread and a TimeoutException is thrown
        /// if it does not complete within the specified timeout.
        /// </summary>
        /// <param name="portName">Port to start listening on.</param>
        /// <param name="timeout">Allow time for the Start operation to complete.</param>
        public static void Start(string portName, TimeSpan timeout)
        {
            if (timeout == TimeSpan.Zero)
            {
                Start(portName);
                return;
            }

            StartDelegate start = new StartDelegate(Start);
            IAsyncResult result = start.BeginInvoke(portName, null, null);
            if (!result.AsyncWaitHandle.WaitOne((int)timeout.TotalMilliseconds, false))
                throw new TimeoutException();
            start.EndInvoke(result);
        }

        /// <summary>
        /// Stops the listener on its currently active listening port.
        /// </summary>
        public static void Stop()
        {
            // Windows names it "ipc server", Mono "unix"
            IpcServerChannel channel = (IpcServerChannel)ChannelServices.GetChannel("ipc server") ?? ChannelServices.RegisteredChannels.OfType<IpcServerChannel>().FirstOrDefault();
            if (channel != null)
            {
                foreach (IChannel regchannel in ChannelServices.RegisteredChannels)
                {
                    if (regchannel.ChannelName == channel.ChannelName)
                    {
                        channel.StopListening(null);
                        ChannelServices.UnregisterChannel(channel);
                    }
                }
            }
            _ListeningPortName = null;
        }

        //Threading method for Stop with timeout
        private delegate void StopDelegate();

        /// <summary>
        /// Stops the listener on its currently active listening port.
        /// </summary>
        /// <param name="timeout">Allow time for the Stop operation to complete.</param>
        public static void Stop(TimeSpan timeout)
        {
            if (timeout == TimeSpan.Zero)
            {
                Stop();
                return;
            }

            StopDelegate stop = new StopDelegate(Stop);
            IAsyncResult result = stop.BeginInvoke(null, null);
            if (!result.AsyncWaitHandle.WaitOne((int)timeout.TotalMilliseconds, false))
                throw new TimeoutException();
            stop.EndInvoke(result);
        }

        /// <summary>
        /// Notifies that a message has been received.
        /// </summary>
        public static event EventHandler<IpcMessageReceivedEventArgs> MessageReceived;

        internal static void OnMessageReceived(object sender, IpcMessageReceivedEventArgs e)
        {
            if (MessageReceived != null)
                MessageReceived(sender, e);
        }
    }
}
