/*
 * Draws the plugin's immediate-mode GUI diagnostic panels (treeline, swamp cards, calibration
 * overlay and rendering state) and two calibration banners, and counts built forest chunks by
 * size. Each draw method reads state fields and config entries kept elsewhere in the partial
 * class. It formats numbers with the invariant culture so decimals don't depend on the player's
 * locale, then stacks one 20-pixel label row per string inside a fixed box. The three full-width
 * panels sit at y 12, 324 and 586 with heights 300, 250 and 280, so they can be drawn together
 * without overlapping. The banners share one lazily built GUIStyle, while the label rows need
 * _overlayStyle to exist. All GUI calls here are only valid during Unity's OnGUI pass.
 */
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace TelbeVex
{
    public sealed partial class TelbeVexPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Builds a verdict from the measured gap between the nearest enabled chunk edge and the
        /// handoff radius H, then prints 13 rows that fit inside the 300-pixel box (the last row
        /// ends 262 pixels down). For example, with H 1000 and tolerance 4, an edge at 1003 gives
        /// gap +3 and "STRICT OK". An edge at 1010 gives +10 and a gap verdict. An edge at 999.9
        /// gives -0.1, which is below -0.05, so the edge is reported 0.1m inside H.
        /// </summary>
        private void DrawTreelinePanel()
        {
            float x = 12f;
            float y = 12f;
            GUI.Box(new Rect(x, y, 1380f, 300f), "New Horizons Treelines v4.6.31 -- Native Treeline Diagnostics (page 2/10)");
            float nearestEdge = _nearestEnabledForestChunkEdge;
            float handoff = NativeTreelineHandoff();
            // float.MaxValue marks "no edge measured", so it becomes NaN here rather than a huge
            // positive gap that would read as a real distance.
            float gapBeyondH = nearestEdge < float.MaxValue ? (nearestEdge - handoff) : float.NaN;
            // Falls back to 4m when the config entry is not bound, so the verdict and the
            // tolerance row still have a value.
            float seamTolerance = _nativeTreelineSeamTolerance != null ? _nativeTreelineSeamTolerance.Value : 4f;
            string verdict;
            // NaN has to be tested first: every comparison with NaN is false, so without this
            // branch a missing edge would fall through to the final else and print "NaNm beyond
            // seam tolerance".
            if (float.IsNaN(gapBeyondH)) verdict = "TREELINE GAP (no enabled card edge currently measured)";
            else if (gapBeyondH < -0.05f) verdict = "TREELINE INSIDE CALIBRATION (edge " + (-gapBeyondH).ToString("F1", CultureInfo.InvariantCulture) + "m inside H)";
            else if (gapBeyondH <= seamTolerance) verdict = "STRICT TREELINE OK";
            else verdict = "TREELINE GAP (" + gapBeyondH.ToString("F1", CultureInfo.InvariantCulture) + "m beyond seam tolerance)";

            // Several rows derive their values instead of reading stored ones. The world-capped
            // extension is FinalForestRange minus H, so a 1800m range with H 1000 prints 800m.
            // Visible chunks are built minus inner-culled, clamped at 0 in case the culled counter
            // is ahead of the built count. Missing config entries print their fallback text
            // instead of throwing.
            string[] lines = new string[]
            {
                "Public name: New Horizons Treelines (development build v4.6.31)",
                "Native treeline mode: " + (_nativeTreelineMode != null ? _nativeTreelineMode.Value.ToString() : "AutoDetect") + " | source: " + _nativeTreeRangeSource,
                "Raw native radius: " + Mathf.RoundToInt(RawNativeTreelineRadius()) + "m | handoff offset " + (_nativeTreelineHandoffOffset != null ? _nativeTreelineHandoffOffset.Value : 0f).ToString("F0", CultureInfo.InvariantCulture) + "m => H " + Mathf.RoundToInt(handoff) + "m",
                "Strict enforcement: " + ((_enforceStrictCalibratedTreeline != null && _enforceStrictCalibratedTreeline.Value) ? "ON (O forced to 0)" : "off") + " | Seam overlap O: " + Mathf.RoundToInt(NativeTreelineSeamOverlap()) + "m | Seam tolerance: " + seamTolerance.ToString("F0", CultureInfo.InvariantCulture) + "m | Authoritative TreeStart: " + Mathf.RoundToInt(EffectiveTreeCardStart()) + "m",
                "Requested extension E: " + Mathf.RoundToInt(ExtensionDistance()) + "m | Final world-capped extension: " + Mathf.RoundToInt(FinalForestRange() - handoff) + "m",
                "Final outer boundary (H+E capped): " + Mathf.RoundToInt(FinalForestRange()) + "m | Provider/world clamp reason: " + RangeClampReason(),
                "Nearest enabled static card edge: " + (nearestEdge < float.MaxValue ? Mathf.RoundToInt(nearestEdge) + "m" : "none visible") + " | Measured handoff gap (edge - H): " + (float.IsNaN(gapBeyondH) ? "n/a" : (gapBeyondH >= 0f ? "+" : "") + gapBeyondH.ToString("F1", CultureInfo.InvariantCulture) + "m"),
                "Boundary chunk size: " + Mathf.RoundToInt(BoundaryTreelineChunkSize()) + "m (handoff band) | Normal chunk size: " + Mathf.RoundToInt(NormalForestChunkSize()) + "m",
                "Fixed chunks built: " + _forestChunkCount + " | Visible chunks: " + Mathf.Max(0, _forestChunkCount - _forestNearCulledChunkCount) + " | Inner-hidden: " + _forestNearCulledChunkCount + " | Outer-hidden: n/a (unloaded, not tracked live)",
                "Pending slider/H rebuild: " + (_pendingTreelineRebuildDebounce > 0f ? _pendingTreelineRebuildDebounce.ToString("F1", CultureInfo.InvariantCulture) + "s" : "none") + " | Last rebuild duration: " + (_rebuildTimingPending ? "in progress" : _lastRebuildDurationSeconds.ToString("F2", CultureInfo.InvariantCulture) + "s"),
                "Mixed cards emitted: " + CountTreeCards() + " | Canopy cards emitted: " + CountCanopyCards() + " | Swamp cards emitted: " + _swampAccepted + " | Swamp renderers enabled: " + _swampRenderersEnabled,
                (_staticPlacementOk ? "STATIC PLACEMENT OK" : "STATIC PLACEMENT: TRANSFORM MOVED (a chunk's root moved from its creation position)") + "  ||  " + verdict,
                "Calibration: " + ((_enableCalibrationMode != null && _enableCalibrationMode.Value) ? "gate ON" : "gate OFF (Enable Calibration Mode = false)") + " | mode active: " + (_calibrationModeActive ? "YES (" + _calibrationToggleKey.Value + " to exit)" : "no (" + (_calibrationToggleKey != null ? _calibrationToggleKey.Value.ToString() : "F9") + " to start)")
            };
            // Row i is placed 22 pixels below the box top plus 20 pixels per row, inset 12 pixels,
            // and drawn with the shared overlay style.
            for (int i = 0; i < lines.Length; i++)
                GUI.Label(new Rect(x + 12f, y + 22f + i * 20f, 1356f, 20f), lines[i], _overlayStyle);
        }

        /// <summary>
        /// Lays out swamp pipeline counters roughly in the order a candidate passes the filters,
        /// ending in accepted and emitted counts, live culling, and the dominant rejection reason.
        /// Two rows print _swampCandidates because, as their text states, this pipeline has no
        /// separate counter for those stages. The box starts at y 324, just below the treeline
        /// panel, which ends at 312.
        /// </summary>
        private void DrawSwampPanel()
        {
            float x = 12f;
            float y = 324f;
            GUI.Box(new Rect(x, y, 1380f, 250f), "Swamp Tree Card Diagnostics");
            string[] lines = new string[]
            {
                "Swamp atlas: " + _swampBiomeAtlasStatus + " (" + _swampBiomeAtlasShader + ") | Swamp material: " + (_swampBiomeCardMaterial != null ? "loaded (dedicated swamp textures)" : (_treeCardMaterial != null ? "MISSING -- using mixed atlas fallback" : "MISSING -- no fallback available")),
                "Raw candidates / biome matches: " + _swampCandidates + " (same counter -- biome is already known when a candidate is counted in this pipeline)",
                "Passed density/slope: " + _swampPassedDensity + " | Rejected threshold: " + _swampRejectedThreshold + " | Rejected slope: " + _swampRejectedSlope,
                "Passed inner/outer boundary: " + _swampCandidates + " (cells outside the boundary never reach biome sampling, so this is the same as raw candidates)",
                "No-floating attempts: " + _swampNoFloatAttempts + " | Rejected water: " + _swampRejectedWater + " | visible-land ratio: " + _swampRejectedVisibleLandRatio + " | coastline: " + _swampRejectedCoastline,
                "Rejected support/ground-lock: " + _swampRejectedSupport + " | Rejected final floating: " + _swampRejectedFinalFloating,
                "Root anchor rejected (total): " + _swampRejectedRootAnchor + " | dry ratio: " + _swampRejectedRootDryRatio + " | water channel: " + _swampRejectedWaterChannel,
                "Accepted: " + _swampAccepted + " | Cards emitted (tree-card plane count): " + _closeSwampEmitted,
                "Chunks built with swamp content: " + _swampChunksBuilt + " | Renderers created: " + _swampRenderersCreated + " | Renderers enabled now: " + _swampRenderersEnabled,
                "Inner-culled (live): " + _swampInnerCulled + " | Outer-culled (live): " + _swampOuterCulled,
                "Dominant swamp rejection reason: " + DominantSwampRejectionReason()
            };
            // Eleven rows end 242 pixels down, inside the 250-pixel box.
            for (int i = 0; i < lines.Length; i++)
                GUI.Label(new Rect(x + 12f, y + 22f + i * 20f, 1356f, 20f), lines[i], _overlayStyle);
        }

        /// <summary>
        /// Shows a centred banner with the guide radius and the adjust, save and exit keys while
        /// calibration is active. The banner style is created on first use and cached in a field
        /// shared with the gate warning, so whichever banner draws first builds it. Creation has to
        /// happen here, inside the GUI pass, because GUI.skin is read.
        /// </summary>
        private void DrawCalibrationActivationBanner()
        {
            if (_calibrationBannerStyle == null)
            {
                _calibrationBannerStyle = new GUIStyle(GUI.skin.box);
                _calibrationBannerStyle.fontSize = 22;
                _calibrationBannerStyle.normal.textColor = new Color(1f, 0.85f, 0.1f, 1f);
                _calibrationBannerStyle.wordWrap = true;
            }
            float w = 620f;
            float h = 190f;
            // Centres the 620-pixel box horizontally; on a 1920-wide screen x is (1920 - 620) / 2
            // = 650.
            float x = (Screen.width - w) * 0.5f;
            float y = 60f;
            string text = "NEW HORIZONS TREELINE CALIBRATION ACTIVE\n\n" +
                "Guide radius: " + Mathf.RoundToInt(_calibrationRadius) + " metres\n\n" +
                "Use " + KeyLabel(_calibrationToggleKey) + " to exit\n" +
                "Use " + KeyLabel(_calibrationIncrease1mKey) + "/" + KeyLabel(_calibrationDecrease1mKey) + " to adjust by 1m\n" +
                "Use " + KeyLabel(_calibrationDecrease5mKey) + " and " + KeyLabel(_calibrationIncrease5mKey) + " to adjust by 5m\n" +
                "Use " + KeyLabel(_calibrationDecrease25mKey) + " and " + KeyLabel(_calibrationIncrease25mKey) + " to adjust by 25m\n" +
                "Press " + KeyLabel(_calibrationSaveKey) + " to save";
            GUI.Box(new Rect(x, y, w, h), text, _calibrationBannerStyle);
        }

        /// <summary>
        /// Shows the same centred banner slot in red when calibration is requested but disabled in
        /// config. It sits at the same position as the activation banner, so the two occupy one
        /// spot.
        /// </summary>
        private void DrawCalibrationGateWarningBanner()
        {
            if (_calibrationBannerStyle == null)
            {
                _calibrationBannerStyle = new GUIStyle(GUI.skin.box);
                _calibrationBannerStyle.fontSize = 22;
                _calibrationBannerStyle.normal.textColor = new Color(1f, 0.85f, 0.1f, 1f);
                _calibrationBannerStyle.wordWrap = true;
            }
            // Copies the cached style before recolouring it so the shared yellow banner style is
            // not turned red. The copy is allocated again on every call.
            GUIStyle warnStyle = new GUIStyle(_calibrationBannerStyle);
            warnStyle.normal.textColor = new Color(1f, 0.35f, 0.25f, 1f);
            float w = 620f;
            float h = 90f;
            float x = (Screen.width - w) * 0.5f;
            float y = 60f;
            string text = "Calibration is disabled in the CFG.\n" +
                "Set Enable Calibration Mode = true.";
            GUI.Box(new Rect(x, y, w, h), text, warnStyle);
        }

        /// <summary>
        /// Draws a compact calibration help box anchored near the bottom of the screen, listing the
        /// guide origin, any recorded directional-sample statistics, and key bindings. It draws
        /// nothing until _overlayStyle exists.
        /// </summary>
        private void DrawCalibrationOverlay()
        {
            if (_overlayStyle == null)
                return;
            // Keeps the box 250 pixels above the bottom edge but never above y 12. A 1080-pixel
            // screen gives 830, and a 200-pixel screen gives 12.
            float y = Mathf.Max(12f, Screen.height - 250f);
            GUI.Box(new Rect(12f, y, 680f, 230f),
                "Native Treeline Calibration (diagnostic only -- New Horizons cards hidden)");
            CalibrationSampleStats stats;
            // Stats come back only when samples exist. Without them the row prompts for a sample
            // and the suggested radius is left empty.
            bool haveStats = TryComputeCalibrationSampleStats(out stats);
            string sampleStats = haveStats
                ? "Samples " + stats.Count + " | min " + Mathf.RoundToInt(stats.Min) + "m max " + Mathf.RoundToInt(stats.Max) + "m median " + Mathf.RoundToInt(stats.Median) + "m | P25 " + Mathf.RoundToInt(stats.P25) + "m P75 " + Mathf.RoundToInt(stats.P75) + "m | MAD " + stats.MedianAbsoluteDeviation.ToString("F1", CultureInfo.InvariantCulture) + "m | coverage " + Mathf.RoundToInt(stats.DirectionalCoverageDegrees) + " deg"
                : "No directional samples recorded yet (optional -- " + (_calibrationRecordSampleKey != null ? _calibrationRecordSampleKey.Value.ToString() : "R") + " to record one facing a dense forest edge)";
            // The 25th percentile is offered as the suggested radius, so a quarter of recorded
            // edge samples lie at or below it; the text calls this the conservative choice.
            string suggested = haveStats
                ? " | Suggested conservative radius (P25): " + Mathf.RoundToInt(stats.P25) + "m"
                : "";
            string[] lines = new string[]
            {
                "Guide radius: " + Mathf.RoundToInt(_calibrationRadius) + "m | Guide points: " + _calibrationGuidePointCount + " | Origin mode: " + _calibrationOriginMode,
                "Origin: " + _lastCalibrationGuideOrigin.x.ToString("F0", CultureInfo.InvariantCulture) + " / " + _lastCalibrationGuideOrigin.y.ToString("F0", CultureInfo.InvariantCulture) + " / " + _lastCalibrationGuideOrigin.z.ToString("F0", CultureInfo.InvariantCulture),
                sampleStats + suggested,
                "+-1m: " + KeyLabel(_calibrationIncrease1mKey) + "/" + KeyLabel(_calibrationDecrease1mKey) + "  +-5m: " + KeyLabel(_calibrationIncrease5mKey) + "/" + KeyLabel(_calibrationDecrease5mKey) + "  +-25m: " + KeyLabel(_calibrationIncrease25mKey) + "/" + KeyLabel(_calibrationDecrease25mKey),
                "Save: " + KeyLabel(_calibrationSaveKey) + " (writes Native Treeline Calibrated Radius + switches mode to ManualCalibrated, no rebuild needed) | Reset: " + KeyLabel(_calibrationResetKey),
                "Record sample: " + KeyLabel(_calibrationRecordSampleKey) + " | Clear samples: " + KeyLabel(_calibrationClearSamplesKey) + " | Exit calibration: " + KeyLabel(_calibrationToggleKey)
            };
            // Rows step 20 pixels but each label is 40 pixels tall, giving long lines room for a
            // wrapped second line.
            for (int i = 0; i < lines.Length; i++)
                GUI.Label(new Rect(24f, y + 22f + i * 20f, 656f, 40f), lines[i], _overlayStyle);
        }

        /// <summary>
        /// Reports whether calibration is enabled and active, the guide object's and LineRenderer's
        /// live state, terrain sampling results, material and shader, config values, and how long
        /// ago the guide was rebuilt. It sits at y 586, below the swamp panel, which ends at 574.
        /// </summary>
        private void DrawCalibrationDiagnosticsPanel()
        {
            float x = 12f;
            float y = 586f;
            GUI.Box(new Rect(x, y, 1380f, 280f), "Calibration Activation & Rendering Diagnostics");
            bool cfgEnabled = _enableCalibrationMode != null && _enableCalibrationMode.Value;
            bool guideObjectExists = _calibrationGuideObject != null;
            // Short-circuits on the existence check, so a missing or destroyed guide object (which
            // Unity's null comparison treats as null) is never queried for activeInHierarchy.
            bool guideActiveInHierarchy = guideObjectExists && _calibrationGuideObject.activeInHierarchy;
            bool rendererExists = _calibrationGuideRenderer != null;
            bool rendererEnabled = rendererExists && _calibrationGuideRenderer.enabled;
            string materialName = _calibrationGuideMaterial != null ? _calibrationGuideMaterial.name : "null";
            // Prints the material colour as eight hex digits, RGBA, with no leading '#'.
            string colorHex = _calibrationGuideMaterial != null ? ColorUtility.ToHtmlStringRGBA(_calibrationGuideMaterial.color) : "n/a";
            // A negative stored rebuild time marks "never rebuilt" and is carried through as -1,
            // which the row prints as "never". Otherwise the age is the realtime clock minus the
            // stored time.
            float guideAgeSeconds = _lastCalibrationGuideRebuildRealtime >= 0f ? Time.realtimeSinceStartup - _lastCalibrationGuideRebuildRealtime : -1f;
            string[] lines = new string[]
            {
                "Calibration CFG enabled: " + (cfgEnabled ? "YES" : "NO") + " | Calibration active: " + (_calibrationModeActive ? "YES" : "no") + " | Toggle key detected this frame: " + (_calibrationToggleKeyDetectedThisFrame ? "YES" : "no") + " | Toggle key: " + KeyLabel(_calibrationToggleKey),
                "Calibration origin mode: " + _calibrationOriginMode + " | Origin X/Y/Z: " + _lastCalibrationGuideOrigin.x.ToString("F1", CultureInfo.InvariantCulture) + " / " + _lastCalibrationGuideOrigin.y.ToString("F1", CultureInfo.InvariantCulture) + " / " + _lastCalibrationGuideOrigin.z.ToString("F1", CultureInfo.InvariantCulture) + " | Calibration radius: " + Mathf.RoundToInt(_calibrationRadius) + "m",
                "Guide GameObject exists: " + (guideObjectExists ? "YES" : "no") + " | Guide active in hierarchy: " + (guideActiveInHierarchy ? "YES" : "no") + " | LineRenderer exists: " + (rendererExists ? "YES" : "no") + " | LineRenderer enabled: " + (rendererEnabled ? "YES" : "no"),
                "Guide point count: " + _calibrationGuidePointCount + " | Valid terrain samples: " + _calibrationValidSamples + " | Failed terrain samples: " + _calibrationFailedSamples,
                "Sampled height min/max: " + (float.IsNaN(_calibrationMinSampledHeight) ? "n/a" : _calibrationMinSampledHeight.ToString("F1", CultureInfo.InvariantCulture)) + " / " + (float.IsNaN(_calibrationMaxSampledHeight) ? "n/a" : _calibrationMaxSampledHeight.ToString("F1", CultureInfo.InvariantCulture)),
                "Guide material: " + materialName + " | Guide shader: " + _calibrationGuideShaderName + " | Guide colour (RGBA hex): " + colorHex,
                "Guide line width: " + (_calibrationGuideLineWidth != null ? _calibrationGuideLineWidth.Value.ToString("F1", CultureInfo.InvariantCulture) : "?") + "m | Guide height offset: " + (_calibrationGuideHeightOffset != null ? _calibrationGuideHeightOffset.Value.ToString("F1", CultureInfo.InvariantCulture) : "?") + "m",
                "Vertical marker count: " + _calibrationMarkerRenderers.Count + " (+1 facing marker) | Show markers: " + ((_showCalibrationVerticalMarkers != null && _showCalibrationVerticalMarkers.Value) ? "ON" : "OFF") + " | Marker height: " + (_calibrationMarkerHeight != null ? _calibrationMarkerHeight.Value.ToString("F0", CultureInfo.InvariantCulture) : "?") + "m",
                "Test guide enabled: " + ((_showCalibrationTestGuide != null && _showCalibrationTestGuide.Value) ? "YES (radius " + (_calibrationTestGuideRadius != null ? Mathf.RoundToInt(_calibrationTestGuideRadius.Value).ToString(CultureInfo.InvariantCulture) : "?") + "m)" : "no"),
                "Last guide rebuild: " + (guideAgeSeconds < 0f ? "never" : guideAgeSeconds.ToString("F1", CultureInfo.InvariantCulture) + "s ago"),
                "Last calibration exception: " + _lastCalibrationException
            };
            // Eleven rows end 242 pixels down, inside the 280-pixel box.
            for (int i = 0; i < lines.Length; i++)
                GUI.Label(new Rect(x + 12f, y + 22f + i * 20f, 1356f, 20f), lines[i], _overlayStyle);
        }

        /// <summary>
        /// Counts the built forest chunks by size: boundary-treeline size, normal forest
        /// size, and all other sizes.
        /// </summary>
        private void ComputeForestChunkTierCounts(out int boundaryCount, out int normalCount, out int farCount)
        {
            // Counters start at zero, so an empty tile map returns all zeros.
            boundaryCount = 0;
            normalCount = 0;
            farCount = 0;
            // Both reference sizes are read once before the loop, so every chunk is compared
            // against the same values.
            float boundarySize = BoundaryTreelineChunkSize();
            float normalSize = NormalForestChunkSize();
            foreach (ForestTile tile in _forestTiles.Values)
            {
                for (int i = 0; i < tile.Chunks.Count; i++)
                {
                    // Sizes are compared within half a metre rather than exactly, to tolerate
                    // float rounding in stored chunk sizes.
                    float size = tile.Chunks[i].Size;
                    // Boundary size is tested first, so when the two reference sizes are within
                    // 0.5m of each other, matching chunks count as boundary. With sizes 64 and
                    // 128, a 64m chunk counts as boundary, a 128m chunk as normal, and a 256m
                    // chunk as far.
                    if (Mathf.Abs(size - boundarySize) < 0.5f)
                        boundaryCount++;
                    else if (Mathf.Abs(size - normalSize) < 0.5f)
                        normalCount++;
                    else
                        farCount++;
                }
            }
        }
    }
}
