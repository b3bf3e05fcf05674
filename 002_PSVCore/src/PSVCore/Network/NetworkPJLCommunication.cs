namespace PSVCore.Network
{
    /// <summary>
    /// PJL requests to one printer address over its raw port, in the shape of
    /// PSVCore.PJLJobLog.WriteReadPJLDelegate.
    /// </summary>
    public class NetworkPJLCommunication
    {
        const int iMaxWaitSec = 120;
        string address;

        public NetworkPJLCommunication(string address)
        {
            this.address = address;
        }

        public string WriteReadPJL(string strPJL, string strLastPJL)
        {
            return TCP9100.PJLWriteRead(address, 9100, iMaxWaitSec, strPJL, true, strLastPJL ?? strPJL);
        }
    }
}
