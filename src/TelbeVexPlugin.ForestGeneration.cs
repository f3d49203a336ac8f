/*
 * Builds the forest geometry for one continuity tile as a coroutine that can be paused. It walks a
 * jittered grid of candidate points across the tile and filters each one by distance window,
 * retention draw, density, slope and biome. Survivors become subclusters, which place tree cards,
 * proxy masses and canopy cards into per-chunk vertex buffers. After the grid is done, each
 * chunk's buffers are converted to chunk-local coordinates and uploaded as meshes under a
 * per-frame upload allowance. Plugin fields shared with the rest of the class carry per-frame work
 * counters, trace distances and diagnostics. Progress and the final result are written to the
 * continuation object.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using BepInEx;
using UnityEngine;

namespace TelbeVex
{
    public sealed partial class TelbeVexPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// The enumerator yields the current candidate index each time a per-step budget is used
        /// up, and again while meshes are assembled. The caller drives it with MoveNext until it
        /// returns false, then reads continuation.Result, which is null when no chunk received any
        /// triangles. Only GeometryOverloadState is read from the continuation. CandidateIndex,
        /// CandidateTotal and ChunkContext are written, and the candidate loop always starts again
        /// from slot zero.
        /// </summary>
        private IEnumerator<int> BuildForestTileResumable(int tileX, int tileZ, ForestBuildContinuation continuation)
        {
            // These are per-tile diagnostics. They are reset here so that the post-mesh grounding
            // figures reported for this tile at the end start from zero violations and no worst
            // detail.
            _currentForestBuildGeometryState = continuation.GeometryOverloadState;
            _currentTilePostMeshViolationCount = 0;
            _currentTilePostMeshWorstError = 0f;
            _currentTilePostMeshWorstDetail = "none";
            MaybeRollHandoffTraceWindow();
            int clusterCount = 0;
            int treeCardCount = 0;
            int canopyCardCount = 0;
            // Holds one record per accepted foreground tree card. It is copied into the result
            // array only when at least one chunk produced a mesh.
            List<int> stableCardRecords = new List<int>(256);
            // This is the highest forestDensity among candidates that pass the root gate. It is
            // recorded whether or not any card is placed for them.
            float nearestDensity = 0f;
            float continuityTileSize = ContinuityTileSize();
            float cellSize = ClusterCellSize();
            float candidateSpacing = HandoffFillCandidateSpacing();
            int clusterCap = MaximumClustersPerTile();
            // The tile's tree-plane cap is the smaller of the per-tile maximum and the remaining
            // global budget, with a negative budget treated as zero. For example, a per-tile
            // maximum of 400 and a remaining budget of -20 give a cap of 0, so no tree cards are
            // emitted. This method never decrements the global budget itself.
            int treeCardCap = Mathf.Min(MaxTreeCardPlanesPerTile(), Mathf.Max(0, _remainingTreeCardPlaneBudget));
            int canopyCardCap = Mathf.Min(MaxCanopyPlanesPerTile(), Mathf.Max(0, _remainingCanopyPlaneBudget));
            // Sets the number of candidate steps per axis, rounding up so the grid spans the whole
            // tile. For example, a tile of 256 with spacing 24 gives ceil(10.67) = 11 steps, which
            // is 121 grid slots.
            int steps = Mathf.CeilToInt(continuityTileSize / candidateSpacing);
            float tileMinX = tileX * continuityTileSize;
            float tileMinZ = tileZ * continuityTileSize;
            // The tile seed mixes the tile coordinates with the provider's stable seed. Every
            // per-slot hash below is derived from it, so rebuilding the same tile with the same
            // seed repeats the same jitter and the same random draws.
            int tileSeed = Hash(tileX, tileZ, _provider.StableSeed ^ 37199);
            // Chunk buffers are created on demand by GetForestChunkBuffers during placement. Every
            // entry is later turned into meshes or returned to the pool in the assembly loop.
            Dictionary<ValueTuple<int, int, int, int>, ForestChunkBuffers> chunkBuffers = new Dictionary<ValueTuple<int, int, int, int>, ForestChunkBuffers>();
            float boundaryChunkSize = BoundaryTreelineChunkSize();
            // The outer edge of the boundary band lies at least 128 units past the native treeline
            // handoff, or further if the fill band is wider. For example, a handoff of 600 and a
            // band width of 80 give 728.
            float boundaryBandOuter = NativeTreelineHandoff() + Mathf.Max(128f, HandoffFillBandWidth());
            // The chunk context is attached to the continuation before any GetForestChunkBuffers
            // call, because each of those calls receives the continuation by ref.
            continuation.ChunkContext = new ForestChunkBuildContext { chunkBuffers = chunkBuffers, boundaryChunkSize = boundaryChunkSize, boundaryBandOuter = boundaryBandOuter, continuation = continuation };
            float continuityStart = ContinuityStart();
            // The handoff fill band is the ring from continuityStart to fillBandEnd. For example,
            // a start of 500 and a width of 80 give the band 500 to 580. Candidates inside it get
            // extra chances to survive filtering.
            float fillBandEnd = continuityStart + HandoffFillBandWidth();
            float tileCenterX = tileMinX + continuityTileSize * 0.5f;
            float tileCenterZ = tileMinZ + continuityTileSize * 0.5f;
            // The ring is taken from the tile centre, not from each candidate. It decides whether
            // this tile's ring coverage counts as complete, and that flag gates extra planes,
            // proxy masses and canopy cards for every candidate in the tile.
            ForestRing tileRing = RingForDistance(
                FlatDistance(tileCenterX, tileCenterZ, _buildAnchor.x, _buildAnchor.z));
            // A reinforcement job treats the ring's primary coverage as
            // complete; the primary build consults the coverage ledger.
            bool primaryRingCoverageAlreadyComplete =
                _buildingReinforcementJob || RingPrimaryCoverageComplete(tileRing);
            // In a primary coverage job, the tree-plane limit is also capped by the ring's primary
            // target. Other jobs use the full tile cap.
            int primaryTreePlaneLimit = _buildingPrimaryCoverageJob
                ? Mathf.Min(
                    treeCardCap,
                    PrimaryTreePlaneTargetForRing(tileRing))
                : treeCardCap;
            // If the grid has more slots than the per-build maximum allows, only
            // tileCandidateTotal of them are visited, spread evenly over the grid. Max(1, ...)
            // keeps the slot count non-zero for the division below.
            int maximumTileCandidates = EffectiveMaximumCandidateCellsPerTileBuild();
            int totalCandidateSlots = Mathf.Max(1, steps * steps);
            int tileCandidateTotal = Mathf.Min(totalCandidateSlots, maximumTileCandidates);
            // This is the number of visited slots allowed between two yields, independent of the
            // card, sampling and time limits.
            int effectiveEvaluationBudget =
                CandidateEvaluationsPerResumableStep();
            int cpuIterations = 0;
            int cardsAtLastYield = 0;
            // Snapshots of the shared per-frame counters. The per-step limits compare the growth
            // since these snapshots, not the absolute counts, and the snapshots are taken again
            // after every resume.
            int terrainRead = _forestTerrainSamplesThisFrame;
            int footprintRead = _forestFootprintChecksThisFrame;
            int slopeRead = _forestSlopeChecksThisFrame;
            // Measures only the time spent working since the last resume. It is reset before each
            // yield and restarted after it.
            Stopwatch localCpu = Stopwatch.StartNew();

            // The candidate total is published before the loop starts, so a caller sees the
            // denominator from the first yield onward.
            continuation.CandidateTotal = tileCandidateTotal;
            int candidateIndex = 0;
            for (int yStep = 0; yStep < steps; yStep++)
            {
                // Clearing the last accepted handoff position at the start of each row makes the
                // gap test below treat the first band candidate of a row as having exceeded the
                // maximum gap.
                _handoffFillLastRowAcceptedX = float.NaN;
                _handoffFillLastRowZ = float.NaN;
                for (int xStep = 0; xStep < steps; xStep++)
                {
                    // Thinning keeps a slot only when floor((i+1)*T/S) is greater than
                    // floor(i*T/S). With S = 121 and T = 60, slots 0 and 1 give 0 and 0 and are
                    // skipped, while slot 2 gives 0 and 1 and is kept. Exactly T slots survive,
                    // spread evenly. The long casts keep the products from overflowing int.
                    // Skipped slots advance neither candidateIndex nor the budgets.
                    int linearSlot = yStep * steps + xStep;
                    if (tileCandidateTotal < totalCandidateSlots)
                    {
                        long lowerBound =
                            (long)linearSlot * tileCandidateTotal / totalCandidateSlots;
                        long upperBound =
                            (long)(linearSlot + 1) * tileCandidateTotal / totalCandidateSlots;
                        if (upperBound == lowerBound)
                            continue;
                    }

                    // The per-step limits are read again for every slot, so a configuration change
                    // takes effect on the next slot. An unset setting falls back to its default,
                    // and a set value is clamped. For example, the card limit defaults to 48 and
                    // is clamped to the range 8 to 256.
                    int cardsAppendedPerResume = _cardsAppendedToMeshPerResumableStep == null
                        ? 48
                        : Mathf.Clamp(
                            _cardsAppendedToMeshPerResumableStep.Value,
                            8,
                            256);
                    // In generation pressure mode, the card limit per step is further capped by
                    // the coverage sector count.
                    int appendedLimit = _forestGenerationPressureMode
                        ? Mathf.Min(ForestCoverageSectorCount, cardsAppendedPerResume)
                        : cardsAppendedPerResume;
                    int terrainLimit = _terrainGroundSamplesPerResumableStep == null
                        ? 24
                        : Mathf.Clamp(_terrainGroundSamplesPerResumableStep.Value, 4, 128);
                    int footprintLimit = _footprintValidationsPerResumableStep == null
                        ? 12
                        : Mathf.Clamp(_footprintValidationsPerResumableStep.Value, 2, 64);
                    int slopeLimit = _slopeValidationsPerResumableStep == null
                        ? 16
                        : Mathf.Clamp(_slopeValidationsPerResumableStep.Value, 2, 64);
                    // The card limit counts only the cards appended since the last yield.
                    // cardsAtLastYield holds the total at that yield.
                    bool cardLimitReached =
                        treeCardCount + canopyCardCount - cardsAtLastYield >= appendedLimit;
                    // The terrain, footprint and slope limits count increments to the shared
                    // per-frame counters since the last snapshot. These include increments made by
                    // calls in this method for samples that were later rejected.
                    bool terrainLimitReached =
                        _forestTerrainSamplesThisFrame - terrainRead >= terrainLimit;
                    bool footprintLimitReached =
                        _forestFootprintChecksThisFrame - footprintRead >= footprintLimit;
                    bool slopeLimitReached =
                        _forestSlopeChecksThisFrame - slopeRead >= slopeLimit;
                    // The time limit uses the plugin's current CPU budget in milliseconds against
                    // the time since the last resume.
                    bool elapsedLimitReached =
                        localCpu.Elapsed.TotalMilliseconds >= _forestCurrentCpuBudgetMs;
                    // The budget check runs before a slot is evaluated, so a slot is never split
                    // across a yield. When a limit is hit, the slot that detected it is evaluated
                    // after the resume. At the first slot cpuIterations is 0, so only the time
                    // limit, or an evaluation budget of zero or less, can cause an immediate
                    // yield.
                    if (cpuIterations >= effectiveEvaluationBudget ||
                        cardLimitReached ||
                        terrainLimitReached ||
                        footprintLimitReached ||
                        slopeLimitReached ||
                        elapsedLimitReached)
                    {
                        // Before pausing, progress is published and the work done since the last
                        // yield is added to the per-frame totals. The same iteration count is
                        // added to both the candidates-processed total and the grounding-samples
                        // total.
                        continuation.CandidateIndex = candidateIndex;
                        _forestCurrentJobCandidateIndex = candidateIndex;
                        _forestCurrentJobCandidateTotal = tileCandidateTotal;
                        _forestCandidatesProcessedThisFrame += cpuIterations;
                        _forestGroundingSamplesThisFrame += cpuIterations;
                        _forestMeshCardsAppendedThisFrame +=
                            Mathf.Max(0, treeCardCount + canopyCardCount - cardsAtLastYield);
                        cpuIterations = 0;
                        cardsAtLastYield = treeCardCount + canopyCardCount;
                        // The longest grounding slice is updated only when one of the sampling
                        // limits caused the pause. Time-only or card-only pauses do not update it.
                        if (terrainLimitReached || footprintLimitReached || slopeLimitReached)
                        {
                            _forestLongestGroundingSliceMs = Mathf.Max(
                                _forestLongestGroundingSliceMs,
                                (float)localCpu.Elapsed.TotalMilliseconds);
                        }
                        // Reset stops the stopwatch and zeroes it, and Start runs again only after
                        // MoveNext resumes. Time spent suspended is therefore never charged to the
                        // next step.
                        localCpu.Reset();
                        yield return candidateIndex;
                        localCpu.Start();
                        // The counters are read again after resuming so the limits measure only
                        // the work of the coming step, whatever happened to the shared counters
                        // while suspended.
                        terrainRead = _forestTerrainSamplesThisFrame;
                        footprintRead = _forestFootprintChecksThisFrame;
                        slopeRead = _forestSlopeChecksThisFrame;
                    }
                    // candidateIndex counts every kept slot from here on, including slots that are
                    // later rejected. After the loop it equals tileCandidateTotal.
                    candidateIndex++;
                    cpuIterations++;
                    continuation.CandidateIndex = candidateIndex;

                    // cellHash is the per-slot random source. XOR with different constants gives
                    // separate draws for jitter, retention, handoff forcing, coverage and the root
                    // gate.
                    int cellHash = HashCombine(tileSeed, xStep, yStep);
                    // Each candidate sits at its cell centre plus a jitter of (h - 0.5) * 0.1 *
                    // spacing per axis. For hash values h between 0 and 1 that stays within ±5% of
                    // the spacing, which is ±1.2 units for a spacing of 24.
                    float candidateX = tileMinX + (xStep + 0.5f) * candidateSpacing +
                                       (Hash01(cellHash ^ 1021) - 0.5f) * candidateSpacing * 0.10f;
                    float candidateZ = tileMinZ + (yStep + 0.5f) * candidateSpacing +
                                       (Hash01(cellHash ^ 2593) - 0.5f) * candidateSpacing * 0.10f;

                    // Once the cluster cap is reached, the remaining slots are still consumed, so
                    // candidateIndex keeps advancing. Each of them is counted as blocked by both
                    // the per-tile cap and the cluster cap.
                    if (clusterCount >= clusterCap)
                    {
                        _cardsBlockedByPerTileCap++;
                        _cardsBlockedByClusterCap++;
                        continue;
                    }

                    float dist = FlatDistance(
                        candidateX,
                        candidateZ,
                        _buildAnchor.x,
                        _buildAnchor.z);
                    // Candidates outside the annulus from ContinuityStart to ContinuityEnd around
                    // the build anchor, or outside the world, are dropped before any terrain
                    // sample is taken.
                    if (dist > ContinuityEnd() || dist < ContinuityStart() || !InsideWorld(candidateX, candidateZ)) continue;

                    bool handoffFillBandCandidate = dist >= continuityStart && dist <= fillBandEnd;
                    ForestRing candidateRing = RingForDistance(dist);
                    // Retention is the ratio of candidate cell area to cluster cell area, clamped
                    // to at most 1. For example, spacing 24 and cell size 48 give 576 / 2304 =
                    // 0.25, so about a quarter of non-band slots continue. Small keeps the divisor
                    // above zero.
                    float activeCellFraction = Mathf.Clamp01(
                        candidateSpacing * candidateSpacing / Mathf.Max(Small, cellSize * cellSize));
                    // Primary coverage jobs may raise retention to the ring's grid-retention value
                    // so the ring gets denser coverage. They never lower it.
                    if (_buildingPrimaryCoverageJob && ContinuousForestCoverageEnabled())
                    {
                        activeCellFraction = Mathf.Max(
                            activeCellFraction,
                            ContinuousCoverageGridRetention(candidateRing));
                    }
                    // Candidates in the handoff fill band skip the retention draw entirely.
                    if (!handoffFillBandCandidate && Hash01(cellHash ^ 18437) > activeCellFraction) continue;

                    // The terrain counter is increased before sampling, so failed or invalid
                    // samples also count toward the terrain limit.
                    _forestTerrainSamplesThisFrame++;
                    WorldSurfaceSample sample;
                    if (!_provider.TrySample(candidateX, candidateZ, out sample) || !sample.Valid) continue;
                    CountBiomeCandidate(sample.Biome);

                    // Density is the sampled forest density times the global multiplier, raised to
                    // the biome's floor and clamped to the range 0 to 1.
                    float combined = Mathf.Clamp01(sample.ForestDensity * ForestDensityMultiplier());
                    combined = Mathf.Clamp01(Mathf.Max(combined,
                        BiomeCandidateDensityFloor(sample.Biome)));
                    bool swampCandidate = IsSwampBiome(sample.Biome);
                    // A candidate below the density threshold is kept only if it lies in the
                    // handoff band, fill is enabled and, when the setting requires it, its surface
                    // is supported.
                    if (combined < ForestDensityThreshold())
                    {
                        // Below-threshold cells survive only as handoff fill.
                        bool handoffFillKeeps =
                            handoffFillBandCandidate &&
                            HandoffFillEnabled() &&
                            (!_handoffFillRequiresValidForestLand.Value ||
                             CandidateSurfaceSupported(sample));
                        if (!handoffFillKeeps)
                        {
                            if (swampCandidate)
                                _swampRejectedThreshold++;
                            continue;
                        }
                        // Kept below-threshold candidates are lifted just above the threshold so
                        // they pass as forest. Later biome and slope multipliers can still lower
                        // forestDensity.
                        combined = Mathf.Max(combined, ForestDensityThreshold() + 0.001f);
                    }

                    // The slope counter increases for every candidate that reaches the slope test.
                    _forestSlopeChecksThisFrame++;
                    // A candidate on or above the biome's maximum slope is rejected. In a primary
                    // coverage job the rejection is charged to the ring only when no primary
                    // coverage card lies within the ring's maximum gap, so it counts only where it
                    // leaves a hole. The nearest distance output is not used.
                    if (sample.SlopeDegrees >= BiomeMaxSlope(sample.Biome))
                    {
                        if (swampCandidate)
                            _swampRejectedSlope++;
                        float nearestCoverageDistance;
                        if (_buildingPrimaryCoverageJob &&
                            ContinuousForestCoverageEnabled() &&
                            ContinuousCoverageTargetForBiome(sample.Biome) > 0f &&
                            !HasPrimaryCoverageCardWithin(
                                candidateX,
                                candidateZ,
                                sample.Biome,
                                RingMaximumCoverageGap(candidateRing),
                                out nearestCoverageDistance))
                        {
                            _ringCoverageSlopeRejections[(int)candidateRing]++;
                        }
                        continue;
                    }

                    if (swampCandidate)
                        _swampPassedDensity++;
                    if (dist < _traceNearestRawCandidateDistance)
                        _traceNearestRawCandidateDistance = dist;

                    // slopeFactor is 1 at or below the soft threshold and falls to 0 at the hard
                    // threshold. For example, a soft threshold of 20, a hard threshold of 35 and a
                    // slope of 27.5 give 0.5. InverseLerp clamps, so the factor stays between 0
                    // and 1.
                    float slopeFactor = 1f - Mathf.InverseLerp(
                        _slopeRejectionThreshold.Value,
                        _hardSlopeRejectionThreshold.Value,
                        sample.SlopeDegrees);
                    // forestDensity scales the adjusted density by the biome multiplier and
                    // slopeFactor, and never drops below the biome floor.
                    float forestDensity = Mathf.Clamp01(Mathf.Max(
                        combined * BiomeForestMultiplier(sample.Biome) * slopeFactor,
                        BiomeCandidateDensityFloor(sample.Biome)));
                    // Ramp density down towards the outer boundary instead of
                    // a fixed cut-off.
                    float outerBoundaryFalloff = 1f - Smooth01(Mathf.InverseLerp(
                        ContinuityEnd() - 250f,
                        ContinuityEnd(),
                        dist));
                    // boundaryRoot is the density excess over the threshold, normalised by the
                    // remaining range and scaled by 1.65, then multiplied by the outer falloff
                    // with a floor of 0.15. For example, threshold 0.3, density 0.65 and full
                    // falloff give 0.35 / 0.7 * 1.65 = 0.825. At the outer edge the factor 0.15
                    // reduces that to about 0.124. The divisor is floored by
                    // TreeCardMeshBottomSink.
                    float boundaryRoot = Mathf.Clamp01(
                        (forestDensity - ForestDensityThreshold()) /
                        Mathf.Max(TreeCardMeshBottomSink, 1f - ForestDensityThreshold()) *
                        1.65f * Mathf.Max(0.15f, outerBoundaryFalloff));
                    // This starts as the band flag of the jittered point. Each subcluster later
                    // recomputes it from its own final position.
                    bool boundaryBandCandidate = handoffFillBandCandidate;
                    bool handoffFillForced = false;
                    if (boundaryBandCandidate)
                    {
                        _handoffFillBandCandidatesSeen++;
                        float handoffFillTarget = HandoffFillCoverageTargetForBiome(sample.Biome);
                        // The gap counts as exceeded when the biome enforces a maximum gap and
                        // either no band card has been accepted in this row yet or the last
                        // accepted one is at least max(spacing, maxGap - 0.25 * spacing) away. For
                        // example, spacing 24 and maximum gap 60 give a threshold of 54.
                        bool handoffGapExceeded =
                            HandoffFillEnforcesMaxGapForBiome(sample.Biome) &&
                            (float.IsNaN(_handoffFillLastRowAcceptedX) ||
                             FlatDistance(
                                 candidateX,
                                 candidateZ,
                                 _handoffFillLastRowAcceptedX,
                                 _handoffFillLastRowZ) >=
                             Mathf.Max(
                                 candidateSpacing,
                                 HandoffFillMaximumGap() - candidateSpacing * 0.25f));
                        // A band candidate is forced through the root gate when its biome has a
                        // positive fill target and either the gap is exceeded or its draw falls
                        // below that target.
                        if (handoffFillTarget > 0f &&
                            (handoffGapExceeded || Hash01(cellHash ^ 55311) < handoffFillTarget))
                        {
                            handoffFillForced = true;
                            _handoffFillBandCandidatesForced++;
                        }
                    }
                    // In primary coverage jobs, a per-biome draw can mark the candidate as a
                    // continuous coverage candidate. This also lets it bypass the root gate and
                    // enables the coverage fallback statistics.
                    bool continuousCoverageCandidate = false;
                    bool blackForestCandidate = (sample.Biome & Heightmap.Biome.BlackForest) != 0;
                    if (_buildingPrimaryCoverageJob && ContinuousForestCoverageEnabled())
                    {
                        float coverageTarget =
                            ContinuousCoverageTargetForBiome(sample.Biome);

                        if (coverageTarget > 0f)
                        {
                            continuousCoverageCandidate =
                                Hash01(cellHash ^ 92861) < coverageTarget;
                        }
                    }

                    // The root gate lets a candidate through if it was forced, is a coverage
                    // candidate, or its draw does not exceed boundaryRoot. Band candidates that
                    // fail are recorded as gap candidates at their jittered position.
                    if (!handoffFillForced &&
                        !continuousCoverageCandidate &&
                        Hash01(cellHash ^ 8111) > boundaryRoot)
                    {
                        if (boundaryBandCandidate)
                            RecordHandoffFillGapCandidate(
                                sample.Biome, candidateX, candidateZ);
                        continue;
                    }

                    nearestDensity = Mathf.Max(nearestDensity, forestDensity);
                    bool fillBandWasFilled = false;

                    // Density sets the base subcluster count: above the maximum ratio constant
                    // gives 3, above the minimum ratio gives 2, otherwise 1.
                    int treeClusters;
                    if (forestDensity > GoldenBlackForestSupportMaximumRatio)
                    {
                        treeClusters = 3;
                    }
                    else if (forestDensity > GoldenBlackForestSupportMinimumRatio)
                    {
                        treeClusters = 2;
                    }
                    else
                    {
                        treeClusters = 1;
                    }

                    // In primary coverage jobs within the handoff and near rings, Black Forest and
                    // Meadows raise the subcluster count to a configured minimum. The defaults are
                    // 3 and 2, clamped to 1–6 and 1–5. Black Forest is checked first, so it wins
                    // when both biome flags are set.
                    if (_buildingPrimaryCoverageJob)
                    {
                        if (candidateRing == ForestRing.Handoff || candidateRing == ForestRing.Near)
                        {
                            if ((sample.Biome & Heightmap.Biome.BlackForest) != 0)
                            {
                                int minimumNearSubclusters = _blackForestNearMinimumSubclusters == null
                                    ? 3
                                    : Mathf.Clamp(_blackForestNearMinimumSubclusters.Value, 1, 6);
                                treeClusters = Mathf.Max(treeClusters, minimumNearSubclusters);
                            }
                            else if ((sample.Biome & Heightmap.Biome.Meadows) != 0)
                            {
                                int minimumNearSubclusters = _meadowsNearMinimumSubclusters == null
                                    ? 2
                                    : Mathf.Clamp(_meadowsNearMinimumSubclusters.Value, 1, 5);
                                treeClusters = Mathf.Max(treeClusters, minimumNearSubclusters);
                            }
                        }
                    }

                    float tileDensityComposite = 0f;
                    // Reinforcement jobs scale the subcluster count by global density times biome
                    // density, and the count never drops below the base. For example, 2 clusters,
                    // a scale of 1.65 and a biome density of 1.2 give a composite of 1.98 and
                    // ceil(3.96) = 4 clusters.
                    if (_buildingReinforcementJob)
                    {
                        float globalScale = _globalDistributedTreeDensity == null
                            ? 1.65f
                            : _globalDistributedTreeDensity.Value;
                        tileDensityComposite = Mathf.Max(
                            0f,
                            globalScale * DistributedDensityForBiome(sample.Biome));
                        int requestedClusters = Mathf.Max(
                            treeClusters,
                            Mathf.CeilToInt(treeClusters * tileDensityComposite));
                        _densityRequestedCards += requestedClusters;
                        treeClusters = requestedClusters;
                    }

                    // The loop also stops when the tile's cluster cap is reached. clusterCount
                    // grows only for subclusters that pass grounding, the distance window, the
                    // swamp biome check and the exclusion test, whether or not any card is emitted
                    // for them.
                    for (int subcluster = 0; subcluster < treeClusters && clusterCount < clusterCap; subcluster++)
                    {
                        // Subcluster 0 sits on the candidate point. The others are placed on a
                        // disc of radius 0.32 * cellSize, and the square root of the draw spreads
                        // them evenly over the disc's area rather than bunching them at the
                        // centre. A cell size of 48 gives a radius of up to 15.36.
                        int subclusterHash = HashCombine(cellHash, subcluster, 9127);
                        float offsetRadius = subcluster == 0
                            ? 0f
                            : Mathf.Sqrt(Hash01(subclusterHash ^ 4931)) * cellSize * 0.32f;
                        float offsetAngle = Hash01(subclusterHash ^ 7723) * Mathf.PI * 2f;
                        float clusterX = candidateX + Mathf.Cos(offsetAngle) * offsetRadius;
                        float clusterZ = candidateZ + Mathf.Sin(offsetAngle) * offsetRadius;

                        WorldSurfaceSample clusterSample = default(WorldSurfaceSample);
                        bool sampledCore = false;
                        bool swampCore = IsSwampBiome(sample.Biome);
                        float originalClusterX = clusterX;
                        float originalClusterZ = clusterZ;
                        // Up to four grounding attempts are made. Attempt 0 uses the subcluster
                        // point, and later attempts jitter it by up to ±0.4 * cellSize per axis.
                        // An attempt is accepted only on a valid, supported surface below the
                        // biome's maximum slope. Swamp retries must also stay within the
                        // configured inland distance of the original point.
                        for (int attempt = 0; attempt < 4 && !sampledCore; attempt++)
                        {
                            float x = attempt == 0
                                ? clusterX
                                : clusterX + (Hash01(subclusterHash ^ (911 + attempt * 53)) - 0.5f) * cellSize * 0.8f;
                            float z = attempt == 0
                                ? clusterZ
                                : clusterZ + (Hash01(subclusterHash ^ (377 + attempt * 97)) - 0.5f) * cellSize * 0.8f;
                            if (!InsideWorld(x, z)) continue;
                            // Swamp retries must stay close to the original core.
                            if (attempt > 0 && swampCore)
                            {
                                float retryOffset = FlatDistance(x, z, originalClusterX, originalClusterZ);
                                if (retryOffset > _maxSwampInlandRetryDistance.Value)
                                    continue;
                            }
                            if (!_provider.TrySample(x, z, out clusterSample) ||
                                !clusterSample.Valid ||
                                !CandidateSurfaceSupported(clusterSample) ||
                                clusterSample.SlopeDegrees >= BiomeMaxSlope(clusterSample.Biome)) continue;
                            if (attempt > 0 && clusterSample.Biome != sample.Biome)
                                _biomeChangedAfterRetry++;
                            _finalBiomeResamples++;
                            clusterX = x;
                            clusterZ = z;
                            sampledCore = true;
                            if (attempt > 0)
                                _treeSampleRetriesUsed++;
                        }
                        // When no attempt finds ground, the swamp no-ground counter increases only
                        // if the reject setting is on. The trace distance records the candidate's
                        // distance, not the subcluster's.
                        if (!sampledCore)
                        {
                            _swampCandidatesRejectedNoValidGround +=
                                swampCore && _rejectSwampCardIfNoValidGround.Value ? 1 : 0;
                            if (dist < _traceNearestGroundingRejectedDistance)
                                _traceNearestGroundingRejectedDistance = dist;
                            continue;
                        }
                        // The distance is recomputed from the grounded position, so jitter and
                        // retries can move a subcluster into or out of the band or the continuity
                        // window.
                        float finalDistance = FlatDistance(clusterX, clusterZ, _buildAnchor.x, _buildAnchor.z);
                        boundaryBandCandidate = finalDistance >= continuityStart && finalDistance <= fillBandEnd;
                        if (finalDistance < ContinuityStart() || finalDistance > ContinuityEnd()) continue;
                        // When the setting requires it, a swamp subcluster whose grounded position
                        // left the swamp is rejected.
                        if (swampCore &&
                            _requireFinalSwampPositionRemainsSwamp.Value &&
                            !IsSwampBiome(clusterSample.Biome))
                        {
                            _swampWrongBiomeRejections++;
                            if (finalDistance < _traceNearestBiomeRejectedDistance)
                                _traceNearestBiomeRejectedDistance = finalDistance;
                            continue;
                        }

                        float cardHeight, cardWidth;
                        int cardAtlasIndex;
                        ComputeCandidateCardSize(forestDensity, clusterSample.Biome, subclusterHash, finalDistance, out cardHeight, out cardWidth, out cardAtlasIndex);

                        // A handoff-band card that leaves a gap at the inner
                        // edge is pulled outward onto the continuity start.
                        float innerEdgeGap = finalDistance - cardWidth * 0.5f - ContinuityStart();
                        // The snap applies only to band cards within the maximum gap of the
                        // continuity start. It places the card centre at start + half width + 0.02
                        // along the anchor-to-card direction. For example, start 500, width 10 and
                        // distance 512 give an inner gap of 7, and the card moves to 505.02 so its
                        // inner edge sits just past the start.
                        if (boundaryBandCandidate &&
                            innerEdgeGap > 0.05f &&
                            finalDistance <= ContinuityStart() + HandoffFillMaximumGap())
                        {
                            Vector2 outward = new Vector2(
                                clusterX - _buildAnchor.x,
                                clusterZ - _buildAnchor.z);
                            // The length check avoids normalising a zero vector when the
                            // subcluster lies on the anchor itself.
                            if (outward.sqrMagnitude > Small)
                            {
                                outward.Normalize();
                                float snappedDistance = ContinuityStart() + cardWidth * 0.5f + 0.02f;
                                float snappedX = _buildAnchor.x + outward.x * snappedDistance;
                                float snappedZ = _buildAnchor.z + outward.y * snappedDistance;
                                WorldSurfaceSample snappedSample;
                                // The snapped point must pass the same surface, slope and swamp
                                // rules as the grounding retries. If it fails, the card keeps its
                                // original position. On success only the width is clamped again
                                // for the new biome; the height and atlas index stay as they were.
                                if (_provider.TrySample(snappedX, snappedZ, out snappedSample) &&
                                    snappedSample.Valid &&
                                    CandidateSurfaceSupported(snappedSample) &&
                                    snappedSample.SlopeDegrees < BiomeMaxSlope(snappedSample.Biome) &&
                                    (!swampCore ||
                                     !_requireFinalSwampPositionRemainsSwamp.Value ||
                                     IsSwampBiome(snappedSample.Biome)) &&
                                    (!swampCore ||
                                     FlatDistance(snappedX, snappedZ, originalClusterX, originalClusterZ) <=
                                     _maxSwampInlandRetryDistance.Value))
                                {
                                    clusterX = snappedX;
                                    clusterZ = snappedZ;
                                    clusterSample = snappedSample;
                                    finalDistance = snappedDistance;
                                    cardWidth = ClampGroundCardWidth(
                                        cardWidth,
                                        clusterSample.Biome,
                                        CardPlacementKindForBiome(clusterSample.Biome));
                                    _finalBiomeResamples++;
                                }
                            }
                        }

                        // The exclusion test uses a radius of at least half the card width, or
                        // cellSize times DefaultPlainsContinuousCoverage if that is larger.
                        if (!OutsideForestExclusion(
                                clusterX,
                                clusterZ,
                                Mathf.Max(cardWidth * 0.5f, cellSize * DefaultPlainsContinuousCoverage)))
                        {
                            if (finalDistance < _traceNearestExclusionRejectedDistance)
                                _traceNearestExclusionRejectedDistance = finalDistance;
                            continue;
                        }

                        // The tree-card window is 1 until 450 units before TreeCardEnd and fades
                        // smoothly to 0 at TreeCardEnd. It only affects whether a card gets three
                        // planes.
                        float localTreeCardWindow = 1f - Smooth01(Mathf.InverseLerp(
                            TreeCardEnd() - 450f,
                            TreeCardEnd(),
                            finalDistance));
                        // The canopy window rises from CanopyStart + 50 to CanopyStart + 450,
                        // fades out over the last 800 units before ContinuityEnd, and is scaled by
                        // the biome's canopy multiplier. Canopy cards need a value above 0.25.
                        float localCanopyWindow = Smooth01(Mathf.InverseLerp(
                            CanopyStart() + 50f,
                            CanopyStart() + 450f,
                            finalDistance));
                        localCanopyWindow *= 1f - Smooth01(Mathf.InverseLerp(
                            ContinuityEnd() - 800f,
                            ContinuityEnd(),
                            finalDistance));
                        localCanopyWindow *= BiomeCanopyDensityMultiplier(clusterSample.Biome);
                        // canopyScale moves between two height ratios as density goes from 0 to 1,
                        // then is stretched by 0.85 to 1.12 with the canopy window. It sets the
                        // proxy mass height and its width floor.
                        float canopyScale = Mathf.Lerp(
                                                cardHeight * GoldenBlackForestSupportMinimumRatio,
                                                cardHeight * GoldenMountainSupportMaximumRatio,
                                                forestDensity) *
                                            Mathf.Lerp(0.85f, 1.12f, localCanopyWindow);
                        if (_canopyCardMaterial == null && _treeCardMaterial == null)
                            canopyScale = cardHeight;

                        bool addedForForestMass = false;
                        // Despite its name, this distance limit applies to the tree-card condition
                        // below for every biome, not only swamp.
                        float usableSwampTreeCardEnd =
                            SwampTreeCardEnd(clusterSample.Biome);
                        bool blackForestFinalPair =
                            (clusterSample.Biome & Heightmap.Biome.BlackForest) != 0;
                        // A Black Forest card needs at least two planes left under the tile cap,
                        // because it is emitted as a pair. With one plane left it is denied rather
                        // than emitted as a single plane.
                        bool blackForestNeedsPairedPlaneBudget =
                            blackForestFinalPair &&
                            treeCardCap - treeCardCount < 2;
                        bool reservedForPrimaryCoverage =
                            treeCardCount >= treeCardCap ||
                            (_buildingPrimaryCoverageJob &&
                             treeCardCount >= primaryTreePlaneLimit);
                        bool treeCardDenied =
                            reservedForPrimaryCoverage ||
                            blackForestNeedsPairedPlaneBudget;
                        if (treeCardDenied)
                        {
                            _cardsBlockedByPlaneCap++;
                            // A denial is charged to the global budget when the remaining global
                            // budget is no larger than the per-tile maximum, because the global
                            // budget then sets the cap. Otherwise it is charged to the per-tile
                            // cap.
                            if (_remainingTreeCardPlaneBudget <= MaxTreeCardPlanesPerTile())
                            {
                                _cardsBlockedByGlobalBudget++;
                            }
                            else
                            {
                                _cardsBlockedByPerTileCap++;
                            }
                        }
                        // Tree cards need a material for the biome, a distance within the
                        // tree-card limit, room under both caps, card edges outside the exclusion
                        // zone, and no denial.
                        if (HasTreeCardMaterialForBiome(clusterSample.Biome) &&
                            finalDistance <= usableSwampTreeCardEnd &&
                            treeCardCount < treeCardCap &&
                            (!_buildingPrimaryCoverageJob || treeCardCount < primaryTreePlaneLimit) &&
                            CardEdgeOutsideForestExclusion(clusterX, clusterZ, cardWidth) &&
                            !treeCardDenied)
                        {
                            // The yaw uses the same hash salt as the subcluster's offset angle, so
                            // the card faces along the direction it was offset in.
                            float tangentYaw = Hash01(subclusterHash ^ 7723) * Mathf.PI * 2f;
                            int planeCount;
                            // Ring coverage already complete with dense, well-inside cards gives
                            // three planes. Coverage complete or a Black Forest pair gives two,
                            // and anything else gives one. For example, with coverage complete, a
                            // density and window both above BlackForestBroadCellFractionThreshold
                            // give 3. The count is then cut to the planes left under the cap.
                            if (primaryRingCoverageAlreadyComplete &&
                                forestDensity > BlackForestBroadCellFractionThreshold &&
                                localTreeCardWindow > BlackForestBroadCellFractionThreshold)
                            {
                                planeCount = 3;
                            }
                            else if (primaryRingCoverageAlreadyComplete || blackForestFinalPair)
                            {
                                planeCount = 2;
                            }
                            else
                            {
                                planeCount = 1;
                            }
                            planeCount = Mathf.Min(planeCount, treeCardCap - treeCardCount);

                            ForestPlacementKind cardKind =
                                CardPlacementKindForBiome(clusterSample.Biome);
                            PlacementValidationResult placement;
                            bool cardGrounded = ValidateAndLockCardToVisibleGround(
                                clusterSample.Biome,
                                clusterX,
                                clusterZ,
                                cardWidth,
                                cardHeight,
                                finalDistance,
                                cardKind,
                                out placement);

                            // A swamp card that fails validation gets up to 12 more tries at
                            // points on a disc around the original core, with radius from the
                            // inland retry setting (12 by default). Each try must stay in swamp on
                            // supported, gentle ground, inside the continuity window and outside
                            // the exclusion zone, and must validate. The first success replaces
                            // the position, sample, band flag and placement.
                            if (!cardGrounded && IsSwampBiome(clusterSample.Biome))
                            {
                                // Bounded swamp retry around the original core.
                                float configuredCap = _maxSwampInlandRetryDistance == null
                                    ? 12f
                                    : _maxSwampInlandRetryDistance.Value;
                                float fallbackMaximum =
                                    Mathf.Max(0f, configuredCap);
                                for (int retry = 1; retry <= 12 && !cardGrounded; retry++)
                                {
                                    float radius = fallbackMaximum * Mathf.Sqrt(
                                        Hash01(subclusterHash ^ (retry * 92821 + 1709)));
                                    float retryAngle = Hash01(subclusterHash ^ (retry * 45677 + 811)) *
                                                       Mathf.PI * 2f;
                                    float retryX = originalClusterX +
                                                   Mathf.Cos(retryAngle) * radius;
                                    float retryZ = originalClusterZ +
                                                   Mathf.Sin(retryAngle) * radius;
                                    if (!InsideWorld(retryX, retryZ)) continue;
                                    WorldSurfaceSample retrySample;
                                    if (_provider == null ||
                                        !_provider.TrySample(retryX, retryZ, out retrySample) ||
                                        !retrySample.Valid ||
                                        !IsSwampBiome(retrySample.Biome) ||
                                        !CandidateSurfaceSupported(retrySample) ||
                                        retrySample.SlopeDegrees >=
                                            BiomeMaxSlope(retrySample.Biome))
                                        continue;
                                    float retryDistance = FlatDistance(
                                        retryX,
                                        retryZ,
                                        _buildAnchor.x,
                                        _buildAnchor.z);
                                    if (retryDistance < ContinuityStart() ||
                                        retryDistance > ContinuityEnd() ||
                                        !CardEdgeOutsideForestExclusion(
                                            retryX,
                                            retryZ,
                                            cardWidth))
                                        continue;
                                    PlacementValidationResult retryPlacement;
                                    if (!ValidateAndLockCardToVisibleGround(
                                            retrySample.Biome,
                                            retryX,
                                            retryZ,
                                            cardWidth,
                                            cardHeight,
                                            retryDistance,
                                            cardKind,
                                            out retryPlacement))
                                        continue;
                                    clusterX = retryX;
                                    clusterZ = retryZ;
                                    finalDistance = retryDistance;
                                    clusterSample = retrySample;
                                    boundaryBandCandidate = finalDistance >= continuityStart &&
                                                            finalDistance <= fillBandEnd;
                                    placement = retryPlacement;
                                    cardGrounded = true;
                                    _treeSampleRetriesUsed++;
                                    _finalBiomeResamples++;
                                }
                            }

                            // A non-swamp card that fails validation first tries to recover on
                            // nearby land of the same biome, with -1 passed for radius and
                            // attempts. Only for Black Forest continuous coverage candidates is a
                            // second search made, with double the recovery radius and attempts (72
                            // and 48 with the defaults) and a different seed value.
                            if (!cardGrounded && !IsSwampBiome(clusterSample.Biome))
                            {
                                float foundX;
                                float foundZ;
                                float foundDistance;
                                WorldSurfaceSample foundSample;
                                PlacementValidationResult foundPlacement;
                                if (TryRecoverTreeCardOnNearbySameBiomeLand(
                                        clusterSample.Biome,
                                        originalClusterX, originalClusterZ,
                                        cardWidth, cardHeight,
                                        subclusterHash, cardKind,
                                        out foundX, out foundZ,
                                        out foundDistance,
                                        out foundSample,
                                        out foundPlacement,
                                        -1f,
                                        -1))
                                {
                                    clusterX = foundX;
                                    clusterZ = foundZ;
                                    finalDistance = foundDistance;
                                    clusterSample = foundSample;
                                    placement = foundPlacement;
                                    boundaryBandCandidate = finalDistance >= continuityStart &&
                                                            finalDistance <= fillBandEnd;
                                    cardGrounded = true;
                                    _finalBiomeResamples++;
                                }
                                else if (continuousCoverageCandidate && blackForestCandidate)
                                {
                                    float recoveryRadius = (_coastalLandRecoveryRadius == null
                                        ? 36f
                                        : _coastalLandRecoveryRadius.Value) * 2f;
                                    int recoveryAttempts = (_coastalLandRecoveryAttempts == null
                                        ? 24
                                        : _coastalLandRecoveryAttempts.Value) * 2;
                                    if (TryRecoverTreeCardOnNearbySameBiomeLand(
                                            clusterSample.Biome,
                                            originalClusterX, originalClusterZ,
                                            cardWidth, cardHeight,
                                            subclusterHash ^ 70969, cardKind,
                                            out foundX, out foundZ,
                                            out foundDistance,
                                            out foundSample,
                                            out foundPlacement,
                                            recoveryRadius,
                                            recoveryAttempts))
                                    {
                                        clusterX = foundX;
                                        clusterZ = foundZ;
                                        finalDistance = foundDistance;
                                        clusterSample = foundSample;
                                        placement = foundPlacement;
                                        boundaryBandCandidate = finalDistance >= continuityStart &&
                                                                finalDistance <= fillBandEnd;
                                        cardGrounded = true;
                                        _finalBiomeResamples++;
                                        _blackForestCoverageSecondPassAccepted++;
                                    }
                                }
                            }

                            // The original size and placement are kept so the fallbacks below can
                            // retarget the same validated ground position to a different visual
                            // size.
                            if (cardGrounded)
                            {
                                float acceptedHeight = cardHeight;
                                float acceptedWidth = cardWidth;
                                int acceptedAtlasIndex = cardAtlasIndex;
                                PlacementValidationResult acceptedPlacement = placement;
                                bool blackForestCoreForeground =
                                    (clusterSample.Biome & Heightmap.Biome.BlackForest) != 0;
                                bool mountainSupportForeground =
                                    IsMountainBiomeB(clusterSample.Biome) &&
                                    _enableMountainTreeCards.Value;
                                // Black Forest and enabled mountain cards are given a new size and
                                // atlas, and the placement is retargeted to that size. Black
                                // Forest is checked first when both apply.
                                if (blackForestCoreForeground)
                                {
                                    ComposeAcceptedBlackForestCard(
                                        forestDensity,
                                        subclusterHash,
                                        finalDistance,
                                        out acceptedHeight,
                                        out acceptedWidth,
                                        out acceptedAtlasIndex);
                                    acceptedPlacement =
                                        RetargetAcceptedVisualValidation(
                                            placement,
                                            acceptedWidth,
                                            acceptedHeight);
                                }
                                else if (mountainSupportForeground)
                                {
                                    ComposeAcceptedMountainCard(
                                        forestDensity,
                                        subclusterHash,
                                        out acceptedHeight,
                                        out acceptedWidth,
                                        out acceptedAtlasIndex);
                                    acceptedPlacement =
                                        RetargetAcceptedVisualValidation(
                                            placement,
                                            acceptedWidth,
                                            acceptedHeight);
                                }
                                // The chunk buffer is chosen from the final position and distance,
                                // so every card lands in the chunk of its final grounded point.
                                ForestChunkBuffers treeBucket = GetForestChunkBuffers(
                                    clusterX,
                                    clusterZ,
                                    finalDistance,
                                    ref continuation);
                                List<Vector3> treeVerts;
                                List<Vector2> treeUvCoords;
                                List<int> treeTris;
                                // GetCardBucket selects the tree, mountain or swamp lists of the
                                // chunk for this biome and returns them through the out
                                // parameters.
                                GetCardBucket(
                                    clusterSample.Biome,
                                    treeBucket.TreeVertices,
                                    treeBucket.TreeUvs,
                                    treeBucket.TreeTriangles,
                                    treeBucket.MountainVertices,
                                    treeBucket.MountainUvs,
                                    treeBucket.MountainTriangles,
                                    treeBucket.SwampVertices,
                                    treeBucket.SwampUvs,
                                    treeBucket.SwampTriangles,
                                    out treeVerts,
                                    out treeUvCoords,
                                    out treeTris);
                                int addedTreePlanes;
                                bool singlePlaneLodUsed;
                                // The return value counts foreground cards added, and
                                // addedTreePlanes counts the planes. The remaining plane capacity
                                // is passed in so the call can stay under the tile cap.
                                int foregroundCardsAdded =
                                    AddValidatedCrossedAtlasCards(
                                    treeVerts, treeUvCoords, treeTris,
                                    clusterX,
                                    acceptedPlacement,
                                    acceptedPlacement.FinalBaseY,
                                    clusterZ,
                                    acceptedWidth, acceptedHeight,
                                    tangentYaw,
                                    acceptedAtlasIndex,
                                    planeCount,
                                    cardKind,
                                    clusterSample.Biome,
                                    finalDistance,
                                    treeCardCap - treeCardCount,
                                    continuation.GeometryOverloadState,
                                    out addedTreePlanes,
                                    out singlePlaneLodUsed);

                                // When a composed Black Forest card adds nothing and its size
                                // differs from the original by more than 0.001, it is constrained
                                // and tried again. Mountain cards retry whenever nothing was
                                // added, with no size check.
                                if (blackForestCoreForeground && foregroundCardsAdded == 0 &&
                                    (Mathf.Abs(acceptedWidth - cardWidth) > 0.001f ||
                                     Mathf.Abs(acceptedHeight - cardHeight) > 0.001f))
                                {
                                    ConstrainAcceptedBlackForestFallback(
                                        acceptedWidth,
                                        acceptedHeight,
                                        out acceptedWidth,
                                        out acceptedHeight);
                                    PlacementValidationResult cappedVisual =
                                        RetargetAcceptedVisualValidation(
                                            placement,
                                            acceptedWidth,
                                            acceptedHeight);
                                    foregroundCardsAdded =
                                        AddValidatedCrossedAtlasCards(
                                        treeVerts, treeUvCoords, treeTris,
                                        clusterX,
                                        cappedVisual,
                                        cappedVisual.FinalBaseY,
                                        clusterZ,
                                        acceptedWidth, acceptedHeight,
                                        tangentYaw,
                                        acceptedAtlasIndex,
                                        planeCount,
                                        cardKind,
                                        clusterSample.Biome,
                                        finalDistance,
                                        treeCardCap - treeCardCount,
                                        continuation.GeometryOverloadState,
                                        out addedTreePlanes,
                                        out singlePlaneLodUsed);
                                }
                                else if (mountainSupportForeground && foregroundCardsAdded == 0)
                                {
                                    ConstrainAcceptedMountainFallback(
                                        acceptedWidth,
                                        acceptedHeight,
                                        out acceptedWidth,
                                        out acceptedHeight);
                                    PlacementValidationResult cappedMountainVisual =
                                        RetargetAcceptedVisualValidation(
                                            placement,
                                            acceptedWidth,
                                            acceptedHeight);
                                    foregroundCardsAdded =
                                        AddValidatedCrossedAtlasCards(
                                            treeVerts,
                                            treeUvCoords,
                                            treeTris,
                                            clusterX,
                                            cappedMountainVisual,
                                            cappedMountainVisual.FinalBaseY,
                                            clusterZ,
                                            acceptedWidth,
                                            acceptedHeight,
                                            tangentYaw,
                                            acceptedAtlasIndex,
                                            planeCount,
                                            cardKind,
                                            clusterSample.Biome,
                                            finalDistance,
                                            treeCardCap - treeCardCount,
                                            continuation.GeometryOverloadState,
                                            out addedTreePlanes,
                                            out singlePlaneLodUsed);
                                }
                                // The last fallback builds a support size from the original card
                                // size and is used only if every earlier attempt for these biomes
                                // added nothing. It still uses the composed atlas index.
                                if (blackForestCoreForeground ||
                                    mountainSupportForeground)
                                {
                                    // Visual-only fallback on the same
                                    // validated placement.
                                    if (foregroundCardsAdded == 0)
                                    {
                                        BuildAcceptedSupportFallback(
                                            cardWidth,
                                            cardHeight,
                                            cardAtlasIndex,
                                            clusterSample.Biome,
                                            out acceptedWidth,
                                            out acceptedHeight);
                                        PlacementValidationResult supportVisual =
                                            RetargetAcceptedVisualValidation(
                                                placement,
                                                acceptedWidth,
                                                acceptedHeight);
                                        foregroundCardsAdded =
                                            AddValidatedCrossedAtlasCards(
                                                treeVerts,
                                                treeUvCoords,
                                                treeTris,
                                                clusterX,
                                                supportVisual,
                                                supportVisual.FinalBaseY,
                                                clusterZ,
                                                acceptedWidth,
                                                acceptedHeight,
                                                tangentYaw,
                                                acceptedAtlasIndex,
                                                planeCount,
                                                cardKind,
                                                clusterSample.Biome,
                                                finalDistance,
                                                treeCardCap - treeCardCount,
                                                continuation.GeometryOverloadState,
                                                out addedTreePlanes,
                                                out singlePlaneLodUsed);
                                    }
                                }
                                // Planes are recorded even when the count is zero. The false flag
                                // marks them as tree planes; the canopy and fill calls below pass
                                // true.
                                treeBucket.RecordAtlasPlanes(
                                    treeVerts,
                                    foregroundCardsAdded,
                                    false);
                                // The tile cap counts planes, not logical cards, so a crossed card
                                // with two planes uses two units of the cap.
                                treeCardCount += addedTreePlanes;
                                if (blackForestCoreForeground &&
                                    foregroundCardsAdded > 0)
                                {
                                    if (singlePlaneLodUsed)
                                    {
                                        _blackForestSinglePlaneCardsDetected++;
                                    }
                                    else
                                    {
                                        _blackForestCrossedCardsEmitted++;
                                    }
                                }
                                // Per-card accounting happens only when something was emitted. The
                                // biome counters use first-match order: Black Forest, Meadows,
                                // Swamp, Mountain or DeepNorth, then Plains.
                                if (foregroundCardsAdded > 0)
                                {
                                    treeBucket.RecordLogicalTreeCard(singlePlaneLodUsed);
                                    stableCardRecords.Add(StableForestCardRecord(
                                        subclusterHash,
                                        clusterX,
                                        clusterZ,
                                        acceptedAtlasIndex,
                                        clusterSample.Biome));
                                    if (blackForestCoreForeground)
                                    {
                                        RecordAcceptedBlackForestAtlasSelection(
                                            acceptedAtlasIndex,
                                            RingForDistance(finalDistance));
                                    }
                                    _densityAcceptedCards++;
                                    if (_buildingReinforcementJob)
                                        _reinforcementCardsAccepted++;
                                    else
                                        _baselinePrimaryCardsAccepted++;
                                    if ((clusterSample.Biome & Heightmap.Biome.BlackForest) != 0)
                                        _blackForestDensityCardsAccepted++;
                                    else if ((clusterSample.Biome & Heightmap.Biome.Meadows) != 0)
                                        _meadowsDensityCardsAccepted++;
                                    else if ((clusterSample.Biome & Heightmap.Biome.Swamp) != 0)
                                        _swampDensityCardsAccepted++;
                                    else if ((clusterSample.Biome & (Heightmap.Biome.Mountain | Heightmap.Biome.DeepNorth)) != 0)
                                        _mountainDensityCardsAccepted++;
                                    else if ((clusterSample.Biome & Heightmap.Biome.Plains) != 0)
                                        _plainsDensityCardsAccepted++;
                                    CountBiomeAccepted(clusterSample.Biome);
                                    addedForForestMass = true;
                                    if (finalDistance < _traceNearestAcceptedCardDistance)
                                        _traceNearestAcceptedCardDistance = finalDistance;
                                    // Band acceptance uses the final position, and
                                    // fillBandWasFilled credits the slot once no matter how many
                                    // subclusters filled it.
                                    if (boundaryBandCandidate)
                                    {
                                        fillBandWasFilled = true;
                                        RecordHandoffFillAcceptedCandidate(
                                            clusterSample.Biome, clusterX, clusterZ);
                                    }
                                    // The coverage fallback statistics are keyed by the
                                    // candidate's ring, not the ring of its final position.
                                    if (_buildingPrimaryCoverageJob &&
                                        ContinuousForestCoverageEnabled() &&
                                        continuousCoverageCandidate)
                                    {
                                        _ringCoverageFallbackAccepted[(int)candidateRing]++;
                                        if (blackForestCandidate)
                                            _blackForestCoverageFallbackAccepted++;
                                    }
                                }
                                else if (_buildingReinforcementJob)
                                {
                                    _densityRejectedCards++;
                                }
                                if (IsSwampBiome(clusterSample.Biome) && foregroundCardsAdded > 0)
                                    _closeSwampEmitted += foregroundCardsAdded;
                            }
                            else
                            {
                                // A grounding failure records its trace distance and, for swamp,
                                // sorts the failure into water or root by checking the last
                                // recorded reject reason for "Water" or "Coast", ignoring case.
                                if (finalDistance < _traceNearestGroundingRejectedDistance)
                                    _traceNearestGroundingRejectedDistance = finalDistance;
                                if (IsSwampBiome(clusterSample.Biome))
                                {
                                    _swampCandidatesRejectedNoValidGround++;
                                    string groundingReason =
                                        _lastNoFloatRejectReason.ToString();
                                    if (groundingReason.IndexOf(
                                            "Water",
                                            StringComparison.OrdinalIgnoreCase) >= 0 ||
                                        groundingReason.IndexOf(
                                            "Coast",
                                            StringComparison.OrdinalIgnoreCase) >= 0)
                                        _closeSwampRejectedWater++;
                                    else
                                        _closeSwampRejectedRoot++;
                                }
                                // Coverage candidates that failed grounding are counted per ring
                                // and split into water and grounding rejections with the same text
                                // test.
                                if (_buildingPrimaryCoverageJob &&
                                    ContinuousForestCoverageEnabled() &&
                                    continuousCoverageCandidate)
                                {
                                    int failedRing = (int)candidateRing;
                                    _ringCoverageFallbackFailed[failedRing]++;
                                    string groundingReason =
                                        _lastNoFloatRejectReason.ToString();
                                    bool waterReason =
                                        groundingReason.IndexOf(
                                            "Water",
                                            StringComparison.OrdinalIgnoreCase) >= 0 ||
                                        groundingReason.IndexOf(
                                            "Coast",
                                            StringComparison.OrdinalIgnoreCase) >= 0;
                                    if (waterReason)
                                        _ringCoverageWaterRejections[failedRing]++;
                                    else
                                        _ringCoverageGroundingRejections[failedRing]++;
                                }
                            }
                        }

                        // Proxy masses fill in where no tree card was added.
                        if (primaryRingCoverageAlreadyComplete && !addedForForestMass)
                        {
                            // Proxy attempts are counted as blocked when proxies are disabled, or
                            // when the final biome is swamp and swamp proxies are disabled.
                            if (!_enableProxyForestMasses.Value)
                            {
                                _proxyAttemptsBlockedDisabled++;
                            }
                            else if (IsSwampBiome(clusterSample.Biome) &&
                                !_enableProxyMassesInSwamp.Value)
                            {
                                _proxyAttemptsBlockedSwamp++;
                            }
                            else
                            {
                                _proxyAttempts++;
                                // The proxy width starts at the larger of 0.8 * canopyScale and
                                // the card width, divided by the biome's footprint scale (floored
                                // by DefaultPlainsContinuousCoverage) and clamped for proxy
                                // masses. canopyScale is then capped at width / 0.8 so the height
                                // stays in proportion to the clamped width.
                                float proxySupportWidth = Mathf.Max(
                                    canopyScale * 0.8f,
                                    cardWidth) / Mathf.Max(
                                    DefaultPlainsContinuousCoverage,
                                    FootprintRadiusScale(clusterSample.Biome));
                                proxySupportWidth = ClampGroundCardWidth(
                                    proxySupportWidth,
                                    clusterSample.Biome,
                                    ForestPlacementKind.ProxyMass);
                                canopyScale = Mathf.Min(canopyScale, proxySupportWidth / 0.8f);
                                if (IsSwampBiome(clusterSample.Biome))
                                {
                                    // Swamp proxies wider than the configured maximum are counted
                                    // as excessive span and then narrowed to that maximum rather
                                    // than rejected.
                                    if (proxySupportWidth >
                                        _swampMaxProxyCardWidth.Value)
                                        _swampRejectedExcessiveSpan++;
                                    proxySupportWidth = Mathf.Min(
                                        proxySupportWidth,
                                        _swampMaxProxyCardWidth.Value);
                                }
                                // The proxy mass goes into the chunk's mass lists only if its
                                // edges clear the exclusion zone and its placement validates at
                                // the subcluster's position.
                                if (CardEdgeOutsideForestExclusion(
                                        clusterX,
                                        clusterZ,
                                        proxySupportWidth) &&
                                    ValidateAndLockCardToVisibleGround(
                                        clusterSample.Biome,
                                        clusterX,
                                        clusterZ,
                                        proxySupportWidth,
                                        canopyScale,
                                        finalDistance,
                                        ForestPlacementKind.ProxyMass,
                                        out PlacementValidationResult proxyPlacement))
                                {
                                    ForestChunkBuffers proxyBuffers =
                                        GetForestChunkBuffers(
                                            clusterX,
                                            clusterZ,
                                            finalDistance,
                                            ref continuation);
                                    AddValidatedBiomeCluster(
                                        proxyBuffers.MassVertices,
                                        proxyBuffers.MassTriangles,
                                        clusterX,
                                        proxyPlacement,
                                        proxyPlacement.FinalBaseY,
                                        clusterZ,
                                        proxySupportWidth, canopyScale,
                                        clusterSample.Biome,
                                        subclusterHash,
                                        ForestPlacementKind.ProxyMass);
                                }
                            }
                        }

                        // Canopy cards need ring coverage complete, a canopy material, a distance
                        // past CanopyStart, a canopy window above 0.25, room under the canopy cap,
                        // and edges clear of the exclusion zone. The clearance check uses the
                        // unclamped width.
                        if (primaryRingCoverageAlreadyComplete &&
                            HasCanopyCardMaterialForBiome(clusterSample.Biome) &&
                            finalDistance >= CanopyStart() &&
                            localCanopyWindow > 0.25f &&
                            canopyCardCount < canopyCardCap &&
                            CardEdgeOutsideForestExclusion(
                                clusterX,
                                clusterZ,
                                Mathf.Lerp(
                                    cellSize * 0.7f,
                                    cellSize * GoldenMountainSupportHeightMultiplier,
                                    forestDensity)))
                        {
                            int atlasIndex = ChooseCanopyAtlasIndex(clusterSample.Biome, subclusterHash);
                            float atlasYaw = Hash01(subclusterHash ^ 5107) * Mathf.PI * 2f;

                            // The canopy width moves from 0.7 * cellSize up to a larger multiple
                            // of cellSize as density rises. The height moves from 10 to 20, so a
                            // density of 0.5 gives a height of 15.
                            float cw = Mathf.Lerp(cellSize * 0.7f, cellSize * GoldenMountainSupportHeightMultiplier, forestDensity);
                            cw = ClampGroundCardWidth(
                                cw,
                                clusterSample.Biome,
                                ForestPlacementKind.CanopyCard);
                            // A swamp canopy width over the configured maximum is counted as
                            // excessive span and then clamped.
                            if (IsSwampBiome(clusterSample.Biome))
                            {
                                if (cw > _swampMaxCanopyCardWidth.Value)
                                    _swampRejectedExcessiveSpan++;
                                cw = Mathf.Min(cw, _swampMaxCanopyCardWidth.Value);
                            }
                            float ch = Mathf.Lerp(10f, 20f, forestDensity);

                            if (ValidateAndLockCardToVisibleGround(
                                    clusterSample.Biome,
                                    clusterX,
                                    clusterZ,
                                    cw,
                                    ch,
                                    finalDistance,
                                    ForestPlacementKind.CanopyCard,
                                    out PlacementValidationResult canopyPlacement))
                            {
                                ForestChunkBuffers canopyBuffers =
                                    GetForestChunkBuffers(
                                        clusterX,
                                        clusterZ,
                                        finalDistance,
                                        ref continuation);
                                List<Vector3> canopyVerts;
                                List<Vector2> canopyUvs;
                                List<int> canopyTris;
                                GetCardBucket(
                                    clusterSample.Biome,
                                    canopyBuffers.CanopyVertices,
                                    canopyBuffers.CanopyUvs,
                                    canopyBuffers.CanopyTriangles,
                                    canopyBuffers.MountainVertices,
                                    canopyBuffers.MountainUvs,
                                    canopyBuffers.MountainTriangles,
                                    canopyBuffers.SwampVertices,
                                    canopyBuffers.SwampUvs,
                                    canopyBuffers.SwampTriangles,
                                    out canopyVerts,
                                    out canopyUvs,
                                    out canopyTris);
                                int canopyAdded = AddValidatedAtlasCard(
                                    canopyVerts, canopyUvs, canopyTris,
                                    clusterX, canopyPlacement,
                                    canopyPlacement.FinalBaseY,
                                    clusterZ,
                                    cw, ch, atlasYaw, atlasIndex,
                                    ForestPlacementKind.CanopyCard,
                                    clusterSample.Biome,
                                    finalDistance,
                                    canopyCardCap - canopyCardCount);
                                // canopyCardCount grows by planes actually added, which can be
                                // fewer than requested when the cap is nearly used up.
                                canopyBuffers.RecordAtlasPlanes(canopyVerts, canopyAdded, true);
                                canopyCardCount += canopyAdded;
                                // Far, dense canopies get one extra fill card 0.22 * width away at
                                // the canopy yaw plus 1.7 radians. It is 0.82 times as wide and
                                // 0.88 times as tall, and uses the next atlas index cycled within
                                // 0–3, so index 3 wraps to 0. It may land in another biome and is
                                // then counted as a resample.
                                if (canopyAdded > 0 &&
                                    finalDistance >= CanopyStart() + 1000f &&
                                    forestDensity > GoldenBlackForestSupportMaximumRatio &&
                                    canopyCardCount < canopyCardCap)
                                {
                                    float fillX = clusterX + Mathf.Cos(atlasYaw + 1.7f) * cw * 0.22f;
                                    float fillZ = clusterZ + Mathf.Sin(atlasYaw + 1.7f) * cw * 0.22f;
                                    float fillDist = FlatDistance(fillX, fillZ, _buildAnchor.x, _buildAnchor.z);
                                    WorldSurfaceSample fillSample = default(WorldSurfaceSample);
                                    bool fillValid = _provider != null &&
                                                     _provider.TrySample(fillX, fillZ, out fillSample) &&
                                                     fillSample.Valid;
                                    Heightmap.Biome fillBiome = fillValid
                                        ? fillSample.Biome
                                        : clusterSample.Biome;
                                    if (fillValid &&
                                        CardEdgeOutsideForestExclusion(fillX, fillZ, cw * 0.82f) &&
                                        ValidateAndLockCardToVisibleGround(
                                            fillBiome,
                                            fillX,
                                            fillZ,
                                            cw * 0.82f,
                                            ch * 0.88f,
                                            fillDist,
                                            ForestPlacementKind.FillCard,
                                            out PlacementValidationResult fillPlacement))
                                    {
                                        ForestChunkBuffers fillBuffers =
                                            GetForestChunkBuffers(
                                                fillX,
                                                fillZ,
                                                fillDist,
                                                ref continuation);
                                        GetCardBucket(
                                            fillBiome,
                                            fillBuffers.CanopyVertices,
                                            fillBuffers.CanopyUvs,
                                            fillBuffers.CanopyTriangles,
                                            fillBuffers.MountainVertices,
                                            fillBuffers.MountainUvs,
                                            fillBuffers.MountainTriangles,
                                            fillBuffers.SwampVertices,
                                            fillBuffers.SwampUvs,
                                            fillBuffers.SwampTriangles,
                                            out canopyVerts,
                                            out canopyUvs,
                                            out canopyTris);
                                        int canopyFillAdded = AddValidatedAtlasCard(
                                            canopyVerts, canopyUvs, canopyTris,
                                            fillX, fillPlacement,
                                            fillPlacement.FinalBaseY,
                                            fillZ,
                                            cw * 0.82f, ch * 0.88f,
                                            atlasYaw + GoldenMountainSupportWidthMultiplier, (atlasIndex + 1) & 3,
                                            ForestPlacementKind.FillCard,
                                            fillBiome,
                                            fillDist,
                                            canopyCardCap - canopyCardCount);
                                        fillBuffers.RecordAtlasPlanes(canopyVerts, canopyFillAdded, true);
                                        canopyCardCount += canopyFillAdded;
                                        if (canopyFillAdded > 0 && fillBiome != clusterSample.Biome)
                                            _finalBiomeResamples++;
                                    }
                                }
                            }
                        }
                        // This is reached only by subclusters that passed every earlier rejection
                        // in this iteration, whether or not cards were emitted.
                        clusterCount++;
                    }
                    // The band-filled counter increases at most once per slot, even if several
                    // subclusters in the slot filled it.
                    if (handoffFillBandCandidate && fillBandWasFilled)
                        _handoffFillBandCandidatesFilled++;
                }
            }

            // Assemble resumable cooperative mesh jobs. Every chunk receives
            // its mass mesh before its atlas card meshes.
            List<ForestChunkMeshSet> chunkMeshSets =
                new List<ForestChunkMeshSet>();
            // Chunks with no triangles in any list go back to the pool straight away and produce
            // no mesh set.
            foreach (KeyValuePair<ValueTuple<int, int, int, int>,
                ForestChunkBuffers> chunkEntry in chunkBuffers)
            {
                ForestChunkBuffers chunk = chunkEntry.Value;
                if (chunk.MassTriangles.Count == 0 &&
                    chunk.TreeTriangles.Count == 0 &&
                    chunk.CanopyTriangles.Count == 0 &&
                    chunk.MountainTriangles.Count == 0 &&
                    chunk.SwampTriangles.Count == 0)
                {
                    ReturnForestChunkBuffers(chunk);
                    continue;
                }
                // The mesh name joins the tile, the rounded chunk size, the chunk coordinates and
                // the shard. For example, tile (3, -2), size 128, chunk (5, 7) and shard 0 give
                // "3_-2_128_5_7_s0".
                string meshName = tileX + "_" + tileZ + "_" +
                                  Mathf.RoundToInt(chunk.ChunkSize) + "_" +
                                  chunk.ChunkX + "_" + chunk.ChunkZ + "_s" + chunk.Shard;

                // The chunk origin lies on the ground plane at the chunk's world corner. Every
                // vertex list is rewritten relative to it before meshes are created.
                Vector3 chunkOrigin = new Vector3(
                    chunk.ChunkX * chunk.ChunkSize,
                    0f,
                    chunk.ChunkZ * chunk.ChunkSize);
                _forestCurrentJobStage =
                    "mesh assembly " + tileX + "," + tileZ;
                // Each conversion is drained step by step, yielding the final candidate index so a
                // caller's progress does not change, and the enumerator is disposed once it is
                // finished.
                IEnumerator conversion = ConvertVerticesToChunkLocalResumable(
                    chunk.MassVertices, chunkOrigin);
                while (conversion.MoveNext())
                    yield return candidateIndex;
                ((IDisposable)conversion).Dispose();
                conversion = ConvertVerticesToChunkLocalResumable(
                    chunk.TreeVertices, chunkOrigin);
                while (conversion.MoveNext())
                    yield return candidateIndex;
                ((IDisposable)conversion).Dispose();
                conversion = ConvertVerticesToChunkLocalResumable(
                    chunk.CanopyVertices, chunkOrigin);
                while (conversion.MoveNext())
                    yield return candidateIndex;
                ((IDisposable)conversion).Dispose();
                conversion = ConvertVerticesToChunkLocalResumable(
                    chunk.MountainVertices, chunkOrigin);
                while (conversion.MoveNext())
                    yield return candidateIndex;
                ((IDisposable)conversion).Dispose();
                conversion = ConvertVerticesToChunkLocalResumable(
                    chunk.SwampVertices, chunkOrigin);
                while (conversion.MoveNext())
                    yield return candidateIndex;
                ((IDisposable)conversion).Dispose();

                // Once this frame has exhausted its mesh-upload allowance,
                // wait for a later slice before uploading the next mesh.
                while (chunk.MassTriangles.Count > 0 &&
                    (ForestGenerationFrameBudgetExpired() ||
                     _forestMeshesUploadedThisFrame >= MaximumMeshUploadsPerFrame()))
                {
                    // The deferral counter increases on every waiting yield, so one long wait
                    // counts several times. Empty triangle lists skip the wait.
                    _forestDeferredUploadsTotal++;
                    yield return candidateIndex;
                }

                // Upload time is added to the frame's total whether or not a mesh comes back. Only
                // a non-null mesh increases the upload count and the longest-upload value.
                Stopwatch uploadSlice = Stopwatch.StartNew();
                Mesh localMassMesh = CreateMesh(
                    "QuaranoHorizonForestMass_" + meshName,
                    chunk.MassVertices,
                    null,
                    chunk.MassTriangles);
                uploadSlice.Stop();
                _forestMeshUploadTimeThisFrameMs +=
                    (float)uploadSlice.Elapsed.TotalMilliseconds;
                if (localMassMesh != null)
                {
                    _forestMeshesUploadedThisFrame++;
                    _forestLongestMeshUploadMs = Mathf.Max(
                        _forestLongestMeshUploadMs,
                        (float)uploadSlice.Elapsed.TotalMilliseconds);
                    // A yield after each created mesh lets the upload check above run again before
                    // the next mesh is created.
                    yield return candidateIndex;
                }
                while (chunk.TreeTriangles.Count > 0 &&
                    (ForestGenerationFrameBudgetExpired() ||
                     _forestMeshesUploadedThisFrame >= MaximumMeshUploadsPerFrame()))
                {
                    _forestDeferredUploadsTotal++;
                    yield return candidateIndex;
                }
                uploadSlice.Restart();
                Mesh localTreeMesh = CreateMesh(
                    "QuaranoHorizonTreeCards_" + meshName,
                    chunk.TreeVertices,
                    chunk.TreeUvs,
                    chunk.TreeTriangles);
                uploadSlice.Stop();
                _forestMeshUploadTimeThisFrameMs +=
                    (float)uploadSlice.Elapsed.TotalMilliseconds;
                if (localTreeMesh != null)
                {
                    _forestMeshesUploadedThisFrame++;
                    _forestLongestMeshUploadMs = Mathf.Max(
                        _forestLongestMeshUploadMs,
                        (float)uploadSlice.Elapsed.TotalMilliseconds);
                    yield return candidateIndex;
                }
                while (chunk.CanopyTriangles.Count > 0 &&
                    (ForestGenerationFrameBudgetExpired() ||
                     _forestMeshesUploadedThisFrame >= MaximumMeshUploadsPerFrame()))
                {
                    _forestDeferredUploadsTotal++;
                    yield return candidateIndex;
                }
                uploadSlice.Restart();
                Mesh localCanopyMesh = CreateMesh(
                    "QuaranoHorizonCanopy_" + meshName,
                    chunk.CanopyVertices,
                    chunk.CanopyUvs,
                    chunk.CanopyTriangles);
                uploadSlice.Stop();
                _forestMeshUploadTimeThisFrameMs +=
                    (float)uploadSlice.Elapsed.TotalMilliseconds;
                if (localCanopyMesh != null)
                {
                    _forestMeshesUploadedThisFrame++;
                    _forestLongestMeshUploadMs = Mathf.Max(
                        _forestLongestMeshUploadMs,
                        (float)uploadSlice.Elapsed.TotalMilliseconds);
                    yield return candidateIndex;
                }
                while (chunk.MountainTriangles.Count > 0 &&
                    (ForestGenerationFrameBudgetExpired() ||
                     _forestMeshesUploadedThisFrame >= MaximumMeshUploadsPerFrame()))
                {
                    _forestDeferredUploadsTotal++;
                    yield return candidateIndex;
                }
                uploadSlice.Restart();
                Mesh localMountainMesh = CreateMesh(
                    "QuaranoHorizonMountainBiomeCards_" + meshName,
                    chunk.MountainVertices,
                    chunk.MountainUvs,
                    chunk.MountainTriangles);
                uploadSlice.Stop();
                _forestMeshUploadTimeThisFrameMs +=
                    (float)uploadSlice.Elapsed.TotalMilliseconds;
                if (localMountainMesh != null)
                {
                    _forestMeshesUploadedThisFrame++;
                    _forestLongestMeshUploadMs = Mathf.Max(
                        _forestLongestMeshUploadMs,
                        (float)uploadSlice.Elapsed.TotalMilliseconds);
                    yield return candidateIndex;
                }
                while (chunk.SwampTriangles.Count > 0 &&
                    (ForestGenerationFrameBudgetExpired() ||
                     _forestMeshesUploadedThisFrame >= MaximumMeshUploadsPerFrame()))
                {
                    _forestDeferredUploadsTotal++;
                    yield return candidateIndex;
                }
                uploadSlice.Restart();
                Mesh localSwampMesh = CreateMesh(
                    "QuaranoHorizonSwampBiomeCards_" + meshName,
                    chunk.SwampVertices,
                    chunk.SwampUvs,
                    chunk.SwampTriangles);
                uploadSlice.Stop();
                _forestMeshUploadTimeThisFrameMs +=
                    (float)uploadSlice.Elapsed.TotalMilliseconds;
                if (localSwampMesh != null)
                {
                    _forestMeshesUploadedThisFrame++;
                    _forestLongestMeshUploadMs = Mathf.Max(
                        _forestLongestMeshUploadMs,
                        (float)uploadSlice.Elapsed.TotalMilliseconds);
                    yield return candidateIndex;
                }
                // The atlas meshes go through a post-mesh grounding check and are replaced by its
                // return value. The mass mesh is not checked.
                localTreeMesh = RejectAtlasMeshIfPostMeshGroundingFails(localTreeMesh, chunkOrigin, "tree");
                localCanopyMesh = RejectAtlasMeshIfPostMeshGroundingFails(localCanopyMesh, chunkOrigin, "canopy");
                localMountainMesh = RejectAtlasMeshIfPostMeshGroundingFails(localMountainMesh, chunkOrigin, "mountain");
                localSwampMesh = RejectAtlasMeshIfPostMeshGroundingFails(localSwampMesh, chunkOrigin, "swamp");
                // Plane counts include only buckets whose mesh survived. The logical card counts
                // come from the chunk as they were recorded.
                chunkMeshSets.Add(new ForestChunkMeshSet
                {
                    ChunkX = chunk.ChunkX,
                    ChunkZ = chunk.ChunkZ,
                    ChunkSize = chunk.ChunkSize,
                    Shard = chunk.Shard,
                    MassMesh = localMassMesh,
                    TreeCardMesh = localTreeMesh,
                    CanopyMesh = localCanopyMesh,
                    MountainBiomeMesh = localMountainMesh,
                    SwampBiomeMesh = localSwampMesh,
                    TreePlaneCount = (localTreeMesh == null ? 0 : chunk.TreeBucketTreePlanes) +
                                     (localMountainMesh == null ? 0 : chunk.MountainTreePlanes) +
                                     (localSwampMesh == null ? 0 : chunk.SwampTreePlanes),
                    CanopyPlaneCount = (localCanopyMesh == null ? 0 : chunk.CanopyBucketCanopyPlanes) +
                                       (localMountainMesh == null ? 0 : chunk.MountainCanopyPlanes) +
                                       (localSwampMesh == null ? 0 : chunk.SwampCanopyPlanes),
                    LogicalTreeCardCount = chunk.DetailedLogicalCards,
                    CrossedLogicalTreeCardCount = chunk.DetailedCrossedLogicalCards,
                    SinglePlaneLogicalTreeCardCount = chunk.DetailedSinglePlaneLogicalCards
                });
                // Buffers go back to the pool only after all five meshes have been created from
                // them.
                ReturnForestChunkBuffers(chunk);
            }
            // Work since the last yield is added here, because the per-step accounting only runs
            // when a limit is reached.
            _forestCandidatesProcessedThisFrame += cpuIterations;
            _forestGroundingSamplesThisFrame += cpuIterations;
            _forestMeshCardsAppendedThisFrame +=
                Mathf.Max(0, treeCardCount + canopyCardCount - cardsAtLastYield);
            _forestCurrentJobCandidateIndex = candidateIndex;
            _forestCurrentJobCandidateTotal = tileCandidateTotal;
            // The cap-hit counter increases once per tile whose grid was thinned.
            if (tileCandidateTotal < totalCandidateSlots)
                _forestCandidateCapHitCount++;
            // Grounding is reported even when no chunk produced a mesh, so tiles that end up empty
            // still report their post-mesh result.
            ReportPostMeshGroundingForCompletedTile(tileX, tileZ);
            if (chunkMeshSets.Count == 0)
            {
                continuation.Result = null;
                yield break;
            }

            // The tile totals are summed from the surviving mesh sets.
            int treePlaneCount = 0;
            int canopyPlaneCount = 0;
            for (int i = 0; i < chunkMeshSets.Count; i++)
            {
                treePlaneCount += chunkMeshSets[i].TreePlaneCount;
                canopyPlaneCount += chunkMeshSets[i].CanopyPlaneCount;
            }

            // TreeCardCount is the number of planes appended during placement, while
            // CanopyCardCount is summed from the canopy planes of the surviving mesh sets.
            continuation.Result = new ForestBuildResult
            {
                Chunks = chunkMeshSets,
                ClusterCount = clusterCount,
                TreeCardCount = treeCardCount,
                CanopyCardCount = canopyPlaneCount,
                NearestDensity = nearestDensity,
                CandidateTotal = tileCandidateTotal,
                CandidatesCompleted = candidateIndex,
                StableCardRecords = stableCardRecords.ToArray(),
                GeometryOverloadState = continuation.GeometryOverloadState
            };
        }
    }
}
