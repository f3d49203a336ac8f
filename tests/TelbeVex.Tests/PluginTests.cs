using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using StbImageWriteSharp;
using TelbeVex.Example;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TelbeVex.Tests
{
    /// <summary>
    /// Runs the plug-in through the example's host (fresh BepInEx folder per host) and reads back
    /// what it put in the scene: terrain tiles and tree-card chunks under its root.
    /// </summary>
    public abstract class PluginTests : IDisposable
    {
        /// <summary>Ground of <see cref="FlatForest"/>, 20 m above the water (30 m).</summary>
        protected const float Ground = 50f;
        protected static readonly Vector3 LakeCentre = new Vector3(0f, 0f, 500f);
        protected const float LakeRadius = 120f;

        private readonly List<Host> _hosts = new List<Host>();

        /// <summary>
        /// Flat Black Forest at 50 m with dense forest and a lake (bottom 20 m) in front of the
        /// player: cheap to build, and any card in the lake is plainly wrong.
        /// </summary>
        protected static HostWorld FlatForest(string name = "FlatForest", float ground = Ground)
        {
            return new HostWorld(name, 4242, 4000f,
                (x, z) => InLake(x, z) ? 20f : ground,
                (x, z) => Heightmap.Biome.BlackForest,
                (x, z) => InLake(x, z) ? 0f : 0.9f);
        }

        protected static bool InLake(float x, float z)
        {
            float dx = x - LakeCentre.x;
            float dz = z - LakeCentre.z;
            return dx * dx + dz * dz < LakeRadius * LakeRadius;
        }

        /// <summary>A host with its own BepInEx folder; the previous one is shut down first.</summary>
        protected Host NewHost(HostWorld world = null, params string[] plugins)
        {
            return NewHost(options =>
            {
                options.World = world ?? FlatForest();
                options.Plugins.AddRange(plugins);
            });
        }

        protected Host NewHost(Action<HostOptions> configure)
        {
            foreach (Host old in _hosts)
            {
                old.Dispose();
            }
            HostOptions options = new HostOptions
            {
                BepInExFolder = Path.Combine(Path.GetTempPath(), "telbevex-tests", Guid.NewGuid().ToString("N")),
                World = FlatForest()
            };
            configure(options);
            Host host = new Host(options);
            _hosts.Add(host);
            return host;
        }

        /// <summary>Small ranges (VeryLow: forest 199-715 m) and no startup stagger.</summary>
        protected static Host Fast(Host host)
        {
            host.SetConfig("General", "Quality Preset", "VeryLow");
            host.SetConfig("Startup Performance Safety", "Enable Startup Hitch Guard", "false");
            return host;
        }

        protected static void AssertHealthy(Host host)
        {
            Assert.Empty(host.Exceptions);
            Assert.Empty(host.EngineExceptions);
            Assert.True(host.PluginEnabled, "plug-in disabled");
        }

        protected static bool Shown(Renderer renderer)
        {
            return renderer.enabled && renderer.gameObject.activeInHierarchy;
        }

        /// <summary>Far terrain tiles in the scene (name TelbeVexTerrainTile_x_z).</summary>
        protected static List<MeshFilter> TerrainTiles()
        {
            return Resources.FindObjectsOfTypeAll<MeshFilter>()
                .Where(f => f.gameObject.name.StartsWith("TelbeVexTerrainTile_", StringComparison.Ordinal) && f.sharedMesh != null)
                .ToList();
        }

        /// <summary>Tree-card meshes of the forest chunks in the scene.</summary>
        protected static List<MeshFilter> TreeCards()
        {
            return Resources.FindObjectsOfTypeAll<MeshFilter>()
                .Where(f => f.gameObject.name == "TreeCards" && f.sharedMesh != null && f.sharedMesh.vertexCount > 0
                            && f.transform.parent != null && f.transform.parent.gameObject.name.StartsWith("TelbeVexForestChunk_", StringComparison.Ordinal))
                .ToList();
        }

        /// <summary>World position of each card quad's base: the middle of its two lowest corners.</summary>
        protected static IEnumerable<Vector3> CardBases(MeshFilter filter)
        {
            Vector3 origin = filter.transform.position;
            Vector3[] v = filter.sharedMesh.vertices;
            for (int i = 0; i + 3 < v.Length; i += 4)
            {
                Vector3[] quad = { v[i], v[i + 1], v[i + 2], v[i + 3] };
                Array.Sort(quad, (a, b) => a.y.CompareTo(b.y));
                yield return origin + (quad[0] + quad[1]) * 0.5f;
            }
        }

        protected static float Flat(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x;
            float dz = a.z - b.z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        /// <summary>Whether any of <paramref name="points"/> lies within <paramref name="radius"/> of (x, z).</summary>
        protected sealed class PointIndex
        {
            private readonly Dictionary<long, List<Vector3>> _cells = new Dictionary<long, List<Vector3>>();
            private readonly float _cell;

            public PointIndex(IEnumerable<Vector3> points, float cell)
            {
                _cell = cell;
                foreach (Vector3 point in points)
                {
                    long key = Key(Mathf.FloorToInt(point.x / cell), Mathf.FloorToInt(point.z / cell));
                    if (!_cells.TryGetValue(key, out List<Vector3> list))
                    {
                        _cells[key] = list = new List<Vector3>();
                    }
                    list.Add(point);
                }
            }

            public bool Any(float x, float z, float radius)
            {
                int reach = Mathf.CeilToInt(radius / _cell);
                int cx = Mathf.FloorToInt(x / _cell);
                int cz = Mathf.FloorToInt(z / _cell);
                for (int i = cx - reach; i <= cx + reach; i++)
                {
                    for (int j = cz - reach; j <= cz + reach; j++)
                    {
                        if (_cells.TryGetValue(Key(i, j), out List<Vector3> list)
                            && list.Exists(p => (p.x - x) * (p.x - x) + (p.z - z) * (p.z - z) <= radius * radius))
                        {
                            return true;
                        }
                    }
                }
                return false;
            }

            private static long Key(int x, int z) => ((long)x << 32) ^ (uint)z;
        }

        private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// Calls a (private) method of the plug-in or of one of its own objects by name, picked by
        /// argument count and types; out/ref results come back in <paramref name="args"/>.
        /// </summary>
        protected static object Call(object target, string name, params object[] args)
        {
            Type type = target as Type ?? target.GetType();
            MethodInfo method = type.GetMethods(Members).Single(m => m.Name == name && Fits(m.GetParameters(), args));
            try
            {
                return method.Invoke(target is Type ? null : target, args);
            }
            catch (TargetInvocationException exception)
            {
                ExceptionDispatchInfo.Capture(exception.InnerException).Throw();
                throw;
            }
        }

        private static bool Fits(ParameterInfo[] parameters, object[] args)
        {
            if (parameters.Length != args.Length)
            {
                return false;
            }
            for (int i = 0; i < args.Length; i++)
            {
                Type type = parameters[i].ParameterType;
                type = type.IsByRef ? type.GetElementType() : type;
                if (args[i] != null && !type.IsInstanceOfType(args[i]))
                {
                    return false;
                }
            }
            return true;
        }

        protected static void Set(object target, string name, object value)
        {
            FieldInfo field = target.GetType().GetField(name, Members);
            if (field != null)
            {
                field.SetValue(target, value);
                return;
            }
            target.GetType().GetProperty(name, Members).SetValue(target, value);
        }

        /// <summary>Sets the Value of one of the plug-in's bound config entries (as a settings UI would).</summary>
        protected static void SetEntry(TelbeVexPlugin plugin, string field, object value)
        {
            Set(Host.Member(plugin, field), "Value", value);
        }

        /// <summary>A private nested type of the plug-in, e.g. "TileRequest".</summary>
        protected static Type Nested(string name)
        {
            return typeof(TelbeVexPlugin).GetNestedType(name, BindingFlags.NonPublic);
        }

        protected static object EnumValue(string type, string name)
        {
            return Enum.Parse(Nested(type), name);
        }

        /// <summary>Writes "Section/Key=Value" settings into the host's .cfg.</summary>
        protected static Host Configure(Host host, params string[] settings)
        {
            foreach (string setting in settings)
            {
                int slash = setting.IndexOf('/');
                int eq = setting.IndexOf('=', slash);
                host.SetConfig(setting.Substring(0, slash), setting.Substring(slash + 1, eq - slash - 1), setting.Substring(eq + 1));
            }
            return host;
        }

        /// <summary>The value of "Section/Key" in the host's .cfg.</summary>
        protected static string Cfg(Host host, string setting)
        {
            int slash = setting.IndexOf('/');
            return host.ReadConfig(setting.Substring(0, slash), setting.Substring(slash + 1));
        }

        /// <summary>Re-reads the .cfg the way the plug-in's own reload does.</summary>
        protected static void ReloadConfig(Host host)
        {
            Call(host.Plugin, "TryReloadConfigFromDisk");
        }

        /// <summary>An RGBA PNG of colour(x, y), top row first.</summary>
        protected static void WriteImage(string path, int size, Func<int, int, Color32> colour)
        {
            byte[] pixels = new byte[size * size * 4];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    Color32 c = colour(x, y);
                    int i = (y * size + x) * 4;
                    pixels[i] = c.r;
                    pixels[i + 1] = c.g;
                    pixels[i + 2] = c.b;
                    pixels[i + 3] = c.a;
                }
            }
            using (FileStream stream = File.Create(path))
            {
                new ImageWriter().WritePng(pixels, size, size, ColorComponents.RedGreenBlueAlpha, stream);
            }
        }

        public void Dispose()
        {
            foreach (Host host in _hosts)
            {
                host.Dispose();
                try
                {
                    Directory.Delete(host.BepInExFolder, true);
                }
                catch (IOException)
                {
                }
            }
        }
    }
}
