/*
 * Builds upright cutout quads from texture-atlas cells and appends them to shared vertex, UV and
 * triangle lists. TryAddAtlasCard rechecks the placement and root anchor. For ground-level kinds
 * it then runs a strict final pass: water checks along the span, heightmap span checks, and either
 * slope-aware edge grounding (with width reduction and two-panel splitting) or a simpler
 * height-spread test with an optional split. Surviving cards go through per-tile duplicate
 * suppression before UVs and geometry are emitted. The validators share
 * _lastStrictFinalRejectReason, which RegisterGroundCardFinalReject reads to choose a diagnostic
 * counter.
 */
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace TelbeVex
{
public sealed partial class TelbeVexPlugin
{
    /// <summary>
    /// Returns the number of quads this method appends: 0 when any check rejects the card, 2 when
    /// it is drawn as two side-by-side panels, otherwise 1. Every return of 0 comes before AtlasUvs
    /// and AddAtlasCutoutQuad, so this method adds no geometry for a rejected card. width, height
    /// and ground are value parameters that the grounding passes overwrite, so the emitted quad
    /// uses the final, possibly narrowed size rather than the requested one.
    /// </summary>
    private int TryAddAtlasCard(
        List<Vector3> vertices,
        List<Vector2> uvs,
        List<int> triangles,
        float x,
        PlacementValidationResult validation,
        float ground,
        float z,
        float width,
        float height,
        float angle,
        int atlasIndex,
        ForestPlacementKind kind,
        Heightmap.Biome biome,
        bool manageSpatialDuplicate,
        int maximumOutputPlanes)
    {
        // The placement result must still be current and must describe this exact position, size
        // and kind. Otherwise the card is dropped as a mesh-guard reject instead of being drawn
        // from a stale validation.
        if (!IsPlacementValidationCurrentAndMatching(validation, x, z, width, height, kind))
        {
            RegisterMeshGuardReject(kind, true, true);
            return 0;
        }

        // Where root anchoring applies to this kind and biome, the validation must also carry a
        // root-anchor proof that matches this position and angle.
        if (RootAnchorApplies(kind, biome) && !HasMatchingRootAnchorProof(validation, x, z, angle))
        { RegisterRootMissingMeshGuardReject(kind); return 0; }

        // A ground value more than about 0.01 above the validated final base goes to
        // EnforceNoPostLockLift, which supplies the value kept. Ground at or below that margin
        // passes through unchanged.
        if (ground > validation.FinalBaseY + 0.0101f)
        {
            ground = EnforceNoPostLockLift(validation, ground, kind);
        }

        // Once the root anchor is validated, ground must lie within 0.001 of the locked base Y.
        // Any larger difference, upward or downward, is counted as a blocked post-root lift and
        // rejects the card.
        if (validation.RootAnchorValidated && Mathf.Abs(ground - validation.RootLockedBaseY) > 0.001f)
        {
            _treeCardPostRootLiftBlocked++;
            RegisterMeshGuardReject(kind, true, false);
            return 0;
        }

        AtlasVisibleBounds atlasBounds = VisibleBoundsForCard(
            kind,
            biome,
            atlasIndex);
        bool isBlackForest = (biome & Heightmap.Biome.BlackForest) != 0;
        bool isMountain = IsMountainBiomeB(biome);
        bool isBlackForestOrMountain = isBlackForest || isMountain;
        float requestedWidth = width;
        // Share of the atlas cell above its lowest visible row, floored at 0.05. Example: MinV 0.1
        // gives 0.9, and a HeightFraction of 0.72 then gives visibleHeightFractionUsed 0.8. MinV
        // 0.98 would give 0.02, which is raised to 0.05.
        float visibleHeightFraction = Mathf.Max(
            0.05f,
            1f - atlasBounds.MinV);
        float visibleHeightFractionUsed = Mathf.Clamp01(
            atlasBounds.HeightFraction / visibleHeightFraction);
        // Black Forest and mountain cards treat the requested size as the visible size and write
        // it back into width and height. Other biomes scale the requested size by the atlas width
        // and height fractions, and width and height are left as passed.
        float requestedVisibleWidth = isBlackForestOrMountain
            ? requestedWidth
            : requestedWidth * atlasBounds.WidthFraction;
        float requestedVisibleHeight = isBlackForestOrMountain
            ? height
            : height * visibleHeightFractionUsed;
        // Holds the visible height from before grounding, so the mountain and pine records further
        // down can tell whether grounding made the card shorter.
        float generatedGroundVerticalExtent = requestedVisibleHeight;
        if (isBlackForestOrMountain)
        {
            width = requestedVisibleWidth;
            height = requestedVisibleHeight;
        }

        bool groundLevelCard = IsGroundLevelCardKind(kind);
        float finalBottomY = ResolveFinalVisibleRootY(
            ground,
            validation.RootAnchorValidated,
            groundLevelCard);
        // Only a counter. finalBottomY itself comes from ResolveFinalVisibleRootY whether or not
        // the anchor was validated.
        if (validation.RootAnchorValidated)
        {
            _treeCardMeshBottomCorrected++;
        }

        // Only the split branches below change these. The uniform-spread split keeps both panel
        // bottoms at finalBottomY, while the slope-aware split moves each panel bottom to its own
        // sampled ground.
        bool split = false;
        float leftBottomY = finalBottomY;
        float rightBottomY = finalBottomY;
        if (groundLevelCard)
        {
            // Strict final validation runs unless the setting exists and is turned off. The same
            // missing-means-enabled rule holds for the slope, width-reduction, splitting,
            // large-card splitting and open-water switches used below.
            if (_enableStrictFinalHeightmapValidation == null ||
                _enableStrictFinalHeightmapValidation.Value)
            {
                _groundCardsConsidered++;
                // The float tolerance falls back to DefaultPlainsContinuousCoverage. In swamps the
                // clearance setting can only tighten it, because the smaller of the two values is
                // taken.
                float tolerance = _maxFinalGroundFloatingError != null
                    ? _maxFinalGroundFloatingError.Value
                    : DefaultPlainsContinuousCoverage;
                if (IsSwampBiome(biome) && _swampMaxFinalFloatingClearance != null)
                {
                    tolerance = Mathf.Min(
                        tolerance,
                        _swampMaxFinalFloatingClearance.Value);
                }
                float burialTolerance = _maxFinalGroundBurialError != null
                    ? _maxFinalGroundBurialError.Value
                    : 0.6f;
                // Water safety is checked first across the visual span, so a card over ocean or
                // open water is rejected before any heightmap comparison.
                if (!ValidateFinalVisualSpanWaterSafety(
                    x,
                    z,
                    width,
                    angle,
                    biome,
                    kind))
                {
                    RegisterGroundCardFinalReject(biome, x, z);
                    return 0;
                }

                float supportWidth = GroundSupportWidth(
                    width,
                    biome,
                    kind);
                // This value fills the burial-tolerance slot of ValidateFinalGroundSpan. ProxyMass
                // uses the plain burial tolerance (default 0.6). Other kinds allow the larger of
                // that and the standard-card spread limit (default 1.5), so with default settings
                // their bottom may sit up to 1.5 below the sampled ground at any sample.
                float heightVarianceTolerance = kind ==
                    ForestPlacementKind.ProxyMass
                    ? burialTolerance
                    : Mathf.Max(
                        burialTolerance,
                        _maxGroundHeightVarianceStandardCard != null
                            ? _maxGroundHeightVarianceStandardCard.Value
                            : 1.5f);
                // Tests the whole support width at finalBottomY. On success, minGround and
                // maxGround hold the lowest and highest sampled ground, which the non-slope branch
                // uses as the terrain spread.
                if (!ValidateFinalGroundSpan(
                    x,
                    z,
                    finalBottomY,
                    supportWidth,
                    angle,
                    biome,
                    tolerance,
                    heightVarianceTolerance,
                    validation.ValidatedDistance,
                    out float minGround,
                    out float maxGround))
                {
                    RegisterGroundCardFinalReject(biome, x, z);
                    return 0;
                }

                bool slopeEnabled = _enableSlopeAwareCardGrounding == null ||
                    _enableSlopeAwareCardGrounding.Value;
                if (slopeEnabled)
                {
                    _slopeAwareCardsTested++;
                    // squareCap comes from the biome rule. When it is set, shrinking or splitting
                    // keeps height tied to width, and every candidate must also meet
                    // minimumWidthToHeight.
                    float minimumWidthToHeight =
                        MinimumWidthToHeightRatioForBiome(
                            biome,
                            isMountain,
                            out bool squareCap);
                    // Mountains allow more measured width variation across the footprint by
                    // default (1.75 versus 1.25).
                    float maximumWidthVariation = isMountain
                        ? _maxMountainFootprintVariation != null
                            ? _maxMountainFootprintVariation.Value
                            : 1.75f
                        : _maxStandardFootprintVariation != null
                            ? _maxStandardFootprintVariation.Value
                            : 1.25f;
                    float edgeTolerance = _maxVisibleEdgeFloatingError != null
                        ? _maxVisibleEdgeFloatingError.Value
                        : 0.12f;
                    float edgeBurialTolerance = _maxVisibleEdgeBurialError != null
                        ? _maxVisibleEdgeBurialError.Value
                        : 1.25f;

                    float activeWidth = width;
                    float activeHeight = height;
                    float maxEdgeFloating = 0f;
                    float maxEdgeBurial = 0f;
                    float measuredWidthVariation = 0f;
                    // The card is edge-safe only when the evaluation itself succeeds and its worst
                    // floating, worst burial and width variation all stay within their limits. A
                    // failed evaluation counts as unsafe whatever values it reports.
                    bool edgeSafe = EvaluateVisibleEdgeGrounding(
                        x,
                        z,
                        activeWidth,
                        angle,
                        biome,
                        finalBottomY,
                        validation.ValidatedDistance,
                        isMountain,
                        out maxEdgeFloating,
                        out maxEdgeBurial,
                        out measuredWidthVariation) &&
                        maxEdgeFloating <= edgeTolerance &&
                        maxEdgeBurial <= edgeBurialTolerance &&
                        measuredWidthVariation <= maximumWidthVariation;

                    if (!edgeSafe)
                    {
                        _slopeAwareEdgeFloatingDetected++;

                        if (_enableAutomaticWidthReduction == null ||
                            _enableAutomaticWidthReduction.Value)
                        {
                            // Lowest width, as a share of requestedWidth, that reduction may
                            // reach. Black Forest, mountain and other biomes each read their own
                            // setting, clamped to 0..1, and fall back to a constant when the
                            // setting is missing.
                            float minimumWidthScale = isBlackForest
                                ? (_blackForestMinimumAutomaticWidthScale != null
                                    ? Mathf.Clamp01(_blackForestMinimumAutomaticWidthScale.Value)
                                    : GoldenMountainSupportMaximumRatio)
                                : isMountain
                                    ? (_mountainMinimumAutomaticWidthScale != null
                                        ? Mathf.Clamp01(_mountainMinimumAutomaticWidthScale.Value)
                                        : GoldenBlackForestSupportMaximumRatio)
                                    : (_minimumAutomaticWidthScale != null
                                        ? Mathf.Clamp01(_minimumAutomaticWidthScale.Value)
                                        : GoldenMountainSupportMinimumRatio);
                            // activeWidth starts equal to requestedWidth in every biome, because
                            // only Black Forest and mountain cards rewrote width, and they rewrote
                            // it to requestedVisibleWidth, which equals requestedWidth.
                            float absoluteMinimumWidth = requestedWidth * minimumWidthScale;
                            float reducedWidth = activeWidth;
                            float reducedHeight = activeHeight;
                            // Makes up to three attempts, each shrinking the width by 20% but
                            // never below absoluteMinimumWidth. Example: requestedWidth 10 with
                            // scale 0.5 tries 8, 6.4 and 5.12. With scale 0.7 it tries 8, then 7
                            // (clamped), and if 7 fails the floor check below ends the loop.
                            for (int attempt = 0; attempt < 3 && !edgeSafe; attempt++)
                            {
                                float previousWidth = reducedWidth;
                                reducedWidth *= 0.8f;
                                if (reducedWidth < absoluteMinimumWidth)
                                {
                                    reducedWidth = absoluteMinimumWidth;
                                }

                                // With squareCap, height shrinks by the same ratio as width. This
                                // is skipped when the previous width is at or below
                                // TreeCardMeshBottomSink, which keeps the ratio from dividing by
                                // such a small width.
                                if (squareCap &&
                                    previousWidth > TreeCardMeshBottomSink)
                                {
                                    reducedHeight *= reducedWidth /
                                        previousWidth;
                                }
                                // Same test as the full-width evaluation, plus, under squareCap,
                                // the reduced width-to-height ratio must reach the biome minimum.
                                bool reducedEdgeSafe = EvaluateVisibleEdgeGrounding(
                                    x,
                                    z,
                                    reducedWidth,
                                    angle,
                                    biome,
                                    finalBottomY,
                                    validation.ValidatedDistance,
                                    isMountain,
                                    out maxEdgeFloating,
                                    out maxEdgeBurial,
                                    out measuredWidthVariation) &&
                                    maxEdgeFloating <= edgeTolerance &&
                                    maxEdgeBurial <= edgeBurialTolerance &&
                                    measuredWidthVariation <= maximumWidthVariation &&
                                    (!squareCap || reducedWidth /
                                        Mathf.Max(
                                            TreeCardMeshBottomSink,
                                            reducedHeight) >=
                                        minimumWidthToHeight);

                                // The first safe attempt wins and ends the loop through edgeSafe.
                                // activeWidth and activeHeight are not updated on failed attempts.
                                if (reducedEdgeSafe)
                                {
                                    activeWidth = reducedWidth;
                                    activeHeight = reducedHeight;
                                    edgeSafe = true;
                                    _slopeAwareWidthReduced++;
                                    if (isBlackForest)
                                    {
                                        _blackForestProportionallyReduced++;
                                    }

                                    if (isMountain)
                                    {
                                        _mountainProportionallyReduced++;
                                    }
                                }
                                else if (reducedWidth <= absoluteMinimumWidth)
                                {
                                    break;
                                }
                            }
                        }

                        // Mountain cards are never split. Other cards reach splitting when
                        // reduction is off or found no safe width; in both cases activeWidth is
                        // still the unreduced width.
                        if (!edgeSafe && !isMountain)
                        {
                            if (_enableSlopeCardSplitting == null ||
                                _enableSlopeCardSplitting.Value)
                            {
                                // A split emits two quads, so it is tried only when the caller's
                                // budget allows at least two planes.
                                if (maximumOutputPlanes >= 2)
                                {
                                    // The setting is clamped to between 1 and 4 attempts; with no
                                    // setting, 2 attempts are made.
                                    int maxSplitAttempts = _maximumSplitAttempts != null
                                        ? Mathf.Clamp(_maximumSplitAttempts.Value, 1, 4)
                                        : 2;
                                    float splitWidth = activeWidth;
                                    // Width-to-height ratio of the card before splitting, with the
                                    // divisor floored at TreeCardMeshBottomSink. Under squareCap
                                    // each panel keeps this ratio.
                                    float sourceRatio = width / Mathf.Max(
                                        TreeCardMeshBottomSink,
                                        height);
                                    float hAxisX = Mathf.Cos(angle);
                                    float hAxisZ = Mathf.Sin(angle);
                                    // Depth of the card bottom below ground. Each panel later sits
                                    // the same depth below its own sampled ground.
                                    float bottomOffset = ground - finalBottomY;
                                    for (int attempt = 1;
                                        attempt <= maxSplitAttempts && !edgeSafe;
                                        attempt++)
                                    {
                                        // Each attempt divides splitWidth into two halves centred
                                        // a quarter of splitWidth on either side of the card
                                        // centre, then shrinks splitWidth by a quarter for the
                                        // next try. Example: width 8 first tests two 4-wide panels
                                        // centred 2 from the middle, then two 3-wide panels
                                        // centred 1.5 away.
                                        float splitPlaneWidth = splitWidth * 0.5f;
                                        float splitPlaneHeight = squareCap
                                            ? splitPlaneWidth / sourceRatio
                                            : activeHeight;
                                        float panelOffset = splitWidth * 0.25f;
                                        float leftX = x - hAxisX * panelOffset;
                                        float leftZ = z - hAxisZ * panelOffset;
                                        float rightX = x + hAxisX * panelOffset;
                                        float rightZ = z + hAxisZ * panelOffset;
                                        float candidateLeftBottomY = SampleSlopeAwareGroundY(
                                            leftX,
                                            leftZ,
                                            validation.ValidatedDistance,
                                            biome,
                                            out bool leftSlopeReady);
                                        float candidateRightBottomY = SampleSlopeAwareGroundY(
                                            rightX,
                                            rightZ,
                                            validation.ValidatedDistance,
                                            biome,
                                            out bool rightSlopeReady);
                                        // If either panel centre lacks a slope-ready ground
                                        // sample, this attempt is not evaluated and the next,
                                        // narrower width is tried.
                                        if (leftSlopeReady && rightSlopeReady)
                                        {
                                            float leftBottom = candidateLeftBottomY -
                                                bottomOffset;
                                            float rightBottom = candidateRightBottomY -
                                                bottomOffset;
                                            bool leftEdgeSafe = EvaluateVisibleEdgeGrounding(
                                                leftX,
                                                leftZ,
                                                splitPlaneWidth,
                                                angle,
                                                biome,
                                                leftBottom,
                                                validation.ValidatedDistance,
                                                isMountain,
                                                out float leftFloating,
                                                out float leftBurial,
                                                out float leftVariation) &&
                                                leftFloating <= edgeTolerance &&
                                                leftBurial <= edgeBurialTolerance &&
                                                leftVariation <= maximumWidthVariation;
                                            bool rightEdgeSafe = EvaluateVisibleEdgeGrounding(
                                                rightX,
                                                rightZ,
                                                splitPlaneWidth,
                                                angle,
                                                biome,
                                                rightBottom,
                                                validation.ValidatedDistance,
                                                isMountain,
                                                out float rightFloating,
                                                out float rightBurial,
                                                out float rightVariation) &&
                                                rightFloating <= edgeTolerance &&
                                                rightBurial <= edgeBurialTolerance &&
                                                rightVariation <= maximumWidthVariation;
                                            bool aspectSafe = !squareCap ||
                                                splitPlaneWidth /
                                                    Mathf.Max(
                                                        TreeCardMeshBottomSink,
                                                        splitPlaneHeight) >=
                                                minimumWidthToHeight;
                                            // On acceptance, activeWidth is the combined width of
                                            // both panels and activeHeight is the panel height.
                                            // The per-panel bottoms replace finalBottomY for the
                                            // geometry.
                                            if (leftEdgeSafe && rightEdgeSafe && aspectSafe)
                                            {
                                                split = true;
                                                activeWidth = splitWidth;
                                                activeHeight = splitPlaneHeight;
                                                leftBottomY = leftBottom;
                                                rightBottomY = rightBottom;
                                                maxEdgeFloating = Mathf.Max(
                                                    leftFloating,
                                                    rightFloating);
                                                edgeSafe = true;
                                                _slopeAwareSplitAccepted++;
                                                _groundCardsSplitOnUnevenTerrain++;
                                                if (isBlackForest)
                                                {
                                                    _blackForestSplitOnSlopes++;
                                                }

                                                break;
                                            }
                                        }

                                        splitWidth *= 0.75f;
                                    }

                                    if (!edgeSafe)
                                    {
                                        _slopeAwareRejectedAfterSplit++;
                                    }
                                }
                            }
                        }

                        // Reject. The float, burial and variation figures in the message come from
                        // the last whole-card evaluation, not from the split panels.
                        if (!edgeSafe)
                        {
                            _groundCardsRejectedHeightVariance++;
                            if (IsPlainsBiomeB(biome))
                            {
                                _plainsCardsRejectedGroundError++;
                            }

                            if (isBlackForest)
                            {
                                _blackForestRejectedTooThin++;
                            }

                            _lastStackedCardViolation =
                                "visible edge grounding failed (float " +
                                maxEdgeFloating.ToString("F2", System.Globalization.CultureInfo.InvariantCulture) +
                                "m, burial " +
                                maxEdgeBurial.ToString("F2", System.Globalization.CultureInfo.InvariantCulture) +
                                "m, variation " +
                                measuredWidthVariation.ToString("F2", System.Globalization.CultureInfo.InvariantCulture) +
                                "m) at (" +
                                x.ToString("F0", System.Globalization.CultureInfo.InvariantCulture) +
                                "," +
                                z.ToString("F0", System.Globalization.CultureInfo.InvariantCulture) +
                                "), biome " +
                                biome.ToString();
                            return 0;
                        }
                    }

                    // Records the worst edge floating among accepted cards; for a split card this
                    // is the worse of the two panels.
                    _slopeAwareMaxFinalEdgeError = Mathf.Max(
                        _slopeAwareMaxFinalEdgeError,
                        maxEdgeFloating);
                    // Applies the reduced or split size. After a split, width spans both panels
                    // and the quad builder later halves it.
                    width = activeWidth;
                    height = activeHeight;
                }
                else
                {
                    // Without slope awareness, the card passes if the spread between the highest
                    // and lowest sampled ground fits one limit. That limit is tighter by default
                    // when the support width exceeds 10 (0.75 versus 1.5).
                    bool largeCard = supportWidth > 10f;
                    float uniformTolerance = largeCard
                        ? _maxGroundHeightVarianceLargeCard != null
                            ? _maxGroundHeightVarianceLargeCard.Value
                            : 0.75f
                        : _maxGroundHeightVarianceStandardCard != null
                            ? _maxGroundHeightVarianceStandardCard.Value
                            : 1.5f;
                    if (maxGround - minGround > uniformTolerance)
                    {
                        if (!isMountain)
                        {
                            if (_splitLargeCardsOnUnevenTerrain == null ||
                                _splitLargeCardsOnUnevenTerrain.Value)
                            {
                                if (maximumOutputPlanes >= 2)
                                {
                                    // Each half is rechecked around its quarter-offset centre with
                                    // the same bottom Y and tolerances, and must also fit its own
                                    // spread limit, chosen from the half support width. Both
                                    // halves keep finalBottomY as their bottom.
                                    float halfWidth = width * 0.5f;
                                    float halfSupportWidth = GroundSupportWidth(
                                        halfWidth,
                                        biome,
                                        kind);
                                    float axisX = Mathf.Cos(angle);
                                    float axisZ = Mathf.Sin(angle);
                                    float panelOffset = width * 0.25f;
                                    bool leftSafe = ValidateFinalGroundSpan(
                                        x - axisX * panelOffset,
                                        z - axisZ * panelOffset,
                                        finalBottomY,
                                        halfSupportWidth,
                                        angle,
                                        biome,
                                        tolerance,
                                        heightVarianceTolerance,
                                        validation.ValidatedDistance,
                                        out float leftMinimum,
                                        out float leftMaximum);
                                    bool rightSafe = ValidateFinalGroundSpan(
                                        x + axisX * panelOffset,
                                        z + axisZ * panelOffset,
                                        finalBottomY,
                                        halfSupportWidth,
                                        angle,
                                        biome,
                                        tolerance,
                                        heightVarianceTolerance,
                                        validation.ValidatedDistance,
                                        out float rightMinimum,
                                        out float rightMaximum);
                                    float panelTolerance = halfSupportWidth > 10f
                                        ? _maxGroundHeightVarianceLargeCard != null
                                            ? _maxGroundHeightVarianceLargeCard.Value
                                            : 0.75f
                                        : _maxGroundHeightVarianceStandardCard != null
                                            ? _maxGroundHeightVarianceStandardCard.Value
                                            : 1.5f;
                                    if (leftSafe &&
                                        rightSafe &&
                                        leftMaximum - leftMinimum <= panelTolerance &&
                                        rightMaximum - rightMinimum <= panelTolerance)
                                    {
                                        split = true;
                                        _groundCardsSplitOnUnevenTerrain++;
                                    }
                                }
                            }
                        }

                        // Reject when the split was not tried or did not pass, recording the
                        // measured spread for diagnostics.
                        if (!split)
                        {
                            _groundCardsRejectedHeightVariance++;
                            if (IsPlainsBiomeB(biome))
                            {
                                _plainsCardsRejectedGroundError++;
                            }

                            _lastStackedCardViolation =
                                "height variance " +
                                (maxGround - minGround).ToString("F2", System.Globalization.CultureInfo.InvariantCulture) +
                                "m at (" +
                                x.ToString("F0", System.Globalization.CultureInfo.InvariantCulture) +
                                "," +
                                z.ToString("F0", System.Globalization.CultureInfo.InvariantCulture) +
                                "), biome " +
                                biome.ToString();
                            return 0;
                        }
                    }
                }

                // Duplicate handling applies only when the caller requests it and the kind is one
                // of the managed ground kinds; canopy cards are excluded.
                bool manageDuplicate =
                    manageSpatialDuplicate &&
                    IsGroundDuplicateManagedCardKind(kind);
                if (manageDuplicate &&
                    IsGroundCardSpatialDuplicate(
                    x,
                    z,
                    finalBottomY,
                    width,
                    out float heightDifference))
                {
                    _groundCardsDuplicatesSuppressed++;
                    if (IsPlainsBiomeB(biome))
                    {
                        _plainsDuplicatesSuppressed++;
                    }
                    // A duplicate whose base differs by more than the warning threshold (default
                    // 1) is also logged as a stacked-card violation and widens the worst recorded
                    // disagreement.
                    if (heightDifference > (_duplicateBaseHeightDifferenceWarning != null
                        ? _duplicateBaseHeightDifferenceWarning.Value
                        : 1f))
                    {
                        _lastStackedCardViolation =
                            "duplicate at (" +
                            x.ToString("F0", System.Globalization.CultureInfo.InvariantCulture) +
                            "," +
                            z.ToString("F0", System.Globalization.CultureInfo.InvariantCulture) +
                            ") height diff " +
                            heightDifference.ToString("F2", System.Globalization.CultureInfo.InvariantCulture) +
                            "m, biome " +
                            biome.ToString();
                        _maxBaseHeightDisagreement = Mathf.Max(
                            _maxBaseHeightDisagreement,
                            heightDifference);
                        if (IsPlainsBiomeB(biome))
                        {
                            _plainsStackedCardViolations++;
                        }
                    }

                    // A duplicate is suppressed whatever its height difference; the difference
                    // only decides whether it is also logged.
                    return 0;
                }

                if (manageDuplicate)
                {
                    // The footprint is recorded before geometry is built, using the full card
                    // width even for a split card, so later cards in the same tile are compared
                    // against it.
                    RegisterGroundCardSpatialRecord(
                        x,
                        z,
                        finalBottomY,
                        width,
                        kind,
                        biome);
                }

                // A split card counts as two accepted cards, matching the two quads it will emit.
                _groundCardsAccepted += split ? 2 : 1;
                if (manageDuplicate && (biome & Heightmap.Biome.BlackForest) != 0)
                {
                    // Black Forest statistics use the per-panel width for split cards, so the
                    // worst ratio reflects the narrower panels actually drawn.
                    float finalWidth = split ? width * 0.5f : width;
                    _blackForestFinalWidthSum += finalWidth;
                    _blackForestFinalHeightSum += height;
                    _blackForestFinalCardSamples++;
                    float finalRatio = finalWidth /
                        Mathf.Max(TreeCardMeshBottomSink, height);
                    if (finalRatio < _blackForestWorstFinalRatio)
                    {
                        _blackForestWorstFinalRatio = finalRatio;
                    }
                }
            }
        }

        AtlasUvs(atlasIndex, atlasBounds, out Vector2 uvBottomLeft, out Vector2 uvTopLeft, out Vector2 uvTopRight, out Vector2 uvBottomRight);
        // Visible width of the emitted quad, never less than 0.05. For biomes other than Black
        // Forest and mountain it is the card width scaled by the atlas width fraction.
        float outputVisibleWidth = Mathf.Max(
            0.05f,
            isBlackForestOrMountain ? width : width * atlasBounds.WidthFraction);
        float outputVisibleHeightFraction = isBlackForestOrMountain
            ? 1f
            : visibleHeightFractionUsed;
        // The requested and output areas always differ by the product of the two atlas fractions
        // (as long as neither floor applies). Example: WidthFraction 0.6 and
        // visibleHeightFractionUsed 0.8 give an output of 48% of width times height in other
        // biomes; in Black Forest and mountain the requested area is width times height divided by
        // 0.48. Either way the ratio recorded is 0.48.
        float worldWidthPerVisibleAlpha = isBlackForestOrMountain
            ? width / Mathf.Max(0.1f, atlasBounds.WidthFraction)
            : width;
        float worldHeightPerVisibleAlpha = isBlackForestOrMountain
            ? height / Mathf.Max(0.1f, visibleHeightFractionUsed)
            : height;
        float requestedVisibleArea = Mathf.Max(
            0f,
            worldWidthPerVisibleAlpha * worldHeightPerVisibleAlpha);
        float outputVisibleArea = Mathf.Max(
            0f,
            outputVisibleWidth * height * outputVisibleHeightFraction);
        RecordAtlasTightening(
            atlasIndex,
            requestedVisibleArea,
            outputVisibleArea,
            kind,
            biome);
        if (isMountain && manageSpatialDuplicate)
        {
            // True when grounding left the card more than 0.001 narrower than the requested
            // visible width or shorter than the pre-grounding visible height.
            bool naturallyTightened =
                width + 0.001f < requestedVisibleWidth ||
                height + 0.001f < generatedGroundVerticalExtent;
            // For a split card the recorded width is one panel, matching what is drawn.
            float outputDebugVisibleWidth = split
                ? outputVisibleWidth * 0.5f
                : outputVisibleWidth;
            float outputDebugCanvasHeight = height *
                outputVisibleHeightFraction;
            RegisterMountainSizeSample(
                outputDebugCanvasHeight,
                outputDebugVisibleWidth);
            // A requested width stored elsewhere in _pendingMountainRequestedVisibleWidth takes
            // precedence over this call's requested width when it is positive.
            RecordMountainCardDimensions(
                generatedGroundVerticalExtent,
                outputDebugCanvasHeight,
                _pendingMountainRequestedVisibleWidth > 0f
                    ? _pendingMountainRequestedVisibleWidth
                    : requestedVisibleWidth,
                outputDebugVisibleWidth,
                outputDebugVisibleWidth /
                    Mathf.Max(TreeCardMeshBottomSink, outputDebugCanvasHeight),
                _pendingMountainWidthCapApplied,
                naturallyTightened,
                _pendingMountainGenericCapApplied);
        }

        // Tall-pine diagnostics apply only to the one Black Forest atlas index held in
        // _blackForestTallPineAtlasIndex. They use the same panel-width and tightening rules as
        // the mountain record.
        bool blackPine = isBlackForest &&
            atlasIndex == _blackForestTallPineAtlasIndex;
        if (blackPine && manageSpatialDuplicate)
        {
            bool naturallyTightened =
                width + 0.001f < requestedVisibleWidth ||
                height + 0.001f < generatedGroundVerticalExtent;
            float outputDebugVisibleWidth = split
                ? outputVisibleWidth * 0.5f
                : outputVisibleWidth;
            float outputDebugCanvasHeight = height *
                outputVisibleHeightFraction;
            RecordBlackForestPineDimensions(
                generatedGroundVerticalExtent,
                outputDebugCanvasHeight,
                _pendingBlackForestRequestedVisibleWidth > 0f
                    ? _pendingBlackForestRequestedVisibleWidth
                    : requestedVisibleWidth,
                outputDebugVisibleWidth,
                outputDebugVisibleWidth /
                    Mathf.Max(TreeCardMeshBottomSink, outputDebugCanvasHeight),
                atlasIndex,
                _pendingBlackForestWidthCapApplied,
                naturallyTightened,
                _pendingBlackForestGenericCapApplied);
        }

        // Horizontal card axis in the XZ plane, the same cos/sin axis used for all ground sampling
        // above.
        Vector3 horizontal = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
        Vector3 halfSpan = horizontal * (outputVisibleWidth * 0.5f);
        if (split)
        {
            // Quad height is measured from finalBottomY up to ground plus height, then scaled by
            // the visible fraction. A panel moved to its own bottom keeps this same height.
            float splitHeight = (ground + height - finalBottomY) *
                outputVisibleHeightFraction;
            // The left panel runs from the centre minus halfSpan to the centre, and the right
            // panel from the centre to the centre plus halfSpan. Both seam edges stand at x,z, so
            // panels with different bottoms form a vertical step there.
            Vector3 leftLowerLeft = new Vector3(x, leftBottomY, z) - halfSpan;
            Vector3 leftUpperLeft = new Vector3(x, leftBottomY + splitHeight, z) - halfSpan;
            Vector3 leftLowerRight = new Vector3(x, leftBottomY, z);
            Vector3 leftUpperRight = new Vector3(x, leftBottomY + splitHeight, z);
            Vector3 rightLowerLeft = new Vector3(x, rightBottomY, z);
            Vector3 rightUpperLeft = new Vector3(x, rightBottomY + splitHeight, z);
            Vector3 rightLowerRight = new Vector3(x, rightBottomY, z) + halfSpan;
            Vector3 rightUpperRight = new Vector3(x, rightBottomY + splitHeight, z) + halfSpan;
            // Each panel shows half of the atlas cell, split at the midpoint of the bottom and top
            // UV edges.
            Vector2 uvBottomSeam = Vector2.Lerp(uvBottomLeft, uvBottomRight, 0.5f);
            Vector2 uvTopSeam = Vector2.Lerp(uvTopLeft, uvTopRight, 0.5f);
            AddAtlasCutoutQuad(vertices, uvs, triangles,
                leftLowerLeft, leftUpperLeft, leftUpperRight, leftLowerRight,
                uvBottomLeft, uvTopLeft, uvTopSeam, uvBottomSeam);
            AddAtlasCutoutQuad(vertices, uvs, triangles,
                rightLowerLeft, rightUpperLeft, rightUpperRight, rightLowerRight,
                uvBottomSeam, uvTopSeam, uvTopRight, uvBottomRight);
            return 2;
        }

        // Example: ground 10, finalBottomY 9.8, height 5 and a fraction of 0.8 give 5.2 times 0.8
        // = 4.16 of height, so topY is 13.96.
        float topY = finalBottomY + (ground + height - finalBottomY) *
            outputVisibleHeightFraction;
        Vector3 bottomLeft = new Vector3(x, finalBottomY, z) - halfSpan;
        Vector3 bottomRight = new Vector3(x, finalBottomY, z) + halfSpan;
        Vector3 topRight = new Vector3(x, topY, z) + halfSpan;
        Vector3 topLeft = new Vector3(x, topY, z) - halfSpan;
        // The vertex order bottom-left, top-left, top-right, bottom-right matches the UV order
        // passed alongside it.
        AddAtlasCutoutQuad(vertices, uvs, triangles, bottomLeft, topLeft, topRight, bottomRight, uvBottomLeft, uvTopLeft, uvTopRight, uvBottomRight);
        return 1;
    }
    /// <summary>
    /// Samples the surface at evenly spaced points along the card's safety width. It fails with
    /// UnsupportedRoot when there is no provider or a sample is missing or invalid, and with
    /// OpenWater when a sample is ocean or non-swamp water and open-water rejection is enabled.
    /// </summary>
    private bool ValidateFinalVisualSpanWaterSafety(
        float x,
        float z,
        float visualWidth,
        float angle,
        Heightmap.Biome biome,
        ForestPlacementKind kind)
    {
        if (_provider == null)
        {
            _lastStrictFinalRejectReason = StrictFinalRejectReason.UnsupportedRoot;
            return false;
        }

        float safetyWidth = DetailedTreeCoastalSafetyWidth(
            visualWidth,
            biome,
            kind);
        // The spacing between samples is the unsupported-span setting, floored at 0.25, or 1.5
        // when the setting is missing.
        float maximumSpan = _maximumUnsupportedSpan != null
            ? Mathf.Max(0.25f, _maximumUnsupportedSpan.Value)
            : 1.5f;
        // Example: a safety width of 6 with a spacing of 1.5 gives 4 segments, so 5 samples at
        // offsets -3, -1.5, 0, 1.5 and 3. Widths below 0.5 still use at least one segment, which
        // means two samples at the ends.
        int segments = Mathf.Max(
            1,
            Mathf.CeilToInt(Mathf.Max(0.5f, safetyWidth) / maximumSpan));
        float halfWidth = safetyWidth * 0.5f;
        float axisX = Mathf.Cos(angle);
        float axisZ = Mathf.Sin(angle);
        // The water level is read once for all samples. Without it, shallow swamp support can
        // never apply, so any water sample counts as open water.
        bool waterLevelAvailable = TryGetWaterLevel(out float waterLevel);
        for (int index = 0; index <= segments; index++)
        {
            float offset = Mathf.Lerp(-halfWidth, halfWidth, (float)index / segments);
            if (!_provider.TrySample(
                x + axisX * offset,
                z + axisZ * offset,
                out WorldSurfaceSample sample) || !sample.Valid)
            {
                _lastStrictFinalRejectReason =
                    StrictFinalRejectReason.UnsupportedRoot;
                return false;
            }

            bool shallowSwampSupport = waterLevelAvailable &&
                IsAllowedShallowSwampSupport(
                    biome,
                    sample,
                    waterLevel);
            // Ocean-flagged samples fail even where shallow swamp support applies. Other water
            // fails only when it is not shallow swamp support.
            bool sampledOcean =
                (sample.Biome & Heightmap.Biome.Ocean) != 0;
            bool openWater = sample.IsWaterOrOcean && !shallowSwampSupport;
            // With open-water rejection switched off, only missing or invalid samples can fail
            // this check.
            if (_rejectGroundCardsOverOpenWater == null ||
                _rejectGroundCardsOverOpenWater.Value)
            {
                if (sampledOcean || openWater)
                {
                    if (IsSwampBiome(biome))
                    {
                        _swampRejectedOceanEdge++;
                    }

                    _lastStrictFinalRejectReason = StrictFinalRejectReason.OpenWater;
                    return false;
                }
            }
        }

        return true;
    }
    /// <summary>
    /// Samples the ground at evenly spaced points along the span and requires every point to pass
    /// IsGroundCardEdgeSupported. The method stops at the first failing point. On success, the out
    /// values hold the lowest and highest rendered ground seen.
    /// </summary>
    private bool ValidateFinalGroundSpan(
        float x,
        float z,
        float expectedGround,
        float width,
        float angle,
        Heightmap.Biome biome,
        float floatTolerance,
        float burialTolerance,
        float distance,
        out float minGroundY,
        out float maxGroundY)
    {
        // Start at opposite extremes so the first accepted sample sets both values. After an early
        // rejection they cover only the samples before the failing one.
        minGroundY = float.MaxValue;
        maxGroundY = float.MinValue;

        float maximumSpan = _maximumUnsupportedSpan != null
            ? Mathf.Max(0.25f, _maximumUnsupportedSpan.Value)
            : 1.5f;
        // Same spacing rule as the water check: width divided by the span limit, rounded up, with
        // at least one segment.
        int segments = Mathf.Max(1, Mathf.CeilToInt(Mathf.Max(0.5f, width) / maximumSpan));
        float halfWidth = width * 0.5f;
        float axisX = Mathf.Cos(angle);
        float axisZ = Mathf.Sin(angle);
        for (int index = 0; index <= segments; index++)
        {
            float offset = Mathf.Lerp(-halfWidth, halfWidth, (float)index / segments);
            float sampleX = x + axisX * offset;
            float sampleZ = z + axisZ * offset;
            if (!IsGroundCardEdgeSupported(
                sampleX,
                sampleZ,
                expectedGround,
                floatTolerance,
                burialTolerance,
                biome,
                distance,
                out float sampledGroundY))
            {
                // The error of the failing sample still widens the worst-error statistics before
                // the method returns.
                float rejectVerticalError = Mathf.Abs(expectedGround - sampledGroundY);
                _maxFinalWorldHeightmapError = Mathf.Max(_maxFinalWorldHeightmapError, rejectVerticalError);
                if (IsPlainsBiomeB(biome))
                {
                    _plainsMaxFinalGroundError = Mathf.Max(_plainsMaxFinalGroundError, rejectVerticalError);
                }
                return false;
            }

            minGroundY = Mathf.Min(minGroundY, sampledGroundY);
            maxGroundY = Mathf.Max(maxGroundY, sampledGroundY);
            float verticalError = Mathf.Abs(expectedGround - sampledGroundY);
            _maxFinalWorldHeightmapError = Mathf.Max(_maxFinalWorldHeightmapError, verticalError);
            if (IsPlainsBiomeB(biome))
            {
                _plainsMaxFinalGroundError = Mathf.Max(_plainsMaxFinalGroundError, verticalError);
            }
        }

        return true;
    }
    /// <summary>
    /// Validates a footprint as four full-width spans through the centre at 0, 45, 90 and 135
    /// degrees, which covers eight directions. Tolerances are resolved as in TryAddAtlasCard,
    /// except that every kind uses the plain burial tolerance.
    /// </summary>
    private bool ValidateFinalGroundFootprint(
        float x,
        float z,
        float expectedGround,
        float width,
        Heightmap.Biome biome,
        float distance,
        out float minGroundY,
        out float maxGroundY)
    {
        minGroundY = float.MaxValue;
        maxGroundY = float.MinValue;
        float tolerance = _maxFinalGroundFloatingError != null
            ? _maxFinalGroundFloatingError.Value
            : DefaultPlainsContinuousCoverage;
        if (IsSwampBiome(biome) && _swampMaxFinalFloatingClearance != null)
        {
            tolerance = Mathf.Min(tolerance, _swampMaxFinalFloatingClearance.Value);
        }
        float burialTolerance = _maxFinalGroundBurialError != null
            ? _maxFinalGroundBurialError.Value
            : 0.6f;
        // Any failing direction rejects the whole footprint. The out values then reflect only the
        // directions already passed.
        for (int direction = 0; direction < 4; direction++)
        {
            if (!ValidateFinalGroundSpan(
                x,
                z,
                expectedGround,
                width,
                direction * Mathf.PI * 0.25f,
                biome,
                tolerance,
                burialTolerance,
                distance,
                out float spanMinimum,
                out float spanMaximum))
            {
                return false;
            }

            minGroundY = Mathf.Min(minGroundY, spanMinimum);
            maxGroundY = Mathf.Max(maxGroundY, spanMaximum);
        }

        return true;
    }
    /// <summary>
    /// Tests one sample point. The rendered ground there, plus the biome vertical adjustment, must
    /// lie no more than floatTolerance below expectedGround and no more than burialTolerance above
    /// it. Any failure is recorded in _lastStrictFinalRejectReason.
    /// </summary>
    private bool IsGroundCardEdgeSupported(
        float ex,
        float ez,
        float expectedGround,
        float floatTolerance,
        float burialTolerance,
        Heightmap.Biome biome,
        float distance,
        out float sampledGroundY)
    {
        // The reason is cleared on every call, so after a successful call it reads None.
        _lastStrictFinalRejectReason = StrictFinalRejectReason.None;
        // If the call fails before sampling, the reported ground equals the expected value, which
        // gives a zero vertical error.
        sampledGroundY = expectedGround;
        if (_provider == null)
        {
            _lastStrictFinalRejectReason = StrictFinalRejectReason.UnsupportedRoot;
            return false;
        }

        if (!_provider.TrySample(ex, ez, out WorldSurfaceSample edgeSample) || !edgeSample.Valid)
        {
            _lastStrictFinalRejectReason = StrictFinalRejectReason.UnsupportedRoot;
            return false;
        }

        // The success flag of TryResolveRenderedGroundY is discarded. Its out value replaces the
        // raw sample ground, so the swamp check below sees the rendered height.
        TryResolveRenderedGroundY(ex, ez, distance, edgeSample.GroundY, out float renderedEdgeGroundY, out _);
        edgeSample.GroundY = renderedEdgeGroundY;
        sampledGroundY = renderedEdgeGroundY + VerticalAdjustmentForBiome(biome);
        // Ocean always fails. Other water fails unless it is allowed shallow swamp support, which
        // needs a known water level.
        if (edgeSample.IsWaterOrOcean)
        {
            if (_rejectGroundCardsOverOpenWater == null || _rejectGroundCardsOverOpenWater.Value)
            {
                bool hasWaterLevel = TryGetWaterLevel(out float waterLevel);
                bool shallowSwampSupport = hasWaterLevel &&
                    IsAllowedShallowSwampSupport(biome, edgeSample, waterLevel);
                bool sampledOcean = (edgeSample.Biome & Heightmap.Biome.Ocean) != 0;
                if (sampledOcean || !shallowSwampSupport)
                {
                    if (IsSwampBiome(biome)) _swampRejectedOceanEdge++;
                    _lastStrictFinalRejectReason = StrictFinalRejectReason.OpenWater;
                    return false;
                }
            }
        }
        // Positive values mean the card bottom is above the ground. Example: expected 10.3 and
        // sampled 10.0 give 0.3, which fails a 0.25 float tolerance. Expected 9.0 and sampled 10.0
        // give -1.0, which fails a 0.6 burial tolerance.
        float floating = expectedGround - sampledGroundY;
        if (floating > floatTolerance)
        {
            _lastStrictFinalRejectReason = StrictFinalRejectReason.Floating;
            return false;
        }

        if (-floating > burialTolerance)
        {
            _lastStrictFinalRejectReason = StrictFinalRejectReason.Burial;
            return false;
        }

        // Only passing samples contribute to this statistic.
        _maxFinalVisibleRootErrorObserved = Mathf.Max(
            _maxFinalVisibleRootErrorObserved,
            Mathf.Abs(floating));

        return true;
    }
    /// <summary>
    /// Turns the reason left by the last validator into counters and a diagnostic message. Any
    /// reason other than Floating, Burial or OpenWater, including None, is counted as an
    /// unsupported root.
    /// </summary>
    private void RegisterGroundCardFinalReject(
        Heightmap.Biome biome,
        float x,
        float z)
    {
        _groundCardsRejectedFloatingOrBurial++;
        switch (_lastStrictFinalRejectReason)
        {
            case StrictFinalRejectReason.Floating:
                _groundCardsRejectedFloating++;
                break;
            case StrictFinalRejectReason.Burial:
                _groundCardsRejectedBurial++;
                break;
            case StrictFinalRejectReason.OpenWater:
                _groundCardsRejectedOpenWater++;
                break;
            default:
                _groundCardsRejectedUnsupportedRoot++;
                break;
        }

        if (IsSwampBiome(biome))
        {
            _swampRejectedFinalFloating++;
        }

        if (IsPlainsBiomeB(biome))
        {
            _plainsCardsRejectedGroundError++;
        }

        // Also counts rejections in biomes whose vertical adjustment is not zero, because that
        // adjustment took part in the failed comparison.
        if (VerticalAdjustmentForBiome(biome) != 0f)
        {
            _cardsRejectedAfterVerticalCorrection++;
        }

        _lastStackedCardViolation =
            "final grounding reject (" +
            _lastStrictFinalRejectReason.ToString() +
            ") at (" +
            x.ToString("F0", System.Globalization.CultureInfo.InvariantCulture) +
            "," +
            z.ToString("F0", System.Globalization.CultureInfo.InvariantCulture) +
            "), biome " +
            biome.ToString();
    }
    /// <summary>
    /// These four kinds receive the strict final grounding pass in TryAddAtlasCard; every other
    /// kind skips it.
    /// </summary>
    private static bool IsGroundLevelCardKind(ForestPlacementKind kind)
    {
        return kind == ForestPlacementKind.ProxyMass ||
            kind == ForestPlacementKind.BiomeCard ||
            kind == ForestPlacementKind.FillCard ||
            kind == ForestPlacementKind.CanopyCard;
    }
    /// <summary>
    /// Duplicate management covers the ground-level kinds except CanopyCard.
    /// </summary>
    private static bool IsGroundDuplicateManagedCardKind(ForestPlacementKind kind)
    {
        return kind == ForestPlacementKind.ProxyMass ||
            kind == ForestPlacementKind.BiomeCard ||
            kind == ForestPlacementKind.FillCard;
    }
    /// <summary>
    /// Reports whether a card overlaps a footprint already recorded for the current owner tile.
    /// heightDifference is the base-height gap to the first matching record, or 0 when nothing
    /// matches.
    /// </summary>
    private bool IsGroundCardSpatialDuplicate(
        float x,
        float z,
        float baseY,
        float width,
        out float heightDifference)
    {
        heightDifference = 0f;
        // Unlike the other switches in this file, a missing setting turns duplicate rejection off.
        if (_enableCrossBiomeDuplicateRejection == null ||
            !_enableCrossBiomeDuplicateRejection.Value)
        {
            return false;
        }

        // long.MinValue marks that no owner tile is set, so no comparison is possible.
        if (_currentGroundCardOwnerTileKey == long.MinValue)
        {
            return false;
        }

        if (!_groundCardRecordsByTile.TryGetValue(
            _currentGroundCardOwnerTileKey,
            out List<GroundCardSpatialRecord> records) || records.Count == 0)
        {
            return false;
        }

        float duplicateDistance = _duplicateHorizontalDistanceTolerance != null
            ? _duplicateHorizontalDistanceTolerance.Value
            : 2f;
        float overlapThreshold = _duplicateFootprintOverlapThreshold != null
            ? _duplicateFootprintOverlapThreshold.Value
            : 0.7f;
        for (int index = 0; index < records.Count; index++)
        {
            GroundCardSpatialRecord record = records[index];
            float distance = FlatDistance(x, z, record.X, record.Z);
            // Overlap is 1 minus the centre distance over the mean width. Example: widths 6 and 4
            // average 5, so a distance of 1.2 gives 0.76, which reaches the default 0.7. A
            // distance of 3 gives 0.4, which is not a duplicate. A distance at or below the
            // horizontal tolerance (default 2) matches whatever the overlap.
            float combinedWidth = (record.Width + width) * 0.5f;
            // When the mean width is at or below TreeCardMeshBottomSink, overlap is treated as 0,
            // and only the distance test can match.
            float overlap = combinedWidth > TreeCardMeshBottomSink
                ? Mathf.Clamp01(1f - distance / combinedWidth)
                : 0f;
            if (distance <= duplicateDistance || overlap >= overlapThreshold)
            {
                heightDifference = Mathf.Abs(baseY - record.BaseY);
                return true;
            }
        }

        return false;
    }
    /// <summary>
    /// ProxyMass and BiomeCard are the two primary coverage kinds; fill and canopy cards are
    /// excluded.
    /// </summary>
    private static bool IsPrimaryCoverageKind(ForestPlacementKind kind)
    {
        return kind == ForestPlacementKind.ProxyMass ||
            kind == ForestPlacementKind.BiomeCard;
    }
    /// <summary>
    /// True only when TryFindNearestAcceptedCoverageCard succeeds and the nearest card it reports
    /// lies within maxGap.
    /// </summary>
    private bool HasPrimaryCoverageCardWithin(
        float x,
        float z,
        Heightmap.Biome biome,
        float maxGap,
        out float nearestDistance)
    {
        return TryFindNearestAcceptedCoverageCard(x, z, biome, maxGap, out nearestDistance)
            && nearestDistance <= maxGap;
    }
}
}
