/*
 * Drives the plugin inside a Host: each test sets configuration sections and keys as strings,
 * mostly before Start, then advances frames with RunUntil until a condition over the scene's
 * terrain tiles or tree-card meshes holds within a frame limit, failing with a message if it does
 * not. It then checks the built geometry against plain numbers: tile corners against the 500 m
 * exclusion and tile size, vertex heights against the world's height function, and card bases
 * against the lake, ground height and ring distances. Later phases move the player with MoveAt,
 * turn the camera, or change presets and press F6, then run again and re-check. Every test ends
 * with AssertHealthy on its host.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TelbeVex.Example;
using UnityEngine;
using Xunit;

namespace TelbeVex.Tests
{
    /// <summary>Far terrain, forest streaming, coverage repair, visibility, presets.</summary>
    public sealed class BuildTests : PluginTests
    {
        /// <summary>
        /// Exclusion and TileSize must equal the "500" strings that TerrainRing writes, because
        /// Covers and the placement checks use them directly.
        /// </summary>
        private const float Exclusion = 500f;
        private const float TileSize = 500f;

        /// <summary>
        /// Balanced (E = 2000 m, so terrain to H + E = 2215 m) with a 500 m exclusion, 500 m tiles of
        /// 8 x 8 quads and no forest: a terrain ring that builds in a few hundred frames.
        /// </summary>
        private Host TerrainRing(HostWorld world)
        {
            Host host = NewHost(world);
            host.SetConfig("General", "Quality Preset", "Balanced");
            host.SetConfig("Startup Performance Safety", "Enable Startup Hitch Guard", "false");
            host.SetConfig("Forest", "Enabled", "false");
            host.SetConfig("Terrain", "Manual Near World Exclusion Radius", "500");
            host.SetConfig("Terrain", "Inner Terrain Distance", "300");
            host.SetConfig("Terrain", "Far Terrain Tile Size", "500");
            // With 8 quads per side a tile mesh has (8 + 1) x (8 + 1) = 81 vertices, which the
            // terrain test asserts.
            host.SetConfig("Terrain", "Mesh Resolution", "8");
            return host;
        }

        private static bool Covers(MeshFilter tile, Vector2 point)
        {
            // The tile's transform position is taken as its minimum-x, minimum-z corner; the
            // point's y is compared with world z, and the bounds are inclusive, so a point on a
            // shared edge counts for both neighbouring tiles.
            Vector3 corner = tile.transform.position;
            return point.x >= corner.x && point.x <= corner.x + TileSize && point.y >= corner.z && point.y <= corner.z + TileSize;
        }

        /// <summary>Points on circles of these radii around the origin, every 5 degrees.</summary>
        private static IEnumerable<Vector2> Ring(params float[] radii)
        {
            foreach (float radius in radii)
            {
                for (int degrees = 0; degrees < 360; degrees += 5)
                {
                    // Stepping by 5 degrees gives 72 points per radius, so Ring with four radii
                    // yields 288 points.
                    float angle = degrees * Mathf.Deg2Rad;
                    yield return new Vector2(Mathf.Cos(angle) * radius, Mathf.Sin(angle) * radius);
                }
            }
        }

        [Fact]
        public void FarTerrainTilesCoverTheRingWithTheWorldsHeights()
        {
            HostWorld world = HostWorld.CreateDefault();
            Host host = TerrainRing(world);
            host.Start();
            // Beyond the exclusion plus one tile diagonal every point up to H + E lies on a tile.
            Vector2[] ring = Ring(1210f, 1500f, 1900f, 2210f).ToArray();
            // The radii follow from the comment above: 500 m exclusion plus one 707 m tile
            // diagonal is 1207 m, just under 1210, and 2210 sits just inside H + E = 2215.
            // TerrainTiles is queried again on every check because tiles appear over frames, and
            // the wait is capped at 2000 frames.
            Assert.True(host.RunUntil(() => { List<MeshFilter> tiles = TerrainTiles(); return ring.All(p => tiles.Any(tile => Covers(tile, p))); }, 2000),
                "ring not covered; " + TerrainTiles().Count + " tiles");

            foreach (MeshFilter tile in TerrainTiles())
            {
                Vector3 corner = tile.transform.position;
                // Clamping 0 into each axis range gives the tile's point nearest the origin; for a
                // corner at (-1000, 600) that is (-500, 600), about 781 m away, so the tile lies
                // wholly outside the 500 m exclusion.
                float nearestX = Mathf.Clamp(0f, corner.x, corner.x + TileSize);
                float nearestZ = Mathf.Clamp(0f, corner.z, corner.z + TileSize);
                Assert.True(new Vector2(nearestX, nearestZ).magnitude >= Exclusion, "tile inside the exclusion at " + corner);
                Assert.Equal(81, tile.sharedMesh.vertexCount);
                foreach (Vector3 vertex in tile.sharedMesh.vertices)
                {
                    // Vertices are offset from the tile corner, so adding the corner gives the
                    // world point; the surface must sit 0.25 m below the world height, checked to
                    // 2 decimal places.
                    Vector3 point = corner + vertex;
                    Assert.Equal(world.HeightAt(point.x, point.z) - 0.25f, point.y, 2);
                }
            }
            List<MeshFilter> all = TerrainTiles();
            // Only ring points closer than 2000 m must lie on a shown tile; the points at 2210 m
            // need only be covered, as checked by the wait above.
            Assert.All(ring.Where(p => p.magnitude < 2000f), p =>
                Assert.Contains(all, tile => Covers(tile, p) && Shown(tile.GetComponent<MeshRenderer>())));
            AssertHealthy(host);
        }

        [Fact]
        public void ForestCardsCoverForestLandNotWaterAndFollowThePlayer()
        {
            Host host = Fast(NewHost());
            // No coverage repair: this is the streamed tiles' own work.
            host.SetConfig("Startup Performance Safety", "Minimum Active Chunks Before Coverage Repair", "1000000");
            // VeryLow's 50000 tree planes, a quarter of them spread over the handoff ring's tiles, fill a tile's rows only
            // part-way from the south; the whole budget for this ring lets each tile's rows run to its north edge.
            host.SetConfig("Forest Horizon Coverage", "Handoff Minimum Tree Budget Share", "1");
            host.Start();
            // The lambda re-evaluates on each call, so RunUntil and the later assertions always
            // see the currently shown cards.
            Func<List<MeshFilter>> shown = () => TreeCards().Where(f => Shown(f.GetComponent<MeshRenderer>())).ToList();
            // Waits up to 4000 frames for any shown card base within LakeRadius + 60 m of the lake
            // centre.
            Assert.True(host.RunUntil(() => shown().SelectMany(CardBases).Any(b => Flat(b, LakeCentre) < LakeRadius + 60f), 4000), "no cards by the lake");

            // Every card counts here, shown or not. Base height must lie from 1.5 m below Ground
            // to 0.1 m above it, and distance from the origin from 198 m (the 199 m treeline less
            // 1 m) to 779 m. The 715 is H + E, with H = 215 m (2215 less TerrainRing's 2000 m E)
            // and VeryLow's E = 500 m as logged in the preset test, plus 64 m of slack.
            Assert.All(TreeCards().SelectMany(CardBases), b =>
            {
                Assert.False(InLake(b.x, b.z), "card in the lake at " + b);
                Assert.InRange(b.y, Ground - 1.5f, Ground + 0.1f);
                Assert.InRange(Flat(b, Vector3.zero), 199f - 1f, 715f + 64f);
            });

            // Each built (shown) tile of 384 m carries cards across all of its forest land, quarter by quarter (south to north).
            foreach (IGrouping<string, MeshFilter> tile in TreeCards().GroupBy(f => f.transform.parent.parent.gameObject.name))
            {
                // A tile with no shown card is skipped, since it is not counted as built.
                if (!tile.Any(f => Shown(f.GetComponent<MeshRenderer>())))
                {
                    continue;
                }
                // The parent's parent name must have integer second and third fields separated by
                // underscores; tile indices -2 and 1 give a corner at (-768, 384) with 384 m
                // tiles.
                string[] parts = tile.Key.Split('_');
                float minX = int.Parse(parts[1]) * 384f;
                float minZ = int.Parse(parts[2]) * 384f;
                PointIndex tileCards = new PointIndex(tile.SelectMany(CardBases), 16f);
                for (int quarter = 0; quarter < 4; quarter++)
                {
                    List<Vector2> land = new List<Vector2>();
                    // Samples a 16 m grid at cell centres (offset 8 m). Each quarter is a 96 m
                    // band in z, so it has 24 x 6 = 144 samples. A sample counts as forest land
                    // only between 260 m and 650 m from the origin, outside the lake, and more
                    // than LakeRadius + 40 m from the lake centre.
                    for (float x = minX + 8f; x < minX + 384f; x += 16f)
                    {
                        for (float z = minZ + quarter * 96f + 8f; z < minZ + (quarter + 1) * 96f; z += 16f)
                        {
                            float d = Mathf.Sqrt(x * x + z * z);
                            if (d > 260f && d < 650f && !InLake(x, z) && Flat(new Vector3(x, 0f, z), LakeCentre) > LakeRadius + 40f)
                            {
                                land.Add(new Vector2(x, z));
                            }
                        }
                    }
                    // Quarters with fewer than 12 land points are skipped. In the rest, at least
                    // half of the points need a card within 40 m: covered * 2 >= count keeps this
                    // in integers, so 7 of 14 passes and 6 of 13 fails.
                    if (land.Count >= 12)
                    {
                        int covered = land.Count(p => tileCards.Any(p.x, p.y, 40f));
                        Assert.True(covered * 2 >= land.Count, tile.Key + " quarter " + quarter + ": " + covered + " of " + land.Count + " forest points have a card within 40 m");
                    }
                }
            }

            // 2.5 km east: the old ring is retired, a new one is built around the player.
            Vector3 away = new Vector3(2500f, Ground, 0f);
            // Schedules the move for the next frame.
            host.MoveAt(host.Frame + 1, away.x, away.z);
            // Waits until more than 20 cards are shown and every shown chunk's position is within
            // 779 m of the new spot; the card bases are checked separately below.
            Assert.True(host.RunUntil(() => shown().Count > 20 && shown().All(f => Flat(f.transform.position, away) < 715f + 64f), 4000),
                "forest did not follow the player");
            Assert.True(host.LogContains("player moved 2500m"));
            Assert.All(shown().SelectMany(CardBases), b => Assert.InRange(Flat(b, away), 199f - 1f, 715f + 64f));
            AssertHealthy(host);
        }

        [Fact]
        public void CoverageRepairFillsGapsLeftInTheForest()
        {
            // Tiles capped at 200 tree-card planes leave gaps for the audit to find.
            Host host = Fast(NewHost());
            // A cap of 200 planes per tile leaves some forest points without a streamed card.
            host.SetConfig("Forest", "Maximum Tree Card Planes Per Tile", "200");
            // With a threshold of 0 active chunks, coverage repair may start immediately.
            host.SetConfig("Startup Performance Safety", "Minimum Active Chunks Before Coverage Repair", "0");
            host.Start();
            // Repair cards are told apart from streamed ones only by their mesh name prefix, so
            // the selector's argument picks one group or the other.
            Func<bool, List<Vector3>> cards = repair => TreeCards()
                .Where(f => f.sharedMesh.name.StartsWith("QuaranoHorizonCoverageRepairChunk_", StringComparison.Ordinal) == repair)
                .SelectMany(CardBases).ToList();
            // Waits until repair chunks hold at least 60 card bases.
            Assert.True(host.RunUntil(() => cards(true).Count >= 60, 4000), "no coverage repair");

            List<Vector3> repairs = cards(true);
            Assert.All(repairs, b =>
            {
                Assert.False(InLake(b.x, b.z), "repair card in the lake at " + b);
                Assert.InRange(b.y, Ground - 1.5f, Ground + 0.1f);
            });
            // Points of the forest ring with no streamed card within the Near ring's gap (22 m):
            // the repairs must have put cards into a good share of them.
            PointIndex primary = new PointIndex(cards(false), 16f);
            PointIndex repaired = new PointIndex(repairs, 16f);
            int gaps = 0;
            int filled = 0;
            // An 8 m grid from -700 to 700 has 176 points per axis. A point counts as a gap if it
            // lies between 210 m and 700 m from the origin, is not in the lake, and has no
            // streamed card within 22 m. It counts as filled if a repair card lies within 16.5 m.
            // The pass mark is an absolute 30 filled points.
            for (float x = -700f; x <= 700f; x += 8f)
            {
                for (float z = -700f; z <= 700f; z += 8f)
                {
                    float d = Mathf.Sqrt(x * x + z * z);
                    if (d > 210f && d < 700f && !InLake(x, z) && !primary.Any(x, z, 22f))
                    {
                        gaps++;
                        filled += repaired.Any(x, z, 16.5f) ? 1 : 0;
                    }
                }
            }
            Assert.True(filled >= 30, filled + " of " + gaps + " gap points filled by " + repairs.Count + " repair cards");
            AssertHealthy(host);
        }

        [Fact]
        public void BehindCameraCullingHidesTilesBehindAndNoneInsideTheExclusion()
        {
            Host host = TerrainRing(FlatForest());
            host.SetConfig("Performance", "Cull Far Tiles Behind Camera", "true");
            host.Start();
            // Waits for at least 60 tiles, then runs 10 more frames so the tile set can settle
            // before the camera is turned.
            Assert.True(host.RunUntil(() => TerrainTiles().Count >= 60, 2000), TerrainTiles().Count + " tiles");
            host.RunFrames(10);

            foreach (Vector3 forward in new[] { Vector3.forward, -Vector3.forward })
            {
                // Facing +z and then -z, each held for 10 frames so culling can react.
                host.MainCamera.transform.forward = forward;
                host.RunFrames(10);
                int behind = 0;
                foreach (MeshFilter tile in TerrainTiles())
                {
                    Vector3 centre = tile.transform.position + new Vector3(TileSize, 0f, TileSize) * 0.5f;
                    // A tile is "in front" when its centre direction has a dot product of at least
                    // -0.35 with the facing, which is within about 110.5 degrees of forward.
                    bool inFront = Vector3.Dot(forward, new Vector3(centre.x, 0f, centre.z).normalized) >= -0.35f;
                    behind += inFront ? 0 : 1;
                    if (Shown(tile.GetComponent<MeshRenderer>()))
                    {
                        Assert.True(inFront, "tile behind the camera shown at " + centre + " facing " + forward);
                        float farthest = new[] { 0f, TileSize }.SelectMany(dx => new[] { 0f, TileSize }, (dx, dz) => new Vector2(tile.transform.position.x + dx, tile.transform.position.z + dz).magnitude).Max();
                        Assert.True(farthest >= Exclusion, "tile inside the exclusion shown at " + centre);
                    }
                    else if (inFront && centre.magnitude < 2000f)
                    {
                        Assert.Fail("tile in front hidden at " + centre + " facing " + forward);
                    }
                }
                // Requiring more than 10 tiles behind the camera means the hidden-tile check
                // actually ran.
                Assert.True(behind > 10, behind + " tiles behind the camera");
            }
            AssertHealthy(host);

            // Forest chunks: none shown behind the camera, and none inside the treeline (199 m)
            // after the player walks 100 m forward, too little for a rebuild.
            host = Fast(NewHost());
            host.SetConfig("Performance", "Cull Far Tiles Behind Camera", "true");
            host.Start();
            Func<List<MeshFilter>> shown = () => TreeCards().Where(f => Shown(f.GetComponent<MeshRenderer>())).ToList();
            // Waits for shown cards with bases between 0 and 300 m along +z, ahead of the origin.
            Assert.True(host.RunUntil(() => shown().SelectMany(CardBases).Any(b => b.z > 0f && b.z < 300f), 4000), "no cards ahead");
            Vector3 ahead = new Vector3(0f, Ground, 100f);
            host.MoveAt(host.Frame + 1, ahead.x, ahead.z);
            host.RunFrames(10);
            Assert.NotEmpty(shown());
            // After only a 100 m move, some card within 190 m of the player still exists but is
            // hidden, rather than removed by a rebuild.
            Assert.Contains(TreeCards().Except(shown()).SelectMany(CardBases), b => Flat(b, ahead) < 190f);
            Assert.All(shown(), f => Assert.All(CardBases(f), b =>
            {
                Assert.True(Flat(b, ahead) >= 199f - 0.5f, "card inside the treeline shown at " + b);
                // Dividing the relative z by the distance gives the cosine against +z, so this
                // mirrors the tiles' -0.35 limit with 64 m of slack. A card 300 m straight behind
                // gives -300 against -169 and must be hidden, while one 300 m to the side gives 0
                // and may be shown.
                Assert.True(b.z - ahead.z > -0.35f * Flat(b, ahead) - 64f, "card behind the camera shown at " + b);
            }));
            AssertHealthy(host);
        }

        [Fact]
        public void PresetChangesSetTheRangeAndDensitiesAndRebuild()
        {
            Host host = Fast(NewHost());
            host.Start();
            Assert.True(host.RunUntil(() => TreeCards().Any(f => Shown(f.GetComponent<MeshRenderer>())), 4000), "no tree cards");
            Assert.True(host.LogContains("Quality preset VeryLow enforced exact Extension E/capacity workload values; E = 500m."));
            // The plugin values named GlobalTreeCardPlaneBudget and GlobalCanopyPlaneBudget are
            // fetched through Call and compared in order with 50000 and 35000.
            Assert.Equal(new object[] { 50000, 35000 }, new[] { "GlobalTreeCardPlaneBudget", "GlobalCanopyPlaneBudget" }.Select(budget => Call(host.Plugin, budget)));
            Assert.All(TreeCards().SelectMany(CardBases), b => Assert.True(Flat(b, Vector3.zero) < 715f + 64f));

            host.SetConfig("General", "Quality Preset", "Low");
            host.SetConfig("Tree Card Density", "Tree Card Density Preset", "Low");
            host.Press(KeyCode.F6);
            // Cards beyond 800 m lie past VeryLow's 779 m limit, so seeing one within 6000 frames
            // shows that the new range was built.
            Assert.True(host.RunUntil(() => TreeCards().SelectMany(CardBases).Any(b => Flat(b, Vector3.zero) > 800f), 6000), "range not extended");
            Assert.True(host.LogContains("Quality preset Low enforced exact Extension E/capacity workload values; E = 1000m."));
            Assert.True(host.LogContains("Tree Card Density Preset Low explicitly applied."));
            // The preset wrote its E of 1000 m and the density multiplier back into the config,
            // and both are compared as exact text.
            Assert.Equal("1000", host.ReadConfig("Tree Render Distance", "New Horizons Extension Distance"));
            Assert.Equal("6.518", host.ReadConfig("Forest", "Forest Density Multiplier"));
            // 1215 = H + E = 215 + 1000, with the same 64 m of slack as before.
            Assert.All(TreeCards().SelectMany(CardBases), b => Assert.True(Flat(b, Vector3.zero) < 1215f + 64f));
            AssertHealthy(host);
        }
    }
}
