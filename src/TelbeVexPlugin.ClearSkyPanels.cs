/*
 * Draws two text panels of an in-game diagnostic overlay and builds two short status strings for
 * it. One panel covers the clear-sky weather override and the other covers tree-card grounding,
 * duplicate suppression and biome routing. Both panels only read fields and config entries of the
 * partial plugin class and write none of them. Each one lists its rows in a string array and draws
 * them with Unity immediate-mode GUI calls, so they belong inside an OnGUI pass. Config entries
 * that are still null show as "?" or take a fallback, so the panels can draw before config
 * binding.
 */
using System;
using System.Globalization;
using BepInEx;
using UnityEngine;

namespace TelbeVex
{
    public sealed partial class TelbeVexPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Draws the clear-sky panel as a fixed 1380×520 box at the top-left corner. It reads the
        /// blend, fog, cloud and event fields and turns them into 20 text rows, ending with a
        /// one-line state verdict and a restore verdict.
        /// </summary>
        private void DrawRealClearSkiesPanel()
        {
            // Every row and the box are placed from this origin, so moving the panel only means
            // changing these two values.
            float x = 12f, y = 12f;
            GUI.Box(new Rect(x, y, 1380f, 520f), "New Horizons Treelines v4.6.31 -- Real Clear Skies Diagnostics (page 5/10)");
            // A config entry that is not yet bound counts as disabled, so the first state row
            // below reports the feature as inactive.
            bool enabled = _enableRealClearSkies != null && _enableRealClearSkies.Value;
            // A missing config entry falls back to NaturalWeatherAndOccasionalEvent rather than Disabled, so the panel
            // still reports the clear-sky state before config binding.
            ClearSkiesOperatingMode mode = _clearSkiesOperatingMode != null ? _clearSkiesOperatingMode.Value : ClearSkiesOperatingMode.NaturalWeatherAndOccasionalEvent;
            // Reports how far the current blend has moved toward its target, as a fraction. When
            // both values are within Small of zero there is nothing to move, so it reads 100%.
            // Otherwise the gap is divided by the target's size. With target 1 and current 0.25
            // this gives 1 − 0.75/1 ≈ 0.25, shown as 25%. With a target of 0 and a current of 0.5,
            // the gap divided by a near-zero denominator clamps to 0%.
            float transitionProgress = (Mathf.Abs(_clearSkyTargetBlend) < Small && Mathf.Abs(_clearSkyCurrentBlend) < Small) ? 1f : Mathf.Clamp01(1f - Mathf.Abs(_clearSkyTargetBlend - _clearSkyCurrentBlend) / Mathf.Max(Small, Mathf.Abs(_clearSkyTargetBlend) + Small));
            // A negative stored timestamp means no environment change was ever recorded. It
            // becomes −1 here, and the row below prints "never" for it.
            float secondsSinceChange = _lastClearSkyEnvironmentChangeRealtime >= 0f ? Time.realtimeSinceStartup - _lastClearSkyEnvironmentChangeRealtime : -1f;
            // The branches are checked in order and the first match wins. A disabled feature beats
            // Disabled mode, which beats an ineligible weather tier, which beats a failed restore
            // check. So Bad weather together with a failed restore shows as weather-not-eligible,
            // not as overridden.
            string activeState;
            if (!enabled) activeState = "CLEAR SKIES INACTIVE (feature disabled, legacy [Atmosphere] haze active)";
            else if (mode == ClearSkiesOperatingMode.Disabled) activeState = "CLEAR SKIES INACTIVE (Operating Mode = Disabled)";
            else if (_clearSkyTier == ClearSkyWeatherTier.Bad || _clearSkyTier == ClearSkyWeatherTier.SpecialBiome)
                activeState = "CLEAR SKIES INACTIVE-WEATHER-NOT-ELIGIBLE (" + _clearSkyPreservationReason + ")";
            else if (!_clearSkyRestoreOk) activeState = "CLEAR SKIES OVERRIDDEN (restore check failed -- see CLEAR SKY RESTORE below)";
            else activeState = "CLEAR SKIES ACTIVE (" + (_crystalClearEventActive ? "Crystal Clear event profile" : "ordinary clear/light profile") + ", blend " + _clearSkyCurrentBlend.ToString("F2", CultureInfo.InvariantCulture) + ")";

            // Array order is the on-screen row order. The final restore row needs both the fog and
            // the cloud restore flags. The active-state row above only checks the fog flag, so it
            // can read ACTIVE while the restore row reads VIOLATION.
            string[] lines = new[]
            {
                "Real Clear Skies enabled: " + (enabled ? "YES" : "no (legacy [Atmosphere] haze system active instead)") + " | Operating mode: " + mode,
                "Current environment name: " + _weatherName + " | Current biome: " + (string.IsNullOrEmpty(_clearSkyBiomeName) ? "unknown (GetCurrentBiome unavailable or no local player)" : _clearSkyBiomeName),
                "Weather classification: " + _weatherClassification + " -> tier " + _clearSkyTier + " | Preservation rule active: " + _clearSkyPreservationReason,
                "-- Crystal Clear occasional event --",
                "Allow occasional Crystal Clear: " + ((_allowOccasionalCrystalClearWeather != null && _allowOccasionalCrystalClearWeather.Value) ? "YES" : "no") + " | Chance per clear day: " + (_crystalClearChancePerClearDay != null ? (_crystalClearChancePerClearDay.Value * 100f).ToString("F0", CultureInfo.InvariantCulture) + "%" : "?") + " | Duration range: " + (_crystalClearMinimumDurationMinutes != null ? _crystalClearMinimumDurationMinutes.Value.ToString("F0", CultureInfo.InvariantCulture) : "?") + "-" + (_crystalClearMaximumDurationMinutes != null ? _crystalClearMaximumDurationMinutes.Value.ToString("F0", CultureInfo.InvariantCulture) : "?") + " min",
                "Event state: " + (_crystalClearEventActive ? "ACTIVE, " + (_crystalClearEventRemainingSecondsForDiagnostics / 60f).ToString("F1", CultureInfo.InvariantCulture) + " min remaining" : "not active") + " | Last day scheduling was evaluated: " + (_crystalClearScheduledForDay == int.MinValue ? "never" : _crystalClearScheduledForDay.ToString(CultureInfo.InvariantCulture)),
                "Crystal Clear multipliers (event only): fog " + (_crystalClearFogMultiplier != null ? _crystalClearFogMultiplier.Value.ToString("F2", CultureInfo.InvariantCulture) : "?") + " | haze " + (_crystalClearHorizonHazeMultiplier != null ? _crystalClearHorizonHazeMultiplier.Value.ToString("F2", CultureInfo.InvariantCulture) : "?") + " | tint " + (_crystalClearDistanceTintMultiplier != null ? _crystalClearDistanceTintMultiplier.Value.ToString("F2", CultureInfo.InvariantCulture) : "?"),
                "-- Blend / applied values --",
                "Clear-sky blend amount: " + _clearSkyCurrentBlend.ToString("F3", CultureInfo.InvariantCulture) + " | Target: " + _clearSkyTargetBlend.ToString("F3", CultureInfo.InvariantCulture) + " | Transition progress: " + (transitionProgress * 100f).ToString("F0", CultureInfo.InvariantCulture) + "%",
                "Original fog value: " + _savedFogDensity.ToString("F4", CultureInfo.InvariantCulture) + " | Applied fog value: " + _appliedFogDensity.ToString("F4", CultureInfo.InvariantCulture) + " | Fog multiplier: " + _clearSkyAppliedFogMultiplier.ToString("F2", CultureInfo.InvariantCulture),
                "Cloud control status: " + _cloudControlStatus,
                "Cloud original alpha (first target): " + _cloudOriginalAlphaForDiagnostics.ToString("F2", CultureInfo.InvariantCulture) + " | Applied opacity multiplier: " + _cloudAppliedOpacityMultiplier.ToString("F2", CultureInfo.InvariantCulture) + " | Target profile: " + (_crystalClearEventActive ? "Crystal " + (_crystalClearCloudOpacityMultiplier != null ? _crystalClearCloudOpacityMultiplier.Value.ToString("F2", CultureInfo.InvariantCulture) : "?") : "Clear " + (_clearWeatherCloudOpacityMultiplier != null ? _clearWeatherCloudOpacityMultiplier.Value.ToString("F2", CultureInfo.InvariantCulture) : "?")),
                "Native horizon-haze value (ClarityWeatherScale): " + ClarityWeatherScale().ToString("F3", CultureInfo.InvariantCulture) + " | New Horizons haze multiplier: " + _clearSkyAppliedHazeMultiplier.ToString("F2", CultureInfo.InvariantCulture),
                "New Horizons forest-tint multiplier: " + _clearSkyAppliedTintMultiplier.ToString("F2", CultureInfo.InvariantCulture) + " | Far forest darkness (effective): " + FarForestDarkness().ToString("F2", CultureInfo.InvariantCulture) + " | Far terrain darkness (effective): " + FarTerrainDarkness().ToString("F2", CultureInfo.InvariantCulture),
                "Mistlands preservation active: " + ((_preserveMistlandsMist != null && _preserveMistlandsMist.Value) ? "ON" : "off") + " | Storm preservation active: " + ((_preserveStormWeather != null && _preserveStormWeather.Value) ? "ON" : "off"),
                "Original values captured: " + (_hazeApplied ? "YES (fog " + _savedFogDensity.ToString("F4", CultureInfo.InvariantCulture) + ")" : "not currently applied"),
                "Last environment change: " + (secondsSinceChange < 0f ? "never" : secondsSinceChange.ToString("F1", CultureInfo.InvariantCulture) + "s ago"),
                "Last clear-sky exception: " + _lastClearSkyException,
                activeState,
                (_clearSkyRestoreOk && _cloudRestoreOk) ? "CLEAR SKY RESTORE OK (fog + complete cloud property blocks)" : "CLEAR SKY RESTORE VIOLATION",
            };
            // Each row is 20 px tall and starts 24 px below the box top so it clears the title.
            // The width is 1356 = 1380 − 2×12, which leaves a 12 px margin on each side.
            for (int i = 0; i < lines.Length; i++) GUI.Label(new Rect(x + 12f, y + 24f + i * 20f, 1356f, 20f), lines[i], _overlayStyle);
        }

        /// <summary>
        /// Draws the grounding panel in an 800 px tall box. Its rows report rejection counters, the
        /// worst observed errors, Plains and swamp routing, rendered-ground samples, and the
        /// mountain and Black Forest card sizes. Averages are divided by their sample count only
        /// when it is above zero, and show "n/a" otherwise. The width/height ratio is a ratio of
        /// the summed widths and heights, not a mean of per-card ratios. For cards of 10×20 and
        /// 30×40 it shows 40/60 ≈ 0.67 rather than 0.625.
        /// </summary>
        private void DrawStrictGroundingPanel()
        {
            float x = 12f, y = 12f;
            GUI.Box(new Rect(x, y, 1380f, 800f), "New Horizons Treelines v4.6.31 -- Cross-Biome Stacking / Strict Grounding (page 6/10)");
            // Each check passes when its config entry is still null. Each threshold has a 0.0001
            // tolerance, so a value set exactly at a limit such as 1.5 still passes despite float
            // rounding. A maximum unsupported span of 1.6, or a disabled open-water rejection,
            // makes the verdict fail. The ground-transform flag must hold in every case.
            bool strictGroundingHealthy =
                _groundTransformOk &&
                (_enableStrictFinalHeightmapValidation == null || _enableStrictFinalHeightmapValidation.Value) &&
                (_rejectGroundCardsOverOpenWater == null || _rejectGroundCardsOverOpenWater.Value) &&
                (_maximumUnsupportedSpan == null || _maximumUnsupportedSpan.Value <= 1.5f + 0.0001f) &&
                (_maxFinalGroundFloatingError == null || _maxFinalGroundFloatingError.Value <= 0.2f + 0.0001f) &&
                (_maxFinalGroundBurialError == null || _maxFinalGroundBurialError.Value <= 0.60f + 0.0001f);
            // The biome-routing verdict needs zero swamp wrong-biome rejections and a working
            // ground transform. The Black Forest verdict needs at least one crossed card, no
            // single-plane cards, and a worst ratio that is either still at its float.MaxValue
            // sentinel or at least the configured minimum minus 0.03. Without config, that floor
            // is 0.57. With a minimum of 0.60, a worst ratio of 0.58 passes. When the verdict
            // fails, the message names the first failing cause: first no crossed cards, then
            // single-plane cards, then the ratio floor.
            string[] lines = new[]
            {
                "Ground cards considered: " + _groundCardsConsidered + " | Accepted: " + _groundCardsAccepted,
                "Rejected floating: " + _groundCardsRejectedFloating + " | Rejected burial: " + _groundCardsRejectedBurial + " | Combined final rejects: " + _groundCardsRejectedFloatingOrBurial,
                "Rejected unsupported root/span: " + _groundCardsRejectedUnsupportedRoot + " | Rejected over open water: " + _groundCardsRejectedOpenWater + " | Rejected height variance: " + _groundCardsRejectedHeightVariance + " | Unsupported footprint: " + _noFloatRejectedVisibleLandRatio,
                "Cross-biome duplicates suppressed: " + _groundCardsDuplicatesSuppressed + " (Plains: " + _plainsDuplicatesSuppressed + ") | Enable Cross-Biome Duplicate Rejection: " + ((_enableCrossBiomeDuplicateRejection != null && _enableCrossBiomeDuplicateRejection.Value) ? "ON" : "off"),
                "Mixed/dedicated fallback conflicts: none possible by construction (GetCardBucket routes each candidate into exactly one bucket -- see IMPLEMENTATION_NOTES_v4.5.9.md)",
                "Boundary/normal chunk duplicate conflicts: none possible by construction (tuple-keyed by (size,x,z), see v4.5.5 audit) | Cache duplicate conflicts: " + _swampCacheTransformMismatches + " (swamp-tracked; see page 4)",
                "Pool stale-mesh conflicts (reset failures): " + _swampPoolResetFailures,
                "Nearest/last stacked-card violation: " + _lastStackedCardViolation,
                "Maximum base-height disagreement (suppressed duplicates): " + _maxBaseHeightDisagreement.ToString("F2", CultureInfo.InvariantCulture) + "m | Warning threshold: " + (_duplicateBaseHeightDifferenceWarning != null ? _duplicateBaseHeightDifferenceWarning.Value.ToString("F2", CultureInfo.InvariantCulture) : "?") + "m",
                "Maximum final world/heightmap error observed: " + _maxFinalWorldHeightmapError.ToString("F3", CultureInfo.InvariantCulture) + "m",
                "-- Plains-specific --",
                "Plains raw candidates: " + _plainsCandidates + " | Accepted tree cards: " + _plainsAccepted + " (no dedicated Plains atlas exists -- these render via the mixed atlas, see notes)",
                "Plains duplicates suppressed: " + _plainsDuplicatesSuppressed + " | Rejected ground variance/floating: " + _plainsCardsRejectedGroundError,
                "Plains maximum final ground error: " + _plainsMaxFinalGroundError.ToString("F3", CultureInfo.InvariantCulture) + "m | Plains stacked-card violations: " + _plainsStackedCardViolations,
                "Ground transform: " + _groundTransformDetail,
                "-- Biome routing (Part 8/9) --",
                "Final-biome resamples: " + _finalBiomeResamples + " | Biome changed after retry: " + _biomeChangedAfterRetry + " | Large cards split on uneven terrain: " + _groundCardsSplitOnUnevenTerrain,
                "Swamp wrong-biome rejections (final position left swamp): " + _swampWrongBiomeRejections + " | Swamp candidates rejected (no valid ground within inland retry distance): " + _swampCandidatesRejectedNoValidGround,
                (_swampWrongBiomeRejections == 0 && _groundTransformOk ? "BIOME ROUTING OK" : "BIOME ROUTING VIOLATION"),
                strictGroundingHealthy ? "STRICT GROUNDING OK" : "STRICT GROUNDING VIOLATION",
                "-- Rendered ground source (v4.6.10 Part 1) --",
                "Rendered ground source (last sample): " + _lastGroundedRenderedSource + " | Far-terrain mesh samples: " + _renderedGroundSourceFarMeshCount + " | Provider fallback (no tile yet): " + _renderedGroundSourceProviderFallbackCount + " | Native heightmap: " + _renderedGroundSourceNativeCount,
                "Rendered ground Y (last sample): " + _lastRenderedGroundY.ToString("F2", CultureInfo.InvariantCulture) + "m | Final visible-root Y: " + _lastFinalVisibleRootY.ToString("F2", CultureInfo.InvariantCulture) + "m | Final visible-root error: " + _lastFinalVisibleRootError.ToString("F3", CultureInfo.InvariantCulture) + "m (max observed " + _maxFinalVisibleRootErrorObserved.ToString("F3", CultureInfo.InvariantCulture) + "m)",
                "-- Manual vertical adjustment (v4.6.10 Part 2) --",
                "Global vertical adjustment: " + (_treeCardVerticalAdjustment != null ? _treeCardVerticalAdjustment.Value.ToString("F2", CultureInfo.InvariantCulture) : "?") + "m | Last applied (global+biome): " + _lastAppliedVerticalAdjustment.ToString("F2", CultureInfo.InvariantCulture) + "m",
                "Cards corrected downward: " + _cardsCorrectedDownward + " | Cards rejected after correction: " + _cardsRejectedAfterVerticalCorrection,
                "-- Mountain card scale (v4.6.24 visible dimensions) --",
                "Height multiplier: " + (_mountainTreeHeightMultiplier != null ? _mountainTreeHeightMultiplier.Value.ToString("F2", CultureInfo.InvariantCulture) : "?") + " | Width multiplier: " + (_mountainTreeWidthMultiplier != null ? _mountainTreeWidthMultiplier.Value.ToString("F2", CultureInfo.InvariantCulture) : "?") + " | Mountain vertical adjustment: " + (_mountainVerticalAdjustmentFinal != null ? _mountainVerticalAdjustmentFinal.Value.ToString("F2", CultureInfo.InvariantCulture) : "?") + "m",
                "Average generated height: " + (_mountainSizeSampleCount > 0 ? (_mountainHeightSampleSum / _mountainSizeSampleCount).ToString("F1", CultureInfo.InvariantCulture) : "n/a") + "m | Average generated width: " + (_mountainSizeSampleCount > 0 ? (_mountainWidthSampleSum / _mountainSizeSampleCount).ToString("F1", CultureInfo.InvariantCulture) : "n/a") + "m | Width/height ratio: " + (_mountainSizeSampleCount > 0 && _mountainHeightSampleSum > 0 ? (_mountainWidthSampleSum / _mountainHeightSampleSum).ToString("F2", CultureInfo.InvariantCulture) : "n/a") + " (samples " + _mountainSizeSampleCount + ")",
                "MOUNTAIN CARD DIMENSIONS: " + _mountainCardDimensionSample,
                "Mountain proportionally reduced on slopes: " + _mountainProportionallyReduced + " | Split on slopes: " + _mountainSplitOnSlopes + " | Minimum automatic scale: " + (_mountainMinimumAutomaticWidthScale != null ? _mountainMinimumAutomaticWidthScale.Value.ToString("F2", CultureInfo.InvariantCulture) : "?") + " | Visible-width cap: " + (_maximumMountainGroundCardWidth != null ? _maximumMountainGroundCardWidth.Value.ToString("F0", CultureInfo.InvariantCulture) : "?") + "m",
                "-- Full visible-edge slope grounding (v4.6.13 Task 1) --",
                "Full-edge cards tested: " + _slopeAwareCardsTested + " | Edge floating detected: " + _slopeAwareEdgeFloatingDetected + " | Width reduced: " + _slopeAwareWidthReduced + " | Split accepted: " + _slopeAwareSplitAccepted + " | Rejected after split: " + _slopeAwareRejectedAfterSplit,
                "Maximum final edge error observed: " + _slopeAwareMaxFinalEdgeError.ToString("F3", CultureInfo.InvariantCulture) + "m | Enable Slope-Aware Card Grounding: " + ((_enableSlopeAwareCardGrounding == null || _enableSlopeAwareCardGrounding.Value) ? "ON" : "off"),
                "-- Black Forest card geometry (v4.6.17) --",
                "Crossed-plane cards emitted: " + _blackForestCrossedCardsEmitted + " | Single-plane cards detected: " + _blackForestSinglePlaneCardsDetected + " | Rejected too thin: " + _blackForestRejectedTooThin,
                "Average final height: " + (_blackForestFinalCardSamples > 0 ? (_blackForestFinalHeightSum / _blackForestFinalCardSamples).ToString("F1", CultureInfo.InvariantCulture) : "n/a") + "m | Average final crown width: " + (_blackForestFinalCardSamples > 0 ? (_blackForestFinalWidthSum / _blackForestFinalCardSamples).ToString("F1", CultureInfo.InvariantCulture) : "n/a") + "m | Average final ratio: " + (_blackForestFinalCardSamples > 0 && _blackForestFinalHeightSum > 0 ? (_blackForestFinalWidthSum / _blackForestFinalHeightSum).ToString("F2", CultureInfo.InvariantCulture) : "n/a") + " (samples " + _blackForestFinalCardSamples + ")",
                "Worst final ratio observed: " + (_blackForestWorstFinalRatio < float.MaxValue ? _blackForestWorstFinalRatio.ToString("F2", CultureInfo.InvariantCulture) : "n/a") + " | Configured minimum: " + (_blackForestMinimumWidthToHeightRatio != null ? _blackForestMinimumWidthToHeightRatio.Value.ToString("F2", CultureInfo.InvariantCulture) : "?") + " | Proportionally reduced on slopes: " + _blackForestProportionallyReduced + " | Split on slopes: " + _blackForestSplitOnSlopes,
                "Atlas cell selection -- broad: " + _blackForestBroadCellSelections + " | standard: " + _blackForestStandardCellSelections + " | narrow: " + _blackForestNarrowCellSelections,
                "BLACK FOREST CARD DIMENSIONS: " + _blackForestPineDimensionSample,
                (_blackForestSinglePlaneCardsDetected == 0 && (_blackForestWorstFinalRatio >= float.MaxValue || _blackForestWorstFinalRatio >= (_blackForestMinimumWidthToHeightRatio != null ? _blackForestMinimumWidthToHeightRatio.Value - 0.03f : 0.57f)) && _blackForestCrossedCardsEmitted > 0)
                    ? "BLACK FOREST CARD GEOMETRY OK"
                    : "BLACK FOREST CARD GEOMETRY: " + (_blackForestCrossedCardsEmitted == 0 ? "no crossed cards observed yet" : (_blackForestSinglePlaneCardsDetected > 0 ? _blackForestSinglePlaneCardsDetected + " single-plane card(s) detected" : "ratio floor violated")),
            };
            // Uses the same row layout as the clear-sky panel: 20 px rows starting 24 px below the
            // box top, with 12 px side margins.
            for (int i = 0; i < lines.Length; i++) GUI.Label(new Rect(x + 12f, y + 24f + i * 20f, 1356f, 20f), lines[i], _overlayStyle);
        }

        /// <summary>
        /// Builds a suffix, starting with " | ", to append to a status line for the selected
        /// true-colour diagnostic target. It describes the shader or stage, the property, the value
        /// written and whether that value holds. Only the native terrain, far terrain, native fog,
        /// haze and tree-card cases read live state. The others return fixed text.
        /// </summary>
        private string BuildTrueColourDiagnosticDetail()
        {
            // With no bound config entry there is no selected target, so nothing is appended.
            if (_trueColourDiagnosticTarget == null) return string.Empty;
            switch (_trueColourDiagnosticTarget.Value)
            {
                // The applied flag decides whether the overwrite field reads "no observed" or
                // "target unavailable". The other fields are fixed wording.
                case TrueColourDiagnosticTarget.NativeTerrainMaterial:
                    return " | " + _nativeTerrainDiagnosticStatus +
                        " | Shader/material: live Heightmap renderer shared material" +
                        " | Property: renderer _Color property block" +
                        " | Value before: captured complete property block" +
                        " | Value written: RGBA(1,0.1,0.85,1)" +
                        " | One frame later: held while selected" +
                        " | Overwritten: " + (_nativeTerrainDiagnosticApplied ? "no observed" : "target unavailable") +
                        " | Restore: captured block";
                // There are two descriptions, depending on how far terrain is coloured. One is a
                // per-tile fallback texture with baked colour, which stays until the next rebuild.
                // The other is a shared full-resolution map whose _Color is driven each frame.
                case TrueColourDiagnosticTarget.NewHorizonsFarTerrain:
                    if (!UsesFullResolutionProviderTerrainColour())
                        return " | Target found: YES | Shader: Unlit/Texture or Legacy Shaders/Diffuse | Material: per-tile fallback texture (ComputeTerrainDisplayColor)" +
                            " | Property: baked RGB | Value before: provider biome colour | Value written: magenta during diagnostic rebuild" +
                            " | One frame later: static until rebuild | Overwritten: no";
                    return " | Target found: YES | Shader: Unlit/Texture or Legacy Shaders/Diffuse | Material: shared full-resolution provider terrain map" +
                        " | UV: global world/provider UV | Property: shared _Color | Value before: live weather/daylight colour" +
                        " | Value written: RGBA(1,0,0.9,1) | One frame later: held by UpdateSharedTerrainMaterialLighting | Overwritten: no";
                // Unity's ColorUtility.ToHtmlStringRGB prints the saved fog colour as six hex
                // digits with no leading '#' and no alpha. The held and overwritten fields come
                // from two separate flags, so both can be reported at once.
                case TrueColourDiagnosticTarget.NativeFogOutput:
                    return " | Target found: YES" +
                        " | Shader/material: RenderSettings native fog output" +
                        " | Property: fogColor" +
                        " | Value before: " + ColorUtility.ToHtmlStringRGB(_savedFogColour) +
                        " | Value written: RGBA(0,1,0.1,1)" +
                        " | One frame later: " + (_fogColourDiagnosticApplied ? "held green" : "restored") +
                        " | Overwritten: " + (_fogColourDiagnosticOverwritten ? "YES (late native/environment write observed before reapply)" : "no") +
                        " | Restore: captured fog colour";
                case TrueColourDiagnosticTarget.NewHorizonsTerrainTint:
                    return " | Target found: YES | Shader/material: New Horizons far-terrain tile texture | Stage: terrain-tint output | Value before: provider colour + forest tint | Value written: yellow where tint amount > 0 | One frame later: baked until rebuild | Overwritten: no";
                case TrueColourDiagnosticTarget.NewHorizonsHaze:
                    // The target is reported as found only when both the horizon-clarity and the
                    // haze-reduction settings are on.
                    return " | Target found: " + ((_enableHorizonClarity.Value && _reduceHorizonHaze.Value) ? "YES" : "NO (horizon clarity/haze disabled)") + " | Stage: New Horizons clarity/haze output | Value written: violet | One frame later: baked until rebuild | Overwritten: no";
                case TrueColourDiagnosticTarget.ForestTerrainTint:
                    return " | Target found: YES | Shader/material: New Horizons far-terrain tile texture | Stage: forest-density tint mask | Value written: orange where forest mask > 0 | One frame later: baked until rebuild | Overwritten: no";
                case TrueColourDiagnosticTarget.NewHorizonsTreeCardMaterials:
                    // The tree-card line reports a missing target when the shared atlas material
                    // has not been created.
                    return " | Target found: " + (_treeCardMaterial != null ? "YES" : "NO (atlas material unavailable)") +
                        " | Shader/material: shared tree/canopy/mountain/swamp atlas materials" +
                        " | Property: _Color | Value before: fresh shared RGB-lighting result" +
                        " | Value written: RGBA(0,0.9,1,a) | One frame later: held by continuous shared update" +
                        " | Overwritten: no";
            }
            // Enum values without a case above add nothing to the status line.
            return string.Empty;
        }

        /// <summary>
        /// Maps ambient luminance and the weather classification to a lighting-period label. The
        /// thresholds are checked in ascending order with strict less-than, so a value exactly on a
        /// boundary such as 0.25 falls into the next band.
        /// </summary>
        private string CurrentLightingPeriodName()
        {
            // The last ambient luminance stored for diagnostics is used, so the label follows
            // whatever value was last recorded, not a fresh sample.
            float a = _lastAmbientLuminanceForDiagnostics;
            // The string comparisons are ordinal and case-sensitive, so only exactly "light" and
            // "blocked" change the result.
            bool lightWeather = _weatherClassification == "light";
            bool storm = _weatherClassification == "blocked";
            // A storm overrides luminance completely. Even a bright 0.95 reading reports "Storm".
            if (storm) return "Storm";
            // Light weather only relabels the middle bands. At a = 0.6 it gives "Overcast" rather
            // than "Sunset", and at 0.2 "Overcast Night" rather than "Night". Below 0.10 and from
            // 0.75 upward the label ignores the weather.
            if (a < 0.10f) return "Night";
            if (a < 0.25f) return lightWeather ? "Overcast Night" : "Night";
            if (a < 0.50f) return lightWeather ? "Overcast" : "Twilight";
            if (a < 0.75f) return lightWeather ? "Overcast" : "Sunset";
            if (a < 0.90f) return "Late Afternoon";
            return "Bright Day";
        }
    }
}
