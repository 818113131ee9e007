// Stand-in for the Unity engine type UnityEngine.GradientAlphaKey (not the engine): only what the plug-in uses.
namespace UnityEngine
{
    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;

        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }
}
