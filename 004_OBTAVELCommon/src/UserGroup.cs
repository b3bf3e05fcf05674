namespace PSVCore.Security
{
    /// <summary>
    /// Built-in user groups by their U_ID in the User table: the administrators' group is 1 (the
    /// ParentU_ID that the pages and Engine look up admins by).
    /// </summary>
    public enum UserGroup
    {
        ADMINS = 1
    }
}
