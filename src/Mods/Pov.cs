/*
 * Connects this mod to the passive tree mod through reflection, compiled expression lambdas, one
 * emitted wrapper method and Harmony, and reads the tree's values live instead of copying them.
 * The On property is the gate. Its first call after the tree's plugin id is listed probes the
 * tree's types and members once, and each feature then works or falls back on its own. Values read
 * often, such as shield maximum, endurance threshold, build cut, portal talent and talent stats,
 * are cached for a few frames. Sync, once On is true, installs one-time gate prefixes and toggles
 * groups of the tree's own patches. Those patches are unpatched into Held records and later put
 * back by Restore.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using BepInEx.Configuration;
using TalmeVik.API;
using LanlaNia.Core;
using LanlaNia.Hud;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.Mods
{
    /// <summary>
    ///     The Path of Valheiman seam: where its passive tree is installed, its energy shield, endurance threshold, item rarity
    ///     and affixes, extra inventory rows and chest talents are read by reflection, and those of its patches that this mod
    ///     draws itself are held while this mod's own features are on.
    /// </summary>
    /// <remarks>
    ///     Nothing is copied: the tree stays the authority on its own values, and without it the UI is unchanged.
    /// </remarks>
    public static class Pov
    {
        /// <summary>The tree's plugin id, read only to prove it is installed.</summary>
        public const string Guid = "treextr.pathofvalheiman";
        /// <summary>
        /// Ids under which the badge panel and the tasks panel are registered as movable HUD
        /// elements; BadgesFree and TasksFree look them up again.
        /// </summary>
        public const string BadgesId = "pov.badges";
        public const string TasksId = "pov.tasks";

        /// <summary>
        /// On moves this to 0 or 1. While the plugin id is not yet listed and the object database
        /// is not up, it stays -1 so the probe is tried again on a later read.
        /// </summary>
        private static int _state = -1; // -1 unprobed, 0 unavailable, 1 bound
        /// <summary>
        /// Built with the game's stable string hash, so the value does not depend on the runtime's
        /// per-process string hashing.
        /// </summary>
        public static readonly int TreeSe = StringExtensionMethods.GetStableHashCode("PassiveTree");

        // Its timed status effects: a persistent one never runs out, and may carry a counter instead of a time.
        private static Type _timedT;
        /// <summary>
        /// Bound only when both the Persistent and the Counter fields are found; otherwise _timedT
        /// is cleared and Endless always answers false.
        /// </summary>
        private static AccessTools.FieldRef<object, bool> _persist;
        private static AccessTools.FieldRef<object, string> _counter;
        /// <summary>
        /// Makes the timed-type lookup run once, even when it finds nothing.
        /// </summary>
        private static bool _timedTried;

        // Its shield: Max is a live property, so it is read once every ten frames instead of per hook.
        private static AccessTools.FieldRef<float> _cur;
        /// <summary>
        /// Bound to the shield's Max getter. Shield calls it at most once per ten frames, but
        /// Endurance calls it directly whenever its own cache refreshes.
        /// </summary>
        private static Func<float> _max;
        private static Func<bool> _regen;
        /// <summary>
        /// The tree's ShieldEnabled setting; while it is false, Shield reports no shield even if a
        /// maximum exists.
        /// </summary>
        private static ConfigEntry<bool> _shieldOn;
        private static float _maxCache;
        private static bool _regenCache;
        /// <summary>
        /// Starts at -100 so the first call refreshes at once, for example at frame 0, where 0 -
        /// (-100) = 100 is at least 10.
        /// </summary>
        private static int _maxFrame = -100;
        // Its endurance threshold goes through a static Progress.Current that is null outside a session; the steadfast
        // talent trades that threshold away while a shield is up.
        private static Func<float> _endur;
        /// <summary>
        /// Compiled by BindEndurance to report whether the session's stat set has the steadfast
        /// talent; it stays null if that enum member does not exist.
        /// </summary>
        private static Func<bool> _bastion;
        private static float _endurCache;
        /// <summary>
        /// Same -100 start as _maxFrame, so the first Endurance call reads the threshold instead of
        /// using the empty cache.
        /// </summary>
        private static int _endurFrame = -100;
        // Its chest checks for crafting and building: while this mod's own are on, those patches are held here instead of
        // patched out, and put back in one restore sweep.
        private static bool _craftStripped;
        private static readonly List<Held> CraftHeld = new List<Held>(4);
        private static bool _buildStripped;
        private static readonly List<Held> BuildHeld = new List<Held>(2);

        /// <summary>Its TreeWindow, prebuilt once per world.</summary>
        private static Type _tw;
        /// <summary>
        /// Field access to the tree window's root object; bound only together with _twInstance, and
        /// used by Warm to switch the root on and off.
        /// </summary>
        private static AccessTools.FieldRef<object, GameObject> _twRoot;
        private static Func<object> _twInstance;
        /// <summary>
        /// The tree HUD widget's static Instance field, read again on each FadeHud call because the
        /// widget object can change.
        /// </summary>
        private static FieldInfo _hwInst;
        // Rebuilt when its HUD widget object changes.
        private static Component _hwComp;
        /// <summary>
        /// CanvasGroup on the current widget, added by FadeHud when the widget has none, and
        /// replaced when the widget object changes.
        /// </summary>
        private static CanvasGroup _hwGroup;
        private static FieldInfo _hwPanel;
        /// <summary>
        /// Held as the untyped base because the setting's enum type belongs to the tree; Place
        /// compares its boxed value by its string form.
        /// </summary>
        private static ConfigEntryBase _corner;
        private static ConfigEntry<Vector2> _offset;
        private static ConfigEntry<float> _hudScale;
        private static RectTransform _placed;
        private static Vector3 _lastCorner;
        /// <summary>
        /// The inputs and result of the last Place run, kept so Place writes a new position only
        /// when something has changed.
        /// </summary>
        private static Vector2 _lastSize, _lastOffset, _lastPlace;
        private static float _lastScale;
        private static PropertyInfo _twReady;
        private const float BadgeGap = 10f;
        private const float BadgeLift = 4f;
        private const float TasksGap = 8f;
        /// <summary>
        /// Reused four-slot buffer for GetWorldCorners, which Unity fills bottom-left, top-left,
        /// top-right, bottom-right; Place reads index 1.
        /// </summary>
        private static readonly Vector3[] Corners = new Vector3[4];

        /// <summary>One prebuild per world, then the tree's own canvas is parked again.</summary>
        private static int _warm;
        /// <summary>
        /// Warm's state is 0 before the prebuild, 1 in the frame it is built, and 2 once it is
        /// done. This is the frame the root was switched on, so parking waits for a later frame.
        /// </summary>
        private static int _warmFrame;
        private static float _warmAt;
        private static CanvasGroup _warmGroup;
        /// <summary>
        /// True when Warm had to add the CanvasGroup itself. Parking then destroys that group
        /// instead of setting it back to visible.
        /// </summary>
        private static bool _warmAdded;

        // This mod's own inventory rows: the tree's row talent is read in one seam and handed to LanlaNia.Inv,
        // which keeps it in the player's custom data.
        private static MethodInfo _rowsOf;
        /// <summary>
        /// The tree's Progress.Current getter, read in RowsPrefix to find the session whose stats
        /// and owner are checked.
        /// </summary>
        private static PropertyInfo _current;
        private static FieldInfo _stats;
        private static PropertyInfo _owner;
        /// <summary>
        /// Player custom data key that holds the extra row count as a decimal string; Rows reads it
        /// and RowsPrefix writes or removes it.
        /// </summary>
        private const string RowsKey = "pt.invrows";

        // Item rarity, read through the tree's own L, its rarity styles and the slot frame sprite its UiKit builds.
        private static Func<string, string> _t;
        /// <summary>
        /// Emitted by ProbeFixed: calls the tree's Fixed(item, out kind) and returns the kind as an
        /// int, or 0 when Fixed reports false.
        /// </summary>
        private static Func<ItemDrop.ItemData, int> _fixed;
        /// <summary>The tree's fixedByPrefab map, whose count tells when the cached ids below are stale.</summary>
        private static ICollection _fixedMap;
        /// <summary>
        /// Caches the rarity id per drop prefab, including null for prefabs with no fixed rarity,
        /// so Fixed is called at most once per prefab until the map size changes.
        /// </summary>
        private static readonly Dictionary<GameObject, string> FixedIds = new Dictionary<GameObject, string>(32); // prefab -> rarity id
        /// <summary>
        /// Starts at -1 so the first RarityId call always clears FixedIds and records the real
        /// count.
        /// </summary>
        private static int _fixedCount = -1;
        /// <summary>Rarity kinds to the tree's rarity ids.</summary>
        private static string[] _kindIds;
        /// <summary>
        /// The tree's UiKit.InventorySlot(id, bool) bound as a delegate. FrameFor calls it once per
        /// rarity id, and the first failure unbinds it.
        /// </summary>
        private static Func<string, bool, Sprite> _slotSprite;
        /// <summary>
        /// Filled by ProbeRarity from the tree's rarity list, without the common and empty ids;
        /// stays null when rarity is unavailable, which makes Rarity answer false.
        /// </summary>
        private static Dictionary<string, RarityStyle> _styles; // common is absent
        private static readonly Dictionary<string, Sprite> SlotSprites = new Dictionary<string, Sprite>(6);
        /// <summary>
        /// True while the tree's slot-skin postfixes are held in RarityHeld; SyncRarity flips it
        /// only when the wanted state differs.
        /// </summary>
        private static bool _rarityStripped;
        private static readonly List<Held> RarityHeld = new List<Held>(2);
        /// <summary>
        /// The tree's InventorySlotFrame.Disable(Button), used by ClearFrames to remove frames that
        /// were already drawn before the postfixes were held.
        /// </summary>
        private static MethodInfo _frameOff;
        /// <summary>
        /// True while the tree's craft category postfixes are held in CatHeld by HoldCraftUi.
        /// </summary>
        private static bool _catHeld;
        private static readonly List<Held> CatHeld = new List<Held>(2);
        /// <summary>
        /// Field access to the grid's private element list, so ClearFrames can reach each slot
        /// button.
        /// </summary>
        private static readonly AccessTools.FieldRef<InventoryGrid, List<InventoryElement>> Elements = AccessTools.FieldRefAccess<InventoryGrid, List<InventoryElement>>("m_elements");
        /// <summary>
        /// Direct reference to the humanoid's utility slot field; Promote both reads it and assigns
        /// through it.
        /// </summary>
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> Utility = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_utilityItem");
        /// <summary>
        /// Delegate for the game's private SetupEquipment; Promote calls it after writing the
        /// utility slot directly.
        /// </summary>
        private static readonly Action<Humanoid> SetupEquipment = AccessTools.MethodDelegate<Action<Humanoid>>(AccessTools.Method(typeof(Humanoid), "SetupEquipment"));

        /// <summary>Its thrown-slot lock.</summary>
        private static Func<ItemDrop.ItemData, bool> _thrown;
        /// <summary>Its second belt slot.</summary>
        private static Func<ItemDrop.ItemData> _second;
        /// <summary>
        /// Bound to the tree's Equipment.On getter; DualUtility reads it and treats a throw as
        /// false.
        /// </summary>
        private static Func<bool> _dual;
        /// <summary>
        /// The tree's static field for the second belt item; Promote sets it to null before moving
        /// that item into the utility slot.
        /// </summary>
        private static FieldInfo _secondField;
        private static Func<Player, float> _reduction;
        private static Func<Player, string, int> _stockOf;
        private static Func<ItemDrop.ItemData, bool> _passes;
        private static MethodInfo _has;
        /// <summary>
        /// Boxed PortalMetal enum value passed to the tree's Conveniences.Has; null when that
        /// member does not parse, which makes Teleports answer false.
        /// </summary>
        private static object _portalStat;
        private static bool _portal;
        /// <summary>
        /// Teleports refreshes _portal at most once every 30 frames; the -100 start forces a read
        /// on the first call.
        /// </summary>
        private static int _portalFrame = -100;
        /// <summary>Its switch that disables the vanilla skills.</summary>
        private static ConfigEntry<bool> _frozen;

        /// <summary>Its chest radius view: shown on its own flag and rebuilt by its Ensure.</summary>
        private static FieldInfo _showing;
        private static Func<bool> _taken;
        private static MethodInfo _radiusView;
        /// <summary>One cut read per fifteen frames, so an offer and its cost cannot part.</summary>
        private static float _cut;
        /// <summary>
        /// BuildCost refreshes _cut at most once every 15 frames; the -100 start forces a read on
        /// the first call.
        /// </summary>
        private static int _cutFrame = -100;

        /// <summary>Its rune reveal overlay.</summary>
        private static CanvasGroup _reveal;
        /// <summary>
        /// The overlay's static instance field, found once; RevealAlpha reads it on each call until
        /// the overlay's CanvasGroup is cached.
        /// </summary>
        private static FieldInfo _revealInst;
        private static bool _revealProbed;

        /// <summary>Its food double mark.</summary>
        private static Func<Player, string, bool> _doubled;

        /// <summary>The tree's talents, queried on its stat set once per frame.</summary>
        private static PropertyInfo _gCurrent;
        /// <summary>
        /// Progress.Stats field, read from the current session by Gauge; together with _gHas and
        /// _gCurrent it decides whether Progression can be on.
        /// </summary>
        private static FieldInfo _gStats;
        private static MethodInfo _gHas, _gGet;
        /// <summary>
        /// The tree's ChestRadius.Reach for a crafting station, bound through Del; Gauge passes the
        /// local player's current station.
        /// </summary>
        private static Func<CraftingStation, float> _gReach;
        /// <summary>
        /// Boxed stat enum values used as the single argument for Has and Get; _statTidy is null
        /// when the tree has no TidyPack stat.
        /// </summary>
        private static object _statChests, _statPickup, _statTidy;
        private static bool _gTidy;
        private static bool _tidyTried;
        /// <summary>
        /// Set only when the QuickStack.Has prefix was installed. TidyKey answers 0 without it,
        /// because the tree would still handle its own keys.
        /// </summary>
        private static bool _tidyHooked;
        private static ConfigEntry<KeyboardShortcut> _tidyStackKey, _tidySortKey;
        private static Func<bool> _treeOpen;
        /// <summary>
        /// Makes the 'chests locked' notice appear once per run.
        /// </summary>
        private static bool _lockLogged;
        private static bool _gChests;
        private static float _gPickup, _gChestReach;
        /// <summary>
        /// Single argument array shared by every Gauge reflection call to avoid a new allocation
        /// per call. Gauge clears it in a finally block.
        /// </summary>
        private static readonly object[] GArg = new object[1];
        /// <summary>
        /// Frame of the last Gauge read. It starts at -1 so even frame 0 gets a fresh read.
        /// </summary>
        private static int _gFrame = -1;

        private static RectTransform _tasks;
        private static CanvasGroup _tasksGroup;
        /// <summary>
        /// When true, FadeTasks forces the tree's tasks panel fully transparent and PlaceTasks
        /// leaves it where it is.
        /// </summary>
        public static bool OwnTasks;

        /// <summary>Its item tooltip model build, read for the affixes it lists.</summary>
        private static MethodInfo _build;
        /// <summary>
        /// Fields of the tree tooltip's nested Model and Affix types, found once by Affixes; Tint,
        /// Socket, Warn and TypeWord are optional and may stay null.
        /// </summary>
        private static FieldInfo _mAffixes, _mType, _aName, _aEffect, _aTint, _aSocket, _aWarn;
        /// <summary>An item's rarity id in its custom data.</summary>
        private const string RarityKey = "pt.rarity";
        /// <summary>The item's type word, at the moment its affixes were read.</summary>
        public static string LastType;
        /// <summary>
        /// Flags that make each Hook method patch at most once per run, even when Sync runs every
        /// time.
        /// </summary>
        private static bool _logoHooked, _dodgeHooked, _barsHooked, _monolithHooked;
        /// <summary>
        /// Field access to the monolith bar's CanvasGroup, used by MonolithAlpha to apply only the
        /// alpha while the bar is placed through this mod.
        /// </summary>
        private static AccessTools.FieldRef<object, CanvasGroup> _monolithGroup;
        /// <summary>
        /// Makes Affixes look up the tooltip members once, even when the lookup fails.
        /// </summary>
        private static bool _tipProbed;

        // Its HUD parts, registered as movable elements while the tree registers none itself.
        private static HudElement _elBadges;
        /// <summary>
        /// Registrations made by SyncElements through Own; each is removed and rebuilt when its
        /// element dies or its rect changes.
        /// </summary>
        private static HudElement _elTasks;
        private static HudElement _elMonolith;
        private static RectTransform _monolith;
        /// <summary>
        /// Time before which Monolith will not search again; it is pushed two seconds ahead on each
        /// search that runs.
        /// </summary>
        private static float _monolithAt;
        /// <summary>
        /// Movable elements registered for the HUD root's PT_ children, keyed by child name and
        /// capped at 12 entries by SyncElements.
        /// </summary>
        private static readonly Dictionary<string, HudElement> Extras = new Dictionary<string, HudElement>(4);
        /// <summary>
        /// Scratch list of Extras keys to remove, so Extras is never changed while it is being
        /// enumerated.
        /// </summary>
        private static readonly List<string> Gone = new List<string>(2);

        private static Transform _seats;
        private static CanvasGroup _seatsGroup;
        /// <summary>
        /// Time before which HideSeats will not search for the seats again; the search runs at most
        /// every half second while they are missing.
        /// </summary>
        private static float _seatsAt;

        /// <summary>
        /// Hides or shows the tree's trinket seats under the inventory's player panel through a
        /// CanvasGroup, adding one when the seats have none. A destroyed seat object compares equal
        /// to null in Unity, so the next call goes back to the throttled search.
        /// </summary>
        public static void HideSeats(InventoryGui gui, bool hide)
        {
            // Its trinket seats are looked up again at most twice a second while they are missing.
            if (!On || gui == null || gui.m_player == null) return;
            if (_seats == null)
            {
                // Drops a group that belonged to a destroyed seat object, so it is not reused on
                // the new one.
                _seatsGroup = null;
                if (Time.unscaledTime < _seatsAt) return;
                _seatsAt = Time.unscaledTime + 0.5f;
                _seats = gui.m_player.Find("PT_TrinketSeats");
                if (_seats == null) return;
            }
            if (_seatsGroup == null) _seatsGroup = _seats.GetComponent<CanvasGroup>() ?? _seats.gameObject.AddComponent<CanvasGroup>();
            float alpha = hide ? 0 : 1;
            // Writes only when the alpha differs; raycasts are blocked only while the seats are
            // shown, so hidden seats take no clicks.
            if (_seatsGroup.alpha != alpha) { _seatsGroup.alpha = alpha; _seatsGroup.blocksRaycasts = !hide; }
        }

        /// <summary>Its tree window is up.</summary>
        public static bool TreeOpen
        {
            get
            {
                // False while the tree's IsOpen getter is unbound or throws.
                if (_treeOpen == null) return false;
                try { return _treeOpen(); }
                catch { return false; }
            }
        }

        /// <summary>Its tasks panel rect.</summary>
        public static RectTransform TasksPanel(global::Hud hud)
        {
            // Null until the HUD root has a child named FollowedProfessions.
            if (!FindTasks(hud)) return null;
            return _tasks;
        }

        /// <summary>The alpha of its rune reveal overlay, 0 while it is not showing.</summary>
        public static float RevealAlpha()
        {
            if (!On) return 0f;
            // The CanvasGroup is cached once found; until then the overlay's instance is looked up
            // again on each call, since it may not exist yet.
            if (_reveal == null)
            {
                if (!_revealProbed)
                {
                    _revealProbed = true;
                    Type reveal = TypeLookup.Find("PassiveTree.UI.RuneReveal");
                    _revealInst = reveal != null ? AccessTools.Field(reveal, "instance") : null;
                }
                Component inst = _revealInst?.GetValue(null) as Component;
                if (inst == null) return 0f;
                _reveal = inst.GetComponent<CanvasGroup>();
                if (_reveal == null) return 0f;
            }
            // An inactive overlay counts as not showing, even when its group still holds a nonzero
            // alpha.
            if (!_reveal.gameObject.activeInHierarchy) return 0f;
            return _reveal.alpha;
        }

        /// <summary>Whether a status effect is one of its persistent timed ones, and whether it shows a counter.</summary>
        public static bool Endless(StatusEffect se, out bool counter)
        {
            // Binds once: only if the nested timed type exists and has both the Persistent and the
            // Counter fields.
            counter = false;
            if (!_timedTried)
            {
                _timedTried = true;
                _timedT = TypeLookup.Find("PassiveTree.TimedStatus+SE_TreeTimed");
                FieldInfo persistent = _timedT != null ? AccessTools.Field(_timedT, "Persistent") : null;
                FieldInfo count = _timedT != null ? AccessTools.Field(_timedT, "Counter") : null;
                if (persistent != null && count != null)
                {
                    _persist = AccessTools.FieldRefAccess<object, bool>(persistent);
                    _counter = AccessTools.FieldRefAccess<object, string>(count);
                }
                else _timedT = null;
            }
            // Only the exact timed type counts, not a subclass of it, and only when its Persistent
            // flag is set.
            if (_timedT == null || se.GetType() != _timedT || !_persist(se)) return false;
            // A non-null counter string means the effect shows a counter instead of a time, even
            // when that string is empty.
            counter = _counter(se) != null;
            return true;
        }

        /// <summary>
        /// Resolves once. The first read after the plugin id is listed sets _state to 0 while
        /// probing, so any read during the probe sees the tree as unavailable. It then sets _state
        /// to 1 even if the probe threw part way. Members left unbound make their own features
        /// answer false, 0 or null.
        /// </summary>
        public static bool On
        {
            get
            {
                if (_state >= 0) return _state == 1;
                // Before the object database exists, later plugins may still be loading, so a
                // missing id only answers false here without fixing the state.
                if (!BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(Guid))
                {
                    // Once the object database is up every plugin has loaded, so its absence is final.
                    if (ObjectDB.instance != null) _state = 0;
                    return false;
                }
                // Marks the tree as unavailable for any read made while the bindings below are
                // still being probed.
                _state = 0;
                try
                {
                    Type shield = TypeLookup.Find("PassiveTree.EnergyShield");
                    FieldInfo current = shield != null ? AccessTools.Field(shield, "Current") : null;
                    // Static field access to the shield's current value; Shield reads it live on
                    // every call instead of caching it.
                    if (current != null) _cur = AccessTools.StaticFieldRefAccess<float>(current);
                    MethodInfo max = shield != null ? AccessTools.PropertyGetter(shield, "Max") : null;
                    if (max != null) _max = AccessTools.MethodDelegate<Func<float>>(max);
                    MethodInfo regen = shield != null ? AccessTools.PropertyGetter(shield, "Regenerating") : null;
                    if (regen != null) _regen = AccessTools.MethodDelegate<Func<bool>>(regen);
                    BindEndurance();
                    _tw = TypeLookup.Find("PassiveTree.UI.TreeWindow");
                    FieldInfo inst = _tw != null ? AccessTools.Field(_tw, "Instance") : null;
                    FieldInfo root = _tw != null ? AccessTools.Field(_tw, "root") : null;
                    _twReady = _tw != null ? AccessTools.Property(_tw, "Ready") : null;
                    // The window delegates are bound only when Instance, root and Ready all exist;
                    // Warm then relies on _twReady being set whenever _twInstance is.
                    if (inst != null && root != null && _twReady != null)
                    {
                        // Instance is read through its FieldInfo on each call, so a window created
                        // after this probe is still found.
                        _twInstance = () => inst.GetValue(null);
                        _twRoot = AccessTools.FieldRefAccess<object, GameObject>(root);
                    }
                    GuardFoodMark();
                    HookRows();
                    HookLogo();
                    ProbeRarity();
                    Type widget = TypeLookup.Find("PassiveTree.UI.HudWidget");
                    _hwInst = widget != null ? AccessTools.Field(widget, "Instance") : null;
                    Type plugin = TypeLookup.Find("PassiveTree.Plugin");
                    ProbeMore(plugin);
                    // The tree's settings are read from static fields on its Plugin type. Any
                    // missing setting stays null, and the code that uses it takes its default
                    // path.
                    _shieldOn = plugin != null ? AccessTools.Field(plugin, "ShieldEnabled")?.GetValue(null) as ConfigEntry<bool> : null;
                    _hwPanel = widget != null ? AccessTools.Field(widget, "panel") : null;
                    _corner = plugin != null ? AccessTools.Field(plugin, "HudCorner")?.GetValue(null) as ConfigEntryBase : null;
                    _offset = plugin != null ? AccessTools.Field(plugin, "HudOffset")?.GetValue(null) as ConfigEntry<Vector2> : null;
                    _hudScale = plugin != null ? AccessTools.Field(plugin, "HudScale")?.GetValue(null) as ConfigEntry<float> : null;
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Path of Valheiman: energy shield hooks unavailable: " + e.Message);
                }
                // Still set after a caught exception: the shield, window and other features whose
                // members did bind keep working.
                _state = 1;
                Plugin.Log.LogInfo("Path of Valheiman found: energy shield on the health column, its effect strip over the stamina column.");
                return true;
            }
        }

        /// <summary>
        /// Fades the tree's HUD widget through a CanvasGroup on it, added when missing. The group
        /// is fetched again whenever the widget instance differs from the cached one. Raycasts are
        /// blocked only above half alpha, so 0.4 lets clicks pass through while 0.6 does not.
        /// </summary>
        public static void FadeHud(float alpha)
        {
            if (_hwInst == null) return;
            Component widget = _hwInst.GetValue(null) as Component;
            if (widget == null) return;
            if ((object)widget != _hwComp || _hwGroup == null)
            {
                _hwComp = widget;
                _hwGroup = widget.GetComponent<CanvasGroup>() ?? widget.gameObject.AddComponent<CanvasGroup>();
            }
            if (_hwGroup.alpha == alpha) return;
            _hwGroup.alpha = alpha;
            _hwGroup.blocksRaycasts = alpha > 0.5f;
        }

        /// <summary>
        /// Null until FadeHud has found a widget; afterwards it is the group FadeHud last wrote to.
        /// </summary>
        public static CanvasGroup HudGroup { get { return _hwGroup; } }

        /// <summary>Puts its badge panel left of the minimap, when that is the corner it is set to.</summary>
        public static void Place(RectTransform map)
        {
            // Runs only when the tree's corner setting reads LeftOfMinimap and BadgesFree does not
            // report the badge element as placed through the HUD editor.
            if (map == null || _hwPanel == null || _hwComp == null || _corner == null || _corner.BoxedValue.ToString() != "LeftOfMinimap" || BadgesFree) return;
            RectTransform panel = _hwPanel.GetValue(_hwComp) as RectTransform;
            RectTransform parent = panel != null ? panel.parent as RectTransform : null;
            if ((object)parent == null) return;
            map.GetWorldCorners(Corners);
            // Index 1 of Unity's world corners is the minimap's top-left corner.
            Vector3 corner = Corners[1];
            Vector2 size = parent.rect.size;
            Vector2 offset = _offset != null ? _offset.Value : Vector2.zero;
            // The tree's HUD scale is clamped to 0.5 to 2, so a setting of 3 places the panel as
            // if it were 2.
            float scale = _hudScale != null ? Mathf.Clamp(_hudScale.Value, 0.5f, 2f) : 1f;
            // The panel is moved only when it, the minimap corner, the parent size, the offset,
            // the scale or its own place (the tree's corner change moves it) has changed since the
            // last placement.
            if ((object)panel == _placed && corner == _lastCorner && size == _lastSize && offset == _lastOffset && scale == _lastScale && panel.anchoredPosition == _lastPlace) return;
            _placed = panel;
            _lastCorner = corner;
            _lastSize = size;
            _lastOffset = offset;
            _lastScale = scale;
            Vector2 local = parent.InverseTransformPoint(corner);
            Rect area = parent.rect;
            float half = panel.rect.width * 0.5f * scale;
            // Moves the panel left of the minimap corner by the gap plus half its scaled width.
            // Worked example: local corner (-200, 100), parent xMax 300 and yMax 200, width 60 at
            // scale 1 give half 30, so x = -200 - 300 - 10 - 30 = -540 and y = 100 - 200 - 30 + 4
            // = -126, then the offset is added.
            panel.anchoredPosition = _lastPlace = new Vector2(local.x - area.xMax - BadgeGap - half, local.y - area.yMax - half + BadgeLift) + offset;
        }

        /// <summary>
        /// Zero while the tasks panel is missing or inactive; otherwise its height plus the gap,
        /// for example 120 gives 128.
        /// </summary>
        public static float TasksHeight
        {
            get
            {
                if (_tasks == null || !_tasks.gameObject.activeSelf) return 0f;
                return _tasks.sizeDelta.y + TasksGap;
            }
        }

        /// <summary>
        /// Searches the HUD root by name only while no panel is cached; Unity's null check sends
        /// the search again after the panel is destroyed.
        /// </summary>
        private static bool FindTasks(global::Hud hud)
        {
            if (_tasks == null && hud.m_rootObject != null)
            {
                _tasks = hud.m_rootObject.transform.Find("FollowedProfessions") as RectTransform;
                _tasksGroup = _tasks != null ? _tasks.GetComponent<CanvasGroup>() : null;
            }
            return _tasks != null;
        }

        /// <summary>
        /// Writes only when the panel has its own CanvasGroup and the alpha differs; no group is
        /// added here, so a panel without one is left as it is.
        /// </summary>
        public static void FadeTasks(global::Hud hud, float alpha)
        {
            if (OwnTasks) alpha = 0f;
            if (FindTasks(hud) && _tasksGroup != null && _tasksGroup.alpha != alpha) _tasksGroup.alpha = alpha;
        }

        /// <summary>
        /// Puts the tasks panel at the given world point, turned into its parent's local space,
        /// TasksGap units lower. Writes are skipped when the position already matches within float
        /// tolerance.
        /// </summary>
        public static void PlaceTasks(global::Hud hud, Vector3 world)
        {
            if (OwnTasks || TasksFree) return;
            FindTasks(hud);
            RectTransform parent = _tasks != null && _tasks.gameObject.activeSelf ? _tasks.parent as RectTransform : null;
            if ((object)parent == null) return;
            Vector3 local = parent.InverseTransformPoint(world);
            Vector2 at = _tasks.anchoredPosition;
            float y = local.y - TasksGap;
            if (Mathf.Approximately(at.y, y) && Mathf.Approximately(at.x, local.x)) return;
            _tasks.anchoredPosition = new Vector2(local.x, y);
        }

        /// <summary>
        /// These three ask the external HUD element registry whether the user has placed the
        /// element with that id; the strip id matches the one SyncElements builds from the
        /// PT_BuffStrip child.
        /// </summary>
        public static bool BadgesFree { get { return ExtElements.Placed("talmeVik.valheim.ui", BadgesId); } }

        public static bool StripFree { get { return ExtElements.Placed("talmeVik.valheim.ui", "pov.pt_buffstrip"); } }

        public static bool TasksFree { get { return ExtElements.Placed("talmeVik.valheim.ui", TasksId); } }

        /// <summary>Registers its HUD parts as movable elements, unless the tree registers its own.</summary>
        public static void SyncElements(RectTransform ownTasks, bool own)
        {
            // If any registered element is owned by the tree's plugin id, this mod drops all its
            // registrations for the tree's parts, so the same rect is never registered twice.
            if (!On) return;
            bool treeOwns = false;
            HudElement[] all = HudElements.Snapshot();
            for (int i = 0; i < all.Length; i++) treeOwns |= all[i].Owner == Guid;
            RectTransform badges = !treeOwns && _hwInst != null && _hwComp != null ? (_hwPanel?.GetValue(_hwComp) as RectTransform) : null;
            Own(ref _elBadges, BadgesId, Loc.PovBadges, badges);
            // With own set, the tasks element points at the caller's rect instead of the tree's
            // panel; the tree's panel may still be null if FindTasks has not found it yet.
            Own(ref _elTasks, TasksId, Loc.PovTasks, treeOwns ? null : own ? ownTasks : _tasks);
            Own(ref _elMonolith, "pov.monolith", Loc.PovMonolith, treeOwns ? null : Monolith());
            foreach (KeyValuePair<string, HudElement> extra in Extras)
            {
                // Extras whose element has died are removed, and all of them are removed once the
                // tree registers its own.
                if (!extra.Value.Alive || treeOwns) Gone.Add(extra.Key);
            }
            for (int i = 0; i < Gone.Count; i++)
            {
                HudElements.Remove(Extras[Gone[i]]);
                Extras.Remove(Gone[i]);
            }
            Gone.Clear();
            global::Hud hud = global::Hud.instance;
            if (treeOwns || hud == null || hud.m_rootObject == null) return;
            Transform root = hud.m_rootObject.transform;
            // Scans only the HUD root's direct children whose names start with PT_, and registers
            // at most 12 of them.
            for (int i = 0; i < root.childCount && Extras.Count < 12; i++)
            {
                RectTransform child = root.GetChild(i) as RectTransform;
                if (child == null || !child.name.StartsWith("PT_", StringComparison.Ordinal) || Extras.ContainsKey(child.name)) continue;
                // Worked example: if PovTasks reads "Tree: tasks", a child PT_Foo gets the title
                // "Tree: Foo". Without a colon, IndexOf gives -1, the prefix is empty and the
                // title becomes " Foo".
                string title = child.name == "PT_BuffStrip"
                    ? Loc.PovStrip
                    : Loc.PovTasks.Substring(0, Loc.PovTasks.IndexOf(':') + 1) + " " + child.name.Substring(3);
                // Each id is "pov." plus the lower-cased child name, so PT_BuffStrip becomes
                // "pov.pt_buffstrip", the id that StripFree checks.
                Extras[child.name] = HudElements.Add("talmeVik.valheim.ui", "pov." + child.name.ToLowerInvariant(), title, child);
            }
        }

        /// <summary>
        /// Finds the tree's monolith guard progress rect, at most once every two seconds while it
        /// is missing. It tries the path Root/RuneProgress first, then any descendant with that
        /// name, including inactive ones.
        /// </summary>
        private static RectTransform Monolith()
        {
            if (_monolith != null) return _monolith;
            float now = Time.unscaledTime;
            if (now < _monolithAt) return null;
            _monolithAt = now + 2f;
            GameObject bar = GameObject.Find("PT_MonolithGuardBar");
            _monolith = bar != null ? bar.transform.Find("Root/RuneProgress") as RectTransform : null;
            if (_monolith == null && bar != null)
            {
                foreach (RectTransform rect in bar.GetComponentsInChildren<RectTransform>(true))
                {
                    if (rect.name == "RuneProgress")
                    {
                        _monolith = rect;
                        break;
                    }
                }
            }
            return _monolith;
        }

        /// <summary>
        /// Keeps one registration in step with a rect. A dead element, or one whose rect differs,
        /// is removed first. A null rect leaves nothing registered, and a title that differs from
        /// the current text is written over.
        /// </summary>
        private static void Own(ref HudElement el, string id, string title, RectTransform rect)
        {
            if (el != null && (!el.Alive || (object)el.Rect != rect))
            {
                HudElements.Remove(el);
                el = null;
            }
            if (el == null)
            {
                if (rect != null) el = HudElements.Add("talmeVik.valheim.ui", id, title, rect);
                return;
            }
            if (el.Title != title) el.Title = title;
        }

        /// <summary>
        /// False while the tree's IsDoubled could not be bound.
        /// </summary>
        public static bool Doubled(Player p, string food)
        {
            return _doubled != null && _doubled(p, food);
        }

        /// <summary>
        /// Binds the tree's IsDoubled check, then puts a prefix on the tree's own Hud_UpdateFood
        /// postfix method. A Harmony prefix that returns false skips the method it patches, so that
        /// postfix then runs only under FoodMarkPrefix's condition.
        /// </summary>
        private static void GuardFoodMark()
        {
            try
            {
                Type food = TypeLookup.Find("PassiveTree.FoodDouble");
                MethodInfo doubled = food != null ? AccessTools.Method(food, "IsDoubled", new[] { typeof(Player), typeof(string) }) : null;
                if (doubled != null) _doubled = AccessTools.MethodDelegate<Func<Player, string, bool>>(doubled);
                Type patch = food != null ? AccessTools.Inner(food, "Hud_UpdateFood") : null;
                MethodInfo postfix = patch != null ? AccessTools.Method(patch, "Postfix") : null;
                if (postfix != null) Plugin.Harmony.Patch(postfix, new HarmonyMethod(typeof(Pov), nameof(FoodMarkPrefix)));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Path of Valheiman: food mark guard unavailable: " + e.Message);
            }
        }

        // Its food mark runs only while the health panel is showing.
        private static bool FoodMarkPrefix(global::Hud __0)
        {
            // __0 is the Hud passed as the postfix's first argument; without it, or with the
            // health panel hidden, the tree's food mark is skipped.
            return __0 != null && __0.m_healthPanel != null && __0.m_healthPanel.gameObject.activeInHierarchy;
        }

        /// <summary>
        /// Answers false when the tree is absent, the shield members are unbound, the tree's
        /// ShieldEnabled is off, or the cached maximum is 0 or less. The maximum and regen flag are
        /// cached for ten frames, while the current value is read on every call. A throwing Max
        /// caches 0 and so hides the shield for ten frames.
        /// </summary>
        public static bool Shield(out float current, out float max, out bool regen)
        {
            current = max = 0f;
            regen = false;
            if (!On || _cur == null || _max == null || (_shieldOn != null && !_shieldOn.Value)) return false;
            int frame = Time.frameCount;
            if (frame - _maxFrame >= 10)
            {
                _maxFrame = frame;
                try
                {
                    _maxCache = _max();
                    _regenCache = _regen != null && _regen();
                }
                catch
                {
                    _maxCache = 0f;
                    _regenCache = false;
                }
            }
            max = _maxCache;
            if (max <= 0f) return false;
            current = _cur();
            regen = _regenCache;
            return true;
        }

        /// <summary>
        /// Compiles a lambda that calls Endurance.Threshold(Progress.Current == null ? null :
        /// Progress.Current.Stats), so the threshold can be read outside a session without a null
        /// dereference. The Current getter is called twice in that expression.
        /// </summary>
        private static void BindEndurance()
        {
            try
            {
                Type progress = TypeLookup.Find("PassiveTree.Progress");
                Type endurance = TypeLookup.Find("PassiveTree.Endurance");
                Type stat = TypeLookup.Find("PassiveTree.Stat");
                FieldInfo stats = progress != null ? AccessTools.Field(progress, "Stats") : null;
                MethodInfo current = progress != null ? AccessTools.PropertyGetter(progress, "Current") : null;
                MethodInfo threshold = endurance != null ? AccessTools.Method(endurance, "Threshold") : null;
                if (stats == null || current == null || threshold == null) return;
                Type statsType = stats.FieldType;
                // A typed null constant of the stats type, used both as the no-session branch and
                // as the comparison value in the steadfast check.
                ConstantExpression noStats = Expression.Constant(null, statsType);
                MethodCallExpression session = Expression.Call(current);
                ConditionalExpression statsOf = Expression.Condition(Expression.Equal(session, Expression.Constant(null, progress)), noStats, Expression.Field(session, stats));
                _endur = Expression.Lambda<Func<float>>(Expression.Call(threshold, statsOf)).Compile();
                MethodInfo has = stat != null ? AccessTools.Method(statsType, "Has", new[] { stat }) : null;
                // Without the steadfast enum member, _bastion stays null and Endurance always uses
                // the plain threshold.
                if (has == null || !Enum.IsDefined(stat, "SteadfastRuneThreshold")) return;
                ParameterExpression set = Expression.Variable(statsType);
                BinaryExpression taken = Expression.AndAlso(Expression.NotEqual(set, noStats), Expression.Call(set, has, Expression.Constant(Enum.Parse(stat, "SteadfastRuneThreshold"))));
                // The block stores the stats lookup in a local once, then checks it against null
                // before calling Has with the steadfast value.
                _bastion = Expression.Lambda<Func<bool>>(Expression.Block(new[] { set }, Expression.Assign(set, statsOf), taken)).Compile();
            }
            catch (Exception e)
            {
                _endur = null;
                _bastion = null;
                Plugin.Log.LogWarning("Path of Valheiman: endurance threshold unavailable: " + e.Message);
            }
        }

        /// <summary>
        /// Answers only a positive threshold, cached for ten frames. While the steadfast talent is
        /// taken and the live shield maximum is above 0, the threshold is taken as 0 and nothing is
        /// reported. Any throw also caches 0 until the next refresh.
        /// </summary>
        public static bool Endurance(out float threshold)
        {
            threshold = 0f;
            if (!On || _endur == null) return false;
            int frame = Time.frameCount;
            if (frame - _endurFrame >= 10)
            {
                _endurFrame = frame;
                try
                {
                    _endurCache = _bastion != null && _max != null && _bastion() && _max() > 0f ? 0f : _endur();
                }
                catch
                {
                    _endurCache = 0f;
                }
            }
            threshold = _endurCache;
            return threshold > 0f;
        }

        /// <summary>Builds its tree window once, invisibly, so the first real open does not hitch.</summary>
        public static void Warm()
        {
            // Runs at most once per world through _warm, and only while the window delegates are
            // bound.
            if (_warm >= 2 || _twInstance == null) return;
            object window = _twInstance();
            if (window == null) return;
            GameObject root = _twRoot(window);
            if (root == null) return;
            if (_warm == 1)
            {
                // Parking waits for a later frame than the one the root was switched on in, so the
                // tree can build its window in between.
                if (Time.frameCount <= _warmFrame) return;
                _warm = 2;
                root.SetActive(false);
                if (_warmAdded)
                {
                    // A group that Warm added is destroyed. A group that was already there is set
                    // back to full alpha and made raycast-blocking and interactable.
                    UnityEngine.Object.Destroy(_warmGroup);
                    return;
                }
                _warmGroup.alpha = 1f;
                _warmGroup.blocksRaycasts = true;
                _warmGroup.interactable = true;
                return;
            }
            // If the root is already active, the player has the window open, so there is nothing
            // to prebuild.
            if (root.activeSelf)
            {
                _warm = 2;
                return;
            }
            if (!(bool)_twReady.GetValue(window))
            {
                // While the window reports not Ready, the delay is reset, so the two-second wait
                // counts from the first frame it is Ready.
                _warmAt = 0f;
                return;
            }
            if (_warmAt <= 0f)
            {
                _warmAt = Time.unscaledTime + 2f;
                return;
            }
            // The prebuild waits for the delay and a local player, and skips frames while the
            // inventory or menu is showing.
            if (Time.unscaledTime < _warmAt || Player.m_localPlayer == null || InventoryGui.IsVisible() || Menu.IsVisible()) return;
            _warmGroup = root.GetComponent<CanvasGroup>();
            _warmAdded = _warmGroup == null;
            if (_warmAdded) _warmGroup = root.AddComponent<CanvasGroup>();
            _warmGroup.alpha = 0f;
            _warmGroup.blocksRaycasts = false;
            _warmGroup.interactable = false;
            root.SetActive(true);
            // Forces canvas layout now, while the root is active and its group is invisible and
            // takes no input.
            Canvas.ForceUpdateCanvases();
            _warm = 1;
            _warmFrame = Time.frameCount;
        }

        /// <summary>
        /// Binds a static method, or a property getter when prop is set, to the given delegate
        /// type. A null type or a missing member gives null; a binding error is logged and also
        /// gives null.
        /// </summary>
        private static T Del<T>(Type t, string name, bool prop = false) where T : Delegate
        {
            try
            {
                MethodInfo method = t == null ? null : prop ? AccessTools.PropertyGetter(t, name) : AccessTools.Method(t, name);
                return method != null ? AccessTools.MethodDelegate<T>(method) : default(T);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Path of Valheiman: " + t?.Name + "." + name + " unavailable: " + e.Message);
                return default(T);
            }
        }

        /// <summary>
        /// Binds the tree's equipment, building economy, convenience, chest radius and talent
        /// members. Each missing one is left null, and the feature that needs it answers false, 0,
        /// null or float.MaxValue.
        /// </summary>
        private static void ProbeMore(Type plugin)
        {
            Type equipment = TypeLookup.Find("PassiveTree.Equipment");
            Type economy = TypeLookup.Find("PassiveTree.BuildingEconomy");
            Type conveniences = TypeLookup.Find("PassiveTree.Conveniences");
            Type portalOre = conveniences != null ? AccessTools.Inner(conveniences, "PortalOre") : null;
            Type radius = TypeLookup.Find("PassiveTree.ChestRadius");
            Type stat = TypeLookup.Find("PassiveTree.Stat");
            _thrown = Del<Func<ItemDrop.ItemData, bool>>(TypeLookup.Find("PassiveTree.ThrownSlots"), "Locked");
            _second = Del<Func<ItemDrop.ItemData>>(equipment, "Second", true);
            _dual = Del<Func<bool>>(equipment, "On", true);
            _secondField = equipment != null ? AccessTools.Field(equipment, "second") : null;
            _reduction = Del<Func<Player, float>>(economy, "Reduction");
            _stockOf = Del<Func<Player, string, int>>(conveniences, "StockOf");
            _passes = Del<Func<ItemDrop.ItemData, bool>>(portalOre, "Passes");
            _taken = Del<Func<bool>>(radius, "Taken", true);
            _showing = radius != null ? AccessTools.Field(radius, "Showing") : null;
            _radiusView = AccessTools.Method(TypeLookup.Find("PassiveTree.ChestRadiusView"), "Ensure");
            _has = conveniences != null && stat != null ? AccessTools.Method(conveniences, "Has", new[] { stat }) : null;
            try
            {
                // A missing PortalMetal member would make Enum.Parse throw; that is caught here
                // and leaves Teleports answering false.
                _portalStat = stat != null ? Enum.Parse(stat, "PortalMetal") : null;
            }
            catch
            {
                _portalStat = null;
            }
            _frozen = plugin != null ? AccessTools.Field(plugin, "DisableVanillaSkills")?.GetValue(null) as ConfigEntry<bool> : null;
            try
            {
                Type progress = TypeLookup.Find("PassiveTree.Progress");
                Type statSet = TypeLookup.Find("PassiveTree.StatSet");
                _gCurrent = progress != null ? AccessTools.Property(progress, "Current") : null;
                _gStats = progress != null ? AccessTools.Field(progress, "Stats") : null;
                _gHas = statSet != null && stat != null ? AccessTools.Method(statSet, "Has", new[] { stat }) : null;
                _gGet = statSet != null && stat != null ? AccessTools.Method(statSet, "Get", new[] { stat }) : null;
                _gReach = Del<Func<CraftingStation, float>>(radius, "Reach");
                // CraftFromChests and MassPickupRadius must exist, or Enum.Parse throws into the
                // catch below and progression is turned off. TidyPack is checked first and is
                // optional.
                _statChests = stat != null ? Enum.Parse(stat, "CraftFromChests") : null;
                _statPickup = stat != null ? Enum.Parse(stat, "MassPickupRadius") : null;
                _statTidy = stat != null && Enum.IsDefined(stat, "TidyPack") ? Enum.Parse(stat, "TidyPack") : null;
                _tidyStackKey = plugin != null ? AccessTools.Field(plugin, "QuickStackKey")?.GetValue(null) as ConfigEntry<KeyboardShortcut> : null;
                _tidySortKey = plugin != null ? AccessTools.Field(plugin, "SortBagKey")?.GetValue(null) as ConfigEntry<KeyboardShortcut> : null;
                _treeOpen = Del<Func<bool>>(TypeLookup.Find("PassiveTree.UI.TreeWindow"), "IsOpen", true);
            }
            catch (Exception e)
            {
                // Clearing _gHas is what turns Progression and TidyTaken off after a partial bind.
                _gHas = null;
                Plugin.Log.LogWarning("Path of Valheiman: its talents could not be read, the progression mode is off: " + e.Message);
            }
        }

        /// <summary>
        /// True only when the tree is found, the talent members are bound, and this mod's
        /// PovProgression setting is on.
        /// </summary>
        public static bool Progression
        {
            get { return On && _gHas != null && _gCurrent != null && _gStats != null && Plugin.PovProgression.Value; }
        }

        /// <summary>
        /// Reads the local session's talents once per frame, for all the lock and reach properties.
        /// The values are reset first, so a missing session or a failed read leaves chests, pickup
        /// and tidy locked and the reach at 0.
        /// </summary>
        private static void Gauge()
        {
            int frame = Time.frameCount;
            if (frame == _gFrame) return;
            _gFrame = frame;
            _gChests = false;
            _gPickup = 0f;
            _gChestReach = 0f;
            _gTidy = false;
            try
            {
                object progress = _gCurrent.GetValue(null, null);
                object stats = progress != null ? _gStats.GetValue(progress) : null;
                if (stats == null) return;
                GArg[0] = _statChests;
                _gChests = (bool)_gHas.Invoke(stats, GArg);
                if (_statTidy != null)
                {
                    GArg[0] = _statTidy;
                    _gTidy = (bool)_gHas.Invoke(stats, GArg);
                }
                if (_gGet != null)
                {
                    GArg[0] = _statPickup;
                    // The pickup radius is capped at 8, so a stat of 12 gives 8. The unboxing cast
                    // needs Get to return a float; anything else throws into the catch and leaves
                    // pickup at 0.
                    _gPickup = Mathf.Min(8f, (float)_gGet.Invoke(stats, GArg));
                }
                Player player = Player.m_localPlayer;
                // Uses the tree's Reach for the station the local player is using now; 0 without a
                // player or without a bound Reach.
                _gChestReach = _gReach != null && player != null ? _gReach(player.GetCurrentCraftingStation()) : 0f;
            }
            catch
            {
                _gChests = false;
                _gPickup = 0f;
            }
            finally
            {
                GArg[0] = null;
            }
            // Logs the locked notice once per run, and only once a local player exists.
            if (!_gChests && !_lockLogged && Player.m_localPlayer != null)
            {
                _lockLogged = true;
                Plugin.Log.LogInfo("Path of Valheiman: crafting and building from chests stay locked until its 'From Nearby Chests' talent is taken; [Mods] PovProgression = false opens them from the start.");
            }
        }

        /// <summary>
        /// False once StockOf has failed, since the failure unbinds the tree's count.
        /// </summary>
        public static bool HasStock { get { return _stockOf != null; } }

        /// <summary>
        /// A throw unbinds the tree's count for the rest of the run and returns -1; HasStock then
        /// reads false.
        /// </summary>
        public static int StockOf(Player p, string name)
        {
            try
            {
                return _stockOf(p, name);
            }
            catch (Exception e)
            {
                _stockOf = null;
                Plugin.Log.LogWarning("Path of Valheiman: its chest count failed, this mod counts the chests itself: " + e.Message);
                return -1;
            }
        }

        /// <summary>
        /// Locked only in progression mode, and only while the CraftFromChests talent is not taken.
        /// </summary>
        public static bool ChestsLocked
        {
            get
            {
                if (!Progression) return false;
                Gauge();
                return !_gChests;
            }
        }

        /// <summary>
        /// float.MaxValue is returned outside progression, without the chest talent, or when the
        /// reach is not positive; the negated comparison also sends NaN to float.MaxValue.
        /// </summary>
        public static float ChestReach
        {
            get
            {
                if (!Progression) return float.MaxValue;
                Gauge();
                if (!_gChests || !(_gChestReach > 0f)) return float.MaxValue;
                return _gChestReach;
            }
        }

        /// <summary>
        /// Locked in progression mode while the mass pickup radius is 0 or less.
        /// </summary>
        public static bool PickupLocked
        {
            get
            {
                if (!Progression) return false;
                Gauge();
                return _gPickup <= 0f;
            }
        }

        /// <summary>
        /// Never locked when the tree has no TidyPack stat, or outside progression mode.
        /// </summary>
        public static bool StackLocked
        {
            get
            {
                if (!Progression || _statTidy == null) return false;
                Gauge();
                return !_gTidy;
            }
        }

        /// <summary>
        /// Sorting shares the tidy talent's lock only when this mod's PovSortTalent setting is on.
        /// </summary>
        public static bool SortLocked { get { return StackLocked && Plugin.PovSortTalent.Value; } }

        /// <summary>
        /// Does not depend on the PovProgression setting: it needs only the tree, the bound talent
        /// members and a TidyPack stat.
        /// </summary>
        public static bool TidyTaken
        {
            get
            {
                if (!On || _gHas == null || _gCurrent == null || _gStats == null || _statTidy == null) return false;
                Gauge();
                return _gTidy;
            }
        }

        /// <summary>Its tidy keys while its own handling is held: 1 quick stack, 2 sort, 0 none.</summary>
        public static int TidyKey()
        {
            // Keys count only when TidyGate is installed, this mod is active, at least one key is
            // set, the tree window is closed and the tidy talent is taken. When both keys are
            // pressed, the quick stack key wins.
            if (!_tidyHooked || !Plugin.Active || (_tidyStackKey == null && _tidySortKey == null) || (_treeOpen != null && _treeOpen()) || !TidyTaken) return 0;
            if (_tidyStackKey != null && Plugin.Pressed(_tidyStackKey.Value)) return 1;
            if (_tidySortKey == null || !Plugin.Pressed(_tidySortKey.Value)) return 0;
            return 2;
        }

        /// <summary>
        /// float.MaxValue outside progression or while the pickup radius is not positive; otherwise
        /// the radius, which Gauge has already capped at 8.
        /// </summary>
        public static float PickupReach
        {
            get
            {
                if (!Progression) return float.MaxValue;
                Gauge();
                if (!(_gPickup > 0f)) return float.MaxValue;
                return _gPickup;
            }
        }

        /// <summary>
        /// False when the tree's lock is unbound, the item is null, or the lock throws.
        /// </summary>
        public static bool Thrown(ItemDrop.ItemData item)
        {
            if (_thrown == null || item == null) return false;
            try { return _thrown(item); }
            catch { return false; }
        }

        /// <summary>
        /// Null when the tree's Second getter is unbound or throws.
        /// </summary>
        public static ItemDrop.ItemData SecondUtility
        {
            get
            {
                if (_second == null) return null;
                try { return _second(); }
                catch { return null; }
            }
        }

        /// <summary>Moves its second belt into the empty belt slot.</summary>
        public static ItemDrop.ItemData Promote(Player p)
        {
            // Moves the item only when the tree has a second belt, the player's own belt slot is
            // empty, and the item is still in the player's inventory.
            ItemDrop.ItemData second = SecondUtility;
            if (second == null || _secondField == null || p == null || Utility(p) != null || !p.GetInventory().ContainsItem(second)) return null;
            try
            {
                // The tree's static second slot is cleared first, so the item is never held in
                // both slots at once. SetupEquipment then lets the game rebuild its equipment
                // state from the new slot.
                _secondField.SetValue(null, null);
                Utility(p) = second;
                second.m_equipped = true;
                SetupEquipment(p);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Path of Valheiman: could not move the second belt into the belt slot: " + e.Message);
                return null;
            }
            return second;
        }

        /// <summary>
        /// False when the tree's dual-belt switch is unbound or throws.
        /// </summary>
        public static bool DualUtility
        {
            get
            {
                if (_dual == null) return false;
                try { return _dual(); }
                catch { return false; }
            }
        }

        /// <summary>
        /// Applies the tree's build cost cut, clamped to 0 to 0.5 and rounded up. The cut is read
        /// for the player passed on a refresh frame and reused for 15 frames.
        /// </summary>
        public static int BuildCost(Player p, int amount)
        {
            if (_reduction == null || amount <= 0) return amount;
            int frame = Time.frameCount;
            if (frame - _cutFrame >= 15)
            {
                _cutFrame = frame;
                try
                {
                    _cut = Mathf.Clamp(_reduction(p), 0f, 0.5f);
                }
                catch
                {
                    _cut = 0f;
                }
            }
            // Worked example: 5 at a 0.5 cut gives ceil(2.5) = 3. With a 0.3 cut, 10 gives 7, and
            // the small epsilon keeps a float error just above 7 from rounding up to 8. Any
            // positive amount stays at least 1, because the cut never passes 0.5.
            if (_cut > 0f) return Mathf.CeilToInt(amount * (1f - _cut) - 1e-05f);
            return amount;
        }

        /// <summary>
        /// Answers whether the tree lets this item through portals. The portal talent is checked
        /// every 30 frames through the tree's static Has, then the item is checked through the
        /// tree's own Passes.
        /// </summary>
        public static bool Teleports(ItemDrop.ItemData item)
        {
            if (_passes == null || _has == null || _portalStat == null || item == null) return false;
            int frame = Time.frameCount;
            if (frame - _portalFrame >= 30)
            {
                _portalFrame = frame;
                try
                {
                    _portal = (bool)_has.Invoke(null, new[] { _portalStat });
                }
                catch
                {
                    _portal = false;
                }
            }
            if (!_portal) return false;
            try { return _passes(item); }
            catch { return false; }
        }

        /// <summary>A hash of the tree's custom data on an item, so a changed affix roll reads as a change.</summary>
        public static int AffixSig(ItemDrop.ItemData item)
        {
            // Combines the hashes of the item's custom data entries under the tree's two key
            // prefixes; other keys do not change the result.
            if (!On || item?.m_customData == null) return 0;
            int sig = 0;
            foreach (KeyValuePair<string, string> entry in item.m_customData)
            {
                if (entry.Key.StartsWith("pt.", StringComparison.Ordinal) || entry.Key.StartsWith("PathOfValheiman.", StringComparison.Ordinal))
                    sig = sig * 31 + entry.Key.GetHashCode() + (entry.Value != null ? entry.Value.GetHashCode() : 0);
            }
            return sig;
        }

        /// <summary>The affixes its tooltip would list for an item.</summary>
        public static bool Affixes(ItemDrop.ItemData item, List<AffixInfo> into)
        {
            // Cleared first, so LastType always belongs to the latest call; it is set even when
            // the item turns out to have no affixes.
            LastType = null;
            if (!On || item == null) return false;
            // The tooltip members are looked up once. Without Build, Affixes or the affix Name and
            // Effect fields, this always answers false.
            if (!_tipProbed)
            {
                _tipProbed = true;
                try
                {
                    BindingFlags nested = BindingFlags.Public | BindingFlags.NonPublic;
                    BindingFlags fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                    Type tooltip = TypeLookup.Find("PassiveTree.UI.ItemTooltip");
                    Type model = tooltip?.GetNestedType("Model", nested);
                    Type affix = tooltip?.GetNestedType("Affix", nested);
                    _build = tooltip != null ? AccessTools.Method(tooltip, "Build") : null;
                    _mAffixes = model?.GetField("Affixes", fields);
                    _mType = model?.GetField("TypeWord", fields);
                    _aName = affix?.GetField("Name", fields);
                    _aEffect = affix?.GetField("Effect", fields);
                    _aTint = affix?.GetField("Tint", fields);
                    _aSocket = affix?.GetField("Socket", fields);
                    _aWarn = affix?.GetField("Warn", fields);
                }
                catch (Exception e)
                {
                    _build = null;
                    Plugin.Log.LogWarning("Path of Valheiman: item affixes unavailable: " + e.Message);
                }
            }
            if (_build == null || _mAffixes == null || _aName == null || _aEffect == null) return false;
            try
            {
                // Build is called as a static method on the item; any throw here or while reading
                // the fields makes the call answer false.
                object built = _build.Invoke(null, new object[] { item });
                LastType = _mType != null ? _mType.GetValue(built) as string : null;
                IEnumerable affixes = _mAffixes.GetValue(built) as IEnumerable;
                if (affixes == null) return false;
                foreach (object affix in affixes)
                {
                    string name = _aName.GetValue(affix) as string;
                    string effect = _aEffect.GetValue(affix) as string;
                    // An affix with neither a name nor an effect is skipped.
                    if (string.IsNullOrEmpty(name) && string.IsNullOrEmpty(effect)) continue;
                    Sprite socket = _aSocket != null ? _aSocket.GetValue(affix) as Sprite : null;
                    object tint = _aTint != null ? _aTint.GetValue(affix) : null;
                    object warn = _aWarn != null ? _aWarn.GetValue(affix) : null;
                    into.Add(new AffixInfo
                    {
                        Name = name ?? "",
                        Effect = effect ?? "",
                        Tint = tint is Color color && color.a > 0f ? color : Color.white,
                        Socket = socket,
                        // Its empty sockets are the ones whose name it greys out.
                        Empty = socket != null && name != null && name.StartsWith("<color=#9A9A9A>", StringComparison.OrdinalIgnoreCase),
                        Warn = warn is bool flag && flag
                    });
                }
            }
            catch
            {
                return false;
            }
            // Counts whatever the list already held before this call as well as the rows just
            // added.
            return into.Count > 0;
        }

        public static bool SkillsFrozen { get { return _frozen != null && _frozen.Value; } }

        /// <summary>
        /// The tree's translation of "no effect", or the English text when the tree's translator is
        /// unbound.
        /// </summary>
        public static string NoEffect { get { return T("no effect"); } }

        /// <summary>The tree's own translation of a string.</summary>
        public static string T(string s)
        {
            // Returns the input unchanged when the translator is unbound or throws.
            if (_t == null) return s;
            try { return _t(s); }
            catch { return s; }
        }

        public static bool RadiusOffered
        {
            get
            {
                // Not offered while this mod's OverridePovChests setting is on, or when the tree's
                // Taken getter or Showing flag is missing.
                if (_taken == null || _showing == null || Plugin.OverridePovChests.Value) return false;
                try { return _taken(); }
                catch { return false; }
            }
        }

        /// <summary>
        /// Reads the tree's static Showing flag; the unboxing cast expects it to be a bool field.
        /// </summary>
        public static bool RadiusShown { get { return _showing != null && (bool)_showing.GetValue(null); } }

        public static void ToggleRadius()
        {
            // Flips the tree's Showing flag, then asks its view's Ensure to rebuild. If Ensure
            // fails, the failure is logged and the flag stays flipped.
            if (_showing == null) return;
            _showing.SetValue(null, !RadiusShown);
            try
            {
                _radiusView?.Invoke(null, null);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Path of Valheiman: chest radius view failed: " + e.Message);
            }
        }

        /// <summary>
        /// Puts RowsPrefix in front of the tree's TickRows. It only does so when TickRows, Rows,
        /// Progress.Current, Stats and Owner are all found; otherwise _rowsOf is cleared and Rows
        /// always answers 0.
        /// </summary>
        private static void HookRows()
        {
            try
            {
                Type trade = TypeLookup.Find("PassiveTree.TradeMechanics");
                Type progress = TypeLookup.Find("PassiveTree.Progress");
                MethodInfo tick = trade != null ? AccessTools.Method(trade, "TickRows", new[] { typeof(Player) }) : null;
                _rowsOf = trade != null ? AccessTools.Method(trade, "Rows") : null;
                _current = progress != null ? AccessTools.Property(progress, "Current") : null;
                _stats = progress != null ? AccessTools.Field(progress, "Stats") : null;
                _owner = progress != null ? AccessTools.Property(progress, "Owner") : null;
                if (tick == null || _rowsOf == null || _current == null || _stats == null || _owner == null)
                {
                    _rowsOf = null;
                    Plugin.Log.LogWarning("Path of Valheiman: its extra inventory rows could not be found; they will not show in this mod's inventory.");
                    return;
                }
                Plugin.Harmony.Patch(tick, new HarmonyMethod(typeof(Pov), nameof(RowsPrefix)));
            }
            catch (Exception e)
            {
                _rowsOf = null;
                Plugin.Log.LogWarning("Path of Valheiman: extra inventory rows unavailable: " + e.Message);
            }
        }

        public static int Rows(Player p)
        {
            // Reads the stored row count and clamps it to 0 to 3: "2" gives 2, "7" gives 3, and a
            // missing or unparsable value gives 0.
            if (!On || _rowsOf == null || p == null || p.m_customData == null || !p.m_customData.TryGetValue(RowsKey, out string value) || !int.TryParse(value, out int rows)) return 0;
            return Mathf.Clamp(rows, 0, 3);
        }

        private static bool RowsPrefix(Player p)
        {
            // When Foreign.Inventory is set, the tree's TickRows runs unchanged; in every other
            // case the prefix returns false and TickRows is skipped.
            if (Foreign.Inventory || _rowsOf == null) return true;
            if (p == null || p != Player.m_localPlayer) return false;
            try
            {
                object progress = _current.GetValue(null, null);
                // Works only for the local player, and only when that player owns the current
                // session.
                if (progress == null || _owner.GetValue(progress, null) != (object)p) return false;
                int rows = Mathf.Clamp((int)_rowsOf.Invoke(null, new[] { _stats.GetValue(progress) }), 0, 3);
                // Custom data is written only when the tree's count differs from the stored one; a
                // count of 0 removes the key. The inventory slots are then applied again.
                if (rows == Rows(p)) return false;
                if (rows > 0) p.m_customData[RowsKey] = rows.ToString();
                else p.m_customData.Remove(RowsKey);
                Plugin.Log.LogInfo("Path of Valheiman: " + rows + " extra inventory row(s) from its talents, added to the main inventory grid.");
                LanlaNia.Inv.Slots.Apply(p);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Path of Valheiman: extra rows check failed: " + e.Message);
            }
            return false;
        }

        /// <summary>
        /// Binds the tree's translator, frame remover and slot sprite builder first, so they still
        /// work when the rarity list is missing. It then maps the rarity styles by id and their
        /// kinds to ids.
        /// </summary>
        private static void ProbeRarity()
        {
            try
            {
                Type rarity = TypeLookup.Find("PassiveTree.Rarity");
                Type style = rarity != null ? AccessTools.Inner(rarity, "Style") : null;
                Array all = rarity != null ? AccessTools.Field(rarity, "All")?.GetValue(null) as Array : null;
                Type l = TypeLookup.Find("PassiveTree.L");
                MethodInfo translate = l != null ? AccessTools.Method(l, "T", new[] { typeof(string) }) : null;
                Type frame = TypeLookup.Find("PassiveTree.UI.InventorySlotFrame");
                _frameOff = frame != null ? AccessTools.Method(frame, "Disable", new[] { typeof(Button) }) : null;
                if (translate != null) _t = AccessTools.MethodDelegate<Func<string, string>>(translate);
                MethodInfo slot = AccessTools.Method(TypeLookup.Find("PassiveTree.UI.UiKit"), "InventorySlot", new[] { typeof(string), typeof(bool) });
                _slotSprite = slot != null ? AccessTools.MethodDelegate<Func<string, bool, Sprite>>(slot) : null;
                if (style == null || all == null) return;
                FieldInfo id = AccessTools.Field(style, "Id");
                FieldInfo title = AccessTools.Field(style, "Title");
                FieldInfo name = AccessTools.Field(style, "Name");
                FieldInfo rail = AccessTools.Field(style, "Rail");
                _styles = new Dictionary<string, RarityStyle>(5);
                _kindIds = new string[8];
                FieldInfo kind = AccessTools.Field(style, "Kind");
                foreach (object entry in all)
                {
                    string key = id.GetValue(entry) as string;
                    int k = kind != null ? Convert.ToInt32(kind.GetValue(entry)) : -1;
                    // Only kinds 1 to 7 are mapped, and common never is; for example, an entry
                    // with Kind 3 fills slot 3 with its id, and RarityId reads that slot back.
                    if (k > 0 && k < _kindIds.Length && key != "common") _kindIds[k] = key;
                    if (!string.IsNullOrEmpty(key) && key != "common")
                        _styles[key] = new RarityStyle { Frame = (Color)rail.GetValue(entry), Name = (Color)name.GetValue(entry), Title = title.GetValue(entry) as string };
                }
                ProbeFixed(rarity);
            }
            catch (Exception e)
            {
                _styles = null;
                Plugin.Log.LogWarning("Path of Valheiman: item rarity unavailable: " + e.Message);
            }
        }

        /// <summary>Its Fixed(item, out kind), wrapped into a plain function returning the kind or 0.</summary>
        private static void ProbeFixed(Type rarity)
        {
            MethodInfo method = AccessTools.Method(rarity, "Fixed");
            FieldInfo map = AccessTools.Field(rarity, "fixedByPrefab");
            // The wrapper needs Fixed to take exactly two parameters, the second one out, since
            // its element type gives the local's type.
            if (method == null || map == null || method.GetParameters().Length != 2) return;
            Type kindType = method.GetParameters()[1].ParameterType.GetElementType();
            // A module-owned dynamic method with visibility checks skipped. It can call Fixed
            // directly, with no reflection Invoke and no boxed out argument on each call.
            DynamicMethod wrapper = new DynamicMethod("PovFixedRarity", typeof(int), new[] { typeof(ItemDrop.ItemData) }, typeof(Pov).Module, true);
            ILGenerator il = wrapper.GetILGenerator();
            LocalBuilder kind = il.DeclareLocal(kindType);
            Label none = il.DefineLabel();
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldloca_S, kind);
            il.Emit(OpCodes.Call, method);
            il.Emit(OpCodes.Brfalse_S, none);
            // Fixed returned true, so the kind local is returned as the int result; the emitted
            // code relies on the kind enum being int-sized.
            il.Emit(OpCodes.Ldloc, kind);
            il.Emit(OpCodes.Ret);
            il.MarkLabel(none);
            il.Emit(OpCodes.Ldc_I4_0);
            il.Emit(OpCodes.Ret);
            _fixed = (Func<ItemDrop.ItemData, int>)wrapper.CreateDelegate(typeof(Func<ItemDrop.ItemData, int>));
            // The map object is taken once; RarityId later compares its Count to notice new
            // entries and clear the cached ids.
            _fixedMap = map.GetValue(null) as ICollection;
        }

        private static string RarityId(ItemDrop.ItemData item)
        {
            if (item == null) return null;
            // An id stored on the item itself wins over the prefab's fixed rarity.
            if (item.m_customData != null && item.m_customData.TryGetValue(RarityKey, out string id) && !string.IsNullOrEmpty(id)) return id;
            GameObject prefab = item.m_dropPrefab;
            if (_fixed == null || _fixedMap == null || prefab == null) return null;
            // When the tree's map size changes, every cached prefab id is dropped, since any of
            // them may be stale.
            if (_fixedMap.Count != _fixedCount)
            {
                FixedIds.Clear();
                _fixedCount = _fixedMap.Count;
            }
            if (FixedIds.TryGetValue(prefab, out id)) return id;
            try
            {
                int kind = _fixed(item);
                id = kind > 0 && kind < _kindIds.Length ? _kindIds[kind] : null;
            }
            catch (Exception e)
            {
                // The first throw unbinds Fixed for the rest of the run, so later items fall back
                // to their custom data only.
                _fixed = null;
                Plugin.Log.LogWarning("Path of Valheiman: fixed item rarity unavailable: " + e.Message);
                return null;
            }
            FixedIds[prefab] = id;
            return id;
        }

        /// <summary>
        /// Gives the frame color, name color and translated title for an item's rarity. It answers
        /// false without styles, without an id, or for an id without a style, such as common. It
        /// also answers false when the tree draws its own frame for that id and this mod's rarity
        /// override is off.
        /// </summary>
        public static bool Rarity(ItemDrop.ItemData item, out Color frame, out Color name, out string title)
        {
            frame = name = Color.white;
            title = null;
            if (_styles == null) return false;
            string id = RarityId(item);
            if (id == null || !_styles.TryGetValue(id, out RarityStyle style)) return false;
            // Its own frame is drawn by the tree unless this mod draws rarity.
            if (!Plugin.OverridePovRarity.Value && FrameFor(id) != null) return false;
            frame = style.Frame;
            name = style.Name;
            title = style.Title;
            if (_t != null && title != null)
            {
                try { title = _t(title); }
                catch { }
            }
            return true;
        }

        public static Sprite RarityFrame(ItemDrop.ItemData item)
        {
            // While this mod draws rarity itself, the tree's sprite frame is never returned.
            if (Plugin.OverridePovRarity.Value) return null;
            return FrameFor(RarityId(item));
        }

        private static Sprite FrameFor(string id)
        {
            // Results are cached per id, including a null sprite; the first throw unbinds the
            // builder and every later frame request answers null.
            if (_slotSprite == null || string.IsNullOrEmpty(id) || id == "common") return null;
            if (SlotSprites.TryGetValue(id, out Sprite sprite)) return sprite;
            try
            {
                sprite = _slotSprite(id, false);
            }
            catch (Exception e)
            {
                _slotSprite = null;
                Plugin.Log.LogWarning("Path of Valheiman: its rarity frames are unavailable: " + e.Message);
                return null;
            }
            SlotSprites[id] = sprite;
            return sprite;
        }

        /// <summary>
        /// Acts only when the wanted state changes. Turning it on unpatches the tree's slot skin
        /// postfixes on InventoryGrid.UpdateGui and keeps them, removes frames already drawn, and
        /// bumps Prefs.Version. Turning it off puts the held postfixes back.
        /// </summary>
        private static void SyncRarity()
        {
            bool want = Plugin.Active && Plugin.OverridePovRarity.Value;
            if (want == _rarityStripped) return;
            _rarityStripped = want;
            MethodInfo update = AccessTools.Method(typeof(InventoryGrid), "UpdateGui");
            if (!want)
            {
                Restore(RarityHeld);
                Prefs.Version++;
                Plugin.Log.LogInfo("Path of Valheiman: its own slot rarity frames restored.");
                return;
            }
            HarmonyLib.Patches info = update != null ? Harmony.GetPatchInfo(update) : null;
            if (info != null)
            {
                // The postfixes are copied into a list first, so unpatching cannot change the
                // collection being walked.
                List<Patch> postfixes = new List<Patch>(info.Postfixes);
                for (int i = 0; i < postfixes.Count; i++)
                {
                    Patch patch = postfixes[i];
                    if (patch.PatchMethod.DeclaringType == null || patch.PatchMethod.DeclaringType.FullName != "PassiveTree.UI.InventorySlotSkin") continue;
                    Plugin.Harmony.Unpatch(update, patch.PatchMethod);
                    RarityHeld.Add(new Held { Original = update, Method = patch.PatchMethod, Type = HarmonyPatchType.Postfix, Priority = patch.priority, Before = patch.before, After = patch.after });
                }
            }
            ClearFrames();
            Prefs.Version++;
            Plugin.Log.LogInfo("Path of Valheiman: item rarity is drawn by this mod (" + RarityHeld.Count + " patch(es) of its slot frames held).");
        }

        /// <summary>Holds its craft category postfixes while this mod's own crafting page is up.</summary>
        public static void HoldCraftUi(bool hold)
        {
            // Does nothing when the held state already matches or the tree is absent.
            if (hold == _catHeld || !On) return;
            _catHeld = hold;
            if (!hold)
            {
                Restore(CatHeld);
                return;
            }
            MethodInfo update = AccessTools.Method(typeof(InventoryGui), "UpdateRecipeList");
            HarmonyLib.Patches info = update != null ? Harmony.GetPatchInfo(update) : null;
            if (info == null) return;
            List<Patch> postfixes = new List<Patch>(info.Postfixes);
            for (int i = 0; i < postfixes.Count; i++)
            {
                Patch patch = postfixes[i];
                Type owner = patch.PatchMethod.DeclaringType;
                // Type names that start with the CraftCategories prefix also match types nested
                // inside it, whose full names continue after a plus sign.
                if (owner == null || owner.FullName == null || !owner.FullName.StartsWith("PassiveTree.UI.CraftCategories", StringComparison.Ordinal)) continue;
                Plugin.Harmony.Unpatch(update, patch.PatchMethod);
                CatHeld.Add(new Held { Original = update, Method = patch.PatchMethod, Type = HarmonyPatchType.Postfix, Priority = patch.priority, Before = patch.before, After = patch.after });
            }
        }

        /// <summary>
        /// Runs the tree's frame remover on every slot button of the player grid and the container
        /// grid; it is skipped when the remover is unbound or there is no inventory window.
        /// </summary>
        private static void ClearFrames()
        {
            InventoryGui gui = InventoryGui.instance;
            if (_frameOff == null || gui == null) return;
            ClearFrames(gui.m_playerGrid);
            ClearFrames(gui.ContainerGrid);
        }

        private static void ClearFrames(InventoryGrid grid)
        {
            if (grid == null || Elements(grid) == null) return;
            List<InventoryElement> elements = Elements(grid);
            for (int i = 0; i < elements.Count; i++)
            {
                InventoryElement element = elements[i];
                if (element == null || element.m_button == null) continue;
                // A failure on one button is ignored, so the rest are still cleared.
                try { _frameOff.Invoke(null, new object[] { element.m_button }); }
                catch { }
            }
        }

        /// <summary>
        /// Patches each held method back with the priority and before and after lists it had, so it
        /// runs in the same order relative to other patches. The patches go back under this mod's
        /// Harmony instance, and the list is emptied afterwards.
        /// </summary>
        private static void Restore(List<Held> held)
        {
            for (int i = 0; i < held.Count; i++)
            {
                Held h = held[i];
                HarmonyMethod method = new HarmonyMethod(h.Method) { priority = h.Priority, before = h.Before, after = h.After };
                if (h.Type == HarmonyPatchType.Prefix) Plugin.Harmony.Patch(h.Original, method);
                else if (h.Type == HarmonyPatchType.Postfix) Plugin.Harmony.Patch(h.Original, postfix: method);
            }
            held.Clear();
        }

        /// <summary>Whether its crafting checks are held, as the last Sync left them.</summary>
        public static bool CraftHeldNow { get { return _craftStripped; } }

        /// <summary>
        /// Each Hook call patches at most once. SyncRarity and both Toggle calls act only when
        /// their wanted state has changed, so Sync can run often.
        /// </summary>
        public static void Sync()
        {
            if (!On) return;
            SyncRarity();
            HookLogo();
            HookDodge();
            HookBars();
            HookMonolith();
            HookTidy();
            // The craft checks are held while this mod's craft-from-chests is on. The names are
            // the class names of the tree's patches, matched by Take.
            Toggle(Stock.CraftOn, ref _craftStripped, CraftHeld, "craft",
                new[] { "Player_HaveRequirementItems", "InventoryGui_SetupRequirement_Chests" },
                AccessTools.Method(typeof(Player), "HaveRequirementItems"),
                AccessTools.Method(typeof(InventoryGui), "SetupRequirement"));
            Toggle(Stock.BuildOn, ref _buildStripped, BuildHeld, "build",
                new[] { "Player_HaveRequirements_Piece" },
                AccessTools.Method(typeof(Player), "HaveRequirements", new[] { typeof(Piece), typeof(Player.RequirementMode) }));
        }

        private static void HookLogo()
        {
            if (_logoHooked) return;
            _logoHooked = true;
            try
            {
                MethodInfo apply = AccessTools.Method(AccessTools.TypeByName("PassiveTree.UI.GameLogo"), "Apply");
                if (apply != null) Plugin.Harmony.Patch(apply, new HarmonyMethod(typeof(Pov), nameof(LogoGate)));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Path of Valheiman logo hook: " + e.Message);
            }
        }

        /// <summary>
        /// The tree's menu logo is applied only while this mod's MenuModExtras setting is on.
        /// </summary>
        private static bool LogoGate()
        {
            return Plugin.MenuModExtras.Value;
        }

        private static void HookDodge()
        {
            if (_dodgeHooked) return;
            _dodgeHooked = true;
            try
            {
                MethodInfo dodge = AccessTools.Method(AccessTools.TypeByName("PassiveTree.UI.HudWidget"), "DodgeStatus");
                if (dodge != null) Plugin.Harmony.Patch(dodge, new HarmonyMethod(typeof(Pov), nameof(DodgeGate)));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Path of Valheiman badge dodge hook: " + e.Message);
            }
        }

        private static void HookBars()
        {
            if (_barsHooked) return;
            _barsHooked = true;
            try
            {
                MethodInfo health = AccessTools.PropertyGetter(AccessTools.TypeByName("PassiveTree.UI.AilmentHudBridge"), "HealthEnabled");
                if (health != null) Plugin.Harmony.Patch(health, new HarmonyMethod(typeof(Pov), nameof(BarsGate)));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Path of Valheiman enemy bar hook: " + e.Message);
            }
        }

        /// <summary>
        /// The hook counts as installed only after Patch succeeds, which is what TidyKey checks.
        /// </summary>
        private static void HookTidy()
        {
            if (_tidyTried) return;
            _tidyTried = true;
            try
            {
                MethodInfo has = AccessTools.PropertyGetter(AccessTools.TypeByName("PassiveTree.QuickStack"), "Has");
                if (has != null)
                {
                    Plugin.Harmony.Patch(has, new HarmonyMethod(typeof(Pov), nameof(TidyGate)));
                    _tidyHooked = true;
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Path of Valheiman tidy pack hook: " + e.Message);
            }
        }

        /// <summary>
        /// While this mod is active, the tree's QuickStack.Has reports false and its getter is
        /// skipped; otherwise the tree's own answer stands.
        /// </summary>
        private static bool TidyGate(ref bool __result)
        {
            if (!Plugin.Active) return true;
            __result = false;
            return false;
        }

        private static void HookMonolith()
        {
            if (_monolithHooked) return;
            _monolithHooked = true;
            try
            {
                Type bar = AccessTools.TypeByName("PassiveTree.UI.MonolithGuardBar");
                MethodInfo setAlpha = bar != null ? AccessTools.Method(bar, "SetAlpha") : null;
                if (setAlpha == null) return;
                // An object-typed field reference, since the bar's type is known only at run time.
                _monolithGroup = AccessTools.FieldRefAccess<CanvasGroup>(bar, "group");
                Plugin.Harmony.Patch(setAlpha, new HarmonyMethod(typeof(Pov), nameof(MonolithAlpha)));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Path of Valheiman monolith bar hook: " + e.Message);
            }
        }

        // While the monolith bar is placed through this mod, only its alpha is applied.
        private static bool MonolithAlpha(object __instance, float __0)
        {
            // Skips the tree's SetAlpha only while the monolith element is placed through this
            // mod; then just the group's alpha is written, and only when it differs.
            if (_monolithGroup == null || !ExtElements.Placed("talmeVik.valheim.ui", "pov.monolith")) return true;
            CanvasGroup group = _monolithGroup(__instance);
            if (group != null && group.alpha != __0) group.alpha = __0;
            return false;
        }

        private static bool BarsGate(ref bool __result)
        {
            // The tree's enemy health bars are turned off only while this mod is active, its
            // OverridePovBars setting is on, and its own enemy bars are active.
            if (!Plugin.Active || !Plugin.OverridePovBars.Value || !Prefs.Enemies.Active) return true;
            __result = false;
            return false;
        }

        private static bool DodgeGate()
        {
            // The tree's dodge status is skipped while the badges are placed through this mod or
            // the HUD editor is open.
            return !BadgesFree && !HudEditor.Open;
        }

        /// <summary>
        /// Holds or restores one group of the tree's patches, and acts only when the wanted state
        /// changes. Holding looks at the prefixes and postfixes of each original method that has
        /// patch info.
        /// </summary>
        private static void Toggle(bool want, ref bool stripped, List<Held> held, string what, string[] names, params MethodBase[] originals)
        {
            if (want == stripped) return;
            stripped = want;
            if (!want)
            {
                Restore(held);
                Plugin.Log.LogInfo("Path of Valheiman: its own " + what + "-from-chests checks restored.");
                return;
            }
            for (int i = 0; i < originals.Length; i++)
            {
                MethodBase original = originals[i];
                HarmonyLib.Patches info = original != null ? Harmony.GetPatchInfo(original) : null;
                if (info == null) continue;
                Take(original, info.Prefixes, HarmonyPatchType.Prefix, names, held);
                Take(original, info.Postfixes, HarmonyPatchType.Postfix, names, held);
            }
            Plugin.Log.LogInfo("Path of Valheiman: its " + what + "-from-chests checks are handled by this mod while [Chests] " + (what == "craft" ? "FromChests" : "BuildFromChests") + " is on (" + held.Count + " patch(es)).");
        }

        private static void Take(MethodBase original, IEnumerable<Patch> patches, HarmonyPatchType type, string[] names, List<Held> held)
        {
            List<Patch> list = new List<Patch>(patches);
            for (int i = 0; i < list.Count; i++)
            {
                Patch patch = list[i];
                Type owner = patch.PatchMethod.DeclaringType;
                // Only patch classes nested directly in the tree's Conveniences type, with a class
                // name in the given list, are taken; for example, a class named
                // Player_HaveRequirementItems matches the craft list.
                if (owner == null || owner.DeclaringType == null || owner.DeclaringType.FullName != "PassiveTree.Conveniences" || Array.IndexOf(names, owner.Name) < 0) continue;
                Plugin.Harmony.Unpatch(original, patch.PatchMethod);
                held.Add(new Held { Original = original, Method = patch.PatchMethod, Type = type, Priority = patch.priority, Before = patch.before, After = patch.after });
            }
        }

        /// <summary>One of its patches, unpatched and kept so it can be put back as it was.</summary>
        private sealed class Held
        {
            /// <summary>
            /// The method that was patched, and the patch method that was removed from it.
            /// </summary>
            public MethodBase Original;
            public MethodInfo Method;
            public HarmonyPatchType Type;
            /// <summary>
            /// Harmony's priority and ordering lists, copied from the removed patch so Restore can
            /// keep its order among other patches.
            /// </summary>
            public int Priority;
            public string[] Before;
            public string[] After;
        }

        public sealed class AffixInfo
        {
            /// <summary>
            /// One affix row as Affixes builds it: name and effect are never null, and a missing
            /// tint has been set to white.
            /// </summary>
            public string Name;
            public string Effect;
            public Color Tint;
            public Sprite Socket;
            /// <summary>
            /// True for a socket row whose name starts with the tree's grey color tag.
            /// </summary>
            public bool Empty;
            public bool Warn;
        }

        private struct RarityStyle
        {
            /// <summary>
            /// Frame is taken from the tree style's Rail color; Title is the untranslated text that
            /// Rarity translates on each call.
            /// </summary>
            public Color Frame;
            public Color Name;
            public string Title;
        }
    }
}
