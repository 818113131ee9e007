using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Theme;

namespace LanlaNia.Mods
{
    // Buttons skinned in place: sliced sprites per state, driven by hover and interactable.
    public sealed class ButtonSkin : MonoBehaviour
    {
        // Gold  — the framed default button, dimmed when inert.
        // Tab   — menu tab: sliced panel, icon + label.
        // Row   — list row: hover wash on the row's Background sibling.
        // Small — tool button.
        // Dark  — dark button.
        public const int Gold = 0, Tab = 1, Row = 2, Small = 3, Dark = 4;
        /// <summary>
        /// Kind selects the Init branch; any non-negative value not listed here falls through to
        /// the Gold default.
        /// </summary>
        public const int TextTab = 5;   // label only, with a gold underline when chosen

        /// <summary>
        /// -1 means Add has not set a kind yet.
        /// </summary>
        public int Kind = -1;

        private Button _btn;
        private Image _img;      // the button's own Image
        private Image _icon;     // Tab: the "Image" child
        private Image _rowBg;    // Row: the sibling "Background"
        private TextMeshProUGUI _label;
        private Sprite _normal, _hoverSp, _on, _rowHover;
        private Image _underline;
        private bool _hover, _ready;
        private int _state = -1;

        public static void Add(Button b, Image img, int kind)
        {
            ButtonSkin s = b.GetComponent<ButtonSkin>() ?? b.gameObject.AddComponent<ButtonSkin>();   // idempotent
            s.Kind = kind;
            // Init runs on every Add, so calling Add again with a new kind reloads that kind's
            // sprites.
            s.Init();
        }

        // Add() may run before the component's Awake (ordering within AddComponent), so the work is idempotent.
        // Kind is -1 when Awake fires first; Add then runs Init once Kind is set.
        private void Awake() { if (!_ready && Kind >= 0) Init(); }

        private void Init()
        {
            _ready = true;
            Button b = GetComponent<Button>();
            if (!b) return;
            int kind = Kind;
            Image img = GetComponent<Image>();
            _btn = b; _img = img;
            // Clearing the cached state forces the next Apply to repaint, even if the state number
            // is unchanged.
            _state = -1;
            // Unity's own tint and sprite swap are turned off so they do not override the sprites
            // set in Apply.
            b.transition = Selectable.Transition.None;
            RectTransform r = b.transform as RectTransform;
            // The height is at least 20, and frames are sliced for it. For example, 31.6 rounds to
            // 32, while 12, or 0 on a stretched rect, becomes 20.
            int h = Mathf.Max(20, Mathf.RoundToInt(r.sizeDelta.y));
            switch (kind)
            {
                case Tab:
                    _normal = Skin.Sliced(80, Styles.TabBox);
                    _hoverSp = Skin.Sliced(80, Styles.TabBoxHover);
                    _on = Skin.Sliced(80, Styles.TabBoxOn);
                    Transform icon = b.transform.Find("Image");
                    _icon = icon ? icon.GetComponent<Image>() : null;
                    _label = b.GetComponentInChildren<TextMeshProUGUI>(true);
                    break;
                case Row:
                    // The button itself turns clear; the hover wash lives on the row's Background.
                    if (img) { img.sprite = null; img.color = Palette.Clear; }
                    // A Row button must have a parent; the hover wash goes on its sibling named
                    // "Background".
                    Transform bg = b.transform.parent.Find("Background");
                    _rowBg = bg ? bg.GetComponent<Image>() : null;
                    _rowHover = Skin.Sliced(48, Styles.RowHover);
                    break;
                case Small:
                    _normal = Skin.Sliced(h, Styles.Tool);
                    _hoverSp = Skin.Sliced(h, Styles.ToolHover);
                    break;
                case Dark:
                    _normal = Skin.Sliced(h, Styles.BtnDark);
                    _hoverSp = Skin.Sliced(h, Styles.BtnDarkHover);
                    break;
                case TextTab:     // no box at all, a gold line when chosen
                    if (img) img.enabled = false;
                    _label = b.GetComponentInChildren<TextMeshProUGUI>(true);
                    RectTransform ul = Ui.Node(b.transform, "ul");
                    ul.anchorMin = new Vector2(0f, 0f); ul.anchorMax = new Vector2(1f, 0f);
                    ul.pivot = new Vector2(0.5f, 0f);
                    // The underline spans the width minus 10 on each side and is 2 tall, sitting
                    // on the bottom edge.
                    ul.offsetMin = new Vector2(10f, 0f); ul.offsetMax = new Vector2(-10f, 2f);
                    _underline = Ui.Img(ul, null, Palette.Gold); _underline.enabled = false;
                    break;
                default:      // Gold: the frame re-rendered for this size
                    _normal = Skin.Sliced(h, Styles.Btn);
                    _hoverSp = Skin.Sliced(h, Styles.BtnHover);
                    break;
            }
            UIInputHandler input = b.gameObject.GetComponent<UIInputHandler>() ?? b.gameObject.AddComponent<UIInputHandler>();
            input.m_onPointerEnter += _ => _hover = true;
            input.m_onPointerExit += _ => _hover = false;
            // Each Init adds another pair of pointer handlers.
            Apply();   // show it now; LateUpdate keeps it current and covers interactable flips
        }

        // Hover ends when the button is hidden.
        private void OnDisable() { _hover = false; }

        private void LateUpdate()
        {
            // A component that appears without Add keeps Kind -1 and is initialised here as a Gold
            // button.
            if (!_ready) Init();
            if (_btn) Apply();
        }

        // States: 0 normal, 1 hover, 2 on (tab: not interactable), 3 inert (0.45 dim).
        private void Apply()
        {
            bool active = _btn.interactable;
            // For tabs, not interactable means chosen (2); for other kinds it means inert (3).
            // Example: an interactable button under the pointer gives 1.
            int s = Kind == Tab || Kind == TextTab ? (!active ? 2 : _hover ? 1 : 0) : (!active ? 3 : _hover ? 1 : 0);
            // Sprites and colours are written only when the state changes, not every frame.
            if (s == _state) return;
            _state = s;
            if (Kind == TextTab)
            {
                if (_underline) _underline.enabled = s == 2;
                if (_label) _label.color = s == 2 ? Palette.Gold : s == 1 ? Palette.Parchment : Palette.Ash;
                return;
            }
            if (Kind == Row)
            {
                if (_rowBg) { _rowBg.sprite = _rowHover; _rowBg.type = Image.Type.Sliced; _rowBg.enabled = s == 1; }
                return;
            }
            if (_img)
            {
                // Only tabs load _on; other kinds never reach state 2, so they never use it.
                _img.sprite = s == 2 ? _on : s == 1 ? _hoverSp : _normal;
                _img.type = Image.Type.Sliced;
                _img.color = s == 3 ? new Color(1f, 1f, 1f, 0.45f) : Color.white;
            }
            if (Kind == Tab)
            {
                if (_icon) _icon.color = s == 2 ? Palette.Gold : s == 1 ? Palette.Parchment : Palette.Brass;
                if (_label) _label.color = s == 2 ? Palette.Gold : s == 1 ? Palette.Parchment : Palette.Linen;
            }
        }
    }

    // Checkboxes: a toggle with its own Image gets the tab's sliced panel per state and its Background
    // hidden; otherwise the Background box and the Checkmark are skinned. Inert dims as the tab skin.
    public sealed class ToggleSkin : MonoBehaviour
    {
        private Toggle _tg;
        private Image _img, _box, _check;
        private Sprite _normal, _hover, _on;
        private bool _hovered, _ready;
        private int _state = -1;
        private static bool _adding;   // true while Add is creating the component

        /// <summary>
        /// seen collects the instance IDs of Images this skin takes over. Unlike ButtonSkin, Add
        /// initialises only once, so repeat calls neither re-skin nor record again.
        /// </summary>
        public static void Add(Toggle tg, Image img, System.Collections.Generic.HashSet<int> seen)
        {
            _adding = true;
            ToggleSkin s = tg.GetComponent<ToggleSkin>() ?? tg.gameObject.AddComponent<ToggleSkin>();
            _adding = false;
            if (!s._ready) s.Init(seen);
        }

        // Add() may run before Awake; Init is idempotent (same pattern as ButtonSkin).
        private void Awake() { if (!_ready && !_adding) Init(null); }

        private void Init(System.Collections.Generic.HashSet<int> seen)
        {
            _ready = true;
            Toggle tg = GetComponent<Toggle>();
            if (!tg) return;
            Image img = GetComponent<Image>();
            _tg = tg; _img = img;
            _state = -1;
            tg.transition = Selectable.Transition.None;
            RectTransform cr = tg.transform as RectTransform;
            Transform bg = tg.transform.Find("Background");
            if (img)
            {
                // Toggle panels are at least 24 tall; a rounded height of 18 becomes 24.
                int h = Mathf.Max(24, Mathf.RoundToInt(cr.sizeDelta.y));
                _normal = Skin.Sliced(h, Styles.TabBox);
                _hover = Skin.Sliced(h, Styles.TabBoxHover);
                // A toggle with a "Border" child shows a faint gold fill at 12% alpha with a clear
                // edge when on, instead of the tab's on panel.
                _on = tg.transform.Find("Border") ? Skin.Sliced(h, new BoxStyle(8f, Palette.Rgba(217, 183, 109, 0.12f), Palette.Clear))
                                                  : Skin.Sliced(h, Styles.TabBoxOn);
                if (bg)
                {
                    Image hidden = bg.GetComponent<Image>();
                    if (hidden && seen != null) seen.Add(hidden.GetInstanceID());
                    Transform ck0 = bg.Find("Checkmark");
                    Image ck0i = ck0 ? ck0.GetComponent<Image>() : null;
                    if (ck0i && seen != null) seen.Add(ck0i.GetInstanceID());
                    // The toggle's own panel shows the state, so its Background and Checkmark are
                    // switched off after being recorded in seen.
                    bg.gameObject.SetActive(false);
                }
            }
            else if (bg)
            {
                _box = bg.GetComponent<Image>();
                if (_box)
                {
                    if (seen != null) seen.Add(_box.GetInstanceID());
                    _box.sprite = Skin.Box(16, 16, Styles.Search);
                    _box.type = Image.Type.Simple;
                    _box.color = Color.white;
                }
                Transform ck = bg.Find("Checkmark");
                _check = ck ? ck.GetComponent<Image>() : null;
                if (_check)
                {
                    if (seen != null) seen.Add(_check.GetInstanceID());
                    _check.sprite = Icons.Get("check");
                    _check.color = Palette.Gold;
                    _check.preserveAspect = true;
                    (ck.GetComponent<RectTransform>()).sizeDelta = new Vector2(12f, 12f);
                    Outline ol = ck.GetComponent<Outline>();
                    if (ol) ol.enabled = false;
                }
            }
            UIInputHandler input = tg.gameObject.GetComponent<UIInputHandler>() ?? tg.gameObject.AddComponent<UIInputHandler>();
            input.m_onPointerEnter += _ => _hovered = true;
            input.m_onPointerExit += _ => _hovered = false;
            Apply();
        }

        private void OnDisable() { _hovered = false; }

        private void LateUpdate()
        {
            if (!_ready) Init(null);
            if (_tg) Apply();
        }

        // States: 0 normal, 1 hover, 2 on, +4 inert (0.45 dim, as the tab shield).
        private void Apply()
        {
            // The Background-box form has no own Image, so it is styled only once, in Init.
            if (!_img) return;
            // On takes priority over hover, and inert adds 4. Example: on and not interactable
            // gives 6; its low bits (2) pick _on, and 6 >= 4 dims it.
            int s = (_tg.isOn ? 2 : _hovered ? 1 : 0) + (_tg.interactable ? 0 : 4);
            if (s == _state) return;
            _state = s;
            _img.sprite = (s & 3) == 2 ? _on : (s & 3) == 1 ? _hover : _normal;
            _img.type = Image.Type.Sliced;
            _img.color = s >= 4 ? new Color(1f, 1f, 1f, 0.45f) : Color.white;
        }
    }
}
