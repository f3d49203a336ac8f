/*
 * Drives a plug-in host through frames, key presses and config edits to check config migration,
 * reload key bindings, overlay paging, the forced Better Continents world provider,
 * render_limits.cfg parsing, clear-sky fog control, restores on disable, calibration statistics
 * and preset enforcement. Each test builds a Host, usually through Quiet, and writes settings or
 * files. It then advances frames with RunFrames or RunUntil and asserts on the log, the overlay
 * text, config values read back through Cfg, and private plug-in members reached by reflection
 * through Host.Member and Call. Each Configure is followed by a start, an F6 reload or a
 * ReloadConfig call before the test asserts on it.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using TelbeVex.Example;
using UnityEngine;
using Xunit;

namespace TelbeVex.Tests
{
    /// <summary>
    /// Rules the startup, preset, render-state and control tests do not reach: other migration
    /// branches, reload bindings, overlay paging, provider refusals and map reads,
    /// render_limits.cfg branches, clear-sky rules, what disabling restores, calibration maths,
    /// preset enforcement.
    /// </summary>
    public sealed class ControlRuleTests : PluginTests
    {
        /// <summary>
        /// Fog density the clear-sky test uses as the game's baseline: clear skies must stay below
        /// half of it, and each restore must bring the fog back to it.
        /// </summary>
        private const float GameFog = 0.01f;

        /// <summary>A fast host without forest tiles.</summary>
        private Host Quiet(HostWorld world = null, params string[] settings)
        {
            return Configure(Fast(NewHost(world)), new[] { "Forest/Enabled=false" }.Concat(settings).ToArray());
        }

        /// <summary>
        /// Presses a key and runs one frame for each press, so each press gets its own frame; the
        /// calibration test relies on this to step the guide radius once per press.
        /// </summary>
        private static void Keys(Host host, KeyCode key, int times = 1)
        {
            for (int i = 0; i < times; i++)
            {
                host.Press(key);
                host.RunFrames(1);
            }
        }

        [Fact]
        public void Migrations_OtherLegacyBranchesMigrateOnceAndKeepUserValues()
        {
            // Legacy values: a Cinematic preset, a custom F7 primary key, an F5 alternate key, old
            // chunk sizes and old tree height multipliers. Each of these is expected to migrate
            // except the custom F7 key and the values the user already changed.
            Host host = Configure(NewHost(), "General/Quality Preset=Cinematic", "Controls/F6 Reload Key=F7", "Controls/Alternate Reload Key=F5",
                "Forest Streaming/Far Chunk Size=200", "Forest Streaming/Very Far Chunk Size=192",
                "Mountain Card Scale/Mountain Tree Height Multiplier=2", "Black Forest Card Scale/Black Forest Tree Height Multiplier=4.8");
            host.Start();
            host.RunFrames(1);
            Assert.True(host.LogContains("Migrated legacy Quality Preset 'Cinematic' to 'Ultra'."));
            Assert.True(host.LogContains("Migrated legacy alternate reload key binding to Home."));
            Assert.False(host.LogContains("Migrated legacy primary reload key"), "a custom F7 reload key was migrated");
            Assert.True(host.LogContains("Migrated legacy Far/Horizon renderer chunk defaults"));
            Assert.True(host.LogContains("Raised Mountain/Black Forest visual scale"));
            // Expected values in the order of keys: Cinematic becomes Ultra, F5 becomes Home, Very
            // Far 192 becomes 160 and the Mountain multiplier 2 is raised to 3.5. F7, the Far size
            // 200 and Black Forest 4.8 stay as written.
            string[] expected = { "Ultra", "F7", "Home", "200", "160", "3.5", "4.8" };
            string[] keys = { "General/Quality Preset", "Controls/F6 Reload Key", "Controls/Alternate Reload Key", "Forest Streaming/Far Chunk Size",
                "Forest Streaming/Very Far Chunk Size", "Mountain Card Scale/Mountain Tree Height Multiplier", "Black Forest Card Scale/Black Forest Tree Height Multiplier" };
            Assert.Equal(expected, keys.Select(key => Cfg(host, key)));

            // The next start finds nothing left to migrate.
            host.Log.Clear();
            // Starting the same host again reads the migrated file; the values must match exactly
            // and nothing may be logged as migrated, so migration runs once.
            host.Start();
            host.RunFrames(1);
            Assert.DoesNotContain(host.Log, line => line.Text.StartsWith("Migrated", StringComparison.Ordinal) || line.Text.StartsWith("Raised", StringComparison.Ordinal));
            Assert.Equal(expected, keys.Select(key => Cfg(host, key)));
            AssertHealthy(host);

            // A legacy name in a section before [General] is not the Quality Preset; an unknown name is not migrated.
            host = Configure(NewHost(), "Display/Quality Preset=Performance", "General/Quality Preset=Potato");
            host.Start();
            host.RunFrames(1);
            Assert.False(host.LogContains("Migrated legacy Quality Preset"));
            // The live preset entry is read by reflection; with both lines rejected, it is
            // expected to hold Horizon.
            Assert.Equal("Horizon", Host.Member(Host.Member(host.Plugin, "_qualityPreset"), "Value").ToString());
            Assert.NotEqual("VeryLow", Cfg(host, "General/Quality Preset"));
            AssertHealthy(host);
        }

        [Fact]
        public void ReloadShortcuts_OnlyTheBoundKeysAndFallbacksReloadOncePerPress()
        {
            Host host = Quiet();
            host.Start();
            host.RunFrames(2);
            // Clears the log, presses the given keys together in one frame and counts reload
            // lines, so a press that fired two bindings would return 2.
            int Reloads(params KeyCode[] keys)
            {
                host.Log.Clear();
                host.Press(keys);
                host.RunFrames(1);
                return host.Log.Count(line => line.Text.Contains("reload triggered by"));
            }

            // R alone is no reload shortcut; Ctrl+R is only tried later, with the fallbacks off.
            Assert.Equal(0, Reloads(KeyCode.R));
            // Primary and alternate both F7: one reload per press; F6 no longer bound; Home falls back.
            Configure(host, "Controls/F6 Reload Key=F7", "Controls/Alternate Reload Key=F7");
            // F6 still reloads once because the new bindings are only read during that reload.
            // After it, F7 is bound as both keys yet reloads only once.
            Assert.Equal(1, Reloads(KeyCode.F6));
            Assert.Equal(1, Reloads(KeyCode.F7));
            Assert.True(host.LogContains("reload triggered by F7 reload key"));
            Assert.Equal(0, Reloads(KeyCode.F6));
            Assert.Equal(1, Reloads(KeyCode.Home));
            Assert.True(host.LogContains("Home hardcoded reload fallback"));
            // Alternate Home with the fallbacks off (read on the next reload): Ctrl+R does nothing.
            Configure(host, "Controls/Alternate Reload Key=Home", "Controls/Enable Hardcoded Reload Fallbacks=false");
            // This F7 reload reads the alternate Home binding and the fallback switch, so the
            // Ctrl+R press after it matches nothing.
            Assert.Equal(1, Reloads(KeyCode.F7));
            Assert.Equal(0, Reloads(KeyCode.LeftControl, KeyCode.R));
            // None switches the primary off.
            Configure(host, "Controls/F6 Reload Key=None");
            // Home now reloads as the configured alternate key, and F7 no longer matches any
            // binding.
            Assert.Equal(1, Reloads(KeyCode.Home));
            Assert.Equal(0, Reloads(KeyCode.F7));
            AssertHealthy(host);
        }

        [Fact]
        public void OverlayPages_TurnOnlyWhileTheOverlayIsShown()
        {
            Host host = Quiet();
            host.Start();
            host.RunFrames(2);
            // Page keys pressed while the overlay is hidden must leave it empty. When F8 then
            // shows it, it must open on page 1, which proves none of these presses moved the page.
            foreach (KeyCode key in new[] { KeyCode.PageDown, KeyCode.PageDown, KeyCode.PageUp, KeyCode.PageDown })
            {
                Keys(host, key);
                Assert.Empty(host.Overlay);
            }
            Keys(host, KeyCode.F8);
            Assert.Contains("Page 1/10", host.Overlay[0]);
            AssertHealthy(host);
        }

        [Fact]
        public void Provider_RefusesInOrderThenReadsForestColourRadiusAndHeightCheckFromTheMaps()
        {
            // Ground rising 1 m per 100 m eastwards; Better Continents not loaded at first.
            HostWorld world = new HostWorld("Tilted", 77, 4000f, (x, z) => 40f + x * 0.01f, (x, z) => Heightmap.Biome.BlackForest, (x, z) => 0.9f);
            Host host = Quiet(world);
            // The map folder is only a path here; it is created later, so the missing-folder
            // refusal can be seen first.
            string maps = Path.Combine(host.BepInExFolder, "maps");
            string betterConfig = Path.Combine(host.ConfigFolder, "BetterContinents.cfg");
            // The first radius line does not hold a number; the status check below expects the
            // radius of 3000 m from the WorldRadius key.
            File.WriteAllLines(betterConfig, new[] { "[Main]", "World Radius = wide", "WorldRadius = 3000" });
            Configure(host, "General/World Data Mode=BetterContinentsCustomMap", "Terrain/Use Better Continents Exact Sampler=false",
                "Files/Map Folder=" + maps, "Files/Better Continents Config File=" + betterConfig);
            host.Start();
            host.RunFrames(1);
            const string Failed = "Forced BetterContinentsCustomMap provider failed safely: ";
            // Returns the reason after the prefix in the newest refusal line, or (none). Reload
            // clears the log first, so only the last reload counts.
            string Refusal()
            {
                string line = host.Log.Select(l => l.Text).LastOrDefault(t => t.StartsWith(Failed, StringComparison.Ordinal));
                return line != null ? line.Substring(Failed.Length) : "(none)";
            }
            void Reload()
            {
                host.Log.Clear();
                Keys(host, KeyCode.F6);
            }
            string Map(string name) => Path.Combine(maps, name);

            // Sampler off, plug-in missing and folder missing at once: the sampler is named first.
            Assert.StartsWith("Use Better Continents Exact Sampler is off", Refusal());
            Configure(host, "Terrain/Use Better Continents Exact Sampler=true");
            Reload();
            Assert.StartsWith("BetterContinents plug-in is not loaded", Refusal());
            host.RegisterPlugin("BetterContinents");
            Reload();
            Assert.StartsWith("map folder not found: ", Refusal());
            Directory.CreateDirectory(maps);
            // A height map file that is not an image gives the read refusal. The valid 64 px map
            // written next lets the checks go on to the forest map.
            File.WriteAllText(Map("heightmap.png"), "not a png");
            Reload();
            Assert.StartsWith("height map could not be read", Refusal());
            // Red rises by 4 per pixel column, so the height map rises eastwards like the world's
            // ground, 40 + x * 0.01.
            WriteImage(Map("heightmap.png"), 64, (x, y) => new Color32((byte)(x * 4), 0, 0, 255));
            // An unreadable colour map is written now, yet the refusal below names the missing
            // forest map, so the forest map is checked before the colour map.
            File.WriteAllText(Map("horizoncolormap.png"), "not a png");
            Reload();
            Assert.StartsWith("forest map missing: ", Refusal());
            // Forest: north half dense, south half bare.
            WriteImage(Map("forestmap.png"), 32, (x, y) => y < 16 ? new Color32(255, 255, 255, 255) : new Color32(0, 0, 0, 255));
            Reload();
            Assert.StartsWith("horizon colour map could not be read", Refusal());

            // Colour: north-west green, north-east blue, south red.
            WriteImage(Map("horizoncolormap.png"), 64, (x, y) => new Color32((byte)(y >= 32 ? 255 : 0), (byte)(y < 32 && x < 32 ? 255 : 0), (byte)(y < 32 && x >= 32 ? 255 : 0), 255));
            Reload();
            Assert.Equal("(none)", Refusal());
            Assert.True(host.LogContains("World provider ready: BetterContinentsCustomMap. Forced BetterContinentsCustomMap by config."));
            // The height map check is logged later than provider start, so the test waits up to
            // 120 frames for it.
            Assert.True(host.RunUntil(() => host.LogContains("Better Continents height map"), 120), "no height map check");
            Assert.True(host.LogContains("Better Continents height map agrees with WorldGenerator"));

            object provider = Host.Member(host.Plugin, "_provider");
            Assert.Contains("radius 3000m (BetterContinents.cfg WorldRadius)", (string)Host.Member(provider, "TerrainOverlayStatus"));
            // TrySample fills its out parameter, which reflection hands back in args[2].
            float Forest(float x, float z)
            {
                object[] args = { x, z, null };
                Assert.True((bool)Call(provider, "TrySample", args));
                return (float)Host.Member(args[2], "ForestDensity");
            }
            // Forest density in a world of radius 3000 m is 1 in the dense north at z 1500 and 0.5
            // at the centre, where the two halves meet. It is 0 in the bare south, and 0 at x
            // 3500, which lies outside the radius even though it is north.
            Assert.Equal(new[] { 1f, 0.5f, 0f, 0f }, new[] { Forest(0f, 1500f), Forest(0f, 0f), Forest(0f, -1500f), Forest(3500f, 1500f) }.Select(f => (float)Math.Round(f, 2)));
            Color Colour(float x, float z) => (Color)Call(provider, "GetTerrainColor", x, z, 0f);
            // Colours are read at points well inside each painted region: north-west, north-east
            // and south.
            Assert.Equal(new[] { new Color(0f, 1f, 0f, 1f), new Color(0f, 0f, 1f, 1f), new Color(1f, 0f, 0f, 1f) },
                new[] { Colour(-1500f, 1500f), Colour(1500f, 1500f), Colour(0f, -1500f) });

            // A height map falling eastwards contradicts the world.
            WriteImage(Map("heightmap.png"), 64, (x, y) => new Color32((byte)(255 - x * 4), 0, 0, 255));
            Reload();
            Assert.True(host.RunUntil(() => host.LogContains("Better Continents height map"), 120), "no second height map check");
            Assert.True(host.LogContains("height map DISAGREES with WorldGenerator"));
            AssertHealthy(host);
        }

        [Fact]
        public void RenderLimits_EnvelopeAndTreeDistanceFollowEachBranchOfTheFile()
        {
            Host host = Quiet();
            string file = Path.Combine(host.ConfigFolder, "render_limits.cfg");
            // Render Limits is required here, so custom geometry may only be drawn once its data
            // is usable.
            Configure(host, "Files/Render Limits Config File=" + file, "Compatibility/Require Render Limits=true");
            host.Start();
            host.RunFrames(2);
            TelbeVexPlugin plugin = host.Plugin;
            // Writes or deletes the file and reloads the config. It then refreshes the exclusion
            // envelope and the tree view distance by reflection, so each case is checked without
            // running frames.
            void Refresh(params string[] lines)
            {
                if (lines == null)
                {
                    File.Delete(file);
                }
                else
                {
                    File.WriteAllLines(file, lines);
                }
                ReloadConfig(host);
                Call(plugin, "RefreshNativeEnvelope");
                Call(plugin, "RefreshNativeTreeViewDistance");
            }
            float Exclusion() => (float)Call(plugin, "NativeExclusionRadius");
            bool CanRender() => (bool)Call(plugin, "CanRenderCustomGeometry");
            float Tree() => (float)Host.Member(plugin, "_nativeTreeViewDistance");

            // No file: 900 m assumed and nothing drawn while Render Limits is required.
            Refresh(null);
            Assert.Equal(900f, Exclusion());
            Assert.False(CanRender());
            // With no file, the tree view distance falls back to 215 m, the H that the calibration
            // and preset tests start from.
            Assert.Equal(215f, Tree());
            // The file alone, without the plug-in, is not trusted.
            string[] zones = { "[General]", "Loaded zones = 12" };
            Refresh(zones);
            Assert.False(CanRender());
            // Once render_limits is registered, the same file becomes usable.
            host.RegisterPlugin("render_limits");
            Refresh(zones);
            Assert.True((bool)Host.Member(plugin, "_renderLimitsUsable"));
            Assert.True(CanRender());
            // A real terrain visibility of 1500 m gives an exclusion radius 128 m beyond it, 1628
            // m.
            Refresh(zones.Concat(new[] { "Real terrain visibility = 1500" }).ToArray());
            Assert.Equal(1500f + 128f, Exclusion());
            // With only a generated zones line, the expected radius is 500 m.
            Refresh("Generated zones = 2");
            Assert.Equal(500f, Exclusion());
            // A manual radius wins over the file, held at the 500 m minimum, and is trusted alone.
            Chainloader.PluginInfos.Remove("render_limits");
            Configure(host, "Terrain/Manual Near World Exclusion Radius=1200");
            Refresh(zones);
            Assert.Equal(1200f, Exclusion());
            Assert.True(CanRender());
            // 300 m is below the minimum and is raised to 500 m, even with no file.
            Configure(host, "Terrain/Manual Near World Exclusion Radius=300");
            Refresh(null);
            Assert.Equal(500f, Exclusion());

            // Tree view distance: keys in order, case ignored, the first that parses decides, and
            // a zero falls back rather than trying the next key.
            Refresh("Tree View Distance = 300");
            Assert.Equal(300f, Tree());
            Refresh("tree visibility = 260");
            Assert.Equal(260f, Tree());
            // The zero in the first key gives the 215 m fallback, not the 260 m of the second key.
            Refresh("Tree View Distance = 0", "Tree Visibility = 260");
            Assert.Equal(215f, Tree());
            // far does not parse, so the next key, the one in metres, decides: 410 m.
            Refresh("Tree View Distance = far", "Tree View Distance In Metres = 410");
            Assert.Equal(410f, Tree());
            // The fallback itself is configurable: with no file, it now gives 250 m.
            Configure(host, "Preset Ranges/Native Tree View Distance Fallback=250");
            Refresh(null);
            Assert.Equal(250f, Tree());
            // With auto detection off, the file's 300 m is ignored and the 250 m fallback holds.
            Configure(host, "Preset Ranges/Auto Detect Native Tree View Distance=false");
            Refresh("Tree View Distance = 300");
            Assert.Equal(250f, Tree());
            AssertHealthy(host);
        }

        [Fact]
        public void ClearSkies_FailClosedYieldToExternalFogAndRestoreTheGamesFog()
        {
            // Settle runs 90 frames after each weather change, which these tests treat as enough
            // to finish the 1 s transition.
            Host host = Quiet(null, "Terrain/Enable Far Terrain Underlay=false", "Real Clear Skies/Allow Occasional Crystal Clear Weather=false",
                "Real Clear Skies/Clear Skies Transition Seconds=1");
            host.Start();
            // Sets the weather, runs 90 frames and returns the fog density the scene then holds.
            float Settle(string weather)
            {
                host.SetWeather(weather);
                host.RunFrames(90);
                return RenderSettings.fogDensity;
            }
            // Two frames later, fog must be back at the given density to six places and still
            // switched on.
            void Restored(float baseline)
            {
                host.RunFrames(2);
                Assert.Equal(baseline, RenderSettings.fogDensity, 6);
                Assert.True(RenderSettings.fog);
            }
            // Writes the haze mode and presses F6 so the reload applies it. No frame is run here;
            // the next Settle or Restored runs them.
            void Mode(string mode)
            {
                Configure(host, "Atmosphere/Haze Control Mode=" + mode);
                host.Press(KeyCode.F6);
            }

            float clear = Settle("Clear");
            // Clear skies must thin the game's 0.01 to between 0.0001 and 0.005.
            Assert.InRange(clear, 0.0001f, GameFog * 0.5f);
            // Blocked (mist before clear), boss, unknown and rainy weather keep the game's fog.
            foreach (string weather in new[] { "ClearMist", "Fader_Clear", "Weird", "Rain" })
            {
                // Each round first brings back the thinned fog, so every restore starts from a
                // cleared state.
                Assert.Equal(clear, Settle("Clear"), 5);
                host.SetWeather(weather);
                Restored(GameFog);
            }
            // A fog change of the game's own becomes the baseline, thinned and restored.
            Settle("Clear");
            // The game is simulated raising its fog to 0.03. The plug-in must take this as the new
            // baseline and thin it by the same ratio, giving 3 times the cleared value, then
            // restore 0.03 when rain comes.
            RenderSettings.fogDensity = 0.03f;
            Assert.Equal(clear * 3f, Settle("Clear"), 5);
            host.SetWeather("Rain");
            Restored(0.03f);

            // Another fog plug-in: yield. No Fog Bruh with its fog component off: keep control; on: yield.
            Assert.Equal(clear, Settle("Clear"), 5);
            // Registering an unrelated fog plug-in makes the fog go back to the game's value at
            // once.
            host.RegisterPlugin("com.example.fogtweaks");
            Restored(GameFog);
            Chainloader.PluginInfos.Remove("com.example.fogtweaks");
            // No Fog Bruh's own config decides. With its fog component off, the plug-in keeps
            // thinning; switching the component on while it stays registered makes the plug-in
            // yield.
            string noFog = Path.Combine(host.ConfigFolder, "vapok.mods.nofogbruh.cfg");
            File.WriteAllLines(noFog, new[] { "[General]", "Enable Fog Component = false" });
            host.RegisterPlugin("vapok.mods.nofogbruh");
            Assert.Equal(clear, Settle("Clear"), 5);
            File.WriteAllLines(noFog, new[] { "[General]", "Enable Fog Component = true" });
            Restored(GameFog);
            // ForceHorizonLiftFog overrides the yield; Disabled hands the fog back.
            Mode("ForceHorizonLiftFog");
            Assert.Equal(clear, Settle("Clear"), 5);
            Mode("Disabled");
            Restored(GameFog);

            // Clear, then partly clear (half the blend), then rain: scaled from and restored to the
            // fog the game writes for each weather, as it does on a change of weather.
            Chainloader.PluginInfos.Remove("vapok.mods.nofogbruh");
            Mode("Auto");
            Assert.Equal(clear, Settle("Clear"), 5);
            // Cloudy counts as partly clear, so its fog sits 45 to 55 percent of the way from the
            // game's value to the clear value. With clear at 0.002, for example, light should be
            // near 0.006.
            float light = Settle("Cloudy");
            Assert.InRange((GameFog - light) / (GameFog - clear), 0.45f, 0.55f);
            host.SetWeather("Rain");
            Restored(GameFog);
            AssertHealthy(host);
        }

        [Fact]
        public void Disabling_RestoresFarClipAndFogColourOnlyWhereTheyWereChanged()
        {
            // This diagnostic target paints the native fog output, which the test expects to
            // become a fixed green.
            Host host = Quiet(null, "True Colour Distant Land/True Colour Diagnostic Target=NativeFogOutput");
            host.Start();
            // Captured before any frame runs, so it holds the fog colour from before the
            // diagnostic took over.
            Color gameFogColour = RenderSettings.fogColor;
            Color diagnostic = new Color(0f, 1f, 0.1f, 1f);
            Func<bool> terrainShown = () => TerrainTiles().Any(f => Shown(f.GetComponent<MeshRenderer>()));
            Assert.True(host.RunUntil(terrainShown, 300), "no terrain");
            float raised = host.MainCamera.farClipPlane;
            Assert.True(raised > 1000f, "far clip not raised");
            Assert.Equal(diagnostic, RenderSettings.fogColor);
            // A game write of red is overwritten on the next frame while the diagnostic is active.
            RenderSettings.fogColor = new Color(1f, 0f, 0f, 1f);
            host.RunFrames(1);
            Assert.Equal(diagnostic, RenderSettings.fogColor);

            // Another main camera: the first gets its own far clip back, the new one is raised.
            Camera second = new GameObject("Second Camera").AddComponent<Camera>();
            second.gameObject.tag = "MainCamera";
            second.farClipPlane = 900f;
            host.MainCamera.gameObject.tag = "Untagged";
            host.RunFrames(2);
            Assert.Equal(1000f, host.MainCamera.farClipPlane);
            Assert.Equal(raised, second.farClipPlane);
            void Enable(bool enabled)
            {
                Configure(host, "General/Enabled=" + enabled);
                Keys(host, KeyCode.F6);
            }

            // Lowered by the game meanwhile: not raised back on disable. The fog colour from before
            // the diagnostic (not the game's later write) comes back.
            second.farClipPlane = 800f;
            Enable(false);
            Assert.Equal(800f, second.farClipPlane);
            Assert.Equal(gameFogColour, RenderSettings.fogColor);
            Assert.DoesNotContain(TerrainTiles(), f => Shown(f.GetComponent<MeshRenderer>()));
            Enable(true);
            Assert.True(host.RunUntil(terrainShown, 300), "terrain not back after re-enabling");
            Assert.Equal(raised, second.farClipPlane);
            Assert.Equal(diagnostic, RenderSettings.fogColor);
            Enable(false);
            Assert.Equal(800f, second.farClipPlane);
            Assert.Equal(gameFogColour, RenderSettings.fogColor);
            // A camera already beyond the request is left alone, and so is its restore.
            second.farClipPlane = 50000f;
            Enable(true);
            host.RunFrames(5);
            Assert.Equal(50000f, second.farClipPlane);
            Enable(false);
            Assert.Equal(50000f, second.farClipPlane);
            AssertHealthy(host);
        }

        [Fact]
        public void Calibration_SampleStatisticsDuplicateDirectionsAndRadiusClamps()
        {
            // Calibration mode must be enabled in config before F9 can start calibration.
            Host host = Quiet(null, "Native Treeline Calibration/Enable Calibration Mode=true");
            host.Start();
            Assert.True(host.RunUntil(() => host.LogContains("World provider ready"), 30));
            // Points the camera level at the given angle and presses R, which records one sample
            // at the current guide radius in that direction.
            void Sample(float degrees)
            {
                float angle = degrees * Mathf.Deg2Rad;
                host.MainCamera.transform.forward = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                Keys(host, KeyCode.R);
            }
            string Line(string start) => host.Overlay.FirstOrDefault(text => text.StartsWith(start, StringComparison.Ordinal)) ?? "(no line " + start + ")";

            // F9 starts the guide at H, 215 m, and each Period press adds 25 m, so the four
            // samples are 215, 240, 290 and 390 m.
            Keys(host, KeyCode.F9);
            Sample(60f);
            Keys(host, KeyCode.Period);
            Sample(100f);
            Keys(host, KeyCode.Period, 2);
            Sample(200f);
            Keys(host, KeyCode.Period, 4);
            Sample(250f);
            Assert.True(host.LogContains("direction 60 degrees, distance 215m. Total samples: 1."));
            // Median is (240 + 290) / 2 = 265. P25 is 215 + 0.75 * 25 = 233.75, shown as 234, and
            // P75 is 290 + 0.25 * 100 = 315. Deviations from 265 are 50, 25, 25 and 125, whose
            // median, the MAD, is 37.5. Coverage is 360 minus the 170 degree gap.
            Assert.True(host.LogContains("direction 250 degrees, distance 390m. Total samples: 4."));
            // Radii 215, 240, 290, 390 at 60, 100, 200, 250 degrees: the largest empty arc is the
            // one through 0, from 250 to 60 (170 degrees).
            Assert.Equal("Samples 4 | min 215m max 390m median 265m | P25 234m P75 315m | MAD 37.5m | coverage 190 deg | Suggested conservative radius (P25): 234m",
                Line("Samples "));
            // Delete clears every sample but leaves the guide radius at 390 m.
            Keys(host, KeyCode.Delete);
            Assert.StartsWith("No directional samples recorded yet", Line("No directional"));
            // 358 and 2 degrees are 4 degrees apart across north, so the second is rejected as a
            // duplicate, leaving one sample at 390 m and no coverage.
            Sample(358f);
            Sample(2f);
            Assert.True(host.LogContains("Calibration sample rejected: duplicate direction (4.0 degrees"));
            Assert.Equal("Samples 1 | min 390m max 390m median 390m | P25 390m P75 390m | MAD 0.0m | coverage 0 deg | Suggested conservative radius (P25): 390m",
                Line("Samples "));

            // The radius stays within 100-1500 m; reset returns to H and saves nothing.
            Keys(host, KeyCode.Comma, 15);
            Assert.StartsWith("Guide radius: 100m |", Line("Guide radius"));
            // Backspace returns the guide to H without writing to the config.
            Keys(host, KeyCode.Backspace);
            Assert.StartsWith("Guide radius: 215m |", Line("Guide radius"));
            Assert.True(host.LogContains("Native treeline calibration reset to current H (215m). Nothing saved."));
            // Fifty-five Period presses from 215 m would reach 1590 m; the guide stops at 1500 m,
            // and only Return writes it to the config.
            Keys(host, KeyCode.Period, 55);
            Assert.StartsWith("Guide radius: 1500m |", Line("Guide radius"));
            Assert.Equal("215", Cfg(host, "Native Treeline/Native Treeline Calibrated Radius"));
            Keys(host, KeyCode.Return);
            Assert.Equal("1500", Cfg(host, "Native Treeline/Native Treeline Calibrated Radius"));
            // None of the calibration presses, R included, may have logged a reload.
            Assert.False(host.LogContains("reload triggered by"), "R alone or a calibration key reloaded");
            AssertHealthy(host);
        }

        [Fact]
        public void Presets_NamedPresetsEnforceTheirRangeCustomKeepsManualValues()
        {
            // The High density preset with a hand-edited multiplier of 3.3 should be switched to
            // Custom at start, so the edit survives.
            Host host = Quiet(null, "Tree Card Density/Tree Card Density Preset=High", "Forest/Forest Density Multiplier=3.3");
            host.Start();
            host.RunFrames(2);
            // Writes the settings, clears the log and reloads with F6, then runs one more frame
            // before the test reads the log.
            void Apply(params string[] settings)
            {
                Configure(host, settings);
                host.Log.Clear();
                Keys(host, KeyCode.F6);
                host.RunFrames(1);
            }
            const string E = "Tree Render Distance/New Horizons Extension Distance";

            // Hand-edited densities under a named density preset are kept as Custom.
            Assert.True(host.LogContains("Existing manual tree-card values preserved; Tree Card Density Preset set to Custom."));
            Assert.Equal("Custom", Cfg(host, "Tree Card Density/Tree Card Density Preset"));
            Assert.Equal("3.3", Cfg(host, "Forest/Forest Density Multiplier"));
            // A named quality preset puts back a hand-edited E; Custom keeps it.
            Apply(E + "=999");
            Assert.Equal("500", Cfg(host, E));
            Assert.True(host.LogContains("Quality preset VeryLow enforced exact Extension E/capacity workload values; E = 500m."));
            Apply("General/Quality Preset=Custom", E + "=1234");
            Assert.Equal("1234", Cfg(host, E));
            Assert.False(host.LogContains("enforced exact Extension"));
            // Horizon reaches the world's forest range: (4000 - 500) - H 215.
            Apply("General/Quality Preset=Horizon", "Procedural World/World Radius=4000");
            Assert.True(host.LogContains("Quality preset Horizon enforced exact Extension E/capacity workload values; E = 3285m."));
            // Auto-match makes the density preset follow the quality preset.
            Apply("Tree Card Density/Auto Match Tree Density To Quality Preset=true", "General/Quality Preset=Balanced");
            Assert.True(host.LogContains("Tree Card Density Preset Balanced explicitly applied."));
            Assert.Equal("Balanced", Cfg(host, "Tree Card Density/Tree Card Density Preset"));
            AssertHealthy(host);

            // With auto-match on from the start, hand-edited densities stay on the frames after.
            host = Quiet(null, "Tree Card Density/Auto Match Tree Density To Quality Preset=true", "Forest/Forest Density Multiplier=3.3");
            host.Start();
            host.RunFrames(3);
            Assert.Equal("Custom", Cfg(host, "Tree Card Density/Tree Card Density Preset"));
            Assert.Equal("3.3", Cfg(host, "Forest/Forest Density Multiplier"));
        }
    }
}
