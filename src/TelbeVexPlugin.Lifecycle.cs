/*
 * Manages the plugin's Unity teardown and the global render state it borrows, along with the
 * per-frame fog control. On destroy it restores fog, diagnostics and camera far clip, then
 * releases tiles, materials, atlas textures, the provider, calibration visuals and the persistent
 * root object. It reads the near-world exclusion radius and the native tree view distance from a
 * simple key/value config file. It also scans the plugins folder and this plugin's own config for
 * duplicate DLLs and legacy setting names. Fog and far clip each keep a saved/applied pair guarded
 * by an applied flag, so a restore only undoes a change this code made. An overload-guard change
 * is accepted only if a forest content fingerprint stays identical, and is rolled back otherwise.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace TelbeVex
{
    public sealed partial class TelbeVexPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Changes the overload state only if the change leaves forest content untouched: it
        /// fingerprints the content, sets the field, fingerprints again and compares the two
        /// strings ordinally. A mismatch shows that something in the fingerprint depends on this
        /// state, so the previous value is put back and the guard is marked invalid. On success the
        /// transition counter increments and renderer properties are flagged for reapplication.
        /// Setting the state it already has does nothing and counts nothing.
        /// </summary>
        private void TrySetViewFacingForestOverloadState(ViewFacingForestOverloadState next)
        {
            if (_viewFacingForestOverloadState == next) return;
            string before = PerformanceSafetyContentFingerprint();
            ViewFacingForestOverloadState previous = _viewFacingForestOverloadState;
            _viewFacingForestOverloadState = next;
            string after = PerformanceSafetyContentFingerprint();
            if (!string.Equals(before, after, StringComparison.Ordinal))
            {
                _viewFacingForestOverloadState = previous;
                _viewFacingForestOverloadGuardSafetyValid = false;
                Logger.LogError("VIEW-FACING OVERLOAD GUARD SAFETY ASSERTION FAILED; guard disabled without changing forest content.");
                return;
            }
            _viewFacingForestOverloadTransitions++;
            // Only renderer properties are marked dirty, since an accepted transition has just
            // been shown to leave card content and accepted counts unchanged.
            _treeRendererPropertiesDirty = true;
            Logger.LogInfo("View-facing forest overload guard " + previous + " -> " + next + "; logical cards and accepted positions preserved.");
        }

        /// <summary>
        /// Builds one string over everything that decides forest content: the generation signature,
        /// the extension and outer ranges, the density preset, every accepted-card counter, the
        /// pine targets and a digest of the active tiles. The digest adds up TreeCardCount as the
        /// logical total. Over each tile's StableCardRecords it counts the entries, adds each one
        /// as an unsigned 32-bit value into a 64-bit sum, and XORs them together. For example,
        /// records {-1, 2} give count 2, sum 4294967297 and xor -3. Null tiles and null record
        /// arrays are skipped.
        /// </summary>
        private string PerformanceSafetyContentFingerprint()
        {
            long logical = 0L;
            long records = 0L;
            long sum = 0L;
            int xor = 0;
            foreach (ForestTile tile in _forestTiles.Values)
            {
                if (tile == null) continue;
                logical += tile.TreeCardCount;
                int[] cards = tile.StableCardRecords;
                if (cards == null) continue;
                for (int index = 0; index < cards.Length; index++)
                {
                    records++;
                    // The uint cast makes a negative record add its unsigned value instead of
                    // subtracting, so each record contributes 0 to 4294967295. The unchecked
                    // keyword keeps that cast from throwing in a checked context.
                    sum += unchecked((uint)cards[index]);
                    xor ^= cards[index];
                }
            }
            // Floats use the "R" round-trip format with the invariant culture, so any change in a
            // range value, however small, changes the string.
            return CurrentForestGenerationSignatureBase() + "|safetyE=" + ExtensionDistance().ToString("R", CultureInfo.InvariantCulture) +
                   "|safetyOuter=" + FinalForestRange().ToString("R", CultureInfo.InvariantCulture) +
                   "|densityPreset=" + (_treeCardDensityPreset != null ? _treeCardDensityPreset.Value.ToString() : "unbound") +
                   "|accepted=" + _densityAcceptedCards + "," + _baselinePrimaryCardsAccepted + "," + _reinforcementCardsAccepted + "," + _blackForestDensityCardsAccepted + "," + _meadowsDensityCardsAccepted + "," + _swampDensityCardsAccepted + "," + _mountainDensityCardsAccepted + "," + _plainsDensityCardsAccepted +
                   "|activeLogical=" + logical + "|stable=" + records + "," + sum + "," + xor +
                   "|pineTargets=" + BlackForestTallPineTarget(ForestRing.Handoff).ToString("R", CultureInfo.InvariantCulture) + "," +
                   BlackForestTallPineTarget(ForestRing.Near).ToString("R", CultureInfo.InvariantCulture) + "," +
                   BlackForestTallPineTarget(ForestRing.Mid).ToString("R", CultureInfo.InvariantCulture) + "," +
                   BlackForestTallPineTarget(ForestRing.Far).ToString("R", CultureInfo.InvariantCulture) + "," +
                   BlackForestTallPineTarget(ForestRing.Horizon).ToString("R", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Turns off rendering for every terrain and forest tile without destroying them or
        /// removing them from their dictionaries. Terrain tiles that have no renderer are skipped.
        /// </summary>
        private void HideAllTiles()
        {
            foreach (TerrainTile tile in _terrainTiles.Values)
            {
                if (tile.Renderer != null)
                {
                    tile.Renderer.enabled = false;
                }
            }

            foreach (ForestTile tile in _forestTiles.Values)
            {
                tile.SetEnabled(false);
            }
        }

        /// <summary>
        /// Terrain tiles are cleared first, then forest tiles are invalidated under a reason
        /// string. The immediate-destroy flag goes only to the forest side, and OnDestroy passes
        /// true.
        /// </summary>
        private void ClearAllTiles(bool immediateForestDestroy = false)
        {
            ClearTerrainTilesOnly();
            InvalidateAllForestTiles("full reload/provider change", immediateForestDestroy);
        }

        /// <summary>
        /// Teardown order matters here. Fog, diagnostics and the camera far clip are restored
        /// first, so the game's global settings go back to their saved values before any plugin
        /// object is destroyed. After that come tiles, shared materials and textures, the provider,
        /// the calibration visuals and their materials, and last the root object.
        /// </summary>
        private void OnDestroy()
        {
            RestoreHazeIfNeeded();
            RestoreTrueColourTargetDiagnostics();
            RestoreCameraFarClipIfNeeded();
            ClearAllTiles(true);
            DestroyMaterials();
            DisposeProvider();
            DestroyAllCalibrationVisuals();
            if (_calibrationGuideMaterial != null) Destroy(_calibrationGuideMaterial);
            if (_calibrationMarkerMaterial != null) Destroy(_calibrationMarkerMaterial);
            if (_calibrationFacingMarkerMaterial != null) Destroy(_calibrationFacingMarkerMaterial);
            if (_calibrationTestGuideMaterial != null) Destroy(_calibrationTestGuideMaterial);
            // The root is marked DontDestroyOnLoad in EnsureRoot, so it survives scene loads and
            // has to be destroyed explicitly here.
            if (_root != null) Destroy(_root);
        }

        /// <summary>
        /// Disposes the provider and nulls the field, so a second call finds null and does nothing.
        /// </summary>
        private void DisposeProvider()
        {
            if (_provider != null)
            {
                _provider.Dispose();
                _provider = null;
            }
        }

        /// <summary>
        /// Destroys each material and atlas texture that exists and nulls every reference. It also
        /// resets the cutout-validity state and the log-once flags to their initial values, so a
        /// later rebuild is checked and logged again. Cached renderer property states are cleared
        /// and marked dirty, so they are recomputed on the next property pass instead of being
        /// reused.
        /// </summary>
        private void DestroyMaterials()
        {
            if (_sharedTerrainMaterial != null) Destroy(_sharedTerrainMaterial);
            if (_forestMaterial != null) Destroy(_forestMaterial);
            if (_treeCardMaterial != null) Destroy(_treeCardMaterial);
            if (_canopyCardMaterial != null) Destroy(_canopyCardMaterial);
            if (_mountainBiomeCardMaterial != null) Destroy(_mountainBiomeCardMaterial);
            if (_swampBiomeCardMaterial != null) Destroy(_swampBiomeCardMaterial);
            if (_treeAtlasTexture != null) Destroy(_treeAtlasTexture);
            if (_canopyAtlasTexture != null) Destroy(_canopyAtlasTexture);
            if (_mountainBiomeAtlasTexture != null) Destroy(_mountainBiomeAtlasTexture);
            if (_swampBiomeAtlasTexture != null) Destroy(_swampBiomeAtlasTexture);
            _sharedTerrainMaterial = null;
            _forestMaterial = null;
            _treeCardMaterial = null;
            _canopyCardMaterial = null;
            _mountainBiomeCardMaterial = null;
            _swampBiomeCardMaterial = null;
            _treeAtlasTexture = null;
            _canopyAtlasTexture = null;
            _mountainBiomeAtlasTexture = null;
            _swampBiomeAtlasTexture = null;
            _treeCardCutoutMaterialValid = false;
            _treeCardCutoutMaterialValidLogged = false;
            _treeCardCutoutMaterialDetail = "not created";
            _forestAtlasTextureWaitLogged = false;
            _forestAtlasMaterialsReadyLogged = false;
            _treeRendererPropertyStates.Clear();
            _treeRendererPropertiesDirty = true;
        }

        /// <summary>
        /// Creates the single persistent parent object on demand. Unity's overloaded null check
        /// also treats a destroyed root as null, so a new root is created after destruction.
        /// </summary>
        private void EnsureRoot()
        {
            if (_root == null)
            {
                _root = new GameObject("TelbeVexRoot");
                DontDestroyOnLoad(_root);
            }
        }

        /// <summary>
        /// Tries Camera.main first, which is the enabled camera tagged MainCamera. Next it takes
        /// the first active and enabled game-type camera, and as a last resort the first listed
        /// camera whatever its type. It returns null only when no cameras are listed.
        /// </summary>
        private Camera GetWorldCamera()
        {
            if (Camera.main != null)
            {
                return Camera.main;
            }

            Camera[] cameras = Camera.allCameras;
            for (int i = 0; i < cameras.Length; i++)
            {
                Camera camera = cameras[i];
                if (camera != null && camera.isActiveAndEnabled && camera.cameraType == CameraType.Game)
                {
                    return camera;
                }
            }

            return cameras.Length > 0 ? cameras[0] : null;
        }

        /// <summary>
        /// Only ever raises the far clip. If the camera already reaches the requested distance,
        /// nothing is touched. On the first raise, or when the camera changes, the previous camera
        /// is restored and the new camera's current value is saved, so the saved value is its clip
        /// from before this method first changed it. Example: a camera at 1000 with a request of
        /// 5000 saves 1000 and sets 5000; later frames see 5000 &gt;= 5000 and return early.
        /// </summary>
        private void ApplyCameraFarClip(Camera camera)
        {
            // Turning the option off or losing the camera puts the saved clip back instead of
            // leaving it extended.
            if (!_extendMainCameraFarClip.Value || camera == null)
            {
                RestoreCameraFarClipIfNeeded();
                return;
            }

            float requested = CameraFarClip();
            if (camera.farClipPlane >= requested)
            {
                return;
            }

            if (!_farClipApplied || _farClipCamera != camera)
            {
                RestoreCameraFarClipIfNeeded();
                _farClipCamera = camera;
                _savedFarClip = camera.farClipPlane;
                _farClipApplied = true;
            }

            camera.farClipPlane = requested;
        }

        /// <summary>
        /// Writes the saved clip back only while the current clip is still above it, so a camera
        /// whose clip was lowered since is not pushed back up. The applied state is reset either
        /// way. A destroyed camera compares equal to null and is skipped.
        /// </summary>
        private void RestoreCameraFarClipIfNeeded()
        {
            if (!_farClipApplied)
            {
                return;
            }

            if (_farClipCamera != null && _farClipCamera.farClipPlane > _savedFarClip)
            {
                _farClipCamera.farClipPlane = _savedFarClip;
            }

            _farClipCamera = null;
            _savedFarClip = 0f;
            _farClipApplied = false;
        }

        /// <summary>
        /// Uses the local player's position when a player exists, otherwise the camera's position,
        /// otherwise the world origin.
        /// </summary>
        private static Vector3 GetReferencePosition(Camera camera)
        {
            return Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : (camera != null ? camera.transform.position : Vector3.zero);
        }

        /// <summary>
        /// Works out the radius around the viewer inside which custom geometry is excluded. A
        /// positive manual radius wins outright, floored at the configured minimum, and marks
        /// limits usable. Otherwise the radius comes from the key/value config file. If the file is
        /// missing, the radius falls back to max(minimum, 900) and limits stay unusable. If the
        /// file is present, the radius is max(minimum, envelope + padding), and limits count as
        /// usable only when a plugin with GUID render_limits is loaded.
        /// </summary>
        private void RefreshNativeEnvelope()
        {
            float manualRadius = _manualNearWorldExclusionRadius.Value;
            if (manualRadius > 0f)
            {
                _nativeEnvelopeRadius = Mathf.Max(_minimumNearWorldExclusionRadius.Value, manualRadius);
                _renderLimitsUsable = true;
                _nativeEnvelopeDetails = "manual exclusion radius " + _nativeEnvelopeRadius.ToString("F0", CultureInfo.InvariantCulture) + "m";
                return;
            }

            // Cleared before any file work, so every early return below leaves limits unusable.
            _renderLimitsUsable = false;
            string renderLimitsVersion = "missing";
            if (Chainloader.PluginInfos != null && Chainloader.PluginInfos.ContainsKey("render_limits"))
            {
                PluginInfo info = Chainloader.PluginInfos["render_limits"];
                renderLimitsVersion = "detected " + (info != null && info.Metadata != null ? info.Metadata.Version.ToString() : "unknown version");
            }

            string configPath = ResolvePath(_renderLimitsConfigFile.Value, Paths.ConfigPath);
            if (!File.Exists(configPath))
            {
                _nativeEnvelopeRadius = Mathf.Max(_minimumNearWorldExclusionRadius.Value, 900f);
                _renderLimitsStatus = "Render Limits " + renderLimitsVersion + "; config missing at " + configPath;
                _nativeEnvelopeDetails = _renderLimitsStatus + ". Custom geometry disabled unless manual radius is explicitly allowed.";
                return;
            }

            Dictionary<string, string> values = ReadSimpleConfig(configPath);
            float generatedZones = GetConfigFloat(values, "Generated zones", 0f);
            float loadedZones = GetConfigFloat(values, "Loaded zones", 0f);
            float realTerrainVisibility = GetConfigFloat(values, "Real terrain visibility", 0f);

            // Valheim terrain zones are approximately 64 m wide. The exclusion must cover the
            // configured whole-zone envelope rather than only the nominal visibility number.
            float zoneEnvelope = Mathf.Max(generatedZones, loadedZones) * 64f + 64f;
            // Example: generated 3, loaded 5 and visibility 250 give a zone envelope of 5*64+64 =
            // 384 and a measured envelope of max(384, 250) = 384. Padding 50 then gives 434,
            // before the minimum floor. Missing keys read as 0, so a file without them yields 64
            // plus the padding.
            float measuredEnvelope = Mathf.Max(zoneEnvelope, realTerrainVisibility);
            float resolved = measuredEnvelope + _nativeEnvelopePadding.Value;
            _nativeEnvelopeRadius = Mathf.Max(_minimumNearWorldExclusionRadius.Value, resolved);
            // This depends on the plugin being loaded, not only on the file existing. A leftover
            // config with the plugin absent still sizes the radius but leaves limits unusable.
            _renderLimitsUsable = Chainloader.PluginInfos != null && Chainloader.PluginInfos.ContainsKey("render_limits");
            _renderLimitsStatus = "Render Limits " + renderLimitsVersion + "; config " + configPath;
            _nativeEnvelopeDetails =
                "generatedZones=" + generatedZones.ToString("F0", CultureInfo.InvariantCulture) +
                ", loadedZones=" + loadedZones.ToString("F0", CultureInfo.InvariantCulture) +
                ", realTerrain=" + realTerrainVisibility.ToString("F0", CultureInfo.InvariantCulture) +
                "m, padding=" + _nativeEnvelopePadding.Value.ToString("F0", CultureInfo.InvariantCulture) +
                "m => exclusion=" + _nativeEnvelopeRadius.ToString("F0", CultureInfo.InvariantCulture) + "m";
        }

        /// <summary>
        /// Starts from the fallback, which is 215 m when that setting is unbound and at least 1 m
        /// in any case. It replaces the fallback only with the value of the first of four
        /// tree-range key spellings that TryGetFirstConfigFloat matches, and only if that value is
        /// positive. Every early exit, and any exception from reading or parsing, keeps the
        /// fallback, with the source string saying why.
        /// </summary>
        private void RefreshNativeTreeViewDistance()
        {
            float fallback = Mathf.Max(1f, _nativeTreeViewDistanceFallback != null ? _nativeTreeViewDistanceFallback.Value : 215f);
            _nativeTreeViewDistance = fallback;
            _nativeTreeRangeSource = "fallback " + fallback.ToString("F0", CultureInfo.InvariantCulture) + "m";

            if (_autoDetectNativeTreeViewDistance == null || !_autoDetectNativeTreeViewDistance.Value)
            {
                _nativeTreeRangeSource = "auto disabled; fallback " + fallback.ToString("F0", CultureInfo.InvariantCulture) + "m";
                return;
            }

            try
            {
                string configPath = ResolvePath(_renderLimitsConfigFile.Value, Paths.ConfigPath);
                if (!File.Exists(configPath))
                {
                    _nativeTreeRangeSource = "Render Limits config missing; fallback " + fallback.ToString("F0", CultureInfo.InvariantCulture) + "m";
                    return;
                }

                Dictionary<string, string> values = ReadSimpleConfig(configPath);
                float detected;
                string matchedKey;
                if (TryGetFirstConfigFloat(values, out detected, out matchedKey,
                        new string[] { "Tree View Distance", "Tree View Distance In Metres", "Tree visibility", "Tree Visibility" }) && detected > 0f)
                {
                    _nativeTreeViewDistance = detected;
                    _nativeTreeRangeSource = "Render Limits " + matchedKey;
                }
                else
                {
                    _nativeTreeRangeSource = "no dedicated tree/vegetation range key found; fallback " + fallback.ToString("F0", CultureInfo.InvariantCulture) + "m";
                }
            }
            catch (Exception ex)
            {
                _nativeTreeRangeSource = "detection failed: " + ex.Message + "; fallback " + fallback.ToString("F0", CultureInfo.InvariantCulture) + "m";
            }
        }

        /// <summary>
        /// Searches the plugins folder and all its subfolders for files named TelbeVex.dll, logs
        /// each path, and warns when more than one turns up. A missing plugins folder counts as
        /// zero files. Exceptions from the search are caught and recorded in the status.
        /// </summary>
        private void ScanDuplicateDlls()
        {
            try
            {
                string[] files = Directory.Exists(Paths.PluginPath)
                    ? Directory.GetFiles(Paths.PluginPath, "TelbeVex.dll", SearchOption.AllDirectories)
                    : new string[0];

                _duplicateDllStatus = files.Length.ToString() + " TelbeVex.dll file(s) under plugins.";
                for (int i = 0; i < files.Length; i++)
                {
                    Logger.LogInfo("TelbeVex DLL found: " + files[i]);
                }

                if (files.Length > 1)
                {
                    Logger.LogWarning("Duplicate TelbeVex.dll files detected. Move old backups/source/bin/obj folders outside BepInEx/plugins before testing.");
                }
            }
            catch (Exception ex)
            {
                _duplicateDllStatus = "duplicate scan failed: " + ex.Message;
                Logger.LogWarning(_duplicateDllStatus);
            }
        }

        /// <summary>
        /// Reads this plugin's own config as raw text and counts which legacy setting names appear
        /// anywhere in it, ignoring case. Matching is by substring, so a name inside a comment or a
        /// longer key also counts. Each name is counted at most once, however often it occurs.
        /// </summary>
        private void ReportIgnoredLegacySettings()
        {
            Logger.LogInfo("Exact biome-density table active; ignored legacy density values: " + LegacyBiomeDensitySettingsSummary());

            try
            {
                string configPath = Path.Combine(Paths.ConfigPath, PluginGuid + ".cfg");
                if (!File.Exists(configPath))
                {
                    _legacyConfigStatus = "no existing config to scan";
                    return;
                }

                string text = File.ReadAllText(configPath);
                string[] oldRiskySettings = new string[]
                {
                    "Terrain Support Underlay",
                    "SupportTileJob",
                    "Support Start",
                    "Support Skirt",
                    "One Support Tile",
                    "Vanilla Tree Handoff",
                    "Hide Beyond",
                    "ProceduralWorld",
                    "Procedural Mode Experimental",
                    "Procedural Cache",
                    "Sprites/Default",
                    "Ridge Forest",
                    "Skyline Forest",
                };

                int found = 0;
                for (int i = 0; i < oldRiskySettings.Length; i++)
                {
                    if (text.IndexOf(oldRiskySettings[i], StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        found++;
                        Logger.LogWarning("Legacy setting detected and ignored by Recovery Release: " + oldRiskySettings[i]);
                    }
                }

                _legacyConfigStatus = found == 0 ? "no risky legacy settings detected" : found.ToString() + " risky legacy setting name(s) detected and ignored";
            }
            catch (Exception ex)
            {
                _legacyConfigStatus = "legacy config scan failed: " + ex.Message;
                Logger.LogWarning(_legacyConfigStatus);
            }
        }

        /// <summary>
        /// Location is empty for an assembly loaded from a byte array; in that case, or when no
        /// directory can be taken from it, the plugins root is returned.
        /// </summary>
        private static string GetPluginDirectory()
        {
            string assemblyLocation = Assembly.GetExecutingAssembly().Location;
            if (!string.IsNullOrEmpty(assemblyLocation))
            {
                string directory = Path.GetDirectoryName(assemblyLocation);
                if (!string.IsNullOrEmpty(directory))
                {
                    return directory;
                }
            }

            return Paths.PluginPath;
        }

        /// <summary>
        /// Runs a chain of gates in this order: disabled in config, scene fog off, external fog
        /// control, boss weather, then clear-weather eligibility. Boss weather is preserved unless
        /// that option is explicitly false. Any gate that trips restores the saved fog and records
        /// the reason. Past the gates, the current density becomes the new baseline when haze was
        /// not yet applied, the environment key changed, or the density drifted more than 0.00005
        /// from the last applied value. That way a change made elsewhere becomes the baseline
        /// instead of being scaled from a stale value.
        /// </summary>
        private void UpdateHazeState()
        {
            _weatherName = ResolveCurrentEnvironmentName();
            _weatherClassification = ClassifyWeather(_weatherName);
            _externalFogStatus = GetExternalFogStatus();
            _hazeYieldReason = "none";
            if (_hazeControlMode.Value == HazeControlMode.Disabled)
            {
                RestoreHazeIfNeeded();
                _hazeStatus = "disabled in config";
                return;
            }
            if (!RenderSettings.fog)
            {
                RestoreHazeIfNeeded();
                _hazeStatus = "RenderSettings fog is off";
                return;
            }
            if (ShouldYieldToExternalFog(out _hazeYieldReason))
            {
                RestoreHazeIfNeeded();
                _hazeStatus = "yielding to external fog control: " + _hazeYieldReason;
                return;
            }
            if (_preserveBossWeather == null || _preserveBossWeather.Value)
            {
                if (IsBossWeatherName(_weatherName))
                {
                    RestoreHazeIfNeeded();
                    _hazeStatus = "boss weather preserved: " + _weatherName;
                    return;
                }
            }
            if (!IsClearWeatherHazeEligible(_weatherName, _weatherClassification, out _hazeYieldReason))
            {
                RestoreHazeIfNeeded();
                _hazeStatus = _hazeYieldReason;
                return;
            }

            string environmentKey = _weatherName + "|" + _weatherClassification;
            bool environmentChanged = !string.Equals(environmentKey, _lastHazeEnvironmentKey, StringComparison.Ordinal);
            bool externalDriftDetected = !_hazeApplied || Mathf.Abs(RenderSettings.fogDensity - _appliedFogDensity) > 0.00005f;
            if (!_hazeApplied || environmentChanged || externalDriftDetected)
            {
                _savedFogDensity = RenderSettings.fogDensity;
                _savedFogEnabled = RenderSettings.fog;
                _lastHazeEnvironmentKey = environmentKey;
                _hazeApplied = true;
            }

            // The clear-skies path sets density from the baseline by itself and skips the
            // rate-limited multiplier below.
            if (_enableRealClearSkies != null && _enableRealClearSkies.Value)
            {
                ApplyRealClearSkies();
                return;
            }

            // Weather classified as "light" uses the light-cloud multiplier; any other eligible
            // weather uses the clear-weather multiplier.
            float legacyMultiplier = _weatherClassification == "light"
                ? _lightCloudHazeMultiplier.Value
                : _clearWeatherHazeMultiplier.Value;
            float minimumMultiplier = 1f - Mathf.Clamp01(_maximumHazeReduction.Value);
            // The clamp to [1 - maximum reduction, 1] means haze can only be reduced. Example: a
            // multiplier of 0.3 with a maximum reduction of 0.5 clamps to 0.5.
            float target = Mathf.Clamp(legacyMultiplier, minimumMultiplier, 1f);
            _targetFogDensity = _savedFogDensity * target;
            // With a near-zero baseline there is nothing to scale, so density is left as it is and
            // recorded as applied, which keeps it from registering as drift on the next frame.
            if (_savedFogDensity <= Small)
            {
                _appliedFogDensity = RenderSettings.fogDensity;
                _hazeStatus = "active " + _weatherClassification + " weather, but current fog density is zero; no visible haze change";
                return;
            }

            // The per-frame step scales with the baseline, so moving by the whole baseline takes
            // 1/speed seconds. At speed 1 with a baseline of 0.01, 60 fps allows about 0.000167
            // per frame. Speeds below 0.25 are raised to 0.25.
            float maximumChange = Time.deltaTime * Mathf.Max(0.25f, _hazeBlendSpeed.Value) * Mathf.Max(Small, _savedFogDensity);
            RenderSettings.fogDensity = Mathf.MoveTowards(RenderSettings.fogDensity, _targetFogDensity, maximumChange);
            _appliedFogDensity = RenderSettings.fogDensity;
            _hazeStatus = "active " + _weatherClassification + " weather multiplier " + target.ToString("F2", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Picks a target blend from the weather tier: full strength for Clear, half for
        /// PartlyClear, and zero otherwise or when the mode is disabled. The current blend moves
        /// toward it by unscaled deltaTime divided by the transition seconds. Each multiplier is
        /// interpolated from 1 at blend 0 to its configured value at blend 1, and a crystal-clear
        /// event swaps in its own values. Example: at blend 0.85 with a fog multiplier of 0.5, the
        /// fog factor is 1 + (0.5-1)*0.85 = 0.575 of the baseline. Exceptions are caught and logged
        /// on each failing call.
        /// </summary>
        private void ApplyRealClearSkies()
        {
            try
            {
                string tierReason;
                string biomeName;
                ClearSkyWeatherTier tier = ClassifyClearSkyTier(out tierReason, out biomeName);
                _clearSkyTier = tier;
                _clearSkyPreservationReason = tierReason;
                _clearSkyBiomeName = biomeName;
                float masterStrength = _clearSkiesStrength != null ? Mathf.Clamp01(_clearSkiesStrength.Value) : 0.85f;
                ClearSkiesOperatingMode mode = _clearSkiesOperatingMode != null
                    ? _clearSkiesOperatingMode.Value
                    : ClearSkiesOperatingMode.NaturalWeatherAndOccasionalEvent;
                bool crystalClearActive = UpdateCrystalClearEventState(mode, tier);
                float requestedTarget;
                if (mode == ClearSkiesOperatingMode.Disabled)
                {
                    requestedTarget = 0f;
                }
                else
                {
                    switch (tier)
                    {
                        case ClearSkyWeatherTier.Clear: requestedTarget = masterStrength; break;
                        case ClearSkyWeatherTier.PartlyClear: requestedTarget = masterStrength * 0.5f; break;
                        default: requestedTarget = 0f; break;
                    }
                }

                // The timestamp is taken only when the target actually changes, which is why it is
                // compared before being overwritten.
                if (!Mathf.Approximately(requestedTarget, _clearSkyTargetBlend))
                {
                    _lastClearSkyEnvironmentChangeRealtime = Time.realtimeSinceStartup;
                }
                _clearSkyTargetBlend = requestedTarget;
                float transitionSeconds = Mathf.Max(0.1f, _clearSkiesTransitionSeconds != null ? _clearSkiesTransitionSeconds.Value : 10f);
                float blendRate = Time.unscaledDeltaTime / transitionSeconds;
                _clearSkyCurrentBlend = Mathf.MoveTowards(_clearSkyCurrentBlend, _clearSkyTargetBlend, blendRate);

                float fogMultiplier = crystalClearActive
                    ? (_crystalClearFogMultiplier != null ? _crystalClearFogMultiplier.Value : 0.08f)
                    : (_clearWeatherFogMultiplier != null ? _clearWeatherFogMultiplier.Value : DefaultPlainsContinuousCoverage);
                float hazeMultiplier = crystalClearActive
                    ? (_crystalClearHorizonHazeMultiplier != null ? _crystalClearHorizonHazeMultiplier.Value : 0.08f)
                    : (_clearWeatherHorizonHazeMultiplier != null ? _clearWeatherHorizonHazeMultiplier.Value : 0.25f);
                float tintMultiplier = crystalClearActive
                    ? (_crystalClearDistanceTintMultiplier != null ? _crystalClearDistanceTintMultiplier.Value : GoldenMountainSupportMinimumRatio)
                    : (_clearWeatherDistanceTintMultiplier != null ? _clearWeatherDistanceTintMultiplier.Value : 0.7f);
                float fogTarget = Mathf.Lerp(1f, fogMultiplier, _clearSkyCurrentBlend);
                _clearSkyAppliedFogMultiplier = fogTarget;
                _targetFogDensity = _savedFogDensity * fogTarget;
                // Density is set outright on each call; smoothing comes only from the blend, which
                // uses unscaled time so time scaling does not slow it.
                RenderSettings.fogDensity = _targetFogDensity;
                _appliedFogDensity = RenderSettings.fogDensity;
                _clearSkyAppliedHazeMultiplier = Mathf.Lerp(1f, hazeMultiplier, _clearSkyCurrentBlend);
                _clearSkyAppliedTintMultiplier = Mathf.Lerp(1f, tintMultiplier, _clearSkyCurrentBlend);
                ApplyClearSkyCloudControl(_clearSkyCurrentBlend, crystalClearActive);
                _hazeStatus = "Real Clear Skies: " + mode.ToString() + " | " + tier.ToString() +
                    (crystalClearActive ? " | CRYSTAL CLEAR EVENT ACTIVE" : "") +
                    " blend " + _clearSkyCurrentBlend.ToString("F2", CultureInfo.InvariantCulture) + "/" + _clearSkyTargetBlend.ToString("F2", CultureInfo.InvariantCulture) +
                    " (" + tierReason + ")";
                _lastClearSkyException = "none";
            }
            catch (Exception ex)
            {
                _lastClearSkyException = ex.GetType().Name + ": " + ex.Message;
                Logger.LogWarning("[New Horizons Treelines] Real Clear Skies update failed: " + _lastClearSkyException);
            }
        }

        /// <summary>
        /// An event is possible only in the natural-weather-and-event mode, with the allowance not
        /// explicitly off and the tier at Clear. Losing any of these cancels a running event at
        /// once. An active event ends when its real-time deadline passes. Otherwise at most one
        /// roll is made per day number, comparing a hash of the seed and day against the chance.
        /// The day is marked as rolled whether or not the roll hits, so a failed day gets no second
        /// try, and a day whose event ended or was cancelled starts no other.
        /// </summary>
        private bool UpdateCrystalClearEventState(ClearSkiesOperatingMode mode, ClearSkyWeatherTier tier)
        {
            bool eligible = mode == ClearSkiesOperatingMode.NaturalWeatherAndOccasionalEvent && (_allowOccasionalCrystalClearWeather == null || _allowOccasionalCrystalClearWeather.Value) && tier == ClearSkyWeatherTier.Clear;
            if (!eligible)
            {
                _crystalClearEventActive = false;
                _crystalClearEventRemainingSecondsForDiagnostics = 0f;
                return false;
            }

            if (_crystalClearEventActive)
            {
                float remaining = _crystalClearEventEndRealtime - Time.realtimeSinceStartup;
                if (remaining <= 0f)
                {
                    _crystalClearEventActive = false;
                    _crystalClearEventRemainingSecondsForDiagnostics = 0f;
                }
                else
                {
                    _crystalClearEventRemainingSecondsForDiagnostics = remaining;
                }
                return _crystalClearEventActive;
            }

            int day = CurrentValheimDayNumber();
            if (day != _crystalClearScheduledForDay)
            {
                _crystalClearScheduledForDay = day;
                // With no provider the seed is 0, so the rolls then depend on the day number
                // alone.
                int seed = _provider != null ? _provider.StableSeed : 0;
                float dayRoll = Hash01(HashCombine(seed, day, 90210));
                float chance = _crystalClearChancePerClearDay != null ? Mathf.Clamp01(_crystalClearChancePerClearDay.Value) : DefaultPlainsContinuousCoverage;
                if (dayRoll < chance)
                {
                    float min = _crystalClearMinimumDurationMinutes != null ? _crystalClearMinimumDurationMinutes.Value : 4f;
                    float max = _crystalClearMaximumDurationMinutes != null ? _crystalClearMaximumDurationMinutes.Value : 12f;
                    // Max(min, max) keeps an inverted range from interpolating downward. With a
                    // minimum of 4, a maximum of 12 and a hash of 0.25, the event lasts 4 + 8*0.25
                    // = 6 minutes.
                    float minutes = Mathf.Lerp(min, Mathf.Max(min, max), Hash01(HashCombine(seed, day, 55443)));
                    _crystalClearEventActive = true;
                    // The deadline is measured in real time since startup, so the event length is
                    // wall-clock time and keeps running while the game is paused.
                    _crystalClearEventEndRealtime = Time.realtimeSinceStartup + minutes * 60f;
                    _crystalClearEventRemainingSecondsForDiagnostics = minutes * 60f;
                    Logger.LogInfo("[New Horizons Treelines] Crystal Clear event started (day " + day + ", " + minutes.ToString("F1", CultureInfo.InvariantCulture) + " min)");
                }
            }

            return _crystalClearEventActive;
        }

        /// <summary>
        /// The day index is network time divided by day length, used when both game instances exist
        /// and the day length is positive. For example, 5000 s with an 1800 s day gives day 2.
        /// Otherwise, or if that throws, real time since startup is cut into 1800 s blocks, so the
        /// day number can jump once game time becomes available.
        /// </summary>
        private int CurrentValheimDayNumber()
        {
            try
            {
                if (ZNet.instance != null && EnvMan.instance != null && EnvMan.instance.m_dayLengthSec > 0L)
                {
                    return Mathf.FloorToInt((float)(ZNet.instance.GetTimeSeconds() / EnvMan.instance.m_dayLengthSec));
                }
            }
            catch (Exception) { }
            return Mathf.FloorToInt(Time.realtimeSinceStartup / 1800f);
        }
    }
}
