// Stand-in for the Unity engine type UnityEngine.UI.Outline (not the engine): only what the plug-in uses.
namespace UnityEngine.UI
{
    public class Outline : Shadow { }
}
