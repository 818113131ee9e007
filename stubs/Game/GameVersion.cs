// Stand-in for the game's GameVersion (not the game): a version number major.minor.patch.
public struct GameVersion
{
    public int m_major;
    public int m_minor;
    public int m_patch;

    public GameVersion(int major, int minor, int patch)
    {
        m_major = major;
        m_minor = minor;
        m_patch = patch;
    }

    public override string ToString() => m_major + "." + m_minor + "." + m_patch;
}
