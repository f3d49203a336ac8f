/*
 * Builds simple vegetation meshes by appending vertices and triangle indices to shared lists, and
 * provides the integer hashes that seed them, a flat key=value config reader, PNG loading with
 * top-down pixel sampling, and small file-name and tile-key helpers. Every mesh helper records
 * vertices.Count before adding vertices and builds its indices from that base, so any list of
 * triangles must index the same vertex list it was built with. Hash01 turns integer hashes into
 * numbers between 0 and 1, and the shape helpers use these to place and size parts, so the same
 * seed always gives the same mesh.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx;
using UnityEngine;
using UnityEngine.Rendering;

namespace TelbeVex
{
    public sealed partial class TelbeVexPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Adds a trunk cone and two crowns. The second crown is shifted sideways by (Hash01 - 0.5)
        /// * 0.12 * height, which is at most 0.06 * height either way. For height 10, the trunk is
        /// 2.4 tall with radii 0.45 at the base and 0.3 at the top, and the first crown is centred
        /// 5.2 above the ground with radii 2.8, 3.4 and 2.8.
        /// </summary>
        private static void AddBroadleaf(List<Vector3> vertices, List<int> triangles,
            float x, float ground, float z, float height, int seed)
        {
            AddTaperedCone(vertices, triangles, x, ground, z,
                height * 0.045f, height * 0.03f,
                height * 0.24f, 5);

            AddOctahedralCrown(vertices, triangles, x, ground + height * 0.52f, z,
                height * 0.28f, height * 0.34f, height * 0.28f);
            AddOctahedralCrown(vertices, triangles,
                x + (Hash01(seed ^ 6211) - 0.5f) * height * 0.12f,
                ground + height * 0.68f,
                z + (Hash01(seed ^ 7919) - 0.5f) * height * 0.12f,
                height * DefaultPlainsContinuousCoverage, height * 0.26f, height * DefaultPlainsContinuousCoverage);
        }

        /// <summary>
        /// Always adds one crown. It adds a second, offset crown only when the seed's hash is above
        /// the threshold constant, so about that fraction of seeds get a single-crown shrub.
        /// </summary>
        private static void AddLowScrub(List<Vector3> vertices, List<int> triangles,
            float x, float ground, float z, float height, int seed)
        {
            AddOctahedralCrown(vertices, triangles, x, ground + height * 0.24f, z,
                height * 0.34f, height * 0.24f, height * 0.30f);
            if (Hash01(seed ^ 8933) > GoldenMountainSupportMinimumRatio)
            {
                AddOctahedralCrown(vertices, triangles,
                    x + (Hash01(seed ^ 991) - 0.5f) * height * BlackForestBroadCellFractionThreshold,
                    ground + height * 0.18f,
                    z + (Hash01(seed ^ 233) - 0.5f) * height * BlackForestBroadCellFractionThreshold,
                    height * 0.22f, height * 0.18f, height * 0.22f);
            }
        }

        /// <summary>
        /// Appends 2 * sides + 2 vertices: the bottom ring, the top ring, then the bottom and top
        /// centres. Each side adds a double-sided wall quad plus two double-sided cap triangles,
        /// which is 24 indices. With sides = 5 that gives 12 vertices and 120 indices. With sides =
        /// 0 only the two centres are added and no triangles.
        /// </summary>
        private static void AddTaperedCone(List<Vector3> vertices, List<int> triangles,
            float x, float y, float z, float bottomRadius, float topRadius,
            float height, int sides)
        {
            int bottomStart = vertices.Count;
            for (int i = 0; i < sides; i++)
            {
                float angle = i * Mathf.PI * 2f / sides;
                vertices.Add(new Vector3(
                    x + Mathf.Cos(angle) * bottomRadius,
                    y,
                    z + Mathf.Sin(angle) * bottomRadius));
            }

            int topStart = vertices.Count;
            for (int i = 0; i < sides; i++)
            {
                float angle = i * Mathf.PI * 2f / sides;
                vertices.Add(new Vector3(
                    x + Mathf.Cos(angle) * topRadius,
                    y + height,
                    z + Mathf.Sin(angle) * topRadius));
            }

            int bottomCenter = vertices.Count;
            vertices.Add(new Vector3(x, y, z));
            int topCenter = vertices.Count;
            vertices.Add(new Vector3(x, y + height, z));

            for (int i = 0; i < sides; i++)
            {
                // Wraps the last side back to vertex 0 so the ring closes. With sides = 5, i = 4
                // connects to 0.
                int next = (i + 1) % sides;
                AddQuadDoubleSided(triangles,
                    bottomStart + i, bottomStart + next,
                    topStart + next, topStart + i);
                AddTriangleDoubleSided(triangles,
                    bottomCenter, bottomStart + next, bottomStart + i);
                AddTriangleDoubleSided(triangles,
                    topCenter, topStart + i, topStart + next);
            }
        }

        /// <summary>
        /// Six vertices: two poles and four points around the middle. There are eight faces, each
        /// double-sided, so 16 triangles and 48 indices. The upper four faces fan from the top
        /// vertex, and the lower four fan from the bottom vertex with the middle points listed in
        /// reverse order.
        /// </summary>
        private static void AddOctahedralCrown(List<Vector3> vertices, List<int> triangles,
            float x, float y, float z, float radiusX, float radiusY,
            float radiusZ)
        {
            int start = vertices.Count;
            // Top, East, North, West, South, Bottom.
            vertices.Add(new Vector3(x, y + radiusY, z));
            vertices.Add(new Vector3(x + radiusX, y, z));
            vertices.Add(new Vector3(x, y, z + radiusZ));
            vertices.Add(new Vector3(x - radiusX, y, z));
            vertices.Add(new Vector3(x, y, z - radiusZ));
            vertices.Add(new Vector3(x, y - radiusY, z));

            AddTriangleDoubleSided(triangles, start, start + 1, start + 2);
            AddTriangleDoubleSided(triangles, start, start + 2, start + 3);
            AddTriangleDoubleSided(triangles, start, start + 3, start + 4);
            AddTriangleDoubleSided(triangles, start, start + 4, start + 1);
            AddTriangleDoubleSided(triangles, start + 5, start + 2, start + 1);
            AddTriangleDoubleSided(triangles, start + 5, start + 3, start + 2);
            AddTriangleDoubleSided(triangles, start + 5, start + 4, start + 3);
            AddTriangleDoubleSided(triangles, start + 5, start + 1, start + 4);
        }

        /// <summary>
        /// A single-sided quad split into triangles (0,1,2) and (0,2,3). UVs are added one per
        /// vertex, so uvs must already have the same count as vertices. Otherwise every UV lands on
        /// the wrong vertex.
        /// </summary>
        private static void AddAtlasCutoutQuad(List<Vector3> vertices, List<Vector2> uvs,
            List<int> triangles, Vector3 bottomLeft, Vector3 topLeft,
            Vector3 topRight, Vector3 bottomRight, Vector2 uvBottomLeft,
            Vector2 uvTopLeft, Vector2 uvTopRight, Vector2 uvBottomRight)
        {
            int start = vertices.Count;
            vertices.Add(bottomLeft);
            vertices.Add(topLeft);
            vertices.Add(topRight);
            vertices.Add(bottomRight);
            uvs.Add(uvBottomLeft);
            uvs.Add(uvTopLeft);
            uvs.Add(uvTopRight);
            uvs.Add(uvBottomRight);

            triangles.Add(start);
            triangles.Add(start + 1);
            triangles.Add(start + 2);
            triangles.Add(start);
            triangles.Add(start + 2);
            triangles.Add(start + 3);
        }

        /// <summary>
        /// Emits the triangle a second time in reverse order so it renders from both sides. The
        /// cost is six indices per triangle.
        /// </summary>
        private static void AddTriangleDoubleSided(List<int> triangles,
            int a, int b, int c)
        {
            triangles.Add(a); triangles.Add(b); triangles.Add(c);
            triangles.Add(c); triangles.Add(b); triangles.Add(a);
        }

        /// <summary>
        /// Splits the quad along the a-c diagonal into two double-sided triangles, which is 12
        /// indices.
        /// </summary>
        private static void AddQuadDoubleSided(List<int> triangles,
            int a, int b, int c, int d)
        {
            AddTriangleDoubleSided(triangles, a, b, c);
            AddTriangleDoubleSided(triangles, a, c, d);
        }

        /// <summary>
        /// Multiplies and adds salt, x and z in wrapping arithmetic, then mixes the bits with
        /// xor-shifts and a multiply. The shift amounts come from the constants. The same (x, z,
        /// salt) always gives the same value.
        /// </summary>
        private static int Hash(int x, int z, int salt)
        {
            unchecked
            {
                int h = salt;
                h = h * 486187739 + x;
                h = h * 486187739 + z;
                h ^= h >> BudgetSchedulingVersion; h *= 1274126177; h ^= h >> ForestCoverageSectorCount;
                return h;
            }
        }

        /// <summary>
        /// World coordinates are rounded to hundredths before hashing, so 12.3456 becomes 1235.
        /// Positions that round to the same hundredth share a hash. The position and atlas index
        /// are combined first, then the seed and biome.
        /// </summary>
        private static int StableForestCardRecord(int treeSeed, float worldX, float worldZ,
            int atlasIndex, Heightmap.Biome biome)
        {
            return HashCombine(treeSeed,
                HashCombine(Mathf.RoundToInt(worldX * 100f), Mathf.RoundToInt(worldZ * 100f), atlasIndex),
                (int)biome);
        }

        /// <summary>
        /// In C#, * binds tighter than ^, so each step is (x * 16777619) ^ next, followed by one
        /// final xor-shift.
        /// </summary>
        private static int HashCombine(int a, int b, int c)
        {
            unchecked
            {
                int x = a;
                x = x * 16777619 ^ b;
                x = x * 16777619 ^ c;
                x ^= x >> 15;
                return x;
            }
        }

        /// <summary>
        /// Mixes each UTF-16 character into the hash by xor and then multiply. The result depends
        /// only on the characters, so it stays the same between runs. Null and empty strings both
        /// return the starting constant.
        /// </summary>
        private static int StableStringSeed(string value)
        {
            unchecked
            {
                int h = -2128831035;
                if (!string.IsNullOrEmpty(value))
                {
                    for (int i = 0; i < value.Length; i++)
                        h = (h ^ value[i]) * 16777619;
                }
                return h;
            }
        }

        /// <summary>
        /// Mixes the bits, then keeps only the low 24 bits and divides by 2^24 - 1. The result lies
        /// in [0, 1] with both ends reachable: 0 maps to 0 and 0xFFFFFF maps to 1. Twenty-four bits
        /// fit exactly in a float's significand.
        /// </summary>
        private static float Hash01(int value)
        {
            unchecked
            {
                uint x = (uint)value;
                x ^= x >> 17; x *= 0xed5ad4bbU;
                x ^= x >> 11; x *= 0xac4c1b51U;
                x ^= x >> 15; x *= 0x31848babU;
                x ^= x >> 14;
                return (x & 0x00ffffffU) / 16777215f;
            }
        }

        /// <summary>
        /// Keys are matched without regard to case. Lines starting with # or [ are skipped, so keys
        /// from every section merge into one flat dictionary, and a later duplicate overwrites an
        /// earlier one. A line with no '=' or with a leading '=' is dropped. The value keeps any
        /// further '=' characters. Read errors are passed on to the caller.
        /// </summary>
        private static Dictionary<string, string> ReadSimpleConfig(string path)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#' || line[0] == '[') continue;
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                result[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
            return result;
        }

        /// <summary>
        /// Rereads the whole file on each call. A missing file, a read error and a missing key all
        /// return "", so callers cannot tell them apart from a key set to an empty value.
        /// </summary>
        private static string ReadConfigValue(string path, string key)
        {
            try
            {
                if (!File.Exists(path)) return "";
                Dictionary<string, string> cfg = ReadSimpleConfig(path);
                string value;
                return cfg.TryGetValue(key, out value) ? value : "";
            }
            catch
            {
                return "";
            }
        }

        private static float GetConfigFloat(Dictionary<string, string> values, string key, float fallback)
        {
            float parsed;
            if (!TryGetConfigFloatValue(values, key, out parsed)) return fallback;
            return parsed;
        }

        /// <summary>
        /// Parsing uses the invariant culture, so "0.5" is read the same in every locale.
        /// NumberStyles.Float allows a sign, a decimal point and an exponent, but not thousands
        /// separators. The final assignment is needed because when the key is missing, TryParse
        /// never runs to set parsed.
        /// </summary>
        private static bool TryGetConfigFloatValue(Dictionary<string, string> values, string key, out float parsed)
        {
            string value;
            if (values.TryGetValue(key, out value) &&
                float.TryParse(value,
                    NumberStyles.Float, CultureInfo.InvariantCulture,
                    out parsed))
            {
                return true;
            }
            parsed = 0f;
            return false;
        }

        /// <summary>
        /// Keys are tried in the order given, so earlier keys take priority. A key that is present
        /// but not a valid number is skipped and the search moves on. The out key reports which
        /// name matched.
        /// </summary>
        private static bool TryGetFirstConfigFloat(Dictionary<string, string> values,
            out float parsed, out string key, params string[] keys)
        {
            for (int i = 0; i < keys.Length; i++)
            {
                if (TryGetConfigFloatValue(values, keys[i], out parsed))
                {
                    key = keys[i];
                    return true;
                }
            }
            parsed = 0f;
            key = "";
            return false;
        }

        /// <summary>
        /// A rooted path is returned unchanged. A relative one is joined to fallbackRoot.
        /// </summary>
        private static string ResolvePath(string path, string fallbackRoot)
        {
            if (Path.IsPathRooted(path)) return path;
            return Path.Combine(fallbackRoot, path);
        }

        /// <summary>
        /// The 2x2 size is only a placeholder, and LoadImage resizes the texture to the PNG's size.
        /// Passing false keeps the pixels readable on the CPU. On a decode failure the texture is
        /// destroyed before the throw so it isn't left behind. With mipmaps on, Apply(true, ...)
        /// rebuilds the mip levels and the negative bias makes sampling pick slightly sharper
        /// levels.
        /// </summary>
        private static Texture2D LoadPng(string path, FilterMode filterMode,
            bool generateMipmaps = false)
        {
            byte[] data = File.ReadAllBytes(path);
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, generateMipmaps, false);
            if (!ImageConversion.LoadImage(tex, data, false))
            {
                UnityEngine.Object.Destroy(tex);
                throw new InvalidOperationException("Could not decode PNG: " + path);
            }
            tex.name = Path.GetFileName(path);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = filterMode;
            if (generateMipmaps)
            {
                tex.Apply(true, false);
                tex.mipMapBias = -0.2f;
                tex.anisoLevel = 1;
            }
            return tex;
        }

        /// <summary>
        /// Bilinearly samples the red channel, with vTopDown = 0 meaning the image's top row. For
        /// width 4 and u = 0.5, x = 1.5, so columns 1 and 2 are mixed half and half. At u = 1, x0 =
        /// x1 = 3, so the edge pixel is returned. Null or empty input returns 0.
        /// </summary>
        private static float SamplePixels(Color32[] pixels, int width, int height, float u, float vTopDown)
        {
            if (pixels == null || pixels.Length == 0 || width <= 0 || height <= 0) return 0f;
            float x = Mathf.Clamp01(u) * (width - 1);
            float y = Mathf.Clamp01(vTopDown) * (height - 1);
            int x0 = Mathf.Clamp(Mathf.FloorToInt(x), 0, width - 1);
            int y0 = Mathf.Clamp(Mathf.FloorToInt(y), 0, height - 1);
            int x1 = Mathf.Min(x0 + 1, width - 1);
            int y1 = Mathf.Min(y0 + 1, height - 1);
            float tx = x - x0;
            float ty = y - y0;
            float top = Mathf.Lerp(
                ReadRedTopDown(pixels, width, height, x0, y0),
                ReadRedTopDown(pixels, width, height, x1, y0), tx);
            float bottom = Mathf.Lerp(
                ReadRedTopDown(pixels, width, height, x0, y1),
                ReadRedTopDown(pixels, width, height, x1, y1), tx);
            return Mathf.Lerp(top, bottom, ty);
        }

        /// <summary>
        /// A nearest-pixel lookup that rounds to the closest texel, flips the row from top-down to
        /// storage order, and converts the Color32 to a Color.
        /// </summary>
        private static Color SampleTextureColourTopDown(Color32[] pixels, int width, int height,
            float u, float vTopDown)
        {
            if (pixels == null || pixels.Length == 0 || width <= 0 || height <= 0) return Color.black;
            int x = Mathf.Clamp(Mathf.RoundToInt(Mathf.Clamp01(u) * (width - 1)), 0, width - 1);
            int yTopDown = Mathf.Clamp(Mathf.RoundToInt(Mathf.Clamp01(vTopDown) * (height - 1)), 0, height - 1);
            int yStorage = height - 1 - yTopDown;
            return pixels[yStorage * width + x];
        }

        private static float ReadRedTopDown(Color32[] pixels, int width, int height, int x, int yTopDown)
        {
            // Unity texture bytes are bottom-up; source PNGs are designed in
            // standard top-down image coordinates.
            int yStorage = height - 1 - Mathf.Clamp(yTopDown, 0, height - 1);
            // Coordinates are clamped so reads past an edge repeat the edge pixel. For height 4,
            // top-down row 0 is storage row 3. If the array is shorter than width * height, the
            // index check returns 0.
            int index = yStorage * width + Mathf.Clamp(x, 0, width - 1);
            if (index < 0 || index >= pixels.Length) return 0f;
            return pixels[index].r / 255f;
        }

        /// <summary>
        /// Reads the whole file into memory, xors in each byte and then multiplies, and formats the
        /// result as eight uppercase hex digits.
        /// </summary>
        private static string FileHashShort(string path)
        {
            byte[] bytes = File.ReadAllBytes(path);
            unchecked
            {
                uint hash = 2166136261;
                for (int i = 0; i < bytes.Length; i++)
                {
                    hash ^= bytes[i];
                    hash *= 16777619;
                }
                return hash.ToString("X8", CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Replaces the platform's invalid file-name characters and spaces with '_'. Different
        /// inputs can collide, such as "a b" and "a_b".
        /// </summary>
        private static string SafeFileName(string value)
        {
            char[] invalid = Path.GetInvalidFileNameChars();
            for (int i = 0; i < invalid.Length; i++)
                value = value.Replace(invalid[i], '_');
            return value.Replace(' ', '_');
        }

        private static long TileKey(int x, int z)
        {
            // Puts x in the high 32 bits and z in the low 32. The uint cast stops a negative z
            // from sign-extending over x. For x = 1 and z = -1 the key is 0x1FFFFFFFF, whereas
            // without the cast the xor with -1L would flip every bit of x.
            return ((long)x << 32) ^ (uint)z;
        }
    }
}
