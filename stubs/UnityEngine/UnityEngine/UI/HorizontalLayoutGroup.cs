// Stand-in for the Unity engine type UnityEngine.UI.HorizontalLayoutGroup (not the engine): only what the plug-in uses.
namespace UnityEngine.UI
{
    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        internal override bool IsVertical { get { return false; } }
    }
}
