// Stand-in for Path of Valheiman's PassiveTree.Equipment (not the mod): its second belt. While its
// belt talent is taken (On), a utility item equipped over a worn one is worn beside it as the second
// belt instead of replacing it; Second is that item while it is still carried.
using HarmonyLib;

namespace PassiveTree
{
    public static class Equipment
    {
        public static ItemDrop.ItemData second;

        public static bool On => Conveniences.Has(Stat.SecondBelt);

        public static ItemDrop.ItemData Second
        {
            get
            {
                Player p = Player.m_localPlayer;
                return second != null && p && p.GetInventory().ContainsItem(second) ? second : null;
            }
        }

        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> Utility = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_utilityItem");

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
        public static class Humanoid_EquipItem
        {
            private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
            {
                if (item == null || item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Utility || __instance != Player.m_localPlayer) return true;
                if (item == second) { __result = true; return false; }
                ItemDrop.ItemData worn = Utility(__instance);
                if (!On || worn == null || worn == item || Second != null || !__instance.GetInventory().ContainsItem(item)) return true;
                second = item;
                item.m_equipped = true;
                __result = true;
                return false;
            }
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipItem))]
        public static class Humanoid_UnequipItem
        {
            private static bool Prefix(ItemDrop.ItemData item)
            {
                if (item == null || item != second) return true;
                second = null;
                item.m_equipped = false;
                return false;
            }
        }
    }
}
