// TelbeVex.cs
// Client-side BepInEx plugin asset (v4.6.31 horizon-accurate card stamp height).

using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Rendering;

namespace TelbeVex
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency("BetterContinents", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("render_limits", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed partial class TelbeVexPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "treelines.telbevex";
        public const string PluginName = "New Horizons Treelines";
        /// <summary>
        /// Version string handed to BepInPlugin. BepInEx parses it as a dotted version number, so
        /// it must stay numeric, as 4.6.31 is. BuildId repeats the same number inside its own
        /// separate literal, so nothing links the two and a version bump has to edit both.
        /// </summary>
        public const string PluginVersion = "4.6.31";
        /// <summary>
        /// Build label text. It is a plain string and has no part in how BepInEx identifies the
        /// plugin; only PluginGuid does that.
        /// </summary>
        private const string BuildName = "Swamp Trees Default Off";
        /// <summary>
        /// Build identifier string. It embeds the plugin version as text of its own rather than
        /// reading PluginVersion, so the two can drift apart if only one is edited.
        /// </summary>
        private const string BuildId = "NHT-4.6.31-20260717-SWAMP-TREES-DEFAULT-OFF";
        /// <summary>
        /// Tolerance of one ten-thousandth. Being a const, the literal is substituted at each use,
        /// so changing it here changes every comparison that uses it.
        /// </summary>
        private const float Small = 0.0001f;
        /// <summary>
        /// Sink amount of 0.01 world units, which is one centimetre at Unity's usual
        /// one-unit-per-metre scale.
        /// </summary>
        private const float TreeCardMeshBottomSink = 0.01f;
        private const float HeightScale = 200f;
        /// <summary>
        /// Chunk edge of 64 world units. It equals CoverageRepairChunkSize and is four times
        /// PrimaryCoverageCellSize, so where the grids share an origin one chunk spans 4 by 4, or
        /// 16, primary cells.
        /// </summary>
        private const float StandardForestVisibilityChunkSize = 64f;
        /// <summary>
        /// Number of coverage sectors, a fixed integer count. Changing it alters how many sectors
        /// exist, not their contents.
        /// </summary>
        private const int ForestCoverageSectorCount = 16;
        /// <summary>
        /// Integer tags, one for each named algorithm or contract, running down to
        /// GroundingDiagnosticVersion. As private consts they exist only at compile time and carry
        /// no runtime state of their own.
        /// </summary>
        private const int TreeStartAlgorithmVersion = 5;
        private const int PresetContractVersion = 5;
        private const int HandoffFillAlgorithmVersion = 6;
        private const int GroundingAlgorithmVersion = 10;
        private const int FinalBiomeRoutingVersion = 3;
        private const int BudgetSchedulingVersion = 13;
        private const int ContinuousCoverageAlgorithmVersion = 10;
        private const int CoverageSectorAlgorithmVersion = 2;
        private const int MeshAssemblyAlgorithmVersion = 1;
        private const int AtlasGeometryAlgorithmVersion = 10;
        private const int AdaptivePerformanceAlgorithmVersion = 2;
        private const int DeterministicGenerationVersion = 5;
        private const int StreamingAlgorithmVersion = 6;
        private const int TreeCardDensityAlgorithmVersion = 1;
        private const int DistributedDensityAlgorithmVersion = 2;
        private const int RendererAlgorithmVersion = 3;
        private const int RendererLodVersion = 2;
        private const int ViewFacingOverloadGuardVersion = 1;
        private const int BlackForestScaleVersion = 4;
        private const int MountainScaleVersion = 2;
        private const int BlackForestVisibleWidthVersion = 2;
        private const int CanopyCapContractVersion = 1;
        private const int ForestMeshCacheSignatureVersion = 1;
        private const int CompletionSchedulerVersion = 1;
        private const int TerrainColourSignatureVersion = 1;
        private const int DiagnosticAlgorithmVersion = 4;
        private const int GroundingDiagnosticVersion = 1;
        /// <summary>
        /// Black Forest support tuning. Compared with the mountain set below it, it has a larger
        /// height multiplier (1.55 against 1.35) and width multiplier (2 against 1.2), but a lower
        /// ratio window and a smaller width ceiling (18 against 22).
        /// </summary>
        private const float GoldenBlackForestSupportHeightMultiplier = 1.55f;
        private const float GoldenBlackForestSupportWidthMultiplier = 2f;
        /// <summary>
        /// The ratio window runs from 0.42 to 0.72. The minimum stays below the maximum, which
        /// keeps the window non-empty.
        /// </summary>
        private const float GoldenBlackForestSupportMinimumRatio = 0.42f;
        private const float GoldenBlackForestSupportMaximumRatio = 0.72f;
        private const float GoldenBlackForestSupportMaximumWidth = 18f;
        /// <summary>
        /// Mountain support tuning. Unlike the Black Forest set above, it adds a random scale range
        /// and names its width ceiling as a quad width.
        /// </summary>
        private const float GoldenMountainSupportHeightMultiplier = 1.35f;
        private const float GoldenMountainSupportWidthMultiplier = 1.2f;
        /// <summary>
        /// Random scale range from 0.9 to 1.3. Its midpoint is 1.1, not 1, so the spread leans
        /// upward: at most a 10% shrink but up to a 30% enlargement.
        /// </summary>
        private const float GoldenMountainSupportMinimumRandomScale = 0.9f;
        private const float GoldenMountainSupportMaximumRandomScale = 1.3f;
        /// <summary>
        /// Mountain ratio window from 0.45 to 0.78. Both ends sit slightly above the Black Forest
        /// window of 0.42 to 0.72.
        /// </summary>
        private const float GoldenMountainSupportMinimumRatio = 0.45f;
        private const float GoldenMountainSupportMaximumRatio = 0.78f;
        private const float GoldenMountainSupportMaximumQuadWidth = 22f;
        /// <summary>
        /// Per-renderer-chunk caps. At the 600-card cap, the 24000-vertex cap averages 40 vertices
        /// per detailed card. At the 900 single-plane cap it averages about 26.7 vertices per card.
        /// So whichever cap a chunk reaches first depends on how many vertices each card uses.
        /// </summary>
        private const int MaximumDetailedCardsPerRendererChunk = 600;
        private const int MaximumSinglePlaneCardsPerRendererChunk = 900;
        private const int MaximumVerticesPerRendererChunk = 24000;
        /// <summary>
        /// The name refers to 16-bit indexing. Unity's default UInt16 index format can address only
        /// vertex indices 0 to 65535. The 24000-vertex chunk cap stays under that, and 20000
        /// triangles amount to 60000 triangle corners.
        /// </summary>
        private const int Safe16BitTriangleLimit = 20000;
        /// <summary>
        /// Repair chunk edge of 64, the same as StandardForestVisibilityChunkSize.
        /// </summary>
        private const float CoverageRepairChunkSize = 64f;
        /// <summary>
        /// Default coverage fractions per biome, all within 0 to 1. Meadows and Black Forest are 1,
        /// Swamp and Mountain are 0.9, and Plains is 0.2. Mistlands, Ashlands and Deep North have
        /// coverage config entries but no default constant here.
        /// </summary>
        private const float DefaultMeadowsContinuousCoverage = 1f;
        private const float DefaultBlackForestContinuousCoverage = 1f;
        private const float DefaultSwampContinuousCoverage = 0.9f;
        private const float DefaultMountainContinuousCoverage = 0.9f;
        private const float DefaultPlainsContinuousCoverage = 0.2f;
        /// <summary>
        /// Absolute Windows path fixed at compile time. The verbatim @ string keeps its backslashes
        /// literal. It points at one machine's folder layout, so on any other machine it names a
        /// folder that need not exist.
        /// </summary>
        private const string DefaultProfileDir = @"C:\Program Files (x86)\Steam\steamapps\common\Valheim_Modded_BACKUP\ExampleModpack\Valheim\profiles\QuaranoHorizons";
        /// <summary>
        /// Ceiling values for the terrain and forest tile caps, 800 and 2800. Forest gets 3.5 times
        /// the terrain allowance.
        /// </summary>
        private const int PresetMaximumTerrainTileCeiling = 800;
        private const int PresetMaximumForestTileCeiling = 2800;
        /// <summary>
        /// Primary coverage cell edge of 16 world units. A 64-unit chunk therefore holds 4 cells
        /// per side.
        /// </summary>
        private const float PrimaryCoverageCellSize = 16f;

        // ------------------------------------------------------------------
        // Configuration
        // ------------------------------------------------------------------
        private ConfigEntry<bool> _enabled;
        /// <summary>
        /// Each ConfigEntry field is a reference that stays null until it is assigned, so reading
        /// Value before then throws NullReferenceException. Once bound, a BepInEx ConfigEntry
        /// returns the current setting through Value and raises SettingChanged whenever that value
        /// is set.
        /// </summary>
        private ConfigEntry<bool> _waitForGameplayWorld;
        private ConfigEntry<bool> _requireWaterSystemForProceduralWorld;
        /// <summary>
        /// Enum-typed entry. BepInEx writes enum settings to the config file by member name, so
        /// renaming a WorldDataMode member changes which saved text matches it.
        /// </summary>
        private ConfigEntry<WorldDataMode> _worldDataMode;
        private ConfigEntry<float> _proceduralWorldRadius;

        /// <summary>
        /// Path settings for the map folder, the companion plugins' config files, the map images
        /// and the four atlas images. Each is held as a plain string entry.
        /// </summary>
        private ConfigEntry<string> _mapFolder;
        private ConfigEntry<string> _betterContinentsConfigFile;
        private ConfigEntry<string> _renderLimitsConfigFile;
        private ConfigEntry<string> _heightMapFile;
        private ConfigEntry<string> _colourMapFile;
        private ConfigEntry<string> _forestMapFile;
        /// <summary>
        /// The four atlas path entries line up with the four Texture2D fields, the four mip-count
        /// fields and the four card material fields in the runtime state below.
        /// </summary>
        private ConfigEntry<string> _treeAtlasFile;
        private ConfigEntry<string> _canopyAtlasFile;
        private ConfigEntry<string> _mountainBiomeAtlasFile;
        private ConfigEntry<string> _swampBiomeAtlasFile;

        /// <summary>
        /// Settings for working with or without the render limits companion. That companion is only
        /// a soft dependency, so it may be absent at run time.
        /// </summary>
        private ConfigEntry<bool> _requireRenderLimits;
        private ConfigEntry<bool> _allowManualEnvelopeWithoutRenderLimits;
        private ConfigEntry<float> _manualNearWorldExclusionRadius;

        /// <summary>
        /// Native-envelope and treeline handoff settings. The treeline mode, calibrated radius,
        /// seam overlap, fade width, tolerance and offset all describe the boundary where native
        /// trees end and cards begin.
        /// </summary>
        private ConfigEntry<float> _minimumNearWorldExclusionRadius;
        private ConfigEntry<float> _nativeEnvelopePadding;
        /// <summary>
        /// Quality preset choice. _qualityPresetAtStartup and _lastAppliedQualityPreset in the
        /// runtime state hold separate copies of a preset value, which can be compared with this
        /// entry's current Value.
        /// </summary>
        private ConfigEntry<QualityPreset> _qualityPreset;
        private ConfigEntry<bool> _autoDetectNativeTreeViewDistance;
        private ConfigEntry<float> _nativeTreeViewDistanceFallback;
        private ConfigEntry<NativeTreelineMode> _nativeTreelineMode;
        private ConfigEntry<float> _nativeTreelineCalibratedRadius;
        private ConfigEntry<float> _nativeTreelineSeamOverlap;
        private ConfigEntry<bool> _enforceStrictCalibratedTreeline;
        private ConfigEntry<float> _nativeTreelineSeamFadeWidth;
        private ConfigEntry<float> _nativeTreelineSeamTolerance;
        private ConfigEntry<float> _nativeTreelineHandoffOffset;
        private ConfigEntry<float> _nativeTreelineBoundaryChunkSize;
        private ConfigEntry<float> _normalForestChunkSize;
        private ConfigEntry<float> _canopyHandoffOffset;

        /// <summary>
        /// Handoff fill band settings: band width, minimum coverage, candidate spacing and maximum
        /// gap, plus two switches for biome density and land validity.
        /// </summary>
        private ConfigEntry<bool> _enableHandoffFill;
        private ConfigEntry<float> _handoffFillBandWidth;
        private ConfigEntry<float> _handoffFillMinimumCoverage;
        private ConfigEntry<float> _handoffFillCandidateSpacing;
        private ConfigEntry<float> _handoffFillMaximumGap;
        private ConfigEntry<bool> _handoffFillUsesBiomeDensity;
        private ConfigEntry<bool> _handoffFillRequiresValidForestLand;

        /// <summary>
        /// Continuous coverage switch, then one fraction per biome for eight biomes. The retention
        /// settings that follow cover four grid rings: near, mid, far and horizon.
        /// </summary>
        private ConfigEntry<bool> _enableContinuousForestCoverage;
        private ConfigEntry<float> _continuousMeadowsCoverage;
        private ConfigEntry<float> _continuousBlackForestCoverage;
        private ConfigEntry<float> _continuousSwampCoverage;
        private ConfigEntry<float> _continuousMountainCoverage;
        private ConfigEntry<float> _continuousPlainsCoverage;
        private ConfigEntry<float> _continuousMistlandsCoverage;
        private ConfigEntry<float> _continuousAshlandsCoverage;
        private ConfigEntry<float> _continuousDeepNorthCoverage;
        private ConfigEntry<float> _continuousNearGridRetention;
        private ConfigEntry<float> _continuousMidGridRetention;
        private ConfigEntry<float> _continuousFarGridRetention;
        private ConfigEntry<float> _continuousHorizonGridRetention;
        /// <summary>
        /// Maximum gap settings for five rings, the four grid rings plus a handoff ring, followed
        /// by the repair radius and the repair retry count.
        /// </summary>
        private ConfigEntry<float> _coverageHandoffMaximumGap;
        private ConfigEntry<float> _coverageNearMaximumGap;
        private ConfigEntry<float> _coverageMidMaximumGap;
        private ConfigEntry<float> _coverageFarMaximumGap;
        private ConfigEntry<float> _coverageHorizonMaximumGap;
        private ConfigEntry<float> _coverageRepairRecoveryRadius;
        /// <summary>
        /// Integer throttles on how much coverage work is admitted or committed. They are counts
        /// per frame or per resumable step, so zero or negative values are possible inputs to
        /// whatever reads them.
        /// </summary>
        private ConfigEntry<int> _coverageRepairMaxRetries;
        private ConfigEntry<int> _coverageRepairJobsPerFrame;
        private ConfigEntry<int> _coverageCellsPerResumableStep;
        private ConfigEntry<int> _maximumActiveCoverageAuditJobs;
        private ConfigEntry<int> _maximumCoverageRepairJobsAdmittedPerFrame;
        private ConfigEntry<int> _maximumCoverageRepairCardsCommittedPerFrame;
        private ConfigEntry<float> _maximumCoverageSectorStarvationSeconds;
        /// <summary>
        /// Coastal search and recovery settings: radii, attempt counts per search and per resumable
        /// step, and the number of angular samples.
        /// </summary>
        private ConfigEntry<float> _coastalDryLandSearchRadius;
        private ConfigEntry<int> _coastalSearchMaximumAttempts;
        private ConfigEntry<int> _coastalSearchAttemptsPerResumableStep;
        private ConfigEntry<int> _coastalSearchAngularSamples;
        private ConfigEntry<bool> _enableCoastalLandRecovery;
        private ConfigEntry<float> _coastalLandRecoveryRadius;
        private ConfigEntry<int> _coastalLandRecoveryAttempts;
        /// <summary>
        /// Minimum near-ring subcluster counts for Black Forest and Meadows, the only two biomes
        /// given one here.
        /// </summary>
        private ConfigEntry<int> _blackForestNearMinimumSubclusters;
        private ConfigEntry<int> _meadowsNearMinimumSubclusters;
        /// <summary>
        /// Settings for detailed trees near the coast: whether foliage may overhang, the water
        /// safety width, the near-water rejection radius and the minimum height above water.
        /// </summary>
        private ConfigEntry<bool> _allowDetailedTreeFoliageOverhangAtCoast;
        private ConfigEntry<float> _coastalDetailedTreeWaterSafetyWidth;
        private ConfigEntry<float> _coastalDetailedTreeNearWaterRejectRadius;
        private ConfigEntry<float> _coastalDetailedTreeMinimumAboveWater;

        /// <summary>
        /// Density preset and two flags, one preserving manual card values and one tying tree
        /// density to the quality preset. _treeDensityPresetInitialized,
        /// _lastAppliedTreeCardDensityPreset and _manualTreeCardValuesPreserved in the runtime
        /// state hold the matching runtime flags.
        /// </summary>
        private ConfigEntry<TreeCardDensityPreset> _treeCardDensityPreset;
        private ConfigEntry<bool> _preserveExistingManualTreeCardValues;
        private ConfigEntry<bool> _autoMatchTreeDensityToQualityPreset;
        /// <summary>
        /// A global distributed density plus per-biome densities for five biomes. These are
        /// separate from the distant tree and canopy densities further down.
        /// </summary>
        private ConfigEntry<float> _globalDistributedTreeDensity;
        private ConfigEntry<float> _blackForestDistributedDensity;
        private ConfigEntry<float> _meadowsDistributedDensity;
        private ConfigEntry<float> _swampDistributedDensity;
        private ConfigEntry<float> _mountainDistributedDensity;
        private ConfigEntry<float> _plainsDistributedDensity;
        private ConfigEntry<float> _newHorizonsExtensionDistance;
        /// <summary>
        /// Continuity range and tiling settings: start and end distances, tile size, rebuild
        /// distance and near-cull hysteresis, plus a switch that separates forest start from
        /// terrain exclusion.
        /// </summary>
        private ConfigEntry<bool> _forestContinuityEnabled;
        private ConfigEntry<bool> _enableFarTerrain;
        private ConfigEntry<float> _continuityStartDistance;
        private ConfigEntry<bool> _decoupleForestStartFromTerrainExclusion;
        private ConfigEntry<float> _minimumForestStartDistance;
        private ConfigEntry<float> _forestExclusionMarginScale;
        private ConfigEntry<float> _continuityEndDistance;
        private ConfigEntry<float> _treeCardEndDistance;
        private ConfigEntry<float> _canopyStartDistance;
        private ConfigEntry<float> _continuityTileSize;
        private ConfigEntry<float> _continuityRebuildDistance;
        private ConfigEntry<float> _nearCullHysteresis;
        /// <summary>
        /// Cluster cell size, density thresholds and multiplier, two slope rejection thresholds,
        /// and per-tile caps on clusters, tree-card planes and canopy planes.
        /// </summary>
        private ConfigEntry<float> _clusterCellSize;
        private ConfigEntry<float> _forestDensityThreshold;
        private ConfigEntry<float> _forestDensityMultiplier;
        private ConfigEntry<float> _slopeRejectionThreshold;
        private ConfigEntry<float> _hardSlopeRejectionThreshold;
        private ConfigEntry<int> _maximumClustersPerTile;
        private ConfigEntry<int> _maxTreeCardPlanesPerTile;
        private ConfigEntry<int> _maxCanopyPlanesPerTile;
        private ConfigEntry<float> _slopeSampleRadius;
        /// <summary>
        /// Far terrain extent and mesh settings, forest start and end distances, terrain tint, and
        /// whether an exact sampler from the height map companion is used.
        /// </summary>
        private ConfigEntry<float> _innerTerrainDistance;
        private ConfigEntry<float> _farTerrainViewDistance;
        private ConfigEntry<float> _farTerrainTileSize;
        private ConfigEntry<int> _farTerrainMeshResolution;
        private ConfigEntry<float> _farForestStartDistance;
        private ConfigEntry<float> _farForestEndDistance;
        private ConfigEntry<float> _forestTerrainTintStrength;
        private ConfigEntry<string> _forestTerrainTintColour;
        private ConfigEntry<bool> _useBetterContinentsExactSampler;
        private ConfigEntry<float> _verticalOffset;
        /// <summary>
        /// Main camera far-clip override. _farClipCamera, _savedFarClip and _farClipApplied in the
        /// runtime state can hold the camera, its prior far-clip value and whether the override is
        /// in force.
        /// </summary>
        private ConfigEntry<bool> _extendMainCameraFarClip;
        private ConfigEntry<float> _mainCameraFarClip;
        /// <summary>
        /// Tile caps per frame and in total. _maxTerrainTiles and _maxForestTiles share their
        /// names' pattern with the PresetMaximumTerrainTileCeiling (800) and
        /// PresetMaximumForestTileCeiling (2800) constants.
        /// </summary>
        private ConfigEntry<int> _tilesBuiltPerFrame;
        private ConfigEntry<bool> _cullBehindCamera;
        private ConfigEntry<float> _behindCameraDot;
        private ConfigEntry<int> _maxTerrainTiles;
        private ConfigEntry<int> _maxForestTiles;
        private ConfigEntry<int> _panicTileCeiling;
        /// <summary>
        /// Global plane budgets for tree cards and canopy. _remainingTreeCardPlaneBudget and
        /// _remainingCanopyPlaneBudget in the runtime state are the counters that can be drawn down
        /// against them.
        /// </summary>
        private ConfigEntry<int> _globalTreeCardPlaneBudget;
        private ConfigEntry<int> _globalCanopyPlaneBudget;
        private ConfigEntry<bool> _enableRingBudgetReservation;
        /// <summary>
        /// Minimum budget shares, one per ring (handoff, near, mid, far, horizon), kept separately
        /// for tree and canopy planes. There is also a switch for handing unused share to other
        /// rings.
        /// </summary>
        private ConfigEntry<float> _handoffMinimumTreeBudgetShare;
        private ConfigEntry<float> _nearMinimumTreeBudgetShare;
        private ConfigEntry<float> _midMinimumTreeBudgetShare;
        private ConfigEntry<float> _farMinimumTreeBudgetShare;
        private ConfigEntry<float> _horizonMinimumTreeBudgetShare;
        private ConfigEntry<float> _handoffMinimumCanopyBudgetShare;
        private ConfigEntry<float> _nearMinimumCanopyBudgetShare;
        private ConfigEntry<float> _midMinimumCanopyBudgetShare;
        private ConfigEntry<float> _farMinimumCanopyBudgetShare;
        private ConfigEntry<float> _horizonMinimumCanopyBudgetShare;
        private ConfigEntry<bool> _allowUnusedRingBudgetRedistribution;
        /// <summary>
        /// Alpha floors for four distance bands. Unlike the budget shares, no separate handoff
        /// value exists; the first band is the near handoff.
        /// </summary>
        private ConfigEntry<float> _nearHandoffMinimumAlpha;
        private ConfigEntry<float> _midDistanceMinimumAlpha;
        private ConfigEntry<float> _farDistanceMinimumAlpha;
        private ConfigEntry<float> _horizonMinimumAlpha;

         /// <summary>
         /// Incremental streaming throttles: a generation time budget in milliseconds, upload and
         /// activation caps per frame, a frame-time threshold for pausing, and retirement limits.
         /// </summary>
         private ConfigEntry<bool> _enableIncrementalForestStreaming;
        private ConfigEntry<float> _forestGenerationTimeBudgetMs;
        private ConfigEntry<int> _maxMeshUploadsPerFrame;
        private ConfigEntry<int> _maxChunkActivationsPerFrame;
        private ConfigEntry<float> _pauseGenerationAboveFrameTimeMs;
        private ConfigEntry<float> _slowFrameGenerationBudgetMs;
        private ConfigEntry<float> _streamingRecalculateDistance;
        private ConfigEntry<float> _sliderRebuildDebounceSeconds;
        private ConfigEntry<float> _forestRetirementTimeBudgetMs;
        private ConfigEntry<int> _maxChunkDestructionsPerFrame;
        private ConfigEntry<int> _maxForestJobRetries;
        /// <summary>
        /// Work caps for resumable tile builds. These are candidate cells per tile, evaluations per
        /// step and a hard evaluation ceiling, alongside retry and safety caps.
        /// </summary>
        private ConfigEntry<int> _maximumCandidateCellsPerTileBuild;
        private ConfigEntry<int> _candidateEvaluationsPerResumableStep;
        /// <summary>
        /// Adaptive CPU budgets in milliseconds for normal, stationary, movement-pressure and
        /// startup states, with a target frame time and a recovery delay.
        /// </summary>
        private ConfigEntry<bool> _enableAdaptiveForestGenerationBudget;
        private ConfigEntry<float> _normalForestGenerationCpuBudgetMs;
        private ConfigEntry<float> _stationaryForestGenerationCpuBudgetMs;
        private ConfigEntry<float> _movementPressureForestGenerationCpuBudgetMs;
        private ConfigEntry<float> _startupForestGenerationCpuBudgetMs;
        private ConfigEntry<float> _generationTargetFrameTimeMs;
        private ConfigEntry<float> _generationBudgetRecoveryDelaySeconds;
        /// <summary>
        /// Step sizes for each resumable stage: terrain samples, footprint checks, slope checks and
        /// cards appended to the mesh. Each one bounds how much a single step of that stage does.
        /// </summary>
        private ConfigEntry<int> _terrainGroundSamplesPerResumableStep;
        private ConfigEntry<int> _footprintValidationsPerResumableStep;
        private ConfigEntry<int> _slopeValidationsPerResumableStep;
        private ConfigEntry<int> _cardsAppendedToMeshPerResumableStep;
        private ConfigEntry<int> _maximumSimultaneousMeshAssemblyJobs;
        private ConfigEntry<int> _maximumCompletedForestTileCommitsPerFrame;
        private ConfigEntry<float> _repairChunkRebuildCoalescingSeconds;
        private ConfigEntry<int> _maximumAdmittedForestGenerationJobs;
        private ConfigEntry<int> _hardCandidateEvaluationCeiling;
        private ConfigEntry<int> _maximumForestTileBuildsPerFrameSafetyCap;
        /// <summary>
        /// Startup hitch guard: delay, safe-mode duration and the frame intervals between forest
        /// and terrain builds. _startupForestBuildFrameCounter and _startupTerrainBuildFrameCounter
        /// in the runtime state are int counters matching these intervals.
        /// </summary>
        private ConfigEntry<bool> _enableStartupHitchGuard;
        private ConfigEntry<float> _startupInitialDelaySeconds;
        private ConfigEntry<float> _startupSafeModeSeconds;
        private ConfigEntry<int> _startupForestBuildIntervalFrames;
        private ConfigEntry<int> _startupTerrainBuildIntervalFrames;
        private ConfigEntry<bool> _runExpensiveDeterministicStartupSelfTest;
        private ConfigEntry<float> _coverageRepairTimeBudgetMs;
        private ConfigEntry<int> _coverageRepairHardJobsPerFrame;
        private ConfigEntry<int> _minimumActiveChunksBeforeCoverageRepair;

        /// <summary>
        /// Movement sync limits: a minimum interval, a fast-movement rebuild distance and a cap on
        /// syncs per second.
        /// </summary>
        private ConfigEntry<float> _minimumMovementSyncIntervalSeconds;
        private ConfigEntry<float> _fastMovementRebuildDistance;
        private ConfigEntry<float> _maximumMovementSyncsPerSecond;

        /// <summary>
        /// Pooling and memory cache limits, in chunk and mesh counts, megabytes and retention
        /// distance.
        /// </summary>
        private ConfigEntry<bool> _enableForestObjectPooling;
        private ConfigEntry<int> _maxPooledForestChunks;
        private ConfigEntry<int> _maxPooledMeshes;
        private ConfigEntry<bool> _clearPoolsOnWorldChange;

        private ConfigEntry<bool> _enableForestMemoryCache;
        private ConfigEntry<float> _forestMemoryCacheLimitMb;
        private ConfigEntry<int> _maxCachedForestChunks;
        private ConfigEntry<float> _cacheRetentionDistance;

        /// <summary>
        /// Preload and retention distances, then chunk sizes and merge start distances for the mid,
        /// far and very-far tiers.
        /// </summary>
        private ConfigEntry<float> _forestPreloadDistance;
        private ConfigEntry<float> _forestChunkRetentionDistance;
        private ConfigEntry<bool> _forestFarChunkMergeEnabled;
        private ConfigEntry<float> _midForestChunkSize;
        private ConfigEntry<float> _forestFarChunkSize;
        private ConfigEntry<float> _forestFarChunkMergeStart;
        private ConfigEntry<bool> _forestVeryFarChunkMergeEnabled;
        private ConfigEntry<float> _forestVeryFarChunkSize;
        private ConfigEntry<float> _forestVeryFarChunkMergeStart;

        /// <summary>
        /// Minimum interval and brightness change for material refreshes. The counters
        /// _treeMaterialUpdatesSkippedByInterval and _treeMaterialUpdatesSkippedByBrightness are
        /// named for these two thresholds.
        /// </summary>
        private ConfigEntry<float> _minimumTreeMaterialUpdateIntervalSeconds;
        private ConfigEntry<float> _minimumBrightnessChangeBeforeUpdate;
        private ConfigEntry<float> _visibilityUpdateIntervalSeconds;

         /// <summary>
         /// Start distances for single-plane LOD at far and horizon distances.
         /// _farLodTrianglesAvoided and related counters carry matching names.
         /// </summary>
         private ConfigEntry<bool> _enableFarSinglePlaneLod;
        private ConfigEntry<float> _farSinglePlaneLodStartDistance;
        private ConfigEntry<float> _horizonSinglePlaneLodStartDistance;

        /// <summary>
        /// Overload guard limits in soft and hard pairs, counted in triangles and in renderers.
        /// </summary>
        private ConfigEntry<bool> _enableViewFacingForestOverloadGuard;
        private ConfigEntry<int> _visibleDetailedTriangleSoftLimit;
        private ConfigEntry<int> _visibleDetailedTriangleHardLimit;
        private ConfigEntry<int> _visibleTreeRendererSoftLimit;
        private ConfigEntry<int> _visibleTreeRendererHardLimit;
         /// <summary>
         /// Adaptive governor settings: frame-time targets from target to soft to hard, a smoothing
         /// sample count, recovery timing, minimum throughput floors and cooldowns.
         /// </summary>
         private ConfigEntry<bool> _enableAdaptiveHighPresetGovernor;
        private ConfigEntry<float> _adaptiveTargetFrameTimeMs;
        private ConfigEntry<float> _adaptiveSoftFrameTimeMs;
        private ConfigEntry<float> _adaptiveHardFrameTimeMs;
        private ConfigEntry<int> _adaptiveFrameSmoothingSamples;
        private ConfigEntry<float> _adaptiveRecoveryDelaySeconds;
        private ConfigEntry<float> _adaptiveRecoveryRatePerSecond;
        private ConfigEntry<float> _adaptiveMinimumGenerationBudgetMs;
        private ConfigEntry<int> _adaptiveMinimumMeshUploadsPerFrame;
        private ConfigEntry<int> _adaptiveMinimumChunkActivationsPerFrame;
        private ConfigEntry<float> _adaptiveHardSpikeCooldownSeconds;
        private ConfigEntry<float> _adaptiveMaximumBuildOverrunCooldownSeconds;
        private ConfigEntry<float> _adaptiveReinforcementDeferPressure;
        /// <summary>
        /// Bootstrap budget and starvation limits. Each maximum-seconds entry is paired with a
        /// minimum progress-step count for primary, reinforcement and coverage work, and each has a
        /// last-progress realtime float in the runtime state.
        /// </summary>
        private ConfigEntry<float> _bootstrapPrimaryGenerationBudgetMs;
        private ConfigEntry<int> _minimumPrimaryProgressStepsPerFrame;
        private ConfigEntry<float> _maximumPrimaryStarvationSeconds;
        private ConfigEntry<float> _maximumReinforcementStarvationSeconds;
        private ConfigEntry<int> _minimumReinforcementProgressStepsAfterStarvation;
        private ConfigEntry<float> _maximumCoverageStarvationSeconds;
        private ConfigEntry<int> _minimumCoverageProgressStepsAfterStarvation;
        private ConfigEntry<float> _maximumDesiredTileStarvationSeconds;
        private ConfigEntry<int> _bootstrapMeshUploadsPerFrame;
        /// <summary>
        /// Predictive priority strengths for movement and camera. _streamingVelocityFlat and
        /// _forestCameraAngularSpeed in the runtime state hold values with matching names.
        /// </summary>
        private ConfigEntry<bool> _enablePredictiveStreamingPriority;
        private ConfigEntry<float> _predictiveMovementPriorityStrength;
        private ConfigEntry<float> _predictiveCameraPriorityStrength;

        private ConfigEntry<int> _adaptiveTerrainBuildIntervalFrames;

        private ConfigEntry<float> _terrainSlopeShadingStrength;
        private ConfigEntry<float> _terrainDistanceTintStrength;

         /// <summary>
         /// Horizon clarity, haze, fade and far-contrast settings. This section also covers
         /// weather-fog preservation and per-weather visibility boosts.
         /// </summary>
         private ConfigEntry<bool> _enableHorizonClarity;
        private ConfigEntry<bool> _reduceHorizonHaze;
        private ConfigEntry<float> _horizonHazeStrength;
        private ConfigEntry<float> _terrainDistanceFadeStrength;
        private ConfigEntry<float> _forestDistanceFadeStrength;
        private ConfigEntry<float> _farTerrainContrast;
        private ConfigEntry<float> _farForestContrast;
        private ConfigEntry<float> _farForestDarkness;
        private ConfigEntry<float> _farTerrainDarkness;
        private ConfigEntry<float> _farTreeAlpha;
        private ConfigEntry<float> _farCanopyAlpha;
        private ConfigEntry<bool> _preserveWeatherFog;
        private ConfigEntry<float> _weatherFogInfluence;
        private ConfigEntry<float> _clearWeatherVisibilityBoost;
        private ConfigEntry<float> _mistWeatherVisibilityBoost;
        private ConfigEntry<float> _stormWeatherVisibilityBoost;
        /// <summary>
        /// Haze control mode, then multipliers and a blend speed. _targetFogDensity and
        /// _appliedFogDensity in the runtime state are fog values that a blend could move between.
        /// </summary>
        private ConfigEntry<HazeControlMode> _hazeControlMode;
        private ConfigEntry<float> _clearWeatherHazeMultiplier;
        private ConfigEntry<float> _lightCloudHazeMultiplier;
        private ConfigEntry<float> _maximumHazeReduction;
        private ConfigEntry<float> _hazeBlendSpeed;
        /// <summary>
        /// Clear-skies and crystal-clear weather settings: chance, duration in minutes, and
        /// multipliers on fog, haze, clouds and tint. The preserve flags that follow name the
        /// weather and biome atmospheres to leave alone.
        /// </summary>
        private ConfigEntry<bool> _enableRealClearSkies;
        private ConfigEntry<float> _clearSkiesStrength;
        private ConfigEntry<ClearSkiesOperatingMode> _clearSkiesOperatingMode;
        private ConfigEntry<bool> _allowOccasionalCrystalClearWeather;
        private ConfigEntry<float> _crystalClearChancePerClearDay;
        private ConfigEntry<float> _crystalClearMinimumDurationMinutes;
        private ConfigEntry<float> _crystalClearMaximumDurationMinutes;
        private ConfigEntry<float> _crystalClearFogMultiplier;
        private ConfigEntry<float> _crystalClearHorizonHazeMultiplier;
        private ConfigEntry<float> _crystalClearCloudOpacityMultiplier;
        private ConfigEntry<float> _crystalClearDistanceTintMultiplier;
        private ConfigEntry<float> _clearWeatherFogMultiplier;
        private ConfigEntry<float> _clearWeatherHorizonHazeMultiplier;
        private ConfigEntry<float> _clearWeatherCloudOpacityMultiplier;
        private ConfigEntry<float> _clearWeatherDistanceTintMultiplier;
        private ConfigEntry<float> _clearSkiesTransitionSeconds;
        private ConfigEntry<bool> _preserveStormWeather;
        private ConfigEntry<bool> _preserveRainAndSnow;
        private ConfigEntry<bool> _preserveMistlandsMist;
        private ConfigEntry<bool> _preserveAshlandsAtmosphere;
        private ConfigEntry<bool> _preserveDeepNorthAtmosphere;
        private ConfigEntry<bool> _preserveBossWeather;
        private ConfigEntry<bool> _restoreOriginalWeatherValuesOnDisable;
        /// <summary>
        /// Plain runtime fields, not ConfigEntry. They are never written to the config file and
        /// start at false and 0 on each plugin instance.
        /// </summary>
        private bool _crystalClearEventActive;
        private float _crystalClearEventRemainingSecondsForDiagnostics;
        /// <summary>
        /// Water surface mode, override height, clearance and shore sample radius.
        /// </summary>
        private ConfigEntry<WaterSurfaceMode> _waterSurfaceMode;
        private ConfigEntry<float> _waterSurfaceHeightOverride;
        private ConfigEntry<float> _waterClearance;
        private ConfigEntry<float> _shoreSampleRadius;

        /// <summary>
        /// KeyCode entries use Unity's KeyCode enum and are written to the config file by name.
        /// </summary>
        private ConfigEntry<KeyCode> _reloadKey;
        private ConfigEntry<KeyCode> _alternateReloadKey;

        /// <summary>
        /// Calibration controls with adjustment keys in 1, 5 and 25 metre steps, save, reset and
        /// sample keys, and guide and marker display settings.
        /// </summary>
        private ConfigEntry<bool> _enableCalibrationMode;
        private ConfigEntry<KeyCode> _calibrationToggleKey;
        private ConfigEntry<KeyCode> _calibrationIncrease1mKey;
        private ConfigEntry<KeyCode> _calibrationDecrease1mKey;
        private ConfigEntry<KeyCode> _calibrationIncrease5mKey;
        private ConfigEntry<KeyCode> _calibrationDecrease5mKey;
        private ConfigEntry<KeyCode> _calibrationIncrease25mKey;
        private ConfigEntry<KeyCode> _calibrationDecrease25mKey;
        private ConfigEntry<KeyCode> _calibrationSaveKey;
        private ConfigEntry<KeyCode> _calibrationResetKey;
        private ConfigEntry<KeyCode> _calibrationRecordSampleKey;
        private ConfigEntry<KeyCode> _calibrationClearSamplesKey;
        private ConfigEntry<float> _calibrationGuideLineWidth;
        private ConfigEntry<float> _calibrationGuideHeightOffset;
        /// <summary>
        /// Config entry for the guide point count. The runtime int _calibrationGuidePointCount is a
        /// separate field, so the two can hold different values.
        /// </summary>
        private ConfigEntry<int> _calibrationGuidePointCountConfig;
        private ConfigEntry<bool> _showCalibrationVerticalMarkers;
        private ConfigEntry<float> _calibrationMarkerHeight;
        private ConfigEntry<bool> _calibrationGuideAlwaysVisible;
        private ConfigEntry<bool> _showCalibrationTestGuide;
        private ConfigEntry<float> _calibrationTestGuideRadius;
        /// <summary>
        /// Proxy mass switches and swamp card range, plus density multipliers for near and mid
        /// distances.
        /// </summary>
        private ConfigEntry<bool> _enableProxyForestMasses;
        private ConfigEntry<bool> _enableProxyMassesInSwamp;
        private ConfigEntry<float> _swampTreeCardStartDistance;
        private ConfigEntry<float> _swampTreeCardEndDistance;
        private ConfigEntry<float> _swampNearCardDensityMultiplier;
        private ConfigEntry<float> _swampMidCardDensityMultiplier;
        /// <summary>
        /// 64-bit counters, so their range is far beyond what per-card increments could exhaust.
        /// </summary>
        private long _closeSwampRejectedWater;
        private long _closeSwampRejectedRoot;
        private long _closeSwampEmitted;
        /// <summary>
        /// Holds one of the game's Heightmap.Biome values. As a value-type field it defaults to the
        /// enum's zero value.
        /// </summary>
        private Heightmap.Biome _lastValidationBiome;
        private ConfigEntry<bool> _enableHardcodedReloadFallbacks;
        private ConfigEntry<KeyCode> _debugKey;
        private ConfigEntry<bool> _showDebug;
        private ConfigEntry<bool> _forestProofDiagnostic;
        private ConfigEntry<bool> _debugDrawCardBases;
        /// <summary>
        /// Swamp rejection counters, one per rejection stage, followed by int counts of swamp
        /// chunks and renderers.
        /// </summary>
        private long _swampNoFloatAttempts;
        private long _swampPassedDensity;
        private long _swampRejectedThreshold;
        private long _swampRejectedSlope;
        private long _swampRejectedWater;
        private long _swampRejectedVisibleLandRatio;
        private long _swampRejectedCoastline;
        private long _swampRejectedSupport;
        private long _swampRejectedRootAnchor;
        private long _swampRejectedRootDryRatio;
        private long _swampRejectedWaterChannel;
        private long _swampRejectedFinalFloating;
        private int _swampChunksBuilt;
        private int _swampRenderersCreated;
        private int _swampRenderersEnabled;
        private int _swampInnerCulled;
        private int _swampOuterCulled;
        /// <summary>
        /// Plain runtime state: the debug page index and rebuild timing. _rebuildTimingPending can
        /// mark a rebuild whose start time is recorded but whose duration is not yet.
        /// </summary>
        private int _debugPageIndex;
        private float _lastRebuildStartTime;
        private float _lastRebuildDurationSeconds;
        private bool _rebuildTimingPending;
        private long _proxyAttempts;
        private long _proxyAttemptsBlockedDisabled;
        private long _proxyAttemptsBlockedSwamp;
        private long _treeSampleRetriesUsed;
        /// <summary>
        /// Last rejection reason, held as a GroundRejectReason enum value that defaults to its zero
        /// member.
        /// </summary>
        private GroundRejectReason _lastNoFloatRejectReason;

        /// <summary>
        /// Ground placement rules: footprint support, water and unsupported-sample rejection,
        /// height difference, minimum heights above water for each biome, and near-water radii.
        /// </summary>
        private ConfigEntry<bool> _groundAuthoritativePlacement;
        private ConfigEntry<bool> _requireExactFootprintTerrainSupport;
        private ConfigEntry<bool> _rejectAnyFootprintSampleWater;
        private ConfigEntry<bool> _rejectAnyFootprintSampleUnsupported;
        private ConfigEntry<float> _maxFootprintHeightDifference;
        private ConfigEntry<float> _defaultMinimumLandAboveWater;
        private ConfigEntry<float> _plainsMinimumLandAboveWater;
        private ConfigEntry<float> _coastalMinimumLandAboveWater;
        private ConfigEntry<float> _swampMinimumLandAboveWater;
        private ConfigEntry<float> _nonSwampNearWaterRejectRadius;
        private ConfigEntry<float> _swampNearWaterRejectRadius;
        /// <summary>
        /// Swamp-specific width caps, the biome-retention check, retry distance, root embed depth
        /// and floating clearance.
        /// </summary>
        private ConfigEntry<float> _swampMaxCanopyCardWidth;
        private ConfigEntry<float> _swampMaxProxyCardWidth;
        private ConfigEntry<bool> _requireFinalSwampPositionRemainsSwamp;
        private ConfigEntry<float> _maxSwampInlandRetryDistance;
        private ConfigEntry<bool> _rejectSwampCardIfNoValidGround;
        private ConfigEntry<float> _swampFinalRootEmbedDepth;
        private ConfigEntry<float> _swampMaxFinalFloatingClearance;
        private ConfigEntry<bool> _debugSwampCardTypeColours;
        /// <summary>
        /// Cross-biome duplicate rejection thresholds: horizontal distance, base height difference
        /// and footprint overlap.
        /// </summary>
        private ConfigEntry<bool> _enableCrossBiomeDuplicateRejection;
        private ConfigEntry<float> _duplicateHorizontalDistanceTolerance;
        private ConfigEntry<float> _duplicateBaseHeightDifferenceWarning;
        private ConfigEntry<float> _duplicateFootprintOverlapThreshold;
        /// <summary>
        /// Final ground error limits for floating and burial, height variance limits for standard
        /// and large cards, and root and footprint support ratios.
        /// </summary>
        private ConfigEntry<float> _maxFinalGroundFloatingError;
        private ConfigEntry<float> _maxFinalGroundBurialError;
        private ConfigEntry<float> _maxGroundHeightVarianceStandardCard;
        private ConfigEntry<float> _maxGroundHeightVarianceLargeCard;
        private ConfigEntry<bool> _enableStrictFinalHeightmapValidation;
        private ConfigEntry<float> _finalRootEmbedDepth;
        private ConfigEntry<float> _minimumRootSupportRatio;
        private ConfigEntry<float> _minimumFootprintSupportRatio;
        private ConfigEntry<float> _maximumUnsupportedSpan;
        /// <summary>
        /// Width caps for each biome, then vertical adjustments: a general one, a mixed one and one
        /// for each biome.
        /// </summary>
        private ConfigEntry<float> _maximumStandardGroundCardWidth;
        private ConfigEntry<float> _maximumSwampGroundCardWidth;
        private ConfigEntry<float> _maximumPlainsGroundCardWidth;
        private ConfigEntry<float> _treeCardVerticalAdjustment;
        private ConfigEntry<float> _mixedVerticalAdjustment;
        private ConfigEntry<float> _blackForestVerticalAdjustment;
        private ConfigEntry<float> _swampVerticalAdjustmentFinal;
        private ConfigEntry<float> _mountainVerticalAdjustmentFinal;
        private ConfigEntry<float> _plainsVerticalAdjustmentFinal;
        private ConfigEntry<float> _maximumProxyGroundMassWidth;
        private ConfigEntry<bool> _rejectGroundCardsOverOpenWater;
        private ConfigEntry<bool> _splitLargeCardsOnUnevenTerrain;
        /// <summary>
        /// Distant density settings. There are eight tree densities, but only six canopy densities:
        /// Ashlands and Deep North have no canopy entry.
        /// </summary>
        private ConfigEntry<float> _meadowsDistantTreeDensity;
        private ConfigEntry<float> _blackForestDistantTreeDensity;
        private ConfigEntry<float> _swampDistantTreeDensity;
        private ConfigEntry<float> _mountainDistantTreeDensity;
        private ConfigEntry<float> _plainsDistantTreeDensity;
        private ConfigEntry<float> _mistlandsDistantTreeDensity;
        private ConfigEntry<float> _ashlandsDistantTreeDensity;
        private ConfigEntry<float> _deepNorthDistantTreeDensity;
        private ConfigEntry<float> _meadowsDistantCanopyDensity;
        private ConfigEntry<float> _blackForestDistantCanopyDensity;
        private ConfigEntry<float> _swampDistantCanopyDensity;
        private ConfigEntry<float> _mountainDistantCanopyDensity;
        private ConfigEntry<float> _plainsDistantCanopyDensity;
        private ConfigEntry<float> _mistlandsDistantCanopyDensity;
        /// <summary>
        /// Tree brightness by time of day and weather, a minimum luminance, colour preservation and
        /// weather influence, plus the transition time.
        /// </summary>
        private ConfigEntry<float> _daylightTreeBrightness;
        private ConfigEntry<float> _sunsetTreeBrightness;
        private ConfigEntry<float> _nightTreeBrightness;
        private ConfigEntry<float> _overcastTreeBrightness;
        private ConfigEntry<float> _stormTreeBrightness;
        private ConfigEntry<float> _minimumTreeLuminance;
        private ConfigEntry<bool> _naturalDaylightDarkening;
        private ConfigEntry<float> _biomeColourPreservation;
        private ConfigEntry<float> _weatherColourInfluence;
        private ConfigEntry<float> _lateAfternoonTreeBrightness;
        private ConfigEntry<float> _twilightTreeBrightness;
        private ConfigEntry<float> _moonlitNightTreeBrightness;
        private ConfigEntry<float> _lightingTransitionSeconds;
        private ConfigEntry<float> _midDistanceOriginalColourStrength;
        private ConfigEntry<float> _farDistanceOriginalColourStrength;
        private ConfigEntry<float> _farDistanceAtmosphericInfluence;
        /// <summary>
        /// Last computed lighting inputs, kept as plain floats for diagnostics.
        /// </summary>
        private float _lastAmbientLuminanceForDiagnostics;
        private float _lastSunElevationForDiagnostics;
        private float _lastDaylightFactorForDiagnostics;
        private bool _treeLightingBlendInitialized;
        /// <summary>
        /// Colour settings for the near-handoff band: width, daylight original-colour strength,
        /// weather and fog influence, and daylight brightness bounds.
        /// </summary>
        private ConfigEntry<bool> _preserveOriginalColourNearHandoff;
        private ConfigEntry<float> _nearHandoffColourBandWidth;
        private ConfigEntry<float> _nearHandoffDaylightOriginalColourStrength;
        private ConfigEntry<float> _nearHandoffWeatherColourInfluence;
        private ConfigEntry<float> _nearHandoffFogColourInfluence;
        private ConfigEntry<float> _nearHandoffMinimumDaylightBrightness;
        private ConfigEntry<float> _nearHandoffMaximumDaylightBrightness;
        private ConfigEntry<bool> _useNeutralAtlasNormals;
        /// <summary>
        /// A Unity MaterialPropertyBlock lets per-renderer property overrides be set without
        /// creating a material instance for each renderer. It is a reference that stays null until
        /// constructed.
        /// </summary>
        private MaterialPropertyBlock _treeRendererPropertyBlock;
        private long _treeMaterialUpdatePasses;
        private long _treeMaterialUpdatesSkippedByInterval;
        private long _treeMaterialUpdatesSkippedByBrightness;
        private long _treePropertyBlockWrites;
        private int _nearHandoffChunksTinted;
        /// <summary>
        /// True-colour distant land settings: colour strengths, darkening and saturation limits,
        /// transition width, blend time, and the colour source and resolution, plus the atmosphere
        /// preservation flags.
        /// </summary>
        private ConfigEntry<bool> _enableTrueColourDistantLand;
        private ConfigEntry<float> _clearWeatherOriginalTerrainColourStrength;
        private ConfigEntry<float> _clearWeatherAtmosphericColourStrength;
        private ConfigEntry<float> _clearWeatherMaximumTerrainDarkening;
        private ConfigEntry<float> _clearWeatherDistantSaturationStrength;
        private ConfigEntry<float> _radialTerrainColourTransitionWidth;
        private ConfigEntry<float> _trueColourBlendSeconds;
        private ConfigEntry<bool> _useFullResolutionProviderTerrainColour;
        private ConfigEntry<bool> _useUntintedProviderTerrainColourMap;
        private ConfigEntry<int> _fallbackTerrainColourTextureResolution;
        private ConfigEntry<bool> _preserveNativeTerrainLodSystemTrueColour;
        private ConfigEntry<bool> _preserveStormTerrainAtmosphere;
        private ConfigEntry<bool> _preserveNightTerrainDarkness;
        private ConfigEntry<bool> _preserveSunriseAndSunsetColourTrueColour;
        private ConfigEntry<bool> _preserveSpecialBiomeAtmosphereTerrain;
        private ConfigEntry<TrueColourDiagnosticTarget> _trueColourDiagnosticTarget;

         /// <summary>
         /// Swamp card settings: density, footprint scale, height difference, shallow-water
         /// allowance, biome and support ratios, sink depth, and size multipliers.
         /// </summary>
         private ConfigEntry<bool> _enableSwampTreeCards;
        private ConfigEntry<float> _swampTreeDensityMultiplier;
        private ConfigEntry<float> _swampFootprintRadiusScale;
        private ConfigEntry<float> _swampMaxFootprintHeightDiff;
        private ConfigEntry<bool> _swampAllowShallowWetGround;
        private ConfigEntry<float> _swampMaxShallowWaterDepth;
        private ConfigEntry<float> _minimumSwampBiomeFootprintRatio;
        private ConfigEntry<float> _minimumSwampRootSupportRatio;
        private ConfigEntry<float> _minimumSwampFootprintSupportRatio;
        private ConfigEntry<float> _swampSinkIntoGround;
        private ConfigEntry<float> _swampTreeHeightMultiplier;
        private ConfigEntry<float> _swampTreeWidthMultiplier;

        /// <summary>
        /// Mountain card settings. The random scale and ratio entries mirror the
        /// GoldenMountainSupport constants, whose defaults are 0.9 to 1.3 and 0.45 to 0.78.
        /// </summary>
        private ConfigEntry<bool> _enableMountainTreeCards;
        private ConfigEntry<float> _mountainTreeDensityMultiplier;
        private ConfigEntry<float> _mountainMaximumSlope;
        private ConfigEntry<float> _mountainMinimumHeight;
        private ConfigEntry<float> _mountainFootprintRadiusScale;
        private ConfigEntry<float> _mountainMaxFootprintHeightDiff;
        private ConfigEntry<float> _mountainSinkIntoGround;
        private ConfigEntry<float> _mountainTreeHeightMultiplier;
        private ConfigEntry<float> _mountainTreeWidthMultiplier;
        private ConfigEntry<float> _mountainMinimumRandomScale;
        private ConfigEntry<float> _mountainMaximumRandomScale;
        private ConfigEntry<float> _mountainMinimumWidthToHeightRatio;
        private ConfigEntry<float> _mountainMaximumWidthToHeightRatio;
        private ConfigEntry<float> _mountainMinimumAutomaticWidthScale;
        private ConfigEntry<float> _maximumMountainGroundCardWidth;

        /// <summary>
        /// Black Forest size settings, with separate pine multipliers and random scale ranges, plus
        /// a ratio window that mirrors the GoldenBlackForestSupport constants.
        /// </summary>
        private ConfigEntry<float> _blackForestTreeHeightMultiplier;
        private ConfigEntry<float> _blackForestTreeWidthMultiplier;
        private ConfigEntry<float> _blackForestPineHeightMultiplier;
        private ConfigEntry<float> _blackForestPineWidthMultiplier;
        private ConfigEntry<float> _blackForestPineMinimumRandomScale;
        private ConfigEntry<float> _blackForestPineMaximumRandomScale;
        private ConfigEntry<float> _blackForestMinimumRandomScale;
        private ConfigEntry<float> _blackForestMaximumRandomScale;
        private ConfigEntry<float> _blackForestMinimumWidthToHeightRatio;
        private ConfigEntry<float> _blackForestMaximumWidthToHeightRatio;
        private ConfigEntry<float> _maximumBlackForestGroundCardWidth;
        private ConfigEntry<float> _blackForestMinimumAutomaticWidthScale;

        /// <summary>
        /// Slope-aware grounding: visible-edge floating and burial errors, footprint variation
        /// limits, automatic width reduction and splitting, and a cap on split attempts.
        /// </summary>
        private ConfigEntry<bool> _enableSlopeAwareCardGrounding;
        private ConfigEntry<float> _maxVisibleEdgeFloatingError;
        private ConfigEntry<float> _maxVisibleEdgeBurialError;
        private ConfigEntry<float> _maxStandardFootprintVariation;
        private ConfigEntry<float> _maxMountainFootprintVariation;
        private ConfigEntry<float> _minimumAutomaticWidthScale;
        private ConfigEntry<bool> _enableAutomaticWidthReduction;
        private ConfigEntry<bool> _enableSlopeCardSplitting;
        private ConfigEntry<int> _maximumSplitAttempts;
        private ConfigEntry<bool> _enablePlainsSparseTreeCards;
        private ConfigEntry<float> _plainsTreeDensityMultiplier;
        private ConfigEntry<float> _plainsTreeHeightMultiplier;
        private ConfigEntry<float> _plainsTreeWidthMultiplier;
        /// <summary>
        /// Candidate density floors for the mixed, swamp, mountain and plains categories.
        /// </summary>
        private ConfigEntry<float> _mixedCandidateDensityFloor;
        private ConfigEntry<float> _swampCandidateDensityFloor;
        private ConfigEntry<float> _mountainCandidateDensityFloor;
        private ConfigEntry<float> _plainsCandidateDensityFloor;
        /// <summary>
        /// Card ground-lock settings. The CardBaseHeightMode entry picks the base-height mode, and
        /// five apply flags select card kinds: tree, biome, proxy, canopy and fill.
        /// </summary>
        private ConfigEntry<bool> _enableCardGroundLock;
        private ConfigEntry<CardBaseHeightMode> _cardBaseHeightMode;
        private ConfigEntry<float> _maxCardBaseAboveGround;
        private ConfigEntry<bool> _rejectIfFinalBaseFloats;
        private ConfigEntry<float> _finalBaseFloatTolerance;
        private ConfigEntry<bool> _rejectIfTerrainSupportUncertain;
        private ConfigEntry<bool> _rejectDistantUnsupportedCards;
        private ConfigEntry<bool> _applyGroundLockToTreeCards;
        private ConfigEntry<bool> _applyGroundLockToBiomeCards;
        private ConfigEntry<bool> _applyGroundLockToProxyForests;
        private ConfigEntry<bool> _applyGroundLockToCanopyCards;
        private ConfigEntry<bool> _applyGroundLockToFillCards;
        /// <summary>
        /// Visible land support gate: minimum sample count and ratio, minimum base above water, and
        /// coastline and between-sample water checks.
        /// </summary>
        private ConfigEntry<bool> _enableVisibleLandSupportGate;
        private ConfigEntry<bool> _rejectCardsBelowWaterSurface;
        private ConfigEntry<int> _minimumVisibleLandSamples;
        private ConfigEntry<float> _requiredVisibleLandSampleRatio;
        private ConfigEntry<float> _minimumBaseAboveWater;
        private ConfigEntry<float> _swampMinimumBaseAboveWater;
        private ConfigEntry<bool> _rejectOpenWaterCards;
        private ConfigEntry<bool> _rejectCoastlineEdgeFloaters;
        private ConfigEntry<float> _coastlineVisibleLandSampleRatio;
        private ConfigEntry<bool> _distantCardsRequireExactVisibleLandSupport;
        private ConfigEntry<bool> _rejectIfWaterBetweenSamples;
        private ConfigEntry<bool> _failClosedIfSupportUncertain;
        /// <summary>
        /// Root anchor settings: mode, offsets, sample radius and count, dry ratio, height limits
        /// and rejection flags, plus per-kind apply flags and swamp overrides.
        /// </summary>
        private ConfigEntry<bool> _enableTrunkAnchorGrounding;
        private ConfigEntry<RootAnchorMode> _rootAnchorMode;
        private ConfigEntry<float> _rootAnchorForwardOffset;
        private ConfigEntry<float> _rootAnchorSideOffset;
        private ConfigEntry<float> _rootAnchorSampleRadius;
        private ConfigEntry<bool> _rootAnchorExtraSamples;
        private ConfigEntry<int> _rootAnchorMinimumSamples;
        private ConfigEntry<float> _rootAnchorRequiredDryRatio;
        private ConfigEntry<float> _rootAnchorMaximumAboveGround;
        private ConfigEntry<float> _rootAnchorFloatTolerance;
        private ConfigEntry<bool> _rejectIfRootAnchorBelowWater;
        private ConfigEntry<bool> _rejectIfRootAnchorUnsupported;
        private ConfigEntry<bool> _rejectIfRootAnchorOverWaterChannel;
        private ConfigEntry<bool> _applyRootToMixedTreeCards;
        private ConfigEntry<bool> _applyRootToSwampTreeCards;
        private ConfigEntry<bool> _applyRootToMountainTreeCards;
        private ConfigEntry<bool> _applyRootToPlainsTreeCards;
        private ConfigEntry<bool> _applyRootToFillTreeCards;
        private ConfigEntry<float> _swampRootAnchorMinimumBaseAboveWater;
        private ConfigEntry<float> _swampRootAnchorRequiredDryRatio;
        private ConfigEntry<bool> _swampRejectRootNearOpenWater;
        private ConfigEntry<float> _swampRootWaterChannelProbeRadius;
        /// <summary>
        /// Placement counters kept as longs, for ground lock, no-float checks, tree biome checks
        /// and root anchors.
        /// </summary>
        private long _groundLockLowered;
        private long _groundLockRejectedFloat;
        private long _groundLockRejectedDistantUnsupported;
        private long _groundLockRejectedProxy;
        private long _groundLockRejectedCanopy;
        private long _groundLockRejectedTree;
        private long _noFloatPlacementsAttempted;
        private long _noFloatPlacementsAccepted;
        private long _noFloatRejectedBelowWater;
        private long _noFloatRejectedVisibleLandRatio;
        private long _noFloatRejectedCoastlineEdge;
        private long _noFloatRejectedUncertainSupport;
        private long _noFloatRejectedFinalFloating;
        private long _noFloatCardsSunkIntoGround;
        private long _postLockLiftDetectedCount;
        private long _noFloatRejectedTreeBiome;
        private long _noFloatRejectedCanopy;
        private long _noFloatRejectedProxyMass;
        private long _noFloatRejectedFillDuplicate;
        private long _treeBiomeNoFloatAttempts;
        private long _treeBiomeNoFloatValidated;
        private long _treeBiomeRejectedNoFloating;
        private long _treeBiomeRejectedValidationMissing;
        private long _treeBiomeRejectedBelowWater;
        private long _treeBiomeRejectedVisibleLandRatio;
        private long _treeBiomeRejectedAfterMeshGuard;
        private long _addAtlasCardBlockedCount;
        private long _postValidationLiftBlockedCount;
        private long _rootAnchorAttempts;
        private long _rootAnchorAccepted;
        private long _rootAnchorRejectedWater;
        private long _rootAnchorRejectedUnsupported;
        private long _rootAnchorRejectedDryRatio;
        private long _rootAnchorRejectedFloatHeight;
        private long _rootAnchorRejectedWaterChannel;
        private long _rootAnchorMissingValidationBlocked;
        private long _swampRootAccepted;
        private long _swampRootRejected;
        private long _mountainRootAccepted;
        private long _mountainRootRejected;
        private long _plainsRootAccepted;
        private long _plainsRootRejected;
        private long _mixedRootAccepted;
        private long _mixedRootRejected;
        private long _treeCardMeshGuardBlockedRootMissing;
        private long _treeCardMeshBottomCorrected;
        private long _treeCardPostRootLiftBlocked;
        /// <summary>
        /// The epoch is an int, while the ID counter is a long, so IDs have a 64-bit range.
        /// </summary>
        private int _placementValidationEpoch;
        private long _nextPlacementValidationId;
        private int _debugCardBaseLogsThisRebuild;
        private long _swampCandidates;
        private long _swampChunksFreshlyBuilt;
        private long _swampChunksRestoredFromCache;
        private long _swampChunksPoolReused;
        private long _swampCacheTransformMismatches;
        private long _swampPoolResetFailures;
        private long _swampMeshCoordinateViolations;
        private float _swampMaxCoordinateErrorMeters;
        private long _swampRejectedOceanEdge;
        private long _swampRejectedExcessiveSpan;

        /// <summary>
        /// Coverage counters. _coverageRepairTileCounter sits among them as another long.
        /// </summary>
        private long _coverageAuditJobsRetained;
        private long _coverageAuditJobsCancelled;
        private long _coverageAuditJobsUnexpectedlyRestarted;
        private long _coverageUnresolvedGapCells;
        private long _coveragePooledBufferAllocations;
        private long _coverageRepairCardsAccepted;
        private long _coverageCoastalRecoveriesAccepted;
        private long _coverageCellsIncorrectlySatisfiedByDistantCard;
        private long _coverageRepairTileCounter;
        private long _groundCardsConsidered;
        private long _groundCardsAccepted;
        private long _groundCardsRejectedFloatingOrBurial;
        private long _groundCardsRejectedFloating;
        private long _groundCardsRejectedBurial;
        private long _groundCardsRejectedOpenWater;
        private long _groundCardsRejectedUnsupportedRoot;
        /// <summary>
        /// Last strict final rejection reason, an enum value defaulting to its zero member.
        /// </summary>
        private StrictFinalRejectReason _lastStrictFinalRejectReason;
        private long _groundCardsRejectedHeightVariance;
        private long _groundCardsDuplicatesSuppressed;
        private long _plainsDuplicatesSuppressed;
        private long _plainsCardsRejectedGroundError;
        /// <summary>
        /// Worst-case error observations are kept as floats next to the long event counters.
        /// </summary>
        private float _plainsMaxFinalGroundError;
        private long _plainsStackedCardViolations;
        private float _maxBaseHeightDisagreement;
        private float _maxFinalWorldHeightmapError;
        private long _renderedGroundSourceFarMeshCount;
        private long _renderedGroundSourceProviderFallbackCount;
        private long _renderedGroundSourceNativeCount;
        private float _lastRenderedGroundY;
        private float _lastFinalVisibleRootY;
        private float _lastFinalVisibleRootError;
        private float _lastAppliedVerticalAdjustment;
        private float _maxFinalVisibleRootErrorObserved;
        private long _cardsCorrectedDownward;
        private long _cardsRejectedAfterVerticalCorrection;
        private long _slopeAwareCardsTested;
        private long _slopeAwareEdgeFloatingDetected;
        private long _slopeAwareWidthReduced;
        private long _slopeAwareSplitAccepted;
        private long _slopeAwareRejectedAfterSplit;
        private float _slopeAwareMaxFinalEdgeError;
        /// <summary>
        /// Mountain and Black Forest sums are doubles, each paired with a long sample count.
        /// Dividing a sum by its count gives a mean and needs a count above zero.
        /// </summary>
        private double _mountainHeightSampleSum;
        private double _mountainWidthSampleSum;
        private long _mountainSizeSampleCount;
        private long _mountainProportionallyReduced;
        private long _mountainSplitOnSlopes;
        private long _standardWidthCapHits;
        private long _mountainStandardWidthCapHits;
        private long _blackForestStandardWidthCapHits;
        private long _biomeWidthCapHits;
        /// <summary>
        /// Pending values for the card being sized, kept in fields rather than locals.
        /// </summary>
        private float _pendingMountainRequestedVisibleWidth;
        private bool _pendingMountainWidthCapApplied;
        private bool _pendingMountainGenericCapApplied;
        private bool _mountainCardDimensionsLogged;
        private long _blackForestCoverageFallbackAccepted;
        private long _blackForestCoverageSecondPassAccepted;
        private long _blackForestCrossedCardsEmitted;
        private long _blackForestSinglePlaneCardsDetected;
        private double _blackForestFinalWidthSum;
        private double _blackForestFinalHeightSum;
        private long _blackForestFinalCardSamples;
        private long _blackForestProportionallyReduced;
        private long _blackForestSplitOnSlopes;
        private long _blackForestRejectedTooThin;
        private long _blackForestBroadCellSelections;
        private long _blackForestStandardCellSelections;
        private long _blackForestNarrowCellSelections;
        private long _blackForestAcceptedCardTotal;
        private long _blackForestAtlasSelectionRejected;
        private long _blackForestScaleFallbacks;
        /// <summary>
        /// One-shot flags set for self-tests and logging. They start false on each plugin instance.
        /// </summary>
        private bool _blackForestCrossedPlaneSelfTestRun;
        private float _pendingBlackForestRequestedVisibleWidth;
        private bool _pendingBlackForestWidthCapApplied;
        private bool _pendingBlackForestGenericCapApplied;
        private bool _blackForestPineDimensionsLogged;
        private long _farLodLogicalCards;
        private long _farLodCrossedCardsRendered;
        private long _farLodSinglePlaneCardsRendered;
        private long _farLodTrianglesAvoided;
        private double _farLodAlphaTestedAreaAvoided;
        private long _rendererChunksSplitByCardLimit;
        private long _rendererChunksSplitByTriangleLimit;
        /// <summary>
        /// Two separate overload state values. One is named for the current state and the other for
        /// the geometry state of the build in progress, so they can differ while a build is
        /// underway.
        /// </summary>
        private ViewFacingForestOverloadState _viewFacingForestOverloadState;
        private ViewFacingForestOverloadState _currentForestBuildGeometryState;
        private long _viewFacingForestOverloadTransitions;
        private long _visibleDetailedLogicalCards;
        private long _visibleDetailedCrossedCards;
        private long _visibleDetailedSinglePlaneCards;
        private long _visibleDetailedTriangles;
        private long _visibleDetailedVertices;
        private int _visibleDetailedTreeRenderers;
        private bool _forceImmediateTreeMaterialRefresh;
        private float _treeMaterialUpdatesPerSecond;
        private long _treeMaterialRateLastPassCount;
        /// <summary>
        /// Worst coverage ring and gap, held as a ForestRing value and a float.
        /// </summary>
        private ForestRing _worstCoverageRing;
        private float _worstCoverageGap;
        private bool _swampDiagnosticColourApplied;
        private long _finalBiomeResamples;
        private long _biomeChangedAfterRetry;
        private long _swampWrongBiomeRejections;
        private long _swampCandidatesRejectedNoValidGround;
        private long _groundCardsSplitOnUnevenTerrain;
        private bool _swampDiagnosticOriginalColourCaptured;
        private long _swampAccepted;
        private long _mountainCandidates;
        private long _mountainAccepted;
        private long _plainsCandidates;
        private long _plainsAccepted;
        private long _mixedCandidates;
        private long _handoffFillBandCandidatesSeen;
        private long _handoffFillBandCandidatesForced;
        private long _handoffFillBandCandidatesFilled;
        private long _handoffFillBandGapViolations;
        private long _handoffFillBandCandidatesSkippedByChance;
        private float _handoffFillLargestObservedGap;
        private long _coastalLandRecoverySearches;
        private long _coastalLandRecoveryAccepted;
        private long _coastalFoliageOverhangPlacementsAccepted;
        private int _fullResolutionTerrainTilesBuilt;
        private bool _terrainColourRingSourceLogged;
        private bool _terrainColourPostCorrectionDarkening;
        private bool _terrainColourRadialMultiplierActive;
        private float _nextTerrainColourDiagnosticUpdate;

         /// <summary>
         /// Fraction thresholds with broad (0.55) above standard (0.35).
         /// _blackForestBroadCellSelections, _blackForestStandardCellSelections and
         /// _blackForestNarrowCellSelections are counters named for the three tiers.
         /// </summary>
         private const float BlackForestBroadCellFractionThreshold = 0.55f;
        private const float BlackForestStandardCellFractionThreshold = 0.35f;
        private bool _goldenHighProfileLogged;

        private bool _movementRetentionSelfTestRun;

        /// <summary>
        /// Static field, so it is shared by every instance of this class and is not reset when a
        /// new plugin instance is created within the same process.
        /// </summary>
        private static int _lastMotionPropsZeroed;

        // ------------------------------------------------------------------
        // Runtime state
        // ------------------------------------------------------------------
        private GameObject _root;
        /// <summary>
        /// World data source behind the IWorldDataProvider interface. It is a reference that stays
        /// null until assigned, and _nextProviderRetry holds a time value next to it.
        /// </summary>
        private IWorldDataProvider _provider;
        private bool _renderLimitsUsable;
        private bool _hazeApplied;
        /// <summary>
        /// Saved fog values alongside the target and applied densities and the clear-sky blend
        /// floats.
        /// </summary>
        private float _savedFogDensity;
        private float _targetFogDensity;
        private float _appliedFogDensity;
        private float _clearSkyCurrentBlend;
        private float _clearSkyTargetBlend;
        private bool _playerBiomeApiChecked;
        private bool _playerBiomeApiAvailable;
        private bool _cloudRenderersScanned;
        private MaterialPropertyBlock _cloudPropertyBlock;
        private bool _savedFogEnabled;
        private bool _fogColourDiagnosticApplied;
        private bool _fogColourDiagnosticOverwritten;
        private bool _nativeTerrainDiagnosticApplied;
        private TrueColourDiagnosticTarget _lastTrueColourDiagnosticTarget;
        /// <summary>
        /// Camera reference plus the far-clip value saved from it and a flag. _savedFarClip only
        /// holds meaning while _farClipApplied is true.
        /// </summary>
        private Camera _farClipCamera;
        private float _savedFarClip;
        private bool _farClipApplied;
        private float _nextProviderRetry;
        private float _nextVisibilityUpdate;
        private bool _hasBuildAnchor;
        private Vector3 _buildAnchor;
        /// <summary>
        /// Nullable fields start as null. That null is distinct from every real preset, distance or
        /// signature value, so the first comparison against a current value never matches.
        /// </summary>
        private QualityPreset? _lastAppliedQualityPreset;
        private float? _lastAppliedExtensionDistance;
        private float? _lastAppliedDensitySignature;
        private bool _pendingDensityInvalidation;
        private string _lastTrueColourTierKey;
        private float _pendingTerrainColourRebuildDebounce;
        private float _trueColourCurrentBlend;
        private float _trueColourTargetBlend;
        private bool _trueColourBlendInitialized;
        private float? _lastAppliedNativeTreelineHandoff;
        private float _pendingTreelineRebuildDebounce;
        /// <summary>
        /// Calibration runtime objects and materials. They are Unity object references that stay
        /// null until created.
        /// </summary>
        private bool _calibrationModeActive;
        private GameObject _calibrationGuideObject;
        private LineRenderer _calibrationGuideRenderer;
        private Material _calibrationGuideMaterial;
        private Material _calibrationMarkerMaterial;
        private Material _calibrationFacingMarkerMaterial;
        private Material _calibrationTestGuideMaterial;
        private int _calibrationGuidePointCount;
        private bool _calibrationToggleKeyDetectedThisFrame;
        private float _calibrationGateWarningRemaining;
        private int _calibrationValidSamples;
        private int _calibrationFailedSamples;
        private GameObject _calibrationMarkerRoot;
        private LineRenderer _calibrationFacingMarkerRenderer;
        private GameObject _calibrationTestGuideObject;
        private LineRenderer _calibrationTestGuideRenderer;

        /// <summary>
        /// Streaming state for forest generation: an epoch counter, the view origin, queue counts,
        /// and per-frame timing and cache counters.
        /// </summary>
        private int _forestGenerationEpoch;
        private Vector3 _streamingViewOrigin;
        private bool _forestPausedPreviousFrame;
        private int _forestDesiredChunkCount;
        private int _forestRetainedUnchangedCount;
        private int _forestQueuedAddCount;
        private int _forestQueuedRemoveCount;
        private int _forestChunksBuiltThisFrame;
        private int _forestMeshesUploadedThisFrame;
        private int _forestChunksRetiredThisFrame;
        private float _forestGenerationTimeThisFrameMs;
        private float _forestMeshUploadTimeThisFrameMs;
        private float _forestRetirementTimeThisFrameMs;
        private double _forestChunkBuildMsSum;
        private long _forestChunkBuildSampleCount;
        private float _forestLongestChunkBuildMs;
        private int _forestCacheHits;
        private int _forestCacheMisses;
        private int _forestCacheEvictions;
        private int _forestCancelledObsoleteJobs;
        private int _forestFailedJobsPermanent;
        private long _determinismComparisonsSkippedSignature;
        private long _determinismComparisonsSkippedPartial;
        private long _determinismWarningsSuppressed;
        private bool _deterministicSelfTestRun;

        /// <summary>
        /// Atlas barrier flags and the adaptive pressure and cooldown values.
        /// </summary>
        private bool _forestAtlasBarrierActive;
        private bool _forestAtlasBarrierEverActive;
        private float _adaptivePressure;
        private float _adaptiveStableSeconds;
        private float _adaptiveHardSpikeCooldownRemaining;
        private float _adaptiveBuildOverrunCooldownRemaining;
        private int _forestCacheActivationsThisFrame;
        private int _forestCacheActivationsDeferredThisFrame;
        private int _reinforcementJobsDeferredThisFrame;
        /// <summary>
        /// The last origin, flat velocity and a has-sample flag. The flag separates a real first
        /// sample from the default zero vector.
        /// </summary>
        private Vector3 _lastStreamingOriginForVelocity;
        private Vector3 _streamingVelocityFlat;
        private bool _hasStreamingVelocitySample;
        private int _adaptiveTerrainCadenceCounter;
        private int _terrainBuildFramesDeferredForPerformance;
        private float _lastPrimaryProgressRealtime;
        private float _lastReinforcementProgressRealtime;
        private float _lastCoverageProgressRealtime;
        private float _lastCoverageSectorProgressRealtime;
        private long _primaryStarvationProgressSteps;
        private long _reinforcementStarvationProgressSteps;
        private long _coverageStarvationProgressSteps;
        private bool _forestBootstrapActiveLastFrame;
        private long _forestCompletedTilesTotal;
        private long _forestCancelledJobsTotal;
        private long _forestDeferredUploadsTotal;
        private int _startupForestBuildFrameCounter;
        private int _startupTerrainBuildFrameCounter;
        private long _startupForestFramesDeferred;
        private long _startupTerrainFramesDeferred;
        private long _startupCoverageRepairFramesDeferred;
        private bool _expensiveStartupSelfTestSkipLogged;

        /// <summary>
        /// Per-frame and lifetime counters for resumable jobs. The longest-duration floats are in
        /// milliseconds.
        /// </summary>
        private int _forestActiveResumableJobs;
        private int _forestCandidatesProcessedThisFrame;
        private int _forestGroundingSamplesThisFrame;
        private int _forestMeshVerticesThisFrame;
        private float _forestLongestResumableStepMs;
        private long _forestCandidateCapHitCount;
        private int _forestCurrentJobCandidateIndex;
        private int _forestCurrentJobCandidateTotal;
        private long _forestTilesCompletedFullCandidateSet;
        private long _forestCompletedCandidateEvaluations;
        private int _forestPartiallyProcessedResumableTiles;
        private long _forestJobsRestartedUnexpectedly;
        private float _forestLongestCandidateBatchMs;
        private float _forestLongestMeshBatchMs;
        private float _forestLongestGroundingSliceMs;
        private float _forestLongestMeshUploadMs;
        private int _forestTerrainSamplesThisFrame;
        private int _forestFootprintChecksThisFrame;
        private int _forestSlopeChecksThisFrame;
        private int _forestMeshCardsAppendedThisFrame;
        private int _forestChunkActivationsThisFrame;
        private int _forestCompletedTileCommitsThisFrame;
        private int _forestPressureSlowFrameStreak;
        private bool _forestGenerationPressureMode;
        private float _forestGenerationPressureRecoveryRemaining;
        /// <summary>
        /// A System.Diagnostics.Stopwatch is used as a frame timer. It is a reference that stays
        /// null until constructed.
        /// </summary>
        private System.Diagnostics.Stopwatch _forestFrameBudgetStopwatch;
        private float _forestCameraAngularSpeed;

        private bool _forestTeleportPressureThisFrame;
        private bool _forestFrameTimePressure;
        private long _forestCancelledGenerationJobs;
        private long _forestPooledBufferAllocations;
        /// <summary>
        /// GC byte snapshot and allocation count for the current one-second window, with the
        /// realtime at which that window began.
        /// </summary>
        private long _forestGcBytesAtSecondStart;
        private long _forestGcAllocationsThisSecond;
        private float _forestGcSecondStartedRealtime;
        /// <summary>
        /// Density accounting: cards requested, accepted and rejected, cards blocked per named cap,
        /// and accepted card counts for each biome.
        /// </summary>
        private long _densityRequestedCards;
        private long _densityAcceptedCards;
        private long _densityRejectedCards;
        private long _baselinePrimaryCardsAccepted;
        private long _reinforcementCardsAccepted;
        private long _cardsBlockedByPerTileCap;
        private long _cardsBlockedByGlobalBudget;
        private long _cardsBlockedByCandidateCompletion;
        private long _cardsBlockedByClusterCap;
        private long _cardsBlockedByPlaneCap;
        private long _cardsBlockedByRingReservation;
        private long _cardsBlockedByReinforcementCap;
        private long _cardsBlockedByOptionalDefer;
        private long _cardsBlockedByBootstrapSafety;
        private long _cardsBlockedByMeshLimit;
        private long _blackForestDensityCardsAccepted;
        private long _meadowsDensityCardsAccepted;
        private long _swampDensityCardsAccepted;
        private long _mountainDensityCardsAccepted;
        private long _plainsDensityCardsAccepted;

        /// <summary>
        /// The explicit false and null initializers match the defaults C# already gives these
        /// fields.
        /// </summary>
        private bool _treeDensityPresetInitialized = false;
        private TreeCardDensityPreset? _lastAppliedTreeCardDensityPreset = null;
        private bool _manualTreeCardValuesPreserved = false;
        private QualityPreset _qualityPresetAtStartup;

        /// <summary>
        /// Holds a ForestBuildContinuation reference to a build in progress. The long counter below
        /// it is named for duplicate jobs.
        /// </summary>
        private ForestBuildContinuation _activeForestBuild;
        private int _forestRetainedActiveLastSync;
        private int _forestRetainedPendingLastSync;
        private int _forestRetainedCachedLastSync;
        private long _forestDuplicateJobsDetected;

        /// <summary>
        /// Shared material and texture references for terrain, forest and the four card kinds.
        /// Alongside them are a retry time, readiness log flags and atlas mip counts.
        /// </summary>
        private Material _sharedTerrainMaterial;
        private Material _forestMaterial;
        private Material _treeCardMaterial;
        private Material _canopyCardMaterial;
        private Material _mountainBiomeCardMaterial;
        private Material _swampBiomeCardMaterial;
        private Texture2D _treeAtlasTexture;
        private Texture2D _canopyAtlasTexture;
        private Texture2D _mountainBiomeAtlasTexture;
        private Texture2D _swampBiomeAtlasTexture;
        private float _nextAtlasMaterialRetry;
        private bool _forestAtlasTextureWaitLogged;
        private bool _forestAtlasMaterialsReadyLogged;
        private bool _treeCardCutoutMaterialValid;
        private bool _treeCardCutoutMaterialValidLogged;
        private int _treeAtlasMipCount;
        private int _canopyAtlasMipCount;
        private int _mountainAtlasMipCount;
        private int _swampAtlasMipCount;
        /// <summary>
        /// Area sums are doubles, paired with a long count of tightened-plane samples.
        /// </summary>
        private double _atlasOriginalQuadAreaSum;
        private double _atlasTightenedQuadAreaSum;
        private long _atlasTightenedPlaneSamples;
        /// <summary>
        /// Post-mesh validation counters and worst-error floats, both for the current tile and for
        /// the epoch.
        /// </summary>
        private long _postMeshValidationAttempts;
        private long _postMeshValidatedMeshes;
        private long _postMeshTrueViolations;
        private float _postMeshWorstVisibleRootError;

        private int _currentTilePostMeshViolationCount;
        private float _currentTilePostMeshWorstError;
        private long _postMeshRootFloatCorrections;
        private double _postMeshRootFloatCorrectionMetres;
        private bool _postMeshValidatorInitializedLogged;
        private bool _postMeshEpochCompletionLogged;
        private long _postMeshEpochUnresolvedViolations;
        private long _postMeshEpochMeshesChecked;

        /// <summary>
        /// Unity IMGUI styles. They are references that stay null until built.
        /// </summary>
        private GUIStyle _overlayStyle;
        private GUIStyle _calibrationBannerStyle;

        /// <summary>
        /// Last-built and nearest-tile figures kept for reporting, alongside handoff quad counts
        /// and terrain and forest request and queue counts.
        /// </summary>
        private int _lastBuiltForestClusters;
        private int _lastBuiltTreeCards;
        private int _lastBuiltCanopyCards;
        private float _nearestForestDensity;
        private Vector3 _nearestForestTileCenter;
        private float _nearestForestTileDistance;
        private int _forestChunkCount;
        private int _forestNearCulledChunkCount;
        private float _nearestEnabledForestChunkEdge;
        private bool _forestHandoffOk;
        private int _visibleCardQuadsHandoffTo100;
        private int _visibleCardQuadsHandoff100To350;
        private int _lastTerrainBudget;
        private int _lastForestBudget;
        private int _lastTerrainTileRequests;
        private int _lastTerrainTileQueued;
        private int _lastForestTileRequests;
        private int _lastForestTileQueued;
        private Vector2 _lastMapUv;
        private float _lastAnchorForestDensity;
        private Vector3 _nearestTerrainTileCenter;
        private Vector3 _farthestTerrainTileCenter;

        /// <summary>
        /// Remaining and reported plane counts, with per-update additions and removals and drift
        /// and correction counters.
        /// </summary>
        private int _remainingTreeCardPlaneBudget;
        private int _remainingCanopyPlaneBudget;
        private int _activeTreePlanesReported;
        private int _activeCanopyPlanesReported;
        private int _forestPlanesAddedThisUpdate;
        private int _forestPlanesRemovedThisUpdate;
        private int _maxBudgetAccountingDriftObserved;
        private int _budgetReconciliationCorrections;
        /// <summary>
        /// Array cache of RingPlaneCounts values, plus the ring and starvation state of the latest
        /// build.
        /// </summary>
        private RingPlaneCounts[] _ringPlaneCountsCache;
        private ForestRing _lastBuiltTileRing;
        private ForestRing _currentBudgetStarvationRing;
        private bool _currentBudgetStarvationDetected;
        private bool _buildingPrimaryCoverageJob;
        private bool _buildingReinforcementJob;
        private bool _presetContractValid;

        /// <summary>
        /// Mesh validation and ground-gate rejection counters, kept as longs.
        /// </summary>
        private long _forestMeshesValidated;
        private long _forestMeshesRejectedInvalid;
        private long _atlasMeshZeroLengthNormals;
        private long _groundGateRejectedCards;
        private long _groundGateRejectedWater;
        private long _groundGateRejectedUnsupported;
        private long _groundGateRejectedHeightMismatch;
        private long _groundGateRejectedProxy;
    }
}
