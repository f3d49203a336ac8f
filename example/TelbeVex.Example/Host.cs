/*
 * Runs a plug-in through a scripted game session without the game. The constructor resolves the
 * folders and picks the world. Start registers plug-ins with the BepInEx Chainloader, builds the
 * zone, environment, network, player and camera objects, listens for log messages, and then adds
 * the plug-in component. Tests queue actions by frame number, such as key presses, moves, weather,
 * world changes and overlay printing, and RunFrames runs them around each engine frame. Summarize
 * and DestroyPlugin read the plug-in's private fields by reflection to count its renderers, meshes
 * and tiles and to compare render settings. SetConfig and ReadConfig edit its .cfg file as plain
 * text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using UnityEngine;

namespace TelbeVex.Example
{
    /// <summary>
    /// Settings read by the Host constructor and by Start; any field left null falls back to the
    /// default that Host resolves.
    /// </summary>
    public sealed class HostOptions
    {
        /// <summary>BepInEx folder with config/ and plugins/; default "BepInEx" beside the program.</summary>
        public string BepInExFolder;
        /// <summary>Paths.PluginPath; default the folder of TelbeVex.dll (where the atlas PNGs are copied).</summary>
        public string PluginFolder;
        /// <summary>GUIDs of the other plug-ins BepInEx has loaded, e.g. "BetterContinents", "render_limits".</summary>
        public List<string> Plugins = new List<string>();
        /// <summary>The world; when null, read from <see cref="WorldFolder"/>, else the default world.</summary>
        public HostWorld World;
        /// <summary>
        /// Passed to HostWorld.Load only when World is null; ignored when World is set.
        /// </summary>
        public string WorldFolder;
        /// <summary>Player start (x and z; y is put on the ground); default the origin.</summary>
        public Vector3? PlayerStart;
        /// <summary>
        /// Name that Start hands to SetWeather; it only becomes the environment name and triggers
        /// the fog-density reset there.
        /// </summary>
        public string Weather = "Clear";
        /// <summary>Where the host prints its own lines (overlays, exceptions); null = silent.</summary>
        public TextWriter Output;
    }

    /// <summary>
    /// Plays the host's part through the stand-ins: BepInEx (folders, Chainloader, the plug-in's
    /// GameObject), the game (world, water level, weather, local player) and Unity (camera, frames,
    /// keys). One host at a time: the engine stand-in is static.
    /// </summary>
    public sealed class Host : IDisposable
    {
        /// <summary>
        /// Lets PluginRoots and Member reach private fields and properties of the plug-in and of
        /// the objects it holds.
        /// </summary>
        private const BindingFlags AnyInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// Keyed by frame number. Each list runs in the order it was added, just before the engine
        /// frame of that number, and is removed once run; anything queued for a frame that has
        /// already passed never runs.
        /// </summary>
        private readonly SortedDictionary<int, List<Action>> _beforeFrame = new SortedDictionary<int, List<Action>>();
        /// <summary>
        /// Same as the before-frame schedule but run after the engine frame; PressAt queues its key
        /// releases here.
        /// </summary>
        private readonly SortedDictionary<int, List<Action>> _afterFrame = new SortedDictionary<int, List<Action>>();
        /// <summary>
        /// Frames whose overlay RunFrames prints; entries are never removed.
        /// </summary>
        private readonly HashSet<int> _overlayFrames = new HashSet<int>();
        /// <summary>
        /// Keeps OnMessageLogged from being subscribed twice when Start is called again.
        /// </summary>
        private bool _listening;
        /// <summary>
        /// Captured in Start before the plug-in exists; DestroyPlugin reports them, and SetWeather
        /// writes the density back on a weather change.
        /// </summary>
        private bool _fogAtStart;
        private float _fogDensityAtStart;
        /// <summary>
        /// Read after Start sets the camera to 1000, before the plug-in's Awake can change it.
        /// </summary>
        private float _farClipAtStart;

        public HostOptions Options { get; }
        public string BepInExFolder { get; }
        public string ConfigFolder { get; }
        public string PluginsFolder { get; }
        public string PluginFolder { get; }
        /// <summary>The plug-in's own .cfg: config/treelines.telbevex.cfg.</summary>
        public string ConfigFilePath { get; }
        public HostWorld World { get; private set; }

        public GameObject PluginObject { get; private set; }
        public TelbeVexPlugin Plugin { get; private set; }
        public Player LocalPlayer { get; private set; }
        public Camera MainCamera { get; private set; }
        public EnvMan EnvMan { get; private set; }
        public ZoneSystem ZoneSystem { get; private set; }
        public ZNet ZNet { get; private set; }

        /// <summary>Frames run so far; during a frame, the number of that frame (the first is 1).</summary>
        public int Frame { get; private set; }
        public List<LogLine> Log { get; } = new List<LogLine>();
        /// <summary>Exceptions that reached the host (from Awake, a frame, or Destroy).</summary>
        public List<Exception> Exceptions { get; } = new List<Exception>();
        /// <summary>Exceptions the engine caught in the plug-in's messages and coroutines (Unity logs them and carries on).</summary>
        public IReadOnlyList<Exception> EngineExceptions => EngineHost.Exceptions;

        /// <summary>
        /// Creates the config and plugins folders at once. The world is chosen in this order:
        /// Options.World, then a world loaded from WorldFolder (which throws if height.png is
        /// missing there), then the default world. It is installed only in Start.
        /// </summary>
        public Host(HostOptions options = null)
        {
            Options = options ?? new HostOptions();
            BepInExFolder = Path.GetFullPath(Options.BepInExFolder ?? Path.Combine(AppContext.BaseDirectory, "BepInEx"));
            ConfigFolder = Path.Combine(BepInExFolder, "config");
            PluginsFolder = Path.Combine(BepInExFolder, "plugins");
            // By default, the folder of the assembly that contains TelbeVexPlugin.
            PluginFolder = Path.GetFullPath(Options.PluginFolder ?? Path.GetDirectoryName(typeof(TelbeVexPlugin).Assembly.Location));
            ConfigFilePath = Path.Combine(ConfigFolder, TelbeVexPlugin.PluginGuid + ".cfg");
            Directory.CreateDirectory(ConfigFolder);
            Directory.CreateDirectory(PluginsFolder);
            World = Options.World ?? (Options.WorldFolder != null ? HostWorld.Load(Options.WorldFolder) : HostWorld.CreateDefault());
        }

        /// <summary>The plug-in exists and is enabled (a failed startup gate disables it).</summary>
        public bool PluginEnabled => Plugin != null && Plugin.enabled;

        /// <summary>The overlay text drawn in the last frame.</summary>
        public List<string> Overlay => new List<string>(EngineHost.GuiText);

        /// <summary>
        /// Sets up BepInEx, the game and the camera, then creates the plug-in as BepInEx does
        /// (Awake runs inside AddComponent).
        /// </summary>
        public void Start()
        {
            // Clears static engine state so that a second Start begins again at frame 0 with no
            // engine exceptions; Log and Exceptions are kept.
            EngineHost.Reset();
            Frame = 0;
            Directory.CreateDirectory(ConfigFolder);
            Directory.CreateDirectory(PluginsFolder);
            Paths.ConfigPath = ConfigFolder;
            Paths.PluginPath = PluginFolder;
            // Clears entries from an earlier run. The plug-in's own GUID goes in first, then each
            // GUID in Options.Plugins; a repeated GUID overwrites the earlier entry.
            Chainloader.PluginInfos.Clear();
            Chainloader.PluginInfos[TelbeVexPlugin.PluginGuid] = new PluginInfo
            {
                Metadata = new BepInPlugin(TelbeVexPlugin.PluginGuid, TelbeVexPlugin.PluginName, TelbeVexPlugin.PluginVersion),
                Location = typeof(TelbeVexPlugin).Assembly.Location
            };
            foreach (string guid in Options.Plugins)
            {
                RegisterPlugin(guid);
            }

            // ZoneSystem does not exist yet on a first Start, so InstallWorld skips the water
            // level; the next two lines set it.
            InstallWorld(World);
            ZoneSystem = new GameObject("_ZoneSystem").AddComponent<ZoneSystem>();
            ZoneSystem.m_waterLevel = World.WaterLevel;
            EnvMan = new GameObject("_EnvMan").AddComponent<EnvMan>();
            // Captured before SetWeather. Because the first SetWeather always counts as a change,
            // it writes this same density straight back.
            _fogAtStart = RenderSettings.fog;
            _fogDensityAtStart = RenderSettings.fogDensity;
            // EnvMan must exist before this call, because SetWeather reads its current
            // environment.
            SetWeather(Options.Weather);
            ZNet = new GameObject("_ZNet").AddComponent<ZNet>();
            LocalPlayer = new GameObject("Player").AddComponent<Player>();
            GameObject cameraObject = new GameObject("Main Camera");
            // Unity's Camera.main looks cameras up by this tag.
            cameraObject.tag = "MainCamera";
            MainCamera = cameraObject.AddComponent<Camera>();
            MainCamera.farClipPlane = 1000f;
            // Only x and z of PlayerStart are used; GroundPoint sets y to the ground height or the
            // water level, whichever is higher.
            Vector3 start = Options.PlayerStart ?? Vector3.zero;
            MovePlayer(World.GroundPoint(start.x, start.z));

            _farClipAtStart = MainCamera.farClipPlane;
            // Subscribed before AddComponent so that lines logged during Awake reach Log.
            if (!_listening)
            {
                ManualLogSource.MessageLogged += OnMessageLogged;
                _listening = true;
            }

            // Created outside the try so that the object exists even if Awake throws; in that case
            // Plugin is not assigned by this call.
            PluginObject = new GameObject("BepInEx_Manager");
            try
            {
                Plugin = PluginObject.AddComponent<TelbeVexPlugin>();
            }
            catch (Exception exception)
            {
                // Recorded instead of rethrown, so a test can check Exceptions and PluginEnabled
                // afterwards.
                Record(exception, "AddComponent<TelbeVexPlugin>");
            }
        }

        /// <summary>Another plug-in BepInEx has loaded.</summary>
        public void RegisterPlugin(string guid)
        {
            // Name equals the GUID and the version is fixed. The Location is only a path under
            // PluginsFolder; no file is written there. A call after Start changes the live
            // Chainloader table.
            Chainloader.PluginInfos[guid] = new PluginInfo
            {
                Metadata = new BepInPlugin(guid, guid, "1.0.0"),
                Location = Path.Combine(PluginsFolder, guid + ".dll")
            };
        }

        /// <summary>Gives the game this world (also later: a new world identity).</summary>
        public void InstallWorld(HostWorld world)
        {
            // Replaces WorldGenerator.instance with a generator for this world. The water level
            // follows only once ZoneSystem exists.
            World = world;
            world.Install();
            if (ZoneSystem != null)
            {
                ZoneSystem.m_waterLevel = world.WaterLevel;
            }
        }

        /// <summary>Sets the weather; on a change the game writes the new weather's fog density (the one it started with).</summary>
        public void SetWeather(string name)
        {
            // Counts as a change when no environment is set yet or the name differs. For example,
            // "Clear" then "Rain" resets the fog density, while "Rain" then "Rain" leaves any
            // density the plug-in wrote. Calling this before Start fails, because EnvMan is still
            // null.
            bool changed = EnvMan.m_currentEnv == null || EnvMan.m_currentEnv.m_name != name;
            EnvMan.m_currentEnv = new EnvSetup { m_name = name };
            if (changed)
            {
                RenderSettings.fogDensity = _fogDensityAtStart;
            }
        }

        /// <summary>Moves the player to this point; the camera follows at eye height.</summary>
        public void MovePlayer(Vector3 position)
        {
            LocalPlayer.transform.position = position;
            MainCamera.transform.position = position + Vector3.up * 1.8f;
        }

        /// <summary>Keys pressed during frame <paramref name="frame"/>; all but the last are held for it (LeftControl, R).</summary>
        public void PressAt(int frame, params KeyCode[] keys)
        {
            // An empty key list schedules nothing.
            if (keys.Length == 0)
            {
                return;
            }
            // For PressAt(5, LeftControl, R): LeftControl is held before frame 5 and released
            // after it, and R is pressed before frame 5.
            for (int i = 0; i < keys.Length - 1; i++)
            {
                KeyCode held = keys[i];
                Schedule(_beforeFrame, frame, () => EngineHost.HoldKey(held, true));
                Schedule(_afterFrame, frame, () => EngineHost.HoldKey(held, false));
            }
            KeyCode pressed = keys[keys.Length - 1];
            Schedule(_beforeFrame, frame, () => EngineHost.PressKey(pressed));
        }

        /// <summary>Keys pressed during the next frame.</summary>
        public void Press(params KeyCode[] keys)
        {
            // Frame is the last frame run, so after three frames this targets frame 4, the next
            // one RunFrames will run.
            PressAt(Frame + 1, keys);
        }

        /// <summary>Moves the player onto the ground at (x, z) before that frame.</summary>
        public void MoveAt(int frame, float x, float z)
        {
            // Ground height is looked up when the action runs, using World at that moment, so a
            // WorldAt queued earlier for the same frame applies first.
            Schedule(_beforeFrame, frame, () => MovePlayer(World.GroundPoint(x, z)));
        }

        /// <summary>
        /// Runs before the engine frame of that number, in order with the other actions queued for
        /// that frame.
        /// </summary>
        public void WeatherAt(int frame, string name)
        {
            Schedule(_beforeFrame, frame, () => SetWeather(name));
        }

        /// <summary>Loads another world before that frame, as the game loading another world would.</summary>
        public void WorldAt(int frame, HostWorld world)
        {
            Schedule(_beforeFrame, frame, () => InstallWorld(world));
        }

        /// <summary>Prints the overlay text drawn in that frame.</summary>
        public void OverlayAt(int frame)
        {
            // Printing happens only when Options.Output is set; the lines come from the overlay
            // text after that frame.
            _overlayFrames.Add(frame);
        }

        /// <summary>
        /// For each frame: advance Frame, run the before-actions, run the engine with a fixed 1/60
        /// s step, run the after-actions, then print the overlay if asked. A count of zero or less
        /// runs nothing. Exceptions thrown by queued actions are not caught.
        /// </summary>
        public void RunFrames(int count)
        {
            for (int i = 0; i < count; i++)
            {
                Frame++;
                RunActions(_beforeFrame, Frame);
                try
                {
                    // 1/60 s a frame: a healthy 60 fps game (the plug-in's performance governor reads it).
                    EngineHost.Frame(1f / 60f);
                }
                catch (Exception exception)
                {
                    // Recorded so the loop goes on to the next frame.
                    Record(exception, "frame " + Frame);
                }
                RunActions(_afterFrame, Frame);
                if (_overlayFrames.Contains(Frame))
                {
                    // Overlay returns a copy of the engine's text from this frame.
                    List<string> overlay = Overlay;
                    if (Options.Output != null)
                    {
                        Options.Output.WriteLine("--- overlay at frame " + Frame + " (" + overlay.Count + " lines) ---");
                        foreach (string line in overlay)
                        {
                            Options.Output.WriteLine(line);
                        }
                        Options.Output.WriteLine("--- end of overlay ---");
                    }
                }
            }
        }

        /// <summary>Runs frames until <paramref name="done"/> holds (checked after each frame); false if it never did.</summary>
        public bool RunUntil(Func<bool> done, int maxFrames)
        {
            // The condition is checked only after a frame has run. With maxFrames 300 this is at
            // most 5 s of game time at 1/60 s a frame; with 0 it returns false without running a
            // frame.
            for (int i = 0; i < maxFrames; i++)
            {
                RunFrames(1);
                if (done())
                {
                    return true;
                }
            }
            return false;
        }

        public bool LogContains(string fragment)
        {
            // Case-sensitive substring match; lines with null text are skipped.
            return Log.Exists(line => line.Text != null && line.Text.Contains(fragment));
        }

        public SceneSummary Summarize()
        {
            SceneSummary summary = new SceneSummary
            {
                Frame = Frame,
                PluginEnabled = PluginEnabled,
                Fog = RenderSettings.fog,
                FogDensity = RenderSettings.fogDensity,
                CameraFarClip = MainCamera != null ? MainCamera.farClipPlane : 0f
            };
            // Lane is called for every name before the early return below, so a summary without a
            // plug-in goes through the same lane calls.
            foreach (string lane in SceneSummary.LaneNames)
            {
                summary.Lane(lane);
            }
            if (Plugin == null)
            {
                return summary;
            }

            // Sets keep a renderer or filter that sits under two roots, such as a root nested in
            // another, from being counted twice.
            HashSet<Renderer> renderers = new HashSet<Renderer>();
            HashSet<MeshFilter> filters = new HashSet<MeshFilter>();
            foreach (GameObject root in PluginRoots())
            {
                summary.Roots.Add(root.name);
                // Passing true includes inactive children; IsShown decides whether each one counts
                // as enabled.
                foreach (Renderer renderer in root.transform.GetComponentsInChildren<Renderer>(true))
                {
                    if (renderers.Add(renderer))
                    {
                        summary.Renderers++;
                        if (IsShown(renderer))
                        {
                            summary.RenderersEnabled++;
                        }
                    }
                }
                foreach (MeshFilter filter in root.transform.GetComponentsInChildren<MeshFilter>(true))
                {
                    Mesh mesh = filter.sharedMesh;
                    // The filter is added to the set even when it has no mesh. Triangles come from
                    // the index count, so 36 indices give 12 triangles.
                    if (filters.Add(filter) && mesh != null)
                    {
                        summary.Meshes++;
                        summary.Vertices += mesh.vertexCount;
                        summary.Triangles += mesh.triangles.Length / 3;
                    }
                }
            }

            // Read by field name. A missing field yields null, which Items turns into an empty
            // sequence, so the count stays 0; for a dictionary its values are walked.
            foreach (object tile in Items(Member(Plugin, "_terrainTiles")))
            {
                summary.TerrainTiles++;
                AddToLane(summary.Lane(SceneSummary.Terrain), tile, "Renderer", "Filter", "Mesh");
            }
            foreach (object tile in Items(Member(Plugin, "_forestTiles")))
            {
                summary.ForestTiles++;
                // A missing count member falls back to 0.
                summary.TreeCards += Convert.ToInt64(Member(tile, "TreeCardCount") ?? 0);
                summary.CanopyCards += Convert.ToInt64(Member(tile, "CanopyCardCount") ?? 0);
                // Each chunk adds to five lanes, each fed by its own renderer, filter and mesh
                // members found by name.
                foreach (object chunk in Items(Member(tile, "Chunks")))
                {
                    summary.ForestChunks++;
                    AddToLane(summary.Lane(SceneSummary.Mass), chunk, "MassRenderer", "MassFilter", "MassMesh");
                    AddToLane(summary.Lane(SceneSummary.Tree), chunk, "TreeRenderer", "TreeFilter", "TreeCardMesh");
                    AddToLane(summary.Lane(SceneSummary.Canopy), chunk, "CanopyRenderer", "CanopyFilter", "CanopyMesh");
                    AddToLane(summary.Lane(SceneSummary.Mountain), chunk, "MountainBiomeRenderer", "MountainBiomeFilter", "MountainBiomeMesh");
                    AddToLane(summary.Lane(SceneSummary.Swamp), chunk, "SwampBiomeRenderer", "SwampBiomeFilter", "SwampBiomeMesh");
                }
            }
            // Cached tiles are only counted; their meshes are not added.
            foreach (object tile in Items(Member(Plugin, "_forestTileCache")))
            {
                summary.CachedForestTiles++;
            }
            return summary;
        }

        /// <summary>Destroys the plug-in's GameObject (OnDisable, OnDestroy run) and reports what was restored.</summary>
        public RestoreReport DestroyPlugin()
        {
            // Values from Start and from just before the destroy are captured first, so the report
            // can compare start, before and after.
            RestoreReport report = new RestoreReport
            {
                FogAtStart = _fogAtStart,
                FogDensityAtStart = _fogDensityAtStart,
                FarClipAtStart = _farClipAtStart,
                FogBefore = RenderSettings.fog,
                FogDensityBefore = RenderSettings.fogDensity,
                FarClipBefore = MainCamera != null ? MainCamera.farClipPlane : 0f
            };
            // Roots are collected before the destroy because the plug-in's fields cannot be read
            // afterwards; those still non-null afterwards count as left.
            List<GameObject> roots = Plugin != null ? PluginRoots() : new List<GameObject>();
            try
            {
                if (PluginObject != null)
                {
                    UnityEngine.Object.Destroy(PluginObject);
                }
            }
            catch (Exception exception)
            {
                Record(exception, "Destroy");
            }
            report.FogAfter = RenderSettings.fog;
            report.FogDensityAfter = RenderSettings.fogDensity;
            report.FarClipAfter = MainCamera != null ? MainCamera.farClipPlane : 0f;
            foreach (GameObject root in roots)
            {
                if (root != null)
                {
                    report.RootsLeft++;
                }
            }
            // Counts every renderer in the scene, not only the plug-in's.
            report.RenderersLeft = UnityEngine.Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None).Length;
            // Unity's null comparison makes this true once the component has been destroyed.
            report.PluginDestroyed = Plugin == null;
            return report;
        }

        /// <summary>Sets "key = value" in a section of the plug-in's .cfg, as a user editing it would.</summary>
        public void SetConfig(string section, string key, string value)
        {
            // If the section is missing, it is appended, with a blank line before it unless the
            // file is empty. Otherwise an uncommented key in that section is replaced, or a new
            // line goes in before the next header (or at the end of the file). The line is always
            // written as "key = value".
            List<string> lines = File.Exists(ConfigFilePath) ? new List<string>(File.ReadAllLines(ConfigFilePath)) : new List<string>();
            int start = lines.FindIndex(line => line.Trim() == "[" + section + "]");
            if (start < 0)
            {
                if (lines.Count > 0)
                {
                    lines.Add("");
                }
                lines.Add("[" + section + "]");
                lines.Add(key + " = " + value);
            }
            else
            {
                int end = SectionEnd(lines, start);
                int at = FindKey(lines, start, end, key);
                if (at >= 0)
                {
                    lines[at] = key + " = " + value;
                }
                else
                {
                    lines.Insert(end, key + " = " + value);
                }
            }
            File.WriteAllLines(ConfigFilePath, lines);
        }

        /// <summary>The value of "key" in a section of the plug-in's .cfg, or null.</summary>
        public string ReadConfig(string section, string key)
        {
            if (!File.Exists(ConfigFilePath))
            {
                return null;
            }
            List<string> lines = new List<string>(File.ReadAllLines(ConfigFilePath));
            int start = lines.FindIndex(line => line.Trim() == "[" + section + "]");
            int at = start < 0 ? -1 : FindKey(lines, start, SectionEnd(lines, start), key);
            // Returns the text after the first '=', trimmed; for example, "Far Clip = 4000" gives
            // "4000".
            return at < 0 ? null : lines[at].Substring(lines[at].IndexOf('=') + 1).Trim();
        }

        /// <summary>
        /// Destroys the object only if the plug-in was created. It then unsubscribes, clears the
        /// world generator and the Chainloader table, and resets the engine. A second call finds
        /// _listening false and skips the unsubscribe.
        /// </summary>
        public void Dispose()
        {
            if (Plugin != null && PluginObject != null)
            {
                try
                {
                    UnityEngine.Object.Destroy(PluginObject);
                }
                catch (Exception exception)
                {
                    Record(exception, "Destroy");
                }
            }
            if (_listening)
            {
                ManualLogSource.MessageLogged -= OnMessageLogged;
                _listening = false;
            }
            WorldGenerator.instance = null;
            Chainloader.PluginInfos.Clear();
            EngineHost.Reset();
        }

        /// <summary>
        /// Lines are appended in the order they are logged; Start never clears Log, so it keeps
        /// growing across Starts.
        /// </summary>
        private void OnMessageLogged(LogLevel level, string source, string text)
        {
            Log.Add(new LogLine { Level = level, Source = source, Text = text });
        }

        /// <summary>
        /// Keeps the exception for tests and prints it only when Options.Output is set.
        /// </summary>
        private void Record(Exception exception, string where)
        {
            Exceptions.Add(exception);
            if (Options.Output != null)
            {
                Options.Output.WriteLine("[Host] exception in " + where + ": " + exception);
            }
        }

        /// <summary>
        /// Creates the list for a frame the first time something is queued for it.
        /// </summary>
        private static void Schedule(SortedDictionary<int, List<Action>> schedule, int frame, Action action)
        {
            List<Action> actions;
            if (!schedule.TryGetValue(frame, out actions))
            {
                actions = new List<Action>();
                schedule[frame] = actions;
            }
            actions.Add(action);
        }

        /// <summary>
        /// The list is removed before it runs. An action that queues more work for the same frame
        /// starts a new list that this call does not run; a throwing action leaves the rest of the
        /// list unrun and lost.
        /// </summary>
        private static void RunActions(SortedDictionary<int, List<Action>> schedule, int frame)
        {
            List<Action> actions;
            if (schedule.TryGetValue(frame, out actions))
            {
                schedule.Remove(frame);
                foreach (Action action in actions)
                {
                    action();
                }
            }
        }

        /// <summary>The live GameObjects the plug-in holds in its fields (its root, calibration guides).</summary>
        private List<GameObject> PluginRoots()
        {
            // Only fields declared exactly as GameObject on TelbeVexPlugin are read. PluginObject
            // is skipped, duplicates are dropped, and destroyed objects fail Unity's null check.
            List<GameObject> roots = new List<GameObject>();
            foreach (FieldInfo field in typeof(TelbeVexPlugin).GetFields(AnyInstance))
            {
                GameObject value = field.FieldType == typeof(GameObject) ? field.GetValue(Plugin) as GameObject : null;
                if (value != null && value != PluginObject && !roots.Contains(value))
                {
                    roots.Add(value);
                }
            }
            return roots;
        }

        /// <summary>
        /// Counts only when the renderer is enabled and its object is active, including all its
        /// parents.
        /// </summary>
        private static bool IsShown(Renderer renderer)
        {
            return renderer.enabled && renderer.gameObject.activeInHierarchy;
        }

        /// <summary>
        /// The mesh comes from the filter's shared mesh, or from the named mesh member if there is
        /// none. Its vertices and triangles count even when the lane has no renderer.
        /// </summary>
        private static void AddToLane(LaneSummary lane, object owner, string rendererName, string filterName, string meshName)
        {
            Renderer renderer = Member(owner, rendererName) as Renderer;
            if (renderer != null)
            {
                lane.Renderers++;
                if (IsShown(renderer))
                {
                    lane.RenderersEnabled++;
                }
            }
            MeshFilter filter = Member(owner, filterName) as MeshFilter;
            Mesh mesh = filter != null ? filter.sharedMesh : null;
            if (mesh == null)
            {
                mesh = Member(owner, meshName) as Mesh;
            }
            if (mesh != null)
            {
                lane.Vertices += mesh.vertexCount;
                lane.Triangles += mesh.triangles.Length / 3;
            }
        }

        /// <summary>A field or property of the plug-in or of one of its own objects, any visibility; null if it has none.</summary>
        public static object Member(object owner, string name)
        {
            // Walks from the runtime type up through its base types with DeclaredOnly, so private
            // members of base classes are found. At each level a field is found before a property,
            // and indexers are skipped. A null owner gives null.
            for (Type type = owner != null ? owner.GetType() : null; type != null; type = type.BaseType)
            {
                FieldInfo field = type.GetField(name, AnyInstance | BindingFlags.DeclaredOnly);
                if (field != null)
                {
                    return field.GetValue(owner);
                }
                PropertyInfo property = type.GetProperty(name, AnyInstance | BindingFlags.DeclaredOnly);
                if (property != null && property.GetIndexParameters().Length == 0)
                {
                    return property.GetValue(owner);
                }
            }
            return null;
        }

        /// <summary>
        /// Dictionaries yield their values; anything that is not enumerable, including null, yields
        /// nothing.
        /// </summary>
        private static IEnumerable Items(object collection)
        {
            IDictionary dictionary = collection as IDictionary;
            if (dictionary != null)
            {
                return dictionary.Values;
            }
            return collection as IEnumerable ?? new object[0];
        }

        /// <summary>
        /// Returns the index of the next line starting with '[' after trimming, or the line count.
        /// For ["[A]", "x = 1", "", "[B]"] and start 0, it returns 3.
        /// </summary>
        private static int SectionEnd(List<string> lines, int sectionStart)
        {
            int end = sectionStart + 1;
            while (end < lines.Count && !lines[end].TrimStart().StartsWith("[", StringComparison.Ordinal))
            {
                end++;
            }
            return end;
        }

        /// <summary>
        /// Skips comment lines and lines whose '=' is the first character. Compares the trimmed
        /// text before the first '=' with the key, case-sensitively.
        /// </summary>
        private static int FindKey(List<string> lines, int sectionStart, int sectionEnd, string key)
        {
            for (int i = sectionStart + 1; i < sectionEnd; i++)
            {
                int eq = lines[i].IndexOf('=');
                if (eq > 0 && !lines[i].TrimStart().StartsWith("#", StringComparison.Ordinal) && lines[i].Substring(0, eq).Trim() == key)
                {
                    return i;
                }
            }
            return -1;
        }
    }
}
