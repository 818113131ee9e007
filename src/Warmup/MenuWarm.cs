using UnityEngine;

namespace LanlaNia.Warmup
{
    /// <summary>
    /// Opens the start-game panel once, unseen, while the main menu idles, so its skin and the
    /// worlds view are built before the player first opens it. While the panel is held open for
    /// this, <see cref="Hiding"/> is on and the main menu keeps its state.
    /// </summary>
    public static class MenuWarm
    {
        private static bool _done;
        private static GameObject _open;
        private static CanvasGroup _group;
        private static bool _added;
        private static int _frame;
        private static float _at;

        public static bool Hiding => _open != null;

        public static void Tick(FejdStartup f)
        {
            if (_open != null)
            {
                // Held open for the frame it was opened in, so the views and the canvas build it;
                // parked on the next.
                if (Time.frameCount <= _frame) return;
                Park();
                return;
            }
            if (_done) return;
            GameObject panel = f.m_startGamePanel;
            if (!panel) { _done = true; return; }
            // A panel the player has opened is warm already.
            if (panel.activeSelf) { _done = true; return; }
            // It waits for a quiet main menu, and for a second of it, so the work doesn't land on
            // the frames the menu is built in.
            if (!f.m_mainMenu || !f.m_mainMenu.activeInHierarchy || f.m_loading && f.m_loading.activeInHierarchy)
            {
                _at = 0f;
                return;
            }
            if (_at <= 0f)
            {
                _at = Time.unscaledTime + 1f;
                return;
            }
            if (Time.unscaledTime < _at) return;
            _done = true;
            _group = panel.GetComponent<CanvasGroup>();
            _added = _group == null;
            if (_added) _group = panel.AddComponent<CanvasGroup>();
            // Opened at zero alpha with raycasts off: built, but not seen and not clickable.
            _group.alpha = 0f;
            _group.blocksRaycasts = false;
            _group.interactable = false;
            panel.SetActive(true);
            _open = panel;
            _frame = Time.frameCount;
        }

        private static void Park()
        {
            if (_open) _open.SetActive(false);
            // A group added here goes again; one the panel had is made whole again.
            if (_added) Object.Destroy(_group);
            else if (_group)
            {
                _group.alpha = 1f;
                _group.blocksRaycasts = true;
                _group.interactable = true;
            }
            _open = null;
            _group = null;
        }

        /// <summary>The menu scene is gone: the next one warms its own panel.</summary>
        public static void Reset()
        {
            _open = null;
            _group = null;
            _done = false;
            _at = 0f;
        }
    }
}
