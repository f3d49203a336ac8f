/*
 * Builds one text signature from every forest-generation setting and uses it to decide whether a
 * cached forest tile can be reused or must be rebuilt. CurrentForestGenerationSignatureBase joins
 * the plugin version, world identity, config values, per-atlas trim and bounds arrays, a weighted
 * density sum and the generation epoch into one pipe-separated string. ForestTileSignatureMatches
 * compares a cached tile's stored signature and build-time state with the current values.
 * TryRestoreForestTileFromCache takes the tile out of _forestTileCache and then either queues it
 * for retirement or moves it back into _forestTiles, updating the shared hit, miss, plane and
 * swamp counters.
 */
using BepInEx;
using BepInEx.Configuration;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace TelbeVex
{
    public sealed partial class TelbeVexPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Any difference in this string makes every cached tile fail ForestTileSignatureMatches,
        /// so adding, removing or reordering a field invalidates all tiles built under the old
        /// layout. Each number uses InvariantCulture, so the decimal separator does not depend on
        /// the player's locale. The precision of each field decides which changes count. Fields
        /// written with "F1" or "F3" hide smaller edits: a cluster cell size of 32.01 and one of
        /// 32.04 both write "32.0". Fields written with "R" round-trip, so any change in the float
        /// value shows up.
        /// </summary>
        private string CurrentForestGenerationSignatureBase()
        {
            // A config entry that is still null gets the literal fallback shown, so the signature
            // can be built before config binding. Boolean fields print as "True" or "False". Most
            // null boolean entries count as False, but those tested with "== null ||" count as
            // True. The string is rebuilt on every call and is not cached.
            return PluginVersion
                + "|" + (_provider != null ? _provider.WorldIdentity : "none")
                + "|" + ClusterCellSize().ToString("F1", CultureInfo.InvariantCulture)
                + "|" + ForestDensityMultiplier().ToString("F3", CultureInfo.InvariantCulture)
                + "|" + ForestDensityThreshold().ToString("F5", CultureInfo.InvariantCulture)
                + "|" + MixedCandidateDensityFloor().ToString("F3", CultureInfo.InvariantCulture)
                + "|" + SwampCandidateDensityFloor().ToString("F3", CultureInfo.InvariantCulture)
                + "|" + MountainCandidateDensityFloor().ToString("F3", CultureInfo.InvariantCulture)
                + "|" + PlainsCandidateDensityFloor().ToString("F3", CultureInfo.InvariantCulture)
                + "|" + (_treeAtlasFile != null ? _treeAtlasFile.Value : "")
                + "|" + (_canopyAtlasFile != null ? _canopyAtlasFile.Value : "")
                + "|" + (_mountainBiomeAtlasFile != null ? _mountainBiomeAtlasFile.Value : "")
                + "|" + (_swampBiomeAtlasFile != null ? _swampBiomeAtlasFile.Value : "")
                + "|" + BoundaryTreelineChunkSize().ToString("F1", CultureInfo.InvariantCulture)
                + "|" + NormalForestChunkSize().ToString("F1", CultureInfo.InvariantCulture)
                + "|density" + CurrentBiomeDensitySignature().ToString("F4", CultureInfo.InvariantCulture)
                + "|swampembed" + (_finalRootEmbedDepth != null ? _finalRootEmbedDepth.Value : 0.0f).ToString("F2", CultureInfo.InvariantCulture)
                + "|handofffill" + HandoffFillEnabled().ToString() + "_" + HandoffFillBandWidth().ToString("F0", CultureInfo.InvariantCulture)
                + "_" + HandoffFillMaximumGap().ToString("F0", CultureInfo.InvariantCulture) + "_" + ((_handoffFillUsesBiomeDensity != null && _handoffFillUsesBiomeDensity.Value).ToString())
                + "_" + ((_handoffFillRequiresValidForestLand != null && _handoffFillRequiresValidForestLand.Value).ToString())
                + "|continuous=" + ContinuousForestCoverageEnabled().ToString()
                + "_" + ContinuousCoverageTargetForBiome(Heightmap.Biome.Meadows).ToString("R", CultureInfo.InvariantCulture)
                + "_" + ContinuousCoverageTargetForBiome(Heightmap.Biome.BlackForest).ToString("R", CultureInfo.InvariantCulture)
                + "_" + ContinuousCoverageTargetForBiome(Heightmap.Biome.Swamp).ToString("R", CultureInfo.InvariantCulture)
                + "_" + ContinuousCoverageTargetForBiome(Heightmap.Biome.Mountain).ToString("R", CultureInfo.InvariantCulture)
                + "_" + ContinuousCoverageTargetForBiome(Heightmap.Biome.Plains).ToString("R", CultureInfo.InvariantCulture)
                + "_" + ContinuousCoverageGridRetention(ForestRing.Near).ToString("R", CultureInfo.InvariantCulture)
                + "_" + ContinuousCoverageGridRetention(ForestRing.Mid).ToString("R", CultureInfo.InvariantCulture)
                + "_" + ContinuousCoverageGridRetention(ForestRing.Far).ToString("R", CultureInfo.InvariantCulture)
                + "_" + ContinuousCoverageGridRetention(ForestRing.Horizon).ToString("R", CultureInfo.InvariantCulture)
                + "|coastalRecovery=" + ((_enableCoastalLandRecovery != null && _enableCoastalLandRecovery.Value).ToString())
                + "_" + ((_coastalLandRecoveryRadius != null ? _coastalLandRecoveryRadius.Value : 48.0f).ToString("R", CultureInfo.InvariantCulture))
                + "_" + ((_coastalLandRecoveryAttempts != null ? _coastalLandRecoveryAttempts.Value : 36).ToString())
                + "_" + ((_blackForestNearMinimumSubclusters != null ? _blackForestNearMinimumSubclusters.Value : 3).ToString())
                + "_" + ((_meadowsNearMinimumSubclusters != null ? _meadowsNearMinimumSubclusters.Value : 2).ToString())
                + "_" + ((_allowDetailedTreeFoliageOverhangAtCoast != null && _allowDetailedTreeFoliageOverhangAtCoast.Value).ToString())
                + "_" + ((_coastalDetailedTreeWaterSafetyWidth != null ? _coastalDetailedTreeWaterSafetyWidth.Value : 3.5f).ToString("R", CultureInfo.InvariantCulture))
                + "_" + ((_coastalDetailedTreeNearWaterRejectRadius != null ? _coastalDetailedTreeNearWaterRejectRadius.Value : 2.5f).ToString("R", CultureInfo.InvariantCulture))
                + "_" + ((_coastalDetailedTreeMinimumAboveWater != null ? _coastalDetailedTreeMinimumAboveWater.Value : DefaultPlainsContinuousCoverage).ToString("R", CultureInfo.InvariantCulture))
                + "|terrainColour=" + ((_useFullResolutionProviderTerrainColour != null && _useFullResolutionProviderTerrainColour.Value).ToString())
                + "_" + ((_useUntintedProviderTerrainColourMap != null && _useUntintedProviderTerrainColourMap.Value).ToString())
                + "_" + ((_fallbackTerrainColourTextureResolution != null ? _fallbackTerrainColourTextureResolution.Value : 64).ToString())
                + "|neutralAtlasNormals=" + ((_useNeutralAtlasNormals == null || _useNeutralAtlasNormals.Value).ToString())
                + "|tileSize=" + ContinuityTileSize().ToString("R", CultureInfo.InvariantCulture)
                + "|farBatch=" + ((_forestFarChunkMergeEnabled != null && _forestFarChunkMergeEnabled.Value).ToString())
                + "_" + ((_midForestChunkSize != null ? _midForestChunkSize.Value : 96.0f).ToString("R", CultureInfo.InvariantCulture))
                + "_" + ((_forestFarChunkSize != null ? _forestFarChunkSize.Value : 128.0f).ToString("R", CultureInfo.InvariantCulture))
                + "_" + ((_forestFarChunkMergeStart != null ? _forestFarChunkMergeStart.Value : 2500.0f).ToString("R", CultureInfo.InvariantCulture))
                + "_" + ((_forestVeryFarChunkMergeEnabled != null && _forestVeryFarChunkMergeEnabled.Value).ToString())
                + "_" + ((_forestVeryFarChunkSize != null ? _forestVeryFarChunkSize.Value : 160.0f).ToString("R", CultureInfo.InvariantCulture))
                + "_" + ((_forestVeryFarChunkMergeStart != null ? _forestVeryFarChunkMergeStart.Value : 6000.0f).ToString("R", CultureInfo.InvariantCulture))
                + "|farLod=" + ((_enableFarSinglePlaneLod != null && _enableFarSinglePlaneLod.Value).ToString())
                + "_" + ((_farSinglePlaneLodStartDistance != null ? _farSinglePlaneLodStartDistance.Value : 1400.0f).ToString("R", CultureInfo.InvariantCulture))
                + "_" + ((_horizonSinglePlaneLodStartDistance != null ? _horizonSinglePlaneLodStartDistance.Value : 2600.0f).ToString("R", CultureInfo.InvariantCulture))
                + "|viewGuard=" + ((_enableViewFacingForestOverloadGuard != null && _enableViewFacingForestOverloadGuard.Value).ToString())
                + "_" + ((_visibleDetailedTriangleSoftLimit != null ? _visibleDetailedTriangleSoftLimit.Value : 220000).ToString())
                + "_" + ((_visibleDetailedTriangleHardLimit != null ? _visibleDetailedTriangleHardLimit.Value : 320000).ToString())
                + "_" + ((_visibleTreeRendererSoftLimit != null ? _visibleTreeRendererSoftLimit.Value : 450).ToString())
                + "_" + ((_visibleTreeRendererHardLimit != null ? _visibleTreeRendererHardLimit.Value : 650).ToString())
                + "|seamOverlap=" + NativeTreelineSeamOverlap().ToString("R", CultureInfo.InvariantCulture)
                + "|canopyOffset=" + CanopyHandoffOffset().ToString("R", CultureInfo.InvariantCulture)
                + "|contract=5.5.6.10.3." + BudgetSchedulingVersion.ToString() + ".10.2.1.10.2.5.6.1.2.3.2.1.2.4.2.4.1"
                + "|candidateCap=" + EffectiveMaximumCandidateCellsPerTileBuild()
                + "|H=" + NativeTreelineHandoff().ToString("R", CultureInfo.InvariantCulture)
                + "|TreeStart=" + ContinuityStart().ToString("R", CultureInfo.InvariantCulture)
                + "|ground=" + ((_enableStrictFinalHeightmapValidation != null && _enableStrictFinalHeightmapValidation.Value).ToString())
                + "_" + ((_maxFinalGroundFloatingError != null ? _maxFinalGroundFloatingError.Value : DefaultPlainsContinuousCoverage).ToString("R", CultureInfo.InvariantCulture))
                + "_" + ((_maxFinalGroundBurialError != null ? _maxFinalGroundBurialError.Value : 0.6f).ToString("R", CultureInfo.InvariantCulture))
                + "_" + ((_maxGroundHeightVarianceStandardCard != null ? _maxGroundHeightVarianceStandardCard.Value : 1.5f).ToString("R", CultureInfo.InvariantCulture))
                + "_" + ((_maxGroundHeightVarianceLargeCard != null ? _maxGroundHeightVarianceLargeCard.Value : 0.75f).ToString("R", CultureInfo.InvariantCulture))
                + "_" + ((_minimumRootSupportRatio != null ? _minimumRootSupportRatio.Value : 0.8f).ToString("R", CultureInfo.InvariantCulture))
                + "_" + ((_minimumFootprintSupportRatio != null ? _minimumFootprintSupportRatio.Value : 0.7f).ToString("R", CultureInfo.InvariantCulture))
                + "_" + ((_maximumUnsupportedSpan != null ? _maximumUnsupportedSpan.Value : 1.5f).ToString("R", CultureInfo.InvariantCulture))
                + "_" + ((_rejectGroundCardsOverOpenWater == null || _rejectGroundCardsOverOpenWater.Value).ToString())
                + "_" + ((_splitLargeCardsOnUnevenTerrain == null || _splitLargeCardsOnUnevenTerrain.Value).ToString())
                + "|slopeAware=" + ((_enableSlopeAwareCardGrounding == null || _enableSlopeAwareCardGrounding.Value).ToString())
                + "_" + ((_maxVisibleEdgeFloatingError != null ? _maxVisibleEdgeFloatingError.Value : 0.12f).ToString("R", CultureInfo.InvariantCulture))
                + "_" + ((_maxVisibleEdgeBurialError != null ? _maxVisibleEdgeBurialError.Value : 1.25f).ToString("R", CultureInfo.InvariantCulture))
                + "_" + ((_maxStandardFootprintVariation != null ? _maxStandardFootprintVariation.Value : 1.25f).ToString("R", CultureInfo.InvariantCulture))
                + "_" + ((_maxMountainFootprintVariation != null ? _maxMountainFootprintVariation.Value : 1.75f).ToString("R", CultureInfo.InvariantCulture))
                + "_" + ((_minimumAutomaticWidthScale != null ? _minimumAutomaticWidthScale.Value : GoldenMountainSupportMinimumRatio).ToString("R", CultureInfo.InvariantCulture))
                + "_" + ((_mountainMinimumAutomaticWidthScale != null ? _mountainMinimumAutomaticWidthScale.Value : GoldenBlackForestSupportMaximumRatio).ToString("R", CultureInfo.InvariantCulture))
                + "_" + ((_blackForestMinimumAutomaticWidthScale != null ? _blackForestMinimumAutomaticWidthScale.Value : GoldenMountainSupportMaximumRatio).ToString("R", CultureInfo.InvariantCulture))
                + "_" + ((_enableAutomaticWidthReduction == null || _enableAutomaticWidthReduction.Value).ToString())
                + "_" + ((_enableSlopeCardSplitting == null || _enableSlopeCardSplitting.Value).ToString())
                + "_" + ((_maximumSplitAttempts != null ? _maximumSplitAttempts.Value : 2).ToString())
                + "|widths=" + ((_maximumStandardGroundCardWidth != null ? _maximumStandardGroundCardWidth.Value : 12.0f).ToString("R", CultureInfo.InvariantCulture))
                + "_" + ((_maximumSwampGroundCardWidth != null ? _maximumSwampGroundCardWidth.Value : 10.0f).ToString("R", CultureInfo.InvariantCulture))
                + "_" + ((_maximumPlainsGroundCardWidth != null ? _maximumPlainsGroundCardWidth.Value : 10.0f).ToString("R", CultureInfo.InvariantCulture))
                + "_" + ((_maximumMountainGroundCardWidth != null ? _maximumMountainGroundCardWidth.Value : 34.0f).ToString("R", CultureInfo.InvariantCulture))
                + "_" + ((_maximumBlackForestGroundCardWidth != null ? _maximumBlackForestGroundCardWidth.Value : 46.0f).ToString("R", CultureInfo.InvariantCulture))
                + "_" + ((_maximumProxyGroundMassWidth != null ? _maximumProxyGroundMassWidth.Value : 12.0f).ToString("R", CultureInfo.InvariantCulture))
                + "|swamprules=" + ((_minimumSwampBiomeFootprintRatio != null ? _minimumSwampBiomeFootprintRatio.Value : 0.7f).ToString("R", CultureInfo.InvariantCulture))
                + "_" + ((_minimumSwampRootSupportRatio != null ? _minimumSwampRootSupportRatio.Value : 0.75f).ToString("R", CultureInfo.InvariantCulture))
                + "_" + ((_minimumSwampFootprintSupportRatio != null ? _minimumSwampFootprintSupportRatio.Value : 0.65f).ToString("R", CultureInfo.InvariantCulture))
                + "_" + ((_swampMaxShallowWaterDepth != null ? _swampMaxShallowWaterDepth.Value : DefaultPlainsContinuousCoverage).ToString("R", CultureInfo.InvariantCulture))
                + "|roottrim=" + FloatArraySignature(_treeAtlasVisibleRootBottomTrim)
                + ":" + FloatArraySignature(_canopyAtlasVisibleRootBottomTrim)
                + ":" + FloatArraySignature(_mountainAtlasVisibleRootBottomTrim)
                + ":" + FloatArraySignature(_swampAtlasVisibleRootBottomTrim)
                + "|alphabounds=" + AtlasBoundsSignature(_treeAtlasVisibleBounds)
                + ":" + AtlasBoundsSignature(_canopyAtlasVisibleBounds)
                + ":" + AtlasBoundsSignature(_mountainAtlasVisibleBounds)
                + ":" + AtlasBoundsSignature(_swampAtlasVisibleBounds)
                + "|epoch" + _forestGenerationEpoch;
        }

        /// <summary>
        /// Turns a per-atlas float array into a comma-joined list of round-trip values. For
        /// example, {0.5f, 1f} becomes "0.5,1", so the signature changes when any trim value
        /// changes.
        /// </summary>
        private static string FloatArraySignature(float[] values)
        {
            // A null array and an empty array both give "none" and cannot be told apart in the
            // signature.
            if (values == null || values.Length == 0)
            {
                return "none";
            }

            string[] parts = new string[values.Length];
            // "R" keeps full float precision, so even a very small change to a trim value changes
            // the signature.
            for (int i = 0; i < values.Length; i++) parts[i] = values[i].ToString("R", CultureInfo.InvariantCulture);
            return string.Join(",", parts);
        }

        /// <summary>
        /// Encodes each visible-bounds entry as "MinU/MaxU/MinV/MaxV" and joins the entries with
        /// commas. For example, two entries give "0/0.5/0/1,0.5/1/0/1". Null or empty input gives
        /// "none", matching FloatArraySignature.
        /// </summary>
        private static string AtlasBoundsSignature(AtlasVisibleBounds[] values)
        {
            if (values == null || values.Length == 0) return "none";
            string[] parts = new string[values.Length];
            for (int i = 0; i < values.Length; i++)
            {
                parts[i] = values[i].MinU.ToString("R", CultureInfo.InvariantCulture)
                    + "/" + values[i].MaxU.ToString("R", CultureInfo.InvariantCulture)
                    + "/" + values[i].MinV.ToString("R", CultureInfo.InvariantCulture)
                    + "/" + values[i].MaxV.ToString("R", CultureInfo.InvariantCulture);
            }
            return string.Join(",", parts);
        }

        /// <summary>
        /// Numeric signature of the biome tree/canopy density settings: folded into the
        /// generation signature so changing a density scalar invalidates cached tiles.
        /// </summary>
        private float CurrentBiomeDensitySignature()
        {
            // Folds about fifty density, scale and width settings into one float. The signature
            // writes this float with "F4", so the settings do not each need their own field.
            float sum = 0.0f;
            float weight = 1.0f;
            // Each entry falls back to its literal or named constant when the config entry is
            // null. The vertical adjustments are multiplied by 10 so that small offsets move the
            // sum more. For example, an adjustment of -0.2 contributes -2 times its weight.
            float[] values = new float[]
            {
                _meadowsDistantTreeDensity != null ? _meadowsDistantTreeDensity.Value : 1.1f,
                _blackForestDistantTreeDensity != null ? _blackForestDistantTreeDensity.Value : 1.4f,
                _swampDistantTreeDensity != null ? _swampDistantTreeDensity.Value : GoldenMountainSupportWidthMultiplier,
                _mountainDistantTreeDensity != null ? _mountainDistantTreeDensity.Value : 0.65f,
                _plainsDistantTreeDensity != null ? _plainsDistantTreeDensity.Value : 0.25f,
                _mistlandsDistantTreeDensity != null ? _mistlandsDistantTreeDensity.Value : BlackForestBroadCellFractionThreshold,
                _ashlandsDistantTreeDensity != null ? _ashlandsDistantTreeDensity.Value : DefaultPlainsContinuousCoverage,
                _deepNorthDistantTreeDensity != null ? _deepNorthDistantTreeDensity.Value : BlackForestStandardCellFractionThreshold,
                _meadowsDistantCanopyDensity != null ? _meadowsDistantCanopyDensity.Value : 1.0f,
                _blackForestDistantCanopyDensity != null ? _blackForestDistantCanopyDensity.Value : GoldenMountainSupportHeightMultiplier,
                _swampDistantCanopyDensity != null ? _swampDistantCanopyDensity.Value : 1.05f,
                _mountainDistantCanopyDensity != null ? _mountainDistantCanopyDensity.Value : GoldenMountainSupportMinimumRatio,
                _plainsDistantCanopyDensity != null ? _plainsDistantCanopyDensity.Value : 0.1f,
                _mistlandsDistantCanopyDensity != null ? _mistlandsDistantCanopyDensity.Value : 0.4f,
                (_treeCardVerticalAdjustment != null ? _treeCardVerticalAdjustment.Value : -0.2f) * 10.0f,
                (_mixedVerticalAdjustment != null ? _mixedVerticalAdjustment.Value : 0.0f) * 10.0f,
                (_blackForestVerticalAdjustment != null ? _blackForestVerticalAdjustment.Value : 0.0f) * 10.0f,
                (_swampVerticalAdjustmentFinal != null ? _swampVerticalAdjustmentFinal.Value : 0.0f) * 10.0f,
                (_mountainVerticalAdjustmentFinal != null ? _mountainVerticalAdjustmentFinal.Value : 0.0f) * 10.0f,
                (_plainsVerticalAdjustmentFinal != null ? _plainsVerticalAdjustmentFinal.Value : 0.0f) * 10.0f,
                _mountainTreeHeightMultiplier != null ? _mountainTreeHeightMultiplier.Value : 2.75f,
                _mountainTreeWidthMultiplier != null ? _mountainTreeWidthMultiplier.Value : 2.3f,
                _mountainMinimumRandomScale != null ? _mountainMinimumRandomScale.Value : 0.9f,
                _mountainMaximumRandomScale != null ? _mountainMaximumRandomScale.Value : GoldenMountainSupportWidthMultiplier,
                _mountainMinimumWidthToHeightRatio != null ? _mountainMinimumWidthToHeightRatio.Value : GoldenBlackForestSupportMinimumRatio,
                _mountainMaximumWidthToHeightRatio != null ? _mountainMaximumWidthToHeightRatio.Value : GoldenBlackForestSupportMaximumRatio,
                _mountainMinimumAutomaticWidthScale != null ? _mountainMinimumAutomaticWidthScale.Value : GoldenBlackForestSupportMaximumRatio,
                _maximumMountainGroundCardWidth != null ? _maximumMountainGroundCardWidth.Value : 34.0f,
                _blackForestTreeHeightMultiplier != null ? _blackForestTreeHeightMultiplier.Value : 3.8f,
                _blackForestTreeWidthMultiplier != null ? _blackForestTreeWidthMultiplier.Value : 4.0f,
                _blackForestPineHeightMultiplier != null ? _blackForestPineHeightMultiplier.Value : GoldenMountainSupportHeightMultiplier,
                _blackForestPineWidthMultiplier != null ? _blackForestPineWidthMultiplier.Value : 1.12f,
                _blackForestPineMinimumRandomScale != null ? _blackForestPineMinimumRandomScale.Value : 0.95f,
                _blackForestPineMaximumRandomScale != null ? _blackForestPineMaximumRandomScale.Value : GoldenMountainSupportWidthMultiplier,
                _blackForestMinimumRandomScale != null ? _blackForestMinimumRandomScale.Value : 0.9f,
                _blackForestMaximumRandomScale != null ? _blackForestMaximumRandomScale.Value : 1.25f,
                _blackForestMinimumWidthToHeightRatio != null ? _blackForestMinimumWidthToHeightRatio.Value : 0.58f,
                _blackForestMaximumWidthToHeightRatio != null ? _blackForestMaximumWidthToHeightRatio.Value : 0.9f,
                _maximumBlackForestGroundCardWidth != null ? _maximumBlackForestGroundCardWidth.Value : 46.0f,
                _blackForestMinimumAutomaticWidthScale != null ? _blackForestMinimumAutomaticWidthScale.Value : GoldenMountainSupportMaximumRatio,
                _globalDistributedTreeDensity != null ? _globalDistributedTreeDensity.Value : 1.65f,
                _blackForestDistributedDensity != null ? _blackForestDistributedDensity.Value : 2.0f,
                _meadowsDistributedDensity != null ? _meadowsDistributedDensity.Value : GoldenMountainSupportMaximumRandomScale,
                _mountainDistributedDensity != null ? _mountainDistributedDensity.Value : 1.15f,
                _plainsDistributedDensity != null ? _plainsDistributedDensity.Value : 0.25f,
                _maximumCandidateCellsPerTileBuild != null ? _maximumCandidateCellsPerTileBuild.Value : MaximumSinglePlaneCardsPerRendererChunk,
                _candidateEvaluationsPerResumableStep != null ? _candidateEvaluationsPerResumableStep.Value : 48
            };
            // Each value is multiplied by a weight that grows by 0.37 per position (1, 1.37, 1.74,
            // ...). Because of this, moving an amount from one setting to another still changes
            // the sum. For example, the first two defaults give 1.1*1 + 1.4*1.37 = 3.018. Adding,
            // removing or reordering entries changes the weights of every later entry.
            for (int i = 0; i < values.Length; i++)
            {
                sum += values[i] * weight;
                weight += 0.37f;
            }
            return sum;
        }

        /// <summary>
        /// A cached tile is reusable only if all of these checks pass, in this order: the full
        /// signature string matches; the tile is not a primary-pass-only tile in a ring whose
        /// primary coverage is now complete; its boundary-band flag matches the current distance;
        /// and, for boundary tiles, the built handoff and seam overlap are close to the current
        /// ones.
        /// </summary>
        private bool ForestTileSignatureMatches(ForestTile tile, float currentDistance)
        {
            // This call rebuilds the whole signature string, so each cache check pays for one full
            // concatenation.
            if (tile.GenerationSignatureBase != CurrentForestGenerationSignatureBase()) return false;
            // A tile built only by the primary pass is rejected once its ring's primary coverage
            // is complete. The caller then gets a miss instead of restoring the partial tile.
            if (tile.PrimaryPassOnly && RingPrimaryCoverageComplete(RingForDistance(currentDistance))) return false;
            // The boundary band reaches 128 units plus one tile size past the native treeline
            // handoff. For example, a handoff of 1000 and a tile size of 256 put the limit at
            // 1384. A tile at distance 1400 is then outside the band, and a tile at 1384 is inside
            // it.
            bool boundaryBand = currentDistance <= NativeTreelineHandoff() + 128.0f + ContinuityTileSize();
            // A tile that has crossed into or out of the band since it was built is rejected, so
            // boundary and non-boundary tiles are never reused in the other role.
            if (tile.WasBoundaryBandTile != boundaryBand) return false;
            if (tile.WasBoundaryBandTile)
            {
                // Only boundary-band tiles consult the handoff and overlap they were built with.
                float currentHandoff = NativeTreelineHandoff();
                float currentOverlap = NativeTreelineSeamOverlap();
                // The tolerance is 0.5 units. For example, a tile built at handoff 1000.3 still
                // matches a current handoff of 1000.7, because the difference is 0.4. A current
                // handoff of 1000.9 gives a difference of 0.6 and rejects the tile.
                if (Mathf.Abs(tile.BuiltHandoff - currentHandoff) > 0.5f
                    || Mathf.Abs(tile.BuiltSeamOverlap - currentOverlap) > 0.5f)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns true only when a tile for the key was cached and still matches the current
        /// settings. In that case the tile comes back in tile, registered in _forestTiles, with its
        /// counters and ground-card records updated. Every false return leaves tile null and adds
        /// one to _forestCacheMisses.
        /// </summary>
        private bool TryRestoreForestTileFromCache(long key, float currentDistance, out ForestTile tile)
        {
            // A key that is present but holds null is treated as a miss, the same as a key that is
            // absent.
            if (!_forestTileCache.TryGetValue(key, out tile) || tile == null)
            {
                tile = null;
                _forestCacheMisses++;
                return false;
            }

            // The entry is removed before the match check, so after this call the cache never
            // holds the key, whatever the outcome.
            _forestTileCache.Remove(key);
            if (!ForestTileSignatureMatches(tile, currentDistance))
            {
                // On a mismatch, the tile's ground-card records are deactivated and the tile is
                // handed to the retirement queue. The caller then has to build a new tile for this
                // key.
                DeactivateGroundCardRecordsForTile(key, true);
                _forestRetirementQueue.Enqueue(tile);
                _forestCacheMisses++;
                tile = null;
                return false;
            }

            // The tile is reset and its renderer bindings cleared before it is registered again in
            // _forestTiles. The ground-card records are reactivated only after it is registered.
            tile.ResetForReuse();
            ResetForestTileRendererBindings(tile);
            _forestTiles[key] = tile;
            ActivateGroundCardRecordsForTile(key);
            // Coverage sectors are queued for the ring matching the current distance, which can
            // differ from the ring the tile was built in.
            QueueCoverageSectorsForTile(tile, RingForDistance(currentDistance));
            _forestCacheHits++;
            // The restored tile's tree and canopy card counts are added to the active totals and
            // to the per-update added count, the same as if the tile had just been built.
            _activeTreePlanesReported += tile.TreeCardCount;
            _activeCanopyPlanesReported += tile.CanopyCardCount;
            _forestPlanesAddedThisUpdate += tile.TreeCardCount + tile.CanopyCardCount;

            bool swampRestored = false;
            bool landmassRestored = false;
            // Scans every chunk once. A swamp mesh sets both flags, because it also counts as
            // landmass. A tree-card or mountain mesh sets only the landmass flag.
            for (int i = 0; i < tile.Chunks.Count; i++)
            {
                if (tile.Chunks[i].SwampBiomeMesh != null) swampRestored = true;
                if (tile.Chunks[i].TreeCardMesh != null || tile.Chunks[i].MountainBiomeMesh != null
                    || tile.Chunks[i].SwampBiomeMesh != null)
                {
                    landmassRestored = true;
                }
            }
            // The swamp restore and pool-reuse counters each grow by one per restored tile, not
            // once per swamp chunk.
            if (swampRestored)
            {
                _swampChunksRestoredFromCache++;
                _swampChunksPoolReused++;
            }
            if (landmassRestored)
            {
                // The tile root must be at the expected forest-world position; a drift is
                // reported and reset, and a failed reset is recorded as a violation.
                Vector3 expectedRoot = _root != null ? _root.transform.position : Vector3.zero;
                // The distance between the tile root and the expected root is measured against
                // TreeCardMeshBottomSink, which serves as the allowed tolerance.
                float drift = Vector3.Distance(tile.Root.transform.position, expectedRoot);
                if (drift > TreeCardMeshBottomSink)
                {
                    if (swampRestored) _swampCacheTransformMismatches++;
                    Logger.LogWarning("[New Horizons Treelines] GROUND TRANSFORM mismatch on cache restore for tile " + tile.Root.name + " -- resetting to the expected root position.");
                    tile.Root.transform.position = expectedRoot;
                    // The position is measured again after the reset, and a violation is recorded
                    // only if the tile is still out of tolerance.
                    if (Vector3.Distance(tile.Root.transform.position, expectedRoot) > TreeCardMeshBottomSink)
                    {
                        if (swampRestored) _swampPoolResetFailures++;
                        // Once _groundTransformOk is false, it is not set back to true here. The
                        // else-if branch below therefore keeps an earlier violation's detail from
                        // being overwritten by an "OK" message.
                        _groundTransformOk = false;
                        _groundTransformDetail = "VIOLATION (unresetable) on cache restore at " + tile.Root.name;
                    }
                    else if (_groundTransformOk)
                    {
                        _groundTransformDetail = "OK (transform corrected on restore, tile " + tile.Root.name + ")";
                    }
                }
            }
            // Returns true even when a transform violation was recorded. The restore itself still
            // counts as a hit.
            return true;
        }
    }
}
