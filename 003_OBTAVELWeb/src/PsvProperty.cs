namespace OBTAVEL.Web
{
    /// <summary>
    /// A report property (PsvConfig.ReportProperties): a data dictionary key, or below 0 a user
    /// attribute's VarKey.
    /// </summary>
    public enum PsvProperty
    {
    }
}
