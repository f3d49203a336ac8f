/*
 * Draws the plugin's immediate-mode debug overlay each GUI pass. Calibration banners are drawn
 * first, independent of the debug toggle. Page Up and Page Down then pick one of ten pages: pages
 * 1 to 9 hand off to their own panel methods and return, and page 0 draws a large status panel
 * inline. The inline panel reads plugin fields and the effective-distance, budget and tile-limit
 * helpers, and modifies none of them. It shows configured values next to runtime counters so that
 * mismatches between the two can be seen.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

namespace TelbeVex
{
    public sealed partial class TelbeVexPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Unity can invoke OnGUI several times per frame, once for each IMGUI event, so all
        /// drawing here must be repeatable and must not change state. The only state it changes is
        /// the lazily built style and the page index.
        /// </summary>
        private void OnGUI()
        {
            // The style is built here rather than in Awake or Start because GUI.skin can only be
            // read from inside OnGUI. After the first pass it is reused, so every label shares one
            // white, 13-point, non-wrapping style.
            if (_overlayStyle == null)
            {
                _overlayStyle = new GUIStyle(GUI.skin.label);
                _overlayStyle.normal.textColor = Color.white;
                _overlayStyle.fontSize = 13;
                // With wrapping off, long label strings are cut at their rect width instead of
                // spilling into the row below. This matters because rows are spaced exactly 20
                // pixels apart.
                _overlayStyle.wordWrap = false;
            }

            // Both calibration branches run before the debug toggle is checked. A user in
            // calibration mode, or one who has just been blocked by the calibration gate, sees
            // these banners even when the debug overlay is hidden.
            if (_calibrationModeActive)
            {
                DrawCalibrationActivationBanner();
                DrawCalibrationOverlay();
            }
            else if (_calibrationGateWarningRemaining > 0f)
            {
                DrawCalibrationGateWarningBanner();
            }

            // Everything after this point belongs to the paged debug overlay and is skipped
            // entirely when the show-debug setting is off. Page keys pressed while the overlay is
            // hidden therefore leave the current page unchanged.
            if (!_showDebug.Value)
            {
                return;
            }

            // Input.GetKeyDown stays true for the whole frame, while OnGUI runs once per event in
            // that frame. Restricting the check to the Repaint event means each key press moves
            // exactly one page instead of one page per layout and repaint pass.
            if (Event.current != null && Event.current.type == EventType.Repaint)
            {
                if (Input.GetKeyDown(KeyCode.PageDown))
                {
                    // Moves forward and wraps from 9 back to 0. For example, index 9 becomes (9 +
                    // 1) % 10 = 0.
                    _debugPageIndex = (_debugPageIndex + 1) % 10;
                }

                if (Input.GetKeyDown(KeyCode.PageUp))
                {
                    // Adding 9 under modulo 10 steps back one page without creating a negative
                    // index, since C# % keeps the sign of the dividend. For example, 0 becomes (0
                    // + 9) % 10 = 9, and 4 becomes 13 % 10 = 3.
                    _debugPageIndex = (_debugPageIndex + 9) % 10;
                }
            }

            // Pages 1 through 9 each draw their own panel or panels and return early. Any index
            // that is not 1 to 9, including the default 0, falls through to the main status panel
            // below. Page 1 is the only page that stacks three panels together.
            if (_debugPageIndex == 1)
            {
                DrawTreelinePanel();
                DrawSwampPanel();
                DrawCalibrationDiagnosticsPanel();
                return;
            }

            if (_debugPageIndex == 2)
            {
                DrawForestStreamingPanel();
                return;
            }

            if (_debugPageIndex == 3)
            {
                DrawSwampGroundingPanel();
                return;
            }

            if (_debugPageIndex == 4)
            {
                DrawRealClearSkiesPanel();
                return;
            }

            if (_debugPageIndex == 5)
            {
                DrawStrictGroundingPanel();
                return;
            }

            if (_debugPageIndex == 6)
            {
                DrawTrueColourDistantLandPanel();
                return;
            }

            if (_debugPageIndex == 7)
            {
                DrawTreeLightingPanel();
                return;
            }

            if (_debugPageIndex == 8)
            {
                DrawHandoffFillPanel();
                return;
            }

            if (_debugPageIndex == 9)
            {
                DrawHorizonCoveragePanel();
                return;
            }

            Camera worldCamera = GetWorldCamera();
            string cameraStatus = worldCamera != null
                ? worldCamera.name + " pos " + worldCamera.transform.position.ToString("F0") + " far " + Mathf.RoundToInt(worldCamera.farClipPlane)
                : "missing";
            string nearestForestTile = _nearestForestTileDistance < float.MaxValue
                ? _nearestForestTileCenter.ToString("F0") + " / " + Mathf.RoundToInt(_nearestForestTileDistance) + "m / density " + _nearestForestDensity.ToString("F2")
                : "none";
            // A null active preset means no preset profile applies, and the expected distance
            // falls back to the configured custom extension.
            PresetRuntimeProfile activePreset = ActivePresetProfile();
            // For world-maximum presets the expected extension is the valid forest range minus the
            // native treeline handoff, floored at zero. For example, a valid range of 3000 m and a
            // handoff of 400 m give "2600m (world max)". A handoff larger than the range shows
            // "0m".
            string presetState = activePreset != null
                ? (activePreset.UseWorldMaximum
                    ? Mathf.RoundToInt(Mathf.Max(0f, ValidForestRange() - NativeTreelineHandoff())) + "m (world max)"
                    : Mathf.RoundToInt(activePreset.ExtensionDistance) + "m")
                : "Custom CFG " + Mathf.RoundToInt(ExtensionDistance()) + "m";
            // The box is 1380 by 1000 pixels starting at (12, 12), so its bottom edge is at y
            // 1012. The title numbers pages from 1, so internal index 0 appears as page 1 of 10.
            GUI.Box(new Rect(12f, 12f, 1380f, 1000f), "New Horizons Treelines v4.6.31 Swamp Trees Default Off -- Page 1/10 (Page Up/Down to switch)");
            // Rows start at y 34 and advance by 20 pixels, with x fixed at 24. The executing
            // assembly's location shows which plugin DLL was actually loaded.
            GUI.Label(new Rect(24f, 34f, 1060f, 20f), "Build ID: NHT-4.6.31-20260717-SWAMP-TREES-DEFAULT-OFF | DLL: " + Assembly.GetExecutingAssembly().Location, _overlayStyle);
            // The config path is rebuilt from the BepInEx config directory plus the plugin GUID
            // and ".cfg", shown next to the duplicate-DLL status.
            GUI.Label(new Rect(24f, 54f, 1060f, 20f), "Config: " + Path.Combine(Paths.ConfigPath, PluginGuid + ".cfg") + " | " + _duplicateDllStatus, _overlayStyle);
            // This row puts the actual extension distance next to the preset's expected value from
            // presetState. The contract flag at the end reports _presetContractValid, which this
            // method only reads.
            GUI.Label(new Rect(24f, 74f, 1320f, 20f), "PRESET: " + _qualityPreset.Value + " | H/TreeStart/Canopy " + Mathf.RoundToInt(NativeTreelineHandoff()) + "/" + Mathf.RoundToInt(EffectiveTreeCardStart()) + "/" + Mathf.RoundToInt(CanopyStart()) + "m | E actual/expected " + Mathf.RoundToInt(ExtensionDistance()) + "m/" + presetState + " | DetailedEnd " + Mathf.RoundToInt(TreeCardEnd()) + "m | " + (_presetContractValid ? "PRESET CONTRACT OK" : "PRESET CONTRACT VIOLATION"), _overlayStyle);
            // Build and upload rates appear as base→effective pairs, so any runtime adjustment of
            // the per-frame limits is visible against the configured base.
            GUI.Label(new Rect(24f, 94f, 1320f, 20f), "Final outer " + Mathf.RoundToInt(FinalForestRange()) + "m (valid max " + Mathf.RoundToInt(ValidForestRange()) + "m; " + RangeClampReason() + ") | capacity forest/tree/canopy " + MaxForestTiles() + "/" + GlobalTreeCardPlaneBudget() + "/" + GlobalCanopyPlaneBudget() + " | panic/base→effective build " + PanicTileCeiling() + "/" + BaseTilesBuiltPerFrame() + "→" + TilesBuiltPerFrame() + " upload " + BaseMaximumMeshUploadsPerFrame() + "→" + MaximumMeshUploadsPerFrame(), _overlayStyle);
            GUI.Label(new Rect(24f, 114f, 1320f, 20f), "Effective distances: tree-card start " + Mathf.RoundToInt(ContinuityStart()) + "m | tree-card end " + Mathf.RoundToInt(TreeCardEnd()) + "m | canopy start " + Mathf.RoundToInt(CanopyStart()) + "m | continuity end " + Mathf.RoundToInt(ContinuityEnd()) + "m | far forest end " + Mathf.RoundToInt(FarForestEndDistance()) + "m | far terrain end " + Mathf.RoundToInt(FarTerrainViewDistance()) + "m", _overlayStyle);
            // Continuous-coverage targets are listed in the fixed order Meadows, Black Forest,
            // Swamp, Mountain, Plains, matching the M/BF/S/Mtn/P label. InvariantCulture keeps the
            // decimal separator a period whatever the system locale.
            GUI.Label(new Rect(24f, 134f, 1320f, 20f), "Effective density: cell " + ClusterCellSize().ToString("F0", CultureInfo.InvariantCulture) + "m | multiplier x" + ForestDensityMultiplier().ToString("F2", CultureInfo.InvariantCulture) + " | continuous " + (ContinuousForestCoverageEnabled() ? "ON" : "off") + " M/BF/S/Mtn/P " + ContinuousCoverageTargetForBiome(Heightmap.Biome.Meadows).ToString("F2", CultureInfo.InvariantCulture) + "/" + ContinuousCoverageTargetForBiome(Heightmap.Biome.BlackForest).ToString("F2", CultureInfo.InvariantCulture) + "/" + ContinuousCoverageTargetForBiome(Heightmap.Biome.Swamp).ToString("F2", CultureInfo.InvariantCulture) + "/" + ContinuousCoverageTargetForBiome(Heightmap.Biome.Mountain).ToString("F2", CultureInfo.InvariantCulture) + "/" + ContinuousCoverageTargetForBiome(Heightmap.Biome.Plains).ToString("F2", CultureInfo.InvariantCulture), _overlayStyle);
            int terrainRequested;
            string terrainPolicy;
            // TerrainTileLimitInfo returns the maximum and fills the requested count and a policy
            // string through out parameters. The three values are shown together on the tiles row.
            int terrainMax = TerrainTileLimitInfo(out terrainRequested, out terrainPolicy);
            int forestRequested, forestRoomAfterTerrain;
            string forestPolicy;
            int forestMax = ForestTileLimitInfo(out forestRequested, out forestRoomAfterTerrain, out forestPolicy);
            // The panic "used" figure is the sum of the terrain and forest maxima, not of the
            // built tile counts. It shows how much of the panic ceiling the limits could claim,
            // while the built counts come from the tile collections.
            GUI.Label(new Rect(24f, 154f, 1320f, 20f), "Tiles requested/built/max: terrain " + terrainRequested + "/" + _terrainTiles.Count + "/" + terrainMax + " | forest " + forestRequested + "/" + _forestTiles.Count + "/" + forestMax + " | panic used/max " + (terrainMax + forestMax) + "/" + PanicTileCeiling() + " | budget clamp " + BudgetClampReason(), _overlayStyle);
            // Remaining plane budgets come from fields rather than being computed as budget minus
            // used. This row can therefore show whether the running budget and the counted planes
            // agree.
            GUI.Label(new Rect(24f, 174f, 1320f, 20f), "Planes used/budget/remaining: tree-card " + CountTreeCards() + "/" + GlobalTreeCardPlaneBudget() + "/" + _remainingTreeCardPlaneBudget + " | canopy " + CountCanopyCards() + "/" + GlobalCanopyPlaneBudget() + "/" + _remainingCanopyPlaneBudget + " | per tile clusters/tree/canopy " + MaximumClustersPerTile() + "/" + MaxTreeCardPlanesPerTile() + "/" + MaxCanopyPlanesPerTile(), _overlayStyle);
            // With a null provider, or one that is not ready, the stored failure text is shown in
            // place of "ready". The other provider fields fall back to "none" so a missing
            // provider never throws here.
            GUI.Label(new Rect(24f, 194f, 1120f, 20f), "Provider ready/failure: " + (_provider != null && _provider.IsReady ? "ready" : _providerFailure) + " | World provider: " + (_provider != null ? _provider.ProviderName : "none") + " | reason: " + _providerSelectionReason, _overlayStyle);
            GUI.Label(new Rect(24f, 214f, 1120f, 20f), "Render Limits: " + _renderLimitsStatus + " | exclusion " + Mathf.RoundToInt(VisualExclusionRadius()) + "m", _overlayStyle);
            // A null neutral-normals config entry is shown as ON, the same as an entry set to
            // true.
            GUI.Label(new Rect(24f, 234f, 1320f, 20f), "Tree atlas: " + _treeAtlasStatus + " | shader: " + _treeAtlasShader + " | neutral normals " + ((_useNeutralAtlasNormals == null || _useNeutralAtlasNormals.Value) ? "ON" : "off") + " | zero/near-zero normals " + _atlasMeshZeroLengthNormals, _overlayStyle);
            GUI.Label(new Rect(24f, 254f, 1060f, 20f), "Canopy atlas: " + _canopyAtlasStatus + " | Canopy atlas shader: " + _canopyAtlasShader, _overlayStyle);
            // Biome card mode is reported active when either the mountain or the swamp biome card
            // material exists.
            GUI.Label(new Rect(24f, 274f, 1120f, 20f), "Biome atlases: mountain " + _mountainBiomeAtlasStatus + " (" + _mountainBiomeAtlasShader + ") | swamp " + _swampBiomeAtlasStatus + " (" + _swampBiomeAtlasShader + ") | biome card mode " + ((_mountainBiomeCardMaterial != null || _swampBiomeCardMaterial != null) ? "active" : "inactive"), _overlayStyle);
            GUI.Label(new Rect(24f, 294f, 1120f, 20f), "Forest: " + (_forestContinuityEnabled.Value ? "enabled" : "disabled") + " | range " + Mathf.RoundToInt(ContinuityStart()) + "-" + Mathf.RoundToInt(ContinuityEnd()) + "m | tree cards to " + Mathf.RoundToInt(TreeCardEnd()) + "m | canopy from " + Mathf.RoundToInt(CanopyStart()) + "m | handoff exact H/O contract", _overlayStyle);
            GUI.Label(new Rect(24f, 314f, 1120f, 20f), "Clusters: " + CountForestClusters() + " | Tree-card planes: " + CountTreeCards() + "/" + GlobalTreeCardPlaneBudget() + " | Canopy planes: " + CountCanopyCards() + "/" + GlobalCanopyPlaneBudget() + " | density x" + ForestDensityMultiplier().ToString("F2"), _overlayStyle);
            GUI.Label(new Rect(24f, 334f, 1120f, 20f), "Terrain tint/shade (nearest): " + _lastTerrainTintNearestStatus + " | Camera target far clip " + Mathf.RoundToInt(CameraFarClip()), _overlayStyle);
            GUI.Label(new Rect(24f, 354f, 1120f, 20f), "Terrain tint/shade (farthest): " + _lastTerrainTintFarthestStatus, _overlayStyle);
            GUI.Label(new Rect(24f, 374f, 1120f, 20f), "Weather: " + _weatherName + " / " + _weatherClassification + " | External fog: " + _externalFogStatus, _overlayStyle);
            GUI.Label(new Rect(24f, 394f, 1120f, 20f), "Atmosphere: " + _hazeStatus + " | original/target/current fog " + _savedFogDensity.ToString("F4", CultureInfo.InvariantCulture) + "/" + _targetFogDensity.ToString("F4", CultureInfo.InvariantCulture) + "/" + _appliedFogDensity.ToString("F4", CultureInfo.InvariantCulture), _overlayStyle);
            // World radius is formatted with InvariantCulture, or shown as "unknown" when no
            // provider is set.
            GUI.Label(new Rect(24f, 414f, 1120f, 20f), "Map: " + (_provider != null ? _provider.TerrainOverlayStatus : "none") + " | " + _lastMapAlignmentStatus + " | Water: " + (_provider != null ? _provider.WaterSource : "none") + " | World radius: " + (_provider != null ? Mathf.RoundToInt(_provider.WorldRadius).ToString(CultureInfo.InvariantCulture) : "unknown") + " | valid forest W " + Mathf.RoundToInt(ValidForestRange()), _overlayStyle);
            GUI.Label(new Rect(24f, 434f, 1120f, 20f), "Last rebuild: " + _lastRebuildReason + " | Last atlas-material error: " + _lastAtlasMaterialError, _overlayStyle);
            // This row is fixed text. It reads no fields, so it never changes at runtime.
            GUI.Label(new Rect(24f, 454f, 1120f, 20f), "Support tiles: 0 permanently | Skirts: 0 permanently | Native tree handoff: off permanently | Custom colliders: 0", _overlayStyle);
            GUI.Label(new Rect(24f, 474f, 1120f, 20f), "Legacy config: " + _legacyConfigStatus + " | Map exploration touched: no | World mode " + _worldDataMode.Value + " | Provider " + (_provider != null ? _provider.ProviderName : "none"), _overlayStyle);
            GUI.Label(new Rect(24f, 494f, 1120f, 20f), "Diagnostics: forest proof " + (_forestProofDiagnostic.Value ? "extra logs enabled" : "off") + " | " + _status, _overlayStyle);
            GUI.Label(new Rect(24f, 514f, 1120f, 20f), "Ground gate: " + (_groundAuthoritativePlacement.Value ? "ON" : "OFF") + " | exact support " + (_requireExactFootprintTerrainSupport.Value ? "ON" : "OFF") + " | max height diff " + _maxFootprintHeightDifference.Value.ToString("F1", CultureInfo.InvariantCulture) + "m", _overlayStyle);
            GUI.Label(new Rect(24f, 534f, 1120f, 20f), "Ground rejects: cards " + _groundGateRejectedCards + " | water " + _groundGateRejectedWater + " | unsupported " + _groundGateRejectedUnsupported + " | height mismatch " + _groundGateRejectedHeightMismatch + " | proxy/mass " + _groundGateRejectedProxy, _overlayStyle);
            // Queue radius is the continuity end plus one continuity tile size. For example, an
            // end of 2000 m with 256 m tiles shows 2256 m.
            GUI.Label(new Rect(24f, 554f, 1260f, 20f), "Effective (post-clamp): continuity end " + Mathf.RoundToInt(ContinuityEnd()) + "m | queue radius " + Mathf.RoundToInt(ContinuityEnd() + ContinuityTileSize()) + "m | tree card end " + Mathf.RoundToInt(TreeCardEnd()) + "m | canopy from " + Mathf.RoundToInt(CanopyStart()) + "m | far terrain " + Mathf.RoundToInt(FarTerrainViewDistance()) + "m", _overlayStyle);
            int forestOld, forestNewLimit;
            string forestLimitPolicy;
            // The tile-limit helper is called again for this row. Here the first out value is
            // shown as the starting count and the returned maximum as the result, followed by the
            // policy string.
            int forestNewMax = ForestTileLimitInfo(out forestOld, out forestNewLimit, out forestLimitPolicy);
            GUI.Label(new Rect(24f, 574f, 1300f, 20f), "Effective: density x" + ForestDensityMultiplier().ToString("F2", CultureInfo.InvariantCulture) + " | tree budget " + GlobalTreeCardPlaneBudget() + " | canopy budget " + GlobalCanopyPlaneBudget() + " | forest tiles " + forestOld + " -> " + forestNewMax + " (" + forestLimitPolicy + ") | terrain tiles " + MaxTerrainTiles() + " | panic " + PanicTileCeiling(), _overlayStyle);
            // Horizon clarity is reported on only when both the clarity setting and the
            // reduce-haze setting are enabled.
            GUI.Label(new Rect(24f, 594f, 1260f, 20f), "Horizon Clarity: " + ((_enableHorizonClarity.Value && _reduceHorizonHaze.Value) ? "on" : "off") + " | haze str " + _horizonHazeStrength.Value.ToString("F2", CultureInfo.InvariantCulture) + " | terrain fade " + _terrainDistanceFadeStrength.Value.ToString("F2", CultureInfo.InvariantCulture) + " | forest fade " + _forestDistanceFadeStrength.Value.ToString("F2", CultureInfo.InvariantCulture) + " | weather x" + ClarityWeatherScale().ToString("F2", CultureInfo.InvariantCulture) + " (" + _weatherClassification + ")", _overlayStyle);
            GUI.Label(new Rect(24f, 614f, 1260f, 20f), "Clarity terrain contrast/dark " + FarTerrainContrast().ToString("F2", CultureInfo.InvariantCulture) + "/" + FarTerrainDarkness().ToString("F2", CultureInfo.InvariantCulture) + " | forest contrast/dark " + FarForestContrast().ToString("F2", CultureInfo.InvariantCulture) + "/" + FarForestDarkness().ToString("F2", CultureInfo.InvariantCulture) + " | tree/canopy alpha " + FarTreeAlpha().ToString("F2", CultureInfo.InvariantCulture) + "/" + FarCanopyAlpha().ToString("F2", CultureInfo.InvariantCulture) + " | fog influence " + _weatherFogInfluence.Value.ToString("F2", CultureInfo.InvariantCulture), _overlayStyle);
            // Candidate counts sit next to accepted counts for each biome. The mixed bucket shows
            // candidates only.
            GUI.Label(new Rect(24f, 634f, 1300f, 20f), "Biome candidates/accepted: swamp " + _swampCandidates + "/" + _swampAccepted + " | mountain " + _mountainCandidates + "/" + _mountainAccepted + " | plains " + _plainsCandidates + "/" + _plainsAccepted + " | mixed " + _mixedCandidates + " | swamp atlas " + (HasTreeCardMaterialForBiome(Heightmap.Biome.Swamp) ? "on" : "off") + " | mountain atlas " + (HasTreeCardMaterialForBiome(Heightmap.Biome.Mountain) ? "on" : "off"), _overlayStyle);
            // Multipliers follow the label order exactly. Reordering either the label or the
            // arguments would silently mislabel the values.
            GUI.Label(new Rect(24f, 654f, 1340f, 20f), "Exact biome tree multipliers M/BF/S/Mtn/P/Mist/Ash/North " + BiomeForestMultiplier(Heightmap.Biome.Meadows).ToString("F2", CultureInfo.InvariantCulture) + "/" + BiomeForestMultiplier(Heightmap.Biome.BlackForest).ToString("F2", CultureInfo.InvariantCulture) + "/" + BiomeForestMultiplier(Heightmap.Biome.Swamp).ToString("F2", CultureInfo.InvariantCulture) + "/" + BiomeForestMultiplier(Heightmap.Biome.Mountain).ToString("F2", CultureInfo.InvariantCulture) + "/" + BiomeForestMultiplier(Heightmap.Biome.Plains).ToString("F2", CultureInfo.InvariantCulture) + "/" + BiomeForestMultiplier(Heightmap.Biome.Mistlands).ToString("F2", CultureInfo.InvariantCulture) + "/" + BiomeForestMultiplier(Heightmap.Biome.AshLands).ToString("F2", CultureInfo.InvariantCulture) + "/" + BiomeForestMultiplier(Heightmap.Biome.DeepNorth).ToString("F2", CultureInfo.InvariantCulture), _overlayStyle);
            // With ground lock enabled the configured base height mode is shown. Otherwise the row
            // shows "OFF" while still listing the lock counters and float tolerance.
            GUI.Label(new Rect(24f, 674f, 1320f, 20f), "Card Ground Lock: " + (_enableCardGroundLock.Value ? _cardBaseHeightMode.Value.ToString() : "OFF") + " | lowered " + _groundLockLowered + " | rejected floating " + _groundLockRejectedFloat + " | distant unsupported " + _groundLockRejectedDistantUnsupported + " | float tol " + _finalBaseFloatTolerance.Value.ToString("F2", CultureInfo.InvariantCulture) + "m", _overlayStyle);
            GUI.Label(new Rect(24f, 694f, 1320f, 20f), "Ground-lock rejects by type: tree/biome " + _groundLockRejectedTree + " | canopy " + _groundLockRejectedCanopy + " | proxy/mass " + _groundLockRejectedProxy, _overlayStyle);
            GUI.Label(new Rect(24f, 714f, 1360f, 20f), "Universal no-floating: attempted " + _noFloatPlacementsAttempted + " | accepted " + _noFloatPlacementsAccepted + " | below water " + _noFloatRejectedBelowWater + " | visible-land ratio " + _noFloatRejectedVisibleLandRatio + " | coastline edge " + _noFloatRejectedCoastlineEdge, _overlayStyle);
            // The lowered count repeats the same ground-lock counter as the Card Ground Lock row,
            // so both rows always agree.
            GUI.Label(new Rect(24f, 734f, 1360f, 20f), "No-floating rejects: uncertain support " + _noFloatRejectedUncertainSupport + " | final floating " + _noFloatRejectedFinalFloating + " | lowered " + _groundLockLowered + " | sunk " + _noFloatCardsSunkIntoGround + " | post-lock lift detected " + _postLockLiftDetectedCount, _overlayStyle);
            GUI.Label(new Rect(24f, 754f, 1360f, 20f), "No-floating by type: tree/biome " + _noFloatRejectedTreeBiome + " | canopy " + _noFloatRejectedCanopy + " | proxy/mass " + _noFloatRejectedProxyMass + " | fill/duplicate " + _noFloatRejectedFillDuplicate, _overlayStyle);
            GUI.Label(new Rect(24f, 774f, 1360f, 20f), "Visible land gate: " + (_enableVisibleLandSupportGate.Value ? "ON" : "OFF") + " | ratio " + _requiredVisibleLandSampleRatio.Value.ToString("F2", CultureInfo.InvariantCulture) + " | coast ratio " + _coastlineVisibleLandSampleRatio.Value.ToString("F2", CultureInfo.InvariantCulture) + " | min samples " + _minimumVisibleLandSamples.Value + " | min base above water " + _minimumBaseAboveWater.Value.ToString("F2", CultureInfo.InvariantCulture) + "m / swamp " + _swampMinimumBaseAboveWater.Value.ToString("F2", CultureInfo.InvariantCulture) + "m", _overlayStyle);
            GUI.Label(new Rect(24f, 794f, 1360f, 20f), "Ground-lock final: base mode " + _cardBaseHeightMode.Value + " | max base above ground " + _maxCardBaseAboveGround.Value.ToString("F2", CultureInfo.InvariantCulture) + "m | float tolerance " + _finalBaseFloatTolerance.Value.ToString("F2", CultureInfo.InvariantCulture) + "m | fail closed " + (_failClosedIfSupportUncertain.Value ? "ON" : "OFF") + " | debug bases " + (_debugDrawCardBases.Value ? "ON" : "OFF"), _overlayStyle);
            GUI.Label(new Rect(24f, 814f, 1360f, 20f), "Tree/biome no-floating: attempts " + _treeBiomeNoFloatAttempts + " | validated " + _treeBiomeNoFloatValidated + " | rejected by no-floating " + _treeBiomeRejectedNoFloating + " | missing validation " + _treeBiomeRejectedValidationMissing, _overlayStyle);
            GUI.Label(new Rect(24f, 834f, 1360f, 20f), "Tree/biome reject details: below water " + _treeBiomeRejectedBelowWater + " | visible land ratio/coast " + _treeBiomeRejectedVisibleLandRatio + " | after final mesh guard " + _treeBiomeRejectedAfterMeshGuard, _overlayStyle);
            GUI.Label(new Rect(24f, 854f, 1360f, 20f), "Final mesh guard: AddAtlasCard blocked " + _addAtlasCardBlockedCount + " | post-validation lift blocked " + _postValidationLiftBlockedCount + " | raw AddAtlasCard path disabled", _overlayStyle);
            GUI.Label(new Rect(24f, 874f, 1360f, 20f), "Root anchor: attempts " + _rootAnchorAttempts + " | accepted " + _rootAnchorAccepted + " | rejected water " + _rootAnchorRejectedWater + " | unsupported " + _rootAnchorRejectedUnsupported + " | dry ratio " + _rootAnchorRejectedDryRatio + " | float height " + _rootAnchorRejectedFloatHeight + " | water channel " + _rootAnchorRejectedWaterChannel + " | missing blocked " + _rootAnchorMissingValidationBlocked, _overlayStyle);
            GUI.Label(new Rect(24f, 894f, 1360f, 20f), "Root by biome accepted/rejected: swamp " + _swampRootAccepted + "/" + _swampRootRejected + " | mountain " + _mountainRootAccepted + "/" + _mountainRootRejected + " | plains " + _plainsRootAccepted + "/" + _plainsRootRejected + " | mixed " + _mixedRootAccepted + "/" + _mixedRootRejected, _overlayStyle);
            GUI.Label(new Rect(24f, 914f, 1360f, 20f), "Root mesh guard: root missing blocked " + _treeCardMeshGuardBlockedRootMissing + " | tree mesh bottoms corrected " + _treeCardMeshBottomCorrected + " | post-root lift blocked " + _treeCardPostRootLiftBlocked, _overlayStyle);
            GUI.Label(new Rect(24f, 934f, 1360f, 20f), "Root grounding: " + (_enableTrunkAnchorGrounding.Value ? "ON" : "OFF") + " | mode " + _rootAnchorMode.Value + " | sample radius " + _rootAnchorSampleRadius.Value.ToString("F2", CultureInfo.InvariantCulture) + "m | dry ratio " + _rootAnchorRequiredDryRatio.Value.ToString("F2", CultureInfo.InvariantCulture) + " | float tolerance " + _rootAnchorFloatTolerance.Value.ToString("F2", CultureInfo.InvariantCulture) + "m", _overlayStyle);
            // The legacy start distance is printed only for reference and is marked ignored on
            // screen. The end distance is computed for the Swamp biome.
            GUI.Label(new Rect(24f, 954f, 1340f, 20f), "Swamp handoff: pre-band bypass REMOVED (v4.5.4) -- swamp cards now gated at the same start as everything else | legacy start cfg " + Mathf.RoundToInt(_swampTreeCardStartDistance.Value) + "m (ignored) end " + Mathf.RoundToInt(SwampTreeCardEnd(Heightmap.Biome.Swamp)) + "m | emitted " + _closeSwampEmitted + " rej water " + _closeSwampRejectedWater + " root " + _closeSwampRejectedRoot + " | sample retries used " + _treeSampleRetriesUsed, _overlayStyle);
            // Missing coastal config entries are replaced with literal text such as "3.5", "3" and
            // "2". These are display strings only and are not read from configuration. At y 974
            // with a 20-pixel height this row ends at 994, inside the box bottom of 1012. A
            // further row at 994 would end at 1014 and cross the box edge.
            GUI.Label(new Rect(24f, 974f, 1340f, 20f), "Coastal recovery: " + ((_enableCoastalLandRecovery != null && _enableCoastalLandRecovery.Value) ? "ON" : "off") + " | searches/accepted " + _coastalLandRecoverySearches + "/" + _coastalLandRecoveryAccepted + " | foliage-overhang accepted " + _coastalFoliageOverhangPlacementsAccepted + " | trunk safety width " + ((_coastalDetailedTreeWaterSafetyWidth != null) ? _coastalDetailedTreeWaterSafetyWidth.Value.ToString("F1", CultureInfo.InvariantCulture) : "3.5") + "m | BF/Meadows near subclusters " + (_blackForestNearMinimumSubclusters != null ? _blackForestNearMinimumSubclusters.Value.ToString(CultureInfo.InvariantCulture) : "3") + "/" + (_meadowsNearMinimumSubclusters != null ? _meadowsNearMinimumSubclusters.Value.ToString(CultureInfo.InvariantCulture) : "2"), _overlayStyle);
        }
    }
}
