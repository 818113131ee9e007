/*
 * Holds the interface settings as static BepInEx config entries: global transparency, scale, a
 * settings shortcut, the inventory slot count, the rows of the time and wind card, and one Elem
 * per on-screen element, kept in All. Bind must run before anything reads them, because it creates
 * every entry and element in a fixed order. It also hooks change handlers that bump Version, so
 * drawing code can tell when to refit. Each Elem binds the settings that apply to it into the real
 * file and the rest into the Quiet file, so every entry of a bound group exists and has a value.
 * Resolve turns an element's saved position, or its attachment to another element, into a screen
 * point once per frame, and Reset writes default values back through the same entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using UnityEngine;

namespace LanlaNia.Core
{
    /// <summary>
    /// Static holder whose entry fields all stay null until Bind assigns them, so the property
    /// getters and Reset need Bind to have run first.
    /// </summary>
    public static class Prefs
    {
        // Start, center or end: where the value text sits along a bar, or which end of a side an
        // attached element lines up with.
        public enum Pin { Start, Center, End }

        // How an element hides and shows: still in place (Fade), or slid off to the nearest edge of
        // the screen and back (Slide).
        public enum Fx { Fade, Slide, Scale, Drift }

        // The look variants of an element that has more than one.
        public enum Look { Bar, Ring, Slim }

        // How an attached element stands against the element it is attached to: at its own
        // offset (Free), or against that side of the other element (Right, Left, Below, Above).
        public enum Side { Free, Right, Left, Below, Above }

        /// <summary>
        /// Lower bound and default of the Slots entry, and the value Reset restores.
        /// </summary>
        public const int MinSlots = 32;
        /// <summary>
        /// Upper bound of the Slots entry's acceptable range; BepInEx clamps a larger value read
        /// from the file into 32..64.
        /// </summary>
        public const int MaxSlots = 64;

        /// <summary>
        /// Key of the crosshair element and the default attachment target of the three split center
        /// indicators; OnCross and Relevant compare against it.
        /// </summary>
        public const string CrossKey = "Crosshair";
        // GlueTo value meaning "whatever ship I am steering right now".
        public const string Helm = "@helm";

        /// <summary>
        /// Global panel transparency, 0 to 0.6, read through Transparency; an element overrides it
        /// when its own Transp is 0 or more, as Over reports.
        /// </summary>
        public static ConfigEntry<float> Opacity;
        /// <summary>
        /// Global size multiplier, 0.5 to 2, read through Global. Elem.Eff divides it back out for
        /// an element with its own size: with Global 0.8 and an own size of 1.5, Eff(0.8) gives 0.8
        /// × 1.5 / 0.8 = 1.5.
        /// </summary>
        public static ConfigEntry<float> Scale;
        public static ConfigEntry<KeyboardShortcut> SettingsKey;
        /// <summary>
        /// Main inventory size; a change calls the inventory code's Slots.ApplyLater from the
        /// change event.
        /// </summary>
        public static ConfigEntry<int> Slots;
        // Bumped whenever a setting that changes the drawn interface changes. Self-refreshing
        // components compare it to their own copy to know when to resize or refit.
        public static int Version;

        /// <summary>
        /// One field per shown element, each also added to All by Bind in the order written there;
        /// all are null before Bind.
        /// </summary>
        public static Elem Hotbar, HotFood, HotActions, HotQuiver, Status, Minimap, Info, Vitals, Food, Power, Abilities;
        public static Elem Stamina, Eitr, Adrenaline, Crosshair, Hints, Weight, Messages, Build, BuildMenu, Center;
        public static Elem Stealth, Stagger, PieceHp, Enemies, Bosses, Debug, Ship, Wind, Compass, Preview, Hover, ActionBar;
        public static Elem Inventory, Container, Craft, Tabs, HintBar, Dialogs, Map, Tooltips, Menu, MainMenu, Console, Stats, Store;

        // The rows of the time and wind card.
        public static ConfigEntry<bool> InfoWind, InfoWindLabel, InfoWindBars, InfoWindIcon;
        /// <summary>
        /// Day, game-time and real-clock rows of the card; per their descriptions, the real date
        /// and time rows apply while the real clock is on.
        /// </summary>
        public static ConfigEntry<bool> InfoDay, InfoGameTime, InfoDayIcon, InfoDate, InfoClock, InfoRealIcon;
        /// <summary>
        /// Text alignment of the card, Sides by default.
        /// </summary>
        public static ConfigEntry<Align> InfoAlign;
        public static ConfigEntry<int> InfoShape;

        /// <summary>
        /// The real config file passed to Bind, kept so other code can reach it after binding.
        /// </summary>
        public static ConfigFile Cfg;
        /// <summary>
        /// Name of the last applied profile, Original by default; Reset leaves it as it is.
        /// </summary>
        public static ConfigEntry<string> ActiveProfile;
        /// <summary>
        /// Author name written into saved or exported interfaces; empty means the character name is
        /// used.
        /// </summary>
        public static ConfigEntry<string> HudAuthor;

        /// <summary>
        /// Linear, case-sensitive search of All by config key, returning the first match. It
        /// returns null for an unknown or empty key and before Bind has filled the list. Compute,
        /// Glued and Under call it on every link they follow.
        /// </summary>
        public static Elem ByKey(string key)
        {
            for (int i = 0; i < All.Count; i++)
                if (All[i].Key == key) return All[i];
            return null;
        }

        /// <summary>
        /// Reads the Scale entry directly; before Bind that entry is null and this throws.
        /// </summary>
        public static float Global { get { return Scale.Value; } }
        /// <summary>
        /// The global panel transparency as set; an element's own value comes from Elem.Over.
        /// </summary>
        public static float Transparency { get { return Opacity.Value; } }

        /// <summary>
        /// Call once at startup with the real file. It binds the global entries, then builds each
        /// element, adds it to All and hooks the SettingChanged handlers. The construction order
        /// becomes the order of All, which decides the order of every loop over All.
        /// </summary>
        public static void Bind(ConfigFile cfg)
        {
            Cfg = cfg;
            ActiveProfile = cfg.Bind("Interface", "ActiveInterface", "Original", "Name of the interface profile applied last (shown in the HUD editor).");
            HudAuthor = cfg.Bind("Interface", "HudAuthor", "", "Your nickname, written as the author (by ...) of HUD interfaces you save or export. Empty = the character name.");
            // AcceptableValueRange makes BepInEx clamp the stored value, so 0.9 edited into the
            // file reads back as 0.6.
            Opacity = cfg.Bind("Interface", "Transparency", 0.08f, new ConfigDescription("Transparency of the TalmeVik panels: 0 = solid, 0.08 = design value, up to 0.6.", new AcceptableValueRange<float>(0f, 0.6f)));
            Scale = cfg.Bind("Interface", "Scale", 0.8f, new ConfigDescription("Global size multiplier for the TalmeVik interface (on top of the game's GUI scale); 0.8 by default.", new AcceptableValueRange<float>(0.5f, 2f)));
            SettingsKey = cfg.Bind("Interface", "SettingsKey", new KeyboardShortcut(KeyCode.F7), "Opens the TalmeVik UI settings window.");
            Loc.Setting = cfg.Bind("Interface", "Language", "", "Interface language: the file name from the Languages folder next to TalmeVik-UI.dll (en, ru, ...). Empty = follow the game language, English when there is no file for it.");
            // A language change calls Loc.Invalidate and bumps Version, so components comparing
            // Version refit for the new text.
            Loc.Setting.SettingChanged += (_, __) => { Loc.Invalidate(); Version++; };
            Slots = cfg.Bind("Inventory", "Slots", MinSlots, new ConfigDescription("Main inventory slots (32 = vanilla, up to 64, any value; a partial last row is allowed). Items in slots that disappear when the size is reduced are dropped on the ground.", new AcceptableValueRange<int>(MinSlots, MaxSlots)));
            // This LanlaNia.Inv.Slots is a different type from the Slots entry above; the full
            // name keeps them apart, and ApplyLater is called with no arguments.
            Slots.SettingChanged += (_, __) => LanlaNia.Inv.Slots.ApplyLater();
            // Transparency and scale changes only bump Version; components comparing it then refit
            // with the new values.
            Opacity.SettingChanged += (_, __) => Version++;
            Scale.SettingChanged += (_, __) => Version++;

            // Arguments: key, hud, sized, description, then canHide and movable. Both are true
            // here, so the hotbar gets a hide switch and the full layout group besides its toggle
            // and size.
            All.Add(Hotbar = new Elem(cfg, "Hotbar", true, true, "The eight hotbar slots (with the tasks under them)", true, true));
            All.Add(HotFood = new Elem(cfg, "HotbarFood", true, true, "Food quick slots next to the hotbar", true, true));
            All.Add(HotActions = new Elem(cfg, "HotbarActions", true, true, "Action (quick) slots under the hotbar", true, true));
            All.Add(HotQuiver = new Elem(cfg, "HotbarQuiver", true, true, "Arrow slots of a worn quiver", true, true));
            // The quiver slots need one of two other mods. NeedMod is the label, Avail is true
            // when either mod is loaded, and ModNow names what is loaded.
            HotQuiver.NeedMod = "Better Archery / BowsBeforeHoes";
            HotQuiver.Avail = () => LanlaNia.Mods.Quiver.On || LanlaNia.Mods.Bbh.On;
            // Both loaded gives both names, only the first gives its name, and any other case
            // gives the second name.
            HotQuiver.ModNow = () => LanlaNia.Mods.Quiver.On && LanlaNia.Mods.Bbh.On ? "Better Archery, BowsBeforeHoes" : LanlaNia.Mods.Quiver.On ? "Better Archery" : "BowsBeforeHoes";
            All.Add(Status = new Elem(cfg, "StatusEffects", true, true, "Status effect pills", true, true));
            // canHide is false, so the minimap has a toggle, a size and a layout group but no hide
            // switch.
            All.Add(Minimap = new Elem(cfg, "Minimap", true, true, "Round minimap with biome and wind pills", false, true));
            All.Add(Info = new Elem(cfg, "WorldInfo", true, true, "Time and wind card (under the minimap by default)", true, true));
            // The card's row switches live in their own TimeWind section as plain entries,
            // separate from the WorldInfo element's layout group.
            InfoWind = cfg.Bind("TimeWind", "Wind", true, "Show the wind row.");
            InfoWindIcon = cfg.Bind("TimeWind", "WindIcon", true, "Show the wind arrow.");
            InfoWindLabel = cfg.Bind("TimeWind", "WindCaption", true, "Show the word next to the wind arrow.");
            InfoWindBars = cfg.Bind("TimeWind", "WindBars", true, "Show the wind strength bars.");
            InfoDay = cfg.Bind("TimeWind", "Day", true, "Show the day number.");
            InfoDayIcon = cfg.Bind("TimeWind", "DayIcon", true, "Show the sun or moon next to the day.");
            InfoGameTime = cfg.Bind("TimeWind", "GameTime", true, "Show the in-game time.");
            InfoDate = cfg.Bind("TimeWind", "RealDate", true, "Show your computer's date when the real clock is on.");
            InfoClock = cfg.Bind("TimeWind", "RealTime", true, "Show your computer's time when the real clock is on.");
            InfoRealIcon = cfg.Bind("TimeWind", "RealIcon", true, "Show the calendar icon next to the real date.");
            InfoAlign = cfg.Bind("TimeWind", "Align", Align.Sides, "Text alignment in the card: Sides (caption left, value right) or Center.");
            InfoShape = cfg.Bind("TimeWind", "Shape", 0, new ConfigDescription("Corners of the time and wind card: 0 = rounded, 1 = pill, 2 = sharp.", new AcceptableValueRange<int>(0, 2)));
            All.Add(Vitals = new Elem(cfg, "Health", true, true, "Health bar", true, true));
            All.Add(Food = new Elem(cfg, "Food", true, true, "Eaten food icons with timers", true, true));
            All.Add(Power = new Elem(cfg, "GuardianPower", true, true, "Guardian power icon with its cooldown", true, true));
            // Same pattern as the quiver slots: available when either of two mods is loaded, with
            // ModNow naming which.
            All.Add(Abilities = new Elem(cfg, "Abilities", true, true, "Epic Loot abilities and the Magic Supremacy indicator", true, true));
            Abilities.NeedMod = "Epic Loot / Magic Supremacy";
            Abilities.ModNow = () => LanlaNia.Mods.EpicLoot.On && LanlaNia.Mods.MagicSupremacy.On ? "Epic Loot, Magic Supremacy" : LanlaNia.Mods.EpicLoot.On ? "Epic Loot" : "Magic Supremacy";
            Abilities.Avail = () => LanlaNia.Mods.EpicLoot.On || LanlaNia.Mods.MagicSupremacy.On;
            All.Add(Stamina = new Elem(cfg, "Stamina", true, true, "Stamina bar (with the experience bar and the action progress bar)", true, true));
            All.Add(Eitr = new Elem(cfg, "Eitr", true, true, "Eitr bar", true, true));
            All.Add(Adrenaline = new Elem(cfg, "Adrenaline", true, true, "Adrenaline bar", true, true));
            All.Add(ActionBar = new Elem(cfg, "ActionBar", true, true, "Action progress bar (changing equipment and other timed actions)", true, true));
            // The crosshair uses CrossKey as both its key and its description, so other elements
            // can attach to it through that constant.
            All.Add(Crosshair = new Elem(cfg, CrossKey, true, true, CrossKey, true, true));
            All.Add(Hover = new Elem(cfg, "HoverCard", true, true, "Hover text card (name, keys) with the chest preview under it", true, true));
            // No canHide or movable arguments, so the chest preview gets only its toggle and size.
            // PosX and the rest of the layout group stay null, and Placed is false.
            All.Add(Preview = new Elem(cfg, "ChestPreview", true, true, "Chest and grave contents preview under the hover text"));
            All.Add(Hints = new Elem(cfg, "KeyHints", true, true, "Key hints (bottom right)", true, true));
            // The extra arguments are ext = false and on = false. The weight indicator therefore
            // starts off, and its description ends with the off-by-default note instead of the
            // vanilla note.
            All.Add(Weight = new Elem(cfg, "Weight", true, true, "Carried weight indicator: carried / maximum with a capsule, bar, ring or plain text look", true, true, false, false));
            All.Add(Messages = new Elem(cfg, "Notifications", true, true, "Pickup pill, unlock cards and banner", true, true));
            All.Add(Build = new Elem(cfg, "BuildPanel", true, true, "Selected build piece panel", true, true));
            // With hud = false and no canHide or movable, the build menu has only its toggle and
            // size.
            All.Add(BuildMenu = new Elem(cfg, "BuildMenu", false, true, "Build menu (piece selection window)"));
            All.Add(Center = new Elem(cfg, "CenterIndicators", true, true, "Stealth, stagger and piece health indicators", true, true));
            All.Add(Stealth = new Elem(cfg, "StealthIndicator", true, true, "Stealth eye and bar, when the center indicators are split", true, true));
            All.Add(Stagger = new Elem(cfg, "StaggerIndicator", true, true, "Stagger bar, when the center indicators are split", true, true));
            All.Add(PieceHp = new Elem(cfg, "PieceHealthIndicator", true, true, "Health of the building piece you look at, when the center indicators are split", true, true));
            // Evaluated each time Avail is called, so the split setting takes effect at once;
            // while CenterSplit is null the indicators count as unavailable.
            Func<bool> split = () => Plugin.CenterSplit != null && Plugin.CenterSplit.Value;
            // The three split indicators share one delegate.
            Stealth.Avail = Stagger.Avail = PieceHp.Avail = split;
            // Relevant keeps the enemy bars out of the attach, rotation, variant and generic
            // settings, so those entries land in Quiet for this element.
            All.Add(Enemies = new Elem(cfg, "EnemyBars", true, true, "Health bars above creatures (size, opacity, color and plates; they stay above the creatures)", true, true));
            All.Add(Bosses = new Elem(cfg, "BossBars", true, true, "Boss panel under the compass: every boss that fights you, several at once", true, true));
            All.Add(Debug = new Elem(cfg, "DebugStatus", true, true, "Active cheat/debug modes indicator (top center)", true, true));
            // Its AttachedTo default is Helm, set in the constructor; OnHelm also treats an empty
            // value on a never-placed element as following the helm.
            All.Add(Ship = new Elem(cfg, "ShipHud", true, true, "Ship controls (helm, speed, rudder); attached to the ship's helm by default", true, true));
            All.Add(Wind = new Elem(cfg, "ShipWind", true, true, "Wind indicator while you steer a ship", true, true));
            All.Add(Compass = new Elem(cfg, "Compass", true, true, "Compass strip at the top of the screen with map pins", true, true));
            // Built with hud = false, movable and ext = true. Through Relevant, the position,
            // attach, transparency, panel color and background entries go to the real file.
            // Rotation, idle and away hiding, variant and the bar settings go to Quiet.
            All.Add(Inventory = new Elem(cfg, "Inventory", false, true, "Inventory panel (size applies to the whole inventory screen)", false, true, true));
            All.Add(Container = new Elem(cfg, "Container", false, true, "Chest panel", false, true, true));
            All.Add(Craft = new Elem(cfg, "Crafting", false, true, "Crafting / station panel (size is relative to the inventory size)", false, true, true));
            All.Add(Tabs = new Elem(cfg, "CharacterTabs", false, true, "Character tabs panel (its own size, independent of the inventory and crafting sizes)", false, true, true));
            // Unlike the other screen panels, the inventory hints can be hidden outright.
            All.Add(HintBar = new Elem(cfg, "InventoryHints", false, true, "Key hints under the inventory", true, true, true));
            // These yield to an inventory mod that takes over the screen (see Active).
            Inventory.Screen = Container.Screen = Craft.Screen = Tabs.Screen = HintBar.Screen = true;
            // These non-HUD windows have only a toggle and a size.
            All.Add(Dialogs = new Elem(cfg, "Dialogs", false, true, "Skills, texts, trophies and achievements windows"));
            All.Add(Map = new Elem(cfg, "WorldMap", false, true, "World map overlay"));
            All.Add(Tooltips = new Elem(cfg, "Tooltips", false, true, "Item and button tooltips"));
            // sized is false as well, so the main menu has only its on/off toggle, and Scale reads
            // 1 for it.
            All.Add(MainMenu = new Elem(cfg, "MainMenu", false, false, "Main menu (the start screen with the game, characters, settings and quit buttons)"));
            All.Add(Menu = new Elem(cfg, "PauseMenu", false, true, "Escape menu with the log out and quit questions, the player list and the join code"));
            All.Add(Console = new Elem(cfg, "Console", false, true, "Developer console (F5)"));
            All.Add(Stats = new Elem(cfg, "Statistics", false, true, "Network and performance statistics (F2)"));
            All.Add(Store = new Elem(cfg, "Store", false, true, "Trader store window: goods with prices, buying, and selling valuables one by one or all at once"));
        }

        /// <summary>
        /// Puts the interface settings back to the values written here, through each entry's Value.
        /// The SettingChanged handlers from Bind run as for a user edit: Version bumps, and the
        /// slot count returning to 32 goes through ApplyLater.
        /// </summary>
        public static void Reset()
        {
            // DefaultValue is typed object, hence the cast; the result is the default given to
            // Bind, 0.08 here and 0.8 for Scale.
            Opacity.Value = (float)Opacity.DefaultValue;
            Scale.Value = (float)Scale.DefaultValue;
            for (int i = 0; i < All.Count; i++) {
                Elem e = All[i];
                // Every element is turned on, including the weight indicator, whose bound default
                // is off.
                e.On.Value = true;
                // Hide and Size exist only for elements built with canHide or sized, hence the
                // null checks.
                if (e.Hide != null) e.Hide.Value = false;
                if (e.Size != null) e.Size.Value = 1f;
                // The constructor binds the whole layout group under movable, so a non-null PosX
                // means every layout entry used below is bound.
                if (e.PosX != null) {
                    // -1 on both axes is the default place; Compute then reports the element as
                    // unplaced unless it is attached.
                    e.PosX.Value = -1f; e.PosY.Value = -1f;
                    e.Angle.Value = 0f;
                    e.VerticalE.Value = false; e.ReverseE.Value = false;
                    e.IdleHide.Value = false; e.IdleSecs.Value = 10f;
                    e.AfkHide.Value = false; e.AfkSecs.Value = 30f;
                    e.Anim.Value = Fx.Fade;
                    e.Style.Value = Look.Bar;
                    e.TextK.Value = 1f; e.AlphaK.Value = 1f; e.BackK.Value = 1f;
                    // -1 makes the element follow the global transparency again.
                    e.Transp.Value = -1f;
                    e.Readout.Value = 0; e.ShowMax.Value = true;
                    e.Grow.Value = 0;
                    e.CapS.Value = ""; e.CapSide.Value = 0; e.CapColor.Value = ""; e.CapStyle.Value = 0; e.CapSize.Value = 1f;
                    e.Ticks.Value = true;
                    e.Fixed.Value = 0f; e.Thick.Value = 0f;
                    e.LenLo.Value = 0f; e.LenHi.Value = 0f; e.LenAt.Value = 0f;
                    e.Lack.Value = 0;
                    e.TimeShow.Value = true; e.TimeGap.Value = 6f;
                    e.TintS.Value = ""; e.AccentS.Value = "";
                    e.Variant.Value = 0;
                    // Back to the default chosen at bind time, so the ship controls return to the
                    // helm and the split indicators to the crosshair rather than being freed.
                    e.GlueTo.Value = (string)e.GlueTo.DefaultValue;
                    e.GlueSide.Value = Side.Free;
                    e.GlueAlign.Value = Pin.Start;
                    e.GlueGap.Value = 8f;
                    e.HideEmptyK.Value = false;
                    // Also back to the bound defaults: the KidX and KidY offsets for the split
                    // indicators, zero for every other element.
                    e.GlueX.Value = (float)e.GlueX.DefaultValue; e.GlueY.Value = (float)e.GlueY.DefaultValue;
                }
            }
            // Settings owned by Plugin are reset too, each to the value written on its line rather
            // than to its DefaultValue.
            Plugin.HoverPanel.Value = true;
            Plugin.BuilderLook.Value = Plugin.BuilderStyle.Mod;
            Plugin.PovTasksSide.Value = Plugin.TasksPlace.Left;
            Plugin.RealClock.Value = Plugin.ClockMode.Off;
            Plugin.WindRelative.Value = false;
            Plugin.MinimapCone.Value = false;
            Plugin.MapCone.Value = true;
            Plugin.MarkerByView.Value = false;
            Plugin.ModsScale.Value = 1f;
            Plugin.Profile.Value = false;
            Plugin.HudQuickSlots.Value = true;
            // Empty means follow the game language; the handler from Bind calls Loc.Invalidate and
            // bumps Version.
            Loc.Setting.Value = "";
            // Back to 32 slots; the Slots handler from Bind then calls ApplyLater.
            Slots.Value = MinSlots;
            Plugin.ConfirmTrash.Value = true;
            Plugin.ConfirmQueueExit.Value = true;
            Plugin.Trash.Value = true;
            Plugin.FromChests.Value = true;
            Plugin.ChestRange.Value = 15f;
            Plugin.BuildFromChests.Value = true;
            Plugin.AlertFlash.Value = true;
            Plugin.CenterWindows.Value = true;
            Plugin.MenuClickClose.Value = false;
            Plugin.CursorStyle.Value = Plugin.CursorKind.TalmeVik;
            Plugin.CursorSize.Value = 0;
            Plugin.WindowGap.Value = 24f;
            Plugin.BuildRange.Value = 30f;
            Plugin.ChestLinks.Value = true;
            Plugin.OverrideRunicCrafting.Value = true;
            Plugin.OverridePovChests.Value = true;
            Plugin.OverridePovRarity.Value = true;
            Plugin.OverrideMagicInspiration.Value = true;
            Plugin.OverridePlantTimers.Value = true;
            Plugin.OverrideRunicStorage.Value = true;
            Plugin.StackRange.Value = 10f;
            Plugin.SmelterAuto.Value = true;
            Plugin.ResetOffByDefault();
        }

        // Every element, in the order Bind creates them; ByKey finds one by its config key.
        public static readonly List<Elem> All = new List<Elem>(20);

        // A throwaway file for the settings an element does not keep in the real one.
        public static readonly ConfigFile Quiet = new ConfigFile(Path.Combine(Path.GetTempPath(), "LanlaNia.quiet.cfg"), false) { SaveOnConfigSet = false };

        /// <summary>
        /// Value type of InfoAlign: caption and value at the two sides, or both centered.
        /// </summary>
        public enum Align { Sides, Center }

        // One shown element: its on/off toggle and, depending on what it is, its size, its hide
        // switch and its layout settings.
        public sealed class Elem
        {
            /// <summary>
            /// Config key. It serves as the identity for ByKey and GlueTo values, and as the prefix
            /// of every Layout entry name, such as HotbarX and HotbarIdleHide.
            /// </summary>
            public readonly string Key;
            /// <summary>
            /// The real file; Home returns either it or Quiet for each setting.
            /// </summary>
            readonly ConfigFile Cfg;
            /// <summary>
            /// Set for the screen panels built with ext = true. Together with Hud, it makes
            /// Relevant decide look settings by the ExtLook mask, and Wants reads the same mask.
            /// </summary>
            readonly bool Ext;
            /// <summary>
            /// Bit mask of LookBit values naming the look settings such an element takes; every
            /// element built in Bind keeps the default 0.
            /// </summary>
            public readonly int ExtLook;
            /// <summary>
            /// The toggle in the Elements section; every element has one.
            /// </summary>
            public readonly ConfigEntry<bool> On;
            /// <summary>
            /// Null unless the element was built with sized; Scale reads 1 then.
            /// </summary>
            public readonly ConfigEntry<float> Size;
            /// <summary>
            /// Null unless the element was built with canHide; Hidden and Hideable test for that.
            /// </summary>
            public readonly ConfigEntry<bool> Hide;
            /// <summary>
            /// Layout floats, all null unless the element is movable.
            /// </summary>
            public readonly ConfigEntry<float> PosX, PosY, IdleSecs, AfkSecs, TextK, GlueX, GlueY, GlueGap, AlphaK, BackK;
            public readonly ConfigEntry<int> Variant;
            public readonly ConfigEntry<int> Readout;    // 0 number, 1 value/max, 2 percent, 3 off
            public readonly ConfigEntry<int> Grow;       // 0 its anchor stays, 1 its center, 2 stays left, 3 right, 4 bottom, 5 top
            /// <summary>
            /// CapSide picks the caption's side from 0..3; Lack holds the WhenOut reaction from
            /// 0..2.
            /// </summary>
            public readonly ConfigEntry<int> CapSide, Lack;
            public readonly ConfigEntry<string> CapS;
            public readonly ConfigEntry<string> CapColor;
            public readonly ConfigEntry<int> CapStyle;
            public readonly ConfigEntry<float> CapSize;
            /// <summary>
            /// Boolean layout switches; the Vertical and Reverse getters wrap VerticalE and
            /// ReverseE with a false fallback.
            /// </summary>
            public readonly ConfigEntry<bool> Ticks, ShowMax, VerticalE, ReverseE, KeyShow, TimeShow;
            public readonly ConfigEntry<float> TimeGap;
            public readonly ConfigEntry<Pin> ReadAt;
            /// <summary>
            /// Transp is -1 to follow the global value; Fixed, Thick and the three length entries
            /// use 0 for automatic, which Length checks.
            /// </summary>
            public readonly ConfigEntry<float> Transp, Fixed, Angle, Thick, LenLo, LenHi, LenAt;
            /// <summary>
            /// Raw #RRGGBB strings, parsed by TryTint and TryAccent.
            /// </summary>
            public readonly ConfigEntry<string> TintS, AccentS;
            /// <summary>
            /// Last parse results, reused until the matching string changes.
            /// </summary>
            Color _tintCol;
            Color _accCol;
            bool _tintOk;
            bool _accOk;
            /// <summary>
            /// Key of the element this one is attached to, Helm for the ship helm, or empty when
            /// free.
            /// </summary>
            public readonly ConfigEntry<string> GlueTo;
            /// <summary>
            /// Free uses GlueX and GlueY; any other side goes through Edge.
            /// </summary>
            public readonly ConfigEntry<Side> GlueSide;
            public readonly ConfigEntry<Pin> GlueAlign;
            public readonly ConfigEntry<bool> HideEmptyK;
            public readonly ConfigEntry<bool> IdleHide, AfkHide;
            public readonly ConfigEntry<Fx> Anim;
            public readonly ConfigEntry<Look> Style;
            public readonly bool Hud;
            /// <summary>
            /// Left null here. LiveFrame gives the element's drawn rectangle; Edge needs it on both
            /// elements, and Compute needs it for the Grow adjustment.
            /// </summary>
            public Func<Rect> LiveFrame;
            /// <summary>
            /// The element's reference point. AnchorOf uses it as a center indicator's fallback
            /// anchor, and Edge and Compute use it to shift from the frame to the placed point.
            /// </summary>
            public Func<Vector2> LiveRef;
            /// <summary>
            /// Scale factor for a center indicator's glue offsets; GlueUnit multiplies it by 1080.
            /// </summary>
            public Func<float> LiveUnit;
            // The last parsed color strings, and Resolve's answer for the current frame.
            string _tintStr = "\0";
            string _accStr = "\0";
            /// <summary>
            /// -1 never equals Time.frameCount, so the first Resolve computes.
            /// </summary>
            int _resFrame = -1;
            /// <summary>
            /// Cached result and point of the last depth-0 Resolve.
            /// </summary>
            bool _resOk;
            Vector2 _resPx;

            // The unit a glued element's offsets are measured in: the live unit for a center
            // indicator that has one, otherwise the screen height times the parent's size.
            public float GlueUnit(Elem p)
            {
                // With a live unit of 0.9: 1080 × 0.9 = 972 px per unit. Otherwise a
                // 1440-pixel-high screen and a parent size of 1.25 give 1800, so a GlueX of 0.02
                // is 36 px.
                return CenterKid && LiveUnit != null ? 1080f * LiveUnit() : UnityEngine.Screen.height * p.Scale;
            }
            // Where the element this one is attached to stands; a center indicator falls back to
            // the parent's live point.
            public bool AnchorOf(Elem p, out Vector2 pp) { return AnchorOf(p, 0, out pp); }
            /// <summary>
            /// depth counts the links followed. Passing depth + 1 to the parent's Resolve skips its
            /// frame cache and lets Compute stop at six links, so a circular attachment cannot
            /// recurse forever.
            /// </summary>
            bool AnchorOf(Elem p, int depth, out Vector2 pp)
            {
                // The parent's own position, saved or attached, wins.
                if (p.Resolve(out pp, depth + 1)) return true;
                // A parent with no position still anchors a center indicator at its live point, so
                // the split indicators follow the crosshair while it keeps its default place.
                if (CenterKid && p.LiveRef != null) { pp = p.LiveRef(); return true; }
                // No anchor, so Compute falls back to this element's own saved position.
                return false;
            }
            // A bar's length for the given maximum. Unset, it keeps the old formula
            // (offset + max x perPoint, clamped to lo and hi); set, it grows from MinLength at
            // baseValue to MaxLength at MaxLengthAt.
            public float Length(float max, float baseValue, float perPoint, float offset, float lo, float hi)
            {
                // LenLo is null for an element without the layout group, and all three entries at
                // zero also count as unset. Example: offset 100, max 75, perPoint 2, lo 150 and hi
                // 400 give 100 + 150 = 250.
                if (LenLo == null || (LenLo.Value <= 0f && LenHi.Value <= 0f && LenAt.Value <= 0f))
                    return Mathf.Round(Mathf.Clamp(offset + max * perPoint, lo, hi));
                // top is never shorter than min. Example with LenLo 200 and LenHi 500: min 200,
                // top 500.
                float min = LenLo.Value > 0f ? LenLo.Value : lo, top = Mathf.Max(min, LenHi.Value > 0f ? LenHi.Value : hi);
                // Without LenAt, this is the maximum at which the old formula would reach top:
                // (500 - 100) / 2 = 200.
                float at = LenAt.Value > 0f ? LenAt.Value : (top - offset) / perPoint;
                // With baseValue 25: t = (75 - 25) / (200 - 25) ≈ 0.286. An at not above baseValue
                // gives the full length at once.
                float t = at > baseValue ? Mathf.Clamp01((max - baseValue) / (at - baseValue)) : 1f;
                // 200 + 300 × 0.286 ≈ 285.7, rounded to 286.
                return Mathf.Round(Mathf.Lerp(min, top, t));
            }

            // The file a setting lives in: the real one when it applies to this element, the
            // throwaway one otherwise.
            BepInEx.Configuration.ConfigFile Home(string suffix)
            {
                // Every setting of the group is bound somewhere, so callers can read Value from
                // any bound layout entry; only the relevant ones are saved in the real file.
                return Relevant(suffix) ? Cfg : Quiet;
            }
            // Whether a setting applies to this element.
            bool Relevant(string suffix)
            {
                // Three kinds: mod (not a HUD element, such as the windows), tremor (a HUD element
                // built with ext) and hud (the rest). bar and run pick out the four bars and the
                // four hotbar rows by key.
                bool mod = !Hud, tremor = Hud && Ext;
                bool bar = Key == "Health" || Key == "Stamina" || Key == "Eitr" || Key == "Adrenaline";
                bool run = Key == "Hotbar" || Key == "HotbarFood" || Key == "HotbarActions" || Key == "HotbarQuiver";
                bool hud = !mod && !tremor;
                // An external HUD element decides each look setting by its mask: with ExtLook 16
                // it keeps TextSize in the real file and sends PanelColor, bit 1, to Quiet. Other
                // suffixes fall through to the switch.
                if (tremor) {
                    int bit = LookBit(suffix);
                    if (bit != 0) return (ExtLook & bit) != 0;
                }
                switch (suffix) {
                    // Every element keeps its position settings.
                    case "X": case "Y": return true;
                    // The minimap, the time and wind card and the enemy bars do not turn.
                    case "Rotation": return !mod && Key != "Minimap" && Key != "WorldInfo" && Key != "EnemyBars";
                    // Bar settings apply only to health, stamina, eitr and adrenaline.
                    case "Readout": case "ShowMax": case "ReadoutAlign": case "Ticks":
                    case "Style": case "Thickness": case "MinLength": case "MaxLength":
                    case "FixedLength": case "MaxLengthAt": return bar;
                    // Only stamina and eitr react when an action needs more than there is.
                    case "WhenOut": return Key == "Stamina" || Key == "Eitr";
                    // Plain HUD elements take a look variant, except those listed.
                    case "Variant": return hud && Key != "Minimap" && Key != "EnemyBars" && Key != "CenterIndicators"
                        && Key != "ShipHud" && Key != "ShipWind" && Key != "HoverCard" && Key != "ActionBar";
                    // Cell layout options belong to the four hotbar rows.
                    case "Vertical": case "Reverse": case "HideEmpty": return run;
                    // The key cap applies only to the guardian power and the abilities.
                    case "ShowKey": return Key == "GuardianPower" || Key == "Abilities";
                    case "ShowTime": case "TimeGap": return Key == "Food";
                    // The four bars, plus the minimap, the card, the enemy bars and the crosshair,
                    // carry an accent color.
                    case "AccentColor": return bar || Key == "Minimap" || Key == "WorldInfo" || Key == "EnemyBars" || Key == CrossKey;
                    // The enemy bars stay above the creatures, so they are never attached.
                    case "AttachX": case "AttachY": case "AttachGap": case "AttachAlign":
                    case "AttachedTo": case "AttachSide": return Key != "EnemyBars";
                    // Reached only by non-external elements, because an external HUD element
                    // answered through its mask above; windows keep these too.
                    case "Transparency": case "PanelColor": case "Background": return !tremor;
                    // Hiding, opacity and animation apply to HUD elements, not to windows.
                    case "IdleHide": case "AfkHide": case "Opacity": case "Animation":
                    case "IdleSeconds": case "AfkSeconds": return !mod;
                    // The rest, such as TextSize, GrowFrom and the caption settings, belong to
                    // plain HUD elements other than the enemy bars.
                    default: return hud && Key != "EnemyBars";
                }
            }

            // The look settings an external element can take over, as bits of its look mask.
            public static int LookBit(string suffix)
            {
                // Zero means the suffix is not a look setting, and Relevant then falls back to its
                // switch.
                switch (suffix) {
                    case "PanelColor": return 1;
                    case "AccentColor": return 2;
                    case "Background": return 4;
                    case "Transparency": return 8;
                    case "TextSize": return 16;
                    // The five caption settings share bit 32, so they are taken over together.
                    case "CaptionSide": case "CaptionSize": case "CaptionColor":
                    case "CaptionStyle": case "Caption": return 32;
                    default: return 0;
                }
            }
            /// <summary>
            /// A non-external element wants every look setting; an external one wants only those in
            /// its mask, so with ExtLook 0 it wants none.
            /// </summary>
            public bool Wants(int bit) { return !Ext || (ExtLook & bit) != 0; }

            // Binds the element's toggle and, as asked, its hide switch, its layout settings and
            // its size.
            public Elem(ConfigFile cfg, string key, bool hud, bool sized, string desc, bool canHide = false, bool movable = false, bool ext = false, bool on = true, int look = 0)
            {
                // The fields are set first because Home and Relevant read Key, Hud and Ext while
                // the entries below are bound.
                Key = key; Cfg = cfg; Ext = ext; ExtLook = look; Hud = hud;
                // The description ends in a note that depends on the default: off means the
                // vanilla element, or the element is off by default.
                On = cfg.Bind("Elements", key, on, desc + (on ? " (off = vanilla element)." : " (off by default)."));
                // Toggling an element bumps Version.
                On.SettingChanged += (_, __) => Version++;
                if (canHide) {
                    Hide = cfg.Bind("Elements", key + "Hidden", false, "Show nothing at all for: " + desc + " (neither the mod's nor the vanilla element).");
                    Hide.SettingChanged += (_, __) => Version++;
                }
                // The whole layout group is bound together here, each entry into the file Home
                // picks, so either all of these fields are set or none are.
                if (movable) {
                    // -1 is the default place; Compute treats any negative value as unplaced.
                    PosX = Home("X").Bind("Layout", key + "X", -1f, new ConfigDescription("Horizontal position of the " + key + " element as a fraction of the screen width (-1 = default place). Set it in the HUD editor.", new AcceptableValueRange<float>(-1f, 1f)));
                    // On by default for the stamina and eitr bars only.
                    IdleHide = Home("IdleHide").Bind("Layout", key + "IdleHide", key == "Stamina" || key == "Eitr", "Hide the " + key + " element when nothing happens on it (the minimap: the character stands still; the time and wind card: wind and day phase stay the same) for the time set in " + key + "IdleSeconds.");
                    // The away rule: no key, mouse or gamepad input for the seconds each element
                    // carries. Off by default.
                    AfkHide = Home("AfkHide").Bind("Layout", key + "AfkHide", false, "Hide the " + key + " element when the player is away: no key, mouse or gamepad input for the time set in " + key + "AfkSeconds.");
                    AfkSecs = Home("AfkSeconds").Bind("Layout", key + "AfkSeconds", 30f, new ConfigDescription("Seconds without any input before the " + key + " element hides (needs " + key + "AfkHide).", new AcceptableValueRange<float>(5f, 300f)));
                    // Its own text size, independent of the element size.
                    TextK = Home("TextSize").Bind("Layout", key + "TextSize", 1f, new ConfigDescription("Size of the text of the " + key + " element (1 = design size), independent of the element size.", new AcceptableValueRange<float>(0.6f, 2f)));
                    // The range starts at -1 so the follow-global value is valid; Over turns any
                    // negative value into -1.
                    Transp = Home("Transparency").Bind("Layout", key + "Transparency", -1f, new ConfigDescription("Transparency of the panels and capsules of the " + key + " element (0 = solid). -1 = follow the global panel transparency; any other value ignores the global one for this element.", new AcceptableValueRange<float>(-1f, 0.6f)));
                    BackK = Home("Background").Bind("Layout", key + "Background", 1f, new ConfigDescription("Opacity of the panels and capsules behind the content of the " + key + " element (0 = text and icons only).", new AcceptableValueRange<float>(0f, 1f)));
                    // Zero is the element's original look.
                    Variant = Home("Variant").Bind("Layout", key + "Variant", 0, new ConfigDescription("Look variant of the " + key + " element where it has more than one (see the HUD editor).", new AcceptableValueRange<int>(0, 8)));
                    // Empty means the default color, and TryTint then returns false.
                    TintS = Home("PanelColor").Bind("Layout", key + "PanelColor", "", "Color of the panels and capsules behind the content of the " + key + " element as #RRGGBB (empty = the mod's default).");
                    AccentS = Home("AccentColor").Bind("Layout", key + "AccentColor", "", "Accent color of the " + key + " element as #RRGGBB (bar fill, ring, highlights); empty = the mod's default.");
                    Readout = Home("Readout").Bind("Layout", key + "Readout", 0, new ConfigDescription("How the " + key + " bar writes its value: 0 = number badge, 1 = value / max on the bar, 2 = percent on the bar, 3 = nothing.", new AcceptableValueRange<int>(0, 3)));
                    // Where the value is written as value / max, this keeps or drops the number
                    // after the slash.
                    ShowMax = Home("ShowMax").Bind("Layout", key + "ShowMax", true, "Write the maximum next to the current value of the " + key + " bar (34 / 56). Off = only the current value (34). Applies where the value is written as value / max.");
                    ReadAt = Home("ReadoutAlign").Bind("Layout", key + "ReadoutAlign", Pin.Center, "Where the value text sits along the " + key + " bar: Start, Center or End of the bar.");
                    KeyShow = Home("ShowKey").Bind("Layout", key + "ShowKey", true, "Show the key cap with the bound key on the " + key + " element (off = no key cap).");
                    // The eaten food list with timers.
                    TimeShow = Home("ShowTime").Bind("Layout", key + "ShowTime", true, "Show the time left next to each food of the " + key + " element (off = icons only).");
                    TimeGap = Home("TimeGap").Bind("Layout", key + "TimeGap", 6f, new ConfigDescription("Gap in pixels between a food icon and its time left on the " + key + " element.", new AcceptableValueRange<float>(0f, 40f)));
                    Ticks = Home("Ticks").Bind("Layout", key + "Ticks", true, "Draw the faint marks on the " + key + " bar every 25 units.");
                    VerticalE = Home("Vertical").Bind("Layout", key + "Vertical", false, "Lay the cells of the " + key + " element out in a column instead of a row (only for elements made of cells).");
                    ReverseE = Home("Reverse").Bind("Layout", key + "Reverse", false, "Lay the cells of the " + key + " element out in the opposite order (only for elements made of cells).");
                    Angle = Home("Rotation").Bind("Layout", key + "Rotation", 0f, new ConfigDescription("Rotation of the " + key + " element in degrees (0 = upright, positive = clockwise). Set it in the HUD editor.", new AcceptableValueRange<float>(-180f, 180f)));
                    // The red pulse + shake when an action needs more than there is (0). 1 keeps
                    // only the red flash, 2 keeps none.
                    Lack = Home("WhenOut").Bind("Layout", key + "WhenOut", 0, new ConfigDescription("What the " + key + " bar does when an action needs more than there is: 0 = shake and flash red, 1 = flash red only, 2 = nothing, also no red pulse while the bar is low (bars only).", new AcceptableValueRange<int>(0, 2)));
                    Thick = Home("Thickness").Bind("Layout", key + "Thickness", 0f, new ConfigDescription("Thickness of the " + key + " bar in pixels (0 = automatic).", new AcceptableValueRange<float>(0f, 40f)));
                    LenLo = Home("MinLength").Bind("Layout", key + "MinLength", 0f, new ConfigDescription("Length of the " + key + " bar in pixels with no food, when its length follows the maximum (0 = automatic).", new AcceptableValueRange<float>(0f, 900f)));
                    LenHi = Home("MaxLength").Bind("Layout", key + "MaxLength", 0f, new ConfigDescription("Longest length of the " + key + " bar in pixels when its length follows the maximum (0 = automatic).", new AcceptableValueRange<float>(0f, 900f)));
                    LenAt = Home("MaxLengthAt").Bind("Layout", key + "MaxLengthAt", 0f, new ConfigDescription("Maximum of the " + key + " value at which the bar reaches its longest length (0 = automatic).", new AcceptableValueRange<float>(0f, 600f)));
                    Fixed = Home("FixedLength").Bind("Layout", key + "FixedLength", 0f, new ConfigDescription("Force the " + key + " bar to this many pixels (0 = automatic).", new AcceptableValueRange<float>(0f, 900f)));
                    Grow = Home("GrowFrom").Bind("Layout", key + "GrowFrom", 0, new ConfigDescription("Which point of the " + key + " element stays where you put it when its size changes: 0 = its anchor, 1 = the center of what is visible, 2 = the left edge (it grows to the right), 3 = the right edge (grows to the left), 4 = the bottom edge (grows up), 5 = the top edge (grows down).", new AcceptableValueRange<int>(0, 5)));
                    // A caption of its own, written next to the element
                    CapS = Home("Caption").Bind("Layout", key + "Caption", "", "A caption written next to the " + key + " element (empty = none).");
                    CapColor = Home("CaptionColor").Bind("Layout", key + "CaptionColor", "", "Color of the caption as #RRGGBB (empty = the style's own color).");
                    CapStyle = Home("CaptionStyle").Bind("Layout", key + "CaptionStyle", 0, new ConfigDescription("Look of the caption: 0 = text, 1 = title, 2 = bold, 3 = tag with a plate.", new AcceptableValueRange<int>(0, 3)));
                    CapSide = Home("CaptionSide").Bind("Layout", key + "CaptionSide", 0, new ConfigDescription("Where the caption sits: 0 = above, 1 = below, 2 = left, 3 = right.", new AcceptableValueRange<int>(0, 3)));
                    CapSize = Home("CaptionSize").Bind("Layout", key + "CaptionSize", 1f, new ConfigDescription("Size of the caption (1 = design size).", new AcceptableValueRange<float>(0.6f, 2.5f)));
                    // The element's own opacity (1 = opaque)
                    AlphaK = Home("Opacity").Bind("Layout", key + "Opacity", 1f, new ConfigDescription("Opacity of the " + key + " element (1 = fully opaque).", new AcceptableValueRange<float>(0.1f, 1f)));
                    // An attached element keeps its offset from the element it is attached to and
                    // moves with it. The ship controls start attached to the helm, the split center
                    // indicators to the crosshair; a saved value always wins.
                    GlueTo = Home("AttachedTo").Bind("Layout", key + "AttachedTo", key == "ShipHud" ? Helm : IsKid(key) ? CrossKey : "", "Key of the element this one is attached to (empty = free; " + Helm + " = the helm of the ship you steer, for the ship controls). An attached element keeps its offset and moves with it.");
                    GlueSide = Home("AttachSide").Bind("Layout", key + "AttachSide", Side.Free, "How this element sticks to the one it is attached to: Free keeps the offset, Right / Left / Below / Above put it against that side of the other element and follow its size changes.");
                    GlueAlign = Home("AttachAlign").Bind("Layout", key + "AttachAlign", Pin.Start, "Which end of that side it lines up with: Start (top or left), Center or End (bottom or right).");
                    GlueGap = Home("AttachGap").Bind("Layout", key + "AttachGap", 8f, new ConfigDescription("Gap in pixels (at 1080p) between this element and the one it is attached to, for a side other than Free.", new AcceptableValueRange<float>(0f, 64f)));
                    HideEmptyK = Home("HideEmpty").Bind("Layout", key + "HideEmpty", false, "Empty cells of this element fade out and the rest closes up (only for elements made of cells).");
                    // Defaults come from KidX and KidY, non-zero only for the split indicators;
                    // the range of ±4 is measured in GlueUnit units.
                    GlueX = Home("AttachX").Bind("Layout", key + "AttachX", KidX(key), new ConfigDescription("Horizontal offset from the element it is attached to, in screen heights times that element's size.", new AcceptableValueRange<float>(-4f, 4f)));
                    GlueY = Home("AttachY").Bind("Layout", key + "AttachY", KidY(key), new ConfigDescription("Vertical offset from the element it is attached to, in screen heights times that element's size.", new AcceptableValueRange<float>(-4f, 4f)));
                    Style = Home("Style").Bind("Layout", key + "Style", Look.Bar, "Look of the " + key + " element where it has variants: Bar or Ring.");
                    Anim = Home("Animation").Bind("Layout", key + "Animation", Fx.Fade, "How the " + key + " element hides and shows: Fade or Slide to the nearest edge of the screen.");
                    // 2 seconds for the stamina and eitr bars, 10 for the rest.
                    IdleSecs = Home("IdleSeconds").Bind("Layout", key + "IdleSeconds", key == "Stamina" || key == "Eitr" ? 2f : 10f, new ConfigDescription("Seconds without action before the " + key + " element hides (needs " + key + "IdleHide).", new AcceptableValueRange<float>(2f, 60f)));
                    // Bound last in the group; -1 is the default place, as for PosX.
                    PosY = Home("Y").Bind("Layout", key + "Y", -1f, new ConfigDescription("Vertical position of the " + key + " element as a fraction of the screen height, from the bottom (-1 = default place). Set it in the HUD editor.", new AcceptableValueRange<float>(-1f, 1f)));
                }
                // Size sits in the Sizes section of the real file directly, not through Home, and
                // every change bumps Version.
                if (sized) {
                    Size = cfg.Bind("Sizes", key, 1f, new ConfigDescription("Size of the " + key + " element (1 = design size).", new AcceptableValueRange<float>(0.5f, 2f)));
                    Size.SettingChanged += (_, __) => Version++;
                }
            }

            // This element's size, 1 where it has none of its own.
            public float Scale { get { return Size != null ? Size.Value : 1f; } }
            // It has a position: one of its own, or attached to an element that has one.
            public bool Placed { get { Vector2 _; return Resolve(out _); } }
            // Glued to another element (by its key): it keeps its offset from it and moves with it.
            public bool Glued
            {
                // Attached only when the key names an element in All. The Helm value names none,
                // so it does not count here; OnHelm covers it.
                get { return GlueTo != null && GlueTo.Value.Length > 0 && ByKey(GlueTo.Value) != null; }
            }
            // One of the split center indicators.
            public bool CenterKid { get { return IsKid(Key); } }
            // Pinned to the crosshair: attached to it at a Free offset.
            public bool OnCross { get { return CenterKid && GlueTo != null && GlueTo.Value == CrossKey && GlueSide.Value == Side.Free; } }
            /// <summary>
            /// Static, so the constructor can choose defaults from the raw key.
            /// </summary>
            public static bool IsKid(string key)
            {
                return key == "StealthIndicator" || key == "StaggerIndicator" || key == "PieceHealthIndicator";
            }
            // Default offsets of the split center indicators from the crosshair.
            static float KidX(string key)
            {
                // Only the piece health indicator has a horizontal offset by default.
                return key == "PieceHealthIndicator" ? -0.031481482f : 0f;
            }
            static float KidY(string key)
            {
                // Stealth and stagger default to different vertical offsets, and the piece health
                // indicator to none.
                return key == "StealthIndicator" ? -0.037037037f : key == "StaggerIndicator" ? -0.07037037f : 0f;
            }
            // The ship controls follow the helm: attached to it, or never placed.
            public bool OnHelm { get { return Key == "ShipHud" && GlueTo != null && (GlueTo.Value == Helm || (GlueTo.Value.Length == 0 && !Placed)); } }
            /// <summary>
            /// Public entry at depth 0, the only depth whose answer is cached for the frame.
            /// </summary>
            public bool Resolve(out Vector2 px) { return Resolve(out px, 0); }
            // Empty cells fade out: the global setting or the element's own.
            public bool HideEmpty { get { return Plugin.HudHideEmpty.Value || (HideEmptyK != null && HideEmptyK.Value); } }
            // Whether root is up the anchor chain from here.
            public bool Under(Elem root)
            {
                // Walks the GlueTo links from this element and returns true as soon as root is
                // reached. An empty link, a missing layout group or an unknown key ends the walk
                // with false. Example: Stealth glued to Crosshair gives Under(Crosshair) true
                // after one step.
                Elem e = this;
                // The bound of six links keeps a circular chain from looping forever.
                for (int i = 0; i < 6 && e != null && e.GlueTo != null; i++) {
                    if (e.GlueTo.Value.Length == 0) return false;
                    e = ByKey(e.GlueTo.Value);
                    if (e == root) return true;
                }
                return false;
            }
            /// <summary>
            /// Depth 0 answers from the per-frame cache; deeper calls from AnchorOf always
            /// recompute.
            /// </summary>
            bool Resolve(out Vector2 px, int depth)
            {
                // In the same frame the cached answer is returned, even if settings have changed
                // since.
                if (_resFrame == Time.frameCount && depth == 0) { px = _resPx; return _resOk; }
                bool ok = Compute(out px, depth);
                // Only depth-0 results are stored, so a parent computed inside a chain does not
                // fill its own cache.
                if (depth == 0) { _resFrame = Time.frameCount; _resOk = ok; _resPx = px; }
                return ok;
            }
            // One element against one side of another: its edge against that edge of the other
            // with the gap between them, lined up with the start, center or end of that side.
            bool Edge(Elem p, out Vector2 px)
            {
                // The out value must be set before any early return.
                px = default(Vector2);
                // Both frames and this element's reference point are needed; without them Compute
                // falls back to the element's own position.
                if (LiveFrame == null || LiveRef == null || p.LiveFrame == null) return false;
                Rect mine = LiveFrame(), his = p.LiveFrame();
                // A zero-width frame on either side makes the placement fail, with the same
                // fallback.
                if (mine.width <= 0f || his.width <= 0f) return false;
                // The gap is set at 1080p.
                float gap = GlueGap.Value * UnityEngine.Screen.height / 1080f;
                Pin al = GlueAlign.Value;
                Vector2 c = mine.center;
                switch (GlueSide.Value) {
                    case Side.Right: case Side.Left:
                        // Example: his spans x 100 to 400, the gap is 8 and mine is 60 wide. Right
                        // puts the center at 400 + 8 + 30 = 438, Left at 100 - 8 - 30 = 62.
                        c.x = GlueSide.Value == Side.Right
                            ? his.xMax + gap + mine.width * 0.5f
                            : his.xMin - gap - mine.width * 0.5f;
                        // Start lines up the top edges (yMax), End the bottom edges (yMin), and
                        // Center the centers; with his top at 250 and mine 40 high, Start gives
                        // 230.
                        c.y = al == Pin.Start ? his.yMax - mine.height * 0.5f
                            : al == Pin.End ? his.yMin + mine.height * 0.5f : his.center.y;
                        break;
                    case Side.Below: case Side.Above:
                        c.y = GlueSide.Value == Side.Below
                            ? his.yMin - gap - mine.height * 0.5f
                            : his.yMax + gap + mine.height * 0.5f;
                        // Start lines up the left edges and End the right edges.
                        c.x = al == Pin.Start ? his.xMin + mine.width * 0.5f
                            : al == Pin.End ? his.xMax - mine.width * 0.5f : his.center.x;
                        break;
                    // Free is handled by Compute with the stored offsets.
                    default: return false; // Free
                }
                // The placement works on the frame center, but the result is the reference point,
                // shifted by the center-to-reference offset the element has now.
                px = c - (mine.center - LiveRef());
                return true;
            }
            bool Compute(out Vector2 px, int depth)
            {
                px = default(Vector2);
                // Attachment wins over a saved position; depth below six stops long or circular
                // chains.
                if (GlueTo != null && GlueTo.Value.Length > 0 && depth < 6) {
                    Elem p = ByKey(GlueTo.Value);
                    // An element attached to itself is treated as free.
                    if (p != null && p != this) {
                        // A side placement that fails falls through to the element's own position,
                        // not to the Free offset.
                        if (GlueSide.Value != Side.Free) { if (Edge(p, out px)) return true; }
                        else {
                            Vector2 pp;
                            // Free: the parent's anchor plus the stored offset in GlueUnit units.
                            if (AnchorOf(p, depth, out pp)) {
                                px = pp + new Vector2(GlueX.Value, GlueY.Value) * GlueUnit(p);
                                return true;
                            }
                        }
                    }
                }
                // Without the layout group, or with the -1 default on either axis, the element is
                // unplaced.
                if (PosX == null || PosX.Value < 0f || PosY.Value < 0f) return false;
                // Fractions of the screen: 0.5 and 0.25 on a 1920 × 1080 screen give (960, 270).
                px = new Vector2(PosX.Value * UnityEngine.Screen.width, PosY.Value * UnityEngine.Screen.height);
                // Moves the reference point so the chosen edge lands on the saved point. With Grow
                // 2 and the frame's left edge 60 px left of the reference, GrowPoint - LiveRef is
                // (-60, 0), px moves 60 right, and the left edge sits on the saved point.
                if (Grow.Value >= 1 && LiveFrame != null && LiveRef != null) { // keep the chosen edge
                    Rect f = LiveFrame();
                    if (f.width > 0f) px -= GrowPoint(f) - LiveRef();
                }
                return true;
            }
            // The point the element stays at when its size changes (Grow option).
            public Vector2 GrowPoint(Rect f)
            {
                // A null Grow and the values 0 and 1 give the center; Compute only calls this for
                // 1 and up.
                switch (Grow == null ? 0 : Grow.Value) {
                    case 2: return new Vector2(f.xMin, f.center.y);
                    case 3: return new Vector2(f.xMax, f.center.y);
                    case 4: return new Vector2(f.center.x, f.yMin);
                    case 5: return new Vector2(f.center.x, f.yMax);
                    default: return f.center;
                }
            }

            /// <summary>
            /// These getters give design values for elements without the layout group.
            /// </summary>
            public float Text { get { return TextK != null ? TextK.Value : 1f; } }
            public float Alpha { get { return AlphaK != null ? AlphaK.Value : 1f; } }
            public float Rot { get { return Angle != null ? Angle.Value : 0f; } }
            public bool Vertical { get { return VerticalE != null && VerticalE.Value; } }
            public bool Reverse { get { return ReverseE != null && ReverseE.Value; } }
            public float Back { get { return BackK != null ? BackK.Value : 1f; } }
            // The element's own plate opacity, or -1 to follow the global panel transparency.
            public float Over { get { return Transp != null && Transp.Value >= 0f ? Transp.Value : -1f; } }
            /// <summary>
            /// False for the minimap, the crosshair, the card, the enemy bars, non-HUD elements and
            /// elements without a layout group.
            /// </summary>
            public bool HasTextSize { get { return Key != "Minimap" && Key != CrossKey && Key != "WorldInfo" && Key != "EnemyBars" && Hud && TextK != null; } }
            // Whether this element carries a size of its own.
            public bool OwnSize { get { return Size != null && Size.Value != 1f; } }
            // Its scale on top of the given one: an own size replaces the global size
            public float Eff(float hud = 1f) { return hud * Scale / (OwnSize ? Global : 1f); }
            // The element's own colors: empty or unparsable = the mod's design colors.
            public bool TryTint(out Color c)
            {
                // Parses only when the string changes and otherwise reuses the last result and
                // color; an empty or unparsable string gives false.
                string s = TintS == null ? "" : TintS.Value;
                if (s != _tintStr) { _tintStr = s; _tintOk = s.Length > 0 && ColorUtility.TryParseHtmlString(s, out _tintCol); }
                c = _tintCol; return _tintOk;
            }
            /// <summary>
            /// Same caching as TryTint, with its own fields.
            /// </summary>
            public bool TryAccent(out Color c)
            {
                string s = AccentS == null ? "" : AccentS.Value;
                if (s != _accStr) { _accStr = s; _accOk = s.Length > 0 && ColorUtility.TryParseHtmlString(s, out _accCol); }
                c = _accCol; return _accOk;
            }
            // An element that needs another mod: whether it is there, the mods it needs, and
            // which of them are loaded now.
            public Func<bool> Avail;
            /// <summary>
            /// Names of the needed mods; null for elements that need none.
            /// </summary>
            public string NeedMod;
            public Func<string> ModNow;
            /// <summary>
            /// No Avail delegate means always available.
            /// </summary>
            public bool Available { get { return Avail == null || Avail(); } }
            public bool Hideable { get { return Hide != null; } }
            /// <summary>
            /// Always false for an element without a hide switch.
            /// </summary>
            public bool Hidden { get { return Hide != null && Hide.Value; } }
            // The TalmeVik interface is on, this element is chosen, and the vanilla screen is
            // not borrowed by another mod's screen (in which case the other mod owns it).
            public bool Active { get { return Plugin.Active && On.Value && (!Screen || !LanlaNia.Mods.Foreign.Inventory); } }
            /// <summary>
            /// Set by Bind on the five inventory and chest panels, false elsewhere.
            /// </summary>
            public bool Screen; // belongs to an inventory/chest screen (yields to an inventory mod)
        }
    }
}
