/*
 * Shows a single line of the cheat and debug states that are on, with an optional performance
 * panel stacked under it. The constructor builds both under the same parent, hidden. Tick packs
 * six player and terminal states into a bit mask, and only lays the line out again when that mask
 * or the localisation stamp changes. Every exit of Tick runs TickPerf, which positions the perf
 * panel from the shared _top, _x and _shown and rebuilds its text only when Perf.Version moves.
 */
using TMPro;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Theme;
using UnityEngine;

namespace LanlaNia.Hud
{
    // One line across the top. Everything shown is something switched on:
    //
    //     > commands    Debug Mode    No Material Costs    Flight    Ghost    God Mode
    //
    // Below it, when enabled, a performance readout.
    public sealed class DebugView
    {
        public const float Top = 28f;
        public const float H = 28f;
        private const float PadX = 12f, Gap = 16f;

        /// <summary>
        /// The order here must match both the bit order in Tick and the label order in Relocalize;
        /// Count must equal this array's length.
        /// </summary>
        private static readonly string[] IconNames =
            { "terminal", "bug", "nocost", "feather", "ghost", "god" };
        private const int Count = 6; // commands, debug, no material cost, fly, ghost, god
        private static readonly Color Amber = Palette.Hex(0xE0B53F);

        private readonly RectTransform _root, _perf;
        private readonly TextMeshProUGUI _perfText;
        private readonly UnityEngine.UI.Image _panel;
        private readonly Sprite _panelSp;
        private string _lang;
        private readonly RectTransform[] _items = new RectTransform[Count];
        private readonly TextMeshProUGUI[] _labels = new TextMeshProUGUI[Count];
        private readonly float[] _widths = new float[Count];
        /// <summary>
        /// The mask built in Tick is always 0 to 63, so -1 forces the first Tick to lay out.
        /// </summary>
        private int _mask = -1;
        private int _perfVersion = -1;
        private bool _shown, _perfShown;
        private float _top = Top, _x;
        private int _look = -1;

        public DebugView(Transform parent)
        {
            _root = Components.Ui.TC(parent, "debug", 0f, Top, 100f, H);
            _panel = Components.Ui.Panel(_root, Skin.Sliced(28, Styles.Pill, -1),
                Styles.Pill, false);
            _panelSp = _panel.sprite;
            for (int i = 0; i < Count; i++)
            {
                var it = Components.Ui.TL(_root, "d" + i, 0f, 0f, 60f, H);
                var ic = Components.Ui.Icon(it, "i", Icons.Get(IconNames[i]), Amber, 0, .5f, 0f, 0f, 14f);
                // The icons keep their own proportions.
                ic.preserveAspect = true;
                // The label starts at x 20, clear of the 14 wide icon. Its y centres one line at
                // 1.3 line height inside H, plus the style's baseline offset.
                var t = Components.Ui.Label(it, "t", TextStyles.ChipText, 0f, 20f,
                    (H - TextStyles.ChipText.Size * 1.3f) * .5f + TextStyles.ChipText.Baseline(1.3f),
                    200f, TMPro.TextAlignmentOptions.TopLeft);
                _labels[i] = t; _items[i] = it;
            }
            _root.gameObject.SetActive(false);

            _perf = Components.Ui.TC(parent, "perf", 0f, Top + H + 8f, 360f, 100f);
            Components.Ui.Panel(_perf, Skin.Sliced(48, Styles.Glass78, -1), Styles.Glass78, false);
            var ts = TextStyles.Legend;
            _perfText = Components.Ui.Label(_perf, "t", ts, 0.5f, 0f,
                10f + ts.Baseline(1.35f), 336f, TMPro.TextAlignmentOptions.Top);
            _perfText.color = Palette.Parchment;
            _perf.gameObject.SetActive(false);
        }

        public bool Shown => _shown;


        // The panel's dark pill is the look; the variant pref swaps the sprite. _look
        // caches, so the sprite is only set on a change.
        private void Look()
        {
            int v = Prefs.Debug.Variant.Value;
            if (v == _look) return;
            _look = v;
            // A variant of 0 restores the pill sprite saved in the constructor; any other value
            // uses the sliced Card sprite.
            _panel.sprite = v == 0 ? _panelSp : Skin.Sliced(28, Styles.Card, -1);
        }


        // x is the line's inset.
        public void SetTop(float top, float x)
        {
            if (top == _top && x == _x) return;
            _top = top; _x = x;
            _root.anchoredPosition = new Vector2(x, -top);
            // When the debug line is shown, the perf panel sits H + 8 below it; otherwise it takes
            // the top itself.
            _perf.anchoredPosition = new Vector2(x, -(_shown ? top + H + 8f : top));
        }

        // Its own line, below the debug one when that is up and at the top edge when it is
        // not.
        private void TickPerf()
        {
            bool on = Perf.On;
            if (on != _perfShown) { _perfShown = on; _perf.gameObject.SetActive(on); }
            if (!on) return;
            // For example, a _top of 28 with the line shown gives y = 28 + 28 + 8 = 64.
            float y = _top + (_shown ? H + 8f : 0f);
            if (_perf.anchoredPosition.y != -y || _perf.anchoredPosition.x != _x)
                _perf.anchoredPosition = new Vector2(_x, -y);
            if (_perfVersion == Perf.Version) return;
            _perfVersion = Perf.Version;
            var s = Perf.Screen;
            _perfText.text = s;
            var m = Ui.Measure(_perfText, s);
            _perfText.rectTransform.sizeDelta = new Vector2(Mathf.Ceil(m.x) + 4f, m.y + 4f);
            // The text box is 4 larger than the measured text, and the panel is 28 wider, which
            // leaves 12 either side of the box, and 20 taller.
            _perf.sizeDelta = new Vector2(Mathf.Ceil(m.x) + 28f, Mathf.Ceil(m.y) + 20f);
        }

        // Re-measured on a language change only, because the strings differ in width
        // between languages.
        private void Relocalize()
        {
            string[] s =
            {
                Loc.DbgCommands, Loc.DbgDebug, Loc.DbgNoCost,
                Loc.DbgFly, Loc.DbgGhost, Loc.DbgGod,
            };
            for (int i = 0; i < Count; i++)
            {
                _labels[i].text = s[i];
                // The width is the 20 unit icon offset plus the measured text, rounded up, and is
                // reused by Tick until the language changes.
                _widths[i] = Mathf.Ceil(20f + Ui.Measure(_labels[i], s[i]).x);
            }
        }

        public void Tick(Player player)
        {
            Look();
            int m = 0;
            // Bit i drives item i: 1 commands, 2 debug, 4 no cost, 8 fly, 16 ghost, 32 god.
            if (Terminal.m_cheat) m |= 1;
            if (Player.m_debugMode) m |= 2;
            if (player.PlacementCostDisabled) m |= 4;
            if (player.IsDebugFlying()) m |= 8;
            if (player.InGhostMode()) m |= 16;
            if (player.InGodMode()) m |= 32;

            string lang = Loc.Stamp;
            // When nothing changed, only the perf panel is updated.
            if (m == _mask && lang == _lang) { TickPerf(); return; }
            if (lang != _lang) { _lang = lang; Relocalize(); }
            _mask = m;
            bool on = m != 0;
            if (on != _shown) { _shown = on; _root.gameObject.SetActive(on); }
            if (!on) { TickPerf(); return; }

            // Visible items are laid out left to right. For example, with only commands (width
            // 100) and god (width 80), commands sits at 12 and god at 12 + 100 + 16 = 128.
            float x = PadX;
            for (int i = 0; i < Count; i++)
            {
                bool show = (m & (1 << i)) != 0;
                if (_items[i].gameObject.activeSelf != show)
                    _items[i].gameObject.SetActive(show);
                if (!show) continue;
                _items[i].anchoredPosition = new Vector2(x, 0f);
                _items[i].sizeDelta = new Vector2(_widths[i], H);
                x += _widths[i] + Gap;
            }
            // This removes the trailing gap and adds the right padding. In the example above, x
            // ends at 224, so the width is 224 - 16 + 12 = 220.
            _root.sizeDelta = new Vector2(x - Gap + PadX, H);
            TickPerf();
        }
    }
}
