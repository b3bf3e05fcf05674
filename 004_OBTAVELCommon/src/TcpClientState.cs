namespace OBTAVEL.Common
{
    /// <summary>
    /// Tells the caller of AsyncTcpClient.GetTcpClient whether it got a new client or one already
    /// open for the address.
    /// </summary>
    public enum TcpClientState
    {
        New,
        Existing
    }
}
