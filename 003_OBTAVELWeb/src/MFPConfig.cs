/*
 * An empty page class that derives from ModelX and has only a parameterless constructor.
 */
namespace OBTAVEL.Web
{
    public class MFPConfig : ModelX
    {
        public MFPConfig() { }
    }
}
