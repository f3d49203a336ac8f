/*
 * Plain data holders for a run report. LogLine holds one logged message. SceneSummary holds a
 * snapshot of the objects under the plug-in's roots and the render state, with per-lane totals in
 * LaneSummary. RestoreReport compares fog and camera state across the plug-in's destruction. Apart
 * from small derived properties, each type only formats its fields in ToString, using invariant
 * culture for floats so output does not vary by locale.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using BepInEx.Logging;

namespace TelbeVex.Example
{
    /// <summary>One line the plug-in (or another source) logged.</summary>
    public sealed class LogLine
    {
        public LogLevel Level;
        public string Source;
        public string Text;

        public override string ToString()
        {
            // Formats as "[Warning:Source] text", with the level's enum name.
            return "[" + Level + ":" + Source + "] " + Text;
        }
    }

    /// <summary>What one renderer lane of the plug-in holds: terrain, or one forest card lane.</summary>
    public sealed class LaneSummary
    {
        /// <summary>
        /// Set to the dictionary key when created through SceneSummary.Lane.
        /// </summary>
        public string Name;
        public int Renderers;
        public int RenderersEnabled;
        public long Vertices;
        public long Triangles;
        /// <summary>Card quads (two triangles each).</summary>
        public long Quads => Triangles / 2;
    }

    /// <summary>What is in the scene under the plug-in's root objects, and the render state it drives.</summary>
    public sealed class SceneSummary
    {
        public const string Terrain = "terrain";
        public const string Mass = "mass";
        public const string Tree = "tree";
        public const string Canopy = "canopy";
        public const string Mountain = "mountain";
        public const string Swamp = "swamp";
        /// <summary>
        /// Fixed order of the lane table rows; entries in Lanes under any other name are kept but
        /// never printed.
        /// </summary>
        public static readonly string[] LaneNames = { Terrain, Mass, Tree, Canopy, Mountain, Swamp };

        public int Frame;
        public bool PluginEnabled;
        /// <summary>Names of the live root GameObjects the plug-in holds (e.g. TelbeVexRoot).</summary>
        public List<string> Roots = new List<string>();
        public int TerrainTiles;
        public int ForestTiles;
        public int CachedForestTiles;
        public int ForestChunks;
        /// <summary>Sum of the forest tiles' own tree / canopy card counters.</summary>
        public long TreeCards;
        public long CanopyCards;
        /// <summary>Everything under the roots: meshes of MeshFilters, their vertices and triangles.</summary>
        public int Meshes;
        public long Vertices;
        public long Triangles;
        public int Renderers;
        public int RenderersEnabled;
        /// <summary>
        /// Keyed by lane name and normally filled through Lane, which creates entries on first use.
        /// </summary>
        public Dictionary<string, LaneSummary> Lanes = new Dictionary<string, LaneSummary>();
        public bool Fog;
        public float FogDensity;
        public float CameraFarClip;

        /// <summary>
        /// Returns the lane with this name, creating and storing an empty one the first time, so
        /// callers can add to its counts without checking.
        /// </summary>
        public LaneSummary Lane(string name)
        {
            LaneSummary lane;
            if (!Lanes.TryGetValue(name, out lane))
            {
                lane = new LaneSummary { Name = name };
                Lanes[name] = lane;
            }
            return lane;
        }

        public override string ToString()
        {
            StringBuilder text = new StringBuilder();
            text.AppendLine("=== Scene at frame " + Frame + " ===");
            text.AppendLine("Plug-in " + (PluginEnabled ? "enabled" : "DISABLED") + "; roots: " + (Roots.Count == 0 ? "none" : string.Join(", ", Roots)));
            text.AppendLine("Terrain tiles " + TerrainTiles + " | forest tiles " + ForestTiles + " (cached " + CachedForestTiles + ") | chunks " + ForestChunks
                            + " | tile card counters: tree " + TreeCards + ", canopy " + CanopyCards);
            text.AppendLine("Meshes " + Meshes + ", vertices " + Vertices + ", triangles " + Triangles + " | renderers " + Renderers + ", enabled " + RenderersEnabled);
            text.AppendLine(string.Format(CultureInfo.InvariantCulture, "  {0,-9} {1,9} {2,8} {3,10} {4,10} {5,9}", "lane", "renderers", "enabled", "vertices", "triangles", "quads"));
            // Every named lane prints, even one never filled; Lane supplies a zero row and, as a
            // side effect, adds it to Lanes.
            foreach (string name in LaneNames)
            {
                LaneSummary lane = Lane(name);
                // Quads comes from integer division, so 7 triangles show as 3 quads.
                text.AppendLine(string.Format(CultureInfo.InvariantCulture, "  {0,-9} {1,9} {2,8} {3,10} {4,10} {5,9}", name, lane.Renderers, lane.RenderersEnabled, lane.Vertices, lane.Triangles, lane.Quads));
            }
            // "0.#####" keeps up to five decimals, so a density of 0.0123456 prints 0.01235 and
            // 0.5 prints 0.5; the far clip keeps one decimal.
            text.Append("Fog " + (Fog ? "on" : "off") + ", density " + FogDensity.ToString("0.#####", CultureInfo.InvariantCulture)
                        + " | camera far clip " + CameraFarClip.ToString("0.#", CultureInfo.InvariantCulture));
            return text.ToString();
        }
    }

    /// <summary>Render state and objects before and after the plug-in's GameObject was destroyed.</summary>
    public sealed class RestoreReport
    {
        /// <summary>
        /// Three snapshots: at start, just before the destroy, and after it; only the start and
        /// after values decide the restored flags.
        /// </summary>
        public bool FogAtStart;
        public float FogDensityAtStart;
        public float FarClipAtStart;
        public bool FogBefore;
        public float FogDensityBefore;
        public float FarClipBefore;
        public bool FogAfter;
        public float FogDensityAfter;
        public float FarClipAfter;
        /// <summary>Plug-in root GameObjects still alive after OnDestroy.</summary>
        public int RootsLeft;
        /// <summary>Renderers of any kind still alive in the scene (the host makes none).</summary>
        public int RenderersLeft;
        public bool PluginDestroyed;

        /// <summary>
        /// Exact float equality, so fog counts as restored only if its on/off state and density
        /// equal the start values exactly; the before values play no part.
        /// </summary>
        public bool FogRestored => FogAfter == FogAtStart && FogDensityAfter == FogDensityAtStart;
        public bool FarClipRestored => FarClipAfter == FarClipAtStart;

        public override string ToString()
        {
            CultureInfo c = CultureInfo.InvariantCulture;
            StringBuilder text = new StringBuilder();
            text.AppendLine("=== After Destroy (OnDestroy ran) ===");
            // Shows the before -> after change, then the start value it is judged against.
            text.AppendLine("Fog " + (FogBefore ? "on" : "off") + " " + FogDensityBefore.ToString("0.#####", c) + " -> " + (FogAfter ? "on" : "off") + " " + FogDensityAfter.ToString("0.#####", c)
                            + " (at start " + (FogAtStart ? "on" : "off") + " " + FogDensityAtStart.ToString("0.#####", c) + "): " + (FogRestored ? "restored" : "NOT restored"));
            text.AppendLine("Camera far clip " + FarClipBefore.ToString("0.#", c) + " -> " + FarClipAfter.ToString("0.#", c)
                            + " (at start " + FarClipAtStart.ToString("0.#", c) + "): " + (FarClipRestored ? "restored" : "NOT restored"));
            text.Append("Plug-in destroyed: " + (PluginDestroyed ? "yes" : "NO") + " | plug-in roots left " + RootsLeft + " | renderers left " + RenderersLeft);
            return text.ToString();
        }
    }
}
