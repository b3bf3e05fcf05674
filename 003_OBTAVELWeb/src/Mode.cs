namespace OBTAVEL.Common
{
    /// <summary>How the printer import runs: from the page (interactive) or by its schedule.</summary>
    public enum Mode
    {
        interactive,
        scheduled
    }
}
