/*
 * Holds the state and thread handling that the login-device monitors share: address, port, the
 * callback that receives each entered id, and a status with the time it was last set. Subclasses
 * supply Type, the read loop RunMonitor that runs while active is true, and StopClient, which Stop
 * calls to release a RunMonitor blocked on its device.
 */
using System;
using System.Net;
using System.Threading;

namespace PSVCore.Printing
{
    /// <summary>
    /// Base of the monitors of login devices (card readers, keypads, control panels): Start runs
    /// RunMonitor on a background thread while active; Stop clears active and lets StopClient
    /// break a blocked read. Each input is passed to ProcessEvent.
    /// </summary>
    public abstract class AuthDeviceListener : PsvCoreBase
    {
        public delegate AuthResult ProcessDelegate(AuthDevice.DeviceType type, string id, string address);

        public class AuthResult
        {
            public enum AuthStatus
            {
                Success,
                UserNotFound,
                UserInactive
            }

            public AuthStatus status;
            public string message;
            public DirUserInfo dui;
        }

        public enum AuthDeviceStatus
        {
            Stopped,
            Responding,
            NotResponding
        }

        public ProcessDelegate ProcessEvent;
        public string address;
        public int port;
        protected volatile bool active;
        private Thread thread;
        private AuthDeviceStatus _DevStatus = AuthDeviceStatus.Stopped;
        private DateTime _StatusLastUpdate = DateTime.Now;

        public abstract AuthDevice.DeviceType Type { get; }

        public AuthDeviceStatus DevStatus
        {
            get { return _DevStatus; }
            // Each set stamps StatusLastUpdate, even when the value does not change, so the time
            // shows when the status was last set rather than when it last changed.
            set
            {
                _DevStatus = value;
                _StatusLastUpdate = DateTime.Now;
            }
        }

        public DateTime StatusLastUpdate
        {
            get { return _StatusLastUpdate; }
        }

        public void Start()
        {
            // A port of 0 counts as unset, and the device type's default TCP port is used instead.
            if (port == 0)
                port = AuthDevice.TcpDefaultPort(Type);
            IPAddress ipAddr;
            if (!IPAddress.TryParse(address, out ipAddr))
                ipAddr = Dns.GetHostAddresses(address)[0];
            string name = AuthDevice.Name(Type) + " " + address;
            active = true;
            // The delegate captures the resolved address and the name, so RunMonitor uses them
            // without resolving again.
            thread = new Thread(delegate() { RunMonitor(ipAddr, name); });
            thread.IsBackground = true;
            thread.Name = name;
            thread.Start();
        }

        public void Stop()
        {
            active = false;
            StopClient();
            // Join is skipped when Stop runs on the monitor thread itself, which would otherwise
            // wait on itself; after 5 seconds Stop goes on even if the loop has not ended.
            if (thread != null && thread != Thread.CurrentThread)
                thread.Join(5000);
            DevStatus = AuthDeviceStatus.Stopped;
        }

        protected abstract void RunMonitor(IPAddress ipAddr, string name);

        protected abstract void StopClient();
    }
}
