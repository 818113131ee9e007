// Stand-in for the Unity engine type UnityEngine.TextCore.FaceInfo (not the engine): only what the plug-in uses.
// A font face's metrics in units of its sampling point size.
namespace UnityEngine.TextCore
{
    public struct FaceInfo
    {
        public float pointSize { get; set; }
        public float lineHeight { get; set; }
        public float ascentLine { get; set; }
        public float descentLine { get; set; }
    }
}
