// Stand-in for two asset-store namespaces the code only imports (a sprite glow effect and a leaderboard
// client's models): an internal marker type in each, since an assembly records a namespace only through a type.
namespace SpriteGlow
{
    internal static class NamespaceMarker
    {
    }
}

namespace Dan.Models
{
    internal static class NamespaceMarker
    {
    }
}
