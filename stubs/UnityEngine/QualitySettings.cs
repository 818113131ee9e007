// Stand-in for the Unity engine type UnityEngine.QualitySettings (not the engine): settings as data.
namespace UnityEngine
{
    public static class QualitySettings
    {
        public static float shadowDistance { get; set; } = 150f;
        public static ColorSpace activeColorSpace => ColorSpace.Gamma;
    }
}
