/*
 * Drives a simulated game host through plugin startup, legacy config migration, reload keys, world
 * provider selection and atlas loading, then checks the log lines, config values and generated
 * mesh objects. Each test builds a fresh host with NewHost and writes .cfg values with SetConfig
 * before Start, so startup reads them. It then advances the host with RunFrames or RunUntil. A
 * setting changed after Start takes effect only after a reload key press or ReloadConfig.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using TelbeVex.Example;
using UnityEngine;
using Xunit;

namespace TelbeVex.Tests
{
    /// <summary>Startup gates, config migrations, reloads, world provider, atlases.</summary>
    public sealed class StartupTests : PluginTests
    {
        /// <summary>
        /// A first start with the DLL present twice and a retired setting must still pass every
        /// golden self-test, log no error and write out a full config.
        /// </summary>
        [Fact]
        public void StartupGatesPassAndTheConfigIsWritten()
        {
            // A BepInEx plugins folder holding the DLL twice, and a .cfg with a retired setting.
            Host host = NewHost(options => options.PluginFolder = Path.Combine(options.BepInExFolder, "plugins"));
            // The built plugin DLL is copied into two subfolders of plugins, so the DLL scan
            // should report exactly two files and warn about duplicates.
            string dll = typeof(TelbeVexPlugin).Assembly.Location;
            foreach (string copy in new[] { "TelbeVex", "old backup" })
            {
                Directory.CreateDirectory(Path.Combine(host.PluginFolder, copy));
                File.Copy(dll, Path.Combine(host.PluginFolder, copy, "TelbeVex.dll"));
            }
            // Written before Start so that the retired key is already in the .cfg that startup
            // reads.
            host.SetConfig("Terrain", "Support Skirt", "true");
            host.Start();
            host.RunFrames(2);

            AssertHealthy(host);
            Assert.DoesNotContain(host.Log, line => line.Level == LogLevel.Error);
            // One contract line is expected per preset, seven in all; the preset name is the
            // assertion message, so a failure names the preset.
            foreach (string preset in new[] { "VeryLow", "Low", "Balanced", "Medium", "High", "Ultra", "Horizon" })
            {
                Assert.True(host.LogContains("PRESET CONTRACT VALID — " + preset), preset);
            }
            Assert.True(host.LogContains("GOLDEN 900-CANDIDATE COMPLETION SELF-TEST PASSED"));
            Assert.True(host.LogContains("GOLDEN RENDERING INVARIANT SELF-TEST PASSED"));
            Assert.True(host.LogContains("GOLDEN FOREST CONTENT PRESERVED"));
            // An ordinal prefix match counts only the scan lines, one per copy placed above.
            Assert.Equal(2, host.Log.Count(line => line.Text.StartsWith("TelbeVex DLL found: ", StringComparison.Ordinal)));
            Assert.True(host.LogContains("Duplicate TelbeVex.dll files detected"));
            Assert.True(host.LogContains("Legacy setting detected and ignored by Recovery Release: Support Skirt"));
            Assert.True(host.LogContains("Reason: startup"));
            Assert.True(host.LogContains("World provider ready"));

            string[] cfg = File.ReadAllLines(host.ConfigFilePath);
            // Counts assignment lines that are not # comments; more than 500 shows the whole
            // config was written, not just the keys set here.
            Assert.True(cfg.Count(line => line.Contains(" = ") && !line.StartsWith("#", StringComparison.Ordinal)) > 500);
            Assert.Contains("## Master switch for the visual-only horizon renderer.", cfg);
            // Quality Preset was never set in this test, so Horizon is the value startup wrote
            // back.
            Assert.Equal("Horizon", host.ReadConfig("General", "Quality Preset"));
            Assert.Equal("F6", host.ReadConfig("Controls", "F6 Reload Key"));
            Assert.Equal("215", host.ReadConfig("Native Treeline", "Native Treeline Calibrated Radius"));
        }

        [Fact]
        public void LegacySettingsAreMigratedAndSaved()
        {
            Host host = NewHost();
            // Old values go into four keys: Extreme, F5 on both reload keys, and a chunk size of
            // 256. After startup they must read back as Horizon, F6, Home and 128.
            host.SetConfig("General", "Quality Preset", "Extreme");
            host.SetConfig("Controls", "F6 Reload Key", "F5");
            host.SetConfig("Controls", "Alternate Reload Key", "F5");
            host.SetConfig("Forest Streaming", "Far Chunk Size", "256");
            host.Start();
            host.RunFrames(1);

            AssertHealthy(host);
            Assert.True(host.LogContains("Migrated legacy Quality Preset 'Extreme' to 'Horizon'."));
            Assert.Equal("Horizon", host.ReadConfig("General", "Quality Preset"));
            Assert.Equal("F6", host.ReadConfig("Controls", "F6 Reload Key"));
            Assert.Equal("Home", host.ReadConfig("Controls", "Alternate Reload Key"));
            Assert.Equal("128", host.ReadConfig("Forest Streaming", "Far Chunk Size"));

            // The log is cleared so that the reload line checked next can only come from this key
            // press.
            host.Log.Clear();
            host.Press(KeyCode.F6);
            host.RunFrames(1);
            Assert.True(host.LogContains("reload triggered by F6 reload key"));

            // A legacy name whose preset is not the default is written back as its new name.
            host = NewHost();
            // A second fresh host checks a different legacy name: Performance must become VeryLow
            // and be saved under that name.
            host.SetConfig("General", "Quality Preset", "Performance");
            host.Start();
            Assert.True(host.LogContains("Migrated legacy Quality Preset 'Performance' to 'VeryLow'."));
            Assert.Equal("VeryLow", host.ReadConfig("General", "Quality Preset"));
            AssertHealthy(host);
        }

        [Fact]
        public void ReloadKeysRebuildFromScratchAndAWorldChangeReloads()
        {
            Host host = Fast(NewHost());
            host.Start();
            // RunUntil gives up after 300 frames and returns false, which fails the assertion with
            // the message shown.
            Assert.True(host.RunUntil(() => TerrainTiles().Count > 0, 300), "no terrain tiles");
            MeshFilter before = TerrainTiles()[0];
            // Before the change each tile is expected to have 27 by 27 vertices; after Mesh
            // Resolution is set to 8 it has 9 by 9.
            Assert.Equal(27 * 27, before.sharedMesh.vertexCount);

            // F6 re-reads the .cfg and rebuilds every tile.
            host.SetConfig("Terrain", "Mesh Resolution", "8");
            host.Press(KeyCode.F6);
            host.RunFrames(1);
            // Unity's overloaded == treats a destroyed object as null, so this proves the old tile
            // was destroyed rather than kept.
            Assert.True(before == null, "old terrain tile survived the reload");
            Assert.True(host.LogContains("reload triggered by F6 reload key"));
            Assert.True(host.LogContains("Config file reloaded from disk"));
            Assert.True(host.RunUntil(() => TerrainTiles().Count > 0, 300), "no terrain tiles after F6");
            Assert.All(TerrainTiles(), tile => Assert.Equal(9 * 9, tile.sharedMesh.vertexCount));

            // Home alone and the Ctrl+R chord are each checked the same way: the current tile must
            // be destroyed and new tiles built.
            foreach (KeyCode[] keys in new[] { new[] { KeyCode.Home }, new[] { KeyCode.LeftControl, KeyCode.R } })
            {
                // Taken again on each pass, so each key is checked against a tile built after the
                // previous reload.
                before = TerrainTiles()[0];
                host.Press(keys);
                host.RunFrames(1);
                Assert.True(before == null, "old terrain tile survived " + string.Join("+", keys));
                Assert.True(host.RunUntil(() => TerrainTiles().Count > 0, 300), "no terrain tiles after " + string.Join("+", keys));
            }
            Assert.True(host.LogContains("Home alternate reload key"));
            Assert.True(host.LogContains("Ctrl+R hardcoded reload fallback"));

            // Another world behind WorldGenerator.instance: everything is rebuilt from it.
            host.InstallWorld(FlatForest("OtherWorld", 80f));
            host.RunFrames(1);
            Assert.True(host.LogContains("Reason: world/provider identity changed"));
            Assert.True(host.RunUntil(() => TerrainTiles().Count > 0, 300), "no terrain tiles in the new world");
            // Every vertex of every new tile must sit at 80 - 0.25 = 79.75, compared to two
            // decimal places.
            Assert.All(TerrainTiles(), tile => Assert.All(tile.sharedMesh.vertices, v => Assert.Equal(80f - 0.25f, v.y, 2)));
            AssertHealthy(host);
        }

        [Fact]
        public void TheWorldProviderFollowsWorldDataModeAndTheMaps()
        {
            // A unique folder per run under the temp path keeps map files from leaking between
            // runs; the finally block removes it.
            string maps = Path.Combine(Path.GetTempPath(), "telbevex-tests", "maps-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(maps);
            try
            {
                // Better Continents loaded, no maps yet: Auto falls back to the procedural world.
                Host host = NewHost(null, "BetterContinents");
                Fast(host).SetConfig("Files", "Map Folder", maps);
                host.Start();
                host.RunFrames(2);
                Assert.True(host.LogContains("World provider ready: ProceduralWorld. Auto selected ProceduralWorld"));
                Assert.True(host.LogContains("BetterContinents failure: height map missing"));

                // With the maps: Auto takes the custom maps, and the far terrain wears their colours.
                WriteImage(Path.Combine(maps, "heightmap.png"), 40, (x, y) => new Color32(120, 120, 120, 255));
                WriteImage(Path.Combine(maps, "forestmap.png"), 40, (x, y) => new Color32(230, 230, 230, 255));
                WriteImage(Path.Combine(maps, "horizoncolormap.png"), 37, (x, y) => new Color32(90, 90, 90, 255));
                host = NewHost(null, "BetterContinents");
                Fast(host).SetConfig("Files", "Map Folder", maps);
                host.Start();
                Assert.True(host.RunUntil(() => TerrainTiles().Count > 0, 300), "no terrain tiles");
                Assert.True(host.LogContains("World provider ready: BetterContinentsCustomMap. Auto selected BetterContinentsCustomMap"));
                Assert.All(TerrainTiles(), tile => Assert.Equal(37, tile.GetComponent<MeshRenderer>().sharedMaterial.mainTexture.width));
                // A True Colour tier change rebuilds the map-coloured terrain at once.
                host.SetConfig("True Colour Distant Land", "True Colour Diagnostic Target", "NewHorizonsFarTerrain");
                // The diagnostic target is changed after Start, so the config must be re-read
                // before the tier change can be logged.
                ReloadConfig(host);
                host.RunFrames(1);
                Assert.True(host.LogContains("True Colour tier changed: "));
                AssertHealthy(host);

                // Forced custom maps without their folder: no provider, a reason, no geometry.
                host = NewHost(null, "BetterContinents");
                Fast(host).SetConfig("General", "World Data Mode", "BetterContinentsCustomMap");
                host.SetConfig("Files", "Map Folder", Path.Combine(maps, "missing"));
                host.Start();
                // 240 frames give a provider ample time to appear. None may appear, and no terrain
                // tiles or tree cards may be built.
                host.RunFrames(240);
                Assert.True(host.LogContains("Forced BetterContinentsCustomMap provider failed safely: map folder not found"));
                Assert.False(host.LogContains("World provider ready"));
                Assert.Empty(TerrainTiles());
                Assert.Empty(TreeCards());
                AssertHealthy(host);
            }
            finally
            {
                // Recursive delete removes the images written above along with the folder.
                Directory.Delete(maps, true);
            }
        }

        [Fact]
        public void AtlasesMakeValidCutoutMaterialsAndAMissingOnePausesTheForest()
        {
            Host host = Fast(NewHost());
            host.Start();
            // Tree cards can take far longer than terrain to appear, so up to 4000 frames are
            // allowed until a card's renderer is shown.
            Assert.True(host.RunUntil(() => TreeCards().Any(f => Shown(f.GetComponent<MeshRenderer>())), 4000), "no tree cards");
            Assert.True(host.LogContains("TREE CARD CUTOUT MATERIAL VALID"));
            Assert.True(host.LogContains("FOREST ATLAS MATERIALS READY"));
            Material material = TreeCards()[0].GetComponent<MeshRenderer>().sharedMaterial;
            Assert.Equal("Unlit/Transparent Cutout", material.shader.name);
            Assert.Equal(64, material.mainTexture.width);
            // The alpha cutoff must lie strictly inside 0 to 1, here between 0.05 and 0.95.
            Assert.InRange(material.GetFloat("_Cutoff"), 0.05f, 0.95f);
            // 2450 is Unity's AlphaTest queue and 3000 is Transparent, so the cards must draw as
            // cutout geometry before transparent objects.
            Assert.InRange(material.renderQueue, 2450, 2999);
            AssertHealthy(host);

            host = Fast(NewHost());
            host.SetConfig("Files", "Tree Atlas File", "no_such_treeatlas.png");
            host.Start();
            // 600 frames let the missing atlas be detected and the barrier engage.
            host.RunFrames(600);
            Assert.True(host.LogContains("Tree atlas missing at"));
            Assert.True(host.LogContains("FOREST ATLAS BARRIER ACTIVE -- forest tile generation paused"));
            Assert.Empty(TreeCards());
            // Only forest generation pauses: terrain tiles are still built while no tree cards
            // exist.
            Assert.NotEmpty(TerrainTiles());
            AssertHealthy(host);
        }
    }
}
