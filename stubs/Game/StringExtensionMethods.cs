// Stand-in for the game's StringExtensionMethods (not the game): a stable (run-independent) string hash.
public static class StringExtensionMethods
{
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint h = 2166136261;
            if (str != null)
                for (int i = 0; i < str.Length; i++) { h ^= str[i]; h *= 16777619; }
            return (int)h;
        }
    }
}
