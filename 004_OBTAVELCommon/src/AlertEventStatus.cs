global using AlertEventLog_Status = OBTAVEL.Common.AlertEventStatus;
namespace OBTAVEL.Common {
    /// <summary>
    /// Stored as integers, so the numbers must not change.
    /// </summary>
    public enum AlertEventStatus {
        Active=0,
        Cleared=1,
        Deleted=2,
        // New is an event still active; Removed, one whose alert was deleted (stored as Deleted).
        New=Active,
        Removed=Deleted,
        // Acknowledged: seen but not cleared.
        Acknowledged=4,
    } 
}
