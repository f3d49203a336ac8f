using System.Globalization;
using BepInEx;
using UnityEngine;

namespace TelbeVex
{
    public sealed partial class TelbeVexPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// The proof a card carries from ValidateAndLockCardToVisibleGround through the trunk
        /// anchor to the mesh guards. Only a result made by Valid is accepted by the readers.
        /// </summary>
        private struct PlacementValidationResult
        {
            public bool IsValid;
            public bool GroundLocked;
            public bool VisibleLandSupported;
            public ForestPlacementKind CardKind;
            public GroundRejectReason RejectReason;
            public float FinalBaseY;
            public Heightmap.Biome ValidatedBiome;
            public float ValidatedCenterX;
            public float ValidatedCenterZ;
            public float ValidatedWidth;
            public float ValidatedHeight;
            public float ValidatedDistance;
            public int ValidationEpoch;
            public long ValidationId;
            public bool RootAnchorValidated;
            public RootAnchorMode RootAnchorMode;
            public RootAnchorRejectReason RootAnchorRejectReason;
            public Vector3 RootAnchorWorldPosition;
            public float RootAnchorGroundY;
            public float RootAnchorWaterY;
            public float RootAnchorDrySampleRatio;
            public float RootAnchorAngle;
            public float RootPreLockBaseY;
            public float RootLockedBaseY;
            public int RootAnchorValidationEpoch;
            public long RootAnchorValidationId;

            public static PlacementValidationResult Valid(ForestPlacementKind kind, float finalBaseY)
            {
                return new PlacementValidationResult
                {
                    IsValid = true,
                    GroundLocked = true,
                    VisibleLandSupported = true,
                    CardKind = kind,
                    RejectReason = GroundRejectReason.None,
                    RootAnchorRejectReason = RootAnchorRejectReason.None,
                    FinalBaseY = finalBaseY
                };
            }

            public static PlacementValidationResult Invalid(ForestPlacementKind kind, GroundRejectReason reason)
            {
                return new PlacementValidationResult
                {
                    CardKind = kind,
                    RejectReason = reason,
                    RootAnchorRejectReason = RootAnchorRejectReason.None
                };
            }
        }

        private struct VisibleGroundSupportSample
        {
            public WorldSurfaceSample Surface;
            public float WaterHeight;
            public bool ExactSupport;
            public bool OpenWater;
            public bool AboveVisibleWater;
            public bool WaterCovered;
            public bool VisibleLand;
        }

        /// <summary>
        /// Height of a card's visible root drawn on base height baseY. Strict (bulletproof)
        /// placement embeds the root by Final Root Embed Depth, and the mesh sink lowers the
        /// card bottom a further TreeCardMeshBottomSink. Neither can lift the root above baseY.
        /// </summary>
        private float ResolveFinalVisibleRootY(float baseY, bool includeMeshSink, bool bulletproofMode)
        {
            float rootY = baseY;
            if (bulletproofMode)
            {
                rootY -= _finalRootEmbedDepth != null ? _finalRootEmbedDepth.Value : 0.1f;
            }
            if (includeMeshSink)
            {
                rootY -= TreeCardMeshBottomSink;
            }
            return rootY;
        }

        /// <summary>
        /// Width of the supported ground a card must stand on. Swamp and mountain cards use their
        /// smaller footprint scale, and a detailed tree only needs its central trunk safety width.
        /// </summary>
        private float GroundSupportWidth(float width, Heightmap.Biome biome, ForestPlacementKind kind)
        {
            float supportWidth = Mathf.Max(0f, width) * FootprintRadiusScale(biome);
            if (IsDetailedCoastalTreeCard(biome, kind))
            {
                supportWidth = Mathf.Min(supportWidth, CoastalTrunkSafetyWidth());
            }
            return supportWidth;
        }

        private float CoastalTrunkSafetyWidth()
        {
            return _coastalDetailedTreeWaterSafetyWidth != null ? _coastalDetailedTreeWaterSafetyWidth.Value : 3.5f;
        }

        /// <summary>
        /// Detailed Meadows and Black Forest tree cards. Canopy, fill, biome and proxy cards never
        /// count as detailed trees.
        /// </summary>
        private static bool IsDetailedCoastalTreeCard(Heightmap.Biome biome, ForestPlacementKind kind)
        {
            return kind == ForestPlacementKind.TreeCard && (biome & (Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest)) != 0;
        }

        private bool AllowsDetailedTreeCoastalOverhang(Heightmap.Biome biome, ForestPlacementKind kind)
        {
            return IsDetailedCoastalTreeCard(biome, kind) && (_allowDetailedTreeFoliageOverhangAtCoast == null || _allowDetailedTreeFoliageOverhangAtCoast.Value);
        }

        /// <summary>
        /// Width whose ground must be dry. While foliage overhang is allowed, a detailed tree is
        /// checked over its central trunk safety width only; every other card keeps its full width.
        /// </summary>
        private float DetailedTreeCoastalSafetyWidth(float width, Heightmap.Biome biome, ForestPlacementKind kind)
        {
            if (!AllowsDetailedTreeCoastalOverhang(biome, kind))
            {
                return width;
            }
            return Mathf.Min(width, CoastalTrunkSafetyWidth());
        }

        /// <summary>
        /// Radius of the nearby-water probe. Detailed trees use the coastal trunk radius; other
        /// cards keep the generic swamp or non-swamp exclusion radius.
        /// </summary>
        private float DetailedTreeCoastalNearWaterRadius(Heightmap.Biome biome, ForestPlacementKind kind)
        {
            if (IsDetailedCoastalTreeCard(biome, kind))
            {
                return _coastalDetailedTreeNearWaterRejectRadius != null ? _coastalDetailedTreeNearWaterRejectRadius.Value : 2.5f;
            }
            if (IsSwampBiome(biome))
            {
                return _swampNearWaterRejectRadius != null ? _swampNearWaterRejectRadius.Value : 6f;
            }
            return _nonSwampNearWaterRejectRadius != null ? _nonSwampNearWaterRejectRadius.Value : 32f;
        }

        private float DetailedTreeCoastalMinimumAboveWater(Heightmap.Biome biome, ForestPlacementKind kind)
        {
            if (IsDetailedCoastalTreeCard(biome, kind))
            {
                return _coastalDetailedTreeMinimumAboveWater != null ? _coastalDetailedTreeMinimumAboveWater.Value : DefaultPlainsContinuousCoverage;
            }
            return MinimumLandAboveWater(biome);
        }

        /// <summary>
        /// Reads every card root back from a finished chunk-local atlas mesh and checks it against
        /// the rendered ground. Each card is one quad (bottom-left, top-left, top-right,
        /// bottom-right), so its root is the midpoint of vertices 0 and 3. A root floating more than
        /// the mesh sink but within the final float tolerance is lowered onto the ground; a root
        /// floating further, over water or on unprovable ground is a violation, and the whole mesh
        /// is destroyed.
        /// </summary>
        private Mesh RejectAtlasMeshIfPostMeshGroundingFails(Mesh mesh, Vector3 chunkOrigin, string bucketLabel)
        {
            if (mesh == null)
            {
                return null;
            }
            SyncPostMeshDiagnosticEpoch();
            if (!_postMeshValidatorInitializedLogged)
            {
                _postMeshValidatorInitializedLogged = true;
                Logger.LogInfo("Post-mesh grounding validation active: every atlas card root is read back from its chunk mesh and checked against the rendered ground.");
            }
            _postMeshValidationAttempts++;
            _postMeshEpochMeshesChecked++;

            Vector3[] vertices = mesh.vertices;
            bool hasWaterLevel = TryGetWaterLevel(out float waterLevel);
            bool failClosed = _failClosedIfSupportUncertain == null || _failClosedIfSupportUncertain.Value;
            float globalTolerance = _maxFinalGroundFloatingError != null ? _maxFinalGroundFloatingError.Value : DefaultPlainsContinuousCoverage;
            int violations = 0;
            bool corrected = false;
            for (int quad = 0; quad + 3 < vertices.Length; quad += 4)
            {
                Vector3 root = (vertices[quad] + vertices[quad + 3]) * 0.5f + chunkOrigin;
                WorldSurfaceSample sample;
                if (_provider == null || !_provider.TrySample(root.x, root.z, out sample) || !sample.Valid)
                {
                    if (failClosed)
                    {
                        violations++;
                        RecordPostMeshViolation(bucketLabel, root, 0f, "unsupported ground");
                    }
                    continue;
                }

                TryResolveRenderedGroundY(root.x, root.z, FlatDistance(root.x, root.z, _buildAnchor.x, _buildAnchor.z), sample.GroundY, out float renderedGroundY, out _);
                sample.GroundY = renderedGroundY;
                float expectedRootY = renderedGroundY + VerticalAdjustmentForBiome(sample.Biome);
                float error = root.y - expectedRootY;
                _postMeshWorstVisibleRootError = Mathf.Max(_postMeshWorstVisibleRootError, error);
                float tolerance = IsSwampBiome(sample.Biome) && _swampMaxFinalFloatingClearance != null
                    ? Mathf.Min(globalTolerance, _swampMaxFinalFloatingClearance.Value)
                    : globalTolerance;
                bool overWater = hasWaterLevel
                    ? IsUnsafeWaterSample(sample, waterLevel, sample.Biome)
                    : sample.IsWaterOrOcean || (sample.Biome & Heightmap.Biome.Ocean) != 0;
                if (overWater || error > tolerance + Small)
                {
                    violations++;
                    RecordPostMeshViolation(bucketLabel, root, error, overWater ? "over water" : "floating");
                }
                else if (error > TreeCardMeshBottomSink)
                {
                    float lowered = root.y - ResolveFinalVisibleRootY(expectedRootY, true, false);
                    vertices[quad].y -= lowered;
                    vertices[quad + 3].y -= lowered;
                    _postMeshRootFloatCorrections++;
                    _postMeshRootFloatCorrectionMetres += lowered;
                    corrected = true;
                }
            }

            if (violations > 0)
            {
                _postMeshTrueViolations += violations;
                _postMeshEpochUnresolvedViolations += violations;
                _currentTilePostMeshViolationCount += violations;
                UnityEngine.Object.Destroy(mesh);
                return null;
            }
            if (corrected)
            {
                mesh.vertices = vertices;
                mesh.RecalculateBounds();
            }
            _postMeshValidatedMeshes++;
            return mesh;
        }

        private void RecordPostMeshViolation(string bucketLabel, Vector3 root, float error, string problem)
        {
            string detail = bucketLabel + " root " + problem + " at (" + root.x.ToString("F1", CultureInfo.InvariantCulture) + ","
                + root.y.ToString("F2", CultureInfo.InvariantCulture) + "," + root.z.ToString("F1", CultureInfo.InvariantCulture)
                + "), error " + error.ToString("F2", CultureInfo.InvariantCulture) + "m";
            if (_currentTilePostMeshWorstDetail == "none" || error > _currentTilePostMeshWorstError)
            {
                _currentTilePostMeshWorstError = Mathf.Max(_currentTilePostMeshWorstError, error);
                _currentTilePostMeshWorstDetail = detail;
            }
            if (_postMeshWorstViolation == "none" || error >= _postMeshWorstVisibleRootError)
            {
                _postMeshWorstViolation = detail;
            }
        }

        /// <summary>
        /// Summarises the tile's post-mesh result once per tile and generation, with warnings at
        /// most every 5 seconds of real time, then clears the per-tile counters for the next tile.
        /// </summary>
        private void ReportPostMeshGroundingForCompletedTile(int tileX, int tileZ)
        {
            SyncPostMeshDiagnosticEpoch();
            if (_currentTilePostMeshViolationCount > 0
                && Time.realtimeSinceStartup - _lastPostMeshWarningRealtime >= 5f
                && _postMeshTileSummariesThisEpoch.Add(TileKey(tileX, tileZ)))
            {
                _lastPostMeshWarningRealtime = Time.realtimeSinceStartup;
                Logger.LogWarning("[New Horizons Treelines] POST-MESH GROUNDING VIOLATION: tile " + tileX + "," + tileZ + " dropped atlas meshes with "
                    + _currentTilePostMeshViolationCount + " unresolved roots; worst " + _currentTilePostMeshWorstDetail
                    + " (epoch " + _postMeshEpochUnresolvedViolations + ", total " + _postMeshTrueViolations + ", worst ever " + _postMeshWorstViolation + ").");
            }
            _currentTilePostMeshViolationCount = 0;
            _currentTilePostMeshWorstError = 0f;
            _currentTilePostMeshWorstDetail = "none";
        }

        /// <summary>
        /// The epoch counters read by TryReportPostMeshGroundingEpochCompletion belong to one
        /// forest generation and start again when it changes.
        /// </summary>
        private void SyncPostMeshDiagnosticEpoch()
        {
            if (_postMeshDiagnosticEpoch == _forestGenerationEpoch)
            {
                return;
            }
            _postMeshDiagnosticEpoch = _forestGenerationEpoch;
            _postMeshEpochCompletionLogged = false;
            _postMeshEpochUnresolvedViolations = 0;
            _postMeshEpochMeshesChecked = 0;
            _postMeshTileSummariesThisEpoch.Clear();
        }
    }
}
