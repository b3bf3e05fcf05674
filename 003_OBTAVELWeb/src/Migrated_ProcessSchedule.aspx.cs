/*
 * Page class with an empty constructor that adds no members here.
 */
namespace OBTAVEL.Web
{
    public partial class Migrated_ProcessSchedule : PageBase
    {
        public Migrated_ProcessSchedule() { }
    }
}
