// Stand-in for the game's BiomeSector (not the game): the biome at a place in the world.
public class BiomeSector
{
    public Heightmap.Biome m_biome;

    public BiomeSector(Heightmap.Biome biome) { m_biome = biome; }

    public string GetName(bool raw)
    {
        string key = "$biome_" + m_biome.ToString().ToLowerInvariant();
        return raw || Localization.instance == null ? key : Localization.instance.Localize(key);
    }
}
