// Part of the working replacement of the IPWorks components, written from their callers: the
// namespaces nsoftware.Async and Ipworksmail, which callers import (using) but take no type from.
// A namespace exists in an assembly only through a type, so each holds one empty internal class.
namespace nsoftware.Async
{
    internal static class NamespaceMarker { }
}

namespace Ipworksmail
{
    internal static class NamespaceMarker { }
}
