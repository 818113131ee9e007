/*
 * Sets up the plug-in when the loader starts it, then serves the rest of the code as a store of
 * static settings and key helpers. Awake runs in a fixed order: it migrates old entries, splits
 * off the server file, binds every client entry through BindAll, hooks the settings that act when
 * they change, applies the Harmony patches and finally sets Active. Other classes read the public
 * static ConfigEntry fields directly, so none of them may be used before Awake has bound them.
 * KeyVersion and the OffByDefault list are shared state that the key-label caches and the reset
 * code depend on. KeyName, Pressed and Held turn a KeyboardShortcut into a label or a per-frame
 * input test.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using LanlaNia.Core;
using LanlaNia.Link;
using LanlaNia.Net;
using UnityEngine;

namespace LanlaNia
{
    // The loader's plug-in class: binds the settings, applies the patches and hands the UI to the
    // shared API. Some entries share a name with a class (FaultBadge, TextEdge, Notices, ...), so
    // those classes are named in full here.
    [BepInPlugin("talmeVik.valheim.ui", "TalmeVik UI", "1.2.8")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// The config file stores each enum by member name, so renaming a member means an existing
        /// file no longer holds a matching value. Adding a member at the end changes no stored
        /// value.
        /// </summary>
        public enum ClockMode { Off, H24, H12 }
        /// <summary>
        /// CoinWeight is the only enum setting that Awake hooks to re-run a patch,
        /// CoinPatches.Apply, whenever it changes.
        /// </summary>
        public enum CoinMode { Vanilla, Light, Feather }
        /// <summary>
        /// Selects the minimap's show and hide animation, bound as MinimapAnimation under Map.
        /// </summary>
        public enum MinimapMotion { Iris, Fade, Slide }
        /// <summary>
        /// Selects the minimap outline, bound as MinimapShape.
        /// </summary>
        public enum MinimapLook { Round, Square, Soft, Sharp }
        /// <summary>
        /// Selects how notifications are drawn; NoticeMax and NoticeHold limit how many show and
        /// for how long.
        /// </summary>
        public enum NoticeMode { Capsule, Feed, Line }
        /// <summary>
        /// Selects where picked-up items land, bound as PickupOrder with UnderHotbar as the
        /// default.
        /// </summary>
        public enum PickupMode { Vanilla, TopDown, UnderHotbar }
        /// <summary>
        /// Used only by MapZoom; MapZoomIn adds extra zoom on top of it.
        /// </summary>
        public enum ZoomMode { Smooth, Fast, Instant }
        // The order of the profile codes' name list (ProfileCode Globals).
        public enum StarAlign { Center, Left, Right }
        /// <summary>
        /// Used by CompassPins to choose which map pins reach the compass.
        /// </summary>
        public enum PinMode { All, Marked, None }
        /// <summary>
        /// Used by MapPinStyle; Icon is the default.
        /// </summary>
        public enum PinLook { Icon, Plate }
        /// <summary>
        /// Used by RarityLook; RarityHeight describes the gradient's height, so it matters for the
        /// Gradient look.
        /// </summary>
        public enum RarityStyle { Gradient, Outline }
        // The main menu's third choice (vanilla) is no value: it turns the element off.
        public enum MenuSide { Center, Left }
        /// <summary>
        /// Shared by EnemyHealth and BossHealth, which default to Hidden and Percent.
        /// </summary>
        public enum BossHpMode { Hidden, Values, Percent }
        /// <summary>
        /// Used by BuilderLook, which shows the author of a build piece; Off hides it.
        /// </summary>
        public enum BuilderStyle { Game, Mod, Off }
        /// <summary>
        /// Used by StatusTimers to place timed status effects among, above or below the rest.
        /// </summary>
        public enum TimerOrder { Mixed, Top, Bottom }
        // Brace keeps the game's "time (percent)"; Both puts the percent first.
        public enum TimerLook { Brace, Time, Percent, Both }
        /// <summary>
        /// Used by CursorStyle; any change re-applies the cursor skin through the handler set in
        /// Awake.
        /// </summary>
        public enum CursorKind { TalmeVik, System }
        /// <summary>
        /// Used by ModSlotsPlace for slots that other mods add.
        /// </summary>
        public enum ModSlotPlace { Auto, Row, Doll }
        /// <summary>
        /// Used by PovTasksSide to choose which side the tasks sit on.
        /// </summary>
        public enum TasksPlace { Left, Right }
        /// <summary>
        /// Used by ModsWindow to choose which window lists the settings of all mods.
        /// </summary>
        public enum ModsKind { TalmeVik, ConfigurationManager }
        /// <summary>
        /// Used by BackpackCtrlClick; Off leaves ctrl-click to whatever else handles it.
        /// </summary>
        public enum BackpackClick { Backpack, Off }
        /// <summary>
        /// Used by SeasonPlace to show the season on the time card or among the status effects.
        /// </summary>
        public enum SeasonSpot { Card, Effects }

        /// <summary>
        /// Holds the plug-in's own logger, copied from Logger in Awake; it is null until then.
        /// </summary>
        public static ManualLogSource Log;
        /// <summary>
        /// The single Harmony instance, created with the same id as the plug-in. Awake passes it to
        /// the helpers that patch separately, so all patches share one owner.
        /// </summary>
        public static HarmonyLib.Harmony Harmony;
        /// <summary>
        /// A second config file next to the main one. It receives the entries that
        /// ConfigMigration.Split moves there, and Policy and Integrity bind to it.
        /// </summary>
        public static ConfigFile ServerConfig;
        /// <summary>
        /// Turns true only as Awake's last step before the cursor is applied, after patching and
        /// the fault badge. Anything reading Styled before then sees false.
        /// </summary>
        public static bool Active;
        /// <summary>
        /// Application.isBatchMode is true when the game runs without graphics, which is the case
        /// on a headless server.
        /// </summary>
        public static bool Dedicated;
        // Bumped whenever a key binding changes; cached key labels compare it.
        public static int KeyVersion;

        // [Interface]
        public static ConfigEntry<CursorKind> CursorStyle;
        /// <summary>
        /// Changes re-apply the cursor skin. Nothing in the binding enforces the multiple of 4 that
        /// the description asks for.
        /// </summary>
        public static ConfigEntry<int> CursorSize;
        /// <summary>
        /// The choice between the built-in window and the external manager for every mod's
        /// settings.
        /// </summary>
        public static ConfigEntry<ModsKind> ModsWindow;
        public static ConfigEntry<float> ModsScale;
        /// <summary>
        /// Included in the Rekey list in BindAll, so rebinding it also refreshes cached key labels.
        /// </summary>
        public static ConfigEntry<KeyboardShortcut> ModsKey;
        /// <summary>
        /// All of these are bound through On, so the ones that default to false join OffByDefault
        /// and are switched off again by ResetOffByDefault.
        /// </summary>
        public static ConfigEntry<bool> MenuClickClose, HideRarityNames, CenterWindows, ChestWithTab, TabHideHud, WindowTextEdge;
        public static ConfigEntry<RarityStyle> RarityLook;
        /// <summary>
        /// Plain float settings with no AcceptableValueRange, so the config accepts any float,
        /// negatives included.
        /// </summary>
        public static ConfigEntry<float> RarityHeight, RarityStrength, WindowGap, TextEdgeSize, TextEdgeAlpha, PadHighlight, PadGroupGlow;
        /// <summary>
        /// TextEdge encodes off, shadow and outline as 0, 1 and 2. It has no range, so a value
        /// outside these is stored as written.
        /// </summary>
        public static ConfigEntry<int> TextEdge, ChatLines;
        public static ConfigEntry<bool> TooltipKeys, TooltipCards, TooltipCardTint, TooltipExtra, TooltipPlates, TooltipIcon;
        /// <summary>
        /// Profile is mirrored into Perf.On at start and on every change. DebugLog and FaultBadge
        /// are read by other classes.
        /// </summary>
        public static ConfigEntry<bool> ChatStyle, ChatCursor, MenuLogo, MenuMiddle, MenuModExtras, FaultBadge, DebugLog, Profile;
        /// <summary>
        /// MenuSide has only two members; the menu's vanilla layout is reached by turning the
        /// element off, as the enum's comment says.
        /// </summary>
        public static ConfigEntry<MenuSide> MainMenuLayout;
        // [HUD]
        public static ConfigEntry<bool> HoverPanel, AlertFlash, HealthCapacity, HealthKeepSpace, StaminaCapacity, EitrCapacity;
        public static ConfigEntry<BuilderStyle> BuilderLook;
        public static ConfigEntry<bool> CenterSplit, StealthAlways, StaggerAlways, PieceAlways;
        public static ConfigEntry<bool> StatusRight, StatusSplit, StatusIcons, StatusIconsWide, StatusIconNames;
        public static ConfigEntry<TimerOrder> StatusTimers;
        /// <summary>
        /// Status icon edge in pixels, 36 by default, with no range enforced.
        /// </summary>
        public static ConfigEntry<int> StatusIconSize;
        public static ConfigEntry<TimerLook> TimerStyle;
        public static ConfigEntry<NoticeMode> Notices;
        /// <summary>
        /// NoticeMax and NoticeHold are the only HUD entries with an AcceptableValueRange. The
        /// config library clamps them to 1..10 items and 1..10 seconds.
        /// </summary>
        public static ConfigEntry<int> NoticeMax;
        public static ConfigEntry<float> NoticeHold;
        public static ConfigEntry<bool> NoticeSkills, NoticeStates, NoticeUnlocks, CenterToFeed;
        /// <summary>
        /// Both use BossHpMode: creatures default to Hidden and bosses to Percent.
        /// </summary>
        public static ConfigEntry<BossHpMode> EnemyHealth, BossHealth;
        public static ConfigEntry<bool> TargetHealth;
        /// <summary>
        /// Caps on drawn stars, 4 by default. Neither has a range, so 0 or negative values are
        /// stored as given.
        /// </summary>
        public static ConfigEntry<int> MaxStars, BossMaxStars;
        public static ConfigEntry<StarAlign> EnemyStarAlign;
        public static ConfigEntry<bool> EnemyNames, EnemyNameBack, EnemyNameDecor, EnemyCompact, HealthInside, PlayerBars, PlayerPvpColors;
        public static ConfigEntry<float> EnemyNameScale;
        /// <summary>
        /// Bound under HUD keys that differ from these field names (QuickSlots, ActionSlots,
        /// HotbarNumbers, HideEmptySlots, EditorGrid, EditorNoLimits). The HUD QuickSlots key is a
        /// separate entry from the Inventory QuickSlots count because the sections differ.
        /// </summary>
        public static ConfigEntry<bool> HudQuickSlots, HudActionSlots, HudSlotNumbers, HudHideEmpty, RadialSlots, HudGridOn, HudNoLimits;
        /// <summary>
        /// The HUD editor's snap step, 8 pixels by default, used when HudGridOn is set.
        /// </summary>
        public static ConfigEntry<float> HudGrid;
        // [Inventory]
        public static ConfigEntry<CoinMode> CoinWeight;
        /// <summary>
        /// The config library clamps these counts to 0..6, 0..6 and 0..2. QuickKeys and ActionKeys
        /// hold six entries each, so every allowed count has a key.
        /// </summary>
        public static ConfigEntry<int> QuickSlotCount, ActionSlotCount, KeySlotCount;
        /// <summary>
        /// SlotKeys is also hooked to Rekey, because it decides whether key labels appear on slots.
        /// </summary>
        public static ConfigEntry<bool> Wallet, Equipment, SlotKeys, SlotLabels, SlotForeign, CellNumbers, WeightMax, StackMax;
        public static ConfigEntry<PickupMode> PickupOrder;
        /// <summary>
        /// Trash is hooked to Rekey as well, since the key hints include the trash key only while
        /// the trash is on.
        /// </summary>
        public static ConfigEntry<bool> SortHotbar, TransferHotbar, TransferQuick, Trash, ConfirmTrash, UseOnTarget;
        /// <summary>
        /// QuickStack is read through QuickStackOn, which also requires the server policy to allow
        /// it.
        /// </summary>
        public static ConfigEntry<bool> ShiftSelect, SelectGather, QuickStack, SaveCompat;
        public static ConfigEntry<ModSlotPlace> ModSlotsPlace;
        /// <summary>
        /// A comma-separated list stored as one string and empty by default; parsing it is left to
        /// the code that reads it.
        /// </summary>
        public static ConfigEntry<string> StatsPinned;
        // [Crafting]
        public static ConfigEntry<bool> ConfirmQueueExit, CraftByBiome, BuildHighlight, CraftGrid, CraftQueueOn, ShowAllRecipes, NoCostStations, ModTabSkin;
        /// <summary>
        /// Pinned recipes as one comma-separated string, empty by default.
        /// </summary>
        public static ConfigEntry<string> CraftPins;
        // [Chests]
        public static ConfigEntry<bool> FromChests, BuildFromChests, ChestLinks;
        /// <summary>
        /// Distances in meters: 15 for crafting, 30 for building and 10 for quick stack and
        /// restock. None has a range.
        /// </summary>
        public static ConfigEntry<float> ChestRange, BuildRange, StackRange;
        // [Automation]
        public static ConfigEntry<bool> Smelters, SmelterAuto, SmelterMenu, SmelterHover, SmelterShowAll, AreaPickup, AreaSame;
        /// <summary>
        /// Stored as one string, empty by default; the description says it lists what each smelter
        /// takes, in order.
        /// </summary>
        public static ConfigEntry<string> SmelterOrder;
        /// <summary>
        /// Area pickup radius, 3 meters by default.
        /// </summary>
        public static ConfigEntry<float> AreaRadius;
        // [Map]
        public static ConfigEntry<bool> OreDetect, OrePin, OrePing, OreUpdate;
        /// <summary>
        /// Detection radius in meters, 25 by default.
        /// </summary>
        public static ConfigEntry<float> OreRadius;
        /// <summary>
        /// Ores to skip as one comma-separated string.
        /// </summary>
        public static ConfigEntry<string> OreSkip;
        /// <summary>
        /// A percentage, 5 by default, at which a deposit counts as depleted. It has no range.
        /// </summary>
        public static ConfigEntry<int> OreThreshold;
        /// <summary>
        /// Compass pins filter: All, Marked or None.
        /// </summary>
        public static ConfigEntry<PinMode> CompassPins;
        public static ConfigEntry<bool> CompassNames, CompassChecked, CompassPinGrow;
        /// <summary>
        /// Compass reach, 2000 meters by default, and a pin size factor of 1.
        /// </summary>
        public static ConfigEntry<float> CompassRange, CompassPinSize;
        public static ConfigEntry<MinimapLook> MinimapShape;
        public static ConfigEntry<MinimapMotion> MinimapAnim;
        public static ConfigEntry<bool> MinimapCoords, MinimapCone, WindRelative, HideMinimap;
        public static ConfigEntry<ClockMode> RealClock;
        /// <summary>
        /// Live ship, cart and portal markers, portal link lines, and world map coordinates.
        /// </summary>
        public static ConfigEntry<bool> MapShips, MapCarts, MapPortals, MapPortalLinks, MapCoords, MapPlayerCoords;
        /// <summary>
        /// Seconds the portal link lines stay, 4 by default.
        /// </summary>
        public static ConfigEntry<float> MapPortalLinkTime;
        public static ConfigEntry<ZoomMode> MapZoom;
        /// <summary>
        /// Map zoom extra, pin and name scale factors, and the seconds a ping lasts (5 by default).
        /// </summary>
        public static ConfigEntry<float> MapZoomIn, MapPinScale, MapNameScale, PingTime;
        public static ConfigEntry<PinLook> MapPinStyle;
        public static ConfigEntry<bool> MapClusters, MapNameOverlap, MapCone, MarkerByView;
        /// <summary>
        /// Hidden pin types as one comma-separated string.
        /// </summary>
        public static ConfigEntry<string> MapFilters;
        // [Keys]
        public static ConfigEntry<KeyboardShortcut>[] QuickKeys, ActionKeys, ChestKeys, SortKeys, ChestSortKeys, StackKeys;
        /// <summary>
        /// Single shortcuts; every one of them, plus ModsKey, bumps KeyVersion when it changes.
        /// </summary>
        public static ConfigEntry<KeyboardShortcut> ToggleQuickSlots, LockKey, UseOnTargetKey, SearchKey, TrashKey, AreaKey, SmelterKey, HudPreviewKey, PingKey;
        // [Mods]
        public static ConfigEntry<SeasonSpot> SeasonPlace;
        public static ConfigEntry<bool> SlsStars, OverrideEpi, OverrideOttoFuel, OverridePlantEasily, OverridePlantTimers, OverrideVnei, OverrideMagicInspiration;
        public static ConfigEntry<bool> OverrideRunicCrafting, OverrideRunicStorage, OverridePovChests, OverridePovRarity, OverridePovBars;
        public static ConfigEntry<bool> OverrideEpicTable, OverrideEpicMerchant, OverrideVesCells, OverrideVesGuide, OverrideVesNotices, OverrideVesWindow;
        public static ConfigEntry<bool> PovProgression, PovTasks, PovSortTalent, PovOwnSlots, SrWindow, SrXpBar, VesFlash, GrindstoneSkillsWindow, AzuPreview;
        public static ConfigEntry<TasksPlace> PovTasksSide;
        /// <summary>
        /// A comma-separated list of slot names, empty by default.
        /// </summary>
        public static ConfigEntry<string> EpiNativeSlots;
        public static ConfigEntry<bool> BackpackCraft, SlotBackpack, SlotQuiver, SlotRings, SlotNeck, SlotFinger, HudQuiver, HudBbhQuiver;
        public static ConfigEntry<BackpackClick> BackpackCtrlClick;
        // [Meta]
        public static ConfigEntry<string> SeenNew;

        // The styling switch, [Interface] CustomUI.
        private static ConfigEntry<bool> _customUI;
        // Every bool entry whose default is off, for ResetOffByDefault.
        private static readonly List<ConfigEntry<bool>> OffByDefault = new List<ConfigEntry<bool>>(64);

        /// <summary>
        /// Also false before Awake finishes, because Active is still false and _customUI may still
        /// be null.
        /// </summary>
        public static bool Styled => Active && _customUI != null && _customUI.Value;
        /// <summary>
        /// Needs both the local QuickStack switch and Policy.CanQuickStack, which comes from the
        /// server-side settings.
        /// </summary>
        public static bool QuickStackOn => QuickStack.Value && Policy.CanQuickStack;
        /// <summary>
        /// Computed again on each read from the current binding, so it follows a rebinding at once.
        /// An unbound key gives an empty string.
        /// </summary>
        public static string LockName => KeyName(LockKey.Value);
        public static string SearchName => KeyName(SearchKey.Value);

        /// <summary>
        /// The file the On, Key and Keys helpers bind into; BindAll sets it before its first helper
        /// call.
        /// </summary>
        private ConfigFile _cfg;

        /// <summary>
        /// The order of steps matters. Migration must run before any entry is bound, BindAll must
        /// come before the handlers that read Profile and CoinWeight, and Active is set only after
        /// all patching.
        /// </summary>
        private void Awake()
        {
            Log = Logger;
            // Recorded once at start; it does not change while the game runs.
            Dedicated = Application.isBatchMode;
            // Renamed and moved entries are still orphans here, before anything is bound.
            ConfigMigration.Run(Config);
            // The second argument asks the config library to write the file as soon as it is
            // created.
            ServerConfig = new ConfigFile(Path.Combine(Paths.ConfigPath, "talmeVik.valheim.ui.server.cfg"), true);
            // Called with both files before either is bound, and after the migration has run on
            // the main file.
            ConfigMigration.Split(Config, ServerConfig, "Server");
            Policy.Bind(ServerConfig);
            Integrity.Bind(ServerConfig);
            Prefs.Bind(Config);
            // Every public ConfigEntry field is null until this call returns, so nothing below may
            // read one earlier.
            BindAll(Config);
            Chords.Cfg = Config;
            // Copies the current value once; the next line keeps Perf.On in step with later
            // changes.
            Perf.On = Profile.Value;
            Profile.SettingChanged += (_, __) => Perf.On = Profile.Value;
            CoinWeight.SettingChanged += (_, __) => Patches.CoinPatches.Apply();
            // Runs after every entry is bound, so it sees the complete set of bindings in Config.
            ConfigMigration.Stamp(Config);
            // Localization files are looked up in the folder that holds the plug-in's own
            // assembly.
            Loc.Load(Path.GetDirectoryName(typeof(Plugin).Assembly.Location));

            Harmony = new HarmonyLib.Harmony("talmeVik.valheim.ui");
            // Applies every attribute-driven patch in this assembly; the next two calls patch
            // further targets with the same instance.
            Harmony.PatchAll(typeof(Plugin).Assembly);
            ForeignKeyPatches.Apply(Harmony);
            Mods.JotunnSkin.Probe(Harmony);
            // Connects the shared API; OnDestroy is the only place that disconnects it.
            ApiLink.Attach();
            VanillaCheck.Start();
            LanlaNia.Hud.FaultBadge.Create();
            // Set after patching and the fault badge so that Styled stays false while those run.
            Active = true;
            // The custom cursor follows its two settings; nothing else applies it.
            LanlaNia.Hud.CursorSkin.Apply();
            CursorStyle.SettingChanged += (_, __) => LanlaNia.Hud.CursorSkin.Apply();
            CursorSize.SettingChanged += (_, __) => LanlaNia.Hud.CursorSkin.Apply();
        }

        /// <summary>
        /// Runs when the plug-in object is destroyed and only detaches the API link.
        /// </summary>
        private void OnDestroy()
        {
            ApiLink.Detach();
        }

        /// <summary>
        /// Each bool goes through On so defaults of false are recorded, shortcuts go through Key or
        /// Keys, and all other types use cfg.Bind directly. The short constants are section names
        /// only; the keys written to the file are the string literals.
        /// </summary>
        private void BindAll(ConfigFile cfg)
        {
            _cfg = cfg;
            const string I = "Interface", H = "HUD", V = "Inventory", C = "Crafting", Ch = "Chests", A = "Automation", M = "Map", K = "Keys", Md = "Mods";

            // Bound through On with a default of true, so the master styling switch is never in
            // OffByDefault.
            _customUI = On(I, "CustomUI", true, "Draw the game's windows and menus in the TalmeVik style.");
            CursorStyle = cfg.Bind(I, "Cursor", CursorKind.TalmeVik, "Mouse cursor: TalmeVik or System.");
            // 0 stands for the system cursor size, as the description says.
            CursorSize = cfg.Bind(I, "CursorSize", 0, "Cursor size in pixels, a multiple of 4; 0 = the system size.");
            ModsWindow = cfg.Bind(I, "ModSettingsWindow", ModsKind.TalmeVik, "Window for the settings of all mods: TalmeVik or ConfigurationManager (when installed).");
            ModsScale = cfg.Bind(I, "ModSettingsScale", 1f, "Size of the mod settings window.");
            ModsKey = cfg.Bind(I, "ModSettingsKey", new KeyboardShortcut(KeyCode.F8), "Opens the mod settings window.");
            MenuClickClose = On(I, "MenuClickClose", false, "A click outside a menu closes it.");
            RarityLook = cfg.Bind(I, "RarityLook", RarityStyle.Gradient, "Look of the item rarity mark: Gradient or Outline.");
            RarityHeight = cfg.Bind(I, "RarityHeight", 1f, "Height of the rarity gradient as a share of the slot.");
            RarityStrength = cfg.Bind(I, "RarityStrength", 1f, "Strength of the rarity color.");
            HideRarityNames = On(I, "HideRarityNames", false, "Hide the rarity word in item names.");
            CenterWindows = On(I, "CenterWindows", true, "Center the inventory windows on the screen.");
            WindowGap = cfg.Bind(I, "WindowGap", 24f, "Gap between the inventory windows, in pixels.");
            ChestWithTab = On(I, "ChestWithTab", true, "Open a chest next to the crafting tab.");
            TabHideHud = On(I, "TabHideHud", true, "Hide the HUD while the inventory is open.");
            // The three TextEdge settings work together: TextEdge picks the kind, and the other
            // two set thickness and opacity.
            TextEdge = cfg.Bind(I, "TextEdge", 0, "Edge around the HUD text: 0 = off, 1 = shadow, 2 = outline.");
            TextEdgeSize = cfg.Bind(I, "TextEdgeSize", 1f, "Thickness of the text edge.");
            TextEdgeAlpha = cfg.Bind(I, "TextEdgeAlpha", 1f, "Opacity of the text edge.");
            WindowTextEdge = On(I, "WindowTextEdge", false, "Use the text edge in the windows as well.");
            TooltipKeys = On(I, "TooltipKeys", true, "Show the keys in item tooltips.");
            TooltipCards = On(I, "TooltipCards", false, "Show item tooltips as cards.");
            TooltipCardTint = On(I, "TooltipCardTint", true, "Tint the tooltip cards with the item rarity.");
            TooltipExtra = On(I, "TooltipExtra", true, "Show extra item details in tooltips.");
            TooltipPlates = On(I, "TooltipPlates", true, "Show the stats of tooltips on plates.");
            TooltipIcon = On(I, "TooltipIcon", true, "Show the item icon in tooltips.");
            PadHighlight = cfg.Bind(I, "PadHighlight", 1f, "Strength of the gamepad cursor highlight.");
            PadGroupGlow = cfg.Bind(I, "PadGroupGlow", 0.25f, "Glow of the group under the gamepad cursor.");
            ChatStyle = On(I, "ChatStyle", true, "Draw the chat in the TalmeVik style.");
            ChatLines = cfg.Bind(I, "ChatLines", 12, "Chat lines shown.");
            ChatCursor = On(I, "ChatCursor", true, "Show the mouse cursor while typing in the chat.");
            MainMenuLayout = cfg.Bind(I, "MainMenuLayout", MenuSide.Center, "Main menu buttons: Center or Left.");
            MenuLogo = On(I, "MenuLogo", true, "Show the game logo in the main menu.");
            MenuMiddle = On(I, "MenuMiddle", false, "Buttons in the middle of the main menu when the logo is off.");
            MenuModExtras = On(I, "MenuModExtras", true, "Show the buttons other mods add to the main menu.");
            FaultBadge = On(I, "FaultBadge", true, "Show a badge when a part of the mod failed.");
            DebugLog = On(I, "DebugLog", false, "Write diagnostic lines to the log.");
            Profile = On(I, "Profile", false, "Measure the time the mod's UI takes and show it.");

            HoverPanel = On(H, "HoverPanel", true, "Show the hover text as a card.");
            BuilderLook = cfg.Bind(H, "BuilderLook", BuilderStyle.Mod, "Build piece author: Game, Mod or Off.");
            AlertFlash = On(H, "AlertFlash", true, "Flash the bars when a value runs low.");
            HealthCapacity = On(H, "HealthCapacity", true, "Show the health capacity on the bar.");
            HealthKeepSpace = On(H, "HealthKeepSpace", true, "Keep the room of the health capacity.");
            StaminaCapacity = On(H, "StaminaCapacity", true, "Show the stamina capacity on the bar.");
            EitrCapacity = On(H, "EitrCapacity", true, "Show the eitr capacity on the bar.");
            CenterSplit = On(H, "CenterSplit", false, "Split the center indicators into stealth, stagger and piece health.");
            StealthAlways = On(H, "StealthAlways", false, "Always show the stealth indicator.");
            StaggerAlways = On(H, "StaggerAlways", false, "Always show the stagger indicator.");
            PieceAlways = On(H, "PieceAlways", false, "Always show the piece health indicator.");
            StatusRight = On(H, "StatusRight", false, "Status effects on the right side.");
            StatusSplit = On(H, "StatusSplit", true, "Show states apart from the other status effects.");
            StatusTimers = cfg.Bind(H, "StatusTimers", TimerOrder.Mixed, "Timed status effects: Mixed, Top or Bottom.");
            StatusIcons = On(H, "StatusIcons", false, "Status effects as icons.");
            StatusIconSize = cfg.Bind(H, "StatusIconSize", 36, "Size of the status icons, in pixels.");
            StatusIconsWide = On(H, "StatusIconsWide", false, "Status icons in a row instead of a column.");
            StatusIconNames = On(H, "StatusIconNames", false, "Show names under the status icons.");
            TimerStyle = cfg.Bind(H, "TimerStyle", TimerLook.Both, "Timers in hover texts: Brace, Time, Percent or Both.");
            Notices = cfg.Bind(H, "Notices", NoticeMode.Capsule, "Notifications: Capsule, Feed or Line.");
            // The ConfigDescription carries an AcceptableValueRange, so the library clamps a
            // stored 12 down to 10.
            NoticeMax = cfg.Bind(H, "NoticeMax", 5, new ConfigDescription("Notifications shown at once.", new AcceptableValueRange<int>(1, 10)));
            NoticeHold = cfg.Bind(H, "NoticeHold", 4f, new ConfigDescription("Seconds a notification stays.", new AcceptableValueRange<float>(1f, 10f)));
            NoticeSkills = On(H, "NoticeSkills", true, "Notify skill level-ups.");
            NoticeStates = On(H, "NoticeStates", true, "Notify status changes.");
            NoticeUnlocks = On(H, "NoticeUnlocks", false, "Notify unlocks.");
            CenterToFeed = On(H, "CenterToFeed", true, "Send the center messages to the notifications.");
            EnemyHealth = cfg.Bind(H, "EnemyHealth", BossHpMode.Hidden, "Health of creatures: Hidden, Values or Percent.");
            BossHealth = cfg.Bind(H, "BossHealth", BossHpMode.Percent, "Health of bosses: Hidden, Values or Percent.");
            TargetHealth = On(H, "TargetHealth", false, "Show the health of targets such as trees and rocks.");
            MaxStars = cfg.Bind(H, "MaxStars", 4, "Most stars shown on a creature.");
            BossMaxStars = cfg.Bind(H, "BossMaxStars", 4, "Most stars shown on a boss.");
            EnemyStarAlign = cfg.Bind(H, "EnemyStarAlign", StarAlign.Center, "Stars on creature bars: Center, Left or Right.");
            EnemyNames = On(H, "EnemyNames", true, "Show creature names.");
            EnemyNameScale = cfg.Bind(H, "EnemyNameScale", 1f, "Size of creature names.");
            EnemyNameBack = On(H, "EnemyNameBack", false, "Plate behind creature names.");
            EnemyNameDecor = On(H, "EnemyNameDecor", true, "Decoration around creature names.");
            EnemyCompact = On(H, "EnemyCompact", false, "Compact creature bars.");
            HealthInside = On(H, "HealthInside", false, "Health value inside the creature bar.");
            PlayerBars = On(H, "PlayerBars", true, "Bars above other players.");
            PlayerPvpColors = On(H, "PlayerPvpColors", true, "Color other players' bars by PvP state.");
            HudQuickSlots = On(H, "QuickSlots", true, "Show the food quick slots next to the hotbar.");
            HudActionSlots = On(H, "ActionSlots", true, "Show the action slots under the hotbar.");
            HudSlotNumbers = On(H, "HotbarNumbers", true, "Numbers on the hotbar slots.");
            HudHideEmpty = On(H, "HideEmptySlots", false, "Fade out empty HUD slots.");
            RadialSlots = On(H, "RadialSlots", true, "Show the quick and action slots in the game's radial menu.");
            HudGridOn = On(H, "EditorGrid", false, "Snap to a grid in the HUD editor.");
            HudGrid = cfg.Bind(H, "EditorGridStep", 8f, "Grid step of the HUD editor, in pixels.");
            HudNoLimits = On(H, "EditorNoLimits", false, "Let the HUD editor place elements past the screen edges.");

            // A change here re-applies CoinPatches through the handler set up in Awake.
            CoinWeight = cfg.Bind(V, "CoinWeight", CoinMode.Vanilla, "Coin weight: Vanilla, Light (0.05) or Feather (0.01).");
            // Clamped to 0..6; a file value of 9 is read as 6.
            QuickSlotCount = cfg.Bind(V, "QuickSlots", 3, new ConfigDescription("Food quick slots.", new AcceptableValueRange<int>(0, 6)));
            ActionSlotCount = cfg.Bind(V, "ActionSlots", 6, new ConfigDescription("Action slots.", new AcceptableValueRange<int>(0, 6)));
            KeySlotCount = cfg.Bind(V, "KeySlots", 2, new ConfigDescription("Slots for keys.", new AcceptableValueRange<int>(0, 2)));
            Wallet = On(V, "Wallet", true, "Coin wallet with no stack limit.");
            Equipment = On(V, "Equipment", true, "Show the equipment doll.");
            SlotKeys = On(V, "SlotKeys", true, "Show the keys on the slots.");
            SlotLabels = On(V, "SlotLabels", true, "Show the labels of the equipment slots.");
            SlotForeign = On(V, "SlotForeign", true, "Show the slots other mods add.");
            CellNumbers = On(V, "CellNumbers", false, "Numbers on the inventory cells.");
            WeightMax = On(V, "WeightMax", true, "Show the carry limit next to the weight.");
            StackMax = On(V, "StackMax", true, "Show the stack size limit.");
            PickupOrder = cfg.Bind(V, "PickupOrder", PickupMode.UnderHotbar, "Where picked up items go: Vanilla, TopDown or UnderHotbar.");
            SortHotbar = On(V, "SortHotbar", false, "Sorting includes the hotbar.");
            TransferHotbar = On(V, "TransferHotbar", false, "Moving all items includes the hotbar.");
            TransferQuick = On(V, "TransferQuick", false, "Moving all items includes the quick slots.");
            Trash = On(V, "Trash", true, "Show the trash can.");
            ConfirmTrash = On(V, "ConfirmTrash", true, "Ask before trashing an item.");
            UseOnTarget = On(V, "UseOnTarget", true, "Use an item on what you look at.");
            ShiftSelect = On(V, "ShiftSelect", true, "Select several items with Shift.");
            SelectGather = On(V, "SelectGather", true, "Gather the selected items when they are moved.");
            QuickStack = On(V, "QuickStack", true, "Quick stack and restock with nearby chests.");
            SaveCompat = On(V, "SaveCompat", true, "Keep the saved character readable without the mod.");
            ModSlotsPlace = cfg.Bind(V, "ModSlotsPlace", ModSlotPlace.Auto, "Slots of other mods: Auto, Row or Doll.");
            StatsPinned = cfg.Bind(V, "StatsPinned", "", "Pinned statistics, comma separated.");

            ConfirmQueueExit = On(C, "ConfirmQueueExit", true, "Ask before leaving with a crafting queue.");
            CraftByBiome = On(C, "CraftSortByBiome", false, "Sort recipes by biome.");
            BuildHighlight = On(C, "BuildHighlight", false, "Highlight the pieces you can build.");
            CraftGrid = On(C, "CraftGrid", false, "Recipes as a grid instead of a list.");
            CraftQueueOn = On(C, "CraftQueue", true, "Crafting queue.");
            ShowAllRecipes = On(C, "ShowAllRecipes", false, "Show recipes that are not unlocked yet.");
            NoCostStations = On(C, "NoCostStations", false, "In no-cost mode, craft without the station.");
            ModTabSkin = On(C, "ModTabSkin", true, "Draw the crafting tabs of other mods in the TalmeVik style.");
            CraftPins = cfg.Bind(C, "CraftPins", "", "Pinned recipes, comma separated.");

            FromChests = On(Ch, "FromChests", true, "Craft with materials from nearby chests.");
            ChestRange = cfg.Bind(Ch, "ChestRange", 15f, "Range of crafting from chests, meters.");
            BuildFromChests = On(Ch, "BuildFromChests", true, "Build with materials from nearby chests.");
            BuildRange = cfg.Bind(Ch, "BuildRange", 30f, "Range of building from chests, meters.");
            ChestLinks = On(Ch, "ChestLinks", true, "Show the chests in range.");
            StackRange = cfg.Bind(Ch, "StackRange", 10f, "Range of quick stack and restock, meters.");

            Smelters = On(A, "Smelters", true, "Fill smelters and fires from nearby chests.");
            SmelterAuto = On(A, "SmelterAuto", true, "Smelters and fires top themselves up from nearby chests.");
            SmelterMenu = On(A, "SmelterWindow", true, "Smelter window on the smelter key.");
            SmelterOrder = cfg.Bind(A, "SmelterOrder", "", "What each smelter takes, in order.");
            SmelterHover = On(A, "SmelterHover", true, "Smelter contents in the hover text.");
            SmelterShowAll = On(A, "SmelterShowAll", false, "Show all items in the smelter window.");
            AreaPickup = On(A, "AreaPickup", true, "Pick everything around the target with one press.");
            AreaRadius = cfg.Bind(A, "AreaRadius", 3f, "Radius of area pickup, meters.");
            AreaSame = On(A, "AreaSameOnly", false, "Area pickup takes only the same item.");

            OreDetect = On(M, "OreDetect", false, "Mark ore deposits you pass on the map.");
            OreRadius = cfg.Bind(M, "OreRadius", 25f, "Ore detection radius, meters.");
            OreSkip = cfg.Bind(M, "OreSkip", "", "Ores not detected, comma separated.");
            OrePin = On(M, "OrePin", true, "Pin found ore on the map.");
            OrePing = On(M, "OrePing", true, "Ping found ore.");
            OreUpdate = On(M, "OreUpdate", true, "Update and share ore pins.");
            OreThreshold = cfg.Bind(M, "OreThreshold", 5, "A deposit counts as depleted at this percent.");
            CompassPins = cfg.Bind(M, "CompassPins", PinMode.All, "Pins on the compass: All, Marked or None.");
            CompassNames = On(M, "CompassNames", false, "Pin names on the compass.");
            CompassRange = cfg.Bind(M, "CompassRange", 2000f, "Range of compass pins, meters.");
            CompassChecked = On(M, "CompassChecked", true, "Show checked pins on the compass.");
            CompassPinSize = cfg.Bind(M, "CompassPinSize", 1f, "Size of compass pins.");
            CompassPinGrow = On(M, "CompassPinGrow", false, "Near compass pins grow.");
            MinimapShape = cfg.Bind(M, "MinimapShape", MinimapLook.Round, "Minimap shape: Round, Square, Soft or Sharp.");
            MinimapAnim = cfg.Bind(M, "MinimapAnimation", MinimapMotion.Iris, "Minimap animation: Iris, Fade or Slide.");
            MinimapCoords = On(M, "MinimapCoordinates", false, "Coordinates under the minimap.");
            MinimapCone = On(M, "MinimapCone", false, "View cone on the minimap.");
            RealClock = cfg.Bind(M, "RealClock", ClockMode.Off, "Real clock: Off, H24 or H12.");
            WindRelative = On(M, "WindRelative", false, "Wind relative to your view.");
            HideMinimap = On(M, "HideMinimap", false, "Hide the minimap.");
            MapShips = On(M, "LiveShips", true, "Ships on the map.");
            MapCarts = On(M, "LiveCarts", true, "Carts on the map.");
            MapPortals = On(M, "LivePortals", true, "Portals on the map.");
            MapPortalLinks = On(M, "PortalLinks", true, "Lines between linked portals.");
            MapPortalLinkTime = cfg.Bind(M, "PortalLinkTime", 4f, "Seconds the portal lines show.");
            MapCoords = On(M, "Coordinates", false, "Coordinates on the world map.");
            MapPlayerCoords = On(M, "PlayerCoordinates", false, "Your coordinates on the world map.");
            MapZoom = cfg.Bind(M, "MapZoom", ZoomMode.Smooth, "Map zoom: Smooth, Fast or Instant.");
            MapZoomIn = cfg.Bind(M, "MapZoomIn", 1f, "Extra zoom in on the map.");
            MapPinScale = cfg.Bind(M, "MapPinScale", 1f, "Size of map pins.");
            MapNameScale = cfg.Bind(M, "MapNameScale", 0.85f, "Size of map pin names.");
            MapPinStyle = cfg.Bind(M, "MapPinStyle", PinLook.Icon, "Map pins: Icon or Plate.");
            MapClusters = On(M, "MapClusters", true, "Group close map pins.");
            MapNameOverlap = On(M, "MapNameOverlap", true, "Hide overlapping pin names.");
            MapFilters = cfg.Bind(M, "MapFilters", "", "Hidden pin types, comma separated.");
            MapCone = On(M, "MapCone", true, "View cone on the world map.");
            MarkerByView = On(M, "MarkerByView", false, "Turn the player marker with the view.");
            PingTime = cfg.Bind(M, "PingTime", 5f, "Seconds a ping shows.");

            // Six entries each, the upper bound of QuickSlotCount and ActionSlotCount.
            QuickKeys = new ConfigEntry<KeyboardShortcut>[6];
            ActionKeys = new ConfigEntry<KeyboardShortcut>[6];
            // Only the first three quick slots get default keys; KeyCode.None leaves slots 4 to 6
            // unbound.
            KeyCode[] quick = { KeyCode.Z, KeyCode.X, KeyCode.C, KeyCode.None, KeyCode.None, KeyCode.None };
            for (int i = 0; i < 6; i++)
            {
                // Keys are named QuickSlot1 to QuickSlot6; the name uses i + 1, while the array
                // index stays zero-based.
                QuickKeys[i] = Key(K, "QuickSlot" + (i + 1), new KeyboardShortcut(quick[i]), "Uses food quick slot " + (i + 1) + ".");
                // KeyCode.Alpha1 + i steps through the digit keys. For i = 2 the default is Alpha3
                // with LeftAlt, shown as "Alt+3" by KeyName.
                ActionKeys[i] = Key(K, "ActionSlot" + (i + 1), new KeyboardShortcut(KeyCode.Alpha1 + i, KeyCode.LeftAlt), "Uses action slot " + (i + 1) + ".");
            }
            // Empty has MainKey None, so Pressed and Held stay false and KeyName returns "" until
            // the user binds it.
            ToggleQuickSlots = Key(K, "ToggleQuickSlots", KeyboardShortcut.Empty, "Shows or hides the food quick slots.");
            // A lone modifier as the main key. With no modifiers listed, Pressed gives way when
            // Chords reports LeftAlt as chorded.
            LockKey = Key(K, "Lock", new KeyboardShortcut(KeyCode.LeftAlt), "Hold and click a slot to lock it.");
            UseOnTargetKey = Key(K, "UseOnTarget", new KeyboardShortcut(KeyCode.LeftShift), "Hold and right click an item to use it on what you look at.");
            // The default Ctrl+F has LeftControl as a modifier, so ModsHeld treats it as a chord
            // and never yields to Chords.
            SearchKey = Key(K, "Search", new KeyboardShortcut(KeyCode.F, KeyCode.LeftControl), "Focuses the search field.");
            TrashKey = Key(K, "Trash", new KeyboardShortcut(KeyCode.Delete), "Trashes the item under the cursor.");
            // All four start unbound; Keys writes the generic description for each.
            ChestKeys = Keys(K, "PutAll", "PutSimilar", "TakeAll", "TakeSimilar");
            SortKeys = Keys(K, "SortByName", "SortByWeight", "SortByCategory");
            ChestSortKeys = Keys(K, "ChestSortByName", "ChestSortByWeight", "ChestSortByCategory");
            StackKeys = Keys(K, "QuickStack", "Restock", "Consolidate");
            AreaKey = Key(K, "AreaPickup", new KeyboardShortcut(KeyCode.LeftShift), "Hold with the use key to pick up around the target.");
            SmelterKey = Key(K, "SmelterWindow", new KeyboardShortcut(KeyCode.LeftAlt), "Hold with the use key to open the smelter window.");
            HudPreviewKey = Key(K, "HudPreview", new KeyboardShortcut(KeyCode.Space), "Hold in the HUD editor to preview the HUD.");
            // Mouse2 is the middle button, which Cap labels with Loc.MMB.
            PingKey = Key(K, "Ping", new KeyboardShortcut(KeyCode.Mouse2), "Pings the spot you look at.");

            SeasonPlace = cfg.Bind(Md, "SeasonPlace", SeasonSpot.Card, "Season of Seasons or Seasonality: Card (time card) or Effects (status effects).");
            SlsStars = On(Md, "SlsStars", false, "Star Level System: show its stars instead of the mod's.");
            OverrideEpi = On(Md, "AzuEPI", true, "AzuEPI: this mod draws and manages the inventory.");
            OverrideOttoFuel = On(Md, "OttoFuel", true, "Fuel smelters through the smelter window.");
            OverridePlantEasily = On(Md, "PlantEasily", true, "PlantEasily: bulk harvest follows area pickup.");
            OverridePlantTimers = On(Md, "PlantTimers", true, "This mod shows plant and bush timers itself.");
            OverrideVnei = On(Md, "VNEI", true, "VNEI: this mod draws its item browser.");
            OverrideMagicInspiration = On(Md, "MagicInspiration", true, "Magic Supremacy: Inspiration in mod style.");
            OverrideRunicCrafting = On(Md, "RunicCrafting", true, "Runic Crafting: this mod crafts from chests.");
            OverrideRunicStorage = On(Md, "RunicStorage", true, "RunicStorage: this mod stacks into chests.");
            OverridePovChests = On(Md, "PovChests", true, "Path of Valheiman: this mod handles its chest checks.");
            OverridePovRarity = On(Md, "PovRarity", true, "Path of Valheiman: rarity in mod style.");
            OverridePovBars = On(Md, "PovBars", true, "Path of Valheiman: creature bars in mod style.");
            OverrideEpicTable = On(Md, "EpicTable", true, "Epic Loot: enchanting table in mod style.");
            OverrideEpicMerchant = On(Md, "EpicMerchant", true, "Epic Loot: merchant in mod style.");
            OverrideVesCells = On(Md, "VesCells", true, "Item cells of the enchanting mod in mod style.");
            OverrideVesGuide = On(Md, "VesGuide", true, "Guide of the enchanting mod in mod style.");
            OverrideVesNotices = On(Md, "VesNotices", true, "Notices of the enchanting mod in mod style.");
            OverrideVesWindow = On(Md, "VesWindow", true, "Window of the enchanting mod in mod style.");
            VesFlash = On(Md, "VesFlash", true, "Flash on a high enchant level.");
            PovProgression = On(Md, "PovProgression", true, "Path of Valheiman: chests stay locked until its talent is taken.");
            PovTasks = On(Md, "PovTasks", true, "Path of Valheiman: tasks under the hotbar.");
            PovTasksSide = cfg.Bind(Md, "PovTasksSide", TasksPlace.Left, "Side of the Path of Valheiman tasks: Left or Right.");
            PovSortTalent = On(Md, "PovSortTalent", true, "Path of Valheiman: sorting waits for its talent too.");
            PovOwnSlots = On(Md, "PovOwnSlots", true, "Path of Valheiman: its own slots.");
            SrWindow = On(Md, "SrWindow", true, "Skill mod window in mod style.");
            SrXpBar = On(Md, "SrXpBar", true, "Experience bar of the skill mod.");
            GrindstoneSkillsWindow = On(Md, "GrindstoneSkillsWindow", true, "Grindstone: skills window in mod style.");
            AzuPreview = On(Md, "AzuPreview", true, "AzuEPI: preview of the character.");
            EpiNativeSlots = cfg.Bind(Md, "EpiNativeSlots", "", "AzuEPI slots already owned by other mods, comma separated.");
            BackpackCraft = On(Md, "BackpackCraft", true, "Craft with materials from the backpack.");
            BackpackCtrlClick = cfg.Bind(Md, "BackpackCtrlClick", BackpackClick.Backpack, "Ctrl-click with a backpack: Backpack or Off.");
            SlotBackpack = On(Md, "SlotBackpack", true, "Slot for the backpack.");
            SlotQuiver = On(Md, "SlotQuiver", true, "Slot for the quiver.");
            SlotRings = On(Md, "SlotRings", true, "Slots for rings.");
            SlotNeck = On(Md, "SlotNeck", true, "Slot for the necklace.");
            SlotFinger = On(Md, "SlotFinger", true, "Slot for the finger.");
            HudQuiver = On(Md, "HudQuiver", true, "Better Archery quiver on the HUD.");
            HudBbhQuiver = On(Md, "HudBbhQuiver", true, "BowsBeforeHoes quiver on the HUD.");

            // Bound with a literal "Meta" section because none of the section constants covers it.
            SeenNew = cfg.Bind("Meta", "SeenNew", "", "What's new entries already seen (filled in by the mod).");

            // A changed binding or key label bumps KeyVersion, so cached key labels refresh.
            foreach (var e in QuickKeys) e.SettingChanged += Rekey;
            foreach (var e in ActionKeys) e.SettingChanged += Rekey;
            foreach (var e in ChestKeys) e.SettingChanged += Rekey;
            foreach (var e in SortKeys) e.SettingChanged += Rekey;
            foreach (var e in ChestSortKeys) e.SettingChanged += Rekey;
            foreach (var e in StackKeys) e.SettingChanged += Rekey;
            // A temporary array so that the single shortcuts, ModsKey included, get the same
            // handler as the arrays above.
            foreach (var e in new[] { ToggleQuickSlots, LockKey, UseOnTargetKey, SearchKey, TrashKey, AreaKey, SmelterKey, HudPreviewKey, PingKey, ModsKey })
                e.SettingChanged += Rekey;
            SlotKeys.SettingChanged += Rekey;
            // The key hints show the trash key only while the trash is on.
            Trash.SettingChanged += Rekey;
        }

        /// <summary>
        /// Only ever increments. Even after wrapping past int.MaxValue, the new value differs from
        /// the previous one, so an equality check still sees a change.
        /// </summary>
        private static void Rekey(object sender, System.EventArgs e) { KeyVersion++; }

        /// <summary>
        /// Records only entries whose default is false, which is why ResetOffByDefault can restore
        /// them without storing their defaults.
        /// </summary>
        private ConfigEntry<bool> On(string section, string key, bool value, string desc)
        {
            var e = _cfg.Bind(section, key, value, desc);
            if (!value) OffByDefault.Add(e);
            return e;
        }

        /// <summary>
        /// Binds a shortcut without any bookkeeping; unlike On it tracks nothing.
        /// </summary>
        private ConfigEntry<KeyboardShortcut> Key(string section, string key, KeyboardShortcut value, string desc)
        {
            return _cfg.Bind(section, key, value, desc);
        }

        /// <summary>
        /// Every entry starts as KeyboardShortcut.Empty. For example Keys(K, "QuickStack",
        /// "Restock", "Consolidate") gives three entries, the first described as "Key for
        /// QuickStack (none by default).".
        /// </summary>
        private ConfigEntry<KeyboardShortcut>[] Keys(string section, params string[] keys)
        {
            var list = new ConfigEntry<KeyboardShortcut>[keys.Length];
            for (int i = 0; i < keys.Length; i++)
                list[i] = Key(section, keys[i], KeyboardShortcut.Empty, "Key for " + keys[i] + " (none by default).");
            return list;
        }

        // Runs after the resets: every switch that is off by default goes back off.
        public static void ResetOffByDefault()
        {
            // Only switches bound through On are listed, so enums, numbers, strings and bools that
            // default to true are left as they are.
            for (int i = 0; i < OffByDefault.Count; i++) OffByDefault[i].Value = false;
        }

        // Keycap text of a shortcut, modifiers first: "Ctrl+F", the mouse buttons by their
        // localized names, and an empty text when nothing is bound.
        public static string KeyName(KeyboardShortcut key)
        {
            // An unbound shortcut gives "" even if modifiers are set, since they are not appended.
            if (key.MainKey == KeyCode.None) return "";
            var sb = new StringBuilder(16);
            // Modifiers come first in the order the shortcut lists them, each followed by '+'. For
            // Ctrl+F this gives "Ctrl+" and then Cap(F).
            foreach (KeyCode m in key.Modifiers) sb.Append(Cap(m)).Append('+');
            return sb.Append(Cap(key.MainKey)).ToString();
        }

        /// <summary>
        /// Mouse buttons use localized names, and the left and right variants of Ctrl, Alt and
        /// Shift collapse to one word. Every other key is looked up by its input path.
        /// </summary>
        private static string Cap(KeyCode k)
        {
            switch (k)
            {
                case KeyCode.Mouse0: return Loc.LMB;
                case KeyCode.Mouse1: return Loc.RMB;
                case KeyCode.Mouse2: return Loc.MMB;
                case KeyCode.LeftControl: case KeyCode.RightControl: return "Ctrl";
                case KeyCode.LeftAlt: case KeyCode.RightAlt: return "Alt";
                case KeyCode.LeftShift: case KeyCode.RightShift: return "Shift";
            }
            string path;
            // Any exception from the path lookup is swallowed and leaves path null, so Cap always
            // returns a label.
            try { path = ZInput.KeyCodeToPath(k, false); } catch { path = null; }
            // Falls back to the enum name, such as "Delete", when KeyLabels has no label for the
            // path.
            return KeyLabels.Physical(path) ?? k.ToString();
        }

        // The label of the key the game binds to a button ("Map", "GP"), as the game shows it.
        public static string BoundKeyName(string button)
        {
            // Gives "" while ZInput does not exist yet, for example before the game's input is set
            // up.
            if (ZInput.instance == null) return "";
            string s = ZInput.instance.GetBoundKeyString(button, true);
            // The bound string is localized when a Localization instance exists; otherwise it is
            // returned as it stands.
            return Localization.instance != null ? Localization.instance.Localize(s) : s;
        }

        /// <summary>
        /// Slot is a zero-based index from 0 to 5; any other index throws, because the arrays hold
        /// six entries.
        /// </summary>
        public static string QuickKeyName(int slot) => KeyName(QuickKeys[slot].Value);
        public static string ActionKeyName(int slot) => KeyName(ActionKeys[slot].Value);

        // A key name from a hint text as the key it means on the keyboard ("e" shows "E").
        public static string PhysicalKey(string key) => KeyLabels.Physical("<Keyboard>/" + key) ?? key;

        // The frame the main key goes down with every modifier held. A shortcut without Alt or
        // Ctrl gives way when another plugin's Alt or Ctrl chord has taken its key.
        public static bool Pressed(KeyboardShortcut key)
        {
            // True only on the frame the main key goes down. An unbound shortcut is always false,
            // because MainKey is None.
            return key.MainKey != KeyCode.None && ZInput.GetKeyDown(key.MainKey, false) && ModsHeld(key);
        }

        /// <summary>
        /// The same test as Pressed, but true on every frame the main key stays down.
        /// </summary>
        public static bool Held(KeyboardShortcut key)
        {
            return key.MainKey != KeyCode.None && ZInput.GetKey(key.MainKey, false) && ModsHeld(key);
        }

        /// <summary>
        /// Fails as soon as one listed modifier is up. Keys that are held but not listed are not
        /// checked, so Z with Ctrl down still passes for a plain Z binding.
        /// </summary>
        private static bool ModsHeld(KeyboardShortcut key)
        {
            bool chord = false;
            foreach (KeyCode m in key.Modifiers)
            {
                if (!ZInput.GetKey(m, false)) return false;
                // Only Alt or Ctrl counts as a chord. A Shift-only shortcut therefore still yields
                // when another plugin has chorded its main key.
                chord |= m == KeyCode.LeftAlt || m == KeyCode.RightAlt || m == KeyCode.LeftControl || m == KeyCode.RightControl;
            }
            // Action slot keys such as Alt+1 always pass here. A bare Delete for TrashKey passes
            // only while Chords.Chorded(Delete) is false.
            return chord || !Chords.Chorded(key.MainKey);
        }
    }
}
