// Stand-in for the game's Heightmap (a terrain chunk component): its biome flags and its terrain material.
using System;
using UnityEngine;

public class Heightmap : MonoBehaviour
{
    /// <summary>The game's biome flags; the numbers are the game's own.</summary>
    [Flags]
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        Swamp = 2,
        Mountain = 4,
        BlackForest = 8,
        Plains = 16,
        AshLands = 32,
        DeepNorth = 64,
        Ocean = 256,
        Mistlands = 512
    }

#pragma warning disable 0169, 0649
    // Serialized in the game's prefab; a host that wants it set assigns it by reflection, as the plug-in reads it.
    private Material m_material;
#pragma warning restore 0169, 0649
}
