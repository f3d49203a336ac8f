/*
 * Exercises the plug-in's private placement and visibility rules by reflection on a host that is
 * already running, instead of waiting for a whole forest build. Each test starts its own host
 * through Started or Configure. It then sets config entries or fields, and calls the rule methods
 * directly: ring boundaries, coverage sectors and request order, base and root heights, post-mesh
 * grounding, terrain height read-back and near-chunk culling. Calls within a test share the
 * plug-in's state, so their order matters. MeshHeight gives an independent triangle height to
 * compare against, and BuiltChunk finds a chunk that has tree cards.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TelbeVex.Example;
using UnityEngine;
using Xunit;

namespace TelbeVex.Tests
{
    /// <summary>
    /// Rules the build tests do not reach, called on a started plug-in: rings, coverage order,
    /// base and root heights, post-mesh grounding, terrain read-back, near culling.
    /// </summary>
    public sealed class ForestRuleTests : PluginTests
    {
        /// <summary>A started plug-in without forest tiles (default Horizon preset).</summary>
        private Host Started(HostWorld world = null, params string[] settings)
        {
            // The caller's settings are appended after the two defaults. With the forest off, no
            // forest tiles are built, so the rule methods run against an otherwise idle plug-in.
            Host host = Configure(NewHost(world), new[] { "Startup Performance Safety/Enable Startup Hitch Guard=false", "Forest/Enabled=false" }.Concat(settings).ToArray());
            // The two frames run before AssertHealthy, so a start-up exception or a disabled
            // plug-in fails the test before any rule is checked.
            host.Start();
            host.RunFrames(2);
            AssertHealthy(host);
            return host;
        }

        [Fact]
        public void Rings_BoundariesRiseAreCappedByTheOuterRangeAndIncludeTheirEnd()
        {
            // The boundaries and rings are read back after each Setup, so every case sees only the
            // entries written just before it.
            TelbeVexPlugin plugin = Started().Plugin;
            void Setup(float handoff, float extension, float worldRadius)
            {
                // Each entry is written through its Value, as a settings UI would, so the plug-in
                // sees the change without a config reload.
                SetEntry(plugin, "_nativeTreelineCalibratedRadius", handoff);
                SetEntry(plugin, "_newHorizonsExtensionDistance", extension);
                SetEntry(plugin, "_proceduralWorldRadius", worldRadius);
            }
            void Check(float[] boundaries, params float[] distanceThenRing)
            {
                // The exact four boundaries are compared: Handoff/Near, Near/Mid, Mid/Far and
                // Far/Horizon.
                Assert.Equal(boundaries, (float[])Call(plugin, "RingBoundaries"));
                for (int i = 0; i < distanceThenRing.Length; i += 2)
                {
                    // The expected values are given as pairs: a distance, then the ring index that
                    // RingForDistance must return for it.
                    Assert.True((int)distanceThenRing[i + 1] == (int)Call(plugin, "RingForDistance", distanceThenRing[i]), "ring at " + distanceThenRing[i]);
                }
                // A sweep from 0 to 12 km in 25 m steps checks that the ring never decreases with
                // distance and never passes 4 (Horizon).
                int previous = 0;
                for (float d = 0f; d <= 12000f; d += 25f)
                {
                    int ring = (int)Call(plugin, "RingForDistance", d);
                    Assert.InRange(ring, previous, 4);
                    previous = ring;
                }
            }

            // H 215 m with the forest out to 10 km: Handoff 0, Near 1, Mid 2, Far 3, Horizon 4.
            Setup(215f, 9785f, 10500f);
            // Each boundary is inclusive: 565 m is still ring 0, while 565.5 m is ring 1.
            Check(new[] { 565f, 1500f, 4000f, 7000f }, 0f, 0, 565f, 0, 565.5f, 1, 1500f, 1, 1500.5f, 2, 4000f, 2, 4000.5f, 3, 7000f, 3, 7000.5f, 4, 9999f, 4);
            // Outer 3000 m: the Far ring is empty.
            Setup(215f, 2785f, 10500f);
            // Here 215 + 2785 = 3000 m caps both of the last two boundaries, so 3000 m stays in
            // Mid (2) and 3000.5 m goes straight to Horizon (4).
            Check(new[] { 565f, 1500f, 3000f, 3000f }, 3000f, 2, 3000.5f, 4);
            // Outer 315 m, inside the handoff band.
            Setup(215f, 100f, 10500f);
            // Here 215 + 100 = 315 m lies below the first boundary of 565 m, so all four
            // boundaries collapse to 315 m.
            Check(new[] { 315f, 315f, 315f, 315f }, 315f, 0, 315.5f, 4);
            // The world's forest range (radius - 500 m) caps the rings.
            Setup(215f, 9785f, 2000f);
            // The extension alone would reach 10 km, but a 2000 m world caps the outer range at
            // 1500 m, so Mid and Far are empty.
            Check(new[] { 565f, 1500f, 1500f, 1500f }, 1500f, 1, 1500.5f, 4);
            // The outer range never falls below the handoff.
            Setup(1200f, 0f, 10500f);
            // With no extension the outer range would be 215 m below the handoff; instead it is
            // held at the 1200 m handoff.
            Check(new[] { 1200f, 1200f, 1200f, 1200f }, 1200f, 0, 1200.5f, 4);
        }

        [Fact]
        public void Coverage_SectorsFollowTheHeadingAndRequestsGoOnePerRingSectorBeforeWater()
        {
            // Land north of z = -700 m, sea south of it.
            HostWorld world = new HostWorld("Coast", 91, 6000f, (x, z) => z < -700f ? 0f : 50f,
                (x, z) => z < -700f ? Heightmap.Biome.Ocean : Heightmap.Biome.BlackForest, (x, z) => z < -700f ? 0f : 0.9f);
            // This world's z = -700 m coastline makes the sea tiles W1 and W2 (tile z -3 and -4)
            // all water, while the other tiles lie on land.
            TelbeVexPlugin plugin = Started(world).Plugin;
            // Sectors are measured around the build anchor, so the anchor is pinned to the origin
            // before the angle checks.
            Set(plugin, "_buildAnchor", Vector3.zero);
            int Sector(float x, float z) => (int)Call(plugin, "ForestCoverageSector", x, z);

            // 16 sectors of 22.5 degrees counter-clockwise from due west; due west closes the last one.
            for (int k = 0; k < 16; k++)
            {
                // The sample sits at the middle angle of sector k: sector 0 spans -180 to -157.5
                // degrees, so its point is at -168.75 degrees (west, slightly south).
                float angle = (-180f + (k + 0.5f) * 22.5f) * Mathf.Deg2Rad;
                Assert.Equal(k, Sector(Mathf.Cos(angle) * 1000f, Mathf.Sin(angle) * 1000f));
            }
            // Exactly due west (180 degrees) falls in sector 15, so the top edge belongs to the
            // last sector.
            Assert.Equal(15, Sector(-1000f, 0f));
            // Half a metre south of due west is just above -180 degrees, so it starts sector 0.
            Assert.Equal(0, Sector(-1000f, -0.5f));
            Set(plugin, "_buildAnchor", new Vector3(5000f, 0f, 0f));
            // Relative to the moved anchor, the point is (1000, 1), just above 0 degrees: sector 8
            // starts at -180 + 8 * 22.5 = 0.
            Assert.Equal(8, Sector(6000f, 1f));
            Set(plugin, "_buildAnchor", Vector3.zero);

            Type requestType = Nested("TileRequest");
            Dictionary<object, string> names = new Dictionary<object, string>();
            IList requests = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(requestType));
            void Add(string name, int x, int z, float distance, bool resident)
            {
                // Each TileRequest is made from tile x and z, the distance, the static TileKey for
                // that tile and false. The label map is keyed by these objects, so the order can
                // be read back.
                object request = Activator.CreateInstance(requestType, x, z, distance, Call(typeof(TelbeVexPlugin), "TileKey", x, z), false);
                Set(request, "IsResident", resident);
                names[request] = name;
                requests.Add(request);
            }
            // A, B, C: Near ring, sector 8 (B already resident); D: Near, sector 10; E: Mid, sector 8;
            // W1, W2: all sea (W2 resident).
            Add("W1", 0, -3, 650f, false);
            Add("C", 3, 0, 800f, false);
            Add("E", 5, 0, 2000f, false);
            Add("A", 1, 0, 600f, false);
            Add("W2", 1, -4, 1000f, true);
            Add("D", 1, 1, 900f, false);
            Add("B", 2, 0, 700f, true);
            // The order is rebuilt on each call from the same unsorted list, with 384 and the
            // given budget.
            string Order(int budget) => string.Join(" ", ((IList)Call(plugin, "OrderForestRequestsCoverageFirst", requests, 384f, budget)).Cast<object>().Select(r => names[r]));

            // B, D and E come first, one for each land ring/sector cell: the resident B is taken
            // for Near sector 8 ahead of the nearer A. A and C then follow by distance. The water
            // tiles come last, with the resident W2 ahead of the nearer W1.
            Assert.Equal("B D E A C W2 W1", Order(100));
            // A budget of 4 keeps only the first four of that same order.
            Assert.Equal("B D E A", Order(4));
            // The key count is state left by the budget-4 call just made.
            Assert.Equal(4, ((HashSet<long>)Host.Member(plugin, "_primaryCoverageKeys")).Count);
            // The land sectors counted per ring are: Handoff 0, Near 2 (sectors 8 and 10), Mid 1
            // (sector 8), Far 0, Horizon 0. The sea tiles add none.
            Assert.Equal(new[] { 0, 2, 1, 0, 0 }, (int[])Host.Member(plugin, "_ringValidLandSectors"));
        }

        [Fact]
        public void Ground_BaseHeightModesUseOnlyTheGivenSamplesAndRootsAreNeverLifted()
        {
            TelbeVexPlugin plugin = Started().Plugin;
            object lowest = EnumValue("CardBaseHeightMode", "LowestSupportedGround");
            object lowerMiddle = EnumValue("CardBaseHeightMode", "LowerMiddleSupportedGround");
            // The median mode is taken by its numeric value, 2.
            object median = Enum.ToObject(Nested("CardBaseHeightMode"), 2);
            float[] grounds = { 5f, 1f, 9f, 4f, 2f, -100f };
            // SupportedBaseHeight reads only the first count entries, so the trailing -100 never
            // takes part.
            float Base(int count, object mode) => (float)Call(typeof(TelbeVexPlugin), "SupportedBaseHeight", grounds, count, mode);

            // Of the first five (sorted 1 2 4 5 9): lowest 1, lower-middle 2, median 4.
            Assert.Equal(1f, Base(5, lowest));
            Assert.Equal(2f, Base(5, lowerMiddle));
            Assert.Equal(4f, Base(5, median));
            // With four samples (sorted 1 4 5 9), the median is the mean of the two middle values:
            // (4 + 5) / 2 = 4.5.
            Assert.Equal(4.5f, Base(4, median));
            Assert.Equal(5f, Base(1, lowest));
            // With no samples, the base height is 0.
            Assert.Equal(0f, Base(0, lowerMiddle));
            // The input array is left in its original order, so the method does not sort the
            // caller's data in place.
            Assert.Equal(new[] { 5f, 1f, 9f, 4f, 2f, -100f }, grounds);

            // Embed 0.1 m (default) and the 0.01 m mesh sink lower the root; neither ever lifts it.
            float Root(bool sink, bool strict) => (float)Call(plugin, "ResolveFinalVisibleRootY", 50f, sink, strict);
            Assert.Equal(50f, Root(false, false));
            // The mesh sink alone lowers 50 m by 0.01 m. Strict alone applies the 0.1 m embed, and
            // the two together give 50 - 0.11 = 49.89 m.
            Assert.Equal(49.99f, Root(true, false), 4);
            Assert.Equal(49.9f, Root(false, true), 4);
            Assert.Equal(49.89f, Root(true, true), 4);
        }

        [Fact]
        public void PostMesh_FloatingOrWetAtlasMeshesAreDroppedAndSlightFloatIsLowered()
        {
            // These offsets put the expected Black Forest root 0.45 m below the 50 m ground, since
            // the biome adds nothing.
            Host host = Started(FlatForest(), "Terrain/Vertical Offset=-0.25", "Final Tree Vertical Adjustment/Tree Card Vertical Adjustment=-0.2",
                "Final Tree Vertical Adjustment/Black Forest Vertical Adjustment=0");
            TelbeVexPlugin plugin = host.Plugin;
            // Chunk 100 m from the player, inside the native envelope: the ground is the world's
            // 50 m - 0.25 offset, and a Black Forest root belongs 0.2 m below that.
            Vector3 origin = new Vector3(100f, 0f, 100f);
            const float Root = Ground - 0.25f - 0.2f;
            // Each root becomes a 2 m by 10 m quad. Vertices 0 and 3 are its base corners at the
            // root, and 1 and 2 are its top corners.
            Mesh Cards(params Vector3[] roots)
            {
                List<Vector3> vertices = new List<Vector3>();
                foreach (Vector3 root in roots)
                {
                    vertices.Add(root + new Vector3(-1f, 0f, 0f));
                    vertices.Add(root + new Vector3(-1f, 10f, 0f));
                    vertices.Add(root + new Vector3(1f, 10f, 0f));
                    vertices.Add(root + new Vector3(1f, 0f, 0f));
                }
                Mesh mesh = new Mesh();
                mesh.vertices = vertices.ToArray();
                return mesh;
            }
            // The vertices are local to origin. The method returns the same mesh when it keeps it,
            // and null when it drops it.
            Mesh Check(Mesh mesh, string bucket = "tree") => (Mesh)Call(plugin, "RejectAtlasMeshIfPostMeshGroundingFails", mesh, origin, bucket);

            Mesh grounded = Cards(new Vector3(0f, Root, 0f), new Vector3(5f, Root, 5f));
            Vector3[] before = grounded.vertices;
            Assert.Same(grounded, Check(grounded));
            // A mesh whose roots already sit on the ground is kept, and its vertices are left
            // unchanged.
            Assert.Equal(before, grounded.vertices);

            Mesh slight = Cards(new Vector3(0f, Root + 0.1f, 0f), new Vector3(5f, Root, 5f));
            Assert.Same(slight, Check(slight));
            Vector3[] lowered = slight.vertices;
            // A 0.1 m float is within tolerance. Only the two base corners drop, to Root - 0.01,
            // which includes the 0.01 m sink.
            Assert.Equal(Root - 0.01f, lowered[0].y, 3);
            Assert.Equal(Root - 0.01f, lowered[3].y, 3);
            // The top corner keeps its original Root + 10.1 m, so the lowering moves base vertices
            // only. The already grounded second card (vertex 4) is not sunk.
            Assert.Equal(Root + 10.1f, lowered[1].y, 3);
            Assert.Equal(Root, lowered[4].y, 4);

            // Beyond the 0.2 m float tolerance, or in the lake (its own ground, but under water): the
            // mesh is destroyed.
            Mesh floating = Cards(new Vector3(0f, Root, 0f), new Vector3(5f, Root + 0.5f, 5f));
            // A second root floating 0.5 m above the ground exceeds the 0.2 m tolerance, so the
            // whole mesh is rejected.
            Assert.Null(Check(floating));
            // Unity's overloaded == reports a destroyed Mesh as null, which is how the test
            // detects that the dropped mesh was destroyed.
            Assert.True(floating == null, "dropped mesh not destroyed");
            Vector3 lake = LakeCentre - origin;
            // The lake root sits on the lake's own adjusted ground (20 - 0.25 - 0.2 m), yet the
            // mesh is still dropped because that ground lies below the 30 m water.
            Assert.Null(Check(Cards(new Vector3(lake.x, 20f - 0.25f - 0.2f, lake.z)), "canopy"));

            host.Log.Clear();
            Call(plugin, "ReportPostMeshGroundingForCompletedTile", 3, 4);
            // The two unresolved roots are the floating card's root and the lake card's root, both
            // dropped above.
            Assert.Single(host.Log, line => line.Text.Contains("POST-MESH GROUNDING VIOLATION: tile 3,4 dropped atlas meshes with 2 unresolved roots"));
            Call(plugin, "ReportPostMeshGroundingForCompletedTile", 3, 4);
            // A second report for the same tile adds no new line, so the violation is logged once
            // and not repeated.
            Assert.Single(host.Log, line => line.Text.Contains("POST-MESH GROUNDING VIOLATION"));
        }

        [Fact]
        public void TerrainReadBack_HeightsFollowTheBuiltTrianglesAndTheGroundSourceFollowsDistance()
        {
            // Two sine waves plus a 0.02 slope keep the surface free of flat patches, so any
            // mismatch in interpolation shows up as a height error.
            HostWorld hills = new HostWorld("Hills", 5, 6000f, (x, z) => 60f + 12f * Mathf.Sin(x / 53f) * Mathf.Cos(z / 71f) + 0.02f * x,
                (x, z) => Heightmap.Biome.Meadows, (x, z) => 0.3f);
            Host host = Configure(Fast(NewHost(hills)), "Forest/Enabled=false", "Terrain/Mesh Resolution=8");
            host.Start();
            // The test waits up to 300 frames for at least three built tiles.
            Assert.True(host.RunUntil(() => TerrainTiles().Count >= 3, 300), "no terrain tiles");
            TelbeVexPlugin plugin = host.Plugin;
            bool Sample(float x, float z, out float height)
            {
                object[] args = { x, z, 0f };
                // Invoke writes the out height back into args[2].
                bool found = (bool)Call(plugin, "TrySampleFarTerrainMeshHeight", args);
                height = (float)args[2];
                return found;
            }

            System.Random random = new System.Random(3);
            foreach (MeshFilter tile in TerrainTiles().Take(3))
            {
                Vector3 corner = tile.transform.position;
                Vector3[] vertices = tile.sharedMesh.vertices;
                int[] triangles = tile.sharedMesh.triangles;
                // The local mesh runs from 0 to its largest x, so size is the tile's edge length.
                float size = vertices.Max(v => v.x);
                for (int n = 0; n < 40; n++)
                {
                    // Samples stay within 1% to 99% of the tile, which keeps them off its outer
                    // edges.
                    float lx = size * (0.01f + 0.98f * (float)random.NextDouble());
                    float lz = size * (0.01f + 0.98f * (float)random.NextDouble());
                    Assert.True(Sample(corner.x + lx, corner.z + lz, out float sampled));
                    // The read-back must match interpolation over the built triangles to three
                    // decimals, not the provider's smooth height.
                    Assert.Equal(MeshHeight(vertices, triangles, lx, lz), sampled, 3);
                }
            }
            // A point far from any tile returns false and leaves the height at 0.
            Assert.False(Sample(100000f, 100000f, out float none));
            Assert.Equal(0f, none);

            // Beyond the envelope the drawn mesh is the ground (where a tile is built), else the provider's.
            string Ground(float x, float z, float distance)
            {
                // The arguments are x, z, distance, the provider's height (123), and two outputs:
                // the height at index 4 and the ground source at index 5.
                object[] args = { x, z, distance, 123f, 0f, null };
                Call(plugin, "TryResolveRenderedGroundY", args);
                return args[5] + " " + args[4];
            }
            Vector3 onTile = TerrainTiles()[0].transform.position + new Vector3(10f, 0f, 10f);
            Sample(onTile.x, onTile.z, out float meshHeight);
            Assert.Equal("FarTerrainMesh " + meshHeight, Ground(onTile.x, onTile.z, 10000f));
            Assert.Equal("ProviderFallback 123", Ground(100000f, 100000f, 10000f));
            // At 10 m the point is inside the envelope, so the native heightmap is used with the
            // provider's height even on a tile.
            Assert.Equal("NativeHeightmap 123", Ground(onTile.x, onTile.z, 10f));
            AssertHealthy(host);
        }

        /// <summary>Height of the mesh triangle (in x/z) that contains the point.</summary>
        private static float MeshHeight(Vector3[] v, int[] triangles, float x, float z)
        {
            // Triangles are scanned in order, and the first that contains (x, z) wins.
            for (int t = 0; t < triangles.Length; t += 3)
            {
                Vector3 a = v[triangles[t]], b = v[triangles[t + 1]], c = v[triangles[t + 2]];
                // Barycentric weights are computed in the x/z plane. det is the doubled signed
                // area of the triangle.
                float det = (b.z - c.z) * (a.x - c.x) + (c.x - b.x) * (a.z - c.z);
                float wa = ((b.z - c.z) * (x - c.x) + (c.x - b.x) * (z - c.z)) / det;
                float wb = ((c.z - a.z) * (x - c.x) + (a.x - c.x) * (z - c.z)) / det;
                float wc = 1f - wa - wb;
                // The -1e-5 slack lets points on a shared edge count as inside, so float rounding
                // cannot leave them outside every triangle.
                if (wa >= -1e-5f && wb >= -1e-5f && wc >= -1e-5f)
                {
                    return wa * a.y + wb * b.y + wc * c.y;
                }
            }
            throw new InvalidOperationException("point outside the tile mesh");
        }

        [Fact]
        public void Visibility_ANearChunkTurnsOffInsideTheStartAndBackOnOnlyPastTheHysteresis()
        {
            Host host = Configure(Fast(NewHost()), "Native Treeline/Near Cull Hysteresis=8");
            host.Start();
            object chunk = null;
            // The test waits up to 4000 frames for a chunk whose card mesh has vertices.
            Assert.True(host.RunUntil(() => (chunk = BuiltChunk(host.Plugin)) != null, 4000), "no forest chunk");
            TelbeVexPlugin plugin = host.Plugin;
            float start = (float)Call(plugin, "ContinuityStart");
            Bounds bounds = (Bounds)Host.Member(chunk, "WorldBounds");
            bool At(float edgeDistance)
            {
                // The player is placed edgeDistance west of the chunk's nearest x face, level with
                // its centre, so the distance to the chunk equals edgeDistance.
                Vector3 player = new Vector3(bounds.min.x - edgeDistance, Ground, bounds.center.z);
                Call(plugin, "UpdateVisibility", host.MainCamera, player);
                return (bool)Host.Member(chunk, "Enabled");
            }

            // The chunk's on/off state carries over between calls, so the order of these checks is
            // the test. With hysteresis 8, start + 4 stays off, and only start + 9 turns the chunk
            // on.
            Assert.False(At(start - 1f));
            Assert.False(At(start + 4f));
            Assert.True(At(start + 9f));
            // Once on, it stays on back down to the start and turns off only just inside it.
            Assert.True(At(start + 4f));
            Assert.True(At(start + 0.5f));
            Assert.False(At(start - 0.5f));
            // Turning a chunk off also disables its tree renderer.
            Assert.False(((MeshRenderer)Host.Member(chunk, "TreeRenderer")).enabled);
            AssertHealthy(host);
        }

        /// <summary>A built chunk with tree cards, or null.</summary>
        private static object BuiltChunk(TelbeVexPlugin plugin)
        {
            foreach (object tile in ((IDictionary)Host.Member(plugin, "_forestTiles")).Values)
            {
                foreach (object chunk in (IEnumerable)Host.Member(tile, "Chunks"))
                {
                    // The chunk's card mesh must be a live Mesh with vertices, and the extra null
                    // check also catches a destroyed Mesh.
                    if (Host.Member(chunk, "TreeCardMesh") is Mesh mesh && mesh != null && mesh.vertexCount > 0)
                    {
                        return chunk;
                    }
                }
            }
            return null;
        }
    }
}
