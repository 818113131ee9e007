// Stand-in for the Unity engine type UnityEngine.CanvasGroup (not the engine): only what the plug-in uses.
namespace UnityEngine
{
    public class CanvasGroup : Behaviour { }
}
