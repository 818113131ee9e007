/*
 * Builds and runs a settings dialog: a fixed-width sidebar (search box, scrolling tab list, two
 * link cards) to the left of a scrolling content list, plus a reset button and an empty-state
 * label. Open, OpenAlone, Toggle and Close drive the `_want` flag and, when needed, pause the
 * game. Content is laid out top to bottom by advancing a float y. Each builder (Head, Banner, row
 * helpers) calls Begin, which first closes the previous Item through End, so every item records
 * its UI children, height and normalized search text. TickNew times how long "new" chips stay
 * visible, CommitSeen passes the viewed keys to WhatsNew, and PaintNew shows or hides the tab
 * dots.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Hud;
using LanlaNia.Net;
using static LanlaNia.Net.Policy;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.Inv
{
    public sealed partial class SettingsView
    {
        private const float W = 1120, H = 740;
        /// <summary>
        /// Fixed heights by which the layout cursor y advances for a plain row and for a section
        /// heading.
        /// </summary>
        private const float RowH = 42, HeadH = 44;
        /// <summary>
        /// The content list starts at 28 + SideW + SideGap, i.e. 28 + 220 + 28 = 276 from the
        /// panel's left edge.
        /// </summary>
        private const float SideW = 220, SideGap = 28;
        private const float TabH = 36f;
        private const float LinkH = 50f, LinkW = 200f, LinkGap = 10f;
        public const string DonateUrl = "https://dalink.to/example_donor";
        private const float GroupH = 26, SubH = 28;
        private const float SliderW = 220, ValueW = 96, RowPad = 12;
        private const float ModTipWidth = 380f;
        private const string OwnerTalmevik = "TalmeVik UI";
        /// <summary>
        /// Tab ids run 0 to 14, so they fit the 16-slot `_tabCount` array; Groups sets their order
        /// in the sidebar.
        /// </summary>
        private const int TabGeneral = 0, TabLanguage = 1, TabHud = 2, TabWindows = 3, TabMap = 4,
                          TabInventory = 5, TabCraft = 6, TabKeys = 7, TabMods = 8, TabAddons = 9,
                          TabServer = 10, TabDebug = 11, TabOverview = 12, TabChests = 13,
                          TabAuto = 14;
        private const float CardPad = 18, CardGap = 14, ChipH = 22, LegendH = 24;
        private const int SearchKey = -1000;

        /// <summary>
        /// While true, PadTab ignores gamepad tab stepping.
        /// </summary>
        public static bool Capturing;
        /// <summary>
        /// `_indent` narrows RowW on both sides; Head clears both fields, so each new section
        /// starts unindented and ungated.
        /// </summary>
        private float _indent; private Func<bool> _gate;
        /// <summary>
        /// Shared by all instances and created once, on the first BuildLinks call.
        /// </summary>
        private static Sprite _linkOff, _linkOn;
        /// <summary>
        /// Empty list, registered with WhatsNew in the constructor.
        /// </summary>
        private static readonly WhatsNew.Entry[] NewThisVersion = new WhatsNew.Entry[0];
        /// <summary>
        /// Each entry pairs a localized title and section with a getter and setter on one config
        /// entry, plus the tab it belongs to. Policy-limited features also carry Enabled and Why;
        /// the smelter entry has neither.
        /// </summary>
        private static readonly Feat[] Feats =
        {
            new Feat { Title = () => Loc.SecFeatChestCraft, Sec = () => Loc.SecFeatChestCraft, Card = "ChestCraft", Get = () => Plugin.FromChests.Value, Set = v => Plugin.FromChests.Value = v, Enabled = () => Policy.CanFromChests, Why = WhyChests, Tab = TabChests },
            new Feat { Title = () => Loc.SecFeatChestBuild, Sec = () => Loc.SecFeatChestBuild, Card = "ChestBuild", Get = () => Plugin.BuildFromChests.Value, Set = v => Plugin.BuildFromChests.Value = v, Enabled = () => Policy.CanBuildFromChests, Why = WhyChests, Tab = TabChests },
            new Feat { Title = () => Loc.SecFeatQuickStack, Sec = () => Loc.SecFeatQuickStack, Card = "QuickStack", Get = () => Plugin.QuickStack.Value, Set = v => Plugin.QuickStack.Value = v, Enabled = () => Policy.CanQuickStack, Why = WhyStack, Tab = TabChests },
            new Feat { Title = () => Loc.SecFeatSmelters, Sec = () => Loc.SecFeatSmelters, Card = "Smelters", Get = () => Plugin.Smelters.Value, Set = v => Plugin.Smelters.Value = v, Tab = TabAuto },
            new Feat { Title = () => Loc.SecFeatArea, Sec = () => Loc.SecFeatArea, Card = "Area", Get = () => Plugin.AreaPickup.Value, Set = v => Plugin.AreaPickup.Value = v, Enabled = () => Policy.CanAreaPickup, Why = WhyPickup, Tab = TabAuto },
        };
        private string _goSec;

        /// <summary>
        /// Builds a new style on every read.
        /// </summary>
        static LanlaNia.Theme.TextStyle HintStyle { get {
            return LanlaNia.Theme.TextStyle.Body(13f, Palette.Ash);
        } }
        /// <summary>
        /// Gets one entry for every heading, banner and row passed to Begin; an item's Sec is an
        /// index back into this list.
        /// </summary>
        private readonly List<Item> _items = new List<Item>(320);
        private readonly Dictionary<int, Cached> _cache = new Dictionary<int, Cached>(16);
        /// <summary>
        /// TickNew does nothing while this set is empty; CommitSeen clears it.
        /// </summary>
        private readonly HashSet<string> _seenNow = new HashSet<string>();
        /// <summary>
        /// Keys of chips that have been in view for at least 0.5 s in total and are waiting for
        /// CommitSeen.
        /// </summary>
        private readonly HashSet<string> _viewed = new HashSet<string>();
        /// <summary>
        /// Stays -1 until PaintNew stores the WhatsNew version it last drew.
        /// </summary>
        private int _newVer = -1;
        /// <summary>
        /// Seconds each chip key has been in view, summed across frames, so the time need not be
        /// continuous.
        /// </summary>
        private readonly Dictionary<string, float> _newLook = new Dictionary<string, float>(8);
        /// <summary>
        /// 16 slots, one per tab id, covers ids 0 to 14.
        /// </summary>
        private readonly int[] _tabCount = new int[16];
        private readonly List<RectTransform> _sideExtra = new List<RectTransform>(4);
        private readonly List<Item> _sections = new List<Item>(8);
        private readonly List<SubRow> _subs = new List<SubRow>(8), _dying = new List<SubRow>(8);
        private float _fade = 1f;
        private int _lock = -1;
        private readonly List<RectTransform> _chips = new List<RectTransform>(4);
        private float _tabY;
        private readonly List<SideEntry> _sideSeq = new List<SideEntry>(20);
        private int _spy = -1;
        private float _spyOff = -1f;
        /// <summary>
        /// Index in `_items` of the current section heading, or -1 inside a tab banner or before
        /// any heading.
        /// </summary>
        private int _curSec = -1;
        private string _query = "";
        /// <summary>
        /// Starts as the shared empty array, so the field is never null.
        /// </summary>
        private string[] _words = NoWords;
        private static readonly string[] NoWords = new string[0];
        private readonly SearchBox _search;
        private readonly TextMeshProUGUI _empty;
        private bool _sideBusy;
        private bool _fadeNext;
        private float _lockOff;
        private CanvasGroup _listGroup;
        private ScrollBox _sideList;
        private Item _cur;
        private int _curTab;
        /// <summary>
        /// Set once in the constructor from the dialog's inner width.
        /// </summary>
        private readonly float _innerW;
        private string _lang;
        private readonly List<LanlaNia.Core.Addons.Addon> _order = new List<LanlaNia.Core.Addons.Addon>(8);
        private readonly List<string> _apiMods = new List<string>();

        private readonly RectTransform _side;
        private readonly List<TabRow> _tabs = new List<TabRow>(10);
        private readonly List<int> _tabIds = new List<int>(10);
        private readonly LinkRow[] _links = new LinkRow[2];
        private readonly InventoryGui _gui;
        /// <summary>
        /// The order matters: the dialog must exist before `_innerW`, the sidebar, the list and the
        /// buttons, because each one reads its Panel or content metrics.
        /// </summary>
        public SettingsView(InventoryGui gui, Transform parent)
        {
            WhatsNew.Register(NewThisVersion);
            _gui = gui;
            _dlg = new Dialog(parent, "settings", W, H, new System.Action(Close), false, true);
            _dlg.PadTabs = PadTab;
            _dlg.FooterRight = true;
            // The list width is the dialog's inner width minus 220 for the sidebar, 28 for the gap
            // and 12 of padding, which is 260 less in total.
            _innerW = _dlg.InnerW - SideW - SideGap - RowPad;
            _side = Ui.TL(_dlg.Panel, "side", 28f, _dlg.ContentTop, SideW, _dlg.ContentH);
            // A one-pixel divider centred in the gap, at x = 28 + 220 + 14 = 262.
            Ui.Img(Ui.TL(_dlg.Panel, "div", 28f + SideW + SideGap * 0.5f, _dlg.ContentTop, 1f, _dlg.ContentH), null, Palette.Rgba(214, 178, 110, 0.14f));
            _list = new ScrollBox(_dlg.Panel, "list", _innerW, _dlg.ContentH, 126f);
            _list.Place(28f + SideW + SideGap, _dlg.ContentTop, _innerW, _dlg.ContentH, 6f);
            // A CanvasGroup lets the alpha and raycasting of the whole list be set in one place.
            _listGroup = _list.Root.gameObject.AddComponent<CanvasGroup>();
            _reset = new GoldButton(_dlg.Panel, "reset", 160f, Reset, 50, true, TextStyles.BtnDarkText);
            // The side list starts 32 + CardGap = 46 below the content top, under the search box,
            // and is 46 shorter so that its bottom lines up with the list.
            _sideList = new ScrollBox(_dlg.Panel, "sidelist", SideW, _dlg.ContentH - 32f - CardGap, 72f);
            _sideList.Place(28f, _dlg.ContentTop + 32f + CardGap, SideW, _dlg.ContentH - 32f - CardGap, 8f);
            BuildLinks();
            _search = new SearchBox(_side, "q", SideW, "search");
            _search.Changed += OnQuery;
            // Uses the same x as the content list and sits 70 below its top; it is hidden until
            // shown.
            _empty = Ui.Label(_dlg.Panel, "empty", LanlaNia.Theme.TextStyle.Body(16f, Palette.Ash), 0f, 28f + SideW + SideGap, _dlg.ContentTop + 70f, _innerW, TextAlignmentOptions.Top);
            _empty.richText = true;
            _empty.textWrappingMode = TextWrappingModes.Normal;
            _empty.gameObject.SetActive(false);
        }

        /// <summary>
        /// The slider does not write the setting while it moves: the real setter is kept in
        /// `r.Apply`, and the returned callback only stores Pending and updates the value text.
        /// With fmt null, 0.35 is shown as "35%". The value is committed only by whatever later
        /// calls Apply.
        /// </summary>
        private static System.Action<float> Defer(Row r, System.Action<float> set, Func<float, string> fmt)
        {
            r.Apply = set;
            return delegate (float v)
            {
                r.Pending = v;
                if (r.Value != null) r.Value.text = fmt != null ? fmt(v) : Mathf.RoundToInt(v * 100f) + "%";
            };
        }
        private void BuildLinks()
        {
            // Created only when missing, so the static sprites are shared by later instances.
            if (_linkOff == null) { _linkOff = Skin.Sliced(24, Styles.TabBox); _linkOn = Skin.Sliced(24, Styles.TabBoxHover); }
            // Both cards share a fixed top of 662; the second starts at 28 + 200 + 10 = 238.
            float y = 662f;
            _links[0] = Link(0, 28f, y, "linkdiscord", delegate { Application.OpenURL("https://discord.gg/invite-code"); });
            _links[1] = Link(1, 28f + LinkW + LinkGap, y, "linkdonate", delegate { Application.OpenURL(DonateUrl); });
        }
        private LinkRow Link(int i, float x, float y, string icon, System.Action click)
        {
            LinkRow r = new LinkRow();
            r.Root = Ui.TL(_dlg.Panel, "link" + i, x, y, LinkW, LinkH);
            // The background is the raycast target, so the whole card gets pointer events; the
            // icon below opts out.
            r.Bg = Ui.Img(Ui.Stretch(r.Root, "bg", 0f), _linkOff, Color.white); r.Bg.type = Image.Type.Sliced; r.Bg.raycastTarget = true;
            var ic = Ui.Img(Ui.Place(Ui.Node(r.Root, "ic"), 0f, 0.5f, 8f, 0f, 36f, 36f), LanlaNia.Theme.Icons.Get(icon), Color.white); ic.raycastTarget = false; ic.preserveAspect = true;
            LanlaNia.Theme.TextStyle titleStyle = LanlaNia.Theme.TextStyle.Medium(14f, Palette.Linen), subStyle = LanlaNia.Theme.TextStyle.Body(12f, Palette.Ash);
            // The text column starts at 8 + 36 + 10 = 54 and is 200 - 36 - 10 - 16 = 138 wide, and
            // overlong text ends in an ellipsis.
            r.Title = Ui.Label(r.Root, "t", titleStyle, 0f, 8f + 36f + LinkGap, 8f + titleStyle.Baseline(1.3f), LinkW - 36f - LinkGap - 16f, TextAlignmentOptions.TopLeft);
            r.Sub = Ui.Label(r.Root, "s", subStyle, 0f, 8f + 36f + LinkGap, 27f + subStyle.Baseline(1.3f), LinkW - 36f - LinkGap - 16f, TextAlignmentOptions.TopLeft);
            r.Title.overflowMode = TextOverflowModes.Ellipsis; r.Sub.overflowMode = TextOverflowModes.Ellipsis;
            // Hover only swaps the sprite and title colour; a left click plays the click sound
            // before the action runs.
            var h = r.Root.gameObject.AddComponent<UIInputHandler>();
            h.m_onPointerEnter = delegate { r.Hover = true; PaintLink(r); };
            h.m_onPointerExit = delegate { r.Hover = false; PaintLink(r); };
            h.m_onLeftClick = delegate { Click.Play(); click(); };
            return r;
        }
        private static void PaintLink(LinkRow r)
        {
            r.Bg.sprite = r.Hover ? _linkOn : _linkOff;
            r.Title.color = r.Hover ? Palette.Gold : Palette.Linen;
        }
        /// <summary>
        /// Writes the current Loc strings; running it again refreshes the labels.
        /// </summary>
        private void LinkTexts()
        {
            _links[0].Title.text = Loc.LinkDiscord; _links[0].Sub.text = Loc.LinkDiscordSub;
            _links[1].Title.text = Loc.LinkDonate; _links[1].Sub.text = Loc.LinkDonateSub;
        }
        /// <summary>
        /// For each row whose "new" chip is active and whose centre lies inside the list viewport,
        /// adds this frame's unscaled delta to that key's total, and marks the key viewed once the
        /// total reaches 0.5 s. Unscaled time keeps the timer running when Time.timeScale is 0. At
        /// 60 fps that takes about 30 visible frames.
        /// </summary>
        private void TickNew()
        {
            if (_seenNow.Count == 0) return;
            RectTransform view = _list.Root;
            float dt = Time.unscaledDeltaTime;
            for (int i = 0; i < _rows.Count; i++)
            {
                Row r = _rows[i];
                if (r.NewChip == null || !r.NewChip.gameObject.activeInHierarchy) continue;
                // Converts the row's centre from its own space into the viewport's local space, so
                // it can be tested against view.rect.
                Vector3 p = view.InverseTransformPoint(r.Root.TransformPoint(r.Root.rect.center));
                if (!view.rect.Contains(p)) continue;
                if (_viewed.Contains(r.NewKey)) continue;
                float t;
                _newLook.TryGetValue(r.NewKey, out t);
                _newLook[r.NewKey] = t += dt;
                if (t >= 0.5f) _viewed.Add(r.NewKey);
            }
        }
        /// <summary>
        /// Does nothing until at least one key was viewed; it then reports the keys and resets all
        /// three tracking collections together.
        /// </summary>
        private void CommitSeen()
        {
            if (_viewed.Count == 0) return;
            WhatsNew.MarkSeen(_viewed);
            _viewed.Clear();
            _seenNow.Clear();
            _newLook.Clear();
        }
        /// <summary>
        /// Stores the version it drew, then compares each tab's dot with WhatsNew and calls
        /// SetActive only when the state changes. It stops at the shorter of `_tabs` and `_tabIds`.
        /// </summary>
        private void PaintNew()
        {
            _newVer = WhatsNew.Version;
            for (int i = 0; i < _tabs.Count && i < _tabIds.Count; i++)
            {
                TabRow b = _tabs[i];
                bool on = WhatsNew.TabUnseen(_tabIds[i]);
                if (b.NewDot != null && b.NewDot.gameObject.activeSelf != on) b.NewDot.gameObject.SetActive(on);
            }
        }
        /// <summary>
        /// The view opens on the overview tab; `_tabsKey` starts at -1 so that no key matches it
        /// yet.
        /// </summary>
        private int _tab = TabOverview, _tabsKey = -1;

        private readonly List<Row> _rows = new List<Row>(32);
        private readonly List<RectTransform> _heads = new List<RectTransform>(4);
        private int _suppress;
        private bool _all;
        private string _pendingQuery;
        private float _queryAt;
        public bool Shown { get { return _dlg.Shown; } }
        public bool Wanted { get { return _want; } }
        public static bool Usable { get { return !Plugin.Dedicated; } }

        public bool Standalone { get { return _standalone; } }
        /// <summary>
        /// Removes whole style blocks named H1, H2, H3 or Flavor. The lazy .*? ends each match at
        /// the first closing tag, and Singleline lets a block run across lines.
        /// </summary>
        static readonly System.Text.RegularExpressions.Regex NoTags = new System.Text.RegularExpressions.Regex("<style=\"(?:H[123]|Flavor)\".*?</style>", System.Text.RegularExpressions.RegexOptions.Singleline | System.Text.RegularExpressions.RegexOptions.Compiled);
        private bool _want, _built, _standalone, _paused; // hold the game still while open
        private readonly Dialog _dlg;
        private readonly ScrollBox _list;
        private int _policyStamp = -1;
        private TextMeshProUGUI _langInfo, _policyInfo;
        private ChipBar _langBar; int _langInfoOn = -2; int _langOn = -1; float _wantAt = -10f;
        private float _segReserve;
        private string _segStamp;
        private readonly GoldButton _reset;
        private string _gateLabel;
        private Func<string> _defWhy;
        private Row _capture;
        private bool _hudBacked;
        /// <summary>
        /// Works only inside the inventory GUI and opens it if it is not visible; `_wantAt` records
        /// the request time.
        /// </summary>
        public void Open()
        {
            if (!Usable) return;
            _hudBacked = false;
            _want = true;
            _wantAt = Time.unscaledTime;
            if (!InventoryGui.IsVisible()) _gui.Show(null, 1);
        }

        /// <summary>
        /// Steps dir places through the visible tabs and clamps to the ends. If `_tab` is not in
        /// the list, IndexOf gives -1, so +1 lands on 0 and -1 clamps to 0. The tab's own click
        /// handler is invoked, so gamepad stepping follows the same path as a mouse click.
        /// </summary>
        private void PadTab(int dir)
        {
            if (Capturing || _tabIds.Count == 0) return;
            int at = _tabIds.IndexOf(_tab) + dir;
            if (at < 0) at = 0; if (at >= _tabIds.Count) at = _tabIds.Count - 1;
            var h = _tabs[at].Root.GetComponent<UIInputHandler>();
            if (h != null && h.m_onLeftClick != null) h.m_onLeftClick(h);
        }

        /// <summary>
        /// Any active key capture ends first. The game is unpaused only if this view paused it.
        /// </summary>
        public void Close()
        {
            EndCapture();
            _want = false;
            _standalone = false;
            if (_paused) { _paused = false; Game.Unpause(); }
        }
        /// <summary>
        /// Ignored while the view is not wanted; setting `_paused` makes Close undo the pause.
        /// </summary>
        public void HoldPause() { if (!_want) return; _paused = true; Game.Pause(); }
        /// <summary>
        /// Shrinks an open large map. The view is standalone only when the inventory HUD is closed.
        /// The game is paused only if it was running, so Close never undoes a pause made elsewhere.
        /// </summary>
        public void OpenAlone()
        {
            if (!Usable) return;
            _hudBacked = false;
            if (Minimap.IsOpen() && Minimap.instance) Minimap.instance.SetMapMode(Minimap.MapMode.Small);
            _want = true;
            _wantAt = Time.unscaledTime;
            _standalone = !HudRoot.InventoryOpen;
            if (!Game.IsPaused()) { _paused = true; Game.Pause(); }
        }

        // Opens the window on the fault log, the last section of the debug tab.
        public void OpenLog() { OpenAlone(); GoTo(11, Loc.SecFaults); }

        /// <summary>
        /// Closes when wanted and otherwise opens standalone, not inside the inventory.
        /// </summary>
        public void Toggle()
        {
            if (_want) { Close(); return; }
            OpenAlone();
        }

        /// <summary>
        /// After Prefs.Reset, writes each setting explicitly: some from their DefaultValue, others
        /// from fixed values. The loops expect at least 6 quick and action keys, 4 chest keys and 3
        /// of each stack and sort key array. ResetOffByDefault runs last.
        /// </summary>
        private static void Reset()
        {
            if (!Usable) return;
            Prefs.Reset();
            for (int i = 0; i < 6; i++) Plugin.QuickKeys[i].Value = (KeyboardShortcut)Plugin.QuickKeys[i].DefaultValue;
            Plugin.QuickSlotCount.Value = 3;
            for (int i = 0; i < 6; i++) Plugin.ActionKeys[i].Value = (KeyboardShortcut)Plugin.ActionKeys[i].DefaultValue;
            Plugin.ActionSlotCount.Value = (int)Plugin.ActionSlotCount.DefaultValue;
            Plugin.KeySlotCount.Value = 2;
            Plugin.Wallet.Value = true;
            Plugin.CoinWeight.Value = Plugin.CoinMode.Vanilla;
            Plugin.BossHealth.Value = Plugin.BossHpMode.Percent;
            Plugin.EnemyHealth.Value = Plugin.BossHpMode.Hidden;
            Plugin.MaxStars.Value = 4;
            Plugin.BossMaxStars.Value = 4;
            Plugin.EnemyStarAlign.Value = Plugin.StarAlign.Center;
            Plugin.TimerStyle.Value = Plugin.TimerLook.Both; Plugin.HealthInside.Value = false; Plugin.EnemyCompact.Value = false;
            Plugin.SlotKeys.Value = true;
            Plugin.SlotLabels.Value = true;
            Plugin.Equipment.Value = true;
            Plugin.HudActionSlots.Value = true;
            Plugin.HudQuiver.Value = true;
            Plugin.SlotQuiver.Value = true;
            Plugin.SlotBackpack.Value = true;
            Plugin.BackpackCraft.Value = true;
            Plugin.SlotRings.Value = true; Plugin.SlotNeck.Value = true; Plugin.SlotFinger.Value = true; Plugin.SrXpBar.Value = true;
            Plugin.HudBbhQuiver.Value = true;
            Plugin.HudHideEmpty.Value = false;
            Plugin.WeightMax.Value = true;
            Plugin.UseOnTarget.Value = true;
            Plugin.RadialSlots.Value = true;
            Plugin.BackpackCtrlClick.Value = Plugin.BackpackClick.Backpack;
            Plugin.ToggleQuickSlots.Value = (KeyboardShortcut)Plugin.ToggleQuickSlots.DefaultValue;
            Plugin.LockKey.Value = (KeyboardShortcut)Plugin.LockKey.DefaultValue;
            Plugin.UseOnTargetKey.Value = (KeyboardShortcut)Plugin.UseOnTargetKey.DefaultValue;
            Plugin.SearchKey.Value = (KeyboardShortcut)Plugin.SearchKey.DefaultValue;
            Plugin.TrashKey.Value = (KeyboardShortcut)Plugin.TrashKey.DefaultValue;
            // Chest keys are cleared to Empty, not set back to their defaults.
            for (int i = 0; i < 4; i++) Plugin.ChestKeys[i].Value = KeyboardShortcut.Empty;
            Plugin.MapZoom.Value = Plugin.ZoomMode.Smooth;
            Plugin.BuildHighlight.Value = false;
            Plugin.Notices.Value = Plugin.NoticeMode.Capsule; Plugin.NoticeMax.Value = 5; Plugin.NoticeHold.Value = 4f; Plugin.NoticeSkills.Value = true; Plugin.NoticeStates.Value = true; Plugin.NoticeUnlocks.Value = false;
            Plugin.StackMax.Value = true; Plugin.PickupOrder.Value = Plugin.PickupMode.UnderHotbar;
            for (int i = 0; i < 3; i++) { Plugin.StackKeys[i].Value = KeyboardShortcut.Empty; Plugin.SortKeys[i].Value = KeyboardShortcut.Empty; Plugin.ChestSortKeys[i].Value = KeyboardShortcut.Empty; }
            Plugin.AreaKey.Value = (KeyboardShortcut)Plugin.AreaKey.DefaultValue; Plugin.AreaPickup.Value = true; Plugin.AreaRadius.Value = 3f; Plugin.AreaSame.Value = false;
            Plugin.MapZoomIn.Value = 1f; Plugin.MapPinScale.Value = 1f; Plugin.MapNameScale.Value = 0.85f; Plugin.MapPinStyle.Value = Plugin.PinLook.Icon;
            Plugin.MapClusters.Value = true; Plugin.MapNameOverlap.Value = true;
            Plugin.OreDetect.Value = false; Plugin.OreRadius.Value = 25f; Plugin.OreSkip.Value = ""; Plugin.OrePin.Value = true; Plugin.OrePing.Value = true; Plugin.OreUpdate.Value = true; Plugin.OreThreshold.Value = 5;
            Plugin.MapShips.Value = true; Plugin.MapCarts.Value = true; Plugin.MapPortals.Value = true; Plugin.MapPortalLinks.Value = true; Plugin.MapPortalLinkTime.Value = 4f;
            Plugin.MapCoords.Value = false; Plugin.MapPlayerCoords.Value = false; Plugin.MinimapCoords.Value = false;
            Plugin.TargetHealth.Value = false;
            Plugin.StatusRight.Value = false;
            Plugin.StatusSplit.Value = true; Plugin.StatusTimers.Value = Plugin.TimerOrder.Mixed; Plugin.StatusIcons.Value = false; Plugin.StatusIconSize.Value = 36; Plugin.StatusIconsWide.Value = false;
            Plugin.HideMinimap.Value = false;
            Plugin.MinimapShape.Value = Plugin.MinimapLook.Round;
            Plugin.MinimapAnim.Value = Plugin.MinimapMotion.Iris;
            Plugin.RarityLook.Value = Plugin.RarityStyle.Gradient;
            Plugin.HideRarityNames.Value = false;
            Plugin.CraftByBiome.Value = false; Plugin.CraftGrid.Value = false;
            Plugin.CompassPins.Value = Plugin.PinMode.All; Plugin.CompassNames.Value = false; Plugin.CompassChecked.Value = true;
            Plugin.CompassRange.Value = 2000f; Plugin.CompassPinSize.Value = 1f; Plugin.CompassPinGrow.Value = false;
            Plugin.PingTime.Value = 5f;
            Plugin.ChatLines.Value = 12;
            Plugin.ChatCursor.Value = true;
            Plugin.TooltipKeys.Value = true;
            Plugin.TooltipCards.Value = false;
            Plugin.TooltipExtra.Value = true;
            Plugin.TooltipPlates.Value = true;
            Plugin.TooltipIcon.Value = true;
            Plugin.SlotForeign.Value = true;
            Plugin.TooltipCardTint.Value = true;
            Plugin.PadHighlight.Value = 1f;
            Plugin.PadGroupGlow.Value = 0.25f;
            Plugin.StatsPinned.Value = (string)Plugin.StatsPinned.DefaultValue;
            Prefs.SettingsKey.Value = (KeyboardShortcut)Prefs.SettingsKey.DefaultValue;
            Plugin.SortHotbar.Value = false;
            Plugin.TransferHotbar.Value = false;
            Plugin.TransferQuick.Value = false;
            Plugin.ShowAllRecipes.Value = false;
            Plugin.ResetOffByDefault();
        }

        /// <summary>
        /// The gap is added only below earlier content. Begin gets the y before the gap, so the gap
        /// counts toward this item's height. At y = 0 the heading sits at 0 and y ends at 44; at y
        /// = 100 the root is placed at 114 and y ends at 158.
        /// </summary>
        private RectTransform Head(string text, ref float y)
        {
            _gate = null; _indent = 0f;
            float lead = y > 0f ? CardGap : 0f;
            Begin(Kind.Head, text, y, lead);
            y += lead;
            RectTransform root = Ui.TL(_list.Content, "h" + _heads.Count, RowPad, y, RowW, HeadH);
            LanlaNia.Theme.TextStyle heading = LanlaNia.Theme.TextStyle.SemiBold(12f, Palette.Brass, 3f);
            TextMeshProUGUI head = Ui.Label(root, "t", heading, 0f, 0f, 30f - heading.Size * 1.3f + heading.Baseline(1.3f), RowW, TextAlignmentOptions.TopLeft);
            head.fontStyle = FontStyles.UpperCase;
            head.text = text;
            // A brass rule fading to clear, half the row width, 37 below the top of the heading.
            Ui.Img(Ui.TL(root, "rule", 0f, 37f, RowW * 0.5f, 1f), Skin.HGradient(128, Palette.Brass75, Palette.Clear), Color.white);
            _heads.Add(root);
            y += HeadH;
            return root;
        }
        private readonly List<Item> _secNext = new List<Item>(8);
        private readonly StringBuilder _secKey = new StringBuilder(128);
        private string _secSig = "";

        /// <summary>
        /// First closes the previous item at this y, then records the content child count, so End
        /// can collect every UI piece created after this point.
        /// </summary>
        private Item Begin(Kind kind, string text, float y, float lead = 0f)
        {
            End(y);
            Item item = new Item { Kind = kind, Tab = _curTab, Text = text ?? "", Top = y, CurTop = y, Lead = lead, First = _list.Content.childCount };
            // A heading makes itself the current section, a tab banner clears the section, and
            // every other kind records the current section. Each row also raises its section's
            // Rows count.
            if (kind == Kind.Head) _curSec = _items.Count; else if (kind == Kind.TabHead) _curSec = -1; else item.Sec = _curSec;
            if (kind == Kind.Row && _curSec >= 0) _items[_curSec].Rows++;
            _items.Add(item);
            _cur = item;
            return item;
        }
        /// <summary>
        /// Collects every content child from First onward as this item's parts, sets Height from y,
        /// and builds the search text from the tab name, the section heading and the item's own
        /// text.
        /// </summary>
        private void End(float y)
        {
            if (_cur == null) return;
            RectTransform c = _list.Content;
            for (int i = _cur.First; i < c.childCount; i++) _cur.Parts.Add((RectTransform)c.GetChild(i));
            _cur.Height = y - _cur.Top;
            _cur.Hay = Norm(TabName(_cur.Tab) + " " + (_cur.Sec >= 0 ? _items[_cur.Sec].Text : "") + " " + _cur.Text);
            _cur = null;
        }

        /// <summary>
        /// Lowercases with invariant culture and folds ё into е, so a search matches either
        /// spelling; null or empty gives "".
        /// </summary>
        private static string Norm(string s)
        {
            return string.IsNullOrEmpty(s) ? "" : s.ToLowerInvariant().Replace('ё', 'е');
        }

        /// <summary>
        /// A 22 gap is added above when this is not the top item. The banner is 40 tall, with its
        /// rule at TabH, which is 36.
        /// </summary>
        private void Banner(int id, ref float y)
        {
            float lead = y > 0f ? 22f : 0f;
            Begin(Kind.TabHead, TabName(id), y, lead);
            y += lead;
            RectTransform root = Ui.TL(_list.Content, "tb" + id, RowPad, y, RowW, 40f);
            LanlaNia.Theme.TextStyle heading = LanlaNia.Theme.TextStyle.SemiBold(16f, Palette.Gold, 2f);
            TextMeshProUGUI head = Ui.Label(root, "t", heading, 0f, 0f, (34f - heading.Size * 1.3f) * 0.5f + heading.Baseline(1.3f), RowW, TextAlignmentOptions.TopLeft);
            head.fontStyle = FontStyles.UpperCase;
            head.text = TabName(id);
            Ui.Img(Ui.TL(root, "rule", 0f, TabH, RowW, 1f), null, Palette.Brass55);
            _heads.Add(root);
            y += 40f;
        }
        /// <summary>
        /// Takes the last row, which relies on SwitchRow adding exactly one. The label stops
        /// catching the pointer; instead a clear stretched layer at sibling index 1 does, and it
        /// drives the tooltip. One Tip per row is reused on every hover.
        /// </summary>
        private void ModRow(string label, ref float y, Func<bool> get, Action<bool> set,
            string tipTitle, string tipOn, string tipOff, Func<bool> enabled = null)
        {
            SwitchRow(label, ref y, get, set, TextStyles.ReqName, enabled);
            Row r = _rows[_rows.Count - 1];
            r.Label.raycastTarget = false;
            RectTransform hit = Ui.Stretch(r.Root, "hit", 0f);
            hit.SetSiblingIndex(1);
            Ui.Img(hit, null, Palette.Clear).raycastTarget = true;
            Tip reused = new Tip();
            Tooltip.Bind(hit.gameObject.AddComponent<UIInputHandler>(),
                hit, delegate { return ModTip(reused, tipTitle, tipOn, tipOff); }, false);
        }
        private static readonly KeyCode[] Mods = {
            KeyCode.LeftShift, KeyCode.RightShift, KeyCode.LeftControl, KeyCode.RightControl,
            KeyCode.LeftAlt, KeyCode.RightAlt,
        };
        private static readonly string OnColor = "#95d273", OffColor = "#e39a92";
        // The sidebar's groups, in the order GroupName names them: interface, game, mods.
        static readonly int[][] Groups = {
            new[] { TabOverview, TabGeneral, TabLanguage, TabHud, TabWindows, TabMap },
            new[] { TabInventory, TabCraft, TabChests, TabAuto, TabKeys, TabServer },
            new[] { TabMods, TabAddons, TabDebug },
        };

        /// <summary>
        /// Matches a whole string of one or two lowercase Latin or Cyrillic letters; ё is listed on
        /// its own because it falls outside the а-я range.
        /// </summary>
        static readonly Regex ShortWord = new Regex(@"^[a-zа-яё]{1,2}$", RegexOptions.Compiled);
        /// <summary>
        /// Row width is reduced by 24 and by the current indent on both sides.
        /// </summary>
        private float RowW { get { return _innerW - 24f - _indent * 2f; } }
        /// <summary>
        /// The order in which the radar modes are offered, from on to off.
        /// </summary>
        private static readonly RadarMode[] RadarOrder = { RadarMode.On, RadarMode.MinimapOnly, RadarMode.Off };
    }
}
