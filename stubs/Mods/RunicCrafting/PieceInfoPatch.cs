// Stand-in for Runic Crafting's build HUD patch (not the mod): the selected piece's panel lists its
// requirements with what the inventory and the chests in range hold.
using HarmonyLib;

namespace RunicCrafting.Hud
{
    [HarmonyPatch(typeof(global::Hud), "SetupPieceInfo")]
    internal static class PieceInfoPatch
    {
        static void Postfix(global::Hud __instance, Piece piece)
        {
            Player player = Player.m_localPlayer;
            if (!piece || !player) return;
            Chests.Scan(player.transform.position);
            foreach (Piece.Requirement req in piece.m_resources)
            {
                if (!req.m_resItem) continue;
                string name = req.m_resItem.m_itemData.m_shared.m_name;
                __instance.m_pieceDescription.text += "\n" + Localization.instance.Localize(name) + " "
                    + (player.GetInventory().CountItems(name) + Chests.Count(name)) + "/" + req.GetAmount(0);
            }
        }
    }
}
