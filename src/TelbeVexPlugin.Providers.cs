/*
 * Supplies the per-point world data that grounding and far terrain read: ground height, biome,
 * slope, water, forest density, terrain colour and map UV. Two providers implement
 * IWorldDataProvider. The procedural one takes everything from the game's WorldGenerator, while
 * the Better Continents one still takes height and biome from the generator but reads forest
 * density and colour from PNG maps, checking its height map against the generator a few rows at a
 * time. Both share SampleWorldGeneratorSurface and ReadProviderWaterSurface, so their water
 * classification matches the ground gate. TryInitialize must succeed before sampling,
 * UpdateBackgroundWork refreshes the cached water level, and Dispose releases the provider.
 */
using System;
using System.Globalization;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace TelbeVex
{
    public sealed partial class TelbeVexPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Half the span of the central differences that give a sample's slope. 2 m matches the
        /// game's 1 m height grid closely enough without following single-vertex noise.
        /// </summary>
        private const float ProviderSlopeProbeDistance = 2f;
        /// <summary>
        /// The height map is compared with the WorldGenerator on a 32 x 32 grid over the map,
        /// one grid row per background step.
        /// </summary>
        private const int HeightMapCheckGridSize = 32;

        /// <summary>
        /// Contract shared by both providers. TrySample returns false when no ground can be read
        /// there, and the post-mesh check counts such a root as a violation when it fails closed.
        /// </summary>
        private interface IWorldDataProvider
        {
            bool IsReady { get; }
            string ProviderName { get; }
            string WorldIdentity { get; }
            /// <summary>
            /// The procedural provider returns the generator's seed, or 0 without a generator; the
            /// custom-map provider returns a hash of its identity string.
            /// </summary>
            int StableSeed { get; }
            float WorldRadius { get; }
            /// <summary>
            /// Both providers return the world radius minus 500 m, floored at 0; a 10000 m radius
            /// gives 9500 m.
            /// </summary>
            float ValidForestRange { get; }
            string WaterSource { get; }
            string TerrainOverlayStatus { get; }
            bool UsesSharedTerrainTexture { get; }
            Texture2D SharedTerrainTexture { get; }
            bool TrySample(float worldX, float worldZ, out WorldSurfaceSample sample);
            /// <summary>
            /// Neither provider shown here reads distance.
            /// </summary>
            Color GetTerrainColor(float worldX, float worldZ, float distance);
            Vector2 GetTerrainUv(float worldX, float worldZ);
            /// <summary>
            /// The procedural provider ignores the budget, and the custom-map provider spends it on
            /// height-map rows.
            /// </summary>
            void UpdateBackgroundWork(float budgetSeconds);
            void Dispose();
        }

        /// <summary>
        /// The default value has Valid false, so a sample left untouched by a failed read is
        /// rejected by readers that test Valid.
        /// </summary>
        private struct WorldSurfaceSample
        {
            public bool Valid;
            public Heightmap.Biome Biome;
            /// <summary>
            /// Provider ground height with Vertical Offset already added.
            /// </summary>
            public float GroundY;
            /// <summary>
            /// True for an Ocean-flagged biome, or where the raw height lies at or below a known
            /// water level.
            /// </summary>
            public bool IsWaterOrOcean;
            public float SlopeDegrees;
            /// <summary>
            /// 0..1, 1 = densest forest.
            /// </summary>
            public float ForestDensity;
        }

        /// <summary>
        /// Reads the water surface the same way the ground gate does (TryGetWaterLevel) and says
        /// where it came from. Unknown water leaves only the Ocean biome to mark water.
        /// </summary>
        private string ReadProviderWaterSurface(out float waterLevel, out bool known)
        {
            // When known is false, waterLevel must not be relied on, and only the Ocean biome flag
            // marks water.
            known = TryGetWaterLevel(out waterLevel);
            if (!known) return "unresolved (no ZoneSystem); Ocean biome only";
            string level = waterLevel.ToString("F1", CultureInfo.InvariantCulture) + "m";
            if (_waterSurfaceMode.Value == WaterSurfaceMode.Override) return "override " + level;
            // A known level with no ZoneSystem is still used, but the message records that lowland
            // forest is disabled at that level.
            return ZoneSystem.instance != null ? "ZoneSystem.m_waterLevel " + level : "no ZoneSystem; lowland forest disabled at " + level;
        }

        /// <summary>
        /// Height, biome, slope and water from the game's WorldGenerator. The water test uses the
        /// raw height; Vertical Offset is added to GroundY afterwards. ForestDensity is left to
        /// the provider.
        /// </summary>
        private bool SampleWorldGeneratorSurface(float worldX, float worldZ, float waterLevel, bool waterKnown, out WorldSurfaceSample sample)
        {
            // Starting from default keeps Valid false on every early return.
            sample = default(WorldSurfaceSample);
            WorldGenerator generator = WorldGenerator.instance;
            if (generator == null) return false;
            float height = generator.GetHeight(worldX, worldZ);
            // A NaN or infinite height fails the whole sample rather than producing a poisoned
            // GroundY.
            if (float.IsNaN(height) || float.IsInfinity(height)) return false;
            float d = ProviderSlopeProbeDistance;
            // Central differences over 4 m: heights of 10.4 at x+2 and 10.0 at x−2 give dx = 0.1.
            float dx = (generator.GetHeight(worldX + d, worldZ) - generator.GetHeight(worldX - d, worldZ)) / (2f * d);
            float dz = (generator.GetHeight(worldX, worldZ + d) - generator.GetHeight(worldX, worldZ - d)) / (2f * d);
            // Atan2 of the gradient length over 1 is the slope angle; dx 0.3 and dz 0.4 give a
            // length of 0.5 and about 26.6°.
            sample.SlopeDegrees = Mathf.Atan2(Mathf.Sqrt(dx * dx + dz * dz), 1f) * Mathf.Rad2Deg;
            sample.Biome = generator.GetBiome(worldX, worldZ);
            // The raw height is used here, so with water at 30 m a height of 29.9 is water even if
            // Vertical Offset later lifts GroundY above 30.
            sample.IsWaterOrOcean = (sample.Biome & Heightmap.Biome.Ocean) != 0 || (waterKnown && height <= waterLevel);
            // Only GroundY carries the offset; the slope and the water test above use the
            // unshifted heights.
            sample.GroundY = height + _verticalOffset.Value;
            sample.Valid = true;
            return true;
        }

        /// <summary>
        /// Maps world x/z onto a square map spanning the world's diameter: u grows east, v grows
        /// north (Unity's bottom-up v, so the top image row is the north edge).
        /// </summary>
        private static Vector2 WorldMapUv(float worldX, float worldZ, float radius)
        {
            // Flooring the diameter at 1 prevents a division by zero when the radius is 0 or
            // negative. With radius 10000, x = −10000, 0 and 10000 map to u = 0, 0.5 and 1, and
            // points beyond the square fall outside 0..1.
            float diameter = Mathf.Max(1f, radius * 2f);
            return new Vector2((worldX + radius) / diameter, (worldZ + radius) / diameter);
        }

        /// <summary>
        /// Native procedural worlds: everything is sampled from the game's WorldGenerator, and
        /// far terrain is coloured per biome.
        /// </summary>
        private sealed class ProceduralWorldProvider : IWorldDataProvider
        {
            private readonly TelbeVexPlugin _owner;
            /// <summary>
            /// Set only by a successful TryInitialize and cleared by Dispose.
            /// </summary>
            private bool _bound;
            /// <summary>
            /// Cached by UpdateBackgroundWork, so every TrySample until the next call uses this
            /// level.
            /// </summary>
            private float _waterLevel;
            private bool _waterKnown;
            private string _waterSource = "not read";

            public ProceduralWorldProvider(TelbeVexPlugin owner)
            {
                _owner = owner;
            }

            public bool IsReady
            {
                // Stays false after Dispose, and becomes false again if the generator or a
                // required ZoneSystem disappears.
                get { return _bound && WorldGenerator.instance != null && WaterSystemReady(); }
            }
            public string ProviderName
            {
                get { return "ProceduralWorld"; }
            }
            public int StableSeed
            {
                get { return WorldGenerator.instance != null ? WorldGenerator.instance.GetSeed() : 0; }
            }
            public float WorldRadius
            {
                get { return _owner._proceduralWorldRadius.Value; }
            }
            public float ValidForestRange
            {
                get { return Mathf.Max(0f, WorldRadius - 500f); }
            }
            public string WaterSource
            {
                get { return _waterSource; }
            }
            public string TerrainOverlayStatus
            {
                get { return "no custom map; biome colours from WorldGenerator"; }
            }
            public bool UsesSharedTerrainTexture
            {
                get { return false; }
            }
            public Texture2D SharedTerrainTexture
            {
                get { return null; }
            }

            /// <summary>
            /// Read live, so a different world behind WorldGenerator.instance changes it.
            /// </summary>
            public string WorldIdentity
            {
                get
                {
                    WorldGenerator generator = WorldGenerator.instance;
                    // The identity combines world name, seed name and numeric seed, so loading
                    // another world yields a different string.
                    if (generator == null) return "ProceduralWorld|none";
                    World world = generator.GetWorld();
                    return "ProceduralWorld|" + (world != null ? world.m_name + "|" + world.m_seedName : "unnamed") +
                           "|" + generator.GetSeed().ToString(CultureInfo.InvariantCulture);
                }
            }

            public bool TryInitialize(out string reason)
            {
                if (WorldGenerator.instance == null)
                {
                    reason = "WorldGenerator.instance is not ready.";
                    return false;
                }
                // The generator is checked first, then the water system, so the reason names the
                // first missing piece.
                if (!WaterSystemReady())
                {
                    reason = "ZoneSystem water level is not ready (Require Water System For Procedural World).";
                    return false;
                }
                // The water level is read before binding, so the first samples are not classified
                // against the 0 default.
                UpdateBackgroundWork(0f);
                _bound = true;
                reason = "ready";
                return true;
            }

            public bool TrySample(float worldX, float worldZ, out WorldSurfaceSample sample)
            {
                if (!_owner.SampleWorldGeneratorSurface(worldX, worldZ, _waterLevel, _waterKnown, out sample)) return false;
                // SampleWorldGeneratorSurface only succeeds with a live generator, so
                // WorldGenerator.instance is non-null here; the factor is clamped into the 0..1
                // density range.
                sample.ForestDensity = Mathf.Clamp01(WorldGenerator.instance.GetForestFactor(worldX, worldZ));
                return true;
            }

            /// <summary>
            /// The biome's colour, or the sea colour where the ground lies at or below the water.
            /// Distance is not used: the old procedural fade from 1200 m was removed.
            /// </summary>
            public Color GetTerrainColor(float worldX, float worldZ, float distance)
            {
                WorldGenerator generator = WorldGenerator.instance;
                if (generator == null) return Color.gray;
                Heightmap.Biome biome = generator.GetBiome(worldX, worldZ);
                // This uses the same raw-height test as the sample's water flag, so land drawn as
                // sea matches points classified as water.
                if (_waterKnown && generator.GetHeight(worldX, worldZ) <= _waterLevel) biome = Heightmap.Biome.Ocean;
                return BiomeTerrainColour(biome);
            }

            public Vector2 GetTerrainUv(float worldX, float worldZ)
            {
                return WorldMapUv(worldX, worldZ, WorldRadius);
            }

            /// <summary>
            /// Takes one water-surface reading per frame, so every sample of a frame is classified
            /// against the same level.
            /// </summary>
            public void UpdateBackgroundWork(float budgetSeconds)
            {
                // Only the water surface is refreshed; this provider has no other background work.
                _waterSource = _owner.ReadProviderWaterSurface(out _waterLevel, out _waterKnown);
            }

            public void Dispose()
            {
                _bound = false;
            }

            private bool WaterSystemReady()
            {
                // With the requirement switched off this is always true, and water may then be
                // unresolved, leaving only the Ocean biome to mark water.
                return !_owner._requireWaterSystemForProceduralWorld.Value || ZoneSystem.instance != null;
            }

            /// <summary>
            /// Biomes are tested as flags in a fixed order, so a mixed value takes the first match.
            /// </summary>
            private static Color BiomeTerrainColour(Heightmap.Biome biome)
            {
                // Ocean is tested first, so any value carrying the Ocean flag is drawn as sea; a
                // value matching no flag gets the neutral grey at the end.
                if ((biome & Heightmap.Biome.Ocean) != 0) return new Color(0.17f, 0.30f, 0.36f, 1f);
                if ((biome & Heightmap.Biome.Swamp) != 0) return new Color(0.29f, 0.27f, 0.17f, 1f);
                if ((biome & Heightmap.Biome.Mountain) != 0) return new Color(0.80f, 0.82f, 0.86f, 1f);
                if ((biome & Heightmap.Biome.DeepNorth) != 0) return new Color(0.88f, 0.91f, 0.95f, 1f);
                if ((biome & Heightmap.Biome.AshLands) != 0) return new Color(0.30f, 0.18f, 0.14f, 1f);
                if ((biome & Heightmap.Biome.Mistlands) != 0) return new Color(0.27f, 0.29f, 0.28f, 1f);
                if ((biome & Heightmap.Biome.BlackForest) != 0) return new Color(0.20f, 0.27f, 0.15f, 1f);
                if ((biome & Heightmap.Biome.Plains) != 0) return new Color(0.63f, 0.58f, 0.31f, 1f);
                if ((biome & Heightmap.Biome.Meadows) != 0) return new Color(0.36f, 0.47f, 0.20f, 1f);
                return new Color(0.45f, 0.45f, 0.40f, 1f);
            }
        }

        /// <summary>
        /// Better Continents custom maps. Height and biome still come from the WorldGenerator that
        /// plug-in drives; the maps give forest density and colour, and the height map is only
        /// checked against the generator.
        /// </summary>
        private sealed class BetterContinentsCustomMapProvider : IWorldDataProvider
        {
            private readonly TelbeVexPlugin _owner;
            /// <summary>
            /// Kept as a texture because it is the shared terrain texture, with a CPU pixel copy
            /// below for GetTerrainColor.
            /// </summary>
            private Texture2D _colourMap;
            private Color32[] _colourPixels;
            private int _colourWidth;
            private int _colourHeight;
            /// <summary>
            /// Only the pixels of the forest map are kept; its texture is destroyed on load.
            /// </summary>
            private Color32[] _forestPixels;
            private int _forestWidth;
            private int _forestHeight;
            /// <summary>
            /// Released once the height check finishes, which also stops the check from running
            /// again.
            /// </summary>
            private Color32[] _heightPixels;
            private int _heightWidth;
            private int _heightHeight;
            private string _identity = "";
            private int _seed;
            private float _radius;
            private string _mapStatus = "";
            private string _heightCheck = "";
            /// <summary>
            /// Next grid row to check, from 0 up to HeightMapCheckGridSize.
            /// </summary>
            private int _heightCheckRow;
            /// <summary>
            /// Running sums of the height check: count, map, world, map², world², map × world.
            /// </summary>
            private readonly double[] _heightCheckSums = new double[6];
            private float _waterLevel;
            private bool _waterKnown;
            private string _waterSource = "not read";

            public BetterContinentsCustomMapProvider(TelbeVexPlugin owner)
            {
                _owner = owner;
            }

            public bool IsReady
            {
                // The height map is not required here because it is dropped after the check
                // completes.
                get { return _colourMap != null && _forestPixels != null && WorldGenerator.instance != null; }
            }
            public string ProviderName
            {
                get { return "BetterContinentsCustomMap"; }
            }
            public string WorldIdentity
            {
                get { return _identity; }
            }
            public int StableSeed
            {
                get { return _seed; }
            }
            public float WorldRadius
            {
                get { return _radius; }
            }
            public float ValidForestRange
            {
                get { return Mathf.Max(0f, _radius - 500f); }
            }
            public string WaterSource
            {
                get { return _waterSource; }
            }
            public string TerrainOverlayStatus
            {
                get { return _mapStatus + " | " + _heightCheck; }
            }
            public bool UsesSharedTerrainTexture
            {
                get { return true; }
            }
            public Texture2D SharedTerrainTexture
            {
                get { return _colourMap; }
            }

            public bool TryInitialize(out string reason)
            {
                // Checks run in order: setting, plug-in, generator, folder, then each map, and the
                // first failure supplies the reason.
                if (!_owner._useBetterContinentsExactSampler.Value)
                {
                    reason = "Use Better Continents Exact Sampler is off; custom-map mode fails closed.";
                    return false;
                }
                if (Chainloader.PluginInfos == null || !Chainloader.PluginInfos.ContainsKey("BetterContinents"))
                {
                    reason = "BetterContinents plug-in is not loaded.";
                    return false;
                }
                if (WorldGenerator.instance == null)
                {
                    reason = "WorldGenerator.instance is not ready.";
                    return false;
                }
                // The map folder is resolved against the plug-in path, and each map file is then
                // resolved against that folder.
                string folder = ResolvePath(_owner._mapFolder.Value, Paths.PluginPath);
                if (!Directory.Exists(folder))
                {
                    reason = "map folder not found: " + folder;
                    return false;
                }

                string heightPath = ResolvePath(_owner._heightMapFile.Value, folder);
                string forestPath = ResolvePath(_owner._forestMapFile.Value, folder);
                string colourPath = ResolvePath(_owner._colourMapFile.Value, folder);
                _heightPixels = LoadMapPixels(heightPath, "height map", out _heightWidth, out _heightHeight, out reason);
                if (_heightPixels == null) return false;
                _forestPixels = LoadMapPixels(forestPath, "forest map", out _forestWidth, out _forestHeight, out reason);
                if (_forestPixels == null) return false;
                // Only the colour map is loaded with mipmaps, since it alone is kept as a texture.
                _colourMap = LoadMap(colourPath, "horizon colour map", true, out reason);
                if (_colourMap == null) return false;
                _colourPixels = _colourMap.GetPixels32();
                _colourWidth = _colourMap.width;
                _colourHeight = _colourMap.height;

                string radiusSource = "World Radius setting";
                // The World Radius setting is the fallback; the Better Continents config overrides
                // it only if the file exists, one of the two keys parses, and the value is
                // positive.
                _radius = _owner._proceduralWorldRadius.Value;
                string configPath = ResolvePath(_owner._betterContinentsConfigFile.Value, Paths.ConfigPath);
                float configRadius;
                string radiusKey;
                if (File.Exists(configPath) &&
                    TryGetFirstConfigFloat(ReadSimpleConfig(configPath), out configRadius, out radiusKey, "World Radius", "WorldRadius") &&
                    configRadius > 0f)
                {
                    _radius = configRadius;
                    radiusSource = "BetterContinents.cfg " + radiusKey;
                }

                // Built from the three file hashes, so replacing any map file changes both
                // identity and seed.
                _identity = "BetterContinents|" + FileHashShort(heightPath) + "|" + FileHashShort(forestPath) + "|" + FileHashShort(colourPath);
                _seed = StableStringSeed(_identity);
                _mapStatus = "custom maps " + folder + " | colour " + _colourWidth + "x" + _colourHeight +
                             ", forest " + _forestWidth + "x" + _forestHeight +
                             " | radius " + Mathf.RoundToInt(_radius).ToString(CultureInfo.InvariantCulture) + "m (" + radiusSource + ")";
                _heightCheck = "height map check pending";
                // A zero budget still checks one row, because the loop is a do-while, and it also
                // takes the first water reading.
                UpdateBackgroundWork(0f);
                reason = "ready";
                return true;
            }

            public bool TrySample(float worldX, float worldZ, out WorldSurfaceSample sample)
            {
                if (!_owner.SampleWorldGeneratorSurface(worldX, worldZ, _waterLevel, _waterKnown, out sample)) return false;
                Vector2 uv = GetTerrainUv(worldX, worldZ);
                // Points outside the square map get zero density instead of a clamped edge pixel.
                bool onMap = uv.x >= 0f && uv.x <= 1f && uv.y >= 0f && uv.y <= 1f;
                // The pixel helpers take a top-down v, so 1 − uv.y puts north (uv.y = 1) on the
                // top image row.
                sample.ForestDensity = onMap ? SamplePixels(_forestPixels, _forestWidth, _forestHeight, uv.x, 1f - uv.y) : 0f;
                return true;
            }

            public Color GetTerrainColor(float worldX, float worldZ, float distance)
            {
                Vector2 uv = GetTerrainUv(worldX, worldZ);
                return SampleTextureColourTopDown(_colourPixels, _colourWidth, _colourHeight, uv.x, 1f - uv.y);
            }

            public Vector2 GetTerrainUv(float worldX, float worldZ)
            {
                return WorldMapUv(worldX, worldZ, _radius);
            }

            /// <summary>
            /// Reads the water surface for this frame, then advances the height-map check by
            /// grid rows until the budget is spent (at least one row per call).
            /// </summary>
            public void UpdateBackgroundWork(float budgetSeconds)
            {
                _waterSource = _owner.ReadProviderWaterSurface(out _waterLevel, out _waterKnown);
                WorldGenerator generator = WorldGenerator.instance;
                // Once the check has finished, _heightPixels is null and only the water reading is
                // refreshed.
                if (_heightPixels == null || generator == null) return;
                float start = Time.realtimeSinceStartup;
                // At least one row runs per call; further rows run only while time remains, so a
                // budget of 0.002 s may check several rows or just one.
                do
                {
                    CheckHeightMapRow(generator, _heightCheckRow++);
                }
                while (_heightCheckRow < HeightMapCheckGridSize && Time.realtimeSinceStartup - start < budgetSeconds);

                if (_heightCheckRow < HeightMapCheckGridSize)
                {
                    _heightCheck = "height map check " + _heightCheckRow + "/" + HeightMapCheckGridSize + " rows";
                    return;
                }
                // Dropping the pixels here makes the summary below run exactly once.
                _heightPixels = null;
                // Only in-disc points with a finite world height were counted, so this is below
                // 1024.
                int samples = (int)_heightCheckSums[0];
                double r = HeightMapCorrelation();
                if (double.IsNaN(r))
                {
                    _heightCheck = "height map check inconclusive (flat map or world, " + samples + " samples)";
                    _owner.Logger.LogWarning("Better Continents " + _heightCheck + ".");
                    return;
                }
                // 0.9 is the agreement threshold; a disagreement is only logged, and far geometry
                // keeps following the generator.
                _heightCheck = (r >= 0.9 ? "height map agrees with WorldGenerator" : "height map DISAGREES with WorldGenerator") +
                               " (r=" + r.ToString("F2", CultureInfo.InvariantCulture) + ", " + samples + " samples)";
                if (r >= 0.9)
                    _owner.Logger.LogInfo("Better Continents " + _heightCheck + ".");
                else
                    _owner.Logger.LogWarning("Better Continents " + _heightCheck + ". Far geometry still follows the WorldGenerator.");
            }

            public void Dispose()
            {
                // Only the colour map is still a texture; the other maps are held as pixel arrays
                // alone.
                if (_colourMap != null) UnityEngine.Object.Destroy(_colourMap);
                _colourMap = null;
                _colourPixels = null;
                _forestPixels = null;
                _heightPixels = null;
            }

            private static Texture2D LoadMap(string path, string label, bool mipmaps, out string reason)
            {
                if (!File.Exists(path))
                {
                    reason = label + " missing: " + path;
                    return null;
                }
                try
                {
                    reason = "ready";
                    // LoadPng may throw on an unreadable file, and that failure is turned into the
                    // reason text below.
                    return LoadPng(path, FilterMode.Bilinear, mipmaps);
                }
                catch (Exception ex)
                {
                    reason = label + " could not be read: " + ex.Message;
                    return null;
                }
            }

            /// <summary>
            /// A map's pixels and size, or null with the reason; the texture itself is not kept.
            /// </summary>
            private static Color32[] LoadMapPixels(string path, string label, out int width, out int height, out string reason)
            {
                width = 0;
                height = 0;
                Texture2D map = LoadMap(path, label, false, out reason);
                if (map == null) return null;
                Color32[] pixels = map.GetPixels32();
                width = map.width;
                height = map.height;
                // The pixels are copied out first, so the texture can be destroyed without leaking
                // GPU memory.
                UnityEngine.Object.Destroy(map);
                return pixels;
            }

            /// <summary>
            /// Grid cells are centred, and only points inside the world disc are compared.
            /// </summary>
            private void CheckHeightMapRow(WorldGenerator generator, int row)
            {
                // Cell centres: row 0 gives v = 0.5/32 = 0.015625, and with radius 10000 that puts
                // z at −9687.5.
                float v = (row + 0.5f) / HeightMapCheckGridSize;
                for (int i = 0; i < HeightMapCheckGridSize; i++)
                {
                    float u = (i + 0.5f) / HeightMapCheckGridSize;
                    float x = (u * 2f - 1f) * _radius;
                    float z = (v * 2f - 1f) * _radius;
                    // Corner cells outside the world disc are skipped, leaving roughly π/4 of the
                    // 1024 cells, about 800.
                    if (x * x + z * z > _radius * _radius) continue;
                    // v is flipped for the top-down pixel lookup, as in TrySample.
                    double map = SamplePixels(_heightPixels, _heightWidth, _heightHeight, u, 1f - v);
                    double world = generator.GetHeight(x, z);
                    // Non-finite generator heights are left out of every sum, so they cannot turn
                    // the correlation into NaN.
                    if (double.IsNaN(world) || double.IsInfinity(world)) continue;
                    _heightCheckSums[0] += 1.0;
                    _heightCheckSums[1] += map;
                    _heightCheckSums[2] += world;
                    _heightCheckSums[3] += map * map;
                    _heightCheckSums[4] += world * world;
                    _heightCheckSums[5] += map * world;
                }
            }

            /// <summary>
            /// Pearson correlation of the map's red channel with the world heights, which ignores
            /// the height scale and offset Better Continents applies; the two agree at 0.9 or more.
            /// NaN when fewer than 8 points were compared or either side is flat (variance below a
            /// billionth of its sum of squares, which rounding alone cannot reach).
            /// </summary>
            private double HeightMapCorrelation()
            {
                // Fewer than 8 points is too few for a meaningful correlation.
                double n = _heightCheckSums[0];
                if (n < 8.0) return double.NaN;
                // Variance times n, computed as Σx² − (Σx)²/n; the same n factor in the covariance
                // cancels in the ratio.
                double mapVariance = _heightCheckSums[3] - _heightCheckSums[1] * _heightCheckSums[1] / n;
                double worldVariance = _heightCheckSums[4] - _heightCheckSums[2] * _heightCheckSums[2] / n;
                // A side whose variance is under a billionth of its sum of squares is flat, and r
                // is undefined there.
                if (mapVariance <= _heightCheckSums[3] * 1e-9 || worldVariance <= _heightCheckSums[4] * 1e-9) return double.NaN;
                // Covariance over the square root of both variances gives r in −1..1; a map that
                // is the world scaled and shifted gives 1.
                return (_heightCheckSums[5] - _heightCheckSums[1] * _heightCheckSums[2] / n) / Math.Sqrt(mapVariance * worldVariance);
            }
        }
    }
}
