namespace PkgMgr
{
    /// <summary>
    /// The IIS configuration packages that MainForm installs; each one names its batch files.
    /// </summary>
    public enum PackageType
    {
        IIS7,
        IIS7_Win8,
        IIS8_Win8,
        ASPNET,
        IIS6
    }
}
