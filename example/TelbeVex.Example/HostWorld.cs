using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace TelbeVex.Example
{
    /// <summary>
    /// The world the host gives the game stand-in: ground height in metres, biome and forest density
    /// (0..1) as plain functions of world x/z. Built in code (<see cref="CreateDefault"/>) or read from
    /// a folder of PNG maps (<see cref="Load"/>).
    /// </summary>
    public sealed class HostWorld
    {
        public string Name;
        public int Seed;
        /// <summary>Half the side of the square the world covers, in metres.</summary>
        public float Radius;
        public float WaterLevel = 30f;
        public Func<float, float, float> HeightAt;
        public Func<float, float, Heightmap.Biome> BiomeAt;
        public Func<float, float, float> ForestAt;

        public HostWorld(string name, int seed, float radius,
                         Func<float, float, float> heightAt,
                         Func<float, float, Heightmap.Biome> biomeAt,
                         Func<float, float, float> forestAt)
        {
            Name = name;
            Seed = seed;
            Radius = radius;
            HeightAt = heightAt;
            BiomeAt = biomeAt;
            ForestAt = forestAt;
        }

        /// <summary>Point on the ground (or on the water surface where the ground is below it).</summary>
        public Vector3 GroundPoint(float x, float z)
        {
            return new Vector3(x, Mathf.Max(HeightAt(x, z), WaterLevel), z);
        }

        /// <summary>Sets <c>WorldGenerator.instance</c> to a generator answering from this world.</summary>
        public WorldGenerator Install()
        {
            World world = new World { m_name = Name, m_seedName = Name, m_seed = Seed };
            WorldGenerator.instance = new WorldGenerator(world, HeightAt, BiomeAt, ForestAt);
            return WorldGenerator.instance;
        }

        // ---------------------------------------------------------------- default world

        public const float DefaultLandRadius = 6000f;
        public static readonly Vector3 DefaultLakeCentre = new Vector3(-400f, 0f, 400f);
        public const float DefaultLakeRadius = 160f;
        public const float DefaultCliffX = 1200f;

        /// <summary>
        /// Meadows within 700 m of the origin; beyond that four sectors: BlackForest east, Mountain
        /// north, Swamp west, Plains south; a lake at (-400, 400); a 40 m cliff at x = 1200 in the
        /// black forest; Ocean beyond 6000 m. Water level 30 m.
        /// </summary>
        public static HostWorld CreateDefault()
        {
            return new HostWorld("ExampleWorld", 20240717, 10500f, DefaultHeight, DefaultBiome, DefaultForest);
        }

        public static float DefaultHeight(float x, float z)
        {
            float d = Mathf.Sqrt(x * x + z * z);
            float h = 42f + 6f * Mathf.Sin(x / 173f) * Mathf.Cos(z / 211f) + 3f * Mathf.Sin((x + z) / 97f);
            float north = d > 1f ? z / d : 0f;
            float west = d > 1f ? -x / d : 0f;
            // Mountains rise northwards from 900 m out, to 260 m above the water.
            h += 220f * Smooth(900f, 2500f, d) * Smooth(0.55f, 0.85f, north);
            // Swamp ground sits about the water level, with a few pools below it.
            float swamp = Smooth(500f, 900f, d) * Smooth(0.55f, 0.85f, west);
            h = Mathf.Lerp(h, 31f + 1.5f * Mathf.Sin(x / 61f) * Mathf.Sin(z / 67f), swamp);
            // A cliff: a plateau 40 m higher east of x = 1200, tapering out north and south.
            h += 40f * Smooth(DefaultCliffX, DefaultCliffX + 30f, x) * (1f - Smooth(1500f, 1800f, Mathf.Abs(z)));
            float lakeX = x - DefaultLakeCentre.x;
            float lakeZ = z - DefaultLakeCentre.z;
            float lakeDistance = Mathf.Sqrt(lakeX * lakeX + lakeZ * lakeZ);
            h = Mathf.Lerp(h, 22f, 1f - Smooth(DefaultLakeRadius * 0.75f, DefaultLakeRadius * 1.25f, lakeDistance));
            // The coast: the land sinks to a sea floor at -30 m between 5600 and 6200 m.
            return Mathf.Lerp(h, -30f, Smooth(DefaultLandRadius - 400f, DefaultLandRadius + 200f, d));
        }

        public static Heightmap.Biome DefaultBiome(float x, float z)
        {
            float d = Mathf.Sqrt(x * x + z * z);
            if (d >= DefaultLandRadius)
            {
                return Heightmap.Biome.Ocean;
            }
            if (d < 700f)
            {
                return Heightmap.Biome.Meadows;
            }
            float angle = Mathf.Atan2(z, x) * Mathf.Rad2Deg;
            if (angle >= -45f && angle < 45f)
            {
                return Heightmap.Biome.BlackForest;
            }
            if (angle >= 45f && angle < 135f)
            {
                return Heightmap.Biome.Mountain;
            }
            if (angle >= -135f && angle < -45f)
            {
                return Heightmap.Biome.Plains;
            }
            return Heightmap.Biome.Swamp;
        }

        public static float DefaultForest(float x, float z)
        {
            float h = DefaultHeight(x, z);
            float variation = 0.75f + 0.25f * Mathf.Sin(x / 91f) * Mathf.Cos(z / 117f);
            return Mathf.Clamp01(ForestForBiome(DefaultBiome(x, z), h, 30f) * variation);
        }

        /// <summary>Typical forest density of a biome (0 on water and above the mountain treeline).</summary>
        public static float ForestForBiome(Heightmap.Biome biome, float height, float waterLevel)
        {
            if (height < waterLevel)
            {
                return 0f;
            }
            switch (biome)
            {
                case Heightmap.Biome.Meadows: return 0.3f;
                case Heightmap.Biome.BlackForest: return 0.9f;
                case Heightmap.Biome.Swamp: return 0.55f;
                case Heightmap.Biome.Mountain: return 0.6f * (1f - Smooth(150f, 230f, height - waterLevel));
                case Heightmap.Biome.Plains: return 0.12f;
                case Heightmap.Biome.Mistlands: return 0.7f;
                default: return 0f;
            }
        }

        private static float Smooth(float from, float to, float value)
        {
            float t = Mathf.Clamp01((value - from) / (to - from));
            return t * t * (3f - 2f * t);
        }

        // ---------------------------------------------------------------- world from PNG maps

        /// <summary>Biome colours of biome.png; each pixel takes the nearest colour.</summary>
        public static readonly IReadOnlyList<KeyValuePair<Color, Heightmap.Biome>> BiomePalette = new[]
        {
            new KeyValuePair<Color, Heightmap.Biome>(new Color(0f, 0f, 1f, 1f), Heightmap.Biome.Ocean),
            new KeyValuePair<Color, Heightmap.Biome>(new Color(0f, 1f, 0f, 1f), Heightmap.Biome.Meadows),
            new KeyValuePair<Color, Heightmap.Biome>(new Color(0f, 0.502f, 0f, 1f), Heightmap.Biome.BlackForest),
            new KeyValuePair<Color, Heightmap.Biome>(new Color(0.502f, 0.251f, 0f, 1f), Heightmap.Biome.Swamp),
            new KeyValuePair<Color, Heightmap.Biome>(new Color(1f, 1f, 1f, 1f), Heightmap.Biome.Mountain),
            new KeyValuePair<Color, Heightmap.Biome>(new Color(1f, 1f, 0f, 1f), Heightmap.Biome.Plains),
            new KeyValuePair<Color, Heightmap.Biome>(new Color(0.502f, 0f, 0.502f, 1f), Heightmap.Biome.Mistlands),
            new KeyValuePair<Color, Heightmap.Biome>(new Color(1f, 0f, 0f, 1f), Heightmap.Biome.AshLands),
            new KeyValuePair<Color, Heightmap.Biome>(new Color(0f, 1f, 1f, 1f), Heightmap.Biome.DeepNorth),
        };

        /// <summary>
        /// Reads height.png (required), biome.png and forest.png (optional) and world.txt (optional
        /// "key = value" lines: name, seed, radius, heightScale, heightOffset, waterLevel). The maps
        /// cover x and z from -radius to +radius, image top = north (+z). Height in metres =
        /// red * heightScale + heightOffset; forest density = red / 255. Outside the maps: Ocean at
        /// heightOffset metres, no forest.
        /// </summary>
        public static HostWorld Load(string folder)
        {
            Dictionary<string, string> settings = ReadSettings(Path.Combine(folder, "world.txt"));
            string name = Setting(settings, "name", Path.GetFileName(Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar)));
            int seed = int.Parse(Setting(settings, "seed", "12345"), CultureInfo.InvariantCulture);
            float radius = ParseFloat(Setting(settings, "radius", "4096"));
            float heightScale = ParseFloat(Setting(settings, "heightScale", "1"));
            float heightOffset = ParseFloat(Setting(settings, "heightOffset", "0"));
            float waterLevel = ParseFloat(Setting(settings, "waterLevel", "30"));

            Map height = Map.Read(Path.Combine(folder, "height.png"), true);
            Map biome = Map.Read(Path.Combine(folder, "biome.png"), false);
            Map forest = Map.Read(Path.Combine(folder, "forest.png"), false);

            Func<float, float, float> heightAt = (x, z) =>
                height.Inside(x, z, radius) ? height.Red(x, z, radius) * heightScale + heightOffset : heightOffset;
            Func<float, float, Heightmap.Biome> biomeAt = (x, z) =>
            {
                if (!height.Inside(x, z, radius))
                {
                    return Heightmap.Biome.Ocean;
                }
                if (biome == null)
                {
                    return heightAt(x, z) < waterLevel ? Heightmap.Biome.Ocean : Heightmap.Biome.Meadows;
                }
                return NearestBiome(biome.Colour(x, z, radius));
            };
            Func<float, float, float> forestAt = (x, z) =>
            {
                if (!height.Inside(x, z, radius))
                {
                    return 0f;
                }
                return forest != null
                    ? Mathf.Clamp01(forest.Red(x, z, radius) / 255f)
                    : ForestForBiome(biomeAt(x, z), heightAt(x, z), waterLevel);
            };
            return new HostWorld(name, seed, radius, heightAt, biomeAt, forestAt) { WaterLevel = waterLevel };
        }

        public static Heightmap.Biome NearestBiome(Color colour)
        {
            Heightmap.Biome best = Heightmap.Biome.Ocean;
            float bestDistance = float.MaxValue;
            foreach (KeyValuePair<Color, Heightmap.Biome> entry in BiomePalette)
            {
                float dr = colour.r - entry.Key.r;
                float dg = colour.g - entry.Key.g;
                float db = colour.b - entry.Key.b;
                float distance = dr * dr + dg * dg + db * db;
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = entry.Value;
                }
            }
            return best;
        }

        private static Dictionary<string, string> ReadSettings(string path)
        {
            Dictionary<string, string> settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (!File.Exists(path))
            {
                return settings;
            }
            foreach (string line in File.ReadAllLines(path))
            {
                int eq = line.IndexOf('=');
                if (eq > 0 && !line.TrimStart().StartsWith("#", StringComparison.Ordinal))
                {
                    settings[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
            return settings;
        }

        private static string Setting(Dictionary<string, string> settings, string key, string fallback)
        {
            string value;
            return settings.TryGetValue(key, out value) && value.Length > 0 ? value : fallback;
        }

        private static float ParseFloat(string text)
        {
            return float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        /// <summary>A decoded PNG, pixels bottom-up as Unity keeps them (row 0 = south edge).</summary>
        private sealed class Map
        {
            private Color32[] _pixels;
            private int _width;
            private int _height;

            public static Map Read(string path, bool required)
            {
                if (!File.Exists(path))
                {
                    if (required)
                    {
                        throw new FileNotFoundException("World map missing: " + path, path);
                    }
                    return null;
                }
                Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false, false);
                if (!ImageConversion.LoadImage(texture, File.ReadAllBytes(path), false))
                {
                    throw new InvalidDataException("Not a PNG: " + path);
                }
                Map map = new Map { _pixels = texture.GetPixels32(), _width = texture.width, _height = texture.height };
                UnityEngine.Object.Destroy(texture);
                return map;
            }

            public bool Inside(float x, float z, float radius)
            {
                return x >= -radius && x <= radius && z >= -radius && z <= radius;
            }

            /// <summary>Red channel, bilinear between pixel centres.</summary>
            public float Red(float x, float z, float radius)
            {
                float px = (x + radius) / (2f * radius) * _width - 0.5f;
                float py = (z + radius) / (2f * radius) * _height - 0.5f;
                int x0 = Mathf.Clamp(Mathf.FloorToInt(px), 0, _width - 1);
                int y0 = Mathf.Clamp(Mathf.FloorToInt(py), 0, _height - 1);
                int x1 = Mathf.Min(x0 + 1, _width - 1);
                int y1 = Mathf.Min(y0 + 1, _height - 1);
                float tx = Mathf.Clamp01(px - x0);
                float ty = Mathf.Clamp01(py - y0);
                float bottom = Mathf.Lerp(_pixels[y0 * _width + x0].r, _pixels[y0 * _width + x1].r, tx);
                float top = Mathf.Lerp(_pixels[y1 * _width + x0].r, _pixels[y1 * _width + x1].r, tx);
                return Mathf.Lerp(bottom, top, ty);
            }

            /// <summary>Colour of the pixel containing (x, z).</summary>
            public Color Colour(float x, float z, float radius)
            {
                int px = Mathf.Clamp(Mathf.FloorToInt((x + radius) / (2f * radius) * _width), 0, _width - 1);
                int py = Mathf.Clamp(Mathf.FloorToInt((z + radius) / (2f * radius) * _height), 0, _height - 1);
                return _pixels[py * _width + px];
            }
        }
    }
}
