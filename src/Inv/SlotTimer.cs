/*
 * Delays moving items into and out of custom equipment slots by parking each move as a minor
 * action in the local player's action queue. Equip and Unequip either act at once through
 * CustomStore, or queue an action and record the target in In or Out. Hooks around
 * UpdateActionQueue mark when the queue is running. During that window the EquipItem and
 * UnequipItem prefixes catch the queue's calls for parked items and send them to CustomStore. The
 * postfix then drops entries whose action has left the queue.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using TalmeVik.API;
using UnityEngine;

namespace LanlaNia.Inv;

// Equip/unequip delay for custom slots (a slot's equipTime, or the item's own m_equipDuration).
// The move is parked as a queued minor action and carried out through CustomStore once the
// game's action queue fires it.
[HarmonyPatch]
public static class SlotTimer {
    /// <summary>
    /// Reflected accessor for the player's private action queue; Add appends to it directly.
    /// </summary>
    private static readonly AccessTools.FieldRef<Player, List<Player.MinorActionData>> Queue =
        AccessTools.FieldRefAccess<Player, List<Player.MinorActionData>>("m_actionQueue");
    private static readonly AccessTools.FieldRef<Player, EffectList> StartFx =
        AccessTools.FieldRefAccess<Player, EffectList>("m_equipStartEffects");
    /// <summary>
    /// Delegate to the player's private reload-cancel method, called by Add before each queued
    /// action.
    /// </summary>
    private static readonly Action<Player> CancelReload =
        AccessTools.MethodDelegate<Action<Player>>(AccessTools.Method(typeof(Player), "CancelReloadAction"));

    /// <summary>
    /// Items with a parked equip, mapped to the slot they go into once the queued action fires.
    /// </summary>
    private static readonly Dictionary<ItemDrop.ItemData, SlotDef> In = new(4);
    /// <summary>
    /// Items with a parked unequip, mapped to the grid cell they move to.
    /// </summary>
    private static readonly Dictionary<ItemDrop.ItemData, Vector2i> Out = new(4);
    /// <summary>
    /// Scratch list for QueueEnd, because entries can't be removed from a dictionary while it is
    /// being enumerated.
    /// </summary>
    private static readonly List<ItemDrop.ItemData> Gone = new(4);
    /// <summary>
    /// True only while UpdateActionQueue runs with a move pending; EquipDone and UnequipDone act
    /// only then.
    /// </summary>
    private static bool _running;

    public static bool Busy => In.Count > 0 || Out.Count > 0;

    public static float TimeFor(SlotDef d, ItemDrop.ItemData item) {
        // only equipment slots are timed; a negative slot time falls back to the item's own duration
        if (d == null || item == null || d.Mode != SlotMode.Equipment) return 0f;
        // Example: an EquipTime of -1 with an item duration of 0.5 gives 0.5, while an EquipTime
        // of 0 gives 0, so the move happens at once.
        var t = d.EquipTime < 0f ? item.m_shared.m_equipDuration : d.EquipTime;
        return t > 0f ? t : 0f;
    }

    public static bool Waiting(ItemDrop.ItemData item) => item != null && (In.ContainsKey(item) || Out.ContainsKey(item));

    /// <summary>
    /// Empties both maps; the player's queue itself is left as it is.
    /// </summary>
    public static void Forget() {
        In.Clear();
        Out.Clear();
    }

    // true when the delay was queued and the caller must leave the bar unchanged
    public static bool Equip(Player p, SlotDef d, ItemDrop.ItemData item) {
        var t = TimeFor(d, item);
        // With no delay the item is placed right away, and CustomStore's result is returned.
        if (t <= 0f) return CustomStore.Put(p, d, item);
        if (p.IsEquipActionQueued(item)) {
            // second click before the action resolves undoes the pending move
            p.RemoveEquipAction(item);
            In.Remove(item);
            return true;
        }
        // The slot is remembered so EquipDone knows where to put the item when the queue later
        // calls EquipItem.
        Add(p, item, Player.MinorActionData.ActionType.Equip, t, "$hud_equipping ");
        In[item] = d;
        return true;
    }

    public static bool Unequip(Player p, ItemDrop.ItemData item, Vector2i to) {
        // The delay comes from the slot the item currently sits in, looked up by its grid
        // position.
        var t = TimeFor(CustomStore.DefAt(item.m_gridPos.x, item.m_gridPos.y), item);
        if (t <= 0f) return CustomStore.TakeTo(p, item, to);
        if (p.IsEquipActionQueued(item)) {
            p.RemoveEquipAction(item);
            Out.Remove(item);
            return true;
        }
        Add(p, item, Player.MinorActionData.ActionType.Unequip, t, "$hud_unequipping ");
        Out[item] = to;
        return true;
    }

    /// <summary>
    /// Start effects play only for delays of at least one second; for example, 0.5 s queues the
    /// action with no effect.
    /// </summary>
    private static void Add(Player p, ItemDrop.ItemData item, Player.MinorActionData.ActionType type, float t, string verb) {
        CancelReload(p);
        Queue(p).Add(new Player.MinorActionData {
            m_item = item,
            m_type = type,
            m_duration = t,
            m_progressText = verb + item.m_shared.m_name,
            m_animation = "equipping",
            m_startEffect = t >= 1f ? StartFx(p) : null
        });
    }

    /// <summary>
    /// Sets the flag only when a move is pending, so ordinary equips outside the queue pass through
    /// untouched.
    /// </summary>
    [HarmonyPrefix, HarmonyPatch(typeof(Player), "UpdateActionQueue")]
    private static void QueueStart() { if (In.Count > 0 || Out.Count > 0) _running = true; }

    [HarmonyPostfix, HarmonyPatch(typeof(Player), "UpdateActionQueue")]
    private static void QueueEnd(Player __instance) {
        _running = false;
        // Only the local player's pending moves are tracked, so queue updates for other players
        // stop here.
        if ((In.Count == 0 && Out.Count == 0) || __instance != Player.m_localPlayer) return;
        // Any parked item whose action is no longer queued, whether fired or removed, loses its
        // entry, which keeps Busy and Waiting accurate.
        Gone.Clear();
        foreach (var pair in In)
            if (!__instance.IsEquipActionQueued(pair.Key)) Gone.Add(pair.Key);
        for (int i = 0; i < Gone.Count; i++) In.Remove(Gone[i]);
        Gone.Clear();
        foreach (var pair in Out)
            if (!__instance.IsEquipActionQueued(pair.Key)) Gone.Add(pair.Key);
        for (int i = 0; i < Gone.Count; i++) Out.Remove(Gone[i]);
        Gone.Clear();
    }

    [HarmonyPrefix, HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem)), HarmonyPriority(810)]
    private static bool EquipDone(Humanoid __instance, ItemDrop.ItemData item, ref bool __result) {
        // Lets the game's EquipItem run unless this call comes from the queue update for an item
        // the local player has parked.
        if (!_running || item == null || !In.TryGetValue(item, out var d) || __instance != Player.m_localPlayer) return true;
        In.Remove(item);
        // Returning false skips the original, so the item goes to the custom slot instead of the
        // game's own equipment.
        __result = CustomStore.Put((Player)__instance, d, item);
        return false;
    }

    [HarmonyPrefix, HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipItem)), HarmonyPriority(810)]
    private static bool UnequipDone(Humanoid __instance, ItemDrop.ItemData item) {
        // Same gating as EquipDone; the item moves to the remembered cell, and TakeTo's result is
        // not used.
        if (!_running || item == null || !Out.TryGetValue(item, out var to) || __instance != Player.m_localPlayer) return true;
        Out.Remove(item);
        CustomStore.TakeTo((Player)__instance, item, to);
        return false;
    }
}
