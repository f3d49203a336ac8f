/*
 * Decides which forest tiles should exist around the build anchor and reconciles the live tile
 * set, the pending add queue and the tile cache against that decision.
 * ComputeDesiredForestTileRequests collects candidate tiles inside the continuity band.
 * OrderForestRequestsCoverageFirst then caps them to the budget, giving each ring-and-sector slot
 * that has land one tile before any slot gets a second. SyncForestTilesIncremental retires,
 * cancels, keeps or queues tiles by key, keeping _forestAddQueue and _forestAddJobsByKey in step,
 * and ComputeForestJobPriorityScore ranks the queued jobs. The remaining methods gate startup and
 * repair work, and a frame-time governor shrinks per-frame budgets through _adaptivePressure,
 * which OptionalForestWorkAllowed also reads.
 */
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using System;
using System.Collections.Generic;

namespace TelbeVex
{
    public sealed partial class TelbeVexPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Rebinds every chunk of a tile to its own meshes and to the plugin's shared materials,
        /// reapplies renderer settings, then leaves each chunk disabled with recalculated bounds. A
        /// null tile does nothing and null chunks are skipped.
        /// </summary>
        private void ResetForestTileRendererBindings(ForestTile tile)
        {
            if (tile == null)
            {
                return;
            }

            for (int i = 0; i < tile.Chunks.Count; i++)
            {
                ForestChunk chunk = tile.Chunks[i];
                if (chunk == null)
                {
                    continue;
                }

                chunk.MassFilter.sharedMesh = null;
                chunk.TreeFilter.sharedMesh = null;
                chunk.CanopyFilter.sharedMesh = null;
                chunk.MountainBiomeFilter.sharedMesh = null;
                chunk.SwampBiomeFilter.sharedMesh = null;

                // Materials are cleared first because each one below is reassigned only when its
                // mesh exists, so a renderer whose mesh is now null ends with no material instead
                // of a leftover one.
                chunk.MassRenderer.sharedMaterial = null;
                chunk.TreeRenderer.sharedMaterial = null;
                chunk.CanopyRenderer.sharedMaterial = null;
                chunk.MountainBiomeRenderer.sharedMaterial = null;
                chunk.SwampBiomeRenderer.sharedMaterial = null;

                chunk.MassFilter.sharedMesh = chunk.MassMesh;
                chunk.TreeFilter.sharedMesh = chunk.TreeCardMesh;
                chunk.CanopyFilter.sharedMesh = chunk.CanopyMesh;
                chunk.MountainBiomeFilter.sharedMesh = chunk.MountainBiomeMesh;
                chunk.SwampBiomeFilter.sharedMesh = chunk.SwampBiomeMesh;

                if (chunk.MassMesh != null)
                {
                    chunk.MassRenderer.sharedMaterial = _forestMaterial;
                }

                if (chunk.TreeCardMesh != null)
                {
                    chunk.TreeRenderer.sharedMaterial = _treeCardMaterial;
                }

                if (chunk.CanopyMesh != null)
                {
                    chunk.CanopyRenderer.sharedMaterial = _canopyCardMaterial;
                }

                if (chunk.MountainBiomeMesh != null)
                {
                    chunk.MountainBiomeRenderer.sharedMaterial = _mountainBiomeCardMaterial;
                }

                if (chunk.SwampBiomeMesh != null)
                {
                    chunk.SwampBiomeRenderer.sharedMaterial = _swampBiomeCardMaterial;
                }

                // The mass renderer gets the general configuration, and the four card renderers
                // get the tree-card configuration.
                ConfigureRenderer(chunk.MassRenderer);
                ConfigureTreeCardRenderer(chunk.TreeRenderer);
                ConfigureTreeCardRenderer(chunk.CanopyRenderer);
                ConfigureTreeCardRenderer(chunk.MountainBiomeRenderer);
                ConfigureTreeCardRenderer(chunk.SwampBiomeRenderer);

                // The chunk ends disabled even if it was visible before, so enabling it again is
                // up to the code that triggered the rebind.
                chunk.SetEnabled(false);
                chunk.RecalculateBounds();
            }
        }


        /// <summary>
        /// Example: if ForestCoverageSectorCount were 8, a point due east of the anchor has heading
        /// 0, normalized 0.5, and floor(0.5 * 8) gives sector 4. A point due west gives heading PI,
        /// normalized 1.0, and the clamp turns 8 into 7.
        /// </summary>
        private int ForestCoverageSector(float worldX, float worldZ)
        {
            float heading = Mathf.Atan2(worldZ - _buildAnchor.z, worldX - _buildAnchor.x);
            float normalized = (heading + Mathf.PI) / (Mathf.PI * 2f);
            // Atan2 gives -PI..PI, so heading + PI over 2*PI maps the direction to 0..1. The
            // bucket count and the clamp both come from ForestCoverageSectorCount, which the
            // callers also use to index their arrays, so sector indexes stay inside them. The
            // clamp also catches the 1.0 edge, where heading equals PI and the floor would land
            // one past the last bucket.
            return Mathf.Clamp(Mathf.FloorToInt(normalized * ForestCoverageSectorCount), 0, ForestCoverageSectorCount - 1);
        }

        /// <summary>
        /// While the surface provider is absent or not ready, every point counts as forest land, so
        /// tiles are not rejected before sampling is possible. Once it is ready, a point qualifies
        /// only if sampling succeeds, the sample is valid, it is not water or ocean, and its biome
        /// mask has no Ocean bit.
        /// </summary>
        private bool IsValidForestLandSample(float worldX, float worldZ)
        {
            if (_provider == null || !_provider.IsReady)
            {
                return true;
            }

            WorldSurfaceSample sample;
            return _provider.TrySample(worldX, worldZ, out sample) &&
                   sample.Valid &&
                   !sample.IsWaterOrOcean &&
                   (sample.Biome & Heightmap.Biome.Ocean) == 0;
        }

        /// <summary>
        /// Probes a 5 by 5 grid at fractions 0.08, 0.29, 0.50, 0.71 and 0.92 of the tile edge,
        /// staying off the borders, and returns true on the first land hit. It returns false only
        /// after all 25 probes fail.
        /// </summary>
        private bool TileContainsValidForestLand(TileRequest request, float tileSize)
        {
            // Tile coordinates times tile size give the tile's minimum corner, which is where the
            // probe offsets start.
            float baseX = request.X * tileSize;
            float baseZ = request.Z * tileSize;
            for (int zi = 0; zi < 5; zi++)
            {
                float fz = baseZ + tileSize * (0.08f + zi * 0.21f);
                for (int xi = 0; xi < 5; xi++)
                {
                    float fx = baseX + tileSize * (0.08f + xi * 0.21f);
                    if (IsValidForestLandSample(fx, fz))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Rebuilds the per-ring land bookkeeping (_ringSectorHasValidLand, _ringValidLandSectors,
        /// _primaryCoverageKeys) on every call. Land tiles go into (ring, sector) slots and the
        /// rest into a reinforcement list. Slots are drained round-robin, one tile per slot per
        /// pass, with rings in the outer loop. Example with budget 5, slot A holding three tiles,
        /// slot B one, and two reinforcement tiles: the passes take A0 and B0, then A1, then A2,
        /// and the last place goes to the first reinforcement tile.
        /// </summary>
        private List<TileRequest> OrderForestRequestsCoverageFirst(List<TileRequest> requests, float tileSize, int budget)
        {
            Array.Clear(_ringSectorHasValidLand, 0, _ringSectorHasValidLand.Length);
            Array.Clear(_ringValidLandSectors, 0, _ringValidLandSectors.Length);
            _primaryCoverageKeys.Clear();

            // The first dimension, ForestRingCount, must match the ForestRing values returned by
            // RingForDistance, because the ring enum is cast straight to an index.
            List<TileRequest>[,] primary = new List<TileRequest>[ForestRingCount, ForestCoverageSectorCount];
            int[,] primaryCursor = new int[ForestRingCount, ForestCoverageSectorCount];
            bool[,] primarySectorCounted = new bool[ForestRingCount, ForestCoverageSectorCount];
            List<TileRequest> reinforcement = new List<TileRequest>(requests.Count);

            for (int i = 0; i < requests.Count; i++)
            {
                TileRequest request = requests[i];
                ForestRing ring = RingForDistance(request.Distance);
                // The sector is taken from the tile centre, not its corner, so a tile straddling a
                // sector border is assigned by its middle.
                float centerX = (request.X + 0.5f) * tileSize;
                float centerZ = (request.Z + 0.5f) * tileSize;
                int sector = ForestCoverageSector(centerX, centerZ);
                bool validLand = TileContainsValidForestLand(request, tileSize);

                if (validLand)
                {
                    // The primary flag goes into the slot list with the request. Only requests
                    // that actually fit in the budget are recorded in _primaryCoverageKeys below.
                    request.IsPrimaryCoverage = true;
                    if (primary[(int)ring, sector] == null)
                    {
                        primary[(int)ring, sector] = new List<TileRequest>();
                    }
                    primary[(int)ring, sector].Add(request);
                    // The flag marks that the slot has already been counted, so each (ring, sector)
                    // adds one to _ringValidLandSectors at most once.
                    if (!primarySectorCounted[(int)ring, sector])
                    {
                        primarySectorCounted[(int)ring, sector] = true;
                        _ringSectorHasValidLand[(int)ring, sector] = true;
                        _ringValidLandSectors[(int)ring]++;
                    }
                }
                else
                {
                    reinforcement.Add(request);
                }
            }

            for (int ring = 0; ring < ForestRingCount; ring++)
            {
                for (int sector = 0; sector < ForestCoverageSectorCount; sector++)
                {
                    List<TileRequest> sectorRequests = primary[ring, sector];
                    if (sectorRequests != null)
                    {
                        // Each slot is sorted resident-then-distance, so the cursor below takes
                        // tiles in that order within the slot.
                        sectorRequests.Sort(TileRequest.CompareResidentThenDistance);
                    }
                }
            }
            reinforcement.Sort(TileRequest.CompareResidentThenDistance);

            List<TileRequest> ordered = new List<TileRequest>(Mathf.Min(requests.Count, budget));
            // The any flag ends the loop when a full pass over every slot takes nothing, which
            // means all primary slots are drained before the budget runs out.
            bool any = true;
            while (ordered.Count < budget && any)
            {
                any = false;
                for (int ring = 0; ring < ForestRingCount && ordered.Count < budget; ring++)
                {
                    for (int sector = 0; sector < ForestCoverageSectorCount && ordered.Count < budget; sector++)
                    {
                        List<TileRequest> sectorRequests = primary[ring, sector];
                        int cursor = primaryCursor[ring, sector];
                        if (sectorRequests != null && cursor < sectorRequests.Count)
                        {
                            TileRequest selected = sectorRequests[cursor];
                            primaryCursor[ring, sector] = cursor + 1;
                            ordered.Add(selected);
                            _primaryCoverageKeys.Add(selected.Key);
                            any = true;
                        }
                    }
                }
            }

            // Reinforcement tiles only fill whatever budget is left after every primary slot is
            // empty, so a large budget is needed before tiles without valid land are queued at
            // all.
            for (int i = 0; i < reinforcement.Count && ordered.Count < budget; i++)
            {
                ordered.Add(reinforcement[i]);
            }

            return ordered;
        }

        /// <summary>
        /// Builds a square grid of tiles around _buildAnchor that spans ContinuityEnd plus one tile
        /// plus the preload padding (192 if the setting is missing), then keeps only tiles whose
        /// distance falls in the ring from one tile inside ContinuityStart out to that range and
        /// that lie inside the world. It records counts in diagnostic fields and returns the
        /// coverage-first, budget-capped order.
        /// </summary>
        private List<TileRequest> ComputeDesiredForestTileRequests()
        {
            float tileSize = ContinuityTileSize();
            float preloadPadding = _forestPreloadDistance != null ? _forestPreloadDistance.Value : 192f;
            float requestRange = ContinuityEnd() + tileSize + preloadPadding;
            int budget = MaxForestTiles();
            _lastForestBudget = budget;

            // Flooring both ends with inclusive loops covers every tile touching the square.
            // Example: anchor x 100, range 300, tile size 64 gives minX floor(-200/64) = -4 and
            // maxX floor(400/64) = 6, so 11 columns.
            int minX = Mathf.FloorToInt((_buildAnchor.x - requestRange) / tileSize);
            int maxX = Mathf.FloorToInt((_buildAnchor.x + requestRange) / tileSize);
            int minZ = Mathf.FloorToInt((_buildAnchor.z - requestRange) / tileSize);
            int maxZ = Mathf.FloorToInt((_buildAnchor.z + requestRange) / tileSize);

            List<TileRequest> requests = new List<TileRequest>();
            for (int z = minZ; z <= maxZ; z++)
            {
                for (int x = minX; x <= maxX; x++)
                {
                    float distance = DistanceToTile(_buildAnchor.x, _buildAnchor.z, x, z, tileSize);
                    // With continuity disabled, every tile is skipped and the request list comes
                    // back empty, which makes the sync retire or cancel everything that is not a
                    // kept repair tile.
                    if (!_forestContinuityEnabled.Value || distance > requestRange)
                    {
                        continue;
                    }

                    // Tiles nearer than one tile inside ContinuityStart are left out. Max keeps
                    // the threshold at zero when ContinuityStart is smaller than a tile.
                    if (distance < Mathf.Max(0f, ContinuityStart() - tileSize))
                    {
                        continue;
                    }

                    if (!TileInsideWorld(x, z, tileSize))
                    {
                        continue;
                    }

                    long tileKey = TileKey(x, z);
                    TileRequest request = new TileRequest(x, z, distance, tileKey, false);
                    // A tile counts as resident if it is active, already queued or cached. This
                    // flag feeds the resident-then-distance comparison used when ordering slots.
                    request.IsResident = _forestTiles.ContainsKey(tileKey) || _forestAddJobsByKey.ContainsKey(tileKey) || _forestTileCache.ContainsKey(tileKey);
                    requests.Add(request);
                }
            }

            requests.Sort(TileRequest.CompareDistance);
            // This counts every candidate before the budget cap, while _lastForestTileQueued below
            // counts what survived it.
            _lastForestTileRequests = requests.Count;
            List<TileRequest> ordered = OrderForestRequestsCoverageFirst(requests, tileSize, budget);
            _lastForestTileQueued = ordered.Count;
            // The status text is appended with +=, not assigned, so it accumulates onto whatever
            // the field already holds.
            _lastQueueBudgetStatus += " | forest requests " + requests.Count + " coverage-first capped to " + ordered.Count + "/" + budget + " | primary sectors " + _primaryCoverageKeys.Count + " | panic ceiling " + PanicTileCeiling();
            return ordered;
        }

        /// <summary>
        /// Reconciles _forestTiles and _forestAddQueue against the desired request set without
        /// destroying tiles that remain desired.
        /// </summary>
        private void SyncForestTilesIncremental(string reason)
        {
            // These per-update counters are reset before the early return, so the legacy path also
            // starts from zero.
            _forestPlanesAddedThisUpdate = 0;
            _forestPlanesRemovedThisUpdate = 0;

            // A missing setting counts as enabled; only an explicit false takes the full-teardown
            // path.
            if (_enableIncrementalForestStreaming != null && !_enableIncrementalForestStreaming.Value)
            {
                SyncForestTilesLegacyFullTeardown(reason);
                return;
            }

            // 1. Compute the set of tile keys that remain desired this update.
            List<TileRequest> requests = ComputeDesiredForestTileRequests();
            HashSet<long> desiredKeys = new HashSet<long>();
            for (int i = 0; i < requests.Count; i++)
            {
                desiredKeys.Add(requests[i].Key);
            }
            _forestDesiredChunkCount = desiredKeys.Count;

            // 2. Retire tiles that are no longer desired. Coverage-repair tiles still inside the
            //    continuity band are kept and counted as retained active tiles.
            List<long> activeKeys = new List<long>(_forestTiles.Keys);
            int removedCount = 0;
            int retainedActive = 0;
            for (int i = 0; i < activeKeys.Count; i++)
            {
                if (!desiredKeys.Contains(activeKeys[i]))
                {
                    ForestTile staleTile;
                    // A repair tile is kept if its centre lies within one tile size of the
                    // continuity band. Example: start 1000, end 3000, size 128 keeps it between
                    // 872 and 3128 units from the anchor.
                    bool repair = _forestTiles.TryGetValue(activeKeys[i], out staleTile) &&
                                  staleTile != null &&
                                  staleTile.IsCoverageRepair &&
                                  FlatDistance(staleTile.Center.x, staleTile.Center.z, _buildAnchor.x, _buildAnchor.z) >= ContinuityStart() - staleTile.Size &&
                                  FlatDistance(staleTile.Center.x, staleTile.Center.z, _buildAnchor.x, _buildAnchor.z) <= ContinuityEnd() + staleTile.Size;
                    if (repair)
                    {
                        retainedActive++;
                        continue;
                    }

                    // The second argument is true for null or non-repair tiles and false for
                    // repair tiles that fell outside the band.
                    RetireForestTile(activeKeys[i], staleTile == null || !staleTile.IsCoverageRepair);
                    removedCount++;
                }
            }
            _forestQueuedRemoveCount = removedCount;

            // Iterating backwards keeps RemoveAt from shifting entries that have not been visited
            // yet. The queue and the key map are updated together so they keep listing the same
            // jobs.
            for (int i = _forestAddQueue.Count - 1; i >= 0; i--)
            {
                if (!desiredKeys.Contains(_forestAddQueue[i].Key))
                {
                    _forestAddJobsByKey.Remove(_forestAddQueue[i].Key);
                    _forestAddQueue.RemoveAt(i);
                    _forestCancelledObsoleteJobs++;
                }
            }
            // Cache eviction runs after retiring and cancelling and before new jobs are queued.
            EvictForestCacheOutsideRetention();

            int addedCount = 0;
            int retainedPending = 0;
            int retainedCached = 0;

            // 3. Ensure every desired request is covered by an active, building, queued or cached tile.
            for (int i = 0; i < requests.Count; i++)
            {
                TileRequest req = requests[i];
                // The checks go in this order: active, currently building, cached, then already
                // queued. The first match decides how the key is counted.
                if (_forestTiles.ContainsKey(req.Key))
                {
                    retainedActive++;
                    continue;
                }

                if (req.Key == _forestCurrentlyBuildingTileKey)
                {
                    retainedPending++;
                    continue;
                }

                // A cached key does not stop here. It still falls through and gets a job, but it
                // is counted as retained cached rather than added.
                bool retainedCachedTile = _forestTileCache.ContainsKey(req.Key);
                if (retainedCachedTile)
                {
                    retainedCached++;
                }

                ForestAddJob existing;
                // Reusing the job keeps its original QueuedAtRealtime, so its waiting bonus in the
                // priority score keeps growing across syncs.
                if (_forestAddJobsByKey.TryGetValue(req.Key, out existing))
                {
                    // Keep the existing job, but refresh its scheduling metadata so it obeys the
                    // current coverage-first ordering.
                    existing.Distance = req.Distance;
                    existing.IsPrimaryCoverage = req.IsPrimaryCoverage;
                    retainedPending++;
                    continue;
                }

                // The new job is stamped with the current generation epoch and the current real
                // time, and that timestamp drives the waiting-time bonus in
                // ComputeForestJobPriorityScore.
                ForestAddJob job = new ForestAddJob(req.X, req.Z, req.Key, req.Distance, _forestGenerationEpoch, Time.realtimeSinceStartup, req.IsPrimaryCoverage);
                _forestAddQueue.Add(job);
                _forestAddJobsByKey[req.Key] = job;
                if (!retainedCachedTile)
                {
                    addedCount++;
                }
            }

            // Defensive duplicate accounting. _forestAddJobsByKey makes duplicates unlikely.
            int duplicateCount = CountDuplicateForestJobKeys();
            if (duplicateCount > 0)
            {
                _forestDuplicateJobsDetected += duplicateCount;
                Logger.LogError("[New Horizons Treelines] DUPLICATE FOREST JOB DETECTED -- " +
                    duplicateCount + " duplicate tile key(s) found in the pending forest queue after sync.");
            }

            _forestQueuedAddCount = addedCount;
            _forestRetainedActiveLastSync = retainedActive;
            _forestRetainedPendingLastSync = retainedPending;
            _forestRetainedCachedLastSync = retainedCached;
            // A key that is both cached and already queued was counted in both the cached and the
            // pending totals, so this sum can count it twice.
            _forestRetainedUnchangedCount = retainedActive + retainedPending + retainedCached;
            _lastIncrementalUpdateReason = reason +
                " (keep active " + retainedActive + ", keep pending " + retainedPending +
                ", keep cached " + retainedCached + ", add " + addedCount +
                ", remove " + removedCount + ", duplicates " + duplicateCount + ")";

            UpdateRingSectorCoverageState();
        }


        /// <summary>
        /// Counts tile keys that appear more than once in _forestAddQueue.
        /// Should always return zero. If non-zero, the caller logs an error
        /// and increments _forestDuplicateJobsDetected.
        /// </summary>
        private int CountDuplicateForestJobKeys()
        {
            if (_forestAddQueue.Count <= 1) return 0;
            HashSet<long> seen = new HashSet<long>();
            int duplicates = 0;
            for (int i = 0; i < _forestAddQueue.Count; i++)
            {
                // HashSet.Add returns false on a repeat, so a key that appears three times adds 2
                // to the count.
                if (!seen.Add(_forestAddQueue[i].Key)) duplicates++;
            }
            return duplicates;
        }

        /// <summary>
        /// Reports the work state of a tile key.
        /// </summary>
        private bool TryGetForestTileWorkState(long tileKey, out ForestTileWorkState state)
        {
            // The check order sets precedence: a key that is both active and cached reports
            // Active, and Retiring is reported only if the key is not active, building or pending.
            if (_forestTiles.ContainsKey(tileKey))
            {
                state = ForestTileWorkState.Active;
                return true;
            }
            if (_forestCurrentlyBuildingTileKey == tileKey)
            {
                state = ForestTileWorkState.Building;
                return true;
            }
            if (_forestAddJobsByKey.ContainsKey(tileKey))
            {
                state = ForestTileWorkState.Pending;
                return true;
            }
            if (_forestRetirementQueue.Count > 0)
            {
                // Retiring tiles are not indexed by key, so this is a linear scan that rebuilds
                // each tile's key from its coordinates.
                foreach (ForestTile retiring in _forestRetirementQueue)
                {
                    if (TileKey(retiring.TileX, retiring.TileZ) == tileKey)
                    {
                        state = ForestTileWorkState.Retiring;
                        return true;
                    }
                }
            }
            if (_forestTileCache.ContainsKey(tileKey))
            {
                state = ForestTileWorkState.Cached;
                return true;
            }
            state = ForestTileWorkState.None;
            return false;
        }

        /// <summary>
        /// Legacy full teardown. Only invoked when incremental forest streaming is disabled;
        /// it retires every active tile and requeues every desired tile from scratch.
        /// </summary>
        private void SyncForestTilesLegacyFullTeardown(string reason)
        {
            // Every active tile is retired with false, the cache is purged, and the queue and key
            // map are emptied before recomputing. As a result, every desired tile becomes a fresh
            // job, and nothing counts as retained.
            List<long> activeKeys = new List<long>(_forestTiles.Keys);
            for (int i = 0; i < activeKeys.Count; i++)
            {
                RetireForestTile(activeKeys[i], false);
            }

            PurgeForestTileCache();
            _forestAddQueue.Clear();
            _forestAddJobsByKey.Clear();

            List<TileRequest> requests = ComputeDesiredForestTileRequests();
            for (int i = 0; i < requests.Count; i++)
            {
                TileRequest req = requests[i];
                ForestAddJob job = new ForestAddJob(req.X, req.Z, req.Key, req.Distance, _forestGenerationEpoch, Time.realtimeSinceStartup, req.IsPrimaryCoverage);
                _forestAddQueue.Add(job);
                _forestAddJobsByKey[req.Key] = job;
            }

            _forestDesiredChunkCount = requests.Count;
            _forestQueuedAddCount = requests.Count;
            _forestRetainedUnchangedCount = 0;
            // The remove count is every tile that was active before the teardown, whether or not
            // it is desired again.
            _forestQueuedRemoveCount = activeKeys.Count;
            _lastIncrementalUpdateReason = reason + " (incremental streaming disabled -- legacy full teardown, " + requests.Count + " tiles requeued)";
            UpdateRingSectorCoverageState();
        }


        /// <summary>
        /// Adds weighted terms, so larger bands dominate smaller ones: a close-urgent bonus, a
        /// primary or empty-sector bonus (or a smaller reinforcement one), a ring bonus for
        /// non-reinforcement jobs, then small camera, velocity, waiting and empty-ring adjustments.
        /// Example: a primary, close-urgent job at distance 500 that RingForDistance puts in Near
        /// scores 1e6 + 4e6 - 5000 + 15e6 = 20,995,000 before the direction terms.
        /// </summary>
        private float ComputeForestJobPriorityScore(ForestAddJob job)
        {
            float handoffDistance = NativeTreelineHandoff() + 128f + ContinuityTileSize();
            bool closeUrgent = job.Distance <= handoffDistance;
            float score = closeUrgent ? 1000000f : 0f;

            // Primary coverage and empty valid sectors outrank reinforcement work.
            if (job.IsPrimaryCoverage || JobTargetsEmptyValidSector(job))
            {
                // The else-if means a job that is both primary and reinforcement takes only the
                // primary bonus.
                score += 4000000f;
            }
            else if (job.IsReinforcement)
            {
                score += 250000f;
            }

            // Nearer jobs score slightly higher.
            score -= job.Distance * 10f;

            // Reinforcement jobs get no ring bonus at all, so they rank below ring-bonus jobs of
            // similar standing.
            if (!job.IsReinforcement)
            {
                switch (RingForDistance(job.Distance))
                {
                    case ForestRing.Handoff: score += 20000000f; break;
                    case ForestRing.Near: score += 15000000f; break;
                    case ForestRing.Mid: score += 10000000f; break;
                    case ForestRing.Far: score += 6000000f; break;
                    default: score += 3000000f; break;
                }
            }

            float tileSize = ContinuityTileSize();
            float centerX = (job.X + 0.5f) * tileSize;
            float centerZ = (job.Z + 0.5f) * tileSize;

            float dx = centerX - _streamingViewOrigin.x;
            float dz = centerZ - _streamingViewOrigin.z;
            float flatDist = Mathf.Sqrt(dx * dx + dz * dz);

            // Small guards the normalisation. A tile centred on the view origin gets no camera or
            // velocity term.
            if (flatDist > Small)
            {
                dx /= flatDist;
                dz /= flatDist;

                float dot = dx * _streamingCameraForwardFlat.x + dz * _streamingCameraForwardFlat.z;
                // With predictive priority on, the weight comes from its strength setting (3000 if
                // that setting is missing). With it off, a fixed 2000 is used. A tile straight
                // ahead gains the full weight, and one straight behind loses it.
                float cameraWeight = (_enablePredictiveStreamingPriority != null && _enablePredictiveStreamingPriority.Value)
                    ? (_predictiveCameraPriorityStrength != null ? _predictiveCameraPriorityStrength.Value : 3000f)
                    : 2000f;
                score += dot * cameraWeight;

                // The velocity term applies only above 1 unit per second, since it compares the
                // squared magnitude with 1.
                if (_enablePredictiveStreamingPriority != null && _enablePredictiveStreamingPriority.Value && _streamingVelocityFlat.sqrMagnitude > 1.0f)
                {
                    Vector3 vNorm = _streamingVelocityFlat.normalized;
                    float velDot = dx * vNorm.x + dz * vNorm.z;
                    float velWeight = _predictiveMovementPriorityStrength != null ? _predictiveMovementPriorityStrength.Value : 5000f;
                    score += velDot * velWeight;
                }
            }

            if (ShouldDeferReinforcementForPerformance(job))
            {
                score -= 8000000f;
            }

            float waitingSeconds = Time.realtimeSinceStartup - job.QueuedAtRealtime;
            // Waiting adds 50 per second queued, capped at 5000, which is reached after 100
            // seconds.
            score += Mathf.Min(waitingSeconds * 50f, 5000f);
            if (_ringPlaneCountsCache != null)
            {
                // The ring enum is cast straight to an index into the cached per-ring plane
                // counts. A ring with no tree and no canopy planes lifts every job in it by
                // 500,000.
                RingPlaneCounts counts = _ringPlaneCountsCache[(int)RingForDistance(job.Distance)];
                if (counts.Tree == 0 && counts.Canopy == 0)
                {
                    score += 500000f;
                }
            }
            return score;
        }


        /// <summary>
        /// Without a setting, the per-renderer-chunk card limit is used. Otherwise the value is
        /// clamped to 64..5000, so 10000 becomes 5000.
        /// </summary>
        private int EffectiveMaximumCandidateCellsPerTileBuild()
        {
            if (_maximumCandidateCellsPerTileBuild == null)
            {
                return MaximumSinglePlaneCardsPerRendererChunk;
            }

            return Mathf.Clamp(_maximumCandidateCellsPerTileBuild.Value, 64, 5000);
        }

        /// <summary>
        /// Defaults to 48 evaluations. A configured value is clamped to 8..256.
        /// </summary>
        private int CandidateEvaluationsPerResumableStep()
        {
            if (_candidateEvaluationsPerResumableStep == null)
            {
                return 48;
            }

            return Mathf.Clamp(_candidateEvaluationsPerResumableStep.Value, 8, 256);
        }

        private bool StartupHitchGuardEnabled()
        {
            // A missing setting leaves the hitch guard on.
            return _enableStartupHitchGuard == null || _enableStartupHitchGuard.Value;
        }

        private float SecondsSinceForestAtlasReady()
        {
            // A negative timestamp means the atlas is not ready yet, and that reads as zero
            // seconds. Max keeps the result non-negative.
            if (_forestAtlasReadyRealtime < 0f)
            {
                return 0f;
            }

            return Mathf.Max(0f, Time.realtimeSinceStartup - _forestAtlasReadyRealtime);
        }

        /// <summary>
        /// Stays false until the atlas is ready, then true for the configured delay, which defaults
        /// to 1.5 s and is clamped so it is never negative.
        /// </summary>
        private bool StartupInitialDelayActive()
        {
            if (!StartupHitchGuardEnabled() || _forestAtlasReadyRealtime < 0f)
            {
                return false;
            }

            float delay = _startupInitialDelaySeconds != null
                ? Mathf.Max(0f, _startupInitialDelaySeconds.Value)
                : 1.5f;
            return SecondsSinceForestAtlasReady() < delay;
        }

        /// <summary>
        /// Before the atlas is ready, the guard is active as soon as a build anchor exists.
        /// Afterwards it lasts the safe-mode window: with the default 45 s and the atlas ready at
        /// 100 s, it stays active until 145 s.
        /// </summary>
        private bool StartupHitchGuardActive()
        {
            if (!StartupHitchGuardEnabled())
            {
                return false;
            }

            if (_forestAtlasReadyRealtime < 0f)
            {
                return _hasBuildAnchor;
            }

            float safeModeSeconds = _startupSafeModeSeconds != null
                ? Mathf.Max(0f, _startupSafeModeSeconds.Value)
                : 45f;
            return SecondsSinceForestAtlasReady() < safeModeSeconds;
        }

        /// <summary>
        /// Optional work waits while the startup guard is on, while the governor is active with
        /// pressure at 0.25 or more, and while any coverage repair is queued, so repair comes
        /// first.
        /// </summary>
        private bool OptionalForestWorkAllowed()
        {
            if (StartupHitchGuardActive())
            {
                return false;
            }

            if (AdaptiveHighPresetGovernorActive() && _adaptivePressure >= 0.25f)
            {
                return false;
            }

            if (_coverageRepairQueue.Count > 0)
            {
                return false;
            }

            return true;
        }

        private bool CoverageRepairAllowedThisFrame()
        {
            if (StartupHitchGuardActive())
            {
                return false;
            }

            // Repair needs at least this many active tiles, 24 by default, with negative settings
            // treated as zero.
            int minimumActiveChunks = _minimumActiveChunksBeforeCoverageRepair != null
                ? Mathf.Max(0, _minimumActiveChunksBeforeCoverageRepair.Value)
                : 24;

            if (_forestTiles.Count < minimumActiveChunks)
            {
                return false;
            }

            /* Repair does not start on a hot frame or once the generation budget is spent. */
            float frameMs = Time.unscaledDeltaTime * 1000f;
            float pauseGeneration = _pauseGenerationAboveFrameTimeMs != null
                ? _pauseGenerationAboveFrameTimeMs.Value
                : 40f;
            // The cutoff is the lower of the pause threshold and 25 ms. With the default 40,
            // repair stops above 25 ms frames, and a setting of 20 lowers the cutoff to 20 ms.
            if (frameMs > Mathf.Min(pauseGeneration, 25f))
            {
                return false;
            }
            if (ForestGenerationFrameBudgetExpired())
            {
                return false;
            }

            return true;
        }

        private bool AdaptiveHighPresetGovernorActive()
        {
            // A missing setting turns the governor off.
            if (_enableAdaptiveHighPresetGovernor == null || !_enableAdaptiveHighPresetGovernor.Value)
            {
                return false;
            }

            // A missing preset setting falls back to enum value 7. The Custom preset counts only
            // when the extension distance is at least 7000.
            QualityPreset preset = (QualityPreset)(_qualityPreset != null ? (int)_qualityPreset.Value : 7);
            return preset == QualityPreset.High ||
                   preset == QualityPreset.Ultra ||
                   preset == QualityPreset.Horizon ||
                   (preset == QualityPreset.Custom && ExtensionDistance() >= 7000f);
        }

        /// <summary>
        /// Runs every frame. It keeps an exponential average of frame time, turns it into a
        /// pressure between 0 and 1, and scales the generation budget, mesh uploads, chunk
        /// activations and tiles per frame down from their base values as pressure rises. When the
        /// governor is inactive, it resets pressure and restores the base values instead.
        /// </summary>
        private void UpdateAdaptivePerformanceGovernor()
        {
            // Clamping to 1..250 ms stops a single very long frame from swamping the average.
            float immediateFrameMs = Mathf.Clamp(Time.unscaledDeltaTime * 1000f, 1f, 250f);
            int samples = _adaptiveFrameSmoothingSamples != null ? Mathf.Clamp(_adaptiveFrameSmoothingSamples.Value, 8, 180) : 45;
            // This is the standard exponential-average factor 2/(N+1): 45 samples gives about
            // 0.0435 per frame.
            float smoothing = 2f / (samples + 1f);

            _adaptiveAverageFrameMs = Mathf.Lerp(_adaptiveAverageFrameMs, immediateFrameMs, smoothing);

            if (!AdaptiveHighPresetGovernorActive())
            {
                _adaptivePressure = 0f;
                _adaptiveStableSeconds = 0f;
                _adaptiveHardSpikeCooldownRemaining = 0f;
                _adaptiveBuildOverrunCooldownRemaining = 0f;
                _adaptiveEffectiveGenerationBudgetMs = _forestGenerationTimeBudgetMs != null ? _forestGenerationTimeBudgetMs.Value : 2f;
                _adaptiveEffectiveMeshUploads = BaseMaximumMeshUploadsPerFrame();
                _adaptiveEffectiveChunkActivations = _maxChunkActivationsPerFrame != null ? _maxChunkActivationsPerFrame.Value : 8;
                _adaptiveEffectiveTilesPerFrame = BaseTilesBuiltPerFrame();
                _adaptiveGovernorState = "inactive for current preset";
                return;
            }

            float targetFrameMs = _adaptiveTargetFrameTimeMs != null ? _adaptiveTargetFrameTimeMs.Value : 16.67f;
            // Soft and hard thresholds are forced at least 0.5 ms above the level below them,
            // which keeps the InverseLerp range non-empty.
            float softMs = Mathf.Max(targetFrameMs + 0.5f, _adaptiveSoftFrameTimeMs != null ? _adaptiveSoftFrameTimeMs.Value : 22.22f);
            float hardMs = Mathf.Max(softMs + 0.5f, _adaptiveHardFrameTimeMs != null ? _adaptiveHardFrameTimeMs.Value : 33.33f);

            // Pressure rises linearly from the target to the hard threshold. With defaults, an
            // average of 25 ms gives about 0.5.
            float pressureTarget = _adaptiveAverageFrameMs <= targetFrameMs
                ? 0f
                : Mathf.Clamp01(Mathf.InverseLerp(targetFrameMs, hardMs, _adaptiveAverageFrameMs));

            if (immediateFrameMs >= hardMs)
            {
                _adaptiveHardSpikeCooldownRemaining = Mathf.Max(
                    _adaptiveHardSpikeCooldownRemaining,
                    _adaptiveHardSpikeCooldownSeconds != null ? _adaptiveHardSpikeCooldownSeconds.Value : BlackForestStandardCellFractionThreshold);
                pressureTarget = 1f;
            }

            float deltaSeconds = Mathf.Max(0f, Time.unscaledDeltaTime);
            _adaptiveHardSpikeCooldownRemaining = Mathf.Max(0f, _adaptiveHardSpikeCooldownRemaining - deltaSeconds);
            _adaptiveBuildOverrunCooldownRemaining = Mathf.Max(0f, _adaptiveBuildOverrunCooldownRemaining - deltaSeconds);

            if (pressureTarget > _adaptivePressure)
            {
                // Pressure rises at 3.5 per second, so going from 0 to 1 takes about 0.29 s. Any
                // rise also resets the stable timer.
                _adaptivePressure = Mathf.MoveTowards(_adaptivePressure, pressureTarget, deltaSeconds * 3.5f);
                _adaptiveStableSeconds = 0f;
            }
            else if (_adaptiveAverageFrameMs <= softMs && _adaptiveHardSpikeCooldownRemaining <= 0f && _adaptiveBuildOverrunCooldownRemaining <= 0f)
            {
                _adaptiveStableSeconds += deltaSeconds;
                float delay = _adaptiveRecoveryDelaySeconds != null ? _adaptiveRecoveryDelaySeconds.Value : 2f;
                if (_adaptiveStableSeconds >= delay)
                {
                    float recoveryRate = _adaptiveRecoveryRatePerSecond != null ? _adaptiveRecoveryRatePerSecond.Value : 0.12f;
                    _adaptivePressure = Mathf.MoveTowards(_adaptivePressure, pressureTarget, deltaSeconds * recoveryRate);
                }
            }
            else
            {
                _adaptiveStableSeconds = 0f;
            }

            if (_adaptiveHardSpikeCooldownRemaining > 0f || _adaptiveBuildOverrunCooldownRemaining > 0f)
            {
                // While either cooldown is running, pressure cannot drop below 0.9.
                _adaptivePressure = Mathf.Max(_adaptivePressure, 0.9f);
            }

            float baselineBudget = _forestGenerationTimeBudgetMs != null ? _forestGenerationTimeBudgetMs.Value : 2f;
            float minimumBudget = _adaptiveMinimumGenerationBudgetMs != null ? _adaptiveMinimumGenerationBudgetMs.Value : DefaultPlainsContinuousCoverage;
            // The budget moves from the baseline toward the lower of the baseline and the
            // configured minimum, so pressure never raises it above the baseline.
            _adaptiveEffectiveGenerationBudgetMs = Mathf.Lerp(baselineBudget, Mathf.Min(baselineBudget, minimumBudget), _adaptivePressure);

            int baseMeshUploads = BaseMaximumMeshUploadsPerFrame();
            int minUploads = _adaptiveMinimumMeshUploadsPerFrame != null ? _adaptiveMinimumMeshUploadsPerFrame.Value : 1;
            _adaptiveEffectiveMeshUploads = Mathf.Clamp(Mathf.RoundToInt(Mathf.Lerp(baseMeshUploads, minUploads, _adaptivePressure)), 1, baseMeshUploads);

            int baseActivations = _maxChunkActivationsPerFrame != null ? _maxChunkActivationsPerFrame.Value : 8;
            int minActivations = _adaptiveMinimumChunkActivationsPerFrame != null ? _adaptiveMinimumChunkActivationsPerFrame.Value : 2;
            _adaptiveEffectiveChunkActivations = Mathf.Clamp(Mathf.RoundToInt(Mathf.Lerp(baseActivations, minActivations, _adaptivePressure)), 1, baseActivations);

            int baseTiles = BaseTilesBuiltPerFrame();
            // Tiles per frame move toward 1. With a base of 4 at pressure 0.5, Lerp gives 2.5, and
            // RoundToInt rounds halves to even, giving 2.
            _adaptiveEffectiveTilesPerFrame = Mathf.Clamp(Mathf.RoundToInt(Mathf.Lerp(baseTiles, 1f, _adaptivePressure)), 1, baseTiles);

            // The label reports cooldowns before pressure bands, so a running cooldown shows even
            // when pressure alone would read as heavy throttle.
            if (_adaptiveHardSpikeCooldownRemaining > 0f)
            {
                _adaptiveGovernorState = "hard-spike cooldown";
            }
            else if (_adaptiveBuildOverrunCooldownRemaining > 0f)
            {
                _adaptiveGovernorState = "tile-overrun cooldown";
            }
            else if (_adaptivePressure >= 0.75f)
            {
                _adaptiveGovernorState = "heavy throttle";
            }
            else if (_adaptivePressure >= 0.30f)
            {
                _adaptiveGovernorState = "moderate throttle";
            }
            else if (_adaptivePressure > 0.02f)
            {
                _adaptiveGovernorState = "light throttle";
            }
            else
            {
                _adaptiveGovernorState = "full workload";
            }
        }
    }
}
