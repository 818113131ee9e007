using System.Collections.Generic;
using LanlaNia.Core;
using LanlaNia.Mods;
using LanlaNia.Patches;
using UnityEngine;

#nullable disable

namespace LanlaNia.Inv
{
    // A way of breaking crafted items down. A provider registers one of these, and the rest of
    // the mod asks nothing else about how it is done.
    public abstract class Recycler
    {
        // Whether this one is complete enough to use.
        public abstract bool On { get; }

        // Everything it can break down right now, each beside the recipe that made it and
        // whether it can. ``why`` is filled only for the ones it cannot.
        public abstract void List(Player player, List<Recipe> recipes, List<ItemDrop.ItemData> items,
            List<bool> can, Dictionary<ItemDrop.ItemData, string> why);

        // Fills ``into`` with what this item would be broken into.
        public abstract void Gains(ItemDrop.ItemData item, Recipe recipe, List<KeyValuePair<ItemDrop, int>> into);

        // Breaks one item down. Returns whether it was done.
        public abstract bool Take(Player player, ItemDrop.ItemData item, Recipe recipe);
    }

    public static class Recycling
    {
        /// <summary>
        /// These three lists stay index-aligned: the entry at position i in each describes the same
        /// row.
        /// </summary>
        private static readonly List<Recipe> Recipes = new List<Recipe>(64);
        private static readonly List<ItemDrop.ItemData> Items = new List<ItemDrop.ItemData>(64);
        private static readonly List<bool> Can = new List<bool>(64);

        // Recipe Need Resources' own entry for each listed item.
        private static readonly Dictionary<ItemDrop.ItemData, object> Contexts =
            new Dictionary<ItemDrop.ItemData, object>(64);

        // Why a row cannot be broken down, for those the provider keeps locked.
        private static readonly Dictionary<ItemDrop.ItemData, string> Why =
            new Dictionary<ItemDrop.ItemData, string>(64);

        private static bool _own;
        private static Recycler _native;

        public static Recycler Provider => _native;

        // Whether the registered provider is the rule in force: it is on, and nothing that would
        // take it over is loaded. Judged at the moment of the question.
        public static bool Native =>
            _native != null && _native.On && !Mods.Recycle.On && !Rnr.On;

        public static void Register(Recycler r) => _native = r;

        public static void Unregister(Recycler r)
        {
            // Only the current provider can remove itself, so a late unregister from a replaced
            // provider leaves the newer one in place.
            if (ReferenceEquals(_native, r)) _native = null;
        }

        // We are active at all, and there is a way to answer.
        public static bool Ours => Plugin.Active && (Rnr.On || Native);

        /// <summary>
        /// Being on our tab is not enough; a provider must still be able to answer.
        /// </summary>
        public static bool Own => _own && Ours;

        public static bool Active => Mods.Recycle.Active || Own;

        // Whether the panel should be on at all: the other recycler's own test when it is
        // installed, otherwise ours with a crafting station at hand.
        public static bool Available
        {
            get
            {
                if (Mods.Recycle.On) return Mods.Recycle.Available;
                Player p = Player.m_localPlayer;
                return Ours && p && p.GetCurrentCraftingStation();
            }
        }

        // Puts the panel up on the recycle tab, ours or the other recycler's.
        public static void Select(InventoryGui gui)
        {
            if (Mods.Recycle.On)
            {
                Mods.Recycle.Select();
                return;
            }

            if (!Ours) return;

            // Our list reuses the craft tab, so that tab is selected before the panel is rebuilt.
            if (!gui.InCraftTab()) gui.OnTabCraftPressed();
            _own = true;
            CraftView.Dirty = true;
            CraftState.UpdatePanel(gui, false);
        }

        // The tab is switched off.
        public static void Leave() => _own = false;

        // Why this item cannot be broken down, or null.
        public static string Reason(ItemDrop.ItemData item)
        {
            string r;
            return item == null || !Why.TryGetValue(item, out r) ? null : r;
        }

        // Rebuilds the craft list from whichever provider is in force.
        public static bool BuildList(InventoryGui gui)
        {
            // Returns false so the caller's own list building proceeds when we are not on our tab.
            if (!Own) return false;

            Player p = Player.m_localPlayer;
            Recipes.Clear();
            Items.Clear();
            Can.Clear();
            Contexts.Clear();
            // Why and Contexts are cleared with the list, so a row's lock reason or Recipe Need
            // Resources entry never outlives the rebuild.
            Why.Clear();
            if (p)
            {
                if (Rnr.On) FromRnr(p);
                else if (Native) _native.List(p, Recipes, Items, Can, Why);
            }

            CraftState.SetList(gui, Recipes, Items, Can);
            return true;
        }

        // Everything there is to break down, straight out of Recipe Need Resources' own analysis:
        // an item listed for several of its recipes is listed once, for whichever came first.
        private static void FromRnr(Player player)
        {
            System.Collections.IList found = Rnr.Analyze(player.GetInventory(), player);
            if (found == null) return;

            for (int i = 0; i < found.Count; i++)
            {
                object c = found[i];
                ItemDrop.ItemData item = Rnr.ItemOf(c);
                Recipe recipe = Rnr.RecipeOf(c);
                // Rows with no item, no recipe or no recipe product are skipped; the ContainsKey
                // test keeps only the first entry for each item.
                if (item == null || !recipe || !recipe.m_item || Contexts.ContainsKey(item)) continue;

                string why = Rnr.Why(c);
                Recipes.Add(recipe);
                Items.Add(item);
                Can.Add(why == null);
                Contexts[item] = c;
                if (why != null) Why[item] = why;
            }
        }

        // What the provider in force would return for this item. Nothing when the entry is not
        // one of ours.
        public static void Gains(ItemDrop.ItemData item, Recipe recipe, List<KeyValuePair<ItemDrop, int>> into)
        {
            into.Clear();
            if (item == null || !recipe) return;

            if (Rnr.On)
            {
                object c;
                // With Recipe Need Resources loaded, an item missing from the last analysis gives
                // nothing, even if a registered provider could answer.
                if (Contexts.TryGetValue(item, out c)) Rnr.Gains(c, into);
                return;
            }

            if (Native) _native.Gains(item, recipe, into);
        }

        // Whether a break-down click is left to the game. Ours are handled here, asking first
        // where the item needs confirmation.
        public static bool Intercept(InventoryGui gui)
        {
            // True hands the click back to the game; every path after this returns false, so our
            // tab never falls through to the game's own handling.
            if (!Own) return true;

            ItemDrop.ItemData item = CraftState.ItemOf(CraftState.Selected(gui));
            RecycleView panel = InventoryGuiPatches.Recycles;
            // A click with nothing selected is swallowed, not passed on.
            if (item == null) return false;

            if (panel != null && RecycleView.Needs(Player.m_localPlayer, item))
            {
                panel.Request(item);
                return false;
            }

            Do(gui, item);
            return false;
        }

        public static void Confirmed(InventoryGui gui)
        {
            ItemDrop.ItemData item = CraftState.ItemOf(CraftState.Selected(gui));
            if (item != null) Do(gui, item);
        }

        private static void Do(InventoryGui gui, ItemDrop.ItemData item)
        {
            Player player = Player.m_localPlayer;
            // Locked rows are refused again here, since a confirmation may arrive after the click
            // that opened it.
            if (!player || Why.ContainsKey(item)) return;

            Inventory inv = player.GetInventory();
            if (!inv.ContainsItem(item)) return; // gone between the panel opening and the click

            Recipe mine = CraftState.RecipeOf(CraftState.Selected(gui));

            bool done = false;
            if (Rnr.On)
            {
                // Recipe Need Resources owns the test and the move.
                object c;
                done = Contexts.TryGetValue(item, out c) && Rnr.Apply(c, inv, player);
            }
            else if (mine && Native) done = _native.Take(player, item, mine);
            // The effect, message and list refresh happen only after a successful break-down.
            if (!done) return;

            CraftingStation table = player.GetCurrentCraftingStation();
            if (table) table.m_craftItemDoneEffects.Create(player.transform.position, Quaternion.identity);

            player.Message(MessageHud.MessageType.TopLeft,
                string.Format(Loc.RecDone, Loc.Item(item.m_shared.m_name)));

            CraftView.Dirty = true;
            CraftState.UpdatePanel(gui, false);
        }

        // Gives the materials back; anything that does not fit is spawned beside the player.
        public static void Give(Player player, Inventory inv, ItemDrop drop, int amount)
        {
            // Materials are added one full stack at a time; at least 1 keeps a zero max stack size
            // from looping forever.
            int step = Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
            while (amount > 0)
            {
                int now = Mathf.Min(amount, step);
                // A chunk that cannot be added is dropped whole in front of and above the player,
                // so no amount is lost; for example, 120 with a stack of 50 adds 50, 50, then 20.
                if (!inv.CanAddItem(drop.gameObject, now) || !inv.AddItem(drop.gameObject, now))
                {
                    ItemDrop extra = UnityEngine.Object.Instantiate(drop.gameObject,
                        player.transform.position + player.transform.forward + Vector3.up,
                        Quaternion.identity).GetComponent<ItemDrop>();
                    if (extra) extra.SetStack(now);
                }
                amount -= now;
            }
        }
    }
}
