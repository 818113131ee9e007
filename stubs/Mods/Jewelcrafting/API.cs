// Stand-in for Jewelcrafting's Jewelcrafting.API (not the mod): the colour of a socketed item, that of
// its first gem; none for an item without gems.
using UnityEngine;

namespace Jewelcrafting
{
    public static class API
    {
        public static Color? GetSocketableItemColor(ItemDrop.ItemData item)
        {
            foreach (string gem in GemStones.SocketsOf(item))
                if (gem.Length > 0 && GemStoneSetup.GemInfos.TryGetValue(gem, out GemStoneSetup.GemInfo info)) return info.Color;
            return null;
        }
    }
}
