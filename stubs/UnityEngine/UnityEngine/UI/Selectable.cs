// Stand-in for the Unity engine type UnityEngine.UI.Selectable (not the engine): only what the plug-in uses.
// Transition, colours and sprite states are data (nothing is drawn); interactable also follows the CanvasGroups above.
namespace UnityEngine.UI
{
    public class Selectable : UnityEngine.EventSystems.UIBehaviour
    {
        public enum Transition { None = 0, ColorTint = 1, SpriteSwap = 2 }

        bool m_Interactable = true;

        public bool interactable { get { return m_Interactable; } set { m_Interactable = value; } }
        public Graphic targetGraphic { get; set; }
        public Transition transition { get; set; } = Transition.ColorTint;
        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;
        public SpriteState spriteState { get; set; }

        public Image image { get { return targetGraphic as Image; } set { targetGraphic = value; } }

        // Interactable, and no enabled CanvasGroup above (up to one that ignores its parents) says otherwise.
        public virtual bool IsInteractable()
        {
            if (!m_Interactable) return false;
            for (Transform t = transform; t != null; t = t.parent)
            {
                bool stop = false;
                foreach (CanvasGroup g in t.GetComponents<CanvasGroup>())
                {
                    if (g.enabled && !g.interactable) return false;
                    stop |= g.ignoreParentGroups;
                }
                if (stop) break;
            }
            return true;
        }

        public virtual void Select()
        {
            UnityEngine.EventSystems.EventSystem es = UnityEngine.EventSystems.EventSystem.current;
            if (es != null) es.SetSelectedGameObject(gameObject);
        }
    }
}
