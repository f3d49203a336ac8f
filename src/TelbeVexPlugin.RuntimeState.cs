/*
 * Holds the plugin's running state as fields on one partial class, and chooses which per-chunk
 * mesh buffer a forest card is written into. The state covers tree lighting, spatial indexes of
 * placed ground cards, coverage audit and repair queues, per-ring diagnostic counters, weather,
 * haze and cloud settings, calibration guides, terrain and forest tile streaming queues, and atlas
 * cell bounds. Static preset profiles and one density profile hold fixed tuning numbers. The
 * nested structs and classes are the records, keys and jobs stored in those collections.
 * RentOrCreateForestChunkBuffers picks a chunk size from distance and ring, then walks split
 * revisions in a shared dictionary until it finds a buffer under every limit or creates the next
 * one.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using UnityEngine;

namespace TelbeVex
{
    public sealed partial class TelbeVexPlugin : BaseUnityPlugin
    {
private string _lastClarityWeather = "";
/// <summary>
/// Starts at -1, which no Time.realtimeSinceStartup reading can equal, since that clock is never
/// negative.
/// </summary>
private float _crystalClearEventEndRealtime = -1f;
/// <summary>
/// int.MinValue stands for "no day scheduled" because it cannot match any ordinary day number.
/// </summary>
private int _crystalClearScheduledForDay = int.MinValue;
private bool _staticPlacementOk = true;

        private float _lastTreeBrightnessForDiagnostics = 1f;
private float _smoothedTreeBrightness = 1f;
/// <summary>
/// Starts at -1 while the smoothed value starts at 1, so the last applied value does not match the
/// smoothed value at startup.
/// </summary>
private float _lastAppliedTreeBrightness = -1f;
private float _lastTreeLightingApplyRealtime = -1f;
private readonly Dictionary<int, TreeRendererPropertyState> _treeRendererPropertyStates = new Dictionary<int, TreeRendererPropertyState>();
/// <summary>
/// Starts true, so renderer property state is treated as needing work before anything has been
/// applied.
/// </summary>
private bool _treeRendererPropertiesDirty = true;
        private float _lastNearHandoffBrightnessForDiagnostics = 1f;
        private string _lastSwampFloatingChunkKey = "none";
        /// <summary>
        /// Ground-card records bucketed by horizontal grid cell, so a placement check only scans
        /// the lists in nearby cells rather than every card.
        /// </summary>
        private readonly Dictionary<(int cellX, int cellZ), List<GroundCardSpatialRecord>> _groundCardSpatialHash =
            new Dictionary<(int cellX, int cellZ), List<GroundCardSpatialRecord>>();
        /// <summary>
        /// Indexes the same record type by a long tile key, so a tile's cards can be found as a
        /// group when that tile is handled.
        /// </summary>
        private readonly Dictionary<long, List<GroundCardSpatialRecord>> _groundCardRecordsByTile =
            new Dictionary<long, List<GroundCardSpatialRecord>>();
        /// <summary>
        /// long.MinValue is the "no owner tile" value, kept apart from every real tile key.
        /// </summary>
        private long _currentGroundCardOwnerTileKey = long.MinValue;
        private readonly Dictionary<(int cellX, int cellZ), List<AcceptedCoverageCardRecord>> _primaryCoverageSpatialHash =
            new Dictionary<(int cellX, int cellZ), List<AcceptedCoverageCardRecord>>();
        /// <summary>
        /// Reused chunk buffers. The starting capacity of 64 only avoids early regrowth of the
        /// stack and is not a limit.
        /// </summary>
        private readonly Stack<ForestChunkBuffers> _forestChunkBufferPool = new Stack<ForestChunkBuffers>(64);
        /// <summary>
        /// The queue keeps sectors in arrival order, and the set beside it lets a key be checked
        /// before it is enqueued a second time.
        /// </summary>
        private readonly Queue<CoverageSectorKey> _coverageSectorLightweightQueue = new Queue<CoverageSectorKey>();
        /// <summary>
        /// Because CoverageSectorKey includes Epoch in its equality, a key from an older epoch
        /// never matches a key from the current one.
        /// </summary>
        private readonly HashSet<CoverageSectorKey> _coverageSectorKnownKeys = new HashSet<CoverageSectorKey>();
        private readonly List<CoverageSectorJob> _activeCoverageAuditJobs = new List<CoverageSectorJob>(2);
        /// <summary>
        /// These five arrays are sized ForestRingCount, while the ring arrays further down use
        /// RingNames.Length, which is five.
        /// </summary>
        private readonly long[] _activeCoverageSectorsByRing = new long[ForestRingCount];
        private readonly long[] _coverageAuditedCellsByRing = new long[ForestRingCount];
        private readonly long[] _coverageUncoveredCellsByRing = new long[ForestRingCount];
        private readonly long[] _coverageRemainingCellsByRing = new long[ForestRingCount];
        private readonly long[] _coverageSectorsCompletedByRing = new long[ForestRingCount];
        /// <summary>
        /// A list with a key set beside it: the list holds the order of repair jobs and the set
        /// gives a quick duplicate check by long key.
        /// </summary>
        private readonly List<CoverageRepairJob> _coverageRepairQueue = new List<CoverageRepairJob>();
        private readonly HashSet<long> _coverageRepairQueuedKeys = new HashSet<long>();
        /// <summary>
        /// Repair mesh buffers live keyed by long. The stack below holds spare instances so they
        /// can be handed out again.
        /// </summary>
        private readonly Dictionary<long, CoverageRepairMeshBuffer> _coverageRepairMeshBuffers =
            new Dictionary<long, CoverageRepairMeshBuffer>();
        private readonly Stack<CoverageRepairMeshBuffer> _coverageRepairMeshBufferPool =
            new Stack<CoverageRepairMeshBuffer>(16);
        /// <summary>
        /// Scratch lists are shared across repair builds, so a caller must finish with their
        /// contents before the next build reuses them.
        /// </summary>
        private readonly List<Vector3> _coverageRepairScratchVertices = new List<Vector3>(16);
        private readonly List<Vector2> _coverageRepairScratchUvs = new List<Vector2>(16);
        private readonly List<int> _coverageRepairScratchTriangles = new List<int>(24);
        private string _lastStackedCardViolation = "none";
        private bool _groundTransformOk = true;
        private string _groundTransformDetail = "no comparison yet";
private string _lastGroundedRenderedSource = "none";
        private string _mountainCardDimensionSample = "not sampled";
        /// <summary>
        /// Each of these arrays has one slot per RingNames entry, in the order Handoff, Near, Mid,
        /// Far, Horizon.
        /// </summary>
        private readonly float[] _ringLargestObservedCoverageGap = new float[RingNames.Length];
        private readonly long[] _ringCoverageFallbackAccepted = new long[RingNames.Length];
        private readonly long[] _ringCoverageFallbackAttempted = new long[RingNames.Length];
        private readonly long[] _ringCoverageFallbackFailed = new long[RingNames.Length];
        private readonly long[] _ringCoverageSlopeRejections = new long[RingNames.Length];
        private readonly long[] _ringCoverageWaterRejections = new long[RingNames.Length];
        private readonly long[] _ringCoverageGroundingRejections = new long[RingNames.Length];
        /// <summary>
        /// Starts at float.MaxValue, so any finite ratio compares lower on the first sample.
        /// </summary>
        private float _blackForestWorstFinalRatio = float.MaxValue;
        /// <summary>
        /// Four slots, matching the four-entry atlas arrays declared further down.
        /// </summary>
        private readonly long[] _blackForestAtlasCellSelections = new long[4];
        private readonly long[] _blackForestTallPineSelectionsByRing = new long[RingNames.Length];
        private readonly long[] _blackForestSelectionsByRing = new long[RingNames.Length];
        /// <summary>
        /// -1 means no tall-pine atlas cell has been chosen, since valid indexes start at 0.
        /// </summary>
        private int _blackForestTallPineAtlasIndex = -1;
        private string _blackForestPineDimensionSample = "not sampled";
        private string _viewFacingForestThresholdState = "below soft";
        private float _viewFacingForestRecoveryEligibleSince = -1f;
        private bool _viewFacingForestOverloadGuardSafetyValid = true;
        private readonly int[] _visibleTreeRenderersByRing = new int[RingNames.Length];
        private float _treeMaterialRateLastSampleRealtime = -1f;
        private string _worstCoverageBiome = "none";
        private string _worstCoverageRejectionCause = "none";
        private readonly long[] _ringRepairJobsPending = new long[RingNames.Length];
        private readonly long[] _ringRepairsAccepted = new long[RingNames.Length];
        private readonly long[] _ringRepairRetriesExhausted = new long[RingNames.Length];
        private readonly long[] _ringValidCellsScanned = new long[RingNames.Length];
        private readonly long[] _ringCoveredCellsScanned = new long[RingNames.Length];
        private Color _swampDiagnosticOriginalColour = Color.white;
        /// <summary>
        /// The trace distances start at float.MaxValue, so the first measured distance of each kind
        /// is always nearer and replaces the start value.
        /// </summary>
        private float _traceNearestRawCandidateDistance = float.MaxValue;
        private float _traceNearestExclusionRejectedDistance = float.MaxValue;
        private float _traceNearestGroundingRejectedDistance = float.MaxValue;
        private float _traceNearestBiomeRejectedDistance = float.MaxValue;
        private float _traceNearestAcceptedCardDistance = float.MaxValue;
        private float _traceLastResetRealtime = -1f;
        /// <summary>
        /// NaN compares false with every float, itself included, so no real row position equals
        /// these values until they are assigned.
        /// </summary>
        private float _handoffFillLastRowAcceptedX = float.NaN;
        private float _handoffFillLastRowZ = float.NaN;
        private Color _lastSharedTerrainMaterialColour = Color.white;
private Color _terrainColourDiagnosticProvider = Color.white;
private Color _terrainColourDiagnosticNear = Color.white;
private Color _terrainColourDiagnosticFar = Color.white;
private Color _terrainColourDiagnosticHorizon = Color.white;
private float _terrainColourDiagnosticNearRatio = 1f;
private float _terrainColourDiagnosticFarRatio = 1f;
private float _terrainColourDiagnosticHorizonRatio = 1f;
private string _terrainColourProviderSpace = "unresolved";
private string _providerSelectionReason = "not initialized";
private string _providerFailure = "";
private string _duplicateDllStatus = "not scanned";
private string _legacyConfigStatus = "not scanned";
private string _renderLimitsStatus = "not checked";
private string _nativeEnvelopeDetails = "not computed";
private string _nativeTreeRangeSource = "not detected";
private string _hazeStatus = "disabled";
private string _weatherName = "unknown";
private string _weatherClassification = "unknown";
private string _externalFogStatus = "not checked";
private string _hazeYieldReason = "none";
private float _nativeEnvelopeRadius = 900f;
private float _nativeTreeViewDistance = 215f;
        private ClearSkyWeatherTier _clearSkyTier = ClearSkyWeatherTier.Bad;
        private string _clearSkyPreservationReason = "none";
        private string _clearSkyBiomeName = "unknown";
        private float _clearSkyAppliedFogMultiplier = 1f;
        private float _clearSkyAppliedHazeMultiplier = 1f;
        private float _clearSkyAppliedTintMultiplier = 1f;
        private float _lastClearSkyEnvironmentChangeRealtime = -1f;
        private string _lastClearSkyException = "none";
        private bool _clearSkyRestoreOk = true;
        /// <summary>
        /// The cloud renderers are listed once, and their earlier colours and property blocks are
        /// stored per Renderer key so they can be put back later.
        /// </summary>
        private readonly List<Renderer> _cloudRenderers = new List<Renderer>();
        private readonly Dictionary<Renderer, Color> _cloudRendererOriginalColours = new Dictionary<Renderer, Color>();
        private readonly Dictionary<Renderer, MaterialPropertyBlock> _cloudRendererOriginalBlocks = new Dictionary<Renderer, MaterialPropertyBlock>();
        private string _cloudControlStatus = "not scanned yet";
        private float _cloudOriginalAlphaForDiagnostics = 1f;
        private float _cloudAppliedOpacityMultiplier = 1f;
        private bool _cloudRestoreOk = true;
private string _lastHazeEnvironmentKey = "";
private Color _savedFogColour = Color.white;
/// <summary>
/// Earlier property blocks are stored per terrain Renderer, in the same way as for the cloud
/// renderers above.
/// </summary>
private readonly Dictionary<Renderer, MaterialPropertyBlock> _nativeTerrainDiagnosticOriginalBlocks = new Dictionary<Renderer, MaterialPropertyBlock>();
private string _nativeTerrainDiagnosticStatus = "not selected";
        private string _lastWorldKey = "";
/// <summary>
/// Starts true, so one rebuild is asked for before any world change has been seen.
/// </summary>
private bool _rebuildRequested = true;
        private string _lastRebuildReason = "startup";
        private float _calibrationRadius = 325f;
        private float _lastCalibrationGuideRadius = -1f;
        /// <summary>
        /// Vector3 equality with a NaN component is always false, so this origin never matches a
        /// real camera or player position.
        /// </summary>
        private Vector3 _lastCalibrationGuideOrigin = new Vector3(float.NaN, float.NaN, float.NaN);
        private readonly List<Vector2> _calibrationSamples = new List<Vector2>();
        private string _calibrationOriginMode = "n/a";
        private string _calibrationGuideShaderName = "none";
        private float _calibrationMinSampledHeight = float.NaN;
        private float _calibrationMaxSampledHeight = float.NaN;
        private float _lastCalibrationGuideRebuildRealtime = -1f;
        private string _lastCalibrationException = "none";
        private readonly List<LineRenderer> _calibrationMarkerRenderers = new List<LineRenderer>();
        private float _lastCalibrationTestGuideRadius = -1f;
        private Vector3 _lastCalibrationTestGuideOrigin = new Vector3(float.NaN, float.NaN, float.NaN);
        private string _status = "Waiting for world.";

        /// <summary>
        /// Loaded terrain and forest tiles are keyed by the same long tile key used throughout this
        /// class.
        /// </summary>
        private readonly Dictionary<long, TerrainTile> _terrainTiles = new Dictionary<long, TerrainTile>();
        private readonly Dictionary<long, ForestTile> _forestTiles = new Dictionary<long, ForestTile>();
        /// <summary>
        /// The queue holds terrain requests in order, and the set beside it keeps one request per
        /// key.
        /// </summary>
        private readonly Queue<TileRequest> _terrainQueue = new Queue<TileRequest>();
        private readonly HashSet<long> _terrainQueuedKeys = new HashSet<long>();
        /// <summary>
        /// Forest add jobs are kept both as an ordered list and by key, so one job is both
        /// scheduled and looked up through the two collections.
        /// </summary>
        private readonly List<ForestAddJob> _forestAddQueue = new List<ForestAddJob>();
        private readonly Dictionary<long, ForestAddJob> _forestAddJobsByKey = new Dictionary<long, ForestAddJob>();
        private readonly Dictionary<long, ForestTile> _forestTileCache = new Dictionary<long, ForestTile>();
        /// <summary>
        /// Forest tiles wait here in FIFO order before they are retired.
        /// </summary>
        private readonly Queue<ForestTile> _forestRetirementQueue = new Queue<ForestTile>();
        private Vector3 _streamingCameraForwardFlat = Vector3.forward;
        private string _lastIncrementalUpdateReason = "startup";
        private string _forestLastMajorHitch = "none";
        private bool _forestDeterministicRestoreOk = true;
        private string _forestDeterministicRestoreDetail = "no comparison yet";
        private readonly Dictionary<long, string> _forestTileLastKnownHash = new Dictionary<long, string>();
        private readonly Dictionary<long, ForestDeterminismRecord> _forestTileDeterminismRecords = new Dictionary<long, ForestDeterminismRecord>();
        private readonly HashSet<long> _determinismWarningsThisEpoch = new HashSet<long>();
        /// <summary>
        /// 16.67 ms is the frame time at 60 frames per second, used as the average before any frame
        /// has been measured.
        /// </summary>
        private float _adaptiveAverageFrameMs = 16.67f;
        private float _adaptiveEffectiveGenerationBudgetMs = 2.0f;
        private int _adaptiveEffectiveMeshUploads = 2;
        private int _adaptiveEffectiveChunkActivations = 8;
        private int _adaptiveEffectiveTilesPerFrame = 1;
        private string _adaptiveGovernorState = "initializing";
        private float _forestAtlasReadyRealtime = -1f;
        private string _forestCurrentJobStage = "idle";
        private float _forestCurrentCpuBudgetMs = 1f;
        private Vector3 _lastPressureCameraForward = Vector3.forward;
        private float _lastForestJobWarningRealtime = -10f;
        private float _lastBudgetAccountingWarningRealtime = -10f;
        private float _lastGroundTransformWarningRealtime = -10f;
        /// <summary>
        /// long.MinValue means no forest tile is being built right now.
        /// </summary>
        private long _forestCurrentlyBuildingTileKey = long.MinValue;
        private float _lastMovementSyncRealtime = -1000f;
        /// <summary>
        /// Bottom trims start at zero and width fractions at one, so until measured each atlas cell
        /// is used whole.
        /// </summary>
        private readonly float[] _treeAtlasVisibleRootBottomTrim = new float[4] { 0f, 0f, 0f, 0f };
        private readonly float[] _canopyAtlasVisibleRootBottomTrim = new float[4] { 0f, 0f, 0f, 0f };
        private readonly float[] _mountainAtlasVisibleRootBottomTrim = new float[4] { 0f, 0f, 0f, 0f };
        private readonly float[] _swampAtlasVisibleRootBottomTrim = new float[4] { 0f, 0f, 0f, 0f };
        /// <summary>
        /// Elements of these bounds arrays start as default structs with every field zero, not
        /// AtlasVisibleBounds.Full, so they mean an empty region until filled.
        /// </summary>
        private readonly AtlasVisibleBounds[] _treeAtlasVisibleBounds = new AtlasVisibleBounds[4];
        private readonly AtlasVisibleBounds[] _canopyAtlasVisibleBounds = new AtlasVisibleBounds[4];
        private readonly AtlasVisibleBounds[] _mountainAtlasVisibleBounds = new AtlasVisibleBounds[4];
        private readonly AtlasVisibleBounds[] _swampAtlasVisibleBounds = new AtlasVisibleBounds[4];
        private readonly float[] _mountainAtlasVisibleWidthFraction = new float[4] { 1f, 1f, 1f, 1f };
        private readonly float[] _treeAtlasVisibleWidthFraction = new float[4] { 1f, 1f, 1f, 1f };
        private string _treeAtlasStatus = "disabled";
        private string _treeAtlasShader = "none";
        private string _canopyAtlasStatus = "disabled";
        private string _canopyAtlasShader = "none";
        private string _mountainBiomeAtlasStatus = "disabled";
        private string _mountainBiomeAtlasShader = "none";
        private string _swampBiomeAtlasStatus = "disabled";
        private string _swampBiomeAtlasShader = "none";
        private string _lastAtlasMaterialError = "none";
        private string _treeCardCutoutMaterialDetail = "not created";
        /// <summary>
        /// Per-cell area totals are kept in double, so long runs of added samples keep their
        /// precision.
        /// </summary>
        private readonly double[] _atlasOriginalAreaByCell = new double[4];
        private readonly double[] _atlasTightenedAreaByCell = new double[4];
        private readonly long[] _atlasAreaSamplesByCell = new long[4];
        private string _postMeshWorstViolation = "none";
        private string _currentTilePostMeshWorstDetail = "none";
        private float _lastPostMeshWarningRealtime = -1000f;
        /// <summary>
        /// -1 cannot match any real epoch counted from 0, so the first epoch seen always counts as
        /// new.
        /// </summary>
        private int _postMeshDiagnosticEpoch = -1;
        private readonly HashSet<long> _postMeshTileSummariesThisEpoch = new HashSet<long>();
        private string _lastQueueBudgetStatus = "not queued";
        private string _lastMapAlignmentStatus = "not sampled";
        private float _nearestTerrainTileDistance = float.MaxValue;
        private float _farthestTerrainTileDistance = -1f;
        private string _lastTerrainTintNearestStatus = "not sampled";
        private string _lastTerrainTintFarthestStatus = "not sampled";
        private readonly int[] _ringValidLandSectors = new int[RingNames.Length];
        private readonly int[] _ringCoveredSectors = new int[RingNames.Length];
        private readonly int[] _ringEmptyValidSectors = new int[RingNames.Length];
        private readonly int[] _ringPendingPrimaryJobs = new int[RingNames.Length];
        /// <summary>
        /// Indexed as [ring, sector], with the ring order of RingNames and
        /// ForestCoverageSectorCount sectors per ring.
        /// </summary>
        private readonly bool[,] _ringSectorHasValidLand = new bool[RingNames.Length, ForestCoverageSectorCount];
        private readonly HashSet<long> _primaryCoverageKeys = new HashSet<long>();
        private string _presetContractFailureDetail = "not run";
        private bool _forestMeshValidationOk = true;
        private string _forestMeshValidationViolationDetail = "none";
        private float _atlasMeshMinimumNormalMagnitude = 1f;
        /// <summary>
        /// These arrays are not readonly. The two below list five literal values each, which must
        /// stay equal to RingNames.Length if rings change.
        /// </summary>
        private int[] _ringBuiltChunkCounts = new int[RingNames.Length];
        private int[] _ringVisibleChunkCounts = new int[RingNames.Length];
        /// <summary>
        /// The minimum starts at float.MaxValue and the maximum at -1, so the first visible chunk
        /// in a ring sets both.
        /// </summary>
        private float[] _ringMinVisibleDistance = new float[] { float.MaxValue, float.MaxValue, float.MaxValue, float.MaxValue, float.MaxValue };
        private float[] _ringMaxVisibleDistance = new float[] { -1f, -1f, -1f, -1f, -1f };

        /// <summary>
        /// Each higher preset passes larger numbers. Horizon alone passes 0 with the flag true,
        /// where every other preset passes a distance with false.
        /// </summary>
        private static readonly PresetRuntimeProfile VeryLowRuntimeProfile = CreatePresetRuntimeProfile(QualityPreset.VeryLow, "VeryLow", 500f, false, 220, 50000, 35000, 700, 2, 2);
        private static readonly PresetRuntimeProfile LowRuntimeProfile = CreatePresetRuntimeProfile(QualityPreset.Low, "Low", 1000f, false, 320, 70000, 50000, 950, 2, 2);
        private static readonly PresetRuntimeProfile BalancedRuntimeProfile = CreatePresetRuntimeProfile(QualityPreset.Balanced, "Balanced", 2000f, false, 500, 100000, 75000, 1400, 3, 3);
        private static readonly PresetRuntimeProfile MediumRuntimeProfile = CreatePresetRuntimeProfile(QualityPreset.Medium, "Medium", 4000f, false, 800, 140000, 105000, 2100, 4, 3);
        private static readonly PresetRuntimeProfile HighRuntimeProfile = CreatePresetRuntimeProfile(QualityPreset.High, "High", 7000f, false, 1400, 190000, 145000, 3000, 5, 4);
        private static readonly PresetRuntimeProfile UltraRuntimeProfile = CreatePresetRuntimeProfile(QualityPreset.Ultra, "Ultra", 10000f, false, 2600, 260000, 195000, 4000, 6, 5);
        private static readonly PresetRuntimeProfile HorizonRuntimeProfile = CreatePresetRuntimeProfile(QualityPreset.Horizon, "Horizon", 0f, true, 2800, 340000, 255000, 5000, 7, 6);

        /// <summary>
        /// Fixed tuning for the High density preset: one retention factor and one gap per ring,
        /// density factors per biome, and a slope above which placement is refused.
        /// </summary>
        private static readonly TreeCardDensityProfile GoldenHighDensityProfile = new TreeCardDensityProfile
        {
            Preset = TreeCardDensityPreset.High,
            ClusterCellSize = 18f,
            DensityThreshold = 0f,
            DensityMultiplier = 13.036f,
            CandidateTotal = 900,
            CandidateStep = 48,
            MaximumClusters = 6799,
            MaximumTreePlanes = 10945,
            MeadowsCoverage = 1f,
            BlackForestCoverage = 1f,
            NearRetention = 1f,
            MidRetention = 1f,
            FarRetention = 0.85f,
            HorizonRetention = 0.70f,
            HandoffGap = 18f,
            NearGap = 22f,
            MidGap = 30f,
            FarGap = 42f,
            HorizonGap = 60f,
            GlobalDistributedDensity = 1.65f,
            BlackForestDistributedDensity = 2f,
            MeadowsDistributedDensity = 1.3f,
            MountainDistributedDensity = 1.15f,
            PlainsDistributedDensity = 0.25f,
            HardRejectSlope = 52.366f
        };

        /// <summary>
        /// The ring order used to index every array sized by RingNames.Length: index 0 is Handoff,
        /// 4 is Horizon.
        /// </summary>
        private static readonly string[] RingNames = { "Handoff", "Near", "Mid", "Far", "Horizon" };

        /// <summary>
        /// Per-tile record compared across rebuilds to see whether a forest tile came out the same
        /// again.
        /// </summary>
        private sealed class ForestDeterminismRecord
        {
            public string Hash;
            public string GenerationSignature;
            public int CandidateTotal;
            public int CandidatesCompleted;
            public int[] StableCardRecords;
        }

        /// <summary>
        /// An immutable record of one placed ground card: its position, base height, width, kind,
        /// biome and the generation epoch that made it.
        /// </summary>
        private readonly struct GroundCardSpatialRecord
        {
            public readonly float X;
            public readonly float Z;
            public readonly float BaseY;
            public readonly float Width;
            public readonly ForestPlacementKind Kind;
            public readonly Heightmap.Biome Biome;
            public readonly int GenerationEpoch;
            public GroundCardSpatialRecord(float x, float z, float baseY, float width, ForestPlacementKind kind, Heightmap.Biome biome, int generationEpoch)
            {
                X = x; Z = z; BaseY = baseY; Width = width; Kind = kind; Biome = biome; GenerationEpoch = generationEpoch;
            }
        }

        /// <summary>
        /// A smaller immutable record for accepted coverage cards, holding only position, biome and
        /// epoch.
        /// </summary>
        private readonly struct AcceptedCoverageCardRecord
        {
            public readonly float X;
            public readonly float Z;
            public readonly Heightmap.Biome Biome;
            public readonly int GenerationEpoch;
            public AcceptedCoverageCardRecord(float x, float z, Heightmap.Biome biome, int generationEpoch)
            {
                X = x;
                Z = z;
                Biome = biome;
                GenerationEpoch = generationEpoch;
            }
        }

        /// <summary>
        /// A value key for coverage sectors. Custom Equals and GetHashCode make it work in the
        /// HashSet and Queue above without reflection-based struct equality.
        /// </summary>
        private readonly struct CoverageSectorKey : IEquatable<CoverageSectorKey>
        {
            public readonly int X;
            public readonly int Z;
            public readonly ForestRing Ring;
            public readonly int Epoch;
            public CoverageSectorKey(int x, int z, ForestRing ring, int epoch)
            { X = x; Z = z; Ring = ring; Epoch = epoch; }
            /// <summary>
            /// All four fields must match, so the same sector in a new epoch counts as a different
            /// key.
            /// </summary>
            public bool Equals(CoverageSectorKey other) => X == other.X && Z == other.Z && Ring == other.Ring && Epoch == other.Epoch;
            /// <summary>
            /// Only a boxed CoverageSectorKey can be equal. Any other type, or null, returns false.
            /// </summary>
            public override bool Equals(object obj) => obj is CoverageSectorKey && Equals((CoverageSectorKey)obj);
            /// <summary>
            /// Overflow wraps in the default unchecked context. For example X=1, Z=2, Ring 0, Epoch
            /// 0: 397^2 is 399, 399*397 is 158403, and 158403*397 is 62885991.
            /// </summary>
            public override int GetHashCode() => (((X * 397) ^ Z) * 397 ^ (int)Ring) * 397 ^ Epoch;
        }

        /// <summary>
        /// A sector audit that can be resumed. CellCursor moves toward CellCount over a GridSide by
        /// GridSide grid, so the work can be spread over frames.
        /// </summary>
        private sealed class CoverageSectorJob
        {
            public CoverageSectorKey Key;
            public int CellCursor;
            public int CellCount;
            public int GridSide;
            public int UnresolvedGapCells;
            public bool Dirty;
            public bool Completed;
            public float QueuedRealtime;
            public float LastProgressRealtime;
        }

        /// <summary>
        /// Per-preset limits: tile count, plane budgets, a tile ceiling and per-frame build and
        /// upload counts.
        /// </summary>
        private sealed class PresetRuntimeProfile
        {
            public QualityPreset Preset;
            public string Name;
            public float ExtensionDistance;
            public bool UseWorldMaximum;
            public int MaximumForestTiles;
            public int GlobalTreeCardPlaneBudget;
            public int GlobalCanopyPlaneBudget;
            public int PanicTileCeiling;
            public int TilesBuiltPerFrame;
            public int MaximumMeshUploadsPerFrame;
        }

        private sealed class TreeCardDensityProfile
        {
            public TreeCardDensityPreset Preset;
            public float ClusterCellSize;
            public float DensityThreshold;
            public float DensityMultiplier;
            public int CandidateTotal;
            public int CandidateStep;
            public int MaximumClusters;
            public int MaximumTreePlanes;
            public float MeadowsCoverage;
            public float BlackForestCoverage;
            public float NearRetention;
            public float MidRetention;
            public float FarRetention;
            public float HorizonRetention;
            public float HandoffGap;
            public float NearGap;
            public float MidGap;
            public float FarGap;
            public float HorizonGap;
            public float GlobalDistributedDensity;
            public float BlackForestDistributedDensity;
            public float MeadowsDistributedDensity;
            public float MountainDistributedDensity;
            public float PlainsDistributedDensity;
            public float HardRejectSlope;
        }

        /// <summary>
        /// A region of one atlas cell in UV space, with its size as fractions of the cell and a
        /// root point.
        /// </summary>
        private struct AtlasVisibleBounds
        {
            public float MinU;
            public float MaxU;
            public float MinV;
            public float MaxV;
            public float WidthFraction;
            public float HeightFraction;
            public Vector2 Root;

            public static AtlasVisibleBounds Full
            {
                // Full covers the whole cell, from 0 to 1 in both axes, with the root at bottom
                // centre (0.5, 0).
                get { return new AtlasVisibleBounds { MinU = 0f, MaxU = 1f, MinV = 0f, MaxV = 1f, WidthFraction = 1f, HeightFraction = 1f, Root = new Vector2(0.5f, 0f) }; }
            }
        }

        private sealed partial class ForestBuildContinuation
        {
            /// <summary>
            /// Holds everything needed to resume an interrupted forest build: the job, its ring,
            /// partial result, the running enumerator, candidate progress and when it started.
            /// </summary>
            public ForestAddJob Job;
            public ForestRing Ring;
            public ForestBuildResult Result;
            public IEnumerator<int> Enumerator;
            public bool OptionalCoverageWasEnabled;
            public long GroundOwnerKey;
            public float StartedRealtime;
            public int CandidateIndex;
            public int CandidateTotal;
            public ViewFacingForestOverloadState GeometryOverloadState;
        }
        
                /// <summary>
                /// Picks a grid chunk for a world position and returns its buffers, creating them
                /// if needed. Buffers live in context.chunkBuffers under a key of (rounded size,
                /// chunk X, chunk Z, split revision). When a buffer reaches a card, vertex or
                /// triangle limit, later cards in that chunk go to the next revision, which is a
                /// new buffer for the same cell.
                /// </summary>
                private ForestChunkBuffers RentOrCreateForestChunkBuffers(float worldX, float worldZ, float distanceFromAnchor, ref ForestChunkBuildContext context)
        {
            float chunkSize;
            // Inside the boundary band the context's own size always wins, whatever the ring.
            if (distanceFromAnchor <= context.boundaryBandOuter)
            {
                chunkSize = context.boundaryChunkSize;
            }
            else
            {
                // Outside the band the size starts from the normal size, and some rings may only
                // widen it.
                chunkSize = NormalForestChunkSize();
                ForestRing ring = RingForDistance(distanceFromAnchor);
                // Each config entry may be null. In that case the merge counts as disabled, or the
                // listed fallback size is used.
                if (ring == ForestRing.Horizon && _forestVeryFarChunkMergeEnabled != null && _forestVeryFarChunkMergeEnabled.Value)
                {
                    // Horizon chunks are at least the configured size but never above 192. For
                    // example, a normal size of 128 with 160 configured gives 160, and 250
                    // configured gives 192.
                    chunkSize = Mathf.Min(192f, Mathf.Max(chunkSize, _forestVeryFarChunkSize != null ? _forestVeryFarChunkSize.Value : 160f));
                }
                else if (ring == ForestRing.Far && _forestFarChunkMergeEnabled != null && _forestFarChunkMergeEnabled.Value)
                {
                    // Far merging has no upper cap, unlike Horizon.
                    chunkSize = Mathf.Max(chunkSize, _forestFarChunkSize != null ? _forestFarChunkSize.Value : 128f);
                }
                else if (ring == ForestRing.Mid)
                {
                    // Mid always widens to its configured size or the fallback, with no enable
                    // toggle.
                    chunkSize = Mathf.Max(chunkSize, _midForestChunkSize != null ? _midForestChunkSize.Value : 96f);
                }
            }
            // FloorToInt puts negative coordinates in the lower chunk. For example, worldX -10
            // with size 96 gives -0.104, so chunk -1 rather than 0.
            int chunkX = Mathf.FloorToInt(worldX / chunkSize);
            int chunkZ = Mathf.FloorToInt(worldZ / chunkSize);
            int cardSplitRevision = 0;
            ForestChunkBuffers buffers;
            while (true)
            {
                // The size is rounded into the key, so grids of different sizes never share
                // buffers, while sizes that round to the same integer do.
                var key = (Mathf.RoundToInt(chunkSize), chunkX, chunkZ, cardSplitRevision);
                if (!context.chunkBuffers.TryGetValue(key, out buffers))
                {
                    // No buffer for this revision yet, so a new one is rented and recorded. The
                    // loop ends here at the latest.
                    buffers = RentForestChunkBuffers(chunkX, chunkZ, chunkSize, cardSplitRevision, context.continuation);
                    context.chunkBuffers[key] = buffers;
                    if (cardSplitRevision > 0)
                    {
                        // This indexer cannot miss: revision n is only reached after revision n-1
                        // was found in the dictionary and was full.
                        var previousBuffer = context.chunkBuffers[(Mathf.RoundToInt(chunkSize), chunkX, chunkZ, cardSplitRevision - 1)];
                        // Counts the split under the card or vertex limit when the previous buffer
                        // stopped on one of them.
                        if (previousBuffer.DetailedCrossedLogicalCards >= MaximumDetailedCardsPerRendererChunk ||
                            previousBuffer.DetailedSinglePlaneLogicalCards >= MaximumSinglePlaneCardsPerRendererChunk ||
                            previousBuffer.DetailedVertexCount >= MaximumVerticesPerRendererChunk)
                        {
                            _rendererChunksSplitByCardLimit++;
                        }
                        // Checked separately, so one split can add to both counters.
                        if (previousBuffer.DetailedTriangleCount >= Safe16BitTriangleLimit)
                        {
                            _rendererChunksSplitByTriangleLimit++;
                        }
                    }
                    break;
                }
                // A buffer below all four limits takes the card. Reaching any one limit sends it
                // to the next revision.
                if (buffers.DetailedCrossedLogicalCards < MaximumDetailedCardsPerRendererChunk && buffers.DetailedSinglePlaneLogicalCards < MaximumSinglePlaneCardsPerRendererChunk && buffers.DetailedVertexCount < MaximumVerticesPerRendererChunk && buffers.DetailedTriangleCount < Safe16BitTriangleLimit)
                {
                    break;
                }
                // This revision is full, so the next pass tries revision + 1 for the same cell.
                cardSplitRevision++;
            }
            return buffers;
        }
    }
}
