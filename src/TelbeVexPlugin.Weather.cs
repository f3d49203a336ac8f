/*
 * Works out how much of the clear-sky and haze treatment the current weather allows, fades cloud
 * renderers through per-renderer property blocks, drives diagnostic colour overrides on fog and
 * terrain, puts fog settings back, and checks for other plugins that may own fog. Environment
 * names come through reflection in ResolveCurrentEnvironmentName; its error strings are worded so
 * that ClassifyWeather maps them to "unknown", and ClassifyClearSkyTier and
 * IsClearWeatherHazeEligible both act on those classification strings. Cloud and terrain renderers
 * are cached together with snapshots of their original property blocks. The restore methods write
 * those snapshots back, so a restore only undoes what a scan has recorded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TelbeVex
{
    public sealed partial class TelbeVexPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Checks run in a fixed order: biome first, then boss weather, then the classification
        /// string. A special biome therefore outranks boss or storm weather. For each preservation
        /// setting, a null config entry counts as enabled. For example, a biome enum name such as
        /// "AshLands" lowercases to "ashlands" and returns SpecialBiome unless that setting is
        /// explicitly false.
        /// </summary>
        private ClearSkyWeatherTier ClassifyClearSkyTier(out string reason, out string biomeName)
        {
            biomeName = TryGetPlayerBiomeName();
            if (!string.IsNullOrEmpty(biomeName))
            {
                string lowerBiomeName = biomeName.ToLowerInvariant();
                if (lowerBiomeName.Contains("mistlands") && (_preserveMistlandsMist == null || _preserveMistlandsMist.Value))
                {
                    reason = "Mistlands atmosphere preserved";
                    return ClearSkyWeatherTier.SpecialBiome;
                }

                if (lowerBiomeName.Contains("ashlands") && (_preserveAshlandsAtmosphere == null || _preserveAshlandsAtmosphere.Value))
                {
                    reason = "Ashlands atmosphere preserved";
                    return ClearSkyWeatherTier.SpecialBiome;
                }

                if (lowerBiomeName.Contains("deepnorth") && (_preserveDeepNorthAtmosphere == null || _preserveDeepNorthAtmosphere.Value))
                {
                    reason = "Deep North atmosphere preserved";
                    return ClearSkyWeatherTier.SpecialBiome;
                }
            }

            // Boss/event preservation (weather-name based).
            if ((_preserveBossWeather == null || _preserveBossWeather.Value) && IsBossWeatherName(_weatherName))
            {
                // Boss names are matched against the raw weather name, whatever its
                // classification, so a boss environment classified as "clear" is still kept as
                // Bad.
                reason = "boss weather preserved: " + _weatherName;
                return ClearSkyWeatherTier.Bad;
            }

            // A blocked weather name containing rain, snow or blizzard falls under the
            // rain-and-snow setting, and every other blocked name falls under the storm setting.
            // For example, "SnowStorm" contains "snow" and uses the rain-and-snow setting, while
            // "ThunderStorm" uses the storm setting.
            if (_weatherClassification == "blocked")
            {
                string lower = (_weatherName ?? "").ToLowerInvariant();
                bool isRainOrSnow = lower.Contains("rain") || lower.Contains("snow") || lower.Contains("blizzard");
                bool shouldPreserve = isRainOrSnow
                    ? (_preserveRainAndSnow == null || _preserveRainAndSnow.Value)
                    : (_preserveStormWeather == null || _preserveStormWeather.Value);
                if (shouldPreserve)
                {
                    reason = "bad weather preserved: " + _weatherName;
                    return ClearSkyWeatherTier.Bad;
                }

                // Turning preservation off lowers blocked weather to PartlyClear, never to Clear,
                // so the full clear-sky strength stays reserved for weather that is actually
                // clear.
                reason = "bad weather (preservation disabled by config): " + _weatherName;
                return ClearSkyWeatherTier.PartlyClear;
            }

            // These are ordinal, case-sensitive comparisons, so the values must match
            // ClassifyWeather's lowercase results exactly.
            if (_weatherClassification == "light")
            {
                reason = "partly clear: " + _weatherName;
                return ClearSkyWeatherTier.PartlyClear;
            }

            if (_weatherClassification == "clear")
            {
                reason = "clear: " + _weatherName;
                return ClearSkyWeatherTier.Clear;
            }

            // Fail closed: unknown/unclassified weather is handled as Bad, never Clear.
            reason = "unknown/unclassified weather, treated as bad (fail closed): " + _weatherName;
            // Reached for "unknown", null or any other unexpected classification.
            return ClearSkyWeatherTier.Bad;
        }

        /// <summary>
        /// Matching is by lowercase substring, so any environment name that merely contains one of
        /// these fragments counts as boss weather. A null name becomes empty and returns false.
        /// </summary>
        private static bool IsBossWeatherName(string environmentName)
        {
            string lower = (environmentName ?? "").ToLowerInvariant();
            return lower.Contains("boss")
                || lower.Contains("eikthyr")
                || lower.Contains("gdking")
                || lower.Contains("bonemass")
                || lower.Contains("moder")
                || lower.Contains("goblinking")
                || lower.Contains("queen")
                || lower.Contains("fader");
        }

        /// <summary>
        /// The first call marks the lookup as checked and available. Any exception after that
        /// switches it off, and later calls return "" straight away. An empty result makes
        /// ClassifyClearSkyTier skip all of its biome checks.
        /// </summary>
        private string TryGetPlayerBiomeName()
        {
            if (!_playerBiomeApiChecked)
            {
                _playerBiomeApiChecked = true;
                _playerBiomeApiAvailable = true;
            }

            if (!_playerBiomeApiAvailable)
            {
                return "";
            }

            try
            {
                // When no local player exists, for example before spawning, the method returns ""
                // without disabling the lookup.
                if (Player.m_localPlayer == null)
                {
                    return "";
                }

                // The biome is an enum, so ToString gives the member name, which the classifier
                // then lowercases.
                return Player.m_localPlayer.GetCurrentBiome().ToString();
            }
            catch (Exception)
            {
                _playerBiomeApiAvailable = false;
                return "";
            }
        }


        /// <summary>
        /// Scans the scene once for renderers whose GameObject name contains "cloud" and whose
        /// shared material has "_Color". It records the original material colour and property block
        /// of each, and later applies and restores work from these records.
        /// </summary>
        private void EnsureCloudRenderersScanned()
        {
            if (_cloudRenderersScanned)
            {
                return;
            }

            // The flag is set before the try block, so a scan that throws is not retried. In that
            // case the list may hold only the renderers added before the failure.
            _cloudRenderersScanned = true;
            _cloudRenderers.Clear();
            _cloudRendererOriginalColours.Clear();
            _cloudRendererOriginalBlocks.Clear();
            try
            {
                Renderer[] allRenderers = UnityEngine.Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None);
                for (int i = 0; i < allRenderers.Length; i++)
                {
                    Renderer renderer = allRenderers[i];
                    if (renderer == null || renderer.gameObject == null || renderer.sharedMaterial == null)
                    {
                        continue;
                    }

                    string lowerName = renderer.gameObject.name.ToLowerInvariant();
                    if (!lowerName.Contains("cloud"))
                    {
                        continue;
                    }

                    if (!renderer.sharedMaterial.HasProperty("_Color"))
                    {
                        continue;
                    }

                    // Only the first accepted renderer's alpha is kept for diagnostics.
                    if (_cloudRenderers.Count == 0)
                    {
                        _cloudOriginalAlphaForDiagnostics = renderer.sharedMaterial.color.a;
                    }

                    _cloudRenderers.Add(renderer);
                    // Material.color reads the material's "_Color" property, which is why the
                    // HasProperty check above is required.
                    _cloudRendererOriginalColours[renderer] = renderer.sharedMaterial.color;
                    // The block is captured before this code changes anything. These snapshots are
                    // exactly what RestoreCloudRenderersIfNeeded writes back.
                    MaterialPropertyBlock originalBlock = new MaterialPropertyBlock();
                    renderer.GetPropertyBlock(originalBlock);
                    _cloudRendererOriginalBlocks[renderer] = originalBlock;
                }
                _cloudControlStatus = _cloudRenderers.Count > 0
                    ? "found " + _cloudRenderers.Count + " candidate cloud renderer(s) by name scan"
                    : "no compatible cloud renderer found by name scan -- cloud opacity control not available this session (fog/haze/tint controls are unaffected)";
                Logger.LogInfo("[New Horizons Treelines] Real Clear Skies cloud scan: " + _cloudControlStatus);
            }
            catch (Exception ex)
            {
                _cloudControlStatus = "cloud renderer scan failed: " + ex.Message;
            }
        }

        /// <summary>
        /// The amount is used as a lerp factor from an unchanged multiplier of 1 toward the
        /// configured target. Mathf.Lerp clamps it to the range 0 to 1. For example, an amount of
        /// 0.5 with a target of 0.15 gives 1 + (0.15 - 1) * 0.5 = 0.575, so an original alpha of
        /// 0.8 becomes 0.46.
        /// </summary>
        private void ApplyClearSkyCloudControl(float amount, bool inCrystalClearEvent)
        {
            EnsureCloudRenderersScanned();
            if (_cloudRenderers.Count == 0)
            {
                return;
            }

            // A single scratch block is reused for every renderer on every call, which avoids
            // allocating one per renderer per tick.
            if (_cloudPropertyBlock == null)
            {
                _cloudPropertyBlock = new MaterialPropertyBlock();
            }

            float targetMultiplier = inCrystalClearEvent
                ? (_crystalClearCloudOpacityMultiplier != null ? _crystalClearCloudOpacityMultiplier.Value : 0.15f)
                : (_clearWeatherCloudOpacityMultiplier != null ? _clearWeatherCloudOpacityMultiplier.Value : GoldenMountainSupportMinimumRatio);
            float multiplier = Mathf.Lerp(1f, targetMultiplier, amount);
            _cloudAppliedOpacityMultiplier = multiplier;

            for (int i = 0; i < _cloudRenderers.Count; i++)
            {
                Renderer renderer = _cloudRenderers[i];
                if (renderer == null)
                {
                    continue;
                }

                if (!_cloudRendererOriginalColours.TryGetValue(renderer, out Color originalColour))
                {
                    continue;
                }

                // Alpha is always scaled from the colour captured at scan time, never from the
                // current one, so repeated calls don't compound. Calling twice with 0.575 still
                // gives 0.46 rather than 0.26.
                Color modified = originalColour;
                modified.a = originalColour.a * multiplier;

                // Each renderer is reset to its original block before being read back into the
                // scratch block. The override is then layered on the original properties, and
                // nothing left in the scratch block from the previous renderer carries over.
                if (_cloudRendererOriginalBlocks.TryGetValue(renderer, out MaterialPropertyBlock originalBlock))
                {
                    renderer.SetPropertyBlock(originalBlock);
                }
                renderer.GetPropertyBlock(_cloudPropertyBlock);
                _cloudPropertyBlock.SetColor("_Color", modified);
                renderer.SetPropertyBlock(_cloudPropertyBlock);
            }
        }


        /// <summary>
        /// Does nothing if no scan has happened. The cached list and the scanned flag are kept, so
        /// a later apply reuses the same renderers. Destroyed renderers are skipped without
        /// affecting the result. Only a live renderer with no saved block clears _cloudRestoreOk.
        /// </summary>
        private void RestoreCloudRenderersIfNeeded()
        {
            if (!_cloudRenderersScanned)
            {
                return;
            }

            _cloudRestoreOk = true;
            for (int i = 0; i < _cloudRenderers.Count; i++)
            {
                Renderer renderer = _cloudRenderers[i];
                if (renderer == null)
                {
                    continue;
                }

                if (_cloudRendererOriginalBlocks.TryGetValue(renderer, out MaterialPropertyBlock originalBlock))
                {
                    renderer.SetPropertyBlock(originalBlock);
                }
                else
                {
                    _cloudRestoreOk = false;
                }
            }

            _cloudAppliedOpacityMultiplier = 1f;
        }




        /// <summary>
        /// Runs every tick. When the selected target changes, every diagnostic is undone first, so
        /// switching from terrain to fog never leaves the terrain colour behind. The fog override
        /// is then re-asserted each tick, and the terrain diagnostic is either applied or restored.
        /// </summary>
        private void UpdateTrueColourTargetDiagnostics()
        {
            TrueColourDiagnosticTarget selectedTarget = _trueColourDiagnosticTarget != null ? _trueColourDiagnosticTarget.Value : TrueColourDiagnosticTarget.Off;
            if (selectedTarget != _lastTrueColourDiagnosticTarget)
            {
                RestoreTrueColourTargetDiagnostics();
                _lastTrueColourDiagnosticTarget = selectedTarget;
            }

            if (selectedTarget == TrueColourDiagnosticTarget.NativeFogOutput)
            {
                Color diagnosticFogColour = new Color(0.0f, 1.0f, 0.10f, 1.0f);
                // This comparison happens before the reassignment further down. A mismatch
                // therefore means something else wrote the fog colour between ticks, and that is
                // recorded as an overwrite.
                if (_fogColourDiagnosticApplied && !ApproximatelyColour(RenderSettings.fogColor, diagnosticFogColour))
                {
                    _fogColourDiagnosticOverwritten = true;
                }

                // The real fog colour is saved only on the first application. Saving it later
                // would capture the diagnostic green and restore that instead.
                if (!_fogColourDiagnosticApplied)
                {
                    _savedFogColour = RenderSettings.fogColor;
                    _fogColourDiagnosticOverwritten = false;
                    _fogColourDiagnosticApplied = true;
                }

                RenderSettings.fogColor = diagnosticFogColour;
            }
            else if (_fogColourDiagnosticApplied)
            {
                RenderSettings.fogColor = _savedFogColour;
                _fogColourDiagnosticApplied = false;
            }

            if (selectedTarget == TrueColourDiagnosticTarget.NativeTerrainMaterial)
            {
                ApplyNativeTerrainDiagnostic();
            }
            else
            {
                // This is called every tick while terrain is not selected; with an empty cache it
                // only clears and resets flags. When switching away from terrain, the earlier
                // restore ran while the last target was still terrain and left the status
                // unchanged, and this second call sets it to "not selected".
                RestoreNativeTerrainDiagnostic();
            }

        }



        /// <summary>
        /// Finds renderers under live Heightmap components whose material name or shader name
        /// mentions terrain, heightmap or ground, and saves their blocks once. Every call then
        /// paints a fixed magenta "_Color" over them. If nothing matches, the applied flag stays
        /// false and the scan runs again on the next call.
        /// </summary>
        private void ApplyNativeTerrainDiagnostic()
        {
            if (!_nativeTerrainDiagnosticApplied)
            {
                _nativeTerrainDiagnosticOriginalBlocks.Clear();
                Heightmap[] maps = UnityEngine.Object.FindObjectsByType<Heightmap>(FindObjectsSortMode.None);
                for (int m = 0; m < maps.Length; m++)
                {
                    Heightmap map = maps[m];
                    if (map == null)
                    {
                        continue;
                    }

                    Renderer[] renderers = map.GetComponentsInChildren<Renderer>(true);
                    for (int r = 0; r < renderers.Length; r++)
                    {
                        Renderer renderer = renderers[r];
                        Material material = renderer != null ? renderer.sharedMaterial : null;
                        if (renderer == null || material == null)
                        {
                            continue;
                        }

                        // The material and shader names are joined and lowercased. For example, a
                        // material "Terrain_Mat" with shader "Custom/Heightmap" gives
                        // "terrain_mat|custom/heightmap", which passes the filter.
                        string materialSignature = (material.name + "|" + (material.shader != null ? material.shader.name : "")).ToLowerInvariant();
                        if (!materialSignature.Contains("terrain") && !materialSignature.Contains("heightmap") && !materialSignature.Contains("ground"))
                        {
                            continue;
                        }

                        MaterialPropertyBlock block = new MaterialPropertyBlock();
                        renderer.GetPropertyBlock(block);
                        _nativeTerrainDiagnosticOriginalBlocks[renderer] = block;
                    }
                }

                _nativeTerrainDiagnosticApplied = _nativeTerrainDiagnosticOriginalBlocks.Count > 0;
                _nativeTerrainDiagnosticStatus = _nativeTerrainDiagnosticApplied
                    ? "target found: " + _nativeTerrainDiagnosticOriginalBlocks.Count + " native terrain renderer(s)"
                    : "target not found: no live Heightmap terrain renderer/material matched";
            }

            foreach (KeyValuePair<Renderer, MaterialPropertyBlock> pair in _nativeTerrainDiagnosticOriginalBlocks)
            {
                Renderer renderer = pair.Key;
                if (renderer == null)
                {
                    continue;
                }

                // A fresh block is filled from the renderer's current state, so other overrides
                // survive, and the saved snapshot objects are never modified.
                MaterialPropertyBlock block = new MaterialPropertyBlock();
                renderer.GetPropertyBlock(block);
                block.SetColor("_Color", new Color(1.0f, 0.10f, 0.85f, 1.0f));
                renderer.SetPropertyBlock(block);
            }
        }

        /// <summary>
        /// Writes the saved blocks back to renderers that still exist and then forgets them, so the
        /// next apply rescans. The status is reset only when terrain is not the last selected
        /// target, which leaves the status from a fresh apply in place.
        /// </summary>
        private void RestoreNativeTerrainDiagnostic()
        {
            if (_nativeTerrainDiagnosticOriginalBlocks.Count > 0)
            {
                foreach (KeyValuePair<Renderer, MaterialPropertyBlock> pair in _nativeTerrainDiagnosticOriginalBlocks)
                {
                    if (pair.Key != null)
                    {
                        pair.Key.SetPropertyBlock(pair.Value);
                    }
                }
            }

            _nativeTerrainDiagnosticOriginalBlocks.Clear();
            _nativeTerrainDiagnosticApplied = false;
            if (_lastTrueColourDiagnosticTarget != TrueColourDiagnosticTarget.NativeTerrainMaterial)
            {
                _nativeTerrainDiagnosticStatus = "not selected";
            }
        }

        /// <summary>
        /// Undoes the fog and terrain diagnostics but leaves cloud renderers as they are.
        /// </summary>
        private void RestoreTrueColourTargetDiagnostics()
        {
            if (_fogColourDiagnosticApplied)
            {
                RenderSettings.fogColor = _savedFogColour;
                _fogColourDiagnosticApplied = false;
            }

            RestoreNativeTerrainDiagnostic();
        }

        /// <summary>
        /// Each channel must differ by less than 0.002. For example, a green channel of 0.999
        /// against 1.0 matches, and 0.997 does not.
        /// </summary>
        private static bool ApproximatelyColour(Color a, Color b)
        {
            return Mathf.Abs(a.r - b.r) < 0.002f
                && Mathf.Abs(a.g - b.g) < 0.002f
                && Mathf.Abs(a.b - b.b) < 0.002f
                && Mathf.Abs(a.a - b.a) < 0.002f;
        }

        private void RestoreHazeIfNeeded()
        {
            // Make sure an inactive/yielding/suppressed tick still releases any
            // cloud renderer changes we may have made earlier, not just the fog/haze restore.
            if (_fogColourDiagnosticApplied)
            {
                // Only the diagnostic flag is cleared here, not the last selected target. If the
                // fog target is still selected on the next diagnostics update, the current fog
                // colour is saved again and the override is reapplied.
                RenderSettings.fogColor = _savedFogColour;
                _fogColourDiagnosticApplied = false;
            }

            RestoreCloudRenderersIfNeeded();
            _clearSkyCurrentBlend = 0f;
            _clearSkyTargetBlend = 0f;
            // Bad with zero blend serves as the neutral state while the system is inactive.
            _clearSkyTier = ClearSkyWeatherTier.Bad;
            _clearSkyPreservationReason = "haze/clear-sky system inactive this tick";
            // If haze was never applied, there is nothing to put back and the restore counts as
            // successful.
            if (!_hazeApplied)
            {
                _clearSkyRestoreOk = true;
                return;
            }

            RenderSettings.fogDensity = _savedFogDensity;
            RenderSettings.fog = _savedFogEnabled;
            _targetFogDensity = _savedFogDensity;
            _appliedFogDensity = RenderSettings.fogDensity;
            // The restored settings are read back to confirm the write took effect. Density must
            // be within 0.0005 of the saved value and the fog flag must match exactly.
            _clearSkyRestoreOk = Mathf.Abs(RenderSettings.fogDensity - _savedFogDensity) < 0.0005f && RenderSettings.fog == _savedFogEnabled;
            _hazeApplied = false;
            _lastHazeEnvironmentKey = "";
        }

        /// <summary>
        /// Force mode never yields and Yield mode always does. Otherwise, a specific known plugin
        /// decides the outcome through the "Enable Fog Component" value in its config file: false
        /// means no yield, and true or an unreadable value means yield. Failing that, the first
        /// other plugin whose GUID or name contains "fog" or "mist" causes a yield. The status
        /// field is not updated on the mode-based returns or while the plugin list is unavailable.
        /// </summary>
        private bool ShouldYieldToExternalFog(out string reason)
        {
            reason = "none";
            if (_hazeControlMode.Value == HazeControlMode.ForceHorizonLiftFog)
            {
                return false;
            }

            if (_hazeControlMode.Value == HazeControlMode.YieldToExternal)
            {
                reason = "Haze Control Mode is YieldToExternal";
                return true;
            }

            if (Chainloader.PluginInfos == null)
            {
                reason = "plugin list not ready";
                return false;
            }

            // The known plugin is handled before the generic scan, so a plugin that has its fog
            // component disabled is never caught by its own name in that scan.
            if (Chainloader.PluginInfos.ContainsKey("vapok.mods.nofogbruh"))
            {
                string cfg = Path.Combine(BepInEx.Paths.ConfigPath, "vapok.mods.nofogbruh.cfg");
                string enableFog = ReadConfigValue(cfg, "Enable Fog Component");
                if (string.Equals(enableFog, "false", StringComparison.OrdinalIgnoreCase))
                {
                    _externalFogStatus = "No Fog Bruh detected; fog component disabled, AO-only compatible";
                    return false;
                }

                if (string.Equals(enableFog, "true", StringComparison.OrdinalIgnoreCase))
                {
                    reason = "No Fog Bruh fog component is enabled";
                    _externalFogStatus = reason;
                    return true;
                }

                reason = "No Fog Bruh detected, fog component setting unresolved";
                _externalFogStatus = reason;
                return true;
            }

            foreach (KeyValuePair<string, PluginInfo> pair in Chainloader.PluginInfos)
            {
                string guid = pair.Key ?? "";
                string name = pair.Value != null && pair.Value.Metadata != null ? pair.Value.Metadata.Name : "";
                // GUID and display name are searched together as one lowercase string. Any plugin
                // with "mist" anywhere in it, such as one named after Mistlands content, is
                // treated as a possible fog controller.
                string probe = (guid + " " + name).ToLowerInvariant();
                if (guid == PluginGuid)
                {
                    continue;
                }

                if (probe.Contains("fog") || probe.Contains("mist"))
                {
                    reason = "possible external fog plugin: " + (name.Length > 0 ? name : guid);
                    _externalFogStatus = reason;
                    return true;
                }
            }

            _externalFogStatus = "no active external fog controller detected";
            return false;
        }

        /// <summary>
        /// Gives the same verdict as the known-plugin branch of ShouldYieldToExternalFog, but
        /// without the generic name scan or any change to state, so it is suitable for status
        /// display.
        /// </summary>
        private static string GetExternalFogStatus()
        {
            if (Chainloader.PluginInfos == null)
            {
                return "plugin list not ready";
            }

            if (Chainloader.PluginInfos.ContainsKey("vapok.mods.nofogbruh"))
            {
                string cfg = Path.Combine(BepInEx.Paths.ConfigPath, "vapok.mods.nofogbruh.cfg");
                string enableFog = ReadConfigValue(cfg, "Enable Fog Component");
                if (string.Equals(enableFog, "false", StringComparison.OrdinalIgnoreCase))
                {
                    return "No Fog Bruh present; fog component disabled, AO-only compatible";
                }

                if (string.Equals(enableFog, "true", StringComparison.OrdinalIgnoreCase))
                {
                    return "No Fog Bruh present; fog component enabled";
                }

                return "No Fog Bruh present; fog component setting unresolved";
            }

            return "no known external fog plugin";
        }

        /// <summary>
        /// Only "blocked" and "unknown" are rejected. "light", "clear", and any other or null
        /// classification all count as eligible.
        /// </summary>
        private static bool IsClearWeatherHazeEligible(string envName, string classification, out string reason)
        {
            reason = "not eligible";
            try
            {
                if (classification == "blocked")
                {
                    reason = "blocked heavy/weather environment: " + envName;
                    return false;
                }

                if (classification == "unknown")
                {
                    reason = "unknown/non-clear environment: " + envName;
                    return false;
                }

                reason = "eligible " + classification + " environment: " + envName;
                return true;
            }
            catch (Exception ex)
            {
                reason = "eligibility check failed: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Asks EnvMan for its current environment through a parameterless GetCurrentEnvironment
        /// found by reflection and reads a name from the result. If that fails, it falls back to
        /// name-like members on EnvMan itself. The failure strings it returns contain "missing",
        /// "failed" or "unknown", and ClassifyWeather maps all of them to "unknown".
        /// </summary>
        private string ResolveCurrentEnvironmentName()
        {
            try
            {
                if (EnvMan.instance == null)
                {
                    return "EnvMan missing";
                }

                // Type.EmptyTypes limits the lookup to the parameterless overload, so an overload
                // that takes arguments can't make the lookup ambiguous or the invoke fail.
                MethodInfo method = typeof(EnvMan).GetMethod("GetCurrentEnvironment", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                string name;
                if (method != null)
                {
                    object env = method.Invoke(EnvMan.instance, null);
                    name = TryReadNamedString(env, 0);
                    if (!string.IsNullOrEmpty(name))
                    {
                        return name;
                    }
                }

                name = TryReadKnownMemberString(EnvMan.instance, 0);
                if (!string.IsNullOrEmpty(name))
                {
                    return name;
                }
            }
            catch (Exception ex)
            {
                return "weather read failed: " + ex.Message;
            }

            return "unknown";
        }

        /// <summary>
        /// The order of the checks decides any overlap: blocked wins over light, and light wins
        /// over clear. For example, "Twilight_Clear" contains "twilight" and returns "light", and
        /// "Misty" contains "mist" and returns "blocked". "Meadows" returns "clear". A name that
        /// matches nothing returns "unknown".
        /// </summary>
        private static string ClassifyWeather(string envName)
        {
            string lower = (envName ?? "").ToLowerInvariant();
            if (lower.Length == 0 || lower == "unknown" || lower.Contains("failed") || lower.Contains("missing"))
            {
                return "unknown";
            }

            if (lower.Contains("mist") || lower.Contains("rain") || lower.Contains("storm") || lower.Contains("snow")
                || lower.Contains("swamp") || lower.Contains("ash") || lower.Contains("crypt")
                || lower.Contains("eikthyr") || lower.Contains("bonemass") || lower.Contains("moder") || lower.Contains("queen"))
            {
                return "blocked";
            }

            if (lower.Contains("cloud") || lower.Contains("twilight") || lower.Contains("heath")
                || lower.Contains("morning") || lower.Contains("evening"))
            {
                return "light";
            }

            if (lower.Contains("clear") || lower.Contains("sun") || lower.Contains("fair") || lower.Contains("meadows") || lower.Contains("mountainclear"))
            {
                return "clear";
            }

            return "unknown";
        }

        /// <summary>
        /// Tries three sources in turn: the value itself if it is a string, then its known name
        /// members, then ToString. ToString output is rejected when it is only the type name, which
        /// object.ToString returns by default. A depth above 2 returns "", which stops reflection
        /// on objects that refer back to themselves.
        /// </summary>
        private static string TryReadNamedString(object value, int depth)
        {
            if (value == null || depth > 2)
            {
                return "";
            }

            string s = value as string;
            if (!string.IsNullOrEmpty(s))
            {
                return s;
            }

            string known = TryReadKnownMemberString(value, depth);
            if (!string.IsNullOrEmpty(known))
            {
                return known;
            }

            string text = value.ToString();
            if (!string.IsNullOrEmpty(text) && text != value.GetType().FullName && text != value.GetType().Name)
            {
                return text;
            }

            return "";
        }

        /// <summary>
        /// Tries the names in array order, checking a field and then a parameterless property for
        /// each, and returns the first non-empty text. Each read recurses with depth + 1, so at
        /// most three levels are followed from a depth-0 start. GetField with these flags finds
        /// public fields at any level but private fields only on the runtime type itself, not on
        /// its base classes.
        /// </summary>
        private static string TryReadKnownMemberString(object value, int depth)
        {
            if (value == null || depth > 2)
            {
                return "";
            }

            Type type = value.GetType();
            string[] names = new string[] { "m_name", "name", "Name", "m_env", "m_environment", "m_currentEnv", "m_currentEnvironment", "m_currentEnvName", "m_envName" };
            BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            for (int i = 0; i < names.Length; i++)
            {
                try
                {
                    FieldInfo field = type.GetField(names[i], flags);
                    if (field != null)
                    {
                        string fieldText = TryReadNamedString(field.GetValue(value), depth + 1);
                        if (!string.IsNullOrEmpty(fieldText))
                        {
                            return fieldText;
                        }
                    }

                    PropertyInfo property = type.GetProperty(names[i], flags);
                    // Indexed properties are skipped because GetValue with a null index array
                    // would throw for them.
                    if (property != null && property.GetIndexParameters().Length == 0)
                    {
                        string propText = TryReadNamedString(property.GetValue(value, null), depth + 1);
                        if (!string.IsNullOrEmpty(propText))
                        {
                            return propText;
                        }
                    }
                }
                catch
                {
                }
            }

            return "";
        }
    }
}
