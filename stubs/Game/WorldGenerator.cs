// Stand-in for the game's WorldGenerator (not the game): the biome of a point. Not rebuilt: world
// generation; biomes lie in rings around the world's centre.
using System.Collections.Generic;
using UnityEngine;

public class WorldGenerator
{
    public static WorldGenerator instance;

    private static readonly Heightmap.Biome[] s_rings =
        { Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp, Heightmap.Biome.Mountain, Heightmap.Biome.Plains, Heightmap.Biome.Mistlands, Heightmap.Biome.AshLands };

    private readonly World m_world;
    private readonly Dictionary<Heightmap.Biome, BiomeSector> m_sectors = new Dictionary<Heightmap.Biome, BiomeSector>();

    public WorldGenerator(World world)
    {
        m_world = world;
        instance = this;
    }

    public static void Deinitialize() => instance = null;

    public Heightmap.Biome GetBiome(Vector3 point)
    {
        float d = new Vector2(point.x, point.z).magnitude;
        if (d > 10000f) return Heightmap.Biome.Ocean;
        return s_rings[Mathf.Clamp(Mathf.FloorToInt(d / 1500f), 0, s_rings.Length - 1)];
    }

    // One sector object per biome, so the same biome gives the same object.
    public BiomeSector GetBiomeSector(Vector3 point, bool checkDistance)
    {
        Heightmap.Biome biome = GetBiome(point);
        if (!m_sectors.TryGetValue(biome, out BiomeSector s)) m_sectors[biome] = s = new BiomeSector(biome);
        return s;
    }
}
