/*
 * Checks the plug-in's changes to global render state and their undoing through full host runs.
 * Each test starts a fresh host and waits frame by frame for the fog or tile condition, then
 * changes weather, config or key input. Each test then checks that the fog density, the camera far
 * clip and the objects the plug-in made go back to the host's values. Fog is read from Unity's
 * global RenderSettings.
 */
using System;
using System.IO;
using System.Linq;
using TelbeVex.Example;
using UnityEngine;
using Xunit;

namespace TelbeVex.Tests
{
    /// <summary>Fog and clear skies, the native envelope and far clip, teardown.</summary>
    public sealed class RenderStateTests : PluginTests
    {
        /// <summary>
        /// This is the host scene's own fog density, asserted straight after Start, before the
        /// plug-in has changed it.
        /// </summary>
        private const float GameFog = 0.01f;

        [Fact]
        public void ClearWeatherThinsTheFogStormsKeepItAndDisablingRestoresIt()
        {
            Host host = Fast(NewHost());
            host.Start();
            Assert.Equal(GameFog, RenderSettings.fogDensity);
            // Clear weather should bring the density below half the game value within 900 frames.
            Assert.True(host.RunUntil(() => RenderSettings.fogDensity < GameFog * 0.5f, 900), "clear fog " + RenderSettings.fogDensity);
            Assert.True(RenderSettings.fog);

            // The storm is scheduled for the next frame. Two frames later the game's density must
            // be back, to five decimals.
            host.WeatherAt(host.Frame + 1, "ThunderStorm");
            host.RunFrames(2);
            Assert.Equal(GameFog, RenderSettings.fogDensity, 5);

            host.WeatherAt(host.Frame + 1, "Clear");
            Assert.True(host.RunUntil(() => RenderSettings.fogDensity < GameFog * 0.5f, 900), "clear fog again " + RenderSettings.fogDensity);

            host.SetConfig("General", "Enabled", "false");
            // F6 after the cfg edit applies Enabled=false, which must restore fog and hide every
            // card and terrain renderer.
            host.Press(KeyCode.F6);
            host.RunFrames(2);
            Assert.Equal(GameFog, RenderSettings.fogDensity, 5);
            Assert.True(RenderSettings.fog);
            Assert.DoesNotContain(TreeCards().Concat(TerrainTiles()), f => Shown(f.GetComponent<MeshRenderer>()));
            AssertHealthy(host);
        }

        [Fact]
        public void RenderLimitsSetTheExclusionAndTreelineAndTheFarClipIsRaisedAndRestored()
        {
            Host host = NewHost(null, "render_limits");
            string renderLimits = Path.Combine(host.BepInExFolder, "config", "render_limits.cfg");
            // The file gives 30 generated zones and a 300 m tree view distance, which produce the
            // logged 2112 m exclusion and the 284 m continuity start.
            File.WriteAllLines(renderLimits, new[] { "[General]", "Generated zones = 30", "Loaded zones = 20", "Tree View Distance = 300" });
            host.SetConfig("Files", "Render Limits Config File", renderLimits);
            host.SetConfig("Native Treeline", "Native Treeline Mode", "AutoDetect");
            host.SetConfig("General", "Quality Preset", "Balanced");
            host.SetConfig("Startup Performance Safety", "Enable Startup Hitch Guard", "false");
            host.SetConfig("Forest", "Enabled", "false");
            host.Start();
            Assert.True(host.RunUntil(() => TerrainTiles().Count >= 20, 1500), TerrainTiles().Count + " terrain tiles");

            // 30 zones * 64 m + 64 m + 128 m padding = 2112 m; H = 300 m, so cards start at H - O = 284 m.
            Assert.True(host.LogContains("Visual exclusion 2112m. Forest Continuity 284-2300m."));
            Assert.All(TerrainTiles(), tile =>
            {
                Vector3 corner = tile.transform.position;
                // Clamping 0 into each tile's 700 m span gives the tile point nearest the origin,
                // so every part of the tile must lie at least 2112 m away.
                float x = Mathf.Clamp(0f, corner.x, corner.x + 700f);
                float z = Mathf.Clamp(0f, corner.z, corner.z + 700f);
                Assert.True(Mathf.Sqrt(x * x + z * z) >= 2112f, "terrain tile inside the exclusion at " + corner);
            });
            Assert.Equal(20000f, host.MainCamera.farClipPlane);

            host.SetConfig("Camera", "Extend Main Camera Far Clip", "false");
            host.Press(KeyCode.F6);
            host.RunFrames(30);
            // With the extension turned off, the far clip must return to the host's 1000 m within
            // 30 frames.
            Assert.Equal(1000f, host.MainCamera.farClipPlane);
            AssertHealthy(host);
        }

        [Fact]
        public void OnDestroyRemovesEverythingAndRestoresFogAndFarClip()
        {
            Host host = Fast(NewHost());
            host.SetConfig("Native Treeline Calibration", "Enable Calibration Mode", "true");
            host.Start();
            // Teardown is tested only after cards are shown and the fog is thinned, so there is
            // state to restore.
            Assert.True(host.RunUntil(() => TreeCards().Any(f => Shown(f.GetComponent<MeshRenderer>())) && RenderSettings.fogDensity < GameFog, 4000), "nothing built");
            host.Press(KeyCode.F9);
            host.RunFrames(2);
            Assert.NotEmpty(Resources.FindObjectsOfTypeAll<LineRenderer>());
            Assert.Equal(20000f, host.MainCamera.farClipPlane);

            RestoreReport report = host.DestroyPlugin();
            Assert.True(report.PluginDestroyed);
            Assert.True(report.FogRestored, report.ToString());
            Assert.True(report.FarClipRestored, report.ToString());
            Assert.Equal(0, report.RootsLeft);
            Assert.Equal(0, report.RenderersLeft);
            // No GameObject named with either prefix may survive. No Mesh, Material or Texture2D
            // may remain anywhere in the scene, so every such asset the plug-in made must be
            // destroyed.
            Assert.DoesNotContain(Resources.FindObjectsOfTypeAll<GameObject>(), g => g.name.StartsWith("TelbeVex", StringComparison.Ordinal) || g.name.StartsWith("NewHorizons", StringComparison.Ordinal));
            Assert.Empty(Resources.FindObjectsOfTypeAll<Mesh>());
            Assert.Empty(Resources.FindObjectsOfTypeAll<Material>());
            Assert.Empty(Resources.FindObjectsOfTypeAll<Texture2D>());
            Assert.Empty(host.Exceptions);
            Assert.Empty(host.EngineExceptions);
        }
    }
}
