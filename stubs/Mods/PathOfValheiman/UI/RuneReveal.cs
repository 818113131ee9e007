// Stand-in for Path of Valheiman's PassiveTree.UI.RuneReveal (not the mod): the plate it raises on the
// game's HUD when the player gains a rune of guise: shown for two seconds, then faded out over one.
using UnityEngine;

namespace PassiveTree.UI
{
    public class RuneReveal : MonoBehaviour
    {
        private const float Hold = 2f, Fade = 1f;

        public static RuneReveal instance;

        private CanvasGroup _group;
        private float _left;

        internal static void Show()
        {
            Hud hud = Hud.instance;
            if (!hud) return;
            if (!instance)
            {
                var go = new GameObject("PT_RuneReveal", typeof(RectTransform));
                go.transform.SetParent(hud.transform, false);
                instance = go.AddComponent<RuneReveal>();
                instance._group = go.AddComponent<CanvasGroup>();
            }
            instance._left = Hold + Fade;
            instance._group.alpha = 1f;
            instance.gameObject.SetActive(true);
        }

        private void Update()
        {
            _left -= Time.deltaTime;
            _group.alpha = Mathf.Clamp01(_left / Fade);
            if (_left <= 0f) gameObject.SetActive(false);
        }

        private void OnDestroy()
        {
            if (instance == this) instance = null;
        }
    }
}
