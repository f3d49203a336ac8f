/*
 * Manages the calibration line visuals and retires forest tiles. The calibration visuals are a
 * ring of vertical markers, one marker set along the camera's flattened facing, and a
 * ground-following test circle, all placed from TrySampleCalibrationHeight. Forest tiles leave
 * _forestTiles either into _forestTileCache, a keyed cache with least-recently-used eviction, or
 * into _forestRetirementQueue to await Destroy. The cache is trimmed by count and estimated
 * memory, and separately by distance from _buildAnchor. In this file only the immediate path of
 * InvalidateAllForestTiles drains the retirement queue. The remaining helpers clear and requeue
 * terrain tiles and build a string key from true-colour settings, biome and weather.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace TelbeVex
{
    public sealed partial class TelbeVexPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Places one vertical line per coverage sector, spaced evenly on a circle of
        /// _calibrationRadius around origin. previousGround and hasPreviousGround start from the
        /// caller's fallback and are passed by ref from one sector's sample to the next.
        /// </summary>
        private void RebuildCalibrationVerticalMarkers(
            Vector3 origin,
            float fallbackGround,
            bool hasFallbackGround)
        {
            // There must be exactly one renderer per sector before indexing. After
            // DestroyAllCalibrationVisuals clears the list, this returns early until the markers
            // are rebuilt.
            if (_calibrationMarkerRenderers.Count !=
                ForestCoverageSectorCount)
            {
                return;
            }

            // Falls back to 25 units when the config entry is missing.
            float height =
                _calibrationMarkerHeight != null
                    ? _calibrationMarkerHeight.Value
                    : 25f;

            float previousGround = fallbackGround;
            bool hasPreviousGround = hasFallbackGround;

            for (int i = 0; i < ForestCoverageSectorCount; i++)
            {
                // Sector i sits at fraction i/N of a full turn, so i = 0 lands at +x from origin
                // and the sectors proceed counter-clockwise in x/z.
                float angle =
                    (i / (float)ForestCoverageSectorCount) *
                    Mathf.PI * 2f;

                float x =
                    origin.x + Mathf.Cos(angle) *
                    _calibrationRadius;

                float z =
                    origin.z + Mathf.Sin(angle) *
                    _calibrationRadius;

                float ground;
                // The boolean result is not checked; the marker always uses whatever height comes
                // out in ground.
                TrySampleCalibrationHeight(
                    x,
                    z,
                    origin.y,
                    ref previousGround,
                    ref hasPreviousGround,
                    out ground);

                LineRenderer marker =
                    _calibrationMarkerRenderers[i];

                // Point 0 sits on the sampled ground and point 1 sits height above it, so each
                // marker is a vertical segment.
                marker.SetPosition(
                    0,
                    new Vector3(x, ground, z));

                marker.SetPosition(
                    1,
                    new Vector3(x, ground + height, z));
            }
        }

        /// <summary>
        /// Draws one taller vertical marker on the calibration circle in the direction the camera
        /// faces horizontally. It is hidden only when the vertical-marker option exists and is off.
        /// </summary>
        private void UpdateCalibrationFacingMarker(
            Camera camera,
            Vector3 origin)
        {
            // The renderer may not have been built yet, or may have been nulled by
            // DestroyAllCalibrationVisuals.
            if (_calibrationFacingMarkerRenderer == null ||
                camera == null)
            {
                return;
            }

            if (_showCalibrationVerticalMarkers != null &&
                !_showCalibrationVerticalMarkers.Value)
            {
                _calibrationFacingMarkerRenderer.enabled = false;
                return;
            }

            _calibrationFacingMarkerRenderer.enabled = true;

            // Zeroing y projects the view direction onto the ground plane. A camera looking
            // straight up or down leaves almost nothing, so world forward is used instead.
            Vector3 direction = camera.transform.forward;
            direction.y = 0f;

            if (direction.sqrMagnitude < Small)
            {
                direction = Vector3.forward;
            }

            direction.Normalize();

            float x = origin.x + direction.x * _calibrationRadius;
            float z = origin.z + direction.z * _calibrationRadius;

            // This marker is 1.5 times the ring marker height, for example 25 × 1.5 = 37.5 units
            // with the default.
            float height =
                (_calibrationMarkerHeight != null
                    ? _calibrationMarkerHeight.Value
                    : 25f) * 1.5f;

            // Starts a fresh sample with no previous ground, so this height is not chained to the
            // ring markers' samples.
            float previousGround = origin.y;
            bool hasPreviousGround = false;

            float ground;
            TrySampleCalibrationHeight(
                x,
                z,
                origin.y,
                ref previousGround,
                ref hasPreviousGround,
                out ground);

            _calibrationFacingMarkerRenderer.SetPosition(
                0,
                new Vector3(x, ground, z));

            _calibrationFacingMarkerRenderer.SetPosition(
                1,
                new Vector3(x, ground + height, z));
        }

        /// <summary>
        /// Keeps a separate ground-following circle of configurable radius. It is destroyed when
        /// its option is off and created lazily when the option is on. Its 97 points are resampled
        /// only when the radius moves by more than 0.05 or the origin moves more than 0.25
        /// horizontally.
        /// </summary>
        private void UpdateCalibrationTestGuide(Vector3 origin)
        {
            bool show =
                _showCalibrationTestGuide != null &&
                _showCalibrationTestGuide.Value;

            if (!show)
            {
                if (_calibrationTestGuideObject != null)
                {
                    Destroy(_calibrationTestGuideObject);
                    _calibrationTestGuideObject = null;
                    _calibrationTestGuideRenderer = null;
                    // Resetting to the -1 and NaN sentinels guarantees that re-enabling the guide
                    // triggers a full resample.
                    _lastCalibrationTestGuideRadius = -1f;
                    _lastCalibrationTestGuideOrigin =
                        new Vector3(float.NaN, float.NaN, float.NaN);
                }

                return;
            }

            float radius =
                _calibrationTestGuideRadius != null
                    ? _calibrationTestGuideRadius.Value
                    : 50f;

            bool radiusChanged =
                Mathf.Abs(radius -
                          _lastCalibrationTestGuideRadius) > 0.05f;

            // The NaN test must come first: FlatDistance against a NaN origin would compare false
            // with 0.25, and the guide would never be drawn.
            bool originChanged =
                float.IsNaN(_lastCalibrationTestGuideOrigin.x) ||
                FlatDistance(
                    origin.x,
                    origin.z,
                    _lastCalibrationTestGuideOrigin.x,
                    _lastCalibrationTestGuideOrigin.z) >
                0.25f;

            if (_calibrationTestGuideObject == null)
            {
                _calibrationTestGuideObject =
                    new GameObject(
                        "NewHorizonsTreeline_CalibrationTestGuide");

                // Layer 0 is Unity's default layer.
                _calibrationTestGuideObject.layer = 0;

                _calibrationTestGuideRenderer =
                    _calibrationTestGuideObject
                        .AddComponent<LineRenderer>();

                Color guideColour =
                    new Color(0.10f, 0.90f, 1.00f, 1f);

                // The material is created once and kept across guide recreations, so toggling the
                // guide does not allocate new materials.
                if (_calibrationTestGuideMaterial == null)
                {
                    _calibrationTestGuideMaterial =
                        CreateCalibrationGuideMaterial(
                            guideColour);
                }

                ConfigureCalibrationLineRenderer(
                    _calibrationTestGuideRenderer,
                    _calibrationTestGuideMaterial,
                    guideColour);
            }

            // When the object already exists and neither the radius nor the origin has moved past
            // its threshold, the existing points are kept.
            if (!radiusChanged && !originChanged)
            {
                return;
            }

            float height =
                _calibrationGuideHeightOffset != null
                    ? _calibrationGuideHeightOffset.Value
                    : 5f;

            // The circle uses 96 segments and needs 97 points. i = 96 gives angle 2π, which
            // repeats the first point and closes the loop.
            _calibrationTestGuideRenderer.positionCount = 97;

            float previousGround = origin.y;
            bool hasPreviousGround = false;

            for (int i = 0; i <= 96; i++)
            {
                float angle = i / 96f * Mathf.PI * 2f;

                float x = origin.x + Mathf.Cos(angle) * radius;
                float z = origin.z + Mathf.Sin(angle) * radius;

                float ground;
                TrySampleCalibrationHeight(
                    x,
                    z,
                    origin.y,
                    ref previousGround,
                    ref hasPreviousGround,
                    out ground);

                // Each point floats height above the sampled ground, 5 units by default.
                _calibrationTestGuideRenderer.SetPosition(
                    i,
                    new Vector3(x, ground + height, z));
            }

            // The radius and origin are recorded only after every point is written, so the next
            // call compares against what is actually drawn.
            _lastCalibrationTestGuideRadius = radius;
            _lastCalibrationTestGuideOrigin = origin;
        }

        /// <summary>
        /// Tears down all three calibration visuals and resets their tracking fields to the same
        /// sentinels the update methods test for. Clearing _calibrationMarkerRenderers makes
        /// RebuildCalibrationVerticalMarkers return early until the markers are created again.
        /// </summary>
        private void DestroyAllCalibrationVisuals()
        {
            if (_calibrationGuideObject != null)
            {
                Destroy(_calibrationGuideObject);
            }

            _calibrationGuideObject = null;
            _calibrationGuideRenderer = null;
            _lastCalibrationGuideRadius = -1f;

            _lastCalibrationGuideOrigin =
                new Vector3(
                    float.NaN,
                    float.NaN,
                    float.NaN);

            _calibrationGuidePointCount = 0;

            if (_calibrationMarkerRoot != null)
            {
                Destroy(_calibrationMarkerRoot);
            }

            _calibrationMarkerRoot = null;

            // The renderer list is cleared whether or not a root existed, so the list never holds
            // renderers of a destroyed root.
            _calibrationMarkerRenderers.Clear();
            _calibrationFacingMarkerRenderer = null;

            if (_calibrationTestGuideObject != null)
            {
                Destroy(_calibrationTestGuideObject);
            }

            _calibrationTestGuideObject = null;
            _calibrationTestGuideRenderer = null;
            _lastCalibrationTestGuideRadius = -1f;

            _lastCalibrationTestGuideOrigin =
                new Vector3(
                    float.NaN,
                    float.NaN,
                    float.NaN);
        }

        /// <summary>
        /// Disables every active forest tile. Tiles held only in _forestTileCache are not touched.
        /// </summary>
        private void HideAllForestChunksForCalibration()
        {
            foreach (ForestTile tile
                     in _forestTiles.Values)
            {
                tile.SetEnabled(false);
            }
        }

        private void ClearTerrainTilesOnly()
        {
            // The queue and its key set are cleared together so that the set keeps mirroring the
            // queue.
            _terrainQueue.Clear();
            _terrainQueuedKeys.Clear();

            foreach (TerrainTile tile in _terrainTiles.Values)
            {
                tile.Destroy();
            }

            _terrainTiles.Clear();
        }

        /// <summary>
        /// Runs only when a build anchor exists and custom geometry can render. It then discards
        /// every terrain tile, requeues them all, and records and logs the reason.
        /// </summary>
        private void BeginTerrainOnlyRebuild(string reason)
        {
            if (!_hasBuildAnchor ||
                !CanRenderCustomGeometry())
            {
                return;
            }

            ClearTerrainTilesOnly();
            QueueTerrainTiles();

            _lastRebuildReason = reason;

            Logger.LogInfo(
                "[New Horizons Treelines] " + reason);
        }

        /// <summary>
        /// Builds a key such as "special|0.75|diag:Off" or "&lt;weather&gt;|0.50|diag:Off", or just
        /// "off" when true-colour distant land is disabled. The amount is quantised, so small
        /// changes in amount give the same key.
        /// </summary>
        private string ComputeTrueColourTierKey()
        {
            if (_enableTrueColourDistantLand == null ||
                !_enableTrueColourDistantLand.Value)
            {
                return "off";
            }

            // The special-biome check runs when the preserve option is missing or enabled. It
            // matches substrings of the lowercased biome name.
            if (_preserveSpecialBiomeAtmosphereTerrain == null ||
                _preserveSpecialBiomeAtmosphereTerrain.Value)
            {
                string biome = TryGetPlayerBiomeName();

                if (!string.IsNullOrEmpty(biome))
                {
                    string b = biome.ToLowerInvariant();

                    if (b.Contains("mistlands") ||
                        b.Contains("ashlands") ||
                        b.Contains("deepnorth"))
                    {
                        return
                            "special|" +
                            TrueColourAmountBucket() +
                            "|diag:" +
                            (_trueColourDiagnosticTarget != null
                                ? _trueColourDiagnosticTarget.Value.ToString()
                                : "Off");
                    }
                }
            }

            // With no weather classification yet, "unknown" stands in for it so the key is still
            // well formed.
            string classification =
                _weatherClassification ?? "unknown";

            return
                classification + "|" +
                TrueColourAmountBucket() +
                "|diag:" +
                (_trueColourDiagnosticTarget != null
                    ? _trueColourDiagnosticTarget.Value.ToString()
                    : "Off");
        }

        /// <summary>
        /// Rounds the clamped amount to the nearest quarter. For example, 0.62 × 4 = 2.48 rounds to
        /// 2, and 2 / 4 gives "0.50".
        /// </summary>
        private string TrueColourAmountBucket()
        {
            float amount =
                Mathf.Clamp01(ComputeTrueColourAmount());

            float rounded =
                Mathf.Round(amount * 4f) / 4f;

            // The invariant culture keeps '.' as the decimal separator, so the key does not change
            // with the user's locale.
            return
                rounded.ToString(
                    "F2",
                    CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Drops all pending forest work, retires every active tile without caching it, and bumps
        /// _forestGenerationEpoch. The pool is optionally purged and, when immediate is set, the
        /// retirement queue is destroyed at once.
        /// </summary>
        private void InvalidateAllForestTiles(string reason, bool immediate)
        {
            _forestGenerationEpoch++;
            _determinismWarningsThisEpoch.Clear();
            // The pending add jobs are counted as cancelled before the queue is emptied.
            _forestCancelledObsoleteJobs += _forestAddQueue.Count;
            _forestAddQueue.Clear();
            _forestAddJobsByKey.Clear();
            _coverageRepairQueue.Clear();
            _coverageRepairQueuedKeys.Clear();
            _coverageSectorLightweightQueue.Clear();
            _coverageSectorKnownKeys.Clear();
            _activeCoverageAuditJobs.Clear();
            Array.Clear(
                _ringRepairJobsPending,
                0,
                _ringRepairJobsPending.Length);
            Array.Clear(
                _activeCoverageSectorsByRing,
                0,
                _activeCoverageSectorsByRing.Length);
            Array.Clear(
                _coverageRemainingCellsByRing,
                0,
                _coverageRemainingCellsByRing.Length);
            // The keys are copied first because RetireForestTile removes entries from
            // _forestTiles, and removing while enumerating the dictionary would throw.
            List<long> activeKeys = new List<long>(_forestTiles.Keys);

            for (int i = 0; i < activeKeys.Count; i++)
            {
                // allowCache is false, so every active tile goes to the retirement queue rather
                // than the cache.
                RetireForestTile(activeKeys[i], false);
            }

            // The pool is purged when the option is missing or enabled.
            if (_clearPoolsOnWorldChange == null || _clearPoolsOnWorldChange.Value)
            {
                PurgeForestTileCache();
            }

            if (immediate)
            {
                // This destroys everything queued so far, including tiles just moved there by
                // PurgeForestTileCache.
                while (_forestRetirementQueue.Count > 0)
                {
                    _forestRetirementQueue.Dequeue().Destroy();
                }
            }

            ResetGroundGateCounters();
            _lastIncrementalUpdateReason = reason;
        }

        /// <summary>
        /// Moves every cached tile into the retirement queue, deactivates its ground-card records
        /// with the second argument true, and then empties the cache.
        /// </summary>
        private void PurgeForestTileCache()
        {
            foreach (ForestTile tile in _forestTileCache.Values)
            {
                _forestRetirementQueue.Enqueue(tile);
            }

            // The keys are snapshotted because the cache is only cleared after all deactivations.
            List<long> keys = new List<long>(_forestTileCache.Keys);

            for (int i = 0; i < keys.Count; i++)
            {
                DeactivateGroundCardRecordsForTile(keys[i], true);
            }

            _forestTileCache.Clear();
        }

        /// <summary>
        /// Takes a tile out of _forestTiles, releases its coverage-repair mesh buffer and renderer
        /// state, disables it, and lowers the reported plane counts. The tile goes into the cache
        /// only if the caller allows it and both pooling and the memory cache are on. Each of those
        /// options counts as on when its entry is missing. Otherwise the tile is queued for
        /// destruction.
        /// </summary>
        private void RetireForestTile(long key, bool allowCache)
        {
            ForestTile tile;

            // An unknown key or a null entry is ignored, so retiring the same key twice is
            // harmless.
            if (!_forestTiles.TryGetValue(key, out tile) ||
                tile == null)
            {
                return;
            }

            _forestTiles.Remove(key);

            if (tile.IsCoverageRepair &&
                _coverageRepairMeshBuffers.TryGetValue(
                    key,
                    out CoverageRepairMeshBuffer meshBuffer))
            {
                _coverageRepairMeshBuffers.Remove(key);

                ReturnCoverageRepairMeshBuffer(
                    meshBuffer);
            }

            ForgetTreeRendererPropertyStates(tile);
            // The second argument is true exactly when the caller disallows caching. It is false
            // when caching is allowed, even if the pooling options then send the tile to the
            // retirement queue.
            DeactivateGroundCardRecordsForTile(key, !allowCache);
            tile.SetEnabled(false);

            // The reported counts are clamped at 0 so they cannot go negative if the tallies have
            // drifted.
            _activeTreePlanesReported =
                Mathf.Max(
                    0,
                    _activeTreePlanesReported -
                    tile.TreeCardCount);

            _activeCanopyPlanesReported =
                Mathf.Max(
                    0,
                    _activeCanopyPlanesReported -
                    tile.CanopyCardCount);

            _forestPlanesRemovedThisUpdate +=
                tile.TreeCardCount +
                tile.CanopyCardCount;

            bool pooling =
                _enableForestObjectPooling == null ||
                _enableForestObjectPooling.Value;

            bool memoryCache =
                _enableForestMemoryCache == null ||
                _enableForestMemoryCache.Value;

            if (allowCache && pooling && memoryCache)
            {
                // This timestamp is what EvictForestCacheIfOverBudget compares. A freshly cached
                // tile is the newest, so it is the last candidate for eviction.
                tile.LastUsedRealtime =
                    Time.realtimeSinceStartup;

                _forestTileCache[key] = tile;
                EvictForestCacheIfOverBudget();
            }
            else
            {
                _forestRetirementQueue.Enqueue(tile);
            }
        }

        /// <summary>
        /// Removes the per-renderer property-state entries, keyed by instance ID, for the tree,
        /// canopy, mountain-biome and swamp-biome renderers of every chunk in the tile. Any
        /// renderer that is null is skipped.
        /// </summary>
        private void ForgetTreeRendererPropertyStates(
            ForestTile tile)
        {
            if (tile == null)
            {
                return;
            }

            for (int i = 0;
                 i < tile.Chunks.Count;
                 i++)
            {
                ForestChunk chunk =
                    tile.Chunks[i];

                if (chunk.TreeRenderer != null)
                {
                    _treeRendererPropertyStates.Remove(
                        chunk.TreeRenderer
                            .GetInstanceID());
                }

                if (chunk.CanopyRenderer != null)
                {
                    _treeRendererPropertyStates.Remove(
                        chunk.CanopyRenderer
                            .GetInstanceID());
                }

                if (chunk.MountainBiomeRenderer !=
                    null)
                {
                    _treeRendererPropertyStates.Remove(
                        chunk.MountainBiomeRenderer
                            .GetInstanceID());
                }

                if (chunk.SwampBiomeRenderer != null)
                {
                    _treeRendererPropertyStates.Remove(
                        chunk.SwampBiomeRenderer
                            .GetInstanceID());
                }
            }
        }

        /// <summary>
        /// Assumes 32 bytes per cached vertex. For example, 100,000 vertices × 32 = 3,200,000
        /// bytes, or about 3.05 MB.
        /// </summary>
        private float EstimateForestCacheMemoryMb()
        {
            long vertices = 0;

            foreach (ForestTile tile in _forestTileCache.Values)
            {
                vertices += tile.EstimatedVertexCount;
            }

            return vertices * 32L / (1024f * 1024f);
        }

        /// <summary>
        /// Evicts the least recently used cached tiles while the cache exceeds either the count
        /// budget or the memory limit. The budget is the smaller of the two count limits: with 2048
        /// and 512 it is 512.
        /// </summary>
        private void EvictForestCacheIfOverBudget()
        {
            int maxChunks = _maxCachedForestChunks != null ? _maxCachedForestChunks.Value : 2048;
            int maxObjects = _maxPooledForestChunks != null ? _maxPooledForestChunks.Value : 512;
            int budget = Mathf.Min(maxChunks, maxObjects);
            float memoryLimit = _forestMemoryCacheLimitMb != null ? _forestMemoryCacheLimitMb.Value : 256f;
            // The guard caps the number of iterations at budget plus the sector count, so the loop
            // ends even if the memory estimate stays above the limit.
            int guard = budget + ForestCoverageSectorCount;

            while (guard-- > 0 && (_forestTileCache.Count > budget || EstimateForestCacheMemoryMb() > memoryLimit))
            {
                long oldestKey = 0;
                float oldestTime = float.MaxValue;
                bool found = false;

                // Each iteration scans the whole cache for the smallest LastUsedRealtime, so the
                // cost grows with the cache size times the number of evictions.
                foreach (KeyValuePair<long, ForestTile> item in _forestTileCache)
                {
                    if (item.Value.LastUsedRealtime < oldestTime)
                    {
                        oldestTime = item.Value.LastUsedRealtime;
                        oldestKey = item.Key;
                        found = true;
                    }
                }

                // found stays false when the cache is empty or when no timestamp compares below
                // float.MaxValue.
                if (!found)
                {
                    break;
                }

                ForestTile old = _forestTileCache[oldestKey];
                _forestTileCache.Remove(oldestKey);
                DeactivateGroundCardRecordsForTile(oldestKey, true);
                _forestRetirementQueue.Enqueue(old);
                _forestCacheEvictions++;
            }
        }

        /// <summary>
        /// Evicts cached tiles whose distance from the build anchor exceeds the continuity end plus
        /// one tile, the preload distance and the retention distance. For example, with the
        /// defaults 192 and 512, a continuity end of 1000 and a tile size of 64 give a limit of
        /// 1768.
        /// </summary>
        private void EvictForestCacheOutsideRetention()
        {
            float retention = _cacheRetentionDistance != null ? _cacheRetentionDistance.Value : 512f;
            float tileSize = ContinuityTileSize();
            float preload = _forestPreloadDistance != null ? _forestPreloadDistance.Value : 192f;
            float limit = ContinuityEnd() + tileSize + preload + retention;
            // The keys are copied first because matching tiles are removed from the cache inside
            // the loop.
            List<long> keys = new List<long>(_forestTileCache.Keys);

            for (int i = 0; i < keys.Count; i++)
            {
                ForestTile tile = _forestTileCache[keys[i]];
                float distance = DistanceToTile(_buildAnchor.x, _buildAnchor.z, tile.TileX, tile.TileZ, tile.Size);

                if (distance > limit)
                {
                    _forestTileCache.Remove(keys[i]);
                    DeactivateGroundCardRecordsForTile(keys[i], true);
                    _forestRetirementQueue.Enqueue(tile);
                    _forestCacheEvictions++;
                }
            }
        }
    }
}
