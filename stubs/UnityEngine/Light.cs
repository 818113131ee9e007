// Stand-in for the Unity engine type UnityEngine.Light (not the engine): its settings as data.
namespace UnityEngine
{
    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public int cullingMask { get; set; } = -1;
        public LightShadows shadows { get; set; }
        public LightRenderMode renderMode { get; set; }
    }
}
