/*
 * Decides whether a forest card may stand at a world position without floating or sitting in
 * water, and fixes the base height it will be drawn at. ValidateAndLockCardToVisibleGround samples
 * a grid of footprint points and a smaller root ring through TryBuildVisibleGroundSupportSample.
 * That method reads the shared _provider, may replace its height with rendered ground, and
 * classifies each point as visible land, open water or water-covered. A passing call returns a
 * PlacementValidationResult stamped with the current _placementValidationEpoch and a fresh id.
 * ValidateAndLockTrunkAnchor must be called afterwards with that result: it rejects it if the
 * epoch, id or inputs no longer match, and may lower its base to the ground under an offset trunk
 * point. Rejections go through RejectNoFloatingPlacement or RejectRootAnchor, while counters on
 * the plugin record attempts, acceptances and corrections.
 */
#nullable disable
using BepInEx;
using BepInEx.Configuration;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace TelbeVex
{
    public sealed partial class TelbeVexPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Runs its gates in a fixed order: the fallback path, provider readiness, water level,
        /// footprint sampling, visible-land ratios, root ring, slope and height spread, coastal
        /// probe, then base-height locking and clamping. A failing gate returns false through
        /// RejectNoFloatingPlacement with a reason. validation starts as Invalid with
        /// UncertainSupport, so an early exit never leaves it unset. On success validation carries
        /// finalBaseY, which includes biome sink and vertical adjustment when ground lock applies.
        /// </summary>
        private bool ValidateAndLockCardToVisibleGround(Heightmap.Biome biome, float x, float z, float footprintWidthOrRadius, float visualHeight, float distance, ForestPlacementKind kind, out PlacementValidationResult validation)
        {
            _forestFootprintChecksThisFrame++;
            validation = PlacementValidationResult.Invalid(kind, GroundRejectReason.UncertainSupport);
            // _lastValidationBiome is recorded even when the call later rejects.
            _lastValidationBiome = biome;
            _noFloatPlacementsAttempted++;
            if (IsTreeBiomeKind(kind))
            {
                _treeBiomeNoFloatAttempts++;
            }
            if (IsSwampBiome(biome))
            {
                _swampNoFloatAttempts++;
            }

            // When all three gates are off, only the centre point is sampled. Any valid non-water
            // surface is accepted at its raw provider height, with no footprint, slope or float
            // checks.
            if (!_groundAuthoritativePlacement.Value && !_enableVisibleLandSupportGate.Value && !_enableCardGroundLock.Value)
            {
                WorldSurfaceSample surface;
                if (_provider != null && _provider.TrySample(x, z, out surface) && surface.Valid && !surface.IsWaterOrOcean)
                {
                    validation = CreateValidPlacementValidation(kind, biome, x, z, footprintWidthOrRadius, visualHeight, distance, surface.GroundY);
                    _noFloatPlacementsAccepted++;
                    if (IsTreeBiomeKind(kind))
                    {
                        _treeBiomeNoFloatValidated++;
                    }
                    return true;
                }
                return RejectNoFloatingPlacement(kind, GroundRejectReason.UncertainSupport, out validation);
            }

            // From here on every sample goes through the provider, so a missing or not-ready
            // provider rejects the placement.
            if (_provider == null || !_provider.IsReady)
            {
                return RejectNoFloatingPlacement(kind, GroundRejectReason.UncertainSupport, out validation);
            }

            float waterLevel;
            // Without a water level, the fail-closed settings reject. Otherwise water is taken to
            // be at height 0, so ground at or below 0 counts as open water in the samples below.
            if (!TryGetWaterLevel(out waterLevel))
            {
                if (_failClosedIfSupportUncertain.Value || _rejectIfTerrainSupportUncertain.Value)
                {
                    return RejectNoFloatingPlacement(kind, GroundRejectReason.UncertainSupport, out validation);
                }
                waterLevel = 0f;
            }

            // The footprint grid uses the coastal safety width, which may differ from the
            // requested width. The radius is half of that width with a floor of 0.5, so a width of
            // 0.6 still samples at 0.5 from the centre.
            float footprintSize = DetailedTreeCoastalSafetyWidth(footprintWidthOrRadius, biome, kind);
            float footprintRadius = Mathf.Max(0.5f, footprintSize * 0.5f);
            // 0.70710677 is cos 45°, so each diagonal point lies exactly footprintRadius from the
            // centre, like the four axis points.
            float diagonal = footprintRadius * 0.70710677f;
            // The first nine points are the centre, the four axis ends and the four diagonal ends.
            // Index 0 must stay the centre, because later code treats supports[0] as the card's
            // own ground.
            var offsets = new List<Vector2>
            {
                Vector2.zero,
                new Vector2(-footprintRadius, 0f),
                new Vector2(footprintRadius, 0f),
                new Vector2(0f, footprintRadius),
                new Vector2(0f, -footprintRadius),
                new Vector2(-diagonal, -diagonal),
                new Vector2(-diagonal, diagonal),
                new Vector2(diagonal, -diagonal),
                new Vector2(diagonal, diagonal)
            };
            // Edge points fill the gaps so that no stretch along an axis or diagonal is longer
            // than maxUnsupportedSpan. That span has a floor of 0.25 and is 1.5 when the setting
            // is absent.
            float maxUnsupportedSpan = _maximumUnsupportedSpan != null ? Mathf.Max(0.25f, _maximumUnsupportedSpan.Value) : 1.5f;
            // Example: radius 3 and span 1.5 give CeilToInt(6 / 1.5) = 4 steps. i = 1..3 then adds
            // points at -1.5, 0 and 1.5 on each of four lines, 12 extra points and 21 samples in
            // total; the offset 0 re-samples the centre.
            int edgeSteps = Mathf.Max(1, Mathf.CeilToInt(footprintRadius * 2f / maxUnsupportedSpan));
            for (int i = 1; i < edgeSteps; i++)
            {
                float offset = Mathf.Lerp(-footprintRadius, footprintRadius, i / (float)edgeSteps);
                offsets.Add(new Vector2(offset, 0f));
                offsets.Add(new Vector2(0f, offset));
                float diagonalEdge = offset * 0.70710677f;
                offsets.Add(new Vector2(diagonalEdge, diagonalEdge));
                offsets.Add(new Vector2(diagonalEdge, -diagonalEdge));
            }

            Vector2[] samplePoints = offsets.ToArray();
            // supportHeights is sized to the footprint grid, which has at least nine entries, so
            // the nine-point root ring below can reuse it.
            var supports = new VisibleGroundSupportSample[samplePoints.Length];
            var supportHeights = new float[samplePoints.Length];
            int supportCount = 0;
            int visibleLandCount = 0;
            int waterCount = 0;
            int swampSampleCount = 0;
            float observedMinimum = float.MaxValue;
            float observedMaximum = float.MinValue;
            bool sawWaterSample = false;

            for (int i = 0; i < samplePoints.Length; i++)
            {
                float sampleX = x + samplePoints[i].x;
                float sampleZ = z + samplePoints[i].y;
                VisibleGroundSupportSample support;
                // A single point the provider cannot sample rejects the whole placement instead of
                // being skipped.
                if (!TryBuildVisibleGroundSupportSample(biome, sampleX, sampleZ, distance, waterLevel, out support))
                {
                    return RejectNoFloatingPlacement(kind, GroundRejectReason.UncertainSupport, out validation);
                }

                supports[i] = support;
                if (IsSwampBiome(support.Surface.Biome)) swampSampleCount++;
                // At distances where RequiresExactVisibleLandSupport holds, every point must have
                // exact terrain support.
                if (RequiresExactVisibleLandSupport(distance) && !support.ExactSupport)
                {
                    return RejectNoFloatingPlacement(kind, GroundRejectReason.UncertainSupport, out validation);
                }

                // Centre-only checks, run before any ratio gate. A swamp card whose centre lands
                // outside swamp rejects, and so does a centre below the visible water surface, an
                // open-water centre, or swamp ground deeper than the allowed shallow depth.
                if (i == 0)
                {
                    if (IsSwampBiome(biome) && !IsSwampBiome(support.Surface.Biome))
                    {
                        _swampWrongBiomeRejections++;
                        return RejectNoFloatingPlacement(kind, GroundRejectReason.Unsupported, out validation);
                    }
                    if (_rejectCardsBelowWaterSurface.Value && !support.AboveVisibleWater)
                    {
                        return RejectNoFloatingPlacement(kind, GroundRejectReason.BelowWater, out validation);
                    }
                    if (_rejectOpenWaterCards.Value && support.OpenWater)
                    {
                        return RejectNoFloatingPlacement(kind, GroundRejectReason.BelowWater, out validation);
                    }
                    bool allowedShallowSwamp = IsSwampBiome(biome) && _enableSwampTreeCards.Value && _swampAllowShallowWetGround.Value;
                    // Example: water level 30 with a maximum shallow depth of 0.5 rejects a swamp
                    // centre whose ground is below 29.5.
                    if (allowedShallowSwamp && support.Surface.GroundY < waterLevel - _swampMaxShallowWaterDepth.Value)
                    {
                        return RejectNoFloatingPlacement(kind, GroundRejectReason.BelowWater, out validation);
                    }
                }

                // Water-covered points are counted for the coastline rule. With the any-water
                // setting on, or absent, the first such point rejects at once.
                if (support.WaterCovered)
                {
                    waterCount++;
                    sawWaterSample = true;
                    if (_rejectAnyFootprintSampleWater == null || _rejectAnyFootprintSampleWater.Value)
                    {
                        return RejectNoFloatingPlacement(kind, GroundRejectReason.Water, out validation);
                    }
                }

                // Only visible-land points contribute heights. supportCount here is a running
                // index into supportHeights, which the root ring later overwrites from zero.
                if (support.VisibleLand)
                {
                    visibleLandCount++;
                    supportHeights[supportCount++] = support.Surface.GroundY;
                    observedMinimum = Mathf.Min(observedMinimum, support.Surface.GroundY);
                    observedMaximum = Mathf.Max(observedMaximum, support.Surface.GroundY);
                }
            }

            // The ratio, swamp-biome and between-sample gates run only when the visible-land gate
            // is on.
            if (_enableVisibleLandSupportGate.Value)
            {
                // The minimum count is clamped to between 1 and the number of grid points, so an
                // oversized setting cannot demand more samples than exist.
                int minimumSamples = Mathf.Clamp(_minimumVisibleLandSamples.Value, 1, samplePoints.Length);
                if (visibleLandCount < minimumSamples)
                {
                    return RejectNoFloatingPlacement(kind, GroundRejectReason.VisibleLandRatio, out validation);
                }
                float visibleRatio = visibleLandCount / (float)samplePoints.Length;
                // Swamp cards use their own ratio, 0.65 by default. Other biomes take the stricter
                // of the required and minimum footprint ratios, with the minimum defaulting to 0.7
                // when its setting is absent.
                float requiredVisibleRatio = IsSwampBiome(biome) ? (_minimumSwampFootprintSupportRatio != null ? Mathf.Clamp01(_minimumSwampFootprintSupportRatio.Value) : 0.65f) : Mathf.Max(Mathf.Clamp01(_requiredVisibleLandSampleRatio.Value), (_minimumFootprintSupportRatio != null ? Mathf.Clamp01(_minimumFootprintSupportRatio.Value) : 0.7f));
                // When water was seen and coastline rejection is on, the coastline ratio can only
                // raise the bar, because of the Max.
                if (_rejectCoastlineEdgeFloaters.Value && (sawWaterSample || waterCount > 0))
                {
                    requiredVisibleRatio = Mathf.Max(requiredVisibleRatio, Mathf.Clamp01(_coastlineVisibleLandSampleRatio.Value));
                }
                // Small gives a little slack, so a ratio equal to the requirement still passes.
                // Example: 15 of 21 points visible is about 0.714, which passes 0.7 but fails a
                // coastline ratio of 0.8; that failure is reported as Water because water was
                // seen.
                if (visibleRatio + Small < requiredVisibleRatio)
                {
                    return RejectNoFloatingPlacement(kind, sawWaterSample ? GroundRejectReason.Water : GroundRejectReason.VisibleLandRatio, out validation);
                }
                // Swamp cards also need enough points whose own biome is swamp, 0.70 by default.
                // These are counted separately from visible land.
                if (IsSwampBiome(biome))
                {
                    float swampRatio = swampSampleCount / (float)samplePoints.Length;
                    float requiredSwampRatio = _minimumSwampBiomeFootprintRatio != null ? Mathf.Clamp01(_minimumSwampBiomeFootprintRatio.Value) : 0.70f;
                    if (swampRatio + Small < requiredSwampRatio)
                    {
                        _swampWrongBiomeRejections++;
                        return RejectNoFloatingPlacement(kind, GroundRejectReason.Unsupported, out validation);
                    }
                }
                if (_rejectIfWaterBetweenSamples.Value)
                {
                    GroundRejectReason waterReason;
                    // HasWaterBetweenFootprintSamples checks the ground between grid points and
                    // supplies its own reject reason.
                    if (HasWaterBetweenFootprintSamples(biome, x, z, samplePoints, distance, waterLevel, out waterReason))
                    {
                        return RejectNoFloatingPlacement(kind, waterReason, out validation);
                    }
                }
            }

            // The root ring is a second nine-point check around the centre, sized by
            // GroundSupportWidth, with a radius of at least
            // BlackForestStandardCellFractionThreshold.
            float rootSize = GroundSupportWidth(footprintWidthOrRadius, biome, kind);
            float rootRadius = Mathf.Max(BlackForestStandardCellFractionThreshold, rootSize * 0.5f);
            float rootDiagonal = rootRadius * 0.70710677f;
            var rootOffsets = new[]
            {
                Vector2.zero,
                new Vector2(-rootRadius, 0f),
                new Vector2(rootRadius, 0f),
                new Vector2(0f, rootRadius),
                new Vector2(0f, -rootRadius),
                new Vector2(-rootDiagonal, -rootDiagonal),
                new Vector2(-rootDiagonal, rootDiagonal),
                new Vector2(rootDiagonal, -rootDiagonal),
                new Vector2(rootDiagonal, rootDiagonal)
            };

            int rootSupportCount = 0;
            // Resetting the extremes means the height spread and the float checks below use
            // root-ring heights only, not the wider footprint.
            observedMinimum = float.MaxValue;
            observedMaximum = float.MinValue;
            for (int i = 0; i < rootOffsets.Length; i++)
            {
                VisibleGroundSupportSample support;
                if (!TryBuildVisibleGroundSupportSample(biome, x + rootOffsets[i].x, z + rootOffsets[i].y, distance, waterLevel, out support))
                {
                    return RejectNoFloatingPlacement(kind, GroundRejectReason.UncertainSupport, out validation);
                }
                if (RequiresExactVisibleLandSupport(distance) && !support.ExactSupport)
                {
                    return RejectNoFloatingPlacement(kind, GroundRejectReason.UncertainSupport, out validation);
                }
                // Unlike the footprint grid, the root ring tolerates no wet point: any point that
                // is not dry visible land rejects as Water.
                if (!support.VisibleLand || support.WaterCovered || support.OpenWater)
                {
                    return RejectNoFloatingPlacement(kind, GroundRejectReason.Water, out validation);
                }
                // Slope at or above the biome's limit at any root point rejects, reported as
                // HeightMismatch.
                if (support.Surface.SlopeDegrees >= BiomeMaxSlope(biome))
                {
                    return RejectNoFloatingPlacement(kind, GroundRejectReason.HeightMismatch, out validation);
                }
                // Overwrites supportHeights from index 0. SupportedBaseHeight later reads only the
                // first rootSupportCount entries.
                supportHeights[rootSupportCount++] = support.Surface.GroundY;
                observedMinimum = Mathf.Min(observedMinimum, support.Surface.GroundY);
                observedMaximum = Mathf.Max(observedMaximum, support.Surface.GroundY);
            }

            float rootRatio = rootSupportCount / (float)rootOffsets.Length;
            // When the settings are absent, the required ratio defaults to 0.75 for swamp and 0.8
            // otherwise.
            float requiredRootRatio = IsSwampBiome(biome) ? (_minimumSwampRootSupportRatio != null ? Mathf.Clamp01(_minimumSwampRootSupportRatio.Value) : 0.75f) : (_minimumRootSupportRatio != null ? Mathf.Clamp01(_minimumRootSupportRatio.Value) : 0.8f);
            if (rootSupportCount <= 0 || rootRatio + Small < requiredRootRatio)
            {
                return RejectNoFloatingPlacement(kind, GroundRejectReason.Unsupported, out validation);
            }

            // Cards whose root width exceeds 10 use the tighter large-card variance, 0.75 by
            // default, instead of the standard card's 1.5.
            bool large = rootSize > 10f;
            float maximumVariance = large
                ? (_maxGroundHeightVarianceLargeCard != null ? _maxGroundHeightVarianceLargeCard.Value : 0.75f)
                : (_maxGroundHeightVarianceStandardCard != null ? _maxGroundHeightVarianceStandardCard.Value : 1.5f);
            // The allowed spread is the smaller of the biome limit and the card-size limit.
            // Example: root heights from 10.0 to 10.9 fail a large card at 0.75, but pass a
            // standard card at 1.5 if the biome limit allows it.
            if (observedMaximum - observedMinimum > Mathf.Min(MaxFootprintHeightDiffForBiome(biome), maximumVariance))
            {
                return RejectNoFloatingPlacement(kind, GroundRejectReason.HeightMismatch, out validation);
            }

            float detailedTreeNearWaterRadius = DetailedTreeCoastalNearWaterRadius(biome, kind);
            float detailedTreeCoastalMinimum = DetailedTreeCoastalMinimumAboveWater(biome, kind);
            // The coastal probe runs only when its radius exceeds TreeCardMeshBottomSink. Its
            // reason is narrowed to Unsupported or Water.
            if (detailedTreeNearWaterRadius > TreeCardMeshBottomSink)
            {
                GroundRejectReason nearWaterReason;
                if (HasUnsafeWaterNearFootprint(x, z, detailedTreeNearWaterRadius, waterLevel, biome, detailedTreeCoastalMinimum, out nearWaterReason))
                {
                    return RejectNoFloatingPlacement(kind, nearWaterReason == GroundRejectReason.Unsupported ? GroundRejectReason.Unsupported : GroundRejectReason.Water, out validation);
                }
            }

            bool groundLockApplies = GroundLockApplies(kind);
            // With ground lock, the base comes from the root heights through the configured mode.
            // Without it, the raw centre ground is used.
            float finalBaseY = groundLockApplies ? SupportedBaseHeight(supportHeights, rootSupportCount, _cardBaseHeightMode.Value) : supports[0].Surface.GroundY;
            bool rootAnchorApplies = RootAnchorApplies(kind, biome);
            // Biome sink is applied here only when the root anchor does not apply.
            // ValidateAndLockTrunkAnchor applies its own sink whenever ground lock applies.
            float biomeSink = groundLockApplies && !rootAnchorApplies ? BiomeSinkIntoGround(biome) : 0f;
            if (biomeSink > 0f)
            {
                finalBaseY -= biomeSink;
                _noFloatCardsSunkIntoGround++;
            }
            float centerTerrainY = supports[0].Surface.GroundY;
            // The base may sit at most _maxCardBaseAboveGround above the lowest root point.
            // Example: a lowest root of 10.0 and a limit of 0.2 cap the base at 10.2, so a base of
            // 10.5 is lowered to 10.2. It rejects instead if float rejection is on and 10.5
            // exceeds the lowest root plus the float tolerance.
            float maximumBaseY = observedMinimum + _maxCardBaseAboveGround.Value;
            if (groundLockApplies && finalBaseY > maximumBaseY)
            {
                if (_rejectIfFinalBaseFloats.Value && finalBaseY > observedMinimum + _finalBaseFloatTolerance.Value)
                {
                    return RejectNoFloatingPlacement(kind, GroundRejectReason.FinalFloating, out validation);
                }
                finalBaseY = maximumBaseY;
                _groundLockLowered++;
            }

            // Compares against both the lowest root point and the centre ground, so a base that
            // was clamped above still fails if it exceeds either by more than the tolerance.
            if (_rejectIfFinalBaseFloats.Value)
            {
                if (finalBaseY > observedMinimum + _finalBaseFloatTolerance.Value || finalBaseY > centerTerrainY + _finalBaseFloatTolerance.Value)
                {
                    return RejectNoFloatingPlacement(kind, GroundRejectReason.FinalFloating, out validation);
                }
            }

            // The centre ground must clear the water by the biome minimum, unless it qualifies as
            // allowed shallow swamp ground.
            bool allowedShallowSwampSupport = IsAllowedShallowSwampSupport(biome, supports[0].Surface, waterLevel);
            if (_rejectCardsBelowWaterSurface.Value && !allowedShallowSwampSupport && supports[0].Surface.GroundY < waterLevel + MinimumBaseAboveWaterForBiome(biome))
            {
                return RejectNoFloatingPlacement(kind, GroundRejectReason.BelowWater, out validation);
            }

            float adjustment = 0f;
            // The biome vertical adjustment is added after every float and water check, so those
            // checks see the unadjusted base.
            if (groundLockApplies)
            {
                adjustment = VerticalAdjustmentForBiome(biome);
                finalBaseY += adjustment;
                _lastAppliedVerticalAdjustment = adjustment;
                // These fields only record the resulting visible root height and its error against
                // the centre ground plus the same adjustment. They do not change the result.
                _lastFinalVisibleRootY = ResolveFinalVisibleRootY(finalBaseY, rootAnchorApplies, IsGroundLevelCardKind(kind));
                float expectedVisibleRootY = ResolveFinalVisibleRootY(supports[0].Surface.GroundY + adjustment, rootAnchorApplies, IsGroundLevelCardKind(kind));
                _lastFinalVisibleRootError = _lastFinalVisibleRootY - expectedVisibleRootY;
                if (adjustment < 0f)
                {
                    _cardsCorrectedDownward++;
                }
            }

            validation = CreateValidPlacementValidation(kind, biome, x, z, footprintWidthOrRadius, visualHeight, distance, finalBaseY);
            // Counts placements where the coastal safety width is narrower than the requested
            // width by more than TreeCardMeshBottomSink.
            if (AllowsDetailedTreeCoastalOverhang(biome, kind) && footprintSize + TreeCardMeshBottomSink < footprintWidthOrRadius)
            {
                _coastalFoliageOverhangPlacementsAccepted++;
            }
            _noFloatPlacementsAccepted++;
            if (IsTreeBiomeKind(kind))
            {
                _treeBiomeNoFloatValidated++;
            }
            return true;
        }
        /// <summary>
        /// Samples one point from _provider and classifies it against the card's biome and the
        /// given water level. Returns false only when the provider is missing or the sample is
        /// invalid, leaving support at its default.
        /// </summary>
        private bool TryBuildVisibleGroundSupportSample(Heightmap.Biome cardBiome, float x, float z, float distance, float waterLevel, out VisibleGroundSupportSample support)
        {
            support = default(VisibleGroundSupportSample);
            _forestTerrainSamplesThisFrame++;
            WorldSurfaceSample surface;
            if (_provider == null || !_provider.TrySample(x, z, out surface) || !surface.Valid)
            {
                return false;
            }
            float renderedGroundY;
            string renderedSource;
            // When a rendered ground height resolves, it replaces the provider height before any
            // classification, so every flag below reflects the rendered height.
            if (TryResolveRenderedGroundY(x, z, distance, surface.GroundY, out renderedGroundY, out renderedSource))
            {
                surface.GroundY = renderedGroundY;
                _lastGroundedRenderedSource = renderedSource;
                _lastRenderedGroundY = renderedGroundY;
            }

            support.Surface = surface;
            support.WaterHeight = waterLevel;
            support.ExactSupport = HasExactTerrainSupportAt(x, z, distance);
            bool allowedShallowSwampSupport = IsAllowedShallowSwampSupport(cardBiome, surface, waterLevel);
            // Open water means an ocean biome bit, or ground at or below the water level that is
            // not allowed shallow swamp ground.
            support.OpenWater = (surface.Biome & Heightmap.Biome.Ocean) != 0 || (surface.GroundY <= waterLevel && !allowedShallowSwampSupport);
            float minimumAboveWater = MinimumBaseAboveWaterForBiome(cardBiome);
            // Example: water at 30 and a biome minimum of 0.3 need ground of at least 30.3, unless
            // the point is allowed shallow swamp ground.
            support.AboveVisibleWater = !support.OpenWater && (allowedShallowSwampSupport || surface.GroundY >= waterLevel + minimumAboveWater);
            // Water-covered adds two optional rules on top of open water. Both are waived for
            // allowed shallow swamp ground.
            support.WaterCovered = support.OpenWater || (!allowedShallowSwampSupport && ((_rejectCardsBelowWaterSurface.Value && !support.AboveVisibleWater) || (_rejectOpenWaterCards.Value && surface.IsWaterOrOcean)));
            // Visible land requires all three conditions: exact terrain support, above visible
            // water, and not water-covered.
            support.VisibleLand = support.ExactSupport && support.AboveVisibleWater && !support.WaterCovered;
            return true;
        }
        /// <summary>
        /// Shallow wet ground counts as support only when both the card and the sampled surface are
        /// swamp, the setting is on, and the surface has no ocean bit. The depth defaults to
        /// DefaultPlainsContinuousCoverage when its setting is absent.
        /// </summary>
        private bool IsAllowedShallowSwampSupport(Heightmap.Biome cardBiome, WorldSurfaceSample surface, float waterLevel)
        {
            if (IsSwampBiome(cardBiome) && IsSwampBiome(surface.Biome) && _swampAllowShallowWetGround != null && _swampAllowShallowWetGround.Value && (surface.Biome & Heightmap.Biome.Ocean) == 0)
            {
                return surface.GroundY >= waterLevel - (_swampMaxShallowWaterDepth != null ? _swampMaxShallowWaterDepth.Value : DefaultPlainsContinuousCoverage);
            }
            return false;
        }
        /// <summary>
        /// Single-surface check. Invalid or ocean samples fail and dry samples pass. Wet samples
        /// pass only when a water level is known and the surface's own biome allows shallow swamp
        /// support.
        /// </summary>
        private bool CandidateSurfaceSupported(WorldSurfaceSample surface)
        {
            if (!surface.Valid || (surface.Biome & Heightmap.Biome.Ocean) != 0)
            {
                return false;
            }
            if (!surface.IsWaterOrOcean)
            {
                return true;
            }
            float waterLevel;
            return TryGetWaterLevel(out waterLevel) && IsAllowedShallowSwampSupport(surface.Biome, surface, waterLevel);
        }
        /// <summary>
        /// Builds a valid result and records the inputs it was checked against, the current epoch,
        /// and a new id from the pre-incremented counter. ValidateAndLockTrunkAnchor compares these
        /// values before it uses the result.
        /// </summary>
        private PlacementValidationResult CreateValidPlacementValidation(ForestPlacementKind kind, Heightmap.Biome biome, float x, float z, float width, float height, float distance, float finalBaseY)
        {
            var validation = PlacementValidationResult.Valid(kind, finalBaseY);
            validation.ValidatedBiome = biome;
            validation.ValidatedCenterX = x;
            validation.ValidatedCenterZ = z;
            validation.ValidatedWidth = width;
            validation.ValidatedHeight = height;
            validation.ValidatedDistance = distance;
            validation.ValidationEpoch = _placementValidationEpoch;
            validation.ValidationId = ++_nextPlacementValidationId;
            return validation;
        }
        /// <summary>
        /// Root anchoring requires the trunk-anchor setting. Fill cards and tree cards each use
        /// their own setting. Biome cards choose by swamp, then mountain, then plains, falling back
        /// to the mixed-tree setting. Every other kind is excluded.
        /// </summary>
        private bool RootAnchorApplies(ForestPlacementKind kind, Heightmap.Biome biome)
        {
            if (_enableTrunkAnchorGrounding == null || !_enableTrunkAnchorGrounding.Value)
            {
                return false;
            }
            if (kind == ForestPlacementKind.FillCard)
            {
                return _applyRootToFillTreeCards.Value;
            }
            if (kind == ForestPlacementKind.TreeCard)
            {
                return _applyRootToMixedTreeCards.Value;
            }
            if (kind != ForestPlacementKind.BiomeCard)
            {
                return false;
            }
            if (IsSwampBiome(biome))
            {
                return _applyRootToSwampTreeCards.Value;
            }
            if (IsMountainBiomeB(biome))
            {
                return _applyRootToMountainTreeCards.Value;
            }
            if (IsPlainsBiomeB(biome))
            {
                return _applyRootToPlainsTreeCards.Value;
            }
            return _applyRootToMixedTreeCards.Value;
        }
        /// <summary>
        /// Second stage after ValidateAndLockCardToVisibleGround. Checks that validation belongs to
        /// the current epoch and matches this position, size, kind and biome, then samples ground
        /// around a trunk point offset from the centre. If that ground is dry and close enough, it
        /// lowers FinalBaseY to it and records the anchor on validation through ref. Rejections
        /// pass the dry ratio seen so far to RejectRootAnchor.
        /// </summary>
        private bool ValidateAndLockTrunkAnchor(ref PlacementValidationResult validation, Heightmap.Biome biome, float x, float z, float width, float height, float angle, float distance, ForestPlacementKind kind)
        {
            _rootAnchorAttempts++;
            // An epoch change reports StaleValidation. An invalid result or a non-positive id
            // within the current epoch reports MissingValidation.
            if (!validation.IsValid || validation.ValidationEpoch != _placementValidationEpoch || validation.ValidationId <= 0)
            {
                return RejectRootAnchor(ref validation, biome, validation.ValidationEpoch != _placementValidationEpoch ? RootAnchorRejectReason.StaleValidation : RootAnchorRejectReason.MissingValidation, 0f);
            }
            if (!IsPlacementValidationCurrentAndMatching(validation, x, z, width, height, kind) || validation.ValidatedBiome != biome)
            {
                return RejectRootAnchor(ref validation, biome, RootAnchorRejectReason.MismatchedValidation, 0f);
            }
            float waterLevel;
            if (!TryGetWaterLevel(out waterLevel))
            {
                return RejectRootAnchor(ref validation, biome, RootAnchorRejectReason.Unsupported, 0f);
            }

            // side is the unit vector at angle, and forward is side rotated by 90 degrees.
            // Example: angle 0 gives side (1, 0) and forward (0, 1), so the root point moves by
            // the forward setting along z and by the side setting along x.
            var side = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
            var forward = new Vector2(-side.y, side.x);
            Vector2 root = new Vector2(x, z) + forward * _rootAnchorForwardOffset.Value + side * _rootAnchorSideOffset.Value;
            float radius = Mathf.Max(0.1f, _rootAnchorSampleRadius.Value);
            float diagonal = radius * 0.70710677f;
            // Extra samples add four diagonals, giving nine points instead of five. Forward and
            // side are perpendicular unit vectors, so each diagonal sum scaled by radius times cos
            // 45° also lies radius away from the root.
            Vector2[] offsets = _rootAnchorExtraSamples.Value
                ? new[]
                {
                    Vector2.zero,
                    forward * radius,
                    forward * -radius,
                    side * -radius,
                    side * radius,
                    (forward + side) * diagonal,
                    (forward - side) * diagonal,
                    (-forward + side) * diagonal,
                    (-forward - side) * diagonal
                }
                : new[]
                {
                    Vector2.zero,
                    forward * radius,
                    forward * -radius,
                    side * -radius,
                    side * radius
                };

            bool exactSupport = RequiresExactVisibleLandSupport(distance);
            float rootMinimumAboveWater = RootMinimumBaseAboveWaterForBiome(biome);
            int supportCount = 0;
            int drySupportCount = 0;
            float rootGroundY = 0f;
            float observedMinimum = float.MaxValue;
            bool hasRootGround = false;
            for (int i = 0; i < offsets.Length; i++)
            {
                VisibleGroundSupportSample support;
                if (!TryBuildVisibleGroundSupportSample(biome, root.x + offsets[i].x, root.y + offsets[i].y, distance, waterLevel, out support))
                {
                    // A failed sample at the root point, or with either strict setting on,
                    // rejects. Otherwise the point is skipped but still counts in the ratio's
                    // denominator.
                    if (i == 0 || _rejectIfRootAnchorUnsupported.Value || _failClosedIfSupportUncertain.Value)
                    {
                        return RejectRootAnchor(ref validation, biome, RootAnchorRejectReason.Unsupported, drySupportCount / (float)offsets.Length);
                    }
                    continue;
                }
                if (exactSupport && !support.ExactSupport)
                {
                    return RejectRootAnchor(ref validation, biome, RootAnchorRejectReason.Unsupported, drySupportCount / (float)offsets.Length);
                }
                supportCount++;
                bool allowedShallowSwampSupport = IsAllowedShallowSwampSupport(biome, support.Surface, waterLevel);
                // A point counts as wet if it is open water, a water or ocean surface, or lower
                // than water plus the root minimum, unless it is allowed shallow swamp ground.
                bool water = !allowedShallowSwampSupport && (support.OpenWater || support.Surface.IsWaterOrOcean || support.Surface.GroundY < waterLevel + rootMinimumAboveWater);
                if (water)
                {
                    // Water under the root point itself always rejects. Elsewhere it rejects only
                    // with the below-water setting; otherwise the point is skipped as not dry.
                    if (i == 0 || _rejectIfRootAnchorBelowWater.Value)
                    {
                        return RejectRootAnchor(ref validation, biome, RootAnchorRejectReason.Water, drySupportCount / (float)offsets.Length);
                    }
                    continue;
                }
                drySupportCount++;
                observedMinimum = Mathf.Min(observedMinimum, support.Surface.GroundY);
                if (i == 0)
                {
                    hasRootGround = true;
                    rootGroundY = support.Surface.GroundY;
                }
            }

            // The ratio divides by all offsets, so skipped points lower it. Example: 7 dry points
            // of 9 give about 0.78, which fails a required 0.8 with DryRatio.
            float ratio = drySupportCount / (float)offsets.Length;
            // The minimum is clamped to between 1 and the offset count. Both the sampled points
            // and the dry points must meet it.
            int minimumSamples = Mathf.Clamp(_rootAnchorMinimumSamples.Value, 1, offsets.Length);
            float requiredDryRatio = RootAnchorRequiredDryRatioForBiome(biome);
            if (!hasRootGround || supportCount < minimumSamples)
            {
                return RejectRootAnchor(ref validation, biome, RootAnchorRejectReason.Unsupported, ratio);
            }
            if (drySupportCount < minimumSamples || ratio + Small < requiredDryRatio)
            {
                return RejectRootAnchor(ref validation, biome, RootAnchorRejectReason.DryRatio, ratio);
            }

            // The channel probe runs when the generic setting is on, or for swamp cards when the
            // swamp open-water setting is on.
            bool rejectWaterChannel = _rejectIfRootAnchorOverWaterChannel.Value || (IsSwampBiome(biome) && _swampRejectRootNearOpenWater.Value);
            RootAnchorRejectReason channelReason;
            if (rejectWaterChannel && HasUnsafeRootWaterChannel(biome, root, side, forward, distance, waterLevel, rootMinimumAboveWater, out channelReason))
            {
                return RejectRootAnchor(ref validation, biome, channelReason, ratio);
            }

            // observedMinimum already includes the root point, so this is the lowest dry ground
            // around the trunk.
            float supportedRootGround = Mathf.Min(rootGroundY, observedMinimum);
            float floatAbove = validation.FinalBaseY - supportedRootGround;
            // A base too far above that ground rejects instead of being pulled down. Both the
            // float tolerance and the maximum-above-ground limit apply.
            if (floatAbove > _rootAnchorFloatTolerance.Value + Small || floatAbove > _rootAnchorMaximumAboveGround.Value + Small)
            {
                return RejectRootAnchor(ref validation, biome, RootAnchorRejectReason.FloatHeight, ratio);
            }

            float preLockBaseY = validation.FinalBaseY;
            // The lock can only lower the base, never raise it. The counter records only a
            // lowering larger than Small.
            float rootLockedBaseY = Mathf.Min(preLockBaseY, supportedRootGround);
            if (rootLockedBaseY < validation.FinalBaseY - Small)
            {
                _groundLockLowered++;
            }

            // Here the sink depends only on ground lock, not on RootAnchorApplies.
            float rootBiomeSink = GroundLockApplies(kind) ? BiomeSinkIntoGround(biome) : 0f;
            if (rootBiomeSink > 0f)
            {
                rootLockedBaseY -= rootBiomeSink;
                _noFloatCardsSunkIntoGround++;
            }
            // Writes the locked base and the anchor details back into the caller's validation.
            // RootAnchorValidationId ties the anchor to that validation's id.
            validation.FinalBaseY = rootLockedBaseY;
            validation.RootAnchorValidated = true;
            validation.RootAnchorWorldPosition = new Vector3(root.x, rootLockedBaseY, root.y);
            validation.RootAnchorGroundY = rootGroundY;
            validation.RootAnchorWaterY = waterLevel;
            validation.RootAnchorDrySampleRatio = ratio;
            validation.RootAnchorRejectReason = RootAnchorRejectReason.None;
            validation.RootAnchorAngle = angle;
            validation.RootAnchorMode = _rootAnchorMode.Value;
            validation.RootPreLockBaseY = preLockBaseY;
            validation.RootLockedBaseY = rootLockedBaseY;
            validation.RootAnchorValidationEpoch = _placementValidationEpoch;
            validation.RootAnchorValidationId = validation.ValidationId;
            // Records the visible root height and its error against the supported ground plus the
            // biome vertical adjustment. These values do not affect the result.
            _lastFinalVisibleRootY = ResolveFinalVisibleRootY(rootLockedBaseY, true, IsGroundLevelCardKind(kind));
            float expectedRootVisibleY = ResolveFinalVisibleRootY(supportedRootGround + VerticalAdjustmentForBiome(biome), true, IsGroundLevelCardKind(kind));
            _lastFinalVisibleRootError = _lastFinalVisibleRootY - expectedRootVisibleY;
            _rootAnchorAccepted++;
            RegisterRootBiomeOutcome(biome, true);
            return true;
        }
        /// <summary>
        /// Probes twelve points around the root: the four axes at half and full radius, plus four
        /// diagonals at full radius. Returns true with a reason at the first unsupported or wet
        /// point.
        /// </summary>
        private bool HasUnsafeRootWaterChannel(Heightmap.Biome biome, Vector2 root, Vector2 right, Vector2 forward, float distance, float waterLevel, float minimumAboveWater, out RootAnchorRejectReason reason)
        {
            reason = RootAnchorRejectReason.None;
            float channelRadius = Mathf.Max(0.1f, _rootAnchorSampleRadius.Value);
            // Swamp cards with the open-water setting probe at least the swamp channel radius,
            // which can only widen the ring.
            if (IsSwampBiome(biome) && _swampRejectRootNearOpenWater.Value)
            {
                channelRadius = Mathf.Max(channelRadius, _swampRootWaterChannelProbeRadius.Value);
            }
            float halfRadius = channelRadius * 0.5f;
            float diagonal = channelRadius * 0.70710677f;
            Vector2[] channelOffsets =
            {
                forward * halfRadius, forward * -halfRadius,
                right * halfRadius, right * -halfRadius,
                forward * channelRadius, forward * -channelRadius,
                right * channelRadius, right * -channelRadius,
                (forward + right) * diagonal, (forward - right) * diagonal,
                (-forward + right) * diagonal, (-forward - right) * diagonal
            };
            bool exactSupport = RequiresExactVisibleLandSupport(distance);
            for (int i = 0; i < channelOffsets.Length; i++)
            {
                VisibleGroundSupportSample support;
                if (!TryBuildVisibleGroundSupportSample(biome, root.x + channelOffsets[i].x, root.y + channelOffsets[i].y, distance, waterLevel, out support))
                {
                    // Points that cannot be sampled are skipped unless a strict setting asks to
                    // fail closed.
                    if (_rejectIfRootAnchorUnsupported.Value || _failClosedIfSupportUncertain.Value)
                    {
                        reason = RootAnchorRejectReason.Unsupported;
                        return true;
                    }
                    continue;
                }
                if (exactSupport && !support.ExactSupport)
                {
                    reason = RootAnchorRejectReason.Unsupported;
                    return true;
                }
                bool allowedShallowSwampSupport = IsAllowedShallowSwampSupport(biome, support.Surface, waterLevel);
                // Uses the same wet test as the root anchor samples, so a channel is any probe
                // point that would not count as dry there.
                if (!allowedShallowSwampSupport && (support.OpenWater || support.Surface.IsWaterOrOcean || support.Surface.GroundY < waterLevel + minimumAboveWater))
                {
                    reason = RootAnchorRejectReason.WaterChannel;
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Swamp roots must clear the water by the larger of the biome minimum and the swamp root
        /// setting.
        /// </summary>
        private float RootMinimumBaseAboveWaterForBiome(Heightmap.Biome biome)
        {
            if (IsSwampBiome(biome))
            {
                return Mathf.Max(MinimumBaseAboveWaterForBiome(biome), _swampRootAnchorMinimumBaseAboveWater.Value);
            }
            return MinimumBaseAboveWaterForBiome(biome);
        }
        /// <summary>
        /// Each branch takes the stricter of two ratio settings, and swamp cards ignore the generic
        /// pair. When the settings are absent the defaults are 0.75 for swamp and 0.8 otherwise.
        /// </summary>
        private float RootAnchorRequiredDryRatioForBiome(Heightmap.Biome biome)
        {
            float generic = Mathf.Max(_rootAnchorRequiredDryRatio != null ? Mathf.Clamp01(_rootAnchorRequiredDryRatio.Value) : 0.8f, _minimumRootSupportRatio != null ? Mathf.Clamp01(_minimumRootSupportRatio.Value) : 0.8f);
            if (IsSwampBiome(biome))
            {
                return Mathf.Max(_swampRootAnchorRequiredDryRatio != null ? Mathf.Clamp01(_swampRootAnchorRequiredDryRatio.Value) : 0.75f, _minimumSwampRootSupportRatio != null ? Mathf.Clamp01(_minimumSwampRootSupportRatio.Value) : 0.75f);
            }
            return generic;
        }
    }
}
