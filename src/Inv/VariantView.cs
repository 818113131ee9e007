using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using LanlaNia.Components;
using LanlaNia.Core;

namespace LanlaNia.Inv;

public sealed class VariantView
{
  static VariantDialog? _pending; static ItemDrop.ItemData? _pendingItem;

  const int Cell = 64, Cols = 5; const float Gap = 8;

  readonly InventoryGui _gui;
  readonly Dialog _dlg;
  readonly System.Collections.Generic.List<Slot> _cells = new(8);

  public bool Shown => _dlg.Shown;
  CanvasGroup? _vanilla;
  VariantDialog? _dialog;
  int _count, _hover = -1;
  string? _lang;

  // RPC-driven; the window opens from the next frame only.

  public VariantView(InventoryGui gui, Transform parent)
  {
    _gui = gui;
    // Without a star, so no close ✕ and no title drag.
    _dlg = new(parent, "variant", 408, 260, Cancel, false, true);
  }

  // Patched: VariantDialog.Show.

  public static void Requested(VariantDialog dialog, ItemDrop.ItemData item)
  { _pending = dialog; _pendingItem = item; }

  void Open(VariantDialog dialog, ItemDrop.ItemData item)
  {
    _dialog = dialog;
    // Capped by the icon count, so a variant without an icon never gets a cell.
    _count = Mathf.Min(item.m_shared.m_variants, item.m_shared.m_icons?.Length ?? 0);

    // A grid that's too big overflows the panel; too small cramps it.
    int rows = Mathf.Max(1, (_count + Cols - 1) / Cols);
    // For example 7 variants give 2 rows and 5 columns; 3 variants give 1 row of 3.
    int cols = Mathf.Min(Cols, _count);
    // 28 is the side margin on each side; with 5 columns that is 56 + 320 + 32 = 408.
    float minW = 2 * 28 + cols * Cell + (cols - 1) * Gap;
    float h = _dlg.ContentTop + rows * (Cell + Gap) - Gap + 18 + 50 + 28;

    if (_lang != Loc.Stamp) Relocalize();
    _dlg.SetSize(Mathf.Max(minW, 320), h);
    // Centres the grid inside the panel when the 320 minimum makes it wider than the cells need.
    float offX = 28 + (_dlg.InnerW - (cols * Cell + (cols - 1) * Gap)) * 0.5f;

    int selected = CraftState.SelectedVariant(_gui);
    for (int i = 0; i < _count; i++)
    {
      var c = GetCell(i);
      c.Root.anchoredPosition = new(offX + (i % Cols) * (Cell + Gap),
        -(_dlg.ContentTop + (i / Cols) * (Cell + Gap)));
      var icons = item.m_shared.m_icons!;
      c.SetIcon(i < icons.Length ? icons[i] : null, i == selected);
      c.SetHover(false);
    }
    // Cells are reused across openings; the ones past this item's count are hidden, not destroyed.
    for (int i = _count; i < _cells.Count; i++) _cells[i].Root.gameObject.SetActive(false);

    _hover = -1;
    // The pick to open on with LT; the window settles on it once shown.
    _dlg.PadDefault = _count > 0 ? _cells[Mathf.Clamp(selected, 0, _count - 1)].Root : null;
    _want = true;
  }

  Slot GetCell(int i)
  {
    if (i < _cells.Count)
    {
      var s = _cells[i];
      if (!s.Root.gameObject.activeSelf) s.Root.gameObject.SetActive(true);
      return s;
    }
    var cell = new Slot(_dlg.Panel, "v" + i, 0, 0, Cell, 44);
    Ui.Img(cell.Root, null, Palette.Clear).raycastTarget = true;   // empty frame takes hover too
    var h = cell.Root.gameObject.AddComponent<UIInputHandler>();
    // Copied so each handler keeps its own index rather than the loop variable.
    int idx = i;
    h.m_onPointerEnter = (_) => { _hover = idx; cell.SetHover(true); };
    // Clears the hover only if it still points here, so entering the next cell before leaving this
    // one keeps it.
    h.m_onPointerExit = (_) => { if (_hover == idx) _hover = -1; cell.SetHover(false); };
    h.m_onLeftClick = (_) => Pick(idx);
    _cells.Add(cell);
    return cell;
  }

  /// The chosen pick: vanilla fires this when its own button is clicked.
  static readonly System.Action<VariantDialog, int> Clicked =
    AccessTools.MethodDelegate<System.Action<VariantDialog, int>>(
      AccessTools.Method(typeof(VariantDialog), "OnClicked"), null, true)!;
  void Pick(int i)
  {
    // Clearing _want first stops a second click from sending a second pick.
    if (!Plugin.Active || !_want || !_dialog) return;
    _want = false;
    Clicked(_dialog, i);
  }

  void Cancel()
  {
    _want = false;
    // His own cancel: declines without cancelling the craft.
    if (_dialog) _dialog.OnClose();
  }

  void Relocalize()
  {
    _lang = Loc.Stamp;
    _dlg.SetTitle(Loc.Variant, Loc.Cancel);
  }

  bool _want;

  // Read every inventory frame: it's all state, and his RPC callback
  // runs him on his own time anyway.
  public void Tick(bool applied)
  {
    var vanilla = _gui.m_variantDialog;
    if (vanilla)
    {
      // The vanilla dialog is hidden by alpha and raycast blocking instead of being deactivated,
      // so it keeps running and still receives the pick.
      if (!_vanilla) _vanilla = vanilla.GetComponent<CanvasGroup>() ?? vanilla.gameObject.AddComponent<CanvasGroup>();
      bool gone = applied && Plugin.Active;
      // Written only on change, so nothing is reassigned every frame.
      if (_vanilla!.alpha != (gone ? 0 : 1))
      { _vanilla.alpha = gone ? 0 : 1; _vanilla.blocksRaycasts = !gone; _vanilla.interactable = !gone; }
    }

    if (_pending)
    {
      // A request made while not applied is dropped, not kept for later.
      if (applied && Plugin.Active) Open(_pending, _pendingItem!);
      _pending = null;
      _pendingItem = null;
    }
    // Closes when the vanilla dialog is gone or the inventory hides, so the grid never outlives
    // the request.
    if (_want && (!Plugin.Active || !applied || !_dialog || !_dialog.gameObject.activeSelf
      || !InventoryGui.IsVisible()))
      _want = false;

    _dlg.Show(_want);
    _dlg.Tick();
    if (!_dlg.Shown) return;
    if (_lang != Loc.Stamp) Relocalize();
  }
}
