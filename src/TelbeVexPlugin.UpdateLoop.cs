/*
 * Runs the plugin's per-frame loop and the helpers it calls for reloads, world readiness, provider
 * setup and forest atlas loading. Each frame Update exits early, hiding tiles and restoring engine
 * state, while the plugin is disabled, the gameplay world is not ready or no world data provider
 * is available. Otherwise it refreshes lighting and colour state and turns setting changes into
 * debounced forest-only or terrain-only rebuilds. It then tracks camera motion, starts ring
 * rebuilds around the reference position, drains the build queues and refreshes visibility on a
 * timer. RequestFullReload tears down tiles, materials and the provider, so that
 * EnsureProviderReady and CreateProvider rebuild them and reload the atlases on a later frame.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Rendering;

namespace TelbeVex
{
    public sealed partial class TelbeVexPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Per-frame driver. The order matters: readiness gates come first, state refreshes next,
        /// then the rebuild triggers, and queue processing and visibility come last, so that any
        /// rebuild started this frame is already queued when ProcessBuildQueues runs.
        /// </summary>
        private void Update()
        {
            // The debug overlay toggle is written to the config file straight away, so the choice
            // survives a restart.
            if (Input.GetKeyDown(_debugKey.Value))
            {
                _showDebug.Value = !_showDebug.Value;
                Config.Save();
            }

            string reloadReason;
            // Reload keys are checked before the enabled flag, so a reload can be requested even
            // while rendering is switched off.
            if (TryConsumeReloadShortcut(out reloadReason))
            {
                TriggerManualReload(reloadReason);
            }

            // With the plugin disabled, tiles are hidden and haze, true-colour diagnostics and
            // camera far clip are restored every frame until it is enabled again.
            if (!_enabled.Value)
            {
                HideAllTiles();
                RestoreHazeIfNeeded();
                RestoreTrueColourTargetDiagnostics();
                RestoreCameraFarClipIfNeeded();
                return;
            }

            string worldReason;
            // Same teardown as the disabled branch, but the reason is kept in _status so the debug
            // display can show what is still being waited for.
            if (!IsGameplayWorldReady(out worldReason))
            {
                _status = "Waiting for real gameplay world: " + worldReason;
                HideAllTiles();
                RestoreHazeIfNeeded();
                RestoreTrueColourTargetDiagnostics();
                RestoreCameraFarClipIfNeeded();
                return;
            }

            RefreshNativeTreelineCalibration();

            // A failed provider attempt hides everything. EnsureProviderReady itself limits how
            // often it retries.
            if (!EnsureProviderReady())
            {
                HideAllTiles();
                RestoreHazeIfNeeded();
                RestoreTrueColourTargetDiagnostics();
                RestoreCameraFarClipIfNeeded();
                return;
            }

            RefreshNativeEnvelope();
            RefreshNativeTreeViewDistance();

            UpdateHazeState();
            UpdateTrueColourBlend();
            UpdateSharedTerrainMaterialLighting();
            UpdateTerrainColourRingDiagnostics();
            UpdateTrueColourTargetDiagnostics();
            RetryAtlasMaterialsIfNeeded();
            UpdateNaturalTreeLighting();
            ApplySwampDiagnosticColourIfNeeded();
            // A weather change while horizon clarity is on only marks tree renderer properties
            // dirty here. The comparison key joins classification and name with "|".
            if (_enableHorizonClarity.Value && _lastClarityWeather != (_weatherClassification + "|" + _weatherName))
            {
                _treeRendererPropertiesDirty = true;
            }
            // This branch leaves haze and true-colour diagnostics as they are and only hides
            // geometry and restores the far clip, unlike the earlier early exits.
            if (!CanRenderCustomGeometry())
            {
                HideAllTiles();
                RestoreCameraFarClipIfNeeded();
                return;
            }

            _provider.UpdateBackgroundWork(0f);
            string providerKey = _provider.WorldIdentity;
            // An empty _lastWorldKey means no identity has been recorded yet, so the first
            // provider never triggers a reload here. A different identity later starts a full
            // reload and ends the frame.
            if (!string.IsNullOrEmpty(_lastWorldKey) && !string.Equals(providerKey, _lastWorldKey, StringComparison.Ordinal))
            {
                RequestFullReload("world/provider identity changed");
                return;
            }

            ApplyQuickPresetIfChanged();
            ApplyTreeCardDensityPresetIfChanged();

            float targetExtension = ExtensionDistance();
            float targetNativeHandoff = NativeTreelineHandoff();
            float densitySignature = CurrentBiomeDensitySignature();
            // On the first frame after startup or reload, the current range and density values are
            // only recorded as the baseline and no rebuild is scheduled.
            if (!_lastAppliedExtensionDistance.HasValue || !_lastAppliedNativeTreelineHandoff.HasValue || !_lastAppliedDensitySignature.HasValue)
            {
                _lastAppliedExtensionDistance = targetExtension;
                _lastAppliedNativeTreelineHandoff = targetNativeHandoff;
                _lastAppliedDensitySignature = densitySignature;
            }
            else if (Mathf.Abs(targetExtension - _lastAppliedExtensionDistance.Value) > 0.5f || Mathf.Abs(targetNativeHandoff - _lastAppliedNativeTreelineHandoff.Value) > 0.5f || Mathf.Abs(densitySignature - _lastAppliedDensitySignature.Value) > 0.005f)
            {
                if (Mathf.Abs(densitySignature - _lastAppliedDensitySignature.Value) > 0.005f)
                {
                    _pendingDensityInvalidation = true;
                }
                _lastAppliedExtensionDistance = targetExtension;
                _lastAppliedNativeTreelineHandoff = targetNativeHandoff;
                _lastAppliedDensitySignature = densitySignature;

                // v4.5.326: treat range/density sliders as a forest-only transaction.
                // Debounce, invalidate only forest tiers, then build once.
                _pendingTreelineRebuildDebounce = 0.6f;
            }
            // Unscaled time lets the debounce run down even when the game's time scale is changed.
            // The rebuild label uses the values of the frame on which the timer expires.
            if (_pendingTreelineRebuildDebounce > 0f)
            {
                _pendingTreelineRebuildDebounce -= Time.unscaledDeltaTime;
                if (_pendingTreelineRebuildDebounce <= 0f)
                {
                    // Only a density change invalidates the forest tiles first. A range-only
                    // change goes straight to the forest-only rebuild.
                    if (_pendingDensityInvalidation)
                    {
                        _pendingDensityInvalidation = false;
                        InvalidateAllForestTiles("biome density settings changed", false);
                    }
                    BeginForestOnlyRebuild("Tree range changed: H=" + Mathf.RoundToInt(targetNativeHandoff) + "m E=" + Mathf.RoundToInt(targetExtension) + "m");
                }
            }

            string trueTierKey = ComputeTrueColourTierKey();
            // A null key marks the first frame, which records the tier without scheduling a
            // terrain rebuild.
            if (_lastTrueColourTierKey == null)
            {
                _lastTrueColourTierKey = trueTierKey;
            }
            else if (trueTierKey != _lastTrueColourTierKey)
            {
                _lastTrueColourTierKey = trueTierKey;
                // With full-resolution provider colour the rebuild starts on this frame.
                // Otherwise it waits 2 s so that quick tier flips collapse into one rebuild.
                _pendingTerrainColourRebuildDebounce = UsesFullResolutionProviderTerrainColour() ? Mathf.Epsilon : 2f;
            }

            // With the Mathf.Epsilon delay, subtracting any positive frame time brings the timer
            // to zero or below at once. The 2 s delay lets several tier changes end in one
            // terrain-only rebuild.
            if (_pendingTerrainColourRebuildDebounce > 0f)
            {
                _pendingTerrainColourRebuildDebounce -= Time.unscaledDeltaTime;
                if (_pendingTerrainColourRebuildDebounce <= 0f)
                {
                    BeginTerrainOnlyRebuild("True Colour tier changed: " + trueTierKey);
                }
            }

            Camera cam = GetWorldCamera();
            ApplyCameraFarClip(cam);

            Vector3 referencePosition = GetReferencePosition(cam);
            _streamingViewOrigin = referencePosition;
            // The camera forward is flattened to the horizontal plane. If there is no camera, or
            // it looks straight up or down, world forward is used instead.
            Vector3 cameraForward = cam != null ? cam.transform.forward : Vector3.forward;
            cameraForward.y = 0f;
            _streamingCameraForwardFlat = cameraForward.sqrMagnitude > Small ? cameraForward.normalized : Vector3.forward;
            // The 1 ms floor prevents division by zero on a zero-length frame. Angular speed is
            // the change in flattened heading in degrees per second.
            float cameraDeltaTime = Mathf.Max(0.001f, Time.unscaledDeltaTime);
            _forestCameraAngularSpeed = Vector3.Angle(_lastPressureCameraForward, _streamingCameraForwardFlat) / cameraDeltaTime;
            _lastPressureCameraForward = _streamingCameraForwardFlat;
            // Only the first sample after a reset, or after startup, takes the else branch, which
            // seeds velocity at zero.
            if (_hasStreamingVelocitySample)
            {
                Vector3 teleportDelta = referencePosition - _lastStreamingOriginForVelocity;
                teleportDelta.y = 0f;
                // A horizontal jump of more than 50 m in one frame counts as a teleport and adds
                // no velocity. Smaller moves are capped at 80 m/s, so 2 m in 0.02 s (100 m/s) is
                // stored as 80 m/s before smoothing.
                _forestTeleportPressureThisFrame = teleportDelta.sqrMagnitude > 50f * 50f;
                Vector3 rawVelocity = teleportDelta.sqrMagnitude <= 50f * 50f ? teleportDelta / cameraDeltaTime : Vector3.zero;
                if (rawVelocity.magnitude > 80f) rawVelocity = rawVelocity.normalized * 80f;
                // The smoothed velocity moves part of the way toward the raw sample each frame,
                // using DefaultPlainsContinuousCoverage as the blend factor.
                _streamingVelocityFlat = Vector3.Lerp(_streamingVelocityFlat, rawVelocity, DefaultPlainsContinuousCoverage);
            }
            else
            {
                _streamingVelocityFlat = Vector3.zero;
                _hasStreamingVelocitySample = true;
                _forestTeleportPressureThisFrame = false;
            }
            _lastStreamingOriginForVelocity = referencePosition;
            UpdateAdaptivePerformanceGovernor();
            UpdateForestGenerationPressureMode();

            // A ring is required when there is no build anchor yet, as after a full reload, or
            // when a rebuild has been requested.
            bool needsRing = !_hasBuildAnchor || _rebuildRequested;
            float distance = FlatDistance(referencePosition, _buildAnchor);
            if (needsRing || distance >= ContinuityRebuildDistance())
            {
                // Moving at least the fast-movement distance (256 m when the option is unset) or a
                // forced ring bypasses the minimum sync interval. Smaller moves past the
                // continuity distance wait for that interval.
                float rapidThreshold = _fastMovementRebuildDistance != null ? _fastMovementRebuildDistance.Value : 256f;
                bool rapidRebuild = needsRing || distance >= rapidThreshold;
                float movementSyncAge = Time.unscaledTime - _lastMovementSyncRealtime;
                if (rapidRebuild || movementSyncAge >= EffectiveMinimumMovementSyncIntervalSeconds())
                {
                    if (rapidRebuild)
                    {
                        // v4.6.26: when the player outruns the adaptive movement
                        // cadence, refresh tree materials immediately.
                        _forceImmediateTreeMaterialRefresh = true;
                    }

                    // A requested rebuild keeps its stored reason. A movement rebuild reports the
                    // rounded flat distance from the previous anchor.
                    BeginRingRebuild(referencePosition, _rebuildRequested ? _lastRebuildReason : "player moved " + Mathf.RoundToInt(distance) + "m");
                    _rebuildRequested = false;
                    _lastMovementSyncRealtime = Time.unscaledTime;
                }
            }

            ProcessBuildQueues();

            if (Time.unscaledTime >= _nextVisibilityUpdate)
            {
                // The visibility interval is at least 0.05 s and falls back to 0.1 s when the
                // option is unset. Calibration mode hides forest chunks again after each
                // visibility pass.
                _nextVisibilityUpdate = Time.unscaledTime + (_visibilityUpdateIntervalSeconds != null ? Mathf.Max(0.05f, _visibilityUpdateIntervalSeconds.Value) : 0.1f);
                UpdateVisibility(cam, referencePosition);
                if (_calibrationModeActive)
                {
                    HideAllForestChunksForCalibration();
                }
            }
        }

        /// <summary>
        /// Returns true for at most one shortcut per frame, checked in order: configured key,
        /// alternate key, Home fallback, Ctrl+R fallback. Unset config entries fall back to F6 and
        /// Home, and KeyCode.None disables a slot.
        /// </summary>
        private bool TryConsumeReloadShortcut(out string reason)
        {
            reason = null;
            try
            {
                KeyCode configuredReload = _reloadKey != null ? _reloadKey.Value : KeyCode.F6;
                KeyCode configuredAlternate = _alternateReloadKey != null ? _alternateReloadKey.Value : KeyCode.Home;

                if (configuredReload != KeyCode.None && Input.GetKeyDown(configuredReload))
                {
                    reason = configuredReload + " reload key";
                    return true;
                }
                // The alternate is skipped when it equals the primary key, which has already been
                // checked.
                if (configuredAlternate != KeyCode.None && configuredAlternate != configuredReload && Input.GetKeyDown(configuredAlternate))
                {
                    reason = configuredAlternate + " alternate reload key";
                    return true;
                }

                // The fallbacks are on when their option is unset. The Home fallback is skipped if
                // either configured key is already Home.
                if (_enableHardcodedReloadFallbacks == null || _enableHardcodedReloadFallbacks.Value)
                {
                    if (configuredReload != KeyCode.Home && configuredAlternate != KeyCode.Home && Input.GetKeyDown(KeyCode.Home))
                    {
                        reason = "Home hardcoded reload fallback";
                        return true;
                    }
                    // R must be pressed this frame while either Control key is held. Holding R and
                    // then pressing Control does not count.
                    if (Input.GetKeyDown(KeyCode.R))
                    {
                        if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl))
                        {
                            reason = "Ctrl+R hardcoded reload fallback";
                            return true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception during the input check is logged and treated as no key pressed, so
                // Update carries on.
                Logger.LogWarning("Reload key check failed safely: " + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Config is re-read from disk before the full reload, so the rebuilt provider and atlases
        /// use the values in the file.
        /// </summary>
        private void TriggerManualReload(string reason)
        {
            string safeReason = string.IsNullOrEmpty(reason) ? "manual reload" : reason;
            Logger.LogWarning("New Horizons reload triggered by " + safeReason + ". Re-reading config/atlases/provider and rebuilding all visual tiles.");
            TryReloadConfigFromDisk();
            RequestFullReload(safeReason);
        }

        private void TryReloadConfigFromDisk()
        {
            try
            {
                // Reload is looked up by reflection as a public instance method on the config
                // object's runtime type. If none is found, nothing happens and no message is
                // logged.
                MethodInfo reloadMethod = Config != null ? Config.GetType().GetMethod("Reload", BindingFlags.Public | BindingFlags.Instance) : null;
                if (reloadMethod != null)
                {
                    reloadMethod.Invoke(Config, null);
                    Logger.LogInfo("Config file reloaded from disk before rebuilding visual tiles.");
                }
            }
            catch (Exception ex)
            {
                // Failures here include an ambiguous Reload overload or an exception thrown inside
                // Reload. The reload still goes on using the values already in memory.
                Logger.LogWarning("Config reload from disk failed; rebuilding with current in-memory values. " + ex.Message);
            }
        }

        /// <summary>
        /// Reports the first failed precondition in reason. When the wait option is unset or off,
        /// it always returns true with reason "ready".
        /// </summary>
        private bool IsGameplayWorldReady(out string reason)
        {
            reason = "ready";
            if (_waitForGameplayWorld == null || !_waitForGameplayWorld.Value)
            {
                return true;
            }

            if (WorldGenerator.instance == null)
            {
                reason = "WorldGenerator.instance is not ready; refusing to bind to menu/startup terrain.";
                return false;
            }

            // v4.5.76: do not generate any terrain until the game has a real
            // local player.
            if (Player.m_localPlayer == null)
            {
                reason = "local player is not ready; refusing to build horizon meshes in menu/character select.";
                return false;
            }

            // v4.5.105: do not allow terrain/tree cards to bind until the
            // ZoneSystem is available for water-level checks.
            if (_requireWaterSystemForProceduralWorld != null && _requireWaterSystemForProceduralWorld.Value)
            {
                if (ZoneSystem.instance == null)
                {
                    reason = "ZoneSystem water level is not ready; refusing to validate tree cards against unresolved water.";
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Resets all streaming state so that the next frames recreate the provider and materials
        /// and build a fresh ring.
        /// </summary>
        private void RequestFullReload(string reason)
        {
            _status = "Reload requested: " + reason;
            _lastRebuildReason = reason;
            // Setting _rebuildRequested and clearing _hasBuildAnchor together makes the next ring
            // rebuild in Update unconditional and labelled with this reason.
            _rebuildRequested = true;
            _hasBuildAnchor = false;
            // A retry time of zero lets EnsureProviderReady try again on the next frame instead of
            // waiting out the 3 s throttle. Clearing the world key stops the identity check in
            // Update from comparing against the old world.
            _nextProviderRetry = 0f;
            _lastWorldKey = "";
            _forestAtlasReadyRealtime = -1f;
            _startupForestBuildFrameCounter = 0;
            _startupTerrainBuildFrameCounter = 0;
            // Tiles, then materials, then the provider are released, in that order.
            ClearAllTiles(false);
            DestroyMaterials();
            DisposeProvider();
            Logger.LogInfo("Reload requested. Re-reading provider data and rebuilding the horizon/forest rings. Reason: " + reason);
        }

        /// <summary>
        /// Returns true at once while the current provider reports ready. Otherwise it tries at
        /// most once every 3 s of unscaled time to build a new one.
        /// </summary>
        private bool EnsureProviderReady()
        {
            if (_provider != null && _provider.IsReady)
            {
                return true;
            }

            if (Time.unscaledTime < _nextProviderRetry)
            {
                return false;
            }
            _nextProviderRetry = Time.unscaledTime + 3f;

            // The previous provider is disposed before each new attempt, even when that attempt
            // fails.
            DisposeProvider();
            string failure;
            IWorldDataProvider created = CreateProvider(out failure);
            if (created == null)
            {
                _providerFailure = failure;
                _status = failure;
                Logger.LogWarning(failure);
                return false;
            }

            _provider = created;
            // The identity recorded here is the baseline that Update compares against to detect a
            // world change.
            _lastWorldKey = _provider.WorldIdentity;
            // Shared materials depend on the provider's terrain texture, so they are rebuilt each
            // time a provider is created.
            CreateSharedMaterials();
            _status = "World provider ready: " + _provider.ProviderName + ".";
            Logger.LogInfo(_status + " " + _providerSelectionReason);
            Logger.LogInfo("Map exploration touched: no. Renderer is visual-only local mesh data.");
            return true;
        }

        /// <summary>
        /// Picks a provider by _worldDataMode. Auto tries the custom-map provider first and then
        /// the procedural one. Each forced mode tries only its own provider. A provider that fails
        /// to initialise is disposed.
        /// </summary>
        private IWorldDataProvider CreateProvider(out string failure)
        {
            failure = "";
            string betterReason = "not attempted";
            string proceduralReason = "not attempted";

            if (_worldDataMode.Value != WorldDataMode.ProceduralWorld)
            {
                BetterContinentsCustomMapProvider custom = new BetterContinentsCustomMapProvider(this);
                if (custom.TryInitialize(out betterReason))
                {
                    _providerSelectionReason = _worldDataMode.Value == WorldDataMode.Auto
                        ? "Auto selected BetterContinentsCustomMap because the exact custom-map sampler is ready."
                        : "Forced BetterContinentsCustomMap by config.";
                    return custom;
                }

                custom.Dispose();
                // A forced custom-map provider that fails returns at once and never falls back to
                // procedural.
                if (_worldDataMode.Value == WorldDataMode.BetterContinentsCustomMap)
                {
                    failure = "Forced BetterContinentsCustomMap provider failed safely: " + betterReason;
                    return null;
                }
            }

            if (_worldDataMode.Value != WorldDataMode.BetterContinentsCustomMap)
            {
                ProceduralWorldProvider procedural = new ProceduralWorldProvider(this);
                if (procedural.TryInitialize(out proceduralReason))
                {
                    _providerSelectionReason = _worldDataMode.Value == WorldDataMode.Auto
                        ? "Auto selected ProceduralWorld because BetterContinents was not ready/present. BetterContinents failure: " + betterReason
                        : "Forced ProceduralWorld by config.";
                    return procedural;
                }

                procedural.Dispose();
            }

            // Reached only when every attempted provider failed. A provider that was skipped keeps
            // the reason "not attempted".
            failure = "No world provider available. BetterContinents: " + betterReason + " | ProceduralWorld: " + proceduralReason;
            return null;
        }

        /// <summary>
        /// Existing materials are destroyed first, so repeated calls do not pile up material
        /// instances. The terrain material is created only if the provider supplies a shared
        /// texture.
        /// </summary>
        private void CreateSharedMaterials()
        {
            DestroyMaterials();
            Texture2D terrainTexture = _provider != null ? _provider.SharedTerrainTexture : null;
            if (terrainTexture != null)
            {
                _sharedTerrainMaterial = CreateTextureMaterial(terrainTexture, "Quarano Horizon Shared Terrain Material");
            }
            // If the configured tint cannot be parsed, ParseColor is given a dark green fallback.
            _forestMaterial = CreateColorMaterial(ParseColor(_forestTerrainTintColour.Value, new Color(0.08f, 0.26f, 0.12f, 1f)), "Quarano Horizon Low-Poly Forest Material");
            LoadForestAtlases();
        }

        /// <summary>
        /// Loads the four card atlases, then caches per-cell visible bounds and mip counts from
        /// whichever textures loaded. Only the tree and canopy atlases may fall back to legacy file
        /// names.
        /// </summary>
        private void LoadForestAtlases()
        {
            string pluginDir = GetPluginDirectory();
            _treeCardMaterial = LoadAtlasMaterialWithLegacyFallback(pluginDir, _treeAtlasFile.Value, "treeatlas.png", "Quarano Horizon Fixed Tree Cards", "Tree", out _treeAtlasTexture, out _treeAtlasStatus, out _treeAtlasShader);
            _canopyCardMaterial = LoadAtlasMaterialWithLegacyFallback(pluginDir, _canopyAtlasFile.Value, "canopyatlas.png", "Quarano Horizon Canopy/Treeline Cards", "Canopy", out _canopyAtlasTexture, out _canopyAtlasStatus, out _canopyAtlasShader);
            _mountainBiomeCardMaterial = LoadAtlasMaterialNoFallback(pluginDir, _mountainBiomeAtlasFile.Value, "Quarano Horizon Mountain Biome Cards", "Mountain biome", out _mountainBiomeAtlasTexture, out _mountainBiomeAtlasStatus, out _mountainBiomeAtlasShader);
            _swampBiomeCardMaterial = LoadAtlasMaterialNoFallback(pluginDir, _swampBiomeAtlasFile.Value, "Quarano Horizon Swamp Biome Cards", "Swamp biome", out _swampBiomeAtlasTexture, out _swampBiomeAtlasStatus, out _swampBiomeAtlasShader);
            // Texture and material readiness differ: a texture can load while its material is
            // still null, waiting for a compatible shader.
            bool texturesReady =
                _treeAtlasTexture != null &&
                _canopyAtlasTexture != null &&
                _mountainBiomeAtlasTexture != null &&
                _swampBiomeAtlasTexture != null;
            // The wait message is logged when all four textures loaded but any material is
            // missing. A missing swamp texture gets its own warning only when that first condition
            // does not hold.
            if (texturesReady && (_treeCardMaterial == null || _canopyCardMaterial == null || _mountainBiomeCardMaterial == null || _swampBiomeCardMaterial == null))
            {
                ReportForestAtlasTextureWaitOnce();
            }
            else if (_swampBiomeAtlasTexture == null)
            {
                Logger.LogWarning("Swamp biome atlas texture failed to load: " + _swampBiomeAtlasStatus + ".");
            }
            // Canopy and swamp pass null width arrays, so only tree and mountain get per-cell
            // width fractions. Missing textures leave every cell at full bounds.
            AnalyzeAtlasVisibleBounds(_treeAtlasTexture, _treeAtlasVisibleBounds, _treeAtlasVisibleRootBottomTrim, _treeAtlasVisibleWidthFraction, "tree");
            AnalyzeAtlasVisibleBounds(_canopyAtlasTexture, _canopyAtlasVisibleBounds, _canopyAtlasVisibleRootBottomTrim, null, "canopy");
            AnalyzeAtlasVisibleBounds(_mountainBiomeAtlasTexture, _mountainAtlasVisibleBounds, _mountainAtlasVisibleRootBottomTrim, _mountainAtlasVisibleWidthFraction, "mountain biome");
            DetectBlackForestTallPineAtlasCell(_treeAtlasTexture);
            AnalyzeAtlasVisibleBounds(_swampBiomeAtlasTexture, _swampAtlasVisibleBounds, _swampAtlasVisibleRootBottomTrim, null, "swamp biome");
            // A missing atlas records 0 mipmaps in the summary log.
            _treeAtlasMipCount = _treeAtlasTexture != null ? _treeAtlasTexture.mipmapCount : 0;
            _canopyAtlasMipCount = _canopyAtlasTexture != null ? _canopyAtlasTexture.mipmapCount : 0;
            _mountainAtlasMipCount = _mountainBiomeAtlasTexture != null ? _mountainBiomeAtlasTexture.mipmapCount : 0;
            _swampAtlasMipCount = _swampBiomeAtlasTexture != null ? _swampBiomeAtlasTexture.mipmapCount : 0;
            Logger.LogInfo("FOREST ATLAS MIPMAPS READY | tree=" + _treeAtlasMipCount + " canopy=" + _canopyAtlasMipCount + " mountain=" + _mountainAtlasMipCount + " swamp=" + _swampAtlasMipCount + ".");
            ValidateAndReportTreeCardCutoutMaterial();
            ReportForestAtlasMaterialsReadyIfComplete();
        }

        /// <summary>
        /// The flag is never cleared here, so this message is logged only the first time it is
        /// reached while the flag is unset.
        /// </summary>
        private void ReportForestAtlasTextureWaitOnce()
        {
            if (_forestAtlasTextureWaitLogged)
            {
                return;
            }
            _forestAtlasTextureWaitLogged = true;
            Logger.LogInfo("FOREST ATLAS TEXTURES LOADED - waiting for compatible live Valheim vegetation material. Forest generation remains safely paused behind the atlas barrier.");
        }

        /// <summary>
        /// Logs "ready" once, and only when all four card materials exist and the tree card cutout
        /// was validated. Until then each call returns without logging.
        /// </summary>
        private void ReportForestAtlasMaterialsReadyIfComplete()
        {
            if (_forestAtlasMaterialsReadyLogged)
            {
                return;
            }

            if (_treeCardMaterial == null ||
                !_treeCardCutoutMaterialValid ||
                _canopyCardMaterial == null ||
                _mountainBiomeCardMaterial == null ||
                _swampBiomeCardMaterial == null)
            {
                return;
            }

            _forestAtlasMaterialsReadyLogged = true;
            Logger.LogInfo("FOREST ATLAS MATERIALS READY");
        }

        /// <summary>
        /// Finds the alpha-visible rectangle of each cell in a 2x2 atlas. Cells 0 and 1 cover the
        /// upper half of the texture and cells 2 and 3 the lower half, with even indices on the
        /// left. Results go into the caller's arrays.
        /// </summary>
        private void AnalyzeAtlasVisibleBounds(Texture2D texture, AtlasVisibleBounds[] destination, float[] rootTrimDestination, float[] widthDestination, string layerName)
        {
            // Arrays with fewer than four entries are left unchanged. The optional trim and width
            // arrays are written only up to their own length.
            if (destination == null || destination.Length < 4)
            {
                return;
            }
            // Every cell is first reset to full bounds, zero trim and full width. Any later early
            // return, empty cell or exception therefore leaves these defaults in place.
            for (int cell = 0; cell < 4; cell++)
            {
                destination[cell] = AtlasVisibleBounds.Full;
                if (rootTrimDestination != null && rootTrimDestination.Length > cell)
                {
                    rootTrimDestination[cell] = 0f;
                }
                if (widthDestination != null && widthDestination.Length > cell)
                {
                    widthDestination[cell] = 1f;
                }
            }

            if (texture == null || texture.width < 2 || texture.height < 2)
            {
                return;
            }

            try
            {
                Color32[] pixels = texture.GetPixels32();
                int halfWidth = texture.width / 2;
                int halfHeight = texture.height / 2;
                for (int cell = 0; cell < 4; cell++)
                {
                    int cellX = cell & 1;
                    int cellY = cell >> 1;
                    int xStart = cellX * halfWidth;
                    // The right column ends at the full width rather than 2*halfWidth, so on an odd
                    // width the extra column goes to the right cells. For example, width 101 gives
                    // a left cell of 0..49 and a right cell of 50..100.
                    int xEnd = cellX == 0 ? halfWidth : texture.width;
                    // Texture rows count up from the bottom, so cellY 0 takes the upper rows. For
                    // height 101 that is rows 50..100, and cellY 1 gets rows 0..49.
                    int yStart = cellY == 0 ? halfHeight : 0;
                    int yEnd = cellY == 0 ? texture.height : halfHeight;
                    int minX = xEnd;
                    int maxX = -1;
                    int minY = yEnd;
                    int maxY = -1;
                    for (int y = yStart; y < yEnd; y++)
                    {
                        int row = y * texture.width;
                        for (int x = xStart; x < xEnd; x++)
                        {
                            // Keep this deliberately tolerant: painted cards can be
                            // near-transparent in their soft edge fade, but any pixel that can
                            // render must remain inside the bounds, otherwise the quad looks as if
                            // it has been arbitrarily shrunk.
                            if (pixels[row + x].a < 52)
                            {
                                continue;
                            }
                            if (x < minX)
                            {
                                minX = x;
                            }
                            if (x > maxX)
                            {
                                maxX = x;
                            }
                            if (y < minY)
                            {
                                minY = y;
                            }
                            if (y > maxY)
                            {
                                maxY = y;
                            }
                        }
                    }
                    // A cell with no pixel at alpha 52 or above keeps its full-cell default.
                    if (maxX < minX || maxY < minY)
                    {
                        continue;
                    }
                    // The rectangle is grown by one pixel on each side but stays inside the cell.
                    // For a 64-pixel-wide cell with visible x 10..53, this gives 9..54, so minU =
                    // 9/64 = 0.140625, maxU = 55/64 = 0.859375 and width 0.71875.
                    minX = Mathf.Max(xStart, minX - 1);
                    maxX = Mathf.Min(xEnd - 1, maxX + 1);
                    minY = Mathf.Max(yStart, minY - 1);
                    maxY = Mathf.Min(yEnd - 1, maxY + 1);
                    float minU = (float)(minX - xStart) / Mathf.Max(1, xEnd - xStart);
                    float maxU = (maxX - xStart + 1f) / Mathf.Max(1, xEnd - xStart);
                    float minV = (float)(minY - yStart) / Mathf.Max(1, yEnd - yStart);
                    float maxV = (maxY - yStart + 1f) / Mathf.Max(1, yEnd - yStart);
                    AtlasVisibleBounds bounds = new AtlasVisibleBounds
                    {
                        MinU = Mathf.Clamp01(minU),
                        MaxU = Mathf.Clamp01(maxU),
                        MinV = Mathf.Clamp01(minV),
                        MaxV = Mathf.Clamp01(maxV),
                        WidthFraction = Mathf.Clamp01(maxU - minU),
                        HeightFraction = Mathf.Clamp01(maxV - minV),
                        Root = new Vector2(Mathf.Clamp01((minU + maxU) * 0.5f), Mathf.Clamp01(minV))
                    };
                    destination[cell] = bounds;
                    if (rootTrimDestination != null && rootTrimDestination.Length > cell)
                    {
                        // The root trim is the bottom padding fraction, capped at 0.25, so at most
                        // a quarter of the cell height is ever cut off below the root.
                        rootTrimDestination[cell] = Mathf.Clamp(bounds.MinV, 0f, 0.25f);
                    }
                    if (widthDestination != null && widthDestination.Length > cell)
                    {
                        widthDestination[cell] = bounds.WidthFraction;
                    }
                }
                Logger.LogInfo(
                    "Alpha-visible atlas bounds " + layerName +
                    " widths [" + destination[0].WidthFraction.ToString("F3", CultureInfo.InvariantCulture) +
                    ", " + destination[1].WidthFraction.ToString("F3", CultureInfo.InvariantCulture) +
                    ", " + destination[2].WidthFraction.ToString("F3", CultureInfo.InvariantCulture) +
                    ", " + destination[3].WidthFraction.ToString("F3", CultureInfo.InvariantCulture) +
                    "] heights [" + destination[0].HeightFraction.ToString("F3", CultureInfo.InvariantCulture) +
                    ", " + destination[1].HeightFraction.ToString("F3", CultureInfo.InvariantCulture) +
                    ", " + destination[2].HeightFraction.ToString("F3", CultureInfo.InvariantCulture) +
                    ", " + destination[3].HeightFraction.ToString("F3", CultureInfo.InvariantCulture) + "].");
            }
            catch (Exception ex)
            {
                // The reset at the top of the method means cells not reached before an exception
                // keep their full-cell defaults.
                Logger.LogWarning("Could not cache " + layerName + " alpha-visible bounds; full atlas cells remain in use: " + ex.Message);
            }
        }

        /// <summary>
        /// Tries the preferred file first. It falls back to the legacy name only when the names
        /// differ (ignoring case), the preferred file is missing or its status starts with
        /// "invalid:", and the legacy file exists.
        /// </summary>
        private Material LoadAtlasMaterialWithLegacyFallback(string pluginDir, string preferredName, string legacyName, string materialName, string layerName, out Texture2D texture, out string status, out string shader)
        {
            Material material = LoadAtlasMaterialNoFallback(pluginDir, preferredName, materialName, layerName, out texture, out status, out shader);
            if (material != null || string.Equals(preferredName, legacyName, StringComparison.OrdinalIgnoreCase))
            {
                return material;
            }

            string preferredPath = ResolvePath(preferredName, pluginDir);
            string legacyPath = ResolvePath(legacyName, pluginDir);
            bool preferredMissing = !File.Exists(preferredPath);
            // A file that loaded but is waiting for a shader is not invalid, so it returns its
            // null material without trying the legacy file.
            bool preferredInvalid = !preferredMissing && status != null && status.StartsWith("invalid:", StringComparison.OrdinalIgnoreCase);
            if ((preferredMissing || preferredInvalid) && File.Exists(legacyPath))
            {
                Logger.LogWarning(layerName + " atlas " + preferredPath + " is " + (preferredMissing ? "missing" : "invalid") + "; falling back to legacy " + legacyPath + ".");
                // The legacy attempt overwrites texture, status and shader, and its layer name is
                // marked "legacy" in the logs.
                return LoadAtlasMaterialNoFallback(pluginDir, legacyName, materialName, layerName + " legacy", out texture, out status, out shader);
            }
            return material;
        }

        /// <summary>
        /// Status starts with "missing:", "invalid:", "ready:" or "waiting for compatible shader:".
        /// The legacy fallback depends on the "invalid:" prefix.
        /// </summary>
        private Material LoadAtlasMaterialNoFallback(string pluginDir, string fileName, string materialName, string layerName, out Texture2D texture, out string status, out string shader)
        {
            texture = null;
            shader = "none";
            string path = ResolvePath(fileName, pluginDir);
            if (!File.Exists(path))
            {
                status = "missing: " + Path.GetFileName(path);
                Logger.LogWarning(layerName + " atlas missing at " + path + ".");
                return null;
            }

            try
            {
                // The texture is loaded with bilinear filtering. The true flag goes to LoadPng;
                // the mip counts logged later read the resulting texture's mipmapCount.
                texture = LoadPng(path, FilterMode.Bilinear, true);
                if (texture == null || texture.width <= 0 || texture.height <= 0)
                {
                    status = "invalid: " + Path.GetFileName(path);
                    return null;
                }
                // A valid texture can return a null material here. In that case texture is still
                // set, which LoadForestAtlases uses to tell a shader wait from a missing file.
                Material material = TryCreateCutoutTextureMaterial(texture, materialName, layerName, out shader);
                status = material != null ? "ready: " + Path.GetFileName(path) : "waiting for compatible shader: " + Path.GetFileName(path);
                Logger.LogInfo(layerName + " atlas loaded: " + path + " (" + texture.width + "x" + texture.height + "). Status: " + status + ".");
                return material;
            }
            catch (Exception ex)
            {
                status = "invalid: " + Path.GetFileName(path);
                shader = "none";
                Logger.LogWarning(layerName + " atlas could not load at " + path + ": " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Finds, for each of the four cells, the fraction of the cell height below the first row
        /// with alpha of at least 52, capped at 0.25. The array is cleared first and again on
        /// failure, so unknown cells mean no trim.
        /// </summary>
        private void AnalyzeAtlasVisibleRootBottomTrim(Texture2D texture, float[] destination, string layerName)
        {
            if (destination == null || destination.Length < 4)
            {
                return;
            }
            Array.Clear(destination, 0, destination.Length);
            if (texture == null || texture.width < 2 || texture.height < 2)
            {
                return;
            }
            try
            {
                Color32[] pixels = texture.GetPixels32();
                int halfWidth = texture.width / 2;
                int halfHeight = texture.height / 2;
                for (int cell = 0; cell < 4; cell++)
                {
                    int cellX = cell & 1;
                    int cellY = cell >> 1;
                    int xStart = cellX * halfWidth;
                    int xEnd = cellX == 0 ? halfWidth : texture.width;
                    // Atlas texture space is bottom-left: yMax is the top row, yMin is the ground row.
                    int yStart = cellY == 0 ? halfHeight : 0;
                    int yEnd = cellY == 0 ? texture.height : halfHeight;
                    int lowestVisibleY = -1;
                    // Rows are scanned upward from the bottom of the cell, and the scan stops at
                    // the first row that has a usable pixel.
                    for (int y = yStart; y < yEnd && lowestVisibleY < 0; y++)
                    {
                        int row = y * texture.width;
                        for (int x = xStart; x < xEnd; x++)
                        {
                            // 0.204 matches the usable-alpha rule already used for
                            // card edges: this can only trim padding rows, never
                            // visible tree body/foliage pixels.
                            if (pixels[row + x].a >= 52)
                            {
                                lowestVisibleY = y;
                                break;
                            }
                        }
                    }
                    if (lowestVisibleY >= 0)
                    {
                        // For a cell spanning rows 0..255 whose first visible row is 32, the trim
                        // is 32/256 = 0.125. Anything above 64 rows of padding is still capped at
                        // 0.25.
                        destination[cell] = Mathf.Clamp((lowestVisibleY - yStart) / (float)Mathf.Max(1, yEnd - yStart), 0f, 0.25f);
                    }
                }
                Logger.LogInfo("Visible-root atlas trim " + layerName + " [" + destination[0].ToString("F3", CultureInfo.InvariantCulture) + ", " + destination[1].ToString("F3", CultureInfo.InvariantCulture) + ", " + destination[2].ToString("F3", CultureInfo.InvariantCulture) + ", " + destination[3].ToString("F3", CultureInfo.InvariantCulture) + "].");
            }
            catch (Exception ex)
            {
                Array.Clear(destination, 0, destination.Length);
                Logger.LogWarning("Could not inspect " + layerName + " atlas visible-root padding; using untrimmed UVs: " + ex.Message);
            }
        }
    }
}
