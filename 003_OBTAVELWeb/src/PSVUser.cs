using OBTAVEL.Common;

namespace OBTAVEL.Web
{
    /// <summary>
    /// The User table's Type: an organizer is a group of users (USER_TYPES.GROUP).
    /// </summary>
    public class PSVUser
    {
        public enum PSVUserType
        {
            Organizer = USER_TYPES.GROUP
        }
    }
}
