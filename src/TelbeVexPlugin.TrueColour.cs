/*
 * Computes the colours for distant terrain beyond the visual exclusion radius. When a shared
 * terrain material is used, it sets one tint from daylight, weather and fog colour. Otherwise each
 * terrain sample gets its own colour, built from the provider colour with forest tint, slope
 * shading, horizon clarity and a final "true colour" blend back toward the provider colour. That
 * blend follows a target amount set by weather, biome, daylight and sun elevation, and
 * UpdateTrueColourBlend eases toward it over time. Diagnostic targets swap results for flat marker
 * colours, and the remaining helpers handle ring diagnostics, logging, material creation and a
 * swamp card colour toggle.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;

namespace TelbeVex
{
    public sealed partial class TelbeVexPlugin : BaseUnityPlugin
    {

        /// <summary>
        /// Runs only when a shared material exists and full-resolution provider colour is in use.
        /// There are three outcomes: a magenta diagnostic, plain white under the exact clear-day
        /// contract, or an atmospheric tint. Each branch writes both material.color and any _Color
        /// property, then stores the colour in _lastSharedTerrainMaterialColour.
        /// EvaluateTerrainColourForDiagnostics later multiplies provider colours by that stored
        /// value.
        /// </summary>
        private void UpdateSharedTerrainMaterialLighting()
        {
            if (_sharedTerrainMaterial == null || !UsesFullResolutionProviderTerrainColour())
            {
                return;
            }

            if (_trueColourDiagnosticTarget != null &&
                _trueColourDiagnosticTarget.Value == TrueColourDiagnosticTarget.NewHorizonsFarTerrain)
            {
                Color clearDiagnostic = new Color(1f, 0f, 0.9f, 1f);
                _sharedTerrainMaterial.color = clearDiagnostic;
                if (_sharedTerrainMaterial.HasProperty("_Color")) _sharedTerrainMaterial.SetColor("_Color", clearDiagnostic);
                _lastSharedTerrainMaterialColour = clearDiagnostic;
                return;
            }

            // White multiplies the terrain texture by one, so provider colours reach the screen
            // unchanged. The radial multiplier flag is cleared because no radial blend applies on
            // this path.
            if (HasExactClearDayProviderContract())
            {
                Color contract = Color.white;
                _sharedTerrainMaterial.color = contract;
                if (_sharedTerrainMaterial.HasProperty("_Color")) _sharedTerrainMaterial.SetColor("_Color", contract);
                _lastSharedTerrainMaterialColour = contract;
                _terrainColourRadialMultiplierActive = false;
                return;
            }

            float daylight = CurrentDaylightFactor();
            // If night preservation is on, or its setting is missing, the limit rises from
            // BlackForestStandardCellFractionThreshold at full night to 1 at full daylight.
            // Otherwise there is no limit.
            float nightLimit = _preserveNightTerrainDarkness == null || _preserveNightTerrainDarkness.Value
                ? Mathf.Lerp(BlackForestStandardCellFractionThreshold, 1f, daylight)
                : 1f;

            // Weather lowers the limit further. For example, at full daylight in "light" weather
            // the limit becomes 1 × 0.88 = 0.88.
            if (_weatherClassification == "blocked") nightLimit *= GoldenBlackForestSupportMaximumRatio;
            else if (_weatherClassification == "light") nightLimit *= 0.88f;

            float amount = ComputeTrueColourAmount();
            Color sky = RenderSettings.fogColor;
            // This uses Rec. 709 luma weights. Clamping the luminance to at least
            // BlackForestStandardCellFractionThreshold keeps a very dark fog from pulling the
            // neutral tint all the way to black.
            float luminance = Mathf.Clamp(0.2126f * sky.r + 0.7152f * sky.g + 0.0722f * sky.b, BlackForestStandardCellFractionThreshold, 1f);
            Color neutralSky = new Color(
                Mathf.Lerp(sky.r, luminance, BlackForestStandardCellFractionThreshold),
                Mathf.Lerp(sky.g, luminance, BlackForestStandardCellFractionThreshold),
                Mathf.Lerp(sky.b, luminance, BlackForestStandardCellFractionThreshold),
                1f);
            // With a true-colour amount of 0 the material takes the desaturated fog tint, and with
            // 1 it goes fully white. The nightLimit scaling is applied after this lerp, so night
            // still darkens a white material.
            Color atmosphericMaterial = Color.Lerp(neutralSky, Color.white, amount);
            atmosphericMaterial.r = Mathf.Clamp01(atmosphericMaterial.r * nightLimit);
            atmosphericMaterial.g = Mathf.Clamp01(atmosphericMaterial.g * nightLimit);
            atmosphericMaterial.b = Mathf.Clamp01(atmosphericMaterial.b * nightLimit);
            atmosphericMaterial.a = 1f;
            _sharedTerrainMaterial.color = atmosphericMaterial;
            if (_sharedTerrainMaterial.HasProperty("_Color")) _sharedTerrainMaterial.SetColor("_Color", atmosphericMaterial);
            _lastSharedTerrainMaterialColour = atmosphericMaterial;
        }

        /// <summary>
        /// Falls back to the provider colour when the sample is invalid, and to gray when there is
        /// no provider. Valid samples go through forest tint, slope and ridge shading, optional
        /// horizon clarity, and then ApplyTrueColourDistantLand, in that order. Diagnostic targets
        /// can return early at several stages. Color results convert implicitly to Color32.
        /// </summary>
        private Color32 ComputeTerrainDisplayColor(float worldX, float worldZ, float distance)
        {
            WorldSurfaceSample sample = default(WorldSurfaceSample);
            bool validWorld = _provider != null && _provider.TrySample(worldX, worldZ, out sample) && sample.Valid;

            Color baseColor = _provider != null
                ? _provider.GetTerrainColor(worldX, worldZ, distance)
                : Color.gray;

            if (validWorld)
            {
                // The second argument is the fallback colour passed to ParseColor for the
                // configured forest tint string.
                Color liftedForestColor = ParseColor(_forestTerrainTintColour.Value, new Color(0.14f, 0.23f, 0.17f, 1f));
                float forestMask;
                float distanceMask;
                float effectiveTintStrength;
                float forestTintAmount = CalculateTerrainTintAmount(
                    sample,
                    distance,
                    out forestMask,
                    out distanceMask,
                    out effectiveTintStrength);

                // A tint amount of 0 keeps the provider colour, and 1 gives the full forest tint
                // colour.
                Color color = Color.Lerp(baseColor, liftedForestColor, forestTintAmount);
                if (_trueColourDiagnosticTarget != null &&
                    _trueColourDiagnosticTarget.Value == TrueColourDiagnosticTarget.NewHorizonsTerrainTint)
                {
                    // Any sample with a non-negligible tint is painted yellow-orange, so the
                    // tinted area is visible at a glance.
                    return forestTintAmount > 0.001f
                        ? new Color(1f, 0.85f, 0f, 1f)
                        : baseColor;
                }
                if (_trueColourDiagnosticTarget != null &&
                    _trueColourDiagnosticTarget.Value == TrueColourDiagnosticTarget.ForestTerrainTint)
                {
                    return forestMask > 0.001f
                        ? new Color(1f, BlackForestStandardCellFractionThreshold, 0f, 1f)
                        : baseColor;
                }

                // Steepness ramps from 7° to 42° slope, distanceRamp from the exclusion radius to
                // the view distance. The +1 keeps the range from collapsing when the view distance
                // does not exceed the radius.
                float steepness = Smooth01(Mathf.InverseLerp(7f, 42f, sample.SlopeDegrees));
                float distanceRamp = Smooth01(Mathf.InverseLerp(VisualExclusionRadius(), Mathf.Max(VisualExclusionRadius() + 1f, FarTerrainViewDistance()), distance));
                // slopeShade darkens steep slopes only as distance grows. For example, a 42° slope
                // at full distanceRamp with shading strength 0.3 gives 0.7.
                float slopeShade = 1f - (steepness * distanceRamp * _terrainSlopeShadingStrength.Value);
                // Adds up to 0.08 brightness as GroundY goes from 20 to 145, scaled by distance.
                // In the example above, GroundY 145 raises the multiplier to 0.78 before the
                // clamp.
                float ridgeLift = Mathf.Clamp01(Mathf.InverseLerp(20f, 145f, sample.GroundY)) * 0.08f * distanceRamp;
                // Multiplying a Color by a float also scales alpha, so alpha is reset to 1 on the
                // next line.
                Color shaded = color * Mathf.Clamp(slopeShade + ridgeLift, GoldenMountainSupportMinimumRatio, 1.12f);
                shaded.a = 1f;

            // Contrast is stretched around mid grey 0.5 and faded in by clarityAmount. It uses the
            // larger of the terrain contrast and the forest contrast weighted by forestMask. For
            // example, with contrast 1.5 a channel of 0.3 becomes (0.3−0.5)×1.5+0.5 = 0.2, and the
            // darkness multiplier is applied after that.
            if (_enableHorizonClarity.Value && _reduceHorizonHaze.Value)
            {
                float clarityDistance = Smooth01(Mathf.InverseLerp(VisualExclusionRadius(), Mathf.Max(VisualExclusionRadius() + 1f, FarTerrainViewDistance()), distance));
                float clarityAmount = Mathf.Clamp01(clarityDistance * _terrainDistanceFadeStrength.Value * _horizonHazeStrength.Value * ClarityWeatherScale());
                float contrast = Mathf.Lerp(1f, Mathf.Clamp(Mathf.Max(FarTerrainContrast(), FarForestContrast() * forestMask), 0.5f, 2.5f), clarityAmount);
                shaded.r = Mathf.Clamp01((shaded.r - 0.5f) * contrast + 0.5f);
                shaded.g = Mathf.Clamp01((shaded.g - 0.5f) * contrast + 0.5f);
                shaded.b = Mathf.Clamp01((shaded.b - 0.5f) * contrast + 0.5f);
                float darkness = Mathf.Lerp(1f, Mathf.Clamp(FarTerrainDarkness(), 0.4f, GoldenMountainSupportWidthMultiplier), clarityAmount);
                shaded.r = Mathf.Clamp01(shaded.r * darkness);
                shaded.g = Mathf.Clamp01(shaded.g * darkness);
                shaded.b = Mathf.Clamp01(shaded.b * darkness);
                shaded.a = 1f;
            }

                if (_trueColourDiagnosticTarget != null &&
                    _trueColourDiagnosticTarget.Value == TrueColourDiagnosticTarget.NewHorizonsHaze)
                {
                    // Paints the whole sample violet whenever clarity is active, regardless of
                    // distance.
                    return (_enableHorizonClarity.Value && _reduceHorizonHaze.Value)
                        ? new Color(BlackForestBroadCellFractionThreshold, 0f, 1f, 1f)
                        : shaded;
                }

                shaded = ApplyTrueColourDistantLand(shaded, baseColor, distance);
                return shaded;
            }

            return baseColor;
        }

        /// <summary>
        /// Pulls the shaded colour back toward the provider colour. The steps run in this order:
        /// diagnostic, disabled passthrough, exact contract (which returns the raw provider
        /// colour), negligible blend, then weighted blend. The weights are normalised and scaled by
        /// blend. For example, original 1, atmospheric 0.25 and blend 0.8 give (1/1.25)×0.8 = 0.64.
        /// </summary>
        private Color ApplyTrueColourDistantLand(Color shaded, Color baseColor, float distance)
        {
            if (_trueColourDiagnosticTarget != null &&
                _trueColourDiagnosticTarget.Value == TrueColourDiagnosticTarget.NewHorizonsFarTerrain)
            {
                return new Color(1f, 0f, 0.9f, shaded.a);
            }
            if (_enableTrueColourDistantLand == null || !_enableTrueColourDistantLand.Value) return shaded;
            if (HasExactClearDayProviderContract())
            {
                _terrainColourRadialMultiplierActive = false;
                baseColor.a = shaded.a;
                return baseColor;
            }
            float blend = ComputeTrueColourAmount();
            if (blend <= Small) return shaded;

            float originalWeight = Mathf.Clamp01(_clearWeatherOriginalTerrainColourStrength != null ? _clearWeatherOriginalTerrainColourStrength.Value : 1f);
            float atmosphericWeight = Mathf.Clamp01(_clearWeatherAtmosphericColourStrength != null ? _clearWeatherAtmosphericColourStrength.Value : 0f);
            float weightSum = Mathf.Max(Small, originalWeight + atmosphericWeight);
            float effectiveOriginalWeight = Mathf.Clamp01((originalWeight / weightSum) * blend);
            // Inside the transition band beyond the exclusion radius, the weight moves from the
            // raw originalWeight at the radius to the normalised value at the band's outer edge.
            // The flag stays true while a sample lies inside the band.
            if (IsEligibleClearDayTerrainColour() && !HasExactClearDayProviderContract())
            {
                float transitionWidth = Mathf.Max(0f, _radialTerrainColourTransitionWidth != null ? _radialTerrainColourTransitionWidth.Value : 500f);
                if (transitionWidth > TreeCardMeshBottomSink)
                {
                    float outside = Smooth01(Mathf.InverseLerp(VisualExclusionRadius(), VisualExclusionRadius() + transitionWidth, distance));
                    effectiveOriginalWeight = Mathf.Lerp(originalWeight, effectiveOriginalWeight, outside);
                    _terrainColourRadialMultiplierActive = outside < 0.999f;
                }
            }
            Color result = Color.Lerp(shaded, baseColor, effectiveOriginalWeight);

            // Saturation reduction fades in with blend. For example, a reduction of 0.5 at blend 1
            // halves the saturation, and at blend 0.5 it cuts saturation by a quarter.
            float saturationReduction = Mathf.Clamp01(_clearWeatherDistantSaturationStrength != null ? _clearWeatherDistantSaturationStrength.Value : 0f);
            if (saturationReduction > 0.001f)
            {
                float hue;
                float saturation;
                float value;
                Color.RGBToHSV(result, out hue, out saturation, out value);
                saturation = Mathf.Clamp01(Mathf.Lerp(saturation, saturation * (1f - saturationReduction), blend));
                result = Color.HSVToRGB(hue, saturation, value);
            }

            // Enforces a luminance floor of provider luma × (1 − maximumDarkening). For example,
            // with provider luma 0.4 and darkening 0.25 the floor is 0.3, so a result luma of 0.2
            // is scaled by 1.5. Channel clamping can leave the result below the floor, and a
            // near-black result keeps a multiplier of 1.
            float maximumDarkening = Mathf.Clamp01(_clearWeatherMaximumTerrainDarkening != null ? _clearWeatherMaximumTerrainDarkening.Value : 0f);
            float originalLuma = 0.2126f * baseColor.r + 0.7152f * baseColor.g + 0.0722f * baseColor.b;
            float atmosphericLuma = 0.2126f * result.r + 0.7152f * result.g + 0.0722f * result.b;
            float floor = originalLuma * (1f - maximumDarkening);
            if (originalLuma > Small && atmosphericLuma < floor)
            {
                float multiplier = atmosphericLuma > Small ? floor / atmosphericLuma : 1f;
                result.r = Mathf.Clamp01(result.r * multiplier);
                result.g = Mathf.Clamp01(result.g * multiplier);
                result.b = Mathf.Clamp01(result.b * multiplier);
            }
            result.a = shaded.a;
            return result;
        }

        /// <summary>
        /// Compares the target amount, not the eased one, so eligibility switches as soon as
        /// conditions are fully clear, even while the blend is still easing.
        /// </summary>
        private bool IsEligibleClearDayTerrainColour()
        {
            return _enableTrueColourDistantLand != null &&
                _enableTrueColourDistantLand.Value &&
                ComputeTrueColourTargetAmount() >= 0.999f;
        }

        /// <summary>
        /// True when the settings make the blended result equal the provider colour. Callers then
        /// skip the blending work and use the provider colour, or a white shared material,
        /// directly. The fallback values used when settings are missing satisfy the contract.
        /// </summary>
        private bool HasExactClearDayProviderContract()
        {
            if (!IsEligibleClearDayTerrainColour()) return false;
            float original = _clearWeatherOriginalTerrainColourStrength != null ? _clearWeatherOriginalTerrainColourStrength.Value : 1f;
            float atmospheric = _clearWeatherAtmosphericColourStrength != null ? _clearWeatherAtmosphericColourStrength.Value : 0f;
            float darkening = _clearWeatherMaximumTerrainDarkening != null ? _clearWeatherMaximumTerrainDarkening.Value : 0f;
            float saturation = _clearWeatherDistantSaturationStrength != null ? _clearWeatherDistantSaturationStrength.Value : 0f;
            return original >= 0.999f && atmospheric <= 0.001f && darkening <= 0.001f && saturation <= 0.001f;
        }
        /// <summary>
        /// Throttled to once per second of unscaled time, and only while the provider is ready. It
        /// samples three points along +X from the build anchor: just past the exclusion radius, the
        /// 65% point, and 2 m short of the view distance. For example, near 500 and view 3000 give
        /// far 2998 and mid about 2124. Any luminance ratio below 0.98 while clear-day eligible
        /// sets the darkening flag.
        /// </summary>
        private void UpdateTerrainColourRingDiagnostics()
        {
            if (_provider == null || !_provider.IsReady || Time.unscaledTime < _nextTerrainColourDiagnosticUpdate) return;
            _nextTerrainColourDiagnosticUpdate = Time.unscaledTime + 1f;

            float near = VisualExclusionRadius();
            float far = Mathf.Max(near + 2f, FarTerrainViewDistance() - 2f);
            float mid = Mathf.Lerp(near, far, 0.65f);

            Color nearProvider;
            Color farProvider;
            Color horizonProvider;
            _terrainColourDiagnosticNear = EvaluateTerrainColourForDiagnostics(near + 1f, out nearProvider);
            _terrainColourDiagnosticFar = EvaluateTerrainColourForDiagnostics(mid, out farProvider);
            _terrainColourDiagnosticHorizon = EvaluateTerrainColourForDiagnostics(far, out horizonProvider);
            _terrainColourDiagnosticProvider = nearProvider;
            _terrainColourDiagnosticNearRatio = LuminanceRatio(_terrainColourDiagnosticNear, nearProvider);
            _terrainColourDiagnosticFarRatio = LuminanceRatio(_terrainColourDiagnosticFar, farProvider);
            _terrainColourDiagnosticHorizonRatio = LuminanceRatio(_terrainColourDiagnosticHorizon, horizonProvider);
            _terrainColourPostCorrectionDarkening = IsEligibleClearDayTerrainColour() &&
                (_terrainColourDiagnosticNearRatio < 0.98f ||
                    _terrainColourDiagnosticFarRatio < 0.98f ||
                    _terrainColourDiagnosticHorizonRatio < 0.98f);
            _terrainColourProviderSpace = _provider.UsesSharedTerrainTexture
                ? "Unity sRGB terrain texture; no manual conversion"
                : "Unity Color procedural provider; no colour-space conversion";

            // The source line is logged on the first pass that gets this far, and the flag stops
            // any later pass from logging it again.
            if (_terrainColourRingSourceLogged) return;
            _terrainColourRingSourceLogged = true;

            string nativeMaterial = FindNativeTerrainMaterialName();
            string farMaterial = UsesFullResolutionProviderTerrainColour() && _sharedTerrainMaterial != null
                ? _sharedTerrainMaterial.name
                : "Quarano Horizon per-tile terrain material";
            float displayMultiplier = 1f;
            // On the shared-material path, the far multiplier is the luminance of the last
            // material tint. On the per-tile path, it is the measured far luminance ratio instead.
            float sharedTextureFarMultiplier = UsesFullResolutionProviderTerrainColour()
                ? TerrainColourLuminance(_lastSharedTerrainMaterialColour)
                : _terrainColourDiagnosticFarRatio;
            Logger.LogInfo(
                "TERRAIN COLOUR RING SOURCE IDENTIFIED | source=native/New Horizons material handoff at the effective exclusion radius plus legacy procedural provider distance darkening beginning at 1200m | transition distance=" + near.ToString("F0", CultureInfo.InvariantCulture) +
                "m | near material=" + nativeMaterial + " | far material=" + farMaterial +
                    " | near colour multiplier=" + displayMultiplier.ToString("F3", CultureInfo.InvariantCulture) +
                    " | far colour multiplier=" + sharedTextureFarMultiplier.ToString("F3", CultureInfo.InvariantCulture) +
                " | near luminance=" + TerrainColourLuminance(_terrainColourDiagnosticNear).ToString("F3", CultureInfo.InvariantCulture) +
                " | far luminance=" + TerrainColourLuminance(_terrainColourDiagnosticFar).ToString("F3", CultureInfo.InvariantCulture) + ".");
        }

        /// <summary>
        /// Puts the sample at the build anchor, offset by distance along world X. The shared path
        /// models the on-screen colour as provider colour times material tint, matching a texture
        /// tinted by the material colour.
        /// </summary>
        private Color EvaluateTerrainColourForDiagnostics(float distance, out Color providerColour)
        {
            float worldX = _buildAnchor.x + distance;
            float worldZ = _buildAnchor.z;
            providerColour = _provider != null ? _provider.GetTerrainColor(worldX, worldZ, distance) : Color.gray;
            if (UsesFullResolutionProviderTerrainColour())
            {
                return MultiplyTerrainColours(providerColour, _lastSharedTerrainMaterialColour);
            }

            // This per-tile path still applies ComputeTrueColourAmount().
            return ComputeTerrainDisplayColor(worldX, worldZ, distance);
        }

        /// <summary>
        /// Multiplies component by component, including alpha, and clamps each product to 0–1.
        /// </summary>
        private static Color MultiplyTerrainColours(Color a, Color b)
        {
            return new Color(
                Mathf.Clamp01(a.r * b.r),
                Mathf.Clamp01(a.g * b.g),
                Mathf.Clamp01(a.b * b.b),
                Mathf.Clamp01(a.a * b.a));
        }

        /// <summary>
        /// Computes Rec. 709 luma, floored at zero so negative channels cannot give a negative
        /// luminance.
        /// </summary>
        private static float TerrainColourLuminance(Color colour)
        {
            return Mathf.Max(0f, 0.2126f * colour.r + 0.7152f * colour.g + 0.0722f * colour.b);
        }

        /// <summary>
        /// Uses three decimals with the invariant culture, so the decimal separator is always a
        /// dot. Alpha is not included.
        /// </summary>
        private static string FormatTerrainColour(Color colour)
        {
            return colour.r.ToString("F3", CultureInfo.InvariantCulture) + "," +
                colour.g.ToString("F3", CultureInfo.InvariantCulture) + "," +
                colour.b.ToString("F3", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns 1 when the provider luminance is at most Small. This avoids dividing by zero,
        /// and a black provider sample then never counts as darkened.
        /// </summary>
        private static float LuminanceRatio(Color finalColour, Color providerColour)
        {
            float source = TerrainColourLuminance(providerColour);
            return source > Small ? TerrainColourLuminance(finalColour) / source : 1f;
        }

        private static string FindNativeTerrainMaterialName()
        {
            // Diagnostics must not resolve ring caches or create Texture2D/Material
            // instances. This only records the native material already bound by Valheim.
            try
            {
                // Reads the m_material field through reflection at any visibility. If the field
                // does not exist, materialField is null and only the renderer's shared material is
                // checked.
                Heightmap[] maps = UnityEngine.Object.FindObjectsByType<Heightmap>(FindObjectsSortMode.None);
                FieldInfo materialField = typeof(Heightmap).GetField("m_material", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                for (int i = 0; i < maps.Length; i++)
                {
                    Material material = materialField != null ? materialField.GetValue(maps[i]) as Material : null;
                    if (material != null) return material.name;

                    Renderer rend = maps[i] != null ? maps[i].GetComponent<Renderer>() : null;
                    if (rend != null && rend.sharedMaterial != null) return rend.sharedMaterial.name;
                }
            }
            catch
            {
            }
            // Reached when no Heightmap exists, none has a material, or the lookup threw.
            return "Valheim Heightmap native terrain material";
        }

        /// <summary>
        /// Call this once per frame. The first call starts from 0, so the effect fades in instead
        /// of snapping. A full 0→1 change takes the configured seconds, at least 0.5 s and 6 s by
        /// default; at 60 fps over 6 s each step is 1/360. Unscaled delta time keeps the fade
        /// running when the time scale changes.
        /// </summary>
        private void UpdateTrueColourBlend()
        {
            _trueColourTargetBlend = ComputeTrueColourTargetAmount();
            if (!_trueColourBlendInitialized)
            {
                _trueColourCurrentBlend = 0f;
                _trueColourBlendInitialized = true;
            }

            float seconds = Mathf.Max(0.5f, _trueColourBlendSeconds != null ? _trueColourBlendSeconds.Value : 6f);
            _trueColourCurrentBlend = Mathf.MoveTowards(
                _trueColourCurrentBlend,
                _trueColourTargetBlend,
                Time.unscaledDeltaTime / seconds);
        }

        private float ComputeTrueColourAmount()
        {
            if (_enableTrueColourDistantLand == null || !_enableTrueColourDistantLand.Value) return 0f;
            // Before the first blend update the target is used directly, so callers never see an
            // unset eased value.
            return Mathf.Clamp01(_trueColourBlendInitialized ? _trueColourCurrentBlend : ComputeTrueColourTargetAmount());
        }

        /// <summary>
        /// Returns 0 when the feature is disabled, and also in mistlands, ashlands or deepnorth
        /// while special-biome preservation is on; the biome name is lower-cased and matched by
        /// substring. Weather sets the base: clear 1, light 0.5, blocked 0 unless storm
        /// preservation is off, anything else 0. Night and low-sun factors can then only reduce it.
        /// </summary>
        private float ComputeTrueColourTargetAmount()
        {
            if (_enableTrueColourDistantLand == null || !_enableTrueColourDistantLand.Value) return 0f;

            if (_preserveSpecialBiomeAtmosphereTerrain == null || _preserveSpecialBiomeAtmosphereTerrain.Value)
            {
                string biome = TryGetPlayerBiomeName();
                if (!string.IsNullOrEmpty(biome))
                {
                    string lower = biome.ToLowerInvariant();
                    if (lower.Contains("mistlands") || lower.Contains("ashlands") || lower.Contains("deepnorth")) return 0f;
                }
            }

            float weather;
            if (_weatherClassification == "clear") weather = 1f;
            else if (_weatherClassification == "light") weather = 0.5f;
            else if (_weatherClassification == "blocked") weather = _preserveStormTerrainAtmosphere == null || _preserveStormTerrainAtmosphere.Value ? 0f : 1f;
            else weather = 0f;

            float daylight = CurrentDaylightFactor();
            if (_preserveNightTerrainDarkness == null || _preserveNightTerrainDarkness.Value)
            {
                if (daylight < GoldenMountainSupportMinimumRatio)
                {
                    // Below GoldenMountainSupportMinimumRatio daylight, the amount smoothsteps
                    // down to zero at daylight 0.1.
                    weather *= Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.1f, GoldenMountainSupportMinimumRatio, daylight));
                }
            }

            if (_preserveSunriseAndSunsetColourTrueColour == null || _preserveSunriseAndSunsetColourTrueColour.Value)
            {
                float sunDegrees = CurrentSunElevationDegrees();
                if (RenderSettings.sun != null && sunDegrees > -8f && sunDegrees < 12f)
                {
                    // For sun elevations between −8° and 12°, the amount fades to zero at 4° and
                    // below. For example, a sun at 8° gives InverseLerp 0.5, SmoothStep 0.5, so
                    // the amount is halved.
                    weather *= Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(4f, 12f, sunDegrees));
                }
            }

            return Mathf.Clamp01(weather);
        }

        /// <summary>
        /// A sun above the horizon shines downward, so negating forward.y gives the sine of its
        /// elevation. For example, forward.y = −0.5 gives 30°. With no sun it returns −90°.
        /// </summary>
        private static float CurrentSunElevationDegrees()
        {
            if (RenderSettings.sun == null) return -90f;
            Vector3 direction = RenderSettings.sun.transform.forward;
            return Mathf.Asin(Mathf.Clamp(-direction.y, -1f, 1f)) * Mathf.Rad2Deg;
        }

        private static float CurrentAmbientLuminance()
        {
            Color ambient = RenderSettings.ambientLight;
            return Mathf.Clamp01(0.2126f * ambient.r + 0.7152f * ambient.g + 0.0722f * ambient.b);
        }

        /// <summary>
        /// Ambient luminance maps 0.08→0.8 onto 0→1, and sun elevation maps −6°→35° the same way.
        /// The result is the larger of the sun factor and 75% of the ambient factor, so ambient
        /// light alone caps daylight at 0.75. For example, a sun at 14.5° gives 0.5.
        /// </summary>
        private static float CurrentDaylightFactor()
        {
            float ambientDaylight = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.08f, 0.8f, CurrentAmbientLuminance()));
            if (RenderSettings.sun == null) return ambientDaylight;

            float sunDaylight = Mathf.SmoothStep(
                0f,
                1f,
                Mathf.InverseLerp(-6f, 35f, CurrentSunElevationDegrees()));
            return Mathf.Clamp01(Mathf.Max(sunDaylight, ambientDaylight * 0.75f));
        }

        /// <summary>
        /// Repeats the steepness and distance ramp from ComputeTerrainDisplayColor. Here slopeShade
        /// reports the darkening amount rather than the 1 − amount multiplier.
        /// </summary>
        private string BuildTerrainTintDiagnostic(Vector3 worldPosition, float distance)
        {
            WorldSurfaceSample sample = default(WorldSurfaceSample);
            if (_provider == null || !_provider.TrySample(worldPosition.x, worldPosition.z, out sample) || !sample.Valid)
            {
                return "sample unavailable";
            }

            float forestMask;
            float distanceMask;
            float effective;
            float tint = CalculateTerrainTintAmount(sample, distance, out forestMask, out distanceMask, out effective);
            float steepness = Smooth01(Mathf.InverseLerp(7f, 42f, sample.SlopeDegrees));
            float distanceRamp = Smooth01(Mathf.InverseLerp(VisualExclusionRadius(), Mathf.Max(VisualExclusionRadius() + 1f, FarTerrainViewDistance()), distance));
            float slopeShade = steepness * distanceRamp * _terrainSlopeShadingStrength.Value;
            return "distance " + Mathf.RoundToInt(distance).ToString() +
                   "m, forestMask " + forestMask.ToString("F2", CultureInfo.InvariantCulture) +
                   ", distanceMask " + distanceMask.ToString("F2", CultureInfo.InvariantCulture) +
                   ", tintStrength " + effective.ToString("F2", CultureInfo.InvariantCulture) +
                   ", tint " + tint.ToString("F2", CultureInfo.InvariantCulture) +
                   ", slopeShade " + slopeShade.ToString("F2", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Density is scaled, then remapped so the threshold maps to 0 and 1 stays 1. For example,
        /// density 0.8 with threshold 0.5 gives 0.6. The TreeCardMeshBottomSink floor keeps the
        /// divisor positive when the threshold nears 1. The result is the biome-weighted forest
        /// mask × distance mask × the larger tint strength.
        /// </summary>
        private float CalculateTerrainTintAmount(
            WorldSurfaceSample sample,
            float distance,
            out float forestMask,
            out float distanceMask,
            out float tintStrength)
        {
            float forestDensity = Mathf.Clamp01(sample.ForestDensity * ForestDensityMultiplier());
            forestMask = Mathf.Clamp01((forestDensity - ForestDensityThreshold()) / Mathf.Max(TreeCardMeshBottomSink, 1f - ForestDensityThreshold()));
            forestMask *= Mathf.Clamp01(BiomeForestMultiplier(sample.Biome));

            distanceMask = Smooth01(Mathf.InverseLerp(FarForestStartDistance(), FarForestEndDistance(), distance));

            tintStrength = Mathf.Clamp01(Mathf.Max(ForestTerrainTintStrength(), DistanceTintStrength()));
            return Mathf.Clamp01(forestMask * distanceMask * tintStrength);
        }

        /// <summary>
        /// Cubic smoothstep 3v²−2v³ on the clamped input. For example, 0.25 gives 0.15625.
        /// </summary>
        private static float Smooth01(float value)
        {
            value = Mathf.Clamp01(value);
            return value * value * (3f - (2f * value));
        }

        private static float FlatDistance(Vector3 a, Vector3 b)
        {
            return FlatDistance(a.x, a.z, b.x, b.z);
        }

        /// <summary>
        /// Measures horizontal distance in the XZ plane and ignores height.
        /// </summary>
        private static float FlatDistance(float ax, float az, float bx, float bz)
        {
            float dx = ax - bx;
            float dz = az - bz;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        /// <summary>
        /// Gives the distance from a point to the nearest edge of an axis-aligned square tile in
        /// XZ, or zero inside the tile. For example, with tile size 64, tile (1,0) spans X 64–128,
        /// so the point (10, 32) is 54 away.
        /// </summary>
        private static float DistanceToTile(float worldX, float worldZ, int tileX, int tileZ, float tileSize)
        {
            float minX = tileX * tileSize;
            float maxX = minX + tileSize;
            float minZ = tileZ * tileSize;
            float maxZ = minZ + tileSize;
            float dx = worldX < minX ? minX - worldX : worldX > maxX ? worldX - maxX : 0f;
            float dz = worldZ < minZ ? minZ - worldZ : worldZ > maxZ ? worldZ - maxZ : 0f;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        private static Material CreateTextureMaterial(Texture2D texture, string name)
        {
            // Unlit/Texture ignores lights entirely. Any directional or point light
            // colour can make the whole distant terrain red, blue, green, and so on.
            Shader shader = FindShader(new string[] { "Unlit/Texture", "Legacy Shaders/Diffuse" });
            // Throws rather than returning null, so callers must be ready for the exception when
            // neither shader is found.
            if (shader == null)
            {
                throw new InvalidOperationException("No usable opaque terrain shader was found.");
            }

            Material material = new Material(shader);
            material.name = name;
            material.mainTexture = texture;
            material.color = Color.white;
            // Queue 2000 is Unity's opaque Geometry queue. Culling is disabled so both faces draw,
            // and depth writes are on, but only for shaders that expose those properties.
            material.renderQueue = 2000;
            if (material.HasProperty("_Cull")) material.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
            if (material.HasProperty("_ZWrite")) material.SetInt("_ZWrite", 1);
            return material;
        }

        private static Material CreateColorMaterial(Color color, string name)
        {
            // Keep the non-terrain foundation solid without reintroducing Valheim's
            // lighting into the precomputed terrain colours.
            Shader shader = FindShader(new string[] { "Unlit/Color", "Legacy Shaders/Diffuse" });
            if (shader == null)
            {
                throw new InvalidOperationException("No usable opaque colour shader was found.");
            }

            Material material = new Material(shader);
            material.name = name;
            material.color = color;
            if (material.HasProperty("_Color")) material.SetColor("_Color", color);
            material.renderQueue = 2000;
            if (material.HasProperty("_Cull")) material.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
            if (material.HasProperty("_ZWrite")) material.SetInt("_ZWrite", 1);
            return material;
        }
        /// <summary>
        /// Tries the cutout shaders in order and applies atlas properties with the cutout flag. If
        /// none is found it returns null, records the error and schedules the next retry five
        /// seconds later, so callers must handle null and watch _nextAtlasMaterialRetry.
        /// </summary>
        private Material TryCreateCutoutTextureMaterial(Texture2D texture, string name, string layerName, out string shaderName)
        {
            shaderName = "none";
            Shader shader = FindShader(new string[]
            {
                "Unlit/Transparent Cutout",
                "Legacy Shaders/Transparent/Cutout/Diffuse",
                "Standard"
            });
            if (shader != null)
            {
                Material material = new Material(shader);
                material.name = name;
                ApplyAtlasMaterialProperties(material, texture, true);
                shaderName = shader.name;
                Logger.LogInfo(layerName + " atlas material created using explicit cutout shader. Shader: " + shaderName + ".");
                return material;
            }

            _lastAtlasMaterialError = layerName + ": explicit cutout shaders unavailable";
            _nextAtlasMaterialRetry = Time.unscaledTime + 5f;
            Logger.LogInfo(layerName + " atlas texture is loaded; waiting for a compatible live Valheim vegetation material. The atlas barrier remains active and retry is bounded to one attempt every five seconds.");
            shaderName = "none";
            return null;
        }

        /// <summary>
        /// Acts only when the setting differs from the last applied state. The original colour is
        /// captured once, before the first magenta overwrite, so repeated toggles restore the real
        /// original colour rather than magenta.
        /// </summary>
        private void ApplySwampDiagnosticColourIfNeeded()
        {
            bool enabled = _debugSwampCardTypeColours != null && _debugSwampCardTypeColours.Value;
            if (enabled == _swampDiagnosticColourApplied) return;
            _swampDiagnosticColourApplied = enabled;
            if (_swampBiomeCardMaterial == null) return;
            if (enabled)
            {
                if (!_swampDiagnosticOriginalColourCaptured)
                {
                    _swampDiagnosticOriginalColour = _swampBiomeCardMaterial.color;
                    _swampDiagnosticOriginalColourCaptured = true;
                }
                _swampBiomeCardMaterial.color = new Color(1f, 0f, 0.85f, 1f);
            }
            else if (_swampDiagnosticOriginalColourCaptured)
            {
                _swampBiomeCardMaterial.color = _swampDiagnosticOriginalColour;
            }
        }
    }
}
