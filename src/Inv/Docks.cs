using System.Collections.Generic;
namespace LanlaNia.Inv;

// Which containers are docked to the custom grid, and the header text each gets.
// Called many times per hover, so the per-container answer is cached; the cache is
// dropped when the registry changes.
public static class Docks
{
    /// <summary>
    /// Keyed by Unity instance id, unique per live object in the session.
    /// </summary>
    static readonly Dictionary<int, bool> Cache = new Dictionary<int, bool>(32);
    static int _ver = -1;
    /// <summary>
    /// Checked once, when the type initializes.
    /// </summary>
    static readonly bool ApiOn = TalmeVik.API.Api.Has("containers.dock");

    public static bool Is(Container c)
    {
        if (!c) return false;
        // Backpack containers count as docked even without the API.
        if (Mods.Backpacks.IsContainer(c)) return true;
        if (!ApiOn) return false;
        return Api(c);
    }
    static bool Api(Container c)
    {
        if (TalmeVik.API.ContainerDocks.All.Count == 0) return false;
        // A change in the registry Version drops every cached answer.
        if (_ver != TalmeVik.API.ContainerDocks.Version) { _ver = TalmeVik.API.ContainerDocks.Version; Cache.Clear(); }
        int id = c.GetInstanceID();
        if (Cache.TryGetValue(id, out bool r)) return r;
        // Past 256 entries the whole cache is dropped, bounding its size as containers come and
        // go.
        if (Cache.Count > 256) Cache.Clear();
        return Cache[id] = TalmeVik.API.ContainerDocks.Find(c) != null;
    }

    // Header text for this container's section, or null when the container is not
    // docked to the custom grid.
    public static string Title(Container c)
    {
        if (!ApiOn || !c) return null;
        return TitleOf(c);
    }
    static string TitleOf(Container c)
    {
        TalmeVik.API.ContainerDock d = TalmeVik.API.ContainerDocks.Find(c);
        return d == null ? null : d.TitleOf(c);
    }
}
