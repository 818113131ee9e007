/*
 * Reskins the stock inventory grid's elements and keeps them in sync with an inventory. Adopt
 * pairs each element of the grid's private element list with a Cellv. Take moves the element to
 * the spot given by the placement callback, hides the stock overlays, swaps the selection border
 * and lays a Slot over it. Restore undoes exactly those changes. Tick rebuilds a cell-to-item map
 * on each call and pushes item, lock, pair and no-teleport state into every live slot. Stale tells
 * the caller when the element list changed so Adopt must run again. HoverCell and HoverInv are
 * static, so every instance shares them.
 */
using System;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Mods;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.Inv {
public sealed class GridSkin {
  // ─── layout constants ───────────────────────────────────────────────────────
  public const int Cell = 64;
  /// <summary>
  /// Stock spacing that Restore uses to put an element back. For column 2 with pivot x 0.5, the
  /// element goes to 2*70 + 0.5*64 = 172.
  /// </summary>
  public const int Space = 70;
  /// <summary>
  /// Written by the pointer-enter handlers that Take installs. Because they are static, ClearHover
  /// and the exit handler clear HoverCell only when it still points at their own cell.
  /// </summary>
  public static Cellv HoverCell; public static Inventory HoverInv;
  private static TextStyle _dbgStyle;
  private Inventory _live;
  private readonly Func<Cellv, Placement> _place;
  private readonly Func<Cellv, Components.Tip> _tips;
  private Sprite _selected;
  private bool _dbgAny;
  public sealed class Cellv {
    public InventoryElement El; public Slot Slot;
    public UIInputHandler Ih; public Action<UIInputHandler> Enter, Exit;
    public int X, Y; public Sprite Bg, Sel;
    public Vector2 IconMin, IconMax, SelMin, SelMax; // stock rect offsets that Restore puts back
    /// <summary>
    /// Extra holds bit flags: 1 means magicItem was found and 2 means setItem was found, so 3 stops
    /// the search. ExtraAt starts at -1000 and ForeignKids at -1 so that the first HideExtra call
    /// always searches and scans.
    /// </summary>
    public int Extra; public int ExtraAt = -1000; public Image MagicImg, SetImg; public bool Paired;
    public TextMeshProUGUI Dbg; public string DbgText;
    public readonly List<Image> Foreign = new List<Image>(2); public int ForeignKids = -1;
  }
  public readonly List<Cellv> Cells = new List<Cellv>(48);
  public int Adopted = -1;
  /// <summary>
  /// Indexed as y * width + x. TickBody grows it when needed and clears it on every call.
  /// </summary>
  private ItemDrop.ItemData[] _map = new ItemDrop.ItemData[48];

  /// <summary>Hides EpicLoot's magic/set overlays and, when enabled, images other mods add to the element.</summary>
  private static void HideExtra(Cellv c) {
    // The child lookup runs at most once every 10 frames. For example, with ExtraAt at 100, frame
    // 105 skips and frame 110 searches. The second test runs the search again if frameCount is
    // ever below the stored frame.
    if (c.Extra != 3 && EpicLoot.On && (Time.frameCount - c.ExtraAt >= 10 || Time.frameCount < c.ExtraAt)) {
      c.ExtraAt = Time.frameCount;
      Transform root = c.El.transform;
      if ((c.Extra & 1) == 0) { Transform m = root.Find("magicItem"); if (m) { c.MagicImg = m.GetComponent<Image>(); c.Extra |= 1; } }
      if ((c.Extra & 2) == 0) { Transform s = root.Find("setItem"); if (s) {
          c.SetImg = s.GetComponent<Image>(); c.Extra |= 2; } }
    }
    // These checks run on every call for filled cells, so an overlay that becomes enabled again is
    // turned off on the next Tick.
    if (c.MagicImg && c.MagicImg.enabled) c.MagicImg.enabled = false;
    if (c.SetImg && c.SetImg.enabled) c.SetImg.enabled = false;
    // When the setting is off, every image hidden earlier is enabled again and the cache is reset,
    // so turning the setting back on forces a full rescan.
    if (!Plugin.SlotForeign.Value) { if (c.Foreign.Count > 0) { for (int f = 0; f < c.Foreign.Count; f++) if (c.Foreign[f]) c.Foreign[f].enabled = true; c.Foreign.Clear(); c.ForeignKids = -1; } return; }
    Transform el = c.El.transform;
    // The scan is keyed only on child count. A child that is swapped without changing the count is
    // not picked up.
    if (c.ForeignKids != el.childCount) {
      c.ForeignKids = el.childCount;
      if (Plugin.DebugLog.Value) Plugin.Log.LogInfo("[diag] inventory element " + c.X + "," + c.Y + ": " + Dump(el, 0));
      c.Foreign.Clear();
      for (int kid = 0; kid < el.childCount; kid++) {
        Transform child = el.GetChild(kid); if (Known(c, child)) continue;
        // The list overload fills the shared ForeignTmp scratch list and includes inactive
        // children. Everything under an unknown child is hidden.
        child.GetComponentsInChildren(true, ForeignTmp); c.Foreign.AddRange(ForeignTmp);
      }
    }
    for (int f = 0; f < c.Foreign.Count; f++) if (c.Foreign[f] && c.Foreign[f].enabled) c.Foreign[f].enabled = false;
  }
  /// <summary>Diagnostic dump of an element's hierarchy: names, active state, and the Image of every node.</summary>
  private static string Dump(Transform t, int depth) {
    // Recursion stops at depth 3. Deeper nodes are logged by name only, with no nested braces.
    var sb = new StringBuilder(128); sb.Append(t.name).Append(t.gameObject.activeSelf ? "" : "(off)");
    Image img = t.GetComponent<Image>(); if (img) sb.Append('[').Append(img.enabled ? "img " : "img-off ").Append(img.sprite ? img.sprite.name : "null").Append(' ').Append(img.color).Append(']');
    if (t.childCount > 0 && depth < 3) { sb.Append('{'); for (int i = 0; i < t.childCount; i++) sb.Append(Dump(t.GetChild(i), depth + 1)).Append("; "); sb.Append('}'); }
    return sb.ToString();
  }
  private static readonly List<Image> ForeignTmp = new List<Image>(4);
  /// <summary>
  /// Returns true for the stock InventoryElement parts, this cell's Slot root, children with the
  /// fixed names below (dbgnum is the label created by Numbers), and images claimed through Mark.
  /// </summary>
  private static bool Known(Cellv c, Transform kid) {
    InventoryElement e = c.El;
    if (kid == e.m_icon.transform || kid == e.m_amount.transform || kid == e.m_equiped.transform ||
        kid == e.m_queued.transform || kid == e.m_quality.transform || kid == e.m_food.transform || kid == e.m_dropFocus.transform ||
        kid == e.m_durability.transform || kid == e.m_noteleport.transform || kid == e.m_selected.transform) return true;
    if (c.Slot != null && kid == c.Slot.Root) return true;
    if (kid.name == "binding" || kid.name == "magicItem" || kid.name == "setItem" ||
        kid.name == "slbg" || kid.name == "slov" || kid.name == "sel" || kid.name == "dbgnum") return true;
    return Mark(e, kid);
  }
  private static bool Mark(InventoryElement e, Transform kid) {
    // The component is found by its type name and read through reflection. If it is absent,
    // nothing is marked. If a field is missing, the null-conditional yields null, which never
    // equals a live Image.
    Component sm = e.GetComponent("ShieldMeElementData"); if (!sm) return false;
    Image[] own = kid.GetComponentsInChildren<Image>(true);
    for (int i = 0; i < own.Length; i++) { Type td = sm.GetType();
      if (td.GetField("ShieldImage")?.GetValue(sm) == own[i] || td.GetField("ExcludedImage")?.GetValue(sm) == own[i]) return true; }
    return false;
  }
  /// <summary>The elements InventoryGrid currently calls its own.</summary>
  private static readonly AccessTools.FieldRef<InventoryGrid, List<InventoryElement>> Elements = AccessTools.FieldRefAccess<InventoryGrid, List<InventoryElement>>("m_elements");
  public static List<InventoryElement> ElementsOf(InventoryGrid grid) { return Elements(grid); }
  public GridSkin(Func<Cellv, Placement> place, Func<Cellv, Components.Tip> tips) { _place = place; _tips = tips; }
  /// <summary>Turns the grid's own backing images, masks and scrolling off (or back on).</summary>
  public static void Detach(RectTransform grid, InventoryGrid ig, bool on = true) {
    Image box = grid.GetComponent<Image>(); if (box) box.enabled = !on;
    Image backing = ig.m_gridRoot.GetComponent<Image>(); if (backing) backing.enabled = !on;
    Mask mask = grid.GetComponent<Mask>(); if (mask) mask.enabled = !on;
    RectMask2D mask2 = grid.GetComponent<RectMask2D>(); if (mask2) mask2.enabled = !on;
    ScrollRect scroll = grid.GetComponent<ScrollRect>(); if (scroll) scroll.enabled = !on;
  }

  /// <summary>
  /// Adopted is -1 after a release, so any list counts as stale, even an empty one. A list of the
  /// same length is also stale when its first element is no longer the one adopted at index 0.
  /// </summary>
  public bool Stale(List<InventoryElement> els) { return els.Count != Adopted || (els.Count > 0 && (Cells.Count == 0 || Cells[0].El != els[0])); }

  /// <summary>
  /// A cell whose element is unchanged is skipped. A shorter list releases every cell first, so
  /// indices start fresh.
  /// </summary>
  public void Adopt(InventoryGrid grid, int w, int h) {   // adopt every grid element
    long t = Perf.Begin();
    List<InventoryElement> els = Elements(grid);
    if (Cells.Count > els.Count) ReleaseBody();
    for (int k = Cells.Count; k < els.Count; k++) Cells.Add(new Cellv());
    int pad = Styles.SlotHasHover.Pad;
    if (_selected == null) _selected = Skin.Box(Cell, Cell, Styles.SlotHasHover, pad);
    Inventory inv = grid.GetInventory();
    for (int k = 0; k < els.Count; k++) {
      InventoryElement e = els[k]; Cellv c = Cells[k];
      if (c.El == e) continue;
      // The old element is returned to stock and its slot destroyed before the new element is
      // taken.
      if (c.El) { Restore(c); c.Slot?.Destroy(); }
      Take(c, e, inv, pad);
    }
    Adopted = els.Count;
    if (_map.Length < w * h) _map = new ItemDrop.ItemData[w * h];
    Perf.End(6, t);
  }

  private void Take(Cellv c, InventoryElement e, Inventory inv, int pad) {
    c.El = e; c.Slot = null; c.X = e.Position.x; c.Y = e.Position.y;
    Placement p = _place(c);
    RectTransform rt = (RectTransform)e.transform;
    // A dead placement leaves Slot null, and that null is how Restore, Refit, SetKeys and TickBody
    // tell dead cells apart.
    if (p.Dead) { rt.anchoredPosition = new Vector2(-4000f, 4000f); e.gameObject.SetActive(false); return; }
    // Border off; icon inset with its aspect kept; stock overlays scaled to zero; selected gets our border.
    Image bg = e.GetComponent<Image>();
    // The sprite is kept for Restore, which puts it back with a white colour.
    if (bg) { c.Bg = bg.sprite; bg.sprite = null; bg.color = Palette.Clear; }
    e.m_button.transition = Selectable.Transition.None;
    // Stock offsets are saved before the inset. An inset of 13 px on each side turns a 64 px cell
    // into a 38 px icon area, the size given to Slot below.
    c.IconMin = ((RectTransform)e.m_icon.transform).offsetMin; c.IconMax = ((RectTransform)e.m_icon.transform).offsetMax;
    ((RectTransform)e.m_icon.transform).offsetMin = new Vector2(13f, 13f);
    ((RectTransform)e.m_icon.transform).offsetMax = new Vector2(-13f, -13f);
    e.m_icon.preserveAspect = true;
    // Overlays are scaled to zero rather than deactivated, and Restore scales them back to one.
    e.m_amount.rectTransform.localScale = Vector3.zero;
    e.m_equiped.transform.localScale = Vector3.zero;
    e.m_queued.transform.localScale = Vector3.zero;
    e.m_quality.rectTransform.localScale = Vector3.zero;
    e.m_food.transform.localScale = Vector3.zero;
    e.m_dropFocus.transform.localScale = Vector3.zero;
    e.m_durability.transform.localScale = Vector3.zero;
    Transform kidBind = e.transform.Find("binding");
    if (kidBind) kidBind.localScale = Vector3.zero;
    e.m_noteleport.rectTransform.localScale = Vector3.zero;
    Image sel = e.m_selected.GetComponent<Image>();
    if (sel) {
      c.Sel = sel.sprite; c.SelMin = sel.rectTransform.offsetMin; c.SelMax = sel.rectTransform.offsetMax;
      sel.sprite = _selected; sel.color = Color.white;
      // The border extends pad pixels past the cell on every side.
      sel.rectTransform.offsetMin = new Vector2(-pad, -pad); sel.rectTransform.offsetMax = new Vector2(pad, pad);
    }
    Slot slot = new Slot(rt, Cell, 38, number: p.Number, ownIcon: false, dimEmpty: false, showMax: true);
    if (p.Food) slot.EnableFood();
    slot.NoMax = p.NoMax;
    if (p.GhostSprite) slot.SetGhost(p.GhostSprite, p.GhostSize, Palette.Brass30);
    else if (p.Ghost != null) slot.SetGhost(Icons.Get(p.Ghost), p.GhostSize, Palette.Brass30);
    if (p.Key != null) slot.SetKey(p.Key);
    c.Slot = slot;
    // "VES_Combine" (Virtual Extra Slots) goes on top of our slot.
    if (Ves.On) { Transform vesCombine = ((Transform)rt).Find("VES_Combine"); if (vesCombine) vesCombine.SetAsLastSibling(); }
    if (e.m_tooltip) { e.m_tooltip.m_text = ""; e.m_tooltip.m_topic = ""; }
    UIInputHandler ih = e.GetComponentInChildren<UIInputHandler>(true);
    if (ih) {
      // Local copies bind each closure to this cell and slot. If the tips callback is null,
      // provider is null and no tooltip is shown.
      Slot s = slot; Cellv cell = c; Func<Components.Tip> provider = _tips != null ? () => _tips(cell) : (Func<Components.Tip>)null;
      c.Ih = ih;
      c.Enter = delegate(UIInputHandler hh) {
        s.SetHover(true);
        // _live is null until the first Tick. Until then, the inventory seen at adoption is used.
        Inventory inv2 = _live ?? inv;                          // the grid's own inventory, rebound each Tick
        HoverCell = cell; HoverInv = inv2;
        if (cell.Paired) { BeltFan.Enter(rt, inv2.GetItemAt(cell.X, cell.Y), Slots.PartnerOf(inv2, cell.X, cell.Y)); return; }  // fan instead of showing the other item's tooltip
        if (provider != null) Components.Tooltip.Show(rt, provider, false);
      };
      c.Exit = delegate(UIInputHandler hh) {
        s.SetHover(false);
        // Clearing only when it still names this cell keeps a late exit from wiping a newer hover
        // on another cell.
        if (HoverCell == cell) HoverCell = null;
        Components.Tooltip.Exit(rt);
      };
      ih.m_onPointerEnter += c.Enter;
      ih.m_onPointerExit += c.Exit;
    }
    Vector2 pv = rt.pivot;
    rt.anchorMax = rt.anchorMin = new Vector2(0f, 1f);
    // Anchors are at the top-left, so the placement's top-left offset becomes the pivot's position
    // with y pointing down. For p (10, 20) and pivot (0.5, 0.5), the element goes to (42, -52).
    rt.anchoredPosition = new Vector2(p.X + pv.x * Cell, 0f - (p.Y + (1f - pv.y) * Cell));
  }
  private static void Restore(Cellv c) {   // return an element to the stock layout
    InventoryElement e = c.El;
    // The stored delegates are removed so a later Take does not stack a second pair of handlers.
    if (c.Ih) { c.Ih.m_onPointerEnter -= c.Enter; c.Ih.m_onPointerExit -= c.Exit; }
    c.Ih = null; c.Enter = c.Exit = null;
    if (!e.gameObject.activeSelf) e.gameObject.SetActive(true);
    RectTransform rt = (RectTransform)e.transform;
    Vector2 pv = rt.pivot; rt.anchoredPosition = new Vector2(c.X * Space + pv.x * Cell, -(c.Y * Space + (1f - pv.y) * Cell));
    // Dead cells were only moved and deactivated, so the position and active state set above are
    // all they need.
    if (c.Slot == null) return;   // never skinned
    Image bg = e.GetComponent<Image>();
    if (bg) { bg.sprite = c.Bg; bg.color = Color.white; }
    e.m_button.transition = Selectable.Transition.ColorTint;
    ((RectTransform)e.m_icon.transform).offsetMin = c.IconMin; ((RectTransform)e.m_icon.transform).offsetMax = c.IconMax;
    for (int i = 0; i < c.Foreign.Count; i++) if (c.Foreign[i]) c.Foreign[i].enabled = true;
    c.Foreign.Clear(); c.ForeignKids = -1;
    e.m_amount.rectTransform.localScale = Vector3.one;
    e.m_equiped.transform.localScale = Vector3.one;
    e.m_queued.transform.localScale = Vector3.one;
    e.m_quality.rectTransform.localScale = Vector3.one;
    e.m_food.transform.localScale = Vector3.one;
    e.m_dropFocus.transform.localScale = Vector3.one;
    e.m_durability.transform.localScale = Vector3.one;
    Transform kidBind = e.transform.Find("binding"); if (kidBind) kidBind.localScale = Vector3.one;
    e.m_noteleport.rectTransform.localScale = Vector3.one;
    Image sel = e.m_selected.GetComponent<Image>();
    if (sel) { sel.sprite = c.Sel; sel.rectTransform.offsetMin = c.SelMin; sel.rectTransform.offsetMax = c.SelMax; }
  }

  public void Refit(Inventory inv) {
    int pad = Styles.SlotHasHover.Pad;
    for (int k = 0; k < Cells.Count; k++) {
      Cellv c = Cells[k]; if (!c.El) continue;
      Placement p = _place(c);
      // Moving between dead and live needs a full restore and a new Take, because only Take
      // creates a slot or leaves it out.
      if (p.Dead != (c.Slot == null)) { InventoryElement el = c.El; Restore(c); if (c.Slot != null) c.Slot.Destroy(); Take(c, el, inv, pad); continue; }
      if (p.Dead) continue;
      RectTransform rt = (RectTransform)c.El.transform;
      Vector2 pv = rt.pivot;
      rt.anchoredPosition = new Vector2(p.X + pv.x * Cell, -(p.Y + (1f - pv.y) * Cell));
    }
  }

  public void Release() {
    long t = Perf.Begin();
    ReleaseBody();
    Perf.End(6, t);
  }

  private void ReleaseBody() {
    HoverCell = null;
    for (int k = 0; k < Cells.Count; k++) {
      // El and Slot are cleared before the list is emptied, so no stale Cellv is left referencing
      // an element.
      Cellv c = Cells[k]; if (c.El) Restore(c); if (c.Slot != null) c.Slot.Destroy(); c.El = null; c.Slot = null;
    }
    Cells.Clear(); Adopted = -1;
  }

  public void SetKeys(Func<Cellv, string> key) {
    // Only adopted, live cells are visited. A null key keeps the slot's current key.
    for (int k = 0; k < Adopted; k++) { Cellv c = Cells[k]; if (c.Slot == null) continue; string key1 = key(c); if (key1 != null) c.Slot.SetKey(key1); }
  }

  public void Tick(Inventory inv, Func<int, int, bool> locked) {
    long t = Perf.Begin();
    TickBody(inv, locked);
    Perf.End(15, t);
  }

  private void TickBody(Inventory inv, Func<int, int, bool> locked) {
    _live = inv;                                       // hover resolves at hover time, not at this rebind
    int w = inv.GetWidth(), n = w * inv.GetHeight();
    if (_map.Length < n) _map = new ItemDrop.ItemData[n];
    // Items whose grid position falls outside width * height are dropped by the bounds check.
    for (int i = 0; i < n; i++) _map[i] = null;
    var items = inv.GetAllItems();
    for (int i = 0; i < items.Count; i++) { var it = items[i]; int k = it.m_gridPos.y * w + it.m_gridPos.x; if (k >= 0 && k < n) _map[k] = it; }
    // When this global key is set, no slot shows the no-teleport mark.
    bool coastal = ZoneSystem.instance && ZoneSystem.instance.GetGlobalKey(GlobalKeys.TeleportAll);
    Sprite want = null, wantWhy = null; Vector2i wi = new Vector2i(-1, -1), ri = new Vector2i(-1, -1);
    // Pair icons apply only to a ready player inventory. The partner of the first slot cell is
    // skipped while InventoryView.InLinked reports it.
    if (Slots.IsPlayer(inv) && Slots.Ready(inv)) {
      Vector2i l = Slots.SlotCell(inv, 3), r = Slots.SlotCell(inv, 7);
      ItemDrop.ItemData wl = Slots.PartnerOf(inv, l.x, l.y), wr = Slots.PartnerOf(inv, r.x, r.y);
      if (wl != null && !InventoryView.InLinked(wl)) { want = wl.GetIcon(); wi = l; }
      if (wr != null) { wantWhy = wr.GetIcon(); ri = r; }
    }
    for (int k = 0; k < Adopted; k++) {
      Cellv c = Cells[k];
      if (c.Slot == null) continue;
      int idx = c.Y * w + c.X; ItemDrop.ItemData it = idx < n ? _map[idx] : null;
      c.Slot.SetLocked(locked(c.X, c.Y));
      bool pi = want != null && c.X == wi.x && c.Y == wi.y, pr = wantWhy != null && c.X == ri.x && c.Y == ri.y;
      bool pair = pi || pr;
      c.Slot.SetPair(pi ? want : pr ? wantWhy : null);
      if (pair != c.Paired && c.El) {
        c.Paired = pair; RectTransform ir = c.El.m_icon.rectTransform;
        // side = 28, cut = 21, keep = 43. A paired icon therefore gets offsets (7, 29) and (-29,
        // -7), a 28 px box at the top-left. An unpaired icon returns to the 13 px inset. The
        // offsets change only when the pair flag flips.
        float side = Mathf.Round(0.44f * 64f), cut = 32f - Mathf.Round(0.17f * 64f), keep = 32f + Mathf.Round(0.17f * 64f);
        ir.offsetMin = pair ? new Vector2(cut - side * 0.5f, keep - side * 0.5f) : new Vector2(13f, 13f);
        ir.offsetMax = pair ? new Vector2(cut + side * 0.5f - 64f, keep + side * 0.5f - 64f) : new Vector2(-13f, -13f);
      }
      if (it != null) {
        c.Slot.Set(it);
        // The mark shows only if all-teleport is off, the item is not teleportable, and Pov does
        // not allow the item.
        c.Slot.ShowNoPort(!coastal && !it.m_shared.m_teleportable && !(Pov.On && Pov.Teleports(it)));
        // Overlay hiding runs only for filled cells.
        HideExtra(c);
      } else c.Slot.Clear();
    }
  }
  /// <summary>
  /// Each debug label reads "x,y" and then "#index". A call that turns labels off returns early
  /// when none were shown last time.
  /// </summary>
  public void Numbers(bool on) {
    if (!on && !_dbgAny) return;   // nothing to hide
    bool any = false;
    for (int k = 0; k < Cells.Count; k++) {
      Cellv c = Cells[k];
      if (on && c.El && c.El.gameObject.activeInHierarchy) {
        any = true;
        if (!c.Dbg) {
          if (_dbgStyle == null) _dbgStyle = TextStyle.Bold(15f, new Color(1f, 0.93f, 0.2f, 1f)).Shadow(Color.black, 1f, 3f, 0.6f);
          c.Dbg = Ui.Label(c.El.transform, "dbgnum", _dbgStyle, 0.5f, -30f, 22f, 60f, TextAlignmentOptions.Top);
          c.Dbg.raycastTarget = false;
          c.DbgText = null;
        }
        if (!c.Dbg.gameObject.activeSelf) c.Dbg.gameObject.SetActive(true);
        // Kept as the last child so the label draws over everything the element holds.
        if (c.Dbg.transform.GetSiblingIndex() != c.El.transform.childCount - 1) c.Dbg.transform.SetAsLastSibling();
        string s = c.X + "," + c.Y + "\n#" + k;
        // The label text is set only when it changes.
        if (s != c.DbgText) { c.DbgText = s; c.Dbg.text = s; }
        continue;
      }
      if (c.Dbg && c.Dbg.gameObject.activeSelf) c.Dbg.gameObject.SetActive(false);
    }
    _dbgAny = any;
  }

  /// <summary>Drops hover from every slot and forgets the hovered cell if it is one of ours.</summary>
  public void ClearHover() {
    for (int k = 0; k < Cells.Count; k++) Cells[k].Slot?.SetHover(false);
    // HoverCell is shared across instances, so it is forgotten only when it belongs to this grid.
    if (HoverCell != null && Cells.Contains(HoverCell)) HoverCell = null;
  }
}
}
