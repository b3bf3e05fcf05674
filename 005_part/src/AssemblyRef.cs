/// <summary>
/// Holds string constants that name design-time types by assembly-qualified name, and resource
/// bases by base name, for code that takes them as strings; it has no behavior.
/// </summary>
internal class AssemblyRef
{
    private const string AssemblyVersionString = "Version=5.3.20053.59, Culture=neutral, PublicKeyToken=7dd5c3163f2cd0cb";

    public const string DesignAssembly = "Pelvalio.WebUI.Design.v5.3, Version=5.3.20053.59, Culture=neutral, PublicKeyToken=7dd5c3163f2cd0cb";

    public const string PanelDesigner = "Infragistics.WebUI.Design.WebPanelDesigner, Pelvalio.WebUI.Design.v5.3, Version=5.3.20053.59, Culture=neutral, PublicKeyToken=7dd5c3163f2cd0cb";

    /// <summary>
    /// Two resource base names joined by a semicolon, so whatever reads this must split it; the
    /// second part equals ButtonBaseResourceName.
    /// </summary>
    public const string BaseResourceName = "Infragistics.WebUI.Shared.strings;Infragistics.WebUI.Shared.ButtonStrings";

    public const string ButtonStyleEditor = "Infragistics.WebUI.Design.StyleEditor, Pelvalio.WebUI.Design.v5.3, Version=5.3.20053.59, Culture=neutral, PublicKeyToken=7dd5c3163f2cd0cb";

    public const string ButtonBaseResourceName = "Infragistics.WebUI.Shared.ButtonStrings";

    public AssemblyRef()
    {
    }
}
