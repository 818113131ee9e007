// Stand-in for the Unity engine type TMPro.TMP_Text (not the engine): only what the plug-in uses.
namespace TMPro
{
    public abstract class TMP_Text : UnityEngine.UI.MaskableGraphic { }
}
