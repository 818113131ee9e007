/*
 * Runs the item index window: a searchable, filterable grid of every known item and a detail
 * column listing the recipes that make or use the selected item. Show and Toggle create one shared
 * instance on demand, and Ready builds its UI once. After that, Update runs every frame: it
 * handles the open key and Esc, rescales the dialog and tooltip layer, and re-filters when the
 * search, chips or the index version change. It then rebuilds the recipe list when a selection,
 * view or station has marked it dirty, lays out recipe rows within a time budget, and moves the
 * pooled grid cells to the scrolled position. Navigation keeps a back/forward history capped at 80
 * entries.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using BepInEx.Logging;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Inv;
using LanlaNia.Mods;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.Hud
{
  // VNEI. A searchable item index with a recipe view drawn with the world's own icons.
  //
  // The item list is virtualised: a fixed pool of cells slid beneath a clipping mask,
  // so a long list costs the same as a short one. The window draws on its own overlay
  // canvas, so the tooltip layer is scaled back to the game canvas's size.
  public sealed class VneiView : MonoBehaviour
  {
    /// <summary>
    /// The one live instance, set by Create; every static entry point goes through it.
    /// </summary>
    private static VneiView _i;

    // Layout, in dialog-local units.
    private const float W = 1260f;
    /// <summary>
    /// Dialog height; W and H are the dialog's size in the units the dialog is laid out in.
    /// </summary>
    private const float H = 820f;
    /// <summary>
    /// Width of the left column, which holds the search box, type chips and grid.
    /// </summary>
    private const float LeftW = 600f;
    private const float ColGap = 30f;
    private const int Cell = 52;
    private const float CellGap = 4f;
    private const float MiniCell = 46f;
    /// <summary>
    /// One grid step: a 52-unit cell plus a 4-unit gap, giving 56 units. Both the grid and the
    /// recipe rows advance by this step.
    /// </summary>
    private const float MiniStep = Cell + CellGap;
    private const float LineH = 76f;          // a recipe line: mini cell, caption beneath, gap
    private const float RowGap = 8f;
    private const int TypeCount = 7;          // + favourites, appended as the last chip

    // ---- Root.

    private RectTransform _host;
    /// <summary>
    /// Tooltip layer. It is a sibling of the host and is kept last, so tooltips draw above the
    /// dialog, scaled to the game canvas's size.
    /// </summary>
    private RectTransform _tips;
    /// <summary>
    /// The game HUD's canvas, if one was found at build time. Update uses its root scale to size
    /// the tooltip layer.
    /// </summary>
    private Canvas _game;
    private Dialog _dlg;

    // ---- Left column.

    private SearchBox _search;
    private ChipGroup _types;
    private ScrollBox _grid;
    private ScrollBox _list;

    // ---- Right column.

    private Seg _views;
    private ChipGroup _stationChips;
    private Slot _icon;
    private TextMeshProUGUI _name;
    private TextMeshProUGUI _sub;
    private TextMeshProUGUI _desc;
    private TextMeshProUGUI _count;
    private TextMeshProUGUI _empty;
    private TextMeshProUGUI _noRecipes;
    private TextMeshProUGUI _wait;
    private TextMeshProUGUI _hint;

    private Tb _back;
    private Tb _fwd;
    private Tb _star;
    private bool _favOnly;
    private readonly bool[] _typeOn = new bool[TypeCount];
    /// <summary>
    /// Maps chip index to item type: chip i filters type TypeOrder[i], so type 0 ("other") sits
    /// last. Filter reverses the mapping with Array.IndexOf.
    /// </summary>
    private static readonly int[] TypeOrder = { 1, 2, 3, 4, 5, 6, 0 };

    private VItem _sel;
    private VItem _station;              // null = all stations
    private readonly List<VItem> _hist = new List<VItem>(64);
    /// <summary>
    /// Index into _hist of the current entry; -1 while nothing has been selected.
    /// </summary>
    private int _hi = -1;

    private int _view;                   // 0 all, 1 obtain, 2 use
    private string _lang;
    private string _term = "";
    /// <summary>
    /// Number of grid columns, fixed at build time. With LeftW 600 and a 56-unit step this is
    /// floor(590/56) = 10.
    /// </summary>
    private int _cols;

    // ---- The virtualised item list.

    private readonly List<GridCell> _cells = new List<GridCell>(128);
    /// <summary>
    /// The filtered items in index order. Virtualize reads cells from here by row and column.
    /// </summary>
    private readonly List<VItem> _shown = new List<VItem>(4096);

    // ---- The recipe list.

    private readonly List<VRecipe> _recipes = new List<VRecipe>(32);
    private readonly List<VItem> _stations = new List<VItem>(8);
    private readonly List<RowUi> _rows = new List<RowUi>(32);

    private bool _open;
    /// <summary>
    /// Frame on which SetOpen last changed state. Update ignores the open key and Esc on that
    /// frame, so a Show or Toggle call and a key press in the same frame do not undo each other.
    /// </summary>
    private int _toggleFrame = -10;
    /// <summary>
    /// Frame on which the window last closed. The Open property stays true for one more frame after
    /// this one.
    /// </summary>
    private int _closedFrame = -10;
    private bool _built;
    /// <summary>
    /// Set once a build throws; Ready then never tries again.
    /// </summary>
    private bool _failed;
    private bool _recipesDirty;

    /// <summary>
    /// The index version last filtered against. Setting it to -1 forces Filter on the next visible
    /// frame, because no real version matches it.
    /// </summary>
    private int _dataVersion = -1;
    /// <summary>
    /// The first grid row Virtualize last painted; -1 forces a repaint.
    /// </summary>
    private int _firstRow = -1;

    private Vector2 _size;
    private float _scale;
    private float _listW;              // the recipe rows' width, kept for relayout

    private float _rightX, _rightW;
    private ScrollBox _stBox;
    private readonly Tip _selTip = new Tip();

    private readonly Stopwatch _clock = new Stopwatch();
    /// <summary>
    /// The tooltip-layer scale last applied; starts at -1 so the first frame always applies one.
    /// </summary>
    private float _tipK = -1f;

    //  ------------------------------------------------------------------
    //  Lifecycle
    //  ------------------------------------------------------------------

    public static bool Open { get { return _i && _i._built && (_i._open || Time.frameCount - _i._closedFrame <= 1); } }
    /// <summary>
    /// The tooltip parent to use while the window is open and its dialog is showing; null
    /// otherwise.
    /// </summary>
    public static Transform TipHost { get { return (_i && _i._built && _i._open && _i._dlg.Shown) ? (Transform)_i._tips : null; } }

    /// <summary>
    /// Makes the shared instance once. It is skipped on a dedicated server, kept across scene
    /// loads, and handed to HotReload.Track. The UI itself is built later, by Ready.
    /// </summary>
    public static void Create()
    {
      if (_i || Plugin.Dedicated)
      {
        return;
      }
      var go = new GameObject("LanlaNia_Vnei", typeof(RectTransform));
      HotReload.Track(go);
      UnityEngine.Object.DontDestroyOnLoad(go);
      _i = go.AddComponent<VneiView>();
    }

    /// <summary>
    /// Opens the window and, when an item is given, navigates to it. This does nothing if the UI
    /// cannot be built yet.
    /// </summary>
    public static void Show(VItem item = null)
    {
      Create();
      if (!_i || !_i.Ready())
      {
        return;
      }
      _i.SetOpen(true);
      if (item != null)
      {
        _i.Navigate(item);
      }
    }

    /// <summary>
    /// Flips the open state, building the UI first if needed.
    /// </summary>
    public static void Toggle()
    {
      Create();
      if (!_i || !_i.Ready())
      {
        return;
      }
      _i.SetOpen(!_i._open);
    }

    /// <summary>
    /// Builds the UI on first use and reports whether it exists. It returns false without trying
    /// while the HUD root is not built or the index data is unavailable. A failed build is logged,
    /// its partial children are destroyed, and _failed stops any retry.
    /// </summary>
    private bool Ready()
    {
      if (_built)
      {
        return true;
      }
      if (_failed || !HudRoot.Built || !VneiData.Available)
      {
        return false;
      }
      try
      {
        Build();
        _built = true;
      }
      catch (Exception e)
      {
        _failed = true;
        Plugin.Log.LogError("TalmeVik UI: VNEI window build failed: " + e);
        for (int i = transform.childCount - 1; i >= 0; i--)
        {
          UnityEngine.Object.Destroy(transform.GetChild(i).gameObject);
        }
      }
      return _built;
    }

    /// <summary>
    /// Creates the overlay canvas and the whole widget tree. Positions are in dialog units measured
    /// down from the top, which is why y values are negated. The host is left inactive until
    /// SetOpen shows it.
    /// </summary>
    private void Build()
    {
      // The window draws on its own overlay canvas at a fixed pixel scale. Update does its own
      // scaling through _host.localScale.
      Canvas canvas = gameObject.GetComponent<Canvas>() ?? gameObject.AddComponent<Canvas>();
      canvas.renderMode = RenderMode.ScreenSpaceOverlay;
      canvas.sortingOrder = 30900;

      CanvasScaler scaler = gameObject.GetComponent<CanvasScaler>() ?? gameObject.AddComponent<CanvasScaler>();
      scaler.uiScaleMode = CanvasScaler.ScaleMode.ConstantPixelSize;
      scaler.scaleFactor = 1f;
      // Matches the game canvas's pixels-per-unit so sliced sprites look the same, falling back to
      // 50 when no game canvas is found.
      Canvas temp = HudRoot.Root ? HudRoot.Root.GetComponentInParent<Canvas>() : null;
      scaler.referencePixelsPerUnit = temp ? temp.rootCanvas.referencePixelsPerUnit : 50f;

      if (!gameObject.GetComponent<GraphicRaycaster>())
      {
        gameObject.AddComponent<GraphicRaycaster>();
      }

      _host = Ui.Node(transform, "host");
      _host.pivot = _host.anchorMin = _host.anchorMax = new Vector2(0.5f, 0.5f);
      // The dialog's close action routes through SetOpen(false), so it goes through the same close
      // path as the open key and Esc.
      _dlg = new Dialog(_host, "vnei", W, H, () => SetOpen(false), false, true);

      _tips = Ui.Node(transform, "tips");
      _tips.pivot = _tips.anchorMin = _tips.anchorMax = new Vector2(0.5f, 0.5f);

      _game = temp;

      float y = _dlg.ContentTop;
      float h = _dlg.ContentH;

      // ---- Left column: the index.

      _search = new SearchBox(_dlg.Panel, "search", LeftW, "search");
      _search.Root.anchoredPosition = new Vector2(28f, -y);
      // A search edit only stores the trimmed term and invalidates the data version. The filtering
      // itself happens in Update's next pass.
      _search.Changed += v =>
      {
        _term = (v ?? "").Trim();
        _dataVersion = -1;
      };

      _types = new ChipGroup(_dlg.Panel, "types", TypeLabels(), LeftW, OnType);
      _types.Root.anchoredPosition = new Vector2(28f, -(y + 32f + 10f));
      for (int i = 0; i < TypeCount; i++)
      {
        _typeOn[i] = true;
      }

      // The vertical stack in the left column is search box (32) and gap (10), chips and gap (10),
      // then the count line. The grid fills whatever height is left.
      float cy = y + 32f + 10f + _types.Height + 10f;
      TextStyle st = Theme.TextStyles.Legend;
      _count = Ui.Label(_dlg.Panel, "count", st, 0f, 32f, cy + st.Baseline(1.3f), LeftW, TextAlignmentOptions.TopLeft);
      _count.color = Palette.Rgba(169, 156, 134, 0.75f);
      cy += st.Size * 1.3f + 6f;

      float gh = y + h - cy;
      float gs = MiniStep;
      _cols = Mathf.Max(1, Mathf.FloorToInt((LeftW - 10f) / gs));
      // The grid scrolls by two cell steps per wheel notch.
      _grid = new ScrollBox(_dlg.Panel, "grid", LeftW - 8f, gh, gs * 2f);
      _grid.Place(28f, cy, LeftW - 8f, gh, 6f);

      _empty = Ui.Label(_dlg.Panel, "empty", st, 0f, 36f, cy + 20f + st.Baseline(1.3f), LeftW - 20f, TextAlignmentOptions.TopLeft);
      _empty.color = Palette.Rgba(169, 156, 134, 0.75f);
      _empty.textWrappingMode = TextWrappingModes.Normal;
      _wait = Ui.Label(_dlg.Panel, "wait", st, 0f, 36f, cy + 20f + st.Baseline(1.3f), LeftW - 20f, TextAlignmentOptions.TopLeft);
      _wait.color = Palette.Rgba(169, 156, 134, 0.75f);
      _wait.textWrappingMode = TextWrappingModes.Normal;

      // ---- Right column: the detail.

      Ui.Img(Ui.TL(_dlg.Panel, "div", 28f + LeftW + ColGap * 0.5f, y, 1f, h), null, Palette.Rgba(214, 178, 110, 0.14f));
      // The right column starts after the left column and half a gap either side of the divider,
      // and takes the rest of the inner width.
      _rightX = 28f + LeftW + ColGap;
      _rightW = _dlg.InnerW - LeftW - ColGap;

      _icon = new Slot(_dlg.Panel, "icon", _rightX, y, 64, 54);
      TextStyle nameStyle = TextStyle.Display(22f, Palette.Gold, 14f);
      _name = Ui.Label(_dlg.Panel, "name", nameStyle, 0f, _rightX + 76f, y + 2f + nameStyle.Baseline(1.3f), _rightW - 76f - 130f, TextAlignmentOptions.TopLeft);
      _name.overflowMode = TextOverflowModes.Ellipsis;
      _name.textWrappingMode = TextWrappingModes.NoWrap;
      _sub = Ui.Label(_dlg.Panel, "sub", st, 0f, _rightX + 76f, y + 2f + nameStyle.Size * 1.3f + 4f + st.Baseline(1.3f),
        _rightW - 76f - 130f, TextAlignmentOptions.TopLeft);
      _sub.color = Palette.Rgba(169, 156, 134, 0.8f);
      _sub.overflowMode = TextOverflowModes.Ellipsis;
      _sub.textWrappingMode = TextWrappingModes.NoWrap;

      TextStyle ds = TextStyle.Body(14f, Palette.Linen);
      _desc = Ui.Label(_dlg.Panel, "desc", ds, 0f, _rightX, y + 76f + ds.Baseline(1.3f), _rightW, TextAlignmentOptions.TopLeft);
      _desc.textWrappingMode = TextWrappingModes.Normal;
      _desc.overflowMode = TextOverflowModes.Ellipsis;
      _desc.rectTransform.sizeDelta = new Vector2(_rightW, ds.Size * 1.3f * 3f);

      _star = new Tb(_dlg.Panel, "fav", "star", ToggleFavorite, () => Tips.Text(_selTip, Loc.VneiFavorite, null));
      _back = new Tb(_dlg.Panel, "back", "chevr", GoBack);
      _fwd = new Tb(_dlg.Panel, "fwd", "chevr", GoForward);
      PlaceTb(_star, 0);
      PlaceTb(_fwd, 1);
      PlaceTb(_back, 2);
      _star.SetLabel(null);
      _fwd.SetLabel(null);
      _back.SetLabel(null);
      // Back and forward share the chevron icon; back is rotated 180 degrees to point the other
      // way.
      _back.Root.Find("i").localRotation = Quaternion.Euler(0f, 0f, 180f);

      _views = new Seg(_dlg.Panel, "views", new[] { "layers", "hammer", "ore" }, OnView);
      _views.Root.pivot = _views.Root.anchorMin = _views.Root.anchorMax = new Vector2(0f, 1f);
      // The view switch sits below the three-line description box, 14 units under it.
      _views.Root.anchoredPosition = new Vector2(_rightX, -(y + 76f + ds.Size * 1.3f * 3f + 14f));

      _hint = Ui.Label(_dlg.Panel, "hint", st, 0f, 28f, 767f - st.Size * 0.65f + st.Baseline(1.3f),
        480f, TextAlignmentOptions.TopLeft);
      _hint.overflowMode = TextOverflowModes.Ellipsis;
      _hint.textWrappingMode = TextWrappingModes.NoWrap;
      _hint.color = Palette.Rgba(169, 156, 134, 0.6f);

      // The recipe list is created inside RebuildStations, so this must run before _noRecipes is
      // parented to _list.Content.
      RebuildStations();

      // The "no recipes" note lives inside the recipe list's content, so it scrolls with the list
      // and is hidden by default.
      _noRecipes = Ui.Label(_list.Content, "empty2", st, 0f, 8f, 16f + st.Baseline(1.3f), _rightW - 24f, TextAlignmentOptions.TopLeft);
      _noRecipes.color = Palette.Rgba(169, 156, 134, 0.75f);
      _noRecipes.gameObject.SetActive(false);

      // Kept hidden until SetOpen(true) activates it.
      _host.gameObject.SetActive(false);
    }

    /// <summary>
    /// Pins a toolbar button to the top right, with slots 42 units apart counted from the right
    /// edge. Slot 0 is the star, then forward, then back.
    /// </summary>
    private void PlaceTb(Tb tb, float slot)
    {
      tb.Root.pivot = tb.Root.anchorMin = tb.Root.anchorMax = new Vector2(1f, 1f);
      tb.Root.anchoredPosition = new Vector2(-(28f + slot * 42f), -_dlg.ContentTop);
    }

    /// <summary>
    /// Chip labels in TypeOrder order plus one extra entry, favourites, at index TypeCount.
    /// </summary>
    private static string[] TypeLabels()
    {
      var l = new string[TypeCount + 1];
      for (int i = 0; i < TypeCount; i++)
      {
        l[i] = TypeName(TypeOrder[i]);
      }
      l[TypeCount] = Loc.VneiFavorites;
      return l;
    }

    /// <summary>
    /// Display name for an item type number. Any number other than 1 to 6 reads as "other".
    /// </summary>
    private static string TypeName(int t)
    {
      switch (t)
      {
        case 1: return Loc.VneiCreatures;
        case 2: return Loc.VneiPieces;
        case 3: return Loc.VneiItems;
        case 4: return Loc.VneiFood;
        case 5: return Loc.VneiArmor;
        case 6: return Loc.VneiWeapons;
        default: return Loc.VneiOther;
      }
    }

    /// <summary>
    /// Chip index TypeCount toggles the favourites-only filter; every other index toggles that
    /// type's visibility. Either way, the grid is re-filtered next frame.
    /// </summary>
    private void OnType(int i)
    {
      if (i == TypeCount)
      {
        _favOnly = !_favOnly;
      }
      else
      {
        _typeOn[i] = !_typeOn[i];
      }
      _dataVersion = -1;
      PaintTypes();
    }

    /// <summary>
    /// Pushes the stored filter state back onto the chips, which matters after they are recreated.
    /// </summary>
    private void PaintTypes()
    {
      for (int i = 0; i < TypeCount; i++)
      {
        _types.Set(i, _typeOn[i], true);
      }
      _types.Set(TypeCount, _favOnly, true);
    }

    /// <summary>
    /// Switches between all, obtain and use recipes; the recipe list is rebuilt on the next frame.
    /// </summary>
    private void OnView(int i)
    {
      _view = i;
      _recipesDirty = true;
      _views.SetOn(i);
    }

    /// <summary>
    /// Reapplies every localized string and records the language stamp it was built for. The type
    /// chips are recreated at their old position, since their labels set their layout. Both the
    /// grid and the recipes are invalidated.
    /// </summary>
    private void Relocalize()
    {
      _lang = Loc.Stamp;
      _dlg.SetTitle(Loc.VneiTitle, Loc.CloseBtn);
      _search.SetPlaceholder(Loc.VneiSearch);
      _views.SetLabels(new[] { Loc.VneiAll, Loc.VneiObtain, Loc.VneiUse });
      _views.SetOn(_view);
      _hint.text = Loc.VneiHint;
      _empty.text = Loc.VneiEmpty;
      _noRecipes.text = Loc.VneiNoRecipes;
      _wait.text = Loc.VneiWait;

      // The type chips are few and cheap to remake.
      Vector2 p = _types.Root.anchoredPosition;
      // Destroying the old chip group before making the new one keeps only one set of chips under
      // the panel.
      UnityEngine.Object.Destroy(_types.Root.gameObject);
      _types = new ChipGroup(_dlg.Panel, "types", TypeLabels(), LeftW, OnType);
      _types.Root.anchoredPosition = p;
      PaintTypes();

      _dataVersion = -1;
      _recipesDirty = true;
    }

    //  ------------------------------------------------------------------
    //  Show / hide
    //  ------------------------------------------------------------------

    private void SetOpen(bool on)
    {
      // Repeated calls with the same state are ignored, so _toggleFrame only records real changes.
      if (on == _open)
      {
        return;
      }
      _toggleFrame = Time.frameCount;
      if (!on)
      {
        _open = false;
        // Closing leaves the host active so the dialog can finish hiding. Update deactivates the
        // host once the dialog is no longer shown, and the Open property reports true for one more
        // frame after this.
        _closedFrame = Time.frameCount;
        _search.Blur();
        return;
      }
      _open = true;
      _host.gameObject.SetActive(true);
      _host.SetAsLastSibling();
      if (_lang != Loc.Stamp)
      {
        Relocalize();
      }
      PaintTypes();
      _dataVersion = -1;
    }

    //  ------------------------------------------------------------------
    //  Navigation
    //  ------------------------------------------------------------------

    private void Navigate(VItem item)
    {
      // Pushes an item onto the history and selects it, browser-style.
      if (item == null)
      {
        return;
      }
      // Clicking twice in a row must not pile up identical entries.
      if (_hi >= 0 && _hi < _hist.Count && _hist[_hi] == item)
      {
        return;
      }
      // Navigating after going back drops the forward entries, as a browser does.
      if (_hi < _hist.Count - 1)
      {
        _hist.RemoveRange(_hi + 1, _hist.Count - _hi - 1);
      }
      _hist.Add(item);
      // The history holds at most 80 entries. The oldest is dropped, and _hi is recomputed from
      // the new count, so it stays on the newest entry.
      if (_hist.Count > 80)
      {
        _hist.RemoveAt(0);
      }
      _hi = _hist.Count - 1;
      Select(item);
    }

    /// <summary>
    /// Steps back through history without changing it; does nothing at the oldest entry.
    /// </summary>
    private void GoBack()
    {
      if (_hi <= 0)
      {
        return;
      }
      _hi--;
      Select(_hist[_hi]);
    }

    /// <summary>
    /// Steps forward; does nothing at the newest entry.
    /// </summary>
    private void GoForward()
    {
      if (_hi >= _hist.Count - 1)
      {
        return;
      }
      _hi++;
      Select(_hist[_hi]);
    }

    /// <summary>
    /// Shows an item in the detail column. It resets the station filter to all, marks the recipes
    /// dirty, and refreshes the view switch and station chips for this item.
    /// </summary>
    private void Select(VItem item)
    {
      _sel = item;
      _station = null;
      _recipesDirty = true;

      _name.text = item.Name;
      _sub.text = item.Internal + " · " + item.Mod;
      _desc.text = item.Desc;
      _icon.SetIcon(item.Icon, false);
      // A view with nothing to show for this item falls back to the one there always is.
      bool canObtain = VneiData.Count(item, true) > 0;
      bool canUse = VneiData.Count(item, false) > 0;
      // For example, with the "use" view active and an item nothing uses, the view drops back to
      // "all" before the switch's buttons are enabled or disabled.
      if ((_view == 1 && !canObtain) || (_view == 2 && !canUse))
      {
        _view = 0;
        _views.SetOn(0);
      }
      _views.SetEnabled(1, canObtain);
      _views.SetEnabled(2, canUse);
      // The station chips list the stations that appear in this item's recipes; RebuildStations
      // turns them into chips.
      _stations.Clear();
      _stations.AddRange(VneiData.Stations(item));
      RebuildStations();

      Paint();
    }

    /// <summary>
    /// Only the star depends on the selection's favourite state, so this is all that needs
    /// repainting after a favourite change or re-filter.
    /// </summary>
    private void Paint()
    {
      _star.SetLit(_sel != null && _sel.Fav);
    }

    //  ------------------------------------------------------------------
    //  Stations.
    //  ------------------------------------------------------------------

    private void RebuildStations()
    {
      // The chips begin below the description's box and the view switch.
      float ty = _dlg.ContentTop + 76f + _desc.rectTransform.sizeDelta.y + 14f + 32f + 10f;
      // The station box and the recipe list are made once and only moved afterwards; the station
      // chips are remade on each call.
      if (_stBox == null)
      {
        _stBox = new ScrollBox(_dlg.Panel, "stbox", _rightW, 72f, 36f);
      }
      if (_stationChips != null)
      {
        UnityEngine.Object.Destroy(_stationChips.Root.gameObject);
      }
      // Label 0 is always "all stations", so chip i stands for _stations[i - 1].
      var labels = new string[_stations.Count + 1];
      labels[0] = Loc.VneiAllStations;
      for (int i = 0; i < _stations.Count; i++)
      {
        labels[i + 1] = _stations[i].Name;
      }
      // The chips start with "all" lit and every station unlit, which matches _station being null
      // after Select.
      _stationChips = new ChipGroup(_stBox.Content, "stations", labels, _rightW - 14f, OnStation);
      _stationChips.Root.anchoredPosition = Vector2.zero;
      _stationChips.Set(0, true, true);
      for (int i = 1; i < labels.Length; i++)
      {
        _stationChips.Set(i, false, true);
      }

      // The box shows at most 72 units of chips and scrolls the rest.
      float bh = Mathf.Min(_stationChips.Height, 72f);
      _stBox.Place(_rightX, ty, _rightW, bh, 6f);
      _stBox.SetContentHeight(_stationChips.Height);
      _stBox.ScrollTop();

      // The recipe list starts 10 units below the station box and runs to the bottom of the
      // content area. A short chip set therefore gives the list more height.
      float y = ty + bh + 10f;
      float lh = _dlg.ContentTop + _dlg.ContentH - y;
      if (_list == null)
      {
        _list = new ScrollBox(_dlg.Panel, "list", _rightW, lh, LineH);
      }
      // Rows are 12 units narrower than the list, leaving room for its scrollbar. GetRow and
      // LayoutRow size rows to this width.
      _listW = _rightW - 12f;
      _list.Place(_rightX, y, _rightW, lh, 6f);
    }

    //  ------------------------------------------------------------------
    //  The filter.
    //  ------------------------------------------------------------------

    private void OnStation(int i)
    {
      // Chip 0 clears the station filter; any other chip filters by the station at i - 1. Exactly
      // one chip is lit afterwards.
      _station = i == 0 ? null : _stations[i - 1];
      for (int k = 0; k <= _stations.Count; k++)
      {
        _stationChips.Set(k, k == i, true);
      }
      _recipesDirty = true;
    }

    /// <summary>
    /// Flips the selected item's favourite flag. The grid is re-filtered because favourite badges
    /// and the favourites-only filter depend on it.
    /// </summary>
    private void ToggleFavorite()
    {
      if (_sel == null)
      {
        return;
      }
      VneiData.SetFavorite(_sel, !_sel.Fav);
      Paint();
      _dataVersion = -1;
    }

    //  ------------------------------------------------------------------
    //  The virtualised item list.
    //
    //  The pool grows to what is ever on screen and no further, so a long list
    //  costs the same as a short one.
    //  ------------------------------------------------------------------

    private static bool Matches(VItem v, string[] keys, bool[] neg, int[] kind)
    {
      // Every term must pass, so terms combine as AND. A negated term fails the item when it hits,
      // and a plain term fails the item when it misses.
      for (int k = 0; k < keys.Length; k++)
      {
        bool hit;
        switch (kind[k])
        {
          case 1: hit = v.Mod.ToLowerInvariant().Contains(keys[k]); break;
          case 2: hit = v.Drop.ToLowerInvariant().Contains(keys[k]); break;
          case 3: hit = VneiData.Ingredients(v).Contains(keys[k]); break;
          default: hit = v.Search.Contains(keys[k]); break;
        }
        // For example, with "-@foo" the term is negated and kind 1, so an item whose mod name
        // contains "foo" is rejected.
        if (neg[k] ? hit : !hit)
        {
          return false;
        }
      }
      return true;
    }

    /// <summary>
    /// Rebuilds _shown from the whole index using the search terms, type chips and favourites
    /// filter. It then resizes the grid, scrolls it to the top, updates the count and empty note,
    /// and forces Virtualize to repaint.
    /// </summary>
    private void Filter()
    {
      _shown.Clear();
      // The term is lowercased and split on spaces, with empty pieces dropped, so "  a   b " gives
      // ["a", "b"].
      string[] keys = _term.Length == 0 ? new string[0] : _term.ToLowerInvariant().Split(new[] { ' ' },
        StringSplitOptions.RemoveEmptyEntries);
      var qual = new string[keys.Length];
      var neg = new bool[keys.Length];
      var kind = new int[keys.Length];
      for (int k = 0; k < keys.Length; k++)
      {
        string t = keys[k];
        // A leading '-' negates a term, but a lone "-" stays a literal search for "-".
        if (t.StartsWith("-") && t.Length > 1)
        {
          neg[k] = true;
          t = t.Substring(1);
        }
        // After any '-', one more prefix picks the field: '@' mod name, '#' drop text, '^'
        // ingredients, and no prefix the item's search text. The prefix must be followed by
        // something, so "@" alone searches literally.
        if (t.Length > 1 && (t[0] == '@' || t[0] == '#' || t[0] == '^'))
        {
          kind[k] = t[0] == '@' ? 1 : t[0] == '#' ? 2 : 3;
          t = t.Substring(1);
        }
        qual[k] = t;
      }

      List<VItem> all = VneiData.All;
      for (int i = 0; i < all.Count; i++)
      {
        VItem v = all[i];
        // Unknown and blacklisted items never show, whatever the query.
        if (!v.Known || VneiData.Blacklisted(v))
        {
          continue;
        }
        // An item whose type is not in TypeOrder gets index -1 and is never hidden by the type
        // chips.
        int t = Array.IndexOf(TypeOrder, v.Type);
        if (t >= 0 && !_typeOn[t])
        {
          continue;
        }
        if (_favOnly && !v.Fav)
        {
          continue;
        }
        if (!Matches(v, qual, neg, kind))
        {
          continue;
        }
        _shown.Add(v);
      }

      // Rows round up, and the last row has no trailing gap. For example, 23 items in 10 columns
      // give 3 rows and a height of 3 * 56 - 4 = 164.
      int rows = (_shown.Count + _cols - 1) / _cols;
      _grid.SetContentHeight(rows == 0 ? 0f : rows * MiniStep - 4f);
      _grid.ScrollTop();
      _count.text = string.Format(Loc.VneiCount, _shown.Count);
      _empty.gameObject.SetActive(_shown.Count == 0);
      _firstRow = -1;
    }

    /// <summary>
    /// One pooled grid cell; Item is null while the cell is parked.
    /// </summary>
    private sealed class GridCell
    {
      public Slot Slot;
      public VItem Item;
      public RectTransform Star;
      public Tip Tip = new Tip();
    }

    /// <summary>
    /// One pooled card in a recipe row, holding the item and quality its tooltip and clicks use.
    /// </summary>
    private sealed class MiniUi
    {
      public Slot Slot;
      public TextMeshProUGUI Label;
      public VItem Item;
      public int Quality;
      public Tip Tip = new Tip();
    }

    /// <summary>
    /// One pooled recipe row, with its own pools of cards, group captions and arrows.
    /// </summary>
    private sealed class RowUi
    {
      public RectTransform Root;
      public Image Bg;
      public readonly List<MiniUi> Cells = new List<MiniUi>(12);
      public readonly List<TextMeshProUGUI> Labels = new List<TextMeshProUGUI>(6);
      public readonly List<Image> Arrows = new List<Image>(2);
      /// <summary>
      /// Height after the last layout; GrowRecipes stacks rows by it.
      /// </summary>
      public float Height;
    }

    /// <summary>
    /// Returns pooled cell i, reactivating it, or makes a new one. Cells are only ever appended, so
    /// the pool grows to the most cells ever needed on screen.
    /// </summary>
    private GridCell GetCell(int i)
    {
      if (i < _cells.Count)
      {
        GridCell c = _cells[i];
        if (!c.Slot.Root.gameObject.activeSelf)
        {
          c.Slot.Root.gameObject.SetActive(true);
        }
        return c;
      }
      var mc = new GridCell { Slot = new Slot(_grid.Content, "g" + i, 0, 0, Cell, 44) };
      RectTransform r = mc.Slot.Root;
      // A clear image that receives raycasts makes the whole cell clickable and hoverable, not
      // just its icon.
      Ui.Img(r, null, Palette.Clear).raycastTarget = true;
      UIInputHandler h = r.gameObject.AddComponent<UIInputHandler>();
      h.m_onPointerEnter = x =>
      {
        mc.Slot.SetHover(true);
      };
      h.m_onPointerExit = x =>
      {
        mc.Slot.SetHover(false);
      };
      h.m_onLeftClick = x =>
      {
        if (mc.Item != null)
        {
          Navigate(mc.Item);
        }
      };
      // A right click on an item goes to Cheat, which spawns it only when cheats are allowed.
      h.m_onRightClick = x =>
      {
        if (mc.Item != null)
        {
          Cheat(mc.Item);
        }
      };
      // Grid tooltips always describe quality 1.
      Tooltip.Bind(h, r, () => mc.Item == null ? null : ItemTip(mc.Tip, mc.Item, 1));
      // The favourite badge sits in the top-right corner and is hidden until Virtualize finds a
      // favourite in the cell.
      mc.Star = Ui.TR(r, "star", 4f, 4f, 12f, 12f);
      Ui.Icon(mc.Star, "i", Icons.Get("star"), Palette.Gold, 0.5f, 0.5f, 0f, 0f, 12f);
      mc.Star.gameObject.SetActive(false);
      _cells.Add(mc);
      return mc;
    }

    /// <summary>
    /// Builds an item tooltip into the given cache, tagged with the item's keys. It returns null
    /// when Tips.FromText gives nothing.
    /// </summary>
    private static Tip ItemTip(Tip cache, VItem v, int q)
    {
      Tip t = Tips.FromText(cache, v.Name, VneiData.Tooltip(v, q));
      if (t == null)
      {
        return null;
      }
      t.VneiKey = v.Pre;
      t.VneiAlt = v.Internal;
      return t;
    }

    //  ------------------------------------------------------------------
    //  The god-mode gesture.
    //
    //    right click         — spawns the item
    //    shift + right click — the same, dropped rather than given
    //  ------------------------------------------------------------------

    private static void Cheat(VItem v)
    {
      // Holding either Shift drops the item instead of giving it.
      if (!VneiData.CanCheat)
      {
        return;
      }
      // Probe is raised only for the duration of the Shift read and lowered straight after.
      CraftView.Probe = true;
      bool drop = ZInput.GetKey(KeyCode.LeftShift, false) || ZInput.GetKey(KeyCode.RightShift, false);
      CraftView.Probe = false;
      VneiData.Spawn(v, drop);
    }

    /// <summary>
    /// Paints only the rows in view. It runs once per change of the first visible row, so scrolling
    /// within a row costs nothing.
    /// </summary>
    private void Virtualize()
    {
      float step = MiniStep;
      // Adding one row covers the partly visible row at the bottom. For example, a 600-unit grid
      // gives ceil(600/56) + 1 = 12 rows, or 120 cells with 10 columns.
      int visRows = Mathf.CeilToInt(_grid.Root.sizeDelta.y / step) + 1;
      int first = Mathf.Max(0, Mathf.FloorToInt(_grid.Offset / step));
      int n = visRows * _cols;
      // Filter sets _firstRow to -1 so that a fresh result always repaints, even at the same
      // scroll position.
      if (first == _firstRow)
      {
        return;
      }
      _firstRow = first;

      for (int i = 0; i < n; i++)
      {
        // Cell i shows the item at first * _cols + i. An offset of 130 gives first = floor(130/56)
        // = 2, so cell 0 shows item 20.
        int item = first * _cols + i;
        GridCell c = GetCell(i);
        if (item >= _shown.Count)
        {
          if (c.Slot.Root.gameObject.activeSelf)
          {
            c.Slot.Root.gameObject.SetActive(false);
          }
          c.Item = null;
          continue;
        }
        VItem v = _shown[item];
        c.Item = v;
        // Positions are in content coordinates, so the scroll box's own scrolling keeps each cell
        // in place. The selected item's icon is drawn highlighted.
        c.Slot.Root.anchoredPosition = new Vector2((item % _cols) * step, -(item / _cols) * step);
        c.Slot.SetIcon(v.Icon, ReferenceEquals(v, _sel));
        if (c.Star.gameObject.activeSelf != v.Fav)
        {
          c.Star.gameObject.SetActive(v.Fav);
        }
      }
      // Cells left over from a taller view are parked and cleared, so their clicks and tooltips do
      // nothing.
      for (int i = n; i < _cells.Count; i++)
      {
        if (_cells[i].Slot.Root.gameObject.activeSelf)
        {
          _cells[i].Slot.Root.gameObject.SetActive(false);
          _cells[i].Item = null;
        }
      }
    }

    //  ------------------------------------------------------------------
    //  The mini recipe tree.
    //
    //  Each recipe in the world's own icons: a card per in and out, an arrow, the
    //  stations above the arrow.
    //  ------------------------------------------------------------------

    private RowUi GetRow(int i)
    {
      // Returns pooled row i, reactivating it, or makes a new one under the recipe list's content.
      if (i < _rows.Count)
      {
        RowUi r = _rows[i];
        if (!r.Root.gameObject.activeSelf)
        {
          r.Root.gameObject.SetActive(true);
        }
        return r;
      }
      var row = new RowUi();
      // New rows take the current row width and one line's height; LayoutRow resizes them.
      row.Root = Ui.TL(_list.Content, "r" + i, 0, 0, _listW, LineH);
      row.Bg = Ui.Skinned(row.Root, Theme.Skin.Sliced(76, Theme.Styles.SkillRow, -1), Theme.Styles.SkillRow.Pad,
        true);
      _rows.Add(row);
      return row;
    }

    /// <summary>
    /// Returns pooled card i of a row, reactivated, or makes it together with its amount caption.
    /// </summary>
    private static MiniUi GetMini(RowUi r, int i)
    {
      if (i < r.Cells.Count)
      {
        MiniUi c = r.Cells[i];
        c.Slot.Root.gameObject.SetActive(true);
        return c;
      }
      var mc = new MiniUi { Slot = new Slot(r.Root, "m" + i, 0, 0, 46, 38) };
      Ui.Img(mc.Slot.Root, null, Palette.Clear).raycastTarget = true;
      UIInputHandler h = mc.Slot.Root.gameObject.AddComponent<UIInputHandler>();
      h.m_onPointerEnter = x =>
      {
        mc.Slot.SetHover(true);
      };
      h.m_onPointerExit = x =>
      {
        mc.Slot.SetHover(false);
      };
      h.m_onLeftClick = x =>
      {
        // The method is static, so a click navigates through the shared instance.
        if (_i != null && mc.Item != null)
        {
          _i.Navigate(mc.Item);
        }
      };
      h.m_onRightClick = x =>
      {
        if (mc.Item != null)
        {
          Cheat(mc.Item);
        }
      };
      Tooltip.Bind(h, mc.Slot.Root, () => mc.Item == null ? null : ItemTip(mc.Tip, mc.Item, mc.Quality));
      TextStyle st = Theme.TextStyles.Legend;
      // The amount caption shrinks its font, down to 8, rather than wrap past the 66-unit width.
      mc.Label = Ui.Label(r.Root, "ml" + i, st, 0, 0, 0, 66f, TextAlignmentOptions.Top);
      mc.Label.textWrappingMode = TextWrappingModes.NoWrap;
      mc.Label.enableAutoSizing = true;
      mc.Label.fontSizeMax = st.Size;
      mc.Label.fontSizeMin = 8f;
      mc.Label.raycastTarget = false;
      r.Cells.Add(mc);
      return mc;
    }

    // A caption for a group that has one, placed before its cells.
    private static TextMeshProUGUI GetLabel(RowUi r, int i)
    {
      // Captions are pooled per row, like the cards.
      if (i < r.Labels.Count)
      {
        r.Labels[i].gameObject.SetActive(true);
        return r.Labels[i];
      }
      TextStyle st = Theme.TextStyles.Legend;
      TextMeshProUGUI t = Ui.Label(r.Root, "gl" + i, st, 0, 0, 0, 120f, TextAlignmentOptions.TopLeft);
      t.textWrappingMode = TextWrappingModes.NoWrap;
      t.color = Palette.Gold;
      t.raycastTarget = false;
      r.Labels.Add(t);
      return t;
    }

    /// <summary>
    /// Returns pooled arrow i of a row, reactivated, or makes a brass chevron.
    /// </summary>
    private static Image GetArrow(RowUi r, int i)
    {
      if (i < r.Arrows.Count)
      {
        r.Arrows[i].gameObject.SetActive(true);
        return r.Arrows[i];
      }
      Image a = Ui.Icon(r.Root, "ar" + i, Icons.Get("chevr"), Palette.Brass, 0f, 1f, 0f, 0f, 18f);
      a.raycastTarget = false;
      r.Arrows.Add(a);
      return a;
    }

    // Lays one recipe out, wrapping onto a new line when a group would pass the right
    // edge.
    private void LayoutRow(RowUi r, VRecipe rec)
    {
      // Layout walks left to right from x = 8 and y = 8, with 8 units of padding on each side.
      // Counters nc, nl and na count the cards, captions and arrows used, so unused ones can be
      // hidden at the end.
      float avail = _listW - 16f;
      float x = 8f;
      float y = 8f;
      int nc = 0, nl = 0, na = 0;

      for (int g = 0; g < rec.In.Count; g++)
      {
        x = Group(r, rec.In[g], x, ref y, avail, ref nc, ref nl);
      }

      // The arrow, with the stations stacked above it.
      int ns = rec.Stations.Count;
      // The arrow's slot is wide enough for its stations at 28 units plus 4-unit gaps, and never
      // narrower than 30. With 2 stations it is 60 units, and with none, 30.
      float aw = Mathf.Max(ColGap, ns * 28f + (ns - 1) * 4f);
      float aneed = aw + 12f;
      // The arrow moves to a new line when it will not fit. The test x > 9 keeps it in place when
      // it already starts a line, as x is then 8.
      if (x + aneed > avail && x > 9f)
      {
        x = 8f;
        y += LineH;
      }
      float ax = x + 2f;
      Image a = GetArrow(r, na++);
      a.rectTransform.sizeDelta = new Vector2(16f, 16f);
      // Without stations, the arrow drops 15 units to sit level with the cards.
      a.rectTransform.anchoredPosition = new Vector2(ax + (aw - 16f) * 0.5f, -(y + (ns > 0 ? 0f : 15f)));
      for (int s = 0; s < ns; s++)
      {
        // Stations are centred in the arrow's slot at 28 units, 32 apart, and placed low in the
        // line, above the arrow. At this size Place hides their amount captions.
        Place(GetMini(r, nc++), rec.Stations[s], ax + (aw - (ns * 28f + (ns - 1) * 4f)) * 0.5f + s * 32f,
          y + MiniCell - 28f, 28f);
      }
      x += aneed;

      for (int g = 0; g < rec.Out.Count; g++)
      {
        x = Group(r, rec.Out[g], x, ref y, avail, ref nc, ref nl);
      }

      // A row's height is its last line's top plus one line, minus 6. A single-line recipe is 8 +
      // 76 - 6 = 78.
      r.Height = y + LineH - 6f;
      // Cards, captions and arrows beyond those used are hidden. Their cards are cleared, so stale
      // items cannot be clicked.
      for (int i = nc; i < r.Cells.Count; i++)
      {
        r.Cells[i].Slot.Root.gameObject.SetActive(false);
        r.Cells[i].Label.gameObject.SetActive(false);
        r.Cells[i].Item = null;
      }
      for (int i = nl; i < r.Labels.Count; i++)
      {
        r.Labels[i].gameObject.SetActive(false);
      }
      for (int i = na; i < r.Arrows.Count; i++)
      {
        r.Arrows[i].gameObject.SetActive(false);
      }
      r.Root.sizeDelta = new Vector2(_listW, r.Height);
    }

    /// <summary>
    /// Lays one ingredient or result group: an optional caption, then its cards, wrapping as
    /// needed. It returns the x after the group plus a 6-unit gap, and moves y down on each wrap.
    /// </summary>
    private float Group(RowUi r, VGroup g, float x, ref float y, float avail, ref int nc, ref int nl)
    {
      if (!string.IsNullOrEmpty(g.Label))
      {
        TextMeshProUGUI l = GetLabel(r, nl++);
        l.text = g.Label;
        // The caption and at least one card must fit together, or both move to the next line, so a
        // caption never ends a line alone.
        float w = Mathf.Ceil(Ui.Measure(l, g.Label).x) + 8f;
        if (x + w + MiniStep > avail && x > 9f)
        {
          x = 8f;
          y += LineH;
        }
        // Captions are centred vertically against the 46-unit card height.
        l.rectTransform.anchoredPosition = new Vector2(x, -(y + (MiniCell - l.fontSize * 1.3f) * 0.5f));
        l.rectTransform.sizeDelta = new Vector2(w, l.rectTransform.sizeDelta.y);
        x += w;
      }
      for (int i = 0; i < g.Parts.Count; i++)
      {
        if (x + MiniStep > avail && x > 9f)
        {
          x = 8f;
          y += LineH;
        }
        // nc carries the pool index regardless of wrapping, so a wrapped row reuses its
        // existing cells rather than growing a fresh handful.
        Place(GetMini(r, nc++), g.Parts[i], x, y, MiniCell);
        x += MiniStep;
      }
      // The 6 units separate this group from the next one or from the arrow.
      return x + 6f;
    }

    /// <summary>
    /// Fills a card for one part. Size scales the card relative to the full 46 units, so a 28-unit
    /// station card has scale 28/46.
    /// </summary>
    private static void Place(MiniUi c, VPart part, float x, float y, float size)
    {
      c.Item = part.Item;
      c.Quality = part.Quality;
      c.Slot.Root.anchoredPosition = new Vector2(x, -y);
      c.Slot.Root.localScale = new Vector3(size / MiniCell, size / MiniCell, 1f);
      // Recipe icons always rest — the hover scale the row gives cards would read as the
      // whole recipe jiggering as the mouse passes over it.
      c.Slot.SetIcon(part.Item != null ? part.Item.Icon : null, false);
      // Quality appears only above 1. An amount of 5 reads "5", or "Q3 5" at quality 3.
      string q = part.Quality > 1 ? "Q" + part.Quality + " " : "";
      bool big = size >= MiniCell;
      // Below the full size the label goes: it is the one thing that does not shrink with
      // the cell.
      c.Label.gameObject.SetActive(big);
      c.Label.text = q + part.Amount;
      c.Label.rectTransform.anchoredPosition = new Vector2(x - 5f, -(y + MiniCell + 1f));
    }


    /// <summary>
    /// Resets the recipe list for the current selection, view and station. Every row is hidden, the
    /// recipes are fetched again, and the build counters are reset so GrowRecipes lays the rows out
    /// over the next frames.
    /// </summary>
    private void RebuildRecipes()
    {
      _recipesDirty = false;
      _recBuilt = 0;
      _recY = 0f;
      for (int i = 0; i < _rows.Count; i++)
      {
        _rows[i].Root.gameObject.SetActive(false);
      }
      _recipes.Clear();
      if (_sel != null)
      {
        // View 0 asks for both directions, view 1 for obtaining only, and view 2 for uses only. A
        // station narrows the results further.
        VneiData.Recipes(_sel, _view != 2, _view != 1, _recipes, _station);
      }
      // The list is empty until GrowRecipes adds rows, so its height starts at zero.
      _list.SetContentHeight(0f);
      _list.ScrollTop();
      _noRecipes.gameObject.SetActive(_sel != null && _recipes.Count == 0);
    }

    // Rows are built until the budget is spent, then carried over to the next frame,
    // which paints whatever exists already.
    private int _recBuilt;
    /// <summary>
    /// Top of the next row to place, in list-content units.
    /// </summary>
    private float _recY;

    /// <summary>
    /// Lays out more pending recipe rows, stacking each below the last with an 8-unit gap. The list
    /// height is set to cover the rows built so far.
    /// </summary>
    private void GrowRecipes()
    {
      if (_recBuilt >= _recipes.Count)
      {
        return;
      }
      // Wall-clock, because the cost of a row is not constant — it tracks how many
      // groups it has. Always lays out the first dozen regardless, so a single very
      // long recipe still builds instead of stalling on the budget alone.
      _clock.Reset();
      _clock.Start();
      // The 12 is a count of rows built since the last rebuild, not per frame. Past it, rows stop
      // once 3 ms of this frame's time are spent.
      while (_recBuilt < _recipes.Count && (_recBuilt < 12 || _clock.Elapsed.TotalMilliseconds < 3.0))
      {
        RowUi r = GetRow(_recBuilt);
        LayoutRow(r, _recipes[_recBuilt]);
        // Rows are placed in order, each at the running _recY.
        r.Root.anchoredPosition = new Vector2(0f, -_recY);
        _recY += r.Height + RowGap;
        _recBuilt++;
      }
      _list.SetContentHeight(_recY);
    }

    //  ------------------------------------------------------------------
    //  Every frame.
    //  ------------------------------------------------------------------

    private void Update()
    {
      // Before the first open, the UI is built in the background once the plugin is active and the
      // feature is on. The open key then finds it ready.
      if (!_built && !_open)
      {
        if (!Plugin.Active || !Vnei.On)
        {
          return;
        }
        if (!Ready())
        {
          return;
        }
      }
      if (!_built)
      {
        return;
      }

      // The open key toggles the window. Opening is refused while Blocked reports text entry or
      // another view in the way.
      if (Time.frameCount != _toggleFrame && Vnei.OpenDown())
      {
        if (_open)
        {
          SetOpen(false);
        }
        else if (!Blocked())
        {
          SetOpen(true);
        }
      }
      // Esc closes the window, but not on the frame it opened.
      if (_open && Time.frameCount != _toggleFrame && EscDown())
      {
        SetOpen(false);
      }
      // Once closed and the dialog has finished hiding, the host is deactivated and the frame's
      // work ends here.
      if (!_open && !_dlg.Shown)
      {
        if (_host.gameObject.activeSelf)
        {
          _host.gameObject.SetActive(false);
        }
        return;
      }

      Vector2 s = ((RectTransform)transform).rect.size;
      // The scale combines the HUD scale and the dialog preference, grows with screens taller than
      // 1440 pixels, and never drops below 0.3. At 2160 pixels with both factors 1, k is 1.5. The
      // host's size is divided by k, so it still covers the whole canvas.
      float k = Mathf.Max(0.3f, HudRoot.Scale * Prefs.Dialogs.Scale * Mathf.Max(1f, Screen.height / 1440f));
      if (s != _size || k != _scale)
      {
        _size = s;
        _scale = k;
        _host.localScale = new Vector3(k, k, 1f);
        _host.sizeDelta = s / k;
      }

      // The tooltip scale is the game canvas's scale over this canvas's, so tooltips match the
      // game's size. It is 1 when there is no game canvas or this canvas has no scale.
      float tk = _game && transform.lossyScale.x > 0f ? _game.rootCanvas.transform.lossyScale.x / transform.lossyScale.x : 1f;
      if (tk != _tipK || s != _tips.sizeDelta * tk)
      {
        _tipK = tk;
        _tips.localScale = new Vector3(tk, tk, 1f);
        _tips.sizeDelta = s / tk;
      }
      // Other children may be added after the tooltip layer, so it is moved back to the end to
      // stay on top.
      if (_tips.GetSiblingIndex() != transform.childCount - 1)
      {
        _tips.SetAsLastSibling();
      }

      // The dialog is told the desired state every frame and advances its own show or hide. The
      // rest only runs while it is shown.
      _dlg.Show(_open);
      _dlg.Tick();
      if (!_dlg.Shown)
      {
        return;
      }

      if (_lang != Loc.Stamp)
      {
        Relocalize();
      }

      // The grid and recipes stay idle behind the wait note until indexing finishes.
      bool changed = VneiData.Refresh();
      bool ready = VneiData.Indexed;
      _wait.gameObject.SetActive(!ready);
      if (!ready)
      {
        return;
      }
      // A new index version or a local invalidation re-filters the grid and repaints the star.
      if (changed || _dataVersion != VneiData.Version)
      {
        _dataVersion = VneiData.Version;
        Filter();
        if (_sel != null)
        {
          Paint();
        }
      }
      // The scroll boxes tick before Virtualize reads the grid's offset.
      _search.Tick(true);
      _grid.Tick(this);
      _list.Tick(this);
       _stBox.Tick(this);
       // Recipes rebuild only with a selection, so the dirty flag set at build time waits for the
       // first Select.
       if (_recipesDirty && _sel != null)
       {
         RebuildRecipes();
       }
       // Rows are grown after any rebuild, so a fresh list gets its first rows on the same frame.
       GrowRecipes();
      // Runs last, after Filter and the grid's tick, so cells match this frame's list and scroll
      // position.
      Virtualize();
    }

    /// <summary>
    /// Reports Esc from ZInput, with Probe raised only for the read, or from RawKeys.
    /// </summary>
    private static bool EscDown()
    {
      CraftView.Probe = true;
      bool g = ZInput.GetKeyDown(KeyCode.Escape, true);
      CraftView.Probe = false;
      return g || RawKeys.Down(KeyCode.Escape);
    }

    /// <summary>
    /// True while any text input has focus, including the console and chat field, or while the
    /// popup or mods view is open. The open key cannot open the window then.
    /// </summary>
    private static bool Blocked()
    {
      if (TypingPatches.Any || Console.IsVisible() || (Chat.instance && Chat.instance.m_input && Chat.instance.m_input.isFocused) ||
          PopupView.Open || ModsView.Open)
      {
        return true;
      }
      return false;
    }
  }
}
