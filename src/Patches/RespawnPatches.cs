using HarmonyLib;
using System.Collections;
using System.Collections.Generic;
using LanlaNia.Inv;
using UnityEngine;

namespace LanlaNia.Patches
{ 

// ===========================================================================
// Re-equip after spawning.
//
// Items that sit in the equipment cells are equipped again once the local
// player has spawned. Other players are left alone.
[HarmonyPatch(typeof(Player), "OnSpawned")]
public static class RespawnPatches {

    // The items found in equipment cells on one pass.
    static readonly List<ItemDrop.ItemData> Temp = new List<ItemDrop.ItemData>(16);

    static void Postfix(Player __instance) {
        // The store is reapplied and eviction scheduled even when the plugin is inactive;
        // re-equipping below needs it active.
        if (__instance == Player.m_localPlayer) {
            CustomStore.Reapply(__instance);
            __instance.StartCoroutine(EvictLater(__instance));
        }
        if (__instance != Player.m_localPlayer || !Plugin.Active) return;
        Mods.Eaqs.Tell(__instance);
        __instance.StartCoroutine(Reequip(__instance));
    }

    // Eight seconds after spawning, dormant store entries are evicted.
    static IEnumerator EvictLater(Player p) {
        // The delay gives spawn-time loading time to settle before dormant entries go; a dead
        // player is skipped.
        yield return new WaitForSeconds(8f);
        if (p != null && !p.IsDead()) CustomStore.EvictDormant(p);
    }

    // Three passes, one second apart, each skipped while the slots are not ready.
    static IEnumerator Reequip(Player p) {
        for (int tries = 0; tries < 3; tries++) {
            yield return new WaitForSeconds(1f);
            if (p == null || p.IsDead()) yield break;

            var inv = p.GetInventory();
            // Not-ready slots use up one of the three tries; after three seconds the items are
            // left as they are.
            if (!Inv.Slots.Ready(inv)) continue;

            // Items are gathered first because equipping may change the item list while it is
            // being walked.
            Temp.Clear();
            var all = inv.GetAllItems();
            for (int i = 0; i < all.Count; i++) {
                var it = all[i];
                if (it.m_equipped || !it.IsEquipable()) continue;
                // Only items in an equipment cell are equipped
                if (!Slots.IsEquipCell(inv, it.m_gridPos.x, it.m_gridPos.y)) continue;
                Temp.Add(it);
            }
            for (int i = 0; i < Temp.Count; i++)
                if (!Temp[i].m_equipped) p.EquipItem(Temp[i], triggerEquipEffects: false);
            Temp.Clear();
        }
    }
}
}
