// Stand-in for Valheim Enchantment System's kg.ValheimEnchantmentSystem.Utils (not the mod): a lighter
// shade of an html colour.
using UnityEngine;

namespace kg.ValheimEnchantmentSystem
{
    public static class Utils
    {
        public static string IncreaseColorLight(string hex)
        {
            if (!ColorUtility.TryParseHtmlString(hex, out Color c)) return hex;
            c = Color.Lerp(c, Color.white, 0.25f);
            return "#" + ColorUtility.ToHtmlStringRGB(c);
        }
    }
}
