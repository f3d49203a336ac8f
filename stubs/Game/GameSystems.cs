// Stand-in for the game's singletons the plug-in reads: ZoneSystem, Player, EnvMan (with EnvSetup) and ZNet.
using UnityEngine;

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;

    /// <summary>Sea level in world Y.</summary>
    public float m_waterLevel = 30f;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;

    /// <summary>The biome of the loaded world under the player, None without a world.</summary>
    public Heightmap.Biome GetCurrentBiome()
    {
        WorldGenerator world = WorldGenerator.instance;
        if (world == null) return Heightmap.Biome.None;
        Vector3 position = transform.position;
        return world.GetBiome(position.x, position.z);
    }

    private void Awake()
    {
        m_localPlayer = this;
    }

    private void OnDestroy()
    {
        if (m_localPlayer == this) m_localPlayer = null;
    }
}

/// <summary>One weather environment.</summary>
public class EnvSetup
{
    public string m_name;
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;

    public long m_dayLengthSec = 1200;

    /// <summary>The weather now in force; the host sets it.</summary>
    public EnvSetup m_currentEnv;

    public EnvSetup GetCurrentEnvironment()
    {
        return m_currentEnv;
    }

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    /// <summary>Game time in seconds; the stand-in's clock is Unity's Time.time.</summary>
    public double GetTimeSeconds()
    {
        return Time.time;
    }

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}
