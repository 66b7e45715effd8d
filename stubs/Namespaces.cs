// Stand-in for namespaces the code only imports and uses nothing from (I2 Localization, Master Audio, ootii
// Message Dispatcher, SimpleJson, Unity's Rendering): nothing but an internal marker type in each, since an
// assembly records a namespace only through a type in it.
namespace I2.Loc
{
    internal static class NamespaceMarker
    {
    }
}

namespace DarkTonic.MasterAudio
{
    internal static class NamespaceMarker
    {
    }
}

namespace com.ootii.Messages
{
    internal static class NamespaceMarker
    {
    }
}

namespace SimpleJson
{
    internal static class NamespaceMarker
    {
    }
}

namespace UnityEngine.Rendering
{
    internal static class NamespaceMarker
    {
    }
}
