// Stand-in for Path of Valheiman's PassiveTree.UI.MonolithGuardBar (not the mod): the bar of its
// monolith guard, a scene object PT_MonolithGuardBar with Root/RuneProgress, shown while the player's
// tree is known. SetAlpha fades it and puts it back in its place at the top of the screen.
using UnityEngine;

namespace PassiveTree.UI
{
    public class MonolithGuardBar : MonoBehaviour
    {
        private static readonly Vector2 Home = new Vector2(0f, -90f);
        private static MonolithGuardBar _bar;

        private CanvasGroup group;
        private RectTransform _root;

        internal static void Ensure()
        {
            Hud hud = Hud.instance;
            if (_bar || !hud) return;
            var go = new GameObject("PT_MonolithGuardBar", typeof(RectTransform));
            go.transform.SetParent(hud.transform, false);
            _bar = go.AddComponent<MonolithGuardBar>();
            _bar.group = go.AddComponent<CanvasGroup>();
            _bar._root = (RectTransform)new GameObject("Root", typeof(RectTransform)).transform;
            _bar._root.SetParent(go.transform, false);
            var progress = (RectTransform)new GameObject("RuneProgress", typeof(RectTransform)).transform;
            progress.SetParent(_bar._root, false);
            progress.sizeDelta = new Vector2(400f, 24f);
        }

        private void Update() => SetAlpha(Progress.Current != null ? 1f : 0f);

        public void SetAlpha(float alpha)
        {
            group.alpha = alpha;
            _root.anchoredPosition = Home;
        }
    }
}
