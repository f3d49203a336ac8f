/*
 * Registers the plugin's whole settings surface with BepInEx in one pass. Each Config.Bind call
 * either loads the saved value for a section and key from the cfg file or writes the given
 * default, and the returned ConfigEntry is kept in a field that the renderer, streaming,
 * grounding, lighting and calibration code read afterwards. Entries given an AcceptableValueRange
 * are clamped into that range on load and on every later assignment. Four migration steps run
 * between the binds, each placed after the entries it touches, so existing cfg files change only
 * where the code rewrites them explicitly.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace TelbeVex
{
    public sealed partial class TelbeVexPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Assigns every ConfigEntry field the plugin reads, so code that runs before this sees
        /// those fields unassigned. BepInEx keeps the value already stored in the cfg file, so
        /// editing a default below reaches only installs whose file lacks that key. Existing files
        /// change only through the explicit migration calls in this method. Renaming a section or
        /// key string makes BepInEx treat it as a brand-new setting with its default, and the old
        /// value is left behind unread in the file.
        /// </summary>
        private void BindConfig()
        {
            // Path.Combine joins DefaultProfileDir with a relative path that already contains
            // backslashes. Combine inserts a separator between the two parts but leaves the
            // embedded backslashes as written. A null DefaultProfileDir would make Combine throw
            // ArgumentNullException before any setting is bound. The result is only the default of
            // the Map Folder entry; a cfg that already holds a folder keeps its own path.
            string defaultMapFolder = System.IO.Path.Combine(
                DefaultProfileDir,
                "BepInEx\\plugins\\JereKuusela-BetterContinents\\custommaps");

            // Built the same way and used only as the default of the config-file entry in the
            // Files section. A cfg that already stores a path ignores this value.
            string defaultBetterConfig = System.IO.Path.Combine(
                DefaultProfileDir,
                "BepInEx\\config\\BetterContinents.cfg");

            // Third composed default, this time for the render-limits cfg path. It seeds the Files
            // entry that the Compatibility switches below decide whether to require.
            string defaultRenderConfig = System.IO.Path.Combine(
                DefaultProfileDir,
                "BepInEx\\config\\render_limits.cfg");

            // A bool with a plain string description, so BepInEx attaches no acceptable-value
            // range. The key "Enabled" is also bound in the Forest section. Section and key
            // together form the identity, so the two are separate settings with separate saved
            // values.
            _enabled = Config.Bind(
                "General",
                "Enabled",
                true,
                "Master switch for the visual-only horizon renderer.");

            // Only affects when providers may be created. With it true, binding waits for a
            // player, ZoneSystem and WorldGenerator, so a menu or startup generator is never used
            // as the world source. Turning it off removes that wait and nothing else in this
            // binding.
            _waitForGameplayWorld = Config.Bind(
                "General",
                "Wait For Real Gameplay World",
                true,
                "Prevents Horizon Lift from binding to Valheim's menu/startup WorldGenerator. The renderer waits until a real player, ZoneSystem and WorldGenerator exist before creating far terrain/forest providers.");

            // Works with Water Surface Mode in the Water section, whose Auto mode also reads the
            // ZoneSystem water level. With this true, the procedural provider stays idle until
            // that level exists, so tree cards are never checked against an unknown water height.
            _requireWaterSystemForProceduralWorld = Config.Bind(
                "General",
                "Require Water System For Procedural World",
                true,
                "ProceduralWorld provider waits for ZoneSystem water level before it can render. This prevents far tree cards from being validated against an unresolved water surface.");

            // An enum entry. BepInEx writes the member name as text, so renaming a WorldDataMode
            // member leaves saved text that no longer matches any member. Auto depends on the
            // exact-sampler switch in the Terrain section: with that switch off, the custom-map
            // provider cannot become ready, and Auto falls to ProceduralWorld per this
            // description.
            _worldDataMode = Config.Bind(
                "General",
                "World Data Mode",
                WorldDataMode.Auto,
                "Auto keeps Better Continents custom maps when the exact sampler is ready, otherwise uses native ProceduralWorld. BetterContinentsCustomMap and ProceduralWorld force one provider.");

            // Clamped to 2000..30000 metres. A cfg value of 50000 loads as 30000, and 500 loads as
            // 2000. The default of 10500 is the standard world radius named in the description.
            _proceduralWorldRadius = Config.Bind(
                "Procedural World",
                "World Radius",
                10500f,
                new ConfigDescription(
                    "Native procedural-world radius in metres. Standard Valheim worlds use 10500. Increase only for a modded generator with a larger real world.",
                    new AcceptableValueRange<float>(2000f, 30000f)));

            // A text entry with no validation. BepInEx accepts any string, so an empty or missing
            // folder passes binding untouched and fails only where the folder is read. The default
            // is the path composed at the top of this method.
            _mapFolder = Config.Bind(
                "Files",
                "Map Folder",
                defaultMapFolder,
                "Better Continents custommaps folder containing heightmap.png, forestmap.png and horizoncolormap.png.");

            // Like Map Folder, this is an unvalidated string whose default comes from the composed
            // path above. BepInEx does not check whether the file exists when binding.
            _betterContinentsConfigFile = Config.Bind(
                "Files",
                "Better Continents Config File",
                defaultBetterConfig,
                "Active BetterContinents.cfg. Read-only.");

            // Described as feeding only the native-envelope calculation. The Compatibility entries
            // below decide whether a missing file blocks geometry; with their defaults it does
            // not.
            _renderLimitsConfigFile = Config.Bind(
                "Files",
                "Render Limits Config File",
                defaultRenderConfig,
                "Active render_limits.cfg. Read-only; used only to compute a safe native envelope.");

            // This and the four entries after it hold bare file names, not paths. None has a
            // format or existence check at bind time. A cfg that lacks these keys receives exactly
            // these names, so they must match the image files that are actually present.
            _heightMapFile = Config.Bind(
                "Files",
                "Height Map File",
                "heightmap.png",
                "Existing Better Continents height map. Read for validation only; final geometry never directly samples it for height.");

            // The colour, forest and height images are described as aligned to one map frame. A
            // colour map with a different layout would not be caught here.
            _colourMapFile = Config.Bind(
                "Files",
                "Horizon Colour Map File",
                "horizoncolormap.png",
                "RGB terrain colour texture aligned to the Better Continents map.");

            // Read as grayscale density. Thresholding and multiplication by the Forest section's
            // density settings is what turns this image into candidate cells.
            _forestMapFile = Config.Bind(
                "Files",
                "Forest Map File",
                "forestmap.png",
                "Grayscale forest-density map aligned to the Better Continents map.");

            // Holds only the preferred atlas name. The fallback to treeatlas.png named in the
            // description is a loading concern, not something this binding performs.
            _treeAtlasFile = Config.Bind(
                "Files",
                "Tree Atlas File",
                "nh_mixed_treeatlas.png",
                "Runtime mixed tree-card atlas beside TelbeVex.dll. Falls back to legacy treeatlas.png only if this file is missing or invalid.");

            // Same arrangement as the tree atlas: a preferred name, with the described fallback to
            // canopyatlas.png happening when the atlas is loaded.
            _canopyAtlasFile = Config.Bind(
                "Files",
                "Canopy Atlas File",
                "nh_mixed_canopyatlas.png",
                "Runtime mixed canopy/treeline atlas beside TelbeVex.dll. Falls back to legacy canopyatlas.png only if this file is missing or invalid.");

            // Biome-specific atlas name. The description gives no fallback for it, unlike the two
            // mixed atlases above.
            _mountainBiomeAtlasFile = Config.Bind(
                "Files",
                "Mountain Biome Atlas File",
                "nh_mountain_biome_atlas.png",
                "Runtime mountain biome card atlas beside TelbeVex.dll. Read-only.");

            // Swamp atlas name. The Swamp Diagnostics colour switch further down tints the
            // material made from this atlas.
            _swampBiomeAtlasFile = Config.Bind(
                "Files",
                "Swamp Biome Atlas File",
                "nh_swamp_biome_atlas.png",
                "Runtime swamp biome card atlas beside TelbeVex.dll. Read-only.");

            // Default FALSE: geometry does not require Render Limits -- it
            // uses runtime zone values, the manual near-world exclusion
            // radius, or the safe minimum fallback.
            _requireRenderLimits = Config.Bind(
                "Compatibility",
                "Require Render Limits",
                false,
                "Optional integration only. When false (default), Horizon Lift builds geometry without Render Limits, using runtime zone values, the manual radius, or the safe minimum exclusion fallback.");

            // Matters only when render-limits data is absent. With it true, the manual radius
            // supplies the exclusion envelope; when the manual radius is 0, the minimum radius
            // below supplies it instead, so geometry still generates without the optional
            // integration.
            _allowManualEnvelopeWithoutRenderLimits = Config.Bind(
                "Compatibility",
                "Allow Manual Radius Without Render Limits",
                true,
                "When Render Limits is absent, the Manual Near World Exclusion Radius (or the safe minimum fallback) defines the exclusion envelope so geometry still generates.");

            // Zero is the sentinel for "compute from render limits", which is why the range starts
            // at 0 and not at the 500 m floor of the next entry. File values are clamped to
            // 0..4000, so 4500 loads as 4000.
            _manualNearWorldExclusionRadius = Config.Bind(
                "Terrain",
                "Manual Near World Exclusion Radius",
                0.0f,
                new ConfigDescription(
                    "Metres around the player where Horizon Lift creates no geometry. 0 computes from Render Limits.",
                    new AcceptableValueRange<float>(0.0f, 4000.0f)));

            // The range starts at 500, so this floor cannot be configured lower: a cfg value of
            // 200 loads as 500. This binding does not compare it with the manual radius, so a
            // manual radius of 300 and a minimum of 500 both load as written.
            _minimumNearWorldExclusionRadius = Config.Bind(
                "Terrain",
                "Minimum Near World Exclusion Radius",
                500.0f,
                new ConfigDescription(
                    "Hard minimum safe exclusion radius, after Render Limits calculation.",
                    new AcceptableValueRange<float>(500.0f, 4000.0f)));

            // Per the description, this is added to the render-limits terrain and object
            // distances. A 1000 m distance with the default 128 m padding gives a 1128 m envelope.
            // The value is clamped to 0..800.
            _nativeEnvelopePadding = Config.Bind(
                "Terrain",
                "Native Envelope Padding",
                128f,
                new ConfigDescription(
                    "Extra safety padding added to Render Limits terrain/object distances.",
                    new AcceptableValueRange<float>(0.0f, 800.0f)));

            // An enum bound before MigrateLegacyPresetNameOnce so that the migration has an entry
            // to read and rewrite. Presets are described as choosing only E and capacity ceilings.
            // Tree density has its own preset in the Tree Card Density group, linked only when
            // Auto Match is on.
            _qualityPreset = Config.Bind("General", "Quality Preset", QualityPreset.Horizon,
                "VeryLow | Low | Balanced | Medium | High | Ultra | Horizon | Custom. Standard presets select only E and capacity/workload ceilings. They never alter H, TreeStart, local density, biome multipliers, card appearance, grounding, water safety, fog, weather, lighting, or terrain. Legacy Performance/Extreme/Cinematic names are migrated once to VeryLow/Horizon/Ultra.");
            // Runs immediately after the preset entry exists. Moving it above the bind would leave
            // _qualityPreset unassigned when the migration runs.
            MigrateLegacyPresetNameOnce();

            // Consulted only when Native Treeline Mode is AutoDetect. That mode entry defaults to
            // ManualCalibrated, so on a fresh cfg this switch has no stated effect.
            _autoDetectNativeTreeViewDistance = Config.Bind("Preset Ranges", "Auto Detect Native Tree View Distance", true,
                "When true and Native Treeline Mode = Auto Detect, Horizon Lift tries to read the active native/tree visibility range (H) before using the fallback below.");
            // Its range of 100..4000 is wider than the calibrated radius range of 100..1500. A
            // fallback of 3000 therefore loads as written, while the same value in the calibrated
            // entry would load as 1500.
            _nativeTreeViewDistanceFallback = Config.Bind("Preset Ranges", "Native Tree View Distance Fallback", 215f,
                new ConfigDescription("Fallback native Valheim tree render distance H. It never overrides ManualCalibrated mode and is not a minimum start floor.", new AcceptableValueRange<float>(100f, 4000f)));

            // The default ManualCalibrated means a fresh cfg takes H from the calibrated radius
            // entry, not from autodetection or the fallback. The calibration save key is described
            // as switching this entry back to ManualCalibrated whenever a radius is saved.
            _nativeTreelineMode = Config.Bind("Native Treeline", "Native Treeline Mode", NativeTreelineMode.ManualCalibrated,
                "ManualCalibrated (release default) uses the saved Native Treeline Calibrated Radius as exact H and ignores every legacy fallback/start/exclusion/camera value. AutoDetect reads a dedicated tree/vegetation key. DefaultFallback uses only the fallback value.");
            // Both this entry and the fallback default to 215 m, so a fresh cfg yields the same H
            // under ManualCalibrated or DefaultFallback. Clamped to 100..1500.
            _nativeTreelineCalibratedRadius = Config.Bind("Native Treeline", "Native Treeline Calibrated Radius", 215f,
                new ConfigDescription("Exact calibrated native Valheim treeline H in metres. In ManualCalibrated mode this value is authoritative and no legacy offset, fallback, exclusion distance, object distance, or camera distance can change it.", new AcceptableValueRange<float>(100f, 1500f)));
            // The default comes from PrimaryCoverageCellSize. That constant also sets the boundary
            // chunk size default, the maximum valid-land gap default, the seam tolerance's upper
            // bound and several lower bounds in the streaming and adaptive groups, so changing it
            // moves all of them together. In the description's example, H 215 minus O 16 starts
            // cards at 199 m.
            _nativeTreelineSeamOverlap = Config.Bind("Native Treeline", "Native Treeline Seam Overlap", PrimaryCoverageCellSize,
                new ConfigDescription("O: a small deterministic blend band subtracted from H. With H=215m and O=16m, detailed cards may begin at 199m so the last native trees and first cards overlap instead of leaving a visible Black Forest gap.", new AcceptableValueRange<float>(0f, 48f)));
            // The range of -100..300 allows a negative offset. Under the default ManualCalibrated
            // mode the description says this offset is not applied, so it only matters in the
            // other two modes.
            _nativeTreelineHandoffOffset = Config.Bind("Native Treeline", "Native Treeline Handoff Offset", 0f,
                new ConfigDescription("Legacy compatibility setting. Ignored when Native Treeline Mode = ManualCalibrated so a saved H remains exact. It may adjust only AutoDetect/DefaultFallback experiments.", new AcceptableValueRange<float>(-100f, 300f)));
            // Clamped to 8..32 m, finer than the 32..128 m of Normal Forest Chunk Size. The band
            // it covers runs from the inner boundary out to H + 128 m, which is 343 m for H 215.
            _nativeTreelineBoundaryChunkSize = Config.Bind("Native Treeline", "Native Treeline Boundary Chunk Size", PrimaryCoverageCellSize,
                new ConfigDescription("Size (metres) of New Horizons visibility chunks within the boundary band (effective inner boundary through H+128m). Smaller than the normal far chunk size so a whole chunk is never hidden just because one card inside it crosses the inner boundary.", new AcceptableValueRange<float>(8f, 32f)));
            // The description names 64 m as standard. The default is read from
            // StandardForestVisibilityChunkSize rather than written as a literal, so that constant
            // is the place to change it.
            _normalForestChunkSize = Config.Bind("Native Treeline", "Normal Forest Chunk Size", StandardForestVisibilityChunkSize,
                new ConfigDescription("World-space size of normal fixed renderer sub-chunks outside the handoff band. Standard release value is 64m.", new AcceptableValueRange<float>(32f, 128f)));

            // This is separate from Tree Card End Distance because grouped
            // canopy wedges can be large. Keeping the canopy start beyond
            // the card-end band avoids giant rectangular wall planes near
            // the player.
            _canopyHandoffOffset = Config.Bind("Native Treeline", "Canopy Handoff Offset", 1300f,
                new ConfigDescription("Metres added only to EffectiveTreeCardStart for broad canopy/forest-mass cards. Detailed individual tree cards still begin at TreeStart. The release default deliberately keeps canopy beyond the close and near rings so atlas masses cannot appear as giant rectangular walls near the player.", new AcceptableValueRange<float>(300f, 3000f)));
            // With the bound ranges, H is at least 100 and O at most 48, so H - O never falls
            // below 52. The max(0, …) in the stated formula therefore only matters for an H taken
            // from outside those ranges, such as autodetection.
            _enforceStrictCalibratedTreeline = Config.Bind("Native Treeline", "Enforce Strict Calibrated Treeline", true,
                "When true, TreeStart = max(0, H - O) is the exact minimum visible edge. The configured seam overlap is honoured, but no card may render closer than TreeStart.");
            // Clamped to 0..32 like its neighbours, but its description marks it informational
            // only. The seam is described as a hard edge at H, or at H - O when strict enforcement
            // is off.
            _nativeTreelineSeamFadeWidth = Config.Bind("Native Treeline", "Native Treeline Seam Fade Width", 8f,
                new ConfigDescription("Reserved for a future material-level alpha fade at the handoff seam. NOT implemented as a shader-level fade this pass (would require a new vertex-colour channel and shader change) -- see IMPLEMENTATION_NOTES_v4.6.0.md. Currently informational only; the boundary itself is always a hard geometric edge at H (or H-O if strict enforcement is off).", new AcceptableValueRange<float>(0f, 32f)));
            // The upper bound is PrimaryCoverageCellSize, so this diagnostic tolerance can never
            // exceed the seam-overlap default. Its description says it never moves TreeStart.
            _nativeTreelineSeamTolerance = Config.Bind("Native Treeline", "Native Treeline Seam Tolerance", 6f,
                new ConfigDescription("Diagnostic-only measurement tolerance in metres. It never changes TreeStart or generation.", new AcceptableValueRange<float>(0f, PrimaryCoverageCellSize)));
            // Coverage-first pass across the close band. It only tilts the acceptance roll, and
            // every forced candidate still meets the same grounding rules, so turning it on cannot
            // place a tree where an ordinary card would be refused.
            _enableHandoffFill = Config.Bind("Native Treeline Handoff Fill", "Enable Guaranteed Handoff Fill", true,
                "When true, a deterministic fixed-world-space coverage pass runs across the band from H to H + Handoff Fill Band Width, biasing the ordinary candidate acceptance roll toward acceptance so the band does not depend on chance alone. Every forced candidate still passes the same strict grounding as an ordinary card -- this never places a floating tree.");
            // Measured outward from TreeStart. With TreeStart at 199 m and the default width of
            // 450 m, the band ends at 649 m. Clamped to 64..800.
            _handoffFillBandWidth = Config.Bind("Native Treeline Handoff Fill", "Handoff Fill Band Width", 450f,
                new ConfigDescription("Width in metres of the deterministic coverage-first band, measured outward from TreeStart. The wider band covers Black Forest shorelines seen from boats and elevated viewpoints.", new AcceptableValueRange<float>(64f, 800f)));
            // A fraction clamped to 0..1. At 0.95, ninety-five of every hundred valid forest-land
            // positions in the close band are meant to be covered. Diagnostics compare against it;
            // it is a target, not an acceptance gate.
            _handoffFillMinimumCoverage = Config.Bind("Native Treeline Handoff Fill", "Handoff Fill Minimum Coverage", 0.95f,
                new ConfigDescription("Minimum spatial coverage target across valid forest land in the close handoff band.", new AcceptableValueRange<float>(0f, 1f)));
            // One spacing drives both handoff and primary coverage. On a square grid, 10 m gives
            // one candidate per 100 m², and raising it to 20 m cuts that to one per 400 m², a
            // quarter of the candidates. The Grid Retention entries below assume this 10 m grid.
            _handoffFillCandidateSpacing = Config.Bind("Native Treeline Handoff Fill", "Handoff Fill Candidate Spacing", 10f,
                new ConfigDescription("Absolute deterministic world-grid spacing used by handoff and primary coverage. Ten metres is the dense release default; strict grounding and water safety still apply.", new AcceptableValueRange<float>(6f, 40f)));
            // The default comes from PrimaryCoverageCellSize, shared with the seam overlap. It is
            // used only to decide when diagnostics report a handoff violation.
            _handoffFillMaximumGap = Config.Bind("Native Treeline Handoff Fill", "Handoff Fill Maximum Valid-Land Gap", PrimaryCoverageCellSize,
                new ConfigDescription("Maximum accepted-card-centre gap on valid close forest land before diagnostics report a handoff violation.", new AcceptableValueRange<float>(8f, 64f)));
            // With this on, forced coverage still follows the biome ordering, with Black Forest
            // strongest and Plains sparsest. The handoff band therefore does not flatten biome
            // identity.
            _handoffFillUsesBiomeDensity = Config.Bind("Native Treeline Handoff Fill", "Handoff Fill Uses Biome Density", true,
                "When true, the forced-coverage strength within the band still varies by biome (Black Forest strongest, Plains sparsest) instead of forcing identical density everywhere.");
            // Keeps the forced pass from making exceptions for water or mis-resampled swamp. A
            // refused candidate is skipped exactly like an ordinary one.
            _handoffFillRequiresValidForestLand = Config.Bind("Native Treeline Handoff Fill", "Handoff Fill Requires Valid Forest Land", true,
                "When true, the handoff-fill pass never forces a candidate onto open ocean, unsupported water, or (for swamp candidates) land that resampled away from actual swamp -- it is rejected/skipped there exactly like an ordinary candidate, never forced to float.");

            // A deterministic primary pass over every requested tile with valid land, run before
            // optional reinforcement. The per-biome targets, retention fractions and maximum gaps
            // below all tune this pass.
            _enableContinuousForestCoverage = Config.Bind("Continuous Forest Coverage", "Enable Continuous Forest Coverage", true,
                "Builds one deterministic primary forest pass across every requested tile containing valid land before optional reinforcement. This is the release fix for large empty land patches between dense card clumps.");
            // Per-biome coverage targets, each clamped to 0..1. Meadows, Black Forest, Swamp,
            // Mountain and Plains take their defaults from named constants, while Mistlands (0.7),
            // Ashlands (0.18) and Deep North (0.5) use literals. A nearest-neighbour gap check
            // enforces them.
            _continuousMeadowsCoverage = Config.Bind("Continuous Forest Coverage", "Meadows Continuous Coverage", DefaultMeadowsContinuousCoverage, new ConfigDescription("Minimum valid-land coverage target for Meadows forest land, enforced by the guaranteed nearest-neighbour gap check (v4.6.11).", new AcceptableValueRange<float>(0f, 1f)));
            _continuousBlackForestCoverage = Config.Bind("Continuous Forest Coverage", "Black Forest Continuous Coverage", DefaultBlackForestContinuousCoverage, new ConfigDescription("Minimum valid-land coverage target for Black Forest, the strongest of any biome and backed by a dedicated second recovery pass (v4.6.11).", new AcceptableValueRange<float>(0f, 1f)));
            _continuousSwampCoverage = Config.Bind("Continuous Forest Coverage", "Swamp Continuous Coverage", DefaultSwampContinuousCoverage, new ConfigDescription("Minimum valid-land coverage target on supported final-position swamp land only.", new AcceptableValueRange<float>(0f, 1f)));
            _continuousMountainCoverage = Config.Bind("Continuous Forest Coverage", "Mountain Continuous Coverage", DefaultMountainContinuousCoverage, new ConfigDescription("Minimum valid-land coverage target on valid mountain tree land.", new AcceptableValueRange<float>(0f, 1f)));
            _continuousPlainsCoverage = Config.Bind("Continuous Forest Coverage", "Plains Continuous Coverage", DefaultPlainsContinuousCoverage, new ConfigDescription("Minimum valid-land coverage target for Plains. Plains remains the least dense ordinary biome.", new AcceptableValueRange<float>(0f, 1f)));
            // Mistlands uses a literal default of 0.7, between the restrained Ashlands value and
            // the constant-driven ordinary biomes.
            _continuousMistlandsCoverage = Config.Bind("Continuous Forest Coverage", "Mistlands Continuous Coverage", 0.7f, new ConfigDescription("Moderate primary-grid occupancy for Mistlands.", new AcceptableValueRange<float>(0f, 1f)));
            _continuousAshlandsCoverage = Config.Bind("Continuous Forest Coverage", "Ashlands Continuous Coverage", 0.18f, new ConfigDescription("Restrained primary-grid occupancy for Ashlands.", new AcceptableValueRange<float>(0f, 1f)));
            _continuousDeepNorthCoverage = Config.Bind("Continuous Forest Coverage", "Deep North Continuous Coverage", 0.5f, new ConfigDescription("Primary-grid occupancy for Deep North.", new AcceptableValueRange<float>(0f, 1f)));
            // Fractions of the 10 m candidate grid kept per ring, each clamped to 0.1..1, so no
            // ring drops below one candidate in ten. One square kilometre holds 10,000 grid
            // points, so Far at 0.85 keeps about 8,500 and Horizon at 0.7 about 7,000.
            _continuousNearGridRetention = Config.Bind("Continuous Forest Coverage", "Near Grid Retention", 1f,
                new ConfigDescription("Fraction of the 10m candidate grid retained in the handoff and near rings during primary coverage.", new AcceptableValueRange<float>(0.1f, 1f)));
            _continuousMidGridRetention = Config.Bind("Continuous Forest Coverage", "Mid Grid Retention", 1f,
                new ConfigDescription("Fraction of the 10m candidate grid retained in the mid-distance ring during primary coverage.", new AcceptableValueRange<float>(0.1f, 1f)));
            _continuousFarGridRetention = Config.Bind("Continuous Forest Coverage", "Far Grid Retention", 0.85f,
                new ConfigDescription("Fraction of the 10m candidate grid retained in the far ring during primary coverage.", new AcceptableValueRange<float>(0.1f, 1f)));
            _continuousHorizonGridRetention = Config.Bind("Continuous Forest Coverage", "Horizon Grid Retention", 0.7f,
                new ConfigDescription("Fraction of the 10m candidate grid retained in the horizon ring during primary coverage.", new AcceptableValueRange<float>(0.1f, 1f)));
            // Allowed gaps widen outward. Handoff and Near take their defaults from constants;
            // Mid, Far and Horizon use 30, 42 and 60 m. Their range ceilings also grow from 60 to
            // 90, 150, 260 and 400 m. No check here keeps an inner ring's gap below an outer
            // one's.
            _coverageHandoffMaximumGap = Config.Bind("Continuous Forest Coverage", "Handoff Ring Maximum Coverage Gap", GoldenBlackForestSupportMaximumWidth,
                new ConfigDescription("Maximum distance from any valid-land point to the nearest accepted primary card in the Handoff ring, enforced by a real spatial nearest-neighbour check (v4.6.11).", new AcceptableValueRange<float>(6f, 60f)));
            _coverageNearMaximumGap = Config.Bind("Continuous Forest Coverage", "Near Ring Maximum Coverage Gap", GoldenMountainSupportMaximumQuadWidth,
                new ConfigDescription("Maximum nearest accepted detailed-card gap on valid Near-ring land.", new AcceptableValueRange<float>(6f, 90f)));
            _coverageMidMaximumGap = Config.Bind("Continuous Forest Coverage", "Mid Ring Maximum Coverage Gap", 30f,
                new ConfigDescription("Maximum nearest accepted detailed-card gap on valid Mid-ring land.", new AcceptableValueRange<float>(8f, 150f)));
            _coverageFarMaximumGap = Config.Bind("Continuous Forest Coverage", "Far Ring Maximum Coverage Gap", 42f,
                new ConfigDescription("Maximum nearest accepted detailed-card gap on valid Far-ring land.", new AcceptableValueRange<float>(8f, 260f)));
            _coverageHorizonMaximumGap = Config.Bind("Continuous Forest Coverage", "Horizon Ring Maximum Coverage Gap", 60f,
                new ConfigDescription("Maximum nearest accepted detailed-card gap on valid Horizon-ring land.", new AcceptableValueRange<float>(8f, 400f)));
            // Same default of 48 m as Coastal Land Recovery Radius below, but a separate entry.
            // Changing one does not change the other.
            _coverageRepairRecoveryRadius = Config.Bind("Continuous Forest Coverage", "Coverage Repair Recovery Radius", 48f,
                new ConfigDescription("Maximum same-biome recovery search radius used when retrying an unresolved coverage hole.", new AcceptableValueRange<float>(8f, 96f)));
            // Clamped to 1..8. Black Forest holes receive double the retries per the description,
            // so the default 3 gives 6 and the maximum 8 gives 16 attempts before a hole is
            // dropped as exhausted.
            _coverageRepairMaxRetries = Config.Bind("Continuous Forest Coverage", "Coverage Repair Max Retries", 3,
                new ConfigDescription("Maximum number of repair attempts for an unresolved coverage hole before it is dropped as exhausted. Black Forest holes receive double this.", new AcceptableValueRange<int>(1, 8)));
            // The upper bound is ForestCoverageSectorCount. The Startup Performance Safety group
            // holds a separate hard per-frame repair cap of 1..4 that the description says applies
            // independently of this value.
            _coverageRepairJobsPerFrame = Config.Bind("Continuous Forest Coverage", "Coverage Repair Jobs Per Frame", 4,
                new ConfigDescription("Maximum number of repair queue entries processed per frame, keeping repair work incremental inside the existing frame budget.", new AcceptableValueRange<int>(1, ForestCoverageSectorCount)));
            // Only non-swamp cards are recovered. Every strict root, biome and water check is
            // rerun at the new position, so recovery cannot bypass water safety.
            _enableCoastalLandRecovery = Config.Bind("Continuous Forest Coverage", "Enable Coastal Land Recovery", true,
                "When a non-swamp card fails near a shoreline, search nearby deterministic positions in the same biome family and rerun every strict root, biome and water check.");
            // The search radius for the spiral samples counted by the next entry. At 48 m,
            // recovered cards stay within one repair radius of the rejected cell.
            _coastalLandRecoveryRadius = Config.Bind("Continuous Forest Coverage", "Coastal Land Recovery Radius", 48f,
                new ConfigDescription("Maximum deterministic search radius in metres for a nearby same-biome grounded tree position.", new AcceptableValueRange<float>(8f, 96f)));
            // Thirty-six deterministic samples spread over the 48 m radius. Fixed positions mean
            // the same coastline always recovers to the same spots.
            _coastalLandRecoveryAttempts = Config.Bind("Continuous Forest Coverage", "Coastal Land Recovery Attempts", 36,
                new ConfigDescription("Number of deterministic spiral samples used when recovering a rejected coastal card.", new AcceptableValueRange<int>(4, 96)));
            // A floor on detailed tree attempts per accepted cell in the close rings. Black
            // Forest's range reaches 6 and Meadows' below reaches 5, keeping Black Forest the
            // denser of the two.
            _blackForestNearMinimumSubclusters = Config.Bind("Continuous Forest Coverage", "Black Forest Near Minimum Subclusters", 5,
                new ConfigDescription("Minimum detailed tree attempts per accepted candidate cell in the Handoff and Near rings of Black Forest.", new AcceptableValueRange<int>(1, 6)));
            _meadowsNearMinimumSubclusters = Config.Bind("Continuous Forest Coverage", "Meadows Near Minimum Subclusters", 2,
                new ConfigDescription("Minimum detailed tree attempts per accepted candidate cell in the Handoff and Near rings of Meadows.", new AcceptableValueRange<int>(1, 5)));
            // Lets transparent foliage hang over water while the central trunk footprint, sized by
            // the next entry, stays on dry land. Canopy and proxy masses keep their full-width
            // water checks.
            _allowDetailedTreeFoliageOverhangAtCoast = Config.Bind("Continuous Forest Coverage", "Allow Detailed Tree Foliage Overhang At Coast", true,
                "Allows transparent foliage pixels of detailed Meadows and Black Forest cards to extend over the shoreline while the central trunk/root safety footprint remains on supported dry land. Canopy and proxy masses keep full-width water checks.");
            // A 3.5 m central footprint for detailed coastal cards, clamped to 1..8 m. This is the
            // part that must prove dry land when foliage overhang is allowed.
            _coastalDetailedTreeWaterSafetyWidth = Config.Bind("Continuous Forest Coverage", "Coastal Detailed Tree Water Safety Width", 3.5f,
                new ConfigDescription("Width in metres of the central dry-land safety footprint used for detailed coastal tree cards.", new AcceptableValueRange<float>(1f, 8f)));
            // At 2.5 m this probe is far tighter than the 32 m generic non-swamp reject radius,
            // and applies only to detailed coastal trunks.
            _coastalDetailedTreeNearWaterRejectRadius = Config.Bind("Continuous Forest Coverage", "Coastal Detailed Tree Near Water Reject Radius", 2.5f,
                new ConfigDescription("Nearby-water probe radius for detailed coastal tree trunks. Broad canopy/proxy masses retain the generic non-swamp exclusion radius.", new AcceptableValueRange<float>(0f, 12f)));
            // The default reuses DefaultPlainsContinuousCoverage, the constant that also sets
            // Plains coverage, several ring budget shares, fog and chance multipliers, swamp depth
            // and float limits, and lower bounds of several ranges. Changing that constant shifts
            // all of them at once, and only for keys not yet in the cfg.
            _coastalDetailedTreeMinimumAboveWater = Config.Bind("Continuous Forest Coverage", "Coastal Detailed Tree Minimum Above Water", DefaultPlainsContinuousCoverage,
                new ConfigDescription("Minimum trunk/root terrain clearance above water for detailed coastal Meadows and Black Forest cards.", new AcceptableValueRange<float>(0.05f, 2f)));

            // Caps how many coverage cells are audited before yielding to the next frame. The
            // description states that pressure mode lowers this to eight regardless of the
            // configured value.
            _coverageCellsPerResumableStep = Config.Bind("Generation Hitch Guard", "Coverage Cells Per Resumable Step", 24,
                new ConfigDescription("Maximum valid-land coverage cells audited before yielding. Pressure mode reduces this to eight.", new AcceptableValueRange<int>(4, 128)));
            // Only this many coverage sectors hold full audit state at once. The rest stay as
            // lightweight keys until admitted.
            _maximumActiveCoverageAuditJobs = Config.Bind("Generation Hitch Guard", "Maximum Active Coverage Audit Jobs", 2,
                new ConfigDescription("Maximum admitted resumable coverage sectors. Remaining desired sectors stay as lightweight keys.", new AcceptableValueRange<int>(1, 8)));
            // Admission and commit of repair work are capped separately, so one frame can admit a
            // new repair job and commit a finished card without doing two of either.
            _maximumCoverageRepairJobsAdmittedPerFrame = Config.Bind("Generation Hitch Guard", "Maximum Coverage Repair Jobs Admitted Per Frame", 1,
                new ConfigDescription("Maximum new repair jobs admitted from audited sectors per frame.", new AcceptableValueRange<int>(1, 8)));
            _maximumCoverageRepairCardsCommittedPerFrame = Config.Bind("Generation Hitch Guard", "Maximum Coverage Repair Cards Committed Per Frame", 1,
                new ConfigDescription("Maximum accepted repair cards committed in one frame.", new AcceptableValueRange<int>(1, 4)));
            // A fairness bound. A desired sector waiting longer than this gets one bounded audit
            // step even under load.
            _maximumCoverageSectorStarvationSeconds = Config.Bind("Generation Hitch Guard", "Maximum Coverage Sector Starvation Seconds", 2f,
                new ConfigDescription("Maximum time a desired coverage sector may wait without one bounded audit step.", new AcceptableValueRange<float>(0.25f, 10f)));
            // Repair-only inland search for Meadows and Black Forest, with twice the 48 m radius
            // of ordinary coastal recovery.
            _coastalDryLandSearchRadius = Config.Bind("Generation Hitch Guard", "Coastal Dry-Land Search Radius", 96f,
                new ConfigDescription("Repair-only deterministic inland search radius for Meadows and Black Forest.", new AcceptableValueRange<float>(8f, 192f)));
            // With the defaults of 32 total attempts and 4 per resumable step, a full search spans
            // 8 steps. Under pressure mode's one attempt per step it spans 32 steps. The total is
            // kept across frames, not reset each frame.
            _coastalSearchMaximumAttempts = Config.Bind("Generation Hitch Guard", "Coastal Search Maximum Attempts", 32,
                new ConfigDescription("Total deterministic repair-only coastal attempts retained across frames.", new AcceptableValueRange<int>(4, 96)));
            _coastalSearchAttemptsPerResumableStep = Config.Bind("Generation Hitch Guard", "Coastal Search Attempts Per Resumable Step", 4,
                new ConfigDescription("Coastal recovery attempts processed before yielding. Pressure mode reduces this to one.", new AcceptableValueRange<int>(1, ForestCoverageSectorCount)));
            // The default and the per-step range ceiling above both come from
            // ForestCoverageSectorCount. Changing that constant moves the angular sample count and
            // several per-frame limits together.
            _coastalSearchAngularSamples = Config.Bind("Generation Hitch Guard", "Coastal Search Angular Samples", ForestCoverageSectorCount,
                new ConfigDescription("Deterministic angular directions used by repair-only inland recovery.", new AcceptableValueRange<int>(4, 32)));

            // Custom as the default means a cfg lacking this key keeps its manual tree-card
            // values. Nothing switches it to a named profile unless the user selects one.
            _treeCardDensityPreset = Config.Bind("Tree Card Density", "Tree Card Density Preset", TreeCardDensityPreset.Custom,
                "Named tree-density profile. Existing CFG values remain Custom until the user explicitly selects a named profile.");
            // Works together with the Custom default above so that startup does not overwrite
            // hand-tuned tree-card values.
            _preserveExistingManualTreeCardValues = Config.Bind("Tree Card Density", "Preserve Existing Manual Tree Card Values", true,
                "Preserve manual tree-card values and classify them as Custom instead of replacing them on startup.");
            // False keeps Quality Preset limited to range and capacity. True links the two preset
            // systems.
            _autoMatchTreeDensityToQualityPreset = Config.Bind("Tree Card Density", "Auto Match Tree Density To Quality Preset", false,
                "When false, Quality Preset controls range and capacity only.");
            // Reinforcement multipliers, each clamped to 0..4. The global value is 1.65 and the
            // biome values are Black Forest 2, Swamp 1, Mountain 1.15 and Plains 0.25. The Meadows
            // default is taken from GoldenMountainSupportMaximumRandomScale rather than a literal.
            _globalDistributedTreeDensity = Config.Bind("Tree Card Density", "Global Distributed Tree Density", 1.65f,
                new ConfigDescription("Global deterministic reinforcement density.", new AcceptableValueRange<float>(0f, 4f)));
            _blackForestDistributedDensity = Config.Bind("Tree Card Density", "Black Forest Distributed Density", 2f,
                new ConfigDescription("Black Forest reinforcement multiplier.", new AcceptableValueRange<float>(0f, 4f)));
            _meadowsDistributedDensity = Config.Bind("Tree Card Density", "Meadows Distributed Density", GoldenMountainSupportMaximumRandomScale,
                new ConfigDescription("Meadows reinforcement multiplier.", new AcceptableValueRange<float>(0f, 4f)));
            _swampDistributedDensity = Config.Bind("Tree Card Density", "Swamp Distributed Density", 1f,
                new ConfigDescription("Swamp compatibility multiplier; unchanged by the golden High profile.", new AcceptableValueRange<float>(0f, 4f)));
            _mountainDistributedDensity = Config.Bind("Tree Card Density", "Mountain Distributed Density", 1.15f,
                new ConfigDescription("Mountain reinforcement multiplier.", new AcceptableValueRange<float>(0f, 4f)));
            _plainsDistributedDensity = Config.Bind("Tree Card Density", "Plains Distributed Density", 0.25f,
                new ConfigDescription("Plains reinforcement multiplier.", new AcceptableValueRange<float>(0f, 4f)));

            // E, the distance added beyond H. Per the description, the outer range is min(H + E,
            // provider or world maximum): with H 215 and the default 4000, forest reaches 4215 m
            // unless the provider's limit is lower. E = 0 means no extended forest.
            _newHorizonsExtensionDistance = Config.Bind(
                "Tree Render Distance",
                "New Horizons Extension Distance",
                4000.0f,
                new ConfigDescription(
                    "E: additional forest distance beyond H, never an absolute player radius. FinalOuterRange = min(H + E, valid provider/world maximum).",
                    new AcceptableValueRange<float>(0.0f, 30000.0f)));

            // Master switch for the far terrain underlay only. Forest cards and canopy have their
            // own switches further down.
            _enableFarTerrain = Config.Bind(
                "Terrain",
                "Enable Far Terrain Underlay",
                true,
                "Draws the visual-only terrain underlay beyond the native Valheim/Render Limits envelope.");

            // The far mesh hole around the player, clamped to 300..4000. It is bound separately
            // from the exclusion radii in the Terrain section, and nothing here ties the two
            // together.
            _innerTerrainDistance = Config.Bind(
                "Terrain",
                "Inner Terrain Distance",
                1250.0f,
                new ConfigDescription(
                    "Far terrain mesh leaves this hole around the player. Real Valheim terrain owns the close world.",
                    new AcceptableValueRange<float>(300.0f, 4000.0f)));

            // Clamped to 0..30000 and used as the Custom preset's terrain range. The description
            // says presets derive their own range from native tree range and the provider boundary
            // instead of using this value.
            _farTerrainViewDistance = Config.Bind("Terrain", "Far Terrain View Distance",
                5200f,
                new ConfigDescription("Custom preset maximum range for lightweight far terrain. Presets calculate this from native tree range and the active world/provider boundary.", new AcceptableValueRange<float>(0f, 30000f)));
            // With a 700 m tile and 26 quads per edge, each quad spans about 26.9 m. A tile then
            // has 676 quads and 27 × 27 = 729 vertices.
            _farTerrainTileSize = Config.Bind("Terrain", "Far Terrain Tile Size", 700f,
                new ConfigDescription("Custom preset world metres per far terrain tile.", new AcceptableValueRange<float>(500f, 2500f)));
            _farTerrainMeshResolution = Config.Bind("Terrain", "Mesh Resolution", 26,
                new ConfigDescription("Custom preset quads per far terrain tile edge.", new AcceptableValueRange<int>(8, 64)));
            // A compatibility setting. The description says every tree start comes from
            // EffectiveTreeCardStart(), so changing this does not move cards.
            _farForestStartDistance = Config.Bind("Terrain", "Far Forest Start Distance", 0f,
                new ConfigDescription("Legacy compatibility setting; ignored for every tree/card start. Far forest routing always uses EffectiveTreeCardStart().", new AcceptableValueRange<float>(0f, 12000f)));
            // The distance at which the terrain forest tint reaches full strength, clamped to
            // 1200..16000.
            _farForestEndDistance = Config.Bind("Terrain", "Far Forest End Distance", 5200f,
                new ConfigDescription("Distance where far terrain forest tint reaches full strength (practical 1200-16000).", new AcceptableValueRange<float>(1200f, 16000f)));
            _forestTerrainTintStrength = Config.Bind("Terrain", "Forest Terrain Tint Strength", 0.8f,
                new ConfigDescription("How strongly forest-density areas are blended toward the forest tint.", new AcceptableValueRange<float>(0f, 1f)));
            // Stored as plain text, not as a Color. BepInEx does no format check here, so three
            // comma-separated components in 0..1 is only the convention the description gives.
            _forestTerrainTintColour = Config.Bind("Terrain", "Forest Terrain Tint Colour", "0.14,0.23,0.17",
                "RGB 0..1 tint applied to forested far-terrain areas.");
            // Clamped to 0..1.5, so the distance ramp can push the tint past the base strength of
            // the previous entry.
            _terrainDistanceTintStrength = Config.Bind("Terrain", "Distance Tint Strength", 1.1f,
                new ConfigDescription("How strongly forest tint grows between Far Forest Start Distance and Far Forest End Distance.", new AcceptableValueRange<float>(0f, 1.5f)));

            // Works only on the plugin's own terrain colours and card materials. The description
            // states the game's global fog is untouched.
            _enableHorizonClarity = Config.Bind("Horizon Clarity", "Enable Horizon Clarity", true,
                "Master switch. Adds contrast/darkness to New Horizons' OWN distant terrain colours and card materials so distant land/forest reads clearly instead of washing into pale fog. Does NOT change Valheim's global fog.");
            // Sub-switch under the master above. With this off, clarity adds nothing and the plain
            // colours render.
            _reduceHorizonHaze = Config.Bind("Horizon Clarity", "Reduce Horizon Haze", true,
                "When on, the clarity contrast/darkness is applied. When off, terrain/cards render at their plain colours.");
            // A global multiplier on both terrain and forest clarity, clamped to 0..2. At 0 all
            // clarity is cancelled; at 2 it is doubled.
            _horizonHazeStrength = Config.Bind("Horizon Clarity", "Horizon Haze Strength", 0.65f,
                new ConfigDescription("Overall clarity intensity multiplier applied to both terrain and forest clarity amounts.", new AcceptableValueRange<float>(0f, 2f)));
            _terrainDistanceFadeStrength = Config.Bind("Horizon Clarity", "Terrain Distance Fade Strength", 0.75f,
                new ConfigDescription("How strongly terrain clarity ramps up with distance. Higher = distant terrain keeps more definition.", new AcceptableValueRange<float>(0f, 2f)));
            _forestDistanceFadeStrength = Config.Bind("Horizon Clarity", "Forest Distance Fade Strength", 0.65f,
                new ConfigDescription("How strongly forest card clarity is applied. Higher = distant forest cards read darker/clearer against fog.", new AcceptableValueRange<float>(0f, 2f)));
            // Contrast targets where 1 means no change. Terrain defaults to 1.38 and forest tint
            // to 1.5, both clamped to 0.5..2.5.
            _farTerrainContrast = Config.Bind("Horizon Clarity", "Far Terrain Contrast", 1.38f,
                new ConfigDescription("Per-pixel contrast target for distant terrain colours. 1 = none.", new AcceptableValueRange<float>(0.5f, 2.5f)));
            _farForestContrast = Config.Bind("Horizon Clarity", "Far Forest Contrast", 1.5f,
                new ConfigDescription("Contrast target for distant forest tint on terrain. 1 = none.", new AcceptableValueRange<float>(0.5f, 2.5f)));
            // Darkness works the other way from contrast: 1 leaves colours unchanged and lower
            // values darken. The terrain entry's upper bound comes from
            // GoldenMountainSupportWidthMultiplier instead of 1.
            _farForestDarkness = Config.Bind("Horizon Clarity", "Far Forest Darkness", 0.74f,
                new ConfigDescription("Darkness applied to forest card materials so they survive fog washing. 1 = unchanged; lower = darker/clearer.", new AcceptableValueRange<float>(0.4f, 1f)));
            _farTerrainDarkness = Config.Bind("Horizon Clarity", "Far Terrain Darkness", 0.88f,
                new ConfigDescription("Darkness applied to distant terrain colours. 1 = unchanged; lower = darker/clearer.", new AcceptableValueRange<float>(0.4f, GoldenMountainSupportWidthMultiplier)));
            // Per the description, the shader decides whether alpha takes effect, since cutout
            // shaders may ignore it. Trees default to solid and canopy to 0.97.
            _farTreeAlpha = Config.Bind("Horizon Clarity", "Far Tree Alpha", 1f,
                new ConfigDescription("Tree card material alpha. 1 = solid. Effect depends on the card shader (cutout shaders may ignore alpha).", new AcceptableValueRange<float>(0.3f, 1f)));
            _farCanopyAlpha = Config.Bind("Horizon Clarity", "Far Canopy Alpha", 0.97f,
                new ConfigDescription("Canopy card material alpha. Slightly under 1 softens distant canopy.", new AcceptableValueRange<float>(0.3f, 1f)));
            // Kept true so fog is never removed. Clarity only helps the plugin's meshes read
            // through it.
            _preserveWeatherFog = Config.Bind("Horizon Clarity", "Preserve Weather Fog", true,
                "Kept true: New Horizons never removes Valheim's fog. Weather still sets the mood; clarity only helps the mod's own meshes read through it.");
            // Scales the three weather boosts that follow: 0 ignores weather and 1 applies them
            // fully. The default comes from BlackForestBroadCellFractionThreshold.
            _weatherFogInfluence = Config.Bind("Horizon Clarity", "Weather Fog Influence", BlackForestBroadCellFractionThreshold,
                new ConfigDescription("How strongly the weather visibility boosts below modulate clarity. 0 = ignore weather; 1 = full weather influence.", new AcceptableValueRange<float>(0f, 1f)));
            // Multipliers by weather. Clear weather uses a constant default above 1 per the
            // description, mist 0.85 and storm 0.75. At full influence a storm multiplies clarity
            // by 0.75.
            _clearWeatherVisibilityBoost = Config.Bind("Horizon Clarity", "Clear Weather Visibility Boost", GoldenMountainSupportHeightMultiplier,
                new ConfigDescription("Clarity multiplier in clear weather (>1 = distant forest/terrain pops more on clear days).", new AcceptableValueRange<float>(0.5f, 2f)));
            _mistWeatherVisibilityBoost = Config.Bind("Horizon Clarity", "Mist Weather Visibility Boost", 0.85f,
                new ConfigDescription("Clarity multiplier in mist/fog (<1 keeps mist atmospheric).", new AcceptableValueRange<float>(0.3f, 1.5f)));
            _stormWeatherVisibilityBoost = Config.Bind("Horizon Clarity", "Storm Weather Visibility Boost", 0.75f,
                new ConfigDescription("Clarity multiplier in thunderstorm/storm (<1 keeps storms dark and enclosed).", new AcceptableValueRange<float>(0.3f, 1.5f)));

            // Clamped to 0..0.6. Shading is baked when terrain tiles are built, not per frame.
            _terrainSlopeShadingStrength = Config.Bind("Terrain", "Baked Slope Shading Strength", 0.24f,
                new ConfigDescription("Subtle build-time terrain shading. Adds depth to ridges and bare rock without adding geometry.", new AcceptableValueRange<float>(0f, 0.6f)));

            // With this off, the custom-map provider refuses to run rather than reading height
            // from the image directly. That is why the description ties Auto mode in World Data
            // Mode to the sampler being ready.
            _useBetterContinentsExactSampler = Config.Bind("Terrain", "Use Better Continents Exact Sampler", true,
                "Required for Quarano custom-map mode. If disabled, BetterContinentsCustomMap provider fails closed rather than using direct heightmap height.");

            // Applied after provider ground height, clamped to -5..2 m. The default of -0.25 sinks
            // the far terrain slightly under the sampled height.
            _verticalOffset = Config.Bind("Terrain", "Vertical Offset", -0.25f,
                new ConfigDescription("Small offset applied after provider ground height. Keep near zero.", new AcceptableValueRange<float>(-5f, 2f)));

            // Same key "Enabled" as the General master switch, but in the Forest section, so it is
            // a separate setting covering only forest masses, transition cards and canopy
            // silhouettes.
            _forestContinuityEnabled = Config.Bind("Forest", "Enabled", true,
                "Enables fixed-world low-poly forest masses, transition cards and distant canopy/treeline silhouettes.");

            // This and the next three entries are compatibility settings. Their descriptions say
            // card starts come only from EffectiveTreeCardStart(), so none of them sets a floor or
            // moves the start.
            _continuityStartDistance = Config.Bind("Forest", "Continuity Start Distance", 0f,
                new ConfigDescription("Legacy compatibility setting; ignored. ContinuityStart is always EffectiveTreeCardStart().", new AcceptableValueRange<float>(0f, 1200f)));
            _decoupleForestStartFromTerrainExclusion = Config.Bind("Forest", "Decouple Forest Start From Terrain Exclusion", true,
                "Legacy compatibility switch; tree/card starts are now always decoupled from terrain exclusion.");
            _minimumForestStartDistance = Config.Bind("Forest", "Minimum Forest Start Distance", 0f,
                new ConfigDescription("Legacy compatibility setting; ignored. No 500m/550m or other minimum start floor is active.", new AcceptableValueRange<float>(0f, 1200f)));
            _forestExclusionMarginScale = Config.Bind("Forest", "Forest Exclusion Margin Scale", 0f,
                new ConfigDescription("Legacy compatibility setting; ignored by the authoritative final visible-edge boundary.", new AcceptableValueRange<float>(0f, 1f)));

            // Clamped to 900..14000. Swamp Tree Card End Distance is also capped by this value per
            // its description, so with the defaults swamp cards end at min(7500, 1600) = 1600 m.
            _treeCardEndDistance = Config.Bind("Forest", "Tree Card End Distance", 1600f,
                new ConfigDescription("Custom preset distance where individual tree-card clusters give way to canopy. Wide range for horizon forests (practical 1000-14000).", new AcceptableValueRange<float>(900f, 14000f)));

            // Compatibility setting. The description gives canopy start as EffectiveTreeCardStart
            // plus Canopy Handoff Offset, which is 1499 m with the defaults traced above.
            _canopyStartDistance = Config.Bind("Forest", "Canopy Start Distance", 225f,
                new ConfigDescription("Legacy compatibility setting; ignored. CanopyStart is EffectiveTreeCardStart + Canopy Handoff Offset.", new AcceptableValueRange<float>(0f, 8000f)));
            // Bound with a plain string description, so unlike its neighbours it has no range, and
            // any float in the cfg loads unclamped.
            _continuityEndDistance = Config.Bind("Forest", "Continuity End Distance", 4600f,
                "Custom preset metres from the player where canopy masses fade out.");
            // Dropping the tile from 512 m to 384 m shrinks the area to 384² / 512² = 0.5625 of
            // its former size, about 44% less candidate and grounding work per tile. That is the
            // figure quoted in the description. Clamped to 192..512.
            _continuityTileSize = Config.Bind("Forest", "Continuity Tile Size", 384f,
                new ConfigDescription("World metres per resumable forest work tile. v4.6.9 lowers the common default from 512m to 384m so one dense tile performs about 44% less candidate/grounding work, reducing single-frame hitches without changing local density or preset range.", new AcceptableValueRange<float>(192f, 512f)));
            // Travel distance that triggers a rebuild, clamped to 64..512. Streaming Recalculate
            // Distance plays the same role for the streaming system with its own 64 m default.
            _continuityRebuildDistance = Config.Bind("Forest", "Continuity Rebuild Distance", 128f,
                new ConfigDescription("Rebuilds local forest/terrain rings after travelling this far.", new AcceptableValueRange<float>(64f, 512f)));
            // Bound among the Forest entries but placed in the Native Treeline section. Clamped to
            // 0..24 m, it only affects re-enabling and never the first generation distance.
            _nearCullHysteresis = Config.Bind("Native Treeline", "Near Cull Hysteresis", 4f,
                new ConfigDescription("Re-enable hysteresis only. It never increases initial generation distance.", new AcceptableValueRange<float>(0f, 24f)));
            // The default comes from GoldenBlackForestSupportMaximumWidth, the same constant
            // behind the Handoff ring's maximum gap. The description states the 10 m coverage grid
            // is independent of it.
            _clusterCellSize = Config.Bind("Forest", "Cluster Cell Size", GoldenBlackForestSupportMaximumWidth,
                new ConfigDescription("Shared ordinary local forest spacing for every preset. Handoff and primary coverage use their separate absolute 10m candidate grid.", new AcceptableValueRange<float>(12f, 300f)));
            // The threshold is applied after the multiplier below. A raw density of 0.05 times
            // 13.036 gives 0.652, which passes the default threshold of 0 but fails a threshold of
            // 0.95.
            _forestDensityThreshold = Config.Bind("Forest", "Forest Density Threshold", 0f,
                new ConfigDescription("Provider forest density required before a cell can receive visual forest.", new AcceptableValueRange<float>(0f, 0.95f)));
            _forestDensityMultiplier = Config.Bind("Forest", "Forest Density Multiplier", 13.036f,
                new ConfigDescription("Multiplies forest density before thresholding. Golden High uses 13.036 exactly.", new AcceptableValueRange<float>(0.1f, 25f)));
            // A soft limit of 26° and a hard limit of 52.366°. On mountains, Mountain Maximum
            // Slope (62°) replaces the hard limit per its description.
            _slopeRejectionThreshold = Config.Bind("Forest", "Slope Rejection Threshold", 26f,
                new ConfigDescription("Soft maximum forest slope in degrees.", new AcceptableValueRange<float>(5f, 60f)));
            _hardSlopeRejectionThreshold = Config.Bind("Forest", "Hard Reject Slope", 52.366f,
                new ConfigDescription("Hard maximum forest slope in degrees.", new AcceptableValueRange<float>(5f, 75f)));
            // A per-tile cap on emitted clusters, clamped to 0..12000. A value of 0 is allowed and
            // would emit no clusters.
            _maximumClustersPerTile = Config.Bind(
                "Forest",
                "Maximum Clusters Per Tile",
                6799,
                new ConfigDescription(
                    "Hard cap for emitted clusters per local forest tile. Golden High uses 6799.",
                    new AcceptableValueRange<int>(0, 12000)));
            // The upper bound comes from Safe16BitTriangleLimit, the same constant that forms the
            // lower bound of the hard triangle limit in the overload guard. The default is 10945.
            _maxTreeCardPlanesPerTile = Config.Bind(
                "Forest",
                "Maximum Tree Card Planes Per Tile",
                10945,
                new ConfigDescription("Tree-card plane cap per forest tile. Golden High uses 10945.", new AcceptableValueRange<int>(0, Safe16BitTriangleLimit)));
            // A capacity ceiling of 9906, not a density multiplier. Raising it changes only how
            // much canopy fits in a tile, not how much is requested.
            _maxCanopyPlanesPerTile = Config.Bind(
                "Forest",
                "Maximum Canopy Planes Per Tile",
                9906,
                new ConfigDescription("Golden canopy-card plane capacity per forest tile. This is a capacity ceiling, not a density multiplier.", new AcceptableValueRange<int>(0, 12000)));
            // Radius for the slope samples, clamped to 2..32 m. A larger radius averages slope
            // over more ground, softening the slope tests above.
            _slopeSampleRadius = Config.Bind("Forest", "Slope Sample Radius", 8f,
                new ConfigDescription("Metres around each candidate used to compute slope from provider heights.", new AcceptableValueRange<float>(2f, 32f)));

            // Lets the camera draw the far ring. With this off, Main Camera Far Clip is not
            // applied.
            _extendMainCameraFarClip = Config.Bind(
                "Camera",
                "Extend Main Camera Far Clip",
                true,
                "Raises the active world camera far clip so the far ring can render.");

            // Clamped to 2500..30000 m. The default of 20000 m lies beyond a 4215 m forest edge
            // and a 5200 m terrain range, so the far clip does not cut the default far ring.
            _mainCameraFarClip = Config.Bind(
                "Camera",
                "Main Camera Far Clip",
                20000f,
                new ConfigDescription("World camera far clip in metres.", new AcceptableValueRange<float>(2500f, 30000f)));

            // The upper bound comes from ForestCoverageSectorCount. Per its description, the
            // safety cap in Startup Performance Safety applies afterwards, so the default 5
            // becomes 1 tile per frame under that cap's default.
            _tilesBuiltPerFrame = Config.Bind(
                "Performance",
                "Tiles Built Per Frame",
                5,
                new ConfigDescription(
                    "Terrain/forest mesh tiles built per frame. Higher populates faster (practical 1-16).",
                    new AcceptableValueRange<int>(1, ForestCoverageSectorCount)));

            // Off by default so forest behind the camera stays built. Behind Camera Dot applies
            // only when this is on.
            _cullBehindCamera = Config.Bind(
                "Performance",
                "Cull Far Tiles Behind Camera",
                false,
                "Optional broad visibility culling. Presets keep this off so range is not hidden behind the camera.");
            // Read as a cosine, -0.35 is about 110° off the camera's forward direction. Clamped to
            // -1..0.5.
            _behindCameraDot = Config.Bind(
                "Performance",
                "Behind Camera Dot",
                -0.35f,
                new ConfigDescription("Only used when behind-camera culling is enabled.", new AcceptableValueRange<float>(-1f, 0.5f)));
            // The upper bound comes from PresetMaximumTerrainTileCeiling. The description says
            // presets use runtime budgets instead of this cap.
            _maxTerrainTiles = Config.Bind(
                "Performance",
                "Maximum Terrain Tiles",
                450,
                new ConfigDescription("Custom preset terrain tile cap. Presets use runtime profile budgets.", new AcceptableValueRange<int>(0, PresetMaximumTerrainTileCeiling)));
            // Custom forest tile cap, clamped to 0..5000. Standard presets take capacity from
            // their own table per the description.
            _maxForestTiles = Config.Bind(
                "Performance",
                "Maximum Forest Tiles",
                2200,
                new ConfigDescription("Custom preset forest tile cap. Standard presets use the exact release capacity table.", new AcceptableValueRange<int>(0, 5000)));
            // With the defaults, 450 terrain tiles plus 2200 forest tiles make 2650, well under
            // this 5000 ceiling. It only bites when both caps are raised.
            _panicTileCeiling = Config.Bind(
                "Performance",
                "Panic Tile Ceiling",
                5000,
                new ConfigDescription("Absolute terrain-plus-forest request safety ceiling.", new AcceptableValueRange<int>(200, 8000)));
            // Custom-preset global plane caps: 340000 tree planes and 255000 canopy planes. The
            // ring shares below are fractions of these.
            _globalTreeCardPlaneBudget = Config.Bind(
                "Performance",
                "Global Tree Card Plane Budget",
                340000,
                new ConfigDescription("Custom preset global active tree-plane cap.", new AcceptableValueRange<int>(0, 500000)));
            _globalCanopyPlaneBudget = Config.Bind(
                "Performance",
                "Global Canopy Plane Budget",
                255000,
                new ConfigDescription("Custom preset global active canopy-plane cap.", new AcceptableValueRange<int>(0, 400000)));

            // ── v4.6.2 Forest/Horizon coverage tuning options ──
            _enableRingBudgetReservation = Config.Bind("Forest Horizon Coverage", "Enable Ring Budget Reservation", true,
                "When true, each distance ring is guaranteed a minimum share of the global tree/canopy plane budget, regardless of build order. When false, reverts to a single shared pool (the pre-v4.6.2 behaviour, which starves whichever rings build last).");
            // Each share is clamped to 0..1, and nothing here keeps the shares summing to 1 or
            // less. Handoff defaults to 0.25 and Horizon to 0.15, with the three middle rings
            // taken from DefaultPlainsContinuousCoverage. With a 340000-plane budget, 0.25
            // reserves 85000 planes for Handoff and 0.15 reserves 51000 for Horizon.
            _handoffMinimumTreeBudgetShare = Config.Bind("Forest Horizon Coverage", "Handoff Minimum Tree Budget Share", 0.25f,
                new ConfigDescription("Minimum fraction of the global tree-card plane budget reserved for TreeStart through TreeStart+350m.", new AcceptableValueRange<float>(0f, 1f)));
            _nearMinimumTreeBudgetShare = Config.Bind("Forest Horizon Coverage", "Near Minimum Tree Budget Share", DefaultPlainsContinuousCoverage,
                new ConfigDescription("Minimum fraction of the global tree-card plane budget reserved for the Near ring (H+300m to 1500m).", new AcceptableValueRange<float>(0f, 1f)));
            _midMinimumTreeBudgetShare = Config.Bind("Forest Horizon Coverage", "Mid Minimum Tree Budget Share", DefaultPlainsContinuousCoverage,
                new ConfigDescription("Minimum fraction of the global tree-card plane budget reserved for the Mid ring (1500m to 4000m).", new AcceptableValueRange<float>(0f, 1f)));
            _farMinimumTreeBudgetShare = Config.Bind("Forest Horizon Coverage", "Far Minimum Tree Budget Share", DefaultPlainsContinuousCoverage,
                new ConfigDescription("Minimum fraction of the global tree-card plane budget reserved for the Far ring (4000m to 7000m).", new AcceptableValueRange<float>(0f, 1f)));
            _horizonMinimumTreeBudgetShare = Config.Bind("Forest Horizon Coverage", "Horizon Minimum Tree Budget Share", 0.15f,
                new ConfigDescription("Minimum fraction of the global tree-card plane budget reserved for the Horizon ring.", new AcceptableValueRange<float>(0f, 1f)));
            // The canopy shares mirror the tree shares. With a 255000-plane canopy budget,
            // Handoff's 0.25 reserves 63750 planes and Horizon's 0.15 reserves 38250.
            _handoffMinimumCanopyBudgetShare = Config.Bind("Forest Horizon Coverage", "Handoff Minimum Canopy Budget Share", 0.25f,
                new ConfigDescription("Minimum fraction of the global canopy plane budget reserved for the Handoff ring.", new AcceptableValueRange<float>(0f, 1f)));
            _nearMinimumCanopyBudgetShare = Config.Bind("Forest Horizon Coverage", "Near Minimum Canopy Budget Share", DefaultPlainsContinuousCoverage,
                new ConfigDescription("Minimum fraction of the global canopy plane budget reserved for the Near ring.", new AcceptableValueRange<float>(0f, 1f)));
            _midMinimumCanopyBudgetShare = Config.Bind("Forest Horizon Coverage", "Mid Minimum Canopy Budget Share", DefaultPlainsContinuousCoverage,
                new ConfigDescription("Minimum fraction of the global canopy plane budget reserved for the Mid ring.", new AcceptableValueRange<float>(0f, 1f)));
            _farMinimumCanopyBudgetShare = Config.Bind("Forest Horizon Coverage", "Far Minimum Canopy Budget Share", DefaultPlainsContinuousCoverage,
                new ConfigDescription("Minimum fraction of the global canopy plane budget reserved for the Far ring.", new AcceptableValueRange<float>(0f, 1f)));
            _horizonMinimumCanopyBudgetShare = Config.Bind("Forest Horizon Coverage", "Horizon Minimum Canopy Budget Share", 0.15f,
                new ConfigDescription("Minimum fraction of the global canopy plane budget reserved for the Horizon ring.", new AcceptableValueRange<float>(0f, 1f)));
            // When true, an idle ring's unused reservation returns to the shared pool. When false,
            // every ring stays capped at its own share even while others sit idle.
            _allowUnusedRingBudgetRedistribution = Config.Bind("Forest Horizon Coverage", "Allow Unused Ring Budget Redistribution", true,
                "When true, a ring with no pending coverage work (its desired tiles are all already built) releases its unused reserved capacity back to the shared pool for whichever ring is currently building. When false, each ring is hard-capped at exactly its own reserved share, even if other rings are idle.");
            // Alpha floors fall outward: 0.95, 0.85, 0.65, then Horizon from
            // GoldenMountainSupportMinimumRatio. Only alpha is floored; lighting may still darken
            // RGB.
            _nearHandoffMinimumAlpha = Config.Bind("Forest Horizon Coverage", "Near Handoff Minimum Alpha", 0.95f,
                new ConfigDescription("Lower safeguard on card material alpha in the Handoff ring -- lighting/weather may still darken RGB, but alpha (visibility) is never allowed to drop below this.", new AcceptableValueRange<float>(0f, 1f)));
            _midDistanceMinimumAlpha = Config.Bind("Forest Horizon Coverage", "Mid Distance Minimum Alpha", 0.85f,
                new ConfigDescription("Lower safeguard on card material alpha in the Near/Mid rings.", new AcceptableValueRange<float>(0f, 1f)));
            _farDistanceMinimumAlpha = Config.Bind("Forest Horizon Coverage", "Far Distance Minimum Alpha", 0.65f,
                new ConfigDescription("Lower safeguard on card material alpha in the Far ring.", new AcceptableValueRange<float>(0f, 1f)));
            _horizonMinimumAlpha = Config.Bind("Forest Horizon Coverage", "Horizon Minimum Alpha", GoldenMountainSupportMinimumRatio,
                new ConfigDescription("Lower safeguard on card material alpha in the Horizon ring -- distant cards may fade atmospherically but must never reach fully transparent before the selected outer boundary.", new AcceptableValueRange<float>(0f, 1f)));

            // ── v4.5.7 Forest Streaming options ──────────────────────────
            _enableIncrementalForestStreaming = Config.Bind("Forest Streaming", "Enable Incremental Forest Streaming", true,
                "When true, forest tile rebuilds (movement, slider/preset changes, H/O calibration) compute a desired-vs-existing chunk difference and only add/remove the delta, instead of destroying and rebuilding the whole forest. When false, falls back to the pre-v4.5.7 full clear+requeue behaviour.");
            // Stopwatch-measured milliseconds per frame, clamped to 0.25..8. The adaptive budgets
            // in Generation Hitch Guard are separate entries with their own ranges.
            _forestGenerationTimeBudgetMs = Config.Bind("Forest Streaming", "Forest Generation Time Budget Ms", 2f,
                new ConfigDescription("Milliseconds per frame spent building new/changed forest tiles, measured with System.Diagnostics.Stopwatch.", new AcceptableValueRange<float>(0.25f, 8f)));
            _maxMeshUploadsPerFrame = Config.Bind("Forest Streaming", "Maximum Mesh Uploads Per Frame", 1,
                new ConfigDescription("Hard upper bound on forest mesh-upload commits per frame.", new AcceptableValueRange<int>(1, 8)));
            _maxChunkActivationsPerFrame = Config.Bind("Forest Streaming", "Maximum Chunk Activations Per Frame", 1,
                new ConfigDescription("Hard upper bound on cached visibility-chunk activations per frame.", new AcceptableValueRange<int>(1, 32)));
            // If the previous frame exceeded this time, generation skips the current frame while
            // visibility keeps updating. The upper bound comes from HeightScale, the constant that
            // also caps the test guide radius.
            _pauseGenerationAboveFrameTimeMs = Config.Bind("Forest Streaming", "Pause Generation Above Frame Time Ms", 40f,
                new ConfigDescription("If the previous game frame took longer than this, forest generation is skipped entirely for the current frame. Visibility updates are never paused.", new AcceptableValueRange<float>(10f, HeightScale)));
            // A reduced budget for the frame after a slow one. The description offers it as the
            // alternative to skipping that frame entirely.
            _slowFrameGenerationBudgetMs = Config.Bind("Forest Streaming", "Slow Frame Generation Budget Ms", 0.5f,
                new ConfigDescription("Reduced generation time budget used for one frame following a slow frame (see Pause Generation Above Frame Time Ms), instead of skipping generation entirely.", new AcceptableValueRange<float>(0.1f, 4f)));
            // Movement needed before the desired chunk set is recomputed. The lower bound is
            // PrimaryCoverageCellSize, and the default of 64 m is half of Continuity Rebuild
            // Distance.
            _streamingRecalculateDistance = Config.Bind("Forest Streaming", "Streaming Recalculate Distance", 64f,
                new ConfigDescription("Distance the player must move before the desired forest chunk set is recomputed. Same role as Continuity Rebuild Distance but documented here for the streaming system.", new AcceptableValueRange<float>(PrimaryCoverageCellSize, 256f)));
            // A burst of E, H or O edits inside 0.6 s produces one sync, fired 0.6 s after the
            // last edit.
            _sliderRebuildDebounceSeconds = Config.Bind("Forest Streaming", "Slider Rebuild Debounce Seconds", 0.6f,
                new ConfigDescription("Seconds of no further E/H/O change before a debounced streaming sync fires. Matches the pre-existing debounce timing.", new AcceptableValueRange<float>(0.1f, 2f)));
            // Destruction has both a time budget and a count cap; the description says the count
            // cap applies regardless of remaining time. With the defaults, at most 4 tiles are
            // destroyed per frame.
            _forestRetirementTimeBudgetMs = Config.Bind("Forest Streaming", "Forest Retirement Time Budget Ms", 1f,
                new ConfigDescription("Milliseconds per frame spent destroying retired/evicted forest tiles.", new AcceptableValueRange<float>(0.1f, 8f)));
            _maxChunkDestructionsPerFrame = Config.Bind("Forest Streaming", "Maximum Chunk Destructions Per Frame", 4,
                new ConfigDescription("Upper bound on forest tiles actually Destroy()ed per frame, regardless of remaining retirement time budget.", new AcceptableValueRange<int>(1, 32)));
            // Counts retries after the first try, so the default 2 allows 3 attempts in total. A
            // value of 0 marks a tile failed on its first exception.
            _maxForestJobRetries = Config.Bind("Forest Streaming", "Maximum Forest Job Retries", 2,
                new ConfigDescription("A forest tile build that throws is retried up to this many times before being marked permanently failed and skipped.", new AcceptableValueRange<int>(0, 10)));
            // The default comes from MaximumSinglePlaneCardsPerRendererChunk, shared with Hard
            // Candidate Evaluation Ceiling. With 5000 cells and 48 evaluations per step, a tile
            // needs 105 resumable steps (5000 / 48 = 104.2, rounded up).
            _maximumCandidateCellsPerTileBuild = Config.Bind("Forest Streaming", "Maximum Candidate Cells Per Tile Build", MaximumSinglePlaneCardsPerRendererChunk,
                new ConfigDescription("Total deterministic candidate cells eventually evaluated per tile. This controls final density, not per-frame work.", new AcceptableValueRange<int>(64, 5000)));
            // Limits work per frame without changing the final candidate total. Lowering it
            // spreads a tile across more frames.
            _candidateEvaluationsPerResumableStep = Config.Bind("Forest Streaming", "Candidate Evaluations Per Resumable Step", 48,
                new ConfigDescription("Maximum candidate evaluations before yielding to the next frame. Does not reduce the final candidate total.", new AcceptableValueRange<int>(8, 256)));

            // Budgets by mode: normal 1 ms, stationary 1.5 ms, pressure 0.4 ms, startup 0.5 ms.
            // The description says the final logical card count does not change, only the frames
            // it takes to reach it.
            _enableAdaptiveForestGenerationBudget = Config.Bind("Generation Hitch Guard", "Enable Adaptive Forest Generation Budget", true,
                "Applies an elapsed-time CPU budget to candidate, grounding, coverage, mesh assembly and upload stages without changing final logical card count.");
            _normalForestGenerationCpuBudgetMs = Config.Bind("Generation Hitch Guard", "Normal Forest Generation CPU Budget Ms", 1f,
                new ConfigDescription("Normal moving-world generation budget per frame.", new AcceptableValueRange<float>(0.1f, 5f)));
            _stationaryForestGenerationCpuBudgetMs = Config.Bind("Generation Hitch Guard", "Stationary Forest Generation CPU Budget Ms", 1.5f,
                new ConfigDescription("Generation budget after the player and frame time remain stable.", new AcceptableValueRange<float>(0.1f, 6f)));
            _movementPressureForestGenerationCpuBudgetMs = Config.Bind("Generation Hitch Guard", "Movement Pressure Forest Generation CPU Budget Ms", 0.4f,
                new ConfigDescription("Budget while moving quickly, sailing, turning rapidly, teleporting or under frame pressure.", new AcceptableValueRange<float>(0.1f, 2f)));
            _startupForestGenerationCpuBudgetMs = Config.Bind("Generation Hitch Guard", "Startup Forest Generation CPU Budget Ms", 0.5f,
                new ConfigDescription("Budget while startup safe mode is active.", new AcceptableValueRange<float>(0.1f, 2f)));
            // The same key name, Target Frame Time Ms, is bound again in Adaptive High Preset
            // Performance. Because the sections differ, the two are separate settings, and setting
            // one does not set the other.
            _generationTargetFrameTimeMs = Config.Bind("Generation Hitch Guard", "Target Frame Time Ms", 16.67f,
                new ConfigDescription("Recent frame-time target for pressure detection.", new AcceptableValueRange<float>(8f, 50f)));
            // Stable time required before the larger normal or stationary budgets return after
            // pressure.
            _generationBudgetRecoveryDelaySeconds = Config.Bind("Generation Hitch Guard", "Generation Budget Recovery Delay Seconds", 1f,
                new ConfigDescription("Stable time required before normal/stationary budgets resume.", new AcceptableValueRange<float>(0.1f, 10f)));
            // Per-step slice limits for sampling, footprint and slope checks. The slope entry's
            // default comes from ForestCoverageSectorCount.
            _terrainGroundSamplesPerResumableStep = Config.Bind("Generation Hitch Guard", "Terrain/Ground Samples Per Resumable Step", 24,
                new ConfigDescription("Diagnostic and scheduler limit for terrain/provider sampling slices.", new AcceptableValueRange<int>(4, 128)));
            _footprintValidationsPerResumableStep = Config.Bind("Generation Hitch Guard", "Footprint Validations Per Resumable Step", 12,
                new ConfigDescription("Diagnostic and scheduler limit for strict footprint-validation slices.", new AcceptableValueRange<int>(2, 64)));
            _slopeValidationsPerResumableStep = Config.Bind("Generation Hitch Guard", "Slope Validations Per Resumable Step", ForestCoverageSectorCount,
                new ConfigDescription("Diagnostic and scheduler limit for slope-validation slices.", new AcceptableValueRange<int>(2, 64)));
            // Limits logical cards gathered between iterator yields. The description says pressure
            // mode lowers this to sixteen.
            _cardsAppendedToMeshPerResumableStep = Config.Bind("Generation Hitch Guard", "Cards Appended To Mesh Per Resumable Step", 48,
                new ConfigDescription("Maximum logical-card accumulation between candidate iterator yields. Pressure mode reduces this to sixteen.", new AcceptableValueRange<int>(8, 256)));
            // Only two mesh-assembly continuations are held at once by default. Other tiles wait
            // as queue entries until a slot frees.
            _maximumSimultaneousMeshAssemblyJobs = Config.Bind("Generation Hitch Guard", "Maximum Simultaneous Mesh Assembly Jobs", 2,
                new ConfigDescription("Maximum retained mesh-assembly continuations.", new AcceptableValueRange<int>(1, 4)));
            // Finished tiles are committed one per frame by default, so several tiles finishing
            // together do not all upload in one frame.
            _maximumCompletedForestTileCommitsPerFrame = Config.Bind("Generation Hitch Guard", "Maximum Completed Forest Tile Commits Per Frame", 1,
                new ConfigDescription("Maximum fully assembled forest tiles committed in one frame.", new AcceptableValueRange<int>(1, 4)));
            // A coalescing window for repair buffers. The description says repairs never trigger a
            // full active-range rebuild.
            _repairChunkRebuildCoalescingSeconds = Config.Bind("Generation Hitch Guard", "Repair Chunk Rebuild Coalescing Seconds", 0.3f,
                new ConfigDescription("Repair buffer coalescing window; repair work never triggers a full active-range rebuild.", new AcceptableValueRange<float>(0f, 2f)));
            // Only this many heavyweight generation continuations exist at once. All other desired
            // work stays as lightweight queue entries.
            _maximumAdmittedForestGenerationJobs = Config.Bind("Generation Hitch Guard", "Maximum Fully Admitted Active Forest-Generation Jobs", 2,
                new ConfigDescription("Maximum heavyweight generation continuations; all other desired work remains lightweight queue entries.", new AcceptableValueRange<int>(1, 4)));
            // Same default constant as Maximum Candidate Cells Per Tile Build. Its description
            // says it no longer cuts candidate completion short.
            _hardCandidateEvaluationCeiling = Config.Bind("Startup Performance Safety", "Hard Candidate Evaluation Ceiling", MaximumSinglePlaneCardsPerRendererChunk,
                new ConfigDescription("Legacy compatibility value. It no longer truncates final candidate completion; Candidate Evaluations Per Resumable Step controls generation speed safely.", new AcceptableValueRange<int>(48, 5000)));
            // The final per-frame tile cap, clamped to 1..2. It applies after presets and adaptive
            // values, so at most two forest tiles are ever attempted in one frame.
            _maximumForestTileBuildsPerFrameSafetyCap = Config.Bind("Startup Performance Safety", "Maximum Forest Tile Builds Per Frame Safety Cap", 1,
                new ConfigDescription("Hard safety cap applied after preset/adaptive values. One synchronous tile can still be expensive, so the default prevents High/Ultra profiles from attempting several tiles in one Unity frame.", new AcceptableValueRange<int>(1, 2)));
            // ── v4.6.2 Startup Performance Safety options ───────────────
            // Forest/Far terrain mesh assembly is staggered behind the
            // atlas-material readiness signal by default, rather than all
            // materialising at once the instant the world loads.
            _enableStartupHitchGuard = Config.Bind("Startup Performance Safety", "Enable Startup Hitch Guard", true,
                "Staggers forest and far-terrain generation after atlas materials become ready, allowing Valheim and other world mods to finish settling instead of releasing the entire initial backlog at once.");
            // After atlas readiness, the first tile waits 1.5 s, then safe mode lasts 45 s. During
            // safe mode, reinforcement pauses and coverage repair waits for a stable nearby
            // forest.
            _startupInitialDelaySeconds = Config.Bind("Startup Performance Safety", "Startup Initial Delay Seconds", 1.5f,
                new ConfigDescription("Brief delay after all forest atlas materials become ready before the first New Horizons forest tile is built.", new AcceptableValueRange<float>(0f, 10f)));
            _startupSafeModeSeconds = Config.Bind("Startup Performance Safety", "Startup Safe Mode Seconds", 45f,
                new ConfigDescription("Duration after atlas readiness during which builds are deliberately staggered, optional reinforcement is paused and coverage repair waits for a stable nearby forest base.", new AcceptableValueRange<float>(5f, 180f)));
            // During safe mode, at most one forest tile is built every 2 eligible frames and one
            // terrain tile every 6. At 60 eligible frames per second that is 30 forest and 10
            // terrain builds per second at most.
            _startupForestBuildIntervalFrames = Config.Bind("Startup Performance Safety", "Startup Forest Build Interval Frames", 2,
                new ConfigDescription("During startup safe mode, permit at most one forest tile build every N eligible forest-processing frames.", new AcceptableValueRange<int>(1, 12)));
            _startupTerrainBuildIntervalFrames = Config.Bind("Startup Performance Safety", "Startup Terrain Build Interval Frames", 6,
                new ConfigDescription("During startup safe mode, permit at most one far-terrain tile build every N terrain-processing frames.", new AcceptableValueRange<int>(1, 30)));
            // Off by default. With it on, four full forest tiles are built synchronously at
            // startup, which the description says causes a large freeze on world entry.
            _runExpensiveDeterministicStartupSelfTest = Config.Bind("Startup Performance Safety", "Run Expensive Deterministic Startup Self-Test", false,
                "Developer-only test that synchronously builds four complete forest tiles at startup. Disabled by default because it caused a large avoidable world-entry freeze; normal runtime per-tile hash verification remains active.");
            // The default comes from BlackForestStandardCellFractionThreshold, a constant also
            // used for the minimum movement sync interval, the hard spike cooldown, the
            // reinforcement defer pressure and the Deep North density. This one value sets a time
            // budget, intervals, a pressure level and a density at once.
            _coverageRepairTimeBudgetMs = Config.Bind("Startup Performance Safety", "Coverage Repair Time Budget Ms", BlackForestStandardCellFractionThreshold,
                new ConfigDescription("Stopwatch budget for coverage-repair work per frame. A single repair attempt cannot be pre-empted mid-call, but the budget prevents multiple expensive attempts from stacking in one frame.", new AcceptableValueRange<float>(0.05f, 2f)));
            // Clamped to 1..4 and applied on top of Coverage Repair Jobs Per Frame, so the lower
            // of the two limits governs.
            _coverageRepairHardJobsPerFrame = Config.Bind("Startup Performance Safety", "Coverage Repair Hard Jobs Per Frame", 1,
                new ConfigDescription("Absolute cap on coverage-repair jobs attempted in one frame, independent of the older Coverage Repair Jobs Per Frame setting.", new AcceptableValueRange<int>(1, 4)));
            // Repair waits until 24 ordinary tiles are active. A value of 0 lets repair start
            // immediately.
            _minimumActiveChunksBeforeCoverageRepair = Config.Bind("Startup Performance Safety", "Minimum Active Chunks Before Coverage Repair", 24,
                new ConfigDescription("Coverage-hole repair waits until at least this many ordinary forest tiles are active, preventing repair meshes from competing with the first visible handoff/near chunks during world entry.", new AcceptableValueRange<int>(0, 256)));
            // Two limits combine and the longer interval wins. Three syncs per second means one
            // every 1/3 ≈ 0.333 s, so a minimum interval shorter than that is overridden. A single
            // move of 256 m or more bypasses both limits.
            _minimumMovementSyncIntervalSeconds = Config.Bind("Forest Streaming", "Minimum Movement Sync Interval Seconds", BlackForestStandardCellFractionThreshold,
                new ConfigDescription("Minimum real time between routine movement-triggered forest/terrain queue syncs. Fast movement crossing the rebuild threshold on consecutive frames coalesces into one sync at this cadence instead of one per frame.", new AcceptableValueRange<float>(0f, 2f)));
            _fastMovementRebuildDistance = Config.Bind("Forest Streaming", "Fast Movement Rebuild Distance", 256f,
                new ConfigDescription("A single movement at or beyond this distance always syncs immediately, bypassing the minimum sync interval -- prevents a large jump/teleport from being coalesced away.", new AcceptableValueRange<float>(128f, 1024f)));
            _maximumMovementSyncsPerSecond = Config.Bind("Forest Streaming", "Maximum Movement Syncs Per Second", 3f,
                new ConfigDescription("Upper bound on movement-triggered queue syncs per second. Combined with Minimum Movement Sync Interval Seconds -- whichever produces the longer interval wins.", new AcceptableValueRange<float>(1f, 20f)));
            // Retired tiles are disabled rather than destroyed and can be reactivated only if the
            // generation signature is unchanged and the tile is still inside the retention window.
            _enableForestObjectPooling = Config.Bind("Forest Streaming", "Enable Forest Object Pooling", true,
                "Retired forest tiles are disabled and held (not destroyed) so a revisit within the retention window and with an unchanged generation signature can be reactivated instantly with zero recomputation and zero new GameObject/mesh allocation. See IMPLEMENTATION_NOTES_v4.5.7.md for the exact scope of what this does and does not pool.");
            // Limits held tiles, clamped between ForestCoverageSectorCount and 4096. The maximum
            // cached chunks and memory-limit entries below add further limits on the same cache.
            _maxPooledForestChunks = Config.Bind("Forest Streaming", "Maximum Pooled Forest Chunks", 512,
                new ConfigDescription("Upper bound on retained (disabled but not destroyed) forest tiles.", new AcceptableValueRange<int>(ForestCoverageSectorCount, 4096)));
            // At the described five meshes per tile, 2048 meshes covers about 410 tiles, fewer
            // than the 512-tile pool limit. This mesh bound can therefore trigger eviction first.
            _maxPooledMeshes = Config.Bind("Forest Streaming", "Maximum Pooled Meshes", 2048,
                new ConfigDescription("Advisory upper bound on baked meshes held by retained tiles (roughly 5 per tile); used for F8 reporting and as a secondary eviction trigger.", new AcceptableValueRange<int>(64, 16384)));
            // Clears the whole cache when the world or provider changes, so tiles built for
            // another world are never reused.
            _clearPoolsOnWorldChange = Config.Bind("Forest Streaming", "Clear Pools On World Change", true,
                "Purges every retained/cached forest tile (rather than trying to reuse any of it) whenever the world/provider identity changes.");
            // The description says this and the pooling switch drive one shared cache. It is kept
            // as a separate key for config compatibility.
            _enableForestMemoryCache = Config.Bind("Forest Streaming", "Enable Forest Memory Cache", true,
                "Alias/companion to Enable Forest Object Pooling in this build -- both are implemented by the same retained-tile cache (see notes). Kept as a separate switch for config compatibility with the spec.");
            // An estimate from card and vertex counts, not a profiler figure. The lower bound
            // comes from PrimaryCoverageCellSize.
            _forestMemoryCacheLimitMb = Config.Bind("Forest Streaming", "Forest Memory Cache Limit MB", 256f,
                new ConfigDescription("Approximate memory ceiling (estimated from card/vertex counts, not a precise Unity profiler measurement) for retained forest tiles before LRU eviction.", new AcceptableValueRange<float>(PrimaryCoverageCellSize, 2048f)));
            _maxCachedForestChunks = Config.Bind("Forest Streaming", "Maximum Cached Forest Chunks", 2048,
                new ConfigDescription("Hard upper bound on retained forest tiles, independent of the memory estimate.", new AcceptableValueRange<int>(ForestCoverageSectorCount, 8192)));
            // Distances are measured past the outer boundary. With a 4215 m edge, the desired set
            // reaches 4215 + 192 = 4407 m, retired tiles may stay cached out to 4407 + 256 = 4663
            // m, and anything beyond 4215 + 512 = 4727 m is evicted.
            _cacheRetentionDistance = Config.Bind("Forest Streaming", "Cache Retention Distance", 512f,
                new ConfigDescription("Retained tiles further than this beyond the current outer boundary are evicted even if the cache is under its size/memory limit.", new AcceptableValueRange<float>(64f, 4000f)));
            _forestPreloadDistance = Config.Bind("Forest Streaming", "Forest Preload Distance", 192f,
                new ConfigDescription("Extra distance beyond the visible outer boundary that is still included in the desired chunk set (biased toward the camera-facing direction by the priority queue), so tiles are often ready just before they become visible. Does not change the actual visible outer tree distance.", new AcceptableValueRange<float>(0f, 1000f)));
            _forestChunkRetentionDistance = Config.Bind("Forest Streaming", "Forest Chunk Retention Distance", 256f,
                new ConfigDescription("Distance beyond the desired set (on top of the preload distance) a retired tile is still allowed to sit in the retained cache rather than being queued for destruction.", new AcceptableValueRange<float>(0f, 2000f)));
            // Renderer batching only. The description says cards, biome routing and grounding are
            // unchanged and only GameObject and renderer counts shrink.
            _forestFarChunkMergeEnabled = Config.Bind("Forest Streaming", "Enable Far Chunk Batching", true,
                "Groups Far-ring renderer buffers into fixed world chunks. Card positions, biome routing and grounding remain unchanged; only renderer/GameObject count is reduced.");
            // Chunk sizes grow outward: Mid 96 m, Far 128 m, Horizon 160 m. The Horizon range
            // stops at 192 m, the described hard maximum.
            _midForestChunkSize = Config.Bind("Forest Streaming", "Mid Chunk Size", 96f,
                new ConfigDescription("Renderer chunk size used for the Mid ring. This changes batching only; logical cards, accepted positions and density are unchanged.", new AcceptableValueRange<float>(64f, 128f)));
            _forestFarChunkSize = Config.Bind("Forest Streaming", "Far Chunk Size", 128f,
                new ConfigDescription("Renderer chunk size used for the Far ring. Smaller cells improve frustum rejection of dense distant forests.", new AcceptableValueRange<float>(64f, 256f)));
            // Both merge-start thresholds are compatibility values. The description says batching
            // now follows the explicit ring classification.
            _forestFarChunkMergeStart = Config.Bind("Forest Streaming", "Far Chunk Merge Start Beyond H", 2500f,
                new ConfigDescription("Legacy compatibility threshold. Ring-safe batching now starts from the explicit Far ring.", new AcceptableValueRange<float>(512f, 8000f)));
            _forestVeryFarChunkMergeEnabled = Config.Bind("Forest Streaming", "Enable Very Far Chunk Batching", true,
                "Groups Horizon-ring renderer buffers without moving or removing cards.");
            _forestVeryFarChunkSize = Config.Bind("Forest Streaming", "Very Far Chunk Size", 160f,
                new ConfigDescription("Renderer chunk size used for the Horizon ring. The hard accepted maximum is 192m.", new AcceptableValueRange<float>(128f, 192f)));
            _forestVeryFarChunkMergeStart = Config.Bind("Forest Streaming", "Very Far Chunk Merge Start Beyond H", 6000f,
                new ConfigDescription("Legacy compatibility threshold. Ring-safe batching now uses the explicit Far and Horizon ring classification.", new AcceptableValueRange<float>(1500f, 12000f)));
            // Runs after every renderer chunk-size entry is bound, including the boundary and
            // normal sizes in Native Treeline. Any of them it reads already exist at this point.
            MigrateV4622RendererChunkDefaults();
            // Material and property-block passes are throttled by time (0.25 s) and by the size of
            // the brightness change (0.02). Tiny lighting drifts therefore do not rewrite blocks
            // every pass.
            _minimumTreeMaterialUpdateIntervalSeconds = Config.Bind("Forest Rendering Performance", "Tree Material Update Interval Seconds", 0.25f,
                new ConfigDescription("Base interval between shared tree material/property-block update passes. The view-facing overload guard may postpone non-essential passes further.", new AcceptableValueRange<float>(0.05f, 2f)));
            _minimumBrightnessChangeBeforeUpdate = Config.Bind("Forest Rendering Performance", "Minimum Brightness Change Before Update", 0.02f,
                new ConfigDescription("Minimum material brightness change required before rewriting tree renderer property blocks.", new AcceptableValueRange<float>(0.001f, 0.25f)));
            _visibilityUpdateIntervalSeconds = Config.Bind("Forest Rendering Performance", "Visibility Update Interval Seconds", 0.1f,
                new ConfigDescription("Interval between forest visibility/culling updates.", new AcceptableValueRange<float>(0.05f, 1f)));

            // Single planes replace eligible Far and Horizon cards only as a visual LOD; every
            // logical card stays and is still charged to the budget. The LOD starts at 1400 m in
            // the Far ring and 2600 m in the Horizon ring.
            _enableFarSinglePlaneLod = Config.Bind("Far Tree Rendering Performance", "Enable Far Single Plane LOD", true,
                "Uses one player-reference-facing double-sided plane for eligible Far/Horizon detailed cards while retaining every logical card and its golden budget charge.");
            _farSinglePlaneLodStartDistance = Config.Bind("Far Tree Rendering Performance", "Far Single Plane LOD Start Distance", 1400f,
                new ConfigDescription("Minimum distance for Far-ring single-plane visual LOD.", new AcceptableValueRange<float>(1000f, 6000f)));
            _horizonSinglePlaneLodStartDistance = Config.Bind("Far Tree Rendering Performance", "Horizon Single Plane LOD Start Distance", 2600f,
                new ConfigDescription("Minimum distance for Horizon-ring single-plane visual LOD.", new AcceptableValueRange<float>(1500f, 10000f)));
            // The guard may only simplify geometry or defer updates. The description says
            // acceptance, positions, density and coverage are never changed.
            _enableViewFacingForestOverloadGuard = Config.Bind("View-Facing Forest Overload Guard", "Enable View-Facing Forest Overload Guard", true,
                "Geometry-only overload guard. It may simplify eligible distant cards and defer non-essential renderer updates, but never changes logical card acceptance, positions, density, coverage or biome composition.");
            // Soft and hard limits are separate entries with overlapping ranges, and nothing here
            // keeps soft below hard. By default, 220000 and 320000 triangles and 450 and 650
            // renderers. The hard triangle range starts at Safe16BitTriangleLimit.
            _visibleDetailedTriangleSoftLimit = Config.Bind("View-Facing Forest Overload Guard", "Visible Detailed Triangle Soft Limit", 220000,
                new ConfigDescription("Visible detailed-tree triangle count that enters Soft guard state.", new AcceptableValueRange<int>(10000, 2000000)));
            _visibleDetailedTriangleHardLimit = Config.Bind("View-Facing Forest Overload Guard", "Visible Detailed Triangle Hard Limit", 320000,
                new ConfigDescription("Visible detailed-tree triangle count that enters Hard guard state and permits Mid cards beyond 1200m to use one plane on legitimate rebuild.", new AcceptableValueRange<int>(Safe16BitTriangleLimit, 3000000)));
            _visibleTreeRendererSoftLimit = Config.Bind("View-Facing Forest Overload Guard", "Visible Tree Renderer Soft Limit", 450,
                new ConfigDescription("Visible New Horizons tree renderer count that enters Soft guard state.", new AcceptableValueRange<int>(50, 5000)));
            _visibleTreeRendererHardLimit = Config.Bind("View-Facing Forest Overload Guard", "Visible Tree Renderer Hard Limit", 650,
                new ConfigDescription("Visible New Horizons tree renderer count that enters Hard guard state.", new AcceptableValueRange<int>(100, 10000)));
            // Applies only to High, Ultra and Horizon presets, or to Custom with an extension of
            // 7000 m or more. Below that the governor leaves throttling alone.
            _enableAdaptiveHighPresetGovernor = Config.Bind("Adaptive High Preset Performance", "Enable Adaptive High Preset Governor", true,
                "Applies only to High, Ultra, Horizon, or a Custom extension of at least 7000m. Dynamically throttles queued build/upload/activation work from measured frame time while preserving all existing primary trees and deterministic placement.");
            // The three thresholds convert from frame rates: 1000 / 60 ≈ 16.67 ms, 1000 / 45 ≈
            // 22.22 ms and 1000 / 30 ≈ 33.33 ms. The hard threshold's lower bound is
            // PrimaryCoverageCellSize.
            _adaptiveTargetFrameTimeMs = Config.Bind("Adaptive High Preset Performance", "Target Frame Time Ms", 16.67f,
                new ConfigDescription("Target frame time used by the adaptive governor (16.67ms is 60 FPS).", new AcceptableValueRange<float>(8f, 40f)));
            _adaptiveSoftFrameTimeMs = Config.Bind("Adaptive High Preset Performance", "Soft Frame Time Ms", 22.22f,
                new ConfigDescription("Above this rolling frame time the governor begins strongly reducing new forest work (22.22ms is 45 FPS).", new AcceptableValueRange<float>(10f, 66f)));
            _adaptiveHardFrameTimeMs = Config.Bind("Adaptive High Preset Performance", "Hard Frame Time Ms", 33.33f,
                new ConfigDescription("At or above this frame time new generation enters a short cooldown (33.33ms is 30 FPS).", new AcceptableValueRange<float>(PrimaryCoverageCellSize, 120f)));
            // A 45-sample equivalent window for the rolling frame time. More samples react to a
            // spike more slowly.
            _adaptiveFrameSmoothingSamples = Config.Bind("Adaptive High Preset Performance", "Frame Smoothing Samples", 45,
                new ConfigDescription("Equivalent EMA window used for rolling frame-time pressure.", new AcceptableValueRange<int>(8, 180)));
            // Recovery waits 2 s of stability, then restores workload at 0.12 per second. The
            // description says the slow rate is there to avoid oscillation.
            _adaptiveRecoveryDelaySeconds = Config.Bind("Adaptive High Preset Performance", "Recovery Delay Seconds", 2f,
                new ConfigDescription("Stable time required before workload pressure is allowed to fall again.", new AcceptableValueRange<float>(0.25f, 10f)));
            _adaptiveRecoveryRatePerSecond = Config.Bind("Adaptive High Preset Performance", "Recovery Rate Per Second", 0.12f,
                new ConfigDescription("How slowly the governor restores full workload after performance stabilises. Lower avoids oscillation.", new AcceptableValueRange<float>(0.02f, 1f)));
            // The default comes from DefaultPlainsContinuousCoverage. It is the floor the
            // generation budget never drops below under pressure.
            _adaptiveMinimumGenerationBudgetMs = Config.Bind("Adaptive High Preset Performance", "Minimum Generation Budget Ms", DefaultPlainsContinuousCoverage,
                new ConfigDescription("Smallest generation admission budget while under pressure. Existing forest visibility is never disabled.", new AcceptableValueRange<float>(0.05f, 2f)));
            // Under pressure, at least one upload and two cache activations still happen per
            // frame, so visible progress never stops completely.
            _adaptiveMinimumMeshUploadsPerFrame = Config.Bind("Adaptive High Preset Performance", "Minimum Mesh Uploads Per Frame", 1,
                new ConfigDescription("Minimum forest tile uploads admitted per frame under pressure.", new AcceptableValueRange<int>(1, 4)));
            _adaptiveMinimumChunkActivationsPerFrame = Config.Bind("Adaptive High Preset Performance", "Minimum Cache Activations Per Frame", 2,
                new ConfigDescription("Minimum cached tile activations admitted per frame under pressure.", new AcceptableValueRange<int>(1, ForestCoverageSectorCount)));
            // Generation pauses after a spike, with the default from
            // BlackForestStandardCellFractionThreshold. Visibility and already-built trees keep
            // running during the pause.
            _adaptiveHardSpikeCooldownSeconds = Config.Bind("Adaptive High Preset Performance", "Hard Spike Cooldown Seconds", BlackForestStandardCellFractionThreshold,
                new ConfigDescription("Generation pause after a hard frame spike. Visibility and already-built trees continue normally.", new AcceptableValueRange<float>(0f, 2f)));
            _adaptiveMaximumBuildOverrunCooldownSeconds = Config.Bind("Adaptive High Preset Performance", "Maximum Build Overrun Cooldown Seconds", 0.5f,
                new ConfigDescription("Maximum rest period after a single tile exceeds the admitted frame budget.", new AcceptableValueRange<float>(0f, 2f)));
            // On a 0..1 pressure scale, reinforcement waits above this level while primary
            // coverage continues.
            _adaptiveReinforcementDeferPressure = Config.Bind("Adaptive High Preset Performance", "Reinforcement Defer Pressure", BlackForestStandardCellFractionThreshold,
                new ConfigDescription("Above this 0-1 pressure, optional reinforcement jobs wait while primary handoff/near/far coverage remains protected.", new AcceptableValueRange<float>(0f, 1f)));
            // These bootstrap floors apply when no chunks are visible or primary progress has
            // stalled. They guarantee 0.75 ms, one primary step and one upload per frame even when
            // a normal pause would skip the frame.
            _bootstrapPrimaryGenerationBudgetMs = Config.Bind("Adaptive High Preset Performance", "Bootstrap Primary Generation Budget Ms", 0.75f,
                new ConfigDescription("Minimum generation time budget granted per frame while bootstrapping (zero visible chunks or starved primary progress), even if the normal hitch/cooldown pause would otherwise skip the frame entirely.", new AcceptableValueRange<float>(0.1f, 4f)));
            _minimumPrimaryProgressStepsPerFrame = Config.Bind("Adaptive High Preset Performance", "Minimum Primary Progress Steps Per Frame", 1,
                new ConfigDescription("Minimum number of primary-coverage tile builds guaranteed to be attempted per frame while bootstrapping.", new AcceptableValueRange<int>(1, 4)));
            // Bootstrap protection also engages after 1 s with no completed primary tile, whatever
            // the visible chunk count, so sustained pressure cannot starve primary coverage
            // indefinitely.
            _maximumPrimaryStarvationSeconds = Config.Bind("Adaptive High Preset Performance", "Maximum Primary Starvation Seconds", 1f,
                new ConfigDescription("If no primary tile has completed for longer than this, bootstrap protection engages regardless of visible chunk count, preventing indefinite starvation under sustained pressure.", new AcceptableValueRange<float>(0.25f, 5f)));
            // Reinforcement and coverage each get one bounded step after 1.5 s of starvation. A
            // tile is never finished synchronously as a result.
            _maximumReinforcementStarvationSeconds = Config.Bind("Adaptive High Preset Performance", "Maximum Reinforcement Starvation Seconds", 1.5f,
                new ConfigDescription("Maximum delay before one bounded required reinforcement step bypasses pressure deferral.", new AcceptableValueRange<float>(0.25f, 10f)));
            _minimumReinforcementProgressStepsAfterStarvation = Config.Bind("Adaptive High Preset Performance", "Minimum Reinforcement Progress Steps After Starvation", 1,
                new ConfigDescription("Bounded reinforcement steps guaranteed after starvation without synchronously completing a tile.", new AcceptableValueRange<int>(1, 4)));
            _maximumCoverageStarvationSeconds = Config.Bind("Adaptive High Preset Performance", "Maximum Coverage Starvation Seconds", 1.5f,
                new ConfigDescription("Maximum delay before one bounded coverage audit or repair step runs.", new AcceptableValueRange<float>(0.25f, 10f)));
            _minimumCoverageProgressStepsAfterStarvation = Config.Bind("Adaptive High Preset Performance", "Minimum Coverage Progress Steps After Starvation", 1,
                new ConfigDescription("Bounded coverage steps guaranteed after starvation.", new AcceptableValueRange<int>(1, 4)));
            // After 3 s in the queue, a desired tile gets a priority boost. Its content and ring
            // priority stay as they were.
            _maximumDesiredTileStarvationSeconds = Config.Bind("Adaptive High Preset Performance", "Maximum Desired Tile Starvation Seconds", 3f,
                new ConfigDescription("Maximum queue age before a desired tile receives a priority boost; content and ring priority remain unchanged.", new AcceptableValueRange<float>(0.5f, 15f)));
            _bootstrapMeshUploadsPerFrame = Config.Bind("Adaptive High Preset Performance", "Bootstrap Mesh Uploads Per Frame", 1,
                new ConfigDescription("Minimum mesh uploads guaranteed per frame while bootstrapping, so pressure cannot indefinitely block the first completed chunks from becoming visible.", new AcceptableValueRange<int>(1, 4)));
            // Biases the queue only; forest behind the camera is not culled by this setting. A
            // tile ahead of both the movement and the camera gains up to 5000 + 3000 = 8000 score
            // with the defaults.
            _enablePredictiveStreamingPriority = Config.Bind("Adaptive High Preset Performance", "Enable Predictive Streaming Priority", true,
                "Biases queued primary work toward camera direction and actual player/boat movement. It does not cull or remove behind-camera forest.");
            _predictiveMovementPriorityStrength = Config.Bind("Adaptive High Preset Performance", "Movement Priority Strength", 5000f,
                new ConfigDescription("Queue-score bonus for tiles ahead of current movement.", new AcceptableValueRange<float>(0f, 20000f)));
            _predictiveCameraPriorityStrength = Config.Bind("Adaptive High Preset Performance", "Camera Priority Strength", 3000f,
                new ConfigDescription("Queue-score bonus for tiles in the current camera direction.", new AcceptableValueRange<float>(0f, 20000f)));
            // Under High and above with adaptive mode, terrain gets one build turn every 4 forest
            // frames, and never in the same frame as forest mesh creation.
            _adaptiveTerrainBuildIntervalFrames = Config.Bind("Adaptive High Preset Performance", "Terrain Build Interval Frames", 4,
                new ConfigDescription("Under High+ adaptive mode, forest and far-terrain mesh creation do not run in the same frame. One terrain build turn is allowed after this many forest scheduler frames.", new AcceptableValueRange<int>(2, 30)));

            // An enum whose members are listed in the description. Auto touches only clear or
            // light weather and steps aside when an external fog mod is active.
            _hazeControlMode = Config.Bind("Atmosphere", "Haze Control Mode", HazeControlMode.Auto,
                "Disabled | Auto | YieldToExternal | ForceHorizonLiftFog. Auto only touches clear/light weather and yields to active external fog mods.");
            // The clear multiplier of 0.82 is an 18% reduction, within the 28% maximum. The lowest
            // allowed multiplier, 0.65, would mean 35%, and Maximum Haze Reduction caps that at
            // 28%, so fog density keeps at least 72% of its value.
            _clearWeatherHazeMultiplier = Config.Bind("Atmosphere", "Clear Weather Haze Multiplier", 0.82f,
                new ConfigDescription("Multiplier applied only to eligible clear weather fog density.", new AcceptableValueRange<float>(0.65f, 1f)));
            _lightCloudHazeMultiplier = Config.Bind("Atmosphere", "Light Cloud Haze Multiplier", 0.88f,
                new ConfigDescription("Softer multiplier for light cloud/twilight environments.", new AcceptableValueRange<float>(0.7f, 1f)));
            // The upper bound comes from GoldenMountainSupportMinimumRatio, so that constant
            // limits how much haze can ever be removed.
            _maximumHazeReduction = Config.Bind("Atmosphere", "Maximum Haze Reduction", 0.28f,
                new ConfigDescription("Safety limit: 0.28 means fog density can never be reduced by more than 28 percent.", new AcceptableValueRange<float>(0f, GoldenMountainSupportMinimumRatio)));
            // Blend rate toward the clear-weather target. The description says Real Clear Skies
            // replaces it with Clear Skies Transition Seconds when enabled.
            _hazeBlendSpeed = Config.Bind("Atmosphere", "Haze Blend Speed", 2f,
                new ConfigDescription("How quickly fog density blends toward the clear-weather target. Superseded by [Real Clear Skies] when that is enabled -- see Clear Weather Transition Seconds.", new AcceptableValueRange<float>(0.25f, 8f)));

            // [Real Clear Skies] -- v4.6.0
            _enableRealClearSkies = Config.Bind("Real Clear Skies", "Enable Real Clear Skies", true,
                "Master switch. When false, falls back to the older, more conservative [Atmosphere] Clear/Light Weather Haze Multiplier behaviour.");
            _clearSkiesStrength = Config.Bind("Real Clear Skies", "Clear Skies Strength", 0.85f,
                new ConfigDescription("Overall reversible clear-sky blend strength.", new AcceptableValueRange<float>(0f, 1f)));
            // An enum of operating modes listed in the description. The crystal-clear entries
            // below matter only in NaturalWeatherAndOccasionalEvent, and only while Allow
            // Occasional Crystal Clear Weather is true.
            _clearSkiesOperatingMode = Config.Bind("Real Clear Skies", "Clear Skies Operating Mode", ClearSkiesOperatingMode.NaturalWeatherAndOccasionalEvent,
                "Disabled: feature off (falls back to legacy [Atmosphere] haze). NaturalWeatherOnly: applies the ordinary clear/light-weather profile. NaturalWeatherAndOccasionalEvent (default): applies that ordinary profile and occasionally switches to the stronger deterministic Crystal Clear profile. PermanentCinematicOverride: keeps the eligible-weather profile fully targeted whenever preservation rules allow it.");
            _allowOccasionalCrystalClearWeather = Config.Bind("Real Clear Skies", "Allow Occasional Crystal Clear Weather", true,
                "Only relevant when Clear Skies Operating Mode = NaturalWeatherAndOccasionalEvent. When false, that mode behaves like NaturalWeatherOnly (no occasional event, ever).");
            // Rolled once per in-game day from the world seed and day number, so the same world
            // and day always give the same result. At a chance of 0.5, about one clear day in two
            // starts an event.
            _crystalClearChancePerClearDay = Config.Bind("Real Clear Skies", "Crystal Clear Weather Chance Per Clear Day", DefaultPlainsContinuousCoverage,
                new ConfigDescription("Probability, rolled once per in-game day (deterministically, from world seed + day number -- never per-frame random) the first time that day's weather is clear, that a Crystal Clear event starts.", new AcceptableValueRange<float>(0f, 1f)));
            // Each duration is clamped on its own, to 1..60 and 1..90 minutes, and nothing here
            // keeps the minimum below the maximum. A minimum of 60 with a maximum of 1 loads as
            // written.
            _crystalClearMinimumDurationMinutes = Config.Bind("Real Clear Skies", "Crystal Clear Minimum Duration Minutes", 4f,
                new ConfigDescription("Minimum real-time duration of a Crystal Clear event once triggered.", new AcceptableValueRange<float>(1f, 60f)));
            _crystalClearMaximumDurationMinutes = Config.Bind("Real Clear Skies", "Crystal Clear Maximum Duration Minutes", 12f,
                new ConfigDescription("Maximum real-time duration of a Crystal Clear event once triggered.", new AcceptableValueRange<float>(1f, 90f)));
            // During an event, native fog and plugin haze are both multiplied by 0.08 and cloud
            // opacity by 0.15. Outside events, the Clear Weather multipliers below apply.
            _crystalClearFogMultiplier = Config.Bind("Real Clear Skies", "Crystal Clear Fog Multiplier", 0.08f,
                new ConfigDescription("Native fog-density multiplier during an active Crystal Clear event.", new AcceptableValueRange<float>(0.02f, 1f)));
            _crystalClearHorizonHazeMultiplier = Config.Bind("Real Clear Skies", "Crystal Clear Horizon Haze Multiplier", 0.08f,
                new ConfigDescription("New Horizons haze multiplier during an active Crystal Clear event.", new AcceptableValueRange<float>(0.02f, 1f)));
            _crystalClearCloudOpacityMultiplier = Config.Bind("Real Clear Skies", "Crystal Clear Cloud Opacity Multiplier", 0.15f,
                new ConfigDescription("Cloud-opacity multiplier during an active Crystal Clear event.", new AcceptableValueRange<float>(0f, 1f)));
            // The default comes from GoldenMountainSupportMinimumRatio. The description calls it
            // stronger than the clear-weather tint multiplier of 0.7.
            _crystalClearDistanceTintMultiplier = Config.Bind("Real Clear Skies", "Crystal Clear Distance Tint Multiplier", GoldenMountainSupportMinimumRatio,
                new ConfigDescription("Distant tint-darkness multiplier during an active Crystal Clear event -- stronger than Clear Weather Distance Tint Multiplier.", new AcceptableValueRange<float>(0.15f, 1.5f)));
            _clearWeatherFogMultiplier = Config.Bind("Real Clear Skies", "Clear Weather Fog Multiplier", DefaultPlainsContinuousCoverage,
                new ConfigDescription("Native fog-density multiplier for eligible clear weather modes.", new AcceptableValueRange<float>(0.05f, 1f)));
            _clearWeatherHorizonHazeMultiplier = Config.Bind("Real Clear Skies", "Clear Weather Horizon Haze Multiplier", 0.25f,
                new ConfigDescription("New Horizons haze multiplier for eligible clear weather modes.", new AcceptableValueRange<float>(0.05f, 1f)));
            // Described as best-effort: if no cloud renderer is detected, this multiplier has
            // nothing to act on. F8 diagnostics report the detection status.
            _clearWeatherCloudOpacityMultiplier = Config.Bind("Real Clear Skies", "Clear Weather Cloud Opacity Multiplier", GoldenMountainSupportMinimumRatio,
                new ConfigDescription("Target opacity multiplier for detected cloud renderers at full clear-sky blend. Best-effort: see Cloud Control Status in F8 diagnostics -- not every Valheim build/version is guaranteed to expose a detectable cloud renderer.", new AcceptableValueRange<float>(0f, 1f)));
            _clearWeatherDistanceTintMultiplier = Config.Bind("Real Clear Skies", "Clear Weather Distance Tint Multiplier", 0.7f,
                new ConfigDescription("Multiplier applied to New Horizons' own far-terrain/forest distance tint darkness at full clear-sky blend (lower = less darkening = more readable distant treelines).", new AcceptableValueRange<float>(0.25f, 1.5f)));
            // Blends from the captured original weather values over 10 s. Because the originals
            // are captured, the effect can be reversed.
            _clearSkiesTransitionSeconds = Config.Bind("Real Clear Skies", "Clear Skies Transition Seconds", 10f,
                new ConfigDescription("Seconds to blend from captured original weather values to the selected reversible clear-sky target.", new AcceptableValueRange<float>(1f, 30f)));
            // Preservation switches pull the clear-sky amount to zero for bad weather, special
            // biomes and boss weather. Per the description, both storm and rain/snow switches must
            // be true for full bad-weather preservation.
            _preserveStormWeather = Config.Bind("Real Clear Skies", "Preserve Storm Weather", true,
                "BAD weather (rain/storm/thunder/snow/blizzard/heavy fog/ash storm) always blends toward zero clear-sky amount when this is true.");
            _preserveRainAndSnow = Config.Bind("Real Clear Skies", "Preserve Rain And Snow", true,
                "Alias of the rain/snow portion of Preserve Storm Weather, kept as a separate switch for config clarity. Both must be true for full BAD-weather preservation.");
            _preserveMistlandsMist = Config.Bind("Real Clear Skies", "Preserve Mistlands Mist", true,
                "Player standing in Mistlands blends toward zero clear-sky amount when this is true, regardless of weather-name classification.");
            _preserveAshlandsAtmosphere = Config.Bind("Real Clear Skies", "Preserve Ashlands Atmosphere", true,
                "Player standing in Ashlands blends toward zero clear-sky amount when this is true.");
            _preserveDeepNorthAtmosphere = Config.Bind("Real Clear Skies", "Preserve Deep North Atmosphere", true,
                "Player standing in the Deep North blends toward zero clear-sky amount when this is true.");
            _preserveBossWeather = Config.Bind("Real Clear Skies", "Preserve Boss Weather", true,
                "Boss and boss-adjacent environment names always restore the original atmosphere.");
            // Restores native fog and cloud values when the feature or plugin is disabled or
            // destroyed, using the same captured originals as the transition.
            _restoreOriginalWeatherValuesOnDisable = Config.Bind("Real Clear Skies", "Restore Original Weather Values On Disable", true,
                "Restore native fog/cloud values when Real Clear Skies (or the whole plugin) is disabled or destroyed. Strongly recommended to leave true.");

            // Auto reads the ZoneSystem water level, the same source the General water requirement
            // waits for. Override uses the next entry.
            _waterSurfaceMode = Config.Bind("Water", "Water Surface Mode", WaterSurfaceMode.Auto,
                "Auto | Override | DisableLowlandForest. Auto reads active ZoneSystem water level when available.");
            // Used only under Override. It has a plain string description, so it has no range and
            // any float loads unclamped.
            _waterSurfaceHeightOverride = Config.Bind("Water", "Water Surface Height Override", 0f,
                "Only used when Water Surface Mode = Override.");
            // Rejects candidates at or below water plus this clearance. With water at 30 m and the
            // default 3 m, ground must be above 33 m.
            _waterClearance = Config.Bind("Water", "Water Clearance", 3f,
                new ConfigDescription("Forest candidates at/below water plus this clearance are rejected.", new AcceptableValueRange<float>(0f, 20f)));
            // Radius of the nearby samples used for shore rejection, clamped to 4..80 m.
            _shoreSampleRadius = Config.Bind("Water", "Shore Sample Radius", 12f,
                new ConfigDescription("Nearby provider samples used for conservative shore rejection.", new AcceptableValueRange<float>(4f, 80f)));

            // Three routes to reload: the primary key, the alternate key, and the hardcoded Home
            // and Ctrl+R fallbacks when that switch is on. The description notes that a replaced
            // DLL still needs a game restart.
            _reloadKey = Config.Bind("Controls", "F6 Reload Key", KeyCode.F6, "Reload provider data, atlas materials, config values, and rebuild all visual meshes. Note: a replaced DLL still requires a full game restart.");
            _alternateReloadKey = Config.Bind("Controls", "Alternate Reload Key", KeyCode.Home, "Second reload key in case F6 is swallowed by the keyboard/game/overlay. Default Home.");
            _enableHardcodedReloadFallbacks = Config.Bind("Controls", "Enable Hardcoded Reload Fallbacks", true, "When enabled, Home and Ctrl+R also trigger reload even if the main F6 key is not detected.");

            // Existing compatible configs keep the explicit legacy
            // F5 assignment. Only that old unchanged default is converted
            // to F6; any custom or already-migrated binding is preserved.
            if (_reloadKey != null && _reloadKey.Value == KeyCode.F5)
            {
                _reloadKey.Value = KeyCode.F6;
                // Saves immediately so the migrated binding is written to the cfg file right away.
                Config.Save();
                Logger.LogInfo("Migrated legacy primary reload key binding to F6.");
            }

            // Same rule for the alternate slot, except F5 becomes Home rather than F6, so the two
            // reload keys stay distinct after migration.
            if (_alternateReloadKey != null && _alternateReloadKey.Value == KeyCode.F5)
            {
                _alternateReloadKey.Value = KeyCode.Home;
                Config.Save();
                Logger.LogInfo("Migrated legacy alternate reload key binding to Home.");
            }

            // ── Native Treeline Calibration mode ─────────────────────────
            // Default OFF. The toggle key does nothing unless
            // EnableCalibrationMode is also explicitly true.
            _enableCalibrationMode = Config.Bind(
                "Native Treeline Calibration",
                "Enable Calibration Mode",
                false,
                "Safety gate: the calibration toggle key below does nothing unless this is true. Diagnostic/setup tool only -- hides New Horizons tree/canopy visuals (native Valheim trees, terrain and all other rendering stay untouched) and draws a terrain-projected guide circle so you can measure H by eye using freefly.");

            // The step keys change the guide radius by 1, 5 or 25 m. From 215 m, pressing Period
            // then Minus gives 215 + 25 - 1 = 239 m.
            _calibrationToggleKey = Config.Bind("Native Treeline Calibration", "Calibration Toggle Key", KeyCode.F9,
                "Toggles calibration mode on/off (only while Enable Calibration Mode is true).");
            _calibrationIncrease1mKey = Config.Bind("Native Treeline Calibration", "Increase Radius 1m Key", KeyCode.Equals,
                "Increases the calibration guide radius by 1m.");
            _calibrationDecrease1mKey = Config.Bind("Native Treeline Calibration", "Decrease Radius 1m Key", KeyCode.Minus,
                "Decreases the calibration guide radius by 1m.");
            _calibrationIncrease5mKey = Config.Bind("Native Treeline Calibration", "Increase Radius 5m Key", KeyCode.RightBracket,
                "Increases the calibration guide radius by 5m.");
            _calibrationDecrease5mKey = Config.Bind("Native Treeline Calibration", "Decrease Radius 5m Key", KeyCode.LeftBracket,
                "Decreases the calibration guide radius by 5m.");
            _calibrationIncrease25mKey = Config.Bind("Native Treeline Calibration", "Increase Radius 25m Key", KeyCode.Period,
                "Increases the calibration guide radius by 25m.");
            _calibrationDecrease25mKey = Config.Bind("Native Treeline Calibration", "Decrease Radius 25m Key", KeyCode.Comma,
                "Decreases the calibration guide radius by 25m.");
            // The default key is the KeyCode whose integer value equals BudgetSchedulingVersion.
            // Changing that constant also changes the default save key for cfg files that lack
            // this entry.
            _calibrationSaveKey = Config.Bind("Native Treeline Calibration", "Save Calibrated Radius Key", (KeyCode)BudgetSchedulingVersion,
                "Saves the current guide radius to Native Treeline Calibrated Radius and switches Native Treeline Mode to ManualCalibrated. No DLL rebuild required.");
            // Resets the guide to the active H without saving. Only the save key writes the
            // calibrated radius.
            _calibrationResetKey = Config.Bind("Native Treeline Calibration", "Reset Calibration Key", KeyCode.Backspace,
                "Resets the in-progress guide radius back to the currently active H, without saving.");
            // Directional samples are recorded here and cleared with the Delete key. The
            // description recommends the displayed 25th percentile as a conservative radius.
            _calibrationRecordSampleKey = Config.Bind("Native Treeline Calibration", "Record Directional Sample Key", KeyCode.R,
                "Optional multi-sample calibration: records the current guide radius as a distance sample in the direction the camera is currently facing. Use several dense-forest directions, then favour the displayed 25th percentile as a conservative radius.");
            _calibrationClearSamplesKey = Config.Bind("Native Treeline Calibration", "Clear Directional Samples Key", KeyCode.Delete,
                "Clears all recorded directional calibration samples.");

            // Width in world metres, so the line stays legible at 300 to 500 m. The lower bound
            // comes from DefaultPlainsContinuousCoverage.
            _calibrationGuideLineWidth = Config.Bind("Native Treeline Calibration", "Calibration Guide Line Width", 2f,
                new ConfigDescription("World-space width in metres of the calibration guide circle and vertical markers. v4.5.5's fixed 0.35m line was effectively invisible at 300-500m range; 2.0m is legible at typical calibration distances.", new AcceptableValueRange<float>(DefaultPlainsContinuousCoverage, 10f)));
            _calibrationGuideHeightOffset = Config.Bind("Native Treeline Calibration", "Calibration Guide Height Offset", 5f,
                new ConfigDescription("Metres above sampled terrain height the horizontal guide circle is drawn. Raised from v4.5.5's fixed +1m so the ring clears low undergrowth/grass.", new AcceptableValueRange<float>(0.5f, 25f)));
            // With 256 points, neighbours are 360 / 256 ≈ 1.41° apart. At a 215 m radius, the
            // circumference of about 1351 m puts them roughly 5.3 m apart.
            _calibrationGuidePointCountConfig = Config.Bind("Native Treeline Calibration", "Calibration Guide Point Count", 256,
                new ConfigDescription("Number of terrain-sampled points around the 360-degree guide circle. Higher looks smoother on broken terrain at a small extra cost.", new AcceptableValueRange<int>(64, 512)));
            // Sixteen posts spaced 360 / 16 = 22.5° apart, each as tall as Calibration Marker
            // Height.
            _showCalibrationVerticalMarkers = Config.Bind("Native Treeline Calibration", "Show Calibration Vertical Markers", true,
                "Draws 16 vertical marker posts (one every 22.5 degrees) around the guide circle so the measured radius stays visible even where the horizontal ring is hidden behind hills, trees or water.");
            _calibrationMarkerHeight = Config.Bind("Native Treeline Calibration", "Calibration Marker Height", 25f,
                new ConfigDescription("Metres the vertical marker posts extend upward from terrain at each marker point.", new AcceptableValueRange<float>(5f, 100f)));
            // Relies on a high render queue only. The description says terrain still hides the
            // guide, so the posts are the way to read the radius through hills.
            _calibrationGuideAlwaysVisible = Config.Bind("Native Treeline Calibration", "Calibration Guide Always Visible", true,
                "Best-effort: renders the guide using a high render queue so it is less likely to be lost in fog/haze. Does not bypass terrain depth occlusion (no custom ZTest-Always shader is shipped) -- use the vertical markers to read the radius through hills.");
            _showCalibrationTestGuide = Config.Bind("Native Treeline Calibration", "Show Calibration Test Guide", false,
                "Draws a second, small, close-range guide circle (see Calibration Test Guide Radius) so you can confirm the rendering pipeline itself works before trusting a distant 300-500m guide. Never used as H -- diagnostic only.");
            // Diagnostic test guide radius, never used as H. The upper bound comes from
            // HeightScale.
            _calibrationTestGuideRadius = Config.Bind("Native Treeline Calibration", "Calibration Test Guide Radius", 50f,
                new ConfigDescription("Radius in metres of the close-range test guide circle.", new AcceptableValueRange<float>(5f, HeightScale)));

            // ── v4.5.0 Proxy forest masses / swamp-forest settings ────────
            // DEFAULT OFF: atlas cards, canopy and terrain forest tint keep
            // the forest visible without this path.
            _enableProxyForestMasses = Config.Bind(
                "Proxy Forest Masses",
                "Enable Proxy Forest Masses",
                false,
                "LEGACY/DEBUG feature, default OFF. Low-poly cone/primitive proxy forest masses. The normal distant forest uses grounded atlas tree cards, grounded canopy cards and far-terrain forest tint instead. Disabling never affects atlas cards, canopy or tint, and proxies never auto-appear when atlas placement fails.");
            // Stays false even when the master proxy switch is on. Both must be true before proxy
            // masses can appear in swamp.
            _enableProxyMassesInSwamp = Config.Bind(
                "Proxy Forest Masses",
                "Enable Proxy Masses In Swamp",
                false,
                "Swamp proxy masses stay disabled even if the master switch is enabled, until proven safe.");
            // A compatibility value. Its description says swamp cards never start ahead of the
            // detected native tree distance, whatever this holds.
            _swampTreeCardStartDistance = Config.Bind(
                "Swamp Forest",
                "Swamp Tree Card Start Distance",
                180f,
                new ConfigDescription("Legacy/unused as of v4.5.4. Swamp tree cards can no longer begin ahead of the detected native tree distance; this setting is ignored.", new AcceptableValueRange<float>(80f, 3000f)));
            // Capped by the global Tree Card End Distance per the description. With the defaults,
            // swamp cards end at min(7500, 1600) = 1600 m.
            _swampTreeCardEndDistance = Config.Bind(
                "Swamp Forest",
                "Swamp Tree Card End Distance",
                7500f,
                new ConfigDescription("Swamp atlas tree cards end here (also capped by the global Tree Card End Distance).", new AcceptableValueRange<float>(1000f, 14000f)));
            // Both near and mid multipliers are compatibility values. Their descriptions defer to
            // Swamp Distant Tree Density in every range band.
            _swampNearCardDensityMultiplier = Config.Bind(
                "Swamp Forest",
                "Swamp Near Card Density Multiplier",
                2.75f,
                new ConfigDescription("Legacy compatibility value; ignored. The exact shared Swamp Distant Tree Density multiplier is authoritative in every range band.", new AcceptableValueRange<float>(0f, 10f)));
            _swampMidCardDensityMultiplier = Config.Bind(
                "Swamp Forest",
                "Swamp Mid Card Density Multiplier",
                3.75f,
                new ConfigDescription("Legacy compatibility value; ignored. The exact shared Swamp Distant Tree Density multiplier is authoritative in every range band.", new AcceptableValueRange<float>(0f, 10f)));

            // Toggles the overlay whose initial state comes from Show F8 Debug Overlay, which is
            // off by default.
            _debugKey = Config.Bind(
                "Controls",
                "F8 Debug Key",
                KeyCode.F8,
                "Toggle the status overlay.");

            _showDebug = Config.Bind(
                "Diagnostics",
                "Show F8 Debug Overlay",
                false,
                "Show TelbeVex diagnostics. Off by default for release.");

            // Logging only. The descriptions of both this and Debug Draw Card Bases say no debug
            // geometry is created.
            _forestProofDiagnostic = Config.Bind(
                "Diagnostics",
                "Forest Proof Diagnostic",
                false,
                "When enabled, logs extra forest density and map alignment information during rebuilds. No debug geometry is created.");

            _debugDrawCardBases = Config.Bind(
                "Debug Visibility",
                "Debug Draw Card Bases",
                false,
                "When enabled, logs a small sample of final card base positions during rebuilds so hovering/ground contact can be inspected.");

            // ── v4.5.0 Ground Authoritative Placement settings ───────────
            _groundAuthoritativePlacement = Config.Bind(
                "Forest Placement Safety",
                "Ground Authoritative Placement",
                true,
                "Final forest visual gate. Every tree/proxy/canopy footprint must prove real supported ground before geometry is added.");
            // Outside the native envelope, footprint samples must lie on far-terrain tiles that
            // are already built. Cards can therefore appear only after the terrain under them
            // exists.
            _requireExactFootprintTerrainSupport = Config.Bind(
                "Forest Placement Safety",
                "Require Exact Footprint Terrain Support",
                true,
                "Outside the native Valheim envelope, every footprint sample must sit on an already-built exact far-terrain tile.");
            _rejectAnyFootprintSampleWater = Config.Bind(
                "Forest Placement Safety",
                "Reject If Any Footprint Sample Is Water",
                true,
                "Reject a forest visual if any footprint sample is water, underwater, ocean, or too close to water.");
            _rejectAnyFootprintSampleUnsupported = Config.Bind(
                "Forest Placement Safety",
                "Reject If Any Footprint Sample Unsupported",
                true,
                "Reject a forest visual if any footprint sample is missing provider data or exact far-terrain support.");
            // The generic limit of 14 m. The description says biome tolerances override it, at 28
            // m for Swamp and 42 m for Mountain.
            _maxFootprintHeightDifference = Config.Bind(
                "Forest Placement Safety",
                "Maximum Footprint Height Difference",
                14f,
                new ConfigDescription("Reject non-biome cards/proxies when validated footprint ground varies more than this many metres. Biome-specific tolerances (Swamp/Mountain) override this. Wide range for uneven land (practical 2-60).", new AcceptableValueRange<float>(2f, 60f)));
            // Minimum ground above water: 1.75 m by default, 2.6 m for Plains, 2.2 m for non-swamp
            // coast. Swamp uses its own 0.12 m entry further down.
            _defaultMinimumLandAboveWater = Config.Bind(
                "Forest Placement Safety",
                "Default Minimum Land Above Water",
                1.75f,
                new ConfigDescription("Minimum ground height over water for non-special biomes.", new AcceptableValueRange<float>(0f, 12f)));
            _plainsMinimumLandAboveWater = Config.Bind(
                "Forest Placement Safety",
                "Plains Minimum Land Above Water",
                2.6f,
                new ConfigDescription("Minimum ground height over water for Plains/coast-like placements.", new AcceptableValueRange<float>(0f, 12f)));
            _coastalMinimumLandAboveWater = Config.Bind(
                "Forest Placement Safety",
                "Coastal Minimum Land Above Water",
                2.2f,
                new ConfigDescription("Minimum ground height over water for non-swamp coastal placements.", new AcceptableValueRange<float>(0f, 12f)));
            // Ordinary non-swamp cards use 32 m here. Swamp uses 6 m and detailed coastal trunks
            // 2.5 m, so the probe gets tighter for each special case.
            _nonSwampNearWaterRejectRadius = Config.Bind(
                "Forest Placement Safety",
                "Non-Swamp Near Water Reject Radius",
                32f,
                new ConfigDescription("Non-swamp forest visuals are rejected if nearby samples within this radius touch water/underwater terrain.", new AcceptableValueRange<float>(0f, 120f)));

            // ── Swamp Forest settings ────────────────────────────────────
            _enableSwampTreeCards = Config.Bind(
                "Swamp Forest",
                "Enable Swamp Tree Cards",
                false,
                "Swamp-specific placement: tolerates shallow/wet ground, smaller footprint, higher height-difference tolerance. Still never places on open ocean. v4.6.31: defaults to off.");
            // A compatibility value. Its description says Swamp Distant Tree Density is the only
            // swamp density multiplier.
            _swampTreeDensityMultiplier = Config.Bind(
                "Swamp Forest",
                "Swamp Tree Density Multiplier",
                5f,
                new ConfigDescription("Legacy compatibility value; ignored. Swamp Distant Tree Density (default 1.20) is the only biome density multiplier.", new AcceptableValueRange<float>(0f, 25f)));
            // Scales the swamp footprint to 0.24 of the standard size. The lower bound comes from
            // DefaultPlainsContinuousCoverage.
            _swampFootprintRadiusScale = Config.Bind(
                "Swamp Forest",
                "Swamp Footprint Radius Scale",
                0.24f,
                new ConfigDescription("Smaller footprint for strict swamp visible-land placement. Root-anchor validation still rejects channels and open water.", new AcceptableValueRange<float>(DefaultPlainsContinuousCoverage, 2f)));
            // Swamp allows 28 m of height difference across a footprint, double the generic 14 m.
            _swampMaxFootprintHeightDiff = Config.Bind(
                "Swamp Forest",
                "Swamp Maximum Footprint Height Difference",
                28f,
                new ConfigDescription("Height-difference tolerance for swamp footprints.", new AcceptableValueRange<float>(2f, 60f)));
            _swampAllowShallowWetGround = Config.Bind(
                "Swamp Forest",
                "Swamp Allow Shallow Wet Ground",
                true,
                "Allows supported swamp mud up to the configured 0.20m shallow-marsh depth; never permits ocean or an unsupported channel.");
            // The default comes from DefaultPlainsContinuousCoverage. The 0.20 m figure in the
            // neighbouring descriptions is their wording, not a separate value bound here.
            _swampMaxShallowWaterDepth = Config.Bind(
                "Swamp Forest",
                "Maximum Swamp Allowed Shallow Water Depth",
                DefaultPlainsContinuousCoverage,
                new ConfigDescription("Maximum supported swamp-mud depth below the water surface.", new AcceptableValueRange<float>(0f, 2f)));
            // Three separate entries share the 0.12 m swamp clearance: this one, Swamp Minimum
            // Base Above Water and Swamp Root Anchor Minimum Base Above Water. Editing one leaves
            // the others at 0.12.
            _swampMinimumLandAboveWater = Config.Bind(
                "Swamp Forest",
                "Swamp Minimum Land Above Water",
                0.12f,
                new ConfigDescription("Minimum terrain height above water for swamp cards. If centre support is below this, the card is rejected.", new AcceptableValueRange<float>(0f, 12f)));
            _swampNearWaterRejectRadius = Config.Bind(
                "Swamp Forest",
                "Swamp Near Water Reject Radius",
                6f,
                new ConfigDescription("Swamp cards may appear near water, but this strict radius rejects visible open-water support.", new AcceptableValueRange<float>(0f, 80f)));
            // Swamp canopy cards are clamped to 10 m and swamp proxies to 12 m before validation,
            // so the width that is checked is the width that renders.
            _swampMaxCanopyCardWidth = Config.Bind(
                "Swamp Forest",
                "Swamp Maximum Canopy Card Width",
                10f,
                new ConfigDescription("Swamp canopy/fill card visual width is clamped to the strict swamp width before validation and rendering.", new AcceptableValueRange<float>(4f, 40f)));
            _swampMaxProxyCardWidth = Config.Bind(
                "Swamp Forest",
                "Swamp Maximum Proxy Card Width",
                12f,
                new ConfigDescription("Swamp proxy forest mass visual extent is clamped to this before validation and rendering. Proxy masses are disabled in swamp by default (Enable Proxy Masses In Swamp); this only matters if that is turned on.", new AcceptableValueRange<float>(4f, 32f)));
            // A candidate accepted because its cell centre was swamp is rejected if its final
            // position is not swamp. It is never rerouted elsewhere.
            _requireFinalSwampPositionRemainsSwamp = Config.Bind(
                "Swamp Forest",
                "Require Final Swamp Position Remains Swamp",
                true,
                "A candidate that qualified because its cell centre was swamp is rejected outright (never rerouted or pushed further inland) if its final, post-retry position is not itself swamp.");
            // Swamp retry jitter is capped at 12 m. The two entries after it turn "no valid ground
            // within that distance" into rejection.
            _maxSwampInlandRetryDistance = Config.Bind(
                "Swamp Forest",
                "Maximum Swamp Inland Retry Distance",
                12f,
                new ConfigDescription("Caps how far a swamp candidate's water/slope retry jitter may wander from its original position before the retry is abandoned. Every other biome keeps the normal, larger retry jitter.", new AcceptableValueRange<float>(2f, 40f)));
            _rejectSwampCardIfNoValidGround = Config.Bind(
                "Swamp Forest",
                "Reject Swamp Card If No Valid Swamp Ground Found",
                true,
                "If no retry within the inland distance above finds valid ground, the candidate is dropped rather than pushed further inland.");
            // Three ratios against final samples: 0.7 biome, 0.75 root, 0.65 footprint. With 10
            // samples, 0.7 means at least 7 must still read as Swamp.
            _minimumSwampBiomeFootprintRatio = Config.Bind(
                "Swamp Forest",
                "Minimum Swamp Biome Footprint Ratio",
                0.7f,
                new ConfigDescription("Minimum fraction of final footprint samples whose provider biome remains Swamp.", new AcceptableValueRange<float>(0f, 1f)));
            _minimumSwampRootSupportRatio = Config.Bind(
                "Swamp Forest",
                "Minimum Swamp Root Support Ratio",
                0.75f,
                new ConfigDescription("Minimum supported swamp-root sample ratio.", new AcceptableValueRange<float>(0f, 1f)));
            _minimumSwampFootprintSupportRatio = Config.Bind(
                "Swamp Forest",
                "Minimum Swamp Footprint Support Ratio",
                0.65f,
                new ConfigDescription("Minimum supported final swamp-footprint sample ratio.", new AcceptableValueRange<float>(0f, 1f)));
            // Both are compatibility values. Their descriptions give Final Root Embed Depth and
            // the strict global floating limit as the authorities.
            _swampFinalRootEmbedDepth = Config.Bind(
                "Swamp Forest",
                "Swamp Final Root Embed Depth",
                0f,
                new ConfigDescription("Legacy compatibility value. Strict placement applies the single shared Final Root Embed Depth only.", new AcceptableValueRange<float>(0f, 0.75f)));
            _swampMaxFinalFloatingClearance = Config.Bind(
                "Swamp Forest",
                "Swamp Maximum Final Floating Clearance",
                DefaultPlainsContinuousCoverage,
                new ConfigDescription("Swamp-specific compatibility ceiling; the strict global 0.20m floating limit always remains authoritative.", new AcceptableValueRange<float>(0.05f, 2f)));
            // Magenta tint on the swamp atlas material, off by default. It cannot distinguish tree
            // cards from canopy content in the shared mesh.
            _debugSwampCardTypeColours = Config.Bind(
                "Swamp Diagnostics",
                "Debug Swamp Card Type Colours",
                false,
                "Diagnostic only, OFF by default. Tints the dedicated swamp biome-atlas material bright magenta so swamp-bucketed geometry (vs. mixed-atlas-fallback content) can be identified at a glance in-game. Does not distinguish tree-card vs. canopy-card content within that shared mesh/material -- see IMPLEMENTATION_NOTES_v4.5.8.md for why.");

            // ── v4.5.8 Ground Authoritative Cleanup settings ──────────────
            _enableCrossBiomeDuplicateRejection = Config.Bind(
                "Ground Placement Safety",
                "Enable Cross-Biome Duplicate Rejection",
                true,
                "Rejects a second ground-level (tree/biome) card that lands within tolerance of an already-accepted one in the same tile build, regardless of biome. Canopy/fill/proxy-mass cards are a separate visual layer and are never suppressed by this.");
            // Two metres serves both as the duplicate distance and as the spatial hash cell size,
            // so changing it changes the hash grid as well.
            _duplicateHorizontalDistanceTolerance = Config.Bind(
                "Ground Placement Safety",
                "Duplicate Horizontal Distance Tolerance",
                2f,
                new ConfigDescription("Metres. Two ground-level cards with centres this close (also used as the spatial hash cell size) are treated as duplicates.", new AcceptableValueRange<float>(0.25f, 8f)));
            // A diagnostic threshold. A suppressed duplicate whose base differs by more than 1 m
            // is flagged as stacking, but it is not an extra rejection test.
            _duplicateBaseHeightDifferenceWarning = Config.Bind(
                "Ground Placement Safety",
                "Duplicate Base Height Difference Warning",
                1f,
                new ConfigDescription("A suppressed duplicate whose base height differs from the surviving card by more than this is logged/flagged as a stacked-card violation (diagnostic threshold, not itself a rejection gate).", new AcceptableValueRange<float>(0.1f, 10f)));
            // Overlap ratio at which cards count as duplicates even when their centres are farther
            // apart than the tolerance. At 0.7, seventy percent footprint overlap is enough.
            _duplicateFootprintOverlapThreshold = Config.Bind(
                "Ground Placement Safety",
                "Duplicate Footprint Overlap Threshold",
                0.7f,
                new ConfigDescription("A second card whose approximate circular footprint overlaps an already-accepted card by at least this ratio is also treated as a duplicate, even if its centre is beyond the distance tolerance.", new AcceptableValueRange<float>(0.4f, 0.95f)));

            // ── v4.5.8 Strict Ground Contact settings ────────────────────
            _enableStrictFinalHeightmapValidation = Config.Bind(
                "Strict Ground Placement",
                "Enable Strict Final Heightmap Validation",
                true,
                "Release invariant: every ground-reaching card is validated again at its final world X/Z and footprint before mesh vertices are committed.");
            // Embeds the visible root by 0.1 m only after support is proven. Floating and burial
            // errors are then limited separately by the next two entries.
            _finalRootEmbedDepth = Config.Bind(
                "Strict Ground Placement",
                "Final Root Embed Depth",
                0.1f,
                new ConfigDescription("Only the visible atlas root is embedded by this small amount after support is proven.", new AcceptableValueRange<float>(0f, 0.75f)));
            _maxFinalGroundFloatingError = Config.Bind(
                "Strict Ground Placement",
                "Maximum Final Floating Error",
                DefaultPlainsContinuousCoverage,
                new ConfigDescription("Maximum rendered-root height above freshly sampled authoritative terrain.", new AcceptableValueRange<float>(0.05f, 1f)));
            // The allowed window is asymmetric: burial may reach 0.6 m, while floating is capped
            // by the smaller DefaultPlainsContinuousCoverage-based limit above.
            _maxFinalGroundBurialError = Config.Bind(
                "Strict Ground Placement",
                "Maximum Final Burial Error",
                0.6f,
                new ConfigDescription("Maximum rendered-root burial below freshly sampled authoritative terrain.", new AcceptableValueRange<float>(0.05f, 2f)));
            // Large cards get the stricter limit, 0.75 m against 1.5 m for standard cards. Wider
            // cards are therefore allowed less terrain variation.
            _maxGroundHeightVarianceStandardCard = Config.Bind(
                "Strict Ground Placement",
                "Maximum Standard Card Terrain Variance",
                1.5f,
                new ConfigDescription("Maximum supported terrain range under a standard card.", new AcceptableValueRange<float>(0.25f, 5f)));
            _maxGroundHeightVarianceLargeCard = Config.Bind(
                "Strict Ground Placement",
                "Maximum Large Card Terrain Variance",
                0.75f,
                new ConfigDescription("Stricter supported terrain range for a card that needs splitting.", new AcceptableValueRange<float>(0.1f, 3f)));
            // Root samples need 0.8 support, the complete footprint 0.7. With 10 samples that is 8
            // and 7 respectively.
            _minimumRootSupportRatio = Config.Bind(
                "Strict Ground Placement",
                "Minimum Root Support Ratio",
                0.8f,
                new ConfigDescription("Minimum authoritative supported-land ratio across the visible root samples.", new AcceptableValueRange<float>(0f, 1f)));
            _minimumFootprintSupportRatio = Config.Bind(
                "Strict Ground Placement",
                "Minimum Footprint Support Ratio",
                0.7f,
                new ConfigDescription("Minimum authoritative supported-land ratio across the complete final footprint.", new AcceptableValueRange<float>(0f, 1f)));
            // Probes are at most 1.5 m apart. A 12 m card gets 12 / 1.5 = 8 intervals, which is 9
            // probes across its width.
            _maximumUnsupportedSpan = Config.Bind(
                "Strict Ground Placement",
                "Maximum Unsupported Span",
                1.5f,
                new ConfigDescription("Maximum distance between final support probes; wider cards receive extra samples.", new AcceptableValueRange<float>(0.25f, 6f)));
            // Width caps: standard 12 m, swamp 10 m, plains 10 m, proxy 12 m. Mountain and Black
            // Forest set their own caps in the card-scale groups.
            _maximumStandardGroundCardWidth = Config.Bind(
                "Strict Ground Placement",
                "Maximum Standard Ground Card Width",
                12f,
                new ConfigDescription("Hard visual and validation width cap for ordinary ground cards.", new AcceptableValueRange<float>(2f, 24f)));
            _maximumSwampGroundCardWidth = Config.Bind(
                "Strict Ground Placement",
                "Maximum Swamp Ground Card Width",
                10f,
                new ConfigDescription("Hard visual and validation width cap for swamp ground cards.", new AcceptableValueRange<float>(2f, 20f)));
            _maximumPlainsGroundCardWidth = Config.Bind(
                "Strict Ground Placement",
                "Maximum Plains Ground Card Width",
                10f,
                new ConfigDescription("Hard visual and validation width cap for plains ground cards.", new AcceptableValueRange<float>(2f, 20f)));
            _maximumProxyGroundMassWidth = Config.Bind(
                "Strict Ground Placement",
                "Maximum Proxy Ground Mass Width",
                12f,
                new ConfigDescription("Hard footprint and visual extent cap for ground-reaching proxy masses.", new AcceptableValueRange<float>(2f, 24f)));

            // ── v4.5.8 Slope-Aware Card Grounding settings ────────────────
            _enableSlopeAwareCardGrounding = Config.Bind(
                "Slope-Aware Card Grounding",
                "Enable Slope-Aware Card Grounding",
                true,
                "Samples the complete visible bottom edge (left, quarter-left, centre, quarter-right, right, plus forward/back for mountain cards) against the same rendered-ground resolver used for base placement, after final width/rotation are known.");
            // Each edge point may float at most 0.12 m or be buried at most 1.25 m against
            // rendered ground.
            _maxVisibleEdgeFloatingError = Config.Bind(
                "Slope-Aware Card Grounding",
                "Maximum Visible Edge Floating Error",
                0.12f,
                new ConfigDescription("Maximum allowed gap between the card's flat bottom edge and rendered ground at any sampled edge point.", new AcceptableValueRange<float>(0.02f, 1f)));
            _maxVisibleEdgeBurialError = Config.Bind(
                "Slope-Aware Card Grounding",
                "Maximum Visible Edge Burial Error",
                1.25f,
                new ConfigDescription("Maximum allowed depth of the card's bottom edge below rendered ground at any sampled edge point.", new AcceptableValueRange<float>(0.1f, 4f)));
            // Variation allowed before reduction or splitting: 1.25 m for ordinary cards, 1.75 m
            // for mountain cards. Both lower bounds come from DefaultPlainsContinuousCoverage.
            _maxStandardFootprintVariation = Config.Bind(
                "Slope-Aware Card Grounding",
                "Maximum Standard Footprint Variation",
                1.25f,
                new ConfigDescription("Maximum terrain height variation across the visible edge before an ordinary card is width-reduced or split.", new AcceptableValueRange<float>(DefaultPlainsContinuousCoverage, 4f)));
            _maxMountainFootprintVariation = Config.Bind(
                "Slope-Aware Card Grounding",
                "Maximum Mountain Footprint Variation",
                1.75f,
                new ConfigDescription("Maximum terrain height variation across the visible edge before a mountain card is width-reduced or split.", new AcceptableValueRange<float>(DefaultPlainsContinuousCoverage, 6f)));
            // The floor for width reduction, from GoldenMountainSupportMinimumRatio. Past it,
            // splitting is tried instead.
            _minimumAutomaticWidthScale = Config.Bind(
                "Slope-Aware Card Grounding",
                "Minimum Automatic Width Scale",
                GoldenMountainSupportMinimumRatio,
                new ConfigDescription("Lowest fraction of a card's original width that automatic width reduction may shrink it to before giving up and trying a split.", new AcceptableValueRange<float>(DefaultPlainsContinuousCoverage, 1f)));
            // The order is shrink, then split, then reject. The split count limits how many
            // narrower splits are tried before the card is dropped.
            _enableAutomaticWidthReduction = Config.Bind(
                "Slope-Aware Card Grounding",
                "Enable Automatic Width Reduction",
                true,
                "When an edge fails, deterministically shrink the card's width and recheck the full visible edge before considering a split.");
            _enableSlopeCardSplitting = Config.Bind(
                "Slope-Aware Card Grounding",
                "Enable Slope Card Splitting",
                true,
                "When width reduction alone is not enough, replace the card with two smaller, independently grounded half-width cards.");
            _maximumSplitAttempts = Config.Bind(
                "Slope-Aware Card Grounding",
                "Maximum Split Attempts",
                2,
                new ConfigDescription("Number of progressively narrower split attempts before rejecting the card outright.", new AcceptableValueRange<int>(1, 4)));
            // The global offset plus the biome offset gives the final shift. With defaults, Black
            // Forest gets -0.2 + 0 = -0.2 m; setting Black Forest to 0.5 gives +0.3 m. The ranges
            // allow totals from -8 to +5 m.
            _treeCardVerticalAdjustment = Config.Bind(
                "Final Tree Vertical Adjustment",
                "Tree Card Vertical Adjustment",
                -0.2f,
                new ConfigDescription("Global manual offset applied once to every grounded tree/biome card's final base height, after the rendered ground surface is resolved. Negative moves cards downward, positive moves them upward, zero applies no manual adjustment.", new AcceptableValueRange<float>(-5f, 2f)));
            _mixedVerticalAdjustment = Config.Bind(
                "Final Tree Vertical Adjustment",
                "Mixed/Meadows Vertical Adjustment",
                0f,
                new ConfigDescription("Additional per-biome offset added to the global adjustment for Meadows and other ordinary mixed-forest cards.", new AcceptableValueRange<float>(-3f, 3f)));
            _blackForestVerticalAdjustment = Config.Bind(
                "Final Tree Vertical Adjustment",
                "Black Forest Vertical Adjustment",
                0f,
                new ConfigDescription("Additional per-biome offset added to the global adjustment for Black Forest cards.", new AcceptableValueRange<float>(-3f, 3f)));
            _swampVerticalAdjustmentFinal = Config.Bind(
                "Final Tree Vertical Adjustment",
                "Swamp Vertical Adjustment",
                0f,
                new ConfigDescription("Additional per-biome offset added to the global adjustment for Swamp cards.", new AcceptableValueRange<float>(-3f, 3f)));
            _mountainVerticalAdjustmentFinal = Config.Bind(
                "Final Tree Vertical Adjustment",
                "Mountain Vertical Adjustment",
                0f,
                new ConfigDescription("Additional per-biome offset added to the global adjustment for Mountain cards.", new AcceptableValueRange<float>(-3f, 3f)));
            _plainsVerticalAdjustmentFinal = Config.Bind(
                "Final Tree Vertical Adjustment",
                "Plains Vertical Adjustment",
                0f,
                new ConfigDescription("Additional per-biome offset added to the global adjustment for Plains cards.", new AcceptableValueRange<float>(-3f, 3f)));
            // Fails closed if any required support sample is open ocean, deep water or an
            // unsupported channel.
            _rejectGroundCardsOverOpenWater = Config.Bind(
                "Strict Ground Placement",
                "Reject Ground Cards Over Open Water",
                true,
                "Fails closed if any required final support sample is open ocean, deep water, or an unsupported channel.");
            // Retries an unsafe wide card at a smaller width with fresh samples, and otherwise
            // rejects it.
            _splitLargeCardsOnUnevenTerrain = Config.Bind(
                "Strict Ground Placement",
                "Split Large Cards On Uneven Terrain",
                true,
                "Deterministically retries an unsafe wide card at a smaller independently sampled width; otherwise rejects it.");

            // ── v4.6.0 [Biome Distant Forest Density/Scale] ──────────────
            _meadowsDistantTreeDensity = Config.Bind("Biome Distant Forest Density", "Meadows Distant Tree Density", 1.1f,
                new ConfigDescription("Dense mixed woodland with open variation.", new AcceptableValueRange<float>(0f, 3f)));
            _blackForestDistantTreeDensity = Config.Bind("Biome Distant Forest Density", "Black Forest Distant Tree Density", 1.4f,
                new ConfigDescription("The densest ordinary distant forest -- tall conifer walls and strong canopy.", new AcceptableValueRange<float>(0f, 3f)));
            _swampDistantTreeDensity = Config.Bind("Biome Distant Forest Density", "Swamp Distant Tree Density", GoldenMountainSupportWidthMultiplier,
                new ConfigDescription("Dense twisted swamp silhouettes on valid swamp ground only -- see [Swamp Forest] for the placement rules that keep this off open water.", new AcceptableValueRange<float>(0f, 3f)));
            _mountainDistantTreeDensity = Config.Bind("Biome Distant Forest Density", "Mountain Distant Tree Density", 0.65f,
                new ConfigDescription("Moderate sparse-to-medium highland conifers -- deliberately well below Black Forest so exposed peaks don't get a forest wall.", new AcceptableValueRange<float>(0f, 3f)));
            _plainsDistantTreeDensity = Config.Bind("Biome Distant Forest Density", "Plains Distant Tree Density", 0.25f,
                new ConfigDescription("The least dense ordinary biome -- sparse clusters and scrub, never a Black-Forest-style wall.", new AcceptableValueRange<float>(0f, 3f)));
            // Mistlands, Ashlands and Deep North defaults come from
            // BlackForestBroadCellFractionThreshold, DefaultPlainsContinuousCoverage and
            // BlackForestStandardCellFractionThreshold, so changing those constants changes these
            // densities too.
            _mistlandsDistantTreeDensity = Config.Bind("Biome Distant Forest Density", "Mistlands Distant Tree Density", BlackForestBroadCellFractionThreshold,
                new ConfigDescription("Moderate broken silhouettes where atmosphere permits.", new AcceptableValueRange<float>(0f, 3f)));
            _ashlandsDistantTreeDensity = Config.Bind("Biome Distant Forest Density", "Ashlands Distant Tree Density", DefaultPlainsContinuousCoverage,
                new ConfigDescription("Safe, restrained default -- preserve biome identity until dedicated Ashlands assets are proven. Was hardcoded to 0 (no forest at all) prior to v4.6.0.", new AcceptableValueRange<float>(0f, 3f)));
            _deepNorthDistantTreeDensity = Config.Bind("Biome Distant Forest Density", "Deep North Distant Tree Density", BlackForestStandardCellFractionThreshold,
                new ConfigDescription("Safe, restrained default matching Mountain's sparse highland treatment.", new AcceptableValueRange<float>(0f, 3f)));
            // Canopy is a separate layer. Plains stays at 0.1 so it never reads as forest from the
            // canopy either. Black Forest and Mountain defaults come from constants.
            _meadowsDistantCanopyDensity = Config.Bind("Biome Distant Forest Density", "Meadows Distant Canopy Density", 1f,
                new ConfigDescription("Canopy-layer density multiplier (separate visual layer from tree cards -- see Part 12).", new AcceptableValueRange<float>(0f, 3f)));
            _blackForestDistantCanopyDensity = Config.Bind("Biome Distant Forest Density", "Black Forest Distant Canopy Density", GoldenMountainSupportHeightMultiplier,
                new ConfigDescription("Canopy-layer density multiplier.", new AcceptableValueRange<float>(0f, 3f)));
            _swampDistantCanopyDensity = Config.Bind("Biome Distant Forest Density", "Swamp Distant Canopy Density", 1.05f,
                new ConfigDescription("Canopy-layer density multiplier.", new AcceptableValueRange<float>(0f, 3f)));
            _mountainDistantCanopyDensity = Config.Bind("Biome Distant Forest Density", "Mountain Distant Canopy Density", GoldenMountainSupportMinimumRatio,
                new ConfigDescription("Canopy-layer density multiplier.", new AcceptableValueRange<float>(0f, 3f)));
            _plainsDistantCanopyDensity = Config.Bind("Biome Distant Forest Density", "Plains Distant Canopy Density", 0.1f,
                new ConfigDescription("Canopy-layer density multiplier -- kept very low so Plains never reads as forested from the canopy layer either.", new AcceptableValueRange<float>(0f, 3f)));
            _mistlandsDistantCanopyDensity = Config.Bind("Biome Distant Forest Density", "Mistlands Distant Canopy Density", 0.4f,
                new ConfigDescription("Canopy-layer density multiplier.", new AcceptableValueRange<float>(0f, 3f)));

            // ── v4.6.0 [Biome Distant Forest Lighting] ───────────────────
            _daylightTreeBrightness = Config.Bind("Biome Distant Forest Lighting", "Daylight Tree Brightness", 1f,
                new ConfigDescription("Brightness multiplier at full daylight ambient luminance.", new AcceptableValueRange<float>(0f, 2f)));
            _lateAfternoonTreeBrightness = Config.Bind("Biome Distant Forest Lighting", "Late Afternoon Tree Brightness", 0.9f,
                new ConfigDescription("Brightness multiplier at high-but-fading ambient luminance, between Daylight and Sunset.", new AcceptableValueRange<float>(0f, 2f)));
            _sunsetTreeBrightness = Config.Bind("Biome Distant Forest Lighting", "Sunset Tree Brightness", 0.75f,
                new ConfigDescription("Brightness multiplier at mid ambient luminance.", new AcceptableValueRange<float>(0f, 2f)));
            _twilightTreeBrightness = Config.Bind("Biome Distant Forest Lighting", "Twilight Tree Brightness", BlackForestBroadCellFractionThreshold,
                new ConfigDescription("Brightness multiplier between Sunset and Night, as ambient luminance keeps fading after sundown.", new AcceptableValueRange<float>(0f, 2f)));
            _nightTreeBrightness = Config.Bind("Biome Distant Forest Lighting", "Night Tree Brightness", 0.3f,
                new ConfigDescription("Brightness multiplier at the lowest ambient luminance.", new AcceptableValueRange<float>(0f, 2f)));
            // Replaces the Night value when night ambient is measurably above the darkest floor
            // observed. No moon-phase source is used.
            _moonlitNightTreeBrightness = Config.Bind("Biome Distant Forest Lighting", "Moonlit Night Tree Brightness", 0.4f,
                new ConfigDescription("Brightness multiplier used instead of Night Tree Brightness when ambient luminance at night is measurably higher than the darkest observed floor (an honest proxy for 'moonlit' -- no dedicated moon-phase API is used, see IMPLEMENTATION_NOTES_v4.6.1.md).", new AcceptableValueRange<float>(0f, 2f)));
            // Weather multipliers applied on top of the time-of-day value: Overcast 0.7, and Storm
            // from GoldenMountainSupportMinimumRatio. Weather Colour Influence sets how much of
            // each applies.
            _overcastTreeBrightness = Config.Bind("Biome Distant Forest Lighting", "Overcast Tree Brightness", 0.7f,
                new ConfigDescription("Additional multiplier when weather is classified 'light' (moderate cloud/haze).", new AcceptableValueRange<float>(0f, 2f)));
            _stormTreeBrightness = Config.Bind("Biome Distant Forest Lighting", "Storm Tree Brightness", GoldenMountainSupportMinimumRatio,
                new ConfigDescription("Additional multiplier when weather is classified 'blocked' (rain/storm/snow/heavy fog).", new AcceptableValueRange<float>(0f, 2f)));
            // A hard floor on the result. A combination that works out to 0.09 is raised to 0.12,
            // so cards never go fully black.
            _minimumTreeLuminance = Config.Bind("Biome Distant Forest Lighting", "Minimum Tree Luminance", 0.12f,
                new ConfigDescription("Hard floor -- distant cards never go fully black regardless of how dark day/night/weather multipliers combine.", new AcceptableValueRange<float>(0f, 1f)));
            // With this off, brightness stays at 1.0. The lighting entries around it then have no
            // stated effect.
            _naturalDaylightDarkening = Config.Bind("Biome Distant Forest Lighting", "Natural Daylight Darkening", true,
                "Master switch for this whole feature. When false, tree brightness is always 1.0 (pre-v4.6.0 behaviour when Horizon Clarity is also off).");
            // Pulls brightness back toward undarkened, but by at most 15%. Night darkening is
            // softened, never cancelled.
            _biomeColourPreservation = Config.Bind("Biome Distant Forest Lighting", "Biome Colour Preservation", 0.9f,
                new ConfigDescription("Nudges the final brightness back toward fully undarkened, bounded to a small (max 15%) softening effect -- never cancels day/night darkening outright.", new AcceptableValueRange<float>(0f, 1f)));
            // Weather influence of 0.1 globally, with Zone 1 using its own 0.05 below. At 0
            // weather is ignored; at 1 the full Storm and Overcast multipliers apply.
            _weatherColourInfluence = Config.Bind("Biome Distant Forest Lighting", "Weather Colour Influence", 0.1f,
                new ConfigDescription("How strongly storm/overcast dampening affects tree brightness -- 0 ignores weather for this purpose entirely, 1 applies the full Storm/Overcast Tree Brightness multipliers.", new AcceptableValueRange<float>(0f, 1f)));
            // RGB blends to its target over 5 s. Alpha follows its own ring floors and is not
            // blended here.
            _lightingTransitionSeconds = Config.Bind("Biome Distant Forest Lighting", "Lighting Transition Seconds", 5f,
                new ConfigDescription("Seconds for shared tree-card RGB lighting to blend to the current daylight/weather target. Alpha remains independent.", new AcceptableValueRange<float>(0.5f, 30f)));
            // Original colour strength per zone: Zone 2 at 0.9, Zone 3 at 0.75. Zone 3 adds an
            // atmospheric share of 0.25, so 0.75 + 0.25 = 1 by default.
            _midDistanceOriginalColourStrength = Config.Bind("Biome Distant Forest Lighting", "Mid Distance Original Colour Strength", 0.9f,
                new ConfigDescription("Zone 2 (mid-distance, normal-size chunks closer than the far end of the forest) original-colour retention strength, blended in via the existing Biome Colour Preservation pipeline.", new AcceptableValueRange<float>(0f, 1f)));
            _farDistanceOriginalColourStrength = Config.Bind("Biome Distant Forest Lighting", "Far Distance Original Colour Strength", 0.75f,
                new ConfigDescription("Zone 3 (far/horizon forest) original-colour retention strength -- lower than Zone 2, allowing more atmospheric influence toward the horizon.", new AcceptableValueRange<float>(0f, 1f)));

            _farDistanceAtmosphericInfluence = Config.Bind("Biome Distant Forest Lighting", "Far Distance Atmospheric Influence", 0.25f,
                new ConfigDescription("Zone 3 (far/horizon forest) atmospheric contribution -- complements Far Distance Original Colour Strength (documented explicitly rather than left implicit, same pattern as Clear Weather Atmospheric Colour Strength).", new AcceptableValueRange<float>(0f, 1f)));

            // ── v4.6.1 [Near Handoff Tree Colour] ────────────────────────
            _preserveOriginalColourNearHandoff = Config.Bind("Near Handoff Tree Colour", "Preserve Original Colour Near Handoff", true,
                "When true, cards within Near Handoff Colour Band Width of H skip the horizon-clarity/haze distance-darkening pass entirely and blend toward their original atlas/biome colour by Near Handoff Daylight Original Colour Strength, while still following the normal day/night brightness curve (so they still darken at night).");
            // With H 215 m and the default 800 m, Zone 1 reaches 1015 m. Any chunk overlapping
            // that range is treated as Zone 1.
            _nearHandoffColourBandWidth = Config.Bind("Near Handoff Tree Colour", "Near Handoff Colour Band Width", 800f,
                new ConfigDescription("Zone 1 width in metres. Every forest chunk size whose bounds overlap this range receives neutral original-colour tinting in daylight and natural darkening at night.", new AcceptableValueRange<float>(64f, 1600f)));
            _nearHandoffDaylightOriginalColourStrength = Config.Bind("Near Handoff Tree Colour", "Near Handoff Daylight Original Colour Strength", 1f,
                new ConfigDescription("How strongly near-handoff cards blend toward full original colour (1.0) instead of the day/night-only brightness value.", new AcceptableValueRange<float>(0f, 1f)));
            _nearHandoffWeatherColourInfluence = Config.Bind("Near Handoff Tree Colour", "Near Handoff Weather Colour Influence", 0.05f,
                new ConfigDescription("Weather (storm/overcast) influence applied to near-handoff cards -- independent of, and by default lower than, the global Weather Colour Influence used for the rest of the forest.", new AcceptableValueRange<float>(0f, 1f)));
            _nearHandoffFogColourInfluence = Config.Bind("Near Handoff Tree Colour", "Near Handoff Fog Colour Influence", 0f,
                new ConfigDescription("Native fog-colour luminance influence on Zone 1 tree-card lighting.", new AcceptableValueRange<float>(0f, 1f)));
            // Clamps Zone 1 brightness to 0.95..1.05 by default. Each end is ranged separately,
            // and nothing here keeps the minimum below the maximum.
            _nearHandoffMinimumDaylightBrightness = Config.Bind("Near Handoff Tree Colour", "Near Handoff Minimum Daylight Brightness", 0.95f,
                new ConfigDescription("Lower clamp on the near-handoff brightness multiplier.", new AcceptableValueRange<float>(0f, 1.5f)));
            _nearHandoffMaximumDaylightBrightness = Config.Bind("Near Handoff Tree Colour", "Near Handoff Maximum Daylight Brightness", 1.05f,
                new ConfigDescription("Upper clamp on the near-handoff brightness multiplier.", new AcceptableValueRange<float>(0.5f, 2f)));
            // World-up normals for all billboards, so crossed cards show no light or dark strips.
            // Property blocks still carry the time-of-day darkening.
            _useNeutralAtlasNormals = Config.Bind("Near Handoff Tree Colour", "Use Neutral Atlas Normals", true,
                "Use stable world-up normals for all atlas billboards. This removes bright-side/dark-side strips on crossed cards while explicit day/night property blocks retain natural time-of-day darkening.");

            // ── v4.6.1 [True Colour Distant Land] ────────────────────────
            _enableTrueColourDistantLand = Config.Bind("True Colour Distant Land", "Enable Original Distant Land Colour", true,
                "Uses one continuous provider-colour contract across Handoff, Near, Mid, Far and Horizon terrain during eligible clear daylight.");
            _clearWeatherOriginalTerrainColourStrength = Config.Bind("True Colour Distant Land", "Original Provider Colour Strength", 1f,
                new ConfigDescription("Final clear-day strength of the original provider hue, saturation and luminance.", new AcceptableValueRange<float>(0.5f, 1f)));
            // With the defaults of 0 for atmosphere, brightness loss and saturation loss, provider
            // luminance and saturation are kept exactly on clear days.
            _clearWeatherAtmosphericColourStrength = Config.Bind("True Colour Distant Land", "Atmospheric Colour Strength During Clear Day", 0f,
                new ConfigDescription("Optional atmospheric contribution retained only in the final clear-day terrain colour stage.", new AcceptableValueRange<float>(0f, 0.5f)));
            _clearWeatherMaximumTerrainDarkening = Config.Bind("True Colour Distant Land", "Distance Brightness Loss During Clear Day", 0f,
                new ConfigDescription("Maximum luminance loss allowed after final provider-colour correction. Zero preserves provider luminance exactly.", new AcceptableValueRange<float>(0f, 0.6f)));
            _clearWeatherDistantSaturationStrength = Config.Bind("True Colour Distant Land", "Distance Saturation Loss During Clear Day", 0f,
                new ConfigDescription("Maximum provider saturation loss allowed after final clear-day correction. Zero preserves provider saturation exactly.", new AcceptableValueRange<float>(0f, 0.6f)));
            // A blend band around the handoff. While both sides use the same provider colour, the
            // blend changes nothing visible.
            _radialTerrainColourTransitionWidth = Config.Bind("True Colour Distant Land", "Radial Terrain Colour Transition Width", 500f,
                new ConfigDescription("Safety blend width around the native/New Horizons handoff. With the default identical provider colour contract the blend is inactive and visually invisible.", new AcceptableValueRange<float>(0f, 2000f)));

            _trueColourBlendSeconds = Config.Bind("True Colour Distant Land", "True Colour Blend Seconds", 6f,
                new ConfigDescription("Seconds for the independent weather/biome true-colour amount to blend to its new target.", new AcceptableValueRange<float>(0.5f, 30f)));
            // Uses a shared full-resolution texture with global UVs when the provider has one.
            // Otherwise tiles fall back to per-tile textures sized by the 32..128 resolution
            // entry.
            _useFullResolutionProviderTerrainColour = Config.Bind("True Colour Distant Land", "Use Full Resolution Provider Terrain Colour", true,
                "When the active provider exposes a full-resolution terrain colour texture, map it directly with global world UVs instead of baking each large far-terrain tile into a low-resolution solid-looking texture.");
            _useUntintedProviderTerrainColourMap = Config.Bind("True Colour Distant Land", "Use Untinted Provider Terrain Colour Map", true,
                "Use the provider's original terrain colour map instead of the older forest-green overlay. Tree cards carry forest colour; native fog/weather still provides atmospheric depth.");
            _fallbackTerrainColourTextureResolution = Config.Bind("True Colour Distant Land", "Fallback Terrain Colour Texture Resolution", 64,
                new ConfigDescription("Per-tile colour texture resolution used only when no full-resolution shared provider texture exists.", new AcceptableValueRange<int>(32, 128)));

            // A documented promise: only the plugin's own far-terrain meshes are affected, not
            // native terrain LOD.
            _preserveNativeTerrainLodSystemTrueColour = Config.Bind("True Colour Distant Land", "Preserve Native Terrain LOD System", true,
                "Documentation/safety promise -- this feature adjusts New Horizons' own far-terrain meshes only; it never changes native Valheim terrain LOD distance or mesh resolution.");
            // Storm, night, sunrise/sunset and special biomes each blend true colour back to zero
            // when their switch is true.
            _preserveStormTerrainAtmosphere = Config.Bind("True Colour Distant Land", "Preserve Storm Atmosphere", true,
                "Storm, rain, snow and heavy-fog weather blend true colour back to zero.");
            _preserveNightTerrainDarkness = Config.Bind("True Colour Distant Land", "Preserve Night Darkness", true,
                "Low daylight blends true colour back to zero so night remains dark.");
            _preserveSunriseAndSunsetColourTrueColour = Config.Bind("True Colour Distant Land", "Preserve Sunrise Sunset Colour", true,
                "The warm sunrise/sunset sun-elevation band retains Valheim's native atmospheric colour.");
            _preserveSpecialBiomeAtmosphereTerrain = Config.Bind("True Colour Distant Land", "Preserve Special Biome Atmosphere", true,
                "Mistlands, Ashlands and Deep North retain their native special atmosphere.");
            // Diagnostic only, off by default. It isolates one colour path and restores the
            // captured values when deselected.
            _trueColourDiagnosticTarget = Config.Bind("True Colour Distant Land", "True Colour Diagnostic Target", TrueColourDiagnosticTarget.Off,
                "Diagnostic only; Off by default. Temporarily isolates one named native/New Horizons colour path and restores captured values when deselected. Never ship with a diagnostic target enabled.");

            // A compatibility value. Its description names Final Root Embed Depth as the only
            // embed applied.
            _swampSinkIntoGround = Config.Bind(
                "Swamp Forest",
                "Swamp Sink Into Ground",
                0f,
                new ConfigDescription("Legacy compatibility value. Strict placement uses only Final Root Embed Depth after terrain support is proven.", new AcceptableValueRange<float>(0f, 1f)));
            // Swamp cards scale to 1.25 times height and 1.4 times width, each clamped to 0.3..3.
            _swampTreeHeightMultiplier = Config.Bind(
                "Swamp Forest",
                "Swamp Tree Height Multiplier",
                1.25f,
                new ConfigDescription("Swamp card height scale.", new AcceptableValueRange<float>(0.3f, 3f)));
            _swampTreeWidthMultiplier = Config.Bind(
                "Swamp Forest",
                "Swamp Tree Width Multiplier",
                1.4f,
                new ConfigDescription("Swamp card width scale.", new AcceptableValueRange<float>(0.3f, 3f)));

            // ── v4.5.2 Mountain Forest settings ──────────────────────────
            // Mountains get their own (more permissive) acceptance path with
            // an independent density floor.
            _enableMountainTreeCards = Config.Bind(
                "Mountain Forest",
                "Enable Mountain Tree Cards",
                true,
                "Mountain-specific placement: higher slope and height-difference tolerance, smaller footprint, density floor so ridges/slopes still get cards.");
            // A compatibility value. Its description says Mountain Distant Tree Density is the
            // only mountain density multiplier.
            _mountainTreeDensityMultiplier = Config.Bind(
                "Mountain Forest",
                "Mountain Tree Density Multiplier",
                4f,
                new ConfigDescription("Legacy compatibility value; ignored. Mountain Distant Tree Density (default 0.65) is the only biome density multiplier.", new AcceptableValueRange<float>(0f, 25f)));
            // Replaces the generic hard reject of 52.366° on mountains, allowing about 9.6° more
            // slope.
            _mountainMaximumSlope = Config.Bind(
                "Mountain Forest",
                "Mountain Maximum Slope",
                62f,
                new ConfigDescription("Slope tolerance for mountain cards (degrees). Overrides the generic hard slope reject on mountains.", new AcceptableValueRange<float>(5f, 75f)));
            // Mountain cards need ground at least 45 m high, clamped to 0..300.
            _mountainMinimumHeight = Config.Bind(
                "Mountain Forest",
                "Mountain Minimum Height",
                45f,
                new ConfigDescription("Minimum ground height for mountain cards.", new AcceptableValueRange<float>(0f, 300f)));
            // The footprint scale default comes from GoldenMountainSupportMinimumRatio, with
            // DefaultPlainsContinuousCoverage as its lower bound.
            _mountainFootprintRadiusScale = Config.Bind(
                "Mountain Forest",
                "Mountain Footprint Radius Scale",
                GoldenMountainSupportMinimumRatio,
                new ConfigDescription("Smaller footprint for mountain slopes.", new AcceptableValueRange<float>(DefaultPlainsContinuousCoverage, 2f)));
            _mountainMaxFootprintHeightDiff = Config.Bind(
                "Mountain Forest",
                "Mountain Maximum Footprint Height Difference",
                42f,
                new ConfigDescription("Height-difference tolerance for mountain footprints.", new AcceptableValueRange<float>(2f, 60f)));
            // Sinks mountain card bases by 0.1 m. It is a separate entry from the shared Final
            // Root Embed Depth, which also defaults to 0.1.
            _mountainSinkIntoGround = Config.Bind(
                "Mountain Forest",
                "Mountain Sink Into Ground",
                0.1f,
                new ConfigDescription("Sink mountain card bases into ground.", new AcceptableValueRange<float>(0f, 1f)));
            // Post-acceptance scaling: height ×3.5 and width ×3, then a deterministic random
            // height factor of 0.92..1.22. Each bound is clamped alone, and nothing here keeps the
            // minimum below the maximum.
            _mountainTreeHeightMultiplier = Config.Bind(
                "Mountain Card Scale",
                "Mountain Tree Height Multiplier",
                3.5f,
                new ConfigDescription("Post-accept Mountain card height scale.", new AcceptableValueRange<float>(0.3f, 5f)));
            _mountainTreeWidthMultiplier = Config.Bind(
                "Mountain Card Scale",
                "Mountain Tree Width Multiplier",
                3f,
                new ConfigDescription("Post-accept Mountain final visible-crown width scale.", new AcceptableValueRange<float>(0.3f, 5f)));
            _mountainMinimumRandomScale = Config.Bind(
                "Mountain Card Scale",
                "Mountain Minimum Random Scale",
                0.92f,
                new ConfigDescription("Lower deterministic Mountain visual-height variation.", new AcceptableValueRange<float>(0.3f, 1.5f)));
            _mountainMaximumRandomScale = Config.Bind(
                "Mountain Card Scale",
                "Mountain Maximum Random Scale",
                1.22f,
                new ConfigDescription("Upper deterministic Mountain visual-height variation.", new AcceptableValueRange<float>(0.3f, 2f)));
            // Width-to-height bounds: a 60 m visible height with the 0.5 minimum needs at least 30
            // m of width. The maximum ratio comes from GoldenMountainSupportMaximumRatio.
            _mountainMinimumWidthToHeightRatio = Config.Bind(
                "Mountain Card Scale",
                "Mountain Minimum Width To Height Ratio",
                0.5f,
                new ConfigDescription("Minimum final visible Mountain crown width as a fraction of final visible height.", new AcceptableValueRange<float>(0.15f, 1f)));
            _mountainMaximumWidthToHeightRatio = Config.Bind(
                "Mountain Card Scale",
                "Mountain Maximum Width To Height Ratio",
                GoldenMountainSupportMaximumRatio,
                new ConfigDescription("Maximum requested final visible Mountain crown width as a fraction of final visible height.", new AcceptableValueRange<float>(0.15f, GoldenMountainSupportWidthMultiplier)));
            // Shares GoldenMountainSupportMaximumRatio with the maximum ratio above, so changing
            // that constant moves both.
            _mountainMinimumAutomaticWidthScale = Config.Bind(
                "Mountain Card Scale",
                "Mountain Minimum Automatic Width Scale",
                GoldenMountainSupportMaximumRatio,
                new ConfigDescription("Lowest proportional visible width/height scale allowed while fitting a Mountain card to terrain.", new AcceptableValueRange<float>(0.5f, 1f)));
            // A 42 m cap on alpha-visible crown width. Transparent atlas padding does not count
            // toward it.
            _maximumMountainGroundCardWidth = Config.Bind(
                "Mountain Card Scale",
                "Maximum Mountain Ground Card Width",
                42f,
                new ConfigDescription("Maximum final alpha-visible Mountain crown width. Transparent atlas padding is outside this cap.", new AcceptableValueRange<float>(4f, 50f)));

            // ── v4.6.0 [Black Forest Card Scale] ─────────────────────────
            _blackForestTreeHeightMultiplier = Config.Bind(
                "Black Forest Card Scale",
                "Black Forest Tree Height Multiplier",
                4f,
                new ConfigDescription("Black Forest card height scale applied after golden acceptance.", new AcceptableValueRange<float>(0.3f, 5f)));
            _blackForestTreeWidthMultiplier = Config.Bind(
                "Black Forest Card Scale",
                "Black Forest Tree Width Multiplier",
                4.25f,
                new ConfigDescription("Black Forest final visible-crown width scale after alpha trimming.", new AcceptableValueRange<float>(0.3f, 5f)));
            // The pine height multiplier's default comes from
            // GoldenMountainSupportHeightMultiplier and the pine maximum random scale's from
            // GoldenMountainSupportWidthMultiplier. Both are applied once, after the base sizing.
            _blackForestPineHeightMultiplier = Config.Bind("Black Forest Card Scale", "Pine Height Multiplier", GoldenMountainSupportHeightMultiplier,
                new ConfigDescription("Additional height multiplier applied once to the detected tall-pine cell after Black Forest base sizing.", new AcceptableValueRange<float>(1f, 1.5f)));
            _blackForestPineWidthMultiplier = Config.Bind("Black Forest Card Scale", "Pine Width Multiplier", 1.12f,
                new ConfigDescription("Additional visible-crown width multiplier applied once to the detected tall-pine cell before the final visible-width ratio and cap.", new AcceptableValueRange<float>(1f, 1.25f)));
            _blackForestPineMinimumRandomScale = Config.Bind("Black Forest Card Scale", "Pine Minimum Random Scale", 0.95f,
                new ConfigDescription("Minimum deterministic random height scale for selected tall pines.", new AcceptableValueRange<float>(0.5f, 1.5f)));
            _blackForestPineMaximumRandomScale = Config.Bind("Black Forest Card Scale", "Pine Maximum Random Scale", GoldenMountainSupportWidthMultiplier,
                new ConfigDescription("Maximum deterministic random height scale for selected tall pines.", new AcceptableValueRange<float>(0.5f, 1.5f)));
            _blackForestMinimumRandomScale = Config.Bind(
                "Black Forest Card Scale",
                "Black Forest Minimum Random Scale",
                0.92f,
                new ConfigDescription("Lower bound of the deterministic per-card random size variation applied to Black Forest card height.", new AcceptableValueRange<float>(0.3f, 1.5f)));
            _blackForestMaximumRandomScale = Config.Bind(
                "Black Forest Card Scale",
                "Black Forest Maximum Random Scale",
                1.25f,
                new ConfigDescription("Upper bound of the deterministic per-card random size variation applied to Black Forest card height.", new AcceptableValueRange<float>(0.3f, 2f)));
            // A 40 m visible height gives a crown width between 40 × 0.6 = 24 m and 40 × 0.92 =
            // 36.8 m, inside the 48 m cap.
            _blackForestMinimumWidthToHeightRatio = Config.Bind(
                "Black Forest Card Scale",
                "Black Forest Minimum Width To Height Ratio",
                0.6f,
                new ConfigDescription("Minimum FINAL visible crown width as a fraction of final visible height, including after slope fitting.", new AcceptableValueRange<float>(DefaultPlainsContinuousCoverage, 1f)));
            _blackForestMaximumWidthToHeightRatio = Config.Bind(
                "Black Forest Card Scale",
                "Black Forest Maximum Width To Height Ratio",
                0.92f,
                new ConfigDescription("Maximum requested FINAL visible crown width as a fraction of final visible height.", new AcceptableValueRange<float>(0.3f, GoldenMountainSupportWidthMultiplier)));
            // The final visible-crown cap of 48 m. The description says transparent padding is
            // never used as terrain footprint.
            _maximumBlackForestGroundCardWidth = Config.Bind(
                "Black Forest Card Scale",
                "Maximum Black Forest Ground Card Width",
                48f,
                new ConfigDescription("Maximum FINAL alpha-visible Black Forest crown width. Transparent atlas padding is outside this cap and is never used as terrain footprint.", new AcceptableValueRange<float>(4f, 56f)));
            // Terrain fitting may shrink a Black Forest pine only to 0.8 of its size, a higher
            // floor than the mountain one.
            _blackForestMinimumAutomaticWidthScale = Config.Bind(
                "Black Forest Card Scale",
                "Black Forest Minimum Automatic Width Scale",
                0.8f,
                new ConfigDescription("Lowest proportional visible width/height scale allowed while fitting a Black Forest pine to terrain.", new AcceptableValueRange<float>(0.5f, 1f)));

            // Runs after the mountain and Black Forest scale entries and the canopy density
            // entries are bound. The Plains entries and everything below are not yet bound by this
            // method when it runs.
            UpgradeV4627BiomeScaleAndCanopyMinimums();

            // ── v4.6.0 [Plains Forest/Card Scale] ────────────────────────
            _enablePlainsSparseTreeCards = Config.Bind("Plains Forest", "Enable Plains Sparse Tree Cards", true,
                "Sparse plains tree/scrub cards. Keeps plains mostly open.");
            _plainsTreeDensityMultiplier = Config.Bind("Plains Forest", "Plains Tree Density Multiplier", 0.6f,
                new ConfigDescription("Legacy compatibility value; ignored. Plains Distant Tree Density (default 0.25) is the only biome density multiplier.", new AcceptableValueRange<float>(0f, 12f)));
            // Plains cards shrink to 0.75 height and 0.85 width. The lower bounds of both come
            // from DefaultPlainsContinuousCoverage.
            _plainsTreeHeightMultiplier = Config.Bind("Plains Forest", "Plains Tree Height Multiplier", 0.75f,
                new ConfigDescription("Plains card height scale.", new AcceptableValueRange<float>(DefaultPlainsContinuousCoverage, 2f)));
            _plainsTreeWidthMultiplier = Config.Bind("Plains Forest", "Plains Tree Width Multiplier", 0.85f,
                new ConfigDescription("Plains card width scale.", new AcceptableValueRange<float>(DefaultPlainsContinuousCoverage, 2f)));

            // ── v4.5.0 Forest candidate density floors (mixed/swamp/mountain) ──
            _mixedCandidateDensityFloor = Config.Bind(
                "Forest",
                "Mixed Candidate Density Floor",
                0.25f,
                new ConfigDescription("Minimum candidate density for Meadows/Black Forest so cells are not thresholded out. Does not override water/ocean safety.", new AcceptableValueRange<float>(0f, 1f)));
            _swampCandidateDensityFloor = Config.Bind(
                "Forest",
                "Swamp Candidate Density Floor",
                0.30f,
                new ConfigDescription("Minimum candidate density for Swamp.", new AcceptableValueRange<float>(0f, 1f)));
            _mountainCandidateDensityFloor = Config.Bind(
                "Forest",
                "Mountain Candidate Density Floor",
                0.24f,
                new ConfigDescription("Minimum candidate density for Mountain.", new AcceptableValueRange<float>(0f, 1f)));
            _plainsCandidateDensityFloor = Config.Bind(
                "Forest",
                "Plains Candidate Density Floor",
                0.04f,
                new ConfigDescription("Minimum candidate density for Plains (kept low so plains stay open).", new AcceptableValueRange<float>(0f, 1f)));

            // ── v4.5.1 Card ground-lock ───────────────────────────────────
            _enableCardGroundLock = Config.Bind(
                "Card Ground Lock",
                "Enable Card Ground Lock",
                true,
                "Final universal ground gate for ALL card types (tree, canopy, biome, proxy/mass, duplicates). Locks the card base to sampled terrain and rejects any card that would float. Better to reject a card than float one.");
            // An enum. LowestSupportedGround is the strict no-floating default;
            // LowerMiddleSupportedGround accepts a slightly higher base.
            _cardBaseHeightMode = Config.Bind(
                "Card Ground Lock",
                "Card Base Height Mode",
                CardBaseHeightMode.LowestSupportedGround,
                "Which supported footprint ground value becomes the card base. LowestSupportedGround is the strict no-floating default; LowerMiddleSupportedGround is less aggressive.");
            // A base more than 0.03 m above the lowest proven sample is lowered to that cap. Then
            // a base still more than 0.06 m above proven terrain is rejected, so 0.05 passes and
            // 0.07 fails.
            _maxCardBaseAboveGround = Config.Bind(
                "Card Ground Lock",
                "Maximum Card Base Above Ground",
                0.03f,
                new ConfigDescription("If the locked base sits more than this above the lowest proven visible-land sample, it is lowered to this cap.", new AcceptableValueRange<float>(0f, 2f)));
            _rejectIfFinalBaseFloats = Config.Bind(
                "Card Ground Lock",
                "Reject If Final Base Floats",
                true,
                "If the final base would still float above the centre terrain beyond Final Base Float Tolerance, reject the card instead of showing it.");
            _finalBaseFloatTolerance = Config.Bind(
                "Card Ground Lock",
                "Final Base Float Tolerance",
                0.06f,
                new ConfigDescription("Maximum metres a final card base may sit above proven visible terrain before the card is rejected.", new AcceptableValueRange<float>(0f, 3f)));
            // Both switches fail closed when support cannot be proven, for all cards and for
            // distant or horizon cards respectively.
            _rejectIfTerrainSupportUncertain = Config.Bind(
                "Card Ground Lock",
                "Reject If Terrain Support Uncertain",
                true,
                "Reject a card if any footprint sample lacks provider data or exact far-terrain support.");
            _rejectDistantUnsupportedCards = Config.Bind(
                "Card Ground Lock",
                "Reject Distant Unsupported Cards",
                true,
                "Fail closed on distant/horizon land that cannot prove terrain support.");
            // Ground lock coverage by type: tree, biome, proxy, canopy and fill cards, all true by
            // default.
            _applyGroundLockToTreeCards = Config.Bind(
                "Card Ground Lock",
                "Apply Ground Lock To Tree Cards",
                true,
                "Apply the strict final ground lock to mixed tree cards.");
            _applyGroundLockToBiomeCards = Config.Bind(
                "Card Ground Lock",
                "Apply Ground Lock To Biome Cards",
                true,
                "Apply the strict final ground lock to swamp, mountain and plains biome cards.");
            _applyGroundLockToProxyForests = Config.Bind(
                "Card Ground Lock",
                "Apply Ground Lock To Proxy Forests",
                true,
                "Apply the strict ground lock to low-poly proxy/continuity forest masses too.");
            _applyGroundLockToCanopyCards = Config.Bind(
                "Card Ground Lock",
                "Apply Ground Lock To Canopy Cards",
                true,
                "Apply the strict ground lock to canopy cards too.");
            _applyGroundLockToFillCards = Config.Bind(
                "Card Ground Lock",
                "Apply Ground Lock To Fill Cards",
                true,
                "Apply the strict ground lock to duplicate/fill cards too.");

            // ── v4.5.1 Visible-land support gate ──────────────────────────
            _enableVisibleLandSupportGate = Config.Bind(
                "Visible Land Support",
                "Enable Visible Land Support Gate",
                true,
                "Require generated forest visuals to prove visible dry land support instead of accepting terrain hidden under water.");
            _rejectCardsBelowWaterSurface = Config.Bind(
                "Visible Land Support",
                "Reject Cards Below Water Surface",
                true,
                "Reject when the centre or final support is below the visible water surface.");
            // Count and ratio rules both apply. With 5 samples, 4 proven land samples meet the
            // count of 4 and give 0.8, above the 0.7 ratio.
            _minimumVisibleLandSamples = Config.Bind(
                "Visible Land Support",
                "Minimum Visible Land Samples",
                4,
                new ConfigDescription("Minimum footprint samples that must be proven visible land.", new AcceptableValueRange<int>(1, 9)));
            _requiredVisibleLandSampleRatio = Config.Bind(
                "Visible Land Support",
                "Required Visible Land Sample Ratio",
                0.7f,
                new ConfigDescription("Required fraction of footprint samples that must be proven visible land; the strict accessor also enforces its biome-specific minimum.", new AcceptableValueRange<float>(0f, 1f)));
            // Base clearance above visible water: 0.1 m by default, 0.12 m in swamp.
            _minimumBaseAboveWater = Config.Bind(
                "Visible Land Support",
                "Minimum Base Above Water",
                0.1f,
                new ConfigDescription("Default minimum terrain clearance above visible water for card support.", new AcceptableValueRange<float>(0f, 5f)));
            _swampMinimumBaseAboveWater = Config.Bind(
                "Visible Land Support",
                "Swamp Minimum Base Above Water",
                0.12f,
                new ConfigDescription("Swamp-specific minimum terrain clearance above visible water.", new AcceptableValueRange<float>(0f, 5f)));
            _rejectOpenWaterCards = Config.Bind(
                "Visible Land Support",
                "Reject Open Water Cards",
                true,
                "Reject cards whose footprint touches open water or ocean samples.");
            // When any sample looks coastal or wet, the required ratio rises to 0.9, so 9 of 10
            // samples must be proven land.
            _rejectCoastlineEdgeFloaters = Config.Bind(
                "Visible Land Support",
                "Reject Coastline Edge Floaters",
                true,
                "Use a stricter visible-land ratio when any footprint sample looks coastal or water-covered.");
            _coastlineVisibleLandSampleRatio = Config.Bind(
                "Visible Land Support",
                "Coastline Visible Land Sample Ratio",
                0.9f,
                new ConfigDescription("Required visible-land ratio when water/coastline samples are present.", new AcceptableValueRange<float>(0f, 1f)));
            _distantCardsRequireExactVisibleLandSupport = Config.Bind(
                "Visible Land Support",
                "Distant Cards Require Exact Visible Land Support",
                true,
                "Distant/horizon cards fail closed unless exact terrain support is already available.");
            // Adds halfway probes between the centre and footprint samples, catching water that
            // lies between otherwise dry samples.
            _rejectIfWaterBetweenSamples = Config.Bind(
                "Visible Land Support",
                "Reject If Water Between Samples",
                true,
                "Also probe halfway between centre and footprint samples; reject if water appears between them.");
            // Fails closed whenever provider, water, terrain or visible-land support cannot be
            // proven.
            _failClosedIfSupportUncertain = Config.Bind(
                "Visible Land Support",
                "Fail Closed If Support Uncertain",
                true,
                "Reject if provider, water, exact terrain support, or visible-land support cannot be proven.");

            // ── v4.5.2 Trunk/root ground-support anchor settings ─────────
            _enableTrunkAnchorGrounding = Config.Bind(
                "Trunk Anchor Grounding",
                "Enable Trunk Anchor Grounding",
                true,
                "Requires every visible tree-card plane to prove dry supported terrain at its actual bottom-centre trunk/root anchor before vertices are added.");
            // An enum. BottomCenter uses the same bottom-centre point and orientation as the final
            // quad.
            _rootAnchorMode = Config.Bind(
                "Trunk Anchor Grounding",
                "Root Anchor Mode",
                RootAnchorMode.BottomCenter,
                "BottomCenter anchors validation to the same bottom-centre point and orientation used by the final atlas-card quad.");
            // Offsets of up to ±5 m move the anchor along the card's facing and width vectors
            // before sampling.
            _rootAnchorForwardOffset = Config.Bind(
                "Trunk Anchor Grounding",
                "Root Anchor Forward Offset",
                0f,
                new ConfigDescription("Metres to move the root anchor along the card-facing vector.", new AcceptableValueRange<float>(-5f, 5f)));
            _rootAnchorSideOffset = Config.Bind(
                "Trunk Anchor Grounding",
                "Root Anchor Side Offset",
                0f,
                new ConfigDescription("Metres to move the root anchor along the card-width vector.", new AcceptableValueRange<float>(-5f, 5f)));
            // Samples sit at this 0.75 m radius: the centre plus four in the forward, back, left
            // and right directions, and four diagonals when extra samples are on. That makes 9,
            // which matches the 1..9 range of the minimum-samples entry.
            _rootAnchorSampleRadius = Config.Bind(
                "Trunk Anchor Grounding",
                "Root Anchor Sample Radius",
                0.75f,
                new ConfigDescription("Radius in metres for the root centre, forward, backward, left, right and optional diagonal samples.", new AcceptableValueRange<float>(0.1f, 6f)));
            _rootAnchorExtraSamples = Config.Bind(
                "Trunk Anchor Grounding",
                "Root Anchor Extra Samples",
                true,
                "Adds four tiny diagonal root samples around each card plane.");
            _rootAnchorMinimumSamples = Config.Bind(
                "Trunk Anchor Grounding",
                "Root Anchor Minimum Samples",
                3,
                new ConfigDescription("Minimum number of proven dry root samples required before a tree plane can be added.", new AcceptableValueRange<int>(1, 9)));
            // With 9 samples, 0.8 needs 7.2 supported samples, so 7 falls short. The minimum-count
            // entry separately needs 3.
            _rootAnchorRequiredDryRatio = Config.Bind(
                "Trunk Anchor Grounding",
                "Root Anchor Required Dry Ratio",
                0.8f,
                new ConfigDescription("Required supported-land fraction across the root sample pattern.", new AcceptableValueRange<float>(0f, 1f)));
            // Root float limits are 0.03 m and 0.06 m, the same pair used by the card ground lock,
            // though bound as separate entries.
            _rootAnchorMaximumAboveGround = Config.Bind(
                "Trunk Anchor Grounding",
                "Root Anchor Maximum Above Ground",
                0.03f,
                new ConfigDescription("Reject if the locked visual root sits farther above proven root terrain than this value.", new AcceptableValueRange<float>(0f, 1f)));
            _rootAnchorFloatTolerance = Config.Bind(
                "Trunk Anchor Grounding",
                "Root Anchor Float Tolerance",
                0.06f,
                new ConfigDescription("Final fail-closed root float tolerance in metres.", new AcceptableValueRange<float>(0f, 1f)));
            // Root anchors are rejected when below water, unsupported, or over a narrow water
            // channel.
            _rejectIfRootAnchorBelowWater = Config.Bind(
                "Trunk Anchor Grounding",
                "Reject If Root Anchor Below Water",
                true,
                "Reject if the centre or any required root sample is water-covered or lacks the configured water clearance.");
            _rejectIfRootAnchorUnsupported = Config.Bind(
                "Trunk Anchor Grounding",
                "Reject If Root Anchor Unsupported",
                true,
                "Reject if root provider data or exact distant terrain support is missing.");
            _rejectIfRootAnchorOverWaterChannel = Config.Bind(
                "Trunk Anchor Grounding",
                "Reject If Root Anchor Over Water Channel",
                true,
                "Probe between and around root samples and reject narrow water-channel support.");
            // Root grounding by card type: mixed, swamp, mountain and Deep North, plains and fill,
            // all true by default.
            _applyRootToMixedTreeCards = Config.Bind(
                "Trunk Anchor Grounding",
                "Apply To Mixed Tree Cards",
                true,
                "Apply trunk/root grounding to mixed Meadows and Black Forest tree cards.");
            _applyRootToSwampTreeCards = Config.Bind(
                "Trunk Anchor Grounding",
                "Apply To Swamp Tree Cards",
                true,
                "Apply extra-strict trunk/root grounding to swamp tree cards.");
            _applyRootToMountainTreeCards = Config.Bind(
                "Trunk Anchor Grounding",
                "Apply To Mountain Tree Cards",
                true,
                "Apply trunk/root grounding to mountain and Deep North tree cards.");
            _applyRootToPlainsTreeCards = Config.Bind(
                "Trunk Anchor Grounding",
                "Apply To Plains Tree Cards",
                true,
                "Apply trunk/root grounding to sparse plains tree cards.");
            _applyRootToFillTreeCards = Config.Bind(
                "Trunk Anchor Grounding",
                "Apply To Fill Tree Cards",
                true,
                "Apply trunk/root grounding to fill and duplicate atlas cards.");
            // Swamp root rules: 0.12 m clearance, a 0.75 ratio, and rejection near open water.
            _swampRootAnchorMinimumBaseAboveWater = Config.Bind(
                "Trunk Anchor Grounding",
                "Swamp Root Anchor Minimum Base Above Water",
                0.12f,
                new ConfigDescription("Minimum proven swamp root-terrain clearance above visible water.", new AcceptableValueRange<float>(0f, 3f)));
            _swampRootAnchorRequiredDryRatio = Config.Bind(
                "Trunk Anchor Grounding",
                "Swamp Root Anchor Required Dry Ratio",
                0.75f,
                new ConfigDescription("Swamp-specific supported root ratio; exact swamp biome and water-channel gates remain separate.", new AcceptableValueRange<float>(0f, 1f)));
            _swampRejectRootNearOpenWater = Config.Bind(
                "Trunk Anchor Grounding",
                "Swamp Reject Root Near Open Water",
                true,
                "Reject a swamp tree root if open water or a water channel appears in the root probe radius.");
            // An extra 2 m probe for narrow channels around dry-looking swamp centre samples. A
            // value of 0 is allowed by the range.
            _swampRootWaterChannelProbeRadius = Config.Bind(
                "Trunk Anchor Grounding",
                "Swamp Root Water Channel Probe Radius",
                2f,
                new ConfigDescription("Extra swamp root probe radius used to catch narrow channels around otherwise dry centre samples.", new AcceptableValueRange<float>(0f, 12f)));
        }
    }
}
