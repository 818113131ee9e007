// Stand-in for LokiValkyr's Appearance (not the mod): a Valkyr's looks (hairstyle, eye glow), kept
// in the player's custom data so that they are saved with the character.
using System.Globalization;

namespace LokiValkyr
{
    public class Appearance
    {
        private const string HairKey = "LokiValkyr.HairStyle", GlowKey = "LokiValkyr.EyeGlow";

        public int HairStyle;
        public float EyeGlow;

        public static Appearance Of(Player player)
        {
            var a = new Appearance();
            if (player.m_customData.TryGetValue(HairKey, out string hair)) int.TryParse(hair, out a.HairStyle);
            if (player.m_customData.TryGetValue(GlowKey, out string glow)) float.TryParse(glow, NumberStyles.Float, CultureInfo.InvariantCulture, out a.EyeGlow);
            return a;
        }

        public static void Set(Player player, Appearance appearance)
        {
            player.m_customData[HairKey] = appearance.HairStyle.ToString(CultureInfo.InvariantCulture);
            player.m_customData[GlowKey] = appearance.EyeGlow.ToString(CultureInfo.InvariantCulture);
        }
    }
}
