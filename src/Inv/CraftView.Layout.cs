/*
 * Lays out and sizes the master-detail crafting panel, mirrors other mods' tab buttons into its
 * tab row, and keeps the vanilla crafting panel pinned under it. LayoutFrame sets the width and
 * works down the header, tab, toolbar and sort rows, adding each row's height to y. It then places
 * the list and detail columns and calls Resize. Resize fits the height to the screen and calls
 * PlaceBottom for the requirements, craft and queue block. The stepper handlers change _qty only
 * under one shared gate. Several steps reset cached markers (_first, _dRecipe, _fallbackHide,
 * _fSig) so later passes redo work they would otherwise skip.
 */
using System;
using System.Collections.Generic;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Mods;
using LanlaNia.Net;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.Inv
{
    /// Master-detail crafting panel: a recipe list (rows or a grid) on the left, a
    /// detail pane on the right, the station or the title ornament at the top, and a
    /// queue row under the craft button when it applies. Built over
    /// InventoryGui.m_crafting; other mods' tabs are mirrored into its tab row.
    public sealed partial class CraftView
    {
        /// <summary>
        /// With no station there is no tooltip. When MissingExtensions returns null the station is
        /// treated as maxed; otherwise the tip names what is missing and the top level _maxLevel.
        /// </summary>
        Tip PipsTip()
        {
            if (!_station) { return null; }
            string missing = CraftData.MissingExtensions(_station);
            return Tips.Text(_pipsTip, Loc.StationLevelT,
                missing == null ? Loc.StationMaxTip : string.Format(Loc.StationLevelTip, missing, _maxLevel));
        }

        /// <summary>
        /// Rewrites every fixed label in the current language, apart from tab 4, which uses a game
        /// localization key. It then clears the cached chip, level and detail state and sets Dirty
        /// so the next refresh rebuilds everything.
        /// </summary>
        void Relocalize()
        {
            _title.text = Loc.Crafting;
            _tabTexts[0].text = Loc.TabCraft; _tabTexts[1].text = Loc.TabUpgrade;
            _tabTexts[2].text = Loc.TabRecycle; _tabTexts[3].text = Loc.TabImprove;
            _tabTexts[4].text = Localization.instance.Localize("$jc_socket_button_text");
            _cmpStat.text = Loc.StatCol; _cmpNow.text = Loc.NowCol; _cmpAfter.text = Loc.AfterCol;
            _note.text = Loc.UpgradeNote; _repair.SetLabel(Loc.Repair); _variant.SetLabel(Loc.Variant);
            _step.SetMaxLabel(Loc.QtyMax);
            _cats.SetLabels(new[] { Loc.AllCats, Loc.CatWeapon, Loc.CatArmor, Loc.CatTools, Loc.CatFood, Loc.CatMaterials });
            _subSig = int.MinValue; // rebuild with the new language
            _setHead.text = Loc.SetTitle;
            // The second segment reads "Unlocked" on the craft tab and "Available" on the other
            // tabs.
            _seg.SetLabels(new[] { Loc.AllRecipes, _tab ? Loc.Unlocked : Loc.Available }, false);
            _seg.SetOn(_showAll ? 0 : 1);
            _search.SetPlaceholder(_tab ? Loc.SearchRecipe : Loc.SearchItem);
            for (int i = 0; i < _chips.Count; i++) { _chips[i].Reset(); }
            if (_stChip != null) { _stChip.Reset(); }
            _stLvl = -1; _level = -1; _dRecipe = null; Dirty = true;
        }

        /// <summary>
        /// Must run again whenever the station, the grid preference, the tab labels or the visible
        /// toolbar rows change, because every later offset builds on the running y.
        /// </summary>
        void LayoutFrame()
        {
            var sta = _station;
            bool grid = Plugin.CraftGrid.Value;
            // Switching between list and grid resets _first and hides all grid cells, so no cells
            // from the old mode stay on screen until the list is filled again.
            if (grid != _grid)
            {
                _grid = grid; _first = -1; _view.SetOn(grid ? 1 : 0);
                for (int i = 0; i < _cellUis.Count; i++)
                { if (_cellUis[i].Root.gameObject.activeSelf) { _cellUis[i].Root.gameObject.SetActive(false); } }
            }
            // In grid mode the list width is the number of cells times CellStep, less one CellGap
            // because the last cell has no gap after it.
            _w = sta ? 760f : 700f; _gridCols = sta ? 5 : 4;   // grid cells per row — five with a station
            _listW = grid ? _gridCols * CellStep - CellGap : (sta ? 232f : 176f);
            float wi = _w - RowH;
            // Header height: 42 plus _stationExtra with a station, or 28 for the title ornament.
            float oh = sta ? 42f + _stationExtra : 28f;
            _ornament.gameObject.SetActive(!sta); _stationHost.gameObject.SetActive(sta);
            if (!sta)
            {
                _ornament.sizeDelta = new Vector2(wi, 28f);
                float tw = Ui.Measure(_title, _title.text).x + 8f;
                _title.rectTransform.sizeDelta = new Vector2(tw, _title.rectTransform.sizeDelta.y);
                // Each rule gets half the width left beside the title, less 14+6+14 for the
                // diamond and its margins. For example, 400 spare units gives 200-34 = 166 per
                // rule, and the diamonds then sit at 166+17 from the left edge and at wi-166-17.
                float rw = (wi - tw) * 0.5f - 14f - 6f - 14f;
                _ruleL.rectTransform.sizeDelta = new Vector2(rw, 1f);
                _ruleR.rectTransform.sizeDelta = new Vector2(rw, 1f);
                _diaL.anchoredPosition = new Vector2(rw + 14f + 3f, 0f);
                _diaR.anchoredPosition = new Vector2(wi - rw - 14f - 3f, 0f);
            }
            else { _stationHost.sizeDelta = new Vector2(wi, 42f + _stationExtra); }
            float y = PadTop + oh + 12f;
            _tabLine.anchoredPosition = new Vector2(PadX, -(y + TabsH - 1f));
            _tabLine.sizeDelta = new Vector2(wi, 1f);
            float x = PadX;
            // Each tab is its measured text plus TabsH of padding, and 20 more when the upgrade
            // tab shows its lock icon. Hidden tabs are still sized but do not move x forward, so
            // they take no room in the row.
            for (int i = 0; i < TabCount; i++)
            {
                var t = _tabs[i]; float ww = Ui.Measure(_tabTexts[i], _tabTexts[i].text).x + TabsH;
                bool lockT = i == 1 && _upgradeLocked; if (lockT) { ww += 20f; }
                if (i == 1) { _tabLock.gameObject.SetActive(lockT); }
                if (lockT) { _tabLock.rectTransform.anchoredPosition = new Vector2(ww - PadTop - 14f, 0f); }
                t.anchoredPosition = new Vector2(x, -y); t.sizeDelta = new Vector2(ww, TabsH);
                _tabUnder[i].sizeDelta = new Vector2(ww, 2f);
                if (t.gameObject.activeSelf) { x += ww + 4f; }
            }
            y += RowStep;
            _seg.Root.anchoredPosition = new Vector2(-PadX, -y);

            _search.Root.anchoredPosition = new Vector2(PadX, -y);
            _view.Root.anchoredPosition = new Vector2(-PadX, -y);
            _search.SetWidth(SearchW);
            y += RowH;

            // The category row adds 40 only while _catsOn.
            if (_cats.Root.gameObject.activeSelf != _catsOn) { _cats.Root.gameObject.SetActive(_catsOn); }
            if (_catsOn) { _cats.Root.anchoredPosition = new Vector2(PadX, -y); y += 40f; }
            var sub = SubBar;
            // The sub bar is drawn 6 units above the running y. The running y then moves down by
            // the bar's height plus 6.
            if (sub != null && sub.Root.gameObject.activeSelf)
            {
                sub.MaxWidth = wi;
                SubLabels(sub, Slots.Kinds[_cat]);
                sub.Root.anchoredPosition = new Vector2(PadX, -(y - 12f + 6f));
                y += sub.Height + 6f;
            }
            // The list order row: the food sort toggle shows only on the food category;
            // the biome toggle switches the sort mode.
            bool foodCat = _cat == 3;
            bool byBiome = Plugin.CraftByBiome.Value;
            // The sort row uses the same 6-unit upward shift as the sub bar.
            float sortY = -(y - 12f + 6f);
            if (_foodSort.Root.gameObject.activeSelf != foodCat) { _foodSort.Root.gameObject.SetActive(foodCat); }
            _locSort.MaxWidth = wi;
            _locSort.SetIcon(0, byBiome ? "marker" : "sortname");
            _locSort.SetLabels(new[] { byBiome ? Loc.SortBiome : Loc.SortStatus });
            _locSort.SetOn(byBiome ? 0 : -1);   // a lit toggle = the alternate order
            _locSort.Root.anchoredPosition = new Vector2(PadX, sortY);
            if (foodCat)
            {
                _foodSort.MaxWidth = wi;
                // _foodOrder 0 is off (toggle unlit), 1 is descending and 2 is ascending.
                _foodSort.SetIcon(0, _foodOrder == 1 ? "down" : _foodOrder == 2 ? "up" : "sortname");
                _foodSort.SetLabels(new[] { _foodOrder == 1 ? Loc.FoodSortDesc : _foodOrder == 2 ? Loc.FoodSortAsc : Loc.FoodSortOff });
                _foodSort.SetOn(_foodOrder == 0 ? -1 : 0);
                // The food toggle sits 6 units to the right of the location toggle, on the same
                // row.
                _foodSort.Root.anchoredPosition = new Vector2(PadX + _locSort.Width + 6f, sortY);
            }
            y += _locSort.Height + 6f;

            // Resize reads _bodyTop to work out the body height, so it has to be set before Resize
            // is called below.
            _bodyTop = y;
            _detailX = PadX + _listW + PadTop + 1f + PadTop;   // left margin + list width + gap each side of the divider
            // The detail pane takes all remaining width up to the right padding.
            _detailW = _w - PadX - _detailX;
            _listView.anchoredPosition = new Vector2(PadX, -y);
            ((RectTransform)_listBar.transform).anchoredPosition = new Vector2(PadX + _listW + 7f, -y);
            _divider.anchoredPosition = new Vector2(PadX + _listW + PadTop, -y);
            _detailView.anchoredPosition = new Vector2(_detailX, -y);
            ((RectTransform)_detailBar.transform).anchoredPosition = new Vector2(_detailX + _detailW + 8f, -y);
            // The height of 100 lasts only until Resize, which sets the real detail height.
            _detailView.sizeDelta = new Vector2(_detailW, 100f);
            _detailContent.sizeDelta = new Vector2(_detailW, _detailContent.sizeDelta.y);
            _listContent.sizeDelta = new Vector2(_listW, _listContent.sizeDelta.y);

            _reqLabel.rectTransform.anchoredPosition = new Vector2(_detailX, _reqLabel.rectTransform.anchoredPosition.y);
            _note.rectTransform.anchoredPosition = new Vector2(_detailX, _note.rectTransform.anchoredPosition.y);
            _note.rectTransform.sizeDelta = new Vector2(_detailW, 40f);
            _emptyTitle.rectTransform.sizeDelta = new Vector2(_detailW, _emptyTitle.rectTransform.sizeDelta.y);
            _emptyHint.rectTransform.sizeDelta = new Vector2(_detailW - 40f, 60f);
            _dName.rectTransform.sizeDelta = new Vector2(_detailW - 74f, _dName.rectTransform.sizeDelta.y);
            _dSub.rectTransform.sizeDelta = new Vector2(_detailW - 74f, _dSub.rectTransform.sizeDelta.y);
            _dDesc.rectTransform.sizeDelta = new Vector2(_detailW, _dDesc.rectTransform.sizeDelta.y);
            _cmpHead.sizeDelta = new Vector2(_detailW, 22f);
            _cmpHeadLine.sizeDelta = new Vector2(_detailW, 1f);
            _dRecipe = null;    // the detail-head bar lengths measure against the pane width
            // The list rows follow the list width, which changes between station and non-station
            // layouts.
            for (int i = 0; i < _rowUis.Count; i++)
            { _rowUis[i].Root.sizeDelta = new Vector2(_listW, RowH); }
            Resize();
        }

        /// <summary>
        /// The search field fills the row apart from the RowH margin, the view toggle and an 8-unit
        /// gap.
        /// </summary>
        float SearchW { get { return _w - RowH - _view.Width - 8f; } }

        /// <summary>
        /// Ignored while the plugin is inactive. The choice is saved to config, then the frame is
        /// laid out again and the list is re-filtered in the new mode.
        /// </summary>
        void OnView(int i)
        {
            if (!Plugin.Active) { return; }
            Plugin.CraftGrid.Value = i == 1;
            LayoutFrame(); Filter();
        }

        Tip ViewTip(int i) => Tips.Text(_viewTip, i == 1 ? Loc.CraftViewGrid : Loc.CraftViewList, i == 1 ? Loc.CraftViewGridTip : Loc.CraftViewListTip);

        /// <summary>
        /// The height is the screen height below the top edge, less a 40 margin, divided by the
        /// scale so the panel still fits once scaled. It is then floored and clamped to MinH..MaxH.
        /// Example: ScreenH 1080, TopNow 100, scale 1.25 gives (1080-100-40)/1.25 = 752.
        /// </summary>
        void Resize()
        {
            float sc = Ratio;
            _lastSc = sc;
            _lastTop = TopNow;
            if (_panel.localScale.x != sc) { _panel.localScale = new Vector3(sc, sc, 1f); }
            _h = Mathf.Clamp(Mathf.Floor((InventoryView.ScreenH - TopNow - 40f) / sc), MinH, MaxH);
            _bodyBottom = _h - PadBottom;
            float bodyH = _bodyBottom - _bodyTop;
            _panel.sizeDelta = new Vector2(_w, _h);
            _panel.anchoredPosition = InventoryView.RightAt(1, TopNow);
            _listView.sizeDelta = new Vector2(_listW, bodyH);
            ((RectTransform)_listBar.transform).sizeDelta = new Vector2(3f, bodyH);
            _divider.sizeDelta = new Vector2(1f, bodyH);
            // The detail scroll area leaves room for the bottom block plus a 12 gap when there is
            // a block, and is never shorter than 20.
            float detailH = Mathf.Max(20f, bodyH - _bottomH - (_bottomH > 0f ? 12f : 0f));
            _detailView.sizeDelta = new Vector2(_detailW, detailH);
            ((RectTransform)_detailBar.transform).sizeDelta = new Vector2(3f, detailH);
            _first = -1;
            // The bottom block starts _bottomH above _bodyBottom, so a block of that height ends
            // exactly at the body's bottom edge.
            float bottom = _bodyBottom - _bottomH;
            PlaceBottom(bottom);
            // The empty-state title and hint are centred vertically in the body, 20 above and 4
            // below its midpoint.
            _emptyTitle.rectTransform.anchoredPosition = new Vector2(_detailX, -(_bodyTop + bodyH * 0.5f - 20f));
            _emptyHint.rectTransform.anchoredPosition = new Vector2(_detailX + 20f, -(_bodyTop + bodyH * 0.5f + 4f));
        }

        /// The detail-bottom block — the requirements label, the material chips, the
        /// note, then the craft button with its stepper and the queue row — runs down
        /// from y.
        void PlaceBottom(float y)
        {
            // With no bottom height there is nothing to place; the block stays where it was.
            if (_bottomH <= 0f) { return; }
            var style = TextStyles.CardLabel;
            // Moves from the row's top to the text box's top, using the style's baseline and
            // ascent, so the label text lines up on the 1.3 line height.
            _reqLabel.rectTransform.anchoredPosition = new Vector2(_detailX, -(y + style.Baseline(1.3f) - style.Asc * style.Size));
            // The station chip rides the right edge of the label row.
            bool withStation = _stChip != null && _stChip.Root.gameObject.activeSelf;
            if (withStation)
            { _stChip.Root.anchoredPosition = new Vector2(_detailX + _detailW - _stChip.Width, -(y + Mathf.Floor((style.Size * 1.3f - TabsH + 12f) * 0.5f))); }
            // The label row is at least 20 tall whenever the station chip shows.
            y += Mathf.Max(style.Size * 1.3f, withStation ? 20f : 0f) + 8f;
            float cx = _detailX;
            float col = _colW > 0f ? _colW : 0f;
            // Chips wrap every _cols items onto a new row 42 lower. With _colW set they line up in
            // fixed columns; otherwise each chip moves x on by its own width. With _cols 3, chip
            // index 3 starts the second row.
            for (int i = 0; i < _chipCount; i++)
            {
                var c = _chips[i];
                if (i > 0 && i % _cols == 0) { cx = _detailX; y += 42f; }
                c.Root.anchoredPosition = new Vector2(cx, -y);
                cx += (col > 0f ? col : c.Width) + ChipGap;
            }
            // The last chip row adds TabsH rather than the full 42 row step.
            if (_chipCount > 0) { y += TabsH; }
            y += 14f;
            if (_note.gameObject.activeSelf)
            {
                var leg = TextStyles.Legend;
                _note.rectTransform.anchoredPosition = new Vector2(_detailX, -(y + leg.Baseline(1.3f) - leg.Asc * leg.Size));
                y += leg.Size * 1.3f + 10f;
            }
            bool hasStep = _step.Root.gameObject.activeSelf;
            // The stepper takes its own width plus 14 away from the craft button.
            float stepW = hasStep ? _step.Width + 14f : 0f;
            _button.Root.anchoredPosition = new Vector2(_detailX, -y);
            _button.SetWidth(_detailW - stepW);
            if (hasStep)
            {
                _step.Root.anchoredPosition = new Vector2(_detailX + _detailW - _step.Width, -(y + 7f));
            }
            if (_qOn)
            {
                // The queue row sits 50+8 below the button's top, below the 50-tall craft row that
                // BottomHeight also counts.
                _qRow.anchoredPosition = new Vector2(_detailX, -(y + 50f + 8f));
                LayoutQueue();
            }
        }

        void OnStep(int d)
        {
            // Queue mode takes steps at any time; classic mode only while no craft is running.
            if (!_stepOn || (!QueueMode && CraftState.CraftTimer(_gui) >= 0f)) { return; }
            bool sprint = ZInput.GetButton("AltPlace") || (Pad.On && ZInput.GetButton("JoyLStick"));
            // Steps continue from _qty once it is above 1. From 1, a large step (|d|>1) counts
            // from 0, so +10 gives 10 and not 11, and a sprint step counts from _baseMulti.
            // Example: _baseMulti 5, sprint, d=+1 gives 6. The result is clamped to
            // 1..max(1,_maxN).
            int cur = _qty > 1 ? _qty : (Mathf.Abs(d) > 1 ? 0 : (sprint ? _baseMulti : 1));
            _qty = Mathf.Clamp(cur + d, 1, Mathf.Max(1, _maxN));
        }
        // Resets the quantity to 1 under the same gate as the step keys.
        void OnStepReset() { if (_stepOn && (QueueMode || CraftState.CraftTimer(_gui) < 0f)) { _qty = 1; } }

        void OnStepMax()
        {
            if (!_stepOn || (!QueueMode && CraftState.CraftTimer(_gui) >= 0f)) { return; }
            // A _maxN of zero or less still leaves the quantity at 1.
            _qty = Mathf.Max(1, _maxN);
        }

        /// Measured-chips block height (label row + chip rows + craft row) below the detail header.
        float BottomHeight()
        {
            // Follows the same vertical order as PlaceBottom. Chip rows come from ceiling
            // division: 7 chips in 3 columns make 3 rows, so 3*36+2*6 = 120.
            var style = TextStyles.CardLabel;
            float hh = Mathf.Max(style.Size * 1.3f, (_stChip != null && _stChip.Root.gameObject.activeSelf) ? 20f : 0f) + 8f;
            int rows = _chipCount > 0 ? (_chipCount + _cols - 1) / _cols : 0;
            if (rows > 0) { hh += rows * 36 + (rows - 1) * 6f; }
            hh += 14f;
            if (_note.gameObject.activeSelf) { hh += TextStyles.Legend.Size * 1.3f + 10f; }
            hh += 50f;   // the craft button row
            if (_qOn) { hh += RowStep; }
            return hh;
        }

        public void Warm(Player player, Action<InventoryGui, bool> updateCrafting)
        {
            // Runs only once, and only after the view has been applied and a player exists.
            if (_warmed || !_applied || !player) { return; }
            _warmed = true;
            _lang = Loc.Stamp;
            Relocalize();
            LayoutFrame();
            // The vanilla crafting update runs before the tab and recipe state are read, so
            // Rebuild sees the game's current recipe lists.
            updateCrafting(_gui, false);
            _tab = _gui.InCraftTab();
            _showAll = Policy.ShowAll;
            _seg.SetLabels(new[] { Loc.AllRecipes, _tab ? Loc.Unlocked : Loc.Available }, false);
            _seg.SetOn(_showAll ? 0 : 1);
            _search.SetPlaceholder(_tab ? Loc.SearchRecipe : Loc.SearchItem);
            _search.Root.gameObject.SetActive(true);
            _search.SetWidth(SearchW);
            Rebuild(player, null);
            Dirty = false;
            _first = -1;
            Virtualize();
            // Builds the rows that fit in the list up front, plus one extra. A list 400 tall with
            // a RowStep of 40 builds 11 rows.
            int visible = Mathf.CeilToInt(_listView.sizeDelta.y / RowStep) + 1;
            for (int i = 0; i < visible; i++) { RowAt(i); }
            // Rows left over past the filtered count are hidden.
            for (int i = 0; i < _rowUis.Count; i++)
            {
                if (_rowUis[i].Root.gameObject.activeSelf && i >= _filtered.Count)
                { _rowUis[i].Root.gameObject.SetActive(false); }
            }
        }

        public bool OpenForeign(string name)
        {
            // Rescans first so _fbtn matches the live tab bar, then opens the mirrored tab whose
            // button has this GameObject name. Returns false when there is none.
            ScanForeign();
            for (int i = 0; i < _fbtn.Length; i++)
            {
                if (_fbtn[i] && _fbtn[i].name == name) { OnTab(FirstForeign + i); return true; }
            }
            return false;
        }

        public void LeaveForeign()
        {
            // Does nothing unless a foreign tab is open.
            if (!_foreign) { return; }
            _foreign = false;
            // Setting _fallbackHide to -1 makes the next Fallback call apply the canvas-group
            // state again.
            _fallbackHide = -1;
            _fskin.Restore();
            if (_vanilla != null && _applied)
            {
                _vanilla.alpha = 0f;
                _vanilla.blocksRaycasts = false;
                _vanilla.interactable = false;
            }
            Dirty = true;
        }

        /// Mirrors the other mods' buttons on the vanilla tab bar into tabs 5 and up;
        /// true when their labels changed since the last scan.
        bool ScanForeign()
        {
            // Without the vanilla craft tab there is no bar, so no buttons are found and every
            // foreign tab is hidden below.
            Transform bar = _gui.m_tabCraft ? _gui.m_tabCraft.transform.parent : null;
            int sig = 0, n = 0;
            for (int i = 0; i < _fbtn.Length; i++) { _fbtn[i] = null; }
            if (bar)
            {
                GameObject rnr = Recycling.Ours ? Rnr.OwnTab : null;
                GameObject recycle = Recycle.Tab;
                GameObject rune = Runeforging.Tab;
                GameObject gems = Gems.Tab;
                // Scanning stops once _fbtn is full; any further buttons are not mirrored.
                for (int i = 0; i < bar.childCount && n < _fbtn.Length; i++)
                {
                    Transform t = bar.GetChild(i);
                    GameObject go = t.gameObject;
                    // Skips the vanilla craft and upgrade tabs, the border and inactive children.
                    if (go == _gui.m_tabCraft.gameObject || go == _gui.m_tabUpgrade.gameObject || t.name == "TabBorder" || !go.activeSelf) { continue; }
                    // Skips the tabs of mods this view handles itself.
                    if ((rnr && go == rnr) || (recycle && go == recycle) || (rune && go == rune) || (gems && go == gems)) { continue; }
                    Button btn = t.GetComponent<Button>();
                    if (!btn) { continue; }
                    TMP_Text label = t.GetComponentInChildren<TMP_Text>(true);
                    // The label is run through game localization; a button without a label falls
                    // back to its GameObject name.
                    string text = label ? Localization.instance.Localize(label.text) : t.name;
                    if (Vnei.Native && t.name == "VNEI") { text = Loc.TabVnei; }
                    _fbtn[n] = btn;
                    _tabTexts[FirstForeign + n].text = text;
                    // A rolling hash over the labels in order, so renamed, added, removed or
                    // reordered tabs change the signature.
                    sig = sig * 31 + text.GetHashCode();
                    n++;
                }
            }
            for (int i = 0; i < _fbtn.Length; i++)
            {
                bool on = _fbtn[i] != null;
                if (_tabs[FirstForeign + i].gameObject.activeSelf != on) { _tabs[FirstForeign + i].gameObject.SetActive(on); }
            }
            // Returns true only when the signature differs from the previous scan.
            if (sig == _fSig) { return false; }
            _fSig = sig;
            return true;
        }

        /// Hides the vanilla panel while a chest is shown and otherwise shows it, pinned
        /// under ours.
        void Fallback(bool open, bool chestShown)
        {
            if (_vanilla == null || !Plugin.Active) { return; }
            int hide = chestShown ? 1 : 0;
            // _fallbackHide caches the last state, so the canvas group changes only when the chest
            // visibility changes.
            if (hide != _fallbackHide)
            {
                _fallbackHide = hide;
                _vanilla.alpha = hide == 1 ? 0f : 1f;
                _vanilla.blocksRaycasts = hide == 0;
                _vanilla.interactable = hide == 0;
            }
            if (!open || hide == 1 || !Prefs.Inventory.Active) { return; }
            RectTransform crafting = _gui.m_crafting;
            _panel.anchoredPosition = InventoryView.RightAt(1, TopNow);
            Rect r = _panel.rect;
            // Corners[1] is the top-left of the vanilla panel in world space, matching the
            // top-left corner of our panel computed here.
            Vector3 corner = _panel.TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            crafting.GetWorldCorners(Corners);
            Vector3 delta = corner - Corners[1];
            delta.z = 0f;
            // The vanilla panel moves only when its corner is more than 0.5 units off (squared
            // distance over 0.25), so small differences do not move it every frame.
            if (delta.sqrMagnitude > 0.25f) { crafting.position += delta; }
        }
    }
}
