// Stand-in for Path of Valheiman's PassiveTree.Conveniences (not the mod): its conveniences that
// talents unlock. Has tells a talent of the local player; StockOf counts an item carried and in the
// chests within its chest radius once "From Nearby Chests" is taken; PortalOre lets ore through
// portals; its patches let crafting and building take from those chests and the game's requirement
// lines count them.
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static class Conveniences
    {
        public static bool Has(Stat stat)
        {
            Progress p = Progress.Current;
            return p != null && p.Stats.Has(stat);
        }

        public static int StockOf(Player p, string name)
        {
            int n = p.GetInventory().CountItems(name);
            if (!Has(Stat.CraftFromChests)) return n;
            foreach (Container c in Chests(p)) n += c.GetInventory().CountItems(name);
            return n;
        }

        // The chests within its reach of the station in use, or of the player without one.
        internal static List<Container> Chests(Player p)
        {
            var near = new List<Container>();
            CraftingStation station = p.GetCurrentCraftingStation();
            Vector3 at = station ? station.transform.position : p.transform.position;
            float reach = ChestRadius.Reach(station);
            foreach (Object o in Object.FindObjectsByType(typeof(Container), FindObjectsSortMode.None))
            {
                var c = (Container)o;
                if (c && c.GetInventory() != null && Vector3.Distance(c.transform.position, at) <= reach) near.Add(c);
            }
            return near;
        }

        private static bool Covered(Player p, IEnumerable<Piece.Requirement> reqs, int quality, int amount)
        {
            foreach (Piece.Requirement req in reqs)
            {
                if (!req.m_resItem) continue;
                int need = req.GetAmount(quality) * amount;
                if (need > 0 && StockOf(p, req.m_resItem.m_itemData.m_shared.m_name) < need) return false;
            }
            return true;
        }

        public static class PortalOre
        {
            // Ore and metal that the game keeps from portals.
            public static bool Passes(ItemDrop.ItemData item) =>
                item != null && !item.m_shared.m_teleportable && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Material;
        }

        [HarmonyPatch(typeof(Player), "HaveRequirementItems")]
        public static class Player_HaveRequirementItems
        {
            private static bool Prefix(Player __instance, Recipe piece, bool discover, int qualityLevel, int amount, ref bool __result)
            {
                if (discover || piece.m_requireOnlyOneIngredient || !Has(Stat.CraftFromChests)) return true;
                __result = Covered(__instance, piece.m_resources, qualityLevel, amount);
                return false;
            }
        }

        // Crafting and building take what is carried first, the rest from the chests it admits; it steps
        // aside when another patch has already taken the materials.
        [HarmonyPatch(typeof(Player), nameof(Player.ConsumeResources))]
        [HarmonyPriority(Priority.Low)]
        public static class Player_ConsumeResources
        {
            private static bool Prefix(Player __instance, Piece.Requirement[] requirements, int qualityLevel, int itemQuality, int multiplier, bool __runOriginal)
            {
                if (!__runOriginal || !Has(Stat.CraftFromChests)) return __runOriginal;
                Inventory inv = __instance.GetInventory();
                List<Container> chests = Chests(__instance);
                foreach (Piece.Requirement req in requirements)
                {
                    if (!req.m_resItem) continue;
                    string name = req.m_resItem.m_itemData.m_shared.m_name;
                    int left = req.GetAmount(qualityLevel) * multiplier;
                    int carried = Mathf.Min(left, inv.CountItems(name, itemQuality));
                    if (carried > 0) inv.RemoveItem(name, carried, itemQuality);
                    left -= carried;
                    foreach (Container c in chests)
                    {
                        if (left <= 0) break;
                        int n = Mathf.Min(left, c.GetInventory().CountItems(name, itemQuality));
                        if (n > 0) c.GetInventory().RemoveItem(name, n, itemQuality);
                        left -= n;
                    }
                }
                return false;
            }
        }

        // The game's requirement line counts the chests too: its amount is no longer red when they cover it.
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.SetupRequirement))]
        public static class InventoryGui_SetupRequirement_Chests
        {
            private static void Postfix(Transform elementRoot, Piece.Requirement req, Player player, int quality, int craftMultiplier, bool __result)
            {
                if (!__result || !Has(Stat.CraftFromChests)) return;
                if (StockOf(player, req.m_resItem.m_itemData.m_shared.m_name) >= req.GetAmount(quality) * craftMultiplier)
                    elementRoot.Find("res_amount").GetComponent<TMPro.TMP_Text>().color = Color.white;
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements), typeof(Piece), typeof(Player.RequirementMode))]
        public static class Player_HaveRequirements_Piece
        {
            private static void Postfix(Player __instance, Piece piece, Player.RequirementMode mode, ref bool __result)
            {
                if (__result || mode != Player.RequirementMode.CanBuild || !Has(Stat.CraftFromChests)) return;
                if (piece.m_craftingStation && !CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, __instance.transform.position)) return;
                __result = Covered(__instance, piece.m_resources, 1, 1);
            }
        }
    }
}
