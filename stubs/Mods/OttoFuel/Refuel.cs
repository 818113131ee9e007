// Stand-in for OttoFuel's refuelling (not the mod): a fire or smelter within its range of the local
// player that has room for fuel gets one of its fuel items from the player's inventory.
using UnityEngine;

namespace OttoFuel.GameClasses
{
    internal static class Refuel
    {
        const float Range = 10f;

        internal static void TopUp(Component station, ItemDrop fuel, float max)
        {
            Player player = Player.m_localPlayer;
            ZNetView nview = station.GetComponent<ZNetView>();
            if (!player || !fuel || !nview || !nview.IsValid()) return;
            if (Vector3.Distance(player.transform.position, station.transform.position) > Range) return;
            if (Mathf.CeilToInt(nview.GetZDO().GetFloat(ZDOVars.s_fuel)) >= max) return;
            string name = fuel.m_itemData.m_shared.m_name;
            if (!player.GetInventory().HaveItem(name)) return;
            player.GetInventory().RemoveItem(name, 1);
            nview.InvokeRPC("RPC_AddFuel");
        }
    }
}
