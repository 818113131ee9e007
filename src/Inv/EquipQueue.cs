/*
 * Gathers the local player's queued equip and unequip actions into a fixed array, rebuilt at most
 * once per frame when Order is called. Order then answers each item's queue position from that
 * snapshot.
 */
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;
namespace LanlaNia.Inv;

// The local player's pending equip and unequip actions, in queue order, read once
// per frame.
public static class EquipQueue
{
    static readonly AccessTools.FieldRef<Player, List<Player.MinorActionData>> Queue =
        AccessTools.FieldRefAccess<Player, List<Player.MinorActionData>>("m_actionQueue");

    static readonly ItemDrop.ItemData[] Items = new ItemDrop.ItemData[8];
    static int _count;
    static int _frame = -1;

    static void Refresh()
    {
        // Calls within the same frame reuse the snapshot, and a new frame rebuilds it.
        if (_frame == Time.frameCount) return;
        _frame = Time.frameCount;
        _count = 0;
        Player p = Player.m_localPlayer;
        if (!p) return;
        List<Player.MinorActionData> q = Queue(p);
        // Only the first eight matching actions are kept, so any later one reports 0.
        for (int i = 0; i < q.Count && _count < Items.Length; i++)
        {
            Player.MinorActionData d = q[i];
            if (d.m_item == null) continue;
            if (d.m_type != Player.MinorActionData.ActionType.Equip
                && d.m_type != Player.MinorActionData.ActionType.Unequip) continue;
            Items[_count++] = d.m_item;
        }
    }

    // 1 = first in the queue; 0 = not queued.
    public static int Order(ItemDrop.ItemData item)
    {
        Refresh();
        if (_count < 1) return 0;
        // The result is the index plus one, so the third matching action returns 3.
        for (int i = 0; i < _count; i++) if (ReferenceEquals(Items[i], item)) return i + 1;
        return 0;
    }
}
