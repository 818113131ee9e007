/*
 * Builds and runs a replacement HUD on top of the game's own Hud root. Build creates a scaled root
 * node, two full-screen fade groups, and one El record per preference element, each with its view
 * and ElemRig, and then calls Apply. Apply matches each El to its preferences (on or off, visible,
 * scale) and uses each element's callback to switch the matching vanilla piece. It records
 * P.Version, so Tick reruns Apply only after preferences change. Tick runs every frame: it fades
 * the HUD for the map, a user hide or open windows, then ticks each enabled view in a fixed order,
 * feeding heights and widths measured by earlier views into later ones so stacked elements stay
 * clear of each other. Destroy resets the static state so Build can run again.
 */
using System;
using System.Collections.Generic;
using Patch = LanlaNia.Patches;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using LanlaNia.Core;
using LanlaNia.Components;
using LanlaNia.Theme;
using LanlaNia.Mods;
using LanlaNia.Inv;
using LanlaNia.Map;
using static LanlaNia.Core.Palette;
using Fonts = LanlaNia.Theme.Fonts;
using P = LanlaNia.Core.Prefs;
using Skin = LanlaNia.Theme.Skin;

namespace LanlaNia.Hud
{
    public static class HudRoot
    {
        public const float Base = 1.20f;
        /// <summary>
        /// Inset in reference units, used for the left status column's reference frame and for the
        /// hints frame's distance from the bottom-right corner.
        /// </summary>
        public const float Margin = 32f;

        /// <summary>
        /// Created by BuildInternal. It is null before the first build and after Destroy, so
        /// members that read it without checking _built have to handle null.
        /// </summary>
        public static RectTransform Root;

        /// <summary>
        /// Ticked every frame against the minimap's live frame. Its Alpha multiplies the minimap
        /// fade, so an open window over the minimap dims only the minimap.
        /// </summary>
        static readonly TabCover MapCover = new TabCover();
        /// <summary>
        /// Filled again by TabScan on every Tick, with the screen rects of open windows. Only the
        /// first _tabN entries are valid, and older entries past _tabN are ignored.
        /// </summary>
        static readonly Rect[] TabRects = new Rect[5];
        public static bool InventoryOpen;
        /// <summary>
        /// Eases between 1 and 0 in Tick. Its square becomes the alpha of the cover groups on the
        /// vitals and stamina family of layers.
        /// </summary>
        static float _cover = 1f;
        /// <summary>
        /// True while any of the three windows is open. CoverTarget returns 0 at once when this is
        /// false.
        /// </summary>
        public static bool TabOn => InventoryOpen || StoreView.Open || BarberView.Open;
        static int _tabN;
        /// <summary>
        /// When set, the whole HUD fades out rather than only the parts under a window. CoverTarget
        /// then reports full cover without testing rects.
        /// </summary>
        static bool _tabAll;

        // Fully covered by any open window's frame or its right panel, so the HUD behind it
        // goes un-drawn. 6 px of slack keeps a shared edge from leaking HUD through;
        // 0 when nothing is open.
        public static float CoverTarget(Rect f)
        {
            if (!TabOn) { return 0f; }
            if (_tabAll) { return 1f; }
            // A rect with no area is never counted as covered, even when it sits inside a window.
            if (f.width <= 0f || f.height <= 0f) { return 0f; }
            for (int i = 0; i < _tabN; i++)
            {
                const float slack = 6f;
                Rect c = TabRects[i];
                // Any overlap counts, with each window rect widened by slack on every side. For
                // example, f spanning x 100 to 200 against a window at x 204 to 300 gives 100 <
                // 306 and 200 > 198, so the 4 px gap is still treated as covered, provided the y
                // ranges pass as well.
                if (f.xMin < c.xMax + slack && f.xMax > c.xMin - slack && f.yMin < c.yMax + slack && f.yMax > c.yMin - slack)
                {
                    return 1f;
                }
            }
            return 0f;
        }

        /// <summary>
        /// Tick calls this before it reads _tabAll. It resets _tabN to 0 first, so windows closed
        /// since the last frame drop out.
        /// </summary>
        static void TabScan()
        {
            _tabN = 0;
            // && binds tighter than ||, so an open store alone hides everything. The inventory
            // hides everything only when TabHideHud or the editor's tab mode is also set.
            _tabAll = StoreView.Open || InventoryOpen && (Plugin.TabHideHud.Value || HudEditor.TabMode);
            // Barber frames are collected only when everything is not already hidden. The second
            // frame is added only when it has a positive width and there is room left in the
            // array.
            if (BarberView.Open && !_tabAll)
            {
                TabRects[_tabN++] = BarberView.ScreenFrame();
                Rect pap = BarberView.ValkyrFrame();
                if (pap.width > 0f && _tabN < TabRects.Length) { TabRects[_tabN++] = pap; }
            }
            // Inventory rects matter only when the inventory is open and the HUD is not already
            // fully hidden.
            if (!InventoryOpen || _tabAll) { return; }
            Inv.InventoryView inv = Patch.InventoryGuiPatches.View;
            if (inv != null && !inv.Closed) { TabRects[_tabN++] = inv.ScreenFrame(); }
            // Adds each of the three right-side panels that is currently shown. The loop stops
            // early once all five slots are full.
            for (int i = 0; i < 3 && _tabN < TabRects.Length; i++)
            {
                int side = i == 0 ? 0 : i == 1 ? 1 : 2;
                if (Inv.InventoryView.RightShown(side)) { TabRects[_tabN++] = Inv.InventoryView.RightUnions[side]; }
            }
        }

        // Base brings the HUD up to its own calibrated size, Prefs.Global multiplies that
        // by the player's setting.
        public static float Scale => Base * Prefs.Global;

        // Where the hotbar ends on the left column, for everything that packs under it.
        // False until built or while the hotbar is off.
        public static bool LeftColumnEnd(out RectTransform layer, out float y)
        {
            // The out values are cleared first, so callers get null and 0 on every false return.
            layer = null;
            y = 0f;
            if (!_built || !_elHotbar.On) { return false; }
            layer = _elHotbar.Layer; y = _hotbar.Bottom;
            // Unity's bool conversion makes this false when the layer object has been destroyed,
            // even though the reference is not null.
            return (bool)layer;
        }

        /// <summary>
        /// The Rig accessors expose each element's ElemRig to other code. Each holds null before
        /// Build, and Destroy sets each back to null.
        /// </summary>
        public static ElemRig RigHotbar => _rigHotbar;
        public static ElemRig RigHbFood => _rigHbFood;
        public static ElemRig RigHbActions => _rigHbAct;
        public static ElemRig RigHbQuiver => _rigHbQuiver;
        public static ElemRig RigCrosshair => _rigCross;
        public static ElemRig RigHover => _rigHover;
        public static ElemRig RigHints => _rigHints;
        public static ElemRig RigBuild => _rigBuild;
        public static ElemRig RigCenter => _rigCenter;
        public static ElemRig RigDebug => _rigDebug;
        public static ElemRig RigWeight => _rigWeight;
        public static ElemRig RigStealth => _rigStealth;
        public static ElemRig RigStagger => _rigStagger;
        public static ElemRig RigPiece => _rigPiece;
        public static ElemRig RigShip => _rigShip;
        public static ElemRig RigWind => _rigWind;
        /// <summary>
        /// Unlike the rig accessors, this checks _built, so it returns null after Destroy even
        /// though _ship itself is not cleared.
        /// </summary>
        public static ShipView Ship => _built ? _ship : null;
        public static ElemRig RigCompass => _rigCompass;
        public static ElemRig RigBosses => _rigBoss;
        /// <summary>
        /// Which column's rig is returned follows the live StatusRight setting, so callers should
        /// not cache the result across a setting change.
        /// </summary>
        public static ElemRig RigStatus => Plugin.StatusRight.Value ? _rigStatusR : _rigStatusL;
        public static ElemRig RigVitals => _rigVitals;
        public static ElemRig RigFood => _rigFood;
        public static ElemRig RigPower => _rigPower;
        public static ElemRig RigAbilities => _rigAbil;
        /// <summary>
        /// Returns a new array and leaves the input untouched. For example, three ability columns
        /// plus the insight column give a four-entry array with the insight column at index 3.
        /// </summary>
        static RectTransform[] MergeFrames(RectTransform[] many, RectTransform one)
        {
            var both = new RectTransform[many.Length + 1];
            many.CopyTo(both, 0);
            both[many.Length] = one;
            return both;
        }
        public static ElemRig RigStamina => _rigStamina;
        public static ElemRig RigEitr => _rigEitr;
        public static ElemRig RigAdrenaline => _rigAdr;
        public static ElemRig RigAction => _rigAction;
        public static ElemRig RigMessages => _rigMsg;
        public static EventView Event => _event;

        /// <summary>
        /// The Flash and Upgrade forwarders do nothing before Build, so game hooks can call them at
        /// any time.
        /// </summary>
        public static void FlashStamina() { if (_built) { _stamina.FlashStamina(); } }
        public static void FlashEitr() { if (_built) { _stamina.FlashEitr(); } }
        public static void UpgradeStamina() { if (_built) { _stamina.UpgradeStamina(); } }
        public static void UpgradeEitr() { if (_built) { _stamina.UpgradeEitr(); } }
        public static void FlashAdrenaline() { if (_built) { _stamina.FlashAdrenaline(); } }
        public static void FlashHealth() { if (_built) { _vitals.FlashHealth(); } }
        public static void FlashStagger() { if (_built) { _center.FlashStagger(); } }

        /// <summary>
        /// Set true only at the very end of BuildInternal, so a build that throws leaves it false
        /// and every guarded member stays inert.
        /// </summary>
        static bool _built;
        public static bool Built => _built;
        /// <summary>
        /// Squared for an ease-in. For example, _fade at 0.5 reads as 0.25.
        /// </summary>
        public static float Fade => _fade * _fade;
        /// <summary>
        /// -1 matches neither 0 nor 1, so the first Tick always writes the root group's alpha and
        /// raycast flags.
        /// </summary>
        static int _mapState = -1;
        public static bool MapCovers => _mapState == 1;
        static CanvasGroup _fadeGroup, _coverVitals, _coverStamina, _coverEitr,
            _coverAdr, _coverFood, _coverPower, _coverAbil, _rootGroup;
        static CanvasGroup _mapGroup; static RectTransform _mapFade;
        /// <summary>
        /// Null unless the HUD is built, the minimap element is on and its view exists.
        /// </summary>
        public static RectTransform MinimapRect =>
            _built && _elMinimap != null && _elMinimap.On && _minimap != null ? _minimap.Map : null;
        static float _fade = 1f;

        /// <summary>
        /// Places the ship view and then ticks the compass. The compass time is recorded in both
        /// slot 19 and slot 0 from the same start stamp.
        /// </summary>
        public static void PlaceShip()
        {
            if (!_built || !Plugin.Active) { return; }
            if (_ship != null) { _ship.Place(); }
            Player lp = Player.m_localPlayer;
            // The compass needs a live local player, and it is skipped while its element is off.
            if (!(bool)lp || !_elCompass.On) { return; }
            long t = Perf.Begin();
            _compass.Tick(lp);
            Perf.End(19, t);
            Perf.End(0, t);
        }

        public static bool StaminaOn => _built && _elStamina.On;
        /// <summary>
        /// Not guarded by _built, so callers should check StaminaOn first.
        /// </summary>
        public static Vector3 StaminaTop => _stamina.TopWorld();

        /// <summary>
        /// Half of Root's height in reference units. It falls back to 540 while Root is absent.
        /// </summary>
        public static float HalfH => Root ? Root.sizeDelta.y * 0.5f : 540f;
        /// <summary>
        /// Screen space kept for build info: 164 reference units times the element size and Scale.
        /// For example, size 1 with Scale 1.2 gives 196.8, and the value is 0 while build info is
        /// off or before build.
        /// </summary>
        public static float BuildReserve => _built && _elBuild.On ? 164f * _elBuild.Size * Scale : 0f;

        static Image _dim;
        /// <summary>
        /// -1 never equals a real alpha, so the first SetDim call always gets past the
        /// unchanged-value check.
        /// </summary>
        static float _dimA = -1f;
        static HotbarView _hotbar;
        static StatusEffectsView _status, _states;
        static TasksView _tasks;
        static MinimapView _minimap;
        static InfoView _info;
        static VitalsView _vitals;
        static StaminaView _stamina;
        static XpView _xp;
        static CrosshairView _crosshair;
        static KeyHintsView _hints;
        static BuildInfoView _build;
        static CenterView _center;
        static EnemyHudView _enemies;
        static BossBarView _bosses;
        static SaveMark _save;

        // A few seconds into the world, once nothing is open, the heavier views are prewarmed.
        static float _warmAt = -1f;
        /// <summary>
        /// Set once the prewarm has run. It stays set until Destroy clears it for the next build.
        /// </summary>
        static bool _warmDone;
        static HoverView _hover;
        static TargetHpView _targetHp;
        static BuilderView _builder;
        static BuildMenuView _buildMenu;
        static DebugView _debug;
        static WeightView _weight;
        static ElemRig _rigWeight, _rigStealth, _rigStagger, _rigPiece;
        static TextEdge _edge;

        /// <summary>
        /// Runtime state for one preference element: its layers, the callback that switches its
        /// vanilla counterpart, and cached state that lets Apply act only on changes.
        /// </summary>
        sealed class El
        {
            public P.Elem P;
            public RectTransform Layer, Layer2;
            /// <summary>
            /// Receives the new On value whenever the wanted state changes.
            /// </summary>
            public System.Action<bool> Apply;
            public bool On;
            /// <summary>
            /// A parent preference that must also be on. For example, the hotbar food, actions and
            /// quiver parts switch off with the hotbar.
            /// </summary>
            public P.Elem Needs;
            public float Eff = -1f;
            /// <summary>
            /// State caches the wanted flag and Vis caches whether the layer is shown. Both start
            /// at -1, so the first Apply always writes them.
            /// </summary>
            public int State = -1, Vis = -1;
            /// <summary>
            /// Starts at -1 so the first Apply always sets the layer scale.
            /// </summary>
            public float Size = -1f;
        }
        /// <summary>
        /// Indexed by the slot number given to Make. BuildInternal fills all 32 slots, and Apply
        /// and Bounds skip any slot that is still null.
        /// </summary>
        static readonly El[] _els = new El[32];
        static El _elHotbar, _elStatus, _elMinimap, _elVitals, _elStamina, _elCross, _elHover,
            _elHints, _elMsg, _elBuild, _elCenter, _elEnemies, _elBosses, _elBuildMenu, _elDebug, _elWeight,
            _elStealth, _elStagger, _elPiece, _elShip, _elWind, _elCompass, _elInfo,
            _elEitr, _elAdr, _elAction, _elFood, _elPower, _elAbil,
            _elHbFood, _elHbAct, _elHbQuiver;
        static ElemRig _rigHbFood, _rigHbAct, _rigHbQuiver;
        /// <summary>
        /// Starts true, so the first Apply switches Root only when the plugin is inactive. Destroy
        /// sets it to false, so after a rebuild Apply switches Root on again.
        /// </summary>
        static bool _active = true;
        static ElemRig _rigHotbar, _rigCross, _rigHover, _rigHints, _rigBuild, _rigCenter, _rigDebug,
            _rigShip, _rigWind, _rigCompass, _rigBoss, _rigFood, _rigPower, _rigAbil,
            _rigStatusL, _rigStatusR, _rigVitals, _rigStamina, _rigEitr, _rigAdr, _rigAction, _rigMsg;
        static CompassView _compass;
        static EventView _event;
        static AnnounceView _announce;
        static ShipView _ship;
        public static MessageView Messages;
        static PickupFeed _feed;

        /// <summary>
        /// -1 forces Tick to run Apply whenever it differs from P.Version.
        /// </summary>
        static int _version = -1;
        /// <summary>
        /// -1 never equals 0 or 1, so the first centre tick after a build always places the centre
        /// parts.
        /// </summary>
        static int _centerSplit = -1;

        // Lifts the build info above the rest of the canvas while on; its own canvas is
        // only added the first time it is needed.
        static Canvas _buildCanvas;
        /// <summary>
        /// Makes BuildFailed warn only once per build. Destroy clears it.
        /// </summary>
        static bool _buildWarned;
        public static void BuildOnTop(bool on)
        {
            // Does nothing before build or while the build layer is missing.
            if (!_built || !_elBuild.Layer) { return; }
            if (!_buildCanvas)
            {
                // A request to turn it off does not create the canvas.
                if (!on) { return; }
                _buildCanvas = _elBuild.Layer.gameObject.AddComponent<Canvas>();
            }
            // Skips the write when the canvas is already in the requested state.
            if (_buildCanvas.overrideSorting == on) { return; }
            _buildCanvas.overrideSorting = on;
            // One above the root canvas's order, so the build info draws over everything else on
            // that canvas while this is on.
            if (on) { _buildCanvas.sortingOrder = _buildCanvas.rootCanvas.sortingOrder + 1; }
        }

        public static void Build(global::Hud hud)
        {
            // Build is idempotent while built. Destroy must run before the HUD can be built again.
            if (_built) { return; }
            try { BuildInternal(hud); }
            catch (Exception e)
            {
                Plugin.Log.LogError("HUD build failed: " + e);
                // Root is switched off so a partly built HUD is not drawn. _built stays false, so
                // Tick, Apply and the forwarders all stay inert.
                if (Root) { Root.gameObject.SetActive(false); }
            }
        }

        // Binds a Prefs.Elem to its runtime layer. parent==null makes an element with no
        // layer of its own. parent2 gives it a second layer at its own anchor, which is
        // how Status styles its two columns independently.
        static El Make(int i, P.Elem p, Transform parent, float ax, float ay, System.Action<bool> apply,
                       Transform parent2 = null, float ax2 = 0f, float ay2 = 0f)
        {
            // A null parent leaves Layer null. Apply, Bounds and BuildOnTop all check the layer
            // before they touch it.
            var e = new El
            {
                P = p,
                Layer = parent != null ? Ui.Layer(parent, p.Key, ax, ay) : null,
                Apply = apply
            };
            // The second layer is named after the key with "2" appended, so both layers can live
            // under the same parent.
            if (parent2 != null) { e.Layer2 = Ui.Layer(parent2, p.Key + "2", ax2, ay2); }
            // Overwrites whatever was in slot i, so each index must be used by exactly one
            // element.
            _els[i] = e;
            return e;
        }

        /// <summary>
        /// Creation order matters. Each view gets its layers from Make, and rigs wrap views that
        /// must already exist. The apply lambdas read static fields, so they can be made before the
        /// view they call; Apply at the end is the first thing to invoke them.
        /// </summary>
        static void BuildInternal(global::Hud hud)
        {
            _hud = hud;
            _edge = new TextEdge();
            // The vanilla root object's transform is the parent for Root, the dim layer and the
            // build menu.
            _hudroot = (RectTransform)hud.m_rootObject.transform;

            Canvas cv = _hudroot.GetComponentInParent<Canvas>();
            // Skin takes the canvas's reference pixels per unit when a canvas is found.
            if (cv) { Skin.Ppu = cv.referencePixelsPerUnit; }

            // Fonts are loaded from the font of the vanilla health text.
            Fonts.Load(hud.m_healthText.font);
            TextStyles.Init();
            // Before SweepAll, so their tileable slot backs are known at the first swap.
            ModHub.Probe();
            // Runs after ModHub.Probe, as the comment above requires.
            JotunnSkin.SweepAll();
            Skin.Prewarm();
            // Prewarms slot visuals at the two sizes passed in.
            Slot.Prewarm(56);
            Slot.Prewarm(64);
            Root = Ui.Node(_hudroot, "LanlaNia_Hud");
            // Centred on the vanilla root with zero offset. SyncSize below then gives Root its
            // size and scale.
            Root.pivot = Root.anchorMin = Root.anchorMax = new Vector2(0.5f, 0.5f);
            Root.anchoredPosition = Vector2.zero;
            _rootGroup = Root.gameObject.AddComponent<CanvasGroup>();

            // Drawn right after the vanilla minimap.
            Transform miniMap = _hudroot.Find("MiniMap");
            if (miniMap) { Root.SetSiblingIndex(miniMap.GetSiblingIndex() + 1); }

            HotkeyBar vanilla = hud.GetComponentInChildren<HotkeyBar>(true);
            // Cached so the hotbar element's callback can hide the vanilla bar while the
            // replacement is on and restore it when it is off.
            _vanillaHotbar = vanilla ? vanilla.gameObject : null;

            // Clearing both cached values makes SyncSize see a change and write Root's size and
            // scale on this first call.
            _lastSize = Vector2.zero;
            _lastScale = 0f;
            SyncSize();

            // Two screen-spanning fade groups under the root.
            RectTransform fullFade = Ui.Stretch(Root, "menuFade");
            // Tick drives _fadeGroup and _mapGroup with the same squared fade. Only mapFade is
            // also deactivated at zero and tied to the minimap fade.
            _fadeGroup = fullFade.gameObject.AddComponent<CanvasGroup>();
            _mapFade = Ui.Stretch(Root, "mapFade");
            _mapGroup = _mapFade.gameObject.AddComponent<CanvasGroup>();

            // Hotbar slot 0. Its callback shows the vanilla hotbar exactly when this element is
            // off.
            _elHotbar = Make(0, P.Hotbar, fullFade, 0f, 1f,
                on => { if (_vanillaHotbar) { _vanillaHotbar.SetActive(!on); } });
            _elHbFood = Make(22, P.HotFood, fullFade, 0f, 1f, _ => { });
            _elHbAct = Make(23, P.HotActions, fullFade, 0f, 1f, _ => { });
            _elHbQuiver = Make(24, P.HotQuiver, fullFade, 0f, 1f, _ => { });
            // These three parts need the hotbar preference on as well as their own.
            _elHbFood.Needs = _elHbAct.Needs = _elHbQuiver.Needs = P.Hotbar;
            _hotbar = new HotbarView(_elHotbar.Layer, _elHbFood.Layer, _elHbAct.Layer, _elHbQuiver.Layer);
            _rigHotbar = new ElemRig(P.Hotbar, _elHotbar.Layer, _hotbar.RefSlots, _hotbar.FrameSlots);
            _rigHbFood = new ElemRig(P.HotFood, _elHbFood.Layer, _hotbar.RefFood, _hotbar.FrameFood);
            _rigHbAct = new ElemRig(P.HotActions, _elHbAct.Layer, _hotbar.RefActions, _hotbar.FrameActions);
            _rigHbQuiver = new ElemRig(P.HotQuiver, _elHbQuiver.Layer, _hotbar.RefQuiver, _hotbar.FrameQuiver);

            // Two layers, one per column; RigStatus picks the one StatusRight asks for.
            _elStatus = Make(1, P.Status, fullFade, 0f, 1f,
                on => hud.m_statusEffectListRoot.gameObject.SetActive(!on),
                _mapFade, 1f, 1f);
            _rigStatusL = new ElemRig(P.Status, _elStatus.Layer,
                Ui.TL(_elStatus.Layer, "ref", Margin, 96f, 220f, 40f));
            _rigStatusR = new ElemRig(P.Status, _elStatus.Layer2,
                Ui.TR(_elStatus.Layer2, "ref", 42f, 96f, 220f, 40f));
            // Both views draw into both columns and differ only in the bool passed here. _states
            // is ticked first in Tick, because _status uses its extent.
            _states = new StatusEffectsView(_rigStatusL.Inner, _rigStatusR.Inner, true);
            _status = new StatusEffectsView(_rigStatusL.Inner, _rigStatusR.Inner, false);
            // Each column's rig gets both views' boxes as frames.
            _rigStatusL.SetFrames(_states.Box, _status.Box);
            _rigStatusR.SetFrames(_states.Box, _status.Box);

            // The minimap and info elements sit on mapFade, anchored top right.
            _elMinimap = Make(2, P.Minimap, _mapFade, 1f, 1f, on => _minimap.Apply(on));
            _minimap = new MinimapView(_elMinimap.Layer);
            _elInfo = Make(16, P.Info, _mapFade, 1f, 1f, _ => { });
            _info = new InfoView(_elInfo.Layer);
            // The tasks view gets the hotbar rig's inner node and the minimap layer as its two
            // homes.
            _tasks = new TasksView(_rigHotbar.Inner, _elMinimap.Layer);
            // When on, the callback hides the vanilla health panel and also hides the vanilla gp
            // root.
            _elVitals = Make(3, P.Vitals, Root, 0f, 0f, on =>
            {
                hud.m_healthPanel.gameObject.SetActive(!on);
                if (on) { hud.m_gpRoot.gameObject.SetActive(false); }
            });
            _elFood = Make(19, P.Food, Root, 0f, 0f, _ => { });
            _elPower = Make(20, P.Power, Root, 0f, 0f, _ => { });
            _elAbil = Make(21, P.Abilities, Root, 0f, 0f, _ => { });
            // Food, power and abilities need the vitals preference on as well as their own.
            _elFood.Needs = _elPower.Needs = _elAbil.Needs = P.Vitals;
            _vitals = new VitalsView(_elVitals.Layer, _elFood.Layer, _elPower.Layer, _elAbil.Layer, Root);
            _elStamina = Make(4, P.Stamina, Root, 0.5f, 0f,
                on => hud.m_staminaBar2Root.gameObject.SetActive(!on));
            _elEitr = Make(17, P.Eitr, Root, 0.5f, 0f,
                on => hud.m_eitrBarRoot.gameObject.SetActive(!on));
            _elAdr = Make(18, P.Adrenaline, Root, 0.5f, 0f,
                on => { if (hud.m_adrenalineBarRoot) { hud.m_adrenalineBarRoot.gameObject.SetActive(!on); } });
            _elAction = Make(26, P.ActionBar, Root, 0.5f, 0f, _ => { });

            _stamina = new StaminaView(_elStamina.Layer, _elEitr.Layer, _elAdr.Layer, _elAction.Layer, hud);
            _xp = new XpView(_elStamina.Layer);
            // Cover groups on the vitals and stamina family of layers. Tick sets all of them to
            // the same squared _cover alpha.
            _coverVitals = Ui.Group(_elVitals.Layer);
            _coverStamina = Ui.Group(_elStamina.Layer);
            _coverEitr = Ui.Group(_elEitr.Layer);
            _coverAdr = Ui.Group(_elAdr.Layer);
            _coverFood = Ui.Group(_elFood.Layer);
            _coverPower = Ui.Group(_elPower.Layer);
            _coverAbil = Ui.Group(_elAbil.Layer);
            _rigVitals = new ElemRig(P.Vitals, _elVitals.Layer, _vitals.Anchor, _vitals.HealthBar, _vitals.HealthBadge, _vitals.HealthRing);
            _rigFood = new ElemRig(P.Food, _elFood.Layer, _vitals.AnchorFood, _vitals.FoodCol);
            _rigPower = new ElemRig(P.Power, _elPower.Layer, _vitals.AnchorPower, _vitals.PowerCols);
            // The abilities rig frames the ability columns plus the insight column, joined into
            // one array by MergeFrames.
            _rigAbil = new ElemRig(P.Abilities, _elAbil.Layer, _vitals.AnchorAbilities, MergeFrames(_vitals.AbilityCols, _vitals.InsightCol));
            _rigStamina = new ElemRig(P.Stamina, _elStamina.Layer, _stamina.RefStamina, _stamina.RowStamina);
            _rigEitr = new ElemRig(P.Eitr, _elEitr.Layer, _stamina.RefEitr, _stamina.RowEitr);
            _rigAdr = new ElemRig(P.Adrenaline, _elAdr.Layer, _stamina.RefAdrenaline, _stamina.RowAdrenaline);
            _rigAction = new ElemRig(P.ActionBar, _elAction.Layer, _stamina.RefAction, _stamina.RowAction);

            _elCross = Make(5, P.Crosshair, _mapFade, 0.5f, 0.5f, on => _crosshair.Apply(on));
            _crosshair = new CrosshairView(hud);
            _targetHp = new TargetHpView(_elCross.Layer);
            _builder = new BuilderView(_elCross.Layer);
            // 24 by 24 reference frame at the centre of the crosshair layer.
            _rigCross = new ElemRig(P.Crosshair, _elCross.Layer, Ui.Center(_elCross.Layer, "ref", 0f, 0f, 24f, 24f)) { Auto = true };

            _elHover = Make(25, P.Hover, _mapFade, 0.5f, 0.5f, on =>
            {
                // The vanilla hover name is switched only while the crosshair element is on and
                // the vanilla field exists.
                if (_elCross.On && _hud && _hud.m_hoverName) { _hud.m_hoverName.enabled = !on; }
            });
            // Hover needs the crosshair preference on as well as its own.
            _elHover.Needs = P.Crosshair;
            _hover = new HoverView(_elHover.Layer, hud);
            _rigHover = new ElemRig(P.Hover, _elHover.Layer, Ui.Center(_elHover.Layer, "ref", 0f, 0f, 24f, 24f)) { Auto = true };

            _elHints = Make(6, P.Hints, fullFade, 1f, 0f, on => _hints.Apply(on));
            _hints = new KeyHintsView(_elHints.Layer);
            _rigHints = new ElemRig(P.Hints, _elHints.Layer,
                Ui.BR(_elHints.Layer, "ref", Margin, Margin, 220f, 36f)) { Auto = true };

            // Two layers on fullFade, one anchored top left and one top centre, both handed to
            // MessageView.
            _elMsg = Make(7, P.Messages, fullFade, 0f, 1f, on => Messages.Apply(on),
                fullFade, 0.5f, 1f);
            Messages = new MessageView(_elMsg.Layer, _elMsg.Layer2);
            // The pickup feed is parented to fullFade directly, with no El of its own.
            _feed = new PickupFeed(fullFade);
            _rigMsg = new ElemRig(P.Messages, _elMsg.Layer, Messages.Anchor);

            // Build info is anchored bottom centre. Its 440 by 124 reference frame sits 40 units
            // up.
            _elBuild = Make(8, P.Build, fullFade, 0.5f, 0f, on => _build.Apply(on));
            _build = new BuildInfoView(_elBuild.Layer, hud);
            _rigBuild = new ElemRig(P.Build, _elBuild.Layer,
                Ui.BC(_elBuild.Layer, "ref", 0f, 40f, 440f, 124f)) { Auto = true };

            _elCenter = Make(9, P.Center, Root, 0.5f, 0.5f, on => _center.Apply(on));
            _center = new CenterView(_elCenter.Layer, hud);
            _rigCenter = new ElemRig(P.Center, _elCenter.Layer,
                Ui.Center(_elCenter.Layer, "ref", 0f, -40f, 64f, 34f)) { Auto = true };

            // Stealth, stagger and piece health have their own layers at the screen centre, and
            // each needs the centre preference.
            _elStealth = Make(29, P.Stealth, Root, 0.5f, 0.5f, _ => { });
            _elStagger = Make(30, P.Stagger, Root, 0.5f, 0.5f, _ => { });
            _elPiece = Make(31, P.PieceHp, Root, 0.5f, 0.5f, _ => { });
            _elStealth.Needs = _elStagger.Needs = _elPiece.Needs = P.Center;
            _rigStealth = new ElemRig(P.Stealth, _elStealth.Layer,
                Ui.Center(_elStealth.Layer, "ref", 0f, -40f, 64f, 34f), _center.StealthRt);
            _rigStagger = new ElemRig(P.Stagger, _elStagger.Layer,
                Ui.Center(_elStagger.Layer, "ref", 0f, -76f, 124f, 16f), _center.StaggerRt);
            _rigPiece = new ElemRig(P.PieceHp, _elPiece.Layer,
                Ui.Center(_elPiece.Layer, "ref", -34f, 0f, 8f, 44f), _center.PieceRt);
            // Forces the next centre tick to call Place, so the centre parts are reparented for
            // the current split setting.
            _centerSplit = -1;
            _elEnemies = Make(10, P.Enemies, Root, 0.5f, 0.5f, on => _enemies.Apply(on));
            _enemies = new EnemyHudView();

            // A null parent gives build menu no layer, so Apply only calls its callback and Bounds
            // never reports it.
            _elBuildMenu = Make(11, P.BuildMenu, null, 0f, 0f, on => _buildMenu.Apply(on));
            _buildMenu = new BuildMenuView(hud, _hudroot);

            _elDebug = Make(12, P.Debug, fullFade, 0.5f, 1f, _ => { });
            _debug = new DebugView(_elDebug.Layer);
            _rigDebug = new ElemRig(P.Debug, _elDebug.Layer,
                Ui.TC(_elDebug.Layer, "ref", 0f, 28f, 160f, 28f)) { Auto = true };

            _elWeight = Make(28, P.Weight, fullFade, 0f, 0.5f, _ => { });
            _weight = new WeightView(_elWeight.Layer);
            // The weight view's root is both the reference node and the frame.
            _rigWeight = new ElemRig(P.Weight, _elWeight.Layer, _weight.Root, _weight.Root);

            // Ship controls and wind share one ShipView. Each element's callback switches its own
            // half.
            _elShip = Make(13, P.Ship, _mapFade, 1f, 1f, on => _ship.ApplyCtrl(on));
            _elWind = Make(27, P.Wind, _mapFade, 1f, 1f, on => _ship.ApplyWind(on));
            _ship = new ShipView(_elShip.Layer, _elWind.Layer, hud);
            _rigShip = new ElemRig(P.Ship, _elShip.Layer, _ship.Ctrl, _ship.Ctrl);
            _rigWind = new ElemRig(P.Wind, _elWind.Layer, _ship.Wind, _ship.Wind);

            // The compass element's callback switches the event view. The compass, event and
            // announce views all share its layer.
            _elCompass = Make(14, P.Compass, fullFade, 0.5f, 1f, on => _event.Apply(on));
            _compass = new CompassView(_elCompass.Layer);
            _event = new EventView(_elCompass.Layer, hud);
            _announce = new AnnounceView(_elCompass.Layer, Root);
            _rigCompass = new ElemRig(P.Compass, _elCompass.Layer,
                Ui.TC(_elCompass.Layer, "ref", 0f, 28f, 460f, 44f)) { Auto = true };

            _elBosses = Make(15, P.Bosses, fullFade, 0.5f, 1f, on => _bosses.Apply(on));
            _bosses = new BossBarView(_elBosses.Layer);
            // The boss bar reference is placed 14 units below CompassView.Bottom.
            _rigBoss = new ElemRig(P.Bosses, _elBosses.Layer,
                Ui.TC(_elBosses.Layer, "ref", 0f, CompassView.Bottom + 14f, 560f, 70f)) { Auto = true };

            _save = new SaveMark(Root, hud);
            // Must be set before Apply, which returns at once while not built.
            _built = true;
            Apply();
        }

        // Screen pixel Rects of every visible element but skip, taken from the images
        // each of them draws.
        public static void Bounds(P.Elem skip, List<Rect> into)
        {
            // The list is cleared even when not built, so callers never see stale rects.
            into.Clear();
            if (!_built) { return; }
            Canvas rootCv = Root.GetComponentInParent<Canvas>();
            Canvas cv = rootCv ? rootCv.rootCanvas : null;
            // Screen-space overlay canvases convert points with a null camera. Other render modes
            // use the canvas's world camera.
            Camera cam = (bool)cv && cv.renderMode != RenderMode.ScreenSpaceOverlay ? cv.worldCamera : null;
            // An image spanning most of the screen is a backdrop or a dim, not furniture an
            // element dropped underneath it could be hidden behind by accident.
            float cap = Screen.width * 0.8f, capY = Screen.height * 0.8f;
            for (int i = 0; i < _els.Length; i++)
            {
                El e = _els[i];
                // Skips empty slots, the element being excluded, elements not currently shown, and
                // elements with no layer.
                if (e == null || e.P == skip || e.Vis != 1 || !e.Layer) { continue; }
                // Inactive children are left out. Only images under active objects can add to the
                // bounds.
                e.Layer.GetComponentsInChildren(false, ImgBuf);
                Vector2 lo = new Vector2(float.MaxValue, float.MaxValue), hi = new Vector2(float.MinValue, float.MinValue);
                bool any = false;
                for (int k = 0; k < ImgBuf.Count; k++)
                {
                    Image im = ImgBuf[k];
                    // An image counts only if its own alpha times the alpha it inherits is at
                    // least 0.08. For example, an opaque image under a group at 0.05 gives 0.05
                    // and is skipped.
                    if (!im.enabled || im.color.a * im.canvasRenderer.GetInheritedAlpha() < 0.08f) { continue; }
                    im.rectTransform.GetWorldCorners(BoundsBuf);
                    // GetWorldCorners gives the bottom-left corner at index 0 and the top-right at
                    // index 2, so these two points span the image on screen.
                    Vector2 p0 = RectTransformUtility.WorldToScreenPoint(cam, BoundsBuf[0]);
                    Vector2 p1 = RectTransformUtility.WorldToScreenPoint(cam, BoundsBuf[2]);
                    // For example, on a 1920 by 1080 screen, images wider than 1536 or taller than
                    // 864 pixels are ignored.
                    if (p1.x - p0.x > cap || p1.y - p0.y > capY) { continue; }
                    lo = Vector2.Min(lo, Vector2.Min(p0, p1)); hi = Vector2.Max(hi, Vector2.Max(p0, p1));
                    any = true;
                }
                if (any)
                {
                    // Only elements with at least one counted image add a rect, so the output can
                    // be shorter than the number of visible elements.
                    into.Add(Rect.MinMaxRect(lo.x, lo.y, hi.x, hi.y));
                }
            }
            // Empties the shared buffer so it keeps no image references between calls.
            ImgBuf.Clear();
        }

        public static void SetDim(float a)
        {
            if (!_built || !_hudroot || a == _dimA) { return; }
            // The dim object is created lazily on the first positive alpha. A zero request before
            // then creates nothing.
            if (!_dim)
            {
                if (a <= 0f) { return; }
                RectTransform d = Ui.Stretch(_hudroot, "LanlaNia_Dim");
                // First sibling under the vanilla root, so the dim draws beneath Root and the rest
                // of the vanilla HUD.
                d.SetAsFirstSibling();
                // It starts with the palette's Clear colour. It is never a raycast target, so it
                // does not block clicks.
                _dim = Ui.Img(d, null, Clear) as Image;
                _dim.raycastTarget = false;
            }
            _dimA = a;
            bool on = a > 0f;
            // The object is active only for positive alpha. Its colour is set from Shade only
            // while it is shown.
            if (_dim.gameObject.activeSelf != on) { _dim.gameObject.SetActive(on); }
            if (on) { _dim.color = Shade(a); }
        }

        public static void AdoptMinimap(Minimap mm)
        {
            if (!_built) { return; }
            _minimap.Adopt(mm);
            // Re-applies the current minimap state right after adopting, so the adopted map
            // matches the element.
            _minimap.Apply(_elMinimap.On);
        }

        public static void Apply()
        {
            if (!_built || !_hud) { return; }
            bool on = Plugin.Active;
            // Switching the plugin on or off shows or hides Root once, on the transition only.
            if (_active != on)
            {
                _active = on;
                Root.gameObject.SetActive(on);
                // While we are the visible HUD the vanilla hover name may be hidden, so it is
                // switched back on when the HUD goes off.
                if (!on && _hud.m_hoverName) { _hud.m_hoverName.enabled = true; }
            }
            // The minimap is hidden only while the HUD is on and HideMinimap is set. A hidden
            // minimap also counts as not wanted below.
            bool hideMini = on && Plugin.HideMinimap.Value;
            _minimap.Hide(hideMini);

            foreach (El e in _els)
            {
                if (e == null) { continue; }
                // Wanted: HUD on, its pref on, available if a centre piece, not the hidden
                // minimap, and the element it needs on.
                bool want = on && e.P.On.Value && (!e.P.CenterKid || e.P.Available)
                    && (!hideMini || e != _elMinimap)
                    && (e.Needs == null || e.Needs.On.Value);
                // Callbacks and layer toggles run only when the wanted state changes. For example,
                // an element already off stays untouched when another preference changes.
                int s = want ? 1 : 0;
                if (s != e.State)
                {
                    e.State = s;
                    e.On = want;
                    // Vis follows the wanted state, except that a Hidden preference keeps the
                    // layers off while the element still counts as on.
                    e.Vis = want && !e.P.Hidden ? 1 : 0;
                    if (e.Layer) { e.Layer.gameObject.SetActive(e.Vis == 1); }
                    if (e.Layer2) { e.Layer2.gameObject.SetActive(e.Vis == 1); }
                    e.Apply(want);
                }
                // Checked separately, so a change to Hidden alone toggles the layers without
                // calling the callback.
                int vis = want && !e.P.Hidden ? 1 : 0;
                if (vis != e.Vis)
                {
                    e.Vis = vis;
                    if (e.Layer) { e.Layer.gameObject.SetActive(vis == 1); }
                    if (e.Layer2) { e.Layer2.gameObject.SetActive(vis == 1); }
                }
                // Both layers take the effective size as a uniform x and y scale, written only
                // when the value changes.
                float sz = e.P.Eff();
                if (sz != e.Size || sz != e.Eff)
                {
                    e.Size = sz;
                    e.Eff = sz;
                    if (e.Layer) { e.Layer.localScale = new Vector3(sz, sz, 1f); }
                    if (e.Layer2) { e.Layer2.localScale = new Vector3(sz, sz, 1f); }
                }
            }

            // Tick compares this against P.Version and reruns Apply after any preference change.
            _version = P.Version;
        }

        public static void Tick()
        {
            // Nothing runs before build, while the plugin is inactive, or before a local player
            // exists.
            if (!_built || !Plugin.Active) { return; }
            Player lp = Player.m_localPlayer;
            if (!lp) { return; }
            Perf.Frame();
            // _edge and _save are null-checked because Destroy clears them.
            _edge?.Tick(Root);
            Pad.Watch();
            WorldPing.Tick();
            Patch.SmelterPatches.AutoTick(lp, Time.deltaTime);
            DevCommands.Tick();
            OreScout.Tick(lp, Time.deltaTime);
            StatHistory.Tick(Time.unscaledDeltaTime);
            _save?.Tick(_elStamina.Layer, _elBuild.Layer, _buildMenu?.Panel);

            // Prewarm six seconds in, at the first frame nothing is open.
            if (!_warmDone)
            {
                // The first qualifying frame only sets a deadline six seconds of unscaled time
                // ahead. The prewarm waits until both the time and the no-window conditions hold
                // together.
                if (_warmAt < 0f) { _warmAt = Time.unscaledTime + 6f; }
                else if (Time.unscaledTime >= _warmAt && !InventoryOpen
                         && !Minimap.IsOpen() && !Menu.IsVisible() && !Chat.instance.HasFocus())
                {
                    _warmDone = true;
                    ModsView.Prewarm();
                    EnemyHudView.Prewarm();
                    EnchantHooks.Prewarm();
                }
            }
            long tTop = Perf.Begin();
            // Apply runs before SyncSize and the layout below, so the sizes and on states used
            // this frame are current.
            if (_version != P.Version) { Apply(); }
            // Runs every frame so resolution or Global scale changes resize Root. It returns at
            // once when nothing has changed.
            SyncSize();

            float dt = Time.deltaTime;
            bool mapOpen = Minimap.IsOpen();

            Ui.Transparency(P.Transparency);

            // The whole HUD hides while the map is open or the user has hidden the HUD,
            // unless the HUD editor is open.
            int mapState = mapOpen || (global::Hud.IsUserHidden() && !HudEditor.Open) ? 1 : 0;
            // The root group is written only on transitions. When hidden it is fully transparent
            // and ignores raycasts and interaction.
            if (mapState != _mapState)
            {
                _mapState = mapState;
                _rootGroup.alpha = mapState == 1 ? 0f : 1f;
                _rootGroup.blocksRaycasts = mapState == 0;
                _rootGroup.interactable = mapState == 0;
            }

            // TabScan runs before the cover and fade targets, which both read _tabAll.
            TabScan();
            float cover = _tabAll ? 0f : 1f;
            if (_cover != cover)
            {
                // Moves at 5.5 per second of unscaled time, so a full swing from 1 to 0 takes
                // about 0.18 s. The squared alpha makes the midpoint 0.5 show as 0.25.
                _cover = Mathf.MoveTowards(_cover, cover, Time.unscaledDeltaTime * 5.5f);
                float ca = _cover * _cover;
                _coverVitals.alpha = ca; _coverStamina.alpha = ca; _coverEitr.alpha = ca;
                _coverAdr.alpha = ca; _coverFood.alpha = ca; _coverPower.alpha = ca; _coverAbil.alpha = ca;
            }

            float to = _tabAll ? 0f : 1f;
            if (_fade != to)
            {
                _fade = Mathf.MoveTowards(_fade, to, Time.unscaledDeltaTime * 5.5f);
                _fadeGroup.alpha = _fade * _fade;
                _mapGroup.alpha = _fade * _fade;
                // The minimap fade combines the fade with MapCover.Alpha, so each can dim the map
                // on its own.
                _minimap.Fade(_fade * _fade * MapCover.Alpha);
                bool act = _fade > 0f;
                // mapFade is deactivated once fully faded and reactivated as soon as _fade rises
                // above 0.
                if (_mapFade.gameObject.activeSelf != act) { _mapFade.gameObject.SetActive(act); }
            }

            // Re-fades and re-covers the minimap only on ticks where MapCover reports a change.
            if (MapCover.Tick(P.Minimap.LiveFrame))
            {
                _minimap.Fade(_fade * _fade * MapCover.Alpha);
                _minimap.Cover(MapCover.Alpha);
            }

            // Computed once per frame and shared by several rigs. Doing also updates the stored
            // health, so it must not be called twice in one frame.
            bool doing = Doing(lp);
            // The automatic stacking below applies only to elements that are on and not Placed.
            bool hotbarOnLeft = _elHotbar.On && !P.Hotbar.Placed;
            bool compassCenter = _elCompass.On && !P.Compass.Placed;
            bool debugVisible = _elDebug.On && !P.Debug.Placed && _debug.Shown;
            bool bossVisible = _elBosses.On && !P.Bosses.Placed && _bosses.Shown;
            // Build info height counts for clearance only when neither build info nor hints are
            // Placed.
            float buildH = _elBuild.On && !P.Build.Placed && !P.Hints.Placed ? _build.Height : 0f;

            long t = Perf.Begin();
            if (_elHotbar.On)
            {
                _hotbar.Tick(lp);
                _rigHotbar.Tick(doing);
                _rigHbFood.Tick(_hotbar.FoodBusy);
                _rigHbAct.Tick(_hotbar.ActionBusy);
                _rigHbQuiver.Tick(_hotbar.QuiverBusy);
            }
            Perf.End(1, t);

            bool statusRight = Plugin.StatusRight.Value;
            bool minimapModded = Plugin.HideMinimap.Value || (_elMinimap.On && P.Minimap.Placed);
            float stackW = MinimapView.Stack();
            float minimapW = _elMinimap.On ? _elMinimap.Size : 1f;
            // Stack width turned into the minimap stack's bottom in the tasks view's units. For
            // example, 120 with minimap size 1.5 and the minimap not Placed gives 80. With no
            // stack it falls back to 16.
            float stackBottom = stackW > 0f ? stackW / (P.Minimap.Placed ? _elHotbar.Size : minimapW) : 16f;
            bool povTasks = _elHotbar.On && Plugin.PovTasks.Value && Pov.On;
            bool taskRight = povTasks && Plugin.PovTasksSide.Value == Plugin.TasksPlace.Right;
            // Top of the right status column. For example, stack 120 with minimap size 1.5 gives
            // 132, plus the tasks height times 1.5 when tasks sit on the right.
            float statusTop = (stackW > 0f ? stackW + 8f * minimapW : 28f) + (taskRight ? _tasks.Height * minimapW : 0f);

            // The ship view's top is converted into the wind element's units, so it shares an edge
            // with the status stack.
            _ship.SetTop((P.Wind.Placed ? 28f / _elWind.Size : statusTop / _elWind.Size));
            // A shown, unplaced wind widget pushes the status column down by 120 units at its own
            // size.
            if (_elWind.On && _ship.WindShown && !P.Wind.Placed) { statusTop += 120f * _elWind.Size; }
            // leftShift grows with the hotbar depth and then the tasks height. The left status
            // column and messages move down by it.
            float leftShift = hotbarOnLeft ? _hotbar.Under * _elHotbar.Size : 0f;
            RectTransform povPanel = povTasks ? Pov.TasksPanel(_hud) : null;
            if (povTasks)
            {
                _tasks.Tick(povPanel, taskRight ? stackBottom : _hotbar.Bottom,
                    taskRight, dt);
                if (hotbarOnLeft && !taskRight) { leftShift += _tasks.Height * _elHotbar.Size; }
            }
            else
            {
                _tasks.Tick(null, 0f, false, dt);
                if (hotbarOnLeft) { leftShift += Pov.TasksHeight; }
            }
            Pov.OwnTasks = povTasks;
            _tasks.Free = povTasks && Pov.TasksFree;
            // Runs every 32nd frame only, since the bitmask is zero once in each 32 frames.
            if ((Time.frameCount & 31) == 0) { Pov.SyncElements(_tasks.Box, povTasks); }
            bool lPlaced = P.Status.Placed;
            // Turned into status-local units. For example, a 120-unit shift at status size 1.2
            // becomes 100.
            _status.LeftShift = lPlaced ? 0f : leftShift / _elStatus.Size;
            _states.LeftShift = _status.LeftShift;

            t = Perf.Begin();
            if (_elStatus.On)
            {
                float scale = _elMinimap.On ? _elMinimap.Size : 1f;
                float leftY = lPlaced ? 42f * 1f : (_elMinimap.On ? 42f * scale : Margin) / _elStatus.Size;
                float leftMax = 200f * scale / _elStatus.Size;
                float rightY = lPlaced ? 96f : statusTop / _elStatus.Size;
                // _states is ticked first, so its Extent from this frame offsets _status.
                // _status.TextW passed here is the value from the previous frame.
                _states.Tick(lp, statusRight, rightY, leftY, 0f, leftMax, _status.TextW);
                _status.Tick(lp, statusRight, rightY, leftY, _states.Extent, leftMax, _states.TextW);
                bool any = _states.Any || _status.Any;
                // Both column rigs are told whether either view has anything to show.
                _rigStatusL.Tick(any);
                _rigStatusR.Tick(any);
            }
            Perf.End(17, t);
            t = Perf.Begin();
            if (_elMsg.On)
            {
                // Messages start 96 units down when Placed. Otherwise they start below the left
                // status column when it is shown there, or else below 96 status units plus
                // leftShift, converted into message units.
                float msgClear = P.Messages.Placed
                    ? 96f
                    : (_elStatus.On && !statusRight && !P.Status.Placed
                        ? _status.Bottom * _elStatus.Size / _elMsg.Size
                        : (96f * _elStatus.Size + leftShift) / _elMsg.Size);
                Messages.Tick(dt, msgClear);
                _rigMsg.Tick(Messages.Busy);
            }
            // The feed ticks even while messages are off and is scaled by the message element's
            // size.
            _feed.Tick(Time.unscaledDeltaTime, _elMsg.Size);
            Perf.End(24, t);

            t = Perf.Begin();
            if (_elMinimap.On) { _minimap.Tick(lp); }
            if (_elInfo.On) { _info.Tick(lp); }
            Perf.End(18, t);

            t = Perf.Begin();
            if (_elCompass.On)
            {
                float vw = Root.sizeDelta.x;
                float hbScale = _elHotbar.Size;
                float topInset = 28f * (hotbarOnLeft ? hbScale : 1f);
                float hbRight = hotbarOnLeft ? _hotbar.RightEdge * hbScale : 0f;
                float hbBottom = hotbarOnLeft ? _hotbar.Bottom * hbScale : 0f;
                // The last argument is the right limit: the full width when the minimap is hidden
                // or Placed, otherwise the width less 242 units at the minimap's size.
                _compass.Place(vw, _elCompass.Size, topInset, hbRight, hbBottom,
                    minimapModded ? vw : vw - 242f * (_elMinimap.On ? _elMinimap.Size : 1f));
            }
            bool debugClearsCompass = compassCenter && !P.Debug.Placed;
            // When the compass is centred and debug is not Placed, debug sits 10 units below the
            // compass at its x. Otherwise it sits 28 units from the top.
            _debug.SetTop(debugClearsCompass ? (CompassView.Bottom + 10f) * _elCompass.Size / _elDebug.Size : 28f,
                debugClearsCompass ? CompassView.X * _elCompass.Size / _elDebug.Size : 0f);
            float cs = _elCompass.Size;
            // Bottom of the top-centre stack in screen units, extended by 36 debug units when
            // debug is shown.
            float compassBottom = compassCenter ? (CompassView.Bottom + 10f) * cs : 28f * _elDebug.Size;
            if (debugVisible) { compassBottom += 36f * _elDebug.Size; }
            if (_elBosses.On)
            {
                bool bossAlone = P.Bosses.Placed;
                // A Placed boss bar keeps its own x and a fixed top. Otherwise it follows the
                // compass x and starts 4 units below the stack.
                _bosses.Tick(bossAlone || !compassCenter ? 0f : CompassView.X * cs / _elBosses.Size,
                    bossAlone ? (28f * _elBosses.Size + 4f) / _elBosses.Size : (compassBottom + 4f) / _elBosses.Size, Time.unscaledDeltaTime);
                _rigBoss.Tick(_bosses.Shown);
            }
            // The room the boss bar takes, in compass units, so the announce line can clear it.
            float messagesClear = bossVisible ? (_bosses.Height + 10f) * _elBosses.Size / cs : 0f;
            if (_elMsg.On)
            {
                // Messages get a top clearance only when a boss bar is visible and messages are
                // not Placed.
                Messages.Clear = P.Messages.Placed ? 0f
                    : bossVisible ? (compassBottom + 4f + (_bosses.Height + 24f) * _elBosses.Size) / _elMsg.Size : 0f;
            }
            if (_elCompass.On)
            {
                // Event and announce lines are stacked below the compass, after the debug line
                // when that is shown.
                float compassY = CompassView.Bottom + 10f + (debugVisible ? 36f * _elDebug.Size / cs : 0f);
                _event.Tick(CompassView.X, compassY, Time.unscaledDeltaTime);
                // The announce line also clears a shown event block of 78 units. The last argument
                // is true while the map or menu is open.
                _announce.Tick(CompassView.X, compassY + 14f + (_event.Shown ? 78f : 0f) + messagesClear,
                    Time.unscaledDeltaTime, mapOpen || Menu.IsVisible());
                _rigCompass.Tick(doing);
            }
            Perf.End(19, t);

            t = Perf.Begin();
            long tv = Perf.Begin();
            if (_elVitals.On)
            {
                _vitals.Tick(lp);
                // Health counts as busy once it is more than 0.5 below maximum.
                _rigVitals.Tick(lp.GetHealth() < lp.GetMaxHealth() - 0.5f);
                if (_elFood.On) { _rigFood.Tick(_vitals.FoodBusy); }
                if (_elPower.On) { _rigPower.Tick(_vitals.PowerBusy); }
                if (_elAbil.On) { _rigAbil.Tick(_vitals.AbilityBusy); }
            }
            Perf.End(SlotHealth, tv);

            Perf.End(20, t);
            t = Perf.Begin();
            if (_elBuild.On)
            {
                // Failures in build info go to its own Fail handler instead of stopping the rest
                // of this Tick.
                try
                {
                    _build.Tick(lp);
                    _rigBuild.Tick((bool)lp.InPlaceMode());
                }
                catch (Exception x) { _build.Fail(x); }
            }
            Perf.End(SlotBuildInfo, t);

            t = Perf.Begin();
            if (_elStamina.On || _elEitr.On || _elAdr.On)
            {
                // Ours is scaled around the screen bottom, so two heights only share an edge if
                // they are first brought into the same screen space.
                float staminaClear = buildH > 0f ? (40f + buildH) * _elBuild.Size / _elStamina.Size : 0f;
                long ts = Perf.Begin();
                _stamina.Tick(lp, dt, staminaClear > 0f && _xp.Shown ? staminaClear + 16f : staminaClear);
                Perf.End(SlotStamina, ts);
                ts = Perf.Begin();
                if (_elStamina.On) { _xp.Tick(lp, dt, staminaClear); }
                Perf.End(SlotXp, ts);
                if (_elStamina.On) { _rigStamina.Tick(lp.GetStamina() < lp.GetMaxStamina() - 0.5f); }
                // Eitr is busy only for players who have an eitr pool and are more than 0.5 below
                // its maximum.
                if (_elEitr.On) { _rigEitr.Tick(lp.GetMaxEitr() > 0f && lp.GetEitr() < lp.GetMaxEitr() - 0.5f); }
                if (_elAdr.On) { _rigAdr.Tick(lp.GetAdrenaline() > 0f); }
            }
            // The action bar ticks independently of the three bar elements above.
            if (_elAction.On)
            {
                _stamina.TickAction(lp, dt);
                _rigAction.Tick(_stamina.ActionShown);
            }

            Perf.End(20, t);
            t = Perf.Begin();
            if (_elHints.On)
            {
                float vw = Root.sizeDelta.x;
                // With build info showing, hints get the room right of the build panel less 56.
                // For example, width 1600 and build width 440 at size 1 give 800 - 220 - 56 = 524.
                // Otherwise they get the width less 364, divided by the hints size.
                _hints.MaxWidth = ((buildH > 0f ? vw * 0.5f - _build.Width * _elBuild.Size * 0.5f - 56f : vw - 364f)) / _elHints.Size;
                _hints.Tick();
                _rigHints.Tick(doing);
            }
            Perf.End(SlotHints, t);

            t = Perf.Begin();
            if (_elCenter.On)
            {
                int split = Plugin.CenterSplit.Value ? 1 : 0;
                // Parts are moved between the three split rigs and the single centre rig only when
                // the CenterSplit setting changes.
                if (split != _centerSplit)
                {
                    _centerSplit = split;
                    if (split == 1) { _center.Place(_rigStealth.Inner, _rigStagger.Inner, _rigPiece.Inner); }
                    else { _center.Place(_rigCenter.Inner, _rigCenter.Inner, _rigCenter.Inner); }
                }
                _center.Tick(lp, dt);
                _rigCenter.Tick(doing);
                // The split rigs are ticked only while split, since otherwise everything lives in
                // the centre rig.
                if (split == 1)
                {
                    _rigStealth.Tick(_center.StealthBusy);
                    _rigStagger.Tick(_center.StaggerBusy);
                    _rigPiece.Tick(_center.PieceBusy);
                }
            }
            Perf.End(21, t);

            if (_elCross.On)
            {
                t = Perf.Begin();
                _builder.Tick(Time.unscaledDeltaTime);
                Perf.End(SlotHover, t);
                t = Perf.Begin();
                _targetHp.Tick(lp, Time.unscaledDeltaTime);
                _rigCross.Tick(doing);
                _crosshair.Style(P.Crosshair.Variant.Value);
                // The crosshair follows the rig's reference node and alpha, scaled by mapFade's
                // world scale.
                _crosshair.Follow(_rigCross.Ref, _rigCross.Alpha, _mapFade.lossyScale.x);
                Perf.End(SlotTarget, t);
            }
            if (_elHover.On)
            {
                t = Perf.Begin();
                _hover.Tick(lp, Time.unscaledDeltaTime);
                _rigHover.Tick(_hover.Shown);
                Perf.End(SlotHover, t);
            }

            t = Perf.Begin();
            // The mount part gets the vanilla Hud.
            if (_elEnemies.On) { _enemies.Tick(); _enemies.TickMount(_hud); }
            Perf.End(22, t);

            if (_elShip.On || _elWind.On)
            {
                _ship.Tick(lp, dt);
                if (_elShip.On) { _rigShip.Tick(_ship.CtrlShown); }
                if (_elWind.On) { _rigWind.Tick(_ship.WindShown); }
            }

            // Runs every frame whatever the elements' states are.
            ChestLinks.Tick(lp);

            t = Perf.Begin();
            if (_elBuildMenu.On)
            {
                // Build menu failures are handed to BuildFailed, which logs only the first one per
                // build.
                try { _buildMenu.Warm(); _buildMenu.Tick(lp); }
                catch (Exception bm) { BuildFailed("build menu", bm); }
            }
            Perf.End(SlotBuildMenu, t);

            if (_elWeight.On)
            {
                // The weight rig counts as busy only when Tick returns true and the view is shown.
                bool more = _weight.Tick(lp);
                _rigWeight.Tick(more && _weight.Shown);
            }
            if (_elDebug.On) { _debug.Tick(lp); _rigDebug.Tick(_debug.Shown); }
            // Closes the frame-wide timing started as tTop.
            Perf.End(0, tTop);
        }


        /// <summary>
        /// True while moving faster than 0.3 units per second (0.09 is that speed squared),
        /// attacking, blocking, in place mode, or after health fell more than 0.01 since the last
        /// call. Because _lastHp is updated on every call, a hit counts for one call only.
        /// </summary>
        static bool Doing(Player p)
        {
            Vector3 v = p.GetVelocity();
            float hp = p.GetHealth();
            bool doing = v.sqrMagnitude > 0.09f
                || (bool)p.InAttack() || (bool)p.IsBlocking()
                || (bool)p.InPlaceMode()
                || hp < _lastHp - 0.01f;
            _lastHp = hp;
            return doing;
        }
        static float _lastHp;

        public static void BuildFailed(string what, Exception e)
        {
            // Only the first failure per build is logged. Destroy clears the flag.
            if (_buildWarned) { return; }
            _buildWarned = true;
            Plugin.Log.LogWarning("The " + what + " could not update: the game's build tool is "
                                  + "in a broken state, usually because another mod failed while "
                                  + "the hammer was equipped (look for an error from "
                                  + "PieceTable.UpdateAvailable above). " + e.GetType().Name + ": "
                                  + e.Message);
        }

        static RectTransform _hudroot, _canvasRt;
        static float _lastScale;
        static GameObject _vanillaHotbar;
        static Vector2 _lastSize;
        static global::Hud _hud;
        static bool _rootWarned;

        // The HUD root's own rect, or the root canvas's when something has shrunk it.
        static Vector2 ScreenSize()
        {
            Vector2 s = _hudroot.rect.size;
            // A rect of at least 64 by 64 is used as is. Anything smaller is taken to have been
            // shrunk.
            if (s.x >= 64f && s.y >= 64f) { return s; }

            // The root canvas rect is looked up once and cached until Destroy clears it.
            if (!_canvasRt)
            {
                Canvas c = _hudroot.GetComponentInParent<Canvas>();
                _canvasRt = c ? c.rootCanvas.transform as RectTransform : null;
            }
            // With no canvas, the small rect is returned anyway.
            if (!_canvasRt) { return s; }
            // Warns once until Destroy. The layout then follows the canvas size on every call.
            if (!_rootWarned)
            {
                _rootWarned = true;
                Plugin.Log.LogWarning("Hud root rect is " + s.x + "x" + s.y
                    + " (something re-anchored it); the HUD is laid out against the canvas "
                    + _canvasRt.rect.size.x + "x" + _canvasRt.rect.size.y + " instead.");
            }
            return _canvasRt.rect.size;
        }

        static void SyncSize()
        {
            Vector2 s = ScreenSize();
            float sc = Scale;
            // Skips the writes when neither the screen size nor the scale has changed since the
            // last call.
            if (s == _lastSize && sc == _lastScale) { return; }
            _lastSize = s;
            _lastScale = sc;
            Root.localScale = new Vector3(sc, sc, 1f);
            // Root is sized in reference units so that, once scaled, it fills the screen. For
            // example, 1920 by 1080 at scale 1.2 gives 1600 by 900.
            Root.sizeDelta = s / sc;
        }

        /// <summary>
        /// Profiling sub-slots are registered when the class initialises and are passed to Perf.End
        /// in Tick.
        /// </summary>
        static readonly int SlotBuildInfo = Perf.SubSlot("hud.buildinfo");
        static readonly int SlotHints = Perf.SubSlot("hud.hints");
        static readonly int SlotBuildMenu = Perf.SubSlot("hud.buildmenu");
        static readonly int SlotHover = Perf.SubSlot("hud.hover");
        static readonly int SlotHealth = Perf.SubSlot("vitals.health");
        static readonly int SlotStamina = Perf.SubSlot("vitals.stamina");
        static readonly int SlotXp = Perf.SubSlot("vitals.xp");
        static readonly int SlotTarget = Perf.SubSlot("hud.targethp");
        /// <summary>
        /// Shared buffers reused by Bounds, so it allocates no new list or corner array per call.
        /// </summary>
        static readonly List<Image> ImgBuf = new List<Image>(64);
        static readonly Vector3[] BoundsBuf = new Vector3[4];

        public static void Destroy()
        {
            // Clearing _built makes the guarded members inert at once. Clearing _active makes the
            // first Apply after a rebuild switch Root back on.
            _built = false; _active = false;
            _save = null; _edge = null;
            // The prewarm delay starts over after the next build.
            _warmAt = -1f; _warmDone = false;
            _hud = null; _rigAbil = null; _rigPower = null; _rigFood = null; _rigMsg = null;
            _rigAction = null; _rigAdr = null; _rigEitr = null; _rigStamina = null;
            _rigVitals = null; _rigStatusR = null; _rigStatusL = null; _rigBoss = null;
            _rigCompass = null; _rigWind = null; _rigShip = null; _rigPiece = null;
            _rigStagger = null; _rigStealth = null; _rigWeight = null; _rigDebug = null;
            _rigCenter = null; _rigBuild = null; _rigHints = null; _rigHover = null;
            _rigCross = null; _rigHotbar = null; _rigHbQuiver = null; _rigHbAct = null; _rigHbFood = null;
            // Dropping _dim and the -1 alpha makes SetDim create a fresh dim object for the new
            // HUD.
            _dim = null; _dimA = -1f; _lastHp = 0f;
            Root = null; Messages = null;
            // Clearing the size cache and _mapState, _fade, _cover and _version makes the first
            // Tick after a rebuild rewrite sizes, alphas and preferences.
            _lastSize = Vector2.zero; _lastScale = 0f;
            _mapState = -1; _fade = 1f; _cover = 1f; _version = -1;
            _canvasRt = null; _rootWarned = false;
            // Build warnings may appear again, and the build canvas will be added again on the new
            // layer when it is needed.
            _buildWarned = false; _buildCanvas = null;
        }
    }
}
