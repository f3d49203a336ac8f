/*
 * Sizes and picks atlas cells for billboard tree cards in mountain and black-forest areas, and
 * runs ring rebuilds and preset application. Texture quadrant scans fill per-cell visible-width
 * fractions, which then drive atlas-cell weighting, fallback widths and selection tallies. The
 * compose methods turn density and seed-hashed draws into a height, a width and a cell, and leave
 * the requested width and cap flags in pending fields for the caller. Rebuild methods stamp
 * timing, the anchor and plane budgets before syncing terrain and forest tiles. Preset methods
 * write config values and remember the last applied preset so they can skip repeated work.
 */
using System;
using System.Globalization;
using BepInEx;
using UnityEngine;

namespace TelbeVex
{
    public sealed partial class TelbeVexPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Writes one fraction per 2x2 atlas quadrant: the span from the leftmost to the rightmost
        /// column holding a pixel with alpha of at least 52, divided by the quadrant width.
        /// Interior gaps count as covered, and a quadrant with no visible pixel reports 1. Index 0
        /// is top-left, 1 top-right, 2 bottom-left and 3 bottom-right.
        /// </summary>
        private void AnalyzeAtlasVisibleWidthFraction(
            Texture2D texture,
            float[] destination,
            string layerName)
        {
            // An array shorter than four entries is left untouched. Entries past the fourth are
            // set to 1 below and are never analysed.
            if (destination == null || destination.Length < 4)
            {
                return;
            }

            // Presetting full width means every early return and the catch path leave usable "full
            // width" values instead of stale ones.
            for (int index = 0; index < destination.Length; index++)
            {
                destination[index] = 1f;
            }

            // Each side must be at least 2 pixels so that every half holds at least one pixel.
            if (texture == null || texture.width < 2 || texture.height < 2)
            {
                return;
            }

            // GetPixels32 throws on a texture that is not CPU-readable, which lands in the catch
            // below.
            try
            {
                Color32[] pixels = texture.GetPixels32();
                // With an odd size the right column and the lower row get the extra pixel because
                // they run to the full width or from zero. Example: width 5 gives left x 0-1 and
                // right x 2-4.
                int halfWidth = texture.width / 2;
                int halfHeight = texture.height / 2;
                for (int sprite = 0; sprite < 4; sprite++)
                {
                    // The low bit of the sprite index selects the column and the next bit selects
                    // the row.
                    int column = sprite & 1;
                    int row = sprite >> 1;
                    int startX = column * halfWidth;
                    int endX = column == 0 ? halfWidth : texture.width;
                    // GetPixels32 rows start at the bottom of the texture, so row 0 scans the
                    // upper half of y values, which is the top of the image.
                    int startY = row == 0 ? halfHeight : 0;
                    int endY = row == 0 ? texture.height : halfHeight;
                    int firstColumn = -1;
                    int lastColumn = -1;

                    for (int x = startX; x < endX; x++)
                    {
                        bool columnHasVisiblePixel = false;
                        for (int y = startY; y < endY; y++)
                        {
                            // Row-major lookup. A column counts as visible as soon as one pixel
                            // reaches the alpha threshold, so the inner loop stops there.
                            if (pixels[y * texture.width + x].a >= 52)
                            {
                                columnHasVisiblePixel = true;
                                break;
                            }
                        }

                        if (!columnHasVisiblePixel)
                        {
                            continue;
                        }

                        if (firstColumn < 0)
                        {
                            firstColumn = x;
                        }

                        lastColumn = x;
                    }

                    // Example: in a 128-pixel-wide quadrant with visible columns 32 through 95,
                    // the result is (95 - 32 + 1) / 128 = 0.5.
                    destination[sprite] = firstColumn >= 0
                        ? Mathf.Clamp01((lastColumn - firstColumn + 1)
                            / (float)Mathf.Max(1, endX - startX))
                        : 1f;
                }

                Logger.LogInfo(
                    "Visible-width atlas fraction " + layerName
                    + " ["
                    + destination[0].ToString("F3", CultureInfo.InvariantCulture)
                    + ", "
                    + destination[1].ToString("F3", CultureInfo.InvariantCulture)
                    + ", "
                    + destination[2].ToString("F3", CultureInfo.InvariantCulture)
                    + ", "
                    + destination[3].ToString("F3", CultureInfo.InvariantCulture)
                    + "].");
            }
            catch (Exception error)
            {
                // Resets the whole array because the loop may already have written some quadrants
                // before the failure.
                for (int index = 0; index < destination.Length; index++)
                {
                    destination[index] = 1f;
                }

                Logger.LogWarning(
                    "Could not inspect " + layerName
                    + " atlas visible-width fraction; assuming full width: "
                    + error.Message);
            }
        }

        /// <summary>
        /// Makes a two-way choice between the tall-pine cell and one other cell: cell 1 when the
        /// pine is cell 0, otherwise cell 0. The draw hashes the card seed with the provider's
        /// stable seed and a per-ring salt, so a card gets the same choice on every rebuild. A
        /// missing provider uses a planet seed of 0. An unset pine index (negative) is treated as
        /// cell 0.
        /// </summary>
        private int ChooseBlackForestAtlasIndex(
            int seed,
            ForestRing ring)
        {
            int tallPineIndex = _blackForestTallPineAtlasIndex >= 0
                ? _blackForestTallPineAtlasIndex
                : 0;
            int naturalSupportIndex = tallPineIndex == 0 ? 1 : 0;
            int planetSeed = _provider != null ? _provider.StableSeed : 0;
            // Multiplication binds tighter than XOR, so this is ((ring + 1) * 92821) ^ 8. The +1
            // keeps an enum value of zero from zeroing the product.
            int ringSalt = ((int)ring + 1) * 92821 ^ 8;
            int draw = HashCombine(seed, planetSeed, ringSalt);
            // The pine is chosen when the hashed fraction falls below the ring's target, so the
            // target sets roughly the share of pine cards in that ring.
            bool chooseTallPine = Hash01(draw)
                < BlackForestTallPineTarget(ring);

            return chooseTallPine ? tallPineIndex : naturalSupportIndex;
        }

        /// <summary>
        /// Weights a cell by its visible-width class. In the handoff and near rings the weights are
        /// 6 for broad cells, 1 for standard cells and 0.15 for narrow cells, which strongly
        /// favours broad crowns. Farther rings use the flatter 3, 2 and the standard threshold
        /// constant.
        /// </summary>
        private float GoldenBlackForestSupportAtlasWeight(
            int index,
            ForestRing ring)
        {
            bool nearRing = ring == ForestRing.Handoff
                || ring == ForestRing.Near;
            // The index is not range-checked here. The callers shown loop over 0 to 3.
            float fraction = Mathf.Clamp01(_treeAtlasVisibleWidthFraction[index]);

            if (fraction >= BlackForestBroadCellFractionThreshold)
            {
                if (nearRing)
                {
                    return 6f;
                }
                return 3f;
            }
            if (fraction >= BlackForestStandardCellFractionThreshold)
            {
                if (nearRing)
                {
                    return 1f;
                }
                return 2f;
            }
            if (nearRing)
            {
                return 0.15f;
            }
            return BlackForestStandardCellFractionThreshold;
        }

        /// <summary>
        /// Roulette-wheel selection across the four cells using the ring-dependent weights.
        /// Example: in the near ring with one broad cell and three narrow cells, the weights are 6,
        /// 0.15, 0.15 and 0.15 for a total of 6.45. Any draw up to 6 returns cell 0, which is about
        /// 93% of draws.
        /// </summary>
        private int ChooseGoldenBlackForestSupportAtlasIndex(
            int seed,
            ForestRing ring)
        {
            float totalWeight = 0f;
            for (int index = 0; index < 4; index++)
            {
                totalWeight += GoldenBlackForestSupportAtlasWeight(index, ring);
            }
            // A non-positive total would make the draw meaningless, so cell 0 is returned instead.
            if (totalWeight <= 0f)
            {
                return 0;
            }

            // XORing the seed with a constant separates this draw from the other hashes taken on
            // the same seed.
            float draw = Hash01(seed ^ 33071) * totalWeight;
            float accumulated = 0f;
            for (int index = 0; index < 4; index++)
            {
                accumulated += GoldenBlackForestSupportAtlasWeight(index, ring);
                if (draw <= accumulated)
                {
                    return index;
                }
            }
            // Reached only if floating-point rounding leaves the draw just above the final
            // accumulated sum.
            return 3;
        }

        /// <summary>
        /// Returns the probability threshold for choosing the tall pine in each ring. The middle
        /// ring reuses a shared named constant, and any ring value not listed gets 0.85, the same
        /// as Far.
        /// </summary>
        private static float BlackForestTallPineTarget(ForestRing ring)
        {
            switch (ring)
            {
                case ForestRing.Handoff:
                    return 0.65f;
                case ForestRing.Near:
                    return 0.7f;
                case ForestRing.Mid:
                    return GoldenMountainSupportMaximumRatio;
                case ForestRing.Far:
                    return 0.85f;
                default:
                    return 0.85f;
            }
        }

        /// <summary>
        /// Builds the mountain card size from the same density-driven base height used for black
        /// forest. Example: density 0.6 and a hash of 0.4 give 0.45 + 0.1 = 0.55, so the base
        /// height is 10 + 18 × 0.55 = 19.9. With the default multiplier of 3.5 and a scale of 1,
        /// that is 69.65, which clamps to 52.
        /// </summary>
        private void ComposeAcceptedMountainCard(
            float density,
            int seed,
            out float height,
            out float width,
            out int atlasIndex)
        {
            float baseHeight = Mathf.Lerp(
                10f,
                28f,
                Mathf.Clamp01(
                    density * 0.75f
                    + Hash01(seed ^ 1103) * 0.25f));
            // The random scale range comes from config when present. Otherwise the defaults are
            // 0.92 to 1.22.
            float randomScale = Mathf.Lerp(
                _mountainMinimumRandomScale != null
                    ? _mountainMinimumRandomScale.Value
                    : 0.92f,
                _mountainMaximumRandomScale != null
                    ? _mountainMaximumRandomScale.Value
                    : 1.22f,
                Hash01(seed ^ 3391));
            float heightMultiplier = _mountainTreeHeightMultiplier != null
                ? _mountainTreeHeightMultiplier.Value
                : 3.5f;
            height = Mathf.Clamp(
                baseHeight * heightMultiplier * randomScale,
                34f,
                52f);

            float minimumRatio = _mountainMinimumWidthToHeightRatio != null
                ? _mountainMinimumWidthToHeightRatio.Value
                : 0.5f;
            float maximumRatio = _mountainMaximumWidthToHeightRatio != null
                ? _mountainMaximumWidthToHeightRatio.Value
                : GoldenMountainSupportMaximumRatio;
            float ratio = Mathf.Lerp(
                minimumRatio,
                maximumRatio,
                Hash01(seed ^ 4457));
            float widthMultiplier = _mountainTreeWidthMultiplier != null
                ? _mountainTreeWidthMultiplier.Value
                : 3f;
            // The width request uses the base height, not the clamped height. Example: 19.9 × 0.6
            // × 3 = 35.82.
            float requestedVisibleWidth = baseHeight * ratio * widthMultiplier;
            // Keeps the width/height ratio inside the configured band relative to the final
            // height. With height 52 and a minimum ratio of 0.5, the floor is 26.
            float ratioClampedWidth = Mathf.Clamp(
                requestedVisibleWidth,
                height * minimumRatio,
                height * maximumRatio);
            // Hard model bounds: at least one coverage cell wide and at most 26. The 35.82 example
            // ends at 26 here.
            float modelLimitedWidth = Mathf.Clamp(
                ratioClampedWidth,
                PrimaryCoverageCellSize,
                26f);
            float confirmedMaximumWidth = _maximumMountainGroundCardWidth != null
                ? _maximumMountainGroundCardWidth.Value
                : 42f;
            // With the default limit of 42 this Min has no effect, because the previous clamp
            // already caps the width at 26. Only a configured limit below 26 changes the result.
            width = Mathf.Min(modelLimitedWidth, confirmedMaximumWidth);
            atlasIndex = ChooseMountainAtlasIndex(seed);
            // These pending fields are left for the caller to read after this call. The next
            // mountain compose overwrites them.
            _pendingMountainRequestedVisibleWidth = requestedVisibleWidth;
            // The 0.001 tolerance stops float noise from flagging a cap. The 35.82 example is
            // flagged because it exceeds 26.001.
            _pendingMountainWidthCapApplied = requestedVisibleWidth
                > width + 0.001f;
            _pendingMountainGenericCapApplied = false;
        }

        /// <summary>
        /// Picks the atlas cell first, because whether the pine was picked decides which scale
        /// range, height multiplier and width multiplier apply.
        /// </summary>
        private void ComposeAcceptedBlackForestCard(
            float density,
            int seed,
            float distance,
            out float height,
            out float width,
            out int atlasIndex)
        {
            ForestRing ring = RingForDistance(distance);
            atlasIndex = ChooseBlackForestAtlasIndex(seed, ring);
            bool pineAssigned = atlasIndex
                == _blackForestTallPineAtlasIndex;

            float baseHeight = Mathf.Lerp(
                10f,
                28f,
                Mathf.Clamp01(
                    density * 0.75f
                    + Hash01(seed ^ 1103) * 0.25f));
            // The pine-specific scale limits apply only when the pine is picked and that setting
            // exists. Otherwise the general black-forest setting is used, then the 0.9 or 1.25
            // default.
            float minimumRandomScale = pineAssigned
                && _blackForestPineMinimumRandomScale != null
                ? _blackForestPineMinimumRandomScale.Value
                : _blackForestMinimumRandomScale != null
                    ? _blackForestMinimumRandomScale.Value
                    : 0.9f;
            float maximumRandomScale = pineAssigned
                && _blackForestPineMaximumRandomScale != null
                ? _blackForestPineMaximumRandomScale.Value
                : _blackForestMaximumRandomScale != null
                    ? _blackForestMaximumRandomScale.Value
                    : 1.25f;
            float randomScale = Mathf.Lerp(
                minimumRandomScale,
                maximumRandomScale,
                Hash01(seed ^ 5531));

            float heightMultiplier = _blackForestTreeHeightMultiplier != null
                ? _blackForestTreeHeightMultiplier.Value
                : 4f;
            // Example: base height 19.9 × 4 × 1.0 = 79.6, which the 30-40 clamp reduces to 40. A
            // non-pine card keeps 40. A pine card is multiplied again and clamped to the 38-54
            // band.
            float requestedSilhouetteHeight = baseHeight
                * heightMultiplier * randomScale;
            float cautiousHeight = Mathf.Clamp(
                requestedSilhouetteHeight,
                30f,
                40f);
            height = pineAssigned
                ? Mathf.Clamp(
                    cautiousHeight
                    * (_blackForestPineHeightMultiplier != null
                        ? _blackForestPineHeightMultiplier.Value
                        : GoldenMountainSupportHeightMultiplier),
                    38f,
                    54f)
                : cautiousHeight;

            float minimumRatio = _blackForestMinimumWidthToHeightRatio != null
                ? _blackForestMinimumWidthToHeightRatio.Value
                : 0.6f;
            float maximumRatio = _blackForestMaximumWidthToHeightRatio != null
                ? _blackForestMaximumWidthToHeightRatio.Value
                : 0.92f;
            float ratio = Mathf.Lerp(
                minimumRatio,
                maximumRatio,
                Hash01(seed ^ 6653));
            float widthMultiplier = _blackForestTreeWidthMultiplier != null
                ? _blackForestTreeWidthMultiplier.Value
                : 4.25f;
            // Unlike the mountain card, the width here starts from the final height. Example: 40 ×
            // 0.7 × 4.25 = 119, and the ratio clamp with the 0.6 and 0.92 defaults brings it into
            // 24 to 36.8, giving 36.8.
            float requestedVisibleWidth = height * ratio * widthMultiplier;
            if (pineAssigned && _blackForestPineWidthMultiplier != null)
            {
                requestedVisibleWidth *= _blackForestPineWidthMultiplier.Value;
            }
            // The ratio clamp runs after the optional pine width multiplier, so that multiplier
            // cannot push the width outside the configured ratio band.
            requestedVisibleWidth = Mathf.Clamp(
                requestedVisibleWidth,
                height * minimumRatio,
                height * maximumRatio);
            float modelWidthLimit = _maximumBlackForestGroundCardWidth != null
                ? _maximumBlackForestGroundCardWidth.Value
                : 48f;
            // The cap flag reflects only the model width limit, checked after the ratio clamp. The
            // 36.8 example stays under the default 48 and is not flagged.
            bool widthCapApplied = requestedVisibleWidth > modelWidthLimit;
            width = Mathf.Min(requestedVisibleWidth, modelWidthLimit);
            _pendingBlackForestRequestedVisibleWidth = requestedVisibleWidth;
            _pendingBlackForestWidthCapApplied = widthCapApplied;
            _pendingBlackForestGenericCapApplied = false;
        }

        /// <summary>
        /// Points the validation at the card's final size and clears all root-anchor fields, so an
        /// earlier anchor result is not carried over to the resized card.
        /// </summary>
        private static PlacementValidationResult RetargetAcceptedVisualValidation(
            PlacementValidationResult validation,
            float width,
            float height)
        {
            validation.ValidatedWidth = width;
            validation.ValidatedHeight = height;
            validation.RootAnchorValidated = false;
            validation.RootAnchorRejectReason = RootAnchorRejectReason.None;
            validation.RootAnchorValidationId = 0L;
            return validation;
        }

        /// <summary>
        /// Shrinks both height and width by the automatic scale, which defaults to 0.8, keeping the
        /// height at least one coverage cell and the width between the minimum ratio and the model
        /// limit. Example: atlas width 40 and height 45 give height 36 and width clamp(32, 36 × 0.6
        /// = 21.6, 48) = 32. Each call increments the black-forest fallback counter.
        /// </summary>
        private void ConstrainAcceptedBlackForestFallback(
            float requestedAtlasWidth,
            float requestedVisualHeight,
            out float fallbackWidth,
            out float fallbackHeight)
        {
            float minimumAutomaticWidthScale = _blackForestMinimumAutomaticWidthScale != null
                ? Mathf.Clamp01(_blackForestMinimumAutomaticWidthScale.Value)
                : 0.8f;
            fallbackHeight = Mathf.Max(
                PrimaryCoverageCellSize,
                requestedVisualHeight * minimumAutomaticWidthScale);
            // A configured minimum ratio is floored by a shared coverage constant. The 0.6 default
            // applies only when the setting is missing.
            float minimumRatio = _blackForestMinimumWidthToHeightRatio != null
                ? Mathf.Max(
                    DefaultPlainsContinuousCoverage,
                    _blackForestMinimumWidthToHeightRatio.Value)
                : 0.6f;
            float modelWidthLimit = _maximumBlackForestGroundCardWidth != null
                ? _maximumBlackForestGroundCardWidth.Value
                : 48f;
            fallbackWidth = Mathf.Clamp(
                requestedAtlasWidth * minimumAutomaticWidthScale,
                fallbackHeight * minimumRatio,
                modelWidthLimit);
            _blackForestScaleFallbacks++;
        }

        /// <summary>
        /// The mountain counterpart of the black-forest fallback. The scale defaults to a shared
        /// ratio constant, the height floor is a named width constant, the configured minimum ratio
        /// is floored at 0.15, and no counter is updated.
        /// </summary>
        private void ConstrainAcceptedMountainFallback(
            float requestedVisibleWidth,
            float requestedVisualHeight,
            out float fallbackWidth,
            out float fallbackHeight)
        {
            float minimumAutomaticWidthScale = _mountainMinimumAutomaticWidthScale != null
                ? Mathf.Clamp01(_mountainMinimumAutomaticWidthScale.Value)
                : GoldenMountainSupportMaximumRatio;
            fallbackHeight = Mathf.Max(
                GoldenBlackForestSupportMaximumWidth,
                requestedVisualHeight * minimumAutomaticWidthScale);
            float minimumRatio = _mountainMinimumWidthToHeightRatio != null
                ? Mathf.Max(
                    0.15f,
                    _mountainMinimumWidthToHeightRatio.Value)
                : 0.5f;
            float modelWidthLimit = _maximumMountainGroundCardWidth != null
                ? _maximumMountainGroundCardWidth.Value
                : 42f;
            fallbackWidth = Mathf.Clamp(
                requestedVisibleWidth * minimumAutomaticWidthScale,
                fallbackHeight * minimumRatio,
                modelWidthLimit);
        }

        private void BuildAcceptedSupportFallback(
            float supportAtlasWidth,
            float supportHeight,
            int supportAtlasIndex,
            Heightmap.Biome biome,
            out float fallbackWidth,
            out float fallbackHeight)
        {
            // Reuse the atlas horizontal fraction to keep the selected asset's
            // own proportion; the height stays unchanged.
            float[] atlasFractions = IsMountainBiomeB(biome)
                ? _mountainAtlasVisibleWidthFraction
                : _treeAtlasVisibleWidthFraction;
            // The cell index is clamped to 0-3 so any index stays inside the four-entry array. The
            // fraction is clamped to 0.1-1, so a nearly empty cell still keeps a tenth of the
            // width. Example: width 30 with a fraction of 0.45 gives 13.5.
            float visibleAtlasFraction = Mathf.Clamp(
                atlasFractions[Mathf.Clamp(supportAtlasIndex, 0, 3)],
                0.1f,
                1f);
            fallbackWidth = supportAtlasWidth * visibleAtlasFraction;
            fallbackHeight = supportHeight;
        }

        /// <summary>
        /// Rebuilds the sample string on every call, so it always holds the latest card, but writes
        /// it to the log only once per session through the logged flag.
        /// </summary>
        private void RecordMountainCardDimensions(
            float requestedHeight,
            float finalVisibleHeight,
            float requestedVisibleWidth,
            float finalVisibleWidth,
            float finalVisibleRatio,
            bool widthCapApplied,
            bool slopeReductionApplied,
            bool genericCapApplied)
        {
            _mountainCardDimensionSample = "requested height="
                + requestedHeight.ToString("F2", CultureInfo.InvariantCulture)
                + " final visible height="
                + finalVisibleHeight.ToString("F2", CultureInfo.InvariantCulture)
                + " requested visible width="
                + requestedVisibleWidth.ToString("F2", CultureInfo.InvariantCulture)
                + " final visible width="
                + finalVisibleWidth.ToString("F2", CultureInfo.InvariantCulture)
                + " visible W/H="
                + finalVisibleRatio.ToString("F3", CultureInfo.InvariantCulture)
                + " cap=" + (widthCapApplied ? "yes" : "no")
                + " slope reduction="
                + (slopeReductionApplied ? "yes" : "no")
                + " generic cap="
                + (genericCapApplied ? "YES" : "no");
            // The flag check comes after the assignment so the stored sample keeps updating after
            // the first log line.
            if (_mountainCardDimensionsLogged)
            {
                return;
            }
            _mountainCardDimensionsLogged = true;
            Logger.LogInfo(
                "MOUNTAIN CARD DIMENSIONS | " + _mountainCardDimensionSample);
        }

        /// <summary>
        /// Same pattern as the mountain record: the sample is refreshed each call and logged once.
        /// It also includes the atlas cell used.
        /// </summary>
        private void RecordBlackForestPineDimensions(
            float requestedHeight,
            float finalVisibleHeight,
            float requestedVisibleWidth,
            float finalVisibleWidth,
            float finalVisibleRatio,
            int atlasIndex,
            bool widthCapApplied,
            bool slopeReductionApplied,
            bool genericCapApplied)
        {
            _blackForestPineDimensionSample = "requested height="
                + requestedHeight.ToString("F2", CultureInfo.InvariantCulture)
                + " final visible height="
                + finalVisibleHeight.ToString("F2", CultureInfo.InvariantCulture)
                + " requested visible crown="
                + requestedVisibleWidth.ToString("F2", CultureInfo.InvariantCulture)
                + " final visible crown="
                + finalVisibleWidth.ToString("F2", CultureInfo.InvariantCulture)
                + " visible W/H="
                + finalVisibleRatio.ToString("F3", CultureInfo.InvariantCulture)
                + " pine atlas cell="
                + atlasIndex.ToString()
                + " cap=" + (widthCapApplied ? "yes" : "no")
                + " slope reduction="
                + (slopeReductionApplied ? "yes" : "no")
                + " generic cap accidentally applied="
                + (genericCapApplied ? "YES" : "no");
            if (_blackForestPineDimensionsLogged)
            {
                return;
            }
            _blackForestPineDimensionsLogged = true;
            Logger.LogInfo(
                "BLACK FOREST CARD DIMENSIONS | "
                + _blackForestPineDimensionSample);
        }

        /// <summary>
        /// Tallies an accepted black-forest card per cell, per ring, per tall-pine ring and per
        /// width class. Index and ring are clamped so out-of-range inputs add to the edge buckets
        /// instead of throwing. The width classes use the same thresholds as the support weighting.
        /// </summary>
        private void RecordAcceptedBlackForestAtlasSelection(
            int index,
            ForestRing ring)
        {
            int safeIndex = Mathf.Clamp(index, 0, 3);
            int safeRing = Mathf.Clamp((int)ring, 0, ForestRingCount - 1);
            _blackForestAtlasCellSelections[safeIndex]++;
            _blackForestSelectionsByRing[safeRing]++;
            _blackForestAcceptedCardTotal++;
            if (safeIndex == _blackForestTallPineAtlasIndex)
            {
                _blackForestTallPineSelectionsByRing[safeRing]++;
            }

            float fraction = Mathf.Clamp01(
                _treeAtlasVisibleWidthFraction[safeIndex]);
            if (fraction >= BlackForestBroadCellFractionThreshold)
            {
                _blackForestBroadCellSelections++;
            }
            else if (fraction >= BlackForestStandardCellFractionThreshold)
            {
                _blackForestStandardCellSelections++;
            }
            else
            {
                _blackForestNarrowCellSelections++;
            }
        }

        /// <summary>
        /// Picks the tall-pine cell from cells 0 and 1 only. Scores come from
        /// _treeAtlasVisibleBounds, not the texture's pixels; the texture is only checked for
        /// existence and size. Example: cell 0 with height 0.9 and width 0.3 scores 0.81 / 0.3 =
        /// 2.7, and cell 1 with height 0.7 and width 0.6 scores 0.82, so cell 0 wins.
        /// </summary>
        private void DetectBlackForestTallPineAtlasCell(Texture2D texture)
        {
            // Cell 0 is the result when the texture is missing or the loop throws before any cell
            // has a better score.
            int selectedIndex = 0;
            try
            {
                if (texture == null || texture.width < 2 || texture.height < 2)
                {
                    throw new InvalidOperationException(
                        "mixed tree atlas unavailable");
                }

                float bestScore = float.NegativeInfinity;
                for (int index = 0; index < 2; index++)
                {
                    AtlasVisibleBounds bounds = _treeAtlasVisibleBounds[index];
                    // A width at or below Small is treated as full width, so empty bounds do not
                    // produce a huge score.
                    float width = bounds.WidthFraction > Small
                        ? bounds.WidthFraction
                        : 1f;
                    float height = bounds.HeightFraction;
                    // Height^2/width selects the cell that is tallest relative
                    // to its occupied horizontal extent.
                    float score = height * height / Mathf.Max(0.05f, width);
                    if (score > bestScore)
                    {
                        bestScore = score;
                        selectedIndex = index;
                    }
                }
            }
            catch (Exception error)
            {
                Logger.LogWarning(
                    "Tall-pine atlas detection fell back safely: "
                    + error.Message);
            }

            // The assignment and log run on both the success and exception paths, so the index is
            // set on every call.
            _blackForestTallPineAtlasIndex = selectedIndex;
            Logger.LogInfo(
                "BLACK FOREST TALL PINE ATLAS CELL = "
                + selectedIndex.ToString(CultureInfo.InvariantCulture));
        }

        private int ChooseMountainAtlasIndex(int seed)
        {
            // Weight cells by their squared visible width so near-empty
            // quadrants are rarely chosen.
            float totalWeight = 0f;
            for (int index = 0; index < 4; index++)
            {
                // Example: fractions 1, 0.5, 0.2 and 0 give weights 1, 0.25, 0.05 (0.04 raised by
                // the floor) and 0.05, for a total of 1.35. Cell 0 is then picked about 74% of the
                // time.
                totalWeight += Mathf.Max(
                    0.05f,
                    _mountainAtlasVisibleWidthFraction[index]
                    * _mountainAtlasVisibleWidthFraction[index]);
            }

            // With the 0.05 floor the total is at least 0.2 for finite fractions, so this branch
            // is not reached in that case.
            if (totalWeight <= 0f)
            {
                return 0;
            }

            // XORing with a distinct constant keeps the cell draw separate from the height and
            // ratio hashes on the same seed.
            float draw = Hash01(seed ^ 61417) * totalWeight;
            float accumulated = 0f;
            for (int index = 0; index < 4; index++)
            {
                accumulated += Mathf.Max(
                    0.05f,
                    _mountainAtlasVisibleWidthFraction[index]
                    * _mountainAtlasVisibleWidthFraction[index]);
                if (draw <= accumulated)
                {
                    return index;
                }
            }

            return 3;
        }

        /// <summary>
        /// Starts a full rebuild around the player. It records timing, the anchor and fresh plane
        /// budgets before checking whether custom geometry may render, so these are reset even when
        /// rendering is disabled. It then syncs terrain before forest.
        /// </summary>
        private void BeginRingRebuild(
            Vector3 playerPosition,
            string reason)
        {
            _lastRebuildStartTime = Time.realtimeSinceStartup;
            _rebuildTimingPending = true;
            // Y is zeroed so the anchor reflects only the horizontal position.
            _buildAnchor = new Vector3(
                playerPosition.x,
                0f,
                playerPosition.z);
            _hasBuildAnchor = true;
            // The flag is cleared after the refresh, so one request causes one material update.
            if (_forceImmediateTreeMaterialRefresh)
            {
                ApplyHorizonClarityToCardMaterials();
                _forceImmediateTreeMaterialRefresh = false;
            }
            _lastRebuildReason = reason;
            _nearestForestDensity = 0f;
            // Both budgets are refilled at the start of each full rebuild. The forest-only rebuild
            // does not refill them.
            _remainingTreeCardPlaneBudget = GlobalTreeCardPlaneBudget();
            _remainingCanopyPlaneBudget = GlobalCanopyPlaneBudget();

            // The early return leaves the anchor set and the timing flag pending.
            if (!CanRenderCustomGeometry())
            {
                _status = "Visual geometry disabled: "
                    + _nativeEnvelopeDetails;
                Logger.LogWarning(_status);
                return;
            }

            SyncTerrainTilesIncremental(reason);
            SyncForestTilesIncremental(reason);
            // The status text is composed after both syncs from the last queue-budget status and
            // the forest update reason.
            _status = _lastQueueBudgetStatus + " || Forest "
                + _lastIncrementalUpdateReason;
            Logger.LogInfo(
                _status
                + " Visual exclusion "
                + Mathf.RoundToInt(VisualExclusionRadius())
                + "m. Forest Continuity "
                + Mathf.RoundToInt(ContinuityStart())
                + "-"
                + Mathf.RoundToInt(ContinuityEnd())
                + "m. Provider="
                + (_provider != null ? _provider.ProviderName : "missing")
                + ".");

            // This config entry is dereferenced without a null check.
            if (_forestProofDiagnostic.Value)
            {
                Logger.LogInfo(
                    "Diagnostic map sample at anchor: "
                    + _lastMapAlignmentStatus
                    + ". Queue budgets terrain="
                    + _lastTerrainBudget.ToString()
                    + ", forest="
                    + _lastForestBudget.ToString()
                    + ", preset="
                    + _qualityPreset.Value.ToString()
                    + ".");
            }
        }

        /// <summary>
        /// Needs an anchor from an earlier full rebuild. It re-syncs forest tiles only and keeps
        /// the existing anchor and plane budgets.
        /// </summary>
        private void BeginForestOnlyRebuild(string reason)
        {
            if (!_hasBuildAnchor || !CanRenderCustomGeometry())
            {
                return;
            }

            _lastRebuildStartTime = Time.realtimeSinceStartup;
            _rebuildTimingPending = true;
            _nearestForestDensity = 0f;
            SyncForestTilesIncremental(reason);
            _lastRebuildReason = reason;
        }


        /// <summary>
        /// Maps the quality preset to an extension distance and writes it to config. Without that
        /// config entry nothing happens, and no preset is recorded either. Custom is recorded but
        /// writes nothing.
        /// </summary>
        private void ApplyQuickPresetIfChanged()
        {
            QualityPreset preset = _qualityPreset.Value;
            if (_newHorizonsExtensionDistance == null)
            {
                return;
            }

            if (preset == QualityPreset.Custom)
            {
                _lastAppliedQualityPreset = preset;
                return;
            }

            PresetRuntimeProfile profile = ProfileForPreset(preset);
            if (profile == null)
            {
                return;
            }

            // A world-maximum profile asks for the valid forest range minus the native treeline
            // handoff, floored at 0. Either source is then clamped to 0-30000.
            float requested = profile.UseWorldMaximum
                ? Mathf.Max(
                    0f,
                    ValidForestRange() - NativeTreelineHandoff())
                : profile.ExtensionDistance;
            requested = Mathf.Clamp(requested, 0f, 30000f);

            // The first call has no recorded preset and so counts as a change.
            bool presetChanged = !_lastAppliedQualityPreset.HasValue
                || _lastAppliedQualityPreset.Value != preset;
            _lastAppliedQualityPreset = preset;

            // The value is rewritten on a preset change, or when the stored distance has drifted
            // from the request by more than the TreeCardMeshBottomSink tolerance.
            if (presetChanged
                || Mathf.Abs(_newHorizonsExtensionDistance.Value - requested)
                > TreeCardMeshBottomSink)
            {
                _newHorizonsExtensionDistance.Value = requested;
                Logger.LogInfo(
                    "Quality preset "
                    + preset.ToString()
                    + " enforced exact Extension E/capacity workload values; E = "
                    + Mathf.RoundToInt(requested).ToString()
                    + "m.");
            }
        }

        private void ApplyTreeCardDensityPresetIfChanged()
        {
            if (_treeCardDensityPreset == null)
            {
                return;
            }

            TreeCardDensityPreset preset = _treeCardDensityPreset.Value;
            // With auto-match on, the density preset follows the quality preset, and a null
            // quality preset falls back to High. Manual values kept at startup stay until the
            // quality preset moves from the one it had then.
            QualityPreset quality = _qualityPreset != null ? _qualityPreset.Value : QualityPreset.High;
            if (_autoMatchTreeDensityToQualityPreset != null
                && _autoMatchTreeDensityToQualityPreset.Value
                && (!_manualTreeCardValuesPreserved || quality != _qualityPresetAtStartup))
            {
                preset = TreeDensityPresetForQuality(quality);
                if (_treeCardDensityPreset.Value != preset)
                {
                    _treeCardDensityPreset.Value = preset;
                }
            }
            // The Custom preset yields a null profile, which suppresses the value writes further
            // down.
            TreeCardDensityProfile expectedProfile = TreeDensityProfileForPreset(preset);

            // The first call only initialises state: it records the startup quality, decides
            // whether manual values are kept, and returns without writing profile values.
            if (!_treeDensityPresetInitialized)
            {
                _treeDensityPresetInitialized = true;
                _qualityPresetAtStartup = quality;
                // A missing preserve setting counts as preserving.
                bool preserveManualValues = _preserveExistingManualTreeCardValues == null
                    || _preserveExistingManualTreeCardValues.Value;
                if (preserveManualValues
                    && preset == TreeCardDensityPreset.Custom)
                {
                    _manualTreeCardValuesPreserved = true;
                }
                // When the current values differ from the expected named profile, the preset is
                // switched to Custom so a startup preset cannot overwrite hand-tuned values.
                if (preserveManualValues
                    && expectedProfile != null
                    && !TreeDensityValuesMatch(expectedProfile))
                {
                    _treeCardDensityPreset.Value = TreeCardDensityPreset.Custom;
                    preset = TreeCardDensityPreset.Custom;
                    expectedProfile = null;
                    _manualTreeCardValuesPreserved = true;
                    Logger.LogInfo(
                        "Existing manual tree-card values preserved; Tree Card Density Preset set to Custom. Select a named density preset explicitly to replace them.");
                }

                _lastAppliedTreeCardDensityPreset = preset;
                ValidateGoldenHighTreeCardProfile();
                return;
            }

            // An unchanged preset writes nothing, so manual edits made under a named preset are
            // not reset on later calls.
            if (_lastAppliedTreeCardDensityPreset.HasValue
                && _lastAppliedTreeCardDensityPreset.Value == preset)
            {
                ValidateGoldenHighTreeCardProfile();
                return;
            }

            _lastAppliedTreeCardDensityPreset = preset;
            // A switch to Custom is recorded, but the existing values stay as they are.
            if (expectedProfile == null)
            {
                return;
            }

            ApplyTreeDensityProfile(expectedProfile);
            // Once a named profile is written, later quality changes can drive auto-match again.
            _manualTreeCardValuesPreserved = false;
            Logger.LogInfo(
                "Tree Card Density Preset "
                + preset.ToString()
                + " explicitly applied.");
            ValidateGoldenHighTreeCardProfile();
        }

        /// <summary>
        /// Maps one-to-one by name, except that Horizon maps to Extreme and any unlisted quality
        /// maps to Custom.
        /// </summary>
        private static TreeCardDensityPreset TreeDensityPresetForQuality(QualityPreset quality)
        {
            switch (quality)
            {
                case QualityPreset.VeryLow:
                    return TreeCardDensityPreset.VeryLow;
                case QualityPreset.Low:
                    return TreeCardDensityPreset.Low;
                case QualityPreset.Balanced:
                    return TreeCardDensityPreset.Balanced;
                case QualityPreset.Medium:
                    return TreeCardDensityPreset.Medium;
                case QualityPreset.High:
                    return TreeCardDensityPreset.High;
                case QualityPreset.Ultra:
                    return TreeCardDensityPreset.Ultra;
                case QualityPreset.Horizon:
                    return TreeCardDensityPreset.Extreme;
                default:
                    return TreeCardDensityPreset.Custom;
            }
        }

        /// <summary>
        /// Custom has no profile, High returns the golden profile itself, and every other preset
        /// scales the golden profile by a factor. VeryLow and Extreme take their factors from
        /// shared named constants.
        /// </summary>
        private static TreeCardDensityProfile TreeDensityProfileForPreset(
            TreeCardDensityPreset preset)
        {
            if (preset == TreeCardDensityPreset.Custom)
            {
                return null;
            }

            if (preset == TreeCardDensityPreset.High)
            {
                return GoldenHighDensityProfile;
            }

            float factor;
            switch (preset)
            {
                case TreeCardDensityPreset.VeryLow:
                    factor = BlackForestStandardCellFractionThreshold;
                    break;
                case TreeCardDensityPreset.Low:
                    factor = 0.5f;
                    break;
                case TreeCardDensityPreset.Balanced:
                    factor = 0.68f;
                    break;
                case TreeCardDensityPreset.Medium:
                    factor = 0.84f;
                    break;
                case TreeCardDensityPreset.Ultra:
                    factor = 1.18f;
                    break;
                case TreeCardDensityPreset.Extreme:
                    factor = GoldenMountainSupportHeightMultiplier;
                    break;
                default:
                    factor = 1f;
                    break;
            }

            return ScaleGoldenHighDensityProfile(preset, factor);
        }

        /// <summary>
        /// Count fields are rounded and floored at 64 candidates, 1 cluster and 2 tree planes. The
        /// density threshold falls linearly from 0.035 at factor 0 to 0 at factor 1 and above.
        /// Coverage and near/mid retention scale by min(1, factor + offset), so they shrink less
        /// than the factor and cannot exceed the golden value. Example factor 0.5: threshold
        /// 0.0175, black-forest coverage × 0.75, mid retention × 0.65, far retention × 0.5.
        /// </summary>
        private static TreeCardDensityProfile ScaleGoldenHighDensityProfile(
            TreeCardDensityPreset preset,
            float factor)
        {
            return new TreeCardDensityProfile
            {
                Preset = preset,
                ClusterCellSize = GoldenBlackForestSupportMaximumWidth,
                DensityThreshold = Mathf.Lerp(
                    0.035f,
                    0f,
                    Mathf.Clamp01(factor)),
                DensityMultiplier = GoldenHighDensityProfile.DensityMultiplier * factor,
                CandidateTotal = Mathf.Max(
                    64,
                    Mathf.RoundToInt(
                        GoldenHighDensityProfile.CandidateTotal * factor)),
                CandidateStep = 48,
                MaximumClusters = Mathf.Max(
                    1,
                    Mathf.RoundToInt(
                        GoldenHighDensityProfile.MaximumClusters * factor)),
                MaximumTreePlanes = Mathf.Max(
                    2,
                    Mathf.RoundToInt(
                        GoldenHighDensityProfile.MaximumTreePlanes * factor)),
                MeadowsCoverage = Mathf.Clamp01(
                    GoldenHighDensityProfile.MeadowsCoverage
                    * Mathf.Min(1f, factor + DefaultPlainsContinuousCoverage)),
                BlackForestCoverage = Mathf.Clamp01(
                    GoldenHighDensityProfile.BlackForestCoverage
                    * Mathf.Min(1f, factor + 0.25f)),
                NearRetention = Mathf.Clamp01(
                    GoldenHighDensityProfile.NearRetention
                    * Mathf.Min(1f, factor + DefaultPlainsContinuousCoverage)),
                MidRetention = Mathf.Clamp01(
                    GoldenHighDensityProfile.MidRetention
                    * Mathf.Min(1f, factor + 0.15f)),
                FarRetention = Mathf.Clamp01(
                    GoldenHighDensityProfile.FarRetention * factor),
                HorizonRetention = Mathf.Clamp01(
                    GoldenHighDensityProfile.HorizonRetention * factor),
                HandoffGap = GoldenHighDensityProfile.HandoffGap,
                NearGap = GoldenHighDensityProfile.NearGap,
                MidGap = GoldenHighDensityProfile.MidGap,
                FarGap = GoldenHighDensityProfile.FarGap,
                HorizonGap = GoldenHighDensityProfile.HorizonGap,
                GlobalDistributedDensity = GoldenHighDensityProfile.GlobalDistributedDensity * factor,
                BlackForestDistributedDensity = GoldenHighDensityProfile.BlackForestDistributedDensity * factor,
                MeadowsDistributedDensity = GoldenHighDensityProfile.MeadowsDistributedDensity * factor,
                MountainDistributedDensity = GoldenHighDensityProfile.MountainDistributedDensity * factor,
                PlainsDistributedDensity = GoldenHighDensityProfile.PlainsDistributedDensity * factor,
                HardRejectSlope = GoldenHighDensityProfile.HardRejectSlope,
            };
        }
    }
}
