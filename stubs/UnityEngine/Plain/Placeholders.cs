// Stand-in for Unity's uGUI (UnityEngine.UI) and TextMeshPro (TMPro) packages: the game only imports these namespaces, so each holds one internal placeholder type.
namespace UnityEngine.UI
{
    internal static class Placeholder
    {
    }
}

namespace TMPro
{
    internal static class Placeholder
    {
    }
}
