// Stand-in for the Unity engine type TMPro.TMP_TextInfo (not the engine): only what the plug-in uses.
namespace TMPro
{
    public class TMP_TextInfo { }
}
