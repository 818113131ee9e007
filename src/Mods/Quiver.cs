/*
 * Connects this mod's inventory rows to a separately loaded archery plugin, found by its plugin
 * GUID and reached only through reflection. Probe runs first: it binds that plugin's static fields
 * and methods into cached delegates, and it sets On when the plugin's custom slot type is found.
 * When the plugin's quiver config fields also exist, Probe asks ModHub to remove the plugin's own
 * inventory hooks. Refresh then reserves two tail rows in Slots, and AfterResize writes the last
 * row's index back into the plugin. The per-frame ticks throttle their work with unscaled-time
 * stamps. BiomeLords forces a compatibility property of another mod to report true while this
 * plugin is active.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using LanlaNia.Core;
using LanlaNia.Inv;
using UnityEngine;

namespace LanlaNia.Mods
{
    // A custom slot mod with its own inventory rows (the Quiver), plus the ammo message and
    // the ModHub pass they need.
    public static class Quiver
    {
        /// <summary>
        /// Set only when both the custom slot type and its m_slotName field resolve; Is, TickSpill
        /// and TickAmmo return early without it.
        /// </summary>
        public static bool On;
        public static ConfigEntry<KeyboardShortcut> HoldEntry;
        public static ConfigEntry<KeyboardShortcut>[] SlotEntries;
        private static FieldInfo _enabled;
        private static FieldInfo _row;
        private static Type _customSlot;
        private static FieldInfo _slotName;
        private static Func<bool> _equipped;
        private static Func<int, string> _bindingLabel;
        private static FieldInfo _holdingKey;
        /// <summary>
        /// Keyed by drop prefab so each prefab's component lookup runs once; entries are never
        /// removed here.
        /// </summary>
        private static readonly Dictionary<GameObject, bool> Cache = new Dictionary<GameObject, bool>(16);
        private static ItemDrop.ItemData _lastAmmo;
        private static bool _ammoInit;

        /// <summary>
        /// Starts at 0, so the first TickSpill call always runs its check.
        /// </summary>
        private static float _spillAt;
        private static float _eqAt;
        private static bool _eqVal;

        internal static void Probe()
        {
            // If the plugin is missing, every reflected member stays null, and each caller below
            // checks for null before use.
            if (!Chainloader.PluginInfos.TryGetValue("ishid4.mods.betterarchery", out var info) || info.Instance == null) return;
            var t = info.Instance.GetType();
            _enabled = t.GetField("ConfigQuiverEnabled", BindingFlags.Public | BindingFlags.Static);
            _row = t.GetField("QuiverRowIndex", BindingFlags.Public | BindingFlags.Static);
            // Two namespaces are tried for the slot component type.
            _customSlot = t.Assembly.GetType("Common.CustomSlotItem") ?? t.Assembly.GetType("BetterArchery.CustomSlotItem");
            _slotName = _customSlot?.GetField("m_slotName", BindingFlags.Public | BindingFlags.Instance);
            On = _customSlot != null && _slotName != null;
            var q = t.GetMethod("IsQuiverEquipped", BindingFlags.Public | BindingFlags.Static, null, Type.EmptyTypes, null);
            // The static method is bound once into a Func, so per-frame calls skip
            // MethodInfo.Invoke.
            if (q != null) _equipped = (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), q);
            var bl = t.GetMethod("GetBindingLabel", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(int) }, null);
            if (bl != null) _bindingLabel = (Func<int, string>)Delegate.CreateDelegate(typeof(Func<int, string>), bl);
            _holdingKey = t.GetField("HoldingKeyCode", BindingFlags.Public | BindingFlags.Static);
            HoldEntry = _holdingKey?.GetValue(null) as ConfigEntry<KeyboardShortcut>;
            SlotEntries = t.GetField("KeyCodes", BindingFlags.Public | BindingFlags.Static)?.GetValue(null) as ConfigEntry<KeyboardShortcut>[];
            // Any change to the hold key or to a slot key increments Plugin.KeyVersion.
            if (HoldEntry != null) HoldEntry.SettingChanged += (_, __) => Plugin.KeyVersion++;
            if (SlotEntries != null) for (int i = 0; i < SlotEntries.Length; i++) if (SlotEntries[i] != null) SlotEntries[i].SettingChanged += (_, __) => Plugin.KeyVersion++;
            Plugin.Log.LogInfo("BetterArchery detected, quiver slot " + (On ? "enabled" : "unavailable"));
            // Without both config fields, or when Foreign.Inventory is set, the plugin's inventory
            // hooks are left in place.
            if (_enabled == null || _row == null || Foreign.Inventory) return;
            Plugin.Log.LogInfo("BetterArchery quiver detected: reserving two bottom inventory rows for it.");
            Strip(AccessTools.Method(typeof(Player), "SetInventorySize"));
            Strip(AccessTools.Method(typeof(Inventory), "FindEmptySlot"));
            Strip(AccessTools.Method(typeof(Inventory), "HaveEmptySlot"));
            Strip(AccessTools.Method(typeof(InventoryGrid), "UpdateGui", new[] { typeof(Player), typeof(ItemDrop.ItemData) }));
            ModHub.Strip(AccessTools.Method(typeof(Player), "CreateTombStone"), "BetterArchery",
                "the quiver rows stay in the player's tombstone and return to their cells with everything else.");
            ModHub.Strip(AccessTools.Method(typeof(TombStone), "OnTakeAllSuccess"), "BetterArchery",
                "this mod restores tombstone items to their original cells, including rows below the vanilla grid.");
        }

        private static void Strip(MethodBase original)
        {
            ModHub.Strip(original, "BetterArchery", "this mod handles the inventory rows for both mods.");
        }

        /// <summary>
        /// Returns false without calling the delegate unless the slot was found and tail rows are
        /// reserved.
        /// </summary>
        public static bool Equipped() => On && Slots.Tail > 0 && _equipped != null && _equipped();

        // Equipped(), cached for 0.2s for callers that check it every frame.
        public static bool EquippedNow()
        {
            float now = Time.unscaledTime;
            // Example: a call at t=10.0 evaluates Equipped and stores 10.2; calls before 10.2
            // return the stored value.
            if (now >= _eqAt) { _eqAt = now + 0.2f; _eqVal = Equipped(); }
            return _eqVal;
        }

        public static string Label(int i) => _bindingLabel?.Invoke(i);

        public static string Hold()
        {
            var e = _holdingKey?.GetValue(null) as ConfigEntry<KeyboardShortcut>;
            // An empty string, not null, means there is no hold key.
            return e == null || e.Value.MainKey == KeyCode.None ? "" : Plugin.KeyName(e.Value);
        }

        // Whether the item is a quiver; the answer is cached per drop prefab.
        public static bool Is(ItemDrop.ItemData item)
        {
            if (!On || item == null || !item.m_dropPrefab) return false;
            var go = item.m_dropPrefab;
            // A cached false also returns here, so non-quiver prefabs are checked only once.
            if (Cache.TryGetValue(go, out var cached)) return cached;
            var slot = go.GetComponent(_customSlot);
            // A prefab without the slot component yields false, which is cached like any other
            // answer.
            cached = slot && _slotName.GetValue(slot) as string == "quiver";
            Cache[go] = cached;
            return cached;
        }

        // Spills items left in the quiver rows back into the bag when no quiver is worn. Checked every
        // 0.5s, and only after two such checks in a row.
        public static void TickSpill(Player player)
        {
            // While Slots.Suspend or Slots.Bypass is set, neither the timer nor the counter
            // advances.
            if (!On || Slots.Tail <= 0 || _equipped == null || Slots.Suspend || Slots.Bypass) return;
            float now = Time.unscaledTime;
            if (now < _spillAt) return;
            _spillAt = now + 0.5f;
            var inv = player.GetInventory();
            // Any reason not to spill resets the counter, so spilling needs two consecutive
            // qualifying checks. Example: a check at t=0 makes the count 1; a check at t=0.5 makes
            // it 2, then the tail is spilled and the count resets.
            if (!Slots.Ready(inv) || !Slots.HasTailItems(inv) || _equipped()) { _spillSeen = 0; return; }
            if (++_spillSeen < 2) return;
            _spillSeen = 0;
            Slots.SpillTail(inv, player);
        }

        // Shows a message when the equipped ammo changes while a quiver is worn.
        public static void TickAmmo(Player player)
        {
            if (!On) return;
            var ammo = player.GetAmmoItem();
            // The first call only records the current ammo, so no message appears when play
            // starts.
            if (!_ammoInit) { _ammoInit = true; _lastAmmo = ammo; return; }
            // Comparison is by reference, so a different item object counts as a change even if it
            // has the same name.
            if (ReferenceEquals(ammo, _lastAmmo)) return;
            _lastAmmo = ammo;
            // A change to no ammo, or with no quiver worn, is recorded but shows no message.
            if (ammo == null || !Equipped()) return;
            player.Message(MessageHud.MessageType.TopLeft, Loc.ArrowsNow + " " + Loc.Item(ammo.m_shared.m_name), ammo.m_stack, ammo.GetIcon());
        }

        /// <summary>
        /// Counts consecutive qualifying spill checks for TickSpill.
        /// </summary>
        private static int _spillSeen;

        // Reserves two rows while BetterArchery's quiver is enabled.
        public static void Refresh()
        {
            ModHub.Probe();
            // The plugin's field must hold a ConfigEntry<bool> that is true; any other value gives
            // no tail rows.
            bool on = _enabled != null && _row != null && _enabled.GetValue(null) is ConfigEntry<bool> cfg && cfg.Value;
            Slots.Tail = on ? 2 : 0;
        }

        // ResizeInventory hook: the quiver row is the last row.
        public static void AfterResize(int height)
        {
            // Example: with height 6, the plugin's row index becomes 5.
            if (Slots.Tail > 0 && _row != null) _row.SetValue(null, height - 1);
        }
    }

    // Compatibility deference for a standalone inventory-expansion mod: this mod owns the inventory
    // rows while it is active.
    public static class BiomeLords
    {
        public static bool On;
        private static bool _patched;

        public static void Probe()
        {
            // On is recomputed on every call, but the patch is applied at most once.
            On = Chainloader.PluginInfos.ContainsKey("com.taeguk.BiomeLords");
            if (!On || _patched) return;
            var t = TypeLookup.Find("BiomeLords.Util.FeatherweightInventory");
            var inc = t != null ? AccessTools.PropertyGetter(t, "IncompatibleSlotModLoaded") : null;
            // _patched stays false here, so a later Probe call looks for the type again.
            if (inc == null) { Plugin.Log.LogWarning("BiomeLords: FeatherweightInventory not found, its inventory rows are left as they are."); return; }
            Plugin.Harmony.Patch(inc, postfix: new HarmonyMethod(typeof(BiomeLords), "Incompatible"));
            _patched = true;
            Plugin.Log.LogInfo("BiomeLords detected: its Featherweight inventory rows are turned off while this mod manages the inventory (as it does for other slot mods), so it no longer shrinks the inventory or spills items into a crate.");
        }

        private static void Incompatible(ref bool __result)
        {
            // Outside Plugin.Active the original getter's result is kept.
            if (Plugin.Active) __result = true;
        }
    }
}
