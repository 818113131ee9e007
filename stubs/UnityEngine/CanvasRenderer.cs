// Stand-in for the Unity engine type UnityEngine.CanvasRenderer (not the engine): only what the plug-in uses.
// The colour and alpha a graphic is drawn with (nothing is drawn); the inherited alpha takes in the enabled
// CanvasGroups above, up to one that ignores its parents.
namespace UnityEngine
{
    public sealed class CanvasRenderer : Component
    {
        Color m_Color = Color.white;

        public void SetColor(Color color) { m_Color = color; }
        public float GetAlpha() { return m_Color.a; }
        public void SetAlpha(float alpha) { m_Color.a = alpha; }

        public float GetInheritedAlpha()
        {
            float a = m_Color.a;
            for (Transform t = transform; t != null; t = t.parent)
            {
                bool stop = false;
                foreach (CanvasGroup g in t.GetComponents<CanvasGroup>())
                {
                    if (!g.enabled) continue;
                    a *= g.alpha;
                    stop |= g.ignoreParentGroups;
                }
                if (stop) break;
            }
            return a;
        }
    }
}
