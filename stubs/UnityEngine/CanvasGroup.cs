// Stand-in for the Unity engine type UnityEngine.CanvasGroup (not the engine): only what the plug-in uses.
// Its alpha multiplies into the graphics below it (CanvasRenderer.GetInheritedAlpha); interactable gates the selectables.
namespace UnityEngine
{
    public class CanvasGroup : Behaviour
    {
        float m_Alpha = 1f;

        public float alpha { get { return m_Alpha; } set { m_Alpha = Mathf.Clamp01(value); } }
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }
    }
}
