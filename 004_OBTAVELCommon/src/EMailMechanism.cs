namespace OBTAVEL.Common
{
    /// <summary>
    /// The stored e-mail method setting (PsvConfig.EmailMethod), numbered from 1 as the settings
    /// page lists them; Email picks its sender from it.
    /// </summary>
    public enum EMailMechanism
    {
        NetStream = 1,
        NetFile,
        IPWorks,
        WebFile
    }
}
