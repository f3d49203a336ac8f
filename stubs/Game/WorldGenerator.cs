// Stand-in for the game's World and WorldGenerator: the generator answers from the world the host gives it.
using System;

public class World
{
    public string m_name;
    public string m_seedName;
    public int m_seed;
}

public class WorldGenerator
{
    /// <summary>The generator of the loaded world; set by the host (null in the menu).</summary>
    public static WorldGenerator instance;

    private readonly World _world;
    private readonly Func<float, float, float> _heightAt;
    private readonly Func<float, float, Heightmap.Biome> _biomeAt;
    private readonly Func<float, float, float> _forestAt;

    public WorldGenerator(World world, Func<float, float, float> heightAt, Func<float, float, Heightmap.Biome> biomeAt, Func<float, float, float> forestAt)
    {
        _world = world ?? throw new ArgumentNullException(nameof(world));
        _heightAt = heightAt ?? throw new ArgumentNullException(nameof(heightAt));
        _biomeAt = biomeAt ?? throw new ArgumentNullException(nameof(biomeAt));
        _forestAt = forestAt ?? throw new ArgumentNullException(nameof(forestAt));
    }

    public World GetWorld()
    {
        return _world;
    }

    public int GetSeed()
    {
        return _world.m_seed;
    }

    /// <summary>Ground height in metres (world Y) at world position (wx, wz).</summary>
    public float GetHeight(float wx, float wz)
    {
        return _heightAt(wx, wz);
    }

    public Heightmap.Biome GetBiome(float wx, float wz)
    {
        return _biomeAt(wx, wz);
    }

    /// <summary>Forest density 0..1 at (wx, wz), 1 = densest.</summary>
    public float GetForestFactor(float wx, float wz)
    {
        float factor = _forestAt(wx, wz);
        return factor < 0f ? 0f : (factor > 1f ? 1f : factor);
    }
}
