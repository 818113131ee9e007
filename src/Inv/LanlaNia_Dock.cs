using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using TalmeVik.API;

namespace LanlaNia.Inv
{
    /// <summary>
    /// Which containers are docked, and the title of each. A container declares itself through
    /// TalmeVik.API.ContainerDocks; the backpack mods are checked first.
    /// </summary>
    public static class Docks
    {
        /// <summary>
        /// Whether this container is docked. The backpack list is asked first.
        /// </summary>
        public static bool Is(Container c)
        {
            if (!(bool)c) return false;
            if (Mods.Backpacks.IsContainer(c)) return true;
            if (!ApiOn) return false;
            return Api(c);
        }

        /// <summary>
        /// Whether a dock declared through the API covers this container, cached per instance
        /// until the registry changes.
        /// </summary>
        private static bool Api(Container c)
        {
            // No docks registered, nothing to look for.
            if (ContainerDocks.All.Count == 0) return false;
            // Any change to the registry makes every cached answer stale.
            if (_ver != ContainerDocks.Version) { _ver = ContainerDocks.Version; Cache.Clear(); }
            // Cached by instance id, which is only unique among live objects.
            int id = c.GetInstanceID();
            bool ok;
            if (Cache.TryGetValue(id, out ok)) return ok;
            // The cache is cleared once it passes 256 entries, so it never grows past that.
            if (Cache.Count > 256) Cache.Clear();
            // The answer is stored and returned in one step.
            return Cache[id] = ContainerDocks.Find(c) != null;
        }

        public static string Title(Container c)
        {
            if (!ApiOn || !(bool)c) return null;
            return TitleOf(c);
        }

        private static string TitleOf(Container c)
        {
            ContainerDock d = ContainerDocks.Find(c);
            return d == null ? null : d.TitleOf(c);
        }

        private static readonly Dictionary<int, bool> Cache = new Dictionary<int, bool>(32);
        private static int _ver = -1;
        /// <summary>
        /// Read once when the class is first used; a later change in API support is not seen.
        /// </summary>
        private static readonly bool ApiOn = TalmeVik.API.Api.Has("containers.dock");
    }

    /// <summary>
    /// The order an item waits in the player's action queue to be equipped or unequipped: the
    /// first one has number 1, the next 2, and so on. Zero when it is not in the queue.
    /// </summary>
    public static class EquipQueue
    {
        public static int Order(ItemDrop.ItemData item)
        {
            Refresh();
            // With the queue read once a frame, many calls per frame cost one scan.
            if (_count < 1) return 0;
            for (int i = 0; i < _count; i++)
                if (Items[i] == item) return i + 1;
            return 0;
        }

        /// <summary>
        /// Reads the queue once a frame.
        /// </summary>
        private static void Refresh()
        {
            if (_frame == Time.frameCount) return;
            _frame = Time.frameCount;
            _count = 0;
            Player p = Player.m_localPlayer;
            if (!(bool)p) return;
            List<Player.MinorActionData> q = Queue(p);
            // At most 8 items are counted; an item further back in the queue gets 0.
            for (int a = 0; a < q.Count && _count < Items.Length; a++)
            {
                Player.MinorActionData d = q[a];
                // Only equip and unequip actions with an item count toward the order.
                if (d.m_item == null) continue;
                if (d.m_type != Player.MinorActionData.ActionType.Equip && d.m_type != Player.MinorActionData.ActionType.Unequip) continue;
                Items[_count++] = d.m_item;
            }
        }

        private static int _count;
        private static readonly AccessTools.FieldRef<Player, List<Player.MinorActionData>> Queue = AccessTools.FieldRefAccess<Player, List<Player.MinorActionData>>("m_actionQueue");
        private static readonly ItemDrop.ItemData[] Items = new ItemDrop.ItemData[8];
        private static int _frame = -1;
    }
}
