// Stand-in for the Unity engine type UnityEngine.UI.RectMask2D (not the engine): only what the plug-in uses.
namespace UnityEngine.UI
{
    public class RectMask2D : UnityEngine.EventSystems.UIBehaviour
    {
        public Vector4 padding { get; set; }
        public Vector2Int softness { get; set; }
        public RectTransform rectTransform { get { return (RectTransform)transform; } }
    }
}
