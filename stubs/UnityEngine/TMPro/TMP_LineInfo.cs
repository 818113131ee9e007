// Stand-in for the Unity engine type TMPro.TMP_LineInfo (not the engine): only what the plug-in uses.
namespace TMPro
{
    public struct TMP_LineInfo
    {
        public int visibleCharacterCount;
        public float descender;
    }
}
