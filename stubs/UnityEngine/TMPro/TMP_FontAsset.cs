// Stand-in for the Unity engine type TMPro.TMP_FontAsset (not the engine): only what the plug-in uses.
namespace TMPro
{
    public class TMP_FontAsset : UnityEngine.ScriptableObject { }
}
