/*
 * Hooks the game's InventoryGui through Harmony to build, drive and tear down replacement
 * inventory, container, crafting, tab and dialog views. It also takes over item dragging, clicking
 * and crafting wherever reserved, custom or equip slots are involved. The Update postfix builds
 * all views once the HUD root exists. After that it applies preferences, ticks every view in a
 * fixed order and publishes layout values such as the craft and chest side widths; OnDestroy drops
 * the views so a new GUI instance rebuilds them. Private game fields and methods are reached
 * through cached accessors, and a prefix returns false to skip the game's code once a custom path
 * has handled the event. Paired hooks (DoCrafting, UpdateContainer, OnCraftPressed,
 * OnSelectedItem) hand state from prefix to postfix or finalizer.
 */
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.UI;
using HarmonyLib;
using LanlaNia.Core;
using LanlaNia.Components;
using LanlaNia.Hud;
using LanlaNia.Inv;
using LanlaNia.Mods;

namespace LanlaNia.Patches
{
    /// <summary>
    /// Every patch here targets InventoryGui unless its attribute names another type, as
    /// VariantSetup does.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui))]
    public static class InventoryGuiPatches
    {
        /// <summary>
        /// Views shared with the rest of the mod through public static fields. All of them are
        /// created together by the Update postfix and stay null until HudRoot.Built is true.
        /// </summary>
        public static InventoryView View;
        public static ContainerView Chest;
        public static CraftView Craft;
        public static TabsView Tabs;
        public static AzuPreview AzuView;
        public static HintBar Hints;
        public static SkillsView Skills;
        public static TextsView Texts;
        public static TrophiesView Trophies;
        public static AchievementsView Achievements;
        public static UnlocksView Unlocks;
        public static PovLooksView Looks;
        public static SettingsView Settings;
        public static TrashView Trash;
        public static QueueExitView QueueExit;
        public static TextInputView Prompt;
        public static VariantView Variants;
        public static RecycleView Recycles;
        public static SplitView Split;
        public static SmelterView Smelters;
        public static SuccessView Success;
        public static EnchantView Enchant;
        public static GuideView Guide;
        public static ContainerView Backpack;
        /// <summary>
        /// Full-canvas node that holds every dialog view. Its scale is HudRoot.Scale times the
        /// dialog preference, and its size is the canvas size divided by that scale, so it still
        /// covers the whole canvas after scaling.
        /// </summary>
        private static RectTransform _dialogs;
        /// <summary>
        /// Last canvas size and scale written to _dialogs, so the transform is rewritten only when
        /// one of them changes. OnDestroy sets both to zero, which forces a rewrite on the next
        /// GUI.
        /// </summary>
        private static Vector2 _dialogsSize;
        private static float _dialogsScale;
        /// <summary>
        /// Set when building the views threw. It stops the build from being retried every frame
        /// until OnDestroy clears it.
        /// </summary>
        private static bool _failed;

        /// <summary>
        /// Lets other classes read the private m_dragInventory of the given GUI.
        /// </summary>
        internal static Inventory DragInventory(InventoryGui gui)
        {
            return DragInv(gui);
        }
        /// <summary>
        /// Cached ref accessors into InventoryGui's private drag and container state. Each call
        /// reads the live field of the instance passed in.
        /// </summary>
        private static readonly AccessTools.FieldRef<InventoryGui, GameObject> DragGo =
            AccessTools.FieldRefAccess<InventoryGui, GameObject>("m_dragGo");
        private static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> DragItem =
            AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData>("m_dragItem");
        private static readonly AccessTools.FieldRef<InventoryGui, Inventory> DragInv =
            AccessTools.FieldRefAccess<InventoryGui, Inventory>("m_dragInventory");
        private static readonly AccessTools.FieldRef<InventoryGui, int> DragAmount =
            AccessTools.FieldRefAccess<InventoryGui, int>("m_dragAmount");
        private static readonly AccessTools.FieldRef<InventoryGui, Container> CurContainer =
            AccessTools.FieldRefAccess<InventoryGui, Container>("m_currentContainer");
        /// <summary>
        /// Open-instance delegates to private InventoryGui methods, with the GUI passed as the
        /// first argument. SetupDrag with a null item, a null inventory and an amount of 1 is used
        /// throughout this class to cancel the current drag.
        /// </summary>
        private static readonly System.Action<InventoryGui, ItemDrop.ItemData, Inventory, int> SetupDrag =
            AccessTools.MethodDelegate<System.Action<InventoryGui, ItemDrop.ItemData, Inventory, int>>(
                AccessTools.Method(typeof(InventoryGui), "SetupDragItem"));
        private static readonly System.Action<InventoryGui, bool> UpdateCrafting =
            AccessTools.MethodDelegate<System.Action<InventoryGui, bool>>(
                AccessTools.Method(typeof(InventoryGui), "UpdateCraftingPanel"));
        /// <summary>
        /// Internal because the grid callbacks that CloneGrid installs call it. Since Harmony
        /// patches the method itself, calling it also runs the OnSelectedItem prefix and postfix
        /// below.
        /// </summary>
        internal static readonly System.Action<InventoryGui, InventoryGrid, ItemDrop.ItemData, Vector2i, InventoryGrid.Modifier> SelectedItem =
            AccessTools.MethodDelegate<System.Action<InventoryGui, InventoryGrid, ItemDrop.ItemData, Vector2i, InventoryGrid.Modifier>>(
                AccessTools.Method(typeof(InventoryGui), "OnSelectedItem"));
        private static readonly System.Action<InventoryGui, InventoryGrid, ItemDrop.ItemData, Vector2i> RightClickItem =
            AccessTools.MethodDelegate<System.Action<InventoryGui, InventoryGrid, ItemDrop.ItemData, Vector2i>>(
                AccessTools.Method(typeof(InventoryGui), "OnRightClickItem"));

        /// <summary>
        /// Starts a drag of the item's whole stack. It does nothing unless the GUI and the local
        /// player exist and the item is in the player's own inventory.
        /// </summary>
        public static void BeginDrag(ItemDrop.ItemData item)
        {
            InventoryGui gui = InventoryGui.instance;
            Player me = Player.m_localPlayer;
            if (!gui || !me || item == null || !me.GetInventory().ContainsItem(item)) return;
            SetupDrag(gui, item, me.GetInventory(), item.m_stack);
        }

        public static void EndDrag(InventoryGui gui)
        {
            SetupDrag(gui, null, null, 1);
        }

        /// <summary>
        /// Sends the current drag to the trash dialog. A group selection takes priority: if it
        /// accepts the trash request, the drag is only cancelled. Otherwise the item, source
        /// inventory and amount are read before the drag is cancelled, so the request gets the
        /// values the drag held.
        /// </summary>
        public static void TrashDrag()
        {
            InventoryGui gui = InventoryGui.instance;
            if (!gui || !Plugin.Active || Trash == null || !Plugin.Trash.Value) return;
            if (Selection.Group && Selection.RequestTrash(Trash)) { SetupDrag(gui, null, null, 1); return; }
            ItemDrop.ItemData item = DragItem(gui);
            if (item == null) return;
            Inventory inv = DragInv(gui);
            int amount = DragAmount(gui);
            SetupDrag(gui, null, null, 1);
            Trash.Request(inv, item, amount);
        }

        /// <summary>
        /// Per-frame trash hotkey. It returns early while a text field is being typed into, a key
        /// binding is being captured, or the settings or trash dialog is shown, so the key is not
        /// taken as a trash request there. It is only called from the Update postfix after the
        /// views exist, which is why Settings and Trash are used without null checks.
        /// </summary>
        private static void TickTrashKey()
        {
            if (!Plugin.Trash.Value || !HudRoot.InventoryOpen
                || CraftView.Typing || SettingsView.Capturing
                || Settings.Shown || Trash.Shown) return;
            if (!Plugin.Pressed(Plugin.TrashKey.Value)) return;
            TrashHovered();
        }

        /// <summary>
        /// Trashes the item under the pointer. A hover cell whose element is gone or inactive in
        /// the hierarchy is ignored, so a stale hover over a hidden grid trashes nothing.
        /// </summary>
        public static void TrashHovered()
        {
            if (!Plugin.Trash.Value || Trash.Shown) return;
            GridSkin.Cellv cell = GridSkin.HoverCell;
            Inventory inv = GridSkin.HoverInv;
            if (cell == null || inv == null || !cell.El || !cell.El.gameObject.activeInHierarchy) return;
            ItemDrop.ItemData item = inv.GetItemAt(cell.X, cell.Y);
            // A marked cell trashes the whole marked pile via the group prompt.
            if (item != null && Selection.Contains(item) && Selection.RequestTrash(Trash)) return;
            // An unmarked item asks for its whole stack.
            if (item != null) Trash.Request(inv, item, item.m_stack);
        }

        /// <summary>
        /// Drops every reference tied to the destroyed GUI and resets the typing flags, the cached
        /// tooltip camera, the dialog size cache and _failed. The next Update postfix on a new
        /// instance therefore builds fresh views.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch("OnDestroy")]
        private static void OnDestroy()
        {
            View = null;
            Chest = null;
            Backpack = null;
            Craft = null;
            Tabs = null;
            AzuView = null;
            Hints = null;
            Skills = null;
            Texts = null;
            Trophies = null;
            Achievements = null;
            Unlocks = null;
            UnlocksView.Typing = false;
            Settings = null;
            Trash = null;
            QueueExit = null;
            Prompt = null;
            Selection.Unload();
            Variants = null;
            Recycles = null;
            Success = null;
            Split = null;
            SmelterView.Unload();
            Smelters = null;
            _dialogs = null;
            _dialogsSize = Vector2.zero;
            _dialogsScale = 0f;
            _pendingFor = null;
            _uiCam = null;
            _uiCamSet = false;
            CraftView.Typing = false;
            _failed = false;
            Slots.CloseContainer();
        }

        /// <summary>
        /// Returning false skips the game's split dialog update. That happens only when the split
        /// view exists, the plugin is active and Split.Keys() reports that it handled input this
        /// frame.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch("UpdateSplitDialog")]
        private static bool UpdateSplitDialog(InventoryGui __instance)
        {
            return Split == null || !Plugin.Active || !Split.Keys();
        }

        /// <summary>
        /// Runs before other prefixes. Runeforging.PullForImprove always runs first. If
        /// Recycling.Intercept returns false, the craft is skipped and Recycle.Intercept is not
        /// called; otherwise Recycle.Intercept decides whether the game's handler runs.
        /// </summary>
        [HarmonyPrefix, HarmonyPriority(Priority.First), HarmonyPatch("OnCraftPressed")]
        private static bool CraftPressedPre(InventoryGui __instance)
        {
            Runeforging.PullForImprove(__instance);
            if (!Recycling.Intercept(__instance)) return false;
            return Recycle.Intercept(__instance);
        }


        /// <summary>
        /// A finalizer runs even when the original was skipped or threw, so Recycle.Release follows
        /// every CraftPressedPre.
        /// </summary>
        [HarmonyFinalizer, HarmonyPatch("OnCraftPressed")]
        private static void CraftPressedFin()
        {
            Recycle.Release();
        }

        private static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> UpgradeItem =
            AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData>("m_craftUpgradeItem");
        /// <summary>
        /// Hand-off from DoCraftingPre to DoCraftingPost: whether the upgraded item was equipped,
        /// its drop prefab name, and every item present before the craft.
        /// </summary>
        private static bool _holeEquipped;
        private static string _holePrefab;
        private static readonly HashSet<ItemDrop.ItemData> HoleBefore = new HashSet<ItemDrop.ItemData>();

        /// <summary>
        /// Before an upgrade, checks whether the item being upgraded sits in a freed cell. With Azu
        /// and Epi that means an equip cell holding an equipped item; otherwise it means a reserved
        /// row. If so, it records the cell in Slots.Hole, stores the equipped flag, the prefab name
        /// and a snapshot of the inventory, and sets Slots.Suspend. Slots.Hole is reset first so a
        /// previous craft's cell never carries over.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch("DoCrafting")]
        private static void DoCraftingPre(InventoryGui __instance, Player player)
        {
            Slots.Hole = new Vector2i(-1, -1);
            ItemDrop.ItemData up = UpgradeItem(__instance);
            if (up == null || !player || Recycle.Active) return;
            Inventory pinv = player.GetInventory();
            if (!Slots.Draw(pinv) || !pinv.ContainsItem(up)) return;
            bool freed = Slots.Azu && Epi.On ? up.m_equipped && Slots.IsEquipCell(pinv, up.m_gridPos.x, up.m_gridPos.y)
                : Slots.IsReserved(pinv, up.m_gridPos.y);
            if (!freed) return;
            Slots.Hole = up.m_gridPos;
            _holeEquipped = up.m_equipped;
            _holePrefab = up.m_dropPrefab ? up.m_dropPrefab.name : null;
            HoleBefore.Clear();
            HoleBefore.UnionWith(pinv.GetAllItems());
            Slots.Suspend = true;
        }

        /// <summary>
        /// A hole with x below zero means the prefix recorded nothing. Otherwise the suspension is
        /// lifted and, if the upgraded item had been equipped, its result is found and equipped
        /// again.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch("DoCrafting")]
        private static void DoCraftingPost(Player player)
        {
            Vector2i hole = Slots.Hole;
            Slots.Hole = new Vector2i(-1, -1);
            if (hole.x < 0) return;
            Slots.Suspend = false;
            if (!player || !_holeEquipped) return;
            Inventory inv = player.GetInventory();
            ItemDrop.ItemData made = inv.GetItemAt(hole.x, hole.y);
            // Apply may delete and re-add the item on a different grid.
            if (made == null && _holePrefab != null)
            {
                // Fallback search: an unequipped item that was not in the pre-craft snapshot and
                // shares the recorded prefab name. If several match, the loop keeps the last one.
                List<ItemDrop.ItemData> all = inv.GetAllItems();
                for (int i = 0; i < all.Count; i++)
                {
                    ItemDrop.ItemData it = all[i];
                    if (it.m_equipped || HoleBefore.Contains(it)) continue;
                    if (it.m_dropPrefab && it.m_dropPrefab.name == _holePrefab) made = it;
                }
            }
            // The snapshot is cleared before equipping, so the references it held do not outlive
            // the craft.
            _holePrefab = null;
            HoleBefore.Clear();
            if (made != null && !made.m_equipped) player.EquipItem(made, false);
        }

        /// <summary>
        /// Copies the game's container grid under the same parent to serve as the backpack grid.
        /// The copied cell objects are destroyed, and ContainerView.ResetGrid is applied so the
        /// grid rebuilds its own cells.
        /// </summary>
        internal static InventoryGrid CloneGrid(InventoryGui gui)
        {
            InventoryGrid source = gui.ContainerGrid;
            GameObject go = Object.Instantiate(source.gameObject, source.transform.parent);
            go.name = "LanlaNia_BackpackGrid";
            InventoryGrid grid = go.GetComponent<InventoryGrid>();
            RectTransform root = grid.m_gridRoot;
            for (int i = root.childCount - 1; i >= 0; i--) Object.Destroy(root.GetChild(i).gameObject);
            ContainerView.ResetGrid(grid);
            // Scrolling is disabled and the scrollbar references are dropped, so the clone neither
            // scrolls nor drives any scrollbar it copied a reference to.
            ScrollRect scroll = go.GetComponent<ScrollRect>();
            if (scroll)
            {
                scroll.verticalScrollbar = null;
                scroll.horizontalScrollbar = null;
                scroll.enabled = false;
            }
            grid.m_scrollbar = null;
            grid.m_ensureVisible = null;
            grid.CanDropDragOntoItem = source.CanDropDragOntoItem;
            root.anchoredPosition = Vector2.zero;
            // Clicks on the clone are routed to the GUI's private handlers, so they pass through
            // the same patched selection and right-click logic as the game's own grids.
            grid.m_onSelected = (g, item, pos, mod) => SelectedItem(gui, g, item, pos, mod);
            grid.m_onRightClick = (g, item, pos) => RightClickItem(gui, g, item, pos);
            return grid;
        }

        // Runewright submits an index past the levels (the $null_0 tooltip); swallow it.
        [HarmonyFinalizer, HarmonyPatch(typeof(VariantDialog), "Setup")]
        private static System.Exception VariantSetup(VariantDialog __instance, ItemDrop.ItemData item, System.Exception __exception)
        {
            // Runs whether Setup threw or not. Returning null makes Harmony suppress the
            // exception, so only an IndexOutOfRangeException is dropped and any other exception is
            // rethrown.
            VariantView.Requested(__instance, item);
            return __exception is System.IndexOutOfRangeException ? null : __exception;
        }

        [HarmonyPostfix, HarmonyPatch("Show")]
        private static void Show(Container container)
        {
            // Keeps Slots in step with the container the GUI was opened for.
            Slots.OpenContainer(container);
        }

        // HidePlayerInventory calls CloseContainer before Hide; recycling dies with the GUI.
        [HarmonyPostfix, HarmonyPatch("CloseContainer")]
        private static void CloseContainer()
        {
            Slots.CloseContainer();
        }

        [HarmonyPostfix, HarmonyPatch("Hide")]
        private static void Hide()
        {
            // Hiding closes the slot container in case CloseContainer was not reached, and leaves
            // recycling mode.
            Slots.CloseContainer();
            Recycling.Leave();
        }

        /// <summary>
        /// The craft view is marked dirty on every rebuild. When the custom craft window is active,
        /// the game's list building is always skipped: the recycling list wins, then the gem list,
        /// and otherwise CraftState builds from the game's recipes.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch("UpdateRecipeList")]
        private static bool UpdateRecipeList(InventoryGui __instance, List<Recipe> recipes)
        {
            CraftView.Dirty = true;
            if (!Prefs.Craft.Active) return true;
            if (Recycling.BuildList(__instance)) return false;
            if (Gems.BuildList(__instance)) return false;
            CraftState.BuildList(__instance, recipes);
            return false;
        }

        /// <summary>
        /// With the custom craft window active, recipe selection goes only through CraftState, and
        /// the game's SetRecipe does not run.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch("SetRecipe")]
        private static bool SetRecipe(InventoryGui __instance, int index)
        {
            if (!Prefs.Craft.Active) return true;
            CraftState.Select(__instance, index);
            return false;
        }

        [HarmonyPostfix, HarmonyPatch("IsVisible")]
        private static void IsVisiblePost(ref bool __result)
        {
            // The settings view opened on its own, outside the inventory, counts as the GUI being
            // visible.
            if (!__result && Settings != null && Settings.Standalone) __result = true;
        }

        /// <summary>
        /// Gamepad navigation runs first, and its failures are only logged so the GUI keeps
        /// updating. Escape or the pad's B button then closes the topmost of the guide, the unlocks
        /// dialog and the settings view, in that order, and skips the game's Update so the same
        /// press is not also handled there.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch("Update")]
        private static bool UpdatePre(InventoryGui __instance)
        {
            try { PadNav.Tick(__instance); }
            catch (System.Exception ex) { Plugin.Log.LogWarning("TalmeVik UI: gamepad navigation failed (" + ex.Message + ")."); }
            if (GuideView.Visible && (ZInput.GetKeyDown(KeyCode.Escape) || ZInput.GetButtonDown("JoyButtonB")))
            {
                Guide.Hide();
                return false;
            }
            if (Unlocks != null && Unlocks.Shown && (ZInput.GetKeyDown(KeyCode.Escape) || ZInput.GetButtonDown("JoyButtonB")))
            {
                Unlocks.Close();
                return false;
            }
            SettingsView settings = Settings;
            if (settings != null && settings.Wanted
                && (ZInput.GetKeyDown(KeyCode.Escape) || ZInput.GetButtonDown("JoyButtonB")))
            {
                // While a key binding is being captured, the press is swallowed but the settings
                // stay open.
                if (!SettingsView.Capturing) settings.Close();
                return false;
            }
            return true;
        }


        /// <summary>
        /// The animator's "visible" bool is read as the real open state of the GUI.
        /// </summary>
        private static readonly AccessTools.FieldRef<InventoryGui, Animator> Anim =
            AccessTools.FieldRefAccess<InventoryGui, Animator>("m_animator");
        private static readonly int VisibleId = Animator.StringToHash("visible");

        /// <summary>
        /// Per-frame driver. It works out whether the inventory counts as open, builds the views
        /// once, keeps Slots on the open container, applies preferences and the dialog scale, then
        /// ticks every view. Views whose values feed others come first: Enchant before Craft, and
        /// Craft before Tabs. The tooltip host is chosen last. The Perf calls nest, so _ps times
        /// the whole method and _wp times everything from the window effects on.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch("Update")]
        private static void Update(InventoryGui __instance)
        {
            long _ps = Perf.Begin();
            Animator animator = Anim(__instance);
            bool visible = animator && animator.GetBool(VisibleId);
            DeathPatches.Retry();
            if (visible)
            {
                // After the animator hides the GUI, InventoryOpen stays true for two more frames.
                // On the first hidden frame _hiddenFrames goes to 1, on the second to 2, and on
                // the third it reaches 3 and the flag drops. Once the flag is false it stays false
                // until the GUI is visible again.
                _hiddenFrames = 0;
                // Whether the chest was showing on the last visible frame. It lets chestWanted
                // keep the chest-aware layout while the GUI closes.
                _chestWas = Chest != null && Chest.Shown;
                HudRoot.InventoryOpen = true;
            }
            else if (HudRoot.InventoryOpen && ++_hiddenFrames < 3) HudRoot.InventoryOpen = true;
            else HudRoot.InventoryOpen = false;
            if (View == null)
            {
                // Building waits for the HUD root and is not retried after a failure.
                if (_failed || !HudRoot.Built) return;
                try
                {
                    View = new InventoryView(__instance);
                    Chest = new ContainerView(__instance, View.Root);
                    // The backpack grid exists only when the backpack mod is on. Otherwise it may
                    // still be created later in this method if the mod turns on.
                    Backpack = Mods.Backpacks.On ? new ContainerView(__instance, View.Root, CloneGrid(__instance), true) : null;
                    Craft = new CraftView(__instance, View.Root);
                    Tabs = new TabsView(__instance, View.Root);
                    Hints = new HintBar(View.Root);
                    AzuView = new AzuPreview(View.Root);
                    // The dialog node is centred and placed as the last sibling, so every dialog
                    // draws above the GUI's other children.
                    _dialogs = Ui.Node(__instance.transform, "LanlaNia_Dialogs");
                    _dialogs.anchorMin = _dialogs.anchorMax = _dialogs.pivot = new Vector2(0.5f, 0.5f);
                    _dialogs.SetAsLastSibling();
                    _dialogs.gameObject.AddComponent<RootKeeper>().Gui = __instance;
                    Skills = new SkillsView(__instance, _dialogs);
                    Texts = new TextsView(__instance, _dialogs);
                    Trophies = new TrophiesView(__instance, _dialogs);
                    Achievements = new AchievementsView(__instance, _dialogs);
                    Unlocks = new UnlocksView(__instance, _dialogs);
                    // Looks, Enchant and Guide depend on other mods being present and may stay
                    // null. That is why they are ticked with the null-conditional operator below.
                    if (PovGear.Present) Looks = new PovLooksView(_dialogs);
                    Settings = new SettingsView(__instance, _dialogs);
                    Trash = new TrashView(_dialogs);
                    QueueExit = new QueueExitView(_dialogs);
                    Prompt = new TextInputView(_dialogs);
                    Selection.Init(__instance.transform);
                    Variants = new VariantView(__instance, _dialogs);
                    Recycles = new RecycleView(__instance, _dialogs);
                    Split = new SplitView(__instance, _dialogs);
                    Smelters = new SmelterView(_dialogs);
                    Success = new SuccessView(__instance, _dialogs);
                    if (Ves.On && VesBridge.Ready) Enchant = new EnchantView(View.Root);
                    if (Ves.On && VesBridge.Ready) Guide = new GuideView(_dialogs);
                    // Our own tooltip, reparented to the top of whichever window is open.
                    Tooltip.Init(__instance.transform, InventoryView.Scale);
                }
                catch (System.Exception ex)
                {
                    // A failed build leaves View null and sets _failed, so the code below it never
                    // runs for this GUI instance.
                    Plugin.Log.LogError("Inventory build failed: " + ex);
                    _failed = true;
                    View = null;
                    return;
                }
            }
            // Catches container changes that did not pass through the Show or CloseContainer
            // hooks.
            Container container = CurContainer(__instance);
            if (container != Slots.Current)
            {
                if (container) Slots.OpenContainer(container);
                else Slots.CloseContainer();
            }
            // A container can arrive at any time.
            if (container != _pendingFor) { _pendingFor = container; _pendingAt = Time.unscaledTime; }
            // Preferences are applied every frame, so a changed setting takes effect without a
            // rebuild.
            View.Apply(Prefs.Inventory.Active);
            Chest.Apply(Prefs.Container.Active);
            if (Backpack == null && Mods.Backpacks.On) Backpack = new ContainerView(__instance, View.Root, CloneGrid(__instance), true);
            Backpack?.Apply(Prefs.Container.Active);
            Craft.Apply(Prefs.Craft.Active);
            Tabs.Apply(Prefs.Tabs.Active);
            bool dialogs = Prefs.Dialogs.Active;
            // Skills is themed only when the dialog preference is on and the Sr mod is off or
            // reports Own.
            Skills.Apply(dialogs && (!Mods.Sr.On || Mods.Sr.Own));
            Texts.Apply(dialogs);
            Trophies.Apply(dialogs);
            Achievements.Apply(dialogs);
            // For example, a 1920x1080 canvas at a combined scale of 1.25 gives a local scale of
            // 1.25 and a sizeDelta of 1536x864. That is exactly the canvas once scaled.
            Vector2 canvas = ((RectTransform)__instance.transform).rect.size;
            float dialogScale = HudRoot.Scale * Prefs.Dialogs.Scale;
            if (canvas != _dialogsSize || dialogScale != _dialogsScale)
            {
                _dialogsSize = canvas;
                _dialogsScale = dialogScale;
                _dialogs.localScale = new Vector3(dialogScale, dialogScale, 1f);
                _dialogs.sizeDelta = canvas / dialogScale;
            }
            // Backdrop and window effect slots 0 to 4 belong to the inventory, craft, tabs,
            // container and hint bar windows, in that order. The hint bar panel is read
            // null-safely.
            _winBack[0].Tick(Prefs.Inventory, View.Panel);
            _winBack[1].Tick(Prefs.Craft, Craft.Panel);
            _winBack[2].Tick(Prefs.Tabs, Tabs.Panel);
            _winBack[3].Tick(Prefs.Container, Chest.Panel);
            _winBack[4].Tick(Prefs.HintBar, Hints?.Panel);
            _winFx[0].Tick(Prefs.Inventory, View.Panel);
            _winFx[1].Tick(Prefs.Craft, Craft.Panel);
            _winFx[2].Tick(Prefs.Tabs, Tabs.Panel);
            _winFx[3].Tick(Prefs.Container, Chest.Panel);
            _winFx[4].Tick(Prefs.HintBar, Hints?.Panel);
            long _wp = Perf.Begin();
            // While closed, the inventory and craft views get a chance to prepare ahead of the
            // next opening.
            if (!HudRoot.InventoryOpen)
            {
                View.Warm(Player.m_localPlayer);
                Craft.Warm(Player.m_localPlayer, UpdateCrafting);
            }
            long _p = Perf.Begin();
            // Fading is true during the closing animation, when InventoryOpen has dropped but the
            // view has not yet reported Closed.
            InventoryView.Fading = !HudRoot.InventoryOpen && !View.Closed;
            View.Tick(HudRoot.InventoryOpen);
            Perf.End(8, _p);
            _p = Perf.Begin();
            bool tabs = Plugin.ChestWithTab.Value;
            // Side widths published for InventoryView's layout. _chestSide keeps the last width
            // the chest reported while shown and undocked, so space can be reserved before the
            // chest shows again.
            InventoryView.CraftSide = Craft.Shown ? Craft.SideW : 0f;
            if (Chest.Shown && !Chest.Docked) _chestSide = Chest.SideW;
            bool liveContainer = container && !Chest.Docked && !Prefs.Container.Placed;
            // Chest space is reserved only with the chest-with-tab option, a live container, an
            // undocked chest and a container window that has not been placed.
            InventoryView.ChestSide = tabs && liveContainer ? _chestSide : 0f;
            Chest.Tick(HudRoot.InventoryOpen, View.Closed);
            Backpack?.Tick(HudRoot.InventoryOpen, View.Closed);
            Perf.End(9, _p);
            // Since && binds tighter than ||, three cases count as the chest being wanted. The
            // first is a shown, undocked chest. The second is a container that is open while the
            // chest has not shown yet, within 1.5 seconds of the container appearing. The third is
            // a hidden GUI that had the chest showing on its last visible frame.
            bool chestWanted = Chest.Shown && !Chest.Docked || container && !Chest.Shown && Time.unscaledTime - _pendingAt < 1.5f
                || (!visible && _chestWas);
            _p = Perf.Begin();
            long _ep = Perf.Begin();
            Enchant?.Tick(HudRoot.InventoryOpen, chestWanted);
            Perf.End(SlotEnchant, _ep);
            bool enchant = Enchant != null && Enchant.Shown;
            bool skillTree = Pov.TreeOpen;
            Pov.HideSeats(InventoryGui.instance, HudRoot.InventoryOpen && Prefs.Inventory.Active);
            // The craft window hides while the skill tree is open. It moves aside when a chest is
            // wanted without tabs, or when the enchant view is shown.
            Craft.Tick(HudRoot.InventoryOpen && !skillTree, (chestWanted && !tabs) || enchant);
            Perf.End(10, _p);
            _p = Perf.Begin();
            // With enchanting shown the tabs lay out against a fixed 700 width; otherwise they use
            // the craft window's width.
            Tabs.Tick(HudRoot.InventoryOpen && !skillTree, chestWanted && !tabs, enchant ? 700f : Craft.Width);
            Hints.Tick(Prefs.HintBar.Active && !Prefs.HintBar.Hidden && !skillTree && (HudRoot.InventoryOpen || !View.Closed), Chest.Shown, Craft.Shown);
            AzuView?.Tick(Player.m_localPlayer, HudRoot.InventoryOpen, Plugin.AzuPreview.Value);
            Perf.End(11, _p);
            Player player = Player.m_localPlayer;
            _p = Perf.Begin();
            Skills.Tick(player);
            Texts.Tick();
            Trophies.Tick(player);
            Achievements.Tick();
            Unlocks.Tick();
            Looks?.Tick();
            Settings.Tick(__instance);
            TickTrashKey();
            Trash.Tick();
            QueueExit.Tick();
            Prompt.Tick();
            // Selection gets the drag item only while a drag object exists, so a leftover item
            // reference without a drag is not passed on.
            Selection.Tick(HudRoot.InventoryOpen, DragGo(__instance) ? DragItem(__instance) : null,
                DragGo(__instance));
            if (HudRoot.InventoryOpen && View != null)
                WinEdge.Tick(View.Root,
                    Plugin.WindowTextEdge.Value ? Plugin.TextEdge.Value : 0);
            UseOnTarget.Remember(player);
            bool numbers = Plugin.CellNumbers.Value && HudRoot.InventoryOpen;
            // Cell numbers show only while the inventory is open and the option is on.
            View?.CellSkin?.Numbers(numbers);
            View?.QuiverSkin?.Numbers(numbers);
            Chest?.CellSkin?.Numbers(numbers);
            Backpack?.CellSkin?.Numbers(numbers);
            Variants.Tick(Prefs.Craft.Active);
            Recycles?.Tick();
            Split.Tick(Prefs.Inventory.Active);
            Smelters.Tick(Prefs.Inventory.Active);
            Success.Tick();
            Guide?.Tick(__instance);
            Perf.End(12, _p);
            _p = Perf.Begin();
            // The VneiView tip host takes priority. Otherwise the tooltip moves to the GUI while
            // the inventory or a smelter is open. In all other cases it stays attached where it
            // was.
            Transform mine = VneiView.TipHost;
            if (mine) Tooltip.Attach(mine);
            else if (HudRoot.InventoryOpen || SmelterView.IsOpen) Tooltip.Attach(__instance.transform);
            BeltFan.Tick(HudRoot.InventoryOpen);
            Tooltip.Tick(Plugin.Active && (mine || HudRoot.InventoryOpen || SmelterView.IsOpen
                || Minimap.IsOpen() || StoreView.Open
                || __instance.m_skillsDialog.gameObject.activeSelf
                || __instance.m_trophiesPanel.activeSelf
                || __instance.m_achievementsPanel.gameObject.activeSelf
                || Settings.Shown || Mods.EnchantTable.TableView.Active || GuideView.Visible)
                || Settings.Shown);
            Perf.End(13, _p);
            Perf.End(3, _wp);
            Perf.End(2, _ps);
        }

        /// <summary>
        /// Width reserved for the chest before any chest has reported its own.
        /// </summary>
        private static float _chestSide = 432f;
        /// <summary>
        /// Named Perf sub-slot that times the enchant view's tick inside the craft section.
        /// </summary>
        private static readonly int SlotEnchant = Perf.SubSlot("craft.enchant");

        // HudRoot.InventoryOpen would drop for two frames when the screen clears, gapping the brand.
        private static int _hiddenFrames;
        /// <summary>
        /// The container seen last frame and the unscaled time it first appeared. They drive the
        /// 1.5 second grace in chestWanted.
        /// </summary>
        private static Container _pendingFor;
        private static float _pendingAt;
        private static bool _chestWas;

        /// <summary>
        /// One backdrop sync and one window effect per window slot used in Update.
        /// </summary>
        private static readonly BackdropSync[] _winBack =
            { new BackdropSync(), new BackdropSync(), new BackdropSync(), new BackdropSync(), new BackdropSync() };
        private static readonly WindowFx[] _winFx =
            { new WindowFx(), new WindowFx(), new WindowFx(), new WindowFx(), new WindowFx() };
        private static readonly TextEdge WinEdge = new TextEdge();

        /// <summary>
        /// True only while the game's UpdateContainer runs. It lets SetupDragItemPre pick out drag
        /// cancels that come from that method.
        /// </summary>
        private static bool _inUpdateContainer;

        [HarmonyPrefix, HarmonyPatch("UpdateContainer")]
        private static void UpdateContainerPre() { _inUpdateContainer = true; }

        [HarmonyPostfix, HarmonyPatch("UpdateContainer")]
        private static void UpdateContainerPost() { _inUpdateContainer = false; }

        /// <summary>
        /// Returning false skips the game's call and keeps the drag alive. That happens only inside
        /// UpdateContainer, only for a cancel (a null item) with the plugin active, and only when
        /// the drag comes from a custom store, the backpack inventory, the Bbh inventory or a
        /// socket inventory.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch("SetupDragItem")]
        private static bool SetupDragItemPre(InventoryGui __instance, ItemDrop.ItemData item)
        {
            if (!_inUpdateContainer || item != null || !Plugin.Active) return true;
            Inventory inv = DragInv(__instance);
            if (inv == null) return true;
            if (Inv.CustomStore.IsCustom(inv)) return false;
            Player p = Player.m_localPlayer;
            if (!p) return true;
            Inventory belt = Mods.Backpacks.Inventory(p);
            if (belt != null && inv == belt) return false;
            Inventory bbh = Mods.Bbh.On ? Mods.Bbh.Inventory(p) : null;
            if (bbh != null && inv == bbh) return false;
            ItemDrop.ItemData s;
            // The EpicLoot socket inventory is used if there is one, otherwise the Gems one. The
            // socketed item returned through s is not used here.
            Inventory socket = Mods.EpicLoot.Sockets(out s) ?? Mods.Gems.Sockets(out s);
            return socket == null || inv != socket;
        }

        // The DropOnGround raycast misses every LanlaNia surface, so a drag dropped
        // on any of them would cast into the world behind the panel.
        private static Camera _uiCam;
        private static bool _uiCamSet;

        /// <summary>
        /// A missing or inactive panel never counts as hit. _uiCam stays null for overlay canvases,
        /// which is the camera argument RectangleContainsScreenPoint expects for them.
        /// </summary>
        private static bool Over(RectTransform rt, Vector2 p)
        {
            return rt && rt.gameObject.activeInHierarchy && RectTransformUtility.RectangleContainsScreenPoint(rt, p, _uiCam);
        }

        /// <summary>
        /// Returning false stops the game from dropping the dragged item into the world. Dropping
        /// outside is refused entirely while gamepad navigation is active. The canvas camera is
        /// looked up once per GUI and cached until OnDestroy. A drop over any of the mod's panels,
        /// or one that the group selection consumes, also stays in the inventory.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch("OnDropOutside")]
        private static bool OnDropOutside(InventoryGui __instance)
        {
            if (!Plugin.Active || !DragGo(__instance) || View == null) return true;
            if (PadNav.Active) return false;
            if (!_uiCamSet)
            {
                _uiCamSet = true;
                Canvas canvas = __instance.GetComponentInParent<Canvas>();
                if (canvas && canvas.renderMode != RenderMode.ScreenSpaceOverlay) _uiCam = canvas.worldCamera;
            }
            Vector2 p = ZInput.pointerPosition;
            if (Over(View.Panel, p) || Over(Chest?.Panel, p) || Over(Backpack?.Panel, p)
                || Over(Craft?.Panel, p) || Over(Tabs?.Panel, p) || Over(Hints?.Panel, p)) return false;
            if (Selection.DropOutside(__instance)) return false;
            return !(Over(View.Panel, p) || Over(Chest?.Panel, p) || Over(Backpack?.Panel, p)
                || Over(Craft?.Panel, p) || Over(Tabs?.Panel, p) || Over(Hints?.Panel, p));
        }

        // Unequip alone does not reset the timer, so a drag off then on lands at once.
        public static void TakeOff(Player player, ItemDrop.ItemData item)
        {
            // An item with an equip duration goes through ToggleEquipped, so its unequip uses the
            // timed path and not an instant UnequipItem.
            if (item.m_shared.m_equipDuration > 0f) { Toggle(player, item); return; }
            player.UnequipItem(item);
        }

        private static readonly System.Func<Player, ItemDrop.ItemData, bool> Toggle =
            AccessTools.MethodDelegate<System.Func<Player, ItemDrop.ItemData, bool>>(
                AccessTools.Method(typeof(Player), "ToggleEquipped"));

        /// <summary>
        /// Equips an item through the timed toggle. When the item comes from another inventory, it
        /// is first moved into inv, and the method returns false, leaving the drag untouched, if
        /// there is no room or the item did not arrive. On success the drag is cancelled before
        /// toggling and the move effect plays.
        /// </summary>
        private static bool Queue(InventoryGui gui, Player player, Inventory inv, Inventory from,
            ItemDrop.ItemData item)
        {
            if (from != inv)
            {
                if (!inv.CanAddItem(item)) return false;
                inv.MoveItemToThis(from, item);
                if (!inv.ContainsItem(item)) return false;
            }
            SetupDrag(gui, null, null, 1);
            Toggle(player, item);
            gui.m_moveItemEffects.Create(gui.transform.position, Quaternion.identity);
            return true;
        }

        /// <summary>
        /// Slots.Manual stays true for the whole click and is reset by OnSelectedItemDone.
        /// Returning false skips the game's own handling each time a branch below has acted.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch("OnSelectedItem")]
        private static bool OnSelectedItem(InventoryGui __instance, InventoryGrid grid,
            ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
        {
            Slots.Manual = true;
            // VIS moves other rows' gear, so the drag rules below need layout.
            if (Slots.Azu && Player.m_localPlayer) Mods.AzuLayout.Project(Player.m_localPlayer, __instance.m_playerGrid);
            if (!Plugin.Active) return true;
            if (Selection.Intercept(__instance, grid, item, pos, mod, DragGo(__instance))) return false;
            // A gamepad move-click on a player item, with nothing being dragged, is first offered
            // to use-on-target.
            if (mod == InventoryGrid.Modifier.Move && item != null
                && grid == __instance.m_playerGrid && UseOnTarget.Pad()
                && !DragGo(__instance) && UseOnTarget.Try(Player.m_localPlayer, item)) return false;
            // Move-clicks without a drag: either shuttle an item between the player and the
            // backpack, or push an item from a third inventory into the open container.
            if (mod == InventoryGrid.Modifier.Move && item != null && grid && !DragGo(__instance))
            {
                Player me = Player.m_localPlayer;
                Container active = CurContainer(__instance);
                Inventory from = grid.GetInventory();
                // The game draws the backpack in both grids and moves it on its own.
                if (me && !active && from != null && Mods.Backpacks.On
                    && Plugin.BackpackCtrlClick.Value == Plugin.BackpackClick.Backpack
                    && !item.m_shared.m_questItem && !Mods.Backpacks.IsBackpack(item))
                {
                    Inventory belt = Mods.Backpacks.Inventory(me);
                    Inventory perso = me.GetInventory();
                    // Player inventory goes to the backpack and backpack goes to the player
                    // inventory. Any other source inventory gives null and falls through to the
                    // game.
                    Inventory to = from == belt ? perso : from == perso ? belt : null;
                    if (belt != null && to != null)
                    {
                        if (item.m_equipped) { me.RemoveEquipAction(item); me.UnequipItem(item, true); }
                        Mods.Backpacks.Bypass(true);
                        // Bypass is on only around the move and is always turned off again by
                        // finally, even if the move throws.
                        try { to.MoveItemToThis(from, item); } finally { Mods.Backpacks.Bypass(false); }
                        Slots.Changed(from); Slots.Changed(to);
                        __instance.m_moveItemEffects.Create(__instance.transform.position, Quaternion.identity);
                        return false;
                    }
                }
                // An item in an inventory that is neither the player's nor the open container's,
                // such as the backpack grid, is moved straight into the container. Quest items are
                // refused.
                if (me && active && from != null && from != me.GetInventory() && from != active.GetInventory())
                {
                    if (item.m_shared.m_questItem) return false;
                    me.RemoveEquipAction(item);
                    me.UnequipItem(item, true);
                    active.GetInventory().MoveItemToThis(from, item);
                    __instance.m_moveItemEffects.Create(__instance.transform.position, Quaternion.identity);
                    return false;
                }
            }
            // Everything below handles dropping an item that is being dragged.
            if (!DragGo(__instance)) return true;
            Player player = Player.m_localPlayer;
            Inventory inv = player.GetInventory();
            // A drag from a custom store onto a normal grid is settled by DragOut when it can be.
            // Otherwise it continues through the rules below.
            if (Inv.CustomStore.IsCustom(DragInv(__instance)) && grid
                && !Inv.CustomStore.IsCustom(grid.GetInventory()) && DragOut(__instance, grid, pos, player, inv)) return false;
            // The game's own equipped index never reads the VIS cells, so all our logic runs here instead.
            if (Slots.Azu) return !AzuDrop(__instance, grid, pos, player, inv);
            // Without Azu, the reserved-slot rules apply only once Slots is ready and only when
            // the source or the target cell is in a reserved row. Any other drop is left to the
            // game.
            if (!Slots.Ready(inv)) return true;
            ItemDrop.ItemData dragItem = DragItem(__instance);
            Inventory dragInv = DragInv(__instance);
            int amount = DragAmount(__instance);
            Vector2i fromPos = dragItem.m_gridPos;
            bool fromReserved = dragInv == inv && Slots.IsReserved(inv, fromPos.y);
            bool toReserved = grid.GetInventory() == inv && Slots.IsReserved(inv, pos.y);
            if (!fromReserved && !toReserved) return true;
            if (player.IsTeleporting()) return false;
            // The dragged item is no longer in its inventory, so the drag is just cancelled.
            if (!dragInv.ContainsItem(dragItem))
            {
                SetupDrag(__instance, null, null, 1);
                return false;
            }
            ItemDrop.ItemData dest = grid.GetInventory().GetItemAt(pos.x, pos.y);
            if (dest == dragItem)
            {
                SetupDrag(__instance, null, null, 1);
                return false;
            }
            // A reserved cell that cannot take the item refuses the drop, with a message for
            // rings.
            if (toReserved && !Slots.Fits(inv, dragItem, pos.x, pos.y))
            {
                if (Mods.PovGear.IsRing(dragItem)) player.Message(MessageHud.MessageType.Center, Loc.PovRingNoCell);
                return false;
            }
            // Swapping with a different item needs the whole stack to be dragged. The displaced
            // item must also fit the reserved cell the drag came from.
            if (dest != null && !dragItem.IsSameType(dest))
            {
                if (dragItem.m_stack != amount) return false;
                if (fromReserved && !Slots.Fits(inv, dest, fromPos.x, fromPos.y)) return false;
            }
            bool wasDraggedEquipped = player.IsItemEquiped(dragItem);
            bool destEquipped = dest != null && player.IsItemEquiped(dest);
            bool toBelt = toReserved && Slots.IsEquipCell(inv, pos.x, pos.y);
            bool fromBelt = fromReserved && Slots.IsEquipCell(inv, fromPos.x, fromPos.y);
            // An item owned by MagicSupremacy, dropped from the player's own inventory onto the
            // equip cell whose slot is 3, is only equipped and never moved. The timed toggle is
            // used when it has an equip duration.
            if (toBelt && dragInv == inv && Slots.CellSlot(inv, pos.x, pos.y) == 3
                && Mods.MagicSupremacy.Owns(dragItem))
            {
                SetupDrag(__instance, null, null, 1);
                if (!wasDraggedEquipped)
                {
                    if (dragItem.m_shared.m_equipDuration > 0f) Toggle(player, dragItem);
                    else player.EquipItem(dragItem);
                    UpdateCrafting(__instance, false);
                }
                return false;
            }
            // With Pov dual utility on and no second utility yet, an unequipped non-charm utility
            // item dropped on the occupied slot-3 equip cell is equipped next to the current one,
            // not swapped.
            if ((toBelt && !wasDraggedEquipped) && destEquipped && Mods.Pov.On
                && dragInv == inv && Slots.CellSlot(inv, pos.x, pos.y) == 3
                && dragItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Utility
                && !Slots.IsCharm(dragItem) && Mods.Pov.DualUtility && Mods.Pov.SecondUtility == null)
            {
                SetupDrag(__instance, null, null, 1);
                player.EquipItem(dragItem);
                UpdateCrafting(__instance, false);
                return false;
            }
            // Timed items go through Queue in two cases: when they land on an equip cell while
            // unequipped, or when they leave one while equipped and land on an empty cell.
            if (dragItem.m_shared.m_equipDuration > 0f)
            {
                if (toBelt && !wasDraggedEquipped || (fromBelt && wasDraggedEquipped && !toBelt && dest == null))
                {
                    Queue(__instance, player, inv, dragInv, dragItem);
                    return false;
                }
            }
            // Dragging an equipped belt item onto an unequipped timed item in the player's grid
            // queues equipping that item in its place.
            if (fromBelt && wasDraggedEquipped && !toBelt
                && dest != null && !destEquipped && dest.m_shared.m_equipDuration > 0f
                && grid.GetInventory() == inv)
            {
                Queue(__instance, player, inv, inv, dest);
                return false;
            }
            // General path. Pending equip actions are cleared, and both items are unequipped with
            // Slots suspended so the drop itself runs while the suspension is on. Whatever ends up
            // on an equip cell is then equipped. If the drop fails, the original equipped states
            // are restored.
            player.RemoveEquipAction(dragItem);
            if (dest != null) player.RemoveEquipAction(dest);
            Slots.Suspend = true;
            player.UnequipItem(dragItem, false);
            if (dest != null) player.UnequipItem(dest, false);
            bool moved = grid.DropItem(dragInv, dragItem, amount, pos);
            Slots.Suspend = false;
            if (moved)
            {
                if (toReserved && Slots.IsEquipCell(inv, pos.x, pos.y))
                {
                    ItemDrop.ItemData atTo = inv.GetItemAt(pos.x, pos.y);
                    if (atTo != null) player.EquipItem(atTo, false);
                }
                if (fromReserved && Slots.IsEquipCell(inv, fromPos.x, fromPos.y))
                {
                    ItemDrop.ItemData atFrom = inv.GetItemAt(fromPos.x, fromPos.y);
                    if (atFrom != null) player.EquipItem(atFrom, false);
                }
                __instance.m_moveItemEffects.Create(__instance.transform.position, Quaternion.identity);
                SetupDrag(__instance, null, null, 1);
                UpdateCrafting(__instance, false);
            }
            else
            {
                if (wasDraggedEquipped) player.EquipItem(dragItem, false);
                if (destEquipped) player.EquipItem(dest, false);
            }
            return false;
        }

        /// <summary>
        /// Returns true when the drop was handled or refused, and the prefix then skips the game.
        /// False lets the game perform the move.
        /// </summary>
        private static bool AzuDrop(InventoryGui gui, InventoryGrid grid, Vector2i pos, Player player, Inventory inv)
        {
            ItemDrop.ItemData item = DragItem(gui);
            Inventory dragInv = DragInv(gui);
            // Dropping onto a Pov quick slot first checks that the slot accepts the item. A routed
            // slot receives the item through PovGear.Assign, and no grid move happens.
            if (item != null && Mods.PovGear.Owns && grid.GetInventory() == inv)
            {
                Mods.AzuSlot quick = AzuModel.At(pos.x, pos.y);
                if (quick != null && quick.Pov >= 0 && (!quick.Equip || Mods.PovGear.Routed(quick.Pov)))
                {
                    if (!Mods.PovGear.Accepts(player, quick.Pov, item))
                    {
                        player.Message(MessageHud.MessageType.Center, Mods.PovGear.Word("invalid"));
                        return true;
                    }
                }
                if (quick != null && Mods.PovGear.Routed(quick.Pov) && dragInv == inv)
                {
                    SetupDrag(gui, null, null, 1);
                    if (Mods.PovGear.Assign(player, quick.Pov, item))
                        gui.m_moveItemEffects.Create(gui.transform.position, Quaternion.identity);
                    return true;
                }
            }
            if (item == null || dragInv != inv || player.IsTeleporting()) return false;
            bool wasEquipped = player.IsItemEquiped(item);
            // A drop outside the equip slot area leaves quick slots and unequipped items to the
            // game. An equipped timed item dropped on an empty player cell is toggled off. Any
            // other equipped item is unequipped, and the game then moves it.
            if (grid.GetInventory() != inv || AzuModel.SlotAt(pos.x, pos.y) < 0)
            {
                if (!wasEquipped || AzuModel.QuickAt(pos.x, pos.y) >= 0) return false;
                if (item.m_shared.m_equipDuration > 0f && grid.GetInventory() == inv
                    && inv.GetItemAt(pos.x, pos.y) == null)
                {
                    SetupDrag(gui, null, null, 1);
                    Toggle(player, item);
                    gui.m_moveItemEffects.Create(gui.transform.position, Quaternion.identity);
                    return true;
                }
                player.UnequipItem(item, false);
                return false;
            }
            if (!inv.ContainsItem(item))
            {
                SetupDrag(gui, null, null, 1);
                return true;
            }
            ItemDrop.ItemData dest = inv.GetItemAt(pos.x, pos.y);
            if (dest == item)
            {
                SetupDrag(gui, null, null, 1);
                return true;
            }
            int amount = DragAmount(gui);
            Vector2i from = item.m_gridPos;
            // Returning true without moving refuses the drop. That happens when the item does not
            // fit the target, or when a swap would split a stack or push the displaced item into a
            // slot cell it cannot occupy.
            if (!Slots.Fits(inv, item, pos.x, pos.y)
                || (dest != null && (item.m_stack != amount || (AzuModel.SlotAt(from.x, from.y) >= 0
                    && !Slots.Fits(inv, dest, from.x, from.y)))))
                return true;
            if (!wasEquipped && item.m_shared.m_equipDuration > 0f)
            {
                SetupDrag(gui, null, null, 1);
                Toggle(player, item);
                gui.m_moveItemEffects.Create(gui.transform.position, Quaternion.identity);
                return true;
            }
            // After a successful drop, the item now in the slot is equipped and a displaced item
            // that is still equipped is unequipped.
            if (grid.DropItem(dragInv, item, amount, pos))
            {
                ItemDrop.ItemData atTo = inv.GetItemAt(pos.x, pos.y);
                if (atTo != null && !player.IsItemEquiped(atTo)) player.EquipItem(atTo, false);
                if (dest != null && dest != atTo && player.IsItemEquiped(dest)) player.UnequipItem(dest, false);
                gui.m_moveItemEffects.Create(gui.transform.position, Quaternion.identity);
                SetupDrag(gui, null, null, 1);
            }
            return true;
        }

        [HarmonyPostfix, HarmonyPatch("OnSelectedItem")]
        private static void OnSelectedItemDone()
        {
            // Runs after every OnSelectedItem, whether or not the prefix skipped the game's code.
            Slots.Manual = false;
            if (Slots.Azu && Player.m_localPlayer) ClearStaleEquipped(Player.m_localPlayer);
        }

        /// <summary>
        /// Clears the m_equipped flag on any item the player does not actually have equipped, so
        /// moves made by the Azu path leave no stale flags behind.
        /// </summary>
        private static void ClearStaleEquipped(Player player)
        {
            List<ItemDrop.ItemData> items = player.GetInventory().GetAllItems();
            for (int i = 0; i < items.Count; i++)
                if (items[i].m_equipped && !player.IsItemEquiped(items[i])) items[i].m_equipped = false;
        }

        /// <summary>
        /// Handles a drag out of a custom store slot. Returns true when it dealt with the drop and
        /// cancelled the drag.
        /// </summary>
        private static bool DragOut(InventoryGui gui, InventoryGrid grid, Vector2i pos,
            Player player, Inventory inv)
        {
            ItemDrop.ItemData item = DragItem(gui);
            if (item == null) return false;
            TalmeVik.API.SlotDef def = Inv.CustomStore.DefAt(item.m_gridPos.x, item.m_gridPos.y);
            Inventory destInv = grid.GetInventory();
            ItemDrop.ItemData dest = destInv.GetItemAt(pos.x, pos.y);
            bool toMine = destInv == inv;
            // The target holds a different item, or one that cannot stack (max stack size 1 or
            // less). In the player's inventory, that item is equipped into the source slot when
            // the slot allows it, or else the dragged item is unequipped with no target cell. In
            // another inventory the drop is refused with a message.
            if (dest != null && dest != item
                && (dest.m_shared.m_name != item.m_shared.m_name || dest.m_shared.m_maxStackSize <= 1))
            {
                if (toMine && def != null && def.Allows(dest)) Inv.SlotTimer.Equip(player, def, dest);
                else if (toMine) Inv.SlotTimer.Unequip(player, item, new Vector2i(-1, -1));
                else player.Message(MessageHud.MessageType.Center, "$msg_cantplace");
                SetupDrag(gui, null, null, 1);
                return true;
            }
            // Into an empty or stackable player cell, only slots with a positive unequip time are
            // handled here, as a timed unequip to the target cell. Everything else is left to the
            // game.
            if (!toMine || Inv.SlotTimer.TimeFor(def, item) <= 0f) return false;
            Inv.SlotTimer.Unequip(player, item, pos);
            SetupDrag(gui, null, null, 1);
            return true;
        }

        /// <summary>
        /// Right-click take-off for Azu cells. A routed Pov slot hands the item back through
        /// PovGear. Quick slots and non-custom slots are ignored. A custom slot moves its item to
        /// the first free main cell, and a full inventory is reported but still counts as handled.
        /// </summary>
        private static bool AzuTakeOff(Inventory inv, ItemDrop.ItemData item)
        {
            Mods.AzuSlot s = AzuModel.At(item.m_gridPos.x, item.m_gridPos.y);
            if (s != null && Mods.PovGear.Owns && Mods.PovGear.Routed(s.Pov))
                return Mods.PovGear.TakeOut(Player.m_localPlayer, s.Pov);
            if (s == null || !s.Custom || s.Quick) return false;
            Vector2i spot = Slots.FindMain(inv, true);
            if (spot.x < 0)
            {
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "$inventory_full");
                return true;
            }
            Player player = Player.m_localPlayer;
            if (player && item.m_equipped) player.UnequipItem(item, false);
            item.m_gridPos = spot;
            Slots.Changed(inv);
            return true;
        }

        /// <summary>
        /// Right-clicks on the player grid try three things in order: use-on-target with its key
        /// (not on gamepad), an Azu take-off, and then Ves combine scrolls. A combine scroll never
        /// reaches the game, and the Ves window opens only when CanCombine fails.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch("OnRightClickItem")]
        private static bool OnRightClickItem(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item)
        {
            if (item != null && grid == __instance.m_playerGrid && !Pad.On && UseOnTarget.Key()
                && UseOnTarget.Try(Player.m_localPlayer, item)) return false;
            if (Plugin.Active && item != null && Slots.Azu && grid == __instance.m_playerGrid
                && AzuTakeOff(grid.GetInventory(), item)) return false;
            if (!Plugin.Active || item == null || !Mods.Ves.IsCombineScroll(item)) return true;
            if (grid == __instance.m_playerGrid && !Mods.Ves.CanCombine(item, grid.GetInventory())) Mods.Ves.Open();
            return false;
        }
    }

}
