/*
 * Exercises the plug-in's on-screen controls through a fast Host: the treeline calibration guide
 * and its keys, the F8 diagnostics overlay and its pages, and diagnostic switches that log card
 * bases and tint terrain. Results are read back from LineRenderer guides found through Resources,
 * from the overlay text, from log lines and from the saved config.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using TelbeVex.Example;
using UnityEngine;
using Xunit;

namespace TelbeVex.Tests
{
    /// <summary>Treeline calibration, the F8 overlay, diagnostics.</summary>
    public sealed class ControlTests : PluginTests
    {
        /// <summary>
        /// Measures a guide by averaging the Flat distance of each of its points from the origin.
        /// Single fails the test if there is no guide of that name, or more than one.
        /// </summary>
        private static float GuideRadius(string name = "NewHorizonsTreeline_CalibrationGuide")
        {
            LineRenderer guide = Resources.FindObjectsOfTypeAll<LineRenderer>().Single(l => l.gameObject.name == name);
            return Enumerable.Range(0, guide.positionCount).Average(i => Flat(guide.GetPosition(i), Vector3.zero));
        }

        [Fact]
        public void CalibrationKeysMoveTheGuideAndReturnSavesTheRadius()
        {
            Host host = Fast(NewHost());
            host.SetConfig("Native Treeline Calibration", "Enable Calibration Mode", "true");
            host.Start();
            Assert.True(host.RunUntil(() => host.LogContains("World provider ready"), 30));

            host.Press(KeyCode.F9);
            host.RunFrames(1);
            Assert.True(host.LogContains("Calibration ACTIVE (guide radius 215m)."));
            Assert.Contains(host.Overlay, text => text.Contains("NEW HORIZONS TREELINE CALIBRATION ACTIVE"));
            Assert.Equal(215f, GuideRadius(), 0);
            LineRenderer guide = Resources.FindObjectsOfTypeAll<LineRenderer>().Single(l => l.gameObject.name == "NewHorizonsTreeline_CalibrationGuide");
            // The guide line is drawn 5 m above the ground, compared at zero decimal places.
            Assert.Equal(Ground + 5f, guide.GetPosition(0).y, 0);

            // These six radius keys move the guide from 215 m to 269 m, a net gain of 54 m; the
            // two Period presses alone add 50 m.
            foreach (KeyCode key in new[] { KeyCode.Period, KeyCode.Period, KeyCode.RightBracket, KeyCode.Equals, KeyCode.Minus, KeyCode.Minus })
            {
                host.Press(key);
                host.RunFrames(1);
            }
            Assert.Equal(269f, GuideRadius(), 0);
            // Return saves the radius and switches the treeline mode to ManualCalibrated.
            host.Press(KeyCode.Return);
            host.RunFrames(1);
            Assert.Equal("269", host.ReadConfig("Native Treeline", "Native Treeline Calibrated Radius"));
            Assert.Equal("ManualCalibrated", host.ReadConfig("Native Treeline", "Native Treeline Mode"));
            Assert.True(host.LogContains("Saved Native Treeline Calibrated Radius = 269m"));

            // The close-range test guide turned off and on again is drawn again in full.
            foreach (bool show in new[] { true, false, true })
            {
                SetEntry(host.Plugin, "_showCalibrationTestGuide", show);
                host.RunFrames(1);
            }
            Assert.Equal(50f, GuideRadius("NewHorizonsTreeline_CalibrationTestGuide"), 0);

            host.Press(KeyCode.F9);
            host.RunFrames(1);
            Assert.True(host.LogContains("Calibration INACTIVE."));
            // Leaving calibration must remove the guides, so no LineRenderer may remain.
            Assert.Empty(Resources.FindObjectsOfTypeAll<LineRenderer>());
            AssertHealthy(host);

            // With the gate off, F9 only shows the warning banner.
            host = Fast(NewHost());
            host.Start();
            host.RunFrames(2);
            host.Press(KeyCode.F9);
            host.RunFrames(1);
            Assert.Contains(host.Overlay, text => text.Contains("Calibration is disabled in the CFG."));
            Assert.True(host.LogContains("Calibration toggle key pressed but Enable Calibration Mode is false"));
            Assert.Empty(Resources.FindObjectsOfTypeAll<LineRenderer>());
            Assert.Equal("false", host.ReadConfig("Native Treeline Calibration", "Enable Calibration Mode"));
            AssertHealthy(host);
        }

        [Fact]
        public void F8ShowsTheOverlayPageKeysTurnTheTenPagesAndF8HidesIt()
        {
            Host host = Fast(NewHost());
            host.Start();
            host.RunFrames(3);
            Assert.Empty(host.Overlay);

            host.Press(KeyCode.F8);
            host.RunFrames(1);
            Assert.StartsWith("New Horizons Treelines v4.6.31", host.Overlay[0]);
            Assert.Contains("Page 1/10", host.Overlay[0]);
            Assert.Equal("True", host.ReadConfig("Diagnostics", "Show F8 Debug Overlay"), ignoreCase: true);

            // Each page is captured as one joined string, so ten distinct strings prove that
            // PageDown reached ten different pages.
            string[] pages = new string[10];
            pages[0] = string.Join("\n", host.Overlay);
            for (int page = 1; page < 10; page++)
            {
                host.Press(KeyCode.PageDown);
                host.RunFrames(1);
                pages[page] = string.Join("\n", host.Overlay);
                Assert.True(host.Overlay.Count > 3, "page " + (page + 1) + " nearly empty");
            }
            Assert.Contains("page 2/10", pages[1]);
            Assert.Equal(10, pages.Distinct().Count());
            // An eleventh PageDown wraps to page 1, and PageUp from there wraps back to page 10,
            // whose first line must match.
            host.Press(KeyCode.PageDown);
            host.RunFrames(1);
            Assert.Contains("Page 1/10", host.Overlay[0]);
            host.Press(KeyCode.PageUp);
            host.RunFrames(1);
            Assert.Equal(pages[9].Split('\n')[0], host.Overlay[0]);

            host.Press(KeyCode.F8);
            host.RunFrames(1);
            Assert.Empty(host.Overlay);
            Assert.Equal("False", host.ReadConfig("Diagnostics", "Show F8 Debug Overlay"), ignoreCase: true);
            AssertHealthy(host);
        }

        [Fact]
        public void DiagnosticSwitchesAddTheirLogLinesAndTints()
        {
            Host host = Fast(NewHost());
            host.SetConfig("Debug Visibility", "Debug Draw Card Bases", "true");
            host.SetConfig("Diagnostics", "Forest Proof Diagnostic", "true");
            host.SetConfig("True Colour Distant Land", "True Colour Diagnostic Target", "NewHorizonsFarTerrain");
            host.Start();
            // Captures the x, y and z of each card base position from its log line.
            Regex cardBase = new Regex(@"^Card base \w+ pos=\((-?[\d.]+),(-?[\d.]+),(-?[\d.]+)\) width=");
            // Waits up to 4000 frames for at least 40 card base lines.
            Assert.True(host.RunUntil(() => host.Log.Count(line => cardBase.IsMatch(line.Text)) >= 40, 4000), "no card base lines");

            foreach (Match match in host.Log.Select(line => cardBase.Match(line.Text)).Where(m => m.Success))
            {
                Vector3 position = new Vector3(
                    float.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture),
                    float.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture),
                    float.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture));
                // Each base must sit on the ground, no more than 1.5 m below it, at a horizontal
                // distance between 198 m and 779 m, and outside any lake.
                Assert.InRange(position.y, Ground - 1.5f, Ground + 0.1f);
                Assert.InRange(Flat(position, Vector3.zero), 199f - 1f, 715f + 64f);
                Assert.False(InLake(position.x, position.z));
            }
            Assert.Contains(host.Log, line => line.Text.StartsWith("Diagnostic map sample at anchor: ", StringComparison.Ordinal) && line.Text.EndsWith("preset=VeryLow.", StringComparison.Ordinal));

            Assert.NotEmpty(TerrainTiles());
            // The NewHorizonsFarTerrain diagnostic target must tint every far terrain tile: its
            // centre pixel must be magenta, with high red and blue and almost no green.
            Assert.All(TerrainTiles(), tile =>
            {
                Texture2D texture = (Texture2D)tile.GetComponent<MeshRenderer>().sharedMaterial.mainTexture;
                Color pixel = texture.GetPixel(texture.width / 2, texture.height / 2);
                Assert.True(pixel.r > 0.95f && pixel.g < 0.05f && pixel.b > 0.85f, "terrain not magenta: " + pixel);
            });
            AssertHealthy(host);
        }
    }
}
