namespace OBTAVEL.Web
{
    /// <summary>
    /// The Event table's numbers: Type 1 is an event group (EventList lists Type 0 events and
    /// Type 1 groups); Severity 1, 2, 3 is information, attention, error (Engine.EventStatusIcon).
    /// </summary>
    public class PSVEvent
    {
        public enum PSVEventType
        {
            Organizer = 1
        }

        public enum PSVEventSeverity
        {
            Information = 1,
            Attention = 2,
            Error = 3
        }
    }
}
