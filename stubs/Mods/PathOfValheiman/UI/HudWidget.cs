// Stand-in for Path of Valheiman's PassiveTree.UI.HudWidget (not the mod): its HUD parts, made on the
// game's HUD root once a HUD is up: the badge panel (panel; placed after its corner setting when made
// or when the setting changes), its buff strip (PT_BuffStrip) and its followed professions panel.
// DodgeStatus lights the dodge badge while the player has the stamina to dodge.
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.UI
{
    public class HudWidget : MonoBehaviour
    {
        private const float DodgeStamina = 10f;

        public static HudWidget Instance;

        public RectTransform panel;
        private GameObject _dodge;

        internal static void Ensure()
        {
            Hud hud = Hud.instance;
            if (Instance || !hud || !hud.m_rootObject) return;
            Transform root = hud.m_rootObject.transform;
            var go = new GameObject("PathOfValheiman_Hud", typeof(RectTransform));
            var rt = (RectTransform)go.transform;
            rt.SetParent(root, false);
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.sizeDelta = Vector2.zero;
            var widget = go.AddComponent<HudWidget>();
            widget.panel = Node(rt, "Badges", new Vector2(160f, 40f));
            widget._dodge = Node(widget.panel, "PT_Dodge", new Vector2(36f, 36f)).gameObject;
            widget._dodge.AddComponent<Image>();
            Node(root, "PT_BuffStrip", new Vector2(300f, 32f));
            Node(root, "FollowedProfessions", new Vector2(220f, 120f)).gameObject.AddComponent<CanvasGroup>();
            Instance = widget;
            widget.Corner();
        }

        // Its corner settings changed.
        internal static void Replace()
        {
            if (Instance) Instance.Corner();
        }

        private static RectTransform Node(Transform parent, string name, Vector2 size)
        {
            var rt = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
            rt.SetParent(parent, false);
            rt.sizeDelta = size;
            return rt;
        }

        // Its own place for the badges: beside the minimap's spot at the top right, or the top left.
        private void Corner()
        {
            Vector2 offset = Plugin.HudOffset.Value;
            bool map = Plugin.HudCorner.Value == Plugin.Corner.LeftOfMinimap;
            panel.anchorMin = panel.anchorMax = panel.pivot = map ? Vector2.one : new Vector2(0f, 1f);
            panel.anchoredPosition = (map ? new Vector2(-250f, -20f) : new Vector2(20f, -20f)) + offset;
            panel.localScale = Vector3.one * Mathf.Clamp(Plugin.HudScale.Value, 0.5f, 2f);
        }

        private void Update() => DodgeStatus();

        private void DodgeStatus()
        {
            Player p = Player.m_localPlayer;
            bool ready = p && p.GetStamina() >= DodgeStamina;
            if (_dodge.activeSelf != ready) _dodge.SetActive(ready);
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }
    }
}
