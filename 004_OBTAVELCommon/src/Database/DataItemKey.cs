namespace OBTAVEL.Common.Database
{
    /// <summary>
    /// Keys whose values CopyVarValLog2VVL keeps as strings even when they read as numbers. Their
    /// numbers are not given anywhere in this code: these are unused ones and must equal the data
    /// dictionary's own.
    /// </summary>
    public enum DataItemKey
    {
        PPP = 9310,
        QQQ = 9311
    }
}
