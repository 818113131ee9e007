// Stand-in for the Unity engine type UnityEngine.ColorUtility (not the engine): HTML colour strings
// ("#RGB", "#RRGGBB", "#RGBA", "#RRGGBBAA" or a colour name) to Color and back.
using System.Globalization;

namespace UnityEngine
{
    public static class ColorUtility
    {
        static readonly string[] Names = { "red", "FF0000", "cyan", "00FFFF", "blue", "0000FF", "darkblue", "0000A0", "lightblue", "ADD8E6",
            "purple", "800080", "yellow", "FFFF00", "lime", "00FF00", "fuchsia", "FF00FF", "white", "FFFFFF", "silver", "C0C0C0",
            "grey", "808080", "black", "000000", "orange", "FFA500", "brown", "A52A2A", "maroon", "800000", "green", "008000",
            "olive", "808000", "navy", "000080", "teal", "008080", "aqua", "00FFFF", "magenta", "FF00FF" };

        public static bool TryParseHtmlString(string htmlString, out Color color)
        {
            color = new Color(0f, 0f, 0f, 1f);
            if (string.IsNullOrEmpty(htmlString)) return false;
            string hex = null;
            if (htmlString[0] == '#') hex = htmlString.Substring(1);
            else
                for (int i = 0; i < Names.Length; i += 2)
                    if (string.Equals(Names[i], htmlString, System.StringComparison.OrdinalIgnoreCase)) hex = Names[i + 1];
            if (hex == null) return false;
            if (hex.Length == 3 || hex.Length == 4)
            {
                var sb = new System.Text.StringBuilder();
                foreach (char ch in hex) sb.Append(ch).Append(ch);
                hex = sb.ToString();
            }
            if (hex.Length != 6 && hex.Length != 8) return false;
            if (!uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint v)) return false;
            if (hex.Length == 6) v = (v << 8) | 0xFF;
            color = new Color32((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
            return true;
        }

        public static string ToHtmlStringRGB(Color color)
        {
            Color32 c = color;
            return c.r.ToString("X2") + c.g.ToString("X2") + c.b.ToString("X2");
        }

        public static string ToHtmlStringRGBA(Color color)
        {
            Color32 c = color;
            return c.r.ToString("X2") + c.g.ToString("X2") + c.b.ToString("X2") + c.a.ToString("X2");
        }
    }
}
