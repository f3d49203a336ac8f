/*
 * Draws two Unity immediate-mode diagnostic pages, one for forest chunk streaming and one for
 * swamp card grounding, by reading the plugin's counters, queues and config entries and rendering
 * them as text rows. Each draw method first derives the few figures that are not stored directly,
 * such as tier counts, sums and pass/fail verdicts, then builds a string array and writes one
 * label per entry inside a fixed box. The swamp page takes its nearest-chunk and coordinate
 * verdict from ComputeSwampGroundingStatus before combining them with config toggles. Both methods
 * call GUI.Box and GUI.Label, which Unity only accepts during an OnGUI pass.
 */
using System;
using System.Globalization;
using BepInEx;
using UnityEngine;

namespace TelbeVex
{
    public sealed partial class TelbeVexPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Renders the forest page. Figures that need work, such as chunk tiers, the anchor tile's
        /// state, cache mesh totals, per-ring coverage sums and the handoff gap, are computed first
        /// in locals. The long row array then reads them along with many fields. The method only
        /// reads plugin state, so calling it every GUI event does not disturb streaming.
        /// </summary>
        private void DrawForestStreamingPanel()
        {
            // Shared origin of the box; every row below is positioned relative to these two
            // values.
            float left = 12f;
            float top = 12f;
            // The box is 1060 pixels tall. It must grow if rows are added beyond what that height
            // holds (see the layout note on the drawing loop).
            GUI.Box(new Rect(left, top, 1380f, 1060f), "New Horizons Treelines v4.6.31 -- Forest Streaming Diagnostics (page 3/10)");
            int boundaryCount;
            int normalCount;
            int farCount;
            // Fills the boundary, normal and far-merged counts shown on the visible-chunks row.
            ComputeForestChunkTierCounts(out boundaryCount, out normalCount, out farCount);
            // Maps the build anchor to its continuity tile with FloorToInt, so negative
            // coordinates round down. With a tile size of 128, x = 300 gives column 2, but x = -10
            // gives column -1 rather than 0, matching the tile that actually contains the point.
            long currentTileKey = TileKey(Mathf.FloorToInt(_buildAnchor.x / ContinuityTileSize()), Mathf.FloorToInt(_buildAnchor.z / ContinuityTileSize()));
            ForestTileWorkState currentTileState;
            // The success flag is discarded. When the anchor tile has no work state, the row
            // prints whatever value the out parameter is left with.
            TryGetForestTileWorkState(currentTileKey, out currentTileState);
            int pooledMeshEstimate = 0;
            // Walks only the cached (pooled) tiles, not the active ones in _forestTiles.
            foreach (var t in _forestTileCache.Values)
            {
                // The mesh figure is an estimate that assumes five meshes per chunk. For example,
                // three cached tiles of four chunks each report 60.
                pooledMeshEstimate += t.Chunks.Count * 5;
            }

            // Guards the division so an empty sample set shows 0 instead of NaN. A sum of 45 ms
            // over 9 samples shows 5.00 ms.
            float averageTileBuildMs = _forestChunkBuildSampleCount > 0 ? (float)(_forestChunkBuildMsSum / _forestChunkBuildSampleCount) : 0f;

            // A missing config entry counts as enabled, so the row reads YES unless the option
            // exists and is explicitly off.
            bool incrementalOk = (_enableIncrementalForestStreaming == null) || _enableIncrementalForestStreaming.Value;
                long coverageAuditedCells = 0L;
                long coverageRemainingCells = 0L;
                long coverageUncoveredCells = 0L;
                int coastalSearchesActive = 0;
                // Totals the per-ring coverage counters into longs. The loop assumes each of the
                // three arrays has at least ForestRingCount entries.
                for (int ringIndex = 0; ringIndex < ForestRingCount; ringIndex++)
                {
                    coverageAuditedCells += _coverageAuditedCellsByRing[ringIndex];
                    coverageRemainingCells += _coverageRemainingCellsByRing[ringIndex];
                    coverageUncoveredCells += _coverageUncoveredCellsByRing[ringIndex];
                }
                // Counts queued repair jobs that currently have a coastal search running. These
                // are shown beside the total repair queue length.
                for (int repairIndex = 0; repairIndex < _coverageRepairQueue.Count; repairIndex++)
                {
                    if (_coverageRepairQueue[repairIndex].CoastalSearchActive)
                    {
                        coastalSearchesActive++;
                    }
                }
                float nearestForestEdge = _nearestEnabledForestChunkEdge;
                // float.MaxValue is the "no enabled chunk edge" sentinel and yields NaN here.
                // Otherwise the gap is the edge distance minus the native handoff distance, so an
                // edge at 210 m with a 200 m handoff gives a 10 m gap.
                float nearestForestGap = nearestForestEdge < float.MaxValue ? nearestForestEdge - NativeTreelineHandoff() : float.NaN;
                // NaN always fails. A negative gap is tolerated down to the seam overlap plus half
                // a metre. With a 4 m overlap the limit is -4.5 m, so a gap of -4 m passes and -5
                // m fails.
                bool forestCoverageOk = !float.IsNaN(nearestForestGap) && nearestForestGap >= -NativeTreelineSeamOverlap() - 0.5f;
            // Row order here is display order. The visible-chunk count is clamped at zero so more
            // culled than built chunks never shows a negative number. The first handoff verdict
            // needs three things at once: the handoff flag, the gap check above, and an ordinal
            // prefix match on HandoffFillCoverageStatus. The five-ring rows index 0 to 4 directly,
            // labelled H/N/M/F/Hor. Null config entries fall back to constants, or to 256 m for
            // the fast-movement distance.
            string[] lines = new string[]
            {
                "Incremental streaming enabled: " + (incrementalOk ? "YES" : "NO (legacy full teardown fallback active)") + " | Adaptive governor: " + (AdaptiveHighPresetGovernorActive() ? "ON" : "off") + " (" + _adaptiveGovernorState + ") | Atlas barrier active/was active: " + (_forestAtlasBarrierActive ? "YES" : "no") + "/" + (_forestAtlasBarrierEverActive ? "yes" : "no"),
                "Desired chunk count: " + _forestDesiredChunkCount + " | Existing active chunks: " + _forestTiles.Count + " | Retained unchanged (last sync): " + _forestRetainedUnchangedCount,
                "Queued to add (last sync): " + _forestQueuedAddCount + " | Pending generation jobs (live): " + _forestAddQueue.Count + " | Queued to remove (last sync): " + _forestQueuedRemoveCount,
                "Visible chunks: " + Mathf.Max(0, _forestChunkCount - _forestNearCulledChunkCount) + " of " + _forestChunkCount + " built | Boundary(" + Mathf.RoundToInt(BoundaryTreelineChunkSize()) + "m): " + boundaryCount + " | Normal(" + Mathf.RoundToInt(NormalForestChunkSize()) + "m): " + normalCount + " | Far-merged: " + farCount + (_forestFarChunkMergeEnabled != null && _forestFarChunkMergeEnabled.Value ? string.Empty : " (batching disabled)"),
                "Pooled/cached tiles: " + _forestTileCache.Count + " | Pooled meshes (est.): " + pooledMeshEstimate + " | Estimated cache memory: " + EstimateForestCacheMemoryMb().ToString("F1", CultureInfo.InvariantCulture) + " MB",
                "Cache hits: " + _forestCacheHits + " | Cache misses: " + _forestCacheMisses + " | Cache evictions: " + _forestCacheEvictions + " | Activated/deferred this frame: " + _forestCacheActivationsThisFrame + "/" + _forestCacheActivationsDeferredThisFrame,
                "Pending forest jobs: " + _forestAddQueue.Count + " | Active resumable build: " + _forestActiveResumableJobs + " | Pending retirement jobs: " + _forestRetirementQueue.Count + " | Cancelled obsolete jobs: " + _forestCancelledObsoleteJobs + " | Permanently failed jobs: " + _forestFailedJobsPermanent,
                "Chunks built this frame: " + _forestChunksBuiltThisFrame + " | Meshes uploaded this frame: " + _forestMeshesUploadedThisFrame + " | Chunks retired this frame: " + _forestChunksRetiredThisFrame,
                "Generation time this frame: " + _forestGenerationTimeThisFrameMs.ToString("F2", CultureInfo.InvariantCulture) + "ms | Effective budget: " + EffectiveForestGenerationBudgetMs().ToString("F2", CultureInfo.InvariantCulture) + "ms | Retirement: " + _forestRetirementTimeThisFrameMs.ToString("F2", CultureInfo.InvariantCulture) + "ms",
                "Frame avg/current: " + _adaptiveAverageFrameMs.ToString("F2", CultureInfo.InvariantCulture) + "/" + (Time.unscaledDeltaTime * 1000f).ToString("F2", CultureInfo.InvariantCulture) + "ms | Pressure: " + _adaptivePressure.ToString("F2", CultureInfo.InvariantCulture) + " | Effective tiles/uploads/activations: " + TilesBuiltPerFrame() + "/" + MaximumMeshUploadsPerFrame() + "/" + EffectiveMaximumChunkActivationsPerFrame(),
                "Average tile-build: " + averageTileBuildMs.ToString("F2", CultureInfo.InvariantCulture) + "ms | Longest: " + _forestLongestChunkBuildMs.ToString("F2", CultureInfo.InvariantCulture) + "ms | Reinforcement deferred: " + _reinforcementJobsDeferredThisFrame + " | Last hitch: " + _forestLastMajorHitch,
                "Current generation epoch: " + _forestGenerationEpoch + " | Generation paused last frame: " + (_forestPausedPreviousFrame ? "YES" : "no") + " | Terrain build frames deferred: " + _terrainBuildFramesDeferredForPerformance,
                "Last rebuild reason: " + _lastRebuildReason,
                "Last incremental update reason: " + _lastIncrementalUpdateReason,
                (_forestDeterministicRestoreOk ? "DETERMINISTIC RESTORE OK" : "DETERMINISTIC RESTORE VIOLATION") + " (" + _forestDeterministicRestoreDetail + ")",
                (_staticPlacementOk ? "STATIC PLACEMENT OK" : "STATIC PLACEMENT: TRANSFORM MOVED") + "  ||  " + (_forestHandoffOk && forestCoverageOk && HandoffFillCoverageStatus().StartsWith("HANDOFF COVERAGE OK", StringComparison.Ordinal) ? "HANDOFF COVERAGE OK" : "HANDOFF COVERAGE INSUFFICIENT"),
                "-- Bounded tile generation (v4.6.15 Task 2) --",
                "Active job: " + _forestActiveResumableJobs + " (" + _forestCurrentJobStage + ") | Candidates processed this frame: " + _forestCandidatesProcessedThisFrame + " | Grounding samples this frame: " + _forestGroundingSamplesThisFrame,
                "Mesh vertices this frame: " + _forestMeshVerticesThisFrame + " | Longest single step: " + _forestLongestResumableStepMs.ToString("F1", CultureInfo.InvariantCulture) + "ms | Completed tiles: " + _forestCompletedTilesTotal + " | Cancelled jobs: " + _forestCancelledJobsTotal + " | Deferred uploads: " + _forestDeferredUploadsTotal,
                    "Candidate cap requested/effective: " + (_maximumCandidateCellsPerTileBuild != null ? _maximumCandidateCellsPerTileBuild.Value : MaximumSinglePlaneCardsPerRendererChunk) + "/" + EffectiveMaximumCandidateCellsPerTileBuild() + " | Tiles that hit the cap: " + _forestCandidateCapHitCount,
                    "-- Startup admission / hitch guard (v4.6.18) --",
                    "Startup guard: " + (StartupHitchGuardActive() ? "ACTIVE" : "off") + " | Atlas-ready age: " + SecondsSinceForestAtlasReady().ToString("F1", CultureInfo.InvariantCulture) + "s | Deferred forest/terrain/repair frames: " + _startupForestFramesDeferred + "/" + _startupTerrainFramesDeferred + "/" + _startupCoverageRepairFramesDeferred,
                "-- Bootstrap / starvation protection (v4.6.15 Task 3) --",
                "Bootstrapping: " + (_forestBootstrapActiveLastFrame ? "YES" : "no") + " | Visible mod chunks: " + SumRingVisibleChunks() + " | Seconds since last primary progress: " + (Time.realtimeSinceStartup - _lastPrimaryProgressRealtime).ToString("F2", CultureInfo.InvariantCulture),
                "-- Handoff-first diagnostics (v4.6.15 Task 4) --",
                BuildHandoffDiagnosticsLine1(),
                BuildHandoffDiagnosticsLine2(),
                HandoffActiveCoverageOk() ? "HANDOFF COVERAGE OK" : "HANDOFF COVERAGE INSUFFICIENT",
                "-- Retention / duplicate diagnostics (v4.6.16 Task 1/3) --",
                "Unique desired keys: " + _forestDesiredChunkCount + " | Active: " + _forestTiles.Count + " | Pending: " + _forestAddQueue.Count + " | In-progress: " + _forestActiveResumableJobs + " | Awaiting upload: 0 (upload follows full candidate completion) | Cached: " + _forestTileCache.Count,
                "Duplicate keys detected (cumulative): " + _forestDuplicateJobsDetected + " | Retained pending (last movement sync): " + _forestRetainedPendingLastSync + " | Retained active (last movement sync): " + _forestRetainedActiveLastSync + " | In-progress resumable build: " + _forestActiveResumableJobs,
                "TryGetForestTileWorkState(anchor tile): " + currentTileState,
                "-- Terrain incremental retention (v4.6.16 Task 4) --",
                "Terrain active tiles: " + _terrainTiles.Count + " | Terrain pending queue: " + _terrainQueue.Count + " | " + _lastQueueBudgetStatus,
                "-- Fast-movement coalescing (v4.6.16 Task 5) --",
                "Min sync interval: " + EffectiveMinimumMovementSyncIntervalSeconds().ToString("F2", CultureInfo.InvariantCulture) + "s | Fast-movement bypass distance: " + Mathf.RoundToInt(_fastMovementRebuildDistance != null ? _fastMovementRebuildDistance.Value : 256f) + "m | Seconds since last movement sync: " + (Time.unscaledTime - _lastMovementSyncRealtime).ToString("F2", CultureInfo.InvariantCulture),
                "-- FOREST GENERATION PERFORMANCE --",
                "CPU budget/used: " + _forestCurrentCpuBudgetMs.ToString("F2", CultureInfo.InvariantCulture) + "/" + _forestGenerationTimeThisFrameMs.ToString("F2", CultureInfo.InvariantCulture) + "ms | Pressure mode: " + (_forestGenerationPressureMode ? "YES" : "no") + " | frame pressure/teleport: " + (_forestFrameTimePressure ? "yes" : "no") + "/" + (_forestTeleportPressureThisFrame ? "yes" : "no"),
                "Candidate evaluations: " + _forestCandidatesProcessedThisFrame + " | terrain samples: " + _forestTerrainSamplesThisFrame + " | footprint checks: " + _forestFootprintChecksThisFrame + " | slope checks: " + _forestSlopeChecksThisFrame,
                    "Mesh cards appended: " + _forestMeshCardsAppendedThisFrame + " | uploads: " + _forestMeshesUploadedThisFrame + " (max 1) | activations: " + _forestChunkActivationsThisFrame + " (max 1) | tile commits: " + _forestCompletedTileCommitsThisFrame,
                    "Longest candidate/grounding/mesh/upload slice: " + _forestLongestCandidateBatchMs.ToString("F2", CultureInfo.InvariantCulture) + "/" + _forestLongestGroundingSliceMs.ToString("F2", CultureInfo.InvariantCulture) + "/" + _forestLongestMeshBatchMs.ToString("F2", CultureInfo.InvariantCulture) + "/" + _forestLongestMeshUploadMs.ToString("F2", CultureInfo.InvariantCulture) + "ms",
                    "Admitted generation/audit jobs: " + _forestActiveResumableJobs + "/" + _activeCoverageAuditJobs.Count + " | lightweight queued keys: " + (_forestAddQueue.Count + _coverageSectorLightweightQueue.Count) + " | retained/cancelled/restarted: " + (_forestRetainedActiveLastSync + _forestRetainedPendingLastSync + _coverageAuditJobsRetained) + "/" + (_forestCancelledGenerationJobs + _coverageAuditJobsCancelled) + "/" + (_forestJobsRestartedUnexpectedly + _coverageAuditJobsUnexpectedlyRestarted),
                    "Pooled-buffer allocations forest/coverage: " + _forestPooledBufferAllocations + "/" + _coveragePooledBufferAllocations + " | estimated managed allocation growth this second: " + _forestGcAllocationsThisSecond + " bytes",
                    "-- FOREST COVERAGE --",
                    "Active sectors H/N/M/F/Hor: " + _activeCoverageSectorsByRing[0] + "/" + _activeCoverageSectorsByRing[1] + "/" + _activeCoverageSectorsByRing[2] + "/" + _activeCoverageSectorsByRing[3] + "/" + _activeCoverageSectorsByRing[4] + " | queued lightweight sectors: " + _coverageSectorLightweightQueue.Count,
                    "Audited/remaining/uncovered valid-land cells: " + coverageAuditedCells + "/" + coverageRemainingCells + "/" + coverageUncoveredCells + " | unresolved gaps observed: " + _coverageUnresolvedGapCells,
                    "Repair jobs queued: " + _coverageRepairQueue.Count + " | repair cards accepted: " + _coverageRepairCardsAccepted + " | coastal searches active: " + coastalSearchesActive + " | coastal recoveries accepted: " + _coverageCoastalRecoveriesAccepted,
                    "Maximum accepted-card gap H/N/M/F/Hor: " + _ringLargestObservedCoverageGap[0].ToString("F0", CultureInfo.InvariantCulture) + "/" + _ringLargestObservedCoverageGap[1].ToString("F0", CultureInfo.InvariantCulture) + "/" + _ringLargestObservedCoverageGap[2].ToString("F0", CultureInfo.InvariantCulture) + "/" + _ringLargestObservedCoverageGap[3].ToString("F0", CultureInfo.InvariantCulture) + "/" + _ringLargestObservedCoverageGap[4].ToString("F0", CultureInfo.InvariantCulture) + "m | limits 18/22/30/42/60m",
                    "Scheduler/coverage/mesh/diagnostic versions: " + BudgetSchedulingVersion + "/" + CoverageSectorAlgorithmVersion + "/" + MeshAssemblyAlgorithmVersion + "/" + DiagnosticAlgorithmVersion
            };
            // Each row is 20 pixels tall and starts 22 pixels below the box top. The 49 rows put
            // the last one at y 994 to 1014, leaving room for two more rows inside the 1060-pixel
            // box, which ends at y 1072.
            for (int i = 0; i < lines.Length; i++)
            {
                // The 1356-pixel width leaves a 12-pixel margin on each side of the 1380-pixel
                // box, and all rows share the overlay style.
                GUI.Label(new Rect(left + 12f, top + 22f + i * 20f, 1356f, 20f), lines[i], _overlayStyle);
            }
        }

        /// <summary>
        /// Scans every chunk of every active tile and keeps the horizontally nearest enabled chunk
        /// that has a swamp mesh, reporting its distance and root object name through the out
        /// parameters. The return value depends only on the coordinate-violation counter, not on
        /// the scan. When no chunk qualifies, the distance stays at float.MaxValue and the key
        /// keeps its placeholder text, which callers use to detect "none".
        /// </summary>
        private bool ComputeSwampGroundingStatus(out float nearestSwampDistance, out string nearestSwampKey)
        {
            // Sentinel values. Any qualifying chunk replaces them, because every real distance is
            // below float.MaxValue.
            nearestSwampDistance = float.MaxValue;
            nearestSwampKey = "none visible";
            // Zero recorded coordinate violations is the only condition for a true result.
            bool meshCoordinatesOk = _swampMeshCoordinateViolations == 0;
            foreach (ForestTile tile in _forestTiles.Values)
            {
                for (int ci = 0; ci < tile.Chunks.Count; ci++)
                {
                    ForestChunk chunk = tile.Chunks[ci];
                    // Chunks without a swamp mesh, and disabled chunks, are left out, so hidden
                    // swamp geometry never counts as nearest.
                    if (chunk.SwampBiomeMesh == null || !chunk.Enabled)
                    {
                        continue;
                    }
                    // Only x and z of the anchor and chunk centre are passed, so height
                    // differences do not affect which chunk is nearest.
                    float d = FlatDistance(_buildAnchor.x, _buildAnchor.z, chunk.Center.x, chunk.Center.z);
                    // The strict comparison keeps the first chunk found when two are equally
                    // distant.
                    if (d < nearestSwampDistance)
                    {
                        nearestSwampDistance = d;
                        // The reported key is the chunk root object's name, not a tile key.
                        nearestSwampKey = chunk.Root.name;
                    }
                }
            }
            return meshCoordinatesOk;
        }

        /// <summary>
        /// Renders the swamp page. It takes the nearest swamp chunk and the coordinate verdict from
        /// ComputeSwampGroundingStatus, folds several config switches into one placement verdict,
        /// then lays out rows the same way as the forest page.
        /// </summary>
        private void DrawSwampGroundingPanel()
        {
            float left = 12f;
            float top = 12f;
            // With 13 rows, the last one sits at y 274 to 294, well inside this 500-pixel box.
            GUI.Box(new Rect(left, top, 1380f, 500f), "New Horizons Treelines v4.6.31 -- Swamp Grounding Diagnostics (page 4/10)");
            float nearestSwampDistance;
            string nearestSwampKey;
            bool meshCoordinatesOk = ComputeSwampGroundingStatus(out nearestSwampDistance, out nearestSwampKey);
            // As with the other toggles, a missing config entry counts as enabled.
            bool swampPositionRecheckActive = _enableStrictFinalHeightmapValidation == null || _enableStrictFinalHeightmapValidation.Value;
            // The OK verdict needs all of the following: zero coordinate violations, the ground
            // transform flag, an active final heightmap recheck, and the
            // final-position-remains-swamp requirement, which is also treated as on when its entry
            // is missing. Turning off either toggle therefore shows a violation even when no
            // coordinate errors were recorded.
            bool currentSwampFloatingOk = meshCoordinatesOk && _groundTransformOk && swampPositionRecheckActive && (_requireFinalSwampPositionRemainsSwamp == null || _requireFinalSwampPositionRemainsSwamp.Value);
            // The nearest row checks the float.MaxValue sentinel rather than the key text to
            // decide whether a chunk was found. The clearance row shows the smaller of two config
            // limits, each falling back to DefaultPlainsContinuousCoverage when absent. The embed
            // rows show fixed text when their entries are missing.
            string[] lines = new string[]
            {
                "Swamp card category nearest: " + (nearestSwampDistance < float.MaxValue ? nearestSwampKey + " at " + Mathf.RoundToInt(nearestSwampDistance) + "m" : "none currently visible"),
                "Swamp dedicated atlas loaded: " + (_swampBiomeCardMaterial != null ? "YES" : "no") + " | Mixed fallback active: " + ((_swampBiomeCardMaterial == null && _treeCardMaterial != null) ? "YES" : "no") + " | Debug colours: " + ((_debugSwampCardTypeColours != null && _debugSwampCardTypeColours.Value) ? "ON (magenta = dedicated swamp bucket)" : "off"),
                "Swamp chunks freshly built: " + _swampChunksFreshlyBuilt + " | Cache-restored: " + _swampChunksRestoredFromCache + " | Pool-reused: " + _swampChunksPoolReused + " (cache restore and pool reuse are the same mechanism in this build -- see notes)",
                "Swamp tree cards emitted: " + _closeSwampEmitted + " | Canopy/proxy emitted: tracked via Accepted " + _swampAccepted + " (category not separately counted -- see notes) | Proxy masses: " + (_enableProxyMassesInSwamp != null && _enableProxyMassesInSwamp.Value ? "ENABLED" : "disabled (default)"),
                    "Rejected over ocean/open water (edge check): " + _swampRejectedOceanEdge + " | Rejected shallow-water depth: " + _swampRejectedWater + " | Rejected excessive span (width clamp engaged): " + _swampRejectedExcessiveSpan,
                    "Rejected unsupported root: " + _swampRejectedRootAnchor + " | Rejected unsupported footprint: " + _swampRejectedVisibleLandRatio + " | Rejected final floating (centre + edge checks): " + _swampRejectedFinalFloating,
                "Swamp mesh coordinate violations: " + _swampMeshCoordinateViolations + " | Maximum world/local coordinate error: " + _swampMaxCoordinateErrorMeters.ToString("F3", CultureInfo.InvariantCulture) + "m",
                "Maximum final terrain clearance allowed: " + Mathf.Min(_maxFinalGroundFloatingError != null ? _maxFinalGroundFloatingError.Value : DefaultPlainsContinuousCoverage, _swampMaxFinalFloatingClearance != null ? _swampMaxFinalFloatingClearance.Value : DefaultPlainsContinuousCoverage).ToString("F2", CultureInfo.InvariantCulture) + "m | Shared final root embed: " + (_finalRootEmbedDepth != null ? _finalRootEmbedDepth.Value.ToString("F2", CultureInfo.InvariantCulture) : "0.10") + "m | Legacy swamp embed ignored: " + (_swampFinalRootEmbedDepth != null ? _swampFinalRootEmbedDepth.Value.ToString("F2", CultureInfo.InvariantCulture) : "0.00") + "m",
                "Max canopy card width: " + (_swampMaxCanopyCardWidth != null ? _swampMaxCanopyCardWidth.Value.ToString("F0", CultureInfo.InvariantCulture) : "?") + "m | Max proxy card width: " + (_swampMaxProxyCardWidth != null ? _swampMaxProxyCardWidth.Value.ToString("F0", CultureInfo.InvariantCulture) : "?") + "m | Footprint radius scale: " + _swampFootprintRadiusScale.Value.ToString("F2", CultureInfo.InvariantCulture),
                "Cache transform mismatches: " + _swampCacheTransformMismatches + " | Pool reset failures: " + _swampPoolResetFailures,
                "Nearest floating-card chunk key (last detected): " + _lastSwampFloatingChunkKey,
                "Dominant current swamp failure: " + DominantSwampRejectionReason(),
                currentSwampFloatingOk ? "SWAMP PLACEMENT OK" : "SWAMP PLACEMENT VIOLATION"
            };
            // Uses the same row geometry as the forest page: 20-pixel rows starting 22 pixels
            // below the box top, with 12-pixel side margins.
            for (int i = 0; i < lines.Length; i++)
            {
                GUI.Label(new Rect(left + 12f, top + 22f + i * 20f, 1356f, 20f), lines[i], _overlayStyle);
            }
        }
    }
}
