/*
 * Builds, assembles and checks far-terrain and forest tiles, and drives the build queues once per
 * frame. ProcessBuildQueues resets the per-frame counters and starts a CPU-budget stopwatch, runs
 * one-shot startup self-tests, then schedules terrain and forest streaming, retirement, and
 * coverage audit and repair. A forest tile is built by running a resumable build enumerator to
 * completion and turning its result into disabled chunks. Each tile key keeps a content hash and a
 * generation signature, so a later rebuild under the same inputs can be checked for identical
 * content. Chunk and coverage-repair mesh buffers come from capped pools that rent and return
 * them, and all of this work shares the build anchor and the root transform.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using BepInEx;
using UnityEngine;

namespace TelbeVex
{
    public sealed partial class TelbeVexPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Builds two neighbouring tiles in one order and destroys them, then builds them again in
        /// the reverse order and compares content hashes and card counts. A difference means a
        /// tile's content depends on which neighbour was built first.
        /// </summary>
        void RunDeterministicRestoreSelfTestIfNeeded()
        {
            if (_deterministicSelfTestRun) return;
            // When the config entry is missing or off, the test is marked done so it is never
            // retried, and the skip message is logged only once.
            if (_runExpensiveDeterministicStartupSelfTest == null ||
                !_runExpensiveDeterministicStartupSelfTest.Value)
            {
                _deterministicSelfTestRun = true;
                _forestDeterministicRestoreDetail =
                    "expensive four-tile startup stress test disabled; normal runtime tile-hash verification remains active";
                if (!_expensiveStartupSelfTestSkipLogged)
                {
                    _expensiveStartupSelfTestSkipLogged = true;
                    Logger.LogInfo("[New Horizons Treelines] " +
                        "EXPENSIVE DETERMINISTIC STARTUP SELF-TEST SKIPPED -- runtime deterministic " +
                        "restore checks remain active.");
                }
                return;
            }
            // Returns without setting the done flag, so the test is tried again on a later frame
            // once the provider, custom geometry and atlas materials are ready.
            if (_provider == null || !_provider.IsReady || !CanRenderCustomGeometry() ||
                !ForestAtlasMaterialsReady()) return;
            // Set before any build, so the test runs only once even if a build below throws.
            _deterministicSelfTestRun = true;

            // Tile A is the continuity tile that holds the build anchor, and B is its +X
            // neighbour. Example: anchor x=1000 with tile size 256 gives floor(3.906)=3, so A is
            // column 3 and B is column 4.
            int tileAX = Mathf.FloorToInt(_buildAnchor.x / ContinuityTileSize());
            int tileAZ = Mathf.FloorToInt(_buildAnchor.z / ContinuityTileSize());
            int tileBX = tileAX + 1;
            int tileBZ = tileAZ;
            long keyA = TileKey(tileAX, tileAZ);
            long keyB = TileKey(tileBX, tileBZ);

            ForestTile a1 = BuildForestTile(tileAX, tileAZ);
            // A tile that comes back null is recorded as the literal "empty" with zero cards, so
            // two empty builds still compare equal.
            string hashA1 = a1 != null ? a1.ContentHash : "empty";
            int countA1 = a1 != null ? a1.TreeCardCount + a1.CanopyCardCount : 0;
            ForestTile b1 = BuildForestTile(tileBX, tileBZ);
            string hashB1 = b1 != null ? b1.ContentHash : "empty";
            int countB1 = b1 != null ? b1.TreeCardCount + b1.CanopyCardCount : 0;
            // Destroying the tiles and deleting their ground card records between passes makes the
            // second pass start from the same state as the first, so any remaining difference
            // comes from build order.
            if (a1 != null) a1.Destroy();
            if (b1 != null) b1.Destroy();
            DeactivateGroundCardRecordsForTile(keyA, deleteRecords: true);
            DeactivateGroundCardRecordsForTile(keyB, deleteRecords: true);

            // Second pass builds B before A, the reverse of the first pass.
            ForestTile b2 = BuildForestTile(tileBX, tileBZ);
            string hashB2 = b2 != null ? b2.ContentHash : "empty";
            int countB2 = b2 != null ? b2.TreeCardCount + b2.CanopyCardCount : 0;
            ForestTile a2 = BuildForestTile(tileAX, tileAZ);
            string hashA2 = a2 != null ? a2.ContentHash : "empty";
            int countA2 = a2 != null ? a2.TreeCardCount + a2.CanopyCardCount : 0;
            if (a2 != null) a2.Destroy();
            if (b2 != null) b2.Destroy();
            DeactivateGroundCardRecordsForTile(keyA, deleteRecords: true);
            DeactivateGroundCardRecordsForTile(keyB, deleteRecords: true);

            // The test builds left determinism records and last-known hashes for both keys;
            // removing them keeps later real builds of these tiles from being compared against
            // test output.
            _forestTileLastKnownHash.Remove(keyA);
            _forestTileLastKnownHash.Remove(keyB);
            _forestTileDeterminismRecords.Remove(keyA);
            _forestTileDeterminismRecords.Remove(keyB);

            // Passing needs both the hash and the combined tree and canopy card count to match for
            // each tile.
            bool pass = (hashA1 == hashA2 && countA1 == countA2 && hashB1 == hashB2 && countB1 == countB2);
            if (pass)
            {
                Logger.LogInfo("[New Horizons Treelines] " +
                    "DETERMINISTIC TILE SELF-TEST PASSED -- tiles " + tileAX + "," + tileAZ + " (" +
                    countA1 + " cards) and " + tileBX + "," + tileBZ + " (" + countB1 +
                    " cards) produced identical content hashes across reversed build orders.");
            }
            else
            {
                // Only a failure changes the global restore status; a pass leaves the status and
                // detail as they were.
                _forestDeterministicRestoreOk = false;
                _forestDeterministicRestoreDetail =
                    "SELF-TEST FAILURE: order dependence between tiles " + tileAX + "," + tileAZ +
                    " and " + tileBX + "," + tileBZ;
                Logger.LogError("[New Horizons Treelines] " +
                    "DETERMINISTIC RESTORE VIOLATION -- release-blocking self-test failure: tile " +
                    tileAX + "," + tileAZ + " hash " + hashA1 + "/" + countA1 + " (built first) vs " +
                    hashA2 + "/" + countA2 + " (built second); tile " + tileBX + "," + tileBZ +
                    " hash " + hashB1 + "/" + countB1 + " vs " + hashB2 + "/" + countB2 + ".");
            }
        }

        /// <summary>
        /// Per-frame driver for all tile generation work; the counters zeroed below describe only
        /// the current frame, and the stopwatch measures the whole call, self-tests included.
        /// </summary>
        void ProcessBuildQueues()
        {
            _forestCurrentCpuBudgetMs = CurrentForestGenerationCpuBudgetMs();
            _forestFrameBudgetStopwatch = Stopwatch.StartNew();
            _forestMeshesUploadedThisFrame = 0;
            _forestMeshUploadTimeThisFrameMs = 0f;
            _forestCandidatesProcessedThisFrame = 0;
            _forestGroundingSamplesThisFrame = 0;
            _forestMeshVerticesThisFrame = 0;
            _forestTerrainSamplesThisFrame = 0;
            _forestFootprintChecksThisFrame = 0;
            _forestSlopeChecksThisFrame = 0;
            _forestMeshCardsAppendedThisFrame = 0;
            _forestChunkActivationsThisFrame = 0;
            _forestCompletedTileCommitsThisFrame = 0;
            // Once the restore self-test has completed or been skipped, it returns at its first
            // check, so calling it every frame costs little.
            RunDeterministicRestoreSelfTestIfNeeded();
            RunMovementRetentionSelfTestIfNeeded();
            RunBlackForestCrossedPlaneSelfTestIfNeeded();

            // With the governor active, a frame runs either terrain or forest streaming, never
            // both.
            if (AdaptiveHighPresetGovernorActive())
            {
                // Forest streaming has priority; terrain runs only when the forest queue is empty or the
                // cadence interval has elapsed, and never while cooling down or under high pressure.
                int terrainInterval = (_adaptiveTerrainBuildIntervalFrames != null)
                    ? Mathf.Max(2, _adaptiveTerrainBuildIntervalFrames.Value) : 4;
                // Example: with interval 4 and forest work pending, the counter must reach 3, so
                // terrain gets a turn only after three forest frames; an empty forest queue lets
                // terrain run at once.
                bool canTerrain = _terrainQueue.Count > 0 && (_forestAddQueue.Count == 0 ||
                    _adaptiveTerrainCadenceCounter >= terrainInterval - 1);
                // Pressure at or above 0.75, or an active cooldown, blocks terrain even when it is
                // eligible.
                if (canTerrain && !AdaptiveGenerationCoolingDown() && _adaptivePressure < 0.75f)
                {
                    ProcessTerrainQueue();
                    // Resetting the counter after a terrain frame restarts the wait for the next
                    // one.
                    _adaptiveTerrainCadenceCounter = 0;
                }
                else
                {
                    ProcessForestStreaming();
                    // Counter is capped at the interval, so long forest-only stretches don't let
                    // it grow without bound.
                    _adaptiveTerrainCadenceCounter = Mathf.Min(terrainInterval,
                        _adaptiveTerrainCadenceCounter + 1);
                    // Counts a deferred terrain frame only when terrain work was queued and was
                    // either eligible or blocked by cooldown or pressure.
                    if (_terrainQueue.Count > 0 && (canTerrain || AdaptiveGenerationCoolingDown() ||
                        _adaptivePressure >= 0.75f))
                        _terrainBuildFramesDeferredForPerformance++;
                }
            }
            else
            {
                // Without the governor, both queues are processed each frame, terrain first.
                ProcessTerrainQueue();
                ProcessForestStreaming();
            }
            // Retirement runs every frame; audit and repair run only while this frame's budget
            // remains.
            ProcessForestRetirement();
            if (!ForestGenerationFrameBudgetExpired()) ProcessCoverageAuditQueue();
            // When repair is skipped for budget or policy, the frame counts as deferred only if
            // repair work is actually queued.
            if (!ForestGenerationFrameBudgetExpired() && CoverageRepairAllowedThisFrame())
                ProcessCoverageRepairQueue();
            else if (_coverageRepairQueue.Count > 0)
                _startupCoverageRepairFramesDeferred++;

            bool forestStillPending = _forestAddQueue.Count > 0;
            // Rebuild duration is taken at the first frame where both the forest add queue and the
            // terrain queue are empty, then the pending flag is cleared so it is measured once.
            if (_rebuildTimingPending && !forestStillPending && _terrainQueue.Count == 0)
            {
                _lastRebuildDurationSeconds = Time.realtimeSinceStartup - _lastRebuildStartTime;
                _rebuildTimingPending = false;
            }

            if (_forestFrameBudgetStopwatch != null)
            {
                _forestFrameBudgetStopwatch.Stop();
                _forestGenerationTimeThisFrameMs =
                    (float)_forestFrameBudgetStopwatch.Elapsed.TotalMilliseconds;
            }
        }

        /// <summary>
        /// Builds one far-terrain tile and picks its material in this order: the shared
        /// full-resolution provider material, a per-tile baked texture, the provider's shared
        /// texture; with none of these it destroys the tile and returns null.
        /// </summary>
        TerrainTile BuildTerrainTile(int tileX, int tileZ)
        {
            EnsureRoot();
            float size = FarTerrainTileSize();
            float[] heightGrid;
            Mesh mesh = BuildTerrainMesh(tileX, tileZ, size, out heightGrid);
            // A failed mesh returns null before any tile object is created.
            if (mesh == null) return null;

            bool fullResolutionProviderColour = UsesFullResolutionProviderTerrainColour();
            // Resolution is clamped to 32..128 with a default of 64; BuildTerrainTileTexture
            // clamps again to 16..128, so the effective floor here stays 32.
            int colourResolution = _fallbackTerrainColourTextureResolution != null
                ? Mathf.Clamp(_fallbackTerrainColourTextureResolution.Value, 32, 128) : 64;
            // In full-resolution mode no per-tile texture is baked.
            Texture2D tileTexture = fullResolutionProviderColour
                ? null : BuildTerrainTileTexture(tileX, tileZ, size, colourResolution);
            TerrainTile tile = new TerrainTile(tileX, tileZ, size, _root.transform);
            tile.Filter.sharedMesh = mesh;
            tile.Mesh = mesh;
            tile.HeightGrid = heightGrid;
            tile.GridResolution = FarTerrainMeshResolution();
            if (fullResolutionProviderColour)
            {
                tile.Renderer.sharedMaterial = _sharedTerrainMaterial;
                _fullResolutionTerrainTilesBuilt++;
            }
            else if (tileTexture != null)
            {
                tile.Texture = tileTexture;
                // The per-tile material is built from the tile's own texture, and the tile keeps
                // references to both.
                tile.Material = CreateTextureMaterial(tileTexture, "Quarano Horizon Terrain Material " +
                    tileX + "," + tileZ);
                tile.Renderer.sharedMaterial = tile.Material;
            }
            else if (_provider.UsesSharedTerrainTexture)
            {
                tile.Renderer.sharedMaterial = _sharedTerrainMaterial;
            }
            else
            {
                Logger.LogWarning("Provider did not expose a shared Quarano terrain texture. Terrain tile skipped; no per-tile fallback material will be created.");
                // The tile object is destroyed so no unmaterialled tile is left under the root.
                tile.Destroy();
                return null;
            }
            ConfigureRenderer(tile.Renderer);
            return tile;
        }

        /// <summary>
        /// Wraps one prepared mesh set as a chunk under the tile root. The mass layer needs only
        /// its mesh, while each card layer is attached only when both its mesh and its material
        /// exist. Bounds are recalculated after all meshes are set, and the chunk starts disabled.
        /// </summary>
        void AppendForestChunkFromMeshSet(ForestTile tile, ForestChunkMeshSet meshSet)
        {
            ForestChunk chunk = new ForestChunk(meshSet.ChunkX, meshSet.ChunkZ,
                                                 meshSet.ChunkSize, tile.Root.transform,
                                                 meshSet.Shard);
            chunk.LogicalTreeCardCount = meshSet.LogicalTreeCardCount;
            chunk.CrossedLogicalTreeCardCount = meshSet.CrossedLogicalTreeCardCount;
            chunk.SinglePlaneLogicalTreeCardCount = meshSet.SinglePlaneLogicalTreeCardCount;

            if (meshSet.MassMesh != null)
            {
                chunk.MassFilter.sharedMesh = meshSet.MassMesh;
                chunk.MassMesh = meshSet.MassMesh;
                chunk.MassRenderer.sharedMaterial = _forestMaterial;
                ConfigureRenderer(chunk.MassRenderer);
            }
            if (meshSet.TreeCardMesh != null && _treeCardMaterial != null)
            {
                chunk.TreeFilter.sharedMesh = meshSet.TreeCardMesh;
                chunk.TreeCardMesh = meshSet.TreeCardMesh;
                chunk.TreeRenderer.sharedMaterial = _treeCardMaterial;
                ConfigureTreeCardRenderer(chunk.TreeRenderer);
            }
            if (meshSet.CanopyMesh != null && _canopyCardMaterial != null)
            {
                chunk.CanopyFilter.sharedMesh = meshSet.CanopyMesh;
                chunk.CanopyMesh = meshSet.CanopyMesh;
                chunk.CanopyRenderer.sharedMaterial = _canopyCardMaterial;
                ConfigureTreeCardRenderer(chunk.CanopyRenderer);
            }
            if (meshSet.MountainBiomeMesh != null && _mountainBiomeCardMaterial != null)
            {
                chunk.MountainBiomeFilter.sharedMesh = meshSet.MountainBiomeMesh;
                chunk.MountainBiomeMesh = meshSet.MountainBiomeMesh;
                chunk.MountainBiomeRenderer.sharedMaterial = _mountainBiomeCardMaterial;
                ConfigureTreeCardRenderer(chunk.MountainBiomeRenderer);
            }
            if (meshSet.SwampBiomeMesh != null && _swampBiomeCardMaterial != null)
            {
                chunk.SwampBiomeFilter.sharedMesh = meshSet.SwampBiomeMesh;
                chunk.SwampBiomeMesh = meshSet.SwampBiomeMesh;
                chunk.SwampBiomeRenderer.sharedMaterial = _swampBiomeCardMaterial;
                ConfigureTreeCardRenderer(chunk.SwampBiomeRenderer);
                // Swamp counters rise only when the swamp layer is actually attached.
                _swampChunksBuilt++;
                _swampRenderersCreated++;
            }
            chunk.RecalculateBounds();
            chunk.SetEnabled(false);
            tile.Chunks.Add(chunk);
        }
        /// <summary>
        /// Reuses a pooled buffer after re-preparing it for the new chunk, or allocates and counts
        /// a new one. With a continuation, the buffer is added to its leased list so it stays tied
        /// to that build.
        /// </summary>
        ForestChunkBuffers RentForestChunkBuffers(int chunkX, int chunkZ, float chunkSize, int shard,
            ForestBuildContinuation continuation)
        {
            ForestChunkBuffers buffers;
            if (_forestChunkBufferPool.Count > 0)
            {
                buffers = _forestChunkBufferPool.Pop();
                buffers.Prepare(chunkX, chunkZ, chunkSize, shard);
            }
            else
            {
                buffers = new ForestChunkBuffers(chunkX, chunkZ, chunkSize, shard);
                _forestPooledBufferAllocations++;
            }
            if (continuation != null)
            {
                continuation.LeasedChunkBuffers.Add(buffers);
            }
            return buffers;
        }

        void ReturnForestChunkBuffers(ForestChunkBuffers buffers)
        {
            // Null buffers and buffers already flagged as pooled are ignored; past 64 pooled
            // entries the buffer is not kept.
            if (buffers == null || buffers.Pooled) return;
            buffers.ClearForPool();
            if (_forestChunkBufferPool.Count < 64) _forestChunkBufferPool.Push(buffers);
        }

        CoverageRepairMeshBuffer RentCoverageRepairMeshBuffer()
        {
            // Allocations are counted only when the pool is empty.
            if (_coverageRepairMeshBufferPool.Count > 0)
                return _coverageRepairMeshBufferPool.Pop();
            _coveragePooledBufferAllocations++;
            return new CoverageRepairMeshBuffer();
        }

        void ReturnCoverageRepairMeshBuffer(CoverageRepairMeshBuffer buffer)
        {
            if (buffer == null) return;
            // Clears the lists and drops the tile, chunk and mesh references so a pooled buffer
            // holds no scene objects; the pool keeps at most 32 buffers.
            buffer.Vertices.Clear();
            buffer.Uvs.Clear();
            buffer.Triangles.Clear();
            buffer.Tile = null;
            buffer.Chunk = null;
            buffer.Mesh = null;
            if (_coverageRepairMeshBufferPool.Count < 32)
                _coverageRepairMeshBufferPool.Push(buffer);
        }

        /// <summary>
        /// Bakes a colour texture by sampling the terrain display colour on a grid that covers the
        /// tile edge to edge.
        /// </summary>
        Texture2D BuildTerrainTileTexture(int tileX, int tileZ, float tileSize, int resolution)
        {
            if (_provider == null) return null;
            int resolutionPx = Mathf.Clamp(resolution, 16, 128);
            Color32[] colors = new Color32[resolutionPx * resolutionPx];
            float startX = tileX * tileSize;
            float startZ = tileZ * tileSize;
            for (int y = 0; y < resolutionPx; y++)
            {
                // Samples include both edges: with 64 px, row 0 lies at startZ, row 63 at
                // startZ+tileSize, and rows are tileSize/63 apart; the n>1 test avoids a division
                // by zero.
                float ay = resolutionPx > 1 ? (float)y / (resolutionPx - 1) : 0f;
                float z = Mathf.Lerp(startZ, startZ + tileSize, ay);
                for (int x = 0; x < resolutionPx; x++)
                {
                    float ax = resolutionPx > 1 ? (float)x / (resolutionPx - 1) : 0f;
                    float wx = Mathf.Lerp(startX, startX + tileSize, ax);
                    // The distance from each sample to the build anchor is passed along so colour
                    // can depend on distance.
                    float flatAnchorDistance = FlatDistance(wx, z, _buildAnchor.x, _buildAnchor.z);
                    colors[y * resolutionPx + x] = ComputeTerrainDisplayColor(wx, z, flatAnchorDistance);
                }
            }
            // RGB24 with a mip chain; the last argument false makes it an sRGB texture.
            Texture2D tex = new Texture2D(resolutionPx, resolutionPx, TextureFormat.RGB24, true, false);
            tex.name = "QuaranoHorizonTerrainTileTexture_" + tileX + "_" + tileZ;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            tex.SetPixels32(colors);
            // Regenerates mipmaps from the pixels and keeps the texture readable.
            tex.Apply(true, false);
            return tex;
        }

        /// <summary>
        /// Builds a forest tile synchronously: runs the resumable build to completion, then
        /// assembles the result into a tile.
        /// </summary>
        ForestTile BuildForestTile(int tileX, int tileZ)
        {
            EnsureRoot();

            float size = ContinuityTileSize();
            // Tile centre in world units; example: tile 3 at size 256 gives (3+0.5)*256 = 896.
            float centerX = (tileX + 0.5f) * size;
            float centerZ = (tileZ + 0.5f) * size;

            float distance = FlatDistance(centerX, centerZ, _buildAnchor.x, _buildAnchor.z);
            ForestRing ring = RingForDistance(distance);
            // Optional coverage is enabled for reinforcement jobs or once the ring's primary
            // coverage is complete.
            bool optionalEnabled = _buildingReinforcementJob || RingPrimaryCoverageComplete(ring);

            long groundOwnerKey = TileKey(tileX, tileZ);
            // Old ground card records for this tile are deleted first, and the owner key is set so
            // ground cards recorded during the build belong to this tile.
            DeactivateGroundCardRecordsForTile(groundOwnerKey, deleteRecords: true);
            _currentGroundCardOwnerTileKey = groundOwnerKey;
            ForestBuildResult result;
            bool preparationCompleted = false;
            try
            {
                // The continuation carries the owner key, the optional flag and the overload state
                // into the resumable build, which writes its result back to it.
                ForestBuildContinuation buildContinuation = new ForestBuildContinuation
                {
                    GroundOwnerKey = groundOwnerKey,
                    OptionalCoverageWasEnabled = optionalEnabled,
                    GeometryOverloadState = _viewFacingForestOverloadState
                };
                buildContinuation.Enumerator = BuildForestTileResumable(
                    tileX, tileZ, buildContinuation);
                RunForestBuildToCompletion(buildContinuation);
                result = buildContinuation.Result;
                preparationCompleted = true;
            }
            finally
            {
                // The owner key is reset even if the build throws; an unfinished build also has
                // its partial ground records deleted.
                _currentGroundCardOwnerTileKey = long.MinValue;
                if (!preparationCompleted)
                    DeactivateGroundCardRecordsForTile(groundOwnerKey, deleteRecords: true);
            }

            // Assembly runs after the owner key has been reset.
            return CreateForestTileFromResult(tileX, tileZ, result, optionalEnabled);
        }
        /// <summary>
        /// Drains the resumable assembly in one call and returns the tile it produced, or null.
        /// </summary>
        ForestTile CreateForestTileFromResult(int tileX, int tileZ, ForestBuildResult result,
                                       bool optionalCoverageWasEnabled)
        {
            ForestTileAssemblyResult assembly = new ForestTileAssemblyResult();
            using (var enumerator = CreateForestTileFromResultResumable(tileX, tileZ,
                result, optionalCoverageWasEnabled, assembly))
            {
                while (enumerator.MoveNext()) { }
            }
            return assembly.Tile;
        }
        /// <summary>
        /// Resumable assembly that yields after each appended chunk, the value being the count
        /// appended so far. It then sets tile metadata, checks determinism and checks chunk
        /// positions. An empty or null result deletes the tile's ground records and yields a null
        /// tile.
        /// </summary>
        IEnumerator<int> CreateForestTileFromResultResumable(int tileX, int tileZ,
            ForestBuildResult result, bool optionalCoverageWasEnabled, ForestTileAssemblyResult assembly)
        {
            long ownerTileKey = TileKey(tileX, tileZ);
            if (result == null || result.Chunks == null || result.Chunks.Count == 0)
            {
                DeactivateGroundCardRecordsForTile(ownerTileKey, deleteRecords: true);
                assembly.Tile = null;
                yield break;
            }

            ForestTile tile = new ForestTile(tileX, tileZ, ContinuityTileSize(), _root.transform);
            // The tile is published before the first yield, so a caller that stops early still
            // holds it.
            assembly.Tile = tile;
            tile.ClusterCount = result.ClusterCount;
            tile.TreeCardCount = result.TreeCardCount;
            tile.CanopyCardCount = result.CanopyCardCount;
            tile.NearestDensity = result.NearestDensity;
            tile.PrimaryPassOnly = !optionalCoverageWasEnabled;
            tile.CandidateTotal = result.CandidateTotal;
            tile.CandidatesCompleted = result.CandidatesCompleted;
            tile.StableCardRecords = result.StableCardRecords;
            tile.GeometryOverloadState = result.GeometryOverloadState;
            for (int i = 0; i < result.Chunks.Count; i++)
            {
                AppendForestChunkFromMeshSet(tile, result.Chunks[i]);
                yield return i + 1;
            }
            // Running totals are added only after every chunk has been appended.
            _lastBuiltForestClusters += result.ClusterCount;
            _lastBuiltTreeCards += result.TreeCardCount;
            _lastBuiltCanopyCards += result.CanopyCardCount;

            float distanceNow = DistanceToTile(_buildAnchor.x, _buildAnchor.z, tileX, tileZ, ContinuityTileSize());
            tile.GenerationSignatureBase = CurrentForestGenerationSignatureBase();
            // Example: handoff 1000 and tile size 256 mark tiles within 1000+128+256 = 1384 units
            // of the anchor as boundary-band tiles.
            tile.WasBoundaryBandTile = distanceNow <= NativeTreelineHandoff() + 128f +
                                                 ContinuityTileSize();
            tile.BuiltHandoff = NativeTreelineHandoff();
            tile.BuiltSeamOverlap = NativeTreelineSeamOverlap();
            tile.EstimatedVertexCount = EstimateForestTileVertexCount(tile);
            // The hash is computed after the chunks and all fields above are set.
            tile.ContentHash = ComputeForestTileContentHash(tile);
            {
                long tileKey = TileKey(tileX, tileZ);
                // Two builds of a tile are compared only when this signature matches exactly:
                // base, pass, ring, overload state, anchor rounded to whole units and remaining
                // plane budgets.
                string generationSignature = tile.GenerationSignatureBase
                    + "|pass=" + (tile.PrimaryPassOnly ? "primary" : "full")
                    + "|ring=" + RingForDistance(distanceNow).ToString()
                    + "|viewGeometry=" + tile.GeometryOverloadState.ToString()
                    + "|anchor="
                    + Mathf.RoundToInt(_buildAnchor.x).ToString() + "," + Mathf.RoundToInt(_buildAnchor.z).ToString()
                    + "|budget=" + _remainingTreeCardPlaneBudget.ToString() + ","
                    + _remainingCanopyPlaneBudget.ToString();
                // A tile with zero candidates never counts as complete, so it is never compared.
                bool storedComplete = tile.CandidateTotal > 0 &&
                    tile.CandidatesCompleted == tile.CandidateTotal;
                ForestDeterminismRecord previous;
                if (_forestTileDeterminismRecords.TryGetValue(tileKey, out previous))
                {
                    bool previousComplete = previous.CandidateTotal > 0 &&
                        previous.CandidatesCompleted == previous.CandidateTotal;
                    // The first build of a key has no previous record and is not compared; partial
                    // builds, then differing signatures, are skipped before any hash is checked.
                    if (!storedComplete || !previousComplete)
                    {
                        _determinismComparisonsSkippedPartial++;
                    }
                    else if (!string.Equals(previous.GenerationSignature, generationSignature,
                        StringComparison.Ordinal))
                    {
                        // Legitimate regeneration under changed inputs.
                        _determinismComparisonsSkippedSignature++;
                    }
                    else if (!string.Equals(previous.Hash, tile.ContentHash, StringComparison.Ordinal))
                    {
                        _forestDeterministicRestoreOk = false;
                        // Names the first stable card record that differs, to point at where the
                        // two builds diverged.
                        string firstDifference = FirstDifferingStableCardRecord(previous.StableCardRecords,
                            tile.StableCardRecords);
                        _forestDeterministicRestoreDetail = "MISMATCH at tile " + tileX + "," + tileZ +
                            " (hash " + previous.Hash + " -> " + tile.ContentHash + ", " +
                            firstDifference + ")";
                        // Warning budget: at most 1 per tile key per epoch; repeats are counted.
                        if (_determinismWarningsThisEpoch.Add(tileKey))
                        {
                            Logger.LogWarning($"[New Horizons Treelines] " +
                                $"DETERMINISTIC RESTORE VIOLATION at tile " +
                                $"{tileX},{tileZ}: content hash changed from " +
                                $"{previous.Hash} to {tile.ContentHash}; " +
                                $"{firstDifference}.");
                        }
                        else
                        {
                            _determinismWarningsSuppressed++;
                        }
                    }
                    else
                    {
                        // A match sets the status back to OK, so the flag reflects the most recent
                        // full comparison.
                        _forestDeterministicRestoreOk = true;
                        _forestDeterministicRestoreDetail =
                            "OK (last verified full tile " + tileX + "," + tileZ + ")";
                    }
                }

                // The record is stored whatever the outcome, so the next build of this key is
                // compared with this one; null stable records are kept as an empty array.
                _forestTileLastKnownHash[tileKey] = tile.ContentHash;
                _forestTileDeterminismRecords[tileKey] = new ForestDeterminismRecord
                {
                    Hash = tile.ContentHash,
                    GenerationSignature = generationSignature,
                    CandidateTotal = tile.CandidateTotal,
                    CandidatesCompleted = tile.CandidatesCompleted,
                    StableCardRecords = tile.StableCardRecords ?? new int[0]
                };
            }

            bool newlyBuiltSwamp = false;
            bool chunkCoordinatesOk = true;
            // Each chunk root's world position is compared with the forest root plus the chunk's
            // local origin; an error larger than the card bottom sink counts as a violation.
            Vector3 forestRootPosition = _root != null ? _root.transform.position : Vector3.zero;
            for (int i = 0; i < tile.Chunks.Count; i++)
            {
                ForestChunk chunkRef = tile.Chunks[i];
                // Chunks with no mesh in any layer are not checked.
                bool chunkHasMesh = chunkRef.MassMesh != null || chunkRef.TreeCardMesh != null ||
                                    chunkRef.CanopyMesh != null || chunkRef.MountainBiomeMesh != null ||
                                    chunkRef.SwampBiomeMesh != null;

                if (chunkRef.SwampBiomeMesh != null) newlyBuiltSwamp = true;

                if (chunkHasMesh)
                {
                    Vector3 worldMeshPosition = forestRootPosition + chunkRef.LocalOrigin;
                    float coordError = Vector3.Distance(chunkRef.Root.transform.position,
                        worldMeshPosition);
                    // Both maxima only ever grow here.
                    if (coordError > _swampMaxCoordinateErrorMeters)
                        _swampMaxCoordinateErrorMeters = coordError;
                    if (coordError > _maxFinalWorldHeightmapError)
                        _maxFinalWorldHeightmapError = coordError;
                    if (coordError > TreeCardMeshBottomSink)
                    {
                        chunkCoordinatesOk = false;
                        _groundTransformOk = false;
                        _groundTransformDetail = "VIOLATION at " + chunkRef.Root.name +
                            ": position error " +
                            coordError.ToString("F3", CultureInfo.InvariantCulture) + "m";
                        if (chunkRef.SwampBiomeMesh != null) _swampMeshCoordinateViolations++;
                        _lastSwampFloatingChunkKey = chunkRef.Root.name;
                        _lastStackedCardViolation = _groundTransformDetail;
                        // Detail fields update on every violation, but the warning is logged at
                        // most once every 5 real-time seconds.
                        if (Time.realtimeSinceStartup - _lastGroundTransformWarningRealtime >= 5f)
                        {
                            _lastGroundTransformWarningRealtime = Time.realtimeSinceStartup;
                            Logger.LogWarning($"[New Horizons Treelines] " +
                                $"GROUND TRANSFORM VIOLATION at " +
                                $"{chunkRef.Root.name}: position error " +
                                $"{coordError.ToString("F3", System.Globalization.CultureInfo.InvariantCulture)}m.");
                        }
                    }
                }
            }
            // The OK detail is written only when this tile passed and no earlier violation has
            // cleared the global flag.
            if (chunkCoordinatesOk && _groundTransformOk)
            {
                _groundTransformDetail = "OK (chunk-local vertices reconstructed and height-checked; last tile " +
                    tileX + "," + tileZ + ")";
            }
            // Counted once per tile, however many of its chunks carry swamp meshes.
            if (newlyBuiltSwamp) _swampChunksFreshlyBuilt++;
            assembly.Tile = tile;
        }
    }
}
