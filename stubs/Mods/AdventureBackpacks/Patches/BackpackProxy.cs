// Stand-in for Adventure Backpacks' backpack window (not the mod): its open key shows the worn
// backpack's inventory through a container named AB_BackpackProxy.
using AdventureBackpacks.API;
using HarmonyLib;
using UnityEngine;

namespace AdventureBackpacks.Patches
{
    [HarmonyPatch(typeof(Player), "Update")]
    static class BackpackProxy
    {
        static Container _proxy;
        static readonly AccessTools.FieldRef<Container, Inventory> Contents = AccessTools.FieldRefAccess<Container, Inventory>("m_inventory");

        // Its window is the container the inventory screen has open, and it shows the worn backpack.
        internal static bool Open => _proxy && _proxy.IsInUse() && Contents(_proxy) == ABAPI.GetEquippedBackpackInventory(Player.m_localPlayer);

        static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer || !InventoryGui.instance || !ZInput.GetKeyDown(AdventureBackpacks.OpenKey.Value)) return;
            Inventory pack = ABAPI.GetEquippedBackpackInventory(__instance);
            if (pack == null) return;
            if (!_proxy)
            {
                var go = new GameObject("AB_BackpackProxy");
                go.AddComponent<ZNetView>();
                _proxy = go.AddComponent<Container>();
            }
            _proxy.transform.position = __instance.transform.position;
            Contents(_proxy) = pack;
            _proxy.m_name = pack.GetName();
            InventoryGui.instance.Show(_proxy);
        }
    }
}
