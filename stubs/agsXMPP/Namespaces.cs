// Stand-in for the agsXMPP library, written from its only caller (UsageReportData.cs), which
// imports the namespace agsXMPP.protocol.extensions.privatexml (using) but takes no type from it.
// A namespace exists in an assembly only through a type, so it holds one empty internal class.
namespace agsXMPP.protocol.extensions.privatexml
{
    internal static class NamespaceMarker { }
}
