namespace OBTAVEL.Common
{
    /// <summary>
    /// The commands one site sends to a remote site's web service (DPSVUtility).
    /// </summary>
    public enum OBTAVELWebServiceType
    {
        GetPubKey,
        Login,
        GetData,
        SendData,
        GetSession
    }
}
