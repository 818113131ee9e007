using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Mods;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.Inv;

// Crafting list + detail panel: category filter, grouped list, detail pane.
// Left recipe list: icon cells (toggleable to row list), hover shows tooltip | left-click select | right-click pin.
// Gamepad: LT/RT switch tabs, D-pad navigate, X variant, RS repair, A craft, right stick scrolls the detail pane.
public sealed partial class CraftView
{
    /// <summary>Thumbnail grid cell: icon only, colored corners (green/gray/selected), state synced by _filtered order; left-click select, name/recipe tooltip on hover.</summary>
    public sealed class CellUi { public RectTransform Root; public Image Frame, Icon, Star; public int Index = -1; public bool Hover; }
    private CellUi CellAt(int i)
    {
        if (i < _cellUis.Count)
        {
            CellUi u = _cellUis[i];
            // Pooled cells are reactivated on reuse; new ones are created only past the pool size.
            if (!u.Root.gameObject.activeSelf) u.Root.gameObject.SetActive(true);
            return u;
        }
        // Frame sprites are built once on first use and shared by all cells.
        if (_cellOn == null)
        {
            const int px = (int)Cell;
            _cellOn = Skin.Box(px, px, Styles.SlotHas);
            _cellOff = Skin.Box(px, px, Styles.SlotEmpty);
            _cellSel = Skin.Box(px, px, Styles.SlotEq);
            _cellHover = Skin.Box(px, px, Styles.SlotHasHover);
        }
        CellUi c = new CellUi();
        c.Root = Ui.TL(_listContent, "cell" + i, 0f, 0f, Cell, Cell);
        c.Frame = Ui.Img(Ui.Stretch(c.Root, "fr"), _cellOn, Color.white); c.Frame.raycastTarget = true;
        c.Icon = Ui.Icon(c.Root, "i", null, Color.white, 0.5f, 0.5f, 0f, 0f, 34f); c.Icon.preserveAspect = true;
        c.Star = Ui.Icon(c.Root, "star", Icons.Get("star"), Palette.Gold, 1f, 1f, -5f, -5f, 11f); c.Star.enabled = false;  // pin mark
        UIInputHandler h = c.Root.gameObject.AddComponent<UIInputHandler>();
        // The cell is captured by reference, so callbacks read its current Index after pooling
        // reassigns it.
        CellUi cc = c;
        h.m_onLeftClick = (UIInputHandler _) => PickRow(cc.Index);
        // Right-click is range-checked because a pooled cell may still hold an index from a longer
        // list.
        h.m_onRightClick = (UIInputHandler _) => { if (Plugin.Active && cc.Index >= 0 && cc.Index < _rows.Count) TogglePin(_rows[cc.Index].Recipe); };
        Tooltip.Bind(h, c.Root, () => CellTip(cc), false);
        _cellUis.Add(c);
        return c;
    }
    /// <summary>Grid cell tooltip: name and sub line; with Vnei active, also the keys for its recipe lookup.</summary>
    private Tip CellTip(CellUi c)
    {
        // Returns no tooltip for a cell whose index is outside the current rows.
        if (c.Index < 0 || c.Index >= _rows.Count) return null;
        Row r = _rows[c.Index];
        Tip t = Tips.Text(_cellTip, r.Name, r.Sub ?? "");
        if (Vnei.On && r.Recipe && r.Recipe.m_item)
        {
            t.VneiKey = r.Recipe.m_item.m_itemData.m_shared.m_name;
            t.VneiAlt = r.Recipe.m_item.gameObject.name;
        }
        return t;
    }
    /// <summary>Grid cell content: icon or lock, grayed when not craftable, pin mark for pinned recipes.</summary>
    private void FillCell(CellUi c, Row r)
    {
        // Reason is computed lazily on first fill.
        if (r.Why) { r.Why = false; Player pl = Player.m_localPlayer; if (pl) { CraftingStation s = pl.GetCurrentCraftingStation(); Reason(r, s, r.Recipe, r.Q, s && s.m_upgrader); } }
        if (r.State == 2) { c.Icon.sprite = Icons.Get("lock"); c.Icon.color = Palette.Hex(0x6F665A); c.Icon.rectTransform.sizeDelta = new Vector2(20f, 20f); }
        else
        {
            // Item rows use their own icon; recipe rows use the crafted item's icon.
            Sprite sp = r.Item != null ? r.Item.GetIcon() : r.Recipe.m_item.m_itemData.GetIcon();
            c.Icon.rectTransform.sizeDelta = new Vector2(34f, 34f);
            if (r.State == 0) { c.Icon.sprite = sp; c.Icon.color = Color.white; }
            else
            {
                Sprite gray = Gray.Get(sp);
                // If no gray sprite is available, the original is dimmed by tint.
                c.Icon.sprite = gray ?? sp; c.Icon.color = gray != null ? GrayTint : DimIcon;
            }
        }
        // Pin marks are shown only on the crafting tab.
        bool star = _tab && r.Recipe && Pinned(r.Recipe);
        if (c.Star.enabled != star) c.Star.enabled = star;
        CellSkin(c);
    }
    /// <summary>Thumbnail color: selected light brass | hover | can craft | missing materials.</summary>
    private void CellSkin(CellUi c)
    {
        if (c.Index < 0 || c.Index >= _rows.Count) return;
        // Selection overrides hover, and hover overrides the craftable state.
        Sprite want = c.Index == _selIndex ? _cellSel : (c.Hover ? _cellHover : (_rows[c.Index].State == 0 ? _cellOn : _cellOff));
        if (c.Frame.sprite != want) c.Frame.sprite = want;
    }
    public sealed class RowUi { public RectTransform Root; public Image Bg, Frame, Icon; public TextMeshProUGUI Name, Sub, Head; public RectTransform Rule; public Image Star; public int Index = -1; public bool Hover; }
    private RowUi RowAt(int i)
    {
        if (i < _rowUis.Count)
        {
            RowUi u = _rowUis[i];
            if (!u.Root.gameObject.activeSelf) u.Root.gameObject.SetActive(true);
            return u;
        }
        RowUi r = new RowUi();
        r.Root = Ui.TL(_listContent, "row" + i, 0f, 0f, _listW, RowH);
        // The background is hidden until the row is selected or hovered.
        r.Bg = Ui.Img(Ui.Stretch(r.Root, "bg"), _rowOn, Color.white); r.Bg.type = Image.Type.Sliced; r.Bg.enabled = false;
        // Full-width clear hit area for hover and clicks.
        UnityEngine.UI.Graphic hit = Ui.Img(r.Root, null, Palette.Clear); hit.raycastTarget = true;
        if (_frameOn == null)
        {
            // Square corner frames: craftable / not craftable.
            _frameOn = Skin.Box(32, 32, Styles.SlotHas); _frameOff = Skin.Box(32, 32, Styles.SlotEmpty);
        }
        r.Frame = Ui.Img(Ui.Place(Ui.Node(r.Root, "fr"), 0f, 0.5f, 7f, 0f, Right, Right), _frameOn, Color.white);
        r.Icon = Ui.Icon(r.Root, "i", null, Color.white, 0f, 0.5f, 11f, 0f, 24f); r.Icon.preserveAspect = true;
        TextStyle hs = TextStyle.SemiBold(11f, Palette.Brass, 2f);
        r.Head = Ui.Label(r.Root, "h", hs, 0f, 8f, Right - hs.Size * 1.3f + hs.Baseline(1.3f), 300f, TextAlignmentOptions.TopLeft); r.Head.fontStyle = FontStyles.UpperCase; r.Head.gameObject.SetActive(false);
        // Group header rule: gold line fading to clear.
        r.Rule = Ui.Place(Ui.Node(r.Root, "hr"), 0f, 0f, 8f, 6f, 100f, 1f); Ui.Img(r.Rule, Skin.HGradient(128, Palette.Rgba(217, 183, 109, 0.4f), Palette.Clear), Color.white);
        r.Rule.gameObject.SetActive(false);
        TextStyle nameS = TextStyles.RowName, subS = TextStyles.RowSub;
        r.Name = Ui.Label(r.Root, "n", nameS, 0f, RowH, 0f, 100f, TextAlignmentOptions.TopLeft); r.Name.richText = true; r.Name.overflowMode = TextOverflowModes.Ellipsis;
        r.Sub = Ui.Label(r.Root, "s", subS, 0f, RowH, 25f + subS.Baseline(1.3f), 100f, TextAlignmentOptions.TopLeft); r.Sub.overflowMode = TextOverflowModes.Ellipsis;
        UIInputHandler h = r.Root.gameObject.AddComponent<UIInputHandler>();
        RowUi rr = r;
        h.m_onLeftClick = (UIInputHandler _) => OnRow(rr);
        h.m_onRightClick = (UIInputHandler _) => { if (Plugin.Active && rr.Index >= 0 && rr.Index < _rows.Count) TogglePin(_rows[rr.Index].Recipe); };
        r.Star = Ui.Icon(r.Root, "star", Icons.Get("star"), Palette.Gold, 1f, 1f, -6f, -6f, 11f); r.Star.enabled = false;  // pin mark
        _rowUis.Add(r);
        return r;
    }
    private void FillHead(RowUi ui, int group)
    {
        // The same pooled row object serves as a group header or a recipe row, so the parts of the
        // other form are turned off.
        ui.Frame.enabled = false; ui.Icon.enabled = false; ui.Name.gameObject.SetActive(false); ui.Sub.gameObject.SetActive(false);
        if (ui.Bg.enabled) ui.Bg.enabled = false;
        ui.Head.gameObject.SetActive(true); ui.Rule.gameObject.SetActive(true);
        if (ui.Star.enabled) ui.Star.enabled = false;
        ui.Rule.sizeDelta = new Vector2(_listW - 16f, 1);
        int n;
        // Ids of 20 and up are per-station biome groups; (group - 20) % 3 maps them onto the
        // can/missing/locked headers below.
        if (group >= 20) { n = _bioSt[group - 20].Count; group = (group - 20) % 3; }
        else if (group == 12) { ui.Head.text = Loc.GroupPinned + "  ·  " + _pinned.Count; ui.Head.color = Palette.Gold; return; }
        else if (group >= 3) { n = _bio[group - 3].Count; ui.Head.text = Loc.Biome(group - 3) + "  ·  " + n; ui.Head.color = group - 3 == 8 ? Palette.Hex(0x8C8070) : Palette.Brass; return; }
        else n = _groups[group].Count;
        if (group == 0) ui.Head.text = (_sock ? Loc.GroupCanSocket : _imp ? Loc.GroupCanImprove : _rec ? Loc.GroupCanRecycle : _tab ? Loc.GroupCan : Loc.GroupCanUp) + "  ·  " + n;
        else if (group == 1) ui.Head.text = (_sock ? Loc.GroupNoSocket : _imp ? Loc.GroupNoImprove : _rec ? Loc.GroupNoRecycle : Loc.GroupMissing) + "  ·  " + n;
        else ui.Head.text = (_tab ? Loc.GroupLocked : Loc.GroupLockedUp) + "  ·  " + n;
        ui.Head.color = group == 0 ? Palette.Moss : (group == 1 ? Palette.Brass : Palette.Hex(0x8C8070));
    }
    private void FillRow(RowUi ui, Row r)
    {
        ui.Head.gameObject.SetActive(false); ui.Rule.gameObject.SetActive(false);
        ui.Name.gameObject.SetActive(true); ui.Frame.enabled = true; ui.Icon.enabled = true;
        if (r.Why) { r.Why = false; Player pl = Player.m_localPlayer; if (pl) { CraftingStation s = pl.GetCurrentCraftingStation(); Reason(r, s, r.Recipe, r.Q, s && s.m_upgrader); } }
        TextStyle nameS = TextStyles.RowName;
        bool withSub = r.Sub != null;
        ui.Name.text = r.Name;
        // With a sub line the name sits near the top; without one it is vertically centered in the
        // row.
        float ny = withSub ? 5f : (RowH - nameS.Size * 1.3f) * 0.5f;
        ui.Name.rectTransform.anchoredPosition = new Vector2(RowH, -(ny + nameS.Baseline(1.3f) - nameS.Asc * nameS.Size));
        ui.Name.rectTransform.sizeDelta = new Vector2(_listW - RowH - 10f, ui.Name.rectTransform.sizeDelta.y);
        ui.Sub.gameObject.SetActive(withSub);
        if (withSub) { ui.Sub.text = r.Sub; ui.Sub.color = r.SubColor; ui.Sub.rectTransform.sizeDelta = new Vector2(_listW - RowH - 10f, ui.Sub.rectTransform.sizeDelta.y); }
        if (r.State == 2) { ui.Frame.sprite = _frameOff; ui.Icon.sprite = Icons.Get("lock"); ui.Icon.color = Palette.Hex(0x6F665A); ui.Name.color = Palette.Hex(0x6F665A); }
        else
        {
            Sprite sp = r.Item != null ? r.Item.GetIcon() : r.Recipe.m_item.m_itemData.GetIcon();
            if (r.State == 0) { ui.Frame.sprite = _frameOn; ui.Icon.sprite = sp; ui.Icon.color = Color.white; ui.Name.color = r.NameColor ?? nameS.Color; }
            else
            {
                Sprite gray = Gray.Get(sp);
                ui.Frame.sprite = _frameOff; ui.Icon.sprite = gray ?? sp; ui.Icon.color = gray != null ? GrayTint : DimIcon; ui.Name.color = Palette.Hex(0x8C8070);
            }
        }
        bool star = _tab && r.Recipe && Pinned(r.Recipe);
        if (ui.Star.enabled != star) ui.Star.enabled = star;
        RowSkin(ui);
    }
    private void RowSkin(RowUi ui)
    {
        if (ui.Index < 0) return;              // group header rows have no highlight
        Sprite want = ui.Index == _selIndex ? _rowOn : (ui.Hover ? _rowHover : null);
        if (want == null) { if (ui.Bg.enabled) ui.Bg.enabled = false; return; }   // not selected and not hovered → leave blank
        ui.Bg.sprite = want;
        if (!ui.Bg.enabled) ui.Bg.enabled = true;
    }
    private void OnRow(RowUi ui) { PickRow(ui.Index); }

    /// <summary>Select row by list index (mouse/gamepad shared). Recipe rows sync to native UI; ghost rows only drive the detail panel.</summary>
    private void PickRow(int index)
    {
        if (!Plugin.Active || index < 0 || index >= _rows.Count) return;
        Row r = _rows[index];
        // Rows with a native recipe index drive the vanilla list; other rows are ghosts held
        // locally.
        if (r.Index >= 0)
        {
            // Leaving a ghost row clears it and forces the highlight to re-resolve.
            if (_ghost != null) { _ghost = null; _selIndex = -2; }
            CraftState.SetActiveGroup(_gui, 3, true);
            CraftState.SetRecipe(_gui, r.Index, false);
        }
        else { _ghost = r; _selIndex = -2; }
    }

    /// <summary>Currently selected row or cell in view (for gamepad focus).</summary>
    public RectTransform PadRow()
    {
        if (_selIndex < 0) return null;
        if (_grid)
        {
            // Grid mode follows thumbnail cells (not row group headers).
            for (int i = 0; i < _cellUis.Count && _cellUis[i].Root.gameObject.activeSelf; i++)
                if (_cellUis[i].Index == _selIndex) return _cellUis[i].Root;
        }
        else
        {
            for (int i = 0; i < _rowUis.Count && _rowUis[i].Root.gameObject.activeSelf; i++)
                if (_rowUis[i].Index == _selIndex) return _rowUis[i].Root;
        }
        return null;
    }

    /// <summary>Gamepad control: D-pad up/down moves the selection, left/right switches category; A crafts (with nothing selected, selects the first row), X variant, RS repair, LT/RT switch tab, View toggles show-all, right stick scrolls the detail pane.</summary>
    public void PadTick()
    {
        SyncSelection();
        Vector2Int d = Pad.Dir();
        if (d.y != 0) PadStep(-d.y);
        else if (d.x != 0) PadCat(d.x);
        if (Pad.Down(Pad.Btn.A))
        {
            Pad.Eat(Pad.Btn.A);
            // A with nothing selected selects the first row rather than crafting.
            if (_selIndex < 0) PadStep(1); else OnCraft();
        }
        else if (Pad.Down(Pad.Btn.X)) { if (_variant.Root.gameObject.activeInHierarchy) OnVariant(); }
        else if (Pad.Down(Pad.Btn.RS)) { if (_repair.Root.gameObject.activeInHierarchy) OnRepair(); }
        else if (Pad.Down(Pad.Btn.LT)) PadTab(-1);
        else if (Pad.Down(Pad.Btn.RT)) PadTab(1);
        else if (Pad.Down(Pad.Btn.View)) { OnSeg(_showAll ? 1 : 0); Click.Play(); }
        else
        {
            float ry = Pad.RightY();
            // A dead zone of 0.2 ignores stick drift; the scroll rate is 900 units per second at
            // full tilt, independent of time scale.
            if ((ry > 0.2f || ry < -0.2f) && _detailView.gameObject.activeSelf) ScrollBy(_detailScroll, -ry * Time.unscaledDeltaTime * 900f);
        }
    }

    /// <summary>Gamepad: step through _filtered to the next/previous selectable row (no wrap); with nothing selected, starts from the top.</summary>
    private void PadStep(int dir)
    {
        int cur = _selIndex >= 0 ? _filtered.IndexOf(_selIndex) : -1;
        // With nothing selected, moving up still starts from the first row.
        if (cur < 0) dir = 1;              // unselected → from top
        // Stepping skips negative entries in _filtered and stops at either end without wrapping.
        for (int i = cur + dir; i >= 0 && i < _filtered.Count; i += dir)
            if (_filtered[i] >= 0) { PickRow(_filtered[i]); _selIndex = -2; SyncSelection(); Click.Play(); return; }
    }

    /// <summary>Cycle the category filter with D-pad left/right, skipping hidden ones; reselects a row if the selection left the list.</summary>
    private void PadCat(int dir)
    {
        // Starts from _cat + 1 so that the first step lands on _cat + dir; six tries cover every
        // category once.
        int c = _cat + 1;
        for (int n = 0; n < 6; n++)
        {
            c = (c + dir + 6) % 6;
            if (!_catShow[c]) continue;
            OnCat(c); Click.Play();
            // If the new category's list no longer holds the selection, the first selectable row
            // is picked.
            if (_selIndex < 0 || _filtered.IndexOf(_selIndex) < 0) PadStep(1);
            return;
        }
    }

    /// <summary>LT/RT cycle tabs, skipping hidden ones.</summary>
    private void PadTab(int dir)
    {
        // Maps the tab flags to a tab index; the flags are checked in priority order.
        int cur = _sock ? 4 : _imp ? 3 : (_rec ? 2 : (!_tab ? 1 : 0));
        int last = cur;
        for (int n = 0; n < TabCount; n++)
        {
            last = (last + dir + TabCount) % TabCount;
            // Wrapping back to the current tab means no other visible tab was found.
            if (last == cur) break;
            if (!_tabs[last].gameObject.activeSelf) continue;
            OnTab(last); Click.Play(); break;
        }
    }

    /// <summary>Follow the native selection: resolve the selected row, refresh highlights and scroll it into view.</summary>
    private void SyncSelection()
    {
        object sel = CraftState.Selected(_gui);
        Recipe rec = CraftState.RecipeOf(sel);
        ItemDrop.ItemData ito = CraftState.ItemOf(sel);
        // A change in the native selection drops any ghost row and marks the highlight for
        // re-resolution with -2.
        if (rec != _selRecipe || ito != _selItem) { _selRecipe = rec; _selItem = ito; _ghost = null; _selIndex = -2; }
        // -2 means the selection needs resolving; any other value is already current, so the scan
        // and scroll are skipped.
        if (_selIndex != -2) return;
        int want = -1;
        if (_ghost != null) want = _rows.IndexOf(_ghost);
        else if (rec)
            for (int i = 0; i < _rows.Count; i++)
            {
                Row r = _rows[i];
                // Locked rows are skipped, and the item must match too, so the same recipe is told
                // apart by its upgrade items.
                if (r.State != 2 && r.Recipe == rec && r.Item == ito) { want = i; break; }
            }

        _selIndex = want;
        for (int i = 0; i < _rowUis.Count && _rowUis[i].Root.gameObject.activeSelf; i++) RowSkin(_rowUis[i]);
        for (int i = 0; i < _cellUis.Count && _cellUis[i].Root.gameObject.activeSelf; i++) CellSkin(_cellUis[i]);
        if (want < 0) return;
        int pos = _filtered.IndexOf(want);
        if (pos < 0) return;
        // Grid cells use precomputed y positions from _gy; row mode uses a fixed step.
        float y = _grid && pos < _gy.Count ? _gy[pos] : pos * RowStep, h = _grid ? Cell : RowH;
        float off = _listContent.anchoredPosition.y, view = _listView.sizeDelta.y;
        // Scrolls only as far as needed: up to the row's top if it is above the view, or so that
        // its bottom meets the view bottom if it is below.
        if (y < off) _listContent.anchoredPosition = new Vector2(0f, y);
        else if (y + h > off + view) _listContent.anchoredPosition = new Vector2(0f, y + h - view);
    }

    /// <summary>Detail panel for the ghost row if any, else the native selection; rebuilt only when its inputs change. Vanilla pipeline handles actual crafting.</summary>
    private void TickDetail(Player player, CraftingStation station)
    {
        Row pv = _ghost;
        Recipe rr = pv != null ? pv.Recipe : _selRecipe;
        ItemDrop.ItemData it = pv != null ? pv.Item : _selItem;
        bool want = rr || it != null;
        bool haveEmpty = _emptyTitle.gameObject.activeSelf;            // empty state shown → no detail
        bool show = want && !haveEmpty;
        // The detail is toggled only on a change, and cached detail keys are cleared so that the
        // next shown selection always rebuilds.
        if (_detailView.gameObject.activeSelf != show)
        {
            _detailView.gameObject.SetActive(show);
            _reqLabel.gameObject.SetActive(show); _button.Root.gameObject.SetActive(show);
            _step.Root.gameObject.SetActive(false); _stepOn = false; _note.gameObject.SetActive(false);
            for (int i = 0; i < _chips.Count; i++) _chips[i].Show(false);
            if (_stChip != null) _stChip.Show(false);
            _dRecipe = null; _dItem = null;
            // When hidden, chip count and bottom height are reset so the layout shrinks.
            if (!show) { _chipCount = 0; _bottomH = 0f; Resize(); }
        }
        if (!show) return;

        bool withStation = (bool)station && station.m_upgrader;
        // Ghost rows and the recycle/improve/socket tabs show the item's current quality; a selected upgrade shows the next one.
        int view = it == null ? 1 : (pv != null || _rec || _imp || _sock ? it.m_quality : it.m_quality + 1);
        // Crafting a new item has no item data, so it shows quality 1; a selected upgrade previews
        // one quality above the item's current one.
        int variant = it?.m_variant ?? CraftState.SelectedVariant(_gui);
        bool pad = Pad.On;
        bool multiCraft = _tab && it == null && pv == null;          // Stepper only when crafting a new item
        // The baseline is captured once, at least 2, before this code starts rewriting the vanilla
        // amount, so later adjustments stay relative to the vanilla value.
        if (_baseMulti < 0) _baseMulti = Mathf.Max(2, _gui.m_multiCraftAmount);     // Vanilla batch/duration baseline, counter adjustments anchored to it.
        if (_baseDur <= 0f) _baseDur = _gui.m_multiCraftDuration;
        if (rr != _qtyRecipe) { _qtyRecipe = rr; _qty = 1; }       // Quantity resets when the recipe changes.
        // Clamping keeps the quantity within 1..max even when max drops to 0, since the upper
        // bound is at least 1.
        _qty = Mathf.Clamp(_qty, 1, Mathf.Max(1, _maxN));
        if (_step.Root.gameObject.activeSelf != multiCraft) _step.Root.gameObject.SetActive(multiCraft);
        bool held = ZInput.GetButton("AltPlace") || (pad && ZInput.GetButton("JoyLStick"));
        // Ctrl with a quantity of 1 gives a quick batch of up to 10, capped by how many can be
        // made.
        int hold = multiCraft && _qty <= 1 && (ZInput.GetKey(KeyCode.LeftControl) || ZInput.GetKey(KeyCode.RightControl)) ? Mathf.Min(10, _maxN) : 1;
        // The stepper quantity wins over the Ctrl batch, which wins over the AltPlace batch;
        // otherwise one item is crafted.
        int nm = multiCraft ? (_qty > 1 ? _qty : (hold > 1 ? hold : (held ? _baseMulti : 1))) : 1;   // 1 = single; holding AltPlace (or left stick on gamepad) uses the base batch
        // Only change amount/duration before a craft starts (timer < 0); duration scales with batch size.
        if (CraftState.CraftTimer(_gui) < 0f)
        {
            bool togo = multiCraft && (_qty > 1 || hold > 1);
            int ft = _qty > 1 ? _qty : (hold > 1 ? hold : _baseMulti);
            // When not batching the vanilla amount is restored to the baseline, so holding
            // AltPlace still gets the vanilla batch size.
            if (!togo) ft = _baseMulti;                    // Restore baseline when not batching.
            if (_gui.m_multiCraftAmount != ft) _gui.m_multiCraftAmount = ft;
            CraftState.TouchMulti(_gui) = togo;
            // Duration scales linearly from the baseline: with a base batch of 2 over 3 s, a batch
            // of 10 takes 3 * 10 / 2 = 15 s.
            float dur = togo ? _baseDur * ft / _baseMulti : _baseDur;
            if (_gui.m_multiCraftDuration != dur) _gui.m_multiCraftDuration = dur;
        }
        if (multiCraft) { _step.SetValue(nm); _step.SetLimits(nm > 1, nm < _maxN); }
        bool sm = pv != null;
        int ench = it != null ? Ves.Level(it) : 0;
        if (_sock)
        {
            int sig = Gems.Signature(_gui);
            if (sig != _sockSig) { _sockSig = sig; _dRecipe = null; }     // Socket panel: different gems → rebuild requirements.
        }
        if (ench != _dEnch) { _dEnch = ench; _dRecipe = null; }   // Enchant level changed → rebuild.
        // Any change in selection, quality, variant, batch, ghost state or tab rebuilds the
        // detail; otherwise only requirements and the button are refreshed each tick.
        if (rr != _dRecipe || it != _dItem || view != _dQuality || variant != _dVariant || nm != _dMult || sm != _dGhost ||
            _tab != _dTab || _rec != _dRec || _imp != _dImp || _sock != _dSock)
        {
            _dRecipe = rr; _dItem = it; _dQuality = view; _dVariant = variant; _dMult = nm; _dGhost = sm; _dTab = _tab; _dRec = _rec; _dImp = _imp; _dSock = _sock;
            BuildDetail(rr, it, view, variant, nm, sm);
        }
        TickRequirements(player, station, rr, it, _sock ? 1 : view, nm, sm, withStation);    // Socket panel checks requirements at quality 1.
        TickButton(player, station, rr, it, view, nm, sm, withStation);
        TickQueue(player, nm);
    }
}
