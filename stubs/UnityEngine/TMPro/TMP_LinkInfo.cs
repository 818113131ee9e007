// Stand-in for the Unity engine type TMPro.TMP_LinkInfo (not the engine): only what the plug-in uses.
namespace TMPro
{
    public struct TMP_LinkInfo { }
}
