/*
 * Builds, checks and places the forest's billboard-card geometry. Biome flags pick the atlas
 * index, material bucket and card kind, and a nearby same-family search can move a card that
 * failed on its first spot. A placement result that has been validated and ground-locked must pass
 * TryGetGuardedMeshBase before any add method may append vertices, UVs and triangles to the
 * caller's lists. EnforceNoPostLockLift stops that result's base from being raised again.
 * CreateMesh then turns the finished lists into a Unity mesh and rejects non-finite or empty
 * output. Every step updates shared instance counters, which feed the per-epoch grounding report
 * and the debug logs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace TelbeVex
{
    public sealed partial class TelbeVexPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Logs the grounding result at most once per epoch. It does so only when the diagnostic
        /// epoch matches the current generation epoch, at least one mesh has been checked, and
        /// every build, add, coverage-repair and ring-repair queue is empty.
        /// </summary>
        private void TryReportPostMeshGroundingEpochCompletion()
        {
            // Diagnostics gathered for an older generation epoch are never reported against the
            // current one.
            if (_postMeshDiagnosticEpoch != _forestGenerationEpoch)
            {
                return;
            }

            if (_postMeshEpochCompletionLogged)
            {
                return;
            }

            // Without this check, an epoch with no meshes checked yet would report OK before any
            // work happened.
            if (_postMeshEpochMeshesChecked <= 0)
            {
                return;
            }

            // Any pending build, add job or coverage repair could still check more meshes and
            // change the violation count.
            if (_activeForestBuild != null || _forestAddQueue.Count > 0 || _forestAddJobsByKey.Count > 0 || _coverageRepairQueue.Count > 0)
            {
                return;
            }

            for (int r = 0; r < _ringRepairJobsPending.Length; r++)
            {
                if (_ringRepairJobsPending[r] > 0)
                {
                    return;
                }
            }

            // The flag is set before logging, so every later call in this epoch returns at the
            // second check.
            _postMeshEpochCompletionLogged = true;
            if (_postMeshEpochUnresolvedViolations == 0)
            {
                Logger.LogInfo("POST-MESH GROUNDING VALIDATION OK");
            }
            else
            {
                Logger.LogWarning("POST-MESH GROUNDING VALIDATION COMPLETED WITH " + _postMeshEpochUnresolvedViolations + " UNRESOLVED VIOLATIONS");
            }
        }

        /// <summary>
        /// Returns null when the input is empty, when any vertex is non-finite, or when the built
        /// mesh has no triangles or has non-finite or zero-size bounds. Each rejection except empty
        /// input updates the rejection counter and the last violation detail. Callers must handle
        /// null.
        /// </summary>
        private Mesh CreateMesh(string name, List<Vector3> vertices, List<Vector2> uvs, List<int> triangles)
        {
            // Empty input returns null quietly, without counting as a rejection.
            if (triangles == null || triangles.Count == 0 || vertices == null || vertices.Count == 0)
            {
                return null;
            }

            // The scan stops at the first NaN or infinite component, and the detail message
            // records that vertex index.
            for (int i = 0; i < vertices.Count; i++)
            {
                Vector3 v = vertices[i];
                if (float.IsNaN(v.x) || float.IsNaN(v.y) || float.IsNaN(v.z) || float.IsInfinity(v.x) || float.IsInfinity(v.y) || float.IsInfinity(v.z))
                {
                    _forestMeshesRejectedInvalid++;
                    _forestMeshValidationOk = false;
                    _forestMeshValidationViolationDetail = name + ": non-finite vertex at index " + i;
                    Logger.LogWarning("[New Horizons Treelines] FOREST MESH OUTPUT VIOLATION: " + _forestMeshValidationViolationDetail);
                    return null;
                }
            }

            Mesh mesh = new Mesh();
            mesh.name = name;
            // A 16-bit index buffer can address at most 65535 vertices, so larger vertex lists
            // switch to 32-bit indices.
            if (vertices.Count > 65000)
            {
                mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            }
            mesh.SetVertices(vertices);
            // UVs are applied only when there is exactly one per vertex. Otherwise the mesh gets
            // no UV channel rather than failing.
            if (uvs != null && uvs.Count == vertices.Count)
            {
                mesh.SetUVs(0, uvs);
            }
            mesh.SetTriangles(triangles, 0, true);
            // A case-insensitive substring test on the mesh name decides atlas handling. For
            // example, any name containing "canopy" in any casing matches.
            bool forCanopyOrTreeAtlas = name.IndexOf("Tree", System.StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("Canopy", System.StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("Mountain", System.StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("Swamp", System.StringComparison.OrdinalIgnoreCase) >= 0;
            // A null setting counts as enabled. Every vertex gets an up normal and a +x tangent
            // with w = 1, in place of normals computed from the triangles.
            if (forCanopyOrTreeAtlas && (_useNeutralAtlasNormals == null || _useNeutralAtlasNormals.Value))
            {
                Vector3[] atlasNormals = new Vector3[vertices.Count];
                Vector4[] atlasTangents = new Vector4[vertices.Count];
                for (int i = 0; i < atlasNormals.Length; i++)
                {
                    atlasNormals[i] = Vector3.up;
                    atlasTangents[i] = new Vector4(1f, 0f, 0f, 1f);
                }
                mesh.normals = atlasNormals;
                mesh.tangents = atlasTangents;
            }
            else
            {
                mesh.RecalculateNormals();
            }
            mesh.RecalculateBounds();

            // This runs for every atlas mesh, including ones whose normals were recalculated. Any
            // normal whose magnitude is below TreeCardMeshBottomSink is counted as zero-length.
            if (forCanopyOrTreeAtlas)
            {
                Vector3[] written = mesh.normals;
                float minMag = float.MaxValue;
                long zeroCount = 0;
                for (int nm = 0; nm < written.Length; nm++)
                {
                    float mg = written[nm].magnitude;
                    if (mg < minMag)
                    {
                        minMag = mg;
                    }
                    if (mg < TreeCardMeshBottomSink)
                    {
                        zeroCount++;
                    }
                }
                // minMag keeps float.MaxValue only when the mesh has no normals, so the running
                // minimum is left untouched in that case.
                if (minMag != float.MaxValue)
                {
                    _atlasMeshMinimumNormalMagnitude = Mathf.Min(_atlasMeshMinimumNormalMagnitude, minMag);
                }
                _atlasMeshZeroLengthNormals += zeroCount;
                // Zero-length normals mark validation as failed, but the mesh is still returned
                // and counted as validated.
                if (zeroCount > 0)
                {
                    _forestMeshValidationOk = false;
                    _forestMeshValidationViolationDetail = name + ": " + zeroCount + " zero/near-zero atlas normals";
                    Logger.LogWarning("[New Horizons Treelines] ATLAS NORMAL VIOLATION: " + _forestMeshValidationViolationDetail);
                }
            }

            Bounds b = mesh.bounds;
            bool finiteBounds = !float.IsNaN(b.size.x) && !float.IsInfinity(b.size.x)
                && !float.IsNaN(b.size.y) && !float.IsInfinity(b.size.y)
                && !float.IsNaN(b.size.z) && !float.IsInfinity(b.size.z);
            // Requires a squared bounds size above 1e-7. For example, if every vertex sits on one
            // point the size is zero, so the mesh is rejected.
            bool nonZeroBounds = b.size.sqrMagnitude > 0.0000001f;
            if (mesh.vertexCount <= 0 || mesh.triangles.Length == 0 || !finiteBounds || !nonZeroBounds)
            {
                _forestMeshesRejectedInvalid++;
                _forestMeshValidationOk = false;
                _forestMeshValidationViolationDetail = name + ": vertices=" + mesh.vertexCount + " triIndices=" + mesh.triangles.Length + " boundsFinite=" + finiteBounds + " boundsNonZero=" + nonZeroBounds;
                Logger.LogWarning("[New Horizons Treelines] FOREST MESH OUTPUT VIOLATION: " + _forestMeshValidationViolationDetail);
                // The rejected mesh is destroyed because it is never handed back, so the native
                // mesh object does not linger.
                UnityEngine.Object.Destroy(mesh);
                return null;
            }
            _forestMeshesValidated++;
            return mesh;
        }

        /// <summary>
        /// Flags are tested in a fixed order, so a mask holding both BlackForest and Swamp yields
        /// 0. Any mask matching none of the listed flags, such as Meadows, picks 2 or 1 from Hash01
        /// of the seed XOR 4343 compared with BlackForestBroadCellFractionThreshold. That choice
        /// depends only on the seed.
        /// </summary>
        private static int ChooseTreeAtlasIndex(Heightmap.Biome biome, int seed)
        {
            if ((biome & Heightmap.Biome.BlackForest) != 0 || (biome & Heightmap.Biome.Mountain) != 0 || (biome & Heightmap.Biome.DeepNorth) != 0)
            {
                return 0;
            }

            if ((biome & Heightmap.Biome.Swamp) != 0 || (biome & Heightmap.Biome.Plains) != 0)
            {
                return 3;
            }

            return Hash01(seed ^ 4343) < BlackForestBroadCellFractionThreshold ? 2 : 1;
        }

        /// <summary>
        /// The mountain material, then the swamp material, takes precedence, the same order
        /// GetCardBucket uses. A mountain biome with no mountain material falls back to the general
        /// tree-card material.
        /// </summary>
        private bool HasTreeCardMaterialForBiome(Heightmap.Biome biome)
        {
            if (IsMountainBiome(biome) && _mountainBiomeCardMaterial != null)
            {
                return true;
            }
            if (IsSwampBiome(biome) && _swampBiomeCardMaterial != null)
            {
                return true;
            }
            return _treeCardMaterial != null;
        }

        /// <summary>
        /// Uses the same precedence as the tree-card check, but the fallback is the canopy
        /// material.
        /// </summary>
        private bool HasCanopyCardMaterialForBiome(Heightmap.Biome biome)
        {
            if (IsMountainBiome(biome) && _mountainBiomeCardMaterial != null)
            {
                return true;
            }
            if (IsSwampBiome(biome) && _swampBiomeCardMaterial != null)
            {
                return true;
            }
            return _canopyCardMaterial != null;
        }

        /// <summary>
        /// Picks which caller-owned list triple receives a card's geometry. The out parameters
        /// refer to the caller's lists themselves, so appends land directly in that bucket. The
        /// precedence matches HasTreeCardMaterialForBiome, so geometry only goes to a biome bucket
        /// whose material exists.
        /// </summary>
        private void GetCardBucket(
            Heightmap.Biome biome,
            List<Vector3> mixedVertices,
            List<Vector2> mixedUvs,
            List<int> mixedTriangles,
            List<Vector3> mountainVertices,
            List<Vector2> mountainUvs,
            List<int> mountainTriangles,
            List<Vector3> swampVertices,
            List<Vector2> swampUvs,
            List<int> swampTriangles,
            out List<Vector3> targetVertices,
            out List<Vector2> targetUvs,
            out List<int> targetTriangles)
        {
            if (IsMountainBiome(biome) && _mountainBiomeCardMaterial != null)
            {
                targetVertices = mountainVertices;
                targetUvs = mountainUvs;
                targetTriangles = mountainTriangles;
                return;
            }

            if (IsSwampBiome(biome) && _swampBiomeCardMaterial != null)
            {
                targetVertices = swampVertices;
                targetUvs = swampUvs;
                targetTriangles = swampTriangles;
                return;
            }

            targetVertices = mixedVertices;
            targetUvs = mixedUvs;
            targetTriangles = mixedTriangles;
        }

        private static bool IsMountainBiome(Heightmap.Biome biome)
        {
            // DeepNorth is treated as mountain everywhere this helper is used.
            return (biome & Heightmap.Biome.Mountain) != 0 || (biome & Heightmap.Biome.DeepNorth) != 0;
        }

        private static ForestPlacementKind CardPlacementKindForBiome(Heightmap.Biome biome)
        {
            // Swamp, mountain, DeepNorth and Plains cards are BiomeCard. Everything else,
            // including BlackForest and Meadows, is TreeCard.
            if ((biome & Heightmap.Biome.Swamp) != 0 || (biome & Heightmap.Biome.Mountain) != 0 || (biome & Heightmap.Biome.DeepNorth) != 0 || (biome & Heightmap.Biome.Plains) != 0)
            {
                return ForestPlacementKind.BiomeCard;
            }

            return ForestPlacementKind.TreeCard;
        }

        /// <summary>
        /// Unlike the tree atlas, Swamp maps to 2 and Plains to 3. Other biomes choose between 2
        /// and 1 from the seed XOR 5153 against a fixed 0.50 split.
        /// </summary>
        private static int ChooseCanopyAtlasIndex(Heightmap.Biome biome, int seed)
        {
            if ((biome & Heightmap.Biome.BlackForest) != 0 || (biome & Heightmap.Biome.Mountain) != 0 || (biome & Heightmap.Biome.DeepNorth) != 0)
            {
                return 0;
            }

            if ((biome & Heightmap.Biome.Swamp) != 0)
            {
                return 2;
            }

            if ((biome & Heightmap.Biome.Plains) != 0)
            {
                return 3;
            }

            return Hash01(seed ^ 5153) < 0.50f ? 2 : 1;
        }

        /// <summary>
        /// The first family flag found in either mask decides the result: both masks must contain
        /// it. For example, original Meadows and candidate BlackForest|Meadows gives false, because
        /// BlackForest is checked first and only the candidate has it. Masks with none of the
        /// listed flags fall back to exact equality.
        /// </summary>
        private static bool SameForestBiomeFamily(Heightmap.Biome original, Heightmap.Biome candidate)
        {
            Heightmap.Biome[] families = {
                Heightmap.Biome.BlackForest, Heightmap.Biome.Meadows, Heightmap.Biome.Swamp,
                Heightmap.Biome.Mountain, Heightmap.Biome.Plains, Heightmap.Biome.Mistlands,
                Heightmap.Biome.AshLands, Heightmap.Biome.DeepNorth
            };

            for (int i = 0; i < families.Length; i++)
            {
                bool originalMatches = (original & families[i]) != 0;
                bool candidateMatches = (candidate & families[i]) != 0;
                if (originalMatches || candidateMatches)
                {
                    return originalMatches && candidateMatches;
                }
            }
            return original == candidate;
        }

        /// <summary>
        /// Outputs start as the original position with an Invalid result, so a false return leaves
        /// callers with the original coordinates. The search is off when disabled in config, when
        /// the provider is missing or not ready, or when the biome is swamp. Among candidates that
        /// pass every filter and ValidateAndLockCardToVisibleGround, the highest score wins.
        /// </summary>
        private bool TryRecoverTreeCardOnNearbySameBiomeLand(Heightmap.Biome originalBiome, float originalX, float originalZ, float width, float height, int seed, ForestPlacementKind kind, out float recoveredX, out float recoveredZ, out float recoveredDistance, out WorldSurfaceSample recoveredSample, out PlacementValidationResult recoveredValidation, float radiusOverride = -1f, int attemptsOverride = -1)
        {
            recoveredX = originalX;
            recoveredZ = originalZ;
            recoveredDistance = FlatDistance(originalX, originalZ, _buildAnchor.x, _buildAnchor.z);
            recoveredSample = default(WorldSurfaceSample);
            recoveredValidation = PlacementValidationResult.Invalid(kind, GroundRejectReason.Other);
            if (_enableCoastalLandRecovery != null && !_enableCoastalLandRecovery.Value)
            {
                return false;
            }
            if (_provider == null || !_provider.IsReady || IsSwampBiome(originalBiome))
            {
                return false;
            }

            _coastalLandRecoverySearches++;
            // Overrides are clamped to 4–128 attempts and 8–160 radius, config values to 4–64 and
            // 8–80, and the fallbacks are 24 and 36. For example, an override of 200 attempts
            // becomes 128.
            int attempts = attemptsOverride > 0
                ? Mathf.Clamp(attemptsOverride, 4, 128)
                : (_coastalLandRecoveryAttempts != null ? Mathf.Clamp(_coastalLandRecoveryAttempts.Value, 4, 64) : 24);
            float maxRadius = radiusOverride > 0f
                ? Mathf.Clamp(radiusOverride, 8f, 160f)
                : (_coastalLandRecoveryRadius != null ? Mathf.Clamp(_coastalLandRecoveryRadius.Value, 8f, 80f) : 36f);
            float seedAngle = Hash01(seed ^ 19793) * Mathf.PI * 2f;
            bool found = false;
            float bestScore = float.NegativeInfinity;

            // The radius grows with the square root of (i+1)/attempts, and the angle advances by a
            // fixed step from a seed-derived start, so samples spiral outward. With 24 attempts
            // and a radius of 36, the first sample lies at about 7.35 and the last at 36.
            for (int i = 0; i < attempts; i++)
            {
                float fraction = (i + 1f) / attempts;
                float radius = maxRadius * Mathf.Sqrt(fraction);
                float angle = seedAngle + i * 2.39996322f;
                float x = originalX + Mathf.Cos(angle) * radius;
                float z = originalZ + Mathf.Sin(angle) * radius;
                WorldSurfaceSample sample;
                if (!InsideWorld(x, z) || !_provider.TrySample(x, z, out sample) || !sample.Valid)
                {
                    continue;
                }
                // Rejects water, ocean-flagged, other-family, unsupported and too-steep spots
                // before the costlier validation runs.
                if (sample.IsWaterOrOcean || (sample.Biome & Heightmap.Biome.Ocean) != 0 || !SameForestBiomeFamily(originalBiome, sample.Biome) || !CandidateSurfaceSupported(sample) || sample.SlopeDegrees >= BiomeMaxSlope(sample.Biome))
                {
                    continue;
                }

                float distance = FlatDistance(x, z, _buildAnchor.x, _buildAnchor.z);
                // The moved card must still sit inside the continuity distance band from the build
                // anchor, with its edge outside the forest exclusion.
                if (distance < ContinuityStart() || distance > ContinuityEnd() || !CardEdgeOutsideForestExclusion(x, z, width))
                {
                    continue;
                }
                PlacementValidationResult validated;
                if (!ValidateAndLockCardToVisibleGround(sample.Biome, x, z, width, height, distance, kind, out validated))
                {
                    continue;
                }

                // Score is 2 × density, minus the normalized radius ×
                // GoldenMountainSupportMinimumRatio, minus 0.25 × the normalized slope. For
                // example, density 0.5, radius 18 of 36 and slope 10 of 40 give 1.0 − 0.5 × ratio
                // − 0.0625. Because the comparison is strict, ties keep the earlier sample.
                float density = Mathf.Clamp01(sample.ForestDensity * ForestDensityMultiplier());
                float distancePenalty = radius / Mathf.Max(1f, maxRadius);
                // Mathf.Max(1, …) keeps the divisor at least 1 even when a biome's maximum slope
                // is below 1.
                float slopePenalty = Mathf.Clamp01(sample.SlopeDegrees / Mathf.Max(1f, BiomeMaxSlope(sample.Biome)));
                float score = density * 2f - distancePenalty * GoldenMountainSupportMinimumRatio - slopePenalty * 0.25f;
                if (!found || score > bestScore)
                {
                    found = true;
                    bestScore = score;
                    recoveredX = x;
                    recoveredZ = z;
                    recoveredDistance = distance;
                    recoveredSample = sample;
                    recoveredValidation = validated;
                }
            }

            if (found)
            {
                _coastalLandRecoveryAccepted++;
            }

            return found;
        }

        private bool ShouldUseFarSinglePlaneLod(float distance, ViewFacingForestOverloadState geometryState)
        {
            // Handoff and Near cards always keep crossed planes; mid-ring cards use a single plane
            // only under a hard overload at 1200 units or more.
            ForestRing ring = RingForDistance(distance);
            if (ring == ForestRing.Handoff || ring == ForestRing.Near)
            {
                return false;
            }

            if (ring == ForestRing.Mid)
            {
                // The guard must also be marked safety-valid and enabled. Soft overload never
                // switches Mid cards.
                return _viewFacingForestOverloadGuardSafetyValid && _enableViewFacingForestOverloadGuard != null && _enableViewFacingForestOverloadGuard.Value && geometryState == ViewFacingForestOverloadState.Hard && distance >= 1200f;
            }

            // For Far and Horizon, an enabled and safety-valid guard in any non-Normal state
            // forces one plane at any distance. Otherwise the LOD setting must be on and the
            // distance must reach the ring's start distance, which defaults to 1400 or 2600 when
            // unset. Any other ring returns false.
            bool farConfigEnabled = _enableFarSinglePlaneLod != null && _enableFarSinglePlaneLod.Value;
            bool geometryAllows = _viewFacingForestOverloadGuardSafetyValid && _enableViewFacingForestOverloadGuard != null && _enableViewFacingForestOverloadGuard.Value && geometryState != ViewFacingForestOverloadState.Normal;

            if (ring == ForestRing.Far)
            {
                if (geometryAllows)
                {
                    return true;
                }
                if (!farConfigEnabled)
                {
                    return false;
                }
                return distance >= (_farSinglePlaneLodStartDistance != null ? _farSinglePlaneLodStartDistance.Value : 1400f);
            }

            if (ring == ForestRing.Horizon)
            {
                if (geometryAllows)
                {
                    return true;
                }
                if (!farConfigEnabled)
                {
                    return false;
                }
                return distance >= (_horizonSinglePlaneLodStartDistance != null ? _horizonSinglePlaneLodStartDistance.Value : 2600f);
            }

            return false;
        }

        /// <summary>
        /// Returns the direction from the card to the anchor, turned a quarter turn. For example,
        /// an anchor straight along +x gives atan2(0, dx) + π/2 = π/2. When the squared distance is
        /// below TreeCardMeshBottomSink, the direction is undefined, so the fallback angle is used.
        /// </summary>
        private float PlayerReferenceFacingPlaneAngle(float x, float z, float fallbackAngle)
        {
            float dx = _buildAnchor.x - x;
            float dz = _buildAnchor.z - z;
            if (dx * dx + dz * dz < TreeCardMeshBottomSink)
            {
                return fallbackAngle;
            }
            return Mathf.Atan2(dz, dx) + Mathf.PI * 0.5f;
        }

        /// <summary>
        /// Tries the single-plane LOD first, and falls through to the crossed path if the anchor,
        /// guard or add step fails. The planes argument only sets goldenBudgetPlanes, which is
        /// clamp(planes, 1, 3) capped by the output maximum. The return value is the number of
        /// planes actually added.
        /// </summary>
        private int AddValidatedCrossedAtlasCards(
            List<Vector3> vertices,
            List<Vector2> uvs,
            List<int> triangles,
            float x,
            PlacementValidationResult validation,
            float requestedBaseY,
            float z,
            float width,
            float height,
            float angle,
            int atlasIndex,
            int planes,
            ForestPlacementKind kind,
            Heightmap.Biome biome,
            float distance,
            int maximumOutputPlanes,
            ViewFacingForestOverloadState geometryState,
            out int goldenBudgetPlanes,
            out bool singlePlaneLodUsed)
        {
            int goldenPlanes = Mathf.Clamp(planes, 1, 3);
            int maximumPlanes = Mathf.Max(1, maximumOutputPlanes);
            goldenBudgetPlanes = 0;
            singlePlaneLodUsed = false;

            if (ShouldUseFarSinglePlaneLod(distance, geometryState))
            {
                float viewFlatAngle = PlayerReferenceFacingPlaneAngle(x, z, angle);
                PlacementValidationResult singleValidation = validation;
                // The trunk anchor is validated only when RootAnchorApplies. Otherwise the
                // placement's own validation goes straight to the guard.
                if (!RootAnchorApplies(kind, biome) || ValidateAndLockTrunkAnchor(ref singleValidation, biome, x, z, width, height, viewFlatAngle, distance, kind))
                {
                    float singleBaseY;
                    if (TryGetGuardedMeshBase(singleValidation, requestedBaseY, kind, atlasCard: true, out singleBaseY))
                    {
                        int singleAdded = TryAddAtlasCard(vertices, uvs, triangles, x, singleValidation, singleBaseY, z, width, height, viewFlatAngle, atlasIndex, kind, biome, true, maximumPlanes);
                        if (singleAdded > 0)
                        {
                            goldenBudgetPlanes = Mathf.Min(goldenPlanes, maximumPlanes);
                            singlePlaneLodUsed = true;
                            _farLodLogicalCards++;
                            _farLodSinglePlaneCardsRendered++;
                            // Each plane not drawn counts as two triangles avoided. For example, a
                            // budget of 3 with 1 plane added gives 4 triangles, and an area
                            // avoided of 2 × visible width × height.
                            _farLodTrianglesAvoided += System.Math.Max(0, goldenBudgetPlanes - singleAdded) * 2L;
                            AtlasVisibleBounds singleBounds = VisibleBoundsForCard(kind, biome, atlasIndex);
                            float singleVisibleWidth = width * singleBounds.WidthFraction;
                            _farLodAlphaTestedAreaAvoided += System.Math.Max(0, goldenBudgetPlanes - singleAdded) * singleVisibleWidth * height;
                            // The single-plane path logs the atlas-visible width, while the
                            // crossed path logs the full card width.
                            RecordDebugCardBase(kind, x, singleBaseY, z, singleVisibleWidth, height);
                            return singleAdded;
                        }
                    }
                }
            }

            int renderedPlanes = 0;
            bool renderedAny = false;
            int crossedPlaneCount = 2;
            // The budget is at least 2, so both crossed planes can be tried even when
            // maximumOutputPlanes is 1.
            int crossedPlaneBudget = Mathf.Max(2, maximumPlanes);
            for (int plane = 0; plane < crossedPlaneCount && renderedPlanes < crossedPlaneBudget; plane++)
            {
                // The two planes are a quarter turn apart. A plane whose trunk anchor or guard
                // fails is skipped, so a crossed card can render with only one plane.
                float planeAngle = angle + plane * Mathf.PI * 0.5f;
                PlacementValidationResult planeValidation = validation;
                if (RootAnchorApplies(kind, biome) && !ValidateAndLockTrunkAnchor(ref planeValidation, biome, x, z, width, height, planeAngle, distance, kind))
                {
                    continue;
                }

                float planeBaseY;
                if (!TryGetGuardedMeshBase(planeValidation, requestedBaseY, kind, atlasCard: true, out planeBaseY))
                {
                    continue;
                }

                // Only the first successful plane passes true for the flag, and each call gets
                // only the planes still left in the budget.
                int added = TryAddAtlasCard(vertices, uvs, triangles, x, planeValidation, planeBaseY, z, width, height, planeAngle, atlasIndex, kind, biome, !renderedAny, crossedPlaneBudget - renderedPlanes);
                if (added > 0)
                {
                    renderedPlanes += added;
                    renderedAny = true;
                    RecordDebugCardBase(kind, x, planeBaseY, z, width, height);
                }
            }
            // A card with no rendered planes reports a zero budget and is left out of the far-LOD
            // card counters.
            goldenBudgetPlanes = renderedPlanes > 0 ? Mathf.Min(goldenPlanes, maximumPlanes) : 0;
            if (renderedPlanes > 0)
            {
                _farLodLogicalCards++;
                _farLodCrossedCardsRendered++;
            }
            return renderedPlanes;
        }

        /// <summary>
        /// Adds one plane at the given angle, with no LOD choice and no far-LOD counters. It
        /// returns 0 when the trunk anchor or the mesh guard rejects the placement.
        /// </summary>
        private int AddValidatedAtlasCard(
            List<Vector3> vertices,
            List<Vector2> uvs,
            List<int> triangles,
            float x,
            PlacementValidationResult validation,
            float requestedBaseY,
            float z,
            float width,
            float height,
            float angle,
            int atlasIndex,
            ForestPlacementKind kind,
            Heightmap.Biome biome,
            float distance,
            int maximumOutputPlanes)
        {
            if (RootAnchorApplies(kind, biome) && !ValidateAndLockTrunkAnchor(ref validation, biome, x, z, width, height, angle, distance, kind))
            {
                return 0;
            }

            float baseY;
            int added = 0;
            if (TryGetGuardedMeshBase(validation, requestedBaseY, kind, atlasCard: true, out baseY))
            {
                added = TryAddAtlasCard(vertices, uvs, triangles, x, validation, baseY, z, width, height, angle, atlasIndex, kind, biome, true, maximumOutputPlanes);
                if (added > 0)
                {
                    RecordDebugCardBase(kind, x, baseY, z, width, height);
                }
            }

            return added;
        }

        /// <summary>
        /// Filters ground clusters in order: mesh guard, footprint validation, height variance,
        /// then spatial duplicate. Each rejection has its own counter. The record is registered
        /// before geometry is added, so later candidates in the same build see it as a possible
        /// duplicate.
        /// </summary>
        private void AddValidatedBiomeCluster(
            List<Vector3> vertices,
            List<int> triangles,
            float x,
            PlacementValidationResult validation,
            float requestedBaseY,
            float z,
            float width,
            float height,
            Heightmap.Biome biome,
            int seed,
            ForestPlacementKind kind)
        {
            float baseY;
            if (TryGetGuardedMeshBase(validation, requestedBaseY, kind, atlasCard: false, out baseY))
            {
                // A card counts as considered only once it has passed the mesh guard.
                _groundCardsConsidered++;

                float sampledVisibleRootYMinimum;
                float sampledVisibleRootYMaximum;
                // Root height is resolved without the mesh sink, and this one value drives the
                // footprint check, the duplicate test, the record and the geometry.
                float finalVisibleRootY = ResolveFinalVisibleRootY(baseY, includeMeshSink: false, bulletproofMode: true);
                if (!ValidateFinalGroundFootprint(
                    x,
                    z,
                    finalVisibleRootY,
                    width,
                    biome,
                    validation.ValidatedDistance,
                    out sampledVisibleRootYMinimum,
                    out sampledVisibleRootYMaximum))
                {
                    RegisterGroundCardFinalReject(biome, x, z);
                    return;
                }

                // Cards wider than 10 use the stricter limit. For example, width 12 with a sampled
                // range from 10.2 to 11.1 spans 0.9, which exceeds the 0.75 default and is
                // rejected. Width exactly 10 uses the 1.5 standard default.
                float maximumHeightVariance =
                    width > 10f
                        ? (_maxGroundHeightVarianceLargeCard != null
                            ? _maxGroundHeightVarianceLargeCard.Value
                            : 0.75f)
                        : (_maxGroundHeightVarianceStandardCard != null
                            ? _maxGroundHeightVarianceStandardCard.Value
                            : 1.50f);

                if (sampledVisibleRootYMaximum - sampledVisibleRootYMinimum
                    > maximumHeightVariance)
                {
                    _groundCardsRejectedHeightVariance++;
                    return;
                }

                float duplicateDistance;
                if (IsGroundCardSpatialDuplicate(x, z, finalVisibleRootY, width, out duplicateDistance))
                {
                    _groundCardsDuplicatesSuppressed++;
                    return;
                }

                RegisterGroundCardSpatialRecord(x, z, finalVisibleRootY, width, kind, biome);

                AddBiomeCluster(vertices, triangles, x, finalVisibleRootY, z, height, biome, seed);

                _groundCardsAccepted++;
                RecordDebugCardBase(kind, x, finalVisibleRootY, z, width, height);
            }
        }

        /// <summary>
        /// Requires a result that is valid, ground-locked, supported by visible land and made for
        /// the same card kind. A kind mismatch counts as missing validation. On failure baseY stays
        /// 0.
        /// </summary>
        private bool TryGetGuardedMeshBase(PlacementValidationResult validation, float requestedBaseY, ForestPlacementKind kind, bool atlasCard, out float baseY)
        {
            baseY = 0f;
            if (!validation.IsValid || !validation.GroundLocked || !validation.VisibleLandSupported)
            {
                RegisterMeshGuardReject(kind, atlasCard, validationMissing: !validation.IsValid);
                return false;
            }

            if (validation.CardKind != kind)
            {
                RegisterMeshGuardReject(kind, atlasCard, validationMissing: true);
                return false;
            }

            baseY = EnforceNoPostLockLift(validation, requestedBaseY, kind);
            return true;
        }

        /// <summary>
        /// A requested base may sit below the locked base but not more than 0.0101 above it. For
        /// example, with FinalBaseY 5.00, a request of 5.01 passes unchanged, 5.02 is clamped to
        /// 5.00 and counted as a blocked lift, and 4.5 passes. When the root anchor was validated
        /// and the request equals the pre-lock base within 0.001, the locked base is used without
        /// counting a lift.
        /// </summary>
        private float EnforceNoPostLockLift(PlacementValidationResult validation, float requestedBaseY, ForestPlacementKind kind)
        {
            if (validation.RootAnchorValidated && Mathf.Abs(requestedBaseY - validation.RootPreLockBaseY) <= 0.001f)
            {
                return validation.FinalBaseY;
            }
            if (requestedBaseY > validation.FinalBaseY + 0.0101f)
            {
                _postLockLiftDetectedCount++;
                _postValidationLiftBlockedCount++;
                if (validation.RootAnchorValidated)
                {
                    _treeCardPostRootLiftBlocked++;
                }
                return validation.FinalBaseY;
            }

            return requestedBaseY;
        }

        /// <summary>
        /// The atlas counter moves only for atlas cards, and the tree-biome counters only for kinds
        /// IsTreeBiomeKind accepts.
        /// </summary>
        private void RegisterMeshGuardReject(ForestPlacementKind kind, bool atlasCard, bool validationMissing)
        {
            if (atlasCard)
            {
                _addAtlasCardBlockedCount++;
            }

            if (IsTreeBiomeKind(kind))
            {
                _treeBiomeRejectedAfterMeshGuard++;
                if (validationMissing)
                {
                    _treeBiomeRejectedValidationMissing++;
                }
            }
        }

        private void RecordDebugCardBase(ForestPlacementKind kind, float x, float baseY, float z, float width, float height)
        {
            // Logs at most 40 card bases until _debugCardBaseLogsThisRebuild is reset. Invariant
            // culture keeps the decimal separator a period in every locale.
            if (_debugDrawCardBases == null || !_debugDrawCardBases.Value || _debugCardBaseLogsThisRebuild >= 40)
            {
                return;
            }

            _debugCardBaseLogsThisRebuild++;
            Logger.LogInfo("Card base " + kind + " pos=(" + x.ToString("F1", CultureInfo.InvariantCulture) + "," + baseY.ToString("F2", CultureInfo.InvariantCulture) + "," + z.ToString("F1", CultureInfo.InvariantCulture) + ") width=" + width.ToString("F1", CultureInfo.InvariantCulture) + " height=" + height.ToString("F1", CultureInfo.InvariantCulture) + ".");
        }

        /// <summary>
        /// BlackForest takes precedence over the mountain flag. Every other biome gets no floor:
        /// enforceRatioFloor is false and the ratio returned is 0. The mountain fallback is
        /// GoldenBlackForestSupportMinimumRatio.
        /// </summary>
        private float MinimumWidthToHeightRatioForBiome(Heightmap.Biome biome, bool isMountainCard, out bool enforceRatioFloor)
        {
            if ((biome & Heightmap.Biome.BlackForest) != 0)
            {
                enforceRatioFloor = true;
                return _blackForestMinimumWidthToHeightRatio != null ? _blackForestMinimumWidthToHeightRatio.Value : 0.58f;
            }
            if (isMountainCard)
            {
                enforceRatioFloor = true;
                return _mountainMinimumWidthToHeightRatio != null ? _mountainMinimumWidthToHeightRatio.Value : GoldenBlackForestSupportMinimumRatio;
            }
            enforceRatioFloor = false;
            return 0f;
        }
    }
}
