// Stand-in for the Unity engine type UnityEngine.UI.VerticalLayoutGroup (not the engine): only what the plug-in uses.
namespace UnityEngine.UI
{
    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        internal override bool IsVertical { get { return true; } }
    }
}
