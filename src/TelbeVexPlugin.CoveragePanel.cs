/*
 * Builds and draws a diagnostics overlay page for the forest card system, and supplies small
 * helpers that this page and other code use. DrawHorizonCoveragePanel first refreshes ring sector
 * coverage and per-ring plane counts. It then classifies the first failing ring into a status
 * line, gathers text from many counters shared on the plugin, and draws each line as a GUI label.
 * Renderer cost is measured live by walking every chunk of every tile and bucketing each renderer
 * by ring, using the chunk centre's flat distance to the build anchor. The formatting helpers
 * return "n/a" when a divisor is zero, and the range helpers clamp config values, falling back to
 * defaults when an entry is unbound.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Rendering;
using Stopwatch = System.Diagnostics.Stopwatch;

namespace TelbeVex
{
    public sealed partial class TelbeVexPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Uses immediate-mode GUI.Box and GUI.Label, so it must run inside Unity's OnGUI. The two
        /// refresh calls come before the ring loop because that loop and the per-ring lines read
        /// the sector arrays and the plane counts.
        /// </summary>
        private void DrawHorizonCoveragePanel()
        {
            // Panel origin in screen pixels. Each label is offset 12 px right and 52 px down from
            // here.
            float x = 12f, y = 12f;
            // The box is a fixed 1380 by 1160 px. With 20 px rows starting 52 px down, rows 0 to
            // 54 fit fully inside it.
            GUI.Box(new Rect(x, y, 1380, 1160f), "New Horizons Treelines v4.6.31 -- Golden Density / Black Forest / Coverage Diagnostics (page 10/10)");
            UpdateRingSectorCoverageState();
            // Indexed by ring number. Each entry carries Tree, Canopy, PrimaryTree and
            // OptionalTree plane counts, used both by the classification and by the per-ring
            // lines.
            RingPlaneCounts[] ringPlaneCounts = ComputeRingPlaneCounts();

            int globalTreeBudget = GlobalTreeCardPlaneBudget();
            int globalCanopyBudget = GlobalCanopyPlaneBudget();
            int liveTreePlanes = CountTreeCards();
            int liveCanopyPlanes = CountCanopyCards();
            int treeDiff;
            int canopyDiff;
            // The two out differences are printed later, in the accounting lines and in the
            // violation message.
            bool budgetAccountingOk = ActiveBudgetAccountingOk(out treeDiff, out canopyDiff);

            string firstCollapse = "none -- ";
            string overallStatus = "HORIZON COVERAGE OK";
            // Walk rings far-to-near (Horizon first): the first ring with pending or built work that fails one of
            // the checks below determines the reported collapse stage.
            for (int r = ForestRingCount - 1; r >= 0; r--)
            {
                // Relies on ForestRing values matching array indices 0 to ForestRingCount-1. The
                // highest index is the Horizon ring, which is why the downward loop goes far to
                // near.
                ForestRing ring = (ForestRing)r;
                // A ring with no pending work and no built chunks is out of play and can never be
                // reported as the collapse stage.
                bool ringHasWork = RingHasPendingWork(ring) || _ringBuiltChunkCounts[r] > 0;
                if (!ringHasWork) continue;
                // Counts a ring as having committed planes if either tree or canopy planes exist.
                bool committedPlanesExist = ringPlaneCounts[r].Tree > 0 || ringPlaneCounts[r].Canopy > 0;
                bool visibleRenderersExist = _ringVisibleChunkCounts[r] > 0;

                // An incomplete primary pass is reported before committed planes, visible renderers and budget
                // starvation: none of those downstream symptoms are the cause for a ring that still lacks primary coverage.
                if (_ringEmptyValidSectors[r] > 0)
                {
                    overallStatus = "HORIZON PRIMARY COVERAGE PENDING";
                    // Example: 3 empty sectors with 2 pending primary jobs gives "3 valid-land
                    // sector(s) ... 2 primary job(s) pending".
                    firstCollapse = RingNames[r] + " ring: " + _ringEmptyValidSectors[r] + " valid-land sector(s) still lack primary tree coverage; " + _ringPendingPrimaryJobs[r] + " primary job(s) pending";
                    break;
                }
                // Zero planes while work is still pending is not yet a failure. That case falls
                // through the next two checks and, unless it is the starving ring, moves on to the
                // next nearer ring.
                if (!committedPlanesExist && !RingHasPendingWork(ring))
                {
                    overallStatus = "HORIZON CANDIDATES REJECTED";
                    firstCollapse = RingNames[r] + " ring: tiles built but zero cards committed (density/biome/grounding/water rejected every candidate)";
                    break;
                }
                // Planes exist but no chunk of this ring is currently visible.
                if (committedPlanesExist && !visibleRenderersExist)
                {
                    overallStatus = "HORIZON RENDERERS INVISIBLE";
                    firstCollapse = RingNames[r] + " ring: " + ringPlaneCounts[r].Tree + " tree + " + ringPlaneCounts[r].Canopy + " canopy planes committed, but 0 renderers currently visible";
                    break;
                }
                // Starvation is recorded for one ring only, so only that ring can report it.
                if (_currentBudgetStarvationDetected && _currentBudgetStarvationRing == ring)
                {
                    overallStatus = "HORIZON BUDGET STARVATION";
                    firstCollapse = RingNames[r] + " ring: ring-aware tree/canopy budget was 0 on last build attempt";
                    break;
                }
            }

            // Compares against the initial status text. If that text changes, both strings must
            // change together, or the collapse placeholder would stay "none -- ".
            if (overallStatus == "HORIZON COVERAGE OK")
                firstCollapse = "none -- every ring with pending or built work currently has visible coverage";

            List<string> lines = new List<string>();

            // Active density preset, candidate-pipeline counters and the per-reason rejection breakdown.
            lines.Add("-- GOLDEN HIGH DENSITY --");
            // Config entries can be null when unbound, so each read is guarded with a fallback
            // string.
            lines.Add("Active density preset: " + (_treeCardDensityPreset != null ? _treeCardDensityPreset.Value.ToString() : "unbound") + " | manual/custom values preserved: " + (_manualTreeCardValuesPreserved ? "YES" : "no"));
            lines.Add("Requested candidate total per tile: " + EffectiveMaximumCandidateCellsPerTileBuild() + " | active cursor: " + _forestCurrentJobCandidateIndex + "/" + _forestCurrentJobCandidateTotal + " | partial resumable tiles: " + _forestPartiallyProcessedResumableTiles + " | completed evaluations: " + _forestCompletedCandidateEvaluations + " across " + _forestTilesCompletedFullCandidateSet + " full tiles");
            // Example: 300 baseline plus 60 reinforcement cards over 12 full tiles gives 30.0.
            // With no completed tiles it shows n/a.
            lines.Add("Baseline cards accepted: " + _baselinePrimaryCardsAccepted + " | reinforcement cards accepted: " + _reinforcementCardsAccepted + " | average cards/completed tile: " + (_forestTilesCompletedFullCandidateSet > 0 ? ((double)(_baselinePrimaryCardsAccepted + _reinforcementCardsAccepted) / _forestTilesCompletedFullCandidateSet).ToString("F1", CultureInfo.InvariantCulture) : "n/a"));
            lines.Add("Blocked: candidate completion " + _cardsBlockedByCandidateCompletion +
                      " | cluster cap " + _cardsBlockedByClusterCap +
                      " | plane cap " + _cardsBlockedByPlaneCap +
                      " | global budget " + _cardsBlockedByGlobalBudget +
                      " | ring reservation " + _cardsBlockedByRingReservation);
            lines.Add("Other limits: reinforcement cap " + _cardsBlockedByReinforcementCap +
                      " | optional defer " + _cardsBlockedByOptionalDefer +
                      " | bootstrap safety " + _cardsBlockedByBootstrapSafety +
                      " | mesh vertex/index " + _cardsBlockedByMeshLimit);

            // Black Forest composition: per-atlas-cell selection counts, tall-pine share per ring, the accepted
            // Black Forest card total and the proportional-scale fallbacks.
            lines.Add("-- BLACK FOREST COMPOSITION --");
            lines.Add("Tall pine atlas index: " + _blackForestTallPineAtlasIndex +
                      " | atlas cell selections 0/1/2/3: " +
                      _blackForestAtlasCellSelections[0] + "/" + _blackForestAtlasCellSelections[1] + "/" +
                      _blackForestAtlasCellSelections[2] + "/" + _blackForestAtlasCellSelections[3]);
            // Other conifers are accepted cards minus tall-pine selections, clamped at zero so the
            // figure never goes negative.
            lines.Add("Tall pine selected: " + TotalBlackForestTallPineSelections() +
                      " | other conifer selected: " + Math.Max(0, _blackForestAcceptedCardTotal - TotalBlackForestTallPineSelections()) +
                      " | accepted Black Forest cards: " + _blackForestAcceptedCardTotal +
                      " | rejected during atlas selection: " + _blackForestAtlasSelectionRejected +
                      " | proportional scale fallbacks: " + _blackForestScaleFallbacks);
            // Indices 0 to 4 match the five labelled rings in order.
            lines.Add("Pine percentage by ring Handoff/Near/Mid/Far/Horizon: " +
                      BlackForestPinePercentageText(0) + "/" + BlackForestPinePercentageText(1) + "/" +
                      BlackForestPinePercentageText(2) + "/" + BlackForestPinePercentageText(3) + "/" +
                      BlackForestPinePercentageText(4));
            lines.Add("BLACK FOREST CARD DIMENSIONS: " + _blackForestPineDimensionSample);

            // These arrays are filled per ring by CollectTreeRendererPerformanceDiagnostics, then
            // printed in the per-ring render loop below.
            int[] visibleTreeRenderers = new int[ForestRingCount];
            long[] visibleRendererPlanes = new long[ForestRingCount];
            long[] visibleRendererVertices = new long[ForestRingCount];
            long[] visibleRendererTriangles = new long[ForestRingCount];
            int shadowCasters, shadowReceivers, motionVectors, lightProbes, reflectionProbes;
            CollectTreeRendererPerformanceDiagnostics(visibleTreeRenderers, visibleRendererPlanes,
                visibleRendererVertices, visibleRendererTriangles,
                out shadowCasters, out shadowReceivers, out motionVectors, out lightProbes, out reflectionProbes);
            // Refreshes the updates-per-second figure at most every 0.5 s of real time, so the
            // value shown can lag between samples.
            UpdateTreeMaterialRateForDiagnostics();
            // Mean tightened quad area per sampled plane. It stays 0 when nothing has been
            // sampled, which makes the alpha area 0 too.
            double averageTightenedArea = _atlasTightenedPlaneSamples > 0 ? _atlasTightenedQuadAreaSum / _atlasTightenedPlaneSamples : 0.0;
            // Crossed cards count as two planes and single-plane cards as one. Example: 100
            // crossed and 40 single at 6 m2 average gives (200 + 40) * 6 = 1440 m2.
            double visibleDetailedAlphaArea = (_visibleDetailedCrossedCards * 2.0 + _visibleDetailedSinglePlaneCards) * averageTightenedArea;
            lines.Add("-- FOREST VIEW RENDERING PERFORMANCE --");
            lines.Add("Cutout material: " + (_treeCardCutoutMaterialValid ? "VALID" : "INVALID") + " | " + _treeCardCutoutMaterialDetail);
            lines.Add("Atlas quad area average original/tightened: " + AtlasAverageArea(_atlasOriginalQuadAreaSum, _atlasTightenedPlaneSamples) +
                      "/" + AtlasAverageArea(_atlasTightenedQuadAreaSum, _atlasTightenedPlaneSamples) +
                      " | transparent-area reduction " + AtlasReductionPercent(_atlasOriginalQuadAreaSum, _atlasTightenedQuadAreaSum));
            lines.Add("Atlas-cell reduction 0/1/2/3: " + AtlasCellReductionPercent(0) + "/" + AtlasCellReductionPercent(1) +
                      "/" + AtlasCellReductionPercent(2) + "/" + AtlasCellReductionPercent(3) +
                      " | tall-pine cell " + _blackForestTallPineAtlasIndex + " reduction " + AtlasCellReductionPercent(_blackForestTallPineAtlasIndex));
            lines.Add("Atlas mip levels tree/canopy/mountain/swamp: " + _treeAtlasMipCount + "/" + _canopyAtlasMipCount + "/" + _mountainAtlasMipCount + "/" + _swampAtlasMipCount);
            lines.Add("Renderer feature violations: shadow casters " + shadowCasters + " | receivers " + shadowReceivers +
                      " | motion vectors " + motionVectors + " | light probes " + lightProbes + " | reflection probes " + reflectionProbes);
            lines.Add("Visible logical/crossed/single-plane cards: " + _visibleDetailedLogicalCards + "/" + _visibleDetailedCrossedCards + "/" +
                      _visibleDetailedSinglePlaneCards + " | renderers " + _visibleDetailedTreeRenderers);
            lines.Add("Visible detailed triangles/vertices: " + _visibleDetailedTriangles + "/" + _visibleDetailedVertices +
                      " | estimated visible alpha-tested quad area " + visibleDetailedAlphaArea.ToString("F0", CultureInfo.InvariantCulture) + "m2");
            // The literal fallbacks only fill this text when an entry is unbound.
            lines.Add("Overload guard: " + _viewFacingForestOverloadState + " (" + _viewFacingForestThresholdState + ") | triangles soft/hard " +
                      (_visibleDetailedTriangleSoftLimit != null ? _visibleDetailedTriangleSoftLimit.Value : 220000) + "/" +
                      (_visibleDetailedTriangleHardLimit != null ? _visibleDetailedTriangleHardLimit.Value : 320000) + " | renderers soft/hard " +
                      (_visibleTreeRendererSoftLimit != null ? _visibleTreeRendererSoftLimit.Value : 450) + "/" +
                      (_visibleTreeRendererHardLimit != null ? _visibleTreeRendererHardLimit.Value : 650) + " | transitions " + _viewFacingForestOverloadTransitions);
            lines.Add("Tree material updates/sec " + _treeMaterialUpdatesPerSecond.ToString("F2", CultureInfo.InvariantCulture) +
                      " | total passes " + _treeMaterialUpdatePasses + " | skipped interval/brightness " +
                      _treeMaterialUpdatesSkippedByInterval + "/" + _treeMaterialUpdatesSkippedByBrightness +
                      " | property-block writes " + _treePropertyBlockWrites +
                      " | base interval " + (_minimumTreeMaterialUpdateIntervalSeconds != null ?
                      _minimumTreeMaterialUpdateIntervalSeconds.Value.ToString("F2", CultureInfo.InvariantCulture) : "0.25") + "s");
            // The Mid-hard start is fixed text here, while the Far and Horizon starts come from
            // config with literal fallbacks.
            lines.Add("LOD starts Mid-hard/Far/Horizon: 1200/" + (_farSinglePlaneLodStartDistance != null ?
                      _farSinglePlaneLodStartDistance.Value.ToString("F0", CultureInfo.InvariantCulture) : "1400") +
                      "/" + (_horizonSinglePlaneLodStartDistance != null ?
                      _horizonSinglePlaneLodStartDistance.Value.ToString("F0", CultureInfo.InvariantCulture) : "2600") +
                      "m | cumulative triangles/alpha area avoided " + _farLodTrianglesAvoided + "/" +
                      _farLodAlphaTestedAreaAvoided.ToString("F0", CultureInfo.InvariantCulture) + "m2");
            // Handoff and Near sizes come from the sizing helpers. The Mid, Far and Horizon sizes
            // are read from config with fallbacks, and "Horizon max 192" is literal text.
            lines.Add("Renderer chunks Handoff/Near/Mid/Far/Horizon: " + BoundaryTreelineChunkSize().ToString("F0", CultureInfo.InvariantCulture) +
                      "/" + NormalForestChunkSize().ToString("F0", CultureInfo.InvariantCulture) +
                      "/" + (_midForestChunkSize != null ? _midForestChunkSize.Value.ToString("F0", CultureInfo.InvariantCulture) : "96") +
                      "/" + (_forestFarChunkSize != null ? _forestFarChunkSize.Value.ToString("F0", CultureInfo.InvariantCulture) : "128") +
                      "/" + (_forestVeryFarChunkSize != null ? _forestVeryFarChunkSize.Value.ToString("F0", CultureInfo.InvariantCulture) : "160") +
                      "m (Horizon max 192) | shard splits card/triangle " + _rendererChunksSplitByCardLimit + "/" + _rendererChunksSplitByTriangleLimit);
            for (int r = 0; r < ForestRingCount; r++)
            {
                // Mean card planes per visible renderer. Example: 900 planes over 30 renderers
                // gives 30.0, and 0.0 when no renderer is visible.
                double averageAtlasCards = visibleTreeRenderers[r] > 0 ? (double)visibleRendererPlanes[r] / visibleTreeRenderers[r] : 0.0;
                lines.Add(RingNames[r] + " render: visible renderers/draw calls " + visibleTreeRenderers[r] +
                          " | visible card planes " + visibleRendererPlanes[r] + " | cards/renderer " +
                          averageAtlasCards.ToString("F1", CultureInfo.InvariantCulture) + " | vertices " + visibleRendererVertices[r] +
                          " | triangles " + visibleRendererTriangles[r]);
            }
            lines.Add("Post-mesh grounding: attempts " + _postMeshValidationAttempts + " | validated meshes " + _postMeshValidatedMeshes +
                      " | corrected roots " + _postMeshRootFloatCorrections + " (" + _postMeshRootFloatCorrectionMetres.ToString("F2", CultureInfo.InvariantCulture) +
                      "m) | unresolved epoch/total " + _postMeshEpochUnresolvedViolations + "/" + _postMeshTrueViolations +
                      " | worst " + _postMeshWorstVisibleRootError.ToString("F2", CultureInfo.InvariantCulture) + "m");
            lines.Add("Determinism compare skips signature/partial " + _determinismComparisonsSkippedSignature + "/" + _determinismComparisonsSkippedPartial +
                      " | duplicate warnings suppressed " + _determinismWarningsSuppressed);

            lines.Add("-- Per-ring coverage (built / visible chunks, committed planes, reserved vs. used budget, pending jobs) --");
            for (int r = 0; r < ForestRingCount; r++)
            {
                ForestRing ring = (ForestRing)r;
                // Counts queued add jobs whose distance maps to this ring. This is a full queue
                // scan for each ring.
                int jobsPending = 0;
                for (int i = 0; i < _forestAddQueue.Count; i++)
                    if (RingForDistance(_forestAddQueue[i].Distance) == ring) jobsPending++;
                // The ring's reserved slice of the global budget, rounded to the nearest plane.
                // Example: a 20000 budget with a 0.25 share reserves 5000.
                int reservedTree = Mathf.RoundToInt(globalTreeBudget * RingTreeShare(ring));
                int reservedCanopy = Mathf.RoundToInt(globalCanopyBudget * RingCanopyShare(ring));

                // Besides sector coverage, report the visible (actually rendering) chunks with their horizontal
                // distance band, and the committed tree and canopy plane counts separately, so that "chunks exist",
                // "renderers are visible" and "planes committed" can be told apart per ring.
                string visibleBand = _ringVisibleChunkCounts[r] > 0
                    ? Mathf.RoundToInt(_ringMinVisibleDistance[r]) + "-" + Mathf.RoundToInt(_ringMaxVisibleDistance[r]) + "m"
                    : "none visible";
                // Prints tree planes as total over reserved and canopy planes as committed over
                // reserved, so an overrun or an unused reservation shows per ring.
                lines.Add(RingNames[r] + ": sectors " + _ringCoveredSectors[r] + "/" + _ringValidLandSectors[r] + " (empty " +
                    _ringEmptyValidSectors[r] + ", primary pending " + _ringPendingPrimaryJobs[r] + ") | primary/optional tree " + ringPlaneCounts[r].PrimaryTree + "/" + ringPlaneCounts[r].OptionalTree + " (total " + ringPlaneCounts[r].Tree + "/" + reservedTree +
                    ") | canopy " + ringPlaneCounts[r].Canopy + "/" + reservedCanopy + " | visible " + _ringVisibleChunkCounts[r] + " | jobs " + jobsPending + " | " + visibleBand);
            }

            lines.Add("-- Guaranteed continuous forest coverage (v4.6.11) -- gap check against real accepted-card positions --");
            bool visibleGapRemains = false;
            for (int r = 0; r < ForestRingCount; r++)
            {
                lines.Add(RingNames[r] + ": max observed gap " + _ringLargestObservedCoverageGap[r].ToString("F0", CultureInfo.InvariantCulture) +
                          "m / limit " + RingMaximumCoverageGap((ForestRing)r).ToString("F0", CultureInfo.InvariantCulture) + "m | fallback attempted " + _ringCoverageFallbackAttempted[r] +
                          ", accepted " + _ringCoverageFallbackAccepted[r] + ", unresolved " + _ringCoverageFallbackFailed[r] +
                          " | rejections: slope " + _ringCoverageSlopeRejections[r] + " water " + _ringCoverageWaterRejections[r] + " grounding " + _ringCoverageGroundingRejections[r]);
                // Set when any ring has unresolved fallback attempts. It only decides whether the
                // historical worst-gap details get appended below.
                if (_ringCoverageFallbackFailed[r] > 0) visibleGapRemains = true;
            }
            lines.Add("Black Forest dedicated hole-filling: standard fallback accepted " + _blackForestCoverageFallbackAccepted +
                      " | dedicated second-pass (2x radius/attempts) accepted " + _blackForestCoverageSecondPassAccepted);

            // Per-ring valid vs. covered cells and active repair state. Coverage counts as continuous only when
            // no ring has pending repair jobs and the repair queue is empty.
            lines.Add("-- Iterative coverage repair, ACTIVE state (v4.6.13 Task 3) --");
            bool activeRepairRemains = false;
            ForestRing worstActiveRing = ForestRing.Handoff;
            // Starts at -1 so the first ring with pending repairs becomes the worst. The strict
            // comparison keeps the lower ring index on ties.
            long worstActivePending = -1;
            for (int r = 0; r < ForestRingCount; r++)
            {
                long valid = _ringValidCellsScanned[r];
                long covered = _ringCoveredCellsScanned[r];
                // Example: 850 covered out of 1000 valid cells gives 85%. With no valid cells
                // scanned it shows n/a.
                string percentage = valid > 0 ? Mathf.RoundToInt(100f * covered / valid) + "%" : "n/a";
                lines.Add(RingNames[r] + ": valid cells scanned " + valid + " | covered " + covered + " (" + percentage + ")" +
                          " | repair jobs pending " + _ringRepairJobsPending[r] + " | repairs accepted " + _ringRepairsAccepted[r] +
                          " | retries exhausted " + _ringRepairRetriesExhausted[r]);
                if (_ringRepairJobsPending[r] > 0)
                {
                    activeRepairRemains = true;
                    if (_ringRepairJobsPending[r] > worstActivePending)
                    {
                        worstActivePending = _ringRepairJobsPending[r];
                        worstActiveRing = (ForestRing)r;
                    }
                }
            }
            lines.Add("Total active repair queue: " + _coverageRepairQueue.Count + " job(s) pending");
            // Gaps count as remaining if the shared repair queue is non-empty or any ring reports
            // pending repairs. When only the queue is non-empty, the worst ring prints as Handoff
            // with -1 jobs.
            bool coverageStillHasVisibleGap = _coverageRepairQueue.Count > 0 || activeRepairRemains;
            lines.Add(coverageStillHasVisibleGap
                ? "VISIBLE FOREST GAPS REMAIN -- worst active: ring " + worstActiveRing + " (" + worstActivePending + " pending repair jobs)" +
                  (visibleGapRemains
                      ? " | historical worst: biome " + _worstCoverageBiome + ", ring " + _worstCoverageRing +
                        ", gap " + _worstCoverageGap.ToString("F0", CultureInfo.InvariantCulture) + "m, cause " + _worstCoverageRejectionCause
                      : "")
                : "CONTINUOUS FOREST COVERAGE OK");

            lines.Add("-- Global budget accounting --");
            lines.Add("Active global tree budget: " + liveTreePlanes + "/" + globalTreeBudget + " | Active global canopy budget: " + liveCanopyPlanes + "/" + globalCanopyBudget);
            // Pooled cached tiles are summed separately, because the live counts above come from
            // _forestTiles only.
            lines.Add("Cached inactive tree+canopy planes: " + SumCachedPlanes() + " (pooled tiles, not counted against the active budget above) | Retired pending destruction: " + _forestRetirementQueue.Count + " tiles");
            lines.Add("Planes added this update: " + _forestPlanesAddedThisUpdate + " | Planes removed this update: " + _forestPlanesRemovedThisUpdate +
                      " | Budget reconciliation corrections: " + _budgetReconciliationCorrections + " | Maximum drift ever observed: " + _maxBudgetAccountingDriftObserved);
            // Puts the reported counters beside the counts recomputed from live tiles, so any
            // drift between them is visible.
            lines.Add("Reported active tree/canopy: " + _activeTreePlanesReported + "/" + _activeCanopyPlanesReported + " | Calculated (live) tree/canopy: " + liveTreePlanes + "/" + liveCanopyPlanes + " | Difference: " + treeDiff + "/" + canopyDiff);
            lines.Add(budgetAccountingOk ? "ACTIVE BUDGET ACCOUNTING OK" : "ACTIVE BUDGET ACCOUNTING VIOLATION (tree diff " + treeDiff + ", canopy diff " + canopyDiff + ")");
            // Both toggles read as off when their config entry is unbound.
            lines.Add("Ring Budget Reservation: " +
                (_enableRingBudgetReservation != null && _enableRingBudgetReservation.Value ? "ON" : "off (single shared pool)") + " | Redistribution: " +
                (_allowUnusedRingBudgetRedistribution != null && _allowUnusedRingBudgetRedistribution.Value ? "ON" : "off") +
                " | All-ring primary coverage complete: " + (PrimaryTreeCoverageComplete() ? "YES" : "no -- completed rings may already reinforce independently") + " | Last built tile ring: " + _lastBuiltTileRing);
            lines.Add("-- Mesh output validation (Part 12) --");
            lines.Add("Meshes validated OK: " + _forestMeshesValidated + " | Rejected invalid: " + _forestMeshesRejectedInvalid + " | " +
                (_forestMeshValidationOk ? "FOREST MESH OUTPUT OK" : "FOREST MESH OUTPUT VIOLATION (" + _forestMeshValidationViolationDetail + ")"));

            lines.Add("-- Proven failure classification --");
            lines.Add("First pipeline collapse stage: " + firstCollapse);
            lines.Add("Current budget starvation ring: " + (_currentBudgetStarvationDetected ? _currentBudgetStarvationRing.ToString() : "none"));
            lines.Add("Horizon coverage: " + HorizonCoveragePercentageText());
            lines.Add(overallStatus);

            // Lines are stacked top to bottom in list order, 20 px apart and 1356 px wide, all
            // using the shared overlay style.
            for (int i = 0; i < lines.Count; i++)
                GUI.Label(new Rect(x + 12, y + 52 + i * 20, 1356, 20), lines[i], _overlayStyle);
        }

        /// <summary>
        /// Mean area with one decimal, or n/a when there are no samples, which avoids dividing by
        /// zero.
        /// </summary>
        private static string AtlasAverageArea(double sum, long count)
        {
            return count > 0 ? (sum / count).ToString("F1", CultureInfo.InvariantCulture) : "n/a";
        }

        /// <summary>
        /// A negative last-sample time means no baseline yet, so the first call only records the
        /// time and pass count. Later calls recompute the rate once at least 0.5 s have passed.
        /// Example: 30 passes over 0.6 s gives 50 per second. The 0.001 floor guards the division.
        /// </summary>
        private void UpdateTreeMaterialRateForDiagnostics()
        {
            float now = Time.realtimeSinceStartup;
            if (_treeMaterialRateLastSampleRealtime < 0f)
            {
                _treeMaterialRateLastSampleRealtime = now;
                _treeMaterialRateLastPassCount = _treeMaterialUpdatePasses;
                return;
            }
            float elapsed = now - _treeMaterialRateLastSampleRealtime;
            if (elapsed < 0.5f) return;
            _treeMaterialUpdatesPerSecond = (_treeMaterialUpdatePasses - _treeMaterialRateLastPassCount) / Mathf.Max(0.001f, elapsed);
            _treeMaterialRateLastSampleRealtime = now;
            _treeMaterialRateLastPassCount = _treeMaterialUpdatePasses;
        }

        /// <summary>
        /// Percentage of quad area removed by tightening. Example: original 10, tightened 6 gives
        /// 40.0%. Originals at or below 0.0001 give n/a, so no division by a near-zero value
        /// happens.
        /// </summary>
        private static string AtlasReductionPercent(double original, double tightened)
        {
            return original > 0.0001 ? (100.0 * (1.0 - tightened / original)).ToString("F1", CultureInfo.InvariantCulture) + "%" : "n/a";
        }

        private string AtlasCellReductionPercent(int cell)
        {
            // Clamps to cells 0 to 3, so an out-of-range index such as the tall-pine setting reads
            // cell 0 or 3 instead of throwing.
            int safeCell = Mathf.Clamp(cell, 0, 3);
            return _atlasAreaSamplesByCell[safeCell] > 0
                ? AtlasReductionPercent(_atlasOriginalAreaByCell[safeCell], _atlasTightenedAreaByCell[safeCell])
                : "n/a";
        }

        /// <summary>
        /// Zeroes the feature counters, then visits the four renderer and mesh pairs of every chunk
        /// in every live tile. The per-ring arrays are not cleared here, so the caller must pass
        /// fresh arrays.
        /// </summary>
        private void CollectTreeRendererPerformanceDiagnostics(int[] renderers, long[] planes, long[] vertices,
            long[] triangles, out int shadowCasters, out int shadowReceivers, out int motionVectors,
            out int lightProbes, out int reflectionProbes)
        {
            shadowCasters = shadowReceivers = motionVectors = lightProbes = reflectionProbes = 0;
            foreach (var tile in _forestTiles.Values)
            {
                if (tile == null) continue;
                for (int i = 0; i < tile.Chunks.Count; i++)
                {
                    var chunk = tile.Chunks[i];
                    // The ring comes from the chunk centre's horizontal distance to the build
                    // anchor, clamped so it is always a valid array index.
                    int ring = Mathf.Clamp((int)RingForDistance(FlatDistance(_buildAnchor.x, _buildAnchor.z, chunk.Center.x, chunk.Center.z)), 0, ForestRingCount - 1);
                    AccumulateTreeRendererDiagnostics(chunk.TreeRenderer, chunk.TreeCardMesh, ring, renderers, planes, vertices, triangles,
                        ref shadowCasters, ref shadowReceivers, ref motionVectors, ref lightProbes, ref reflectionProbes);
                    AccumulateTreeRendererDiagnostics(chunk.CanopyRenderer, chunk.CanopyMesh, ring, renderers, planes, vertices, triangles,
                        ref shadowCasters, ref shadowReceivers, ref motionVectors, ref lightProbes, ref reflectionProbes);
                    AccumulateTreeRendererDiagnostics(chunk.MountainBiomeRenderer, chunk.MountainBiomeMesh, ring, renderers, planes, vertices, triangles,
                        ref shadowCasters, ref shadowReceivers, ref motionVectors, ref lightProbes, ref reflectionProbes);
                    AccumulateTreeRendererDiagnostics(chunk.SwampBiomeRenderer, chunk.SwampBiomeMesh, ring, renderers, planes, vertices, triangles,
                        ref shadowCasters, ref shadowReceivers, ref motionVectors, ref lightProbes, ref reflectionProbes);
                }
            }
        }

        /// <summary>
        /// Feature flags are counted for every non-null renderer, even disabled ones. Geometry is
        /// counted only for enabled renderers that have a mesh.
        /// </summary>
        private static void AccumulateTreeRendererDiagnostics(MeshRenderer renderer, Mesh mesh, int ring, int[] renderers,
            long[] planes, long[] vertices, long[] triangles, ref int shadowCasters, ref int shadowReceivers, ref int motionVectors,
            ref int lightProbes, ref int reflectionProbes)
        {
            if (renderer == null) return;
            if (renderer.shadowCastingMode != ShadowCastingMode.Off) shadowCasters++;
            if (renderer.receiveShadows) shadowReceivers++;
            if (renderer.motionVectorGenerationMode != MotionVectorGenerationMode.ForceNoMotion) motionVectors++;
            if (renderer.lightProbeUsage != LightProbeUsage.Off) lightProbes++;
            if (renderer.reflectionProbeUsage != ReflectionProbeUsage.Off) reflectionProbes++;
            if (!renderer.enabled || mesh == null) return;
            // Only submesh 0 is read. Example: 1200 indices give 400 triangles, and since each
            // card plane is a two-triangle quad, 200 planes.
            long meshTriangles = mesh.subMeshCount > 0 ? mesh.GetIndexCount(0) / 3L : 0L;
            renderers[ring]++;
            planes[ring] += meshTriangles / 2L;
            vertices[ring] += mesh.vertexCount;
            triangles[ring] += meshTriangles;
        }

        /// <summary>
        /// Sums tall-pine selections over every ring slot in the array.
        /// </summary>
        private long TotalBlackForestTallPineSelections()
        {
            long total = 0;
            for (int r = 0; r < _blackForestTallPineSelectionsByRing.Length; r++) total += _blackForestTallPineSelectionsByRing[r];
            return total;
        }

        /// <summary>
        /// Share of this ring's Black Forest selections that were tall pines. Example: 45 of 120
        /// gives 37.5%.
        /// </summary>
        private string BlackForestPinePercentageText(int ringIndex)
        {
            long selected = _blackForestSelectionsByRing[ringIndex];
            return selected > 0 ? (100.0 * _blackForestTallPineSelectionsByRing[ringIndex] / selected).ToString("F1", CultureInfo.InvariantCulture) + "%" : "n/a";
        }

        /// <summary>
        /// Sums tree and canopy cards held in the tile cache, which are kept apart from the
        /// live-tile counts.
        /// </summary>
        private long SumCachedPlanes()
        {
            long total = 0;
            foreach (ForestTile tile in _forestTileCache.Values)
                total += tile.TreeCardCount + tile.CanopyCardCount;
            return total;
        }

        /// <summary>
        /// Uses the same rule as the collapse loop for which rings are in play. Example: 3 of 4
        /// such rings visible gives "3/4 rings (75%)".
        /// </summary>
        private string HorizonCoveragePercentageText()
        {
            int total = 0, visible = 0;
            for (int i = 0; i < ForestRingCount; i++)
            {
                ForestRing ring = (ForestRing)i;
                if (!RingHasPendingWork(ring) && _ringBuiltChunkCounts[i] == 0) continue;
                total++;
                if (_ringVisibleChunkCounts[i] > 0) visible++;
            }
            return total == 0 ? "n/a (no rings currently in range)" : visible + "/" + total + " rings (" + Mathf.RoundToInt(100f * visible / total) + "%)";
        }

        /// <summary>
        /// Shows "?" when the key binding entry is unbound.
        /// </summary>
        private static string KeyLabel(ConfigEntry<KeyCode> entry)
        {
            return entry != null ? entry.Value.ToString() : "?";
        }

        /// <summary>
        /// Like the two card counters below, this sums over live tiles only, not the cache.
        /// </summary>
        private int CountForestClusters()
        {
            int total = 0;
            foreach (ForestTile tile in _forestTiles.Values) total += tile.ClusterCount;
            return total;
        }

        /// <summary>
        /// Feeds the live-versus-reported tree plane comparison on the page.
        /// </summary>
        private int CountTreeCards()
        {
            int total = 0;
            foreach (ForestTile tile in _forestTiles.Values) total += tile.TreeCardCount;
            return total;
        }

        private int CountCanopyCards()
        {
            int total = 0;
            foreach (ForestTile tile in _forestTiles.Values) total += tile.CanopyCardCount;
            return total;
        }

        /// <summary>
        /// x and z are grid indices, so the tile spans index times size to index times size plus
        /// size. Example: size 64 with x=2, z=-1 covers 128 to 192 on X and -64 to 0 on Z. The tile
        /// counts as inside if any corner or its centre is inside, so tiles straddling the rim are
        /// kept.
        /// </summary>
        private bool TileInsideWorld(int x, int z, float tile)
        {
            float minX = x * tile, maxX = minX + tile, minZ = z * tile, maxZ = minZ + tile;
            return InsideWorld(minX, minZ) || InsideWorld(minX, maxZ) || InsideWorld(maxX, minZ) || InsideWorld(maxX, maxZ) || InsideWorld((minX + maxX) * 0.5f, (minZ + maxZ) * 0.5f);
        }

        /// <summary>
        /// Treats the world as a disc of radius WorldRadius centred on the origin, comparing
        /// squared distances. With no provider, no point is inside.
        /// </summary>
        private bool InsideWorld(float x, float z)
        {
            if (_provider == null) return false;
            return x * x + z * z <= _provider.WorldRadius * _provider.WorldRadius;
        }

        private float ContinuityStart()
        {
            return EffectiveTreeCardStart();
        }

        private float ContinuityEnd()
        {
            return FinalForestRange();
        }

        /// <summary>
        /// The smaller of the final forest range and the native handoff plus 85% of the extension.
        /// Example: handoff 1000 and extension 2000 give 2700 unless the final range is smaller.
        /// </summary>
        private float TreeCardEnd()
        {
            return Mathf.Min(FinalForestRange(), NativeTreelineHandoff() + ExtensionDistance() * 0.85f);
        }

        /// <summary>
        /// Returns the same end distance for every biome.
        /// </summary>
        private float SwampTreeCardEnd(Heightmap.Biome biome)
        {
            return TreeCardEnd();
        }

        private float CanopyHandoffOffset()
        {
            // An unbound entry gives 1300. Any value is held between 300 and 3000.
            return Mathf.Clamp(_canopyHandoffOffset != null ? _canopyHandoffOffset.Value : 1300f, 300f, 3000f);
        }

        private float CanopyStart()
        {
            // Canopy begins the handoff offset beyond the effective tree card start.
            return EffectiveTreeCardStart() + CanopyHandoffOffset();
        }

        private float ContinuityTileSize()
        {
            // Never below 64, which is also the default when unbound.
            return Mathf.Max(64f, _continuityTileSize != null ? _continuityTileSize.Value : 64f);
        }

        private float NormalForestChunkSize()
        {
            // Clamped to 32 to 128 and falls back to the standard visibility chunk size when
            // unbound.
            return Mathf.Clamp(_normalForestChunkSize != null ? _normalForestChunkSize.Value : StandardForestVisibilityChunkSize, 32f, 128f);
        }
    }
}
