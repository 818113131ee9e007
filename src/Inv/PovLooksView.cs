/*
 * Runs the look-changing dialog beside the inventory. Tick is called every frame: it shows or
 * hides the dialog from the _want flag, creates the portrait once, and every quarter second
 * rescans the worn gear and the first eight cells of inventory row 0. When the target's item
 * changes, Rebuild refills the look list and Paint redraws the target cells, the look grid, the
 * apply button and the status line. Clicks on the grid add or drop entries in _pending and _hide,
 * keyed by the target item. Apply turns those entries into _looks and hands them to
 * PovLooks.Apply, and the queue is cleared only on success.
 */
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

using LanlaNia.Core;
using LanlaNia.Hud;
using LanlaNia.Mods;
using LanlaNia.Patches;
using LanlaNia.Theme;
using Ui = LanlaNia.Components.Ui;
using Dialog = LanlaNia.Components.Dialog;
using Slot = LanlaNia.Components.Slot;
using Tb = LanlaNia.Components.Tb;
using GoldButton = LanlaNia.Components.GoldButton;
using ItemData = ItemDrop.ItemData;

namespace LanlaNia.Inv
{
  /// <summary>The transmog wardrobe: pick a worn piece or a hotbar weapon, browse its
  /// looks, queue them and apply, with a live player portrait to rotate.</summary>
  public sealed class PovLooksView
  {
    private const float W = 1000f;
    private const float H = 700f;
    private const float PortW = 300f;
    private const float PortH = 414f;
    private const int Cell = 56;
    private const float Step = 64f;
    private const float RightX = 356f;
    private const float RightW = 616f;
    private const int Cols = 9;
    private const int GridRows = 4;
    /// <summary>
    /// 9 × 4 = 36 look cells per page. SkinTip, Pick and Paint all map grid cell i to list index
    /// _pageAt * 36 + i.
    /// </summary>
    private const int PageSize = Cols * GridRows;
    /// <summary>
    /// Target codes at or above this mark hotbar cells (100 + column), and codes below it mark gear
    /// cells (an index into GearSlots). -1 means no target, and 103 is the fourth hotbar cell.
    /// </summary>
    private const int Hotbar = 100;

    /// <summary>
    /// Slot ids passed to PovLooks for each gear cell, in display order. GearGhosts and SlotWord
    /// use the same index order, so all three must stay aligned.
    /// </summary>
    private static readonly int[] GearSlots =
    {
      0, 1, 2, 3, 6, 8, 7,
    };

    private static readonly string[] GearGhosts =
    {
      "helmet", "tunic", "pants", "cape", "belt", "trinket", "quiver",
    };

    /// <summary>
    /// The last constructed view. Open and Toggle act on it, so they do nothing until one exists.
    /// </summary>
    private static PovLooksView _i;

    private readonly Dialog _dlg;

    private readonly Slot[] _gear = new Slot[GearSlots.Length];
    private readonly Slot[] _weap = new Slot[8];
    private readonly ItemData[] _gearItem = new ItemData[GearSlots.Length];
    private readonly ItemData[] _weapItem = new ItemData[8];
    private readonly List<Slot> _cells = new List<Slot>(PageSize);
    /// <summary>
    /// Scratch list filled by PovLooks.Skins. _shown is what the grid pages through: an optional
    /// Hidden entry first, then unlocked looks, then locked ones.
    /// </summary>
    private readonly List<ItemData> _skins = new List<ItemData>(64);
    private readonly List<ItemData> _shown = new List<ItemData>(64);

    private readonly GoldButton _apply;
    private readonly GoldButton _reset;
    private readonly RawImage _shot;
    private readonly TextMeshProUGUI _gearLabel;
    private readonly TextMeshProUGUI _weapLabel;
    private readonly TextMeshProUGUI _title;
    private readonly TextMeshProUGUI _page;
    private readonly TextMeshProUGUI _status;
    private readonly TextMeshProUGUI _hint;
    private readonly TextMeshProUGUI _now;
    private readonly Tb _prev;
    private readonly Tb _next;
    private object _portrait;
    private bool _want;
    /// <summary>
    /// Set when NewPortrait returned null, so Tick stops retrying it every frame.
    /// </summary>
    private bool _noPortrait;

    /// <summary>Target -> the skin queued for it.</summary>
    private readonly Dictionary<ItemData, ItemData> _pending = new Dictionary<ItemData, ItemData>();
    /// <summary>
    /// For each target item, whether its gear slot allowed hiding when a look was queued. Looks
    /// passes this as the hide flag of each entry.
    /// </summary>
    private readonly Dictionary<ItemData, bool> _hide = new Dictionary<ItemData, bool>();
    /// <summary>
    /// Refilled by Looks from _pending before each Apply and each Paint, and reused to avoid
    /// allocating.
    /// </summary>
    private readonly List<(ItemData target, ItemData effect, bool hide)> _looks = new List<(ItemData, ItemData, bool)>(8);
    private readonly Components.Tip _tip = new Components.Tip();
    /// <summary>
    /// The target item the look list was last built for. Rebuild skips refilling while this still
    /// matches, and Select sets it to null to force a refill.
    /// </summary>
    private ItemData _listFor;
    private int _target = -1;
    private int _pageN;
    private int _pageAt;
    /// <summary>
    /// The next unscaled time at which Tick rescans equipment.
    /// </summary>
    private float _scanAt;
    /// <summary>
    /// The localization stamp last applied. A different Loc.Stamp makes Tick call Relocalize.
    /// </summary>
    private string _lang;

    public static bool Open => _i != null && _i._dlg.Shown;
    /// <summary>
    /// Only flips the wish to be open; Tick decides whether the dialog actually shows.
    /// </summary>
    public static void Toggle()
    {
      if (_i != null)
        _i._want = !_i._want;
    }

    /// <summary>
    /// Builds the layout once, all placed relative to the dialog's content top. It has the portrait
    /// on the left, then the gear row, the weapon row, the title with reset and paging controls,
    /// the look grid, the status line and the apply button.
    /// </summary>
    public PovLooksView(Transform parent)
    {
      _i = this;
      _dlg = new Dialog(parent, "povlooks", W, H, Close);
      var root = _dlg.Panel;
      var top = _dlg.ContentTop;

      var frame = Ui.TL(root, "portframe", Dialog.PadX, top, PortW, PortH);
      var bg = Ui.Stretch(frame, "bg");
      Ui.Img(bg, Skin.Sliced(48, Styles.PanelInner, -1), Color.white).type = Image.Type.Sliced;
      var shotRect = Ui.Stretch(frame, "shot", 3f);
      _shot = shotRect.gameObject.AddComponent<RawImage>();
      _shot.color = Color.white;
      _shot.raycastTarget = true;
      var name = TextStyles.CardLabel;
      var small = TextStyles.Legend;
      _hint = Ui.Label(root, "hint", small, 0, Dialog.PadX, top + PortH + 10f + small.Baseline(), PortW, TextAlignmentOptions.Top);
      _hint.textWrappingMode = TextWrappingModes.Normal;

      _gearLabel = Ui.Label(root, "gl", name, 0, RightX, top + name.Baseline(), RightW, TextAlignmentOptions.TopLeft);
      for (var i = 0; i < _gear.Length; i++)
        _gear[i] = Cellv(root, "g" + i, RightX + i * Step, top + 22, i, GearGhosts[i]);
      _weapLabel = Ui.Label(root, "wl", name, 0, RightX, top + 22 + Cell + 14 + name.Baseline(), RightW, TextAlignmentOptions.TopLeft);
      for (var i = 0; i < _weap.Length; i++)
        _weap[i] = Cellv(root, "w" + i, RightX + i * Step, top + 44 + Cell + 14, Hotbar + i, "swords");

      var y = top + 44 + Cell * 2 + 32f;
      var head = TextStyles.CardTitle;
      _title = Ui.Label(root, "title", head, 0, RightX, y + head.Baseline(), 276f, TextAlignmentOptions.TopLeft);
      _title.textWrappingMode = TextWrappingModes.NoWrap;
      _title.overflowMode = TextOverflowModes.Ellipsis;
      _now = Ui.Label(root, "now", small, 0, RightX, y + 26f + small.Baseline(), 276f, TextAlignmentOptions.TopLeft);
      _now.textWrappingMode = TextWrappingModes.NoWrap;
      _now.overflowMode = TextOverflowModes.Ellipsis;
      _reset = new GoldButton(root, "reset", 170f, ResetTarget, 36, true, TextStyles.BtnDarkText);
      _reset.Root.anchoredPosition = new Vector2(654f, -y);

      _prev = new Tb(root, "prev", "chev", () => Page(-1));
      _next = new Tb(root, "next", "chevr", () => Page(1));
      _prev.Root.anchoredPosition = new Vector2(840f, -y);
      _next.Root.anchoredPosition = new Vector2(
        W - Dialog.PadX - _next.Root.sizeDelta.x, -y);
      _page = Ui.Label(root, "page", name, 0, 840f + _prev.Root.sizeDelta.x, y + (36f - name.Size * 1.3f) * 0.5f + name.Baseline(),
        132f - _prev.Root.sizeDelta.x - _next.Root.sizeDelta.x, TextAlignmentOptions.Top);

      var gy = y + 52f;
      for (var i = 0; i < PageSize; i++)
      {
        // Copies the loop counter so each cell's click and tooltip closures keep their own index.
        // Capturing i directly would leave every closure seeing its final value.
        var idx = i;
        // Cells fill rows of nine, 64 units apart, so i = 10 lands in column 1, row 1.
        var c = new Slot(root, "s" + i, RightX + (i % Cols) * Step, gy + (i / Cols) * Step, Cell, 40, number: null);
        var hit = Ui.Img(c.Root, null, Palette.Clear);
        hit.raycastTarget = true;
        var h = c.Root.gameObject.AddComponent<UIInputHandler>();
        h.m_onPointerEnter = _ => c.SetHover(true);
        h.m_onPointerExit = _ => c.SetHover(false);
        h.m_onLeftClick = _ => Pick(idx);
        Components.Tooltip.Bind(h, c.Root, () => SkinTip(idx));
        _cells.Add(c);
      }

      _status = Ui.Label(root, "status", small, 0, RightX, 592 + small.Baseline(), RightW, TextAlignmentOptions.TopLeft);
      _status.textWrappingMode = TextWrappingModes.NoWrap;
      _status.overflowMode = TextOverflowModes.Ellipsis;
      _apply = new GoldButton(root, "apply", 260f, Apply);
      _dlg.FooterRight = true;
    }

    /// <summary>
    /// Makes one target cell with its placeholder icon. Clicking it selects the target code it was
    /// built with, and hovering shows TargetTip for that code.
    /// </summary>
    private Slot Cellv(RectTransform p, string name, float x, float y, int target, string ghost)
    {
      var c = new Slot(p, name, x, y, Cell, 40, number: null);
      c.SetGhost(Icons.Get(ghost), 24f, Palette.Brass30);
      var hit = Ui.Img(c.Root, null, Palette.Clear);
      hit.raycastTarget = true;
      var h = c.Root.gameObject.AddComponent<UIInputHandler>();
      h.m_onPointerEnter = _ => c.SetHover(true);
      h.m_onPointerExit = _ => c.SetHover(false);
      h.m_onLeftClick = _ => Select(target);
      Components.Tooltip.Bind(h, c.Root, () => TargetTip(target));
      return c;
    }

    private void Close()
    {
      _want = false;
    }

    private Components.Tip TargetTip(int t)
    {
      var it = ItemOf(t);
      if (it == null)
        return Tips.Text(_tip, t >= Hotbar ? string.Format(Loc.PovLooksHotbar, t - Hotbar + 1) : PovGear.Word(SlotWord(t)), PovGear.Word("empty"));
      return Tips.Text(_tip, Localization.instance.Localize(it.m_shared.m_name), PovLooks.Skinnable(it) ? Loc.PovLooksPick : PovGear.Word("unsupported"));
    }

    private Components.Tip SkinTip(int i)
    {
      // Cells past the end of the list on the last page are inactive, and returning null here
      // gives no tooltip.
      var at = _pageAt * PageSize + i;
      if (at >= _shown.Count)
        return null;
      var it = _shown[at];
      if (it == PovLooks.Hidden)
        return Tips.Text(_tip, PovGear.Word("hidden"), PovGear.Word("hiddenTip"));
      return Tips.Text(_tip, Localization.instance.Localize(it.m_shared.m_name), PovLooks.Unlocked(it) ? null : PovGear.Word("lockedTip"));
    }

    /// <summary>
    /// Indexed by gear target, not by GearSlots id, so index 4 gives Belt to match GearGhosts. Any
    /// index past 5 falls through to Quiver.
    /// </summary>
    private static string SlotWord(int t)
    {
      switch (t)
      {
        case 0: return "Helmet";
        case 1: return "Chest";
        case 2: return "Legs";
        case 3: return "Cape";
        case 4: return "Belt";
        case 5: return "Trinket";
        default: return "Quiver";
      }
    }

    /// <summary>
    /// Resolves a target code to the item scanned into that cell. It returns null for -1, for an
    /// empty cell and for a code out of range.
    /// </summary>
    private ItemData ItemOf(int t)
    {
      if (t < 0)
        return null;
      if (t >= Hotbar)
        return t - Hotbar < _weapItem.Length ? _weapItem[t - Hotbar] : null;
      return t < _gearItem.Length ? _gearItem[t] : null;
    }

    private bool CanHide(int t)
    {
      // Hotbar targets never offer hiding. Gear targets ask PovLooks about their GearSlots id.
      return t >= 0 && t < Hotbar && PovLooks.CanHide(GearSlots[t]);
    }

    private void Select(int t)
    {
      // Going back to page 0 and clearing _listFor makes Rebuild refill the list, even when the
      // same item is selected again.
      _target = t;
      _pageAt = 0;
      _listFor = null;
      Rebuild();
    }

    private void Page(int d)
    {
      // _pageN is at least 1, so the clamp range is never empty.
      _pageAt = Mathf.Clamp(_pageAt + d, 0, _pageN - 1);
      Paint();
    }

    private void Pick(int i)
    {
      var it = ItemOf(_target);
      var at = _pageAt * PageSize + i;
      if (it == null || at >= _shown.Count)
        return;
      var pick = _shown[at];
      var p = Player.m_localPlayer;
      Click.Play();
      // Clicking the look the item already wears, or clicking its queued pick again, removes the
      // item from the queue instead of queuing a change.
      if (PovLooks.Same(PovLooks.Look(p, it), pick) || (_pending.TryGetValue(it, out var was) && PovLooks.Same(was, pick)))
      {
        // Back to what it wears - nothing queued.
        _pending.Remove(it);
        _hide.Remove(it);
      }
      else
      {
        _pending[it] = pick;
        _hide[it] = CanHide(_target);
      }
      Paint();
    }

    private void ResetTarget()
    {
      var it = ItemOf(_target);
      if (it == null)
        return;
      _pending.Remove(it);
      _hide.Remove(it);
      // Drops any queued pick, then hands the item straight to PovLooks.Reset, outside the Apply
      // queue.
      PovLooks.Reset(Player.m_localPlayer, it);
      Paint();
    }

    private void Apply()
    {
      var p = Player.m_localPlayer;
      if (!p)
        return;
      Looks(p);
      // Apply returns null on success, or a word key that PovGear.Word turns into the shown
      // message.
      var why = PovLooks.Apply(p, _looks);
      // A refusal keeps the queue so the player can try again; success clears it.
      if (why != null)
      {
        p.Message(MessageHud.MessageType.Center, PovGear.Word(why));
        Paint();
        return;
      }
      p.Message(MessageHud.MessageType.Center, PovGear.Word("transmogDone"));
      _pending.Clear();
      _hide.Clear();
      Paint();
    }

    private void Looks(Player p)
    {
      _looks.Clear();
      var inv = p.GetInventory();
      // Only queued items still in the player's inventory are sent. Entries for items that have
      // left stay in _pending until the queue is cleared.
      foreach (var kv in _pending)
        if (inv.ContainsItem(kv.Key))
          _looks.Add((kv.Key, kv.Value, _hide.TryGetValue(kv.Key, out var h) && h));
    }

    /// <summary>
    /// Given to the portrait as a callback so it can ask which look is queued for an item. It
    /// returns null when nothing is queued.
    /// </summary>
    private ItemData TryOn(ItemData item)
    {
      return item != null && _pending.TryGetValue(item, out var pick) ? pick : null;
    }

    private bool Scan(Player p)
    {
      var fresh = false;
      var inv = p.GetInventory();
      for (var i = 0; i < _gear.Length; i++)
      {
        var it = PovLooks.Item(p, GearSlots[i]);
        // The fifth gear cell (Belt) falls back to a second slot id when the first slot is empty.
        if (i == 4 && it == null)
          it = PovLooks.Item(p, 9);
        // Items are compared by reference, so a different item object in the same slot counts as a
        // change.
        if (it != _gearItem[i])
        {
          _gearItem[i] = it;
          fresh = true;
        }
      }
      for (var i = 0; i < _weap.Length; i++)
      {
        // Weapon cells mirror columns 0–7 of inventory row 0.
        var it = inv.GetItemAt(i, 0);
        if (it != _weapItem[i])
        {
          _weapItem[i] = it;
          fresh = true;
        }
      }
      return fresh;
    }

    private void Rebuild()
    {
      var it = ItemOf(_target);
      // Refills only when the target resolves to a different item object. A rescan that leaves the
      // target's item in place keeps both the list and the current page.
      if (it != _listFor)
      {
        _listFor = it;
        _shown.Clear();
        if (it != null && PovLooks.Skinnable(it))
        {
          PovLooks.Skins(it, _skins);
          // The Hidden entry goes first, so it sits in the top-left cell of page 1.
          if (CanHide(_target))
            _shown.Add(PovLooks.Hidden);
          for (var i = 0; i < _skins.Count; i++)
            if (PovLooks.Unlocked(_skins[i]))
              _shown.Add(_skins[i]);
          for (var i = 0; i < _skins.Count; i++)
            if (!PovLooks.Unlocked(_skins[i]))
              _shown.Add(_skins[i]);
        }
        // Ceiling division with a floor of one page: 0 looks give 1 page, 36 give 1 and 37 give 2.
        _pageN = Mathf.Max(1, (_shown.Count + PageSize - 1) / PageSize);
        // Keeps the current page valid when the new list is shorter.
        _pageAt = Mathf.Clamp(_pageAt, 0, _pageN - 1);
      }
      Paint();
    }

    private void Paint()
    {
      var p = Player.m_localPlayer;
      if (!p)
        return;

      for (var i = 0; i < _gear.Length; i++)
        PaintTarget(_gear[i], _gearItem[i], i);
      for (var i = 0; i < _weap.Length; i++)
        PaintTarget(_weap[i], _weapItem[i], Hotbar + i);

      var it = ItemOf(_target);
      var look = it != null ? PovLooks.Look(p, it) : null;
      var tried = TryOn(it);
      _title.text = it != null ? Localization.instance.Localize(it.m_shared.m_name) : PovGear.Word("choose");
      // With no look set, the "now" line shows the reset word; for the Hidden marker it shows the
      // hidden word.
      _now.text = it == null ? "" :
        !PovLooks.Skinnable(it) ? PovGear.Word("unsupported") :
        string.Format(Loc.PovLooksNow, look == null ? PovGear.Word("reset") : look == PovLooks.Hidden ? PovGear.Word("hidden") : Localization.instance.Localize(look.m_shared.m_name));
      _reset.SetEnabled(it != null && look != null);

      for (var i = 0; i < _cells.Count; i++)
      {
        var c = _cells[i];
        var at = _pageAt * PageSize + i;
        var has = at < _shown.Count;
        if (c.Root.gameObject.activeSelf != has)
          c.Root.gameObject.SetActive(has);
        if (!has)
          continue;
        var cellLook = _shown[at];
        var hidden = cellLook == PovLooks.Hidden;
        // A queued pick takes precedence over the worn look for highlighting. Hidden is matched by
        // reference only, and PovLooks.Same is consulted only when neither side is the Hidden
        // marker.
        var selected = tried != null
          ? tried == cellLook || (!hidden && tried != PovLooks.Hidden && PovLooks.Same(tried, cellLook))
          : look != null && (look == cellLook || (!hidden && look != PovLooks.Hidden && PovLooks.Same(look, cellLook)));
        c.SetIcon(hidden ? Phosphor.Get("eye-slash") : cellLook.GetIcon(), selected);
        // Locked looks are drawn dimmed and translucent, while the Hidden entry keeps full colour.
        c.SetTint(cellLook == PovLooks.Hidden || PovLooks.Unlocked(cellLook) ? Color.white : new Color(0.6f, 0.6f, 0.6f, 0.55f));
      }
      _page.text = (_pageAt + 1) + " / " + _pageN;
      _prev.SetEnabled(_pageAt > 0);
      _next.SetEnabled(_pageAt < _pageN - 1);

      Looks(p);
      // Reasons are checked in order: nothing queued, then the first refusal from
      // PovLooks.Refusal, then fewer runes than queued looks. The first reason found disables
      // Apply and is shown in the status line.
      var why = _looks.Count == 0 ? "selectLook" : null;
      for (var i = 0; why == null && i < _looks.Count; i++)
        why = PovLooks.Refusal(p, _looks[i].target, _looks[i].effect, _looks[i].hide);
      var have = PovLooks.Runes(p);
      // For example, 3 queued looks with 2 runes give noRune.
      if (why == null && have < _looks.Count)
        why = "noRune";
      _apply.SetLabel(string.Format(Loc.PovLooksApply, _looks.Count, have));
      // Widens the button for longer localized labels, but never below 220.
      _apply.SetWidth(Mathf.Max(220f, _apply.Prefer(_apply.Text.text)));
      _apply.SetEnabled(why == null);
      _dlg.LayoutFooter(_apply, 12f);

      _status.text = why != null ? PovGear.Word(why) : string.Format(Loc.PovLooksPicked, _looks.Count);
    }

    private void PaintTarget(Slot c, ItemData it, int t)
    {
      if (it == null)
        c.Clear();
      else
        c.SetIcon(it.GetIcon(), t == _target);
      // Muted marks an item that is present but cannot take a look.
      c.SetMuted(it != null && !PovLooks.Skinnable(it));
    }

    private void Relocalize()
    {
      _lang = Loc.Stamp;
      _dlg.SetTitle(Loc.PovLooks, Loc.CloseBtn);
      _gearLabel.text = Loc.PovLooksGear;
      _weapLabel.text = Loc.PovLooksWeapons;
      _reset.SetLabel(PovGear.Word("reset"));
      _hint.text = Loc.PovLooksRotate;
    }

    public void Tick()
    {
      var p = Player.m_localPlayer;
      // Forces the dialog shut when the player is gone, the inventory is closed, or the feature is
      // not owned or not active.
      if (_want && (!p || !HudRoot.InventoryOpen || !PovGear.Owns || !Plugin.Active))
        _want = false;
      _dlg.Show(_want);
      _dlg.Tick();
      if (!_dlg.Shown)
      {
        // Once the dialog is down, the portrait is hidden. This branch runs only after a portrait
        // exists, and queued picks are dropped only when the view is no longer wanted.
        if (_portrait != null)
        {
          PovLooks.PortraitHide(_portrait);
          if (!_want && _pending.Count > 0)
          {
            _pending.Clear();
            _hide.Clear();
          }
        }
        return;
      }

      if (_lang != Loc.Stamp)
        Relocalize();
      if (_portrait == null && !_noPortrait)
      {
        _portrait = PovLooks.NewPortrait(_shot, TryOn);
        _noPortrait = _portrait == null;
      }

      if (Time.unscaledTime >= _scanAt)
      {
        _scanAt = Time.unscaledTime + 0.25f;
        // A pass with no target yet builds the list even if the scan found no change.
        if (Scan(p) || _target < 0)
        {
          // A gear target whose item disappeared moves to the first skinnable gear cell. A hotbar
          // target stays selected even when its cell empties.
          if (_target < 0 || (ItemOf(_target) == null && _target < Hotbar))
            _target = FirstTarget();
          Rebuild();
        }
      }
      // Runs on every shown frame, unlike the throttled scan.
      PovLooks.PortraitTick(_portrait, p);
    }

    private int FirstTarget()
    {
      // Returns the first gear cell holding a skinnable item, or cell 0 if none does.
      for (var i = 0; i < _gearItem.Length; i++)
        if (PovLooks.Skinnable(_gearItem[i]))
          return i;
      return 0;
    }
  }
}
