/*
 * Keeps spatial records of placed ground cards and uses them for nearest-coverage lookups, then
 * decides each frame which terrain tiles and forest chunks render. Every placed card goes into a
 * hash keyed by cells sized from the duplicate tolerance, and into a per-tile ownership list when
 * an owner tile is set; primary-coverage kinds also get a lighter entry in a second hash keyed by
 * PrimaryCoverageCellSize. Tile activation and deactivation move records in and out of both
 * hashes, and lookups ignore entries whose epoch differs from _forestGenerationEpoch. The file
 * also picks the atlas trim, bounds and UVs for a card, and the visibility pass feeds a triangle
 * and renderer overload guard.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;

namespace TelbeVex
{
    public sealed partial class TelbeVexPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Finds how far the nearest reachable primary-coverage card is from (x, z) in a matching
        /// biome, within searchRadius. It keeps the three closest candidates and returns the first
        /// one whose straight path to the point passes CoveragePathCrossesInvalidLand. If all three
        /// fail, it returns false even when farther cards exist.
        /// </summary>
        private bool TryFindNearestAcceptedCoverageCard(
            float x,
            float z,
            Heightmap.Biome biome,
            float searchRadius,
            out float nearestDistance)
        {
            // Each slot packs a candidate as (cardX, distance, cardZ), so y holds the distance;
            // float.MaxValue in y marks an empty slot.
            nearestDistance = float.MaxValue;
            Vector3 primary = new Vector3(0f, float.MaxValue, 0f);
            Vector3 secondary = new Vector3(0f, float.MaxValue, 0f);
            Vector3 tertiary = new Vector3(0f, float.MaxValue, 0f);
            // The scan covers a square of (2 * gridRadius + 1)^2 cells around the point's cell.
            // For example, a radius 2.5 times the cell size gives gridRadius 3 and a 7x7 block. At
            // least one ring is always scanned, so a card across a cell border is still found when
            // the radius is tiny.
            int gridRadius = Mathf.Max(1, Mathf.CeilToInt(searchRadius / PrimaryCoverageCellSize));
            int centerGridX = Mathf.FloorToInt(x / PrimaryCoverageCellSize);
            int centerGridZ = Mathf.FloorToInt(z / PrimaryCoverageCellSize);
            for (int gridX = -gridRadius; gridX <= gridRadius; gridX++)
            {
                for (int gridZ = -gridRadius; gridZ <= gridRadius; gridZ++)
                {
                    List<AcceptedCoverageCardRecord> bucket;
                    if (!_primaryCoverageSpatialHash.TryGetValue(
                            new ValueTuple<int, int>(centerGridX + gridX, centerGridZ + gridZ),
                            out bucket))
                    {
                        continue;
                    }

                    for (int i = 0; i < bucket.Count; i++)
                    {
                        AcceptedCoverageCardRecord record = bucket[i];
                        // Records from an older generation epoch are skipped rather than removed,
                        // so bumping _forestGenerationEpoch hides every older coverage entry at
                        // once.
                        if (record.GenerationEpoch != _forestGenerationEpoch
                            || !CoverageBiomesMatch(record.Biome, biome))
                        {
                            continue;
                        }

                        float distance = FlatDistance(x, z, record.X, record.Z);
                        // The square scan reaches past the circle, so the true radius is checked
                        // here. Anything no closer than the current third-best is dropped before
                        // any sorting; a tie with the third slot is also dropped.
                        if (distance > searchRadius || distance >= tertiary.y)
                        {
                            continue;
                        }

                        Vector3 candidate = new Vector3(record.X, distance, record.Z);
                        // Shifts slots down like a three-entry insertion sort. If the slots hold
                        // 4, 7 and 9 and a card at 5 arrives, they become 4, 5 and 7, and 9 is
                        // dropped.
                        if (distance < primary.y)
                        {
                            tertiary = secondary;
                            secondary = primary;
                            primary = candidate;
                        }
                        else if (distance < secondary.y)
                        {
                            tertiary = secondary;
                            secondary = candidate;
                        }
                        else
                        {
                            tertiary = candidate;
                        }
                    }
                }
            }

            // Candidates are tested in order of distance and the path check runs on at most three
            // of them, so terrain sampling per lookup stays bounded.
            if (primary.y < float.MaxValue
                && !CoveragePathCrossesInvalidLand(x, z, primary.x, primary.z, biome))
            {
                nearestDistance = primary.y;
            }
            else if (secondary.y < float.MaxValue
                     && !CoveragePathCrossesInvalidLand(
                         x,
                         z,
                         secondary.x,
                         secondary.z,
                         biome))
            {
                nearestDistance = secondary.y;
            }
            else if (tertiary.y < float.MaxValue
                     && !CoveragePathCrossesInvalidLand(
                         x,
                         z,
                         tertiary.x,
                         tertiary.z,
                         biome))
            {
                nearestDistance = tertiary.y;
            }

            // True only when one of the three slots passed the path check; otherwise
            // nearestDistance stays float.MaxValue.
            return nearestDistance < float.MaxValue;
        }

        /// <summary>
        /// Biomes are treated as bit flags, so any shared bit counts as a match. The equality test
        /// is still needed for two Biome values of zero, whose bitwise AND is zero.
        /// </summary>
        private static bool CoverageBiomesMatch(Heightmap.Biome a, Heightmap.Biome b)
        {
            return a == b || (a & b) != 0;
        }

        /// <summary>
        /// Returns true when the straight line between two points passes over ground that cannot
        /// hold this coverage. It samples the line at 1/4, 1/2 and 3/4 of the way; the two
        /// endpoints are not sampled here.
        /// </summary>
        private bool CoveragePathCrossesInvalidLand(
            float x0,
            float z0,
            float x1,
            float z1,
            Heightmap.Biome biome)
        {
            // With no terrain provider nothing can be checked, so every path counts as crossing
            // and TryFindNearestAcceptedCoverageCard reports no card.
            if (_provider == null)
            {
                return true;
            }

            const int intermediateSamples = 3;
            for (int step = 1; step <= intermediateSamples; step++)
            {
                float fraction = step / (float)(intermediateSamples + 1);
                // The counter goes up before the sample is taken, so a failed sample still counts
                // toward this frame's terrain sampling total.
                _forestTerrainSamplesThisFrame++;
                WorldSurfaceSample sample;
                if (!_provider.TrySample(
                        Mathf.Lerp(x0, x1, fraction),
                        Mathf.Lerp(z0, z1, fraction),
                        out sample)
                    || !sample.Valid
                    || !CoverageBiomesMatch(sample.Biome, biome)
                    || !CandidateSurfaceSupported(sample))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Adds a placed card to the ground-card spatial hash and, when an owner tile is set, to
        /// that tile's record list. The tile list lets DeactivateGroundCardRecordsForTile and
        /// ActivateGroundCardRecordsForTile later pull the card out of the hashes or put it back.
        /// </summary>
        private void RegisterGroundCardSpatialRecord(
            float x,
            float z,
            float baseY,
            float width,
            ForestPlacementKind kind,
            Heightmap.Biome biome)
        {
            // The cell size is max(2, tolerance), with 2 used when the setting is absent. A
            // tolerance of 0.5 gives 2-unit cells and a tolerance of 5 gives 5-unit cells.
            // Deactivate and Activate derive the cell the same way, and they must keep doing so or
            // removal would look in the wrong bucket.
            float duplicateTolerance = _duplicateHorizontalDistanceTolerance != null
                ? _duplicateHorizontalDistanceTolerance.Value
                : 2f;
            float spatialCell = Mathf.Max(2f, duplicateTolerance);
            // FloorToInt keeps negative coordinates in their own cells: x = -0.1 with 2-unit cells
            // lands in cell -1, not in cell 0 beside x = 0.1.
            ValueTuple<int, int> cell = new ValueTuple<int, int>(
                Mathf.FloorToInt(x / spatialCell),
                Mathf.FloorToInt(z / spatialCell));
            List<GroundCardSpatialRecord> bucket;
            if (!_groundCardSpatialHash.TryGetValue(cell, out bucket))
            {
                bucket = new List<GroundCardSpatialRecord>();
                _groundCardSpatialHash[cell] = bucket;
            }

            GroundCardSpatialRecord record = new GroundCardSpatialRecord(
                x,
                z,
                baseY,
                width,
                kind,
                biome,
                _forestGenerationEpoch);
            bucket.Add(record);

            // long.MinValue is the no-owner marker; a card registered while it is set lands only
            // in the spatial hash, and later tile operations cannot find it.
            if (_currentGroundCardOwnerTileKey != long.MinValue)
            {
                List<GroundCardSpatialRecord> ownedRecords;
                if (!_groundCardRecordsByTile.TryGetValue(
                        _currentGroundCardOwnerTileKey,
                        out ownedRecords))
                {
                    ownedRecords = new List<GroundCardSpatialRecord>();
                    _groundCardRecordsByTile[_currentGroundCardOwnerTileKey] = ownedRecords;
                }

                ownedRecords.Add(record);
            }
        }

        /// <summary>
        /// Puts every primary-coverage record a tile owns into the coverage hash. Other kinds are
        /// skipped, and ActivatePrimaryCoverageRecord drops entries that are already present.
        /// </summary>
        private void ActivatePrimaryCoverageRecordsForTile(long tileKey)
        {
            List<GroundCardSpatialRecord> records;
            if (!_groundCardRecordsByTile.TryGetValue(tileKey, out records))
            {
                return;
            }

            for (int i = 0; i < records.Count; i++)
            {
                GroundCardSpatialRecord record = records[i];
                if (!IsPrimaryCoverageKind(record.Kind))
                {
                    continue;
                }

                ActivatePrimaryCoverageRecord(record.X, record.Z, record.Biome);
            }
        }

        /// <summary>
        /// Adds one coverage entry stamped with the current epoch unless the bucket already holds a
        /// current-epoch entry with an overlapping biome within 0.001 on both axes. This keeps
        /// repeated activation of a tile from stacking duplicates.
        /// </summary>
        private void ActivatePrimaryCoverageRecord(
            float x,
            float z,
            Heightmap.Biome biome)
        {
            ValueTuple<int, int> cell = new ValueTuple<int, int>(
                Mathf.FloorToInt(x / PrimaryCoverageCellSize),
                Mathf.FloorToInt(z / PrimaryCoverageCellSize));
            List<AcceptedCoverageCardRecord> bucket;
            if (!_primaryCoverageSpatialHash.TryGetValue(cell, out bucket))
            {
                // Buckets start with room for four entries.
                bucket = new List<AcceptedCoverageCardRecord>(4);
                _primaryCoverageSpatialHash[cell] = bucket;
            }

            for (int i = 0; i < bucket.Count; i++)
            {
                AcceptedCoverageCardRecord existing = bucket[i];
                if (existing.GenerationEpoch != _forestGenerationEpoch
                    || !CoverageBiomesMatch(existing.Biome, biome)
                    || Mathf.Abs(existing.X - x) >= 0.001f
                    || Mathf.Abs(existing.Z - z) >= 0.001f)
                {
                    continue;
                }

                return;
            }

            bucket.Add(new AcceptedCoverageCardRecord(
                x,
                z,
                biome,
                _forestGenerationEpoch));
        }

        /// <summary>
        /// Hands every record owned by one tile to another by appending the list and dropping the
        /// source key. Only ownership changes; positions are unchanged, so neither spatial hash
        /// needs updating.
        /// </summary>
        private void MoveGroundCardRecordsToTile(long sourceKey, long destinationKey)
        {
            List<GroundCardSpatialRecord> sourceRecords;
            if (!_groundCardRecordsByTile.TryGetValue(sourceKey, out sourceRecords)
                || sourceRecords.Count == 0)
            {
                return;
            }

            List<GroundCardSpatialRecord> destinationRecords;
            if (!_groundCardRecordsByTile.TryGetValue(destinationKey, out destinationRecords))
            {
                destinationRecords = new List<GroundCardSpatialRecord>(sourceRecords.Count);
                _groundCardRecordsByTile[destinationKey] = destinationRecords;
            }

            destinationRecords.AddRange(sourceRecords);

            _groundCardRecordsByTile.Remove(sourceKey);
        }

        /// <summary>
        /// Removes a tile's records from both spatial hashes. With deleteRecords false, the
        /// ownership list is kept so ActivateGroundCardRecordsForTile can restore the tile later;
        /// with true, the tile's records are gone for good.
        /// </summary>
        private void DeactivateGroundCardRecordsForTile(long tileKey, bool deleteRecords)
        {
            List<GroundCardSpatialRecord> records;
            if (!_groundCardRecordsByTile.TryGetValue(tileKey, out records))
            {
                return;
            }

            float duplicateTolerance = _duplicateHorizontalDistanceTolerance != null
                ? _duplicateHorizontalDistanceTolerance.Value
                : 2f;
            float spatialCell = Mathf.Max(2f, duplicateTolerance);
            for (int i = 0; i < records.Count; i++)
            {
                GroundCardSpatialRecord record = records[i];
                ValueTuple<int, int> cell = new ValueTuple<int, int>(
                    Mathf.FloorToInt(record.X / spatialCell),
                    Mathf.FloorToInt(record.Z / spatialCell));
                List<GroundCardSpatialRecord> bucket;
                if (_groundCardSpatialHash.TryGetValue(cell, out bucket))
                {
                    // Empty buckets are removed from the hash so cells do not pile up as tiles
                    // unload.
                    bucket.Remove(record);
                    if (bucket.Count == 0)
                    {
                        _groundCardSpatialHash.Remove(cell);
                    }
                }

                if (!IsPrimaryCoverageKind(record.Kind))
                {
                    continue;
                }

                // Coverage entries are matched by position alone, within 0.001 on both axes. Epoch
                // and biome are not checked, so every entry at that spot is removed, including
                // ones left from another tile at the same point.
                ValueTuple<int, int> coverageCell = new ValueTuple<int, int>(
                    Mathf.FloorToInt(record.X / PrimaryCoverageCellSize),
                    Mathf.FloorToInt(record.Z / PrimaryCoverageCellSize));
                List<AcceptedCoverageCardRecord> coverageBucket;
                if (!_primaryCoverageSpatialHash.TryGetValue(
                        coverageCell,
                        out coverageBucket))
                {
                    continue;
                }

                // Walks backward so RemoveAt does not shift an unvisited entry into the slot just
                // checked.
                for (int coverageIndex = coverageBucket.Count - 1;
                     coverageIndex >= 0;
                     coverageIndex--)
                {
                    AcceptedCoverageCardRecord coverageRecord = coverageBucket[coverageIndex];
                    if (Mathf.Abs(coverageRecord.X - record.X) < 0.001f
                        && Mathf.Abs(coverageRecord.Z - record.Z) < 0.001f)
                    {
                        coverageBucket.RemoveAt(coverageIndex);
                    }
                }

                if (coverageBucket.Count == 0)
                {
                    _primaryCoverageSpatialHash.Remove(coverageCell);
                }
            }

            if (deleteRecords)
            {
                _groundCardRecordsByTile.Remove(tileKey);
            }
        }

        /// <summary>
        /// Puts a tile's kept records back into both hashes after a deactivation that did not
        /// delete them. There is no duplicate check in either hash, so each call must follow a
        /// deactivation; calling it twice in a row would index every card twice.
        /// </summary>
        private void ActivateGroundCardRecordsForTile(long tileKey)
        {
            List<GroundCardSpatialRecord> records;
            if (!_groundCardRecordsByTile.TryGetValue(tileKey, out records))
            {
                return;
            }

            float duplicateTolerance = _duplicateHorizontalDistanceTolerance != null
                ? _duplicateHorizontalDistanceTolerance.Value
                : 2f;
            float spatialCell = Mathf.Max(2f, duplicateTolerance);

            for (int i = 0; i < records.Count; i++)
            {
                GroundCardSpatialRecord record = records[i];
                ValueTuple<int, int> cell = new ValueTuple<int, int>(
                    Mathf.FloorToInt(record.X / spatialCell),
                    Mathf.FloorToInt(record.Z / spatialCell));
                List<GroundCardSpatialRecord> bucket;
                if (!_groundCardSpatialHash.TryGetValue(cell, out bucket))
                {
                    bucket = new List<GroundCardSpatialRecord>();
                    _groundCardSpatialHash[cell] = bucket;
                }

                bucket.Add(record);

                if (!IsPrimaryCoverageKind(record.Kind))
                {
                    continue;
                }

                ValueTuple<int, int> coverageCell = new ValueTuple<int, int>(
                    Mathf.FloorToInt(record.X / PrimaryCoverageCellSize),
                    Mathf.FloorToInt(record.Z / PrimaryCoverageCellSize));
                List<AcceptedCoverageCardRecord> coverageBucket;
                if (!_primaryCoverageSpatialHash.TryGetValue(
                        coverageCell,
                        out coverageBucket))
                {
                    coverageBucket = new List<AcceptedCoverageCardRecord>(4);
                    _primaryCoverageSpatialHash[coverageCell] = coverageBucket;
                }

                // The coverage entry gets the current epoch, not the one stored on the ground
                // record, so a reactivated tile is visible to coverage lookups in the present
                // generation.
                coverageBucket.Add(new AcceptedCoverageCardRecord(
                    record.X,
                    record.Z,
                    record.Biome,
                    _forestGenerationEpoch));
            }
        }

        /// <summary>
        /// Picks the bottom trim for a card from the per-cell trim table of the atlas that card is
        /// drawn from. TreeCard always uses the tree atlas. BiomeCard and FillCard use the mountain
        /// or swamp atlas only when that texture is loaded, and otherwise fall back to the tree or
        /// canopy atlas respectively.
        /// </summary>
        private float VisibleRootBottomTrim(
            ForestPlacementKind kind,
            Heightmap.Biome biome,
            int atlasIndex)
        {
            // Indexes a 2x2 atlas, so out-of-range indices are clamped to the nearest cell (0 to
            // 3) instead of throwing.
            int index = Mathf.Clamp(atlasIndex, 0, 3);
            if (kind == ForestPlacementKind.TreeCard)
            {
                return _treeAtlasVisibleRootBottomTrim[index];
            }

            if (kind == ForestPlacementKind.BiomeCard)
            {
                if (IsMountainBiome(biome)
                    && _mountainBiomeAtlasTexture != null)
                {
                    return _mountainAtlasVisibleRootBottomTrim[index];
                }

                if (IsSwampBiome(biome)
                    && _swampBiomeAtlasTexture != null)
                {
                    return _swampAtlasVisibleRootBottomTrim[index];
                }

                return _treeAtlasVisibleRootBottomTrim[index];
            }

            if (kind == ForestPlacementKind.FillCard)
            {
                // Filler cards use the same atlas as the biome they
                // represent.
                if (IsMountainBiome(biome)
                    && _mountainBiomeAtlasTexture != null)
                {
                    return _mountainAtlasVisibleRootBottomTrim[index];
                }

                if (IsSwampBiome(biome)
                    && _swampBiomeAtlasTexture != null)
                {
                    return _swampAtlasVisibleRootBottomTrim[index];
                }

                return _canopyAtlasVisibleRootBottomTrim[index];
            }

            // Any other kind gets no trim.
            return 0f;
        }

        /// <summary>
        /// Returns the visible sub-rectangle of an atlas cell, chosen with the same rules as
        /// VisibleRootBottomTrim, except that CanopyCard also uses the fill-card atlases. Unknown
        /// kinds use AtlasVisibleBounds.Full.
        /// </summary>
        private AtlasVisibleBounds VisibleBoundsForCard(
            ForestPlacementKind kind,
            Heightmap.Biome biome,
            int atlasIndex)
        {
            int index = Mathf.Clamp(atlasIndex, 0, 3);
            AtlasVisibleBounds bounds;
            if (kind == ForestPlacementKind.TreeCard)
            {
                bounds = _treeAtlasVisibleBounds[index];
            }
            else if (kind == ForestPlacementKind.BiomeCard)
            {
                if (IsMountainBiome(biome)
                    && _mountainBiomeAtlasTexture != null)
                {
                    bounds = _mountainAtlasVisibleBounds[index];
                }
                else if (IsSwampBiome(biome)
                         && _swampBiomeAtlasTexture != null)
                {
                    bounds = _swampAtlasVisibleBounds[index];
                }
                else
                {
                    bounds = _treeAtlasVisibleBounds[index];
                }
            }
            else if (kind == ForestPlacementKind.FillCard
                     || kind == ForestPlacementKind.CanopyCard)
            {
                if (IsMountainBiome(biome)
                    && _mountainBiomeAtlasTexture != null)
                {
                    bounds = _mountainAtlasVisibleBounds[index];
                }
                else if (IsSwampBiome(biome)
                         && _swampBiomeAtlasTexture != null)
                {
                    bounds = _swampAtlasVisibleBounds[index];
                }
                else
                {
                    bounds = _canopyAtlasVisibleBounds[index];
                }
            }
            else
            {
                bounds = AtlasVisibleBounds.Full;
            }

            // A bounds with almost no width or height would produce a degenerate quad, so it is
            // replaced with the full cell.
            if (bounds.WidthFraction <= Small || bounds.HeightFraction <= Small)
            {
                return AtlasVisibleBounds.Full;
            }

            return bounds;
        }

        /// <summary>
        /// Tells whether a card samples the mixed tree atlas. TreeCard always does. BiomeCard does
        /// only when no dedicated mountain or swamp texture serves its biome. Every other kind
        /// returns false.
        /// </summary>
        private bool UsesMixedTreeAtlas(ForestPlacementKind kind, Heightmap.Biome biome)
        {
            if (kind == ForestPlacementKind.TreeCard)
            {
                return true;
            }

            if (kind != ForestPlacementKind.BiomeCard)
            {
                return false;
            }

            if (IsMountainBiome(biome) && _mountainBiomeAtlasTexture != null)
            {
                return false;
            }

            if (IsSwampBiome(biome) && _swampBiomeAtlasTexture != null)
            {
                return false;
            }

            return true;
        }

        private void RecordAtlasTightening(
            int atlasIndex,
            float originalArea,
            float tightenedArea,
            ForestPlacementKind kind,
            Heightmap.Biome biome)
        {
            // Only cards drawn from the mixed tree atlas are recorded, so a
            // tight mountain or swamp atlas cell does not skew these sums.
            if (!UsesMixedTreeAtlas(kind, biome))
            {
                return;
            }

            // Per-cell sums sit alongside the overall totals, so the ratio of tightened to
            // original area can be read for the whole atlas or for each of the four cells.
            int index = Mathf.Clamp(atlasIndex, 0, 3);
            _atlasOriginalQuadAreaSum += originalArea;
            _atlasTightenedQuadAreaSum += tightenedArea;
            _atlasTightenedPlaneSamples++;
            _atlasOriginalAreaByCell[index] += originalArea;
            _atlasTightenedAreaByCell[index] += tightenedArea;
            _atlasAreaSamplesByCell[index]++;
        }

        /// <summary>
        /// Computes quad UVs for one cell of a 2x2 atlas, narrowed to the visible bounds given in 0
        /// to 1 fractions of that cell.
        /// </summary>
        private static void AtlasUvs(
            int atlasIndex,
            AtlasVisibleBounds bounds,
            out Vector2 bottomLeft,
            out Vector2 topLeft,
            out Vector2 topRight,
            out Vector2 bottomRight)
        {
            int index = Mathf.Clamp(atlasIndex, 0, 3);
            // The low bit picks the column and the next bit picks the row, counting rows from the
            // top. Index 0 is the upper-left quarter (u 0 to 0.5, v 0.5 to 1) and index 3 is the
            // lower-right quarter (u 0.5 to 1, v 0 to 0.5).
            int column = index & 1;
            int row = index >> 1;
            float minU = column * 0.5f;
            float topV = 1f - row * 0.5f;
            float bottomV = topV - 0.5f;
            // Bounds are clamped to the cell and scaled to its half-width. For index 1 with MinU
            // 0.2 and MaxU 0.8, u runs from 0.5 + 0.1 = 0.6 to 0.5 + 0.4 = 0.9.
            float leftU = minU + Mathf.Clamp01(bounds.MinU) * 0.5f;
            float rightU = minU + Mathf.Clamp01(bounds.MaxU) * 0.5f;
            float lowV = bottomV + Mathf.Clamp01(bounds.MinV) * 0.5f;
            float highV = bottomV + Mathf.Clamp01(bounds.MaxV) * 0.5f;

            // Corners are set in the order bottom-left, top-left, top-right, bottom-right, so
            // callers must build quad vertices in that same order.
            bottomLeft = new Vector2(leftU, lowV);
            topLeft = new Vector2(leftU, highV);
            topRight = new Vector2(rightU, highV);
            bottomRight = new Vector2(rightU, lowV);
        }
        /// <summary>
        /// Runs the per-frame visibility pass. It enables or disables terrain tile renderers and
        /// forest chunks from their distance to the player and the camera's facing, then publishes
        /// the counters that the overload guard and diagnostics read.
        /// </summary>
        private void UpdateVisibility(Camera camera, Vector3 playerPosition)
        {
            // Nearest and farthest values are reset every frame, so a frame with nothing visible
            // leaves them at their sentinels (float.MaxValue and -1).
            _nearestForestTileDistance = float.MaxValue;
            _nearestForestTileCenter = Vector3.zero;
            _nearestForestDensity = 0f;
            _nearestTerrainTileDistance = float.MaxValue;
            _nearestTerrainTileCenter = Vector3.zero;
            _farthestTerrainTileDistance = -1f;
            _farthestTerrainTileCenter = Vector3.zero;
            _lastMapUv = _provider != null ? _provider.GetTerrainUv(playerPosition.x, playerPosition.z) : Vector2.zero;
            WorldSurfaceSample anchor;
            if (_provider != null && _provider.TrySample(playerPosition.x, playerPosition.z, out anchor) && anchor.Valid)
            {
                _lastAnchorForestDensity = anchor.ForestDensity;
                // The status text is built with the invariant culture, so it always uses a dot as
                // the decimal point; a sample reads like "uv 0.512,0.488 forest 0.75 height 32.4".
                _lastMapAlignmentStatus = "uv " + _lastMapUv.x.ToString("F3", CultureInfo.InvariantCulture)
                    + "," + _lastMapUv.y.ToString("F3", CultureInfo.InvariantCulture)
                    + " forest " + _lastAnchorForestDensity.ToString("F2", CultureInfo.InvariantCulture)
                    + " height " + anchor.GroundY.ToString("F1", CultureInfo.InvariantCulture);
            }
            else
            {
                _lastAnchorForestDensity = 0f;
                _lastMapAlignmentStatus = "sample unavailable";
            }
            Vector3 forward = camera != null ? camera.transform.forward : Vector3.forward;
            // The camera direction is flattened to the ground plane. When the camera looks
            // straight up or down it falls back to world forward, so normalizing never divides by
            // near zero.
            forward.y = 0f;
            if (forward.sqrMagnitude < Small)
            {
                forward = Vector3.forward;
            }

            forward.Normalize();
            float exclusion = VisualExclusionRadius();
            foreach (TerrainTile tile in _terrainTiles.Values)
            {
                float distance = FlatDistance(playerPosition, tile.Center);
                // A terrain tile shows only when far terrain is on, it lies within the far view
                // distance plus one tile size, it lies outside the close exclusion ring, and, if
                // behind-camera culling is on, its direction is within _behindCameraDot of the
                // flattened forward.
                bool withinFarTerrainDistance = _enableFarTerrain.Value
                    && distance <= FarTerrainViewDistance() + tile.Size;
                bool outsideCloseGap = distance >= exclusion - tile.Size * 0.71f;
                bool facing = !CullFarTilesBehindCamera()
                    || Vector3.Dot(forward, (tile.Center - playerPosition).normalized)
                        >= _behindCameraDot.Value;
                bool visible = withinFarTerrainDistance
                    && outsideCloseGap && facing;
                // A visible tile with no mesh yet keeps its renderer off but still counts toward
                // the nearest and farthest stats below.
                tile.Renderer.enabled = visible
                    && tile.Mesh != null;
                if (visible && distance < _nearestTerrainTileDistance)
                {
                    _nearestTerrainTileDistance = distance;
                    _nearestTerrainTileCenter = tile.Center;
                }

                if (visible && distance > _farthestTerrainTileDistance)
                {
                    _farthestTerrainTileDistance = distance;
                    _farthestTerrainTileCenter = tile.Center;
                }
            }

            float continuityStart = ContinuityStart();
            float continuityEnd = ContinuityEnd();
            // Hysteresis is never negative; 8 is used when the setting is absent.
            float hysteresis = Mathf.Max(0f, _nearCullHysteresis != null ? _nearCullHysteresis.Value : 8f);
            int chunks = 0;
            int nearCulled = 0;
            float nearestEnabledEdge = float.MaxValue;
            bool allChunksOutsideExclusion = true;
            int swampRenderers = 0;
            int swampInnerCulled = 0;
            int swampOuterCulled = 0;
            bool allRootsStatic = true;
            int cardsTo100 = 0;
            int cards100To350 = 0;
            long visibleLogical = 0L;
            long visibleCrossed = 0L;
            long visibleSinglePlane = 0L;
            long visibleDetailedTriangles = 0L;
            long visibleDetailedVertices = 0L;
            int visibleDetailedRenderers = 0;

            // Ring renderer counts are zeroed in place, while the other per-ring arrays are
            // allocated fresh and swapped into their fields at the end, so readers of the previous
            // arrays keep last frame's values.
            Array.Clear(_visibleTreeRenderersByRing, 0, _visibleTreeRenderersByRing.Length);
            int[] chunksBuilt = new int[ForestRingCount];
            int[] chunksVisible = new int[ForestRingCount];
            float[] minVisibleDistance =
            {
                float.MaxValue, float.MaxValue, float.MaxValue,
                float.MaxValue, float.MaxValue
            };
            float[] maxVisibleDistance =
            {
                -1f, -1f, -1f, -1f, -1f
            };
            foreach (ForestTile tile in _forestTiles.Values)
            {
                for (int i = 0; i < tile.Chunks.Count; i++)
                {
                    ForestChunk chunk = tile.Chunks[i];
                    chunks++;
                    // Only needs one moved root to report false, so it stops checking once a chunk
                    // has drifted from where it was created.
                    if (allRootsStatic && chunk.Root != null)
                    {
                        if ((chunk.Root.transform.position
                                - chunk.CreatedWorldPosition).sqrMagnitude
                            > Small)
                        {
                            allRootsStatic = false;
                        }
                    }

                    float distance = FlatDistance(playerPosition, chunk.Center);
                    // The outer limit uses the chunk centre plus its size, while the inner limit
                    // uses the nearest point of its bounds.
                    bool inside = distance <= continuityEnd + chunk.Size;
                    if (inside && CullFarTilesBehindCamera())
                    {
                        Vector3 toChunk = chunk.Center - playerPosition;
                        toChunk.y = 0f;
                        // A chunk centred exactly on the player has no direction and skips the
                        // facing test, so it is never culled for being behind the camera.
                        if (toChunk.sqrMagnitude > Small)
                        {
                            inside = Vector3.Dot(forward, toChunk.normalized) >= _behindCameraDot.Value;
                        }
                    }

                    Bounds bounds = chunk.WorldBounds;
                    // Clamping the player position into the chunk bounds gives the nearest point
                    // of the chunk, so edgeDistance is 0 when the player stands inside it.
                    float cx = Mathf.Clamp(playerPosition.x, bounds.min.x, bounds.max.x);
                    float cz = Mathf.Clamp(playerPosition.z, bounds.min.z, bounds.max.z);
                    float edgeDistance = FlatDistance(playerPosition.x, playerPosition.z, cx, cz);
                    // An enabled chunk stays on until its edge comes closer than continuityStart,
                    // but a disabled one needs continuityStart + hysteresis. With a start of 100
                    // and hysteresis of 8, a chunk at edge 104 keeps whatever state it had, which
                    // stops flicker at the border.
                    bool outsideCloseGap = chunk.Enabled
                        ? edgeDistance >= continuityStart
                        : edgeDistance >= continuityStart + hysteresis;
                    bool detail = inside && outsideCloseGap;
                    chunk.SetEnabled(detail);
                    int ring = (int)RingForDistance(distance);
                    chunksBuilt[ring]++;

                    if (inside && !outsideCloseGap)
                    {
                        nearCulled++;
                    }

                    if (detail)
                    {
                        visibleLogical += chunk.LogicalTreeCardCount;
                        visibleCrossed += chunk.CrossedLogicalTreeCardCount;
                        visibleSinglePlane += chunk.SinglePlaneLogicalTreeCardCount;
                        visibleDetailedTriangles += chunk.DetailedTriangleCount;
                        visibleDetailedVertices += chunk.DetailedVertexCount;
                        visibleDetailedRenderers += chunk.DetailedRendererCount;
                        _visibleTreeRenderersByRing[ring] += chunk.DetailedRendererCount;

                        int cardQuads = 0;
                        if (chunk.TreeCardMesh != null)
                        {
                            // Card meshes are counted as quads of four vertices each.
                            cardQuads += chunk.TreeCardMesh.vertexCount / 4;
                        }

                        if (chunk.CanopyMesh != null)
                        {
                            cardQuads += chunk.CanopyMesh.vertexCount / 4;
                        }

                        if (chunk.MountainBiomeMesh != null)
                        {
                            cardQuads += chunk.MountainBiomeMesh.vertexCount / 4;
                        }

                        if (chunk.SwampBiomeMesh != null)
                        {
                            cardQuads += chunk.SwampBiomeMesh.vertexCount / 4;
                        }

                        // Quad counts are banded by edge distance past continuityStart: up to 100
                        // units, and from 100 to 350 units. Chunks beyond that are not counted.
                        if (edgeDistance <= continuityStart + 100f)
                        {
                            cardsTo100 += cardQuads;
                        }
                        else if (edgeDistance <= continuityStart + 350f)
                        {
                            cards100To350 += cardQuads;
                        }

                        chunksVisible[ring]++;
                        if (distance < minVisibleDistance[ring])
                        {
                            minVisibleDistance[ring] = distance;
                        }

                        if (distance > maxVisibleDistance[ring])
                        {
                            maxVisibleDistance[ring] = distance;
                        }

                        if (edgeDistance < nearestEnabledEdge)
                        {
                            nearestEnabledEdge = edgeDistance;
                        }

                        // The handoff is only reported as fine while every enabled chunk's edge
                        // stays outside the exclusion start minus the card sink depth.
                        if (edgeDistance < continuityStart - TreeCardMeshBottomSink)
                        {
                            allChunksOutsideExclusion = false;
                        }

                        if (distance < _nearestForestTileDistance)
                        {
                            _nearestForestTileDistance = distance;
                            _nearestForestTileCenter = chunk.Center;
                            _nearestForestDensity = tile.NearestDensity;
                        }
                    }

                    // Each swamp chunk falls into exactly one bucket: rendering, culled as too
                    // near, or culled as outside range or behind the camera.
                    if (chunk.SwampBiomeMesh != null)
                    {
                        if (detail)
                        {
                            swampRenderers++;
                        }
                        else if (inside && !outsideCloseGap)
                        {
                            swampInnerCulled++;
                        }
                        else if (!inside)
                        {
                            swampOuterCulled++;
                        }
                    }
                }
            }

            _forestChunkCount = chunks;
            _forestNearCulledChunkCount = nearCulled;
            _nearestEnabledForestChunkEdge = nearestEnabledEdge;
            _swampRenderersEnabled = swampRenderers;
            _swampInnerCulled = swampInnerCulled;
            _swampOuterCulled = swampOuterCulled;
            _staticPlacementOk = allRootsStatic;
            _forestHandoffOk = allChunksOutsideExclusion;
            _visibleCardQuadsHandoffTo100 = cardsTo100;
            _visibleCardQuadsHandoff100To350 = cards100To350;
            _ringBuiltChunkCounts = chunksBuilt;
            _ringVisibleChunkCounts = chunksVisible;
            _ringMinVisibleDistance = minVisibleDistance;
            _ringMaxVisibleDistance = maxVisibleDistance;
            _visibleDetailedLogicalCards = visibleLogical;
            _visibleDetailedCrossedCards = visibleCrossed;
            _visibleDetailedSinglePlaneCards = visibleSinglePlane;
            _visibleDetailedTriangles = visibleDetailedTriangles;
            _visibleDetailedVertices = visibleDetailedVertices;
            _visibleDetailedTreeRenderers = visibleDetailedRenderers;

            // Runs after the visible triangle and renderer totals above are stored, because the
            // guard reads those fields.
            UpdateViewFacingForestOverloadGuard(Time.realtimeSinceStartup);

            _lastTerrainTintNearestStatus = _nearestTerrainTileDistance < float.MaxValue
                ? BuildTerrainTintDiagnostic(_nearestTerrainTileCenter, _nearestTerrainTileDistance)
                : "no visible terrain tile";
            _lastTerrainTintFarthestStatus = _farthestTerrainTileDistance >= 0f
                ? BuildTerrainTintDiagnostic(_farthestTerrainTileCenter, _farthestTerrainTileDistance)
                : "no visible terrain tile";
        }

        /// <summary>
        /// Moves the overload state between Normal, Soft and Hard from the visible detailed
        /// triangle and tree renderer totals. Entering a heavier state happens at once, but leaving
        /// one needs the load to stay below a lower recovery line for 2.5 seconds of real time.
        /// </summary>
        private void UpdateViewFacingForestOverloadGuard(float now)
        {
            // When the guard is off or its safety check failed, the state is pushed back to Normal
            // and any recovery timer is cleared.
            if (!_viewFacingForestOverloadGuardSafetyValid
                || _enableViewFacingForestOverloadGuard == null
                || !_enableViewFacingForestOverloadGuard.Value)
            {
                _viewFacingForestThresholdState = "disabled";
                _viewFacingForestRecoveryEligibleSince = -1f;
                TrySetViewFacingForestOverloadState(ViewFacingForestOverloadState.Normal);
                return;
            }

            int soft = Mathf.Max(1, _visibleDetailedTriangleSoftLimit != null
                ? _visibleDetailedTriangleSoftLimit.Value
                : 220000);
            // Hard limits are raised to at least one above the soft limits so the two thresholds
            // never coincide. The defaults are 220000 and 320000 triangles, and 450 and 650
            // renderers.
            int hard = Mathf.Max(soft + 1, _visibleDetailedTriangleHardLimit != null
                ? _visibleDetailedTriangleHardLimit.Value
                : 320000);
            int softRenderers = Mathf.Max(1, _visibleTreeRendererSoftLimit != null
                ? _visibleTreeRendererSoftLimit.Value
                : 450);
            int hardRenderers = Mathf.Max(
                softRenderers + 1,
                _visibleTreeRendererHardLimit != null
                    ? _visibleTreeRendererHardLimit.Value
                    : 650);
            // Crossing either the triangle limit or the renderer limit is enough to count as over.
            bool overHard = _visibleDetailedTriangles >= hard
                || _visibleDetailedTreeRenderers >= hardRenderers;
            bool overSoft = _visibleDetailedTriangles >= soft
                || _visibleDetailedTreeRenderers >= softRenderers;

            _viewFacingForestThresholdState = overHard
                ? "hard exceeded"
                : (overSoft ? "soft exceeded" : "below soft");

            // Hard is entered immediately from any state and the recovery timer is cleared.
            if (overHard)
            {
                _viewFacingForestRecoveryEligibleSince = -1f;
                TrySetViewFacingForestOverloadState(ViewFacingForestOverloadState.Hard);
                return;
            }

            if (_viewFacingForestOverloadState == ViewFacingForestOverloadState.Hard)
            {
                // Hard ends only when both totals are at or below 85% of their hard limits. With
                // the defaults that is 272000 triangles and 552.5 renderers, which can still be
                // above the soft limits.
                bool belowRecovery =
                    _visibleDetailedTriangles <= hard * 0.85f
                    && _visibleDetailedTreeRenderers <=
                        hardRenderers * 0.85f;
                if (!belowRecovery)
                {
                    _viewFacingForestRecoveryEligibleSince = -1f;
                    return;
                }

                // The timer starts on the first frame below the recovery line. Any frame above it
                // clears the timer, so the 2.5 seconds must be unbroken.
                if (_viewFacingForestRecoveryEligibleSince < 0f)
                {
                    _viewFacingForestRecoveryEligibleSince = now;
                }

                if (now - _viewFacingForestRecoveryEligibleSince
                    >= 2.5f)
                {
                    // Leaving Hard drops to Soft if the load is still over a soft limit, and to
                    // Normal only otherwise.
                    TrySetViewFacingForestOverloadState(overSoft
                        ? ViewFacingForestOverloadState.Soft
                        : ViewFacingForestOverloadState.Normal);
                    _viewFacingForestRecoveryEligibleSince = -1f;
                }

                return;
            }

            if (_viewFacingForestOverloadState == ViewFacingForestOverloadState.Soft)
            {
                // Soft ends when both totals are at or below 80% of their soft limits, which is
                // 176000 triangles and 360 renderers with the defaults.
                bool belowRecovery =
                    _visibleDetailedTriangles <= soft * 0.8f
                    && _visibleDetailedTreeRenderers <=
                        softRenderers * 0.8f;
                if (!belowRecovery)
                {
                    _viewFacingForestRecoveryEligibleSince = -1f;
                    return;
                }

                if (_viewFacingForestRecoveryEligibleSince < 0f)
                {
                    _viewFacingForestRecoveryEligibleSince = now;
                }

                if (now - _viewFacingForestRecoveryEligibleSince
                    >= 2.5f)
                {
                    TrySetViewFacingForestOverloadState(
                        ViewFacingForestOverloadState.Normal);
                    _viewFacingForestRecoveryEligibleSince = -1f;
                }

                return;
            }

            // In Normal there is no wait before stepping up; crossing a soft limit moves straight
            // to Soft.
            _viewFacingForestRecoveryEligibleSince = -1f;
            if (overSoft)
            {
                TrySetViewFacingForestOverloadState(
                    ViewFacingForestOverloadState.Soft);
            }
        }
    }
}
