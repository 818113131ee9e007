/*
 * Holds the state of a crafting panel: references to its widgets, layout constants, the current
 * station, selection and detail state, and queue and enchant state. It also holds a per-recipe
 * cache of display data. InfoOf fills that cache lazily and empties it whenever the localization
 * stamp changes, so names and search text follow the active language.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.UI;
using Splatform;
using LanlaNia.Components;
using LanlaNia.Core;
using TMPro;
namespace LanlaNia.Inv;

public sealed partial class CraftView
{
    public static bool Typing;
    public static bool Probe;
    private static string _pinsRaw;
    private string _infoLang;
    private Sprite _frameOn, _frameOff;
    private readonly InventoryGui _gui;
    private readonly RectTransform _panel;
    private readonly RectTransform _ornament;
    private readonly Image _ruleL, _ruleR;
    private readonly RectTransform _diaL, _diaR;
    private readonly TextMeshProUGUI _title;
    private readonly RectTransform _stationHost, _stationSlot;
    private readonly Image _stationIcon;
    private readonly TextMeshProUGUI _stationName, _stationSub;
    private readonly Pips _stationPips;
    private readonly RectTransform _pipsHit;
    private readonly Tb _repair;
    private readonly CanvasGroup _repairGroup;
    private readonly RectTransform _tabLine;
    private readonly Image _tabLock;
    private readonly SearchBox _search;
    private readonly Seg _seg, _view;
    private Sprite _cellOn, _cellOff, _cellSel, _cellHover;
    private bool _grid;
    private readonly RectTransform _listView, _listContent;
    private readonly ScrollRect _listScroll;
    private readonly Scrollbar _listBar, _detailBar;
    private readonly RectTransform _divider;
    private readonly RectTransform _detailView, _detailContent;
    private readonly ScrollRect _detailScroll;
    private readonly RectMask2D _detailMask;
    private readonly RectTransform _dSlot;
    private readonly Slot _dIcon;
    private CraftView.Row _ghost;
    private ItemDrop.ItemData _dTip;
    private readonly TextMeshProUGUI _dName, _dSub, _dDesc;
    private readonly Pips _dPips;
    private readonly TextMeshProUGUI _dLevel;
    private readonly Tb _variant;
    private readonly TextMeshProUGUI _colA, _colB;
    private readonly RectTransform _cmpHead;
    private readonly TextMeshProUGUI _cmpStat, _cmpNow, _cmpAfter;
    private readonly RectTransform _cmpHeadLine;
    private readonly TextMeshProUGUI _reqLabel, _note;
    private readonly GoldButton _button;
    private readonly Stepper _step;
    private readonly RectTransform _qRow;
    private TextMeshProUGUI _qEmpty;
    private bool _craftOk;
    private string _lblLang, _lblSock, _lblUpg, _lblMul, _lblMulTab;
    private int _lblMulN;
    private QBtn _qPause, _qClear;
    private TextMeshProUGUI _qMore;
    private bool _qOn;
    private string _qLang;
    private const float Top = 196f, PadX = 22f, PadTop = 18f, PadBottom = 22f, Gap = 12f;
    /// <summary>
    /// RowStep is 4 more than RowH, so consecutive list rows keep a 4-unit gap.
    /// </summary>
    private const float TabsH = 36f, RowH = 44f, RowStep = 48f;
    /// <summary>
    /// The grid stride is the cell plus its gap: 46 + 6 = 52 per cell.
    /// </summary>
    private const float Cell = 46f, CellGap = 6f, CellStep = Cell + CellGap;
    private const float StatH = 27f, MinH = 604f, MaxH = 960f, ChipGap = 6f, Right = 32f;
    private const int FirstForeign = 5, TabCount = 8, EdgeFade = 14, TightFrom = 6;
    private const float IconTipExtra = 40f;
    private const float SubIndent = 12f, QueueH = 40f;
    private Recipe _okRecipe;
    private bool _okHave;
    private readonly TextMeshProUGUI _emptyTitle, _emptyHint;
    private readonly Tb _pin;
    private readonly Sprite _rowOn, _rowHover, _dash;
    private CanvasGroup _vanilla;
    private Canvas _canvas;
    private bool _applied, _shown;
    private float _detailX, _detailW, _bodyTop, _bodyBottom;
    private CraftingStation _station;
    private CraftingStation _panelFor;
    private int _maxLevel;
    private string _lang;
    private bool _tab, _rec, _imp, _sock, _dSock;
    private int _sockSig;
    private TextMeshProUGUI _sockLabel, _sockNote;
    private Tb _sockBtn;
    private int _impKey, _impSig;
    private bool _showAll, _upgradeLocked, _handsRepair, _catAuto;
    private readonly ChipBar _cats;
    private float _stationExtra;
    private ChipBar _foodSort, _locSort;
    private int _foodOrder;
    private readonly TextMeshProUGUI _setHead, _setCount, _setBody;
    private string _setId, _setHoverId;
    private Recipe _selRecipe;
    private ItemDrop.ItemData _selItem;
    private int _dEnch;
    private Recipe _dRecipe;
    private ItemDrop.ItemData _dItem;
    private int _dQuality, _dVariant, _dMult;
    private bool _dGhost, _dTab, _dRec, _dImp;
    private float _bottomH;
    private CraftingStation _stStation;
    private string _stText;
    private float _baseDur;
    private int _roomFrame, _roomMulti;
    private Recipe _roomRecipe;
    private Recipe _qtyRecipe;
    private bool _stepOn;
    private EnchantStrip _ench;
    private int _chipCount;
    /// <summary>
    /// Reads the live bottom edge of TabsView instead of the fixed Top constant.
    /// </summary>
    private static float TopNow => TabsView.Below;
    public RectTransform Panel => _panel;
    /// <summary>
    /// Yields null while _cat is negative. Otherwise _cat indexes _subBars directly, so any
    /// non-negative _cat must be a valid index there.
    /// </summary>
    private ChipBar SubBar => _cat < 0 ? null : _subBars[_cat];
    public bool Shown => _shown;
    public bool Applied => _applied;
    /// <summary>
    /// Converts from inventory scale to craft scale. For example, with Craft.Scale 1.2,
    /// Inventory.Scale 1.0 and Fit 0.8, the ratio is 1.2 / 0.8 = 1.5.
    /// </summary>
    private static float Ratio => Prefs.Craft.Scale / (Prefs.Inventory.Scale * InventoryView.Fit);

    /// <summary>
    /// Scales the stored width _w by Ratio. With the ratio above, a _w of 400 reports 600.
    /// </summary>
    public float Width => _w * Ratio;

    private float _colW;
    private ReqChip _stChip;
    private bool _warmed;
    private string _aligned;
    private bool _foreign;
    private int _fSig;
    private readonly Tb _radius;
    private bool _radiusOn, _radiusShown;

    /// <summary>
    /// Returns cached category, kind, biome, localized name, search text and counted label for a
    /// recipe, building them on first request. Callers get the same RecipeInfo instance until the
    /// stamp changes.
    /// </summary>
    private RecipeInfo InfoOf(Recipe recipe)
    {
        string stamp = Loc.Stamp;
        // A stamp that differs from the one the cache was built under makes every cached name and
        // search string stale, so the whole dictionary is dropped rather than single entries.
        if (stamp != _infoLang)
        {
            _infoLang = stamp;
            _info.Clear();
        }
        if (_info.TryGetValue(recipe, out RecipeInfo info))
            return info;
        ItemDrop.ItemData item = recipe.m_item.m_itemData;
        ItemDrop.ItemData.SharedData shared = item.m_shared;
        info = new RecipeInfo();
        info.Cat = Slots.Category(item);
        // Category 4 items that Cooked.Of recognises are moved into category 3. This happens
        // before Kind is computed, so Kind sees the adjusted category.
        if (info.Cat == 4 && Cooked.Of(shared) != null)
            info.Cat = 3;
        info.Kind = Slots.Kind(item, info.Cat);
        info.Biome = Biomes.Of(recipe);
        // Loc.Item supplies the localized name and writes its display color straight into the info
        // object.
        info.Name = Loc.Item(shared.m_name, out info.NameColor);
        // Search text draws on the localized name, the raw shared name and the prefab name, so a
        // query can match any of the three.
        info.Search = CraftData.SearchText(info.Name, shared.m_name, recipe.m_item.name);
        // Only yields over one get a suffix. For example, "Arrow" with amount 3 becomes "Arrow
        // ×3", while amount 1 leaves the plain name.
        info.Counted = recipe.m_amount > 1 ? info.Name + " ×" + recipe.m_amount.ToString() : info.Name;
        // Stored under the recipe key, so later calls under the same stamp return this instance
        // without rebuilding it.
        _info[recipe] = info;
        return info;
    }
}
