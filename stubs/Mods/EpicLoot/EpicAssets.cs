// Stand-in for Epic Loot's EpicLoot.EpicAssets (not the mod): the mod's art, blank placeholders here.
using UnityEngine;

namespace EpicLoot
{
    public static class EpicAssets
    {
        public static Sprite MapIconBounty = Blank("MapIconBounty");
        public static Sprite MapIconTreasureMap = Blank("MapIconTreasureMap");

        static Sprite Blank(string name)
        {
            Sprite s = Sprite.Create(new Texture2D(32, 32), new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f));
            s.name = name;
            return s;
        }
    }
}
