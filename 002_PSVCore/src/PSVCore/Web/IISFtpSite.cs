namespace PSVCore.Web
{
    /// <summary>
    /// One FTP site of IIS: its id, description (ServerComment), host and port.
    /// </summary>
    public class IISFtpSite
    {
        public readonly string Id;
        public readonly string Description;
        public readonly string HostName;
        public readonly ushort Port;

        public IISFtpSite(string id, string description, string hostName, ushort port)
        {
            this.Id = id;
            this.Description = description;
            this.HostName = hostName;
            this.Port = port;
        }
    }
}
