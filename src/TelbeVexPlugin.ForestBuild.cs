using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using BepInEx;
using UnityEngine;

namespace TelbeVex
{
    public sealed partial class TelbeVexPlugin : BaseUnityPlugin
    {
        private sealed partial class ForestBuildContinuation
        {
            public readonly List<ForestChunkBuffers> LeasedChunkBuffers = new List<ForestChunkBuffers>();
            public ForestChunkBuildContext ChunkContext;
        }

        private ForestChunkBuffers GetForestChunkBuffers(float worldX, float worldZ, float distanceFromAnchor,
            ref ForestBuildContinuation continuation)
        {
            return RentOrCreateForestChunkBuffers(worldX, worldZ, distanceFromAnchor, ref continuation.ChunkContext);
        }

        /// <summary>
        /// Runs a build to its end within the current frame, for the synchronous BuildForestTile.
        /// The frame budget and the per-frame upload allowance the builder waits on are lifted
        /// while it runs; the uploads still count towards this frame afterwards.
        /// </summary>
        private void RunForestBuildToCompletion(ForestBuildContinuation continuation)
        {
            Stopwatch frameBudget = _forestFrameBudgetStopwatch;
            int uploads = _forestMeshesUploadedThisFrame;
            _forestFrameBudgetStopwatch = null;
            _forestMeshesUploadedThisFrame = 0;
            try
            {
                while (continuation.Enumerator.MoveNext())
                {
                    uploads += _forestMeshesUploadedThisFrame;
                    _forestMeshesUploadedThisFrame = 0;
                }
            }
            finally
            {
                _forestFrameBudgetStopwatch = frameBudget;
                _forestMeshesUploadedThisFrame += uploads;
            }
        }

        /// <summary>
        /// Per-frame driver of one queued forest tile. It registers the build as _activeForestBuild,
        /// steps BuildForestTileResumable and then the tile assembly within the frame's forest CPU
        /// budget, and commits the finished tile. A build whose generation epoch has passed is
        /// abandoned; a throwing build is dropped and counted as permanently failed.
        /// </summary>
        private IEnumerator BuildForestTileJobResumable(ForestAddJob job, ForestRing ring)
        {
            if (_activeForestBuild != null)
            {
                _forestJobsRestartedUnexpectedly++;
                DiscardForestBuildOutput(_activeForestBuild, null);
            }
            EnsureRoot();
            float size = ContinuityTileSize();
            float centerDistance = FlatDistance((job.X + 0.5f) * size, (job.Z + 0.5f) * size, _buildAnchor.x, _buildAnchor.z);
            bool reinforcement = _buildingReinforcementJob;
            bool primaryCoverage = _buildingPrimaryCoverageJob;
            // Same optional-coverage rule as the synchronous BuildForestTile.
            bool optionalEnabled = reinforcement || RingPrimaryCoverageComplete(RingForDistance(centerDistance));
            long groundOwnerKey = TileKey(job.X, job.Z);
            DeactivateGroundCardRecordsForTile(groundOwnerKey, deleteRecords: true);
            ForestBuildContinuation continuation = new ForestBuildContinuation
            {
                Job = job,
                Ring = ring,
                StartedRealtime = Time.realtimeSinceStartup,
                GroundOwnerKey = groundOwnerKey,
                OptionalCoverageWasEnabled = optionalEnabled,
                GeometryOverloadState = _viewFacingForestOverloadState
            };
            continuation.Enumerator = BuildForestTileResumable(job.X, job.Z, continuation);
            _activeForestBuild = continuation;
            long acceptedCardsAtStart = _densityAcceptedCards;
            ForestTileAssemblyResult assembly = null;
            IEnumerator<int> assemblyEnumerator = null;
            double buildMs = 0.0;
            // The first step runs inside StartCoroutine, where ProcessBuildQueues already times it.
            bool insideUpdate = true;
            while (true)
            {
                if (job.Epoch != _forestGenerationEpoch || _provider == null || !_provider.IsReady)
                {
                    CancelForestBuild(continuation, assembly, acceptedCardsAtStart);
                    yield break;
                }
                // Other work between frames may change the job flags the builder reads.
                _buildingReinforcementJob = reinforcement;
                _buildingPrimaryCoverageJob = primaryCoverage;
                bool meshPhase = assemblyEnumerator != null ||
                    _forestCurrentJobStage.StartsWith("mesh assembly", StringComparison.Ordinal);
                bool finished = false;
                Exception failure = null;
                Stopwatch step = Stopwatch.StartNew();
                try
                {
                    do
                    {
                        if (assemblyEnumerator == null)
                        {
                            // Ground cards are attributed to this tile only while its builder runs.
                            _currentGroundCardOwnerTileKey = groundOwnerKey;
                            if (!continuation.Enumerator.MoveNext())
                            {
                                _currentGroundCardOwnerTileKey = long.MinValue;
                                EnsureRoot();
                                _forestCurrentJobStage = "tile assembly " + job.X + "," + job.Z;
                                assembly = new ForestTileAssemblyResult();
                                assemblyEnumerator = CreateForestTileFromResultResumable(job.X, job.Z,
                                    continuation.Result, optionalEnabled, assembly);
                            }
                        }
                        else if (assemblyEnumerator.MoveNext())
                        {
                            _forestChunksBuiltThisFrame++;
                        }
                        else
                        {
                            finished = true;
                        }
                    }
                    while (!finished && step.Elapsed.TotalMilliseconds < _forestCurrentCpuBudgetMs &&
                           !ForestGenerationFrameBudgetExpired() &&
                           _forestMeshesUploadedThisFrame < MaximumMeshUploadsPerFrame());
                }
                catch (Exception exception)
                {
                    failure = exception;
                }
                finally
                {
                    _currentGroundCardOwnerTileKey = long.MinValue;
                }
                step.Stop();
                float stepMs = (float)step.Elapsed.TotalMilliseconds;
                buildMs += stepMs;
                _forestLongestResumableStepMs = Mathf.Max(_forestLongestResumableStepMs, stepMs);
                if (meshPhase)
                    _forestLongestMeshBatchMs = Mathf.Max(_forestLongestMeshBatchMs, stepMs);
                else
                    _forestLongestCandidateBatchMs = Mathf.Max(_forestLongestCandidateBatchMs, stepMs);
                if (!insideUpdate) _forestGenerationTimeThisFrameMs += stepMs;
                insideUpdate = false;
                if (failure != null)
                {
                    FailForestBuild(continuation, assembly, failure);
                    yield break;
                }
                if (finished) break;
                yield return null;
            }
            CommitForestBuild(continuation, assembly.Tile, buildMs);
        }

        private void CommitForestBuild(ForestBuildContinuation continuation, ForestTile tile, double buildMs)
        {
            ForestAddJob job = continuation.Job;
            _forestChunkBuildMsSum += buildMs;
            _forestChunkBuildSampleCount++;
            _forestLongestChunkBuildMs = Mathf.Max(_forestLongestChunkBuildMs, (float)buildMs);
            _forestCompletedTilesTotal++;
            if (continuation.CandidateIndex >= continuation.CandidateTotal)
            {
                _forestTilesCompletedFullCandidateSet++;
                _forestCompletedCandidateEvaluations += continuation.CandidateIndex;
            }
            else
            {
                _forestPartiallyProcessedResumableTiles++;
            }
            if (tile != null)
            {
                // Registered like a cache restore: active set, coverage records, sector audit and
                // the reported plane totals.
                _forestTiles[job.Key] = tile;
                ActivatePrimaryCoverageRecordsForTile(job.Key);
                ScanTileForCoverageHoles(tile, continuation.Ring);
                _activeTreePlanesReported += tile.TreeCardCount;
                _activeCanopyPlanesReported += tile.CanopyCardCount;
                _forestPlanesAddedThisUpdate += tile.TreeCardCount + tile.CanopyCardCount;
                _forestCompletedTileCommitsThisFrame++;
            }
            if (!job.IsReinforcement) _lastPrimaryProgressRealtime = Time.realtimeSinceStartup;
            ReleaseForestBuildLeases(continuation);
            EndForestBuild(continuation);
        }

        private void CancelForestBuild(ForestBuildContinuation continuation, ForestTileAssemblyResult assembly,
            long acceptedCardsAtStart)
        {
            ForestAddJob job = continuation.Job;
            _forestCancelledGenerationJobs++;
            _forestCancelledJobsTotal++;
            if (continuation.CandidateIndex < continuation.CandidateTotal)
            {
                if (continuation.CandidateIndex > 0) _forestPartiallyProcessedResumableTiles++;
                _cardsBlockedByCandidateCompletion += Math.Max(0L, _densityAcceptedCards - acceptedCardsAtStart);
            }
            continuation.Enumerator.Dispose();
            DiscardForestBuildOutput(continuation, assembly);
            // A sync that ran while this tile was building counted it as pending and queued no job
            // for it, so the tile is queued again under the current epoch.
            if (job.Epoch != _forestGenerationEpoch && _hasBuildAnchor && _provider != null && _provider.IsReady &&
                !_forestTiles.ContainsKey(job.Key) && !_forestAddJobsByKey.ContainsKey(job.Key))
            {
                ForestAddJob retry = new ForestAddJob(job.X, job.Z, job.Key, job.Distance, _forestGenerationEpoch,
                    Time.realtimeSinceStartup, job.IsPrimaryCoverage);
                _forestAddQueue.Add(retry);
                _forestAddJobsByKey[job.Key] = retry;
            }
            EndForestBuild(continuation);
        }

        private void FailForestBuild(ForestBuildContinuation continuation, ForestTileAssemblyResult assembly, Exception failure)
        {
            _forestFailedJobsPermanent++;
            if (Time.realtimeSinceStartup - _lastForestJobWarningRealtime >= 5f)
            {
                _lastForestJobWarningRealtime = Time.realtimeSinceStartup;
                Logger.LogError("[New Horizons Treelines] FOREST TILE BUILD FAILED at tile " + continuation.Job.X + "," +
                    continuation.Job.Z + " (" + _forestCurrentJobStage + ", " +
                    (Time.realtimeSinceStartup - continuation.StartedRealtime).ToString("F1", CultureInfo.InvariantCulture) +
                    "s after start) -- job dropped: " + failure);
            }
            DiscardForestBuildOutput(continuation, assembly);
            EndForestBuild(continuation);
        }

        /// <summary>
        /// Destroys whatever a build produced before it was abandoned and removes its ground card
        /// records, then returns its leased buffers.
        /// </summary>
        private void DiscardForestBuildOutput(ForestBuildContinuation continuation, ForestTileAssemblyResult assembly)
        {
            if (assembly != null && assembly.Tile != null) assembly.Tile.Destroy();
            List<ForestChunkMeshSet> meshSets = continuation.Result != null ? continuation.Result.Chunks : null;
            for (int i = 0; meshSets != null && i < meshSets.Count; i++)
            {
                ForestChunkMeshSet set = meshSets[i];
                if (set.MassMesh != null) Destroy(set.MassMesh);
                if (set.TreeCardMesh != null) Destroy(set.TreeCardMesh);
                if (set.CanopyMesh != null) Destroy(set.CanopyMesh);
                if (set.MountainBiomeMesh != null) Destroy(set.MountainBiomeMesh);
                if (set.SwampBiomeMesh != null) Destroy(set.SwampBiomeMesh);
            }
            DeactivateGroundCardRecordsForTile(continuation.GroundOwnerKey, deleteRecords: true);
            ReleaseForestBuildLeases(continuation);
        }

        private void ReleaseForestBuildLeases(ForestBuildContinuation continuation)
        {
            // Buffers the builder already returned carry the Pooled flag and are skipped.
            for (int i = 0; i < continuation.LeasedChunkBuffers.Count; i++)
            {
                ReturnForestChunkBuffers(continuation.LeasedChunkBuffers[i]);
            }
            continuation.LeasedChunkBuffers.Clear();
        }

        private void EndForestBuild(ForestBuildContinuation continuation)
        {
            if (_activeForestBuild == continuation) _activeForestBuild = null;
            _forestActiveResumableJobs = 0;
            _forestCurrentlyBuildingTileKey = long.MinValue;
            _buildingPrimaryCoverageJob = false;
            _buildingReinforcementJob = false;
            _currentGroundCardOwnerTileKey = long.MinValue;
            _forestCurrentJobStage = "idle";
        }

        /// <summary>
        /// Moves a chunk's vertices into chunk-local space in slices of an eighth of the per-chunk
        /// vertex cap, yielding between slices.
        /// </summary>
        private IEnumerator ConvertVerticesToChunkLocalResumable(List<Vector3> vertices, Vector3 chunkOrigin)
        {
            const int slice = MaximumVerticesPerRendererChunk / 8;
            for (int start = 0; start < vertices.Count; start += slice)
            {
                int end = Mathf.Min(vertices.Count, start + slice);
                for (int i = start; i < end; i++)
                {
                    vertices[i] -= chunkOrigin;
                }
                _forestMeshVerticesThisFrame += end - start;
                if (end < vertices.Count) yield return null;
            }
        }

        /// <summary>
        /// Tree planes a primary-coverage build may place in one tile of the ring: the ring's
        /// reserved share of the global tree budget spread over the tiles its area holds, so the
        /// first tiles of a ring cannot use up what its other tiles need for primary coverage.
        /// </summary>
        private int PrimaryTreePlaneTargetForRing(ForestRing ring)
        {
            float[] boundaries = RingBoundaries();
            int index = (int)ring;
            float inner = index == 0 ? ContinuityStart() : boundaries[Mathf.Min(index, boundaries.Length) - 1];
            float outer = index < boundaries.Length ? boundaries[index] : Mathf.Max(inner, FinalForestRange());
            float tileSize = ContinuityTileSize();
            float tiles = Mathf.Max(1f, Mathf.PI * Mathf.Max(0f, outer * outer - inner * inner) / (tileSize * tileSize));
            return Mathf.Max(2, Mathf.CeilToInt(GlobalTreeCardPlaneBudget() * RingTreeShare(ring) / tiles));
        }
    }
}
