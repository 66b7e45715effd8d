// Stand-in for the UnityEngine.UI.Extensions namespace, which the code only imports (not its code).
namespace UnityEngine.UI.Extensions
{
    // An assembly records a namespace only through a type in it; this one gives the import something to find.
    internal static class NamespaceMarker
    {
    }
}
