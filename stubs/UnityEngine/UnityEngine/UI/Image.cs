// Stand-in for the Unity engine type UnityEngine.UI.Image (not the engine): only what the plug-in uses.
namespace UnityEngine.UI
{
    public class Image : MaskableGraphic { }
}
