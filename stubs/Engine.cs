// Stand-in for the Unity engine (UnityEngine): the namespace the animation core names.
namespace UnityEngine
{
    internal static class Placeholder
    {
    }
}
