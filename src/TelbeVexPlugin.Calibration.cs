/*
 * Applies and checks tree-card density profiles, runs one-off config migrations, and drives the
 * in-game native treeline calibration mode. The migrations either raise entries to fixed floors or
 * rewrite entries that still hold specific old values, and they leave other values alone.
 * RefreshNativeTreelineCalibration reads keys with GetKeyDown, so it must be called every frame.
 * It turns the mode on and off behind a config gate, steps a working radius that is kept between
 * 100 and 1500 m, saves that radius to config, and records heading/radius samples. It also redraws
 * a terrain-following circle and markers around an origin taken from the player or the camera. The
 * guide and marker GameObjects are created lazily and then reused, and they share the radius,
 * last-origin and sample-count fields with the rebuild logic.
 */
using BepInEx;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.Rendering;

namespace TelbeVex
{
    public sealed partial class TelbeVexPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Copies every listed profile field straight into its config entry, so any user values for
        /// those entries are overwritten.
        /// </summary>
        private void ApplyTreeDensityProfile(TreeCardDensityProfile profile)
        {
            _clusterCellSize.Value = profile.ClusterCellSize;
            _forestDensityThreshold.Value = profile.DensityThreshold;
            _forestDensityMultiplier.Value = profile.DensityMultiplier;
            _maximumCandidateCellsPerTileBuild.Value = profile.CandidateTotal;
            _candidateEvaluationsPerResumableStep.Value = profile.CandidateStep;
            _maximumClustersPerTile.Value = profile.MaximumClusters;
            _maxTreeCardPlanesPerTile.Value = profile.MaximumTreePlanes;
            _continuousMeadowsCoverage.Value = profile.MeadowsCoverage;
            _continuousBlackForestCoverage.Value = profile.BlackForestCoverage;
            _continuousNearGridRetention.Value = profile.NearRetention;
            _continuousMidGridRetention.Value = profile.MidRetention;
            _continuousFarGridRetention.Value = profile.FarRetention;
            _continuousHorizonGridRetention.Value = profile.HorizonRetention;
            _coverageHandoffMaximumGap.Value = profile.HandoffGap;
            _coverageNearMaximumGap.Value = profile.NearGap;
            _coverageMidMaximumGap.Value = profile.MidGap;
            _coverageFarMaximumGap.Value = profile.FarGap;
            _coverageHorizonMaximumGap.Value = profile.HorizonGap;
            _globalDistributedTreeDensity.Value = profile.GlobalDistributedDensity;
            _blackForestDistributedDensity.Value = profile.BlackForestDistributedDensity;
            _meadowsDistributedDensity.Value = profile.MeadowsDistributedDensity;
            _mountainDistributedDensity.Value = profile.MountainDistributedDensity;
            _plainsDistributedDensity.Value = profile.PlainsDistributedDensity;
            _hardSlopeRejectionThreshold.Value = profile.HardRejectSlope;
            // For the High preset, the Black Forest scale entries are also raised to floors with
            // Mathf.Max, so larger manual values survive. These floors are the same as the Black
            // Forest floors in UpgradeV4627BiomeScaleAndCanopyMinimums.
            if (profile.Preset == TreeCardDensityPreset.High)
            {
                _blackForestTreeHeightMultiplier.Value = Mathf.Max(_blackForestTreeHeightMultiplier.Value, 4.0f);
                _blackForestTreeWidthMultiplier.Value = Mathf.Max(_blackForestTreeWidthMultiplier.Value, 4.25f);
                _blackForestMinimumRandomScale.Value = Mathf.Max(_blackForestMinimumRandomScale.Value, 0.92f);
                _blackForestMaximumRandomScale.Value = Mathf.Max(_blackForestMaximumRandomScale.Value, 1.25f);
                _blackForestMinimumWidthToHeightRatio.Value = Mathf.Max(_blackForestMinimumWidthToHeightRatio.Value, 0.60f);
                _blackForestMaximumWidthToHeightRatio.Value = Mathf.Max(_blackForestMaximumWidthToHeightRatio.Value, 0.92f);
                _maximumBlackForestGroundCardWidth.Value = Mathf.Max(_maximumBlackForestGroundCardWidth.Value, 48.0f);
                _blackForestMinimumAutomaticWidthScale.Value = Mathf.Max(_blackForestMinimumAutomaticWidthScale.Value, 0.80f);
            }
        }

        /// <summary>
        /// Each entry is written only when it is below its floor. For example, a mountain height
        /// multiplier of 2.0 becomes 3.5, but 5.0 is kept. Density and placement entries are never
        /// touched, and the log line is written only if at least one entry changed.
        /// </summary>
        private void UpgradeV4627BiomeScaleAndCanopyMinimums()
        {
            bool changed = false;
            if (_mountainTreeHeightMultiplier.Value < 3.50f) { _mountainTreeHeightMultiplier.Value = 3.50f; changed = true; }
            if (_mountainTreeWidthMultiplier.Value < 3.00f) { _mountainTreeWidthMultiplier.Value = 3.00f; changed = true; }
            if (_mountainMinimumRandomScale.Value < 0.92f) { _mountainMinimumRandomScale.Value = 0.92f; changed = true; }
            if (_mountainMaximumRandomScale.Value < 1.22f) { _mountainMaximumRandomScale.Value = 1.22f; changed = true; }
            if (_mountainMinimumWidthToHeightRatio.Value < 0.50f) { _mountainMinimumWidthToHeightRatio.Value = 0.50f; changed = true; }
            // The maximum ratio and the minimum automatic width scale share the same constant as
            // their floor.
            if (_mountainMaximumWidthToHeightRatio.Value < GoldenMountainSupportMaximumRatio) { _mountainMaximumWidthToHeightRatio.Value = GoldenMountainSupportMaximumRatio; changed = true; }
            if (_mountainMinimumAutomaticWidthScale.Value < GoldenMountainSupportMaximumRatio) { _mountainMinimumAutomaticWidthScale.Value = GoldenMountainSupportMaximumRatio; changed = true; }
            if (_maximumMountainGroundCardWidth.Value < 42.0f) { _maximumMountainGroundCardWidth.Value = 42.0f; changed = true; }
            if (_blackForestTreeHeightMultiplier.Value < 4.00f) { _blackForestTreeHeightMultiplier.Value = 4.00f; changed = true; }
            if (_blackForestTreeWidthMultiplier.Value < 4.25f) { _blackForestTreeWidthMultiplier.Value = 4.25f; changed = true; }
            if (_blackForestMinimumRandomScale.Value < 0.92f) { _blackForestMinimumRandomScale.Value = 0.92f; changed = true; }
            if (_blackForestMaximumRandomScale.Value < 1.25f) { _blackForestMaximumRandomScale.Value = 1.25f; changed = true; }
            if (_blackForestMinimumWidthToHeightRatio.Value < 0.60f) { _blackForestMinimumWidthToHeightRatio.Value = 0.60f; changed = true; }
            if (_blackForestMaximumWidthToHeightRatio.Value < 0.92f) { _blackForestMaximumWidthToHeightRatio.Value = 0.92f; changed = true; }
            if (_maximumBlackForestGroundCardWidth.Value < 48.0f) { _maximumBlackForestGroundCardWidth.Value = 48.0f; changed = true; }
            if (_blackForestMinimumAutomaticWidthScale.Value < 0.80f) { _blackForestMinimumAutomaticWidthScale.Value = 0.80f; changed = true; }
            // Integer entries compare exactly, and the canopy cap and subcluster count are raised
            // the same way as the float entries.
            if (_maxCanopyPlanesPerTile.Value < 9906) { _maxCanopyPlanesPerTile.Value = 9906; changed = true; }
            if (_blackForestNearMinimumSubclusters.Value < 5) { _blackForestNearMinimumSubclusters.Value = 5; changed = true; }
            if (changed)
                Logger.LogInfo("Raised Mountain/Black Forest visual scale, Black Forest handoff, and canopy capacity to v4.6.27 minimums; higher manual values and density/placement settings were preserved.");
        }

        /// <summary>
        /// Rewrites a chunk size only if it still matches a known old value within NearlyEqual
        /// tolerance: Far 256 becomes 128, and Very Far 384 or 192 becomes 160. Any other custom
        /// size is kept.
        /// </summary>
        private void MigrateV4622RendererChunkDefaults()
        {
            bool changed = false;
            if (NearlyEqual(_forestFarChunkSize.Value, 256.0f)) { _forestFarChunkSize.Value = 128.0f; changed = true; }
            if (NearlyEqual(_forestVeryFarChunkSize.Value, 384.0f) || NearlyEqual(_forestVeryFarChunkSize.Value, 192.0f)) { _forestVeryFarChunkSize.Value = 160.0f; changed = true; }
            if (changed) Logger.LogInfo("Migrated legacy Far/Horizon renderer chunk defaults to 128m/160m; card content was not changed.");
        }

        /// <summary>
        /// Checks the same entries that ApplyTreeDensityProfile writes, but not the High-only Black
        /// Forest scale floors. Floats match within NearlyEqual's tolerance, while the int counts
        /// must be exactly equal.
        /// </summary>
        private bool TreeDensityValuesMatch(TreeCardDensityProfile profile)
        {
            return NearlyEqual(_clusterCellSize.Value, profile.ClusterCellSize) &&
                NearlyEqual(_forestDensityThreshold.Value, profile.DensityThreshold) &&
                NearlyEqual(_forestDensityMultiplier.Value, profile.DensityMultiplier) &&
                _maximumCandidateCellsPerTileBuild.Value == profile.CandidateTotal &&
                _candidateEvaluationsPerResumableStep.Value == profile.CandidateStep &&
                _maximumClustersPerTile.Value == profile.MaximumClusters &&
                _maxTreeCardPlanesPerTile.Value == profile.MaximumTreePlanes &&
                NearlyEqual(_continuousMeadowsCoverage.Value, profile.MeadowsCoverage) &&
                NearlyEqual(_continuousBlackForestCoverage.Value, profile.BlackForestCoverage) &&
                NearlyEqual(_continuousNearGridRetention.Value, profile.NearRetention) &&
                NearlyEqual(_continuousMidGridRetention.Value, profile.MidRetention) &&
                NearlyEqual(_continuousFarGridRetention.Value, profile.FarRetention) &&
                NearlyEqual(_continuousHorizonGridRetention.Value, profile.HorizonRetention) &&
                NearlyEqual(_coverageHandoffMaximumGap.Value, profile.HandoffGap) &&
                NearlyEqual(_coverageNearMaximumGap.Value, profile.NearGap) &&
                NearlyEqual(_coverageMidMaximumGap.Value, profile.MidGap) &&
                NearlyEqual(_coverageFarMaximumGap.Value, profile.FarGap) &&
                NearlyEqual(_coverageHorizonMaximumGap.Value, profile.HorizonGap) &&
                NearlyEqual(_globalDistributedTreeDensity.Value, profile.GlobalDistributedDensity) &&
                NearlyEqual(_blackForestDistributedDensity.Value, profile.BlackForestDistributedDensity) &&
                NearlyEqual(_meadowsDistributedDensity.Value, profile.MeadowsDistributedDensity) &&
                NearlyEqual(_mountainDistributedDensity.Value, profile.MountainDistributedDensity) &&
                NearlyEqual(_plainsDistributedDensity.Value, profile.PlainsDistributedDensity) &&
                NearlyEqual(_hardSlopeRejectionThreshold.Value, profile.HardRejectSlope);
        }
        /// <summary>
        /// The tolerance is absolute and inclusive: 0.3004 matches 0.3, but 0.3006 does not.
        /// </summary>
        private static bool NearlyEqual(float a, float b) { return Mathf.Abs(a - b) <= 0.0005f; }
        /// <summary>
        /// Once the flag is set, later calls return at once. While the values don't match, nothing
        /// is logged and the check runs again on the next call.
        /// </summary>
        private void ValidateGoldenHighTreeCardProfile()
        {
            if (_goldenHighProfileLogged || !TreeDensityValuesMatch(GoldenHighDensityProfile)) return;
            _goldenHighProfileLogged = true;
            Logger.LogInfo("GOLDEN HIGH TREE-CARD PROFILE VALID");
        }

        /// <summary>
        /// Prefers the player position unless the camera is more than 6 m away horizontally or more
        /// than 8 m vertically. For example, a camera 10 m behind the player counts as "Detached
        /// Camera" and its position is used. If only one of the two exists, that one is used; with
        /// neither, the result is Vector3.zero and the mode text reports it as unknown.
        /// </summary>
        private Vector3 GetCalibrationOrigin(Camera camera, out string originMode)
        {
            // Nullable positions keep "no player" apart from a player who really stands at the
            // world origin.
            Vector3? playerPosition = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : (Vector3?)null;
            Vector3? cameraPosition = camera != null ? camera.transform.position : (Vector3?)null;

            if (playerPosition.HasValue && cameraPosition.HasValue)
            {
                float flatDistance = FlatDistance(playerPosition.Value.x, playerPosition.Value.z, cameraPosition.Value.x, cameraPosition.Value.z);
                bool detached = flatDistance > 6f || Mathf.Abs(cameraPosition.Value.y - playerPosition.Value.y) > 8f;
                originMode = detached ? "Detached Camera" : "Player";
                return detached ? cameraPosition.Value : playerPosition.Value;
            }

            if (cameraPosition.HasValue)
            {
                originMode = "Gameplay Camera";
                return cameraPosition.Value;
            }

            if (playerPosition.HasValue)
            {
                originMode = "Player";
                return playerPosition.Value;
            }

            originMode = "unknown (no player or camera)";
            return Vector3.zero;
        }

        private void RefreshNativeTreelineCalibration()
        {
            // The warning countdown uses unscaled time, so it runs down at the same rate whatever
            // the game's time scale is.
            if (_calibrationGateWarningRemaining > 0f) _calibrationGateWarningRemaining -= Time.unscaledDeltaTime;

            // Falls back to F9 when the config entry is missing, and KeyCode.None turns the toggle
            // off entirely.
            KeyCode toggleKey = _calibrationToggleKey != null ? _calibrationToggleKey.Value : KeyCode.F9;
            bool gateEnabled = _enableCalibrationMode != null && _enableCalibrationMode.Value;
            bool toggleKeyDown = toggleKey != KeyCode.None && Input.GetKeyDown(toggleKey);
            _calibrationToggleKeyDetectedThisFrame = toggleKeyDown;
            // With the gate closed, a key press only starts a 5-second warning timer and logs a
            // message; the mode itself does not change.
            if (toggleKeyDown && !gateEnabled)
            {
                _calibrationGateWarningRemaining = 5.0f;
                Logger.LogWarning("[New Horizons Treelines] Calibration toggle key pressed but Enable Calibration Mode is false in the CFG. Set Enable Calibration Mode = true to use calibration.");
            }
            if (toggleKeyDown && gateEnabled)
            {
                _calibrationModeActive = !_calibrationModeActive;
                if (_calibrationModeActive)
                {
                    // The starting radius is the current native treeline handoff distance, clamped
                    // to the same 100–1500 m range that every adjustment and save keeps. Forest
                    // chunks are hidden before the guide is built.
                    _calibrationRadius = Mathf.Clamp(NativeTreelineHandoff(), 100f, 1500f);
                    HideAllForestChunksForCalibration();
                    // Guide creation failures are caught, so the mode still counts as active and
                    // the message is stored in _lastCalibrationException for diagnostics.
                    try
                    {
                        Camera calibrationCamera = GetWorldCamera();
                        string calibrationOriginMode;
                        Vector3 calibrationOrigin = GetCalibrationOrigin(calibrationCamera, out calibrationOriginMode);
                        _calibrationOriginMode = calibrationOriginMode;
                        // forceRebuild is true so the circle is drawn even if the radius and
                        // origin equal those of a previous guide.
                        UpdateCalibrationGuideCircle(calibrationOrigin, true);
                        _lastCalibrationException = "none";
                    }
                    catch (Exception ex)
                    {
                        _lastCalibrationException = ex.Message;
                        Logger.LogWarning("[New Horizons Treelines] Calibration guide creation failed: " + ex.Message);
                    }
                    Logger.LogInfo("[New Horizons Treelines] Calibration ACTIVE (guide radius " + Mathf.RoundToInt(_calibrationRadius) + "m).");
                }
                else
                {
                    DestroyAllCalibrationVisuals();
                    // _nextVisibilityUpdate is zeroed on both paths that end calibration, here and
                    // in the gate check below.
                    _nextVisibilityUpdate = 0f;
                    Logger.LogInfo("[New Horizons Treelines] Calibration INACTIVE.");
                }
            }
            // If the gate is turned off while calibration happens to be active, fail safe: clear the guide too.
            if (!gateEnabled && _calibrationModeActive)
            {
                _calibrationModeActive = false;
                DestroyAllCalibrationVisuals();
                _nextVisibilityUpdate = 0f;
                Logger.LogInfo("[New Horizons Treelines] Calibration INACTIVE (CFG gate disabled mid-session).");
            }
            // All per-frame key handling and guide refreshes below run only while the mode is
            // active.
            if (!_calibrationModeActive) return;

            // Several step keys pressed in the same frame all apply in order, and each result is
            // clamped. For example, +25 and +5 from 1480 gives 1500, not 1510.
            if (_calibrationIncrease1mKey != null && Input.GetKeyDown(_calibrationIncrease1mKey.Value)) AdjustCalibrationRadius(1f);
            if (_calibrationDecrease1mKey != null && Input.GetKeyDown(_calibrationDecrease1mKey.Value)) AdjustCalibrationRadius(-1f);
            if (_calibrationIncrease5mKey != null && Input.GetKeyDown(_calibrationIncrease5mKey.Value)) AdjustCalibrationRadius(5f);
            if (_calibrationDecrease5mKey != null && Input.GetKeyDown(_calibrationDecrease5mKey.Value)) AdjustCalibrationRadius(-5f);
            if (_calibrationIncrease25mKey != null && Input.GetKeyDown(_calibrationIncrease25mKey.Value)) AdjustCalibrationRadius(25f);
            if (_calibrationDecrease25mKey != null && Input.GetKeyDown(_calibrationDecrease25mKey.Value)) AdjustCalibrationRadius(-25f);
            // Save runs before Reset, so if both are pressed in one frame, the saved value is the
            // pre-reset radius.
            if (_calibrationSaveKey != null && Input.GetKeyDown(_calibrationSaveKey.Value)) SaveCalibratedRadius();
            if (_calibrationResetKey != null && Input.GetKeyDown(_calibrationResetKey.Value)) ResetCalibrationRadius();

            Camera camera = GetWorldCamera();
            // A sample takes the radius after this frame's adjustments, paired with the camera
            // heading.
            if (_calibrationRecordSampleKey != null && Input.GetKeyDown(_calibrationRecordSampleKey.Value)) RecordCalibrationSample(camera);
            if (_calibrationClearSamplesKey != null && Input.GetKeyDown(_calibrationClearSamplesKey.Value)) _calibrationSamples.Clear();
            string calibrationOriginModeFinal;
            // The origin is recomputed every frame, but the circle is redrawn only if the origin
            // moved or the radius changed.
            Vector3 calibrationOriginFinal = GetCalibrationOrigin(camera, out calibrationOriginModeFinal);
            _calibrationOriginMode = calibrationOriginModeFinal;
            // The three updates share one try, so an exception in an earlier one skips the later
            // ones for this frame.
            try
            {
                UpdateCalibrationGuideCircle(calibrationOriginFinal, false);
                UpdateCalibrationFacingMarker(camera, calibrationOriginFinal);
                UpdateCalibrationTestGuide(calibrationOriginFinal);
                _lastCalibrationException = "none";
            }
            catch (Exception ex)
            {
                _lastCalibrationException = ex.Message;
                Logger.LogWarning("[New Horizons Treelines] Calibration guide update failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Stores (azimuth in degrees, current radius) as a Vector2. It returns silently when there
        /// is no camera, or when the camera looks almost straight up or down, because the flattened
        /// forward vector is then too short to give a heading.
        /// </summary>
        private void RecordCalibrationSample(Camera camera)
        {
            if (camera == null) return;
            Vector3 flatForward = camera.transform.forward; flatForward.y = 0f;
            if (flatForward.sqrMagnitude < Small) return;
            // Atan2(z, x) measures from world +X toward +Z, and the factor converts radians to
            // degrees. For example, a forward of (0, 0, −1) gives −90, which is wrapped to 270.
            float direction = Mathf.Atan2(flatForward.z, flatForward.x) * 57.29578f;
            if (direction < 0f) direction += 360f;
            // Duplicate-azimuth rejection: a new sample too close in azimuth to an existing one adds no new
            // coverage evidence.
            for (int i = 0; i < _calibrationSamples.Count; i++)
            {
                float existingDirection = _calibrationSamples[i].x;
                // DeltaAngle handles wrap-around. For example, 358° and 2° are 4° apart, so the
                // new sample is rejected as a duplicate.
                float delta = Mathf.Abs(Mathf.DeltaAngle(existingDirection, direction));
                if (delta < 5f) { Logger.LogInfo("Calibration sample rejected: duplicate direction (" + delta.ToString("F1", CultureInfo.InvariantCulture) + " degrees from an existing sample)."); return; }
            }
            _calibrationSamples.Add(new Vector2(direction, _calibrationRadius));
            Logger.LogInfo("Calibration sample recorded: direction " + direction.ToString("F0", CultureInfo.InvariantCulture) + " degrees, distance " + Mathf.RoundToInt(_calibrationRadius) + "m. Total samples: " + _calibrationSamples.Count + ".");
        }

        /// <summary>
        /// Returns false with default stats when there are no samples. Radii and directions are
        /// sorted separately, so the stats treat them as independent lists.
        /// </summary>
        private bool TryComputeCalibrationSampleStats(out CalibrationSampleStats stats)
        {
            stats = default(CalibrationSampleStats);
            if (_calibrationSamples.Count == 0) return false;
            List<float> radii = new List<float>(_calibrationSamples.Count), directions = new List<float>(_calibrationSamples.Count);
            for (int i = 0; i < _calibrationSamples.Count; i++) { radii.Add(_calibrationSamples[i].y); directions.Add(_calibrationSamples[i].x); }
            radii.Sort(); directions.Sort();
            stats.Count = radii.Count;
            stats.Min = radii[0]; stats.Max = radii[radii.Count - 1];
            stats.Median = Percentile(radii, 0.5f);
            stats.P25 = Percentile(radii, 0.25f);
            stats.P75 = Percentile(radii, 0.75f);
            List<float> deviations = new List<float>(radii.Count);
            // For example, radii 400, 420 and 500 give a median of 420 and deviations 20, 0 and
            // 80. Sorted, these are 0, 20, 80, so the median absolute deviation is 20.
            for (int i = 0; i < radii.Count; i++) deviations.Add(Mathf.Abs(radii[i] - stats.Median));
            deviations.Sort();
            stats.MedianAbsoluteDeviation = Percentile(deviations, 0.5f);
            // Coverage is 360 minus the largest gap between neighbouring sorted azimuths,
            // including the wrap-around gap. For example, 0, 90 and 180 give gaps of 90, 90 and
            // 180, so coverage is 180. A single sample counts as 0.
            if (directions.Count == 1) stats.DirectionalCoverageDegrees = 0f;
            else
            {
                float largestGap = 0f;
                for (int i = 0; i < directions.Count; i++)
                {
                    // The last azimuth is compared with the first plus 360, which measures the gap
                    // that crosses 0°.
                    float next = i + 1 < directions.Count ? directions[i + 1] : directions[0] + 360f;
                    largestGap = Mathf.Max(largestGap, next - directions[i]);
                }
                stats.DirectionalCoverageDegrees = Mathf.Clamp(360f - largestGap, 0f, 360f);
            }
            return true;
        }

        /// <summary>
        /// Expects an ascending, non-empty list and interpolates linearly between the nearest
        /// ranks. For example, with 100, 200, 300, 400 and fraction 0.25, the position is 0.75,
        /// which gives 175.
        /// </summary>
        private static float Percentile(List<float> sortedValues, float fraction)
        {
            if (sortedValues.Count == 1) return sortedValues[0];
            float position = fraction * (sortedValues.Count - 1);
            int lowerIndex = Mathf.FloorToInt(position), upperIndex = Mathf.CeilToInt(position);
            if (lowerIndex == upperIndex) return sortedValues[lowerIndex];
            float weight = position - lowerIndex;
            return Mathf.Lerp(sortedValues[lowerIndex], sortedValues[upperIndex], weight);
        }

        /// <summary>
        /// Steps past a bound stop at that bound. For example, 1490 + 25 gives 1500.
        /// </summary>
        private void AdjustCalibrationRadius(float delta) { _calibrationRadius = Mathf.Clamp(_calibrationRadius + delta, 100f, 1500f); }
        /// <summary>
        /// Changes only the working radius; the config entries are not touched.
        /// </summary>
        private void ResetCalibrationRadius() { _calibrationRadius = Mathf.Clamp(NativeTreelineHandoff(), 100f, 1500f); Logger.LogInfo("Native treeline calibration reset to current H (" + Mathf.RoundToInt(_calibrationRadius) + "m). Nothing saved."); }
        /// <summary>
        /// Does nothing if either config entry is not bound. Otherwise it stores the clamped
        /// radius, switches the mode to ManualCalibrated, and writes both to disk with Config.Save.
        /// </summary>
        private void SaveCalibratedRadius()
        {
            if (_nativeTreelineCalibratedRadius == null || _nativeTreelineMode == null) return;
            _nativeTreelineCalibratedRadius.Value = Mathf.Clamp(_calibrationRadius, 100f, 1500f);
            _nativeTreelineMode.Value = NativeTreelineMode.ManualCalibrated;
            Config.Save();
            Logger.LogInfo("Saved Native Treeline Calibrated Radius = " + Mathf.RoundToInt(_nativeTreelineCalibratedRadius.Value) + "m and switched Native Treeline Mode to ManualCalibrated. No DLL rebuild required; the debounced tree-only rebuild will apply it shortly.");
        }

        // Sample-height helper for the guide circle: falls back to the last valid height, or the origin height,
        // when a point cannot be sampled.
        private bool TrySampleCalibrationHeight(float x, float z, float originY, ref float lastValidHeight, ref bool hasLastValidHeight, out float height)
        {
            WorldSurfaceSample sample;
            // A sample counts only if the provider exists, reports success, marks the sample Valid
            // and gives a finite GroundY. The min and max use NaN to mean "nothing sampled yet".
            if (_provider != null && _provider.TrySample(x, z, out sample) && sample.Valid && !float.IsNaN(sample.GroundY) && !float.IsInfinity(sample.GroundY))
            {
                height = sample.GroundY; lastValidHeight = height; hasLastValidHeight = true; _calibrationValidSamples++;
                if (float.IsNaN(_calibrationMinSampledHeight) || height < _calibrationMinSampledHeight) _calibrationMinSampledHeight = height;
                if (float.IsNaN(_calibrationMaxSampledHeight) || height > _calibrationMaxSampledHeight) _calibrationMaxSampledHeight = height;
                return true;
            }
            // On failure, the height reuses the last valid height along the circle, or the origin
            // height if no point has been valid yet, and the failure is counted.
            _calibrationFailedSamples++; height = hasLastValidHeight ? lastValidHeight : originY; return false;
        }

        /// <summary>
        /// Redraws only when forced, when the radius changed by more than 0.05 m, or when the
        /// origin moved more than 0.25 m horizontally. A NaN last origin forces the first build,
        /// and vertical movement alone never triggers a redraw.
        /// </summary>
        private void UpdateCalibrationGuideCircle(Vector3 origin, bool forceRebuild)
        {
            bool radiusChanged = Mathf.Abs(_calibrationRadius - _lastCalibrationGuideRadius) > 0.05f;
            bool originMoved = float.IsNaN(_lastCalibrationGuideOrigin.x) || FlatDistance(origin.x, origin.z, _lastCalibrationGuideOrigin.x, _lastCalibrationGuideOrigin.z) > 0.25f;
            if (!forceRebuild && !radiusChanged && !originMoved) return;
            EnsureCalibrationGuideObject();
            // Returns before the last radius and origin are recorded, so the next call tries
            // again.
            if (_calibrationGuideRenderer == null) return;
            // The point count is the segment count; +1 closes the circle (last vertex duplicates the first).
            // Height is sampled at each circle vertex.
            int pointCount = Mathf.Clamp(_calibrationGuidePointCountConfig != null ? _calibrationGuidePointCountConfig.Value : 256, 64, 512);
            float guideHeightOffset = _calibrationGuideHeightOffset != null ? _calibrationGuideHeightOffset.Value : 5f;
            // The counters and height range are reset on each redraw, so they describe only the
            // latest circle.
            _calibrationValidSamples = 0; _calibrationFailedSamples = 0; _calibrationMinSampledHeight = float.NaN; _calibrationMaxSampledHeight = float.NaN;
            _calibrationGuideRenderer.positionCount = pointCount + 1;
            float lastValidHeight = origin.y; bool hasLastValidHeight = false;
            for (int i = 0; i <= pointCount; i++)
            {
                // Index pointCount gives angle 2π, the same point as index 0. With 256 segments,
                // each step is about 1.41°.
                float angle = ((float)i / pointCount) * Mathf.PI * 2f;
                float px = origin.x + Mathf.Cos(angle) * _calibrationRadius, pz = origin.z + Mathf.Sin(angle) * _calibrationRadius;
                float sampledHeight; TrySampleCalibrationHeight(px, pz, origin.y, ref lastValidHeight, ref hasLastValidHeight, out sampledHeight);
                // If adding the offset still gives a non-finite height, the point falls back to
                // origin height plus offset.
                float safeHeight = sampledHeight + guideHeightOffset; if (float.IsNaN(safeHeight) || float.IsInfinity(safeHeight)) safeHeight = origin.y + guideHeightOffset;
                _calibrationGuideRenderer.SetPosition(i, new Vector3(px, safeHeight, pz));
            }
            // These values are what the radius and origin change checks above compare against on
            // the next call.
            _calibrationGuidePointCount = pointCount + 1; _lastCalibrationGuideRadius = _calibrationRadius; _lastCalibrationGuideOrigin = origin;
            _lastCalibrationGuideRebuildRealtime = Time.realtimeSinceStartup;
            // Markers are on when the config entry is missing. When they are turned off, existing
            // marker renderers are hidden, not destroyed.
            bool verticalMarkersEnabled = _showCalibrationVerticalMarkers == null || _showCalibrationVerticalMarkers.Value;
            if (verticalMarkersEnabled)
            {
                EnsureCalibrationMarkerObjects();
                // The markers get the same origin and the circle's last valid height, so they can
                // fall back to the same heights the circle used.
                RebuildCalibrationVerticalMarkers(origin, lastValidHeight, hasLastValidHeight);
                for (int i = 0; i < _calibrationMarkerRenderers.Count; i++) _calibrationMarkerRenderers[i].enabled = true;
            }
            else if (_calibrationMarkerRenderers.Count > 0)
                for (int i = 0; i < _calibrationMarkerRenderers.Count; i++) _calibrationMarkerRenderers[i].enabled = false;
        }

        /// <summary>
        /// Takes the first shader name that Shader.Find resolves, then tries FindShader with a
        /// second list, and records the chosen name for diagnostics. It returns null if nothing
        /// resolves, and ConfigureCalibrationLineRenderer then leaves the renderer's material and
        /// colours unset.
        /// </summary>
        private Material CreateCalibrationGuideMaterial(Color color)
        {
            string[] shaderNames = new[] { "Sprites/Default", "UI/Default", "Unlit/Color", "Legacy Shaders/Particles/Alpha Blended" };
            Shader resolvedShader = null; string resolvedName = null;
            for (int i = 0; i < shaderNames.Length; i++) { resolvedShader = Shader.Find(shaderNames[i]); if (resolvedShader != null) { resolvedName = shaderNames[i]; break; } }
            if (resolvedShader == null)
            {
                resolvedShader = FindShader(new[] { "Unlit/Color", "Legacy Shaders/Diffuse" });
                if (resolvedShader != null) resolvedName = resolvedShader.name + " (proven fallback, same as far-terrain tint materials)";
            }
            if (resolvedShader == null) { _calibrationGuideShaderName = "NONE RESOLVED"; return null; }
            _calibrationGuideShaderName = resolvedName;
            Material mat = new Material(resolvedShader); mat.color = color;
            // Queue 3100 is past Unity's Transparent queue (3000). It is applied by default when
            // the config entry is missing.
            if (_calibrationGuideAlwaysVisible == null || _calibrationGuideAlwaysVisible.Value) mat.renderQueue = 3100; // after opaque, like a fixed UI/debug overlay
            return mat;
        }

        private void ConfigureCalibrationLineRenderer(LineRenderer renderer, Material material, Color color)
        {
            // World-space positions mean SetPosition takes world coordinates directly, whatever
            // the GameObject's transform is.
            renderer.loop = true;
            renderer.useWorldSpace = true;
            // Defaults to a width of 2.0 when the config entry is missing. Shadows and probes are
            // turned off so the line is drawn with its flat colour.
            renderer.widthMultiplier = _calibrationGuideLineWidth != null ? _calibrationGuideLineWidth.Value : 2.0f;
            renderer.numCapVertices = 2;
            renderer.shadowCastingMode = ShadowCastingMode.Off; renderer.receiveShadows = false; renderer.lightProbeUsage = LightProbeUsage.Off; renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
            if (material != null) { renderer.material = material; renderer.startColor = color; renderer.endColor = color; }
        }

        private void EnsureCalibrationGuideObject()
        {
            // Created once and reused on every redraw; the material is only created if none is
            // cached yet.
            if (_calibrationGuideObject != null) return;
            _calibrationGuideObject = new GameObject("NewHorizonsTreeline_CalibrationGuide");
            _calibrationGuideObject.layer = 0;
            _calibrationGuideRenderer = _calibrationGuideObject.AddComponent<LineRenderer>();
            Color color = new Color(1f, 0.85f, 0.1f, 1f);
            if (_calibrationGuideMaterial == null) _calibrationGuideMaterial = CreateCalibrationGuideMaterial(color);
            ConfigureCalibrationLineRenderer(_calibrationGuideRenderer, _calibrationGuideMaterial, color);
        }

        private void EnsureCalibrationMarkerObjects()
        {
            // The root guard means the renderer list is filled only once. The list holds one
            // two-point renderer per coverage sector, named by sector index, plus a separate
            // facing marker, all parented under the root.
            if (_calibrationMarkerRoot != null) return;
            _calibrationMarkerRoot = new GameObject("NewHorizonsTreeline_CalibrationMarkers");
            _calibrationMarkerRoot.layer = 0;
            Color sectorColor = new Color(1f, 0.3f, 0.1f, 1f);
            Color facingColor = new Color(DefaultPlainsContinuousCoverage, 1f, 0.3f, 1f);
            if (_calibrationMarkerMaterial == null) _calibrationMarkerMaterial = CreateCalibrationGuideMaterial(sectorColor);
            if (_calibrationFacingMarkerMaterial == null) _calibrationFacingMarkerMaterial = CreateCalibrationGuideMaterial(facingColor);
            for (int s = 0; s < ForestCoverageSectorCount; s++)
            {
                GameObject go = new GameObject("Marker_" + s);
                // worldPositionStays is false, so each child keeps the identity local transform
                // under the root.
                go.transform.SetParent(_calibrationMarkerRoot.transform, false);
                go.layer = 0;
                LineRenderer lr = go.AddComponent<LineRenderer>();
                lr.loop = false; lr.positionCount = 2;
                ConfigureCalibrationLineRenderer(lr, _calibrationMarkerMaterial, sectorColor);
                _calibrationMarkerRenderers.Add(lr);
            }
            // The facing marker is kept outside _calibrationMarkerRenderers, so the show/hide
            // loops in UpdateCalibrationGuideCircle do not affect it.
            GameObject fgo = new GameObject("Marker_Facing");
            fgo.transform.SetParent(_calibrationMarkerRoot.transform, false);
            fgo.layer = 0;
            _calibrationFacingMarkerRenderer = fgo.AddComponent<LineRenderer>();
            _calibrationFacingMarkerRenderer.loop = false; _calibrationFacingMarkerRenderer.positionCount = 2;
            ConfigureCalibrationLineRenderer(_calibrationFacingMarkerRenderer, _calibrationFacingMarkerMaterial, facingColor);
        }
    }
}
