// Stand-in for the mod loader's BepInEx.Configuration.TomlTypeConverter (not the loader): setting values to
// and from the text of the config file, in invariant culture (a Vector2 as {"x":..,"y":..}).
using System;
using System.Globalization;
using System.Text;

namespace BepInEx.Configuration
{
    public static class TomlTypeConverter
    {
        public static string ConvertToString(object value, Type valueType)
        {
            if (valueType == typeof(string)) return Escape((string)value ?? "");
            if (valueType == typeof(bool)) return (bool)value ? "true" : "false";
            if (valueType == typeof(KeyboardShortcut)) return ((KeyboardShortcut)value).Serialize();
            if (valueType.IsEnum || IsNumber(valueType)) return Convert.ToString(value, CultureInfo.InvariantCulture);
            if (valueType == typeof(UnityEngine.Vector2))
            {
                var v = (UnityEngine.Vector2)value;
                return "{\"x\":" + v.x.ToString(CultureInfo.InvariantCulture) + ",\"y\":" + v.y.ToString(CultureInfo.InvariantCulture) + "}";
            }
            throw new InvalidOperationException("Cannot convert from type " + valueType);
        }

        public static object ConvertToValue(string value, Type valueType)
        {
            if (valueType == typeof(string)) return Unescape(value);
            if (valueType == typeof(bool)) return bool.Parse(value);
            if (valueType == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(value);
            if (valueType.IsEnum) return Enum.Parse(valueType, value, true);
            if (IsNumber(valueType)) return Convert.ChangeType(value, valueType, CultureInfo.InvariantCulture);
            if (valueType == typeof(UnityEngine.Vector2))
            {
                // {"x":1.5,"y":-2}: the two numbers after their names.
                string[] parts = value.Trim('{', '}', ' ').Split(',');
                // Each number is taken by position after its colon, so x must come first. BepInEx
                // converts Vector2 with Unity's JsonUtility instead.
                float Part(int i) => float.Parse(parts[i].Substring(parts[i].IndexOf(':') + 1), CultureInfo.InvariantCulture);
                return new UnityEngine.Vector2(Part(0), Part(1));
            }
            throw new InvalidOperationException("Cannot convert to type " + valueType);
        }

        /// <summary>
        /// The set of types is fixed here, while BepInEx lets mods add converters for other types
        /// with AddConverter.
        /// </summary>
        internal static bool CanConvert(Type t) =>
            t == typeof(string) || t == typeof(bool) || t == typeof(KeyboardShortcut) || t.IsEnum || IsNumber(t) ||
            t == typeof(UnityEngine.Vector2);

        static bool IsNumber(Type t) =>
            t == typeof(int) || t == typeof(float) || t == typeof(double) || t == typeof(long) || t == typeof(decimal) ||
            t == typeof(short) || t == typeof(byte) || t == typeof(uint) || t == typeof(ushort) || t == typeof(sbyte) || t == typeof(ulong);

        // One value is one line of the file: backslashes and line breaks are written as escapes.
        static string Escape(string s)
        {
            var sb = new StringBuilder(s.Length);
            foreach (char c in s)
                switch (c)
                {
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default: sb.Append(c); break;
                }
            return sb.ToString();
        }

        static string Unescape(string s)
        {
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c != '\\' || i + 1 == s.Length) { sb.Append(c); continue; }
                char n = s[++i];
                sb.Append(n == 'n' ? '\n' : n == 'r' ? '\r' : n == 't' ? '\t' : n);
            }
            return sb.ToString();
        }
    }
}
