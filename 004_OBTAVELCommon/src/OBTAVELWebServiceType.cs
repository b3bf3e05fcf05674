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
        GetSession,
        // The names by which the web service (DPSV.asmx) and its client call the commands, and
        // the two types it logs besides them.
        PSVPullPublicKey = GetPubKey,
        PSVAuthenticate = Login,
        PSVGetData = GetData,
        PSVSendData = SendData,
        SecureSession = GetSession,
        PSVError,
        PSVSiteAuthentication
    }
}
