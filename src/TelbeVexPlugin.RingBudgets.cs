/*
 * Turns configuration entries into distances, sizes and plane budgets, falling back to fixed
 * defaults or to the active quality preset's profile when an entry is missing or out of range.
 * Space around the build anchor is split into distance rings (Handoff, Near, Mid, Far, Horizon) by
 * RingBoundaries. Ring and coverage-sector membership of built tiles and queued add jobs feeds
 * per-ring counters in shared arrays, and those counters decide whether a ring's primary coverage
 * is complete. Completion in turn gates reinforcement jobs and how much unused tree and canopy
 * budget one ring may take from the others. UpdateRingSectorCoverageState must run before
 * RingPrimaryCoverageComplete is read, since the completion check only reads the arrays it fills.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace TelbeVex
{
    public sealed partial class TelbeVexPlugin : BaseUnityPlugin
    {

        /// <summary>
        /// Uses PrimaryCoverageCellSize when the setting is missing, then clamps the value between
        /// 4 and NormalForestChunkSize().
        /// </summary>
        private float BoundaryTreelineChunkSize()
        {
            float configured = _nativeTreelineBoundaryChunkSize != null
                ? _nativeTreelineBoundaryChunkSize.Value
                : PrimaryCoverageCellSize;

            return Mathf.Clamp(configured, 4f, NormalForestChunkSize());
        }

        // Cap how often the anchor is allowed to chase the camera, because each
        // occurrence forces a forest-card ring rebuild.
        private float ContinuityRebuildDistance()
        {
            // A missing setting gives 64, and any configured value below 64 is raised to 64.
            return Mathf.Max(64f, _continuityRebuildDistance != null ? _continuityRebuildDistance.Value : 64f);
        }

        // A hard floor on how soon after the previous sync the anchor may
        // move again.
        private float EffectiveMinimumMovementSyncIntervalSeconds()
        {
            float movementInterval = _minimumMovementSyncIntervalSeconds != null
                ? _minimumMovementSyncIntervalSeconds.Value
                : BlackForestStandardCellFractionThreshold;

            float maxRate = _maximumMovementSyncsPerSecond != null
                ? _maximumMovementSyncsPerSecond.Value
                : 3f;

            // A rate of zero or below turns the rate floor off. For example, a rate of 3 gives 1/3
            // ≈ 0.333 s, so with a movement interval of 0.5 the result is 0.5.
            float rateInterval = maxRate > 0f ? 1f / maxRate : 0f;

            // Take the larger of the two floors so BOTH the time interval and
            // the syncs-per-second ceiling are honored.
            return Mathf.Max(movementInterval, rateInterval);
        }

        private float ClusterCellSize()
        {
            // Writing the test as !(Value > 0f) also sends NaN to the fallback, along with zero
            // and negative values. Positive values are raised to at least 12.
            if (_clusterCellSize == null || !(_clusterCellSize.Value > 0f))
            {
                return GoldenBlackForestSupportMaximumWidth;
            }

            return Mathf.Max(12f, _clusterCellSize.Value);
        }

        private int MaximumClustersPerTile()
        {
            // A missing, zero or negative setting falls back to a fixed default. Positive values
            // pass through with no upper bound.
            if (_maximumClustersPerTile == null || _maximumClustersPerTile.Value <= 0)
            {
                return 6799;
            }

            return _maximumClustersPerTile.Value;
        }

        private int MaxTreeCardPlanesPerTile()
        {
            // Same rule as the cluster cap: non-positive or missing falls back to the fixed
            // default, and positive values are used unchanged.
            if (_maxTreeCardPlanesPerTile == null || _maxTreeCardPlanesPerTile.Value <= 0)
            {
                return 10945;
            }

            return _maxTreeCardPlanesPerTile.Value;
        }

        private int MaxCanopyPlanesPerTile()
        {
            // Unlike the tree-card cap, a configured value below the default is raised to the
            // default, so this setting can only increase the canopy cap.
            if (_maxCanopyPlanesPerTile == null || _maxCanopyPlanesPerTile.Value <= 0)
            {
                return 9906;
            }

            return Mathf.Max(9906, _maxCanopyPlanesPerTile.Value);
        }

        /// <summary>
        /// The far terrain view distance and the far forest end distance both follow
        /// FinalForestRange, so the two always agree.
        /// </summary>
        private float FarTerrainViewDistance()
        {
            return FinalForestRange();
        }

        private float FarForestStartDistance()
        {
            return EffectiveTreeCardStart();
        }

        private float FarForestEndDistance()
        {
            return FinalForestRange();
        }

        private float FarTerrainTileSize()
        {
            // Default 700, and the tile size never drops below 100.
            return Mathf.Max(100f, _farTerrainTileSize != null ? _farTerrainTileSize.Value : 700f);
        }

        private int FarTerrainMeshResolution()
        {
            // Resolution is taken as configured, with no clamp.
            return _farTerrainMeshResolution != null ? _farTerrainMeshResolution.Value : 26;
        }

        /// <summary>
        /// Thin wrapper that keeps only the limit and discards the diagnostic outputs.
        /// </summary>
        private int MaxTerrainTiles()
        {
            int requested;
            string reason;
            return TerrainTileLimitInfo(out requested, out reason);
        }

        private int MaxForestTiles()
        {
            int requested;
            int roomAfterTerrain;
            string reason;
            return ForestTileLimitInfo(out requested, out roomAfterTerrain, out reason);
        }

        /// <summary>
        /// The requested count comes from the active preset profile when there is one. Otherwise it
        /// is the setting if positive, else 2200. roomAfterTerrain is PanicTileCeiling minus the
        /// terrain tile limit, floored at 0. The result is the smallest of requested, room and
        /// PresetMaximumForestTileCeiling, floored at 0. Example: requested 2200, panic ceiling
        /// 3000, terrain 1200, forest ceiling 2500 gives room 1800 and a result of 1800, with
        /// reason "panic ceiling 3000 - terrain 1200".
        /// </summary>
        private int ForestTileLimitInfo(out int requested, out int roomAfterTerrain, out string limitReason)
        {
            PresetRuntimeProfile profile = ActivePresetProfile();
            requested = profile != null
                ? profile.MaximumForestTiles
                : (_maxForestTiles != null && _maxForestTiles.Value > 0 ? _maxForestTiles.Value : 2200);

            int terrainTiles = MaxTerrainTiles();
            roomAfterTerrain = Mathf.Max(0, PanicTileCeiling() - terrainTiles);
            int forestCeiling = PresetMaximumForestTileCeiling;
            int value = Mathf.Max(0, Mathf.Min(requested, Mathf.Min(roomAfterTerrain, forestCeiling)));

            // value reaches requested only when neither ceiling bound the result. When both
            // ceilings tie and requested exceeds them, the forest slider ceiling is named as the
            // reason.
            if (value >= requested)
            {
                limitReason = "no clamp";
            }
            else if (requested > forestCeiling && forestCeiling <= roomAfterTerrain)
            {
                limitReason = "forest slider ceiling " + forestCeiling.ToString(CultureInfo.InvariantCulture);
            }
            else
            {
                limitReason = "panic ceiling " + PanicTileCeiling().ToString(CultureInfo.InvariantCulture) + " - terrain " + terrainTiles.ToString(CultureInfo.InvariantCulture);
            }

            return value;
        }

        // Global native forest budget.
        private int GlobalTreeCardPlaneBudget()
        {
            // A preset's budget is returned as is, without the non-positive fallback that applies
            // to the setting below.
            PresetRuntimeProfile preset = ActivePresetProfile();
            if (preset != null)
            {
                return preset.GlobalTreeCardPlaneBudget;
            }

            int configured = _globalTreeCardPlaneBudget != null ? _globalTreeCardPlaneBudget.Value : 190000;
            if (configured <= 0)
            {
                configured = 190000;
            }

            return configured;
        }

        // Additional canopy planes have their own global limit.
        private int GlobalCanopyPlaneBudget()
        {
            // Mirrors the tree budget: the preset value wins, and a missing or non-positive
            // setting falls back to 145000.
            PresetRuntimeProfile preset = ActivePresetProfile();
            if (preset != null)
            {
                return preset.GlobalCanopyPlaneBudget;
            }

            int configured = _globalCanopyPlaneBudget != null ? _globalCanopyPlaneBudget.Value : 145000;
            if (configured <= 0)
            {
                configured = 145000;
            }

            return configured;
        }
        /// <summary>
        /// Returns four non-decreasing outer bounds for Handoff, Near, Mid and Far, all capped at
        /// the outer forest range. Handoff spans 350 beyond the treeline handoff. Near, Mid and Far
        /// end at least at 1500, 4000 and 7000. Example: handoff 215 and FinalForestRange 6000 give
        /// 565, 1500, 4000 and 6000, so Horizon holds nothing inside 6000. When FinalForestRange is
        /// below the handoff, all four equal the handoff. The bounds are recomputed on every call.
        /// </summary>
        private float[] RingBoundaries()
        {
            float handoff = NativeTreelineHandoff();
            float outer = Mathf.Max(handoff, FinalForestRange());
            float handoffEnd = Mathf.Min(handoff + 350f, outer);
            float nearEnd = Mathf.Min(Mathf.Max(handoffEnd, 1500f), outer);
            float midEnd = Mathf.Min(Mathf.Max(nearEnd, 4000f), outer);
            float farEnd = Mathf.Min(Mathf.Max(midEnd, 7000f), outer);
            return new float[] { handoffEnd, nearEnd, midEnd, farEnd };
        }

        /// <summary>
        /// Bounds are inclusive, so a distance exactly on a boundary belongs to the inner ring
        /// (1500 with the example bounds is Near). When bounds coincide, the rings between them
        /// stay empty.
        /// </summary>
        private ForestRing RingForDistance(float distance)
        {
            float[] boundaries = RingBoundaries();
            if (distance <= boundaries[0]) return ForestRing.Handoff;
            if (distance <= boundaries[1]) return ForestRing.Near;
            if (distance <= boundaries[2]) return ForestRing.Mid;
            if (distance <= boundaries[3]) return ForestRing.Far;
            return ForestRing.Horizon;
        }

        /// <summary>
        /// Uses the tile's centre in world space, from its index times ContinuityTileSize. Example:
        /// tile (2, -1) with size 64 gives (160, -32).
        /// </summary>
        private int ForestCoverageSectorForTile(int tileX, int tileZ)
        {
            float tileSize = ContinuityTileSize();
            return ForestCoverageSector(
                (tileX + 0.5f) * tileSize,
                (tileZ + 0.5f) * tileSize);
        }

        /// <summary>
        /// Rebuilds the per-ring covered, empty and pending counters from scratch on each call. A
        /// ring/sector cell counts as covered only if at least one built tile holds tree cards
        /// there and the cell is flagged as having valid land. _ringSectorHasValidLand and
        /// _ringValidLandSectors are only read here.
        /// </summary>
        private void UpdateRingSectorCoverageState()
        {
            Array.Clear(_ringCoveredSectors, 0, _ringCoveredSectors.Length);
            Array.Clear(_ringEmptyValidSectors, 0, _ringEmptyValidSectors.Length);
            Array.Clear(_ringPendingPrimaryJobs, 0, _ringPendingPrimaryJobs.Length);
            bool[,] sectorCovered = new bool[ForestRingCount, ForestCoverageSectorCount];

            foreach (ForestTile tile in _forestTiles.Values)
            {
                if (tile == null || tile.TreeCardCount <= 0) continue;
                // Ring membership is measured from the current _buildAnchor, so moving the anchor
                // can shift tiles between rings.
                float distance = FlatDistance(_buildAnchor.x, _buildAnchor.z, tile.Center.x, tile.Center.z);
                int ring = (int)RingForDistance(distance);
                int sector = ForestCoverageSector(tile.Center.x, tile.Center.z);
                if (_ringSectorHasValidLand[ring, sector])
                {
                    sectorCovered[ring, sector] = true;
                }
            }

            for (int ring = 0; ring < ForestRingCount; ring++)
            {
                int covered = 0;
                for (int sector = 0; sector < ForestCoverageSectorCount; sector++)
                {
                    if (_ringSectorHasValidLand[ring, sector] && sectorCovered[ring, sector])
                    {
                        covered++;
                    }
                }
                _ringCoveredSectors[ring] = covered;
                // Floored at zero so a valid-land count below the covered count cannot make the
                // empty count negative.
                _ringEmptyValidSectors[ring] = Mathf.Max(0, _ringValidLandSectors[ring] - covered);
            }

            // Count pending primary jobs and jobs for still-empty valid sectors.
            for (int i = 0; i < _forestAddQueue.Count; i++)
            {
                // Uses the job's stored Distance rather than re-measuring from the current anchor,
                // and the tile-index centre rather than a built tile's Center.
                ForestAddJob job = _forestAddQueue[i];
                int ring = (int)RingForDistance(job.Distance);
                int sector = ForestCoverageSectorForTile(job.X, job.Z);
                // A job counts as pending either because it is flagged primary or because it would
                // fill a valid-land cell that no tree-bearing tile covers yet.
                if ((job.IsPrimaryCoverage || (_ringSectorHasValidLand[ring, sector] && !sectorCovered[ring, sector])))
                {
                    _ringPendingPrimaryJobs[ring]++;
                }
            }
        }

        /// <summary>
        /// True only when the ring has no empty valid sectors, no pending primary jobs and no
        /// pending repair jobs. _ringRepairJobsPending is read here but not updated by this code.
        /// </summary>
        private bool RingPrimaryCoverageComplete(ForestRing ring)
        {
            int r = (int)ring;
            return _ringEmptyValidSectors[r] == 0 && _ringPendingPrimaryJobs[r] == 0 && _ringRepairJobsPending[r] == 0;
        }

        /// <summary>
        /// Short-circuits on the first ring below ForestRingCount that is still incomplete.
        /// </summary>
        private bool PrimaryTreeCoverageComplete()
        {
            for (int ring = 0; ring < ForestRingCount; ring++)
            {
                if (!RingPrimaryCoverageComplete((ForestRing)ring)) return false;
            }
            return true;
        }

        /// <summary>
        /// Rescans every built tile against the current anchor instead of using the cached coverage
        /// arrays, so its answer stays current between refreshes. It returns false when the cell
        /// has no valid land or when any tile with tree cards already sits in the same ring and
        /// sector.
        /// </summary>
        private bool JobTargetsEmptyValidSector(ForestAddJob job)
        {
            int ring = (int)RingForDistance(job.Distance);
            int sector = ForestCoverageSectorForTile(job.X, job.Z);
            if (!_ringSectorHasValidLand[ring, sector]) return false;
            foreach (ForestTile tile in _forestTiles.Values)
            {
                if (tile == null || tile.TreeCardCount <= 0) continue;
                float distance = FlatDistance(_buildAnchor.x, _buildAnchor.z, tile.Center.x, tile.Center.z);
                if ((int)RingForDistance(distance) == ring && ForestCoverageSector(tile.Center.x, tile.Center.z) == sector)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Queues a reinforcement job for each primary-pass-only tile that has no queued job yet,
        /// once that tile's ring has complete primary coverage. Registering the job in
        /// _forestAddJobsByKey makes the ContainsKey check skip the tile on later calls, so it is
        /// queued at most once while the job is outstanding. Jobs carry the current generation
        /// epoch and real time.
        /// </summary>
        private void QueueCoverageReinforcementJobs()
        {
            foreach (KeyValuePair<long, ForestTile> pair in _forestTiles)
            {
                ForestTile tile = pair.Value;
                if (tile == null || !tile.PrimaryPassOnly || _forestAddJobsByKey.ContainsKey(pair.Key)) continue;
                float distance = FlatDistance(_buildAnchor.x, _buildAnchor.z, tile.Center.x, tile.Center.z);
                if (!RingPrimaryCoverageComplete(RingForDistance(distance))) continue;
                ForestAddJob job = new ForestAddJob(tile.TileX, tile.TileZ, pair.Key, distance, _forestGenerationEpoch, Time.realtimeSinceStartup, false);
                job.IsReinforcement = true;
                _forestAddQueue.Add(job);
                _forestAddJobsByKey[pair.Key] = job;
            }
        }

        private float RingTreeShare(ForestRing ring)
        {
            // This reserves a guaranteed share only; controlled redistribution
            // still makes any unused share available to other rings.
            switch (ring)
            {
                // Each share is clamped to 0..1. Nothing here makes the ring shares add up to 1,
                // so reservations can together exceed the global budget.
                case ForestRing.Handoff: return _handoffMinimumTreeBudgetShare != null ? Mathf.Clamp01(_handoffMinimumTreeBudgetShare.Value) : 0.25f;
                case ForestRing.Near: return _nearMinimumTreeBudgetShare != null ? Mathf.Clamp01(_nearMinimumTreeBudgetShare.Value) : DefaultPlainsContinuousCoverage;
                case ForestRing.Mid: return _midMinimumTreeBudgetShare != null ? Mathf.Clamp01(_midMinimumTreeBudgetShare.Value) : DefaultPlainsContinuousCoverage;
                case ForestRing.Far: return _farMinimumTreeBudgetShare != null ? Mathf.Clamp01(_farMinimumTreeBudgetShare.Value) : DefaultPlainsContinuousCoverage;
                default: return _horizonMinimumTreeBudgetShare != null ? Mathf.Clamp01(_horizonMinimumTreeBudgetShare.Value) : 0.15f;
            }
        }

        private float RingCanopyShare(ForestRing ring)
        {
            switch (ring)
            {
                // Canopy shares follow the same per-ring defaults and clamping as tree shares but
                // read their own settings.
                case ForestRing.Handoff: return _handoffMinimumCanopyBudgetShare != null ? Mathf.Clamp01(_handoffMinimumCanopyBudgetShare.Value) : 0.25f;
                case ForestRing.Near: return _nearMinimumCanopyBudgetShare != null ? Mathf.Clamp01(_nearMinimumCanopyBudgetShare.Value) : DefaultPlainsContinuousCoverage;
                case ForestRing.Mid: return _midMinimumCanopyBudgetShare != null ? Mathf.Clamp01(_midMinimumCanopyBudgetShare.Value) : DefaultPlainsContinuousCoverage;
                case ForestRing.Far: return _farMinimumCanopyBudgetShare != null ? Mathf.Clamp01(_farMinimumCanopyBudgetShare.Value) : DefaultPlainsContinuousCoverage;
                default: return _horizonMinimumCanopyBudgetShare != null ? Mathf.Clamp01(_horizonMinimumCanopyBudgetShare.Value) : 0.15f;
            }
        }

        /// <summary>
        /// Sums tree and canopy planes per ring around the current anchor. A primary-pass-only tile
        /// counts all its tree cards as primary. Any other tile counts one card as primary and the
        /// rest as optional. Example: a non-primary tile with 5 cards adds 1 primary and 4
        /// optional, while a primary-only tile with 5 adds 5 primary and 0 optional.
        /// </summary>
        private RingPlaneCounts[] ComputeRingPlaneCounts()
        {
            RingPlaneCounts[] counts = new RingPlaneCounts[ForestRingCount];
            foreach (ForestTile tile in _forestTiles.Values)
            {
                float distance = FlatDistance(_buildAnchor.x, _buildAnchor.z, tile.Center.x, tile.Center.z);
                ForestRing ring = RingForDistance(distance);
                counts[(int)ring].Tree += tile.TreeCardCount;
                counts[(int)ring].Canopy += tile.CanopyCardCount;
                counts[(int)ring].PrimaryTree += tile.PrimaryPassOnly ? tile.TreeCardCount : Mathf.Min(1, tile.TreeCardCount);
                counts[(int)ring].OptionalTree += tile.PrimaryPassOnly ? 0 : Mathf.Max(0, tile.TreeCardCount - 1);
            }
            return counts;
        }

        private bool RingHasPendingWork(ForestRing ring)
        {
            // Ring is taken from each job's stored distance, and the scan stops at the first
            // match.
            for (int i = 0; i < _forestAddQueue.Count; i++)
            {
                if (RingForDistance(_forestAddQueue[i].Distance) == ring)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// With reservation off, the ring gets whatever global budget remains. With it on, the
        /// ring's own headroom is its reserved share minus its current planes. When redistribution
        /// is allowed, the ring may also take remaining budget beyond its own headroom and the
        /// headroom of incomplete rings. Example: global 190000, placed 150000, so 40000 remain;
        /// share 0.25 reserves 47500, current 30000 leaves 17500; incomplete others need 10000.
        /// Redistributable is then 12500, so the result is 30000, or 17500 without redistribution.
        /// </summary>
        private int ComputeRingAwareTreeBudget(ForestRing ring, RingPlaneCounts[] ringCounts)
        {
            int globalBudget = GlobalTreeCardPlaneBudget();
            int total = CountTreeCards();
            int globalRemaining = Mathf.Max(0, globalBudget - total);
            if (_enableRingBudgetReservation == null || !_enableRingBudgetReservation.Value)
            {
                return globalRemaining;
            }

            int reserved = Mathf.RoundToInt(globalBudget * RingTreeShare(ring));
            int current = ringCounts[(int)ring].Tree;
            int ringRemaining = Mathf.Max(0, reserved - current);
            // A missing redistribution setting counts as allowed.
            bool allowRedistribution = _allowUnusedRingBudgetRedistribution == null || _allowUnusedRingBudgetRedistribution.Value;
            if (!allowRedistribution)
            {
                return Mathf.Min(globalRemaining, ringRemaining);
            }

            // Rings whose primary coverage is not yet complete keep their own
            // reservation; only the rest may be redistributed.
            int otherRingsDemand = 0;
            for (int other = 0; other < ForestRingCount; other++)
            {
                ForestRing otherRing = (ForestRing)other;
                if (otherRing == ring || RingPrimaryCoverageComplete(otherRing))
                {
                    continue;
                }

                int otherReserved = Mathf.RoundToInt(globalBudget * RingTreeShare(otherRing));
                otherRingsDemand += Mathf.Max(0, otherReserved - ringCounts[other].Tree);
            }

            int redistributable = Mathf.Max(0, globalRemaining - ringRemaining - otherRingsDemand);
            return Mathf.Min(globalRemaining, ringRemaining + redistributable);
        }

        /// <summary>
        /// Same formula as the tree budget, applied to canopy planes, canopy shares and the canopy
        /// global budget.
        /// </summary>
        private int ComputeRingAwareCanopyBudget(ForestRing ring, RingPlaneCounts[] ringCounts)
        {
            int globalBudget = GlobalCanopyPlaneBudget();
            int total = CountCanopyCards();
            int globalRemaining = Mathf.Max(0, globalBudget - total);
            if (_enableRingBudgetReservation == null || !_enableRingBudgetReservation.Value)
            {
                return globalRemaining;
            }

            int reserved = Mathf.RoundToInt(globalBudget * RingCanopyShare(ring));
            int current = ringCounts[(int)ring].Canopy;
            int ringRemaining = Mathf.Max(0, reserved - current);
            bool allowRedistribution = _allowUnusedRingBudgetRedistribution == null || _allowUnusedRingBudgetRedistribution.Value;
            if (!allowRedistribution)
            {
                return Mathf.Min(globalRemaining, ringRemaining);
            }

            // Same rule as tree budgeting: a reservation protects unfinished
            // work.
            int otherRingsDemand = 0;
            for (int other = 0; other < ForestRingCount; other++)
            {
                ForestRing otherRing = (ForestRing)other;
                if (otherRing == ring || RingPrimaryCoverageComplete(otherRing))
                {
                    continue;
                }

                int otherReserved = Mathf.RoundToInt(globalBudget * RingCanopyShare(otherRing));
                otherRingsDemand += Mathf.Max(0, otherReserved - ringCounts[other].Canopy);
            }

            int redistributable = Mathf.Max(0, globalRemaining - ringRemaining - otherRingsDemand);
            return Mathf.Min(globalRemaining, ringRemaining + redistributable);
        }

        /// <summary>
        /// Compares the reported active plane counts with a fresh recount and keeps a high-water
        /// mark of the larger absolute difference. Example: trees 1000 reported against 990 counted
        /// and canopy 500 against 503 give diffs 10 and -3 and a drift of 10. Returns true only
        /// when both diffs are exactly zero.
        /// </summary>
        private bool ActiveBudgetAccountingOk(out int treeDiff, out int canopyDiff)
        {
            treeDiff = _activeTreePlanesReported - CountTreeCards();
            canopyDiff = _activeCanopyPlanesReported - CountCanopyCards();
            int drift = Mathf.Max(Mathf.Abs(treeDiff), Mathf.Abs(canopyDiff));
            if (drift > _maxBudgetAccountingDriftObserved)
            {
                _maxBudgetAccountingDriftObserved = drift;
            }
            return treeDiff == 0 && canopyDiff == 0;
        }
        /// <summary>
        /// The far clip is kept at least 500 beyond the forest range so the outermost cards stay
        /// inside the camera frustum. It defaults to 12500.
        /// </summary>
        private float CameraFarClip()
        {
            return Mathf.Max(_mainCameraFarClip != null ? _mainCameraFarClip.Value : 12500f, FinalForestRange() + 500f);
        }

        /// <summary>
        /// Any enum value without a case maps to null, which makes budget and tile-limit callers
        /// fall back to their individual settings.
        /// </summary>
        private static PresetRuntimeProfile ProfileForPreset(QualityPreset preset)
        {
            switch (preset)
            {
                case QualityPreset.VeryLow: return VeryLowRuntimeProfile;
                case QualityPreset.Low: return LowRuntimeProfile;
                case QualityPreset.Balanced: return BalancedRuntimeProfile;
                case QualityPreset.Medium: return MediumRuntimeProfile;
                case QualityPreset.High: return HighRuntimeProfile;
                case QualityPreset.Ultra: return UltraRuntimeProfile;
                case QualityPreset.Horizon: return HorizonRuntimeProfile;
                default: return null;
            }
        }

        /// <summary>
        /// A missing preset setting is treated as Horizon.
        /// </summary>
        private PresetRuntimeProfile ActivePresetProfile()
        {
            return ProfileForPreset(_qualityPreset != null ? _qualityPreset.Value : QualityPreset.Horizon);
        }
        private float DetectedNativeTreeViewDistance()
        {
            // Floored at 1 so later distance maths never sees zero or a negative radius.
            return Mathf.Max(1f, _nativeTreeViewDistance);
        }

        private float RawNativeTreelineRadius()
        {
            // A missing mode setting means auto-detect. Both non-detected modes default to 215 and
            // are floored at 1.
            NativeTreelineMode mode = _nativeTreelineMode != null ? _nativeTreelineMode.Value : NativeTreelineMode.AutoDetect;

            if (mode == NativeTreelineMode.ManualCalibrated)
            {
                return Mathf.Max(1f, _nativeTreelineCalibratedRadius != null ? _nativeTreelineCalibratedRadius.Value : 215f);
            }

            if (mode == NativeTreelineMode.DefaultFallback)
            {
                return Mathf.Max(1f, _nativeTreeViewDistanceFallback != null ? _nativeTreeViewDistanceFallback.Value : 215f);
            }

            return DetectedNativeTreeViewDistance();
        }

        private float NativeTreelineHandoff()
        {
            // In CALIBRATED mode use the exact, unpadded raw radius: ring 1
            // must start right where native forest stops. Other modes apply
            // the configured handoff offset.
            if (_nativeTreelineMode != null && _nativeTreelineMode.Value == NativeTreelineMode.ManualCalibrated)
            {
                return Mathf.Max(0f, RawNativeTreelineRadius());
            }

            // The offset may be negative, and the result is floored at 0. Example: raw 215 with an
            // offset of -15 gives 200.
            float offset = _nativeTreelineHandoffOffset != null ? _nativeTreelineHandoffOffset.Value : 0f;
            return Mathf.Max(0f, RawNativeTreelineRadius() + offset);
        }
        private bool ContinuousForestCoverageEnabled()
        {
            // A missing setting counts as enabled.
            return _enableContinuousForestCoverage == null || _enableContinuousForestCoverage.Value;
        }

        /// <summary>
        /// Biome is a flag set and the checks run in a fixed order, so the first matching flag
        /// decides. For example, a value with both BlackForest and Meadows bits gets the Black
        /// Forest target. Swamp is tested first and yields 0 when swamp cards are disabled.
        /// AshLands always yields 0, and an unmatched biome gets 0.5.
        /// </summary>
        private float ContinuousCoverageTargetForBiome(Heightmap.Biome biome)
        {
            if (!ContinuousForestCoverageEnabled()) return 0f;
            if (IsSwampBiome(biome))
            {
                if (_enableSwampTreeCards != null && !_enableSwampTreeCards.Value) return 0f;
                return _continuousSwampCoverage != null ? Mathf.Clamp01(_continuousSwampCoverage.Value) : DefaultSwampContinuousCoverage;
            }
            if ((biome & Heightmap.Biome.BlackForest) != 0)
            {
                return _continuousBlackForestCoverage != null ? Mathf.Clamp01(_continuousBlackForestCoverage.Value) : DefaultBlackForestContinuousCoverage;
            }
            if ((biome & Heightmap.Biome.Meadows) != 0)
            {
                return _continuousMeadowsCoverage != null ? Mathf.Clamp01(_continuousMeadowsCoverage.Value) : DefaultMeadowsContinuousCoverage;
            }
            if ((biome & Heightmap.Biome.Mountain) != 0)
            {
                return _continuousMountainCoverage != null ? Mathf.Clamp01(_continuousMountainCoverage.Value) : DefaultMountainContinuousCoverage;
            }
            if ((biome & Heightmap.Biome.Plains) != 0)
            {
                return _continuousPlainsCoverage != null ? Mathf.Clamp01(_continuousPlainsCoverage.Value) : DefaultPlainsContinuousCoverage;
            }
            if ((biome & Heightmap.Biome.Mistlands) != 0)
            {
                return _continuousMistlandsCoverage != null ? Mathf.Clamp01(_continuousMistlandsCoverage.Value) : 0.7f;
            }
            if ((biome & Heightmap.Biome.AshLands) != 0)
            {
                return 0f;
            }
            if ((biome & Heightmap.Biome.DeepNorth) != 0)
            {
                return _continuousDeepNorthCoverage != null ? Mathf.Clamp01(_continuousDeepNorthCoverage.Value) : 0.5f;
            }

            return 0.5f;
        }

        private float ContinuousCoverageGridRetention(ForestRing ring)
        {
            // Near retains more of the uniform gap grid; Horizon remains
            // intentionally sparser.
            switch (ring)
            {
                // Handoff shares the Near retention setting. All retentions are clamped to 0..1.
                case ForestRing.Handoff:
                case ForestRing.Near:
                    return _continuousNearGridRetention != null ? Mathf.Clamp01(_continuousNearGridRetention.Value) : 1f;
                case ForestRing.Mid:
                    return _continuousMidGridRetention != null ? Mathf.Clamp01(_continuousMidGridRetention.Value) : 1f;
                case ForestRing.Far:
                    return _continuousFarGridRetention != null ? Mathf.Clamp01(_continuousFarGridRetention.Value) : 0.85f;
                default:
                    return _continuousHorizonGridRetention != null ? Mathf.Clamp01(_continuousHorizonGridRetention.Value) : 0.7f;
            }
        }


        /// <summary>
        /// Gap settings are returned unclamped.
        /// </summary>
        private float RingMaximumCoverageGap(ForestRing ring)
        {
            switch (ring)
            {
                case ForestRing.Handoff: return _coverageHandoffMaximumGap != null ? _coverageHandoffMaximumGap.Value : GoldenBlackForestSupportMaximumWidth;
                case ForestRing.Near: return _coverageNearMaximumGap != null ? _coverageNearMaximumGap.Value : GoldenMountainSupportMaximumQuadWidth;
                case ForestRing.Mid: return _coverageMidMaximumGap != null ? _coverageMidMaximumGap.Value : 30f;
                case ForestRing.Far: return _coverageFarMaximumGap != null ? _coverageFarMaximumGap.Value : 42f;
                default: return _coverageHorizonMaximumGap != null ? _coverageHorizonMaximumGap.Value : 60f;
            }
        }

        private bool HandoffFillEnabled()
        {
            return _enableHandoffFill == null || _enableHandoffFill.Value;
        }

        private float HandoffFillBandWidth()
        {
            // Clamped to 64–600, or 350 when the setting is missing.
            return _handoffFillBandWidth != null ? Mathf.Clamp(_handoffFillBandWidth.Value, 64f, 600f) : 350f;
        }

        private float HandoffFillCandidateSpacing()
        {
            // Candidate spacing is trial spacing, not the final maximum gap.
            return _handoffFillCandidateSpacing != null ? Mathf.Clamp(_handoffFillCandidateSpacing.Value, 6f, 40f) : 10f;
        }

        private float HandoffFillMaximumGap()
        {
            // Returned unclamped, with a default of 20.
            return _handoffFillMaximumGap != null ? _handoffFillMaximumGap.Value : 20f;
        }

        /// <summary>
        /// With biome density on, Black Forest gets a fixed 0.92 in place of the configured base
        /// target, and every other biome keeps the base.
        /// </summary>
        private float HandoffFillCoverageTargetForBiome(Heightmap.Biome biome)
        {
            if (!HandoffFillEnabled()) return 0f;
            float baseTarget = _handoffFillMinimumCoverage != null ? Mathf.Clamp01(_handoffFillMinimumCoverage.Value) : 0.85f;
            if (!_handoffFillUsesBiomeDensity.Value) return baseTarget;
            if (IsSwampBiome(biome)) return baseTarget;
            if ((biome & Heightmap.Biome.BlackForest) != 0) return 0.92f;
            return baseTarget;
        }

        private bool HandoffFillEnforcesMaxGapForBiome(Heightmap.Biome biome)
        {
            // Every biome without the Ocean bit enforces the gap limit.
            return (biome & Heightmap.Biome.Ocean) == 0;
        }


        private void RecordHandoffFillGapCandidate(Heightmap.Biome biome, float x, float z)
        {
            _handoffFillBandCandidatesSkippedByChance++;
        }

        private void RecordHandoffFillAcceptedCandidate(Heightmap.Biome biome, float x, float z)
        {
            // While _handoffFillLastRowAcceptedX is NaN, no previous candidate exists and no gap
            // is measured. Example: previous (0, 0) and new (15, 20) give a gap of 25, which
            // exceeds the default 20 and counts one violation. The last position is updated even
            // for ocean biomes.
            if (HandoffFillEnforcesMaxGapForBiome(biome) && !float.IsNaN(_handoffFillLastRowAcceptedX))
            {
                float gap = FlatDistance(x, z, _handoffFillLastRowAcceptedX, _handoffFillLastRowZ);
                if (gap > _handoffFillLargestObservedGap) _handoffFillLargestObservedGap = gap;
                if (gap > HandoffFillMaximumGap()) _handoffFillBandGapViolations++;
            }
            _handoffFillLastRowAcceptedX = x;
            _handoffFillLastRowZ = z;
        }

        private void RecordRingCoverageAcceptedCandidate(ForestRing ring, float nearestCardDistance, bool gapForced)
        {
            if (!gapForced) return;
            int r = (int)ring;
            // float.MaxValue or larger means no nearest card was found, so the ring's maximum gap
            // is recorded as the observed gap.
            float observed = nearestCardDistance >= float.MaxValue ? RingMaximumCoverageGap(ring) : nearestCardDistance;
            if (observed > _ringLargestObservedCoverageGap[r]) _ringLargestObservedCoverageGap[r] = observed;
            _ringCoverageFallbackAccepted[r]++;
        }

        private void RegisterCoverageBiomeAttempt(Heightmap.Biome biome)
        {
        }

        private void ComputeCandidateCardSize(float density, Heightmap.Biome biome, int seed, float distance, out float height, out float width, out int atlasIndex)
        {
            // The base height blends density at 75% with a hash draw at 25%, mapped onto 10–28.
            // Example: density 0.8 and hash 0.4 give 0.7, so 10 + 18 × 0.7 = 22.6. Each hash draw
            // below XORs the seed with a different constant, so height, scale, ratio and atlas
            // choices vary independently for the same seed.
            height = Mathf.Lerp(10f, 28f, Mathf.Clamp01(density * 0.75f + Hash01(seed ^ 1103) * 0.25f));

            // The mountain branch runs only when mountain cards are enabled. Otherwise a mountain
            // biome falls through to the later branches but still gets the mountain width cap
            // further down.
            if (IsMountainBiomeB(biome) && _enableMountainTreeCards.Value)
            {
                float randomMountainScale = Mathf.Lerp(GoldenMountainSupportMinimumRandomScale, GoldenMountainSupportMaximumRandomScale, Hash01(seed ^ 3391));
                height = Mathf.Clamp(height * GoldenMountainSupportHeightMultiplier * randomMountainScale, GoldenBlackForestSupportMaximumWidth, 32f);

                float ratio = Mathf.Lerp(GoldenMountainSupportMinimumRatio, GoldenMountainSupportMaximumRatio, Hash01(seed ^ 4457));
                float measuredMountainWidth = Mathf.Clamp(height * ratio * GoldenMountainSupportWidthMultiplier, 10f, GoldenBlackForestSupportMaximumWidth);

                atlasIndex = ChooseMountainAtlasIndex(seed);

                // The measurement is the visible crown, not the square quad;
                // divide back out by the atlas entry's visible width fraction.
                float visibleMountainWidthFraction =
                    Mathf.Clamp(_mountainAtlasVisibleWidthFraction[atlasIndex], 0.10f, 1f);
                width = measuredMountainWidth / visibleMountainWidthFraction;
            }
            else if ((biome & Heightmap.Biome.BlackForest) != 0)
            {
                // The ring is needed only to pick the Black Forest atlas entry.
                ForestRing ring = RingForDistance(distance);
                float randomForestScale = Mathf.Lerp(
                    _blackForestMinimumRandomScale != null ? _blackForestMinimumRandomScale.Value : 0.9f,
                    _blackForestMaximumRandomScale != null ? _blackForestMaximumRandomScale.Value : 1.25f,
                    Hash01(seed ^ 5531));
                height = Mathf.Clamp(height * GoldenBlackForestSupportHeightMultiplier * randomForestScale, PrimaryCoverageCellSize, 25f);

                float ratio = Mathf.Lerp(GoldenBlackForestSupportMinimumRatio, GoldenBlackForestSupportMaximumRatio, Hash01(seed ^ 6653));
                float measuredForestWidth = Mathf.Clamp(height * ratio * GoldenBlackForestSupportWidthMultiplier, 7f, 15f);
                atlasIndex = ChooseGoldenBlackForestSupportAtlasIndex(seed, ring);
                float visibleFractionForAtlas = Mathf.Clamp(_treeAtlasVisibleWidthFraction[atlasIndex], 0.10f, 1f);
                // As with mountains, the measured crown width is divided by the visible fraction,
                // clamped to 0.1–1. Example: 12 wide with fraction 0.6 gives a 20-wide quad.
                width = measuredForestWidth / visibleFractionForAtlas;
            }
            else
            {
                atlasIndex = ChooseTreeAtlasIndex(biome, seed);
                height = height * BiomeCardHeightMultiplier(biome);
                width = height * Mathf.Lerp(GoldenBlackForestSupportMinimumRatio, GoldenBlackForestSupportMaximumRatio, Hash01(seed ^ 2221)) * BiomeCardWidthMultiplier(biome);
            }

            // The general ground-card clamp runs first, then the biome caps. A biome carrying both
            // mountain and Black Forest flags receives both caps.
            width = ClampGroundCardWidth(width, biome, CardPlacementKindForBiome(biome));
            if (IsMountainBiomeB(biome))
            {
                width = Mathf.Min(width, GoldenMountainSupportMaximumQuadWidth);
            }

            if ((biome & Heightmap.Biome.BlackForest) != 0)
            {
                width = Mathf.Min(width, GoldenBlackForestSupportMaximumWidth);
            }
        }
    }
}
