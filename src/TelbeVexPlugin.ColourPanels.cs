/*
 * Draws three full-screen IMGUI diagnostic pages for the plugin: terrain true-colour state, tree
 * lighting, and the native-treeline handoff trace with its forced fill band. Each method reads
 * plugin fields, config entries and helper results, builds an array of text rows, then draws one
 * box and one 20-pixel label per row from a fixed top-left of 12,12. The methods assign no fields
 * themselves. Numbers are formatted with InvariantCulture so decimals print with a dot on any
 * locale, and a null config entry prints as "?" or a fixed default instead of throwing. The
 * handoff page builds its verdicts from float.MaxValue "nothing recorded" sentinels and from the
 * text returned by HandoffFillCoverageStatus().
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
namespace TelbeVex {
public sealed partial class TelbeVexPlugin : BaseUnityPlugin {
/// <summary>
/// Page 7 of the overlay. It shows the true-colour settings, the last captured provider, near, far
/// and horizon terrain colours, and the applied clear-sky multipliers, and it ends with a one-line
/// apply verdict. Like the other pages it has to run inside an IMGUI pass, because GUI.Box and
/// GUI.Label only draw during OnGUI.
/// </summary>
void DrawTrueColourDistantLandPanel() {
    // v4.6.31: one continuous on-screen answer to "has the actual True Colour target been modified?".
    float px=12f,py=12f;
    // The 29 rows below take 29 × 20 = 580 px, starting GoldenMountainSupportMaximumQuadWidth
    // below the box top, so adding rows may need this 620 px height raised.
    GUI.Box(new Rect(px,py,1380f,620f),"New Horizons Treelines v4.6.31 -- Continuous Terrain Colour Diagnostics (page 7/10)");
    // A missing config entry counts as disabled, and that sends the apply verdict to its "TARGET
    // NOT FOUND" branch.
    bool enabled=_enableTrueColourDistantLand!=null&&_enableTrueColourDistantLand.Value;
    // Computed once, so the header row and the apply verdict show the same value within one draw.
    float amount=ComputeTrueColourAmount();
    // Local copies of the applied clear-sky multipliers, printed together in the fog/haze/tint
    // row.
    float fog=_clearSkyAppliedFogMultiplier;float haze=_clearSkyAppliedHazeMultiplier;float tint=_clearSkyAppliedTintMultiplier;
    // Row order is screen order. Config-backed numbers print "?" when their entry is null, except
    // the fallback resolution (64), the Zone 1 band width (800) and the diagnostic target (Off).
    // The pending-rebuild row prints the countdown only while it is above zero, so zero or a
    // negative value reads "none". The apply verdict checks in this order: any diagnostic target
    // other than Off, then a disabled feature, then the full-resolution path, then amount above
    // 0.01. With the fallback path, an amount of 0.005 therefore reads "OK (0 blend ...)".
    string[] lines={
        "Enable Original Distant Land Colour: "+(enabled?"YES":"no")+" | Current true-colour amount: "+amount.ToString("F2",System.Globalization.CultureInfo.InvariantCulture),
        "Weather classification: "+_weatherClassification+" | Current biome: "+(string.IsNullOrEmpty(_clearSkyBiomeName)?"unknown":_clearSkyBiomeName),
        "Provider strength: "+(_clearWeatherOriginalTerrainColourStrength!=null?_clearWeatherOriginalTerrainColourStrength.Value.ToString("F2",System.Globalization.CultureInfo.InvariantCulture):"?")+" | Clear-day atmosphere: "+(_clearWeatherAtmosphericColourStrength!=null?_clearWeatherAtmosphericColourStrength.Value.ToString("F2",System.Globalization.CultureInfo.InvariantCulture):"?")+" | Brightness loss: "+(_clearWeatherMaximumTerrainDarkening!=null?_clearWeatherMaximumTerrainDarkening.Value.ToString("F2",System.Globalization.CultureInfo.InvariantCulture):"?"),
        "Saturation loss: "+(_clearWeatherDistantSaturationStrength!=null?_clearWeatherDistantSaturationStrength.Value.ToString("F2",System.Globalization.CultureInfo.InvariantCulture):"?")+" | Radial safety width: "+(_radialTerrainColourTransitionWidth!=null?_radialTerrainColourTransitionWidth.Value.ToString("F0",System.Globalization.CultureInfo.InvariantCulture):"?")+"m",
        "Provider RGB: "+FormatTerrainColour(_terrainColourDiagnosticProvider)+" | Provider colour space: "+_terrainColourProviderSpace,
        "Near final RGB: "+FormatTerrainColour(_terrainColourDiagnosticNear)+" ratio "+_terrainColourDiagnosticNearRatio.ToString("F3",System.Globalization.CultureInfo.InvariantCulture)+" | Far final RGB: "+FormatTerrainColour(_terrainColourDiagnosticFar)+" ratio "+_terrainColourDiagnosticFarRatio.ToString("F3",System.Globalization.CultureInfo.InvariantCulture),
        "Horizon final RGB: "+FormatTerrainColour(_terrainColourDiagnosticHorizon)+" ratio "+_terrainColourDiagnosticHorizonRatio.ToString("F3",System.Globalization.CultureInfo.InvariantCulture)+" | Post-correction darkening: "+(_terrainColourPostCorrectionDarkening?"YES":"no")+" | Radial-distance multiplier active: "+(_terrainColourRadialMultiplierActive?"YES":"no"),
        "-- Probable distance-darkening sources (this build) --",
        "Native Valheim fog/ambient: NOT modified by New Horizons' own far-terrain tint mesh (RenderSettings.fogDensity is a separate, camera-wide effect -- see Real Clear Skies, page 5)",
        "Terrain colour path: "+(UsesFullResolutionProviderTerrainColour()?"FULL-RESOLUTION PROVIDER MAP (global UV)":"per-tile baked fallback")+" | full-res tiles "+_fullResolutionTerrainTilesBuilt+" | shared material RGB "+_lastSharedTerrainMaterialColour.r.ToString("F2",System.Globalization.CultureInfo.InvariantCulture)+","+_lastSharedTerrainMaterialColour.g.ToString("F2",System.Globalization.CultureInfo.InvariantCulture)+","+_lastSharedTerrainMaterialColour.b.ToString("F2",System.Globalization.CultureInfo.InvariantCulture),
        "New Horizons far-terrain tint strength: "+ForestTerrainTintStrength().ToString("F2",System.Globalization.CultureInfo.InvariantCulture)+" | distance tint strength: "+DistanceTintStrength().ToString("F2",System.Globalization.CultureInfo.InvariantCulture)+" | fallback colour resolution "+(_fallbackTerrainColourTextureResolution!=null?_fallbackTerrainColourTextureResolution.Value.ToString(System.Globalization.CultureInfo.InvariantCulture):"64"),
        "New Horizons horizon-clarity contrast/darkness (pre-True-Colour): terrain "+FarTerrainContrast().ToString("F2",System.Globalization.CultureInfo.InvariantCulture)+"/"+FarTerrainDarkness().ToString("F2",System.Globalization.CultureInfo.InvariantCulture)+" | forest "+FarForestContrast().ToString("F2",System.Globalization.CultureInfo.InvariantCulture)+"/"+FarForestDarkness().ToString("F2",System.Globalization.CultureInfo.InvariantCulture),
        "Final clear-sky blend (Real Clear Skies, shared driver when enabled): "+_clearSkyCurrentBlend.ToString("F2",System.Globalization.CultureInfo.InvariantCulture),
        "Identified ring source: "+VisualExclusionRadius().ToString("F0",System.Globalization.CultureInfo.InvariantCulture)+"m native/New Horizons material handoff plus removed procedural provider fade formerly beginning at 1200m",
        "Native fog multiplier (Real Clear Skies): "+fog.ToString("F2",System.Globalization.CultureInfo.InvariantCulture)+" | New Horizons haze multiplier: "+haze.ToString("F2",System.Globalization.CultureInfo.InvariantCulture)+" | New Horizons forest-tint multiplier: "+tint.ToString("F2",System.Globalization.CultureInfo.InvariantCulture),
        "Preserve Storm/Special Biome Atmosphere: "+(_preserveStormTerrainAtmosphere!=null&&_preserveStormTerrainAtmosphere.Value?"ON":"off")+" / "+(_preserveSpecialBiomeAtmosphereTerrain!=null&&_preserveSpecialBiomeAtmosphereTerrain.Value?"ON":"off"),
        "Terrain-colour tier key: "+(_lastTrueColourTierKey??"n/a")+" | Pending terrain-colour rebuild: "+(_pendingTerrainColourRebuildDebounce>0f?_pendingTerrainColourRebuildDebounce.ToString("F1",System.Globalization.CultureInfo.InvariantCulture)+"s":"none"),
        // v4.6.31 temporary target-proof readout
        "-- True Colour diagnostic target test (Part 'prove the true-colour target') --","True Colour Diagnostic Target: "+(_trueColourDiagnosticTarget!=null?_trueColourDiagnosticTarget.Value.ToString():TrueColourDiagnosticTarget.Off.ToString())+BuildTrueColourDiagnosticDetail(),"TRUE COLOUR APPLY: "+(_trueColourDiagnosticTarget!=null&&_trueColourDiagnosticTarget.Value!=TrueColourDiagnosticTarget.Off?"OVERRIDDEN (diagnostic tint active -- do not ship)":(enabled?(UsesFullResolutionProviderTerrainColour()?"OK (full-resolution provider map + live shared weather/daylight colour)":(amount>0.01f?"OK (blend "+amount.ToString("F2",System.Globalization.CultureInfo.InvariantCulture)+" baked into fallback terrain textures)":"OK (0 blend -- not clear weather right now)")):"TARGET NOT FOUND (feature disabled)")),
        "-- Range (preset/E, see also page 3) --",
        "Active preset: "+_qualityPreset.Value+" | Extension E: "+Mathf.RoundToInt(ExtensionDistance())+"m | Final outer boundary: "+Mathf.RoundToInt(FinalForestRange())+"m | Range clamp reason: "+RangeClampReason(),
        "-- Daylight lighting (Part 16/17, expanded stages) --",
        "Ambient luminance: "+_lastAmbientLuminanceForDiagnostics.ToString("F2",System.Globalization.CultureInfo.InvariantCulture)+" | Lighting period: "+CurrentLightingPeriodName()+" | Tree brightness multiplier: "+_lastTreeBrightnessForDiagnostics.ToString("F2",System.Globalization.CultureInfo.InvariantCulture)+" | Natural Daylight Darkening: "+(_naturalDaylightDarkening!=null&&_naturalDaylightDarkening.Value?"ON":"off"),
        "Biome Colour Preservation: "+(_biomeColourPreservation!=null?_biomeColourPreservation.Value.ToString("F2",System.Globalization.CultureInfo.InvariantCulture):"?")+" | Weather Colour Influence: "+(_weatherColourInfluence!=null?_weatherColourInfluence.Value.ToString("F2",System.Globalization.CultureInfo.InvariantCulture):"?")+" | Minimum Tree Luminance: "+(_minimumTreeLuminance!=null?_minimumTreeLuminance.Value.ToString("F2",System.Globalization.CultureInfo.InvariantCulture):"?"),
        "Distance zone gradient: Zone2 (mid) "+(_midDistanceOriginalColourStrength!=null?_midDistanceOriginalColourStrength.Value.ToString("F2",System.Globalization.CultureInfo.InvariantCulture):"?")+" | Zone3 (far/horizon) "+(_farDistanceOriginalColourStrength!=null?_farDistanceOriginalColourStrength.Value.ToString("F2",System.Globalization.CultureInfo.InvariantCulture):"?")+" atmospheric "+(_farDistanceAtmosphericInfluence!=null?_farDistanceAtmosphericInfluence.Value.ToString("F2",System.Globalization.CultureInfo.InvariantCulture):"?"),
        // v4.6.31: Zone 1 near-handoff tree colour preservation; 'Chunks tinted' is the all-size distance-gated count across every chunk generator.
        "-- Near-handoff tree colour (Zone 1) --","Preserve Original Colour Near Handoff: "+(_preserveOriginalColourNearHandoff!=null&&_preserveOriginalColourNearHandoff.Value?"ON":"off")+" | Applied Zone 1 (all chunk sizes): H to H+"+Mathf.RoundToInt(_nearHandoffColourBandWidth!=null?_nearHandoffColourBandWidth.Value:800f)+"m (distance-gated all chunk sizes) | Chunks tinted this pass: "+_nearHandoffChunksTinted,
        "Near-handoff brightness (daylight-preserved): "+_lastNearHandoffBrightnessForDiagnostics.ToString("F2",System.Globalization.CultureInfo.InvariantCulture)+" | Original colour strength: "+(_nearHandoffDaylightOriginalColourStrength!=null?_nearHandoffDaylightOriginalColourStrength.Value.ToString("F2",System.Globalization.CultureInfo.InvariantCulture):"?")+" | Weather influence: "+(_nearHandoffWeatherColourInfluence!=null?_nearHandoffWeatherColourInfluence.Value.ToString("F2",System.Globalization.CultureInfo.InvariantCulture):"?")
    };
    // Rows sit 20 px apart and are indented 12 px inside the box. Each is 1356 px wide, which is
    // the 1380 px box minus 12 px on each side, and long text is laid out by _overlayStyle within
    // that width.
    for(int i=0;i<lines.Length;i++) GUI.Label(new Rect(px+12f,py+GoldenMountainSupportMaximumQuadWidth+i*20f,1356f,20f),lines[i],_overlayStyle);
}
/// <summary>
/// Page 8 of the overlay: the sun, daylight, weather and Zone 1 values behind tree brightness, plus
/// the per-period brightness endpoints. The final row is a verdict that checks the tree-card
/// diagnostic target before it checks whether materials are loaded.
/// </summary>
void DrawTreeLightingPanel() {
    // v4.6.31: separate continuous tree-lighting panel.
    float px=12f,py=12f;
    // Nine rows × 20 px = 180 px of the 400 px box.
    GUI.Box(new Rect(px,py,1380f,400f),"New Horizons Treelines v4.6.31 -- Continuous Tree Lighting Diagnostics (page 8/10)");
    // Counts how many of the four shared card materials exist, shown as "n/4". One loaded material
    // is enough for "APPLY OK": with only tree and canopy loaded the row reads "2/4" and the
    // verdict is still OK.
    int materialCount=0;
    if(_treeCardMaterial!=null) materialCount++;
    if(_canopyCardMaterial!=null) materialCount++;
    if(_mountainBiomeCardMaterial!=null) materialCount++;
    if(_swampBiomeCardMaterial!=null) materialCount++;
    // Only the NewHorizonsTreeCardMaterials target overrides this page, so any other diagnostic
    // target leaves the verdict to depend on material availability alone.
    bool diagnosticOverride=_trueColourDiagnosticTarget!=null&&_trueColourDiagnosticTarget.Value==TrueColourDiagnosticTarget.NewHorizonsTreeCardMaterials;
    // Even with all four materials loaded, the diagnostic override wins. The "OVERRIDDEN" wording
    // is also used when no material is loaded yet.
    string applyStatus=diagnosticOverride?"TREE LIGHTING APPLY OVERRIDDEN (tree-card diagnostic tint selected)":(materialCount>0?"TREE LIGHTING APPLY OK":"TREE LIGHTING APPLY OVERRIDDEN (no shared card material loaded yet)");
    // A negative last-apply time marks "never applied" and maps to -1, which prints "not yet".
    // Zero or more gives the age in unscaled realtime seconds: applied at 100.00 with the clock
    // now at 102.35 prints "2.35s ago".
    float secondsSinceApply=_lastTreeLightingApplyRealtime>=0f?Time.realtimeSinceStartup-_lastTreeLightingApplyRealtime:-1f;
    // A null transition entry prints "5.0" and a null band width prints "800". Every other null
    // config entry prints "?".
    string[] lines={
        "Natural Daylight Darkening: "+(_naturalDaylightDarkening!=null&&_naturalDaylightDarkening.Value?"ON":"off")+" | Transition: "+(_lightingTransitionSeconds!=null?_lightingTransitionSeconds.Value.ToString("F1",System.Globalization.CultureInfo.InvariantCulture):"5.0")+"s",
        "Sun elevation: "+_lastSunElevationForDiagnostics.ToString("F1",System.Globalization.CultureInfo.InvariantCulture)+" deg | Daylight factor: "+_lastDaylightFactorForDiagnostics.ToString("F2",System.Globalization.CultureInfo.InvariantCulture)+" | Period: "+CurrentLightingPeriodName(),
        "Ambient luminance: "+_lastAmbientLuminanceForDiagnostics.ToString("F2",System.Globalization.CultureInfo.InvariantCulture)+" | Current smoothed brightness: "+_lastTreeBrightnessForDiagnostics.ToString("F2",System.Globalization.CultureInfo.InvariantCulture),
        "Weather: "+_weatherClassification+" ("+_weatherName+") | Global weather influence: "+(_weatherColourInfluence!=null?_weatherColourInfluence.Value.ToString("F2",System.Globalization.CultureInfo.InvariantCulture):"?")+" | Near-H weather influence: "+(_nearHandoffWeatherColourInfluence!=null?_nearHandoffWeatherColourInfluence.Value.ToString("F2",System.Globalization.CultureInfo.InvariantCulture):"?"),
        "Near-H original-colour strength: "+(_nearHandoffDaylightOriginalColourStrength!=null?_nearHandoffDaylightOriginalColourStrength.Value.ToString("F2",System.Globalization.CultureInfo.InvariantCulture):"?")+" | Fog influence: "+(_nearHandoffFogColourInfluence!=null?_nearHandoffFogColourInfluence.Value.ToString("F2",System.Globalization.CultureInfo.InvariantCulture):"?")+" | Current Zone 1 brightness: "+_lastNearHandoffBrightnessForDiagnostics.ToString("F2",System.Globalization.CultureInfo.InvariantCulture),
        "Zone 1 range: H="+NativeTreelineHandoff().ToString("F0",System.Globalization.CultureInfo.InvariantCulture)+"m through H+"+(_nearHandoffColourBandWidth!=null?_nearHandoffColourBandWidth.Value.ToString("F0",System.Globalization.CultureInfo.InvariantCulture):"800")+"m | All-size tinted chunks: "+_nearHandoffChunksTinted,
        "Material baseline status: "+materialCount+"/4 shared atlas materials available | Last shared update: "+(secondsSinceApply>=0f?secondsSinceApply.ToString("F2",System.Globalization.CultureInfo.InvariantCulture)+"s ago":"not yet"),
        "Brightness endpoints Night/Moon/Twilight/Sunset/Late/Day: "+(_nightTreeBrightness!=null?_nightTreeBrightness.Value.ToString("F2",System.Globalization.CultureInfo.InvariantCulture):"?")+"/"+(_moonlitNightTreeBrightness!=null?_moonlitNightTreeBrightness.Value.ToString("F2",System.Globalization.CultureInfo.InvariantCulture):"?")+"/"+(_twilightTreeBrightness!=null?_twilightTreeBrightness.Value.ToString("F2",System.Globalization.CultureInfo.InvariantCulture):"?")+"/"+(_sunsetTreeBrightness!=null?_sunsetTreeBrightness.Value.ToString("F2",System.Globalization.CultureInfo.InvariantCulture):"?")+"/"+(_lateAfternoonTreeBrightness!=null?_lateAfternoonTreeBrightness.Value.ToString("F2",System.Globalization.CultureInfo.InvariantCulture):"?")+"/"+(_daylightTreeBrightness!=null?_daylightTreeBrightness.Value.ToString("F2",System.Globalization.CultureInfo.InvariantCulture):"?"),
        applyStatus
    };
    for(int i=0;i<lines.Length;i++) GUI.Label(new Rect(px+12f,py+GoldenMountainSupportMaximumQuadWidth+i*20f,1356f,20f),lines[i],_overlayStyle);
}
/// <summary>
/// Page 9 of the overlay. It compares the effective handoff radius H with the nearest distance
/// reached at each candidate stage and with the nearest enabled renderer edge. From these it names
/// the first stage that loses the seam and gives a strict pass/violation/gap verdict alongside the
/// guaranteed-fill counters.
/// </summary>
void DrawHandoffFillPanel() {
    // v4.6.31: native-tree-distance detection, numeric handoff trace, and forced exact-handoff fill.
    float px=12f,py=12f;
    // Nineteen rows × 20 px = 380 px of the 440 px box.
    GUI.Box(new Rect(px,py,1380f,440f),"New Horizons Treelines v4.6.31 -- Exact Handoff Trace / Guaranteed Fill (page 9/10)");
    // A null config entry is treated as AutoDetect. Here that only affects labels and which rows
    // show values.
    NativeTreelineMode mode=_nativeTreelineMode!=null?_nativeTreelineMode.Value:NativeTreelineMode.AutoDetect;
    float h=NativeTreelineHandoff();
    float treeStart=EffectiveTreeCardStart(); // H - O (BoundaryOffset).
    // float.MaxValue is the "no enabled edge" sentinel. Every use below tests nearestEdge<float.MaxValue
    // before doing arithmetic with it.
    float nearestEdge=_nearestEnabledForestChunkEdge; // v4.6.31: always measure the nearest visible forest/tree card start.
    // A positive gap means the first visible edge lies beyond H. With h 215 and an edge at 219.5,
    // the gap is +4.5. NaN stands for "no edge" so the verdict chain below can detect it.
    float gapFromH=nearestEdge<float.MaxValue?nearestEdge-h:float.NaN;
    // Seam tolerance in metres, defaulting to 4 when its entry is null. It is shared by the
    // blocker check and the strict verdict.
    float seamTol=_nativeTreelineSeamTolerance!=null?_nativeTreelineSeamTolerance.Value:4f;
    // With h 215 and treeStart 510 the flag is active. With h 500 it is not, because H must itself
    // lie below 499.5.
    bool hiddenStartFloor=(treeStart>=499.5f&&h<499.5f); // the exact case where H itself sits at/below the hidden floor while enabled card content already exists beyond H.
    string nativeModeLabel=mode==NativeTreelineMode.ManualCalibrated?"Manual calibrated H":(mode==NativeTreelineMode.AutoDetect?"dedicated native tree-distance detection":"configured default fallback");
    // This text stays when no rejection stage is closer than the nearest accepted card and the
    // visibility check below does not fire.
    string exactBlockerStage="none observed within the current trace window (2s) -- either the seam is fully covered, or no candidate has been evaluated that close yet";
    // Tracks the closest rejection seen so far, so the stage that lost the nearest candidate wins.
    float bestExactRejectionDistance=float.MaxValue;
    // Each stage counts only if its nearest rejection is closer than the nearest accepted card and
    // strictly closer than any earlier stage, so ties favour exclusion, then grounding, then
    // biome. A stage with nothing recorded holds float.MaxValue and never passes. Example:
    // exclusion 230, grounding 218, biome 225, accepted 240 picks grounding at 218.
    if(_traceNearestExclusionRejectedDistance<bestExactRejectionDistance&&_traceNearestExclusionRejectedDistance<_traceNearestAcceptedCardDistance) {bestExactRejectionDistance=_traceNearestExclusionRejectedDistance;exactBlockerStage="candidate-stage forest exclusion margin (OutsideForestExclusion) at "+_traceNearestExclusionRejectedDistance.ToString("F1",System.Globalization.CultureInfo.InvariantCulture)+"m";}
    if(_traceNearestGroundingRejectedDistance<bestExactRejectionDistance&&_traceNearestGroundingRejectedDistance<_traceNearestAcceptedCardDistance) {bestExactRejectionDistance=_traceNearestGroundingRejectedDistance;exactBlockerStage="strict grounding/water/slope validation at "+_traceNearestGroundingRejectedDistance.ToString("F1",System.Globalization.CultureInfo.InvariantCulture)+"m";}
    if(_traceNearestBiomeRejectedDistance<bestExactRejectionDistance&&_traceNearestBiomeRejectedDistance<_traceNearestAcceptedCardDistance) {bestExactRejectionDistance=_traceNearestBiomeRejectedDistance;exactBlockerStage="final-biome routing (e.g. swamp candidate resampled off swamp) at "+_traceNearestBiomeRejectedDistance.ToString("F1",System.Globalization.CultureInfo.InvariantCulture)+"m";}
    // Replaces any rejection-stage result when both distances were measured and the renderer edge
    // lies more than seamTol beyond the accepted card. With the card accepted at 216.0, the edge
    // at 224.0 and a tolerance of 4, the difference of 8 names chunk visibility bounds.
    if(nearestEdge<float.MaxValue&&_traceNearestAcceptedCardDistance<float.MaxValue&&(nearestEdge-_traceNearestAcceptedCardDistance)>seamTol) exactBlockerStage="runtime chunk visibility bounds (card accepted at "+_traceNearestAcceptedCardDistance.ToString("F1",System.Globalization.CultureInfo.InvariantCulture)+"m, but nearest enabled renderer edge is "+nearestEdge.ToString("F1",System.Globalization.CultureInfo.InvariantCulture)+"m)";
    // v4.6.31: strict 215m handoff.
    string strictHandoffStatus;
    // The NaN test must come first. Every comparison with NaN is false, so a missing edge would
    // otherwise fall through to the GAP branch. The -0.05 m allowance treats tiny negative gaps as
    // on the seam: an edge at 214.9 with h 215 gives -0.1 and a "0.1m inside H" violation. OK also
    // requires HandoffFillCoverageStatus() to start with "HANDOFF COVERAGE OK", so changing that
    // text changes this verdict.
    if(float.IsNaN(gapFromH)) strictHandoffStatus="STRICT 215M HANDOFF: NOT MEASURED (no enabled card edge currently visible)";
    else if(gapFromH<-0.05f) strictHandoffStatus="STRICT 215M HANDOFF: VIOLATION (nearest edge "+(-gapFromH).ToString("F1",System.Globalization.CultureInfo.InvariantCulture)+"m inside H)";
    else if(gapFromH<=seamTol&&HandoffFillCoverageStatus().StartsWith("HANDOFF COVERAGE OK")) strictHandoffStatus="STRICT 215M HANDOFF OK";
    else strictHandoffStatus="STRICT 215M HANDOFF: GAP ("+gapFromH.ToString("F1",System.Globalization.CultureInfo.InvariantCulture)+"m beyond seam tolerance, or fill band below target)";
    // Raw H is shown only in ManualCalibrated mode. The gap gets an explicit "+" when zero or
    // positive. Math.Min caps accepted slots at the target, so 30 filled against 24 required
    // prints "24/24". The coverage percentage is HandoffFillSpatialCoverageRatio() scaled by 100
    // and rounded to whole numbers.
    string[] lines={
        "Native Treeline Mode: "+mode+" | Manual calibrated H (raw, ManualCalibrated only): "+(mode==NativeTreelineMode.ManualCalibrated?Mathf.RoundToInt(RawNativeTreelineRadius()).ToString()+"m":"n/a (mode is not ManualCalibrated)"),
        "Effective H (after handoff offset): "+Mathf.RoundToInt(h)+"m | Effective inner boundary (H - O): "+Mathf.RoundToInt(treeStart)+"m",
        "Preset override of H: none (presets only ever set Extension Distance E -- see Part 14/15, unchanged this pass) | Fallback ignored: "+(mode==NativeTreelineMode.ManualCalibrated?"yes (DefaultFallback/AutoDetect values are not consulted while ManualCalibrated is active)":"n/a")+" | Preset cannot override H: yes",
        // v4.6.31: numeric per-stage handoff trace.
        "-- Numeric handoff trace (nearest distance from build anchor, metres, rolling 2s window) --",
        "Closest desired fixed forest cell (H itself): "+Mathf.RoundToInt(h)+"m",
        "Closest raw candidate (passed density+slope): "+FormatTraceDistance(_traceNearestRawCandidateDistance),
        "Closest candidate rejected by exclusion margin: "+FormatTraceDistance(_traceNearestExclusionRejectedDistance),
        "Closest candidate rejected by grounding/water/slope: "+FormatTraceDistance(_traceNearestGroundingRejectedDistance),
        "Closest candidate rejected by final-biome routing: "+FormatTraceDistance(_traceNearestBiomeRejectedDistance),
        "Closest accepted/emitted card: "+FormatTraceDistance(_traceNearestAcceptedCardDistance),
        "Nearest enabled renderer-bounds edge (live, not windowed): "+(nearestEdge<float.MaxValue?Mathf.RoundToInt(nearestEdge).ToString()+"m":"none visible")+" | Final visible gap from H: "+(float.IsNaN(gapFromH)?"n/a":(gapFromH>=0?"+":"")+gapFromH.ToString("F1",System.Globalization.CultureInfo.InvariantCulture)+"m"),
        "Visible card quads: H..H+100m "+_visibleCardQuadsHandoffTo100+" | H+100..H+350m "+_visibleCardQuadsHandoff100To350+" | Hidden start floor: "+(hiddenStartFloor?"HIDDEN START FLOOR ACTIVE":"none")+" | Exact start source: "+nativeModeLabel,
        "Exact first stage losing the nearest candidate: "+exactBlockerStage,
        // v4.6.31: guaranteed band-specific forced handoff fill.
        "-- Guaranteed handoff-fill band (H to H+"+Mathf.RoundToInt(HandoffFillBandWidth())+"m) --",
        "Enable Guaranteed Handoff Fill: "+(HandoffFillEnabled()?"ON":"off")+" | Uses biome density: "+(_handoffFillUsesBiomeDensity!=null&&_handoffFillUsesBiomeDensity.Value?"yes":"no")+" | Requires valid forest land: "+(_handoffFillRequiresValidForestLand!=null&&_handoffFillRequiresValidForestLand.Value?"yes":"no"),
        "In-band candidate tests: "+_handoffFillBandCandidatesSeen+" | Forced attempts: "+_handoffFillBandCandidatesForced+" | Skipped by chance despite bias: "+_handoffFillBandCandidatesSkippedByChance+" | Accepted handoff card centres: "+_handoffFillBandCandidatesFilled,
        // v4.6.31: bounded forced-cell visibility count + spatial coverage ratio - complements, does not replace, the chunk-renderer-bounds gap/violation counters above.
        "Spatial coverage slots accepted/target: "+Math.Min(_handoffFillBandCandidatesFilled,HandoffFillRequiredSpatialSlots())+"/"+HandoffFillRequiredSpatialSlots()+" ("+(HandoffFillSpatialCoverageRatio()*100f).ToString("F0",System.Globalization.CultureInfo.InvariantCulture)+"%) | Largest observed accepted-to-accepted gap: "+_handoffFillLargestObservedGap.ToString("F1",System.Globalization.CultureInfo.InvariantCulture)+"m | Maximum allowed: "+HandoffFillMaximumGap().ToString("F0",System.Globalization.CultureInfo.InvariantCulture)+"m | Violations: "+_handoffFillBandGapViolations,
        HandoffFillCoverageStatus(),
        strictHandoffStatus
    };
    // Uses the same row layout as the other pages: 20 px spacing, a 12 px indent and 1356 px
    // width.
    for(int i=0;i<lines.Length;i++) GUI.Label(new Rect(px+12f,py+GoldenMountainSupportMaximumQuadWidth+i*20f,1356f,20f),lines[i],_overlayStyle);
}
/// <summary>
/// Values at float.MaxValue, the "nothing recorded" sentinel, print as "none observed this window".
/// NaN also fails the comparison and prints the same text.
/// </summary>
static string FormatTraceDistance(float value) { return value<float.MaxValue?value.ToString("F1",System.Globalization.CultureInfo.InvariantCulture)+"m":"none observed this window"; }
}
}
