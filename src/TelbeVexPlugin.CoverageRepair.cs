/*
 * Audits forest coverage one square sector at a time and queues repair cards where no accepted
 * card is close enough. Tiles feed sector keys into a lightweight queue, with a known-key set and
 * the generation epoch preventing duplicates. AdmitCoverageAuditJobs turns queued keys into
 * resumable grid jobs, and ProcessCoverageAuditQueue samples their cells under several per-step
 * budgets. Each gap cell queues a repair job, deduplicated by a cell key held in
 * _coverageRepairQueuedKeys. ProcessCoverageRepairQueue drains repair jobs under commit, count and
 * time caps, places a card directly or through a resumable coastal search, builds a repair tile
 * and requeues the card's sector. Any path that removes a repair job must also release its queued
 * key.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TelbeVex
{
    public sealed partial class TelbeVexPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Floors a world position into square cells no smaller than 4 m and packs the cell pair
        /// with TileKey. Example: x = 10, z = -1, cellSize 6 gives cellX 1 and cellZ -1, because
        /// FloorToInt(-0.17) is -1. A cellSize of 2 is raised to 4 first.
        /// </summary>
        private long CoverageRepairQueueKey(float x, float z, float cellSize)
        {
            float cell = Mathf.Max(4f, cellSize);
            int cellX = Mathf.FloorToInt(x / cell);
            int cellZ = Mathf.FloorToInt(z / cell);
            // Reuse the world-tile key shape so exact-duplicate repair
            // results collide.
            return TileKey(cellX, cellZ);
        }

        /// <summary>
        /// Frees a repair job's cell key so a later gap in the same cell can queue again. Every
        /// branch in ProcessCoverageRepairQueue that removes a job calls this before RemoveAt. A
        /// null job is ignored.
        /// </summary>
        private void ReleaseCoverageRepairQueueKey(CoverageRepairJob job)
        {
            if (job == null)
            {
                return;
            }
            _coverageRepairQueuedKeys.Remove(job.QueueKey);
        }

        // Continuous standard/dense sector audit. COVERED SECTORS ARE NOT
        // EXEMPT: every ring sector the tile overlaps is queued for a
        // rescan while its ring may still materialize. Scanning does NOT
        // depend on projected TileUsefulness -- a collapsed front band must
        // still be findable the frame it happens.
        private void ScanTileForCoverageHoles(
            ForestTile tile, ForestRing ring)
        {
            QueueCoverageSectorsForTile(tile, ring);
        }

        /// <summary>
        /// Edge length in metres of the sector grid for each ring. Handoff and Near share 48 m. Any
        /// ring not named here, such as Horizon, uses 192 m.
        /// </summary>
        private static float CoverageSectorSize(ForestRing ring)
        {
            if (ring == ForestRing.Handoff || ring == ForestRing.Near)
            {
                return 48f;
            }
            if (ring == ForestRing.Mid)
            {
                return 72f;
            }
            if (ring == ForestRing.Far)
            {
                return 128f;
            }
            return 192f;
        }

        /// <summary>
        /// The radius used when searching for the nearest accepted card from an audit cell. When
        /// nothing is found, the audit also records this radius as that cell's observed gap.
        /// </summary>
        private static float CoverageDetectionRadius(ForestRing ring)
        {
            // A sector is scanned while ANY part of it can still be within
            // retained range -- do not let the sector front edge fall
            // outside the fraction/front allowance.
            if (ring == ForestRing.Handoff) { return 72f; }
            if (ring == ForestRing.Near) { return 96f; }
            if (ring == ForestRing.Mid) { return 160f; }
            if (ring == ForestRing.Far) { return 256f; }
            return 384f;
        }

        /// <summary>
        /// Distance within which the nearest accepted card counts as covering a point. The
        /// BlackForest flag is tested first, so a mixed BlackForest/Mountain biome gets 0.75.
        /// Example: a ring maximum gap of 40 gives 30 in BlackForest, 34 in mountain biomes and 40
        /// elsewhere.
        /// </summary>
        private float CoverageTriggerGap(Heightmap.Biome biome, ForestRing ring)
        {
            float maxGap = RingMaximumCoverageGap(ring);
            if ((biome & Heightmap.Biome.BlackForest) != 0)
            {
                return maxGap * 0.75f;
            }
            else if (IsMountainBiomeB(biome))
            {
                return maxGap * 0.85f;
            }
            return maxGap;
        }

        /// <summary>
        /// Any Swamp or Ocean flag excludes the biome, even when it is combined with an accepted
        /// flag. Otherwise at least one of Meadows, Mountain or BlackForest must be set, so biomes
        /// such as Plains return false.
        /// </summary>
        private static bool IsCoverageRepairBiome(Heightmap.Biome biome)
        {
            if ((biome & (
                Heightmap.Biome.Swamp |
                Heightmap.Biome.Ocean)) != 0)
            {
                return false;
            }
            return (biome & (
                Heightmap.Biome.Meadows |
                Heightmap.Biome.Mountain |
                Heightmap.Biome.BlackForest)) != 0;
        }

        /// <summary>
        /// For every ring, covers the tile's square with that ring's sector grid and enqueues only
        /// the sectors whose centre distance selects that ring. One tile can therefore feed sectors
        /// into several rings.
        /// </summary>
        private void QueueCoverageSectorsForTile(
            ForestTile tile, ForestRing nominalRing)
        {
            if (tile == null || !ContinuousForestCoverageEnabled())
            {
                return;
            }
            // The tile origin is its index times its size. Example: TileX 1 with Size 64 starts at
            // x = 64. With 48 m Near sectors, firstX = 1, and for a small positive sink lastX =
            // floor((128 - sink)/48) = 2.
            float tileMinX = tile.TileX * tile.Size;
            float tileMinZ = tile.TileZ * tile.Size;
            for (int ringIndex = 0; ringIndex < ForestRingCount; ringIndex++)
            {
                ForestRing scanRing = (ForestRing)ringIndex;
                float sectorSize = CoverageSectorSize(scanRing);
                int firstX = Mathf.FloorToInt(tileMinX / sectorSize);
                int firstZ = Mathf.FloorToInt(tileMinZ / sectorSize);
                // Owner-aligned last sector: use the inclusive far edge,
                // pulled in slightly so an exact boundary stays in this tile.
                int lastX = Mathf.FloorToInt(
                    (tileMinX + tile.Size - TreeCardMeshBottomSink) / sectorSize);
                int lastZ = Mathf.FloorToInt(
                    (tileMinZ + tile.Size - TreeCardMeshBottomSink) / sectorSize);
                for (int sectorZ = firstZ; sectorZ <= lastZ; sectorZ++)
                {
                    for (int sectorX = firstX; sectorX <= lastX; sectorX++)
                    {
                        float sectorCenterX = (sectorX + 0.5f) * sectorSize;
                        float sectorCenterZ = (sectorZ + 0.5f) * sectorSize;
                        // The sector belongs to the scan ring its own
                        // DISTANCE from the anchor selects, not necessarily
                        // the tile's nominal ring. This lets an old
                        // far/horizon tile enqueue front-ring holes the far
                        // tile's own boundary scan missed.
                        if (RingForDistance(FlatDistance(
                            sectorCenterX, sectorCenterZ,
                            _buildAnchor.x, _buildAnchor.z)) == scanRing)
                        {
                            CoverageSectorKey key = new CoverageSectorKey(
                                sectorX, sectorZ, scanRing, _forestGenerationEpoch);
                            // Add fails for a key already known, so each sector, ring and epoch is
                            // queued once. Finishing an audit does not remove the key. Only
                            // cancellation at admission or RequeueCoverageSectorAt clears it,
                            // which lets the sector be queued again.
                            if (_coverageSectorKnownKeys.Add(key))
                            {
                                _coverageSectorLightweightQueue.Enqueue(key);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Turns queued sector keys into grid audit jobs until the active-job cap is reached. The
        /// cap is clamped to 1..8 and defaults to 2 when the config entry is null. Dropped keys
        /// leave the known set, so later tile scans can queue them again.
        /// </summary>
        private void AdmitCoverageAuditJobs()
        {
            int maxActive = _maximumActiveCoverageAuditJobs != null
                ? Mathf.Clamp(_maximumActiveCoverageAuditJobs.Value, 1, 8)
                : 2;
            while (_activeCoverageAuditJobs.Count < maxActive &&
                   _coverageSectorLightweightQueue.Count > 0)
            {
                CoverageSectorKey key = _coverageSectorLightweightQueue.Dequeue();
                // Keys from an earlier generation epoch are discarded and counted as cancelled
                // instead of being audited.
                if (key.Epoch != _forestGenerationEpoch)
                {
                    _coverageSectorKnownKeys.Remove(key);
                    _coverageAuditJobsCancelled++;
                    continue;
                }
                float size = CoverageSectorSize(key.Ring);
                float centerX = (key.X + 0.5f) * size;
                float centerZ = (key.Z + 0.5f) * size;
                // Skip sectors that went entirely out of retained range
                // while queued (the build moved).
                float distance = FlatDistance(
                    centerX, centerZ, _buildAnchor.x, _buildAnchor.z);
                // The retained window is widened by one sector on each side. Example: with
                // ContinuityStart 100, ContinuityEnd 500 and a 72 m sector, a centre distance from
                // 28 to 572 is admitted.
                if (distance < ContinuityStart() - size ||
                    distance > ContinuityEnd() + size)
                {
                    _coverageSectorKnownKeys.Remove(key);
                    _coverageAuditJobsCancelled++;
                    continue;
                }
                // Grid cells are 0.7 of the ring's maximum gap, but never smaller than 8 m, with
                // at least a 2x2 grid. Example: a 72 m sector with a 20 m gap gives 14 m cells,
                // ceil(72/14) = 6 and 36 cells.
                float cellSize = Mathf.Max(8f, RingMaximumCoverageGap(key.Ring) * 0.7f);
                int gridSide = Mathf.Max(2, Mathf.CeilToInt(size / cellSize));
                CoverageSectorJob job = new CoverageSectorJob
                {
                    Key = key,
                    CellCursor = 0,
                    CellCount = gridSide * gridSide,
                    GridSide = gridSide,
                    Dirty = true
                };
                _activeCoverageAuditJobs.Add(job);
                // These per-ring counters rise here and fall in ProcessCoverageAuditQueue as cells
                // are scanned and jobs finish.
                _activeCoverageSectorsByRing[(int)key.Ring]++;
                _coverageRemainingCellsByRing[(int)key.Ring] += job.CellCount;
            }
        }

        // Bounded audit driver: samples a resumable number of sector CELLS
        // when the forest stage reaches the coverage queue. The per-cell
        // candidate is regenerated from the stable seed, so a 192 m sector
        // with hundreds of candidates is one resumable cursor, never a
        // pre-built candidate list. Healthy-hit cells are counted and
        // discarded. Unresolved gaps enqueue exact-coordinate repair jobs
        // subject to coalescing.
        private void ProcessCoverageAuditQueue()
        {
            // No audit runs while an optional forest build is active or no surface provider
            // exists. Queued keys and jobs keep their state until then.
            if (_provider == null || _activeForestBuild != null ||
                !ContinuousForestCoverageEnabled())
            {
                return;
            }
            AdmitCoverageAuditJobs();
            if (_activeCoverageAuditJobs.Count == 0)
            {
                return;
            }

            // Cells per step are clamped to 4..128 and default to 24. Pressure mode lowers the
            // limit to at most 8, so a configured 24 becomes 8.
            int cellsPerStep = _coverageCellsPerResumableStep != null
                ? Mathf.Clamp(_coverageCellsPerResumableStep.Value, 4, 128)
                : 24;
            int stepLimit = _forestGenerationPressureMode
                ? Mathf.Min(8, cellsPerStep)
                : cellsPerStep;
            int stepCellsScanned = 0;
            int stepRepairJobsAdmitted = 0;
            int maxRepairJobsPerStep = _maximumCoverageRepairJobsAdmittedPerFrame != null
                ? Mathf.Clamp(_maximumCoverageRepairJobsAdmittedPerFrame.Value, 1, 8)
                : 1;
            // Intra-step grounding work budgets: terrain samples and slope
            // checks are capped per step in addition to the cell count.
            int stepStartTerrainSamples = _forestTerrainSamplesThisFrame;
            int stepStartSlopeChecks = _forestSlopeChecksThisFrame;
            int maxTerrainSamplesPerStep = _terrainGroundSamplesPerResumableStep != null
                ? Mathf.Clamp(_terrainGroundSamplesPerResumableStep.Value, 4, 128)
                : 24;
            int maxSlopeChecksPerStep = _slopeValidationsPerResumableStep != null
                ? Mathf.Clamp(_slopeValidationsPerResumableStep.Value, 2, 64)
                : 16;
            Stopwatch auditWatch = Stopwatch.StartNew();

            // Jobs are walked from the end so RemoveAt(jobIndex) never shifts a job still to be
            // visited. Both loops test the same four budgets, so a job can stop mid-grid and
            // resume from its cursor on a later call.
            for (int jobIndex = _activeCoverageAuditJobs.Count - 1;
                 jobIndex >= 0 &&
                 stepCellsScanned < stepLimit &&
                 _forestTerrainSamplesThisFrame - stepStartTerrainSamples <
                    maxTerrainSamplesPerStep &&
                 _forestSlopeChecksThisFrame - stepStartSlopeChecks <
                    maxSlopeChecksPerStep &&
                 !ForestGenerationFrameBudgetExpired();
                 jobIndex--)
            {
                CoverageSectorJob job = _activeCoverageAuditJobs[jobIndex];
                float sectorSize = CoverageSectorSize(job.Key.Ring);
                while (job.CellCursor < job.CellCount &&
                       stepCellsScanned < stepLimit &&
                       _forestTerrainSamplesThisFrame -
                           stepStartTerrainSamples < maxTerrainSamplesPerStep &&
                       _forestSlopeChecksThisFrame -
                           stepStartSlopeChecks < maxSlopeChecksPerStep &&
                       !ForestGenerationFrameBudgetExpired())
                {
                    // The cursor advances before the cell is checked, so rejected cells are still
                    // consumed. Cells are row-major: with GridSide 6, cellIndex 14 maps to x 2, z
                    // 2.
                    int cellIndex = job.CellCursor++;
                    int gridCellX = cellIndex % job.GridSide;
                    int gridCellZ = cellIndex / job.GridSide;
                    // Multiplication binds tighter than ^, so the ring term is multiplied first
                    // and then XORed into the cell index. The seed depends only on the sector,
                    // ring and cell, so a re-audit samples the same point and the repair job
                    // reuses it.
                    int stableSeed = HashCombine(
                        job.Key.X, job.Key.Z, cellIndex ^ (int)job.Key.Ring * 7919);
                    // The jitter is offset from 0.5 and scaled by the constant, then added to the
                    // cell centre in grid units.
                    float jitterX = (Hash01(stableSeed ^ 1013) - 0.5f) *
                        BlackForestStandardCellFractionThreshold;
                    float jitterZ = (Hash01(stableSeed ^ 2017) - 0.5f) *
                        BlackForestStandardCellFractionThreshold;
                    // Converts grid units to world metres. Example: key.X 3, gridCellX 2, GridSide
                    // 6, zero jitter and a 72 m sector give (3 + 2.5/6) × 72 = 246.
                    float sampleX = (job.Key.X + (gridCellX + 0.5f + jitterX) /
                        job.GridSide) * sectorSize;
                    float sampleZ = (job.Key.Z + (gridCellZ + 0.5f + jitterZ) /
                        job.GridSide) * sectorSize;
                    // Every cursor step counts as audited and reduces the remaining count, even
                    // when the cell is rejected below. The remaining count is floored at zero.
                    stepCellsScanned++;
                    _coverageAuditedCellsByRing[(int)job.Key.Ring]++;
                    _coverageRemainingCellsByRing[(int)job.Key.Ring] =
                        Math.Max(0L,
                            _coverageRemainingCellsByRing[(int)job.Key.Ring] - 1L);
                    // A terrain sample is charged for every cell, even when the distance test
                    // short-circuits before TrySample runs.
                    _forestTerrainSamplesThisFrame++;
                    float distance = FlatDistance(
                        sampleX, sampleZ, _buildAnchor.x, _buildAnchor.z);
                    WorldSurfaceSample sample;
                    // The distance test comes first, so cells outside the window cost no provider
                    // call. Unlike admission, this test has no one-sector margin.
                    if (distance < ContinuityStart() || distance > ContinuityEnd() ||
                        !_provider.TrySample(sampleX, sampleZ, out sample) ||
                        !sample.Valid ||
                        !IsCoverageRepairBiome(sample.Biome))
                    {
                        continue;
                    }
                    // The slope budget is charged only for cells that passed sampling and the
                    // biome check.
                    _forestSlopeChecksThisFrame++;
                    if (!CandidateSurfaceSupported(sample) ||
                        sample.SlopeDegrees >= BiomeMaxSlope(sample.Biome))
                    {
                        continue;
                    }
                    float waterLevel;
                    // A missing water level rejects the cell, as does ground lower than the water
                    // level plus the constant margin.
                    if (!TryGetWaterLevel(out waterLevel) ||
                        sample.GroundY < waterLevel + DefaultPlainsContinuousCoverage)
                    {
                        continue;
                    }
                    // Counts cells that reached the coverage test; the covered counter below
                    // counts the subset that passed it.
                    _ringValidCellsScanned[(int)job.Key.Ring]++;
                    float detectionRadius = CoverageDetectionRadius(job.Key.Ring);
                    float nearestCard;
                    bool hasAccepted = TryFindNearestAcceptedCoverageCard(
                        sampleX, sampleZ, sample.Biome, detectionRadius,
                        out nearestCard);
                    float triggerGap = CoverageTriggerGap(sample.Biome, job.Key.Ring);
                    // A card found within the trigger gap marks the cell healthy, and nothing more
                    // is kept for it.
                    if (hasAccepted && nearestCard <= triggerGap)
                    {
                        _ringCoveredCellsScanned[(int)job.Key.Ring]++;
                        continue;
                    }
                    job.UnresolvedGapCells++;
                    _coverageUnresolvedGapCells++;
                    _coverageUncoveredCellsByRing[(int)job.Key.Ring]++;
                    // When no card lies within the detection radius, the radius itself is recorded
                    // as the observed gap for the ring's maximum.
                    float observedGap = hasAccepted
                        ? nearestCard
                        : detectionRadius;
                    _ringLargestObservedCoverageGap[(int)job.Key.Ring] = Mathf.Max(
                        _ringLargestObservedCoverageGap[(int)job.Key.Ring],
                        observedGap);
                    // Once this step's repair cap is reached, later gap cells are still counted
                    // but not queued. The cursor has passed them, so only a re-audit of the sector
                    // revisits them.
                    if (stepRepairJobsAdmitted >= maxRepairJobsPerStep)
                    {
                        continue;
                    }
                    // Under pressure mode, Far and Horizon gaps are recorded but get no repair
                    // job.
                    if (_forestGenerationPressureMode &&
                        (job.Key.Ring == ForestRing.Far ||
                         job.Key.Ring == ForestRing.Horizon))
                    {
                        continue;
                    }
                    // The counter only rises when a new job was queued. A cell whose key is
                    // already taken returns false and does not use the step's allowance.
                    if (QueueCoverageRepairJob(
                        sampleX, sampleZ, job.Key.Ring, sample.Biome, stableSeed))
                    {
                        stepRepairJobsAdmitted++;
                    }
                }
                // A finished job is removed but its key stays in the known set, which keeps tile
                // scans from re-queuing the sector this epoch.
                if (job.CellCursor >= job.CellCount)
                {
                    job.Completed = true;
                    _activeCoverageSectorsByRing[(int)job.Key.Ring] =
                        Math.Max(0L, _activeCoverageSectorsByRing[(int)job.Key.Ring] - 1L);
                    _activeCoverageAuditJobs.RemoveAt(jobIndex);
                }
                else
                {
                    // Counts, per step, each visited job that was left unfinished by a budget.
                    _coverageAuditJobsRetained++;
                }
            }
            auditWatch.Stop();
            // This longest-slice metric is shared with the repair drain, which updates it the same
            // way.
            if (auditWatch.Elapsed.TotalMilliseconds >
                _forestLongestGroundingSliceMs)
            {
                _forestLongestGroundingSliceMs = (float)auditWatch.Elapsed.TotalMilliseconds;
            }
        }

        /// <summary>
        /// Returns true only when a new repair job was added. Deduplication uses cells half the
        /// trigger gap wide, at least 4 m. Example: a 30 m gap gives 15 m cells; x = 100 and x =
        /// 104 both map to cell 6 and collide, while x = 110 maps to cell 7.
        /// </summary>
        private bool QueueCoverageRepairJob(
            float x, float z, ForestRing ring, Heightmap.Biome biome,
            int stableSeed)
        {
            float triggerGap = CoverageTriggerGap(biome, ring);
            long queueKey = CoverageRepairQueueKey(
                x, z, Mathf.Max(4f, triggerGap * 0.5f));
            if (!_coverageRepairQueuedKeys.Add(queueKey))
            {
                // An active or already-queued repair for this exact cell
                // owns the key.
                return false;
            }
            // The coastal attempt budget is clamped to 4..96, defaulting to 32, and is stored as
            // the job's starting AttemptsRemaining.
            int maximumAttempts = _coastalSearchMaximumAttempts != null
                ? Mathf.Clamp(_coastalSearchMaximumAttempts.Value, 4, 96)
                : 32;
            // Jobs with Meadows or BlackForest flags use the resumable coastal search. Others,
            // such as Mountain only, get one direct placement attempt.
            _coverageRepairQueue.Add(new CoverageRepairJob
            {
                X = x,
                Z = z,
                Ring = ring,
                Biome = biome,
                QueueKey = queueKey,
                AttemptsRemaining = maximumAttempts,
                StableRepairSeed = stableSeed,
                CoastalAttemptCursor = 0,
                CoastalSearchActive = (biome &
                    (Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest)) != 0,
                QueuedRealtime = Time.realtimeSinceStartup
            });
            _ringRepairJobsPending[(int)ring]++;
            return true;
        }

        // LOW-priority repair queue, processed only in the forest stage and
        // only while no optional active-plane build is in flight.
        private void ProcessCoverageRepairQueue()
        {
            // Runs only with queued repairs, below the frame's commit cap, and while no optional
            // build is active.
            if (_coverageRepairQueue.Count == 0)
            {
                return;
            }
            // A side commit mid-pass must not be followed by another full
            // repair transaction this frame.
            int maxCommitsPerFrame = _maximumCompletedForestTileCommitsPerFrame != null
                ? Mathf.Clamp(
                    _maximumCompletedForestTileCommitsPerFrame.Value, 1, 4)
                : 1;
            // Side commits already made this frame count against the same cap, so the repair drain
            // yields when they have used it up.
            if (_forestCompletedTileCommitsThisFrame >= maxCommitsPerFrame)
            {
                return;
            }
            if (_activeForestBuild != null)
            {
                // Optional standard/dense detail is materializing this
                // frame. Repair jobs stay QUEUED with full attempt state
                // until a quiet frame admits them.
                // _cardsBlockedByOptionalDefer counts the yield so the
                // heartbeat can show the two queues contending.
                _cardsBlockedByOptionalDefer++;
                return;
            }
            int maxRepairJobsPerStep = _maximumCoverageRepairJobsAdmittedPerFrame != null
                ? Mathf.Clamp(
                    _maximumCoverageRepairJobsAdmittedPerFrame.Value, 1, 8)
                : 1;
            int maximumHardJobs = _coverageRepairHardJobsPerFrame != null
                ? Mathf.Clamp(_coverageRepairHardJobsPerFrame.Value, 1, 4)
                : 1;
            // Hard attempts per call are limited by both the repair-job cap and the hard-job cap,
            // whichever is lower.
            int maximumHardJobsFinal = Mathf.Min(maxRepairJobsPerStep, maximumHardJobs);
            int maximumCardsAccepted = _maximumCoverageRepairCardsCommittedPerFrame != null
                ? Mathf.Clamp(_maximumCoverageRepairCardsCommittedPerFrame.Value, 1, 4)
                : 1;
            // The repair drain is ALSO bounded by the one shared CPU frame
            // cap: a previously heavy optional build consumes the frame's
            // budget first, and repair jobs then defer (the cap must not
            // double when both queues have work).
            float maximumElapsedMs = Mathf.Min(
                _coverageRepairTimeBudgetMs != null
                    ? Mathf.Clamp(_coverageRepairTimeBudgetMs.Value, 0.05f, 2.0f)
                    : 0.35f,
                _forestCurrentCpuBudgetMs);
            // The coalescing delay is floored at zero and defaults to 0.3 s.
            float coalescingSeconds = _repairChunkRebuildCoalescingSeconds != null
                ? Mathf.Max(0f, _repairChunkRebuildCoalescingSeconds.Value)
                : 0.3f;
            int hardAttemptsThisStep = 0;
            int cardsAcceptedThisStep = 0;
            Stopwatch repairWatch = Stopwatch.StartNew();
            // Walks from the end so removals don't shift unvisited jobs. Jobs skipped for pressure
            // or coalescing do not count as hard attempts. A call stops at the first exhausted
            // limit: hard attempts, cards accepted, this drain's elapsed milliseconds, or the
            // shared frame budget.
            for (int jobIndex = _coverageRepairQueue.Count - 1;
                 jobIndex >= 0 &&
                 hardAttemptsThisStep < maximumHardJobsFinal &&
                 cardsAcceptedThisStep < maximumCardsAccepted &&
                 repairWatch.Elapsed.TotalMilliseconds < maximumElapsedMs &&
                 !ForestGenerationFrameBudgetExpired();
                 jobIndex--)
            {
                CoverageRepairJob job = _coverageRepairQueue[jobIndex];
                // Jobs whose biome IsSwampBiome reports are dropped without any placement attempt.
                if (IsSwampBiome(job.Biome))
                {
                    ReleaseCoverageRepairQueueKey(job);
                    _coverageRepairQueue.RemoveAt(jobIndex);
                    _ringRepairJobsPending[(int)job.Ring] = Math.Max(
                        0L, _ringRepairJobsPending[(int)job.Ring] - 1L);
                    continue;
                }
                if (_forestGenerationPressureMode &&
                    (job.Ring == ForestRing.Far ||
                     job.Ring == ForestRing.Horizon))
                {
                    continue;
                }
                // Coalescing window: a freshly queued repair waits before
                // it is attempted.
                if (Time.realtimeSinceStartup - job.QueuedRealtime <
                    coalescingSeconds)
                {
                    continue;
                }
                // The attempt is charged before the coverage check, so a job that turns out to be
                // already covered still uses one hard slot.
                hardAttemptsThisStep++;
                float nearestCardDistance;
                // If a primary card already sits within the trigger gap, the repair is no longer
                // needed and the job is dropped.
                if (HasPrimaryCoverageCardWithin(
                    job.X, job.Z, job.Biome,
                    CoverageTriggerGap(job.Biome, job.Ring),
                    out nearestCardDistance))
                {
                    ReleaseCoverageRepairQueueKey(job);
                    _coverageRepairQueue.RemoveAt(jobIndex);
                    _ringRepairJobsPending[(int)job.Ring] = Math.Max(
                        0L, _ringRepairJobsPending[(int)job.Ring] - 1L);
                    continue;
                }
                int stableRepairSeed = job.StableRepairSeed;
                ForestPlacementKind kind =
                    CardPlacementKindForBiome(job.Biome);
                // Density is resolved once per job and cached across frames. It falls back to 0.5
                // when there is no provider or no valid sample. Example: density 0.8 with
                // multiplier 1.5 clamps to 1.0.
                if (!job.DensityResolved)
                {
                    job.Density = 0.5f;
                    if (_provider != null)
                    {
                        WorldSurfaceSample densitySample;
                        if (_provider.TrySample(
                            job.X, job.Z, out densitySample) && densitySample.Valid)
                        {
                            job.Density = Mathf.Clamp01(
                                densitySample.ForestDensity *
                                ForestDensityMultiplier());
                        }
                    }
                    job.DensityResolved = true;
                    _forestTerrainSamplesThisFrame++;
                }
                float stableDensity = job.Density;
                float candidateDistance = FlatDistance(
                    job.X, job.Z, _buildAnchor.x, _buildAnchor.z);
                float candidateHeight; float candidateWidth; int candidateAtlasIndex;
                // Size and atlas index come from the stable seed, density and distance, so every
                // retry proposes the same card.
                ComputeCandidateCardSize(
                    stableDensity, job.Biome, stableRepairSeed,
                    candidateDistance, out candidateHeight, out candidateWidth,
                    out candidateAtlasIndex);
                bool foundSide = false;
                float finalX = job.X;
                float finalZ = job.Z;
                float finalDistance = FlatDistance(
                    job.X, job.Z, _buildAnchor.x, _buildAnchor.z);
                // Carry the final grounded sample's biome forward, so a
                // coastal recovery that lands across a biome boundary is
                // recorded with the accepted ground's biome.
                Heightmap.Biome finalBiome = job.Biome;
                PlacementValidationResult repairValidation =
                    default(PlacementValidationResult);
                if (job.CoastalSearchActive)
                {
                    // Bounded resumable coastal recovery: at most
                    // maximumAttempts total, at most
                    // attemptsPerResumableStep per work item, expanding
                    // bands, halting the instant a valid target is found.
                    WorldSurfaceSample coastalWorkspaceSample;
                    foundSide = TryStepCoverageCoastalRecovery(
                        job, candidateHeight, candidateWidth, kind,
                        out finalX, out finalZ,
                        out finalDistance, out coastalWorkspaceSample,
                        out repairValidation);
                    // On success, the biome of the sample that passed is used instead of the
                    // queued one.
                    if (foundSide)
                    {
                        finalBiome = coastalWorkspaceSample.Biome;
                    }
                }
                else
                {
                    // A non-coastal job gets exactly one validation. Setting AttemptsRemaining to
                    // 0 ensures a failure drops it below.
                    _forestFootprintChecksThisFrame++;
                    foundSide = ValidateAndLockCardToVisibleGround(
                        job.Biome, job.X, job.Z, candidateWidth, candidateHeight,
                        finalDistance, kind, out repairValidation);
                    job.AttemptsRemaining = 0;
                }
                ForestTile repairTile;
                long repairTileKey;
                int repairTreeCount;
                // A tile is built only after a placement passes validation. If the build fails,
                // the job takes the failure branch.
                if (foundSide && TryBuildCoverageRepairTile(
                    finalX, finalZ, repairValidation,
                    finalBiome, kind, finalDistance, stableDensity,
                    candidateHeight, candidateWidth, candidateAtlasIndex,
                    out repairTile,
                    out repairTileKey, out repairTreeCount))
                {
                    _forestTiles[repairTileKey] = repairTile;
                    ActivatePrimaryCoverageRecord(
                        finalX, finalZ, finalBiome);
                    _activeTreePlanesReported += repairTreeCount;
                    _forestPlanesAddedThisUpdate += repairTreeCount;
                    ReleaseCoverageRepairQueueKey(job);
                    _coverageRepairQueue.RemoveAt(jobIndex);
                    _ringRepairJobsPending[(int)job.Ring] = Math.Max(
                        0L, _ringRepairJobsPending[(int)job.Ring] - 1L);
                    _ringRepairsAccepted[(int)job.Ring]++;
                    _coverageRepairCardsAccepted++;
                    if ((job.Biome & Heightmap.Biome.BlackForest) != 0)
                    {
                        _blackForestCoverageFallbackAccepted++;
                    }
                    cardsAcceptedThisStep++;
                    // This shared counter is the one tested at the top, so later repair calls in
                    // the same frame stop once the commit cap is reached.
                    _forestCompletedTileCommitsThisFrame++;
                    // Re-audit the sector the ACCEPTED CARD itself lives
                    // in; a coastal recovery can move it into a different
                    // sector than the one that queued the repair.
                    RequeueCoverageSectorAt(
                        finalX, finalZ, job.Ring);
                }
                else
                {
                    // Non-coastal jobs end after one failure. Coastal jobs end once their cursor
                    // reaches the configured attempt maximum. Otherwise they stay queued with the
                    // AttemptsRemaining and cursor that TryStepCoverageCoastalRecovery left, and
                    // resume on a later call.
                    if (!job.CoastalSearchActive ||
                        job.CoastalAttemptCursor >=
                            (_coastalSearchMaximumAttempts != null
                                ? _coastalSearchMaximumAttempts.Value
                                : 32))
                    {
                        job.AttemptsRemaining = 0;
                    }
                    if (job.AttemptsRemaining <= 0)
                    {
                        ReleaseCoverageRepairQueueKey(job);
                        _coverageRepairQueue.RemoveAt(jobIndex);
                        _ringRepairJobsPending[(int)job.Ring] = Math.Max(
                            0L, _ringRepairJobsPending[(int)job.Ring] - 1L);
                        // Counts repairs that ran out of attempts without placing a card.
                        _ringRepairRetriesExhausted[(int)job.Ring]++;
                    }
                }
            }
            repairWatch.Stop();
            float repairElapsedMs = (float)repairWatch.Elapsed.TotalMilliseconds;
            if (repairElapsedMs > _forestLongestGroundingSliceMs)
            {
                _forestLongestGroundingSliceMs = repairElapsedMs;
            }
        }

        // One bounded coastal-search increment for a repair job: advance at
        // most attemptsPerResumableStep (band, angular) pairs from the job's
        // cursor, expanding bands outward, stopping the moment a valid
        // grounded target is found. Retained state belongs to the queued
        // repair job record; no candidate/path buffer lives across frames.
        private bool TryStepCoverageCoastalRecovery(
            CoverageRepairJob job, float height, float width,
            ForestPlacementKind kind,
            out float finalX, out float finalZ, out float finalDistance,
            out WorldSurfaceSample finalSample,
            out PlacementValidationResult validation)
        {
            // The outputs are preset to the job's own point so they are defined when the search
            // fails.
            finalX = job.X;
            finalZ = job.Z;
            finalDistance = FlatDistance(job.X, job.Z, _buildAnchor.x, _buildAnchor.z);
            finalSample = default(WorldSurfaceSample);
            validation = default(PlacementValidationResult);

            int maximumAttempts = _coastalSearchMaximumAttempts != null
                ? Mathf.Clamp(_coastalSearchMaximumAttempts.Value, 4, 96)
                : 32;
            int angularSamples = _coastalSearchAngularSamples != null
                ? Mathf.Clamp(_coastalSearchAngularSamples.Value, 4, 32)
                : 16;
            int attemptsPerStep = _coastalSearchAttemptsPerResumableStep != null
                ? Mathf.Clamp(
                    _coastalSearchAttemptsPerResumableStep.Value, 1, 16)
                : 4;
            if (_forestGenerationPressureMode)
            {
                // Generation-stall guard: one candidate per frame while
                // generation is under pressure (per-attempt cost is a
                // terrain sample + water read + footprint validation).
                attemptsPerStep = 1;
            }
            float searchRadius = _coastalDryLandSearchRadius != null
                ? Mathf.Clamp(_coastalDryLandSearchRadius.Value, 8f, 192f)
                : 96f;
            // Band count is the attempt budget divided by angular samples, rounded up. Example: 32
            // attempts and 16 angles give 2 bands, at 48 m and 96 m for a 96 m radius. With 40
            // attempts there are 3 bands, at 32, 64 and 96 m, and the last band gets only 8
            // angles.
            int bands = Mathf.Max(
                1, Mathf.CeilToInt((float)maximumAttempts / angularSamples));
            // Deterministic, stable starting angle per repair job.
            float stableAngle = Hash01(job.StableRepairSeed ^ 99173) *
                Mathf.PI * 2f;
            int stepAttemptsRemaining = attemptsPerStep;
            while (job.CoastalAttemptCursor < maximumAttempts &&
                   stepAttemptsRemaining > 0 &&
                   !ForestGenerationFrameBudgetExpired())
            {
                // The flat cursor decodes to an angle within a band and a band index, so
                // consecutive attempts circle one band before moving outward.
                int flatAttempt = job.CoastalAttemptCursor++;
                stepAttemptsRemaining--;
                int angleIndex = flatAttempt % angularSamples;
                int bandIndex = flatAttempt / angularSamples;
                float bandFraction = (bandIndex + 1f) / bands;
                float bandDistance = searchRadius * bandFraction;
                // Angles are evenly spaced around the circle, starting from the job's stable
                // angle.
                float angle = stableAngle +
                    angleIndex * (Mathf.PI * 2f / angularSamples);
                float sampleX = job.X + Mathf.Cos(angle) * bandDistance;
                float sampleZ = job.Z + Mathf.Sin(angle) * bandDistance;
                float sampleDistance = FlatDistance(
                    sampleX, sampleZ, _buildAnchor.x, _buildAnchor.z);
                // Terrain and slope budgets are charged for every attempt, including ones rejected
                // below.
                _forestTerrainSamplesThisFrame++;
                _forestSlopeChecksThisFrame++;
                WorldSurfaceSample sample;
                float waterLevel;
                if (_provider == null ||
                    !_provider.TrySample(sampleX, sampleZ, out sample) ||
                    !sample.Valid ||
                    // A redirected side sample from a DIFFERENT
                    // biome family must not be accepted as the
                    // original target: require the same compatible
                    // biome family the repair was queued for.
                    !CoverageBiomesMatch(sample.Biome, job.Biome) ||
                    !CandidateSurfaceSupported(sample) ||
                    sample.SlopeDegrees >= BiomeMaxSlope(sample.Biome) ||
                    !TryGetWaterLevel(out waterLevel) ||
                    sample.GroundY < waterLevel + DefaultPlainsContinuousCoverage)
                {
                    continue;
                }
                _forestFootprintChecksThisFrame++;
                PlacementValidationResult bandValidation;
                // Only a sample that passes every cheap filter pays for footprint validation. The
                // first success ends the search.
                if (ValidateAndLockCardToVisibleGround(
                    sample.Biome, sampleX, sampleZ, width, height,
                    sampleDistance, kind, out bandValidation))
                {
                    finalX = sampleX;
                    finalZ = sampleZ;
                    finalDistance = sampleDistance;
                    finalSample = sample;
                    validation = bandValidation;
                    _coastalLandRecoveryAccepted++;
                    _coverageCoastalRecoveriesAccepted++;
                    return true;
                }
            }
            // job.CoastalAttemptCursor advance is the resumable state for
            // the next frame; attempts remaining equal the unexhausted
            // difference.
            job.AttemptsRemaining = maximumAttempts - job.CoastalAttemptCursor;
            return false;
        }

        /// <summary>
        /// Builds the key from the ring passed in and the current epoch, rather than from the ring
        /// the position's distance would select.
        /// </summary>
        private void RequeueCoverageSectorAt(
            float x, float z, ForestRing ring)
        {
            float size = CoverageSectorSize(ring);
            CoverageSectorKey key = new CoverageSectorKey(
                Mathf.FloorToInt(x / size),
                Mathf.FloorToInt(z / size),
                ring,
                _forestGenerationEpoch);
            // Force a fresh audit even though the sector may already have
            // been audited, since the old audit's candidates were sampled
            // BEFORE this accepted card existed.
            _coverageSectorKnownKeys.Remove(key);
            // After the Remove, this Add always succeeds, so the key is enqueued even if an
            // earlier copy is still waiting, and each copy is admitted as its own audit job.
            if (_coverageSectorKnownKeys.Add(key))
            {
                _coverageSectorLightweightQueue.Enqueue(key);
            }
        }
    }
}
