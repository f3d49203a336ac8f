/*
 * Declares the nested enums and small data holders that the partial TelbeVexPlugin class works
 * with: the distance rings and placement kinds, reject-reason codes for ground, root-anchor and
 * final checks, preset and mode choices, and the work states of forest tiles. TileRequest and
 * ForestAddJob carry a tile's coordinates, a distance and a long key, and TileRequest also
 * supplies the two comparers that order requests for sorting. ForestBuildResult,
 * ForestTileAssemblyResult and ForestChunkMeshSet carry what a forest tile build produced, down to
 * the meshes of each chunk. Apart from constructors and those comparers, these types hold data
 * only, so their meaning comes from the code that fills and reads them.
 */
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace TelbeVex
{
    public sealed partial class TelbeVexPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// The five distance rings, in RingNames order. The value is cast straight to an array
        /// index, so the order must not change.
        /// </summary>
        private enum ForestRing
        {
            Handoff = 0,
            Near = 1,
            Mid = 2,
            Far = 3,
            Horizon = 4
        }

        private enum ForestPlacementKind
        {
            TreeCard,
            BiomeCard,
            CanopyCard,
            FillCard,
            ProxyMass
        }

        /// <summary>
        /// None has value 0, so a field of this type that was never set reads as no rejection; the
        /// same holds for RootAnchorRejectReason and StrictFinalRejectReason.
        /// </summary>
        private enum GroundRejectReason
        {
            None,
            Water,
            BelowWater,
            Unsupported,
            UncertainSupport,
            VisibleLandRatio,
            CoastlineEdge,
            FinalFloating,
            HeightMismatch,
            Other
        }

        private enum RootAnchorRejectReason
        {
            None,
            MissingValidation,
            StaleValidation,
            MismatchedValidation,
            Unsupported,
            Water,
            DryRatio,
            WaterChannel,
            FloatHeight
        }

        private enum StrictFinalRejectReason
        {
            None,
            UnsupportedRoot,
            OpenWater,
            Floating,
            Burial
        }

        /// <summary>
        /// Matches TreeCardDensityPreset by name and number only from VeryLow (0) to Ultra (5);
        /// value 6 is Horizon here but Extreme there, and Custom is 7 in both, so converting
        /// between the two enums by number lines up only through Ultra.
        /// </summary>
        private enum QualityPreset
        {
            VeryLow,
            Low,
            Balanced,
            Medium,
            High,
            Ultra,
            Horizon,
            Custom
        }

        private enum TreeCardDensityPreset
        {
            VeryLow,
            Low,
            Balanced,
            Medium,
            High,
            Ultra,
            Extreme,
            Custom
        }

        private enum TrueColourDiagnosticTarget
        {
            Off,
            NativeTerrainMaterial,
            NativeFogOutput,
            NewHorizonsFarTerrain,
            NewHorizonsTerrainTint,
            NewHorizonsHaze,
            ForestTerrainTint,
            NewHorizonsTreeCardMaterials
        }

        private enum ClearSkyWeatherTier
        {
            Clear,
            PartlyClear,
            Bad,
            SpecialBiome
        }

        private enum ClearSkiesOperatingMode
        {
            Disabled,
            NaturalWeatherOnly,
            NaturalWeatherAndOccasionalEvent,
            PermanentCinematicOverride
        }

        private enum HazeControlMode
        {
            Disabled,
            Auto,
            YieldToExternal,
            ForceHorizonLiftFog
        }

        private enum NativeTreelineMode
        {
            ManualCalibrated,
            AutoDetect,
            DefaultFallback
        }

        private enum WorldDataMode
        {
            Auto,
            BetterContinentsCustomMap,
            ProceduralWorld
        }

        private enum WaterSurfaceMode
        {
            Auto,
            Override,
            DisableLowlandForest
        }

        private enum CardBaseHeightMode
        {
            LowestSupportedGround,
            LowerMiddleSupportedGround
        }

        /// <summary>
        /// Has a single member, so BottomCenter is also the default value 0 of any field of this
        /// type.
        /// </summary>
        private enum RootAnchorMode
        {
            BottomCenter
        }

        /// <summary>
        /// None is 0, the value that a new field or array slot of this type holds before anything
        /// assigns it.
        /// </summary>
        private enum ForestTileWorkState
        {
            None,
            Pending,
            Building,
            Active,
            Cached,
            Retiring
        }

        private enum ViewFacingForestOverloadState
        {
            Normal,
            Soft,
            Hard
        }

        /// <summary>
        /// Coordinates, distance and key are fixed at construction; only the two flags can change
        /// afterwards, and IsResident starts false because the constructor does not take it.
        /// </summary>
        private sealed class TileRequest
        {
            public readonly int X;
            public readonly int Z;
            public readonly float Distance;
            public readonly long Key;
            public bool IsPrimaryCoverage;
            public bool IsResident;

            public TileRequest(int x, int z, float distance, long key, bool isPrimaryCoverage)
            {
                X = x; Z = z; Distance = distance; Key = key; IsPrimaryCoverage = isPrimaryCoverage;
            }

            /// <summary>
            /// Sorts nearest first and breaks distance ties by Key, so the order is total and
            /// repeatable even with List.Sort, which is not stable; two requests at distance 120
            /// with keys 7 and 3 come out as key 3, then key 7.
            /// </summary>
            public static int CompareDistance(TileRequest a, TileRequest b)
            {
                int byDistance = a.Distance.CompareTo(b.Distance);
                return byDistance != 0 ? byDistance : a.Key.CompareTo(b.Key);
            }

            /// <summary>
            /// Puts every resident request ahead of every non-resident one whatever the distances,
            /// then orders each group nearest first: a resident tile at 500 sorts before a
            /// non-resident one at 50.
            /// </summary>
            public static int CompareResidentThenDistance(TileRequest a, TileRequest b)
            {
                if (a.IsResident != b.IsResident)
                {
                    return a.IsResident ? -1 : 1;
                }
                return CompareDistance(a, b);
            }
        }

        /// <summary>
        /// Unlike TileRequest, Distance is writable here while coordinates, key, epoch and queue
        /// time stay fixed; IsReinforcement is not a constructor argument, so it starts false.
        /// </summary>
        private sealed class ForestAddJob
        {
            public readonly int X;
            public readonly int Z;
            public readonly long Key;
            public float Distance;
            public readonly int Epoch;
            public readonly float QueuedAtRealtime;
            public bool IsPrimaryCoverage;
            public bool IsReinforcement;

            public ForestAddJob(int x, int z, long key, float distance, int epoch, float queuedAtRealtime, bool isPrimaryCoverage)
            {
                X = x; Z = z; Key = key; Distance = distance; Epoch = epoch; QueuedAtRealtime = queuedAtRealtime; IsPrimaryCoverage = isPrimaryCoverage;
            }
        }

        /// <summary>
        /// This is a struct, so reading it out of a dictionary or into a local gives a copy, and
        /// counts added to that copy must be stored back to take effect.
        /// </summary>
        private struct RingPlaneCounts
        {
            public int Tree;
            public int Canopy;
            public int PrimaryTree;
            public int OptionalTree;
        }

        /// <summary>
        /// Has no constructor, so every field starts at its default (0, false, and Handoff for
        /// Ring) until whoever queues the job sets it.
        /// </summary>
        private sealed class CoverageRepairJob
        {
            public float X;
            public float Z;
            public ForestRing Ring;
            public Heightmap.Biome Biome;
            public long QueueKey;
            public int AttemptsRemaining;
            public int StableRepairSeed;
            public int CoastalAttemptCursor;
            public bool CoastalSearchActive;
            public bool DensityResolved;
            public float Density;
            public float QueuedRealtime;
        }

        private struct TreeRendererPropertyState
        {
            public Color Colour;
        }

        /// <summary>
        /// A default value has Count 0 and every statistic at 0, so Count is the only way to tell
        /// an empty sample set from one whose values really are 0.
        /// </summary>
        private struct CalibrationSampleStats
        {
            public int Count;
            public float Min;
            public float Max;
            public float Median;
            public float P25;
            public float P75;
            public float MedianAbsoluteDeviation;
            public float DirectionalCoverageDegrees;
        }

        /// <summary>
        /// Tile is null until assigned, so code that reads this result has to handle an empty one.
        /// </summary>
        private sealed class ForestTileAssemblyResult
        {
            public ForestTile Tile;
        }

        /// <summary>
        /// Chunks and StableCardRecords have no initialiser, so they stay null until the builder
        /// assigns them.
        /// </summary>
        private sealed class ForestBuildResult
        {
            public List<ForestChunkMeshSet> Chunks;
            public int ClusterCount;
            public int TreeCardCount;
            public int CanopyCardCount;
            public float NearestDensity;
            public int CandidateTotal;
            public int CandidatesCompleted;
            public int[] StableCardRecords;
            public ViewFacingForestOverloadState GeometryOverloadState;
        }

        /// <summary>
        /// The Mesh fields have no initialiser, so any kind of mesh the builder never assigns for a
        /// chunk is null.
        /// </summary>
        private sealed class ForestChunkMeshSet
        {
            public int ChunkX;
            public int ChunkZ;
            public float ChunkSize;
            public int Shard;
            public Mesh MassMesh;
            public Mesh TreeCardMesh;
            public Mesh CanopyMesh;
            public Mesh MountainBiomeMesh;
            public Mesh SwampBiomeMesh;
            public int TreePlaneCount;
            public int CanopyPlaneCount;
            public int LogicalTreeCardCount;
            public int CrossedLogicalTreeCardCount;
            public int SinglePlaneLogicalTreeCardCount;
        }
    }
}
