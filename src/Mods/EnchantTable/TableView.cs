/*
 * Replaces the enchanting table window with one of its own, while the original components keep
 * doing the work. Attach adds the component and builds the window. Update then runs Tick each
 * frame, which shows the new window only while the original root is active, the settings allow it
 * and no gamepad is in use, and meanwhile hides the original panel through a canvas group. Tab
 * state flows one way: rail clicks go to the original TabHandler, and Tick reads the handler's
 * active tab back to choose the page, redirect away from locked tabs and move the highlight. If
 * building or ticking throws, the original window is brought back.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Hud;
using LanlaNia.Theme;

namespace LanlaNia.Mods.EnchantTable
{
    // EpicLoot's enchanting table window, redrawn: a rail of tabs that mirrors
    // the original tab handler, one page per tab and a close button. The
    // original panel stays underneath, hidden, and keeps doing the work.
    internal sealed class TableView : MonoBehaviour
    {
        /// <summary>
        /// Fixed design size. The close button sits at WinW − 56, and HudRoot.Scale scales the
        /// whole window.
        /// </summary>
        public const float WinW = 1320, WinH = 800;

        // The one instance attached to the table window.
        public static TableView Current;

        // Our window is showing.
        public static bool Active => (bool)Current && Current._on;

        // The original window is showing with nothing of ours on it.
        public static bool Native => (bool)Current && (bool)Current._origRoot && Current._origRoot.activeSelf && !Current._on;
        /// <summary>
        /// The original table UI this view is attached to and reads from.
        /// </summary>
        private MonoBehaviour _ui;
        private TabHandler _tabs;
        /// <summary>
        /// While active, OnTab ignores rail clicks.
        /// </summary>
        private GameObject _tabScrim;
        /// <summary>
        /// _root covers the UI and carries the fading group, _win is the scaled panel, _host holds
        /// the pages, and _hl is the rail highlight.
        /// </summary>
        private RectTransform _root, _win, _host, _hl;
        private CanvasGroup _group, _origGroup;
        private readonly List<RailTab> _rail = new List<RailTab>(8);
        private readonly List<PageView> _pages = new List<PageView>(8);
        /// <summary>
        /// The page still fading out after a switch, ticked until its fade ends.
        /// </summary>
        private PageView _leaving;
        /// <summary>
        /// _active is the mirrored page index, with -1 for none. _skip is the locked tab last
        /// redirected away from, so that tab is not redirected again.
        /// </summary>
        private int _active = -1, _skip = -1;
        private bool _on;
        /// <summary>
        /// Grow-in progress, from 0 to 1.
        /// </summary>
        private float _anim;
        /// <summary>
        /// _hlY is the highlight's current offset down the rail, and _hlTo is its target.
        /// </summary>
        private float _hlY, _hlTo;
        private bool _hlInit;
        /// <summary>
        /// The last applied HUD scale. It is -1 during the grow-in to force a write once the
        /// grow-in ends.
        /// </summary>
        private float _scale;
        private bool _built;
        private GameObject _origRoot;
        private TextMeshProUGUI _cap;
        /// <summary>
        /// Once set by an exception in Tick, it stops Update for good.
        /// </summary>
        private bool _failed;
        private bool _closeHover;
        private RectTransform _closeRt;

        public static void Attach(MonoBehaviour ui)
        {
            // Returns early when the required types are unresolved or the view is already
            // attached, so repeated calls add nothing.
            if (El.Table == null || El.Element == null || El.Panel == null) return;
            if (ui.GetComponent<TableView>()) return;
            var v = ui.gameObject.AddComponent<TableView>();
            // Current is set before Build and cleared again if Build throws.
            Current = v;
            v._ui = ui;
            try
            {
                v.Build();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("TalmeVik UI: the enchanting table window could not be built, the original one stays: " + ex);
                // Removing the partial root and the component leaves the original window as it
                // was.
                if (v._root) Destroy(v._root.gameObject);
                Destroy(v);
                Current = null;
            }
        }

        private void Build()
        {
            _tabs = El.Get<TabHandler>(_ui, "TabHandler");
            _tabScrim = El.Get<GameObject>(_ui, "TabScrim");
            _origRoot = El.Get<GameObject>(_ui, "Root");

            _root = Ui.Stretch(_ui.transform, "LanlaNia_Table");
            _group = _root.gameObject.AddComponent<CanvasGroup>();
            // Invisible and click-through until Tick turns it on.
            _group.alpha = 0;
            _group.blocksRaycasts = false;

            // A panel of our own, centred over the original.
            _win = Ui.Center(_root, "win", 0, 0, WinW, WinH);
            Ui.Panel(_win, Skin.Sliced(64, Styles.Panel), Styles.Panel);
            Ui.Img(Ui.Stretch(_win, "inner", -5f), Skin.Sliced(48, Styles.PanelInner), Color.white).type = Image.Type.Sliced;

            // Modal, so a click on the window does not reach whatever is under it.
            Ui.Img(_win, null, Palette.Clear).raycastTarget = true;

            // The rail must exist first, because each page takes its label from the rail tab at
            // the same index.
            BuildRail();
            // The rail spans x 20–236, so the content starts at 252 with a 16 gap. 24 + 752 = 776
            // leaves 24 at the bottom of the 800 window.
            _host = Ui.TL(_win, "content", 252, 24, 1048, 752);
            for (int i = 0; i < _tabs.m_tabs.Count; i++)
            {
                var pg = _tabs.m_tabs[i].m_page;
                string label = _rail[i].Label.text;
                _pages.Add(new PageView(
                    _host,
                    pg ? pg.name : "Upgrade",
                    pg,
                    label
                ));
            }
            BuildClose();

            // Stays inactive until Tick shows it. _built lets Update run only after building has
            // finished.
            _root.gameObject.SetActive(false);
            _built = true;
        }

        private void BuildRail()
        {
            var rail = Ui.TL(_win, "rail", 20, 24, 216, 752);
            Kit.Plate(rail, Kit.RailBox, 48);
            _cap = Kit.Label(rail, "cap", Kit.Cap, 22, 16, 180, 22, TextAlignmentOptions.MidlineLeft);
            _cap.fontStyle = FontStyles.UpperCase;
            _cap.text = Loc.TableName;
            Ui.Img(Ui.TL(rail, "rule", 20, 44, 176, 1),
                Skin.HGradient(0x80, Palette.Brass75, Palette.Clear)).raycastTarget = false;

            // The pill starts level with the first tab at y 60, and SetPage moves it 70 per tab.
            _hl = Ui.TL(rail, "hl", 10, 60, 196, 62);
            var pill = Ui.Img(_hl, Skin.Sliced(48, Kit.PillOn, 0));
            pill.type = Image.Type.Sliced;
            pill.raycastTarget = false;
            Ui.Img(Ui.TL(_hl, "bar", 0, 16, 3f, 30), null, Palette.Gold)
              .raycastTarget = false;

            for (int i = 0; i < _tabs.m_tabs.Count; i++)
            {
                // A per-iteration copy for the closure, since the loop variable i is shared across
                // iterations.
                int idx = i;
                var t = new RailTab(rail, _tabs.m_tabs[i].m_button, () => OnTab(idx));
                // Tabs step 70 down from y 60, so tab 2 sits at 200, the same offset SetPage gives
                // the highlight.
                t.Root.anchoredPosition = new Vector2(10, -(60 + i * 70));
                t.Sync();
                _rail.Add(t);
            }

            var knot = Ui.Img(Ui.TL(rail, "orn", 68, 652, 80, 80), Icons.Get("knot"), Palette.Rgba(214, 178, 110, 0.12f));
            knot.preserveAspect = true;
            knot.raycastTarget = false;
        }

        private void BuildClose()
        {
            // A close button of our own; it calls the table's static Hide.
            var r = Ui.TL(_win, "close", WinW - 56, 24, 32, 32);
            var off = Skin.Circle(32, new BoxStyle(16, new Color(0, 0, 0, 0.4f), Palette.Rgba(214, 178, 110, 0.4f), 1));
            var on = Skin.Circle(32, new BoxStyle(16, Palette.Rgba(217, 183, 109, 0.28f), Palette.Rgba(230, 199, 124, 0.95f), 1.5f));
            var bg = Ui.Img(r, off);
            bg.raycastTarget = true;
            var ic = Ui.Img(Ui.TL(r, "x", 9, 9, 14, 14), Icons.Get("x"), Palette.Brass);
            ic.preserveAspect = true;
            ic.raycastTarget = false;

            var h = r.gameObject.AddComponent<UIInputHandler>();
            // Sprite and tint swap at once on hover, while Tick animates the scale from
            // _closeHover.
            h.m_onPointerEnter = _ => { _closeHover = true; bg.sprite = on; ic.color = Palette.Parchment; };
            h.m_onPointerExit = _ => { _closeHover = false; bg.sprite = off; ic.color = Palette.Brass; };
            // The method is looked up by reflection and invoked with no target and no arguments;
            // if it is not found, the null-conditional call does nothing.
            h.m_onLeftClick = _ => { Click.Play(); El.Table.GetMethod("Hide")?.Invoke(null, null); };
            _closeRt = r;
        }

        // A click on one of our rail tabs goes to the original tab handler.
        private void OnTab(int i)
        {
            // Out-of-range and locked tabs are ignored.
            if (i < 0 || i >= _rail.Count || _rail[i].Locked) return;
            if (_tabScrim && _tabScrim.activeSelf) return;   // the original tabs are blocked
            // Only the tab handler is told. Tick then reads its new active tab and switches the
            // page.
            El.Clicked(() => _tabs.SetActiveTab(i, false, true));
        }

        private void SetPage(int i)
        {
            // A switch fades only when a valid page was already active, so the first page after
            // opening appears at once.
            bool ani = _active >= 0 && _active < _pages.Count;
            if (ani)
            {
                _leaving?.Close(false);     // finish any fade already under way
                _leaving = _pages[_active];
                _leaving.Close(true);
            }
            _active = i;
            // An index with no page, such as -1, opens nothing but still becomes _active.
            if (i >= 0 && i < _pages.Count) _pages[i].Open(ani);

            _hlTo = 60 + i * 70;   // the highlight glides instead of jumping
            // On the first page after opening, the highlight jumps straight to its tab.
            if (!_hlInit) { _hlInit = true; _hlY = _hlTo; }
        }

        public static Transform UiRoot => Current ? Current._ui.transform : null;

        // Hides or shows the original panel under ours, through a canvas group on it.
        void Hide(bool on)
        {
            // The canvas group on the original Panel child is found or added once, then cached.
            // Without a Panel child, nothing is hidden.
            if (!_origGroup)
            {
                var t = _ui.transform.Find("Panel");
                if (!t) return;
                _origGroup = t.GetComponent<CanvasGroup>() ?? t.gameObject.AddComponent<CanvasGroup>();
            }
            // Alpha 0 with raycasts off hides the original while it keeps running underneath.
            _origGroup.alpha = on ? 0 : 1;
            _origGroup.blocksRaycasts = !on;
        }

        private void Update()
        {
            if (!_built || _failed) return;
            try { Tick(); }
            catch (Exception ex)
            {
                // Never take the original window away with us.
                _failed = true;
                Plugin.Log.LogWarning("TalmeVik UI: the enchanting table window stopped, the original one is back: " + ex);
                // The original panel is restored and ours is hidden, and _failed keeps Update from
                // trying again.
                Hide(false);
                if (_root) _root.gameObject.SetActive(false);
                _on = false;
            }
        }

        private void Tick()
        {
            // Clamped to 0.05 s so a long frame does not jump the animations.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.05f);

            // Ours shows while the original is open, the override is on and no
            // gamepad is in use.
            bool on = _origRoot && _origRoot.activeSelf && Plugin.Active && Plugin.OverrideEpicTable.Value
                && !ZInput.IsGamepadActive();
            if (on) Tooltip.Attach(_ui.transform);
            // Work here happens only on a change of state.
            if (on != _on)
            {
                _on = on;
                Hide(on);
                if (on)
                {
                    _anim = 0;
                    _root.gameObject.SetActive(true);
                    // Pages close without fading, so nothing is left over from the last opening.
                    _active = -1;   // pick the page up afresh
                    for (int k = 0; k < _pages.Count; k++) _pages[k].Close(false);
                    // Makes the highlight jump to the tab instead of gliding from its old place.
                    _hlInit = false;
                }
            }

            if (!_on)
            {
                if (_group.alpha > 0)
                {
                    // Fades out at 8 per second, about 0.125 s from full, then deactivates the
                    // root.
                    _group.alpha = Mathf.MoveTowards(_group.alpha, 0, dt * 8);
                    if (_group.alpha <= 0) _root.gameObject.SetActive(false);
                }
                // Click-through while off or fading out.
                _group.blocksRaycasts = false;
                return;
            }
            _group.blocksRaycasts = true;

            if (_anim < 1)   // the window grows in
            {
                // Grows in over 0.2 s with a cubic ease-out. At _anim 0.5, e = 1 − 0.125 = 0.875
                // and the scale is 0.99375 × HudRoot.Scale, having started at 0.95.
                _anim = Mathf.MoveTowards(_anim, 1, dt * 5);
                float e = 1 - (1 - _anim) * (1 - _anim) * (1 - _anim);
                _group.alpha = e;
                float s = HudRoot.Scale * (0.95f + 0.05f * e);
                _win.localScale = new Vector3(s, s, 1);
                _scale = -1;
            }
            else
            {
                float s = HudRoot.Scale;
                // After the grow-in, the scale is rewritten only when HudRoot.Scale changes.
                if (s != _scale) { _scale = s; _win.localScale = new Vector3(s, s, 1); }
            }

            // The original tabs decide which page is under them, and we mirror
            // that decision. A locked tab is passed over rather than shown.
            int ai = _tabs.GetActiveTab();
            if (ai != _active)
            {
                // A locked tab is redirected only once. If no unlocked visible tab exists, or the
                // same locked tab comes back, its page is shown.
                if (ai >= 0 && ai < _rail.Count && _rail[ai].Locked && _skip != ai)
                {
                    // Passed over once, for the first visible tab that is not locked.
                    _skip = ai;
                    for (int k = 0; k < _rail.Count; k++)
                        if (!_rail[k].Locked && _rail[k].Source && _rail[k].Source.gameObject.activeSelf)
                        {
                            _tabs.SetActiveTab(k, false, true);
                            break;
                        }
                    // Read back, since the handler decides what SetActiveTab actually selects.
                    ai = _tabs.GetActiveTab();
                }
                if (ai != _active) SetPage(ai);
            }

            for (int i = 0; i < _rail.Count; i++)
            {
                var t = _rail[i];
                // Rail tabs appear and hide with the original tab buttons.
                bool src = t.Source && t.Source.gameObject.activeSelf;
                if (src != t.Shown) { t.Shown = src; t.Root.gameObject.SetActive(src); }
                t.Sync();

                // The targets are 1 for the active tab and 1 while hovered.
                float a = i == _active ? 1 : 0, b = t.Hovered ? 1 : 0;
                // Restyled only while it is still easing or its lock changed.
                if (a != t.On || b != t.Hover || t.WasLocked != t.Locked)
                {
                    t.WasLocked = t.Locked;
                    t.On = Kit.Ease(t.On, a, 14, dt);
                    t.Hover = Kit.Ease(t.Hover, b, 16, dt);
                    // The label blends linen to parchment by hover, then toward gold by selection.
                    // A locked tab overrides both with a fixed grey.
                    var c = Color.Lerp(Color.Lerp(Palette.Linen, Palette.Parchment, t.Hover), Palette.Gold, t.On);
                    var ic = Color.Lerp(Palette.Brass, Palette.Gold, Mathf.Max(t.On, t.Hover));
                    if (t.Locked) { c = new Color(0.5f, 0.47f, 0.43f, 0.5f); ic = new Color(0.5f, 0.47f, 0.43f, 0.45f); }
                    t.Label.color = c;
                    t.Icon.color = ic;
                    t.Disc.color = t.Locked ? new Color(1, 1, 1, 0.4f) : Color.white;
                    // Hovering grows an unlocked tab by up to 1.5%.
                    t.Root.localScale = Vector3.one * (t.Locked ? 1 : 1 + 0.015f * t.Hover);
                }
            }

            if (_closeRt)
            {
                float cs = _closeHover ? 1.1f : 1f;
                var cp = _closeRt.localScale;
                // Exponential smoothing: with dt 0.016, each frame closes 1 − e^−0.32 ≈ 27% of the
                // gap. Within 0.002 it snaps to the target so the writes stop.
                float cn = Mathf.Lerp(cp.x, cs, 1 - Mathf.Exp(-dt * 20));
                if (Mathf.Abs(cn - cs) < 0.002f) cn = cs;
                if (_closeRt.localScale.x != cn) _closeRt.localScale = new Vector3(cn, cn, 1);
            }

            // Eases toward the target. When the offset is already there, as after a jump, the else
            // branch still writes the position.
            if (_hlY != _hlTo)
            {
                _hlY = Kit.Ease(_hlY, _hlTo, 16, dt);
                _hl.anchoredPosition = new Vector2(10, -_hlY);
            }
            else if (_hl.anchoredPosition.y != -_hlTo) _hl.anchoredPosition = new Vector2(10, -_hlTo);

            if (_leaving != null)
            {
                // Ticked until its fade ends, then dropped.
                _leaving.TickClose(dt);
                if (!_leaving.Fading) _leaving = null;
            }
            // Only the active page runs its tick, and it gets this view as owner.
            if (_active >= 0 && _active < _pages.Count) _pages[_active].Tick(dt, this);
        }
    }
}
