/*
 * Gates where distant tree cards may be placed and sets how bright and opaque they look.
 * Water-level and footprint checks reject placements near water and count the reasons, and one
 * helper names the biggest swamp rejection cause. UpdateNaturalTreeLighting smooths a brightness
 * built from ambient light, weather and colour preservation, and throttles refreshes by time and
 * by change size. ApplyHorizonClarityToCardMaterials then tints the shared card materials, gives
 * chunks in the near-handoff band a daylight and fog-adjusted tint, and gives other chunks a
 * ring-based alpha floor. A per-renderer colour cache keyed by instance ID skips redundant
 * property-block writes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Rendering;

namespace TelbeVex {
    public sealed partial class TelbeVexPlugin : BaseUnityPlugin {
        /// <summary>
        /// Builds a readable string naming the swamp rejection counter with the largest count, or a
        /// fallback explaining why nothing was rejected.
        /// </summary>
        private string DominantSwampRejectionReason() {
            // With neither atlas material loaded, no swamp card could render, so this outranks any
            // counter.
            if (_swampBiomeCardMaterial == null && _treeCardMaterial == null) {
                return "no atlas material at all (both swamp and mixed atlas failed to load)";
            }

            (string name, long count)[] checks = new[] {
                ("density threshold", _swampRejectedThreshold),
                ("slope", _swampRejectedSlope),
                ("water", _swampRejectedWater),
                ("visible-land ratio", _swampRejectedVisibleLandRatio),
                ("coastline", _swampRejectedCoastline),
                ("support/ground-lock", _swampRejectedSupport),
                ("root anchor (other)", Math.Max(0L, _swampRejectedRootAnchor - _swampRejectedRootDryRatio - _swampRejectedWaterChannel)),
                ("root dry ratio", _swampRejectedRootDryRatio),
                ("water channel", _swampRejectedWaterChannel),
                ("final floating", _swampRejectedFinalFloating)
            };
            // The root-anchor entry in the table has the dry-ratio and water-channel counts taken
            // out so they are listed separately, clamped at zero, e.g. 10 - 4 - 3 = 3. Only a
            // strictly greater count replaces best, so on a tie the earlier table entry wins and
            // zero counts never win.
            string best = "none recorded yet";
            long bestN = 0L;
            for (int i = 0; i < checks.Length; i++) {
                if (checks[i].count > bestN) {
                    bestN = checks[i].count;
                    best = checks[i].name;
                }
            }
            // No counter above zero: tell apart "no candidates sampled", "none passed density" and
            // "nothing rejected".
            if (bestN == 0L) {
                return _swampCandidates == 0
                    ? "no swamp biome candidates sampled this rebuild (check biome/provider data)"
                    : (_swampPassedDensity == 0 ? "all swamp candidates rejected by density threshold or slope" : "no rejections recorded (" + _swampAccepted + " accepted)");
            }

            return best + " (" + bestN + " rejections)";
        }

        /// <summary>
        /// Override mode returns the configured height. Otherwise it uses the live zone water
        /// level. Without a zone system it yields 0 and reports success only in
        /// DisableLowlandForest mode, so callers in other modes treat the level as unknown.
        /// </summary>
        private bool TryGetWaterLevel(out float waterLevel) {
            if (_waterSurfaceMode.Value == WaterSurfaceMode.Override) {
                waterLevel = _waterSurfaceHeightOverride.Value;
                return true;
            }
            if (ZoneSystem.instance != null) {
                waterLevel = ZoneSystem.instance.m_waterLevel;
                return true;
            }
            waterLevel = 0f;
            return _waterSurfaceMode.Value == WaterSurfaceMode.DisableLowlandForest;
        }

        /// <summary>
        /// The ocean bit rejects even shallow swamp support. Allowed shallow swamp support then
        /// overrides both the water flag and the height test. Otherwise any water flag, or ground
        /// at or below the water line, is unsafe.
        /// </summary>
        private bool IsUnsafeWaterSample(WorldSurfaceSample sample, float waterLevel, Heightmap.Biome cardBiome) {
            if ((sample.Biome & Heightmap.Biome.Ocean) != 0) return true;
            if (IsAllowedShallowSwampSupport(cardBiome, sample, waterLevel)) return false;
            if (sample.IsWaterOrOcean) return true;
            return sample.GroundY <= waterLevel;
        }

        /// <summary>
        /// Swamp is tested first, so a biome mask carrying both swamp and plains bits uses the
        /// swamp margin. Other biomes use the larger of the default and coastal margins.
        /// </summary>
        private float MinimumLandAboveWater(Heightmap.Biome biome) {
            if (IsSwampBiome(biome)) return _swampMinimumLandAboveWater.Value;
            if ((biome & Heightmap.Biome.Plains) != 0) return _plainsMinimumLandAboveWater.Value;
            return Mathf.Max(_defaultMinimumLandAboveWater.Value, _coastalMinimumLandAboveWater.Value);
        }

        /// <summary>
        /// Probes eight points on a circle of the given radius around (x, z) and returns at the
        /// first bad one, setting the reason. The diagonal offsets use radius·√2/2 so all eight lie
        /// at the same distance, e.g. radius 4 gives a diagonal of about 2.83.
        /// </summary>
        private bool HasUnsafeWaterNearFootprint(float x, float z, float radius, float waterLevel, Heightmap.Biome biome, float minimumAboveWater, out GroundRejectReason reason) {
            reason = GroundRejectReason.None;
            float diagonal = radius * 0.70710678f;
            Vector2[] offsets = new[] {
                new Vector2(radius, 0f), new Vector2(-radius, 0f), new Vector2(0f, radius), new Vector2(0f, -radius),
                new Vector2(diagonal, diagonal), new Vector2(diagonal, -diagonal), new Vector2(-diagonal, diagonal), new Vector2(-diagonal, -diagonal)
            };
            bool isSwamp = IsSwampBiome(biome);
            for (int i = 0; i < offsets.Length; i++) {
                WorldSurfaceSample s;
                // A failed or invalid sample rejects as Unsupported only when that option is on.
                // Otherwise the point is ignored and the loop moves on.
                if (!_provider.TrySample(x + offsets[i].x, z + offsets[i].y, out s) || !s.Valid) {
                    if (_rejectAnyFootprintSampleUnsupported.Value) { reason = GroundRejectReason.Unsupported; return true; }
                    continue;
                }

                if (IsUnsafeWaterSample(s, waterLevel, biome)) { reason = GroundRejectReason.Water; return true; }
                // Non-swamp ground must stand at least max(0.05, minimum) above water, e.g. water
                // 30 with a 0 margin needs ground of 30.05 or more. Swamp skips this test because
                // shallow support is decided in IsUnsafeWaterSample.
                if (!isSwamp && s.GroundY < waterLevel + Mathf.Max(0.05f, minimumAboveWater)) { reason = GroundRejectReason.Water; return true; }
            }
            return false;
        }

        private static bool IsSwampBiome(Heightmap.Biome biome) {
            return (biome & Heightmap.Biome.Swamp) != 0;
        }

        /// <summary>
        /// Each call bumps exactly one kind counter, with ProxyMass counted apart and every other
        /// kind counted as cards. It bumps at most one reason bucket, and reasons not listed below
        /// only count by kind.
        /// </summary>
        private void RegisterGroundGateReject(ForestPlacementKind kind, GroundRejectReason reason) {
            if (kind == ForestPlacementKind.ProxyMass) _groundGateRejectedProxy++;
            else _groundGateRejectedCards++;

            switch (reason) {
            case GroundRejectReason.Water:
            case GroundRejectReason.BelowWater:
            case GroundRejectReason.VisibleLandRatio:
            case GroundRejectReason.CoastlineEdge:
                _groundGateRejectedWater++;
                break;
            case GroundRejectReason.Unsupported:
            case GroundRejectReason.UncertainSupport:
                _groundGateRejectedUnsupported++;
                break;
            case GroundRejectReason.HeightMismatch:
            case GroundRejectReason.FinalFloating:
                _groundGateRejectedHeightMismatch++;
                break;
            }
        }

        /// <summary>
        /// Requires a ready provider. When render limits are required but unusable, drawing is
        /// still allowed if the manual envelope option is on and the manual exclusion radius is
        /// positive.
        /// </summary>
        private bool CanRenderCustomGeometry() {
            if (_provider == null || !_provider.IsReady) return false;
            if (_requireRenderLimits.Value) {
                if (!_renderLimitsUsable) {
                    bool manualClearReady = _allowManualEnvelopeWithoutRenderLimits.Value &&
                                            _manualNearWorldExclusionRadius.Value > 0f;
                    if (!manualClearReady) return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns 1 when clarity or haze reduction is off.
        /// </summary>
        private float ClarityWeatherScale() {
            if (!_enableHorizonClarity.Value || !_reduceHorizonHaze.Value) return 1f;

            float scale = 1f;
            string label = _weatherClassification;
            // A null weather name becomes empty and matches none of the substrings. The name is
            // checked before the classification, so a "fog" name wins over a "clear" label. An
            // unmatched label keeps scale 1.
            string name = _weatherName != null ? _weatherName.ToLowerInvariant() : "";
            if (name.Contains("mist") || name.Contains("fog")) scale = _mistWeatherVisibilityBoost.Value;
            else if (name.Contains("thunder") || name.Contains("storm")) scale = _stormWeatherVisibilityBoost.Value;
            else if (label == "clear") scale = _clearWeatherVisibilityBoost.Value;
            else if (label == "blocked") scale = Mathf.Min(_mistWeatherVisibilityBoost.Value, _stormWeatherVisibilityBoost.Value);

            // The clear-sky haze multiplier applies to every tier except Bad and SpecialBiome.
            if (_enableRealClearSkies != null && _enableRealClearSkies.Value && _clearSkyTier != ClearSkyWeatherTier.Bad && _clearSkyTier != ClearSkyWeatherTier.SpecialBiome)
                scale *= _clearSkyAppliedHazeMultiplier;
            // Fog influence, clamped to 0..1, blends between no change and the full scale, e.g.
            // scale 1.5 at influence 0.4 gives 1.2.
            return Mathf.Lerp(1f, scale, Mathf.Clamp01(_weatherFogInfluence.Value));
        }

        /// <summary>
        /// Sets a material-wide grey tint with the given alpha on both the _Color property and
        /// mat.color.
        /// </summary>
        private void ApplyClarityColor(Material mat, float alpha) {
            if (mat == null) return;
            // The diagnostic target paints a fixed flat colour and bypasses all brightness logic.
            if (_trueColourDiagnosticTarget != null && _trueColourDiagnosticTarget.Value == TrueColourDiagnosticTarget.NewHorizonsTreeCardMaterials) {
                Color diagnosticColour = new Color(0, 0.9f, 1, Mathf.Clamp01(alpha));
                if (mat.HasProperty("_Color")) mat.SetColor("_Color", diagnosticColour);
                mat.color = diagnosticColour;
                return;
            }

            float hazeScale = 1f;
            if (_enableHorizonClarity.Value && _reduceHorizonHaze.Value) {
                float s = Mathf.Clamp01(_forestDistanceFadeStrength.Value * _horizonHazeStrength.Value * ClarityWeatherScale());
                // Haze pulls brightness toward the far-forest darkness, clamped to 0.4..1, by
                // strength s, e.g. darkness 0.6 at s 0.5 gives 0.8.
                hazeScale = Mathf.Lerp(1f, Mathf.Clamp(FarForestDarkness(), 0.4f, 1f), s);
            }

            float brightnessScale = ComputeTreeBrightnessMultiplier();
            // The luminance floor falls back to 0.08 here, while the per-renderer passes fall back
            // to 0.12.
            float v = Mathf.Max(hazeScale * brightnessScale, _minimumTreeLuminance != null ? _minimumTreeLuminance.Value : 0.08f);
            Color c = new Color(v, v, v, Mathf.Clamp01(alpha));
            if (mat.HasProperty("_Color")) mat.SetColor("_Color", c);
            mat.color = c;
        }

        /// <summary>
        /// Advances the smoothed brightness, then decides through an interval gate and a
        /// change-size gate whether to reapply colours this call.
        /// </summary>
        private void UpdateNaturalTreeLighting() {
            float rawBrightness = ComputeRawTreeBrightnessMultiplier();
            // The first call snaps to the raw value so trees do not fade in from an arbitrary
            // start.
            if (!_treeLightingBlendInitialized) {
                _smoothedTreeBrightness = rawBrightness;
                _treeLightingBlendInitialized = true;
            } else {
                float brightnessTransitionSeconds = Mathf.Max(0.5f, _lightingTransitionSeconds != null ? _lightingTransitionSeconds.Value : 5f);
                // Step per second is 2 divided by the transition time, with at least 0.5 s. The
                // default 5 s moves 0.4 per second, so 0.3 to 1.0 takes about 1.75 s. Unscaled
                // time keeps this moving when the time scale changes.
                _smoothedTreeBrightness = Mathf.MoveTowards(
                    _smoothedTreeBrightness,
                    rawBrightness,
                    Time.unscaledDeltaTime * 2f / brightnessTransitionSeconds);
            }
            _lastTreeBrightnessForDiagnostics = _smoothedTreeBrightness;

            bool diagnosticTargetSelected = _trueColourDiagnosticTarget != null && _trueColourDiagnosticTarget.Value == TrueColourDiagnosticTarget.NewHorizonsTreeCardMaterials;
            float realtime = Time.realtimeSinceStartup;
            // Compared against the key stored by ApplyHorizonClarityToCardMaterials after its last
            // apply.
            bool weatherMoved = _lastClarityWeather != _weatherClassification + "|" + _weatherName;
            // A jump of 0.08 or more since the last apply forces a refresh. A negative last value
            // means nothing has been applied yet.
            bool materialStateChanged = _lastAppliedTreeBrightness >= 0f &&
                                        Mathf.Abs(_smoothedTreeBrightness - _lastAppliedTreeBrightness) >= 0.08f;
            bool immediateMaterialRefresh = _forceImmediateTreeMaterialRefresh || weatherMoved || materialStateChanged || diagnosticTargetSelected;

            float treeMaterialUpdateInterval = _minimumTreeMaterialUpdateIntervalSeconds != null
                ? Mathf.Max(0.05f, _minimumTreeMaterialUpdateIntervalSeconds.Value)
                : 0.25f;
            // Overload states stretch the minimum interval to 0.5 s (Soft) or 0.75 s (Hard), but
            // never for an immediate refresh.
            if (!immediateMaterialRefresh && _viewFacingForestOverloadState == ViewFacingForestOverloadState.Soft)
                treeMaterialUpdateInterval = Mathf.Max(treeMaterialUpdateInterval, 0.5f);
            else if (!immediateMaterialRefresh && _viewFacingForestOverloadState == ViewFacingForestOverloadState.Hard)
                treeMaterialUpdateInterval = Mathf.Max(treeMaterialUpdateInterval, 0.75f);

            // Too soon since the last apply, and nothing forced it: count the skip and leave the
            // materials alone.
            if (!immediateMaterialRefresh && _lastTreeLightingApplyRealtime >= 0f &&
                realtime - _lastTreeLightingApplyRealtime < treeMaterialUpdateInterval) {
                _treeMaterialUpdatesSkippedByInterval++;
                return;
            }

            float materialChangeThreshold = _minimumBrightnessChangeBeforeUpdate != null
                ? Mathf.Max(0.001f, _minimumBrightnessChangeBeforeUpdate.Value)
                : 0.02f;
            // Overload also raises the change threshold to 0.04 or 0.06.
            if (_viewFacingForestOverloadState == ViewFacingForestOverloadState.Soft)
                materialChangeThreshold = Mathf.Max(materialChangeThreshold, 0.04f);
            else if (_viewFacingForestOverloadState == ViewFacingForestOverloadState.Hard)
                materialChangeThreshold = Mathf.Max(materialChangeThreshold, 0.06f);
            // The force flag is not checked in this gate, so it is cleared only after an actual
            // apply. Dirty renderers, the diagnostic target or a weather change bypass the
            // threshold.
            if (!_treeRendererPropertiesDirty && !diagnosticTargetSelected && !weatherMoved &&
                _lastAppliedTreeBrightness >= 0f &&
                Mathf.Abs(_smoothedTreeBrightness - _lastAppliedTreeBrightness) < materialChangeThreshold) {
                _treeMaterialUpdatesSkippedByBrightness++;
                return;
            }
            // Recorded before applying, so the next call's change and interval checks measure from
            // this pass.
            _lastAppliedTreeBrightness = _smoothedTreeBrightness;
            _lastTreeLightingApplyRealtime = realtime;
            ApplyHorizonClarityToCardMaterials();
            _forceImmediateTreeMaterialRefresh = false;
        }

        /// <summary>
        /// Lazily seeds the smoothed value, so callers that run before the first update get the raw
        /// brightness instead of zero.
        /// </summary>
        private float ComputeTreeBrightnessMultiplier() {
            if (!_treeLightingBlendInitialized) {
                _smoothedTreeBrightness = ComputeRawTreeBrightnessMultiplier();
                _treeLightingBlendInitialized = true;
            }
            return _smoothedTreeBrightness;
        }

        /// <summary>
        /// Diagnostic readings are stored before the early return so they stay current even with
        /// darkening off.
        /// </summary>
        private float ComputeRawTreeBrightnessMultiplier() {
            float ambient = CurrentAmbientLuminance();
            _lastAmbientLuminanceForDiagnostics = ambient;
            _lastSunElevationForDiagnostics = CurrentSunElevationDegrees();
            _lastDaylightFactorForDiagnostics = CurrentDaylightFactor();
            if (_naturalDaylightDarkening != null && !_naturalDaylightDarkening.Value) return 1f;

            float night = _nightTreeBrightness != null ? _nightTreeBrightness.Value : 0.3f;
            float moonlit = _moonlitNightTreeBrightness != null ? _moonlitNightTreeBrightness.Value : 0.4f;
            // Night brightness rises from the night value to the moonlit value as ambient goes
            // from 0 to 0.10.
            float nightLerp = Mathf.Lerp(night, moonlit, Mathf.InverseLerp(0.0f, 0.10f, ambient));

            float twilight = _twilightTreeBrightness != null ? _twilightTreeBrightness.Value : BlackForestBroadCellFractionThreshold;
            float sunset = _sunsetTreeBrightness != null ? _sunsetTreeBrightness.Value : 0.75f;
            float lateAfternoon = _lateAfternoonTreeBrightness != null ? _lateAfternoonTreeBrightness.Value : 1f;
            float daylight = _daylightTreeBrightness != null ? _daylightTreeBrightness.Value : 1f;

            float baseBrightness;
            // Piecewise-linear over four quarter bands of ambient. For example, ambient 0.6 sits
            // 0.4 of the way from sunset 0.75 to late afternoon 1, giving 0.85 with defaults.
            if (ambient < 0.25f) {
                baseBrightness = Mathf.Lerp(nightLerp, twilight, Mathf.InverseLerp(0.0f, 0.25f, ambient));
            } else if (ambient < 0.50f) {
                baseBrightness = Mathf.Lerp(twilight, sunset, Mathf.InverseLerp(0.25f, 0.50f, ambient));
            } else if (ambient < 0.75f) {
                baseBrightness = Mathf.Lerp(sunset, lateAfternoon, Mathf.InverseLerp(0.50f, 0.75f, ambient));
            } else {
                baseBrightness = Mathf.Lerp(lateAfternoon, daylight, Mathf.InverseLerp(0.75f, 1.0f, ambient));
            }

            float weatherFactor = 1f;
            if (_weatherClassification == "blocked") weatherFactor = _stormTreeBrightness != null ? _stormTreeBrightness.Value : GoldenMountainSupportMinimumRatio;
            else if (_weatherClassification == "light") weatherFactor = _overcastTreeBrightness != null ? _overcastTreeBrightness.Value : 0.7f;

            float weatherInfluence = _weatherColourInfluence != null ? Mathf.Clamp01(_weatherColourInfluence.Value) : 0.1f;
            // Weather scales brightness only by its influence, e.g. base 0.85, factor 0.7 and
            // influence 0.1 give 0.8245.
            float afterWeather = Mathf.Lerp(baseBrightness, baseBrightness * weatherFactor, weatherInfluence);

            float preservation = _biomeColourPreservation != null ? Mathf.Clamp01(_biomeColourPreservation.Value) : 0.9f;
            // Pulls the result toward 1, keeping original colour, by preservation times the
            // distance blend, e.g. 0.9 × 0.15 = 0.135.
            afterWeather = Mathf.Lerp(afterWeather, 1f, preservation * DistanceZonePreservationBlend());
            return afterWeather;
        }

        /// <summary>
        /// Where the tree-card end falls within the canopy-to-continuity range picks a point
        /// between the mid and far strengths, scaled by 0.15. With defaults 1 and 0.75 the result
        /// lies between 0.1125 and 0.15.
        /// </summary>
        private float DistanceZonePreservationBlend() {
            float mid = _midDistanceOriginalColourStrength != null ? _midDistanceOriginalColourStrength.Value : 1f;
            float far = _farDistanceOriginalColourStrength != null ? _farDistanceOriginalColourStrength.Value : 0.75f;
            // A span of at least 1 avoids dividing by zero when the two distances meet.
            float span = Mathf.Max(1f, ContinuityEnd() - CanopyStart());
            float t = Mathf.Clamp01((TreeCardEnd() - CanopyStart()) / span);
            return Mathf.Lerp(mid, far, t) * 0.15f;
        }

        /// <summary>
        /// Order matters. The near-handoff pass clears blocks and cache entries on chunks outside
        /// the band, and the ring-floor pass then writes those chunks. Storing the weather key and
        /// clearing the dirty flag last make the next update compare against this pass.
        /// </summary>
        private void ApplyHorizonClarityToCardMaterials() {
            _treeMaterialUpdatePasses++;
            ApplyClarityColor(_treeCardMaterial, FarTreeAlpha());
            ApplyClarityColor(_canopyCardMaterial, FarCanopyAlpha());
            ApplyClarityColor(_mountainBiomeCardMaterial, FarTreeAlpha());
            ApplyClarityColor(_swampBiomeCardMaterial, FarTreeAlpha());
            ApplyNearHandoffColourToBoundaryChunks();
            ApplyRingAlphaFloorToNonBoundaryChunks();
            _lastClarityWeather = _weatherClassification + "|" + _weatherName;
            _treeRendererPropertiesDirty = false;
        }

        /// <summary>
        /// Near and Mid share the mid-distance floor. Handoff has its own floor, and any other ring
        /// uses the horizon floor.
        /// </summary>
        private float RingMinimumAlpha(ForestRing ring) {
            switch (ring) {
            case ForestRing.Handoff: return _nearHandoffMinimumAlpha != null ? _nearHandoffMinimumAlpha.Value : 0.95f;
            case ForestRing.Near:
            case ForestRing.Mid: return _midDistanceMinimumAlpha != null ? _midDistanceMinimumAlpha.Value : 0.85f;
            case ForestRing.Far: return _farDistanceMinimumAlpha != null ? _farDistanceMinimumAlpha.Value : 0.65f;
            default: return _horizonMinimumAlpha != null ? _horizonMinimumAlpha.Value : GoldenMountainSupportMinimumRatio;
            }
        }

        /// <summary>
        /// Skipped entirely under the diagnostic target, leaving those renderers to the material
        /// colour.
        /// </summary>
        private void ApplyRingAlphaFloorToNonBoundaryChunks() {
            if (_trueColourDiagnosticTarget != null && _trueColourDiagnosticTarget.Value == TrueColourDiagnosticTarget.NewHorizonsTreeCardMaterials) return;
            float brightness = ComputeTreeBrightnessMultiplier();
            float hazeScale = 1f;
            if (_enableHorizonClarity.Value && _reduceHorizonHaze.Value) {
                float s = Mathf.Clamp01(_forestDistanceFadeStrength.Value * _horizonHazeStrength.Value * ClarityWeatherScale());
                hazeScale = Mathf.Lerp(1f, Mathf.Clamp(FarForestDarkness(), 0.4f, 1f), s);
            }

            // Uses the same haze and brightness formula as ApplyClarityColor, but with a 0.12
            // fallback floor.
            float v = Mathf.Max(hazeScale * brightness,
                _minimumTreeLuminance != null ? _minimumTreeLuminance.Value : 0.12f);
            float topTreeAlpha = FarTreeAlpha();
            float topCanopyAlpha = FarCanopyAlpha();
            foreach (ForestTile tile in _forestTiles.Values) {
                for (int i = 0; i < tile.Chunks.Count; i++) {
                    ForestChunk chunk = tile.Chunks[i];
                    // Size·0.707 is half a square chunk's diagonal, so dist ± diag bounds how near
                    // or far any part of the chunk lies from the build anchor.
                    float dist = FlatDistance(_buildAnchor.x, _buildAnchor.z, chunk.Center.x, chunk.Center.z);
                    float diag = chunk.Size * 0.707107f;
                    float boundary = NativeTreelineHandoff();
                    float band = _nearHandoffColourBandWidth != null
                        ? Mathf.Max(0f, _nearHandoffColourBandWidth.Value)
                        : 800f;
                    float chunkMinDist = Mathf.Max(0f, dist - diag);
                    // This is the same band test as the near-handoff pass, gated on preservation.
                    // Those chunks were already tinted there, so they are skipped.
                    bool nearHandoffBand = (_preserveOriginalColourNearHandoff == null || _preserveOriginalColourNearHandoff.Value) &&
                                   dist + diag >= boundary && chunkMinDist <= boundary + band;
                    if (nearHandoffBand) continue;

                    float minAlpha = RingMinimumAlpha(RingForDistance(dist));
                    // Alpha never drops below the ring floor, e.g. a far alpha of 0.5 in the Far
                    // ring becomes 0.65.
                    float treeFloor = Mathf.Max(topTreeAlpha, minAlpha);
                    float canopyFloor = Mathf.Max(topCanopyAlpha, minAlpha);
                    SetRingAlphaPropertyBlock(chunk.TreeRenderer, v, treeFloor);
                    SetRingAlphaPropertyBlock(chunk.CanopyRenderer, v, canopyFloor);
                    SetRingAlphaPropertyBlock(chunk.MountainBiomeRenderer, v, treeFloor);
                    SetRingAlphaPropertyBlock(chunk.SwampBiomeRenderer, v, treeFloor);
                }
            }
        }

        /// <summary>
        /// Turns a brightness and an alpha into a grey colour and hands it to the cached block
        /// writer.
        /// </summary>
        private void SetRingAlphaPropertyBlock(Renderer renderer, float brightness, float alpha) {
            if (renderer == null) return;
            Color colour = new Color(brightness, brightness, brightness, Mathf.Clamp01(alpha));
            ApplyTreeRendererColourBlock(renderer, colour);
        }

        /// <summary>
        /// Computes one brightness for every chunk in the band just beyond the native treeline
        /// handoff, then tints those chunks and clears the rest.
        /// </summary>
        private void ApplyNearHandoffColourToBoundaryChunks() {
            bool preserve = _preserveOriginalColourNearHandoff == null || _preserveOriginalColourNearHandoff.Value;
            int tinted = 0;
            float naturalBrightness = ComputeTreeBrightnessMultiplier();
            float daylightInfluence = Mathf.Clamp01(_nearHandoffDaylightOriginalColourStrength != null ? _nearHandoffDaylightOriginalColourStrength.Value : 1f);
            float weatherInfluence = Mathf.Clamp01(_nearHandoffWeatherColourInfluence != null ? _nearHandoffWeatherColourInfluence.Value : 0.05f);
            float fogInfluence = Mathf.Clamp01(_nearHandoffFogColourInfluence != null ? _nearHandoffFogColourInfluence.Value : 0f);
            float minimumDaylight = _nearHandoffMinimumDaylightBrightness != null ? _nearHandoffMinimumDaylightBrightness.Value : 0.95f;
            float maximumDaylight = _nearHandoffMaximumDaylightBrightness != null ? _nearHandoffMaximumDaylightBrightness.Value : 1.05f;
            float daylightFactor = Mathf.Clamp01(_lastDaylightFactorForDiagnostics);

            float weatherFactor = 1f;
            if (_weatherClassification == "blocked") weatherFactor = _stormTreeBrightness != null ? _stormTreeBrightness.Value : GoldenMountainSupportMinimumRatio;
            else if (_weatherClassification == "light") weatherFactor = _overcastTreeBrightness != null ? _overcastTreeBrightness.Value : 0.7f;
            float weatherAdjustedBrightness = Mathf.Lerp(naturalBrightness, naturalBrightness * weatherFactor, weatherInfluence);
            // While the fog diagnostic is applied, reads the saved fog colour rather than the live
            // one, so the tint does not follow the diagnostic colour.
            Color fog = _fogColourDiagnosticApplied ? _savedFogColour : RenderSettings.fogColor;
            // Rec. 709 luma weights turn the fog colour into a single brightness.
            float fogLuminance = Mathf.Clamp01(0.2126f * fog.r + 0.7152f * fog.g + 0.0722f * fog.b);
            float fogAdjustedBrightness = Mathf.Lerp(weatherAdjustedBrightness, fogLuminance, fogInfluence);
            // Daylight pulls the tint toward 1 by influence × daylight factor.
            float daylightAdjustedBrightness = Mathf.Lerp(fogAdjustedBrightness, 1f, daylightInfluence * daylightFactor);
            float nightFloor = _minimumTreeLuminance != null ? _minimumTreeLuminance.Value : 0.12f;
            // The lower clamp rises from the night floor to the minimum daylight value as the
            // daylight factor goes 0 to 1. At full day the result is clamped to 0.95..1.05 by
            // default.
            float daylightFloor = Mathf.Lerp(nightFloor, minimumDaylight, daylightFactor);
            float brightness = Mathf.Clamp(daylightAdjustedBrightness, daylightFloor, maximumDaylight);
            _lastNearHandoffBrightnessForDiagnostics = brightness;
            float boundary = NativeTreelineHandoff();
            float band = _nearHandoffColourBandWidth != null
                ? Mathf.Max(0f, _nearHandoffColourBandWidth.Value)
                : 800f;

            foreach (ForestTile tile in _forestTiles.Values) {
                for (int i = 0; i < tile.Chunks.Count; i++) {
                    ForestChunk chunk = tile.Chunks[i];
                    float dist = FlatDistance(_buildAnchor.x, _buildAnchor.z, chunk.Center.x, chunk.Center.z);
                    float diag = chunk.Size * 0.707107f;
                    float chunkMinDist = Mathf.Max(0f, dist - diag);
                    float chunkMaxDist = dist + diag;
                    // The chunk overlaps [boundary, boundary + band]. For example, with boundary
                    // 1000 and band 800, a chunk centred at 1900 of size 200 spans 1759..2041 and
                    // counts.
                    bool nearHandoffBand = chunkMaxDist >= boundary && chunkMinDist <= boundary + band;

                    // Outside the band, or with preservation off, blocks are removed so the
                    // ring-floor pass can set them.
                    if (!preserve || !nearHandoffBand) {
                        ClearNearHandoffPropertyBlock(chunk.TreeRenderer);
                        ClearNearHandoffPropertyBlock(chunk.CanopyRenderer);
                        ClearNearHandoffPropertyBlock(chunk.MountainBiomeRenderer);
                        ClearNearHandoffPropertyBlock(chunk.SwampBiomeRenderer);
                        continue;
                    }

                    SetNearHandoffPropertyBlock(chunk.TreeRenderer, brightness, FarTreeAlpha());
                    SetNearHandoffPropertyBlock(chunk.CanopyRenderer, brightness, FarCanopyAlpha());
                    SetNearHandoffPropertyBlock(chunk.MountainBiomeRenderer, brightness, FarTreeAlpha());
                    SetNearHandoffPropertyBlock(chunk.SwampBiomeRenderer, brightness, FarTreeAlpha());
                    tinted++;
                }
            }
            // Kept for diagnostics as the count from the latest pass.
            _nearHandoffChunksTinted = tinted;
        }

        /// <summary>
        /// Under the diagnostic target, band chunks lose their block instead of being tinted.
        /// </summary>
        private void SetNearHandoffPropertyBlock(Renderer renderer, float brightness, float alpha) {
            if (renderer == null) return;
            if (_trueColourDiagnosticTarget != null && _trueColourDiagnosticTarget.Value == TrueColourDiagnosticTarget.NewHorizonsTreeCardMaterials) {
                ClearNearHandoffPropertyBlock(renderer);
                return;
            }
            Color c = new Color(brightness, brightness, brightness, Mathf.Clamp01(alpha));
            ApplyTreeRendererColourBlock(renderer, c);
        }

        /// <summary>
        /// Skips the write when the cached colour differs by less than the threshold in every RGB
        /// channel and by under 0.001 in alpha, e.g. cached 0.80 against new 0.81 at threshold
        /// 0.02.
        /// </summary>
        private void ApplyTreeRendererColourBlock(Renderer renderer, Color colour) {
            if (renderer == null) return;
            int rendererId = renderer.GetInstanceID();
            TreeRendererPropertyState existing;
            if (_treeRendererPropertyStates.TryGetValue(rendererId, out existing)) {
                float materialChangeThreshold = _minimumBrightnessChangeBeforeUpdate != null
                    ? Mathf.Max(0.001f, _minimumBrightnessChangeBeforeUpdate.Value)
                    : 0.02f;
                float colourDelta = Mathf.Max(
                    Mathf.Abs(existing.Colour.r - colour.r),
                    Mathf.Max(Mathf.Abs(existing.Colour.g - colour.g), Mathf.Abs(existing.Colour.b - colour.b)));
                if (colourDelta < materialChangeThreshold &&
                    Mathf.Abs(existing.Colour.a - colour.a) < 0.001f) return;
            }

            // A single block is reused for every renderer and cleared first so properties from the
            // previous renderer do not carry over.
            if (_treeRendererPropertyBlock == null) _treeRendererPropertyBlock = new MaterialPropertyBlock();
            _treeRendererPropertyBlock.Clear();

            Material shared = renderer.sharedMaterial;
            // With no shared material, _Color is still set. The other colour names are set only
            // when the material declares them.
            if (shared == null || shared.HasProperty("_Color")) _treeRendererPropertyBlock.SetColor("_Color", colour);
            if (shared != null && shared.HasProperty("_Color2")) _treeRendererPropertyBlock.SetColor("_Color2", colour);
            if (shared != null && shared.HasProperty("_TintColor")) _treeRendererPropertyBlock.SetColor("_TintColor", colour);
            if (shared != null && shared.HasProperty("_BaseColor")) _treeRendererPropertyBlock.SetColor("_BaseColor", colour);

            renderer.SetPropertyBlock(_treeRendererPropertyBlock);
            // The cache is updated only after a real write, so skipped calls keep comparing
            // against the last written colour.
            _treeRendererPropertyStates[rendererId] = new TreeRendererPropertyState { Colour = colour };
            _treePropertyBlockWrites++;
        }

        /// <summary>
        /// Removes a block only from renderers this cache wrote to, so renderers it never tinted
        /// are left untouched.
        /// </summary>
        private void ClearNearHandoffPropertyBlock(Renderer renderer) {
            if (renderer == null) return;
            int rendererId = renderer.GetInstanceID();
            if (!_treeRendererPropertyStates.Remove(rendererId)) return;
            renderer.SetPropertyBlock(null);
            _treePropertyBlockWrites++;
        }

        /// <summary>
        /// Every condition must hold, and a null config entry counts as disabled.
        /// </summary>
        private bool UsesFullResolutionProviderTerrainColour() {
            return _enableTrueColourDistantLand != null && _enableTrueColourDistantLand.Value &&
                   _useFullResolutionProviderTerrainColour != null && _useFullResolutionProviderTerrainColour.Value &&
                   _provider != null && _provider.UsesSharedTerrainTexture && _provider.SharedTerrainTexture != null &&
                   _sharedTerrainMaterial != null;
        }
    }
}
