// Stand-in for the Unity engine: built-in shaders with their real property lists, materials that store what is set, render settings.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum CullMode { Off = 0, Front = 1, Back = 2 }

    public enum CompareFunction { Disabled = 0, Never = 1, Less = 2, Equal = 3, LessEqual = 4, Greater = 5, NotEqual = 6, GreaterEqual = 7, Always = 8 }

    public enum BlendMode
    {
        Zero = 0, One = 1, DstColor = 2, SrcColor = 3, OneMinusDstColor = 4, SrcAlpha = 5, OneMinusSrcColor = 6,
        DstAlpha = 7, OneMinusDstAlpha = 8, SrcAlphaSaturate = 9, OneMinusSrcAlpha = 10
    }

    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }

    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }

    public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 2, CustomProvided = 4 }

    public enum ReflectionProbeUsage { Off = 0, BlendProbes = 1, BlendProbesAndSkybox = 2, Simple = 3 }

    public enum ShaderPropertyType { Color = 0, Vector = 1, Float = 2, Range = 3, Texture = 4, Int = 5 }
}

namespace UnityEngine.SceneManagement
{
    /// <summary>
    /// Has no members in this stub, while Unity's SceneManager provides scene loading and
    /// active-scene queries.
    /// </summary>
    public static class SceneManager
    {
    }
}

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        private readonly struct Property
        {
            public Property(string name, ShaderPropertyType type, Vector4 defaultValue)
            {
                Name = name;
                Type = type;
                Default = defaultValue;
            }

            public readonly string Name;
            public readonly ShaderPropertyType Type;
            public readonly Vector4 Default;
        }

        private static readonly Dictionary<string, Shader> s_loaded = new Dictionary<string, Shader>();
        private readonly List<Property> m_Properties = new List<Property>();

        private Shader(string name, int queue)
        {
            this.name = name;
            renderQueue = queue;
        }

        public int renderQueue { get; }

        /// <summary>
        /// Only the names listed in Create are known here: any other name gives null and is not
        /// cached, whereas Unity also finds its other built-in shaders by name.
        /// </summary>
        public static Shader Find(string name)
        {
            if (name == null) return null;
            if (s_loaded.TryGetValue(name, out Shader shader) && shader != null) return shader;
            shader = Create(name);
            if (shader != null) s_loaded[name] = shader;
            return shader;
        }

        internal static void ClearCache() => s_loaded.Clear();

        public int GetPropertyCount() => m_Properties.Count;

        public string GetPropertyName(int propertyIndex) => At(propertyIndex).Name;

        public ShaderPropertyType GetPropertyType(int propertyIndex) => At(propertyIndex).Type;

        public int FindPropertyIndex(string propertyName) => m_Properties.FindIndex(p => p.Name == propertyName);

        internal bool Has(string propertyName) => FindPropertyIndex(propertyName) >= 0;

        internal bool TryGetDefault(string propertyName, out Vector4 value)
        {
            int index = FindPropertyIndex(propertyName);
            value = index >= 0 ? m_Properties[index].Default : Vector4.zero;
            return index >= 0;
        }

        private Property At(int index)
        {
            if (index < 0 || index >= m_Properties.Count) throw new ArgumentOutOfRangeException(nameof(index), "Property index is out of bounds.");
            return m_Properties[index];
        }

        private Shader C(string n, float r = 1f, float g = 1f, float b = 1f, float a = 1f) => Add(n, ShaderPropertyType.Color, new Vector4(r, g, b, a));
        private Shader T(string n) => Add(n, ShaderPropertyType.Texture, Vector4.zero);
        private Shader F(string n, float v) => Add(n, ShaderPropertyType.Float, new Vector4(v, 0f, 0f, 0f));
        private Shader R(string n, float v) => Add(n, ShaderPropertyType.Range, new Vector4(v, 0f, 0f, 0f));
        private Shader V(string n, float x, float y, float z, float w) => Add(n, ShaderPropertyType.Vector, new Vector4(x, y, z, w));

        private Shader Add(string n, ShaderPropertyType type, Vector4 defaultValue)
        {
            m_Properties.Add(new Property(n, type, defaultValue));
            return this;
        }

        private const int Geometry = 2000, AlphaTest = 2450, Transparent = 3000;

        private static Shader Create(string name)
        {
            switch (name)
            {
                case "Standard":
                    return new Shader(name, Geometry)
                        .C("_Color").T("_MainTex").R("_Cutoff", 0.5f).R("_Glossiness", 0.5f).R("_GlossMapScale", 1f)
                        .F("_SmoothnessTextureChannel", 0f).R("_Metallic", 0f).T("_MetallicGlossMap").F("_SpecularHighlights", 1f)
                        .F("_GlossyReflections", 1f).F("_BumpScale", 1f).T("_BumpMap").R("_Parallax", 0.02f).T("_ParallaxMap")
                        .R("_OcclusionStrength", 1f).T("_OcclusionMap").C("_EmissionColor", 0f, 0f, 0f, 1f).T("_EmissionMap")
                        .T("_DetailMask").T("_DetailAlbedoMap").F("_DetailNormalMapScale", 1f).T("_DetailNormalMap").F("_UVSec", 0f)
                        .F("_Mode", 0f).F("_SrcBlend", 1f).F("_DstBlend", 0f).F("_ZWrite", 1f);
                case "Unlit/Texture":
                    return new Shader(name, Geometry).T("_MainTex");
                case "Unlit/Color":
                    return new Shader(name, Geometry).C("_Color");
                case "Unlit/Transparent Cutout":
                    return new Shader(name, AlphaTest).T("_MainTex").R("_Cutoff", 0.5f);
                case "Legacy Shaders/Diffuse":
                    return new Shader(name, Geometry).C("_Color").T("_MainTex");
                case "Legacy Shaders/Transparent/Cutout/Diffuse":
                    return new Shader(name, AlphaTest).C("_Color").T("_MainTex").R("_Cutoff", 0.5f);
                case "Legacy Shaders/Particles/Alpha Blended":
                    return new Shader(name, Transparent).C("_TintColor", 0.5f, 0.5f, 0.5f, 0.5f).T("_MainTex").R("_InvFade", 1f);
                case "Sprites/Default":
                    return new Shader(name, Transparent).T("_MainTex").C("_Color").F("PixelSnap", 0f)
                        .C("_RendererColor").V("_Flip", 1f, 1f, 1f, 1f).T("_AlphaTex").F("_EnableExternalAlpha", 0f);
                case "UI/Default":
                    return new Shader(name, Transparent).T("_MainTex").C("_Color").F("_StencilComp", 8f).F("_Stencil", 0f)
                        .F("_StencilOp", 0f).F("_StencilWriteMask", 255f).F("_StencilReadMask", 255f).F("_ColorMask", 15f).F("_UseUIAlphaClip", 0f);
                default:
                    return null;
            }
        }
    }

    public class Material : Object
    {
        private Shader m_Shader;
        private readonly Dictionary<string, float> m_Floats = new Dictionary<string, float>();
        private readonly Dictionary<string, Vector4> m_Vectors = new Dictionary<string, Vector4>();
        private readonly Dictionary<string, Texture> m_Textures = new Dictionary<string, Texture>();
        private readonly Dictionary<string, Vector2> m_TextureScales = new Dictionary<string, Vector2>();
        private readonly Dictionary<string, Vector2> m_TextureOffsets = new Dictionary<string, Vector2>();
        private readonly List<string> m_Keywords = new List<string>();
        private readonly Dictionary<string, string> m_Tags = new Dictionary<string, string>();
        private int m_CustomRenderQueue = -1;

        public Material(Shader shader)
        {
            if ((object)shader == null) throw new ArgumentNullException(nameof(shader), "Creating a material requires a shader.");
            m_Shader = shader;
            name = "";
        }

        public Material(Material source)
        {
            if ((object)source == null) throw new ArgumentNullException(nameof(source));
            m_Shader = source.m_Shader;
            name = source.name;
            foreach (var p in source.m_Floats) m_Floats[p.Key] = p.Value;
            foreach (var p in source.m_Vectors) m_Vectors[p.Key] = p.Value;
            foreach (var p in source.m_Textures) m_Textures[p.Key] = p.Value;
            foreach (var p in source.m_TextureScales) m_TextureScales[p.Key] = p.Value;
            foreach (var p in source.m_TextureOffsets) m_TextureOffsets[p.Key] = p.Value;
            foreach (var p in source.m_Tags) m_Tags[p.Key] = p.Value;
            m_Keywords.AddRange(source.m_Keywords);
            m_CustomRenderQueue = source.m_CustomRenderQueue;
        }

        public Shader shader
        {
            get => m_Shader;
            set { if ((object)value != null) m_Shader = value; }
        }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }

        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        public int renderQueue
        {
            get => m_CustomRenderQueue >= 0 ? m_CustomRenderQueue : m_Shader != null ? m_Shader.renderQueue : 2000;
            set => m_CustomRenderQueue = value < -1 ? -1 : value > 5000 ? 5000 : value;
        }

        public bool HasProperty(string name) => m_Shader != null && m_Shader.Has(name);

        public void SetFloat(string name, float value) => m_Floats[name] = value;
        public void SetInt(string name, int value) => m_Floats[name] = value;
        public void SetColor(string name, Color value) => m_Vectors[name] = new Vector4(value.r, value.g, value.b, value.a);
        public void SetVector(string name, Vector4 value) => m_Vectors[name] = value;
        public void SetTexture(string name, Texture value) => m_Textures[name] = value;
        public void SetTextureOffset(string name, Vector2 value) => m_TextureOffsets[name] = value;
        public void SetTextureScale(string name, Vector2 value) => m_TextureScales[name] = value;

        public float GetFloat(string name)
        {
            if (m_Floats.TryGetValue(name, out float v)) return v;
            return Default(name, Vector4.zero).x;
        }

        public int GetInt(string name) => (int)GetFloat(name);

        public Color GetColor(string name)
        {
            Vector4 v = m_Vectors.TryGetValue(name, out Vector4 set) ? set : Default(name, new Vector4(1f, 1f, 1f, 1f));
            return new Color(v.x, v.y, v.z, v.w);
        }

        public Texture GetTexture(string name)
        {
            Texture t = m_Textures.TryGetValue(name, out Texture v) ? v : null;
            return t != null ? t : null;
        }

        private Vector4 Default(string name, Vector4 fallback) =>
            m_Shader != null && m_Shader.TryGetDefault(name, out Vector4 v) ? v : fallback;

        public void EnableKeyword(string keyword)
        {
            if (!m_Keywords.Contains(keyword)) m_Keywords.Add(keyword);
        }

        public void DisableKeyword(string keyword) => m_Keywords.Remove(keyword);

        public bool IsKeywordEnabled(string keyword) => m_Keywords.Contains(keyword);

        public string[] shaderKeywords
        {
            get => m_Keywords.ToArray();
            set
            {
                m_Keywords.Clear();
                if (value != null) foreach (string k in value) EnableKeyword(k);
            }
        }

        public void SetOverrideTag(string tag, string val)
        {
            if (string.IsNullOrEmpty(val)) m_Tags.Remove(tag);
            else m_Tags[tag] = val;
        }
    }

    public static class RenderSettings
    {
        public static bool fog { get; set; }
        public static float fogDensity { get; set; }
        public static Color fogColor { get; set; }
        public static Color ambientLight { get; set; }
        public static Light sun { get; set; }

        static RenderSettings() => ResetDefaults();

        internal static void ResetDefaults()
        {
            fog = true;
            fogDensity = 0.01f;
            fogColor = Color.gray;
            ambientLight = Color.gray;
            sun = null;
        }
    }
}
