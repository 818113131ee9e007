// Stand-in for the Unity engine type UnityEngine.UI.HorizontalOrVerticalLayoutGroup (not the engine): only what the plug-in uses.
namespace UnityEngine.UI
{
    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup { }
}
