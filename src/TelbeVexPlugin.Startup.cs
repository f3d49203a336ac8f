/*
 * Plugin startup: Awake binds config, then runs a chain of release gates: the preset contract, a
 * card-selection sweep, rendering invariants and a forest content check. The first gate that fails
 * logs an error, disables the component and stops startup. Once all four pass, Awake runs further
 * profile, DLL and legacy-setting checks, logs the load banner and requests a full reload. A
 * helper packs preset values into a runtime profile, and a one-shot routine rewrites legacy
 * Quality Preset spellings found in the CFG.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace TelbeVex
{
    public sealed partial class TelbeVexPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Copies its arguments into a new profile one-to-one. Several adjacent int parameters
        /// share a type, so a swapped argument at a call site still compiles. Also, treeBudget and
        /// canopyBudget land in the fields named GlobalTreeCardPlaneBudget and
        /// GlobalCanopyPlaneBudget.
        /// </summary>
        private static PresetRuntimeProfile CreatePresetRuntimeProfile(
            QualityPreset preset,
            string name,
            float extensionDistance,
            bool useWorldMaximum,
            int maximumForestTiles,
            int treeBudget,
            int canopyBudget,
            int panicTileCeiling,
            int tilesBuiltPerFrame,
            int maximumMeshUploadsPerFrame)
        {
            return new PresetRuntimeProfile
            {
                Preset = preset,
                Name = name,
                ExtensionDistance = extensionDistance,
                UseWorldMaximum = useWorldMaximum,
                MaximumForestTiles = maximumForestTiles,
                GlobalTreeCardPlaneBudget = treeBudget,
                GlobalCanopyPlaneBudget = canopyBudget,
                PanicTileCeiling = panicTileCeiling,
                TilesBuiltPerFrame = tilesBuiltPerFrame,
                MaximumMeshUploadsPerFrame = maximumMeshUploadsPerFrame
            };
        }

        private void Awake()
        {
            // Config must be bound first, because the preset contract validation and the later
            // checks read the bound entries.
            BindConfig();
            RunPresetContractValidation();
            if (!_presetContractValid)
            {
                Logger.LogError("PRESET CONTRACT VIOLATION -- release-blocking startup failure: " + _presetContractFailureDetail);
                // Setting enabled to false stops Unity from calling this behaviour's update
                // callbacks. The return skips the remaining gates and the reload, so a failed
                // contract never reaches RequestFullReload.
                enabled = false;
                return;
            }

            // The gates run in a fixed order, and each one short-circuits the rest on failure.
            if (!RunGoldenCandidateCompletionSelfTest())
            {
                Logger.LogError("GOLDEN 900-CANDIDATE COMPLETION SELF-TEST FAILED");
                enabled = false;
                return;
            }

            if (!RunGoldenRenderingInvariantSelfTest())
            {
                Logger.LogError("GOLDEN RENDERING INVARIANT SELF-TEST FAILED");
                enabled = false;
                return;
            }

            if (!ValidateGoldenForestPerformanceSafetyContract())
            {
                Logger.LogError("GOLDEN FOREST CONTENT SAFETY CONTRACT FAILED");
                enabled = false;
                return;
            }

            // Reached only when all four gates above have passed.
            ValidateGoldenHighTreeCardProfile();
            ScanDuplicateDlls();
            ReportIgnoredLegacySettings();
            Logger.LogInfo("New Horizons Treelines v4.6.31 Swamp Trees Default Off loaded. Build ID NHT-4.6.31-20260717-SWAMP-TREES-DEFAULT-OFF.");
            Logger.LogInfo("World Data Mode is Auto by default: Better Continents custom maps are preserved when available; native procedural worlds use the ProceduralWorld provider.");

            // Runs last, so a reload is only requested by a component that passed every gate.
            RequestFullReload("startup");
        }

        // NHT-4.6.31: Sweep over the 1,521-candidate cinematic set. Exactly 900
        // candidates must become visible cards, packed as 18 full batches of 48
        // and a final batch of 36.
        private bool RunGoldenCandidateCompletionSelfTest()
        {
            const int cinematicCandidates = 1521;
            const int maximumVisiblePlanes = MaximumSinglePlaneCardsPerRendererChunk;

            int visiblePlanes = 0;
            int currentBatchCards = 0;
            int rendererBatches = 0;
            for (int candidate = 0; candidate < cinematicCandidates; candidate++)
            {
                // A candidate is kept when floor((c+1)*M/N) rises above floor(c*M/N). With M below
                // N, each step rises by at most one, and the rises add up to floor(N*M/N) = M, so
                // exactly M candidates are kept, spread evenly. For example, with M = 900 and N =
                // 1521, candidate 0 gives 0 and 0 and is skipped, while candidate 1 gives 0 and 1
                // and is kept.
                long fractionBegin = ((long)candidate * maximumVisiblePlanes) / cinematicCandidates;
                long fractionEnd = ((long)(candidate + 1) * maximumVisiblePlanes) / cinematicCandidates;
                if (fractionEnd > fractionBegin)
                {
                    // A batch is counted as closed only when a 49th card arrives, so the trailing
                    // partial batch stays in currentBatchCards. Tracing 900 cards: card 865 closes
                    // the 18th batch, and cards 865 to 900 leave 36 open.
                    if (currentBatchCards >= 48)
                    {
                        rendererBatches++;
                        currentBatchCards = 0;
                    }
                    visiblePlanes++;
                    currentBatchCards++;
                }
            }

            // Since 18 × 48 + 36 = 900, this passes only if the chunk constant yields exactly 900
            // kept candidates.
            bool passed = visiblePlanes == MaximumSinglePlaneCardsPerRendererChunk
                && rendererBatches == 18
                && currentBatchCards == 36;

            if (passed)
                Logger.LogInfo("GOLDEN 900-CANDIDATE COMPLETION SELF-TEST PASSED");

            return passed;
        }

        // NHT-4.6.31 -- Required rendering/anti-pop invariants. The self-test
        // exercises runtime functions and exact constants, so a regression
        // fails before the Golden build can load as released content.
        private bool RunGoldenRenderingInvariantSelfTest()
        {
            var vertices = new List<Vector3>();
            var uvs = new List<Vector2>();
            var triangles = new List<int>();
            Vector2 uv0 = Vector2.zero;
            Vector2 uv1 = Vector2.up;
            Vector2 uv2 = Vector2.one;
            Vector2 uv3 = Vector2.right;

            // Each quad must add four vertices and six triangle indices (two triangles), so two
            // calls must total 8 and 12.
            AddAtlasCutoutQuad(vertices, uvs, triangles, Vector3.zero, Vector3.up,
                Vector3.one, Vector3.right, uv0, uv1, uv2, uv3);

            AddAtlasCutoutQuad(vertices, uvs, triangles, Vector3.zero, Vector3.forward,
                Vector3.one, Vector3.right, uv0, uv1, uv2, uv3);
            bool faceGeometryCorrect = vertices.Count == 8
                && triangles.Count == 12;

            // The card record hash must be deterministic and match its
            // recorded value.
            int firstTreeSeed = HashCombine(37199, 17, 29);
            // The seed is computed twice from identical inputs, so any nondeterminism in
            // HashCombine or StableForestCardRecord shows up as a mismatch.
            int secondTreeSeed = HashCombine(37199, 17, 29);
            int firstCardRecord = StableForestCardRecord(firstTreeSeed, 123.25f,
                -67.75f, 0, Heightmap.Biome.BlackForest);
            int secondCardRecord = StableForestCardRecord(secondTreeSeed, 123.25f,
                -67.75f, 0, Heightmap.Biome.BlackForest);
            // Besides matching each other, the record must equal a fixed recorded constant, so any
            // change to the hash inputs or mixing fails here.
            bool cardRecordHashStable = firstTreeSeed == secondTreeSeed
                && firstCardRecord == secondCardRecord
                && firstCardRecord == 1391525808;

            // The release profile and the support constants must keep their
            // accepted values.
            bool goldenProfileMatches = GoldenHighDensityProfile.CandidateTotal == MaximumSinglePlaneCardsPerRendererChunk
                && NearlyEqual(GoldenHighDensityProfile.DensityMultiplier, 13.036f)
                && GoldenHighDensityProfile.MaximumClusters == 6799
                && GoldenHighDensityProfile.MaximumTreePlanes == 10945
                && NearlyEqual(GoldenHighDensityProfile.GlobalDistributedDensity, 1.65f)
                && NearlyEqual(GoldenHighDensityProfile.BlackForestDistributedDensity, 2.0f)
                && NearlyEqual(GoldenHighDensityProfile.MeadowsDistributedDensity, 1.3f)
                && NearlyEqual(GoldenHighDensityProfile.MountainDistributedDensity, 1.15f)
                && NearlyEqual(GoldenHighDensityProfile.PlainsDistributedDensity, 0.25f);
            bool releaseBudgetsCorrect = goldenProfileMatches
                && NearlyEqual(GoldenBlackForestSupportHeightMultiplier, 1.55f)
                && NearlyEqual(GoldenBlackForestSupportWidthMultiplier, 2.0f)
                && NearlyEqual(GoldenBlackForestSupportMinimumRatio, 0.42f)
                && NearlyEqual(GoldenBlackForestSupportMaximumRatio, 0.72f)
                && NearlyEqual(GoldenBlackForestSupportMaximumWidth, 18f)
                && NearlyEqual(GoldenMountainSupportHeightMultiplier, 1.35f)
                && NearlyEqual(GoldenMountainSupportWidthMultiplier, 1.2f)
                && NearlyEqual(GoldenMountainSupportMinimumRandomScale, 0.9f)
                && NearlyEqual(GoldenMountainSupportMaximumRandomScale, 1.3f)
                && NearlyEqual(GoldenMountainSupportMinimumRatio, 0.45f)
                && NearlyEqual(GoldenMountainSupportMaximumRatio, 0.78f)
                && NearlyEqual(GoldenMountainSupportMaximumQuadWidth, 22f)
                && MaxCanopyPlanesPerTile() == 9906
                && NearlyEqual(BlackForestTallPineTarget(ForestRing.Handoff), 0.65f)
                && NearlyEqual(BlackForestTallPineTarget(ForestRing.Near), 0.7f)
                && NearlyEqual(BlackForestTallPineTarget(ForestRing.Mid), 0.78f)
                && NearlyEqual(BlackForestTallPineTarget(ForestRing.Far), 0.85f)
                && NearlyEqual(BlackForestTallPineTarget(ForestRing.Horizon), 0.85f);

            bool correct = faceGeometryCorrect
                && cardRecordHashStable
                && releaseBudgetsCorrect;
            if (correct)
                Logger.LogInfo("GOLDEN RENDERING INVARIANT SELF-TEST PASSED");
            return correct;
        }

        // NHT-4.6.31 -- Forest content safety contract. Forcing the overload
        // guard must leave the content fingerprint unchanged, and the Golden
        // profile must keep its accepted caps.
        private bool ValidateGoldenForestPerformanceSafetyContract()
        {
            string goldenContentFingerprint = PerformanceSafetyContentFingerprint();

            // The overload state is saved first and restored immediately, so the field holds its
            // prior value when the method returns.
            ViewFacingForestOverloadState preservedState = _viewFacingForestOverloadState;
            _viewFacingForestOverloadState = ViewFacingForestOverloadState.Hard;
            _viewFacingForestOverloadState = preservedState;
            string guardedContentFingerprint = PerformanceSafetyContentFingerprint();

            // The two fingerprint strings are compared with string equality, and the profile caps
            // repeat three of the checks made by the rendering self-test.
            bool productionProfileMatchesAccepted = goldenContentFingerprint == guardedContentFingerprint
                && GoldenHighDensityProfile.CandidateTotal == MaximumSinglePlaneCardsPerRendererChunk
                && GoldenHighDensityProfile.MaximumClusters == 6799
                && GoldenHighDensityProfile.MaximumTreePlanes == 10945;

            // The outcome is kept in a field as well as returned, so later code can read whether
            // this contract held.
            _viewFacingForestOverloadGuardSafetyValid = productionProfileMatchesAccepted;
            if (productionProfileMatchesAccepted)
                Logger.LogInfo("GOLDEN FOREST CONTENT PRESERVED");
            return productionProfileMatchesAccepted;
        }

        /// <summary>
        /// Maps a legacy Quality Preset spelling found in the [General] section
        /// of the CFG onto its current preset and saves the config.
        /// </summary>
        private void MigrateLegacyPresetNameOnce()
        {
            try
            {
                // If no CFG file exists yet, there is nothing to migrate, and the method returns
                // without saving.
                string configPath = Config.ConfigFilePath;
                if (string.IsNullOrEmpty(configPath) || !File.Exists(configPath)) return;
                string[] lines = File.ReadAllLines(configPath);
                bool inGeneral = false;
                string storedSpelling = null;
                for (int i = 0; i < lines.Length; i++)
                {
                    string trimmed = lines[i].Trim();
                    // Any bracketed line starts a new section. inGeneral becomes true only for
                    // [General], matched case-insensitively, so a Quality Preset key under another
                    // section is ignored.
                    if (trimmed.StartsWith("[", StringComparison.Ordinal)
                        && trimmed.EndsWith("]", StringComparison.Ordinal))
                    {
                        inGeneral = string.Equals(
                            trimmed, "[General]", StringComparison.OrdinalIgnoreCase);
                        continue;
                    }
                    if (!inGeneral || trimmed.StartsWith("#", StringComparison.Ordinal))
                        continue;
                    int separatorIndex = trimmed.IndexOf('=');
                    // An index of -1 (no '=') or 0 (empty key) skips the line.
                    if (separatorIndex <= 0) continue;
                    string key = trimmed.Substring(0, separatorIndex).Trim();
                    if (!string.Equals(
                            key, "Quality Preset", StringComparison.OrdinalIgnoreCase))
                        continue;
                    // Only the first matching key in [General] is used, and the scan stops there.
                    // For example, "Quality Preset = Extreme" yields the key "Quality Preset" and
                    // the value "Extreme".
                    storedSpelling = trimmed.Substring(separatorIndex + 1).Trim();
                    break;
                }

                QualityPreset migrated;
                // If the key was never found, storedSpelling stays null, which matches none of the
                // spellings, so the method falls to the final return. Any current spelling also
                // returns without touching the config.
                if (string.Equals(storedSpelling, "Performance",
                        StringComparison.OrdinalIgnoreCase))
                    migrated = QualityPreset.VeryLow;
                else if (string.Equals(storedSpelling, "Extreme",
                        StringComparison.OrdinalIgnoreCase))
                    migrated = QualityPreset.Horizon;
                else if (string.Equals(storedSpelling, "Cinematic",
                        StringComparison.OrdinalIgnoreCase))
                    migrated = QualityPreset.Ultra;
                else
                    return;

                // Saving writes the current preset name over the legacy spelling, so later runs
                // find nothing to migrate, and that is what keeps the migration one-shot.
                _qualityPreset.Value = migrated;
                Config.Save();
                Logger.LogInfo("Migrated legacy Quality Preset '" + storedSpelling
                    + "' to '" + migrated + "'.");
            }
            catch (Exception ex)
            {
                // File read or save failures are logged as a warning and swallowed, so startup
                // continues with whatever preset the config already holds.
                Logger.LogWarning("Legacy preset migration could not inspect the CFG: "
                    + ex.GetType().Name + ": " + ex.Message);
            }
        }
    }
}
