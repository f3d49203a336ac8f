/*
 * Builds a text fingerprint of the current tuning values and checks preset values against what
 * they should be. The signature reads live accessor and config values. The preset argument only
 * decides whether the "invalid-preset" text is returned instead. The two PresetContractCheck
 * overloads compare one expected value with its actual value and send any mismatch to
 * PresetContractViolation. That method records the failure in the shared _presetContractValid and
 * _presetContractFailureDetail fields and writes an error to the log.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Rendering;

namespace TelbeVex
{
    public sealed partial class TelbeVexPlugin : BaseUnityPlugin
    {
        private string SharedPresetInvariantSignature(QualityPreset preset)
        {
            // An enum value with no named member, such as a cast integer, returns a fixed marker
            // instead of a signature.
            if (!Enum.IsDefined(typeof(QualityPreset), preset)) return "invalid-preset";

            // Fields are joined with "|" in a fixed order, so two signatures match only when every
            // field matches in the same position. The "R" round-trip format with the invariant
            // culture writes floats the same way under any locale, so equal values give equal
            // text.
            return string.Join("|", new[]
            {
                NativeTreelineHandoff().ToString("R", CultureInfo.InvariantCulture),
                NativeTreelineSeamOverlap().ToString("R", CultureInfo.InvariantCulture),
                ClusterCellSize().ToString("R", CultureInfo.InvariantCulture),
                MaximumClustersPerTile().ToString(CultureInfo.InvariantCulture),
                MaxTreeCardPlanesPerTile().ToString(CultureInfo.InvariantCulture),
                MaxCanopyPlanesPerTile().ToString(CultureInfo.InvariantCulture),
                ForestDensityMultiplier().ToString("R", CultureInfo.InvariantCulture),
                ForestDensityThreshold().ToString("R", CultureInfo.InvariantCulture),
                BiomeForestMultiplier(Heightmap.Biome.Meadows).ToString("R", CultureInfo.InvariantCulture),
                BiomeForestMultiplier(Heightmap.Biome.BlackForest).ToString("R", CultureInfo.InvariantCulture),
                BiomeForestMultiplier(Heightmap.Biome.Swamp).ToString("R", CultureInfo.InvariantCulture),
                BiomeForestMultiplier(Heightmap.Biome.Mountain).ToString("R", CultureInfo.InvariantCulture),
                BiomeForestMultiplier(Heightmap.Biome.Plains).ToString("R", CultureInfo.InvariantCulture),
                BiomeForestMultiplier(Heightmap.Biome.Mistlands).ToString("R", CultureInfo.InvariantCulture),
                BiomeForestMultiplier(Heightmap.Biome.AshLands).ToString("R", CultureInfo.InvariantCulture),
                BiomeForestMultiplier(Heightmap.Biome.DeepNorth).ToString("R", CultureInfo.InvariantCulture),
                BiomeCanopyDensityMultiplier(Heightmap.Biome.Meadows).ToString("R", CultureInfo.InvariantCulture),
                BiomeCanopyDensityMultiplier(Heightmap.Biome.BlackForest).ToString("R", CultureInfo.InvariantCulture),
                BiomeCanopyDensityMultiplier(Heightmap.Biome.Swamp).ToString("R", CultureInfo.InvariantCulture),
                BiomeCanopyDensityMultiplier(Heightmap.Biome.Mountain).ToString("R", CultureInfo.InvariantCulture),
                BiomeCanopyDensityMultiplier(Heightmap.Biome.Plains).ToString("R", CultureInfo.InvariantCulture),
                BiomeCanopyDensityMultiplier(Heightmap.Biome.Mistlands).ToString("R", CultureInfo.InvariantCulture),
                FarTreeAlpha().ToString("R", CultureInfo.InvariantCulture),
                FarCanopyAlpha().ToString("R", CultureInfo.InvariantCulture),
                (_enableStrictFinalHeightmapValidation != null && _enableStrictFinalHeightmapValidation.Value).ToString(),
                (_rejectGroundCardsOverOpenWater != null && _rejectGroundCardsOverOpenWater.Value).ToString(),
                (_enableRealClearSkies != null && _enableRealClearSkies.Value).ToString(),
                (_enableTrueColourDistantLand != null && _enableTrueColourDistantLand.Value).ToString(),
                (_naturalDaylightDarkening != null && _naturalDaylightDarkening.Value).ToString(),
                (_enableFarTerrain != null && _enableFarTerrain.Value).ToString()
            });
        }

        private void PresetContractCheck(QualityPreset preset, string valueName, float expected, float actual, string accessor)
        {
            // Floats are compared with a 0.001 tolerance instead of exact equality. For example,
            // expected 0.5 against actual 0.5004 passes, while 0.5 against 0.502 is reported.
            if (Mathf.Abs(expected - actual) > 0.001f)
                PresetContractViolation(preset.ToString(), valueName + "=" + expected.ToString("R", CultureInfo.InvariantCulture), valueName + "=" + actual.ToString("R", CultureInfo.InvariantCulture), accessor);
        }

        private void PresetContractCheck(QualityPreset preset, string valueName, int expected, int actual, string accessor)
        {
            // Integers must match exactly, with no tolerance.
            if (expected != actual)
                PresetContractViolation(preset.ToString(), valueName + "=" + expected.ToString(CultureInfo.InvariantCulture), valueName + "=" + actual.ToString(CultureInfo.InvariantCulture), accessor);
        }

        private void PresetContractViolation(string preset, string expected, string actual, string accessor)
        {
            // The flag is only cleared here, so one violation leaves the contract marked invalid
            // for the rest of the check.
            _presetContractValid = false;
            string detail = "Preset=" + preset + " | expected " + expected + " | actual " + actual + " | source " + accessor;
            // "none" marks the empty state. The first failure replaces it, and later failures are
            // appended, giving text like "A; B".
            _presetContractFailureDetail = _presetContractFailureDetail == "none" ? detail : _presetContractFailureDetail + "; " + detail;
            Logger.LogError("PRESET CONTRACT VIOLATION -- " + detail);
        }
    }
}
