/*
 * Checks at run time that the quality presets and the configuration defaults match a fixed
 * contract, and reports each mismatch through PresetContractViolation. RunPresetContractValidation
 * first resets the shared _presetContractValid and _presetContractFailureDetail fields. It then
 * checks the public field set of PresetRuntimeProfile and compares 185 Config.Bind defaults
 * through the PresetDefaultCheck overloads. Next it requires every preset to produce the same
 * invariant signature. Last, it checks each preset's derived ranges and workload numbers against
 * parallel tables of expected values and logs a success line for each preset that raised nothing.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace TelbeVex
{
    public sealed partial class TelbeVexPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Runs every check in sequence and does not stop at the first mismatch, so one call can
        /// report many violations. Each violation goes through PresetContractViolation and nothing
        /// is returned.
        /// </summary>
        private void RunPresetContractValidation()
        {
            // Resetting both fields here lets a second run start clean. The per-preset pass
            // detection further down relies on the detail string starting from this known value.
            _presetContractValid = true;
            _presetContractFailureDetail = "none";

            // The exact set of public instance field names that PresetRuntimeProfile may have.
            // There are ten entries, matching the "ten" in the violation text below.
            string[] allowedFields =
            {
                "Preset", "Name", "ExtensionDistance", "UseWorldMaximum",
                "MaximumForestTiles", "GlobalTreeCardPlaneBudget", "GlobalCanopyPlaneBudget",
                "PanicTileCeiling", "TilesBuiltPerFrame", "MaximumMeshUploadsPerFrame"
            };
            // Only public instance fields are read here. Properties, static members and non-public
            // fields are not part of the schema check.
            FieldInfo[] runtimeFields = typeof(PresetRuntimeProfile).GetFields(BindingFlags.Instance | BindingFlags.Public);
            for (int i = 0; i < runtimeFields.Length; i++)
            {
                // Linear name lookup with ordinal string equality, so a field whose name differs
                // only in case counts as not allowed.
                bool allowed = false;
                for (int j = 0; j < allowedFields.Length; j++)
                {
                    if (runtimeFields[i].Name == allowedFields[j])
                    {
                        allowed = true;
                        break;
                    }
                }

                // Each unexpected field is reported separately by name. Two extra fields therefore
                // produce two schema violations, plus the count mismatch below.
                if (!allowed)
                {
                    PresetContractViolation("schema", "only the ten workload fields", runtimeFields[i].Name, "PresetRuntimeProfile");
                }
            }

            // The name loop only catches extra fields, and this count comparison catches missing
            // ones. For example, if nine fields remain and all nine are allowed, this reports "10
            // fields" against "9". Equal counts with all names allowed mean an exact match, since
            // field names on a type are unique.
            if (runtimeFields.Length != allowedFields.Length)
            {
                PresetContractViolation("schema", allowedFields.Length.ToString(System.Globalization.CultureInfo.InvariantCulture) + " fields", runtimeFields.Length.ToString(System.Globalization.CultureInfo.InvariantCulture), "PresetRuntimeProfile");
            }

            // The order of this array defines index i for every expected-value table that follows.
            // Reordering or inserting a preset requires the same change in all seven tables, or
            // values will be checked against the wrong preset.
            QualityPreset[] presets = new[]
            {
                QualityPreset.VeryLow, QualityPreset.Low, QualityPreset.Balanced,
                QualityPreset.Medium, QualityPreset.High, QualityPreset.Ultra, QualityPreset.Horizon
            };
            // Extension distances per preset. The last entry is used only if that profile does not
            // set UseWorldMaximum. When the flag is set, the expected extension is derived from
            // the valid range instead.
            float[] expectedDistances = { 500f, 1000f, 2000f, 4000f, 7000f, 10000f, 0f };
            // Tile ceilings per preset. Two entries come from named constants, so their expected
            // values follow those constants rather than being fixed here.
            int[] expectedTiles = { 220, 320, 500, PresetMaximumTerrainTileCeiling, 1400, 2600, PresetMaximumForestTileCeiling };
            int[] expectedTreePlanes = { 50000, 70000, 100000, 140000, 190000, 260000, 340000 };
            int[] expectedCanopyPlanes = { 35000, 50000, 75000, 105000, 145000, 195000, 255000 };
            int[] expectedPanic = { 700, 950, 1400, 2100, 3000, 4000, 5000 };
            // Tiles built and mesh uploads per frame never decrease from one preset to the next in
            // this order.
            int[] expectedBuilt = { 2, 2, 3, 4, 5, 6, 7 };
            int[] expectedUpload = { 2, 2, 3, 3, 4, 5, 6 };

            // Each call compares a ConfigEntry's DefaultValue, the value given to Config.Bind,
            // against the contract. The user's current setting is never compared. The overload
            // chosen by the expected value's type decides the comparison rule, so a float entry
            // must be given a float literal or float constant.
            PresetDefaultCheck("Native Treeline Calibrated Radius", 215f, _nativeTreelineCalibratedRadius);
            PresetDefaultCheck("Native Treeline Seam Overlap", PrimaryCoverageCellSize, _nativeTreelineSeamOverlap);
            PresetDefaultCheck("Canopy Handoff Offset", 1300f, _canopyHandoffOffset);
            PresetDefaultCheck("Handoff Fill Band Width", 450f, _handoffFillBandWidth);
            PresetDefaultCheck("Handoff Fill Candidate Spacing", 10f, _handoffFillCandidateSpacing);
            PresetDefaultCheck("Handoff Fill Maximum Valid-Land Gap", PrimaryCoverageCellSize, _handoffFillMaximumGap);
            PresetDefaultCheck("Handoff Fill Minimum Coverage", 0.95f, _handoffFillMinimumCoverage);
            PresetDefaultCheck("Enable Continuous Forest Coverage", true, _enableContinuousForestCoverage);
            // Expected values taken from named constants are compared by value only. Several
            // unrelated settings share one constant here, so editing a constant changes the
            // expected default of every setting that uses it.
            PresetDefaultCheck("Meadows Continuous Coverage", DefaultMeadowsContinuousCoverage, _continuousMeadowsCoverage);
            PresetDefaultCheck("Black Forest Continuous Coverage", DefaultBlackForestContinuousCoverage, _continuousBlackForestCoverage);
            PresetDefaultCheck("Swamp Continuous Coverage", DefaultSwampContinuousCoverage, _continuousSwampCoverage);
            PresetDefaultCheck("Mountain Continuous Coverage", DefaultMountainContinuousCoverage, _continuousMountainCoverage);
            PresetDefaultCheck("Plains Continuous Coverage", DefaultPlainsContinuousCoverage, _continuousPlainsCoverage);
            PresetDefaultCheck("Mistlands Continuous Coverage", 0.7f, _continuousMistlandsCoverage);
            PresetDefaultCheck("Ashlands Continuous Coverage", 0.18f, _continuousAshlandsCoverage);
            PresetDefaultCheck("Deep North Continuous Coverage", 0.5f, _continuousDeepNorthCoverage);
            PresetDefaultCheck("Near Grid Retention", 1f, _continuousNearGridRetention);
            PresetDefaultCheck("Mid Grid Retention", 1f, _continuousMidGridRetention);
            PresetDefaultCheck("Far Grid Retention", 0.85f, _continuousFarGridRetention);
            PresetDefaultCheck("Horizon Grid Retention", 0.7f, _continuousHorizonGridRetention);
            PresetDefaultCheck("Enable Coastal Land Recovery", true, _enableCoastalLandRecovery);
            PresetDefaultCheck("Coastal Land Recovery Radius", 48f, _coastalLandRecoveryRadius);
            PresetDefaultCheck("Coastal Land Recovery Attempts", 36, _coastalLandRecoveryAttempts);
            PresetDefaultCheck("Black Forest Near Minimum Subclusters", 5, _blackForestNearMinimumSubclusters);
            PresetDefaultCheck("Meadows Near Minimum Subclusters", 2, _meadowsNearMinimumSubclusters);
            PresetDefaultCheck("Allow Detailed Tree Foliage Overhang At Coast", true, _allowDetailedTreeFoliageOverhangAtCoast);
            PresetDefaultCheck("Coastal Detailed Tree Water Safety Width", 3.5f, _coastalDetailedTreeWaterSafetyWidth);
            PresetDefaultCheck("Coastal Detailed Tree Near Water Reject Radius", 2.5f, _coastalDetailedTreeNearWaterRejectRadius);
            PresetDefaultCheck("Coastal Detailed Tree Minimum Above Water", DefaultPlainsContinuousCoverage, _coastalDetailedTreeMinimumAboveWater);
            PresetDefaultCheck("Cluster Cell Size", GoldenBlackForestSupportMaximumWidth, _clusterCellSize);
            PresetDefaultCheck("Forest Density Multiplier", 13.036f, _forestDensityMultiplier);
            PresetDefaultCheck("Forest Density Threshold", 0f, _forestDensityThreshold);
            PresetDefaultCheck("Mixed Candidate Density Floor", 0.25f, _mixedCandidateDensityFloor);
            PresetDefaultCheck("Swamp Candidate Density Floor", 0.3f, _swampCandidateDensityFloor);
            PresetDefaultCheck("Mountain Candidate Density Floor", 0.24f, _mountainCandidateDensityFloor);
            PresetDefaultCheck("Plains Candidate Density Floor", 0.04f, _plainsCandidateDensityFloor);
            // Integer defaults go through the int overload and must match exactly. No tolerance
            // applies, unlike the float checks.
            PresetDefaultCheck("Maximum Clusters Per Tile", 6799, _maximumClustersPerTile);
            PresetDefaultCheck("Maximum Tree Card Planes Per Tile", 10945, _maxTreeCardPlanesPerTile);
            PresetDefaultCheck("Maximum Candidate Cells Per Tile Build", MaximumSinglePlaneCardsPerRendererChunk, _maximumCandidateCellsPerTileBuild);
            PresetDefaultCheck("Candidate Evaluations Per Resumable Step", 48, _candidateEvaluationsPerResumableStep);
            PresetDefaultCheck("Hard Reject Slope", 52.366f, _hardSlopeRejectionThreshold);
            PresetDefaultCheck("Global Distributed Tree Density", 1.65f, _globalDistributedTreeDensity);
            PresetDefaultCheck("Black Forest Distributed Density", 2f, _blackForestDistributedDensity);
            PresetDefaultCheck("Meadows Distributed Density", GoldenMountainSupportMaximumRandomScale, _meadowsDistributedDensity);
            PresetDefaultCheck("Mountain Distributed Density", 1.15f, _mountainDistributedDensity);
            PresetDefaultCheck("Plains Distributed Density", 0.25f, _plainsDistributedDensity);
            PresetDefaultCheck("Maximum Canopy Planes Per Tile", 9906, _maxCanopyPlanesPerTile);
            PresetDefaultCheck("Native Treeline Boundary Chunk Size", PrimaryCoverageCellSize, _nativeTreelineBoundaryChunkSize);
            PresetDefaultCheck("Normal Forest Chunk Size", StandardForestVisibilityChunkSize, _normalForestChunkSize);
            PresetDefaultCheck("Near Cull Hysteresis", 4f, _nearCullHysteresis);
            PresetDefaultCheck("Native Treeline Seam Tolerance", 6f, _nativeTreelineSeamTolerance);
            PresetDefaultCheck("Meadows Distant Tree Density", 1.1f, _meadowsDistantTreeDensity);
            PresetDefaultCheck("Black Forest Distant Tree Density", 1.4f, _blackForestDistantTreeDensity);
            PresetDefaultCheck("Swamp Distant Tree Density", GoldenMountainSupportWidthMultiplier, _swampDistantTreeDensity);
            PresetDefaultCheck("Mountain Distant Tree Density", 0.65f, _mountainDistantTreeDensity);
            PresetDefaultCheck("Plains Distant Tree Density", 0.25f, _plainsDistantTreeDensity);
            PresetDefaultCheck("Mistlands Distant Tree Density", BlackForestBroadCellFractionThreshold, _mistlandsDistantTreeDensity);
            PresetDefaultCheck("Ashlands Distant Tree Density", DefaultPlainsContinuousCoverage, _ashlandsDistantTreeDensity);
            PresetDefaultCheck("Deep North Distant Tree Density", BlackForestStandardCellFractionThreshold, _deepNorthDistantTreeDensity);
            PresetDefaultCheck("Meadows Distant Canopy Density", 1f, _meadowsDistantCanopyDensity);
            PresetDefaultCheck("Black Forest Distant Canopy Density", GoldenMountainSupportHeightMultiplier, _blackForestDistantCanopyDensity);
            PresetDefaultCheck("Swamp Distant Canopy Density", 1.05f, _swampDistantCanopyDensity);
            PresetDefaultCheck("Mountain Distant Canopy Density", GoldenMountainSupportMinimumRatio, _mountainDistantCanopyDensity);
            PresetDefaultCheck("Plains Distant Canopy Density", 0.1f, _plainsDistantCanopyDensity);
            PresetDefaultCheck("Mistlands Distant Canopy Density", 0.4f, _mistlandsDistantCanopyDensity);
            // Every bool check in this block expects true. This matters because of how the bool
            // overload reads a missing entry.
            PresetDefaultCheck("Enable Strict Final Heightmap Validation", true, _enableStrictFinalHeightmapValidation);
            PresetDefaultCheck("Final Root Embed Depth", 0.1f, _finalRootEmbedDepth);
            PresetDefaultCheck("Maximum Final Floating Error", DefaultPlainsContinuousCoverage, _maxFinalGroundFloatingError);
            PresetDefaultCheck("Maximum Final Burial Error", 0.6f, _maxFinalGroundBurialError);
            PresetDefaultCheck("Maximum Standard Card Terrain Variance", 1.5f, _maxGroundHeightVarianceStandardCard);
            PresetDefaultCheck("Maximum Large Card Terrain Variance", 0.75f, _maxGroundHeightVarianceLargeCard);
            PresetDefaultCheck("Minimum Root Support Ratio", 0.8f, _minimumRootSupportRatio);
            PresetDefaultCheck("Minimum Footprint Support Ratio", 0.7f, _minimumFootprintSupportRatio);
            PresetDefaultCheck("Maximum Unsupported Span", 1.5f, _maximumUnsupportedSpan);
            PresetDefaultCheck("Maximum Standard Ground Card Width", 12f, _maximumStandardGroundCardWidth);
            PresetDefaultCheck("Maximum Swamp Ground Card Width", 10f, _maximumSwampGroundCardWidth);
            PresetDefaultCheck("Maximum Plains Ground Card Width", 10f, _maximumPlainsGroundCardWidth);
            PresetDefaultCheck("Maximum Proxy Ground Mass Width", 12f, _maximumProxyGroundMassWidth);
            PresetDefaultCheck("Reject Ground Cards Over Open Water", true, _rejectGroundCardsOverOpenWater);
            PresetDefaultCheck("Split Large Cards On Uneven Terrain", true, _splitLargeCardsOnUnevenTerrain);
            PresetDefaultCheck("Require Final Swamp Position Remains Swamp", true, _requireFinalSwampPositionRemainsSwamp);
            PresetDefaultCheck("Minimum Swamp Biome Footprint Ratio", 0.7f, _minimumSwampBiomeFootprintRatio);
            PresetDefaultCheck("Maximum Swamp Inland Retry Distance", 12f, _maxSwampInlandRetryDistance);
            PresetDefaultCheck("Reject Swamp Card If No Valid Swamp Ground Found", true, _rejectSwampCardIfNoValidGround);
            PresetDefaultCheck("Maximum Swamp Allowed Shallow Water Depth", DefaultPlainsContinuousCoverage, _swampMaxShallowWaterDepth);
            PresetDefaultCheck("Minimum Swamp Root Support Ratio", 0.75f, _minimumSwampRootSupportRatio);
            PresetDefaultCheck("Minimum Swamp Footprint Support Ratio", 0.65f, _minimumSwampFootprintSupportRatio);
            PresetDefaultCheck("Handoff Minimum Tree Budget Share", 0.25f, _handoffMinimumTreeBudgetShare);
            PresetDefaultCheck("Near Minimum Tree Budget Share", DefaultPlainsContinuousCoverage, _nearMinimumTreeBudgetShare);
            PresetDefaultCheck("Mid Minimum Tree Budget Share", DefaultPlainsContinuousCoverage, _midMinimumTreeBudgetShare);
            PresetDefaultCheck("Far Minimum Tree Budget Share", DefaultPlainsContinuousCoverage, _farMinimumTreeBudgetShare);
            PresetDefaultCheck("Horizon Minimum Tree Budget Share", 0.15f, _horizonMinimumTreeBudgetShare);
            PresetDefaultCheck("Enable Real Clear Skies", true, _enableRealClearSkies);
            PresetDefaultCheck("Clear Skies Strength", 0.85f, _clearSkiesStrength);
            PresetDefaultCheck("Allow Occasional Crystal Clear Weather", true, _allowOccasionalCrystalClearWeather);
            PresetDefaultCheck("Crystal Clear Weather Chance Per Clear Day", DefaultPlainsContinuousCoverage, _crystalClearChancePerClearDay);
            PresetDefaultCheck("Crystal Clear Minimum Duration Minutes", 4f, _crystalClearMinimumDurationMinutes);
            PresetDefaultCheck("Crystal Clear Maximum Duration Minutes", 12f, _crystalClearMaximumDurationMinutes);
            PresetDefaultCheck("Clear Weather Fog Multiplier", DefaultPlainsContinuousCoverage, _clearWeatherFogMultiplier);
            PresetDefaultCheck("Crystal Clear Fog Multiplier", 0.08f, _crystalClearFogMultiplier);
            PresetDefaultCheck("Clear Weather Cloud Opacity Multiplier", GoldenMountainSupportMinimumRatio, _clearWeatherCloudOpacityMultiplier);
            PresetDefaultCheck("Crystal Clear Cloud Opacity Multiplier", 0.15f, _crystalClearCloudOpacityMultiplier);
            PresetDefaultCheck("Clear Weather Horizon Haze Multiplier", 0.25f, _clearWeatherHorizonHazeMultiplier);
            PresetDefaultCheck("Crystal Clear Horizon Haze Multiplier", 0.08f, _crystalClearHorizonHazeMultiplier);
            PresetDefaultCheck("Clear Skies Transition Seconds", 10f, _clearSkiesTransitionSeconds);
            PresetDefaultCheck("Preserve Storm Weather", true, _preserveStormWeather);
            PresetDefaultCheck("Preserve Rain And Snow", true, _preserveRainAndSnow);
            PresetDefaultCheck("Preserve Mistlands Mist", true, _preserveMistlandsMist);
            PresetDefaultCheck("Preserve Ashlands Atmosphere", true, _preserveAshlandsAtmosphere);
            PresetDefaultCheck("Preserve Deep North Atmosphere", true, _preserveDeepNorthAtmosphere);
            PresetDefaultCheck("Preserve Boss Weather", true, _preserveBossWeather);
            PresetDefaultCheck("Restore Original Weather Values On Disable", true, _restoreOriginalWeatherValuesOnDisable);
            PresetDefaultCheck("Enable Original Distant Land Colour", true, _enableTrueColourDistantLand);
            PresetDefaultCheck("Original Provider Colour Strength", 1f, _clearWeatherOriginalTerrainColourStrength);
            PresetDefaultCheck("Atmospheric Colour Strength During Clear Day", 0f, _clearWeatherAtmosphericColourStrength);
            PresetDefaultCheck("Distance Brightness Loss During Clear Day", 0f, _clearWeatherMaximumTerrainDarkening);
            PresetDefaultCheck("Distance Saturation Loss During Clear Day", 0f, _clearWeatherDistantSaturationStrength);
            PresetDefaultCheck("Radial Terrain Colour Transition Width", 500f, _radialTerrainColourTransitionWidth);
            PresetDefaultCheck("True Colour Blend Seconds", 6f, _trueColourBlendSeconds);
            PresetDefaultCheck("Use Full Resolution Provider Terrain Colour", true, _useFullResolutionProviderTerrainColour);
            PresetDefaultCheck("Use Untinted Provider Terrain Colour Map", true, _useUntintedProviderTerrainColourMap);
            PresetDefaultCheck("Fallback Terrain Colour Texture Resolution", 64, _fallbackTerrainColourTextureResolution);
            // Chunk size and merge-start defaults from here on are compared individually. No
            // relation between them, such as far below very far, is checked in this method.
            PresetDefaultCheck("Continuity Tile Size", 384f, _continuityTileSize);
            PresetDefaultCheck("Enable Far Chunk Batching", true, _forestFarChunkMergeEnabled);
            PresetDefaultCheck("Mid Chunk Size", 96f, _midForestChunkSize);
            PresetDefaultCheck("Far Chunk Size", 128f, _forestFarChunkSize);
            PresetDefaultCheck("Far Chunk Merge Start Beyond H", 2500f, _forestFarChunkMergeStart);
            PresetDefaultCheck("Enable Very Far Chunk Batching", true, _forestVeryFarChunkMergeEnabled);
            PresetDefaultCheck("Very Far Chunk Size", 160f, _forestVeryFarChunkSize);
            PresetDefaultCheck("Very Far Chunk Merge Start Beyond H", 6000f, _forestVeryFarChunkMergeStart);
            PresetDefaultCheck("Tree Material Update Interval Seconds", 0.25f, _minimumTreeMaterialUpdateIntervalSeconds);
            PresetDefaultCheck("Minimum Brightness Change Before Update", 0.02f, _minimumBrightnessChangeBeforeUpdate);
            PresetDefaultCheck("Visibility Update Interval Seconds", 0.1f, _visibilityUpdateIntervalSeconds);
            PresetDefaultCheck("Enable Far Single Plane LOD", true, _enableFarSinglePlaneLod);
            PresetDefaultCheck("Far Single Plane LOD Start Distance", 1400f, _farSinglePlaneLodStartDistance);
            PresetDefaultCheck("Horizon Single Plane LOD Start Distance", 2600f, _horizonSinglePlaneLodStartDistance);
            PresetDefaultCheck("Enable View-Facing Forest Overload Guard", true, _enableViewFacingForestOverloadGuard);
            // Both soft and hard limits are checked only as defaults. Their ordering, soft below
            // hard, is not enforced here.
            PresetDefaultCheck("Visible Detailed Triangle Soft Limit", 220000, _visibleDetailedTriangleSoftLimit);
            PresetDefaultCheck("Visible Detailed Triangle Hard Limit", 320000, _visibleDetailedTriangleHardLimit);
            PresetDefaultCheck("Visible Tree Renderer Soft Limit", 450, _visibleTreeRendererSoftLimit);
            PresetDefaultCheck("Visible Tree Renderer Hard Limit", 650, _visibleTreeRendererHardLimit);
            PresetDefaultCheck("Mountain Tree Height Multiplier", 3.5f, _mountainTreeHeightMultiplier);
            PresetDefaultCheck("Mountain Tree Width Multiplier", 3f, _mountainTreeWidthMultiplier);
            PresetDefaultCheck("Mountain Minimum Random Scale", 0.92f, _mountainMinimumRandomScale);
            PresetDefaultCheck("Mountain Maximum Random Scale", 1.22f, _mountainMaximumRandomScale);
            PresetDefaultCheck("Mountain Minimum Width To Height Ratio", 0.5f, _mountainMinimumWidthToHeightRatio);
            PresetDefaultCheck("Mountain Maximum Width To Height Ratio", GoldenMountainSupportMaximumRatio, _mountainMaximumWidthToHeightRatio);
            PresetDefaultCheck("Mountain Minimum Automatic Width Scale", GoldenMountainSupportMaximumRatio, _mountainMinimumAutomaticWidthScale);
            PresetDefaultCheck("Maximum Mountain Ground Card Width", 42f, _maximumMountainGroundCardWidth);
            PresetDefaultCheck("Black Forest Tree Height Multiplier", 4f, _blackForestTreeHeightMultiplier);
            PresetDefaultCheck("Black Forest Tree Width Multiplier", 4.25f, _blackForestTreeWidthMultiplier);
            PresetDefaultCheck("Black Forest Minimum Random Scale", 0.92f, _blackForestMinimumRandomScale);
            PresetDefaultCheck("Black Forest Maximum Random Scale", 1.25f, _blackForestMaximumRandomScale);
            PresetDefaultCheck("Black Forest Minimum Width To Height Ratio", 0.6f, _blackForestMinimumWidthToHeightRatio);
            PresetDefaultCheck("Black Forest Maximum Width To Height Ratio", 0.92f, _blackForestMaximumWidthToHeightRatio);
            PresetDefaultCheck("Maximum Black Forest Ground Card Width", 48f, _maximumBlackForestGroundCardWidth);
            PresetDefaultCheck("Black Forest Minimum Automatic Width Scale", 0.8f, _blackForestMinimumAutomaticWidthScale);
            // Frame-time defaults are compared with the float tolerance, so values written to two
            // decimals must match within Small.
            PresetDefaultCheck("Enable Adaptive High Preset Governor", true, _enableAdaptiveHighPresetGovernor);
            PresetDefaultCheck("Target Frame Time Ms", 16.67f, _adaptiveTargetFrameTimeMs);
            PresetDefaultCheck("Soft Frame Time Ms", 22.22f, _adaptiveSoftFrameTimeMs);
            PresetDefaultCheck("Hard Frame Time Ms", 33.33f, _adaptiveHardFrameTimeMs);
            PresetDefaultCheck("Terrain Build Interval Frames", 4, _adaptiveTerrainBuildIntervalFrames);
            PresetDefaultCheck("Preserve Original Colour Near Handoff", true, _preserveOriginalColourNearHandoff);
            PresetDefaultCheck("Near Handoff Colour Band Width", 800f, _nearHandoffColourBandWidth);
            PresetDefaultCheck("Near Handoff Daylight Original Colour Strength", 1f, _nearHandoffDaylightOriginalColourStrength);
            PresetDefaultCheck("Use Neutral Atlas Normals", true, _useNeutralAtlasNormals);
            PresetDefaultCheck("Near Handoff Weather Colour Influence", 0.05f, _nearHandoffWeatherColourInfluence);
            PresetDefaultCheck("Near Handoff Fog Colour Influence", 0f, _nearHandoffFogColourInfluence);
            PresetDefaultCheck("Natural Daylight Darkening", true, _naturalDaylightDarkening);
            PresetDefaultCheck("Daylight Tree Brightness", 1f, _daylightTreeBrightness);
            PresetDefaultCheck("Late Afternoon Tree Brightness", 0.9f, _lateAfternoonTreeBrightness);
            PresetDefaultCheck("Sunset Tree Brightness", 0.75f, _sunsetTreeBrightness);
            PresetDefaultCheck("Twilight Tree Brightness", BlackForestBroadCellFractionThreshold, _twilightTreeBrightness);
            PresetDefaultCheck("Night Tree Brightness", 0.3f, _nightTreeBrightness);
            PresetDefaultCheck("Moonlit Night Tree Brightness", 0.4f, _moonlitNightTreeBrightness);
            PresetDefaultCheck("Overcast Tree Brightness", 0.7f, _overcastTreeBrightness);
            PresetDefaultCheck("Storm Tree Brightness", GoldenMountainSupportMinimumRatio, _stormTreeBrightness);
            PresetDefaultCheck("Minimum Tree Luminance", 0.12f, _minimumTreeLuminance);
            PresetDefaultCheck("Biome Colour Preservation", 0.9f, _biomeColourPreservation);
            PresetDefaultCheck("Weather Colour Influence", 0.1f, _weatherColourInfluence);
            PresetDefaultCheck("Lighting Transition Seconds", 5f, _lightingTransitionSeconds);
            PresetDefaultCheck("Near Handoff Minimum Alpha", 0.95f, _nearHandoffMinimumAlpha);
            PresetDefaultCheck("Mid Distance Minimum Alpha", 0.85f, _midDistanceMinimumAlpha);
            PresetDefaultCheck("Far Distance Minimum Alpha", 0.65f, _farDistanceMinimumAlpha);
            PresetDefaultCheck("Horizon Minimum Alpha", GoldenMountainSupportMinimumRatio, _horizonMinimumAlpha);

            // A missing entry gives a null default. The check then fails and the detail reads
            // "null" instead of throwing.
            object modeDefault = _clearSkiesOperatingMode != null ? _clearSkiesOperatingMode.DefaultValue : null;
            // The type test comes before the cast, so a default of another type is reported as a
            // violation rather than raising an invalid cast.
            if (!(modeDefault is ClearSkiesOperatingMode) || (ClearSkiesOperatingMode)modeDefault != ClearSkiesOperatingMode.NaturalWeatherAndOccasionalEvent)
            {
                PresetContractViolation("defaults", "Clear Skies Operating Mode=NaturalWeatherAndOccasionalEvent", modeDefault != null ? modeDefault.ToString() : "null", "Config.Bind default");
            }

            // The first preset's signature is the reference. Every preset is compared against it
            // by exact ordinal string equality, including the first one, which always matches
            // itself.
            string reference = SharedPresetInvariantSignature(presets[0]);
            for (int i = 0; i < presets.Length; i++)
            {
                string other = SharedPresetInvariantSignature(presets[i]);
                if (!string.Equals(reference, other, StringComparison.Ordinal))
                {
                    // The offending preset's full signature string is passed as the actual value,
                    // so the report shows what differed, not just that a difference exists.
                    PresetContractViolation(presets[i].ToString(), "unchanged local density/biomes/appearance/grounding/weather/terrain/lighting/native H", other, "SharedPresetInvariantSignature");
                }
            }

            // These three values are read once, before the loop, and reused for every preset. The
            // TreeStart, CanopyStart and start-floor checks therefore give the same result for
            // each preset.
            float nativeH = NativeTreelineHandoff();
            float treeCardStart = EffectiveTreeCardStart();
            float cap = ValidForestRange();
            for (int i = 0; i < presets.Length; i++)
            {
                // Snapshot of the failure detail before this preset's checks. Comparing it
                // afterwards is how the loop tells whether this preset raised anything.
                string beforeFailure = _presetContractFailureDetail;
                PresetRuntimeProfile profile = ProfileForPreset(presets[i]);
                // A null profile is reported and skipped before any field access, and the continue
                // also skips the success log.
                if (profile == null)
                {
                    PresetContractViolation(presets[i].ToString(), "profile", "null", "ProfileForPreset");
                    continue;
                }

                // With UseWorldMaximum set, the extension fills the gap up to the valid range. For
                // example, with native H 300 and range 3000 it is 2700, and it becomes 0 if H
                // already exceeds the range. Otherwise the profile's own ExtensionDistance is
                // used.
                float extension = profile.UseWorldMaximum ? Mathf.Max(0f, cap - nativeH) : profile.ExtensionDistance;
                // The expected extension follows the same branch on the profile's own flag. For
                // world-maximum presets the Extension E check therefore compares the formula with
                // itself, and only fixed-distance presets are compared against the table.
                float expectedExtension = profile.UseWorldMaximum ? Mathf.Max(0f, cap - nativeH) : expectedDistances[i];
                // The outer range is clamped to the valid range. For example, H 300 with extension
                // 2000 and range 3000 gives min(2300, 3000) = 2300.
                float finalOuter = Mathf.Min(nativeH + extension, cap);
                float expectedOuter = Mathf.Min(nativeH + expectedExtension, cap);
                // Detailed trees stop at 85% of the extension past H, but never beyond the outer
                // range. With H 300 and E 2000 that is min(2300, 300 + 1700) = 2000.
                float detailedTreeEnd = Mathf.Min(finalOuter, nativeH + extension * 0.85f);

                // The expected tree-card start is H minus the seam overlap, floored at zero. For
                // example, H 300 with overlap 20 expects 280, and an overlap larger than H expects
                // 0.
                PresetContractCheck(presets[i], "TreeStart", Mathf.Max(0f, nativeH - NativeTreelineSeamOverlap()), treeCardStart, "EffectiveTreeCardStart");
                // The canopy must start exactly the handoff offset beyond the tree-card start.
                // Both sides come from live methods, not from the table.
                PresetContractCheck(presets[i], "CanopyStart", treeCardStart + CanopyHandoffOffset(), CanopyStart(), "CanopyStart");
                // The last argument in each check names the source of the actual value, so a
                // report points at the code that produced the mismatch.
                PresetContractCheck(presets[i], "Extension E", expectedExtension, extension, "PresetRuntimeProfile.ExtensionDistance/UseWorldMaximum");
                PresetContractCheck(presets[i], "FinalOuterRange", expectedOuter, finalOuter, "min(H + E, ValidForestRange)");
                PresetContractCheck(presets[i], "DetailedTreeEnd", Mathf.Min(expectedOuter, nativeH + expectedExtension * 0.85f), detailedTreeEnd, "H + E * 0.85");
                // The workload checks pass int table entries against the profile's fields, so a
                // preset fails here when a profile number drifts from its table column.
                PresetContractCheck(presets[i], "MaximumForestTiles", expectedTiles[i], profile.MaximumForestTiles, "PresetRuntimeProfile.MaximumForestTiles");
                PresetContractCheck(presets[i], "GlobalTreeCardPlaneBudget", expectedTreePlanes[i], profile.GlobalTreeCardPlaneBudget, "PresetRuntimeProfile.GlobalTreeCardPlaneBudget");
                PresetContractCheck(presets[i], "GlobalCanopyPlaneBudget", expectedCanopyPlanes[i], profile.GlobalCanopyPlaneBudget, "PresetRuntimeProfile.GlobalCanopyPlaneBudget");
                PresetContractCheck(presets[i], "PanicTileCeiling", expectedPanic[i], profile.PanicTileCeiling, "PresetRuntimeProfile.PanicTileCeiling");
                PresetContractCheck(presets[i], "TilesBuiltPerFrame", expectedBuilt[i], profile.TilesBuiltPerFrame, "PresetRuntimeProfile.TilesBuiltPerFrame");
                PresetContractCheck(presets[i], "MaximumMeshUploadsPerFrame", expectedUpload[i], profile.MaximumMeshUploadsPerFrame, "PresetRuntimeProfile.MaximumMeshUploadsPerFrame");

                // Flags a tree start that sits at or above 499.5 while native H is below it, which
                // means the start was raised to a fixed floor instead of following H. The 499.5
                // threshold covers a start that lands just under 500 through float arithmetic.
                if (nativeH < 499.5f && treeCardStart >= 499.5f)
                {
                    PresetContractViolation(presets[i].ToString(), "no 500m/550m TREE start floor", treeCardStart.ToString("F1", System.Globalization.CultureInfo.InvariantCulture), "EffectiveTreeCardStart");
                }

                // If the failure detail changed during this preset's checks, the success line is
                // skipped. Detection depends on PresetContractViolation writing a different detail
                // string than the one captured before.
                if (!string.Equals(beforeFailure, _presetContractFailureDetail, StringComparison.Ordinal))
                {
                    continue;
                }

                // Reached only when this preset raised no violation. Failing presets get no log
                // line here beyond what PresetContractViolation itself emits.
                Logger.LogInfo("PRESET CONTRACT VALID — " + presets[i]);
            }
        }

        /// <summary>
        /// Float default check. A non-float default, such as a boxed double, fails the type test
        /// and is not converted.
        /// </summary>
        private void PresetDefaultCheck(string name, float expected, ConfigEntry<float> entry)
        {
            float actual = entry != null && entry.DefaultValue is float ? (float)entry.DefaultValue : float.NaN;
            // Differences up to Small are accepted, so literals such as 16.67f or 13.036f match a
            // stored default that has tiny rounding drift.
            if (Mathf.Abs(expected - actual) > Small)
            {
                // The "R" round-trip format with the invariant culture prints the exact float in
                // both the expected and the actual text, so tiny differences are visible and no
                // locale changes the decimal separator.
                PresetContractViolation("defaults", name + "=" + expected.ToString("R", System.Globalization.CultureInfo.InvariantCulture), name + "=" + actual.ToString("R", System.Globalization.CultureInfo.InvariantCulture), "Config.Bind default");
            }
        }

        /// <summary>
        /// Integer default check with exact equality and no tolerance.
        /// </summary>
        private void PresetDefaultCheck(string name, int expected, ConfigEntry<int> entry)
        {
            // A missing entry or a non-int default reads as int.MinValue. No expected value passed
            // in this file is that low, so either case is always reported.
            int actual = entry != null && entry.DefaultValue is int ? (int)entry.DefaultValue : int.MinValue;
            if (expected != actual)
            {
                PresetContractViolation("defaults", name + "=" + expected, name + "=" + actual, "Config.Bind default");
            }
        }

        /// <summary>
        /// Bool default check. The expected and actual values are written with bool's ToString,
        /// which gives "True" or "False".
        /// </summary>
        private void PresetDefaultCheck(string name, bool expected, ConfigEntry<bool> entry)
        {
            // A missing entry or a non-bool default reads as false. Since every call in this file
            // expects true, either case is reported as a violation.
            bool actual = entry != null && entry.DefaultValue is bool && (bool)entry.DefaultValue;
            if (expected != actual)
            {
                PresetContractViolation("defaults", name + "=" + expected, name + "=" + actual, "Config.Bind default");
            }
        }

    }
}
