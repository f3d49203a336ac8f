// Stand-in for the Unity engine: meshes that keep their data, renderers, mesh filters, line renderers and property blocks.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum MotionVectorGenerationMode { Camera = 0, Object = 1, ForceNoMotion = 2 }

    public sealed class Mesh : Object
    {
        private Vector3[] m_Vertices = new Vector3[0];
        private Vector3[] m_Normals = new Vector3[0];
        private Vector4[] m_Tangents = new Vector4[0];
        private readonly Vector2[][] m_UVs = new Vector2[8][];
        private readonly List<int[]> m_SubMeshes = new List<int[]> { new int[0] };
        private Bounds m_Bounds;

        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        public int vertexCount => m_Vertices.Length;
        public Bounds bounds { get => m_Bounds; set => m_Bounds = value; }

        public int subMeshCount
        {
            get => m_SubMeshes.Count;
            set
            {
                if (value < 0) throw new ArgumentOutOfRangeException(nameof(value));
                while (m_SubMeshes.Count > value) m_SubMeshes.RemoveAt(m_SubMeshes.Count - 1);
                while (m_SubMeshes.Count < value) m_SubMeshes.Add(new int[0]);
            }
        }

        public Vector3[] vertices
        {
            get => (Vector3[])m_Vertices.Clone();
            set => AssignVertices(value ?? new Vector3[0]);
        }

        public Vector3[] normals
        {
            get => (Vector3[])m_Normals.Clone();
            set { if (CheckChannel("normals", value)) m_Normals = (Vector3[])value.Clone(); }
        }

        public Vector4[] tangents
        {
            get => (Vector4[])m_Tangents.Clone();
            set { if (CheckChannel("tangents", value)) m_Tangents = (Vector4[])value.Clone(); }
        }

        public int[] triangles
        {
            get => m_SubMeshes.SelectMany(s => s).ToArray();
            set
            {
                // Unlike Unity, which rejects a triangles array whose length is not a multiple of
                // 3, this setter checks only the index range and the index format.
                if (!CheckIndices(value)) return;
                m_SubMeshes.Clear();
                m_SubMeshes.Add((int[])value.Clone());
                RecalculateBounds();
            }
        }

        public void SetVertices(List<Vector3> inVertices) => AssignVertices(inVertices.ToArray());

        public void SetUVs(int channel, List<Vector2> uvs)
        {
            if (channel < 0 || channel > 7) throw new ArgumentOutOfRangeException(nameof(channel));
            Vector2[] data = uvs.ToArray();
            if (CheckChannel("uv" + channel, data)) m_UVs[channel] = data;
        }

        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true)
        {
            if (submesh < 0 || submesh >= m_SubMeshes.Count) throw new IndexOutOfRangeException("Failed setting triangles. Submesh index is out of bounds.");
            int[] data = triangles.ToArray();
            if (data.Length % 3 != 0) { Error("Failed setting triangles. The number of supplied triangle indices must be a multiple of 3."); return; }
            if (!CheckIndices(data)) return;
            m_SubMeshes[submesh] = data;
            if (calculateBounds) RecalculateBounds();
        }

        public uint GetIndexCount(int submesh)
        {
            if (submesh < 0 || submesh >= m_SubMeshes.Count) throw new IndexOutOfRangeException("Submesh index is out of bounds.");
            return (uint)m_SubMeshes[submesh].Length;
        }

        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0) { m_Bounds = new Bounds(Vector3.zero, Vector3.zero); return; }
            Vector3 min = m_Vertices[0], max = m_Vertices[0];
            for (int i = 1; i < m_Vertices.Length; i++)
            {
                min = Vector3.Min(min, m_Vertices[i]);
                max = Vector3.Max(max, m_Vertices[i]);
            }
            Bounds b = new Bounds();
            b.SetMinMax(min, max);
            m_Bounds = b;
        }

        public void RecalculateNormals()
        {
            Vector3[] sums = new Vector3[m_Vertices.Length];
            foreach (int[] indices in m_SubMeshes)
            {
                for (int i = 0; i + 2 < indices.Length; i += 3)
                {
                    int a = indices[i], b = indices[i + 1], c = indices[i + 2];
                    Vector3 face = Vector3.Cross(m_Vertices[b] - m_Vertices[a], m_Vertices[c] - m_Vertices[a]);
                    sums[a] += face;
                    sums[b] += face;
                    sums[c] += face;
                }
            }
            for (int i = 0; i < sums.Length; i++) sums[i].Normalize();
            m_Normals = sums;
        }

        private void AssignVertices(Vector3[] data)
        {
            m_Vertices = data;
            if (m_Normals.Length != data.Length) m_Normals = new Vector3[0];
            if (m_Tangents.Length != data.Length) m_Tangents = new Vector4[0];
            for (int i = 0; i < m_UVs.Length; i++)
            {
                if (m_UVs[i] != null && m_UVs[i].Length != data.Length) m_UVs[i] = null;
            }
        }

        private bool CheckChannel(string channel, Array data)
        {
            if (data != null && data.Length == m_Vertices.Length) return true;
            Error("Mesh." + channel + " is out of bounds. The supplied array needs to be the same size as the Mesh.vertices array.");
            return false;
        }

        private bool CheckIndices(int[] data)
        {
            if (data == null) return false;
            foreach (int index in data)
            {
                if (index < 0 || index >= m_Vertices.Length)
                {
                    Error("Failed setting triangles. Some indices are referencing out of bounds vertices.");
                    return false;
                }
                if (indexFormat == IndexFormat.UInt16 && index > 65535)
                {
                    Error("Failed setting triangles. Indices above 65535 need IndexFormat.UInt32.");
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Errors are printed to standard error, where Unity would log them to its console as
        /// errors; in both cases the call returns without throwing.
        /// </summary>
        private void Error(string message) => Console.Error.WriteLine("[Unity] " + message + " (mesh '" + name + "')");
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    /// <summary>
    /// Holds only colors, each stored as a Vector4 under its name; Unity's block also keeps floats,
    /// vectors, matrices and textures.
    /// </summary>
    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, Vector4> m_Vectors = new Dictionary<string, Vector4>();

        public void Clear()
        {
            m_Vectors.Clear();
        }

        public void SetColor(string name, Color value) => m_Vectors[name] = new Vector4(value.r, value.g, value.b, value.a);

        public Color GetColor(string name) =>
            m_Vectors.TryGetValue(name, out Vector4 v) ? new Color(v.x, v.y, v.z, v.w) : new Color(0f, 0f, 0f, 0f);

        internal void CopyFrom(MaterialPropertyBlock other)
        {
            Clear();
            if (other == null) return;
            foreach (var p in other.m_Vectors) m_Vectors[p.Key] = p.Value;
        }
    }

    public class Renderer : Component
    {
        private Material m_SharedMaterial;
        private bool m_MaterialIsInstance;
        private readonly MaterialPropertyBlock m_PropertyBlock = new MaterialPropertyBlock();

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public MotionVectorGenerationMode motionVectorGenerationMode { get; set; } = MotionVectorGenerationMode.Object;
        public bool allowOcclusionWhenDynamic { get; set; } = true;

        public Material sharedMaterial
        {
            get => m_SharedMaterial;
            set
            {
                m_SharedMaterial = value;
                m_MaterialIsInstance = false;
            }
        }

        public Material material
        {
            get
            {
                if (m_SharedMaterial == null) return null;
                if (!m_MaterialIsInstance)
                {
                    Material instance = new Material(m_SharedMaterial);
                    instance.name = m_SharedMaterial.name + " (Instance)";
                    m_SharedMaterial = instance;
                    m_MaterialIsInstance = true;
                }
                return m_SharedMaterial;
            }
            set
            {
                m_SharedMaterial = value;
                m_MaterialIsInstance = true;
            }
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null) throw new ArgumentNullException(nameof(properties));
            properties.CopyFrom(m_PropertyBlock);
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties) => m_PropertyBlock.CopyFrom(properties);
    }

    public sealed class MeshRenderer : Renderer
    {
    }

    public sealed class LineRenderer : Renderer
    {
        private Vector3[] m_Positions = new Vector3[0];

        public bool loop { get; set; }
        public bool useWorldSpace { get; set; } = true;
        public float widthMultiplier { get; set; } = 1f;
        public int numCapVertices { get; set; }
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;

        public int positionCount
        {
            get => m_Positions.Length;
            set
            {
                Vector3[] resized = new Vector3[Math.Max(0, value)];
                Array.Copy(m_Positions, resized, Math.Min(m_Positions.Length, resized.Length));
                m_Positions = resized;
            }
        }

        public void SetPosition(int index, Vector3 position)
        {
            if (index < 0 || index >= m_Positions.Length)
            {
                // The message goes to standard error here rather than to Unity's console.
                Console.Error.WriteLine("[Unity] LineRenderer.SetPosition index out of bounds!");
                return;
            }
            m_Positions[index] = position;
        }

        public Vector3 GetPosition(int index) => m_Positions[index];
    }
}
