/*
 * Drives the crafting side panel's per-frame input and its button handlers. It tracks pointer
 * hover over list rows and grid cells, routes the scroll wheel, and hides the game's own crafting
 * panel behind this one. It also handles tab, segment, category and sub-kind selection, food
 * sorting, the craft queue strip, the craft, repair and variant buttons, and recipe pins stored in
 * a comma-separated config string. Most selection handlers update state fields and then call
 * LayoutFrame and Filter to rebuild the view. Queue layout and the repair tooltip are rebuilt only
 * when an integer signature built from their inputs changes.
 */
using BepInEx.Configuration;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Hud;
using LanlaNia.Mods;
using LanlaNia.Net;
using LanlaNia.Theme;
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.Inv
{
    public sealed partial class CraftView
    {
        /// <summary>
        /// Recomputes hover for the visible grid cells and list rows. An entry counts as hovered
        /// only while the pointer is also inside the list viewport, so entries scrolled outside the
        /// viewport never light up. A skin is redrawn only when its hover flag actually changes.
        /// </summary>
        private void TickHover()
        {
            // The canvas is looked up once and cached. A later call retries only while it is still
            // null.
            if (_canvas == null) { _canvas = _gui.GetComponentInParent<Canvas>(); }
            // RectTransformUtility needs a null camera for screen-space overlay canvases and the
            // canvas's world camera for other render modes.
            Camera cam = _canvas == null || _canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : _canvas.worldCamera;
            Vector3 pointer = ZInput.pointerPosition;
            bool over = RectTransformUtility.RectangleContainsScreenPoint(_listView, pointer, cam);
            if (_grid)
            {
                for (int i = 0; i < _cellUis.Count; i++)
                {
                    CellUi c = _cellUis[i];
                    // Stops at the first inactive entry, so active pooled entries are expected to
                    // sit at the front of the list.
                    if (!c.Root.gameObject.activeSelf) { break; }
                    bool h = over && RectTransformUtility.RectangleContainsScreenPoint(c.Root, pointer, cam);
                    if (h != c.Hover) { c.Hover = h; CellSkin(c); }
                }
            }
            for (int i = 0; i < _rowUis.Count; i++)
            {
                RowUi u = _rowUis[i];
                if (!u.Root.gameObject.activeSelf) { break; }
                bool h = over && RectTransformUtility.RectangleContainsScreenPoint(u.Root, pointer, cam);
                if (h != u.Hover) { u.Hover = h; RowSkin(u); }
            }
        }
        /// <summary>
        /// Sends a wheel tick to the list when the pointer is over it. Otherwise it goes to the
        /// detail pane, but only while that pane is shown. Other pointer positions ignore the
        /// wheel.
        /// </summary>
        private void TickWheel()
        {
            float w = ZInput.GetMouseScrollWheel();
            if (w == 0f) { return; }
            if (_canvas == null) { _canvas = _gui.GetComponentInParent<Canvas>(); }
            Camera cam = _canvas == null || _canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : _canvas.worldCamera;
            Vector3 pointer = ZInput.pointerPosition;
            // Only the wheel's sign matters: a wheel value of +0.1 gives a step of -3·RowStep, and
            // -0.1 gives +3·RowStep.
            float step = -Mathf.Sign(w) * RowStep * 3f;
            if (RectTransformUtility.RectangleContainsScreenPoint(_listView, pointer, cam))
            {
                ScrollBy(_listScroll, step);
            }
            else if (_detailView.gameObject.activeSelf && RectTransformUtility.RectangleContainsScreenPoint(_detailView, pointer, cam))
            {
                ScrollBy(_detailScroll, step);
            }
        }
        /// <summary>
        /// Builds a 3-unit-wide vertical track holding a thumb and attaches it to the ScrollRect.
        /// The thumb is nested inside a stretched area and serves as the handle, and AutoHide hides
        /// the bar when the content fits.
        /// </summary>
        private static Scrollbar Bar(RectTransform parent, string name, ScrollRect sr)
        {
            RectTransform track = Ui.TL(parent, name, 0f, 0f, 3f, 100f);
            Graphic tg = Ui.Img(track, null, Palette.Rgba(214, 178, 110, 0.12f)); tg.raycastTarget = true;
            RectTransform area = Ui.Stretch(Ui.Stretch(track, "area", 0f), "thumb", 0f);
            Image fill = Ui.Img(area, null, Palette.Brass55); fill.raycastTarget = true;
            Scrollbar sb = track.gameObject.AddComponent<Scrollbar>();
            sb.handleRect = area;
            sb.targetGraphic = fill;
            sb.transition = Selectable.Transition.None;
            sb.direction = Scrollbar.Direction.BottomToTop;
            sr.verticalScrollbar = sb;
            sr.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
            return sb;
        }
        /// <summary>
        /// Panel width multiplied by the last applied scale factor.
        /// </summary>
        public float SideW => _w * _lastSc;

        /// <summary>
        /// Reuses an existing CanvasGroup so repeated calls never stack components.
        /// </summary>
        private static CanvasGroup Group(Component c)
        { return c.GetComponent<CanvasGroup>() ?? c.gameObject.AddComponent<CanvasGroup>(); }
        /// <summary>
        /// Switches between this panel and the game's crafting panel. The game panel stays active
        /// and is hidden only through its CanvasGroup: zero alpha and no raycasts or interaction.
        /// Turning the panel off also hides this view. Afterwards the game panel is asked to
        /// refresh if a local player exists and the inventory is open.
        /// </summary>
        public void Apply(bool on)
        {
            if (_applied == on) { return; }
            _applied = on;
            _fallbackHide = -1;
            if (_vanilla == null) { _vanilla = Group(_gui.m_crafting); }
            _vanilla.alpha = on ? 0f : 1f;
            _vanilla.blocksRaycasts = !on;
            _vanilla.interactable = !on;
            if (!on) { Show(false); }
            if ((bool)Player.m_localPlayer && InventoryGui.IsVisible())
            { CraftState.UpdatePanel.Invoke(_gui, false); }

        }

        /// <summary>
        /// Shows or hides the panel. Hiding resets the quantity to 1, clears and unfocuses the
        /// search, clears the typing flag and the ghost selection, and may restore the multi-craft
        /// settings.
        /// </summary>
        private void Show(bool on)
        {
            if (_shown == on) { return; }
            _shown = on;
            _panel.gameObject.SetActive(on);
            if (!on)
            {
                _qty = 1;
                // Multi-craft amount and duration are restored only when base values were captured
                // (_baseMulti > 0) and the craft timer is negative, that is when no craft is in
                // progress.
                if (_baseMulti > 0 && CraftState.CraftTimer.Invoke(_gui) < 0f)
                {
                    _gui.m_multiCraftAmount = _baseMulti;
                    _gui.m_multiCraftDuration = _baseDur;
                    CraftState.TouchMulti.Invoke(_gui) = false;
                }
                _search.Blur();
                _search.Clear();
                Typing = false;
                _ghost = null;
            }
        }

        /// <summary>
        /// Tab indices are 0 craft, 1 upgrade, 2 recycling, 3 improve, 4 gems, and FirstForeign
        /// onward for buttons taken from other tabs. Leaving tab 4 exits gems. Leaving tab 2 while
        /// recycling owns the panel exits recycling, marks the view dirty and refreshes the game
        /// panel. Each branch then runs only when its tab is available.
        /// </summary>
        private void OnTab(int i)
        {
            if (!Plugin.Active) { return; }
            if (i != 4) { Gems.Leave(_gui); }
            if (i != 2 && Recycling.Own)
            {
                Recycling.Leave();
                Dirty = true;
                CraftState.UpdatePanel.Invoke(_gui, false);
            }
            if (i == 0 && _gui.m_tabCraft.gameObject.activeSelf) { _gui.OnTabCraftPressed(); }
            else if (i == 1 && _gui.m_tabUpgrade.gameObject.activeSelf) { _gui.OnTabUpgradePressed(); }
            else if (i == 2 && Recycling.Available) { Runeforging.ResetImprove(); Recycling.Select(_gui); }
            else if (i == 3 && Runeforging.TabAvailable)
            {
                // If recycling is still active, the game is first returned to its craft tab before
                // improve is selected.
                if (Recycle.Active) { _gui.OnTabCraftPressed(); }
                Runeforging.SelectImprove();
            }
            else if (i == 4 && Gems.TabAvailable)
            {
                if (Recycle.Active) { _gui.OnTabCraftPressed(); }
                Runeforging.ResetImprove();
                Gems.Select();
            }
            else if (i >= FirstForeign && _fbtn[i - FirstForeign] && Vnei.Native && _fbtn[i - FirstForeign].name == "VNEI") { VneiView.Show(null); }
            else if (i >= FirstForeign && _fbtn[i - FirstForeign])
            {
                if (Recycle.Active) { _gui.OnTabCraftPressed(); }
                Runeforging.ResetImprove();
                Pov.HoldCraftUi(false);
                // Forwards the click to the other tab's own button and records that a foreign tab
                // now holds the panel.
                _fbtn[i - FirstForeign].onClick.Invoke();
                _foreign = true;
                _fallbackHide = -1;
            }
        }

        private void OnSeg(int i)
        {
            // Segment 0 means "show all". When policy forbids it, the bar snaps back to segment 1
            // and the config is left unchanged.
            if (i == 0 && !Policy.CanShowAll) { _seg.SetOn(1); return; }
            Plugin.ShowAllRecipes.Value = i == 0;
        }

        /// <summary>
        /// Chip i selects category i-1, so chip 0 gives -1 (all). Re-clicking the current category
        /// does nothing unless a set filter is active, in which case the filter is cleared.
        /// </summary>
        private void OnCat(int i)
        {
            int k = i - 1;
            if (k == _cat && _setId == null) { return; }
            _setId = null;
            _cat = k;
            ResetKind();
            _cats.SetOn(i);
            // int.MinValue matches no fingerprint, so SyncSubs is forced to report a change and
            // relabel the bar.
            _subSig = int.MinValue;
            SyncSubs();
            LayoutFrame();
            Filter();
        }
        private void OnLocSort(int i)
        {
            Plugin.CraftByBiome.Value = !Plugin.CraftByBiome.Value;
            _first = -1;
            LayoutFrame();
            Filter();
        }
        private void OnFoodSort(int i)
        {
            // Cycles the sort order through 0, 1, 2 and back to 0.
            _foodOrder = (_foodOrder + 1) % 3;
            LayoutFrame();
            Filter();
        }
        /// <summary>
        /// Kind 0 reads health, 1 stamina and 2 eitr. Any other kind, such as -1 for "all", returns
        /// the sum of the three.
        /// </summary>
        private static float FoodValue(Row r, int kind)
        {
            ItemDrop.ItemData.SharedData s = Cooked.Food(r.Recipe.m_item.m_itemData.m_shared);
            switch (kind)
            {
                case 2: return s.m_foodEitr;
                case 1: return s.m_foodStamina;
                case 0: return s.m_food;
            }
            return s.m_food + s.m_foodStamina + s.m_foodEitr;
        }
        private void SortFood(List<int> list)
        {
            int kind = _kind;
            // Descending only when _foodOrder is 1; otherwise ascending.
            int dir = _foodOrder == 1 ? -1 : 1;
            list.Sort((a, b) =>
            {
                int c = dir * FoodValue(_rows[a], kind).CompareTo(FoodValue(_rows[b], kind));
                // Ties fall back to row index so the order stays deterministic, because List.Sort
                // is not stable.
                return c != 0 ? c : a.CompareTo(b);
            });
        }

        /// <summary>
        /// Clears the sub-kind filter and moves each of the five sub bars back to its "all" chip.
        /// </summary>
        private void ResetKind()
        {
            _kind = -1;
            for (int i = 0; i < 5; i++)
            { if (_subBars[i] != null) { _subBars[i].SetOn(0); } }
        }
        /// <summary>
        /// Events from bars of other categories are ignored. Chip i maps to kind i-1.
        /// </summary>
        private void OnSub(int cat, int i)
        {
            if (cat != _cat) { return; }
            int k = i - 1;
            if (k == _kind) { return; }
            _kind = k;
            _subBars[cat].SetOn(i);
            Filter();
        }

        /// <summary>
        /// Hides the sub bars of other categories and counts rows per kind in the current category.
        /// It marks which chips are visible and shows the bar only when more than one kind occurs.
        /// Returns true when the fingerprint changed.
        /// </summary>
        private bool SyncSubs()
        {
            for (int i = 0; i < 5; i++)
            {
                if (_subBars[i] != null && i != _cat && _subBars[i].Root.gameObject.activeSelf)
                { _subBars[i].Root.gameObject.SetActive(false); }
            }
            ChipBar bar = SubBar;
            // Categories without a sub bar use signature -1, so this returns true only on the
            // first call after a change.
            if (bar == null) { bool ch = _subSig != -1; _subSig = -1; return ch; }
            string[] keys = Slots.Kinds[_cat];
            for (int k = 0; k < keys.Length; k++) { _subCount[k] = 0; }
            for (int i = 0; i < _rows.Count; i++)
            {
                Row r = _rows[i];
                // Rows from other categories and rows with a kind outside the key range are not
                // counted.
                if (r.Cat != _cat || r.Kind < 0 || r.Kind >= keys.Length) { continue; }
                _subCount[r.Kind]++;
            }
            bool[] vis = _subShow[_cat];
            int fp = _cat;
            int used = 0;
            for (int k = 0; k < keys.Length; k++)
            {
                bool u = _subCount[k] > 0;
                vis[k + 1] = u;
                // Fingerprint example: category 2 with kinds 0 and 3 used gives 2 → 2·31+1 = 63 →
                // 63·31+4 = 1957.
                if (u) { used++; fp = fp * 31 + k + 1; }
            }
            // Chip 0 is "all" and stays visible.
            vis[0] = true;
            bool show = used > 1;
            // A hidden bar uses -2-_cat, so category 2 gives -4, which keeps it distinct from -1
            // for "no bar".
            if (!show) { fp = -2 - _cat; }
            // The selected kind is dropped when the bar is hidden or that kind now has no rows.
            if (_kind >= 0 && (!show || _subCount[_kind] == 0))
            {
                _kind = -1;
                bar.SetOn(0);
            }
            if (bar.Root.gameObject.activeSelf != show) { bar.Root.gameObject.SetActive(show); }
            if (fp == _subSig) { return false; }
            _subSig = fp;
            if (show) { SubLabels(bar, keys); }
            return true;
        }

        /// <summary>
        /// Fills the shared static buffer with "all" first, then the localized keys, so chip index
        /// equals kind+1.
        /// </summary>
        private static void SubLabels(ChipBar bar, string[] keys)
        {
            SubTmp.Clear();
            SubTmp.Add(Loc.AllCats);
            for (int i = 0; i < keys.Length; i++) { SubTmp.Add(Loc.T(keys[i])); }
            bar.SetLabels(SubTmp.ToArray());
        }

        public void Find(string text)
        { _search.SetText(text); }
        private void OnSearch(string text)
        {
            // The search filter is trimmed and lower-cased with invariant rules before filtering.
            _filter = text.Trim().ToLowerInvariant();
            Filter();
        }

        /// <summary>
        /// Creates a queue-row button. Its pointer handlers keep a Hover flag that TickQueue reads,
        /// and a left click plays the click sound before running the action.
        /// </summary>
        private QBtn QButton(string name, string icon, Action click, Func<Tip> tip)
        {
            QBtn b = new QBtn();
            b.Root = Ui.TL(_qRow, name, 0f, 0f, TabsH, 40f);
            b.Bg = Ui.Img(b.Root, Skin.Sliced(36, Styles.ChipOff, -1), Color.white); b.Bg.type = Image.Type.Sliced;
            b.Bg.raycastTarget = true;
            b.Icon = Ui.Icon(b.Root, "i", Icons.Get(icon), Palette.Gold, 0.5f, 0.5f, 0f, 0f, PadTop);
            b.Icon.preserveAspect = true; b.Icon.raycastTarget = false;
            UIInputHandler h = b.Root.gameObject.AddComponent<UIInputHandler>();
            QBtn bb = b;
            h.m_onPointerEnter = _ => { bb.Hover = true; };
            h.m_onPointerExit = _ => { bb.Hover = false; };
            h.m_onLeftClick = _ => { Click.Play(); click(); };
            Tooltip.Bind(h, b.Root, tip, false);
            return b;
        }
        /// <summary>
        /// Returns the pooled chip at index i or builds a new one. LayoutQueue asks for consecutive
        /// indices from 0, so a new chip is appended at position i.
        /// </summary>
        private QChip QChipAt(int i)
        {
            if (i < _qChips.Count) { return _qChips[i]; }
            QChip c = new QChip();
            c.Root = Ui.TL(_qRow, "qc" + i, 0f, 0f, Cell, 40f);
            c.Bg = Ui.Img(c.Root, Skin.Sliced(36, Styles.ChipOff, -1), Color.white); c.Bg.type = Image.Type.Sliced;
            c.Bg.raycastTarget = true;
            c.Icon = Ui.Icon(c.Root, "i", null, Color.white, 0.5f, 0.5f, 0f, 4f, 24f);
            c.Icon.preserveAspect = true; c.Icon.raycastTarget = false;
            TextStyle qs = TextStyle.Bold(11f, Palette.Gold);
            c.Count = Ui.Label(c.Root, "n", qs, 0.5f, 0f, TabsH - qs.Size * 1.3f + qs.Baseline(1.3f), Cell, TextAlignmentOptions.Top);
            c.Count.raycastTarget = false;
            // Horizontal filled image that starts hidden and empty. Only chip 0 uses it, to show
            // craft progress.
            c.Bar = Ui.Img(Ui.Place(Ui.Node(c.Root, "bar"), 0f, 0f, 6f, 3f, 34f, 3f),
                Skin.Box(4, 4, new BoxStyle(0f, Color.white, Palette.Clear, 0f), -1), Palette.Gold);
            c.Bar.type = Image.Type.Filled; c.Bar.fillMethod = Image.FillMethod.Horizontal; c.Bar.fillAmount = 0f;
            c.Bar.raycastTarget = false; c.Bar.gameObject.SetActive(false);
            UIInputHandler h = c.Root.gameObject.AddComponent<UIInputHandler>();
            QChip cc = c;
            h.m_onPointerEnter = _ => { cc.Hover = true; };
            h.m_onPointerExit = _ => { cc.Hover = false; };
            // Removes the queue entry at the chip's current Index, which LayoutQueue reassigns on
            // every layout.
            h.m_onLeftClick = _ => { Click.Play(); CraftQueue.Remove(cc.Index, false); };
            Tooltip.Bind(h, c.Root, delegate
            {
                // The tooltip reads the entry when shown and returns null if the queue has since
                // shrunk below this index.
                CraftQueue.Entry e = cc.Index < CraftQueue.Items.Count ? CraftQueue.Items[cc.Index] : null;
                return e == null ? null : Tips.Text(_qTip, Localization.instance.Localize(e.Recipe.m_item.m_itemData.m_shared.m_name) + " ×" + e.Left, Loc.QueueChipTip);
            }, false);
            _qChips.Add(c);
            return c;
        }
        private void OnQueueAdd()
        {
            if (!Plugin.Active || _dGhost || !_tab) { return; }
            object sel = CraftState.Selected(_gui);
            Recipe r = sel == null ? null : CraftState.RecipeOf(sel);
            if (!r || CraftState.ItemOf(sel) != null) { return; }
            CraftQueue.Add(r, CraftState.SelectedVariant.Invoke(_gui), _queueN);
        }
        /// <summary>
        /// Chips are 50 units apart, and 86 units are reserved for the right-hand controls. For a
        /// width of 400: avail = 314 and fit = floor(318/50) = 6. With 8 entries only 5 chips are
        /// shown, freeing a slot for the "+N" label; with 4 entries all 4 are shown.
        /// </summary>
        private void LayoutQueue()
        {
            _qRow.sizeDelta = new Vector2(_detailW, QueueH);
            float rm = 78f, px = 0f;
            float avail = _detailW - px - rm - 8f;
            int fit = Mathf.Max(0, Mathf.FloorToInt((avail + 4f) / 50f));
            int n = CraftQueue.Items.Count;
            int max = Mathf.Min(n, Mathf.Max(0, fit - (n > fit ? 1 : 0)));
            // Every pooled chip at or beyond max is hidden first.
            for (int i = 0; i < _qChips.Count; i++) { _qChips[i].Root.gameObject.SetActive(i < max); }
            for (int i = 0; i < max; i++)
            {
                QChip c = QChipAt(i);
                CraftQueue.Entry e = CraftQueue.Items[i];
                c.Index = i;
                c.Root.gameObject.SetActive(true);
                c.Root.anchoredPosition = new Vector2(px, 0f);
                c.Icon.sprite = e.Recipe.m_item.m_itemData.GetIcon();
                c.Count.text = "×" + e.Left;
                // The first chip is highlighted while the queue is running.
                c.Bg.sprite = Skin.Sliced(36, i == 0 && CraftQueue.Running ? Styles.ChipHover : Styles.ChipOff, -1);
                // Only the first chip may keep its progress bar.
                if (i > 0 && c.Bar.gameObject.activeSelf) { c.Bar.gameObject.SetActive(false); }
                px += 50f;
            }
            _qEmpty.gameObject.SetActive(n == 0);
            if (n == 0) { _qEmpty.text = Loc.QueueEmpty; _qEmpty.rectTransform.sizeDelta = new Vector2(_detailW, _qEmpty.rectTransform.sizeDelta.y); }
            int rem = 0;
            // Items remaining in hidden entries are summed for the "+N" label.
            for (int i = max; i < n; i++) { rem += CraftQueue.Items[i].Left; }
            _qMore.gameObject.SetActive(n > max);
            _qMore.text = n > max ? "+" + rem : "";
            _qMore.rectTransform.anchoredPosition = new Vector2(px + 2f, _qMore.rectTransform.anchoredPosition.y);
            bool any = n > 0;
            _qPause.Root.gameObject.SetActive(any);
            _qClear.Root.gameObject.SetActive(any);
            _qPause.Root.anchoredPosition = new Vector2(_detailW - 72f - 6f, 0f);
            _qClear.Root.anchoredPosition = new Vector2(_detailW - TabsH, 0f);
            _qPause.Icon.sprite = Icons.Get(CraftQueue.Paused ? "play" : "pause");
        }
        /// <summary>
        /// Sends the base multi-craft values to the queue and ticks it, then toggles the queue row.
        /// When the signature changes it relayouts; it also refreshes hover sprites and updates the
        /// first chip's progress.
        /// </summary>
        private void TickQueue(Player player, int multi)
        {
            CraftQueue.BaseMulti = Mathf.Max(1, _baseMulti);
            CraftQueue.BaseDur = _baseDur;
            CraftQueue.Tick(_gui, player);
            bool on = QueueMode;
            if (on != _qOn) { _qOn = on; _qRow.gameObject.SetActive(on); _chipCount = -1; _qSeen = -1; }
            if (!on) { return; }
            _queueN = Mathf.Max(1, multi);
            if (_qLang != Loc.Stamp) { _qLang = Loc.Stamp; _qSeen = -1; }
            // Example signature: version 3, paused, not running, width 320 → 24 + 1 + 0 + 3200 =
            // 3225.
            int sig = CraftQueue.Version * 8 + (CraftQueue.Paused ? 1 : 0) + (CraftQueue.Running ? 2 : 0) + (int)(_detailW * 10f);
            if (sig != _qSeen) { _qSeen = sig; LayoutQueue(); }
            // Hover backgrounds are reapplied every tick through the sprite cache, which avoids
            // creating new sprites each time.
            BoxStyle ps = _qPause.Hover ? Styles.ChipHover : Styles.ChipOff, cs = _qClear.Hover ? Styles.ChipHover : Styles.ChipOff;
            _qPause.Bg.sprite = QSprite(ps);
            _qClear.Bg.sprite = QSprite(cs);
            for (int i = 0; i < _qChips.Count; i++)
            {
                if (_qChips[i].Root.gameObject.activeSelf && _qChips[i].Hover) { _qChips[i].Bg.sprite = QSprite(Styles.ChipHover); }
            }
            // -1 means no progress to show.
            float fill = -1f;
            if (CraftQueue.Running && _qChips.Count > 0 && _qChips[0].Root.gameObject.activeSelf)
            {
                float t = CraftState.CraftTimer.Invoke(_gui);
                // Duration shrinks with skill: dur·(1 - factor·maxDecrease). A duration of 2 with
                // factor 0.5 and maxDecrease 0.5 gives 1.5, and a timer of 0.75 then fills the bar
                // to 0.5.
                float dur = CraftState.MultiCrafting.Invoke(_gui) ? _gui.m_multiCraftDuration : _gui.m_craftDuration;
                CraftingStation st = player.GetCurrentCraftingStation();
                if (st && st.m_craftingSkill != Skills.SkillType.None)
                { dur *= 1f - player.GetSkillFactor(st.m_craftingSkill) * _gui.m_craftDurationSkillMaxDecrease; }
                if (t >= 0f) { fill = dur > 0f ? Mathf.Clamp01(t / dur) : 1f; }
            }
            // The bar is touched only when the progress value changed.
            if (fill != _qProg)
            {
                _qProg = fill;
                if (_qChips.Count > 0)
                {
                    Image bar = _qChips[0].Bar;
                    bool show = fill >= 0f;
                    if (bar.gameObject.activeSelf != show) { bar.gameObject.SetActive(show); }
                    if (show) { bar.fillAmount = fill; }
                }
            }
        }
        /// <summary>
        /// True only with the queue config on, on the crafting tab, and with none of the recycle,
        /// improve or socket modes active.
        /// </summary>
        private bool QueueMode
        { get { return Plugin.CraftQueueOn.Value && _tab && !_rec && !_imp && !_sock; } }
        /// <summary>
        /// Sliced sprites are cached per BoxStyle in a static dictionary.
        /// </summary>
        private static Sprite QSprite(BoxStyle s)
        {
            Sprite sp;
            if (!QSprites.TryGetValue(s, out sp)) { QSprites[s] = sp = Skin.Sliced(36, s, -1); }
            return sp;
        }
        /// <summary>
        /// In queue mode the button adds the selected recipe to the queue, but only when crafting
        /// is allowed. Otherwise it cancels a running craft (timer ≥ 0) or starts one, unless a
        /// ghost recipe is shown.
        /// </summary>
        private void OnCraft()
        {
            if (!Plugin.Active) { return; }
            if (QueueMode)
            {
                if (!_dGhost && _craftOk) { OnQueueAdd(); }
                return;
            }
            if (CraftState.CraftTimer.Invoke(_gui) >= 0f) { CraftState.CraftCancel.Invoke(_gui); return; }
            if (!_dGhost) { CraftState.CraftPressed.Invoke(_gui); }
        }
        private void OnRepair()
        {
            if (!Plugin.Active || !_gui.m_repairButton.interactable) { return; }
            CraftState.RepairPressed.Invoke(_gui);
        }
        private void OnVariant()
        {
            if (!Plugin.Active) { return; }
            _gui.OnShowVariantSelection();
        }

        /// <summary>
        /// When not on the crafting tab, wording switches from recipes and unlocked to items and
        /// available.
        /// </summary>
        private Tip SegTip(int i)
        {
            bool u = !_tab;
            return Tips.Text(_segTips[i],
                i == 0 ? (u ? Loc.AllItemsT : Loc.AllRecipesT) : (u ? Loc.AvailableT : Loc.UnlockedT),
                i == 0 ? (u ? Loc.AllItemsTip : Loc.AllRecipesTip) : (u ? Loc.AvailableTip : Loc.UnlockedTip));
        }
        private Tip LockTip()
        { return !_upgradeLocked ? null : Tips.Text(_lockTip, Loc.UpgradeLockedT, Loc.UpgradeLockedTip); }
        /// <summary>
        /// Without repair mode, returns a plain tip that depends on the repair button's state.
        /// Otherwise it refreshes the repair data and builds a signature from the item, its
        /// durability, the costs, the item index and count, and the key version. The cached tip is
        /// reused while that signature matches.
        /// </summary>
        private Tip RepairTip()
        {
            if (!Repair.On)
            { return Tips.Text(_repairTip, Loc.Repair, _gui.m_repairButton.interactable ? Loc.RepairTip : Loc.RepairNoneTip); }
            Repair.Refresh(Player.m_localPlayer);
            ItemDrop.ItemData it = Repair.Item;
            int sig = it == null ? 1 : it.GetHashCode() * 31 + Mathf.RoundToInt(it.m_durability) + Repair.Costs.Count * 7;
            for (int i = 0; i < Repair.Costs.Count; i++)
            { sig = sig * 17 + Repair.Costs[i].Have * 3 + Repair.Costs[i].Need; }
            sig ^= Repair.Index * 1013 + Repair.Count * 100003 + Plugin.KeyVersion;
            if (_repairTip.Version == sig) { return _repairTip; }
            Tip t = _repairTip.Reset(Loc.Repair, sig);
            if (it == null)
            {
                t.Body = Loc.RepairNoneTip;
                return t;
            }
            // Adds an "i of n" suffix when several items can be repaired.
            t.Sub = Loc.Item(it.m_shared.m_name) + (Repair.Count > 1 ? " · " + string.Format(Loc.Of, Repair.Index + 1, Repair.Count) : "");
            if (Repair.Free || Repair.Costs.Count == 0) { t.Body = Loc.RepairFree; }
            else
            {
                t.Body = Loc.RepairCost;
                for (int i = 0; i < Repair.Costs.Count; i++)
                {
                    Repair.Cost c = Repair.Costs[i];
                    t.Rows.Add(new Tip.Row { Label = c.Name, Value = "×" + c.Need, Small = string.Format(Loc.HaveN, c.Have), Icon = c.Icon });
                }
            }
            bool padMode = Pad.On;
            // Repair uses the gamepad's right stick or the left mouse button. The "next item" hint
            // uses the right mouse button and appears only with more than one item and no gamepad.
            string padKey = padMode ? Pad.Label(Pad.Btn.RS) : Plugin.KeyName(new KeyboardShortcut(KeyCode.Mouse0));
            string nextKey = Plugin.KeyName(new KeyboardShortcut(KeyCode.Mouse1));
            t.AddKey(padKey, Loc.Repair);
            if (Repair.Count > 1 && !padMode) { t.AddKey(nextKey, Loc.RepairNext); }
            t.Source = "RepairRequiresMaterials";
            return t;
        }
        /// <summary>
        /// Advances to the next repairable item and invalidates the cached tooltip.
        /// </summary>
        private void OnRepairNext()
        {
            if (!Plugin.Active || !Repair.On) { return; }
            Repair.Next(Player.m_localPlayer, 1);
            _repairTip.Version = int.MinValue;
        }
        /// <summary>
        /// The comma list is reparsed only when the config string changes. The reference check
        /// skips the string comparison when the same instance is returned. Pins match by item
        /// prefab name.
        /// </summary>
        private static bool Pinned(Recipe r)
        {
            string raw = Plugin.CraftPins.Value;
            if (!ReferenceEquals(raw, _pinsRaw) && raw != _pinsRaw)
            {
                _pinsRaw = raw;
                Pins.Clear();
                foreach (string s in raw.Split(','))
                {
                    string t = s.Trim();
                    if (t.Length > 0) { Pins.Add(t); }
                }
            }
            return r && r.m_item && Pins.Contains(r.m_item.name);
        }
        /// <summary>
        /// Calling Pinned first syncs Pins with the config before it is toggled. Clearing _pinsRaw
        /// forces a reparse on the next Pinned call, and Filter then rebuilds the list with the new
        /// pin order.
        /// </summary>
        private void TogglePin(Recipe r)
        {
            if (!r || !r.m_item || !_tab) { return; }
            string k = r.m_item.name;
            Pinned(r);
            if (!Pins.Remove(k)) { Pins.Add(k); }
            Plugin.CraftPins.Value = string.Join(",", Pins);
            _pinsRaw = null;
            _dRecipe = null;
            _first = -1;
            Filter();
        }
        private void OnPinDetail()
        {
            // The ghost recipe takes precedence over the selected one, here and in PinTipFor.
            if (Plugin.Active) { TogglePin(_ghost != null ? _ghost.Recipe : _selRecipe); }
        }
        private Tip PinTipFor()
        {
            Recipe r = _ghost != null ? _ghost.Recipe : _selRecipe;
            return Tips.Text(_pinTip, Pinned(r) ? Loc.Unpin : Loc.Pin, Loc.PinTip);
        }
        private Tip VariantTip()
        {
            return Tips.Text(_variantTip, Loc.Variant, Loc.VariantTip);
        }
    }
}
