global using AlertState = OBTAVEL.Common.Database.Tables.AlertState;

namespace OBTAVEL.Common.Database.Tables
{
    /// <summary>
    /// Normally, alert processing should create an alert instance for each alert.  If an error message is
    /// created, it has been written to Application Server's Alert.log.  At all times, the AlertState should
    /// be Active (0).  When an end user reactivates an alert, the AlertState will be Deleted (1).  This 
    /// will push an alert through another round of processing.
    /// </summary>
    public enum AlertState
    {
        /// <summary>
        /// Active is 0 and Deleted is 1, as the summary above states; reordering these members
        /// changes the stored values.
        /// </summary>
        Active,
        Deleted,
        Enabled = Active,
        NOT_SAVED = Deleted,
        /// <summary>
        /// A locked alert, which AlertForm shows but does not let change (2 is AView.States' Inactive).
        /// </summary>
        Locked = 3
    }
}
