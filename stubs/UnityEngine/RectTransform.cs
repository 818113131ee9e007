// Stand-in for the Unity engine type UnityEngine.RectTransform (not the engine): only what the plug-in uses.
namespace UnityEngine
{
    public class RectTransform : Transform { }
}
