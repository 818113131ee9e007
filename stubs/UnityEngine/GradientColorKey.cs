// Stand-in for the Unity engine type UnityEngine.GradientColorKey (not the engine): only what the plug-in uses.
namespace UnityEngine
{
    public struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }
}
