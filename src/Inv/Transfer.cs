/*
 * Moves items between the player's inventory and an open container, either directly through
 * Inventory calls or through Muc when the container is remote. Each public entry point switches
 * Backpacks.Bypass on, runs a Raw worker and switches it off again in a finally block. The workers
 * gather candidates into the shared Temp list and hand it to Move for local inventories or to Put
 * or Muc.Take for remote ones. Every path returns how many entries succeeded, and Temp is cleared
 * once the transfer is done.
 */
using System.Collections.Generic;
using LanlaNia.Core;
using LanlaNia.Mods;
using UnityEngine;

namespace LanlaNia.Inv
{
    /// <summary>
    /// Quick-transfer paths between the player and an open container, local or remote.
    /// </summary>
    public static class Transfer
    {
        /// <summary>
        /// Shared scratch list for all operations. Each worker clears it before filling it, and
        /// Put, Move and TakeAllRaw clear it again when they finish.
        /// </summary>
        private static readonly List<ItemDrop.ItemData> Temp = new List<ItemDrop.ItemData>(64);
        /// <summary>
        /// Item names used for matching in the Similar operations; cleared at the start of each
        /// one.
        /// </summary>
        private static readonly HashSet<string> Names = new HashSet<string>();

        /// <summary>
        /// Decides whether a player item may be sent out. start is 1 when the hotbar is excluded,
        /// so row 0 is skipped. Rows from rows onward only qualify when quick transfer is enabled
        /// and the cell is a quick cell.
        /// </summary>
        private static bool Movable(Inventory p, ItemDrop.ItemData it, int start, int rows)
        {
            Vector2i pos = it.m_gridPos;

            if (pos.y < start) return false;
            if (pos.y >= rows && !(Plugin.TransferQuick.Value && Slots.IsQuickCell(p, pos.x, pos.y))) return false;
            // Equipped items, quest items and locked slots always stay put, whatever their row.
            return !it.m_equipped && !it.m_shared.m_questItem && !Slots.Locked(pos.x, pos.y);
        }


        /// <summary>
        /// Reports whether a player item should stay behind, based on the config switches rather
        /// than a hotbar argument. Locked slots always stay. Row 0 stays unless hotbar transfer is
        /// on. Other main rows never stay. Rows past the main grid stay unless quick transfer is on
        /// and the cell is a quick cell.
        /// </summary>
        public static bool Keep(Inventory p, ItemDrop.ItemData it)
        {
            Vector2i pos = it.m_gridPos;

            if (Slots.Locked(pos.x, pos.y)) return true;
            if (pos.y == 0) return !Plugin.TransferHotbar.Value;
            if (pos.y < Slots.MainRows(p)) return false;
            return !Plugin.TransferQuick.Value || !Slots.IsQuickCell(p, pos.x, pos.y);
        }


        public static int PutAll(Inventory p, Inventory c, bool hotbar, Container remote = null)
        {
            // The finally block turns Bypass off even if the worker throws, and the other three
            // wrappers do the same.
            Backpacks.Bypass(true);
            try { return PutAllRaw(p, c, hotbar, remote); }
            finally { Backpacks.Bypass(false); }
        }


        public static int PutSimilar(Inventory p, Inventory c, bool hotbar, Container remote = null)
        {
            Backpacks.Bypass(true);
            try { return PutSimilarRaw(p, c, hotbar, remote); }
            finally { Backpacks.Bypass(false); }
        }


        public static int TakeAll(Inventory p, Inventory c, Container remote = null)
        {
            Backpacks.Bypass(true);
            try { return TakeAllRaw(p, c, remote); }
            finally { Backpacks.Bypass(false); }
        }


        public static int TakeSimilar(Inventory p, Inventory c, Container remote = null, bool fill = false)
        {
            Backpacks.Bypass(true);
            try { return TakeSimilarRaw(p, c, remote, fill); }
            finally { Backpacks.Bypass(false); }
        }


        public static int Carry(Inventory from, Inventory to, List<ItemDrop.ItemData> items)
        {
            // A remote transfer is only possible when Muc reports the current container as remote;
            // otherwise remote stays null and the plain Move path runs.
            Container remote = Muc.Remote(Slots.Current) ? Slots.Current : null;

            Backpacks.Bypass(true);
            try
            {
                if (remote && Slots.IsContainer(to)) return Put(remote, from, items);
                if (remote && Slots.IsContainer(from))
                {
                    int done = 0;

                    for (int i = 0; i < items.Count; i++) if (Muc.Take(remote, items[i], to, items[i].m_stack)) done++;
                    // Empties the caller's list just as Put and Move do, so callers must not reuse
                    // it afterwards.
                    items.Clear();
                    return done;
                }
                return Move(from, to, items);
            }
            finally { Backpacks.Bypass(false); }
        }


        private static int PutAllRaw(Inventory p, Inventory c, bool hotbar, Container remote)
        {
            int  rows  = Slots.MainRows(p);
            int  start = hotbar ? 0 : 1;

            Temp.Clear();
            List<ItemDrop.ItemData> all = p.GetAllItems();
            for (int i = 0; i < all.Count; i++) if (Movable(p, all[i], start, rows)) Temp.Add(all[i]);
            // A non-null remote container routes through Muc, and c is not used at all in that
            // case.
            return remote ? Put(remote, p, Temp) : Move(p, c, Temp);
        }


        private static int PutSimilarRaw(Inventory p, Inventory c, bool hotbar, Container remote)
        {
            int rows  = Slots.MainRows(p);
            int start = hotbar ? 0 : 1;

            // Matching is by shared name only, so a stack of a different quality or world level
            // still counts as similar.
            Names.Clear();
            List<ItemDrop.ItemData> theirs = c.GetAllItems();
            for (int i = 0; i < theirs.Count; i++) Names.Add(theirs[i].m_shared.m_name);
            Temp.Clear();
            List<ItemDrop.ItemData> mine = p.GetAllItems();
            for (int i = 0; i < mine.Count; i++) if (Movable(p, mine[i], start, rows) && Names.Contains(mine[i].m_shared.m_name)) Temp.Add(mine[i]);
            return remote ? Put(remote, p, Temp) : Move(p, c, Temp);
        }


        private static int TakeAllRaw(Inventory p, Inventory c, Container remote)
        {
            Temp.Clear();
            List<ItemDrop.ItemData> all   = c.GetAllItems();
            // Locked container cells are only honoured when c really is a container, not some
            // other inventory.
            bool                    quest = Slots.IsContainer(c);

            for (int i = 0; i < all.Count; i++)
            {
                ItemDrop.ItemData it = all[i];
                if (quest && Slots.CLocked(it.m_gridPos.x, it.m_gridPos.y)) continue;
                Temp.Add(it);
            }
            if (!remote) return Move(c, p, Temp);

            int done = 0;
            // Each remote take asks for the whole stack and counts one per successful request.
            for (int i = 0; i < Temp.Count; i++) if (Muc.Take(remote, Temp[i], p, Temp[i].m_stack)) done++;
            Temp.Clear();
            return done;
        }


        /// <summary>
        /// Finds the first player stack inside the main rows with the same name, quality and world
        /// level that still has room. Returns null when no such stack exists.
        /// </summary>
        private static ItemDrop.ItemData Open(Inventory p, ItemDrop.ItemData like)
        {
            List<ItemDrop.ItemData> all  = p.GetAllItems();
            int                     rows = Slots.MainRows(p);

            for (int i = 0; i < all.Count; i++)
            {
                ItemDrop.ItemData it   = all[i];
                Vector2i          pos  = it.m_gridPos;
                int               max  = it.m_shared.m_maxStackSize;
                if (pos.y >= rows || it.m_stack >= max) continue;
                if (it.m_shared.m_name != like.m_shared.m_name || it.m_quality != like.m_quality || it.m_worldLevel != like.m_worldLevel) continue;
                return it;
            }
            return null;
        }


        private static int TakeSimilarRaw(Inventory p, Inventory c, Container remote, bool fill)
        {
            Names.Clear();
            List<ItemDrop.ItemData> mine = p.GetAllItems();
            for (int i = 0; i < mine.Count; i++) Names.Add(mine[i].m_shared.m_name);
            // With fill set, names from the player's backpack also count, unless the backpack is
            // the very inventory being taken from.
            if (fill)
            {
                Inventory other = Backpacks.Inventory(Player.m_localPlayer);
                if (other != null && other != c)
                {
                    List<ItemDrop.ItemData> extra = other.GetAllItems();
                    for (int i = 0; i < extra.Count; i++) Names.Add(extra[i].m_shared.m_name);
                }
            }
            Temp.Clear();
            List<ItemDrop.ItemData> all   = c.GetAllItems();
            bool                    quest = Slots.IsContainer(c);

            for (int i = 0; i < all.Count; i++)
            {
                ItemDrop.ItemData it = all[i];
                if (quest && Slots.CLocked(it.m_gridPos.x, it.m_gridPos.y)) continue;
                if (Names.Contains(it.m_shared.m_name)) Temp.Add(it);
            }

            int done = 0;
            for (int i = 0; i < Temp.Count; i++)
            {
                ItemDrop.ItemData it = Temp[i];

                if (remote)
                {
                    ItemDrop.ItemData like = Open(p, it);
                    // Room is whatever the matching stack can still hold, capped at the source
                    // stack. For example, max 50 with a matching stack of 30 and a source of 40
                    // gives room 20.
                    int room = like == null ? 0 : Mathf.Min(like.m_shared.m_maxStackSize - like.m_stack, it.m_stack);

                    // When filling and the matching stack cannot hold everything, the whole stack
                    // goes to an empty slot. Otherwise only room is moved onto the matching
                    // stack's cell.
                    if (fill && room < it.m_stack && p.HaveEmptySlot())
                    {
                        if (Muc.Take(remote, it, p, it.m_stack)) done++;
                    }
                    else if (room > 0 && Muc.Take(remote, it, p, like.m_gridPos, room)) done++;
                }
                else if (fill && p.CanAddItem(it)) 
                {
                    if (p.AddItem(it)) 
                    { 
                        c.RemoveItem(it); 
                        done++; 
                    } 
                }
                else 
                { 
                    // Without fill, only free space on existing stacks of this name and world
                    // level is used.
                    int free = p.FindFreeStackSpace(it.m_shared.m_name, it.m_worldLevel); 

                    if (free > 0) 
                    {
                        if (free >= it.m_stack) 
                        {
                            if (p.AddItem(it)) 
                            { 
                                c.RemoveItem(it); 
                                done++; 
                            }
                        }
                        else 
                        { 
                            // Partial move: a clone carries free units and the original keeps the
                            // rest in c. For example, a stack of 40 with free 15 sends 15 and
                            // leaves 25. If the add fails, the units are put back on the original.
                            ItemDrop.ItemData part = it.Clone(); 
                            part.m_stack = free; 
                            it.m_stack -= free; 
                            
                            if (p.AddItem(part)) 
                            {
                                done++; 
                            } 
                            else 
                            {
                                it.m_stack += free; 
                            } 
                        }
                    }
                }
            }
            Temp.Clear();
            // Remote changes go through Muc, so the Changed notifications are only raised for
            // local inventories.
            if (remote) return done;
            Slots.Changed(c);
            Slots.Changed(p);
            return done;
        }


        private static int Put(Container remote, Inventory from, List<ItemDrop.ItemData> items)
        {
            int done = 0;

            // Each item is offered to the remote container as a full stack, and one is counted per
            // accepted request.
            for (int i = 0; i < items.Count; i++) if (Muc.Put(remote, items[i], from, items[i].m_stack)) done++;
            items.Clear();
            return done;
        }


        private static int Move(Inventory from, Inventory to, List<ItemDrop.ItemData> items)
        {
            int done = 0;

            for (int i = 0; i < items.Count; i++)
            {
                ItemDrop.ItemData it = items[i];

                // The item is removed from the source only after the destination accepted it, so a
                // failed add leaves it where it was.
                if (!to.AddItem(it)) continue;
                from.RemoveItem(it);
                done++;
            }
            items.Clear();
            Slots.Changed(from);
            Slots.Changed(to);
            return done;
        }
    }
}
