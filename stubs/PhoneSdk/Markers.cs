// Stand-in markers: namespaces that the app only names in a using line, and that nothing else
// here fills, each get one internal class so that the using compiles.
namespace System.Windows.Ink
{
    internal static class InkNamespaceMarker
    {
    }
}

namespace System.Windows.Controls.Primitives
{
    internal static class ControlsPrimitivesNamespaceMarker
    {
    }
}

namespace Microsoft.Phone.Info
{
    internal static class PhoneInfoNamespaceMarker
    {
    }
}

namespace Windows.Foundation.Diagnostics
{
    internal static class FoundationDiagnosticsNamespaceMarker
    {
    }
}
