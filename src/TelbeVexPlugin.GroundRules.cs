/*
 * Applies the ground rules that decide whether a forest card or proxy mass may stand at a spot,
 * and counts why candidates fail. Ground heights come from the surface provider or, beyond the
 * native exclusion radius, from cached far-terrain tile height grids. Those heights, plus a
 * per-biome vertical adjustment, feed the edge-grounding and base-height calculations. Reject
 * helpers write the reason into a PlacementValidationResult or into _lastNoFloatRejectReason and
 * bump layered counters by reason, biome and kind. A stored validation is reused only while its
 * epoch, id, geometry and root-anchor proof still match the current values. The swamp counters in
 * RegisterNoFloatingReject read _lastValidationBiome, so that field must hold the current
 * candidate's biome before any no-floating reject is recorded.
 */
using BepInEx;
using BepInEx.Configuration;
using System;
using System.Globalization;
using UnityEngine;
using Object = UnityEngine.Object;

namespace TelbeVex
{
    public sealed partial class TelbeVexPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Marks the validation as failed at the root anchor and records the reason and the
        /// dry-sample ratio clamped to 0..1, so 1.3 is stored as 1 and -0.2 as 0. It also stores
        /// the matching ground reason and bumps the reject counters. It always returns false so
        /// callers can return its result directly.
        /// </summary>
        private bool RejectRootAnchor(
            ref PlacementValidationResult validation,
            Heightmap.Biome biome,
            RootAnchorRejectReason reason,
            float dryRatio)
        {
            validation.IsValid = false;
            validation.RootAnchorValidated = false;
            validation.RootAnchorDrySampleRatio = Mathf.Clamp01(dryRatio);
            validation.RootAnchorRejectReason = reason;
            // The overall RejectReason is the root reason translated into the ground vocabulary,
            // so later ground-gate code sees a GroundRejectReason instead of the root-specific
            // enum.
            validation.RejectReason = GroundReasonForRootReject(reason);
            RegisterRootAnchorReject(reason);
            RegisterRootBiomeOutcome(biome, false);
            // Swamp rejects are counted again on top of the per-reason and per-biome counters.
            // Only DryRatio and WaterChannel have swamp-specific sub-counters.
            if (IsSwampBiome(biome))
            {
                _swampRejectedRootAnchor++;
                if (reason == TelbeVexPlugin.RootAnchorRejectReason.DryRatio)
                {
                    _swampRejectedRootDryRatio++;
                }
                else if (reason == TelbeVexPlugin.RootAnchorRejectReason.WaterChannel)
                {
                    _swampRejectedWaterChannel++;
                }
            }
            return false;
        }

        /// <summary>
        /// Each call increments exactly one counter. Any reason not tested here, including None,
        /// lands in the unsupported counter.
        /// </summary>
        private void RegisterRootAnchorReject(RootAnchorRejectReason reason)
        {
            if (reason == RootAnchorRejectReason.Water)
            {
                _rootAnchorRejectedWater++;
                return;
            }
            if (reason == RootAnchorRejectReason.DryRatio)
            {
                _rootAnchorRejectedDryRatio++;
                return;
            }
            if (reason == RootAnchorRejectReason.FloatHeight)
            {
                _rootAnchorRejectedFloatHeight++;
                return;
            }
            if (reason == RootAnchorRejectReason.WaterChannel)
            {
                _rootAnchorRejectedWaterChannel++;
                return;
            }
            _rootAnchorRejectedUnsupported++;
        }

        /// <summary>
        /// Biome flags are tested in the order swamp, mountain, plains, so a flag set matching more
        /// than one test counts only under the first. Everything else counts as mixed.
        /// </summary>
        private void RegisterRootBiomeOutcome(Heightmap.Biome biome, bool accepted)
        {
            if (IsSwampBiome(biome))
            {
                if (accepted)
                {
                    _swampRootAccepted++;
                }
                else
                {
                    _swampRootRejected++;
                }
                return;
            }
            if (IsMountainBiomeB(biome))
            {
                if (accepted)
                {
                    _mountainRootAccepted++;
                }
                else
                {
                    _mountainRootRejected++;
                }
                return;
            }
            if (IsPlainsBiomeB(biome))
            {
                if (accepted)
                {
                    _plainsRootAccepted++;
                }
                else
                {
                    _plainsRootRejected++;
                }
                return;
            }
            if (accepted)
            {
                _mixedRootAccepted++;
            }
            else
            {
                _mixedRootRejected++;
            }
        }

        /// <summary>
        /// Translates a root-anchor reason into the ground reject vocabulary. For example,
        /// WaterChannel becomes CoastlineEdge. Any unlisted value, including None, becomes
        /// UncertainSupport.
        /// </summary>
        private static GroundRejectReason GroundReasonForRootReject(RootAnchorRejectReason reason)
        {
            if (reason == RootAnchorRejectReason.Water)
            {
                return GroundRejectReason.BelowWater;
            }
            if (reason == RootAnchorRejectReason.DryRatio)
            {
                return GroundRejectReason.VisibleLandRatio;
            }
            if (reason == RootAnchorRejectReason.WaterChannel)
            {
                return GroundRejectReason.CoastlineEdge;
            }
            if (reason == RootAnchorRejectReason.FloatHeight)
            {
                return GroundRejectReason.FinalFloating;
            }
            return GroundRejectReason.UncertainSupport;
        }

        /// <summary>
        /// A stored validation can be reused only if it passed, is ground-locked, has visible land
        /// support and is for the same kind. It must also carry the current epoch and a positive
        /// id, and its centre and size must match within 0.001. Raising _placementValidationEpoch
        /// therefore invalidates every earlier result at once. For example, a stored X of 100.0005
        /// matches 100, while 100.002 does not.
        /// </summary>
        private bool IsPlacementValidationCurrentAndMatching(
            PlacementValidationResult validation,
            float x,
            float z,
            float width,
            float height,
            ForestPlacementKind kind)
        {
            if (!validation.IsValid || !validation.GroundLocked || !validation.VisibleLandSupported || validation.CardKind != kind)
            {
                return false;
            }
            if (validation.ValidationEpoch != _placementValidationEpoch || validation.ValidationId <= 0L)
            {
                return false;
            }
            return Mathf.Abs(validation.ValidatedCenterX - x) <= 0.001f
                && Mathf.Abs(validation.ValidatedCenterZ - z) <= 0.001f
                && Mathf.Abs(validation.ValidatedWidth - width) <= 0.001f
                && Mathf.Abs(validation.ValidatedHeight - height) <= 0.001f;
        }

        /// <summary>
        /// Confirms that the root-anchor proof belongs to this same validation (same epoch, same
        /// id) and was made under the current anchor mode. The final base Y must equal the
        /// root-locked Y, the angle must agree within 0.001 radians, and the stored anchor must sit
        /// where the current config offsets would put it. Changing the offset or mode settings
        /// makes existing proofs fail.
        /// </summary>
        private bool HasMatchingRootAnchorProof(PlacementValidationResult validation, float x, float z, float angle)
        {
            if (!validation.RootAnchorValidated || validation.RootAnchorRejectReason != RootAnchorRejectReason.None)
            {
                return false;
            }
            if (validation.RootAnchorValidationEpoch != _placementValidationEpoch
                || validation.RootAnchorValidationId != validation.ValidationId)
            {
                return false;
            }
            if (validation.RootAnchorMode != _rootAnchorMode.Value)
            {
                return false;
            }
            if (Mathf.Abs(validation.FinalBaseY - validation.RootLockedBaseY) > 0.001f)
            {
                return false;
            }
            if (AngularDifferenceRadians(validation.RootAnchorAngle, angle) > 0.001f)
            {
                return false;
            }
            // forward is side rotated a quarter turn counter-clockwise in the XZ plane. The 2D y
            // component stands for world Z.
            Vector2 side = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
            Vector2 forward = new Vector2(-side.y, side.x);
            // Example: at angle 0, side is (1,0) and forward is (0,1). With x=10, z=20, forward
            // offset 2 and side offset 0.5, the expected anchor is (10.5, 22).
            Vector2 expectedAnchor = new Vector2(x, z)
                + (forward * _rootAnchorForwardOffset.Value)
                + (side * _rootAnchorSideOffset.Value);
            // Only the horizontal position is compared. The anchor's stored Y is not checked here.
            return Mathf.Abs(validation.RootAnchorWorldPosition.x - expectedAnchor.x) <= 0.001f
                && Mathf.Abs(validation.RootAnchorWorldPosition.z - expectedAnchor.y) <= 0.001f;
        }

        /// <summary>
        /// A placement that lacks a root-anchor proof is counted both as a blocked missing
        /// validation and as a mesh-guard block, then passed to the general mesh-guard counter with
        /// both flags set.
        /// </summary>
        private void RegisterRootMissingMeshGuardReject(ForestPlacementKind kind)
        {
            _rootAnchorMissingValidationBlocked++;
            _treeCardMeshGuardBlockedRootMissing++;
            RegisterMeshGuardReject(kind, true, true);
        }

        /// <summary>
        /// Returns the wrap-aware gap between two angles, in the range 0..π. For example, a=0.1 and
        /// b=2π-0.1 give a raw delta of 2π-0.2, and the smaller way round is 0.2.
        /// </summary>
        private static float AngularDifferenceRadians(float a, float b)
        {
            float full = Mathf.PI * 2f;
            float delta = Mathf.Abs(a - b) % full;
            return Mathf.Min(delta, full - delta);
        }

        /// <summary>
        /// Probes the ground halfway between (x,z) and each footprint offset, skipping offsets[0].
        /// It stops at the first sample that fails. A true result means the footprint crosses water
        /// or lacks support, and reason says which. Reason can be UncertainSupport even when false
        /// is returned (when a sample cannot be built and fail-closed is off), so callers should go
        /// by the return value. Empty or one-element offset arrays return false.
        /// </summary>
        private bool HasWaterBetweenFootprintSamples(
            Heightmap.Biome biome,
            float x,
            float z,
            Vector2[] offsets,
            float distance,
            float waterLevel,
            out GroundRejectReason reason)
        {
            reason = GroundRejectReason.None;
            for (int i = 1; i < offsets.Length; i++)
            {
                // Example: an offset of (4,-2) from (100,50) is probed at (102,49).
                float sampleX = x + offsets[i].x * 0.5f;
                float sampleZ = z + offsets[i].y * 0.5f;
                VisibleGroundSupportSample visibleSample;
                if (!TryBuildVisibleGroundSupportSample(biome, sampleX, sampleZ, distance, waterLevel, out visibleSample))
                {
                    reason = GroundRejectReason.UncertainSupport;
                    return _failClosedIfSupportUncertain.Value;
                }
                // When strict support is required, a sample that is present but not exact counts
                // as unsupported, even though it is not water.
                if (RequiresExactVisibleLandSupport(distance) && !visibleSample.ExactSupport)
                {
                    reason = GroundRejectReason.UncertainSupport;
                    return true;
                }
                if (visibleSample.WaterCovered || !visibleSample.AboveVisibleWater)
                {
                    reason = GroundRejectReason.CoastlineEdge;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The master switch is checked first. Then each kind has its own setting. TreeCard, and
        /// any kind not listed, uses the tree-card setting.
        /// </summary>
        private bool GroundLockApplies(ForestPlacementKind kind)
        {
            if (!_enableCardGroundLock.Value)
            {
                return false;
            }
            if (kind == ForestPlacementKind.ProxyMass)
            {
                return _applyGroundLockToProxyForests.Value;
            }
            if (kind == ForestPlacementKind.CanopyCard)
            {
                return _applyGroundLockToCanopyCards.Value;
            }
            if (kind == ForestPlacementKind.FillCard)
            {
                return _applyGroundLockToFillCards.Value;
            }
            if (kind == ForestPlacementKind.BiomeCard)
            {
                return _applyGroundLockToBiomeCards.Value;
            }
            return _applyGroundLockToTreeCards.Value;
        }

        /// <summary>
        /// Any of the three global strict settings forces exact support at every distance.
        /// Otherwise exact support is needed only beyond the native exclusion radius, and only when
        /// a distant-card setting asks for it.
        /// </summary>
        private bool RequiresExactVisibleLandSupport(float distance)
        {
            if (_failClosedIfSupportUncertain.Value
                || _rejectIfTerrainSupportUncertain.Value
                || _rejectAnyFootprintSampleUnsupported.Value)
            {
                return true;
            }
            if (distance > NativeExclusionRadius())
            {
                if (_distantCardsRequireExactVisibleLandSupport.Value || _rejectDistantUnsupportedCards.Value)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Swamps use the larger of their two water clearances. For example, settings of 0.3 and
        /// 0.5 give 0.5. Other biomes use the global value.
        /// </summary>
        private float MinimumBaseAboveWaterForBiome(Heightmap.Biome biome)
        {
            if (IsSwampBiome(biome))
            {
                return Mathf.Max(_swampMinimumBaseAboveWater.Value, _swampMinimumLandAboveWater.Value);
            }
            return _minimumBaseAboveWater.Value;
        }

        /// <summary>
        /// This overload stores the reason in _lastNoFloatRejectReason, while the overload below
        /// returns it inside a fresh invalid result and leaves that field untouched. Both count the
        /// reject and return false.
        /// </summary>
        private bool RejectNoFloatingPlacement(ForestPlacementKind kind, GroundRejectReason reason)
        {
            _lastNoFloatRejectReason = reason;
            RegisterNoFloatingReject(kind, reason);
            return false;
        }

        private bool RejectNoFloatingPlacement(ForestPlacementKind kind, GroundRejectReason reason, out PlacementValidationResult validation)
        {
            validation = PlacementValidationResult.Invalid(kind, reason);
            RegisterNoFloatingReject(kind, reason);
            return false;
        }

        /// <summary>
        /// Picks one base height from the first count ground samples. The samples are sorted in a
        /// copy, so the caller's array keeps its order. With no samples it returns 0, and with one
        /// sample it returns that sample unchanged.
        /// </summary>
        private static float SupportedBaseHeight(float[] grounds, int count, CardBaseHeightMode mode)
        {
            if (count <= 0)
            {
                return 0f;
            }
            if (count == 1)
            {
                return grounds[0];
            }
            float[] sorted = new float[count];
            Array.Copy(grounds, sorted, count);
            Array.Sort(sorted, 0, count);
            if (mode == CardBaseHeightMode.LowestSupportedGround)
            {
                return sorted[0];
            }
            if (mode == CardBaseHeightMode.LowerMiddleSupportedGround)
            {
                // The lower-middle mode takes the index floor(count ×
                // BlackForestStandardCellFractionThreshold), clamped into the array. For example,
                // if that product is 1.6, index 1 is used.
                int lowerIndex = Mathf.Clamp(Mathf.FloorToInt(count * BlackForestStandardCellFractionThreshold), 0, count - 1);
                return sorted[lowerIndex];
            }
            // The default mode is the median. For example, [3,1,2,5] sorts to [1,2,3,5] and gives
            // (2+3)/2 = 2.5.
            int middleIndex = count / 2;
            if ((count % 2) != 0)
            {
                return sorted[middleIndex];
            }
            return (sorted[middleIndex - 1] + sorted[middleIndex]) * 0.5f;
        }

        /// <summary>
        /// Canopy and fill cards share the canopy counter. Tree, biome and any other kind use the
        /// tree counter.
        /// </summary>
        private void RegisterGroundLockRejectByKind(ForestPlacementKind kind)
        {
            if (kind == ForestPlacementKind.ProxyMass)
            {
                _groundLockRejectedProxy++;
                return;
            }
            if (kind == ForestPlacementKind.CanopyCard || kind == ForestPlacementKind.FillCard)
            {
                _groundLockRejectedCanopy++;
                return;
            }
            _groundLockRejectedTree++;
        }

        /// <summary>
        /// Records one no-floating reject at several levels: tree-biome kinds, swamp detail,
        /// overall reason, kind, ground-lock-by-kind, and finally the ground gate with the
        /// collapsed reason. A single call can therefore increment six or more counters.
        /// </summary>
        private void RegisterNoFloatingReject(ForestPlacementKind kind, GroundRejectReason reason)
        {
            if (IsTreeBiomeKind(kind))
            {
                _treeBiomeRejectedNoFloating++;
                if (reason == GroundRejectReason.BelowWater || reason == GroundRejectReason.Water)
                {
                    _treeBiomeRejectedBelowWater++;
                }
                else if (reason == GroundRejectReason.VisibleLandRatio || reason == GroundRejectReason.CoastlineEdge)
                {
                    _treeBiomeRejectedVisibleLandRatio++;
                }
            }
            // The swamp test uses the stored _lastValidationBiome, not a parameter, so that field
            // must already describe the candidate being rejected.
            if (IsSwampBiome(_lastValidationBiome))
            {
                if (reason == GroundRejectReason.BelowWater || reason == GroundRejectReason.Water)
                {
                    _swampRejectedWater++;
                }
                else if (reason == GroundRejectReason.VisibleLandRatio)
                {
                    _swampRejectedVisibleLandRatio++;
                }
                else if (reason == GroundRejectReason.CoastlineEdge)
                {
                    _swampRejectedCoastline++;
                }
                else if (reason == GroundRejectReason.UncertainSupport || reason == GroundRejectReason.Unsupported)
                {
                    _swampRejectedSupport++;
                }
                else if (reason == GroundRejectReason.FinalFloating)
                {
                    _swampRejectedFinalFloating++;
                }
            }
            if (reason == GroundRejectReason.BelowWater || reason == GroundRejectReason.Water)
            {
                _noFloatRejectedBelowWater++;
            }
            else if (reason == GroundRejectReason.VisibleLandRatio)
            {
                _noFloatRejectedVisibleLandRatio++;
            }
            else if (reason == GroundRejectReason.CoastlineEdge)
            {
                _noFloatRejectedCoastlineEdge++;
            }
            else if (reason == GroundRejectReason.UncertainSupport || reason == GroundRejectReason.Unsupported)
            {
                _noFloatRejectedUncertainSupport++;
                _groundLockRejectedDistantUnsupported++;
            }
            else if (reason == GroundRejectReason.FinalFloating)
            {
                _noFloatRejectedFinalFloating++;
                _groundLockRejectedFloat++;
            }
            if (kind == ForestPlacementKind.ProxyMass)
            {
                _noFloatRejectedProxyMass++;
            }
            else if (kind == ForestPlacementKind.CanopyCard)
            {
                _noFloatRejectedCanopy++;
            }
            else if (kind == ForestPlacementKind.FillCard)
            {
                // Fill cards are tallied in the fill-duplicate counter. The final else covers
                // TreeCard, BiomeCard and any other kind.
                _noFloatRejectedFillDuplicate++;
            }
            else
            {
                _noFloatRejectedTreeBiome++;
            }
            RegisterGroundLockRejectByKind(kind);
            RegisterGroundGateReject(kind, CollapseNoFloatingReason(reason));
        }

        private static bool IsTreeBiomeKind(ForestPlacementKind kind)
        {
            return kind == ForestPlacementKind.TreeCard || kind == ForestPlacementKind.BiomeCard;
        }

        /// <summary>
        /// Folds detailed reasons into the coarser ground-gate set. BelowWater, VisibleLandRatio
        /// and CoastlineEdge become Water, UncertainSupport becomes Unsupported, and FinalFloating
        /// becomes HeightMismatch. Any other value passes through unchanged.
        /// </summary>
        private static GroundRejectReason CollapseNoFloatingReason(GroundRejectReason reason)
        {
            if (reason == GroundRejectReason.BelowWater
                || reason == GroundRejectReason.VisibleLandRatio
                || reason == GroundRejectReason.CoastlineEdge)
            {
                return GroundRejectReason.Water;
            }
            if (reason == GroundRejectReason.UncertainSupport)
            {
                return GroundRejectReason.Unsupported;
            }
            if (reason == GroundRejectReason.FinalFloating)
            {
                return GroundRejectReason.HeightMismatch;
            }
            return reason;
        }

        /// <summary>
        /// Beyond the native radius, exact support means far terrain is on and the tile covering
        /// the point is loaded with a mesh. Inside that radius, or when the setting is off, support
        /// is assumed.
        /// </summary>
        private bool HasExactTerrainSupportAt(float worldX, float worldZ, float distance)
        {
            if (!_requireExactFootprintTerrainSupport.Value)
            {
                return true;
            }
            if (distance <= NativeExclusionRadius())
            {
                return true;
            }
            if (!_enableFarTerrain.Value)
            {
                return false;
            }
            float tileSize = FarTerrainTileSize();
            // FloorToInt keeps negative coordinates in the correct tile. For example, with a tile
            // size of 64, worldX -10 maps to tile -1, not 0.
            int tileX = Mathf.FloorToInt(worldX / tileSize);
            int tileZ = Mathf.FloorToInt(worldZ / tileSize);
            TerrainTile tile;
            return _terrainTiles.TryGetValue(TileKey(tileX, tileZ), out tile) && tile != null && tile.Mesh != null;
        }

        /// <summary>
        /// Reads the height from the tile's vertex grid of (resolution+1)² values, stored row by
        /// row along Z. It needs HeightGrid but not Mesh, unlike HasExactTerrainSupportAt. It fails
        /// when the tile is not cached.
        /// </summary>
        private bool TrySampleFarTerrainMeshHeight(float worldX, float worldZ, out float height)
        {
            height = 0f;
            float tileSize = FarTerrainTileSize();
            int tileX = Mathf.FloorToInt(worldX / tileSize);
            int tileZ = Mathf.FloorToInt(worldZ / tileSize);
            TerrainTile tile;
            if (!_terrainTiles.TryGetValue(TileKey(tileX, tileZ), out tile) || tile == null || tile.HeightGrid == null || tile.GridResolution <= 0)
            {
                return false;
            }
            int resolution = tile.GridResolution;
            int stride = resolution + 1;
            float tileMinX = tileX * tileSize;
            float tileMinZ = tileZ * tileSize;
            // Example: with a tile size of 64 and resolution 4, a point 40 units into the tile
            // gives gridX 2.5, cellX 2 and localX 0.5. A point on the far edge is clamped into the
            // last cell with a local value of 1.
            float gridX = Mathf.Clamp((worldX - tileMinX) / tileSize * resolution, 0f, resolution);
            float gridZ = Mathf.Clamp((worldZ - tileMinZ) / tileSize * resolution, 0f, resolution);
            int cellX = Mathf.Clamp(Mathf.FloorToInt(gridX), 0, resolution - 1);
            int cellZ = Mathf.Clamp(Mathf.FloorToInt(gridZ), 0, resolution - 1);
            float localX = gridX - cellX;
            float localZ = gridZ - cellZ;
            float[] grid = tile.HeightGrid;
            float h00 = grid[cellZ * stride + cellX];
            float h10 = grid[cellZ * stride + cellX + 1];
            float h01 = grid[(cellZ + 1) * stride + cellX];
            float h11 = grid[(cellZ + 1) * stride + cellX + 1];
            // Each cell is split along the diagonal from (1,0) to (0,1), and each half is
            // interpolated as a plane through its three corners. At localX=localZ=1 the upper
            // formula gives exactly h11, and at (1,0) the lower formula gives h10.
            if (localX + localZ <= 1f)
            {
                height = h00 + (h01 - h00) * localZ + (h10 - h00) * localX;
            }
            else
            {
                height = h10 + (localX + localZ - 1f) * (h11 - h10) + (1f - localX) * (h01 - h10);
            }
            return true;
        }

        /// <summary>
        /// Always returns true. The source string and counters record which path supplied the
        /// height. The far mesh is used only when far terrain is on and the point is beyond the
        /// native radius, and a failed mesh lookup falls back to the provider height.
        /// </summary>
        private bool TryResolveRenderedGroundY(float worldX, float worldZ, float distance, float providerGroundY, out float groundY, out string source)
        {
            if (_enableFarTerrain != null && _enableFarTerrain.Value && distance > NativeExclusionRadius())
            {
                float meshHeight;
                if (TrySampleFarTerrainMeshHeight(worldX, worldZ, out meshHeight))
                {
                    groundY = meshHeight;
                    source = "FarTerrainMesh";
                    _renderedGroundSourceFarMeshCount++;
                    return true;
                }
                groundY = providerGroundY;
                source = "ProviderFallback";
                _renderedGroundSourceProviderFallbackCount++;
                return true;
            }
            groundY = providerGroundY;
            source = "NativeHeightmap";
            _renderedGroundSourceNativeCount++;
            return true;
        }

        private static bool IsMountainBiomeB(Heightmap.Biome biome)
        {
            // A biome counts as mountain if either the Mountain or the DeepNorth flag is set.
            return (biome & Heightmap.Biome.Mountain) != 0 || (biome & Heightmap.Biome.DeepNorth) != 0;
        }

        private static bool IsPlainsBiomeB(Heightmap.Biome biome)
        {
            // Tests the biome's integer bits against the constant ForestCoverageSectorCount. Any
            // shared bit counts as plains.
            return ((int)biome & ForestCoverageSectorCount) != 0;
        }

        /// <summary>
        /// AshLands or Ocean forces 0 before any other flag is considered. A biome whose cards are
        /// disabled also returns 0 instead of falling through to the mixed floor. Only biomes that
        /// match none of the tests use the mixed floor.
        /// </summary>
        private float BiomeCandidateDensityFloor(Heightmap.Biome biome)
        {
            if ((biome & Heightmap.Biome.AshLands) != 0 || (biome & Heightmap.Biome.Ocean) != 0)
            {
                return 0f;
            }
            if (IsSwampBiome(biome))
            {
                if (!_enableSwampTreeCards.Value)
                {
                    return 0f;
                }
                return SwampCandidateDensityFloor();
            }
            if (IsMountainBiomeB(biome))
            {
                if (!_enableMountainTreeCards.Value)
                {
                    return 0f;
                }
                return MountainCandidateDensityFloor();
            }
            if (IsPlainsBiomeB(biome))
            {
                if (!_enablePlainsSparseTreeCards.Value)
                {
                    return 0f;
                }
                return PlainsCandidateDensityFloor();
            }
            return MixedCandidateDensityFloor();
        }

        /// <summary>
        /// Builds a log line showing the old density settings in round-trip, culture-independent
        /// form. Any entry that is not bound prints "n/a".
        /// </summary>
        private string LegacyBiomeDensitySettingsSummary()
        {
            return "Swamp=" + (_swampTreeDensityMultiplier != null ? _swampTreeDensityMultiplier.Value.ToString("R", CultureInfo.InvariantCulture) : "n/a")
                + ", SwampNear=" + (_swampNearCardDensityMultiplier != null ? _swampNearCardDensityMultiplier.Value.ToString("R", CultureInfo.InvariantCulture) : "n/a")
                + ", SwampMid=" + (_swampMidCardDensityMultiplier != null ? _swampMidCardDensityMultiplier.Value.ToString("R", CultureInfo.InvariantCulture) : "n/a")
                + ", Mountain=" + (_mountainTreeDensityMultiplier != null ? _mountainTreeDensityMultiplier.Value.ToString("R", CultureInfo.InvariantCulture) : "n/a")
                + ", Plains=" + (_plainsTreeDensityMultiplier != null ? _plainsTreeDensityMultiplier.Value.ToString("R", CultureInfo.InvariantCulture) : "n/a")
                + " (all ignored)";
        }

        /// <summary>
        /// The mountain slope limit replaces the hard limit only when mountain cards are enabled.
        /// </summary>
        private float BiomeMaxSlope(Heightmap.Biome biome)
        {
            if (IsMountainBiomeB(biome) && _enableMountainTreeCards.Value)
            {
                return _mountainMaximumSlope.Value;
            }
            return _hardSlopeRejectionThreshold.Value;
        }

        /// <summary>
        /// Only swamp and mountain scale the footprint, and only while their cards are enabled.
        /// Every other case uses 1.
        /// </summary>
        private float FootprintRadiusScale(Heightmap.Biome biome)
        {
            if (IsSwampBiome(biome) && _enableSwampTreeCards.Value)
            {
                return _swampFootprintRadiusScale.Value;
            }
            if (IsMountainBiomeB(biome) && _enableMountainTreeCards.Value)
            {
                return _mountainFootprintRadiusScale.Value;
            }
            return 1f;
        }

        /// <summary>
        /// Uses the same gating as the footprint scale. Plains and mixed biomes use the global
        /// height-difference limit.
        /// </summary>
        private float MaxFootprintHeightDiffForBiome(Heightmap.Biome biome)
        {
            if (IsSwampBiome(biome) && _enableSwampTreeCards.Value)
            {
                return _swampMaxFootprintHeightDiff.Value;
            }
            if (IsMountainBiomeB(biome) && _enableMountainTreeCards.Value)
            {
                return _mountainMaxFootprintHeightDiff.Value;
            }
            return _maxFootprintHeightDifference.Value;
        }

        /// <summary>
        /// Sinking is clamped so it can never raise a card. For example, a setting of 0.4 gives 0
        /// and -0.3 gives -0.3. Unlike the size lookups, this one is not gated by the biome's
        /// enable setting.
        /// </summary>
        private float BiomeSinkIntoGround(Heightmap.Biome biome)
        {
            if (IsSwampBiome(biome) && _swampSinkIntoGround != null)
            {
                return Mathf.Min(0f, _swampSinkIntoGround.Value);
            }
            if (IsMountainBiomeB(biome) && _mountainSinkIntoGround != null)
            {
                return Mathf.Min(0f, _mountainSinkIntoGround.Value);
            }
            return 0f;
        }

        /// <summary>
        /// Adds the global adjustment (-0.2 if its entry is unbound) to exactly one per-biome term.
        /// The term is chosen in the order swamp, mountain, plains, BlackForest, mixed. For
        /// example, -0.2 plus a swamp value of 0.1 gives -0.1.
        /// </summary>
        private float VerticalAdjustmentForBiome(Heightmap.Biome biome)
        {
            float globalAdjust = _treeCardVerticalAdjustment != null ? _treeCardVerticalAdjustment.Value : -0.2f;
            float perBiome;
            if (IsSwampBiome(biome))
            {
                perBiome = _swampVerticalAdjustmentFinal != null ? _swampVerticalAdjustmentFinal.Value : 0f;
            }
            else if (IsMountainBiomeB(biome))
            {
                perBiome = _mountainVerticalAdjustmentFinal != null ? _mountainVerticalAdjustmentFinal.Value : 0f;
            }
            else if (IsPlainsBiomeB(biome))
            {
                perBiome = _plainsVerticalAdjustmentFinal != null ? _plainsVerticalAdjustmentFinal.Value : 0f;
            }
            else if ((biome & Heightmap.Biome.BlackForest) != 0)
            {
                perBiome = _blackForestVerticalAdjustment != null ? _blackForestVerticalAdjustment.Value : 0f;
            }
            else
            {
                perBiome = _mixedVerticalAdjustment != null ? _mixedVerticalAdjustment.Value : 0f;
            }
            return globalAdjust + perBiome;
        }

        /// <summary>
        /// Returns the rendered ground height plus the biome's vertical adjustment. It reports
        /// invalid, with 0, when there is no provider, the sample fails, or the point is water or
        /// ocean. The ocean test uses the sampled biome, while the adjustment uses the biome passed
        /// in.
        /// </summary>
        private float SampleSlopeAwareGroundY(float x, float z, float distance, Heightmap.Biome biome, out bool valid)
        {
            valid = false;
            if (_provider == null)
            {
                return 0f;
            }
            WorldSurfaceSample sample;
            if (!_provider.TrySample(x, z, out sample) || !sample.Valid)
            {
                return 0f;
            }
            if (sample.IsWaterOrOcean || (sample.Biome & Heightmap.Biome.Ocean) != 0)
            {
                return 0f;
            }
            float renderedGroundY;
            string renderedSource;
            TryResolveRenderedGroundY(x, z, distance, sample.GroundY, out renderedGroundY, out renderedSource);
            valid = true;
            return renderedGroundY + VerticalAdjustmentForBiome(biome);
        }

        /// <summary>
        /// Measures how a card's bottom edge meets the ground. Five points are sampled along the
        /// width axis (cos, sin), which is the same side axis used by the root-anchor check.
        /// Mountain cards add two points across it. Positive error means the edge floats, and
        /// negative means it is buried. Any invalid sample returns false, leaving all three outputs
        /// at float.MaxValue.
        /// </summary>
        private bool EvaluateVisibleEdgeGrounding(
            float x,
            float z,
            float width,
            float angle,
            Heightmap.Biome biome,
            float bottomY,
            float distance,
            bool isMountainCard,
            out float maxFloatError,
            out float maxBurialError,
            out float variation)
        {
            maxFloatError = float.MaxValue;
            maxBurialError = float.MaxValue;
            variation = float.MaxValue;
            if (_provider == null)
            {
                return false;
            }
            // The 0.1 floor keeps the five samples at distinct points even for zero or negative
            // widths.
            float halfWidth = Mathf.Max(0.1f, width * 0.5f);
            float cos = Mathf.Cos(angle);
            float sin = Mathf.Sin(angle);
            float minY = float.MaxValue;
            float maxY = float.MinValue;
            // The worst errors start at 0, so both reported errors are never negative.
            float worstFloat = 0f;
            float worstBurial = 0f;
            int count = 0;
            float[] edgeOffsets = new float[] { -halfWidth, -halfWidth * 0.5f, 0f, halfWidth * 0.5f, halfWidth };
            for (int i = 0; i < edgeOffsets.Length; i++)
            {
                float sampleX = x + cos * edgeOffsets[i];
                float sampleZ = z + sin * edgeOffsets[i];
                bool valid;
                float supportY = SampleSlopeAwareGroundY(sampleX, sampleZ, distance, biome, out valid);
                if (!valid)
                {
                    return false;
                }
                minY = Mathf.Min(minY, supportY);
                maxY = Mathf.Max(maxY, supportY);
                float error = bottomY - supportY;
                if (error > worstFloat)
                {
                    worstFloat = error;
                }
                if (-error > worstBurial)
                {
                    worstBurial = -error;
                }
                count++;
            }
            if (isMountainCard)
            {
                float perpX = -sin;
                float perpZ = cos;
                // Example: a width of 10 gives halfWidth 5 and side offset min(1.5, 2) = 1.5.
                float sideOffset = Mathf.Min(1.5f, halfWidth * 0.4f);
                float[] sideOffsets = new float[] { -sideOffset, sideOffset };
                for (int j = 0; j < sideOffsets.Length; j++)
                {
                    float sampleX = x + perpX * sideOffsets[j];
                    float sampleZ = z + perpZ * sideOffsets[j];
                    bool valid;
                    float supportY = SampleSlopeAwareGroundY(sampleX, sampleZ, distance, biome, out valid);
                    if (!valid)
                    {
                        return false;
                    }
                    minY = Mathf.Min(minY, supportY);
                    maxY = Mathf.Max(maxY, supportY);
                    float error = bottomY - supportY;
                    if (error > worstFloat)
                    {
                        worstFloat = error;
                    }
                    if (-error > worstBurial)
                    {
                        worstBurial = -error;
                    }
                    count++;
                }
            }
            if (count == 0)
            {
                return false;
            }
            // Example: with bottomY 10 and grounds of 9.5 and 10.3, float is 0.5, burial is 0.3
            // and variation is 0.8.
            maxFloatError = worstFloat;
            maxBurialError = worstBurial;
            variation = maxY - minY;
            return true;
        }

        /// <summary>
        /// A biome's height multiplier applies only while that biome's cards are enabled. Otherwise
        /// the result is 1.
        /// </summary>
        private float BiomeCardHeightMultiplier(Heightmap.Biome biome)
        {
            if (IsSwampBiome(biome) && _enableSwampTreeCards.Value)
            {
                return _swampTreeHeightMultiplier.Value;
            }
            if (IsMountainBiomeB(biome) && _enableMountainTreeCards.Value)
            {
                return _mountainTreeHeightMultiplier.Value;
            }
            if (IsPlainsBiomeB(biome) && _enablePlainsSparseTreeCards.Value)
            {
                return _plainsTreeHeightMultiplier.Value;
            }
            return 1f;
        }

        /// <summary>
        /// Uses the same gating and order as the height multiplier.
        /// </summary>
        private float BiomeCardWidthMultiplier(Heightmap.Biome biome)
        {
            if (IsSwampBiome(biome) && _enableSwampTreeCards.Value)
            {
                return _swampTreeWidthMultiplier.Value;
            }
            if (IsMountainBiomeB(biome) && _enableMountainTreeCards.Value)
            {
                return _mountainTreeWidthMultiplier.Value;
            }
            if (IsPlainsBiomeB(biome) && _enablePlainsSparseTreeCards.Value)
            {
                return _plainsTreeWidthMultiplier.Value;
            }
            return 1f;
        }

        /// <summary>
        /// The proxy limit wins regardless of biome. The swamp and plains limits apply even when
        /// their cards are disabled, while the mountain limit applies only when mountain cards are
        /// enabled. Unbound entries use the built-in defaults. For example, width 50 in BlackForest
        /// with the default limit gives 46, and width 0.2 gives 0.5.
        /// </summary>
        private float ClampGroundCardWidth(float width, Heightmap.Biome biome, ForestPlacementKind kind)
        {
            float biomeMax;
            if (kind == ForestPlacementKind.ProxyMass)
            {
                biomeMax = _maximumProxyGroundMassWidth != null ? _maximumProxyGroundMassWidth.Value : 12f;
            }
            else if (IsSwampBiome(biome))
            {
                biomeMax = _maximumSwampGroundCardWidth != null ? _maximumSwampGroundCardWidth.Value : 10f;
            }
            else if (IsPlainsBiomeB(biome))
            {
                biomeMax = _maximumPlainsGroundCardWidth != null ? _maximumPlainsGroundCardWidth.Value : 10f;
            }
            else if (IsMountainBiomeB(biome) && _enableMountainTreeCards.Value)
            {
                biomeMax = _maximumMountainGroundCardWidth != null ? _maximumMountainGroundCardWidth.Value : 34f;
            }
            else if ((biome & Heightmap.Biome.BlackForest) != 0)
            {
                biomeMax = _maximumBlackForestGroundCardWidth != null ? _maximumBlackForestGroundCardWidth.Value : 46f;
            }
            else
            {
                biomeMax = _maximumStandardGroundCardWidth != null ? _maximumStandardGroundCardWidth.Value : 12f;
            }
            return Mathf.Min(Mathf.Max(0.5f, width), Mathf.Max(0.5f, biomeMax));
        }

        /// <summary>
        /// Uses the same biome order as RegisterRootBiomeOutcome, so candidate and root-outcome
        /// counts are grouped the same way.
        /// </summary>
        private void CountBiomeCandidate(Heightmap.Biome biome)
        {
            if (IsSwampBiome(biome))
            {
                _swampCandidates++;
                return;
            }
            if (IsMountainBiomeB(biome))
            {
                _mountainCandidates++;
                return;
            }
            if (IsPlainsBiomeB(biome))
            {
                _plainsCandidates++;
                return;
            }
            _mixedCandidates++;
        }

        /// <summary>
        /// Unlike the candidate count, a biome that matches none of the three tests increments no
        /// counter here.
        /// </summary>
        private void CountBiomeAccepted(Heightmap.Biome biome)
        {
            if (IsSwampBiome(biome))
            {
                _swampAccepted++;
                return;
            }
            if (IsMountainBiomeB(biome))
            {
                _mountainAccepted++;
                return;
            }
            if (IsPlainsBiomeB(biome))
            {
                _plainsAccepted++;
            }
        }
    }
}
