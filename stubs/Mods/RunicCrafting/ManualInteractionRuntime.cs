// Stand-in for Runic Crafting's RunicCrafting.Integration.ManualInteractionRuntime (not the mod):
// when the player feeds a fire, smelter or cooking station by hand and carries none of its fuel,
// one is fetched from the chests in range of the station first.
using HarmonyLib;

namespace RunicCrafting.Integration
{
    public static class ManualInteractionRuntime
    {
        public static void PrepareFire(Fireplace station) => Fetch(station, station.m_fuelItem);

        public static void PrepareSmelterFuel(Smelter station) => Fetch(station, station.m_fuelItem);

        public static void PrepareCookingFuel(CookingStation station) => Fetch(station, station.m_fuelItem);

        static void Fetch(UnityEngine.Component station, ItemDrop fuel)
        {
            Player player = Player.m_localPlayer;
            if (!player || !fuel) return;
            string name = fuel.m_itemData.m_shared.m_name;
            if (player.GetInventory().HaveItem(name)) return;
            Chests.Scan(station.transform.position);
            Chests.Take(name, 1, player.GetInventory());
        }
    }

    [HarmonyPatch]
    internal static class ManualInteractionPatches
    {
        [HarmonyPrefix, HarmonyPatch(typeof(Fireplace), nameof(Fireplace.Interact))]
        static void FeedFire(Fireplace __instance, bool hold)
        {
            if (!hold) ManualInteractionRuntime.PrepareFire(__instance);
        }

        [HarmonyPrefix, HarmonyPatch(typeof(Smelter), nameof(Smelter.OnAddFuel))]
        static void FeedSmelter(Smelter __instance, ItemDrop.ItemData item)
        {
            if (item == null) ManualInteractionRuntime.PrepareSmelterFuel(__instance);
        }

        [HarmonyPrefix, HarmonyPatch(typeof(CookingStation), "OnAddFuelSwitch")]
        static void FeedCooking(CookingStation __instance, ItemDrop.ItemData item)
        {
            if (item == null) ManualInteractionRuntime.PrepareCookingFuel(__instance);
        }
    }
}
