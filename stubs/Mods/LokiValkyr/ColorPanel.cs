// Stand-in for LokiValkyr's ColorPanel (not the mod): on a look editor, its own panel (a title and
// the eye glow slider with its label) shown while the edited character has the Valkyr body; it
// holds the character being edited and that character's appearance.
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LokiValkyr
{
    public class ColorPanel : MonoBehaviour
    {
        public Appearance current;
        public Player player;
        public GameObject panel;

        private PlayerCustomizaton _pc;

        public static bool IsValkyr(PlayerCustomizaton pc)
        {
            ColorPanel cp = pc ? pc.GetComponent<ColorPanel>() : null;
            return cp && BodyProfile.For(cp.player) != null;
        }

        private void Awake()
        {
            _pc = GetComponent<PlayerCustomizaton>();
            panel = new GameObject("LokiValkyrPanel", typeof(RectTransform));
            panel.transform.SetParent(_pc.m_rootPanel.transform, false);
            Label("Title", "Valkyr", 60f);
            Label("GlowLabel", "Eye glow", 0f);
            var slider = new GameObject("EyeGlow", typeof(RectTransform)).AddComponent<Slider>();
            slider.transform.SetParent(panel.transform, false);
            slider.transform.localPosition = new Vector3(120f, 0f, 0f);
            slider.minValue = 0f;
            slider.maxValue = 1f;
            slider.onValueChanged.AddListener(v =>
            {
                if (current == null || !player) return;
                current.EyeGlow = v;
                Appearance.Set(player, current);
            });
            panel.SetActive(false);
        }

        private void Label(string name, string text, float y)
        {
            var t = new GameObject(name, typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
            t.transform.SetParent(panel.transform, false);
            t.transform.localPosition = new Vector3(0f, y, 0f);
            t.text = text;
        }

        // The character edited: the local player at the barber, the preview on the new character page.
        private void Update()
        {
            Player p = PlayerCustomizaton.m_barberInstance == _pc ? Player.m_localPlayer
                : FejdStartup.instance ? FejdStartup.instance.GetPreviewPlayer() : null;
            if (p != player)
            {
                player = p;
                current = p ? Appearance.Of(p) : null;
                if (current != null) panel.GetComponentInChildren<Slider>(true).value = current.EyeGlow;
            }
            bool valkyr = IsValkyr(_pc);
            if (panel.activeSelf != valkyr) panel.SetActive(valkyr);
        }
    }
}
