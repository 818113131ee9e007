using System;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Mods;
using LanlaNia.Patches;
using LanlaNia.Theme;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using ItemData = ItemDrop.ItemData;
using Shadow = LanlaNia.Theme.Shadow;

namespace LanlaNia.Inv
{
    /// <summary>
    /// The small menu that opens above an inventory cell, with the two items that share it.
    ///
    /// Left-click on a card starts dragging that item, right-click unequips it. The menu closes
    /// as soon as the pointer has been away from it for a moment, or either item leaves the
    /// inventory. It never restores or remembers anything; it only shows what the game already has.
    /// </summary>
    public static class BeltFan
    {
        const float Card = 56f;
        const float Gap = 10f;
        const float Pad = 10f;
        // How far above the quiver the pair rests.
        const float Lift = 8f;
        const float OpenTime = 0.22f, CloseTime = 0.14f;
        const float Stagger = 0.04f;
        // How long the pointer may be away from both cards and the quiver before the pair goes –
        // long enough to cross the air between, short enough that moving off it feels final.
        const float Grace = 0.12f;
        const float PanelW = 142f, PanelH = 76f;

        static readonly BoxStyle CardBox = new BoxStyle(8f, Palette.Rgba(0x34, 0x2A, 0x21, 1f), Palette.Rgba(0x1A, 0x14, 0x10, 1f), Palette.Brass, 1f);
        static readonly BoxStyle CardHover = new BoxStyle(8f, Palette.Rgba(0x3E, 0x32, 0x26, 1f), Palette.Rgba(0x1E, 0x17, 0x12, 1f), Palette.Gold, 1f).With(Shadow.Glow(6f, Palette.Rgba(0xE6, 0xC7, 0x7C, 0.25f)));

        static RectTransform _root;
        static readonly RectTransform[] Cards = new RectTransform[2];
        static readonly Image[] Frames = new Image[2];
        static readonly Image[] IconImgs = new Image[2];
        static readonly float[] Hover = new float[2];
        static Sprite _frame, _frameHover;
        static readonly ItemData[] Items = new ItemData[2];

        static RectTransform _cell;
        static CanvasGroup _cellGroup;
        static readonly Vector2[] From = new Vector2[2], To = new Vector2[2];
        static bool _open;
        static float _t;
        static float _away;
        static float _fromScale;
        static int _hovered = -1;

        public static bool Shown { get { return _root && _root.gameObject.activeSelf; } }
        public static float Progress { get { return _t; } }
        public static RectTransform CardAt(int i) { return Cards[i]; }
        public static float Spread { get { return (Cards[0] && Cards[1]) ? Cards[1].localPosition.x - Cards[0].localPosition.x : 0f; } }
        public static bool Pin;

        // The quiver's translucent panel: dark, edge-lit like the hint.
        static readonly BoxStyle PanelBox = new BoxStyle(10f, Palette.Rgba(0x1F, 0x19, 0x15, 1f), Palette.Rgba(0x13, 0x0F, 0x0C, 1f), Palette.BrassLine40, 1f)
            .With(Shadow.Drop(0f, 10f, 26f, Palette.Black60));

        static void Build(Transform parent)
        {
            _root = Ui.Node(parent, "LanlaNia_BeltFan");
            _root.sizeDelta = Vector2.zero;

            // The connector: between the cell's top edge and the panel's bottom edge.
            _bridge = Ui.Node(_root, "bridge");
            _bridge.pivot = new Vector2(0.5f, 0f);
            Ui.Img(_bridge, null, Palette.Clear).raycastTarget = true;

            // The panel itself: a dark translucent menu, so the quiver reads as something solid
            // sitting above the real inventory rather than numbers floating in it. The cards sit
            // on top of it – they are the bigger, lifted item.
            _panel = Ui.Node(_root, "panel");
            _panel.pivot = new Vector2(0.5f, 0f);
            _panel.sizeDelta = new Vector2(2 * Card + Gap + 2 * Pad, Card + 2 * Pad);
            _panelGroup = _panel.gameObject.AddComponent<CanvasGroup>();
            _panelGroup.blocksRaycasts = true;
            Ui.Skinned(_panel, Skin.Sliced(76, PanelBox, -1), PanelBox.Pad, true);
            Ui.Img(_panel, null, Palette.Clear).raycastTarget = true;

            _frame = Skin.Box(56, 56, CardBox, CardHover.Pad);
            _frameHover = Skin.Box(56, 56, CardHover, CardHover.Pad);

            // Built from the second card down so the first card is drawn last and sits on top.
            for (int s = 1; s >= 0; s--)
            {
                int slot = s;
                RectTransform c = Ui.Node(_root, "card" + s);
                c.sizeDelta = new Vector2(Card, Card);
                Frames[s] = Ui.Skinned(c, _frame, CardHover.Pad, false);

                Ui.Img(c, null, Palette.Clear).raycastTarget = true;
                IconImgs[s] = Ui.Icon(c, "i", null, Color.white, 0.5f, 0.5f, 0f, 0f, 36f);
                IconImgs[s].preserveAspect = true;

                UIInputHandler h = c.gameObject.AddComponent<UIInputHandler>();
                h.m_onPointerEnter = _ => { _hovered = slot; Tooltip.Show(Cards[slot], () => Items[slot] == null ? null : Tips.ForItem(Items[slot], 1, false, 0), false); };
                h.m_onPointerExit = _ => { if (_hovered == slot) _hovered = -1; Tooltip.Exit(Cards[slot]); };
                // Left-click starts dragging that item.
                h.m_onLeftClick = _ => Drag(slot);
                // Right-click unequips that weapon.
                h.m_onRightClick = _ => Unequip(slot);

                Cards[s] = c;
            }
            _root.gameObject.SetActive(false);
        }

        public static void Enter(RectTransform cell, ItemData main, ItemData second)
        {
            if (!Plugin.Active || !cell || main == null || second == null) return;
            InventoryGui inv = InventoryGui.instance;
            if (!inv) return;
            if (_root == null) Build(inv.transform);
            _away = 0f;

            // Re-entering the same cell with the same pair only resets the away timer, so hovering
            // does not restart the animation.
            if (_open && _cell == cell && Items[0] == main && Items[1] == second) return;
            // Moving to another cell restores the old cell's opacity before the new one is taken
            // over.
            if (_cell != cell) CellAlpha(1f);

            _cell = cell;
            // A CanvasGroup is added once if the cell has none, so its alpha can dim while the
            // pair is open.
            _cellGroup = cell.GetComponent<CanvasGroup>() ?? cell.gameObject.AddComponent<CanvasGroup>();
            Items[0] = main;
            Items[1] = second;
            IconImgs[0].sprite = main.GetIcon();
            IconImgs[1].sprite = second.GetIcon();

            RectTransform parent = (RectTransform)_root.parent;
            // Scale is matched to the cell relative to the parent, guarded against a zero parent
            // scale.
            float scale = cell.lossyScale.x / Mathf.Max(parent.lossyScale.x, 1e-5f);
            float sz = cell.rect.width;
            float spread = Mathf.Round(sz * 0.17f);
            // The bridge rises from the cell's top edge to the panel's bottom edge. The cards'
            // resting lift is derived from the panel's height, so the two stay adjacent by
            // construction rather than by two numbers that could drift.
            float panelY = sz * 0.5f + 8f;
            // Card centres sit half a card plus the padding above the panel's base, so the cards
            // always land inside the panel.
            float lift = panelY + Pad + Card * 0.5f;

            _root.localPosition = parent.InverseTransformPoint(cell.TransformPoint(cell.rect.center));
            _root.localScale = new Vector3(scale, scale, 1f);
            // Above the cell and the rest of the inventory.
            _root.SetAsLastSibling();

            // Both animate out of its own cell, the second with a brief delay – 44% of the cell
            // size out, the real card size back.
            From[0] = new Vector2(-spread, spread);
            From[1] = new Vector2(spread, -spread);
            To[0] = new Vector2(-Gap * 0.5f - Card * 0.5f, lift);
            To[1] = new Vector2(Gap * 0.5f + Card * 0.5f, lift);

            // The panel behind them, and the bridge to the cell beneath both.
            _panelY = panelY;
            _bridge.localPosition = new Vector3(0f, sz * 0.5f - 2f, 0f);
            _bridge.sizeDelta = new Vector2(_panel.sizeDelta.x, 12f);
            // The cards start at 44% of the cell size relative to their 36-unit icon: a 64-wide
            // cell gives about 0.78.
            _fromScale = sz * 0.44f / 36f;

            // Only a fully closed pair snaps to its start pose; reopening mid-close continues from
            // where it is.
            if (!_open && _t <= 0f) { Hover[0] = Hover[1] = 0f; Apply(0f); }
            _open = true;
            _root.gameObject.SetActive(true);
        }

        public static void Close(bool instant)
        {
            _open = false;
            if (_hovered >= 0 && Cards[_hovered]) Tooltip.Exit(Cards[_hovered]);
            _hovered = -1;

            // A non-instant close only clears the open flag; Tick then animates out and hides at
            // zero.
            if (!instant || _root == null) return;
            _t = 0f;
            CellAlpha(1f);
            _root.gameObject.SetActive(false);
        }

        static RectTransform _panel, _bridge;
        static CanvasGroup _panelGroup;
        static float _panelY;
        static Canvas _canvas;

        static void Drag(int i)
        {
            if (!Plugin.Active || Items[i] == null) return;
            ItemData item = Items[i];
            // Closing comes first so the pair is gone before the drag or unequip acts; the item is
            // kept aside because closing does not clear it.
            Close(true);
            InventoryGuiPatches.BeginDrag(item);
        }

        static void Unequip(int i)
        {
            Player p = Player.m_localPlayer;
            if (!Plugin.Active || !p || Items[i] == null) return;
            ItemData item = Items[i];
            Close(true);
            Click.Play();
            InventoryGuiPatches.TakeOff(p, item);
        }

        static void CellAlpha(float a)
        {
            if (_cellGroup && _cellGroup.alpha != a) _cellGroup.alpha = a;
        }

        /// <summary>
        /// The panel plus the cell counts as its own hover area – the pointer crossing from the
        /// quiver up to a card must not close the very thing it was heading for.
        /// </summary>
        static bool Inside(RectTransform rt, Vector2 pos, Camera cam)
        {
            return rt && RectTransformUtility.RectangleContainsScreenPoint(rt, pos, cam);
        }

        static bool Over()
        {
            if (_canvas == null) _canvas = _root.GetComponentInParent<Canvas>();
            // An overlay canvas needs a null camera for the hit test; other modes use the canvas
            // camera.
            Camera cam = _canvas == null || _canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : _canvas.worldCamera;
            Vector3 ptr = ZInput.pointerPosition;
            return Inside(_cell, ptr, cam) || Inside(_panel, ptr, cam) || Inside(_bridge, ptr, cam);
        }

        static float Out(float x) { return 1f - (1f - x) * (1f - x) * (1f - x); }

        static void Apply(float t)
        {
            // Opening eases out cubically, closing eases in quadratically from the same progress.
            float p = _open ? Out(t) : t * t;

            // The panel eases up out of the quiver and settles – the scale-and-ease language the
            // store and the notifications use, never a hard snap.
            _panelGroup.alpha = p;
            _panel.localScale = new Vector3(Mathf.Lerp(0.9f, 1f, p), Mathf.Lerp(0.8f, 1f, p), 1f);
            _panel.localPosition = new Vector3(0f, _panelY - 6f * (1f - p), 0f);

            for (int s = 0; s < 2; s++)
            {
                // While opening, the second card starts 0.04 s after the first and each takes 0.18
                // s of the 0.22 s open.
                float lt = _open ? Mathf.Clamp01((t * OpenTime - s * Stagger) / 0.18f) : t;
                float e = _open ? Out(lt) : lt * lt;
                float size = Mathf.Lerp(_fromScale, 1f, e) * (1f + 0.06f * Hover[s]);

                RectTransform c = Cards[s];
                // Unclamped so an easing past one would overshoot rather than stop.
                c.localPosition = (Vector2.LerpUnclamped(From[s], To[s], e) + new Vector2(0f, 3f * Hover[s]));
                c.localScale = new Vector3(size, size, 1f);
            }
            // The cell dims to 30% at full open and returns to full as the pair closes.
            CellAlpha(1f - 0.7f * p);
        }

        public static void Tick(bool inventoryOpen)
        {
            if (_root == null || !_root.gameObject.activeSelf) return;
            if (!inventoryOpen || !Plugin.Active) { Close(true); return; }

            // The step is capped at a thirtieth of a second so a hitch does not skip the
            // animation.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 1f / 30f);

            if (_open)
            {
                Player p = Player.m_localPlayer;
                // The pair closes as soon as either item leaves the player's inventory.
                bool alive = p && Items[0] != null && Items[1] != null && p.GetInventory().ContainsItem(Items[0]) && p.GetInventory().ContainsItem(Items[1]);
                // Away from the pair for a heartbeat closes it; over a card or the panel it stays –
                // and stays for as long as over it, with no timer running.
                _away = Pin || _hovered >= 0 || Over() ? 0f : _away + dt;
                if (!alive || _away > Grace) Close(false);
            }

            float target = _open ? 1f : 0f;
            if (_t != target) _t = Mathf.MoveTowards(_t, target, dt / (_open ? OpenTime : CloseTime));
            // Hover eases much faster than the open/close, so pointing lands immediately.
            for (int s = 0; s < 2; s++)
            {
                float h = _open && _hovered == s ? 1f : 0f;
                // Hover moves at ten units a second, a tenth of a second end to end.
                if (Hover[s] != h) Hover[s] = Mathf.MoveTowards(Hover[s], h, dt * 10f);
                Sprite want = Hover[s] > 0.5f ? _frameHover : _frame;
                if (Frames[s].sprite != want) Frames[s].sprite = want;
            }

            Apply(_t);
            // Hidden only once fully closed, with the cell restored.
            if (!_open && _t <= 0f) { CellAlpha(1f); _root.gameObject.SetActive(false); }
        }
    }
}
