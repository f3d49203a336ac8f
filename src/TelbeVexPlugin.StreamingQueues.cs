/*
 * Schedules the plugin's per-frame streaming work: building forest tiles, retiring them, and
 * queueing and building far-terrain tiles, each under its own time and count limits.
 * UpdateForestGenerationPressureMode turns frame time, movement and last-frame generation cost
 * into a pressure flag with a recovery delay, and CurrentForestGenerationCpuBudgetMs reads that
 * flag to choose a CPU budget. ProcessForestStreaming picks the highest-scoring job for the
 * current epoch from _forestAddQueue, then either restores the tile from cache or starts one
 * resumable build coroutine. QueueTerrainTiles and SyncTerrainTilesIncremental fill _terrainQueue
 * and _terrainQueuedKeys around _buildAnchor, and ProcessTerrainQueue drains them. Two self-tests
 * run once each and only write to the log.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TelbeVex
{
    public sealed partial class TelbeVexPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Picks the per-frame generation budget in milliseconds. With the adaptive forest budget
        /// enabled it defers to CurrentForestGenerationCpuBudgetMs. Otherwise it uses the fixed
        /// config value (2 ms by default), unless the high-preset governor is active, in which case
        /// the governor's figure is used, floored at 0.05 ms so a budget never reaches zero.
        /// </summary>
        private float EffectiveForestGenerationBudgetMs()
        {
            if (_enableAdaptiveForestGenerationBudget != null && _enableAdaptiveForestGenerationBudget.Value)
            {
                return CurrentForestGenerationCpuBudgetMs();
            }

            if (!AdaptiveHighPresetGovernorActive())
            {
                return _forestGenerationTimeBudgetMs == null ? 2f : _forestGenerationTimeBudgetMs.Value;
            }

            return Mathf.Max(0.05f, _adaptiveEffectiveGenerationBudgetMs);
        }

        /// <summary>
        /// Keeps _forestGenerationPressureMode on while any pressure trigger fires, and for a
        /// recovery delay after the last trigger. Example with the default 1 s delay: after the
        /// final slow frame, about 60 calm frames at 60 fps must pass before the mode clears.
        /// </summary>
        private void UpdateForestGenerationPressureMode()
        {
            float frameMs = Time.unscaledDeltaTime * 1000f;
            float target = _generationTargetFrameTimeMs == null ? 16.67f : _generationTargetFrameTimeMs.Value;

            // A frame counts as slow when it exceeds GoldenMountainSupportMaximumQuadWidth. Three
            // slow frames in a row are needed before the streak counts as pressure, and one fast
            // frame resets the streak to zero.
            if (frameMs > GoldenMountainSupportMaximumQuadWidth)
            {
                _forestPressureSlowFrameStreak++;
            }
            else
            {
                _forestPressureSlowFrameStreak = 0;
            }

            // Movement counts as pressure when flat speed is above 7, camera turn speed is above
            // 90, or a teleport was flagged this frame.
            bool movementActive = _streamingVelocityFlat.magnitude > 7f || _forestCameraAngularSpeed > 90f || _forestTeleportPressureThisFrame;
            // Generation counts as over budget when it ran past the current CPU budget (never
            // judged against less than 0.1 ms), or when mesh uploads took more than 2 ms.
            bool genOverBudget = _forestGenerationTimeThisFrameMs > Mathf.Max(0.1f, _forestCurrentCpuBudgetMs) || _forestMeshUploadTimeThisFrameMs > 2f;
            // Frame-time pressure is stored separately and is not one of the triggers below.
            // CurrentForestGenerationCpuBudgetMs still drops to the movement budget whenever it is
            // set.
            _forestFrameTimePressure = frameMs > target;
            bool pressure = _forestPressureSlowFrameStreak >= 3 || movementActive || genOverBudget || AdaptiveGenerationCoolingDown();
            if (pressure)
            {
                _forestGenerationPressureMode = true;
                // Every pressured frame restarts the full recovery countdown. The configured delay
                // is floored at 0.1 s.
                _forestGenerationPressureRecoveryRemaining = _generationBudgetRecoveryDelaySeconds == null ? 1f : Mathf.Max(0.1f, _generationBudgetRecoveryDelaySeconds.Value);
            }
            else if (_forestGenerationPressureMode)
            {
                // The countdown runs only on calm frames while the mode is on. A negative delta
                // time cannot add time back.
                _forestGenerationPressureRecoveryRemaining -= Mathf.Max(0f, Time.unscaledDeltaTime);
                if (_forestGenerationPressureRecoveryRemaining <= 0f)
                {
                    _forestGenerationPressureMode = false;
                }
            }

            // The garbage-collector sampling below runs only when debug display is enabled.
            if (_showDebug == null || !_showDebug.Value)
            {
                return;
            }

            long gc = GC.GetTotalMemory(false);
            // A start time of zero or less means no sampling window has begun yet, so this call
            // only records the baseline.
            if (_forestGcSecondStartedRealtime <= 0f)
            {
                _forestGcSecondStartedRealtime = Time.realtimeSinceStartup;
                _forestGcBytesAtSecondStart = gc;
            }
            else if (Time.realtimeSinceStartup - _forestGcSecondStartedRealtime >= 1f)
            {
                // Reports how many bytes the managed heap grew over roughly one second. The value
                // is clamped at zero because a collection during the window can shrink the total.
                _forestGcAllocationsThisSecond = Math.Max(0L, gc - _forestGcBytesAtSecondStart);
                _forestGcBytesAtSecondStart = gc;
                _forestGcSecondStartedRealtime = Time.realtimeSinceStartup;
            }
        }

        /// <summary>
        /// Chooses a CPU budget by checking rules in a fixed order, and the first match wins:
        /// adaptive off uses the fixed budget (2 ms), the startup hitch guard uses 0.5 ms, pressure
        /// uses 0.4 ms, standing still uses 1.5 ms, and anything else uses 1 ms. The defaults shown
        /// apply when a config entry is missing.
        /// </summary>
        private float CurrentForestGenerationCpuBudgetMs()
        {
            if (_enableAdaptiveForestGenerationBudget == null || !_enableAdaptiveForestGenerationBudget.Value)
            {
                return _forestGenerationTimeBudgetMs == null ? 2f : _forestGenerationTimeBudgetMs.Value;
            }

            if (StartupHitchGuardActive())
            {
                return _startupForestGenerationCpuBudgetMs == null ? 0.5f : _startupForestGenerationCpuBudgetMs.Value;
            }

            if (_forestGenerationPressureMode || _forestFrameTimePressure)
            {
                return _movementPressureForestGenerationCpuBudgetMs == null ? 0.4f : _movementPressureForestGenerationCpuBudgetMs.Value;
            }

            // Standing still means flat speed below 0.25 and camera turn speed below 8. Values
            // between these and the movement-pressure thresholds fall through to the normal
            // budget.
            bool stationary = _streamingVelocityFlat.magnitude < 0.25f && _forestCameraAngularSpeed < 8f;
            if (stationary)
            {
                return _stationaryForestGenerationCpuBudgetMs == null ? 1.5f : _stationaryForestGenerationCpuBudgetMs.Value;
            }

            return _normalForestGenerationCpuBudgetMs == null ? 1f : _normalForestGenerationCpuBudgetMs.Value;
        }

        private bool ForestGenerationFrameBudgetExpired()
        {
            // Returns false when no frame stopwatch exists. Otherwise it compares elapsed time
            // against _forestCurrentCpuBudgetMs, not against the budgetMs that
            // ProcessForestStreaming computes locally.
            return _forestFrameBudgetStopwatch != null && _forestFrameBudgetStopwatch.Elapsed.TotalMilliseconds >= _forestCurrentCpuBudgetMs;
        }

        private int EffectiveMaximumChunkActivationsPerFrame()
        {
            // The outer floor of 1 means a zero or negative config value still allows one
            // activation per frame.
            int governed = AdaptiveHighPresetGovernorActive() ? Mathf.Max(1, _adaptiveEffectiveChunkActivations) : (_maxChunkActivationsPerFrame == null ? 8 : _maxChunkActivationsPerFrame.Value);
            return Mathf.Max(1, governed);
        }

        private bool AdaptiveGenerationCoolingDown()
        {
            // Always false when the high-preset governor is off, whatever the cooldown timers
            // hold.
            return AdaptiveHighPresetGovernorActive() && (_adaptiveHardSpikeCooldownRemaining > 0f || _adaptiveBuildOverrunCooldownRemaining > 0f);
        }

        private bool ShouldDeferReinforcementForPerformance(ForestAddJob job)
        {
            // Only reinforcement jobs can be deferred, and only while the governor is active.
            if (job == null || !job.IsReinforcement || !AdaptiveHighPresetGovernorActive()) return false;
            // When the config entry is missing, the defer threshold falls back to
            // BlackForestStandardCellFractionThreshold. A job is deferred once adaptive pressure
            // reaches or passes that threshold.
            float deferPressure = _adaptiveReinforcementDeferPressure == null ? BlackForestStandardCellFractionThreshold : _adaptiveReinforcementDeferPressure.Value;
            return _adaptivePressure >= deferPressure;
        }

        private bool ForestAtlasMaterialsReady()
        {
            // Both are required: a material object alone is not enough unless the cutout-validity
            // flag is also set.
            return _treeCardMaterial != null && _treeCardCutoutMaterialValid;
        }

        private int SumRingVisibleChunks()
        {
            int total = 0;
            for (int i = 0; i < ForestRingCount; i++)
            {
                total += _ringVisibleChunkCounts[i];
            }

            return total;
        }

        /// <summary>
        /// Walks every live tile and places it in a ring by flat distance from _buildAnchor to the
        /// tile centre, so the count reflects the current anchor. The cost grows with the tile
        /// count on every call.
        /// </summary>
        private int HandoffActiveTileCount()
        {
            int total = 0;
            foreach (ForestTile tile in _forestTiles.Values)
            {
                if (tile == null) continue;
                float distance = FlatDistance(_buildAnchor.x, _buildAnchor.z, tile.Center.x, tile.Center.z);
                if (RingForDistance(distance) == ForestRing.Handoff) total++;
            }

            return total;
        }

        private int HandoffPendingGenerationCount()
        {
            int total = 0;
            for (int i = 0; i < _forestAddQueue.Count; i++)
            {
                // Uses the distance stored in each job when it was queued, not one recomputed
                // against the current anchor.
                if (RingForDistance(_forestAddQueue[i].Distance) == ForestRing.Handoff) total++;
            }

            return total;
        }

        private string BuildHandoffDiagnosticsLine1()
        {
            int active = HandoffActiveTileCount();
            int pending = HandoffPendingGenerationCount();
            // Scanned valid cells minus covered cells, clamped so the value is never negative.
            long uncovered = Mathf.Max(0, (int)(_ringValidCellsScanned[(int)ForestRing.Handoff] - _ringCoveredCellsScanned[(int)ForestRing.Handoff]));
            return "Handoff active tiles: " + active + " | Pending generation: " + pending
                + " | Pending uploads: " + Mathf.Min(pending, MaximumMeshUploadsPerFrame())
                + " | Uncovered cells (scanned): " + uncovered;
        }

        private string BuildHandoffDiagnosticsLine2()
        {
            // Uses invariant-culture formatting so the log text keeps the same decimal separator
            // in every locale.
            return "Handoff largest current gap: " + _ringLargestObservedCoverageGap[(int)ForestRing.Handoff].ToString("F0", CultureInfo.InvariantCulture)
                + "m / limit " + RingMaximumCoverageGap(ForestRing.Handoff).ToString("F0", CultureInfo.InvariantCulture) + "m"
                + " | Repair jobs pending: " + _ringRepairJobsPending[(int)ForestRing.Handoff]
                + " | Repairs accepted: " + _ringRepairsAccepted[(int)ForestRing.Handoff]
                + " | Time since last primary progress: " + (Time.realtimeSinceStartup - _lastPrimaryProgressRealtime).ToString("F1", CultureInfo.InvariantCulture) + "s";
        }

        /// <summary>
        /// Reports coverage as OK only when the atlas is ready, at least one handoff tile is live,
        /// and no handoff generation or repair jobs are waiting.
        /// </summary>
        private bool HandoffActiveCoverageOk()
        {
            if (!ForestAtlasMaterialsReady()) return false;
            if (HandoffActiveTileCount() == 0) return false;
            if (HandoffPendingGenerationCount() > 0) return false;
            if (_ringRepairJobsPending[(int)ForestRing.Handoff] > 0) return false;
            return true;
        }

        /// <summary>
        /// Runs once per frame. It starts at most one resumable tile build, and can restore cached
        /// tiles until tileLimit is reached. Queued jobs are never dropped while the atlas is
        /// missing.
        /// </summary>
        private void ProcessForestStreaming()
        {
            if (!ForestAtlasMaterialsReady())
            {
                // Logs once each time the barrier is entered, not on every blocked frame.
                if (!_forestAtlasBarrierActive)
                {
                    _forestAtlasBarrierActive = true;
                    _forestAtlasBarrierEverActive = true;
                    Logger.LogInfo("[New Horizons Treelines] FOREST ATLAS BARRIER ACTIVE -- forest tile generation paused, " +
                        _forestAddQueue.Count + " job(s) remain queued (not built, not marked complete) until the tree atlas material is ready.");
                }
                return;
            }

            // A negative value means the atlas has never been ready. The first ready frame stamps
            // the time and restarts both startup stagger counters.
            if (_forestAtlasReadyRealtime < 0f)
            {
                _forestAtlasReadyRealtime = Time.realtimeSinceStartup;
                _startupForestBuildFrameCounter = 0;
                _startupTerrainBuildFrameCounter = 0;
            }

            if (_forestAtlasBarrierActive)
            {
                _forestAtlasBarrierActive = false;
                Logger.LogInfo("[New Horizons Treelines] FOREST GENERATION RESUMED -- validated atlas materials passed the startup hitch guard.");
            }

            // These counters are reset before the early returns below, so a deferred or skipped
            // frame reports zero work.
            _forestChunksBuiltThisFrame = 0;
            _forestMeshesUploadedThisFrame = 0;
            _forestGenerationTimeThisFrameMs = 0f;
            _forestMeshUploadTimeThisFrameMs = 0f;
            _forestCacheActivationsThisFrame = 0;
            _forestCacheActivationsDeferredThisFrame = 0;
            _reinforcementJobsDeferredThisFrame = 0;
            _forestCandidatesProcessedThisFrame = 0;
            _forestGroundingSamplesThisFrame = 0;
            _forestMeshVerticesThisFrame = 0;

            // While a resumable build is in progress, no other job is chosen this frame.
            if (_activeForestBuild != null)
            {
                _forestActiveResumableJobs = 1;
                return;
            }

            if (StartupInitialDelayActive())
            {
                _startupForestFramesDeferred++;
                _cardsBlockedByBootstrapSafety++;
                _forestCurrentJobStage = "startup settle delay";
                return;
            }

            if (StartupHitchGuardActive())
            {
                // The stagger interval is clamped to 1..12 frames. Example with interval 2: the
                // counter goes 1 (defer), then 2 (build and reset), so the guard builds every
                // other frame. An interval of 1 builds every frame.
                int interval = _startupForestBuildIntervalFrames == null ? 2 : Mathf.Clamp(_startupForestBuildIntervalFrames.Value, 1, 12);
                _startupForestBuildFrameCounter++;
                if (_startupForestBuildFrameCounter < interval)
                {
                    _startupForestFramesDeferred++;
                    _cardsBlockedByBootstrapSafety++;
                    _forestCurrentJobStage = "startup stagger";
                    return;
                }

                _startupForestBuildFrameCounter = 0;
            }

            int visibleChunksAtFrameStart = 0;
            for (int i = 0; i < ForestRingCount; i++)
            {
                visibleChunksAtFrameStart += _ringVisibleChunkCounts[i];
            }

            float primaryIdle = Time.realtimeSinceStartup - _lastPrimaryProgressRealtime;
            float starvationLimit = _maximumPrimaryStarvationSeconds == null ? 1f : _maximumPrimaryStarvationSeconds.Value;
            // Bootstrap starts when no chunk is visible in any ring, or when primary coverage has
            // made no progress for longer than the starvation limit (1 s by default).
            bool bootstrap = visibleChunksAtFrameStart == 0 || primaryIdle > starvationLimit;
            _forestBootstrapActiveLastFrame = bootstrap;

            float frameMs = Time.unscaledDeltaTime * 1000f;
            float pauseLimit = _pauseGenerationAboveFrameTimeMs == null ? 40f : _pauseGenerationAboveFrameTimeMs.Value;
            bool stressPaused = frameMs > pauseLimit || AdaptiveGenerationCoolingDown();
            // A stressed frame skips generation unless bootstrap is active, and marks the next
            // frame to use the reduced slow-frame budget.
            if (stressPaused && !bootstrap)
            {
                _forestPausedPreviousFrame = true;
                return;
            }

            // The frame after a pause gets the smaller of the normal budget and the slow-frame
            // budget (0.5 ms by default).
            float budgetMs = _forestPausedPreviousFrame
                ? Mathf.Min(EffectiveForestGenerationBudgetMs(), _slowFrameGenerationBudgetMs == null ? 0.5f : _slowFrameGenerationBudgetMs.Value)
                : EffectiveForestGenerationBudgetMs();
            int meshUploadLimit = MaximumMeshUploadsPerFrame();
            // In bootstrap under stress, the budget and upload limit are raised to at least their
            // bootstrap minimums, so coverage still moves forward.
            if (stressPaused && bootstrap)
            {
                budgetMs = Mathf.Max(budgetMs, _bootstrapPrimaryGenerationBudgetMs == null ? 0.75f : _bootstrapPrimaryGenerationBudgetMs.Value);
                meshUploadLimit = Mathf.Max(meshUploadLimit, _bootstrapMeshUploadsPerFrame == null ? 1 : _bootstrapMeshUploadsPerFrame.Value);
            }
            _forestPausedPreviousFrame = false;
            int activationLimitThisFrame = EffectiveMaximumChunkActivationsPerFrame();
            // The safety cap is clamped to 1..2. Example: if TilesBuiltPerFrame returns 4 and the
            // cap is 2, tileLimit is 2. If it returns 0 or less, tileLimit is still 1.
            int tileCap = _maximumForestTileBuildsPerFrameSafetyCap == null ? 1 : Mathf.Clamp(_maximumForestTileBuildsPerFrameSafetyCap.Value, 1, 2);
            int tileLimit = Mathf.Min(Mathf.Max(1, TilesBuiltPerFrame()), tileCap);
            if (StartupHitchGuardActive())
            {
                tileLimit = 1;
                meshUploadLimit = Mathf.Min(meshUploadLimit, 1);
                activationLimitThisFrame = Mathf.Min(activationLimitThisFrame, 1);
            }

            // Outside bootstrap this is 0. In bootstrap, while progressSteps is below it, the loop
            // condition lets work continue past the time and upload limits. tileLimit and the
            // breaks inside the loop still bound the loop.
            int progressLimit = bootstrap ? (_minimumPrimaryProgressStepsPerFrame == null ? 1 : Mathf.Clamp(_minimumPrimaryProgressStepsPerFrame.Value, 1, 4)) : 0;
            int progressSteps = 0;
            Stopwatch sw = Stopwatch.StartNew();
            int uploadSteps = 0;
            int activationsThisFrame = 0;
            int tilesThisFrame = 0;
            // Per-ring plane counts are computed once here and reused for every budget below. They
            // are recomputed only after a tile is retired.
            _ringPlaneCountsCache = ComputeRingPlaneCounts();
            _currentBudgetStarvationDetected = false;
            UpdateRingSectorCoverageState();
            if (OptionalForestWorkAllowed())
            {
                QueueCoverageReinforcementJobs();
            }

            int activeBudgetTreeDiff;
            int activeBudgetCanopyDiff;
            // If the reported active plane totals drift from the actual card counts, they are
            // reset to the counted values. The warning is limited to one every 5 s.
            if (!ActiveBudgetAccountingOk(out activeBudgetTreeDiff, out activeBudgetCanopyDiff))
            {
                _activeTreePlanesReported = CountTreeCards();
                _activeCanopyPlanesReported = CountCanopyCards();
                _budgetReconciliationCorrections++;
                if (Time.realtimeSinceStartup - _lastBudgetAccountingWarningRealtime >= 5f)
                {
                    _lastBudgetAccountingWarningRealtime = Time.realtimeSinceStartup;
                    Logger.LogWarning("[New Horizons Treelines] ACTIVE BUDGET ACCOUNTING VIOLATION detected and corrected (tree diff " + activeBudgetTreeDiff + ", canopy diff " + activeBudgetCanopyDiff + ").");
                }
            }

            while (_forestAddQueue.Count > 0 && tilesThisFrame < tileLimit && ((sw.Elapsed.TotalMilliseconds < budgetMs && uploadSteps < meshUploadLimit) || progressSteps < progressLimit))
            {
                int selectedIndex = -1;
                float selectedScore = float.NegativeInfinity;
                // A linear scan each pass that skips jobs from an old epoch, skips cache restores
                // once the activation limit is reached, and skips deferred reinforcement. Because
                // the comparison is strict, a tie keeps the earliest job in the queue.
                for (int i = 0; i < _forestAddQueue.Count; i++)
                {
                    ForestAddJob candidate = _forestAddQueue[i];
                    if (candidate.Epoch != _forestGenerationEpoch)
                    {
                        continue;
                    }

                    if (activationsThisFrame >= activationLimitThisFrame && _forestTileCache.ContainsKey(candidate.Key))
                    {
                        _forestCacheActivationsDeferredThisFrame++;
                        _forestDeferredUploadsTotal++;
                        continue;
                    }

                    if (ShouldDeferReinforcementForPerformance(candidate))
                    {
                        _reinforcementJobsDeferredThisFrame++;
                        _cardsBlockedByReinforcementCap++;
                        continue;
                    }

                    float candidateScore = ComputeForestJobPriorityScore(candidate);
                    if (candidateScore > selectedScore)
                    {
                        selectedScore = candidateScore;
                        selectedIndex = i;
                    }
                }

                // Old-epoch jobs are purged only when no selectable job remains. The loop runs
                // backwards so RemoveAt never shifts an index it has yet to visit.
                if (selectedIndex < 0)
                {
                    for (int i = _forestAddQueue.Count - 1; i >= 0; i--)
                    {
                        if (_forestAddQueue[i].Epoch != _forestGenerationEpoch)
                        {
                            _forestAddJobsByKey.Remove(_forestAddQueue[i].Key);
                            _forestAddQueue.RemoveAt(i);
                            _forestCancelledObsoleteJobs++;
                            _forestCancelledJobsTotal++;
                        }
                    }

                    break;
                }

                // The chosen job leaves both the queue and the key index before any outcome, so a
                // failed restore or build does not leave it queued.
                ForestAddJob job = _forestAddQueue[selectedIndex];
                _forestAddQueue.RemoveAt(selectedIndex);
                _forestAddJobsByKey.Remove(job.Key);
                // A non-reinforcement job whose tile already exists is dropped here without
                // counting against tileLimit, and the loop moves on.
                if (!_forestTiles.ContainsKey(job.Key) || job.IsReinforcement)
                {
                    ForestTile restored;
                    if (!job.IsReinforcement && _forestTileCache.ContainsKey(job.Key) && TryRestoreForestTileFromCache(job.Key, job.Distance, out restored))
                    {
                        activationsThisFrame++;
                        _forestCacheActivationsThisFrame++;
                        _forestChunkActivationsThisFrame++;
                        tilesThisFrame++;
                        UpdateRingSectorCoverageState();
                        continue;
                    }

                    // Reinforcement replaces a live tile. The old tile is retired first and the
                    // plane counts are refreshed, so the new budgets no longer include the retired
                    // tile's planes.
                    if (job.IsReinforcement && _forestTiles.ContainsKey(job.Key))
                    {
                        RetireForestTile(job.Key, false);
                        _ringPlaneCountsCache = ComputeRingPlaneCounts();
                    }

                    ForestRing buildingRing = RingForDistance(job.Distance);
                    _lastBuiltTileRing = buildingRing;
                    _remainingTreeCardPlaneBudget = ComputeRingAwareTreeBudget(buildingRing, _ringPlaneCountsCache);
                    _remainingCanopyPlaneBudget = ComputeRingAwareCanopyBudget(buildingRing, _ringPlaneCountsCache);
                    // When both budgets are zero or less, the ring is recorded as starved, but the
                    // build is still started.
                    if (_remainingTreeCardPlaneBudget <= 0 && _remainingCanopyPlaneBudget <= 0)
                    {
                        _currentBudgetStarvationDetected = true;
                        _currentBudgetStarvationRing = buildingRing;
                        _cardsBlockedByRingReservation++;
                    }

                    _buildingReinforcementJob = job.IsReinforcement;
                    _buildingPrimaryCoverageJob = !job.IsReinforcement && (job.IsPrimaryCoverage || JobTargetsEmptyValidSector(job));
                    _forestActiveResumableJobs = 1;
                    _forestCurrentJobStage = "candidate generation " + job.X + "," + job.Z;
                    _forestCurrentlyBuildingTileKey = job.Key;
                    // Unity runs a coroutine synchronously up to its first yield, so that first
                    // slice counts toward the stopwatch time recorded below. The break means at
                    // most one resumable build is started per frame.
                    StartCoroutine(BuildForestTileJobResumable(job, buildingRing));
                    break;
                }
            }

            sw.Stop();
            // Records the frame's generation cost. UpdateForestGenerationPressureMode compares
            // this value with the CPU budget.
            _forestGenerationTimeThisFrameMs = (float)sw.Elapsed.TotalMilliseconds;
            UpdateRingSectorCoverageState();
            if (OptionalForestWorkAllowed())
            {
                QueueCoverageReinforcementJobs();
            }
            TryReportPostMeshGroundingEpochCompletion();
        }

        private void ProcessForestRetirement()
        {
            // Counters are reset even when the queue is empty, so diagnostics never show a
            // previous frame's work.
            _forestChunksRetiredThisFrame = 0;
            _forestRetirementTimeThisFrameMs = 0f;
            if (_forestRetirementQueue.Count == 0)
            {
                return;
            }

            float retirementBudgetMs = _forestRetirementTimeBudgetMs == null ? 1f : _forestRetirementTimeBudgetMs.Value;
            int maxPerFrame = _maxChunkDestructionsPerFrame == null ? 4 : _maxChunkDestructionsPerFrame.Value;
            if (AdaptiveHighPresetGovernorActive())
            {
                // Under the governor, pressure blends the limits toward 0.25 ms and one
                // destruction per frame. Example: a 1 ms budget and 4 tiles at pressure 0.5 become
                // 0.625 ms and RoundToInt(2.5) = 2 tiles.
                retirementBudgetMs = Mathf.Lerp(retirementBudgetMs, Mathf.Min(0.25f, retirementBudgetMs), _adaptivePressure);
                maxPerFrame = Mathf.Max(1, Mathf.RoundToInt(Mathf.Lerp(maxPerFrame, 1, _adaptivePressure)));
            }

            Stopwatch sw = Stopwatch.StartNew();
            int processed = 0;
            // The time check happens before each destruction, so a slow Destroy can push this
            // frame past the budget by one tile.
            while (_forestRetirementQueue.Count > 0 && processed < maxPerFrame && sw.Elapsed.TotalMilliseconds < retirementBudgetMs)
            {
                ForestTile tile = _forestRetirementQueue.Dequeue();
                tile.Destroy();
                processed++;
                _forestChunksRetiredThisFrame++;
            }

            sw.Stop();
            _forestRetirementTimeThisFrameMs = (float)sw.Elapsed.TotalMilliseconds;
        }

        private void ProcessTerrainQueue()
        {
            if (StartupHitchGuardActive())
            {
                // Terrain uses its own stagger counter, clamped to 1..30 frames and 6 by default.
                // Deferred frames are counted only when terrain work is actually waiting.
                int terrainInterval = _startupTerrainBuildIntervalFrames == null ? 6 : Mathf.Clamp(_startupTerrainBuildIntervalFrames.Value, 1, 30);
                _startupTerrainBuildFrameCounter++;
                if (_startupTerrainBuildFrameCounter < terrainInterval)
                {
                    if (_terrainQueue.Count > 0)
                    {
                        _startupTerrainFramesDeferred++;
                        _terrainBuildFramesDeferredForPerformance++;
                    }

                    return;
                }

                _startupTerrainBuildFrameCounter = 0;
            }

            // Under the governor, terrain building pauses entirely during a cooldown or when
            // pressure is 0.75 or higher.
            if (AdaptiveHighPresetGovernorActive() && (AdaptiveGenerationCoolingDown() || _adaptivePressure >= 0.75f))
            {
                if (_terrainQueue.Count > 0)
                {
                    _terrainBuildFramesDeferredForPerformance++;
                }

                return;
            }

            int buildsRemaining = AdaptiveHighPresetGovernorActive() ? 1 : TilesBuiltPerFrame();
            // Each dequeued request uses up one build slot, even when its tile already exists and
            // nothing is built.
            while (buildsRemaining > 0 && _terrainQueue.Count > 0)
            {
                TileRequest request = _terrainQueue.Dequeue();
                // The key leaves the queued set when its request is dequeued. A request whose
                // build returns null is neither stored nor queued again.
                _terrainQueuedKeys.Remove(request.Key);
                if (!_terrainTiles.ContainsKey(request.Key))
                {
                    TerrainTile tile = BuildTerrainTile(request.X, request.Z);
                    if (tile != null)
                    {
                        _terrainTiles[request.Key] = tile;
                    }
                }

                buildsRemaining--;
            }
        }

        /// <summary>
        /// Fills the terrain queue with the nearest required tiles, up to MaxTerrainTiles. It does
        /// not check whether a key is already built or queued. ProcessTerrainQueue skips keys that
        /// are already built when it dequeues them.
        /// </summary>
        private void QueueTerrainTiles()
        {
            if (!_enableFarTerrain.Value)
            {
                _lastTerrainBudget = 0;
                _lastTerrainTileRequests = 0;
                _lastTerrainTileQueued = 0;
                return;
            }

            float tileSize = FarTerrainTileSize();
            float viewDistance = FarTerrainViewDistance();
            float maxDistance = viewDistance + tileSize;
            int maxTiles = MaxTerrainTiles();
            _lastTerrainBudget = maxTiles;
            float cellSize = tileSize / Mathf.Max(1, FarTerrainMeshResolution());
            float exclusion = VisualExclusionRadius() + cellSize * 1.42f;
            // The scan covers a square of tile indices around the anchor. Example: anchor x 1000,
            // view 3000, tile 500 gives a reach of 3500, and columns run from floor(-2500/500) =
            // -5 to floor(4500/500) = 9, which is 15 columns.
            int minX = Mathf.FloorToInt((_buildAnchor.x - maxDistance) / tileSize);
            int maxX = Mathf.FloorToInt((_buildAnchor.x + maxDistance) / tileSize);
            int minZ = Mathf.FloorToInt((_buildAnchor.z - maxDistance) / tileSize);
            int maxZ = Mathf.FloorToInt((_buildAnchor.z + maxDistance) / tileSize);
            List<TileRequest> required = new List<TileRequest>();
            for (int z = minZ; z <= maxZ; z++)
            {
                for (int x = minX; x <= maxX; x++)
                {
                    float distance = DistanceToTile(_buildAnchor.x, _buildAnchor.z, x, z, tileSize);
                    // A tile is required only if it lies beyond the exclusion radius, within view
                    // distance plus one tile, and inside the world bounds.
                    if (distance > viewDistance + tileSize || distance < exclusion || !TileInsideWorld(x, z, tileSize)) continue;
                    required.Add(new TileRequest(x, z, distance, TileKey(x, z), false));
                }
            }

            // Sorting nearest first means that when the count is capped, the farthest tiles are
            // the ones cut.
            required.Sort(TileRequest.CompareDistance);
            _lastTerrainTileRequests = required.Count;
            int toQueue = Mathf.Min(required.Count, maxTiles);
            _lastTerrainTileQueued = toQueue;
            for (int i = 0; i < toQueue; i++)
            {
                TileRequest request = required[i];
                _terrainQueue.Enqueue(request);
                _terrainQueuedKeys.Add(request.Key);
            }

            _lastQueueBudgetStatus = "terrain requests " + required.Count + " capped to " + toQueue + "/" + maxTiles;
        }

        /// <summary>
        /// Incremental terrain streaming. Keeps queued terrain tiles that are still in the desired
        /// set, drops queued tiles that are no longer needed, enqueues newly-needed tiles and
        /// destroys built terrain tiles outside the budget-limited desired set.
        /// </summary>
        private void SyncTerrainTilesIncremental(string reason)
        {
            if (!_enableFarTerrain.Value)
            {
                _lastTerrainBudget = 0;
                _lastTerrainTileRequests = 0;
                _lastTerrainTileQueued = 0;
                return;
            }

            float tileSize = FarTerrainTileSize();
            float viewDistance = FarTerrainViewDistance();
            float maxDistance = viewDistance + tileSize;
            int maxTiles = MaxTerrainTiles();
            _lastTerrainBudget = maxTiles;
            float cellSize = tileSize / Mathf.Max(1, FarTerrainMeshResolution());
            // The required set is built exactly as in QueueTerrainTiles. Only the first toKeep
            // entries, nearest first, form the set to keep.
            float exclusion = VisualExclusionRadius() + cellSize * 1.42f;
            int minX = Mathf.FloorToInt((_buildAnchor.x - maxDistance) / tileSize);
            int maxX = Mathf.FloorToInt((_buildAnchor.x + maxDistance) / tileSize);
            int minZ = Mathf.FloorToInt((_buildAnchor.z - maxDistance) / tileSize);
            int maxZ = Mathf.FloorToInt((_buildAnchor.z + maxDistance) / tileSize);
            List<TileRequest> required = new List<TileRequest>();
            for (int z = minZ; z <= maxZ; z++)
            {
                for (int x = minX; x <= maxX; x++)
                {
                    float distance = DistanceToTile(_buildAnchor.x, _buildAnchor.z, x, z, tileSize);
                    if (distance > viewDistance + tileSize || distance < exclusion || !TileInsideWorld(x, z, tileSize)) continue;
                    required.Add(new TileRequest(x, z, distance, TileKey(x, z), false));
                }
            }

            required.Sort(TileRequest.CompareDistance);
            _lastTerrainTileRequests = required.Count;
            int toKeep = Mathf.Min(required.Count, maxTiles);

            HashSet<long> keep = new HashSet<long>();
            for (int i = 0; i < toKeep; i++)
            {
                keep.Add(required[i].Key);
            }

            // 1) Destroy built terrain tiles that fell outside the budget-limited desired set.
            List<long> builtKeys = new List<long>(_terrainTiles.Keys);
            int removed = 0;
            for (int i = 0; i < builtKeys.Count; i++)
            {
                if (!keep.Contains(builtKeys[i]))
                {
                    _terrainTiles[builtKeys[i]].Destroy();
                    _terrainTiles.Remove(builtKeys[i]);
                    removed++;
                }
            }

            // 2) Drop queued-but-unbuilt tiles that are no longer needed. Re-enqueue kept queued
            //    tiles in order so a kept backlog is never just dropped.
            if (_terrainQueue.Count > 0)
            {
                // The queue count is taken once, so each request that was queued on entry is
                // dequeued and judged exactly once. Kept requests go back in their original order.
                int pending = _terrainQueue.Count;
                List<TileRequest> keptQueue = new List<TileRequest>(pending);
                for (int i = 0; i < pending; i++)
                {
                    TileRequest queued = _terrainQueue.Dequeue();
                    if (keep.Contains(queued.Key) && !_terrainTiles.ContainsKey(queued.Key))
                    {
                        keptQueue.Add(queued);
                    }
                    else
                    {
                        _terrainQueuedKeys.Remove(queued.Key);
                    }
                }

                for (int i = 0; i < keptQueue.Count; i++)
                {
                    _terrainQueue.Enqueue(keptQueue[i]);
                }
            }

            // 3) Enqueue required tiles that are not already built or queued.
            int added = 0;
            for (int i = 0; i < toKeep; i++)
            {
                TileRequest request = required[i];
                if (!_terrainTiles.ContainsKey(request.Key) && !_terrainQueuedKeys.Contains(request.Key))
                {
                    _terrainQueue.Enqueue(request);
                    _terrainQueuedKeys.Add(request.Key);
                    added++;
                }
            }

            // Unlike QueueTerrainTiles, this records the total pending queue, not just the number
            // newly added.
            _lastTerrainTileQueued = _terrainQueue.Count;
            // keptExisting counts kept keys that were already built or queued. Example: keep 40
            // with 5 added gives 35.
            int keptExisting = keep.Count - added;
            _lastQueueBudgetStatus = "terrain requests " + required.Count + " capped to " + toKeep + "/" + maxTiles +
                " (keep " + keptExisting + ", add " + added + ", remove " + removed + ")";
        }

        /// <summary>
        /// Runs at most once per session and touches no streaming state. It checks that
        /// TileRequest.CompareResidentThenDistance puts resident tiles first, nearest first within
        /// each group, so cutting the list to a budget keeps residents.
        /// </summary>
        private void RunMovementRetentionSelfTestIfNeeded()
        {
            if (_movementRetentionSelfTestRun)
            {
                return;
            }

            _movementRetentionSelfTestRun = true;

            // Synthetic desired set: 20 requests, the first 10 already resident, the rest new,
            // with increasing distance so nearest-first ordering is unambiguous.
            List<TileRequest> synthetic = new List<TileRequest>();
            for (int i = 0; i < 20; i++)
            {
                // The distance and key both equal i, so i 0..9 are resident at distances 0..9, and
                // i 10..19 are new at distances 10..19.
                TileRequest request = new TileRequest(i, 0, i, i, false);
                request.IsResident = (i < 10);
                synthetic.Add(request);
            }
            synthetic.Reverse(); // start unordered; the sort path is what matters.
            synthetic.Sort(TileRequest.CompareResidentThenDistance);

            bool residentsFirst = true;
            for (int i = 0; i < 10; i++)
            {
                if (!synthetic[i].IsResident) residentsFirst = false;
            }

            bool residentsNearestFirst = true;
            for (int i = 1; i < 10; i++)
            {
                if (synthetic[i].Distance < synthetic[i - 1].Distance) residentsNearestFirst = false;
            }

            bool newNearestFirst = true;
            // Starts at 11 so each comparison stays inside the new group (10..19). Index 10
            // follows the last resident and is not checked against it.
            for (int i = 11; i < 20; i++)
            {
                if (synthetic[i].Distance < synthetic[i - 1].Distance) newNearestFirst = false;
            }

            // Tightened budget of 12 must keep all 10 residents and only 2 new tiles.
            int budget = 12;
            int keptResident = 0;
            int keptNew = 0;
            // After sorting, the first 12 entries should be the 10 residents followed by the two
            // nearest new tiles.
            for (int i = 0; i < budget; i++)
            {
                if (synthetic[i].IsResident) keptResident++;
                else keptNew++;
            }

            bool ok = residentsFirst && residentsNearestFirst && newNearestFirst
                && keptResident == 10 && keptNew == 2;

            if (ok)
            {
                Logger.LogInfo("[New Horizons Treelines] MOVEMENT RETENTION SELF-TEST PASSED -- resident-biased truncation kept all " +
                    keptResident + " already-resident synthetic tiles and added only " + keptNew + " new ones under a tightened budget.");
            }
            else
            {
                Logger.LogError("[New Horizons Treelines] MOVEMENT RETENTION SELF-TEST FAILED -- resident-biased desired-set truncation did not behave as expected (residentsFirst=" +
                    residentsFirst + ", keptResident=" + keptResident + "/10, keptNew=" + keptNew + "/2).");
            }
        }

        /// <summary>
        /// Algebraic visibility model for the crossed-plane forest card. Two planes pass
        /// through the card center along azimuth angles theta0 and theta0+90deg; from a
        /// horizontal viewing angle phi each plane projects to a width of
        /// width*|sin(phi-thetaN)|, and the larger projection is taken as visible. This sweeps
        /// phi to verify the fraction never drops to "looking at the edge" (~0).
        /// </summary>
        private void RunBlackForestCrossedPlaneSelfTestIfNeeded()
        {
            // Runs at most once per session and only writes to the log.
            if (_blackForestCrossedPlaneSelfTestRun)
            {
                return;
            }

            _blackForestCrossedPlaneSelfTestRun = true;

            float width = 10f;
            float theta0 = 0.37f; // arbitrary non-axis-aligned tree yaw
            // Because the planes are 90 degrees apart, their projections are |sin a| and |cos a|.
            // The larger of the two can never fall below about 0.707, which happens 45 degrees off
            // either plane.
            float theta1 = theta0 + Mathf.PI * 0.5f;
            float worstFraction = float.MaxValue;
            bool sankAtAnyAngle = false;

            const int angleSteps = 36; // every 10 degrees
            for (int i = 0; i < angleSteps; i++)
            {
                // The 10 degree steps divide 90 evenly, so the sampled pattern repeats four times.
                // With theta0 at 0.37 rad the worst sample is about 0.75, which the pass message
                // logs as 75%.
                float phi = i * (Mathf.PI * 2f / angleSteps);
                float project0 = Mathf.Abs(Mathf.Sin(phi - theta0)) * width;
                float project1 = Mathf.Abs(Mathf.Sin(phi - theta1)) * width;
                float visibleWidth = Mathf.Max(project0, project1);
                float fraction = visibleWidth / width;
                if (fraction < worstFraction)
                {
                    worstFraction = fraction;
                }

                // The collapse check compares visible width against width scaled by
                // TreeCardMeshBottomSink.
                if (visibleWidth < width * TreeCardMeshBottomSink)
                {
                    sankAtAnyAngle = true;
                }
            }

            // Passing requires no collapsed sample and a worst fraction of at least 0.65, which
            // the perpendicular-plane floor of about 0.707 satisfies.
            bool passed = !sankAtAnyAngle && worstFraction >= 0.65f;
            if (passed)
            {
                Logger.LogInfo("[New Horizons Treelines] BLACK FOREST CROSSED-PLANE SELF-TEST PASSED -- projected visible width across " +
                    angleSteps + " horizontal viewing angles never dropped below " + (worstFraction * 100f).ToString("F0", CultureInfo.InvariantCulture) + "% of card width.");
            }
            else
            {
                Logger.LogError("[New Horizons Treelines] BLACK FOREST CROSSED-PLANE SELF-TEST FAILED -- worst-case projected width fraction " + worstFraction.ToString("F3", CultureInfo.InvariantCulture) + " (collapsed to near-zero: " + sankAtAnyAngle + ").");
            }
        }
    }
}
