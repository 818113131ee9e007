/*
 * Implements the quick stack, restock, consolidate and sort actions for the local player. Nearby
 * picks accessible containers within Policy.StackRange from Stock's shared list and prunes
 * destroyed entries as it goes. QuickStack and Restock then move matching items into or out of
 * each of those containers, claiming network ownership first when needed. Consolidate merges
 * partial stacks inside the player inventory and the equipped backpack. TickKeys checks the bound
 * keys and reports each result as a top-left message. Near and Candidates are reused static
 * buffers, so each call overwrites what the previous call left in them.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using LanlaNia.Core;
using LanlaNia.Inv;
using LanlaNia.Net;
using UnityEngine;

namespace LanlaNia.Mods
{
    // Quick Stack / Restock / Consolidate.
    public static class Stack
    {
        /// <summary>
        /// Returned directly by Nearby, so a caller must finish with the list before Nearby runs
        /// again.
        /// </summary>
        private static readonly List<Container> Near = new List<Container>(16);
        private static readonly List<ItemDrop.ItemData> Candidates = new List<ItemDrop.ItemData>(64);

        private static List<Container> Nearby(Vector3 pos)
        {
            Near.Clear();
            Player self = Player.m_localPlayer;

            if (!self)
            {
                return Near;
            }

            long pid = self.GetPlayerID();
            float range = Policy.StackRange;
            // Squared distance is compared so no square root is needed. A range of 10 gives a
            // limit of 100.
            float limit = range * range;

            // Walking backwards lets destroyed containers be removed from Stock.All without
            // skipping the entry after them.
            for (int i = Stock.All.Count - 1; i >= 0; i--)
            {
                Container c = Stock.All[i];

                if (!c)
                {
                    Stock.All.RemoveAt(i);
                    continue;
                }

                ZNetView nv = Stock.Nview(c);

                // Containers without a valid network view or an inventory are skipped for this
                // call but stay in the list.
                if (!(nv && nv.IsValid()) || (c.GetInventory() == null))
                {
                    continue;
                }

                if (((c.transform.position - pos).sqrMagnitude > limit) || !Stock.CanAccess(c, pid))
                {
                    continue;
                }

                Near.Add(c);
            }

            return Near;
        }

        public static int QuickStack(Player p)
        {
            if (!p || !Policy.CanQuickStack)
            {
                return 0;
            }

            Inventory src = p.GetInventory();
            List<Container> near = Nearby(p.transform.position);
            bool hot = Plugin.TransferHotbar.Value;
            int moved = 0;
            int n = near.Count;

            for (int i = 0; i < n; i++)
            {
                Container c = near[i];
                ZNetView nv = Stock.Nview(c);

                // For a container owned by someone else, Muc.On hands the container to PutSimilar
                // instead of claiming ownership. Otherwise, containers in use or on vehicles are
                // skipped and the rest are claimed before the local write.
                if (!nv.IsOwner())
                {
                    if (Muc.On)
                    {
                        moved += Transfer.PutSimilar(src, c.GetInventory(), hot, c);
                        continue;
                    }

                    if (c.IsInUse() || Stock.IsVehicle(c))
                    {
                        continue;
                    }

                    nv.ClaimOwnership();
                }

                // Owned or newly claimed containers pass null in place of the container.
                moved += Transfer.PutSimilar(src, c.GetInventory(), hot, null);
            }

            return moved;
        }

        public static int Restock(Player p)
        {
            if (!p || !Policy.CanQuickStack)
            {
                return 0;
            }

            Inventory dst = p.GetInventory();
            List<Container> near = Nearby(p.transform.position);
            int moved = 0;
            int n = near.Count;

            for (int i = 0; i < n; i++)
            {
                Container c = near[i];
                ZNetView nv = Stock.Nview(c);

                // Mirrors QuickStack's ownership handling, moving items from the container into
                // the player inventory with TakeSimilar.
                if (!nv.IsOwner())
                {
                    if (Muc.On)
                    {
                        moved += Transfer.TakeSimilar(dst, c.GetInventory(), c, false);
                        continue;
                    }

                    if (c.IsInUse() || Stock.IsVehicle(c))
                    {
                        continue;
                    }

                    nv.ClaimOwnership();
                }

                moved += Transfer.TakeSimilar(dst, c.GetInventory(), null, false);
            }

            return moved;
        }

        public static bool Consolidate(Player p)
        {
            if (!p)
            {
                return false;
            }

            Inventory inv = p.GetInventory();
            // In the player inventory, any slot that Slots.Guarded reports for that inventory is
            // left out of merging.
            bool moved = ConsolidateInto(inv, delegate(int x, int y) { return Slots.Guarded(inv, x, y); });
            Inventory bp = Backpacks.Inventory(p);

            if (bp != null)
            {
                // The backpack uses CLocked only when Slots treats it as a container; otherwise no
                // slot is locked. The OR makes the result true if either inventory merged
                // anything.
                moved |= ConsolidateInto(bp, Slots.IsContainer(bp) ? (Func<int, int, bool>)Slots.CLocked : delegate { return false; });
            }

            return moved;
        }

        public static void TickKeys(Player p)
        {
            // TidyKey value 1 runs quick stack and 2 sorts the bag. Either one ends the tick
            // before the configurable keys are read.
            int tk = Pov.TidyKey();

            if (tk == 1)
            {
                if (Plugin.QuickStack.Value) Say(p, Policy.CanQuickStack ? Report(Loc.MsgQuickStack, QuickStack(p)) : StackOff());
                return;
            }

            if (tk == 2)
            {
                SortBag(p);
                return;
            }

            // When RunicStorage is present and not overridden, the configurable keys are ignored
            // here.
            if (RunicStorage.On && !Plugin.OverrideRunicStorage.Value)
            {
                return;
            }

            KeyboardShortcut qs = Plugin.StackKeys[0].Value,
                             rs = Plugin.StackKeys[1].Value,
                             cs = Plugin.StackKeys[2].Value;

            // With no main key bound for any of the three actions, there is nothing to check.
            if ((qs.MainKey == KeyCode.None) && (rs.MainKey == KeyCode.None) && (cs.MainKey == KeyCode.None))
            {
                return;
            }

            bool on = Plugin.QuickStack.Value;

            // At most one action runs per tick, in the order quick stack, restock, consolidate.
            // Consolidate still works when the QuickStack setting is off.
            if (on && Plugin.Pressed(qs))
            {
                Say(p, Policy.CanQuickStack ? Report(Loc.MsgQuickStack, QuickStack(p)) : StackOff());
            }
            else if (on && Plugin.Pressed(rs))
            {
                Say(p, Policy.CanQuickStack ? Report(Loc.MsgRestock, Restock(p)) : StackOff());
            }
            else if (Plugin.Pressed(cs))
            {
                Say(p, Consolidate(p) ? Loc.MsgConsolidate : Loc.MsgNothing);
            }
        }

        public static string StackOff()
        {
            // Names the POV lock when that is what blocks stacking, and otherwise gives the
            // generic off message.
            return Pov.StackLocked ? Loc.WhyPovStack : Loc.MsgStackOff;
        }

        private static void SortBag(Player p)
        {
            Inventory inv = p.GetInventory();

            // Sorting is skipped entirely when Slots.Draw returns false for the inventory.
            if (!Slots.Draw(inv))
            {
                return;
            }

            Slots.SortPlayer(inv, 2, Plugin.SortHotbar.Value);
            InventoryGui gui = InventoryGui.instance;

            if (gui)
            {
                // The move effect plays at the GUI's position only when an inventory GUI instance
                // exists.
                gui.m_moveItemEffects.Create(gui.transform.position, Quaternion.identity, null, 1f, -1, default(ZDOID));
            }
        }

        private static string Report(string fmt, int n)
        {
            // A zero or negative count reports nothing. Otherwise the count is formatted into fmt.
            return (n <= 0) ? Loc.MsgNothing : string.Format(fmt, n);
        }

        private static void Say(Player p, string text)
        {
            p.Message(MessageHud.MessageType.TopLeft, text, 0, null);
        }

        private static bool CanMerge(ItemDrop.ItemData a, ItemDrop.ItemData b)
        {
            // Stacks merge only when name, quality and world level all match. No other item data
            // is compared.
            return (a.m_shared.m_name == b.m_shared.m_name) && (a.m_quality == b.m_quality) && (a.m_worldLevel == b.m_worldLevel);
        }

        /// <summary>
        /// Each candidate in order fills to its max stack from later matching items;
        /// emptied sources are removed and nulled so they are skipped. Two stacks of 30 and 40 with
        /// a cap of 50 become 50 and 20.
        /// </summary>
        private static bool ConsolidateInto(Inventory inv, Func<int, int, bool> locked)
        {
            // Items in locked slots are filtered out first, so they neither give nor receive.
            Candidates.Clear();
            List<ItemDrop.ItemData> all = inv.GetAllItems();

            for (int i = 0; i < all.Count; i++)
            {
                ItemDrop.ItemData it = all[i];

                if (!locked(it.m_gridPos.x, it.m_gridPos.y))
                {
                    Candidates.Add(it);
                }
            }

            bool moved = false;
            int n = Candidates.Count;

            for (int i = 0; i < n; i++)
            {
                ItemDrop.ItemData dest = Candidates[i];

                // Entries nulled after being emptied in an earlier pass are skipped as
                // destinations.
                if (dest == null || dest.m_stack <= 0)
                {
                    continue;
                }

                int cap = dest.m_shared.m_maxStackSize;

                // Only later candidates feed dest, and the inner loop stops as soon as dest
                // reaches its cap.
                for (int j = i + 1; j < n && dest.m_stack < cap; j++)
                {
                    if (i == j)
                    {
                        continue;
                    }

                    ItemDrop.ItemData src = Candidates[j];

                    if (src == null || src.m_stack <= 0 || !CanMerge(dest, src))
                    {
                        continue;
                    }

                    // With cap 20, dest 15 and src 3, take is 3, so dest becomes 18 and src is
                    // emptied and removed.
                    int take = Mathf.Min(cap - dest.m_stack, src.m_stack);

                    if (take <= 0)
                    {
                        continue;
                    }

                    dest.m_stack += take;
                    src.m_stack -= take;
                    moved = true;

                    if (src.m_stack <= 0)
                    {
                        // Removing the item from inv does not shift Candidates, so the entry is
                        // nulled to keep the indices stable.
                        inv.RemoveItem(src);
                        Candidates[j] = null;
                    }
                }
            }

            Candidates.Clear();

            if (moved)
            {
                // Slots is notified once per call, and only when at least one merge happened.
                Slots.Changed(inv);
            }

            return moved;
        }
    }
}
