/*
 * Builds a replacement barber panel over the game's PlayerCustomizaton panel and runs it every
 * frame. The panel is a card with two hair sliders, a look grid and two buttons, plus a separate
 * ValkyrCard. Drive keeps one view per barber instance in the static Current and calls Tick. Tick
 * fades the card in or out, hides the vanilla panel, sizes the card from the grid, and copies the
 * game's slider values into the custom sliders. Slider drags and button clicks are forwarded to
 * the game's own controls, so the game still applies the changes.
 */
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Theme;
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.Hud
{
    // Barber screen: hair tone + level sliders, live look grid, Valkyr card.
    public sealed class BarberView
    {
        /// <summary>
        /// Inner is the content width: 452 - 2*22 = 408.
        /// </summary>
        const float CardW = 452f, Pad = 22f, Inner = CardW - 2 * Pad;
        const float Margin = 48f, Edge = 110f, BtnH = 46f;

        public static BarberView Current;
        /// <summary>
        /// True only while a view exists and its last Tick chose to show it.
        /// </summary>
        public static bool Open => Current != null && Current._shown;
        /// <summary>
        /// Scratch buffer shared by both frame methods, so neither allocates per call.
        /// </summary>
        static readonly Vector3[] Corners = new Vector3[4];

        // Card footprint rect in screen pixels.
        public static Rect ScreenFrame()
        {
            if (Current == null || !Current._card) return Rect.zero;
            Current._card.GetWorldCorners(Corners);
            // An overlay canvas maps world to screen with a null camera; other modes use the
            // canvas camera. Corners 0 and 2 are opposite corners, and min/max orders them into a
            // valid rect.
            var cam = Current._canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : Current._canvas.worldCamera;
            Vector2 a = RectTransformUtility.WorldToScreenPoint(cam, Corners[0]);
            Vector2 b = RectTransformUtility.WorldToScreenPoint(cam, Corners[2]);
            return Rect.MinMaxRect(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y), Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y));
        }

        public static Rect ValkyrFrame()
        {
            // Returns Rect.zero unless the Valkyr card exists and is currently shown.
            if (Current == null || Current._valkyr == null || !Current._valkyr.Shown) return Rect.zero;
            Current._valkyr.Card.GetWorldCorners(Corners);
            var cam = Current._canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : Current._canvas.worldCamera;
            Vector2 a = RectTransformUtility.WorldToScreenPoint(cam, Corners[0]);
            Vector2 b = RectTransformUtility.WorldToScreenPoint(cam, Corners[2]);
            return Rect.MinMaxRect(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y), Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y));
        }

        readonly PlayerCustomizaton _pc;
        public LookGrid Look => _look;
        public RectTransform Root => _root;
        readonly RectTransform _root, _card, _host;
        readonly CanvasGroup _group;
        readonly TextMeshProUGUI _title, _lTone, _lLevel;
        readonly SliderBar _tone, _level;
        readonly GoldButton _apply, _cancel;
        readonly LookGrid _look;
        readonly float _gridTop;
        readonly ValkyrCard _valkyr;
        CanvasGroup _vanilla;
        readonly Canvas _canvas;
        bool _shown, _sync;
        /// <summary>
        /// The -1 sentinels make the first shown Tick place the grid and size the card.
        /// </summary>
        float _hostH = -1f, _cardH = -1f;

        public BarberView(PlayerCustomizaton pc)
        {
            _pc = pc;
            // The host is the vanilla panel's parent, so the custom root is its sibling and covers
            // the same area.
            _host = (RectTransform)pc.m_rootPanel.transform.parent;

            _root = Ui.Stretch(_host, "LanlaNia_Barber");
            // The root gets its own Canvas so Tick can override its sorting order. It starts
            // invisible and non-interactive.
            _canvas = _root.gameObject.AddComponent<Canvas>();
            _root.gameObject.AddComponent<GraphicRaycaster>();
            _group = _root.gameObject.AddComponent<CanvasGroup>();
            _group.alpha = 0f; _group.blocksRaycasts = false; _group.interactable = false;

            _card = Ui.Place(Ui.Node(_root, "card"), 0f, .5f, Margin, 0f, CardW, 600f);
            Ui.Panel(_card, Skin.Sliced(48, Styles.Glass78), Styles.Glass78);
            var t14 = TextStyle.Medium(15, Palette.Linen);
            // y grows downward from the card top. Trace: title 22, tone label 66, tone slider 90,
            // level label 124, level slider 148, then +40 gives _gridTop = 188.
            float y = Pad;

            _title = Ui.Text(Ui.TL(_card, "title", Pad, y, Inner, 30), TextStyle.Display(24, Palette.Gold),
                TextAlignmentOptions.Center);
            _title.textWrappingMode = TextWrappingModes.NoWrap; y += 44;

            _lTone = Ui.Text(Ui.TL(_card, "lTone", Pad, y, Inner, 20), t14, TextAlignmentOptions.Left); y += 24;
            _tone = new SliderBar(_card, "tone", Inner, 0f, 1f, v => Push(_pc.m_hairTone, v));
            _tone.Root.anchoredPosition = new Vector2(Pad, -y); y += 34;

            _lLevel = Ui.Text(Ui.TL(_card, "lLevel", Pad, y, Inner, 20), t14, TextAlignmentOptions.Left); y += 24;
            _level = new SliderBar(_card, "level", Inner, 0f, 1f, v => Push(_pc.m_hairLevel, v));
            _level.Root.anchoredPosition = new Vector2(Pad, -y);

            y += 40;   // preview starts right under the sliders
            _gridTop = y;   // grid top in card-local y (down positive)
            _look = new LookGrid(_card, Pad, Inner);   // built before buttons

            // Two buttons share Inner with a 12 gap: (408-12)/2 = 198 each. Cancel starts at x=22
            // and apply at 22+198+12 = 232.
            float w = (Inner - 12) / 2;
            _cancel = new GoldButton(_card, "cancel", w, () => Press(_pc.m_cancel), 46, dark: true, textStyle: TextStyles.BtnDarkText);
            _apply = new GoldButton(_card, "apply", w, () => Press(_pc.m_apply));
            Ui.Place(_cancel.Root, 0f, 0f, Pad, Pad, w, BtnH);
            Ui.Place(_apply.Root, 0f, 0f, Pad + w + 12, Pad, w, BtnH);

            _valkyr = new ValkyrCard(_root, Edge);

            _root.SetAsLastSibling();
        }

        /// <summary>
        /// Fires the game button only when a player could click it: it exists, is active in the
        /// hierarchy and is interactable.
        /// </summary>
        static void Press(Button b) { if (b && b.gameObject.activeInHierarchy && b.interactable) b.onClick.Invoke(); }

        /// <summary>
        /// Maps the 0..1 bar value into the game slider's range; for example 0.25 on 0..2 gives
        /// 0.5. Nothing is written while _sync is set.
        /// </summary>
        void Push(Slider s, float v) { if (s && !_sync) s.value = Mathf.Lerp(s.minValue, s.maxValue, v); }

        // ---------------- per-frame ----------------
        public static void Drive(PlayerCustomizaton pc)
        {
            if (pc != PlayerCustomizaton.m_barberInstance || !pc.m_rootPanel) return;
            // Rebuilds when there is no view, the barber instance changed, or the root was
            // destroyed. The old grid is disposed first.
            if (Current == null || Current._pc != pc || !Current._root)
            {
                if (!Plugin.Styled || !pc.m_rootPanel.transform.parent) return;
                Current?._look.Dispose();
                Current = new BarberView(pc);
            }
            Current.Tick();
        }

        /// <summary>
        /// Stays hidden while a gamepad is active.
        /// </summary>
        bool Wanted() => Plugin.Styled && _pc.m_rootPanel.activeInHierarchy
                         && Player.m_localPlayer && (ZInput.instance == null || !ZInput.IsGamepadActive());

        void Tick()
        {
            bool show = Wanted();
            // Runs only on the hidden-to-shown change. It finds or adds the vanilla CanvasGroup,
            // raises sorting, and refreshes the labels each time the panel opens.
            if (show && !_shown)
            {
                if (!_vanilla) _vanilla = _pc.m_rootPanel.GetComponent<CanvasGroup>() ?? _pc.m_rootPanel.AddComponent<CanvasGroup>();
                _root.SetAsLastSibling();
                _canvas.overrideSorting = true; _canvas.sortingOrder = 28990;
                _look.Show();
                _title.text = Loc.NcHair.ToUpperInvariant();
                _lTone.text = Loc.NcTone; _lLevel.text = Loc.NcLevel;
                _cancel.SetLabel(MainMenuView.LabelOf(_pc.m_cancel)); _apply.SetLabel(MainMenuView.LabelOf(_pc.m_apply));
            }
            _shown = show;

            float dt = Time.unscaledDeltaTime;
            float ta = show ? 1f : 0f;
            // Fades in at 6 alpha per second, about 1/6 s in total. Fading out is instant.
            if (_group.alpha != ta) _group.alpha = ta <= 0f ? 0f : Mathf.MoveTowards(_group.alpha, ta, dt * 6f);
            if (_group.blocksRaycasts != show) { _group.blocksRaycasts = show; _group.interactable = show; }
            // While shown, the vanilla panel is invisible and lets clicks through. Both are
            // restored when hidden.
            if (_vanilla)
            {
                float v = show ? 0f : 1f;
                if (_vanilla.alpha != v) _vanilla.alpha = v;
                if (_vanilla.blocksRaycasts == show) _vanilla.blocksRaycasts = !show;
            }
            if (!show) { _look.Hidden(); _valkyr.Hide(); return; }

            // Metrics: sliders/buttons at the top + look grid below.
            float hostH = _host.rect.height;
            // Grid height = hairY - 188 - 44 - 46 - 14. With a host 1080 high: hairY 860, height
            // 568. It is recomputed only when the host height changes.
            float hairY = hostH - 220f;
            if (hostH != _hostH)
            {
                _hostH = hostH;
                _look.Place(_gridTop, hairY - _gridTop - 44 - BtnH - 14);
            }

            var pl = Player.m_localPlayer;
            var prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab("Player") : null;
            _valkyr.Tick(_pc, true);
            // The grid receives a position 500 units above the local player.
            _look.Tick(_pc, pl, prefab, pl.transform.position + Vector3.up * 500f, Utils.GetMainCamera(), dt);

            // Card height = grid bottom + 14 gap + button height + padding. If Bottom is not
            // positive, the fallback is 188+176+14+46+22 = 446.
            float packedH = (_look.Bottom > 0f ? _look.Bottom : (_gridTop + 80 + 96)) + 14 + BtnH + Pad;
            if (packedH != _cardH) { _cardH = packedH; _card.sizeDelta = new Vector2(CardW, packedH); }

            // Slider sync without pushing back to the game.
            _sync = true;
            // With _sync set, any change callback raised by Set reaches Push and is dropped, so
            // the game values are not written back.
            if (_pc.m_hairTone) _tone.Set(NewCharView.Norm(_pc.m_hairTone));
            if (_pc.m_hairLevel) _level.Set(NewCharView.Norm(_pc.m_hairLevel));
            _sync = false;
        }

        /// <summary>
        /// Disposes the grid; the next Drive builds a fresh view.
        /// </summary>
        public static void Reset() { Current?._look.Dispose(); Current = null; }
    }
}
