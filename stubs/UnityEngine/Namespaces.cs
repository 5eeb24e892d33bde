// Stand-in for Unity namespaces the game imports and uses nothing from: UnityEngine.Assertions, UnityEngine.Profiling, UnityEngine.Playables
// (a namespace exists for the compiler only through a type in it; these hold none of Unity's).
namespace UnityEngine.Assertions
{
    internal static class NamespaceMarker
    {
    }
}

namespace UnityEngine.Profiling
{
    internal static class NamespaceMarker
    {
    }
}

namespace UnityEngine.Playables
{
    internal static class NamespaceMarker
    {
    }
}
