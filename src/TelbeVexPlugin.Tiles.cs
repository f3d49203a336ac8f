/*
 * Holds the per-tile objects for far terrain and the continuity forest, and the helpers that build
 * and summarise them. A terrain tile is one mesh object at the tile's minimum corner, built by
 * BuildTerrainMesh from provider ground heights, and it keeps the height grid that mesh came from.
 * A forest tile owns a list of chunks, each with five mesh lanes, and enabling or destroying a
 * tile is passed on to each of its chunks. While a tile is built, ForestChunkBuffers gather
 * vertex, UV and triangle lists per chunk and shard, and ForestChunkBuildContext keeps them in a
 * dictionary. The content hash and the stable-card comparison let two builds of the same tile be
 * compared.
 */
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using UnityEngine;

namespace TelbeVex
{
    public sealed partial class TelbeVexPlugin : BaseUnityPlugin
    {
        private const int ForestRingCount = 5;

        /// <summary>
        /// One far terrain tile: a mesh object placed at the tile's minimum corner under the root,
        /// with the height grid it was built from so the rendered ground can be sampled again.
        /// </summary>
        private sealed class TerrainTile
        {
            /// <summary>
            /// Grid index of the tile; its minimum corner lies at the parent position plus (TileX *
            /// Size, 0, TileZ * Size).
            /// </summary>
            public readonly int TileX;
            public readonly int TileZ;
            public readonly float Size;
            /// <summary>
            /// Captured once in the constructor at the parent's height, so it does not follow a
            /// later move of the parent.
            /// </summary>
            public readonly Vector3 Center;
            public readonly GameObject Root;
            public readonly MeshFilter Filter;
            public readonly MeshRenderer Renderer;
            public Mesh Mesh;
            /// <summary>
            /// Only a material made for this tile goes here, because Destroy destroys whatever this
            /// field holds.
            /// </summary>
            public Material Material;
            public Texture2D Texture;
            /// <summary>
            /// Row-major heights from BuildTerrainMesh, with vertices that had no valid sample
            /// already lowered to the tile's lowest valid height.
            /// </summary>
            public float[] HeightGrid;
            public int GridResolution;

            public TerrainTile(int tileX, int tileZ, float size, Transform parent)
            {
                TileX = tileX;
                TileZ = tileZ;
                Size = size;
                // The name carries both indices, so each tile's object can be told apart in the
                // hierarchy.
                Root = CreateMeshObject("TelbeVexTerrainTile_" + tileX + "_" + tileZ, parent, out Filter, out Renderer);
                // World placement from the grid index, e.g. tileX 2 and size 256 put the corner
                // 512 units along X from the parent.
                Root.transform.position = parent.position + new Vector3(tileX * size, 0f, tileZ * size);
                Center = parent.position + new Vector3((tileX + 0.5f) * size, 0f, (tileZ + 0.5f) * size);
            }

            /// <summary>
            /// Destroys the mesh and the per-tile material and texture; a shared material is never
            /// stored in Material, so it survives.
            /// </summary>
            public void Destroy()
            {
                // Each Unity object is destroyed only when present, and the fields are nulled
                // afterwards so a second Destroy call finds nothing left to free.
                if (Mesh != null) UnityEngine.Object.Destroy(Mesh);
                if (Material != null) UnityEngine.Object.Destroy(Material);
                if (Texture != null) UnityEngine.Object.Destroy(Texture);
                if (Root != null) UnityEngine.Object.Destroy(Root);
                Mesh = null;
                Material = null;
                Texture = null;
                // Dropping the height grid stops later height sampling from reading ground that is
                // no longer drawn.
                HeightGrid = null;
            }
        }

        /// <summary>
        /// One continuity forest tile. Its root sits at the forest root's origin, so chunk roots
        /// placed at their LocalOrigin land on the world positions their vertices were made
        /// relative to.
        /// </summary>
        private sealed class ForestTile
        {
            public readonly int TileX;
            public readonly int TileZ;
            public readonly float Size;
            public readonly Vector3 Center;
            public readonly GameObject Root;
            /// <summary>
            /// Filled by the build and emptied by Destroy; visibility and destruction loop over
            /// this list.
            /// </summary>
            public readonly List<ForestChunk> Chunks = new List<ForestChunk>();
            public int ClusterCount;
            public int TreeCardCount;
            public int CanopyCardCount;
            public float NearestDensity;
            public bool PrimaryPassOnly;
            public bool IsCoverageRepair;
            public int CandidateTotal;
            public int CandidatesCompleted;
            public int[] StableCardRecords;
            public ViewFacingForestOverloadState GeometryOverloadState;
            public string GenerationSignatureBase;
            public string ContentHash;
            public bool WasBoundaryBandTile;
            public float BuiltHandoff;
            public float BuiltSeamOverlap;
            public int EstimatedVertexCount;
            public float LastUsedRealtime;

            public ForestTile(int tileX, int tileZ, float size, Transform parent)
            {
                TileX = tileX;
                TileZ = tileZ;
                Size = size;
                // The tile root is a plain object with no renderer, and the chunk roots hang
                // beneath it.
                Root = new GameObject("TelbeVexForestTile_" + tileX + "_" + tileZ);
                // Passing false keeps the local position at zero, which puts the root on the
                // forest root's origin.
                Root.transform.SetParent(parent, false);
                // Computed the same way as TerrainTile.Center, so equal indices and size give the
                // same centre for both kinds of tile.
                Center = parent.position + new Vector3((tileX + 0.5f) * size, 0f, (tileZ + 0.5f) * size);
            }

            public void SetEnabled(bool enabled)
            {
                // Each chunk decides per lane whether it can draw, so this only passes the flag
                // on.
                for (int i = 0; i < Chunks.Count; i++)
                {
                    Chunks[i].SetEnabled(enabled);
                }
            }

            /// <summary>
            /// A tile taken back from the cache starts hidden; visibility turns its chunks on again.
            /// </summary>
            public void ResetForReuse()
            {
                // Enabled is set to false on every chunk as well, so the chunks stay hidden until
                // SetEnabled(true) is called.
                SetEnabled(false);
            }

            public void Destroy()
            {
                // Chunks free their own meshes first, since destroying the tile root alone would
                // not destroy mesh assets.
                for (int i = 0; i < Chunks.Count; i++)
                {
                    Chunks[i].Destroy();
                }
                // Clearing the list keeps the tile from holding chunks that have already been
                // destroyed.
                Chunks.Clear();
                if (Root != null) UnityEngine.Object.Destroy(Root);
            }
        }

        /// <summary>
        /// One renderer chunk with its five lanes. Vertices are relative to LocalOrigin, the
        /// chunk's minimum corner in forest-root space.
        /// </summary>
        private sealed class ForestChunk
        {
            public readonly int ChunkX;
            public readonly int ChunkZ;
            public readonly float Size;
            public readonly int Shard;
            public readonly GameObject Root;
            public readonly Vector3 LocalOrigin;
            public readonly Vector3 CreatedWorldPosition;
            public readonly Vector3 Center;
            public readonly MeshFilter MassFilter;
            public readonly MeshRenderer MassRenderer;
            public readonly MeshFilter TreeFilter;
            public readonly MeshRenderer TreeRenderer;
            public readonly MeshFilter CanopyFilter;
            public readonly MeshRenderer CanopyRenderer;
            public readonly MeshFilter MountainBiomeFilter;
            public readonly MeshRenderer MountainBiomeRenderer;
            public readonly MeshFilter SwampBiomeFilter;
            public readonly MeshRenderer SwampBiomeRenderer;
            public Mesh MassMesh;
            public Mesh TreeCardMesh;
            public Mesh CanopyMesh;
            public Mesh MountainBiomeMesh;
            public Mesh SwampBiomeMesh;
            public Bounds WorldBounds;
            public bool Enabled;
            public int LogicalTreeCardCount;
            public int CrossedLogicalTreeCardCount;
            public int SinglePlaneLogicalTreeCardCount;
            public int DetailedRendererCount;
            public int DetailedVertexCount;
            public int DetailedTriangleCount;

            /// <summary>
            /// Builds the chunk root and one child mesh object per lane; the lanes start with no
            /// mesh, so nothing draws until meshes are assigned.
            /// </summary>
            public ForestChunk(int chunkX, int chunkZ, float chunkSize, Transform parent, int shard)
            {
                ChunkX = chunkX;
                ChunkZ = chunkZ;
                Size = chunkSize;
                Shard = shard;
                // Size and shard are part of the name, so chunks of different sizes or shards at
                // the same indices still get distinct names.
                Root = new GameObject("TelbeVexForestChunk_" + Mathf.RoundToInt(chunkSize) + "_" + chunkX + "_" + chunkZ + "_s" + shard);
                Root.transform.SetParent(parent, false);
                // Minimum corner in forest-root space, e.g. chunkX -1 with chunkSize 64 gives x =
                // -64.
                LocalOrigin = new Vector3(chunkX * chunkSize, 0f, chunkZ * chunkSize);
                // The world position is set explicitly after parenting, so the root lands at the
                // parent's position plus LocalOrigin.
                Root.transform.position = parent.position + LocalOrigin;
                // A snapshot that is never updated; RecalculateBounds uses the root's current
                // position instead.
                CreatedWorldPosition = Root.transform.position;
                Center = CreatedWorldPosition + new Vector3(chunkSize * 0.5f, 0f, chunkSize * 0.5f);
                CreateMeshObject("Mass", Root.transform, out MassFilter, out MassRenderer);
                CreateMeshObject("TreeCards", Root.transform, out TreeFilter, out TreeRenderer);
                CreateMeshObject("Canopy", Root.transform, out CanopyFilter, out CanopyRenderer);
                CreateMeshObject("MountainBiomeCards", Root.transform, out MountainBiomeFilter, out MountainBiomeRenderer);
                CreateMeshObject("SwampBiomeCards", Root.transform, out SwampBiomeFilter, out SwampBiomeRenderer);
                // The initial bounds are the flat footprint with zero height, and they stand until
                // RecalculateBounds runs.
                WorldBounds = new Bounds(Center, new Vector3(chunkSize, 0f, chunkSize));
            }

            /// <summary>
            /// A lane draws only while the chunk is enabled and the lane holds a mesh.
            /// </summary>
            public void SetEnabled(bool enabled)
            {
                // Enabled records the request even when no lane has a mesh to show.
                Enabled = enabled;
                MassRenderer.enabled = enabled && MassMesh != null;
                TreeRenderer.enabled = enabled && TreeCardMesh != null;
                CanopyRenderer.enabled = enabled && CanopyMesh != null;
                MountainBiomeRenderer.enabled = enabled && MountainBiomeMesh != null;
                SwampBiomeRenderer.enabled = enabled && SwampBiomeMesh != null;
            }

            /// <summary>
            /// World bounds are the union of the lane meshes; the four atlas lanes are the detailed
            /// renderers whose vertices and triangles are counted. A chunk without meshes keeps its
            /// flat footprint.
            /// </summary>
            public void RecalculateBounds()
            {
                // Starting at the extremes means the first lane replaces both corners; if no lane
                // has a mesh, min.x stays above max.x and the footprint branch is taken.
                Vector3 min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
                Vector3 max = new Vector3(float.MinValue, float.MinValue, float.MinValue);
                // The counters are reset so that repeated calls do not add up.
                DetailedRendererCount = 0;
                DetailedVertexCount = 0;
                DetailedTriangleCount = 0;
                AddLane(MassMesh, false, ref min, ref max);
                AddLane(TreeCardMesh, true, ref min, ref max);
                AddLane(CanopyMesh, true, ref min, ref max);
                AddLane(MountainBiomeMesh, true, ref min, ref max);
                AddLane(SwampBiomeMesh, true, ref min, ref max);
                // Lane mesh bounds are offset by the root's position, e.g. mesh min (0,2,0) and
                // max (64,20,64) at origin (128,0,-64) give centre (160,11,-32) and size
                // (64,18,64).
                Vector3 origin = Root.transform.position;
                WorldBounds = min.x <= max.x
                    ? new Bounds(origin + (min + max) * 0.5f, max - min)
                    : new Bounds(origin + new Vector3(Size * 0.5f, 0f, Size * 0.5f), new Vector3(Size, 0f, Size));
            }

            private void AddLane(Mesh mesh, bool detailed, ref Vector3 min, ref Vector3 max)
            {
                // A lane without a mesh adds neither bounds nor counts.
                if (mesh == null) return;
                Bounds bounds = mesh.bounds;
                min = new Vector3(Mathf.Min(min.x, bounds.min.x), Mathf.Min(min.y, bounds.min.y), Mathf.Min(min.z, bounds.min.z));
                max = new Vector3(Mathf.Max(max.x, bounds.max.x), Mathf.Max(max.y, bounds.max.y), Mathf.Max(max.z, bounds.max.z));
                // The mass lane widens the bounds but is left out of the detailed counters.
                if (!detailed) return;
                DetailedRendererCount++;
                DetailedVertexCount += mesh.vertexCount;
                // Only submesh 0 is counted, e.g. 600 indices give 200 triangles.
                DetailedTriangleCount += (int)(mesh.GetIndexCount(0) / 3);
            }

            public void Destroy()
            {
                // Each lane mesh is destroyed while its field is left set, so Enabled is the only
                // flag that changes here.
                if (MassMesh != null) UnityEngine.Object.Destroy(MassMesh);
                if (TreeCardMesh != null) UnityEngine.Object.Destroy(TreeCardMesh);
                if (CanopyMesh != null) UnityEngine.Object.Destroy(CanopyMesh);
                if (MountainBiomeMesh != null) UnityEngine.Object.Destroy(MountainBiomeMesh);
                if (SwampBiomeMesh != null) UnityEngine.Object.Destroy(SwampBiomeMesh);
                if (Root != null) UnityEngine.Object.Destroy(Root);
                Enabled = false;
            }
        }

        /// <summary>
        /// Pooled geometry lists of one renderer chunk while a tile is built. The plane counters
        /// are kept per atlas lane; the detailed counters cover the four atlas lanes and decide
        /// when RentOrCreateForestChunkBuffers opens the next shard.
        /// </summary>
        private sealed class ForestChunkBuffers
        {
            public int ChunkX;
            public int ChunkZ;
            public float ChunkSize;
            public int Shard;
            /// <summary>
            /// Prepare sets this to false and ClearForPool sets it to true, marking whether the
            /// buffers sit in the pool.
            /// </summary>
            public bool Pooled;
            public readonly List<Vector3> MassVertices = new List<Vector3>();
            public readonly List<int> MassTriangles = new List<int>();
            public readonly List<Vector3> TreeVertices = new List<Vector3>();
            public readonly List<Vector2> TreeUvs = new List<Vector2>();
            public readonly List<int> TreeTriangles = new List<int>();
            public readonly List<Vector3> CanopyVertices = new List<Vector3>();
            public readonly List<Vector2> CanopyUvs = new List<Vector2>();
            public readonly List<int> CanopyTriangles = new List<int>();
            public readonly List<Vector3> MountainVertices = new List<Vector3>();
            public readonly List<Vector2> MountainUvs = new List<Vector2>();
            public readonly List<int> MountainTriangles = new List<int>();
            public readonly List<Vector3> SwampVertices = new List<Vector3>();
            public readonly List<Vector2> SwampUvs = new List<Vector2>();
            public readonly List<int> SwampTriangles = new List<int>();
            public int TreeBucketTreePlanes;
            public int CanopyBucketCanopyPlanes;
            public int MountainTreePlanes;
            public int MountainCanopyPlanes;
            public int SwampTreePlanes;
            public int SwampCanopyPlanes;
            public int DetailedLogicalCards;
            public int DetailedCrossedLogicalCards;
            public int DetailedSinglePlaneLogicalCards;
            public int DetailedVertexCount;
            public int DetailedTriangleCount;

            public ForestChunkBuffers(int chunkX, int chunkZ, float chunkSize, int shard)
            {
                // New and recycled buffers go through the same Prepare, so both start with
                // identical identity fields.
                Prepare(chunkX, chunkZ, chunkSize, shard);
            }

            /// <summary>
            /// Sets only identity and Pooled; lists and counters keep their contents, so recycled
            /// buffers must have passed through ClearForPool first.
            /// </summary>
            public void Prepare(int chunkX, int chunkZ, float chunkSize, int shard)
            {
                ChunkX = chunkX;
                ChunkZ = chunkZ;
                ChunkSize = chunkSize;
                Shard = shard;
                Pooled = false;
            }

            public void ClearForPool()
            {
                // Clear empties the lists without shrinking them, so pooled buffers keep their
                // capacity for the next chunk.
                MassVertices.Clear();
                MassTriangles.Clear();
                TreeVertices.Clear();
                TreeUvs.Clear();
                TreeTriangles.Clear();
                CanopyVertices.Clear();
                CanopyUvs.Clear();
                CanopyTriangles.Clear();
                MountainVertices.Clear();
                MountainUvs.Clear();
                MountainTriangles.Clear();
                SwampVertices.Clear();
                SwampUvs.Clear();
                SwampTriangles.Clear();
                TreeBucketTreePlanes = 0;
                CanopyBucketCanopyPlanes = 0;
                MountainTreePlanes = 0;
                MountainCanopyPlanes = 0;
                SwampTreePlanes = 0;
                SwampCanopyPlanes = 0;
                DetailedLogicalCards = 0;
                DetailedCrossedLogicalCards = 0;
                DetailedSinglePlaneLogicalCards = 0;
                DetailedVertexCount = 0;
                DetailedTriangleCount = 0;
                Pooled = true;
            }

            /// <summary>
            /// Adds the planes just written to the lane that owns the vertex list GetCardBucket
            /// picked, then recounts the atlas geometry from the lists themselves.
            /// </summary>
            public void RecordAtlasPlanes(List<Vector3> vertices, int cardsAdded, bool canopy)
            {
                // A negative count is treated as zero, so the counters never go down.
                int planes = Mathf.Max(0, cardsAdded);
                // The lane is chosen by list identity, not by contents, so only the exact
                // MountainVertices or SwampVertices instance counts here.
                if (ReferenceEquals(vertices, MountainVertices))
                {
                    if (canopy) MountainCanopyPlanes += planes; else MountainTreePlanes += planes;
                }
                else if (ReferenceEquals(vertices, SwampVertices))
                {
                    if (canopy) SwampCanopyPlanes += planes; else SwampTreePlanes += planes;
                }
                else if (canopy)
                {
                    CanopyBucketCanopyPlanes += planes;
                }
                else
                {
                    TreeBucketTreePlanes += planes;
                }
                // The totals are rebuilt from the four atlas lists instead of being added to, e.g.
                // 40 + 16 + 0 + 8 vertices give 64; mass geometry is excluded.
                DetailedVertexCount = TreeVertices.Count + CanopyVertices.Count + MountainVertices.Count + SwampVertices.Count;
                // Index count divided by three, e.g. 96 indices across the atlas lists give 32
                // triangles.
                DetailedTriangleCount = (TreeTriangles.Count + CanopyTriangles.Count + MountainTriangles.Count + SwampTriangles.Count) / 3;
            }

            public void RecordLogicalTreeCard(bool singlePlane)
            {
                // Each logical card adds one to the total and to exactly one of the two kinds, so
                // the kinds always sum to the total.
                DetailedLogicalCards++;
                if (singlePlane) DetailedSinglePlaneLogicalCards++; else DetailedCrossedLogicalCards++;
            }
        }

        /// <summary>
        /// The chunk-buffer state of one tile build. It lives on the build's continuation, because
        /// the resumable builder cannot hold a ref across its yields.
        /// </summary>
        private struct ForestChunkBuildContext
        {
            /// <summary>
            /// Buffers keyed by a tuple of four integers, one entry per key.
            /// </summary>
            public Dictionary<(int, int, int, int), ForestChunkBuffers> chunkBuffers;
            public float boundaryChunkSize;
            public float boundaryBandOuter;
            public ForestBuildContinuation continuation;
        }

        /// <summary>
        /// A single vertex, UV and triangle list set, together with the tile, chunk and mesh it
        /// writes to.
        /// </summary>
        private sealed class CoverageRepairMeshBuffer
        {
            public readonly List<Vector3> Vertices = new List<Vector3>();
            public readonly List<Vector2> Uvs = new List<Vector2>();
            public readonly List<int> Triangles = new List<int>();
            public ForestTile Tile;
            public ForestChunk Chunk;
            public Mesh Mesh;
        }

        /// <summary>
        /// Builds a (resolution + 1)² vertex grid over the tile from the provider's ground height,
        /// which already carries the Vertical Offset. The grid is row-major by Z and every cell is split
        /// along its h10-h01 diagonal, the layout TrySampleFarTerrainMeshHeight reads back. UVs
        /// follow the provider map when the shared full-resolution material will be used, and
        /// otherwise hit the texel centres of BuildTerrainTileTexture. Returns null when no
        /// vertex has a valid sample.
        /// </summary>
        private Mesh BuildTerrainMesh(int tileX, int tileZ, float size, out float[] heightGrid)
        {
            heightGrid = null;
            // Without a ready provider both the mesh and heightGrid come back null.
            if (_provider == null || !_provider.IsReady) return null;
            // At least one cell per side, so the division below is safe; e.g. size 512 at
            // resolution 32 gives stride 33, cells of 16 units and 1089 samples.
            int resolution = Mathf.Max(1, FarTerrainMeshResolution());
            int stride = resolution + 1;
            float cell = size / resolution;
            float minX = tileX * size;
            float minZ = tileZ * size;
            float[] grid = new float[stride * stride];
            bool[] valid = new bool[grid.Length];
            // A sentinel that stays unchanged when no sample is valid, which is tested right after
            // the loop.
            float lowest = float.MaxValue;
            for (int gz = 0; gz < stride; gz++)
            {
                for (int gx = 0; gx < stride; gx++)
                {
                    WorldSurfaceSample sample;
                    int index = gz * stride + gx;
                    // A failed or invalid sample leaves the vertex marked invalid with height 0;
                    // it is filled in during the second pass.
                    if (!_provider.TrySample(minX + gx * cell, minZ + gz * cell, out sample) || !sample.Valid) continue;
                    grid[index] = sample.GroundY;
                    valid[index] = true;
                    lowest = Mathf.Min(lowest, grid[index]);
                }
            }
            if (lowest == float.MaxValue) return null;

            bool providerUv = UsesFullResolutionProviderTerrainColour();
            // The texture side length is clamped to 32–128 texels, with 64 used when the setting
            // is absent.
            int texels = _fallbackTerrainColourTextureResolution != null
                ? Mathf.Clamp(_fallbackTerrainColourTextureResolution.Value, 32, 128) : 64;
            List<Vector3> vertices = new List<Vector3>(grid.Length);
            List<Vector2> uvs = new List<Vector2>(grid.Length);
            for (int gz = 0; gz < stride; gz++)
            {
                for (int gx = 0; gx < stride; gx++)
                {
                    int index = gz * stride + gx;
                    // A vertex without a valid sample takes the tile's lowest valid height, so
                    // the world edge never rises into a wall.
                    if (!valid[index]) grid[index] = lowest;
                    // Positions are relative to the tile's minimum corner, where TerrainTile
                    // places its root.
                    vertices.Add(new Vector3(gx * cell, grid[index], gz * cell));
                    // With 32 cells and 64 texels, gx 0 maps to 0.5/64 and gx 32 to 63.5/64, the
                    // centres of the first and last texels.
                    uvs.Add(providerUv
                        ? _provider.GetTerrainUv(minX + gx * cell, minZ + gz * cell)
                        : new Vector2((0.5f + (float)gx / resolution * (texels - 1)) / texels,
                                      (0.5f + (float)gz / resolution * (texels - 1)) / texels));
                }
            }
            // Two triangles per cell, six indices each, e.g. 32 × 32 cells need 6144 indices.
            List<int> triangles = new List<int>(resolution * resolution * 6);
            for (int gz = 0; gz < resolution; gz++)
            {
                for (int gx = 0; gx < resolution; gx++)
                {
                    int v00 = gz * stride + gx;
                    int v10 = v00 + 1;
                    int v01 = v00 + stride;
                    int v11 = v01 + 1;
                    // Both triangles share the v10–v01 edge and run clockwise when seen from
                    // above, the front-face winding in Unity, so the surface faces up.
                    triangles.Add(v00); triangles.Add(v01); triangles.Add(v10);
                    triangles.Add(v10); triangles.Add(v01); triangles.Add(v11);
                }
            }
            Mesh mesh = CreateMesh("TelbeVexTerrain_" + tileX + "_" + tileZ, vertices, uvs, triangles);
            // The grid is handed out only with a built mesh, so heightGrid and the mesh stay in
            // step.
            if (mesh != null) heightGrid = grid;
            return mesh;
        }

        /// <summary>
        /// Sums all five lanes including mass, unlike the chunk's detailed counters, which skip the
        /// mass lane.
        /// </summary>
        private int EstimateForestTileVertexCount(ForestTile tile)
        {
            int vertices = 0;
            for (int i = 0; i < tile.Chunks.Count; i++)
            {
                ForestChunk chunk = tile.Chunks[i];
                if (chunk.MassMesh != null) vertices += chunk.MassMesh.vertexCount;
                if (chunk.TreeCardMesh != null) vertices += chunk.TreeCardMesh.vertexCount;
                if (chunk.CanopyMesh != null) vertices += chunk.CanopyMesh.vertexCount;
                if (chunk.MountainBiomeMesh != null) vertices += chunk.MountainBiomeMesh.vertexCount;
                if (chunk.SwampBiomeMesh != null) vertices += chunk.SwampBiomeMesh.vertexCount;
            }
            return vertices;
        }

        /// <summary>
        /// HashCombine over the tile's counts, its stable card records and the layout and vertex
        /// counts of its chunks. Equal inputs give the same hex string in any process.
        /// </summary>
        private string ComputeForestTileContentHash(ForestTile tile)
        {
            int[] records = tile.StableCardRecords;
            int hash = HashCombine(tile.ClusterCount, tile.TreeCardCount, tile.CanopyCardCount);
            // Record and chunk counts are folded in first, so a longer or shorter list changes the
            // hash input even when its prefix matches.
            hash = HashCombine(hash, records != null ? records.Length : 0, tile.Chunks.Count);
            for (int i = 0; records != null && i < records.Length; i++)
            {
                // The index is combined with each record, so two records swapping places also
                // change the input.
                hash = HashCombine(hash, records[i], i);
            }
            for (int i = 0; i < tile.Chunks.Count; i++)
            {
                ForestChunk chunk = tile.Chunks[i];
                hash = HashCombine(hash, chunk.ChunkX, chunk.ChunkZ);
                hash = HashCombine(hash, Mathf.RoundToInt(chunk.Size), chunk.Shard);
                // A missing mesh enters as -1, which keeps it distinct from a mesh with zero
                // vertices.
                hash = HashCombine(hash, chunk.MassMesh != null ? chunk.MassMesh.vertexCount : -1, chunk.TreeCardMesh != null ? chunk.TreeCardMesh.vertexCount : -1);
                hash = HashCombine(hash, chunk.CanopyMesh != null ? chunk.CanopyMesh.vertexCount : -1, chunk.MountainBiomeMesh != null ? chunk.MountainBiomeMesh.vertexCount : -1);
                // The swamp lane is paired with 0 so it fits the same three-argument HashCombine
                // call.
                hash = HashCombine(hash, chunk.SwampBiomeMesh != null ? chunk.SwampBiomeMesh.vertexCount : -1, 0);
            }
            // Eight lowercase hex digits formatted with the invariant culture, so the text does
            // not depend on locale.
            return hash.ToString("x8", CultureInfo.InvariantCulture);
        }

        private static string FirstDifferingStableCardRecord(int[] previous, int[] current)
        {
            // A null array is treated as empty, so comparing against null works.
            int previousLength = previous != null ? previous.Length : 0;
            int currentLength = current != null ? current.Length : 0;
            int shared = Mathf.Min(previousLength, currentLength);
            // Only the shared prefix is compared, and the first mismatch is reported with both
            // values in hex.
            for (int i = 0; i < shared; i++)
            {
                if (previous[i] != current[i])
                {
                    return "first differing stable card record #" + i + ": " +
                        previous[i].ToString("x8", CultureInfo.InvariantCulture) + " vs " +
                        current[i].ToString("x8", CultureInfo.InvariantCulture);
                }
            }
            // When the prefix matches, the lengths decide the message, e.g. lengths 5 and 3 give
            // "count 5 vs 3 (first 3 identical)".
            return previousLength != currentLength
                ? "stable card record count " + previousLength + " vs " + currentLength + " (first " + shared + " identical)"
                : "stable card records identical (" + currentLength + "); difference lies in chunk layout or counts";
        }
    }
}
