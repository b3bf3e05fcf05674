namespace OBTAVEL.Common.Accounting
{
    /// <summary>
    /// Printer variables where the job accounting settings read from the device are kept. Their
    /// numbers are not given anywhere in this code: these are unused ones and must equal the data
    /// dictionary's own.
    /// </summary>
    public static class ConfigurationVar
    {
        public enum VarConst
        {
            JA_SERVERID = 9275,
            JA_SYSTEM = 9276,
            JA_LOG = 9277
        }
    }
}
