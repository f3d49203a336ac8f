/*
 * Builds and keeps the materials for distant tree, canopy, mountain and swamp atlas cards by
 * cloning a loaded vegetation material and forcing it into an alpha-cutout, depth-writing,
 * wind-free setup. RetryAtlasMaterialsIfNeeded drives this: while any atlas texture lacks a
 * material, it retries at most once per five seconds of unscaled time. Each retry scores every
 * loaded Material, clones the best one, validates the tree material and requeues forest tiles.
 * ApplyAtlasMaterialProperties ends in SuppressAtlasWind, which writes the shared static
 * _lastMotionPropsZeroed that DescribeAtlasMaterial reports, so a description reflects the most
 * recent apply. The rest are renderer setup, colour parsing, per-biome density lookups and
 * procedural tree geometry helpers.
 */
using BepInEx;
using UnityEngine;

namespace TelbeVex
{
    public sealed partial class TelbeVexPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Polled repeatedly; each category is judged missing only when its atlas texture exists,
        /// so categories without a texture are never built here. All missing categories share one
        /// searched candidate per retry.
        /// </summary>
        private void RetryAtlasMaterialsIfNeeded()
        {
            // The tree material also counts as missing when it exists but failed cutout
            // validation, so an invalid tree material is destroyed and re-cloned on every retry
            // until it passes.
            bool missingTreeMaterial = _treeAtlasTexture != null && (_treeCardMaterial == null || !_treeCardCutoutMaterialValid);
            bool missingCanopyMaterial = _canopyAtlasTexture != null && _canopyCardMaterial == null;
            bool missingMountainMaterial = _mountainBiomeAtlasTexture != null && _mountainBiomeCardMaterial == null;
            bool missingSwampMaterial = _swampBiomeAtlasTexture != null && _swampBiomeCardMaterial == null;
            // Returning here leaves _nextAtlasMaterialRetry untouched, so once something goes
            // missing the first attempt can run right away if the stored time has already passed.
            if (!missingTreeMaterial && !missingCanopyMaterial && !missingMountainMaterial && !missingSwampMaterial)
            {
                return;
            }

            if (Time.unscaledTime < _nextAtlasMaterialRetry)
            {
                return;
            }

            // The throttle moves forward before the search, so a failed search also waits five
            // seconds before the next scan of all loaded materials.
            _nextAtlasMaterialRetry = Time.unscaledTime + 5f;
            Material candidate;
            string failure;
            // On failure only the categories that are missing get the waiting status, and the
            // search's reason is kept in _lastAtlasMaterialError.
            if (!TryFindAtlasFallbackCandidate(out candidate, out failure))
            {
                if (missingTreeMaterial)
                {
                    _treeAtlasStatus = "waiting for compatible shader";
                    _treeAtlasShader = "none";
                }
                if (missingCanopyMaterial)
                {
                    _canopyAtlasStatus = "waiting for compatible shader";
                    _canopyAtlasShader = "none";
                }
                if (missingMountainMaterial)
                {
                    _mountainBiomeAtlasStatus = "waiting for compatible shader";
                    _mountainBiomeAtlasShader = "none";
                }
                if (missingSwampMaterial)
                {
                    _swampBiomeAtlasStatus = "waiting for compatible shader";
                    _swampBiomeAtlasShader = "none";
                }
                _lastAtlasMaterialError = failure;
                return;
            }

            bool createdAny = false;
            if (missingTreeMaterial)
            {
                // Only the tree branch can be reached with a live material, since the other three
                // count as missing only when null; the old tree clone is destroyed so each retry
                // does not leak one.
                if (_treeCardMaterial != null) { UnityEngine.Object.Destroy(_treeCardMaterial); }
                _treeCardMaterial = CreateAtlasMaterialFromCandidate(candidate, _treeAtlasTexture, "Quarano Horizon Fixed Tree Cards");
                _treeAtlasShader = _treeCardMaterial.shader != null ? _treeCardMaterial.shader.name : "none";
                // Validation re-applies the atlas properties and sets
                // _treeCardCutoutMaterialValid, and the status line below depends on that result.
                ValidateAndReportTreeCardCutoutMaterial();
                _treeAtlasStatus = _treeCardCutoutMaterialValid ? "ready" : "waiting for depth-writing alpha-cutout material";
                // An invalid tree material stays assigned but does not set createdAny, so no
                // rebuild starts for it and the next retry replaces it.
                if (_treeCardCutoutMaterialValid)
                {
                    _lastAtlasMaterialError = "none";
                    createdAny = true;
                    Logger.LogInfo("Tree atlas material created using live Valheim material fallback. Source material: " + candidate.name + ". " + DescribeAtlasMaterial(_treeCardMaterial));
                }
            }

            if (missingCanopyMaterial)
            {
                _canopyCardMaterial = CreateAtlasMaterialFromCandidate(candidate, _canopyAtlasTexture, "Quarano Horizon Canopy/Treeline Cards");
                _canopyAtlasShader = _canopyCardMaterial.shader != null ? _canopyCardMaterial.shader.name : "none";
                _canopyAtlasStatus = "ready";
                _lastAtlasMaterialError = "none";
                createdAny = true;
                Logger.LogInfo("Canopy atlas material created using live Valheim material fallback. Source material: " + candidate.name + ". " + DescribeAtlasMaterial(_canopyCardMaterial));
            }

            if (missingMountainMaterial)
            {
                _mountainBiomeCardMaterial = CreateAtlasMaterialFromCandidate(candidate, _mountainBiomeAtlasTexture, "Quarano Horizon Mountain Biome Cards");
                _mountainBiomeAtlasShader = _mountainBiomeCardMaterial.shader != null ? _mountainBiomeCardMaterial.shader.name : "none";
                _mountainBiomeAtlasStatus = "ready";
                _lastAtlasMaterialError = "none";
                createdAny = true;
                Logger.LogInfo("Mountain biome atlas material created using live Valheim material fallback. Shader: " + _mountainBiomeAtlasShader + ". Source material: " + candidate.name + ".");
            }

            if (missingSwampMaterial)
            {
                _swampBiomeCardMaterial = CreateAtlasMaterialFromCandidate(candidate, _swampBiomeAtlasTexture, "Quarano Horizon Swamp Biome Cards");
                _swampBiomeAtlasShader = _swampBiomeCardMaterial.shader != null ? _swampBiomeCardMaterial.shader.name : "none";
                _swampBiomeAtlasStatus = "ready";
                _lastAtlasMaterialError = "none";
                createdAny = true;
                Logger.LogInfo("Swamp biome atlas material created using live Valheim material fallback. Shader: " + _swampBiomeAtlasShader + ". Source material: " + candidate.name + ".");
            }

            // The steps run only when at least one usable material was made. Clarity settings are
            // pushed to the card materials before tiles are invalidated and the forest-only
            // rebuild is started.
            if (createdAny)
            {
                ReportForestAtlasMaterialsReadyIfComplete();
                ApplyHorizonClarityToCardMaterials();
                // The count is read before InvalidateAllForestTiles so the log line reports how
                // many tiles existed at that moment.
                int provisionalTileCount = _forestTiles.Count;
                if (provisionalTileCount > 0)
                {
                    InvalidateAllForestTiles("atlas material became available", false);
                    Logger.LogInfo("[New Horizons Treelines] PROVISIONAL FOREST TILES REQUEUED: " + provisionalTileCount);
                }
                BeginForestOnlyRebuild("atlas material became available");
            }
        }

        /// <summary>
        /// Scores every Material that Resources.FindObjectsOfTypeAll returns and keeps the highest.
        /// Because the comparison is strict, the first of equally scored materials wins. A material
        /// scored int.MinValue can never beat the starting bestScore, so if every material is
        /// rejected best stays null.
        /// </summary>
        private static bool TryFindAtlasFallbackCandidate(out Material best, out string failure)
        {
            best = null;
            failure = "No loaded Valheim foliage/cutout material matched.";
            Material[] materials = Resources.FindObjectsOfTypeAll<Material>();
            int bestScore = int.MinValue;
            int index;
            for (index = 0; index < materials.Length; index++)
            {
                Material material = materials[index];
                int score = ScoreAtlasFallbackCandidate(material);
                if (score > bestScore)
                {
                    bestScore = score;
                    best = material;
                }
            }

            // A best candidate must also score above zero. For example, a cutout material whose
            // name hits no keyword and has _ZWrite off and queue 3000 scores
            // ForestCoverageSectorCount - 8 - 20, and is refused if that is not positive.
            if (best == null || bestScore <= 0)
            {
                failure = "No compatible loaded vegetation material was available yet.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// new Material(candidate) starts from the candidate's shader and property values. The name
        /// keeps the source material's name for logs, and the cutout defaults are forced on the
        /// copy.
        /// </summary>
        private static Material CreateAtlasMaterialFromCandidate(Material candidate, Texture2D texture, string cloneName)
        {
            Material material = new Material(candidate);
            material.name = cloneName + " (clone from " + candidate.name + ")";
            ApplyAtlasMaterialProperties(material, texture, true);
            return material;
        }

        /// <summary>
        /// Cutoff is shown as -1.00 when the shader has no _Cutoff property. The motion-props
        /// figure is the static counter from the most recent SuppressAtlasWind call, which in the
        /// retry path is the material just configured.
        /// </summary>
        private static string DescribeAtlasMaterial(Material material)
        {
            if (material == null) { return "none"; }
            float cutoff = material.HasProperty("_Cutoff") ? material.GetFloat("_Cutoff") : -1f;
            string shader = material.shader != null ? material.shader.name : "none";
            bool alphaClip = MaterialUsesCutoutSemantics(material);
            return "shader " + shader + ", cutoff " + cutoff.ToString("F2", System.Globalization.CultureInfo.InvariantCulture) + ", queue " + material.renderQueue + ", alpha clip " + (alphaClip ? "active" : "inactive") + " (keyword " + (material.IsKeywordEnabled("_ALPHATEST_ON") ? "on" : "not used") + "), motion props zeroed " + _lastMotionPropsZeroed;
        }

        /// <summary>
        /// The _ALPHATEST_ON keyword alone is enough. Otherwise both a cutoff above 0.001 and a
        /// shader name in a cutout-like family are needed, so a shader named "Custom/Vegetation"
        /// with cutoff 0.4 passes, but "Standard" with cutoff 0.5 and no keyword does not.
        /// </summary>
        private static bool MaterialUsesCutoutSemantics(Material material)
        {
            if (material == null || material.shader == null) { return false; }
            string shaderName = material.shader.name.ToLowerInvariant();
            bool shaderFamily = shaderName.Contains("vegetation") || shaderName.Contains("cutout") || shaderName.Contains("alphatest") || shaderName.Contains("alpha test");
            bool hasPositiveCutoff = material.HasProperty("_Cutoff") && material.GetFloat("_Cutoff") > 0.001f;
            return material.IsKeywordEnabled("_ALPHATEST_ON") || (hasPositiveCutoff && shaderFamily);
        }

        /// <summary>
        /// Sets _treeCardCutoutMaterialValid and a readable detail string. The valid flag is what
        /// RetryAtlasMaterialsIfNeeded uses to decide whether the tree material is usable.
        /// </summary>
        private void ValidateAndReportTreeCardCutoutMaterial()
        {
            Material material = _treeCardMaterial;
            if (material == null) { _treeCardCutoutMaterialValid = false; _treeCardCutoutMaterialDetail = "tree card material unavailable"; return; }
            // Properties are applied again first, so the check judges the forced cutout state and
            // not whatever the clone inherited.
            ApplyAtlasMaterialProperties(material, _treeAtlasTexture, true);
            string shader = material.shader != null ? material.shader.name : "none";
            // When a shader has no _ZWrite property, depth writing is inferred from the render
            // queue. The other missing state properties default to the values the check wants, so
            // their absence alone never fails validation.
            bool zWrite = material.HasProperty("_ZWrite") ? material.GetInt("_ZWrite") != 0 : material.renderQueue == 2450;
            int zTest = material.HasProperty("_ZTest") ? material.GetInt("_ZTest") : (int)UnityEngine.Rendering.CompareFunction.LessEqual;
            int src = material.HasProperty("_SrcBlend") ? material.GetInt("_SrcBlend") : (int)UnityEngine.Rendering.BlendMode.One;
            int dst = material.HasProperty("_DstBlend") ? material.GetInt("_DstBlend") : (int)UnityEngine.Rendering.BlendMode.Zero;
            int cull = material.HasProperty("_Cull") ? material.GetInt("_Cull") : (int)UnityEngine.Rendering.CullMode.Off;
            float cutoff = material.HasProperty("_Cutoff") ? material.GetFloat("_Cutoff") : -1f;
            bool alphaClipRequired = MaterialUsesCutoutSemantics(material);
            // Every condition must hold. The cutoff test uses 0.39 so the forced 0.4 passes
            // despite float rounding, while a shader with no _Cutoff property yields -1 and can
            // never be valid.
            _treeCardCutoutMaterialValid = material.renderQueue == 2450 && zWrite && zTest == (int)UnityEngine.Rendering.CompareFunction.LessEqual && src == (int)UnityEngine.Rendering.BlendMode.One && dst == (int)UnityEngine.Rendering.BlendMode.Zero && alphaClipRequired && cutoff >= 0.39f && cull == (int)UnityEngine.Rendering.CullMode.Off;
            _treeCardCutoutMaterialDetail = "shader=" + shader + " queue=" + material.renderQueue + " ZWrite=" + (zWrite ? "On" : "Off") + " ZTest=" + ((UnityEngine.Rendering.CompareFunction)zTest) + " blend=" + ((UnityEngine.Rendering.BlendMode)src) + "/" + ((UnityEngine.Rendering.BlendMode)dst) + " alphaClip=" + (alphaClipRequired ? "active" : "inactive") + " keyword=" + (material.IsKeywordEnabled("_ALPHATEST_ON") ? "on" : "shader-semantic") + " cutoff=" + cutoff.ToString("F2", System.Globalization.CultureInfo.InvariantCulture) + " cull=" + ((UnityEngine.Rendering.CullMode)cull);
            // The success line is logged once, because the logged flag is set here and never
            // cleared in this code; failures are not logged here.
            if (_treeCardCutoutMaterialValid && !_treeCardCutoutMaterialValidLogged)
            {
                _treeCardCutoutMaterialValidLogged = true;
                Logger.LogInfo("TREE CARD CUTOUT MATERIAL VALID | " + _treeCardCutoutMaterialDetail);
            }
        }

        /// <summary>
        /// Returns int.MinValue to reject a material outright, otherwise a weighted keyword score
        /// over the lower-cased material and shader names joined by a space. Checks are plain
        /// substring tests, so short terms such as "ui" or "log" also match inside longer words.
        /// </summary>
        private static int ScoreAtlasFallbackCandidate(Material material)
        {
            if (material == null || material.shader == null) { return int.MinValue; }
            if (!material.HasProperty("_MainTex")) { return int.MinValue; }
            string name = ((material.name ?? "") + " " + (material.shader.name ?? "")).ToLowerInvariant();

            if (name.Contains("sprite") || name.Contains("terrain") || name.Contains("water") || name.Contains("sky") || name.Contains("particle") || name.Contains("ui") || name.Contains("font") || name.Contains("text") || name.Contains("minimap") || name.Contains("cloud"))
            {
                return int.MinValue;
            }

            if (name.Contains("log") || name.Contains("bark") || name.Contains("trunk") || name.Contains("stump") || name.Contains("wood") || name.Contains("rock") || name.Contains("stone"))
            {
                return int.MinValue;
            }

            // A candidate must have a _Cutoff property or advertise cutout or alphatest in its
            // name, since the clone must support alpha clipping.
            if (!material.HasProperty("_Cutoff") && !name.Contains("cutout") && !name.Contains("alphatest"))
            {
                return int.MinValue;
            }

            // Bonuses add up. A material "pine_leaves" on "Custom/Vegetation" with _Cutoff,
            // _ZWrite 1 and queue 2450 gets 40 + 26 + 14 + 8 + 8 plus ForestCoverageSectorCount. A
            // name with "alphatest" gets both the alpha bonus and no cutout bonus unless "cutout"
            // also appears.
            int score = 0;
            if (name.Contains("vegetation")) { score += 40; }
            if (name.Contains("foliage")) { score += 35; }
            if (name.Contains("plant")) { score += 28; }
            if (name.Contains("tree")) { score += 28; }
            if (name.Contains("leaf") || name.Contains("leaves")) { score += 26; }
            if (name.Contains("bush")) { score += 20; }
            if (name.Contains("branch")) { score += 24; }
            if (name.Contains("needle")) { score += 18; }
            if (name.Contains("beech") || name.Contains("oak") || name.Contains("pine") || name.Contains("fir") || name.Contains("birch")) { score += 14; }
            if (name.Contains("cutout")) { score += 18; }
            if (name.Contains("alpha")) { score += 12; }
            if (material.HasProperty("_Cutoff")) { score += ForestCoverageSectorCount; }
            // Shaders exposing _ZWrite gain 8 when depth writing is on and lose 8 when it is off.
            // Shaders without the property are left neutral.
            if (material.HasProperty("_ZWrite")) { score += material.GetInt("_ZWrite") != 0 ? 8 : -8; }
            // Queues 2400 to 2500 bracket the alpha-test range and are favoured. Transparent-range
            // queues from 3000 up are penalised.
            if (material.renderQueue >= 2400 && material.renderQueue <= 2500) { score += 8; }
            if (material.renderQueue >= 3000) { score -= 20; }
            return score;
        }

        /// <summary>
        /// Turns a cloned material into an atlas card material. It sets the atlas as _MainTex,
        /// whitens tints, strips inherited detail maps and lighting extras, and forces alpha-test
        /// keywords with cutoff 0.4. With forceCutoutDefaults it also forces opaque depth-writing
        /// state. Culling is always set off and wind is suppressed last.
        /// </summary>
        private static void ApplyAtlasMaterialProperties(Material material, Texture2D texture, bool forceCutoutDefaults)
        {
            if (material == null) { return; }
            if (material.HasProperty("_MainTex"))
            {
                material.SetTexture("_MainTex", texture);
                // Scale one and offset zero make the card UVs index the atlas directly instead of
                // reusing the source material's tiling.
                material.SetTextureScale("_MainTex", Vector2.one);
                material.SetTextureOffset("_MainTex", Vector2.zero);
            }
            // Tints go to white so atlas colours are not multiplied by the source material's tint;
            // material.color is set too for shaders that read it through the main colour.
            if (material.HasProperty("_Color")) { material.SetColor("_Color", Color.white); material.color = Color.white; }
            if (material.HasProperty("_Color2")) { material.SetColor("_Color2", Color.white); }
            if (material.HasProperty("_TintColor")) { material.SetColor("_TintColor", Color.white); }
            if (material.HasProperty("_BaseColor")) { material.SetColor("_BaseColor", Color.white); }
            // The source material's normal, mask and detail textures match its own UV layout and
            // would be wrong over the atlas, so they are removed and their keywords disabled
            // below.
            ClearAtlasInheritedTexture(material, "_BumpMap");
            ClearAtlasInheritedTexture(material, "_NormalMap");
            ClearAtlasInheritedTexture(material, "_DetailNormalMap");
            ClearAtlasInheritedTexture(material, "_DetailAlbedoMap");
            ClearAtlasInheritedTexture(material, "_MetallicGlossMap");
            ClearAtlasInheritedTexture(material, "_SpecGlossMap");
            ClearAtlasInheritedTexture(material, "_OcclusionMap");
            ClearAtlasInheritedTexture(material, "_EmissionMap");
            ClearAtlasInheritedTexture(material, "_MaskMap");
            ClearAtlasInheritedTexture(material, "_MaskTex");
            material.DisableKeyword("_NORMALMAP");
            material.DisableKeyword("_DETAIL_MULX2");
            material.DisableKeyword("_METALLICGLOSSMAP");
            material.DisableKeyword("_SPECGLOSSMAP");
            material.DisableKeyword("_EMISSION");
            if (material.HasProperty("_BumpScale")) { material.SetFloat("_BumpScale", 0f); }
            if (material.HasProperty("_OcclusionStrength")) { material.SetFloat("_OcclusionStrength", 0f); }
            if (material.HasProperty("_EmissionColor")) { material.SetColor("_EmissionColor", Color.black); }
            // 0.4 is the cutoff that ValidateAndReportTreeCardCutoutMaterial later accepts with
            // its 0.39 threshold.
            if (material.HasProperty("_Cutoff")) { material.SetFloat("_Cutoff", 0.4f); }
            // On Unity's Standard shader, _Mode 1 is the Cutout rendering mode; it pairs with the
            // alpha-test keyword and the TransparentCutout tag set next.
            if (material.HasProperty("_Mode")) { material.SetFloat("_Mode", 1f); }
            material.EnableKeyword("_ALPHATEST_ON");
            material.DisableKeyword("_ALPHABLEND_ON");
            material.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            material.SetOverrideTag("RenderType", "TransparentCutout");
            if (material.HasProperty("_Glossiness")) { material.SetFloat("_Glossiness", 0f); }
            if (material.HasProperty("_Metallic")) { material.SetFloat("_Metallic", 0f); }
            if (material.HasProperty("_SpecColor")) { material.SetColor("_SpecColor", Color.black); }
            // 2450 lies in Unity's alpha-test queue range. One/Zero blending plus ZWrite on and
            // ZTest LessEqual gives opaque, depth-sorted cards, the exact state the tree
            // validation checks for.
            if (forceCutoutDefaults)
            {
                material.renderQueue = 2450;
                if (material.HasProperty("_ZWrite")) { material.SetInt("_ZWrite", 1); }
                if (material.HasProperty("_ZTest")) { material.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.LessEqual); }
                if (material.HasProperty("_SrcBlend")) { material.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.One); }
                if (material.HasProperty("_DstBlend")) { material.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.Zero); }
                if (material.HasProperty("_BlendOp")) { material.SetInt("_BlendOp", 0); }
            }
            // Culling is turned off even without forceCutoutDefaults, so flat cards show from both
            // sides.
            if (material.HasProperty("_Cull")) { material.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off); }
            SuppressAtlasWind(material);
        }

        /// <summary>
        /// Only clears a property the shader actually declares as a texture, so a same-named float
        /// or vector is never given a null texture. Any exception from the shader property lookups
        /// is swallowed, leaving the material unchanged for that name.
        /// </summary>
        private static void ClearAtlasInheritedTexture(Material material, string propertyName)
        {
            if (material == null || material.shader == null || !material.HasProperty(propertyName)) { return; }
            try
            {
                int index = material.shader.FindPropertyIndex(propertyName);
                if (index >= 0 && material.shader.GetPropertyType(index) == UnityEngine.Rendering.ShaderPropertyType.Texture)
                {
                    material.SetTexture(propertyName, null);
                }
            }
            catch { }
        }

        /// <summary>
        /// Works in two passes. First a fixed list of common wind float and vector names is zeroed
        /// and known wind keywords are disabled. Then every shader property whose name passes
        /// IsMotionPropertyName is zeroed by its type, and every enabled keyword containing a
        /// motion word is disabled.
        /// </summary>
        private static void SuppressAtlasWind(Material material)
        {
            if (material == null) { return; }
            string[] floatNames = new string[]
            {
                "_Wind", "_WindOn", "_WindStrength", "_WindIntensity", "_WindAmount", "_WindSpeed", "_WindScale",
                "_WindBend", "_Bend", "_Bending", "_BendScale", "_TreeWind", "_LeafWind", "_BranchWind",
                "_Waving", "_WavingSpeed", "_WavingAmount", "_WavingStrength", "_Interaction", "_InteractionStrength",
                "_SwaySpeed", "_SwayDistance", "_SwayAmount", "_RippleSpeed", "_RippleDistance", "_RippleFreq", "_RippleFrequency",
                "_PushDistance", "_PushFlexibility", "_MotionSpeed", "_MotionAmount", "_WaveSpeed", "_WaveAmount", "_WaveScale", "_ShakeSpeed", "_ShakeAmount", "_Flexibility"
            };
            for (int i = 0; i < floatNames.Length; i++)
            {
                if (material.HasProperty(floatNames[i])) { material.SetFloat(floatNames[i], 0f); }
            }
            string[] vectorNames = new string[] { "_WindDir", "_WindDirection", "_GlobalWind", "_WindVector" };
            for (int i = 0; i < vectorNames.Length; i++)
            {
                if (material.HasProperty(vectorNames[i])) { material.SetVector(vectorNames[i], Vector4.zero); }
            }
            material.DisableKeyword("WIND_ON");
            material.DisableKeyword("_WIND_ON");
            material.DisableKeyword("ENABLE_WIND");
            material.DisableKeyword("VEGETATION_WIND");
            // The counter is reset before the try block, so it counts only the second,
            // shader-driven pass, and an exception midway leaves the partial count. A property
            // such as "_BendScale" of type Range is zeroed in both passes but counted once.
            _lastMotionPropsZeroed = 0;
            try
            {
                Shader shader = material.shader;
                if (shader != null)
                {
                    int propertyCount = shader.GetPropertyCount();
                    for (int i = 0; i < propertyCount; i++)
                    {
                        string propertyName = shader.GetPropertyName(i);
                        if (!IsMotionPropertyName(propertyName)) { continue; }
                        UnityEngine.Rendering.ShaderPropertyType type = shader.GetPropertyType(i);
                        // Only Float, Range and Vector properties are touched; texture or colour
                        // properties with motion-like names are left as they are.
                        if (type == UnityEngine.Rendering.ShaderPropertyType.Float || type == UnityEngine.Rendering.ShaderPropertyType.Range)
                        {
                            material.SetFloat(propertyName, 0f);
                            _lastMotionPropsZeroed++;
                        }
                        else if (type == UnityEngine.Rendering.ShaderPropertyType.Vector)
                        {
                            material.SetVector(propertyName, Vector4.zero);
                            _lastMotionPropsZeroed++;
                        }
                    }
                }
                string[] keywords = material.shaderKeywords;
                if (keywords != null)
                {
                    for (int i = 0; i < keywords.Length; i++)
                    {
                        string upper = keywords[i] != null ? keywords[i].ToUpperInvariant() : "";
                        // The keyword filter uses a shorter word list than IsMotionPropertyName,
                        // so a keyword containing only "BEND" or "FLUTTER" stays enabled.
                        if (upper.Contains("WIND") || upper.Contains("SWAY") || upper.Contains("RIPPLE") || upper.Contains("PUSH") || upper.Contains("WAVE") || upper.Contains("MOTION"))
                        {
                            material.DisableKeyword(keywords[i]);
                        }
                    }
                }
            }
            catch (System.Exception) { }
        }

        /// <summary>
        /// Case-insensitive substring match, so "_WindStrength", "_LeafFlutter" and "_Turbulence"
        /// all match; null or empty names return false.
        /// </summary>
        private static bool IsMotionPropertyName(string propertyName)
        {
            if (string.IsNullOrEmpty(propertyName)) { return false; }
            string value = propertyName.ToLowerInvariant();
            return value.Contains("wind") || value.Contains("sway") || value.Contains("ripple") || value.Contains("push") || value.Contains("wave") || value.Contains("bend") || value.Contains("flutter") || value.Contains("motion") || value.Contains("wiggle") || value.Contains("shake") || value.Contains("breeze") || value.Contains("flex") || value.Contains("gust") || value.Contains("turbul");
        }
        /// <summary>
        /// Tries the names in the given order and returns the first shader Shader.Find resolves, or
        /// null when none is found or no names are given.
        /// </summary>
        private static Shader FindShader(params string[] names)
        {
            for (int i = 0; i < names.Length; i++)
            {
                Shader shader = Shader.Find(names[i]);
                if (shader != null)
                {
                    return shader;
                }
            }

            return null;
        }

        /// <summary>
        /// Cards neither cast nor receive shadows and sit on layer 0. Unlike
        /// ConfigureTreeCardRenderer, this does not check for null.
        /// </summary>
        private static void ConfigureRenderer(MeshRenderer renderer)
        {
            renderer.enabled = true;
            renderer.receiveShadows = false;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.gameObject.layer = 0;
        }

        /// <summary>
        /// Adds tree-card settings on top of the shared setup: no motion vectors and no light or
        /// reflection probes. It then sets _treeRendererPropertiesDirty so the renderer's
        /// properties are treated as needing a refresh.
        /// </summary>
        private void ConfigureTreeCardRenderer(MeshRenderer renderer)
        {
            if (renderer == null) { return; }
            ConfigureRenderer(renderer);
            renderer.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
            renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            renderer.allowOcclusionWhenDynamic = true;
            _treeRendererPropertiesDirty = true;
        }

        /// <summary>
        /// worldPositionStays false keeps the new object's local position, rotation and scale at
        /// identity relative to the parent. The filter and renderer are returned for the caller to
        /// fill in.
        /// </summary>
        private static GameObject CreateMeshObject(string name, Transform parent, out MeshFilter filter, out MeshRenderer renderer)
        {
            GameObject go = new GameObject(name);
            go.layer = 0;
            go.transform.SetParent(parent, false);
            filter = go.AddComponent<MeshFilter>();
            renderer = go.AddComponent<MeshRenderer>();
            return go;
        }

        /// <summary>
        /// Expects "r,g,b" in invariant culture. Components past the third are ignored, so alpha is
        /// always 1, and each channel is clamped to 0..1. For example "0.2, 1.5 ,0.3,0.5" gives
        /// (0.2, 1, 0.3, 1), while "0.2,x,0.3" or "1,1" returns the fallback.
        /// </summary>
        private static Color ParseColor(string value, Color fallback)
        {
            if (string.IsNullOrEmpty(value))
            {
                return fallback;
            }

            string[] parts = value.Split(',');
            if (parts.Length < 3)
            {
                return fallback;
            }

            float r;
            float g;
            float b;
            if (!float.TryParse(parts[0].Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out r) ||
                !float.TryParse(parts[1].Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out g) ||
                !float.TryParse(parts[2].Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out b))
            {
                return fallback;
            }

            return new Color(Mathf.Clamp01(r), Mathf.Clamp01(g), Mathf.Clamp01(b), 1f);
        }

        /// <summary>
        /// Biome is tested as a flag set in a fixed order, so the first matching flag decides. For
        /// example, Ocean|Meadows returns 0. A null config entry falls back to a literal or named
        /// constant, a disabled swamp toggle gives 0, and an unmatched biome gives 0.25.
        /// </summary>
        private float BiomeForestMultiplier(Heightmap.Biome biome)
        {
            if ((biome & Heightmap.Biome.Ocean) != 0) return 0f;
            if ((biome & Heightmap.Biome.AshLands) != 0) return 0f;
            if ((biome & Heightmap.Biome.BlackForest) != 0) return _blackForestDistantTreeDensity == null ? 1.4f : _blackForestDistantTreeDensity.Value;
            if ((biome & Heightmap.Biome.Meadows) != 0) return _meadowsDistantTreeDensity == null ? 1.1f : _meadowsDistantTreeDensity.Value;
            if ((biome & Heightmap.Biome.Swamp) != 0) return _enableSwampTreeCards == null || _enableSwampTreeCards.Value ? (_swampDistantTreeDensity == null ? GoldenMountainSupportWidthMultiplier : _swampDistantTreeDensity.Value) : 0f;
            if ((biome & Heightmap.Biome.Mistlands) != 0) return _mistlandsDistantTreeDensity == null ? BlackForestBroadCellFractionThreshold : _mistlandsDistantTreeDensity.Value;
            if ((biome & Heightmap.Biome.Mountain) != 0) return _mountainDistantTreeDensity == null ? 0.65f : _mountainDistantTreeDensity.Value;
            if ((biome & Heightmap.Biome.Plains) != 0) return _plainsDistantTreeDensity == null ? 0.25f : _plainsDistantTreeDensity.Value;
            if ((biome & Heightmap.Biome.DeepNorth) != 0) return _deepNorthDistantTreeDensity == null ? BlackForestStandardCellFractionThreshold : _deepNorthDistantTreeDensity.Value;
            return 0.25f;
        }

        /// <summary>
        /// The order and grouping differ from BiomeForestMultiplier: Mountain and DeepNorth share
        /// the mountain setting, and Mistlands has no entry, so it falls through to 1.
        /// </summary>
        private float DistributedDensityForBiome(Heightmap.Biome biome)
        {
            if ((biome & Heightmap.Biome.AshLands) != 0 || (biome & Heightmap.Biome.Ocean) != 0) return 0f;
            if ((biome & Heightmap.Biome.BlackForest) != 0) return _blackForestDistributedDensity == null ? 2f : _blackForestDistributedDensity.Value;
            if ((biome & Heightmap.Biome.Meadows) != 0) return _meadowsDistributedDensity == null ? GoldenMountainSupportMaximumRandomScale : _meadowsDistributedDensity.Value;
            if ((biome & Heightmap.Biome.Mountain) != 0 || (biome & Heightmap.Biome.DeepNorth) != 0) return _mountainDistributedDensity == null ? 1.15f : _mountainDistributedDensity.Value;
            if ((biome & Heightmap.Biome.Plains) != 0) return _plainsDistributedDensity == null ? 0.25f : _plainsDistributedDensity.Value;
            if ((biome & Heightmap.Biome.Swamp) != 0) return _enableSwampTreeCards == null || _enableSwampTreeCards.Value ? (_swampDistributedDensity == null ? 1f : _swampDistributedDensity.Value) : 0f;
            return 1f;
        }

        /// <summary>
        /// DeepNorth has no entry here, so it falls through to 1 unless combined with an
        /// earlier-checked flag.
        /// </summary>
        private float BiomeCanopyDensityMultiplier(Heightmap.Biome biome)
        {
            if ((biome & Heightmap.Biome.Ocean) != 0) return 0f;
            if ((biome & Heightmap.Biome.AshLands) != 0) return 0f;
            if ((biome & Heightmap.Biome.BlackForest) != 0) return _blackForestDistantCanopyDensity == null ? GoldenMountainSupportHeightMultiplier : _blackForestDistantCanopyDensity.Value;
            if ((biome & Heightmap.Biome.Meadows) != 0) return _meadowsDistantCanopyDensity == null ? 1f : _meadowsDistantCanopyDensity.Value;
            if ((biome & Heightmap.Biome.Swamp) != 0) return _enableSwampTreeCards == null || _enableSwampTreeCards.Value ? (_swampDistantCanopyDensity == null ? 1.05f : _swampDistantCanopyDensity.Value) : 0f;
            if ((biome & Heightmap.Biome.Mistlands) != 0) return _mistlandsDistantCanopyDensity == null ? 0.4f : _mistlandsDistantCanopyDensity.Value;
            if ((biome & Heightmap.Biome.Mountain) != 0) return _mountainDistantCanopyDensity == null ? GoldenMountainSupportMinimumRatio : _mountainDistantCanopyDensity.Value;
            if ((biome & Heightmap.Biome.Plains) != 0) return _plainsDistantCanopyDensity == null ? 0.1f : _plainsDistantCanopyDensity.Value;
            return 1f;
        }

        /// <summary>
        /// Picks a shape per biome flag in order. Swamp and Plains get low scrub at reduced height,
        /// and Mountain or DeepNorth get conifers at 0.85 height. Black forest always gets
        /// full-height conifers. Any other biome gets a conifer when Hash01 of seed ^ 4447 is below
        /// 0.7, otherwise a broadleaf.
        /// </summary>
        private static void AddBiomeCluster(System.Collections.Generic.List<Vector3> vertices, System.Collections.Generic.List<int> triangles, float x, float ground, float z, float height, Heightmap.Biome biome, int seed)
        {
            if ((biome & Heightmap.Biome.Swamp) != 0)
            {
                AddLowScrub(vertices, triangles, x, ground, z, height * BlackForestBroadCellFractionThreshold, seed);
            }
            else if ((biome & Heightmap.Biome.Plains) != 0)
            {
                AddLowScrub(vertices, triangles, x, ground, z, height * GoldenBlackForestSupportMinimumRatio, seed);
            }
            else if ((biome & Heightmap.Biome.Mountain) != 0 || (biome & Heightmap.Biome.DeepNorth) != 0)
            {
                AddConifer(vertices, triangles, x, ground, z, height * 0.85f, seed);
            }
            else if ((biome & Heightmap.Biome.BlackForest) != 0 || Hash01(seed ^ 4447) < 0.7f)
            {
                AddConifer(vertices, triangles, x, ground, z, height, seed);
            }
            else
            {
                AddBroadleaf(vertices, triangles, x, ground, z, height, seed);
            }
        }

        /// <summary>
        /// Adds a trunk plus three stacked foliage cones based at 0.13, 0.34 and 0.56 of the
        /// height. The trunk call passes 5 as its last argument and the tiers pass 6.
        /// </summary>
        private static void AddConifer(System.Collections.Generic.List<Vector3> vertices, System.Collections.Generic.List<int> triangles, float x, float ground, float z, float height, int seed)
        {
            float trunkHeight = height * 0.12f;
            // If Hash01 returns values in 0..1, each lean component stays within ±0.02 × height.
            // Higher tiers apply larger fractions of it (0.5 and 0.8, with
            // DefaultPlainsContinuousCoverage for the lowest tier), which bends the crown
            // progressively.
            float leanX = (Hash01(seed ^ 1777) - 0.5f) * height * 0.04f;
            float leanZ = (Hash01(seed ^ 2711) - 0.5f) * height * 0.04f;

            AddTaperedCone(vertices, triangles, x, ground, z, height * 0.055f, height * 0.038f, trunkHeight, 5);
            AddTaperedCone(vertices, triangles, x + leanX * DefaultPlainsContinuousCoverage, ground + height * 0.13f, z + leanZ * DefaultPlainsContinuousCoverage, height * 0.22f, height * 0.065f, height * GoldenBlackForestSupportMinimumRatio, 6);
            AddTaperedCone(vertices, triangles, x + leanX * 0.5f, ground + height * 0.34f, z + leanZ * 0.5f, height * 0.17f, height * 0.038f, height * 0.4f, 6);
            AddTaperedCone(vertices, triangles, x + leanX * 0.8f, ground + height * 0.56f, z + leanZ * 0.8f, height * 0.12f, 0.006f, height * 0.36f, 6);
        }
    }
}
