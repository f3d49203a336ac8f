/*
 * Builds tree-card geometry for coverage-repair points and merges it into shared, sharded chunk
 * meshes, and supplies the range, budget, tint and exclusion values the forest builder reads.
 * TryBuildCoverageRepairTile composes a card at a world point and appends its vertices to a
 * per-chunk mesh buffer keyed by chunk coordinates, lane and shard. It then re-uploads that whole
 * buffer and moves ground-card records from a temporary tile key to the owning shard key. The
 * handoff-fill helpers turn in-band candidate counters into a coverage verdict, and
 * ResetGroundGateCounters starts a new validation epoch and zeroes the per-rebuild diagnostics,
 * including the handoff trace that MaybeRollHandoffTraceWindow also clears every two seconds.
 * Several settings accessors fall back to fixed values when their config entry is null.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using BepInEx;
using UnityEngine;
using Object = UnityEngine.Object;

namespace TelbeVex
{
    public sealed partial class TelbeVexPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Tries to add one repair card at (x, z) to the shared repair mesh for its chunk and lane,
        /// returning the owning tile, its owner key and the number of planes added. The outputs are
        /// cleared first. On any false return, tile stays null and addedRepairPlanes stays zero,
        /// though ownerKey may already hold the shard key chosen before a later step failed.
        /// </summary>
        private bool TryBuildCoverageRepairTile(
            float x,
            float z,
            PlacementValidationResult validation,
            Heightmap.Biome biome,
            ForestPlacementKind kind,
            float distance,
            float density,
            float height,
            float width,
            int atlas,
            out ForestTile tile,
            out long ownerKey,
            out int addedRepairPlanes)
        {
            tile = null;
            ownerKey = 0L;
            addedRepairPlanes = 0;
            if (_provider == null)
            {
                return false;
            }

            // Quantises the position to a quarter-metre grid before hashing, so x = 10.1 and x =
            // 10.2 round to 40 and 41. Points that close together can differ, while repeated calls
            // at the same point always get the same hash, rotation and composed card.
            int hash = HashCombine(Mathf.RoundToInt(x * 4f), Mathf.RoundToInt(z * 4f), 811171);
            // Scales the hashed fraction by two pi, so a value of 0.25 gives a quarter turn.
            float rotation = Hash01(hash ^ 7723) * Mathf.PI * 2f;
            // The scratch lists are reused across calls, so they must be emptied here. Otherwise
            // the previous card's vertices, UVs and indices would be merged a second time.
            _coverageRepairScratchVertices.Clear();
            _coverageRepairScratchUvs.Clear();
            _coverageRepairScratchTriangles.Clear();
            List<Vector3> repairVertices = _coverageRepairScratchVertices;
            List<Vector2> repairUvs = _coverageRepairScratchUvs;
            List<int> repairTriangles = _coverageRepairScratchTriangles;
            bool blackForest = (biome & Heightmap.Biome.BlackForest) != 0;
            // Mountain handling also requires the mountain tree-card setting. When that setting is
            // off, mountain-biome points take the single-card path and use the tree material.
            bool mountain = IsMountainBiomeB(biome) && _enableMountainTreeCards.Value;
            // Floor division puts negative coordinates into negative chunks, so x = -0.5 chunk
            // widths maps to chunk -1, not 0.
            int coordX = Mathf.FloorToInt(x / CoverageRepairChunkSize);
            int coordZ = Mathf.FloorToInt(z / CoverageRepairChunkSize);
            // The lane keeps mountain cards in different owner keys from other cards, so the two
            // kinds never share a mesh buffer.
            int lane = mountain ? 1 : 0;

            // Each call takes a fresh temporary key from the running counter, offset into the
            // 2000000000 range. Ground-card records created while the card is validated are filed
            // under it until they are moved to the shard key or deactivated.
            long tileKey = TileKey(2000000000 + (int)(_coverageRepairTileCounter % 400000000L), (int)(_coverageRepairTileCounter >> ForestCoverageSectorCount));
            _coverageRepairTileCounter++;
            // While this field holds tileKey, records created inside the Add calls are attributed
            // to this attempt. The finally block below restores long.MinValue, even if an Add call
            // throws.
            _currentGroundCardOwnerTileKey = tileKey;
            // These start as the caller's size, atlas and validation. Black Forest and mountain
            // points replace them with composed values and retarget the validation to the new
            // footprint.
            float acceptedHeight = height;
            float acceptedWidth = width;
            int acceptedAtlas = atlas;
            PlacementValidationResult acceptedValidation = validation;
            if (blackForest)
            {
                ComposeAcceptedBlackForestCard(density, hash, distance, out acceptedHeight, out acceptedWidth, out acceptedAtlas);
                acceptedValidation = RetargetAcceptedVisualValidation(validation, acceptedWidth, acceptedHeight);
            }
            else if (mountain)
            {
                ComposeAcceptedMountainCard(density, hash, out acceptedHeight, out acceptedWidth, out acceptedAtlas);
                acceptedValidation = RetargetAcceptedVisualValidation(validation, acceptedWidth, acceptedHeight);
            }

            int added;
            int crossedPlanes = 0;
            bool singlePlaneLodUsed = false;
            bool onePlane;
            CoverageRepairMeshBuffer meshBuffer;
            int shard;
            Material material;
            bool existingMeshAccepted;
            int vertexStart;
            int uvStart;
            int triangleStart;
            Vector3 offset;
            Stopwatch uploadWatch;
            Mesh repairMesh;
            ForestTile newRepairTile;
            ForestChunk newRepairChunk;
            bool repairEnabled;
            try
            {
                // Black Forest points go through the crossed-card builder, which also reports the
                // planes it emitted and whether it used a single-plane LOD. Every other point gets
                // one atlas card. A result of zero means validation rejected the card.
                added = blackForest
                    ? AddValidatedCrossedAtlasCards(repairVertices, repairUvs, repairTriangles, x, acceptedValidation, acceptedValidation.FinalBaseY, z, acceptedWidth, acceptedHeight, rotation, acceptedAtlas, 2, kind, biome, distance, 4, _viewFacingForestOverloadState, out crossedPlanes, out singlePlaneLodUsed)
                    : AddValidatedAtlasCard(repairVertices, repairUvs, repairTriangles, x, acceptedValidation, acceptedValidation.FinalBaseY, z, acceptedWidth, acceptedHeight, rotation, acceptedAtlas, kind, biome, distance, 3);

                // The shrunken Black Forest retry runs only when the composed size differs from
                // the request by more than a millimetre. If composition kept the requested size,
                // the code goes straight to the support fallback below. The mountain retry runs on
                // any rejection.
                if (blackForest && added == 0 && (Mathf.Abs(acceptedWidth - width) > 0.001f || Mathf.Abs(acceptedHeight - height) > 0.001f))
                {
                    ConstrainAcceptedBlackForestFallback(acceptedWidth, acceptedHeight, out acceptedWidth, out acceptedHeight);
                    PlacementValidationResult conservative = RetargetAcceptedVisualValidation(validation, acceptedWidth, acceptedHeight);
                    added = AddValidatedCrossedAtlasCards(repairVertices, repairUvs, repairTriangles, x, conservative, conservative.FinalBaseY, z, acceptedWidth, acceptedHeight, rotation, acceptedAtlas, 2, kind, biome, distance, 4, _viewFacingForestOverloadState, out crossedPlanes, out singlePlaneLodUsed);
                }
                else if (mountain && added == 0)
                {
                    ConstrainAcceptedMountainFallback(acceptedWidth, acceptedHeight, out acceptedWidth, out acceptedHeight);
                    PlacementValidationResult conservative = RetargetAcceptedVisualValidation(validation, acceptedWidth, acceptedHeight);
                    added = AddValidatedAtlasCard(repairVertices, repairUvs, repairTriangles, x, conservative, conservative.FinalBaseY, z, acceptedWidth, acceptedHeight, rotation, acceptedAtlas, kind, biome, distance, 3);
                }

                // Supported last-resort: a neutral low scale on the already-validated family/biome.
                if ((blackForest || mountain) && added == 0)
                {
                    // The last resort derives its size from the caller's original width and
                    // height, not from the failed composed size. It keeps acceptedAtlas from
                    // composition.
                    BuildAcceptedSupportFallback(width, height, atlas, biome, out acceptedWidth, out acceptedHeight);
                    PlacementValidationResult supported = RetargetAcceptedVisualValidation(validation, acceptedWidth, acceptedHeight);
                    added = blackForest
                        ? AddValidatedCrossedAtlasCards(repairVertices, repairUvs, repairTriangles, x, supported, supported.FinalBaseY, z, acceptedWidth, acceptedHeight, rotation, acceptedAtlas, 2, kind, biome, distance, 4, _viewFacingForestOverloadState, out crossedPlanes, out singlePlaneLodUsed)
                        : AddValidatedAtlasCard(repairVertices, repairUvs, repairTriangles, x, supported, supported.FinalBaseY, z, acceptedWidth, acceptedHeight, rotation, acceptedAtlas, kind, biome, distance, 3);
                }
            }
            finally
            {
                // Cleared in finally so that no later record can be attributed to this attempt's
                // temporary key.
                _currentGroundCardOwnerTileKey = long.MinValue;
            }

            // These statistics count only successful Black Forest cards. A result of two or more
            // planes counts as crossed, and exactly one counts as single-plane.
            if (blackForest && added > 0)
            {
                RecordAcceptedBlackForestAtlasSelection(acceptedAtlas, RingForDistance(distance));
                if (added >= 2)
                {
                    _blackForestCrossedCardsEmitted++;
                }
                else
                {
                    _blackForestSinglePlaneCardsDetected++;
                }
            }

            if (added <= 0)
            {
                // Records created under the temporary key during failed attempts are deactivated,
                // so they do not outlive a card that was never emitted.
                DeactivateGroundCardRecordsForTile(tileKey, true);
                return false;
            }

            // Non-Black-Forest cards always count as one-plane. Black Forest counts as one-plane
            // only when singlePlaneLodUsed is true, so it is tracked against the single-plane chunk
            // limit.
            onePlane = !blackForest || singlePlaneLodUsed;
            // Probing starts at shard 0 and moves upward. It stops at the first shard with no
            // buffer, where a new one is rented, or the first shard with room for this card. For
            // example, if shard 0 would pass the vertex cap, the card goes to shard 1.
            shard = 0;
            // Reuse the family-reserved shard and fill its remaining capacity.
            // Sixteen-bit indices and the explicit vertex cap still bound each
            // generated mesh.
            while (true)
            {
                // Owner keys are offset into the 1000000000 range, separate from the 2000000000
                // range of temporary keys. The shard index is added to the lane offset within the
                // chunk's X component.
                ownerKey = TileKey(1000000000 + coordX * ForestCoverageSectorCount + lane * 8 + shard, 1000000000 + coordZ);
                if (!_coverageRepairMeshBuffers.TryGetValue(ownerKey, out meshBuffer) || meshBuffer == null)
                {
                    break;
                }

                // The card-count cap depends on the card kind: single-plane cards are checked
                // against the single-plane limit and crossed cards against the detailed limit. A
                // buffer that has no chunk yet never counts as full by card count.
                bool countLimitReached = onePlane
                    ? meshBuffer.Chunk != null && meshBuffer.Chunk.SinglePlaneLogicalTreeCardCount >= MaximumSinglePlaneCardsPerRendererChunk
                    : meshBuffer.Chunk != null && meshBuffer.Chunk.CrossedLogicalTreeCardCount >= MaximumDetailedCardsPerRendererChunk;
                // The check uses the combined size after the merge, so a buffer just under the cap
                // still overflows when this card's vertices would push it over.
                bool vertexLimitReached = meshBuffer.Vertices.Count + repairVertices.Count > MaximumVerticesPerRendererChunk;
                bool triangleLimitReached = (meshBuffer.Triangles.Count + repairTriangles.Count) / 3 > Safe16BitTriangleLimit;
                if (!countLimitReached && !vertexLimitReached && !triangleLimitReached)
                {
                    break;
                }

                shard++;
            }

            // Mountain cards use the mountain material when one exists and otherwise the tree-card
            // material. Without either, the attempt is abandoned.
            material = mountain && _mountainBiomeCardMaterial != null ? _mountainBiomeCardMaterial : _treeCardMaterial;
            if (material == null)
            {
                DeactivateGroundCardRecordsForTile(tileKey, true);
                return false;
            }

            // The buffer is looked up again because the probe loop may have stopped on a missing
            // key, in which case a pooled buffer is rented.
            existingMeshAccepted = _coverageRepairMeshBuffers.TryGetValue(ownerKey, out meshBuffer) && meshBuffer != null;
            if (!existingMeshAccepted)
            {
                meshBuffer = RentCoverageRepairMeshBuffer();
            }

            // These starting counts mark where this card's data begins, so a failed upload can
            // remove exactly what was appended.
            vertexStart = meshBuffer.Vertices.Count;
            uvStart = meshBuffer.Uvs.Count;
            triangleStart = meshBuffer.Triangles.Count;
            // Vertices become chunk-local by subtracting the chunk's world origin. With coordX =
            // 2, the origin's X is two chunk widths.
            offset = new Vector3(coordX * CoverageRepairChunkSize, 0f, coordZ * CoverageRepairChunkSize);
            for (int i = 0; i < repairVertices.Count; i++)
            {
                meshBuffer.Vertices.Add(repairVertices[i] - offset);
            }

            // UVs are per vertex and are appended unchanged. Triangle indices are shifted by
            // vertexStart, so if the buffer already holds 40 vertices, the new local index 0
            // becomes 40.
            meshBuffer.Uvs.AddRange(repairUvs);
            for (int i = 0; i < repairTriangles.Count; i++)
            {
                meshBuffer.Triangles.Add(vertexStart + repairTriangles[i]);
            }

            // The whole merged buffer is uploaded as a new mesh, not just the added card. The time
            // always counts toward this frame's upload total, but the upload count and the longest
            // upload are recorded only when a mesh was produced.
            uploadWatch = Stopwatch.StartNew();
            repairMesh = CreateMesh("QuaranoHorizonCoverageRepairChunk_" + coordX + "_" + coordZ + "_" + lane + "_s" + shard, meshBuffer.Vertices, meshBuffer.Uvs, meshBuffer.Triangles);
            uploadWatch.Stop();
            _forestMeshUploadTimeThisFrameMs += (float)uploadWatch.Elapsed.TotalMilliseconds;
            if (repairMesh != null)
            {
                _forestMeshesUploadedThisFrame++;
                _forestLongestMeshUploadMs = Mathf.Max(_forestLongestMeshUploadMs, (float)uploadWatch.Elapsed.TotalMilliseconds);
            }
            if (repairMesh == null)
            {
                // Rolling the buffer back to its earlier length keeps it matching the mesh still
                // on the renderer. The card's records are then dropped.
                meshBuffer.Vertices.RemoveRange(vertexStart, meshBuffer.Vertices.Count - vertexStart);
                meshBuffer.Uvs.RemoveRange(uvStart, meshBuffer.Uvs.Count - uvStart);
                meshBuffer.Triangles.RemoveRange(triangleStart, meshBuffer.Triangles.Count - triangleStart);
                DeactivateGroundCardRecordsForTile(tileKey, true);
                return false;
            }

            // The root must exist before a new tile parents itself under _root.transform.
            EnsureRoot();
            repairEnabled = false;
            // An existing shard keeps its tile, chunk and enabled state, and its old mesh is
            // destroyed because the new upload replaces it. A buffer that lacks a tile or chunk
            // gets a new pair.
            if (existingMeshAccepted && meshBuffer.Tile != null && meshBuffer.Chunk != null)
            {
                newRepairTile = meshBuffer.Tile;
                newRepairChunk = meshBuffer.Chunk;
                repairEnabled = newRepairChunk.Enabled;
                if (meshBuffer.Mesh != null)
                {
                    Object.Destroy(meshBuffer.Mesh);
                }
            }
            else
            {
                // A new repair tile holds exactly one chunk, tagged with the shard index. The
                // buffer is registered under ownerKey only here, after the mesh exists.
                newRepairTile = new ForestTile(coordX, coordZ, CoverageRepairChunkSize, _root.transform);
                newRepairChunk = new ForestChunk(coordX, coordZ, CoverageRepairChunkSize, newRepairTile.Root.transform, shard);
                newRepairTile.Chunks.Add(newRepairChunk);
                newRepairTile.PrimaryPassOnly = false;
                newRepairTile.IsCoverageRepair = true;
                newRepairTile.GeometryOverloadState = _viewFacingForestOverloadState;
                newRepairTile.GenerationSignatureBase = CurrentForestGenerationSignatureBase();
                meshBuffer.Tile = newRepairTile;
                meshBuffer.Chunk = newRepairChunk;
                _coverageRepairMeshBuffers[ownerKey] = meshBuffer;
            }

            if (mountain)
            {
                // Mountain geometry goes to the chunk's mountain renderer and mesh slot, and other
                // geometry to the tree renderer. Each lane therefore fills a different renderer on
                // its chunk.
                newRepairChunk.MountainBiomeFilter.sharedMesh = repairMesh;
                newRepairChunk.MountainBiomeMesh = repairMesh;
                newRepairChunk.MountainBiomeRenderer.sharedMaterial = material;
                ConfigureTreeCardRenderer(newRepairChunk.MountainBiomeRenderer);
            }
            else
            {
                newRepairChunk.TreeFilter.sharedMesh = repairMesh;
                newRepairChunk.TreeCardMesh = repairMesh;
                newRepairChunk.TreeRenderer.sharedMaterial = material;
                ConfigureTreeCardRenderer(newRepairChunk.TreeRenderer);
            }

            meshBuffer.Mesh = repairMesh;
            // Card counts advance once per logical card, not per plane. These are the counts the
            // shard probe compares against the per-chunk limits.
            newRepairChunk.LogicalTreeCardCount++;
            if (onePlane)
            {
                newRepairChunk.SinglePlaneLogicalTreeCardCount++;
            }
            else
            {
                newRepairChunk.CrossedLogicalTreeCardCount++;
            }

            // Bounds are recalculated after the mesh is assigned. New chunks start disabled, while
            // reused chunks keep whatever enabled state they had.
            newRepairChunk.RecalculateBounds();
            newRepairChunk.SetEnabled(repairEnabled);
            // Black Forest reports the crossed builder's plane count, mountain always counts one
            // plane, and other cards count what the builder returned. EstimatedVertexCount
            // reflects the whole merged mesh, not only this card.
            addedRepairPlanes = blackForest ? crossedPlanes : (mountain ? 1 : added);
            newRepairTile.TreeCardCount += addedRepairPlanes;
            newRepairTile.EstimatedVertexCount = repairMesh.vertexCount;
            // Records move from the temporary key to the shard key so they follow the shared chunk
            // from now on.
            MoveGroundCardRecordsToTile(tileKey, ownerKey);
            tile = newRepairTile;
            return true;
        }

        /// <summary>
        /// Adds one mountain size sample to the running sums and increments the sample count.
        /// Nothing here divides the sums.
        /// </summary>
        private void RegisterMountainSizeSample(float height, float width)
        {
            _mountainHeightSampleSum += height;
            _mountainWidthSampleSum += width;
            _mountainSizeSampleCount++;
        }

        /// <summary>
        /// The slot count is the rows needed to span the band at the maximum gap, times the valid
        /// land sectors of ring 0. With a 60 m band and a 25 m gap, ceil(2.4) gives 3 rows, and
        /// with 48 sectors that is 144 slots. Both factors are at least one, even when the sector
        /// array is missing or empty.
        /// </summary>
        private int HandoffFillRequiredSpatialSlots()
        {
            float band = Mathf.Max(1f, HandoffFillBandWidth());
            float maxGap = Mathf.Max(1f, HandoffFillMaximumGap());
            int rowsAcrossBand = Mathf.Max(1, Mathf.CeilToInt(band / maxGap));
            int arcSectors = 0;
            if (_ringValidLandSectors != null && _ringValidLandSectors.Length > 0)
            {
                arcSectors = _ringValidLandSectors[0];
            }

            arcSectors = Mathf.Max(1, arcSectors);
            return rowsAcrossBand * arcSectors;
        }

        private float HandoffFillSpatialCoverageRatio()
        {
            int required = HandoffFillRequiredSpatialSlots();
            if (required <= 0)
            {
                return 0f;
            }

            // The result is filled centres divided by slots, capped at 1. For example, 200 filled
            // over 144 slots reports 1.
            return Mathf.Clamp01((float)_handoffFillBandCandidatesFilled / required);
        }

        private string HandoffFillCoverageStatus()
        {
            if (!HandoffFillEnabled())
            {
                return "HANDOFF FILL DISABLED";
            }

            if (_handoffFillBandCandidatesSeen <= 0L)
            {
                return "HANDOFF COVERAGE: no in-band candidates measured yet";
            }

            int required = HandoffFillRequiredSpatialSlots();
            float coverageRatio = HandoffFillSpatialCoverageRatio();
            // The target defaults to 85% when the setting is missing. With 144 slots, 144 × 0.85 =
            // 122.4, which rounds up to 123 required cards.
            float targetRatio = _handoffFillMinimumCoverage != null
                ? Mathf.Clamp01(_handoffFillMinimumCoverage.Value)
                : 0.85f;
            int requiredVisibleCards = Mathf.Max(1, Mathf.CeilToInt(required * targetRatio));
            bool countPass = _handoffFillBandCandidatesFilled >= requiredVisibleCards;
            // Coverage passes only when both the count and the spacing pass. Any single gap
            // violation fails it, however many cards were filled.
            bool spacingPass = _handoffFillBandGapViolations == 0L;

            if (countPass && spacingPass)
            {
                // The filled count shown is capped at the slot count, so it never reads above
                // 100%.
                return "HANDOFF COVERAGE OK (spatial slots " +
                    Math.Min(_handoffFillBandCandidatesFilled, required).ToString() +
                    "/" + required.ToString() +
                    ", " + (coverageRatio * 100f).ToString("F0", CultureInfo.InvariantCulture) +
                    "%, largest observed gap " +
                    _handoffFillLargestObservedGap.ToString("F1", CultureInfo.InvariantCulture) +
                    "m)";
            }

            // When both checks fail, the spacing failure is the one reported.
            string notes = spacingPass
                ? "only " + _handoffFillBandCandidatesFilled.ToString() +
                    " accepted handoff card centres; " + requiredVisibleCards.ToString() +
                    " required for " + required.ToString() +
                    " spatial slots at " + (targetRatio * 100f).ToString("F0", CultureInfo.InvariantCulture) + "% target"
                : _handoffFillBandGapViolations.ToString() + " gap(s) beyond " +
                    HandoffFillMaximumGap().ToString("F0", CultureInfo.InvariantCulture) +
                    "m on forest-supporting land (largest " +
                    _handoffFillLargestObservedGap.ToString("F1", CultureInfo.InvariantCulture) + "m)";
            return "HANDOFF COVERAGE INSUFFICIENT (" + notes + ")";
        }

        private float NativeTreelineSeamOverlap()
        {
            // The playable handoff deliberately starts cards slightly inside
            // the vanilla/BC treeline. The requested control is kept in
            // metres.
            return Mathf.Max(0f, _nativeTreelineSeamOverlap != null
                ? _nativeTreelineSeamOverlap.Value
                : PrimaryCoverageCellSize);
        }

        private float EffectiveTreeCardStart()
        {
            // With a 300 m handoff and a 40 m overlap, cards start at 260 m. The start never goes
            // below zero.
            return Mathf.Max(0f,
                NativeTreelineHandoff() - NativeTreelineSeamOverlap());
        }

        private float ExtensionDistance()
        {
            // Defaults to 4000 m beyond the handoff when the setting is missing. Negative values
            // are clamped to zero.
            return Mathf.Max(0f, _newHorizonsExtensionDistance != null ? _newHorizonsExtensionDistance.Value : 4000f);
        }

        private float ValidForestRange()
        {
            // A ready provider supplies the range. Otherwise the world radius minus 500 m is used,
            // so a 10500 m radius gives 10000 m.
            if (_provider != null && _provider.IsReady)
            {
                return Mathf.Max(0f, _provider.ValidForestRange);
            }

            return Mathf.Max(0f, _proceduralWorldRadius.Value - 500f);
        }

        private float UncappedCalculatedRange()
        {
            return NativeTreelineHandoff() + ExtensionDistance();
        }

        private float FinalForestRange()
        {
            // With a 300 m handoff and a 4000 m extension, the requested 4300 m applies unless the
            // valid range is smaller.
            return Mathf.Min(UncappedCalculatedRange(), ValidForestRange());
        }

        private string RangeClampReason()
        {
            float uncapped = UncappedCalculatedRange();
            float valid = ValidForestRange();
            // Differences of up to half a metre are reported as no clamp.
            if (uncapped <= valid + 0.5f)
            {
                return "none";
            }

            return "world/provider boundary " + Mathf.RoundToInt(valid).ToString(CultureInfo.InvariantCulture) +
                "m capped " + Mathf.RoundToInt(uncapped).ToString(CultureInfo.InvariantCulture) +
                "m (requested " + Mathf.RoundToInt(uncapped).ToString(CultureInfo.InvariantCulture) + "m)";
        }

        private int PanicTileCeiling()
        {
            PresetRuntimeProfile preset = ActivePresetProfile();
            // An active preset overrides the config value.
            return preset == null ? _panicTileCeiling.Value : preset.PanicTileCeiling;
        }

        private int BaseTilesBuiltPerFrame()
        {
            PresetRuntimeProfile preset = ActivePresetProfile();
            return preset == null ? _tilesBuiltPerFrame.Value : preset.TilesBuiltPerFrame;
        }

        private int TilesBuiltPerFrame()
        {
            // While the adaptive governor is active, its effective tile count replaces the preset
            // or config count, with a floor of one.
            if (!AdaptiveHighPresetGovernorActive())
            {
                return BaseTilesBuiltPerFrame();
            }

            return Mathf.Max(1, _adaptiveEffectiveTilesPerFrame);
        }

        private int BaseMaximumMeshUploadsPerFrame()
        {
            // One generated mesh per frame is the hard limit. Multiple mesh
            // uploads stack into one large CPU-bound upload/render spike even
            // when the generation queue itself is moderate.
            return 1;
        }

        private int MaximumMeshUploadsPerFrame()
        {
            // Returns the same fixed limit as the base method. It reads no preset, config or
            // governor state.
            return 1;
        }

        private bool CullFarTilesBehindCamera()
        {
            // Culling behind the camera stays on when the setting is missing.
            return _cullBehindCamera == null || _cullBehindCamera.Value;
        }

        private float ForestDensityMultiplier()
        {
            return _forestDensityMultiplier.Value;
        }

        private float ForestDensityThreshold()
        {
            return _forestDensityThreshold.Value;
        }

        private float MixedCandidateDensityFloor()
        {
            return _mixedCandidateDensityFloor.Value;
        }

        private float SwampCandidateDensityFloor()
        {
            return _swampCandidateDensityFloor.Value;
        }

        private float MountainCandidateDensityFloor()
        {
            return _mountainCandidateDensityFloor.Value;
        }

        private float PlainsCandidateDensityFloor()
        {
            return _plainsCandidateDensityFloor.Value;
        }

        private float ForestTerrainTintStrength()
        {
            return _forestTerrainTintStrength.Value;
        }

        private float DistanceTintStrength()
        {
            return _terrainDistanceTintStrength.Value;
        }

        private float FarTreeAlpha()
        {
            return _farTreeAlpha.Value;
        }

        private float FarCanopyAlpha()
        {
            return _farCanopyAlpha.Value;
        }

        private float FarForestContrast()
        {
            return _farForestContrast.Value;
        }

        private float FarTerrainContrast()
        {
            return _farTerrainContrast.Value;
        }

        private float FarForestDarkness()
        {
            return ApplyClearSkyTintReduction(_farForestDarkness.Value);
        }

        private float FarTerrainDarkness()
        {
            return ApplyClearSkyTintReduction(_farTerrainDarkness.Value);
        }

        private float ApplyClearSkyTintReduction(float darkness)
        {
            // The darkness passes through unchanged unless clear skies are enabled and the tier is
            // neither Bad nor SpecialBiome.
            if (_enableRealClearSkies == null || !_enableRealClearSkies.Value)
            {
                return darkness;
            }

            if (_clearSkyTier == ClearSkyWeatherTier.Bad || _clearSkyTier == ClearSkyWeatherTier.SpecialBiome)
            {
                return darkness;
            }

            // Scales the distance from 1 by the multiplier. With darkness 0.6 and a multiplier of
            // 0.5, 1 - 0.4 × 0.5 = 0.8, and a multiplier of 1 leaves the value unchanged.
            return 1f - (1f - darkness) * _clearSkyAppliedTintMultiplier;
        }

        private float ForestExclusionMarginScale()
        {
            // A missing setting gives zero, which makes OutsideForestExclusion ignore the margin
            // completely.
            return _forestExclusionMarginScale == null ? 0f : Mathf.Clamp01(_forestExclusionMarginScale.Value);
        }

        private int TerrainTileLimitInfo(out int requested, out string limitReason)
        {
            // A missing or non-positive setting requests 450 tiles.
            requested = _maxTerrainTiles != null && _maxTerrainTiles.Value > 0 ? _maxTerrainTiles.Value : 450;
            int terrainCeiling = PresetMaximumTerrainTileCeiling;
            // The limit is the smallest of the request, the panic ceiling and the terrain ceiling,
            // floored at zero. With a request of 600, a terrain ceiling of 500 and a panic ceiling
            // of 400, the limit is 400. Because the terrain ceiling is above panic, the reason
            // names the panic ceiling.
            int limit = Mathf.Max(0, Mathf.Min(requested, Mathf.Min(PanicTileCeiling(), terrainCeiling)));
            if (limit >= requested)
            {
                limitReason = "no clamp";
            }
            else if (requested > terrainCeiling && terrainCeiling <= PanicTileCeiling())
            {
                limitReason = "terrain slider ceiling " + terrainCeiling.ToString(CultureInfo.InvariantCulture);
            }
            else
            {
                limitReason = "panic ceiling " + PanicTileCeiling().ToString(CultureInfo.InvariantCulture);
            }

            return limit;
        }

        private string BudgetClampReason()
        {
            int terrainRequested;
            string terrainReason;
            int terrainLimit = TerrainTileLimitInfo(out terrainRequested, out terrainReason);
            int forestRequested;
            int forestUnused;
            string forestReason;
            int forestLimit = ForestTileLimitInfo(out forestRequested, out forestUnused, out forestReason);
            // Each active clamp is appended with a "; " separator. The method returns "none" only
            // when no clamp applies.
            string clampReason = "";

            if (terrainLimit < terrainRequested)
            {
                clampReason = "terrain " + terrainRequested.ToString(CultureInfo.InvariantCulture) + " -> " +
                    terrainLimit.ToString(CultureInfo.InvariantCulture) + " (" + terrainReason + ")";
            }

            if (forestLimit < forestRequested)
            {
                if (clampReason.Length > 0)
                {
                    clampReason += "; ";
                }

                clampReason += "forest " + forestRequested.ToString(CultureInfo.InvariantCulture) + " -> " +
                    forestLimit.ToString(CultureInfo.InvariantCulture) + " (" + forestReason + ")";
            }

            if (CountTreeCards() >= GlobalTreeCardPlaneBudget())
            {
                if (clampReason.Length > 0)
                {
                    clampReason += "; ";
                }
                clampReason += "tree-card budget exhausted";
            }

            if (CountCanopyCards() >= GlobalCanopyPlaneBudget())
            {
                if (clampReason.Length > 0)
                {
                    clampReason += "; ";
                }
                clampReason += "canopy budget exhausted";
            }

            return clampReason.Length == 0 ? "none" : clampReason;
        }

        // These helpers are diagnostic only. They let the budget summary
        // report how many tile requests the rings would issue before the
        // safety guards clamp them, without performing any generation.
        private int CountTerrainTileRequestsForBudget(float tile, float farDistance)
        {
            // Without a build anchor or a ready provider, the count falls back to an area
            // estimate. Otherwise every tile in the square of ±(far + tile) around the anchor is
            // tested against the same radius and the world bounds.
            if (!_hasBuildAnchor || _provider == null || !_provider.IsReady)
            {
                return ApproximateTileRequestBudget(farDistance, tile);
            }

            int count = 0;
            float max = farDistance + tile;
            int minX = Mathf.FloorToInt((_buildAnchor.x - max) / tile);
            int maxX = Mathf.FloorToInt((_buildAnchor.x + max) / tile);
            int minZ = Mathf.FloorToInt((_buildAnchor.z - max) / tile);
            int maxZ = Mathf.FloorToInt((_buildAnchor.z + max) / tile);
            for (int z = minZ; z <= maxZ; z++)
            {
                for (int x = minX; x <= maxX; x++)
                {
                    float distance = DistanceToTile(_buildAnchor.x, _buildAnchor.z, x, z, tile);
                    if (distance <= farDistance + tile && TileInsideWorld(x, z, tile))
                    {
                        count++;
                    }
                }
            }

            return count;
        }

        private int CountForestTileRequestsForBudget(float tile, float endDistance)
        {
            // Disabled forest continuity requests no forest tiles at all.
            if (!_forestContinuityEnabled.Value)
            {
                return 0;
            }

            if (!_hasBuildAnchor || _provider == null || !_provider.IsReady)
            {
                return ApproximateTileRequestBudget(endDistance, tile);
            }

            int count = 0;
            float max = endDistance + tile;
            int minX = Mathf.FloorToInt((_buildAnchor.x - max) / tile);
            int maxX = Mathf.FloorToInt((_buildAnchor.x + max) / tile);
            int minZ = Mathf.FloorToInt((_buildAnchor.z - max) / tile);
            int maxZ = Mathf.FloorToInt((_buildAnchor.z + max) / tile);
            // Tiles more than one tile width inside the continuity start are skipped, because
            // forest cards begin only at that start.
            float minimumNeeded = Mathf.Max(0f, ContinuityStart() - tile);
            for (int z = minZ; z <= maxZ; z++)
            {
                for (int x = minX; x <= maxX; x++)
                {
                    float distance = DistanceToTile(_buildAnchor.x, _buildAnchor.z, x, z, tile);
                    if (distance <= endDistance + tile && distance >= minimumNeeded && TileInsideWorld(x, z, tile))
                    {
                        count++;
                    }
                }
            }

            return count;
        }

        private static int ApproximateTileRequestBudget(float range, float tile)
        {
            // Estimates a disc of radius range + tile in tile-sized cells, plus 32. With range
            // 1000 and tile 100, r = 1100, pi × 1210000 / 10000 = 380.1, which rounds up to 381,
            // giving 413. Tiles smaller than one unit square divide by 1.
            if (range <= 0f || tile <= 0f)
            {
                return 0;
            }

            float radius = range + tile;
            return Mathf.CeilToInt(Mathf.PI * radius * radius / Mathf.Max(1f, tile * tile)) + 32;
        }

        private float NativeExclusionRadius()
        {
            // The native exclusion is the larger of the configured minimum and the measured native
            // envelope. The visual exclusion also covers the inner terrain distance.
            return Mathf.Max(_minimumNearWorldExclusionRadius.Value, _nativeEnvelopeRadius);
        }

        private float VisualExclusionRadius()
        {
            return Mathf.Max(NativeExclusionRadius(), _innerTerrainDistance.Value);
        }

        private bool OutsideExclusion(Vector3 worldPosition, float margin)
        {
            return OutsideExclusion(worldPosition.x, worldPosition.z, margin);
        }

        private bool OutsideExclusion(float worldX, float worldZ, float margin)
        {
            // Conservative: a requested center plus margin is rejected on overlap.
            return FlatDistance(worldX, worldZ, _buildAnchor.x, _buildAnchor.z) >= VisualExclusionRadius() + Mathf.Max(0f, margin);
        }

        private bool OutsideForestExclusion(float worldX, float worldZ, float margin)
        {
            // This test uses the continuity start instead of the visual exclusion radius. The
            // margin is scaled by the configured clearance, so a scale of zero tests the centre
            // alone.
            float minimum = ContinuityStart();
            float clearanceScale = ForestExclusionMarginScale();
            return FlatDistance(worldX, worldZ, _buildAnchor.x, _buildAnchor.z) >= minimum + Mathf.Max(0f, margin) * clearanceScale;
        }

        private bool CardEdgeOutsideForestExclusion(float worldX, float worldZ, float footprintWidthOrRadius)
        {
            // A centre-based test alone lets a wide billboard whose ground
            // centre is outside the exclusion reach into it with one side.
            // Reject any forest prop whose nearest 2D footprint point enters
            // the native exclusion, so every accepted center has a clear
            // half-width.
            float halfWidth = Mathf.Max(0f, footprintWidthOrRadius) * 0.5f;
            // A card 12 m wide whose centre lies 5 m past the start has its nearest edge 1 m
            // inside, so it is rejected.
            float centreDistance = FlatDistance(worldX, worldZ, _buildAnchor.x, _buildAnchor.z);
            float nearestFootprintPoint = centreDistance - halfWidth;
            return nearestFootprintPoint >= ContinuityStart();
        }

        private void ResetGroundGateCounters()
        {
            // Every cached terrain/placement record belongs to one validation
            // epoch. When new generation work is enqueued, every older record
            // becomes a miss instead of needing an O(records) clear on the main
            // thread. The counter deliberately wraps back to one, avoiding a
            // zero value which may be used as a sentinel by diagnostic code.
            _placementValidationEpoch++;
            // The wrap check treats both zero and negative values from overflow as a reason to
            // restart at one.
            if (_placementValidationEpoch <= 0)
            {
                _placementValidationEpoch = 1;
            }

            // Validation ids restart with each epoch, so ids are unique only within one epoch.
            _nextPlacementValidationId = 0L;
            _blackForestAtlasSelectionRejected = 0L;
            _cardsBlockedByMeshLimit = 0L;
            // The ground-transform check is reset to a passing state with a pending note until
            // later verification updates it.
            _groundTransformOk = true;
            _groundTransformDetail = "pending chunk-local post-mesh verification";
            _maxFinalWorldHeightmapError = 0f;
            _groundGateRejectedCards = 0L;
            _groundGateRejectedWater = 0L;
            _groundGateRejectedUnsupported = 0L;
            _groundGateRejectedHeightMismatch = 0L;
            _groundGateRejectedProxy = 0L;
            _coastalLandRecoverySearches = 0L;
            _coastalLandRecoveryAccepted = 0L;
            _coastalFoliageOverhangPlacementsAccepted = 0L;
            _fullResolutionTerrainTilesBuilt = 0;
            _swampCandidates = 0L;
            _swampAccepted = 0L;
            _mountainCandidates = 0L;
            _mountainAccepted = 0L;
            _plainsCandidates = 0L;
            _plainsAccepted = 0L;
            _mixedCandidates = 0L;
            _groundLockLowered = 0L;
            _groundLockRejectedFloat = 0L;
            _groundLockRejectedDistantUnsupported = 0L;
            _groundLockRejectedProxy = 0L;
            _groundLockRejectedCanopy = 0L;
            _groundLockRejectedTree = 0L;
            _noFloatPlacementsAttempted = 0L;
            _noFloatPlacementsAccepted = 0L;
            _noFloatRejectedBelowWater = 0L;
            _noFloatRejectedVisibleLandRatio = 0L;
            _noFloatRejectedCoastlineEdge = 0L;
            _noFloatRejectedUncertainSupport = 0L;
            _noFloatRejectedFinalFloating = 0L;
            _noFloatCardsSunkIntoGround = 0L;
            _postLockLiftDetectedCount = 0L;
            _noFloatRejectedTreeBiome = 0L;
            _noFloatRejectedCanopy = 0L;
            _noFloatRejectedProxyMass = 0L;
            _noFloatRejectedFillDuplicate = 0L;
            _treeBiomeNoFloatAttempts = 0L;
            _treeBiomeNoFloatValidated = 0L;
            _treeBiomeRejectedNoFloating = 0L;
            _treeBiomeRejectedValidationMissing = 0L;
            _treeBiomeRejectedBelowWater = 0L;
            _treeBiomeRejectedVisibleLandRatio = 0L;
            _treeBiomeRejectedAfterMeshGuard = 0L;
            _addAtlasCardBlockedCount = 0L;
            _postValidationLiftBlockedCount = 0L;
            _rootAnchorAttempts = 0L;
            _rootAnchorAccepted = 0L;
            _rootAnchorRejectedWater = 0L;
            _rootAnchorRejectedUnsupported = 0L;
            _rootAnchorRejectedDryRatio = 0L;
            _rootAnchorRejectedFloatHeight = 0L;
            _rootAnchorRejectedWaterChannel = 0L;
            _closeSwampRejectedWater = 0L;
            _closeSwampRejectedRoot = 0L;
            _closeSwampEmitted = 0L;
            _swampNoFloatAttempts = 0L;
            _swampPassedDensity = 0L;
            _swampRejectedThreshold = 0L;
            _swampRejectedSlope = 0L;
            _swampRejectedWater = 0L;
            _swampRejectedVisibleLandRatio = 0L;
            _swampRejectedCoastline = 0L;
            _swampRejectedSupport = 0L;
            _swampRejectedRootAnchor = 0L;
            _swampRejectedRootDryRatio = 0L;
            _swampRejectedWaterChannel = 0L;
            _swampRejectedFinalFloating = 0L;
            _swampChunksBuilt = 0;
            _swampRenderersCreated = 0;
            _proxyAttempts = 0L;
            _proxyAttemptsBlockedDisabled = 0L;
            _proxyAttemptsBlockedSwamp = 0L;
            _treeSampleRetriesUsed = 0L;
            _lastNoFloatRejectReason = GroundRejectReason.None;
            _rootAnchorMissingValidationBlocked = 0L;
            _swampRootAccepted = 0L;
            _swampRootRejected = 0L;
            _mountainRootAccepted = 0L;
            _mountainRootRejected = 0L;
            _plainsRootAccepted = 0L;
            _plainsRootRejected = 0L;
            _mixedRootAccepted = 0L;
            _mixedRootRejected = 0L;
            _treeCardMeshGuardBlockedRootMissing = 0L;
            _treeCardMeshBottomCorrected = 0L;
            _treeCardPostRootLiftBlocked = 0L;
            // Reset the per-rebuild card-base debug throttle too so a fresh
            // rebuild gets the full first-N samples.
            _debugCardBaseLogsThisRebuild = 0;

            // HANDOFF-FILL diagnostics describe one rebuild and must never
            // persist into another range selection.
            _handoffFillBandCandidatesSeen = 0L;
            _handoffFillBandCandidatesForced = 0L;
            _handoffFillBandCandidatesFilled = 0L;
            _handoffFillBandGapViolations = 0L;
            _handoffFillBandCandidatesSkippedByChance = 0L;
            _handoffFillLargestObservedGap = 0f;
            // NaN means no row has been accepted yet. Any comparison with NaN is false, so the
            // first accepted candidate cannot register as a gap.
            _handoffFillLastRowAcceptedX = float.NaN;
            _handoffFillLastRowZ = float.NaN;

            // The handoff trace is cleared together with the counters so its distances describe
            // only this rebuild.
            ResetHandoffTrace();
        }

        private void ResetHandoffTrace()
        {
            // MaxValue serves as an empty marker, so any observed distance replaces it. The
            // realtime stamp starts a new trace window.
            _traceNearestRawCandidateDistance = float.MaxValue;
            _traceNearestExclusionRejectedDistance = float.MaxValue;
            _traceNearestGroundingRejectedDistance = float.MaxValue;
            _traceNearestBiomeRejectedDistance = float.MaxValue;
            _traceNearestAcceptedCardDistance = float.MaxValue;
            _traceLastResetRealtime = Time.realtimeSinceStartup;
        }

        private void MaybeRollHandoffTraceWindow()
        {
            // A negative stamp or a window older than two seconds starts a fresh trace. The
            // nearest distances therefore cover roughly the last two seconds whenever this method
            // is called regularly.
            if (_traceLastResetRealtime < 0f || Time.realtimeSinceStartup - _traceLastResetRealtime > 2f)
            {
                ResetHandoffTrace();
            }
        }
    }
}
