// Stand-in for the game's DLCMan (not the game): which extra content is installed (none, in the stand-in).
using System.Collections.Generic;

public class DLCMan
{
    public static DLCMan instance { get; } = new DLCMan();

    private readonly HashSet<string> m_installed = new HashSet<string>();

    public bool IsDLCInstalled(string name) => string.IsNullOrEmpty(name) || m_installed.Contains(name);
}
