// Stand-in for the Unity engine type UnityEngine.UI.Shadow (not the engine): only what the plug-in uses.
namespace UnityEngine.UI
{
    public class Shadow : UnityEngine.EventSystems.UIBehaviour
    {
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
    }
}
