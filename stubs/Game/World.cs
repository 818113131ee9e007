// Stand-in for the game's World (not the game): a world's name and seed.
public class World
{
    public string m_name = "";
    public string m_seedName = "";
    public int m_seed;
    public long m_uid;

    public World(string name, string seedName)
    {
        m_name = name ?? "";
        m_seedName = string.IsNullOrEmpty(seedName) ? GenerateSeed() : seedName;
        m_seed = m_seedName.GetStableHashCode();
        m_uid = ((long)m_name.GetStableHashCode() << 32) | (uint)m_seed;
    }

    // Ten random letters and digits.
    public static string GenerateSeed()
    {
        const string chars = "abcdefghijklmnpqrstuvwxyzABCDEFGHIJKLMNPQRSTUVWXYZ023456789";
        char[] s = new char[10];
        for (int i = 0; i < s.Length; i++) s[i] = chars[UnityEngine.Random.Range(0, chars.Length)];
        return new string(s);
    }
}
